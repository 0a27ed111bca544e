/*
 * Stores a list of actions as indented JSON in a per-profile file, starting at the "default"
 * profile unless an explicit path is given. UseProfile repoints later Load and Save calls at
 * another profile's file of the same name.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

public sealed class ObsActionStorage
{
    /// <summary>
    /// Not readonly because UseProfile replaces it after construction.
    /// </summary>
    private string _filePath;
    private readonly string _fileName;
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    public ObsActionStorage(string? filePath = null)
    {
        if (filePath != null)
        {
            _filePath = filePath;
            // Only the file name is kept for UseProfile, so switching profiles leaves this custom
            // directory behind.
            _fileName = Path.GetFileName(filePath);
            return;
        }

        _fileName = "obsactions.json";
        _filePath = AppStoragePaths.GetProfileFile("default", _fileName);
    }

    public void UseProfile(string profileId)
    {
        _filePath = AppStoragePaths.GetProfileFile(profileId, _fileName);
    }

    public List<ObsAction> Load()
    {
        if (!File.Exists(_filePath))
        {
            return new List<ObsAction>();
        }

        // Any read or parse failure yields an empty list; a corrupt file is kept as a copy first.
        try
        {
            var json = File.ReadAllText(_filePath);
            // A file holding the JSON literal null also yields an empty list.
            return JsonSerializer.Deserialize<List<ObsAction>>(json) ?? new List<ObsAction>();
        }
        catch
        {
            AppStoragePaths.KeepUnreadableCopy(_filePath);
            return new List<ObsAction>();
        }
    }

    public void Save(IEnumerable<ObsAction> actions)
    {
        // Creates the profile folder first, so saving to a new profile does not fail.
        AppStoragePaths.EnsureParentDirectory(_filePath);

        var json = JsonSerializer.Serialize(actions, _options);
        File.WriteAllText(_filePath, json);
    }
}
