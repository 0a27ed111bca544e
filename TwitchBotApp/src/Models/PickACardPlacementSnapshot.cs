namespace TwitchBotApp.Models;

/// <summary>
/// The Pick-a-Card overlay placement as the settings page holds it, handed to the placement test
/// and capture.
/// </summary>
public sealed class PickACardPlacementSnapshot
{
    public bool UseCurrentScene { get; init; }
    public string SceneName { get; init; } = string.Empty;
    public string SourceName { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
    public ObsSceneItemTransform? SavedPlacement { get; init; }
    public int? SavedSceneItemIndex { get; init; }
}
