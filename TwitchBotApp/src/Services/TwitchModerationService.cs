using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// Helix moderation for the broadcaster's channel: timeouts, bans, moderators, VIPs and message
/// deletion. Users are named by login (or display name) and resolved to ids first.
/// </summary>
public sealed class TwitchModerationService(HttpClient httpClient)
{
    private string _clientId = string.Empty;
    private string _accessToken = string.Empty;
    private string _broadcasterId = string.Empty;
    private string _moderatorId = string.Empty;

    /// <summary>
    /// True only when all four values are non-blank. Every Helix call made through SendAsync checks
    /// this first and throws if it is false.
    /// </summary>
    public bool IsReady =>
        !string.IsNullOrWhiteSpace(_clientId) && !string.IsNullOrWhiteSpace(_accessToken)
        && !string.IsNullOrWhiteSpace(_broadcasterId) && !string.IsNullOrWhiteSpace(_moderatorId);

    /// <summary>
    /// A null argument is stored as an empty string, so it leaves IsReady false instead of throwing
    /// here. Calling this again replaces all four values.
    /// </summary>
    public void Configure(string clientId, string accessToken, string broadcasterId, string moderatorId)
    {
        _clientId = clientId ?? string.Empty;
        _accessToken = accessToken ?? string.Empty;
        _broadcasterId = broadcasterId ?? string.Empty;
        _moderatorId = moderatorId ?? string.Empty;
    }

    /// <summary>
    /// This uses the same endpoint and body as BanAsync. The duration field in seconds is the only
    /// difference, and it is what makes the ban temporary.
    /// </summary>
    public async Task TimeoutAsync(string user, int seconds)
    {
        var userId = await ResolveUserIdAsync(user).ConfigureAwait(false);
        await SendAsync(HttpMethod.Post, $"/moderation/bans?{ChannelModeratorQuery()}",
            new { data = new { user_id = userId, duration = seconds } }).ConfigureAwait(false);
    }

    public async Task BanAsync(string user)
    {
        var userId = await ResolveUserIdAsync(user).ConfigureAwait(false);
        await SendAsync(HttpMethod.Post, $"/moderation/bans?{ChannelModeratorQuery()}",
            new { data = new { user_id = userId } }).ConfigureAwait(false);
    }

    public async Task UnbanAsync(string user)
    {
        var userId = await ResolveUserIdAsync(user).ConfigureAwait(false);
        // An unban is a DELETE with the user in the query string and no request body.
        await SendAsync(HttpMethod.Delete, $"/moderation/bans?{ChannelModeratorQuery()}&user_id={HelixRequest.Escape(userId)}").ConfigureAwait(false);
    }

    public Task AddModeratorAsync(string login) => ChangeRoleAsync(HttpMethod.Post, "/moderation/moderators", login);

    public Task RemoveModeratorAsync(string login) => ChangeRoleAsync(HttpMethod.Delete, "/moderation/moderators", login);

    public Task AddVipAsync(string login) => ChangeRoleAsync(HttpMethod.Post, "/channels/vips", login);

    public Task RemoveVipAsync(string login) => ChangeRoleAsync(HttpMethod.Delete, "/channels/vips", login);

    public Task<bool> IsModeratorAsync(string login) => HasRoleAsync("/moderation/moderators", login);

    public Task<bool> IsVipAsync(string login) => HasRoleAsync("/channels/vips", login);

    public Task DeleteMessageAsync(string messageId) =>
        SendAsync(HttpMethod.Delete, $"/moderation/chat?{ChannelModeratorQuery()}&message_id={HelixRequest.Escape(messageId)}");

    /// <summary>
    /// Sends a Helix shoutout from the channel to the user. Twitch's cooldown answer (429) comes
    /// back as a cooldown result of 2 minutes, other failures as a failed result.
    /// </summary>
    public async Task<TwitchShoutoutResult> SendShoutoutAsync(string login)
    {
        // Name resolution goes through SendAsync, so an unconfigured service or an unknown user
        // throws before any shoutout is sent.
        var userId = await ResolveUserIdAsync(login).ConfigureAwait(false);
        // This request is built by hand, not through SendAsync, so the status code is still
        // available for the 429 check below.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{HelixRequest.BaseUrl}/chat/shoutouts?from_broadcaster_id={HelixRequest.Escape(_broadcasterId)}&to_broadcaster_id={HelixRequest.Escape(userId)}&moderator_id={HelixRequest.Escape(_moderatorId)}");
        request.Headers.TryAddWithoutValidation("Client-Id", _clientId);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
        using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return TwitchShoutoutResult.Completed();

        // The body is read only on failure and passed into the result for the caller to show.
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if ((int)response.StatusCode == 429)
        {
            // Twitch allows one shoutout every 2 minutes (every 60 for the same channel), so a
            // 429 waits out the 2-minute shoutout cooldown.
            return TwitchShoutoutResult.Cooldown(TimeSpan.FromMinutes(2), body);
        }

        return TwitchShoutoutResult.Failed($"Twitch shoutout failed ({(int)response.StatusCode}): {body}");
    }

    private async Task ChangeRoleAsync(HttpMethod method, string path, string login)
    {
        var userId = await ResolveUserIdAsync(login).ConfigureAwait(false);
        // Role changes name only the broadcaster, never a moderator_id.
        await SendAsync(method, $"{path}?broadcaster_id={HelixRequest.Escape(_broadcasterId)}&user_id={HelixRequest.Escape(userId)}").ConfigureAwait(false);
    }

    private async Task<bool> HasRoleAsync(string path, string login)
    {
        var userId = await ResolveUserIdAsync(login).ConfigureAwait(false);
        var json = await SendAsync(HttpMethod.Get, $"{path}?broadcaster_id={HelixRequest.Escape(_broadcasterId)}&user_id={HelixRequest.Escape(userId)}").ConfigureAwait(false);
        // Any entry in data means the user holds the role. A null or empty data list gives false.
        return JsonSerializer.Deserialize<HelixData<JsonElement>>(json)?.Data is { Count: > 0 };
    }

    private async Task<string> ResolveUserIdAsync(string user)
    {
        // For example, " @SomeName " becomes "somename". Input that is blank after trimming throws
        // before any request is sent.
        var login = (user ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();
        if (login.Length == 0)
            throw new InvalidOperationException("A user name is required.");

        var json = await SendAsync(HttpMethod.Get, $"/users?login={HelixRequest.Escape(login)}").ConfigureAwait(false);
        // Only the first match is used. A match without an id is treated as not found.
        var found = JsonSerializer.Deserialize<TwitchUsersResponse>(json)?.Data.FirstOrDefault();
        return found?.Id is { Length: > 0 } id ? id : throw new InvalidOperationException($"Twitch user '{login}' was not found.");
    }

    private string ChannelModeratorQuery() =>
        $"broadcaster_id={HelixRequest.Escape(_broadcasterId)}&moderator_id={HelixRequest.Escape(_moderatorId)}";

    private Task<string> SendAsync(HttpMethod method, string pathAndQuery, object? body = null)
    {
        if (!IsReady)
            throw new InvalidOperationException("Twitch moderation is not connected.");
        return HelixRequest.SendAsync(httpClient, method, pathAndQuery, _accessToken, _clientId, body);
    }
}
