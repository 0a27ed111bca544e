/*
 * Runs the main window's startup, profile switching, Twitch and bot account connections, the IRC
 * chat session, and the chat overlay option controls. On load, a license check gates everything
 * else; after it, sessions, OBS, the program scheduler, plugins and the update check start in
 * sequence. Every profile change follows one chain: choose the profile, point each storage at its
 * id, reload the profile's data, save the configuration, rebind the combo box, then reshow the
 * current view. Connecting, disconnecting or validating an account ends by rebuilding the chat
 * client through InitializeChatAsync. That client's messages go to the event bus, and
 * ChatClient_MessageReceived updates the UI before starting the per-message handlers. Much of this
 * shares state: _activeProfile, _profiles, _authResult, _botAuthResult, _botLogin, _channelLogin,
 * and the guard flags for profile events, connect attempts and overlay control updates.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using TwitchBotApp.Models;
using TwitchBotApp.Services;
using TwitchBotApp.Windows;

namespace TwitchBotApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each startup step is awaited before the next one begins. Only plugin loading is wrapped
        /// in a try/catch, so a failure in any other awaited step ends the handler without running
        /// the steps after it.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // When the license check returns false, the window closes and no session, OBS, plugin
            // or update step runs.
            if (!await EnsureLicenseAsync())
            {
                Close();
                return;
            }

            await TryRestoreBotSessionAsync();
            await TryRestorePreviousSessionAsync();
            await InitializeObsAsync();
            InitializePlusProgramScheduler();
            // The returned task is discarded, so Loaded carries on without waiting for this call
            // and without seeing its errors.
            _ = EnsurePlusProgramAutoRunScheduledAsync();

            try
            {
                // Discover runs before RestoreEnabledAsync. If either one throws, the catch below
                // shows a warning and startup still reaches the update check.
                _pluginManager.Discover();
                await _pluginManager.RestoreEnabledAsync();
            }
            catch (Exception pluginEx)
            {
                System.Windows.MessageBox.Show("Unable to load plugins.\n\n" + pluginEx.Message, "Plugins", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            await CheckForUpdatesAsync(false);
        }

        /// <summary>
        /// Both properties pass the plugin manager's read-only observable collections straight
        /// through, so bindings see items the manager adds or removes.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyObservableCollection<TwitchBotApp.Services.PluginNavItem> PluginNavigationItems => _pluginManager.NavigationItems;
        public System.Collections.ObjectModel.ReadOnlyObservableCollection<TwitchBotApp.Services.PluginNavItem> AutomationPluginNavigationItems => _pluginManager.AutomationNavigationItems;

        /// <summary>
        /// Works on clones of the stored profiles, so later edits to _profiles don't change the
        /// loaded config object. The active profile is matched on Id without regard to case: an
        /// ActiveProfileId of "Stream" selects a profile with Id "stream". When the id is null or
        /// matches nothing, the first profile is used. An empty store gets a single "default"
        /// profile. Of the profile paths shown here, only this one calls MigrateLegacyData.
        /// </summary>
        private void InitializeProfiles()
        {
            var config = _profileStorage.Load();
            _profiles = config.Profiles.Select(p => p.Clone()).ToList();
            if (_profiles.Count == 0)
            {
                _profiles.Add(new UserProfile { Id = "default", Name = "Default" });
            }

            var active = _profiles.FirstOrDefault(p => string.Equals(p.Id, config.ActiveProfileId, StringComparison.OrdinalIgnoreCase)) ?? _profiles[0];
            _activeProfile = active;
            _profileStorage.EnsureProfileData(_activeProfile);
            _profileStorage.MigrateLegacyData(_activeProfile);
            ApplyProfileToStorages(_activeProfile.Id);
            RefreshProfileControls();
        }

        /// <summary>
        /// Sends the same profile id to all twelve profile-scoped storages. This has to happen
        /// before LoadProfileScopedData, or each Load reads the previous profile's data.
        /// </summary>
        private void ApplyProfileToStorages(string profileId)
        {
            _commandStorageService.UseProfile(profileId);
            _obsActionStorage.UseProfile(profileId);
            _browserSourceStorage.UseProfile(profileId);
            _rewardActionStorage.UseProfile(profileId);
            _soundStorageService.UseProfile(profileId);
            _videoStorageService.UseProfile(profileId);
            _videoSettingsStorage.UseProfile(profileId);
            _twitchFeaturesStorage.UseProfile(profileId);
            _plusProgramSnapshotStorage.UseProfile(profileId);
            _wordListStorage.UseProfile(profileId);
            _counterStorage.UseProfile(profileId);
            _roleStorage.UseProfile(profileId);
        }

        /// <summary>
        /// The order matters. Each Refresh*Lookup runs right after its list is loaded.
        /// RefreshCommandRoleNames comes after roles load. CleanupMissingVideoReferences needs both
        /// the videos and the video settings. ApplyShoutoutQueueSettings reads the
        /// _twitchFeaturesSettings loaded just before it.
        /// </summary>
        private void LoadProfileScopedData()
        {
            _commands = _commandStorageService.Load();
            ReconcileTimedCommandSchedule(resetExisting: true);
            _obsActions = _obsActionStorage.Load();
            _browserSources = _browserSourceStorage.Load();
            _rewardActions = _rewardActionStorage.Load();
            _sounds = _soundStorageService.Load();
            _videos = _videoStorageService.Load();
            _videoSettings = _videoSettingsStorage.Load();
            CleanupMissingVideoReferences();
            _twitchFeaturesSettings = _twitchFeaturesStorage.Load();
            ApplyShoutoutQueueSettings(clearRuntimeQueue: true);
            _wordLists = _wordListStorage.Load();
            RefreshWordListLookup();
            _counters = _counterStorage.Load();
            RefreshCounterLookup();
            _roles = _roleStorage.Load();
            RefreshRoleLookup();
            RefreshCommandRoleNames();
            RefreshQuickBoardMenu();
            UpdateQuickBoardItems();

            ResetFirstTimeChatTracking();
        }

        /// <summary>
        /// Passes the queue a clone of the stored settings, or fresh defaults when ShoutoutQueue is
        /// null, so later edits to the queue state don't write back into _twitchFeaturesSettings.
        /// With clearRuntimeQueue, the pending entries, the next-available time and the last
        /// shoutout are discarded. In every case IsProcessing is reset, and Status is chosen from
        /// Enabled after the new settings are applied.
        /// </summary>
        private void ApplyShoutoutQueueSettings(bool clearRuntimeQueue)
        {
            _shoutoutQueueState.ApplySettings(_twitchFeaturesSettings.ShoutoutQueue?.Clone() ?? new ShoutoutQueueSettings());
            if (clearRuntimeQueue)
            {
                _shoutoutQueueState.Clear();
                _shoutoutQueueState.NextAvailableAtUtc = null;
                _shoutoutQueueState.LastShoutoutLogin = null;
                _shoutoutQueueState.LastShoutoutDisplayName = null;
            }

            _shoutoutQueueState.IsProcessing = false;
            _shoutoutQueueState.Status = _shoutoutQueueState.Enabled ? "Idle" : "Disabled";
        }

        /// <summary>
        /// Returns quietly when the combo box doesn't exist yet. Setting ItemsSource to null and
        /// then to _profiles forces a rebind, so renamed or replaced profiles show even though the
        /// list instance is unchanged. _suppressProfileEvents stays true while the items and
        /// selection are written, so ProfileComboBox_SelectionChanged doesn't start a switch from
        /// this refresh.
        /// </summary>
        private void RefreshProfileControls()
        {
            if (ProfileComboBox == null) return;
            _suppressProfileEvents = true;
            ProfileComboBox.ItemsSource = null;
            ProfileComboBox.ItemsSource = _profiles;
            ProfileComboBox.SelectedItem = _activeProfile;
            _suppressProfileEvents = false;
        }

        /// <summary>
        /// Saves clones of every profile together with the active profile's id.
        /// </summary>
        private void SaveProfileConfiguration()
        {
            var config = new ProfileConfiguration
            {
                ActiveProfileId = _activeProfile.Id,
                Profiles = _profiles.Select(p => p.Clone()).ToList()
            };

            _profileStorage.Save(config);
        }

        /// <summary>
        /// Clears the set under a lock on the set itself, which keeps this consistent with any
        /// other code that locks the same object.
        /// </summary>
        private void ResetFirstTimeChatTracking()
        {
            lock (_firstTimeChatUsers)
            {
                _firstTimeChatUsers.Clear();
            }
        }

        /// <summary>
        /// The window's native handle first exists at this point, so the message hook and hotkey
        /// registration are set up here. If FromVisual returns null the cast yields null, and both
        /// steps are skipped.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            _hwndSource = (HwndSource)PresentationSource.FromVisual(this);
            if (_hwndSource != null)
            {
                _hwndSource.AddHook(WndProc);
                UpdateHotkeyRegistrations();
            }
        }

        /// <summary>
        /// Four early exits run in order: connect is disabled, an attempt is already running, or
        /// there is no auth service. _twitchConnectInProgress drops repeated clicks while a connect
        /// or disconnect is being awaited, and the finally clears it even if that call throws. Any
        /// pending auth flow is cancelled first. A non-null _authResult means connected, so the
        /// toggle disconnects; otherwise it connects.
        /// </summary>
        private async Task ToggleTwitchConnectionAsync()
        {
            if (!_twitchConnectEnabled)
            {
                System.Windows.MessageBox.Show("Twitch authentication is unavailable. Check your settings.json and restart the app.", "DalbeRio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_twitchConnectInProgress)
            {
                return;
            }

            if (_authService == null)
            {
                System.Windows.MessageBox.Show("Twitch authentication is currently unavailable. Please restart the app.", "DalbeRio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _twitchConnectInProgress = true;

            try
            {
                CancelTwitchAuthFlow();
                if (_authResult != null)
                {
                    await DisconnectFromTwitchAsync();
                }
                else
                {
                    await ConnectToTwitchAsync();
                }
            }
            finally
            {
                _twitchConnectInProgress = false;
            }
        }

        /// <summary>
        /// Follows the same pattern as the Twitch toggle, using the bot's own service, flag and
        /// _botAuthResult. There is no check for connect being disabled here.
        /// </summary>
        private async Task ToggleBotConnectionAsync()
        {
            if (_botAuthService == null)
            {
                System.Windows.MessageBox.Show("Bot authentication is currently unavailable. Please restart the app.", "DalbeRio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_botConnectInProgress)
            {
                return;
            }

            _botConnectInProgress = true;

            try
            {
                CancelBotAuthFlow();
                if (_botAuthResult != null)
                {
                    await DisconnectBotAsync();
                }
                else
                {
                    await ConnectBotAsync();
                }
            }
            finally
            {
                _botConnectInProgress = false;
            }
        }

        /// <summary>
        /// Ignores selection changes made during RefreshProfileControls, and re-selection of the
        /// profile that is already active (ids compared without regard to case).
        /// </summary>
        private void ProfileComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressProfileEvents) return;
            if (ProfileComboBox?.SelectedItem is UserProfile profile && !string.Equals(profile.Id, _activeProfile.Id, StringComparison.OrdinalIgnoreCase))
            {
                SwitchProfile(profile);
            }
        }

        /// <summary>
        /// The dialog receives clones, so cancelling it leaves _profiles untouched. After OK, the
        /// dialog's chosen id is used, or the current one if it chose none. If that id no longer
        /// exists, for example because the active profile was deleted, the first profile becomes
        /// active. The steps after that follow the same order as SwitchProfile, with no try/catch.
        /// </summary>
        private void ManageProfilesButton_Click(object sender, RoutedEventArgs e)
        {
            var manager = new TwitchBotApp.Windows.ProfilesWindow(_profiles.Select(p => p.Clone()), _activeProfile.Id)
            {
                Owner = this
            };

            if (manager.ShowDialog() == true)
            {
                _profiles = manager.UpdatedProfiles.Select(p => p.Clone()).ToList();
                if (_profiles.Count == 0)
                {
                    _profiles.Add(new UserProfile { Id = "default", Name = "Default" });
                }

                var requestedId = manager.SelectedProfileId ?? _activeProfile.Id;
                var nextProfile = _profiles.FirstOrDefault(p => string.Equals(p.Id, requestedId, StringComparison.OrdinalIgnoreCase)) ?? _profiles.First();
                _activeProfile = nextProfile;
                _profileStorage.EnsureProfileData(_activeProfile);
                ApplyProfileToStorages(_activeProfile.Id);
                LoadProfileScopedData();
                SaveProfileConfiguration();
                RefreshProfileControls();
                ReloadActiveControlCenterView();
            }
        }

        /// <summary>
        /// _activeProfile is assigned before the storage steps run. On failure, the catch shows the
        /// error and rebinds the combo box to whatever _activeProfile holds at that point.
        /// </summary>
        private void SwitchProfile(UserProfile profile)
        {
            try
            {
                _activeProfile = profile;
                _profileStorage.EnsureProfileData(profile);
                ApplyProfileToStorages(profile.Id);
                LoadProfileScopedData();
                SaveProfileConfiguration();
                RefreshProfileControls();
                ReloadActiveControlCenterView();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to switch profile.\n\n" + ex.Message, "Profiles", MessageBoxButton.OK, MessageBoxImage.Error);
                RefreshProfileControls();
            }
        }

        /// <summary>
        /// Re-shows the view of whatever type the content host currently displays, so that view is
        /// rebuilt from the newly loaded profile data. Plugin pages are reloaded in place. Content
        /// that matches no case is left alone, and an empty host does nothing.
        /// </summary>
        private void ReloadActiveControlCenterView()
        {
            if (ControlCenterContentHost?.Content == null)
            {
                return;
            }

            var current = ControlCenterContentHost.Content;
            switch (current)
            {
                case CommandsWindow:
                    ShowCommandsView();
                    break;
                case ChannelRewardsWindow:
                    ShowChannelRedeemsView();
                    break;
                case SoundsWindow:
                    ShowSoundsView();
                    break;
                case TwitchBotApp.Windows.VideosWindow:
                    ShowVideosView();
                    break;
                case TwitchBotApp.Windows.PlusProgramWindow:
                    ShowPlusProgramView();
                    break;
                case TwitchBotApp.Windows.FirstTimeChatWindow:
                    ShowFirstTimeChatView();
                    break;
                case TwitchBotApp.Windows.AlertsWindow:
                    ShowAlertsView();
                    break;
                case TwitchBotApp.Windows.SmartShoutoutWindow:
                    ShowSmartShoutoutsView();
                    break;
                case TwitchBotApp.Windows.ShoutoutQueueWindow:
                    ShowShoutoutQueueView();
                    break;
                case TwitchBotApp.Windows.GiveawayWindow:
                    ShowGiveawayViewAsync();
                    break;
                case VariablesWindow:
                    ShowVariablesView();
                    break;
                case WordListsWindow:
                    ShowWordListsView();
                    break;
                case CountersWindow:
                    ShowCountersView();
                    break;
                case RolesWindow:
                    ShowRolesView();
                    break;
                case TwitchBotApp.Windows.LinkModerationWindow:
                    ShowLinkModerationView();
                    break;
                case TwitchBotApp.Windows.BannedWordsWindow:
                    ShowBannedWordsView();
                    break;
                case ObsActionWindow:
                    ShowObsActionsView();
                    break;
                case BrowserSourcesWindow:
                    ShowBrowserSourcesViewAsync();
                    break;
                case TwitchBotApp.Windows.PickACardWindow:
                    ShowPickACardViewAsync();
                    break;
                case TwitchBotApp.Windows.SettingsView:
                    ShowSettingsView();
                    break;
                case TwitchBotApp.Windows.UpdatesWindow:
                    ShowUpdatesView();
                    break;
                case TwitchBotApp.Windows.PluginsWindow:
                    ShowPluginsView();
                    break;
                case TwitchBotApp.Windows.PluginStoreWindow:
                    ShowPluginStoreView();
                    break;
                case TwitchBotApp.Windows.PluginPageHost pluginPage:
                    ReloadPluginPage(pluginPage);
                    break;
            }
        }

        /// <summary>
        /// The refresh timer is stopped first so it can't fire during the login. A null service
        /// throws inside the try and so reaches the same error message as a failed login. The token
        /// from BeginTwitchAuthFlow is what CancelTwitchAuthFlow can cancel. The result is stored
        /// and saved before chat starts. If InitializeChatAsync then throws, the status reads
        /// "Connection failed", but _authResult stays set, the finally shows the menu as connected,
        /// and no token refresh is scheduled.
        /// </summary>
        private async Task ConnectToTwitchAsync()
        {
            StopTokenRefreshTimer();
            SetStatus("Waiting for Twitch login...");

            try
            {
                var service = _authService ?? throw new InvalidOperationException("Twitch authentication is unavailable.");
                var token = BeginTwitchAuthFlow();
                var authResult = await service.ConnectAsync(true, token);

                _authResult = authResult;
                SetStatus("Connected", true);
                UpdateConnectionMenu(true);
                _authStateStorage.Save(_authResult);

                await InitializeChatAsync(clearHistory: true);
                ScheduleTokenRefresh();
            }
            catch (Exception ex)
            {
                SetStatus("Connection failed");
                System.Windows.MessageBox.Show("Could not connect to Twitch.\n\n" + ex.Message, "DalbeRio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                UpdateConnectionMenu(_authResult != null);
            }
        }

        /// <summary>
        /// Validating the token gives the bot's login and its lifetime. ExpiresAt is computed from
        /// Expires_In, so a value of 14400 expires four hours from now. Chat is rebuilt, keeping
        /// its history, only when the broadcaster is already connected. Any failure clears the bot
        /// result, the login, the saved state and the refresh timer. The finally resets the status
        /// line in both outcomes.
        /// </summary>
        private async Task ConnectBotAsync()
        {
            StopBotTokenRefreshTimer();
            SetStatus("Waiting for bot login...");

            try
            {
                var service = _botAuthService ?? throw new InvalidOperationException("Bot authentication is unavailable.");
                var token = BeginBotAuthFlow();
                var authResult = await service.ConnectAsync(true, token);
                var tokenInfo = await ValidateTokenAsync(authResult.AccessToken);

                _botLogin = tokenInfo.Login;
                _botAuthResult = new TwitchAuthResult
                {
                    AccessToken = authResult.AccessToken,
                    RefreshToken = authResult.RefreshToken,
                    ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(tokenInfo.Expires_In),
                    Scopes = authResult.Scopes
                };

                _botAuthStateStorage.Save(_botAuthResult);
                ScheduleBotTokenRefresh();
                UpdateBotViewState();

                if (_isTwitchConnected)
                {
                    await InitializeChatAsync(clearHistory: false);
                }

                System.Windows.MessageBox.Show($"Bot connected as {_botLogin}. Make sure this account is a moderator for full permissions.", "Bot Connection", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _botAuthResult = null;
                _botLogin = null;
                _botAuthStateStorage.Clear();
                StopBotTokenRefreshTimer();
                UpdateBotViewState();
                System.Windows.MessageBox.Show("Could not connect the bot account.\n\n" + ex.Message, "Bot Connection", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetStatus(_isTwitchConnected ? "Connected" : "Ready to connect", _isTwitchConnected);
            }
        }

        /// <summary>
        /// _botLogin falls back to the channel login. The chat rebuild that follows then signs in
        /// with the broadcaster token under that login, keeping the existing messages.
        /// </summary>
        private async Task DisconnectBotAsync()
        {
            CancelBotAuthFlow();
            StopBotTokenRefreshTimer();

            _botAuthResult = null;
            _botLogin = _channelLogin;
            _botAuthStateStorage.Clear();
            UpdateBotViewState();

            if (_isTwitchConnected)
            {
                await InitializeChatAsync(clearHistory: false);
            }
        }

        /// <summary>
        /// Does nothing without a broadcaster auth result. When the login, channel or channel id is
        /// missing, the token is validated to fill all three. Moderation is then configured with
        /// that user id for both id arguments, and _authResult is rebuilt with an expiry based on
        /// the new validation.
        /// </summary>
        private async Task InitializeChatAsync(bool clearHistory)
        {
            if (_authResult == null)
            {
                return;
            }

            ResetFirstTimeChatTracking();

            var broadcasterLogin = _userLogin;
            if (string.IsNullOrWhiteSpace(broadcasterLogin) || string.IsNullOrWhiteSpace(_channelLogin) || string.IsNullOrWhiteSpace(_channelId))
            {
                var info = await ValidateTokenAsync(_authResult.AccessToken);
                broadcasterLogin = info.Login;
                _userLogin = broadcasterLogin;
                _channelLogin = info.Login;
                _channelId = info.User_Id;

                _moderationService.Configure(_settings.ClientId, _authResult.AccessToken, _channelId, info.User_Id);

                _authResult = new TwitchAuthResult
                {
                    AccessToken = _authResult.AccessToken,
                    RefreshToken = _authResult.RefreshToken,
                    ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(info.Expires_In),
                    Scopes = _authResult.Scopes
                };

                _authStateStorage.Save(_authResult);
            }
            else if (!string.IsNullOrWhiteSpace(_channelId))
            {
                // Also after a token refresh, so moderation uses the current token.
                _moderationService.Configure(_settings.ClientId, _authResult.AccessToken, _channelId, _channelId);
            }

            // A bot token with no known login is validated here. If validation fails, all bot
            // state is dropped without a message, and the code below falls back to the
            // broadcaster's token and login.
            if (_botAuthResult != null && string.IsNullOrWhiteSpace(_botLogin))
            {
                try
                {
                    var botInfo = await ValidateTokenAsync(_botAuthResult.AccessToken);
                    _botLogin = botInfo.Login;
                    _botAuthResult = new TwitchAuthResult
                    {
                        AccessToken = _botAuthResult.AccessToken,
                        RefreshToken = _botAuthResult.RefreshToken,
                        ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(botInfo.Expires_In),
                        Scopes = _botAuthResult.Scopes
                    };
                    _botAuthStateStorage.Save(_botAuthResult);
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

            // The old client is disposed before the new one is created, so two connections never
            // run at once.
            await DisposeChatClientAsync();

            if (clearHistory)
            {
                _chatMessages.Clear();
                ResetParticipants();
            }

            // Both the token and the login come from the bot when one is connected, otherwise from
            // the broadcaster. The channel joined is the broadcaster's. For example, with bot
            // "helperbot" and channel "streamer", the client signs in as helperbot with the bot
            // token and joins #streamer.
            var authAccessToken = _botAuthResult?.AccessToken ?? _authResult.AccessToken;
            var chatLogin = _botAuthResult != null
                ? _botLogin
                : _channelLogin ?? broadcasterLogin;
            var channelToJoin = _channelLogin ?? broadcasterLogin ?? chatLogin;

            if (string.IsNullOrWhiteSpace(chatLogin) || string.IsNullOrWhiteSpace(channelToJoin))
            {
                throw new InvalidOperationException("Unable to determine chat credentials.");
            }

            var chatClient = new TwitchIrcClient();
            chatClient.MessageReceived += OnIrcMessageReceived;
            chatClient.SystemMessage += ChatClient_SystemMessage;
            chatClient.RaidDetected += ChatClient_RaidDetected;
            chatClient.UserJoined += ChatClient_UserJoined;
            chatClient.UserLeft += ChatClient_UserLeft;
            chatClient.UserListReceived += ChatClient_UserListReceived;

            // _chatClient is assigned only after connecting and joining succeed, so a failure here
            // leaves it on whatever DisposeChatClientAsync set.
            await chatClient.ConnectAsync(chatLogin, authAccessToken);
            await chatClient.JoinChannelAsync(channelToJoin);
            _chatClient = chatClient;

            // When no bot is connected this sets _botLogin to the broadcaster's login, because
            // that is the login chat signed in with.
            _botLogin = chatLogin;
            _chatMessages.Add(new TwitchChatMessage
            {
                DisplayName = "DalbeRio",
                Message = clearHistory ? $"Joined #{channelToJoin} chat as {chatLogin}." : "Session refreshed with a new Twitch token.",
                NameColor = BotNameColor
            });

            UpdateBotViewState();
            UpdateChatInputState();
            _ = UpdateChannelPointsIconAsync();
            ScheduleShoutoutQueueProcessing();

            // Scope warnings, EventSub setup and the first chatter refresh are awaited in order.
            // The periodic chatter timer starts only after that first refresh.
            await WarnMissingScopesAsync();

            await InitializeEventSubAsync();

            await RefreshChattersAsync();
            _chattersRefreshTimer.Start();

            _ = RefreshStreamStatusAsync();
        }

        /// <summary>
        /// Dispatcher.Invoke runs the UI updates synchronously, so the message is already in the
        /// list and giveaway entries before any handler starts. The eight handlers are started
        /// without being awaited and run side by side.
        /// </summary>
        private void ChatClient_MessageReceived(object sender, TwitchChatMessage e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateUserColor(e.DisplayName, e.NameColor);
                TrackParticipant(e);
                _chatMessages.Add(e);
                ChatListBox.ScrollIntoView(e);
                TryAddGiveawayEntry(e);
            });

            _ = HandleCommandAsync(e);
            _ = _pluginManager.HandleChatMessageAsync(e);
            _ = HandleSmartShoutoutMessageAsync(e);
            _ = HandleShoutoutQueueMessageAsync(e);
            _ = HandlePickACardMessageAsync(e);
            _ = HandleBannedWordsAsync(e);
            _ = HandleLinkModerationAsync(e);
            _ = HandleFirstTimeChatAsync(e);
        }

        /// <summary>
        /// A message that TryConsumeOutgoingEcho claims is dropped. Every other message is
        /// published to the event bus.
        /// </summary>
        private void OnIrcMessageReceived(object? sender, TwitchChatMessage e)
        {
            if (TryConsumeOutgoingEcho(e))
            {
                return;
            }

            _twitchEventBus.PublishChatMessage(e);
        }

        private async void ChatSendButton_Click(object sender, RoutedEventArgs e)
        {
            await SendChatInputAsync();
        }

        /// <summary>
        /// Marking Enter as handled stops the key from being routed on after the send starts. Every
        /// other key passes through untouched.
        /// </summary>
        private async void ChatInputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            await SendChatInputAsync();
        }

        /// <summary>
        /// Only one popout exists at a time; a second click brings the existing one forward. The
        /// popout receives the same _chatMessages collection, so both windows show the same
        /// messages.
        /// </summary>
        private void ChatPopoutButton_Click(object sender, RoutedEventArgs e)
        {
            if (_chatPopoutWindow != null)
            {
                _chatPopoutWindow.Activate();
                return;
            }

            _chatPopoutWindow = new ChatPopoutWindow(_chatMessages, SendChatInputAsync, ShowChannelPointsMenuAsync)
            {
                Owner = this
            };

            _chatPopoutWindow.Closed += (_, _) => RestoreChatFromPopout();
            UpdateChatPopoutState(true);
            _chatPopoutWindow.Show();
            _ = UpdateChannelPointsIconAsync();
        }

        /// <summary>
        /// Controls are synced from the saved settings before the popup opens, so they show the
        /// current values.
        /// </summary>
        private void ChatOverlayButton_Click(object sender, RoutedEventArgs e)
        {
            SyncChatOverlayControlsFromSettings();
            ChatOverlayOptionsPopup.IsOpen = !ChatOverlayOptionsPopup.IsOpen;
        }

        /// <summary>
        /// Control values are applied before the window is ensured, so a newly created overlay
        /// starts from them. The controls are then re-synced from the settings that resulted.
        /// </summary>
        private void OpenOrFocusChatOverlayButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyChatOverlaySettingsFromControls();
            EnsureChatOverlayWindow();
            _chatOverlayWindow?.EnsureInteractive();
            SyncChatOverlayControlsFromSettings();
            ChatOverlayOptionsPopup.IsOpen = false;
        }

        private void CloseChatOverlayButton_Click(object sender, RoutedEventArgs e)
        {
            _chatOverlayWindow?.Close();
            ChatOverlayOptionsPopup.IsOpen = false;
        }

        /// <summary>
        /// Restores fixed defaults: 520 by 720, font size 18, backdrop opacity 0.68, topmost on and
        /// click-through off. Left and Top are cleared to NaN instead of a coordinate. The defaults
        /// are saved, then pushed to both the controls and any open overlay.
        /// </summary>
        private void ResetChatOverlayLayoutButton_Click(object sender, RoutedEventArgs e)
        {
            _chatOverlaySettings.Width = 520;
            _chatOverlaySettings.Height = 720;
            _chatOverlaySettings.Left = double.NaN;
            _chatOverlaySettings.Top = double.NaN;
            _chatOverlaySettings.IsTopmost = true;
            _chatOverlaySettings.IsClickThrough = false;
            _chatOverlaySettings.FontSize = 18;
            _chatOverlaySettings.MessageBackdropOpacity = 0.68;
            SaveChatOverlaySettings();
            SyncChatOverlayControlsFromSettings();
            _chatOverlayWindow?.RefreshFromSettings();
        }

        /// <summary>
        /// Checkbox changes and slider moves both go through ApplyChatOverlaySettingsFromControls.
        /// </summary>
        private void ChatOverlaySettingsControl_Changed(object sender, RoutedEventArgs e)
        {
            ApplyChatOverlaySettingsFromControls();
        }

        private void ChatOverlaySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ApplyChatOverlaySettingsFromControls();
        }

        /// <summary>
        /// _updatingChatOverlayControls is true for the whole time the controls are being written.
        /// The finally resets it even if a write throws. Each slider value is clamped into that
        /// slider's range, but the setting itself isn't changed: with a Maximum of 1000, a saved
        /// width of 1400 shows as 1000.
        /// </summary>
        private void SyncChatOverlayControlsFromSettings()
        {
            _updatingChatOverlayControls = true;
            try
            {
                if (ChatOverlayTopmostCheckBox != null)
                {
                    ChatOverlayTopmostCheckBox.IsChecked = _chatOverlaySettings.IsTopmost;
                }

                if (ChatOverlayClickThroughCheckBox != null)
                {
                    ChatOverlayClickThroughCheckBox.IsChecked = _chatOverlaySettings.IsClickThrough;
                }

                if (ChatOverlayWidthSlider != null)
                {
                    ChatOverlayWidthSlider.Value = Math.Clamp(_chatOverlaySettings.Width, ChatOverlayWidthSlider.Minimum, ChatOverlayWidthSlider.Maximum);
                }

                if (ChatOverlayHeightSlider != null)
                {
                    ChatOverlayHeightSlider.Value = Math.Clamp(_chatOverlaySettings.Height, ChatOverlayHeightSlider.Minimum, ChatOverlayHeightSlider.Maximum);
                }

                if (ChatOverlayFontSizeSlider != null)
                {
                    ChatOverlayFontSizeSlider.Value = Math.Clamp(_chatOverlaySettings.FontSize, ChatOverlayFontSizeSlider.Minimum, ChatOverlayFontSizeSlider.Maximum);
                }

                if (ChatOverlayBackdropOpacitySlider != null)
                {
                    ChatOverlayBackdropOpacitySlider.Value = Math.Clamp(_chatOverlaySettings.MessageBackdropOpacity, ChatOverlayBackdropOpacitySlider.Minimum, ChatOverlayBackdropOpacitySlider.Maximum);
                }
            }
            finally
            {
                _updatingChatOverlayControls = false;
            }
        }
    }
}
