/*
 * Connects the main window's navigation buttons to their views, persists each editable collection,
 * and keeps in-memory lookups in line with those collections. Each Save method reports storage
 * failures in a message box, so callers keep running with the data still in memory. The
 * Refresh*Lookup methods rebuild whole dictionaries and swap them in, and RefreshCommandRoleNames
 * reads the role names that RefreshRoleLookup produces. The Plus Program part checks the granted
 * Twitch scopes, stores one subscription snapshot per UTC day, sums points over a 90-day window
 * and serialises refreshes behind a semaphore. Scope checks also decide whether to prompt for a
 * reconnect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TwitchBotApp.Models;
using TwitchBotApp.Services;
using TwitchBotApp.Utilities;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Shape = System.Windows.Shapes.Shape;
using Timer = System.Timers.Timer;
using TwitchBotApp.Windows;

namespace TwitchBotApp;

// Responsible for: Main UI surface (nav + Home view) and cross-cutting coordination.
public partial class MainWindow : Window
{
    private static void SetStatusIndicatorFill(Shape indicator, bool isConnected)
    {
        // A theme brush found in the application resources is attached as a resource reference, so
        // the fill follows later theme swaps. Otherwise a fixed green or red brush is used.
        var resourceKey = isConnected ? "Brush.State.Success" : "Brush.State.Error";
        if (Application.Current?.TryFindResource(resourceKey) is not null)
        {
            indicator.SetResourceReference(Shape.FillProperty, resourceKey);
            return;
        }

        indicator.Fill = isConnected ? Brushes.ForestGreen : Brushes.Firebrick;
    }

    private async void ConnectionNavButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshStreamStatusAsync(showDetails: true);
    }

    private void QuickBoardNavButton_Click(object sender, RoutedEventArgs e)
    {
        QuickBoardItemsControl?.BringIntoView();
    }

    private async void AnalyticsNavButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_channelLogin))
        {
            MessageBox.Show(
                "Connect to Twitch first to view analytics.",
                "Analytics",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The button stays disabled while the requests run, so repeated clicks can't start
        // overlapping loads. The finally block turns it back on whatever the outcome.
        if (AnalyticsNavButton is not null)
        {
            AnalyticsNavButton.IsEnabled = false;
        }

        try
        {
            var summary = await _twitchTrackerService.GetChannelSummaryAsync(_channelLogin);
            AnalyticsAggregatorResponse? aggregatorResponse = null;
            string? aggregatorError = null;
            // The aggregator call has its own catch, so its failure is passed to the view as text
            // and the summary still shows. Only a failure of the summary request or of building
            // the view reaches the outer warning.
            var aggregatorWasRequested = _analyticsAggregatorService.IsEnabled;
            if (aggregatorWasRequested)
            {
                try
                {
                    aggregatorResponse = await _analyticsAggregatorService.GetAnalyticsAsync(_channelLogin, summary);
                }
                catch (Exception aggregatorEx)
                {
                    aggregatorError = aggregatorEx.Message;
                }
            }

            var analyticsView = new Windows.AnalyticsView(_channelLogin, aggregatorResponse, summary, aggregatorWasRequested, aggregatorError);
            analyticsView.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(analyticsView);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Unable to load analytics.\n\n{ex.Message}",
                "Analytics",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            if (AnalyticsNavButton is not null)
            {
                AnalyticsNavButton.IsEnabled = true;
            }
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSettingsView();
    }

    private void QuickBoardCustomizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (QuickBoardMenu is null)
        {
            return;
        }

        // The menu is placed against the clicked button. It stays shut while RefreshQuickBoardMenu
        // has disabled it because there are no commands.
        if (sender is not Button button || !QuickBoardMenu.IsEnabled)
        {
            return;
        }

        QuickBoardMenu.PlacementTarget = button;
        QuickBoardMenu.IsOpen = true;
    }

    private void RefreshQuickBoardMenu()
    {
        if (QuickBoardMenu is null)
        {
            return;
        }

        // The menu is rebuilt from scratch on each call, so handlers are only attached to fresh
        // items. Each item keeps its command in Tag for QuickBoardMenuItem_Click.
        QuickBoardMenu.Items.Clear();

        if (_commands.Count == 0)
        {
            QuickBoardMenu.IsEnabled = false;
            return;
        }

        QuickBoardMenu.IsEnabled = true;

        foreach (var command in _commands)
        {
            var menuItem = new MenuItem
            {
                Header = command.Trigger,
                IsCheckable = true,
                IsChecked = command.AddToQuickBoard,
                Tag = command
            };

            menuItem.Click += QuickBoardMenuItem_Click;
            QuickBoardMenu.Items.Add(menuItem);
        }
    }

    private void QuickBoardMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not CustomCommand command)
        {
            return;
        }

        // For a checkable MenuItem, WPF toggles IsChecked before raising Click, so this reads the
        // new state. The change is saved, then the board is rebuilt.
        command.AddToQuickBoard = menuItem.IsChecked;
        SaveCommands();
        UpdateQuickBoardItems();
    }

    private void UpdateQuickBoardItems()
    {
        // Command entries come first, then OBS actions. Only enabled commands are shown, while OBS
        // actions need just their AddToQuickBoard flag.
        _quickBoardEntries.Clear();

        foreach (var command in _commands.Where(c => c.AddToQuickBoard && c.IsEnabled))
        {
            _quickBoardEntries.Add(new QuickBoardEntry
            {
                DisplayName = command.Trigger,
                EntryType = QuickBoardEntryType.Command,
                Command = command,
                HotkeyNumber = command.HotkeyNumber
            });
        }

        foreach (var action in _obsActions.Where(a => a.AddToQuickBoard))
        {
            _quickBoardEntries.Add(new QuickBoardEntry
            {
                DisplayName = action.Name,
                EntryType = QuickBoardEntryType.ObsAction,
                ObsAction = action,
                HotkeyNumber = action.HotkeyNumber
            });
        }

        var hasItems = _quickBoardEntries.Count > 0;
        QuickBoardItemsControl.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
        QuickBoardEmptyText.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;

        // Hotkey bindings are rebuilt after the entries, because the set of entries and their
        // hotkey numbers may have changed.
        BuildHotkeyBindings();
    }

    private void SaveCommands()
    {
        try
        {
            // A storage exception becomes a message box, and _commands keeps its in-memory
            // changes. The other Save methods below follow the same pattern.
            _commandStorageService.Save(_commands);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to save commands.\n\n{ex.Message}",
                "Commands",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void SaveTwitchFeatures()
    {
        try
        {
            _twitchFeaturesStorage.Save(_twitchFeaturesSettings);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to save Twitch features.\n\n{ex.Message}",
                "Twitch",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void SaveRewardActions()
    {
        try
        {
            _rewardActionStorage.Save(_rewardActions);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to save channel redeem actions.\n\n{ex.Message}",
                "Channel Redeems",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void SaveBrowserSources()
    {
        try
        {
            _browserSourceStorage.Save(_browserSources);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to save browser sources.\n\n{ex.Message}",
                "Browser Sources",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void SaveSounds()
    {
        try
        {
            _soundStorageService.Save(_sounds);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to save sounds.\n\n{ex.Message}",
                "Sounds",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void SaveWordLists()
    {
        try
        {
            _wordListStorage.Save(_wordLists);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to save lists.\n\n{ex.Message}",
                "Lists",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void SaveCounters(bool showErrors = true)
    {
        try
        {
            _counterStorage.Save(_counters);
        }
        catch (Exception ex)
        {
            // With showErrors false, as in TryIncrementCounterForCommand, a failed save is dropped
            // silently.
            if (!showErrors)
            {
                return;
            }

            // The message box must run on the UI thread. A call from another thread is marshalled
            // there with a blocking Invoke.
            if (Dispatcher.CheckAccess())
            {
                MessageBox.Show(
                    $"Failed to save counters.\n\n{ex.Message}",
                    "Counters",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else
            {
                Dispatcher.Invoke(() => MessageBox.Show(
                    $"Failed to save counters.\n\n{ex.Message}",
                    "Counters",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error));
            }
        }
    }

    private void SaveRoles()
    {
        try
        {
            _roleStorage.Save(_roles);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to save roles.\n\n{ex.Message}",
                "Roles",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void RefreshWordListLookup()
    {
        // Keys match case-insensitively. A list whose token normalises to blank, or whose entries
        // are all blank after trimming, is skipped.
        var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var list in _wordLists)
        {
            var token = WordListDefinition.NormalizeToken(list.Token);
            if (string.IsNullOrWhiteSpace(token))
            {
                continue;
            }

            var entries = list.Entries
                .Select(e => e?.Trim())
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e!)
                .ToArray();

            if (entries.Length == 0)
            {
                continue;
            }

            // When two lists share a token, the first one that has entries wins. An earlier list
            // with only blank entries has already been skipped, so it doesn't block a later one.
            if (!map.ContainsKey(token))
            {
                map[token] = entries;
            }
        }

        _wordListLookup = map;
    }

    private void RefreshCounterLookup()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var counter in _counters)
        {
            var token = NormalizeAutomationToken(counter.Token);
            if (string.IsNullOrWhiteSpace(token))
            {
                continue;
            }

            // Unlike the word-list map, a duplicate counter token overwrites the earlier one, so
            // the last counter in _counters wins.
            map[token] = counter.Value;
        }

        _counterLookup = map;
    }

    private void RefreshRoleLookup()
    {
        var map = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var role in _roles)
        {
            if (string.IsNullOrWhiteSpace(role.Id))
            {
                continue;
            }

            // Null Name and Members are filled in on the stored role objects themselves, so later
            // code can use them without null checks.
            role.Name ??= string.Empty;
            role.Members ??= new ObservableCollection<RoleMember>();

            // Roles with a blank Id are left out of both maps. A duplicate Id overwrites the
            // earlier role's name and member set.
            names[role.Id] = role.Name.Trim();

            var members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var member in role.Members)
            {
                var normalized = NormalizeParticipantName(member.Login);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    members.Add(normalized);
                }
            }

            map[role.Id] = members;
        }

        // Both dictionaries are built locally and assigned at the end, so readers see either the
        // old maps or the new ones, never a half-built map.
        _roleMemberLookup = map;
        _roleNameLookup = names;
    }

    private void RefreshCommandRoleNames()
    {
        if (_commands.Count == 0)
        {
            return;
        }

        var changed = false;

        foreach (var command in _commands)
        {
            if (command.AccessLevel != CommandAccessLevel.CustomRole)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(command.RequiredRoleId))
            {
                continue;
            }

            // This depends on _roleNameLookup, so RefreshRoleLookup has to run first. A command
            // whose role id isn't in the lookup, or whose role name is blank, keeps its stored
            // name.
            if (_roleNameLookup.TryGetValue(command.RequiredRoleId, out var name) &&
                !string.IsNullOrWhiteSpace(name) &&
                !string.Equals(command.RequiredRoleName, name, StringComparison.Ordinal))
            {
                command.RequiredRoleName = name;
                changed = true;
            }
        }

        // Saving only when a name actually changed avoids rewriting the commands file on every
        // role refresh.
        if (changed)
        {
            SaveCommands();
        }
    }

    private static string NormalizeAutomationToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // The token is normalised before and after the loop. The loop strips any run of leading
        // '!', '.', '/' or ':' and trims whitespace after each, so "! /deaths" becomes "deaths". A
        // trigger such as "!deaths" can then match a counter token written without the prefix.
        var normalized = WordListDefinition.NormalizeToken(value);
        while (normalized.Length > 0 &&
               (normalized[0] == '!' || normalized[0] == '.' || normalized[0] == '/' || normalized[0] == ':'))
        {
            normalized = normalized[1..].TrimStart();
        }

        return WordListDefinition.NormalizeToken(normalized);
    }

    private void TryIncrementCounterForCommand(CustomCommand command)
    {
        var token = NormalizeAutomationToken(command.Trigger);
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        Dictionary<string, int>? updatedValues = null;

        // The search, increment, save and lookup rebuild run under _counterSync, so two commands
        // firing together can't lose an increment or leave the lookup behind the list.
        lock (_counterSync)
        {
            // Each counter token is normalised the same way as the trigger, and the first counter
            // that matches is the one incremented.
            var counter = _counters.FirstOrDefault(c =>
                string.Equals(NormalizeAutomationToken(c.Token), token, StringComparison.OrdinalIgnoreCase));

            if (counter is null)
            {
                return;
            }

            counter.Value++;
            updatedValues = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                [counter.Id] = counter.Value
            };

            // The save is silent here, and errors are not reported to the user. The lookup is
            // rebuilt so the new value is visible to token lookups right away.
            SaveCounters(false);
            RefreshCounterLookup();
        }

        // This runs outside the lock, and it is reached only when a counter was incremented, so
        // updatedValues holds exactly one entry keyed by the counter's Id.
        UpdateCountersWindowValues(updatedValues);
    }

    private void CleanupMissingSoundReferences()
    {
        // Ids are compared case-insensitively. Any command or redeem that points at a sound not in
        // _sounds has the reference cleared.
        var validSoundIds = new HashSet<string>(_sounds.Select(s => s.Id), StringComparer.OrdinalIgnoreCase);
        var commandsChanged = false;

        foreach (var command in _commands)
        {
            if (!string.IsNullOrWhiteSpace(command.SoundId) && !validSoundIds.Contains(command.SoundId))
            {
                command.SoundId = null;
                commandsChanged = true;
            }
        }

        var redeemsChanged = false;
        foreach (var redeem in _rewardActions)
        {
            if (!string.IsNullOrWhiteSpace(redeem.SoundId) && !validSoundIds.Contains(redeem.SoundId))
            {
                redeem.SoundId = null;
                // A redeem whose only action was this sound is switched to None, since there is
                // nothing left to play.
                if (redeem.ActionType == RedeemActionType.Sound)
                {
                    redeem.ActionType = RedeemActionType.None;
                }

                redeemsChanged = true;
            }
        }

        // Each collection is saved only if something in it changed.
        if (commandsChanged)
        {
            SaveCommands();
        }

        if (redeemsChanged)
        {
            SaveRewardActions();
        }
    }

    private void CleanupMissingVideoReferences()
    {
        var validVideoIds = new HashSet<string>(_videos.Select(v => v.Id), StringComparer.OrdinalIgnoreCase);
        var commandsChanged = false;

        foreach (var command in _commands)
        {
            if (command.Steps is null)
            {
                continue;
            }

            // Only Video steps are checked. Other step types keep any VideoId they have, and
            // commands with null Steps are skipped.
            foreach (var step in command.Steps)
            {
                if (step.StepType != CommandStepType.Video)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(step.VideoId) && !validVideoIds.Contains(step.VideoId))
                {
                    step.VideoId = null;
                    commandsChanged = true;
                }
            }
        }

        var redeemsChanged = false;
        foreach (var redeem in _rewardActions)
        {
            if (!string.IsNullOrWhiteSpace(redeem.VideoId) && !validVideoIds.Contains(redeem.VideoId))
            {
                redeem.VideoId = null;
                // As with sounds, a redeem of type Video loses its action type once its video is
                // gone.
                if (redeem.ActionType == RedeemActionType.Video)
                {
                    redeem.ActionType = RedeemActionType.None;
                }

                redeemsChanged = true;
            }
        }

        if (commandsChanged)
        {
            SaveCommands();
        }

        if (redeemsChanged)
        {
            SaveRewardActions();
        }
    }

    private bool HasRedeemScopes()
    {
        var scopes = _authResult?.Scopes;
        if (scopes is null || scopes.Length == 0)
        {
            return false;
        }

        // Scope names are matched case-insensitively. Redeem support needs both the manage and
        // read scopes, and a null or empty scope array means no access.
        var comparer = StringComparer.OrdinalIgnoreCase;
        return scopes.Contains("channel:manage:redemptions", comparer) &&
               scopes.Contains("channel:read:redemptions", comparer);
    }

    private bool HasPlusProgramScopes()
    {
        var scopes = _authResult?.Scopes;
        if (scopes is null || scopes.Length == 0)
        {
            return false;
        }

        return scopes.Contains("channel:read:subscriptions", StringComparer.OrdinalIgnoreCase);
    }

    private bool HasHypeTrainScopes()
    {
        var scopes = _authResult?.Scopes;
        if (scopes is null || scopes.Length == 0)
        {
            return false;
        }

        return scopes.Contains("channel:read:hype_train", StringComparer.OrdinalIgnoreCase);
    }

    private bool HasShoutoutScopes()
    {
        var scopes = _authResult?.Scopes;
        if (scopes is null || scopes.Length == 0)
        {
            return false;
        }

        return scopes.Contains("moderator:manage:shoutouts", StringComparer.OrdinalIgnoreCase);
    }

    private async Task WarnMissingScopesAsync()
    {
        // The warning is shown at most once while _warnedMissingScopes stays set. It is skipped
        // when the session has no scopes, or when settings ask for none.
        if (_warnedMissingScopes || _authResult?.Scopes is null || _authResult.Scopes.Length == 0)
        {
            return;
        }

        var desired = _settings.Scopes ?? Array.Empty<string>();
        if (desired.Length == 0)
        {
            return;
        }

        var existing = new HashSet<string>(_authResult.Scopes, StringComparer.OrdinalIgnoreCase);
        var missing = desired.Where(scope => !existing.Contains(scope)).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        // The flag is set before the dialog opens, so a second call made while the dialog is up
        // returns early.
        _warnedMissingScopes = true;

        var message =
            "Your Twitch session is missing required scopes:\n\n" +
            string.Join(", ", missing) +
            "\n\nReconnect Twitch to grant them.";

        // The dialog goes through the Dispatcher, so this method can be called from a non-UI
        // thread.
        var result = await Dispatcher.InvokeAsync(() =>
            MessageBox.Show(
                message,
                "DalbeRio",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning));

        if (result == MessageBoxResult.OK)
        {
            // InvokeAsync with an async delegate gives an operation whose result is the reconnect
            // Task. The outer await gets that Task, and the inner await waits for the reconnect to
            // finish.
            await await Dispatcher.InvokeAsync(ReconnectTwitchAsync);
        }
    }

    private async Task ReconnectTwitchAsync()
    {
        if (!_twitchConnectEnabled)
        {
            MessageBox.Show(
                "Twitch authentication is unavailable. Check your settings.json and restart the app.",
                "DalbeRio",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // A reconnect already under way makes this call a no-op. The flag is cleared in finally,
        // even when connect or disconnect throws.
        if (_twitchConnectInProgress)
        {
            return;
        }

        if (_authService == null)
        {
            MessageBox.Show(
                "Twitch authentication is currently unavailable. Please restart the app.",
                "DalbeRio",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        _twitchConnectInProgress = true;

        try
        {
            // A pending auth flow is cancelled, then any current session is disconnected, before a
            // new connection starts.
            CancelTwitchAuthFlow();

            if (_authResult != null)
            {
                await DisconnectFromTwitchAsync();
            }

            await ConnectToTwitchAsync();
        }
        finally
        {
            _twitchConnectInProgress = false;
        }
    }

    private Windows.PlusProgramConnectionInfo GetPlusProgramConnectionInfo()
    {
        // The channel login is used if set, then the user login, then an empty string.
        var login = _channelLogin ?? _userLogin ?? string.Empty;
        var broadcasterId = _channelId ?? string.Empty;

        return new Windows.PlusProgramConnectionInfo
        {
            IsTwitchConnected = _authResult is not null,
            HasSubscriptionScopes = HasPlusProgramScopes() && !string.IsNullOrWhiteSpace(_channelId),
            Login = login,
            BroadcasterId = broadcasterId
        };
    }

    private Windows.PlusProgramCoverageInfo GetPlusProgramCoverageInfo()
    {
        // Without a channel there is nothing to load, so coverage reads 0 of 90 days.
        if (string.IsNullOrWhiteSpace(_channelId))
        {
            return new Windows.PlusProgramCoverageInfo
            {
                CapturedDays = 0,
                TotalDays = 90
            };
        }

        var todayUtc = DateOnly.FromDateTime(DateTime.UtcNow);
        // The window is inclusive at both ends: today minus 89 days through today makes 90 days.
        // Dates are de-duplicated, so several snapshots on one day count once.
        var cutoff = todayUtc.AddDays(-89);

        var capturedDays = _plusProgramSnapshotStorage
            .LoadForBroadcaster(_channelId)
            .Where(s => s.Date >= cutoff && s.Date <= todayUtc)
            .Select(s => s.Date)
            .Distinct()
            .Count();

        return new Windows.PlusProgramCoverageInfo
        {
            CapturedDays = capturedDays,
            TotalDays = 90
        };
    }

    private async Task ConfigurePlusProgramAutoDailyRunAsync(bool enabled, TimeSpan localTime)
    {
        // A missing PlusProgram section is created and stored. Settings are saved before the
        // scheduler is changed.
        var plusSettings = _twitchFeaturesSettings.PlusProgram ?? new PlusProgramSettings();
        plusSettings.AutoDailyRunEnabled = enabled;
        plusSettings.AutoDailyRunTimeLocal = localTime;
        _twitchFeaturesSettings.PlusProgram = plusSettings;

        SaveTwitchFeatures();

        if (enabled)
        {
            await _plusProgramAutoRunScheduler.EnsureScheduledAsync(localTime).ConfigureAwait(true);
        }
        else
        {
            await _plusProgramAutoRunScheduler.DisableScheduledAsync().ConfigureAwait(true);
        }
    }

    private async Task TryRefreshPlusProgramIfNeededAsync(bool force)
    {
        var plusSettings = _twitchFeaturesSettings.PlusProgram ?? new PlusProgramSettings();
        // Only Daily tracking triggers this refresh. Event mode refreshes come from
        // RefreshPlusProgramOnSubscriptionEvent instead.
        if (!plusSettings.Enabled ||
            plusSettings.TrackingMode != PlusProgramTrackingMode.Daily)
        {
            return;
        }

        await RefreshPlusProgramAsync(force, allowWhenDisabled: false).ConfigureAwait(true);
    }

    /// <summary>
    /// In the "On events" mode a subscription or gift forces a refresh, run on the UI thread.
    /// </summary>
    private void RefreshPlusProgramOnSubscriptionEvent()
    {
        if (_twitchFeaturesSettings.PlusProgram is { Enabled: true, TrackingMode: PlusProgramTrackingMode.Event })
        {
            // The returned operation isn't awaited, so the event handler goes on at once. The
            // semaphore inside the refresh queues runs that overlap.
            Dispatcher.InvokeAsync(() => RefreshPlusProgramAsync(force: true, allowWhenDisabled: false));
        }
    }

    private async Task<Windows.PlusProgramRefreshResult> RefreshPlusProgramAsync(bool force, bool allowWhenDisabled)
    {
        // Only one refresh runs at a time. Every return below sits inside the try, so the finally
        // block always releases the semaphore.
        await _plusProgramRefreshLock.WaitAsync().ConfigureAwait(true);

        try
        {
            var settings = _twitchFeaturesSettings.PlusProgram ?? new PlusProgramSettings();

            // Callers pass allowWhenDisabled to read or refresh while tracking is turned off. The
            // early returns give a clone of the current settings rather than the stored object.
            if (!allowWhenDisabled && !settings.Enabled)
            {
                return new Windows.PlusProgramRefreshResult
                {
                    Settings = settings.Clone()
                };
            }

            if (_authResult is null || string.IsNullOrWhiteSpace(_channelId))
            {
                return new Windows.PlusProgramRefreshResult
                {
                    Settings = settings.Clone(),
                    RefreshFailed = true,
                    ErrorMessage = "Connect Twitch before refreshing Plus Program tracking."
                };
            }

            if (!HasPlusProgramScopes())
            {
                return new Windows.PlusProgramRefreshResult
                {
                    Settings = settings.Clone(),
                    RefreshFailed = true,
                    ErrorMessage = "Missing required Twitch scope: channel:read:subscriptions."
                };
            }

            var nowUtc = DateTimeOffset.UtcNow;
            var todayUtc = DateOnly.FromDateTime(nowUtc.UtcDateTime);

            // Without force, a refresh is skipped when the last calculation falls on today's UTC
            // date or later, which gives at most one fetch per UTC day.
            if (!force &&
                settings.LastCalculatedAt.HasValue &&
                DateOnly.FromDateTime(settings.LastCalculatedAt.Value.UtcDateTime) >= todayUtc)
            {
                return new Windows.PlusProgramRefreshResult
                {
                    Settings = settings.Clone()
                };
            }

            try
            {
                var snapshot = await _twitchSubscriptionsService.GetBroadcasterSubscriptionTierCountsAsync(
                    _authResult.AccessToken,
                    _settings.ClientId,
                    _channelId,
                    CancellationToken.None).ConfigureAwait(true);

                // The snapshot is stored under today's UTC date before the total is computed, so
                // the 90-day sum includes today's figures.
                _plusProgramSnapshotStorage.Upsert(new PlusProgramDailySnapshot
                {
                    BroadcasterId = _channelId,
                    Date = todayUtc,
                    Snapshot = snapshot
                });

                var rolling90 = ComputePlusProgramRollingPoints90Days(_channelId, todayUtc);
                // The earlier total is read before Rolling3moPoints is overwritten, so the
                // threshold check below can see the crossing.
                var previousPoints = settings.Rolling3moPoints ?? 0;
                settings.LastSnapshot = snapshot;
                settings.LastCalculatedAt = nowUtc;
                settings.Rolling3moPoints = rolling90;

                _twitchFeaturesSettings.PlusProgram = settings;
                SaveTwitchFeatures();

                // One notice when the rolling points cross the threshold, not on every refresh above it.
                if (settings.NotifyThreshold is int threshold && rolling90 >= threshold && previousPoints < threshold)
                {
                    ChatClient_SystemMessage(this, $"Plus Program: {rolling90} points in the last 90 days, reaching your goal of {threshold}.");
                }

                return new Windows.PlusProgramRefreshResult
                {
                    Settings = settings.Clone()
                };
            }
            catch (Exception ex)
            {
                return new Windows.PlusProgramRefreshResult
                {
                    Settings = settings.Clone(),
                    RefreshFailed = true,
                    ErrorMessage = ex.Message
                };
            }
        }
        finally
        {
            _plusProgramRefreshLock.Release();
        }
    }

    private int ComputePlusProgramRollingPoints90Days(string broadcasterId, DateOnly todayUtc)
    {
        // Snapshots dated from today minus 89 through today are summed, matching the coverage
        // window. A snapshot dated 90 days back is excluded.
        var cutoff = todayUtc.AddDays(-89);
        var snapshots = _plusProgramSnapshotStorage.LoadForBroadcaster(broadcasterId);

        var total = 0;
        foreach (var snapshot in snapshots)
        {
            if (snapshot.Date < cutoff || snapshot.Date > todayUtc)
            {
                continue;
            }

            // The checked sum throws OverflowException rather than wrapping. Inside
            // RefreshPlusProgramAsync that exception becomes a failed refresh result.
            total = checked(total + PlusProgramCalculator.CalculatePoints(snapshot.Snapshot));
        }

        return total;
    }

    private void ApplyRedeemActions(ChannelRewardAction[] actions)
    {
        // The list is replaced with a new List built from the array, then written to storage.
        _rewardActions = actions.ToList();
        SaveRewardActions();
    }

    private async Task SendCommandResponseAsync(
        CustomCommand command,
        string displayName,
        string fullMessage,
        string arguments,
        string? callerLoginNormalized = null)
    {
        // The command's steps are run through ExecuteCommandStepsAsync with the caller's details
        // passed on unchanged.
        await ExecuteCommandStepsAsync(command, displayName, fullMessage, arguments, callerLoginNormalized);
    }
}
