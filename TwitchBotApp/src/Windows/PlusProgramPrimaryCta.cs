/*
 * Three states for a primary call to action, with None as default.
 */
namespace TwitchBotApp.Windows;

public enum PlusProgramPrimaryCta
{
    None,
    Connect,
    UpgradePermissions
}
