/*
 * Defines the host-side objects that connect a loaded plugin to the app. PluginInstallation
 * describes one plugin folder: it starts from names taken from the directory, replaces them from
 * its JSON manifest, and raises change notifications for binding. Once a plugin is loaded, its
 * installation holds a PluginRuntime that bundles the load context, the plugin instance, a
 * cancellation source and two per-plugin registries. The plugin itself sees PluginContext, whose
 * navigation and command registries forward into host callbacks and a shared PluginCommandRouter
 * and remember every registration so DisposeAll can remove them together. Incoming chat messages
 * go through PluginCommandRouter.TryHandleAsync, which finds a command key and runs the owning
 * plugin's handler, logging any exception instead of letting it escape.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.PluginSdk;

namespace TwitchBotApp.Services;

/// <summary>
/// One log line attributed to a plugin; the router creates these with level "error" when a command
/// handler throws.
/// </summary>
public sealed record PluginLogEntry(string PluginId, string Level, string Message);

/// <summary>
/// Page entry passed to the register callback by PluginNavigationRegistry; it copies the plugin's
/// PluginPage fields and tags them with the owning plugin id.
/// </summary>
public sealed class PluginNavItem
{
    public required string PluginId { get; init; }
    public required string PageId { get; init; }
    public required string Title { get; init; }
    public string? Subtitle { get; init; }
    public int Order { get; init; }
    public PluginPageSection Section { get; init; }
    /// <summary>
    /// Stored as the factory copied from PluginPage.CreateView, so no control is built until the
    /// factory is invoked.
    /// </summary>
    public required Func<UserControl> CreateView { get; init; }
    /// <summary>
    /// Collapsed for a null, empty or whitespace subtitle, so a bound subtitle element takes no
    /// layout space.
    /// </summary>
    public Visibility SubtitleVisibility => string.IsNullOrWhiteSpace(Subtitle) ? Visibility.Collapsed : Visibility.Visible;
}

/// <summary>
/// Mutable state of one discovered plugin folder. IsEnabled, Status and LastError raise
/// PropertyChanged only when the new value differs, so assigning the same value does not refresh
/// bound views.
/// </summary>
public sealed class PluginInstallation : INotifyPropertyChanged
{
    private string? _lastError;
    private bool _isEnabled;
    private string _status = "Disabled";

    public PluginInstallation(string directory, string manifestPath)
    {
        Directory = directory;
        ManifestPath = manifestPath;
        // Until LoadManifest succeeds, the folder name serves as both Id and Name. For example, a
        // directory ending in "Clips" gives Id and Name "Clips" and Version "0.0.0".
        Id = Path.GetFileName(directory);
        Name = Id;
        Version = "0.0.0";
    }

    public string Directory { get; }
    public string ManifestPath { get; }
    public PluginManifest? Manifest { get; private set; }
    public string Id { get; private set; }
    public string Name { get; private set; }
    public string Version { get; private set; }
    public string? Description { get; private set; }
    public string? Author { get; private set; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value)
                return;
            _isEnabled = value;
            OnPropertyChanged(nameof(IsEnabled));
        }
    }

    /// <summary>
    /// Derived from Runtime, so it has no backing field. The IsLoaded notification is raised only
    /// by AttachRuntime and DetachRuntime, so changing Runtime through its setter alone leaves
    /// bound views unaware.
    /// </summary>
    public bool IsLoaded => Runtime is not null;
    internal PluginRuntime? Runtime { get; set; }

    public string Status
    {
        get => _status;
        set
        {
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }
    }

    public string? LastError
    {
        get => _lastError;
        set
        {
            if (_lastError != value)
            {
                _lastError = value;
                OnPropertyChanged(nameof(LastError));
            }
        }
    }

    /// <summary>
    /// Replaces the directory-derived defaults with manifest values but keeps the old Id or Version
    /// where the manifest leaves them blank. Name falls back to Id, which at that point may already
    /// be the manifest id.
    /// </summary>
    public void LoadManifest()
    {
        try
        {
            var json = File.ReadAllText(ManifestPath);
            // Case-insensitive matching lets keys such as "ID" or "Name" bind to the properties
            // that PluginManifest maps with JsonPropertyName.
            Manifest = JsonSerializer.Deserialize<PluginManifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A JSON literal null deserializes to a null manifest, and the defaults then stay as
            // they were.
            if (Manifest is null)
                return;

            Id = string.IsNullOrWhiteSpace(Manifest.Id) ? Id : Manifest.Id;
            // Example: a manifest with "id":"clips" and "name":"" gives Id "clips" and Name
            // "clips".
            Name = string.IsNullOrWhiteSpace(Manifest.Name) ? Id : Manifest.Name;
            Version = string.IsNullOrWhiteSpace(Manifest.Version) ? Version : Manifest.Version;
            // Description and Author are copied even when null, replacing any earlier values.
            Description = Manifest.Description;
            Author = Manifest.Author;
            OnPropertyChanged(nameof(Id));
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Version));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(Author));
        }
        catch
        {
            // keep directory-derived defaults when manifest is invalid
        }
    }

    /// <summary>
    /// Builds a new PluginInfo from the current display fields, so a later LoadManifest does not
    /// alter an instance that was already returned.
    /// </summary>
    public PluginInfo ToInfo()
    {
        return new PluginInfo
        {
            Id = Id,
            Name = Name,
            Version = Version,
            Description = Description,
            Author = Author
        };
    }

    internal void AttachRuntime(PluginRuntime runtime)
    {
        Runtime = runtime;
        OnPropertyChanged(nameof(IsLoaded));
    }

    /// <summary>
    /// Returns early when no runtime is attached, so no IsLoaded notification is raised for a
    /// change that did not happen.
    /// </summary>
    internal void DetachRuntime()
    {
        if (Runtime is null)
            return;
        Runtime = null;
        OnPropertyChanged(nameof(IsLoaded));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Everything owned by one loaded plugin. The two registries are kept here so the plugin's pages
/// and commands can be removed through their DisposeAll.
/// </summary>
internal sealed class PluginRuntime(
    PluginLoadContext loadContext,
    IDalbeRioPlugin instance,
    CancellationTokenSource cancellation,
    PluginNavigationRegistry navigation,
    PluginCommandRegistry commands)
{
    internal PluginLoadContext LoadContext { get; } = loadContext;
    public IDalbeRioPlugin Instance { get; } = instance;
    public CancellationTokenSource Cancellation { get; } = cancellation;
    internal PluginNavigationRegistry Navigation { get; } = navigation;
    internal PluginCommandRegistry Commands { get; } = commands;
}

/// <summary>
/// Service bundle handed to a plugin; it only stores the constructor arguments and adds no behavior
/// of its own.
/// </summary>
internal sealed class PluginContext(
    PluginInfo plugin,
    string pluginDirectory,
    CancellationToken shutdownToken,
    IPluginLogger logger,
    INavigationRegistry navigation,
    IObsService obs,
    IObsAudioService obsAudio,
    IHotkeyService hotkeys,
    IChatCommandRegistry commands,
    ITwitchPredictionsService predictions,
    ICustomCommandAdminService commandsAdmin,
    IProfileSyncService profileSync,
    IChatService chat,
    ITwitchEventSimulatorService twitchEvents,
    ITwitchEventFeedService twitchEventFeed) : IPluginContextV6
{
    public PluginInfo Plugin { get; } = plugin;
    public string PluginDirectory { get; } = pluginDirectory;
    public CancellationToken ShutdownToken { get; } = shutdownToken;
    public IPluginLogger Logger { get; } = logger;
    public INavigationRegistry Navigation { get; } = navigation;
    public IObsService Obs { get; } = obs;
    public IObsAudioService ObsAudio { get; } = obsAudio;
    public IHotkeyService Hotkeys { get; } = hotkeys;
    public IChatCommandRegistry Commands { get; } = commands;
    public ITwitchPredictionsService Predictions { get; } = predictions;
    public ICustomCommandAdminService CommandsAdmin { get; } = commandsAdmin;
    public IProfileSyncService ProfileSync { get; } = profileSync;
    public IChatService Chat { get; } = chat;
    public ITwitchEventSimulatorService TwitchEvents { get; } = twitchEvents;
    public ITwitchEventFeedService TwitchEventFeed { get; } = twitchEventFeed;
}

/// <summary>
/// Per-plugin navigation registry. Pages reach the host through the register callback and leave
/// through unregister, which receives the plugin id and the page id, while the local list tracks
/// the pages still registered.
/// </summary>
internal sealed class PluginNavigationRegistry(
    string pluginId,
    Action<PluginNavItem> register,
    Action<string, string> unregister) : INavigationRegistry
{
    private readonly Collection<PluginPageRegistration> _registrations = [];

    public IPluginRegistration RegisterPage(PluginPage page)
    {
        ArgumentNullException.ThrowIfNull(page);

        // The dispose lambda needs a reference to its own registration to remove it from the list,
        // so the variable is declared first and assigned once the object exists.
        PluginPageRegistration registration = null!;
        registration = new PluginPageRegistration(() =>
        {
            unregister(pluginId, page.Id);
            _registrations.Remove(registration);
        });

        _registrations.Add(registration);
        register(new PluginNavItem
        {
            PluginId = pluginId,
            PageId = page.Id,
            Title = page.Title,
            Subtitle = page.Subtitle,
            Order = page.Order,
            Section = page.Section,
            CreateView = page.CreateView
        });

        return registration;
    }

    /// <summary>
    /// Iterates over a copy because each Dispose removes its entry from _registrations, and
    /// changing a Collection during foreach throws. Clear then drops anything left in the list.
    /// </summary>
    public void DisposeAll()
    {
        foreach (var registration in _registrations.ToList())
            registration.Dispose();
        _registrations.Clear();
    }

    private sealed class PluginPageRegistration(Action disposeAction) : IPluginRegistration
    {
        private bool _disposed;

        /// <summary>
        /// Repeated calls do nothing, so whether Dispose comes from the plugin or from DisposeAll,
        /// unregister runs at most once per page.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            disposeAction();
        }
    }
}

/// <summary>
/// Per-plugin view of the shared router; it records each registration so DisposeAll can remove all
/// of that plugin's commands.
/// </summary>
internal sealed class PluginCommandRegistry(
    string pluginId,
    PluginCommandRouter router) : IChatCommandRegistry
{
    private readonly Collection<IPluginRegistration> _registrations = [];

    public IPluginRegistration RegisterCommand(
        string command,
        Func<ChatCommandContext, Task> handler)
    {
        // Validation errors from the router, such as a blank or duplicate command, propagate to
        // the plugin, and nothing is recorded.
        var registration = router.Register(pluginId, command, handler);
        _registrations.Add(registration);
        return registration;
    }

    public void DisposeAll()
    {
        // Disposing the same registration twice is harmless because CommandRegistration ignores
        // repeat calls; Clear afterward empties the list.
        foreach (var registration in _registrations.ToList())
            registration.Dispose();
        _registrations.Clear();
    }
}

/// <summary>
/// Command table shared by all plugins. Keys are the command name without "~" or "!" and compare
/// case-insensitively, so "!Hi" and "!hi" are the same command.
/// </summary>
internal sealed class PluginCommandRouter
{
    /// <summary>
    /// AllowBareToken records whether the command may also fire from a message that has no leading
    /// "!".
    /// </summary>
    private readonly Dictionary<string, (string PluginId, Func<ChatCommandContext, Task> Handler, bool AllowBareToken)>
        _handlers = new(StringComparer.OrdinalIgnoreCase);

    public IPluginRegistration Register(
        string pluginId,
        string command,
        Func<ChatCommandContext, Task> handler)
    {
        if (string.IsNullOrWhiteSpace(command))
            throw new ArgumentException("Command is required.", nameof(command));

        // A leading "~" opts into bare-token matching, so registering "~hi" stores "hi" and also
        // answers a lone "hi".
        var allowBareToken = false;
        command = command.Trim();
        if (command.StartsWith("~", StringComparison.Ordinal))
        {
            allowBareToken = true;
            command = command.TrimStart('~');
        }

        // Example: " ~ !Hello " trims to "~ !Hello", loses the "~" to give " !Hello", then is
        // trimmed again and loses the "!" to end as "Hello".
        command = command.Trim().TrimStart('!');
        if (command.Length == 0)
            throw new ArgumentException("Command is required.", nameof(command));
        // Duplicate names throw, even from the same plugin, so an existing handler is never
        // replaced.
        if (_handlers.ContainsKey(command))
            throw new InvalidOperationException($"Command '!{command}' is already registered.");

        _handlers[command] = (pluginId, handler, allowBareToken);
        return new CommandRegistration(() =>
        {
            // Removes the entry only if it still belongs to this plugin, with the plugin id
            // compared case-insensitively.
            if (_handlers.TryGetValue(command, out var existing) &&
                string.Equals(existing.PluginId, pluginId, StringComparison.OrdinalIgnoreCase))
            {
                _handlers.Remove(command);
            }
        });
    }

    /// <summary>
    /// Returns a completed task when nothing matches. Otherwise it returns the handler's task,
    /// which does not fault because SafeInvokeAsync catches every exception.
    /// </summary>
    public Task TryHandleAsync(Models.TwitchChatMessage message, Action<PluginLogEntry> log)
    {
        var raw = message.Message?.Trim() ?? string.Empty;
        if (raw.Length == 0)
            return Task.CompletedTask;

        var isBangCommand = raw[0] == '!';
        string commandKey;
        string args;
        if (isBangCommand)
        {
            // Example: "!roll 2 d20" splits into "!roll" and "2 d20", giving key "roll" and args
            // "2 d20". A lone "!" gives an empty key, which no registration can have.
            var parts = raw.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return Task.CompletedTask;
            commandKey = parts[0].TrimStart('!');
            args = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        }
        else
        {
            // A bare token must be a single word, so any space rules the message out.
            if (raw.Contains(' ', StringComparison.Ordinal))
                return Task.CompletedTask;
            commandKey = NormalizeBareToken(raw);
            args = string.Empty;
        }

        if (!_handlers.TryGetValue(commandKey, out var entry))
            return Task.CompletedTask;
        // Bare matches reach only commands registered with "~", while bang messages reach every
        // command.
        if (!isBangCommand && !entry.AllowBareToken)
            return Task.CompletedTask;

        // Text carries the original untrimmed message, while Arguments holds the trimmed remainder
        // after the command.
        var ctx = new ChatCommandContext
        {
            Command = commandKey,
            Arguments = args,
            Message = new ChatMessage
            {
                Login = message.Login ?? string.Empty,
                DisplayName = message.DisplayName ?? string.Empty,
                Text = message.Message ?? string.Empty,
                IsBroadcaster = message.IsBroadcaster,
                IsModerator = message.IsModerator,
                IsVip = message.IsVip,
                IsSubscriber = message.IsSubscriber
            }
        };

        return SafeInvokeAsync(entry.PluginId, entry.Handler, ctx, log);
    }

    /// <summary>
    /// Reduces a letter or digit followed only by punctuation or symbols to that one character, so
    /// "F!" becomes "F" and "1?" becomes "1". Anything containing a second letter or digit, such as
    /// "hi!", is returned whole, as is a token that starts with punctuation.
    /// </summary>
    private static string NormalizeBareToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return string.Empty;
        var t = token.Trim();
        if (t.Length == 1)
            return t;
        var first = t[0];
        if (char.IsLetterOrDigit(first))
        {
            for (var i = 1; i < t.Length; i++)
            {
                var c = t[i];
                if (!char.IsPunctuation(c) && !char.IsSymbol(c))
                    return t;
            }
            return first.ToString();
        }
        return t;
    }

    private static async Task SafeInvokeAsync(
        string pluginId,
        Func<ChatCommandContext, Task> handler,
        ChatCommandContext ctx,
        Action<PluginLogEntry> log)
    {
        try
        {
            // Because this method is async, a handler that throws before returning its task is
            // also caught here. ConfigureAwait(false) avoids resuming on the caller's context.
            await handler(ctx).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Logs the full exception text under the plugin's id and does not rethrow, so one
            // failing handler never faults the task returned to the caller.
            log(new PluginLogEntry(pluginId, "error", ex.ToString()));
        }
    }

    /// <summary>
    /// Runs the removal action at most once, however many times Dispose is called.
    /// </summary>
    private sealed class CommandRegistration(Action disposeAction) : IPluginRegistration
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            disposeAction();
        }
    }
}
