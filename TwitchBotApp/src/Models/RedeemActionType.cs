/*
 * Action kinds for a redeem; None is the default zero value.
 */
namespace TwitchBotApp.Models;

public enum RedeemActionType
{
    None,
    Command,
    ObsAction,
    Sound,
    Video
}
