/*
 * Opens a futures position and attaches exit orders in one async call, reporting each outcome
 * through a TFuturesOpenResult rather than by throwing. It reads the symbol's step size, minimum
 * quantity and tick size, and snaps the quantity and prices to them. It then opens with a limit
 * order that it polls through GetNetPositionAsync, falling back to a market order, and checks the
 * result again with GetCurrentPositionAsync. Exit orders are shaped by mIsHedgeModePosition.
 * Failures while placing exits are thrown into the catch, which cancels any exit already placed
 * and closes the position through ClosePositionMarketAsync.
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
        /// A takeProfitPrice or stopLossPrice of zero or below skips that exit order. Every path,
        /// including exceptions, returns a result with Success and Error set.
        /// </summary>
        public async Task<TFuturesOpenResult> mOpenMarketAsync(
             string symbol,
             bool isLong,
             decimal quantity,
             int leverage,
             decimal takeProfitPrice,
             decimal stopLossPrice)
        {
            // The result is pre-filled with the request, so an early failure still reports what
            // was asked for.
            var result = new TFuturesOpenResult
            {
                Symbol = symbol,
                IsLong = isLong,
                Quantity = quantity,
                Leverage = leverage,
                TakeProfitPrice = takeProfitPrice,
                StopLossPrice = stopLossPrice
            };

            // These are declared outside the try so the catch can cancel whichever exit orders
            // were already accepted.
            BinanceFuturesConditionalOrder? tpOrder = null;
            BinanceFuturesConditionalOrder? slOrder = null;
            bool openOrderPlaced = false;

            try
            {
                var (stepSize, minQty, tickSize) = await GetFuturesSymbolConstraintsAsync(symbol);

                decimal qty = FloorToStep(quantity, stepSize);
                // The check runs on the snapped quantity, before any order is sent, so a size that
                // is too small never reaches the exchange.
                if (qty < minQty)
                {
                    result.Success = false;
                    result.Error = $"Future Trade: Quantity {qty} < minQty {minQty} for {symbol}";
                    return result;
                }

                // 1) Round TP/SL prices to tickSize
                // LONG:  TP > entry (ceil), SL < entry (floor)
                // SHORT: TP < entry (floor), SL > entry (ceil)
                decimal? tpRounded = null;
                decimal? slRounded = null;

                // Rounding runs in the direction that keeps each price on its side of the entry,
                // as the comment above gives.
                if (takeProfitPrice > 0)
                {
                    decimal tp = isLong
                        ? CeilToStep(takeProfitPrice, tickSize)
                        : FloorToStep(takeProfitPrice, tickSize);
                    tpRounded = tp;
                }

                if (stopLossPrice > 0)
                {
                    decimal sl = isLong
                        ? FloorToStep(stopLossPrice, tickSize)
                        : CeilToStep(stopLossPrice, tickSize);
                    slRounded = sl;
                }

                // Apply the requested leverage for the symbol before opening
                var levResp = await client.UsdFuturesApi.Account.ChangeInitialLeverageAsync(symbol, leverage);
                if (!levResp.Success)
                {
                    result.Success = false;
                    result.Error = levResp.Error?.Message ?? "Leverage change failed";
                    return result;
                }

                // 2) PLACE OPEN FIRST
                // LIMIT slightly away from the current price, check a few times for a fill.
                // If not filled -> cancel the limit and open at MARKET.

                var openSide = isLong ? OrderSide.Buy : OrderSide.Sell;
                // For example, at a current price of 50000 a buy limit starts from 50000 × 0.9998
                // = 49990, and a sell limit starts from 50010, before tick rounding.
                var priceOffset = 0.0002m;                    // 0.02 % away from the current price

                // ---------------- OPEN (LIMIT, check for fill) ----------------
                decimal curPx = await mGetCurrentBtcPriceAsync(symbol);

                // Limit price = current price -/+ priceOffset, rounded to tickSize
                decimal limitPx = (openSide == OrderSide.Buy)
                    ? FloorToStep(curPx * (1m - priceOffset), tickSize) // BUY: below current price
                    : CeilToStep(curPx * (1m + priceOffset), tickSize);  // SELL: above current price

                // Hedge mode needs the position side named on the open orders.
                PositionSide? openPosSide = await mIsHedgeModePosition() ? (isLong ? PositionSide.Long : PositionSide.Short) : (PositionSide?)null;

                // Place LIMIT
                var limitResp = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                    symbol: symbol,
                    side: openSide,
                    type: FuturesOrderType.Limit,
                    quantity: qty,
                    price: limitPx,
                    positionSide: openPosSide,
                    timeInForce: TimeInForce.GoodTillCanceled
                );

                // A rejected limit order means nothing is open yet, so the method returns without
                // any cleanup.
                if (!limitResp.Success)
                {
                    result.Success = false;
                    result.Error = limitResp.Error?.Message ?? "Open limit failed";
                    return result;
                }
                else
                {
                    openOrderPlaced = true;
                    // If Data is null, OpenOrderId keeps its default, and the later best-effort
                    // cancel gets that value.
                    if (limitResp.Data != null)
                    {
                        result.OpenOrderId = limitResp.Data.Id;
                    }
                }

                // Check if it got filled immediately (or shortly after)
                (decimal net, decimal entryPrice) netPos = (0m, 0m);
                bool filled = false;
                // The position is polled three times, 350 ms apart, so about 1.05 s at most. A
                // partial fill with the right sign already counts as filled.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    await Task.Delay(350);
                    netPos = await GetNetPositionAsync(symbol);
                    // A non-zero net position with the wrong sign is not treated as filled, so it
                    // leads to the market fallback.
                    if (netPos.net != 0m && Math.Sign(netPos.net) == (isLong ? 1 : -1))
                    {
                        filled = true;
                        break;
                    }
                }

                // ---------------- OPEN FALLBACK (guaranteed fill) ----------------------
                // Cancel remaining limit first (best-effort), then MARKET fill if still no position.
                {
                    // best effort cancel
                    try { await client.UsdFuturesApi.Trading.CancelOrderAsync(symbol, result.OpenOrderId); } catch { /* ignore cancel errors */ }

                    netPos = await GetNetPositionAsync(symbol);
                    filled = netPos.net != 0m && Math.Sign(netPos.net) == (isLong ? 1 : -1);
                }

                if (!filled)
                {
                    // The market order reuses the snapped qty. It runs after a cancel whose errors
                    // are ignored, and only when the position read after that cancel shows no fill.
                    var mktOpen = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                        symbol: symbol,
                        side: openSide,
                        type: FuturesOrderType.Market,
                        quantity: qty,
                        positionSide: openPosSide
                    );

                    // A rejected market order also returns early, reporting the error message.
                    if (!mktOpen.Success)
                    {
                        result.Success = false;
                        result.Error = mktOpen.Error?.Message ?? "Open market failed";
                        return result;
                    }
                    else
                    {
                        if (mktOpen.Data != null)
                        {
                            result.OpenOrderId = mktOpen.Data.Id;
                        }
                    }

                    // Wait a bit and read net position
                    await Task.Delay(250);
                    // After the market order there is only one read, after 250 ms, and no retry
                    // loop.
                    netPos = await GetNetPositionAsync(symbol);

                    if (netPos.net == 0m)
                    {
                        result.Success = false;
                        result.Error = "Open succeeded but position not found.";
                        return result;
                    }

                    bool sideIsLong = netPos.net > 0m;
                    // netPos.net is non-zero here, so its sign decides the side that is compared
                    // with the requested direction.
                    if (sideIsLong != isLong)
                    {
                        result.Success = false;
                        result.Error = $"Open succeeded but position direction mismatch (net {(sideIsLong ? "LONG" : "SHORT")}).";
                        return result;
                    }
                }

                // At this point, position should exist (filled via limit or market).
                // Use the last read net position for quantity and entry price.
                {
                    // The quantity comes from the exchange's net position, snapped to stepSize. If
                    // that falls below minQty, the requested qty is used instead.
                    decimal actualQty = FloorToStep(Math.Abs(netPos.net), stepSize);
                    if (actualQty < minQty) actualQty = qty; // fallback
                    result.Quantity = actualQty;

                    // The entry price is taken from the last net-position read, whether that came
                    // from the polling loop or from the market fallback.
                    result.EntryPrice = netPos.entryPrice;
                }

                // This is a second, separate check that compares both size and direction before
                // any exit order is placed.
                var pos = await GetCurrentPositionAsync(symbol);

                if (pos.quantity == 0 || pos.isLong != isLong)
                {
                    result.Success = false;
                    result.Error = $"Open position verification failed. Expected={(isLong ? "LONG" : "SHORT")}, " +
                                   $"ActualQty={pos.quantity}, ActualSide={(pos.isLong ? "LONG" : "SHORT")}";
                    return result;
                }

                // This quantity is sent with the exit orders only in one-way mode. In hedge mode
                // closePosition is used instead.
                decimal posQty2 = result.Quantity;

                // 3) PLACE TP/SL, but if either fails -> close position and return FAIL

                bool hedge = await mIsHedgeModePosition();

                // Exitseite = Gegenseite
                var side = isLong ? OrderSide.Sell : OrderSide.Buy;

                // positionSide stays null in one-way mode. In hedge mode it names the side to
                // close: Long for a long entry, Short for a short one.
                PositionSide? psOut = null;
                if (hedge)
                    psOut = isLong ? PositionSide.Long : PositionSide.Short; // Close LONG = PositionSide.Long

                // Triggers compare against the contract price rather than the mark price.
                var wt = WorkingType.Contract;

                // TP: LIMIT (one-way) or MARKET with closePosition (hedge)
                if (tpRounded.HasValue && tpRounded.Value > 0)
                {
                    // 0.01% über/unter TP korrigieren
                    decimal tpCorr = 0.0001m; // 0.01 %
                    
                    // For example, a long take-profit at 60000 gets a limit price of 60000 ×
                    // 1.0001 = 60006, ceiled to the tick. A short take-profit at 60000 gets 59994,
                    // floored.
                    decimal tpAggressive = isLong
                        ? CeilToStep(tpRounded.Value * (1m + tpCorr), tickSize)  // LONG: TP etwas höher
                        : FloorToStep(tpRounded.Value * (1m - tpCorr), tickSize); // SHORT: TP etwas tiefer

                    // In hedge mode the order is a market take-profit with closePosition, and no
                    // quantity, price or reduceOnly. In one-way mode it is a limit take-profit
                    // with reduceOnly, posQty2 and tpAggressive, triggered at tpRounded.
                    var tpResp = await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
                        symbol: symbol,
                        side: side,
                        type: hedge ? ConditionalOrderType.TakeProfitMarket : ConditionalOrderType.TakeProfit,
                        quantity: hedge ? (decimal?)null : posQty2,
                        price: hedge ? (decimal?)null : tpAggressive,
                        positionSide: psOut,
                        reduceOnly: hedge ? (bool?)null : true,
                        stopPrice: tpRounded.Value,          // normales stopPrice
                        workingType: wt,
                        closePosition: hedge ? true : (bool?)null
                    );

                    // Throwing instead of returning sends control to the catch, so the open
                    // position gets closed.
                    if (!tpResp.Success)
                        throw new Exception("TP failed: " + (tpResp.Error?.Message ?? "Unknown TP error"));

                    // The order is stored before the stop-loss is tried, so a later stop-loss
                    // failure can cancel this take-profit.
                    tpOrder = tpResp.Data;
                    result.TpOrderId = tpOrder.Id;
                    result.TpClientOrderId = tpOrder.ClientOrderId;
                }

                // SL: STOP_MARKET, in hedge mode close the whole side via closePosition
                if (slRounded.HasValue && slRounded.Value > 0)
                {
                    // The stop-loss is always a market stop, so no limit price is sent. Its
                    // quantity and side rules match the take-profit.
                    var slResp = await client.UsdFuturesApi.Trading.PlaceConditionalOrderAsync(
                        symbol: symbol,
                        side: side,
                        type: ConditionalOrderType.StopMarket,
                        quantity: hedge ? (decimal?)null : posQty2,
                        positionSide: psOut,                    // in hedge close the whole LONG/SHORT side
                        reduceOnly: hedge ? (bool?)null : true,
                        stopPrice: slRounded.Value,             // Trigger
                        workingType: wt,
                        closePosition: hedge ? true : (bool?)null
                    );

                    // If this fails, the catch cancels the take-profit placed above and closes the
                    // position.
                    if (!slResp.Success)
                        throw new Exception("SL failed: " + (slResp.Error?.Message ?? "Unknown SL error"));

                    slOrder = slResp.Data;
                    result.SlOrderId = slOrder.Id;
                    result.SlclientOrderId = slOrder.ClientOrderId;
                }

                // Success is reached only when every requested exit order was accepted. An exit
                // whose price was zero or below was simply never placed.
                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // Emergency cleanup: try cancel any remaining protective orders and close position
                string cleanupError = "";
                try
                {
                    if (openOrderPlaced)
                    {
                        try { await client.UsdFuturesApi.Trading.CancelOrderAsync(symbol, result.OpenOrderId); } catch { }
                    }

                    // The Id > 0 guard skips orders that came back without a usable id.
                    if (tpOrder != null && tpOrder.Id > 0 && !(await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(tpOrder.Id)).Success)
                        cleanupError += " TP order not cancelled.";

                    if (slOrder != null && slOrder.Id > 0 && !(await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(slOrder.Id)).Success)
                        cleanupError += " SL order not cancelled.";

                    // The position is closed even if no exit order was placed, once an open order was sent.
                    if (openOrderPlaced && !await ClosePositionMarketAsync(symbol, isLong))
                        cleanupError += " Emergency close failed: the position may still be open.";
                }
                catch (Exception cleanupEx) { cleanupError += " Cleanup failed (" + cleanupEx.Message + "): the position may still be open."; }

                // Error carries the message of the exception that started the cleanup, followed by
                // any cleanup failure.
                result.Success = false;
                result.Error = ex.Message + cleanupError;
                return result;
            }
        }
    }
}
