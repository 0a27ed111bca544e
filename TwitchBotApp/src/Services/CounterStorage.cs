using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// Reads and writes the counter list as indented JSON in the active profile's folder.
/// </summary>
public sealed class CounterStorage
{
    private readonly JsonSerializerOptions _serializerOptions = new() { WriteIndented = true };
    private readonly string _fileName = "counters.json";
    /// <summary>
    /// Until UseProfile is called, counters go to the "default" profile's file.
    /// </summary>
    private string _filePath = AppStoragePaths.GetProfileFile("default", "counters.json");

    /// <summary>
    /// Only changes the path. Counters already loaded stay in memory, so callers reload after
    /// switching.
    /// </summary>
    public void UseProfile(string profileId)
    {
        _filePath = AppStoragePaths.GetProfileFile(profileId, _fileName);
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, all give an empty list rather than
    /// an error.
    /// </summary>
    public List<CounterDefinition> Load()
    {
        if (!File.Exists(_filePath))
        {
            return new List<CounterDefinition>();
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<List<CounterDefinition>>(json, _serializerOptions) ?? new List<CounterDefinition>();
        }
        catch
        {
            AppStoragePaths.KeepUnreadableCopy(_filePath);
            return new List<CounterDefinition>();
        }
    }

    /// <summary>
    /// A null sequence saves an empty list. Write failures are not caught and reach the caller.
    /// </summary>
    public void Save(IEnumerable<CounterDefinition> counters)
    {
        AppStoragePaths.EnsureParentDirectory(_filePath);

        var payload = counters?.ToList() ?? new List<CounterDefinition>();
        var json = JsonSerializer.Serialize(payload, _serializerOptions);
        File.WriteAllText(_filePath, json);
    }
}
