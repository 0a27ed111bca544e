/*
 * A WPF panel for subscription-point tracking settings that edits a private clone of the settings
 * it is given and hands a fresh clone out through Saved. All outside work comes in as delegates:
 * reading connection state, connecting to Twitch, refreshing points, reading snapshot coverage and
 * scheduling the daily run. Change handlers write control values straight into the cloned
 * settings. The _suppressUpdates flag stops those handlers from reacting while the code fills the
 * controls itself. ComputeConnectionUi turns connection info into a small state object that drives
 * the buttons, the refresh button and the permissions banner.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows;

public partial class PlusProgramWindow : UserControl, IAutoSaveView
{
    /// <summary>
    /// Read afresh on every connection or dashboard redraw rather than cached, so the view picks up
    /// state changed by a connect or refresh.
    /// </summary>
    private readonly Func<PlusProgramConnectionInfo> _getConnectionInfo;
    private readonly Func<Task> _connectTwitchAsync;
    private readonly Func<Task<PlusProgramRefreshResult>> _refreshAsync;
    private readonly Func<PlusProgramCoverageInfo> _getCoverageInfo;
    private readonly Func<bool, TimeSpan, Task> _configureAutoDailyRunAsync;
    private readonly PlusProgramSettings _settings;
    /// <summary>
    /// True while code is writing control values; every change handler returns early while it is
    /// set, so programmatic updates neither rewrite settings nor call the scheduling delegate.
    /// </summary>
    private bool _suppressUpdates;

    /// <summary>
    /// Raised with a clone of the working settings, so later edits in this view do not reach what
    /// subscribers hold.
    /// </summary>
    public event EventHandler<PlusProgramSettings>? Saved;
    public event EventHandler? CloseRequested;

    public PlusProgramWindow(
        PlusProgramSettings settings,
        Func<PlusProgramConnectionInfo> getConnectionInfo,
        Func<Task> connectTwitchAsync,
        Func<Task<PlusProgramRefreshResult>> refreshAsync,
        Func<PlusProgramCoverageInfo>? getCoverageInfo = null,
        Func<bool, TimeSpan, Task>? configureAutoDailyRunAsync = null)
    {
        // Cloning keeps edits private to this view until Saved is raised; a null argument starts
        // from default settings.
        _settings = (settings ?? new PlusProgramSettings()).Clone();
        _getConnectionInfo = getConnectionInfo ?? throw new ArgumentNullException(nameof(getConnectionInfo));
        _connectTwitchAsync = connectTwitchAsync ?? throw new ArgumentNullException(nameof(connectTwitchAsync));
        _refreshAsync = refreshAsync ?? throw new ArgumentNullException(nameof(refreshAsync));
        // Optional delegates get defaults: coverage reports zero captured days out of 90, and
        // scheduling changes complete without doing anything.
        _getCoverageInfo = getCoverageInfo ?? (static () => new PlusProgramCoverageInfo());
        _configureAutoDailyRunAsync = configureAutoDailyRunAsync ?? ((_, _) => Task.CompletedTask);

        // Named controls exist only after InitializeComponent, so control setup and the redraws
        // must follow it.
        InitializeComponent();
        DataContext = this;

        InitializeControls();
        RefreshConnectionUi();
        RefreshDashboardUi();
        RefreshCoverageUi();
    }

    private void InitializeControls()
    {
        // Suppress save events during initialization.
        _suppressUpdates = true;

        EnableTrackingCheckBox.IsChecked = _settings.Enabled;
        // Event mode maps to index 1 and every other mode to index 0, so the combo items must stay
        // in that order.
        TrackingModeComboBox.SelectedIndex = _settings.TrackingMode == PlusProgramTrackingMode.Event ? 1 : 0;
        // A null threshold shows as an empty box, which the text handler maps back to null.
        NotifyThresholdTextBox.Text = _settings.NotifyThreshold?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

        // Auto-run
        AutoDailyRunCheckBox.IsChecked = _settings.AutoDailyRunEnabled;
        // Times whose hour is not one of the listed slots show as the first slot until the user
        // picks again.
        AutoDailyRunTimeComboBox.SelectedIndex = FindTimeIndex(_settings.AutoDailyRunTimeLocal);
        AutoDailyRunTimeComboBox.IsEnabled = _settings.AutoDailyRunEnabled;

        _suppressUpdates = false;
    }

    private void RefreshConnectionUi()
    {
        var info = _getConnectionInfo();
        // trackingEnabled affects only whether the permissions banner is shown.
        var ui = ComputeConnectionUi(info, trackingEnabled: _settings.Enabled);
        ConnectionStatusText.Text = ui.ConnectionText;

        // At most one of the connect and upgrade buttons is visible; with PrimaryCta None both
        // collapse.
        ConnectTwitchButton.Visibility = ui.PrimaryCta == PlusProgramPrimaryCta.Connect
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpgradePermissionsButton.Visibility = ui.PrimaryCta == PlusProgramPrimaryCta.UpgradePermissions
            ? Visibility.Visible
            : Visibility.Collapsed;
        RefreshNowButton.IsEnabled = ui.RefreshEnabled;

        // Permissions banner: visible when tracking is enabled and we're missing Subs scopes even with Twitch connected.
        PermissionsNeededBanner.Visibility = ui.ShowPermissionsBanner
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void RefreshDashboardUi()
    {
        var info = _getConnectionInfo();
        // Connection state is recomputed here only for the banner, so it stays correct when the
        // dashboard is redrawn without a connection redraw.
        var ui = ComputeConnectionUi(info, trackingEnabled: _settings.Enabled);
        PermissionsNeededBanner.Visibility = ui.ShowPermissionsBanner
            ? Visibility.Visible
            : Visibility.Collapsed;

        // "--" marks values that have never been calculated.
        RollingPointsText.Text = _settings.Rolling3moPoints?.ToString(CultureInfo.InvariantCulture) ?? "--";

        var snapshot = _settings.LastSnapshot;
        if (snapshot is null)
        {
            Tier1PointsText.Text = "--";
            Tier2PointsText.Text = "--";
            Tier3PointsText.Text = "--";
            PrimeSubsText.Text = "--";
        }
        else
        {
            // Tier counts are shown as weighted points: tier 1 counts once, tier 2 twice and tier
            // 3 six times, so a snapshot with 4 tier-3 subs shows 24; Prime is shown as a raw
            // count.
            Tier1PointsText.Text = snapshot.Tier1.ToString(CultureInfo.InvariantCulture);
            Tier2PointsText.Text = (snapshot.Tier2 * 2).ToString(CultureInfo.InvariantCulture);
            Tier3PointsText.Text = (snapshot.Tier3 * 6).ToString(CultureInfo.InvariantCulture);
            PrimeSubsText.Text = snapshot.Prime.ToString(CultureInfo.InvariantCulture);
        }

        // The stored offset time is converted to local time and formatted with the current
        // culture's short date and time pattern.
        LastUpdatedText.Text = _settings.LastCalculatedAt.HasValue
            ? $"Last updated: {_settings.LastCalculatedAt.Value.LocalDateTime:g}"
            : "Last updated: --";
    }

    private void RefreshCoverageUi()
    {
        var coverage = _getCoverageInfo();
        CoverageText.Text = $"Snapshot coverage: {coverage.CapturedDays}/{coverage.TotalDays} days";
        // The bar takes the raw captured day count, not a percentage.
        CoverageProgressBar.Value = coverage.CapturedDays;
    }

    private async void ConnectTwitchButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetWarning(null);
            // Disabled during the await to block repeat clicks; finally re-enables it and redraws
            // both panels whether the connect succeeded or failed.
            ConnectTwitchButton.IsEnabled = false;
            // ConfigureAwait(true) resumes on the UI thread, which the control updates after the
            // await need.
            await _connectTwitchAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Catching here keeps connect failures out of the async void handler and shows them in
            // the warning banner.
            SetWarning(ex.Message);
        }
        finally
        {
            ConnectTwitchButton.IsEnabled = true;
            RefreshConnectionUi();
            RefreshDashboardUi();
        }
    }

    private async void UpgradePermissionsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetWarning(null);
            UpgradePermissionsButton.IsEnabled = false;

            // Upgrading reuses the connect delegate; the connection is then re-read, and a refresh
            // runs only if scopes are now present and tracking is on.
            await _connectTwitchAsync().ConfigureAwait(true);

            var info = _getConnectionInfo();
            if (info.IsTwitchConnected && info.HasSubscriptionScopes && _settings.Enabled)
            {
                await RunRefreshAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            SetWarning(ex.Message);
        }
        finally
        {
            UpgradePermissionsButton.IsEnabled = true;
            RefreshConnectionUi();
            RefreshDashboardUi();
        }
    }

    private async void RefreshNowButton_Click(object sender, RoutedEventArgs e)
    {
        // RunRefreshAsync catches its own exceptions, so awaiting it from this async void handler
        // does not raise them to the dispatcher.
        await RunRefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Shared by the refresh button and the upgrade flow; the dashboard is redrawn in finally
    /// whether the refresh succeeds, reports failure or throws.
    /// </summary>
    private async Task RunRefreshAsync()
    {
        try
        {
            SetWarning(null);
            RefreshNowButton.IsEnabled = false;

            var result = await _refreshAsync().ConfigureAwait(true);

            if (result.RefreshFailed)
            {
                // The error text is appended after a space only when it has content.
                SetWarning("Unable to refresh right now; showing last saved snapshot." + (string.IsNullOrWhiteSpace(result.ErrorMessage) ? "" : " " + result.ErrorMessage));
            }

            // Applied even when RefreshFailed is set, so the settings returned with a failed
            // refresh, such as the last saved snapshot, are still shown.
            ApplyUpdatedSettings(result.Settings);
        }
        catch (Exception ex)
        {
            SetWarning("Unable to refresh right now; showing last saved snapshot. " + ex.Message);
        }
        finally
        {
            RefreshNowButton.IsEnabled = true;
            RefreshDashboardUi();
        }
    }

    /// <summary>
    /// Copies each field into the existing working settings instead of replacing the object, then
    /// pushes the values into the controls.
    /// </summary>
    private void ApplyUpdatedSettings(PlusProgramSettings? settings)
    {
        if (settings is null)
        {
            return;
        }

        _settings.Enabled = settings.Enabled;
        _settings.TrackingMode = settings.TrackingMode;
        _settings.NotifyThreshold = settings.NotifyThreshold;
        _settings.LastCalculatedAt = settings.LastCalculatedAt;
        // The snapshot is cloned so the working settings do not share it with the refresh result.
        _settings.LastSnapshot = settings.LastSnapshot?.Clone();
        _settings.Rolling3moPoints = settings.Rolling3moPoints;

        // Auto-run
        _settings.AutoDailyRunEnabled = settings.AutoDailyRunEnabled;
        _settings.AutoDailyRunTimeLocal = settings.AutoDailyRunTimeLocal;

        // Suppression keeps the checkbox and combo handlers from calling the scheduling delegate
        // or rewriting settings while values are pushed.
        _suppressUpdates = true;
        EnableTrackingCheckBox.IsChecked = _settings.Enabled;
        TrackingModeComboBox.SelectedIndex = _settings.TrackingMode == PlusProgramTrackingMode.Event ? 1 : 0;
        NotifyThresholdTextBox.Text = _settings.NotifyThreshold?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        AutoDailyRunCheckBox.IsChecked = _settings.AutoDailyRunEnabled;
        AutoDailyRunTimeComboBox.SelectedIndex = FindTimeIndex(_settings.AutoDailyRunTimeLocal);
        AutoDailyRunTimeComboBox.IsEnabled = _settings.AutoDailyRunEnabled;
        _suppressUpdates = false;

        // Only coverage is redrawn here; the dashboard redraw is left to the caller's finally
        // block.
        RefreshCoverageUi();
    }

    private void EnableTrackingCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressUpdates) return;

        // An indeterminate (null) check state counts as off; redraws follow because the banner
        // depends on tracking being on.
        _settings.Enabled = EnableTrackingCheckBox.IsChecked == true;
        RefreshConnectionUi();
        RefreshDashboardUi();
    }

    private async void AutoDailyRunCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressUpdates) return;

        _settings.AutoDailyRunEnabled = AutoDailyRunCheckBox.IsChecked == true;
        AutoDailyRunTimeComboBox.IsEnabled = _settings.AutoDailyRunEnabled;

        try
        {
            // The currently stored time is passed even when disabling; on failure the warning
            // shows but the setting stays changed.
            await _configureAutoDailyRunAsync(_settings.AutoDailyRunEnabled, _settings.AutoDailyRunTimeLocal)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SetWarning(ex.Message);
        }
    }

    private async void AutoDailyRunTimeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressUpdates) return;

        var parsed = TryGetSelectedTime();
        // No selection or an unparseable tag leaves the stored time unchanged.
        if (parsed is null)
        {
            return;
        }

        _settings.AutoDailyRunTimeLocal = parsed.Value;

        // The time is stored even while the daily run is off; turning the checkbox on later passes
        // this stored time.
        if (!_settings.AutoDailyRunEnabled)
        {
            return;
        }

        try
        {
            await _configureAutoDailyRunAsync(true, _settings.AutoDailyRunTimeLocal)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SetWarning(ex.Message);
        }
    }

    private TimeSpan? TryGetSelectedTime()
    {
        var item = AutoDailyRunTimeComboBox.SelectedItem as ComboBoxItem;
        if (item?.Tag is not string text)
        {
            return null;
        }

        // A tag such as "09:00" parses to nine hours; any tag that fails the format gives null.
        return TimeSpan.TryParseExact(text, @"hh\:mm", CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Maps the hour to a combo index in three-hour steps from 3 to 21 and ignores minutes, so
    /// 18:30 gives index 5; any other hour gives index 0, the 3 o'clock slot.
    /// </summary>
    private static int FindTimeIndex(TimeSpan time)
    {
        return time.Hours switch
        {
            3 => 0,
            6 => 1,
            9 => 2,
            12 => 3,
            15 => 4,
            18 => 5,
            21 => 6,
            _ => 0,
        };
    }

    private void TrackingModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressUpdates) return;

        // Only a selected item tagged exactly "event" picks event mode; no selection or any other
        // tag falls back to daily.
        if (TrackingModeComboBox.SelectedItem is ComboBoxItem item
            && item.Tag is string tag
            && tag == "event")
        {
            _settings.TrackingMode = PlusProgramTrackingMode.Event;
        }
        else
        {
            _settings.TrackingMode = PlusProgramTrackingMode.Daily;
        }
    }

    private void NotifyThresholdTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_suppressUpdates) return;

        var text = NotifyThresholdTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            _settings.NotifyThreshold = null;
            return;
        }

        // Only non-negative invariant-culture integers are kept; for example " 25 " gives 25,
        // while "-5", "2.5" or "abc" clear the threshold to null instead of keeping the last valid
        // value.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var val) && val >= 0)
        {
            _settings.NotifyThreshold = val;
        }
        else
        {
            _settings.NotifyThreshold = null;
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        TryAutoSave();
    }

    /// <summary>
    /// Always reports success and reuses the warning banner to show "Saved."; each call hands out a
    /// new clone.
    /// </summary>
    public bool TryAutoSave()
    {
        Saved?.Invoke(this, _settings.Clone());
        SetWarning("Saved.");
        return true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Only raises the event; closing or hiding the panel is left to the host.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SetWarning(string? message)
    {
        // Null or whitespace hides and empties the banner; any other message is shown trimmed.
        if (string.IsNullOrWhiteSpace(message))
        {
            WarningBanner.Visibility = Visibility.Collapsed;
            WarningBannerText.Text = string.Empty;
            return;
        }

        WarningBanner.Visibility = Visibility.Visible;
        WarningBannerText.Text = message.Trim();
    }

    /// <summary>
    /// A static function of its inputs that touches no controls. It yields three states: not
    /// connected, which offers connect; connected without subscription scopes, which offers an
    /// upgrade and shows the banner only when tracking is on; and connected with scopes, the only
    /// state that enables refresh.
    /// </summary>
    internal static PlusProgramConnectionUi ComputeConnectionUi(PlusProgramConnectionInfo? info, bool trackingEnabled)
    {
        if (info is null || !info.IsTwitchConnected)
        {
            return new PlusProgramConnectionUi
            {
                ConnectionText = "Twitch is not connected.",
                PrimaryCta = PlusProgramPrimaryCta.Connect,
                RefreshEnabled = false,
                ShowPermissionsBanner = false,
            };
        }

        // Without a login the generic text is used; with a login the broadcaster id is shown even
        // if empty.
        var connectionText = string.IsNullOrWhiteSpace(info.Login)
            ? "Connected to Twitch."
            : $"Connected as {info.Login} (broadcaster_id={info.BroadcasterId}).";

        if (!info.HasSubscriptionScopes)
        {
            return new PlusProgramConnectionUi
            {
                ConnectionText = connectionText,
                PrimaryCta = PlusProgramPrimaryCta.UpgradePermissions,
                RefreshEnabled = false,
                ShowPermissionsBanner = trackingEnabled,
            };
        }

        return new PlusProgramConnectionUi
        {
            ConnectionText = connectionText,
            PrimaryCta = PlusProgramPrimaryCta.None,
            RefreshEnabled = true,
            ShowPermissionsBanner = false,
        };
    }
}

/// <summary>
/// Init-only result of ComputeConnectionUi, fixed once created.
/// </summary>
public sealed class PlusProgramConnectionUi
{
    public string ConnectionText { get; init; } = string.Empty;
    public PlusProgramPrimaryCta PrimaryCta { get; init; } = PlusProgramPrimaryCta.None;
    public bool RefreshEnabled { get; init; }
    public bool ShowPermissionsBanner { get; init; }
}

public sealed class PlusProgramCoverageInfo
{
    public int CapturedDays { get; init; }
    /// <summary>
    /// 90 is also the total shown when no coverage delegate is supplied.
    /// </summary>
    public int TotalDays { get; init; } = 90;
}

public sealed class PlusProgramConnectionInfo
{
    public bool IsTwitchConnected { get; init; }
    public bool HasSubscriptionScopes { get; init; }
    public string Login { get; init; } = string.Empty;
    public string BroadcasterId { get; init; } = string.Empty;
}

public sealed class PlusProgramRefreshResult
{
    /// <summary>
    /// Defaults to new settings, so it is null only when set to null explicitly, a case
    /// ApplyUpdatedSettings ignores.
    /// </summary>
    public PlusProgramSettings Settings { get; init; } = new();
    public bool RefreshFailed { get; init; }
    public string? ErrorMessage { get; init; }
}
