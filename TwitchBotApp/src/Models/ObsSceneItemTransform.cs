namespace TwitchBotApp.Models;

/// <summary>
/// Position, scale, crop and bounds of an OBS scene item, as read from and sent to
/// GetSceneItemTransform/SetSceneItemTransform. Defaults are the parser's fallbacks.
/// </summary>
public sealed class ObsSceneItemTransform
{
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double Rotation { get; set; }
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public int Alignment { get; set; }
    public int CropLeft { get; set; }
    public int CropTop { get; set; }
    public int CropRight { get; set; }
    public int CropBottom { get; set; }
    public string BoundsType { get; set; } = "OBS_BOUNDS_NONE";
    public int BoundsAlignment { get; set; }
    public double BoundsWidth { get; set; }
    public double BoundsHeight { get; set; }
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
}
