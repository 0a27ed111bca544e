/*
 * Plugins add a PluginPage to the host's navigation through this contract.
 */
namespace TwitchBotApp.PluginSdk;

public interface INavigationRegistry
{
    IPluginRegistration RegisterPage(PluginPage page);
}
