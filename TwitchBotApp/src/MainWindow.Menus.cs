/*
 * Routes menu, navigation and participant-card clicks to views in the control center host, and
 * runs moderation actions on a chat participant. Runs the update flow: it fetches a manifest,
 * compares versions, asks the user, downloads and queues the installer, then shuts the app down.
 * Keeps the streamer and bot Twitch sessions alive with DispatcherTimers set about a minute before
 * token expiry; in-progress flags stop overlapping refreshes, and one CancellationTokenSource per
 * auth flow lets a new flow cancel an older one. Polls stream status, spots a new stream by a
 * changed stream ID, and resets counters marked for reset across every profile. Shared fields such
 * as _isTwitchConnected, _botAuthResult and _channelLogin feed the status indicators and any
 * SettingsView on screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using TwitchBotApp.Models;
using TwitchBotApp.Services;
using TwitchBotApp.Windows;

namespace TwitchBotApp
{
    public partial class MainWindow
    {
        /// <summary>
        /// Most menu handlers only forward to a Show...View method, so changing what a menu opens
        /// means changing that method, not the handler.
        /// </summary>
        private void FirstTimeChatMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowFirstTimeChatView();
        }

        private void AlertsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowAlertsView();
        }

        private void SmartShoutoutsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowSmartShoutoutsView();
        }

        /// <summary>
        /// async void is needed to match the event handler signature, so an exception from the
        /// awaited view task is rethrown on the dispatcher and is not returned to any caller.
        /// </summary>
        private async void PickACardNavButton_Click(object sender, RoutedEventArgs e)
        {
            await ShowPickACardViewAsync();
        }

        private async void ManageBrowserSourcesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await ShowBrowserSourcesViewAsync();
        }

        private async void ManageGiveawayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await ShowGiveawayViewAsync();
        }

        private void VariablesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowVariablesView();
        }

        private void ListsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowWordListsView();
        }

        private void CountersMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowCountersView();
        }

        private void RolesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowRolesView();
        }

        private void ModerationLinksMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowLinkModerationView();
        }

        private void BannedWordsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowBannedWordsView();
        }

        private void ConnectionInfoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Modal box: the handler does not return until the user dismisses it.
            MessageBox.Show(
                "1. Click Connection -> Connect to Twitch and approve the authorization prompt.\n" +
                "2. After the browser says \"You are connected\", return to the app.\n" +
                "3. The bot automatically joins your channel and refreshes the token while the app stays open.\n" +
                "4. Need custom chat responses? Open Commands -> Manage Commands.",
                "Twitch Connection Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void HelpConnectObsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Connecting OBS WebSocket:\n\n" +
                "OBS 28+ ships with the WebSocket server built in.\n\n" +
                "1. In OBS, open Tools -> WebSocket Server Settings.\n" +
                "2. Check 'Enable WebSocket Server'.\n" +
                "3. Note the port (default 4455) and set a password if you haven't yet.\n" +
                "4. Apply the changes.\n\n" +
                "Then in DalbeRio go to OBS -> Configure OBS..., enter 127.0.0.1, the port, and your " +
                "password, click Test Connection, then Save.",
                "Connect OBS Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void PluginsNavButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPluginsView();
        }

        private void PluginStoreNavButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPluginStoreView();
        }

        private void ShoutoutQueueMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowShoutoutQueueView();
        }

        private void PluginNavButton_Click(object sender, RoutedEventArgs e)
        {
            // Plugin navigation buttons must carry their PluginNavItem in Tag; a button without
            // one is ignored.
            if (sender is not Button { Tag: PluginNavItem item })
            {
                return;
            }

            ShowPluginPage(item);
        }

        private void ShowPluginsView()
        {
            // A new window is built on every open, and closing it always returns to the home view.
            var window = new PluginsWindow(_pluginManager);
            window.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(window);
        }

        private void ShowPluginStoreView()
        {
            // Store settings are loaded again on each open, so saved changes show up the next time
            // the store is opened.
            var window = new PluginStoreWindow(_httpClient, _pluginManager, PluginStoreSettings.Load(null));
            window.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(window);
        }

        private void ShowPluginPage(PluginNavItem item)
        {
            // CreateView runs plugin-supplied code, so a failure there or in the host constructor
            // is shown as an error box; ShowControlCenterView is then never reached and the
            // current view stays on screen.
            try
            {
                var view = item.CreateView();
                var host = new PluginPageHost(item.Title, item.Subtitle, item.PluginId, item.PageId, view);
                host.CloseRequested += (_, _) => ShowHomeView();
                ShowControlCenterView(host);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Unable to open plugin page.\n\n{ex.Message}",
                    "Plugins",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void ReloadPluginPage(PluginPageHost host)
        {
            // Finds the page's current nav item by plugin ID and page ID, both compared
            // case-insensitively, searching automation items before regular ones; if both lists
            // match, the automation entry is used.
            var item = AutomationPluginNavigationItems
                .Concat(PluginNavigationItems)
                .FirstOrDefault(item =>
                    string.Equals(item.PluginId, host.PluginId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.PageId, host.PageId, StringComparison.OrdinalIgnoreCase));

            // With no matching item the page cannot be rebuilt, so the user is sent to the home
            // view instead.
            if (item == null)
            {
                ShowHomeView();
                return;
            }

            ShowPluginPage(item);
        }

        private void CheckUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowUpdatesView();
        }

        private void ShowParticipantsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            UpdateParticipantsVisibility(true);
        }

        private void ShowParticipantsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateParticipantsVisibility(false);
        }

        /// <summary>
        /// A left click opens the card's context menu as well as a right click would.
        /// </summary>
        private void ParticipantCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border || border.ContextMenu == null)
            {
                return;
            }

            // The menu takes the card's participant entry as its DataContext; the moderation
            // handlers below read the entry from MenuItem.DataContext and do nothing without it.
            border.ContextMenu.DataContext = border.DataContext;
            border.ContextMenu.IsOpen = true;
        }

        private async void ParticipantTimeoutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { DataContext: ChatParticipantEntry entry } menuItem)
            {
                return;
            }

            // The timeout length comes from the menu item's Tag, for example Tag "600" gives a
            // 600-second timeout; a missing or non-numeric Tag makes the click do nothing.
            if (!int.TryParse(menuItem.Tag?.ToString(), out var seconds))
            {
                return;
            }

            // The moderation call is passed as a delegate with its success message, and the
            // participant's display name is the target.
            await ExecuteModeratorActionAsync(
                () => _moderationService.TimeoutAsync(entry.DisplayName, seconds),
                $"Timed out {entry.DisplayName} for {seconds} seconds.");
        }

        private async void ParticipantBanMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { DataContext: ChatParticipantEntry entry })
            {
                return;
            }

            await ExecuteModeratorActionAsync(
                () => _moderationService.BanAsync(entry.DisplayName),
                $"Banned {entry.DisplayName}.");
        }

        private async void ParticipantUnbanMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { DataContext: ChatParticipantEntry entry })
            {
                return;
            }

            await ExecuteModeratorActionAsync(
                () => _moderationService.UnbanAsync(entry.DisplayName),
                $"Unbanned {entry.DisplayName}.");
        }

        /// <summary>
        /// When manual is true, outcomes that are only informational (disabled, unreachable, up to
        /// date, exception) also show a message box; failures after the user accepts an update
        /// always show one. statusCallback receives progress text at each step.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool manual = false, Action<string>? statusCallback = null)
        {
            // Re-entry guard: a second call while a check runs only reports that fact. The flag is
            // set after the enabled check and cleared in finally, so every path after it releases
            // the guard.
            if (_updateCheckInProgress)
            {
                statusCallback?.Invoke("Update check already in progress...");
                return;
            }

            if (!_updateService.UpdatesEnabled)
            {
                statusCallback?.Invoke("Updates disabled. Configure updates in appsettings.json.");
                if (manual)
                {
                    MessageBox.Show("Automatic updates are not configured. Configure updates in appsettings.json to enable this feature.", "Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            _updateCheckInProgress = true;
            try
            {
                statusCallback?.Invoke("Contacting update server...");
                // The 30-second limit covers only fetching the manifest; the download call below
                // gets no token.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var manifest = await _updateService.GetLatestManifestAsync(cts.Token);
                if (manifest == null)
                {
                    statusCallback?.Invoke("Unable to reach the update server.");
                    if (manual)
                    {
                        MessageBox.Show("Unable to contact the update server. Please verify the server is running and try again.", "Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return;
                }

                // IsNewerVersion also outputs the parsed latest version, which the prompt and
                // status text show.
                if (!_updateService.IsNewerVersion(manifest.Version, out var latestVersion))
                {
                    statusCallback?.Invoke("You're already on the latest version.");
                    if (manual)
                    {
                        MessageBox.Show("You're already running the latest version of DalbeRio.", "Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return;
                }

                // Release notes are added after a blank line, and only when they are not blank.
                var notes = string.IsNullOrWhiteSpace(manifest.Notes) ? string.Empty : $"\n\n{manifest.Notes}";
                var prompt = $"A new version ({latestVersion}) is available. You are running {_updateService.CurrentVersion}.{notes}\n\nDownload and install it now?";
                statusCallback?.Invoke($"Update available ({latestVersion}). Waiting for confirmation...");

                if (MessageBox.Show(prompt, "Update Available", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                {
                    statusCallback?.Invoke("Update postponed.");
                    return;
                }

                // A false return and a null URI are both treated as no usable download URL.
                if (!_updateService.TryGetInstallerUri(manifest.Url, out var installerUri) || installerUri == null)
                {
                    statusCallback?.Invoke("Manifest did not include a valid download URL.");
                    MessageBox.Show("The update manifest did not include a valid download URL.", "Updates", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                statusCallback?.Invoke("Downloading installer...");
                // The wait cursor is cleared here on success and again in finally, so an exception
                // during download does not leave it stuck.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // The manifest's Sha256 is passed with the URI; any failed or unverified result is
                // reported through the single check below.
                var installerPath = await _updateService.DownloadInstallerAsync(installerUri, manifest.Sha256);
                Mouse.OverrideCursor = null;

                // An empty path and a path with no file on disk are treated the same, as a failed
                // download.
                if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
                {
                    statusCallback?.Invoke("Download failed or could not be verified.");
                    MessageBox.Show("Download failed or could not be verified. Please try again later.", "Updates", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (!_updateService.QueueInstallerAndCleanup(installerPath))
                {
                    statusCallback?.Invoke("Installer could not be started.");
                    MessageBox.Show("The installer could not be started. Please try again later.", "Updates", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                statusCallback?.Invoke("Installer queued. DalbeRio will close so the update can continue.");
                // Shutdown is queued at ApplicationIdle priority, so pending dispatcher work such
                // as the last status text update runs before the app closes.
                await Dispatcher.InvokeAsync(() =>
                {
                    System.Windows.Application.Current?.Shutdown();
                }, DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                statusCallback?.Invoke($"Update check failed: {ex.Message}");
                if (manual)
                {
                    MessageBox.Show($"Update check failed.\n\n{ex.Message}", "Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // When updates are enabled, "Ready." is posted after every outcome, postponement
                // and success included, so it is the last text a callback sees; when they are
                // disabled, the "Updates disabled" text stays.
                if (statusCallback != null && _updateService.UpdatesEnabled)
                {
                    statusCallback("Ready.");
                }
                _updateCheckInProgress = false;
            }
        }

        /// <summary>
        /// The interval is expiry minus now minus one minute, clamped between 30 seconds and
        /// int.MaxValue - 1 milliseconds. Example: a token expiring in 4 hours fires after 3 h 59
        /// min; one expiring within 90 seconds, or already expired, fires after 30 s. The upper
        /// clamp matters because DispatcherTimer rejects intervals above Int32.MaxValue
        /// milliseconds, about 24.8 days.
        /// </summary>
        private void ScheduleTokenRefresh()
        {
            // Stopping first ensures at most one refresh timer exists and the old Tick handler is
            // detached.
            StopTokenRefreshTimer();

            // With no auth result no timer is created, so a disconnected session is never
            // refreshed.
            if (_authResult == null)
            {
                return;
            }

            var refreshThreshold = _authResult.ExpiresAt - DateTimeOffset.UtcNow - TimeSpan.FromMinutes(1);
            var minimumThreshold = TimeSpan.FromSeconds(30);
            var maximumThreshold = TimeSpan.FromMilliseconds(int.MaxValue - 1);

            if (refreshThreshold < minimumThreshold)
            {
                refreshThreshold = minimumThreshold;
            }
            else if (refreshThreshold > maximumThreshold)
            {
                refreshThreshold = maximumThreshold;
            }

            _tokenRefreshTimer = new DispatcherTimer
            {
                Interval = refreshThreshold
            };
            _tokenRefreshTimer.Tick += TokenRefreshTimer_Tick;
            _tokenRefreshTimer.Start();
        }

        /// <summary>
        /// Tick is detached before stopping and the field is set to null, so repeat calls do
        /// nothing and a discarded timer no longer invokes the handler.
        /// </summary>
        private void StopTokenRefreshTimer()
        {
            if (_tokenRefreshTimer != null)
            {
                _tokenRefreshTimer.Tick -= TokenRefreshTimer_Tick;
                _tokenRefreshTimer.Stop();
                _tokenRefreshTimer = null;
            }
        }

        /// <summary>
        /// Does nothing if the timer already exists, so repeated calls never stack timers; every 30
        /// minutes the tick calls TryRefreshPlusProgramIfNeededAsync(false).
        /// </summary>
        private void InitializePlusProgramScheduler()
        {
            if (_plusProgramRefreshTimer != null)
            {
                return;
            }

            _plusProgramRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(30)
            };
            _plusProgramRefreshTimer.Tick += PlusProgramRefreshTimer_Tick;
            _plusProgramRefreshTimer.Start();
        }

        private void StopPlusProgramRefreshTimer()
        {
            if (_plusProgramRefreshTimer == null)
            {
                return;
            }

            _plusProgramRefreshTimer.Tick -= PlusProgramRefreshTimer_Tick;
            _plusProgramRefreshTimer.Stop();
            _plusProgramRefreshTimer = null;
        }

        private async void PlusProgramRefreshTimer_Tick(object? sender, EventArgs e)
        {
            await TryRefreshPlusProgramIfNeededAsync(false);
        }

        private async Task EnsurePlusProgramAutoRunScheduledAsync()
        {
            try
            {
                // A missing PlusProgram section is treated as default settings, and scheduling
                // happens only when the daily auto run is enabled, at its configured local time.
                var plusSettings = _twitchFeaturesSettings.PlusProgram ?? new PlusProgramSettings();
                if (!plusSettings.AutoDailyRunEnabled)
                {
                    return;
                }

                await _plusProgramAutoRunScheduler.EnsureScheduledAsync(plusSettings.AutoDailyRunTimeLocal).ConfigureAwait(true);
            }
            catch
            {
                // Stay resilient if the automation scheduler cannot be prepared.
            }
        }

        /// <summary>
        /// The timer is stopped before refreshing, so it acts as one-shot; RefreshTokenAsync
        /// creates a new one only on success, so after a failure nothing is scheduled until
        /// ScheduleTokenRefresh runs again.
        /// </summary>
        private async void TokenRefreshTimer_Tick(object? sender, EventArgs e)
        {
            StopTokenRefreshTimer();
            await RefreshTokenAsync();
        }

        private async Task RefreshTokenAsync()
        {
            // Without an auth service there is nothing to refresh, and _isRefreshingToken drops
            // calls that arrive while a refresh is still running.
            if (_authService == null || _isRefreshingToken)
            {
                return;
            }

            _isRefreshingToken = true;
            SetStatus("Refreshing session...", true);

            try
            {
                // Starting a new auth flow cancels and disposes any earlier one that is still
                // pending.
                var cancellationToken = BeginTwitchAuthFlow();
                _authResult = await _authService.ConnectAsync(false, cancellationToken);
                SetStatus("Connected", true);

                // The order matters: _authResult is replaced first so chat starts with the new
                // token, and the next timer is computed from the new ExpiresAt.
                await InitializeChatAsync(false);
                ScheduleTokenRefresh();
                UpdateConnectionMenu(true);

                // Persist refreshed token so it's available on next app start
                _authStateStorage.Save(_authResult);
            }
            catch (Exception ex)
            {
                // On failure _authResult keeps the old token and no refresh timer is running.
                SetStatus("Session refresh failed");
                MessageBox.Show($"Could not refresh the Twitch session automatically.\n\n{ex.Message}", "DalbeRio", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isRefreshingToken = false;
            }
        }

        /// <summary>
        /// Uses the same clamping as ScheduleTokenRefresh, for example a bot token expiring in 2
        /// hours fires after 1 h 59 min.
        /// </summary>
        private void ScheduleBotTokenRefresh()
        {
            StopBotTokenRefreshTimer();

            if (_botAuthResult == null)
            {
                return;
            }

            var refreshThreshold = _botAuthResult.ExpiresAt - DateTimeOffset.UtcNow - TimeSpan.FromMinutes(1);
            var minimumThreshold = TimeSpan.FromSeconds(30);
            var maximumThreshold = TimeSpan.FromMilliseconds(int.MaxValue - 1);

            if (refreshThreshold < minimumThreshold)
            {
                refreshThreshold = minimumThreshold;
            }
            else if (refreshThreshold > maximumThreshold)
            {
                refreshThreshold = maximumThreshold;
            }

            _botTokenRefreshTimer = new DispatcherTimer
            {
                Interval = refreshThreshold
            };
            _botTokenRefreshTimer.Tick += BotTokenRefreshTimer_Tick;
            _botTokenRefreshTimer.Start();
        }

        private void StopBotTokenRefreshTimer()
        {
            if (_botTokenRefreshTimer != null)
            {
                _botTokenRefreshTimer.Tick -= BotTokenRefreshTimer_Tick;
                _botTokenRefreshTimer.Stop();
                _botTokenRefreshTimer = null;
            }
        }

        /// <summary>
        /// Same one-shot pattern as the streamer timer; RefreshBotTokenAsync reschedules only on
        /// success.
        /// </summary>
        private async void BotTokenRefreshTimer_Tick(object? sender, EventArgs e)
        {
            StopBotTokenRefreshTimer();
            await RefreshBotTokenAsync();
        }

        private async Task RefreshBotTokenAsync()
        {
            // A refresh needs an existing bot auth result; a bot that was never connected is not
            // reconnected here.
            if (_botAuthService == null || _isRefreshingBotToken || _botAuthResult == null)
            {
                return;
            }

            _isRefreshingBotToken = true;

            try
            {
                var cancellationToken = BeginBotAuthFlow();
                var newAuth = await _botAuthService.ConnectAsync(false, cancellationToken);
                // The new token is validated to learn the bot login and remaining lifetime.
                var botValidation = await ValidateTokenAsync(newAuth.AccessToken);

                _botLogin = botValidation.Login;
                // ExpiresAt comes from the validation's Expires_In, not from ConnectAsync's
                // result; for example Expires_In 14400 gives now plus 4 hours, and that value
                // drives the next timer.
                _botAuthResult = new TwitchAuthResult
                {
                    AccessToken = newAuth.AccessToken,
                    RefreshToken = newAuth.RefreshToken,
                    ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(botValidation.Expires_In),
                    Scopes = newAuth.Scopes
                };
                _botAuthStateStorage.Save(_botAuthResult);

                ScheduleBotTokenRefresh();
                UpdateBotViewState();

                // Reinitialize chat with new token
                if (_isTwitchConnected)
                {
                    // Chat is rebuilt with the new bot token only while the streamer connection is
                    // up.
                    await InitializeChatAsync(false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not refresh the bot session automatically.\n\n{ex.Message}", "Bot Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
                // On failure the bot session is dropped from memory and storage, and the bot login
                // falls back to the channel login, so the settings view shows the channel account.
                _botAuthResult = null;
                _botAuthStateStorage.Clear();
                _botLogin = _channelLogin;
                UpdateBotViewState();
            }
            finally
            {
                _isRefreshingBotToken = false;
            }
        }

        /// <summary>
        /// Teardown order: cancel any auth flow, stop timers, clear chat and participants, clear
        /// session fields and stored auth, refresh the UI, then close the chat client and EventSub
        /// last. Disconnect errors are swallowed. The bot's auth result and its refresh timer are
        /// left in place.
        /// </summary>
        private async Task DisconnectFromTwitchAsync()
        {
            SetStatus("Disconnecting...");
            CancelTwitchAuthFlow();

            // Stop timers
            StopTokenRefreshTimer();
            _chattersRefreshTimer.Stop();

            // Clear chat
            _chatMessages.Clear();

            // Clear participants
            ResetParticipants();

            // Clear auth state
            _authResult = null;
            _userLogin = null;
            // Only clear bot login if no separate bot connection exists
            if (_botAuthResult == null)
            {
                _botLogin = null;
            }
            _channelLogin = null;
            _channelId = null;
            _latestStreamInfo = null;
            _isStreamLive = false;
            UpdateStreamStatusButton(false);

            // Clear storage
            _authStateStorage.Clear();

            SetStatus("Disconnected");
            UpdateConnectionMenu(false);
            UpdateBotViewState();

            // Disconnect chat client and EventSub
            try
            {
                await DisposeChatClientAsync();
                await _eventSubClient.DisconnectAsync();
            }
            catch
            {
                // Ignore disconnect errors
            }
        }

        /// <summary>
        /// Each flow gets a fresh token source; the one before it is cancelled and disposed, so a
        /// new connect attempt aborts one still waiting.
        /// </summary>
        private CancellationToken BeginTwitchAuthFlow()
        {
            CancelTwitchAuthFlow();
            _twitchAuthFlowCts = new CancellationTokenSource();
            return _twitchAuthFlowCts.Token;
        }

        private void CancelTwitchAuthFlow()
        {
            // Repeat calls do nothing once the source has been cleared.
            if (_twitchAuthFlowCts == null)
            {
                return;
            }

            try
            {
                // Exceptions from Cancel are swallowed; the source is always disposed and cleared
                // in finally.
                _twitchAuthFlowCts.Cancel();
            }
            catch
            {
            }
            finally
            {
                _twitchAuthFlowCts.Dispose();
                _twitchAuthFlowCts = null;
            }
        }

        /// <summary>
        /// Bot counterpart of BeginTwitchAuthFlow, with the same cancel-then-replace rule on
        /// _botAuthFlowCts.
        /// </summary>
        private CancellationToken BeginBotAuthFlow()
        {
            CancelBotAuthFlow();
            _botAuthFlowCts = new CancellationTokenSource();
            return _botAuthFlowCts.Token;
        }

        private void CancelBotAuthFlow()
        {
            if (_botAuthFlowCts == null)
            {
                return;
            }

            try
            {
                _botAuthFlowCts.Cancel();
            }
            catch
            {
            }
            finally
            {
                _botAuthFlowCts.Dispose();
                _botAuthFlowCts = null;
            }
        }

        private async Task RefreshStreamStatusAsync(bool showDetails = false)
        {
            // Without a token or channel ID the button shows Offline, and a details request gets
            // an explanation instead of a query.
            if (_authResult == null || string.IsNullOrWhiteSpace(_channelId))
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    UpdateStreamStatusButton(false);
                    if (showDetails)
                    {
                        MessageBox.Show("Connect to Twitch to view stream details.", "Stream Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                });
                return;
            }

            try
            {
                // ConfigureAwait(false) lets the code after this await run off the UI thread,
                // which is why every UI update below goes through the Dispatcher.
                var info = await _twitchStreamService
                    .GetStreamAsync(_authResult.AccessToken, _settings.ClientId, _channelId)
                    .ConfigureAwait(false);

                // A null result means the channel is not live.
                _isStreamLive = info != null;
                _latestStreamInfo = info;

                if (info != null)
                {
                    HandlePotentialNewStream(info);
                }
                else
                {
                    // A confirmed offline state is kept in memory and saved with the last stream
                    // ID; HandlePotentialNewStream uses it to treat the next live stream as new
                    // even when no stream ID is known.
                    _streamStatusConfirmedOffline = true;
                    _streamSessionStorage.SaveState(_lastStreamId, isLive: false, offlineConfirmed: true);
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    UpdateStreamStatusButton(_isStreamLive);

                    if (showDetails)
                    {
                        // info may be null here when the channel is offline; the window receives
                        // it as is.
                        var infoWindow = new StreamInfoWindow(info)
                        {
                            Owner = this
                        };
                        infoWindow.ShowDialog();
                    }
                });
            }
            catch (Exception ex)
            {
                // Background polls fail silently, and only a details request reports the error.
                if (showDetails)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        MessageBox.Show($"Unable to fetch stream info.\n\n{ex.Message}", "Stream Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                    });
                }
            }
        }

        private void UpdateStreamStatusButton(bool isLive)
        {
            if (ConnectionNavButton == null)
            {
                return;
            }

            ConnectionNavButton.Content = BuildStreamStatusButtonContent(isLive);
        }

        /// <summary>
        /// Decides whether a live stream is new. A blank ID is ignored. With no known ID, counters
        /// reset only if offline was confirmed, then the ID is recorded. A matching ID
        /// (case-insensitive) only saves live state. A different ID resets counters and records it;
        /// for example last "A" and current "b" resets, while "abc" and "ABC" do not.
        /// </summary>
        private void HandlePotentialNewStream(TwitchStreamInfo info)
        {
            var normalizedCurrentId = info?.Id?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedCurrentId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_lastStreamId))
            {
                if (_streamStatusConfirmedOffline)
                {
                    ResetCountersForNewStream();
                }

                _lastStreamId = normalizedCurrentId;
                _streamSessionStorage.SaveState(_lastStreamId, isLive: true, offlineConfirmed: false);
                return;
            }

            var isDifferentStream = !string.Equals(_lastStreamId, normalizedCurrentId, StringComparison.OrdinalIgnoreCase);

            if (!isDifferentStream)
            {
                _streamSessionStorage.SaveState(_lastStreamId, isLive: true, offlineConfirmed: false);
                return;
            }

            ResetCountersForNewStream();
            _lastStreamId = normalizedCurrentId;
            _streamSessionStorage.SaveState(_lastStreamId, isLive: true, offlineConfirmed: false);
        }

        /// <summary>
        /// Profile IDs and the active ID are captured first, and blank IDs are dropped.
        /// </summary>
        private void ResetCountersForNewStream()
        {
            var allProfileIds = _profiles
                .Select(p => p.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToArray();
            var activeProfileId = _activeProfile.Id;
            // Active-profile counters are changed under _counterSync; saving and rebuilding the
            // lookup happen only if some value actually changed from non-zero to zero.
            lock (_counterSync)
            {
                var changed = false;
                foreach (var counter in _counters)
                {
                    if (counter.ResetOnNewStream && counter.Value != 0)
                    {
                        counter.Value = 0;
                        changed = true;
                    }
                }
                if (changed)
                {
                    SaveCounters(false);
                    RefreshCounterLookup();
                }
            }

            // Also refresh the Counters UI if it is currently visible.
            try
            {
                // A synchronous Invoke is used because this can run on a background thread after
                // the stream-status query; the Counters view updates only if it is on screen.
                Dispatcher.Invoke(() =>
                {
                    if (ControlCenterContentHost?.Content is CountersWindow cw)
                    {
                        cw.ApplyAutoResetForNewStream();
                    }
                });
            }
            catch { }

            // Reset counters across all other profiles so switching doesn't re-introduce stale values.
            foreach (var profileId in allProfileIds)
            {
                if (string.Equals(profileId, activeProfileId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    // Other profiles are loaded, reset and saved through their own storage, one at
                    // a time. An error in one profile is swallowed so the rest still reset.
                    var tempStorage = new CounterStorage();
                    tempStorage.UseProfile(profileId);
                    var otherCounters = tempStorage.Load();
                    var otherChanged = false;
                    foreach (var counter in otherCounters)
                    {
                        if (counter.ResetOnNewStream && counter.Value != 0)
                        {
                            counter.Value = 0;
                            otherChanged = true;
                        }
                    }

                    if (otherChanged)
                    {
                        tempStorage.Save(otherCounters);
                    }
                }
                catch
                {
                }
            }
        }

        private static object BuildStreamStatusButtonContent(bool isLive)
        {
            // The content is rebuilt on each call: a status dot followed by "Live" or "Offline".
            var brushKey = isLive ? "Brush.State.Success" : "Brush.State.Error";
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            panel.Children.Add(CreateStatusIndicatorEllipse(brushKey, isLive));
            panel.Children.Add(new TextBlock
            {
                Text = isLive ? "Live" : "Offline",
                VerticalAlignment = VerticalAlignment.Center
            });

            return panel;
        }

        private static Ellipse CreateStatusIndicatorEllipse(string resourceKey, bool fallbackLive)
        {
            var ellipse = new Ellipse
            {
                Width = 10,
                Height = 10,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // If the theme defines the key, the dot uses a resource reference so it follows theme
            // changes; otherwise it gets a fixed green or red brush.
            if (System.Windows.Application.Current?.TryFindResource(resourceKey) != null)
            {
                ellipse.SetResourceReference(Shape.FillProperty, resourceKey);
            }
            else
            {
                ellipse.Fill = fallbackLive
                    ? System.Windows.Media.Brushes.ForestGreen
                    : System.Windows.Media.Brushes.Firebrick;
            }

            return ellipse;
        }

        /// <summary>
        /// The label always reads "Twitch", and the message appears only in tooltips. isConnected
        /// defaults to false, so calls such as "Disconnecting..." or "Session refresh failed" show
        /// the indicator as disconnected.
        /// </summary>
        private void SetStatus(string message, bool isConnected = false)
        {
            if (StatusTextBlock != null)
            {
                StatusTextBlock.Text = "Twitch";
                StatusTextBlock.ToolTip = message;
            }

            if (StatusIndicator != null)
            {
                SetStatusIndicatorFill(StatusIndicator, isConnected);
                StatusIndicator.ToolTip = message;
            }
        }

        /// <summary>
        /// Stores the state in _isObsConnected, recolors the indicator, and updates the settings
        /// view only when it is the content on screen.
        /// </summary>
        private void UpdateObsStatus(bool isConnected)
        {
            _isObsConnected = isConnected;

            if (ObsStatusIndicator != null)
            {
                SetStatusIndicatorFill(ObsStatusIndicator, isConnected);
            }

            if (ControlCenterContentHost?.Content is SettingsView settingsView)
            {
                settingsView.UpdateObsState(isConnected);
            }
        }

        /// <summary>
        /// _isTwitchConnected, set here, is what RefreshBotTokenAsync checks before rebuilding
        /// chat. The bot state shown falls back to the channel login when no bot login is set.
        /// </summary>
        private void UpdateConnectionMenu(bool isConnected)
        {
            _isTwitchConnected = isConnected;

            if (ControlCenterContentHost?.Content is SettingsView settingsView)
            {
                settingsView.UpdateTwitchState(isConnected, _channelLogin);
                settingsView.UpdateBotState(_botAuthResult != null, _botLogin ?? _channelLogin);
            }
        }

        /// <summary>
        /// Refreshes only the bot line of a visible settings view, using the same channel-login
        /// fallback.
        /// </summary>
        private void UpdateBotViewState()
        {
            if (ControlCenterContentHost?.Content is SettingsView settingsView)
            {
                settingsView.UpdateBotState(_botAuthResult != null, _botLogin ?? _channelLogin);
            }
        }
    }
}
