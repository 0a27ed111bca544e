/*
 * Holds a list of plugin store entries, which starts out empty.
 */
using System.Collections.Generic;

namespace TwitchBotApp.Models;

public sealed class PluginStoreResponse
{
    public List<PluginStoreEntry> Plugins { get; set; } = new();
}
