/*
 * Lets a view attempt a save and report whether it succeeded.
 */
namespace TwitchBotApp;

public interface IAutoSaveView
{
    bool TryAutoSave();
}
