/*
 * Loads and saves appearance settings as indented JSON in appearance.json in the data folder. A
 * missing file yields defaults, and a file that cannot be read or parsed is backed up with
 * KeepUnreadableCopy before defaults are returned, so the next Save does not destroy it.
 */
using System.IO;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

public sealed class AppearanceSettingsStorage
{
    private readonly string _filePath = AppStoragePaths.GetDataFile("appearance.json");
    private readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true
    };

    public AppearanceSettings Load()
    {
        if (!File.Exists(_filePath))
        {
            return new AppearanceSettings();
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            // A file holding the JSON literal null also falls back to defaults.
            return JsonSerializer.Deserialize<AppearanceSettings>(json) ?? new AppearanceSettings();
        }
        catch
        {
            AppStoragePaths.KeepUnreadableCopy(_filePath);
            return new AppearanceSettings();
        }
    }

    public void Save(AppearanceSettings settings)
    {
        AppStoragePaths.EnsureParentDirectory(_filePath);
        var json = JsonSerializer.Serialize(settings, _options);
        File.WriteAllText(_filePath, json);
    }
}
