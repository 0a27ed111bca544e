/*
 * Plays queued stream alerts one after another and looks up channel and user details through the
 * Twitch Helix users endpoint. The alert loop drains the queue until it is empty, completes each
 * item's optional waiter, and re-arms itself if items arrive just as it finishes. Both lookups
 * pick a bearer token in the same order (account token, then bot token, then app token) and return
 * null rather than throwing on a missing token, missing identity or non-success response.
 */
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TwitchBotApp.Models;
using TwitchBotApp.PluginSdk;
using TwitchBotApp.Services;
namespace TwitchBotApp;
public partial class MainWindow : Window
{
    /// <summary>
    /// Items are played strictly in sequence because each playback is awaited before the next
    /// dequeue, so alerts never overlap.
    /// </summary>
    private async Task ProcessStreamAlertQueueAsync()
    {
        try
        {
            while (TryDequeueStreamAlert(out var item))
            {
                try
                {
                    await PlayStreamAlertAsync(item.Request, item.IgnoreEnabled).ConfigureAwait(false);
                    // Completion is optional, for callers that do not wait, and TrySetResult does
                    // not throw if the waiter was already completed.
                    item.Completion?.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    TwitchDiagnosticsLog.Write($"Alerts playback failed for '{item.Request.EventType}' (sequence {item.Sequence}): {ex}");
                    // A failed alert completes its waiter with false (awaiting event handlers must
                    // not fault) and the loop moves on, so one bad alert never blocks the ones
                    // queued behind it.
                    item.Completion?.TrySetResult(false);
                }
            }
        }
        finally
        {
            // The scheduled flag is cleared before the queue is checked again under its lock, so
            // an item enqueued after the last dequeue is not left waiting without a processor.
            Interlocked.Exchange(ref _streamAlertProcessorScheduled, 0);
            lock (_streamAlertQueueSync)
            {
                if (_streamAlertQueue.Count > 0)
                {
                    EnsureStreamAlertProcessor();
                }
            }
        }
    }

    /// <summary>
    /// Returns the channel's profile image URL, or null when no token, no channel identity, a
    /// failed request or an empty URL leaves nothing to return.
    /// </summary>
    private async Task<string?> TryResolveChannelProfileImageUrlAsync()
    {
        var token = _authResult?.AccessToken;
        if (string.IsNullOrWhiteSpace(token) && _botAuthResult is not null)
        {
            token = _botAuthResult.AccessToken;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            token = await _twitchAppTokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var channelId = _channelId;
        var channelLogin = _channelLogin;
        // The account token is validated only when neither id nor login is known, to learn them.
        // Any failure is swallowed, and the check below then returns null.
        if (string.IsNullOrWhiteSpace(channelId) && string.IsNullOrWhiteSpace(channelLogin) && _authResult is not null)
        {
            try
            {
                var tokenInfo = await ValidateTokenAsync(_authResult.AccessToken).ConfigureAwait(false);
                channelId = tokenInfo.User_Id;
                channelLogin = tokenInfo.Login;
            }
            catch
            {
            }
        }

        if (string.IsNullOrWhiteSpace(channelId) && string.IsNullOrWhiteSpace(channelLogin))
        {
            return null;
        }

        // The id is preferred. The login branch runs only when the id is blank, so the login is
        // non-blank there and the empty-string fallback only satisfies nullability.
        var targetUrl = !string.IsNullOrWhiteSpace(channelId)
            ? $"https://api.twitch.tv/helix/users?id={Uri.EscapeDataString(channelId)}"
            : $"https://api.twitch.tv/helix/users?login={Uri.EscapeDataString(channelLogin ?? string.Empty)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, targetUrl);
        request.Headers.TryAddWithoutValidation("Client-Id", _settings.ClientId);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        var evt = await JsonSerializer.DeserializeAsync<TwitchUsersResponse>(
            stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).ConfigureAwait(false);
        // Only the first user in the response is used, and a blank URL is reported as null.
        var profileImageUrl = evt?.Data.FirstOrDefault()?.ProfileImageUrl;
        return string.IsNullOrWhiteSpace(profileImageUrl) ? null : profileImageUrl;
    }

    /// <summary>
    /// Resolves a login to a RoleMember. A blank normalized login returns null before any token or
    /// network work is done.
    /// </summary>
    private async Task<RoleMember?> ResolveUserIdentityFromLoginAsync(string login)
    {
        var normalized = NormalizeParticipantName(login).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        var token = _authResult?.AccessToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            token = _botAuthResult?.AccessToken;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            token = await _twitchAppTokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        // The lowercased login is URL-escaped before it is placed in the query string.
        var targetUrl = $"https://api.twitch.tv/helix/users?login={Uri.EscapeDataString(normalized)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, targetUrl);
        request.Headers.TryAddWithoutValidation("Client-Id", _settings.ClientId);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        var evt = await JsonSerializer.DeserializeAsync<TwitchUsersResponse>(
            stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).ConfigureAwait(false);
        var user = evt?.Data.FirstOrDefault();
        // A response with no users, or a user without a login, counts as not found.
        if (user is null || string.IsNullOrWhiteSpace(user.Login))
        {
            return null;
        }

        // The stored login is trimmed and lowercased. The display name falls back to the login as
        // Twitch returned it, and a blank image URL becomes null.
        return new RoleMember
        {
            Login = user.Login.Trim().ToLowerInvariant(),
            DisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Login : user.DisplayName,
            ProfileImageUrl = string.IsNullOrWhiteSpace(user.ProfileImageUrl) ? null : user.ProfileImageUrl
        };
    }

    private enum ShoutoutNoticeOutcomeKind
    {
        Success,
        Cooldown,
        Failure
    }
}
