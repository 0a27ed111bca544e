using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TwitchBotApp.Models;
using TwitchBotApp.Utilities;

namespace TwitchBotApp;

/// <summary>
/// Editor for the custom chat commands: trigger, access, timing, QuickBoard and numpad hotkey,
/// icon colour, and the steps each command runs. Works on clones; Save raises Saved with the
/// edited list, and an auto-save on leaving the page hands it to the apply callback.
/// </summary>
public partial class CommandsWindow : UserControl, IAutoSaveView
{
    /// <summary>
    /// Numpad numbers already bound to OBS actions; LoadCommand merges them with other commands'
    /// keys so neither can be picked twice.
    /// </summary>
    private readonly HashSet<int> _hotkeysUsedElsewhere;
    private readonly List<RoleDefinition> _roles;
    private readonly Action<IReadOnlyList<CustomCommand>> _applyUpdates;
    /// <summary>
    /// True while LoadCommand rebinds the editor, so the SelectionChanged raised by refilling the
    /// hotkey box does not write the refilled value back into a command.
    /// </summary>
    private bool _loadingSelection;

    public event EventHandler<IReadOnlyList<CustomCommand>>? Saved;
    public event EventHandler? CloseRequested;

    public ObservableCollection<CustomCommand> Commands { get; } = new();

    public CommandsWindow(
        IEnumerable<CustomCommand> commands,
        IEnumerable<int> hotkeysUsedByObsActions,
        IEnumerable<SoundAsset> sounds,
        IEnumerable<VideoAsset> videos,
        IEnumerable<RoleDefinition> roles,
        IEnumerable<ObsAction> obsActions,
        string? selectTrigger,
        Action<IReadOnlyList<CustomCommand>> applyUpdates)
    {
        InitializeComponent();
        DataContext = this;
        // Null inputs become empty collections, so the editor opens empty instead of throwing.
        _hotkeysUsedElsewhere = new HashSet<int>(hotkeysUsedByObsActions ?? []);
        _roles = roles?.ToList() ?? [];
        _applyUpdates = applyUpdates;

        // Edits are made on clones; results leave this view only through Saved or the apply
        // callback.
        foreach (var command in commands ?? [])
            Commands.Add(command.Clone());

        AccessLevelComboBox.ItemsSource = Enum.GetValues<CommandAccessLevel>();
        RequiredRoleComboBox.ItemsSource = _roles;
        StepTypeComboBox.ItemsSource = Enum.GetValues<CommandStepType>();
        StepSoundComboBox.ItemsSource = sounds?.ToList() ?? [];
        StepVideoComboBox.ItemsSource = videos?.ToList() ?? [];
        StepObsActionComboBox.ItemsSource = obsActions?.ToList() ?? [];
        // This list of triggers is taken once, so commands added or renamed later are not offered
        // as step targets while this view is open.
        StepCommandComboBox.ItemsSource = Commands.Select(c => c.Trigger).ToList();
        ConditionColumn.ItemsSource = Enum.GetValues<CommandConditionType>();
        RoleColumn.ItemsSource = _roles;

        SelectCommand(selectTrigger);
    }

    /// <summary>
    /// Selects the command with this trigger (any case), else the first one.
    /// </summary>
    public void SelectCommand(string? trigger)
    {
        var match = Commands.FirstOrDefault(c => string.Equals(c.Trigger?.Trim(), trigger?.Trim(), StringComparison.OrdinalIgnoreCase));
        CommandsListBox.SelectedItem = match ?? Commands.FirstOrDefault();
        // With no commands the editor is cleared and disabled explicitly, because assigning a null
        // selection to an empty list may raise no SelectionChanged.
        if (CommandsListBox.SelectedItem is null)
            LoadCommand(null);
    }

    private void CommandsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        LoadCommand(CommandsListBox.SelectedItem as CustomCommand);

    private void LoadCommand(CustomCommand? command)
    {
        _loadingSelection = true;
        EditorPanel.DataContext = command;
        EditorPanel.IsEnabled = command is not null;
        // Numpad keys taken by OBS actions or by other commands are not offered.
        NumpadHotkeyChoices.Fill(HotkeyComboBox,
            Commands.Where(c => !ReferenceEquals(c, command) && c.HotkeyNumber.HasValue).Select(c => c.HotkeyNumber!.Value).Concat(_hotkeysUsedElsewhere),
            command?.HotkeyNumber);
        // Preselects the first step; with no command the null-lifted comparison is false, giving
        // -1.
        StepsListBox.SelectedIndex = command?.Steps.Count > 0 ? 0 : -1;
        _loadingSelection = false;
    }

