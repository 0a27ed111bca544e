/*
 * Carries a hype train's level, its point totals and its optional expiry and end times to event
 * handlers.
 */
using System;

namespace TwitchBotApp.Models;

public sealed class HypeTrainEventArgs : EventArgs
{
    public int Level { get; init; }

    public int TotalPoints { get; init; }

    public int GoalPoints { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public DateTimeOffset? EndedAt { get; init; }
}
