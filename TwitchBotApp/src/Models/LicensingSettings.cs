/*
 * Reads licensing options from the "Licensing" section of appsettings.json, which is located in
 * the given directory or else in the application base directory.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TwitchBotApp.Models;

public sealed class LicensingSettings
{
    public bool Enabled { get; set; } = true;

    public string ApiUrl { get; set; } = string.Empty;

    public static LicensingSettings Load(string baseDirectory = null)
    {
        var root = baseDirectory ?? AppContext.BaseDirectory;
        var settingsPath = Path.Combine(root, "appsettings.json");
        if (!File.Exists(settingsPath))
        {
            return new LicensingSettings();
        }

        // A missing file, a missing section, a read error or malformed JSON each give the
        // defaults, which are enabled with an empty API URL.
        try
        {
            using var stream = File.OpenRead(settingsPath);
            using var document = JsonDocument.Parse(stream);
            if (document.RootElement.TryGetProperty("Licensing", out var element))
            {
                return JsonSerializer.Deserialize<LicensingSettings>(element) ?? new LicensingSettings();
            }
        }
        catch
        {
            // Ignore malformed settings and use defaults.
        }

        return new LicensingSettings();
    }
}