    private void HotkeyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingSelection && CommandsListBox.SelectedItem is CustomCommand command)
            command.HotkeyNumber = HotkeyComboBox.SelectedItem as int?;
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        var command = new CustomCommand
        {
            Trigger = "!new",
            Steps = [new CommandStep { StepType = CommandStepType.Response, Response = "Hello {user}!" }]
        };
        Commands.Add(command);
        // Selecting the new command raises SelectionChanged, which loads it into the editor.
        CommandsListBox.SelectedItem = command;
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (CommandsListBox.SelectedItem is CustomCommand command)
            Commands.Remove(command);
    }

    private void AddStepButton_Click(object sender, RoutedEventArgs e)
    {
        if (CommandsListBox.SelectedItem is not CustomCommand command)
            return;
        var step = new CommandStep { StepType = CommandStepType.Response };
        command.Steps.Add(step);
        StepsListBox.SelectedItem = step;
    }

    private void RemoveStepButton_Click(object sender, RoutedEventArgs e)
    {
        if (CommandsListBox.SelectedItem is CustomCommand command && StepsListBox.SelectedItem is CommandStep step)
            command.Steps.Remove(step);
    }

    private void MoveStepUpButton_Click(object sender, RoutedEventArgs e)
    {
        if (CommandsListBox.SelectedItem is CustomCommand command && StepsListBox.SelectedItem is CommandStep step)
        {
            var index = command.Steps.IndexOf(step);
            // Index 0 is left alone, so the first step cannot move above the top.
            if (index > 0)
                command.Steps.Move(index, index - 1);
        }
    }

    private void PickColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (CommandsListBox.SelectedItem is not CustomCommand command)
            return;
        var initial = ColorConverter.ConvertFromString(command.IconColor ?? string.Empty) is Color c ? c : Color.FromRgb(0x18, 0xC3, 0xF8);
        var picker = new Windows.ColorPickerWindow(initial) { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() == true)
        {
            // Stored as #RRGGBB; the alpha of the picked colour is dropped.
            command.IconColor = $"#{picker.SelectedColor.R:X2}{picker.SelectedColor.G:X2}{picker.SelectedColor.B:X2}";
            IconColorTextBox.Text = command.IconColor;
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (TryBuildCommands(out var commands))
            Saved?.Invoke(this, commands);
    }

    public bool TryAutoSave()
    {
        if (!TryBuildCommands(out var commands))
            return false;
        // Returns false after the warning has been shown, so the caller knows nothing was applied.
        _applyUpdates(commands);
        return true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Checks every command and hands out clones with role names filled from the role ids.
    /// </summary>
    private bool TryBuildCommands(out IReadOnlyList<CustomCommand> commands)
    {
        commands = [];
        foreach (var command in Commands)
        {
            // Trims in place, so the duplicate check and the saved clones see trimmed triggers;
            // this stays even when a later check fails.
            command.Trigger = command.Trigger?.Trim() ?? string.Empty;
            // An empty trigger is allowed only for timed commands.
            if (command.Trigger.Length == 0 && !command.IsTimed)
            {
                MessageBox.Show("Each command needs a trigger (only timed commands may go without).", "Commands", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (command.IsTimed && command.TimedIntervalMinutes <= 0)
            {
                MessageBox.Show($"The interval of '{command.Trigger}' must be at least one minute.", "Commands", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (command.AccessLevel == CommandAccessLevel.CustomRole && string.IsNullOrWhiteSpace(command.RequiredRoleId))
            {
                MessageBox.Show($"Choose the role that may run '{command.Trigger}'.", "Commands", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Names are refreshed from ids on every build; an id with no matching role gives a
            // null name.
            command.RequiredRoleName = RoleName(command.RequiredRoleId);
            foreach (var response in command.Steps.SelectMany(s => s.ConditionalResponses).Concat(command.ConditionalResponses))
                response.RoleName = RoleName(response.RoleId);
        }

        // Empty triggers are skipped so several timed commands without one do not clash; "!Hi" and
        // "!hi" count as duplicates.
        var duplicate = Commands.Where(c => c.Trigger.Length > 0)
            .GroupBy(c => c.Trigger, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            MessageBox.Show($"The trigger '{duplicate.Key}' is used more than once.", "Commands", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Cloned again so further edits in this view do not reach the list already handed out.
        commands = Commands.Select(c => c.Clone()).ToList();
        return true;
    }

    private string? RoleName(string? roleId) =>
        _roles.FirstOrDefault(r => string.Equals(r.Id, roleId, StringComparison.OrdinalIgnoreCase))?.Name;
}
