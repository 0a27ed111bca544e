/*
 * A named counter with a GUID id, a stored value, a reset flag and a chat token.
 */
using System.Text.Json.Serialization;

namespace TwitchBotApp.Models;

public sealed class CounterDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "New counter";

    public string Token { get; set; } = "counter";

    public int Value { get; set; }

    public bool ResetOnNewStream { get; set; }

    [JsonIgnore]
    public string NormalizedToken => WordListDefinition.NormalizeToken(Token);

    /// <summary>
    /// Braces wrap the normalized token, so a normalized token of deaths gives {deaths}, and an
    /// empty one gives an empty string. Both derived properties are JsonIgnore, so only Token is
    /// saved.
    /// </summary>
    [JsonIgnore]
    public string VariableToken => string.IsNullOrWhiteSpace(NormalizedToken) ? string.Empty : $"{{{NormalizedToken}}}";

    public CounterDefinition Clone()
    {
        return new CounterDefinition
        {
            Id = Id,
            Name = Name,
            Token = Token,
            Value = Value,
            ResetOnNewStream = ResetOnNewStream
        };
    }
}
