/*
 * Builds a Binance-perspective performance summary from realized income records, prices closed
 * tracked positions, maps advisory signals to AdvisorySignal models and exports recent signals as
 * CSV. The summary turns a time window into a filtered, time-ordered income list, then derives
 * counts, ratios, drawdown and streaks from that one list. The signal readers share a lookup of
 * `_botCtrl.FuturesTracker.Positions` keyed by open order id, so each signal can be paired with
 * the position it opened before mMapLegacySignal runs. The signal methods do their work
 * synchronously and hand back completed tasks via Task.FromResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    public sealed partial class RenlevexStandaloneBindingConfigurator
    {
        // Performance logic.
        private async Task<PerformanceSummary> mBindingGenerateBinancePerformanceSummaryAsync(DateTime fromUtc, DateTime toUtc)
        {
            // A start of DateTime.MinValue means no lower bound was given, so the window defaults
            // to one year before now; any other start goes through mAsUtc.
            var from = fromUtc == DateTime.MinValue ? DateTime.UtcNow.AddYears(-1) : mAsUtc(fromUtc);
            var to = mSafeBinanceEndUtc(toUtc);
            // An empty or inverted window returns a summary with only the perspective and bounds
            // set, without calling the PnL service, so every count and amount keeps its default.
            if (from >= to)
            {
                return new PerformanceSummary
                {
                    Perspective = Core.Enums.PerspectiveMode.Binance,
                    FromUtc = from,
                    ToUtc = to
                };
            }

            var symbol = mBindingGetCurrentSymbol();
            // The call runs with CancellationToken.None and cannot be cancelled from here; a null
            // result or null RealizedIncome becomes an empty list on the next line.
            var pnlData = await _pnlService.GetPnlDataAsync(symbol, from, to, true, TimeZoneInfo.Utc, CancellationToken.None, "mBindingGenerateBinancePerformanceSummaryAsync");
            var incomeSource = pnlData?.RealizedIncome ?? new List<global::Binance.Net.Objects.Models.Futures.BinanceFuturesIncomeHistory>();
            // Filtering is inclusive at both ends and drops null entries; the ascending time order
            // matters because drawdown and streaks walk the incomes in sequence.
            var incomes = incomeSource
                .Where(x => x != null && x.Timestamp >= from && x.Timestamp <= to)
                .OrderBy(x => x.Timestamp)
                .ToList();
            
            // Zero-income entries are neither wins nor losses, so they are left out of
            // TotalTrades, but they stay in the list and break streaks.
            var wins = incomes.Where(x => x.Income > 0).ToList();
            var losses = incomes.Where(x => x.Income < 0).ToList();
            var grossWins = wins.Sum(x => x.Income);
            var grossLossesAbs = Math.Abs(losses.Sum(x => x.Income));
            var net = incomes.Sum(x => x.Income);
            var startBalance = (decimal)BridaVio.Futures.Core.Analytics.AnalyticsService.StartingBalance;
            // ROI is net over starting balance; for example a balance of 1000 and net 25 give 2.5,
            // rounded to two places in the result. A balance of zero or below gives 0.
            var roiPct = startBalance > 0 ? (double)(net / startBalance * 100m) : 0d;

            var now = DateTime.UtcNow;
            // These windows are measured from the current time, not from `to`, and only cover
            // incomes already inside the window; if `to` lies before today, todayPnl is 0.
            var todayPnl = incomes.Where(x => x.Timestamp >= now.Date).Sum(x => x.Income);
            var sevenDaysPnl = incomes.Where(x => x.Timestamp >= now.AddDays(-7)).Sum(x => x.Income);
            var thirtyDaysPnl = incomes.Where(x => x.Timestamp >= now.AddDays(-30)).Sum(x => x.Income);

            // For example, wins of 200 and 100 against one loss of -100 give TotalTrades 3,
            // WinRatePct about 66.67 and ProfitFactor 3. With no losses, ProfitFactor is +Infinity
            // if there are wins and 0 otherwise. AverageLoss and LargestLoss stay negative, Min
            // picking the deepest loss, and AverageDuration is always zero here.
            return new PerformanceSummary
            {
                Perspective = Core.Enums.PerspectiveMode.Binance,
                FromUtc = from,
                ToUtc = to,
                TotalTrades = wins.Count + losses.Count,
                Wins = wins.Count,
                Losses = losses.Count,
                WinRatePct = wins.Count + losses.Count > 0 ? wins.Count * 100d / (wins.Count + losses.Count) : 0d,
                ProfitFactor = grossLossesAbs > 0 ? (double)(grossWins / grossLossesAbs) : (grossWins > 0 ? double.PositiveInfinity : 0d),
                NetRealizedPnl = net,
                Expectancy = wins.Count + losses.Count > 0 ? net / (wins.Count + losses.Count) : 0m,
                AverageWin = wins.Count > 0 ? wins.Average(x => x.Income) : 0m,
                AverageLoss = losses.Count > 0 ? losses.Average(x => x.Income) : 0m,
                LargestWin = wins.Count > 0 ? wins.Max(x => x.Income) : 0m,
                LargestLoss = losses.Count > 0 ? losses.Min(x => x.Income) : 0m,
                MaxDrawdownPct = mCalculateMaxDrawdownPct(incomes.Select(x => x.Income)),
                MaxConsecutiveWins = mMaxConsecutive(incomes.Select(x => x.Income), true),
                MaxConsecutiveLosses = mMaxConsecutive(incomes.Select(x => x.Income), false),
                TodayPnl = todayPnl,
                SevenDayPnl = sevenDaysPnl,
                ThirtyDayPnl = thirtyDaysPnl,
                RoiPct = Math.Round(roiPct, 2),
                AverageDuration = TimeSpan.Zero
            };
        }

        /// <summary>
        /// Only closed positions with a close time at or after the start are summed, each priced
        /// through mGetLegacyPositionPnl.
        /// </summary>
        private decimal mPnlSince(DateTime fromUtc)
        {
            var from = mAsUtc(fromUtc);
            return _botCtrl.FuturesTracker.Positions
                .Where(p => p != null && !p.IsOpen && p.CloseTimeUtc.HasValue && p.CloseTimeUtc.Value >= from)
                .Sum(mGetLegacyPositionPnl);
        }

        private static decimal mGetLegacyPositionPnl(GallaVia.TFuturesPositionRecord p)
        {
            if (p == null) return 0m;
            try
            {
                // Missing unrealized PnL, exit price and stop loss are passed as zero, and
                // quantity as its absolute value, so the side argument alone carries direction.
                return GallaVia.TFuturesTradeTracker.mComputePnl(
                    p.UnRealizedPnl ?? 0m,
                    p.RealizedPnl,
                    p.ExitPrice ?? 0m,
                    p.StopLossPrice ?? 0m,
                    p.EntryPrice,
                    Math.Abs(p.Quantity),
                    p.Side,
                    p.ExitReason);
            }
            catch
            {
                // Any exception from mComputePnl falls back to the stored realized PnL, or to zero
                // when that is missing.
                return p.RealizedPnl ?? 0m;
            }
        }

        private static double mPositionRoiPct(GallaVia.TFuturesPositionRecord p, decimal pnl)
        {
            // Margin is entry notional divided by leverage; for example, entry 50000, quantity 0.1
            // and leverage 10 give margin 500, so a pnl of 50 yields 10. Zero or negative leverage
            // or margin returns 0 rather than dividing.
            if (p == null || p.Leverage <= 0) return 0d;
            var margin = Math.Abs(p.EntryPrice * p.Quantity) / p.Leverage;
            if (margin <= 0) return 0d;
            return (double)(pnl / margin * 100m);
        }

        private static double mCalculateMaxDrawdownPct(IEnumerable<decimal> pnl)
        {
            // The equity curve starts at the starting balance clamped to zero and adds each income
            // in order. For example, start 1000, then +200 and -300: the peak reaches 1200, equity
            // falls to 900, and the drawdown is 25. While the peak is zero or below, no drawdown
            // is recorded.
            decimal acc = Math.Max(0m, (decimal)BridaVio.Futures.Core.Analytics.AnalyticsService.StartingBalance);
            decimal peak = acc;
            double maxDd = 0d;
            foreach (var x in pnl)
            {
                acc += x;
                if (acc > peak) peak = acc;
                if (peak > 0)
                {
                    var dd = (double)((peak - acc) / peak * 100m);
                    if (dd > maxDd) maxDd = dd;
                }
            }
            return maxDd;
        }

        private static int mMaxConsecutive(IEnumerable<decimal> pnl, bool wins)
        {
            int max = 0;
            int cur = 0;
            foreach (var x in pnl)
            {
                // Zero is neither a win nor a loss, so it resets the run; for example +, +, 0, +
                // gives a longest winning streak of 2.
                var ok = wins ? x > 0 : x < 0;
                if (ok)
                {
                    cur++;
                    if (cur > max) max = cur;
                }
                else
                {
                    cur = 0;
                }
            }
            return max;
        }

        // Signal tracker logic.
        private Task<IReadOnlyList<AdvisorySignal>> mBindingGetAllSignalsAsync()
        {
            // Keys are order ids formatted with the invariant culture and compared
            // case-insensitively. Grouping first avoids a duplicate-key exception when several
            // positions share an id, and the first position in tracker order is kept.
            var positionsByOrderId = _botCtrl.FuturesTracker.Positions
                .Where(p => p != null && p.OpenOrderId.HasValue)
                .GroupBy(p => p.OpenOrderId.Value.ToString(CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            return Task.FromResult<IReadOnlyList<AdvisorySignal>>(
                TAdvisorySignalTracker.mGetAllSignals()
                    .Where(s => s != null)
                    .Select(s =>
                    {
                        GallaVia.TFuturesPositionRecord matchedPosition = null;
                        // The signal's order id is trimmed before lookup; a blank id or no match
                        // passes a null position to mMapLegacySignal.
                        if (!string.IsNullOrWhiteSpace(s.OrderId))
                            positionsByOrderId.TryGetValue(s.OrderId.Trim(), out matchedPosition);

                        return mMapLegacySignal(s, matchedPosition);
                    })
                    .ToList());
        }

        private Task<IReadOnlyList<AdvisorySignal>> mBindingGetSignalsForLastHoursAsync(int hours)
        {
            // The same order-id lookup as for all signals, applied only to signals returned by
            // mGetSignalsForLastHours for the given hours.
            var positionsByOrderId = _botCtrl.FuturesTracker.Positions
                .Where(p => p != null && p.OpenOrderId.HasValue)
                .GroupBy(p => p.OpenOrderId.Value.ToString(CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            return Task.FromResult<IReadOnlyList<AdvisorySignal>>(
                TAdvisorySignalTracker.mGetSignalsForLastHours(hours)
                    .Where(s => s != null)
                    .Select(s =>
                    {
                        GallaVia.TFuturesPositionRecord matchedPosition = null;
                        if (!string.IsNullOrWhiteSpace(s.OrderId))
                            positionsByOrderId.TryGetValue(s.OrderId.Trim(), out matchedPosition);

                        return mMapLegacySignal(s, matchedPosition);
                    })
                    .ToList());
        }

        private Task<AdvisorySignal> mBindingGetActiveSignalAsync(string symbol, string timeframe)
        {
            // Picks the newest Pending signal for the symbol, case-insensitively; a blank
            // timeframe matches any timeframe. It returns null when nothing matches, and no
            // position is paired.
            var signal = TAdvisorySignalTracker.mGetAllSignals()
                .Where(s => s != null)
                .Where(s => s.Status == BridaVio.Advisory.TAdvisorySignalStatus.Pending)
                .Where(s => string.Equals(s.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .Where(s => string.IsNullOrWhiteSpace(timeframe) || string.Equals(s.Timeframe, timeframe, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.CreatedAt)
                .FirstOrDefault();

            return Task.FromResult(signal == null ? null : mMapLegacySignal(signal, null));
        }

        private Task<AdvisorySignal> mBindingGetSignalAsync(Guid id)
        {
            // Returns the first signal with a matching Id, or null when none exists; no position
            // is paired.
            var signal = TAdvisorySignalTracker.mGetAllSignals()
                .Where(s => s != null)
                .FirstOrDefault(s => s.Id == id);

            return Task.FromResult(signal == null ? null : mMapLegacySignal(signal, null));
        }

        private async Task mBindingExportSignalsCsvAsync(string path, TimeSpan interval)
        {
            // A blank path is rejected before any signals are read.
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Export path is required.", nameof(path));

            // The window ends at the current time; for example an interval of one day exports
            // signals created in the last 24 hours, oldest first.
            var from = DateTime.UtcNow - interval;
            var rows = TAdvisorySignalTracker.mGetAllSignals()
                .Where(s => s != null && s.CreatedAt >= from)
                .OrderBy(s => s.CreatedAt)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine("Id,CreatedAt,Symbol,Timeframe,Direction,Confidence,RawScore,Entry,StrategyStopLoss,SoftStopLoss,HardStopLoss,TP1,TP2,EV,EVNet,RR,RRNet,GatePass,GateReason,Qty,AllocationPct,AdaptiveTier,ExecutedOnBinance,OrderId,Status,Outcome,Pnl,Version");
            foreach (var s in rows)
            {
                // The Qty column uses FinalExecutionQty when it is positive, otherwise BaseQty.
                var effectiveQty = s.FinalExecutionQty > 0m ? s.FinalExecutionQty : s.BaseQty;
                // Values must stay in the same order as the header columns. Numbers use the
                // invariant culture, so the decimal separator is always a dot, and CreatedAt uses
                // the round-trip "o" format. The Pnl column is taken from RecoveredNetPnl.
                sb.AppendLine(string.Join(",", new[]
                {
                    mCsv(s.Id.ToString()),
                    mCsv(s.CreatedAt.ToString("o")),
                    mCsv(s.Symbol),
                    mCsv(s.Timeframe),
                    mCsv(s.Direction),
                    mCsv(s.Confidence.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.RawScore.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.Entry.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.StrategyStopLoss.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.SoftStopLoss.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.HardStopLoss.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.TakeProfit1.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.TakeProfit2.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.ExpectedValue.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.ExpectedValueNet.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.RiskRewardRatio.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.RiskRewardRatioNet.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.GatePass.ToString()),
                    mCsv(s.GateReason),
                    mCsv(effectiveQty.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.AdaptiveAllocationPct.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.AdaptiveAllocationTier),
                    mCsv(s.ExecutedOnBinance.ToString()),
                    mCsv(s.OrderId),
                    mCsv(s.Status.ToString()),
                    mCsv(s.Outcome.ToString()),
                    mCsv(s.RecoveredNetPnl.ToString(CultureInfo.InvariantCulture)),
                    mCsv(s.Version)
                }));
            }

            // The write runs on the thread pool and overwrites any existing file; Encoding.UTF8
            // also writes a byte-order mark.
            await Task.Run(() => File.WriteAllText(path, sb.ToString(), Encoding.UTF8));
        }

        private static DateTime mNormalizeUtc(DateTime value)
        {
            // MinValue or year 1 is treated as unset. Local values are converted to UTC, and
            // Unspecified values are relabeled as UTC without shifting the clock time.
            if (value == DateTime.MinValue || value.Year <= 1) return DateTime.MinValue;
            if (value.Kind == DateTimeKind.Utc) return value;
            if (value.Kind == DateTimeKind.Local) return value.ToUniversalTime();
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
