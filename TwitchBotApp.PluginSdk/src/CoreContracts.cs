/*
 * Declares the contract between the bot host and its plugins: a plugin implements the lifecycle
 * interface and receives a context through Initialize that exposes logging, navigation, OBS,
 * hotkey and Twitch services. The context grows through a chain of interfaces, V2 to V7, each
 * inheriting the one before and adding services, so a plugin can type-check the context it was
 * given to learn which services are present. The remaining classes are data carriers passed to and
 * from those services.
 */
using System.Windows.Controls;

namespace TwitchBotApp.PluginSdk;

/// <summary>
/// Because it extends IDisposable, a plugin must implement Dispose in addition to Stop, and the
/// context passed to Initialize is where it finds the services declared in this file.
/// </summary>
public interface IDalbeRioPlugin : IDisposable
{
    void Initialize(IPluginContext context);
    void Start();
    void Stop();
}

public interface IPluginContext
{
    PluginInfo Plugin { get; }
    string PluginDirectory { get; }
    CancellationToken ShutdownToken { get; }
    IPluginLogger Logger { get; }
    INavigationRegistry Navigation { get; }
    IObsService Obs { get; }
    IHotkeyService Hotkeys { get; }
}

/// <summary>
/// Each versioned context inherits every member of its predecessor, so a check such as context is
/// IPluginContextV4 also guarantees the V2 and V3 services are there.
/// </summary>
public interface IPluginContextV2 : IPluginContext
{
    IChatCommandRegistry Commands { get; }
    ITwitchPredictionsService Predictions { get; }
}

public interface IPluginContextV3 : IPluginContextV2
{
    ICustomCommandAdminService CommandsAdmin { get; }
    IProfileSyncService ProfileSync { get; }
}

public interface IPluginContextV4 : IPluginContextV3
{
    IChatService Chat { get; }
}

public interface IPluginContextV5 : IPluginContextV4
{
    IObsAudioService ObsAudio { get; }
    ITwitchEventSimulatorService TwitchEvents { get; }
}

public interface IPluginContextV6 : IPluginContextV5
{
    ITwitchEventFeedService TwitchEventFeed { get; }
}

public interface IPluginContextV7 : IPluginContextV6
{
    IRemoteVisualHostService RemoteVisualHost { get; }
}

public interface IRemoteVisualHostService
{
    /// <summary>
    /// Both the options argument and the returned frame are nullable, so callers can request a
    /// capture with no settings and must handle a result that carries no frame.
    /// </summary>
    Task<RemoteVisualFrame?> CaptureFrameAsync(RemoteVisualCaptureOptions? options = null, CancellationToken cancellationToken = default);
    Task<bool> SendInputAsync(RemoteVisualInputEvent inputEvent, CancellationToken cancellationToken = default);
}

public interface IPluginLogger
{
    void Info(string message);
    void Warn(string message);
    void Error(string message);
    void Error(string message, Exception exception);
}

public interface IProfileSyncService
{
    Task<ProfileSnapshot?> ExportActiveProfileAsync(CancellationToken cancellationToken = default);
    Task<ProfileImportResult> ImportActiveProfileAsync(ProfileSnapshot snapshot, string? expectedCurrentHash = null, bool force = false, CancellationToken cancellationToken = default);
}

public interface IObsService
{
    Task<string?> TryGetCurrentProgramSceneNameAsync(CancellationToken cancellationToken = default);
    Task<bool> ShowBrowserSourceAsync(ObsBrowserSource source, CancellationToken cancellationToken = default);
    Task<bool> RefreshBrowserSourceAsync(string sourceName, CancellationToken cancellationToken = default);
    Task<bool> RemoveInputAsync(string inputName, CancellationToken cancellationToken = default);
    Task<bool> SetTextSourceTextAsync(string inputName, string text, CancellationToken cancellationToken = default);
    Task<ObsSceneItemTransform?> GetSceneItemTransformAsync(string sceneName, string sourceName, CancellationToken cancellationToken = default);
    Task<bool> SetSceneItemTransformAsync(string sceneName, string sourceName, ObsSceneItemTransform transform, CancellationToken cancellationToken = default);
}

public interface ITwitchPredictionsService
{
    Task CreatePredictionAsync(string title, string option1, string option2, int predictionWindowSeconds, CancellationToken cancellationToken = default);
}

public interface ITwitchEventSimulatorService
{
    Task SimulateRaidAsync(SimulatedRaid raid, CancellationToken cancellationToken = default);
    Task SimulateBitsAsync(SimulatedBits bits, CancellationToken cancellationToken = default);
    Task SimulateSubAsync(SimulatedSub sub, CancellationToken cancellationToken = default);
    Task SimulateHypeTrainAsync(SimulatedHypeTrain hypeTrain, CancellationToken cancellationToken = default);
}

public interface ITwitchEventFeedService
{
    /// <summary>
    /// Each event passes its own argument type, so one handler signature cannot be shared across
    /// raids, follows, subscriptions, gifts and cheers.
    /// </summary>
    event EventHandler<PluginRaidEventArgs>? Raided;
    event EventHandler<PluginFollowEventArgs>? Followed;
    event EventHandler<PluginSubscriptionEventArgs>? Subscribed;
    event EventHandler<PluginSubscriptionGiftEventArgs>? GiftedSubscription;
    event EventHandler<PluginCheerEventArgs>? Cheered;
}

public enum PluginPageSection
{
    Support,
    Automation
}

/// <summary>
/// A page a plugin adds to the host's navigation; CreateView is called each time the page opens.
/// </summary>
public sealed class PluginPage
{
    /// <summary>
    /// Id, Title and CreateView are required, so an object initializer that omits any of them fails
    /// to compile.
    /// </summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string? Subtitle { get; init; }
    /// <summary>
    /// Order and Section have no initializer, so a page that sets neither gets order 0 in the
    /// Support section, the first enum value.
    /// </summary>
    public int Order { get; init; }
    public PluginPageSection Section { get; init; }
    public required Func<UserControl> CreateView { get; init; }
}

public sealed class ObsBrowserSource
{
    public string SceneName { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string PathOrUrl { get; set; } = string.Empty;
    public bool UseLocalFile { get; set; }
    /// <summary>
    /// Unless overridden, a new source is 1280 by 720, enabled, and has audio turned off.
    /// </summary>
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public bool Enabled { get; set; } = true;
    public bool EnableAudio { get; set; }
}

public sealed class ObsSceneItemTransform
{
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double Rotation { get; set; }
    /// <summary>
    /// Scales default to 1 rather than 0, so a newly built transform leaves the item at its natural
    /// size instead of shrinking it to nothing.
    /// </summary>
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public int Alignment { get; set; }
    public int CropLeft { get; set; }
    public int CropTop { get; set; }
    public int CropRight { get; set; }
    public int CropBottom { get; set; }
    /// <summary>
    /// Defaults to the OBS value for no bounding box, so BoundsWidth and BoundsHeight, both zero by
    /// default, do not constrain the item.
    /// </summary>
    public string BoundsType { get; set; } = "OBS_BOUNDS_NONE";
    public int BoundsAlignment { get; set; }
    public double BoundsWidth { get; set; }
    public double BoundsHeight { get; set; }
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
}
