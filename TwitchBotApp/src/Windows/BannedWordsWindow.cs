/*
 * Edits the banned-word filter settings. The constructor fills the check boxes and text boxes from
 * the object returned by settings.Clone(). TryAutoSave is reached from the Save button or through
 * IAutoSaveView; it reads the controls back into that object, exposes it as Result and raises
 * Saved. Cancel only raises CloseRequested and never reads the controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows;

public partial class BannedWordsWindow : UserControl, IAutoSaveView
{
    private readonly BannedWordsSettings _settings;

    public event EventHandler<BannedWordsSettings>? Saved;
    public event EventHandler? CloseRequested;

    public BannedWordsWindow(BannedWordsSettings settings)
    {
        InitializeComponent();
        DataContext = this;

        _settings = settings.Clone();
        EnableFilterCheckBox.IsChecked = _settings.Enabled;
        WarnUserCheckBox.IsChecked = _settings.WarnUser;
        WarningMessageTextBox.Text = _settings.WarningMessage;
        // A null word list shows as an empty text box.
        var words = _settings.Words ?? new List<string>();
        WordsTextBox.Text = string.Join(Environment.NewLine, words);

        UpdateWarningState();
    }

    public BannedWordsSettings Result { get; private set; } = new();

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        TryAutoSave();
    }

    public bool TryAutoSave()
    {
        _settings.Enabled = EnableFilterCheckBox.IsChecked ?? false;
        _settings.WarnUser = WarnUserCheckBox.IsChecked ?? false;
        _settings.WarningMessage = WarningMessageTextBox.Text?.Trim() ?? string.Empty;

        // Each line holds one word. Lines are split on CR or LF, trimmed, and blank ones dropped.
        // Duplicates are removed ignoring case, keeping the first spelling, so "Spam", "  spam ",
        // "", "bad" becomes [Spam, bad].
        var entries = WordsTextBox.Text
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim())
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        _settings.Words = entries;

        Result = _settings;
        Saved?.Invoke(this, Result);
        return true;
    }

    private void WarnUserCheckBox_OnChanged(object sender, RoutedEventArgs e)
    {
        UpdateWarningState();
    }

    /// <summary>
    /// Disables and dims the warning message box whenever warning the user is unchecked.
    /// </summary>
    private void UpdateWarningState()
    {
        var enabled = WarnUserCheckBox.IsChecked ?? false;
        WarningMessageTextBox.IsEnabled = enabled;
        WarningMessageTextBox.Opacity = enabled ? 1.0 : 0.6;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
