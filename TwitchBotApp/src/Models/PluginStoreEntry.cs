using System.Text.Json.Serialization;

namespace TwitchBotApp.Models;

/// <summary>
/// One plugin offered by the plugin store; DownloadUrl points at the plugin's zip package.
/// </summary>
public sealed class PluginStoreEntry
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;
}
