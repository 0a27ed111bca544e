/*
 * Carries the tokens, their expiry time and the granted scopes from a Twitch sign-in.
 */
using System;

namespace TwitchBotApp.Models;

public sealed class TwitchAuthResult
{
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public required string[] Scopes { get; init; }
}
