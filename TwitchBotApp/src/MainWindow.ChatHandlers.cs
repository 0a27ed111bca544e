using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp;

/// <summary>
/// The handlers that chat lines and redeems reach: custom commands, smart shoutouts, the shoutout
/// queue, redeem details, first-time greetings, and image loading for the chat header.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set on the thread that echoes a command's own reply back into the chat list, so the echo
    /// cannot trigger a command again.
    /// </summary>
    [ThreadStatic]
    private static bool t_echoingCommandReply;

    /// <summary>
    /// The finally block clears the flag even when the echo throws. Without it, every later chat
    /// line handled on this thread would be skipped as a command. The flag covers only work done
    /// synchronously on this thread.
    /// </summary>
    private void EchoCommandReply(string message)
    {
        t_echoingCommandReply = true;
        try
        {
            EchoOutgoingMessage(message);
        }
        finally
        {
            t_echoingCommandReply = false;
        }
    }

    /// <summary>
    /// Runs the first enabled custom command that matches the first word of a chat line. Redeem
    /// lines and blank lines never trigger a command.
    /// </summary>
    private async Task HandleCommandAsync(TwitchChatMessage message)
    {
        // Checked before the first await, on the thread that injected the line.
        if (t_echoingCommandReply || message.IsRedeemMessage || string.IsNullOrWhiteSpace(message.Message))
        {
            return;
        }

        var content = NormalizeCommandContent(message.Message);
        // The first word is the trigger and the remainder, trimmed, is the arguments. "!so @name
        // hi" gives trigger "!so" and arguments "@name hi".
        var parts = content.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return;
        }

        var trigger = parts[0];
        var arguments = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        // If several enabled commands share a trigger, the first in the list wins. A command with
        // a null trigger never matches.
        var command = _commands.FirstOrDefault(c => c.IsEnabled && string.Equals(c.Trigger?.Trim(), trigger, StringComparison.OrdinalIgnoreCase));
        // An unknown trigger or missing access ends here silently, with no reply and no system
        // message.
        if (command is null || !UserHasRequiredAccess(command, message))
        {
            return;
        }

        try
        {
            await SendCommandResponseAsync(command, message.DisplayName, content, arguments, NormalizeParticipantName(message.Login ?? message.DisplayName))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await AddSystemChatMessageAsync($"Command '{command.Trigger}' failed: {ex.Message}").ConfigureAwait(false);
        }
    }

    private async Task HandleSmartShoutoutMessageAsync(TwitchChatMessage message)
    {
        var settings = _twitchFeaturesSettings.SmartShoutouts;
        // Only senders with moderator privileges can start or cancel a smart shoutout.
        if (settings is null || !settings.Enabled || !HasModeratorPrivileges(message))
        {
            return;
        }

        var parts = NormalizeCommandContent(message.Message).Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return;
        }

        try
        {
            // The cancel command is checked before the trigger command. If both are set to the
            // same word, the message cancels.
            if (string.Equals(parts[0], settings.CancelCommand?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                await StopSmartShoutoutAsync().ConfigureAwait(false);
                return;
            }

            if (!string.Equals(parts[0], settings.TriggerCommand?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The target is lowercased, so differently cased names for one channel share a single
            // entry in the last-clip map.
            var target = ExtractMentionedUser(parts.Length > 1 ? parts[1] : string.Empty).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(target))
            {
                await AddSystemChatMessageAsync($"Smart shoutout: name a channel, e.g. {settings.TriggerCommand} @name.").ConfigureAwait(false);
                return;
            }

            // Shoutouts started from chat never switch the OBS scene.
            await PlaySmartShoutoutClipAsync(target, activateScene: false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await AddSystemChatMessageAsync($"Smart shoutout failed: {ex.Message}").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Shows one of the channel's clips as the smart-shoutout browser source, avoiding the clip
    /// shown last time for that channel, and schedules its removal when the clip has played.
    /// <paramref name="activateScene"/> also switches OBS to the shoutout scene (the preview).
    /// </summary>
    private async Task PlaySmartShoutoutClipAsync(string login, bool activateScene)
    {
        // Missing settings fall back to a default instance.
        var settings = _twitchFeaturesSettings.SmartShoutouts ?? new SmartShoutoutSettings();
        var clips = await _twitchClipsService
            .GetClipsAsync(_settings.ClientId, login, settings.LookbackDays, settings.MaxClipsToFetch)
            .ConfigureAwait(false);
        if (clips.Count == 0)
        {
            // An empty clip list throws. The chat handler turns that into a system message.
            throw new InvalidOperationException($"No clips found for {login}.");
        }

        // When no clip is recorded for this login, lastClipId is null and every clip stays a
        // candidate.
        _lastSmartShoutoutClipByLogin.TryGetValue(login, out var lastClipId);
        var candidates = clips.Where(c => !string.Equals(c.Id, lastClipId, StringComparison.Ordinal)).ToList();
        // If the channel has only the clip shown last time, the full list is used, so that clip
        // repeats.
        if (candidates.Count == 0)
        {
            candidates = clips.ToList();
        }

        var clip = candidates[_random.Next(candidates.Count)];
        // The pick is recorded before OBS is asked to show it. If showing fails, this clip still
        // counts as the last one shown.
        _lastSmartShoutoutClipByLogin[login] = clip.Id;

        var (sceneName, sourceName, width, height) = await ResolveSmartShoutoutTargetAsync(settings).ConfigureAwait(false);

        // Clip fetching and picking happen outside the lock. Only the OBS changes and the
        // active-shoutout fields are serialized.
        await _smartShoutoutLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The Twitch embed player needs a parent domain. Localhost is passed, with autoplay
            // and sound on.
            var shown = await ShowOrReplaceBrowserSourceAsync(new BrowserSourceAsset
            {
                SceneName = sceneName,
                SourceName = sourceName,
                PathOrUrl = $"{clip.EmbedUrl}&parent=localhost&autoplay=true&muted=false",
                Width = width,
                Height = height,
                Enabled = true,
                EnableAudio = true
            }).ConfigureAwait(false);
            if (!shown)
            {
                throw new InvalidOperationException("Unable to show the shoutout clip in OBS.");
            }

            await EnsureSmartShoutoutAudioInputNameAsync(sourceName).ConfigureAwait(false);
            // The saved placement is applied after the source exists. The z-order index is set
            // only when one was saved.
            if (settings.UseSavedPlacement && settings.SavedPlacement is not null)
            {
                await _obsConnectionService.SetSceneItemTransformAsync(sceneName, sourceName, CloneObsTransform(settings.SavedPlacement), _obsSettings).ConfigureAwait(false);
                if (settings.SavedSceneItemIndex is int index)
                {
                    await _obsConnectionService.SetSceneItemIndexAsync(sceneName, sourceName, index, _obsSettings).ConfigureAwait(false);
                }
            }

            if (activateScene)
            {
                await _obsConnectionService.ExecuteActionAsync(new ObsAction { ActionType = ObsActionType.SwitchScene, SceneName = sceneName }, _obsSettings).ConfigureAwait(false);
            }

            // Each play takes a new generation number. The number is stored with the active scene
            // and source and handed to the cleanup.
            var generation = Interlocked.Increment(ref _smartShoutoutCleanupGeneration);
            _activeSmartShoutoutSceneName = sceneName;
            _activeSmartShoutoutSourceName = sourceName;
            _activeSmartShoutoutGeneration = generation;
            // The duration is at least 1 second, plus padding that is never negative. A 28-second
            // clip with 2 seconds of padding is removed after 30 seconds. A 0-second clip with -5
            // padding is removed after 1 second.
            ScheduleSmartShoutoutCleanup(
                TimeSpan.FromSeconds(Math.Max(1, clip.Duration) + Math.Max(0, settings.CleanupPaddingSeconds)),
                sceneName, sourceName, width, height, generation);
        }
        finally
        {
            _smartShoutoutLock.Release();
        }
    }

    private async Task HandleShoutoutQueueMessageAsync(TwitchChatMessage message)
    {
        var trigger = _shoutoutQueueState.TriggerCommand;
        // Only moderators can queue shoutouts, and only while the queue is enabled and has a
        // trigger.
        if (!_shoutoutQueueState.Enabled || string.IsNullOrWhiteSpace(trigger) || !HasModeratorPrivileges(message))
        {
            return;
        }

        var parts = NormalizeCommandContent(message.Message).Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !string.Equals(parts[0], trigger.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The normalized name is kept for display, and its lowercase form is the queue key.
        var target = NormalizeParticipantName(ExtractMentionedUser(parts.Length > 1 ? parts[1] : string.Empty));
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        var login = target.ToLowerInvariant();
        // Queue state is read and changed only on the dispatcher thread. The waiting check runs
        // before Enqueue, so the new entry does not count itself. The entry must wait when a
        // worker is busy, others are queued, or a cooldown is still running.
        var (added, mustWait, nextAt) = await Dispatcher.InvokeAsync(() =>
        {
            var waiting = _shoutoutQueueState.IsProcessing
                          || _shoutoutQueueState.HasEntries
                          || _shoutoutQueueState.NextAvailableAtUtc > DateTimeOffset.UtcNow;
            return (_shoutoutQueueState.Enqueue(login, target, message.DisplayName), waiting, _shoutoutQueueState.NextAvailableDisplay);
        });
        // If Enqueue refuses the entry, nothing is announced and no worker is started.
        if (!added)
        {
            return;
        }

        if (mustWait && _twitchFeaturesSettings.ShoutoutQueue?.AnnounceDelayedEntriesInChat == true && _chatClient is { } chatClient)
        {
            var notice = $"Shoutout for {target} queued; next shoutout at {nextAt}.";
            try
            {
                await chatClient.SendMessageAsync(notice).ConfigureAwait(false);
                EchoOutgoingMessage(notice);
            }
            catch (Exception ex)
            {
                await AddSystemChatMessageAsync($"Could not announce the queued shoutout: {ex.Message}").ConfigureAwait(false);
            }
        }

        ScheduleShoutoutQueueProcessing();
    }

    /// <summary>
    /// Starts the queue worker unless one is running: it sends the queued shoutouts one by one,
    /// waiting out Twitch's cooldown between them.
    /// </summary>
    private void ScheduleShoutoutQueueProcessing()
    {
        if (!_shoutoutQueueState.Enabled || !_shoutoutQueueState.HasEntries || _chatClient is null || _authResult is null)
        {
            return;
        }

        // Extra starts do no harm: a second worker finds the lock taken and returns at once.
        _ = Task.Run(ProcessShoutoutQueueAsync);
    }

    private async Task ProcessShoutoutQueueAsync()
    {
        // A zero timeout never waits. Only one worker runs at a time.
        if (!await _shoutoutQueueLock.WaitAsync(0).ConfigureAwait(false))
        {
            return; // a worker is already running
        }

        try
        {
            while (true)
            {
                // The entry is peeked, not dequeued, so a cooldown leaves it at the front for the
                // next attempt. A disabled queue reads as empty and stops the worker.
                var (entry, waitUntil) = await Dispatcher.InvokeAsync(() =>
                    (_shoutoutQueueState.Enabled ? _shoutoutQueueState.Peek() : null, _shoutoutQueueState.NextAvailableAtUtc));
                if (entry is null)
                {
                    return;
                }

                // A null NextAvailableAtUtc means no wait.
                var wait = (waitUntil ?? DateTimeOffset.UtcNow) - DateTimeOffset.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    await Dispatcher.InvokeAsync(() => _shoutoutQueueState.Status = $"Waiting until {_shoutoutQueueState.NextAvailableDisplay}");
                    await Task.Delay(wait).ConfigureAwait(false);
                    // After the delay the loop reads the state again, so changes made while
                    // waiting are seen.
                    continue;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    _shoutoutQueueState.IsProcessing = true;
                    _shoutoutQueueState.Status = $"Processing {entry.DisplayName}";
                });
                var outcome = await SendQueuedShoutoutAsync(entry.Login).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    var now = DateTimeOffset.UtcNow;
                    // On success the entry is removed and the default cooldown starts. On a
                    // cooldown the entry stays and waits for the reported delay. Any other outcome
                    // drops the entry without a retry.
                    switch (outcome.Kind)
                    {
                        case ShoutoutNoticeOutcomeKind.Success:
                            _shoutoutQueueState.Remove(entry);
                            _shoutoutQueueState.LastShoutoutLogin = entry.Login;
                            _shoutoutQueueState.LastShoutoutDisplayName = entry.DisplayName;
                            _shoutoutQueueState.NextAvailableAtUtc = now + DefaultShoutoutCooldown;
                            break;
                        case ShoutoutNoticeOutcomeKind.Cooldown:
                            _shoutoutQueueState.NextAvailableAtUtc = now + (outcome.Delay ?? DefaultShoutoutCooldown);
                            break;
                        default:
                            _shoutoutQueueState.Remove(entry);
                            break;
                    }

                    _shoutoutQueueState.IsProcessing = false;
                });
                if (outcome.Kind == ShoutoutNoticeOutcomeKind.Failure)
                {
                    await AddSystemChatMessageAsync($"Shoutout for {entry.DisplayName} dropped: {outcome.Message}").ConfigureAwait(false);
                }
            }
        }
        finally
        {
            await Dispatcher.InvokeAsync(() =>
            {
                _shoutoutQueueState.IsProcessing = false;
                _shoutoutQueueState.Status = _shoutoutQueueState.Enabled ? "Idle" : "Disabled";
            });
            // The lock is released before the reschedule below. In the other order, the new
            // worker's zero-timeout wait would fail and the entry would be left behind.
            _shoutoutQueueLock.Release();
            // An entry queued while this worker was finishing found the lock taken; start again for it.
            await Dispatcher.InvokeAsync(ScheduleShoutoutQueueProcessing);
        }
    }

    private async Task<ShoutoutNoticeOutcome> SendQueuedShoutoutAsync(string login)
    {
        // A missing scope counts as a failure, so the entry is dropped rather than retried.
        if (!HasShoutoutScopes())
        {
            return ShoutoutNoticeOutcome.Failure("the Twitch session lacks the moderator:manage:shoutouts scope; reconnect to grant it.");
        }

        try
        {
            var result = await _moderationService.SendShoutoutAsync(login).ConfigureAwait(false);
            // A cooldown with no retry time waits the default cooldown.
            return result.Success ? ShoutoutNoticeOutcome.Success()
                : result.IsCooldown ? ShoutoutNoticeOutcome.Cooldown(result.RetryAfter ?? DefaultShoutoutCooldown, result.ErrorMessage)
                : ShoutoutNoticeOutcome.Failure(result.ErrorMessage ?? "unknown error");
        }
        catch (Exception ex)
        {
            return ShoutoutNoticeOutcome.Failure(ex.Message);
        }
    }

    /// <summary>
    /// The reward's title and cost for the chat line: from the cached look-ups, then the saved
    /// action, then one Helix look-up. Never throws.
    /// </summary>
    private async Task<(string Name, int? Cost)> GetRedeemDetailsAsync(string rewardId, ChannelRewardAction? action)
    {
        string? name = null;
        if (!string.IsNullOrWhiteSpace(rewardId))
        {
            _rewardTitleLookup.TryGetValue(rewardId, out name);
        }

        name ??= string.IsNullOrWhiteSpace(action?.RewardTitle) ? null : action!.RewardTitle;
        // A cost of zero or less in the action counts as unknown.
        var cost = GetCachedRewardCost(rewardId) ?? (action?.LastKnownCost > 0 ? action.LastKnownCost : null);
        // At most one API call is made, and only when the title or cost is still missing and a
        // reward id exists.
        if ((name is null || cost is null) && !string.IsNullOrWhiteSpace(rewardId))
        {
            try
            {
                var reward = await FetchRewardFromApiAsync(rewardId).ConfigureAwait(false);
                name ??= reward?.Title;
                cost ??= reward?.Cost > 0 ? reward.Cost : null;
            }
            catch (Exception ex)
            {
                LogRedeem($"Reward look-up failed for {rewardId}: {ex.Message}");
            }
        }

        // A blank title becomes "a channel reward". The cost may stay null.
        return (string.IsNullOrWhiteSpace(name) ? "a channel reward" : name, cost);
    }

    /// <summary>
    /// The greeting for a first-time chatter: the per-user rule wins over the role rule, and
    /// without either the settings' defaults apply. A set with nothing to do is left out.
    /// </summary>
    private IReadOnlyList<FirstTimeChatActionSet> BuildFirstTimeChatActionSets(
        FirstTimeChatSettings settings,
        FirstTimeChatUserRule? userRule,
        FirstTimeChatUserRule? roleRule)
    {
        var rule = userRule ?? roleRule;
        var set = rule is not null
            ? new FirstTimeChatActionSet(rule.MatchRole ? rule.DisplayTarget : rule.UserName, rule.SendMessage, rule.MessageTemplate, rule.PlaySound, rule.SoundId ?? string.Empty)
            : new FirstTimeChatActionSet(string.Empty, settings.SendMessage, settings.MessageTemplate, settings.PlaySound, settings.SoundId ?? string.Empty);
        var hasMessage = set.SendMessage && !string.IsNullOrWhiteSpace(set.MessageTemplate);
        var hasSound = set.PlaySound && !string.IsNullOrWhiteSpace(set.SoundId);
        // The result holds at most one set.
        return hasMessage || hasSound ? [set] : [];
    }

    /// <summary>
    /// Sends each set's greeting and plays its walk-on sound; the task ends when the sounds have
    /// finished, so a video redeem can wait for them.
    /// </summary>
    private async Task ExecuteFirstTimeChatActionSetsAsync(string login, string displayName, IReadOnlyList<FirstTimeChatActionSet> sets)
    {
        foreach (var set in sets)
        {
            // Each set has its own try block, so one failure does not skip the rest.
            try
            {
                if (set.SendMessage && !string.IsNullOrWhiteSpace(set.MessageTemplate) && _chatClient is { } chatClient)
                {
                    var context = new CommandTemplateContext(displayName, _channelLogin, _botLogin, string.Empty, string.Empty, string.Empty,
                        _wordListLookup, _counterLookup, GetChatParticipantNamesSnapshot());
                    await SendChatResponseAsync(set.MessageTemplate, context, chatClient).ConfigureAwait(false);
                }

                if (set.PlaySound && !string.IsNullOrWhiteSpace(set.SoundId))
                {
                    // Waiting for completion makes this task last as long as the sound. A playback
                    // error is reported, not thrown.
                    var (_, error) = await TryPlaySoundAssetAsync(set.SoundId, waitForCompletion: true).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        await AddSystemChatMessageAsync($"Walk-on sound for {displayName} failed: {error}").ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                await AddSystemChatMessageAsync($"First-time greeting for {login} failed: {ex.Message}").ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Downloads an image into a frozen bitmap that any thread may hand to the UI; null on failure.
    /// </summary>
    private async Task<BitmapImage?> TryLoadImageFromUrlAsync(string url)
    {
        try
        {
            var bytes = await _httpClient.GetByteArrayAsync(url).ConfigureAwait(false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap does not depend on the
            // MemoryStream afterwards. Freeze lets other threads use it.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(bytes);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }
}
