/*
 * Opens a market futures position and then attaches take-profit and stop-loss conditional orders
 * that close it. It first fetches the symbol's lot step, minimum quantity and price tick, and uses
 * them to floor the quantity and round the trigger prices. After the market fill it asks whether
 * the account is in hedge mode and builds both closing orders to suit. Every exit, including a
 * caught exception, returns the same result object, with Success and Error set and any ids
 * gathered so far.
 */
using Binance.Net.Enums;
using Binance.Net.Interfaces.Clients.UsdFuturesApi;
using CryptoExchange.Net.Objects;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace GallaVia
{
    // publics
    public partial class TBinanceService
    {
        /// <summary>
        /// A takeProfitPrice or stopLossPrice of zero or less means that protective order is not
        /// placed.
        /// </summary>
        public async Task<TFuturesOpenResult> OpenFuturesPositionAsync(string symbol, bool isLong, decimal quantity, int leverage, decimal takeProfitPrice, decimal stopLossPrice)
        {
            // Pre-filled with the request so an early return still reports what was asked;
            // Quantity is later replaced by the executed quantity.
            TFuturesOpenResult outOpenResult = new TFuturesOpenResult
            {
                Symbol = symbol,
                IsLong = isLong,
                Quantity = quantity,
                Leverage = leverage,
                TakeProfitPrice = takeProfitPrice,
                StopLossPrice = stopLossPrice
            };

            // Errors from the constraint lookup, the hedge-mode query or the client calls are
            // caught below and become a failed result instead of propagating.
            try
            {
                (decimal stepSize, decimal minQty, decimal tickSize) outConstraints = await GetFuturesSymbolConstraintsAsync(symbol);

                decimal lotSize = outConstraints.stepSize;
                decimal minQtySymbol = outConstraints.minQty;
                decimal priceTickSize = outConstraints.tickSize;

                // Normalize quantity to exchange LOT_SIZE
                decimal normalizedQty = FloorToStep(quantity, lotSize);
                // Checked after flooring to the lot step, so a quantity like 0.0157 with step
                // 0.001 becomes 0.015, and a minQty of 0.02 then rejects it before any order is
                // sent.
                if (normalizedQty < minQtySymbol)
                {
                    outOpenResult.Success = false;
                    outOpenResult.Error = string.Format("Future Trade : Quantity {0} is below minQty {1} for {2}", normalizedQty, minQtySymbol, symbol);
                    return outOpenResult;
                }

                // Round TP and SL prices to comply
                decimal? normalizedTpPrice = null;
                decimal? normalizedSlPrice = null;
                // A long rounds TP up and SL down, and a short does the opposite, so each trigger
                // moves away from entry, never toward it; a long TP of 101.234 with tick 0.01
                // becomes 101.24.
                if (takeProfitPrice > 0) normalizedTpPrice = isLong ? CeilToStep(takeProfitPrice, priceTickSize) : FloorToStep(takeProfitPrice, priceTickSize);
                if (stopLossPrice > 0) normalizedSlPrice = isLong ? FloorToStep(stopLossPrice, priceTickSize) : CeilToStep(stopLossPrice, priceTickSize);

                // Apply the requested leverage for the symbol before opening
                var levRes = await client.UsdFuturesApi.Account.ChangeInitialLeverageAsync(symbol, leverage);
                if (!levRes.Success)
                {
                    outOpenResult.Success = false;
                    outOpenResult.Error = levRes.Error != null ? levRes.Error.Message : "Leverage change failed";
                    return outOpenResult;
                }

                // 1) Market open
                OrderSide smSide = isLong ? OrderSide.Buy : OrderSide.Sell;
                PositionSide? smOpenPosSide = await mIsHedgeModePosition() ? (isLong ? PositionSide.Long : PositionSide.Short) : (PositionSide?)null;

                // No price is passed because this is a market order.
                WebCallResult<Binance.Net.Objects.Models.Futures.BinanceUsdFuturesOrder> openRes = await client.UsdFuturesApi.Trading.PlaceOrderAsync(symbol: symbol,
                                                                                                                                                             side: smSide,
                                                                                                                                                             type: FuturesOrderType.Market,
                                                                                                                                                             quantity: normalizedQty,
                                                                                                                                                             positionSide: smOpenPosSide);

                // On failure nothing has been placed and no later order is attempted.
                if (!openRes.Success)
                {
                    outOpenResult.Success = false;
                    outOpenResult.Error = openRes.Error != null ? openRes.Error.Message : "Open order failed";
                    return outOpenResult;
                }

                Binance.Net.Objects.Models.Futures.BinanceUsdFuturesOrder openData = openRes.Data;
                // Falls back to the normalized quantity when the response reports zero, so the
                // closing orders still get a size.
                decimal executedQty = openData.Quantity > 0 ? openData.Quantity : normalizedQty;
                decimal avgPrice = openData.AveragePrice;

                outOpenResult.OpenOrderId = openData.Id;
                outOpenResult.EntryPrice = avgPrice;
                outOpenResult.Quantity = executedQty;

                // 2) Prepare TP/SL orders (reduce-only with quantity in one-way mode, ClosePosition = true in hedge mode)

                // reduce-only is not accepted in Hedge mode
                bool bHedgeMode = await mIsHedgeModePosition();

                // side to close
                OrderSide smCloseSide = (isLong ? OrderSide.Sell : OrderSide.Buy);
                // Stays null in one-way mode, so the parameter is left out of the request.
                PositionSide? smPosSide = null;
                if (bHedgeMode)
                {
                    smPosSide = (isLong ? Binance.Net.Enums.PositionSide.Long : Binance.Net.Enums.PositionSide.Short);
                }

                // TAKE PROFIT (only one of Quantity / ClosePosition may be set)
                if (normalizedTpPrice.HasValue && normalizedTpPrice.Value > 0)
                {
                    // One-way mode sends the executed quantity with reduceOnly true; hedge mode
                    // sends no quantity and uses closePosition true with the position side, so it
                    // closes that whole side.
                    WebCallResult<Binance.Net.Objects.Models.Futures.BinanceFuturesConditionalOrder> tpRes =
                        await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
                            symbol: symbol,
                            side: smCloseSide,
                            type: ConditionalOrderType.TakeProfitMarket,
                            quantity: bHedgeMode ? (decimal?)null : executedQty,
                            positionSide: smPosSide,                // set when hedge mode
                            reduceOnly: bHedgeMode ? (bool?)null : true,    // true when ONE-WAY
                            stopPrice: normalizedTpPrice.Value,
                            workingType: WorkingType.Mark,            // match SL
                            closePosition: bHedgeMode ? (bool?)true : null  // true when hedge mode
                        );

                    // Returning here skips the stop loss, while the open order id is already in
                    // the result.
                    if (!tpRes.Success)
                    {
                        outOpenResult.Success = false;
                        outOpenResult.Error = "TP failed: " + (tpRes.Error != null ? tpRes.Error.Message : "Unknown TP error");
                        return outOpenResult;
                    }

                    outOpenResult.TpOrderId = tpRes.Data.Id;
                }

                // STOP LOSS
                if (normalizedSlPrice.HasValue && normalizedSlPrice.Value > 0)
                {
                    // Identical to the TP call apart from the StopMarket type and the rounded SL
                    // trigger.
                    WebCallResult<Binance.Net.Objects.Models.Futures.BinanceFuturesConditionalOrder> slRes =
                        await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
                            symbol: symbol,
                            side: smCloseSide,
                            type: ConditionalOrderType.StopMarket,
                            quantity: bHedgeMode ? (decimal?)null : executedQty,
                            positionSide: smPosSide,                // set when hedge mode
                            reduceOnly: bHedgeMode ? (bool?)null : true,    // true when ONE-WAY
                            stopPrice: normalizedSlPrice.Value,
                            workingType: WorkingType.Mark,            // avoid spike issues
                            closePosition: bHedgeMode ? (bool?)true : null  // true when hedge mode
                        );

                    // If a take profit was placed, TpOrderId is already set when this failure
                    // returns.
                    if (!slRes.Success)
                    {
                        outOpenResult.Success = false;
                        outOpenResult.Error = "SL failed: " + (slRes.Error != null ? slRes.Error.Message : "Unknown SL error");
                        return outOpenResult;
                    }

                    outOpenResult.SlOrderId = slRes.Data.Id;
                }

                // Reached only when the market order and every requested protective order
                // succeeded; a skipped TP or SL leaves its id unset.
                outOpenResult.Success = true;
                return outOpenResult;
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; any ids assigned before the throw remain on
                // the result.
                outOpenResult.Success = false;
                outOpenResult.Error = ex.Message;
                return outOpenResult;
            }
        }
    }
}
