/*
 * Resizes the reduce-only take-profit and stop-loss of an open BTCUSDT futures position so that
 * both match the current position size. TestResizeLongTpAsync reads the net position through
 * GetNetPositionAsync and the open conditional orders through the shared client. It goes on only
 * when it finds exactly one matching take-profit and one matching stop-loss, and it then writes a
 * lock file. For the stop-loss and then the take-profit, it places the new order, confirms that
 * the order shows among the open conditional orders, and only then cancels the old one. A final
 * read checks the position and that exactly the two new orders remain; any exception is logged and
 * turned into false.
 */
using MeldaNo.Logger;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Binance.Net.Enums;

namespace GallaVia
{
    public partial class TBinanceService
    {
        /// <summary>
        /// Returns true when the sizes already match, when enableResize is false, or when the final
        /// check passes. Returns false on any exception or on a failed final check.
        /// </summary>
        public async Task<bool> TestResizeLongTpAsync(
            string symbol,
            bool enableRealOrder,
            bool enableResize)
        {
            try
            {
                // Every exception thrown inside the try reaches the catch below and becomes a
                // false result, so these guards never reach the caller as exceptions.
                if (symbol != "BTCUSDT")
                    throw new Exception("Only BTCUSDT is allowed.");

                // With enableRealOrder true the method throws here, so every later step, order
                // placement included, runs only when it is false.
                if (enableRealOrder)
                    throw new Exception("Partial-close test is disabled.");



                var (netQty, _) =
                    await GetNetPositionAsync(symbol);

                // The sign of netQty gives the direction and its absolute value gives the size.
                // For example, netQty -0.003 gives qty 0.003 and closing side Buy.
                decimal qty = Math.Abs(netQty);

                // Since qty is an absolute value, this is hit only when netQty is exactly zero.
                if (qty <= 0)
                    throw new Exception("No open position.");

                OrderSide side =
                    netQty > 0 ? OrderSide.Sell : OrderSide.Buy;



                var conditional =
                    await client.UsdFuturesApi.Trading
                        .GetOpenConditionalOrdersAsync(symbol);

                if (!conditional.Success || conditional.Data == null)
                    throw new Exception("Cannot read conditional orders.");

                var list = conditional.Data.ToList();

                // Single throws when there is not exactly one order of the type, which also ends
                // in the catch. The Count check below then rules out any further conditional
                // order.
                var oldTp = list.Single(o => o.Type == FuturesOrderType.TakeProfit);
                var oldSl = list.Single(o => o.Type == FuturesOrderType.StopMarket);
                // Both old orders must be on the closing side, share one quantity that is at least
                // the position size, be reduce-only and not use closePosition. With position
                // 0.003, an old quantity of 0.005 passes and gets resized, while 0.002 fails.
                if (list.Count != 2 ||
                    oldTp.Side != side ||
                    oldSl.Side != side ||
                        oldTp.Quantity != oldSl.Quantity ||
                    oldTp.Quantity < qty ||
                    !oldTp.ReduceOnly ||
                    !oldSl.ReduceOnly ||
                    oldTp.ClosePosition ||
                    oldSl.ClosePosition)
                {
                    throw new Exception(
                        "Unexpected TP/SL configuration.");
                }

                // A missing trigger price becomes 0, and that value is reused as the new order's
                // trigger.
                decimal tpTrigger =
                    oldTp.TriggerPrice ?? 0;

                decimal slTrigger =
                    oldSl.TriggerPrice ?? 0;

                // The take-profit limit price is carried over unchanged to the replacement order.
                decimal tpLimit = oldTp.Price;

                TLogger.mLog(

                    "[RESIZE] Position=" + qty +
                    " OldQty=" + oldTp.Quantity +
                    " TP=" + tpTrigger +
                    " SL=" + slTrigger);



                // Equal quantities mean nothing to replace, so the method returns before any lock
                // or order call.
                if (oldTp.Quantity == qty)
                {
                    TLogger.mLog(
                        "[RESIZE] Already correct.");

                    return true;
                }

                // With resize disabled, the method only reads and logs, and reports true.
                if (!enableResize)
                {
                    TLogger.mLog(
                        "[RESIZE] Read-only mode.");

                    return true;
                }

                // lock
                using (var guard =
                    new FileStream(
                        Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory,
                            "RENLEVEX_LIVE_RESIZE_BTCUSDT.lock"),
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                using (var writer =
                    new StreamWriter(guard))
                {
                    // The file is opened with CreateNew, so if it already exists the open throws
                    // IOException, the catch returns false, and no order is touched. The method
                    // does not delete the file, so it stays with the time, the position size and
                    // the original order ids.
                    writer.WriteLine(
                        DateTime.UtcNow.ToString("O"));

                    writer.WriteLine(
                        "Position=" + qty);

                    writer.WriteLine(
                        "OriginalTP=" + oldTp.Id);

                    writer.WriteLine(
                        "OriginalSL=" + oldSl.Id);
                }



                // NEW SL FIRST
                var placeSl =
                    await client.UsdFuturesApi.Trading
                        .PlaceConditionalOrderAsync(
                            symbol,
                            side,
                            ConditionalOrderType.StopMarket,
                            quantity: qty,
                            stopPrice: slTrigger,
                            reduceOnly: true,
                            workingType: WorkingType.Contract,
                            closePosition: false);

                // A rejected stop-loss aborts before anything is cancelled.
                if (!placeSl.Success ||
                    placeSl.Data == null)
                {
                    throw new Exception(
                        "New SL rejected; original SL untouched. " +
                        placeSl.Error?.Message);
                }

                // This id is used to verify the new order now and again in the final check.
                long newSlId = placeSl.Data.Id;

                // verify NEW SL
                conditional =
                    await client.UsdFuturesApi.Trading
                        .GetOpenConditionalOrdersAsync(symbol);

                // The new stop-loss must appear among the open orders before the old one is
                // cancelled, so a stop stays in place between the two steps.
                if (!conditional.Success ||
                    conditional.Data == null ||
                    !conditional.Data.Any(o => o.Id == newSlId))
                {
                    throw new Exception(
                        "New SL not verified; original SL untouched.");
                }



                // REMOVE OLD SL AFTER
                var cancelSl =
                    await client.UsdFuturesApi.Trading
                        .CancelAlgoOrderAsync(oldSl.Id);

                // If the algo cancel returns no data or reports failure, the conditional-order
                // cancel is tried with both the id and the client order id. The check below reads
                // Success from whichever call ran last.
                if (cancelSl.Data == null || !cancelSl.Data.Success)
                {
                    cancelSl =
                        await client.UsdFuturesApi.Trading
                            .CancelConditionalOrderAsync(
                                oldSl.Id,
                                oldSl.ClientOrderId);
                }

                // Failing here stops before the take-profit is touched, leaving both the old and
                // the new stop-loss open.
                if (!cancelSl.Success)
                    throw new Exception(
                        "Original SL cancellation failed.");



                // NEW TP
                var placeTp =
                    await client.UsdFuturesApi.Trading
                        .PlaceConditionalOrderAsync(
                            symbol,
                            side,
                            ConditionalOrderType.TakeProfit,
                            quantity: qty,
                            price: tpLimit,
                            reduceOnly: true,
                            stopPrice: tpTrigger,
                            workingType: WorkingType.Contract,
                            closePosition: false);

                // The take-profit follows the same place, verify, cancel order as the stop-loss. A
                // rejection here leaves the new stop-loss and the old take-profit open.
                if (!placeTp.Success ||
                    placeTp.Data == null)
                {
                    throw new Exception(
                        "New TP rejected; original TP untouched. " +
                        placeTp.Error?.Message);
                }

                long newTpId = placeTp.Data.Id;
                conditional =
                await client.UsdFuturesApi.Trading
                    .GetOpenConditionalOrdersAsync(symbol);

                if (!conditional.Success ||
                    conditional.Data == null ||
                    !conditional.Data.Any(o => o.Id == newTpId))
                {
                    throw new Exception(
                        "New TP not verified; original TP untouched.");
                }
                // REMOVE OLD TP AFTER
                var cancelTp =
                await client.UsdFuturesApi.Trading
                        .CancelAlgoOrderAsync(oldTp.Id);

                // This uses the same fallback as the stop-loss cancel.
                if (cancelTp.Data == null || !cancelTp.Data.Success)
                {
                    cancelTp =
                     await client.UsdFuturesApi.Trading
                            .CancelConditionalOrderAsync(
                                oldTp.Id,
                                oldTp.ClientOrderId);
                }

                if (!cancelTp.Success)
                    throw new Exception(
                        "Original TP cancellation failed.");



                // The position is read again, so the final check can require that it did not
                // change during the run.
                var (finalQty, _) =
                    await GetNetPositionAsync(symbol);

                conditional =
                    await client.UsdFuturesApi.Trading
                        .GetOpenConditionalOrdersAsync(symbol);

                if (!conditional.Success ||
                    conditional.Data == null)
                {
                    throw new Exception(
                        "Cannot retrieve final orders.");
                }



                // Every remaining conditional order is logged, so the end state can be read from
                // the log even when success is false.
                foreach (var order in conditional.Data)
                {
                    TLogger.mLog(
                        "[RESIZE] ORDER Id=" + order.Id +
                        " Type=" + order.Type +
                        " Qty=" + order.Quantity +
                        " Status=" + order.Status);
                }



                bool oldTpExists =
                    conditional.Data.Any(o => o.Id == oldTp.Id);

                bool oldSlExists =
                    conditional.Data.Any(o => o.Id == oldSl.Id);

                bool newTpExists =
                    conditional.Data.Any(o => o.Id == newTpId);
                bool newSlExists =
                conditional.Data.Any(o => o.Id == newSlId);
                // Success needs an unchanged net position, both old ids gone, both new ids present
                // and exactly two conditional orders. Any extra order therefore gives false even
                // when the swap itself completed.
                bool success =
                    finalQty == netQty &&
                    !oldTpExists &&
                    !oldSlExists &&
                    newTpExists &&
                    newSlExists &&
                    conditional.Data.Count() == 2;
                    
                TLogger.mLog(
                    "[RESIZE] FINAL Success=" + success +
                    " OldTPExists=" + oldTpExists +
                    " OldSLExists=" + oldSlExists +
                    " NewTPExists=" + newTpExists +
                    " NewSLExists=" + newSlExists);

                return success;
            }
            catch (Exception ex)
            {
                // Concatenating the exception calls its ToString, so the log gets the type, the
                // message and the stack trace.
                TLogger.mLog("[RESIZE] ERROR: " + ex);
                return false;
            }
        }
    }
}
