/*
 * Holds one quick-board item (command or scene action) with an optional hotkey number.
 */
namespace TwitchBotApp.Models;

public sealed class QuickBoardEntry
{
    public string DisplayName { get; set; } = string.Empty;
    public QuickBoardEntryType EntryType { get; set; }
    public CustomCommand? Command { get; set; }
    public ObsAction? ObsAction { get; set; }
    public int? HotkeyNumber { get; set; }

    /// <summary>
    /// When a hotkey number is set it is appended, so "Intro" with 3 reads "Intro (Num3)".
    /// </summary>
    public string Label => HotkeyNumber.HasValue
        ? $"{DisplayName} (Num{HotkeyNumber.Value})"
        : DisplayName;
}
