/*
 * Event data for one reward redemption: ids, the user's display name and login, and message, all
 * init-only.
 */
namespace TwitchBotApp.Models;

public sealed class ChannelRewardRedeemedEventArgs : EventArgs
{
    public string RewardId { get; init; } = string.Empty;

    public string RedemptionId { get; init; } = string.Empty;

    public string UserDisplayName { get; init; } = string.Empty;

    public string UserLogin { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}
