/*
 * Edits a list of roles and their Twitch members, working on clones of the roles passed in.
 * Selecting a role fills the name box and the member list, while the details panel and empty-state
 * panel are toggled by whether anything is selected. Adding a member normalizes the typed login,
 * skips duplicates, and asks the injected resolver for profile data, falling back to a bare login
 * when the lookup returns null or throws. Each member add or remove raises Saved at once with
 * cloned roles. The Save button first trims and dedupes every role and rejects empty or duplicate
 * role names.
 */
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
    public partial class RolesWindow : UserControl
    {
        private readonly Func<string, System.Threading.Tasks.Task<RoleMember>> _memberResolver;
        private RoleDefinition _selectedRole;
        /// <summary>
        /// Set while the name box is filled from a newly selected role, so the TextChanged handler
        /// does not write the text straight back into the role.
        /// </summary>
        private bool _suppressUpdates;

        public ObservableCollection<RoleDefinition> Roles { get; } = new ObservableCollection<RoleDefinition>();

        public event EventHandler<RoleDefinition[]> Saved;
        public event EventHandler CloseRequested;

        /// <summary>
        /// <paramref name="memberResolver"/> looks up a Twitch user by login and returns their
        /// canonical login, display name and profile image. Returning null means the user
        /// does not exist (or Twitch was unreachable).
        /// </summary>
        public RolesWindow(IEnumerable<RoleDefinition> roles, Func<string, System.Threading.Tasks.Task<RoleMember>> memberResolver)
        {
            InitializeComponent();
            DataContext = this;
            _memberResolver = memberResolver ?? throw new ArgumentNullException(nameof(memberResolver));

            // A null roles argument is treated as empty; each role is cloned, and edits go to
            // those clones.
            foreach (var role in roles ?? Enumerable.Empty<RoleDefinition>())
            {
                Roles.Add(role.Clone());
            }

            if (Roles.Count > 0)
            {
                // Setting the index raises SelectionChanged, which fills the details; with no
                // roles the empty-state panel is shown directly instead.
                RolesListBox.SelectedIndex = 0;
            }
            else
            {
                UpdatePanels(hasSelection: false);
            }
        }

        private void RolesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedRole = RolesListBox.SelectedItem as RoleDefinition;
            UpdatePanels(_selectedRole != null);
            if (_selectedRole == null)
            {
                return;
            }

            _suppressUpdates = true;
            RoleNameTextBox.Text = _selectedRole.Name;
            MembersListBox.ItemsSource = _selectedRole.Members;
            LookupStatusTextBlock.Visibility = Visibility.Collapsed;
            _suppressUpdates = false;
        }

        private void UpdatePanels(bool hasSelection)
        {
            DetailsPanel.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            EmptyStatePanel.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
        }

        private void AddRoleButton_Click(object sender, RoutedEventArgs e)
        {
            // Names come from the current count, e.g. two roles gives "Role 3"; after removals
            // this can repeat an existing name, which Save then rejects as a duplicate.
            var nextIndex = Roles.Count + 1;
            var role = new RoleDefinition { Name = $"Role {nextIndex}" };
            Roles.Add(role);
            RolesListBox.SelectedItem = role;
        }

        private void RemoveRoleButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedRole == null)
            {
                return;
            }

            // The index is read before removal so the selection can stay at the same position,
            // e.g. removing index 2 of 3 roles leaves 2 roles and selects Math.Min(2, 1) = 1.
            var index = RolesListBox.SelectedIndex;
            Roles.Remove(_selectedRole);

            if (Roles.Count == 0)
            {
                RolesListBox.SelectedIndex = -1;
                _selectedRole = null;
                UpdatePanels(hasSelection: false);
            }
            else
            {
                RolesListBox.SelectedIndex = Math.Min(index, Roles.Count - 1);
            }
        }

        private void RoleNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressUpdates || _selectedRole == null)
            {
                return;
            }

            _selectedRole.Name = RoleNameTextBox.Text ?? string.Empty;
            // Re-renders the list entries so the edited name shows up in the roles list.
            RolesListBox.Items.Refresh();
        }

        private void UserLoginTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Started without awaiting because KeyDown handlers are synchronous; Handled stops
                // Enter from being processed further.
                _ = AddMemberAsync();
                e.Handled = true;
            }
        }

        private async void AddUserButton_Click(object sender, RoutedEventArgs e)
        {
            await AddMemberAsync();
        }

        private static string NormalizeLogin(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Trims spaces, then strips any leading run of '@' and '#', then lowercases, e.g. "
            // @#Foo " becomes "foo"; null or whitespace input gives an empty string.
            return value
                .Trim()
                .TrimStart('@', '#')
                .ToLowerInvariant();
        }

        private async System.Threading.Tasks.Task AddMemberAsync()
        {
            if (_selectedRole == null)
            {
                return;
            }

            // The role is captured before the await so the member goes to the role that was
            // selected when Add started, even if the selection changes during the lookup.
            var role = _selectedRole;
            var raw = UserLoginTextBox.Text;
            var normalized = NormalizeLogin(raw);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            // Dedupe by login (case-insensitive) before the lookup so repeated
            // clicks on Add don't trigger extra requests.
            if (_selectedRole.Members.Any(m =>
                    string.Equals(NormalizeLogin(m.Login), normalized, StringComparison.OrdinalIgnoreCase)))
            {
                UserLoginTextBox.Clear();
                return;
            }

            SetStatus("Looking up Twitch user...");
            RoleMember resolved = null;
            try
            {
                resolved = await _memberResolver(normalized).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A thrown lookup leaves resolved null, so the fallback below still adds the
                // member.
                SetStatus($"Lookup failed: {ex.Message}");
            }

            if (resolved == null)
            {
                // Fallback member with the normalized login as both login and display name, and no
                // profile image.
                resolved = new RoleMember
                {
                    Login = normalized,
                    DisplayName = normalized
                };
                SetStatus("Added without a profile image (Twitch lookup unavailable).");
            }
            else
            {
                SetStatus(string.Empty);
            }

            // The resolver's login is normalized again and a blank display name falls back to it,
            // so stored members always follow the same login form.
            resolved.Login = NormalizeLogin(resolved.Login);
            if (string.IsNullOrWhiteSpace(resolved.DisplayName))
            {
                resolved.DisplayName = resolved.Login;
            }

            role.Members.Add(resolved);
            RolesListBox.Items.Refresh();
            UserLoginTextBox.Clear();
            // Member changes are reported right away through Saved, without the name checks the
            // Save button runs.
            PersistChanges();
        }

        private void RemoveMemberButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedRole == null)
            {
                return;
            }

            // The member to remove comes from the clicked button's CommandParameter; anything else
            // is ignored.
            if (!(sender is Button button) || !(button.CommandParameter is RoleMember member))
            {
                return;
            }

            _selectedRole.Members.Remove(member);
            RolesListBox.Items.Refresh();
            PersistChanges();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var role in Roles)
            {
                // Each role is normalized in place before validation, so when a later role fails,
                // earlier roles stay trimmed and deduped.
                role.Name = role.Name?.Trim() ?? string.Empty;
                role.Members ??= new ObservableCollection<RoleMember>();

                if (string.IsNullOrWhiteSpace(role.Name))
                {
                    MessageBox.Show("Every role needs a name.", "Roles", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Null members become empty ones and are then dropped for having no login; GroupBy
                // keeps the first member for each login, e.g. "@Foo", "foo" and "  " leave a
                // single "foo".
                var deduped = role.Members
                    .Select(m => m ?? new RoleMember())
                    .Select(m => new RoleMember
                    {
                        Login = NormalizeLogin(m.Login),
                        DisplayName = (m.DisplayName ?? string.Empty).Trim(),
                        ProfileImageUrl = string.IsNullOrWhiteSpace(m.ProfileImageUrl) ? null : m.ProfileImageUrl.Trim()
                    })
                    .Where(m => !string.IsNullOrWhiteSpace(m.Login))
                    .GroupBy(m => m.Login, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToArray();

                foreach (var member in deduped)
                {
                    if (string.IsNullOrWhiteSpace(member.DisplayName))
                    {
                        member.DisplayName = member.Login;
                    }
                }

                // A new collection replaces the old one, so MembersListBox is rebound to it when
                // this role is the selected one.
                role.Members = new ObservableCollection<RoleMember>(deduped);
                if (ReferenceEquals(role, _selectedRole))
                {
                    MembersListBox.ItemsSource = role.Members;
                }
            }

            // Role names are compared ignoring case, so "Mods" and "mods" count as duplicates and
            // block the save.
            var duplicateName = Roles
                .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);

            if (duplicateName != null)
            {
                MessageBox.Show(
                    $"Duplicate role name detected: {duplicateName.Key}",
                    "Roles",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            Saved?.Invoke(this, Roles.Select(r => r.Clone()).ToArray());
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SetStatus(string message)
        {
            // Null or whitespace messages clear and hide the status line; anything else is trimmed
            // and shown.
            var trimmed = message?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                LookupStatusTextBlock.Text = string.Empty;
                LookupStatusTextBlock.Visibility = Visibility.Collapsed;
                return;
            }

            LookupStatusTextBlock.Text = trimmed;
            LookupStatusTextBlock.Visibility = Visibility.Visible;
        }

        private void PersistChanges()
        {
            Saved?.Invoke(this, Roles.Select(r => r.Clone()).ToArray());
        }
    }
}
