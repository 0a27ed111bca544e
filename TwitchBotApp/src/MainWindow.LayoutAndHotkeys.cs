/*
 * Builds the main window's visual tree in code, wires the global number hotkeys and provides
 * helpers that let plugins read bot state and inject simulated stream events. InitializeComponent
 * assembles a title bar, a scrolling navigation column and a content area whose home page holds
 * the QuickBoard, the live chat and the participant list, and it stores the controls in internal
 * fields. Hotkeys 0–9 come from two dictionaries, QuickBoard bindings and plugin callbacks.
 * UpdateHotkeyRegistrations turns their union into system hotkey registrations for both key
 * variants of each number, and WndProc maps each WM_HOTKEY message back to a number, preferring a
 * plugin callback over a QuickBoard entry. The simulated bits and sub methods format a "[DEV]"
 * chat line, queue an alert and publish to the plugin event feed; the raid method hands off to
 * HandleRaidAsync, and the hype train method starts a twinkle effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.ComponentModel;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TwitchBotApp.Models;
using TwitchBotApp.PluginSdk;
using TwitchBotApp.Services;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace TwitchBotApp
{
    public partial class MainWindow : Window
    {
        private static readonly TimeSpan DefaultShoutoutCooldown = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Row n holds the two keys that can arrive for number n: the numpad digit, and the
        /// navigation key Windows reports for the same physical key when NumLock is off. For
        /// example, row 3 is NumPad3 and PageDown. TryGetHotkeyNumber holds the reverse of this
        /// table, and the two must stay in step.
        /// </summary>
        private static readonly Key[][] HotkeyKeyVariants =
        {
            new[] { Key.NumPad0, Key.Insert },
            new[] { Key.NumPad1, Key.End },
            new[] { Key.NumPad2, Key.Down },
            new[] { Key.NumPad3, Key.PageDown },
            new[] { Key.NumPad4, Key.Left },
            new[] { Key.NumPad5, Key.Clear },
            new[] { Key.NumPad6, Key.Right },
            new[] { Key.NumPad7, Key.Home },
            new[] { Key.NumPad8, Key.Up },
            new[] { Key.NumPad9, Key.PageUp }
        };
        private static readonly Regex LinkRegex = new Regex(
            @"\b(?:(?:(?:https?|ftp):\/\/|www\.)\S+|(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+(?:[a-z]{2,})(?:\/\S*)?)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex MentionedUserRegex = new Regex(@"@?([A-Za-z0-9_]+)", RegexOptions.Compiled);
        /// <summary>
        /// Captures the text inside a pair of braces that contains no braces itself, so "Hi {user}"
        /// yields "user", and "{{x}}" matches only the inner "{x}".
        /// </summary>
        private static readonly Regex TemplateTokenRegex = new Regex(@"\{([^{}]+)\}", RegexOptions.Compiled);
        private static readonly TimeSpan OutgoingEchoWindow = TimeSpan.FromSeconds(10);

        /// <summary>
        /// These fields start as null! and are assigned while InitializeComponent and its builders
        /// run, so they must not be read before it. MainWindowRoot is simply this window.
        /// </summary>
        internal MainWindow MainWindowRoot = null!;
        internal Button ConnectionNavButton = null!;
        internal Button HomeNavButton = null!;
        internal Button AnalyticsNavButton = null!;
        internal Ellipse StatusIndicator = null!;
        internal TextBlock StatusTextBlock = null!;
        internal Ellipse ObsStatusIndicator = null!;
        internal ComboBox ProfileComboBox = null!;
        internal CheckBox ShowParticipantsCheckBox = null!;
        internal Grid HomeContentGrid = null!;
        /// <summary>
        /// Kept in a field because its fixed 260 width is the participant list's width; changing
        /// that width resizes or hides the list.
        /// </summary>
        internal ColumnDefinition ParticipantsColumn = null!;
        /// <summary>
        /// This is the Customize button's menu, not an entry's menu. Each entry button gets its own
        /// menu in AttachQuickBoardEntryMenu.
        /// </summary>
        internal ContextMenu QuickBoardMenu = null!;
        internal TextBlock QuickBoardEmptyText = null!;
        internal ItemsControl QuickBoardItemsControl = null!;
        internal Border LiveChatBorder = null!;
        internal Button ChatOverlayButton = null!;
        internal Button ChatPopoutButton = null!;
        /// <summary>
        /// Opens below ChatOverlayButton and closes on a click elsewhere, because StaysOpen is
        /// false.
        /// </summary>
        internal Popup ChatOverlayOptionsPopup = null!;
        internal CheckBox ChatOverlayTopmostCheckBox = null!;
        internal CheckBox ChatOverlayClickThroughCheckBox = null!;
        internal Slider ChatOverlayWidthSlider = null!;
        internal Slider ChatOverlayHeightSlider = null!;
        internal Slider ChatOverlayFontSizeSlider = null!;
        internal Slider ChatOverlayBackdropOpacitySlider = null!;
        internal Button ChannelPointsButton = null!;
        internal Ellipse ChannelPointsIconEllipse = null!;
        internal TextBox ChatInputTextBox = null!;
        internal Button ChatSendButton = null!;
        internal TextBlock ChatPoppedOutText = null!;
        internal ListBox ChatListBox = null!;
        /// <summary>
        /// Drawn above the chat list but ignores hit tests, so effects on it never block clicks on
        /// messages.
        /// </summary>
        internal Canvas LiveChatTwinkleCanvas = null!;
        internal Border ParticipantsBorder = null!;
        internal ListBox ChatParticipantsListBox = null!;
        /// <summary>
        /// HomeContentGrid and ControlCenterHost share one cell of the page host, so whichever is
        /// visible fills the page area.
        /// </summary>
        internal Border ControlCenterHost = null!;
        internal ContentControl ControlCenterContentHost = null!;

        /// <summary>
        /// The root grid has two rows: an auto-height title bar, then the body. The body is split
        /// into an auto-width navigation column and a star column holding a DockPanel, with the
        /// status bar docked at the top and a page host filling the rest. The home grid and the
        /// control center border overlap in the page host; the control center starts collapsed, so
        /// the home page shows first. WindowStyle None removes the system caption, which is why the
        /// custom title bar supplies dragging and the caption buttons. PreviewKeyDown lets the
        /// window see keys before the focused control does.
        /// </summary>
        public void InitializeComponent()
        {
            MainWindowRoot = this;
            // The plugin navigation lists bind to this window's properties.
            DataContext = this;
            Title = "DalbeRio";
            Width = 1280;
            Height = 800;
            WindowStyle = WindowStyle.None;
            MainWindowRoot.PreviewKeyDown += Window_PreviewKeyDown;
            MainWindowRoot.Closing += MainWindow_Closing;

            var rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            rootGrid.Children.Add(BuildTitleBarLayout());

            var bodyGrid = new Grid();
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(bodyGrid, 1);
            rootGrid.Children.Add(bodyGrid);

            bodyGrid.Children.Add(BuildNavigationLayout());

            var contentPanel = new DockPanel();
            Grid.SetColumn(contentPanel, 1);
            bodyGrid.Children.Add(contentPanel);

            var statusBar = BuildStatusBarLayout();
            DockPanel.SetDock(statusBar, Dock.Top);
            contentPanel.Children.Add(statusBar);

            var pageHost = new Grid();
            contentPanel.Children.Add(pageHost);

            HomeContentGrid = BuildHomeContentLayout();
            pageHost.Children.Add(HomeContentGrid);

            ControlCenterContentHost = new ContentControl();
            ControlCenterHost = new Border
            {
                Visibility = Visibility.Collapsed,
                Child = ControlCenterContentHost
            };
            pageHost.Children.Add(ControlCenterHost);

            Content = rootGrid;
        }

        /// <summary>
        /// Builds a 32-pixel bar that drags, maximizes or restores the window and holds the
        /// minimize, maximize and close buttons.
        /// </summary>
        private FrameworkElement BuildTitleBarLayout()
        {
            // The transparent background matters. With no background, the empty parts of the bar
            // would not take hit tests, so clicks there would never reach
            // TitleBar_MouseLeftButtonDown.
            var titleBar = new Border { Height = 32, Background = Brushes.Transparent };
            titleBar.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;

            var panel = new DockPanel { LastChildFill = true };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // The button strip is docked right and added before the caption text, because
            // LastChildFill gives the remaining width to the last child, which must be the text.
            DockPanel.SetDock(buttons, Dock.Right);
            buttons.Children.Add(CreateLayoutButton("—", MinimizeButton_Click));
            buttons.Children.Add(CreateLayoutButton("☐", MaximizeButton_Click));
            buttons.Children.Add(CreateLayoutButton("✕", CloseButton_Click));
            panel.Children.Add(buttons);
            panel.Children.Add(new TextBlock
            {
                Text = "DalbeRio",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            });

            titleBar.Child = panel;
            return titleBar;
        }

        /// <summary>
        /// Wraps the buttons in a ScrollViewer so the long list scrolls when the window is shorter
        /// than it. The order is fixed: built-in tools, automation plugin pages, further tools,
        /// other plugin pages, then connection info, settings and updates.
        /// </summary>
        private FrameworkElement BuildNavigationLayout()
        {
            var nav = new StackPanel { Width = 200, Margin = new Thickness(4) };

            // Only the Connection, Home and Analytics buttons are kept in fields; the other
            // buttons are not stored.
            ConnectionNavButton = CreateLayoutButton("Connection", ConnectionNavButton_Click);
            nav.Children.Add(ConnectionNavButton);
            HomeNavButton = CreateLayoutButton("Home", HomeNavButton_Click);
            nav.Children.Add(HomeNavButton);
            AnalyticsNavButton = CreateLayoutButton("Analytics", AnalyticsNavButton_Click);
            nav.Children.Add(AnalyticsNavButton);

            nav.Children.Add(CreateLayoutButton("Commands", ManageCommandsMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("First-Time Chat", FirstTimeChatMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Giveaway", ManageGiveawayMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Smart Shoutouts", SmartShoutoutsMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Shoutout Queue", ShoutoutQueueMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Variables", VariablesMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Lists", ListsMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Counters", CountersMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Roles", RolesMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Alerts", AlertsMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Sounds", ManageSoundsMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Videos", ManageVideosMenuItem_Click));
            // Binds to "AutomationPluginNavigationItems" on the window's DataContext, so automation
            // plugin pages appear between the built-in tools and the fixed entries below.
            nav.Children.Add(CreatePluginNavItemsControl(nameof(AutomationPluginNavigationItems)));

            nav.Children.Add(CreateLayoutButton("Pick a Card", PickACardNavButton_Click));
            nav.Children.Add(CreateLayoutButton("Redeems", ManageRedeemsMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("OBS Actions", AddObsActionMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Browser Sources", ManageBrowserSourcesMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Plus Program", PlusProgramMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Link Moderation", ModerationLinksMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Banned Words", BannedWordsMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Plugins", PluginsNavButton_Click));
            nav.Children.Add(CreateLayoutButton("Plugin Store", PluginStoreNavButton_Click));
            // Plugin pages from PluginNavigationItems appear after the Plugin Store entry and
            // before the last three fixed buttons.
            nav.Children.Add(CreatePluginNavItemsControl(nameof(PluginNavigationItems)));

            nav.Children.Add(CreateLayoutButton("Connection Info", ConnectionInfoMenuItem_Click));
            nav.Children.Add(CreateLayoutButton("Settings", SettingsButton_Click));
            nav.Children.Add(CreateLayoutButton("Check for Updates", CheckUpdatesMenuItem_Click));

            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = nav
            };
        }

        /// <summary>
        /// itemsPath is a binding path on the inherited DataContext. Each item needs a Title
        /// property; every generated button shares PluginNavButton_Click, which tells items apart
        /// by the button's Tag (the item).
        /// </summary>
        private ItemsControl CreatePluginNavItemsControl(string itemsPath)
        {
            // A factory is used rather than a Button, since the template creates a fresh button
            // for each item in the bound list.
            var navButton = new FrameworkElementFactory(typeof(Button));
            navButton.SetBinding(ContentControl.ContentProperty, new Binding("Title"));
            // A Binding with no path binds Tag to the data item itself.
            navButton.SetBinding(FrameworkElement.TagProperty, new Binding());
            navButton.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            navButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(PluginNavButton_Click));

            var itemsControl = new ItemsControl
            {
                ItemTemplate = new DataTemplate { VisualTree = navButton }
            };
            // ItemsSource is bound rather than set, so the list follows whatever collection the
            // DataContext property holds when the binding resolves.
            itemsControl.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            return itemsControl;
        }

        private FrameworkElement BuildStatusBarLayout()
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };

            // Both indicators start gray and the status text reads "Disconnected" until other code
            // changes them.
            StatusIndicator = new Ellipse { Width = 10, Height = 10, Fill = Brushes.Gray, Margin = new Thickness(0, 0, 6, 0) };
            bar.Children.Add(StatusIndicator);
            StatusTextBlock = new TextBlock { Text = "Disconnected", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            bar.Children.Add(StatusTextBlock);

            ObsStatusIndicator = new Ellipse { Width = 10, Height = 10, Fill = Brushes.Gray, Margin = new Thickness(0, 0, 6, 0) };
            bar.Children.Add(ObsStatusIndicator);
            bar.Children.Add(new TextBlock { Text = "OBS", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) });

            // DisplayMemberPath shows each profile's Name, so items must expose that property. In
            // WPF, selection changes made from code also raise ProfileComboBox_SelectionChanged.
            ProfileComboBox = new ComboBox { Width = 160, DisplayMemberPath = "Name" };
            ProfileComboBox.SelectionChanged += ProfileComboBox_SelectionChanged;
            bar.Children.Add(ProfileComboBox);
            bar.Children.Add(CreateLayoutButton("Profiles", ManageProfilesButton_Click));

            // Starts checked, matching the participants column, which is visible at its 260-pixel
            // width when the home page is built.
            ShowParticipantsCheckBox = new CheckBox
            {
                Content = "Show participants",
                IsChecked = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            bar.Children.Add(ShowParticipantsCheckBox);

            return bar;
        }

        /// <summary>
        /// The main panel takes the star column and the participants list the fixed second column,
        /// so the chat widens with the window while the list keeps its size.
        /// </summary>
        private Grid BuildHomeContentLayout()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ParticipantsColumn = new ColumnDefinition { Width = new GridLength(260) };
            grid.ColumnDefinitions.Add(ParticipantsColumn);

            // The QuickBoard is docked to the top and the live chat is added last, so the chat
            // fills the remaining height.
            var mainPanel = new DockPanel { Margin = new Thickness(8) };
            var quickBoard = BuildQuickBoardLayout();
            DockPanel.SetDock(quickBoard, Dock.Top);
            mainPanel.Children.Add(quickBoard);
            mainPanel.Children.Add(BuildLiveChatLayout());
            grid.Children.Add(mainPanel);

            // Each participant is drawn with the card template from CreateParticipantItemTemplate,
            // which adds click and context-menu handling.
            ChatParticipantsListBox = new ListBox { ItemTemplate = CreateParticipantItemTemplate() };
            ParticipantsBorder = new Border
            {
                Margin = new Thickness(0, 8, 8, 8),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = ChatParticipantsListBox
            };
            Grid.SetColumn(ParticipantsBorder, 1);
            grid.Children.Add(ParticipantsBorder);

            return grid;
        }

        /// <summary>
        /// Builds a header row with the title and a Customize button, an empty-state line, then the
        /// entries in a WrapPanel, so they flow onto new rows as the width shrinks.
        /// </summary>
        private FrameworkElement BuildQuickBoardLayout()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

            var header = new DockPanel();
            var customizeButton = CreateLayoutButton("Customize", QuickBoardCustomizeButton_Click);
            DockPanel.SetDock(customizeButton, Dock.Right);
            QuickBoardMenu = new ContextMenu();
            // Because the menu is the button's ContextMenu, WPF opens it on a right-click; a left
            // click goes to QuickBoardCustomizeButton_Click.
            customizeButton.ContextMenu = QuickBoardMenu;
            header.Children.Add(customizeButton);
            header.Children.Add(new TextBlock { Text = "QuickBoard", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(header);

            QuickBoardEmptyText = new TextBlock
            {
                Text = "No QuickBoard entries yet.",
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 4, 0, 0)
            };
            panel.Children.Add(QuickBoardEmptyText);

            var entryButton = new FrameworkElementFactory(typeof(Button));
            // Each entry button shows its item's Label and carries the item in Tag. The shared
            // click handler gets the button as sender, so Tag is what tells entries apart.
            entryButton.SetBinding(ContentControl.ContentProperty, new Binding("Label"));
            entryButton.SetBinding(FrameworkElement.TagProperty, new Binding());
            entryButton.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            entryButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(QuickBoardButton_Click));
            // The menu is attached as each generated button loads, which gives every button its
            // own ContextMenu instance instead of one shared through the template.
            entryButton.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(AttachQuickBoardEntryMenu));

            QuickBoardItemsControl = new ItemsControl
            {
                ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))),
                ItemTemplate = new DataTemplate { VisualTree = entryButton }
            };
            panel.Children.Add(QuickBoardItemsControl);

            return panel;
        }

        /// <summary>
        /// Loaded can fire more than once for the same element, for example when it leaves and
        /// re-enters the tree. The ContextMenu check keeps an existing menu instead of building
        /// another.
        /// </summary>
        private void AttachQuickBoardEntryMenu(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.ContextMenu != null)
                return;

            var menu = new ContextMenu();
            // The Edit item carries no Tag, unlike the participant timeout items, so only the
            // element the menu is attached to identifies the entry.
            menu.Items.Add(CreateLayoutMenuItem("Edit", null, QuickBoardEditMenuItem_Click));
            element.ContextMenu = menu;
        }

        /// <summary>
        /// Builds the live chat area inside LiveChatBorder: a header with Overlay and Pop out
        /// buttons, an input row at the bottom and a layered message area filling the middle.
        /// </summary>
        private FrameworkElement BuildLiveChatLayout()
        {
            var chatPanel = new DockPanel { Margin = new Thickness(6) };

            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            header.Children.Add(new TextBlock
            {
                Text = "Live Chat",
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            ChatOverlayButton = CreateLayoutButton("Overlay", ChatOverlayButton_Click);
            header.Children.Add(ChatOverlayButton);
            ChatPopoutButton = CreateLayoutButton("Pop out", ChatPopoutButton_Click);
            header.Children.Add(ChatPopoutButton);
            ChatOverlayOptionsPopup = new Popup
            {
                PlacementTarget = ChatOverlayButton,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                Child = BuildChatOverlayOptionsLayout()
            };
            // The Popup is placed in the header only to give it a parent; it takes no room in the
            // row and appears at its PlacementTarget when opened.
            header.Children.Add(ChatOverlayOptionsPopup);
            DockPanel.SetDock(header, Dock.Top);
            chatPanel.Children.Add(header);

            var inputPanel = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            ChannelPointsIconEllipse = new Ellipse { Width = 14, Height = 14, Fill = Brushes.MediumPurple };
            // This button's content is an ellipse rather than text, which is why
            // CreateLayoutButton takes an object.
            ChannelPointsButton = CreateLayoutButton(ChannelPointsIconEllipse, ChannelPointsButton_Click);
            // Docking order matters. The points button goes left and Send goes right before the
            // text box is added, so the text box, as last child, fills the width between them.
            DockPanel.SetDock(ChannelPointsButton, Dock.Left);
            inputPanel.Children.Add(ChannelPointsButton);
            ChatSendButton = CreateLayoutButton("Send", ChatSendButton_Click);
            DockPanel.SetDock(ChatSendButton, Dock.Right);
            inputPanel.Children.Add(ChatSendButton);
            ChatInputTextBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(2) };
            ChatInputTextBox.KeyDown += ChatInputTextBox_KeyDown;
            inputPanel.Children.Add(ChatInputTextBox);
            // The input row is docked to the bottom before the chat area is added, so the chat
            // area fills the space between header and input.
            DockPanel.SetDock(inputPanel, Dock.Bottom);
            chatPanel.Children.Add(inputPanel);

            // The three children share one cell, and later children draw on top. The popped-out
            // notice sits under the list, so it is seen only while the list is hidden, and the
            // twinkle canvas lies over both.
            var chatArea = new Grid();
            ChatPoppedOutText = new TextBlock
            {
                Text = "Chat is popped out.",
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            chatArea.Children.Add(ChatPoppedOutText);
            ChatListBox = new ListBox();
            chatArea.Children.Add(ChatListBox);
            // IsHitTestVisible false lets mouse input pass through the canvas to the chat list
            // underneath.
            LiveChatTwinkleCanvas = new Canvas { IsHitTestVisible = false };
            chatArea.Children.Add(LiveChatTwinkleCanvas);
            chatPanel.Children.Add(chatArea);

            LiveChatBorder = new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = chatPanel
            };
            return LiveChatBorder;
        }

        /// <summary>
        /// Both check boxes raise ChatOverlaySettingsControl_Changed on Checked and on Unchecked,
        /// and every slider raises ChatOverlaySlider_ValueChanged. Each handler therefore sees
        /// every change, whichever control made it.
        /// </summary>
        private FrameworkElement BuildChatOverlayOptionsLayout()
        {
            var panel = new StackPanel { Margin = new Thickness(8), Width = 240 };

            panel.Children.Add(CreateLayoutButton("Open / Focus Overlay", OpenOrFocusChatOverlayButton_Click));
            panel.Children.Add(CreateLayoutButton("Close Overlay", CloseChatOverlayButton_Click));
            panel.Children.Add(CreateLayoutButton("Reset Layout", ResetChatOverlayLayoutButton_Click));

            ChatOverlayTopmostCheckBox = new CheckBox { Content = "Always on top", Margin = new Thickness(2, 6, 2, 2) };
            ChatOverlayTopmostCheckBox.Checked += ChatOverlaySettingsControl_Changed;
            ChatOverlayTopmostCheckBox.Unchecked += ChatOverlaySettingsControl_Changed;
            panel.Children.Add(ChatOverlayTopmostCheckBox);

            ChatOverlayClickThroughCheckBox = new CheckBox { Content = "Click-through", Margin = new Thickness(2) };
            ChatOverlayClickThroughCheckBox.Checked += ChatOverlaySettingsControl_Changed;
            ChatOverlayClickThroughCheckBox.Unchecked += ChatOverlaySettingsControl_Changed;
            panel.Children.Add(ChatOverlayClickThroughCheckBox);

            // Ranges: width 200–1200 and height 150–1200 in device-independent pixels, font size
            // 10–32, and backdrop opacity as a fraction from 0 to 1.
            ChatOverlayWidthSlider = CreateOverlaySlider(panel, "Width", 200, 1200);
            ChatOverlayHeightSlider = CreateOverlaySlider(panel, "Height", 150, 1200);
            ChatOverlayFontSizeSlider = CreateOverlaySlider(panel, "Font size", 10, 32);
            ChatOverlayBackdropOpacitySlider = CreateOverlaySlider(panel, "Backdrop opacity", 0, 1);

            return new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = panel
            };
        }

        /// <summary>
        /// Adds a caption, then the slider, so each label sits directly above its slider. The
        /// ValueChanged handler is attached after Minimum and Maximum are set, so setting the range
        /// at construction does not reach it.
        /// </summary>
        private Slider CreateOverlaySlider(Panel panel, string label, double minimum, double maximum)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(2, 6, 2, 0) });
            var slider = new Slider { Minimum = minimum, Maximum = maximum, Margin = new Thickness(2) };
            slider.ValueChanged += ChatOverlaySlider_ValueChanged;
            panel.Children.Add(slider);
            return slider;
        }

        /// <summary>
        /// Each participant becomes a padded Border holding the DisplayName text.
        /// </summary>
        private DataTemplate CreateParticipantItemTemplate()
        {
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding("DisplayName"));

            var card = new FrameworkElementFactory(typeof(Border));
            card.SetValue(Border.PaddingProperty, new Thickness(6, 3, 6, 3));
            // The transparent background makes the whole padded card receive MouseLeftButtonUp,
            // not just the text glyphs.
            card.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            card.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(ParticipantCard_MouseLeftButtonUp));
            // The context menu is added on Loaded, as with QuickBoard entries: one menu per card,
            // with a guard against repeated Loaded events.
            card.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(AttachParticipantCardMenu));
            card.AppendChild(name);

            return new DataTemplate { VisualTree = card };
        }

        /// <summary>
        /// Each timeout item's Tag is the duration in seconds as text, matching its header: 60 for
        /// one minute, 600 for ten, 3600 for an hour and 86400 for a day. Ban and Unban need no
        /// duration and carry null.
        /// </summary>
        private void AttachParticipantCardMenu(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement card || card.ContextMenu != null)
                return;

            var menu = new ContextMenu();
            menu.Items.Add(CreateLayoutMenuItem("Timeout 1 minute", "60", ParticipantTimeoutMenuItem_Click));
            menu.Items.Add(CreateLayoutMenuItem("Timeout 10 minutes", "600", ParticipantTimeoutMenuItem_Click));
            menu.Items.Add(CreateLayoutMenuItem("Timeout 1 hour", "3600", ParticipantTimeoutMenuItem_Click));
            menu.Items.Add(CreateLayoutMenuItem("Timeout 24 hours", "86400", ParticipantTimeoutMenuItem_Click));
            menu.Items.Add(CreateLayoutMenuItem("Ban", null, ParticipantBanMenuItem_Click));
            menu.Items.Add(CreateLayoutMenuItem("Unban", null, ParticipantUnbanMenuItem_Click));
            card.ContextMenu = menu;
        }

        /// <summary>
        /// content is typed object, so a button can show a string or an element such as the channel
        /// points ellipse. The handler is attached to Click before the button is returned.
        /// </summary>
        private static Button CreateLayoutButton(object content, RoutedEventHandler click)
        {
            var button = new Button { Content = content, Margin = new Thickness(2) };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// tag passes an optional argument to a shared click handler, as with the timeout
        /// durations, and is null when the handler needs none.
        /// </summary>
        private static MenuItem CreateLayoutMenuItem(string header, object? tag, RoutedEventHandler click)
        {
            var item = new MenuItem { Header = header, Tag = tag };
            item.Click += click;
            return item;
        }

        /// <summary>
        /// Null when there is no authentication result.
        /// </summary>
        private string? GetPluginAccessToken()
        {
            return _authResult?.AccessToken;
        }

        private string? GetPluginChannelId()
        {
            return _channelId;
        }

        /// <summary>
        /// Exposes _commands through a read-only list interface, so callers cannot add or remove
        /// items through this return type.
        /// </summary>
        private IReadOnlyList<CustomCommand> GetPluginCommands()
        {
            return _commands;
        }

        /// <summary>
        /// Falls back to "default" when no profile is active, so callers always get a non-null id.
        /// </summary>
        private string GetPluginProfileId()
        {
            return _activeProfile?.Id ?? "default";
        }

        /// <summary>
        /// Null when no chat client exists.
        /// </summary>
        private TwitchIrcClient? GetPluginChatClient()
        {
            return _chatClient;
        }

        private ObsSettings GetPluginObsSettings()
        {
            return _obsSettings;
        }

        /// <summary>
        /// Cancellation is checked once, before anything happens, so a cancelled request injects no
        /// chat line. The chat text clamps the viewer count at zero, so -5 reads "0 viewers", while
        /// HandleRaidAsync is given raid.ViewerCount as passed.
        /// </summary>
        private async Task InjectPluginRaidAsync(TwitchBotApp.PluginSdk.SimulatedRaid raid, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            InjectChatMessage(new TwitchChatMessage
            {
                DisplayName = "System",
                Message = $"[DEV] Raid: {raid.RaiderDisplayName} ({raid.RaiderLogin}) with {Math.Max(0, raid.ViewerCount)} viewers",
                NameColor = SystemNameColor
            });

            // ConfigureAwait(false) lets the continuation resume off the UI thread; nothing runs
            // after the await here.
            await HandleRaidAsync(raid.RaiderLogin, raid.RaiderDisplayName, raid.ViewerCount).ConfigureAwait(false);
        }

        /// <summary>
        /// A blank or null message leaves the suffix empty; otherwise it follows a dash, so 100
        /// bits with "gg" gives "[DEV] Cheered 100 bits — gg". The bit count is clamped at zero in
        /// the chat line, the alert subtitle and the plugin event. The login is derived from the
        /// display name with NormalizeParticipantName, since the simulation supplies no separate
        /// login.
        /// </summary>
        private async Task InjectPluginBitsAsync(SimulatedBits bits, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var suffix = string.IsNullOrWhiteSpace(bits.Message) ? string.Empty : " — " + bits.Message;
            InjectChatMessage(new TwitchChatMessage
            {
                DisplayName = bits.UserDisplayName,
                Message = $"[DEV] Cheered {Math.Max(0, bits.Bits)} bits{suffix}",
                NameColor = "#F2F2F2"
            });

            QueueStreamAlert(new StreamAlertRequest
            {
                EventType = TwitchAlertEventType.Cheer,
                DisplayName = bits.UserDisplayName,
                Login = NormalizeParticipantName(bits.UserDisplayName),
                Title = "New Cheer",
                Subtitle = $"{Math.Max(0, bits.Bits)} bits"
            });

            _pluginTwitchEventFeed.PublishCheer(new PluginCheerEventArgs
            {
                UserLogin = NormalizeParticipantName(bits.UserDisplayName),
                UserDisplayName = bits.UserDisplayName,
                Bits = Math.Max(0, bits.Bits),
                Message = bits.Message ?? string.Empty
            });

            // The method awaits nothing of its own; awaiting a completed task keeps the async Task
            // signature shared with the other inject methods.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Inputs are normalized first: tier is clamped to 1–3, and months and gift count to at
        /// least 1. Tier 5 becomes T3, and zero months reads "1 month(s)". A gift of 5 at tier 2
        /// for 3 months gives "[DEV] Subscribed: T2, 3 month(s) (gift x5)".
        /// </summary>
        private async Task InjectPluginSubAsync(SimulatedSub sub, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var tier = Math.Clamp(sub.Tier, 1, 3);
            var months = Math.Max(1, sub.Months);
            var giftSuffix = sub.IsGift ? $" (gift x{Math.Max(1, sub.GiftCount)})" : string.Empty;
            var extraMessage = string.IsNullOrWhiteSpace(sub.Message) ? string.Empty : " — " + sub.Message;

            InjectChatMessage(new TwitchChatMessage
            {
                DisplayName = sub.UserDisplayName,
                Message = $"[DEV] Subscribed: T{tier}, {months} month(s){giftSuffix}{extraMessage}",
                NameColor = "#F2F2F2",
                IsSubscriber = true,
                SubscriberTier = tier
            });

            // IsGift picks the alert type, title and subtitle together. A gift alert reads "<name>
            // gifted N sub(s)", and a normal one "<name> subscribed".
            QueueStreamAlert(new StreamAlertRequest
            {
                EventType = sub.IsGift ? TwitchAlertEventType.GiftSub : TwitchAlertEventType.Subscribe,
                DisplayName = sub.UserDisplayName,
                Login = NormalizeParticipantName(sub.UserDisplayName),
                Title = sub.IsGift ? "Gift Sub" : "New Subscriber",
                Subtitle = sub.IsGift
                    ? $"{sub.UserDisplayName} gifted {Math.Max(1, sub.GiftCount)} sub(s)"
                    : sub.UserDisplayName + " subscribed"
            });

            // Each call publishes exactly one plugin event. The gift event carries the clamped
            // gift count as Total; the plain event carries only the tier. Months and message are
            // in neither.
            if (sub.IsGift)
            {
                _pluginTwitchEventFeed.PublishGiftSubscription(new PluginSubscriptionGiftEventArgs
                {
                    UserLogin = NormalizeParticipantName(sub.UserDisplayName),
                    UserDisplayName = sub.UserDisplayName,
                    Tier = tier,
                    Total = Math.Max(1, sub.GiftCount)
                });
            }
            else
            {
                _pluginTwitchEventFeed.PublishSubscription(new PluginSubscriptionEventArgs
                {
                    UserLogin = NormalizeParticipantName(sub.UserDisplayName),
                    UserDisplayName = sub.UserDisplayName,
                    Tier = tier
                });
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// In the chat text, level is at least 1 and points and goal at least 0, so level 0 with 50
        /// of 100 points shows "level 1, 50/100 points".
        /// </summary>
        private async Task InjectPluginHypeTrainAsync(SimulatedHypeTrain hypeTrain, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var level = Math.Max(1, hypeTrain.Level);
            var points = Math.Max(0, hypeTrain.TotalPoints);
            var goal = Math.Max(0, hypeTrain.Goal);

            InjectChatMessage(new TwitchChatMessage
            {
                DisplayName = "System",
                Message = $"[DEV] Hype Train: level {level}, {points}/{goal} points",
                NameColor = SystemNameColor
            });

            // Dispatcher.Invoke runs StartHypeTrainTwinkle on the window's thread even when the
            // caller is on another thread, and waits until it has run.
            Dispatcher.Invoke(() =>
            {
                StartHypeTrainTwinkle(TimeSpan.FromMinutes(5));
            });

            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns the same object as GetPluginObsSettings.
        /// </summary>
        private ObsSettings GetCurrentObsSettings()
        {
            return _obsSettings;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Toggles between maximized and normal; a minimized window goes to maximized.
        /// </summary>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// A double click toggles maximize through SystemCommands and returns, so no drag starts. A
        /// single press starts DragMove, which throws if the left button is no longer down when it
        /// runs; that exception is swallowed, so a quick click does nothing.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                if (WindowState == WindowState.Maximized)
                {
                    SystemCommands.RestoreWindow(this);
                }
                else
                {
                    SystemCommands.MaximizeWindow(this);
                }
                return;
            }

            try
            {
                DragMove();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds every registration from scratch. All current ids are released, then each number
        /// in the union of QuickBoard and plugin keys is registered once per key variant. Without a
        /// window handle, it does nothing. For number 2, ids HotkeyIdBase and HotkeyIdBase+1 go to
        /// NumPad2 and Down, and both map back to 2. A failed RegisterHotKey, for example when
        /// another program holds the key, is skipped, so the other variant may still work.
        /// </summary>
        private void UpdateHotkeyRegistrations()
        {
            if (_hwndSource == null)
                return;

            UnregisterHotkeys();

            // Combine bot-owned QuickBoard hotkeys and plugin-owned generic hotkeys.
            var allNumbers = _hotkeyBindings.Keys.Concat(_pluginHotkeyActions.Keys).Distinct().ToList();
            foreach (var number in allNumbers)
            {
                foreach (var key in GetHotkeyVariantKeys(number))
                {
                    int virtualKey = KeyInterop.VirtualKeyFromKey(key);
                    int id = _nextHotkeyId++;

                    // A modifier value of 0u registers the bare key with no Ctrl, Alt or Shift,
                    // and a registered hotkey fires even while another window has focus.
                    if (RegisterHotKey(_hwndSource.Handle, id, 0u, (uint)virtualKey))
                    {
                        _registeredHotkeyIds.Add(id);
                        _hotkeyIdToNumber[id] = number;
                    }
                }
            }
        }

        /// <summary>
        /// Releases every id in _registeredHotkeyIds, then clears both maps and resets the id
        /// counter to HotkeyIdBase, so ids are reused on the next rebuild. The maps are cleared
        /// even when there is no window handle.
        /// </summary>
        private void UnregisterHotkeys()
        {
            if (_registeredHotkeyIds.Count > 0 && _hwndSource != null)
            {
                foreach (var id in _registeredHotkeyIds)
                {
                    UnregisterHotKey(_hwndSource.Handle, id);
                }
            }

            _registeredHotkeyIds.Clear();
            _hotkeyIdToNumber.Clear();
            _nextHotkeyId = HotkeyIdBase;
        }

        /// <summary>
        /// WM_HOTKEY carries the registered id in wParam; ids missing from _hotkeyIdToNumber are
        /// ignored. When a plugin callback and a QuickBoard entry share a number, only the plugin
        /// callback runs. The callback runs synchronously here, while the QuickBoard task is
        /// discarded, so its completion and errors are not observed. The return value is zero in
        /// every case.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            const int WM_HOTKEY = 0x0312;

            if (msg == WM_HOTKEY)
            {
                int id = wParam.ToInt32();
                if (_hotkeyIdToNumber.TryGetValue(id, out int number))
                {
                    // Plugin-owned callbacks first.
                    if (_pluginHotkeyActions.TryGetValue(number, out var pluginAction))
                    {
                        pluginAction();
                        handled = true;
                    }
                    // Fallback to bot-owned QuickBoard.
                    else if (_hotkeyBindings.TryGetValue(number, out var entry))
                    {
                        _ = ExecuteQuickBoardEntryAsync(entry);
                        handled = true;
                    }
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Registers a global hotkey (0–9) with the given callback.
        /// Locked to "one hotkey per number" — if 2 is already used, returns false.
        /// </summary>
        private (bool Ok, string Error) TryRegisterPluginHotkey(int number, Action callback)
        {
            // Checks run in order: a number outside 0–9, a number held by a QuickBoard binding,
            // then one held by another plugin. Only when all pass is the callback stored and the
            // registrations rebuilt. Without a window handle, the callback is still stored, but
            // nothing is registered until UpdateHotkeyRegistrations next runs with one.
            if (number < 0 || number > 9)
                return (false, "Hotkey must be a number from 0 to 9.");

            if (_hotkeyBindings.ContainsKey(number))
                return (false, $"Hotkey {number} is already assigned to a QuickBoard entry.");

            if (_pluginHotkeyActions.ContainsKey(number))
                return (false, $"Hotkey {number} is already assigned to another plugin.");

            _pluginHotkeyActions[number] = callback;
            UpdateHotkeyRegistrations();
            return (true, null);
        }

        private void UnregisterPluginHotkey(int number)
        {
            // Registrations are rebuilt only when the number was actually held by a plugin;
            // removing an unknown number does nothing.
            if (_pluginHotkeyActions.Remove(number))
            {
                UpdateHotkeyRegistrations();
            }
        }

        /// <summary>
        /// Yields the keys for a number from HotkeyKeyVariants, so 3 gives NumPad3 then PageDown.
        /// Numbers outside the table yield nothing, so they are never registered.
        /// </summary>
        private static IEnumerable<Key> GetHotkeyVariantKeys(int number)
        {
            if (number < 0 || number >= HotkeyKeyVariants.Length)
                yield break;

            foreach (var key in HotkeyKeyVariants[number])
            {
                yield return key;
            }
        }

        /// <summary>
        /// This is the reverse of HotkeyKeyVariants. NumPad0–NumPad9 are consecutive in the Key
        /// enum, so subtracting NumPad0 gives the digit: NumPad7 gives 7. The switch maps the
        /// NumLock-off navigation keys, and any other key gives -1 and false.
        /// </summary>
        private static bool TryGetHotkeyNumber(Key key, out int number)
        {
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                number = key - Key.NumPad0;
                return true;
            }

            switch (key)
            {
                case Key.Insert:
                    number = 0;
                    return true;
                case Key.End:
                    number = 1;
                    return true;
                case Key.Down:
                    number = 2;
                    return true;
                case Key.PageDown:
                    number = 3;
                    return true;
                case Key.Left:
                    number = 4;
                    return true;
                case Key.Clear:
                    number = 5;
                    return true;
                case Key.Right:
                    number = 6;
                    return true;
                case Key.Home:
                    number = 7;
                    return true;
                case Key.Up:
                    number = 8;
                    return true;
                case Key.PageUp:
                    number = 9;
                    return true;
            }

            number = -1;
            return false;
        }
    }
}
