/*
 * Decides whether the sender of a chat message is exempt from link moderation. The sender name is
 * normalized the same way as first-time-chat names. It is then checked in turn against the
 * settings' own user whitelist, against whitelisted custom roles via roleMemberLookup, and against
 * whitelisted Twitch roles read from the message flags. The first hit ends the check.
 */
using TwitchBotApp.Models;

namespace TwitchBotApp.Utilities
{
    public static class LinkModerationWhitelistEvaluator
    {
        public static bool IsWhitelisted(
            LinkModerationSettings settings,
            IReadOnlyDictionary<string, HashSet<string>> roleMemberLookup,
            TwitchChatMessage message)
        {
            if (settings == null || message == null)
            {
                return false;
            }

            // Login is preferred, and DisplayName is used only when Login is null. A blank result
            // means the sender is not whitelisted.
            var normalizedUser = NormalizeParticipantName(message.Login ?? message.DisplayName);
            if (string.IsNullOrWhiteSpace(normalizedUser))
            {
                return false;
            }

            return settings.IsWhitelisted(normalizedUser)
                || HasWhitelistedCustomRole(settings, roleMemberLookup, normalizedUser)
                || HasWhitelistedTwitchRole(settings, message);
        }

        private static bool HasWhitelistedCustomRole(
            LinkModerationSettings settings,
            IReadOnlyDictionary<string, HashSet<string>> roleMemberLookup,
            string normalizedUser)
        {
            if (settings.WhitelistedRoleIds == null || settings.WhitelistedRoleIds.Count == 0)
            {
                return false;
            }

            foreach (var roleId in settings.WhitelistedRoleIds.Where(id => !string.IsNullOrWhiteSpace(id)))
            {
                // Role ids are looked up as stored. Ids that are absent from the lookup are
                // skipped rather than treated as errors.
                if (roleMemberLookup.TryGetValue(roleId, out var members) && members.Contains(normalizedUser))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasWhitelistedTwitchRole(LinkModerationSettings settings, TwitchChatMessage message)
        {
            if (settings.WhitelistedTwitchRoles == null || settings.WhitelistedTwitchRoles.Count == 0)
            {
                return false;
            }

            // An explicit SubscriberTier wins; otherwise a subscriber counts as tier 1 and anyone
            // else as 0. So a subscriber with no tier set still matches SubTier1.
            var tier = message.SubscriberTier ?? (message.IsSubscriber ? 1 : 0);

            foreach (var role in settings.WhitelistedTwitchRoles.Distinct())
            {
                switch (role)
                {
                    // Each case applies only when its condition holds. A role whose condition
                    // fails falls out of the switch, and the loop tries the next role.
                    case LinkModerationTwitchRole.Moderator when message.IsModerator:
                    case LinkModerationTwitchRole.Vip when message.IsVip:
                    case LinkModerationTwitchRole.Subscriber when message.IsSubscriber:
                    case LinkModerationTwitchRole.SubTier1 when tier == 1:
                    case LinkModerationTwitchRole.SubTier2 when tier == 2:
                    case LinkModerationTwitchRole.SubTier3 when tier == 3:
                        return true;
                }
            }

            return false;
        }

        private static string NormalizeParticipantName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            return name.Trim().TrimStart('@', '#');
        }
    }
}
