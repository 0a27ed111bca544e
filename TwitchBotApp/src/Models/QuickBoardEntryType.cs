/*
 * Tells apart the two entry kinds, Command and ObsAction.
 */
namespace TwitchBotApp.Models;

public enum QuickBoardEntryType
{
    Command,
    ObsAction
}
