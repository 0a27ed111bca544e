namespace TwitchBotApp.Models;

/// <summary>
/// A member of a custom role: the lower-case login, the display name and, when known, the avatar.
/// </summary>
public sealed class RoleMember
{
    public string Login { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? ProfileImageUrl { get; set; }

    public RoleMember Clone() => new() { Login = Login, DisplayName = DisplayName, ProfileImageUrl = ProfileImageUrl };
}
