/*
 * Settings and data shapes for alert placement and for an analytics aggregator.
 * AlertsSettings.Clone builds a deep copy, so editing the copy leaves the original untouched. The
 * Analytics* classes map snake_case JSON keys onto nullable members, so a missing source or value
 * stays null. AnalyticsAggregatorSettings.Load reads only the "AnalyticsAggregator" section of
 * appsettings.json, deserializes it and normalizes WindowDays. A missing file, a missing section
 * or any read or parse failure falls back to defaults: enabled, 30 days.
 */
using System.IO;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace TwitchBotApp.Models;

/// <summary>
/// Placement and sizing for the alerts source, plus one AlertEventSettings per event kind. By
/// default it uses the current scene and the canvas size, with 1280x720 as the explicit size.
/// </summary>
public sealed class AlertsSettings
{
    public bool UseCurrentScene { get; set; } = true;

    public string SceneName { get; set; } = string.Empty;

    public string SourceName { get; set; } = "DalbeRio Alerts";

    public bool UseCanvasSize { get; set; } = true;

    public int Width { get; set; } = 1280;

    public int Height { get; set; } = 720;

    public bool UseSavedPlacement { get; set; }

    /// <summary>
    /// Null until a placement is stored. Clone rebuilds it field by field into a new
    /// ObsSceneItemTransform, so a copy never shares this instance.
    /// </summary>
    public ObsSceneItemTransform? SavedPlacement { get; set; }

    public int? SavedSceneItemIndex { get; set; }

    public AlertEventSettings Follow { get; set; } = new();

    public AlertEventSettings Subscribe { get; set; } = new();

    public AlertEventSettings GiftSub { get; set; } = new();

    public AlertEventSettings Cheer { get; set; } = new();

    public AlertEventSettings Raid { get; set; } = new();

    /// <summary>
    /// Scalar fields are copied directly, and SavedPlacement is rebuilt when present. Each event
    /// settings object goes through its own Clone. An event setting that is null, for example after
    /// JSON with an explicit null, becomes a fresh default instead of staying null.
    /// </summary>
    public AlertsSettings Clone()
    {
        return new AlertsSettings
        {
            UseCurrentScene = UseCurrentScene,
            SceneName = SceneName,
            SourceName = SourceName,
            UseCanvasSize = UseCanvasSize,
            Width = Width,
            Height = Height,
            UseSavedPlacement = UseSavedPlacement,
            SavedPlacement = SavedPlacement is null ? null : new ObsSceneItemTransform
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
            SavedSceneItemIndex = SavedSceneItemIndex,
            Follow = Follow?.Clone() ?? new AlertEventSettings(),
            Subscribe = Subscribe?.Clone() ?? new AlertEventSettings(),
            GiftSub = GiftSub?.Clone() ?? new AlertEventSettings(),
            Cheer = Cheer?.Clone() ?? new AlertEventSettings(),
            Raid = Raid?.Clone() ?? new AlertEventSettings()
        };
    }
}

/// <summary>
/// Root of the aggregator's JSON reply. Each per-source section is nullable, so a source absent
/// from the payload leaves its property null.
/// </summary>
public sealed class AnalyticsAggregatorResponse
{
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = string.Empty;

    [JsonPropertyName("window_days")]
    public int WindowDays { get; set; }

    [JsonPropertyName("twitchtracker_summary")]
    public TwitchTrackerChannelSummary? TwitchTrackerSummary { get; set; }

    [JsonPropertyName("sullygnome")]
    public SullyGnomeAnalytics? SullyGnome { get; set; }

    [JsonPropertyName("twitchmetrics")]
    public TwitchMetricsAnalytics? TwitchMetrics { get; set; }

    [JsonPropertyName("streamscharts")]
    public StreamsChartsAnalytics? StreamsCharts { get; set; }

    [JsonPropertyName("computed")]
    public ComputedAnalytics? Computed { get; set; }

    /// <summary>
    /// Starts as an empty list, so a reply without an "errors" key still gives a non-null list.
    /// </summary>
    [JsonPropertyName("errors")]
    public List<AnalyticsError> Errors { get; set; } = [];
}

/// <summary>
/// Counts are nullable ints, so an absent value stays null rather than reading as 0.
/// </summary>
public sealed class SullyGnomeAnalytics
{
    [JsonPropertyName("streams_last_30d")]
    public int? StreamsLast30Days { get; set; }

    [JsonPropertyName("unique_viewers_est")]
    public int? UniqueViewersEstimate { get; set; }

    [JsonPropertyName("recent_streams")]
    public List<SullyGnomeStream> RecentStreams { get; set; } = [];

    [JsonPropertyName("games_last_30d")]
    public List<SullyGnomeGame> GamesLast30Days { get; set; } = [];
}

