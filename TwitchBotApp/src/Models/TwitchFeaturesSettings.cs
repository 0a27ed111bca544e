/*
 * Groups the settings of each Twitch feature and copies them as a whole.
 */
namespace TwitchBotApp.Models;

public sealed class TwitchFeaturesSettings
{
    public FirstTimeChatSettings FirstTimeChat { get; set; } = new();
    public SmartShoutoutSettings SmartShoutouts { get; set; } = new();
    public ShoutoutQueueSettings ShoutoutQueue { get; set; } = new();
    public AlertsSettings Alerts { get; set; } = new();
    public PlusProgramSettings PlusProgram { get; set; } = new();

    /// <summary>
    /// Any section that is null is replaced with a new default instance, so a clone never contains
    /// a null section even when this object does.
    /// </summary>
    public TwitchFeaturesSettings Clone()
    {
        return new TwitchFeaturesSettings
        {
            FirstTimeChat = FirstTimeChat?.Clone() ?? new FirstTimeChatSettings(),
            SmartShoutouts = SmartShoutouts?.Clone() ?? new SmartShoutoutSettings(),
            ShoutoutQueue = ShoutoutQueue?.Clone() ?? new ShoutoutQueueSettings(),
            Alerts = Alerts?.Clone() ?? new AlertsSettings(),
            PlusProgram = PlusProgram?.Clone() ?? new PlusProgramSettings()
        };
    }
}
