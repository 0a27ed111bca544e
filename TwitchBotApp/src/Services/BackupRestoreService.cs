/*
 * Packs every file under the app data directory into a zip archive with a JSON manifest, and
 * restores such an archive by replacing that directory. CreateBackup walks the directory
 * recursively, stores each file under its forward-slash relative path and adds the manifest as the
 * last entry. RestoreBackup first extracts the entries into a new temporary folder, skipping the
 * manifest. ApplyRestore then moves the current data directory aside as a timestamped sibling and
 * copies the extracted tree in its place, trying to move the old directory back if any step fails.
 * The temporary folder is deleted afterwards whether or not the restore succeeded.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Globalization;

namespace TwitchBotApp.Services
{
    public sealed class BackupRestoreService
    {
        /// <summary>
        /// Root of the data that is backed up and restored. ApplyRestore also uses its parent
        /// directory as the place for the moved-aside copy.
        /// </summary>
        private readonly string _dataDirectory;
        /// <summary>
        /// Name of the manifest entry at the archive root. Restore skips any entry with this name
        /// (case-insensitive), so a root-level data file with the same relative name is not
        /// restored.
        /// </summary>
        private const string ManifestFileName = "dalberio-backup-manifest.json";

        public BackupRestoreService(string? dataDirectory = null)
        {
            // A null argument falls back to the application's data directory.
            _dataDirectory = dataDirectory ?? AppStoragePaths.GetDataDirectory();
        }

        public void CreateBackup(string destinationFilePath)
        {
            if (string.IsNullOrWhiteSpace(destinationFilePath))
            {
                throw new ArgumentException("Destination file path is required.", nameof(destinationFilePath));
            }

            // An empty data directory is created so that a first backup still succeeds, producing
            // an archive that holds only the manifest.
            var dataDir = _dataDirectory;
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }

            var destinationDir = Path.GetDirectoryName(destinationFilePath);
            if (!string.IsNullOrWhiteSpace(destinationDir) && !Directory.Exists(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }

            // Any existing archive is removed first because the stream below opens with
            // FileMode.CreateNew, which throws if the file already exists.
            if (File.Exists(destinationFilePath))
            {
                File.Delete(destinationFilePath);
            }

            // ToList takes one snapshot of the listing, and that snapshot drives both the archive
            // entries and the manifest's count and names.
            var files = Directory.EnumerateFiles(dataDir, "*", SearchOption.AllDirectories)
                .Select(path => new { FullPath = path, RelativePath = Path.GetRelativePath(dataDir, path) })
                .ToList();

            using var backupStream = new FileStream(destinationFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            using var archive = new ZipArchive(backupStream, ZipArchiveMode.Create);

            var destinationFullPath = Path.GetFullPath(destinationFilePath);
            foreach (var file in files)
            {
                var fullPath = Path.GetFullPath(file.FullPath);
                // Skips the archive being written if it appears in the listing, so the zip never
                // tries to read its own output.
                if (string.Equals(fullPath, destinationFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Zip entry names use forward slashes, so a Windows relative path such as
                // "logs\chat.txt" is stored as "logs/chat.txt".
                var entryPath = file.RelativePath.Replace('\\', '/');
                var entry = archive.CreateEntry(entryPath, CompressionLevel.Optimal);
                entry.LastWriteTime = File.GetLastWriteTimeUtc(fullPath);

                // FileShare.ReadWrite lets the copy go ahead while another handle still has the
                // file open for writing.
                using var source = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var target = entry.Open();
                source.CopyTo(target);
            }

            // The manifest lists the names sorted ordinal-ignore-case. Restore never reads it
            // back, because it skips this entry.
            var manifest = new BackupManifest
            {
                CreatedUtc = DateTimeOffset.UtcNow,
                DataDirectory = dataDir,
                FileCount = files.Count,
                Files = files
                    .Select(f => f.RelativePath.Replace('\\', '/'))
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };

            var manifestEntry = archive.CreateEntry(ManifestFileName, CompressionLevel.Optimal);
            // The using declarations dispose in reverse order, so this entry stream closes before
            // the archive writes its central directory on disposal.
            using var manifestStream = manifestEntry.Open();
            JsonSerializer.Serialize(manifestStream, manifest, new JsonSerializerOptions { WriteIndented = true });
        }

        public void RestoreBackup(string backupFilePath)
        {
            if (string.IsNullOrWhiteSpace(backupFilePath))
            {
                throw new ArgumentException("Backup file path is required.", nameof(backupFilePath));
            }

            if (!File.Exists(backupFilePath))
            {
                throw new FileNotFoundException("Backup file does not exist.", backupFilePath);
            }

            // The GUID in "N" format (32 hex digits, no dashes) gives each restore its own
            // temporary folder.
            var extractDir = Path.Combine(Path.GetTempPath(), $"DalbeRioRestore_{Guid.NewGuid():N}");
            Directory.CreateDirectory(extractDir);
            try
            {
                using (var archive = ZipFile.OpenRead(backupFilePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        if (string.IsNullOrWhiteSpace(entry.FullName))
                        {
                            continue;
                        }

                        var relativePath = entry.FullName.Replace('\\', '/');
                        // Rejects entries whose normalized path contains "../" or is rooted. The
                        // exception stops the restore before ApplyRestore runs, so the live data
                        // directory is left untouched.
                        if (relativePath.Contains("../", StringComparison.Ordinal) || Path.IsPathRooted(relativePath))
                        {
                            throw new InvalidDataException("Backup contains an invalid entry path.");
                        }

                        if (string.Equals(relativePath, ManifestFileName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Converts the stored forward slashes back to the platform separator
                        // before writing to disk.
                        var destinationPath = Path.Combine(extractDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
                        var destinationDir = Path.GetDirectoryName(destinationPath);
                        if (!string.IsNullOrWhiteSpace(destinationDir) && !Directory.Exists(destinationDir))
                        {
                            Directory.CreateDirectory(destinationDir);
                        }

                        // In a zip, a name ending in "/" marks a directory. Such entries become
                        // empty folders instead of files.
                        if (relativePath.EndsWith("/", StringComparison.Ordinal))
                        {
                            Directory.CreateDirectory(destinationPath);
                            continue;
                        }

                        using var source = entry.Open();
                        // FileMode.Create overwrites, so if the archive holds two entries with the
                        // same name, the later one wins.
                        using var target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
                        source.CopyTo(target);
                    }
                }

                // The live data is touched only after the whole archive has been extracted, so a
                // corrupt zip fails with the current data still in place.
                ApplyRestore(extractDir);
            }
            finally
            {
                // Errors during cleanup are swallowed so they neither hide the original exception
                // nor turn a successful restore into a failure.
                try
                {
                    if (Directory.Exists(extractDir))
                    {
                        Directory.Delete(extractDir, recursive: true);
                    }
                }
                catch
                {
                    // best effort cleanup
                }
            }
        }

        private void ApplyRestore(string extractedDirectory)
        {
            var targetDataDir = _dataDirectory;
            // A directory at a filesystem root has no parent, so there is nowhere to put the aside
            // copy and the restore is refused.
            var parentDir = Directory.GetParent(targetDataDir)?.FullName;
            if (string.IsNullOrWhiteSpace(parentDir))
            {
                throw new InvalidOperationException("Unable to locate the application data directory.");
            }

            string? rollbackDir = null;
            var createdTarget = false;
            // The stamp uses local time to the second in the form yyyyMMdd_HHmmss. Two restores in
            // the same second produce the same name, which is why an existing folder with that
            // name is deleted below.
            var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var restoreBackupDir = Path.Combine(parentDir, "DalbeRio.RestoreBackup." + timestamp);

            try
            {
                if (Directory.Exists(targetDataDir))
                {
                    if (Directory.Exists(restoreBackupDir))
                    {
                        Directory.Delete(restoreBackupDir, recursive: true);
                    }

                    // Moving instead of copying keeps the old data intact for rollback.
                    // rollbackDir is set only after the move succeeds. On success the aside folder
                    // stays in the parent directory.
                    Directory.Move(targetDataDir, restoreBackupDir);
                    rollbackDir = restoreBackupDir;
                }

                // createdTarget marks the new directory as belonging to this restore, so the
                // rollback may delete it.
                Directory.CreateDirectory(targetDataDir);
                createdTarget = true;
                CopyDirectory(extractedDirectory, targetDataDir);
            }
            catch
            {
                // roll back if a target directory existed before failure
                try
                {
                    // The partial new directory must be removed first, because Directory.Move
                    // fails when the destination already exists.
                    if (createdTarget && Directory.Exists(targetDataDir))
                    {
                        Directory.Delete(targetDataDir, recursive: true);
                    }

                    if (!string.IsNullOrWhiteSpace(rollbackDir) && Directory.Exists(rollbackDir))
                    {
                        Directory.Move(rollbackDir, targetDataDir);
                    }
                }
                catch
                {
                    // no-op
                }
                // The original exception is rethrown even if rollback itself failed and was
                // swallowed above.
                throw;
            }
        }

        /// <summary>
        /// Creates every subdirectory first so empty folders are reproduced. It then copies each
        /// file, overwriting any file already present at the destination.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destinationDir)
        {
            var directories = Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories);
            foreach (var dir in directories)
            {
                var rel = Path.GetRelativePath(sourceDir, dir);
                Directory.CreateDirectory(Path.Combine(destinationDir, rel));
            }

            var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var rel = Path.GetRelativePath(sourceDir, file);
                var destinationFile = Path.Combine(destinationDir, rel);
                var destinationParent = Path.GetDirectoryName(destinationFile);
                if (!string.IsNullOrWhiteSpace(destinationParent) && !Directory.Exists(destinationParent))
                {
                    Directory.CreateDirectory(destinationParent);
                }

                File.Copy(file, destinationFile, overwrite: true);
            }
        }

        /// <summary>
        /// Shape of the manifest JSON written into each archive.
        /// </summary>
        private sealed class BackupManifest
        {
            public DateTimeOffset CreatedUtc { get; set; }
            public int FileCount { get; set; }
            public string DataDirectory { get; set; } = string.Empty;
            public List<string> Files { get; set; } = new();
        }
    }
}
