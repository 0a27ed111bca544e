namespace TwitchBotApp.Models;

/// <summary>
/// What one alert event (follow, sub, gift, cheer, raid) shows and plays.
/// </summary>
public sealed class AlertEventSettings
{
    public bool Enabled { get; set; }
    public AlertVisualMode VisualMode { get; set; }
    public string ImagePath { get; set; } = string.Empty;
    public string VideoId { get; set; } = string.Empty;
    public string SoundId { get; set; } = string.Empty;
    public int DisplaySeconds { get; set; } = 6;

    public AlertEventSettings Clone() => new()
    {
        Enabled = Enabled,
        VisualMode = VisualMode,
        ImagePath = ImagePath,
        VideoId = VideoId,
        SoundId = SoundId,
        DisplaySeconds = DisplaySeconds
    };
}
