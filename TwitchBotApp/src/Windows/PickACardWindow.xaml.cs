/*
 * Code-behind for a pick-a-card setup panel that edits a shared PickACardGameState and hands scene
 * loading, placement testing and placement capture to delegates supplied by its creator. The
 * constructor stores those optional callbacks, seeds the scene list and runs the Update helpers
 * once. The Loaded handler runs them again, resets a stale saved-placement flag and then reloads
 * scenes asynchronously. Buttons check the state before raising StartRequested, CancelRequested or
 * CloseRequested, or before passing a BuildPlacementSnapshot copy to a callback. A callback left
 * null makes its feature return early or report itself unavailable instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows
{
    public partial class PickACardWindow : System.Windows.Controls.UserControl
    {
        private readonly PickACardGameState _state;
        /// <summary>
        /// Optional async scene loader; when null, RefreshScenesAsync returns at once and the combo
        /// box keeps the initial scenes, if any.
        /// </summary>
        private readonly Func<Task<IReadOnlyList<string>>>? _loadScenesAsync;
        /// <summary>
        /// Receives a snapshot to show a test source; only its completion or exception is observed,
        /// and no result is read back.
        /// </summary>
        private readonly Func<PickACardPlacementSnapshot, Task>? _showPlacementTestAsync;
        /// <summary>
        /// Returns the captured placement for a snapshot, or null when none could be read, which
        /// SavePlacementButton_Click reports to the user.
        /// </summary>
        private readonly Func<PickACardPlacementSnapshot, Task<PickACardPlacement?>>? _capturePlacementAsync;
        /// <summary>
        /// Scene names given at construction, with blank entries dropped and case-insensitive
        /// duplicates removed; an empty list when none were given.
        /// </summary>
        private readonly List<string> _initialScenes;

        /// <summary>
        /// Raised only after StartGameButton_Click finds a player name, a source name and a scene
        /// (unless the current scene is used); it carries EventArgs.Empty, so listeners get the
        /// settings from the shared state object.
        /// </summary>
        public event EventHandler? StartRequested;
        public event EventHandler? CancelRequested;
        public event EventHandler? CloseRequested;

        public PickACardWindow(
            PickACardGameState state,
            Func<Task<IReadOnlyList<string>>>? loadScenesAsync = null,
            IEnumerable<string>? initialScenes = null,
            Func<PickACardPlacementSnapshot, Task>? showPlacementTestAsync = null,
            Func<PickACardPlacementSnapshot, Task<PickACardPlacement?>>? capturePlacementAsync = null)
        {
            _state = state;
            _loadScenesAsync = loadScenesAsync;
            _showPlacementTestAsync = showPlacementTestAsync;
            _capturePlacementAsync = capturePlacementAsync;

            // Example: ["Main", "main", " "] becomes ["Main"], because whitespace is filtered out
            // and the second "Main" differs only by case.
            _initialScenes = initialScenes?
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
                ?? new List<string>();

            InitializeComponent();
            // The state object becomes the data context, while the handlers below also read and
            // change it directly.
            DataContext = state;

            // Items are replaced only when there is something to show.
            if (_initialScenes.Count > 0)
            {
                SceneComboBox.ItemsSource = _initialScenes;
            }

            // These run once here so the controls match the state before the panel is loaded.
            UpdateSceneInputs();
            UpdateCardColorPreview();
            UpdatePlacementStatus();

            Loaded += PickACardWindow_Loaded;
        }

        private async void PickACardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateSceneInputs();
            UpdateCardColorPreview();
            // A UseSavedPlacement flag left on with no saved placement is switched off in both the
            // state and the checkbox, so the two agree.
            if (_state.SavedPlacement == null)
            {
                _state.UseSavedPlacement = false;
                UseSavedPlacementCheckBox.IsChecked = false;
            }
            UpdatePlacementStatus();
            // Errors are suppressed here, so a failed load while the panel opens shows no message
            // box; the refresh button passes true instead.
            await RefreshScenesAsync(false);
        }

        private void UseCurrentSceneCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSceneInputs();
        }

        /// <summary>
        /// The scene combo box and refresh button are usable only while the current-scene checkbox
        /// is unchecked; RefreshScenesAsync calls this in its finally block to undo its own
        /// temporary disabling.
        /// </summary>
        private void UpdateSceneInputs()
        {
            var disableManualSelection = UseCurrentSceneCheckBox.IsChecked == true;
            SceneComboBox.IsEnabled = !disableManualSelection;
            RefreshScenesButton.IsEnabled = !disableManualSelection;
        }

        private async Task RefreshScenesAsync(bool showErrors)
        {
            if (_loadScenesAsync == null)
            {
                return;
            }

            try
            {
                // Both inputs stay disabled while the loader runs, so a second refresh or a scene
                // pick cannot start mid-update.
                RefreshScenesButton.IsEnabled = false;
                SceneComboBox.IsEnabled = false;

                var scenes = await _loadScenesAsync();
                var scenesList = scenes?
                                     .Where(s => !string.IsNullOrWhiteSpace(s))
                                     .Distinct(StringComparer.OrdinalIgnoreCase)
                                     .ToList()
                                 ?? new List<string>();
                // When the loader returns no usable names but a scene name is already stored, that
                // name becomes the only entry so it can still be selected.
                if (scenesList.Count == 0 && !string.IsNullOrWhiteSpace(_state.SceneName))
                {
                    scenesList.Add(_state.SceneName);
                }

                SceneComboBox.ItemsSource = scenesList;

                // A stored scene name is matched case-insensitively, and with no match nothing is
                // selected here; with no stored name the first scene is picked, e.g. scenes [A, B]
                // and an empty SceneName select A.
                if (!string.IsNullOrWhiteSpace(_state.SceneName))
                {
                    var match = scenesList.FirstOrDefault(s =>
                        string.Equals(s, _state.SceneName, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        SceneComboBox.SelectedItem = match;
                        // This early return still runs the finally block, which re-enables the
                        // inputs.
                        return;
                    }
                }
                else if (scenesList.Count > 0)
                {
                    SceneComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // A failed load is reported only for user-triggered refreshes; otherwise the
                // previous items stay in place.
                if (showErrors)
                {
                    MessageBox.Show(
                        $"Unable to load scenes from OBS.\n\n{ex.Message}",
                        "Pick a Card",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            finally
            {
                UpdateSceneInputs();
            }
        }

        private async void RefreshScenesButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshScenesAsync(true);
        }

        private void StartGameButton_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed only for this check; the state keeps the value as entered.
            var playerName = _state.PlayerName?.Trim();
            if (string.IsNullOrWhiteSpace(playerName))
            {
                MessageBox.Show(
                    "Enter the Twitch username of the player who is allowed to guess.",
                    "Pick a Card",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A scene name is required only when the current scene is not used.
            if (!_state.UseCurrentScene && string.IsNullOrWhiteSpace(_state.SceneName))
            {
                MessageBox.Show(
                    "Enter or select the OBS scene for the browser source.",
                    "Pick a Card",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(_state.SourceName))
            {
                MessageBox.Show(
                    "Enter the browser source name to create or update in OBS.",
                    "Pick a Card",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            StartRequested?.Invoke(this, EventArgs.Empty);
        }

        private void CancelGameButton_Click(object sender, RoutedEventArgs e)
        {
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void CardColorTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateCardColorPreview();
        }

        private void UpdateCardColorPreview()
        {
            // The preview brush is built from the normalized text, which TryNormalizeColor has
            // already checked for a parsable #RRGGBB form.
            if (TryNormalizeColor(CardColorTextBox.Text, out var normalized))
            {
                var color = (Color)ColorConverter.ConvertFromString(normalized);
                CardColorPreviewBorder.Background = new SolidColorBrush(color);
                CardColorValidationTextBlock.Visibility = Visibility.Collapsed;
                return;
            }

            CardColorPreviewBorder.Background = Brushes.Transparent;
            // An empty box hides the validation message; only non-empty invalid text shows it,
            // e.g. "#12" shows it while "" does not.
            CardColorValidationTextBlock.Visibility = string.IsNullOrWhiteSpace(CardColorTextBox.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Accepts six hex digits with or without a leading '#', trimmed, and returns them
        /// uppercased, e.g. " 1e40af " gives "#1E40AF" while "#FFF" fails.
        /// </summary>
        private static bool TryNormalizeColor(string? input, out string normalized)
        {
            normalized = string.Empty;

            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            var value = input.Trim();
            if (!value.StartsWith("#", StringComparison.Ordinal))
            {
                value = "#" + value;
            }

            // After the prefix is added the value must be '#' plus exactly six characters, so
            // three-digit shorthand and eight-digit forms are rejected.
            if (value.Length != 7)
            {
                return false;
            }

            // Six hex digits always fit in an int, so parsing fails only on non-hex characters,
            // including signs or inner spaces.
            if (!int.TryParse(value[1..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _))
            {
                return false;
            }

            normalized = value.ToUpperInvariant();
            return true;
        }

        private void CardColorPreviewBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The picker starts from the typed color when it is valid, otherwise from a fixed
            // fallback color.
            var initial = TryNormalizeColor(CardColorTextBox.Text, out var current)
                ? (Color)ColorConverter.ConvertFromString(current)
                : Color.FromRgb(30, 64, 175);

            // Owning the dialog by the hosting window, or the main window when this control has
            // none, keeps it modal over the app.
            var picker = new ColorPickerWindow(initial)
            {
                Owner = Window.GetWindow(this) ?? Application.Current.MainWindow
            };

            if (picker.ShowDialog() == true)
            {
                var selected = picker.SelectedColor;
                // Writing the text raises TextChanged, so the preview and validation message
                // update through CardColorTextBox_TextChanged.
                CardColorTextBox.Text = $"#{selected.R:X2}{selected.G:X2}{selected.B:X2}";
            }
        }

        private void BrowseCardImageButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select card image",
                Filter = "Images (*.png;*.jpg;*.jpeg;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.webp|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog(Window.GetWindow(this) ?? Application.Current.MainWindow) == true)
            {
                // Only the chosen path is stored; the file itself is not read here.
                _state.CustomCardImagePath = dialog.FileName;
            }
        }

        private void ClearCardImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing stores an empty string rather than null.
            _state.CustomCardImagePath = string.Empty;
        }

        private void UpdatePlacementStatus()
        {
            PlacementStatusTextBlock.Text = _state.SavedPlacement == null
                ? "No placement saved."
                : "Placement saved.";
        }

        private void UseSavedPlacementCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Checking the box without a saved placement is refused and reverted in both the state
            // and the checkbox.
            if (UseSavedPlacementCheckBox.IsChecked == true && _state.SavedPlacement == null)
            {
                MessageBox.Show("Save placement first.", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
                _state.UseSavedPlacement = false;
                UseSavedPlacementCheckBox.IsChecked = false;
            }
        }

        /// <summary>
        /// Scene and source names are trimmed and null becomes empty, so callbacks never receive
        /// null strings.
        /// </summary>
        private PickACardPlacementSnapshot BuildPlacementSnapshot()
        {
            return new PickACardPlacementSnapshot
            {
                UseCurrentScene = _state.UseCurrentScene,
                SceneName = _state.SceneName?.Trim() ?? string.Empty,
                SourceName = _state.SourceName?.Trim() ?? string.Empty,
                Width = _state.Width,
                Height = _state.Height,
                SavedPlacement = _state.SavedPlacement == null
                    ? null
                    : new ObsSceneItemTransform
                    {
                        PositionX = _state.SavedPlacement.PositionX,
                        PositionY = _state.SavedPlacement.PositionY,
                        Rotation = _state.SavedPlacement.Rotation,
                        ScaleX = _state.SavedPlacement.ScaleX,
                        ScaleY = _state.SavedPlacement.ScaleY,
                        Alignment = _state.SavedPlacement.Alignment,
                        CropLeft = _state.SavedPlacement.CropLeft,
                        CropTop = _state.SavedPlacement.CropTop,
                        CropRight = _state.SavedPlacement.CropRight,
                        CropBottom = _state.SavedPlacement.CropBottom,
                        BoundsType = _state.SavedPlacement.BoundsType,
                        BoundsAlignment = _state.SavedPlacement.BoundsAlignment,
                        BoundsWidth = _state.SavedPlacement.BoundsWidth,
                        BoundsHeight = _state.SavedPlacement.BoundsHeight
                    },
                SavedSceneItemIndex = _state.SavedSceneItemIndex
            };
        }

        private async void ShowPlacementTestButton_Click(object sender, RoutedEventArgs e)
        {
            if (_showPlacementTestAsync == null)
            {
                MessageBox.Show("Placement test is unavailable in this view.", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Same checks as StartGameButton_Click, minus the player name, since the test only
            // needs to know where to put the source.
            if (string.IsNullOrWhiteSpace(_state.SourceName))
            {
                MessageBox.Show("Enter a browser source name first.", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!_state.UseCurrentScene && string.IsNullOrWhiteSpace(_state.SceneName))
            {
                MessageBox.Show("Enter or select an OBS scene first (or enable 'Use current OBS program scene').", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Exceptions from the callback are caught and shown, because an exception escaping
                // an async void handler would not be observed by any caller.
                await _showPlacementTestAsync(BuildPlacementSnapshot());
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to show placement test source.\n\n{ex.Message}", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void SavePlacementButton_Click(object sender, RoutedEventArgs e)
        {
            if (_capturePlacementAsync == null)
            {
                MessageBox.Show("Placement capture is unavailable in this view.", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(_state.SourceName))
            {
                MessageBox.Show("Enter a browser source name first.", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!_state.UseCurrentScene && string.IsNullOrWhiteSpace(_state.SceneName))
            {
                MessageBox.Show("Enter or select an OBS scene first (or enable 'Use current OBS program scene').", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The capture sees the current saved placement, if any, through the snapshot.
                var placement = await _capturePlacementAsync(BuildPlacementSnapshot());
                if (placement == null)
                {
                    MessageBox.Show(
                        "Could not read the test source transform from OBS. Make sure the test source is visible in the selected scene.",
                        "Pick a Card",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // A successful capture stores the transform and scene item index and turns
                // UseSavedPlacement on in both the state and the checkbox.
                _state.SavedPlacement = placement.Transform;
                _state.SavedSceneItemIndex = placement.SceneItemIndex;
                _state.UseSavedPlacement = true;
                UseSavedPlacementCheckBox.IsChecked = true;

                // Size is taken from the capture only when both dimensions are positive; a zero or
                // negative width or height keeps the current size.
                if (placement.SourceWidth > 0 && placement.SourceHeight > 0)
                {
                    _state.Width = placement.SourceWidth;
                    _state.Height = placement.SourceHeight;
                }

                UpdatePlacementStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to save placement.\n\n{ex.Message}", "Pick a Card", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The saved placement, its index and the use flag are all reset together, so no flag can
        /// point at a cleared placement.
        /// </summary>
        private void ClearPlacementButton_Click(object sender, RoutedEventArgs e)
        {
            _state.SavedPlacement = null;
            _state.SavedSceneItemIndex = null;
            _state.UseSavedPlacement = false;
            UseSavedPlacementCheckBox.IsChecked = false;
            UpdatePlacementStatus();
        }
    }
}
