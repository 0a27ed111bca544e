/*
 * Banned-word settings: enabled by default, no user warning by default, a default warning text and
 * a word list.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace TwitchBotApp.Models;

public sealed class BannedWordsSettings
{
    public bool Enabled { get; set; } = true;

    public bool WarnUser { get; set; } = false;

    public string WarningMessage { get; set; } = "Sorry, you have used a banned word.";

    public List<string> Words { get; set; } = [];

    /// <summary>
    /// The copy drops null, empty and whitespace-only words, and a null Words list becomes an empty
    /// list. The Select is an identity projection.
    /// </summary>
    public BannedWordsSettings Clone() => new()
    {
        Enabled = Enabled,
        WarnUser = WarnUser,
        WarningMessage = WarningMessage,
        Words = Words?
                    .Where(w => !string.IsNullOrWhiteSpace(w))
                    .Select(w => w)
                    .ToList()
                ?? []
    };
}
