using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp.Windows
{
    /// <summary>
    /// Lists the plugins offered by the configured store (appsettings.json PluginStore) and installs
    /// the chosen one through the plugin manager, as a dropped zip would be.
    /// </summary>
    public partial class PluginStoreWindow : UserControl
    {
        private readonly HttpClient _httpClient;
        private readonly PluginManager _pluginManager;
        private readonly PluginStoreSettings _settings;

        public event EventHandler? CloseRequested;

        public ObservableCollection<PluginStoreEntry> Entries { get; } = new();

        public PluginStoreWindow(HttpClient httpClient, PluginManager pluginManager, PluginStoreSettings settings)
        {
            InitializeComponent();
            DataContext = this;
            _httpClient = httpClient;
            _pluginManager = pluginManager;
            _settings = settings;
            // Loaded can fire again when the control is reattached, so the list is reloaded each
            // time; Clear at the start keeps it from doubling.
            Loaded += async (_, _) => await LoadEntriesAsync();
        }

        private async System.Threading.Tasks.Task LoadEntriesAsync()
        {
            Entries.Clear();
            // Disabled before any early return, so a disabled store or a failed load leaves
            // Install off.
            InstallButton.IsEnabled = false;
            if (!_settings.IsEnabled)
            {
                StatusTextBlock.Text = "The plugin store is not configured. Set PluginStore:Enabled and PluginStore:ApiUrl in appsettings.json.";
                return;
            }

            StatusTextBlock.Text = "Loading…";
            try
            {
                var json = await _httpClient.GetStringAsync(_settings.ApiUrl);
                // Case-insensitive so camelCase JSON maps onto the properties. A JSON null yields
                // no entries instead of an exception.
                var response = JsonSerializer.Deserialize<PluginStoreResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                foreach (var entry in response?.Plugins ?? [])
                    Entries.Add(entry);
                StatusTextBlock.Text = Entries.Count == 0 ? "The store offers no plugins." : $"{Entries.Count} plugin(s) available.";
                InstallButton.IsEnabled = Entries.Count > 0;
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "Unable to load the plugin store: " + ex.Message;
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadEntriesAsync();

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (EntriesListBox.SelectedItem is not PluginStoreEntry entry)
            {
                MessageBox.Show("Select a plugin first.", "Plugin Store", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // DownloadUrl may be relative. It is then resolved against the store URL, replacing
            // the last path segment; an absolute address is used as it is.
            if (!Uri.TryCreate(_settings.ApiUrl, UriKind.Absolute, out var storeUri)
                || !Uri.TryCreate(storeUri, entry.DownloadUrl, out var downloadUri))
            {
                MessageBox.Show("The store entry has no valid download address.", "Plugin Store", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A unique name keeps concurrent or repeated installs from clashing, and the .zip
            // extension matches a dropped package.
            var tempFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.zip");
            InstallButton.IsEnabled = false;
            try
            {
                await File.WriteAllBytesAsync(tempFile, await _httpClient.GetByteArrayAsync(downloadUri));
                var installed = await _pluginManager.InstallAsync(tempFile);
                // A null result means the package was rejected. A package installed disabled is
                // enabled straight away.
                if (installed != null && !installed.IsEnabled)
                    await _pluginManager.ToggleEnabledAsync(installed, true);
                StatusTextBlock.Text = installed != null ? $"Installed {installed.Name} {installed.Version}." : "The package could not be installed.";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to install plugin.\n\n{ex.Message}", "Plugin Store", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                InstallButton.IsEnabled = true;
                // Delete failures are ignored so cleanup can't replace the install result.
                // Deleting a missing file does not throw.
                try { File.Delete(tempFile); } catch { }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
