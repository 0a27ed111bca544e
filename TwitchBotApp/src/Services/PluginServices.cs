/*
 * Exposes host functionality to plugins through four services. The first exports the active
 * profile's JSON files as a snapshot with a SHA-256 hash and imports them back, using that hash to
 * detect concurrent changes. The second persists which plugins are enabled. The third relays
 * Twitch events to subscribers and suppresses repeated raids. The fourth forwards simulated events
 * to host delegates. Profile sync does all of its file work inside the WPF dispatcher at
 * Background priority. The host-supplied delegates are therefore always invoked on the UI thread.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using System.IO.Compression;
using TwitchBotApp.PluginSdk;

namespace TwitchBotApp.Services
{
    /// <summary>
    /// Export and import both read the same fixed file set with the same fallback rules, so a hash
    /// from export can be compared with a hash recomputed during import.
    /// </summary>
    public sealed class PluginProfileSyncService : IProfileSyncService
    {
        /// <summary>
        /// Only these names are read, hashed and written; any other key in an imported snapshot is
        /// silently skipped.
        /// </summary>
        private static readonly string[] KnownFiles =
        [
            "commands.json",
            "obsactions.json",
            "redeemactions.json",
            "browsersources.json",
            "chains.json",
            "sounds.json",
            "videos.json",
            "videosettings.json",
            "twitchfeatures.json",
            "lists.json",
            "counters.json",
            "roles.json"
        ];

        /// <summary>
        /// Used when a file is missing on disk or imported content is blank, so a missing file and
        /// a file containing exactly the default hash the same; two entries default to objects
        /// rather than arrays.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultJsonByFileName = new(StringComparer.OrdinalIgnoreCase)
        {
            ["commands.json"] = "[]",
            ["obsactions.json"] = "[]",
            ["redeemactions.json"] = "[]",
            ["browsersources.json"] = "[]",
            ["chains.json"] = "[]",
            ["sounds.json"] = "[]",
            ["videos.json"] = "[]",
            ["videosettings.json"] = "{}",
            ["twitchfeatures.json"] = "{}",
            ["lists.json"] = "[]",
            ["counters.json"] = "[]",
            ["roles.json"] = "[]"
        };

        /// <summary>
        /// Invoked inside the dispatcher callback; a null or whitespace result makes both export
        /// and import fall back to the profile id "default".
        /// </summary>
        private readonly Func<string> _getActiveProfileIdOnUiThread;
        /// <summary>
        /// Called after the imported files are written and before the resulting hash is computed,
        /// so any files the reload rewrites are reflected in the returned hash.
        /// </summary>
        private readonly Action _reloadActiveProfileOnUiThread;

        public PluginProfileSyncService(Func<string> getActiveProfileIdOnUiThread, Action reloadActiveProfileOnUiThread)
        {
            _getActiveProfileIdOnUiThread = getActiveProfileIdOnUiThread;
            _reloadActiveProfileOnUiThread = reloadActiveProfileOnUiThread;
        }

        /// <summary>
        /// Builds a snapshot of every known file, taking disk content where present and the default
        /// otherwise, so the dictionary always has all twelve keys; cancellation is checked once
        /// when the callback starts and is also passed to the dispatcher.
        /// </summary>
        public async Task<ProfileSnapshot> ExportActiveProfileAsync(CancellationToken cancellationToken = default)
        {
            return await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var profileId = _getActiveProfileIdOnUiThread();
                if (string.IsNullOrWhiteSpace(profileId))
                {
                    profileId = "default";
                }

                var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var fileName in KnownFiles)
                {
                    var path = AppStoragePaths.GetProfileFile(profileId, fileName);
                    if (File.Exists(path))
                    {
                        files[fileName] = File.ReadAllText(path);
                    }
                    else if (DefaultJsonByFileName.TryGetValue(fileName, out var defaultJson))
                    {
                        files[fileName] = defaultJson;
                    }
                }

                // Clients are expected to send this value back as expectedCurrentHash on import.
                var hash = ComputeHash(files);
                return new ProfileSnapshot(
                    ProfileId: profileId,
                    Hash: hash,
                    Files: files,
                    CreatedAtUtcIso8601: DateTimeOffset.UtcNow.ToString("O"));
            }, System.Windows.Threading.DispatcherPriority.Background, cancellationToken).Task;
        }

        /// <summary>
        /// Order matters: recompute the current hash, reject on conflict or missing baseline unless
        /// forced, write files, reload, then rehash from disk and return that as the new baseline.
        /// </summary>
        public async Task<ProfileImportResult> ImportActiveProfileAsync(
            ProfileSnapshot snapshot,
            string? expectedCurrentHash = null,
            bool force = false,
            CancellationToken cancellationToken = default)
        {
            return await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var profileId = _getActiveProfileIdOnUiThread();
                if (string.IsNullOrWhiteSpace(profileId))
                {
                    profileId = "default";
                }

                // Read current files (same rules as export) to compute current hash for conflict detection.
                var currentFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var fileName in KnownFiles)
                {
                    var path = AppStoragePaths.GetProfileFile(profileId, fileName);
                    if (File.Exists(path))
                    {
                        currentFiles[fileName] = File.ReadAllText(path);
                    }
                    else if (DefaultJsonByFileName.TryGetValue(fileName, out var defaultJson))
                    {
                        currentFiles[fileName] = defaultJson;
                    }
                }

                var currentHash = ComputeHash(currentFiles);
                // The comparison trims and ignores case, so an uppercase or padded copy of the
                // lowercase hex from ComputeHash still matches; a whitespace-only expected hash
                // skips this check and falls to the next one.
                if (!force
                    && !string.IsNullOrWhiteSpace(expectedCurrentHash)
                    && !string.Equals(expectedCurrentHash.Trim(), currentHash, StringComparison.OrdinalIgnoreCase))
                {
                    return new ProfileImportResult(
                        Ok: false,
                        CurrentHash: currentHash,
                        Error: "conflict",
                        Message: "Active profile changed since last pull.");
                }

                // Without force, an import with no baseline is refused; with force, both this
                // check and the conflict check are skipped.
                if (!force && string.IsNullOrWhiteSpace(expectedCurrentHash))
                {
                    return new ProfileImportResult(
                        Ok: false,
                        CurrentHash: currentHash,
                        Error: "expected_hash_required",
                        Message: "Pull first to establish a baseline hash, or force import.");
                }

                // Apply known profile files only.
                foreach (var kvp in snapshot.Files ?? new Dictionary<string, string>())
                {
                    // A null key becomes an empty string, which is not a known file and is
                    // skipped; known files absent from the snapshot are left untouched on disk.
                    var fileName = kvp.Key ?? "";
                    if (!KnownFiles.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var content = kvp.Value ?? "";
                    // Blank content is replaced by the default, for example whitespace for
                    // videosettings.json becomes "{}"; non-blank content is written as given
                    // without JSON validation.
                    if (string.IsNullOrWhiteSpace(content) && DefaultJsonByFileName.TryGetValue(fileName, out var defaultJson))
                    {
                        content = defaultJson;
                    }

                    var path = AppStoragePaths.GetProfileFile(profileId, fileName);
                    AppStoragePaths.EnsureParentDirectory(path);
                    File.WriteAllText(path, content);
                }

                // Reload the active profile from disk.
                _reloadActiveProfileOnUiThread();

                // Re-read after reload to compute the resulting hash.
                var postFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var fileName in KnownFiles)
                {
                    var path = AppStoragePaths.GetProfileFile(profileId, fileName);
                    if (File.Exists(path))
                    {
                        postFiles[fileName] = File.ReadAllText(path);
                    }
                    else if (DefaultJsonByFileName.TryGetValue(fileName, out var defaultJson))
                    {
                        postFiles[fileName] = defaultJson;
                    }
                }

                // The hash is taken from disk after the reload rather than from the snapshot, so
                // it can differ from snapshot.Hash when files were omitted or blanked.
                var postHash = ComputeHash(postFiles);
                return new ProfileImportResult(Ok: true, CurrentHash: postHash, Error: null, Message: "Imported.");
            }, System.Windows.Threading.DispatcherPriority.Background, cancellationToken).Task;
        }

        /// <summary>
        /// Sorts entries by key case-insensitively, concatenates each as key, newline, value,
        /// newline, encodes the result as UTF-8 and returns SHA-256 as 64 lowercase hex characters.
        /// For example, a single entry lists.json with value [] hashes the bytes of
        /// "lists.json\n[]\n". Sorting makes the result independent of dictionary insertion order.
        /// </summary>
        private static string ComputeHash(IReadOnlyDictionary<string, string> files)
        {
            using var sha = SHA256.Create();
            var ordered = files.OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder();
            foreach (var kvp in ordered)
            {
                sb.Append(kvp.Key).Append('\n').Append(kvp.Value).Append('\n');
            }

            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            var hash = sha.ComputeHash(bytes);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }

    public sealed class PluginsState
    {
        public HashSet<string> EnabledPluginIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class PluginsStateStorage
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        private readonly string _path;

        public PluginsStateStorage(string path)
        {
            _path = path;
        }

        /// <summary>
        /// A missing file, an I/O failure, invalid JSON or a JSON null all yield an empty state, so
        /// callers never receive null.
        /// </summary>
        public PluginsState Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return new PluginsState();
                }

                var json = File.ReadAllText(_path);
                return JsonSerializer.Deserialize<PluginsState>(json, JsonOptions) ?? new PluginsState();
            }
            catch
            {
                return new PluginsState();
            }
        }

        /// <summary>
        /// Creates the parent directory and overwrites the whole file; failures are swallowed, so
        /// the state may not persist without any signal to the caller.
        /// </summary>
        public void Save(PluginsState state)
        {
            try
            {
                AppStoragePaths.EnsureParentDirectory(_path);
                var json = JsonSerializer.Serialize(state, JsonOptions);
                File.WriteAllText(_path, json);
            }
            catch
            {
                // ignore persistence errors; plugin UI state should not crash app
            }
        }
    }

    /// <summary>
    /// Raid events pass through a time-window duplicate filter; the other event kinds are relayed
    /// to subscribers immediately.
    /// </summary>
    internal sealed class PluginTwitchEventFeedService : ITwitchEventFeedService
    {
        /// <summary>
        /// A raid from the same raider within this span of the last published one is dropped.
        /// </summary>
        private static readonly TimeSpan RaidDedupWindow = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Maps a normalized raider key to the time its raid was last published; it is only read or
        /// changed while holding _raidGate.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _recentRaiders = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _raidGate = new();

        public event EventHandler<PluginRaidEventArgs>? Raided;
        public event EventHandler<PluginFollowEventArgs>? Followed;
        public event EventHandler<PluginSubscriptionEventArgs>? Subscribed;
        public event EventHandler<PluginSubscriptionGiftEventArgs>? GiftedSubscription;
        public event EventHandler<PluginCheerEventArgs>? Cheered;

        public void PublishRaid(PluginRaidEventArgs args)
        {
            if (!ShouldPublishRaid(args))
            {
                return;
            }

            Raided?.Invoke(this, args);
        }

        /// <summary>
        /// Follows, subscriptions, gifts and cheers have no deduplication, and each one raised
        /// reaches every current subscriber.
        /// </summary>
        public void PublishFollow(PluginFollowEventArgs args) => Followed?.Invoke(this, args);

        public void PublishSubscription(PluginSubscriptionEventArgs args) => Subscribed?.Invoke(this, args);

        public void PublishGiftSubscription(PluginSubscriptionGiftEventArgs args) => GiftedSubscription?.Invoke(this, args);

        public void PublishCheer(PluginCheerEventArgs args) => Cheered?.Invoke(this, args);

        private bool ShouldPublishRaid(PluginRaidEventArgs args)
        {
            var key = NormalizeRaidKey(args);
            if (string.IsNullOrWhiteSpace(key))
            {
                // Raids with no usable raider name are always published and are never recorded.
                return true;
            }

            var now = DateTimeOffset.UtcNow;
            lock (_raidGate)
            {
                var cutoff = now - RaidDedupWindow;
                var stale = new List<string>();
                foreach (var entry in _recentRaiders)
                {
                    if (entry.Value < cutoff)
                    {
                        stale.Add(entry.Key);
                    }
                }

                foreach (var staleKey in stale)
                {
                    _recentRaiders.Remove(staleKey);
                }

                // Only published raids update the timestamp, so dropped repeats do not extend the
                // window.
                if (_recentRaiders.TryGetValue(key, out var lastSeen) && now - lastSeen < RaidDedupWindow)
                {
                    return false;
                }

                _recentRaiders[key] = now;
                return true;
            }
        }

        /// <summary>
        /// Prefers the login and falls back to the display name, then trims it and strips leading @
        /// characters; case differences are absorbed by the dictionary's comparer.
        /// </summary>
        private static string NormalizeRaidKey(PluginRaidEventArgs args)
        {
            var login = !string.IsNullOrWhiteSpace(args.RaiderLogin) ? args.RaiderLogin : args.RaiderDisplayName;
            return login?.Trim().TrimStart('@') ?? string.Empty;
        }
    }

    /// <summary>
    /// Each simulate call is forwarded unchanged to the delegate given at construction, and the
    /// delegate's task is returned; no arguments are checked here.
    /// </summary>
    internal sealed class PluginTwitchEventSimulatorService : ITwitchEventSimulatorService
    {
        private readonly Func<SimulatedRaid, CancellationToken, Task> _raid;
        private readonly Func<SimulatedBits, CancellationToken, Task> _bits;
        private readonly Func<SimulatedSub, CancellationToken, Task> _sub;
        private readonly Func<SimulatedHypeTrain, CancellationToken, Task> _hypeTrain;

        public PluginTwitchEventSimulatorService(
            Func<SimulatedRaid, CancellationToken, Task> raid,
            Func<SimulatedBits, CancellationToken, Task> bits,
            Func<SimulatedSub, CancellationToken, Task> sub,
            Func<SimulatedHypeTrain, CancellationToken, Task> hypeTrain)
        {
            _raid = raid;
            _bits = bits;
            _sub = sub;
            _hypeTrain = hypeTrain;
        }

        public Task SimulateRaidAsync(SimulatedRaid raid, CancellationToken cancellationToken = default)
            => _raid(raid, cancellationToken);

        public Task SimulateBitsAsync(SimulatedBits bits, CancellationToken cancellationToken = default)
            => _bits(bits, cancellationToken);

        public Task SimulateSubAsync(SimulatedSub sub, CancellationToken cancellationToken = default)
            => _sub(sub, cancellationToken);

        public Task SimulateHypeTrainAsync(SimulatedHypeTrain hypeTrain, CancellationToken cancellationToken = default)
            => _hypeTrain(hypeTrain, cancellationToken);
    }
}
