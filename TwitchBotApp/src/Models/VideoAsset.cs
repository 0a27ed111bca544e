/*
 * Describes one stored video file with an optional saved scene placement, and can produce a copy
 * whose placement object is separate from the original's.
 */
using System;

namespace TwitchBotApp.Models;

public sealed class VideoAsset
{
    /// <summary>
    /// Each new asset gets a fresh 32-character hex identifier without hyphens, and Clone keeps the
    /// same value rather than making a new one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public bool UseSavedPlacement { get; set; }
    public ObsSceneItemTransform? SavedPlacement { get; set; }
    public int? SavedSceneItemIndex { get; set; }

    /// <summary>
    /// Copies every member directly except SavedPlacement, which is rebuilt as a new transform from
    /// its listed properties, so editing the copy's transform leaves the original's untouched; a
    /// null placement stays null.
    /// </summary>
    public VideoAsset Clone()
    {
        return new VideoAsset
        {
            Id = Id,
            Name = Name,
            FileName = FileName,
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
            SavedSceneItemIndex = SavedSceneItemIndex
        };
    }
}
