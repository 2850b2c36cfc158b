/*
 * Reconciles open futures positions on the exchange with a local tracker saved as a JSON file
 * beside the executable. For each position it picks the newest working reduce-only take-profit and
 * stop-loss orders. A semaphore-backed lease serialises state changes. A flat-position cleanup
 * counts as done only when a second order query shows no protective orders left. Trade history is
 * fetched in six-day windows and deduplicated. A fill replay finds when a tracked position went
 * flat and reopened, and the opening order id is recovered as the largest order traded near the
 * known open time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Binance.Net.Enums;
using Binance.Net.Objects;
using Binance.Net.Objects.Models;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Futures.Socket;
using CryptoExchange.Net.Objects;
using MeldaNo.Logger;
namespace GallaVia {
    public partial class TBotController
    {
        public async Task SyncFuturesPositionsFromExchangeAsyncOld(string symbol = null)
        {
            // The file is loaded before reconciling so that the tracker starts from saved state;
            // every path past the exchange error check writes it back.
            string futureFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
            FuturesTracker.LoadPositionsFromFile(futureFile);

            // Positions are requested for every symbol even when one is given; the symbol filter
            // is applied locally below.
            var positions = await binance.GetPositionInformationAsync(null);
            if (positions == null || !positions.Success || positions.Data == null)
            {
                TLogger.mLog("[Futures Sync] Error: " + positions?.Error);
                return;
            }

            // A zero amount means flat, and the sign gives the side: for example, -0.5 is a short
            // of 0.5.
            var openPositions = positions.Data.Where(p => p.PositionAmt != 0).ToList();
            if (!string.IsNullOrEmpty(symbol))
                openPositions = openPositions.Where(p => p.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase)).ToList();

            // The live (symbol, isLong) pairs and the symbol filter reach the tracker before the
            // empty check, so the no-positions case is still reported to it.
            var brokerSymbols = openPositions.Select(p => (p.Symbol, p.PositionAmt > 0)).ToList();

            FuturesTracker.mCloseMissingPositionsFromExchange(brokerSymbols, symbol);
            // With nothing open the file is still saved, so the tracker changes made just above
            // persist.
            if (openPositions.Count == 0)
            {
                TLogger.mLog("[Futures Sync] No open positions on Binance.");
                FuturesTracker.mSavePositionsToFile(futureFile);
                return;
            }

            // If the order query fails, the error is logged and the list is empty: new positions
            // are still recorded with null take-profit and stop-loss prices and order ids, while
            // tracked positions keep their stored values.
            var allOrdersResult = await binance.GetFutureOrdersAsync(symbol);
            if (!allOrdersResult.Success)
                TLogger.mLog("[Futures Sync] Order query error: " + allOrdersResult.Error);
            var allOrders = allOrdersResult.Success
                ? allOrdersResult.Data.ToList()
                : new List<BinanceUsdFuturesOrder>();

            foreach (var p in openPositions)
            {
                string _symbol = p.Symbol;
                bool isLong = p.PositionAmt > 0;
                decimal posAmt = Math.Abs(p.PositionAmt);
                decimal entryPrice = p.EntryPrice;

                // This is an exact, case-sensitive symbol match, unlike the case-insensitive
                // tracker lookup below.
                var symbolOrders = allOrders.Where(o => o.Symbol == _symbol).ToList();

                long? tpOrderId = null;
                decimal? tpPrice = null;
                long? slOrderId = null;
                decimal? slPrice = null;

                // Only reduce-only orders that are New or PartiallyFilled count; when several
                // qualify, the one with the latest UpdateTime wins.
                var tpOrder = symbolOrders
                    .Where(o => (o.Type == FuturesOrderType.TakeProfit || o.Type == FuturesOrderType.TakeProfitMarket)
                                && o.ReduceOnly
                                && (o.Status == OrderStatus.New || o.Status == OrderStatus.PartiallyFilled))
                    .OrderByDescending(o => o.UpdateTime)
                    .FirstOrDefault();

                if (tpOrder != null)
                {
                    tpOrderId = tpOrder.Id;
                    // The trigger price is preferred, and the limit price is used only when
                    // StopPrice is null.
                    tpPrice = tpOrder.StopPrice ?? tpOrder.Price;
                }

                var slOrder = symbolOrders
                    .Where(o => (o.Type == FuturesOrderType.Stop || o.Type == FuturesOrderType.StopMarket)
                                && o.ReduceOnly
                                && (o.Status == OrderStatus.New || o.Status == OrderStatus.PartiallyFilled))
                    .OrderByDescending(o => o.UpdateTime)
                    .FirstOrDefault();

                if (slOrder != null)
                {
                    slOrderId = slOrder.Id;
                    slPrice = slOrder.StopPrice ?? slOrder.Price;
                }

                // Only open records are matched, by symbol ignoring case and by side, so a long
                // and a short on the same symbol stay separate records.
                var existing = FuturesTracker.Positions.FirstOrDefault(pos =>
                    pos.IsOpen &&
                    pos.Symbol.Equals(_symbol, StringComparison.OrdinalIgnoreCase) &&
                    pos.Side == (isLong ? TFuturesSide.Long : TFuturesSide.Short));

                if (existing == null)
                {
                    // A position unknown to the tracker is recorded with leverage 1 and no entry
                    // order id, since neither is taken from the exchange data here.
                    FuturesTracker.mRecordEntry(
                        symbol: _symbol,
                        isLong: isLong,
                        entryPrice: entryPrice,
                        quantity: posAmt,
                        leverage: 1,
                        takeProfitPrice: tpPrice,
                        stopLossPrice: slPrice,
                        openOrderId: null,
                        tpOrderId: tpOrderId,
                        slOrderId: slOrderId);
                }
                else
                {
                    // When the order query succeeded, all fields are overwritten, including setting
                    // TP/SL and their ids to null when no working order was found, so an order gone
                    // from the exchange also clears the tracked value.
                    existing.EntryPrice = entryPrice;
                    existing.Quantity = posAmt;
                    if (allOrdersResult.Success)
                    {
                        existing.TakeProfitPrice = tpPrice;
                        existing.StopLossPrice = slPrice;
                        existing.TpOrderId = tpOrderId;
                        existing.SlOrderId = slOrderId;
                    }
                }
            }

            FuturesTracker.mSavePositionsToFile(futureFile);
        }

        /// <summary>
        /// Returns the first positive value in this order: TP trigger price, TP price, then the
        /// order price. For example, TpTriggerPrice null, TpPrice 0 and Price 25000 give 25000; 0
        /// means nothing usable was found.
        /// </summary>
        private decimal GetConditionalTpPrice(BinanceFuturesConditionalOrder order)
        {
            if (order == null)
                return 0m;

            if (order.TpTriggerPrice.GetValueOrDefault() > 0)
                return order.TpTriggerPrice.Value;

            if (order.TpPrice.GetValueOrDefault() > 0)
                return order.TpPrice.Value;

            if (order.Price > 0)
                return order.Price;

            return 0m;
        }

        /// <summary>
        /// Uses the same priority as the take-profit helper, but with the stop-loss fields; a null
        /// order or all-zero prices give 0, so callers must read 0 as absent.
        /// </summary>
        private decimal GetConditionalSlPrice(BinanceFuturesConditionalOrder order)
        {
            if (order == null)
                return 0m;

            if (order.SlTriggerPrice.GetValueOrDefault() > 0)
                return order.SlTriggerPrice.Value;

            if (order.SlPrice.GetValueOrDefault() > 0)
                return order.SlPrice.Value;

            if (order.Price > 0)
                return order.Price;

            return 0m;
        }

        // ================= FUTURES STATE GATE =================

        /// <summary>
        /// Exclusive section for futures state changes.
        /// Dispose the returned lease to release it.
        /// </summary>
        public async System.Threading.Tasks.Task<System.IDisposable> AcquireFuturesStateAsync(
            System.Threading.CancellationToken ct = default)
        {
            // If the token is cancelled while waiting, the wait throws and nothing is held.
            // ConfigureAwait(false) means the caller may resume off the UI thread, so Windows
            // Forms controls must be marshalled back after acquiring. Each returned lease must be
            // disposed to let the next caller in.
            await _futuresStateGate.WaitAsync(ct).ConfigureAwait(false);
            return new TFuturesStateLease(_futuresStateGate);
        }

        /// <summary>
        /// One automatic retry after flat-position safety cleanup.
        /// Does not place orders.
        /// Returns true only when cleanup was observed to complete.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RetryFlatPositionOrphanCleanupAsync(string symbol)
        {
            // A blank symbol returns false before any exchange call.
            if (string.IsNullOrWhiteSpace(symbol))
                return false;

            try
            {
                var (isOpen, sizeAbs) =
                    await IsPositionOpenOnExchangeAsync(symbol);

                // Cleanup proceeds only when the exchange reports the position flat with zero
                // size.
                if (isOpen || sizeAbs != 0m)
                    return false;

                var before =
                    await mGetActiveProtectiveOrdersAsync(symbol);

                // Null means the order lookup failed, which is kept distinct from an empty list.
                if (before == null)
                {
                    TLogger.mLog(
                        "[OrphanCleanup] Unable to verify orders: " + symbol);

                    return false;
                }

                // With nothing to cancel the result is false, because true is reserved for a
                // cleanup actually observed.
                if (before.Count == 0)
                    return false;

                // A second query after the cancel verifies the cancel call's effect rather than
                // trusting it.
                await binance.CancelOrphanConditionalTpSlAsync(symbol);

                var after =
                    await mGetActiveProtectiveOrdersAsync(symbol);

                // Leftover orders or a failed re-query return false, leaving a later retry
                // possible.
                if (after == null || after.Count > 0)
                {
                    TLogger.mLog(
                        "[OrphanCleanup] Cleanup not fully verified: "
                        + symbol);

                    return false;
                }

                TLogger.mLog(
                    "[OrphanCleanup] Verified orphan cleanup: " + symbol);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into false; none propagate to the caller.
                TLogger.mLog(
                    "[OrphanCleanup] Retry failed: "
                    + symbol + " Error=" + ex.Message);

                return false;
            }
        }

        // ================= STRICT UTC API =================
        private async System.Threading.Tasks.Task<System.Collections.Generic.List<BinanceFuturesUsdtTrade>>
            mGetUserTradesChunkedAsync(
                string symbol,
                System.DateTime fromUtc,
                System.DateTime toUtc,
                System.Threading.CancellationToken ct)
        {
            // An empty or reversed range returns an empty list without any request.
            var result = new System.Collections.Generic.List<BinanceFuturesUsdtTrade>();

            if (fromUtc >= toUtc)
                return result;

            var cursorUtc = fromUtc;
            // Windows are six days long, with the last one clipped to toUtc; for example, a 15-day
            // range is fetched as 6, 6 and 3 days.
            var chunk = System.TimeSpan.FromDays(6);

            while (cursorUtc < toUtc)
            {
                ct.ThrowIfCancellationRequested();

                var endUtc = cursorUtc.Add(chunk);
                if (endUtc > toUtc)
                    endUtc = toUtc;

                // Each window is fetched with the same token and a 30-second TimeSpan argument.
                var list = await mGetAllUserTrades(
                    symbol,
                    cursorUtc,
                    endUtc,
                    ct,
                    System.TimeSpan.FromSeconds(30));

                // A null window result is skipped, so that window adds no trades and the loop
                // continues.
                if (list != null)
                    result.AddRange(list);

                // The next window starts exactly at the previous end, so a trade on the boundary
                // can arrive twice; the grouping below removes such repeats.
                cursorUtc = endUtc;
            }

            // Trades with the same order id, timestamp, price and quantity are treated as one, the
            // first copy is kept, and the result is sorted by time.
            return result
                .GroupBy(
                    x => new
                    {
                        x.OrderId,
                        x.Timestamp,
                        x.Price,
                        x.Quantity
                    })
                .Select(g => g.First())
                .OrderBy(x => x.Timestamp)
                .ToList();
        }

        private static TPositionContinuityResult mEvaluatePositionContinuity(
            TFuturesPositionRecord tracked,
            System.Collections.Generic.IEnumerable<TFuturesExposureFill> fills)
        {
            // The result defaults to the same episode; a null tracked record gives SameEpisode
            // false.
            var result = new TPositionContinuityResult
            {
                SameEpisode = true
            };

            if (tracked == null)
            {
                result.SameEpisode = false;
                return result;
            }

            // Fills before the tracked open time are ignored; null or no remaining fills leave
            // SameEpisode true.
            var chronological =
                (fills ?? System.Linq.Enumerable.Empty<TFuturesExposureFill>())
                .Where(x => x.TimeUtc >= tracked.OpenTimeUtc)
                .OrderBy(x => x.TimeUtc)
                .ToList();

            if (chronological.Count == 0)
                return result;

            decimal runningExposure = 0m;

            bool isLong = tracked.Side == TFuturesSide.Long;

            bool reachedPositive = false;

            for (int i = 0; i < chronological.Count; i++)
            {
                var fill = chronological[i];

                // The delta is signed relative to the tracked side. For a short, a sell of 2 adds
                // 2 and a later buy of 2 subtracts 2, bringing exposure to 0.
                decimal delta =
                    isLong
                        ? (fill.IsBuy ? fill.Quantity : -fill.Quantity)
                        : (fill.IsBuy ? -fill.Quantity : fill.Quantity);

                decimal oldExposure = runningExposure;

                runningExposure += delta;

                // Exposure has to be positive first, so a replay that begins with reducing fills
                // is not taken as a close. For example, on a long, a first sell of 1 gives -1, and
                // no close is recorded.
                if (!reachedPositive && runningExposure > 0m)
                    reachedPositive = true;

                // A close-to-flat episode ended when exposure
                // crossed from positive to zero or negative.
                if (reachedPositive &&
                    oldExposure > 0m &&
                    runningExposure <= 0m)
                {
                    result.ReachedZero = true;
                    result.SameEpisode = false;
                    result.ZeroTimeUtc = fill.TimeUtc;
                    result.ZeroPrice = fill.Price;

                    // Only fills strictly after the closing fill are replayed, starting from zero,
                    // to find the first moment exposure turns positive again. For a long: buy 1,
                    // sell 1 at t2, then buy 0.5 at t3 gives NewEpisodeStartUtc t3. Any overshoot
                    // past zero on the closing fill is not carried over.
                    var afterZero =
                        chronological
                            .Where(x => x.TimeUtc > fill.TimeUtc)
                            .ToList();

                    decimal subsequent = 0m;

                    foreach (var later in afterZero)
                    {
                        decimal laterDelta =
                            isLong
                                ? (later.IsBuy
                                    ? later.Quantity
                                    : -later.Quantity)
                                : (later.IsBuy
                                    ? -later.Quantity
                                    : later.Quantity);

                        decimal before = subsequent;

                        subsequent += laterDelta;

                        if (before <= 0m &&
                            subsequent > 0m)
                        {
                            result.NewEpisodeStartUtc =
                                later.TimeUtc;

                            result.NewEpisodeFirstPrice =
                                later.Price;

                            break;
                        }
                    }

                    // The result is returned at the first close, so any later closes are not
                    // examined.
                    return result;
                }
            }

            // Without any positive-to-flat crossing, SameEpisode stays true and ReachedZero stays
            // false.
            return result;
        }
        /// <summary>
        /// Find opening order of currently open position.
        /// Searches trades within two minutes of the known open time (UTC).
        /// </summary>
        private static long? mTryRecoverOpenOrderId(
            System.Collections.Generic.IEnumerable<BinanceFuturesUsdtTrade> trades,
            string symbol,
            bool isLong,
            System.DateTime? knownOpenTimeUtc)
        {
    
            // A null trade list or a blank symbol gives null.
            if (trades == null ||
                string.IsNullOrWhiteSpace(symbol))
                return null;

            // Only opening-side trades count: buys for a long and sells for a short.
            var openingSide =
                isLong
                    ? OrderSide.Buy
                    : OrderSide.Sell;

            var query =
                trades.Where(t =>
                    t != null &&
                    string.Equals(
                        t.Symbol,
                        symbol,
                        StringComparison.OrdinalIgnoreCase) &&
                    t.Side == openingSide);

            if (knownOpenTimeUtc.HasValue)
            {
                // Non-UTC times are converted; ToUniversalTime treats an Unspecified kind as local
                // time. The window is inclusive at ±2 minutes, and without a known time all
                // matching trades are candidates.
                var openUtc =
                    knownOpenTimeUtc.Value.Kind ==
                    System.DateTimeKind.Utc
                    ? knownOpenTimeUtc.Value
                    : knownOpenTimeUtc.Value.ToUniversalTime();

                query =
                    query.Where(t =>
                        t.Timestamp >= openUtc.AddMinutes(-2) &&
                        t.Timestamp <= openUtc.AddMinutes(2));
            }

            var ordered =
                query.OrderBy(t => t.Timestamp).ToList();

            if (ordered.Count == 0)
                return null;

            // Fills are grouped by order id and the order with the largest total absolute quantity
            // is chosen. For example, order 11 with fills 0.3 and 0.2 (0.5) beats order 12 with
            // 0.4. Ties go to the order that traded first, since the list is time-sorted and
            // OrderByDescending keeps input order for equal keys.
            var best =
              ordered
                .GroupBy(t => t.OrderId)
                .OrderByDescending(g =>
                    g.Sum(t => Math.Abs(t.Quantity)))
                .FirstOrDefault();

            if (best == null)
                return null;
            long chosen = best.Key;
            // A non-positive order id is rejected as unusable and gives null.
            if (chosen <= 0)
                return null;

           return chosen;
        }
    }
}
