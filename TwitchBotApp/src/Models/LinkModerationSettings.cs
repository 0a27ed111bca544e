/*
 * Holds the chat link moderation options: whether links are blocked, whether a permit command may
 * be used, whitelists of users, role ids, role names and Twitch roles, and settings for
 * automatically permitting raiders and for a raid welcome message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TwitchBotApp.Models;

public sealed class LinkModerationSettings
{
    public bool BlockLinks { get; set; } = true;

    public bool AllowPermitCommand { get; set; } = true;

    public List<string> WhitelistedUsers { get; set; } = new();

    public List<string> WhitelistedRoleIds { get; set; } = new();

    public List<string> WhitelistedRoleNames { get; set; } = new();

    /// <summary>
    /// Moderators are whitelisted by default.
    /// </summary>
    public List<LinkModerationTwitchRole> WhitelistedTwitchRoles { get; set; } =
        new() { LinkModerationTwitchRole.Moderator };

    public bool AutoPermitRaiders { get; set; }

    public int AutoPermitRaidersMinutes { get; set; } = 15;

    public bool SendRaidWelcomeMessage { get; set; }

    public string RaidWelcomeMessage { get; set; } = "Thank you for the raid, {raider}! Welcome in!";

    /// <summary>
    /// Each list is copied into a new list, so adding to or removing from the clone's lists leaves
    /// this instance unchanged.
    /// </summary>
    public LinkModerationSettings Clone() => new()
    {
        BlockLinks = BlockLinks,
        AllowPermitCommand = AllowPermitCommand,
        WhitelistedUsers = WhitelistedUsers.ToList(),
        WhitelistedRoleIds = WhitelistedRoleIds.ToList(),
        WhitelistedRoleNames = WhitelistedRoleNames.ToList(),
        WhitelistedTwitchRoles = WhitelistedTwitchRoles.ToList(),
        AutoPermitRaiders = AutoPermitRaiders,
        AutoPermitRaidersMinutes = AutoPermitRaidersMinutes,
        SendRaidWelcomeMessage = SendRaidWelcomeMessage,
        RaidWelcomeMessage = RaidWelcomeMessage
    };

    /// <summary>
    /// Only the user list is checked here, ignoring case and a leading "@" or "#"; roles are not
    /// considered.
    /// </summary>
    public bool IsWhitelisted(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return false;
        }

        // Each stored name is trimmed and has any leading "@" or "#" characters removed, while the
        // username argument is compared exactly as given; null entries in the list never match.
        return WhitelistedUsers.Any(u =>
            string.Equals(u?.Trim().TrimStart('@', '#'), username, StringComparison.OrdinalIgnoreCase));
    }
}
