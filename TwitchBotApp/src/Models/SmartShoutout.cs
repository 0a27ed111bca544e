/*
 * Describes the smart shoutout feature's settings and a placement type that records a source's
 * transform, pixel size and scene-item index. The settings clone copies every field and rebuilds
 * the saved transform as a separate object, so changes made through a clone's SavedPlacement do
 * not reach the original. The placement type always starts with a fresh transform instead of null.
 */
namespace TwitchBotApp.Models;

public sealed class SmartShoutoutSettings
{
    public bool Enabled { get; set; }
    public string TriggerCommand { get; set; } = "!so";
    public string CancelCommand { get; set; } = "!socancel";
    public bool UseCurrentScene { get; set; } = true;
    public string SceneName { get; set; } = string.Empty;
    public string SourceName { get; set; } = "DalbeRio Smart Shoutout";
    public bool UseCanvasSize { get; set; } = true;
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public bool UseSavedPlacement { get; set; }
    /// <summary>
    /// Null means no placement has been saved; Clone preserves that null.
    /// </summary>
    public ObsSceneItemTransform? SavedPlacement { get; set; }
    public int? SavedSceneItemIndex { get; set; }
    public int LookbackDays { get; set; }
    public int MaxClipsToFetch { get; set; } = 50;
    public int CleanupPaddingSeconds { get; set; } = 1;

    /// <summary>
    /// The saved transform's fourteen fields are copied one at a time, so any field added to the
    /// transform type also has to be added to this copy or clones will drop it.
    /// </summary>
    public SmartShoutoutSettings Clone()
    {
        return new SmartShoutoutSettings
        {
            Enabled = this.Enabled,
            TriggerCommand = this.TriggerCommand,
            CancelCommand = this.CancelCommand,
            UseCurrentScene = this.UseCurrentScene,
            SceneName = this.SceneName,
            SourceName = this.SourceName,
            UseCanvasSize = this.UseCanvasSize,
            Width = this.Width,
            Height = this.Height,
            UseSavedPlacement = this.UseSavedPlacement,
            SavedPlacement = this.SavedPlacement is null ? null : new ObsSceneItemTransform
            {
                PositionX = this.SavedPlacement.PositionX,
                PositionY = this.SavedPlacement.PositionY,
                Rotation = this.SavedPlacement.Rotation,
                ScaleX = this.SavedPlacement.ScaleX,
                ScaleY = this.SavedPlacement.ScaleY,
                Alignment = this.SavedPlacement.Alignment,
                CropLeft = this.SavedPlacement.CropLeft,
                CropTop = this.SavedPlacement.CropTop,
                CropRight = this.SavedPlacement.CropRight,
                CropBottom = this.SavedPlacement.CropBottom,
                BoundsType = this.SavedPlacement.BoundsType,
                BoundsAlignment = this.SavedPlacement.BoundsAlignment,
                BoundsWidth = this.SavedPlacement.BoundsWidth,
                BoundsHeight = this.SavedPlacement.BoundsHeight
            },
            SavedSceneItemIndex = this.SavedSceneItemIndex,
            LookbackDays = this.LookbackDays,
            MaxClipsToFetch = this.MaxClipsToFetch,
            CleanupPaddingSeconds = this.CleanupPaddingSeconds
        };
    }
}

public sealed class SmartShoutoutPlacement
{
    /// <summary>
    /// Defaults to a new transform, so readers need not check it for null unless it is set to null.
    /// </summary>
    public ObsSceneItemTransform Transform { get; set; } = new();
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
    /// <summary>
    /// Nullable so that an unknown scene-item index can be told apart from index zero.
    /// </summary>
    public int? SceneItemIndex { get; set; }
}
