/*
 * Edits a private clone of the link moderation settings through the controls of this user control.
 * The constructor copies the clone into check boxes, text boxes and two observable lists, one of
 * user names and one of role options. TryAutoSave, reached also from the Save button, reads every
 * control back and normalizes lists and numbers. It writes them into the same clone, publishes it
 * through Result and the Saved event, and Cancel only raises CloseRequested. Saved role ids are
 * shown with names from the roles passed in, falling back to the names stored beside those ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows
{
    /// <summary>
    /// Interaction logic for LinkModerationWindow.xaml
    /// </summary>
    public partial class LinkModerationWindow : UserControl, IAutoSaveView
    {
        /// <summary>
        /// Used both when the stored welcome message is blank at load and when the text box is
        /// blank or whitespace at save, so a saved message is never empty.
        /// </summary>
        private const string DefaultRaidWelcomeMessage = "Thank you for the raid, {raider}! Welcome in!";
        /// <summary>
        /// A clone of the caller's settings, so edits reach the caller only through Saved or
        /// Result; every save mutates and republishes this one instance.
        /// </summary>
        private readonly LinkModerationSettings _settings;
        /// <summary>
        /// Roles that may be picked in the combo box; filled once in the constructor and never
        /// changed.
        /// </summary>
        private readonly List<RoleOption> _availableRoles;
        public event EventHandler<LinkModerationSettings>? Saved;
        public event EventHandler? CloseRequested;

        public System.Collections.ObjectModel.ObservableCollection<string> Whitelist { get; } = new();
        /// <summary>
        /// Id and display name of one role; added entries are fresh instances, so removal from the
        /// whitelist never touches the combo box items.
        /// </summary>
        private sealed class RoleOption
        {
            public string Id { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;
        }
        private System.Collections.ObjectModel.ObservableCollection<RoleOption> WhitelistedRoles { get; } = new();

        public LinkModerationSettings Result { get; private set; } = new();

        public LinkModerationWindow(LinkModerationSettings settings, IEnumerable<RoleDefinition>? roles)
        {
            // Null roles and roles with blank ids are dropped, blank names become a placeholder,
            // and the rest sort by name ignoring case, so "beta" and "Alpha" list as "Alpha",
            // "beta".
            _availableRoles = (roles ?? Enumerable.Empty<RoleDefinition>())
                .Where(r => r is not null && !string.IsNullOrWhiteSpace(r.Id))
                .Select(r => new RoleOption
                {
                    Id = r.Id,
                    Name = string.IsNullOrWhiteSpace(r.Name) ? "(unnamed role)" : r.Name.Trim()
                })
                .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Must run before any named control is touched, and _availableRoles is already filled
            // for BuildWhitelistedRoleOptions further down.
            InitializeComponent();
            DataContext = this;

            _settings = settings.Clone();
            BlockLinksCheckBox.IsChecked = _settings.BlockLinks;

            AllowPermitCheckBox.IsChecked = _settings.AllowPermitCommand;

            foreach (var user in _settings.WhitelistedUsers)
            {
                Whitelist.Add(user);
            }

            foreach (var role in BuildWhitelistedRoleOptions())
            {
                WhitelistedRoles.Add(role);
            }

            RaidPermitCheckBox.IsChecked = _settings.AutoPermitRaiders;
            // A stored value of 0 or below shows as 1; on save the text is clamped again to 1 to
            // 240.
            RaidPermitDurationTextBox.Text = Math.Max(1, _settings.AutoPermitRaidersMinutes)
                .ToString(System.Globalization.CultureInfo.CurrentCulture);
            // Syncs the duration box's enabled state with the check box value just set.
            UpdateRaidPermitInputs();
            RaidWelcomeCheckBox.IsChecked = _settings.SendRaidWelcomeMessage;
            RaidWelcomeMessageTextBox.Text = string.IsNullOrWhiteSpace(_settings.RaidWelcomeMessage)
                ? DefaultRaidWelcomeMessage
                : _settings.RaidWelcomeMessage;
            UpdateRaidWelcomeInputs();
            WhitelistListBox.ItemsSource = Whitelist;
            RoleWhitelistListBox.ItemsSource = WhitelistedRoles;
            RoleWhitelistComboBox.ItemsSource = _availableRoles;
            // Preselects the first role so Add works at once; -1 leaves nothing selected when no
            // roles exist.
            RoleWhitelistComboBox.SelectedIndex = _availableRoles.Count > 0 ? 0 : -1;

            // Twitch role auto-whitelist
            TwitchRoleModeratorCheckBox.IsChecked = _settings.WhitelistedTwitchRoles.Contains(LinkModerationTwitchRole.Moderator);
            TwitchRoleVipCheckBox.IsChecked = _settings.WhitelistedTwitchRoles.Contains(LinkModerationTwitchRole.Vip);
            TwitchRoleSubscriberCheckBox.IsChecked = _settings.WhitelistedTwitchRoles.Contains(LinkModerationTwitchRole.Subscriber);
            TwitchRoleSubTier1CheckBox.IsChecked = _settings.WhitelistedTwitchRoles.Contains(LinkModerationTwitchRole.SubTier1);
            TwitchRoleSubTier2CheckBox.IsChecked = _settings.WhitelistedTwitchRoles.Contains(LinkModerationTwitchRole.SubTier2);
            TwitchRoleSubTier3CheckBox.IsChecked = _settings.WhitelistedTwitchRoles.Contains(LinkModerationTwitchRole.SubTier3);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            TryAutoSave();
        }

        /// <summary>
        /// Always returns true; only whitelist entries are filtered, while other fields are
        /// replaced by defaults or clamped values.
        /// </summary>
        public bool TryAutoSave()
        {
            _settings.BlockLinks = BlockLinksCheckBox.IsChecked == true;
            _settings.AllowPermitCommand = AllowPermitCheckBox.IsChecked == true;
            _settings.AutoPermitRaiders = RaidPermitCheckBox.IsChecked == true;
            _settings.AutoPermitRaidersMinutes = ParseRaidPermitMinutes();
            _settings.SendRaidWelcomeMessage = RaidWelcomeCheckBox.IsChecked == true;
            _settings.RaidWelcomeMessage = GetRaidWelcomeMessage();
            // Blank entries are dropped, the rest trimmed, and duplicates removed ignoring case
            // keeping the first, so " Bob" then "bob" saves as just "Bob".
            _settings.WhitelistedUsers = Whitelist
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .Select(u => u.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Keeps the first entry per id ignoring case, so the id and name lists written next
            // stay paired index by index.
            var roles = WhitelistedRoles
                .Where(r => !string.IsNullOrWhiteSpace(r.Id))
                .GroupBy(r => r.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            _settings.WhitelistedRoleIds = roles.Select(r => r.Id).ToList();
            _settings.WhitelistedRoleNames = roles.Select(r => r.Name).ToList();
            _settings.WhitelistedTwitchRoles = GetSelectedTwitchRoles().Distinct().ToList();
            Result = _settings;
            Saved?.Invoke(this, Result);
            return true;
        }

        private void AddWhitelistButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed entries are compared ignoring case, so "Bob" is not added again when "bob"
            // is listed; the box is cleared even when the entry was a duplicate.
            var entry = WhitelistEntryTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(entry))
            {
                return;
            }

            if (!Whitelist.Any(u => string.Equals(u, entry, StringComparison.OrdinalIgnoreCase)))
            {
                Whitelist.Add(entry);
            }

            WhitelistEntryTextBox.Clear();
            WhitelistEntryTextBox.Focus();
        }
        private void AddRoleWhitelistButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = RoleWhitelistComboBox.SelectedItem as RoleOption;
            if (selected == null || string.IsNullOrWhiteSpace(selected.Id))
            {
                return;
            }

            // Duplicate ids are rejected ignoring case; the copy is a new instance distinct from
            // the combo box item.
            if (!WhitelistedRoles.Any(r => string.Equals(r.Id, selected.Id, StringComparison.OrdinalIgnoreCase)))
            {
                WhitelistedRoles.Add(new RoleOption { Id = selected.Id, Name = selected.Name });
            }
        }

        private void RemoveWhitelistButton_Click(object sender, RoutedEventArgs e)
        {
            if (WhitelistListBox.SelectedItem is not string selected)
            {
                return;
            }

            // Removes the first string equal to the selected one; duplicates cannot exist since
            // adding checks case-insensitively.
            Whitelist.Remove(selected);
        }
        private void RemoveRoleWhitelistButton_Click(object sender, RoutedEventArgs e)
        {
            if (RoleWhitelistListBox.SelectedItem is not RoleOption selected)
            {
                return;
            }

            WhitelistedRoles.Remove(selected);
        }

        /// <summary>
        /// Blank or non-numeric text gives 15; numbers are clamped, so "0" gives 1 and "500" gives
        /// 240. The text is parsed with the current culture.
        /// </summary>
        private int ParseRaidPermitMinutes()
        {
            var text = RaidPermitDurationTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return 15;
            }

            if (!int.TryParse(text, out var minutes))
            {
                return 15;
            }

            return Math.Clamp(minutes, 1, 240);
        }

        private void RaidPermitCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateRaidPermitInputs();
        }

        /// <summary>
        /// Only the enabled state changes; the duration text is still read and saved while the box
        /// is disabled.
        /// </summary>
        private void UpdateRaidPermitInputs()
        {
            var enabled = RaidPermitCheckBox.IsChecked == true;
            RaidPermitDurationTextBox.IsEnabled = enabled;
        }

        private string GetRaidWelcomeMessage()
        {
            // Trimmed text is saved; empty or whitespace-only input falls back to the default
            // message.
            var text = RaidWelcomeMessageTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return DefaultRaidWelcomeMessage;
            }

            return text;
        }

        private void RaidWelcomeCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateRaidWelcomeInputs();
        }

        private void UpdateRaidWelcomeInputs()
        {
            var enabled = RaidWelcomeCheckBox.IsChecked == true;
            RaidWelcomeMessageTextBox.IsEnabled = enabled;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Pairs each saved id with the saved name at the same index, the first per id ignoring
        /// case; a missing or blank name becomes "(missing role)". An id found among the available
        /// roles uses that role's current name, otherwise the saved name. Example: ids ["a","b"],
        /// names ["Old"], roles holding only "a" as "New" give "a" New and "b" (missing role).
        /// </summary>
        private IEnumerable<RoleOption> BuildWhitelistedRoleOptions()
        {
            var savedNames = _settings.WhitelistedRoleIds
                .Select((id, index) => new
                {
                    Id = id,
                    Name = index < _settings.WhitelistedRoleNames.Count ? _settings.WhitelistedRoleNames[index] : null
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToDictionary(x => x.Id, x => string.IsNullOrWhiteSpace(x.Name) ? "(missing role)" : x.Name!.Trim(), StringComparer.OrdinalIgnoreCase);

            foreach (var roleId in _settings.WhitelistedRoleIds.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var available = _availableRoles.FirstOrDefault(r => string.Equals(r.Id, roleId, StringComparison.OrdinalIgnoreCase));
                if (available != null)
                {
                    yield return new RoleOption { Id = available.Id, Name = available.Name };
                    continue;
                }

                yield return new RoleOption
                {
                    Id = roleId,
                    Name = savedNames.TryGetValue(roleId, out var name) ? name : "(missing role)"
                };
            }
        }

        /// <summary>
        /// Yields roles in a fixed order, one per checked box; boxes left unchecked or
        /// indeterminate add nothing.
        /// </summary>
        private System.Collections.Generic.IEnumerable<LinkModerationTwitchRole> GetSelectedTwitchRoles()
        {
            if (TwitchRoleModeratorCheckBox.IsChecked == true) yield return LinkModerationTwitchRole.Moderator;
            if (TwitchRoleVipCheckBox.IsChecked == true) yield return LinkModerationTwitchRole.Vip;
            if (TwitchRoleSubscriberCheckBox.IsChecked == true) yield return LinkModerationTwitchRole.Subscriber;
            if (TwitchRoleSubTier1CheckBox.IsChecked == true) yield return LinkModerationTwitchRole.SubTier1;
            if (TwitchRoleSubTier2CheckBox.IsChecked == true) yield return LinkModerationTwitchRole.SubTier2;
            if (TwitchRoleSubTier3CheckBox.IsChecked == true) yield return LinkModerationTwitchRole.SubTier3;
        }
    }
}
