using System.Text.Json.Serialization;

namespace TwitchBotApp.Models;

/// <summary>
/// Maps channel statistics from snake_case JSON keys onto integer properties.
/// </summary>
public sealed class TwitchTrackerChannelSummary
{
    [JsonPropertyName("rank")]
    public int Rank { get; set; }

    [JsonPropertyName("minutes_streamed")]
    public int MinutesStreamed { get; set; }

    [JsonPropertyName("avg_viewers")]
    public int AverageViewers { get; set; }

    [JsonPropertyName("max_viewers")]
    public int MaxViewers { get; set; }

    [JsonPropertyName("hours_watched")]
    public int HoursWatched { get; set; }

    /// <summary>
    /// The JSON key "followers" is read into FollowersGained, while "followers_total" fills
    /// FollowersTotal.
    /// </summary>
    [JsonPropertyName("followers")]
    public int FollowersGained { get; set; }

    [JsonPropertyName("followers_total")]
    public int FollowersTotal { get; set; }
}
