/*
 * Persists Twitch auth tokens as indented JSON, by default in authstate.json in the data folder,
 * mapping between TwitchAuthResult and a private AuthState shape. Load returns null for a missing
 * file, an unreadable or invalid file, or one with no access token, so callers handle all of these
 * as no saved login. Save replaces the whole file, and Clear deletes it.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TwitchBotApp.Services;

public sealed class AuthStateStorageService
{
    private readonly string _filePath;
    private readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true
    };

    public AuthStateStorageService(string? filePath = null)
    {
        _filePath = filePath ?? TwitchBotApp.Services.AppStoragePaths.GetDataFile("authstate.json");
    }

    public Models.TwitchAuthResult? Load()
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            var state = JsonSerializer.Deserialize<AuthState>(json);
            // A state without an access token counts as no saved login, even if a refresh token is
            // present.
            if (state == null || string.IsNullOrWhiteSpace(state.AccessToken))
            {
                return null;
            }

            // A null refresh token becomes an empty string and null scopes an empty array, so
            // callers need no null checks on either.
            return new Models.TwitchAuthResult
            {
                AccessToken = state.AccessToken,
                RefreshToken = state.RefreshToken ?? string.Empty,
                ExpiresAt = state.ExpiresAt,
                Scopes = state.Scopes ?? Array.Empty<string>()
            };
        }
        catch
        {
            // Unlike the appearance storage, no backup copy of an unreadable file is kept here.
            return null;
        }
    }

    public void Save(Models.TwitchAuthResult result)
    {
        var state = new AuthState
        {
            AccessToken = result.AccessToken,
            RefreshToken = result.RefreshToken,
            ExpiresAt = result.ExpiresAt,
            Scopes = result.Scopes
        };

        AppStoragePaths.EnsureParentDirectory(_filePath);
        var json = JsonSerializer.Serialize(state, _options);
        File.WriteAllText(_filePath, json);
    }

    public void Clear()
    {
        if (File.Exists(_filePath))
        {
            try
            {
                // A failed delete is ignored, so the file may remain and be loaded again by a
                // later Load.
                File.Delete(_filePath);
            }
            catch
            {
                // ignore cleanup failures
            }
        }
    }

    private sealed class AuthState
    {
        public string AccessToken { get; set; } = string.Empty;
        public string? RefreshToken { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        public string[]? Scopes { get; set; }
    }
}
