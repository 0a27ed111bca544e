/*
 * Overlay window settings: size, position, topmost and click-through flags, font size and message
 * backdrop opacity.
 */
using System.Text.Json;

namespace TwitchBotApp.Models;

public sealed class ChatOverlaySettings
{
    public double Width { get; set; } = 520;

    public double Height { get; set; } = 720;

    /// <summary>
    /// Left and Top default to NaN rather than 0. NaN compares unequal even to itself, so test it
    /// with double.IsNaN.
    /// </summary>
    public double Left { get; set; } = double.NaN;

    public double Top { get; set; } = double.NaN;

    public bool IsTopmost { get; set; } = true;

    public bool IsClickThrough { get; set; }

    public double FontSize { get; set; } = 18;

    public double MessageBackdropOpacity { get; set; } = 0.68;

    public ChatOverlaySettings Clone() => new()
    {
        Width = Width,
        Height = Height,
        Left = Left,
        Top = Top,
        IsTopmost = IsTopmost,
        IsClickThrough = IsClickThrough,
        FontSize = FontSize,
        MessageBackdropOpacity = MessageBackdropOpacity
    };
}
