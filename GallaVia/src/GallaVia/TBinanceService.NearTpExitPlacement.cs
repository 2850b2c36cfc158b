/*
 * Both methods submit a reduce-only exit order that closes part or all of a one-way position, then
 * read it back and check that the exchange holds exactly what was sent. Each follows the same
 * steps: check the arguments, fetch the symbol limits with GetFuturesSymbolConstraintsAsync, check
 * the quantity, round the prices to the tick, submit through the client, then look the order up
 * again by its client order id with mGetNearTpConditionalOrderStatusAsync. The result object
 * assumes failure from the start. It only reports a resolved success after every field of the
 * returned order matches.
 */
using System;
using System.Threading.Tasks;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;

namespace GallaVia
{
    public partial class TBinanceService
    {
        /// <summary>
        /// Submits a mark-price stop-market order on the side opposite the position, then checks
        /// it. Success means the order is resting on the exchange with the same id, quantity and
        /// rounded trigger.
        /// </summary>
        public async Task<TNearTpConditionalActionResult> PlaceNearTpStopLossAndVerifyAsync(
            string clientOrderId,
            string symbol,
            decimal quantity,
            decimal slTriggerPrice,
            bool isLong)
        {
            TNearTpConditionalActionResult lResult = new TNearTpConditionalActionResult();
            lResult.ClientOrderId = clientOrderId;
            // This starts as true so that every early return and every exception leaves the result
            // marked for recovery. Only the full success path clears it.
            lResult.RequiresRecovery = true;

            if (string.IsNullOrWhiteSpace(symbol) == true || string.IsNullOrWhiteSpace(clientOrderId) == true || quantity <= 0m || slTriggerPrice <= 0m)
            {
                lResult.Error = "Invalid replacement SL parameters.";
                return lResult;
            }

            try
            {
                var lConstraints = await this.GetFuturesSymbolConstraintsAsync(symbol);
                // Item1 is the quantity step, Item2 the minimum quantity and Item3 the tick size.
                // Any of them being zero or less would break the step check, or cause a division
                // by zero when rounding.
                if (lConstraints.Item1 <= 0m || lConstraints.Item3 <= 0m || lConstraints.Item2 <= 0m)
                {
                    lResult.Error = "Invalid exchange constraints.";
                    return lResult;
                }

                // The quantity is never rounded here. It is rejected unless FloorToStep leaves it
                // unchanged, so the exact value sent is the value later compared against the
                // exchange's copy.
                if (TBinanceService.FloorToStep(quantity, lConstraints.Item1) != quantity || quantity < lConstraints.Item2)
                {
                    lResult.Error = "Invalid SL quantity increment.";
                    return lResult;
                }

                decimal lTickSize = lConstraints.Item3;
                // The rounding direction keeps the trigger from crossing the requested level
                // toward the market. With a tick of 0.10 and a trigger of 101.27, a long rounds
                // down to 101.20 and a short rounds up to 101.30.
                decimal lNearTpSlTriggerPrice = isLong
                    ? (Math.Floor(slTriggerPrice / lTickSize) * lTickSize)
                    : (Math.Ceiling(slTriggerPrice / lTickSize) * lTickSize);
                // A trigger smaller than one tick floors to zero. For example, 0.03 with a tick of
                // 0.10 becomes 0.
                if (lNearTpSlTriggerPrice <= 0m)
                {
                    lResult.Error = "Invalid normalized SL trigger.";
                    return lResult;
                }

                OrderSide lSlSide = isLong ? OrderSide.Sell : OrderSide.Buy;
                var lSlResponse = await this.client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
                    symbol: symbol,
                    side: lSlSide,
                    type: ConditionalOrderType.StopMarket,
                    quantity: quantity,
                    positionSide: PositionSide.Both,
                    reduceOnly: true,
                    newClientOrderId: clientOrderId,
                    stopPrice: lNearTpSlTriggerPrice,
                    workingType: WorkingType.Mark,
                    closePosition: false);

                if (lSlResponse == null || !lSlResponse.Success || lSlResponse.Data == null)
                {
                    // The response's error message is used when one exists. Otherwise a generic
                    // "unresolved" text is used, because a failed call without an error gives no
                    // proof that the order was not placed.
                    lResult.Error = lSlResponse == null ? "Null SL placement response." : (lSlResponse.Error == null ? "SL submission outcome unresolved." : lSlResponse.Error.Message);
                    return lResult;
                }

                // The exchange id is stored before verification, so a later recovery step has it
                // even when the read-back fails.
                lResult.OrderId = lSlResponse.Data.Id;

                // The lookup uses the client order id rather than the returned id. That way the
                // check reflects what the exchange holds under the id this code chose.
                TNearTpConditionalOrderLookupResult lVerification = await this.mGetNearTpConditionalOrderStatusAsync(symbol, clientOrderId);
                if (lVerification == null || !lVerification.QuerySucceeded || !lVerification.OrderFound || lVerification.Order == null)
                {
                    lResult.Error = "SL submitted but verification unresolved.";
                    return lResult;
                }

                var lVerifiedOrder = lVerification.Order;
                // Decimal equality is exact. It works only because the quantity and trigger were
                // already on the exchange's step and tick before they were sent. A status other
                // than New fails the check, so an order that has already triggered or been
                // cancelled is flagged for recovery.
                bool lConfigurationMatches =
                    lVerifiedOrder.Id == lSlResponse.Data.Id
                    && lVerifiedOrder.Status == AlgoOrderStatus.New
                    && lVerifiedOrder.Type == FuturesOrderType.StopMarket
                    && lVerifiedOrder.Side == lSlSide
                    && lVerifiedOrder.PositionSide == PositionSide.Both
                    && lVerifiedOrder.ReduceOnly
                    && !lVerifiedOrder.ClosePosition
                    && lVerifiedOrder.Quantity == quantity
                    && lVerifiedOrder.TriggerPrice.HasValue == true
                    && lVerifiedOrder.TriggerPrice.Value == lNearTpSlTriggerPrice
                    && lVerifiedOrder.WorkingType == WorkingType.Mark;

                if (lConfigurationMatches == false)
                {
                    lResult.Error = "SL submitted but configuration verification failed.";
                    return lResult;
                }

                lResult.Success = true;
                lResult.RequiresRecovery = false;
                return lResult;
            }
            catch (Exception lEx)
            {
                // The exception may come after the order was accepted, so the error is treated as
                // an unknown outcome and RequiresRecovery stays true.
                lResult.Error = $"SL submission outcome uncertain: {lEx.Message}";
                return lResult;
            }
        }

