using System;

namespace TwitchBotApp.Services;

/// <summary>
/// Reads the chat service's client secret from the first set environment variable in a list of
/// names.
/// </summary>
public sealed class EnvironmentTwitchClientSecretProvider : ITwitchClientSecretProvider
{
    private readonly string[] _variableNames;

    /// <summary>
    /// With no names passed, or null, one built-in variable name is used, so the list is never
    /// empty.
    /// </summary>
    public EnvironmentTwitchClientSecretProvider(params string[] variableNames)
    {
        _variableNames = variableNames is { Length: > 0 }
            ? variableNames
            : new[] { "DALBERIO_TWITCH_CLIENT_SECRET" };
    }

    /// <summary>
    /// The names are tried in order. Blank or whitespace-only values are skipped, and the first
    /// usable value is returned trimmed.
    /// </summary>
    public bool TryGetClientSecret(out string clientSecret)
    {
        foreach (var variableName in _variableNames)
        {
            var value = Environment.GetEnvironmentVariable(variableName);
            if (!string.IsNullOrWhiteSpace(value))
            {
                clientSecret = value.Trim();
                return true;
            }
        }

        clientSecret = string.Empty;
        return false;
    }
}
