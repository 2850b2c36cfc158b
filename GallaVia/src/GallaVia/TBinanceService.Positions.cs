/*
 * Manages USD-M futures positions for one symbol through the shared Binance client. Several
 * readers turn the exchange's position entries into a quantity and an entry price, and the close
 * and probe routines call them before and after placing market orders. A close reads the account
 * mode first, then reads the position, trims the quantity with the symbol constraints and sends an
 * opposite-side market order. The current close version then re-reads the position to confirm
 * nothing remains. The partial-close probe guards its single live order with an in-process flag
 * and a lock file beside the executable. Order cancellation and period profit summaries are
 * separate calls on the same client.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Interfaces.Clients;
using Binance.Net.Interfaces.Clients.UsdFuturesApi;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net;
using CryptoExchange.Net.Objects;
using MeldaNo.Logger;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace GallaVia
{
    public partial class TBinanceService
    {
        /// <summary>
        /// Closes the whole position at market. Returns true when a re-read shows zero net quantity
        /// or when there was nothing to close; every failure path logs and returns false instead of
        /// throwing.
        /// </summary>
        public async Task<bool> ClosePositionMarketAsyncOld2(string symbol, bool isLong)
        {
            try
            {
                // The mode is read before the position because it decides both the direction check
                // and whether the order carries a position side or a reduce-only flag.
                bool hedge = await mIsHedgeModePosition().ConfigureAwait(false);
                (decimal qty, _, _) = await GetCurrentPositionAsync(symbol);
                if (hedge)
                    qty = (await GetCurrentPositionAsyncOld(symbol, isLong).ConfigureAwait(false)).quantity;
                // GetCurrentPositionAsync returns a signed net quantity (in hedge mode the requested
                // leg's size replaces it), so its absolute value is the amount to close; a flat
                // position counts as success and no order is sent.
                var qtyRaw = Math.Abs(qty);
                if (qtyRaw == 0)
                    return true;

                // In one-way mode the sign must match the requested side. Example: qty = -0.003
                // with isLong = true gives (false) != true, so the call logs a mismatch and stops
                // without trading. Hedge mode skips this check because the net sum mixes both
                // legs.
                if (!hedge && ((qty > 0) != isLong))
                {
                    TLogger.mLog("[ClosePosition] Direction mismatch " + symbol + " " +
                        $"qty={qty} isLong={isLong}");

                    return false;
                }

                var c = await GetFuturesSymbolConstraintsAsync(symbol).ConfigureAwait(false);

                var qtyClose = FloorToStep(qtyRaw, c.stepSize);

                // A normalized quantity of zero, or one below the symbol's minimum quantity, is
                // rejected and logged rather than sent.
                if (qtyClose <= 0 || qtyClose < c.minQty)
                {
                    TLogger.mLog("[ClosePosition] Uncloseable quantity " + symbol + " " +
                        $"raw={qtyRaw} normalized={qtyClose}");

                    return false;
                }

                // Closing a long sells and closing a short buys. In hedge mode the position side
                // names the leg and reduceOnly stays null; one-way orders carry reduceOnly = true
                // so they can only shrink the position.
                var side = isLong ? OrderSide.Sell : OrderSide.Buy;
                PositionSide? posSide = hedge ? (isLong ? PositionSide.Long : PositionSide.Short) : (PositionSide?)null;

                var res = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                    symbol,
                    side,
                    FuturesOrderType.Market,
                    quantity: qtyClose,
                    reduceOnly: hedge ? (bool?)null : true,   // ← ONEWAY only
                    positionSide: posSide
                ).ConfigureAwait(false);

                // A rejected order is logged with the exchange's error message, and the position
                // is not re-read.
                if (!res.Success)
                {
                    TLogger.mLog("[ClosePosition] Order failed " + symbol + " error=" +
                        res.Error?.Message);

                    return false;
                }

                // ------------------------------------------------------------
                // FINAL VERIFICATION
                // ------------------------------------------------------------

                var verify = await GetCurrentPositionAsync(symbol).ConfigureAwait(false);

                // The reader nets every entry for the symbol, so any nonzero remainder counts as
                // residual exposure, including an untouched opposite leg in hedge mode. A failed
                // read here throws and ends in the catch below.
                if (Math.Abs(verify.quantity) > 0)
                {
                    TLogger.mLog("[ClosePosition] Residual exposure " + symbol + " " +
                        $"remaining={verify.quantity}");

                    return false;
                }

                TLogger.mLog("[ClosePosition] CONFIRMED CLOSED " + symbol +
                    " side=" + (isLong ? "LONG" : "SHORT"));

                return true;
            }
            catch (Exception exc)
            {
                // Turns exceptions from the mode check, the position reads, the constraint lookup
                // and the order call into false.
                TLogger.mLog($"[ClosePosition] ERROR {symbol}: {exc}");
                return false;
            }
        }




        /// <summary>
        /// Earlier close routine with no try block. Exceptions from the mode check, the position
        /// read or the constraint lookup reach the caller, and the result reports only whether the
        /// order call succeeded, with no re-read.
        /// </summary>
        public async Task<bool> ClosePositionMarketAsyncOld(string symbol, bool isLong)
        {
            // -----------------------------------------------------------------
            // 1. DETECT ACCOUNT MODE
            // MUST MAKE DECISION BEFORE READING POSITIONS
            // -----------------------------------------------------------------

            bool hedge = await mIsHedgeModePosition();

            // -----------------------------------------------------------------
            // 2. READ OPEN POSITION
            // -----------------------------------------------------------------

            var (signedQty, entryPrice, positionIsLong) = await GetCurrentPositionAsync(symbol);

            decimal qty = Math.Abs(signedQty);

            if (qty <= 0)
            {
                return true;
            }

            // -----------------------------------------------------------------
            // 3. EXCHANGE RULES
            // -----------------------------------------------------------------

            var c = await GetFuturesSymbolConstraintsAsync(symbol);

            var qtyClose = FloorToStep(qty, c.stepSize);

            // A quantity that is below the symbol minimum after normalization returns true without
            // sending an order.
            if (qtyClose < c.minQty)
            {
                return true;
            }

            // -----------------------------------------------------------------
            // 4. ORDER CONSTRUCTION
            // -----------------------------------------------------------------

            var side = isLong ? OrderSide.Sell : OrderSide.Buy;

            // POSITION SIDE: HEDGE ONLY
            PositionSide? posSide = null;

            if (hedge)
            {
                posSide = isLong ? PositionSide.Long : PositionSide.Short;
            }

            var res = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                symbol,
                side,
                FuturesOrderType.Market,
                quantity: qtyClose,
                reduceOnly: hedge ? (bool?)null : true,          // ONEWAY close guarantee
                positionSide: posSide      // HEDGE ONLY
            );

            // Only the order call's success is reported; the position is not read again
            // afterwards.
            return res.Success;
        }




        /// <summary>
        /// Returns the signed net quantity for the symbol, the entry price of the last nonzero
        /// entry, and the direction taken from the sign.
        /// </summary>
        public async Task<(decimal quantity, decimal entryPrice, bool isLong)>
        GetCurrentPositionAsync(string symbol)
        {
            var r = await client.UsdFuturesApi.Account
                .GetPositionInformationAsync(symbol)
                .ConfigureAwait(false);

            // A failed request throws, unlike in the older readers, so callers must catch it; the
            // current close routine turns the exception into false.
            if (!r.Success || r.Data == null)
            {
                throw new InvalidOperationException(
                    "Unable to retrieve Binance position for " + symbol + ": " + r.Error?.Message);
            }

            decimal signedQty = 0m;
            decimal entryPrice = 0m;

            foreach (var p in r.Data)
            {
                if (!p.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
                    continue;

                // When the short leg is reported as negative, the two hedge legs cancel. Example:
                // a long of 0.010 and a short of -0.004 sum to 0.006. That is reported as long,
                // with the entry price of whichever nonzero entry came last.
                signedQty += p.Quantity;

                if (p.Quantity != 0 && p.EntryPrice > 0)
                {
                    entryPrice = p.EntryPrice;
                }
            }

            // A flat position returns a zero price and isLong = true, so callers must test the
            // quantity, not the flag.
            if (signedQty == 0)
            {
                return (0m, 0m, true);
            }

            var isLong = signedQty > 0;

            return (signedQty, entryPrice, isLong);
        }







        /// <summary>
        /// Older reader with the same summing. A failed request returns a flat result instead of
        /// throwing, and the quantity comes back as an absolute value, with the sign moved into
        /// isLong.
        /// </summary>
        public async Task<(decimal quantity, decimal entryPrice, bool isLong)>
        GetCurrentPositionAsyncOld(string symbol)
        {
            var r = await client.UsdFuturesApi.Account
                .GetPositionInformationAsync(symbol);

            if (!r.Success || r.Data == null)
            {
                return (0m, 0m, true);
            }

            decimal signedQty = 0m;
            decimal entryPrice = 0m;

            foreach (var p in r.Data)
            {
                if (!p.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
                    continue;

                signedQty += p.Quantity;

                if (Math.Abs(p.Quantity) > 0 && p.EntryPrice > 0)
                {
                    entryPrice = p.EntryPrice;
                }
            }

            if (Math.Abs(signedQty) <= 0)
            {
                return (0m, 0m, true);
            }

            bool isLong = signedQty > 0;

            return (Math.Abs(signedQty), entryPrice, isLong);
        }




        // ==========================================================
        // GetCurrentPositionAsync(symbol, isLong)
        // Supports CLASSIC ONEWAY + HEDGE MODE
        // ==========================================================

        public async Task<(decimal quantity, decimal entryPrice)>
         GetCurrentPositionAsyncOld(string symbol, bool isLong)
        {
            // Direction-specific reader. Returns the absolute size and entry price of the
            // requested side, or zeros when the request fails, nothing is open, or the open
            // position faces the other way.
            var posRes =
                await client.UsdFuturesApi.Account
                    .GetPositionInformationAsync(symbol);

            if (!posRes.Success || posRes.Data == null)
            {
                return (0m, 0m);
            }

            var hedge =
                await mIsHedgeModePosition();

            // --------------------------------------------------
            // ONEWAY MODE
            // --------------------------------------------------

            if (!hedge)
            {
                // In one-way mode the first nonzero entry is taken and its sign is compared with
                // isLong. Example: a quantity of 0.004 with isLong = false returns (0, 0).
                var p =
                    posRes.Data.FirstOrDefault(x =>
                        Math.Abs(x.Quantity) > 0);

                if (p == null)
                {
                    return (0m, 0m);
                }

                if ((p.Quantity > 0) != isLong)
                {
                    return (0m, 0m);
                }

                return
                    (Math.Abs(p.Quantity),
                     p.EntryPrice);
            }

            // --------------------------------------------------
            // HEDGE MODE
            // --------------------------------------------------

            var targetSide =
                isLong
                    ? PositionSide.Long
                    : PositionSide.Short;

            // In hedge mode the entry is chosen by its position side, so the opposite leg is
            // ignored even when it is larger.
            var pos2 =
                posRes.Data.FirstOrDefault(x =>
                    x.PositionSide == targetSide &&
                    Math.Abs(x.Quantity) > 0);

            if (pos2 == null)
            {
                return (0m, 0m);
            }

            return
                (Math.Abs(pos2.Quantity),
                 pos2.EntryPrice);
        }


        /// <summary>
        /// Returns the first nonzero entry with its sign kept, or zeros when the request fails or
        /// the position is flat. With both hedge legs open, only the first one listed is seen.
        /// </summary>
        private async Task<(decimal qty, decimal entry)>
        GetNetPositionAsync(string symbol)
        {
            var posRes =
                await client.UsdFuturesApi.Account
                    .GetPositionInformationAsync(symbol);

            if (!posRes.Success || posRes.Data == null)
                return (0, 0);

            var p =
                posRes.Data.FirstOrDefault(x =>
                    Math.Abs(x.Quantity) > 0);

            if (p == null)
                return (0, 0);

            return (p.Quantity, p.EntryPrice);
        }



        /// <summary>
        /// Read-only by default: it validates the position, the half-size quantity and the
        /// protective orders, and logs them. Only with enableRealOrder does it send one closing
        /// market order, at most once per process and only while the lock file does not yet exist.
        /// Any exception, including a failed guard, is logged and returns false.
        /// </summary>
        public async Task<bool> mProbeLivePartialCloseOnceAsync(
            string symbol,
            bool enableRealOrder = false)
        {
            try
            {
                // The probe is restricted to one symbol; this exception is caught below and the
                // call returns false.
                if (!string.Equals(symbol, "BTCUSDT", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Only BTCUSDT is permitted.");

                // --------------------------------------------------
                // POSITION
                // --------------------------------------------------

                var (posSignedQty, posEntryPrice) =
                    await GetNetPositionAsync(symbol);

                decimal posQty =
                    Math.Abs(posSignedQty);

                if (posQty <= 0)
                    throw new Exception("No open BTCUSDT position.");

                var c =
                    await GetFuturesSymbolConstraintsAsync(symbol);

                // Half the absolute size is normalized with the step size. The result must be
                // positive, at least the minimum quantity and strictly less than the full size, so
                // the probe never closes the whole position.
                decimal closeQty =
                    FloorToStep(posQty * 0.50m, c.stepSize);

                if (closeQty <= 0 ||
                    closeQty < c.minQty ||
                    closeQty >= posQty)
                {
                    throw new Exception(
                        "50% close quantity is invalid.");
                }

                var currentPrice =
                    await mGetCurrentBtcPriceAsync(symbol);

                if (currentPrice <= 0)
                    throw new Exception(
                        "Invalid BTC price.");

                // The notionals are only logged. Example: 0.004 held at a price of 60000 gives 240
                // for the position, and a 0.002 close gives 120.
                decimal positionNotional =
                    posQty * currentPrice;

                decimal closeNotional =
                    closeQty * currentPrice;

                TLogger.mLog(
                    "[PARTIAL TEST] " +
                    "PositionQty=" + posSignedQty +
                    " CloseQty=" + closeQty +
                    " Price=" + currentPrice +
                    " PositionNotional=" + positionNotional +
                    " CloseNotional=" + closeNotional);

                // --------------------------------------------------
                // BEFORE SNAPSHOT
                // --------------------------------------------------

                var beforeOrders =
                    await client.UsdFuturesApi
                        .Trading
                        .GetOpenConditionalOrdersAsync(symbol);

                // The conditional-order snapshot must be readable before any live step, so the
                // after-close listing can be compared with it.
                if (!beforeOrders.Success ||
                    beforeOrders.Data == null)
                {
                    throw new Exception(
                        "Cannot retrieve active conditional orders: " +
                        (beforeOrders.Error == null
                            ? "Unknown error"
                            : beforeOrders.Error.Message));
                }

                var conditionalOrders =
                    beforeOrders.Data.ToList();

                TLogger.mLog(
                    "[PARTIAL TEST] " +
                    "Active Algo orders=" +
                    conditionalOrders.Count);

                foreach (var o in conditionalOrders)
                {
                    TLogger.mLog(
                        "[PARTIAL TEST] ORDER=" +
                        Newtonsoft.Json.JsonConvert
                            .SerializeObject(o));
                }

                var all =
                    conditionalOrders
                        .Select(o => o)
                        .ToList();

                // Take-profits are TakeProfit orders with a positive price, and stop-losses are
                // StopMarket orders. Indexing the first of each throws when either list is empty,
                // and the catch turns that into false before any order is sent.
                var tpOrders =
                    all.Where(o =>
                        o.Type ==
                            FuturesOrderType.TakeProfit &&
                        o.Price > 0)
                       .ToList();

                var slOrders =
                    all.Where(o =>
                        o.Type ==
                            FuturesOrderType.StopMarket)
                       .ToList();

                var originalTp = tpOrders[0];
                var originalSl = slOrders[0];
                bool isLong = posSignedQty > 0;

                foreach (var o in new[]
                {
                    originalTp,
                    originalSl
                })
                {
                    var s = o.Side.ToString();
                    var q = o.Quantity;
                }

                TLogger.mLog(
                    "[PARTIAL TEST] BEFORE TP=" +
                    originalTp);

                TLogger.mLog(
                    "[PARTIAL TEST] BEFORE SL=" +
                    originalSl);

                TLogger.mLog(
                    "[PARTIAL TEST] Protective orders verified.");

                // Read-only exit: all checks above have run, nothing is submitted, and the
                // in-process flag and the lock file stay untouched.
                if (!enableRealOrder)
                {
                    TLogger.mLog(
                        "[PARTIAL TEST] READ ONLY. No market order submitted.");

                    return true;
                }

                // --------------------------------------------------
                // ACQUIRE ONE-SHOT LIVE LOCK
                // --------------------------------------------------

                bool hedge = await mIsHedgeModePosition();

                lock (_partialTestLock)
                {
                    // The flag is set under the lock before anything else. A second call in the
                    // same process therefore fails even if the file step or the order below then
                    // fails.
                    if (_partialTestSubmitted)
                        throw new Exception(
                            "Live test already attempted this process.");

                    _partialTestSubmitted = true;
                }

                // FileMode.CreateNew throws when the file already exists, so a file left by an
                // earlier run blocks the order until it is removed. The file records the UTC time
                // and both quantities.
                using (var fs =
                    new FileStream(
                        Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory,
                            "RENLEVEX_LIVE_PARTIAL_CLOSE_BTCUSDT.lock"),
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                using (var sw =
                    new StreamWriter(fs))
                {
                    sw.WriteLine(
                        DateTime.UtcNow.ToString("O"));

                    sw.WriteLine(
                        "PositionQty=" +
                        posQty +
                        "; CloseQty=" +
                        closeQty);
                }

                // The order side opposes the sign of the net position. In hedge mode the position
                // side names the leg; otherwise reduceOnly keeps the order from opening new exposure.
                var side =
                    posSignedQty > 0
                        ? OrderSide.Sell
                        : OrderSide.Buy;

                var closeResult =
                    await client.UsdFuturesApi
                        .Trading
                        .PlaceOrderAsync(
                            symbol,
                            side,
                            FuturesOrderType.Market,
                            quantity: closeQty,
                            reduceOnly: hedge ? (bool?)null : true,
                            positionSide: hedge ? (posSignedQty > 0 ? PositionSide.Long : PositionSide.Short) : (PositionSide?)null);

                TLogger.mLog(
                    "[PARTIAL TEST] CLOSE RESPONSE " +
                    "Success=" +
                    closeResult.Success +
                    " Error=" +
                    (closeResult.Error == null
                        ? ""
                        : closeResult.Error.Message) +
                    " Data=" +
                    Newtonsoft.Json.JsonConvert
                        .SerializeObject(closeResult.Data));

                // The pause gives the exchange time before the position and conditional orders are
                // read again for the log.
                await Task.Delay(1500);

                var afterPosition =
                    await GetNetPositionAsync(symbol);

                var afterOrders =
                    await client.UsdFuturesApi
                        .Trading
                        .GetOpenConditionalOrdersAsync(symbol);

                TLogger.mLog(
                    "[PARTIAL TEST] AFTER PositionQty=" +
                    afterPosition.qty);

                // A failed after-close listing only logs a warning; the result still depends
                // solely on the close order.
                if (afterOrders.Success &&
                    afterOrders.Data != null)
                {
                    foreach (var o in afterOrders.Data)
                    {
                        TLogger.mLog(
                            "[PARTIAL TEST] AFTER ORDER=" +
                            Newtonsoft.Json.JsonConvert
                                .SerializeObject(o));
                    }
                }
                else
                {
                    TLogger.mLog(
                        "[PARTIAL TEST] WARNING: " +
                        "Cannot retrieve protective orders after close.");
                }

                TLogger.mLog(
                    "[PARTIAL TEST] Finished. " +
                    "Inspect remaining TP/SL orders on Binance.");

                // Returns the close order's success, not whether the remaining protective orders
                // look right.
                return closeResult.Success;
            }
            catch (Exception ex)
            {
                TLogger.mLog(
                    "[PARTIAL TEST] STOPPED: " +
                    ex);

                return false;
            }
        }



     


        /// <summary>
        /// Cancel ONLY open conditional TP/SL orders.
        /// Does not touch trades, positions, balances, or any other open orders.
        /// </summary>
        public async Task mCancelOpenConditionalTpSlAsync(string symbol)
        {
            // -------------------------------------------------
            // OPEN ORDERS
            // -------------------------------------------------

            var allRes =
                await client.UsdFuturesApi.Trading
                    .GetOpenOrdersAsync(symbol);

            // A failed listing throws with the exchange's message, or with a fixed text when the
            // exchange gives none.
            if (!allRes.Success)
            {
                throw new Exception(
                    allRes.Error?.Message
                    ?? "Could not fetch open orders.");
            }

            // -------------------------------------------------
            // CANCEL ONLY TP / SL
            // -------------------------------------------------

            foreach (var o in allRes.Data)
            {
                // Both limit and market variants of take-profit and stop orders count; every other
                // order type is left alone.
                bool isTpSl =
                    o.Type == FuturesOrderType.TakeProfit ||
                    o.Type == FuturesOrderType.TakeProfitMarket ||
                    o.Type == FuturesOrderType.Stop ||
                    o.Type == FuturesOrderType.StopMarket;

                if (!isTpSl)
                    continue;

                // -----------------------------------------
                // 1) NORMAL CONDITIONAL ORDER
                // -----------------------------------------

                try
                {
                    // Execution continues to the next order once this call succeeds. The algo
                    // cancel below runs when the call throws or reports failure.
                    var cancelRes = await client.UsdFuturesApi.Trading
                        .CancelOrderAsync(
                            symbol,
                            orderId: o.Id);

                    if (cancelRes.Success)
                        continue;
                }
                catch
                {
                    // fallback below
                }

                // -----------------------------------------
                // 2) ALGO CONDITIONAL ORDER
                // -----------------------------------------

                try
                {
                    // The same order id is passed to the algo cancel. An exception here leaves the
                    // loop, so later TP/SL orders in the list are not attempted.
                    await client.UsdFuturesApi.Trading
                        .CancelAlgoOrderAsync(o.Id);
                }
                catch
                {
                    throw;
                }
            }
        }





        /// <summary>
        /// Builds a profit-and-loss summary for the period. It fetches realized-profit income,
        /// optionally commission and funding income, and the symbol's trades, then hands all of it
        /// to the aggregator together with the time zone.
        /// </summary>
        public async Task<TBinancePnlSummaryDto> mGetSummaryAsync(
             string symbol,
             DateTime startUtc,
             DateTime endUtc,
             bool includeFeesFunding,
             TimeZoneInfo tz,
             CancellationToken ct)
        {
            var realized =
                await mGetAllIncomeAsync(
                    IncomeType.RealizedPnl,
                    startUtc,
                    endUtc,
                    ct);

            // When fees and funding are excluded, empty lists are passed so the aggregator always
            // receives non-null collections.
            var commission =
                includeFeesFunding
                    ? await mGetAllIncomeAsync(
                        IncomeType.Commission,
                        startUtc,
                        endUtc,
                        ct)
                    : new List<BinanceFuturesIncomeHistory>();

            var funding =
                includeFeesFunding
                    ? await mGetAllIncomeAsync(
                        IncomeType.FundingFee,
                        startUtc,
                        endUtc,
                        ct)
                    : new List<BinanceFuturesIncomeHistory>();

            // Only the trade fetch takes the symbol; the income fetches take just the income type
            // and the period. The calls run one after another and share the cancellation token.
            var trades =
                await mGetAllUserTradesAsync(
                    symbol,
                    startUtc,
                    endUtc,
                    ct);

            return
                TBinancePnlAggregator.mBuild(
                    realized,
                    trades,
                    tz,
                    includeFeesFunding,
                    commission,
                    funding);
        }


    }
}
