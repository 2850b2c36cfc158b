/*
 * Wraps the exchange client's USD-margined futures calls to adjust account settings, read
 * positions and hedge mode, place and cancel orders, and audit a recorded position against the
 * exchange. Every call goes through the shared `client` field of this partial class, and failures
 * come back as false, null, zero or an audit result with an error rather than as exceptions. The
 * exception is the market-order method, which catches nothing. Close-order recovery depends on the
 * client-ID lookup. The audit reads position rows first, then active conditional orders, then the
 * symbol's tick size, and compares each protective order with the recorded prices and the actual
 * quantity.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Interfaces.Clients;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Objects;
using MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GallaVia
{
    public partial class TBinanceService
    {
        /// <summary>
        /// Returns true when the client call completes without throwing and reports success, and
        /// false when it reports failure or on any exception.
        /// </summary>
        public async Task<bool> ChangeLeverage(string symbol, int leverage)
        {
            try
            {
                var res = await client.UsdFuturesApi.Account.ChangeInitialLeverageAsync(symbol, leverage);
                return res.Success;
            }
            catch (Exception)
            {

                return false;
            }
        }
        /// <summary>
        /// Follows the same pattern as the leverage method: true when the call does not throw and
        /// reports success, false when it reports failure or throws.
        /// </summary>
        public async Task<bool> ChangeMarginTypeAsync(string symbol, FuturesMarginType marginType)
        {
            try
            {
                var res = await client.UsdFuturesApi.Account.ChangeMarginTypeAsync(symbol, marginType);
                return res.Success;
            }
            catch (Exception)
            {

                return false;
            }
        }
        /// <summary>
        /// Passing a null symbol forwards null to the client. The result is a fresh WebCallResult
        /// built from the client's response, and null is returned if anything throws, so callers
        /// must check for null before reading Success.
        /// </summary>
        public async Task<WebCallResult<IEnumerable<BinancePositionV3>>> GetPositionInformationAsync(string symbol = null)
        {
            try
            {
                var data = await client.UsdFuturesApi.Trading.GetPositionsAsync(symbol);
                // Copies every response field, including Data and Error, into a new result of the
                // declared return type so the position data keeps its HTTP and request metadata.
                return new WebCallResult<IEnumerable<BinancePositionV3>>(data.ResponseStatusCode, data.HttpVersion, data.ResponseHeaders, data.ResponseTime, data.ResponseLength, data.OriginalData, data.RequestId, data.RequestUrl, data.RequestBody, data.RequestMethod, data.RequestHeaders, data.DataSource, data.Data, data.Error);
            }
            catch (Exception)
            {

                return null;
            }

        }

        /// <summary>
        /// Looks up one order by its client order ID and maps it to a TNearTpOrderStatus. Null
        /// means blank input, a failed or empty response, an ID mismatch or an exception; only the
        /// last three are logged.
        /// </summary>
        public async Task<TNearTpOrderStatus> mGetNearTpOrderByClientIdAsync(string symbol, string clientOrderId)
        {
            // Guards the lookup so blank arguments never reach the exchange; this returns null
            // without logging.
            if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(clientOrderId))
            {
                return null;
            }

            try
            {
                // The order ID is left null so the exchange resolves the order only by the
                // original client order ID.
                var result = await client.UsdFuturesApi.Trading.GetOrderAsync(
                    symbol: symbol,
                    orderId: null,
                    origClientOrderId: clientOrderId,
                    receiveWindow: null,
                    ct: default);

                if (!result.Success || result.Data == null)
                {
                    TLogger.mLog("[NearTP] Order lookup by client ID unresolved. Symbol=" + symbol + " ClientOrderId=" + clientOrderId + " Error=" + result.Error?.Message);
                    return null;
                }

                var order = result.Data;
                // An ordinal, case-sensitive comparison rejects a returned order whose client ID
                // differs from the requested one in any character, including case.
                if (!string.Equals(order.ClientOrderId, clientOrderId, StringComparison.Ordinal))
                {
                    TLogger.mLog("[NearTP] Client order ID mismatch. Requested=" + clientOrderId + " Returned=" + order.ClientOrderId);
                    return null;
                }

                // Only the fields used by recovery and fill tracking are copied: identity, status,
                // filled amounts, average price and the side, type and reduce-only flags.
                return new TNearTpOrderStatus()
                {
                    OrderId = order.Id,
                    Status = order.Status,
                    Quantity = order.Quantity,
                    QuantityFilled = order.QuantityFilled,
                    AverageFillPrice = order.AveragePrice,
                    ReduceOnly = order.ReduceOnly,
                    Side = order.Side,
                    PositionSide = order.PositionSide,
                    Type = order.Type
                };
            }
            catch (Exception ex)
            {
                TLogger.mLog("[NearTP] Client order lookup exception. Symbol=" + symbol + " ClientOrderId=" + clientOrderId + " Error=" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Places a single market order and returns the exchange order ID, or null after logging
        /// the error when the call reports failure. Exceptions from the client are not caught here,
        /// unlike in the other wrappers.
        /// </summary>
        public async Task<long?> mOpenFuturesMarketAsync(string symbol, bool isLong, decimal quantity)
        {
            // isLong true maps to a Buy order and false maps to a Sell order.
            OrderSide side = isLong ? OrderSide.Buy : OrderSide.Sell;
            var orderResult = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                symbol: symbol,
                side: side,
                type: FuturesOrderType.Market,
                quantity: quantity,
                reduceOnly: null);

            if (!orderResult.Success)
            {
                TLogger.mLog($"[Futures] Open order failed: {orderResult.Error}");
                return null;
            }
            TLogger.mLog($"[Futures] Open {symbol} {side} qty={quantity} orderId={orderResult.Data.Id}");

            return orderResult.Data.Id;
        }
        /// <summary>
        /// Reports whether the account uses hedge (dual-side) position mode. A failed mode query
        /// returns false, so callers treat the account as one-way mode.
        /// </summary>
        public async Task<bool> mIsHedgeModePosition()
        {
            var isHedgeMode = false;
            var resPosMode = await client.UsdFuturesApi.Account.GetPositionModeAsync();
            if (resPosMode.Success)
            {
                isHedgeMode = resPosMode.Data.IsHedgeMode;
            }
            return isHedgeMode;
        }
        /// <summary>
        /// Cancels the TP and SL algo orders independently and reports each outcome separately. A
        /// null or non-positive ID is skipped and reported as not cancelled.
        /// </summary>
        public async Task<(bool TpCanceled, bool SlCanceled)> mCancelFutureTpSlConditionAsync(long? tpOrderId, long? slOrderId)
        {
            bool tpCanceled = false;
            bool slCanceled = false;

            try
            {
                // The TP is cancelled first. If it fails, the SL is still attempted, because a
                // failed result is only logged.
                if (tpOrderId.HasValue && tpOrderId.Value > 0)
                {
                    var resTp = await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(tpOrderId.Value);
                    if (!resTp.Success)
                        TLogger.mLog("[TPSL-Cancel] TP cancel failed: " + resTp.Error?.Message);
                    else
                    {
                        TLogger.mLog("[TPSL-Cancel] TP cancelled: " + tpOrderId.Value);
                        tpCanceled = true;
                    }
                }
                // An exception thrown during the TP cancel jumps to the catch block, so the SL is
                // not attempted in that case and stays reported as false.
                if (slOrderId.HasValue && slOrderId.Value > 0)
                {
                    var resSl = await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(slOrderId.Value);
                    if (!resSl.Success)
                        TLogger.mLog("[TPSL-Cancel] SL cancel failed: " + resSl.Error?.Message);
                    else
                    {
                        TLogger.mLog("[TPSL-Cancel] SL cancelled: " + slOrderId.Value);
                        slCanceled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed. Flags already set before the exception keep
                // their values in the returned tuple.
                TLogger.mLog("[TPSL-Cancel] Exception: " + ex.Message);
            }

            return (tpCanceled, slCanceled);
        }

        /// <summary>
        /// Returns the absolute open quantity for the symbol and direction, or 0 when the position
        /// query fails or no matching row holds a nonzero quantity.
        /// </summary>
        public async Task<decimal> GetOpenPositionQtyAsync(string symbol, bool isLong)
        {
            var posRes = await client.UsdFuturesApi.Account.GetPositionInformationAsync(symbol);
            if (!posRes.Success || posRes.Data == null) return 0m;

            // The hedge-mode check makes a second request after the position query. If that check
            // fails, the account falls through to the one-way branch.
            var isHedgeMode = await mIsHedgeModePosition();
            if (!isHedgeMode)
            {
                // In one-way mode isLong is ignored and the first nonzero row is used whatever its
                // sign. For example, a quantity of -0.5 returns 0.5 even for a long request.
                var anyOpen = posRes.Data.FirstOrDefault(x => Math.Abs(x.Quantity) > 0m);
                if (anyOpen == null) return 0m;
                return Math.Abs(anyOpen.Quantity);
            }

            // In hedge mode long and short sit in separate rows, so the row is chosen by
            // PositionSide as well as by a nonzero quantity.
            PositionSide targetSide = isLong ? PositionSide.Long : PositionSide.Short;
            var pos = posRes.Data.FirstOrDefault(x => x.PositionSide == targetSide && Math.Abs(x.Quantity) > 0m);
            if (pos == null) return 0m;

            return Math.Abs(pos.Quantity);
        }

        /// <summary>
        /// Finds the recorded close order by its client ID and accepts it only if it looks like a
        /// market reduce-only close for the recorded side. Otherwise it returns null.
        /// </summary>
        public async Task<TNearTpOrderStatus> mRecoverNearTpCloseOrderAsync(TFuturesPositionRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.NearTpCloseClientOrderId))
            {
                return null;
            }

            TNearTpOrderStatus closeOrder = await mGetNearTpOrderByClientIdAsync(record.Symbol, record.NearTpCloseClientOrderId);
            if (closeOrder == null)
            {
                TLogger.mLog("[NearTP] Recovery unresolved. Symbol=" + record.Symbol + " ClientOrderId=" + record.NearTpCloseClientOrderId);
                return null;
            }

            // A Long record is closed by a Sell order and a Short record by a Buy order.
            OrderSide expectedSide = record.Side == TFuturesSide.Long ? OrderSide.Sell : OrderSide.Buy;
            // The order must be on PositionSide.Both, be of type Market and be reduce-only. Any
            // difference is logged as a mismatch and the order is discarded.
            if (closeOrder.Side != expectedSide || closeOrder.PositionSide != PositionSide.Both ||
                closeOrder.Type != FuturesOrderType.Market || !closeOrder.ReduceOnly)
            {
                TLogger.mLog("[NearTP] Recovery order mismatch. Symbol=" + record.Symbol + " OrderId=" + closeOrder.OrderId);
                return null;
            }

            TLogger.mLog("[NearTP] Recovery order located. Symbol=" + record.Symbol + " OrderId=" + closeOrder.OrderId + " Status=" + closeOrder.Status + " Filled=" + closeOrder.QuantityFilled);
            return closeOrder;
        }

        /// <summary>
        /// Audits a recorded position against the exchange. The result starts with
        /// RequiresReconciliation set to true, and every early return keeps that value along with
        /// an Error message. Only the flat-and-clean path and the full-match path can clear it.
        /// </summary>
        public async Task<TNearTpProtectionAuditResult> mAuditNearTpProtectiveOrdersAsync(TFuturesPositionRecord record)
        {
            TNearTpProtectionAuditResult result = new TNearTpProtectionAuditResult()
            {
                RequiresReconciliation = true
            };

            if (record == null || string.IsNullOrWhiteSpace(record.Symbol))
            {
                result.Error = "Invalid Near-TP position record.";
                return result;
            }

            try
            {
                var positionResult = await client.UsdFuturesApi.Account.GetPositionInformationAsync(record.Symbol);
                if (positionResult == null || !positionResult.Success || positionResult.Data == null)
                {
                    result.Error = "Unable to retrieve Binance Futures position.";
                    return result;
                }

                // Rows are filtered again by symbol, case-insensitively, because the response is a
                // collection. An empty filtered list is treated as an error rather than as a flat
                // position.
                List<BinancePositionDetailsUsdt> symbolPositions = positionResult.Data
                    .Where(p => string.Equals(p.Symbol, record.Symbol, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (symbolPositions.Count == 0)
                {
                    result.Error = "Binance position was not returned.";
                    return result;
                }
                // More than one nonzero row for the symbol, such as separate long and short hedge
                // rows, cannot be reduced to one signed quantity, so the audit stops here.
                if (symbolPositions.Where(p => p.Quantity != 0).ToList().Count > 1)
                {
                    result.Error = "Multiple nonzero Binance position rows.";
                    return result;
                }

                // At most one row is nonzero at this point, so the sum is that row's signed
                // quantity. For example, rows of 0 and -2 give -2, which is an actual quantity of
                // 2, a position that is not flat and a short direction.
                decimal signedQty = symbolPositions.Sum(p => p.Quantity);
                decimal actualQty = Math.Abs(signedQty);
                result.PositionQuerySucceeded = true;
                result.ActualPositionQty = actualQty;
                result.PositionFlat = actualQty == 0;

                bool expectedLong = record.Side == TFuturesSide.Long;
                OrderSide expectedCloseSide = expectedLong ? OrderSide.Sell : OrderSide.Buy;

                // The conditional orders are fetched only after the position check succeeds.
                // PositionQuerySucceeded is already set, so a failure here still reports the
                // position fields.
                var conditionalResult = await GetFutureConditionalOrdersAsync(record.Symbol);
                if (conditionalResult == null || !conditionalResult.Success || conditionalResult.Data == null)
                {
                    result.Error = "Unable to retrieve Binance conditional orders.";
                    return result;
                }

                result.OrdersQuerySucceeded = true;

                // Only orders with status New for this symbol count as active protection.
                List<BinanceFuturesConditionalOrder> activeOrders = conditionalResult.Data
                    .Where(o => o.Status == AlgoOrderStatus.New && string.Equals(o.Symbol, record.Symbol, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Replacement order IDs take precedence over the original TP and SL IDs when both
                // are recorded.
                long? tpId = record.NearTpReplacementTpOrderId ?? record.TpOrderId;
                long? slId = record.NearTpReplacementSlOrderId ?? record.SlOrderId;

                // A tracked ID that is missing from the active list leaves tp or sl null, which
                // sets TpActive or SlActive to false below.
                BinanceFuturesConditionalOrder tp = tpId.HasValue
                    ? activeOrders.FirstOrDefault(o => o.Id == tpId.Value)
                    : null;
                BinanceFuturesConditionalOrder sl = slId.HasValue
                    ? activeOrders.FirstOrDefault(o => o.Id == slId.Value)
                    : null;

                result.TpOrderId = tp?.Id;
                result.SlOrderId = sl?.Id;
                result.TpActive = tp != null;
                result.SlActive = sl != null;

                // An untracked order is unexpected if the position is flat, which counts any
                // order. If the position is open, it must be a Both-side order on the closing
                // side. For example, with a long position, an untracked Sell on Both counts but an
                // untracked Buy does not.
                List<BinanceFuturesConditionalOrder> unexpectedOrders = activeOrders
                    .Where(o => !(tpId.HasValue && o.Id == tpId.Value) && !(slId.HasValue && o.Id == slId.Value)
                        && (result.PositionFlat || (o.PositionSide == PositionSide.Both && o.Side == expectedCloseSide)))
                    .ToList();
                result.UnexpectedOrdersCount = unexpectedOrders.Count;
                result.UnexpectedOrdersDetected = unexpectedOrders.Count > 0;
                result.UnexpectedOrderIds = string.Join(",", unexpectedOrders.Select(o => o.Id));

                // When flat, any active order, tracked ones included, makes the audit fail with
                // reconciliation required. No orders at all gives success.
                if (result.PositionFlat)
                {
                    bool staleOrders = activeOrders.Count > 0;
                    result.Success = !staleOrders;
                    result.RequiresReconciliation = staleOrders;
                    if (staleOrders)
                    {
                        result.Error = "Flat position with active conditional orders. ActiveCount=" + activeOrders.Count
                            + " TPActive=" + result.TpActive + " SLActive=" + result.SlActive + " Unexpected=" + result.UnexpectedOrderIds;
                    }
                    return result;
                }

                // With a nonzero quantity, a positive value means long and a negative value means
                // short. A side that differs from the record fails the audit before any order is
                // checked.
                bool actualLong = signedQty > 0;
                if (actualLong != expectedLong)
                {
                    result.Error = "Position direction mismatch. ExpectedLong=" + expectedLong + " ActualSignedQty=" + signedQty;
                    return result;
                }

                // The tick size is needed only to compare trigger prices, so the symbol
                // constraints are fetched only when a TP or SL order was found.
                decimal tickSize = 0m;
                if (tp != null || sl != null)
                {
                    var constraints = await GetFuturesSymbolConstraintsAsync(record.Symbol);
                    // The third item of the constraints tuple is used as the price tick, and it
                    // must be positive because the trigger math divides by it.
                    tickSize = constraints.Item3;
                    if (tickSize <= 0)
                    {
                        result.Error = "Invalid symbol price tick.";
                        return result;
                    }
                }

                if (tp != null)
                {
                    result.TpQuantity = tp.Quantity;
                    // The exact decimal equality means the TP quantity must equal the absolute
                    // position quantity with no tolerance.
                    result.TpQuantityMatches = tp.Quantity == actualQty;
                    if (!record.TakeProfitPrice.HasValue || record.TakeProfitPrice.Value <= 0)
                    {
                        result.Error = "Invalid recorded TP price.";
                        return result;
                    }
                    // The recorded TP is snapped to the tick, rounding away from the entry. For a
                    // long, 100.03 with a tick of 0.05 gives ceil(2000.6) = 2001, which is 100.05.
                    // For a short it gives floor, which is 100.00.
                    decimal expectedTpTrigger = expectedLong
                        ? Math.Ceiling(record.TakeProfitPrice.Value / tickSize) * tickSize
                        : Math.Floor(record.TakeProfitPrice.Value / tickSize) * tickSize;

                    // The client-ID check applies only when a replacement TP ID is recorded. The
                    // order's client ID must then equal the recorded replacement client ID
                    // exactly.
                    bool tpClientOrderIdMatches = !record.NearTpReplacementTpOrderId.HasValue
                        || (!string.IsNullOrWhiteSpace(record.NearTpReplacementTpClientOrderId)
                            && string.Equals(tp.ClientOrderId, record.NearTpReplacementTpClientOrderId, StringComparison.Ordinal));

                    // A valid TP must be a TakeProfit order on the closing side and on
                    // PositionSide.Both. It must be reduce-only without ClosePosition, have a
                    // positive limit price and quantity, and trigger on the mark price at exactly
                    // the snapped trigger.
                    result.TpConfigurationValid = tpClientOrderIdMatches
                        && tp.Type == FuturesOrderType.TakeProfit
                        && tp.Side == expectedCloseSide
                        && tp.PositionSide == PositionSide.Both
                        && tp.ReduceOnly
                        && !tp.ClosePosition
                        && tp.TriggerPrice.HasValue
                        && tp.TriggerPrice.Value == expectedTpTrigger
                        && tp.Price > 0
                        && tp.WorkingType == WorkingType.Mark
                        && tp.Quantity > 0;
                }

                if (sl != null)
                {
                    result.SlQuantity = sl.Quantity;
                    result.SlQuantityMatches = sl.Quantity == actualQty;
                    if (!record.StopLossPrice.HasValue || record.StopLossPrice.Value <= 0)
                    {
                        result.Error = "Invalid recorded SL price.";
                        return result;
                    }
                    // The stop is snapped the opposite way from the TP. For a long, 95.07 with a
                    // tick of 0.05 floors to 95.05, and for a short it ceils to 95.10.
                    decimal expectedSlTrigger = expectedLong
                        ? Math.Floor(record.StopLossPrice.Value / tickSize) * tickSize
                        : Math.Ceiling(record.StopLossPrice.Value / tickSize) * tickSize;

                    // As for the TP, the client ID is compared only when a replacement SL ID
                    // exists on the record.
                    bool slClientOrderIdMatches = !record.NearTpReplacementSlOrderId.HasValue
                        || (!string.IsNullOrWhiteSpace(record.NearTpReplacementSlClientOrderId)
                            && string.Equals(sl.ClientOrderId, record.NearTpReplacementSlClientOrderId, StringComparison.Ordinal));

                    // A valid SL is a StopMarket order, so unlike the TP no limit price is
                    // checked. The other conditions, including the mark-price trigger, mirror the
                    // TP conditions.
                    result.SlConfigurationValid = slClientOrderIdMatches
                        && sl.Type == FuturesOrderType.StopMarket
                        && sl.Side == expectedCloseSide
                        && sl.PositionSide == PositionSide.Both
                        && sl.ReduceOnly
                        && !sl.ClosePosition
                        && sl.TriggerPrice.HasValue
                        && sl.TriggerPrice.Value == expectedSlTrigger
                        && sl.WorkingType == WorkingType.Mark
                        && sl.Quantity > 0;
                }

                // Success requires both orders to be active, match the quantity and be valid, with
                // no unexpected orders. A missing TP or SL leaves its flags false, so the audit
                // fails.
                bool quantityAndActiveChecksPass = result.TpActive && result.SlActive
                    && result.TpQuantityMatches && result.SlQuantityMatches
                    && result.TpConfigurationValid && result.SlConfigurationValid
                    && !result.UnexpectedOrdersDetected;

                result.Success = quantityAndActiveChecksPass;
                // After the full comparison, reconciliation is the exact inverse of success.
                result.RequiresReconciliation = !result.Success;
                if (!result.Success)
                {
                    result.Error = "Protective order mismatch. ActualQty=" + actualQty
                        + " TPQty=" + result.TpQuantity + " SLQty=" + result.SlQuantity
                        + " TPActive=" + result.TpActive + " SLActive=" + result.SlActive
                        + " UnexpectedOrders=" + result.UnexpectedOrderIds;
                }

                TLogger.mLog("[NearTP] Protection audit. Symbol=" + record.Symbol + " PositionQty=" + actualQty
                    + " TPValid=" + result.TpConfigurationValid + " SLValid=" + result.SlConfigurationValid
                    + " Unexpected=" + result.UnexpectedOrdersCount + " Success=" + result.Success);

                return result;
            }
            catch (Exception ex)
            {
                // An exception from any step, including the constraint lookup, ends in a failed
                // audit that requires reconciliation. Query flags set before the exception are
                // kept.
                result.Success = false;
                result.RequiresReconciliation = true;
                result.Error = "Near-TP protection audit exception: " + ex.Message;
                TLogger.mLog("[NearTP] " + result.Error);
                return result;
            }
        }
    }
}
