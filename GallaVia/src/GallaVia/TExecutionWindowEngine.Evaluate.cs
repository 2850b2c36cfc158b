/*
 * Decides whether a trade may go ahead, and at what size, from the recent closed trades that fall
 * in the same hour-of-day bucket. mEvaluate first keeps executed, closed trades inside the
 * lookback window. From those it counts today's trailing win streak and gathers the bucket trades
 * for the same symbol, timeframe and optional direction. It turns their net PnL into a raw
 * average, a shrunk average and a Wilson lower bound on the win rate. The checks then run in a
 * fixed order: daily pause, small sample, strong negative evidence, soft penalty and finally a
 * plain pass. The only state is the config captured in the constructor.
 */
using BridaVio.Advisory;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GallaVia
{
    public sealed class TExecutionWindowEngine
    {
        /// <summary>
        /// Ordered by severity. Pass keeps QtyMultiplier at 1, SoftPenalty lowers it to 0.85 or
        /// 0.70, and Block sets it to 0.
        /// </summary>
        public enum TExecutionDecisionType
        {
            Pass = 0,
            SoftPenalty = 1,
            Block = 2
        }

        private readonly TExecutionWindowConfig _cfg;

        public TExecutionWindowEngine(TExecutionWindowConfig cfg)
        {
            // A null config is replaced by a default one, so _cfg is never null inside mEvaluate.
            _cfg = cfg ?? new TExecutionWindowConfig();
        }

        /// <summary>
        /// Multiplies by sample/(sample+priorStrength), so the sign never changes and only the size
        /// shrinks. Example: average 10 over 20 trades with prior 20 gives weight 0.5 and a result
        /// of 5. A sample of zero or less returns 0, which fails both the &gt; 0 and &lt; 0 tests.
        /// </summary>
        private static decimal ShrinkTowardZero(decimal rawValue, int sample, int priorStrength = 20)
        {
            if (sample <= 0)
                return 0m;

            decimal weight = sample / (decimal)(sample + priorStrength);
            return rawValue * weight;
        }

        /// <summary>
        /// Wilson score lower bound for the win proportion. Example: 6 wins of 10 gives pHat 0.6
        /// and z² 3.8416. The numerator is 0.6 + 0.19208 - 0.35930 = 0.43278 and the denominator is
        /// 1.38416, so the result is about 0.313. A total of zero or less returns 0.
        /// </summary>
        private static decimal WilsonLowerBound(int wins, int total, decimal z = 1.96m)
        {
            if (total <= 0)
                return 0m;

            decimal n = total;
            decimal pHat = wins / n;
            decimal z2 = z * z;

            decimal numerator =
                pHat
                + (z2 / (2m * n))
                - z * (decimal)Math.Sqrt(
                    (double)((pHat * (1m - pHat) + (z2 / (4m * n))) / n));

            decimal denominator = 1m + (z2 / n);

            if (denominator <= 0m)
                return 0m;

            return numerator / denominator;
        }

        /// <summary>
        /// Blank direction means both directions count in the bucket. Every path returns a decision
        /// with DecisionType, QtyMultiplier and Reason set. The statistics fields are filled only
        /// once the bucket has been computed, which is after the two early neutral passes.
        /// </summary>
        public TExecutionWindowDecision mEvaluate(
            string symbol,
            string tf,
            string direction,
            DateTime nowUtc,
            IReadOnlyList<TAdvisorySignal> history)
        {
            var decision = new TExecutionWindowDecision
            {
                DecisionType = TExecutionDecisionType.Pass,
                QtyMultiplier = 1.00m
            };

            if (history == null || history.Count == 0)
            {
                decision.DecisionType = TExecutionDecisionType.Pass;
                decision.QtyMultiplier = 1.00m;
                decision.Reason = "WindowGate: no history -> neutral pass.";
                return decision;
            }

            // Trades that closed before nowUtc minus HistoryLookbackDays are dropped.
            var minClosedAt = nowUtc.AddDays(-_cfg.HistoryLookbackDays);

            // The HistoryLookbackTrades cap is applied to all symbols together, newest first. Busy
            // trading on other symbols can therefore push this symbol's older trades out of both
            // today's streak and the bucket statistics.
            var closedExecuted = history
                .Where(x =>
                    x != null &&
                    x.ExecutedOnBinance &&
                    x.ClosedAt.HasValue &&
                    x.ClosedAt.Value >= minClosedAt &&
                    !string.IsNullOrWhiteSpace(x.Symbol) &&
                    !string.IsNullOrWhiteSpace(x.Timeframe) &&
                    !string.IsNullOrWhiteSpace(x.Direction))
                .OrderByDescending(x => x.ClosedAt!.Value)
                .Take(_cfg.HistoryLookbackTrades)
                .ToList();

            if (closedExecuted.Count == 0)
            {
                decision.DecisionType = TExecutionDecisionType.Pass;
                decision.QtyMultiplier = 1.00m;
                decision.Reason = "WindowGate: no closed executed trades -> neutral pass.";
                return decision;
            }

            // The start of nowUtc's calendar day. Only trades closed at or after it count toward
            // today's streak.
            var dayStart = nowUtc.Date;

            IEnumerable<TAdvisorySignal> todayTradesQuery;

            // With the global pause, the streak uses every symbol's trades today; otherwise only
            // the same symbol and timeframe count. Direction is ignored either way. The list is
            // sorted oldest first because the streak is read backward from the end.
            if (_cfg.UseGlobalDailyPause)
            {
                todayTradesQuery = closedExecuted
                    .Where(x => x.ClosedAt!.Value >= dayStart)
                    .OrderBy(x => x.ClosedAt!.Value);
            }
            else
            {
                todayTradesQuery = closedExecuted
                    .Where(x =>
                        x.ClosedAt!.Value >= dayStart &&
                        x.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase) &&
                        x.Timeframe.Equals(tf, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(x => x.ClosedAt!.Value);
            }

            var todayTrades = todayTradesQuery.ToList();

            int consecutiveWinsToday = GetTrailingConsecutiveWins(todayTrades);

            // The clamp to at least 1 keeps the divisions below from dividing by zero. Example:
            // BucketHours 4 at 14:xx gives bucket 3, which covers 12:00 to 15:59 on any day in the
            // lookback.
            int bucketHours = Math.Max(1, _cfg.BucketHours);
            int bucket = Math.Max(0, nowUtc.Hour / bucketHours);

            decision.BucketIndex = bucket;
            decision.ConsecutiveWinsToday = consecutiveWinsToday;

            bool filterDirection = !string.IsNullOrWhiteSpace(direction);

            // Matches symbol, timeframe, optional direction and the close hour's bucket.
            // MaxBucketTrades is applied before trades without a net PnL are dropped, so n can
            // fall below the cap even when more matching trades exist.
            var bucketTrades = closedExecuted
                .Where(x =>
                    string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Timeframe, tf, StringComparison.OrdinalIgnoreCase) &&
                    (!filterDirection ||
                     string.Equals(x.Direction, direction, StringComparison.OrdinalIgnoreCase)) &&
                    x.ClosedAt.HasValue &&
                    (x.ClosedAt.Value.Hour / bucketHours) == bucket)
                .OrderByDescending(x => x.ClosedAt!.Value)
                .Take(_cfg.MaxBucketTrades)
                .ToList()
                .Select(x => new
                {
                    Trade = x,
                    Pnl = GetNetPnl(x)
                })
                .Where(x => x.Pnl.HasValue)
                .OrderByDescending(x => x.Trade.ClosedAt!.Value)
                .ToList();

            int n = bucketTrades.Count;

            decimal avgPnl = n > 0
                ? bucketTrades.Average(x => x.Pnl!.Value)
                : 0m;

            // Wins here are counted by net PnL > 0, not by Outcome. A PnL of exactly zero counts
            // as a non-win.
            int wins = bucketTrades.Count(x => x.Pnl!.Value > 0m);

            decimal rawWinRate = n > 0
                ? (decimal)wins / n
                : 0m;

            decimal wilson = n > 0
                ? WilsonLowerBound(wins, n)
                : 0m;

            // bucketTrades is already newest first, so this takes the latest RecentBucketLookback
            // trades.
            var recent = bucketTrades
                .Take(_cfg.RecentBucketLookback)
                .ToList();

            decimal recentAvg = recent.Count > 0
                ? recent.Average(x => x.Pnl!.Value)
                : 0m;

            // The recent average uses a smaller prior but also a smaller sample. Example: 5 recent
            // trades with prior 10 get weight 1/3, while 30 bucket trades with prior 20 get weight
            // 0.6.
            decimal adjAvg = ShrinkTowardZero(avgPnl, n, priorStrength: 20);
            decimal adjRecentAvg = ShrinkTowardZero(recentAvg, recent.Count, priorStrength: 10);

            // Score is stored and written into Reason. The decision branches below test the
            // underlying values directly rather than Score.
            int score = 0;

            if (adjAvg > 0m) score++;
            if (adjRecentAvg > 0m) score++;
            if (wilson >= 0.42m) score++;
            if (n >= _cfg.MinBucketSample) score++;
            if (recent.Count >= 5 && adjRecentAvg < 0m) score--;

            decision.SampleSize = n;
            decision.RecentSampleSize = recent.Count;
            decision.Wins = wins;
            decision.WinRate = rawWinRate;
            decision.WilsonWinRate = wilson;
            decision.AvgNetPnl = avgPnl;
            decision.RecentAvgNetPnl = recentAvg;
            decision.AdjustedAvgNetPnl = adjAvg;
            decision.AdjustedRecentAvgNetPnl = adjRecentAvg;
            decision.Score = score;

            // Checked first, so the daily pause overrides even the small-sample pass. It needs
            // both flags: example threshold 3 with the three latest trades today all wins gives
            // Block with PauseForDay set.
            if (_cfg.PauseForRestOfDay &&
                _cfg.PauseAfterConsecutiveWins > 0 &&
                consecutiveWinsToday >= _cfg.PauseAfterConsecutiveWins)
            {
                decision.DecisionType = TExecutionDecisionType.Block;
                decision.PauseForDay = true;
                decision.QtyMultiplier = 0m;
                decision.Reason =
                    $"WindowGate: BLOCK (daily pause after {consecutiveWinsToday} wins). " +
                    $"Bucket={bucket}, Sample={n}, RecentSample={recent.Count}, " +
                    $"Wins={wins}, WR={rawWinRate:P1}, WilsonWR={wilson:P1}, " +
                    $"AvgNet={avgPnl:F2}, RecentAvg={recentAvg:F2}, " +
                    $"AdjAvg={adjAvg:F2}, AdjRecent={adjRecentAvg:F2}, Score={score}.";

                return decision;
            }

            // Below the minimum sample the trade passes at full size, however negative the
            // statistics are.
            if (n < _cfg.MinBucketSample)
            {
                decision.DecisionType = TExecutionDecisionType.Pass;
                decision.QtyMultiplier = 1.00m;
                decision.Reason =
                    $"WindowGate: PASS (small sample={n} < {_cfg.MinBucketSample}). " +
                    $"Bucket={bucket}, RecentSample={recent.Count}, Wins={wins}, " +
                    $"WR={rawWinRate:P1}, WilsonWR={wilson:P1}, " +
                    $"AvgNet={avgPnl:F2}, RecentAvg={recentAvg:F2}, " +
                    $"AdjAvg={adjAvg:F2}, AdjRecent={adjRecentAvg:F2}, Score={score}.";

                return decision;
            }

            // Blocks only when all of these hold: at least 5 recent trades, Wilson below 0.42, and
            // both shrunk averages negative.
            if (n >= _cfg.MinBucketSample &&
                recent.Count >= 5 &&
                wilson < 0.42m &&
                adjAvg < 0m &&
                adjRecentAvg < 0m)
            {
                decision.DecisionType = TExecutionDecisionType.Block;
                decision.QtyMultiplier = 0m;
                decision.Reason =
                    "WindowGate: BLOCK (strong negative evidence). " +
                    $"Bucket={bucket}, Sample={n}, RecentSample={recent.Count}, " +
                    $"Wins={wins}, WR={rawWinRate:P1}, WilsonWR={wilson:P1}, " +
                    $"AvgNet={avgPnl:F2}, RecentAvg={recentAvg:F2}, " +
                    $"AdjAvg={adjAvg:F2}, AdjRecent={adjRecentAvg:F2}, Score={score}.";

                return decision;
            }

            // The 0.45 Wilson threshold is above the 0.42 used for blocking. A Wilson of 0.43 with
            // a positive recent average therefore still gets a penalty.
            if (adjRecentAvg < 0m || wilson < 0.45m)
            {
                decision.DecisionType = TExecutionDecisionType.SoftPenalty;

                decimal qty = 1.00m;

                // Thinner evidence gets the milder cut. Example: n 12 or 5 recent trades gives
                // 0.85, while n 20 with 6 recent trades gives 0.70.
                if (n < 16 || recent.Count < 6)
                    qty = 0.85m;
                else
                    qty = 0.70m;

                decision.QtyMultiplier = qty;
                decision.Reason =
                    $"WindowGate: SOFT PENALTY x{decision.QtyMultiplier:0.00}. " +
                    $"Bucket={bucket}, Sample={n}, RecentSample={recent.Count}, " +
                    $"Wins={wins}, WR={rawWinRate:P1}, WilsonWR={wilson:P1}, " +
                    $"AvgNet={avgPnl:F2}, RecentAvg={recentAvg:F2}, " +
                    $"AdjAvg={adjAvg:F2}, AdjRecent={adjRecentAvg:F2}, Score={score}.";

                return decision;
            }

            decision.DecisionType = TExecutionDecisionType.Pass;
            decision.QtyMultiplier = 1.00m;
            decision.Reason =
                "WindowGate: PASS. " +
                $"Bucket={bucket}, Sample={n}, RecentSample={recent.Count}, " +
                $"Wins={wins}, WR={rawWinRate:P1}, WilsonWR={wilson:P1}, " +
                $"AvgNet={avgPnl:F2}, RecentAvg={recentAvg:F2}, " +
                $"AdjAvg={adjAvg:F2}, AdjRecent={adjRecentAvg:F2}, Score={score}.";

            return decision;
        }


        /// <summary>
        /// Walks from the end of the list and stops at the first non-win. The list must be sorted
        /// oldest first, and an empty list returns 0.
        /// </summary>
        private static int GetTrailingConsecutiveWins(List<TAdvisorySignal> trades)
        {
            int streak = 0;

            for (int i = trades.Count - 1; i >= 0; i--)
            {
                if (!IsWin(trades[i]))
                    break;

                streak++;
            }

            return streak;
        }

        /// <summary>
        /// Outcome Win counts even with no PnL. Otherwise the trade needs a positive net PnL.
        /// </summary>
        private static bool IsWin(TAdvisorySignal x)
        {
            if (x == null)
                return false;

            if (x.Outcome == TAdvisorySignalOutcome.Win)
                return true;

            decimal? pnl = GetNetPnl(x);
            return pnl.HasValue && pnl.Value > 0m;
        }

        /// <summary>
        /// Outcome Loss counts directly. A missing PnL is treated as zero, so it never makes the
        /// trade a loss.
        /// </summary>
        private static bool IsLoss(TAdvisorySignal x)
        {
            if (x == null)
                return false;

            if (x.Outcome == TAdvisorySignalOutcome.Loss)
                return true;

            return (GetNetPnl(x) ?? 0m) < 0m;
        }

        /// <summary>
        /// With HitLevel null, RecoveredNetPnl is returned as stored. Otherwise a win returns
        /// TakeProfit1Amount and a loss returns minus the absolute StopLossAmount, so a loss is
        /// negative whatever sign is stored. Any other outcome returns null and is left out of the
        /// bucket statistics.
        /// </summary>
        private static decimal? GetNetPnl(TAdvisorySignal x)
        {
            if (x == null)
                return null;

            if (x.Outcome == TAdvisorySignalOutcome.Win)
            {
                if (x.HitLevel == null)
                    return x.RecoveredNetPnl;
                return x.Advisory.TakeProfit1Amount;
            }

            if (x.Outcome == TAdvisorySignalOutcome.Loss)
            {
                if (x.HitLevel == null)
                    return x.RecoveredNetPnl;
                return -Math.Abs(x.Advisory.StopLossAmount);
            }

            return null;
        }
    }
}
