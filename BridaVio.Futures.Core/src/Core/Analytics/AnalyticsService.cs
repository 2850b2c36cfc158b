/*
 * Turns recorded strategy signals, exchange fills and account income into summary figures,
 * breakdowns and chart series for two views: the bot's own record and the account's actual
 * results. One static class holds a single settings object set through Configure. Every ROI,
 * equity and drawdown figure reads StartingBalance from it, so Configure must run before those
 * methods. BinanceSummary feeds its counts into BinanceAsPerformance and Funnel, so it is computed
 * first and passed on. Each method accepts null collections and skips null elements. With no
 * inputs, most figures come out as zero or as empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Analytics
{
    /// <summary>
    /// Computes performance from recorded data. Two perspectives:
    ///   Bot     — what the strategy engine recorded (advisory signals: Pnl, Outcome, ConfidenceScore, direction).
    ///   Binance — what actually happened on the account (executed trades + income).
    /// Comparing the two is the reconciliation view.
    ///
    /// Metrics with no inputs are zero.
    /// </summary>
    public static class AnalyticsService
    {
        /// <summary>
        /// Shared by every caller of this static class; a later Configure call replaces the balance
        /// for all of them.
        /// </summary>
        private static TradingSettings _settings;

        /// <summary>
        /// Rejects null, so once configured, StartingBalance can no longer fail.
        /// </summary>
        public static void Configure(TradingSettings settings) =>
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        /// <summary>
        /// Throws until Configure has run, so any method that reaches this getter fails the same
        /// way when unconfigured.
        /// </summary>
        public static double StartingBalance =>
            _settings != null ? (double)_settings.InitialBalance :
            throw new InvalidOperationException("AnalyticsService has not been configured.");

        // ─── Bot perspective ──────────────────────────────────────────────────────────

        public static PerformanceSummary BotSummary(IEnumerable<AdvisorySignal> all, DateTime nowUtc, DateTime? fromUtc = null, DateTime? toUtc = null)
        {
            // Only signals that passed the gate and were sent to the exchange count, and both date
            // bounds are inclusive. This list, open signals included, also feeds the equity curve
            // and the confidence and direction breakdowns.
            var executed = (all ?? Enumerable.Empty<AdvisorySignal>())
                .Where(s => s != null && s.ExecutedOnBinance && s.Gate == GateResult.Pass &&
                            (fromUtc == null || s.CreatedAtUtc >= fromUtc) &&
                            (toUtc == null || s.CreatedAtUtc <= toUtc))
                .ToList();

            // Ordered by close time, falling back to creation time. The streak loop below depends
            // on this order.
            var closed = executed.Where(s => s.Status == SignalStatus.Closed)
                .OrderBy(s => s.ClosedAtUtc ?? s.CreatedAtUtc)
                .ToList();

            // A closed signal whose outcome is neither Win nor Loss still counts in TotalTrades,
            // Expectancy and NetRealizedPnl, but in neither list here.
            var wins = closed.Where(s => s.Outcome == SignalOutcome.Win).ToList();
            var losses = closed.Where(s => s.Outcome == SignalOutcome.Loss).ToList();

            // Without a lower bound, FromUtc is the earliest executed signal's creation time, or
            // nowUtc when there are none.
            var summary = new PerformanceSummary
            {
                Perspective = PerspectiveMode.Bot,
                FromUtc = fromUtc ?? (executed.Count > 0 ? executed.Min(s => s.CreatedAtUtc) : nowUtc),
                ToUtc = toUtc ?? nowUtc,
                TotalTrades = closed.Count,
                Wins = wins.Count,
                Losses = losses.Count
            };

            var grossProfit = wins.Sum(s => s.Pnl);
            var grossLossAbs = Math.Abs(losses.Sum(s => s.Pnl));

            summary.NetRealizedPnl = closed.Sum(s => s.Pnl);
            summary.WinRatePct = closed.Count == 0 ? 0 : Math.Round(wins.Count * 100.0 / closed.Count, 1);
            // With no losing P&L, the factor is +Infinity when there is profit and 0 otherwise.
            // For example, wins totalling 300 against losses totalling -150 give 300 / 150 = 2.
            summary.ProfitFactor = grossLossAbs == 0 ? (grossProfit > 0 ? double.PositiveInfinity : 0) : Math.Round((double)(grossProfit / grossLossAbs), 2);
            // The bot view's ROI uses realized P&L only, with no fees or funding.
            summary.RoiPct = Math.Round((double)summary.NetRealizedPnl / StartingBalance * 100.0, 1);
            summary.Expectancy = closed.Count == 0 ? 0 : Math.Round(summary.NetRealizedPnl / closed.Count, 2);
            summary.AverageWin = wins.Count == 0 ? 0 : Math.Round(grossProfit / wins.Count, 2);
            // Negated so the average loss reads as a negative amount, matching the sign of
            // LargestLoss.
            summary.AverageLoss = losses.Count == 0 ? 0 : -Math.Round(grossLossAbs / losses.Count, 2);
            summary.LargestWin = wins.Count == 0 ? 0 : wins.Max(s => s.Pnl);
            summary.LargestLoss = losses.Count == 0 ? 0 : losses.Min(s => s.Pnl);

            // Closed signals without a close time are left out of the average, not counted as zero
            // length.
            var durations = closed.Where(s => s.ClosedAtUtc.HasValue)
                .Select(s => s.ClosedAtUtc!.Value - s.CreatedAtUtc).ToList();
            summary.AverageDuration = durations.Count == 0 ? TimeSpan.Zero : TimeSpan.FromTicks((long)durations.Average(d => d.Ticks));

            // The current streaks and their running maximums, walked in close order.
            int streakWin = 0, streakLoss = 0, maxWin = 0, maxLoss = 0;
            foreach (var s in closed)
            {
                // An outcome that is neither Win nor Loss resets neither streak. For example, W,
                // W, other, W gives a win streak of 3.
                if (s.Outcome == SignalOutcome.Win) { streakWin++; streakLoss = 0; }
                else if (s.Outcome == SignalOutcome.Loss) { streakLoss++; streakWin = 0; }
                maxWin = Math.Max(maxWin, streakWin);
                maxLoss = Math.Max(maxLoss, streakLoss);
            }
            summary.MaxConsecutiveWins = maxWin;
            summary.MaxConsecutiveLosses = maxLoss;

            // Built from every executed signal, not only the closed ones, and starting from the
            // configured balance.
            var equity = SeriesBuilder.Equity(SeriesBuilder.BotCumulative(executed), StartingBalance);
            var dd = SeriesBuilder.Drawdown(equity);
            summary.MaxDrawdownPct = Math.Round(SeriesBuilder.MaxDrawdownPct(dd), 1);

            // nowUtc.Date is midnight at the start of nowUtc's day. The 7- and 30-day windows are
            // rolling periods ending at nowUtc. All three only see signals already inside the
            // from/to range.
            summary.TodayPnl = closed.Where(s => (s.ClosedAtUtc ?? s.CreatedAtUtc) >= nowUtc.Date).Sum(s => s.Pnl);
            summary.SevenDayPnl = closed.Where(s => (s.ClosedAtUtc ?? s.CreatedAtUtc) >= nowUtc.AddDays(-7)).Sum(s => s.Pnl);
            summary.ThirtyDayPnl = closed.Where(s => (s.ClosedAtUtc ?? s.CreatedAtUtc) >= nowUtc.AddDays(-30)).Sum(s => s.Pnl);

            // Both helpers get the executed list and pick out the closed signals themselves.
            summary.ByConfidence = ConfidenceBuckets(executed);
            summary.ByDirection = ByDirection(executed);

            return summary;
        }

        /// <summary>
        /// Win-rate/P&L by the advisory confidence score at entry — whether high-conviction
        /// signals actually perform better. The lowest band starts at 0 so no closed signal
        /// lands outside every bucket.
        /// </summary>
        public static List<ConfidenceBucketSummary> ConfidenceBuckets(IEnumerable<AdvisorySignal> signals)
        {
            // Every closed signal passed in is bucketed here. This method does no gate or
            // execution filter of its own.
            var closed = (signals ?? Enumerable.Empty<AdvisorySignal>())
                .Where(s => s != null && s.Status == SignalStatus.Closed)
                .ToList();
            // The bounds are inclusive, so a confidence of 87 falls in "85–89". The first band is
            // labelled from 80, but it takes everything from 0 to 84. A confidence above 100 lands
            // in no band.
            var bands = new[]
            {
                (Name: "80–84", Lo: 0, Hi: 84),
                (Name: "85–89", Lo: 85, Hi: 89),
                (Name: "90–94", Lo: 90, Hi: 94),
                (Name: "95–100", Lo: 95, Hi: 100)
            };
            // All four bands are always returned, in this order, even when a band has no trades.
            return bands.Select(b =>
            {
                // Each band scans the whole closed list again.
                var inBand = closed.Where(s => s.Confidence >= b.Lo && s.Confidence <= b.Hi).ToList();
                var wins = inBand.Count(s => s.Outcome == SignalOutcome.Win);
                return new ConfidenceBucketSummary
                {
                    Bucket = b.Name,
                    Trades = inBand.Count,
                    WinRatePct = inBand.Count == 0 ? 0 : Math.Round(wins * 100.0 / inBand.Count, 1),
                    Pnl = inBand.Sum(s => s.Pnl)
                };
            }).ToList();
        }

        /// <summary>
        /// Only Long and Short are reported. A signal with any other direction value falls in
        /// neither row.
        /// </summary>
        public static List<DirectionSummary> ByDirection(IEnumerable<AdvisorySignal> signals)
        {
            // This query is not materialised, so it runs again for each direction.
            var closed = (signals ?? Enumerable.Empty<AdvisorySignal>()).Where(s => s != null && s.Status == SignalStatus.Closed);
            return new[] { FuturesSide.Long, FuturesSide.Short }.Select(direction =>
            {
                var items = closed.Where(s => s.Direction == direction).ToList();
                var wins = items.Count(s => s.Outcome == SignalOutcome.Win);
                var losses = items.Count(s => s.Outcome == SignalOutcome.Loss);
                return new DirectionSummary
                {
                    Direction = direction,
                    Trades = items.Count,
                    Wins = wins,
                    Losses = losses,
                    WinRatePct = items.Count == 0 ? 0 : Math.Round(wins * 100.0 / items.Count, 1),
                    Pnl = items.Sum(s => s.Pnl)
                };
            }).ToList();
        }

        // ─── Binance / reconciliation perspective ──────────────────────────────

        public static BinanceSummary BinanceSummary(
            IEnumerable<ExecutedTrade> fills,
            IEnumerable<IncomeRecord> income,
            IEnumerable<AdvisorySignal> signals,
            DateTime? fromUtc = null,
            DateTime? toUtc = null)
        {
            // The three inputs are cut to the same inclusive window, each on its own timestamp:
            // fill time, income time and signal creation time.
            var fillList = (fills ?? Enumerable.Empty<ExecutedTrade>()).Where(t => t != null && (fromUtc == null || t.TimeUtc >= fromUtc) && (toUtc == null || t.TimeUtc <= toUtc)).ToList();
            var incomeList = (income ?? Enumerable.Empty<IncomeRecord>()).Where(i => i != null && (fromUtc == null || i.TimeUtc >= fromUtc) && (toUtc == null || i.TimeUtc <= toUtc)).ToList();
            var signalList = (signals ?? Enumerable.Empty<AdvisorySignal>()).Where(s => s != null && (fromUtc == null || s.CreatedAtUtc >= fromUtc) && (toUtc == null || s.CreatedAtUtc <= toUtc)).ToList();

            // An open counts as sent whether or not it filled. A fill counts as closing when it
            // filled and carries realized P&L.
            var filled = fillList.Where(t => t.Filled).ToList();
            var opens = fillList.Where(t => string.Equals(t.Action, "Open", StringComparison.OrdinalIgnoreCase)).ToList();
            var closing = filled.Where(t => t.RealizedPnl.HasValue).ToList();

            // When any realized-P&L income exists, it supplies all four closed-trade figures
            // below, and fill P&L is ignored. Otherwise closing fills supply them, so the four
            // figures always share one source. A zero amount counts as closed but as neither a win
            // nor a loss.
            var pnlIncome = incomeList.Where(i => i.Type == IncomeType.RealizedPnl).OrderBy(i => i.TimeUtc).ToList();
            var closedCount = pnlIncome.Count > 0 ? pnlIncome.Count : closing.Count;
            var wonCount = pnlIncome.Count > 0 ? pnlIncome.Count(i => i.Amount > 0) : closing.Count(t => t.RealizedPnl > 0);
            var lostCount = pnlIncome.Count > 0 ? pnlIncome.Count(i => i.Amount < 0) : closing.Count(t => t.RealizedPnl < 0);
            var realizedPnl = pnlIncome.Count > 0 ? pnlIncome.Sum(i => i.Amount) : closing.Sum(t => t.RealizedPnl ?? 0m);

            // Order figures count open actions only; the action match ignores case.
            var summary = new BinanceSummary
            {
                OrdersSent = opens.Count,
                OrdersFilled = opens.Count(t => t.Filled),
                OrdersRejected = opens.Count(t => !t.Filled),
                ClosedTrades = closedCount,
                Wins = wonCount,
                Losses = lostCount,
                RealizedPnl = realizedPnl,
                Commission = incomeList.Where(i => i.Type == IncomeType.Commission).Sum(i => i.Amount),
                Funding = incomeList.Where(i => i.Type == IncomeType.Funding).Sum(i => i.Amount)
            };
            // Adds the signed amounts as recorded. For example, realized 50, commission -3 and
            // funding -1 give 46.
            summary.NetAfterCosts = summary.RealizedPnl + summary.Commission + summary.Funding;
            // The share of sent opens that filled. For example, 9 filled out of 10 sent gives
            // 90.0.
            summary.ExecutionSuccessPct = summary.OrdersSent == 0 ? 0 : Math.Round(summary.OrdersFilled * 100.0 / summary.OrdersSent, 1);

            // The share of gate-passing signals in the window that were executed. Signals that
            // failed the gate are not counted.
            var gatePass = signalList.Count(s => s.Gate == GateResult.Pass);
            var sentAndPassed = signalList.Count(s => s.Gate == GateResult.Pass && s.ExecutedOnBinance);
            summary.SignalToExecutionPct = gatePass == 0 ? 0 : Math.Round(sentAndPassed * 100.0 / gatePass, 1);

            // Slippage: filled opens linked to a signal, average entry deviation vs. the signal's intended entry.
            var signalById = signalList.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
            // A duplicate signal id keeps its first signal. Opens with no linked signal, an
            // unknown id or a zero entry are skipped, and the zero check prevents a divide by
            // zero. The deviation is absolute, so a fill at 101 against an entry of 100 gives 1%,
            // whichever side it is on.
            var slippages = filled
                .Where(t => string.Equals(t.Action, "Open", StringComparison.OrdinalIgnoreCase) && t.SignalId.HasValue)
                .Select(t => signalById.TryGetValue(t.SignalId!.Value, out var signal) && signal.Entry != 0
                    ? (double?)((double)Math.Abs((t.Price - signal.Entry) / signal.Entry) * 100.0)
                    : null)
                .Where(x => x.HasValue).Select(x => x!.Value).ToList();
            // The average of the per-fill percentages, rounded to two places.
            summary.AverageEntrySlippagePct = slippages.Count == 0 ? 0 : Math.Round(slippages.Average(), 2);

            return summary;
        }

        /// <summary>Builds a PerformanceSummary (same shape the bot view uses) from Binance/reconciliation data.</summary>
        public static PerformanceSummary BinanceAsPerformance(
            BinanceSummary b,
            IEnumerable<ExecutedTrade> fills,
            IEnumerable<IncomeRecord> income,
            IEnumerable<AdvisorySignal> signals,
            DateTime nowUtc)
        {
            // No date window is applied here. Counts and net figures come from b, while gross
            // profit and loss, extremes, dates and breakdowns come from these full lists.
            var fillList = (fills ?? Enumerable.Empty<ExecutedTrade>()).Where(t => t != null).ToList();
            var incomeList = (income ?? Enumerable.Empty<IncomeRecord>()).Where(i => i != null).OrderBy(i => i.TimeUtc).ToList();
            // Uses the same source rule as BinanceSummary: realized-P&L income when any exists,
            // closing fills otherwise.
            var pnlIncome = incomeList.Where(i => i.Type == IncomeType.RealizedPnl).OrderBy(i => i.TimeUtc).ToList();
            var closing = fillList.Where(t => t.Filled && t.RealizedPnl.HasValue).OrderBy(t => t.TimeUtc).ToList();

            var grossProfit = pnlIncome.Count > 0 ? pnlIncome.Where(i => i.Amount > 0).Sum(i => i.Amount) : closing.Where(t => t.RealizedPnl > 0).Sum(t => t.RealizedPnl ?? 0m);
            var grossLossAbs = pnlIncome.Count > 0 ? Math.Abs(pnlIncome.Where(i => i.Amount < 0).Sum(i => i.Amount)) : Math.Abs(closing.Where(t => t.RealizedPnl < 0).Sum(t => t.RealizedPnl ?? 0m));
            // The period starts at the earliest realized income or, failing that, the earliest
            // closing fill, and falls back to nowUtc.
            var from = pnlIncome.Count > 0 ? pnlIncome[0].TimeUtc : closing.Count > 0 ? closing[0].TimeUtc : nowUtc;

            // WinRatePct, AverageWin, AverageLoss and Expectancy divide by b's counts, with zero
            // when the count is zero. Unlike the bot view, ROI uses net P&L after commission and
            // funding.
            var summary = new PerformanceSummary
            {
                Perspective = PerspectiveMode.Binance,
                FromUtc = from,
                ToUtc = nowUtc,
                TotalTrades = b.ClosedTrades,
                Wins = b.Wins,
                Losses = b.Losses,
                NetRealizedPnl = b.RealizedPnl,
                WinRatePct = b.ClosedTrades == 0 ? 0 : Math.Round(b.Wins * 100.0 / b.ClosedTrades, 1),
                ProfitFactor = grossLossAbs == 0 ? (grossProfit > 0 ? double.PositiveInfinity : 0) : Math.Round((double)(grossProfit / grossLossAbs), 2),
                RoiPct = Math.Round((double)b.NetAfterCosts / StartingBalance * 100.0, 1),
                AverageWin = b.Wins == 0 ? 0 : Math.Round(grossProfit / b.Wins, 2),
                AverageLoss = b.Losses == 0 ? 0 : -Math.Round(grossLossAbs / b.Losses, 2),
                Expectancy = b.ClosedTrades == 0 ? 0 : Math.Round(b.RealizedPnl / b.ClosedTrades, 2),
                LargestWin = pnlIncome.Count > 0 ? (pnlIncome.Where(i => i.Amount > 0).Select(i => i.Amount).DefaultIfEmpty(0m).Max()) : (closing.Where(t => t.RealizedPnl > 0).Select(t => t.RealizedPnl).DefaultIfEmpty(0m).Max() ?? 0m),
                LargestLoss = pnlIncome.Count > 0 ? (pnlIncome.Where(i => i.Amount < 0).Select(i => i.Amount).DefaultIfEmpty(0m).Min()) : (closing.Where(t => t.RealizedPnl < 0).Select(t => t.RealizedPnl).DefaultIfEmpty(0m).Min() ?? 0m)
            };

            // Passes every income record of every type, not only realized P&L.
            var equity = SeriesBuilder.Equity(SeriesBuilder.BinanceCumulative(incomeList), StartingBalance);
            summary.MaxDrawdownPct = Math.Round(SeriesBuilder.MaxDrawdownPct(SeriesBuilder.Drawdown(equity)), 1);

            // Follows the same source rule for the today, 7-day and 30-day figures.
            if (pnlIncome.Count > 0)
            {
                summary.TodayPnl = pnlIncome.Where(i => i.TimeUtc >= nowUtc.Date).Sum(i => i.Amount);
                summary.SevenDayPnl = pnlIncome.Where(i => i.TimeUtc >= nowUtc.AddDays(-7)).Sum(i => i.Amount);
                summary.ThirtyDayPnl = pnlIncome.Where(i => i.TimeUtc >= nowUtc.AddDays(-30)).Sum(i => i.Amount);
            }
            else
            {
                summary.TodayPnl = closing.Where(t => t.TimeUtc >= nowUtc.Date).Sum(t => t.RealizedPnl ?? 0m);
                summary.SevenDayPnl = closing.Where(t => t.TimeUtc >= nowUtc.AddDays(-7)).Sum(t => t.RealizedPnl ?? 0m);
                summary.ThirtyDayPnl = closing.Where(t => t.TimeUtc >= nowUtc.AddDays(-30)).Sum(t => t.RealizedPnl ?? 0m);
            }

            // Duplicate signal ids keep the first signal, as in BinanceSummary.
            var signalById = (signals ?? Enumerable.Empty<AdvisorySignal>()).Where(s => s != null).GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
            // Only closing fills whose SignalId matches a known signal take part. Each fill takes
            // its direction and confidence from that signal, and its result from the fill's own
            // P&L.
            var executedWithSignal = closing
                .Where(t => t.SignalId.HasValue && signalById.ContainsKey(t.SignalId.Value))
                .Select(t => (Trade: t, Signal: signalById[t.SignalId!.Value]))
                .ToList();
            // A fill wins when its P&L is above zero and loses when below. A zero P&L counts as a
            // trade but as neither.
            summary.ByDirection = new[] { FuturesSide.Long, FuturesSide.Short }.Select(direction =>
            {
                var items = executedWithSignal.Where(x => x.Signal.Direction == direction).ToList();
                var wins = items.Count(x => x.Trade.RealizedPnl > 0);
                var losses = items.Count(x => x.Trade.RealizedPnl < 0);
                return new DirectionSummary
                {
                    Direction = direction,
                    Trades = items.Count,
                    Wins = wins,
                    Losses = losses,
                    WinRatePct = items.Count == 0 ? 0 : Math.Round(wins * 100.0 / items.Count, 1),
                    Pnl = items.Sum(x => x.Trade.RealizedPnl ?? 0m)
                };
            }).ToList();
            // Same bands and inclusive bounds as ConfidenceBuckets. Everything from 0 to 84 goes
            // into the first band.
            var bands = new[]
            {
                (Name: "80–84", Lo: 0, Hi: 84),
                (Name: "85–89", Lo: 85, Hi: 89),
                (Name: "90–94", Lo: 90, Hi: 94),
                (Name: "95–100", Lo: 95, Hi: 100)
            };
            // Trade counts and P&L per band come from the linked fills, not from the signals' own
            // Pnl.
            summary.ByConfidence = bands.Select(bucket =>
            {
                var items = executedWithSignal.Where(x => x.Signal.Confidence >= bucket.Lo && x.Signal.Confidence <= bucket.Hi).ToList();
                var wins = items.Count(x => x.Trade.RealizedPnl > 0);
                return new ConfidenceBucketSummary
                {
                    Bucket = bucket.Name,
                    Trades = items.Count,
                    WinRatePct = items.Count == 0 ? 0 : Math.Round(wins * 100.0 / items.Count, 1),
                    Pnl = items.Sum(x => x.Trade.RealizedPnl ?? 0m)
                };
            }).ToList();

            return summary;
        }

        /// <summary>
        /// b supplies the closed count, the P&amp;L and the rejected count. The other figures are
        /// counted here from the unfiltered lists.
        /// </summary>
        public static ReconciliationFunnel Funnel(IEnumerable<AdvisorySignal> signals, IEnumerable<ExecutedTrade> fills, BinanceSummary b)
        {
            var s = (signals ?? Enumerable.Empty<AdvisorySignal>()).Where(x => x != null).ToList();
            var f = (fills ?? Enumerable.Empty<ExecutedTrade>()).Where(t => t != null).ToList();
            // Groups every unfilled fill, whatever its action, by reason in lower case, with null
            // as "unknown". The result reads like "3 insufficient margin, 1 unknown". Rejected
            // comes from b, which counts only opens inside b's window, so the two can differ.
            var rejectedGroups = f.Where(t => !t.Filled).GroupBy(t => (t.RejectReason ?? "unknown").ToLowerInvariant()).Select(g => $"{g.Count()} {g.Key}").ToList();
            return new ReconciliationFunnel
            {
                Signals = s.Count,
                GatePass = s.Count(x => x.Gate == GateResult.Pass),
                SentToBinance = f.Count(t => string.Equals(t.Action, "Open", StringComparison.OrdinalIgnoreCase)),
                Filled = f.Count(t => string.Equals(t.Action, "Open", StringComparison.OrdinalIgnoreCase) && t.Filled),
                Closed = b.ClosedTrades,
                BinancePnl = b.RealizedPnl,
                Rejected = b.OrdersRejected,
                RejectedBreakdown = string.Join(", ", rejectedGroups)
            };
        }

        // ─── Bucketed series (PnL by week/month, distributions) ──────────────

        public static List<SeriesPoint> PnlByWeek(IEnumerable<AdvisorySignal> signals, DateTime nowUtc, int weeks)
        {
            // Uses the shared closed-trade list and sums each signal's own Pnl.
            var closed = SeriesBuilder.ClosedTrades(signals);
            var buckets = new List<SeriesPoint>();
            // Weeks run oldest first, and weeks <= 0 gives an empty list.
            for (int i = weeks - 1; i >= 0; i--)
            {
                // Weeks start on Sunday, because DayOfWeek is 0 for Sunday. For a Wednesday
                // nowUtc, the current week starts three days earlier at midnight, and each earlier
                // step goes back 7 more days.
                var start = nowUtc.Date.AddDays(-7 * i - (int)nowUtc.DayOfWeek);
                // Half-open range: a trade exactly at end belongs to the next week.
                var end = start.AddDays(7);
                buckets.Add(new SeriesPoint
                {
                    TimeUtc = start,
                    Value = (double)closed.Where(s => (s.ClosedAtUtc ?? s.CreatedAtUtc) >= start && (s.ClosedAtUtc ?? s.CreatedAtUtc) < end).Sum(s => s.Pnl),
                    Label = start.ToString("MM-dd")
                });
            }
            return buckets;
        }

        public static List<SeriesPoint> PnlByMonth(IEnumerable<IncomeRecord> income, DateTime nowUtc, int months)
        {
            // Sums income of every type, so fees and funding count along with realized P&L.
            var inc = income ?? Enumerable.Empty<IncomeRecord>();
            var buckets = new List<SeriesPoint>();
            for (int i = months - 1; i >= 0; i--)
            {
                // Month starts are built from year and month only. The oldest month comes first,
                // and months <= 0 gives an empty list.
                var start = new DateTime(nowUtc.Year, nowUtc.Month, 1).AddMonths(-i);
                var end = start.AddMonths(1);
                buckets.Add(new SeriesPoint
                {
                    TimeUtc = start,
                    Value = (double)inc.Where(x => x.TimeUtc >= start && x.TimeUtc < end).Sum(x => x.Amount),
                    Label = start.ToString("MMM")
                });
            }
            return buckets;
        }

        /// <summary>
        /// A sliding window over the closed trades in the order SeriesBuilder.ClosedTrades returns
        /// them. There are no points until `window` trades exist.
        /// </summary>
        public static List<SeriesPoint> WinRateOverTime(IEnumerable<AdvisorySignal> signals, int window)
        {
            var closed = SeriesBuilder.ClosedTrades(signals);
            var points = new List<SeriesPoint>();
            for (int i = window - 1; i < closed.Count; i++)
            {
                var chunk = closed.Skip(i - window + 1).Take(window);
                // Divides by window, so with window 3 and outcomes W, L, W the value is 66.66…,
                // unrounded.
                var rate = chunk.Count(s => s.Outcome == SignalOutcome.Win) * 100.0 / window;
                points.Add(new SeriesPoint { TimeUtc = closed[i].ClosedAtUtc ?? closed[i].CreatedAtUtc, Value = rate, Label = (closed[i].ClosedAtUtc ?? closed[i].CreatedAtUtc).ToString("MM-dd") });
            }
            return points;
        }

        /// <summary>Cumulative ROI across the closed position sequence, in percent of the starting balance.</summary>
        public static List<SeriesPoint> RoiOverTime(IEnumerable<FuturesPosition> positions, Func<FuturesPosition, decimal> pnlSelector)
        {
            // A position counts only when it is marked closed and has a close time. It is ordered
            // by that time, so the running total follows close order.
            var closed = (positions ?? Enumerable.Empty<FuturesPosition>())
                .Where(p => p != null && !p.IsOpen && p.CloseTimeUtc.HasValue)
                .OrderBy(p => p.CloseTimeUtc!.Value)
                .ToList();
            var points = new List<SeriesPoint>();
            decimal cumulative = 0m;
            foreach (var position in closed)
            {
                // pnlSelector chooses which P&L figure accumulates, for example net or gross, and
                // the caller supplies it.
                cumulative += pnlSelector(position);
                var t = position.CloseTimeUtc!.Value;
                // Percent of the starting balance. For example, 250 accumulated against 10,000
                // gives 2.5. When the balance is not positive, the value is 0.
                points.Add(new SeriesPoint { TimeUtc = t, Value = StartingBalance > 0 ? (double)cumulative / StartingBalance * 100.0 : 0, Label = t.ToString("MM-dd") });
            }
            return points;
        }

        /// <summary>Rolling win rate across the closed position sequence itself.</summary>
        public static List<SeriesPoint> WinRateOverTime(IEnumerable<FuturesPosition> positions, Func<FuturesPosition, decimal> pnlSelector, int window)
        {
            // The selector runs once per position here, and the result is cached in the tuple.
            var closed = (positions ?? Enumerable.Empty<FuturesPosition>())
                .Where(p => p != null && !p.IsOpen && p.CloseTimeUtc.HasValue)
                .OrderBy(p => p.CloseTimeUtc!.Value)
                .Select(p => (Position: p, Pnl: pnlSelector(p)))
                .ToList();
            var points = new List<SeriesPoint>();
            // Without this guard, a window of zero or less would index before the list's start.
            if (window <= 0) return points;
            for (int i = window - 1; i < closed.Count; i++)
            {
                var chunk = closed.Skip(i - window + 1).Take(window).ToList();
                // A P&L of exactly zero is not a win.
                var rate = chunk.Count(x => x.Pnl > 0) * 100.0 / window;
                var t = closed[i].Position.CloseTimeUtc!.Value;
                points.Add(new SeriesPoint { TimeUtc = t, Value = rate, Label = t.ToString("MM-dd") });
            }
            return points;
        }

        /// <summary>
        /// Uses whatever signals it is given. It does not apply BotSummary's gate or execution
        /// filter here.
        /// </summary>
        public static List<SeriesPoint> RoiOverTime(IEnumerable<AdvisorySignal> signals)
        {
            var cumulative = SeriesBuilder.BotCumulative(signals);
            // Each cumulative value becomes a percent of the starting balance.
            return cumulative.Select(p => new SeriesPoint { TimeUtc = p.TimeUtc, Value = p.Value / StartingBalance * 100.0, Label = p.TimeUtc.ToString("MM-dd") }).ToList();
        }

        public static List<SeriesPoint> PnlDistribution(IEnumerable<AdvisorySignal> signals, int bins)
        {
            var closed = SeriesBuilder.ClosedTrades(signals);
            if (closed.Count == 0) return new List<SeriesPoint>();
            var min = (double)closed.Min(s => s.Pnl);
            var max = (double)closed.Max(s => s.Pnl);
            // When every P&L is equal, a unit-wide range is used so the bin width is not zero.
            if (max <= min) max = min + 1;
            // Equal-width bins. For example, min -50, max 150 and 4 bins give width 50: [-50,0),
            // [0,50), [50,100), [100,150].
            var width = (max - min) / bins;
            var result = new List<SeriesPoint>();
            for (int i = 0; i < bins; i++)
            {
                var lo = min + i * width;
                var hi = lo + width;
                result.Add(new SeriesPoint
                {
                    Value = closed.Count(s => (double)s.Pnl >= lo && ((double)s.Pnl < hi || i == bins - 1)),
                    Label = lo.ToString("0")
                });
            }
            return result;
        }

        public static List<SeriesPoint> DurationHistogram(IEnumerable<AdvisorySignal> signals)
        {
            // Trades with no close time cannot be measured and are dropped.
            var closed = SeriesBuilder.ClosedTrades(signals).Where(s => s.ClosedAtUtc.HasValue).ToList();
            // Hour edges for the buckets. The last edge opens a final bucket with no upper limit.
            var edges = new double[] { 0, 1, 2, 4, 8, 12, 24, 48 };
            var result = new List<SeriesPoint>();
            for (int i = 0; i < edges.Length; i++)
            {
                var lo = edges[i];
                var hi = (i + 1 < edges.Length) ? edges[i + 1] : double.MaxValue;
                result.Add(new SeriesPoint
                {
                    Value = closed.Count(s => { var h = (s.ClosedAtUtc!.Value - s.CreatedAtUtc).TotalHours; return h >= lo && h < hi; }),
                    Label = (i + 1 < edges.Length) ? $"{lo}–{hi}h" : $">{lo}h"
                });
            }
            return result;
        }

        /// <summary>
        /// Deferred: the query runs again on each enumeration. Reasons are grouped exactly as
        /// written, null becomes "unspecified", and the most frequent reason comes first.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, int>> GateFailReasons(IEnumerable<AdvisorySignal> signals)
        {
            return (signals ?? Enumerable.Empty<AdvisorySignal>())
                .Where(s => s != null && s.Gate == GateResult.Fail)
                .GroupBy(s => s.GateReason ?? "unspecified")
                .OrderByDescending(g => g.Count())
                .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()));
        }
    }
}
