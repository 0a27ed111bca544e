/*
 * Part of the main window that handles a few settings and Twitch events and declares small private
 * record types. Changes to pick-a-card overlay properties are filtered by name, and only the
 * properties that are persisted trigger a save. Channel-point redemptions go straight to the event
 * bus, and theme changes refresh the channel-points tool tip on the UI thread. The records bundle
 * reward toggles, shoutout results, chat echoes, first-time-chatter actions and queued stream
 * alerts.
 */
#nullable enable
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using TwitchBotApp.Models;
using TwitchBotApp.Services;
using PickACardOverlayViewModel = TwitchBotApp.Models.PickACardGameState;
using MC = System.Windows.Controls.ColumnDefinition;
using Path = System.Windows.Shapes.Path;
using Size = System.Windows.Size;


namespace TwitchBotApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// Saves only when one of the eight listed properties changes, using ordinal name matching. A
    /// null or empty PropertyName, which by convention means every property changed, matches none
    /// of them, so it returns without saving.
    /// </summary>
    private void OnPickACardSettingChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (!string.Equals(args.PropertyName, nameof(PickACardOverlayViewModel.CardColor), StringComparison.Ordinal)
             && !string.Equals(args.PropertyName, nameof(PickACardOverlayViewModel.CardCount), StringComparison.Ordinal)
             && !string.Equals(args.PropertyName, nameof(PickACardOverlayViewModel.CustomCardImagePath), StringComparison.Ordinal)
             && !string.Equals(args.PropertyName, nameof(PickACardOverlayViewModel.Width), StringComparison.Ordinal)
             && !string.Equals(args.PropertyName, nameof(PickACardOverlayViewModel.Height), StringComparison.Ordinal)
             && !string.Equals(args.PropertyName, nameof(PickACardOverlayViewModel.UseSavedPlacement), StringComparison.Ordinal)
             && !string.Equals(args.PropertyName, nameof(PickACardOverlayViewModel.SavedPlacement), StringComparison.Ordinal)
             && !string.Equals(args.PropertyName, nameof(PickACardOverlayViewModel.SavedSceneItemIndex), StringComparison.Ordinal))
        {
            return;
        }

        SavePickACardSettings();
    }
    /// <summary>
    /// Forwards the event on whatever thread raised it, with no dispatcher hop.
    /// </summary>
    private void OnTwitchRedemptionReceived(object? sender, ChannelRewardRedeemedEventArgs e)
        => _twitchEventBus.PublishChannelPointsRedemption(e);
    /// <summary>
    /// Dispatcher.Invoke blocks the raising thread until the tool tip update has run on the UI
    /// thread, because WPF elements may only be touched there. The new theme value itself is
    /// ignored.
    /// </summary>
    private void OnTwitchThemeChanged(object? sender, AppTheme _)
        => Dispatcher.Invoke(UpdateChannelPointsToolTip);
    private sealed record RewardToggleRequest(TwitchCustomReward Reward, bool Enable);
    /// <summary>
    /// Each factory sets only the fields its kind uses: Success carries none, Cooldown carries a
    /// delay and an optional message, and Failure carries a message.
    /// </summary>
    private sealed record ShoutoutNoticeOutcome(
        ShoutoutNoticeOutcomeKind Kind,
        TimeSpan? Delay = null,
        string? Message = null)
    {
        public static ShoutoutNoticeOutcome Success() => new(ShoutoutNoticeOutcomeKind.Success);
        public static ShoutoutNoticeOutcome Cooldown(TimeSpan delay, string? message = null) => new(ShoutoutNoticeOutcomeKind.Cooldown, Delay: delay, Message: message);
        public static ShoutoutNoticeOutcome Failure(string message) => new(ShoutoutNoticeOutcomeKind.Failure, Message: message);
    }
    private sealed record OutgoingChatEcho(string Login, string Message, DateTimeOffset Timestamp);
    private sealed record FirstTimeChatActionSet(
        string TargetUserName,
        bool SendMessage,
        string MessageTemplate,
        bool PlaySound,
        string SoundId);

    /// <summary>
    /// The string properties default to empty rather than null, so an alert built with only an
    /// event type still has non-null text.
    /// </summary>
    private sealed record StreamAlertRequest
    {
        public TwitchAlertEventType EventType { get; init; }
        public string DisplayName { get; init; } = string.Empty;
        public string Login { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Subtitle { get; init; } = string.Empty;
    }

    /// <summary>
    /// Completion is nullable, so an alert can be queued without anyone awaiting its result.
    /// </summary>
    private sealed record QueuedStreamAlert(
        long Sequence,
        StreamAlertRequest Request,
        bool IgnoreEnabled,
        TaskCompletionSource<bool>? Completion);

    private sealed partial record StreamAlertVisualSession(string SceneName, string SourceName, TimeSpan Duration);
}
