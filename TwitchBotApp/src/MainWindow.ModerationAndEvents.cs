/*
 * Routes each chat message and each Twitch stream event into the main window's chat, moderation,
 * plugin and alert handling. InjectChatMessage adds a message to the UI-bound chat collection on
 * the dispatcher thread. It then starts the command, plugin, shoutout, card, banned-word, link and
 * first-time-chat handlers without awaiting them, so they run concurrently. Messages the bot sends
 * are echoed locally and also kept in a time-limited list, so the same text arriving back from
 * chat can be matched. Stream events update live state, publish to the plugin feed and enqueue
 * alerts, which are numbered, queued under a lock, drained by a single background processor and
 * played one at a time under a semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using TwitchBotApp.Models;
using TwitchBotApp.PluginSdk;
using TwitchBotApp.Services;
using TwitchBotApp.Utilities;
using CommandAccessLevel = TwitchBotApp.Models.CommandAccessLevel;

namespace TwitchBotApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Decides whether the sender may run the command. The broadcaster passes every level.
        /// SubTier1 checks only the subscriber flag, and Vip also admits moderators. CustomRole
        /// needs a non-blank role id whose member set contains the normalized login. Any level not
        /// listed admits everyone.
        /// </summary>
        private bool UserHasRequiredAccess(CustomCommand command, TwitchChatMessage message)
        {
            if (message.IsBroadcaster)
            {
                return true;
            }

            // A subscriber with no reported tier counts as tier 1, and a non-subscriber as 0.
            // Example: IsSubscriber true with a null SubscriberTier gives tier 1, so SubTier1
            // passes and SubTier2 fails. A tier of 3 with IsSubscriber false still fails every
            // subscriber level, because each level also checks IsSubscriber.
            var tier = message.SubscriberTier ?? (message.IsSubscriber ? 1 : 0);
            // The login is used when present, otherwise the display name, normalized before the
            // custom-role membership test.
            var login = NormalizeParticipantName(message.Login ?? message.DisplayName);

            return command.AccessLevel switch
            {
                CommandAccessLevel.Everyone => true,
                CommandAccessLevel.SubTier1 => message.IsSubscriber,
                CommandAccessLevel.SubTier2 => message.IsSubscriber && tier >= 2,
                CommandAccessLevel.SubTier3 => message.IsSubscriber && tier >= 3,
                CommandAccessLevel.Vip => message.IsVip || message.IsModerator,
                CommandAccessLevel.Moderator => message.IsModerator,
                CommandAccessLevel.Broadcaster => message.IsBroadcaster,
                CommandAccessLevel.CustomRole => !string.IsNullOrWhiteSpace(command.RequiredRoleId) &&
                                                _roleMemberLookup.TryGetValue(command.RequiredRoleId, out var members) &&
                                                members.Contains(login),
                _ => true
            };
        }

        /// <summary>
        /// Acts on the first configured word found in the message. The local copy of the message is
        /// replaced by a system notice, then deletion on Twitch is awaited, then the warning is
        /// sent.
        /// </summary>
        private async Task HandleBannedWordsAsync(TwitchChatMessage message)
        {
            // The settings reference is read once into a local, so every check below sees the same
            // object even if the field is reassigned meanwhile.
            var settings = _bannedWordsSettings;
            if (settings == null || !settings.Enabled || settings.Words.Count == 0)
            {
                return;
            }

            var content = message.Message;
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            // Matching is a case-insensitive substring test, so the word "ass" also matches inside
            // "Class". Blank list entries never match.
            var matched = settings.Words.FirstOrDefault(word => ContainsBannedWord(content, word));
            if (matched is null)
            {
                return;
            }

            // The chat collection is bound to the UI, so the removal and the notice run
            // synchronously on the dispatcher before the network calls start.
            Dispatcher.Invoke(() =>
            {
                _chatMessages.Remove(message);
                _chatMessages.Add(new TwitchChatMessage
                {
                    DisplayName = "System",
                    Message = $"{message.DisplayName}'s message was removed (banned word).",
                    NameColor = SystemNameColor
                });
            });

            await TryDeleteMessageAsync(message.MessageId);
            await SendBannedWordWarningAsync(message);
        }

        /// <summary>
        /// Applies link rules to one message. A handled permit command ends processing first. After
        /// that, the broadcaster, a blank login, a whitelist match and an active permit each exempt
        /// the message. Only a message that passes all of these is tested for a link.
        /// </summary>
        private async Task HandleLinkModerationAsync(TwitchChatMessage message)
        {
            if (_linkModerationSettings.AllowPermitCommand && TryHandlePermitCommand(message))
            {
                return;
            }

            if (!_linkModerationSettings.BlockLinks)
            {
                return;
            }

            if (message.IsBroadcaster)
            {
                return;
            }

            var login = NormalizeParticipantName(message.Login ?? message.DisplayName);
            if (string.IsNullOrWhiteSpace(login))
            {
                return;
            }

            if (LinkModerationWhitelistEvaluator.IsWhitelisted(_linkModerationSettings, _roleMemberLookup, message))
            {
                return;
            }

            if (HasActivePermit(login))
            {
                return;
            }

            if (!ContainsLink(message.Message))
            {
                return;
            }

            // A notice is added to the local chat. The warning is then sent before the delete is
            // attempted.
            Dispatcher.Invoke(() =>
            {
                _chatMessages.Add(new TwitchChatMessage
                {
                    DisplayName = "System",
                    Message = $"{message.DisplayName}'s link was removed.",
                    NameColor = SystemNameColor
                });
            });

            await SendLinkWarningAsync(message.DisplayName);
            await TryDeleteMessageAsync(message.MessageId);
        }

        /// <summary>
        /// Case-insensitive ordinal substring test. It returns false when either side is null or
        /// whitespace, so a blank word in the list cannot match every message.
        /// </summary>
        private static bool ContainsBannedWord(string? content, string? word)
        {
            if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(word))
            {
                return false;
            }

            return content.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private async Task SendBannedWordWarningAsync(TwitchChatMessage message)
        {
            var settings = _bannedWordsSettings;
            if (settings == null || !settings.WarnUser)
            {
                return;
            }

            var client = _chatClient;
            if (client == null)
            {
                return;
            }

            var template = settings.WarningMessage;
            if (string.IsNullOrWhiteSpace(template))
            {
                return;
            }

            var user = message.DisplayName;
            if (string.IsNullOrWhiteSpace(user))
            {
                user = message.Login ?? "friend";
            }

            var mention = user.StartsWith("@", StringComparison.Ordinal) ? user : $"@{user}";
            var formatted = template.Replace("{user}", mention);

            if (string.IsNullOrWhiteSpace(formatted))
            {
                return;
            }

            // A failed send becomes a system chat line instead of an exception. The
            // HandleBannedWordsAsync task it would end up in is discarded by InjectChatMessage.
            try
            {
                await client.SendMessageAsync(formatted);
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    _chatMessages.Add(new TwitchChatMessage
                    {
                        DisplayName = "System",
                        Message = $"Unable to send banned word warning: {ex.Message}",
                        NameColor = SystemNameColor
                    });
                });
            }
        }

        /// <summary>
        /// Starts first-time chat actions at most once per normalized login while that login stays
        /// in _firstTimeChatUsers. The feature proceeds when it is enabled globally or when a
        /// custom rule matches the user, so overrides still work with the default switched off.
        /// </summary>
        private Task HandleFirstTimeChatAsync(TwitchChatMessage message)
        {
            var settings = _twitchFeaturesSettings?.FirstTimeChat;
            if (settings is null)
            {
                return Task.CompletedTask;
            }

            var login = NormalizeParticipantName(message.Login ?? message.DisplayName);
            if (string.IsNullOrWhiteSpace(login))
            {
                return Task.CompletedTask;
            }

            var displayName = string.IsNullOrWhiteSpace(message.DisplayName) ? login : message.DisplayName;

            var hasOverride = FirstTimeChatOverrideResolver.FindMatchingRule(settings.CustomUsers, _roleMemberLookup, login) is not null;
            if (!settings.Enabled && !hasOverride)
            {
                return Task.CompletedTask;
            }

            // The check and the insert share one lock, so two concurrent messages from the same
            // new chatter cannot both start the actions. The login is recorded even if
            // ExecuteFirstTimeChatActionsAsync later decides to do nothing, for example for a
            // blacklisted user.
            lock (_firstTimeChatUsers)
            {
                if (_firstTimeChatUsers.Contains(login))
                {
                    return Task.CompletedTask;
                }

                _firstTimeChatUsers.Add(login);
            }

            // displayName cannot be null here, because it falls back to the login, which was
            // checked to be non-blank.
            return ExecuteFirstTimeChatActionsAsync(login, displayName!, settings);
        }

        /// <summary>
        /// Resolves the user rule and the role rule, preferring the user rule. With no rule, a
        /// disabled default or a blacklisted login stops here. A rule returned by the resolver
        /// skips both of those checks.
        /// </summary>
        private async Task ExecuteFirstTimeChatActionsAsync(string login, string displayName, FirstTimeChatSettings settings)
        {
            var isDefaultEnabled = settings.Enabled;
            var (userRule, roleRule) = FirstTimeChatOverrideResolver.FindApplicableRules(settings.CustomUsers, _roleMemberLookup, settings.GlobalBlacklist, login);
            var rule = userRule ?? roleRule;
            var isBlacklisted = FirstTimeChatOverrideResolver.IsBlacklisted(settings.GlobalBlacklist, login);

            if (rule is null && (!isDefaultEnabled || isBlacklisted))
            {
                return;
            }

            var username = string.IsNullOrWhiteSpace(displayName) ? login : displayName;
            var actionSets = BuildFirstTimeChatActionSets(settings, userRule, roleRule);

            // Walk-on tracking is started only when some action set plays a non-blank sound. It is
            // handed the running announcement task before that task is awaited.
            var shouldTrackWalkOnSound = actionSets.Any(set => set.PlaySound && !string.IsNullOrWhiteSpace(set.SoundId));

            var announcementTask = ExecuteFirstTimeChatActionSetsAsync(login, username, actionSets);
            if (shouldTrackWalkOnSound)
            {
                TrackFirstTimeWalkOnSound(login, announcementTask);
            }

            await announcementTask;
        }

        /// <summary>
        /// Shows a system message raised by the chat client and scrolls to it. Invoke blocks the
        /// raising thread until the UI has added the message.
        /// </summary>
        private void ChatClient_SystemMessage(object? sender, string e)
        {
            Dispatcher.Invoke(() =>
            {
                var systemMessage = new TwitchChatMessage
                {
                    DisplayName = "System",
                    Message = e,
                    NameColor = SystemNameColor
                };

                _chatMessages.Add(systemMessage);
                ChatListBox.ScrollIntoView(systemMessage);
            });
        }


        /// <summary>
        /// Same work as ChatClient_SystemMessage, but it returns the dispatcher operation as a
        /// task, so async callers can await it without blocking a thread.
        /// </summary>
        private Task AddSystemChatMessageAsync(string message)
        {
            return Dispatcher.InvokeAsync(() =>
            {
                var systemMessage = new TwitchChatMessage
                {
                    DisplayName = "System",
                    Message = message,
                    NameColor = SystemNameColor
                };

                _chatMessages.Add(systemMessage);
                ChatListBox.ScrollIntoView(systemMessage);
            }).Task;
        }

        /// <summary>
        /// Adds a message to the UI and fans it out to the handlers. The UI work, including
        /// participant tracking and giveaway entry, finishes before any handler starts. Handlers
        /// therefore find the message already in the collection, which the banned-word path needs
        /// in order to remove it. The handler tasks are started in order but discarded, so nothing
        /// waits on them.
        /// </summary>
        private void InjectChatMessage(TwitchChatMessage message)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateUserColor(message.DisplayName, message.NameColor);
                TrackParticipant(message);
                _chatMessages.Add(message);
                ChatListBox.ScrollIntoView(message);
                TryAddGiveawayEntry(message);
            });

            _ = HandleCommandAsync(message);
            _ = _pluginManager.HandleChatMessageAsync(message);
            _ = HandleSmartShoutoutMessageAsync(message);
            _ = HandleShoutoutQueueMessageAsync(message);
            _ = HandlePickACardMessageAsync(message);
            _ = HandleBannedWordsAsync(message);
            _ = HandleLinkModerationAsync(message);
            _ = HandleFirstTimeChatAsync(message);
        }

        /// <summary>
        /// Shows a message the bot just sent as if it came from chat. The bot login is preferred
        /// over the channel login, with a fixed fallback. The echo is marked as the broadcaster
        /// when its login equals the channel login. Because it goes through InjectChatMessage, the
        /// echo also reaches the command and moderation handlers.
        /// </summary>
        private void EchoOutgoingMessage(string rawMessage)
        {
            var normalizedMessage = NormalizeOutgoingEchoText(rawMessage);
            if (string.IsNullOrWhiteSpace(normalizedMessage))
            {
                return;
            }

            var login = NormalizeParticipantName(_botLogin ?? _channelLogin ?? "dalberio");
            var displayName = string.IsNullOrWhiteSpace(_botLogin) ? _channelLogin ?? "DalbeRio" : _botLogin;

            var echoMessage = new TwitchChatMessage
            {
                DisplayName = displayName,
                Login = login,
                Message = normalizedMessage,
                NameColor = BotNameColor,
                IsBroadcaster = string.Equals(login, _channelLogin, StringComparison.OrdinalIgnoreCase)
            };

            // Registered before injection, so that when the same text later arrives from the chat
            // server, TryConsumeOutgoingEcho can match it.
            RegisterOutgoingEcho(login, normalizedMessage);
            InjectChatMessage(echoMessage);
        }

        /// <summary>
        /// A blank login or blank text is not recorded. Expired entries are pruned on every add, so
        /// the list only holds echoes no older than OutgoingEchoWindow.
        /// </summary>
        private void RegisterOutgoingEcho(string login, string message)
        {
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            var now = DateTimeOffset.UtcNow;
            lock (_outgoingEchoGate)
            {
                PruneOutgoingEchoes(now);
                _outgoingEchoes.Add(new OutgoingChatEcho(login, message, now));
            }
        }

        /// <summary>
        /// Matches an incoming message against pending echoes, comparing the login
        /// case-insensitively and the trimmed text exactly. Only the first match is removed, so a
        /// line sent twice needs two incoming copies to clear both entries. Echoes are stored in
        /// normalized form: after sending "/me waves", only an incoming message whose trimmed text
        /// is "waves" consumes the entry.
        /// </summary>
        private bool TryConsumeOutgoingEcho(TwitchChatMessage message)
        {
            var login = NormalizeParticipantName(message.Login ?? message.DisplayName);
            var messageText = (message.Message ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(messageText))
            {
                return false;
            }

            var now = DateTimeOffset.UtcNow;
            lock (_outgoingEchoGate)
            {
                PruneOutgoingEchoes(now);
                for (var i = 0; i < _outgoingEchoes.Count; i++)
                {
                    var pending = _outgoingEchoes[i];
                    if (!string.Equals(pending.Login, login, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(pending.Message, messageText, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    _outgoingEchoes.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries not yet visited. An entry
        /// exactly OutgoingEchoWindow old is kept; only strictly older ones are removed. Callers
        /// hold _outgoingEchoGate.
        /// </summary>
        private void PruneOutgoingEchoes(DateTimeOffset now)
        {
            for (var i = _outgoingEchoes.Count - 1; i >= 0; i--)
            {
                if (now - _outgoingEchoes[i].Timestamp > OutgoingEchoWindow)
                {
                    _outgoingEchoes.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Turns the raw outgoing text into the form that is displayed and matched. Examples: "/me
        /// waves" gives "waves", "//hi" gives "/hi", "/ban x" gives ".ban x", and "/me" with
        /// nothing after it gives ".me". Blank input returns an empty string, which
        /// EchoOutgoingMessage treats as nothing to echo.
        /// </summary>
        private static string NormalizeOutgoingEchoText(string? message)
        {
            var text = message?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            if (text.StartsWith("/me ", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("/me\t", StringComparison.OrdinalIgnoreCase))
            {
                // text[4..] drops "/me" and its separator, and TrimStart removes any further
                // spacing.
                return text[4..].TrimStart();
            }

            // This must run before the single-slash case; otherwise "//hi" would become "./hi".
            if (text.StartsWith("//", StringComparison.Ordinal))
            {
                return text[1..];
            }

            // The length check leaves a lone "/" unchanged rather than turning it into ".".
            if (text.StartsWith("/", StringComparison.Ordinal) && text.Length > 1)
            {
                return "." + text[1..];
            }

            return text;
        }

        /// <summary>
        /// async void because it is an event handler. An exception from
        /// HandleChannelRewardRedeemedAsync is raised on the captured context, not returned to the
        /// event source.
        /// </summary>
        private async void EventBus_ChannelPointsRedeemed(object? sender, ChannelRewardRedeemedEventArgs e)
        {
            await HandleChannelRewardRedeemedAsync(e);
        }

        private void EventSubClient_StreamOnline(object? sender, StreamStatusEventArgs e)
        {
            // Live state is saved with offlineConfirmed false, while offline is saved as
            // confirmed.
            _isStreamLive = true;
            _streamStatusConfirmedOffline = false;
            _streamSessionStorage.SaveState(_lastStreamId, isLive: true, offlineConfirmed: false);

            // The button update blocks until the UI is done. The status refresh and the
            // redeem-tracking reset then run without being awaited.
            Dispatcher.Invoke(() => UpdateStreamStatusButton(true));
            _ = RefreshStreamStatusAsync(false);
            _ = ResetRedeemTrackingForNewStreamAsync();
        }

        /// <summary>
        /// Clears the cached stream info and saves a confirmed offline state together with the
        /// current last stream id.
        /// </summary>
        private void EventSubClient_StreamOffline(object? sender, StreamStatusEventArgs e)
        {
            _isStreamLive = false;
            _latestStreamInfo = null;
            _streamStatusConfirmedOffline = true;
            _streamSessionStorage.SaveState(_lastStreamId, isLive: false, offlineConfirmed: true);
            Dispatcher.Invoke(() => UpdateStreamStatusButton(false));
        }

        /// <summary>
        /// async void event handler: the raid is awaited here, so a failure surfaces on the
        /// captured context.
        /// </summary>
        private async void EventSubClient_ChannelRaided(object? sender, RaidEventArgs e)
        {
            await HandleRaidAsync(e.FromBroadcasterLogin, e.FromBroadcasterDisplayName, e.ViewerCount);
        }

        /// <summary>
        /// Both the alert and the plugin event show the display name, falling back to the raw
        /// login. The login is normalized for both.
        /// </summary>
        private void EventSubClient_ChannelFollowed(object? sender, FollowEventArgs e)
        {
            var username = string.IsNullOrWhiteSpace(e.UserDisplayName) ? e.UserLogin : e.UserDisplayName;
            QueueStreamAlert(new StreamAlertRequest
            {
                EventType = TwitchAlertEventType.Follow,
                DisplayName = username,
                Login = NormalizeParticipantName(e.UserLogin),
                Title = "New Follower",
                Subtitle = $"{username} followed"
            });
            _pluginTwitchEventFeed.PublishFollow(new PluginFollowEventArgs
            {
                UserLogin = NormalizeParticipantName(e.UserLogin),
                UserDisplayName = string.IsNullOrWhiteSpace(e.UserDisplayName) ? e.UserLogin : e.UserDisplayName,
                FollowedAt = e.FollowedAt
            });
        }

        private void EventSubClient_ChannelSubscribed(object? sender, SubscriptionEventArgs e)
        {
            // Subscriptions flagged as gifts return here. Gifts are alerted and published by
            // EventSubClient_ChannelSubscriptionGifted instead.
            if (e.IsGift)
            {
                return;
            }

            var username = string.IsNullOrWhiteSpace(e.UserDisplayName) ? e.UserLogin : e.UserDisplayName;
            // The tier is clamped to 1 to 3 for both the alert and the plugin event, so a reported
            // 0 shows as Tier 1 and a reported 5 as Tier 3.
            QueueStreamAlert(new StreamAlertRequest
            {
                EventType = TwitchAlertEventType.Subscribe,
                DisplayName = username,
                Login = NormalizeParticipantName(e.UserLogin),
                Title = "New Subscriber",
                Subtitle = $"{username} subscribed at Tier {Math.Clamp(e.Tier, 1, 3)}"
            });
            _pluginTwitchEventFeed.PublishSubscription(new PluginSubscriptionEventArgs
            {
                UserLogin = NormalizeParticipantName(e.UserLogin),
                UserDisplayName = username,
                Tier = Math.Clamp(e.Tier, 1, 3)
            });
            RefreshPlusProgramOnSubscriptionEvent();
        }

        /// <summary>
        /// A blank display name shows as "Anonymous". Total is raised to at least 1, so a reported
        /// 0 displays as 1 sub. CumulativeTotal and IsAnonymous pass to plugins unchanged.
        /// </summary>
        private void EventSubClient_ChannelSubscriptionGifted(object? sender, SubscriptionGiftEventArgs e)
        {
            var username = string.IsNullOrWhiteSpace(e.UserDisplayName) ? "Anonymous" : e.UserDisplayName!;
            QueueStreamAlert(new StreamAlertRequest
            {
                EventType = TwitchAlertEventType.GiftSub,
                DisplayName = username,
                Login = NormalizeParticipantName(e.UserLogin),
                Title = "Gift Sub",
                Subtitle = $"{username} gifted {Math.Max(1, e.Total)} sub(s)"
            });
            _pluginTwitchEventFeed.PublishGiftSubscription(new PluginSubscriptionGiftEventArgs
            {
                UserLogin = NormalizeParticipantName(e.UserLogin),
                UserDisplayName = username,
                Tier = Math.Clamp(e.Tier, 1, 3),
                Total = Math.Max(1, e.Total),
                CumulativeTotal = e.CumulativeTotal,
                IsAnonymous = e.IsAnonymous
            });
            RefreshPlusProgramOnSubscriptionEvent();
        }

        /// <summary>
        /// A blank display name shows as "Anonymous", and negative bits are shown and published as
        /// 0. A null cheer message reaches plugins as an empty string.
        /// </summary>
        private void EventSubClient_ChannelCheered(object? sender, CheerEventArgs e)
        {
            var username = string.IsNullOrWhiteSpace(e.UserDisplayName) ? "Anonymous" : e.UserDisplayName!;
            QueueStreamAlert(new StreamAlertRequest
            {
                EventType = TwitchAlertEventType.Cheer,
                DisplayName = username,
                Login = NormalizeParticipantName(e.UserLogin),
                Title = "New Cheer",
                Subtitle = $"{username} cheered {Math.Max(0, e.Bits)} bits"
            });
            _pluginTwitchEventFeed.PublishCheer(new PluginCheerEventArgs
            {
                UserLogin = NormalizeParticipantName(e.UserLogin),
                UserDisplayName = username,
                Bits = Math.Max(0, e.Bits),
                Message = e.Message ?? string.Empty,
                IsAnonymous = e.IsAnonymous
            });
        }

        /// <summary>
        /// Raids seen in chat go through the same HandleRaidAsync as EventSub raids.
        /// TryMarkRaidHandled lets only the first of two close reports act.
        /// </summary>
        private void ChatClient_RaidDetected(object? sender, RaidEventArgs e)
        {
            _ = HandleRaidAsync(e.FromBroadcasterLogin, e.FromBroadcasterDisplayName, e.ViewerCount);
        }

        /// <summary>
        /// Returns true and records the time when the raider may be handled now. Entries older than
        /// one hour are purged first. A repeat within 30 seconds returns false without updating the
        /// mark. Example: a raid at 0 s is accepted, a report at 20 s is rejected, and one at 40 s
        /// is accepted and becomes the new mark.
        /// </summary>
        private bool TryMarkRaidHandled(string normalizedLogin)
        {
            var now = DateTimeOffset.UtcNow;

            lock (_recentRaiders)
            {
                var cutoff = now.AddHours(-1);
                // The keys are copied with ToList before removal, because removing entries while
                // enumerating the dictionary would throw.
                foreach (var key in _recentRaiders.Where(pair => pair.Value < cutoff)
                                                  .Select(pair => pair.Key)
                                                  .ToList())
                {
                    _recentRaiders.Remove(key);
                }

                if (_recentRaiders.TryGetValue(normalizedLogin, out var lastSeen))
                {
                    if (now - lastSeen < TimeSpan.FromSeconds(30))
                    {
                        return false;
                    }
                }

                _recentRaiders[normalizedLogin] = now;
                return true;
            }
        }

        /// <summary>
        /// Handles one raid. It can grant the raider a link permit for the configured minutes and
        /// send a welcome with every {raider} replaced case-insensitively. It then publishes to
        /// plugins and queues a Raid alert with ignoreEnabled true, so the alert is queued even
        /// when the raid alert type is disabled, and awaits the task the queue returns.
        /// </summary>
        private async Task HandleRaidAsync(string? raiderLogin, string? raiderDisplayName, int viewerCount)
        {
            var login = NormalizeParticipantName(raiderLogin ?? string.Empty);
            if (string.IsNullOrWhiteSpace(login))
            {
                return;
            }

            // A raid reported both over chat and EventSub is marked once; the second report
            // queues no second alert.
            if (!TryMarkRaidHandled(login))
            {
                return;
            }

            var username = string.IsNullOrWhiteSpace(raiderDisplayName) ? login : raiderDisplayName;
            var linkSettings = _linkModerationSettings;
            if (linkSettings.AutoPermitRaiders)
            {
                GrantLinkPermit(login, TimeSpan.FromMinutes(linkSettings.AutoPermitRaidersMinutes));
            }

            if (linkSettings.SendRaidWelcomeMessage && !string.IsNullOrWhiteSpace(linkSettings.RaidWelcomeMessage) && _chatClient is { } chatClient)
            {
                try
                {
                    await chatClient.SendMessageAsync(linkSettings.RaidWelcomeMessage.Replace("{raider}", username, StringComparison.OrdinalIgnoreCase)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failed welcome is reported in chat, and the raid still goes on to the
                    // plugin event and the alert.
                    await AddSystemChatMessageAsync($"Could not send the raid welcome: {ex.Message}").ConfigureAwait(false);
                }
            }

            _pluginTwitchEventFeed.PublishRaid(new PluginRaidEventArgs
            {
                RaiderLogin = login,
                RaiderDisplayName = username,
                ViewerCount = Math.Max(0, viewerCount)
            });
            await QueueStreamAlertAsync(new StreamAlertRequest
            {
                EventType = TwitchAlertEventType.Raid,
                DisplayName = username,
                Login = login,
                Title = "Raid Incoming",
                Subtitle = $"{username} brought {Math.Max(0, viewerCount)} viewers"
            }, ignoreEnabled: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Enqueues without a completion source, and the alert's enabled setting is respected.
        /// </summary>
        private void QueueStreamAlert(StreamAlertRequest request)
        {
            QueueStreamAlertInternal(request, ignoreEnabled: false, completion: null);
        }

        /// <summary>
        /// Enqueues with a completion source and returns its task. RunContinuationsAsynchronously
        /// stops awaiting code from running inline on whichever thread completes it. A null request
        /// returns an already completed task.
        /// </summary>
        private Task QueueStreamAlertAsync(StreamAlertRequest request, bool ignoreEnabled)
        {
            if (request is null)
            {
                return Task.CompletedTask;
            }

            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            QueueStreamAlertInternal(request, ignoreEnabled, completion);
            return completion.Task;
        }

        /// <summary>
        /// Interlocked.Increment gives concurrent callers distinct, increasing sequence numbers.
        /// Only the enqueue itself is held under _streamAlertQueueSync; the processor is ensured
        /// after the lock is released.
        /// </summary>
        private void QueueStreamAlertInternal(
            StreamAlertRequest request,
            bool ignoreEnabled,
            TaskCompletionSource<bool>? completion)
        {
            if (request is null)
            {
                // A null request cancels the completion task so an awaiting caller is not left
                // pending.
                completion?.TrySetCanceled();
                return;
            }

            var queuedAlert = new QueuedStreamAlert(
                Interlocked.Increment(ref _nextStreamAlertSequence),
                request,
                ignoreEnabled,
                completion);

            lock (_streamAlertQueueSync)
            {
                _streamAlertQueue.Enqueue(queuedAlert);
            }

            EnsureStreamAlertProcessor();
        }

        /// <summary>
        /// Dequeues under the same lock used for enqueueing. Returns false and null when the queue
        /// is empty.
        /// </summary>
        private bool TryDequeueStreamAlert(out QueuedStreamAlert? queuedAlert)
        {
            lock (_streamAlertQueueSync)
            {
                if (_streamAlertQueue.Count > 0)
                {
                    queuedAlert = _streamAlertQueue.Dequeue();
                    return true;
                }
            }

            queuedAlert = null;
            return false;
        }

        /// <summary>
        /// Interlocked.Exchange sets the flag to 1 and returns the old value. Only a caller that
        /// saw 0 starts ProcessStreamAlertQueueAsync on the thread pool. Other callers return,
        /// leaving their alert to the processor already scheduled.
        /// </summary>
        private void EnsureStreamAlertProcessor()
        {
            if (Interlocked.Exchange(ref _streamAlertProcessorScheduled, 1) == 1)
            {
                return;
            }

            _ = Task.Run(ProcessStreamAlertQueueAsync);
        }

        /// <summary>
        /// Builds a request with fixed sample values for the chosen event type and queues it with
        /// ignoreEnabled true, so a test plays even for a disabled alert type. An unlisted type
        /// throws before anything is queued.
        /// </summary>
        private async Task TestAlertAsync(TwitchAlertEventType eventType)
        {
            var request = eventType switch
            {
                TwitchAlertEventType.Follow => new StreamAlertRequest
                {
                    EventType = eventType,
                    DisplayName = "shipwreck",
                    Login = "shipwreck",
                    Title = "New Follower",
                    Subtitle = "shipwreck followed"
                },
                TwitchAlertEventType.Subscribe => new StreamAlertRequest
                {
                    EventType = eventType,
                    DisplayName = "shipwreck",
                    Login = "shipwreck",
                    Title = "New Subscriber",
                    Subtitle = "shipwreck subscribed at Tier 1"
                },
                TwitchAlertEventType.GiftSub => new StreamAlertRequest
                {
                    EventType = eventType,
                    DisplayName = "shipwreck",
                    Login = "shipwreck",
                    Title = "Gift Sub",
                    Subtitle = "shipwreck gifted 5 sub(s)"
                },
                TwitchAlertEventType.Cheer => new StreamAlertRequest
                {
                    EventType = eventType,
                    DisplayName = "shipwreck",
                    Login = "shipwreck",
                    Title = "New Cheer",
                    Subtitle = "shipwreck cheered 500 bits"
                },
                TwitchAlertEventType.Raid => new StreamAlertRequest
                {
                    EventType = eventType,
                    DisplayName = "shipwreck",
                    Login = "shipwreck",
                    Title = "Raid Incoming",
                    Subtitle = "shipwreck brought 42 viewers"
                },
                _ => throw new ArgumentOutOfRangeException(nameof(eventType), eventType, null)
            };

            await QueueStreamAlertAsync(request, ignoreEnabled: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Plays one alert. A missing event entry, or a disabled one without ignoreEnabled, plays
        /// nothing. The playback semaphore lets only one alert play at a time. The method waits for
        /// both the visual's duration and the sound, then hides the visual even if that wait
        /// throws.
        /// </summary>
        private async Task PlayStreamAlertAsync(StreamAlertRequest request, bool ignoreEnabled = false)
        {
            var settings = _twitchFeaturesSettings.Alerts?.Clone() ?? new AlertsSettings();
            var eventSettings = GetAlertEventSettings(settings, request.EventType);
            if (eventSettings is null || (!ignoreEnabled && !eventSettings.Enabled))
            {
                return;
            }

            await _streamAlertPlaybackLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The sound starts before the visual is shown, so the two run together.
                var soundTask = WaitForAlertSoundAsync(eventSettings.SoundId);

                StreamAlertVisualSession? visualSession = null;
                try
                {
                    // A failing visual is logged, and playback continues with the sound alone.
                    visualSession = await TryShowStreamAlertVisualAsync(request, settings, eventSettings).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    TwitchDiagnosticsLog.Write($"Alerts visual failed for '{request.EventType}': {ex}");
                }

                try
                {
                    if (visualSession is not null)
                    {
                        var visualDelayTask = Task.Delay(visualSession.Duration);
                        await Task.WhenAll(visualDelayTask, soundTask).ConfigureAwait(false);
                    }
                    else
                    {
                        await soundTask.ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Hiding runs in finally, so a shown visual is removed even when waiting
                    // fails.
                    if (visualSession is not null)
                    {
                        await HideStreamAlertVisualAsync(visualSession.SceneName, visualSession.SourceName).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Released in finally, so a failure during one alert cannot block every later
                // alert.
                _streamAlertPlaybackLock.Release();
            }
        }

        /// <summary>
        /// Plays the sound to completion. A returned error or a thrown exception is logged and
        /// never rethrown, so a sound failure cannot fault the Task.WhenAll in
        /// PlayStreamAlertAsync. A blank sound id completes at once.
        /// </summary>
        private async Task WaitForAlertSoundAsync(string? soundId)
        {
            if (string.IsNullOrWhiteSpace(soundId))
            {
                return;
            }

            try
            {
                var (_, soundError) = await TryPlaySoundAssetAsync(soundId, waitForCompletion: true).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(soundError))
                {
                    TwitchDiagnosticsLog.Write($"Alerts sound failed: {soundError}");
                }
            }
            catch (Exception ex)
            {
                TwitchDiagnosticsLog.Write($"Alerts sound exception: {ex}");
            }
        }
    }
}
