/*
 * Reconciles the in-memory futures tracker with Binance and guards the near-take-profit steps with
 * state that is saved and then read back. SyncFuturesPositionsFromExchangeAsync reads every
 * nonzero position and lets the tracker act on the ones the exchange no longer holds. It then
 * adopts untracked positions, or refreshes tracked ones with the newest reduce-only TP and SL
 * orders. mPrepareNearTpExecution and mPrepareNearTpReplacementIntent move a record through
 * TNearTpExecutionPhase and record the quantities or client order IDs about to be sent. They
 * return true only when mTrySaveNearTpState has written the tracker and read the same fields back,
 * and a false result means no order should be sent.
 */
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Interfaces.Clients.SpotApi;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Authentication;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeldaNo.Logger;
using Newtonsoft.Json;


namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// A null or blank symbol reconciles every open position; otherwise only that symbol's
        /// positions are handled, compared ignoring case.
        /// </summary>
        public async Task SyncFuturesPositionsFromExchangeAsync(string symbol = null)
        {
            string futureFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");

            // Always queries all positions; the symbol filter is applied locally below.
            var posResult = await binance.GetPositionInformationAsync(null);

            // A failed or empty response changes nothing in the tracker, so a query error is never
            // read as having no open positions.
            if (posResult == null || !posResult.Success || posResult.Data == null)
            {
                TLogger.mLog("[Futures Sync] Position query failed. " +
                    (posResult?.Error?.ToString() ?? "Null Binance response"));

                return;
            }

            // Zero amounts are dropped, and the sign of PositionAmt gives the side: for example,
            // -0.5 becomes a short with quantity 0.5.
            var allOpenPositions = posResult.Data
                .Where(p => p.PositionAmt != 0)
                .ToList();

            var openPositions = allOpenPositions;

            if (!string.IsNullOrWhiteSpace(symbol))
            {
                openPositions = allOpenPositions
                    .Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // Symbol and isLong pairs are handed to the tracker together with the filter symbol.
            var exchangeSymbols = openPositions
                .Select(p => (p.Symbol, p.PositionAmt > 0))
                .ToList();

            // Runs before the empty check, so the tracker still sees the list when the exchange
            // reports no open positions at all.
            FuturesTracker.mCloseMissingPositionsFromExchange(exchangeSymbols, symbol);

            if (openPositions.Count == 0)
            {
                TLogger.mLog($"[Futures Sync] Binance confirmed no open position" +
                    (!string.IsNullOrWhiteSpace(symbol) ? $" for {symbol}" : "") + ". " +
                    $"TrackerHistory={(FuturesTracker.Positions?.Count ?? 0)}");

                // Persists whatever the tracker changed before the early return.
                SafeSaveFuturesTracker(futureFile);
                return;
            }

            // Open orders are requested with the same filter symbol, which is null when syncing
            // everything.
            var ordersResult = await binance.GetFutureOrdersAsync(symbol);

            // A failed query yields an empty list, so no TP or SL is found below; the Success
            // check further down decides whether those empty results may overwrite tracked values.
            var allOpenOrders = (ordersResult != null && ordersResult.Success && ordersResult.Data != null)
                ? ordersResult.Data.ToList()
                : new List<BinanceUsdFuturesOrder>();

            if (ordersResult == null || !ordersResult.Success)
            {
                TLogger.mLog("[Futures Sync] Warning: failed to retrieve open orders. " +
                    "Position reconciliation will continue, but TP/SL IDs will not be replaced from an invalid response.");
            }

            foreach (var pos in openPositions)
            {
                var currentSymbol = pos.Symbol;
                var isLong = pos.PositionAmt > 0;
                var qty = Math.Abs(pos.PositionAmt);
                var entryPrice = pos.EntryPrice;

                var symbolOrders = allOpenOrders
                    .Where(o => string.Equals(o.Symbol, currentSymbol, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                long? tpOrderId = null;
                decimal? tp = null;

                // Only working reduce-only take-profit orders count; if several exist, the most
                // recently updated one is adopted.
                var tpOrder = symbolOrders
                    .Where(o => (o.Type == FuturesOrderType.TakeProfit ||
                                 o.Type == FuturesOrderType.TakeProfitMarket) &&
                                o.ReduceOnly == true &&
                                (o.Status == OrderStatus.New ||
                                 o.Status == OrderStatus.PartiallyFilled))
                    .OrderByDescending(o => o.UpdateTime)
                    .FirstOrDefault();

                if (tpOrder != null)
                {
                    tpOrderId = tpOrder.Id;
                    // Prefers the trigger price and falls back to the limit Price when StopPrice
                    // is null.
                    tp = tpOrder.StopPrice ?? tpOrder.Price;
                }

                long? slOrderId = null;
                decimal? sl = null;

                // Same selection as for take-profit, applied to reduce-only stop and stop-market
                // orders.
                var slOrder = symbolOrders
                    .Where(o => (o.Type == FuturesOrderType.Stop ||
                                 o.Type == FuturesOrderType.StopMarket) &&
                                o.ReduceOnly == true &&
                                (o.Status == OrderStatus.New ||
                                 o.Status == OrderStatus.PartiallyFilled))
                    .OrderByDescending(o => o.UpdateTime)
                    .FirstOrDefault();

                if (slOrder != null)
                {
                    slOrderId = slOrder.Id;
                    sl = slOrder.StopPrice ?? slOrder.Price;
                }

                // Matches on open state, symbol ignoring case, and side, so a long and a short on
                // the same symbol are kept as separate records.
                var tracked = FuturesTracker.Positions
                    .FirstOrDefault(p => p != null &&
                                           p.IsOpen &&
                                           string.Equals(p.Symbol, currentSymbol, StringComparison.OrdinalIgnoreCase) &&
                                           p.Side == (isLong ? TFuturesSide.Long : TFuturesSide.Short));

                if (tracked == null)
                {
                    // A recovered record takes the exchange entry price, the absolute quantity and
                    // any TP/SL found; when no order matched, those prices and IDs stay null.
                    FuturesTracker.mRecordEntry(
                        currentSymbol,
                        isLong,
                        entryPrice,
                        qty,
                        1,
                        tp,
                        sl,
                        null,
                        tpOrderId,
                        slOrderId);

                    TLogger.mLog($"[Futures Sync] Recovered untracked Binance position: {currentSymbol} " +
                        $"{(isLong ? "LONG" : "SHORT")} Qty={qty}, Entry={entryPrice}.");
                }
                else
                {
                    // Entry and quantity always follow the exchange, even when the order query
                    // failed.
                    tracked.EntryPrice = entryPrice;
                    tracked.Quantity = qty;

                    // Only replace tracked TP/SL IDs when the exchange open-order
                    // query succeeded. Failed API/endpoint responses are not the
                    // same as Binance confirming there are no protective orders.
                    if (ordersResult != null && ordersResult.Success)
                    {
                        // After a successful query that found no TP order, the tracked TP price
                        // and ID are cleared to null, and likewise for SL.
                        tracked.TakeProfitPrice = tp;
                        tracked.StopLossPrice = sl;
                        tracked.TpOrderId = tpOrderId;
                        tracked.SlOrderId = slOrderId;
                    }
                }
            }        

            SafeSaveFuturesTracker(futureFile);
        }

        /// <summary>
        /// Assigns client order IDs for TP and/or SL replacement orders and saves them before
        /// anything is submitted; true means the intent is on disk and has been verified.
        /// </summary>
        private bool mPrepareNearTpReplacementIntent(
    TFuturesPositionRecord record,
    string futureFile,
    bool replaceTp,
    bool replaceSl)
        {
            // Replacement only applies while a near-TP execution is pending and has not completed.
            if (record == null ||
                string.IsNullOrWhiteSpace(record.Symbol) ||
                string.IsNullOrWhiteSpace(futureFile) ||
                !record.NearTpExecutionPending ||
                record.NearTpExecutionPhase == TNearTpExecutionPhase.Completed)
            {
                return false;
            }

            if (!replaceTp && !replaceSl)
            {
                return false;
            }

            // The phase checks run in order, and only CloseConfirmed gets past them; every other
            // phase, including the in-flight ones, returns false.
            if (record.NearTpExecutionPhase == TNearTpExecutionPhase.ClosePending ||
                record.NearTpExecutionPhase == TNearTpExecutionPhase.None)
            {
                TLogger.mLog("[NearTP] Replacement intent blocked: close confirmation is incomplete.");
                return false;
            }

            if (record.NearTpExecutionPhase == TNearTpExecutionPhase.SlReconciliation ||
                record.NearTpExecutionPhase == TNearTpExecutionPhase.TpReconciliation)
            {
                TLogger.mLog("[NearTP] Existing replacement reconciliation must be recovered before proceeding.");
                return false;
            }

            if (record.NearTpExecutionPhase == TNearTpExecutionPhase.RecoveryRequired)
            {
                return false;
            }

            if (record.NearTpExecutionPhase != TNearTpExecutionPhase.CloseConfirmed)
            {
                return false;
            }

            // An existing client ID means an earlier submission may already have reached the
            // exchange, so no second ID is generated for the same order.
            if ((replaceTp && !string.IsNullOrWhiteSpace(record.NearTpReplacementTpClientOrderId)) ||
                (replaceSl && !string.IsNullOrWhiteSpace(record.NearTpReplacementSlClientOrderId)))
            {
                TLogger.mLog("[NearTP] Existing replacement client ID found. Recovery required before further submission.");
                return false;
            }

            try
            {
                if (replaceTp)
                {
                    record.NearTpReplacementTpClientOrderId = mGenerateNearTpClientOrderId();
                }

                if (replaceSl)
                {
                    record.NearTpReplacementSlClientOrderId = mGenerateNearTpClientOrderId();
                }

                // When both orders are requested, the phase records SL as in flight: replaceTp and
                // replaceSl both true gives SlSubmissionInFlight.
                record.NearTpExecutionPhase = replaceSl
                    ? TNearTpExecutionPhase.SlSubmissionInFlight
                    : TNearTpExecutionPhase.TpSubmissionInFlight;

                record.NearTpExecutionError = null;

                // On failed verification the new IDs stay on the record and the phase becomes
                // RecoveryRequired, so later calls are refused both by the phase check and by the
                // client ID check.
                if (!mTrySaveNearTpState(record, futureFile))
                {
                    record.NearTpExecutionPhase = TNearTpExecutionPhase.RecoveryRequired;
                    record.NearTpExecutionError = "Replacement intent persistence could not be verified.";

                    TLogger.mLog(
                        "[NearTP] Replacement intent not verified. No Binance submission permitted. Symbol=" + record.Symbol);

                    return false;
                }

                TLogger.mLog(
                    "[NearTP] Replacement intent persisted. Symbol=" + record.Symbol +
                    " TPClientId=" + record.NearTpReplacementTpClientOrderId +
                    " SLClientId=" + record.NearTpReplacementSlClientOrderId);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception also leaves the record in RecoveryRequired, with the message kept
                // in NearTpExecutionError.
                record.NearTpExecutionPhase = TNearTpExecutionPhase.RecoveryRequired;
                record.NearTpExecutionError = "Replacement intent exception: " + ex.Message;

                TLogger.mLog("[NearTP] Replacement intent exception. " + record.NearTpExecutionError);
                return false;
            }
        }

        /// <summary>
        /// Marks the start of a near-TP partial close: it snapshots the current position size and
        /// the quantity to close, then saves and verifies them before any order is placed.
        /// </summary>
        private bool mPrepareNearTpExecution(
    TFuturesPositionRecord record,
    string futureFile,
    decimal actualPositionQty,
    decimal normalizedCloseQty)
        {
            // Refuses a second start while one is pending, after protection has run, or once
            // recovery is required.
            if (record == null ||
                !record.IsOpen ||
                !record.NearTpTriggered ||
                record.NearTpExecutionPending ||
                record.NearTpProtectionExecuted ||
                record.NearTpExecutionPhase == TNearTpExecutionPhase.RecoveryRequired)
            {
                return false;
            }

            // For example, a position of 1.0 with a close of 0.4 passes, while a close of 1.2 or
            // of 0 is rejected.
            if (actualPositionQty <= 0 ||
                normalizedCloseQty <= 0 ||
                normalizedCloseQty > actualPositionQty)
            {
                TLogger.mLog("[NearTP] Invalid execution quantities.");
                return false;
            }

            // An existing client ID is reused, so a retried start keeps the same identifier.
            if (string.IsNullOrWhiteSpace(record.NearTpCloseClientOrderId))
            {
                record.NearTpCloseClientOrderId = mGenerateNearTpClientOrderId();
            }

            record.NearTpPositionQtyBeforeClose = actualPositionQty;
            record.NearTpExpectedCloseQty = normalizedCloseQty;
            record.NearTpExecutionPending = true;
            record.NearTpExecutionStartedAtUtc = DateTime.UtcNow;
            record.NearTpExecutionError = null;
            // ClosePending is the phase that the replacement step refuses until the close is
            // confirmed.
            record.NearTpExecutionPhase = TNearTpExecutionPhase.ClosePending;

            // On failure Pending stays true, so the guard above rejects every later start for this
            // record.
            if (!mTrySaveNearTpState(record, futureFile))
            {
                record.NearTpExecutionPhase = TNearTpExecutionPhase.RecoveryRequired;
                record.NearTpExecutionError = "Execution intent persistence failed.";
                record.NearTpExecutionPending = true;

                TLogger.mLog(
                    "[NearTP] Execution blocked: quantity snapshot could not be verified.");

                return false;
            }

            TLogger.mLog(
                "[NearTP] Execution intent persisted. Symbol=" + record.Symbol +
                " BeforeQty=" + actualPositionQty +
                " CloseQty=" + normalizedCloseQty +
                " ClientOrderId=" + record.NearTpCloseClientOrderId);

            return true;
        }

        private string mGenerateNearTpClientOrderId()
        {
            // The prefix plus the first 24 hex digits of a new GUID gives 30 characters.
            return "KPVNTP" + Guid.NewGuid().ToString("N").Substring(0, 24);
        }

        /// <summary>
        /// Saves the whole tracker, then rereads the file and compares this record's near-TP
        /// fields; any difference, or any exception, returns false.
        /// </summary>
        private bool mTrySaveNearTpState(
    TFuturesPositionRecord record,
    string futureFile)
        {
            if (record == null || FuturesTracker == null || FuturesTracker.Positions == null)
            {
                return false;
            }

            try
            {
                if (!FuturesTracker.mSavePositionsToFileVerified(futureFile))
                {
                    TLogger.mLog(
                        "[NearTP] State save failed: Symbol=" + record.Symbol +
                        $" Phase={record.NearTpExecutionPhase}");

                    return false;
                }

                // Reads the file back from disk instead of relying on the save result alone.
                var json = File.ReadAllText(futureFile);

                // The record is matched by Id, and a record missing from the file counts as a
                // mismatch.
                var reloaded = JsonConvert.DeserializeObject<List<TFuturesPositionRecord>>(json)
                    .FirstOrDefault(p => p.Id == record.Id);

                // Every near-TP identifier, quantity, phase and confirmation flag must match, so a
                // partially written or stale file is rejected.
                if (reloaded == null ||
                    reloaded.NearTpExecutionPhase != record.NearTpExecutionPhase ||
                    reloaded.NearTpExecutionPending != record.NearTpExecutionPending ||
                    reloaded.NearTpCloseOrderId != record.NearTpCloseOrderId ||
                    reloaded.NearTpCloseClientOrderId != record.NearTpCloseClientOrderId ||
                    reloaded.NearTpPositionQtyBeforeClose != record.NearTpPositionQtyBeforeClose ||
                    reloaded.NearTpExpectedCloseQty != record.NearTpExpectedCloseQty ||
                    reloaded.NearTpReplacementTpOrderId != record.NearTpReplacementTpOrderId ||
                    reloaded.NearTpReplacementSlOrderId != record.NearTpReplacementSlOrderId ||
                    reloaded.NearTpReplacementTpClientOrderId != record.NearTpReplacementTpClientOrderId ||
                    reloaded.NearTpReplacementSlClientOrderId != record.NearTpReplacementSlClientOrderId ||
                    reloaded.NearTpReplacementTpConfirmed != record.NearTpReplacementTpConfirmed ||
                    reloaded.NearTpReplacementSlConfirmed != record.NearTpReplacementSlConfirmed)
                {
                    TLogger.mLog(
                        "[NearTP] Saved execution state mismatch.");

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Read or parse errors end here, and the caller treats them like a failed save.
                TLogger.mLog(
                    "[NearTP] State verification exception: " + ex.Message);

                return false;
            }
        }



    }
}
