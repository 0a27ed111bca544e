/*
 * Manages a sound library: a sounds.json list of sound assets plus a sounds folder holding the
 * audio files. The root is the shared data folder or a given base path until UseProfile points it
 * at a profile folder. Both the JSON path and the sounds folder then move together.
 * CopyIntoLibrary stores an imported file under a new GUID name and returns that name for the
 * asset's FileName. GetSoundPath and DeleteFromLibrary resolve that name against the current
 * sounds folder, so they must run after the same UseProfile call as the copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

public sealed class SoundStorageService
{
    private string _filePath;
    private string _soundsDirectory;
    private string _rootDirectory;
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// With no base path, the root is the shared data folder rather than a profile folder; callers
    /// switch with UseProfile.
    /// </summary>
    public SoundStorageService(string? basePath = null)
    {
        _rootDirectory = basePath ?? AppStoragePaths.GetDataDirectory();
        _filePath = Path.Combine(_rootDirectory, "sounds.json");
        _soundsDirectory = Path.Combine(_rootDirectory, "sounds");
    }

    public string SoundsDirectory => _soundsDirectory;

    public void UseProfile(string profileId)
    {
        _rootDirectory = AppStoragePaths.GetProfileDirectory(profileId);
        _filePath = Path.Combine(_rootDirectory, "sounds.json");
        _soundsDirectory = Path.Combine(_rootDirectory, "sounds");
    }

    /// <summary>
    /// Both folders are created before reading, even when no JSON exists. Blank ids get a new GUID
    /// in memory only, so they change on every load until Save writes them. Entries with no Name or
    /// FileName are dropped from the result.
    /// </summary>
    public List<SoundAsset> Load()
    {
        EnsureDirectory();
        if (!File.Exists(_filePath))
            return new List<SoundAsset>();

        try
        {
            var json = File.ReadAllText(_filePath);
            var assets = JsonSerializer.Deserialize<List<SoundAsset>>(json) ?? new List<SoundAsset>();
            foreach (var asset in assets)
            {
                if (string.IsNullOrWhiteSpace(asset.Id))
                    asset.Id = Guid.NewGuid().ToString("N");
            }

            return assets.Where(s => !string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.FileName)).ToList();
        }
        catch
        {
            // An unreadable file is copied aside and an empty list is returned.
            AppStoragePaths.KeepUnreadableCopy(_filePath);
            return new List<SoundAsset>();
        }
    }

    public void Save(IEnumerable<SoundAsset> sounds)
    {
        EnsureDirectory();
        var json = JsonSerializer.Serialize(sounds, _serializerOptions);
        File.WriteAllText(_filePath, json);
    }

    /// <summary>
    /// The copy keeps only the source extension: "clip.wav" becomes a 32-hex-digit GUID followed by
    /// ".wav". Only the file name is returned, not the full path. overwrite false makes a name
    /// clash throw instead of replacing a file.
    /// </summary>
    public string CopyIntoLibrary(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("Source sound file does not exist.", sourcePath);

        EnsureDirectory();
        var extension = Path.GetExtension(sourcePath);
        var safeFileName = $"{Guid.NewGuid():N}{extension}";
        var destination = Path.Combine(_soundsDirectory, safeFileName);
        File.Copy(sourcePath, destination, overwrite: false);
        return safeFileName;
    }

    /// <summary>
    /// Deletion errors are swallowed, so a locked or already-missing file leaves the call quiet.
    /// </summary>
    public void DeleteFromLibrary(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return;

        try
        {
            EnsureDirectory();
            var path = Path.Combine(_soundsDirectory, fileName);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignore delete errors
        }
    }

    /// <summary>
    /// Returns an empty string for a null sound or one without a FileName, so callers must check
    /// before playing.
    /// </summary>
    public string GetSoundPath(SoundAsset sound)
    {
        if (sound is null || string.IsNullOrWhiteSpace(sound.FileName))
            return string.Empty;

        return Path.Combine(_soundsDirectory, sound.FileName);
    }

    /// <summary>
    /// Creates the folder for sounds.json and the sounds folder if either is missing.
    /// </summary>
    private void EnsureDirectory()
    {
        AppStoragePaths.EnsureParentDirectory(_filePath);
        if (!Directory.Exists(_soundsDirectory))
            Directory.CreateDirectory(_soundsDirectory);
    }
}
