/*
 * Reads plugin store options from the "PluginStore" section of appsettings.json in the given
 * directory or the application base directory, and the store is turned off by default.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TwitchBotApp.Models;

public sealed class PluginStoreSettings
{
    public string ApiUrl { get; set; } = string.Empty;

    public bool Enabled { get; set; }

    /// <summary>
    /// The store counts as enabled only when the flag is set and ApiUrl is not blank.
    /// </summary>
    public bool IsEnabled => Enabled && !string.IsNullOrWhiteSpace(ApiUrl);

    public static PluginStoreSettings Load(string baseDirectory = null)
    {
        var root = baseDirectory ?? AppContext.BaseDirectory;
        var settingsPath = Path.Combine(root, "appsettings.json");
        if (!File.Exists(settingsPath))
        {
            return new PluginStoreSettings();
        }

        // A missing file or section, a read error or malformed JSON all give the defaults, which
        // are disabled with an empty URL.
        try
        {
            using var stream = File.OpenRead(settingsPath);
            using var document = JsonDocument.Parse(stream);
            if (document.RootElement.TryGetProperty("PluginStore", out var element))
            {
                return JsonSerializer.Deserialize<PluginStoreSettings>(element) ?? new PluginStoreSettings();
            }
        }
        catch
        {
            // Ignore malformed settings and use defaults.
        }

        return new PluginStoreSettings();
    }
}
