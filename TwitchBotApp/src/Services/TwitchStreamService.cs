using System.Text.Json;
using System.Text.Json.Serialization;

namespace TwitchBotApp.Services;

/// <summary>
/// A live stream as Helix GET /streams returns it.
/// </summary>
public sealed class TwitchStreamInfo
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("game_name")]
    public string GameName { get; set; } = string.Empty;

    [JsonPropertyName("viewer_count")]
    public int ViewerCount { get; set; }

    [JsonPropertyName("started_at")]
    public DateTimeOffset StartedAt { get; set; }

    [JsonPropertyName("language")]
    public string Language { get; set; } = string.Empty;
}

public sealed class TwitchStreamService(HttpClient? httpClient = null)
{
    /// <summary>
    /// A missing client is replaced by a new one that this service owns.
    /// </summary>
    private readonly HttpClient _httpClient = httpClient ?? new HttpClient();

    /// <summary>
    /// The broadcaster's live stream, or null when offline; HTTP errors throw.
    /// </summary>
    public async Task<TwitchStreamInfo?> GetStreamAsync(string accessToken, string clientId, string broadcasterId)
    {
        var json = await HelixRequest.SendAsync(_httpClient, HttpMethod.Get,
            $"/streams?user_id={HelixRequest.Escape(broadcasterId)}", accessToken, clientId).ConfigureAwait(false);
        // Helix wraps results in a "data" array. An offline broadcaster gives an empty array, so
        // FirstOrDefault yields null, and a JSON null body also yields null.
        return JsonSerializer.Deserialize<HelixData<TwitchStreamInfo>>(json)?.Data?.FirstOrDefault();
    }
}
