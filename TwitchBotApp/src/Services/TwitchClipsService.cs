using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// A clip as Helix GET /clips returns it.
/// </summary>
public sealed class TwitchClip
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("embed_url")]
    public string EmbedUrl { get; set; } = string.Empty;

    [JsonPropertyName("duration")]
    public double Duration { get; set; }
}

/// <summary>
/// Looks up a channel's clips with an app access token (smart shoutouts).
/// </summary>
public sealed class TwitchClipsService(HttpClient httpClient, TwitchAppAccessTokenProvider tokenProvider, Action<string> log)
{
    /// <summary>
    /// The channel's clips, newest window first as Helix orders them: at most <paramref name="maxCount"/>
    /// (1..100), from the last <paramref name="lookbackDays"/> days (0 = any age). An unknown channel
    /// gives an empty list; a missing app token throws.
    /// </summary>
    public async Task<IReadOnlyList<TwitchClip>> GetClipsAsync(string clientId, string login, int lookbackDays, int maxCount, CancellationToken ct = default)
    {
        var token = await tokenProvider.GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Clips need a Twitch app token: set the Twitch client secret environment variable.");

        var usersJson = await HelixRequest.SendAsync(httpClient, HttpMethod.Get,
            $"/users?login={HelixRequest.Escape(login.Trim().TrimStart('@').ToLowerInvariant())}", token, clientId, cancellationToken: ct).ConfigureAwait(false);
        var broadcasterId = JsonSerializer.Deserialize<TwitchUsersResponse>(usersJson)?.Data.FirstOrDefault()?.Id;
        if (string.IsNullOrWhiteSpace(broadcasterId))
        {
            log($"Clips: Twitch user '{login}' not found.");
            return [];
        }

        var query = $"/clips?broadcaster_id={HelixRequest.Escape(broadcasterId)}&first={Math.Clamp(maxCount, 1, 100)}";
        if (lookbackDays > 0)
            query += "&started_at=" + HelixRequest.Escape(DateTimeOffset.UtcNow.AddDays(-lookbackDays).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        var json = await HelixRequest.SendAsync(httpClient, HttpMethod.Get, query, token, clientId, cancellationToken: ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<HelixData<TwitchClip>>(json)?.Data ?? [];
    }
}
