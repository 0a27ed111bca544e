/*
 * Resolves per-user folders for the app's data and logs, and creates them on demand. Data sits in
 * an app-named folder under roaming ApplicationData and logs under LocalApplicationData. The
 * data-folder getters all go through GetDataDirectory and the log getters through
 * GetLogsDirectory, so the first access under each root moves a legacy-named folder into place
 * when the new folder does not exist yet. Directory getters create their folder before returning,
 * so callers can write straight away. KeepUnreadableCopy lets storage classes keep a bad file
 * before overwriting it.
 */
using System;
using System.IO;

namespace TwitchBotApp.Services;

/// <summary>
/// Central location for all files we create at runtime so they never get written
/// under Program Files (or other protected folders) and are easy to back up.
/// </summary>
internal static class AppStoragePaths
{
    private const string AppFolderName = "DalbeRio";
    private const string LegacyAppFolderName = "TwitchBotApp";

    public static string GetDataDirectory()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var destination = Path.Combine(root, AppFolderName);
        // Migration has to run before the folder is created, because MigrateLegacyDirectory does
        // nothing once the destination exists.
        MigrateLegacyDirectory(root, destination);
        EnsureDirectory(destination);
        return destination;
    }

    public static string GetDataFile(string fileName)
    {
        return Path.Combine(GetDataDirectory(), fileName);
    }

    public static string GetProfilesDirectory()
    {
        var dir = Path.Combine(GetDataDirectory(), "profiles");
        EnsureDirectory(dir);
        return dir;
    }

    public static string GetProfileDirectory(string profileId)
    {
        // A blank profile id maps to the "default" profile folder.
        if (string.IsNullOrWhiteSpace(profileId)) profileId = "default";
        var dir = Path.Combine(GetProfilesDirectory(), profileId);
        EnsureDirectory(dir);
        return dir;
    }

    public static string GetProfileFile(string profileId, string fileName)
    {
        return Path.Combine(GetProfileDirectory(profileId), fileName);
    }

    /// <summary>
    /// Copies a data file that could not be read to "name.yyyyMMddHHmmss.bak" beside it, so a
    /// later save does not replace the only copy. A failed copy is ignored.
    /// </summary>
    public static void KeepUnreadableCopy(string filePath)
    {
        try
        {
            // The timestamp uses local time to the second, and overwrite is false, so a second
            // copy within the same second throws and is silently skipped.
            File.Copy(filePath, $"{filePath}.{DateTime.Now:yyyyMMddHHmmss}.bak", overwrite: false);
        }
        catch
        {
        }
    }

    public static string GetSoundsDirectory()
    {
        var dir = Path.Combine(GetDataDirectory(), "sounds");
        EnsureDirectory(dir);
        return dir;
    }

    public static string GetImagesDirectory()
    {
        var dir = Path.Combine(GetDataDirectory(), "images");
        EnsureDirectory(dir);
        return dir;
    }

    public static string GetRedeemImagesDirectory()
    {
        var dir = Path.Combine(GetImagesDirectory(), "redeems");
        EnsureDirectory(dir);
        return dir;
    }

    public static string GetLogsDirectory()
    {
        // Logs live under the local (non-roaming) root, and this root gets its own legacy
        // migration independent of the data folder's.
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var destination = Path.Combine(root, AppFolderName);
        MigrateLegacyDirectory(root, destination);
        var dir = Path.Combine(destination, "logs");
        EnsureDirectory(dir);
        return dir;
    }

    public static string GetUpdatesDirectory()
    {
        var dir = Path.Combine(GetDataDirectory(), "updates");
        EnsureDirectory(dir);
        return dir;
    }

    public static string GetLogFile(string fileName)
    {
        return Path.Combine(GetLogsDirectory(), fileName);
    }

    public static void EnsureParentDirectory(string filePath)
    {
        var parentDirectory = Path.GetDirectoryName(filePath);
        // GetDirectoryName gives null or an empty string for a bare file name or a root path, and
        // then nothing is created.
        if (!string.IsNullOrWhiteSpace(parentDirectory))
        {
            EnsureDirectory(parentDirectory);
        }
    }

    private static void EnsureDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Runs only when the new folder is missing and the legacy folder exists under the same root.
    /// </summary>
    private static void MigrateLegacyDirectory(string root, string destination)
    {
        if (Directory.Exists(destination))
        {
            return;
        }

        var legacy = Path.Combine(root, LegacyAppFolderName);
        if (!Directory.Exists(legacy))
        {
            return;
        }

        try
        {
            // A move can fail, for example across volumes or with locked files, so the copy below
            // is the fallback.
            Directory.Move(legacy, destination);
        }
        catch
        {
            // If direct move fails (e.g., files locked), fall back to copy semantics.
            try
            {
                // A copy leaves the legacy folder in place, so its data exists in both locations.
                CopyDirectory(legacy, destination);
            }
            catch
            {
                // Leave legacy data in place; new writes will go to the destination.
            }
        }
    }

    /// <summary>
    /// Copies files, then recurses into subfolders; overwrite is false, so an existing target file
    /// throws and stops the copy.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destinationDir)
    {
        if (!Directory.Exists(destinationDir))
        {
            Directory.CreateDirectory(destinationDir);
        }

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var targetFile = Path.Combine(destinationDir, Path.GetFileName(file));
            File.Copy(file, targetFile, overwrite: false);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var targetSubDir = Path.Combine(destinationDir, Path.GetFileName(dir));
            CopyDirectory(dir, targetSubDir);
        }
    }
}
