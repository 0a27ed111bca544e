/*
 * Reacts to child views saving their settings, to Twitch EventSub hype-train events and to the
 * window closing, and restores saved Twitch user and bot sessions at start. Views are hosted one
 * at a time in the control-center area, and every swap goes through ClearControlCenterContent,
 * which disposes the outgoing view. On close, an auto-saving view must save first, then
 * SaveAllCoreData writes every store. Numeric hotkeys are rebuilt into _hotkeyBindings from
 * commands and OBS actions, and Window_PreviewKeyDown dispatches them to
 * ExecuteQuickBoardEntryAsync. OBS work goes through _obsConnectionService: connection tests,
 * running actions, and removing or renaming leftover temporary inputs whose names come from the
 * shoutout, card, video and giveaway source settings.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TwitchBotApp.Models;
using TwitchBotApp.Services;
using TwitchBotApp.Windows;
using Timer = System.Timers.Timer;

namespace TwitchBotApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaces both the video list and the video settings with clones of what the view holds,
        /// so later edits in the view do not reach the stored copies. A null list becomes empty and
        /// null settings become defaults. Both are persisted before CleanupMissingVideoReferences
        /// runs, so it runs after _videos already holds the new list.
        /// </summary>
        private void VideosView_Saved(object sender, EventArgs e)
        {
            // Only a VideosWindow sender is handled; any other sender leaves the stored videos and
            // settings unchanged.
            if (sender is not VideosWindow videosView) return;

            _videos = videosView.UpdatedVideos?.Select(v => v.Clone()).ToList() ?? [];
            _videoSettings = videosView.UpdatedSettings?.Clone() ?? new VideoSettings();
            _videoStorageService.Save(_videos);
            _videoSettingsStorage.Save(_videoSettings);
            CleanupMissingVideoReferences();
        }

        /// <summary>
        /// List-only counterpart of the save above. Video settings are left as they are, but
        /// reference cleanup still runs against the new list; a null array yields an empty list.
        /// </summary>
        private void VideosView_VideosUpdated(object sender, VideoAsset[] updated)
        {
            _videos = updated?.Select(v => v.Clone()).ToList() ?? [];
            _videoStorageService.Save(_videos);
            CleanupMissingVideoReferences();
        }

        /// <summary>
        /// Settings-only save; _videos is not touched, so no reference cleanup is needed here.
        /// </summary>
        private void VideosView_SettingsSaved(object sender, VideoSettings settings)
        {
            _videoSettings = settings?.Clone() ?? new VideoSettings();
            _videoSettingsStorage.Save(_videoSettings);
        }

        /// <summary>
        /// The clone goes into the shared feature settings object, and SaveTwitchFeatures writes
        /// all feature sections together, not just this one.
        /// </summary>
        private void FirstTimeChatView_Saved(object sender, FirstTimeChatSettings settings)
        {
            _twitchFeaturesSettings.FirstTimeChat = settings.Clone();
            SaveTwitchFeatures();
        }

        /// <summary>
        /// Previews a sound asset for the view. A failed start with an error text shows that text
        /// in a dialog; a failure without text stays silent.
        /// </summary>
        private async void FirstTimeChatView_PlaySoundRequested(object sender, string soundId)
        {
            var (playbackStarted, playbackError) = await TryPlaySoundAssetAsync(soundId);
            if (!playbackStarted && !string.IsNullOrWhiteSpace(playbackError))
            {
                MessageBox.Show(playbackError, "Walk-ons", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void SmartShoutoutsView_Saved(object sender, SmartShoutoutSettings settings)
        {
            _twitchFeaturesSettings.SmartShoutouts = settings.Clone();
            SaveTwitchFeatures();
        }

        /// <summary>
        /// After saving, the runtime queue takes the new settings without dropping entries already
        /// queued (clearRuntimeQueue: false). Processing is rescheduled only when the resulting
        /// queue state is enabled.
        /// </summary>
        private void ShoutoutQueueView_Saved(object sender, ShoutoutQueueSettings settings)
        {
            _twitchFeaturesSettings.ShoutoutQueue = settings.Clone();
            SaveTwitchFeatures();
            ApplyShoutoutQueueSettings(clearRuntimeQueue: false);
            if (_shoutoutQueueState.Enabled)
            {
                ScheduleShoutoutQueueProcessing();
            }
        }

        /// <summary>
        /// The twinkle lasts until the event's expiry, falling back to five minutes when no expiry
        /// is given or it has already passed. Example: an expiry 90 s from now gives a 90 s
        /// twinkle, while an expiry 10 s ago keeps the 5 min default.
        /// </summary>
        private void EventSubClient_HypeTrain(object sender, HypeTrainEventArgs e)
        {
            var duration = TimeSpan.FromMinutes(5);
            if (e.ExpiresAt is { } expiresAt)
            {
                var remaining = expiresAt - DateTimeOffset.UtcNow;
                if (remaining > TimeSpan.Zero)
                {
                    duration = remaining;
                }
            }

            // Dispatcher.Invoke runs the start on the window's thread and blocks the calling
            // thread until it finishes.
            Dispatcher.Invoke(() => StartHypeTrainTwinkle(duration));
        }

        private void EventSubClient_HypeTrainEnded(object sender, HypeTrainEventArgs e)
        {
            // Runs the stop on the window's thread in the same blocking way as the start above.
            Dispatcher.Invoke(() => StopHypeTrainTwinkle());
        }

        /// <summary>
        /// Only one view lives in the host at a time. The previous one is cleared and disposed
        /// before the home grid is hidden and the new view is shown.
        /// </summary>
        private void ShowControlCenterView(UserControl view)
        {
            ClearControlCenterContent();

            HomeContentGrid.Visibility = Visibility.Collapsed;
            ControlCenterHost.Visibility = Visibility.Visible;
            ControlCenterContentHost.Content = view;
        }

        private void ShowHomeView()
        {
            ClearControlCenterContent();
            ControlCenterHost.Visibility = Visibility.Collapsed;
            HomeContentGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Disposable views release their resources here. Setting Content to null afterwards drops
        /// the host's reference, so a disposed view is never left on screen.
        /// </summary>
        private void ClearControlCenterContent()
        {
            if (ControlCenterContentHost.Content is IDisposable disposable)
            {
                disposable.Dispose();
            }

            ControlCenterContentHost.Content = null;
        }

        /// <summary>
        /// After the guard, a failed auto-save cancels the close. The finally block still resets
        /// the flag, so a later close attempt runs the full path again.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Guards against a second Closing event arriving while a save is still running; after a
            // restore nothing is saved, so the restored files stay.
            if (_shutdownSaveInProgress || _backupRestored)
            {
                return;
            }

            _shutdownSaveInProgress = true;
            try
            {
                // Only the view currently in the host is asked to auto-save. If it reports
                // failure, closing is cancelled and none of the core stores are written.
                if (ControlCenterContentHost.Content is IAutoSaveView autoSaveView
                    && !autoSaveView.TryAutoSave())
                {
                    e.Cancel = true;
                    return;
                }

                // Runs only when there is no auto-save view or its save succeeded.
                SaveAllCoreData();
            }
            finally
            {
                _shutdownSaveInProgress = false;
            }
        }

        /// <summary>
        /// Each store is written in its own try block, so one failing write does not stop the
        /// others. Errors are swallowed, so a failing write never keeps the window from closing.
        /// The profile configuration is written first and the OBS actions last.
        /// </summary>
        private void SaveAllCoreData()
        {
            try { SaveProfileConfiguration(); } catch { }
            try { SaveCommands(); } catch { }
            try { SaveTwitchFeatures(); } catch { }
            try { SaveRewardActions(); } catch { }
            try { SaveBrowserSources(); } catch { }
            try { SaveSounds(); } catch { }
            try { SaveWordLists(); } catch { }
            try { SaveCounters(); } catch { }
            try { SaveRoles(); } catch { }
            try { _obsActionStorage.Save(_obsActions); } catch { }
        }

        /// <summary>
        /// Keeps the host from showing a plugin page whose navigation entry is gone. It acts only
        /// while a plugin page is shown. A Reset returns home whatever items remain; a Remove
        /// returns home only when a removed item matches the shown page by plugin id and page id,
        /// ignoring case. Add, Replace and Move are ignored.
        /// </summary>
        private void PluginNavigationItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ControlCenterContentHost.Content is not PluginPageHost host)
            {
                return;
            }

            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                ShowHomeView();
                return;
            }

            if (e.Action != NotifyCollectionChangedAction.Remove || e.OldItems is null)
            {
                return;
            }

            foreach (var item in e.OldItems.OfType<TwitchBotApp.Services.PluginNavItem>())
            {
                if (string.Equals(item.PluginId, host.PluginId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.PageId, host.PageId, StringComparison.OrdinalIgnoreCase))
                {
                    ShowHomeView();
                    break;
                }
            }
        }

        private void ShowObsActionsView(string? selectActionName = null)
        {
            // Deferred LINQ query: hotkey numbers held by commands are read when the view
            // enumerates them, not at this point.
            var usedHotkeys = _commands
                .Where(c => c.HotkeyNumber.HasValue)
                .Select(c => c.HotkeyNumber!.Value);

            // Scene names are merged from browser sources and existing actions, with blanks
            // dropped and duplicates removed ignoring case. For example, "Main" and "main" become
            // one entry, and the first one seen is kept.
            var sceneNames = _browserSources.Select(s => s.SceneName)
                .Concat(_obsActions.Select(a => a.SceneName))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The view gets the scene-lookup callbacks so it can query OBS live, along with the
            // cached names above as a starting list.
            var view = new ObsActionWindow(_obsActions, usedHotkeys, _browserSources, selectActionName, TryGetSceneNamesAsync, sceneNames, TryGetSceneSourceNamesAsync);
            view.Saved += ObsActionsView_Saved;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
            // Selection happens after the view is placed in the host; a null name is passed
            // through unchanged.
            view.SelectAction(selectActionName);
        }

        /// <summary>
        /// Restores the bot account from storage. A token expiring within one minute, or already
        /// expired, is cleared instead of used. Validation supplies the login and the remaining
        /// lifetime, so ExpiresAt is recomputed as now plus Expires_In seconds rather than taken
        /// from storage; Expires_In 3600 gives one hour from now. Any failure wipes the bot state,
        /// stops the refresh timer and shows no message.
        /// </summary>
        private async Task TryRestoreBotSessionAsync()
        {
            var saved = _botAuthStateStorage.Load();
            if (saved is null)
            {
                return;
            }

            // One-minute margin: a token stored with 30 s left counts as expired and is cleared.
            if (saved.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
            {
                _botAuthStateStorage.Clear();
                return;
            }

            try
            {
                var validation = await ValidateTokenAsync(saved.AccessToken);
                _botLogin = validation.Login;
                _botAuthResult = new TwitchAuthResult
                {
                    AccessToken = saved.AccessToken,
                    RefreshToken = saved.RefreshToken,
                    ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(validation.Expires_In),
                    Scopes = saved.Scopes
                };
                // The refreshed expiry is saved back, so the next start checks against the
                // validated lifetime.
                _botAuthStateStorage.Save(_botAuthResult);
                ScheduleBotTokenRefresh();
                UpdateBotViewState();
            }
            catch
            {
                _botAuthResult = null;
                _botLogin = null;
                _botAuthStateStorage.Clear();
                StopBotTokenRefreshTimer();
                UpdateBotViewState();
            }
        }

        /// <summary>
        /// Restores the user's session. Unlike the bot path, there is no separate token validation:
        /// the stored result is used as is, and InitializeChatAsync decides whether it works. The
        /// same one-minute expiry margin applies.
        /// </summary>
        private async Task TryRestorePreviousSessionAsync()
        {
            var saved = _authStateStorage.Load();
            if (saved is null)
            {
                return;
            }

            if (saved.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
            {
                _authStateStorage.Clear();
                return;
            }

            // _authResult is set before chat initialisation runs. On any exception it is reset,
            // the store is cleared, and the user is told through a dialog.
            _authResult = saved;

            try
            {
                SetStatus("Restoring session...", false);
                UpdateConnectionMenu(true);
                await InitializeChatAsync(true);
                ScheduleTokenRefresh();
                SetStatus("Connected", true);
            }
            catch (Exception ex)
            {
                _authResult = null;
                _authStateStorage.Clear();
                UpdateConnectionMenu(false);
                SetStatus("Ready to connect", false);
                MessageBox.Show(
                    $"Saved Twitch session could not be restored.\n\n{ex.Message}",
                    "DalbeRio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Commands run as if sent by the bot login, falling back to the channel login and then to
        /// the literal "QuickBoard", with an empty argument string. Entries with an unknown type or
        /// a missing payload do nothing.
        /// </summary>
        private async Task ExecuteQuickBoardEntryAsync(QuickBoardEntry entry)
        {
            switch (entry.EntryType)
            {
                case QuickBoardEntryType.Command:
                    if (entry.Command is { } quickCommand)
                    {
                        var quickUser = _botLogin ?? _channelLogin ?? "QuickBoard";
                        await SendCommandResponseAsync(quickCommand, quickUser, quickCommand.Trigger, string.Empty, NormalizeParticipantName(quickUser));
                    }
                    break;

                case QuickBoardEntryType.ObsAction:
                    if (entry.ObsAction is { } obsAction)
                    {
                        await ExecuteObsActionAsync(obsAction);
                    }
                    break;
            }
        }

        /// <summary>
        /// The map is cleared and rebuilt from scratch. Commands are bound first and OBS actions
        /// second, so when both claim a number the action overwrites the command. For example, a
        /// command and an action both on hotkey 3 leave only the action on 3.
        /// </summary>
        private void BuildHotkeyBindings()
        {
            _hotkeyBindings.Clear();

            foreach (var cmd in _commands)
            {
                if (cmd.HotkeyNumber is { } n)
                {
                    _hotkeyBindings[n] = new QuickBoardEntry
                    {
                        DisplayName = cmd.Trigger,
                        EntryType = QuickBoardEntryType.Command,
                        Command = cmd,
                        HotkeyNumber = n
                    };
                }
            }

            foreach (var action in _obsActions)
            {
                if (action.HotkeyNumber is { } n)
                {
                    _hotkeyBindings[n] = new QuickBoardEntry
                    {
                        DisplayName = action.Name,
                        EntryType = QuickBoardEntryType.ObsAction,
                        ObsAction = action,
                        HotkeyNumber = n
                    };
                }
            }

            // Registrations are updated only after the map is complete, so they reflect the final
            // winner for each number.
            UpdateHotkeyRegistrations();
        }

        /// <summary>
        /// Browser-source actions look up their source by name, ignoring case. A missing source is
        /// reported through NotifyRedeemMessage, and a disabled one returns silently; neither adds
        /// the failure chat line. All other action types go straight to the service.
        /// </summary>
        private async Task ExecuteObsActionAsync(ObsAction action)
        {
            bool success;
            if (action.ActionType == ObsActionType.ShowBrowserSource)
            {
                var source = _browserSources.FirstOrDefault(a =>
                    string.Equals(a.Name, action.BrowserSourceName, StringComparison.OrdinalIgnoreCase));
                if (source is null)
                {
                    NotifyRedeemMessage($"Browser source '{action.BrowserSourceName}' was not found.");
                    return;
                }

                if (!source.Enabled)
                {
                    return;
                }

                success = await _obsConnectionService.ShowBrowserSourceAsync(source, _obsSettings);
            }
            else
            {
                success = await _obsConnectionService.ExecuteActionAsync(action, _obsSettings);
            }
            if (!success)
            {
                // A false result adds a System line to _chatMessages, through Dispatcher.Invoke on
                // the window's thread.
                Dispatcher.Invoke(() =>
                    _chatMessages.Add(new TwitchChatMessage
                    {
                        DisplayName = "System",
                        Message = $"OBS action '{action.Name}' failed. Check your OBS connection.",
                        NameColor = SystemNameColor
                    }));
            }
        }

        /// <summary>
        /// Startup check. On success, leftover temporary inputs are cleaned; on failure, the user
        /// is offered the OBS settings view. UpdateObsConnectionAsync differs: it never opens
        /// settings and shows a dialog only when asked to.
        /// </summary>
        private async Task InitializeObsAsync()
        {
            var success = await _obsConnectionService.TestConnectionAsync(_obsSettings);
            UpdateObsStatus(success);
            if (success)
            {
                await CleanupOrphanedTemporaryInputsAsync();
            }

            if (!success)
            {
                var result = MessageBox.Show(
                    "OBS WebSocket (ws://127.0.0.1:4455) was unreachable. Would you like to configure the connection now?",
                    "OBS Connection",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    ShowObsSettingsView();
                }
            }
        }

        /// <summary>
        /// Re-tests with the current _obsSettings and runs the same cleanup on success. A result
        /// dialog appears only when showResult is true, as a warning on failure.
        /// </summary>
        private async Task UpdateObsConnectionAsync(bool showResult = false)
        {
            var success = await _obsConnectionService.TestConnectionAsync(_obsSettings);
            UpdateObsStatus(success);
            if (success)
            {
                await CleanupOrphanedTemporaryInputsAsync();
            }
            if (showResult)
            {
                MessageBox.Show(
                    success ? "Connected to OBS WebSocket." : "Unable to reach OBS. Check that OBS is running and WebSocket is enabled.",
                    "OBS Connection",
                    MessageBoxButton.OK,
                    success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }

        private void AddObsActionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowObsActionsView();
        }

        /// <summary>
        /// Removes temporary OBS inputs left behind. Configured browser-source names are protected,
        /// but only for inputs of the browser_source kind. tempNames holds exact names to remove:
        /// the shoutout source and its placement-test name, the card source, its test name and
        /// active name, the video placement-test name (not the bare video name), and the giveaway
        /// source and active name. If listing inputs fails, nothing is removed.
        /// </summary>
        private async Task CleanupOrphanedTemporaryInputsAsync()
        {
            // Trimmed, non-blank browser source names, compared ignoring case, so "Alerts" also
            // protects "alerts".
            var protectedSources = new HashSet<string>(
                _browserSources
                    .Select(source => source.SourceName?.Trim())
                    .Where(name => !string.IsNullOrWhiteSpace(name))!,
                StringComparer.OrdinalIgnoreCase);
            IReadOnlyList<(string Name, string Kind)> inputList;
            try
            {
                // With ConfigureAwait(false), the rest of the method may continue on a pool
                // thread; what follows reads fields and calls the service but touches no controls.
                inputList = await _obsConnectionService.GetInputsAsync(_obsSettings).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            var tempNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Missing shoutout settings give a default, and if that has no source name, smartName
            // stays empty and every shoutout rule below is skipped.
            var smartSettings = _twitchFeaturesSettings.SmartShoutouts?.Clone() ?? new SmartShoutoutSettings();
            var smartName = smartSettings.SourceName?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(smartName))
            {
                tempNames.Add(smartName);
                tempNames.Add(smartName + SmartShoutoutPlacementTestSuffix);

                // Remove any audio-only input that shares this auto-generated prefix.
                try
                {
                    await _obsConnectionService.RemoveInputsByPrefixAsync($"{smartName} (DalbeRio Audio", _obsSettings).ConfigureAwait(false);
                }
                catch
                {
                    // Best-effort cleanup.
                }
            }

            // The card feature adds three names: its configured source, that source plus the
            // placement-test suffix, and the currently active source.
            var pickCardSourceName = _pickACardState.SourceName?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(pickCardSourceName))
            {
                tempNames.Add(pickCardSourceName);
                tempNames.Add(pickCardSourceName + PickACardPlacementTestSuffix);
            }
            if (!string.IsNullOrWhiteSpace(_pickACardState.ActiveSourceName))
            {
                tempNames.Add(_pickACardState.ActiveSourceName.Trim());
            }

            // Only the placement-test name is queued for exact removal here; the bare video source
            // name is handled later and only for non-browser inputs.
            var videoSettings = _videoSettings?.Clone() ?? new VideoSettings();
            var videoSourceName = videoSettings.SourceName?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(videoSourceName))
            {
                tempNames.Add(videoSourceName + VideoPlacementTestSuffix);
                // Remove any audio-only input that shares this auto-generated prefix.
                try
                {
                    await _obsConnectionService.RemoveInputsByPrefixAsync($"{videoSourceName} (DalbeRio Audio", _obsSettings).ConfigureAwait(false);
                }
                catch
                {
                    // Best-effort cleanup.
                }
            }

            // The giveaway source and its active source are both removed by exact name, whatever
            // their input kind.
            var giveawaySource = _giveawayState.SourceName?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(giveawaySource))
            {
                tempNames.Add(giveawaySource);
            }

            if (!string.IsNullOrWhiteSpace(_giveawayState.ActiveSourceName))
            {
                tempNames.Add(_giveawayState.ActiveSourceName.Trim());
            }

            // After the exact-name match, which continues to the next input, the remaining rules
            // are checked independently. One input can therefore get several removal attempts;
            // TryRemoveInputAsync logs failures rather than throwing, so the loop continues.
            foreach (var input in inputList)
            {
                // Names are compared as OBS returns them, without trimming, while the configured
                // names were trimmed.
                var inputName = input.Name;
                var inputKind = input.Kind;
                if (string.IsNullOrWhiteSpace(inputName))
                {
                    continue;
                }

                // A protected name is kept only when it is a browser source. An input of another
                // kind with the same name falls through and may be removed.
                if (protectedSources.Contains(inputName) && string.Equals(inputKind, "browser_source", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Exact-name temporary inputs are removed whatever their kind, unless the
                // protection check above matched first.
                if (tempNames.Contains(inputName))
                {
                    await TryRemoveInputAsync(inputName).ConfigureAwait(false);
                    continue;
                }

                // SmartShoutouts media typically gets a second input like "<Source> (DalbeRio Audio)".
                if (!string.IsNullOrWhiteSpace(smartName) && inputName.StartsWith($"{smartName} (DalbeRio Audio", StringComparison.OrdinalIgnoreCase))
                {
                    TwitchDiagnosticsLog.Write($"Cleanup removing SmartShoutouts audio input '{inputName}' (kind='{inputKind}').");
                    await TryRemoveInputAsync(inputName).ConfigureAwait(false);
                }

                // Broader than the prefix rule: a shoutout source "Shout" matches an input "My
                // Shout Audio Mix" because the name contains both "Shout" and "Audio".
                if (!string.IsNullOrWhiteSpace(smartName) && inputName.Contains(smartName, StringComparison.OrdinalIgnoreCase) && inputName.Contains("Audio", StringComparison.OrdinalIgnoreCase))
                {
                    TwitchDiagnosticsLog.Write($"Cleanup removing SmartShoutouts audio input '{inputName}' (kind='{inputKind}').");
                    await TryRemoveInputAsync(inputName).ConfigureAwait(false);
                }

                // Video Overlay media audio input typically gets a second input like "<Source> (DalbeRio Audio)".
                if (!string.IsNullOrWhiteSpace(videoSourceName) && inputName.StartsWith($"{videoSourceName} (DalbeRio Audio", StringComparison.OrdinalIgnoreCase))
                {
                    TwitchDiagnosticsLog.Write($"Cleanup removing Video audio input '{inputName}' (kind='{inputKind}').");
                    await TryRemoveInputAsync(inputName).ConfigureAwait(false);
                }

                if (!string.IsNullOrWhiteSpace(videoSourceName) && inputName.Contains(videoSourceName, StringComparison.OrdinalIgnoreCase) && inputName.Contains("Audio", StringComparison.OrdinalIgnoreCase))
                {
                    TwitchDiagnosticsLog.Write($"Cleanup removing Video audio input '{inputName}' (kind='{inputKind}').");
                    await TryRemoveInputAsync(inputName).ConfigureAwait(false);
                }

                // The bare video source name is removed only for a non-browser input, so a browser
                // source with that name survives this rule.
                if (!string.IsNullOrWhiteSpace(videoSourceName)
                    && string.Equals(inputName, videoSourceName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(inputKind, "browser_source", StringComparison.OrdinalIgnoreCase))
                {
                    TwitchDiagnosticsLog.Write($"Cleanup removing Video audio input '{inputName}' (kind='{inputKind}').");
                    await TryRemoveInputAsync(inputName).ConfigureAwait(false);
                }

                // Defensive fallback: remove leaked SmartShoutouts placeholder inputs by signature.
                if (inputName.Contains("Smart Shoutout", StringComparison.OrdinalIgnoreCase)
                    && inputName.Contains("DalbeRio", StringComparison.OrdinalIgnoreCase)
                    && !protectedSources.Contains(inputName))
                {
                    TwitchDiagnosticsLog.Write($"Cleanup removing SmartShoutouts orphan '{inputName}' (kind='{inputKind}').");
                    await TryRemoveInputAsync(inputName).ConfigureAwait(false);
                }

                // Remove audio-only inputs that share the SmartShoutouts source name.
                if (!string.IsNullOrWhiteSpace(smartName)
                    && string.Equals(inputName, smartName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(inputKind, "browser_source", StringComparison.OrdinalIgnoreCase))
                {
                    TwitchDiagnosticsLog.Write($"Cleanup removing SmartShoutouts audio input '{inputName}' (kind='{inputKind}').");
                    await TryRemoveInputAsync(inputName).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Focused cleanup for one shoutout source. It skips browser sources and removes any other
        /// input whose name contains the source name and also contains "Audio" or "Smart Shoutout".
        /// Unlike the full cleanup, an exact-name match is removed only if it also contains one of
        /// those words. A blank name or a failed listing does nothing.
        /// </summary>
        private async Task CleanupSmartShoutoutAudioInputsAsync(string sourceName)
        {
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                return;
            }

            IReadOnlyList<(string Name, string Kind)> inputList;
            try
            {
                inputList = await _obsConnectionService.GetInputsAsync(_obsSettings).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            foreach (var input in inputList)
            {
                var inputName = input.Name;
                var inputKind = input.Kind;
                if (string.IsNullOrWhiteSpace(inputName))
                {
                    continue;
                }

                if (string.Equals(inputKind, "browser_source", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!inputName.Contains(sourceName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (inputName.Contains("Audio", StringComparison.OrdinalIgnoreCase)
                    || inputName.Contains("Smart Shoutout", StringComparison.OrdinalIgnoreCase))
                {
                    TwitchDiagnosticsLog.Write($"Cleanup removing SmartShoutouts audio input '{inputName}' (kind='{inputKind}').");
                    await TryRemoveInputAsync(inputName).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Removes non-browser inputs named exactly like the source, or whose name starts with
        /// "&lt;source&gt; (DalbeRio Audio" or contains both the source name and "Audio". A blank
        /// name does nothing.
        /// </summary>
        private async Task CleanupVideoAudioInputsAsync(string sourceName)
        {
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                return;
            }

            // A failed listing exits quietly, leaving every input in place.
            IReadOnlyList<(string Name, string Kind)> inputList;
            try
            {
                inputList = await _obsConnectionService.GetInputsAsync(_obsSettings).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            foreach (var input in inputList)
            {
                var inputName = input.Name;
                var inputKind = input.Kind;
                if (string.IsNullOrWhiteSpace(inputName))
                {
                    continue;
                }

                if (string.Equals(inputKind, "browser_source", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // An exact-name match is removed and the loop continues, so the pattern rule below
                // never tries the same input a second time.
                if (string.Equals(inputName, sourceName, StringComparison.OrdinalIgnoreCase))
                {
                    TwitchDiagnosticsLog.Write($"Cleanup removing Video audio input '{inputName}' (kind='{inputKind}').");
                    await TryRemoveInputAsync(inputName).ConfigureAwait(false);
                    continue;
                }

                if (inputName.StartsWith($"{sourceName} (DalbeRio Audio", StringComparison.OrdinalIgnoreCase)
                    || (inputName.Contains(sourceName, StringComparison.OrdinalIgnoreCase) && inputName.Contains("Audio", StringComparison.OrdinalIgnoreCase)))
                {
                    TwitchDiagnosticsLog.Write($"Cleanup removing Video audio input '{inputName}' (kind='{inputKind}').");
                    await TryRemoveInputAsync(inputName).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Renames the non-browser input that carries the exact source name to "&lt;source&gt;
        /// (DalbeRio Audio)", trying up to 3 times, 200 ms apart, while renames fail.
        /// </summary>
        private async Task EnsureSmartShoutoutAudioInputNameAsync(string sourceName)
        {
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                return;
            }

            // The target is the source name plus the generated audio suffix; every attempt lists
            // the inputs again so it works from current names.
            var desiredName = $"{sourceName} (DalbeRio Audio)";
            var attempt = 0;
            while (attempt < 3)
            {
                IReadOnlyList<(string Name, string Kind)> inputList;
                try
                {
                    inputList = await _obsConnectionService.GetInputsAsync(_obsSettings).ConfigureAwait(false);
                }
                catch
                {
                    // A failed listing ends the retries at once, with no rename and no log entry.
                    break;
                }

                var audioInput = inputList.FirstOrDefault(input =>
                    string.Equals(input.Name, sourceName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(input.Kind, "browser_source", StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault on a tuple list returns (null, null) when nothing matches, so a
                // blank Name means no non-browser input carries the source name and nothing needs
                // renaming.
                if (string.IsNullOrWhiteSpace(audioInput.Name))
                {
                    return;
                }

                if (string.Equals(audioInput.Name, desiredName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The clash check covers every input kind, not just non-browser ones.
                var nameInUse = inputList.Any(input => string.Equals(input.Name, desiredName, StringComparison.OrdinalIgnoreCase));
                var targetName = desiredName;
                if (nameInUse)
                {
                    // On a clash a numbered suffix is used, e.g. attempt 0 gives "Intro
                    // (DalbeRio Audio) 1", attempt 1 gives "... 2".
                    targetName = $"{desiredName} {attempt + 1}";
                }

                // Success is logged and ends the method; a false result falls through to the
                // delay.
                if (await _obsConnectionService.RenameInputAsync(audioInput.Name, targetName, _obsSettings).ConfigureAwait(false))
                {
                    TwitchDiagnosticsLog.Write($"SmartShoutouts renamed audio input '{audioInput.Name}' -> '{targetName}'.");
                    return;
                }

                // A failed rename waits 200 ms and tries again. After three failed renames the
                // method gives up without logging.
                await Task.Delay(200).ConfigureAwait(false);
                attempt++;
            }
        }

        /// <summary>
        /// All cleanup removals go through here. An exception is logged and swallowed, so one
        /// failed removal never stops the caller's loop.
        /// </summary>
        private async Task TryRemoveInputAsync(string inputName)
        {
            try
            {
                await _obsConnectionService.RemoveInputEverywhereThenRemoveAsync(inputName, _obsSettings).ConfigureAwait(false);
            }
            catch
            {
                TwitchDiagnosticsLog.Write($"Cleanup failed to remove input '{inputName}'.");
            }
        }

        /// <summary>
        /// Number-key hotkeys work only with no modifier held and only when neither a text box nor
        /// a password box has focus, so typing digits into fields is unaffected.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.None) return;

            var focused = FocusManager.GetFocusedElement(this);
            if (focused is TextBoxBase or PasswordBox) return;

            // Keys that TryGetHotkeyNumber does not map are left unhandled for normal processing.
            if (!TryGetHotkeyNumber(e.Key, out var num)) return;
            // Built-in bindings take priority over plugin actions on the same number. A plugin
            // action runs synchronously inside the key handler.
            if (!_hotkeyBindings.TryGetValue(num, out var entry))
            {
                if (_pluginHotkeyActions.TryGetValue(num, out var pluginAction))
                {
                    e.Handled = true;
                    pluginAction();
                }
                return;
            }

            e.Handled = true;
            // Fire-and-forget: the handler returns at once, and exceptions from the entry task are
            // not observed here.
            _ = ExecuteQuickBoardEntryAsync(entry);
        }
    }
}
