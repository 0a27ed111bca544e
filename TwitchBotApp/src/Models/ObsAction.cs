/*
 * Describes one configurable OBS action: its type, its target scene, source or filter, the
 * visibility, mute, volume or filter state to apply, and options for the quick board and a hotkey
 * number.
 */
namespace TwitchBotApp.Models;

public sealed class ObsAction
{
    public string Name { get; set; } = string.Empty;

    public ObsActionType ActionType { get; set; }

    public string SceneName { get; set; } = string.Empty;

    public string SourceName { get; set; } = string.Empty;

    public bool SourceVisible { get; set; }

    public bool SourceMuted { get; set; }

    public double VolumePercent { get; set; } = 100;

    public string FilterName { get; set; } = string.Empty;

    public bool FilterEnabled { get; set; }

    public string BrowserSourceName { get; set; }

    public bool AddToQuickBoard { get; set; }

    public int? HotkeyNumber { get; set; }

    /// <summary>
    /// Returns a field-by-field copy of every property, so later edits to the copy do not reach
    /// this instance.
    /// </summary>
    public ObsAction Clone() => new()
    {
        Name = Name,
        ActionType = ActionType,
        SceneName = SceneName,
        SourceName = SourceName,
        SourceVisible = SourceVisible,
        SourceMuted = SourceMuted,
        VolumePercent = VolumePercent,
        FilterName = FilterName,
        FilterEnabled = FilterEnabled,
        BrowserSourceName = BrowserSourceName,
        AddToQuickBoard = AddToQuickBoard,
        HotkeyNumber = HotkeyNumber
    };
}
