/*
 * Handles what follows a channel-point redemption and keeps the chat participant list. Redemptions
 * become chat lines. Per-stream counters can disable a reward once its limit is hit, incremental
 * pricing can raise a reward's cost, and SaveRewardActions persists both changes. A new-stream
 * reset zeroes the counters and re-enables rewards that were switched off by the limit. Chat
 * messages, bare names and chatter entries are normalized and merged into _participantLookup and
 * _chatParticipants, with role hints and colors held in side dictionaries so later sightings
 * inherit them. The file also runs the hype-train twinkle on the chat border and the timed-command
 * schedule under a non-blocking lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Threading;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke because _chatMessages feeds ChatListBox.
        /// A blank name becomes "Viewer". The cost appears only when it is positive and is
        /// formatted N0 in the current culture, so 1500 reads "1,500" under en-US. Unlike
        /// NotifyRedeemMessage, this sets IsRedeemMessage.
        /// </summary>
        private void AddRedeemChatMessage(string userDisplayName, string rewardTitle, int? rewardCost)
        {
            Dispatcher.Invoke(() =>
            {
                var displayName = string.IsNullOrWhiteSpace(userDisplayName) ? "Viewer" : userDisplayName;
                string message;
                if (rewardCost.HasValue && rewardCost.Value > 0)
                {
                    message = $"{displayName} redeemed \"{rewardTitle}\" for {rewardCost.Value.ToString("N0", CultureInfo.CurrentCulture)} channel points";
                }
                else
                {
                    message = $"{displayName} redeemed \"{rewardTitle}\"";
                }
                var chatMessage = new TwitchChatMessage
                {
                    DisplayName = "Redeem",
                    Message = message,
                    NameColor = RedeemNameColor,
                    IsRedeemMessage = true
                };
                _chatMessages.Add(chatMessage);
                ChatListBox.ScrollIntoView(chatMessage);
            });
        }

        /// <summary>
        /// Returns null when the reward id has no cached entry. FetchRewardFromApiAsync stores only
        /// positive costs, so a reward it saw with cost 0 also yields null here.
        /// </summary>
        private int? GetCachedRewardCost(string rewardId)
        {
            if (_rewardCostLookup.TryGetValue(rewardId, out var cost))
            {
                return cost;
            }

            return null;
        }

        /// <summary>
        /// Sets the redemption status to CANCELED through the reward service. It needs broadcaster
        /// auth and a channel id. Missing data or a service exception is written to the redeem log
        /// and never rethrown, so awaiting callers see no failure.
        /// </summary>
        private async Task RefundRedemptionAsync(ChannelRewardAction action, ChannelRewardRedeemedEventArgs redeem)
        {
            if (_authResult == null || string.IsNullOrWhiteSpace(_channelId))
            {
                LogRedeem("Unable to refund redeem: missing broadcaster auth.");
                return;
            }

            if (string.IsNullOrWhiteSpace(redeem.RedemptionId))
            {
                LogRedeem("Unable to refund redeem: missing redemption id.");
                return;
            }

            try
            {
                await _rewardService.UpdateRedemptionStatusAsync(action.RewardId, redeem.RedemptionId, "CANCELED", _authResult.AccessToken, _settings.ClientId, _channelId);
                // The chat notice names RestrictedUserLogin, or a generic phrase when none is set.
                var restrictedTo = action.RestrictedUserLogin ?? "specified viewer";
                NotifyRedeemMessage($"Redeem '{action.RewardTitle}' refunded. Only {restrictedTo} can redeem it.");
            }
            catch (Exception ex)
            {
                LogRedeem($"Failed to refund redeem '{action.RewardTitle}': {ex.Message}");
            }
        }

        /// <summary>
        /// Called per redemption. Counting happens only when a positive per-stream maximum is
        /// configured, and all state changes are saved once at the end rather than after each step.
        /// </summary>
        private async Task HandleRewardAutomationAsync(ChannelRewardAction action)
        {
            var saveRequired = false;
            if (action.MaxRedemptionsPerStream.HasValue && action.MaxRedemptionsPerStream.Value > 0)
            {
                action.RedemptionsThisStream++;
                saveRequired = true;

                // With a maximum of 3, the third redemption moves the counter from 2 to 3, and 3
                // >= 3 triggers the disable. The AutoDisabledForLimit check keeps later
                // redemptions from sending the disable again.
                if (action.RedemptionsThisStream >= action.MaxRedemptionsPerStream.Value && !action.AutoDisabledForLimit)
                {
                    if (await DisableRewardForStreamLimitAsync(action))
                    {
                        saveRequired = true;
                    }
                }
            }

            // Runs independently of the limit check, so the cost still rises on the redemption
            // that disabled the reward.
            if (action.IncrementalPricingEnabled && action.IncrementalPricingValue > 0)
            {
                if (await ApplyIncrementalPricingAsync(action))
                {
                    saveRequired = true;
                }
            }

            if (saveRequired)
            {
                SaveRewardActions();
            }
        }

        /// <summary>
        /// Returns true only when the update call does not throw. Without auth it returns false and
        /// leaves AutoDisabledForLimit unset, so the next counted redemption tries again.
        /// </summary>
        private async Task<bool> DisableRewardForStreamLimitAsync(ChannelRewardAction action)
        {
            if (_authResult == null || string.IsNullOrWhiteSpace(_channelId))
            {
                return false;
            }

            try
            {
                // Records the prior state before disabling, so the new-stream reset re-enables
                // only rewards that were on. An unknown state (null) counts as enabled.
                action.WasEnabledBeforeLimit = action.LastKnownEnabled ?? true;
                var update = new UpdateRewardRequest { IsEnabled = false };
                var reward = await _rewardService.UpdateRewardAsync(action.RewardId, update, _authResult.AccessToken, _settings.ClientId, _channelId);
                if (reward != null)
                {
                    action.LastKnownEnabled = reward.IsEnabled;
                    action.LastKnownCost = reward.Cost;
                }
                // Set even when the service returns no reward body, as long as no exception was
                // thrown.
                action.AutoDisabledForLimit = true;
                NotifyRedeemMessage($"Redeem '{action.RewardTitle}' hit its per-stream limit and has been disabled.");
                return true;
            }
            catch (Exception ex)
            {
                LogRedeem($"Failed to disable redeem '{action.RewardTitle}' after hitting limit: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets the current cost from the cache or the API, then adds a percentage or flat step.
        /// The step is never below 1. A missing or non-positive cost returns false without any
        /// update.
        /// </summary>
        private async Task<bool> ApplyIncrementalPricingAsync(ChannelRewardAction action)
        {
            if (_authResult == null || string.IsNullOrWhiteSpace(_channelId))
            {
                return false;
            }

            var currentCost = await EnsureRewardCostAsync(action);
            if (currentCost == null || currentCost <= 0)
            {
                return false;
            }

            int increment;
            if (action.IncrementalPricingMode == IncrementalPricingMode.Percentage)
            {
                // A cost of 500 at 10% gives 50, so the new cost is 550. A cost of 5 at 5% gives
                // 0.25, which rounds to 0 and is raised to 1, so the new cost is 6.
                increment = (int)Math.Round(currentCost.Value * (action.IncrementalPricingValue / 100.0));
                if (increment < 1)
                {
                    increment = 1;
                }
            }
            else
            {
                // Math.Round uses banker's rounding by default, so a flat value of 2.5 becomes 2
                // and 3.5 becomes 4.
                increment = (int)Math.Round(action.IncrementalPricingValue);
                if (increment < 1)
                {
                    increment = 1;
                }
            }

            var newCost = currentCost.Value + increment;

            try
            {
                // The request sets only Cost. The cached cost and enabled state are then refreshed
                // from the reward the service returns.
                var updated = await _rewardService.UpdateRewardAsync(action.RewardId, new UpdateRewardRequest { Cost = newCost }, _authResult.AccessToken, _settings.ClientId, _channelId);
                if (updated != null)
                {
                    action.LastKnownCost = updated.Cost;
                    action.LastKnownEnabled = updated.IsEnabled;
                }
                // The log shows the locally computed cost, not the value the service returned.
                LogRedeem($"Incremental pricing applied to '{action.RewardTitle}' -> {newCost}");
                return true;
            }
            catch (Exception ex)
            {
                LogRedeem($"Failed to update cost for redeem '{action.RewardTitle}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A cached positive LastKnownCost is used as is, with no network call. Otherwise the
        /// reward list is fetched and both LastKnownCost and LastKnownEnabled are refreshed.
        /// Returns null when the reward cannot be found or fetched.
        /// </summary>
        private async Task<int?> EnsureRewardCostAsync(ChannelRewardAction action)
        {
            if (action.LastKnownCost.HasValue && action.LastKnownCost.Value > 0)
            {
                return action.LastKnownCost;
            }

            var reward = await FetchRewardFromApiAsync(action.RewardId);
            if (reward != null)
            {
                action.LastKnownCost = reward.Cost;
                action.LastKnownEnabled = reward.IsEnabled;
                return reward.Cost;
            }

            return null;
        }

        /// <summary>
        /// Fetches the broadcaster's reward list and picks the matching id case-insensitively. On a
        /// match it refreshes the title and cost lookups. Returns null without auth, on a logged
        /// failure, or when no reward matches.
        /// </summary>
        private async Task<TwitchCustomReward?> FetchRewardFromApiAsync(string rewardId)
        {
            if (_authResult == null || string.IsNullOrWhiteSpace(_channelId))
            {
                return null;
            }

            try
            {
                var rewards = await _rewardService.GetRewardsAsync(_authResult.AccessToken, _settings.ClientId, _channelId, false);
                var reward = rewards.FirstOrDefault(r => string.Equals(r.Id, rewardId, StringComparison.OrdinalIgnoreCase));
                if (reward != null && !string.IsNullOrWhiteSpace(reward.Title))
                {
                    _rewardTitleLookup[reward.Id] = reward.Title;
                }
                // Costs of 0 are not cached, which keeps GetCachedRewardCost returning null for
                // them.
                if (reward != null && reward.Cost > 0)
                {
                    _rewardCostLookup[reward.Id] = reward.Cost;
                }
                return reward;
            }
            catch (Exception ex)
            {
                LogRedeem($"Unable to refresh reward '{rewardId}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Zeroes every per-stream counter and undoes limit-based disabling. The save happens only
        /// if something changed, and the method returns immediately when no reward actions exist.
        /// </summary>
        private async Task ResetRedeemTrackingForNewStreamAsync()
        {
            if (_rewardActions.Count == 0)
            {
                return;
            }

            var saveRequired = false;
            foreach (var action in _rewardActions)
            {
                if (action.RedemptionsThisStream != 0)
                {
                    action.RedemptionsThisStream = 0;
                    saveRequired = true;
                }

                if (action.AutoDisabledForLimit)
                {
                    // Rewards that were enabled before the limit are re-enabled through the API.
                    // The flag is cleared only on success, so a failed call is retried at the next
                    // reset.
                    if (action.WasEnabledBeforeLimit == true)
                    {
                        if (await EnableRewardAfterStreamAsync(action))
                        {
                            action.AutoDisabledForLimit = false;
                            saveRequired = true;
                        }
                    }
                    else
                    {
                        // The reward was already off, or its prior state is unknown
                        // (WasEnabledBeforeLimit not true). Only the flag is cleared and the
                        // reward stays disabled.
                        action.AutoDisabledForLimit = false;
                        saveRequired = true;
                    }
                }
            }

            if (saveRequired)
            {
                SaveRewardActions();
            }
        }

        /// <summary>
        /// Has the same shape as DisableRewardForStreamLimitAsync: it returns false without auth or
        /// on a logged exception. The cached cost and enabled state come from the service's
        /// response when one is returned.
        /// </summary>
        private async Task<bool> EnableRewardAfterStreamAsync(ChannelRewardAction action)
        {
            if (_authResult == null || string.IsNullOrWhiteSpace(_channelId))
            {
                return false;
            }

            try
            {
                var update = new UpdateRewardRequest { IsEnabled = true };
                var reward = await _rewardService.UpdateRewardAsync(action.RewardId, update, _authResult.AccessToken, _settings.ClientId, _channelId);
                if (reward != null)
                {
                    action.LastKnownEnabled = reward.IsEnabled;
                    action.LastKnownCost = reward.Cost;
                }
                NotifyRedeemMessage($"Redeem '{action.RewardTitle}' is available again for the new stream.");
                return true;
            }
            catch (Exception ex)
            {
                LogRedeem($"Failed to re-enable redeem '{action.RewardTitle}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Posts a notice under the "Redeem" name without IsRedeemMessage. Dispatcher.Invoke blocks
        /// the calling thread until the line is added and scrolled into view.
        /// </summary>
        private void NotifyRedeemMessage(string message)
        {
            Dispatcher.Invoke(() =>
            {
                var chatMessage = new TwitchChatMessage
                {
                    DisplayName = "Redeem",
                    Message = message,
                    NameColor = RedeemNameColor
                };
                _chatMessages.Add(chatMessage);
                ChatListBox.ScrollIntoView(chatMessage);
            });
        }

        /// <summary>
        /// Appends one line stamped with the local time of day only (HH:mm:ss, no date), creating
        /// the parent folder first. Every exception is swallowed so that logging can never break
        /// redeem handling.
        /// </summary>
        private void LogRedeem(string message)
        {
            try
            {
                AppStoragePaths.EnsureParentDirectory(_redeemLogPath);
                File.AppendAllText(_redeemLogPath, $"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The login is preferred over the display name as the key. For example, Login "foo" with
        /// DisplayName "Foo" is keyed "foo" and shown as "Foo". Role flags go into the hints first,
        /// so later name-only sightings keep them. A null message is ignored.
        /// </summary>
        private void TrackParticipant(TwitchChatMessage message)
        {
            if (message == null)
            {
                return;
            }

            var normalized = NormalizeParticipantName(message.Login ?? message.DisplayName);
            UpdateRoleHints(normalized, message.IsBroadcaster, message.IsModerator, message.IsVip);
            TrackParticipantCore(message.DisplayName, normalized, message.NameColor, message.IsModerator, message.IsVip, message.IsSubscriber, message.IsBroadcaster);
        }

        /// <summary>
        /// Bare names carry no color or subscriber data, so subscriber is false and roles come only
        /// from stored hints.
        /// </summary>
        private void TrackParticipant(string? displayName)
        {
            var normalized = NormalizeParticipantName(displayName);
            var hints = GetRoleHints(normalized);
            TrackParticipantCore(displayName, normalized, colorHex: null, isModerator: hints.Moderator, isVip: hints.Vip, isSubscriber: false, isBroadcaster: hints.Broadcaster);
        }

        /// <summary>
        /// Keyed by the normalized name. An existing entry gets a color update (the explicit color
        /// first, then one remembered in _userColors) and its roles, then returns. A new entry
        /// starts at the current UTC time with a zero duration and is added to both the lookup and
        /// the bound list.
        /// </summary>
        private void TrackParticipantCore(string? displayName, string normalized, string? colorHex, bool isModerator, bool isVip, bool isSubscriber, bool isBroadcaster)
        {
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (_participantLookup.TryGetValue(normalized, out var existing))
            {
                if (!string.IsNullOrWhiteSpace(colorHex))
                {
                    existing.UpdateColor(colorHex);
                }
                else if (_userColors.TryGetValue(normalized, out var knownColor))
                {
                    existing.UpdateColor(knownColor);
                }
                existing.UpdateRoles(isBroadcaster, isModerator, isVip, isSubscriber);
                return;
            }

            // Stores the display name as given, which can differ from the lookup key.
            var entry = new ChatParticipantEntry(displayName, DateTimeOffset.UtcNow);
            entry.UpdateDuration(TimeSpan.Zero, FormatDuration);
            if (!string.IsNullOrWhiteSpace(colorHex))
            {
                entry.UpdateColor(colorHex);
            }
            else if (_userColors.TryGetValue(normalized, out var knownColorFallback))
            {
                entry.UpdateColor(knownColorFallback);
            }
            entry.UpdateRoles(isBroadcaster, isModerator, isVip, isSubscriber);

            _participantLookup[normalized] = entry;
            _chatParticipants.Add(entry);
        }

        private void TrackParticipants(IEnumerable<string> names)
        {
            foreach (var name in names)
            {
                TrackParticipant(name);
            }
        }

        /// <summary>
        /// Chatter entries carry role flags but no subscriber status. Each entry's roles are merged
        /// into the hints before tracking, the same way as for chat messages.
        /// </summary>
        private void TrackParticipants(IEnumerable<TmiChatterEntry> entries)
        {
            foreach (var entry in entries)
            {
                var normalized = NormalizeParticipantName(entry.Name);
                UpdateRoleHints(normalized, entry.IsBroadcaster, entry.IsModerator, entry.IsVip);
                TrackParticipantCore(entry.Name, normalized, colorHex: null, isModerator: entry.IsModerator, isVip: entry.IsVip, isSubscriber: false, isBroadcaster: entry.IsBroadcaster);
            }
        }

        /// <summary>
        /// Merges with OR, so a role seen once stays until ResetParticipants. For example, a stored
        /// (false, true, false) combined with a new (false, false, true) becomes (false, true,
        /// true). The broadcaster flag is also forced on when IsBroadcaster reports the name.
        /// </summary>
        private void UpdateRoleHints(string normalized, bool isBroadcaster, bool isModerator, bool isVip)
        {
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (IsBroadcaster(normalized))
            {
                isBroadcaster = true;
            }

            if (_chatterRoleHints.TryGetValue(normalized, out var existing))
            {
                isBroadcaster |= existing.Broadcaster;
                isModerator |= existing.Moderator;
                isVip |= existing.Vip;
            }

            _chatterRoleHints[normalized] = (isBroadcaster, isModerator, isVip);
        }

        /// <summary>
        /// Without a stored hint, only the broadcaster check can give a role. A blank name yields
        /// no roles.
        /// </summary>
        private (bool Broadcaster, bool Moderator, bool Vip) GetRoleHints(string normalized)
        {
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return (false, false, false);
            }

            if (_chatterRoleHints.TryGetValue(normalized, out var hint))
            {
                return hint;
            }

            return IsBroadcaster(normalized) ? (true, false, false) : (false, false, false);
        }

        /// <summary>
        /// Removes the entry from both the lookup and the bound list. Role hints and _userColors
        /// are kept, so a returning chatter regains them, but FirstSeen restarts because a new
        /// entry is created.
        /// </summary>
        private void RemoveParticipant(string displayName)
        {
            var normalized = NormalizeParticipantName(displayName);
            if (normalized.Length == 0)
            {
                return;
            }

            if (_participantLookup.TryGetValue(normalized, out var entry))
            {
                _participantLookup.Remove(normalized);
                _chatParticipants.Remove(entry);
            }
        }

        /// <summary>
        /// Clears the role hints along with the participants but leaves _userColors untouched.
        /// </summary>
        private void ResetParticipants()
        {
            _participantLookup.Clear();
            _chatParticipants.Clear();
            _chatterRoleHints.Clear();
        }

        /// <summary>
        /// Copies the non-blank display names into a list on the UI thread, so callers on other
        /// threads never enumerate the bound collection. CheckAccess avoids a needless Invoke when
        /// the call is already on that thread.
        /// </summary>
        private IReadOnlyList<string> GetChatParticipantNamesSnapshot()
        {
            if (Dispatcher.CheckAccess())
            {
                return _chatParticipants
                    .Select(participant => participant.DisplayName)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToList();
            }

            return Dispatcher.Invoke(() => _chatParticipants
                .Select(participant => participant.DisplayName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList());
        }

        /// <summary>
        /// Recomputes each participant's time since FirstSeen from the current UTC time rather than
        /// adding the tick interval.
        /// </summary>
        private void ParticipantTimer_Tick(object? sender, EventArgs e)
        {
            if (_chatParticipants.Count == 0)
            {
                return;
            }

            var now = DateTimeOffset.UtcNow;
            foreach (var participant in _chatParticipants)
            {
                var span = now - participant.FirstSeen;
                participant.UpdateDuration(span, FormatDuration);
            }
        }

        /// <summary>
        /// The flag is stored before the null check, so it holds even if the controls do not exist
        /// yet. Hiding collapses the column to width 0; showing restores 2 star and starts a
        /// chatters refresh without awaiting it.
        /// </summary>
        private void UpdateParticipantsVisibility(bool show)
        {
            _participantsVisible = show;
            if (ParticipantsBorder == null || ParticipantsColumn == null)
            {
                return;
            }

            ParticipantsBorder.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            ParticipantsColumn.Width = show ? new GridLength(2, GridUnitType.Star) : new GridLength(0);

            if (show)
            {
                _ = RefreshChattersAsync();
            }
        }

        /// <summary>
        /// 3725 s gives "1h 02m 05s", 125 s gives "02m 05s", and 42 s gives "42s". Hours come from
        /// TotalHours, so 26 hours reads "26h", not days. A negative span falls through to the last
        /// branch, where Math.Max clamps it to "00s".
        /// </summary>
        private static string FormatDuration(TimeSpan span)
        {
            if (span.TotalHours >= 1)
            {
                return $"{(int)span.TotalHours}h {span.Minutes:D2}m {span.Seconds:D2}s";
            }

            if (span.TotalMinutes >= 1)
            {
                return $"{span.Minutes:D2}m {span.Seconds:D2}s";
            }

            return $"{Math.Max(0, span.Seconds):D2}s";
        }

        /// <summary>
        /// Trims whitespace, then removes any number of leading '@' and '#', so "@@#name" becomes
        /// "name". A null or blank input gives an empty string, which the callers treat as
        /// "ignore".
        /// </summary>
        private static string NormalizeParticipantName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            return name.Trim().TrimStart('@', '#');
        }

        private static string NormalizeCommandContent(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return string.Empty;
            }

            var normalized = message.Trim();
            int index = 0;
            while (index < normalized.Length)
            {
                var c = normalized[index];
                if (!char.IsWhiteSpace(c) && c != '\u0001' && c != '\u200B' && c != '\uFEFF' && c != ':')
                {
                    break;
                }
                index++;
            }
            return normalized[index..].Trim();
        }

        /// <summary>
        /// Each call sets the expiry to now plus the duration, replacing any earlier expiry, which
        /// can shorten it. Both timers are created once and reused, and their handlers are attached
        /// only at creation, so repeated starts never stack handlers.
        /// </summary>
        private void StartHypeTrainTwinkle(TimeSpan duration)
        {
            if (LiveChatTwinkleCanvas == null || LiveChatBorder == null)
            {
                return;
            }

            _hypeTrainExpiresAt = DateTimeOffset.UtcNow.Add(duration);
            LiveChatTwinkleCanvas.Visibility = Visibility.Visible;
            if (_hypeTrainTwinkleTimer == null)
            {
                // A twinkle is spawned every 60 ms while the effect runs.
                _hypeTrainTwinkleTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(60)
                };
                _hypeTrainTwinkleTimer.Tick += (_, _) => SpawnTwinkle();
            }
            if (!_hypeTrainTwinkleTimer.IsEnabled)
            {
                _hypeTrainTwinkleTimer.Start();
            }

            // The expiry is checked once per second, so the effect can outlast its expiry by up to
            // about a second.
            if (_hypeTrainExpireTimer == null)
            {
                _hypeTrainExpireTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _hypeTrainExpireTimer.Tick += HypeTrainExpireTimer_Tick;
            }
            if (!_hypeTrainExpireTimer.IsEnabled)
            {
                _hypeTrainExpireTimer.Start();
            }
        }

        /// <summary>
        /// A null expiry also stops the effect, which covers a tick that arrives after
        /// StopHypeTrainTwinkle has cleared it.
        /// </summary>
        private void HypeTrainExpireTimer_Tick(object? sender, EventArgs e)
        {
            if (_hypeTrainExpiresAt == null)
            {
                StopHypeTrainTwinkle();
                return;
            }

            if (DateTimeOffset.UtcNow >= _hypeTrainExpiresAt.Value)
            {
                StopHypeTrainTwinkle();
            }
        }

        /// <summary>
        /// Clearing the canvas removes twinkles still mid-animation, so nothing lingers after the
        /// stop.
        /// </summary>
        private void StopHypeTrainTwinkle()
        {
            _hypeTrainExpiresAt = null;
            _hypeTrainTwinkleTimer?.Stop();
            _hypeTrainExpireTimer?.Stop();
            if (LiveChatTwinkleCanvas != null)
            {
                LiveChatTwinkleCanvas.Children.Clear();
                LiveChatTwinkleCanvas.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Places one small dot of 2 to 5 units at a random spot along a random edge of the chat
        /// border. The dot sits a unit past the edge on the top and left, and a unit inward of the
        /// far edge on the right and bottom. Nothing is spawned until the border has a laid-out
        /// size.
        /// </summary>
        private void SpawnTwinkle()
        {
            if (LiveChatTwinkleCanvas == null || LiveChatBorder == null)
            {
                return;
            }

            double width = LiveChatBorder.ActualWidth;
            double height = LiveChatBorder.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            double size = 2 + (_twinkleRandom.NextDouble() * 3);
            int edge = _twinkleRandom.Next(4);
            double x = 0;
            double y = 0;

            switch (edge)
            {
                case 0: // top
                    x = _twinkleRandom.NextDouble() * Math.Max(0, width - size);
                    y = -1;
                    break;
                case 1: // right
                    x = width - size + 1;
                    y = _twinkleRandom.NextDouble() * Math.Max(0, height - size);
                    break;
                case 2: // bottom
                    x = _twinkleRandom.NextDouble() * Math.Max(0, width - size);
                    y = height - size + 1;
                    break;
                default: // left
                    x = -1;
                    y = _twinkleRandom.NextDouble() * Math.Max(0, height - size);
                    break;
            }

            // The base opacity is 0, so the dot is invisible except while the fade animation runs.
            var star = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(Color.FromRgb(0xAB, 0x65, 0xFF)),
                Opacity = 0
            };
            var scale = new ScaleTransform(0.6, 0.6);
            star.RenderTransform = scale;
            star.RenderTransformOrigin = new Point(0.5, 0.5);
            Canvas.SetLeft(star, x);
            Canvas.SetTop(star, y);
            LiveChatTwinkleCanvas.Children.Add(star);

            // One leg lasts 600 to 1199 ms, because Next(600) returns 0 to 599. AutoReverse
            // doubles this, so a whole twinkle lasts about 1.2 to 2.4 s.
            var duration = TimeSpan.FromMilliseconds(600 + _twinkleRandom.Next(600));
            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                AutoReverse = true,
                Duration = new Duration(duration),
                FillBehavior = FillBehavior.Stop
            };
            // Removing the dot when the fade completes keeps the canvas from filling up with
            // finished twinkles.
            fade.Completed += (_, _) => LiveChatTwinkleCanvas.Children.Remove(star);

            // The same animation drives both scale axes around the centre origin, so the dot grows
            // evenly from 0.6 to 1.2 and back. FillBehavior.Stop returns it to the base values
            // afterwards.
            var grow = new DoubleAnimation
            {
                From = 0.6,
                To = 1.2,
                AutoReverse = true,
                Duration = new Duration(duration),
                FillBehavior = FillBehavior.Stop
            };

            star.BeginAnimation(OpacityProperty, fade);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        }

        /// <summary>
        /// The color is remembered by normalized name even before the user appears, and
        /// TrackParticipantCore applies it later. A blank color is ignored, so it never erases a
        /// known one.
        /// </summary>
        private void UpdateUserColor(string? displayName, string? colorHex)
        {
            var normalized = NormalizeParticipantName(displayName);
            if (normalized.Length == 0 || string.IsNullOrWhiteSpace(colorHex))
            {
                return;
            }

            _userColors[normalized] = colorHex;

            if (_participantLookup.TryGetValue(normalized, out var participant))
            {
                participant.UpdateColor(colorHex);
            }
        }

        /// <summary>
        /// An async void event handler. RefreshChattersAsync swallows its own exceptions, so
        /// nothing escapes here.
        /// </summary>
        private async void ChattersRefreshTimer_Tick(object? sender, EventArgs e)
        {
            await RefreshChattersAsync();
        }

        private void TimedCommandsTimer_Tick(object? sender, EventArgs e)
        {
            // Wait(0) does not block: if the previous pass still holds the lock, this tick is
            // skipped. ProcessTimedCommandsAsync releases the lock in its finally block, so it
            // must be called only after the lock is acquired.
            if (!_timedCommandsLock.Wait(0))
            {
                return;
            }

            _ = ProcessTimedCommandsAsync();
        }

        /// <summary>
        /// Brings the schedule in line with the current commands, then sends each due command one
        /// after another. The finally block releases the lock on every path, including the early
        /// return when no chat client exists.
        /// </summary>
        private async Task ProcessTimedCommandsAsync()
        {
            try
            {
                if (_chatClient == null)
                {
                    return;
                }

                var nowUtc = DateTimeOffset.UtcNow;
                ReconcileTimedCommandSchedule(resetExisting: false);

                foreach (var command in _commands)
                {
                    if (!command.IsEnabled || !command.IsTimed || command.TimedIntervalMinutes < 1 || string.IsNullOrWhiteSpace(command.Id))
                    {
                        continue;
                    }

                    var commandId = command.Id.Trim();
                    if (commandId.Length == 0)
                    {
                        continue;
                    }

                    // A command without a schedule gets its first run one interval away rather
                    // than firing immediately.
                    if (!_timedCommandNextRunUtcById.TryGetValue(commandId, out var dueAtUtc))
                    {
                        _timedCommandIntervalMinutesById[commandId] = command.TimedIntervalMinutes;
                        _timedCommandNextRunUtcById[commandId] = nowUtc.AddMinutes(command.TimedIntervalMinutes);
                        continue;
                    }

                    if (nowUtc < dueAtUtc)
                    {
                        continue;
                    }

                    // The next run counts from now, not from the due time. With a 10-minute
                    // interval due at 12:00:00, a pass at 12:00:20 schedules 12:10:20.
                    _timedCommandIntervalMinutesById[commandId] = command.TimedIntervalMinutes;
                    _timedCommandNextRunUtcById[commandId] = nowUtc.AddMinutes(command.TimedIntervalMinutes);
                    // The sender falls back in order to the bot login, the channel login, the user
                    // login, then "Streamer". The trigger is sent as the command text with empty
                    // arguments.
                    var fallbackSender = _botLogin ?? _channelLogin ?? _userLogin ?? "Streamer";
                    await SendCommandResponseAsync(command, fallbackSender, command.Trigger ?? string.Empty, string.Empty, fallbackSender);
                }
            }
            finally
            {
                _timedCommandsLock.Release();
            }
        }

        /// <summary>
        /// With resetExisting set, every timed command restarts a full interval from now. Otherwise
        /// a command keeps its due time unless it is new or its interval changed; for example,
        /// going from 5 to 15 minutes moves the due time to now plus 15.
        /// </summary>
        private void ReconcileTimedCommandSchedule(bool resetExisting)
        {
            if (resetExisting)
            {
                _timedCommandNextRunUtcById.Clear();
                _timedCommandIntervalMinutesById.Clear();
            }

            // The set compares ids case-insensitively and collects the commands that are still
            // enabled and timed, so their schedules survive the cleanup below.
            var timedCommandIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var command in _commands)
            {
                if (!command.IsEnabled || !command.IsTimed || command.TimedIntervalMinutes < 1 || string.IsNullOrWhiteSpace(command.Id))
                {
                    continue;
                }

                var commandId = command.Id.Trim();
                if (commandId.Length == 0)
                {
                    continue;
                }

                timedCommandIds.Add(commandId);
                if (!_timedCommandIntervalMinutesById.TryGetValue(commandId, out var previousInterval) || previousInterval != command.TimedIntervalMinutes || !_timedCommandNextRunUtcById.ContainsKey(commandId))
                {
                    _timedCommandIntervalMinutesById[commandId] = command.TimedIntervalMinutes;
                    _timedCommandNextRunUtcById[commandId] = DateTimeOffset.UtcNow.AddMinutes(command.TimedIntervalMinutes);
                }
            }

            // The keys are copied with ToArray because removing entries while enumerating the
            // dictionary's live key collection would throw.
            foreach (var cachedCommandId in _timedCommandNextRunUtcById.Keys.ToArray())
            {
                if (!timedCommandIds.Contains(cachedCommandId))
                {
                    _timedCommandNextRunUtcById.Remove(cachedCommandId);
                    _timedCommandIntervalMinutesById.Remove(cachedCommandId);
                }
            }
        }

        /// <summary>
        /// Fetches the channel's chatter list using the lowercased channel login and
        /// case-insensitive JSON matching, then merges the entries on the UI thread. This only adds
        /// or updates participants and never removes departed ones. Any failure is swallowed and
        /// leaves the list unchanged.
        /// </summary>
        private async Task RefreshChattersAsync()
        {
            var targetLogin = _channelLogin;
            if (string.IsNullOrWhiteSpace(targetLogin))
            {
                return;
            }

            try
            {
                var requestUri = $"https://tmi.twitch.tv/group/user/{targetLogin.ToLowerInvariant()}/chatters";
                using var stream = await _httpClient.GetStreamAsync(requestUri);
                var response = await JsonSerializer.DeserializeAsync<TmiChattersResponse>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (response?.Chatters != null)
                {
                    var names = response.Chatters.GetEntries();
                    if (names.Count > 0)
                    {
                        Dispatcher.Invoke(() => TrackParticipants(names));
                    }
                }
            }
            catch
            {
            }
        }
    }
}
