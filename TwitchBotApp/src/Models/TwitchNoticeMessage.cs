/*
 * Holds a notice's optional identifier and its text, which defaults to empty.
 */
namespace TwitchBotApp.Models;

public sealed class TwitchNoticeMessage
{
    public string? MessageId { get; init; }
    public string Text { get; init; } = string.Empty;
}
