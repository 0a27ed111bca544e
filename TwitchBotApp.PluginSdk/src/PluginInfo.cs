/*
 * Plugin identity: Id, Name and Version are required at initialization; Description and Author may
 * be null.
 */
namespace TwitchBotApp.PluginSdk;

public sealed class PluginInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Version { get; init; }
    public string? Description { get; init; }
    public string? Author { get; init; }
}
