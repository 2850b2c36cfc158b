/*
 * Replaces the take-profit and stop-loss conditional orders on a Binance USD futures position so
 * they match the quantity that is still open. The method reads the live position and checks its
 * direction and size against the caller's figures. It confirms the original orders are still open
 * and have the expected shape, cancels them, and places replacements. It then re-reads the open
 * conditional orders to verify the replacements. Every early exit leaves RequiresRecovery true
 * with an Error message, and it relies on the class's client and GetFutureConditionalOrdersAsync.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Binance.Net;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Futures.Socket;

using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;

using MeldaNo.Logger;

using CryptoAuthenticationProvider = CryptoExchange.Net.Authentication.AuthenticationProvider;
using CryptoUpdateSubscription = CryptoExchange.Net.Objects.Sockets.UpdateSubscription;

namespace GallaVia
{
    public partial class TBinanceService
    {
        /// <summary>
        /// originalTp and originalSl are snapshots taken before the call, and isLong decides both
        /// the closing side and the expected sign of the position quantity.
        /// </summary>
        public async Task<TNearTpReconcileResult> ReconcileNearTpOrdersAsync(
string symbol,
BinanceFuturesConditionalOrder originalTp,
BinanceFuturesConditionalOrder originalSl,
decimal remainingQty,
bool isLong)
        {
            // RequiresRecovery starts true so that every early return reports the orders as
            // possibly unsettled. RemainingQty is later overwritten with the exchange's figure.
            TNearTpReconcileResult result = new TNearTpReconcileResult { RemainingQty = remainingQty, RequiresRecovery = true };
            if (originalTp == null || originalSl == null)
            {
                result.Error = "Original TP/SL snapshots missing.";
                return result;
            }

            if (originalTp.Id == originalSl.Id)
            {
                result.Error = "TP and SL have identical order IDs.";
                return result;
            }

            // Protective orders close the position, so they sit on the opposite side: a long needs
            // Sell orders and a short needs Buy.
            OrderSide side = isLong ? OrderSide.Sell : OrderSide.Buy;
            CryptoExchange.Net.Objects.WebCallResult<BinancePositionDetailsUsdt[]> positionsResult = await client.UsdFuturesApi.Account.GetPositionInformationAsync(symbol);
            if (!positionsResult.Success || positionsResult.Data == null)
            {
                result.Error = "Cannot verify Binance position.";
                return result;
            }

            // Summing every entry for the symbol gives one signed net quantity, positive for long
            // and negative for short; e.g. -0.5 yields actualQty 0.5 and counts as short.
            decimal signedQty = positionsResult.Data.Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
.Sum(p => p.Quantity);
            decimal actualQty = Math.Abs(signedQty);
            result.RemainingQty = actualQty;

            // A flat position skips the direction test, since zero has no sign.
            if (actualQty > 0m && ((signedQty > 0m) != isLong))
            {
                result.Error = "Position direction mismatch.";
                return result;
            }

            // The exchange amount must equal the caller's figure exactly; with remainingQty 0.3
            // and actualQty 0.25 the method stops before touching any order.
            if (actualQty != remainingQty)
            {
                result.Error = "Position quantity changed during reconciliation.";
                return result;
            }

            var conditionalResult = await GetFutureConditionalOrdersAsync(symbol);
            if (conditionalResult == null || !conditionalResult.Success || conditionalResult.Data == null)
            {
                result.Error = "Cannot retrieve conditional orders.";
                return result;
            }

            System.Collections.Generic.List<BinanceFuturesConditionalOrder> orders = conditionalResult.Data
.Where(o => string.Equals(o.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
.ToList();
            // Matching is by the snapshot IDs, so a missing ID means that order was filled,
            // cancelled or replaced after the snapshot was taken.
            BinanceFuturesConditionalOrder currentTp = orders.FirstOrDefault(o => o.Id == originalTp.Id);
            BinanceFuturesConditionalOrder currentSl = orders.FirstOrDefault(o => o.Id == originalSl.Id);
            if (currentTp == null || currentSl == null)
            {
                result.Error = "Original TP/SL changed or triggered.";
                return result;
            }

            // Both orders must be reduce-only on the closing side in one-way mode
            // (PositionSide.Both), with the TP a TakeProfit and the SL a StopMarket.
            if (currentTp.Side != side || currentSl.Side != side ||
                currentTp.PositionSide != PositionSide.Both || currentSl.PositionSide != PositionSide.Both ||
                !currentTp.ReduceOnly || !currentSl.ReduceOnly ||
                currentTp.Type != FuturesOrderType.TakeProfit || currentSl.Type != FuturesOrderType.StopMarket)
            {
                result.Error = "Original protective orders invalid.";
                return result;
            }

            // Reaching here with zero means remainingQty was also zero, so nothing is left to
            // protect and both orders are simply cancelled.
            if (actualQty == 0m)
            {
                var tpCancel = await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(originalTp.Id);
                var slCancel = await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(originalSl.Id);
                if (!tpCancel.Success || !slCancel.Success)
                {
                    result.Error = "Could not cancel all protective orders.";
                    return result;
                }
                result.Success = true;
                result.RequiresRecovery = false;
                return result;
            }

            // Prices come from the snapshots, not the live orders; a missing trigger becomes 0 and
            // is rejected below.
            decimal tpTrigger = originalTp.TriggerPrice ?? 0m;
            decimal slTrigger = originalSl.TriggerPrice ?? 0m;
            decimal tpPrice = originalTp.Price;
            if (tpTrigger <= 0m || slTrigger <= 0m || tpPrice <= 0m)
            {
                result.Error = "Invalid original TP/SL prices.";
                return result;
            }

            // Both cancels happen before any replacement is placed, with the TP cancelled first.
            // If the SL cancel then fails, the TP is already gone and the result stays flagged for
            // recovery.
            var cancelTpFirst = await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(originalTp.Id);
            if (!cancelTpFirst.Success)
            {
                result.Error = "Original TP cancellation failed.";
                return result;
            }

            var cancelSlSecond = await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(originalSl.Id);
            if (!cancelSlSecond.Success)
            {
                result.Error = "Original SL cancellation failed. Recovery required.";
                return result;
            }

            // The replacement TP keeps the snapshot's limit price and trigger but takes the
            // exchange quantity; the SL below is a market stop, so it is placed without a price.
            var createTp = await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
    symbol,
    side,
    ConditionalOrderType.TakeProfit,
    quantity: actualQty,
    price: tpPrice,
    positionSide: null,
    reduceOnly: true,
    stopPrice: tpTrigger,
    workingType: originalTp.WorkingType,
    closePosition: null);
            if (!createTp.Success || createTp.Data == null)
            {
                result.Error = "Replacement TP creation failed.";
                return result;
            }
            // The new TP ID is stored before the SL is attempted, so a caller handling an SL
            // failure still knows which replacement exists.
            result.NewTpOrderId = createTp.Data.Id;

            var createSl = await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
    symbol,
    side,
    ConditionalOrderType.StopMarket,
    quantity: actualQty,
    price: null,
    positionSide: null,
    reduceOnly: true,
    stopPrice: slTrigger,
    workingType: originalSl.WorkingType,
    closePosition: null);
            if (!createSl.Success || createSl.Data == null)
            {
                result.Error = "Replacement SL creation failed.";
                return result;
            }
            result.NewSlOrderId = createSl.Data.Id;

            var verification = await GetFutureConditionalOrdersAsync(symbol);
            if (verification == null || !verification.Success || verification.Data == null)
            {
                result.Error = "Cannot verify replacement protective orders.";
                return result;
            }

            // Unlike the earlier lookup, this list is not filtered by symbol; each check instead
            // compares Symbol itself with case-sensitive equality.
            System.Collections.Generic.List<BinanceFuturesConditionalOrder> replacements = verification.Data.ToList();
            // The TP must match on ID, side, mode, type, quantity, trigger and working type, so
            // any exchange rounding of quantity or trigger fails verification.
            bool hasTp = replacements.Any(o => o.Id == result.NewTpOrderId &&
                o.Symbol == symbol && o.Side == side && o.PositionSide == PositionSide.Both &&
                o.ReduceOnly && o.Type == FuturesOrderType.TakeProfit && !o.ClosePosition &&
                o.Quantity == actualQty && o.TriggerPrice == tpTrigger && o.WorkingType == originalTp.WorkingType);
            bool hasSl = replacements.Any(o => o.Id == result.NewSlOrderId &&
                o.Symbol == symbol && o.Side == side && o.PositionSide == PositionSide.Both &&
                o.Type == FuturesOrderType.StopMarket && !o.ClosePosition &&
                o.TriggerPrice == slTrigger && o.WorkingType == originalSl.WorkingType);

            if (!hasTp || !hasSl)
            {
                result.Error = "Replacement TP/SL verification failed.";
                return result;
            }

            // Recovery is cleared only after both replacements are found on the exchange.
            result.Success = true;
            result.RequiresRecovery = false;
            TLogger.mLog($"[NearTP] RECONCILED Symbol={symbol} " +
                $"RemainingQty={actualQty} NewTP={result.NewTpOrderId} NewSL={result.NewSlOrderId}");
            return result;
        }
    }
}
