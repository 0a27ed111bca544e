/*
 * One giveaway entrant. EnteredAt defaults to UTC creation time and displays as local short time.
 */
namespace TwitchBotApp.Models;

public sealed class GiveawayEntry
{
    public string DisplayName { get; set; } = string.Empty;

    public string Login { get; set; } = string.Empty;

    public DateTimeOffset EnteredAt { get; set; } = DateTimeOffset.UtcNow;

    public string EnteredAtDisplay => EnteredAt.ToLocalTime().ToString("t");
}
