/*
 * Source size, optional scene item id and index, and a transform that starts as a fresh instance.
 */
namespace TwitchBotApp.Models;

public sealed class VideoPlacement
{
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
    public int? SceneItemId { get; set; }
    public int? SceneItemIndex { get; set; }
    public ObsSceneItemTransform Transform { get; set; } = new();
}
