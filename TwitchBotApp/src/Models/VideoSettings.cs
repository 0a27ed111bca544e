/*
 * Holds settings for showing video in a scene: whether to use the current scene or a named one,
 * the source name, whether to use canvas size or a fixed size, and an optional saved placement,
 * plus a copy method that gives the copy its own placement object.
 */
namespace TwitchBotApp.Models;

public sealed class VideoSettings
{
    public bool UseCurrentScene { get; set; } = true;
    public string SceneName { get; set; } = string.Empty;
    public string SourceName { get; set; } = "DalbeRio Video";
    public bool UseCanvasSize { get; set; } = true;
    /// <summary>
    /// The default fixed size is 1280 by 720, a 16:9 ratio.
    /// </summary>
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public bool UseSavedPlacement { get; set; }
    public ObsSceneItemTransform? SavedPlacement { get; set; }
    /// <summary>
    /// Unlike VideoAsset, these settings keep a saved scene item id alongside the index, and Clone
    /// copies both.
    /// </summary>
    public int? SavedSceneItemId { get; set; }
    public int? SavedSceneItemIndex { get; set; }

    /// <summary>
    /// Copies every member directly except SavedPlacement, which is rebuilt as a new transform from
    /// its listed properties, so editing the copy's transform does not change the original; a null
    /// placement stays null.
    /// </summary>
    public VideoSettings Clone()
    {
        return new VideoSettings
        {
            UseCurrentScene = UseCurrentScene,
            SceneName = SceneName,
            SourceName = SourceName,
            UseCanvasSize = UseCanvasSize,
            Width = Width,
            Height = Height,
            UseSavedPlacement = UseSavedPlacement,
            SavedPlacement = SavedPlacement == null
                ? null
                : new ObsSceneItemTransform
                {
                    PositionX = SavedPlacement.PositionX,
                    PositionY = SavedPlacement.PositionY,
                    Rotation = SavedPlacement.Rotation,
                    ScaleX = SavedPlacement.ScaleX,
                    ScaleY = SavedPlacement.ScaleY,
                    Alignment = SavedPlacement.Alignment,
                    CropLeft = SavedPlacement.CropLeft,
                    CropTop = SavedPlacement.CropTop,
                    CropRight = SavedPlacement.CropRight,
                    CropBottom = SavedPlacement.CropBottom,
                    BoundsType = SavedPlacement.BoundsType,
                    BoundsAlignment = SavedPlacement.BoundsAlignment,
                    BoundsWidth = SavedPlacement.BoundsWidth,
                    BoundsHeight = SavedPlacement.BoundsHeight,
                    SourceWidth = SavedPlacement.SourceWidth,
                    SourceHeight = SavedPlacement.SourceHeight
                },
            SavedSceneItemId = SavedSceneItemId,
            SavedSceneItemIndex = SavedSceneItemIndex
        };
    }
}
