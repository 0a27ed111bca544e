/*
 * Keeps the list of profiles and the active profile id in a shared profiles.json, and moves older
 * shared data into a profile's own folder. Load always returns a configuration with at least one
 * profile: a missing file is replaced by a saved default, an unreadable file is copied aside then
 * overwritten with the default, and an empty profile list is swapped for the default in memory
 * only. MigrateLegacyData moves the listed JSON files from the shared data folder into the profile
 * folder and copies the sounds and videos folders, never replacing anything already there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

public sealed class ProfileStorageService
{
    private const string InternalDefaultProfileId = "default";

    /// <summary>
    /// The JSON files that MigrateLegacyData moves from the shared data folder into a profile
    /// folder.
    /// </summary>
    private static readonly string[] ProfileFiles =
    {
        "commands.json",
        "obsactions.json",
        "redeemactions.json",
        "browsersources.json",
        "chains.json",
        "sounds.json",
        "videos.json",
        "videosettings.json",
        "twitchfeatures.json"
    };

    private readonly string _configPath = AppStoragePaths.GetDataFile("profiles.json");
    private readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// A missing file is written with defaults so later reads find it. An empty profile list is
    /// replaced in memory but not saved, so the file keeps its empty list until the next Save.
    /// </summary>
    public ProfileConfiguration Load()
    {
        if (!File.Exists(_configPath))
        {
            var defaults = CreateDefaultConfiguration();
            Save(defaults);
            return defaults;
        }

        try
        {
            var json = File.ReadAllText(_configPath);
            // A JSON null body deserializes to null and falls back to defaults without being
            // saved.
            var configuration = JsonSerializer.Deserialize<ProfileConfiguration>(json) ?? CreateDefaultConfiguration();
            if (configuration.Profiles.Count == 0)
                configuration = CreateDefaultConfiguration();

            return configuration;
        }
        catch (Exception ex) when (ex is not IOException)
        {
            // A corrupt file is kept as a copy, then overwritten with defaults. A read error such as
            // a lock is thrown instead, since the file itself may be intact.
            AppStoragePaths.KeepUnreadableCopy(_configPath);
            var defaults = CreateDefaultConfiguration();
            Save(defaults);
            return defaults;
        }
    }

    public void Save(ProfileConfiguration configuration)
    {
        var json = JsonSerializer.Serialize(configuration, _options);
        File.WriteAllText(_configPath, json);
    }

    /// <summary>
    /// The id is a 32-character hex GUID. A blank name becomes "Profile" plus the UTC time, so a
    /// profile made at 14:30:05 is named "Profile 143005"; other names are trimmed.
    /// </summary>
    public static UserProfile CreateProfile(string name)
    {
        var id = Guid.NewGuid().ToString("N");
        return new UserProfile
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(name) ? $"Profile {DateTimeOffset.UtcNow:HHmmss}" : name.Trim()
        };
    }

    /// <summary>
    /// Calls GetProfileDirectory only for what that call does; the returned path is discarded.
    /// </summary>
    public void EnsureProfileData(UserProfile profile)
    {
        AppStoragePaths.GetProfileDirectory(profile.Id);
    }

    /// <summary>
    /// Each legacy file is moved only when it exists and the profile has no file of that name yet,
    /// so running again does nothing for files already moved. A failure on one file skips that file
    /// and goes on to the next.
    /// </summary>
    public void MigrateLegacyData(UserProfile profile)
    {
        if (profile is null)
            return;

        var profileDirectory = AppStoragePaths.GetProfileDirectory(profile.Id);

        foreach (var file in ProfileFiles)
        {
            var legacyPath = AppStoragePaths.GetDataFile(file);
            var target = Path.Combine(profileDirectory, file);
            if (!File.Exists(legacyPath) || File.Exists(target))
                continue;

            try
            {
                AppStoragePaths.EnsureParentDirectory(target);
                File.Move(legacyPath, target);
            }
            catch
            {
                // ignore migration issues
            }
        }

        // Move shared sounds directory contents into the profile sounds folder
        var legacySoundsDir = Path.Combine(AppStoragePaths.GetDataDirectory(), "sounds");
        var targetSoundsDir = Path.Combine(profileDirectory, "sounds");
        // Runs only when the profile has no sounds folder yet. Files are copied, not moved, so the
        // shared folder keeps its files, and a file already in the target is not overwritten. An
        // error stops the remaining copies for this folder without being reported.
        if (Directory.Exists(legacySoundsDir) && !Directory.Exists(targetSoundsDir))
        {
            try
            {
                Directory.CreateDirectory(targetSoundsDir);
                foreach (var file in Directory.GetFiles(legacySoundsDir))
                {
                    var name = Path.GetFileName(file);
                    var targetPath = Path.Combine(targetSoundsDir, name);
                    if (!File.Exists(targetPath))
                        File.Copy(file, targetPath, false);
                }
            }
            catch
            {
                // ignore migration issues
            }
        }

        // Move shared videos directory contents into the profile videos folder
        var legacyVideosDir = Path.Combine(AppStoragePaths.GetDataDirectory(), "videos");
        var targetVideosDir = Path.Combine(profileDirectory, "videos");
        // Runs the same way as the sounds step: it copies only when the profile has no videos
        // folder yet, and an error ends this step silently.
        if (Directory.Exists(legacyVideosDir) && !Directory.Exists(targetVideosDir))
        {
            try
            {
                Directory.CreateDirectory(targetVideosDir);
                foreach (var file in Directory.GetFiles(legacyVideosDir))
                {
                    var name = Path.GetFileName(file);
                    var targetPath = Path.Combine(targetVideosDir, name);
                    if (!File.Exists(targetPath))
                        File.Copy(file, targetPath, false);
                }
            }
            catch
            {
                // ignore migration issues
            }
        }
    }

    /// <summary>
    /// The default profile uses the same id the runner falls back to when no active id is set.
    /// </summary>
    private static ProfileConfiguration CreateDefaultConfiguration()
    {
        return new ProfileConfiguration
        {
            ActiveProfileId = InternalDefaultProfileId,
            Profiles = new List<UserProfile>
            {
                new()
                {
                    Id = InternalDefaultProfileId,
                    Name = "Default"
                }
            }
        };
    }
}