/// <summary>
/// One stream entry. Every numeric field is nullable and Game defaults to empty.
/// </summary>
public sealed class SullyGnomeStream
{
    [JsonPropertyName("started_at")]
    public DateTimeOffset? StartedAt { get; set; }

    [JsonPropertyName("duration_min")]
    public int? DurationMinutes { get; set; }

    [JsonPropertyName("avg_viewers")]
    public int? AverageViewers { get; set; }

    [JsonPropertyName("peak_viewers")]
    public int? PeakViewers { get; set; }

    [JsonPropertyName("game")]
    public string Game { get; set; } = string.Empty;
}

/// <summary>
/// Per-game totals. HoursStreamed is a double, so fractional hours survive deserialization.
/// </summary>
public sealed class SullyGnomeGame
{
    [JsonPropertyName("hours_streamed")]
    public double? HoursStreamed { get; set; }

    [JsonPropertyName("avg_viewers")]
    public int? AverageViewers { get; set; }

    [JsonPropertyName("game")]
    public string Game { get; set; } = string.Empty;
}

public sealed class TwitchMetricsAnalytics
{
    [JsonPropertyName("rank")]
    public int? Rank { get; set; }

    [JsonPropertyName("follower_history")]
    public List<FollowerHistoryPoint> FollowerHistory { get; set; } = [];
}

/// <summary>
/// Date and total are both nullable, so a point can lack either one.
/// </summary>
public sealed class FollowerHistoryPoint
{
    [JsonPropertyName("date")]
    public DateTime? Date { get; set; }

    [JsonPropertyName("followers_total")]
    public int? FollowersTotal { get; set; }
}

public sealed class StreamsChartsAnalytics
{
    [JsonPropertyName("hours_watched_history")]
    public List<NumericHistoryPoint> HoursWatchedHistory { get; set; } = [];

    [JsonPropertyName("avg_viewers_history")]
    public List<NumericHistoryPoint> AverageViewersHistory { get; set; } = [];

    [JsonPropertyName("peak_viewers_history")]
    public List<NumericHistoryPoint> PeakViewersHistory { get; set; } = [];
}

/// <summary>
/// A dated value point, shared by all three history lists in StreamsChartsAnalytics.
/// </summary>
public sealed class NumericHistoryPoint
{
    [JsonPropertyName("date")]
    public DateTime? Date { get; set; }

    [JsonPropertyName("value")]
    public double? Value { get; set; }
}

/// <summary>
/// Figures from the "computed" key. Each one is nullable, so it stays null when the payload omits
/// it.
/// </summary>
public sealed class ComputedAnalytics
{
    [JsonPropertyName("avg_stream_length_min")]
    public double? AverageStreamLengthMinutes { get; set; }

    [JsonPropertyName("avg_peak_viewers_last_30d")]
    public double? AveragePeakViewersLast30Days { get; set; }

    [JsonPropertyName("most_streamed_game_last_30d")]
    public string? MostStreamedGameLast30Days { get; set; }
}

public sealed class AnalyticsError
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

public sealed class AnalyticsAggregatorSettings
{
    /// <summary>
    /// Without an argument the path is AppContext.BaseDirectory plus appsettings.json. The bare
    /// catch turns any exception, whether an unreadable file, malformed JSON or a wrong value type,
    /// into default settings. The serializer uses default options, so the "Enabled" and
    /// "WindowDays" keys must match case exactly.
    /// </summary>
    public static AnalyticsAggregatorSettings Load(string? baseDirectory = null)
    {
        var settingsPath = Path.Combine(baseDirectory ?? AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(settingsPath))
        {
            return new AnalyticsAggregatorSettings();
        }

        try
        {
            using var stream = File.OpenRead(settingsPath);
            using var document = System.Text.Json.JsonDocument.Parse(stream);
            // A file without this section gives defaults rather than an error.
            if (!document.RootElement.TryGetProperty("AnalyticsAggregator", out var element))
            {
                return new AnalyticsAggregatorSettings();
            }

            // Deserialize returns null only for a JSON null section, which also falls back to
            // defaults. Otherwise the result is normalized before it is returned.
            return System.Text.Json.JsonSerializer.Deserialize<AnalyticsAggregatorSettings>(element.GetRawText())?.Normalize()
                ?? new AnalyticsAggregatorSettings();
        }
        catch
        {
            return new AnalyticsAggregatorSettings();
        }
    }

    public bool Enabled { get; set; } = true;

    public bool IsEnabled => Enabled;

    public int WindowDays { get; set; } = 30;

    /// <summary>
    /// Any WindowDays outside 1 to 365 is reset to 30: 0 or 400 become 30, while 90 stays 90. Load
    /// is the only caller, so directly constructed instances are not normalized.
    /// </summary>
    private AnalyticsAggregatorSettings Normalize()
    {
        if (WindowDays is <= 0 or > 365)
        {
            WindowDays = 30;
        }

        return this;
    }
}
