/*
 * Holds the active profile identifier and the list of user profiles.
 */
using System.Collections.Generic;

namespace TwitchBotApp.Models;

public sealed class ProfileConfiguration
{
    public string ActiveProfileId { get; set; } = "default";
    public List<UserProfile> Profiles { get; set; } = new();
}
