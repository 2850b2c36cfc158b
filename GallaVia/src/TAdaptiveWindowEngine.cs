/*
 * Decides, for one trade request, whether to pass it, shrink its quantity or block it, using the
 * closed executed trades in the supplied history. Evaluate first narrows the history to the same
 * symbol, timeframe and (optionally) direction inside a lookback window. It checks today's
 * trailing winning streak for an optional pause, then splits the trades into the current
 * time-of-day bucket, its two neighbouring buckets and all buckets. ComputeStats turns each group
 * into a Wilson lower-bound win rate and recency-weighted, shrunk average PnL. These are blended
 * with reliability-scaled weights, and the blend picks Block, SoftPenalty or Pass with a quantity
 * multiplier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaVio.Advisory;

public class TAdaptiveWindowEngine
{
    /// <summary>
    /// Ordered by severity; only Block stops execution, while SoftPenalty lets the trade run at a
    /// reduced quantity.
    /// </summary>
    public enum TAdaptiveExecutionDecisionType
    {
        Pass = 0,
        SoftPenalty = 1,
        Block = 2
    }

    /// <summary>
    /// Results for one group of trades; every field stays zero when the group has no trade with a
    /// known PnL.
    /// </summary>
    public class TWindowStats
    {
        public int Sample { get; set; }
        public int Wins { get; set; }
        public decimal WinRate { get; set; }
        public decimal WilsonWinRate { get; set; }
        public decimal AvgNet { get; set; }
        public decimal RecentAvg { get; set; }
        public decimal AdjAvg { get; set; }
        public decimal AdjRecent { get; set; }
    }

    public class TAdaptiveWindowDecision
    {
        public TAdaptiveExecutionDecisionType DecisionType { get; set; }
        public bool AllowExecution { get { return DecisionType != TAdaptiveExecutionDecisionType.Block; } }
        public string Reason { get; set; }

        public int CurrentBucketIndex { get; set; }
        public int PrevBucketIndex { get; set; }
        public int NextBucketIndex { get; set; }

        public decimal CompositeScore { get; set; }
        public decimal CompositeWilson { get; set; }
        public decimal CompositeAdjAvg { get; set; }
        public decimal CompositeAdjRecent { get; set; }

        public int PrimarySample { get; set; }
        public int NeighborSample { get; set; }
        public int GlobalSample { get; set; }
        public int RecentSample { get; set; }

        public int ConsecutiveWinsToday { get; set; }
        public bool PauseForDay { get; set; }

        /// <summary>
        /// Starts at 1 so that every early return keeps full size; only Block paths set it to 0.
        /// </summary>
        public decimal QtyMultiplier { get; set; } = 1.00m;
    }

    public class TAdaptiveWindowConfig
    {
        public int PrimaryBucketHours { get; set; } = 8;
        /// <summary>
        /// Trade count at which a window's reliability weight reaches 1, and the primary sample
        /// needed before a hard block is possible.
        /// </summary>
        public int MinSampleForHardBlock { get; set; } = 24;
        public int MinRecentSampleForHardBlock { get; set; } = 6;
        public int HistoryLookbackDays { get; set; } = 45;
        public int HistoryLookbackTrades { get; set; } = 300;
        public int RecentLookbackCount { get; set; } = 10;
        /// <summary>
        /// Applied to each window after newest-first ordering, so the newest trades are the ones
        /// kept.
        /// </summary>
        public int MaxTradesPerWindow { get; set; } = 100;

        public decimal WilsonBlockThreshold { get; set; } = 0.40m;
        public decimal WilsonPenaltyThreshold { get; set; } = 0.45m;

        public decimal StrongPenaltyQtyMult { get; set; } = 0.70m;
        public decimal LightPenaltyQtyMult { get; set; } = 0.85m;

        /// <summary>
        /// Weights are relative to the primary bucket, which has weight 1 before reliability
        /// scaling.
        /// </summary>
        public decimal NeighborBucketWeight { get; set; } = 0.50m;
        public decimal GlobalContextWeight { get; set; } = 0.25m;
        public decimal RecencyHalfLifeDays { get; set; } = 10m;

        public bool FilterByDirection { get; set; } = true;
        public bool EnableDailyPause { get; set; } = false;
        /// <summary>
        /// A value of zero keeps the pause off even when EnableDailyPause is true.
        /// </summary>
        public int PauseAfterConsecutiveWins { get; set; } = 0;
    }

    private readonly TAdaptiveWindowConfig _cfg;
    /// <summary>
    /// Earliest close time any trade may have to be counted, whatever HistoryLookbackDays allows.
    /// </summary>
    private DateTime _strategyResetDateUtc = new DateTime(2026, 2, 18, 0, 0, 0, DateTimeKind.Utc);

    public TAdaptiveWindowEngine(TAdaptiveWindowConfig cfg)
    {
        _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
    }

    /// <summary>
    /// Returns Pass with multiplier 1 whenever data is missing or too thin, so a lack of history
    /// never blocks a trade. The checks run in order: daily pause, then hard block, then soft
    /// penalty, then pass.
    /// </summary>
    public TAdaptiveWindowDecision Evaluate(string symbol, string tf, string direction, DateTime nowUtc, IReadOnlyList<TAdvisorySignal> history)
    {
        var decision = new TAdaptiveWindowDecision
        {
            DecisionType = TAdaptiveExecutionDecisionType.Pass,
            QtyMultiplier = 1.00m
        };

        if (history == null || history.Count == 0)
        {
            decision.Reason = "AdaptiveWindow: no history -> pass.";
            return decision;
        }

        var minClosedAt = nowUtc.AddDays(-_cfg.HistoryLookbackDays);
        // The later of the two cutoffs wins, so trades closed before the fixed reset time are
        // ignored even inside the lookback.
        var effectiveMinClosedAt = minClosedAt > _strategyResetDateUtc ? minClosedAt : _strategyResetDateUtc;

        // The null and whitespace checks run before the comparisons, which are case-insensitive.
        // Newest-first ordering makes Take keep the most recent HistoryLookbackTrades.
        var trades = history
            .Where(x =>
                x != null
                && x.ExecutedOnBinance
                && x.ClosedAt.HasValue
                && x.ClosedAt.Value >= effectiveMinClosedAt
                && !string.IsNullOrWhiteSpace(x.Symbol)
                && !string.IsNullOrWhiteSpace(x.Timeframe)
                && !string.IsNullOrWhiteSpace(x.Direction)
                && string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Timeframe, tf, StringComparison.OrdinalIgnoreCase)
                && (!_cfg.FilterByDirection || string.Equals(x.Direction, direction, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => x.ClosedAt.Value)
            .Take(_cfg.HistoryLookbackTrades)
            .ToList();

        if (trades.Count == 0)
        {
            decision.Reason = "AdaptiveWindow: no matching closed executed trades -> pass.";
            return decision;
        }

        // The day starts at midnight of nowUtc's date. Today's trades are drawn from the already
        // limited list and sorted oldest-first, so the streak count reads from the end.
        var dayStart = nowUtc.Date;
        var todayTrades = trades
            .Where(x => x.ClosedAt.Value >= dayStart)
            .OrderBy(x => x.ClosedAt.Value)
            .ToList();

        decision.ConsecutiveWinsToday = GetTrailingConsecutiveWins(todayTrades);

        // 4) optional daily pause
        if (_cfg.EnableDailyPause
            && _cfg.PauseAfterConsecutiveWins > 0
            && decision.ConsecutiveWinsToday >= _cfg.PauseAfterConsecutiveWins)
        {
            decision.DecisionType = TAdaptiveExecutionDecisionType.Block;
            decision.QtyMultiplier = 0.00m;
            decision.PauseForDay = true;
            decision.Reason = $"AdaptiveWindow: BLOCK daily pause after {decision.ConsecutiveWinsToday} wins.";
            return decision;
        }

        // With 8-hour buckets there are 3 per day. At 02:00 the current bucket is 0, the previous
        // is (0-1+3)%3=2 and the next is 1, wrapping around midnight.
        var bucketHours = Math.Max(1, _cfg.PrimaryBucketHours);
        var bucketsPerDay = Math.Max(1, 24 / bucketHours);

        var currentBucket = nowUtc.Hour / bucketHours;
        var prevBucket = (currentBucket - 1 + bucketsPerDay) % bucketsPerDay;
        var nextBucket = (currentBucket + 1) % bucketsPerDay;

        decision.CurrentBucketIndex = currentBucket;
        decision.PrevBucketIndex = prevBucket;
        decision.NextBucketIndex = nextBucket;

        var primaryTrades = trades
            .Where(x => GetBucketIndex(x.ClosedAt.Value, bucketHours) == currentBucket)
            .Take(_cfg.MaxTradesPerWindow)
            .ToList();

        var neighborTrades = trades
            .Where(x =>
            {
                var idx = GetBucketIndex(x.ClosedAt.Value, bucketHours);
                return idx == prevBucket || idx == nextBucket;
            })
            .Take(_cfg.MaxTradesPerWindow)
            .ToList();

        // The global window spans all buckets, so it overlaps the primary and neighbour windows.
        var globalTrades = trades
            .Take(_cfg.MaxTradesPerWindow)
            .ToList();

        var primary = ComputeStats(primaryTrades, nowUtc);
        var neighbor = ComputeStats(neighborTrades, nowUtc);
        var global = ComputeStats(globalTrades, nowUtc);

        decision.PrimarySample = primary.Sample;
        decision.NeighborSample = neighbor.Sample;
        decision.GlobalSample = global.Sample;
        // Counts how many primary trades feed the recent average, capped at RecentLookbackCount.
        decision.RecentSample = primary.Sample > 0 ? Math.Min(primary.Sample, _cfg.RecentLookbackCount) : 0;

        // Reliability scales each weight by sample/target. With target 24 and a primary sample of
        // 12, wPrimary=0.5; a neighbour sample of 30 gives 0.5×1=0.5; a global sample of 60 gives
        // 0.25×1=0.25.
        var primaryRel = Reliability(primary.Sample, _cfg.MinSampleForHardBlock);
        var neighborRel = Reliability(neighbor.Sample, _cfg.MinSampleForHardBlock);
        var globalRel = Reliability(global.Sample, _cfg.MinSampleForHardBlock);

        var wPrimary = 1.0m * primaryRel;
        var wNeighbor = _cfg.NeighborBucketWeight * neighborRel;
        var wGlobal = _cfg.GlobalContextWeight * globalRel;
        var totalWeight = wPrimary + wNeighbor + wGlobal;

        // With positive configured weights, this is reached only when none of the three windows
        // has a trade with a known PnL.
        if (totalWeight <= 0m)
        {
            decision.Reason = "AdaptiveWindow: insufficient reliable data -> pass.";
            return decision;
        }

        // Each composite is a weighted mean of the three windows. In the example above, a primary
        // Wilson of 0.30, a neighbour Wilson of 0.50 and a global Wilson of 0.50 give
        // (0.15+0.25+0.125)/1.25=0.42.
        decimal compositeWilson =
            (primary.WilsonWinRate * wPrimary +
             neighbor.WilsonWinRate * wNeighbor +
             global.WilsonWinRate * wGlobal) / totalWeight;

        decimal compositeAdjAvg =
            (primary.AdjAvg * wPrimary +
             neighbor.AdjAvg * wNeighbor +
             global.AdjAvg * wGlobal) / totalWeight;

        decimal compositeAdjRecent =
            (primary.AdjRecent * wPrimary +
             neighbor.AdjRecent * wNeighbor +
             global.AdjRecent * wGlobal) / totalWeight;

        decision.CompositeWilson = compositeWilson;
        decision.CompositeAdjAvg = compositeAdjAvg;
        decision.CompositeAdjRecent = compositeAdjRecent;

        // The score ranges from -0.5 to 3.5. It is reported in CompositeScore and Reason, and the
        // branches below do not read it.
        decimal score = 0m;
        if (compositeAdjAvg > 0m) score += 1.0m;
        if (compositeAdjRecent > 0m) score += 1.0m;
        if (compositeWilson >= 0.42m) score += 1.0m;
        if (primary.Sample >= _cfg.MinSampleForHardBlock) score += 0.5m;
        if (primary.AdjRecent < 0m) score -= 0.5m;
        decision.CompositeScore = score;

        // 3) auto-block
        if (primary.Sample >= _cfg.MinSampleForHardBlock
            && primary.Sample >= _cfg.MinRecentSampleForHardBlock
            && compositeWilson < _cfg.WilsonBlockThreshold
            && compositeAdjAvg < 0m
            && compositeAdjRecent < 0m)
        {
            // Reached only when the primary sample meets both minimums and the composite Wilson is
            // below WilsonBlockThreshold while both composite averages are negative. A failing
            // recent trend alone leads to at most a soft penalty.
            decision.DecisionType = TAdaptiveExecutionDecisionType.Block;
            decision.QtyMultiplier = 0m;
            decision.Reason =
                "AdaptiveWindow: BLOCK strong negative. " +
                $"Bucket={currentBucket}, PrimarySample={primary.Sample}, NeighborSample={neighbor.Sample}, GlobalSample={global.Sample}, " +
                $"CompWilson={compositeWilson:P1}, CompAdjAvg={compositeAdjAvg:F2}, CompAdjRecent={compositeAdjRecent:F2}, Score={score:F2}.";
            return decision;
        }

        // 2) soft penalty
        if (compositeAdjRecent < 0m || compositeWilson < _cfg.WilsonPenaltyThreshold)
        {
            decision.DecisionType = TAdaptiveExecutionDecisionType.SoftPenalty;
            // A negative recent trend or a Wilson below WilsonPenaltyThreshold reduces size. The
            // stronger cut applies once the primary bucket has at least 12 trades.
            decision.QtyMultiplier = primary.Sample >= 12 ? _cfg.StrongPenaltyQtyMult : _cfg.LightPenaltyQtyMult;

            decision.Reason =
                $"AdaptiveWindow: SOFT PENALTY x{decision.QtyMultiplier:0.00}. " +
                $"Bucket={currentBucket}, PrimarySample={primary.Sample}, NeighborSample={neighbor.Sample}, GlobalSample={global.Sample}, " +
                $"CompWilson={compositeWilson:P1}, CompAdjAvg={compositeAdjAvg:F2}, CompAdjRecent={compositeAdjRecent:F2}, Score={score:F2}.";
            return decision;
        }

        // 1) pass
        decision.DecisionType = TAdaptiveExecutionDecisionType.Pass;
        // Reached when the recent trend is not negative and the Wilson is at or above the penalty
        // threshold.
        decision.QtyMultiplier = 1.00m;
        decision.Reason =
            "AdaptiveWindow: PASS. " +
            $"Bucket={currentBucket}, PrimarySample={primary.Sample}, NeighborSample={neighbor.Sample}, GlobalSample={global.Sample}, " +
            $"CompWilson={compositeWilson:P1}, CompAdjAvg={compositeAdjAvg:F2}, CompAdjRecent={compositeAdjRecent:F2}, Score={score:F2}.";
        return decision;
    }

    /// <summary>
    /// Trades without a known PnL are dropped before counting, so Sample may be smaller than the
    /// input count. Newest-first ordering makes the recent slice the latest RecentLookbackCount
    /// trades.
    /// </summary>
    private TWindowStats ComputeStats(List<TAdvisorySignal> trades, DateTime nowUtc)
    {
        var stats = new TWindowStats();

        if (trades == null || trades.Count == 0)
            return stats;

        var pnlTrades = trades
            .Select(x => new
            {
                Trade = x,
                Pnl = GetNetPnl(x),
                Weight = TimeDecayWeight(nowUtc, x.ClosedAt ?? nowUtc)
            })
            .Where(x => x.Pnl.HasValue)
            .OrderByDescending(x => x.Trade.ClosedAt.Value)
            .ToList();

        if (pnlTrades.Count == 0)
            return stats;

        stats.Sample = pnlTrades.Count;
        stats.Wins = pnlTrades.Count(x => x.Pnl.Value > 0m);
        stats.WinRate = stats.Sample > 0 ? (decimal)stats.Wins / stats.Sample : 0m;
        stats.WilsonWinRate = stats.Sample > 0 ? WilsonLowerBound(stats.Wins, stats.Sample) : 0m;

        // The fallback to 1 prevents division by zero if every weight is zero.
        decimal totalWeightAll = pnlTrades.Sum(x => x.Weight);
        if (totalWeightAll <= 0m) totalWeightAll = 1m;

        stats.AvgNet = pnlTrades.Sum(x => x.Pnl.Value * x.Weight) / totalWeightAll;

        var recent = pnlTrades.Take(_cfg.RecentLookbackCount).ToList();
        decimal totalWeightRecent = recent.Sum(x => x.Weight);
        if (totalWeightRecent <= 0m) totalWeightRecent = 1m;

        stats.RecentAvg = recent.Count > 0
            ? recent.Sum(x => x.Pnl.Value * x.Weight) / totalWeightRecent
            : 0m;

        // Shrinking pulls averages from small samples toward zero. A sample of 20 with anchor 20
        // halves the value, so an AvgNet of 10 becomes 5; 10 recent trades with anchor 10 are also
        // halved.
        stats.AdjAvg = ShrinkTowardZero(stats.AvgNet, stats.Sample, 20);
        stats.AdjRecent = ShrinkTowardZero(stats.RecentAvg, recent.Count, 10);

        return stats;
    }

    /// <summary>
    /// Uses the hour of the stored close time; the floor of 1 avoids division by zero.
    /// </summary>
    private int GetBucketIndex(DateTime dt, int bucketHours)
    {
        return Math.Max(0, dt.Hour / Math.Max(1, bucketHours));
    }

    /// <summary>
    /// A target of zero or less treats every sample as fully reliable. Otherwise the result is
    /// sample/target clamped to 0..1.
    /// </summary>
    private decimal Reliability(int sample, int target)
    {
        if (target <= 0) return 1m;
        if (sample <= 0) return 0m;
        decimal r = (decimal)sample / target;
        return Math.Min(1m, Math.Max(0m, r));
    }

    /// <summary>
    /// Halves the weight every half-life. With a half-life of 10, a trade closed 20 days ago weighs
    /// 0.5^2=0.25, and future close times weigh 1.
    /// </summary>
    private decimal TimeDecayWeight(DateTime nowUtc, DateTime closedAtUtc)
    {
        double ageDays = Math.Max(0, (nowUtc - closedAtUtc).TotalDays);
        double halfLife = Math.Max(1, (double)_cfg.RecencyHalfLifeDays);
        return (decimal)Math.Pow(0.5, ageDays / halfLife);
    }

    /// <summary>
    /// Counts wins backwards from the last element and stops at the first trade that is not a win
    /// or has no PnL.
    /// </summary>
    private int GetTrailingConsecutiveWins(List<TAdvisorySignal> trades)
    {
        if (trades == null || trades.Count == 0)
            return 0;

        int wins = 0;
        for (int i = trades.Count - 1; i >= 0; i--)
        {
            var pnl = GetNetPnl(trades[i]);
            if (!pnl.HasValue || pnl.Value <= 0m)
                break;

            wins++;
        }

        return wins;
    }

    /// <summary>
    /// A win or loss with no HitLevel uses RecoveredNetPnl. Otherwise the take-profit amount is
    /// used, or the negated absolute stop-loss amount, so a loss is never positive. Any other
    /// outcome returns null and is excluded from the stats.
    /// </summary>
    private static decimal? GetNetPnl(TAdvisorySignal x)
    {
        if (x == null)
            return null;

        if (x.Outcome == TAdvisorySignalOutcome.Win)
        {
            return x.HitLevel == null
                ? x.RecoveredNetPnl
                : x.Advisory.TakeProfit1Amount;
        }

        if (x.Outcome == TAdvisorySignalOutcome.Loss)
        {
            return x.HitLevel == null
                ? x.RecoveredNetPnl
                : -Math.Abs(x.Advisory.StopLossAmount);
        }

        return null;
    }

    /// <summary>
    /// Lower bound of the Wilson score interval, with z=1.96 for about 95% confidence. For 5 wins
    /// in 10 trades, p=0.5, center≈0.692, margin≈0.365 and denominator≈1.384, giving about 0.237,
    /// well below the raw 0.5.
    /// </summary>
    private decimal WilsonLowerBound(int wins, int n, decimal z = 1.96m)
    {
        if (n <= 0) return 0m;

        decimal p = (decimal)wins / n;
        decimal z2 = z * z;

        decimal center = p + z2 / (2m * n);
        decimal margin = z * (decimal)Math.Sqrt((double)((p * (1m - p) + z2 / (4m * n)) / n));
        decimal denominator = 1m + z2 / n;

        if (denominator <= 0m) return 0m;
        return (center - margin) / denominator;
    }

    /// <summary>
    /// Multiplies the value by sample/(sample+anchor), so larger samples keep more of their value.
    /// A sample of zero returns 0, and an anchor of zero or less leaves the value unchanged.
    /// </summary>
    private decimal ShrinkTowardZero(decimal value, int sample, int anchor)
    {
        if (sample <= 0) return 0m;
        if (anchor <= 0) return value;

        decimal shrink = (decimal)sample / (sample + anchor);
        return value * shrink;
    }
}