        /// <summary>
        /// Works the same way as the stop-loss method, except that the order is a take-profit limit
        /// order. Both its trigger and its limit price are rounded and verified.
        /// </summary>
        public async Task<TNearTpConditionalActionResult> PlaceNearTpTakeProfitAndVerifyAsync(
            string clientOrderId,
            string symbol,
            decimal quantity,
            decimal tpLimitPrice,
            decimal tpTriggerPrice,
            bool isLong)
        {
            TNearTpConditionalActionResult lResult = new TNearTpConditionalActionResult();
            lResult.ClientOrderId = clientOrderId;
            lResult.RequiresRecovery = true;

            if (string.IsNullOrWhiteSpace(symbol) == true || string.IsNullOrWhiteSpace(clientOrderId) == true || quantity <= 0m || tpLimitPrice <= 0m || tpTriggerPrice <= 0m)
            {
                lResult.Error = "Invalid replacement TP parameters.";
                return lResult;
            }

            try
            {
                var lConstraints = await this.GetFuturesSymbolConstraintsAsync(symbol);
                if (lConstraints.Item1 <= 0m || lConstraints.Item3 <= 0m || lConstraints.Item2 <= 0m)
                {
                    lResult.Error = "Invalid exchange constraints.";
                    return lResult;
                }

                if (TBinanceService.FloorToStep(quantity, lConstraints.Item1) != quantity || quantity < lConstraints.Item2)
                {
                    lResult.Error = "Invalid TP quantity increment.";
                    return lResult;
                }

                decimal lTickSize = lConstraints.Item3;
                // For a long, the trigger rounds up and the limit rounds down, and a short does
                // the reverse. With a tick of 0.5 and both prices at 200.2, a long gets a trigger
                // of 200.5 and a limit of 200.0. This means the trigger never fires before the
                // requested level, and the limit never asks for a better fill than the one
                // requested.
                decimal lNearTpTriggerPrice = isLong
                    ? (Math.Ceiling(tpTriggerPrice / lTickSize) * lTickSize)
                    : (Math.Floor(tpTriggerPrice / lTickSize) * lTickSize);
                decimal lNearTpLimitPrice = isLong
                    ? (Math.Floor(tpLimitPrice / lTickSize) * lTickSize)
                    : (Math.Ceiling(tpLimitPrice / lTickSize) * lTickSize);
                // Both prices are checked because either one can floor to zero on its own when it
                // is below one tick.
                if (lNearTpTriggerPrice <= 0m || lNearTpLimitPrice <= 0m)
                {
                    lResult.Error = "Invalid normalized TP prices.";
                    return lResult;
                }

                OrderSide lTpSide = isLong ? OrderSide.Sell : OrderSide.Buy;
                var lTpResponse = await this.client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
                    symbol: symbol,
                    side: lTpSide,
                    type: ConditionalOrderType.TakeProfit,
                    quantity: quantity,
                    price: lNearTpLimitPrice,
                    positionSide: PositionSide.Both,
                    reduceOnly: true,
                    newClientOrderId: clientOrderId,
                    stopPrice: lNearTpTriggerPrice,
                    workingType: WorkingType.Mark,
                    closePosition: false);

                if (lTpResponse == null || !lTpResponse.Success || lTpResponse.Data == null)
                {
                    lResult.Error = lTpResponse == null ? "Null TP placement response." : (lTpResponse.Error == null ? "TP submission outcome unresolved." : lTpResponse.Error.Message);
                    return lResult;
                }

                lResult.OrderId = lTpResponse.Data.Id;

                TNearTpConditionalOrderLookupResult lConfirmTpLookup = await this.mGetNearTpConditionalOrderStatusAsync(symbol, clientOrderId);
                if (lConfirmTpLookup == null || !lConfirmTpLookup.QuerySucceeded || !lConfirmTpLookup.OrderFound || lConfirmTpLookup.Order == null)
                {
                    lResult.Error = "TP submitted but verification unresolved.";
                    return lResult;
                }

                var lVerifiedOrder = lConfirmTpLookup.Order;
                // The order's Price is compared as well, since the limit price is the one setting
                // this order type has that the stop-loss lacks.
                bool lConfigurationMatches =
                    lVerifiedOrder.Id == lTpResponse.Data.Id
                    && lVerifiedOrder.Status == AlgoOrderStatus.New
                    && lVerifiedOrder.Type == FuturesOrderType.TakeProfit
                    && lVerifiedOrder.Side == lTpSide
                    && lVerifiedOrder.PositionSide == PositionSide.Both
                    && lVerifiedOrder.ReduceOnly
                    && !lVerifiedOrder.ClosePosition
                    && lVerifiedOrder.Quantity == quantity
                    && lVerifiedOrder.Price == lNearTpLimitPrice
                    && lVerifiedOrder.TriggerPrice.HasValue == true
                    && lVerifiedOrder.TriggerPrice.Value == lNearTpTriggerPrice
                    && lVerifiedOrder.WorkingType == WorkingType.Mark;

                if (lConfigurationMatches == false)
                {
                    lResult.Error = "TP submitted but configuration verification failed.";
                    return lResult;
                }

                lResult.Success = true;
                lResult.RequiresRecovery = false;
                return lResult;
            }
            catch (Exception lEx)
            {
                // An exception at this point is handled like a failed read-back: the order may
                // exist, so recovery has to settle what actually happened.
                lResult.Error = $"TP submission outcome uncertain: {lEx.Message}";
                return lResult;
            }
        }
    }
}
