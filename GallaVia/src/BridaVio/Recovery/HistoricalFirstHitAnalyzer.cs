/*
 * Estimates, from completed 15-minute bars, how often a position's take-profit or stop-loss would
 * be touched first within a fixed horizon. Analyze moves the position's remaining distances to
 * each barrier onto many historical start points and walks forward to see which barrier is hit
 * first. It then tallies hit rates, an expected directional return net of costs, and median times
 * to each hit. Invalid input, misplaced barriers or short history return an estimate carrying only
 * a Note, without setting IsUsable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaVio.Recovery
{
    /// <summary>
    /// Analyses only price bars fully available at the evaluation time. The supplied universe/target is
    /// used directly; no industry/subset comparison is introduced. The analysis is intentionally read-only.
    /// </summary>
    public static class HistoricalFirstHitAnalyzer
    {
        /// <summary>
        /// Signed return of price against entry, positive when price moves in the position's
        /// favour; for a long at 100, a price of 110 gives 0.10, and for a short it gives -0.10.
        /// </summary>
        private static decimal Directional(bool isLong, decimal entry, decimal price)
            => (isLong ? price - entry : entry - price) / entry;

        /// <summary>
        /// Sorts the list in place, then converts the median bar count to hours at four bars per
        /// hour; {2, 4, 6} gives 4 / 4 = 1.0 and {2, 4} gives (2 + 4) / 8 = 0.75. An empty list
        /// yields 0.
        /// </summary>
        private static decimal Median(List<int> bars)
        {
            if (bars.Count == 0) { return 0m; }
            bars.Sort();
            int n = bars.Count;
            return n % 2 == 1 ? bars[n / 2] / 4m : (bars[n / 2 - 1] + bars[n / 2]) / 8m;
        }

        public static ProbabilityEstimate Analyze(
            IList<PriceBar> bars,
            RecoveryPosition position,
            RecoveryConfig cfg,
            DateTime evaluationUtc)
        {
            var result = new ProbabilityEstimate();
            if (bars == null || position == null || cfg == null || position.Entry <= 0m || position.CurrentPrice <= 0m ||
                cfg.HorizonBars < 1 || cfg.SampleStrideBars < 1 || cfg.HistoricalBars < cfg.HorizonBars + 2)
            {
                result.Note = "Invalid input/configuration";
                return result;
            }

            decimal tpDistance = Directional(position.IsLong, position.Entry, position.TakeProfit);
            decimal slDistance = Directional(position.IsLong, position.Entry, position.StopLoss);
            // Because Directional flips the sign for shorts, this one test requires take-profit
            // above and stop below entry for a long, and the reverse for a short.
            if (tpDistance <= 0m || slDistance >= 0m) { result.Note = "TP and SL must be on correct sides of entry"; return result; }
            decimal currentTpDistance = Directional(position.IsLong, position.CurrentPrice, position.TakeProfit);
            decimal currentSlDistance = Directional(position.IsLong, position.CurrentPrice, position.StopLoss);
            // The samples replay distances measured from the current price, so a price already at
            // or past a barrier leaves nothing to test.
            if (currentTpDistance <= 0m || currentSlDistance >= 0m)
            {
                result.Note = "Position at/beyond a barrier; exchange state must be checked";
                return result;
            }

            // Keeps only bars whose 15-minute interval has closed by evaluationUtc and whose
            // positive high and low enclose open and close.
            var series = bars.Where(b => b != null && b.Utc.AddMinutes(15) <= evaluationUtc && b.Open > 0m &&
                b.High >= Math.Max(b.Open, b.Close) && b.Low <= Math.Min(b.Open, b.Close) && b.Low > 0m)
                .OrderBy(b => b.Utc).ToList();
            if (series.Count < cfg.HorizonBars + 2) { result.Note = "Not enough completed history"; return result; }

            int n = series.Count;
            int firstStart = Math.Max(0, n - cfg.HistoricalBars);
            var tpHours = new List<int>();
            var slHours = new List<int>();
            decimal priceTotal = 0m;

            // A start is used only when HorizonBars bars follow it; a stride smaller than the
            // horizon makes neighbouring samples share bars.
            for (int start = firstStart; start + cfg.HorizonBars < n; start += cfg.SampleStrideBars)
            {
                decimal s0 = series[start].Close;
                // For a long with current price 100 and take-profit 105 the distance is 0.05, so
                // from a start close of 200 the take-profit sits at 210.
                decimal tpAbs = position.IsLong ? s0 * (1m + currentTpDistance) : s0 * (1m - currentTpDistance);
                decimal slAbs = position.IsLong ? s0 * (1m + currentSlDistance) : s0 * (1m - currentSlDistance);
                // Very wide distances can put a scaled barrier at or below zero; such starts are
                // skipped and not counted as samples.
                if (tpAbs <= 0m || slAbs <= 0m) { continue; }
                result.Samples++;
                int first = 0; int firstBar = 0;
                for (int k = 1; k <= cfg.HorizonBars; k++)
                {
                    var b = series[start + k];
                    bool tp = position.IsLong ? b.High >= tpAbs : b.Low <= tpAbs;
                    bool sl = position.IsLong ? b.Low <= slAbs : b.High >= slAbs;
                    // A bar crossing both barriers has an unknown intrabar order, so it is marked
                    // ambiguous rather than guessed.
                    if (tp && sl) { first = 3; firstBar = k; break; }
                    if (tp) { first = 1; firstBar = k; break; }
                    if (sl) { first = 2; firstBar = k; break; }
                }
                if (first == 1) { result.TpFirst++; tpHours.Add(firstBar); priceTotal += currentTpDistance; }
                else if (first == 2) { result.SlFirst++; slHours.Add(firstBar); priceTotal += currentSlDistance; }
                else if (first == 3) { result.Ambiguous++; }
                else
                {
                    // With no hit in the horizon, the sample contributes its return from the start
                    // close to the last horizon close.
                    result.Neither++;
                    var terminal = series[start + cfg.HorizonBars].Close;
                    decimal terminalDirectional = Directional(position.IsLong, s0, terminal);
                    priceTotal += terminalDirectional;
                }
            }

            if (result.Samples == 0) { result.Note = "No valid historical starts"; return result; }
            // Conservative treatment: an ambiguous bar is counted as adverse for expected value.
            priceTotal += result.Ambiguous * currentSlDistance;
            result.PTp = result.TpFirst / (decimal)result.Samples;
            result.PSl = (result.SlFirst + result.Ambiguous) / (decimal)result.Samples;
            result.PNeither = result.Neither / (decimal)result.Samples;
            result.ExpectedPriceReturn = priceTotal / result.Samples;
            result.ExpectedNetReturn = result.ExpectedPriceReturn - cfg.EstimatedRoundTripCostFraction - cfg.EstimatedFundingCostFraction;
            result.MedianTpHours = Median(tpHours);
            result.MedianSlHours = Median(slHours);
            // Below MinimumSamples the probabilities are still filled in, but IsUsable stays
            // false.
            result.IsUsable = result.Samples >= cfg.MinimumSamples;
            result.Note = result.IsUsable ? "Overlapping samples may be dependent; validate out of sample" : "Insufficient effective samples; do not switch";
            return result;
        }
    }
}
