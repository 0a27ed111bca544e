/*
 * Plugins attach async handlers to chat command keys here.
 */
namespace TwitchBotApp.PluginSdk;

public interface IChatCommandRegistry
{
    IPluginRegistration RegisterCommand(string command, Func<ChatCommandContext, Task> handler);
}
