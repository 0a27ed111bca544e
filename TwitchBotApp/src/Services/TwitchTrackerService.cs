using System.Net.Http.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// Channel statistics from TwitchTracker's public summary API.
/// </summary>
public sealed class TwitchTrackerService(HttpClient? httpClient = null)
{
    private readonly HttpClient _httpClient = httpClient ?? new HttpClient();

    /// <summary>
    /// The login is trimmed and lowercased, so " Name " and "name" request the same summary. HTTP
    /// and JSON errors throw, and a JSON null gives null.
    /// </summary>
    public Task<TwitchTrackerChannelSummary?> GetChannelSummaryAsync(string channelLogin) =>
        _httpClient.GetFromJsonAsync<TwitchTrackerChannelSummary>(
            $"https://twitchtracker.com/api/channels/summary/{Uri.EscapeDataString(channelLogin.Trim().ToLowerInvariant())}");
}
