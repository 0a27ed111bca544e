/*
 * Ties one channel-point reward, by id and title, to an action type and its optional target. The
 * target is a command trigger, OBS action name, sound or video id. The class also keeps
 * incremental pricing options and a per-stream redemption limit with its count, auto-disable flag
 * and prior enabled state. It stores last known cost, enabled state, display color and image, and
 * an optional single-user restriction.
 */
namespace TwitchBotApp.Models;

public sealed class ChannelRewardAction
{
    public string RewardId { get; set; } = string.Empty;

    public string RewardTitle { get; set; } = string.Empty;

    public RedeemActionType ActionType { get; set; }

    public string? CommandTrigger { get; set; }

    public string? ObsActionName { get; set; }

    public string? SoundId { get; set; }

    public string? VideoId { get; set; }

    public bool IncrementalPricingEnabled { get; set; }

    public IncrementalPricingMode IncrementalPricingMode { get; set; }

    public double IncrementalPricingValue { get; set; }

    public int? MaxRedemptionsPerStream { get; set; }

    /// <summary>
    /// These three are stored values only. Clone carries them over, so a copy keeps the current
    /// redemption count and limit state.
    /// </summary>
    public int RedemptionsThisStream { get; set; }

    public bool AutoDisabledForLimit { get; set; }

    public bool? WasEnabledBeforeLimit { get; set; }

    /// <summary>
    /// Costs are nullable, so an unset cost can be told apart from 0.
    /// </summary>
    public int? BaseCost { get; set; }

    public int? LastKnownCost { get; set; }

    public bool? LastKnownEnabled { get; set; }

    public string? BackgroundColor { get; set; }

    public string? ImageFileName { get; set; }

    public bool RestrictToUser { get; set; }

    public string? RestrictedUserLogin { get; set; }

    /// <summary>
    /// Every field is a value type or a string, so this member-wise copy is fully independent of
    /// the original.
    /// </summary>
    public ChannelRewardAction Clone()
    {
        return new ChannelRewardAction
        {
            RewardId = RewardId,
            RewardTitle = RewardTitle,
            ActionType = ActionType,
            CommandTrigger = CommandTrigger,
            ObsActionName = ObsActionName,
            SoundId = SoundId,
            VideoId = VideoId,
            IncrementalPricingEnabled = IncrementalPricingEnabled,
            IncrementalPricingMode = IncrementalPricingMode,
            IncrementalPricingValue = IncrementalPricingValue,
            MaxRedemptionsPerStream = MaxRedemptionsPerStream,
            RedemptionsThisStream = RedemptionsThisStream,
            AutoDisabledForLimit = AutoDisabledForLimit,
            WasEnabledBeforeLimit = WasEnabledBeforeLimit,
            BaseCost = BaseCost,
            LastKnownCost = LastKnownCost,
            LastKnownEnabled = LastKnownEnabled,
            BackgroundColor = BackgroundColor,
            ImageFileName = ImageFileName,
            RestrictToUser = RestrictToUser,
            RestrictedUserLogin = RestrictedUserLogin
        };
    }
}
