/*
 * Grades how well a momentum entry is confirmed by RSI and MACD, and turns that grade into a size
 * multiplier near 1. The score-RSI gap is bucketed into a penalty, and the MACD histogram change
 * into a bonus or a penalty. ComputeMomentumQualityFactor adds the two at 1.25% per point, then
 * clamps the result. Directions other than LONG or SHORT (matched case-insensitively) get a gap of
 * 0 and no MACD adjustment, which gives a factor of 1.
 */
using System;

public static class TMomentumQuality
{
    /// <summary>
    /// Computes the gap between raw momentum score and RSI alignment.
    /// Higher gap = more synthetic entry (score high but RSI not confirming direction).
    /// For LONG: gap = RawScore - RSI (high gap means score overconfident vs RSI weak)
    /// For SHORT: gap = (100 - RawScore) - (100 - RSI), i.e. RSI - RawScore.
    /// </summary>
    public static decimal ComputeScoreRsiGap(int rawScore, decimal rsi, string direction)
    {
        // Example LONG: RawScore 80 with RSI 55 gives a gap of 25, which ComputeGapPenalty turns
        // into -4.
        if (string.Equals(direction, "LONG", StringComparison.OrdinalIgnoreCase))
            return rawScore - rsi;  // High score, low RSI = synthetic long
        // For SHORT this reduces to rsi - rawScore, so RawScore 20 with RSI 50 gives 30.
        if (string.Equals(direction, "SHORT", StringComparison.OrdinalIgnoreCase))
            return (100 - rawScore) - (100 - rsi);  // Low short-confidence, high RSI = synthetic short
        return 0m;
    }

    /// <summary>
    /// Returns momentum quality penalty based on score-RSI gap.
    /// Large gap = synthetic entry (momentum without RSI confirmation).
    /// Gap &lt;= 20: 0 penalty (fine)
    /// Gap 20–30: -4 penalty
    /// Gap 30–40: -8 penalty
    /// Gap &gt; 40: -12 penalty
    /// </summary>
    public static int ComputeGapPenalty(decimal gap)
    {
        // Negative gaps, where RSI runs ahead of the score, land in the first bucket and are never
        // penalised. Bucket upper bounds are inclusive, so a gap of exactly 30 gives -4.
        if (gap <= 20m) return 0;
        if (gap <= 30m) return -4;
        if (gap <= 40m) return -8;
        return -12;
    }

    /// <summary>
    /// Computes MACD histogram acceleration: whether MACD hist is increasing (strong trend) or decreasing.
    /// Returns: +4 (strong acceleration), +3 (recent reversal into direction), 0 (neutral),
    /// -2 (mild deceleration or no momentum), -4 (strong deceleration).
    /// </summary>
    public static int ComputeMacdAcceleration(decimal macdHist, decimal macdPrevHist, string direction)
    {
        if (string.Equals(direction, "LONG", StringComparison.OrdinalIgnoreCase))
        {
            // With both bars positive the ratio decides: for prev 10, hist above 10.5 gives +4,
            // below 8 gives -4 and below 9.5 gives -2. Anything from 9.5 to 10.5 falls through to
            // 0.
            if (macdHist > decimal.Zero && macdPrevHist > decimal.Zero)
            {
                if (macdHist > macdPrevHist * 1.05m) return +4;   // Strong acceleration
                if (macdHist < macdPrevHist * 0.80m) return -4;   // Strong deceleration
                if (macdHist < macdPrevHist * 0.95m) return -2;   // Mild deceleration
            }
            else if (macdHist > decimal.Zero && macdPrevHist <= decimal.Zero)
            {
                return +3;  // Recent bullish reversal
            }
            else if (macdHist <= decimal.Zero)
            {
                return -2;  // No bullish momentum
            }
        }
        else if (string.Equals(direction, "SHORT", StringComparison.OrdinalIgnoreCase))
        {
            // For negative bars the multipliers act as a mirror: for prev -10, hist below -10.5
            // gives +4, above -8 gives -4 and above -9.5 gives -2. Anything from -10.5 to -9.5
            // falls through to 0.
            if (macdHist < decimal.Zero && macdPrevHist < decimal.Zero)
            {
                // More negative = stronger downtrend
                if (macdHist < macdPrevHist * 1.05m) return +4;   // Strong downtrend increasing
                if (macdHist > macdPrevHist * 0.80m) return -4;   // Momentum reversing strongly
                if (macdHist > macdPrevHist * 0.95m) return -2;   // Mild reversal
            }
            else if (macdHist < decimal.Zero && macdPrevHist >= decimal.Zero)
            {
                return +3;  // Recent bearish reversal
            }
            else if (macdHist >= decimal.Zero)
            {
                return -2;  // No bearish momentum
            }
        }

        return 0;  // Neutral
    }

    /// <summary>
    /// Composite momentum quality factor for qty/size adjustment.
    /// Combines penalty from score-RSI gap + acceleration bonus/penalty into a qty multiplier.
    /// Output range: [0.80..1.10] to soften size without hard blocking.
    /// Negative adjustments reduce size by up to ~20%, positive adjustments boost up to +5%.
    /// </summary>
    public static decimal ComputeMomentumQualityFactor(
      int rawScore,
      decimal rsi,
      decimal macdHist,
      decimal macdPrevHist,
      string direction)
    {
        // Compute component penalties/bonuses
        int gapPenalty = ComputeGapPenalty(ComputeScoreRsiGap(rawScore, rsi, direction));
        int accelAdjust = ComputeMacdAcceleration(macdHist, macdPrevHist, direction);

        // Combine: start from 1.0 (no adjustment), add accumulated penalties/bonuses
        int totalAdjust = gapPenalty + accelAdjust;  // typically -16..+4 integer
        // Gap penalties run from -12 to 0 and acceleration from -4 to +4, so -16 gives exactly
        // 0.80 and +4 gives 1.05. Example: a gap of 25 (-4) with strong acceleration (+4) nets 0
        // and leaves 1.00.
        decimal factorRaw = 1.00m + (totalAdjust * 0.0125m);  // Each 1-point = ±1.25%

        // Clamp into safe range [0.80..1.10]
        return Math.Max(0.80m, Math.Min(1.10m, factorRaw));
    }

    /// <summary>
    /// Minimal gap-only variant if MACD data unavailable.
    /// </summary>
    public static decimal ComputeMomentumQualityFromGapOnly(
        int rawScore,
        decimal rsi,
        string direction)
    {
        int gapPenalty = ComputeGapPenalty(ComputeScoreRsiGap(rawScore, rsi, direction));
        // The four penalties give 1.00, 0.95, 0.90 or 0.85, all already inside the clamp range.
        decimal factorRaw = 1.00m + (gapPenalty * 0.0125m);
        return Math.Max(0.85m, Math.Min(1.05m, factorRaw));
    }
}
