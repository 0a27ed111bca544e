/*
 * Loads and saves TwitchFeaturesSettings as indented JSON in one file whose location follows the
 * active profile. The constructor uses the given path, or the "default" profile's
 * twitchfeatures.json, and UseProfile moves to another profile's folder while keeping the same
 * file name.
 */
using System.IO;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

public sealed class TwitchFeaturesStorage
{
    /// <summary>
    /// Changed by UseProfile; _fileName stays fixed for the life of the instance.
    /// </summary>
    private string _filePath;
    private readonly string _fileName;
    private readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// With an explicit path, only its file name carries over to later profiles: given
    /// "data/a.json", UseProfile("p") points at profile p's a.json.
    /// </summary>
    public TwitchFeaturesStorage(string? filePath = null)
    {
        if (filePath is not null)
        {
            _filePath = filePath;
            _fileName = Path.GetFileName(filePath);
        }
        else
        {
            _fileName = "twitchfeatures.json";
            _filePath = AppStoragePaths.GetProfileFile("default", _fileName);
        }
    }

    public void UseProfile(string profileId)
    {
        _filePath = AppStoragePaths.GetProfileFile(profileId, _fileName);
    }

    /// <summary>
    /// A missing, unreadable or invalid file yields default settings; a corrupt file is kept as a
    /// copy before the next Save replaces it.
    /// </summary>
    public TwitchFeaturesSettings Load()
    {
        if (!File.Exists(_filePath))
        {
            return new TwitchFeaturesSettings();
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            // A file containing JSON null deserializes to null, which is replaced by default
            // settings.
            return JsonSerializer.Deserialize<TwitchFeaturesSettings>(json) ?? new TwitchFeaturesSettings();
        }
        catch
        {
            AppStoragePaths.KeepUnreadableCopy(_filePath);
            return new TwitchFeaturesSettings();
        }
    }

    public void Save(TwitchFeaturesSettings settings)
    {
        AppStoragePaths.EnsureParentDirectory(_filePath);
        var json = JsonSerializer.Serialize(settings, _options);
        File.WriteAllText(_filePath, json);
    }
}
