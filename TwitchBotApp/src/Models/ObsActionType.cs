/*
 * Names six actions on scenes, sources, audio, filters and browser sources.
 */
namespace TwitchBotApp.Models;

public enum ObsActionType
{
    SwitchScene,
    SetSourceVisibility,
    SetAudioMute,
    SetAudioVolume,
    ToggleFilter,
    ShowBrowserSource
}
