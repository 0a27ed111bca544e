/*
 * Edits shoutout queue settings and manages the live queue from one panel. The settings are edited
 * on a private Clone. The queue state object is shared and set as DataContext, so the clear and
 * remove buttons act on it at once, without Save. Save checks the trigger, copies the control
 * values into the working copy and raises Saved with a fresh Clone. Close only raises
 * CloseRequested and leaves the rest to the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows
{
    public partial class ShoutoutQueueWindow : UserControl
    {
        private readonly ShoutoutQueueSettings _workingSettings;
        private readonly ShoutoutQueueState _state;

        public ShoutoutQueueWindow(ShoutoutQueueSettings settings, ShoutoutQueueState state)
        {
            // Null settings fall back to a new default ShoutoutQueueSettings.
            _workingSettings = settings?.Clone() ?? new ShoutoutQueueSettings();
            _state = state;
            InitializeComponent();

            DataContext = _state;
            EnabledCheckBox.IsChecked = _workingSettings.Enabled;
            TriggerCommandTextBox.Text = _workingSettings.TriggerCommand;
            AnnounceDelayedEntriesCheckBox.IsChecked = _workingSettings.AnnounceDelayedEntriesInChat;
        }

        public event EventHandler<ShoutoutQueueSettings>? Saved;
        public event EventHandler? CloseRequested;

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // A null text box value becomes empty, so the whitespace check below rejects it.
            var trigger = TriggerCommandTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(trigger))
            {
                MessageBox.Show("Enter a command trigger (example: !shoutout).", "Shoutout Queue", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _workingSettings.Enabled = EnabledCheckBox.IsChecked == true;
            _workingSettings.TriggerCommand = trigger;
            _workingSettings.AnnounceDelayedEntriesInChat = AnnounceDelayedEntriesCheckBox.IsChecked == true;

            // Subscribers receive a Clone rather than the working object.
            Saved?.Invoke(this, _workingSettings.Clone());
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ClearQueueButton_Click(object sender, RoutedEventArgs e)
        {
            _state.Clear();
        }

        private void RemoveQueueEntryButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag holds a ShoutoutQueueEntry removes anything; any other
            // sender or Tag is ignored.
            if (sender is not Button button || button.Tag is not ShoutoutQueueEntry entry)
            {
                return;
            }

            _state.Remove(entry);
        }
    }
}
