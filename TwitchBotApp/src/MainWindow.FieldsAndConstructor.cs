/*
 * Holds the main window's shared state and builds its service graph: Twitch settings, storage and
 * API services, lookup tables, locks, timers and the overlay file paths that the other parts of
 * MainWindow read and write. The constructor wires the plugin host services with closures that
 * read live fields, so plugins always see the current token, channel, chat client and commands. It
 * then loads overlay and pick-a-card settings, binds the UI lists, starts timers and subscribes to
 * EventSub and event-bus events. Twitch settings are validated last inside a try, where failure
 * disables connecting. The Closed handler stops timers and disposes connections in a fixed order.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Diagnostics;
using TwitchBotApp.Models;
using TwitchBotApp.Services;
using TwitchBotApp.PluginSdk;
using ObsSceneItemTransform = TwitchBotApp.Models.ObsSceneItemTransform;

namespace TwitchBotApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// Matches inline emote tokens of the form [emote:&lt;digits or text&gt;:&lt;name&gt;] and
    /// captures only the trailing name; for "[emote:25:Kappa]" the name group is "Kappa". The
    /// middle segment may not contain a colon, a closing bracket or a line break, and the name may
    /// not contain a closing bracket or a line break.
    /// </summary>
    private static readonly Regex CustomEmotePattern = new(@"\[emote:(?:\d+|[^:\]\r\n]+):(?<name>[^\]\r\n]+)\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Application-wide OAuth settings used for both the broadcaster and the bot sign-in; the scope
    /// list is what the OAuth services are built with, and the ClientId also feeds the app token
    /// provider and the predictions service. Validate() is called on this object in the
    /// constructor.
    /// </summary>
    private readonly TwitchSettings _settings = new()
    {
        ClientId = "YOUR_TWITCH_CLIENT_ID",
        RedirectUri = "http://localhost:5172/",
        Scopes =
        [
            "chat:read",
            "chat:edit",
            "moderator:manage:shoutouts",
            "moderator:read:followers",
            "channel:moderate",
            "channel:manage:moderators",
            "moderator:manage:banned_users",
            "moderator:manage:chat_messages",
            "channel:manage:vips",
            "bits:read",
            "channel:read:redemptions",
            "channel:manage:redemptions",
            "channel:read:hype_train",
            "channel:read:subscriptions",
            "channel:manage:predictions"
        ]
    };

    /// <summary>
    /// Bound as ItemsSource of ChatListBox in the constructor, so adding or removing items updates
    /// the chat view directly.
    /// </summary>
    private readonly ObservableCollection<TwitchChatMessage> _chatMessages = [];
    /// <summary>
    /// Bound to ChatParticipantsListBox when that control exists; _participantLookup indexes the
    /// same entries by name.
    /// </summary>
    private readonly ObservableCollection<ChatParticipantEntry> _chatParticipants = [];
    /// <summary>
    /// One HttpClient instance is shared by the app token provider, clips, subscriptions,
    /// predictions, update, license and moderation services.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    private readonly CommandStorageService _commandStorageService = new();
    private readonly CommandTemplateRenderer _templateRenderer = new();
    private readonly ObservableCollection<QuickBoardEntry> _quickBoardEntries = [];
    /// <summary>
    /// Maps a registered hotkey id to the quick-board entry it triggers.
    /// </summary>
    private readonly Dictionary<int, QuickBoardEntry> _hotkeyBindings = [];
    private readonly AuthStateStorageService _authStateStorage = new();
    /// <summary>
    /// The bot account keeps its auth state in its own data file, so bot tokens are stored apart
    /// from the broadcaster's.
    /// </summary>
    private readonly AuthStateStorageService _botAuthStateStorage = new(AppStoragePaths.GetDataFile("bot-authstate.json"));
    private readonly ChatOverlaySettingsStorage _chatOverlaySettingsStorage = new();
    private readonly ObsSettingsStorage _obsSettingsStorage = new();
    private readonly ObsConnectionService _obsConnectionService = new();
    private readonly ObsActionStorage _obsActionStorage = new();
    private readonly BrowserSourceStorage _browserSourceStorage = new();
    private readonly TwitchEventBus _twitchEventBus = new();
    private readonly TwitchEventSubClient _eventSubClient = new();
    private readonly ChannelRewardActionStorage _rewardActionStorage = new();
    private readonly TwitchRewardService _rewardService = new();
    private readonly SoundStorageService _soundStorageService = new();
    private readonly SoundPlaybackService _soundPlaybackService = new();
    private readonly VideoStorageService _videoStorageService = new();
    private readonly VideoSettingsStorage _videoSettingsStorage = new();
    private readonly TwitchFeaturesStorage _twitchFeaturesStorage = new();
    private readonly WordListStorage _wordListStorage = new();
    private readonly CounterStorage _counterStorage = new();
    private readonly RoleStorage _roleStorage = new();
    private readonly LinkModerationStorage _linkModerationStorage = new();
    private readonly BannedWordsStorage _bannedWordsStorage = new();
    /// <summary>
    /// Loaded eagerly from a static factory and later handed to the analytics aggregator service in
    /// the constructor.
    /// </summary>
    private AnalyticsAggregatorSettings _analyticsAggregatorSettings = AnalyticsAggregatorSettings.Load();
    /// <summary>
    /// The readonly services below have no initializer here because they depend on _httpClient or
    /// _settings and are built in the constructor.
    /// </summary>
    private readonly TwitchAppAccessTokenProvider _twitchAppTokenProvider;
    private readonly TwitchClipsService _twitchClipsService;
    private readonly TwitchSubscriptionsService _twitchSubscriptionsService;
    private readonly ProfileStorageService _profileStorage = new();
    private List<UserProfile> _profiles = [];
    private UserProfile _activeProfile = new() { Id = "default", Name = "Default" };
    private readonly TwitchStreamService _twitchStreamService = new();
    private readonly TwitchTrackerService _twitchTrackerService = new();
    private readonly PickACardSettingsStorage _pickACardSettingsStorage;
    private readonly PlusProgramSnapshotStorage _plusProgramSnapshotStorage = new();
    private readonly PlusProgramAutoRunScheduler _plusProgramAutoRunScheduler = new();
    private readonly PluginManager _pluginManager;
    private readonly Dictionary<int, Action> _pluginHotkeyActions = [];
    private readonly PluginTwitchEventFeedService _pluginTwitchEventFeed = new();
    private readonly PluginTwitchPredictionsService _pluginPredictions;
    private List<CustomCommand> _commands = [];
    private ObsSettings _obsSettings = new();
    private List<ObsAction> _obsActions = [];
    private List<BrowserSourceAsset> _browserSources = [];
    private List<ChannelRewardAction> _rewardActions = [];
    private List<SoundAsset> _sounds = [];
    private List<VideoAsset> _videos = [];
    private List<WordListDefinition> _wordLists = [];
    /// <summary>
    /// Word lists indexed by name with case-insensitive keys, so a lookup for "Fruits" and "fruits"
    /// finds the same list.
    /// </summary>
    private Dictionary<string, IReadOnlyList<string>> _wordListLookup = new(StringComparer.OrdinalIgnoreCase);
    private List<CounterDefinition> _counters = [];
    /// <summary>
    /// Counter values keyed case-insensitively by counter name; _counterSync is the lock object
    /// declared for counter updates.
    /// </summary>
    private Dictionary<string, int> _counterLookup = new(StringComparer.OrdinalIgnoreCase);
    private List<RoleDefinition> _roles = [];
    /// <summary>
    /// Role name to its member set, with the outer keys compared case-insensitively.
    /// </summary>
    private Dictionary<string, HashSet<string>> _roleMemberLookup = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _roleNameLookup = new(StringComparer.OrdinalIgnoreCase);
    private TwitchOAuthService? _authService;
    private TwitchOAuthService? _botAuthService;
    private TwitchAuthResult? _authResult;
    private TwitchAuthResult? _botAuthResult;
    private TwitchIrcClient? _chatClient;
    /// <summary>
    /// Cancellation sources for the chat reconnect loop and the token refresh timer; null when
    /// nothing is running.
    /// </summary>
    private CancellationTokenSource? _chatReconnectCancellationTokenSource;
    private CancellationTokenSource? _tokenRefreshCancellationTokenSource;
    /// <summary>
    /// Cleared when settings validation fails in the constructor, so connecting stays disabled for
    /// the session.
    /// </summary>
    private bool _twitchConnectEnabled = true;
    private readonly List<int> _registeredHotkeyIds = [];
    /// <summary>
    /// Starts at HotkeyIdBase in the constructor; ids handed out from here are recorded in
    /// _registeredHotkeyIds.
    /// </summary>
    private int _nextHotkeyId;
    /// <summary>
    /// Windows message number sent to a window when one of its registered global hotkeys is
    /// pressed.
    /// </summary>
    private const uint WM_HOTKEY = 0x0312;
    /// <summary>
    /// The window's Win32 source; on close, WndProc is removed from it only if it was set.
    /// </summary>
    private HwndSource? _hwndSource;
    /// <summary>
    /// Maps a hotkey id back to the quick-board number it was registered for.
    /// </summary>
    private readonly Dictionary<int, int> _hotkeyIdToNumber = [];
    private string? _channelId;
    /// <summary>
    /// The three timers are readonly and created only in the constructor, which is why they have no
    /// initializer here.
    /// </summary>
    private readonly DispatcherTimer _participantTimer;
    private readonly DispatcherTimer _chattersRefreshTimer;
    private readonly DispatcherTimer _timedCommandsTimer;
    private readonly Dictionary<string, ChatParticipantEntry> _participantLookup = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Role flags remembered per chatter name, compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, (bool Broadcaster, bool Moderator, bool Vip)> _chatterRoleHints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Link permits and recent raiders are each stored with a timestamp per user name.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _linkPermits = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _recentRaiders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _userColors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _rewardTitleLookup = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _rewardCostLookup = new(StringComparer.OrdinalIgnoreCase);
    private readonly Random _twinkleRandom = new();
    private ChatOverlaySettings _chatOverlaySettings = new();
    /// <summary>
    /// Lock object guarding _outgoingEchoes, the list of chat messages this window has sent.
    /// </summary>
    private readonly object _outgoingEchoGate = new();
    private readonly List<OutgoingChatEcho> _outgoingEchoes = [];
    private readonly string _redeemLogPath;
    private LinkModerationSettings _linkModerationSettings = new();
    private BannedWordsSettings _bannedWordsSettings = new();
    private TwitchFeaturesSettings _twitchFeaturesSettings = new();
    private ShoutoutQueueState _shoutoutQueueState = new();
    private TwitchModerationService? _moderationService;
    private AnalyticsAggregatorService? _analyticsAggregatorService;
    private Process? _analyticsAggregatorProcess;
    private string? _modSecurityToken;
    private UpdateService? _updateService;
    private LicenseService? _licenseService;
    private bool _showingLicenseActivation;
    private Window? _licenseActivationWindow;
    private TextBox? _licenseKeyActivationTextBox;
    private TextBlock? _licenseMappingText;
    private TextBlock? _licenseMappingWarningText;
    private TextBlock? _licenseActivationHelperText;
    private TextBlock? _pluginHostStatusText;
    private readonly HashSet<string> _firstTimeChatUsers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tracks in-progress first-time walk-on tasks per user; a concurrent dictionary because tasks
    /// may add or remove entries off the UI thread.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task> _activeFirstTimeWalkOnTasks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each SemaphoreSlim(1, 1) here acts as an async mutex, letting at most one holder into its
    /// section at a time.
    /// </summary>
    private readonly SemaphoreSlim _timedCommandsLock = new(1, 1);
    /// <summary>
    /// Next due time and interval for each timed command, keyed by command id; the 30-second timer
    /// reads these.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _timedCommandNextRunUtcById = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _timedCommandIntervalMinutesById = new(StringComparer.OrdinalIgnoreCase);
    private readonly GiveawayState _giveawayState = new();
    private readonly PickACardGameState _pickACardState = new();
    private VideoSettings _videoSettings = new();
    private readonly Random _random = new();
    /// <summary>
    /// Last clip played in a smart shoutout for each login, keyed case-insensitively.
    /// </summary>
    private readonly Dictionary<string, string> _lastSmartShoutoutClipByLogin = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These per-key flags record whether an OBS scene item was locked before placement changed it,
    /// for smart shoutout, pick-a-card and video sources.
    /// </summary>
    private readonly Dictionary<string, bool> _smartShoutoutPlacementWasLocked = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _pickACardPlacementWasLocked = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _videoPlacementWasLocked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Generated overlay pages live in the app data folder under these fixed file names.
    /// </summary>
    private readonly string _giveawayWheelPath = AppStoragePaths.GetDataFile("giveaway-wheel.html");
    private readonly string _pickACardHtmlPath = AppStoragePaths.GetDataFile("pick-a-card.html");
    private readonly string _pickACardPlacementTestHtmlPath = AppStoragePaths.GetDataFile("pick-a-card-placement-test.html");
    private readonly SemaphoreSlim _smartShoutoutLock = new(1, 1);
    private readonly SemaphoreSlim _shoutoutQueueLock = new(1, 1);
    private readonly SemaphoreSlim _plusProgramRefreshLock = new(1, 1);
    private readonly SemaphoreSlim _videoPlaybackLock = new(1, 1);
    private readonly object _counterSync = new();
    /// <summary>
    /// Last known stream id; replaced from session storage in the constructor.
    /// </summary>
    private string _lastStreamId = string.Empty;
    private readonly SemaphoreSlim _soundPlaybackLock = new(1, 1);
    /// <summary>
    /// _streamAlertQueueSync guards the alert queue, while _streamAlertPlaybackLock lets only one
    /// alert play at a time.
    /// </summary>
    private readonly object _streamAlertQueueSync = new();
    private readonly Queue<QueuedStreamAlert> _streamAlertQueue = [];
    private readonly SemaphoreSlim _streamAlertPlaybackLock = new(1, 1);
    private readonly StreamSessionStorage _streamSessionStorage = new();
    private readonly string _streamAlertOverlayPath = AppStoragePaths.GetDataFile("stream-alert.html");
    private readonly string _streamAlertPlacementTestPath = AppStoragePaths.GetDataFile("stream-alert-placement-test.html");

    public MainWindow()
    {
        // Hotkey ids count up from this base for each new registration.
        _nextHotkeyId = HotkeyIdBase;
        // Redemption debug output goes to this file in the app log folder.
        _redeemLogPath = AppStoragePaths.GetLogFile("redeem-debug.log");
        // Builds the app access token provider; the client secret comes from environment
        // variables, with both names passed to the secret provider.
        _twitchAppTokenProvider = new TwitchAppAccessTokenProvider(
            _httpClient,
            _settings.ClientId,
            new EnvironmentTwitchClientSecretProvider(["DALBERIO_TWITCH_CLIENT_SECRET", "TWITCH_CLIENT_SECRET"]),
            TwitchDiagnosticsLog.Write);
        // Clips use the app token provider, while subscriptions get only the HTTP client and log
        // writer.
        _twitchClipsService = new TwitchClipsService(_httpClient, _twitchAppTokenProvider, TwitchDiagnosticsLog.Write);
        _twitchSubscriptionsService = new TwitchSubscriptionsService(_httpClient, TwitchDiagnosticsLog.Write);
        _pickACardSettingsStorage = new PickACardSettingsStorage(AppStoragePaths.GetDataFile("pick-a-card-settings.json"));
        // The token and channel id are passed as lambdas so predictions read the current values at
        // call time, not the null values present during construction.
        _pluginPredictions = new PluginTwitchPredictionsService(
            _httpClient,
            _settings.ClientId,
            () => _authResult?.AccessToken,
            () => _channelId);
        // Plugins read the live command list and apply changes through ApplyCommandUpdates.
        var pluginAdminCommands = new PluginCustomCommandAdminService(
            () => _commands,
            ApplyCommandUpdates);
        // Falls back to "default" when no profile id is available; LoadProfileScopedData is the
        // reload callback.
        var pluginProfileSync = new PluginProfileSyncService(
            () => _activeProfile?.Id ?? "default",
            LoadProfileScopedData);
        // Returns whatever chat client is current when the plugin calls, so reconnects that
        // replace _chatClient are picked up.
        var pluginChat = new PluginChatService(() => _chatClient);
        var pluginObsAudio = new PluginObsAudioService(_obsConnectionService, () => _obsSettings);
        // Developer event simulator with four handlers in order: raid, cheer, subscription and
        // hype train; each writes a "[DEV]" chat line and then drives the same alert, plugin or
        // effect paths as real events.
        var pluginTwitchSimulator = new PluginTwitchEventSimulatorService(
            async (raid, cancellationToken) =>
            {
                // Each handler checks for cancellation before touching chat or alerts.
                cancellationToken.ThrowIfCancellationRequested();
                // The raid line clamps a negative viewer count to 0 for display, but
                // HandleRaidAsync gets the raw count.
                InjectChatMessage(new TwitchChatMessage
                {
                    DisplayName = "System",
                    Message = $"[DEV] Raid: {raid.RaiderDisplayName} ({raid.RaiderLogin}) with {Math.Max(0, raid.ViewerCount)} viewers",
                    NameColor = SystemNameColor
                });
                // The raid is handled through the same HandleRaidAsync path as real raids.
                await HandleRaidAsync(raid.RaiderLogin, raid.RaiderDisplayName, raid.ViewerCount).ConfigureAwait(false);
            },
            async (bits, cancellationToken) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Negative bit amounts are shown and published as 0.
                var bitsAmount = Math.Max(0, bits.Bits);
                // A blank cheer message adds nothing; otherwise it is appended after a dash.
                var message = string.IsNullOrWhiteSpace(bits.Message) ? string.Empty : " — " + bits.Message;
                InjectChatMessage(new TwitchChatMessage
                {
                    DisplayName = bits.UserDisplayName,
                    Message = $"[DEV] Cheered {bitsAmount} bits{message}",
                    NameColor = "#F2F2F2"
                });
                // The login is derived from the display name through NormalizeParticipantName,
                // since the simulated cheer carries no separate login.
                QueueStreamAlert(new StreamAlertRequest
                {
                    EventType = TwitchAlertEventType.Cheer,
                    DisplayName = bits.UserDisplayName,
                    Login = NormalizeParticipantName(bits.UserDisplayName),
                    Title = "New Cheer",
                    Subtitle = $"{bitsAmount} bits"
                });
                // Plugins receive the clamped amount and an empty string in place of a null
                // message.
                _pluginTwitchEventFeed.PublishCheer(new PluginCheerEventArgs
                {
                    UserLogin = NormalizeParticipantName(bits.UserDisplayName),
                    UserDisplayName = bits.UserDisplayName,
                    Bits = bitsAmount,
                    Message = bits.Message ?? string.Empty
                });
                // The handler has no real awaits, so this keeps the async lambda shape required by
                // the simulator.
                await Task.CompletedTask;
            },
            async (sub, cancellationToken) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Tier is forced into 1..3; a tier of 0 becomes 1 and a tier of 5 becomes 3.
                // Months is at least 1.
                var tier = Math.Clamp(sub.Tier, 1, 3);
                var months = Math.Max(1, sub.Months);
                // Gift counts below 1 are shown as 1, so a gift with count 0 reads "(gift x1)".
                var giftText = sub.IsGift ? $" (gift x{Math.Max(1, sub.GiftCount)})" : string.Empty;
                var message = string.IsNullOrWhiteSpace(sub.Message) ? string.Empty : " — " + sub.Message;
                InjectChatMessage(new TwitchChatMessage
                {
                    DisplayName = sub.UserDisplayName,
                    Message = $"[DEV] Subscribed: T{tier}, {months} month(s){giftText}{message}",
                    NameColor = "#F2F2F2",
                    IsSubscriber = true,
                    SubscriberTier = tier
                });
                // Gift and regular subs choose different alert types, titles and subtitles from
                // the same input.
                QueueStreamAlert(new StreamAlertRequest
                {
                    EventType = sub.IsGift ? TwitchAlertEventType.GiftSub : TwitchAlertEventType.Subscribe,
                    DisplayName = sub.UserDisplayName,
                    Login = NormalizeParticipantName(sub.UserDisplayName),
                    Title = sub.IsGift ? "Gift Sub" : "New Subscriber",
                    Subtitle = sub.IsGift ? $"{sub.UserDisplayName} gifted {Math.Max(1, sub.GiftCount)} sub(s)" : sub.UserDisplayName + " subscribed"
                });
                // Gifts publish a gift event with the total; regular subs publish a plain
                // subscription event.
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
            },
            async (hypeTrain, cancellationToken) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Level is at least 1, and points and goal are at least 0.
                var level = Math.Max(1, hypeTrain.Level);
                var total = Math.Max(0, hypeTrain.TotalPoints);
                var goal = Math.Max(0, hypeTrain.Goal);
                InjectChatMessage(new TwitchChatMessage
                {
                    DisplayName = "System",
                    Message = $"[DEV] Hype Train: level {level}, {total}/{goal} points",
                    NameColor = SystemNameColor
                });
                // Runs the five-minute twinkle effect synchronously on the window's dispatcher.
                Dispatcher.Invoke(() => StartHypeTrainTwinkle(TimeSpan.FromMinutes(5)));
                await Task.CompletedTask;
            });
        // The plugin manager receives every host service built above, including the shared event
        // feed that the simulator publishes to.
        _pluginManager = new PluginManager(
            new PluginObsService(_obsConnectionService, () => _obsSettings),
            pluginObsAudio,
            new PluginHotkeyService(TryRegisterPluginHotkey, UnregisterPluginHotkey),
            _pluginPredictions,
            pluginAdminCommands,
            pluginProfileSync,
            pluginChat,
            pluginTwitchSimulator,
            _pluginTwitchEventFeed);
        // Plugin log entries are written to the Twitch diagnostics log tagged with the plugin id
        // and level.
        _pluginManager.PluginLog += (_, entry) => TwitchDiagnosticsLog.Write($"[plugin {entry.PluginId}] {entry.Level}: {entry.Message}");
        // Overlay settings are loaded before InitializeComponent so the controls can be filled
        // from them right after they are created.
        _chatOverlaySettings = _chatOverlaySettingsStorage.Load();
        InitializeComponent();
        SyncChatOverlayControlsFromSettings();
        // The ready flag is raised only after the controls have been synced from the loaded
        // settings.
        _chatOverlaySettingsReady = true;

        UpdateChatInputState();
        var pickACardSettings = _pickACardSettingsStorage.Load();
        _pickACardState.CardCount = pickACardSettings.CardCount;
        // The stored card color is applied only if it normalizes as a hex color; otherwise the
        // state keeps its own value.
        if (TryNormalizeHexColor(pickACardSettings.CardColor, out var normalizedPickACardColor))
        {
            _pickACardState.CardColor = normalizedPickACardColor;
        }
        _pickACardState.CustomCardImagePath = pickACardSettings.CustomCardImagePath ?? string.Empty;
        // Width and height override the state only when positive, so a stored 0 leaves the current
        // size.
        if (pickACardSettings.Width > 0)
        {
            _pickACardState.Width = pickACardSettings.Width;
        }
        if (pickACardSettings.Height > 0)
        {
            _pickACardState.Height = pickACardSettings.Height;
        }
        if (pickACardSettings.SavedPlacement is not null)
        {
            // The stored placement is copied field by field into a new transform object.
            _pickACardState.SavedPlacement = new ObsSceneItemTransform
            {
                PositionX = pickACardSettings.SavedPlacement.PositionX,
                PositionY = pickACardSettings.SavedPlacement.PositionY,
                Rotation = pickACardSettings.SavedPlacement.Rotation,
                ScaleX = pickACardSettings.SavedPlacement.ScaleX,
                ScaleY = pickACardSettings.SavedPlacement.ScaleY,
                Alignment = pickACardSettings.SavedPlacement.Alignment,
                CropLeft = pickACardSettings.SavedPlacement.CropLeft,
                CropTop = pickACardSettings.SavedPlacement.CropTop,
                CropRight = pickACardSettings.SavedPlacement.CropRight,
                CropBottom = pickACardSettings.SavedPlacement.CropBottom,
                BoundsType = pickACardSettings.SavedPlacement.BoundsType,
                BoundsAlignment = pickACardSettings.SavedPlacement.BoundsAlignment,
                BoundsWidth = pickACardSettings.SavedPlacement.BoundsWidth,
                BoundsHeight = pickACardSettings.SavedPlacement.BoundsHeight
            };
        }
        _pickACardState.SavedSceneItemIndex = pickACardSettings.SavedSceneItemIndex;
        // UseSavedPlacement stays false unless a placement was actually loaded, even if the stored
        // flag is true.
        _pickACardState.UseSavedPlacement = pickACardSettings.UseSavedPlacement && _pickACardState.SavedPlacement != null;
        // Subscribed after the loads above, so restoring the settings does not trigger a save;
        // afterwards a change to any of the eight persisted properties writes the settings back,
        // and other property changes are ignored.
        _pickACardState.PropertyChanged += (_, args) =>
        {
            if (string.Equals(args.PropertyName, nameof(PickACardGameState.CardColor), StringComparison.Ordinal)
                || string.Equals(args.PropertyName, nameof(PickACardGameState.CardCount), StringComparison.Ordinal)
                || string.Equals(args.PropertyName, nameof(PickACardGameState.CustomCardImagePath), StringComparison.Ordinal)
                || string.Equals(args.PropertyName, nameof(PickACardGameState.Width), StringComparison.Ordinal)
                || string.Equals(args.PropertyName, nameof(PickACardGameState.Height), StringComparison.Ordinal)
                || string.Equals(args.PropertyName, nameof(PickACardGameState.UseSavedPlacement), StringComparison.Ordinal)
                || string.Equals(args.PropertyName, nameof(PickACardGameState.SavedPlacement), StringComparison.Ordinal)
                || string.Equals(args.PropertyName, nameof(PickACardGameState.SavedSceneItemIndex), StringComparison.Ordinal))
            {
                SavePickACardSettings();
            }
        };
        ((INotifyCollectionChanged)_pluginManager.NavigationItems).CollectionChanged += PluginNavigationItems_CollectionChanged;
        ((INotifyCollectionChanged)_pluginManager.AutomationNavigationItems).CollectionChanged += PluginNavigationItems_CollectionChanged;

        // The stream button is updated from _isStreamLive right after the last stream id is
        // restored.
        _lastStreamId = _streamSessionStorage.LoadLastStreamId();
        UpdateStreamStatusButton(_isStreamLive);

        ChatListBox.ItemsSource = _chatMessages;
        QuickBoardItemsControl.ItemsSource = _quickBoardEntries;
        // The participant list and its checkbox are null-checked before use; when the checkbox is
        // missing, participants start hidden.
        if (ChatParticipantsListBox != null)
        {
            ChatParticipantsListBox.ItemsSource = _chatParticipants;
        }
        if (ShowParticipantsCheckBox != null)
        {
            ShowParticipantsCheckBox.Checked += ShowParticipantsCheckBox_Checked;
            ShowParticipantsCheckBox.Unchecked += ShowParticipantsCheckBox_Unchecked;
        }
        var participantsVisible = ShowParticipantsCheckBox?.IsChecked == true;
        UpdateParticipantsVisibility(participantsVisible);
        // Participant timer ticks every second and starts now; the 60-second chatters timer is
        // created but not started here; timed commands are checked every 30 seconds.
        _participantTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _participantTimer.Tick += ParticipantTimer_Tick;
        _participantTimer.Start();
        _chattersRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _chattersRefreshTimer.Tick += ChattersRefreshTimer_Tick;
        _timedCommandsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timedCommandsTimer.Tick += TimedCommandsTimer_Tick;
        _timedCommandsTimer.Start();

        Closed += MainWindow_Closed;
        Loaded += MainWindow_Loaded;

        // Redemptions are forwarded into the event bus rather than handled directly, so they reach
        // EventBus_ChannelPointsRedeemed through the bus subscription below.
        _eventSubClient.RewardRedeemed += (_, e) => _twitchEventBus.PublishChannelPointsRedemption(e);
        _eventSubClient.StreamOnline += EventSubClient_StreamOnline;
        _eventSubClient.StreamOffline += EventSubClient_StreamOffline;
        _eventSubClient.ChannelRaided += EventSubClient_ChannelRaided;
        _eventSubClient.ChannelFollowed += EventSubClient_ChannelFollowed;
        _eventSubClient.ChannelSubscribed += EventSubClient_ChannelSubscribed;
        _eventSubClient.ChannelSubscriptionGifted += EventSubClient_ChannelSubscriptionGifted;
        _eventSubClient.ChannelCheered += EventSubClient_ChannelCheered;
        // Hype train begin and progress share one handler; the end event has its own.
        _eventSubClient.HypeTrainBegin += EventSubClient_HypeTrain;
        _eventSubClient.HypeTrainProgress += EventSubClient_HypeTrain;
        _eventSubClient.HypeTrainEnd += EventSubClient_HypeTrainEnded;
        // An EventSub subscription failure is reported to the user as a redeem notice that
        // includes the exception message.
        _eventSubClient.SubscriptionFailed += (_, ex) => NotifyRedeemMessage("Channel redeems unavailable (" + ex.Message + ").");
        // Chat messages also arrive through the event bus, which calls ChatClient_MessageReceived.
        _twitchEventBus.ChatMessageReceived += ChatClient_MessageReceived;
        _twitchEventBus.ChannelPointsRedeemed += EventBus_ChannelPointsRedeemed;
        _updateService = new UpdateService(_httpClient);
        _licenseService = new LicenseService(_httpClient, LicensingSettings.Load());
        _analyticsAggregatorService = new AnalyticsAggregatorService(_analyticsAggregatorSettings);
        _moderationService = new TwitchModerationService(_httpClient);
        // Theme changes are marshalled onto the window's dispatcher before the channel points
        // tooltip is refreshed.
        ThemeManager.ThemeChanged += (_, _) => Dispatcher.Invoke(UpdateChannelPointsToolTip);

        // Validation runs first; if it throws, profiles, auth services, OBS settings,
        // profile-scoped data and moderation settings are not loaded, so _authService and
        // _botAuthService stay null.
        try
        {
            _settings.Validate();
            // Profiles are initialized before the profile-scoped data is loaded.
            InitializeProfiles();
            // Broadcaster and bot each get their own OAuth service built from the same settings.
            _authService = new TwitchOAuthService(_settings);
            _botAuthService = new TwitchOAuthService(_settings);
            _obsSettings = _obsSettingsStorage.Load();
            LoadProfileScopedData();
            _linkModerationSettings = _linkModerationStorage.Load();
            _bannedWordsSettings = _bannedWordsStorage.Load();

            SetStatus("Ready to connect");
            UpdateConnectionMenu(false);
        }
        catch (Exception ex)
        {
            SetStatus("Configuration error");
            // Disables Twitch connecting after the failure and shows the validation message in an
            // error dialog.
            _twitchConnectEnabled = false;
            MessageBox.Show($"Twitch settings failed validation.\n\n{ex.Message}", "DalbeRio", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Teardown order: child windows close, auth flows cancel and timers stop before the awaited
    /// cleanup, chat client and EventSub disposal; hotkeys, sounds and the window hook are released
    /// after those awaits finish.
    /// </summary>
    private async void MainWindow_Closed(object? sender, EventArgs e)
    {
        _chatPopoutWindow?.Close();
        _chatOverlayWindow?.Close();
        CancelTwitchAuthFlow();
        CancelBotAuthFlow();
        StopTokenRefreshTimer();
        _participantTimer.Stop();
        _chattersRefreshTimer.Stop();
        _timedCommandsTimer.Stop();
        StopPlusProgramRefreshTimer();
        // Temporary inputs are cleaned up before the chat client is disposed.
        await CleanupOrphanedTemporaryInputsAsync();
        await DisposeChatClientAsync();
        await _eventSubClient.DisposeAsync();
        UnregisterHotkeys();
        _soundPlaybackService.StopAll();
        // The WndProc hook is removed only when the window source was set.
        if (_hwndSource != null)
        {
            _hwndSource.RemoveHook(WndProc);
        }
    }
}
