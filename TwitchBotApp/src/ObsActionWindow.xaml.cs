using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;
using TwitchBotApp.Utilities;

namespace TwitchBotApp;

/// <summary>
/// Editor for the OBS actions (scene switch, source visibility, mute, volume, filter, browser
/// source) with their QuickBoard and numpad hotkey. Works on clones; Save raises Saved.
/// </summary>
public partial class ObsActionWindow : UserControl, IAutoSaveView
{
    private readonly HashSet<int> _hotkeysUsedByCommands;
    private readonly Func<Task<IReadOnlyList<string>>> _loadScenesAsync;
    private readonly Func<string?, Task<IReadOnlyList<string>>> _loadSceneSourcesAsync;
    /// <summary>
    /// True while LoadAction refills the hotkey box, so the resulting SelectionChanged is not
    /// written back to the action.
    /// </summary>
    private bool _loadingSelection;

    public event EventHandler<ObsAction[]>? Saved;
    public event EventHandler? CloseRequested;

    public ObservableCollection<ObsAction> Actions { get; } = new();

    public ObsActionWindow(
        IEnumerable<ObsAction> actions,
        IEnumerable<int> hotkeysUsedByCommands,
        IEnumerable<BrowserSourceAsset> browserSources,
        string? selectActionName,
        Func<Task<IReadOnlyList<string>>> loadScenesAsync,
        IEnumerable<string> initialScenes,
        Func<string?, Task<IReadOnlyList<string>>> loadSceneSourcesAsync)
    {
        InitializeComponent();
        DataContext = this;
        // Null inputs are treated as empty.
        _hotkeysUsedByCommands = new HashSet<int>(hotkeysUsedByCommands ?? []);
        _loadScenesAsync = loadScenesAsync;
        _loadSceneSourcesAsync = loadSceneSourcesAsync;

        // Edits apply to these clones; the caller only receives new clones through Saved.
        foreach (var action in actions ?? [])
            Actions.Add(action.Clone());

        ActionTypeComboBox.ItemsSource = Enum.GetValues<ObsActionType>();
        SceneComboBox.ItemsSource = initialScenes?.ToList() ?? [];
        BrowserSourceComboBox.ItemsSource = browserSources?.ToList() ?? [];
        SelectAction(selectActionName);
    }

    /// <summary>
    /// Selects the action with this name (any case), else the first one.
    /// </summary>
    public void SelectAction(string? name)
    {
        // Matching ignores case; a null or unknown name falls back to the first action.
        ActionsListBox.SelectedItem = Actions.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                                      ?? Actions.FirstOrDefault();
        // When the list is empty the selection stays null and no SelectionChanged fires, so the
        // editor is cleared and disabled here.
        if (ActionsListBox.SelectedItem is null)
            LoadAction(null);
    }

    private void ActionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        LoadAction(ActionsListBox.SelectedItem as ObsAction);

    private void LoadAction(ObsAction? action)
    {
        _loadingSelection = true;
        EditorGrid.DataContext = action;
        EditorGrid.IsEnabled = action is not null;
        // Numbers held by other actions and by commands are passed as taken; this action's own
        // number is left out of that list and passed as the current choice.
        NumpadHotkeyChoices.Fill(HotkeyComboBox,
            Actions.Where(a => !ReferenceEquals(a, action) && a.HotkeyNumber.HasValue).Select(a => a.HotkeyNumber!.Value).Concat(_hotkeysUsedByCommands),
            action?.HotkeyNumber);
        _loadingSelection = false;
    }

    private void HotkeyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only user picks reach the action; an item that is not an int clears the hotkey.
        if (!_loadingSelection && ActionsListBox.SelectedItem is ObsAction action)
            action.HotkeyNumber = HotkeyComboBox.SelectedItem as int?;
    }

    private async void RefreshScenesButton_Click(object sender, RoutedEventArgs e)
    {
        // The typed text is kept because replacing ItemsSource can clear an editable combo box's
        // text.
        var text = SceneComboBox.Text;
        var scenes = await _loadScenesAsync();
        // An empty result keeps the previous list instead of clearing it.
        if (scenes.Count == 0)
        {
            MessageBox.Show("No scenes could be read from OBS. Check the OBS connection.", "OBS Actions", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SceneComboBox.ItemsSource = scenes;
        SceneComboBox.Text = text;
    }

    private async void SceneComboBox_DropDownOpened(object? sender, EventArgs e)
    {
        // Scenes load only while the list is empty; later updates come from the refresh button.
        if (SceneComboBox.Items.Count == 0)
        {
            var text = SceneComboBox.Text;
            SceneComboBox.ItemsSource = await _loadScenesAsync();
            SceneComboBox.Text = text;
        }
    }

    private async void SourceComboBox_DropDownOpened(object? sender, EventArgs e)
    {
        var text = SourceComboBox.Text;
        // Sources reload on every opening, for whatever scene is typed or chosen now, so they
        // follow scene changes.
        SourceComboBox.ItemsSource = await _loadSceneSourcesAsync(SceneComboBox.Text);
        SourceComboBox.Text = text;
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // Starts on the first known scene, or an empty name when none are loaded; two unrenamed
        // "New Action" entries fail Save as duplicates.
        var action = new ObsAction { Name = "New Action", SceneName = SceneComboBox.Items.OfType<string>().FirstOrDefault() ?? string.Empty };
        Actions.Add(action);
        ActionsListBox.SelectedItem = action;
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (ActionsListBox.SelectedItem is ObsAction action)
            Actions.Remove(action);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e) => TryAutoSave();

    /// <summary>
    /// Checks every action, then the names; on a failure it shows a message, returns false and does
    /// not raise Saved.
    /// </summary>
    public bool TryAutoSave()
    {
        foreach (var action in Actions)
        {
            // Trimmed in place, so the change stays even when validation fails.
            action.Name = action.Name?.Trim() ?? string.Empty;
            // These four types act on a named source; SwitchScene needs a scene and
            // ShowBrowserSource a browser source.
            var needsSource = action.ActionType is ObsActionType.SetSourceVisibility or ObsActionType.SetAudioMute
                or ObsActionType.SetAudioVolume or ObsActionType.ToggleFilter;
            if (action.Name.Length == 0
                || (action.ActionType == ObsActionType.SwitchScene && string.IsNullOrWhiteSpace(action.SceneName))
                || (needsSource && string.IsNullOrWhiteSpace(action.SourceName))
                || (action.ActionType == ObsActionType.ToggleFilter && string.IsNullOrWhiteSpace(action.FilterName))
                || (action.ActionType == ObsActionType.ShowBrowserSource && string.IsNullOrWhiteSpace(action.BrowserSourceName)))
            {
                MessageBox.Show($"'{action.Name}' is missing a name, scene, source, filter or browser source its action needs.", "OBS Actions", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        // Runs after trimming and ignores case, so "Intro" and "intro " clash.
        if (Actions.GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } duplicate)
        {
            MessageBox.Show($"The name '{duplicate.Key}' is used more than once.", "OBS Actions", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Fresh clones go out, so further edits in this window do not change what was saved.
        Saved?.Invoke(this, Actions.Select(a => a.Clone()).ToArray());
        return true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
