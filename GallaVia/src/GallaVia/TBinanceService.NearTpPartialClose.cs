/*
 * Reconciles a futures position after a partial close near the take-profit and closes positions at
 * market. The planning method reads an audit of the live position and its conditional orders and
 * turns it into flags for which stop-loss and take-profit orders to cancel or replace. It also
 * recognises the window where an old and a confirmed replacement stop-loss are both live. The
 * cancel method sends one conditional-order cancellation and reads the order back before reporting
 * success. The partial-close method sends a reduce-only market order for a persisted quantity,
 * then polls until the fill and the remaining position match. The full-close method does the same
 * for the whole position in one-way mode; all methods share the class client, the
 * symbol-constraint lookup and the logger, and report failure through result objects or false.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Futures.Socket;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using MeldaNo.Logger;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
namespace GallaVia
{
    public partial class TBinanceService
    {
        /// <summary>
        /// Builds the repair plan from one audit call plus, in the stop-loss overlap case, a direct
        /// read of the conditional orders. It never places or cancels anything itself. Valid is set
        /// true only on the flat, overlap, already-protected and repair branches; every other
        /// return, including a caught exception, leaves an invalid plan.
        /// </summary>
        public async Task<TNearTpReconciliationPlan> mPlanNearTpProtectiveReconciliationAsync(TFuturesPositionRecord record)
        {
            // RequiresManualRecovery starts true, so each early error return below asks for manual
            // recovery without setting it again.
            TNearTpReconciliationPlan plan = new TNearTpReconciliationPlan
            {
                Symbol = record?.Symbol,
                RequiresManualRecovery = true
            };

            if (record == null || string.IsNullOrWhiteSpace(record.Symbol))
            {
                plan.Error = "Invalid Near-TP position record.";
                return plan;
            }

            try
            {
                // All later decisions read from this audit, apart from the overlap branch, which
                // also fetches order details itself.
                TNearTpProtectionAuditResult audit = await mAuditNearTpProtectiveOrdersAsync(record);

                if (audit == null)
                {
                    plan.Error = "Near-TP audit returned null.";
                    return plan;
                }

                // If either query failed, a missing order in the audit cannot be told apart from a
                // failed read, so no repair is planned from partial data.
                if (!audit.PositionQuerySucceeded || !audit.OrdersQuerySucceeded)
                {
                    plan.Error = "Exchange audit incomplete: " + audit.Error;
                    return plan;
                }

                // These are copied before any branching, so every later return, including the
                // error returns, carries the observed quantity and order IDs.
                plan.RemainingQty = audit.ActualPositionQty;
                plan.PositionFlat = audit.PositionFlat;
                plan.ExistingTpOrderId = audit.TpOrderId;
                plan.ExistingSlOrderId = audit.SlOrderId;

                // With no position there is nothing left to protect, so nothing is replaced. Any
                // take-profit or stop-loss still active is marked for cancellation, and manual
                // recovery stays requested. Error carries a status message even though the plan is
                // valid.
                if (audit.PositionFlat)
                {
                    plan.Valid = true;
                    plan.AlreadyProtected = false;
                    plan.TpReplacementRequired = false;
                    plan.SlReplacementRequired = false;
                    plan.TpCancellationRequired = audit.TpActive;
                    plan.SlCancellationRequired = audit.SlActive;
                    plan.RequiresManualRecovery = true;
                    plan.Error = "Position flat. Full-close cleanup and terminal Algo-order verification required.";
                    return plan;
                }

                // The audit reports a non-flat position with no positive size; those two facts
                // contradict each other, so planning stops.
                if (audit.ActualPositionQty <= 0m)
                {
                    plan.Error = "Invalid non-flat Binance position quantity.";
                    return plan;
                }

                // The record shows a confirmed replacement stop-loss whose ID differs from the
                // tracked one, so the old and new stop-loss can both be live at once. This case is
                // checked before the unexpected-orders rule below, because the old stop-loss would
                // otherwise count as a foreign order and block the plan.
                if (record.SlOrderId.HasValue &&
                    record.NearTpReplacementSlOrderId.HasValue &&
                    record.SlOrderId.Value > 0 &&
                    record.NearTpReplacementSlOrderId.Value > 0 &&
                    record.SlOrderId.Value != record.NearTpReplacementSlOrderId.Value &&
                    record.NearTpReplacementSlConfirmed &&
                    !string.IsNullOrWhiteSpace(
                        record.NearTpReplacementSlClientOrderId))
                {
                    // Reads the symbol's conditional orders directly, so the type, side, quantity
                    // and trigger of both stop-loss orders can be compared field by field.
                    var algo =
                        await GetFutureConditionalOrdersAsync(
                            record.Symbol);
                    
                    if (algo == null ||
                        !algo.Success ||
                        algo.Data == null)
                    {
                        plan.Error =
                            "Cannot inspect tracked SL transition.";
                    
                        return plan;
                    }
                    
                    // Both orders are looked up only in New status. If either one has already
                    // triggered or ended, this block is skipped and the general audit rules below
                    // apply.
                    var originalSl =
                        algo.Data.FirstOrDefault(o =>
                            o.Id ==
                                record.SlOrderId.Value &&
                            o.Status ==
                                AlgoOrderStatus.New);
                    
                    var replacementSl =
                        algo.Data.FirstOrDefault(o =>
                            o.Id ==
                                record
                                    .NearTpReplacementSlOrderId
                                    .Value &&
                            o.Status ==
                                AlgoOrderStatus.New);
                    
                    if (originalSl != null &&
                        replacementSl != null)
                    {
                        // Protective orders for a long sell and those for a short buy, so the
                        // expected side is the opposite of the position.
                        var closeSide =
                            record.Side ==
                            TFuturesSide.Long
                                ? OrderSide.Sell
                                : OrderSide.Buy;
                    
                        // The third element of the constraint tuple is the price tick. A tick of
                        // zero or less would make the division below meaningless, so it is
                        // rejected.
                        decimal tickSize =
                            (await GetFuturesSymbolConstraintsAsync(
                                record.Symbol)).Item3;
                    
                        if (tickSize <= 0m ||
                            !record.StopLossPrice.HasValue ||
                            record.StopLossPrice.Value <= 0m)
                        {
                            plan.Error =
                                "Invalid SL trigger or tick size.";
                    
                            return plan;
                        }
                    
                        decimal expectedSlTrigger;
                    
                        // The stored stop price is rounded to the tick away from the position's
                        // favour. For example, with a stop of 100.37 and a tick of 0.05, 100.37 /
                        // 0.05 = 2007.4: a long floors to 2007 × 0.05 = 100.35, and a short ceils
                        // to 2008 × 0.05 = 100.40.
                        if (record.Side ==
                            TFuturesSide.Long)
                        {
                            expectedSlTrigger =
                                Math.Floor(
                                    record.StopLossPrice.Value /
                                    tickSize) * tickSize;
                        }
                        else
                        {
                            expectedSlTrigger =
                                Math.Ceiling(
                                    record.StopLossPrice.Value /
                                    tickSize) * tickSize;
                        }
                    
                        // The original stop-loss must still have the shape this code gives its
                        // stops: stop-market, closing side, one-way position side (Both),
                        // reduce-only rather than close-position, and a positive quantity.
                        bool originalReady =
                            originalSl.Type ==
                                FuturesOrderType.StopMarket &&
                            originalSl.Side ==
                                closeSide &&
                            originalSl.PositionSide ==
                                PositionSide.Both &&
                            originalSl.ReduceOnly &&
                            !originalSl.ClosePosition &&
                            originalSl.Quantity > 0m;
                    
                        // The replacement must match on every field. That means the exact client
                        // order ID, the same order shape, a quantity equal to the current
                        // position, a trigger equal to the rounded stop price by exact decimal
                        // comparison, and mark-price triggering.
                        bool replacementValid =
                            string.Equals(
                                replacementSl.ClientOrderId,
                                record
                                    .NearTpReplacementSlClientOrderId,
                                StringComparison.Ordinal) &&
                            replacementSl.Type ==
                                FuturesOrderType.StopMarket &&
                            replacementSl.Side ==
                                closeSide &&
                            replacementSl.PositionSide ==
                                PositionSide.Both &&
                            replacementSl.ReduceOnly &&
                            !replacementSl.ClosePosition &&
                            replacementSl.Quantity ==
                                audit.ActualPositionQty &&
                            replacementSl.TriggerPrice.HasValue &&
                            replacementSl.TriggerPrice.Value ==
                                expectedSlTrigger &&
                            replacementSl.WorkingType ==
                                WorkingType.Mark;
                    
                        // The audit must flag exactly one foreign order, and its ID text must
                        // equal the original stop-loss ID alone. For example, with tracked ID 123
                        // the audit must report the string "123"; any extra or different ID fails.
                        bool exactlyOneForeignOrder =
                            audit.UnexpectedOrdersDetected &&
                            audit.UnexpectedOrdersCount == 1 &&
                            string.Equals(
                                audit.UnexpectedOrderIds,
                                record.SlOrderId.Value.ToString(),
                                StringComparison.Ordinal);
                    
                        // A failure of any one check leaves the plan invalid, since removing
                        // either stop-loss without knowing which one is correct could leave the
                        // position unprotected.
                        if (!originalReady ||
                            !replacementValid ||
                            !exactlyOneForeignOrder)
                        {
                            plan.Error =
                                "Tracked SL overlap failed validation. Manual recovery required.";
                    
                            return plan;
                        }
                    
                        // Only the original stop-loss is scheduled for cancellation. The
                        // replacement stays as the live stop, so no stop-loss replacement is
                        // planned and ExistingSlOrderId is pointed at the original for the cancel
                        // step.
                        plan.Valid = true;
                        plan.AlreadyProtected = false;
                        plan.RequiresManualRecovery = true;
                    
                        plan.ExistingSlOrderId =
                            record.SlOrderId.Value;
                    
                        plan.SlReplacementRequired = false;
                        plan.SlCancellationRequired = true;
                    
                        // The take-profit is judged by the same rule as in the general repair
                        // branch below.
                        plan.TpReplacementRequired =
                            !audit.TpActive ||
                            !audit.TpQuantityMatches ||
                            !audit.TpConfigurationValid;
                    
                        plan.TpCancellationRequired =
                            audit.TpActive &&
                            plan.TpReplacementRequired;
                    
                        // Error carries an informational status here; the plan itself is valid.
                        plan.Error =
                            "Tracked SL overlap verified. " +
                            "Original SL cancellation pending. " +
                            $"OriginalId={record.SlOrderId.Value} " +
                            $"ReplacementId=" +
                            $"{record.NearTpReplacementSlOrderId.Value}";
                    
                        TLogger.mLog(
                            "[NearTP] " + plan.Error);
                    
                        return plan;
                    }
                }

                // Any conditional order the audit cannot attribute to this position blocks
                // automatic repair, since cancelling or adding orders beside it could conflict.
                if (audit.UnexpectedOrdersDetected)
                {
                    plan.Valid = false;
                    plan.AlreadyProtected = false;
                    plan.RequiresManualRecovery = true;
                    plan.Error = "Unexpected conditional orders: " + audit.UnexpectedOrderIds;
                    return plan;
                }

                // A fully successful audit means both orders exist with the right quantity and
                // configuration, so no action is planned.
                if (audit.Success)
                {
                    plan.Valid = true;
                    plan.AlreadyProtected = true;
                    plan.RequiresManualRecovery = false;
                    return plan;
                }

                // An order is replaced when it is missing, has the wrong quantity or has the wrong
                // configuration. It is cancelled only if it is still active. For example, an
                // active take-profit with a stale quantity gets both flags, while a missing
                // stop-loss gets replacement only.
                plan.TpReplacementRequired =
                    !audit.TpActive ||
                    !audit.TpQuantityMatches ||
                    !audit.TpConfigurationValid;

                plan.SlReplacementRequired =
                    !audit.SlActive ||
                    !audit.SlQuantityMatches ||
                    !audit.SlConfigurationValid;

                plan.TpCancellationRequired =
                    audit.TpActive && plan.TpReplacementRequired;

                plan.SlCancellationRequired =
                    audit.SlActive && plan.SlReplacementRequired;

                plan.Valid = true;
                plan.AlreadyProtected = false;
                plan.RequiresManualRecovery = true;

                plan.Error =
                    $"Protective reconciliation required. " +
                    $"ReplaceTP={plan.TpReplacementRequired} " +
                    $"ReplaceSL={plan.SlReplacementRequired} " +
                    $"CancelTP={plan.TpCancellationRequired} " +
                    $"CancelSL={plan.SlCancellationRequired}";

                TLogger.mLog("[NearTP] " + plan.Error);

                return plan;
            }
            catch (Exception ex)
            {
                plan.Valid = false;
                plan.AlreadyProtected = false;
                plan.RequiresManualRecovery = true;
                plan.Error = "Near-TP reconciliation planning exception: " + ex.Message;
                TLogger.mLog("[NearTP] " + plan.Error);
                return plan;
            }
        }

        /// <summary>
        /// Reports success only when the cancel request is accepted and a read-back of the same ID
        /// shows it no longer in New status. RequiresRecovery starts true, and every failure path,
        /// including exceptions, leaves it set.
        /// </summary>
        public async Task<TNearTpConditionalActionResult> mCancelNearTpConditionalOrderAsync(long algoOrderId)
        {
            TNearTpConditionalActionResult result = new TNearTpConditionalActionResult
            {
                OrderId = algoOrderId,
                RequiresRecovery = true
            };

            // IDs of zero or less are rejected before any exchange call.
            if (algoOrderId <= 0)
            {
                result.Error = "Invalid Algo order ID.";
                return result;
            }

            try
            {
                var cancelResult =
                    await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(
                        algoOrderId);

                // A rejected or missing response may still hide a completed cancellation, so the
                // result asks for recovery rather than treating the order as live.
                if (cancelResult == null || !cancelResult.Success)
                {
                    result.Error =
                        cancelResult == null
                            ? "Null cancellation response."
                            : cancelResult.Error == null
                                ? "Cancellation outcome unresolved."
                                : cancelResult.Error.Message;

                    return result;
                }

                // The cancel acknowledgment is not trusted alone; the order is queried again by
                // its ID.
                var verifyResult =
                    await client.UsdFuturesApi.Trading.GetConditionalOrderAsync(algoOrderId);

                if (verifyResult == null ||
                    !verifyResult.Success ||
                    verifyResult.Data == null)
                {
                    result.Error =
                        "Cancellation acknowledged, status verification failed.";

                    return result;
                }

                if (verifyResult.Data.Id != algoOrderId)
                {
                    result.Error =
                        "Cancellation verification returned wrong Algo ID.";

                    return result;
                }

                // Any status other than New counts as success, so an order that had already
                // triggered or finished before the cancel also passes.
                if (verifyResult.Data.Status ==
                    AlgoOrderStatus.New)
                {
                    result.Error =
                        "Conditional order remains active after cancellation.";

                    return result;
                }

                result.Success = true;
                result.RequiresRecovery = false;

                return result;
            }
            catch (Exception ex)
            {
                // An exception after the request was sent leaves the outcome unknown, so recovery
                // stays requested.
                result.Error = "Cancellation outcome uncertain: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Closes part of a position with a reduce-only market order, only if the live position
        /// still equals the size recorded when the close was prepared. After sending, it polls the
        /// order fill and then the remaining position, up to five times each with 300 ms pauses.
        /// RequiresReconciliation marks every outcome where exchange state may differ from what the
        /// caller assumes.
        /// </summary>
        public async Task<TNearTpCloseResult> mCloseNearTpPartialAsync(
                string symbol,
                bool isLong,
                decimal closeQty,
                decimal expectedPositionQty,
                string clientOrderId)
        {
            TNearTpCloseResult result = new TNearTpCloseResult();

            if (string.IsNullOrWhiteSpace(symbol))
            {
                result.Error = "Missing Binance symbol.";
                return result;
            }

            if (string.IsNullOrWhiteSpace(clientOrderId))
            {
                result.Error = "Missing Near-TP client order ID.";
                return result;
            }

            // Both quantities come from persisted state and must be positive. The close may not
            // exceed the position it was planned against.
            if (closeQty <= 0m || expectedPositionQty <= 0m)
            {
                result.Error = "Invalid persisted execution quantities.";
                return result;
            }

            if (closeQty > expectedPositionQty)
            {
                result.Error = "Close quantity exceeds original position quantity.";
                return result;
            }

            result.RequestedCloseQty = closeQty;
            result.PositionQtyBefore = expectedPositionQty;

            var oPositions = await client.UsdFuturesApi.Account.GetPositionInformationAsync(symbol: symbol);

            if (!oPositions.Success || oPositions.Data == null)
            {
                result.Error = "Unable to retrieve Binance position.";
                result.RequiresReconciliation = true;
                return result;
            }

            // Sums every returned entry whose symbol matches case-insensitively, so the sign of
            // the total gives the net direction and its absolute value the size.
            decimal posAmt =
                oPositions.Data
                    .Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                    .Sum(p => p.Quantity);

            decimal positionQty = Math.Abs(posAmt);

            if (positionQty <= 0m)
            {
                result.Error = "No open Binance position.";
                result.RequiresReconciliation = true;
                return result;
            }

            // A positive signed amount means long. A short position found when a long is expected,
            // or the reverse, stops the close.
            if ((posAmt > 0m) != isLong)
            {
                result.Error = "Position direction mismatch.";
                result.RequiresReconciliation = true;
                return result;
            }

            // Exact equality is required. If anything resized the position since preparation, the
            // persisted close quantity no longer fits, so nothing is sent.
            if (positionQty != expectedPositionQty)
            {
                result.Error = "Binance position changed since Near-TP preparation. " +
                               "Expected=" + expectedPositionQty.ToString() +
                               " Actual=" + positionQty.ToString();
                result.RequiresReconciliation = true;

                TLogger.mLog(
                    "[NearTP] MARKET CLOSE BLOCKED. " + result.Error);
                return result;
            }

            // The first element of the constraint tuple is the quantity step and the second is the
            // minimum order quantity.
            var constraints = await GetFuturesSymbolConstraintsAsync(symbol);

            decimal stepSize = constraints.Item1;
            decimal minQty = constraints.Item2;

            if (stepSize <= 0m || minQty <= 0m)
            {
                result.Error = "Invalid Binance symbol constraints.";
                return result;
            }

            if (closeQty < minQty)
            {
                result.Error = "Close quantity below Binance minimum.";
                return result;
            }

            if (closeQty > positionQty)
            {
                result.Error = "Close quantity exceeds position.";
                result.RequiresReconciliation = true;
                return result;
            }

            // The quantity is never rounded here. If flooring to the step would change it, it is
            // rejected, so the order always uses exactly the persisted amount.
            if (FloorToStep(closeQty, stepSize) != closeQty)
            {
                result.Error =
                    "Persisted close quantity is not aligned with Binance step size.";
                return result;
            }

            OrderSide orderSide =
                isLong ? OrderSide.Sell : OrderSide.Buy;

            TLogger.mLog(
                "[NearTP] MARKET CLOSE REQUEST " +
                $"Symbol={symbol} " +
                $"Side={orderSide} " +
                $"OriginalQty={expectedPositionQty} " +
                $"CloseQty={closeQty} " +
                $"ClientOrderId={clientOrderId}");

            try
            {
                // The persisted client order ID goes out with the order, and reduce-only stops the
                // order from growing or reversing the position.
                var marketOrderResult =
                    await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                        symbol: symbol,
                        side: orderSide,
                        type: FuturesOrderType.Market,
                        quantity: closeQty,
                        reduceOnly: true,                         // this is the key-bit that means this is a mrket close to reduce
                        newClientOrderId: clientOrderId);

                // A failed or empty response does not prove that no order was placed, so
                // reconciliation is requested.
                if (!marketOrderResult.Success)
                {
                    result.Error =
                        marketOrderResult.Error?.Message ??
                        "Binance market-close request failed.";

                    result.RequiresReconciliation = true;

                    return result;
                }

                if (marketOrderResult.Data == null)
                {
                    result.Error = "Binance returned no market-order data.";
                    result.RequiresReconciliation = true;
                    return result;
                }

                result.OrderId = marketOrderResult.Data.Id;

                TNearTpOrderStatus verifiedOrder = null;

                // A null verification is treated as not yet filled. Five attempts with four 300 ms
                // pauses between them give about 1.2 seconds of waiting before the fill is
                // declared unverified.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    verifiedOrder =
                        await mVerifyNearTpCloseOrderAsync(
                            symbol,
                            result.OrderId.Value,
                            isLong,
                            closeQty);

                    if (verifiedOrder != null)
                    {
                        break;
                    }

                    await Task.Delay(300);
                }

                if (verifiedOrder == null)
                {
                    result.Error =
                        "Near-TP market-order fill could not be verified.";

                    result.RequiresReconciliation = true;

                    return result;
                }

                // The remaining-position check below uses the filled quantity reported by
                // verification, not the requested one.
                result.OrderFillVerified = true;
                result.ActualClosedQty = verifiedOrder.QuantityFilled;
                result.AverageFillPrice = verifiedOrder.AverageFillPrice;
            }
            catch (Exception ex)
            {
                result.Error =
                    "Market-close submission or verification failed: " +
                    ex.Message;

                result.RequiresReconciliation = true;

                return result;
            }

            /*
             * Step 3: verify remaining position
             * after the verified market close.
             */

            try
            {
                // Example: 10 were expected before the close and 4 filled, so the position must
                // read exactly 6.
                decimal expectedRemaining = expectedPositionQty - result.ActualClosedQty;

                // A failed position query or a size mismatch just waits and retries. Only a
                // flipped direction returns early.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    var positions = await client.UsdFuturesApi.Account.GetPositionInformationAsync(symbol);

                    if (positions.Success && positions.Data != null)
                    {
                        decimal remainingSigned =
                            positions.Data
                                .Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                                .Sum(p => p.Quantity);

                        decimal remainingQty = Math.Abs(remainingSigned);

                        // A flat result skips the direction test. It then succeeds only when the
                        // whole expected position was filled, making the expected remainder zero.
                        if (remainingQty > 0m && ((remainingSigned > 0m) != isLong))
                        {
                            result.Error =
                                "Position direction changed after Near-TP close.";

                            result.RequiresReconciliation = true;

                            return result;
                        }

                        if (remainingQty == expectedRemaining)
                        {
                            result.RemainingQty = remainingQty;
                            result.Success = true;
                            result.RequiresReconciliation = false;

                            TLogger.mLog(
                                "[NearTP] CLOSE CONFIRMED " +
                                $"Symbol={symbol} " +
                                $"OrderId={result.OrderId} " +
                                $"Filled={result.ActualClosedQty} " +
                                $"AveragePrice={result.AverageFillPrice} " +
                                $"Remaining={remainingQty}");

                            return result;
                        }
                    }

                    await Task.Delay(300);
                }

                // The fill is verified but the position never settled to the expected size within
                // five reads, so OrderFillVerified stays true while reconciliation is requested.
                result.Error =
                    "Market order filled, but remaining position does not match expected quantity.";

                result.RequiresReconciliation = true;

                return result;
            }
            catch (Exception ex)
            {
                // OrderFillVerified and ActualClosedQty keep their verified values here; only the
                // remaining-position check is unresolved.
                result.Error =
                    "Position verification failed: " + ex.Message;

                result.RequiresReconciliation = true;

                return result;
            }
        }

        /// <summary>
        /// Closes the whole one-way-mode position at market and returns true only if a read taken
        /// right after the order shows zero quantity. Every failure and exception is logged and
        /// returns false, leaving any remaining position open.
        /// </summary>
        public async Task<Boolean> ClosePositionMarketAsync(String symbol, bool isLong)
        {
            try
            {
                bool hedge = await mIsHedgeModePosition().ConfigureAwait(false);
                if (hedge)
                {
                    TLogger.mLog($"[ClosePosition] Rejected {symbol}: Hedge mode is not supported by this close method.");
                    return false;
                }

                var posTuple = await GetCurrentPositionAsync(symbol).ConfigureAwait(false);
                // The first element of the position tuple is the signed quantity: positive for
                // long, negative for short.
                decimal signedQty = posTuple.Item1;
                decimal qtyRaw = Math.Abs(signedQty);

                // An already flat position counts as success, so a repeated call on a closed
                // symbol returns true without sending an order.
                if (qtyRaw == 0m)
                {
                    TLogger.mLog($"[ClosePosition] {symbol} already flat.");
                    return true;
                }

                if ((signedQty > 0m) != isLong)
                {
                    TLogger.mLog($"[ClosePosition] Direction mismatch {symbol} " +
                                $"qty={signedQty} isLong={isLong}");
                    return false;
                }

                var constraints = await GetFuturesSymbolConstraintsAsync(symbol).ConfigureAwait(false);

                decimal stepSize = constraints.Item1;
                decimal minQty = constraints.Item2;

                // The order quantity is the position size floored to the step. If that comes out
                // zero or below the minimum, no order is sent and false is returned with the
                // position untouched.
                decimal normQty = FloorToStep(qtyRaw, stepSize);

                if (normQty <= 0m || normQty < minQty)
                {
                    TLogger.mLog($"[ClosePosition] Uncloseable quantity {symbol} " +
                                $"raw={qtyRaw} normalized={normQty}");
                    return false;
                }

                OrderSide orderSide =
                    isLong ? OrderSide.Sell : OrderSide.Buy;

                TLogger.mLog($"[ClosePosition] Submitting reduce-only market close {symbol} " +
                            $"side={orderSide} qty={normQty} positionQty={signedQty}");

                var order = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                    symbol,
                    orderSide,
                    FuturesOrderType.Market,     // can be either FuturesOrderType.Limit or FuturesOrderType.Market if limit FuturesOrderType.Limit needs timeInForce ==> https://developers.binance.com/docs/derivatives/usds-margined-futures/trade/rest-api/New-Order
                    normQty,
                    reduceOnly: true).ConfigureAwait(false);

                if (!order.Success)
                {
                    TLogger.mLog($"[ClosePosition] Order failed {symbol} error=" +
                                $"{order.Error?.Message}");
                    return false;
                }

                // The position is read once, straight after the order. Any non-zero remainder
                // returns false, including leftover size from flooring to the step, even though
                // the order itself succeeded.
                var postClose =
                    await GetCurrentPositionAsync(symbol).ConfigureAwait(false);

                if (postClose.Item1 != 0m)
                {
                    TLogger.mLog($"[ClosePosition] Residual exposure {symbol} " +
                                $"remaining={postClose.Item1}");
                    return false;
                }

                TLogger.mLog($"[ClosePosition] CONFIRMED CLOSED {symbol} " +
                            $"side={(isLong ? "LONG" : "SHORT")} " +
                            $"qty={normQty}");

                return true;
            }
            catch (Exception ex)
            {
                TLogger.mLog($"[ClosePosition] ERROR {symbol}: {ex}");
                return false;
            }
        }
    }
}
