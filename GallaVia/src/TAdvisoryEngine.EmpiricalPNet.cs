namespace BridaVio.Advisory;
public partial class TAdvisoryEngine {
    /// <summary>
    /// Each step adds or subtracts a fixed amount from a 0.45 base, and the result depends only on
    /// the arguments.
    /// </summary>
    private static decimal ComputeEmpiricalPNet(
        int decisionScore,
        bool highVol,
        bool vwapShock,
        bool isReEntry,
        bool postWinExhaustion,
        int winStreak = 0,
        int lossStreak = 0
    ) {
        decimal p = 0.45m;

        // Score thresholds stack: a score of 85 passes five checks, giving
        // 0.45+0.03+0.04+0.05+0.06+0.07 = 0.70, and 92 adds 0.03 more for 0.73. Below 65 nothing
        // is added.
        if (decisionScore >= 65) p += 0.03m;
        if (decisionScore >= 70) p += 0.04m;
        if (decisionScore >= 75) p += 0.05m;
        if (decisionScore >= 80) p += 0.06m;
        if (decisionScore >= 85) p += 0.07m;
        if (decisionScore >= 92) p += 0.03m;

        // Each flag subtracts on its own, so all four together remove 0.11.
        if (highVol) p -= 0.03m;
        if (vwapShock) p -= 0.02m;
        if (isReEntry) p -= 0.03m;
        if (postWinExhaustion) p -= 0.03m;

        // Winning streak accommodation
        if (winStreak >= 3) p -= 0.02m;
        // Win penalties stack: a streak of 4 removes 0.03, and 6 or more removes 0.04.
        if (winStreak >= 4) p -= 0.01m;
        if (winStreak >= 6) p -= 0.01m;

        // Losing streak accommodation
        if (lossStreak == 2) p -= 0.02m;
        // Loss checks exclude each other, so only one applies; a streak of 0 or 1 removes nothing.
        if (lossStreak == 3) p -= 0.04m;
        if (lossStreak >= 4) p -= 0.06m;

        // Increased ceiling allows higher conviction trades
        return Clamp(p, 0.40m, 0.75m);
    }

    /// <summary>
    /// Same steps as ComputeEmpiricalPNet, except for larger loss-streak penalties and the narrower
    /// bounds 0.44 and 0.66.
    /// </summary>
    private static decimal ComputeEmpiricalPNetOld(
        int decisionScore,
        bool highVol,
        bool vwapShock,
        bool isReEntry,
        bool postWinExhaustion,
        int winStreak = 0,
        int lossStreak = 0
    ) {
        decimal p = 0.45m;

        if (decisionScore >= 65) p += 0.03m;
        if (decisionScore >= 70) p += 0.04m;
        if (decisionScore >= 75) p += 0.05m;
        if (decisionScore >= 80) p += 0.06m;
        if (decisionScore >= 85) p += 0.07m;
        if (decisionScore >= 92) p += 0.03m;

        if (highVol) p -= 0.03m;
        if (vwapShock) p -= 0.02m;
        if (isReEntry) p -= 0.03m;
        if (postWinExhaustion) p -= 0.03m;

        // Winning streak accommodation
        if (winStreak >= 3) p -= 0.02m;
        if (winStreak >= 4) p -= 0.01m;
        if (winStreak >= 6) p -= 0.01m;

        // Losing streak accommodation
        if (lossStreak == 2) p -= 0.03m;
        // A streak of 3 removes 0.06 here, versus 0.04 in ComputeEmpiricalPNet.
        if (lossStreak == 3) p -= 0.06m;
        if (lossStreak >= 4) p -= 0.09m;

        return Clamp(p, 0.44m, 0.66m);
    }
}
