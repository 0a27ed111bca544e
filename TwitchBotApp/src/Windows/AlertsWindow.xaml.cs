/*
 * A settings panel for the bot's stream alerts. It edits a private copy of the alert settings: the
 * OBS scene, source, size and saved placement, plus the follow, subscribe, gift sub, cheer and
 * raid alerts. The constructor clones the incoming settings, builds the shared video and sound
 * option lists and copies the values into the controls. The Loaded handler then tries to prefill
 * the canvas size and refresh the scene list. Saving, testing and placement preview all go through
 * TryBuildSettings, which reads the controls into a fresh clone of the working copy and validates
 * it. Placement capture and clearing are the only actions that change the working copy itself, so
 * those changes travel to the host through that clone.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows
{
    public partial class AlertsWindow : UserControl, IAutoSaveView
    {
        /// <summary>
        /// Raised with a freshly built clone, never with _workingSettings itself. This happens on a
        /// successful TryAutoSave and also just before a test alert runs.
        /// </summary>
        public event EventHandler<AlertsSettings>? Saved;
        /// <summary>
        /// Raised only by the Close button; closing the view is left entirely to whoever handles
        /// this event.
        /// </summary>
        public event EventHandler? CloseRequested;

        /// <summary>
        /// The view's own copy of the settings, and the base of every clone made in
        /// TryBuildSettings. Fields with no control of their own, such as SavedPlacement and
        /// SavedSceneItemIndex, reach saved results only through this object. Values typed into the
        /// form are written to the clones, never back here.
        /// </summary>
        private readonly AlertsSettings _workingSettings;
        /// <summary>
        /// Optional host callback. When it is null, the matching button or load step returns
        /// without doing anything, so the view also works with no OBS connection.
        /// </summary>
        private readonly Func<Task<IReadOnlyList<string>>>? _loadScenesAsync;
        private readonly Func<Task<(int Width, int Height)?>>? _loadCanvasSizeAsync;
        private readonly Func<AlertsSettings, Task>? _showPlacementTestAsync;
        private readonly Func<AlertsSettings, Task<(ObsSceneItemTransform? HorizontalTransform, int? SceneItemIndex)?>>? _capturePlacementAsync;
        private readonly Func<TwitchAlertEventType, Task>? _testAsync;
        /// <summary>
        /// Scene names given at construction, with blank entries removed and case-insensitive
        /// duplicates dropped; for example ["Main", "main", " "] becomes ["Main"].
        /// </summary>
        private readonly List<string> _initialScenes;
        /// <summary>
        /// One list instance shared as ItemsSource by all five video combo boxes; the sound list
        /// below is shared the same way.
        /// </summary>
        private readonly List<NamedAssetOption> _videoOptions;
        private readonly List<NamedAssetOption> _soundOptions;

        public AlertsWindow(
            AlertsSettings settings,
            IEnumerable<VideoAsset> videos,
            IEnumerable<SoundAsset> sounds,
            Func<Task<IReadOnlyList<string>>>? loadScenesAsync = null,
            Func<Task<(int Width, int Height)?>>? loadCanvasSizeAsync = null,
            IEnumerable<string>? initialScenes = null,
            Func<AlertsSettings, Task>? showPlacementTestAsync = null,
            Func<AlertsSettings, Task<(ObsSceneItemTransform? HorizontalTransform, int? SceneItemIndex)?>>? capturePlacementAsync = null,
            Func<TwitchAlertEventType, Task>? testAsync = null)
        {
            // Cloning keeps edits away from the caller's object until Saved is raised; a null
            // settings argument starts from defaults instead.
            _workingSettings = settings?.Clone() ?? new AlertsSettings();
            _loadScenesAsync = loadScenesAsync;
            _loadCanvasSizeAsync = loadCanvasSizeAsync;
            _showPlacementTestAsync = showPlacementTestAsync;
            _capturePlacementAsync = capturePlacementAsync;
            _testAsync = testAsync;
            _initialScenes = initialScenes?
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();
            // Video options get no "(none)" entry because Video mode requires a VideoId. Sound
            // options get an empty-Id "(none)" entry so a sound can be left unset.
            _videoOptions = BuildAssetOptions(videos, includeNone: false);
            _soundOptions = BuildAssetOptions(sounds, includeNone: true);

            // Every named control is created here, so all control access below must come after
            // this call.
            InitializeComponent();

            // ItemsSource is replaced only when there are scenes to show; otherwise the combo box
            // keeps whatever the markup gave it.
            if (_initialScenes.Count > 0)
            {
                SceneComboBox.ItemsSource = _initialScenes;
            }

            // Binding comes before LoadSettings so the option lists are already in place when
            // LoadSettings sets SelectedValue on the video and sound combo boxes.
            BindAssetOptions();
            LoadSettings();

            // OBS queries are deferred until the control is loaded; the enable and visibility
            // states below are synced right away from the values just loaded.
            Loaded += AlertsWindow_Loaded;
            UpdateSceneInputs();
            UpdateSizeInputs();
            UpdateVisualModePanels();
        }

        /// <summary>
        /// An async void event handler: the canvas prefill runs first, then a silent scene refresh.
        /// Both callees catch their own exceptions, so nothing escapes this handler.
        /// </summary>
        private async void AlertsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // If pre-fill-from-canvas is enabled, populate width/height from OBS canvas.
            if (UseCanvasSizeCheckBox.IsChecked == true)
            {
                await TryPrefillCanvasSizeAsync();
            }

            await RefreshScenesAsync(showErrors: false);
        }

        /// <summary>
        /// Accepts any asset type but only recognises VideoAsset and SoundAsset; other types and
        /// assets with a blank Id are skipped. A blank Name is shown as a placeholder, e.g. a video
        /// with Id "v1" and no name lists as "(unnamed video)".
        /// </summary>
        private static List<NamedAssetOption> BuildAssetOptions<TAsset>(IEnumerable<TAsset>? assets, bool includeNone)
        {
            var options = new List<NamedAssetOption>();
            if (includeNone)
            {
                // The empty Id lines up with ApplyEventSettings mapping a null SoundId to
                // string.Empty, so unset sounds select this entry.
                options.Add(new NamedAssetOption(string.Empty, "(none)"));
            }

            foreach (var asset in assets ?? Enumerable.Empty<TAsset>())
            {
                switch (asset)
                {
                    case VideoAsset video when !string.IsNullOrWhiteSpace(video.Id):
                        options.Add(new NamedAssetOption(video.Id, string.IsNullOrWhiteSpace(video.Name) ? "(unnamed video)" : video.Name));
                        break;
                    case SoundAsset sound when !string.IsNullOrWhiteSpace(sound.Id):
                        options.Add(new NamedAssetOption(sound.Id, string.IsNullOrWhiteSpace(sound.Name) ? "(unnamed sound)" : sound.Name));
                        break;
                }
            }

            return options;
        }

        private void BindAssetOptions()
        {
            FollowVideoComboBox.ItemsSource = _videoOptions;
            SubscribeVideoComboBox.ItemsSource = _videoOptions;
            GiftSubVideoComboBox.ItemsSource = _videoOptions;
            CheerVideoComboBox.ItemsSource = _videoOptions;
            RaidVideoComboBox.ItemsSource = _videoOptions;

            FollowSoundComboBox.ItemsSource = _soundOptions;
            SubscribeSoundComboBox.ItemsSource = _soundOptions;
            GiftSubSoundComboBox.ItemsSource = _soundOptions;
            CheerSoundComboBox.ItemsSource = _soundOptions;
            RaidSoundComboBox.ItemsSource = _soundOptions;
        }

        /// <summary>
        /// Copies the working settings into the controls. Width and Height go through plain
        /// ToString, so they read back through TryReadInt on save.
        /// </summary>
        private void LoadSettings()
        {
            UseCurrentSceneCheckBox.IsChecked = _workingSettings.UseCurrentScene;
            SceneComboBox.Text = _workingSettings.SceneName;
            SourceNameTextBox.Text = _workingSettings.SourceName;
            UseCanvasSizeCheckBox.IsChecked = _workingSettings.UseCanvasSize;
            WidthTextBox.Text = _workingSettings.Width.ToString();
            HeightTextBox.Text = _workingSettings.Height.ToString();
            UseSavedPlacementCheckBox.IsChecked = _workingSettings.UseSavedPlacement;
            UpdatePlacementStatus();

            ApplyEventSettings(
                _workingSettings.Follow,
                FollowEnabledCheckBox,
                FollowVisualModeComboBox,
                FollowImagePathTextBox,
                FollowVideoComboBox,
                FollowSoundComboBox,
                FollowDisplaySecondsTextBox);

            ApplyEventSettings(
                _workingSettings.Subscribe,
                SubscribeEnabledCheckBox,
                SubscribeVisualModeComboBox,
                SubscribeImagePathTextBox,
                SubscribeVideoComboBox,
                SubscribeSoundComboBox,
                SubscribeDisplaySecondsTextBox);

            ApplyEventSettings(
                _workingSettings.GiftSub,
                GiftSubEnabledCheckBox,
                GiftSubVisualModeComboBox,
                GiftSubImagePathTextBox,
                GiftSubVideoComboBox,
                GiftSubSoundComboBox,
                GiftSubDisplaySecondsTextBox);

            ApplyEventSettings(
                _workingSettings.Cheer,
                CheerEnabledCheckBox,
                CheerVisualModeComboBox,
                CheerImagePathTextBox,
                CheerVideoComboBox,
                CheerSoundComboBox,
                CheerDisplaySecondsTextBox);

            ApplyEventSettings(
                _workingSettings.Raid,
                RaidEnabledCheckBox,
                RaidVisualModeComboBox,
                RaidImagePathTextBox,
                RaidVideoComboBox,
                RaidSoundComboBox,
                RaidDisplaySecondsTextBox);
        }

        /// <summary>
        /// Null ids are turned into empty strings before selection, so a missing sound matches
        /// "(none)". A missing video matches no entry, because the video list has none with an
        /// empty Id.
        /// </summary>
        private static void ApplyEventSettings(
            AlertEventSettings settings,
            CheckBox enabledCheckBox,
            ComboBox modeComboBox,
            TextBox imagePathTextBox,
            ComboBox videoComboBox,
            ComboBox soundComboBox,
            TextBox displaySecondsTextBox)
        {
            enabledCheckBox.IsChecked = settings.Enabled;
            SelectVisualMode(modeComboBox, settings.VisualMode);
            imagePathTextBox.Text = settings.ImagePath ?? string.Empty;
            videoComboBox.SelectedValue = settings.VideoId ?? string.Empty;
            soundComboBox.SelectedValue = settings.SoundId ?? string.Empty;
            displaySecondsTextBox.Text = settings.DisplaySeconds.ToString();
        }

        /// <summary>
        /// Selects the item whose Tag is the given AlertVisualMode. If no item matches, it falls
        /// back to the first item, so an unknown mode still shows some selection.
        /// </summary>
        private static void SelectVisualMode(ComboBox comboBox, AlertVisualMode mode)
        {
            foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is AlertVisualMode tagMode && tagMode == mode)
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Overwrites the width and height text with the OBS canvas size. It keeps the existing
        /// text when there is no callback, when the callback returns null, or when it throws.
        /// </summary>
        private async Task TryPrefillCanvasSizeAsync()
        {
            if (_loadCanvasSizeAsync is null)
            {
                return;
            }

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the text box writes below
                // need.
                var canvasSize = await _loadCanvasSizeAsync().ConfigureAwait(true);
                if (canvasSize is null)
                {
                    return;
                }

                WidthTextBox.Text = canvasSize.Value.Width.ToString();
                HeightTextBox.Text = canvasSize.Value.Height.ToString();
            }
            catch
            {
                // Leave existing values in place if OBS isn't reachable.
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            TryAutoSave();
        }

        /// <summary>
        /// Builds and validates the form, showing a message box for the first problem. On failure
        /// it returns false and raises nothing; on success it hands the result to Saved.
        /// </summary>
        public bool TryAutoSave()
        {
            if (!TryBuildSettings(showErrors: true, out var result))
            {
                return false;
            }

            Saved?.Invoke(this, result);
            return true;
        }

        /// <summary>
        /// The out value is always assigned, as a clone of _workingSettings. Checks run in order:
        /// scene, source, size, then each alert. The first failure returns false, leaving result as
        /// the untouched clone, and the form values are copied in only after every check passes.
        /// </summary>
        private bool TryBuildSettings(bool showErrors, out AlertsSettings result)
        {
            result = _workingSettings.Clone();

            var useCurrentScene = UseCurrentSceneCheckBox.IsChecked == true;
            var sceneName = SceneComboBox.Text?.Trim() ?? string.Empty;
            var sourceName = SourceNameTextBox.Text?.Trim() ?? string.Empty;
            var useCanvasSize = UseCanvasSizeCheckBox.IsChecked == true;
            var useSavedPlacement = UseSavedPlacementCheckBox.IsChecked == true;

            // A scene name is required only when the current OBS scene is not being used.
            if (!useCurrentScene && string.IsNullOrWhiteSpace(sceneName))
            {
                if (showErrors)
                {
                    MessageBox.Show("Enter or select an OBS scene name.", "Alerts", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }

            if (string.IsNullOrWhiteSpace(sourceName))
            {
                if (showErrors)
                {
                    MessageBox.Show("Enter a browser source name to create and update in OBS.", "Alerts", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }

            // When using canvas size, width/height textboxes are disabled but hold the pre-filled
            // (or previously saved) values. Read them regardless so nothing is lost on save.
            var width = result.Width;
            var height = result.Height;
            // In canvas mode each dimension is optional: text that doesn't parse keeps the
            // previous saved value, and parsed values are clamped, e.g. "20000" is saved as 16384
            // and "abc" keeps result.Width.
            if (useCanvasSize)
            {
                if (TryReadInt(WidthTextBox.Text, 1, 16384, out var canvasWidth))
                {
                    width = canvasWidth;
                }
                if (TryReadInt(HeightTextBox.Text, 1, 16384, out var canvasHeight))
                {
                    height = canvasHeight;
                }
            }
            else
            {
                // In manual mode both fields must parse, but out-of-range numbers are clamped
                // rather than rejected, e.g. "0" becomes 1. The short-circuit means a bad width
                // skips reading the height.
                if (!TryReadInt(WidthTextBox.Text, 1, 16384, out width) ||
                    !TryReadInt(HeightTextBox.Text, 1, 16384, out height))
                {
                    if (showErrors)
                    {
                        MessageBox.Show("Width and height must be valid numbers.", "Alerts", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return false;
                }
            }

            // Every alert is built even when disabled, so its fields are kept for later.
            var followSettings = BuildEventSettings(
                FollowEnabledCheckBox,
                FollowVisualModeComboBox,
                FollowImagePathTextBox,
                FollowVideoComboBox,
                FollowSoundComboBox,
                FollowDisplaySecondsTextBox);

            var subscribeSettings = BuildEventSettings(
                SubscribeEnabledCheckBox,
                SubscribeVisualModeComboBox,
                SubscribeImagePathTextBox,
                SubscribeVideoComboBox,
                SubscribeSoundComboBox,
                SubscribeDisplaySecondsTextBox);

            var giftSubSettings = BuildEventSettings(
                GiftSubEnabledCheckBox,
                GiftSubVisualModeComboBox,
                GiftSubImagePathTextBox,
                GiftSubVideoComboBox,
                GiftSubSoundComboBox,
                GiftSubDisplaySecondsTextBox);

            var cheerSettings = BuildEventSettings(
                CheerEnabledCheckBox,
                CheerVisualModeComboBox,
                CheerImagePathTextBox,
                CheerVideoComboBox,
                CheerSoundComboBox,
                CheerDisplaySecondsTextBox);

            var raidSettings = BuildEventSettings(
                RaidEnabledCheckBox,
                RaidVisualModeComboBox,
                RaidImagePathTextBox,
                RaidVideoComboBox,
                RaidSoundComboBox,
                RaidDisplaySecondsTextBox);

            // The || chain stops at the first invalid alert, so at most one message box appears,
            // checked in the order Follow, Subscription, Gift Sub, Cheer, Raid.
            if (!ValidateEventSettings(followSettings, "Follow", showErrors) ||
                !ValidateEventSettings(subscribeSettings, "Subscription", showErrors) ||
                !ValidateEventSettings(giftSubSettings, "Gift Sub", showErrors) ||
                !ValidateEventSettings(cheerSettings, "Cheer", showErrors) ||
                !ValidateEventSettings(raidSettings, "Raid", showErrors))
            {
                return false;
            }

            result.UseCurrentScene = useCurrentScene;
            result.SceneName = sceneName;
            result.SourceName = sourceName;
            result.UseCanvasSize = useCanvasSize;
            result.Width = width;
            result.Height = height;
            // A checked box with no captured placement is stored as false, so UseSavedPlacement is
            // never true without a SavedPlacement.
            result.UseSavedPlacement = useSavedPlacement && result.SavedPlacement is not null;
            result.Follow = followSettings;
            result.Subscribe = subscribeSettings;
            result.GiftSub = giftSubSettings;
            result.Cheer = cheerSettings;
            result.Raid = raidSettings;

            return true;
        }

        /// <summary>
        /// Display seconds are clamped to 1–600. Because TryReadInt clamps any number it parses,
        /// the fallback of 6 applies only to text that doesn't parse: "0" gives 1, "900" gives 600
        /// and "abc" gives 6.
        /// </summary>
        private static AlertEventSettings BuildEventSettings(
            CheckBox enabledCheckBox,
            ComboBox modeComboBox,
            TextBox imagePathTextBox,
            ComboBox videoComboBox,
            ComboBox soundComboBox,
            TextBox displaySecondsTextBox)
        {
            TryReadInt(displaySecondsTextBox.Text, 1, 600, out var displaySeconds);
            return new AlertEventSettings
            {
                Enabled = enabledCheckBox.IsChecked == true,
                VisualMode = GetSelectedVisualMode(modeComboBox),
                ImagePath = imagePathTextBox.Text?.Trim() ?? string.Empty,
                VideoId = videoComboBox.SelectedValue as string ?? string.Empty,
                SoundId = soundComboBox.SelectedValue as string ?? string.Empty,
                DisplaySeconds = displaySeconds <= 0 ? 6 : displaySeconds
            };
        }

        /// <summary>
        /// Returns None when nothing is selected or the selected item's Tag is not an
        /// AlertVisualMode.
        /// </summary>
        private static AlertVisualMode GetSelectedVisualMode(ComboBox comboBox)
        {
            return comboBox.SelectedItem is ComboBoxItem item && item.Tag is AlertVisualMode mode
                ? mode
                : AlertVisualMode.None;
        }

        /// <summary>
        /// A disabled alert always passes. Image mode needs a non-blank path to a file that exists
        /// at the moment of checking, and Video mode needs a VideoId. Other modes, and the sound
        /// choice, are not checked.
        /// </summary>
        private static bool ValidateEventSettings(AlertEventSettings settings, string label, bool showErrors)
        {
            if (!settings.Enabled)
            {
                return true;
            }

            if (settings.VisualMode == AlertVisualMode.Image)
            {
                if (string.IsNullOrWhiteSpace(settings.ImagePath))
                {
                    if (showErrors)
                    {
                        MessageBox.Show($"{label} alert is set to Image but no image file was selected.", "Alerts", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return false;
                }

                // File.Exists also returns false for paths that can't be accessed, so those give
                // the same "not found" message.
                if (!File.Exists(settings.ImagePath))
                {
                    if (showErrors)
                    {
                        MessageBox.Show($"{label} alert image file was not found.", "Alerts", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return false;
                }
            }

            if (settings.VisualMode == AlertVisualMode.Video && string.IsNullOrWhiteSpace(settings.VideoId))
            {
                if (showErrors)
                {
                    MessageBox.Show($"{label} alert is set to Video but no video was selected.", "Alerts", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }

            return true;
        }

        private async void RefreshScenesButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshScenesAsync(showErrors: true);
        }

        /// <summary>
        /// Both controls are disabled while OBS is queried. In the finally block the button is
        /// always re-enabled, but the combo box only when a specific scene is in use.
        /// </summary>
        private async Task RefreshScenesAsync(bool showErrors)
        {
            if (_loadScenesAsync is null)
            {
                return;
            }

            try
            {
                RefreshScenesButton.IsEnabled = false;
                SceneComboBox.IsEnabled = false;

                // Null from the callback is treated as an empty list; the list is filtered the
                // same way as the initial scenes.
                var scenes = (await _loadScenesAsync().ConfigureAwait(true))
                    ?.Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>();

                // Without this, replacing ItemsSource with an empty list could drop the typed
                // name; for example, no scenes plus the text "Gaming" yields ["Gaming"].
                if (scenes.Count == 0 && !string.IsNullOrWhiteSpace(SceneComboBox.Text))
                {
                    scenes.Add(SceneComboBox.Text);
                }

                SceneComboBox.ItemsSource = scenes;

                if (!string.IsNullOrWhiteSpace(SceneComboBox.Text))
                {
                    // The match ignores case, so the text "main" selects the listed "Main". When
                    // nothing matches, the text is left as it is.
                    var currentSelection = scenes.FirstOrDefault(s => string.Equals(s, SceneComboBox.Text, StringComparison.OrdinalIgnoreCase));
                    if (currentSelection is not null)
                    {
                        SceneComboBox.SelectedItem = currentSelection;
                    }
                }
                else if (scenes.Count > 0)
                {
                    // Picks the first scene only when no name was entered at all.
                    SceneComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // The refresh on Loaded passes false and stays silent; the button click passes
                // true and reports the failure.
                if (showErrors)
                {
                    MessageBox.Show("Unable to load OBS scenes.\n\n" + ex.Message, "Alerts", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                RefreshScenesButton.IsEnabled = true;
                SceneComboBox.IsEnabled = UseCurrentSceneCheckBox.IsChecked != true;
            }
        }

        private void UseCurrentSceneCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSceneInputs();
        }

        private void UseCanvasSizeCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSizeInputs();
            if (UseCanvasSizeCheckBox.IsChecked == true)
            {
                // Fire-and-forget prefill, discarded on purpose. TryPrefillCanvasSizeAsync catches
                // its own exceptions, so nothing is left unobserved.
                _ = TryPrefillCanvasSizeAsync();
            }
        }

        private void UpdateSceneInputs()
        {
            var useCurrentScene = UseCurrentSceneCheckBox.IsChecked == true;
            SceneComboBox.IsEnabled = !useCurrentScene;
            RefreshScenesButton.IsEnabled = !useCurrentScene;
        }

        private void UpdateSizeInputs()
        {
            var useCanvasSize = UseCanvasSizeCheckBox.IsChecked == true;
            WidthTextBox.IsEnabled = !useCanvasSize;
            HeightTextBox.IsEnabled = !useCanvasSize;
        }

        /// <summary>
        /// Previews the placement using the current form values after full validation; it neither
        /// raises Saved nor changes the working copy.
        /// </summary>
        private async void ShowPlacementTestButton_Click(object sender, RoutedEventArgs e)
        {
            if (_showPlacementTestAsync is null)
            {
                return;
            }

            if (!TryBuildSettings(showErrors: true, out var settings))
            {
                return;
            }

            try
            {
                await _showPlacementTestAsync(settings).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to show placement test.\n\n" + ex.Message, "Alerts", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Captures the placement from OBS into _workingSettings rather than raising Saved. It
        /// reaches the host on the next save or test because TryBuildSettings clones
        /// _workingSettings.
        /// </summary>
        private async void SavePlacementButton_Click(object sender, RoutedEventArgs e)
        {
            if (_capturePlacementAsync is null)
            {
                return;
            }

            if (!TryBuildSettings(showErrors: true, out var settings))
            {
                return;
            }

            try
            {
                var captured = await _capturePlacementAsync(settings).ConfigureAwait(true);
                if (captured is null)
                {
                    MessageBox.Show("No placement could be captured from OBS.", "Alerts", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                _workingSettings.SavedPlacement = captured.Value.HorizontalTransform;
                _workingSettings.SavedSceneItemIndex = captured.Value.SceneItemIndex;
                // The box is checked only when a transform came back; a capture carrying only a
                // scene item index leaves it unchecked.
                UseSavedPlacementCheckBox.IsChecked = _workingSettings.SavedPlacement is not null;
                UpdatePlacementStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to save placement.\n\n" + ex.Message, "Alerts", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Clearing takes effect only in the working copy; the host's stored placement changes on
        /// the next save.
        /// </summary>
        private void ClearPlacementButton_Click(object sender, RoutedEventArgs e)
        {
            _workingSettings.SavedPlacement = null;
            _workingSettings.SavedSceneItemIndex = null;
            UseSavedPlacementCheckBox.IsChecked = false;
            UpdatePlacementStatus();
        }

        /// <summary>
        /// Three states: nothing saved; saved with an index, e.g. "Placement saved (scene item
        /// index 3)."; or saved without one.
        /// </summary>
        private void UpdatePlacementStatus()
        {
            PlacementStatusTextBlock.Text = _workingSettings.SavedPlacement is null
                ? "No placement saved."
                : _workingSettings.SavedSceneItemIndex is int idx
                    ? $"Placement saved (scene item index {idx})."
                    : "Placement saved.";
        }

        private void VisualModeComboBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdateVisualModePanels();
        }

        /// <summary>
        /// All five alerts are refreshed on any mode change, since one handler serves every
        /// visual-mode combo box.
        /// </summary>
        private void UpdateVisualModePanels()
        {
            UpdateModePanels(FollowVisualModeComboBox, FollowImagePanel, FollowVideoPanel, FollowDisplaySecondsTextBox);
            UpdateModePanels(SubscribeVisualModeComboBox, SubscribeImagePanel, SubscribeVideoPanel, SubscribeDisplaySecondsTextBox);
            UpdateModePanels(GiftSubVisualModeComboBox, GiftSubImagePanel, GiftSubVideoPanel, GiftSubDisplaySecondsTextBox);
            UpdateModePanels(CheerVisualModeComboBox, CheerImagePanel, CheerVideoPanel, CheerDisplaySecondsTextBox);
            UpdateModePanels(RaidVisualModeComboBox, RaidImagePanel, RaidVideoPanel, RaidDisplaySecondsTextBox);
        }

        /// <summary>
        /// The image panel shows only in Image mode and the video panel only in Video mode. Display
        /// seconds can be edited only in Image mode, but the value is still built and saved in the
        /// other modes.
        /// </summary>
        private static void UpdateModePanels(ComboBox modeComboBox, FrameworkElement imagePanel, FrameworkElement videoPanel, TextBox displaySecondsTextBox)
        {
            var mode = GetSelectedVisualMode(modeComboBox);
            imagePanel.Visibility = mode == AlertVisualMode.Image ? Visibility.Visible : Visibility.Collapsed;
            videoPanel.Visibility = mode == AlertVisualMode.Video ? Visibility.Visible : Visibility.Collapsed;
            displaySecondsTextBox.IsEnabled = mode == AlertVisualMode.Image;
        }

        /// <summary>
        /// The button's Tag must name an AlertsSettings property such as "Follow". Any other tag,
        /// or a cancelled dialog, leaves every path unchanged. The file is only checked later, by
        /// validation.
        /// </summary>
        private void BrowseImageButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string alertProperty })
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = "Image Files|*.png;*.jpg;*.jpeg;*.gif;*.webp|All Files|*.*",
                Title = "Select an alert image"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            switch (alertProperty)
            {
                case nameof(AlertsSettings.Follow):
                    FollowImagePathTextBox.Text = dialog.FileName;
                    break;
                case nameof(AlertsSettings.Subscribe):
                    SubscribeImagePathTextBox.Text = dialog.FileName;
                    break;
                case nameof(AlertsSettings.GiftSub):
                    GiftSubImagePathTextBox.Text = dialog.FileName;
                    break;
                case nameof(AlertsSettings.Cheer):
                    CheerImagePathTextBox.Text = dialog.FileName;
                    break;
                case nameof(AlertsSettings.Raid):
                    RaidImagePathTextBox.Text = dialog.FileName;
                    break;
            }
        }

        /// <summary>
        /// The button's Tag must be a TwitchAlertEventType. The whole form has to validate, and
        /// then the tested alert is checked again as though it were enabled. Only after that is
        /// Saved raised, then the test runs.
        /// </summary>
        private async void TestAlertButton_Click(object sender, RoutedEventArgs e)
        {
            if (_testAsync is null || sender is not Button { Tag: TwitchAlertEventType alertType })
            {
                return;
            }

            if (!TryBuildSettings(showErrors: true, out var settings))
            {
                return;
            }

            // An alert type with no mapping gives null settings, and the click is ignored without
            // a message.
            var (eventSettings, label) = GetEventSettingsForAlertType(settings, alertType);
            if (eventSettings is null || !ValidateEventSettingsForPreview(eventSettings, label))
            {
                return;
            }

            // Persist alert settings before running the test so the overlay can read the current config.
            Saved?.Invoke(this, settings);

            try
            {
                await _testAsync(alertType).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to test alert.\n\n" + ex.Message, "Alerts", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The labels match those used in TryBuildSettings, so the validation messages read the
        /// same in both paths.
        /// </summary>
        private static (AlertEventSettings? Settings, string Label) GetEventSettingsForAlertType(AlertsSettings settings, TwitchAlertEventType alertType)
        {
            return alertType switch
            {
                TwitchAlertEventType.Follow => (settings.Follow, "Follow"),
                TwitchAlertEventType.Subscribe => (settings.Subscribe, "Subscription"),
                TwitchAlertEventType.GiftSub => (settings.GiftSub, "Gift Sub"),
                TwitchAlertEventType.Cheer => (settings.Cheer, "Cheer"),
                TwitchAlertEventType.Raid => (settings.Raid, "Raid"),
                _ => (null, "Alert")
            };
        }

        /// <summary>
        /// The clone keeps the Enabled flag unchanged in the settings that are passed to Saved
        /// afterwards.
        /// </summary>
        private static bool ValidateEventSettingsForPreview(AlertEventSettings settings, string label)
        {
            // Test should work even when the alert is disabled in overall behavior.
            var preview = settings.Clone();
            preview.Enabled = true;
            return ValidateEventSettings(preview, label, showErrors: true);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns false, with value 0, for text that doesn't parse, including null. A number that
        /// parses is clamped into [min, max] and returns true, so callers never see a rejected
        /// out-of-range number.
        /// </summary>
        private static bool TryReadInt(string raw, int min, int max, out int value)
        {
            if (!int.TryParse(raw, out value))
            {
                return false;
            }

            value = Math.Clamp(value, min, max);
            return true;
        }

        /// <summary>
        /// Id is the stored value and Name the display text. Being a record, two options with the
        /// same Id and Name compare equal.
        /// </summary>
        private sealed record NamedAssetOption(string Id, string Name);
    }
}
