using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// Reads and writes the word lists ({list} template variables) as indented JSON in the active
/// profile's lists.json.
/// </summary>
public sealed class WordListStorage
{
    private const string FileName = "lists.json";
    private readonly JsonSerializerOptions _serializerOptions = new() { WriteIndented = true };
    private string _filePath = AppStoragePaths.GetProfileFile("default", FileName);

    public void UseProfile(string profileId)
    {
        _filePath = AppStoragePaths.GetProfileFile(profileId, FileName);
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, gives an empty list.
    /// </summary>
    public List<WordListDefinition> Load()
    {
        if (!File.Exists(_filePath))
            return new List<WordListDefinition>();

        try
        {
            return JsonSerializer.Deserialize<List<WordListDefinition>>(File.ReadAllText(_filePath), _serializerOptions)
                ?? new List<WordListDefinition>();
        }
        catch
        {
            AppStoragePaths.KeepUnreadableCopy(_filePath);
            return new List<WordListDefinition>();
        }
    }

    public void Save(IEnumerable<WordListDefinition> lists)
    {
        AppStoragePaths.EnsureParentDirectory(_filePath);
        var payload = lists?.ToList() ?? new List<WordListDefinition>();
        File.WriteAllText(_filePath, JsonSerializer.Serialize(payload, _serializerOptions));
    }
}
