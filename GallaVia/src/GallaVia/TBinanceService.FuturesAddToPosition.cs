/*
 * Adds quantity to an open Binance USD-M futures position in the same direction, then rebuilds its
 * take-profit and stop-loss orders for the new size. Quantity and prices are first rounded to the
 * symbol's step and tick sizes. The request is rejected when no position exists or its direction
 * differs from the signal. A limit order slightly better than the market is tried, and the
 * position is polled up to three times; then the limit is cancelled and a market order is sent
 * for the part it did not fill. Old conditional TP/SL orders are then replaced, and any exception
 * after the limit order is sent closes the whole position at market.
 */
using System;
using System.Threading.Tasks;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Interfaces;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using MeldaNo;

namespace GallaVia
{
    /// <summary>
    ///  Wrapper class for binanceService.
    /// </summary>
    public partial class TBinanceService
    {
        /// <summary>
        /// Adds quantity to an existing futures position in the same direction (scale-in).
        /// A limit order slightly away from the current price is tried first; if it does not fill,
        /// it is cancelled and a market order for the unfilled quantity is sent. Afterwards the old
        /// TP/SL orders are cancelled and recreated for the updated position size.
        /// </summary>
        public async Task<TFuturesOpenResult> ProcessOpenFuturesPositionAsync(
    string symbol,
    bool isLong,
    decimal addQuantity,
    int leverage,
    decimal takeProfitPrice,
    decimal stopLossPrice)
        {
            // Pre-filled with the request values so every early return carries them. On success,
            // Quantity and EntryPrice are overwritten with the real position's values.
            TFuturesOpenResult openResult = new()
            {
                Symbol = symbol,
                IsLong = isLong,
                Quantity = addQuantity,
                Leverage = leverage,
                TakeProfitPrice = takeProfitPrice,
                StopLossPrice = stopLossPrice
            };

            // Declared outside the try so the catch block can cancel a TP or SL that was already
            // placed before the failure.
            BinanceFuturesConditionalOrder tpConditionalOrder = null;
            BinanceFuturesConditionalOrder slConditionalOrder = null;
            bool orderSent = false;

            try
            {
                var constraints = await GetFuturesSymbolConstraintsAsync(symbol);
                decimal instMinQty = constraints.minQty;
                decimal instStepSize = constraints.stepSize;
                decimal tickSize = constraints.tickSize;
                // Floors the requested size so it never exceeds what was asked. For example,
                // 0.0157 with step 0.001 becomes 0.015, which is then checked against minQty.
                decimal entryQty = FloorToStep(addQuantity, instStepSize);

                if (entryQty < instMinQty)
                {
                    openResult.Success = false;
                    openResult.Error = $"Scale-in: Quantity {entryQty} < minQty {instMinQty} for {symbol}";
                    return openResult;
                }

                // NetQty is signed: positive means long, negative means short, and zero means
                // there is no position to scale into.
                var ResultNetPos = await GetNetPositionAsync(symbol);
                decimal netPositionContracts = ResultNetPos.qty;
                if (netPositionContracts == 0m)
                {
                    openResult.Success = false;
                    openResult.Error = $"Scale-in blocked: no open position found for {symbol}.";
                    return openResult;
                }

                bool currentStateIsLong = netPositionContracts > 0m;
                if (currentStateIsLong != isLong)
                {
                    openResult.Success = false;
                    openResult.Error = $"Scale-in blocked: existing position is {(currentStateIsLong ? "LONG" : "SHORT")}, signal is {(isLong ? "LONG" : "SHORT")}.";
                    return openResult;
                }

                decimal? roundedTpPrice = null;
                decimal? roundedSlPrice = null;

                if (takeProfitPrice > 0)
                {
                    // Both TP and SL are rounded away from the current price so rounding never
                    // tightens them. For a long with tick 0.1, TP 100.23 becomes 100.3 and SL
                    // 95.07 becomes 95.0; a short mirrors this.
                    roundedTpPrice = isLong ? CeilToStep(takeProfitPrice, tickSize) : FloorToStep(takeProfitPrice, tickSize);
                }

                if (stopLossPrice > 0)
                {
                    roundedSlPrice = isLong ? FloorToStep(stopLossPrice, tickSize) : CeilToStep(stopLossPrice, tickSize);
                }

                // Exceptions from the leverage change are swallowed and its result is not checked,
                // so the order goes ahead at whatever leverage the account already has.
                try
                {
                    await client.UsdFuturesApi.Account.ChangeInitialLeverageAsync(symbol, leverage);
                }
                catch
                {
                }
                bool isHedge = await mIsHedgeModePosition();

                OrderSide limitOrderSide = isLong ? OrderSide.Buy : OrderSide.Sell;
                OrderSide exitOrderSide = isLong ? OrderSide.Sell : OrderSide.Buy;
                // Hedge mode needs the Long or Short side named on each order; in one-way mode
                // this stays null.
                PositionSide? positionSide = isHedge ? (isLong ? PositionSide.Long : PositionSide.Short) : null;

                decimal limitOffsetRatio = 0.0002m; // 0.020%
                decimal currentPrice = await mGetCurrentBtcPriceAsync(symbol);

                // A buy is priced below the market and a sell above it, both moved outward by
                // rounding. For example, at 60000 a buy becomes 59988.0 and a sell becomes 60012.0
                // with tick 0.1.
                decimal limitPrice = limitOrderSide == OrderSide.Buy ? FloorToStep(currentPrice * (1 - limitOffsetRatio), tickSize) : CeilToStep(currentPrice * (1 + limitOffsetRatio), tickSize);

                orderSent = true;
                var limitResult = await client.UsdFuturesApi.Trading.PlaceOrderAsync( symbol, limitOrderSide, FuturesOrderType.Limit, quantity: entryQty, price: limitPrice, positionSide: positionSide, timeInForce: TimeInForce.GoodTillCanceled);

                // A rejected limit order has not changed the position, so the method returns
                // without closing anything.
                if (!limitResult.Success)
                {
                    openResult.Success = false;
                    openResult.Error = limitResult.Error?.Message ?? "Scale-in limit order failed.";
                    return openResult;
                }

                if (limitResult.Data != null)
                {
                    openResult.OpenOrderId = limitResult.Data.Id;
                }

                bool limitFilled = false;

                var netPosNow = ResultNetPos;
                // The position must reach the old size plus entryQty, less two steps. For example,
                // old 0.050, entryQty 0.015 and step 0.001 give expected 0.065, so any size of 0.063
                // or more counts as filled.
                decimal expectedPosQty = Math.Abs(netPositionContracts) + entryQty;
                decimal minNewQtyTolerance = instStepSize * 2m;

                // Polls three times, 350 ms apart (about 1.05 s in total), before the fill is
                // treated as missing.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    await Task.Delay(350);

                    netPosNow = await GetNetPositionAsync(symbol);

                    if (netPosNow.qty != 0m)
                    {
                        bool nowIsLong = netPosNow.qty > 0m;
                        decimal nowAbs = Math.Abs(netPosNow.qty);

                        if (nowIsLong == isLong && nowAbs >= expectedPosQty - minNewQtyTolerance)
                        {
                            limitFilled = true;
                            break;
                        }
                    }
                }

                // Cancel limit and use market for the unfilled quantity. A fill within the
                // tolerance may leave part of the limit open, so it is cancelled as well.
                {
                    // Cancels the limit by the id stored from its result. If the cancel does not
                    // succeed and the position has not grown enough, no market order is sent.
                    bool cancelOk = false;
                    decimal marketQty = limitFilled ? 0m : entryQty;
                    try
                    {
                        var cancelResult = await client.UsdFuturesApi.Trading.CancelOrderAsync(symbol, orderId: openResult.OpenOrderId );
                        cancelOk = cancelResult.Success;
                        if (cancelOk && cancelResult.Data != null)
                        {
                            marketQty = FloorToStep(entryQty - cancelResult.Data.QuantityFilled, instStepSize);
                        }
                    }
                    catch
                    {
                    }

                    if (!cancelOk && !limitFilled)
                    {
                        throw new Exception("Scale-in limit order could not be cancelled.");
                    }

                    // Sends the unfilled part of the rounded entry quantity, with no price, on
                    // the same side and position side.
                    if (marketQty >= instMinQty)
                    {
                        var marketResult = await client.UsdFuturesApi.Trading.PlaceOrderAsync( symbol, limitOrderSide, FuturesOrderType.Market, quantity: marketQty, positionSide: positionSide );

                        if (!marketResult.Success)
                        {
                            openResult.Success = false;
                            openResult.Error = marketResult.Error?.Message ?? "Scale-in market order failed.";
                            return openResult;
                        }

                        if (marketResult.Data != null)
                        {
                            openResult.OpenOrderId = marketResult.Data.Id;
                        }
                    }

                    // Gives the fill a short time to appear before the position is read. Only its
                    // presence and direction are checked here, not its size.
                    await Task.Delay(250);

                    netPosNow = await GetNetPositionAsync(symbol);
                    if (netPosNow.qty == 0m)
                    {
                        openResult.Success = false;
                        openResult.Error = "Scale-in succeeded but position not found.";
                        return openResult;
                    }

                    bool nowIsLong = netPosNow.qty > 0m;
                    if (nowIsLong != isLong)
                    {
                        openResult.Success = false;
                        openResult.Error = $"Scale-in succeeded but position direction mismatch: net {(nowIsLong ? "LONG" : "SHORT")}.";
                        return openResult;
                    }
                }

                // Sync opened result to actual
                decimal openedAbsQty = FloorToStep(Math.Abs(netPosNow.qty), instStepSize);

                // The reported Quantity is the whole position size after scaling in, floored to
                // the step, not only the added amount.
                if (openedAbsQty < instMinQty)
                {
                    openResult.Success = false;
                    openResult.Error = "Scale-in succeeded but updated position qty is below minQty.";
                    return openResult;
                }

                openResult.Quantity = openedAbsQty;
                openResult.EntryPrice = netPosNow.entry;

                // Cancel all existing open conditional TP/SL orders.
                try
                {
                    // Fails in one step, so any exception leaves old exit orders possibly still
                    // sized for the smaller position; the handler below closes the position at
                    // market and ignores errors from that close.
                    await mCancelOpenConditionalTpSlAsync(symbol);
                }
                catch (Exception cancelEx)
                {
                    try
                    {
                        await ClosePositionMarketAsync(symbol, isLong);
                    }
                    catch
                    {
                    }

                    openResult.Success = false;
                    openResult.Error = "Scale-in executed, but failed to cancel old TP/SL. Position closed for safety. " + cancelEx.Message;
                    return openResult;
                }

                // Placeholders only: each result is read inside the branch that assigns it.
                WebCallResult<BinanceFuturesConditionalOrder> tpConditionalResult = default!;
                WebCallResult<BinanceFuturesConditionalOrder> slConditionalResult = default!;

                // Contract triggers on the last traded price rather than the mark price.
                WorkingType workingType = WorkingType.Contract;

                // Take profit order - Recreate new one
                if (roundedTpPrice.HasValue && roundedTpPrice.Value > 0)
                {
                    decimal tpPrice = roundedTpPrice.Value;

                    // tolerance to tick around tick
                    decimal tolTicks = 0.0001m;

                    // The TP limit price sits about 0.01% beyond the trigger and is rounded
                    // outward. For a long at trigger 100.3 with tick 0.1, 100.31003 becomes 100.4.
                    decimal tpLimitPrice = isLong ? CeilToStep(tpPrice * (1 + tolTicks), tickSize) : FloorToStep(tpPrice * (1 - tolTicks), tickSize);

                    // In hedge mode the order closes the whole position with no quantity or
                    // reduceOnly. In one-way mode it carries the full position quantity with
                    // reduceOnly true.
                    tpConditionalResult = await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync( symbol, exitOrderSide, ConditionalOrderType.TakeProfit,
                                                // Hedge mode supports closePosition without quantity
                                                quantity: isHedge ? null : openedAbsQty,
                                                price: tpLimitPrice, positionSide: positionSide, reduceOnly: isHedge ? null : true,
                                                stopPrice: tpPrice, workingType: workingType, closePosition: isHedge ? true : null);

                    // Throwing sends control to the outer catch, which cancels any placed exit
                    // orders and closes the position.
                    if (!tpConditionalResult.Success)
                    {
                        // Important: if TP is missing after increasing position size,
                        // protect risk by closing whole position.
                        throw new Exception("Scale-in TP recreation failed: " + (tpConditionalResult.Error?.Message ?? "Unknown TP error"));
                    }

                    tpConditionalOrder = tpConditionalResult.Data;

                    openResult.TpOrderId = tpConditionalOrder.Id;
                    openResult.TpClientOrderId = tpConditionalOrder.ClientOrderId;
                }

                // Stop loss order - Recreate new one
                if (roundedSlPrice.HasValue && roundedSlPrice.Value > 0)
                {
                    // A stop-market order that carries only a trigger price, with the same hedge
                    // and one-way split as the TP.
                    slConditionalResult = await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync( symbol, exitOrderSide, ConditionalOrderType.StopMarket,
                                        quantity: isHedge ? null : openedAbsQty,
                                        stopPrice: roundedSlPrice.Value, positionSide: positionSide,
                                        workingType: workingType, reduceOnly: isHedge ? null : true, closePosition: isHedge ? true : null);

                    if (!slConditionalResult.Success)
                    {
                        // If this fails after the TP was placed, the outer catch cancels that TP
                        // by its id before closing.
                        throw new Exception("Scale-in SL recreation failed: " + (slConditionalResult.Error?.Message ?? "Unknown SL error"));
                    }

                    slConditionalOrder = slConditionalResult.Data;

                    openResult.SlOrderId = slConditionalOrder.Id;
                    openResult.SlclientOrderId = slConditionalOrder.ClientOrderId;
                }

                // Reached only after every step has passed. A TP or SL is missing only when its
                // input price was zero or below.
                openResult.Success = true;
                return openResult;
            }
            catch (Exception ex)
            {
                // The returned Error carries the original exception's message, followed by any
                // cleanup failure.
                string cleanupError = "";
                try
                {
                    if (tpConditionalOrder != null && tpConditionalOrder.Id > 0L && !(await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(tpConditionalOrder.Id)).Success)
                    {
                        cleanupError += " TP order not cancelled.";
                    }

                    if (slConditionalOrder != null && slConditionalOrder.Id > 0L && !(await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(slConditionalOrder.Id)).Success)
                    {
                        cleanupError += " SL order not cancelled.";
                    }

                    // The position is closed only once an order has been sent.
                    if (orderSent && !await ClosePositionMarketAsync(symbol, isLong))
                    {
                        cleanupError += " Emergency close failed: the position may still be open.";
                    }
                }
                catch (Exception cleanupEx)
                {
                    cleanupError += " Cleanup failed (" + cleanupEx.Message + "): the position may still be open.";
                }

                openResult.Success = false;
                openResult.Error = ex.Message + cleanupError;
                return openResult;
            }
        }
    }
}
