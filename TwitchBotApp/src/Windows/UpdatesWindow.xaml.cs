/*
 * Displays version, install path, installer name and update setting in a WPF user control, and
 * passes button clicks to its host through two events instead of acting on them. The constructor
 * fills the text once; the host later calls SetStatus to report progress. With updates off, the
 * check button is disabled and each status gets a reminder.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TwitchBotApp.Windows;

public partial class UpdatesWindow : UserControl
{
    /// <summary>
    /// Kept so SetStatus can still append the disabled reminder after construction.
    /// </summary>
    private readonly bool _updatesEnabled;

    public event EventHandler? CheckForUpdatesRequested;
    public event EventHandler? CloseRequested;

    public UpdatesWindow(Version currentVersion, string installPath, bool updatesEnabled, string installerFileName)
    {
        InitializeComponent();
        _updatesEnabled = updatesEnabled;

        VersionTextBlock.Text = currentVersion?.ToString() ?? "Unknown";
        InstallPathTextBlock.Text = string.IsNullOrWhiteSpace(installPath) ? "Unknown" : installPath;
        InstallerNameTextBlock.Text = string.IsNullOrWhiteSpace(installerFileName) ? "DalbeRioInstaller.exe" : installerFileName;
        UpdatesEnabledTextBlock.Text = updatesEnabled ? "Yes" : "No";
        AuthorTextBlock.Text = "Sample Author";

        if (!updatesEnabled)
        {
            CheckUpdatesButton.IsEnabled = false;
            StatusTextBlock.Text = "Updates disabled. Configure updates in appsettings.json.";
        }
    }

    public void SetStatus(string message)
    {
        // Null or whitespace resets to "Ready."; with updates off, SetStatus(" ") shows "Ready."
        // plus the reminder line.
        StatusTextBlock.Text = string.IsNullOrWhiteSpace(message) ? "Ready." : message;

        if (!_updatesEnabled)
        {
            StatusTextBlock.Text += "\nUpdates remain disabled.";
        }
    }

    private void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        // With no subscriber, a click does nothing.
        CheckForUpdatesRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
