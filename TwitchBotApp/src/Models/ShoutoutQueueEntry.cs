/*
 * Records one queued shoutout with who asked for it and when.
 */
using System;

namespace TwitchBotApp.Models;

public sealed class ShoutoutQueueEntry
{
    public string Login { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string RequestedByDisplayName { get; set; } = string.Empty;
    public DateTimeOffset QueuedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Shows the queue time in local time using the culture's short time pattern.
    /// </summary>
    public string QueuedAtDisplay => QueuedAt.ToLocalTime().ToString("t");
}
