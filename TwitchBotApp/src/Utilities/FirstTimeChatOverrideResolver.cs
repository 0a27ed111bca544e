/*
 * Looks up which first-time-chat rule applies to a chat login. Names are compared after trimming
 * surrounding whitespace and stripping leading '@' or '#' characters, ignoring case. Exact-name
 * rules are checked separately from role rules. A role rule matches when the login is in the
 * member set that roleMemberLookup holds for the rule's RoleId. FindMatchingRule prefers an exact
 * rule and falls back to a role rule, while FindApplicableRules returns both and drops only the
 * role match for a blacklisted login. Null and disabled rules are ignored throughout.
 */
using TwitchBotApp.Models;

namespace TwitchBotApp.Utilities
{
    public static class FirstTimeChatOverrideResolver
    {
        public static bool IsBlacklisted(IEnumerable<string>? blacklist, string login)
        {
            var normalizedLogin = NormalizeParticipantName(login);
            // A blank login after normalization is never blacklisted. Without this check, an entry
            // such as "@", which normalizes to an empty string, would equal an empty login.
            if (string.IsNullOrWhiteSpace(normalizedLogin) || blacklist == null)
            {
                return false;
            }

            return blacklist.Any(entry => string.Equals(
                NormalizeParticipantName(entry),
                normalizedLogin,
                StringComparison.OrdinalIgnoreCase));
        }

        public static FirstTimeChatUserRule? FindExactUserRule(IEnumerable<FirstTimeChatUserRule> rules, string login)
        {
            var normalizedLogin = NormalizeParticipantName(login);
            if (string.IsNullOrWhiteSpace(normalizedLogin) || rules == null)
            {
                return null;
            }

            // Rules are scanned in sequence order, and the first enabled non-role rule whose
            // normalized UserName equals the login wins. Rules with a blank UserName are skipped,
            // so they can never match.
            return rules.Where(r => r != null && r.Enabled)
                .FirstOrDefault(r => !r.MatchRole
                    && !string.IsNullOrWhiteSpace(NormalizeParticipantName(r.UserName))
                    && string.Equals(
                        NormalizeParticipantName(r.UserName),
                        normalizedLogin,
                        StringComparison.OrdinalIgnoreCase));
        }

        public static FirstTimeChatUserRule? FindMatchingRoleRule(
            IEnumerable<FirstTimeChatUserRule> rules,
            IReadOnlyDictionary<string, HashSet<string>> roleMemberLookup,
            string login)
        {
            var normalizedLogin = NormalizeParticipantName(login);
            if (string.IsNullOrWhiteSpace(normalizedLogin) || rules == null)
            {
                return null;
            }

            return rules.Where(r => r != null && r.Enabled)
                .FirstOrDefault(r => r.MatchRole
                    && !string.IsNullOrWhiteSpace(r.RoleId)
                    && roleMemberLookup.TryGetValue(r.RoleId!, out var roleMembers)
                    && roleMembers.Contains(normalizedLogin));
        }

        public static FirstTimeChatUserRule? FindMatchingRule(
            IEnumerable<FirstTimeChatUserRule> rules,
            IReadOnlyDictionary<string, HashSet<string>> roleMemberLookup,
            string login)
        {
            var exact = FindExactUserRule(rules, login);
            if (exact != null)
            {
                return exact;
            }

            return FindMatchingRoleRule(rules, roleMemberLookup, login);
        }

        /// <summary>
        /// Finds both rule types:
        /// - the exact user rule
        /// - the matching custom-role rule, unless the user is blacklisted
        /// </summary>
        public static (FirstTimeChatUserRule? ExactUserRule, FirstTimeChatUserRule? MatchedRoleRule) FindApplicableRules(
            IEnumerable<FirstTimeChatUserRule> rules,
            IReadOnlyDictionary<string, HashSet<string>> roleMemberLookup,
            IEnumerable<string>? blacklist,
            string login)
        {
            var exact = FindExactUserRule(rules, login);
            // The exact rule is returned even for a blacklisted login; only the role-based match
            // is suppressed.
            var role = IsBlacklisted(blacklist, login)
                ? null
                : FindMatchingRoleRule(rules, roleMemberLookup, login);

            return (exact, role);
        }

        private static string NormalizeParticipantName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            // Example: " @#Alice " trims to "@#Alice" and then loses every leading '@' and '#',
            // giving "Alice". Spaces after a prefix, as in "@ Alice", are kept.
            return name.Trim().TrimStart('@', '#');
        }
    }
}
