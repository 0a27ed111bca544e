/*
 * Edits a video library and its OBS playback settings as a WPF control. It hands results to its
 * host through events and snapshot properties instead of changing the objects it was given.
 * Incoming assets and settings are taken through Clone, edits apply to the Videos collection, and
 * TrySave validates names and settings before setting UpdatedVideos and UpdatedSettings and
 * raising Saved. An import copies a file into storage at once, so the control tracks copies that
 * no save has accepted yet and deletes them on remove, cancel, unload or dispose. Files of removed
 * saved entries wait until a save succeeds. OBS work goes through optional delegates: preview,
 * placement test and capture show an "unavailable" message when theirs is null, while scene and
 * canvas loading just return; placement changes are published at once through SettingsSaved and
 * VideosUpdated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp.Windows
{
    public partial class VideosWindow : UserControl, IAutoSaveView, IDisposable
    {
        private readonly VideoStorageService _videoStorage;
        /// <summary>
        /// Baseline copy of the incoming settings. Nothing in this class modifies it, so every
        /// settings build starts from it and keeps its Width, Height and placement values wherever
        /// the form gives nothing usable.
        /// </summary>
        private readonly VideoSettings _workingSettings;
        /// <summary>
        /// Optional host callbacks. The scene and canvas loaders run on load and on request, the
        /// rest from buttons.
        /// </summary>
        private readonly Func<System.Threading.Tasks.Task<IReadOnlyList<string>>>? _loadScenesAsync;
        private readonly Func<System.Threading.Tasks.Task<(int Width, int Height)?>>? _loadCanvasSizeAsync;
        private readonly Func<VideoSettings, VideoAsset, System.Threading.Tasks.Task>? _showPlacementTestAsync;
        private readonly Func<VideoSettings, System.Threading.Tasks.Task<VideoPlacement?>>? _capturePlacementAsync;
        private readonly Func<VideoAsset, System.Threading.Tasks.Task>? _previewAsync;
        private readonly List<string> _initialScenes;
        /// <summary>
        /// Library files of removed entries that an earlier save already accepted. Only a
        /// successful TrySave deletes them, so cancelling leaves them on disk.
        /// </summary>
        private readonly HashSet<string> _filesToDelete = new();
        /// <summary>
        /// Files copied into storage by ImportButton_Click that no successful save has accepted
        /// yet, compared ignoring case. RemoveButton_Click and Cleanup delete them, and TrySave
        /// forgets them once Saved has been raised.
        /// </summary>
        private readonly HashSet<string> _unsavedImportedFiles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Raised around programmatic writes to VideoNameTextBox so VideoNameTextBox_TextChanged
        /// does not copy that text back into an asset.
        /// </summary>
        private bool _suppressNameUpdate;
        /// <summary>
        /// While true, UseSavedPlacementCheckBox_Changed ignores the change, so loading a selection
        /// neither rewrites that asset's flag nor raises VideosUpdated.
        /// </summary>
        private bool _suppressPlacementUpdate;

        public VideosWindow(
            IEnumerable<VideoAsset> videos,
            VideoStorageService videoStorage,
            VideoSettings settings,
            Func<System.Threading.Tasks.Task<IReadOnlyList<string>>>? loadScenesAsync = null,
            Func<System.Threading.Tasks.Task<(int Width, int Height)?>>? loadCanvasSizeAsync = null,
            IEnumerable<string>? initialScenes = null,
            Func<VideoSettings, VideoAsset, System.Threading.Tasks.Task>? showPlacementTestAsync = null,
            Func<VideoSettings, System.Threading.Tasks.Task<VideoPlacement?>>? capturePlacementAsync = null,
            Func<VideoAsset, System.Threading.Tasks.Task>? previewAsync = null)
        {
            InitializeComponent();
            DataContext = this;
            _videoStorage = videoStorage;
            // A null settings argument falls back to a fresh VideoSettings, so later Clone calls
            // on _workingSettings always have an object.
            _workingSettings = settings?.Clone() ?? new VideoSettings();
            _loadScenesAsync = loadScenesAsync;
            _loadCanvasSizeAsync = loadCanvasSizeAsync;
            _showPlacementTestAsync = showPlacementTestAsync;
            _capturePlacementAsync = capturePlacementAsync;
            _previewAsync = previewAsync;
            // Drops blank names and removes duplicates ignoring case, keeping the first spelling;
            // for example ["Main", "main", " ", "Game"] becomes ["Main", "Game"]. A null argument
            // gives an empty list.
            _initialScenes = initialScenes?
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            // A null sequence counts as empty; each asset is added through Clone.
            foreach (var video in videos ?? Enumerable.Empty<VideoAsset>())
            {
                Videos.Add(video.Clone());
            }

            if (Videos.Count > 0)
            {
                // Selecting the first entry raises VideosListBox_SelectionChanged, which fills the
                // name, path and placement controls. With no entries the detail controls are reset
                // directly instead.
                VideosListBox.SelectedIndex = 0;
            }
            else
            {
                ClearSelectionDetails();
            }

            if (_initialScenes.Count > 0)
            {
                // Supplied scenes are offered right away; RefreshScenesAsync replaces the list
                // after load when a loader exists.
                SceneComboBox.ItemsSource = _initialScenes;
            }

            UseCurrentSceneCheckBox.IsChecked = _workingSettings.UseCurrentScene;
            SceneComboBox.Text = _workingSettings.SceneName;
            SourceNameTextBox.Text = _workingSettings.SourceName;
            UseCanvasSizeCheckBox.IsChecked = _workingSettings.UseCanvasSize;
            WidthTextBox.Text = _workingSettings.Width.ToString();
            HeightTextBox.Text = _workingSettings.Height.ToString();
            // Runs after the selection is made, so the status reflects the first asset. The next
            // two calls then enable or disable the scene and size inputs to match the checkboxes
            // just set.
            UpdatePlacementStatus();
            UpdateSceneInputs();
            UpdateSizeInputs();

            // Unloaded runs Cleanup, so unsaved imports are deleted whenever the control unloads,
            // not only on Cancel.
            Loaded += VideosWindow_Loaded;
            Unloaded += (_, _) => Cleanup();
        }

        private async void VideosWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Canvas prefill is awaited before the scene refresh, and neither shows errors at
            // load: prefill swallows failures and refresh gets showErrors false.
            if (UseCanvasSizeCheckBox.IsChecked == true)
            {
                await TryPrefillCanvasSizeAsync();
            }
            await RefreshScenesAsync(showErrors: false);
        }

        /// <summary>
        /// Writes the host-reported canvas size into the width and height boxes. A null delegate, a
        /// null result or an exception leaves the boxes as they were. These values matter because
        /// TryBuildSettingsFromInputs still reads the boxes in canvas mode.
        /// </summary>
        private async System.Threading.Tasks.Task TryPrefillCanvasSizeAsync()
        {
            if (_loadCanvasSizeAsync is null)
            {
                return;
            }

            try
            {
                var size = await _loadCanvasSizeAsync();
                if (!size.HasValue)
                {
                    return;
                }

                WidthTextBox.Text = size.Value.Width.ToString();
                HeightTextBox.Text = size.Value.Height.ToString();
            }
            catch
            {
                // keep defaults
            }
        }

        private void VideosListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (VideosListBox.SelectedItem is VideoAsset selected)
            {
                // The flag keeps VideoNameTextBox_TextChanged from writing the loaded name back
                // into the asset and refreshing the list on every selection change.
                _suppressNameUpdate = true;
                VideoNameTextBox.Text = selected.Name;
                _suppressNameUpdate = false;
                VideoFileTextBlock.Text = GetDisplayPath(selected);
                // Syncs the placement checkbox and status text to the newly selected asset.
                UpdatePlacementInputs(selected);
            }
            else
            {
                ClearSelectionDetails();
            }
        }

        private void ClearSelectionDetails()
        {
            // Both suppress flags are raised, so resetting these controls reaches no asset.
            _suppressNameUpdate = true;
            VideoNameTextBox.Text = string.Empty;
            _suppressNameUpdate = false;
            VideoFileTextBlock.Text = "No video selected.";
            _suppressPlacementUpdate = true;
            UseSavedPlacementCheckBox.IsChecked = false;
            _suppressPlacementUpdate = false;
            PlacementStatusTextBlock.Text = "No placement saved.";
        }

        private void VideoNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressNameUpdate)
            {
                return;
            }

            if (VideosListBox.SelectedItem is VideoAsset selected)
            {
                // The name is stored untrimmed as typed; TrySave checks blanks and duplicates on
                // trimmed names. Items.Refresh redraws the list so the edited name shows at once.
                selected.Name = VideoNameTextBox.Text ?? string.Empty;
                VideosListBox.Items.Refresh();
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (VideosListBox.SelectedItem is not VideoAsset selected)
            {
                return;
            }

            // Entries without a file name are just taken out of the list.
            if (!string.IsNullOrWhiteSpace(selected.FileName))
            {
                if (_unsavedImportedFiles.Remove(selected.FileName))
                {
                    // The import was discarded before save, so its file was never needed.
                    _videoStorage.DeleteFromLibrary(selected.FileName);
                }
                else
                {
                    // The file belongs to saved library state, so it is only queued for deletion.
                    // The next successful TrySave deletes it, and a cancel leaves it in place.
                    _filesToDelete.Add(selected.FileName);
                }
            }

            Videos.Remove(selected);
            // After a removal the first remaining entry is selected, not a neighbour of the
            // removed one.
            if (Videos.Count > 0)
            {
                VideosListBox.SelectedIndex = 0;
            }
            else
            {
                ClearSelectionDetails();
            }
        }

        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (VideosListBox.SelectedItem is not VideoAsset selected)
            {
                return;
            }

            if (_previewAsync is null)
            {
                MessageBox.Show("Preview is unavailable in this view.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Errors from the preview delegate are shown here because an async void handler has no
            // caller that could catch them.
            try
            {
                await _previewAsync(selected);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to play video.\n\n" + ex.Message, "Videos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RevealButton_Click(object sender, RoutedEventArgs e)
        {
            if (VideosListBox.SelectedItem is not VideoAsset selected)
            {
                return;
            }

            var path = GetActualPath(selected);
            // Checks that the file exists before launching Explorer on its folder.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show("Video file not found on disk.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    // The folder is quoted so a path with spaces reaches explorer.exe as one
                    // argument.
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{folder}\"");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open folder.\n\n" + ex.Message, "Videos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows "File not set." for a blank path; GetActualPath returns the raw value for
        /// existence checks.
        /// </summary>
        private string GetDisplayPath(VideoAsset video)
        {
            var path = _videoStorage.GetVideoPath(video);
            return string.IsNullOrWhiteSpace(path) ? "File not set." : path;
        }

        private string GetActualPath(VideoAsset video)
        {
            return _videoStorage.GetVideoPath(video);
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Video Files|*.mp4;*.webm;*.mkv;*.mov|All Files|*.*",
                Title = "Select a video"
            };

            if (dialog.ShowDialog() == true)
            {
                UploadFileTextBox.Text = dialog.FileName;
                // A name is suggested from the file only when the name box is empty, so a name
                // typed before browsing is kept.
                if (string.IsNullOrWhiteSpace(UploadNameTextBox.Text))
                {
                    UploadNameTextBox.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
                }
            }
        }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order (name, existing source file, name clash), and each failure
            // returns before anything is copied.
            var name = UploadNameTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Enter a display name for the video.", "Videos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var sourcePath = UploadFileTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                MessageBox.Show("Pick a video file to import.", "Videos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Compares the trimmed new name with stored names as they stand, ignoring case;
            // "Intro" clashes with an existing "intro".
            if (Videos.Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("A video with that name already exists. Choose a different name.", "Videos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string fileName;
            try
            {
                // The copy happens before the entry exists. The returned library file name is what
                // both the asset and the cleanup set store.
                fileName = _videoStorage.CopyIntoLibrary(sourcePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to import video.\n\n" + ex.Message, "Videos", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var video = new VideoAsset
            {
                Name = name,
                FileName = fileName
            };
            Videos.Add(video);
            // Tracked as unsaved, so a later Remove, Cancel, unload or dispose deletes the copy
            // unless a save succeeds first.
            _unsavedImportedFiles.Add(fileName);
            VideosListBox.SelectedItem = video;
            UploadNameTextBox.Clear();
            UploadFileTextBox.Clear();
            VideosTabControl.SelectedIndex = 0;

            // Import saves at once. If validation fails, for example on a missing source name, the
            // entry stays in the list and its file stays tracked until a later save or cleanup.
            TrySave();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            TrySave();
        }

        public bool TryAutoSave()
        {
            // Host entry point. It runs the same validation and publishing as the Save button,
            // message boxes included, and returns false on any failure.
            return TrySave();
        }

        private bool TrySave()
        {
            // Checks run in order (blank names, duplicate names, then settings), and the first
            // failure publishes nothing.
            if (Videos.Any(v => string.IsNullOrWhiteSpace(v.Name)))
            {
                MessageBox.Show("Every video in the library needs a display name.", "Videos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Groups by trimmed name ignoring case, so "Intro" and " intro " count as duplicates;
            // only the first duplicate group found is reported.
            var duplicate = Videos
                .GroupBy(v => v.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
            {
                MessageBox.Show("Duplicate video name detected: " + duplicate.Key, "Videos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!TryBuildSettingsFromInputs(showErrors: true, out var settings))
            {
                return false;
            }

            try
            {
                // The snapshots are set before Saved so handlers read the new state from
                // UpdatedVideos and UpdatedSettings.
                UpdatedVideos = Videos.Select(v => v.Clone()).ToArray();
                UpdatedSettings = settings;
                Saved?.Invoke(this, EventArgs.Empty);
                // Cleared only after Saved returns. If a Saved handler throws, the catch below
                // runs and the imports stay tracked for cleanup.
                _unsavedImportedFiles.Clear();
                // Queued files are deleted only after Saved, so a failed save leaves the stored
                // library with its files. If a delete throws, the queue keeps its contents and the
                // next save tries again.
                foreach (var fileName in _filesToDelete)
                {
                    _videoStorage.DeleteFromLibrary(fileName);
                }

                _filesToDelete.Clear();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to save videos.\n\n" + ex.Message, "Videos", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Deletes unsaved imports before asking the host to close. Queued deletions of saved
            // files are not carried out.
            Cleanup();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Discards the effect of an abandoned edit session: imports that were copied to
        /// disk but never saved are deleted again.
        /// </summary>
        private void Cleanup()
        {
            foreach (var fileName in _unsavedImportedFiles)
            {
                _videoStorage.DeleteFromLibrary(fileName);
            }
            _unsavedImportedFiles.Clear();
        }

        public void Dispose()
        {
            // Runs the same Cleanup as Unloaded. Cleanup empties its set, so later runs find
            // nothing left to delete.
            Cleanup();
        }

        private async void RefreshScenesButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshScenesAsync(showErrors: true);
        }

        private async System.Threading.Tasks.Task RefreshScenesAsync(bool showErrors)
        {
            // With no loader the combo box keeps its current items and text.
            if (_loadScenesAsync is null)
            {
                return;
            }

            try
            {
                // Both controls are disabled during the await to block edits and repeated
                // refreshes. The finally block then re-derives their state from the current-scene
                // checkbox, so they stay disabled when that box is checked.
                RefreshScenesButton.IsEnabled = false;
                SceneComboBox.IsEnabled = false;
                var scenes = await _loadScenesAsync() ?? new List<string>();
                var distinct = scenes
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // If the host returns nothing usable, the typed scene becomes the only item, so
                // the current choice stays selectable.
                if (distinct.Count == 0 && !string.IsNullOrWhiteSpace(SceneComboBox.Text))
                {
                    distinct.Add(SceneComboBox.Text);
                }

                SceneComboBox.ItemsSource = distinct;

                // Existing text is matched ignoring case so the host's spelling gets selected:
                // text "gameplay" with scenes ["Gameplay"] selects "Gameplay". With no text, the
                // first scene is selected.
                if (!string.IsNullOrWhiteSpace(SceneComboBox.Text))
                {
                    var match = distinct.FirstOrDefault(s => string.Equals(s, SceneComboBox.Text, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        SceneComboBox.SelectedItem = match;
                    }
                }
                else if (distinct.Count > 0)
                {
                    SceneComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // Load failures stay silent at startup and are shown only when the Refresh button
                // asked for them.
                if (showErrors)
                {
                    MessageBox.Show("Unable to load scenes from OBS.\n\n" + ex.Message, "Videos", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                UpdateSceneInputs();
            }
        }

        private void UseCurrentSceneCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSceneInputs();
        }

        private void UpdateSceneInputs()
        {
            // Using the current scene makes a named scene irrelevant, so the picker and its
            // refresh button are disabled.
            var useCurrent = UseCurrentSceneCheckBox.IsChecked == true;
            SceneComboBox.IsEnabled = !useCurrent;
            RefreshScenesButton.IsEnabled = !useCurrent;
        }

        private async void UseCanvasSizeCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Turning canvas mode on disables the size boxes and refills them from the canvas;
            // turning it off leaves their last values editable.
            UpdateSizeInputs();
            if (UseCanvasSizeCheckBox.IsChecked == true)
            {
                await TryPrefillCanvasSizeAsync();
            }
        }

        private void UpdateSizeInputs()
        {
            var useCanvas = UseCanvasSizeCheckBox.IsChecked == true;
            WidthTextBox.IsEnabled = !useCanvas;
            HeightTextBox.IsEnabled = !useCanvas;
        }

        private bool TryBuildSettingsFromInputs(bool showErrors, out VideoSettings result)
        {
            // Validates the form and builds the settings to publish from a clone of
            // _workingSettings. A scene name is required only when the current scene is not used,
            // a source name always.
            result = _workingSettings.Clone();
            var useCurrent = UseCurrentSceneCheckBox.IsChecked == true;
            var sceneName = SceneComboBox.Text?.Trim() ?? string.Empty;
            var sourceName = SourceNameTextBox.Text?.Trim() ?? string.Empty;
            var useCanvasSize = UseCanvasSizeCheckBox.IsChecked == true;

            if (!useCurrent && string.IsNullOrWhiteSpace(sceneName))
            {
                if (showErrors)
                {
                    MessageBox.Show("Enter or select an OBS scene name.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }

            if (string.IsNullOrWhiteSpace(sourceName))
            {
                if (showErrors)
                {
                    MessageBox.Show("Enter a source name to create/update in OBS.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }

            var width = result.Width;
            var height = result.Height;
            // In canvas mode each box is optional: a value in 1..16384 is used, anything else
            // keeps the stored value. With stored 1920x1080 and boxes "abc" and "720", the result
            // is 1920x720.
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
            else if (!TryReadInt(WidthTextBox.Text, 1, 16384, out width) ||
                     !TryReadInt(HeightTextBox.Text, 1, 16384, out height))
            {
                // Outside canvas mode both boxes must parse within 1..16384; "0" or "20000" fails
                // here.
                if (showErrors)
                {
                    MessageBox.Show("Width and height must be valid numbers.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }

            result.UseCurrentScene = useCurrent;
            result.SceneName = sceneName;
            result.SourceName = sourceName;
            result.UseCanvasSize = useCanvasSize;
            result.Width = width;
            result.Height = height;
            // The settings-level flag survives only when the cloned settings carry a saved
            // placement. Per-video placement lives on each VideoAsset.
            result.UseSavedPlacement = result.UseSavedPlacement && result.SavedPlacement != null;

            return true;
        }

        private VideoSettings BuildSettingsSnapshot()
        {
            // Like TryBuildSettingsFromInputs but never fails. Blank names pass through, and sizes
            // that are unusable keep the stored values, so the placement test and capture can run
            // on a partly filled form.
            var result = _workingSettings.Clone();
            result.UseCurrentScene = UseCurrentSceneCheckBox.IsChecked == true;
            result.SceneName = SceneComboBox.Text?.Trim() ?? string.Empty;
            result.SourceName = SourceNameTextBox.Text?.Trim() ?? string.Empty;
            result.UseCanvasSize = UseCanvasSizeCheckBox.IsChecked == true;
            if (TryReadInt(WidthTextBox.Text, 1, 16384, out var width))
            {
                result.Width = width;
            }
            if (TryReadInt(HeightTextBox.Text, 1, 16384, out var height))
            {
                result.Height = height;
            }

            return result;
        }

        private async void ShowPlacementTestButton_Click(object sender, RoutedEventArgs e)
        {
            if (_showPlacementTestAsync is null)
            {
                MessageBox.Show("Placement test is unavailable in this view.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (VideosListBox.SelectedItem is not VideoAsset selected)
            {
                MessageBox.Show("Select a video to use for the placement test.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The placement test needs the selected file on disk; capture does not check for it.
            var path = GetActualPath(selected);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show("Selected video file is missing from disk.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var settings = BuildSettingsSnapshot();
            if (string.IsNullOrWhiteSpace(settings.SourceName))
            {
                MessageBox.Show("Enter a source name first.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                await _showPlacementTestAsync(settings, selected);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to show placement test source.\n\n" + ex.Message, "Videos", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void SavePlacementButton_Click(object sender, RoutedEventArgs e)
        {
            if (_capturePlacementAsync is null)
            {
                MessageBox.Show("Placement capture is unavailable in this view.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var settings = BuildSettingsSnapshot();
            if (string.IsNullOrWhiteSpace(settings.SourceName))
            {
                MessageBox.Show("Enter a source name first.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Capture awaits OBS before checking the selection, so the result goes to whatever
                // is selected when it arrives.
                var placement = await _capturePlacementAsync(settings);
                if (placement is null)
                {
                    MessageBox.Show("Could not read the test source transform from OBS. Make sure the test source is visible in the selected scene.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (VideosListBox.SelectedItem is not VideoAsset selected)
                {
                    MessageBox.Show("Select a video to save placement for.", "Videos", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                selected.SavedPlacement = placement.Transform;
                selected.SavedSceneItemIndex = placement.SceneItemIndex;
                selected.UseSavedPlacement = true;
                UseSavedPlacementCheckBox.IsChecked = true;
                UpdateSizeInputs();
                UpdatePlacementStatus();

                // Settings are published only when the form validates, with errors shown. The
                // videos snapshot below is published either way, so the asset can keep a placement
                // even when settings are not sent.
                if (TryBuildSettingsFromInputs(showErrors: true, out var updatedSettings))
                {
                    TwitchDiagnosticsLog.Write(
                        $"Video placement saved: useSaved={selected.UseSavedPlacement}, width={updatedSettings.Width}, height={updatedSettings.Height}, " +
                        $"scene='{updatedSettings.SceneName}', source='{updatedSettings.SourceName}', videoId='{selected.Id}'.");
                    UpdatedSettings = updatedSettings;
                    SettingsSaved?.Invoke(this, updatedSettings);
                }

                NotifyVideosUpdated();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to save placement.\n\n" + ex.Message, "Videos", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ClearPlacementButton_Click(object sender, RoutedEventArgs e)
        {
            if (VideosListBox.SelectedItem is not VideoAsset selected)
            {
                return;
            }

            selected.SavedPlacement = null;
            selected.SavedSceneItemIndex = null;
            selected.UseSavedPlacement = false;
            UseSavedPlacementCheckBox.IsChecked = false;
            UpdatePlacementStatus();

            // Quiet validation: with an incomplete form, only VideosUpdated is raised.
            if (TryBuildSettingsFromInputs(showErrors: false, out var updatedSettings))
            {
                UpdatedSettings = updatedSettings;
                SettingsSaved?.Invoke(this, updatedSettings);
            }

            NotifyVideosUpdated();
        }

        private void UpdatePlacementStatus()
        {
            // Three states: no placement, saved and in use, or saved but disabled.
            if (VideosListBox.SelectedItem is not VideoAsset selected || selected.SavedPlacement is null)
            {
                PlacementStatusTextBlock.Text = "No placement saved.";
                return;
            }

            PlacementStatusTextBlock.Text = selected.UseSavedPlacement
                ? "Placement saved."
                : "Placement saved (disabled).";
        }

        private void UseSavedPlacementCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressPlacementUpdate)
            {
                return;
            }

            if (VideosListBox.SelectedItem is not VideoAsset selected)
            {
                return;
            }

            // Without a stored placement the box is forced back to unchecked, so this handler
            // never sets UseSavedPlacement to true without a placement.
            if (selected.SavedPlacement is null)
            {
                UseSavedPlacementCheckBox.IsChecked = false;
                selected.UseSavedPlacement = false;
            }
            else
            {
                selected.UseSavedPlacement = UseSavedPlacementCheckBox.IsChecked == true;
            }

            UpdatePlacementStatus();
            NotifyVideosUpdated();
        }

        private void UpdatePlacementInputs(VideoAsset selected)
        {
            _suppressPlacementUpdate = true;
            // Shows checked only when the asset has both the flag and a placement.
            UseSavedPlacementCheckBox.IsChecked = selected.UseSavedPlacement && selected.SavedPlacement != null;
            _suppressPlacementUpdate = false;
            UpdatePlacementStatus();
        }

        private void NotifyVideosUpdated()
        {
            // Replaces UpdatedVideos with a fresh cloned snapshot and passes that same array to
            // handlers, outside the save path.
            UpdatedVideos = Videos.Select(v => v.Clone()).ToArray();
            VideosUpdated?.Invoke(this, UpdatedVideos);
        }

        private static bool TryReadInt(string? value, int min, int max, out int result)
        {
            // Parses after trimming, then range-checks. "  800 " gives true and 800; "0" gives
            // false. An out-of-range value still leaves the parsed number in result.
            if (!int.TryParse(value?.Trim(), out result))
            {
                result = 0;
                return false;
            }

            return result >= min && result <= max;
        }

        /// <summary>
        /// Raised only by TrySave, after UpdatedVideos and UpdatedSettings are set.
        /// </summary>
        public event EventHandler? Saved;

        /// <summary>
        /// Raised by placement save and clear, not by TrySave.
        /// </summary>
        public event EventHandler<VideoSettings>? SettingsSaved;

        public event EventHandler<VideoAsset[]>? VideosUpdated;

        /// <summary>
        /// Raised only by the Cancel button; a successful save does not request closing.
        /// </summary>
        public event EventHandler? CloseRequested;

        /// <summary>
        /// The working list that all list and form edits apply to.
        /// </summary>
        public ObservableCollection<VideoAsset> Videos { get; } = new();

        /// <summary>
        /// Empty until the first save or placement change publishes a snapshot.
        /// </summary>
        public VideoAsset[] UpdatedVideos { get; private set; } = Array.Empty<VideoAsset>();

        public VideoSettings UpdatedSettings { get; private set; } = new();
    }
}
