/*
 * Serves the position, trade, income and signal-reconciliation queries and the maintenance actions
 * bound to the new UI. Position reads join the futures tracker's records with advisory signals
 * through a lookup keyed by order id. Income and Binance summary queries go through the PnL
 * service for the current symbol, with their end time clamped to shortly before now. Signal counts
 * come from TAdvisorySignalTracker, filtered by creation time. Close, rebuild and repair hand off
 * to the bot controller. Close reports failures as a rejected result and the income queries return
 * empty results for an empty window, while repair throws on an invalid range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
 

using Binance.Net.Objects.Models.Futures;
using BridaVio.Advisory;
using BridaVio.Futures.Core;
using BridaVio.Futures.Core.Models;
using MeldaNo;
using Logger = MeldaNo.Logger;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    public sealed partial class RenlevexStandaloneBindingConfigurator
    {
        private async Task<ManualOrderResult> mBindingClosePositionAsync(Guid positionId)
        {
            // Matches on the tracker record Id and skips null entries; if Ids repeat, the first
            // match wins.
            var position = _botCtrl.FuturesTracker.Positions
                .FirstOrDefault(p => p != null && p.Id == positionId);

            if (position == null)
                return mRejectedOrder("Tracked position was not found: " + positionId.ToString());

            if (!position.IsOpen)
                return mRejectedOrder("Position is already closed.");

            // The close flag comes from the tracked side: a Long record passes true and any other
            // side passes false.
            var closeAsLong = position.Side == GallaVia.TFuturesSide.Long;

            try
            {
                await _botCtrl.mCloseOnlyPositionAsync(position.Symbol, closeAsLong);

                // FillPrice is 0 because at this point only the close request has been sent.
                // OrderId carries the position's opening order id, not an id for the close.
                return new ManualOrderResult
                {
                    Accepted = true,
                    OrderId = position.OpenOrderId.HasValue ? position.OpenOrderId.Value.ToString(CultureInfo.InvariantCulture) : null,
                    FillPrice = 0,
                    Message = "Close-at-market request sent through the existing RENLEVEX controller."
                };
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the caller only receives its message
                // in the rejection.
                Logger.TLogger.mLog("[NewUI] Close position failed: " + ex);
                return mRejectedOrder(ex.Message);
            }
        }

        private static ManualOrderResult mRejectedOrder(string message)
        {
            // A null message is replaced by "Rejected.", so the result carries text in every case.
            return new ManualOrderResult
            {
                Accepted = false,
                Message = message ?? "Rejected."
            };
        }

        private async Task<IReadOnlyList<IncomeRecord>> mBindingGetIncomeHistoryAsync(DateTime fromUtc, DateTime toUtc)

        {
            var safeFrom = mAsUtc(fromUtc);
            // The start is only normalized, but the end is pulled back to at most two minutes
            // before now through mSafeBinanceEndUtc.
            var safeTo = mSafeBinanceEndUtc(toUtc);

            // An empty or inverted window returns no rows without calling the service. This
            // includes a window that became empty after clamping: a start one minute ago against
            // an end of now clamps the end to two minutes ago, so nothing is returned.
            if (safeFrom >= safeTo)
                return new List<IncomeRecord>();

            Logger.TLogger.mLog(
                "[IncomeHistory] Loading REALIZED_PNL directly. From=" +
                safeFrom.ToString("yyyy-MM-dd HH:mm:ss") +
                " To=" +
                safeTo.ToString("yyyy-MM-dd HH:mm:ss"));

            // Income is requested only for the currently selected symbol, not across all symbols.
            var symbol = mBindingGetCurrentSymbol();

            var data = await _pnlService.GetPnlDataAsync(
                symbol,
                safeFrom,
                safeTo,
                includeFeesFunding: true,
                TimeZoneInfo.Utc,
                System.Threading.CancellationToken.None,
                "mBindingGetIncomeHistoryAsync");

            // Only the realized income rows become records, even though fees and funding are
            // requested.
            var realized = data.RealizedIncome;

            var result = new List<IncomeRecord>();

            if (realized == null)
                return result;

            foreach (var item in realized)
            {
                var record = new IncomeRecord
                {
                    TimeUtc = mAsUtc(item.Timestamp),
                    Amount = item.Income,
                    Symbol = mReadString(item, "Symbol")
                };

                // Type is assigned through mSetMember with the name "Type" and the value
                // "RealizedPnl" rather than in the initializer, just as Symbol is read from the
                // item by member name.
                mSetMember(record, "Type", "RealizedPnl");

                result.Add(record);
            }

            Logger.TLogger.mLog(
                "[IncomeHistory] REALIZED_PNL completed. Rows=" +
                result.Count);

            return result;
        }

        private async Task<BinanceSummary> mBindingGetBinanceSummaryAsync(DateTime fromUtc, DateTime toUtc)
        {
            var symbol = mBindingGetCurrentSymbol();

            var safeFrom = mAsUtc(fromUtc);
            var safeTo = mSafeBinanceEndUtc(toUtc);

            // The window follows the same clamping rule as the income history; an empty window
            // returns a summary with default values.
            if (safeFrom >= safeTo)
                return new BinanceSummary();

            var data = await _pnlService.GetPnlDataAsync(
                symbol,
                safeFrom,
                safeTo,
                includeFeesFunding: true,
                TimeZoneInfo.Utc,
                CancellationToken.None,
                "mBindingGetBinanceSummaryAsync");

            var summary = new BinanceSummary();

            // A null response from the service yields the default summary, without any signal
            // counts.
            if (data == null)
                return summary;

            var pnlData = data.RealizedIncome ?? new List<BinanceFuturesIncomeHistory>();

            // Wins and losses come from the sign of each realized income row. Rows of exactly zero
            // count as neither, so ClosedTrades can be smaller than the number of rows.
            summary.Wins = pnlData.Count(x => x.Income > 0m);
            summary.Losses = pnlData.Count(x => x.Income < 0m);
            summary.ClosedTrades = summary.Wins + summary.Losses;

            // The net figures are copied only when the service produced a summary; otherwise they
            // keep their defaults.
            if (data.Summary != null)
            {
                summary.RealizedPnl = data.Summary.NetProfit;
                summary.NetAfterCosts = data.Summary.NetAfterCosts;
            }

            // Signal counts use the unclamped requested end, so signals created in the last two
            // minutes are counted even though income from that period is not.
            var localSignals = global::TAdvisorySignalTracker.mGetAllSignals()
                .Where(s => s != null && s.CreatedAt >= mAsUtc(fromUtc) && s.CreatedAt <= mAsUtc(toUtc))
                .ToList();

            // A signal counts as sent when it was executed on Binance or auto-opened, as filled
            // only when executed on Binance, and as rejected when it passed an evaluated gate but
            // was not executed.
            summary.OrdersSent = localSignals.Count(s => s.ExecutedOnBinance || s.AutoOpenExecuted);
            summary.OrdersFilled = localSignals.Count(s => s.ExecutedOnBinance);
            summary.OrdersRejected = localSignals.Count(s => s.GateEvaluated && s.GatePass && !s.ExecutedOnBinance);

            // Example: 10 signals in range with 4 sent and 3 filled give ExecutionSuccessPct 75
            // and SignalToExecutionPct 30. A zero denominator yields 0 instead of dividing.
            summary.ExecutionSuccessPct = summary.OrdersSent > 0
                ? 100.0 * summary.OrdersFilled / summary.OrdersSent
                : 0.0;

            summary.SignalToExecutionPct = localSignals.Count > 0
                ? 100.0 * summary.OrdersFilled / localSignals.Count
                : 0.0;

            return summary;
        }

        private Task<ReconciliationFunnel> mBindingGetReconciliationFunnelAsync(DateTime fromUtc, DateTime toUtc)
        {
            // Both bounds are inclusive and neither is clamped, so, unlike the income queries,
            // this window may reach the present.
            var from = mAsUtc(fromUtc);
            var to = mAsUtc(toUtc);

            var signals = global::TAdvisorySignalTracker.mGetAllSignals()
                .Where(s => s != null && s.CreatedAt >= from && s.CreatedAt <= to)
                .ToList();

            var gatePass = signals.Count(s => s.GateEvaluated && s.GatePass);
            var sent = signals.Count(s => s.ExecutedOnBinance || s.AutoOpenExecuted);
            var filled = signals.Count(s => s.ExecutedOnBinance);
            // Closed counts only executed signals whose status is Closed.
            var closed = signals.Count(s => s.ExecutedOnBinance && s.Status == TAdvisorySignalStatus.Closed);

            // Builds the rejection breakdown from signals that passed the gate but were not
            // executed, using "NotExecuted" when no skip reason is recorded. Groups are ordered
            // largest first, so three skips with one reason X and one without a reason read as
            // "X=3; NotExecuted=1".
            var rejected = signals
                .Where(s => s.GateEvaluated && s.GatePass && !s.ExecutedOnBinance)
                .Select(s => string.IsNullOrWhiteSpace(s.ExecutionSkippedReason)
                    ? "NotExecuted"
                    : s.ExecutionSkippedReason)
                .GroupBy(x => x)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key + "=" + g.Count())
                .ToArray();

            // Rejected is gate passes minus fills, floored at 0. It can differ from the total of
            // the breakdown because fills are counted whether or not the gate passed. BinancePnl
            // is set to 0 here.
            var result = new ReconciliationFunnel
            {
                Signals = signals.Count,
                GatePass = gatePass,
                SentToBinance = sent,
                Filled = filled,
                Closed = closed,
                BinancePnl = 0m,
                Rejected = Math.Max(0, gatePass - filled),
                RejectedBreakdown = string.Join("; ", rejected)
            };

            return Task.FromResult(result);
        }

        private async Task<int> mBindingRebuildSignalsAsync()
        {
            var symbol = mBindingGetCurrentSymbol();
            var tf = mBindingGetCurrentTimeframe();
            var before = global::TAdvisorySignalTracker.mGetAllSignals().Count;
            var until = DateTime.UtcNow;
            // The rebuild looks only at the last seven days of account trades for the current
            // symbol and timeframe, and accepts trade data up to 30 seconds old.
            var since = until.AddDays(-7);
            var binanceTrades = await _botCtrl.mGetAllUserTrades(
                symbol,
                since,
                until,
                CancellationToken.None,
                freshNess: TimeSpan.FromSeconds(30));
            // The recovery receives the fetched trades and the stored version string. Its return
            // value is not used; its effect is measured only through the signal count before and
            // after.
            global::TAdvisorySignalTracker.mRecoverMissingClosedSignalsFromBinanceAsync(symbol, tf, currentVersion, binanceTrades);
            var after = global::TAdvisorySignalTracker.mGetAllSignals().Count;

            // Reports how much the signal count grew: 120 before and 125 after gives 5, and a
            // shrinking count reports 0.
            return Math.Max(0, after - before);
        }

        private async Task<HistoricalRepairResult> mBindingRepairFuturesHistoryAsync(
            DateTime fromUtc,
            DateTime toUtc)
        {
            var from = mAsUtc(fromUtc);
            var to = mAsUtc(toUtc);

            // Unlike the read queries, an empty or inverted range throws instead of returning an
            // empty result.
            if (from >= to)
            {
                throw new ArgumentException("Historical repair start date must be earlier than the end date.");
            }

            Logger.TLogger.mLog(
                "[Futures Repair] Manual historical repair requested. From=" +
                from.ToString("yyyy-MM-dd HH:mm:ss") +
                " To=" +
                to.ToString("yyyy-MM-dd HH:mm:ss"));

            // The controller repair is called with applyChanges set to true, and its counters are
            // copied field by field into the UI result.
            var legacyResult = await _botCtrl.mRepairHistoricalFuturesPositionsAsync(
                from,
                to,
                applyChanges: true);

            var result = new HistoricalRepairResult
            {
                Checked = legacyResult.Checked,
                Repaired = legacyResult.Repaired,
                AlreadyCorrect = legacyResult.AlreadyCorrect,
                UnableToRecover = legacyResult.UnableToRecover,
                Skipped = legacyResult.Skipped,
                ConfirmedOrphans = legacyResult.ConfirmedOrphans,
                OrphansRemoved = legacyResult.OrphansRemoved
            };

            // The tracker is saved to futures_positions.json beside the application only when the
            // result reports a change.
            if (result.Changed)
            {
                var futuresFilePath = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "futures_positions.json");

                _botCtrl.SafeSaveFuturesTracker(futuresFilePath);

                Logger.TLogger.mLog(
                    "[Futures Repair] Manual historical repair persisted. Repaired=" +
                    result.Repaired +
                    ", OrphansRemoved=" +
                    result.OrphansRemoved +
                    ".");
            }

            return result;
        }

        private static TAdvisorySignal mFindSignalForPosition(
            GallaVia.TFuturesPositionRecord position,
            IReadOnlyDictionary<string, TAdvisorySignal> signalsByOrderId)
        {
            // Records without an opening order id, and calls without a lookup, have no matching
            // signal.
            if (position == null || signalsByOrderId == null || !position.OpenOrderId.HasValue)
                return null;

            // The key is the order id in invariant form, matching the trimmed, case-insensitive
            // keys built in mBuildSignalsByOrderId.
            var key = position.OpenOrderId.Value.ToString(CultureInfo.InvariantCulture);

            if (signalsByOrderId.TryGetValue(key, out var signal))
                return signal;

            return null;
        }

        private static IReadOnlyDictionary<string, TAdvisorySignal> mBuildSignalsByOrderId()
        {
            // Signals without an order id are left out. Ids are trimmed and compared ignoring
            // case, and when several signals share an id the first in tracker order is kept, so
            // duplicates never make ToDictionary throw.
            return global::TAdvisorySignalTracker
                .mGetAllSignals()
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.OrderId))
                .GroupBy(s => s.OrderId.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }

        private Task<IReadOnlyList<FuturesPosition>> mBindingGetOpenPositionsAsync()
        {
            // The lookup is built once per call, so matching each position costs one dictionary
            // lookup instead of a scan over all signals.
            var signalsByOrderId = mBuildSignalsByOrderId();

            var values = _botCtrl.FuturesTracker.Positions
                .Where(p => p != null && p.IsOpen)
                .Select(p =>
                {
                    var signal = mFindSignalForPosition(p, signalsByOrderId);
                    return mMapLegacyPosition(p, signal);
                })
                .Where(p => p != null)
                .ToList();

            return Task.FromResult((IReadOnlyList<FuturesPosition>)values);
        }

        private Task<IReadOnlyList<FuturesPosition>> mBindingGetClosedPositionsAsync(DateTime fromUtc, DateTime toUtc)
        {
            var from = mAsUtc(fromUtc);
            var to = mAsUtc(toUtc);

            var signalsByOrderId = mBuildSignalsByOrderId();

            // Only closed records whose close time falls inside the inclusive range are returned;
            // closed records without a close time never appear.
            var values = _botCtrl.FuturesTracker.Positions
                .Where(p => p != null && !p.IsOpen && p.CloseTimeUtc.HasValue)
                .Where(p => p.CloseTimeUtc.Value >= from && p.CloseTimeUtc.Value <= to)
                .Select(p =>
                {
                    var signal = mFindSignalForPosition(p, signalsByOrderId);
                    return mMapLegacyPosition(p, signal);
                })
                .Where(p => p != null)
                .ToList();

            return Task.FromResult((IReadOnlyList<FuturesPosition>)values);
        }

        private Task<IReadOnlyList<ExecutedTrade>> mBindingGetExecutedTradesAsync(DateTime fromUtc, DateTime toUtc)
        {
            var from = mAsUtc(fromUtc);
            var to = mAsUtc(toUtc);

            var signalsByOrderId = mBuildSignalsByOrderId();
            var rows = new List<ExecutedTrade>();

            // A position qualifies when its open time or its close time falls in the inclusive
            // range, and it then yields an Open row, a Close row, or both.
            var relevantPositions = _botCtrl.FuturesTracker.Positions.Where(x => x != null &&
                ((x.OpenTimeUtc >= from && x.OpenTimeUtc <= to) ||
                 (x.CloseTimeUtc.HasValue && x.CloseTimeUtc.Value >= from && x.CloseTimeUtc.Value <= to)));

            foreach (var p in relevantPositions)
            {
                var signal = mFindSignalForPosition(p, signalsByOrderId);
                var signalId = signal == null ? (Guid?)null : signal.Id;
                // Any side other than Short maps to Long.
                var side = p.Side == GallaVia.TFuturesSide.Short ? Core.Enums.FuturesSide.Short : Core.Enums.FuturesSide.Long;

                if (p.OpenTimeUtc >= from && p.OpenTimeUtc <= to)
                {
                    // Quantity and notional are absolute values, so a negative tracked quantity
                    // still shows as a positive size. Fees are not tracked here and are reported
                    // as 0.
                    rows.Add(new ExecutedTrade
                    {
                        TimeUtc = p.OpenTimeUtc,
                        OrderId = p.OpenOrderId.HasValue ? p.OpenOrderId.Value.ToString(CultureInfo.InvariantCulture) : null,
                        Side = side,
                        Action = "Open",
                        Type = "Futures",
                        Price = p.EntryPrice,
                        Quantity = Math.Abs(p.Quantity),
                        Notional = Math.Abs(p.EntryPrice * p.Quantity),
                        Fee = 0m,
                        RealizedPnl = null,
                        Filled = true,
                        RejectReason = null,
                        SignalId = signalId,
                        Symbol = p.Symbol
                    });
                }

                // Close rows reuse the opening order id and fall back to the entry price when no
                // exit price is recorded. For example, entry 100, no exit price and quantity -2
                // give price 100 and notional 200.
                if (!p.IsOpen && p.CloseTimeUtc.HasValue && p.CloseTimeUtc.Value >= from && p.CloseTimeUtc.Value <= to)
                {
                    rows.Add(new ExecutedTrade
                    {
                        TimeUtc = p.CloseTimeUtc.Value,
                        OrderId = p.OpenOrderId.HasValue ? p.OpenOrderId.Value.ToString(CultureInfo.InvariantCulture) : null,
                        Side = side,
                        Action = "Close",
                        Type = "Futures",
                        Price = p.ExitPrice ?? p.EntryPrice,
                        Quantity = Math.Abs(p.Quantity),
                        Notional = Math.Abs((p.ExitPrice ?? p.EntryPrice) * p.Quantity),
                        Fee = 0m,
                        RealizedPnl = p.RealizedPnl,
                        Filled = true,
                        RejectReason = null,
                        SignalId = signalId,
                        Symbol = p.Symbol
                    });
                }
            }

            // Rows with the same order id, time, action, price and quantity collapse to the first
            // one, and the result is sorted by time. Two rows with a null order id and otherwise
            // equal values also collapse.
            return Task.FromResult((IReadOnlyList<ExecutedTrade>)rows.GroupBy(x => new
            {
                x.OrderId,
                x.TimeUtc,
                x.Action,
                x.Price,
                x.Quantity
            }).Select(g => g.First()).OrderBy(x => x.TimeUtc).ToList());
        }

        
        private static DateTime mSafeBinanceEndUtc(DateTime requested)
        {
            // Example: at 12:00 UTC a requested end of 12:05 becomes 11:58, while a requested end
            // of 11:30 stays unchanged.
            var safeNow = DateTime.UtcNow.AddMinutes(-2.0);
            var value = mAsUtc(requested);

            return value > safeNow ? safeNow : value;
        }
    }
}
