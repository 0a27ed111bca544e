/*
 * Edits a list of OBS browser-source assets in a WPF control. It works on clones of the assets
 * passed in, so the caller's objects are not changed by editing. One set of input fields serves
 * whichever asset is selected: on a selection change, the fields are written back into the
 * previously selected asset and then the new one is loaded. Saving commits the current fields,
 * validates every asset and raises Saved with fresh clones. The OBS button sends only the selected
 * asset through the connection service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp;

public partial class BrowserSourcesWindow : UserControl, IAutoSaveView
{
    private readonly ObsSettings _settings;
    private readonly ObsConnectionService _obsService;
    private readonly List<string> _scenes;
    private readonly int _defaultWidth;
    private readonly int _defaultHeight;

    public event EventHandler<BrowserSourceAsset[]>? Saved;
    public event EventHandler? CloseRequested;

    public ObservableCollection<BrowserSourceAsset> Assets { get; } = new();
    public BrowserSourceAsset[] UpdatedAssets { get; private set; } = Array.Empty<BrowserSourceAsset>();

    public BrowserSourcesWindow(IEnumerable<BrowserSourceAsset> assets, ObsSettings settings, ObsConnectionService obsService, IEnumerable<string> scenes, int defaultWidth, int defaultHeight)
    {
        InitializeComponent();
        DataContext = this;

        _settings = settings;
        _obsService = obsService;
        // Duplicates are dropped ignoring case and the rest sorted, so "Main", "main", "Intro"
        // becomes "Intro", "Main". A null sequence gives an empty list.
        _scenes = scenes?.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToList() ?? new List<string>();
        // Zero or negative sizes fall back to 1280x720, so a defaultWidth of 0 becomes 1280.
        _defaultWidth = defaultWidth > 0 ? defaultWidth : 1280;
        _defaultHeight = defaultHeight > 0 ? defaultHeight : 720;

        SceneComboBox.ItemsSource = _scenes;

        foreach (var asset in assets ?? Array.Empty<BrowserSourceAsset>())
        {
            // Cloning keeps edits in this view off the caller's objects.
            Assets.Add(asset.Clone());
        }

        if (Assets.Count > 0)
        {
            AssetsListBox.SelectedIndex = 0;
        }
        else
        {
            // With no asset to select, the fields are reset to defaults instead.
            ClearFields();
        }
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // A new asset takes whatever scene text is currently in the combo box and the default
        // size.
        var asset = new BrowserSourceAsset
        {
            Name = "New Asset",
            SceneName = SceneComboBox.Text,
            SourceName = "BrowserSource",
            PathOrUrl = "https://",
            Width = _defaultWidth,
            Height = _defaultHeight,
            Enabled = true
        };

        Assets.Add(asset);
        AssetsListBox.SelectedItem = asset;
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (AssetsListBox.SelectedItem is BrowserSourceAsset asset)
        {
            Assets.Remove(asset);
        }
    }

    private void AssetsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // RemovedItems holds the asset that was selected before. Writing the fields into it before
        // loading the next one keeps its unsaved edits.
        if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is BrowserSourceAsset previous)
        {
            UpdateAsset(previous);
        }

        if (AssetsListBox.SelectedItem is BrowserSourceAsset current)
        {
            LoadAsset(current);
        }
        else
        {
            ClearFields();
        }
    }

    private void LoadAsset(BrowserSourceAsset asset)
    {
        NameTextBox.Text = asset.Name;
        SceneComboBox.Text = asset.SceneName;
        SourceTextBox.Text = asset.SourceName;
        PathTextBox.Text = asset.PathOrUrl;
        LocalFileCheckBox.IsChecked = asset.UseLocalFile;
        WidthTextBox.Text = asset.Width.ToString();
        HeightTextBox.Text = asset.Height.ToString();
        EnabledCheckBox.IsChecked = asset.Enabled;
    }

    private void ClearFields()
    {
        NameTextBox.Text = string.Empty;
        SceneComboBox.Text = _scenes.FirstOrDefault() ?? string.Empty;
        SourceTextBox.Text = string.Empty;
        PathTextBox.Text = string.Empty;
        LocalFileCheckBox.IsChecked = false;
        WidthTextBox.Text = _defaultWidth.ToString();
        HeightTextBox.Text = _defaultHeight.ToString();
        EnabledCheckBox.IsChecked = true;
    }

    private void UpdateAsset(BrowserSourceAsset asset)
    {
        asset.Name = NameTextBox.Text;
        asset.SceneName = SceneComboBox.Text;
        asset.SourceName = SourceTextBox.Text;
        asset.PathOrUrl = PathTextBox.Text;
        asset.UseLocalFile = LocalFileCheckBox.IsChecked == true;
        // Text that does not parse falls back to the default, so "abc" gives 1280. "0" or "-5"
        // parse and are only rejected later by the validation in TryAutoSave.
        asset.Width = int.TryParse(WidthTextBox.Text, out var width) ? width : _defaultWidth;
        asset.Height = int.TryParse(HeightTextBox.Text, out var height) ? height : _defaultHeight;
        // An indeterminate (null) checkbox counts as enabled here, unlike UseLocalFile above,
        // which needs an explicit true.
        asset.Enabled = EnabledCheckBox.IsChecked != false;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        TryAutoSave();
    }

    public bool TryAutoSave()
    {
        // The selected asset's latest edits live only in the input fields until they are copied
        // here, so they must be committed before validating.
        if (AssetsListBox.SelectedItem is BrowserSourceAsset current)
        {
            UpdateAsset(current);
        }

        foreach (var asset in Assets)
        {
            // The first invalid asset stops the save with a warning. Saved is not raised and
            // UpdatedAssets keeps its previous value.
            if (string.IsNullOrWhiteSpace(asset.Name) ||
                string.IsNullOrWhiteSpace(asset.SceneName) ||
                string.IsNullOrWhiteSpace(asset.SourceName) ||
                string.IsNullOrWhiteSpace(asset.PathOrUrl))
            {
                MessageBox.Show("Each asset requires a name, scene, source name, and path/URL.", "Browser Sources", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (asset.Width <= 0 || asset.Height <= 0)
            {
                MessageBox.Show("Width and height must be positive numbers.", "Browser Sources", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        // Cloning again means later edits in the list cannot change the array that Saved
        // delivered.
        UpdatedAssets = Assets.Select(a => a.Clone()).ToArray();
        Saved?.Invoke(this, UpdatedAssets);
        return true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void CreateInObsButton_Click(object sender, RoutedEventArgs e)
    {
        if (AssetsListBox.SelectedItem is not BrowserSourceAsset asset)
        {
            MessageBox.Show("Select an asset first.", "Browser Sources", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Commits the fields first so OBS receives the current edits, not the last committed
        // values.
        UpdateAsset(asset);

        // Save is disabled while the OBS call is pending. The finally block re-enables it whether
        // the call succeeds, returns false or throws.
        SaveButton.IsEnabled = false;
        try
        {
            var success = await _obsService.ShowBrowserSourceAsync(asset, _settings);
            if (!success)
            {
                MessageBox.Show("OBS could not create or update the browser source. Verify the names and try again.", "Browser Sources", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to update OBS.\n\n" + ex.Message, "Browser Sources", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}
