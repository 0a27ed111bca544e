namespace TwitchBotApp.Models;

/// <summary>
/// Subscriber counts per tier at one moment.
/// </summary>
public sealed class PlusProgramTierSnapshot
{
    public int Tier1 { get; set; }
    public int Tier2 { get; set; }
    public int Tier3 { get; set; }
    public int Prime { get; set; }

    public PlusProgramTierSnapshot Clone() => new() { Tier1 = Tier1, Tier2 = Tier2, Tier3 = Tier3, Prime = Prime };
}
