/*
 * Stores a saved OBS scene item transform together with the source size and an optional scene item
 * index.
 */
namespace TwitchBotApp.Models;

public sealed class PickACardPlacement
{
    public ObsSceneItemTransform Transform { get; set; } = new();

    public int SourceWidth { get; set; }

    public int SourceHeight { get; set; }

    public int? SceneItemIndex { get; set; }
}
