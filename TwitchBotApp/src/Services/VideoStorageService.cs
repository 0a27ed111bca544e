using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// The profile's video library: videos.json plus the copied files in the videos folder.
/// </summary>
public sealed class VideoStorageService
{
    private string _filePath;
    private string _videosDirectory;
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        WriteIndented = true
    };

    public VideoStorageService()
    {
        // Without UseProfile, videos live in the shared data folder, the legacy location that
        // migration copies from.
        var root = AppStoragePaths.GetDataDirectory();
        _filePath = Path.Combine(root, "videos.json");
        _videosDirectory = Path.Combine(root, "videos");
    }

    public void UseProfile(string profileId)
    {
        var root = AppStoragePaths.GetProfileDirectory(profileId);
        _filePath = Path.Combine(root, "videos.json");
        _videosDirectory = Path.Combine(root, "videos");
    }

    public List<VideoAsset> Load()
    {
        // Load creates the data folders even when it only reads.
        EnsureDirectory();
        if (!File.Exists(_filePath))
            return new List<VideoAsset>();

        try
        {
            var json = File.ReadAllText(_filePath);
            var assets = JsonSerializer.Deserialize<List<VideoAsset>>(json) ?? new List<VideoAsset>();
            foreach (var asset in assets)
            {
                // Ids filled in here exist only in memory until the list is saved.
                if (string.IsNullOrWhiteSpace(asset.Id))
                    asset.Id = Guid.NewGuid().ToString("N");
            }

            // Entries missing a Name or FileName are dropped, along with any id just assigned to
            // them.
            return assets.Where(v => !string.IsNullOrWhiteSpace(v.Name) && !string.IsNullOrWhiteSpace(v.FileName)).ToList();
        }
        catch
        {
            AppStoragePaths.KeepUnreadableCopy(_filePath);
            return new List<VideoAsset>();
        }
    }

    public void Save(IEnumerable<VideoAsset> videos)
    {
        EnsureDirectory();
        var json = JsonSerializer.Serialize(videos, _serializerOptions);
        File.WriteAllText(_filePath, json);
    }

    public string CopyIntoLibrary(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("Source video file does not exist.", sourcePath);

        EnsureDirectory();
        // Only the source's extension is kept. The random name means two imports of the same file
        // never share a library name. overwrite: false makes a clash throw instead of replacing a
        // file.
        var safeFileName = $"{Guid.NewGuid():N}{Path.GetExtension(sourcePath)}";
        File.Copy(sourcePath, Path.Combine(_videosDirectory, safeFileName), overwrite: false);
        return safeFileName;
    }

    /// <summary>
    /// Unlike the sound library, a failed delete throws, so the caller can keep the entry.
    /// </summary>
    public void DeleteFromLibrary(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return;

        EnsureDirectory();
        var path = Path.Combine(_videosDirectory, fileName);
        // A file that is already missing is not an error; only a failed delete throws.
        if (File.Exists(path))
            File.Delete(path);
    }

    public string GetVideoPath(VideoAsset video)
    {
        // A null video or a blank FileName gives an empty string, never a path inside the library.
        if (video is null || string.IsNullOrWhiteSpace(video.FileName))
            return string.Empty;

        return Path.Combine(_videosDirectory, video.FileName);
    }

    private void EnsureDirectory()
    {
        AppStoragePaths.EnsureParentDirectory(_filePath);
        if (!Directory.Exists(_videosDirectory))
            Directory.CreateDirectory(_videosDirectory);
    }
}
