using System.IO;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// Keeps link-moderation settings in one shared data file, not per profile.
/// </summary>
public sealed class LinkModerationStorage
{
    private readonly string _filePath = AppStoragePaths.GetDataFile("linksettings.json");
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    /// <summary>
    /// A missing, malformed or null file gives default settings instead of an error.
    /// </summary>
    public LinkModerationSettings Load()
    {
        if (!File.Exists(_filePath))
        {
            return new LinkModerationSettings();
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<LinkModerationSettings>(json) ?? new LinkModerationSettings();
        }
        catch
        {
            AppStoragePaths.KeepUnreadableCopy(_filePath);
            return new LinkModerationSettings();
        }
    }

    /// <summary>
    /// The parent folder is created first. Serialisation and write errors are not caught and reach
    /// the caller.
    /// </summary>
    public void Save(LinkModerationSettings settings)
    {
        AppStoragePaths.EnsureParentDirectory(_filePath);
        var json = JsonSerializer.Serialize(settings, _options);
        File.WriteAllText(_filePath, json);
    }
}
