/*
 * Edits a first-time-chat settings object inside a WPF control, working on clones so the caller's
 * settings change only when a save succeeds. The constructor copies settings, sounds and roles,
 * fills the controls, and shows the first override rule. The override rules form a master-detail
 * editor. `_activeRule` is the rule whose values the detail controls show, and
 * `ApplyCurrentUserEdits` writes those controls back into it before the selection changes, a rule
 * is added, or a save runs. `TrySaveSettings` validates the rules, builds a fresh settings object
 * from the controls, stores it and raises `Saved`. A chain of Update helpers derives each
 * control's enabled state from the checkboxes above it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows
{
    public partial class FirstTimeChatWindow : UserControl, IAutoSaveView
    {
        private readonly List<SoundAsset> _sounds;
        private readonly List<RoleOption> _roles;
        private readonly FirstTimeChatSettings _workingSettings;
        private readonly ObservableCollection<FirstTimeChatUserRule> _userRules = new();
        private readonly ObservableCollection<string> _blacklistedUsers = new();
        /// <summary>
        /// True while code changes the rule list's selection or fills the detail controls. Only the
        /// list's SelectionChanged handler checks it, so a programmatic selection change neither
        /// writes edits nor reloads the details.
        /// </summary>
        private bool _suppressUserEvents;
        /// <summary>
        /// The rule whose values the detail controls currently show and whose values they are
        /// written back into. It can differ from the list's SelectedItem between a selection change
        /// and its handler.
        /// </summary>
        private FirstTimeChatUserRule? _activeRule;

        /// <summary>
        /// Stays null until a save passes validation, then holds the object passed to `Saved`.
        /// </summary>
        public FirstTimeChatSettings? ResultSettings { get; private set; }

        public event System.EventHandler<FirstTimeChatSettings>? Saved;
        public event System.EventHandler<string>? PlaySoundRequested;
        public event System.EventHandler? CloseRequested;

        /// <summary>
        /// Pairs a role id with its display name so `RoleComboBox` can show names while
        /// `SelectedValue` yields ids.
        /// </summary>
        private sealed class RoleOption
        {
            public string Id { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;
        }

        public FirstTimeChatWindow(FirstTimeChatSettings settings, IEnumerable<SoundAsset> sounds, IEnumerable<RoleDefinition> roles)
        {
            // The clone keeps edits off the caller's object; a null argument starts from default
            // settings.
            _workingSettings = settings?.Clone() ?? new FirstTimeChatSettings();
            _sounds = sounds?.Select(s => s.Clone()).ToList() ?? new List<SoundAsset>();
            // Roles with no id are dropped, blank names display as "(unnamed role)", and the list
            // is sorted by name ignoring case.
            _roles = roles?
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Id))
                .Select(r => new RoleOption { Id = r.Id, Name = string.IsNullOrWhiteSpace(r.Name) ? "(unnamed role)" : r.Name.Trim() })
                .OrderBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<RoleOption>();

            // Must run before any named control below is touched.
            InitializeComponent();

            DataContext = this;
            SoundComboBox.ItemsSource = _sounds;
            UserSoundComboBox.ItemsSource = _sounds;
            RoleComboBox.ItemsSource = _roles;
            UserRulesListBox.ItemsSource = _userRules;
            BlacklistListBox.ItemsSource = _blacklistedUsers;

            // Each rule is cloned again, so edits made through `_activeRule` change only these
            // copies, never `_workingSettings.CustomUsers`.
            foreach (var rule in _workingSettings.CustomUsers ?? new List<FirstTimeChatUserRule>())
            {
                _userRules.Add(rule.Clone());
            }

            // Blank blacklist entries are skipped when loading.
            foreach (var user in _workingSettings.GlobalBlacklist ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(user))
                {
                    _blacklistedUsers.Add(user);
                }
            }

            EnableCheckBox.IsChecked = _workingSettings.Enabled;
            SendMessageCheckBox.IsChecked = _workingSettings.SendMessage;
            MessageTextBox.Text = _workingSettings.MessageTemplate;
            PlaySoundCheckBox.IsChecked = _workingSettings.PlaySound;
            SoundComboBox.SelectedValue = _workingSettings.SoundId;

            // `_activeRule` is also set directly, so the details show the first rule even if the
            // selection change is not handled here.
            if (_userRules.Count > 0)
            {
                UserRulesListBox.SelectedIndex = 0;
                _activeRule = _userRules[0];
            }

            // Enabled states are computed only after every value is loaded, since they read the
            // checkboxes.
            UpdateMessageInputs();
            UpdateSoundInputs();
            LoadSelectedUserRule();
            UpdateBlacklistControls();
        }

        private void UpdateMessageInputs()
        {
            // A null (indeterminate) checkbox counts as unchecked, so the box is enabled only when
            // both are explicitly checked.
            MessageTextBox.IsEnabled = EnableCheckBox.IsChecked == true && SendMessageCheckBox.IsChecked == true;
        }

        private void UpdateSoundInputs()
        {
            var enabled = EnableCheckBox.IsChecked == true && PlaySoundCheckBox.IsChecked == true;
            // With no sounds loaded the combo stays disabled even when sound is switched on.
            SoundComboBox.IsEnabled = enabled && _sounds.Count > 0;
        }

        private void UpdateUserRuleControls()
        {
            var hasUserRule = UserRulesListBox.SelectedItem is FirstTimeChatUserRule;
            UserDetailsPanel.IsEnabled = hasUserRule;
            RemoveUserButton.IsEnabled = hasUserRule;
            UserEnabledCheckBox.IsEnabled = hasUserRule;
            UpdateUserOverrideInputs();
        }

        /// <summary>
        /// Enabling cascades from the top. A selected rule enables the target fields: the name box
        /// only for a user target, and the role combo only for a role target when roles exist. The
        /// per-rule send and play checkboxes also need the rule itself to be enabled.
        /// </summary>
        private void UpdateUserOverrideInputs()
        {
            var hasRule = UserRulesListBox.SelectedItem is FirstTimeChatUserRule;
            var enabled = hasRule && UserEnabledCheckBox.IsChecked == true;
            var roleMatch = hasRule && RoleTargetRadioButton.IsChecked == true;

            UserNameTextBox.IsEnabled = hasRule && UserTargetRadioButton.IsChecked == true;
            RoleLabelTextBlock.IsEnabled = hasRule;
            RoleComboBox.IsEnabled = roleMatch && _roles.Count > 0;

            UserSendMessageCheckBox.IsEnabled = enabled;
            UserPlaySoundCheckBox.IsEnabled = enabled;
            UpdateUserMessageInputs();
            UpdateUserSoundInputs();
        }

        private void UpdateUserMessageInputs()
        {
            var messageEnabled = (UserRulesListBox.SelectedItem is FirstTimeChatUserRule && UserEnabledCheckBox.IsChecked == true) &&
                                 UserSendMessageCheckBox.IsChecked == true;
            UserMessageTextBox.IsEnabled = messageEnabled;
        }

        private void UpdateUserSoundInputs()
        {
            var soundEnabled = (UserRulesListBox.SelectedItem is FirstTimeChatUserRule && UserEnabledCheckBox.IsChecked == true) &&
                               UserPlaySoundCheckBox.IsChecked == true;
            UserSoundComboBox.IsEnabled = soundEnabled && _sounds.Count > 0;
            // The preview button also needs a sound actually chosen in the combo.
            UserPlaySoundButton.IsEnabled = soundEnabled && UserSoundComboBox.SelectedValue is string;
        }

        /// <summary>
        /// Returns false when validation fails; in that case neither `ResultSettings` nor `Saved`
        /// is touched.
        /// </summary>
        public bool TryAutoSave()
        {
            return TrySaveSettings();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            TrySaveSettings();
        }

        private bool TrySaveSettings()
        {
            // Flushes the displayed rule first so validation sees edits not yet written into it.
            ApplyCurrentUserEdits();

            // A user override fails when its name is empty after normalising, e.g. "@" becomes "".
            // A role override fails when it has no `RoleId`.
            if (_userRules.Any(r => IsUserOverride(r) ? string.IsNullOrWhiteSpace(NormalizeUserName(r.UserName)) : string.IsNullOrWhiteSpace(r.RoleId)))
            {
                MessageBox.Show(
                    "Each custom override requires either a Twitch username or a selected role.",
                    "First Time Chat",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            // Rules are grouped by key ignoring case, so user rules "@Bob" and "bob" both key as
            // user:bob and collide; only the first duplicated group is reported.
            var duplicate = _userRules
                .GroupBy(GetRuleKey, System.StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.First())
                .FirstOrDefault();

            if (duplicate != null)
            {
                var label = IsUserOverride(duplicate) ? NormalizeUserName(duplicate.UserName) : $"Role: {duplicate.RoleName ?? "(missing role)"}";
                MessageBox.Show(
                    $"Override '{label}' is listed multiple times.",
                    "First Time Chat",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            // The result is built from the controls, not `_workingSettings`. Rules are cloned
            // again so later edits in this window don't reach the saved object. Blacklist entries
            // are trimmed, blanks are dropped, and case-insensitive duplicates keep their first
            // spelling.
            var result = new FirstTimeChatSettings
            {
                Enabled = EnableCheckBox.IsChecked == true,
                SendMessage = SendMessageCheckBox.IsChecked == true,
                MessageTemplate = MessageTextBox.Text?.Trim() ?? string.Empty,
                PlaySound = PlaySoundCheckBox.IsChecked == true,
                SoundId = SoundComboBox.SelectedValue as string,
                CustomUsers = _userRules.Select(r => r.Clone()).ToList(),
                GlobalBlacklist = _blacklistedUsers
                    .Select(u => u?.Trim())
                    .Where(u => !string.IsNullOrWhiteSpace(u))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .Select(u => u!)
                    .ToList()
            };

            // `ResultSettings` is set before `Saved` fires, so handlers can already read it.
            ResultSettings = result;
            Saved?.Invoke(this, result);
            return true;
        }

        private void ApplyCurrentUserEdits()
        {
            // Nothing is displayed for a rule, so there is nowhere to write the edits.
            if (_activeRule == null)
            {
                return;
            }

            var matchRole = RoleTargetRadioButton.IsChecked == true;
            _activeRule.MatchRole = matchRole;
            // The chosen target clears the other one: a role rule gets an empty `UserName`, and a
            // user rule loses `RoleId` and `RoleName`.
            _activeRule.UserName = matchRole ? string.Empty : NormalizeUserName(UserNameTextBox.Text);
            _activeRule.RoleId = matchRole ? RoleComboBox.SelectedValue as string : null;
            // `RoleName` is looked up by exact id in the current role list and becomes null if the
            // id is not there.
            _activeRule.RoleName = matchRole
                ? _roles.FirstOrDefault(r => string.Equals(r.Id, _activeRule.RoleId, System.StringComparison.Ordinal))?.Name
                : null;
            _activeRule.Enabled = UserEnabledCheckBox.IsChecked == true;
            _activeRule.SendMessage = UserSendMessageCheckBox.IsChecked == true;
            _activeRule.MessageTemplate = UserMessageTextBox.Text?.Trim() ?? string.Empty;
            _activeRule.PlaySound = UserPlaySoundCheckBox.IsChecked == true;
            _activeRule.SoundId = UserSoundComboBox.SelectedValue as string;

            // Re-renders the list items so changes to the mutated rule appear in its entry.
            UserRulesListBox.Items.Refresh();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Raises the close request without saving; edits in this window are simply not
            // applied.
            CloseRequested?.Invoke(this, System.EventArgs.Empty);
        }

        private void SendMessageCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateMessageInputs();
        }

        private void PlaySoundCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSoundInputs();
        }

        private void EnableCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateMessageInputs();
            UpdateSoundInputs();
        }

        private void UserRulesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressUserEvents)
            {
                return;
            }

            // Order matters: the previous rule's edits are saved before `_activeRule` moves,
            // otherwise they would be lost or written into the newly selected rule.
            ApplyCurrentUserEdits();
            _activeRule = UserRulesListBox.SelectedItem as FirstTimeChatUserRule;
            LoadSelectedUserRule();
        }

        private void LoadSelectedUserRule()
        {
            // Setting the controls below can fire their change handlers, so the list handler is
            // suppressed while they are filled.
            _suppressUserEvents = true;
            var rule = _activeRule;

            if (rule != null)
            {
                UserNameTextBox.Text = rule.UserName;
                UserTargetRadioButton.IsChecked = IsUserOverride(rule);
                RoleTargetRadioButton.IsChecked = !IsUserOverride(rule);
                RoleComboBox.SelectedValue = rule.RoleId;
                UserEnabledCheckBox.IsChecked = rule.Enabled;
                UserSendMessageCheckBox.IsChecked = rule.SendMessage;
                UserMessageTextBox.Text = rule.MessageTemplate;
                UserPlaySoundCheckBox.IsChecked = rule.PlaySound;
                UserSoundComboBox.SelectedValue = rule.SoundId;
            }
            else
            {
                // With no rule these defaults fill the details; `UpdateUserRuleControls` then
                // disables them because nothing is selected.
                UserNameTextBox.Text = string.Empty;
                UserTargetRadioButton.IsChecked = true;
                RoleTargetRadioButton.IsChecked = false;
                RoleComboBox.SelectedIndex = -1;
                UserEnabledCheckBox.IsChecked = true;
                UserSendMessageCheckBox.IsChecked = true;
                UserMessageTextBox.Text = "Welcome {user}!";
                UserPlaySoundCheckBox.IsChecked = false;
                UserSoundComboBox.SelectedIndex = -1;
            }

            _suppressUserEvents = false;
            // Recomputed after loading because the enabled states depend on the checkbox values
            // just set.
            UpdateUserRuleControls();
        }

        private void AddUserButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyCurrentUserEdits();
            // A new rule starts as a user override with the global message template as loaded at
            // construction, not the text currently in `MessageTextBox`.
            var rule = new FirstTimeChatUserRule
            {
                UserName = string.Empty,
                MatchRole = false,
                RoleId = null,
                RoleName = null,
                Enabled = true,
                SendMessage = true,
                MessageTemplate = _workingSettings.MessageTemplate,
                PlaySound = false
            };
            _userRules.Add(rule);
            _activeRule = rule;
            // `_activeRule` already points at the new rule here. Without suppression the handler
            // would write the previous rule's displayed values into the new rule.
            _suppressUserEvents = true;
            UserRulesListBox.SelectedItem = rule;
            _suppressUserEvents = false;
            LoadSelectedUserRule();
        }

        private void RemoveUserButton_Click(object sender, RoutedEventArgs e)
        {
            // Pending edits of the removed rule are discarded rather than applied.
            if (UserRulesListBox.SelectedItem is FirstTimeChatUserRule rule)
            {
                var removalIndex = UserRulesListBox.SelectedIndex;
                _userRules.Remove(rule);

                if (_userRules.Count > 0)
                {
                    // Selection stays at the same position or moves to the new last rule; removing
                    // index 2 of 3 rules leaves 2 rules and selects index 1.
                    var newIndex = System.Math.Min(removalIndex, _userRules.Count - 1);
                    _activeRule = _userRules[newIndex];
                    // Suppressed for the same reason as when adding: the removed rule's displayed
                    // values must not be written into the next rule.
                    _suppressUserEvents = true;
                    UserRulesListBox.SelectedIndex = newIndex;
                    _suppressUserEvents = false;
                    LoadSelectedUserRule();
                }
                else
                {
                    _activeRule = null;
                    LoadSelectedUserRule();
                }
            }
        }

        private void UserEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateUserOverrideInputs();
        }

        private void OverrideTarget_Changed(object sender, RoutedEventArgs e)
        {
            UpdateUserOverrideInputs();
        }

        private void UserSendMessageCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateUserMessageInputs();
        }

        private void UserPlaySoundCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateUserSoundInputs();
        }

        private void UserSoundComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateUserSoundInputs();
        }

        private void RoleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateUserOverrideInputs();
        }

        private void UserPlaySoundButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a missing or blank sound id before asking the host to play it.
            if (UserSoundComboBox.SelectedValue is not string soundId || string.IsNullOrWhiteSpace(soundId))
            {
                MessageBox.Show("Pick a sound to play.", "Walk-ons", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            PlaySoundRequested?.Invoke(this, soundId);
        }

        private void AddBlacklistButton_Click(object sender, RoutedEventArgs e)
        {
            // A leading @ is stripped, so "@Bob" is stored as "Bob". A case-insensitive duplicate
            // clears the box without adding anything.
            var entry = NormalizeUserName(BlacklistEntryTextBox.Text);
            if (string.IsNullOrWhiteSpace(entry))
            {
                return;
            }

            if (_blacklistedUsers.Any(u => string.Equals(u, entry, System.StringComparison.OrdinalIgnoreCase)))
            {
                BlacklistEntryTextBox.Clear();
                return;
            }

            _blacklistedUsers.Add(entry);
            BlacklistEntryTextBox.Clear();
        }

        private void RemoveBlacklistButton_Click(object sender, RoutedEventArgs e)
        {
            if (BlacklistListBox.SelectedItem is string entry)
            {
                // Removes the first entry equal to the selected string.
                _blacklistedUsers.Remove(entry);
            }
        }

        private void BlacklistListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateBlacklistControls();
        }

        private void UpdateBlacklistControls()
        {
            // The remove button works only with a selected entry.
            RemoveBlacklistButton.IsEnabled = BlacklistListBox.SelectedItem is string;
        }

        /// <summary>
        /// `MatchRole` false means the rule targets a username.
        /// </summary>
        private static bool IsUserOverride(FirstTimeChatUserRule rule) => !rule.MatchRole;

        /// <summary>
        /// Builds the key used for duplicate checks. A role rule gives "role:" plus its id, or just
        /// "role:" when the id is null; a user rule gives "user:" plus the normalised name.
        /// </summary>
        private static string GetRuleKey(FirstTimeChatUserRule rule)
        {
            if (!IsUserOverride(rule))
            {
                return $"role:{rule.RoleId}";
            }

            return $"user:{NormalizeUserName(rule.UserName)}";
        }

        private static string NormalizeUserName(string? value) => value?.Trim().TrimStart('@') ?? string.Empty;
    }
}
