/*
 * Connects to Twitch EventSub over a WebSocket, registers subscriptions through the Helix REST
 * endpoint once the server supplies a session id, and turns incoming notifications into typed .NET
 * events. ConnectAsync stores the credentials, tears down any earlier connection and opens the
 * socket. A background receive loop assembles each message into a UTF-8 string and hands it to
 * HandleMessageAsync. A welcome message records the session id and starts the subscription posts,
 * and a reconnect message swaps the socket for the given URL under the same cancellation source.
 * Notifications are dispatched by subscription type to per-event parsers that raise the matching
 * event.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

public sealed class TwitchEventSubClient : IAsyncDisposable
{
    /// <summary>
    /// Each POST to this endpoint registers one event type, bound to the current WebSocket session
    /// through transport.session_id.
    /// </summary>
    private const string EventSubEndpoint = "https://api.twitch.tv/helix/eventsub/subscriptions";
    /// <summary>
    /// Shared by every subscription post and disposed only in DisposeAsync.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    private ClientWebSocket? _webSocket;
    /// <summary>
    /// Linked to the caller's token in ConnectAsync. Its token is handed to the first socket and to
    /// any socket opened by a reconnect, so cancelling it reaches whichever receive loop is
    /// running.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;
    /// <summary>
    /// Set from session_welcome and cleared by DisconnectAsync. SubscribeAsync and
    /// SubscribeToRedemptionsAsync post nothing while it is null.
    /// </summary>
    private string? _sessionId;
    /// <summary>
    /// Starting URL used by ConnectAsync. Reconnect URLs go straight to ConnectWebSocketAsync and
    /// are never stored here, so a later ConnectAsync starts from this address again.
    /// </summary>
    private Uri _websocketUri = new("wss://eventsub.wss.twitch.tv/ws");
    private string? _accessToken;
    private string? _clientId;
    private string? _broadcasterId;

    public event EventHandler<ChannelRewardRedeemedEventArgs>? RewardRedeemed;
    public event EventHandler<StreamStatusEventArgs>? StreamOnline;
    public event EventHandler<StreamStatusEventArgs>? StreamOffline;
    public event EventHandler<RaidEventArgs>? ChannelRaided;
    public event EventHandler<FollowEventArgs>? ChannelFollowed;
    public event EventHandler<SubscriptionEventArgs>? ChannelSubscribed;
    public event EventHandler<SubscriptionGiftEventArgs>? ChannelSubscriptionGifted;
    public event EventHandler<CheerEventArgs>? ChannelCheered;
    public event EventHandler<HypeTrainEventArgs>? HypeTrainBegin;
    public event EventHandler<HypeTrainEventArgs>? HypeTrainProgress;
    public event EventHandler<HypeTrainEventArgs>? HypeTrainEnd;
    /// <summary>
    /// Raised when the redemption, stream.online or stream.offline subscription throws. Failures in
    /// the optional groups are swallowed inside SubscribeToDefaultEventsAsync and never reach this
    /// event.
    /// </summary>
    public event EventHandler<Exception>? SubscriptionFailed;

    /// <summary>
    /// Returns as soon as the socket is open. Subscriptions are made later, after the server's
    /// welcome message arrives on the receive loop.
    /// </summary>
    public async Task ConnectAsync(string accessToken, string clientId, string broadcasterId, CancellationToken cancellationToken = default)
    {
        _accessToken = accessToken;
        _clientId = clientId;
        _broadcasterId = broadcasterId;

        // Cancels and awaits any previous loop and closes its socket, so a second ConnectAsync
        // replaces the connection instead of running two. The credentials stored just above
        // survive this call, because DisconnectAsync only clears the session id.
        await DisconnectAsync().ConfigureAwait(false);

        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await ConnectWebSocketAsync(_websocketUri, _cts.Token).ConfigureAwait(false);
    }

    private async Task ConnectWebSocketAsync(Uri uri, CancellationToken cancellationToken)
    {
        // This assignment replaces the field without disposing the old socket, which is why
        // DisconnectAsync and ReconnectAsync close it first.
        _webSocket = new ClientWebSocket();
        await _webSocket.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);
        // The loop runs on the thread pool. The task is kept so DisconnectAsync can await it.
        _receiveTask = Task.Run(() => ReceiveLoopAsync(cancellationToken));
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        if (_webSocket is null)
        {
            return;
        }

        // 8 KB per receive call. A longer message arrives in several chunks, which the inner
        // do/while joins into one string.
        var buffer = new byte[8192];

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A new builder and decoder for each message keep partial text and decoder state
                // from leaking into the next message.
                var builder = new StringBuilder();
                var decoder = Encoding.UTF8.GetDecoder();
                // Sized with GetMaxCharCount so one full chunk always decodes into this array; for
                // 8192 bytes that is 8193 chars.
                var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                System.Net.WebSockets.WebSocketReceiveResult result;
                do
                {
                    result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                    // A close frame ends the loop without touching the socket. Closing and
                    // disposing are left to DisconnectAsync.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    // The decoder keeps the bytes of a UTF-8 character split across two receives.
                    builder.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                }
                while (!result.EndOfMessage);

                // Awaited inside the loop, so a reconnect triggered by this message completes
                // before the next read starts.
                await HandleMessageAsync(builder.ToString()).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Reached when DisconnectAsync cancels the token during a receive.
                break;
            }
            catch
            {
                // Any other error, such as a receive on a closed or disposed socket, also ends the
                // loop. Nothing here retries or reconnects.
                break;
            }
        }
    }

    /// <summary>
    /// Parses one complete message and acts on metadata.message_type. A message with no metadata or
    /// message_type, an unknown type, or invalid JSON is dropped without an error.
    /// </summary>
    internal async Task HandleMessageAsync(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("metadata", out var metadata))
            {
                return;
            }

            if (!metadata.TryGetProperty("message_type", out var messageTypeElement))
            {
                return;
            }

            var type = messageTypeElement.GetString();

            switch (type)
            {
                case "session_welcome":
                    // Acts only when payload.session.id is present. A welcome without it leaves
                    // the session id unchanged and no subscriptions start.
                    if (doc.RootElement.TryGetProperty("payload", out var welcomePayload)
                        && welcomePayload.TryGetProperty("session", out var sessionElement)
                        && sessionElement.TryGetProperty("id", out var sessionIdElement))
                    {
                        // Must be set before the subscriptions start, because every Helix post
                        // copies it into transport.session_id.
                        _sessionId = sessionIdElement.GetString();
                        // Fire-and-forget so the receive loop keeps reading while the Helix calls
                        // run; an exception from it is raised through SubscriptionFailed.
                        _ = SubscribeToDefaultEventsObservedAsync();
                    }
                    break;
                case "session_reconnect":
                    if (doc.RootElement.TryGetProperty("payload", out var reconnectPayload)
                        && reconnectPayload.TryGetProperty("session", out var reconnectSession)
                        && reconnectSession.TryGetProperty("reconnect_url", out var reconnectUrlElement))
                    {
                        var reconnectUrl = reconnectUrlElement.GetString();
                        if (!string.IsNullOrWhiteSpace(reconnectUrl))
                        {
                            // Runs on the receive loop's own call path. The current socket is
                            // closed and disposed, then a new one is opened with the same _cts
                            // token. An invalid URL makes new Uri throw, and the outer catch drops
                            // the message.
                            await ReconnectAsync(new Uri(reconnectUrl)).ConfigureAwait(false);
                        }
                    }
                    break;
                case "notification":
                    if (doc.RootElement.TryGetProperty("payload", out var payload)
                        && payload.TryGetProperty("subscription", out var subscriptionElement)
                        && payload.TryGetProperty("event", out var eventElement))
                    {
                        // Needs both payload.subscription and payload.event. A notification
                        // missing either is ignored.
                        HandleNotification(subscriptionElement, eventElement);
                    }
                    break;
            }
        }
        catch
        {
            // ignore malformed messages
        }
    }

    /// <summary>
    /// Chooses the parser by subscription.type; a missing or unknown type raises nothing. Parse
    /// errors are caught either inside the handler or by HandleMessageAsync, so a bad payload never
    /// ends the receive loop.
    /// </summary>
    private void HandleNotification(JsonElement subscription, JsonElement evt)
    {
        var eventType = subscription.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;

        switch (eventType)
        {
            case "channel.channel_points_custom_reward_redemption.add":
                HandleRewardNotification(evt);
                break;
            case "stream.online":
                HandleStreamOnline(evt);
                break;
            case "stream.offline":
                HandleStreamOffline(evt);
                break;
            case "channel.raid":
                HandleRaid(evt);
                break;
            case "channel.follow":
                HandleFollow(evt);
                break;
            case "channel.subscribe":
                HandleSubscription(evt);
                break;
            case "channel.subscription.gift":
                HandleSubscriptionGift(evt);
                break;
            case "channel.cheer":
                HandleCheer(evt);
                break;
            case "channel.hype_train.begin":
                // The three hype-train types share one parser; the event to raise is passed in as
                // the handler.
                HandleHypeTrain(evt, HypeTrainBegin);
                break;
            case "channel.hype_train.progress":
                HandleHypeTrain(evt, HypeTrainProgress);
                break;
            case "channel.hype_train.end":
                HandleHypeTrain(evt, HypeTrainEnd);
                break;
        }
    }

    /// <summary>
    /// reward.id is required: GetProperty throws when it is missing, and the catch drops the
    /// redemption. The display name falls back to the login and then to "Viewer". For example,
    /// user_name missing and user_login "abc" gives "abc"; both missing gives "Viewer".
    /// </summary>
    private void HandleRewardNotification(JsonElement evt)
    {
        try
        {
            var redemptionId = evt.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
            var reward = evt.GetProperty("reward");
            var rewardId = reward.GetProperty("id").GetString() ?? string.Empty;
            var userLogin = evt.TryGetProperty("user_login", out var loginElement) ? loginElement.GetString() : null;
            var userName = (evt.TryGetProperty("user_name", out var nameElement) ? nameElement.GetString() : null) ?? userLogin;
            var message = evt.TryGetProperty("user_input", out var inputElement)
                ? inputElement.GetString() ?? string.Empty
                : string.Empty;

            RewardRedeemed?.Invoke(this, new ChannelRewardRedeemedEventArgs
            {
                RewardId = rewardId,
                RedemptionId = redemptionId ?? string.Empty,
                UserDisplayName = userName ?? "Viewer",
                UserLogin = userLogin ?? string.Empty,
                Message = message
            });
        }
        catch
        {
            // ignore malformed rewards
        }
    }

    /// <summary>
    /// A missing or unparsable started_at leaves StartedAt null, and the event is still raised.
    /// </summary>
    private void HandleStreamOnline(JsonElement evt)
    {
        DateTimeOffset? startedAt = null;

        if (evt.TryGetProperty("started_at", out var startedElement)
            && DateTimeOffset.TryParse(startedElement.GetString(), out var parsed))
        {
            startedAt = parsed;
        }

        StreamOnline?.Invoke(this, new StreamStatusEventArgs
        {
            StartedAt = startedAt
        });
    }

    private void HandleStreamOffline(JsonElement evt)
    {
        // Raised with empty args, so StartedAt is always null for the offline event.
        StreamOffline?.Invoke(this, new StreamStatusEventArgs());
    }

    private void HandleRaid(JsonElement evt)
    {
        try
        {
            var userLogin = evt.TryGetProperty("from_broadcaster_user_login", out var loginElement)
                ? loginElement.GetString()
                : null;
            // A present but JSON-null name yields null here. The ?? userLogin when building the
            // args then falls back to the login.
            var userName = evt.TryGetProperty("from_broadcaster_user_name", out var nameElement)
                ? nameElement.GetString()
                : userLogin;
            // Reads "viewers" first, then "viewer_count", else 0. GetInt32 throws on a non-number,
            // and the catch drops the raid.
            var viewers = evt.TryGetProperty("viewers", out var viewersElement)
                ? viewersElement.GetInt32()
                : evt.TryGetProperty("viewer_count", out var viewerCountElement) ? viewerCountElement.GetInt32() : 0;

            // A raid without a sender login is not raised.
            if (string.IsNullOrWhiteSpace(userLogin))
            {
                return;
            }

            ChannelRaided?.Invoke(this, new RaidEventArgs
            {
                FromBroadcasterLogin = userLogin,
                FromBroadcasterDisplayName = userName ?? userLogin,
                ViewerCount = viewers
            });
        }
        catch
        {
            // ignore malformed raid payloads
        }
    }

    private void HandleFollow(JsonElement evt)
    {
        try
        {
            var userLogin = TryGetString(evt, "user_login");
            // TryGetString returns null for a non-string value, so a missing or non-string
            // user_name falls back to the login.
            var userName = TryGetString(evt, "user_name") ?? userLogin;

            // A follow without a login is dropped.
            if (string.IsNullOrWhiteSpace(userLogin))
            {
                return;
            }

            DateTimeOffset? followedAt = null;
            if (evt.TryGetProperty("followed_at", out var followedAtElement)
                && DateTimeOffset.TryParse(followedAtElement.GetString(), out var parsedAt))
            {
                followedAt = parsedAt;
            }

            ChannelFollowed?.Invoke(this, new FollowEventArgs
            {
                UserLogin = userLogin,
                UserDisplayName = userName ?? userLogin,
                FollowedAt = followedAt
            });
        }
        catch
        {
            // ignore malformed follow payloads
        }
    }

    private void HandleSubscription(JsonElement evt)
    {
        try
        {
            var userLogin = TryGetString(evt, "user_login");
            var userName = TryGetString(evt, "user_name") ?? userLogin;
            if (string.IsNullOrWhiteSpace(userLogin))
            {
                return;
            }

            // ParseTier maps "2000" to 2 and "3000" to 3. Anything else, including a missing tier,
            // gives 1.
            var tier = ParseTier(TryGetString(evt, "tier"));
            // Accepts a JSON true/false or a string such as "true". Missing or unparsable values
            // count as false.
            var isGift = TryGetBool(evt, "is_gift") ?? false;

            ChannelSubscribed?.Invoke(this, new SubscriptionEventArgs
            {
                UserLogin = userLogin,
                UserDisplayName = userName ?? userLogin,
                Tier = tier,
                IsGift = isGift
            });
        }
        catch
        {
            // ignore malformed subscribe payloads
        }
    }

    /// <summary>
    /// No login is required here, so anonymous gifts are raised. A blank name becomes "Anonymous"
    /// and a missing login becomes an empty string.
    /// </summary>
    private void HandleSubscriptionGift(JsonElement evt)
    {
        try
        {
            var userLogin = TryGetString(evt, "user_login");
            var userName = TryGetString(evt, "user_name");
            var tier = ParseTier(TryGetString(evt, "tier"));
            // A missing total gives 1, and Math.Max below lifts 0 or negative values to 1; for
            // example, total 0 is reported as 1.
            var total = TryGetInt(evt, "total") ?? 1;
            // Stays null when cumulative_total is absent, JSON null or not an integer.
            var cumulative = TryGetInt(evt, "cumulative_total");
            var isAnonymous = TryGetBool(evt, "is_anonymous") ?? false;

            ChannelSubscriptionGifted?.Invoke(this, new SubscriptionGiftEventArgs
            {
                UserLogin = userLogin ?? string.Empty,
                UserDisplayName = string.IsNullOrWhiteSpace(userName) ? "Anonymous" : userName,
                Tier = tier,
                Total = Math.Max(1, total),
                CumulativeTotal = cumulative,
                IsAnonymous = isAnonymous
            });
        }
        catch
        {
            // ignore malformed gift payloads
        }
    }

    private void HandleCheer(JsonElement evt)
    {
        try
        {
            // Cheers are raised even without a login. Bits default to 0 and are clamped at 0, so
            // -5 is reported as 0.
            var isAnonymous = TryGetBool(evt, "is_anonymous") ?? false;
            var userLogin = TryGetString(evt, "user_login");
            var userName = TryGetString(evt, "user_name");
            var bits = TryGetInt(evt, "bits") ?? 0;
            var message = TryGetString(evt, "message") ?? string.Empty;

            ChannelCheered?.Invoke(this, new CheerEventArgs
            {
                UserLogin = userLogin ?? string.Empty,
                UserDisplayName = string.IsNullOrWhiteSpace(userName) ? "Anonymous" : userName,
                Bits = Math.Max(0, bits),
                Message = message,
                IsAnonymous = isAnonymous
            });
        }
        catch
        {
            // ignore malformed cheer payloads
        }
    }

    private void HandleHypeTrain(JsonElement evt, EventHandler<HypeTrainEventArgs>? handler)
    {
        try
        {
            // A missing level gives 0, which Math.Max raises to 1. A non-number level makes
            // GetInt32 throw, and the catch drops the event.
            var level = evt.TryGetProperty("level", out var levelElement) ? levelElement.GetInt32() : 0;
            // Tries "total", then "total_points", then 0. The goal on the next line follows the
            // same pattern with "goal" and "goal_points".
            var total = TryGetInt(evt, "total") ?? TryGetInt(evt, "total_points") ?? 0;
            var goal = TryGetInt(evt, "goal") ?? TryGetInt(evt, "goal_points") ?? 0;

            DateTimeOffset? expiresAt = null;
            if (evt.TryGetProperty("expires_at", out var expiresAtElement)
                && DateTimeOffset.TryParse(expiresAtElement.GetString(), out var parsedAt))
            {
                expiresAt = parsedAt;
            }

            DateTimeOffset? endedAt = null;
            if (evt.TryGetProperty("ended_at", out var endedAtElement)
                && DateTimeOffset.TryParse(endedAtElement.GetString(), out var parsedEnd))
            {
                endedAt = parsedEnd;
            }

            handler?.Invoke(this, new HypeTrainEventArgs
            {
                Level = Math.Max(1, level),
                TotalPoints = Math.Max(0, total),
                GoalPoints = Math.Max(0, goal),
                ExpiresAt = expiresAt,
                EndedAt = endedAt
            });
        }
        catch
        {
            // ignore malformed hype train payloads
        }
    }

    /// <summary>
    /// Returns a JSON number that fits in Int32, or a string that int.TryParse accepts. For
    /// example, 5 and "5" both give 5, while 2.5, "abc", JSON null or a number beyond Int32 give
    /// null.
    /// </summary>
    private static int? TryGetInt(JsonElement evt, string propertyName)
    {
        if (!evt.TryGetProperty(propertyName, out var element))
        {
            return null;
        }

        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var numberValue))
        {
            return numberValue;
        }

        if (element.ValueKind == JsonValueKind.String
            && int.TryParse(element.GetString(), out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Accepts JSON true/false, or a string that bool.TryParse accepts case-insensitively, such as
    /// "True". Anything else gives null.
    /// </summary>
    private static bool? TryGetBool(JsonElement evt, string propertyName)
    {
        if (!evt.TryGetProperty(propertyName, out var element))
        {
            return null;
        }

        if (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False)
        {
            return element.GetBoolean();
        }

        if (element.ValueKind == JsonValueKind.String
            && bool.TryParse(element.GetString(), out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Only string-valued properties are returned; numbers, booleans and JSON null give null.
    /// </summary>
    private static string? TryGetString(JsonElement evt, string propertyName)
        => evt.TryGetProperty(propertyName, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    private static int ParseTier(string? rawTier)
        => rawTier switch
        {
            "2000" => 2,
            "3000" => 3,
            _ => 1
        };

    /// <summary>
    /// Redemptions, stream.online and stream.offline are awaited without a guard, so an error there
    /// stops every later subscription and surfaces through SubscriptionFailed. Each later group has
    /// its own try, so a non-success status skips only that group. Within a group, a failure on the
    /// first call also skips the calls after it.
    /// </summary>
    private async Task SubscribeToDefaultEventsAsync()
    {
        // Returns early when no welcome has arrived yet or ConnectAsync has not supplied
        // credentials.
        if (_sessionId is null || _accessToken is null || _clientId is null || _broadcasterId is null)
        {
            return;
        }

        await SubscribeToRedemptionsAsync().ConfigureAwait(false);
        await SubscribeAsync("stream.online", new { broadcaster_user_id = _broadcasterId }, "1").ConfigureAwait(false);
        await SubscribeAsync("stream.offline", new { broadcaster_user_id = _broadcasterId }, "1").ConfigureAwait(false);

        try
        {
            await SubscribeAsync("channel.raid", new { to_broadcaster_user_id = _broadcasterId }, "1")
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // raid subscription is optional
        }

        try
        {
            // channel.follow is posted with version "2" and with moderator_user_id set to the
            // broadcaster's own id.
            await SubscribeAsync(
                    "channel.follow",
                    new
                    {
                        broadcaster_user_id = _broadcasterId,
                        moderator_user_id = _broadcasterId
                    },
                    "2")
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // follow subscription is optional
        }

        try
        {
            // If this call throws, the gift subscription below is not attempted.
            await SubscribeAsync(
                    "channel.subscribe",
                    new { broadcaster_user_id = _broadcasterId },
                    "1")
                .ConfigureAwait(false);

            await SubscribeAsync(
                    "channel.subscription.gift",
                    new { broadcaster_user_id = _broadcasterId },
                    "1")
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // subscription events are optional
        }

        try
        {
            await SubscribeAsync(
                    "channel.cheer",
                    new { broadcaster_user_id = _broadcasterId },
                    "1")
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // cheer subscription is optional
        }

        try
        {
            // A failure on begin skips progress and end, and a failure on progress skips end.
            await SubscribeAsync(
                    "channel.hype_train.begin",
                    new { broadcaster_user_id = _broadcasterId },
                    "1")
                .ConfigureAwait(false);

            await SubscribeAsync(
                    "channel.hype_train.progress",
                    new { broadcaster_user_id = _broadcasterId },
                    "1")
                .ConfigureAwait(false);

            await SubscribeAsync(
                    "channel.hype_train.end",
                    new { broadcaster_user_id = _broadcasterId },
                    "1")
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // hype train subscriptions are optional
        }
    }

    /// <summary>
    /// Target of the fire-and-forget call in HandleMessageAsync. It catches everything thrown by
    /// the subscription sequence and reports it through SubscriptionFailed, so no exception from
    /// that sequence goes unobserved.
    /// </summary>
    private async Task SubscribeToDefaultEventsObservedAsync()
    {
        try
        {
            await SubscribeToDefaultEventsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SubscriptionFailed?.Invoke(this, ex);
        }
    }

    /// <summary>
    /// Before a welcome, or without credentials, it returns a completed task and posts nothing.
    /// </summary>
    public Task SubscribeToRedemptionsAsync()
    {
        if (_sessionId is null || _accessToken is null || _clientId is null || _broadcasterId is null)
        {
            return Task.CompletedTask;
        }

        return SubscribeAsync(
            "channel.channel_points_custom_reward_redemption.add",
            new { broadcaster_user_id = _broadcasterId },
            "1");
    }

    /// <summary>
    /// Returns silently when the session or any credential is missing. Otherwise it posts JSON with
    /// the Bearer token and Client-Id headers, and EnsureSuccessStatusCode turns a non-success
    /// status into an exception for the caller.
    /// </summary>
    private async Task SubscribeAsync(string type, object condition, string version = "1")
    {
        if (_sessionId is null || _accessToken is null || _clientId is null || _broadcasterId is null)
        {
            return;
        }

        // The anonymous type's property names become the JSON field names, so renaming them
        // changes the request body.
        var payload = new
        {
            type,
            version,
            condition,
            transport = new
            {
                method = "websocket",
                session_id = _sessionId
            }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, EventSubEndpoint)
        {
            Content = JsonContent.Create(payload)
        };

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        request.Headers.Add("Client-Id", _clientId);

        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A no-op when _cts is null, meaning before ConnectAsync or after DisconnectAsync.
    /// </summary>
    private async Task ReconnectAsync(Uri uri)
    {
        if (_cts is null)
        {
            return;
        }

        // The old socket is closed and disposed before the new one opens. ConnectWebSocketAsync
        // then starts another receive loop and replaces _receiveTask.
        await DisconnectWebSocketAsync().ConfigureAwait(false);
        await ConnectWebSocketAsync(uri, _cts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels first so a pending receive ends, then closes the socket, then awaits the loop.
    /// Credentials are kept and the session id is cleared, so a later ConnectAsync can reuse them.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_cts is not null && !_cts.IsCancellationRequested)
        {
            _cts.Cancel();
        }

        await DisconnectWebSocketAsync().ConfigureAwait(false);

        if (_receiveTask is not null)
        {
            try
            {
                // Waits for the loop to finish; any exception it ends with is swallowed.
                await _receiveTask.ConfigureAwait(false);
            }
            catch
            {
                // ignore shutdown errors
            }
        }

        _receiveTask = null;
        _cts?.Dispose();
        _cts = null;
        // Clearing the session makes subscription calls no-ops until the next welcome.
        _sessionId = null;
    }

    /// <summary>
    /// Closing is attempted only while the socket is Open. CancellationToken.None keeps the
    /// already-cancelled _cts from aborting the close handshake, and the finally block disposes the
    /// socket even when closing fails.
    /// </summary>
    private async Task DisconnectWebSocketAsync()
    {
        if (_webSocket is null)
        {
            return;
        }

        try
        {
            if (_webSocket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                await _webSocket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
            // ignore close errors
        }
        finally
        {
            _webSocket.Dispose();
            _webSocket = null;
        }
    }

    /// <summary>
    /// Disconnects, then disposes the HttpClient, so the instance cannot post subscriptions
    /// afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        _httpClient.Dispose();
    }
}

/// <summary>
/// StartedAt is null for offline events and when started_at is missing or unparsable.
/// </summary>
public sealed class StreamStatusEventArgs : EventArgs
{
    public DateTimeOffset? StartedAt { get; init; }
}

public sealed class RaidEventArgs : EventArgs
{
    public int ViewerCount { get; init; }
    public string FromBroadcasterLogin { get; init; } = string.Empty;
    public string FromBroadcasterDisplayName { get; init; } = string.Empty;
}

public sealed class FollowEventArgs : EventArgs
{
    public DateTimeOffset? FollowedAt { get; init; }
    public string UserLogin { get; init; } = string.Empty;
    public string UserDisplayName { get; init; } = string.Empty;
}

public sealed class SubscriptionEventArgs : EventArgs
{
    public int Tier { get; init; }
    public bool IsGift { get; init; }
    public string UserLogin { get; init; } = string.Empty;
    public string UserDisplayName { get; init; } = string.Empty;
}

/// <summary>
/// Total is at least 1. CumulativeTotal is null when the payload does not provide an integer.
/// </summary>
public sealed class SubscriptionGiftEventArgs : EventArgs
{
    public int Tier { get; init; }
    public int Total { get; init; }
    public int? CumulativeTotal { get; init; }
    public bool IsAnonymous { get; init; }
    public string UserLogin { get; init; } = string.Empty;
    public string UserDisplayName { get; init; } = string.Empty;
}

/// <summary>
/// Bits is never negative. UserLogin is empty for cheers that carry no login.
/// </summary>
public sealed class CheerEventArgs : EventArgs
{
    public int Bits { get; init; }
    public bool IsAnonymous { get; init; }
    public string UserLogin { get; init; } = string.Empty;
    public string UserDisplayName { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
