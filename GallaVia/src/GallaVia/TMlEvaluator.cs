/*
 * Scores past advisory signals with a win-probability model to ask what would have happened if
 * weak signals had been skipped. EvaluateExecutedTradesWhatIf keeps signals from the last lastDays
 * days. For each one it labels the outcome as a win or a loss from its prices, computes its
 * directional PnL, scores it, and collects one TMlEvalRow. Every row is logged. Summarize then
 * builds two summaries over the same rows, one keeping all of them and one keeping only rows whose
 * score reaches the threshold, so the two can be compared. mComputeDirectionalPnl is also used by
 * the replay runner.
 */
using BridaVio.Advisory;
using MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GallaVia
{
    public sealed class TMlWhatIfSummary
    {
        public int Total { get; set; }
        public int Executed { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }

        public decimal TotalPnl { get; set; }
        public decimal AvgPnl { get; set; }
        public decimal AvgWin { get; set; }
        public decimal AvgLoss { get; set; }

        public decimal WorstTrade { get; set; }
        public decimal BestTrade { get; set; }

        /// <summary>
        /// Win rate over kept rows. A row with no label counts in Executed but in neither Wins nor
        /// Losses.
        /// </summary>
        public float WinRate => Executed == 0 ? 0 : (float)Wins / Executed;
    }

    public sealed class TMlEvalRow
    {
        public DateTime CreatedAtUtc { get; set; }
        public string Symbol { get; set; }
        public string Timeframe { get; set; }
        public string Direction { get; set; }
        public bool ExecutedOnBinance { get; set; }
        public bool Closed { get; set; }

        public decimal Entry { get; set; }
        public decimal Close { get; set; }
        public decimal RealizedPnl { get; set; }
        public bool? ActualWin { get; set; }

        public float PWin { get; set; }
    }

    public static class TMlEvaluator
    {
        /// <summary>
        /// PnL equals the price move in the trade's direction times the signal's BTCToTrade
        /// quantity, and any direction other than LONG is treated as short. Example: LONG with
        /// entry 100, close 110 and BTCToTrade 0.5 gives 5, and the same numbers as SHORT give -5.
        /// Open signals and non-positive inputs yield 0.
        /// </summary>
        public static decimal mComputeDirectionalPnl(TAdvisorySignal s)
        {
            if (!s.ClosedAt.HasValue)
                return 0m;

            if (s.Entry <= 0 || (s.ClosePrice ?? 0m) <= 0 || s.Advisory.BTCToTrade <= 0)
                return 0m;

            decimal lPricePnl =
                s.Direction.Equals("LONG", StringComparison.OrdinalIgnoreCase)
                    ? s.ClosePrice.Value - s.Entry
                    : s.Entry - s.ClosePrice.Value;

            return lPricePnl * s.Advisory.BTCToTrade;
        }

        /// <summary>
        /// Returns true for a win and false for a loss, and a close equal to the entry counts as a
        /// loss. Null means there is no usable label: no signal, not closed, a non-positive price,
        /// or a direction other than LONG or SHORT.
        /// </summary>
        public static bool? GetDirectionalLabel(TAdvisorySignal s)
        {
            if (s == null)
                return null;

            if (!s.ClosedAt.HasValue)
                return null;

            decimal lEntry = s.Entry;
            decimal lClose = s.ClosePrice ?? 0m;

            if (lEntry <= 0 || lClose <= 0)
                return null;

            if (string.Equals(s.Direction, "LONG", StringComparison.OrdinalIgnoreCase))
                return lClose > lEntry;

            if (string.Equals(s.Direction, "SHORT", StringComparison.OrdinalIgnoreCase))
                return lClose < lEntry;

            return null;
        }

        public static (TMlWhatIfSummary All, TMlWhatIfSummary Filtered, List<TMlEvalRow> Rows) EvaluateExecutedTradesWhatIf(
            IEnumerable<TAdvisorySignal> allSignals,
            TFuturesLogitScorer scorer,
            int lastDays = 14,
            float threshold = 0.30f,
            bool onlyClosed = true)
        {
            if (allSignals == null)
                throw new ArgumentNullException(nameof(allSignals));

            if (scorer == null)
                throw new ArgumentNullException(nameof(scorer));

            List<TMlEvalRow> lRowsSource;

            var lUtcNow = DateTime.UtcNow;
            // The window is measured back from the current UTC time, and CreatedAt is converted to
            // UTC before the comparison.
            var lUtcFrom = lUtcNow.AddDays(-lastDays);

            var lFiltered = allSignals
                .Where(x => x != null)
                .Where(x => x.CreatedAt.ToUniversalTime() >= lUtcFrom)
                .Where(x => !onlyClosed || x.ClosedAt.HasValue)
                .ToList();

            lRowsSource = new List<TMlEvalRow>(lFiltered.Count);

            foreach (var lSignal in lFiltered)
            {
                bool? lTargetBool = GetDirectionalLabel(lSignal);

                // With onlyClosed set, signals that cannot be labelled are dropped, so every row
                // has an outcome.
                if (onlyClosed && !lTargetBool.HasValue)
                    continue;

                // Only the first item of the scorer's result, the win probability, is used.
                var lRes = scorer.mScore(lSignal);

                lRowsSource.Add(new TMlEvalRow
                {
                    CreatedAtUtc = lSignal.CreatedAt.ToUniversalTime(),
                    Symbol = lSignal.Symbol,
                    Timeframe = lSignal.Timeframe,
                    Direction = lSignal.Direction,
                    ExecutedOnBinance = lSignal.ExecutedOnBinance,
                    Closed = lSignal.ClosedAt.HasValue,
                    Entry = lSignal.Entry,
                    Close = lSignal.ClosePrice ?? 0m,
                    RealizedPnl = mComputeDirectionalPnl(lSignal),
                    ActualWin = lTargetBool,
                    PWin = lRes.Item1,
                });
            }

            // Every row is logged once, split by its score at 0.30.
            foreach (var lRow in lRowsSource.Where(x => x.PWin < 0.30f))
            {
                TLogger.mLog($"[ML-FILTERED] pWin={lRow.PWin:F2} win={lRow.ActualWin} pnl={lRow.RealizedPnl:F2}");
            }
            foreach (var lRow in lRowsSource.Where(x => x.PWin >= 0.30f))
            {
                TLogger.mLog($"[ML->0.30] pWin={lRow.PWin:F2} win={lRow.ActualWin} pnl={lRow.RealizedPnl:F2}");
            }

            // Both summaries share one row list. The filtered summary's Total is therefore still
            // the full row count, while its Executed counts only rows at or above the threshold.
            var lAll = Summarize(lRowsSource, _ => true);
            var lOnlyWins = Summarize(lRowsSource, r => r.PWin >= threshold);

            return (lAll, lOnlyWins, lRowsSource);
        }

        /// <summary>
        /// Best and worst trade are taken from all kept rows. AvgLoss is the mean PnL of losing
        /// rows, so it is normally zero or negative. Each average falls back to zero when there is
        /// nothing to average.
        /// </summary>
        private static TMlWhatIfSummary Summarize(List<TMlEvalRow> rows, Func<TMlEvalRow, bool> keep)
        {
            var lKept = rows.Where(keep).ToList();
            int lExecuted = lKept.Count;

            int lWins = lKept.Count(r => r.ActualWin == true);
            int lLosses = lKept.Count(r => r.ActualWin == false);

            var lPnl = lKept.Select(r => r.RealizedPnl).ToList();
            decimal lTotal = lPnl.Sum();
            decimal lAvg = lExecuted == 0 ? 0m : lTotal / lExecuted;

            var lWinsPnl = lKept.Where(r => r.ActualWin == true).Select(r => r.RealizedPnl).ToList();
            var lLossPnl = lKept.Where(r => r.ActualWin == false).Select(r => r.RealizedPnl).ToList();

            decimal lAvgWin = lWinsPnl.Count == 0 ? 0m : lWinsPnl.Average();
            decimal lAvgLoss = lLossPnl.Count == 0 ? 0m : lLossPnl.Average();

            return new TMlWhatIfSummary
            {
                Total = rows.Count,
                Executed = lExecuted,
                Wins = lWins,
                Losses = lLosses,
                TotalPnl = lTotal,
                AvgPnl = lAvg,
                AvgWin = lAvgWin,
                AvgLoss = lAvgLoss,
                WorstTrade = lPnl.Count == 0 ? 0m : lPnl.Min(),
                BestTrade = lPnl.Count == 0 ? 0m : lPnl.Max(),
            };
        }
    }
}
