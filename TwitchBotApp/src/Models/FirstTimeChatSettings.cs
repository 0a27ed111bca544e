/*
 * Settings for greeting first-time chatters. It holds a global switch, message template and
 * optional sound, a blacklist, and per-user or per-role rules with their own message and sound
 * choices. Both templates contain a {user} placeholder by default. Clone copies each rule and
 * builds a new blacklist list.
 */
using System.Runtime.CompilerServices;

namespace TwitchBotApp.Models;

public sealed class FirstTimeChatUserRule
{
    public string UserName { get; set; } = string.Empty;

    public bool MatchRole { get; set; }

    public string? RoleId { get; set; }

    public string? RoleName { get; set; }

    public bool Enabled { get; set; } = true;

    public bool SendMessage { get; set; } = true;

    public string MessageTemplate { get; set; } = "Welcome {user}!";

    public bool PlaySound { get; set; }

    public string? SoundId { get; set; }

    /// <summary>
    /// Role rules show "Role: " plus the role name, or "(missing role)" when RoleName is null. User
    /// rules show UserName.
    /// </summary>
    public string DisplayTarget => MatchRole
        ? $"Role: {RoleName ?? "(missing role)"}"
        : UserName;

    public FirstTimeChatUserRule Clone()
    {
        return new FirstTimeChatUserRule
        {
            UserName = UserName,
            MatchRole = MatchRole,
            RoleId = RoleId,
            RoleName = RoleName,
            Enabled = Enabled,
            SendMessage = SendMessage,
            MessageTemplate = MessageTemplate,
            PlaySound = PlaySound,
            SoundId = SoundId
        };
    }
}

public sealed class FirstTimeChatSettings
{
    public bool Enabled { get; set; }

    public bool SendMessage { get; set; } = true;

    public string MessageTemplate { get; set; } = "Welcome {user}! Thanks for chatting.";

    public bool PlaySound { get; set; }

    public string? SoundId { get; set; }

    public List<FirstTimeChatUserRule> CustomUsers { get; set; } = [];

    public List<string> GlobalBlacklist { get; set; } = [];

    /// <summary>
    /// CustomUsers and GlobalBlacklist must be non-null. Rules are cloned one by one, and blacklist
    /// names are copied into a fresh list.
    /// </summary>
    public FirstTimeChatSettings Clone() => new()
    {
        Enabled = Enabled,
        SendMessage = SendMessage,
        MessageTemplate = MessageTemplate,
        PlaySound = PlaySound,
        SoundId = SoundId,
        CustomUsers = CustomUsers.Select(r => r.Clone()).ToList(),
        GlobalBlacklist = GlobalBlacklist.Select(user => user).ToList()
    };
}
