/*
 * Shrinks a futures position's take-profit and stop-market orders to match the current net
 * position, through the Binance USD futures client. It reads the position and requires exactly one
 * take-profit and one stop-market order. Both must be on the closing side, reduce-only, not
 * close-position, in one-way mode and of equal quantity. The stop is handled first, then the
 * take-profit: a replacement with the same trigger and working type is placed, confirmed among
 * open conditional orders, and only then is the original cancelled. The position is re-read before
 * each stage, and any change aborts; every outcome is logged and returned as a boolean instead of
 * thrown.
 */
using Binance.Net.Enums;
using Binance.Net.Interfaces.Clients.UsdFuturesApi;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Futures.Socket;
using MeldaNo.Logger;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GallaVia
{
    public partial class TBinanceService
    {
        /// <summary>
        /// Returns true when the orders already match or the final check passes. Every exception is
        /// caught and turned into false, so callers see only the flag and the log line.
        /// </summary>
        public async Task<bool> TryResizeProtectiveOrdersAsync(string symbol)
        {
            try
            {
                // This first reading is the baseline that every later position check compares
                // against.
                var position = await GetNetPositionAsync(symbol);

                // The sign of Qty carries the direction, and its magnitude is the target order
                // size. A flat position gives zero and aborts below.
                decimal qty = Math.Abs(position.qty);

                if (qty <= 0)
                    throw new Exception("No open position.");

                bool isLong = position.qty > 0;

                // Example: Qty = -0.5 gives qty 0.5, isLong false and closeSide Buy, so both
                // protective orders must be buys.
                var closeSide = isLong
                    ? OrderSide.Sell
                    : OrderSide.Buy;

                var openCond =
                    await client.UsdFuturesApi.Trading
                        .GetOpenConditionalOrdersAsync(symbol);

                if (!openCond.Success || openCond.Data == null)
                    throw new Exception(
                        $"Cannot retrieve conditional orders: {openCond.Error?.Message}");

                var orders = openCond.Data.ToList();

                // The count check comes first so that any extra conditional order aborts the
                // resize. If both orders share one type, SingleOrDefault throws, and the catch
                // returns false.
                if (orders.Count != 2)
                    throw new Exception(
                        $"Expected exactly 2 conditional orders. Found {orders.Count}");

                var tp =
                    orders.SingleOrDefault(o =>
                        o.Type == FuturesOrderType.TakeProfit);

                var sl =
                    orders.SingleOrDefault(o =>
                        o.Type == FuturesOrderType.StopMarket);

                if (tp == null || sl == null)
                    throw new Exception(
                        "Expected TakeProfit and StopMarket orders.");

                // Validate TP / SL consistency

                if (tp.Side != closeSide ||
                    sl.Side != closeSide)
                    throw new Exception(
                        "Unexpected TP/SL configuration.");

                // The replacements are placed with an explicit quantity and reduceOnly true. Only
                // orders of that kind are accepted, since close-position orders carry no quantity
                // to resize.
                if (!tp.ReduceOnly || !sl.ReduceOnly)
                    throw new Exception(
                        "Unexpected TP/SL configuration.");

                if (tp.ClosePosition || sl.ClosePosition)
                    throw new Exception(
                        "Unexpected TP/SL configuration.");

                // Both means one-way mode, which matches the replacement calls because they pass
                // no position side.
                if (tp.PositionSide != PositionSide.Both ||
                    sl.PositionSide != PositionSide.Both)
                    throw new Exception(
                        "Unexpected TP/SL configuration.");

                if (tp.Quantity != sl.Quantity)
                    throw new Exception(
                        "Original TP and SL quantities differ.");

                decimal currentProtectiveQty =
                    tp.Quantity;

                // Exit if quantity already correct

                if (currentProtectiveQty == qty)
                {
                    TLogger.mLog(
                        $"[RESIZE] Already correct. Symbol={symbol} Qty={qty}");

                    return true;
                }

                // Only shrinking is handled. With a position of 0.5, orders of 0.8 are resized,
                // while orders of 0.3 throw.
                if (currentProtectiveQty < qty)
                    throw new Exception(
                        "Protective order quantity is smaller than position.");

                decimal tpTrigger = tp.TriggerPrice ?? 0;
                // The take-profit's limit price, reused unchanged for its replacement.
                decimal tpLimit = tp.Price;

                decimal slTrigger = sl.TriggerPrice ?? 0;

                TLogger.mLog(
                    $"[RESIZE] START Symbol={symbol} " +
                    $"PositionQty={qty} OldQty={currentProtectiveQty} " +
                    $"TP={tpTrigger} SL={slTrigger}");

                // Verify that position has not changed since read

                var recheck =
                    await GetNetPositionAsync(symbol);

                // Qty is compared signed, so a size change or a flip of direction both abort
                // before any order is touched.
                if (recheck.qty != position.qty)
                    throw new Exception(
                        "Position changed before resize.");

                // Create replacement SL first

                var newSlResult =
                    await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
                        symbol: symbol,
                        side: closeSide,
                        type: ConditionalOrderType.StopMarket,
                        quantity: qty,
                        stopPrice: slTrigger,
                        workingType: sl.WorkingType,
                        closePosition: false,
                        reduceOnly: true);

                if (!newSlResult.Success ||
                    newSlResult.Data == null)
                    throw new Exception(
                        $"New SL creation failed: {newSlResult.Error?.Message}");

                // This id is the only way the new stop is recognised in the later order listings.
                long newSlId =
                    newSlResult.Data.Id;

                // Confirm new SL exists before removing old protection

                var confirmAfterSl =
                    await client.UsdFuturesApi.Trading
                        .GetOpenConditionalOrdersAsync(symbol);

                // Until the old stop is cancelled, two reduce-only stops on the same side are open
                // at once. The old one is removed only after the new one is seen.
                if (!confirmAfterSl.Success ||
                    confirmAfterSl.Data == null ||
                    !confirmAfterSl.Data.Any(o =>
                        o.Id == newSlId))
                    throw new Exception(
                        "New SL verification failed.");

                // Cancel old SL

                var cancelSl =
                    await client.UsdFuturesApi.Trading
                        .CancelAlgoOrderAsync(sl.Id);

                // If the algo-order cancel fails or reports failure, the conditional-order cancel
                // is tried with the order id and client order id.
                if (!cancelSl.Success ||
                    cancelSl.Data == null ||
                    cancelSl.Data.Success == false)
                {
                    cancelSl =
                    await client.UsdFuturesApi.Trading
                        .CancelConditionalOrderAsync(
                            sl.Id,
                            sl.ClientOrderId);
                }

                // The message uses the transport error, then the exchange's message, then a fixed
                // fallback.
                if (!cancelSl.Success ||
                    cancelSl.Data == null ||
                    cancelSl.Data.Success == false)
                    throw new Exception(
                        $"Original SL cancellation failed: {cancelSl.Error?.Message ?? cancelSl.Data?.Message ?? "Unknown error"}");

                var confirmSlRemoved =
                    await client.UsdFuturesApi.Trading
                        .GetOpenConditionalOrdersAsync(symbol);

                // Both conditions must hold: the old stop is gone and the new one is still listed.
                if (!confirmSlRemoved.Success ||
                    confirmSlRemoved.Data == null ||
                    confirmSlRemoved.Data.Any(o =>
                        o.Id == sl.Id))
                    throw new Exception(
                        "SL replacement not confirmed.");

                if (!confirmSlRemoved.Data.Any(o =>
                    o.Id == newSlId))
                    throw new Exception(
                        "SL replacement not confirmed.");

                // Verify again that position did not change

                var recheckBeforeTp =
                    await GetNetPositionAsync(symbol);

                // From here on, a failure leaves the new stop in place beside the old take-profit,
                // and the method returns false.
                if (recheckBeforeTp.qty != position.qty)
                    throw new Exception(
                        "Position changed during resize.");

                // Create replacement TP

                var newTpResult =
                    await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
                        symbol: symbol,
                        side: closeSide,
                        type: ConditionalOrderType.TakeProfit,
                        quantity: qty,
                        price: tpLimit,
                        stopPrice: tpTrigger,
                        workingType: tp.WorkingType,
                        closePosition: false,
                        reduceOnly: true);

                // The new take-profit has the original limit and trigger prices but the reduced
                // quantity.
                if (!newTpResult.Success ||
                    newTpResult.Data == null)
                    throw new Exception(
                        $"New TP creation failed: {newTpResult.Error?.Message}");

                long newTpId =
                    newTpResult.Data.Id;

                // Confirm new TP exists before removing old TP

                var confirmAfterTp =
                    await client.UsdFuturesApi.Trading
                        .GetOpenConditionalOrdersAsync(symbol);

                // Same place-then-confirm step as for the stop, so the original take-profit stays
                // active until its replacement is listed.
                if (!confirmAfterTp.Success ||
                    confirmAfterTp.Data == null ||
                    !confirmAfterTp.Data.Any(o =>
                        o.Id == newTpId))
                    throw new Exception(
                        "New TP verification failed.");

                // Cancel old TP

                var cancelTp =
                    await client.UsdFuturesApi.Trading
                        .CancelAlgoOrderAsync(tp.Id);

                // Same two-step cancel as for the stop: the algo-order cancel first, then the
                // conditional-order cancel with both identifiers.
                if (!cancelTp.Success ||
                    cancelTp.Data == null ||
                    cancelTp.Data.Success == false)
                {
                    cancelTp =
                    await client.UsdFuturesApi.Trading
                        .CancelConditionalOrderAsync(
                            tp.Id,
                            tp.ClientOrderId);
                }

                // A failure here leaves both take-profits open, with a new stop already in place.
                if (!cancelTp.Success ||
                    cancelTp.Data == null ||
                    cancelTp.Data.Success == false)
                    throw new Exception(
                        $"Original TP cancellation failed: {cancelTp.Error?.Message ?? cancelTp.Data?.Message ?? "Unknown error"}");

                // Final verification

                var finalPos =
                    await GetNetPositionAsync(symbol);

                // Another failed order query throws instead of returning false silently.
                var finalOrders =
                    await client.UsdFuturesApi.Trading
                        .GetOpenConditionalOrdersAsync(symbol);

                if (!finalOrders.Success ||
                    finalOrders.Data == null)
                    throw new Exception(
                        "Final order query failed.");

                var orderList =
                    finalOrders.Data.ToList();

                // A count of exactly 2 that includes both new ids means both originals are gone
                // and nothing else was added. The position must also still equal the baseline.
                bool success =
                    finalPos.qty == position.qty &&
                    orderList.Count == 2 &&
                    orderList.Any(o =>
                        o.Id == newTpId) &&
                    orderList.Any(o =>
                        o.Id == newSlId);

                TLogger.mLog(
                    $"[RESIZE] FINISHED Success={success} " +
                    $"Symbol={symbol} Qty={qty} TP={newTpId} SL={newSlId}");

                return success;
            }
            catch (Exception ex)
            {
                // ex is formatted with ToString, so the message and stack trace are both logged.
                TLogger.mLog(
                    $"[RESIZE] ERROR Symbol={symbol} {ex}");

                // The method reports failure only through this value and the log.
                return false;
            }
        }
    }
}
