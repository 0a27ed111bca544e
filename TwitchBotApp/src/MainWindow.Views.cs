/*
 * Opens the control-center pages for the bot's features, settings, backup and updates, and applies
 * what those pages save. Each Show method builds a page from the window's current data and
 * callbacks into this class, and wires CloseRequested back to the home page. It then hands the
 * page to ShowControlCenterView. Scene pickers are seeded from scene names on the stored browser
 * sources, or from OBS when it answers. The Saved handlers replace the matching field with clones
 * of the edited items, persist them, and rebuild whatever lookups depend on that data. Restoring a
 * backup sets _backupRestored and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TwitchBotApp.Services;
using TwitchBotApp.Models;
using TwitchBotApp.PluginSdk;
using System.IO.Compression;

namespace TwitchBotApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Applies an edited Plus Program configuration, persists it, and refreshes the tracked
        /// data at once when daily tracking is on.
        /// </summary>
        private async void PlusProgramView_Saved(object? sender, PlusProgramSettings? settings)
        {
            // A null argument becomes a new default PlusProgramSettings, so the property is never
            // null when the Enabled and TrackingMode checks below read it.
            _twitchFeaturesSettings.PlusProgram = settings?.Clone() ?? new PlusProgramSettings();
            SaveTwitchFeatures();

            // The forced refresh runs only when the program is enabled and in Daily mode; other
            // modes only save.
            if (_twitchFeaturesSettings.PlusProgram.Enabled &&
                _twitchFeaturesSettings.PlusProgram.TrackingMode == PlusProgramTrackingMode.Daily)
            {
                await TryRefreshPlusProgramIfNeededAsync(force: true);
            }
        }

        private void ShowFirstTimeChatView()
        {
            try
            {
                // Sounds are reloaded from storage each time the page opens and stored back into
                // _sounds, so the page lists what is on disk now rather than an earlier snapshot.
                _sounds = _soundStorageService.Load();
                var view = new TwitchBotApp.Windows.FirstTimeChatWindow(
                    _twitchFeaturesSettings.FirstTimeChat?.Clone() ?? new FirstTimeChatSettings(),
                    _sounds,
                    _roles);
                view.Saved += FirstTimeChatView_Saved;
                view.PlaySoundRequested += FirstTimeChatView_PlaySoundRequested;
                view.CloseRequested += (_, _) => ShowHomeView();
                // Only reached if loading and construction succeed; an exception skips this and
                // shows the message box instead, leaving the current page in place.
                ShowControlCenterView(view);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to open First Time Chat settings.\n\n{ex.Message}",
                    "First Time Chat", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowAlertsView()
        {
            try
            {
                // Both asset lists are reloaded so the alert pickers match storage when the page
                // opens.
                _sounds = _soundStorageService.Load();
                _videos = _videoStorageService.Load();
                // Scene names come from the stored browser sources, with blanks dropped and
                // duplicates removed case-insensitively, keeping the first spelling. For example,
                // "Main", "main" and "" give just "Main".
                var sceneNames = _browserSources
                    .Select(s => s.SceneName)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var current = _twitchFeaturesSettings.Alerts?.Clone() ?? new AlertsSettings();
                // With no browser-source scenes, the scene already saved in the alert settings is
                // offered so the page can still show the current choice.
                if (sceneNames.Count == 0 && !string.IsNullOrWhiteSpace(current.SceneName))
                    sceneNames.Add(current.SceneName);
                var view = new TwitchBotApp.Windows.AlertsWindow(
                    current,
                    _videos,
                    _sounds,
                    () => TryGetSceneNamesAsync(),
                    async () =>
                    {
                        var videoSettings = await _obsConnectionService.GetVideoSettingsAsync(_obsSettings);
                        // The cast to a nullable tuple gives both branches of the conditional one
                        // type. The page receives the OBS base canvas size, or null when OBS
                        // returns no video settings.
                        return videoSettings == null ? null : ((int BaseWidth, int BaseHeight)?)(videoSettings.BaseWidth, videoSettings.BaseHeight);
                    },
                    sceneNames,
                    ShowAlertsPlacementTestAsync,
                    CaptureAlertsPlacementAsync,
                    TestAlertAsync);
                view.Saved += AlertsView_Saved;
                view.CloseRequested += (_, _) => ShowHomeView();
                ShowControlCenterView(view);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to open Alerts.\n\n{ex.Message}", "Alerts", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowSmartShoutoutsView()
        {
            try
            {
                // Same scene-name list as the Alerts page: non-blank browser-source scenes, made
                // distinct without regard to case.
                var sceneNames = _browserSources
                    .Select(s => s.SceneName)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var current = _twitchFeaturesSettings.SmartShoutouts?.Clone() ?? new SmartShoutoutSettings();
                if (sceneNames.Count == 0 && !string.IsNullOrWhiteSpace(current.SceneName))
                    sceneNames.Add(current.SceneName);
                var view = new TwitchBotApp.Windows.SmartShoutoutWindow(
                    current,
                    () => TryGetSceneNamesAsync(),
                    async () =>
                    {
                        var videoSettings = await _obsConnectionService.GetVideoSettingsAsync(_obsSettings);
                        return videoSettings == null ? null : ((int BaseWidth, int BaseHeight)?)(videoSettings.BaseWidth, videoSettings.BaseHeight);
                    },
                    login => PlaySmartShoutoutClipAsync(login, activateScene: true),
                    sceneNames,
                    ShowSmartShoutoutPlacementTestAsync,
                    CaptureSmartShoutoutPlacementAsync);
                view.Saved += SmartShoutoutsView_Saved;
                view.CloseRequested += (_, _) => ShowHomeView();
                ShowControlCenterView(view);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to open Smart Shoutouts.\n\n{ex.Message}",
                    "Smart Shoutouts", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Persists the edited alert settings, then checks whether the enabled alerts need token
        /// permissions that may be missing.
        /// </summary>
        private void AlertsView_Saved(object? sender, AlertsSettings settings)
        {
            _twitchFeaturesSettings.Alerts = settings?.Clone() ?? new AlertsSettings();
            SaveTwitchFeatures();

            // Only the Follow and Cheer alerts are checked; a null entry counts as disabled.
            bool anyEnabled = (_twitchFeaturesSettings.Alerts.Follow?.Enabled ?? false) ||
                              (_twitchFeaturesSettings.Alerts.Cheer?.Enabled ?? false);
            // The scope warning is started without awaiting and only when a Twitch login result
            // exists, so saving never waits on it.
            if (anyEnabled && _authResult != null)
                _ = WarnMissingScopesAsync();
        }

        private void ShowShoutoutQueueView()
        {
            try
            {
                // The settings are cloned, while the live _shoutoutQueueState field is passed
                // without Clone().
                var view = new TwitchBotApp.Windows.ShoutoutQueueWindow(
                    _twitchFeaturesSettings.ShoutoutQueue?.Clone() ?? new ShoutoutQueueSettings(),
                    _shoutoutQueueState);
                view.Saved += ShoutoutQueueView_Saved;
                view.CloseRequested += (_, _) => ShowHomeView();
                ShowControlCenterView(view);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to open Shoutout Queue.\n\n{ex.Message}",
                    "Shoutout Queue", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task ShowGiveawayViewAsync()
        {
            try
            {
                // Awaited before the page is built so any dimensions it fills in are already on
                // _giveawayState.
                await PrefillGiveawayDimensionsAsync();
                var sceneNames = _browserSources
                    .Select(s => s.SceneName)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The fallback scene here is the one stored on the giveaway state itself.
                if (sceneNames.Count == 0 && !string.IsNullOrWhiteSpace(_giveawayState.SceneName))
                    sceneNames.Add(_giveawayState.SceneName);
                // No Saved handler is attached; the page acts through the start, draw and end
                // callbacks on the shared giveaway state.
                var view = new TwitchBotApp.Windows.GiveawayWindow(
                    _giveawayState,
                    StartGiveaway,
                    DrawGiveawayWinnerAsync,
                    EndGiveawayAsync,
                    () => TryGetSceneNamesAsync(),
                    sceneNames);
                view.CloseRequested += (_, _) => ShowHomeView();
                ShowControlCenterView(view);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to open Giveaway manager.\n\n{ex.Message}",
                    "Giveaway", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowVariablesView()
        {
            // Takes no data from this window and has no Saved handler; only closing is wired.
            var view = new VariablesWindow();
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }

        private void ShowWordListsView()
        {
            var view = new WordListsWindow(_wordLists);
            view.Saved += WordListsView_Saved;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }

        private void ShowCountersView()
        {
            var view = new CountersWindow(_counters);
            view.Saved += CountersView_Saved;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }

        private void ShowRolesView()
        {
            // The resolver callback lets the roles page look up a user's identity from a typed
            // login.
            var view = new RolesWindow(_roles, ResolveUserIdentityFromLoginAsync);
            view.Saved += RolesView_Saved;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }

        private async Task ShowPickACardViewAsync()
        {
            // The cached scene list is computed first so it is ready if the OBS query below fails.
            var cachedScenes = _browserSources
                .Select(s => s.SceneName)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var scenes = Array.Empty<string>();
            try
            {
                // Any failure here is swallowed and scenes stays empty, so the page still opens
                // while OBS is unreachable.
                scenes = await _obsConnectionService.GetSceneNamesAsync(_obsSettings);
            }
            catch
            {
                // OBS may be disconnected; the view still allows sources to be configured.
            }

            // Sits outside the try block, so a failure here is not caught in this method and the
            // page is not shown.
            await EnsurePickACardDimensionsAsync();
            // A non-empty live list from OBS wins; an empty or failed query falls back to the
            // cached names. Unlike the other pages, no saved scene name is added when both are
            // empty.
            IEnumerable<string> availableScenes = scenes.Length > 0 ? scenes : cachedScenes;
            var view = new TwitchBotApp.Windows.PickACardWindow(
                _pickACardState,
                () => TryGetSceneNamesAsync(),
                availableScenes,
                ShowPickACardPlacementTestAsync,
                CapturePickACardPlacementAsync);
            view.StartRequested += PickACardView_StartRequested;
            view.CancelRequested += PickACardView_CancelRequested;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }

        /// <summary>
        /// The try block keeps a failure from escaping this async void handler and shows it to the
        /// user instead.
        /// </summary>
        private async void PickACardView_StartRequested(object? sender, EventArgs e)
        {
            try
            {
                await StartPickACardGameAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to start Pick a Card.\n\n{ex.Message}",
                    "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void PickACardView_CancelRequested(object? sender, EventArgs e)
        {
            try
            {
                // Cancelling passes a fixed reason text, and a failure here is shown as a warning
                // rather than an error.
                await StopPickACardGameAsync("Game cancelled.");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to stop Pick a Card.\n\n{ex.Message}",
                    "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task ShowBrowserSourcesViewAsync()
        {
            var scenes = Array.Empty<string>();
            // Defaults start at the wheel size and are replaced by the OBS base canvas size when
            // OBS reports one.
            int defaultWidth = DefaultWheelWidth;
            int defaultHeight = DefaultWheelHeight;
            try
            {
                // If the scene query throws, the video query is skipped and the wheel defaults
                // remain; if only the video query throws, the fetched scenes are kept.
                scenes = await _obsConnectionService.GetSceneNamesAsync(_obsSettings);
                var video = await _obsConnectionService.GetVideoSettingsAsync(_obsSettings);
                if (video != null)
                {
                    defaultWidth = video.BaseWidth;
                    defaultHeight = video.BaseHeight;
                }
            }
            catch
            {
                // OBS may be disconnected; the view will still work with cached asset data.
            }

            // The page gets the OBS settings and connection service so it can make its own OBS
            // calls.
            var view = new BrowserSourcesWindow(_browserSources, _obsSettings, _obsConnectionService, scenes, defaultWidth, defaultHeight);
            view.Saved += BrowserSourcesView_Saved;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }

        private void ShowLinkModerationView()
        {
            var view = new TwitchBotApp.Windows.LinkModerationWindow(_linkModerationSettings, _roles);
            view.Saved += LinkModerationView_Saved;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }

        private void ShowSettingsView()
        {
            var view = new TwitchBotApp.Windows.SettingsView();
            view.SetDarkModeState(ThemeManager.CurrentTheme == AppTheme.Dark);
            // The page is told the current Twitch, bot and OBS state when it opens; the bot name
            // falls back to the channel login when _botLogin is null.
            view.UpdateTwitchState(_isTwitchConnected, _channelLogin);
            view.UpdateBotState(_botAuthResult != null, _botLogin ?? _channelLogin);
            view.UpdateObsState(_isObsConnected);
            // Connect and disconnect both call the same toggle, so the action depends on the
            // current connection state and not on which button raised it.
            view.ConnectRequested += async (_, _) => await ToggleTwitchConnectionAsync();
            view.DisconnectRequested += async (_, _) => await ToggleTwitchConnectionAsync();
            view.ConnectBotRequested += async (_, _) => await ToggleBotConnectionAsync();
            view.DisconnectBotRequested += async (_, _) => await ToggleBotConnectionAsync();
            view.ConfigureObsRequested += (_, _) => ShowObsSettingsView();
            view.TestObsRequested += async (_, _) => await UpdateObsConnectionAsync(showResult: true);
            view.CreateBackupRequested += (_, _) => CreateBackup();
            view.RestoreBackupRequested += (_, _) => RestoreBackup();
            // The theme is applied as soon as the switch changes; this handler does not save it.
            view.DarkModeToggled += (_, isDark) => ThemeManager.ApplyTheme(isDark ? AppTheme.Dark : AppTheme.Light);
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }
        private void CreateBackup()
        {
            try
            {
                // The suggested file name is stamped with the local date and time in
                // year-month-day-hour-minute form, and OverwritePrompt asks before replacing an
                // existing file.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Create DalbeRio Backup",
                    Filter = "DalbeRio Backup (*.scbackup)|*.scbackup|Zip Archive (*.zip)|*.zip",
                    FileName = $"DalbeRio-backup-{DateTimeOffset.Now:yyyyMMdd-HHmm}.scbackup",
                    AddExtension = true,
                    OverwritePrompt = true
                };

                // ShowDialog returns a nullable bool, so a cancelled dialog (false) or null both
                // leave without creating anything.
                if (dialog.ShowDialog(this) != true)
                    return;

                var service = new BackupRestoreService();
                service.CreateBackup(dialog.FileName);

                MessageBox.Show("Backup created successfully.",
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure in the dialog or the backup service lands here and is reported;
                // nothing else is undone.
                MessageBox.Show($"Unable to create backup.\n\n{ex.Message}",
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Overwrites the current configuration from a chosen backup file and then shuts the
        /// application down. Nothing is reloaded into the fields of this window, so the running
        /// session would keep the pre-restore state in memory and could save it back over the
        /// restored files if it stayed open. Shutting down without the closing save avoids that.
        /// </summary>
        private void RestoreBackup()
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Restore DalbeRio Backup",
                    Filter = "DalbeRio Backup (*.scbackup;*.zip)|*.scbackup;*.zip|All files (*.*)|*.*",
                    Multiselect = false
                };

                // Cancelling the file picker or declining the overwrite warning below returns
                // before any file is touched.
                if (dialog.ShowDialog(this) != true)
                    return;

                var result = MessageBox.Show(
                    "Restoring a backup will overwrite your current DalbeRio configuration.\n\nDalbeRio will close after restoring so you can reopen it with the restored settings.\n\nContinue?",
                    "Restore Backup",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                    return;

                var service = new BackupRestoreService();
                // Only reached after the user picks a file and confirms with Yes.
                service.RestoreBackup(dialog.FileName);

                MessageBox.Show(
                    "Backup restored successfully.\n\nDalbeRio will now close. Reopen it to use the restored configuration.",
                    "Restore Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The flag is set before Shutdown so code that runs while the application closes
                // can see that a restore happened.
                _backupRestored = true;
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // If the restore throws, the flag stays unset and the application keeps running.
                MessageBox.Show($"Unable to restore backup.\n\n{ex.Message}",
                    "Restore Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void ShowBannedWordsView()
        {
            var view = new TwitchBotApp.Windows.BannedWordsWindow(_bannedWordsSettings);
            view.Saved += BannedWordsView_Saved;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }

        private void ShowObsSettingsView()
        {
            var view = new ObsSettingsWindow(_obsSettings, _obsConnectionService);
            view.Saved += ObsSettingsView_Saved;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }

        private void ShowUpdatesView()
        {
            var baseDirectory = AppContext.BaseDirectory;
            var view = new TwitchBotApp.Windows.UpdatesWindow(
                _updateService.CurrentVersion,
                baseDirectory,
                _updateService.UpdatesEnabled,
                _updateService.InstallerFileName);
            // UpdatesEnabled is checked again when the button is clicked, and the page shows a
            // hint instead of starting a check.
            view.CheckForUpdatesRequested += async (_, _) =>
            {
                if (!_updateService.UpdatesEnabled)
                {
                    view.SetStatus("Updates disabled. Configure updates in appsettings.json.");
                    return;
                }

                view.SetStatus("Checking for updates...");
                // view.SetStatus is passed as the status callback so progress and results from the
                // manual check appear on this page.
                await CheckForUpdatesAsync(manual: true, statusCallback: view.SetStatus);
            };
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }

        private void ApplyCommandUpdates(IEnumerable<CustomCommand> updated)
        {
            // The incoming commands are cloned, then given unique ids before anything is saved.
            _commands = updated.Select(c => c.Clone()).ToList();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var command in _commands)
            {
                // A blank id or one already seen, compared without regard to case, gets a new GUID
                // in "N" format. For example, ids "a", "A" and "" become "a", a new id, and
                // another new id.
                if (string.IsNullOrWhiteSpace(command.Id) || seenIds.Contains(command.Id))
                    command.Id = Guid.NewGuid().ToString("N");
                seenIds.Add(command.Id);
            }
            // The timed schedule is reconciled before saving so it matches the new command ids.
            // Passing resetExisting: false keeps the due times of commands that stay.
            ReconcileTimedCommandSchedule(resetExisting: false);
            // Saving happens after the ids are fixed and the schedule is reconciled; the quick
            // board menu and items are rebuilt afterwards from the new list.
            SaveCommands();
            RefreshQuickBoardMenu();
            UpdateQuickBoardItems();
        }

        private void CommandsView_Saved(object? sender, IReadOnlyList<CustomCommand> updated)
        {
            ApplyCommandUpdates(updated);
        }

        private void ChannelRewardsView_Saved(object? sender, ChannelRewardAction[] updated)
        {
            ApplyRedeemActions(updated);
        }

        private void ObsActionsView_Saved(object? sender, ObsAction[] updated)
        {
            // The edited actions replace the list in memory before the save is attempted, so a
            // failed save keeps the edits in memory for this session.
            _obsActions = updated.Select(a => a.Clone()).ToList();
            try
            {
                _obsActionStorage.Save(_obsActions);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to save OBS actions.\n\n{ex.Message}", "OBS Actions", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // The quick board is refreshed whether or not the save succeeded.
            UpdateQuickBoardItems();
        }

        private void BrowserSourcesView_Saved(object? sender, BrowserSourceAsset[] updated)
        {
            _browserSources = updated.Select(a => a.Clone()).ToList();
            SaveBrowserSources();
        }

        private void WordListsView_Saved(object? sender, WordListDefinition[] updated)
        {
            _wordLists = updated.Select(l => l.Clone()).ToList();
            SaveWordLists();
            // The word-list lookup is rebuilt after saving so later lookups see the edited lists.
            RefreshWordListLookup();
        }

        private void CountersView_Saved(object? sender, CounterDefinition[] updated)
        {
            _counters = updated.Select(c => c.Clone()).ToList();
            // Saves the replaced counters, passing true, then rebuilds the counter lookup from the
            // new list.
            SaveCounters(true);
            RefreshCounterLookup();
        }

        private void RolesView_Saved(object? sender, RoleDefinition[] updated)
        {
            // Role edits affect two derived views: the role lookup and the role names shown on
            // commands, so both are refreshed.
            _roles = updated.Select(r => r.Clone()).ToList();
            SaveRoles();
            RefreshRoleLookup();
            RefreshCommandRoleNames();
        }

        private void LinkModerationView_Saved(object? sender, LinkModerationSettings settings)
        {
            _linkModerationSettings = settings.Clone();
            // The clone is stored and persisted straight away; no other state is refreshed.
            _linkModerationStorage.Save(_linkModerationSettings);
        }

        private void BannedWordsView_Saved(object? sender, BannedWordsSettings settings)
        {
            // Same pattern as link moderation: keep the clone and write it to storage.
            _bannedWordsSettings = settings.Clone();
            _bannedWordsStorage.Save(_bannedWordsSettings);
        }

        private async void ObsSettingsView_Saved(object? sender, ObsSettings settings)
        {
            _obsSettings = settings.Clone();
            _obsSettingsStorage.Save(_obsSettings);
            // After saving, the OBS connection is re-evaluated with the new settings and the
            // result is shown to the user.
            await UpdateObsConnectionAsync(showResult: true);
        }

        private void SoundsView_Saved(object? sender, SoundAsset[] updated)
        {
            _sounds = updated.Select(s => s.Clone()).ToList();
            // Saving is followed by CleanupMissingSoundReferences, and the Twitch feature settings
            // are then saved again so the cleanup is persisted as well.
            SaveSounds();
            CleanupMissingSoundReferences();
            SaveTwitchFeatures();
        }
    }
}
