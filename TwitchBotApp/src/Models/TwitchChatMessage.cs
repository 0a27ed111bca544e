namespace TwitchBotApp.Models;

/// <summary>
/// One chat line; only DisplayName and Message are required, the rest may be absent depending on
/// what the message carried.
/// </summary>
public sealed class TwitchChatMessage
{
    public required string DisplayName { get; init; }
    public required string Message { get; init; }
    public string? NameColor { get; init; }
    public string? Login { get; init; }
    public bool IsModerator { get; init; }
    public bool IsVip { get; init; }
    public bool IsSubscriber { get; init; }
    /// <summary>
    /// Null when the tier is not known, separate from IsSubscriber.
    /// </summary>
    public int? SubscriberTier { get; init; }
    public bool IsBroadcaster { get; init; }
    public string? MessageId { get; init; }
    public bool IsRedeemMessage { get; init; }

    /// <summary>
    /// The chat lists (main window, pop-out, overlay) show each line as "sender: text".
    /// </summary>
    public override string ToString() => $"{DisplayName}: {Message}";
}
