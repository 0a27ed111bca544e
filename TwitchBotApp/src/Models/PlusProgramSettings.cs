/*
 * Holds the plus program tracking options, the last calculated tier snapshot and points, and the
 * daily auto-run schedule; the tracking mode is written to JSON as its name instead of a number.
 */
using System;
using System.Text.Json.Serialization;

namespace TwitchBotApp.Models;

public sealed class PlusProgramSettings
{
    public const string IntegrationKey = "plus_program";

    public bool Enabled { get; set; } = true;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PlusProgramTrackingMode TrackingMode { get; set; }

    public int? NotifyThreshold { get; set; }

    public DateTimeOffset? LastCalculatedAt { get; set; }

    public PlusProgramTierSnapshot LastSnapshot { get; set; }

    public int? Rolling3moPoints { get; set; }

    public bool AutoDailyRunEnabled { get; set; }

    /// <summary>Local time of day for the daily auto run.</summary>
    public TimeSpan AutoDailyRunTimeLocal { get; set; } = TimeSpan.FromHours(3);

    /// <summary>
    /// LastSnapshot is copied through its own Clone, so the copy does not share that object, and
    /// null stays null; every other member is a value that is copied directly.
    /// </summary>
    public PlusProgramSettings Clone() => new()
    {
        Enabled = Enabled,
        TrackingMode = TrackingMode,
        NotifyThreshold = NotifyThreshold,
        LastCalculatedAt = LastCalculatedAt,
        LastSnapshot = LastSnapshot is null ? null : LastSnapshot.Clone(),
        Rolling3moPoints = Rolling3moPoints,
        AutoDailyRunEnabled = AutoDailyRunEnabled,
        AutoDailyRunTimeLocal = AutoDailyRunTimeLocal
    };
}
