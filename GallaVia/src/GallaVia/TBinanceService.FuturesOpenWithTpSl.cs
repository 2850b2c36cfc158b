/*
 * Opens a futures position and attaches closing orders to it. The quantity and prices are first
 * rounded to the symbol's step and tick sizes. A limit order is tried just inside the current
 * price, and after a short wait the live position is checked; if nothing filled, that order is
 * cancelled and a market order is sent instead. From the position actually held, it places a
 * take-profit and a stop-market order on the closing side, adjusting them for hedge mode. An
 * exception after the open cancels any conditional orders already placed and closes the position,
 * and every outcome is returned in the result object rather than thrown.
 */
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using BridaVioNetLibrary;
using System;
using System.Threading.Tasks;

namespace GallaVia
{
    public partial class TBinanceService
    {
        /// <summary>
        /// A take-profit or stop-loss price of zero or less skips that order; leverage is only
        /// copied into the result here.
        /// </summary>
        public async Task<TFuturesOpenResult> OpenFuturesPositionWithTpSlAsync(string symbol, bool isLong, decimal quantity, int leverage, decimal takeProfitPrice, decimal stopLossPrice)
        {
            TFuturesOpenResult result = new TFuturesOpenResult
            {
                Symbol = symbol,
                IsLong = isLong,
                Quantity = quantity,
                Leverage = leverage,
                TakeProfitPrice = takeProfitPrice,
                StopLossPrice = stopLossPrice
            };
            // Kept outside the try so the catch block knows which conditional orders already exist
            // and must be cancelled.
            BinanceFuturesConditionalOrder tpOrder = null;
            BinanceFuturesConditionalOrder slOrder = null;
            bool openPlaced = false;

            try
            {
                var (stepSize, minQty, tickSize) = await GetFuturesSymbolConstraintsAsync(symbol);
                // Flooring never exceeds the requested size, e.g. 0.0157 with step 0.001 becomes
                // 0.015.
                decimal qty = FloorToStep(quantity, stepSize);
                if (qty < minQty)
                {
                    result.Success = false;
                    result.Error = $"Future Trade: Quantity {qty} < minQty {minQty} for {symbol}";
                    return result;
                }

                decimal? tp = null;
                decimal? sl = null;
                if (takeProfitPrice > 0m)
                {
                    // A long's take-profit rounds up and its stop-loss rounds down, so neither
                    // moves toward entry; a short does the reverse. With tick 0.1, a long
                    // take-profit of 30000.04 becomes 30000.1.
                    tp = isLong ? CeilToStep(takeProfitPrice, tickSize) : FloorToStep(takeProfitPrice, tickSize);
                }
                if (stopLossPrice > 0m)
                {
                    sl = isLong ? FloorToStep(stopLossPrice, tickSize) : CeilToStep(stopLossPrice, tickSize);
                }

                OrderSide openSide = isLong ? OrderSide.Buy : OrderSide.Sell;
                // 0.0001 is 0.01% of the price.
                decimal slippage = 0.0001m;

                decimal currentPrice = await mGetCurrentBtcPriceAsync(symbol);
                // The limit price sits on the passive side, e.g. a buy at 30000 with tick 0.1
                // gives 29997.0 and a sell gives 30003.0, so it may not fill at once.
                decimal limitPrice = openSide == OrderSide.Buy
                    ? FloorToStep(currentPrice * (1m - slippage), tickSize)
                    : CeilToStep(currentPrice * (1m + slippage), tickSize);

                // Hedge mode needs the position side named on the open orders.
                PositionSide? openPositionSide = await mIsHedgeModePosition() ? (isLong ? PositionSide.Long : PositionSide.Short) : (PositionSide?)null;
                var openResult = await client.UsdFuturesApi.Trading.PlaceOrderAsync(symbol, openSide, FuturesOrderType.Limit, qty, limitPrice, openPositionSide);
                if (!openResult.Success)
                {
                    result.Success = false;
                    result.Error = openResult.Error?.Message ?? "Open order failed";
                    return result;
                }

                openPlaced = true;
                // Gives the limit order 800 ms to fill before the position is read.
                await Task.Delay(800);

                var (positionAmt, entryPrice, _) = await GetCurrentPositionAsync(symbol);
                if (openResult.Data != null)
                {
                    result.OpenOrderId = openResult.Data.Id;
                }

                // A zero amount means nothing filled; a partial fill cancels the rest of the
                // order and continues with the filled amount.
                if (positionAmt == 0m)
                {
                    bool limitCancelled = false;
                    try
                    {
                        // Cancel exceptions are ignored; the position is read again after the
                        // cancel, and only a confirmed cancel with nothing filled goes to market.
                        var cancelResult = await client.UsdFuturesApi.Trading.CancelOrderAsync(symbol, openResult.Data.Id);
                        limitCancelled = cancelResult.Success;
                    }
                    catch
                    {
                    }

                    (positionAmt, entryPrice, _) = await GetCurrentPositionAsync(symbol);
                    if (limitCancelled && positionAmt == 0m)
                    {
                        var marketResult = await client.UsdFuturesApi.Trading.PlaceOrderAsync(symbol, openSide, FuturesOrderType.Market, qty, positionSide: openPositionSide);
                        if (!marketResult.Success)
                        {
                            result.Success = false;
                            result.Error = marketResult.Error?.Message ?? "Open order failed";
                            return result;
                        }

                        (positionAmt, entryPrice, _) = await GetCurrentPositionAsync(symbol);
                        if (marketResult.Data != null)
                        {
                            result.OpenOrderId = marketResult.Data.Id;
                        }
                    }
                }
                else
                {
                    try
                    {
                        await client.UsdFuturesApi.Trading.CancelOrderAsync(symbol, openResult.Data.Id);
                    }
                    catch
                    {
                    }
                    (positionAmt, entryPrice, _) = await GetCurrentPositionAsync(symbol);
                }

                // Only an amount on the requested side counts as an opened position (a short
                // reads negative).
                if (positionAmt == 0m || (positionAmt > 0m) != isLong)
                {
                    result.Success = false;
                    result.Error = "Open succeeded but position info not available.";
                    return result;
                }

                // Sizes the closing orders from the position actually held, falling back to the
                // rounded request if that is below the minimum.
                decimal closeQty = FloorToStep(Math.Abs(positionAmt), stepSize);
                if (closeQty < minQty)
                {
                    closeQty = qty;
                }
                result.Quantity = closeQty;
                result.EntryPrice = entryPrice;

                // In hedge mode the orders name the position side, omit a quantity and pass true
                // as the last argument; in one-way mode they carry closeQty instead.
                bool isHedgeMode = await mIsHedgeModePosition();
                OrderSide closeSide = isLong ? OrderSide.Sell : OrderSide.Buy;
                PositionSide? positionSide = null;
                if (isHedgeMode)
                {
                    positionSide = isLong ? PositionSide.Long : PositionSide.Short;
                }
                // Triggers compare against the contract price rather than the mark price.
                WorkingType workingType = WorkingType.Contract;

                if (tp.HasValue && tp.Value > 0m)
                {
                    decimal tpTrigger = tp.Value;
                    // The limit sits 0.01% past the trigger, e.g. a long trigger of 31000 with
                    // tick 0.1 gives 31003.1.
                    decimal tpOffset = 0.0001m;
                    decimal tpLimitPrice = isLong
                        ? CeilToStep(tpTrigger * (1m + tpOffset), tickSize)
                        : FloorToStep(tpTrigger * (1m - tpOffset), tickSize);

                    var tpResult = await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
                        symbol,
                        closeSide,
                        ConditionalOrderType.TakeProfit,
                        isHedgeMode ? (decimal?)null : closeQty,
                        tpLimitPrice,
                        positionSide,
                        null,
                        true,
                        null,
                        tp.Value,
                        null,
                        null,
                        workingType,
                        isHedgeMode ? true : (bool?)null);
                    if (!tpResult.Success)
                    {
                        // Throwing hands control to the catch block, which unwinds the open
                        // position.
                        throw new Exception("TP failed: " + (tpResult.Error?.Message ?? "Unknown TP error"));
                    }
                    tpOrder = tpResult.Data;
                    result.TpOrderId = tpOrder.Id;
                    result.TpClientOrderId = tpOrder.ClientOrderId;
                }

                if (sl.HasValue && sl.Value > 0m)
                {
                    // A stop-market order fills at market once triggered, so it needs no limit
                    // price.
                    var slResult = await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
                        symbol,
                        closeSide,
                        ConditionalOrderType.StopMarket,
                        isHedgeMode ? (decimal?)null : closeQty,
                        null,
                        positionSide,
                        null,
                        true,
                        null,
                        sl.Value,
                        null,
                        null,
                        workingType,
                        isHedgeMode ? true : (bool?)null);
                    if (!slResult.Success)
                    {
                        throw new Exception("SL failed: " + (slResult.Error?.Message ?? "Unknown SL error"));
                    }
                    slOrder = slResult.Data;
                    result.SlOrderId = slOrder.Id;
                    result.SlclientOrderId = slOrder.ClientOrderId;
                }

                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // The original failure message is reported first, followed by any cleanup failure.
                string cleanupError = "";
                try
                {
                    // Only ids above zero are cancelled.
                    if (tpOrder != null && tpOrder.Id > 0 && !(await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(tpOrder.Id)).Success)
                    {
                        cleanupError += " TP order not cancelled.";
                    }
                    if (slOrder != null && slOrder.Id > 0 && !(await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(slOrder.Id)).Success)
                    {
                        cleanupError += " SL order not cancelled.";
                    }
                    // Closes the position once an open order was placed, even when no
                    // conditional order was.
                    if (openPlaced && !await ClosePositionMarketAsync(symbol, isLong))
                    {
                        cleanupError += " Emergency close failed: the position may still be open.";
                    }
                }
                catch (Exception cleanupEx)
                {
                    cleanupError += " Cleanup failed (" + cleanupEx.Message + "): the position may still be open.";
                }

                result.Success = false;
                result.Error = ex.Message + cleanupError;
                return result;
            }
        }
    }
}
