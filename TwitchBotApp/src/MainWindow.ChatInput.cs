/*
 * Sends chat typed in the main window or its popout, keeps the chat overlay and popout controls in
 * step with the shared settings and connection state, and builds the channel-points redeem menu.
 * Both send paths trim or screen the text and then go through SendChatInputCoreAsync, which checks
 * for a chat client, then built-in commands, then sends and echoes the message. The channel-points
 * menu is rebuilt on every click from the reward service. Each reward row carries its own
 * right-click menu whose enable/disable items call the service and then redraw that row in place.
 * Work resumed off the UI thread returns to it through Dispatcher.Invoke before touching controls.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TwitchBotApp.Models;
using TwitchBotApp.Services;
using TwitchBotApp.Windows;

namespace TwitchBotApp;

public partial class MainWindow
{
    /// <summary>
    /// Copies the overlay controls into the shared _chatOverlaySettings object, persists it, and
    /// then asks an open overlay window to re-read it.
    /// </summary>
    private void ApplyChatOverlaySettingsFromControls()
    {
        // Returns without writing anything while _updatingChatOverlayControls is set or
        // _chatOverlaySettingsReady is false, so control changes made in that state are neither
        // saved nor pushed to the overlay.
        if (_updatingChatOverlayControls || !_chatOverlaySettingsReady)
        {
            return;
        }

        // A missing checkbox reads as false, since null == true is false, so IsTopmost becomes
        // false rather than keeping its old value.
        _chatOverlaySettings.IsTopmost = ChatOverlayTopmostCheckBox?.IsChecked == true;
        _chatOverlaySettings.IsClickThrough = ChatOverlayClickThroughCheckBox?.IsChecked == true;
        // Sliders behave differently: a null slider makes the ?? fall back to the current setting,
        // so that value stays unchanged.
        _chatOverlaySettings.Width = ChatOverlayWidthSlider?.Value ?? _chatOverlaySettings.Width;
        _chatOverlaySettings.Height = ChatOverlayHeightSlider?.Value ?? _chatOverlaySettings.Height;
        _chatOverlaySettings.FontSize = ChatOverlayFontSizeSlider?.Value ?? _chatOverlaySettings.FontSize;
        _chatOverlaySettings.MessageBackdropOpacity = ChatOverlayBackdropOpacitySlider?.Value ?? _chatOverlaySettings.MessageBackdropOpacity;

        // Saving comes before the refresh, so the stored settings already match what the overlay
        // is told to show.
        SaveChatOverlaySettings();
        _chatOverlayWindow?.RefreshFromSettings();
    }

    private void SaveChatOverlaySettings()
    {
        _chatOverlaySettingsStorage.Save(_chatOverlaySettings);
    }

    /// <summary>
    /// Allows at most one overlay window through this field: an existing one is refreshed,
    /// otherwise a new one is created and shown.
    /// </summary>
    private void EnsureChatOverlayWindow()
    {
        if (_chatOverlayWindow != null)
        {
            _chatOverlayWindow.RefreshFromSettings();
            return;
        }

        // The window receives the main window's message collection, the same settings object and
        // the storage used for saving.
        _chatOverlayWindow = new ChatOverlayWindow(_chatMessages, _chatOverlaySettings, _chatOverlaySettingsStorage);
        // Clearing the field when the window closes makes the next call build a fresh window
        // instead of refreshing a closed one.
        _chatOverlayWindow.Closed += (_, _) =>
        {
            _chatOverlayWindow = null;
        };
        _chatOverlayWindow.Show();
    }

    private void RestoreChatFromPopout()
    {
        // The field is cleared before the state update, so the popout-control block in
        // UpdateChatPopoutState is skipped for the window being dropped.
        _chatPopoutWindow = null;
        UpdateChatPopoutState(false);
    }

    /// <summary>
    /// Swaps the inline chat list for the "popped out" text and disables the popout button while
    /// popped out. Each control is null-checked, so this can run before the layout is built.
    /// </summary>
    private void UpdateChatPopoutState(bool isPoppedOut)
    {
        if (ChatListBox != null)
        {
            ChatListBox.Visibility = isPoppedOut ? Visibility.Collapsed : Visibility.Visible;
        }

        if (ChatPoppedOutText != null)
        {
            ChatPoppedOutText.Visibility = isPoppedOut ? Visibility.Visible : Visibility.Collapsed;
        }

        if (ChatPopoutButton != null)
        {
            ChatPopoutButton.IsEnabled = !isPoppedOut;
        }

        if (_chatPopoutWindow != null)
        {
            // Popout input controls are enabled only while popped out and while a chat client
            // exists.
            _chatPopoutWindow.ChatInputTextBoxControl.IsEnabled = isPoppedOut && _chatClient != null;
            _chatPopoutWindow.ChatSendButtonControl.IsEnabled = isPoppedOut && _chatClient != null;
            _chatPopoutWindow.ChannelPointsButtonControl.IsEnabled = isPoppedOut && _chatClient != null;
        }
    }

    /// <summary>
    /// Screens out null, empty and whitespace-only text with a completed task. Other text goes to
    /// the core send untrimmed, unlike the parameterless overload.
    /// </summary>
    private Task SendChatInputAsync(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return Task.CompletedTask;
        }

        return SendChatInputCoreAsync(message);
    }

    private async Task SendChatInputAsync()
    {
        if (ChatInputTextBox == null)
        {
            return;
        }

        // Example: "  hello  " becomes "hello". A null Text becomes an empty string and is then
        // rejected by the whitespace check.
        var trimmed = ChatInputTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return;
        }

        // The box is cleared and refocused before the send is awaited. A failed send therefore
        // leaves the box empty, and the failure appears only as a system chat message.
        ChatInputTextBox.Text = string.Empty;
        ChatInputTextBox.Focus();

        await SendChatInputCoreAsync(trimmed);
    }

    /// <summary>
    /// Checks run in a fixed order: offline, then built-in commands, then the real send. Because
    /// every await uses ConfigureAwait(false), code after an await that did not complete at once
    /// may run on a thread-pool thread.
    /// </summary>
    private async Task SendChatInputCoreAsync(string trimmed)
    {
        if (_chatClient == null)
        {
            await AddSystemChatMessageAsync("Chat is offline. Connect to Twitch to send messages.").ConfigureAwait(false);
            return;
        }

        // When a built-in command handles the text, nothing is sent to Twitch.
        if (await TryExecuteBuiltinChatCommandAsync(trimmed).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            await _chatClient.SendMessageAsync(trimmed).ConfigureAwait(false);
            // The local echo happens only after SendMessageAsync returns. If it throws, the echo
            // is skipped and the exception text is posted as a system message.
            EchoOutgoingMessage(trimmed);
        }
        catch (Exception ex)
        {
            await AddSystemChatMessageAsync("Failed to send chat message: " + ex.Message).ConfigureAwait(false);
        }
    }

    private Task ShowChannelPointsMenuAsync(Button button)
    {
        return ShowChannelPointsMenuCoreAsync(button);
    }

    private async Task ShowChannelPointsMenuCoreAsync(Button button)
    {
        // ConfigureAwait(true) brings the continuation back to the UI thread, which is needed
        // because the menu and the button are WPF objects.
        var menu = await BuildChannelPointsMenuAsync().ConfigureAwait(true);
        // Attaching the menu to the button and setting PlacementTarget positions it at the button
        // before IsOpen shows it.
        button.ContextMenu = menu;
        menu.PlacementTarget = button;
        menu.IsOpen = true;
    }

    private async void ChannelPointsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        await ShowChannelPointsMenuCoreAsync(button).ConfigureAwait(true);
    }

    /// <summary>
    /// Fills the menu with one of three disabled status lines (not connected, missing scopes, no
    /// rewards) or one row per reward. A separator and the manage item are always appended.
    /// </summary>
    private async Task<ContextMenu> BuildChannelPointsMenuAsync()
    {
        var menu = new ContextMenu
        {
            MinWidth = 240
        };
        // Sets the attached ScrollViewer properties on the menu: vertical scrolling appears when
        // needed and horizontal scrolling is turned off.
        menu.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        menu.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);

        // Connection is checked before scopes, so a disconnected user sees "Connect" rather than
        // "Reconnect".
        if (_authResult == null || string.IsNullOrWhiteSpace(_channelId))
        {
            menu.Items.Add(new MenuItem
            {
                Header = "Connect to Twitch to load channel redeems",
                IsEnabled = false
            });
        }
        else if (!HasRedeemScopes())
        {
            menu.Items.Add(new MenuItem
            {
                Header = "Reconnect Twitch to load channel redeems",
                IsEnabled = false
            });
        }
        else
        {
            IReadOnlyList<TwitchCustomReward> rewards;
            try
            {
                rewards = await _rewardService.GetRewardsAsync(
                    _authResult.AccessToken,
                    _settings.ClientId,
                    _channelId).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A service failure is logged and treated as an empty list, so the menu still
                // opens and shows "No channel redeems found".
                LogRedeem("Unable to load channel redeems: " + ex.Message);
                rewards = Array.Empty<TwitchCustomReward>();
            }

            // Sorted by cost ascending, then by title ignoring case. Example: (500,"b"),
            // (100,"Z"), (500,"A") becomes Z, A, b.
            var availableRewards = rewards
                .OrderBy(r => r.Cost)
                .ThenBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            if (availableRewards.Count == 0)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = "No channel redeems found",
                    IsEnabled = false
                });
            }
            else
            {
                // With more than 12 rewards the menu height is capped at 672 and the vertical
                // scroll bar can appear. With 12 or fewer there is no cap.
                if (availableRewards.Count > 12)
                {
                    menu.MaxHeight = 672;
                }

                foreach (var reward in availableRewards)
                {
                    // Each load refreshes the shared id lookups. A blank title or a cost of zero
                    // or less leaves any existing entry for that id untouched.
                    if (!string.IsNullOrWhiteSpace(reward.Title))
                    {
                        _rewardTitleLookup[reward.Id] = reward.Title;
                    }

                    if (reward.Cost > 0)
                    {
                        _rewardCostLookup[reward.Id] = reward.Cost;
                    }

                    // Unavailable rewards stay enabled and clickable but are dimmed to 0.55
                    // opacity. The click handler then rejects them with a message.
                    var isAvailable = IsRewardAvailable(reward);

                    var menuItem = new MenuItem
                    {
                        Header = BuildRewardMenuHeader(reward),
                        Tag = reward,
                        IsEnabled = true,
                        Padding = new Thickness(4, 2, 4, 2)
                    };
                    if (!isAvailable)
                    {
                        menuItem.Opacity = 0.55;
                    }
                    // Each row gets its own enable/disable menu. The preview right-button handler
                    // opens it, because that menu belongs to the item rather than to the outer
                    // menu.
                    menuItem.ContextMenu = BuildRewardContextMenu(reward);
                    menuItem.PreviewMouseRightButtonDown += ChannelPointsRewardMenuItem_RightClick;
                    menu.Items.Add(menuItem);
                }
            }
        }

        menu.Items.Add(new Separator());

        var manageItem = new MenuItem
        {
            Header = "Manage channel redeems..."
        };
        manageItem.Click += ManageRedeemsMenuItem_Click;
        menu.Items.Add(manageItem);

        // Click wiring runs after all items are added, and only items tagged with a reward or a
        // ChannelRewardAction get it. Status items and the manage item have null tags, so the
        // pattern matches and they are skipped.
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            if (item.Tag is not ChannelRewardAction and not TwitchCustomReward)
            {
                continue;
            }

            item.Click += ChannelPointsRewardMenuItem_Click;
        }

        return menu;
    }

    /// <summary>
    /// Lays out a three-column grid: a fixed 36x36 image tile, a star-sized title/prompt column
    /// that takes the remaining width, and a cost badge.
    /// </summary>
    private static FrameworkElement BuildRewardMenuHeader(TwitchCustomReward reward)
    {
        var grid = new Grid
        {
            Margin = new Thickness(4, 2, 4, 2)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // FindResource throws if a brush key is missing from the application resources.
        var image = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(6),
            Background = (Brush)Application.Current.FindResource("Brush.Bg.Surface"),
            BorderBrush = (Brush)Application.Current.FindResource("Brush.Border.Muted"),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 10, 0)
        };

        // Without an image the tile keeps its surface background and border as an empty
        // placeholder.
        if (TryCreateRewardImage(reward) is { } bitmap)
        {
            image.Child = new System.Windows.Controls.Image
            {
                Source = bitmap,
                Stretch = System.Windows.Media.Stretch.UniformToFill
            };
        }

        Grid.SetColumn(image, 0);
        grid.Children.Add(image);

        var textPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical
        };

        // The prompt line is added only when it is non-blank and wraps at 11pt. A blank prompt
        // leaves just the title.
        textPanel.Children.Add(new TextBlock
        {
            Text = reward.Title,
            FontWeight = System.Windows.FontWeights.SemiBold
        });

        if (!string.IsNullOrWhiteSpace(reward.Prompt))
        {
            textPanel.Children.Add(new TextBlock
            {
                Text = reward.Prompt,
                Foreground = (Brush)Application.Current.FindResource("Brush.Text.Secondary"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            });
        }

        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        // Example: a cost of 1500 under an en-US culture shows as "1,500 pts".
        var costBadge = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(145, 70, 255)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Child = new TextBlock
            {
                Text = reward.Cost.ToString("N0", CultureInfo.CurrentCulture) + " pts",
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 11
            }
        };

        Grid.SetColumn(costBadge, 2);
        grid.Children.Add(costBadge);

        return grid;
    }

    private static System.Windows.Media.ImageSource? TryCreateRewardImage(TwitchCustomReward reward)
    {
        // Tries the URLs in order: the reward's 2x image, its 1x, the default 2x, the default 1x,
        // then the 4x of each. The first non-null one wins.
        var url = reward.Image?.Url2x
            ?? reward.Image?.Url1x
            ?? reward.DefaultImage?.Url2x
            ?? reward.DefaultImage?.Url1x
            ?? reward.Image?.Url4x
            ?? reward.DefaultImage?.Url4x;

        // A blank or missing URL gives no image rather than an exception from the Uri constructor.
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(url, UriKind.Absolute);
            // When the bitmap is already loaded, OnLoad together with Freeze makes it immutable,
            // so it can be shared across threads. A bitmap still downloading stays unfrozen and
            // fills in when it arrives. Any failure, such as a malformed URI, just leaves the tile
            // without an image.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            if (!bitmap.IsDownloading)
            {
                bitmap.Freeze();
            }
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns a click on a reward row into a synthetic redemption by the streamer. It checks
    /// availability first, then finds the configured action, then passes a redemption event to the
    /// shared redeem handler.
    /// </summary>
    private async void ChannelPointsRewardMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
        {
            return;
        }

        var tag = menuItem.Tag;
        var action = tag as ChannelRewardAction;
        // Availability is checked before the action lookup, so a paused or disabled reward reports
        // "not available" even when it has an action.
        if (tag is TwitchCustomReward reward && !IsRewardAvailable(reward))
        {
            NotifyRedeemMessage($"Redeem '{reward.Title}' is not available.");
            return;
        }

        if (action == null && tag is TwitchCustomReward redeemReward)
        {
            // Matches on reward id ignoring case. If several actions share an id, the first in
            // _rewardActions is used.
            action = _rewardActions.FirstOrDefault(item => string.Equals(item.RewardId, redeemReward.Id, StringComparison.OrdinalIgnoreCase));
        }

        if (action == null)
        {
            var label = (tag as TwitchCustomReward)?.Title ?? "this redeem";
            NotifyRedeemMessage($"No action configured for '{label}'." );
            return;
        }

        if (string.IsNullOrWhiteSpace(action.RewardId))
        {
            NotifyRedeemMessage("This redeem is missing a reward id.");
            return;
        }

        // Example: with _channelLogin set to "", the ?? chain keeps "", so the display name falls
        // back to "Streamer" while UserLogin stays "".
        var userName = _channelLogin ?? _userLogin ?? "Streamer";
        var eventArgs = new ChannelRewardRedeemedEventArgs
        {
            RewardId = action.RewardId,
            UserDisplayName = string.IsNullOrWhiteSpace(userName) ? "Streamer" : userName,
            UserLogin = userName ?? string.Empty,
            Message = string.Empty
        };

        // The event carries an empty message, since no viewer input exists for a redemption
        // triggered from the menu.
        await HandleChannelRewardRedeemedAsync(eventArgs);
    }

    /// <summary>
    /// Opens the row's own enable/disable menu anchored to that row. Setting Handled stops further
    /// routing of this mouse-down event.
    /// </summary>
    private void ChannelPointsRewardMenuItem_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not MenuItem menuItem
            || menuItem.ContextMenu is null)
        {
            return;
        }

        menuItem.ContextMenu.PlacementTarget = menuItem;
        menuItem.ContextMenu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Management needs auth, a channel id and the redeem scopes. Enable is active only for a
    /// disabled reward and Disable only for an enabled one, so at most one is clickable.
    /// </summary>
    private ContextMenu BuildRewardContextMenu(TwitchCustomReward reward)
    {
        var menu = new ContextMenu();

        var canManage = _authResult != null
            && !string.IsNullOrWhiteSpace(_channelId)
            && HasRedeemScopes();

        var enableItem = new MenuItem
        {
            Header = "Enable reward",
            IsEnabled = canManage && !reward.IsEnabled,
            Tag = new RewardToggleRequest(reward, true)
        };
        enableItem.Click += ChannelPointsRewardToggleMenuItem_Click;
        menu.Items.Add(enableItem);

        var disableItem = new MenuItem
        {
            Header = "Disable reward",
            IsEnabled = canManage && reward.IsEnabled,
            Tag = new RewardToggleRequest(reward, false)
        };
        disableItem.Click += ChannelPointsRewardToggleMenuItem_Click;
        menu.Items.Add(disableItem);

        if (!canManage)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = "Reconnect Twitch to manage rewards",
                IsEnabled = false
            });
        }

        return menu;
    }

    private async void ChannelPointsRewardToggleMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem
            || menuItem.Tag is not RewardToggleRequest request)
        {
            return;
        }

        // Connection and scopes are rechecked at click time, because the menu may have been built
        // under different state.
        if (_authResult == null || string.IsNullOrWhiteSpace(_channelId))
        {
            NotifyRedeemMessage("Connect to Twitch to update channel redeems.");
            return;
        }

        if (!HasRedeemScopes())
        {
            NotifyRedeemMessage("Reconnect Twitch to update channel redeems.");
            return;
        }

        try
        {
            var updateRequest = new UpdateRewardRequest
            {
                IsEnabled = request.Enable
            };

            // After the call returns, the local reward's IsEnabled is set from the request so the
            // row can be redrawn without reloading the list.
            var updated = await _rewardService.UpdateRewardAsync(
                request.Reward.Id,
                updateRequest,
                _authResult.AccessToken,
                _settings.ClientId,
                _channelId).ConfigureAwait(true);

            request.Reward.IsEnabled = request.Enable;

            if (menuItem != null)
            {
                // The toggle item's parent is the reward's own menu, and the right-click handler
                // set its PlacementTarget to the reward row. When the target is not a MenuItem,
                // only the reward object is updated.
                if (menuItem.Parent is ContextMenu menu && menu.PlacementTarget is MenuItem rewardItem)
                {
                    UpdateRewardMenuItemState(rewardItem, request.Reward, menu);
                }
            }

            var status = request.Enable ? "enabled" : "disabled";
            NotifyRedeemMessage($"Redeem '{request.Reward.Title}' {status}.");
        }
        catch (Exception ex)
        {
            // Any failure goes through BuildRewardToggleErrorMessage, and the local reward is left
            // unchanged.
            NotifyRedeemMessage(BuildRewardToggleErrorMessage(request.Reward, request.Enable, ex));
        }
    }

    private static bool IsRewardAvailable(TwitchCustomReward reward)
    {
        // A reward counts as available only when it is enabled, in stock and not paused.
        return reward.IsEnabled && reward.IsInStock && !reward.IsPaused;
    }

    /// <summary>
    /// Reads the exception text. Example: "403 Forbidden: client id mismatch" contains 403,
    /// "client" and "id", so it gets the reconnect hint; "403 Forbidden" alone falls through to the
    /// generic message.
    /// </summary>
    private static string BuildRewardToggleErrorMessage(TwitchCustomReward reward, bool enable, Exception ex)
    {
        var action = enable ? "enable" : "disable";
        var message = ex.Message ?? string.Empty;
        if (message.Contains("403", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Forbidden", StringComparison.OrdinalIgnoreCase))
        {
            if (message.Contains("client", StringComparison.OrdinalIgnoreCase)
                && message.Contains("id", StringComparison.OrdinalIgnoreCase))
            {
                return $"Twitch rejected the request to {action} '{reward.Title}'. Reconnect Twitch so the Client-Id matches the one used to create the reward.";
            }
        }

        return $"Failed to {action} '{reward.Title}': {message}";
    }

    /// <summary>
    /// Redraws a reward row after a toggle: its opacity, a fresh header built from the updated
    /// reward, and the enabled state of its toggle items.
    /// </summary>
    private void UpdateRewardMenuItemState(MenuItem rewardItem, TwitchCustomReward reward, ContextMenu contextMenu)
    {
        var isAvailable = IsRewardAvailable(reward);
        rewardItem.Opacity = isAvailable ? 1.0 : 0.55;
        rewardItem.Header = BuildRewardMenuHeader(reward);
        UpdateRewardContextMenu(contextMenu, reward);
    }

    private void UpdateRewardContextMenu(ContextMenu menu, TwitchCustomReward reward)
    {
        // canManage is recomputed from current state rather than reused from when the menu was
        // built.
        var canManage = _authResult != null
            && !string.IsNullOrWhiteSpace(_channelId)
            && HasRedeemScopes();

        foreach (var child in menu.Items.OfType<MenuItem>())
        {
            if (child.Tag is not RewardToggleRequest request)
            {
                continue;
            }

            if (request.Enable)
            {
                child.IsEnabled = canManage && !reward.IsEnabled;
            }
            else
            {
                child.IsEnabled = canManage && reward.IsEnabled;
            }
        }
    }

    private void UpdateChatInputState()
    {
        // Dispatcher.Invoke runs the body synchronously on the UI thread, so this can be called
        // from continuations resumed by ConfigureAwait(false). Connected means only that
        // _chatClient is non-null.
        Dispatcher.Invoke(() =>
        {
            var isConnected = _chatClient != null;

            if (ChatInputTextBox != null)
            {
                ChatInputTextBox.IsEnabled = isConnected;
            }

            if (ChatSendButton != null)
            {
                ChatSendButton.IsEnabled = isConnected;
            }

            if (ChannelPointsButton != null)
            {
                ChannelPointsButton.IsEnabled = isConnected;
            }

            // Unlike UpdateChatPopoutState, the popout controls here follow connection state
            // alone, without the popped-out condition.
            if (_chatPopoutWindow != null)
            {
                _chatPopoutWindow.ChatInputTextBoxControl.IsEnabled = isConnected;
                _chatPopoutWindow.ChatSendButtonControl.IsEnabled = isConnected;
                _chatPopoutWindow.ChannelPointsButtonControl.IsEnabled = isConnected;
            }
        });
    }

    private async Task UpdateChannelPointsIconAsync()
    {
        try
        {
            // Resolving and downloading happen off the UI thread, and only the final brush
            // assignment is marshalled back.
            var imageUrl = await TryResolveChannelProfileImageUrlAsync().ConfigureAwait(false);
            BitmapImage? bitmap = null;

            // With no URL, bitmap stays null and both icons get the placeholder fill.
            if (!string.IsNullOrWhiteSpace(imageUrl))
            {
                bitmap = await TryLoadImageFromUrlAsync(imageUrl).ConfigureAwait(false);
            }

            Dispatcher.Invoke(() =>
            {
                UpdateChannelPointsIcon(ChannelPointsIconEllipse, bitmap);
                if (_chatPopoutWindow != null)
                {
                    UpdateChannelPointsIcon(_chatPopoutWindow.ChannelPointsIconEllipseControl, bitmap);
                }

                UpdateChannelPointsToolTip();
            });
        }
        catch
        {
            // On any failure both icons reset to the placeholder, and the tooltip is not rebuilt
            // on this path.
            Dispatcher.Invoke(() =>
            {
                UpdateChannelPointsIcon(ChannelPointsIconEllipse, null);
                if (_chatPopoutWindow != null)
                {
                    UpdateChannelPointsIcon(_chatPopoutWindow.ChannelPointsIconEllipseControl, null);
                }
            });
        }
    }

    private static void UpdateChannelPointsIcon(System.Windows.Shapes.Ellipse? ellipse, BitmapImage? bitmap)
    {
        if (ellipse == null)
        {
            return;
        }

        if (bitmap == null)
        {
            // SetResourceReference works like a dynamic resource, so the placeholder fill follows
            // later changes to the "Brush.Bg.Surface" resource.
            ellipse.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Brush.Bg.Surface");
            return;
        }

        ellipse.Fill = new ImageBrush(bitmap)
        {
            Stretch = System.Windows.Media.Stretch.UniformToFill
        };
    }
    private static ToolTip BuildChannelPointsToolTip()
    {
        // Colors are fixed brushes taken from the theme at build time. A theme change shows only
        // after the tooltip is rebuilt.
        var isDarkTheme = ThemeManager.CurrentTheme == AppTheme.Dark;
        var background = isDarkTheme ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
        var foreground = isDarkTheme ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;

        return new ToolTip
        {
            Content = "Redeem channel points",
            Background = background,
            Foreground = foreground,
            Padding = new Thickness(8, 4, 8, 4)
        };
    }

    /// <summary>
    /// Builds a separate tooltip for the main button and for the popout button, each with the
    /// current theme colors.
    /// </summary>
    private void UpdateChannelPointsToolTip()
    {
        if (ChannelPointsButton != null)
        {
            ChannelPointsButton.ToolTip = BuildChannelPointsToolTip();
        }

        if (_chatPopoutWindow != null)
        {
            _chatPopoutWindow.ChannelPointsButtonControl.ToolTip = BuildChannelPointsToolTip();
        }
    }
}
