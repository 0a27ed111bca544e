/*
 * Alert event kinds, and whether an alert shows an image, video or nothing.
 */
namespace TwitchBotApp.Models;

public enum TwitchAlertEventType
{
    Follow,
    Subscribe,
    GiftSub,
    Cheer,
    Raid
}

public enum AlertVisualMode
{
    None = 0,
    Image = 1,
    Video = 2
}
