/*
 * Lets the user edit a working list of counters in a WPF control: pick one from the list box, edit
 * its name, token, auto-reset flag and value, then save. The list holds `Clone` results of the
 * counters passed in, and `Saved` hands out fresh `Clone` results, so the host gets its data only
 * through that event. Selecting an item loads the editor fields under the `_suppressUpdates`
 * guard, and the edit handlers write changes back to the selected counter. The host can also push
 * live values with `UpdateCounterValues` or reset counters with `ApplyAutoResetForNewStream`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;

namespace TwitchBotApp
{
    public partial class CountersWindow : UserControl
    {
        /// <summary>
        /// Anchored pattern: one or more ASCII letters, digits or underscores, so "wins_total"
        /// passes and "wins-total" or "" fails.
        /// </summary>
        private static readonly Regex TokenRegex = new("^[A-Za-z0-9_]+$", RegexOptions.Compiled);

        /// <summary>
        /// Mirrors the list box's selected item; null means the empty-state panel is shown and
        /// every edit handler does nothing.
        /// </summary>
        private CounterDefinition? _selectedCounter;
        /// <summary>
        /// Set while code fills the editor fields, so the TextChanged and checkbox handlers don't
        /// write those values back into the counter.
        /// </summary>
        private bool _suppressUpdates;

        /// <summary>
        /// Raised only after every counter passes validation in `SaveButton_Click`; saving does not
        /// close the control.
        /// </summary>
        public event EventHandler<CounterDefinition[]>? Saved;
        public event EventHandler? CloseRequested;

        public ObservableCollection<CounterDefinition> Counters { get; } = new();

        public CountersWindow(IEnumerable<CounterDefinition> counters)
        {
            InitializeComponent();
            DataContext = this;

            foreach (var counter in counters ?? Enumerable.Empty<CounterDefinition>())
            {
                Counters.Add(counter.Clone());
            }

            if (Counters.Count > 0)
            {
                // Setting the index raises SelectionChanged, which shows the panels and loads the
                // fields. An empty list raises no such event, so the else branch sets the panels
                // itself.
                CountersListBox.SelectedIndex = 0;
            }
            else
            {
                UpdatePanels(hasSelection: false);
            }
        }

        private void CountersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedCounter = CountersListBox.SelectedItem as CounterDefinition;
            var hasSelection = _selectedCounter is not null;
            UpdatePanels(hasSelection);
            if (!hasSelection)
            {
                return;
            }

            // Without the guard, loading `NormalizedToken` into the token box would run
            // `TokenTextBox_TextChanged` and overwrite `Token`, and loading the name would trigger
            // a needless list refresh.
            _suppressUpdates = true;
            CounterNameTextBox.Text = _selectedCounter!.Name;
            TokenTextBox.Text = _selectedCounter.NormalizedToken;
            TokenPreviewTextBlock.Text = string.IsNullOrWhiteSpace(_selectedCounter.VariableToken)
                ? "Use as {yourtoken}"
                : $"Use as {_selectedCounter.VariableToken}";
            ResetOnNewStreamCheckBox.IsChecked = _selectedCounter.ResetOnNewStream;
            CurrentValueTextBlock.Text = _selectedCounter.Value.ToString(CultureInfo.InvariantCulture);
            SetValueTextBox.Text = _selectedCounter.Value.ToString(CultureInfo.InvariantCulture);
            _suppressUpdates = false;
        }

        private void UpdatePanels(bool hasSelection)
        {
            DetailsPanel.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            EmptyStatePanel.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
        }

        private void AddCounterButton_Click(object sender, RoutedEventArgs e)
        {
            // Numbering follows the current count. With counters "counter1" and "counter3" left
            // after a removal, the next one is "Counter 3"/"counter3", which duplicates a token.
            // The save check reports that case.
            var nextIndex = Counters.Count + 1;
            var newCounter = new CounterDefinition
            {
                Name = $"Counter {nextIndex}",
                Token = $"counter{nextIndex}",
                Value = 0
            };

            Counters.Add(newCounter);
            CountersListBox.SelectedItem = newCounter;
        }

        private void RemoveCounterButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCounter is null)
            {
                return;
            }

            // Read before removal, because removing the selected item changes the list box's
            // selection.
            var deletedIndex = CountersListBox.SelectedIndex;
            Counters.Remove(_selectedCounter);
            if (Counters.Count == 0)
            {
                CountersListBox.SelectedIndex = -1;
                _selectedCounter = null;
                UpdatePanels(hasSelection: false);
            }
            else
            {
                // Keeps the same position or steps back at the end. Deleting index 2 of 3 leaves 2
                // items, so Min(2, 1) selects index 1.
                CountersListBox.SelectedIndex = Math.Min(deletedIndex, Counters.Count - 1);
            }
        }

        private void CounterNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressUpdates || _selectedCounter is null)
            {
                return;
            }

            _selectedCounter.Name = CounterNameTextBox.Text ?? string.Empty;
            // The list's display is refreshed by hand so edits to the selected counter show in its
            // rows.
            CountersListBox.Items.Refresh();
        }

        private void TokenTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressUpdates || _selectedCounter is null)
            {
                return;
            }

            // The raw text is normalized before it is stored, so `Token` may differ from what is
            // typed. The box itself is not rewritten, which would move the caret while typing.
            _selectedCounter.Token = WordListDefinition.NormalizeToken(TokenTextBox.Text);
            TokenPreviewTextBlock.Text = string.IsNullOrWhiteSpace(_selectedCounter.VariableToken)
                ? "Use as {yourtoken}"
                : $"Use as {_selectedCounter.VariableToken}";
            CountersListBox.Items.Refresh();
        }

        private void ResetOnNewStreamCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressUpdates || _selectedCounter is null)
            {
                return;
            }

            _selectedCounter.ResetOnNewStream = ResetOnNewStreamCheckBox.IsChecked == true;
        }

        private void CountUpButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCounter is null)
            {
                return;
            }

            _selectedCounter.Value++;
            RefreshValue();
        }

        private void CountDownButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCounter is null)
            {
                return;
            }

            _selectedCounter.Value--;
            RefreshValue();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCounter is null)
            {
                return;
            }

            _selectedCounter.Value = 0;
            RefreshValue();
        }

        private void SetButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCounter is null)
            {
                return;
            }

            // NumberStyles.Integer accepts a leading sign and surrounding whitespace, so " -5 "
            // parses. "1,000" and "3.0" fail and show the warning, leaving the value unchanged.
            if (!int.TryParse(SetValueTextBox.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                MessageBox.Show("Enter a valid number to set the count.", "Counters", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _selectedCounter.Value = value;
            RefreshValue();
        }

        /// <summary>
        /// Syncs both value displays and the list after any change made through the buttons.
        /// </summary>
        private void RefreshValue()
        {
            if (_selectedCounter is null)
            {
                return;
            }

            CurrentValueTextBlock.Text = _selectedCounter.Value.ToString(CultureInfo.InvariantCulture);
            SetValueTextBox.Text = _selectedCounter.Value.ToString(CultureInfo.InvariantCulture);
            CountersListBox.Items.Refresh();
        }

        /// <summary>
        /// Public entry for the host at stream start. Only counters flagged ResetOnNewStream go to
        /// 0; the others keep their values.
        /// </summary>
        public void ApplyAutoResetForNewStream()
        {
            if (Counters.Count == 0)
            {
                return;
            }

            _suppressUpdates = true;
            foreach (var counter in Counters)
            {
                if (counter.ResetOnNewStream)
                {
                    counter.Value = 0;
                }
            }

            _suppressUpdates = false;
            // The selected counter's fields are updated directly because changing Value does not
            // refresh them here.
            if (_selectedCounter is not null)
            {
                CurrentValueTextBlock.Text = _selectedCounter.Value.ToString(CultureInfo.InvariantCulture);
                SetValueTextBox.Text = _selectedCounter.Value.ToString(CultureInfo.InvariantCulture);
            }

            CountersListBox.Items.Refresh();
        }

        /// <summary>
        /// Values are matched by counter Id. Counters whose Id is absent keep their value, and keys
        /// with no matching counter are ignored.
        /// </summary>
        public void UpdateCounterValues(IReadOnlyDictionary<string, int>? updatedValues)
        {
            if (updatedValues is null || updatedValues.Count == 0 || Counters.Count == 0)
            {
                return;
            }

            _suppressUpdates = true;
            foreach (var counter in Counters)
            {
                if (updatedValues.TryGetValue(counter.Id, out var updatedValue))
                {
                    counter.Value = updatedValue;
                }
            }

            _suppressUpdates = false;
            if (_selectedCounter is not null && updatedValues.TryGetValue(_selectedCounter.Id, out var selectedValue))
            {
                CurrentValueTextBlock.Text = selectedValue.ToString(CultureInfo.InvariantCulture);
                // The set box is left alone while it has focus, so a live update doesn't replace a
                // number the user is typing. The read-only current value is always updated.
                if (!SetValueTextBox.IsKeyboardFocusWithin && !SetValueTextBox.IsFocused)
                {
                    SetValueTextBox.Text = selectedValue.ToString(CultureInfo.InvariantCulture);
                }
            }

            CountersListBox.Items.Refresh();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimming and normalizing happen in place while checking. On the first invalid
            // counter the method returns, and counters already visited keep their trimmed and
            // normalized values.
            foreach (var counter in Counters)
            {
                counter.Name = counter.Name?.Trim() ?? string.Empty;
                counter.Token = WordListDefinition.NormalizeToken(counter.Token);

                if (string.IsNullOrWhiteSpace(counter.Name))
                {
                    MessageBox.Show("Every counter needs a display name.", "Counters", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(counter.Token))
                {
                    MessageBox.Show($"Set a variable token for \"{counter.Name}\".", "Counters", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!TokenRegex.IsMatch(counter.Token))
                {
                    MessageBox.Show("Tokens can only contain letters, numbers, or underscores. Example: wins_total", "Counters", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Case-insensitive comparison means "Wins" and "wins" count as duplicates; only the
            // first duplicated group is reported.
            var duplicateToken = Counters
                .GroupBy(c => c.Token, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);

            if (duplicateToken is not null)
            {
                // The tripled braces in the interpolated string print the key inside literal
                // braces, for example {wins}.
                MessageBox.Show($"Duplicate token detected: {{{duplicateToken.Key}}}. Each counter needs a unique token.", "Counters", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Sends `Clone` results, not the items the window keeps editing.
            Saved?.Invoke(this, Counters.Select(c => c.Clone()).ToArray());
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing is left to whoever handles the event; unsaved edits are not sent.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
