namespace TwitchBotApp.Models;

/// <summary>
/// One named profile; its data lives in the profile folder named by Id.
/// </summary>
public sealed class UserProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    public UserProfile Clone() => new() { Id = Id, Name = Name };
}
