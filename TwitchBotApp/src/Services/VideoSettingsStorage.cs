using System.IO;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// Video playback placement settings as indented JSON in the active profile's videosettings.json.
/// </summary>
public sealed class VideoSettingsStorage
{
    private const string FileName = "videosettings.json";
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };
    private string _filePath = AppStoragePaths.GetProfileFile("default", FileName);

    public void UseProfile(string profileId)
    {
        _filePath = AppStoragePaths.GetProfileFile(profileId, FileName);
    }

    /// <summary>
    /// A missing, unreadable or invalid file, or a JSON null, yields default settings.
    /// </summary>
    public VideoSettings Load()
    {
        if (!File.Exists(_filePath))
            return new VideoSettings();

        try
        {
            return JsonSerializer.Deserialize<VideoSettings>(File.ReadAllText(_filePath)) ?? new VideoSettings();
        }
        catch
        {
            AppStoragePaths.KeepUnreadableCopy(_filePath);
            return new VideoSettings();
        }
    }

    public void Save(VideoSettings settings)
    {
        AppStoragePaths.EnsureParentDirectory(_filePath);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, _options));
    }
}
