/*
 * Provides a WPF panel for listing a channel's Twitch custom rewards and attaching a local action
 * (a command, an ObsAction, a sound or a video) and advanced limits to each one. LoadRewardsAsync
 * fetches rewards through TwitchRewardService, pairs each with a ChannelRewardAction from the
 * working list _actions, and fills the bound Rewards collection. Selecting an entry copies its
 * reward and action into the form through ShowDetails. The save, reset and create handlers check
 * the form, send changes to Twitch for rewards this client can manage, and write the results back
 * onto the same action objects. ApplyActions copies _actions into UpdatedActions and hands them to
 * the optional callback, and the Done button raises Saved and then CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp
{
    public partial class ChannelRewardsWindow : UserControl
    {
        /// <summary>
        /// Service used for every Twitch call in this panel. The three credential strings below are
        /// passed unchanged with each of those calls.
        /// </summary>
        private readonly TwitchRewardService _rewardService;
        private readonly string _accessToken;
        private readonly string _clientId;
        private readonly string _broadcasterId;
        /// <summary>
        /// Working list of reward actions built from Clone() results, so the caller's instances are
        /// never edited directly. Each RewardListItem.Action is one of these objects, so editing
        /// item.Action also edits the matching entry here.
        /// </summary>
        private readonly List<ChannelRewardAction> _actions;
        /// <summary>
        /// New lists that hold the same command, ObsAction and sound objects the caller passed in.
        /// They are used only as combo box sources and lookup targets.
        /// </summary>
        private readonly List<CustomCommand> _commands;
        private readonly List<ObsAction> _obsActions;
        private readonly List<SoundAsset> _sounds;
        /// <summary>
        /// Video assets are run through Clone() like the actions, while the other three lookup
        /// lists keep the caller's objects.
        /// </summary>
        private readonly List<VideoAsset> _videos;
        /// <summary>
        /// Set while LoadRewardsAsync is running, so a Refresh click or a second Loaded event
        /// cannot start an overlapping load.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Optional callback that receives each UpdatedActions snapshot as soon as ApplyActions
        /// builds it, without waiting for the Done button.
        /// </summary>
        private readonly Action<ChannelRewardAction[]>? _applyActions;

        /// <summary>
        /// The reward list binds to this collection through DataContext. Items are added in display
        /// order, with manageable rewards first and external ones after.
        /// </summary>
        public ObservableCollection<RewardListItem> Rewards => _rewards;
        private readonly ObservableCollection<RewardListItem> _rewards = new();

        /// <summary>
        /// Snapshot produced by the most recent ApplyActions call. It is empty until the first
        /// save, reset or Done.
        /// </summary>
        public ChannelRewardAction[] UpdatedActions { get; private set; } = Array.Empty<ChannelRewardAction>();

        /// <summary>
        /// Saved carries the final snapshot and is always raised before CloseRequested, so a
        /// subscriber has the actions before the panel is torn down.
        /// </summary>
        public event EventHandler<ChannelRewardAction[]>? Saved;
        public event EventHandler? CloseRequested;

        public ChannelRewardsWindow(
            TwitchRewardService rewardService,
            string accessToken,
            string clientId,
            string broadcasterId,
            IEnumerable<ChannelRewardAction> actions,
            IEnumerable<CustomCommand>? commands,
            IEnumerable<ObsAction>? obsActions,
            IEnumerable<SoundAsset>? sounds,
            IEnumerable<VideoAsset>? videos,
            Action<ChannelRewardAction[]>? onActionsApplied = null)
        {
            InitializeComponent();
            // Binding to this control is what lets the XAML reach the Rewards property.
            DataContext = this;

            _rewardService = rewardService;
            _accessToken = accessToken;
            _clientId = clientId;
            _broadcasterId = broadcasterId;
            // A null sequence becomes an empty list, so later lookups never need a null check.
            _actions = actions?.Select(a => a.Clone()).ToList() ?? new List<ChannelRewardAction>();
            _commands = commands?.Select(c => c).ToList() ?? new List<CustomCommand>();
            _obsActions = obsActions?.Select(a => a).ToList() ?? new List<ObsAction>();
            _sounds = sounds?.Select(s => s).ToList() ?? new List<SoundAsset>();
            _videos = videos?.Select(v => v.Clone()).ToList() ?? new List<VideoAsset>();
            _applyActions = onActionsApplied;

            // The combo boxes are bound once here. ShowDetails finds the matching entry in these
            // same lists by trigger, name or Id.
            CommandComboBox.ItemsSource = _commands;
            ObsActionComboBox.ItemsSource = _obsActions;
            SoundComboBox.ItemsSource = _sounds;
            VideoComboBox.ItemsSource = _videos;

            // Loading is deferred to Loaded because it awaits network calls. The handler is async
            // void, and LoadRewardsAsync catches its own exceptions.
            Loaded += ChannelRewardsWindow_Loaded;
        }

        private async void ChannelRewardsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadRewardsAsync();
        }

        /// <summary>
        /// Rebuilds the reward list from Twitch. Rewards returned by the manageable-only query
        /// become editable items. Rewards that appear only in the full query are marked external.
        /// Any reward without a stored action gets a new one with ActionType None.
        /// </summary>
        private async Task LoadRewardsAsync()
        {
            if (_isLoading)
            {
                return;
            }

            try
            {
                _isLoading = true;
                // Clearing before the awaits leaves the list empty while the fetch runs, and it
                // stays empty if either call throws.
                _rewards.Clear();

                // Only the Ids of the manageable query are kept. They are compared
                // case-insensitively against the full list to decide which rewards are external.
                var manageable = await _rewardService.GetRewardsAsync(_accessToken, _clientId, _broadcasterId, onlyManageable: true);
                var manageableIds = new HashSet<string>(manageable.Select(r => r.Id), StringComparer.OrdinalIgnoreCase);

                var all = await _rewardService.GetRewardsAsync(_accessToken, _clientId, _broadcasterId, onlyManageable: false);
                var items = new List<RewardListItem>();
                var knownRewardIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var reward in all)
                {
                    knownRewardIds.Add(reward.Id);

                    // Actions are matched to rewards by RewardId, ignoring case. The first match
                    // wins if duplicates exist.
                    var action = _actions.FirstOrDefault(a => string.Equals(a.RewardId, reward.Id, StringComparison.OrdinalIgnoreCase));
                    if (action == null)
                    {
                        action = new ChannelRewardAction
                        {
                            RewardId = reward.Id,
                            RewardTitle = reward.Title,
                            // Leaving new unconfigured redeems as None keeps newly discovered Twitch rewards
                            // from prompting for an action until the streamer intentionally wires one up.
                            ActionType = RedeemActionType.None,
                            BaseCost = reward.Cost
                        };
                        _actions.Add(action);
                    }
                    else
                    {
                        // A stored action keeps its settings, but its title is refreshed from
                        // Twitch on every load.
                        action.RewardTitle = reward.Title;
                    }

                    // A missing or non-positive base cost is replaced. With BaseCost null and
                    // reward cost 500 it becomes 500. With BaseCost null and reward cost 0 it
                    // falls back to 1.
                    if (!action.BaseCost.HasValue || action.BaseCost.Value <= 0)
                    {
                        action.BaseCost = reward.Cost > 0 ? reward.Cost : action.BaseCost ?? 1;
                    }

                    // A color taken from Twitch fills the action only when the action has none, so
                    // a locally chosen color is kept.
                    if (string.IsNullOrWhiteSpace(action.BackgroundColor) && !string.IsNullOrWhiteSpace(reward.BackgroundColor))
                    {
                        action.BackgroundColor = reward.BackgroundColor;
                    }

                    var isExternal = !manageableIds.Contains(reward.Id);

                    // These two fields are overwritten on every load with what Twitch reports now,
                    // unlike BaseCost, which is kept once it is positive.
                    action.LastKnownCost = reward.Cost;
                    action.LastKnownEnabled = reward.IsEnabled;

                    items.Add(new RewardListItem(reward, action, isExternal));
                }

                // Actions whose RewardId was not in the full list are dropped. Actions with a
                // blank RewardId are kept. This runs only after both fetches succeed, because an
                // exception skips straight to the catch.
                var orphanActions = _actions
                    .Where(a => !string.IsNullOrWhiteSpace(a.RewardId) && !knownRewardIds.Contains(a.RewardId))
                    .ToList();
                foreach (var orphan in orphanActions)
                {
                    _actions.Remove(orphan);
                }

                // False sorts before true, so manageable rewards come first. Each group is then
                // sorted by title, ignoring case, under the current culture.
                var ordered = items
                    .OrderBy(i => i.IsExternal)
                    .ThenBy(i => i.Reward.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                // Only the first external item gets the header flag, which marks where the
                // external group starts.
                var firstExternal = ordered.FirstOrDefault(i => i.IsExternal);
                if (firstExternal != null)
                {
                    firstExternal.ShowExternalHeader = true;
                }

                foreach (var item in ordered)
                {
                    _rewards.Add(item);
                }

                if (_rewards.Count > 0)
                {
                    // Setting the index raises SelectionChanged, which fills the form through
                    // ShowDetails.
                    RewardsListBox.SelectedIndex = 0;
                }
                else
                {
                    ClearDetails();
                }
            }
            catch (Exception ex)
            {
                // Load failures are reported but not rethrown, and the finally block still
                // releases the loading guard.
                System.Windows.MessageBox.Show(
                    "Unable to load channel redeems.\n\n" + ex.Message,
                    "Channel Redeems",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void RewardsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RewardsListBox.SelectedItem is RewardListItem item)
            {
                ShowDetails(item);
            }
            else
            {
                ClearDetails();
            }
        }

        /// <summary>
        /// Copies one item into the form and sets which controls are editable. External rewards
        /// keep their action settings visible, but their Twitch fields, advanced options and
        /// appearance are disabled.
        /// </summary>
        private void ShowDetails(RewardListItem item)
        {
            var reward = item.Reward;

            // The "[Twitch] " prefix is for display only. SaveRedeemButton_Click returns before
            // reading TitleTextBox for external items, so the prefix is never sent as a title.
            TitleTextBox.Text = item.IsExternal ? "[Twitch] " + reward.Title : reward.Title;
            TitleTextBox.IsReadOnly = item.IsExternal;
            IdTextBlock.Text = reward.Id;
            CostTextBox.Text = reward.Cost.ToString();
            var editable = !item.IsExternal;
            TitleTextBox.IsEnabled = true; // Allow selection/copy even when external
            CostTextBox.IsEnabled = editable;
            PromptTextBox.Text = reward.Prompt ?? string.Empty;
            // A reward with no cooldown data shows "0", which the save path treats as a disabled
            // cooldown.
            CooldownTextBox.Text = reward.GlobalCooldown?.GlobalCooldownSeconds.ToString() ?? "0";
            EnabledCheckBox.IsChecked = reward.IsEnabled;
            PausedCheckBox.IsChecked = reward.IsPaused;

            ExternalInfoTextBlock.Visibility = item.IsExternal ? Visibility.Visible : Visibility.Collapsed;
            CooldownTextBox.IsEnabled = editable;
            EnabledCheckBox.IsEnabled = editable;
            PausedCheckBox.IsEnabled = editable;
            SaveRedeemButton.IsEnabled = true; // Always allow saving local action settings

            AppearanceGroupBox.IsEnabled = editable;

            // select action type
            CommandComboBox.SelectedItem = null;
            // All four target boxes are cleared first, so a stored target that no longer exists
            // shows as empty instead of keeping the previous reward's choice.
            ObsActionComboBox.SelectedItem = null;
            SoundComboBox.SelectedItem = null;
            VideoComboBox.SelectedItem = null;

            // The indexes 0 to 4 set here must line up with the XAML item order and with the Tag
            // strings that GetSelectedActionType reads back.
            switch (item.Action.ActionType)
            {
                case RedeemActionType.Command:
                    ActionTypeComboBox.SelectedIndex = 1;
                    var command = _commands.FirstOrDefault(c => string.Equals(c.Trigger, item.Action.CommandTrigger, StringComparison.OrdinalIgnoreCase));
                    if (command != null)
                    {
                        CommandComboBox.SelectedItem = command;
                    }
                    break;

                case RedeemActionType.ObsAction:
                    ActionTypeComboBox.SelectedIndex = 2;
                    var obsAction = _obsActions.FirstOrDefault(a => string.Equals(a.Name, item.Action.ObsActionName, StringComparison.OrdinalIgnoreCase));
                    if (obsAction != null)
                    {
                        ObsActionComboBox.SelectedItem = obsAction;
                    }
                    break;

                case RedeemActionType.Sound:
                    ActionTypeComboBox.SelectedIndex = 3;
                    var sound = _sounds.FirstOrDefault(s => string.Equals(s.Id, item.Action.SoundId, StringComparison.OrdinalIgnoreCase));
                    if (sound != null)
                    {
                        SoundComboBox.SelectedItem = sound;
                    }
                    break;

                case RedeemActionType.Video:
                    ActionTypeComboBox.SelectedIndex = 4;
                    var video = _videos.FirstOrDefault(v => string.Equals(v.Id, item.Action.VideoId, StringComparison.OrdinalIgnoreCase));
                    if (video != null)
                    {
                        VideoComboBox.SelectedItem = video;
                    }
                    break;

                default:
                    ActionTypeComboBox.SelectedIndex = 0;
                    break;
            }

            // Setting SelectedIndex raises SelectionChanged only when the index changes, so the
            // panels are updated here for the case where it stays the same.
            UpdateActionPanels();

            // Advanced options
            IncrementalPricingCheckBox.IsChecked = item.Action.IncrementalPricingEnabled;
            SetIncrementMode(item.Action.IncrementalPricingMode);
            // Zero or less shows as blank. The "0.##" format keeps at most two decimals, so 2.5
            // shows "2.5", 10 shows "10" and 1.256 shows "1.26".
            IncrementValueTextBox.Text = item.Action.IncrementalPricingValue > 0
                ? item.Action.IncrementalPricingValue.ToString("0.##", CultureInfo.CurrentCulture)
                : string.Empty;

            MaxRedeemsTextBox.Text = item.Action.MaxRedemptionsPerStream?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
            RedeemsThisStreamTextBlock.Text = item.Action.RedemptionsThisStream.ToString(CultureInfo.CurrentCulture);

            RestrictUserCheckBox.IsChecked = item.Action.RestrictToUser;
            RestrictedUserTextBox.Text = item.Action.RestrictedUserLogin ?? string.Empty;

            var advancedEnabled = !item.IsExternal;
            AdvancedOptionsPanel.IsEnabled = advancedEnabled;
            IncrementalPricingCheckBox.IsEnabled = advancedEnabled;
            ResetRedeemButton.IsEnabled = advancedEnabled;
            AdvancedWarningTextBlock.Visibility = advancedEnabled
                ? Visibility.Collapsed
                : Visibility.Visible;
            // The action's own color takes priority over the reward's color from Twitch, and it is
            // empty when neither is set.
            BackgroundColorTextBox.Text = item.Action.BackgroundColor ?? item.Reward.BackgroundColor ?? string.Empty;
            // Setting Text already raises TextChanged, which updates the preview. The direct call
            // and the hide below also hide any warning for a stored value that is invalid.
            UpdateColorPreview(BackgroundColorTextBox.Text ?? string.Empty);
            ColorValidationTextBlock.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Resets the form to an empty, fully disabled state for when nothing is selected or the
        /// list is empty.
        /// </summary>
        private void ClearDetails()
        {
            TitleTextBox.Text = string.Empty;
            TitleTextBox.IsReadOnly = true;
            TitleTextBox.IsEnabled = false;
            IdTextBlock.Text = string.Empty;
            CostTextBox.Text = string.Empty;
            CostTextBox.IsEnabled = false;
            PromptTextBox.Text = string.Empty;
            CooldownTextBox.Text = "0";
            EnabledCheckBox.IsChecked = false;
            PausedCheckBox.IsChecked = false;
            CooldownTextBox.IsEnabled = false;
            EnabledCheckBox.IsEnabled = false;
            PausedCheckBox.IsEnabled = false;
            SaveRedeemButton.IsEnabled = false;
            ExternalInfoTextBlock.Visibility = Visibility.Collapsed;

            ActionTypeComboBox.SelectedIndex = 0;
            CommandComboBox.SelectedItem = null;
            ObsActionComboBox.SelectedItem = null;
            SoundComboBox.SelectedItem = null;
            VideoComboBox.SelectedItem = null;
            UpdateActionPanels();

            IncrementalPricingCheckBox.IsChecked = false;
            SetIncrementMode(IncrementalPricingMode.FixedAmount);
            IncrementValueTextBox.Text = string.Empty;
            MaxRedeemsTextBox.Text = string.Empty;
            RedeemsThisStreamTextBlock.Text = "0";
            RestrictUserCheckBox.IsChecked = false;
            RestrictedUserTextBox.Text = string.Empty;
            AdvancedOptionsPanel.IsEnabled = false;
            IncrementalPricingCheckBox.IsEnabled = false;
            ResetRedeemButton.IsEnabled = false;
            AdvancedWarningTextBlock.Visibility = Visibility.Collapsed;
            AppearanceGroupBox.IsEnabled = false;
            BackgroundColorTextBox.Text = string.Empty;
            ColorPreviewBorder.Background = System.Windows.Media.Brushes.Transparent;
            ColorValidationTextBlock.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows only the target panel that matches the selected action type. The sound and video
        /// boxes are disabled, and their help text is shown, whenever there are no assets to pick
        /// from.
        /// </summary>
        private void UpdateActionPanels()
        {
            var type = GetSelectedActionType();
            CommandPanel.Visibility = type == RedeemActionType.Command ? Visibility.Visible : Visibility.Collapsed;
            ObsPanel.Visibility = type == RedeemActionType.ObsAction ? Visibility.Visible : Visibility.Collapsed;
            SoundPanel.Visibility = type == RedeemActionType.Sound ? Visibility.Visible : Visibility.Collapsed;
            VideoPanel.Visibility = type == RedeemActionType.Video ? Visibility.Visible : Visibility.Collapsed;

            var hasSounds = _sounds.Count > 0;
            SoundComboBox.IsEnabled = hasSounds;
            SoundPanelHelpText.Visibility = hasSounds ? Visibility.Collapsed : Visibility.Visible;

            var hasVideos = _videos.Count > 0;
            VideoComboBox.IsEnabled = hasVideos;
            VideoPanelHelpText.Visibility = hasVideos ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Maps the selected item's Tag to an action type. An unknown tag, a missing tag or no
        /// selection all give None.
        /// </summary>
        private RedeemActionType GetSelectedActionType()
        {
            if (ActionTypeComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                return tag switch
                {
                    "Command" => RedeemActionType.Command,
                    "ObsAction" => RedeemActionType.ObsAction,
                    "Sound" => RedeemActionType.Sound,
                    "Video" => RedeemActionType.Video,
                    _ => RedeemActionType.None,
                };
            }

            return RedeemActionType.None;
        }

        /// <summary>
        /// Writes the chosen action type and its single target onto the action and clears the other
        /// three target fields. It returns false after a warning when a type needs a target and
        /// none is picked. Changes written here stay on the action even if a later check in the
        /// caller returns early.
        /// </summary>
        private bool TryApplyActionSelection(RewardListItem selected)
        {
            var type = GetSelectedActionType();

            selected.Action.RewardTitle = selected.Reward.Title;

            switch (type)
            {
                case RedeemActionType.Command:
                    if (CommandComboBox.SelectedItem is not CustomCommand command)
                    {
                        System.Windows.MessageBox.Show("Choose a command to run for this redeem.", "Channel Redeems", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }

                    selected.Action.ActionType = RedeemActionType.Command;
                    selected.Action.CommandTrigger = command.Trigger;
                    selected.Action.ObsActionName = null;
                    selected.Action.SoundId = null;
                    selected.Action.VideoId = null;
                    break;

                case RedeemActionType.ObsAction:
                    if (ObsActionComboBox.SelectedItem is not ObsAction obsAction)
                    {
                        System.Windows.MessageBox.Show("Choose an OBS action to run for this redeem.", "Channel Redeems", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }

                    selected.Action.ActionType = RedeemActionType.ObsAction;
                    selected.Action.ObsActionName = obsAction.Name;
                    selected.Action.CommandTrigger = null;
                    selected.Action.SoundId = null;
                    selected.Action.VideoId = null;
                    break;

                case RedeemActionType.Sound:
                    if (SoundComboBox.SelectedItem is not SoundAsset sound)
                    {
                        System.Windows.MessageBox.Show("Choose which sound to play for this redeem.", "Channel Redeems", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }

                    selected.Action.ActionType = RedeemActionType.Sound;
                    selected.Action.SoundId = sound.Id;
                    selected.Action.CommandTrigger = null;
                    selected.Action.ObsActionName = null;
                    selected.Action.VideoId = null;
                    break;

                case RedeemActionType.Video:
                    if (VideoComboBox.SelectedItem is not VideoAsset video)
                    {
                        System.Windows.MessageBox.Show("Choose which video to play for this redeem.", "Channel Redeems", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }

                    selected.Action.ActionType = RedeemActionType.Video;
                    selected.Action.VideoId = video.Id;
                    selected.Action.CommandTrigger = null;
                    selected.Action.ObsActionName = null;
                    selected.Action.SoundId = null;
                    break;

                // Choosing None clears every target, which leaves the reward with no local action.
                default:
                    selected.Action.ActionType = RedeemActionType.None;
                    selected.Action.CommandTrigger = null;
                    selected.Action.ObsActionName = null;
                    selected.Action.SoundId = null;
                    selected.Action.VideoId = null;
                    break;
            }

            return true;
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadRewardsAsync();
        }

        /// <summary>
        /// Opens the create dialog modally and creates the reward on Twitch. The new item is
        /// appended to the end of the list without re-sorting and is treated as manageable. Its
        /// action reaches the callback at the next ApplyActions.
        /// </summary>
        private async void CreateRedeemButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CreateRewardWindow
            {
                Owner = Window.GetWindow(this)
            };

            // A cancelled dialog or a missing request ends here before any network call.
            if (dialog.ShowDialog() != true || dialog.Request == null)
            {
                return;
            }

            try
            {
                var created = await _rewardService.CreateRewardAsync(dialog.Request, _accessToken, _clientId, _broadcasterId);
                if (created == null)
                {
                    System.Windows.MessageBox.Show("Twitch did not return the new reward details.", "Channel Redeems", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var action = new ChannelRewardAction
                {
                    RewardId = created.Id,
                    RewardTitle = created.Title,
                    ActionType = RedeemActionType.None,
                    BaseCost = created.Cost,
                    BackgroundColor = dialog.Request.BackgroundColor
                };

                _actions.Add(action);

                var item = new RewardListItem(created, action);
                _rewards.Add(item);
                // Selecting the new item shows it through SelectionChanged and ShowDetails.
                RewardsListBox.SelectedItem = item;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Unable to create reward.\n\n" + ex.Message, "Channel Redeems", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves the selected entry. External rewards only have their local action stored.
        /// Manageable rewards are checked, updated on Twitch, and then given their advanced
        /// settings before the snapshot is published.
        /// </summary>
        private async void SaveRedeemButton_Click(object sender, RoutedEventArgs e)
        {
            if (RewardsListBox.SelectedItem is not RewardListItem selected)
            {
                return;
            }

            if (!TryApplyActionSelection(selected))
            {
                return;
            }

            // For external rewards the Twitch fields and advanced settings are not read, because
            // those controls are disabled for them.
            if (selected.IsExternal)
            {
                ApplyActions();
                ShowDetails(selected);
                // Refresh list display so the "(Enabled)/(Disabled)" text stays accurate.
                RewardsListBox.Items.Refresh();
                System.Windows.MessageBox.Show(
                    "Actions saved. Manage the reward's availability, cost, and appearance directly in the Twitch Creator Dashboard.",
                    "Channel Redeems",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var title = TitleTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(title))
            {
                System.Windows.MessageBox.Show("Enter a reward title.", "Channel Redeems", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Zero is allowed and turns the global cooldown off. For example, 0 sends
            // IsGlobalCooldownEnabled false, and 30 sends it true with 30 seconds.
            if (!int.TryParse(CooldownTextBox.Text, out var cooldownSeconds) || cooldownSeconds < 0)
            {
                System.Windows.MessageBox.Show("Enter a non-negative number for cooldown seconds.", "Channel Redeems", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!int.TryParse(CostTextBox.Text, out var cost) || cost <= 0)
            {
                System.Windows.MessageBox.Show("Enter a positive number for the cost.", "Channel Redeems", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A blank color passes this check and comes back as null, so an empty box is sent and
            // stored as no color.
            if (!TryParseBackgroundColor(out var backgroundColor))
            {
                System.Windows.MessageBox.Show("Enter a background color in #RRGGBB format.", "Channel Redeems", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var request = new UpdateRewardRequest
            {
                Title = title,
                IsEnabled = EnabledCheckBox.IsChecked,
                IsPaused = PausedCheckBox.IsChecked,
                GlobalCooldownSeconds = cooldownSeconds,
                IsGlobalCooldownEnabled = cooldownSeconds > 0,
                Cost = cost,
                BackgroundColor = backgroundColor
            };

            try
            {
                var updated = await _rewardService.UpdateRewardAsync(selected.Reward.Id, request, _accessToken, _clientId, _broadcasterId);
                if (updated != null)
                {
                    // When Twitch returns no reward, the item keeps its previous reward object,
                    // but the action still takes the title, cost and color sent in the request.
                    selected.Update(updated);
                }

                selected.Action.RewardTitle = updated?.Title ?? title;
                selected.Action.BaseCost = cost;
                selected.Action.BackgroundColor = backgroundColor;

                // This runs after the Twitch update has already been applied. On failure it
                // returns before ApplyActions, so the callback gets no snapshot from this click.
                if (!TryApplyAdvancedSettings(selected))
                {
                    return;
                }

                ApplyActions();

                ShowDetails(selected);
                // Refresh list display so the "(Enabled)/(Disabled)" text stays accurate.
                RewardsListBox.Items.Refresh();
                System.Windows.MessageBox.Show("Redeem settings updated.", "Channel Redeems", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // A 403 status found in the exception text gets a specific message. Every other
                // error shows its raw message.
                if (IsClientMismatchError(ex))
                {
                    System.Windows.MessageBox.Show(
                        "Twitch only lets DalbeRio update rewards that were created by DalbeRio (or from this exact Client ID). Edit this reward directly in the Twitch Creator Dashboard instead.",
                        "Channel Redeems",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        "Unable to update redeem.\n\n" + ex.Message,
                        "Channel Redeems",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                // Redrawing from the item puts the reward's previous Twitch values back into the
                // form. The action selection written earlier is kept.
                ShowDetails(selected);
            }
        }

        private void ActionTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateActionPanels();
        }

        /// <summary>
        /// Checks the advanced settings of the selected entry, if there is one, then publishes the
        /// snapshot and asks the host to close. With no selection, no check runs.
        /// </summary>
        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            if (RewardsListBox.SelectedItem is RewardListItem selected && !TryApplyAdvancedSettings(selected))
            {
                // Keep the window open so the user can fix the validation issue before closing.
                return;
            }

            ApplyActions();
            Saved?.Invoke(this, UpdatedActions);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds the snapshot from Clone() results, not the live objects, and passes it to the
        /// callback. Save, reset and Done all publish through here.
        /// </summary>
        private void ApplyActions()
        {
            UpdatedActions = _actions.Select(a => a.Clone()).ToArray();
            _applyActions?.Invoke(UpdatedActions);
        }

        private void BackgroundColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateColorPreview(BackgroundColorTextBox.Text ?? string.Empty);
        }

        /// <summary>
        /// A valid color fills the preview. An invalid entry clears the preview and shows the
        /// warning, except when the box is blank, where the warning stays hidden.
        /// </summary>
        private void UpdateColorPreview(string raw)
        {
            if (TryNormalizeColor(raw, out var normalized))
            {
                var color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(normalized)!;
                ColorPreviewBorder.Background = new System.Windows.Media.SolidColorBrush(color);
                ColorValidationTextBlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                ColorPreviewBorder.Background = System.Windows.Media.Brushes.Transparent;
                ColorValidationTextBlock.Visibility = string.IsNullOrWhiteSpace(raw) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns true with null for a blank box and true with the uppercase #RRGGBB form for a
        /// valid one. It returns false only for a non-blank, invalid entry.
        /// </summary>
        private bool TryParseBackgroundColor(out string? normalizedColor)
        {
            normalizedColor = null;
            var raw = BackgroundColorTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }

            if (TryNormalizeColor(raw, out var normalized))
            {
                normalizedColor = normalized;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts an optional leading '#' and exactly six hex digits, and returns them in
        /// uppercase. For example, "18c3f8" becomes "#18C3F8". "#FFF" fails the length check, and
        /// AllowHexSpecifier rejects signs and spaces.
        /// </summary>
        private static bool TryNormalizeColor(string raw, out string normalized)
        {
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var value = raw.Trim();
            if (!value.StartsWith("#", StringComparison.Ordinal))
            {
                value = "#" + value;
            }

            // With the '#' added, six hex digits give a length of exactly 7. "abc" becomes "#abc",
            // which has length 4 and fails here.
            if (value.Length != 7)
            {
                return false;
            }

            // Validate that the characters after '#' are hex digits.
            if (!int.TryParse(value.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _))
            {
                return false;
            }

            normalized = value.ToUpperInvariant();
            return true;
        }

        private void ColorPreviewBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            OpenColorPicker();
        }

        /// <summary>
        /// Opens the picker seeded with the current valid color, or a fixed default when the box is
        /// invalid or blank. A confirmed pick writes back into the text box.
        /// </summary>
        private void OpenColorPicker()
        {
            if (!ColorPreviewBorder.IsEnabled)
            {
                return;
            }

            var initial = TryNormalizeColor(BackgroundColorTextBox.Text, out var normalized)
                ? (System.Windows.Media.Color)ColorConverter.ConvertFromString(normalized)!
                : System.Windows.Media.Color.FromRgb(0x18, 0xC3, 0xF8);

            var dialog = new TwitchBotApp.Windows.ColorPickerWindow(initial)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                var selected = dialog.SelectedColor;
                // The alpha channel is dropped. X2 gives two uppercase hex digits per channel, so
                // the result passes TryNormalizeColor. The new Text raises TextChanged, which
                // updates the preview.
                BackgroundColorTextBox.Text = $"#{selected.R:X2}{selected.G:X2}{selected.B:X2}";
            }
        }

        /// <summary>
        /// Looks for the literal text "status":403 in the exception message. A missing message
        /// counts as no match.
        /// </summary>
        private static bool IsClientMismatchError(Exception ex)
        {
            return ex.Message?.Contains("\"status\":403", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Reads the advanced options into the selected action. When the panel is disabled, the
        /// options are cleared and it returns true. Checks run in order: pricing, then the
        /// per-stream limit, then the user restriction. The first failure warns and returns false,
        /// but fields written before it stay changed.
        /// </summary>
        private bool TryApplyAdvancedSettings(RewardListItem selected)
        {
            if (!AdvancedOptionsPanel.IsEnabled)
            {
                // IncrementalPricingMode is left as it was in this branch. Only the enable flag,
                // value, limit and restriction are reset.
                selected.Action.IncrementalPricingEnabled = false;
                selected.Action.IncrementalPricingValue = 0;
                selected.Action.MaxRedemptionsPerStream = null;
                selected.Action.RestrictToUser = false;
                selected.Action.RestrictedUserLogin = null;
                return true;
            }

            if (IncrementalPricingCheckBox.IsChecked == true)
            {
                // Parsing uses the current culture to match how ShowDetails formats the value. In
                // a culture with a decimal comma, "1,5" reads as 1.5.
                if (!double.TryParse(IncrementValueTextBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var incrementValue)
                    || incrementValue <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "Enter a positive number for the incremental value.",
                        "Channel Redeems",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }

                selected.Action.IncrementalPricingEnabled = true;
                selected.Action.IncrementalPricingValue = incrementValue;
                selected.Action.IncrementalPricingMode = GetSelectedIncrementMode();
            }
            else
            {
                selected.Action.IncrementalPricingEnabled = false;
                selected.Action.IncrementalPricingValue = 0;
            }

            // A blank box removes the limit by storing null. "0", negative numbers and non-numbers
            // fail with a warning.
            if (string.IsNullOrWhiteSpace(MaxRedeemsTextBox.Text))
            {
                selected.Action.MaxRedemptionsPerStream = null;
            }
            else if (int.TryParse(MaxRedeemsTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var maxRedeems) && maxRedeems > 0)
            {
                selected.Action.MaxRedemptionsPerStream = maxRedeems;
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "Max redeems per stream must be a positive whole number.",
                    "Channel Redeems",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Only the read-only counter display is refreshed here. The counter itself is changed
            // only by the reset handler.
            RedeemsThisStreamTextBlock.Text = selected.Action.RedemptionsThisStream.ToString(CultureInfo.CurrentCulture);

            if (RestrictUserCheckBox.IsChecked == true)
            {
                // "@name" becomes "name". Because TrimStart removes every leading '@', "@@name"
                // also becomes "name", while "@" alone becomes empty and fails the check below.
                var normalized = NormalizeRestrictedLogin(RestrictedUserTextBox.Text);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    System.Windows.MessageBox.Show(
                        "Enter a username to restrict this redeem.",
                        "Channel Redeems",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }

                // The input is already trimmed, so this only catches spaces inside the name, such
                // as "some name".
                if (normalized.Contains(' '))
                {
                    System.Windows.MessageBox.Show(
                        "Usernames cannot contain spaces.",
                        "Channel Redeems",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }

                selected.Action.RestrictToUser = true;
                selected.Action.RestrictedUserLogin = normalized;
            }
            else
            {
                selected.Action.RestrictToUser = false;
                selected.Action.RestrictedUserLogin = null;
            }

            return true;
        }

        /// <summary>
        /// Returns an empty string, never null, for blank input. Otherwise it trims whitespace and
        /// strips leading '@' characters.
        /// </summary>
        private static string? NormalizeRestrictedLogin(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }

            var trimmed = input.Trim();
            if (trimmed.StartsWith("@", StringComparison.Ordinal))
            {
                trimmed = trimmed.TrimStart('@');
            }

            return trimmed;
        }

        /// <summary>
        /// Only the tag "Percentage" selects percentage mode. Any other tag, or no selection, means
        /// FixedAmount.
        /// </summary>
        private IncrementalPricingMode GetSelectedIncrementMode()
        {
            if (IncrementModeComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                return string.Equals(tag, "Percentage", StringComparison.Ordinal)
                    ? IncrementalPricingMode.Percentage
                    : IncrementalPricingMode.FixedAmount;
            }

            return IncrementalPricingMode.FixedAmount;
        }

        /// <summary>
        /// Selects the combo item whose Tag matches the mode and falls back to the first item when
        /// none matches.
        /// </summary>
        private void SetIncrementMode(IncrementalPricingMode mode)
        {
            var targetTag = mode == IncrementalPricingMode.Percentage ? "Percentage" : "FixedAmount";
            foreach (var obj in IncrementModeComboBox.Items.OfType<ComboBoxItem>())
            {
                if (obj.Tag is string tag && tag.Equals(targetTag, StringComparison.Ordinal))
                {
                    IncrementModeComboBox.SelectedItem = obj;
                    return;
                }
            }

            IncrementModeComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Resets the per-stream counters and limit flags, then re-enables the reward on Twitch at
        /// its base cost. External rewards are refused with a notice.
        /// </summary>
        private async void ResetRedeemButton_Click(object sender, RoutedEventArgs e)
        {
            if (RewardsListBox.SelectedItem is not RewardListItem selected)
            {
                return;
            }

            if (selected.IsExternal)
            {
                System.Windows.MessageBox.Show(
                    "External redeems must be reset from the Twitch dashboard.",
                    "Channel Redeems",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // These three fields are cleared before the request, so they stay cleared even if the
            // request fails and the method returns early.
            selected.Action.RedemptionsThisStream = 0;
            selected.Action.AutoDisabledForLimit = false;
            selected.Action.WasEnabledBeforeLimit = null;

            // The cost falls back from BaseCost to LastKnownCost to the reward's current cost,
            // with a floor of 1. With BaseCost null and LastKnownCost 250 it sends 250. When every
            // value is zero it sends 1.
            var baseCost = selected.Action.BaseCost ?? selected.Action.LastKnownCost ?? selected.Reward.Cost;
            if (baseCost <= 0)
            {
                baseCost = 1;
            }

            try
            {
                // Only IsEnabled and Cost are set in this request. Title, cooldown and color are
                // not set.
                var request = new UpdateRewardRequest
                {
                    IsEnabled = true,
                    Cost = baseCost
                };

                var updated = await _rewardService.UpdateRewardAsync(selected.Reward.Id, request, _accessToken, _clientId, _broadcasterId);
                if (updated != null)
                {
                    selected.Update(updated);
                }

                selected.Action.LastKnownCost = baseCost;
                selected.Action.LastKnownEnabled = true;
                selected.Action.BaseCost = baseCost;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Unable to reset redeem.\n\n" + ex.Message,
                    "Channel Redeems",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // These form updates and the snapshot run only after a successful request, because the
            // catch returns first.
            CostTextBox.Text = baseCost.ToString(CultureInfo.CurrentCulture);
            EnabledCheckBox.IsChecked = true;
            RewardsListBox.Items.Refresh();
            RedeemsThisStreamTextBlock.Text = "0";
            ApplyActions();
        }

        /// <summary>
        /// Pairs a Twitch reward with its action for the list. Action points to the same object
        /// held in _actions. Reward can be swapped through Update.
        /// </summary>
        public sealed class RewardListItem
        {
            public RewardListItem(TwitchCustomReward reward, ChannelRewardAction action, bool isExternal = false)
            {
                Reward = reward;
                Action = action;
                IsExternal = isExternal;
            }

            public TwitchCustomReward Reward { get; private set; }
            public ChannelRewardAction Action { get; }
            public bool IsExternal { get; }
            public bool ShowExternalHeader { get; set; }

            /// <summary>
            /// Builds the list caption, for example "[Twitch] Hydrate (Disabled)" for an external,
            /// disabled reward. The class raises no change notifications, so callers call
            /// RewardsListBox.Items.Refresh() after Update.
            /// </summary>
            public string DisplayTitle
            {
                get
                {
                    var prefix = IsExternal ? "[Twitch] " : string.Empty;
                    var suffix = Reward.IsEnabled ? "(Enabled)" : "(Disabled)";
                    return prefix + Reward.Title + " " + suffix;
                }
            }

            public void Update(TwitchCustomReward updated)
            {
                Reward = updated;
            }
        }
    }
}
