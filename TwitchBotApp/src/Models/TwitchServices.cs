/*
 * Declares the JSON shape of a Helix user lookup and a record describing the outcome of a shoutout
 * request.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TwitchBotApp.Models;

public sealed class TwitchUsersResponse
{
    /// <summary>
    /// Defaults to an empty list, so a response with no data key still reads as zero users.
    /// </summary>
    [JsonPropertyName("data")]
    public List<TwitchUserDto> Data { get; set; } = new();
}

/// <summary>
/// The three factories cover the states in use: Completed has success and nothing else; Cooldown is
/// not a success, sets IsCooldown and carries the wait time; Failed carries only the message.
/// </summary>
public sealed record TwitchShoutoutResult(bool Success, bool IsCooldown, TimeSpan? RetryAfter, string? ErrorMessage)
{
    public static TwitchShoutoutResult Completed() => new(true, false, null, null);

    public static TwitchShoutoutResult Cooldown(TimeSpan retryAfter, string? errorMessage = null)
        => new(false, true, retryAfter, errorMessage);

    public static TwitchShoutoutResult Failed(string errorMessage)
        => new(false, false, null, errorMessage);
}

/// <summary>
/// One user of Helix GET /users.
/// </summary>
public sealed class TwitchUserDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("login")]
    public string Login { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("profile_image_url")]
    public string? ProfileImageUrl { get; set; }
}
