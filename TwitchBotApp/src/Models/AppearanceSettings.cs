/*
 * Holds one appearance preference: whether dark mode is on, off by default.
 */
using System.Text.Json;

namespace TwitchBotApp.Models;

public sealed class AppearanceSettings
{
    public bool IsDarkModeEnabled { get; set; }
}
