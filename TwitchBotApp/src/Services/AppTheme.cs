/*
 * Two theme choices; Light comes first, so it is the default value.
 */
namespace TwitchBotApp.Services;

public enum AppTheme
{
    Light,
    Dark
}
