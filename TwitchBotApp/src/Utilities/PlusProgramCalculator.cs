using TwitchBotApp.Models;

namespace TwitchBotApp.Utilities
{
    /// <summary>
    /// Evaluation helpers for the "+" program.
    /// </summary>
    public static class PlusProgramCalculator
    {
        /// <summary>
        /// Total accumulated value of a bag of subscriptions.
        /// Weighting: Tier 2 counts as two Tier 1, Tier 3 counts as six Tier 1.
        /// </summary>
        public static int CalculatePoints(PlusProgramTierSnapshot? snapshot)
        {
            if (snapshot == null)
            {
                return 0;
            }

            // checked makes overflow throw OverflowException instead of wrapping. For example, 3
            // tier-1, 2 tier-2 and 1 tier-3 give 3 + 4 + 6 = 13 points.
            return checked(snapshot.Tier1
                + (snapshot.Tier2 * 2)
                + (snapshot.Tier3 * 6));
        }
    }
}
