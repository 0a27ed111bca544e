using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TwitchBotApp.Models;

namespace TwitchBotApp
{
    public partial class WordListsWindow : UserControl
    {
        /// <summary>
        /// Save checks each normalized token against this pattern: one or more ASCII letters,
        /// digits or underscores and nothing else. So "slap_choice" passes, while an empty string
        /// or "slap-choice" fails.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TokenRegex = new(@"^[A-Za-z0-9_]+$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Bound through DataContext, this holds the working set that Save validates and that Saved
        /// hands out as an array of Clone results.
        /// </summary>
        public ObservableCollection<WordListDefinition> Lists { get; } = new();
        /// <summary>
        /// Raised by auto-save after structural edits and by the Save button after validation, each
        /// time with a new array built from Clone of every list.
        /// </summary>
        public event EventHandler<WordListDefinition[]>? Saved;
        public event EventHandler? CloseRequested;

        private WordListDefinition? _selectedList;
        /// <summary>
        /// Set while SelectionChanged loads the selected list into the text boxes, so the
        /// TextChanged handlers don't write those same values back into the list.
        /// </summary>
        private bool _suppressUpdates;
        /// <summary>
        /// Guards TriggerAutoSave against re-entry if a Saved handler leads to another auto-save
        /// while the event is still being raised.
        /// </summary>
        private bool _autoSaveInProgress;

        public WordListsWindow(IEnumerable<WordListDefinition> lists)
        {
            InitializeComponent();
            DataContext = this;

            // A null argument is treated as an empty sequence, which ends in the empty-state
            // panel.
            foreach (var list in lists ?? Enumerable.Empty<WordListDefinition>())
            {
                Lists.Add(list.Clone());
            }

            if (Lists.Count > 0)
            {
                ListsListBox.SelectedIndex = 0;
            }
            else
            {
                // With no lists there is nothing to select, so the empty-state panel is shown
                // directly.
                UpdatePanels(false);
            }
        }

        private void ListsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as after removing the last list, hides the details and leaves the
            // text boxes untouched.
            _selectedList = ListsListBox.SelectedItem as WordListDefinition;
            UpdatePanels(_selectedList != null);

            if (_selectedList == null)
            {
                return;
            }

            _suppressUpdates = true;
            ListNameTextBox.Text = _selectedList.Name;
            TokenTextBox.Text = _selectedList.NormalizedToken;
            // The preview falls back to a placeholder text when VariableToken is blank.
            TokenPreviewTextBlock.Text = string.IsNullOrWhiteSpace(_selectedList.VariableToken)
                ? "Use as {yourtoken}"
                : $"Use as {_selectedList.VariableToken}";
            // The entries list box shows the selected list's own Entries collection, so adding or
            // removing entries there appears without resetting ItemsSource.
            EntriesListBox.ItemsSource = _selectedList.Entries;
            _suppressUpdates = false;
        }

        private void UpdatePanels(bool hasSelection)
        {
            DetailsPanel.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            EmptyStatePanel.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
        }

        private void AddListButton_Click(object sender, RoutedEventArgs e)
        {
            // Numbering follows the current count, so after removals a new name or token can
            // repeat an existing one. For example, with "List 1" and "List 3" left, the next list
            // is "List 3" with token "list3"; Save's duplicate-token check catches this.
            var nextIndex = Lists.Count + 1;
            var list = new WordListDefinition
            {
                Name = $"List {nextIndex}",
                Token = $"list{nextIndex}"
            };

            Lists.Add(list);
            ListsListBox.SelectedItem = list;
            TriggerAutoSave();
        }

