/*
 * Stores the shoutout queue's on/off switch, trigger command and chat announcement option.
 */
namespace TwitchBotApp.Models;

public sealed class ShoutoutQueueSettings
{
    public bool Enabled { get; set; }
    public string TriggerCommand { get; set; } = "!shoutout";
    public bool AnnounceDelayedEntriesInChat { get; set; } = true;

    /// <summary>
    /// Returns a field-by-field copy, so editing the copy never alters these saved settings.
    /// </summary>
    public ShoutoutQueueSettings Clone()
    {
        return new ShoutoutQueueSettings
        {
            Enabled = this.Enabled,
            TriggerCommand = this.TriggerCommand,
            AnnounceDelayedEntriesInChat = this.AnnounceDelayedEntriesInChat
        };
    }
}
