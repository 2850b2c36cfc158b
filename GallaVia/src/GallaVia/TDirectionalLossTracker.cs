/*
 * Reads the shared signal history from TAdvisorySignalTracker and derives per-symbol,
 * per-direction statistics from trades that were executed on Binance, have an order id and are
 * closed. Each method filters the history afresh, orders the matches newest first by close time
 * and keeps a bounded number of them. Loss-streak counters walk that list from the newest trade
 * until the streak breaks. Win-rate methods return a fraction of wins, or null when too few trades
 * qualify. The opposite-direction rate reuses the win rate with the other side.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BridaVio.Advisory;

namespace GallaVia
{
    public static class TDirectionalLossTracker
    {
        /// <summary>
        /// Counts the unbroken run of losses among the newest closed trades for this symbol and
        /// direction, so the result never exceeds maxLookback.
        /// </summary>
        public static int GetConsecutiveDirectionalLosses(
            string symbol,
            string direction,
            int maxLookback = 10,
            TimeSpan? maxAge = null,
            TimeSpan? maxGapBetweenLosses = null)
        {
            // Null arguments fall back to 120 hours of history and a 12-hour allowed gap between
            // losses.
            if (!maxAge.HasValue) maxAge = TimeSpan.FromHours(120);
            if (!maxGapBetweenLosses.HasValue) maxGapBetweenLosses = TimeSpan.FromHours(12);

            // A null or empty history yields zero rather than an error.
            List<TAdvisorySignal> allSignals = TAdvisorySignalTracker.mGetAllSignals();
            if (allSignals == null || allSignals.Count == 0)
            {
                return 0;
            }

            // Ages are measured against DateTime.UtcNow, taken once so every signal is compared
            // with the same instant.
            DateTime now = DateTime.UtcNow;

            // 1. Get all closed trades of this direction/symbol, newest to oldest
            var filtered = allSignals
                .Where(s => s != null)
                .Where(s => string.Equals(s.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .Where(s => string.Equals(s.Direction, direction, StringComparison.OrdinalIgnoreCase))
                .Where(s => s.ExecutedOnBinance)
                .Where(s => !string.IsNullOrWhiteSpace(s.OrderId))
                .Where(s => s.ClosedAt.HasValue)
                .Where(s => (now - s.ClosedAt.Value) <= maxAge.Value)
                .OrderByDescending(s => s.ClosedAt.Value)
                .Take(maxLookback)
                .ToList();

            // Holds the close time of the previous, newer loss in the walk; it stays null until
            // the first loss is counted.
            int consecutiveLosses = 0;
            DateTime? lastLossTime = null;

            // 2. Count backwards from newest
            foreach (var signal in filtered)
            {
                // If this trade is NOT a loss, the streak is broken
                if (signal.Outcome != TAdvisorySignalOutcome.Loss) break;

                // If this loss happened too long after the *previous* loss, break the streak
                if (lastLossTime.HasValue)
                {
                    // The list is newest first, so this gap is newer minus older. With the default
                    // 12 hours, losses closed at 10:00, at 04:00 and at 14:00 the day before give
                    // gaps of 6 and 14 hours, so the count stops at 2.
                    TimeSpan gap = lastLossTime.Value - signal.ClosedAt.Value;
                    if (gap > maxGapBetweenLosses.Value) break;
                }

                consecutiveLosses++;
                lastLossTime = signal.ClosedAt.Value;
            }

            return consecutiveLosses;
        }


        /// <summary>
        /// Looks at the newest closed trades of the symbol in any direction. The run ends at the
        /// first trade that is in the other direction or is not a loss, and no age or gap limit
        /// applies.
        /// </summary>
        public static int GetConsecutiveDirectionalLossesOld(string symbol, string direction, int maxLookback = 10)
        {
            List<TAdvisorySignal> allSignals = TAdvisorySignalTracker.mGetAllSignals();
            if (allSignals == null || allSignals.Count == 0)
            {
                return 0;
            }

            // Only consider trades that:
            // - match symbol/direction
            // - were actually executed on Binance
            // - are closed
            var filtered = allSignals
                .Where(s => s != null)
                .Where(s => String.Equals(s.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .Where(s => s.ExecutedOnBinance)
                .Where(s => s.OrderId != "")
                .Where(s => s.ClosedAt.HasValue)
                .OrderByDescending(s => s.ClosedAt.Value)
                .Take(maxLookback)
                .ToList();

            int consecutiveLosses = 0;

            foreach (TAdvisorySignal signal in filtered)
            {
                bool sameDirection = String.Equals(signal.Direction, direction, StringComparison.OrdinalIgnoreCase);
                bool isLoss = signal.Outcome == TAdvisorySignalOutcome.Loss;

                // We want a streak of losses in the SAME direction
                if (!sameDirection || !isLoss)
                {
                    break;
                }

                consecutiveLosses++;
            }

            return consecutiveLosses;
        }

        /// <summary>
        /// Returns wins divided by qualifying trades as a fraction from 0 to 1, not a percentage.
        /// Only the newest lookback trades closed within maxAgeDays of now count, and any outcome
        /// other than Win counts against the rate; for example, 5 wins among 7 trades gives about
        /// 0.714.
        /// </summary>
        public static decimal? GetDirectionalWinRate(string symbol, string direction, int lookback = 10, int minSample = 4, int maxAgeDays = 7)
        {
            var allSignals = TAdvisorySignalTracker.mGetAllSignals();
            if (allSignals == null) return null;

            DateTime cutoff = DateTime.UtcNow.AddDays(-maxAgeDays);

            var filtered = allSignals
                .Where(s => s != null)
                .Where(s => string.Equals(s.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .Where(s => s.ExecutedOnBinance)
                .Where(s => !string.IsNullOrWhiteSpace(s.OrderId))
                .Where(s => s.ClosedAt.HasValue)
                .Where(s => s.ClosedAt.Value >= cutoff)
                .Where(s => string.Equals(s.Direction, direction, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.ClosedAt.Value)
                .Take(lookback)
                .ToList();

            // Null, not zero, marks too few trades, which is fewer than 4 by default.
            if (filtered.Count < minSample)
                return null;

            int wins = filtered.Count(s => s.Outcome == TAdvisorySignalOutcome.Win);
            return (decimal)wins / filtered.Count; // 0.0 – 1.0
        }


        /// <summary>
        /// Same calculation as GetDirectionalWinRate but without the age cutoff, so the newest
        /// lookback trades count however old they are.
        /// </summary>
        public static decimal? GetDirectionalWinRateOld(string symbol, string direction, int lookback = 10, int minSample = 4)
        {
            List<TAdvisorySignal> allSignals = TAdvisorySignalTracker.mGetAllSignals();
            if (allSignals == null)
            {
                return null;
            }

            var filtered = allSignals
                .Where(s => s != null)
                .Where(s => string.Equals(s.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .Where(s => s.ExecutedOnBinance)
                .Where(s => s.OrderId != "")
                .Where(s => s.ClosedAt.HasValue)
                .Where(s => string.Equals(s.Direction, direction, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.ClosedAt.Value)
                .Take(lookback)
                .ToList();

            if (filtered.Count < minSample)
            {
                return null;
            }

            int wins = filtered.Count(s => s.Outcome == TAdvisorySignalOutcome.Win);
            return (decimal)wins / filtered.Count; // 0.0 – 1.0
        }

        /// <summary>
        /// Any direction other than LONG, in any letter case, maps to LONG; that includes SHORT,
        /// null and unknown values. The default minSample here is 3 rather than 4.
        /// </summary>
        public static decimal? GetOppositeDirectionalWinRate(string symbol, string direction, int lookback = 10, int minSample = 3, int maxAgeDays = 7)
        {
            string opposite = String.Equals(direction, "LONG", StringComparison.OrdinalIgnoreCase)
                ? "SHORT" : "LONG";

            return GetDirectionalWinRate(symbol, opposite, lookback, minSample, maxAgeDays);
        }
    }
}
