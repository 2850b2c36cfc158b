/*
 * Rebuilds the tracker's record of a live Binance futures position from the exchange position
 * snapshot, its open orders and recent fills. The main recovery method first picks the newest
 * working reduce-only take-profit and stop-loss orders. It then walks the fills backwards from the
 * current position amount to find the fill that opened the current episode. Next it looks for an
 * existing tracker record, first by opening order id and otherwise by symbol, side and open time
 * within five seconds, and only asks FuturesTracker.mRecordEntry to create a record when nothing
 * matches. A matched or new record that is still open then takes the exchange's current entry,
 * quantity, leverage, margin and profit figures, while closed records are left untouched.
 */
using Binance.Net.Interfaces;
using Binance.Net.Objects.Models.Futures.Socket;
using Binance.Net.Objects.Models.Spot.Socket;
using Binance.Net.Objects.Options;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Logging.Extensions;
using CryptoExchange.Net.Objects.Sockets;
using Microsoft.ML.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Forms.VisualStyles;
using Binance.Net.Clients;
using CryptoExchange.Net.Sockets;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Objects;
using Binance.Net.Enums;
using LiveCharts.Wpf;
using Binance.Net.Objects.Models.Spot;
using Binance.Net.Objects.Models.Spot.Futures;
using CryptoExchange.Net.CommonObjects;
using Binance.Net.Objects.Models;
using MeldaNo.Logger;

