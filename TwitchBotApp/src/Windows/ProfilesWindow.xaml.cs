/*
 * Edits a working list of user profiles and reports the result back to the code that opened the
 * dialog. The constructor fills an observable list with a Clone of each incoming profile and binds
 * it to the list box. The add, rename, delete and set-active handlers change that list and
 * SelectedProfileId, then refresh the active-profile label. Save picks a fallback active id, calls
 * EnsureProfileData on every profile and sets DialogResult to true. Cancel sets it to false. After
 * that, the caller can read UpdatedProfiles and SelectedProfileId.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp.Windows
{
    public partial class ProfilesWindow : Window
    {
        private readonly ProfileStorageService _storage = new();

        public ProfilesWindow(IEnumerable<UserProfile> profiles, string? activeProfileId)
        {
            // A null sequence becomes an empty list. The list shows the Clone results, not the
            // passed-in objects.
            var initialProfiles = (profiles ?? Enumerable.Empty<UserProfile>()).Select(p => p.Clone());
            Profiles = new ObservableCollection<UserProfile>(initialProfiles);
            SelectedProfileId = activeProfileId;
            // Profiles and SelectedProfileId are assigned first. The control references used below
            // only exist after InitializeComponent.
            InitializeComponent();
            DataContext = this;
            ProfilesListBox.ItemsSource = Profiles;
            // Uses SelectedProfileId, so the label shows "Default" when the given id matches no
            // profile.
            ActiveProfileText.Text = GetActiveProfileDisplay();

            if (Profiles.Count > 0)
            {
                // FindIndex returns -1 when the active id is absent, and Math.Max turns that into
                // 0. For example, with no matching id the first profile is selected. Setting
                // SelectedIndex also raises SelectionChanged, which copies that profile's name
                // into NameTextBox.
                ProfilesListBox.SelectedIndex = Math.Max(Profiles.ToList().FindIndex(p => p.Id == activeProfileId), 0);
            }
        }

        public ObservableCollection<UserProfile> Profiles { get; }

        public string? SelectedProfileId { get; private set; }

        /// <summary>
        /// Each read builds a new list of fresh clones, so callers cannot change Profiles through
        /// it.
        /// </summary>
        public IReadOnlyList<UserProfile> UpdatedProfiles => Profiles.Select(p => p.Clone()).ToList();

        private string GetActiveProfileDisplay()
        {
            var activeProfile = Profiles.FirstOrDefault(p => p.Id == SelectedProfileId);
            return activeProfile?.Name ?? "Default";
        }

        private void ProfilesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProfilesListBox.SelectedItem is UserProfile profile)
            {
                // The text box then serves both as the rename input and as the name for a new
                // profile.
                NameTextBox.Text = profile.Name;
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var name = NameTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Enter a name for the new profile.", "Profiles", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Selecting the new profile copies its name into the text box, but it does not become
            // the active profile.
            var profile = ProfileStorageService.CreateProfile(name);
            Profiles.Add(profile);
            ProfilesListBox.SelectedItem = profile;
        }

        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            if (ProfilesListBox.SelectedItem is not UserProfile profile)
            {
                MessageBox.Show("Select a profile to rename.", "Profiles", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var name = NameTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Enter a profile name.", "Profiles", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            profile.Name = name;
            // Refresh redraws the list items so the changed Name appears.
            ProfilesListBox.Items.Refresh();
            // Renaming the active profile changes the label too.
            ActiveProfileText.Text = GetActiveProfileDisplay();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (ProfilesListBox.SelectedItem is not UserProfile profile)
            {
                MessageBox.Show("Select a profile to remove.", "Profiles", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Deletion stops at one remaining profile, so the list is never emptied here.
            if (Profiles.Count <= 1)
            {
                MessageBox.Show("At least one profile is required.", "Profiles", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show($"Delete profile '{profile.Name}'?", "Profiles", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            Profiles.Remove(profile);
            if (SelectedProfileId == profile.Id)
            {
                // Because at least one profile remains, the first remaining profile becomes active
                // whenever the active one is deleted.
                SelectedProfileId = Profiles.FirstOrDefault()?.Id;
            }

            ActiveProfileText.Text = GetActiveProfileDisplay();
        }

        private void SetActiveButton_Click(object sender, RoutedEventArgs e)
        {
            if (ProfilesListBox.SelectedItem is not UserProfile profile)
            {
                MessageBox.Show("Select a profile first.", "Profiles", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SelectedProfileId = profile.Id;
            ActiveProfileText.Text = GetActiveProfileDisplay();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (Profiles.Count == 0)
            {
                MessageBox.Show("Create at least one profile.", "Profiles", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A null id, or one that no longer matches, falls back to the first profile. Save
            // therefore always ends with a valid active id.
            if (SelectedProfileId == null || Profiles.All(p => p.Id != SelectedProfileId))
            {
                SelectedProfileId = Profiles.First().Id;
            }

            foreach (var profile in Profiles)
            {
                // Runs for every profile, including ones that existed before, and before the
                // dialog result is set.
                _storage.EnsureProfileData(profile);
            }

            DialogResult = true;
        }
    }
}
