/*
 * Edits OBS connection settings on a working copy: the constructor clones the passed settings and
 * fills the host, port and password boxes from that copy. Test and Save both go through
 * TryBuildSettings, which reads the boxes back into a fresh object. Test hands that object to the
 * connection service and shows the outcome, while Save replaces Settings and raises Saved. Cancel
 * only raises CloseRequested, so the host decides how the control goes away.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp
{
    public partial class ObsSettingsWindow : UserControl
    {
        private readonly ObsConnectionService _connectionService;

        public ObsSettings Settings { get; private set; }
        public event EventHandler<ObsSettings> Saved;
        public event EventHandler CloseRequested;

        public ObsSettingsWindow(ObsSettings settings, ObsConnectionService connectionService)
        {
            InitializeComponent();
            Settings = settings.Clone();
            _connectionService = connectionService;
            HostTextBox.Text = Settings.Host ?? string.Empty;
            // Formatted with the invariant culture so the box holds plain digits that
            // TryBuildSettings can parse back.
            PortTextBox.Text = Settings.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            PasswordBox.Password = Settings.Password ?? string.Empty;
        }

        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBuildSettings(out var testSettings))
            {
                return;
            }

            TestResultText.Text = "Testing...";
            TestResultText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text.Secondary");

            // The test runs on a pool thread so the UI stays responsive; ConfigureAwait(true)
            // brings the continuation back to the UI thread, which the TextBlock updates below
            // need.
            var success = await Task.Run(() => _connectionService.TestConnectionAsync(testSettings)).ConfigureAwait(true);
            TestResultText.Text = success ? "Connection successful" : "Unable to connect";
            TestResultText.SetResourceReference(
                TextBlock.ForegroundProperty,
                success ? "Brush.State.Success" : "Brush.State.Error");
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBuildSettings(out var settings))
            {
                return;
            }

            Settings = settings;
            Saved?.Invoke(this, Settings);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private bool TryBuildSettings(out ObsSettings settings)
        {
            settings = new ObsSettings
            {
                Host = HostTextBox.Text.Trim(),
                Password = PasswordBox.Password
            };

            // Non-numeric text and values of zero or below, such as "abc" or "0", show a warning
            // and return false, so callers stop before using the half-built object.
            if (!int.TryParse(PortTextBox.Text, out var parsedPort) || parsedPort <= 0)
            {
                MessageBox.Show("Enter a valid numeric port.", "OBS Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            settings.Port = parsedPort;
            return true;
        }
    }
}
