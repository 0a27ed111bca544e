/*
 * Plugins bind a synchronous callback to a numpad key by its number.
 */
namespace TwitchBotApp.PluginSdk;

public interface IHotkeyService
{
    IPluginRegistration RegisterNumpadHotkey(int number, Action callback);
}
