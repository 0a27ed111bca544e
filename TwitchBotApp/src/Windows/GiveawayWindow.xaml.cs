/*
 * Hosts the giveaway panel as a user control that edits a shared GiveawayState, which is also its
 * data context, and passes start, draw and end actions to delegates supplied by its owner. Scene
 * choices start from an optional seed list. When a loader is given, they are refreshed by an async
 * fetch once on load and again on request, and the fetch is skipped while the use-current-scene
 * box is checked. The close button only raises CloseRequested and leaves removing the control to
 * its host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows
{
    public partial class GiveawayWindow : UserControl
    {
        private readonly GiveawayState _state;
        private readonly Action<string> _startGiveaway;
        private readonly Func<System.Threading.Tasks.Task> _drawWinnerAsync;
        private readonly Func<System.Threading.Tasks.Task> _endGiveawayAsync;
        /// <summary>
        /// Optional; when null, RefreshScenesAsync returns at once and the combo box keeps only the
        /// seed scenes.
        /// </summary>
        private readonly Func<System.Threading.Tasks.Task<IReadOnlyList<string>>>? _loadScenesAsync;
        private readonly List<string> _initialScenes;

        public event EventHandler? CloseRequested;

        public GiveawayWindow(GiveawayState state,
                              Action<string> startGiveaway,
                              Func<System.Threading.Tasks.Task> drawWinnerAsync,
                              Func<System.Threading.Tasks.Task> endGiveawayAsync,
                              Func<System.Threading.Tasks.Task<IReadOnlyList<string>>>? loadScenesAsync = null,
                              IEnumerable<string>? initialScenes = null)
        {
            _state = state;
            _startGiveaway = startGiveaway;
            _drawWinnerAsync = drawWinnerAsync;
            _endGiveawayAsync = endGiveawayAsync;
            _loadScenesAsync = loadScenesAsync;
            // Drops blank names and case-insensitive duplicates, keeping the first spelling, so
            // "Main" and "main" give one entry; a null argument gives an empty list.
            _initialScenes = initialScenes?
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            InitializeComponent();

            // An empty seed list leaves ItemsSource as InitializeComponent left it.
            if (_initialScenes.Count > 0)
            {
                SceneComboBox.ItemsSource = _initialScenes;
            }

            // Scene loading waits for Loaded because the constructor cannot await, and errors from
            // this automatic fetch are not shown.
            Loaded += GiveawayWindow_Loaded;

            DataContext = state;
            UpdateSceneInputs();
        }

        private async void GiveawayWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await RefreshScenesAsync(showErrors: false);
        }

        private void UseCurrentSceneCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSceneInputs();
        }

        private void UpdateSceneInputs()
        {
            // IsChecked is a nullable bool, so an indeterminate checkbox counts as unchecked and
            // the scene inputs stay enabled.
            var useCurrentScene = UseCurrentSceneCheckBox.IsChecked == true;
            SceneComboBox.IsEnabled = !useCurrentScene;
            RefreshScenesButton.IsEnabled = !useCurrentScene;
        }

        private void StartGiveawayButton_Click(object sender, RoutedEventArgs e)
        {
            // The text is trimmed before the blank check, so "  hi  " starts a giveaway with "hi".
            // The box is cleared only if the delegate returns without throwing.
            var keyword = KeywordTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(keyword))
            {
                MessageBox.Show("Enter a keyword that viewers must type in chat.", "Giveaway", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _startGiveaway(keyword);
            KeywordTextBox.Clear();
        }

        private void ClearEntriesButton_Click(object sender, RoutedEventArgs e)
        {
            _state.ClearEntries();
        }

        private void RemoveEntryButton_Click(object sender, RoutedEventArgs e)
        {
            // Each remove button carries its entry in Tag; clicks with any other sender or tag do
            // nothing.
            if (sender is Button button && button.Tag is GiveawayEntry entry)
            {
                _state.RemoveEntry(entry);
            }
        }

        private async void DrawWinnerButton_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteAsync(_drawWinnerAsync);
        }

        private async void EndGiveawayButton_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteAsync(_endGiveawayAsync);
        }

        /// <summary>
        /// Shared by draw and end so that a failing delegate shows an error box instead of escaping
        /// an async void handler.
        /// </summary>
        private async System.Threading.Tasks.Task ExecuteAsync(Func<System.Threading.Tasks.Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Giveaway action failed.\n\n{ex.Message}", "Giveaway", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private async void RefreshScenesButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshScenesAsync(showErrors: true);
        }

        private async System.Threading.Tasks.Task RefreshScenesAsync(bool showErrors)
        {
            if (_loadScenesAsync == null)
            {
                return;
            }

            if (UseCurrentSceneCheckBox.IsChecked == true)
            {
                return;
            }

            try
            {
                // Both inputs stay disabled during the fetch. The finally block restores them
                // through UpdateSceneInputs, which also honours a checkbox toggled in the
                // meantime.
                RefreshScenesButton.IsEnabled = false;
                SceneComboBox.IsEnabled = false;

                // A null result from the loader is treated as no scenes.
                var scenes = await _loadScenesAsync() ?? Array.Empty<string>();
                var list = scenes
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();

                // If the loader returns no usable names, the saved SceneName becomes the only
                // choice, so it stays selectable.
                if (list.Count == 0 && !string.IsNullOrWhiteSpace(_state.SceneName))
                {
                    list.Add(_state.SceneName!);
                }

                SceneComboBox.ItemsSource = list;

                // A saved name is matched case-insensitively, and with no match the selection is
                // left alone. Without a saved name the first scene is picked, so ["Intro","Game"]
                // selects "Intro".
                if (!string.IsNullOrWhiteSpace(_state.SceneName))
                {
                    var match = list.FirstOrDefault(s => string.Equals(s, _state.SceneName, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        SceneComboBox.SelectedItem = match;
                    }
                }
                else if (list.Count > 0)
                {
                    SceneComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // Only the button-driven refresh reports errors; a failed load-time fetch keeps
                // the previous list silently.
                if (showErrors)
                {
                    MessageBox.Show($"Unable to load scenes from OBS.\n\n{ex.Message}", "Giveaway", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                UpdateSceneInputs();
            }
        }
    }
}
