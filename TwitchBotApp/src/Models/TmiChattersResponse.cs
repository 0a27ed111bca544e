/*
 * Describes a chatters JSON payload whose names are grouped into role arrays, and merges those
 * arrays into one entry per name. GetEntries folds each array into a case-insensitive map of role
 * flags, so a name found in several arrays becomes a single entry carrying all its flags. Staff,
 * admins and global mods are all counted as moderators. GetAllNames reuses the same merge to
 * return the distinct names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TwitchBotApp.Models;

public sealed class TmiChattersResponse
{
    [JsonPropertyName("chatters")]
    public TmiChatters? Chatters { get; set; }
}

public sealed class TmiChatters
{
    [JsonPropertyName("broadcaster")]
    public string[] Broadcaster { get; set; } = Array.Empty<string>();

    [JsonPropertyName("vips")]
    public string[] Vips { get; set; } = Array.Empty<string>();

    [JsonPropertyName("moderators")]
    public string[] Moderators { get; set; } = Array.Empty<string>();

    [JsonPropertyName("staff")]
    public string[] Staff { get; set; } = Array.Empty<string>();

    [JsonPropertyName("admins")]
    public string[] Admins { get; set; } = Array.Empty<string>();

    [JsonPropertyName("global_mods")]
    public string[] GlobalMods { get; set; } = Array.Empty<string>();

    [JsonPropertyName("viewers")]
    public string[] Viewers { get; set; } = Array.Empty<string>();

    public IReadOnlyList<TmiChatterEntry> GetEntries()
    {
        // For example, "Alice" in moderators and "alice" in vips yield one entry with IsModerator
        // and IsVip true, named "Alice", because updating an existing key keeps its first
        // spelling.
        var map = new Dictionary<string, TmiChatterRoleFlags>(StringComparer.OrdinalIgnoreCase);

        ApplyFlag(map, Broadcaster, TmiChatterRoleFlags.Broadcaster);
        ApplyFlag(map, Moderators, TmiChatterRoleFlags.Moderator);
        ApplyFlag(map, Staff, TmiChatterRoleFlags.Moderator);
        ApplyFlag(map, Admins, TmiChatterRoleFlags.Moderator);
        ApplyFlag(map, GlobalMods, TmiChatterRoleFlags.Moderator);
        ApplyFlag(map, Vips, TmiChatterRoleFlags.Vip);
        // Viewers carry no flag: a name seen only here gets an entry with every role false, and
        // OR-ing in None leaves existing flags unchanged.
        ApplyFlag(map, Viewers, TmiChatterRoleFlags.None);

        var entries = new List<TmiChatterEntry>(map.Count);
        // Entries follow the dictionary's enumeration order, and no sorting is applied.
        foreach (var pair in map)
        {
            entries.Add(new TmiChatterEntry
            {
                Name = pair.Key,
                IsBroadcaster = pair.Value.HasFlag(TmiChatterRoleFlags.Broadcaster),
                IsModerator = pair.Value.HasFlag(TmiChatterRoleFlags.Moderator),
                IsVip = pair.Value.HasFlag(TmiChatterRoleFlags.Vip)
            });
        }

        return entries;
    }

    public List<string> GetAllNames()
    {
        var entries = GetEntries();
        var names = new List<string>(entries.Count);
        foreach (var entry in entries)
        {
            names.Add(entry.Name);
        }
        return names;
    }

    private static void ApplyFlag(Dictionary<string, TmiChatterRoleFlags> map, string[]? source, TmiChatterRoleFlags flag)
    {
        if (source is null)
        {
            return;
        }

        foreach (var rawName in source)
        {
            // Names are trimmed, and null or blank ones are skipped, so " bob " and "bob" merge
            // into one entry.
            var name = rawName?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            if (map.TryGetValue(name, out var existing))
            {
                map[name] = existing | flag;
            }
            else
            {
                map[name] = flag;
            }
        }
    }
}

public sealed class TmiChatterEntry
{
    public required string Name { get; init; }
    public bool IsBroadcaster { get; init; }
    public bool IsModerator { get; init; }
    public bool IsVip { get; init; }
}
