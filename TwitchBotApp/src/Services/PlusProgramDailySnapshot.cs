/*
 * Holds one stored record: a broadcaster's subscriber tier counts for a single calendar day.
 */
using System;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

public sealed class PlusProgramDailySnapshot
{
    public string BroadcasterId { get; set; } = string.Empty;

    public DateOnly Date { get; set; }

    public PlusProgramTierSnapshot Snapshot { get; set; } = new();
}
