/*
 * Runs the near-take-profit partial close, saves the futures tracker only when the save cannot
 * wipe stored history, rebuilds the tracker from the exchange's open positions and their
 * reduce-only TP/SL orders, and cancels the TP/SL orders the tracker holds. The near-TP path
 * stores a close intent on the record before sending the market order, then checks the fill
 * against that intent. Once the intent exists, a null reply, a mismatched fill, a failed save or
 * an exception goes to mSetNearTpRecoveryRequired rather than being retried. Every method shares
 * FuturesTracker and the binance service. The rebuild methods clear the tracker only after the
 * position read has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Binance.Net;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Logging;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Spot;
using Binance.Net.Clients;
using Binance.Net.Interfaces.Clients.SpotApi;
using Binance.Net.Objects.Models.Spot.Socket;
using Binance.Net.Objects.Models.Futures.Socket;
using Binance.Net.Objects;
using Binance.Net.Interfaces.Clients.UsdFuturesApi;
using Binance.Net.Enums;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using MeldaNo.Logger;
using BridaVioNetLibrary;
using UserControl = System.Windows.Controls.UserControl;
using GallaVia;

namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// Returns true for a shadow-mode dry run, or the result of protective reconciliation after
        /// an exact confirmed close. It returns false when nothing was sent, or the result of
        /// mSetNearTpRecoveryRequired once a close intent exists.
        /// </summary>
        public async Task<bool> mExecuteNearTpProtectionAsync(TFuturesPositionRecord record,
    decimal actualPositionQty,
    string futureFile,
    bool shadowMode)
        {
            // Only an open, triggered and not yet protected record qualifies; the symbol and file
            // path are both needed later to query the exchange and to save state.
            if (record == null || !record.IsOpen || !record.NearTpTriggered
                || record.NearTpProtectionExecuted || string.IsNullOrWhiteSpace(record.Symbol)
                || string.IsNullOrWhiteSpace(futureFile))
                return false;

            // A pending or recovery-flagged record may already have a close on the exchange with
            // an unknown outcome, so a second close is never started here.
            if (record.NearTpExecutionPending
                || record.NearTpExecutionPhase == TNearTpExecutionPhase.RecoveryRequired)
            {
                TLogger.mLog($"[NearTP] Pending execution requires recovery. {record.Symbol}");
                return false;
            }

            decimal protectionPct = record.NearTpProtectionPct;
            // Only the four fixed fractions 25, 50, 80 and 100 percent are accepted; any other
            // value, zero included, stops before the exchange is touched.
            if (protectionPct != 0.25m && protectionPct != 0.50m
                && protectionPct != 0.80m && protectionPct != 1.00m)
                return false;

            if (actualPositionQty <= 0m) return false;

            try
            {
                // Exchange validation runs before the shadow check, so a shadow run reports true
                // only for a record that would also pass live validation.
                if (!await binance.mValidateNearTpProtectionAsync(
                    record, actualPositionQty))
                    return false;

                if (shadowMode)
                {
                    TLogger.mLog($"[NearTP] SHADOW {record.Symbol} "
                        + $"Protection={protectionPct:P0} Qty={actualPositionQty}");
                    return true;
                }

                // Takes a fresh position snapshot and the close size for protectionPct before
                // anything is stored on the record.
                var bProtectedQty = await binance.mPrepareNearTpCloseSnapshotAsync(
                    record.Symbol, record.Side == TFuturesSide.Long, protectionPct);

                // The snapshot must match actualPositionQty exactly, so 1.0 tracked but 0.8 on the
                // exchange aborts. CloseQty must lie in (0, PositionQty], and at 100 percent it
                // may equal the whole position.
                if (bProtectedQty == null || !bProtectedQty.Success
                    || bProtectedQty.PositionQty != actualPositionQty
                    || bProtectedQty.CloseQty <= 0m
                    || bProtectedQty.CloseQty > bProtectedQty.PositionQty)
                    return false;

                // Stores the close intent on the record before the order exists. Once this marks
                // the record pending, the catch block sends exceptions to recovery instead of
                // returning a plain false.
                if (!mPrepareNearTpExecution(record, futureFile,
                    bProtectedQty.PositionQty, bProtectedQty.CloseQty))
                    return false;

                // Re-reads the stored intent and compares it with the snapshot, so the order below
                // is built only from values that were actually recorded; a mismatch already counts
                // as recovery.
                if (!record.NearTpPositionQtyBeforeClose.HasValue
                    || !record.NearTpExpectedCloseQty.HasValue
                    || record.NearTpPositionQtyBeforeClose.Value !=
                       bProtectedQty.PositionQty
                    || record.NearTpExpectedCloseQty.Value != bProtectedQty.CloseQty
                    || string.IsNullOrWhiteSpace(record.NearTpCloseClientOrderId))
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Persisted close intent is invalid.");

                // Sends the close with the stored quantities and client order id, so a later
                // lookup can find this exact order.
                var bClose = await binance.mCloseNearTpPartialAsync(
                    record.Symbol,
                    record.Side == TFuturesSide.Long,
                    record.NearTpExpectedCloseQty.Value,
                    record.NearTpPositionQtyBeforeClose.Value,
                    record.NearTpCloseClientOrderId);

                // A null reply gives no way to tell whether the order reached the exchange, so it
                // is treated as needing recovery.
                if (bClose == null)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Market close returned null.");

                // Record the order ID if available so recovery can look it up directly.
                if (bClose.OrderId.HasValue)
                    record.NearTpCloseOrderId = bClose.OrderId;

                // The fill must be verified and exact. With 1.0 before and 0.5 expected, it passes
                // only if 0.5 filled and 0.5 remains; a fill of 0.3 goes to recovery.
                if (!bClose.Success || !bClose.OrderFillVerified
                    || bClose.ActualClosedQty != record.NearTpExpectedCloseQty.Value
                    || bClose.RemainingQty != record.NearTpPositionQtyBeforeClose.Value
                        - bClose.ActualClosedQty)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        $"Market close requires reconciliation. {bClose.Error}");

                // Protected quantity, price and phase are written only after an exact fill and
                // saved at once, so CloseConfirmed is never left unsaved without the recovery
                // flag.
                record.NearTpProtectedQuantity = bClose.ActualClosedQty;
                record.NearTpProtectionPrice = bClose.AverageFillPrice;
                record.NearTpExecutionPhase = TNearTpExecutionPhase.CloseConfirmed;
                record.NearTpExecutionError = null;
                if (!mTrySaveNearTpState(record, futureFile))
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Confirmed close could not be persisted.");

                // A zero remainder means the position is gone, so the leftover TP/SL orders and
                // the tracker entry are handed to recovery instead of reconciliation.
                if (bClose.RemainingQty == 0m)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Full close: residual TP/SL cleanup and tracker closure required.");

                // A position still remains, so its protective orders go to reconciliation, and
                // that result becomes this method's result.
                return await mExecuteNearTpProtectiveReconciliationAsync(record, futureFile);
            }
            catch (Exception ex)
            {
                // NearTpExecutionPending separates a failure after the intent was set, when a
                // close may have been sent, from an earlier failure that only needs logging.
                if (record.NearTpExecutionPending)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        $"Near-TP execution exception: {ex.Message}");

                TLogger.mLog($"[NearTP] Pre-execution failure: {ex.Message}");
                return false;
            }
        }


        /// <summary>
        /// Saves through mSavePositionsToFile but blocks two cases: a null tracker or list, and an
        /// empty list replacing a file larger than 10 bytes. A missing file, or one of 10 bytes or
        /// less, may be overwritten with an empty list.
        /// </summary>
        public void SafeSaveFuturesTracker(string futureFile)
        {
            if (FuturesTracker == null || FuturesTracker.Positions == null)
            {
                TLogger.mLog("[Futures Save] BLOCKED: tracker or position collection is null.");
                return;
            }

            if (FuturesTracker.Positions.Count == 0 &&
                System.IO.File.Exists(futureFile) &&
                new System.IO.FileInfo(futureFile).Length > 10)
            {
                TLogger.mLog("[Futures Save] BLOCKED: refusing to overwrite existing futures history with an empty collection.");
                return;
            }

            FuturesTracker.mSavePositionsToFile(futureFile);
        }


        /// <summary>
        /// Loads the saved tracker first, then replaces its records with the exchange's open
        /// positions, optionally narrowed to symbol (then only that symbol's records are
        /// replaced). Nothing is written back to the file here.
        /// </summary>
        public async Task SyncFuturesPositionsFromExchangeAsyncOldNew(string symbol = null)
        {
            string trackerPath = System.IO.Path.Combine(AppContext.BaseDirectory, "futures_positions.json");
            FuturesTracker.LoadPositionsFromFile(trackerPath);

            var response = await binance.GetPositionInformationAsync();
            // On a failed read it returns with the file contents still in the tracker.
            if (!response.Success || response.Data == null)
            {
                TLogger.mLog($"[Futures Sync] Error: {response.Error}");
                return;
            }

            // Entries with zero amount hold no position and are dropped. The sign of PositionAmt
            // gives the direction and its absolute value the quantity.
            List<Binance.Net.Objects.Models.Futures.BinancePositionV3> openPositions =
                response.Data.Where(p => p.PositionAmt != 0).ToList();

            if (!string.IsNullOrEmpty(symbol))
                openPositions = openPositions.Where(p => p.Symbol == symbol).ToList();

            // With no open positions the tracker (only symbol's records when it is given) is
            // cleared in memory only. SafeSaveFuturesTracker would later refuse to write an empty
            // list over an existing file.
            if (openPositions.Count == 0)
            {
                TLogger.mLog("[Futures Sync] No open positions on Binance.");
                foreach (var r in FuturesTracker.Positions.Where(r => string.IsNullOrEmpty(symbol) || r.Symbol == symbol)) FuturesTracker.mRemovePosition(r);
                return;
            }

            // A failed order read is tolerated. Positions are still rebuilt, only without TP/SL
            // ids or prices.
            var orderResponse = await binance.GetFutureOrdersAsync(symbol);
            List<BinanceUsdFuturesOrder> allOrders = orderResponse.Success
                ? orderResponse.Data.ToList()
                : new List<BinanceUsdFuturesOrder>();

            // Clearing comes after both reads, so a failed position request never leaves the
            // tracker empty. With a symbol only that symbol's records are cleared and rebuilt.
            foreach (var r in FuturesTracker.Positions.Where(r => string.IsNullOrEmpty(symbol) || r.Symbol == symbol)) FuturesTracker.mRemovePosition(r);

            foreach (var pos in openPositions)
            {
                string symbolName = pos.Symbol;
                bool isLong = pos.PositionAmt > 0;
                decimal qty = Math.Abs(pos.PositionAmt);
                decimal entryPrice = pos.EntryPrice;

                List<BinanceUsdFuturesOrder> symbolOrders = allOrders
                    .Where(o => o.Symbol == symbolName)
                    .ToList();

                long? tpOrderId = null;
                decimal? tpPrice = null;
                long? slOrderId = null;
                decimal? slPrice = null;

                // Picks the newest reduce-only take-profit order that is still New or
                // PartiallyFilled, ordered by UpdateTime. The status filter drops finished orders,
                // and when several match, only the latest is tracked.
                var tpOrder = symbolOrders
                    .Where(o => (o.Type == Binance.Net.Enums.FuturesOrderType.TakeProfit ||
                                 o.Type == Binance.Net.Enums.FuturesOrderType.TakeProfitMarket) && o.ReduceOnly)
                    .Where(o => o.Status == OrderStatus.New ||
                                o.Status == OrderStatus.PartiallyFilled)
                    .OrderByDescending(o => o.UpdateTime)
                    .FirstOrDefault();
                if (tpOrder != null)
                {
                    tpOrderId = tpOrder.Id;
                    // The trigger price is preferred, and the limit price is used only when
                    // StopPrice is null.
                    tpPrice = tpOrder.StopPrice ?? tpOrder.Price;
                }

                // Same choice for stop orders: reduce-only, still working, newest by UpdateTime,
                // trigger price before limit price.
                var slOrder = symbolOrders
                    .Where(o => (o.Type == Binance.Net.Enums.FuturesOrderType.Stop ||
                                 o.Type == Binance.Net.Enums.FuturesOrderType.StopMarket) && o.ReduceOnly)
                    .Where(o => o.Status == OrderStatus.New ||
                                o.Status == OrderStatus.PartiallyFilled)
                    .OrderByDescending(o => o.UpdateTime)
                    .FirstOrDefault();
                if (slOrder != null)
                {
                    slOrderId = slOrder.Id;
                    slPrice = slOrder.StopPrice ?? slOrder.Price;
                }

                // Leverage is recorded as 1 and the open order id as null, because neither is read
                // from the exchange data here.
                FuturesTracker.mRecordEntry(
                    symbol: symbolName,
                    isLong: isLong,
                    entryPrice: entryPrice,
                    quantity: qty,
                    leverage: 1,
                    takeProfitPrice: tpPrice,
                    stopLossPrice: slPrice,
                    openOrderId: null,
                    tpOrderId: tpOrderId,
                    slOrderId: slOrderId
                );
            }

            TLogger.mLog($"[Futures Sync] Rebuilt {FuturesTracker.Positions.Count} positions from Binance.");
        }


        /// <summary>
        /// Loops over a copy of Positions, so changes to the list do not disturb the loop. Each id
        /// and price is cleared after its cancel attempt whatever the outcome, so a second call
        /// sends no further cancels for it.
        /// </summary>
        public async Task<bool> mCancelAllOrdersFromTrackerAsync()
        {
            try
            {
                List<TFuturesPositionRecord> snapshot = FuturesTracker.Positions.ToList();
                foreach (var pos in snapshot)
                {
                    var symbol = pos.Symbol;

                    // TP-Order abbrechen, falls vorhanden
                    if (pos.TpOrderId.HasValue)
                    {
                        var (ok, err, _) = await binance.mCancelFutureOrderAsync(symbol, pos.TpOrderId.Value);
                        if (!ok)
                            TLogger.mLog($"[Cancel] TP cancel failed {symbol} #{pos.TpOrderId}: {err}");
                        else
                            TLogger.mLog($"[Cancel] TP canceled {symbol} #{pos.TpOrderId}");
                        pos.TpOrderId = null;
                        pos.TakeProfitPrice = null;
                    }

                    // SL-Order abbrechen, falls vorhanden
                    if (pos.SlOrderId.HasValue)
                    {
                        var (ok, err, _) = await binance.mCancelFutureOrderAsync(symbol, pos.SlOrderId.Value);
                        if (!ok)
                            TLogger.mLog($"[Cancel] SL cancel failed {symbol} #{pos.SlOrderId}: {err}");
                        else
                            TLogger.mLog($"[Cancel] SL canceled {symbol} #{pos.SlOrderId}");
                        pos.SlOrderId = null;
                        pos.StopLossPrice = null;
                    }
                }

                // Saves directly with mSavePositionsToFile, without SafeSaveFuturesTracker's
                // empty-list check, to the same file name the sync method loads.
                var futureFile = System.IO.Path.Combine(AppContext.BaseDirectory, "futures_positions.json");
                FuturesTracker.mSavePositionsToFile(futureFile);

                return true;
            }
            catch (Exception ex)
            {
                // An exception stops the remaining records. Changes already made in memory stay
                // there but are not saved.
                TLogger.mLog("[Cancel] Error in CancelAllOrdersFromTrackerAsync: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds from open positions and open orders without loading the file first. When the
        /// exchange shows no positions it returns without clearing the tracker.
        /// </summary>
        public async Task SyncFuturesPositionsFromExchangeAsyncOld2(string symbol)
        {
            // Nur noch Positions, ohne symbol-Filter
            var response = await binance.GetPositionInformationAsync(null);
            if (!response.Success || response.Data == null)
            {
                TLogger.mLog($"[Futures Sync] Error: {response.Error}");
                return;
            }

            List<BinancePositionV3> openPositions = response.Data.Where(p => p.PositionAmt != 0).ToList();
            if (openPositions.Count == 0)
            {
                TLogger.mLog("[Futures Sync] No open positions on Binance.");
                return;
            }

            var orderResponse = await binance.GetFutureOpenOrdersAsync(null);
            List<BinanceUsdFuturesOrder> allOrders = orderResponse.Success
                ? orderResponse.Data.ToList()
                : new List<BinanceUsdFuturesOrder>();

            FuturesTracker.mClearPosition();

            foreach (var pos in openPositions)
            {
                string symbolName = pos.Symbol;
                bool isLong = pos.PositionAmt > 0;
                decimal qty = Math.Abs(pos.PositionAmt);
                decimal entryPrice = pos.EntryPrice;

                List<BinanceUsdFuturesOrder> symbolOrders = allOrders.Where(o => o.Symbol == symbolName).ToList();

                long? tpOrderId = null;
                decimal? tpPrice = null;
                long? slOrderId = null;
                decimal? slPrice = null;

                // Takes the first reduce-only take-profit order in the order the list is returned,
                // with no status filter and no UpdateTime ordering.
                var tpOrder = symbolOrders.FirstOrDefault(o =>
                    (o.Type == Binance.Net.Enums.FuturesOrderType.TakeProfit ||
                     o.Type == Binance.Net.Enums.FuturesOrderType.TakeProfitMarket) &&
                    o.ReduceOnly);
                if (tpOrder != null)
                {
                    tpOrderId = tpOrder.Id;
                    tpPrice = tpOrder.StopPrice ?? tpOrder.Price;
                }

                // Same first-match rule for reduce-only stop orders.
                var slOrder = symbolOrders.FirstOrDefault(o =>
                    (o.Type == Binance.Net.Enums.FuturesOrderType.Stop ||
                     o.Type == Binance.Net.Enums.FuturesOrderType.StopMarket) &&
                    o.ReduceOnly);
                if (slOrder != null)
                {
                    slOrderId = slOrder.Id;
                    slPrice = slOrder.StopPrice ?? slOrder.Price;
                }

                FuturesTracker.mRecordEntry(
                    symbol: symbolName,
                    isLong: isLong,
                    entryPrice: entryPrice,
                    quantity: qty,
                    leverage: 1,
                    takeProfitPrice: tpPrice,
                    stopLossPrice: slPrice,
                    openOrderId: null,
                    tpOrderId: tpOrderId,
                    slOrderId: slOrderId
                );
            }

            TLogger.mLog($"[Futures Sync] Rebuilt {FuturesTracker.Positions.Count} positions from Binance.");
        }
    }
}