        private void RemoveListButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedList == null)
            {
                return;
            }

            // The index is read before removal so the selection stays at the same position, or
            // moves to the new last item: removing index 2 of 3 selects index 1.
            var index = ListsListBox.SelectedIndex;
            Lists.Remove(_selectedList);

            if (Lists.Count == 0)
            {
                ListsListBox.SelectedIndex = -1;
                _selectedList = null;
                UpdatePanels(false);
            }
            else
            {
                ListsListBox.SelectedIndex = Math.Min(index, Lists.Count - 1);
            }

            TriggerAutoSave();
        }

        private void ListNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressUpdates || _selectedList == null)
            {
                return;
            }

            // Name edits change the model at once but don't trigger auto-save; the refresh makes
            // the new name appear in the list box.
            _selectedList.Name = ListNameTextBox.Text ?? string.Empty;
            ListsListBox.Items.Refresh();
        }

        private void TokenTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressUpdates || _selectedList == null)
            {
                return;
            }

            // The model stores the normalized token, but the text box is not rewritten and keeps
            // the raw typed text.
            var normalized = WordListDefinition.NormalizeToken(TokenTextBox.Text);
            _selectedList.Token = normalized;
            TokenPreviewTextBlock.Text = string.IsNullOrWhiteSpace(_selectedList.VariableToken)
                ? "Use as {yourtoken}"
                : $"Use as {_selectedList.VariableToken}";
            ListsListBox.Items.Refresh();
        }

        private void AddEntryButton_Click(object sender, RoutedEventArgs e)
        {
            AddEntry();
        }

        private void EntryTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AddEntry();
                // Marking the key handled stops Enter from being processed further once the entry
                // is added.
                e.Handled = true;
            }
        }

        private void AddEntry()
        {
            if (_selectedList == null)
            {
                return;
            }

            // Entries are trimmed and blank input is ignored; duplicates of existing entries are
            // accepted.
            var value = EntryTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            _selectedList.Entries.Add(value);
            EntryTextBox.Clear();
            TriggerAutoSave();
        }

        private void RemoveEntryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedList == null)
            {
                return;
            }

            // The entry comes from the button's CommandParameter; Remove drops only the first
            // equal string, so duplicates go one per click.
            if (sender is not Button btn || btn.CommandParameter is not string entry)
            {
                return;
            }

            _selectedList.Entries.Remove(entry);
            TriggerAutoSave();
        }

        private void TriggerAutoSave()
        {
            if (_autoSaveInProgress)
                return;

            try
            {
                _autoSaveInProgress = true;
                // Auto-save skips the checks in SaveButton_Click, so listeners can receive blank
                // names, invalid tokens or lists without entries.
                Saved?.Invoke(this, Lists.Select(l => l.Clone()).ToArray());
            }
            finally
            {
                // Cleared in finally so an exception from a handler does not block every later
                // auto-save.
                _autoSaveInProgress = false;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Validation stops at the first failing list with a warning, but lists before it have
            // already been trimmed and normalized in place, so a failed save still changes them.
            foreach (var list in Lists)
            {
                list.Name = list.Name?.Trim() ?? string.Empty;
                list.Token = WordListDefinition.NormalizeToken(list.Token);

                if (string.IsNullOrWhiteSpace(list.Name))
                {
                    MessageBox.Show("Every list needs a display name.", "Lists", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(list.Token))
                {
                    MessageBox.Show($"Set a variable token for \"{list.Name}\".", "Lists", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!TokenRegex.IsMatch(list.Token))
                {
                    MessageBox.Show("Tokens can only contain letters, numbers, or underscores. Example: slap_choice", "Lists", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Entries are trimmed and blanks dropped, then the collection is replaced; the
                // entries list box must be repointed at the new instance when it shows this list.
                var cleanedEntries = list.Entries
                    .Select(item => item?.Trim())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item!)
                    .ToArray();

                if (cleanedEntries.Length == 0)
                {
                    MessageBox.Show($"Add at least one entry for \"{list.Name}\".", "Lists", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                list.Entries = new ObservableCollection<string>(cleanedEntries);
                if (ReferenceEquals(list, _selectedList))
                {
                    EntriesListBox.ItemsSource = list.Entries;
                }
            }

            // Tokens are compared ignoring case, so "Slap" and "slap" count as duplicates; only
            // the first duplicate group found is reported.
            var duplicateToken = Lists.GroupBy(list => list.Token, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);

            if (duplicateToken != null)
            {
                // The triple braces print the token inside literal braces, for example {list3}.
                MessageBox.Show($"Duplicate token detected: {{{duplicateToken.Key}}}. Each list needs a unique token.", "Lists", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Saved?.Invoke(this, Lists.Select(l => l.Clone()).ToArray());
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is saved here; closing is left to whoever handles this event.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
