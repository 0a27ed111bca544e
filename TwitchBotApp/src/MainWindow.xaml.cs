using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.Loader;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TwitchBotApp.Models;
using TwitchBotApp.Services;
using TwitchBotApp.Windows;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfBrush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;

namespace TwitchBotApp
{
    public partial class MainWindow : Window
    {
        private bool _suppressProfileEvents;
        private string _userLogin;
        private string _botLogin;
        private string _channelLogin;
        private bool _isObsConnected;
        private bool _isTwitchConnected;
        private bool _twitchConnectInProgress;
        private bool _botConnectInProgress;
        private DispatcherTimer _tokenRefreshTimer;
        private DispatcherTimer _botTokenRefreshTimer;
        private bool _isRefreshingToken;
        private bool _isRefreshingBotToken;
        private CancellationTokenSource _twitchAuthFlowCts;
        private CancellationTokenSource _botAuthFlowCts;
        private const int HotkeyIdBase = 9000;
        private DispatcherTimer _hypeTrainTwinkleTimer;
        private DispatcherTimer _hypeTrainExpireTimer;
        private DateTimeOffset? _hypeTrainExpiresAt;
        private bool _warnedMissingScopes;
        private ChatPopoutWindow _chatPopoutWindow;
        private ChatOverlayWindow _chatOverlayWindow;
        private bool _updatingChatOverlayControls;
        private bool _chatOverlaySettingsReady;
        private bool _updateCheckInProgress;
        private bool _participantsVisible;
        private const string BotNameColor = "#64B5F6";
        private const string SystemNameColor = "#FFB74D";
        private const int MaxCommandChainDepth = 10;
        private const string RedeemNameColor = "#F06292";
        private CancellationTokenSource _pickACardCleanupCts;
        private CancellationTokenSource _smartShoutoutCleanupCts;
        private long _smartShoutoutCleanupGeneration;
        private string _activeSmartShoutoutSceneName;
        private string _activeSmartShoutoutSourceName;
        private long _activeSmartShoutoutGeneration;
        private bool _isDrawingGiveaway;
        private bool _isEndingGiveaway;
        private bool _isStreamLive;
        private bool _streamStatusConfirmedOffline;
        private TwitchStreamInfo _latestStreamInfo;
        private const int DefaultWheelWidth = 1280;
        private const int DefaultWheelHeight = 720;
        private int _streamAlertProcessorScheduled;
        private long _nextStreamAlertSequence;
        private long _videoPlaybackGeneration;
        private bool _shutdownSaveInProgress;
        private bool _backupRestored;
        private DispatcherTimer _plusProgramRefreshTimer;
        private const string StreamAlertMediaBaseName = "stream-alert-media";
        private const string SmartShoutoutPlacementTestSuffix = " (DalbeRio Placement Test)";
        private const string VideoPlacementTestSuffix = " (DalbeRio Placement Test)";
        private const string PickACardPlacementTestSuffix = " (DalbeRio Placement Test)";

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}
