/*
 * Immutable records holding the values of simulated raid, bits, sub and hype train events.
 */
namespace TwitchBotApp.PluginSdk;

public sealed record SimulatedRaid(string RaiderLogin, string RaiderDisplayName, int ViewerCount);
public sealed record SimulatedBits(string UserDisplayName, int Bits, string Message);
/// <summary>
/// Ordinary and gifted subs share this record, marked by IsGift.
/// </summary>
public sealed record SimulatedSub(string UserDisplayName, int Tier, int Months, bool IsGift, int GiftCount, string Message);
public sealed record SimulatedHypeTrain(int Level, int TotalPoints, int Goal);
