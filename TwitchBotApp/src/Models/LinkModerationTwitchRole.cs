/*
 * Lists moderator, VIP, subscriber and three subscriber tier roles.
 */
namespace TwitchBotApp.Models;

public enum LinkModerationTwitchRole
{
    Moderator,
    Vip,
    Subscriber,
    SubTier1,
    SubTier2,
    SubTier3
}
