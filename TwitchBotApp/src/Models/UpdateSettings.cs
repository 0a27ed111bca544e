/*
 * Reads the update options from appsettings.json in the given directory, or in the application's
 * base directory when none is given, and falls back to defaults when the file is absent or cannot
 * be read.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TwitchBotApp.Models;

public sealed class UpdateSettings
{
    public bool Enabled { get; set; } = true;

    public string ManifestUrl { get; set; } = string.Empty;

    public string InstallerFileName { get; set; } = "DalbeRioInstaller.exe";

    public static UpdateSettings Load(string? baseDirectory = null)
    {
        var root = baseDirectory ?? AppContext.BaseDirectory;
        var path = Path.Combine(root, "appsettings.json");
        if (!File.Exists(path))
        {
            return new UpdateSettings();
        }

        try
        {
            using var stream = File.OpenRead(path);
            using var json = JsonDocument.Parse(stream);
            // An "Updates" section is preferred; without one, the root object itself is read as
            // the settings, and either result passes through name normalization.
            if (json.RootElement.TryGetProperty("Updates", out var section))
            {
                var settings = section.Deserialize<UpdateSettings>() ?? new UpdateSettings();
                settings.NormalizeLegacyValues();
                return settings;
            }

            var direct = json.RootElement.Deserialize<UpdateSettings>() ?? new UpdateSettings();
            direct.NormalizeLegacyValues();
            return direct;
        }
        catch
        {
            return new UpdateSettings();
        }
    }

    public void NormalizeLegacyValues()
    {
        // Either of these two names, compared without regard to case, is replaced with the default
        // installer name; any other name is kept as it is.
        if (string.Equals(InstallerFileName, "TwitchBotAppInstaller.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(InstallerFileName, "TwitchBotInstaller.exe", StringComparison.OrdinalIgnoreCase))
        {
            InstallerFileName = "DalbeRioInstaller.exe";
        }
    }
}
