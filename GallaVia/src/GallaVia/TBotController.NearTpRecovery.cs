/*
 * Recovers a futures position whose partial close near the take-profit was interrupted, working
 * from a saved record and the exchange's live state. mRecoverNearTpExecutionAsync confirms the
 * original close fill and the remaining size, then hands off to
 * mExecuteNearTpProtectiveReconciliationAsync, which resizes the stop and target and writes the
 * new order IDs back. mRecoverNearTpReplacementOrdersAsync instead confirms replacement orders
 * that were already placed, looking them up by their client IDs. Every failure goes through
 * mSetNearTpRecoveryRequired, which keeps the record pending in the RecoveryRequired phase and
 * saves it, so a later run resumes rather than resubmits. mFinalizeRecoveryExitAsync records the
 * final exit only once the exchange shows no open position and close fills are available.
 */
using Binance.Net.Enums;
using Binance;
using Binance.Net;
using Binance.Net.Interfaces;
using Binance.Net.Interfaces.Clients;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Spot;
using Binance.Net.Objects.Options;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;
using MeldaNo.Logger;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// Confirms that the replacement stop and target for the remaining size exist on the
        /// exchange exactly as expected, and adopts their algo IDs into the record; it never places
        /// or cancels anything. Returns true when the orders are verified, including when the
        /// original stop is still active alongside the replacement. Every mismatch or failed query
        /// returns false through mSetNearTpRecoveryRequired.
        /// </summary>
        public async Task<bool> mRecoverNearTpReplacementOrdersAsync(TFuturesPositionRecord record, string futureFile)
        {
            // Only records still marked pending are handled; a record that is already completed,
            // or was never started, returns false without changing state or saving.
            if (record == null || string.IsNullOrWhiteSpace(record.Symbol) || string.IsNullOrWhiteSpace(futureFile) || !record.NearTpExecutionPending)
                return false;

            bool slExpected = !string.IsNullOrWhiteSpace(record.NearTpReplacementSlClientOrderId);
            bool tpExpected = !string.IsNullOrWhiteSpace(record.NearTpReplacementTpClientOrderId);
            // At least one replacement client order ID must have been saved; with neither there is
            // nothing to look up, and the method returns false without flagging recovery.
            if (!slExpected && !tpExpected) return false;

            try
            {
                // This first audit supplies the live position size. The same audit runs again at
                // the end to confirm nothing moved during the lookups.
                var initialAudit = await binance.mAuditNearTpProtectiveOrdersAsync(record);
                if (initialAudit == null ||
                    !initialAudit.PositionQuerySucceeded ||
                    !initialAudit.OrdersQuerySucceeded ||
                    initialAudit.PositionFlat ||
                    initialAudit.ActualPositionQty <= 0m)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Cannot verify position during replacement recovery.");

                // Both snapshot quantities must be present and positive, because the expected
                // remainder below is derived from them.
                if (!record.NearTpPositionQtyBeforeClose.HasValue
                    || !record.NearTpExpectedCloseQty.HasValue
                    || record.NearTpPositionQtyBeforeClose.Value <= 0m
                    || record.NearTpExpectedCloseQty.Value <= 0m)
                    return mSetNearTpRecoveryRequired(record, futureFile, "Missing persisted partial-close quantities.");

                // Example: 10 before the close and 4 expected to close gives an expected remainder
                // of 6. The exchange must report exactly 6; any other size, including a further
                // partial fill, stops recovery rather than checking orders against a moving
                // position.
                decimal expectedRemaining =
                    record.NearTpPositionQtyBeforeClose.Value -
                    record.NearTpExpectedCloseQty.Value;
                decimal actualQty = initialAudit.ActualPositionQty;
                if (expectedRemaining <= 0m || actualQty != expectedRemaining)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Position quantity changed during recovery.");

                // Only the tick size is used. It rounds the recorded trigger prices onto the price
                // grid so they can be compared for exact decimal equality with the exchange's
                // triggers.
                var (_, _, tick) =
                    await binance.GetFuturesSymbolConstraintsAsync(record.Symbol);
                // A zero tick would divide by zero in the rounding below, and a negative one would
                // invert it.
                if (tick <= 0m)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Invalid Binance symbol tick size.");

                bool isLong = record.Side == TFuturesSide.Long;
                // Protective orders close the position, so they sit on the opposite side: Sell for
                // a long, Buy for a short.
                OrderSide expectedCloseSide = isLong ? OrderSide.Sell : OrderSide.Buy;

                if (slExpected)
                {
                    // The replacement stop is looked up by the client order ID that was saved in
                    // the record.
                    var slLookup = await binance.mGetNearTpConditionalOrderStatusAsync(
                        record.Symbol,
                        record.NearTpReplacementSlClientOrderId,
                        null);
                    // An unresolved lookup does not prove the order was never placed. The message
                    // therefore warns against resubmitting, which could leave two replacement
                    // stops on the exchange.
                    if (slLookup == null || !slLookup.QuerySucceeded || !slLookup.OrderFound || slLookup.Order == null)
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Replacement SL lookup unresolved. Do not resubmit.");

                    var slOrder = slLookup.Order;
                    if (!record.StopLossPrice.HasValue || record.StopLossPrice.Value <= 0m)
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Recorded SL trigger is invalid.");

                    // The stop is rounded so that it is never nearer the entry than the recorded
                    // price: down for a long, up for a short. Example with tick 0.1: a long stop
                    // at 101.37 gives floor(1013.7) * 0.1 = 101.3, and a short stop at 101.37
                    // gives 101.4.
                    decimal expectedSlTrigger = isLong
                        ? Math.Floor(record.StopLossPrice.Value / tick) * tick
                        : Math.Ceiling(record.StopLossPrice.Value / tick) * tick;

                    // Every field must match. The order needs the same client ID and must still be
                    // New. It must be a reduce-only StopMarket on the closing side in one-way
                    // (Both) mode, and it must not close the whole position. Its size must equal
                    // exactly the live remainder, and it must be mark-price triggered at the
                    // rounded level. Any single difference sends the record to manual recovery.
                    bool slIdentityOk =
                        string.Equals(
                            slOrder.ClientOrderId,
                            record.NearTpReplacementSlClientOrderId,
                            StringComparison.Ordinal) &&
                        slOrder.Status == AlgoOrderStatus.New &&
                        slOrder.Type == FuturesOrderType.StopMarket &&
                        slOrder.Side == expectedCloseSide &&
                        slOrder.PositionSide == PositionSide.Both &&
                        slOrder.ReduceOnly &&
                        !slOrder.ClosePosition &&
                        slOrder.Quantity == actualQty &&
                        slOrder.TriggerPrice.HasValue &&
                        slOrder.TriggerPrice.Value == expectedSlTrigger &&
                        slOrder.WorkingType == WorkingType.Mark;

                    if (!slIdentityOk)
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Replacement SL is missing, inactive, or has an invalid configuration.");

                    // If an algo ID was already recorded for this replacement, the exchange must
                    // report the same one. A different ID means the client ID now resolves to
                    // another order than the one saved.
                    if (record.NearTpReplacementSlOrderId.HasValue &&
                        record.NearTpReplacementSlOrderId.Value != slOrder.Id)
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Replacement SL Algo ID mismatch.");

                    // The ID and the confirmed flag are set only in memory here. They are written
                    // by the save further down, or by mSetNearTpRecoveryRequired if a later check
                    // fails.
                    record.NearTpReplacementSlOrderId = slOrder.Id;
                    record.NearTpReplacementSlConfirmed = true;
                }

                if (tpExpected)
                {
                    var tpLookup = await binance.mGetNearTpConditionalOrderStatusAsync(
                        record.Symbol,
                        record.NearTpReplacementTpClientOrderId,
                        null);
                    if (tpLookup == null || !tpLookup.QuerySucceeded || !tpLookup.OrderFound || tpLookup.Order == null)
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Replacement TP lookup unresolved. Do not resubmit.");

                    var tpOrder = tpLookup.Order;
                    if (!record.TakeProfitPrice.HasValue || record.TakeProfitPrice.Value <= 0m)
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Recorded TP trigger is invalid.");

                    // The target is rounded the opposite way to the stop, up for a long and down
                    // for a short, so the rounded target is never nearer the entry than the
                    // recorded price.
                    decimal expectedTpTrigger = isLong
                        ? Math.Ceiling(record.TakeProfitPrice.Value / tick) * tick
                        : Math.Floor(record.TakeProfitPrice.Value / tick) * tick;

                    // The same identity rules as the stop apply, except that the type must be
                    // TakeProfit and a positive limit price is also required alongside the
                    // trigger.
                    bool tpIdentityOk =
                        string.Equals(
                            tpOrder.ClientOrderId,
                            record.NearTpReplacementTpClientOrderId,
                            StringComparison.Ordinal) &&
                        tpOrder.Status == AlgoOrderStatus.New &&
                        tpOrder.Type == FuturesOrderType.TakeProfit &&
                        tpOrder.Side == expectedCloseSide &&
                        tpOrder.PositionSide == PositionSide.Both &&
                        tpOrder.ReduceOnly &&
                        !tpOrder.ClosePosition &&
                        tpOrder.Quantity == actualQty &&
                        tpOrder.TriggerPrice.HasValue &&
                        tpOrder.TriggerPrice.Value == expectedTpTrigger &&
                        tpOrder.Price > 0m &&
                        tpOrder.WorkingType == WorkingType.Mark;

                    if (!tpIdentityOk)
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Replacement TP is missing, inactive, or has an invalid configuration.");

                    // As with the stop, an already recorded algo ID must agree with the
                    // exchange's.
                    if (record.NearTpReplacementTpOrderId.HasValue &&
                        record.NearTpReplacementTpOrderId.Value != tpOrder.Id)
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Replacement TP Algo ID mismatch.");

                    record.NearTpReplacementTpOrderId = tpOrder.Id;
                    record.NearTpReplacementTpConfirmed = true;
                }

                // The full list of conditional orders is fetched after both confirmations. This
                // checks the confirmed stop against the live list and catches any order the record
                // does not track.
                var active = await binance.GetFutureConditionalOrdersAsync(record.Symbol);
                if (active == null || !active.Success || active.Data == null)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Cannot retrieve active conditional orders.");

                // Only orders still in New status count as active; triggered, cancelled or expired
                // ones are ignored.
                var activeOrders = active.Data
                    .Where(o => o.Status == AlgoOrderStatus.New)
                    .ToList();

                bool originalSlStillActiveObserved = false;
                if (slExpected)
                {
                    // When slExpected is true, the stop branch above has already set
                    // NearTpReplacementSlOrderId, so it holds a value here.
                    if (!activeOrders.Any(o => o.Id == record.NearTpReplacementSlOrderId.Value))
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Verified replacement SL is not active.");

                    // The original stop is compared only if a positive ID was recorded for it.
                    if (record.SlOrderId.HasValue && record.SlOrderId.Value > 0)
                    {
                        if (record.SlOrderId.Value == record.NearTpReplacementSlOrderId.Value)
                            return mSetNearTpRecoveryRequired(record, futureFile,
                                "Original and replacement SL IDs are identical.");

                        // Records whether the original stop is still live next to the replacement.
                        // This is not an error; it selects the overlap path below.
                        originalSlStillActiveObserved =
                            activeOrders.Any(o => o.Id == record.SlOrderId.Value);
                    }
                }

                // Every active order must be one of the four IDs the record knows: the original
                // stop or target, or the replacement stop or target. Any other order aborts
                // recovery, and its ID is put in the message.
                foreach (var activeOrder in activeOrders)
                {
                    bool tracked =
                        (record.SlOrderId.HasValue && activeOrder.Id == record.SlOrderId.Value) ||
                        (record.TpOrderId.HasValue && activeOrder.Id == record.TpOrderId.Value) ||
                        (record.NearTpReplacementSlOrderId.HasValue &&
                            activeOrder.Id == record.NearTpReplacementSlOrderId.Value) ||
                        (record.NearTpReplacementTpOrderId.HasValue &&
                            activeOrder.Id == record.NearTpReplacementTpOrderId.Value);
                    if (!tracked)
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Untracked active conditional order detected: " + activeOrder.Id);
                }

                // The reconciled flag is cleared and the recovered IDs are saved before the
                // overlap check and the final audit. A crash after this point then resumes with
                // the IDs known but reconciliation still unconfirmed.
                record.NearTpProtectiveOrdersReconciled = false;
                if (!mTrySaveNearTpState(record, futureFile))
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Cannot persist recovered order identities.");

                // When both stops are live, the overlap is written to NearTpExecutionError and the
                // method returns true. The phase is unchanged, the record stays pending, the
                // original stop is not cancelled here, and the final audit is skipped.
                if (slExpected && originalSlStillActiveObserved)
                {
                    record.NearTpExecutionError =
                        "Original and replacement SL both active. Controlled original-SL cancellation pending.";
                    if (!mTrySaveNearTpState(record, futureFile))
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Cannot persist SL overlap state.");

                    TLogger.mLog(
                        "[NearTP] Verified SL overlap. Symbol=" + record.Symbol
                        + " OriginalSL=" + record.SlOrderId.Value
                        + " ReplacementSL=" + record.NearTpReplacementSlOrderId.Value);
                    return true;
                }

                // An absent original stop is only logged. The replacement is already verified
                // active, so recovery continues to the final audit.
                if (slExpected && record.SlOrderId.HasValue && !originalSlStillActiveObserved)
                {
                    TLogger.mLog(
                        "[NearTP] Original SL absent from active orders. Replacement SL active. Symbol="
                        + record.Symbol
                        + " OriginalSL=" + record.SlOrderId.Value
                        + " ReplacementSL=" + record.NearTpReplacementSlOrderId.Value);
                }

                // A second audit confirms the position still equals the expected remainder after
                // all the lookups, which catches any fill that happened meanwhile.
                var finalAudit = await binance.mAuditNearTpProtectiveOrdersAsync(record);
                if (finalAudit == null ||
                    !finalAudit.PositionQuerySucceeded ||
                    !finalAudit.OrdersQuerySucceeded ||
                    finalAudit.PositionFlat ||
                    finalAudit.ActualPositionQty != expectedRemaining)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Final recovery audit failed.");

                // Full success needs the audit's own Success flag and no unexpected orders. Only
                // then is the record marked reconciled and the error cleared.
                if (finalAudit.Success && !finalAudit.UnexpectedOrdersDetected)
                {
                    record.NearTpProtectiveOrdersReconciled = true;
                    record.NearTpExecutionError = null;
                    if (!mTrySaveNearTpState(record, futureFile))
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Cannot persist final protective-order audit.");
                    TLogger.mLog("[NearTP] TP/SL recovered and verified. Symbol=" + record.Symbol);
                    return true;
                }

                // Otherwise the recovered identities are kept, but reconciliation is left pending
                // with the audit's error text. The method returns true if this state saves, and
                // false through mSetNearTpRecoveryRequired if it does not.
                record.NearTpProtectiveOrdersReconciled = false;
                record.NearTpExecutionError =
                    "Replacement order identities recovered. Final TP/SL reconciliation pending: "
                    + finalAudit.Error;
                return mTrySaveNearTpState(record, futureFile)
                    || mSetNearTpRecoveryRequired(record, futureFile,
                        "Cannot persist pending reconciliation state.");
            }
            catch (Exception ex)
            {
                // Any exception becomes a RecoveryRequired state carrying its message, so the
                // caller gets false rather than an exception.
                return mSetNearTpRecoveryRequired(record, futureFile,
                    "Replacement recovery exception: " + ex.Message);
            }
        }

        /// <summary>
        /// This is the shared failure path. It marks the record pending in the RecoveryRequired
        /// phase with the reason, tries to save it, and logs whether the save worked. It always
        /// returns false, so callers can return its result directly. A failed save is only logged,
        /// which can leave the in-memory record ahead of the file.
        /// </summary>
        private bool mSetNearTpRecoveryRequired(
            TFuturesPositionRecord record,
            string futureFile,
            string error)
        {
            // With no record there is nothing to flag or save.
            if (record == null)
                return false;
            record.NearTpExecutionPending = true;
            record.NearTpExecutionPhase = TNearTpExecutionPhase.RecoveryRequired;
            record.NearTpExecutionError = error;
            bool saved = mTrySaveNearTpState(record, futureFile);
            TLogger.mLog(
                "[NearTP] Recovery required. Symbol=" + record.Symbol +
                " Error=" + error + " Saved=" + saved);
            return false;
        }

        /// <summary>
        /// Resumes an interrupted partial close. It resolves the original close order on the
        /// exchange, checks that exactly the expected quantity filled, and saves the confirmed
        /// fill. It then passes to mExecuteNearTpProtectiveReconciliationAsync to resize the stop
        /// and target. Returns true only when that reconciliation completes, or when the record was
        /// already completed.
        /// </summary>
        public async Task<bool> mRecoverNearTpExecutionAsync(
            TFuturesPositionRecord record,
            string futureFile)
        {
            if (record == null ||
                string.IsNullOrWhiteSpace(record.Symbol) ||
                string.IsNullOrWhiteSpace(futureFile))
                return false;

            // A completed, non-pending record needs no work, so repeated calls return true without
            // touching the exchange.
            if (record.NearTpProtectionExecuted &&
                record.NearTpExecutionPhase == TNearTpExecutionPhase.Completed &&
                !record.NearTpExecutionPending)
                return true;

            // Recovery runs when the record is pending, or in any phase between the close and
            // completion. A record that is neither returns false without being flagged.
            if (!record.NearTpExecutionPending &&
                record.NearTpExecutionPhase != TNearTpExecutionPhase.ClosePending &&
                record.NearTpExecutionPhase != TNearTpExecutionPhase.CloseConfirmed &&
                record.NearTpExecutionPhase != TNearTpExecutionPhase.SlReconciliation &&
                record.NearTpExecutionPhase != TNearTpExecutionPhase.TpReconciliation &&
                record.NearTpExecutionPhase != TNearTpExecutionPhase.RecoveryRequired)
                return false;

            try
            {
                TLogger.mLog("[NearTP] Recovery started. Symbol=" + record.Symbol +
                            " Phase=" + record.NearTpExecutionPhase);

                // Without this client ID the original close cannot be found on the exchange, so
                // nothing can be verified.
                if (string.IsNullOrWhiteSpace(record.NearTpCloseClientOrderId))
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Missing original close client order ID.");

                if (!record.NearTpPositionQtyBeforeClose.HasValue ||
                    !record.NearTpExpectedCloseQty.HasValue)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Missing original position snapshot.");

                decimal beforeQty = record.NearTpPositionQtyBeforeClose.Value;
                decimal expectedCloseQty = record.NearTpExpectedCloseQty.Value;
                // The close cannot be larger than the position it reduced. Equal values mean a
                // full close, which is handled separately below.
                if (beforeQty <= 0m || expectedCloseQty <= 0m ||
                    expectedCloseQty > beforeQty)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Invalid persisted close quantities.");

                // Looks up the original close order. Any positive order ID it returns is stored in
                // the record, even if the later checks fail.
                var close = await binance.mRecoverNearTpCloseOrderAsync(record);
                if (close == null)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Original close order could not be resolved.");

                if (close.OrderId > 0)
                    record.NearTpCloseOrderId = close.OrderId;

                // The fill must be complete and exactly the saved quantity. Example: expecting 4
                // but seeing Filled 3, or status PartiallyFilled, stops here with both numbers in
                // the message, because the remaining size would not match what the stop and target
                // should cover.
                if (close.Status != OrderStatus.Filled ||
                    close.QuantityFilled != expectedCloseQty)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Close order not fully verified. Status=" + close.Status +
                        " Expected=" + expectedCloseQty +
                        " Filled=" + close.QuantityFilled);

                // The confirmed fill becomes the protected quantity, which the reconciliation step
                // later checks against the expected close quantity. The fill price is kept only
                // when it is positive.
                record.NearTpProtectedQuantity = close.QuantityFilled;
                if (close.AverageFillPrice > 0m)
                    record.NearTpProtectionPrice = close.AverageFillPrice;

                // Example: 10 before and 4 filled leaves 6 for the resized orders, while 10 and 10
                // leaves 0 and takes the full-close branch.
                decimal expectedRemainingQty = beforeQty - close.QuantityFilled;
                if (expectedRemainingQty < 0m)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Recovered close exceeds original position.");

                // The record stays pending and unreconciled. Only a ClosePending or None phase
                // moves forward to CloseConfirmed; a record already in a later reconciliation
                // phase keeps its phase.
                record.NearTpExecutionPending = true;
                record.NearTpProtectiveOrdersReconciled = false;
                if (record.NearTpExecutionPhase == TNearTpExecutionPhase.ClosePending ||
                    record.NearTpExecutionPhase == TNearTpExecutionPhase.None)
                    record.NearTpExecutionPhase = TNearTpExecutionPhase.CloseConfirmed;

                record.NearTpExecutionError = null;
                // The verified fill and order ID are saved before any further exchange call, so
                // they survive a crash in the steps that follow.
                if (!mTrySaveNearTpState(record, futureFile))
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Unable to persist recovered close.");

                // On a full close the exchange must show the position flat with zero size before
                // handing on. The reconciliation method treats a zero remainder as needing manual
                // cleanup, so this path ends in RecoveryRequired even when the audit passes.
                if (expectedRemainingQty == 0m)
                {
                    var flatAudit = await binance.mAuditNearTpProtectiveOrdersAsync(record);
                    if (flatAudit == null ||
                        !flatAudit.PositionQuerySucceeded ||
                        !flatAudit.OrdersQuerySucceeded ||
                        !flatAudit.PositionFlat ||
                        flatAudit.ActualPositionQty != 0m)
                        return mSetNearTpRecoveryRequired(record, futureFile,
                            "Full-close recovery: Binance position is not verified flat.");

                    return await mExecuteNearTpProtectiveReconciliationAsync(record, futureFile);
                }

                // On a partial close, the exchange-side plan must be valid and not flat, and it
                // must report exactly the remainder computed here before any resize is attempted.
                // A null plan is named as such in the message.
                var exchangePlan = await binance
                    .mPlanNearTpProtectiveReconciliationAsync(record);
                if (exchangePlan == null ||
                    !exchangePlan.Valid ||
                    exchangePlan.PositionFlat ||
                    exchangePlan.RemainingQty != expectedRemainingQty)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Partial-close exchange audit failed: " +
                        (exchangePlan == null ? "Null plan." : exchangePlan.Error));

                return await mExecuteNearTpProtectiveReconciliationAsync(record, futureFile);
            }
            catch (Exception ex)
            {
                return mSetNearTpRecoveryRequired(record, futureFile,
                    "Near-TP recovery exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Records a tracked position's exit only once the exchange shows no open size for its
        /// symbol and close fills with a positive exit price can be read. Every other case logs the
        /// reason and returns false so the caller can try again later. A record that is already
        /// closed returns true at once.
        /// </summary>
        public async Task<bool> mFinalizeRecoveryExitAsync(TFuturesPositionRecord tracked)
        {
            if (tracked == null || string.IsNullOrWhiteSpace(tracked.Symbol))
                return false;
            if (!tracked.IsOpen)
                return true;

            try
            {
                var posResult = await binance.GetPositionInformationAsync(null).ConfigureAwait(false);
                if (posResult == null || !posResult.Success || posResult.Data == null)
                {
                    TLogger.mLog("[RECOVERY] Reconciliation position query failed: " + tracked.Symbol);
                    return false;
                }

                // Positions are matched by symbol, ignoring case, and any non-zero amount, long or
                // short, counts as still open.
                bool stillOpenOnExchange = posResult.Data.Any(p =>
                    p != null &&
                    string.Equals(p.Symbol, tracked.Symbol, StringComparison.OrdinalIgnoreCase) &&
                    p.PositionAmt != 0m);

                if (stillOpenOnExchange)
                {
                    TLogger.mLog("[RECOVERY] Position still open; finalization deferred: " + tracked.Symbol);
                    return false;
                }

                // The exit price, PnL, commissions and funding all come from
                // mGetActualClosedPositionResultAsync. A missing result or a non-positive exit
                // price defers the exit rather than recording zeros.
                var closed = await mGetActualClosedPositionResultAsync(tracked).ConfigureAwait(false);
                if (closed == null || !closed.Success || closed.ExitPrice <= 0m)
                {
                    TLogger.mLog("[RECOVERY] Binance close fills unavailable; finalization deferred: " + tracked.Symbol);
                    return false;
                }

                // The exit is recorded with CloseBySync as its reason. The tracker is then saved
                // to futures_positions.json in the application folder, a fixed path rather than
                // one supplied by the caller.
                FuturesTracker.mRecordExit(
                    tracked.Id,
                    closed.ExitPrice,
                    TFuturesExitReason.CloseBySync,
                    closed.RealizedPnl,
                    closed.EntryCommission,
                    closed.ExitCommission,
                    closed.FundingPnl);

                FuturesTracker.mSavePositionsToFile(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json"));

                TLogger.mLog("[RECOVERY] Exit finalized from Binance fills: " +
                            tracked.Symbol + " id=" + tracked.Id +
                            " exit=" + closed.ExitPrice + " pnl=" + closed.RealizedPnl);
                return true;
            }
            catch (Exception ex)
            {
                // The full exception, not just its message, goes to the log, and the exit stays
                // unrecorded.
                TLogger.mLog("[RECOVERY] Finalization deferred: " + ex);
                return false;
            }
        }

        /// <summary>
        /// This is the final step after a confirmed partial close. It checks that exactly the
        /// original stop and target are live and match the tracker, then resizes them to the
        /// remainder. It verifies the resized orders and the live position, writes the new size and
        /// order IDs, and marks the near-TP step completed. Any mismatch before or after the resize
        /// stops in RecoveryRequired instead of trying again.
        /// </summary>
        public async Task<bool> mExecuteNearTpProtectiveReconciliationAsync(
            TFuturesPositionRecord record,
            string futureFile)
        {
            if (record == null || !record.NearTpExecutionPending ||
                string.IsNullOrWhiteSpace(record.Symbol) || string.IsNullOrWhiteSpace(futureFile))
                return false;

            try
            {
                // The protected quantity must be the confirmed fill saved by
                // mRecoverNearTpExecutionAsync and must equal the planned close, so the remainder
                // below rests on a verified number.
                if (record.NearTpPositionQtyBeforeClose == null ||
                    record.NearTpExpectedCloseQty == null ||
                    record.NearTpProtectedQuantity == null ||
                    record.NearTpProtectedQuantity.Value <= 0m ||
                    record.NearTpProtectedQuantity.Value != record.NearTpExpectedCloseQty.Value)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Confirmed partial-close quantity is invalid.");

                // Example: 10 before and 4 protected gives 6. Zero or less means the whole
                // position was closed, which this method leaves for manual cleanup.
                decimal remaining =
                    record.NearTpPositionQtyBeforeClose.Value -
                    (record.NearTpProtectedQuantity ?? 0m);
                if (remaining <= 0m)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Full close: conditional-order cleanup and tracker closure required.");

                // Exactly two protective orders must exist before the resize. If both had the same
                // type, SingleOrDefault would throw, and the catch block would set
                // RecoveryRequired.
                var original = await binance.mGetNearTpProtectiveOrdersAsync(
                    record.Symbol, record.Side == TFuturesSide.Long);
                if (original == null || original.Count != 2)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Expected exactly two protective orders before resize.");

                var originalTp = original.SingleOrDefault(o => o.Type == FuturesOrderType.TakeProfit);
                var originalSl = original.SingleOrDefault(o => o.Type == FuturesOrderType.StopMarket);
                // The live IDs must equal the ones the tracker holds, so the resize acts only on
                // the orders this record knows.
                if (originalTp == null || originalSl == null ||
                    record.TpOrderId == null || record.SlOrderId == null ||
                    originalTp.Id != record.TpOrderId.Value ||
                    originalSl.Id != record.SlOrderId.Value)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Original TP/SL identities do not match the tracker.");

                // The resize call receives only the symbol, not the remainder, which is why the
                // refreshed orders are checked against it afterwards. A failure is not retried,
                // since the orders may already be partly changed.
                if (!await binance.TryResizeProtectiveOrdersAsync(record.Symbol))
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "TP/SL resize failed; inspect exchange before retrying.");

                var refreshed = await binance.mGetNearTpProtectiveOrdersAsync(
                    record.Symbol, record.Side == TFuturesSide.Long);
                if (refreshed == null || refreshed.Count != 2)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Expected exactly two protective orders after resize.");

                var tp = refreshed.SingleOrDefault(o => o.Type == FuturesOrderType.TakeProfit);
                var sl = refreshed.SingleOrDefault(o => o.Type == FuturesOrderType.StopMarket);
                // Both orders must be sized to exactly the remainder and be distinct orders. Their
                // IDs are taken from this refreshed list, because the tracker is updated with them
                // below.
                if (tp == null || sl == null || tp.Quantity != remaining ||
                    sl.Quantity != remaining || tp.Id == sl.Id)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Final TP/SL quantities or identities are incorrect.");

                var position = await IsPositionOpenOnExchangeAsync(record.Symbol);
                bool isLong = record.Side == TFuturesSide.Long;
                // Item1 must show the position open, and Item2 is its signed size, positive for a
                // long. Example: a long with 6 remaining needs Item2 = 6, so -6 or 5 fails.
                if (!position.Item1 ||
                    Math.Abs(position.Item2) != remaining ||
                    (position.Item2 > 0m) != isLong)
                    return mSetNearTpRecoveryRequired(record, futureFile,
                        "Final Binance position differs from confirmed remainder.");

                // Only after every check does the record take the new size and IDs and leave the
                // pending state. The return value says whether this completed state was saved.
                record.Quantity = remaining;
                record.TpOrderId = tp.Id;
                record.SlOrderId = sl.Id;
                record.NearTpProtectiveOrdersReconciled = true;
                record.NearTpProtectionExecuted = true;
                record.NearTpExecutionPending = false;
                record.NearTpExecutionPhase = TNearTpExecutionPhase.Completed;
                record.NearTpExecutionError = null;
                record.NearTpProtectionExecutedAtUtc = DateTime.UtcNow;
                return mTrySaveNearTpState(record, futureFile);
            }
            catch (Exception ex)
            {
                return mSetNearTpRecoveryRequired(record, futureFile,
                    "Near-TP reconciliation exception: " + ex.Message);
            }

        }

    }
}
