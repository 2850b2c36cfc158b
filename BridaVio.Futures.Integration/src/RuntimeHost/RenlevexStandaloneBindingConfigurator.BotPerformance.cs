/*
 * Builds a bot-perspective performance summary for positions closed within a UTC window. Closed
 * positions from the futures tracker and executed, closed advisory signals are each filtered to
 * the same window. Position PnL drives the headline totals, the per-side breakdown, the time
 * series and the histograms. Signals contribute only their confidence, joined to positions through
 * the position's open order id, to fill the confidence buckets. Reads state from _botCtrl,
 * TAdvisorySignalTracker and AnalyticsService.StartingBalance, and returns a newly filled
 * PerformanceSummary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Binance.Net.Interfaces;
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Advisory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using StrategyAnalytics = BridaVio.Futures.Core.Analytics;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    public sealed partial class RenlevexStandaloneBindingConfigurator
    {
        private PerformanceSummary mBindingGenerateBotPerformanceSummary(DateTime fromUtc, DateTime toUtc)
        {
            // A fromUtc of DateTime.MinValue means no lower bound; it is kept as MinValue rather
            // than converted so the filters below can test for it.
            DateTime utc = fromUtc != DateTime.MinValue ? mAsUtc(fromUtc) : DateTime.MinValue;
            DateTime targetUtc = mAsUtc(toUtc);
            // Only closed positions with a close time count, the window is inclusive at both ends,
            // and sorting by close time keeps the PnL sequences handed to the drawdown and
            // consecutive-run helpers in close order.
            var allTrackedPositions = _botCtrl.FuturesTracker.Positions
                .Where((GallaVia.TFuturesPositionRecord p) => p != null && !p.IsOpen && p.CloseTimeUtc.HasValue)
                .Where((GallaVia.TFuturesPositionRecord p) => (utc == DateTime.MinValue || p.CloseTimeUtc!.Value >= utc) && p.CloseTimeUtc!.Value <= targetUtc)
                .OrderBy((GallaVia.TFuturesPositionRecord p) => p.CloseTimeUtc!.Value)
                .ToList();
            // Only signals executed on Binance, in Closed status and with a ClosedAt time are
            // kept, filtered by ClosedAt with the same inclusive window as positions.
            List<TAdvisorySignal> closedSignals = TAdvisorySignalTracker.mGetAllSignals()
                .Where((TAdvisorySignal s) => s != null && s.ExecutedOnBinance && s.Status == TAdvisorySignalStatus.Closed && s.ClosedAt.HasValue)
                .Where((TAdvisorySignal s) => (utc == DateTime.MinValue || s.ClosedAt!.Value >= utc) && s.ClosedAt!.Value <= targetUtc)
                .ToList();
            var positionPnls = allTrackedPositions.Select((GallaVia.TFuturesPositionRecord p) => new { Position = p, Pnl = mGetLegacyPositionPnl(p) }).ToList();
            // Zero-PnL trades land in neither list but still count in TotalTrades, so they pull
            // WinRatePct down.
            var winners = positionPnls.Where((x) => x.Pnl > 0m).ToList();
            var losers = positionPnls.Where((x) => x.Pnl < 0m).ToList();
            decimal grossProfit = winners.Sum((x) => x.Pnl);
            // grossLoss is made positive so the profit factor divides two non-negative amounts.
            decimal grossLoss = Math.Abs(losers.Sum((x) => x.Pnl));
            decimal netPnl = positionPnls.Sum((x) => x.Pnl);
            // ProfitFactor is +infinity when there is profit but no loss, and 0 when there is
            // neither. AverageLoss and LargestLoss stay negative, with LargestLoss being the
            // minimum. RoiPct falls back to 0 when the starting balance is not positive.
            PerformanceSummary performanceSummary = new PerformanceSummary
            {
                Perspective = PerspectiveMode.Bot,
                FromUtc = utc,
                ToUtc = targetUtc,
                TotalTrades = allTrackedPositions.Count,
                Wins = winners.Count,
                Losses = losers.Count,
                WinRatePct = ((allTrackedPositions.Count > 0) ? ((double)winners.Count * 100.0 / (double)allTrackedPositions.Count) : 0.0),
                ProfitFactor = ((grossLoss > 0) ? ((double)(grossProfit / grossLoss)) : ((grossProfit > 0) ? double.PositiveInfinity : 0.0)),
                NetRealizedPnl = netPnl,
                RoiPct = ((AnalyticsService.StartingBalance > 0.0) ? ((double)netPnl / AnalyticsService.StartingBalance * 100.0) : 0.0),
                MaxDrawdownPct = mCalculateMaxDrawdownPct(positionPnls.Select((x) => x.Pnl)),
                Expectancy = ((allTrackedPositions.Count > 0) ? (netPnl / (decimal)allTrackedPositions.Count) : 0m),
                AverageWin = ((winners.Count > 0) ? winners.Average((x) => x.Pnl) : 0m),
                AverageLoss = ((losers.Count > 0) ? losers.Average((x) => x.Pnl) : 0m),
                LargestWin = ((winners.Count > 0) ? winners.Max((x) => x.Pnl) : 0m),
                LargestLoss = ((losers.Count > 0) ? losers.Min((x) => x.Pnl) : 0m),
                AverageDuration = ((allTrackedPositions.Count > 0) ? TimeSpan.FromTicks((long)allTrackedPositions.Average((GallaVia.TFuturesPositionRecord p) => (p.CloseTimeUtc!.Value - p.OpenTimeUtc).Ticks)) : TimeSpan.Zero),
                MaxConsecutiveWins = mMaxConsecutive(positionPnls.Select((x) => x.Pnl), wins: true),
                MaxConsecutiveLosses = mMaxConsecutive(positionPnls.Select((x) => x.Pnl), wins: false)
            };
            PerformanceSummary performanceSummary2 = performanceSummary;
            // These three figures are measured back from the current clock, not from targetUtc, so
            // they do not follow the requested window.
            performanceSummary2.TodayPnl = mPnlSince(DateTime.UtcNow.Date);
            performanceSummary2.SevenDayPnl = mPnlSince(DateTime.UtcNow.AddDays(-7.0));
            performanceSummary2.ThirtyDayPnl = mPnlSince(DateTime.UtcNow.AddDays(-30.0));
            // One DirectionSummary is added per side that actually has trades; a side with no
            // closed positions gets no entry.
            foreach (var directionGroup in positionPnls.GroupBy((x) => x.Position.Side))
            {
                DirectionSummary directionSummary = new DirectionSummary
                {
                    Trades = directionGroup.Count(),
                    Wins = directionGroup.Count((x) => x.Pnl > 0m),
                    Losses = directionGroup.Count((x) => x.Pnl < 0m),
                    Pnl = directionGroup.Sum((x) => x.Pnl)
                };
                directionSummary.WinRatePct = ((directionSummary.Trades > 0) ? ((double)directionSummary.Wins * 100.0 / (double)directionSummary.Trades) : 0.0);
                mSetMember(directionSummary, "Direction", directionGroup.Key.ToString());
                performanceSummary2.ByDirection.Add(directionSummary);
            }
            // Signal order ids are parsed as long, and ids that fail to parse are dropped. When
            // several signals share an id, the one with the latest CreatedAt is kept, so the
            // dictionary has one signal per order id.
            var signalsByOrderId = closedSignals
                .Select((s) => new { Signal = s, Valid = long.TryParse(s.OrderId, out long orderIdValue), OrderId = orderIdValue })
                .Where((x) => x.Valid)
                .GroupBy((x) => x.OrderId)
                .ToDictionary((g) => g.Key, (g) => g.OrderByDescending((x) => x.Signal.CreatedAt).First().Signal);
            // A position is matched only when it has an OpenOrderId that equals a kept signal's
            // order id; unmatched positions are left out of the confidence buckets.
            var dataLookup = positionPnls
                .Where((x) => x.Position.OpenOrderId.HasValue && signalsByOrderId.ContainsKey(x.Position.OpenOrderId.Value))
                .Select((x) =>
                {
                    var signal = signalsByOrderId[x.Position.OpenOrderId.Value];
                    return new { Position = x.Position, Signal = signal, signal.Confidence, x.Pnl };
                })
                .ToList();
            // Bounds are inclusive on both ends. A confidence below 80 or above 100 falls in no
            // bucket, so bucket trade counts can sum to fewer than the matched positions.
            var confidenceBuckets = new[]
            {
                new { Name = "80–84", Lower = 80, Upper = 84 },
                new { Name = "85–89", Lower = 85, Upper = 89 },
                new { Name = "90–94", Lower = 90, Upper = 94 },
                new { Name = "95–100", Lower = 95, Upper = 100 }
            };
            foreach (var bucket in confidenceBuckets)
            {
                var source = dataLookup.Where(x => x.Confidence >= bucket.Lower && x.Confidence <= bucket.Upper).ToList();
                int wins = source.Count(x => x.Pnl > 0m);
                int losses = source.Count(x => x.Pnl < 0m);
                // Bucket win rate is rounded to one decimal, unlike the unrounded overall and
                // per-side rates.
                var summary = new ConfidenceBucketSummary
                {
                    Bucket = bucket.Name,
                    Trades = source.Count,
                    WinRatePct = source.Count > 0 ? Math.Round((double)wins * 100 / source.Count, 1) : 0,
                    Pnl = source.Sum(x => x.Pnl)
                };
                mSetMember(summary, "Wins", wins);
                mSetMember(summary, "Losses", losses);
                performanceSummary2.ByConfidence.Add(summary);
            }
            // Cumulative PnL gives one ROI point per closed trade. For example, with a starting
            // balance of 1000 and trades of +50 then -20, the points are 5% and 3%.
            decimal cumulativePnl = 0m;
            foreach (var positionPnl in positionPnls.OrderBy((x) => x.Position.CloseTimeUtc!.Value))
            {
                cumulativePnl += positionPnl.Pnl;
                performanceSummary2.RoiOverTime.Add(new SeriesPoint
                {
                    TimeUtc = positionPnl.Position.CloseTimeUtc!.Value,
                    Value = (AnalyticsService.StartingBalance > 0.0) ? ((double)cumulativePnl / AnalyticsService.StartingBalance * 100.0) : 0.0,
                    Label = positionPnl.Position.CloseTimeUtc!.Value.ToString("MM-dd")
                });
            }
            var rollingWindow = positionPnls.OrderBy((x) => x.Position.CloseTimeUtc!.Value).ToList();
            // Each point is the win rate of the 20 trades ending at index j. With 25 trades there
            // are 6 points, the first covering trades 0 to 19; with fewer than 20 trades the
            // series stays empty.
            for (int j = 19; j < rollingWindow.Count; j++)
            {
                int wins = rollingWindow.Skip(j - 20 + 1).Take(20).Count((x) => x.Pnl > 0m);
                DateTime time = rollingWindow[j].Position.CloseTimeUtc!.Value;
                performanceSummary2.WinRateOverTime.Add(new SeriesPoint
                {
                    TimeUtc = time,
                    Value = (double)wins * 100.0 / 20.0,
                    Label = time.ToString("MM-dd")
                });
            }
            DateTime utcDate = targetUtc.Date;
            // Builds 12 weekly buckets, oldest first, each starting on the Sunday on or before the
            // matching week of targetUtc. If targetUtc falls on a Wednesday (DayOfWeek 3), the i =
            // 0 week starts three days earlier and ends at the next Sunday, exclusive.
            for (int i = 11; i >= 0; i--)
            {
                DateTime start = utcDate.AddDays(-7 * i - (int)targetUtc.DayOfWeek);
                DateTime end = start.AddDays(7);
                decimal weekPnl = positionPnls.Where((x) => x.Position.CloseTimeUtc.HasValue && x.Position.CloseTimeUtc.Value >= start && x.Position.CloseTimeUtc.Value < end).Sum((x) => x.Pnl);
                performanceSummary2.WeeklyPnl.Add(new SeriesPoint { TimeUtc = start, Value = (double)weekPnl, Label = start.ToString("MM-dd") });
            }
            if (positionPnls.Count > 0)
            {
                double xMin = (double)positionPnls.Min((x) => x.Pnl);
                double xMax = (double)positionPnls.Max((x) => x.Pnl);
                // When every trade has the same PnL, the range is widened to 1 so the bin step is
                // never zero.
                if (xMax <= xMin) xMax = xMin + 1;
                double step = (xMax - xMin) / 12.0;
                for (int i = 0; i < 12; i++)
                {
                    double lower = xMin + (i * step);
                    double upper = lower + step;
                    // The last bin also takes values equal to xMax. With a minimum of -50 and a
                    // maximum of 70, the step is 10, the bins are labelled -50, -40 and so on up
                    // to 60, and the 70 trade counts in the 60 bin.
                    int count = positionPnls.Count(x => (double)x.Pnl >= lower && ((double)x.Pnl < upper || i == 11));
                    performanceSummary2.PnlDistribution.Add(new SeriesPoint { Value = count, Label = lower.ToString("0") });
                }
            }
            // Duration bins run from each threshold in hours up to the next, lower bound
            // inclusive, giving labels such as 0–1h. The last bin has no upper limit and is
            // labelled >48h.
            double[] thresholds = new[] { 0.0, 1.0, 2.0, 4.0, 8.0, 12.0, 24.0, 48.0 };
            for (int ti = 0; ti < thresholds.Length; ti++)
            {
                double lower = thresholds[ti];
                double upper = ti + 1 < thresholds.Length ? thresholds[ti + 1] : double.MaxValue;
                int count = allTrackedPositions.Count(p => {
                    if (!p.CloseTimeUtc.HasValue) return false;
                    double durHours = (p.CloseTimeUtc.Value - p.OpenTimeUtc).TotalHours;
                    return durHours >= lower && durHours < upper;
                });
                string label = ti + 1 < thresholds.Length ? lower.ToString() + "–" + upper.ToString() + "h" : ">" + lower.ToString() + "h";
                performanceSummary2.DurationHistogram.Add(new SeriesPoint { Value = count, Label = label });
            }
            return performanceSummary2;
        }
    }
}
