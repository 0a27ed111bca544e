/*
 * Lists the plugin manager's installed plugins in a user control and lets the user enable or
 * disable them, open their folders, rediscover them and install new ones by dropping folders or
 * .zip files. Drag handlers on the control and on the drop-zone border share one check that sets
 * the drag effect and highlights the border. Drops from either place run one install routine,
 * which then rediscovers plugins. Closing is passed to the host through an event.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TwitchBotApp.Services;

namespace TwitchBotApp.Windows
{
    public partial class PluginsWindow : UserControl
    {
        private readonly PluginManager _pluginManager;
        /// <summary>
        /// Filled in the constructor with the border's brush from the markup, so that
        /// ClearDropState can restore it after a highlight.
        /// </summary>
        private Brush _defaultDropBorderBrush = null!;

        public PluginsWindow(PluginManager pluginManager)
        {
            _pluginManager = pluginManager;
            InitializeComponent();
            // The view binds to this control's own properties, such as PluginsRoot and
            // InstalledPlugins, not to a separate view model.
            DataContext = this;
            _defaultDropBorderBrush = DropZoneBorder.BorderBrush;
            Refresh();
        }

        public string PluginsRoot => _pluginManager.PluginsRootDirectory;

        public ReadOnlyObservableCollection<PluginInstallation> InstalledPlugins => _pluginManager.InstalledPlugins;

        public event EventHandler? CloseRequested;

        private void Refresh()
        {
            _pluginManager.Discover();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        private async void PluginEnabledCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Only a checkbox whose row context is a PluginInstallation is handled.
            if (sender is not CheckBox { DataContext: PluginInstallation plugin } checkbox)
                return;

            bool enabled = checkbox.IsChecked == true;
            try
            {
                await _pluginManager.ToggleEnabledAsync(plugin, enabled);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Unable to update plugin state.\n\n{ex.Message}",
                    "Plugins",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // The click has already flipped the box, so on failure it is set back to match the
                // state that was not changed.
                checkbox.IsChecked = !enabled;
            }
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string path })
                return;

            try
            {
                // Shell execution hands the path to the system's default handler, such as the file
                // explorer for a folder; any failure is ignored.
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void PluginsWindow_DragEnter(object sender, DragEventArgs e)
        {
            UpdateDropState(e, true);
        }

        private void PluginsWindow_DragOver(object sender, DragEventArgs e)
        {
            UpdateDropState(e, true);
        }

        private void PluginsWindow_DragLeave(object sender, DragEventArgs e)
        {
            ClearDropState();
        }

        private void PluginsWindow_Drop(object sender, DragEventArgs e)
        {
            // If the drop zone has already handled this drop, it is not forwarded, so the same
            // files are not installed twice.
            if (e.Handled)
                return;

            DropZoneBorder_Drop(sender, e);
        }

        private void DropZoneBorder_DragEnter(object sender, DragEventArgs e)
        {
            UpdateDropState(e, true);
        }

        private void DropZoneBorder_DragOver(object sender, DragEventArgs e)
        {
            UpdateDropState(e, true);
        }

        private void DropZoneBorder_DragLeave(object sender, DragEventArgs e)
        {
            ClearDropState();
        }

        private async void DropZoneBorder_Drop(object sender, DragEventArgs e)
        {
            // Marked handled first so the control-level Drop handler skips this drop.
            e.Handled = true;
            ClearDropState();

            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
                return;

            try
            {
                bool installedAny = false;
                foreach (var path in paths)
                {
                    // A null result is treated as nothing installed for that path. Plugins that
                    // were installed but are disabled are enabled right away.
                    var installed = await _pluginManager.InstallAsync(path);
                    installedAny |= installed != null;
                    if (installed != null && !installed.IsEnabled)
                    {
                        await _pluginManager.ToggleEnabledAsync(installed, true);
                    }
                }

                // Plugins are rediscovered only if at least one path installed. An exception stops
                // the loop, so later paths are skipped and no rediscovery runs.
                if (installedAny)
                {
                    Refresh();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Unable to install plugin.\n\n{ex.Message}",
                    "Plugins",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void UpdateDropState(DragEventArgs e, bool isOver)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            // A drop qualifies if any path is an existing folder or an existing file ending in
            // .zip in any case. For example, a "Pack.ZIP" file dropped with "notes.txt" still
            // qualifies, and both paths go on to InstallAsync.
            var hasPluginCandidate = paths.Any(path =>
                Directory.Exists(path) ||
                (File.Exists(path) && string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase)));

            e.Effects = hasPluginCandidate ? DragDropEffects.Copy : DragDropEffects.None;
            // The event is marked handled so the Effects set here decide the cursor shown during
            // the drag.
            e.Handled = true;
            if (isOver && hasPluginCandidate)
            {
                // Highlights the drop-zone border while a qualifying drag is over it.
                DropZoneBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(24, 195, 248));
                return;
            }

            // Drags without a qualifying path go back to the default border.
            ClearDropState();
        }

        private void ClearDropState()
        {
            if (_defaultDropBorderBrush != null)
            {
                DropZoneBorder.BorderBrush = _defaultDropBorderBrush;
            }
        }
    }
}