// ====== ML.NET: Eigene Usings + Alias, keine Kollisionen ======
using MLCtx = Microsoft.ML.MLContext;
namespace GallaVia {
    public partial class TBotController
    {
        /// <summary>
        /// Returns silently when exPos is null; openOrders and trades may be null or empty, which
        /// only means no protection orders or no opening order are recovered. Passing
        /// knownOpenTimeUtc both narrows the fill history and fixes the open time, which the trade
        /// history then cannot override.
        /// </summary>
        private async Task mRecoverCurrentExchangePositionAsync(
            BinancePositionV3 exPos,
            List<BinanceUsdFuturesOrder> openOrders,
            List<BinanceFuturesUsdtTrade> trades,
            CancellationToken ct,
            DateTime? knownOpenTimeUtc = null)
        {
            // Cancellation is checked only here, so once past this line the method always runs to
            // completion.
            ct.ThrowIfCancellationRequested();

            if (exPos == null)
                return;

            bool isLong = mExchangePositionIsLong(exPos);
            TFuturesSide recoveredSide = isLong ? TFuturesSide.Long : TFuturesSide.Short;

            long? recoveredTpOrderId = null;
            decimal? recoveredTpPrice = null;

            long? recoveredSlOrderId = null;
            decimal? recoveredSlPrice = null;

            // A null order list becomes an empty one, so both protection searches below find
            // nothing instead of throwing. Symbols are compared case-insensitively here and in
            // every later match.
            var activeProtectionOrders = openOrders?
                .Where(x => x != null &&
                            string.Equals(x.Symbol, exPos.Symbol, StringComparison.OrdinalIgnoreCase))
                .ToList() ?? new List<BinanceUsdFuturesOrder>();

            // Only reduce-only take-profit orders that are still working (New or PartiallyFilled)
            // count, and if several exist the most recently updated wins. The trigger price is
            // preferred, with the order price used when no stop price is set.
            var tpOrder = activeProtectionOrders
                .Where(o =>
                    (o.Type == FuturesOrderType.TakeProfit ||
                     o.Type == FuturesOrderType.TakeProfitMarket) &&
                    o.ReduceOnly &&
                    (o.Status == OrderStatus.New ||
                     o.Status == OrderStatus.PartiallyFilled))
                .OrderByDescending(o => o.UpdateTime)
                .FirstOrDefault();

            if (tpOrder != null)
            {
                recoveredTpOrderId = tpOrder.Id;
                recoveredTpPrice = tpOrder.StopPrice ?? tpOrder.Price;
            }

            // Stop losses follow the same rules as take-profits: reduce-only, still working,
            // newest update wins, trigger price before order price.
            var slOrder = activeProtectionOrders
                .Where(o =>
                    (o.Type == FuturesOrderType.Stop ||
                     o.Type == FuturesOrderType.StopMarket) &&
                    o.ReduceOnly &&
                    (o.Status == OrderStatus.New ||
                     o.Status == OrderStatus.PartiallyFilled))
                .OrderByDescending(o => o.UpdateTime)
                .FirstOrDefault();

            if (slOrder != null)
            {
                recoveredSlOrderId = slOrder.Id;
                recoveredSlPrice = slOrder.StopPrice ?? slOrder.Price;
            }

            long? recoveredOpenOrderId = null;
            // A caller-supplied open time seeds the result and is never replaced by a time taken
            // from the fills.
            DateTime? recoveredOpenTimeUtc = knownOpenTimeUtc;

            if (trades != null && trades.Count > 0)
            {
                // Ascending time order is required because the backward loop must visit the newest
                // fill first.
                var symbolTrades = trades
                    .Where(t => t != null &&
                                string.Equals(
                                    t.Symbol,
                                    exPos.Symbol,
                                    StringComparison.OrdinalIgnoreCase))
                    .OrderBy(t => t.Timestamp)
                    .ToList();

                if (knownOpenTimeUtc.HasValue)
                {
                    // A Local or Unspecified time is converted with ToUniversalTime, which treats
                    // Unspecified as local time.
                    var knownStartUtc = knownOpenTimeUtc.Value.Kind ==
                                        DateTimeKind.Utc
                        ? knownOpenTimeUtc.Value
                        : knownOpenTimeUtc.Value.ToUniversalTime();

                    // Fills stamped more than five seconds before the known open time are dropped,
                    // so the backward walk stops inside this episode; a fill up to five seconds
                    // earlier still counts.
                    symbolTrades = symbolTrades
                        .Where(t => t.Timestamp >= knownStartUtc.AddSeconds(-5))
                        .OrderBy(t => t.Timestamp)
                        .ToList();
                }

                if (symbolTrades.Count > 0)
                {
                    // The walk starts from the signed current amount, so for a short position it
                    // starts negative.
                    decimal runningPositionAmt = exPos.PositionAmt;

                    BinanceFuturesUsdtTrade openingTrade = null;

                    // Walk backwards through the current execution history
                    // until the net Binance position would have been flat before
                    // this execution. That execution is the opening fill.
                    for (int i = symbolTrades.Count - 1; i >= 0; i--)
                    {
                        var trade = symbolTrades[i];
                        decimal qty = Math.Abs(trade.Quantity);

                        // A zero-quantity fill would not change the running amount, so it is
                        // skipped.
                        if (qty <= 0m)
                            continue;

                        decimal signedQty =
                              trade.Side == OrderSide.Buy
                              ? qty
                              : -qty;

                        decimal beforeQty =
                            runningPositionAmt - signedQty;

                        // The opening fill is the one that moves the amount from flat or the
                        // opposite side to the current side. Example for a long of 3 with fills
                        // Buy 2, Sell 1, Buy 2: the last Buy 2 gives before=1, still long; the
                        // Sell 1 gives before=2; the first Buy 2 gives before=0, so it is the
                        // opening fill. If the history never reaches flat, openingTrade stays null
                        // and a warning is logged instead.
                        bool reachedOpenEpisode = isLong
                            ? (runningPositionAmt > 0m && beforeQty <= 0m)
                            : (runningPositionAmt < 0m && beforeQty >= 0m);

                        if (reachedOpenEpisode)
                        {
                            openingTrade = trade;
                            break;
                        }

                        runningPositionAmt = beforeQty;
                    }

                    if (openingTrade != null)
                    {
                        long recoveredOrderId = openingTrade.OrderId;

                        // An order can fill in several parts, so the open time comes from that
                        // order's earliest fill rather than from the part that crossed zero.
                        var exactOpeningTrade = symbolTrades
                            .Where(t => t.OrderId == recoveredOrderId)
                            .OrderBy(t => t.Timestamp)
                            .FirstOrDefault();

                        recoveredOpenOrderId = recoveredOrderId;

                        // The fill time is used only when the caller gave no open time.
                        if (!knownOpenTimeUtc.HasValue &&
                            exactOpeningTrade != null)
                        {
                            recoveredOpenTimeUtc =
                                exactOpeningTrade.Timestamp.Kind ==
                                DateTimeKind.Utc
                                ? exactOpeningTrade.Timestamp
                                : exactOpeningTrade.Timestamp.ToUniversalTime();
                        }

                        TLogger.mLog(
                            "[Futures Sync] Recovered original Binance position episode. " +
                            $"Symbol={exPos.Symbol}, " +
                            $"Side={(isLong ? "LONG" : "SHORT")}, " +
                            $"OrderId={recoveredOpenOrderId}, " +
                            $"Time={recoveredOpenTimeUtc:o}, " +
                            $"CurrentQty={Math.Abs(exPos.PositionAmt):F8}.");
                    }
                    else
                    {
                        TLogger.mLog(
                            "[Futures Sync] WARNING: Could not reconstruct " +
                            "original entry order for current position episode. " +
                            $"Symbol={exPos.Symbol}, " +
                            $"Side={(isLong ? "LONG" : "SHORT")}, " +
                            $"CurrentQty={Math.Abs(exPos.PositionAmt):F8}, " +
                            $"Trades={symbolTrades.Count}.");
                    }
                }
            }

            TFuturesPositionRecord recoveredEpisode = null;

            if (recoveredOpenOrderId.HasValue)
            {
                // Records are matched by opening order id and symbol regardless of whether they
                // are open. A closed match is still returned so the closed-record check below can
                // refuse to modify it. Among several matches, the newest open time wins.
                var existingEpisodes = FuturesTracker.Positions
                    .Where(p =>
                        p != null &&
                        p.OpenOrderId.HasValue &&
                        p.OpenOrderId.Value == recoveredOpenOrderId.Value &&
                        string.Equals(
                            p.Symbol,
                            exPos.Symbol,
                            StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(p => p.OpenTimeUtc)
                    .ToList();

                recoveredEpisode = existingEpisodes.FirstOrDefault();

                if (recoveredEpisode != null)
                {
                    TLogger.mLog(
                        "[Futures Sync] Existing Binance position episode found. " +
                        $"Id={recoveredEpisode.Id}, " +
                        $"Symbol={recoveredEpisode.Symbol}, " +
                        $"OpenOrderId={recoveredOpenOrderId.Value}, " +
                        $"IsOpen={recoveredEpisode.IsOpen}. " +
                        "Duplicate recovery suppressed.");
                }
            }

            // The time-based fallback runs only when no opening order id was recovered. If an id
            // was found but no record carries it, a new record is created rather than guessing by
            // time.
            if (recoveredEpisode == null &&
                !recoveredOpenOrderId.HasValue &&
                recoveredOpenTimeUtc.HasValue)
            {
                var openTimeUtc = recoveredOpenTimeUtc.Value.Kind ==
                                  DateTimeKind.Utc
                    ? recoveredOpenTimeUtc.Value
                    : recoveredOpenTimeUtc.Value.ToUniversalTime();

                // Candidates need the same symbol and side; the nearest open time is taken and
                // accepted only within five seconds. Example with a recovered time of 10:00:00: a
                // record opened at 10:00:03 matches, while one opened at 10:00:07 gives no match.
                recoveredEpisode = FuturesTracker.Positions
                    .Where(p =>
                        p != null &&
                        string.Equals(
                            p.Symbol,
                            exPos.Symbol,
                            StringComparison.OrdinalIgnoreCase) &&
                        p.Side == recoveredSide)
                    .OrderBy(p =>
                        Math.Abs((p.OpenTimeUtc -
                                  openTimeUtc).Ticks))
                    .FirstOrDefault(p =>
                        Math.Abs((p.OpenTimeUtc -
                                  openTimeUtc).TotalSeconds) <= 5.0);

                if (recoveredEpisode != null)
                {
                    TLogger.mLog(
                        "[Futures Sync] Existing Binance position episode " +
                        "matched by Symbol/Side/OpenTime. " +
                        $"Id={recoveredEpisode.Id}, " +
                        $"Symbol={recoveredEpisode.Symbol}, " +
                        $"IsOpen={recoveredEpisode.IsOpen}. " +
                        "Duplicate recovery suppressed.");
                }
            }

            if (recoveredEpisode == null)
            {
                // Quantity is stored unsigned, and leverage defaults to 1 when the exchange
                // reports none. The recovered order ids and TP/SL prices seed the new record
                // directly.
                recoveredEpisode = FuturesTracker.mRecordEntry(
                    exPos.Symbol,
                    isLong,
                    exPos.EntryPrice,
                    Math.Abs(exPos.PositionAmt),
                    exPos.Leverage.HasValue
                        ? (int)exPos.Leverage.Value
                        : 1,
                    recoveredTpPrice,
                    recoveredSlPrice,
                    openOrderId: recoveredOpenOrderId,
                    tpOrderId: recoveredTpOrderId,
                    slOrderId: recoveredSlOrderId);

                if (recoveredEpisode != null)
                {
                    TLogger.mLog(
                        "[Futures Sync] Created recovered Binance position. " +
                        $"Id={recoveredEpisode.Id}, " +
                        $"Symbol={recoveredEpisode.Symbol}, " +
                        $"OpenOrderId=" +
                        $"{(recoveredOpenOrderId.HasValue ? recoveredOpenOrderId.Value.ToString(CultureInfo.InvariantCulture) : "Unknown")}.");
                }
            }

            // mRecordEntry may return null, in which case nothing further is reconciled.
            if (recoveredEpisode == null)
                return;

            // A matched record that is already closed is only logged and never changed. This can
            // also happen through the time-based match.
            if (!recoveredEpisode.IsOpen)
            {
                TLogger.mLog(
                    "[Futures Sync] WARNING: Binance reports an open position " +
                    "whose OpenOrderId already belongs to a CLOSED tracker record. " +
                    $"Id={recoveredEpisode.Id}, " +
                    $"Symbol={recoveredEpisode.Symbol}, " +
                    $"OpenOrderId={(recoveredEpisode.OpenOrderId.HasValue ? recoveredEpisode.OpenOrderId.Value.ToString(CultureInfo.InvariantCulture) : "Unknown")}. " +
                    "Closed historical record was NOT modified.");

                return;
            }

            // The open time is overwritten only when the record has no real time yet, or when the
            // same opening order id proves it is the same episode. A record matched by time alone
            // keeps its own open time.
            if (recoveredOpenTimeUtc.HasValue)
            {
                var recoveredOpenUtc =
                    recoveredOpenTimeUtc.Value.Kind == DateTimeKind.Utc
                    ? recoveredOpenTimeUtc.Value
                    : recoveredOpenTimeUtc.Value.ToUniversalTime();

                if (recoveredEpisode.OpenTimeUtc == DateTime.MinValue ||
                    recoveredEpisode.OpenTimeUtc.Year <= 1)
                {
                    recoveredEpisode.OpenTimeUtc = recoveredOpenUtc;
                }
                else if (
                    recoveredOpenOrderId.HasValue &&
                    recoveredEpisode.OpenOrderId.HasValue &&
                    recoveredEpisode.OpenOrderId.Value ==
                    recoveredOpenOrderId.Value)
                {
                    // Same exchange episode.  It is safe to replace an
                    // estimated local timestamp with the canonical trade time.
                    recoveredEpisode.OpenTimeUtc = recoveredOpenUtc;
                }
            }

            // Ids and prices are copied only when recovered, and prices only when positive. A
            // missing protection order therefore never clears values the record already holds.
            if (recoveredOpenOrderId.HasValue)
                recoveredEpisode.OpenOrderId = recoveredOpenOrderId;

            if (recoveredTpOrderId.HasValue)
                recoveredEpisode.TpOrderId = recoveredTpOrderId;

            if (recoveredSlOrderId.HasValue)
                recoveredEpisode.SlOrderId = recoveredSlOrderId;

            if (recoveredTpPrice.HasValue && recoveredTpPrice.Value > 0m)
                recoveredEpisode.TakeProfitPrice = recoveredTpPrice;

            if (recoveredSlPrice.HasValue && recoveredSlPrice.Value > 0m)
                recoveredEpisode.StopLossPrice = recoveredSlPrice;

            // The exchange snapshot is the current truth for entry, size, leverage and margin, so
            // these fields are always overwritten.
            recoveredEpisode.EntryPrice = exPos.EntryPrice;
            recoveredEpisode.Quantity = Math.Abs(exPos.PositionAmt);

            if (exPos.Leverage.HasValue)
                recoveredEpisode.Leverage = (int)exPos.Leverage.Value;

            recoveredEpisode.MarginUsed = exPos.InitialMargin;
            recoveredEpisode.InitialMargin =
                exPos.PositionInitialMargin;
            recoveredEpisode.BreakEvenPrice =
                exPos.BreakEvenPrice;
            recoveredEpisode.MaintenanceMargin =
                exPos.MaintenanceMargin;
            recoveredEpisode.UnRealizedPnl =
                exPos.UnrealizedProfit;

            TLogger.mLog(
                "[Futures Sync] Recovered/reconciled Binance position. " +
                $"Id={recoveredEpisode.Id}, " +
                $"Symbol={exPos.Symbol}, " +
                $"Side={(isLong ? "LONG" : "SHORT")}, " +
                $"OpenOrderId=" +
                $"{(recoveredEpisode.OpenOrderId.HasValue ? recoveredEpisode.OpenOrderId.Value.ToString(CultureInfo.InvariantCulture) : "Unknown")}, " +
                $"Entry={exPos.EntryPrice:F2}, " +
                $"Qty={Math.Abs(exPos.PositionAmt):F8}, " +
                $"OpenTime={recoveredEpisode.OpenTimeUtc:o}, " +
                $"TP={(recoveredTpPrice.HasValue ? recoveredTpPrice.Value.ToString("F2") : "None")}, " +
                $"SL={(recoveredSlPrice.HasValue ? recoveredSlPrice.Value.ToString("F2") : "None")}.");
        }


        /// <summary>
        /// Recovers a position without trade history or duplicate checks: it always asks
        /// mRecordEntry for a new record with no entry order id. exPos and openOrders must be
        /// non-null because both are dereferenced directly. Take-profit and stop-loss orders are
        /// chosen by the same rules as in the main method.
        /// </summary>
        private async Task mRecoverCurrentExchangePositionAsyncOld(
    BinancePositionV3 exPos,
    List<BinanceUsdFuturesOrder> openOrders,
    CancellationToken ct,
    DateTime? knownOpenTimeUtc = null)
        {
            bool isLong = mExchangePositionIsLong(exPos);

            long? recoveredTpOrderId = null;
            decimal? recoveredTpPrice = null;

            long? recoveredSlOrderId = null;
            decimal? recoveredSlPrice = null;

            var activeProtectionOrders = openOrders
                .Where(x => x != null &&
                            string.Equals(x.Symbol, exPos.Symbol, StringComparison.OrdinalIgnoreCase))
                .ToList();

            var tpOrder = activeProtectionOrders
                .Where(o =>
                    (o.Type == FuturesOrderType.TakeProfit ||
                     o.Type == FuturesOrderType.TakeProfitMarket) &&
                    o.ReduceOnly &&
                    (o.Status == OrderStatus.New ||
                     o.Status == OrderStatus.PartiallyFilled))
                .OrderByDescending(o => o.UpdateTime)
                .FirstOrDefault();

            if (tpOrder != null)
            {
                recoveredTpOrderId = tpOrder.Id;
                recoveredTpPrice = tpOrder.StopPrice ?? tpOrder.Price;
            }

            var slOrder = activeProtectionOrders
                .Where(o =>
                    (o.Type == FuturesOrderType.Stop ||
                     o.Type == FuturesOrderType.StopMarket) &&
                    o.ReduceOnly &&
                    (o.Status == OrderStatus.New ||
                     o.Status == OrderStatus.PartiallyFilled))
                .OrderByDescending(o => o.UpdateTime)
                .FirstOrDefault();

            if (slOrder != null)
            {
                recoveredSlOrderId = slOrder.Id;
                recoveredSlPrice = slOrder.StopPrice ?? slOrder.Price;
            }

            var newPos = FuturesTracker.mRecordEntry(
                exPos.Symbol,
                isLong,
                exPos.EntryPrice,
                Math.Abs(exPos.PositionAmt),
                exPos.Leverage.HasValue ? (int)exPos.Leverage.Value : 1,
                recoveredTpPrice,
                recoveredSlPrice,
                openOrderId: null,
                tpOrderId: recoveredTpOrderId,
                slOrderId: recoveredSlOrderId);

            // The known open time is copied exactly as given, with no conversion to UTC.
            if (newPos != null && knownOpenTimeUtc.HasValue)
            {
                newPos.OpenTimeUtc = knownOpenTimeUtc.Value;
            }

            if (newPos != null)
            {
                // Seed the recovered position with the exchange's margin data immediately.
                newPos.MarginUsed = exPos.InitialMargin;
                newPos.InitialMargin = exPos.PositionInitialMargin;
                newPos.BreakEvenPrice = exPos.BreakEvenPrice;
                newPos.MaintenanceMargin = exPos.MaintenanceMargin;
                newPos.UnRealizedPnl = exPos.UnrealizedProfit;
            }

            // This line is logged whether or not mRecordEntry returned a record.
            TLogger.mLog(
                "[Futures Sync] Recovered new Binance position. " +
                $"Symbol={exPos.Symbol}, " +
                $"Side={(isLong ? "LONG" : "SHORT")}, " +
                $"Entry={exPos.EntryPrice:F2}, " +
                $"Qty={Math.Abs(exPos.PositionAmt):F8}.");
        }

        /// <summary>
        /// In hedge mode the exchange states the side explicitly. Otherwise the sign of the amount
        /// decides, so -0.5 is short and a zero amount also counts as short.
        /// </summary>
        private static bool mExchangePositionIsLong(BinancePositionV3 position)
        {
            if (position.PositionSide == PositionSide.Long)
                return true;

            if (position.PositionSide == PositionSide.Short)
                return false;

            return position.PositionAmt > 0m;
        }

        /// <summary>
        /// Builds keys such as "BTCUSDT|L" or "ETHUSDT|S"; a null symbol gives "|L" or "|S". The
        /// key is case-sensitive, unlike the symbol matching in the recovery methods.
        /// </summary>
        private static string mExchangeKey(string symbol, bool isLong)
        {
            return (symbol ?? string.Empty) + "|" + (isLong ? "L" : "S");
        }
    }
}
