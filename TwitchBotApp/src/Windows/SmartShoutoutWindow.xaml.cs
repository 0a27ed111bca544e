/*
 * Edits a private copy of smart-shoutout settings: the constructor clones the given settings and
 * copies them into the inputs, and TryBuildSettingsFromInputs validates the inputs into a fresh
 * clone that is stored in ResultSettings and raised through Saved. Work with OBS and Twitch goes
 * through optional delegates passed to the constructor (scene list, canvas size, clip preview,
 * placement test, placement capture), and a null delegate makes that feature return quietly or
 * show an "unavailable" message. The saved placement has no input of its own, so it lives only in
 * _workingSettings. The placement buttons change it there and then save at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows;

public partial class SmartShoutoutWindow : UserControl, IAutoSaveView
{
    /// <summary>
    /// Working copy for the window's whole life. Every built result starts from a clone of it, so
    /// fields without inputs (SavedPlacement, SavedSceneItemIndex) carry over. The caller's
    /// instance is never changed because the constructor clones it.
    /// </summary>
    private readonly SmartShoutoutSettings _workingSettings;
    /// <summary>
    /// Optional host callbacks. Each one may be null, and each method that uses one checks for null
    /// before calling it.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<string>>>? _loadScenesAsync;
    private readonly Func<Task<(int width, int height)?>>? _loadCanvasSizeAsync;
    private readonly Func<string, Task>? _previewAsync;
    private readonly Func<SmartShoutoutSettings, Task>? _showPlacementTestAsync;
    private readonly Func<SmartShoutoutSettings, Task<SmartShoutoutPlacement?>>? _capturePlacementAsync;
    /// <summary>
    /// Scene names supplied up front, used as the combo list until RefreshScenesAsync replaces it.
    /// </summary>
    private readonly List<string> _initialScenes;

    public SmartShoutoutWindow(
        SmartShoutoutSettings settings,
        Func<Task<IReadOnlyList<string>>>? loadScenesAsync = null,
        Func<Task<(int width, int height)?>>? loadCanvasSizeAsync = null,
        Func<string, Task>? previewAsync = null,
        IEnumerable<string>? initialScenes = null,
        Func<SmartShoutoutSettings, Task>? showPlacementTestAsync = null,
        Func<SmartShoutoutSettings, Task<SmartShoutoutPlacement?>>? capturePlacementAsync = null)
    {
        // A null settings argument gives a default settings object instead of failing.
        _workingSettings = settings?.Clone() ?? new SmartShoutoutSettings();
        _loadScenesAsync = loadScenesAsync;
        _loadCanvasSizeAsync = loadCanvasSizeAsync;
        _previewAsync = previewAsync;
        _showPlacementTestAsync = showPlacementTestAsync;
        _capturePlacementAsync = capturePlacementAsync;
        // Drops blank names and removes case-insensitive duplicates, keeping the first spelling.
        // For example, ["Main", "main", " ", "BRB"] becomes ["Main", "BRB"].
        _initialScenes = initialScenes?.Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();

        InitializeComponent();
        DataContext = this;
        // With no initial scenes the combo keeps no item source until a scene refresh fills it.
        if (_initialScenes.Count > 0)
        {
            SceneComboBox.ItemsSource = _initialScenes;
        }

        EnabledCheckBox.IsChecked = _workingSettings.Enabled;
        TriggerCommandTextBox.Text = _workingSettings.TriggerCommand;
        CancelCommandTextBox.Text = _workingSettings.CancelCommand;
        UseCurrentSceneCheckBox.IsChecked = _workingSettings.UseCurrentScene;
        // The scene is restored as text rather than as a selection, so a name that is not in the
        // list still appears. RefreshScenesAsync later matches it to a list item.
        SceneComboBox.Text = _workingSettings.SceneName;
        SourceNameTextBox.Text = _workingSettings.SourceName;
        UseCanvasSizeCheckBox.IsChecked = _workingSettings.UseCanvasSize;
        WidthTextBox.Text = _workingSettings.Width.ToString();
        HeightTextBox.Text = _workingSettings.Height.ToString();
        UseSavedPlacementCheckBox.IsChecked = _workingSettings.UseSavedPlacement;
        UpdatePlacementStatus();
        LookbackDaysTextBox.Text = _workingSettings.LookbackDays.ToString();
        MaxClipsTextBox.Text = _workingSettings.MaxClipsToFetch.ToString();
        CleanupPaddingTextBox.Text = _workingSettings.CleanupPaddingSeconds.ToString();

        // Loading the canvas size and the scenes needs the async callbacks, so it waits for Loaded
        // instead of running in the constructor.
        Loaded += SmartShoutoutWindow_Loaded;

        // Sets the enabled state of the scene and size inputs to match the checkbox values
        // restored above.
        UpdateSceneInputs();
        UpdateSizeInputs();
    }

    /// <summary>
    /// Set only by a save that passes validation; null until one succeeds.
    /// </summary>
    public SmartShoutoutSettings? ResultSettings { get; private set; }


    /// <summary>
    /// Saved carries each settings object that passes validation; CloseRequested comes only from
    /// Cancel and saves nothing.
    /// </summary>
    public event EventHandler<SmartShoutoutSettings>? Saved;
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Runs the canvas-size prefill before the scene refresh. Neither step can surface an error
    /// here: the prefill swallows exceptions, and the refresh runs with showErrors false.
    /// </summary>
    private async void SmartShoutoutWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (UseCanvasSizeCheckBox.IsChecked == true)
        {
            await TryPrefillCanvasSizeAsync();
        }

        await RefreshScenesAsync(showErrors: false);
    }

    /// <summary>
    /// Leaves the width and height text unchanged when there is no delegate, when it returns null,
    /// or when it throws.
    /// </summary>
    private async Task TryPrefillCanvasSizeAsync()
    {
        if (_loadCanvasSizeAsync is null)
            return;
        try
        {
            var size = await _loadCanvasSizeAsync();
            if (size != null)
            {
                WidthTextBox.Text = size.Value.width.ToString();
                HeightTextBox.Text = size.Value.height.ToString();
            }
        }
        catch
        {
            // Ignore precheck failures; user can still type manually.
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        TryAutoSave();
    }

    /// <summary>
    /// On a validation failure it shows a message, returns false, and leaves ResultSettings and
    /// Saved untouched. The Save button calls it, and it is public for IAutoSaveView callers.
    /// </summary>
    public bool TryAutoSave()
    {
        if (!TryBuildSettingsFromInputs(showErrors: true, out var settings))
            return false;

        ResultSettings = settings;
        Saved?.Invoke(this, settings);
        return true;
    }

    /// <summary>
    /// Checks the trigger, the cancel command, the scene (unless the current scene is used), the
    /// source, and then the size, in that order. It returns false at the first failure. Even then,
    /// result has already been assigned a clone.
    /// </summary>
    private bool TryBuildSettingsFromInputs(bool showErrors, out SmartShoutoutSettings result)
    {
        result = _workingSettings.Clone();

        var trigger = TriggerCommandTextBox.Text?.Trim() ?? string.Empty;
        var cancel = CancelCommandTextBox.Text?.Trim() ?? string.Empty;
        var useCurrentScene = UseCurrentSceneCheckBox.IsChecked == true;
        var scene = SceneComboBox.Text?.Trim() ?? string.Empty;
        var source = SourceNameTextBox.Text?.Trim() ?? string.Empty;
        var useCanvasSize = UseCanvasSizeCheckBox.IsChecked == true;
        var useSavedPlacement = UseSavedPlacementCheckBox.IsChecked == true;

        if (string.IsNullOrWhiteSpace(trigger))
        {
            if (showErrors)
            {
                MessageBox.Show("Enter a command trigger (example: !so).", "Smart Shoutouts",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        if (string.IsNullOrWhiteSpace(cancel))
        {
            if (showErrors)
            {
                MessageBox.Show("Enter a cancel command (example: !socancel).", "Smart Shoutouts",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        if (!useCurrentScene && string.IsNullOrWhiteSpace(scene))
        {
            if (showErrors)
            {
                MessageBox.Show("Enter or select an OBS scene name.", "Smart Shoutouts",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        if (string.IsNullOrWhiteSpace(source))
        {
            if (showErrors)
            {
                MessageBox.Show("Enter a browser source name to create/update in OBS.", "Smart Shoutouts",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        // In canvas mode a bad or out-of-range number silently keeps the previous value. For
        // example, Width "0" leaves result.Width as it was, because TryReadInt returns false even
        // though it clamps its output.
        var width = result.Width;
        var height = result.Height;
        if (useCanvasSize)
        {
            // Leave width/height as currently configured until a canvas size is loaded.
            if (TryReadInt(WidthTextBox.Text, 1, 16384, out var w))
                width = w;
            if (TryReadInt(HeightTextBox.Text, 1, 16384, out var h))
                height = h;
        }
        else if (!TryReadInt(WidthTextBox.Text, 1, 16384, out width) ||
                 !TryReadInt(HeightTextBox.Text, 1, 16384, out height))
        {
            if (showErrors)
            {
                MessageBox.Show("Width and height must be valid numbers.", "Smart Shoutouts",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        // The return values are ignored here, so clamped or zero outputs are kept. For example,
        // lookback "5000" becomes 3650, padding "45" becomes 30, and unparseable text becomes 0.
        TryReadInt(LookbackDaysTextBox.Text, 0, 3650, out var lookbackDays);
        TryReadInt(MaxClipsTextBox.Text, 1, 100, out var maxClips);
        TryReadInt(CleanupPaddingTextBox.Text, 0, 30, out var cleanupPadding);

        result.Enabled = EnabledCheckBox.IsChecked == true;
        result.TriggerCommand = trigger;
        result.CancelCommand = cancel;
        result.UseCurrentScene = useCurrentScene;
        result.SceneName = scene;
        result.SourceName = source;
        result.UseCanvasSize = useCanvasSize;
        result.Width = width;
        result.Height = height;
        // The saved-placement flag stays on only when a placement actually exists.
        result.UseSavedPlacement = useSavedPlacement && result.SavedPlacement != null;
        result.LookbackDays = lookbackDays;
        // maxClips is 0 only when parsing failed (the minimum is 1), and in that case the previous
        // count is kept. For example, "abc" keeps the old value and "500" becomes 100.
        result.MaxClipsToFetch = maxClips <= 0 ? result.MaxClipsToFetch : maxClips;
        result.CleanupPaddingSeconds = cleanupPadding;

        return true;
    }

    private async void RefreshScenesButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshScenesAsync(showErrors: true);
    }

    /// <summary>
    /// Returns without touching any control when there is no loader. Otherwise it disables the
    /// scene controls while loading, and the finally block restores them.
    /// </summary>
    private async Task RefreshScenesAsync(bool showErrors)
    {
        if (_loadScenesAsync == null)
            return;

        try
        {
            RefreshScenesButton.IsEnabled = false;
            SceneComboBox.IsEnabled = false;

            var scenes = (await _loadScenesAsync())?
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            // An empty result from OBS still leaves the configured scene name as the only list
            // item.
            if (scenes.Count == 0 && !string.IsNullOrWhiteSpace(SceneComboBox.Text))
            {
                scenes.Add(SceneComboBox.Text);
            }

            SceneComboBox.ItemsSource = scenes;

            // A typed name selects the matching item case-insensitively, so "main" selects "Main".
            // If there is no match the text stays as typed. If the text is empty, the first scene
            // is selected.
            if (!string.IsNullOrWhiteSpace(SceneComboBox.Text))
            {
                var match = scenes.FirstOrDefault(s =>
                    string.Equals(s, SceneComboBox.Text, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    SceneComboBox.SelectedItem = match;
                }
            }
            else if (scenes.Count > 0)
            {
                SceneComboBox.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            if (showErrors)
            {
                MessageBox.Show($"Unable to load scenes from OBS.\n\n{ex.Message}", "Smart Shoutouts",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // Restores the enabled state from the checkbox instead of simply re-enabling, so
            // current-scene mode keeps the scene controls disabled after loading or failing.
            UpdateSceneInputs();
        }
    }

    private void UseCurrentSceneCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateSceneInputs();
    }

    private void UpdateSceneInputs()
    {
        var useCurrentScene = UseCurrentSceneCheckBox.IsChecked == true;
        SceneComboBox.IsEnabled = !useCurrentScene;
        RefreshScenesButton.IsEnabled = !useCurrentScene;
    }

    /// <summary>
    /// Disables the size boxes first, then lets the fetched canvas size overwrite their text.
    /// </summary>
    private async void UseCanvasSizeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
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

    private async void TestPlayButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank name after normalising, such as "@" alone, gives a prompt instead of a preview.
        var name = NormalizeLogin(TestUserTextBox.Text);
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Enter a Twitch username to preview.", "Smart Shoutouts",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_previewAsync == null)
        {
            MessageBox.Show("Preview is unavailable in this view.", "Smart Shoutouts",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            await _previewAsync(name);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Unable to play clip.\n\n{ex.Message}", "Smart Shoutouts",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string NormalizeLogin(string? value)
    {
        return value?.Trim().TrimStart('@') ?? string.Empty;
    }

    /// <summary>
    /// Returns true only for a parsed value within [min, max]. An out-of-range value is still
    /// written as the clamped number, but the method returns false; unparseable text gives 0. For
    /// example, ("20000", 1, 16384) gives 16384 and false.
    /// </summary>
    private static bool TryReadInt(string? value, int min, int max, out int result)
    {
        if (!int.TryParse(value?.Trim(), out result))
        {
            result = 0;
            return false;
        }

        if (result < min || result > max)
        {
            result = Math.Clamp(result, min, max);
            return false;
        }

        return true;
    }

    private void UpdatePlacementStatus()
    {
        PlacementStatusTextBlock.Text = _workingSettings.SavedPlacement == null
            ? "No placement saved."
            : "Placement saved.";
    }

    /// <summary>
    /// Unlike TryBuildSettingsFromInputs, it does no validation and shows no dialogs. Lookback,
    /// clip count, padding and the saved-placement flag come unchanged from _workingSettings, and
    /// invalid size text keeps the working width or height.
    /// </summary>
    private SmartShoutoutSettings BuildSettingsSnapshot()
    {
        var snapshot = _workingSettings.Clone();
        snapshot.Enabled = EnabledCheckBox.IsChecked == true;
        snapshot.TriggerCommand = TriggerCommandTextBox.Text?.Trim() ?? string.Empty;
        snapshot.CancelCommand = CancelCommandTextBox.Text?.Trim() ?? string.Empty;
        snapshot.UseCurrentScene = UseCurrentSceneCheckBox.IsChecked == true;
        snapshot.SceneName = SceneComboBox.Text?.Trim() ?? string.Empty;
        snapshot.SourceName = SourceNameTextBox.Text?.Trim() ?? string.Empty;
        snapshot.UseCanvasSize = UseCanvasSizeCheckBox.IsChecked == true;

        if (TryReadInt(WidthTextBox.Text, 1, 16384, out var width))
            snapshot.Width = width;
        if (TryReadInt(HeightTextBox.Text, 1, 16384, out var height))
            snapshot.Height = height;

        return snapshot;
    }

    private async void ShowPlacementTestButton_Click(object sender, RoutedEventArgs e)
    {
        if (_showPlacementTestAsync == null)
        {
            MessageBox.Show("Placement test is unavailable in this view.", "Smart Shoutouts",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only the source name is checked here; a blank trigger or scene is still passed to the
        // test callback.
        var settings = BuildSettingsSnapshot();
        if (string.IsNullOrWhiteSpace(settings.SourceName))
        {
            MessageBox.Show("Enter a browser source name first.", "Smart Shoutouts",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            await _showPlacementTestAsync(settings);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Unable to show placement test source.\n\n{ex.Message}", "Smart Shoutouts",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Captures the test source's transform into _workingSettings, switches from canvas size to the
    /// captured size, and then saves with full validation.
    /// </summary>
    private async void SavePlacementButton_Click(object sender, RoutedEventArgs e)
    {
        if (_capturePlacementAsync == null)
        {
            MessageBox.Show("Placement capture is unavailable in this view.", "Smart Shoutouts",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var settings = BuildSettingsSnapshot();
        if (string.IsNullOrWhiteSpace(settings.SourceName))
        {
            MessageBox.Show("Enter a browser source name first.", "Smart Shoutouts",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var placement = await _capturePlacementAsync(settings);
            // A null capture means the transform could not be read, and nothing in the working
            // settings changes.
            if (placement == null)
            {
                MessageBox.Show("Could not read the test source transform from OBS. Make sure the test source is visible in the selected scene.",
                    "Smart Shoutouts", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _workingSettings.SavedPlacement = placement.Transform;
            _workingSettings.SavedSceneItemIndex = placement.SceneItemIndex;
            UseSavedPlacementCheckBox.IsChecked = true;
            _workingSettings.UseSavedPlacement = true;
            _workingSettings.UseCanvasSize = false;
            UseCanvasSizeCheckBox.IsChecked = false;

            // The captured size is used only when both dimensions are positive; otherwise the size
            // boxes keep their previous values.
            if (placement.SourceWidth > 0 && placement.SourceHeight > 0)
            {
                WidthTextBox.Text = placement.SourceWidth.ToString();
                HeightTextBox.Text = placement.SourceHeight.ToString();
                _workingSettings.Width = placement.SourceWidth;
                _workingSettings.Height = placement.SourceHeight;
            }

            UpdateSizeInputs();
            UpdatePlacementStatus();

            // If validation fails, the captured placement stays in _workingSettings and is
            // included in the next save that passes.
            if (TryBuildSettingsFromInputs(showErrors: true, out var saved))
            {
                ResultSettings = saved;
                Saved?.Invoke(this, saved);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Unable to save placement.\n\n{ex.Message}", "Smart Shoutouts",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Removes the placement and then saves without dialogs. If validation fails, nothing is
    /// raised, and the cleared placement exists only in _workingSettings until a later save
    /// succeeds.
    /// </summary>
    private void ClearPlacementButton_Click(object sender, RoutedEventArgs e)
    {
        _workingSettings.SavedPlacement = null;
        _workingSettings.SavedSceneItemIndex = null;
        _workingSettings.UseSavedPlacement = false;
        UseSavedPlacementCheckBox.IsChecked = false;
        UpdatePlacementStatus();

        if (TryBuildSettingsFromInputs(showErrors: false, out var saved))
        {
            ResultSettings = saved;
            Saved?.Invoke(this, saved);
        }
    }
}
