/*
 * Installs, discovers, enables and disables plugins that live as subfolders of a "plugins"
 * directory under the app data directory, and exposes them to the UI as observable collections. An
 * install from a folder or a zip reads manifest.json and refuses an id whose plugin is loaded. It
 * then backs up non-binary files from any existing copy, replaces the folder, copies the package
 * in, puts back backed-up files the package did not supply, and calls Discover to rebuild the
 * installed list. Enabled ids are kept in plugins.json through the state storage and saved on
 * every toggle and uninstall. Enabling loads the entry assembly into its own load context and
 * hands the plugin a context carrying the host services, a logger, and navigation and command
 * registries; disabling tears these down and unloads the context. Changes to the collections and
 * to plugin status are marshalled onto the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TwitchBotApp.Models;
using TwitchBotApp.PluginSdk;

namespace TwitchBotApp.Services
{
    /// <summary>
    /// Holds one instance of each host service and passes those same instances to every plugin it
    /// loads; the three private collections are the only storage behind the public read-only views.
    /// </summary>
    public sealed class PluginManager
    {
        /// <summary>
        /// Highest plugin API version accepted; EnableAsync also accepts 3, 4 and 5 as literals, so
        /// changing this constant alone does not drop the older versions.
        /// </summary>
        private const int SupportedApiVersion = 6;

        private readonly string _pluginsRoot;
        private readonly PluginsStateStorage _stateStorage;
        /// <summary>
        /// Loaded once in the constructor and then changed in place; every change to
        /// EnabledPluginIds is followed by a Save so the file matches memory.
        /// </summary>
        private readonly PluginsState _state;
        private readonly IObsService _obs;
        private readonly IObsAudioService _obsAudio;
        private readonly IHotkeyService _hotkeys;
        private readonly ITwitchPredictionsService _predictions;
        private readonly ICustomCommandAdminService _commandsAdmin;
        private readonly IProfileSyncService _profileSync;
        private readonly IChatService _chat;
        private readonly ITwitchEventSimulatorService _twitchEvents;
        private readonly ITwitchEventFeedService _twitchEventFeed;
        /// <summary>
        /// One router shared by all loaded plugins: each plugin's PluginCommandRegistry registers
        /// into it, and every incoming chat message is dispatched through it.
        /// </summary>
        private readonly PluginCommandRouter _commandRouter = new PluginCommandRouter();

        /// <summary>
        /// Rebuilt by Discover on each scan; entries are reused by directory, so a loaded plugin
        /// keeps its runtime across rescans.
        /// </summary>
        private readonly ObservableCollection<PluginInstallation> _installed = new();
        /// <summary>
        /// Pages whose section is not Automation go here, the rest go to _automationNavItems; both
        /// lists stay sorted by Order and then Title through InsertNavItem.
        /// </summary>
        private readonly ObservableCollection<PluginNavItem> _navItems = new();
        private readonly ObservableCollection<PluginNavItem> _automationNavItems = new();

        public PluginManager(
            IObsService obs,
            IObsAudioService obsAudio,
            IHotkeyService hotkeys,
            ITwitchPredictionsService predictions,
            ICustomCommandAdminService commandsAdmin,
            IProfileSyncService profileSync,
            IChatService chat,
            ITwitchEventSimulatorService twitchEvents,
            ITwitchEventFeedService twitchEventFeed)
        {
            _obs = obs;
            _obsAudio = obsAudio;
            _hotkeys = hotkeys;
            _predictions = predictions;
            _commandsAdmin = commandsAdmin;
            _profileSync = profileSync;
            _chat = chat;
            _twitchEvents = twitchEvents;
            _twitchEventFeed = twitchEventFeed;
            _pluginsRoot = Path.Combine(AppStoragePaths.GetDataDirectory(), "plugins");
            // Created up front so the GetDirectories call in Discover does not throw on a first
            // run with no plugins folder.
            Directory.CreateDirectory(_pluginsRoot);
            _stateStorage = new PluginsStateStorage(AppStoragePaths.GetDataFile("plugins.json"));
            // State is loaded before any Discover, because Discover reads EnabledPluginIds to mark
            // plugins enabled.
            _state = _stateStorage.Load();
            // The read-only wrappers are views over the private collections, so later adds and
            // removes show up through them without reassigning the properties.
            InstalledPlugins = new ReadOnlyObservableCollection<PluginInstallation>(_installed);
            NavigationItems = new ReadOnlyObservableCollection<PluginNavItem>(_navItems);
            AutomationNavigationItems = new ReadOnlyObservableCollection<PluginNavItem>(_automationNavItems);
        }

        public ReadOnlyObservableCollection<PluginInstallation> InstalledPlugins { get; }
        public ReadOnlyObservableCollection<PluginNavItem> NavigationItems { get; }
        public ReadOnlyObservableCollection<PluginNavItem> AutomationNavigationItems { get; }

        /// <summary>
        /// Raised synchronously on whatever thread logged, whether a plugin thread, the chat router
        /// or an enable or disable failure; it is not marshalled to the dispatcher.
        /// </summary>
        public event EventHandler<PluginLogEntry>? PluginLog;

        /// <summary>
        /// Raised at the end of every Discover; when an Application exists this is on the UI
        /// thread, because Discover marshals itself there.
        /// </summary>
        public event EventHandler? PluginsChanged;

        public string PluginsRootDirectory => _pluginsRoot;

        /// <summary>
        /// Every chat message goes to the shared router; RaiseLog is passed so anything the router
        /// reports reaches PluginLog.
        /// </summary>
        public Task HandleChatMessageAsync(TwitchChatMessage message)
        {
            return _commandRouter.TryHandleAsync(message, RaiseLog);
        }

        /// <summary>
        /// A blank path returns null, an existing .zip file or directory is installed, and anything
        /// else, including a non-zip file, throws. The result is the installation found after
        /// rescanning the target folder.
        /// </summary>
        public async Task<PluginInstallation?> InstallAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            if (File.Exists(path) && string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                return await InstallFromZipAsync(path);
            }

            if (Directory.Exists(path))
            {
                return await InstallFromDirectoryAsync(path);
            }

            throw new InvalidOperationException("Drop a plugin folder or a .zip file.");
        }

        public async Task<bool> UninstallAsync(PluginInstallation? plugin)
        {
            if (plugin == null)
            {
                return false;
            }

            // Disabling first unloads the plugin's load context and removes its id from state
            // before its folder is deleted.
            if (plugin.IsLoaded || plugin.IsEnabled)
            {
                await ToggleEnabledAsync(plugin, false).ConfigureAwait(false);
            }

            try
            {
                if (Directory.Exists(plugin.Directory))
                {
                    Directory.Delete(plugin.Directory, true);
                }
            }
            catch (Exception ex)
            {
                // On a delete failure the plugin stays in the list with an Error status and false
                // is returned without a rescan; if it had been loaded or enabled, it has already
                // been disabled and its id removed from state.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    plugin.LastError = ex.Message;
                    plugin.Status = "Error";
                });
                return false;
            }

            // The id is removed even if it was never enabled; the rescan then drops the deleted
            // folder from InstalledPlugins.
            _state.EnabledPluginIds.Remove(plugin.Id);
            _stateStorage.Save(_state);
            Discover();
            return true;
        }

        /// <summary>
        /// Installs from an unpacked folder that holds manifest.json at its top level.
        /// </summary>
        private async Task<PluginInstallation?> InstallFromDirectoryAsync(string sourceDirectory)
        {
            var manifestPath = Path.Combine(sourceDirectory, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                throw new InvalidOperationException("Folder is missing manifest.json.");
            }

            var manifest = ReadManifest(manifestPath);
            if (manifest == null)
            {
                throw new InvalidOperationException("Invalid manifest.json.");
            }

            // Checked before any file is touched, so the folder of a loaded plugin is never
            // replaced.
            EnsureInstallable(manifest.Id);

            var targetName = string.IsNullOrWhiteSpace(manifest.Id) ? Path.GetFileName(sourceDirectory) : manifest.Id;
            if (string.IsNullOrWhiteSpace(targetName))
            {
                targetName = "plugin";
            }

            var targetDirectory = GetPluginDirectory(targetName);

            // If the user dropped the plugin folder that already lives in _pluginsRoot,
            // we just re-scan instead of trying to copy onto itself.
            if (PathsEqual(sourceDirectory, targetDirectory))
            {
                Discover();
                return _installed.FirstOrDefault(p => string.Equals(p.Directory, targetDirectory, StringComparison.OrdinalIgnoreCase));
            }

            // The order matters: the backup must be taken before SafeReplaceDirectory empties the
            // folder, and the restore must come after the copy so that files from the package win.
            var backupDirectory = BackupPluginData(targetDirectory);
            SafeReplaceDirectory(targetDirectory);
            await CopyDirectoryAsync(sourceDirectory, targetDirectory);
            RestorePluginData(backupDirectory, targetDirectory);

            Discover();
            return _installed.FirstOrDefault(p => string.Equals(p.Directory, targetDirectory, StringComparison.OrdinalIgnoreCase));
        }

        private async Task<PluginInstallation?> InstallFromZipAsync(string zipPath)
        {
            // A fresh GUID folder per install keeps the extraction separate from any other
            // install's temporary files.
            var tempRoot = Path.Combine(Path.GetTempPath(), "DalbeRioPluginInstall", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            try
            {
                ZipFile.ExtractToDirectory(zipPath, tempRoot);

                // The first manifest.json found anywhere in the extracted tree marks the plugin
                // root, so a zip holding a single top-level folder installs the same way as a flat
                // one.
                var manifestPath = Directory.EnumerateFiles(tempRoot, "manifest.json", SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new InvalidOperationException("Zip is missing manifest.json.");

                var manifest = ReadManifest(manifestPath);
                if (manifest == null)
                {
                    throw new InvalidOperationException("Invalid manifest.json.");
                }

                EnsureInstallable(manifest.Id);

                // Only the folder containing the manifest is copied; other folders in the zip
                // beside it are left behind.
                var sourceDir = Path.GetDirectoryName(manifestPath) ?? tempRoot;
                var id = string.IsNullOrWhiteSpace(manifest.Id) ? Path.GetFileName(sourceDir) : manifest.Id;
                if (string.IsNullOrWhiteSpace(id))
                {
                    id = "plugin";
                }

                var targetDirectory = GetPluginDirectory(id);
                var backupDirectory = BackupPluginData(targetDirectory);
                SafeReplaceDirectory(targetDirectory);
                await CopyDirectoryAsync(sourceDir, targetDirectory);
                RestorePluginData(backupDirectory, targetDirectory);

                Discover();
                return _installed.FirstOrDefault(p => string.Equals(p.Directory, targetDirectory, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                // The extraction folder is removed whether the install succeeded or threw, and
                // failures during cleanup are ignored.
                try { Directory.Delete(tempRoot, true); } catch { }
            }
        }

        /// <summary>
        /// Throws on a blank id, or when an installation with the same id, compared
        /// case-insensitively, is loaded. An installation that is marked enabled but not loaded
        /// does not block the install.
        /// </summary>
        private void EnsureInstallable(string pluginId)
        {
            if (string.IsNullOrWhiteSpace(pluginId))
            {
                throw new InvalidOperationException("manifest.json is missing an id.");
            }

            var existing = _installed.FirstOrDefault(p => string.Equals(p.Id, pluginId, StringComparison.OrdinalIgnoreCase));
            if (existing is { IsLoaded: true })
            {
                throw new InvalidOperationException($"Plugin '{pluginId}' is currently enabled. Disable it before installing an update.");
            }
        }

        private string GetPluginDirectory(string baseName)
        {
            // Strips every character that is not valid in a file name, e.g. an id of "tools/timer"
            // becomes the folder "toolstimer"; an id made only of such characters falls back to
            // "plugin".
            var sanitized = new string(baseName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
            if (string.IsNullOrWhiteSpace(sanitized))
            {
                sanitized = "plugin";
            }

            return Path.Combine(_pluginsRoot, sanitized);
        }

        /// <summary>
        /// Compares full paths case-insensitively and ignores trailing separators, so "C:\p\foo\"
        /// equals "c:\P\foo"; if GetFullPath throws on a malformed path, the raw strings are
        /// compared instead.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            try
            {
                var l = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var r = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(l, r, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void SafeReplaceDirectory(string path)
        {
            // Tries the delete up to 8 times, sleeping 200 ms between tries, so at most 7 sleeps
            // (1.4 s) block the caller. Only IOException and UnauthorizedAccessException are
            // retried; other exceptions propagate.
            if (Directory.Exists(path))
            {
                var deleted = false;
                for (var attempt = 0; attempt < 8; attempt++)
                {
                    try
                    {
                        Directory.Delete(path, true);
                        deleted = true;
                        break;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }

                    if (attempt == 7) { break; }
                    System.Threading.Thread.Sleep(200);
                }

                if (!deleted)
                {
                    // Fall back to a quarantined rename so the install can still proceed.
                    // The retired folder is deleted in the background after a short delay.
                    var parent = Path.GetDirectoryName(path) ?? string.Empty;
                    var baseName = Path.GetFileName(path);
                    // The ".old." marker in the new name makes Discover skip this folder even if
                    // it still holds a manifest.json.
                    var quarantine = Path.Combine(parent, $"{baseName}.old.{Guid.NewGuid():N}");
                    try
                    {
                        Directory.Move(path, quarantine);
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await Task.Delay(2000).ConfigureAwait(false);
                                if (Directory.Exists(quarantine))
                                {
                                    Directory.Delete(quarantine, true);
                                }
                            }
                            catch { }
                        });
                    }
                    catch
                    {
                        // This is reached only when both the delete and the rename fail; the old
                        // folder and its contents are left where they are.
                        throw new IOException($"Unable to replace '{path}'. The plugin may still be in use. Disable it and try again.");
                    }
                }
            }

            // Every path that returns normally leaves an empty directory at the given path, ready
            // for the copy.
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Returns null on any read or parse failure, and also when the JSON is the literal null;
        /// property names are matched case-insensitively.
        /// </summary>
        private static PluginManifest? ReadManifest(string manifestPath)
        {
            try
            {
                var json = File.ReadAllText(manifestPath);
                return JsonSerializer.Deserialize<PluginManifest>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch
            {
                return null;
            }
        }

        private static Task CopyDirectoryAsync(string sourceDir, string destinationDir)
        {
            // Runs the recursive copy on the thread pool so the caller's thread is not blocked
            // during large copies.
            return Task.Run(() => CopyDirectoryRecursive(sourceDir, destinationDir));
        }

        private static void CopyDirectoryRecursive(string sourceDir, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                var destFile = Path.Combine(destinationDir, Path.GetFileName(file));
                // Overwriting is allowed, although after SafeReplaceDirectory the destination
                // starts out empty.
                File.Copy(file, destFile, true);
            }

            foreach (var sub in Directory.GetDirectories(sourceDir))
            {
                var destSub = Path.Combine(destinationDir, Path.GetFileName(sub));
                CopyDirectoryRecursive(sub, destSub);
            }
        }

        /// <summary>
        /// Copies only the files that ShouldPreserveFile keeps into a new temp folder. Returns null
        /// when there is no existing folder or when any copy fails; in that case the partial backup
        /// is removed and the update goes ahead without preserving data.
        /// </summary>
        private static string? BackupPluginData(string sourceDirectory)
        {
            if (!Directory.Exists(sourceDirectory))
            {
                return null;
            }

            var backupRoot = Path.Combine(Path.GetTempPath(), "DalbeRioPluginBackup", Guid.NewGuid().ToString("N"));
            try
            {
                CopyDirectoryPreservingData(sourceDirectory, backupRoot);
                return backupRoot;
            }
            catch
            {
                try
                {
                    if (Directory.Exists(backupRoot))
                    {
                        Directory.Delete(backupRoot, true);
                    }
                }
                catch { }
                return null;
            }
        }

        private static void RestorePluginData(string? backupDirectory, string targetDirectory)
        {
            if (string.IsNullOrWhiteSpace(backupDirectory) || !Directory.Exists(backupDirectory))
            {
                return;
            }

            try
            {
                // Restore only user content that existed before the update.
                // Existing files in the update package win (manifest/binaries/new assets).
                foreach (var sourcePath in Directory.EnumerateFiles(backupDirectory, "*", SearchOption.AllDirectories))
                {
                    // For example, a backed-up "settings/user.json" is copied to
                    // "<target>/settings/user.json", and its subfolder is created, only if the new
                    // package did not supply that file.
                    var relativePath = Path.GetRelativePath(backupDirectory, sourcePath);
                    var destinationPath = Path.Combine(targetDirectory, relativePath);
                    if (!File.Exists(destinationPath))
                    {
                        var destinationDir = Path.GetDirectoryName(destinationPath);
                        if (!string.IsNullOrWhiteSpace(destinationDir))
                        {
                            Directory.CreateDirectory(destinationDir);
                        }

                        File.Copy(sourcePath, destinationPath, false);
                    }
                }
            }
            finally
            {
                try
                {
                    // The backup is deleted even if a copy above throws; that exception then
                    // propagates out of the install before Discover runs.
                    Directory.Delete(backupDirectory, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Same recursion as CopyDirectoryRecursive but filtered through ShouldPreserveFile;
        /// subfolders are created in the backup even when none of their files are kept.
        /// </summary>
        private static void CopyDirectoryPreservingData(string sourceDir, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                if (!ShouldPreserveFile(file))
                {
                    continue;
                }
                var destFile = Path.Combine(destinationDir, Path.GetFileName(file));
                File.Copy(file, destFile, true);
            }

            foreach (var sub in Directory.GetDirectories(sourceDir))
            {
                var destSub = Path.Combine(destinationDir, Path.GetFileName(sub));
                CopyDirectoryPreservingData(sub, destSub);
            }
        }

        /// <summary>
        /// Treats everything except the manifest and build output as user data to carry across
        /// updates. For example "config.json" is kept, while "Plugin.dll", "Plugin.pdb" and
        /// "Plugin.deps.json" are dropped.
        /// </summary>
        private static bool ShouldPreserveFile(string path)
        {
            var fileName = Path.GetFileName(path);
            if (string.Equals(fileName, "manifest.json", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var ext = Path.GetExtension(path);
            if (string.Equals(ext, ".dll", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".pdb", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (fileName.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) ||
                fileName.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// When called off the UI thread, it re-runs itself there synchronously through Invoke and
        /// returns; with no Application it runs on the calling thread.
        /// </summary>
        public void Discover()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(Discover);
                return;
            }

            // Keyed by directory so the scan can reuse the same installation object, and with it
            // any attached runtime, for folders that are still present.
            var existing = _installed.ToDictionary(p => p.Directory, StringComparer.OrdinalIgnoreCase);
            var discovered = new List<PluginInstallation>();
            var byId = new Dictionary<string, PluginInstallation>(StringComparer.OrdinalIgnoreCase);

            foreach (var directory in Directory.GetDirectories(_pluginsRoot))
            {
                // Leftover quarantined or backup folders (e.g. "foo.old.<hex>" or
                // "foo.manual-backup-<timestamp>") can still contain a manifest.json that maps
                // to the same plugin id, which would otherwise be flagged as a duplicate. Skip
                // anything that carries one of those backup markers.
                if (IsPluginBackupDirectoryName(Path.GetFileName(directory)))
                {
                    continue;
                }

                var manifestPath = Path.Combine(directory, "manifest.json");
                if (!File.Exists(manifestPath))
                {
                    continue;
                }

                if (!existing.TryGetValue(directory, out var install))
                {
                    install = new PluginInstallation(directory, manifestPath);
                }

                // The manifest is re-read on every scan so edits on disk show up in the list.
                install.LoadManifest();

                // The first folder seen with a given id wins, in GetDirectories order. A later
                // folder with the same id is forced off, and its status is overwritten only when
                // it is not loaded, so a running duplicate keeps its runtime.
                if (byId.TryGetValue(install.Id, out var existingById) &&
                    !string.Equals(existingById.Directory, install.Directory, StringComparison.OrdinalIgnoreCase))
                {
                    install.IsEnabled = false;
                    if (!install.IsLoaded)
                    {
                        install.Status = "Duplicate";
                        install.LastError = $"Duplicate plugin id '{install.Id}'. Remove one of the folders under '{_pluginsRoot}'.";
                    }
                    discovered.Add(install);
                    continue;
                }

                byId[install.Id] = install;
                // Marked enabled if it is running or its id is in the persisted state;
                // RestoreEnabledAsync relies on this flag.
                install.IsEnabled = install.IsLoaded || _state.EnabledPluginIds.Contains(install.Id);
                discovered.Add(install);
            }

            // Clears and re-adds in name order, case-insensitively; installations whose folders
            // were not found in this scan are dropped from the list.
            _installed.Clear();
            foreach (var plugin in discovered.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                _installed.Add(plugin);
            }

            PluginsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Matches names such as "foo.old.&lt;hex&gt;" created by SafeReplaceDirectory, or any name
        /// containing ".manual-backup-".
        /// </summary>
        private static bool IsPluginBackupDirectoryName(string directoryName)
        {
            if (string.IsNullOrWhiteSpace(directoryName))
            {
                return false;
            }
            return directoryName.Contains(".old.", StringComparison.OrdinalIgnoreCase) ||
                   directoryName.Contains(".manual-backup-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Enables plugins one at a time; EnableAsync catches its own errors, so one failing plugin
        /// does not stop the rest.
        /// </summary>
        public async Task RestoreEnabledAsync()
        {
            foreach (var plugin in _installed.Where(p => p.IsEnabled))
            {
                await EnableAsync(plugin).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The choice is saved before loading, so a plugin that then fails to load stays enabled in
        /// state and is tried again by RestoreEnabledAsync.
        /// </summary>
        public async Task ToggleEnabledAsync(PluginInstallation plugin, bool enabled)
        {
            if (enabled)
            {
                plugin.IsEnabled = true;
                _state.EnabledPluginIds.Add(plugin.Id);
                _stateStorage.Save(_state);
                await EnableAsync(plugin).ConfigureAwait(false);
            }
            else
            {
                plugin.IsEnabled = false;
                _state.EnabledPluginIds.Remove(plugin.Id);
                _stateStorage.Save(_state);
                await DisableAsync(plugin).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Does nothing if the plugin is already loaded. Every failure below is caught and reported
        /// as status Error with a log entry, and IsEnabled is left unchanged.
        /// </summary>
        private async Task EnableAsync(PluginInstallation plugin)
        {
            if (plugin.IsLoaded)
            {
                return;
            }

            await Application.Current.Dispatcher.InvokeAsync(() => plugin.Status = "Loading...");
            await Application.Current.Dispatcher.InvokeAsync(() => plugin.LastError = null);

            try
            {
                // Refuses to load when a different folder with the same id is already loaded,
                // since both would register pages and commands under one id.
                if (_installed.Any(p => p.IsLoaded && string.Equals(p.Id, plugin.Id, StringComparison.OrdinalIgnoreCase) && !string.Equals(p.Directory, plugin.Directory, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException($"Duplicate plugin id '{plugin.Id}' is already loaded. Remove the extra folder(s) under '{_pluginsRoot}'.");
                }

                // The manifest is reloaded so edits made since the last scan apply to this load.
                plugin.LoadManifest();
                if (plugin.Manifest == null)
                {
                    throw new InvalidOperationException("Missing or invalid manifest.json.");
                }

                // Accepts API versions 3, 4, 5 and SupportedApiVersion; for example, a manifest
                // with 2 or 7 is rejected here.
                if (plugin.Manifest.ApiVersion != 3 && plugin.Manifest.ApiVersion != 4 && plugin.Manifest.ApiVersion != 5 && plugin.Manifest.ApiVersion != SupportedApiVersion)
                {
                    throw new InvalidOperationException($"Unsupported plugin API version {plugin.Manifest.ApiVersion}. This DalbeRio build supports API versions 3, 4, 5, and {SupportedApiVersion}.");
                }

                var entryAssemblyPath = Path.Combine(plugin.Directory, plugin.Manifest.EntryAssembly);
                if (!File.Exists(entryAssemblyPath))
                {
                    throw new FileNotFoundException("Plugin entry assembly not found.", entryAssemblyPath);
                }

                // Each plugin gets its own load context so that its assemblies can be unloaded
                // when it is disabled.
                var alc = new PluginLoadContext(entryAssemblyPath);
                Assembly loadedAssembly = alc.LoadFromAssemblyPath(entryAssemblyPath);
                // With throwOnError set, a missing type throws here, and the outer catch reports
                // it.
                Type? entryType = loadedAssembly.GetType(plugin.Manifest.EntryType, throwOnError: true);

                if (entryType == null)
                {
                    throw new InvalidOperationException($"Unable to locate plugin type '{plugin.Manifest.EntryType}'.");
                }

                if (!typeof(IDalbeRioPlugin).IsAssignableFrom(entryType))
                {
                    throw new InvalidOperationException($"Plugin type '{plugin.Manifest.EntryType}' does not implement IDalbeRioPlugin.");
                }

                // The plugin type needs a public parameterless constructor; otherwise
                // CreateInstance throws, and the failure is reported the same way.
                var instance = (IDalbeRioPlugin)Activator.CreateInstance(entryType)!;
                var cancellation = new CancellationTokenSource();
                var logger = new PluginLogger(plugin.Id, RaiseLog);
                // The registry calls back into RegisterNavItem and UnregisterNavItem, so plugin
                // pages land in the shared collections on the UI thread.
                var nav = new PluginNavigationRegistry(plugin.Id, RegisterNavItem, UnregisterNavItem);
                var commands = new PluginCommandRegistry(plugin.Id, _commandRouter);
                var context = new PluginContext(plugin.ToInfo(), plugin.Directory, cancellation.Token, logger, nav, _obs, _obsAudio, _hotkeys, commands, _predictions, _commandsAdmin, _profileSync, _chat, _twitchEvents, _twitchEventFeed);

                try
                {
                    instance.Initialize(context);
                    instance.Start();
                }
                catch
                {
                    // The rollback cancels the token first so that background work started by the
                    // plugin sees the stop. It then removes pages and commands, disposes the
                    // instance with errors ignored, unloads the context, and rethrows to the outer
                    // catch.
                    cancellation.Cancel();
                    nav.DisposeAll();
                    commands.DisposeAll();
                    try { instance.Dispose(); } catch { }
                    cancellation.Dispose();
                    alc.Unload();
                    throw;
                }

                // The runtime is attached only after Initialize and Start both succeed; if either
                // throws, the plugin stays unloaded, and pages or commands it registered before
                // throwing are removed above.
                plugin.AttachRuntime(new PluginRuntime(alc, instance, cancellation, nav, commands));
                await Application.Current.Dispatcher.InvokeAsync(() => plugin.Status = "Enabled");
                await Application.Current.Dispatcher.InvokeAsync(() => plugin.LastError = null);
            }
            catch (Exception ex)
            {
                // Reaching here leaves the plugin unloaded; its status becomes Error and the full
                // exception text goes to PluginLog.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    plugin.Status = "Error";
                    plugin.LastError = ex.Message;
                });
                RaiseLog(new PluginLogEntry(plugin.Id, "error", ex.ToString()));
            }
        }

        private async Task DisableAsync(PluginInstallation plugin)
        {
            // A plugin that is not running only has its status set to Disabled.
            if (!plugin.IsLoaded || plugin.Runtime == null)
            {
                await Application.Current.Dispatcher.InvokeAsync(() => plugin.Status = "Disabled");
                return;
            }

            await Application.Current.Dispatcher.InvokeAsync(() => plugin.Status = "Disabling...");

            try
            {
                var runtime = plugin.Runtime;
                // The runtime is detached before teardown, so the installation stops reporting it
                // while its parts are disposed. Stop and Dispose errors are ignored so the unload
                // always proceeds.
                plugin.DetachRuntime();
                runtime.Cancellation.Cancel();
                runtime.Navigation.DisposeAll();
                runtime.Commands.DisposeAll();
                try { runtime.Instance.Stop(); } catch { }
                try { runtime.Instance.Dispose(); } catch { }
                runtime.Cancellation.Dispose();

                // The weak reference lets the loop below detect when the load context has actually
                // been collected.
                var weakAlc = new WeakReference(runtime.LoadContext);
                runtime.LoadContext.Unload();

                // AssemblyLoadContext can remain referenced briefly while runtime objects are finalized.
                for (var i = 0; i < 6 && weakAlc.IsAlive; i++)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    await Task.Delay(50).ConfigureAwait(false);
                }

                await Application.Current.Dispatcher.InvokeAsync(() => plugin.Status = "Disabled");
            }
            catch (Exception ex)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    plugin.Status = "Error";
                    plugin.LastError = ex.Message;
                });
                RaiseLog(new PluginLogEntry(plugin.Id, "error", ex.ToString()));
            }
        }

        private void RegisterNavItem(PluginNavItem item)
        {
            // Called through the plugin's navigation registry, possibly from a non-UI thread, so
            // the insert is marshalled synchronously onto the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var target = item.Section == PluginPageSection.Automation ? _automationNavItems : _navItems;
                InsertNavItem(target, item);
            });
        }

        private void UnregisterNavItem(string pluginId, string pageId)
        {
            // Both lists are searched because only the plugin and page ids are known when a page
            // is removed, not its section.
            Application.Current.Dispatcher.Invoke(() =>
            {
                RemoveNavItem(_navItems, pluginId, pageId);
                RemoveNavItem(_automationNavItems, pluginId, pageId);
            });
        }

        /// <summary>
        /// A linear scan inserts after every item that compares less than or equal, so ties keep
        /// registration order. For example, with Orders 10 and 20 "A" present, a new item with
        /// Order 20 titled "B" goes to index 2.
        /// </summary>
        private static void InsertNavItem(ObservableCollection<PluginNavItem> target, PluginNavItem item)
        {
            var index = 0;
            while (index < target.Count && CompareNavItems(target[index], item) <= 0)
            {
                index++;
            }

            target.Insert(index, item);
        }

        private static void RemoveNavItem(ObservableCollection<PluginNavItem> target, string pluginId, string pageId)
        {
            // Walks backwards so RemoveAt does not shift items that have not been checked yet;
            // every match is removed, not just the first.
            for (var i = target.Count - 1; i >= 0; i--)
            {
                if (string.Equals(target[i].PluginId, pluginId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(target[i].PageId, pageId, StringComparison.OrdinalIgnoreCase))
                {
                    target.RemoveAt(i);
                }
            }
        }

        private static int CompareNavItems(PluginNavItem left, PluginNavItem right)
        {
            // Sorts by Order ascending, then by Title compared case-insensitively.
            var orderComparison = left.Order.CompareTo(right.Order);
            return orderComparison != 0 ? orderComparison : string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A single sink that plugin loggers, the chat router and enable or disable failures all
        /// report through.
        /// </summary>
        private void RaiseLog(PluginLogEntry entry)
        {
            PluginLog?.Invoke(this, entry);
        }

        /// <summary>
        /// Tags every message with the plugin's id and a level string; the overload taking an
        /// exception appends the exception text on a new line.
        /// </summary>
        private sealed class PluginLogger : IPluginLogger
        {
            private readonly string _pluginId;
            private readonly Action<PluginLogEntry> _sink;

            public PluginLogger(string pluginId, Action<PluginLogEntry> sink)
            {
                _pluginId = pluginId;
                _sink = sink;
            }

            public void Info(string message) => _sink(new PluginLogEntry(_pluginId, "info", message));
            public void Warn(string message) => _sink(new PluginLogEntry(_pluginId, "warn", message));
            public void Error(string message) => _sink(new PluginLogEntry(_pluginId, "error", message));
            public void Error(string message, Exception exception) => _sink(new PluginLogEntry(_pluginId, "error", $"{message}\n{exception}"));
        }
    }
}
