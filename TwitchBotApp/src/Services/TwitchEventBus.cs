using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// In-process hand-off of chat lines and channel-point redemptions to the window's handlers;
/// publishing raises the event synchronously on the caller's thread.
/// </summary>
public sealed class TwitchEventBus
{
    public event EventHandler<TwitchChatMessage>? ChatMessageReceived;
    public event EventHandler<ChannelRewardRedeemedEventArgs>? ChannelPointsRedeemed;

    public void PublishChatMessage(TwitchChatMessage message) => ChatMessageReceived?.Invoke(this, message);

    public void PublishChannelPointsRedemption(ChannelRewardRedeemedEventArgs args) => ChannelPointsRedeemed?.Invoke(this, args);
}
