/*
 * Shape of a plugin's manifest JSON, mapped by lowercase camel-case keys. Absent keys keep these
 * defaults, so a missing version reads "0.0.0" and a missing apiVersion reads 3.
 */
using System.Text.Json.Serialization;

namespace TwitchBotApp.Services;

public sealed class PluginManifest
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.0.0";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("author")]
    public string? Author { get; set; }

    [JsonPropertyName("entryAssembly")]
    public string EntryAssembly { get; set; } = string.Empty;

    [JsonPropertyName("entryType")]
    public string EntryType { get; set; } = string.Empty;

    [JsonPropertyName("apiVersion")]
    public int ApiVersion { get; set; } = 3;
}
