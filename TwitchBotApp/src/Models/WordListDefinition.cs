/*
 * Defines a named word list whose token, stripped of braces and surrounding spaces, forms a
 * variable written in braces; Clone copies the entries into a new collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace TwitchBotApp.Models;

public sealed class WordListDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New list";
    public string Token { get; set; } = "list";
    public ObservableCollection<string> Entries { get; set; } = new();

    /// <summary>
    /// Derived from Token on each read and left out of JSON.
    /// </summary>
    [JsonIgnore]
    public string NormalizedToken => NormalizeToken(Token);

    /// <summary>
    /// Example: Token " {color} " normalizes to color, so this yields {color}.
    /// </summary>
    [JsonIgnore]
    public string VariableToken => string.IsNullOrWhiteSpace(NormalizedToken)
        ? string.Empty
        : $"{{{NormalizedToken}}}";

    public WordListDefinition Clone()
    {
        return new WordListDefinition
        {
            Id = Id,
            Name = Name,
            Token = Token,
            Entries = new ObservableCollection<string>(Entries)
        };
    }

    public static string NormalizeToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim();
        // Only one outer brace pair is removed: {{x}} becomes {x}.
        if (normalized.StartsWith("{", StringComparison.Ordinal)
            && normalized.EndsWith("}", StringComparison.Ordinal)
            && normalized.Length >= 2)
        {
            normalized = normalized[1..^1];
        }

        return normalized.Trim();
    }
}
