/*
 * Wraps a single Binance client for USD futures and spot trading. Futures income history is
 * fetched page by page: a cursor moves past the newest timestamp of each page (a full page restarts
 * at it) until the range is used up, and one variant also splits the range into seven-day windows
 * and removes duplicates.
 * Futures entry methods set leverage, send a market order, then add take-profit and stop-loss
 * triggers on the opposite side, and stop at the first failure. Spot market buys and sells look up
 * a price, turn a USDT amount into a valid quantity, send the order and record every attempt
 * through the passed trade manager. The _has_insuficient_balance flag is shared between buy calls
 * and suppresses repeated failure records.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects.Models;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Spot;
using Binance.Net.Objects.Models.Spot.Socket;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects.Sockets;
using Logger = MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GallaVia
{
    public partial class TBinanceService
    {

        /// <summary>
        /// Walks the range one window at a time, each at most seven days. Inside a window it pages
        /// with a cursor, then merges, deduplicates and sorts everything by timestamp. For a
        /// ten-day range it asks for [start, start+7d] and then [start+7d+1ms, end].
        /// </summary>
        public async Task<List<BinanceFuturesIncomeHistory>> mGetAllIncomeAsyncOldNew2(
            IncomeType type,
            DateTime startUtc,
            DateTime endUtc,
            CancellationToken ct)
        {
            // A page shorter than this limit does not end the window. The next request from the
            // moved cursor comes back empty and triggers the break, so each window costs at least
            // one extra call.
            const int limit = 1000;
            var all = new List<BinanceFuturesIncomeHistory>();

            // Edge cases
            if (startUtc >= endUtc)
                return all;

            // Binance requires: endTime - startTime <= 7 days for this endpoint
            var window = TimeSpan.FromDays(7);

            // Each new window starts 1 ms after the previous window's end, so the windows never
            // overlap.
            var rangeStart = startUtc;

            while (rangeStart < endUtc)
            {
                ct.ThrowIfCancellationRequested();

                // compute this big range end, capped at endUtc and 7 days
                var rangeEnd = rangeStart.Add(window);
                // Only the last window can be shorter than seven days. In the ten-day example it
                // spans about three days.
                if (rangeEnd > endUtc)
                    rangeEnd = endUtc;

                // The cursor restarts at each window's start and never runs past rangeEnd, so
                // paging stays inside the current window.
                var cursor = rangeStart;

                while (cursor < rangeEnd)
                {
                    ct.ThrowIfCancellationRequested();

                    // A null symbol asks for income across all symbols, filtered only by the
                    // income type string.
                    var result = await client.UsdFuturesApi.Account.GetIncomeHistoryAsync(
                        symbol: null,
                        incomeType: IncomeTypeHelper.ToApiString(type),
                        startTime: cursor,
                        endTime: rangeEnd,   // <-- IMPORTANT: never exceed the 7-day cap
                        limit: limit,
                        ct: ct
                    );

                    // A failure in any window throws, and every record collected so far is lost.
                    // The message carries the failing window bounds in round-trip "O" format.
                    if (!result.Success)
                    {
                        // Make the real rejection reason visible in the exception text
                        throw new InvalidOperationException(
                            "IncomeHistory failed. " +
                            $"Type={type}, " +
                            $"Start={cursor:O}, " +
                            $"End={rangeEnd:O}, " +
                            $"Error={result.Error}");
                    }

                    // A null Data is treated as an empty page, which ends paging for this window
                    // only.
                    var page = result.Data?.ToList() ?? new List<BinanceFuturesIncomeHistory>();
                    if (page.Count == 0)
                        break;

                    all.AddRange(page);

                    var maxTs = page.Max(x => x.Timestamp);
                    // Without this stop the loop could repeat the same request forever. That
                    // happens when every returned record has a timestamp at or before the cursor.
                    if (maxTs <= cursor)
                        break;

                    // Move cursor past last record. A full page restarts at its last timestamp so
                    // further records sharing it are fetched; the deduplication below drops repeats.
                    cursor = page.Count >= limit ? maxTs : maxTs.AddMilliseconds(1);
                }

                // Move to next 7-day window
                rangeStart = rangeEnd.AddMilliseconds(1);
            }

            // Records that match on all five key fields are counted once, and the first one seen
            // is kept. This absorbs the overlap between pages that share a boundary timestamp.
            return all
                .GroupBy(x => new { x.Timestamp, x.Income, x.Asset, x.Symbol, x.IncomeType })
                .Select(g => g.First())
                .OrderBy(x => x.Timestamp)
                .ToList();
        }

        /// <summary>
        /// Pages the whole range with one cursor and a single endTime of endUtc. There is no window
        /// split, no deduplication and no sorting, so records come back in the order the pages
        /// arrived.
        /// </summary>
        public async Task<List<BinanceFuturesIncomeHistory>> mGetAllIncomeAsyncOldNew(IncomeType type, DateTime startUtc, DateTime endUtc, CancellationToken ct)
        {

            const int limit = 1000;
            var all = new List<BinanceFuturesIncomeHistory>();

            // If startUtc is not before endUtc the loop never runs and an empty list is returned.
            var cursor = startUtc;
            while (cursor < endUtc)
            {
                ct.ThrowIfCancellationRequested();

                var result = await client.UsdFuturesApi.Account.GetIncomeHistoryAsync(
                    symbol: null,
                    incomeType: IncomeTypeHelper.ToApiString(type),
                    startTime: cursor,
                    endTime: endUtc,
                    limit: limit,
                    ct: ct
                );

                if (!result.Success)
                {
                    // A null Error still produces readable text for both the log line and the
                    // exception.
                    var msg = result.Error?.ToString() ?? "Unknown Binance error";
                    Logger.TLogger.mLog(
                        "[IncomeHistory] Failed. " +
                        $"Type={type}, " +
                        $"Start={cursor:O}, " +
                        $"End={endUtc:O}, " +
                        $"Error={msg}");

                    // The failure is logged before the throw, so it is recorded even if the caller
                    // swallows the exception.
                    throw new InvalidOperationException("Binance income history failed: " + msg);
                }

                var page = result.Data?.ToList() ?? new List<BinanceFuturesIncomeHistory>();
                if (page.Count == 0)
                    break;

                all.AddRange(page);

                var maxTs = page.Max(x => x.Timestamp);
                // This is the same stop rule as in the windowed version: the newest timestamp must
                // move past the cursor, or paging ends.
                if (maxTs <= cursor)
                    break;

                // Adding 1 ms skips records already received. For example, if the newest timestamp
                // is t, the next request starts at t+1ms. A full page instead drops its records at t
                // and restarts at t, so further records sharing t are fetched.
                if (page.Count >= limit)
                {
                    all.RemoveAll(x => x.Timestamp == maxTs);
                    cursor = maxTs;
                }
                else
                    cursor = maxTs.AddMilliseconds(1);
            }

            return all;
        }

        /// <summary>
        /// Opens a market position, then places take-profit and stop-loss triggers in that order.
        /// It returns at the first failure, and anything already placed stays: a failed stop-loss
        /// leaves the open position and its take-profit in place.
        /// </summary>
        public async Task<TFuturesOpenResult> mOpenFuturesTPSLAsyncOldnew(
           string symbol,
           bool isLong,
           decimal quantity,
           int leverage,
           decimal takeProfitPrice,
           decimal stopLossPrice)
        {
            // 1) Set leverage (minimal work is OK)
            var levResult = await client.UsdFuturesApi.Account.ChangeInitialLeverageAsync(
                symbol,
                Convert.ToInt32(leverage),
                default);

            // A failed leverage change stops here, so no market order is sent at the old leverage.
            if (!levResult.Success)
            {
                Logger.TLogger.mLog($"[Futures] Leverage change failed: {levResult.Error}");
                return new TFuturesOpenResult { Success = false, Error = levResult.Error.ToString() };
            }

            // 2) Open market position
            var side = isLong ? OrderSide.Buy : OrderSide.Sell;

            var openResult = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                symbol: symbol,
                side: side,
                type: FuturesOrderType.Market,
                quantity: quantity
            );

            // If the open fails, no TP or SL order is attempted.
            if (!openResult.Success)
            {
                Logger.TLogger.mLog($"[Futures] Open failed: {openResult.Error}");
                return new TFuturesOpenResult { Success = false, Error = openResult.Error.ToString() };
            }

            Logger.TLogger.mLog($"[Futures] MarketOpen OrderID = {openResult.Data.Id}");

            // 3) Place TP + SL (keep compact, but logs)
            var closeSide = isLong ? OrderSide.Sell : OrderSide.Buy;

            // A price of zero or below skips that trigger, so passing 0 for both opens a bare
            // position.
            if (takeProfitPrice > 0)
            {
                // Because of closePosition the trigger closes whatever position exists when it
                // fires, not just the quantity passed in.
                var tp = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                    symbol: symbol,
                    side: closeSide,
                    type: FuturesOrderType.TakeProfitMarket,
                    quantity: quantity,
                    stopPrice: takeProfitPrice,
                    closePosition: true);

                if (!tp.Success)
                {
                    Logger.TLogger.mLog($"[Futures] TP order failed: {tp.Error}");
                    return new TFuturesOpenResult { Success = false, Error = tp.Error.ToString() };
                }
            }

            if (stopLossPrice > 0)
            {
                var sl = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                    symbol: symbol,
                    side: closeSide,
                    type: FuturesOrderType.StopMarket,
                    quantity: quantity,
                    stopPrice: stopLossPrice,
                    closePosition: true);

                if (!sl.Success)
                {
                    Logger.TLogger.mLog($"[Futures] SL order failed: {sl.Error}");
                    return new TFuturesOpenResult { Success = false, Error = sl.Error.ToString() };
                }
            }

            Logger.TLogger.mLog($"[Futures] TP/SL attached: TP={takeProfitPrice}, SL={stopLossPrice}, qty={quantity}");

            // Quantity is the requested quantity as an absolute value, not a fill size read
            // back from the exchange.
            return new TFuturesOpenResult
            {
                Success = true,
                Quantity = Math.Abs(quantity)
            };
        }

        /// <summary>
        /// Follows the same flow as mOpenFuturesTPSLAsyncOldnew: a failed leverage change stops the
        /// method before the market order is sent.
        /// </summary>
        public async Task<TFuturesOpenResult> mOpenFuturesTPSLAsyncOld(
            string symbol,
            bool isLong,
            decimal quantity,
            int leverage,
            decimal takeProfitPrice,
            decimal stopLossPrice)

        {
            // 1. Set leverage and wait for it, so the market order uses the requested leverage
            var levResult = await client.UsdFuturesApi.Account.ChangeInitialLeverageAsync(
                symbol: symbol,
                leverage: Convert.ToInt32(leverage)
                ,
                ct: default
            );

            if (!levResult.Success)
            {
                Logger.TLogger.mLog($"[Futures] Leverage change failed: {levResult.Error}");
                return new TFuturesOpenResult
                {
                    Success = false,
                    Error = levResult.Error.ToString()
                };
            }

            // Buy opens a long and Sell opens a short. The triggers later use the opposite side.
            var side = isLong ? OrderSide.Buy : OrderSide.Sell;

            // ---- 1. Market open ----
            var openResult = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                symbol: symbol,
                side: side,
                type: FuturesOrderType.Market,
                quantity: quantity
            );

            // On failure the method returns at once, and no TP or SL orders are placed.
            if (!openResult.Success)
            {
                Logger.TLogger.mLog($"[Futures] Open failed: {openResult.Error}");
                return new TFuturesOpenResult
                {
                    Success = false,
                    Error = openResult.Error.ToString()
                };
            }

            Logger.TLogger.mLog(
                $"[Futures] MarketOpen OrderID = {openResult.Data.Id}");

            // ---- 3. TP order ----
            // closeSide is opposite of position direction
            OrderSide closeSide = isLong ? OrderSide.Sell : OrderSide.Buy;

            // Zero or negative prices skip the trigger, just as in the other open method.
            if (takeProfitPrice > 0)
            {
                var tp = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                    symbol: symbol,
                    side: closeSide,
                    type: FuturesOrderType.TakeProfitMarket,
                    quantity: quantity,
                    stopPrice: takeProfitPrice,
                    closePosition:true
                );

                if (!tp.Success)
                {
                    Logger.TLogger.mLog($"[Futures] TP order failed: {tp.Error}");
                    return new TFuturesOpenResult
                    {
                        Success = false,
                        Error = tp.Error.ToString()
                    };
                }
            }

            // ---- 4. SL order ----
            if (stopLossPrice > 0)
            {
                var sl = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                    symbol: symbol,
                    side: closeSide,
                    type: FuturesOrderType.StopMarket,
                    quantity: quantity,
                    stopPrice: stopLossPrice,
                    closePosition:true
                );

                if (!sl.Success)
                {
                    Logger.TLogger.mLog($"[Futures] SL order failed: {sl.Error}");
                    return new TFuturesOpenResult
                    {
                        Success = false,
                        Error = sl.Error.ToString()
                    };
                }
            }

            Logger.TLogger.mLog(
                $"[Futures] TP/SL attached: TP={takeProfitPrice}, SL={stopLossPrice}, qty={quantity}");

            // Quantity echoes the absolute requested quantity rather than an executed amount.
            return new TFuturesOpenResult
            {
                Success = true,
                Quantity = Math.Abs(quantity)
            };
        }

        /// <summary>
        /// Adds TP/SL triggers to an existing position with reduceOnly and an explicit quantity
        /// instead of closePosition. Each trigger can therefore shrink the position by at most that
        /// quantity. Returns false at the first failed order, and a take-profit already placed is
        /// not cancelled.
        /// </summary>
        public async Task<bool> mAttachTpSlAsync(
    string symbol,
    bool isLong,
    decimal quantity,
    decimal takeProfitPrice,
    decimal stopLossPrice)
        {
            // 1. Determine side for closing orders
            OrderSide closeSide = isLong ? OrderSide.Sell : OrderSide.Buy;

            // 2. Take Profit Order
            if (takeProfitPrice > 0)
            {
                // The closing side is the opposite of the position direction. For example, a long
                // is closed by Sell triggers.
                var tpResult = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                    symbol: symbol,
                    side: closeSide,
                    type: FuturesOrderType.TakeProfitMarket,
                    quantity: quantity,
                    stopPrice: takeProfitPrice,
                    reduceOnly: true
                );

                // If the TP fails, the SL is never attempted.
                if (!tpResult.Success)
                {
                    Logger.TLogger.mLog($"[Futures] TP order failed: {tpResult.Error}");
                    return false;
                }
            }

            // 3. Stop Loss Order
            if (stopLossPrice > 0)
            {
                var slResult = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                    symbol: symbol,
                    side: closeSide,
                    type: FuturesOrderType.StopMarket,
                    quantity: quantity,
                    stopPrice: stopLossPrice,
                    reduceOnly: true
                );

                if (!slResult.Success)
                {
                    Logger.TLogger.mLog($"[Futures] SL order failed: {slResult.Error}");
                    return false;
                }
            }

            // Logged only when every requested trigger was accepted, or when both prices were zero
            // and nothing was sent.
            Logger.TLogger.mLog($"[Futures] TP/SL attached: TP={takeProfitPrice}, SL={stopLossPrice}, qty={quantity}");
            return true;
        }


        /// <summary>
        /// Returns the success flag, the error message (null when Error is null) and the cancelled
        /// order data, which is whatever the response carried.
        /// </summary>
        public async Task<(bool, string, BinanceUsdFuturesOrder)> mCancelFutureOrderAsync(string symbol, long orderId)
        {
            var res = await client.UsdFuturesApi.Trading.CancelOrderAsync(symbol: symbol, orderId: orderId);
            return (res.Success, res.Error?.Message, res.Data);
        }

        /// <summary>
        /// Closes one symbol's position by sending an opposite reduce-only market order for its
        /// full size. Returns true when there is nothing to close.
        /// </summary>
        public async Task<bool> mCloseFuturesPositionAsync(string symbol)
        {
            // 1) Get position info
            var acc = await client.UsdFuturesApi.Trading.GetPositionsAsync();
            if (!acc.Success)
            {
                Logger.TLogger.mLog("CloseFuturesPositionAsync account error: " + acc.Error?.ToString());
                return false;
            }

            // The symbol match ignores case. Only the first matching entry is used, even if the
            // list holds more than one for the symbol.
            var pos = acc.Data.FirstOrDefault(p =>
                p.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase));

            // A missing or zero position counts as success, so repeated calls are harmless once
            // the position is flat.
            if (pos == null || pos.PositionAmt == 0)
                return true; // nothing to close

            // 2) Determine side and size
            decimal size = Math.Abs(pos.PositionAmt);
            // The sign of PositionAmt picks the side. For example, -0.5 gives a Buy of 0.5, and
            // +0.5 gives a Sell of 0.5.
            var side = pos.PositionAmt > 0 ? OrderSide.Sell : OrderSide.Buy;

            // reduceOnly keeps this order from opening a position in the opposite direction if the
            // size has changed since it was read.
            var result = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                symbol: symbol,
                side: side,
                type: FuturesOrderType.Market,
                quantity: size,
                reduceOnly: true
            );

            if (!result.Success)
            {
                Logger.TLogger.mLog($"CloseFuturesPositionAsync error: {result.Error}");
                return false;
            }

            return true;
        }



        // ---------- MARKET BUY ----------
        public async Task<(bool Success, decimal Quantity, decimal Price)> mPlaceMarketBuy(string symbol, decimal amountInUSDT, decimal costBasis, TTradeFlowManager vTrades)
        {
            // The price is read once before the order. The same value is used for sizing, for the
            // recorded trade and for the returned tuple, never the fill price.
            var price = await mGetCurrentBtcPriceAsync(symbol);
            // When isValid is false no order is sent, but a failed trade is still recorded below.
            var (quantity, isValid) = await mGetValidQuantityFromAmountAsync(symbol, amountInUSDT, price);
            bool success = false;

            if (isValid)
            {
                var result = await client.SpotApi.Trading.PlaceOrderAsync(
                    symbol: symbol,
                    side: OrderSide.Buy,
                    type: SpotOrderType.Market,
                    quantity: quantity,         // quantity or quoteQuantity
                    quoteQuantity: null,
                    newClientOrderId: null
                );

                // Adds this order's value to the running total. For example, 0.002 at 50000 adds
                // 100. The total is computed before the result is checked, but it is stored only
                // with a successful trade.
                decimal cumm_invested = vTrades.mGetCummulativeInvested(symbol, true) + price * quantity;
                success = result.Success;

                if (result.Success)
                {
                    vTrades.mAddTrade(result.Data.Id, true, DateTime.UtcNow, "Buy", "USDT", symbol, quantity, price, price * quantity,0,null,result.Data.Status.ToString(), cumm_invested, 0M, vTrades.PriceTracker.CurrentBalance, vTrades.PriceTracker.OriginalInvestment);
                    // A success clears the flag, so the next failure with code -2010 or -2015 is
                    // recorded again.
                    _has_insuficient_balance = false;
                }
                else
                {
                    // When the flag is already set and the code is -2010 or -2015, nothing is
                    // recorded. The first failure with either code is recorded and sets the flag,
                    // and any other code is always recorded.
                    if (!_has_insuficient_balance || (result.Error.Code != -2010 && result.Error.Code != -2015))
                    {
                        vTrades.mAddTrade(0, true, DateTime.UtcNow, "Buy", "USDT", symbol, quantity, price, price * quantity,0,null, $"Failed :{result.Error}", 0M, 0M, vTrades.PriceTracker.CurrentBalance, vTrades.PriceTracker.OriginalInvestment);
                        if (result.Error.Code == -2010 || result.Error.Code == -2015)
                            _has_insuficient_balance = true;
                    }
                }
            }
            else
            {
                // This record passes zero for both balance fields, unlike the other failure
                // records.
                vTrades.mAddTrade(0, true, DateTime.UtcNow, "Buy", "USDT", symbol, quantity, price, price * quantity, 0, null, $"Failed : Invalid Lot Size", 0M, 0M, 0M, 0M);
            }



            return (success, quantity, price);


        }

        // ---------- MARKET SELL ----------
        public async Task<(bool Success, decimal Quantity, decimal Price)> mPlaceMarketSell(string symbol, decimal amountInUSDT, decimal costBasis, TTradeFlowManager vTrades)
        {


            // Works like mPlaceMarketBuy: the price is fetched once and the USDT amount is turned
            // into a quantity.
            var price = await mGetCurrentBtcPriceAsync(symbol);
            var (quantity, isValid) = await mGetValidQuantityFromAmountAsync(symbol,amountInUSDT, price);
            bool success = false;

            if (isValid)
            {
                var result = await client.SpotApi.Trading.PlaceOrderAsync(
                    symbol: symbol,
                    side: OrderSide.Sell,
                    type: SpotOrderType.Market,
  quantity: quantity
                );

                // Reads the running total under the "USDT" key and subtracts this sale's value.
                decimal cumm_invested = vTrades.mGetCummulativeInvested("USDT",true) - price * quantity;

                success = result.Success;

                if (result.Success)
                {

                    // costBasis is written to the trade record only on a successful sell.
                    vTrades.mAddTrade(result.Data.Id, true, DateTime.UtcNow, "Sell", symbol, "USDT", quantity, price, price * quantity, 0, null, result.Data.Status.ToString(),cumm_invested, costBasis, vTrades.PriceTracker.CurrentBalance, vTrades.PriceTracker.OriginalInvestment);
                }
                else
                {
                    // Sell failures are recorded every time. The insufficient-balance flag plays
                    // no part here.
                    vTrades.mAddTrade(0, true, DateTime.UtcNow, "Sell", symbol, "USDT", quantity, price, price * quantity, 0,null,$"Failed:{result.Error}", 0M, 0M, vTrades.PriceTracker.CurrentBalance, vTrades.PriceTracker.OriginalInvestment);
                }
            }
            else
            {
                vTrades.mAddTrade(0, true, DateTime.UtcNow, "Sell", symbol, "USDT", quantity, price, price* quantity,0,null, $"Failed: Invalid Lot Size", 0M, 0M, vTrades.PriceTracker.CurrentBalance, vTrades.PriceTracker.OriginalInvestment);
            }
            return (success, quantity, price);

        }   


        // ---------- GET BALANCE ----------
        public async Task<decimal> mGetBalance(string symbol)
        {
            // Returns the Available amount of the asset whose name matches the argument, ignoring
            // case.
            var accountInfo = await client.SpotApi.Account.GetAccountInfoAsync();
            if (accountInfo.Success)
            {
                var btc = accountInfo.Data.Balances.FirstOrDefault(b => b.Asset.Equals(symbol, StringComparison.OrdinalIgnoreCase));
                if (btc != null)
                    return btc.Available;
            }
            // A failed request and a missing asset both return 0, which cannot be told apart from
            // a real zero balance.
            return 0;
        }

        // ---------- MARKET SELL ----------
        public async Task<long> mPlaceSellOrder(string symbol,  decimal amountIn)
        {
            // Cuts the amount to six decimals toward zero. For example, 0.1234569 becomes
            // 0.123456.
            var testAmountIn = Math.Truncate(amountIn * 1000000m) / 1000000m;
            var result = await client.SpotApi.Trading.PlaceOrderAsync(
                symbol: symbol,
                side: OrderSide.Sell,
                type: SpotOrderType.Market,
                quantity: testAmountIn
            );

            // The order id is returned on success and 0 on failure. The error details are dropped.
            if (result.Success)
                return result.Data.Id;
            else
                return 0;

        }




        public async Task<bool> mCancelOrders(string symbol)
        {
            // Cancels every open spot order for the symbol in one call and reports only whether
            // the call succeeded.
            var result = await client.SpotApi.Trading.CancelAllOrdersAsync(symbol); // Spot endpoint
            return result.Success;

        }

        public async Task<List<TBinanceOrders>> mGetOrders(string symbol)
        {
            // A failed request returns an empty list, the same as having no open orders.
            var result = await client.SpotApi.Trading.GetOpenOrdersAsync(symbol);
            List<TBinanceOrders> vData = new List<TBinanceOrders>();

            if (result.Success)
            {
                foreach (var order in result.Data)
                {
                    // Symbol is taken from the argument, and status and filled quantity are copied
                    // into a nested status object.
                    vData.Add(new TBinanceOrders()
                    {
                        Id = order.Id,
                        Quantity = order.Quantity,
                        Price = order.Price,
                        Symbol = symbol,
                        Status = new TBinanceOrderStatus()
                        {
                            Status = order.Status,
                            QuantityFilled = order.QuantityFilled
                        }
                    });
                }
            }
            return vData;
        }
    }
}
