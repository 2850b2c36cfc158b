/*
 * Wraps the Binance.Net USD-M futures client to place market orders and to read, check and cancel
 * conditional take-profit and stop-loss orders. Most methods read orders through
 * GetFutureConditionalOrdersAsync, which returns null on an exception, so each caller checks for a
 * null result, a failed call and null data before filtering. The near-TP path works in steps. It
 * filters pending protective orders, builds a close snapshot from the live position and lot-size
 * limits, checks that the recorded TP/SL orders match the actual quantity, and then looks up a
 * placed conditional order by client or algo id. Orphan cleanup cancels every matching reduce-only
 * TP/SL for a symbol, then queries again and throws if any are still listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Objects;
using MeldaNo.Logger;

namespace GallaVia
{
    public partial class TBinanceService
    {
        /// <summary>
        /// Sends one market order and reports only success or failure; exceptions from the client
        /// call are not caught here and reach the caller.
        /// </summary>
        public async Task<bool> mPlaceFuturesMarketOrderAsync(string symbol, decimal quantity, bool isLong)
        {
            // The flag chooses only the side. No reduce-only or position-side value is sent, so
            // the order carries just symbol, side, type and quantity.
            var side = isLong ? OrderSide.Buy : OrderSide.Sell;

            var orderResult = await client.UsdFuturesApi.Trading.PlaceOrderAsync(
                symbol: symbol,
                side: side,
                type: FuturesOrderType.Market,
                quantity: quantity
            );

            // On failure the exchange error is logged and false is returned, so the caller never
            // sees the order id.
            if (!orderResult.Success)
            {
                TLogger.mLog($"Futures order failed: {orderResult.Error}");
                return false;
            }

            // The order id is written only to the log; the caller gets true.
            TLogger.mLog($"Futures {side} {symbol} qty={quantity} orderId={orderResult.Data.Id}");
            return true;
        }


        /// <summary>
        /// Returns the pending reduce-only TP/SL orders on the closing side of a one-way position.
        /// It throws when the query fails, so an empty list always means the query worked and
        /// nothing matched.
        /// </summary>
        public async Task<List<BinanceFuturesConditionalOrder>> mGetNearTpProtectiveOrdersAsync(
        string symbol, bool isLong)
        {
            var conditionalOrdersRes =
                    await GetFutureConditionalOrdersAsync(symbol);

            // A null result covers the exception case inside GetFutureConditionalOrdersAsync, so
            // query errors and thrown exceptions both end in this throw.
            if (conditionalOrdersRes == null ||
                !conditionalOrdersRes.Success ||
                conditionalOrdersRes.Data == null)
            {
                throw new Exception(
                    "Unable to retrieve Binance conditional orders for " + symbol + ".");
            }

            // Expected Binance Futures protective order side:
            // LONG position  -> orders are SELL
            // SHORT position -> orders are BUY
            var expectedSide =
                isLong ? OrderSide.Sell : OrderSide.Buy;

            // Example: for a long position only Sell orders are kept, so a Buy TakeProfit for the
            // same symbol is dropped. Hedge-mode orders with PositionSide Long or Short are also
            // dropped, because only Both passes.
            var orders = conditionalOrdersRes.Data
                .Where(o =>
                    o != null &&
                    string.Equals(
                    o.Symbol,
                    symbol,
                    System.StringComparison.OrdinalIgnoreCase) &&

                    o.Status == AlgoOrderStatus.New &&
                    o.PositionSide == PositionSide.Both &&
                    o.Side == expectedSide &&
                    o.ReduceOnly &&

                    (
                        o.Type == FuturesOrderType.TakeProfit ||
                        o.Type == FuturesOrderType.TakeProfitMarket ||

                        o.Type == FuturesOrderType.Stop ||
                        o.Type == FuturesOrderType.StopMarket
                    )
                )
                .ToList();

            // Logging only; the list is returned unchanged.
            foreach (var order in orders)
            {
                TLogger.mLog(
                    "[NearTP] Protective order: " +
                    $"Id={order.Id} " +
                    $"Type={order.Type} " +
                    $"Qty={order.Quantity} " +
                    $"Trigger={order.TriggerPrice} " +
                    $"Price={order.Price} " +
                    $"Side={order.Side} " +
                    $"WorkingType={order.WorkingType}");
            }

            return orders;
        }    // 1️ method for Near TP close



        /// <summary>
        /// Never throws. Every failure returns the snapshot with Error set, and Success becomes
        /// true only after all checks pass, so callers must test Success before using the
        /// quantities.
        /// </summary>
        public async Task<TNearTpCloseSnapshot>
            mPrepareNearTpCloseSnapshotAsync(
        string symbol,
        bool isLong,
        decimal protectionPct)
        {
            var snapshot = new TNearTpCloseSnapshot
            {
                Symbol = symbol,
                IsLong = isLong,
                ProtectionPct = protectionPct
            };

            // The snapshot is created before validation, so even a rejected call returns the input
            // values the caller passed in.
            if (string.IsNullOrWhiteSpace(symbol))
            {
                snapshot.Error = "Missing Binance symbol.";
                return snapshot;
            }

            // Only these four fractions are accepted. Decimal equality ignores scale, so 0.5m
            // passes as 0.50m, while 0.3m is rejected.
            if (protectionPct != 0.25m &&
                protectionPct != 0.50m &&
                protectionPct != 0.80m &&
                protectionPct != 1.00m)
            {
                snapshot.Error = "Invalid Near-TP protection percentage.";
                return snapshot;
            }

            try
            {
                // 1. Query actual Binance position.
                var positionInfoRes =
                    await client.UsdFuturesApi.Account.GetPositionInformationAsync(symbol);

                // The symbol filter below still runs, because the response may hold entries for
                // other symbols.
                if (!positionInfoRes.Success || positionInfoRes.Data == null)
                {
                    snapshot.Error = "Binance position query failed.";
                    return snapshot;
                }

                // All entries for the symbol are kept and summed below, so several position
                // entries net into one signed quantity.
                var positionForSymbol = positionInfoRes.Data
                    .Where(p =>
                        string.Equals(
                            p.Symbol,
                            symbol,
                            System.StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (positionForSymbol.Count == 0)
                {
                    snapshot.Error = "Binance position not found.";
                    return snapshot;
                }

                // The sign of the sum gives the direction. For example, -0.040 becomes an absolute
                // quantity of 0.040 and is read as short.
                decimal positionQty =
                    positionForSymbol.Sum(p => p.Quantity);

                decimal positionAbsQty =
                    Math.Abs(positionQty);

                if (positionAbsQty <= 0m)
                {
                    snapshot.Error = "No open Binance position.";
                    return snapshot;
                }

                bool actualIsLong = positionQty > 0m;

                // A snapshot is refused when the live position runs against the direction the
                // caller expects, so a flipped position is never partly closed on stale data.
                if (actualIsLong != isLong)
                {
                    snapshot.Error = "Binance position direction mismatch.";
                    return snapshot;
                }

                // 2. Query Binance lot-size constraints.

                var constraints =
                    await GetFuturesSymbolConstraintsAsync(symbol);

                decimal stepSize = constraints.stepSize;
                decimal minQty = constraints.minQty;

                // Zero or negative limits stop here, before they reach FloorToStep or the minimum
                // check.
                if (stepSize <= 0 || minQty <= 0)
                {
                    snapshot.Error = "Invalid Binance symbol constraints.";
                    return snapshot;
                }

                // 3. Normalize close quantity.

                decimal targetQty =
                    positionAbsQty * protectionPct;

                decimal quantity =
                    FloorToStep(targetQty, stepSize);

                // Whatever FloorToStep returns must be positive and at least minQty; a small
                // position at 0.25 can fall below the minimum and is refused.
                if (quantity <= 0m || quantity < minQty)
                {
                    snapshot.Error = "Normalized close quantity below Binance minimum.";
                    return snapshot;
                }

                if (quantity > positionAbsQty)
                {
                    snapshot.Error = "Close quantity exceeds position.";
                    return snapshot;
                }

                // With any fraction below 1.00, a quantity equal to the whole position is refused,
                // so only 1.00 may close everything.
                if (protectionPct < 1.00m &&
                    quantity >= positionAbsQty)
                {
                    snapshot.Error = "Partial close would close entire position.";
                    return snapshot;
                }

                // These fields are filled only on the full-success path. Example: a position of
                // 0.037 with a close quantity of 0.018 leaves an expected remainder of 0.019.
                snapshot.PositionQty = positionAbsQty;
                snapshot.CloseQty = quantity;
                snapshot.ExpectedRemainingQty =
                    positionAbsQty - quantity;

                snapshot.StepSize = stepSize;
                snapshot.MinQty = minQty;

                snapshot.Success = true;

                // The P0 format prints the fraction as a whole percentage, such as 0.25 as 25 %,
                // with the current culture's spacing and sign.
                TLogger.mLog(
                    "[NearTP] CLOSE SNAPSHOT PREPARED " +
                    $"Symbol={symbol} " +
                    $"Direction={(isLong ? "LONG" : "SHORT")} " +
                    $"PositionQty={positionAbsQty} " +
                    $"CloseQty={quantity} " +
                    $"ExpectedRemaining={snapshot.ExpectedRemainingQty} " +
                    $"Protection={protectionPct.ToString("P0")}");

                return snapshot;
            }
            catch (System.Exception ex)
            {
                snapshot.Error =
                    "Near-TP snapshot preparation failed: " +
                    ex.Message;

                TLogger.mLog("[NearTP] " + snapshot.Error);

                return snapshot;
            }
        }   // 2️ method for Near TP close

        /// <summary>
        /// Returns true only when the recorded TP and SL orders both exist. Each must be pending,
        /// in one-way mode, on the closing side and reduce-only, not a close-position order, and
        /// sized exactly to actualPositionQty.
        /// </summary>
        public async Task<bool> mValidateNearTpProtectionAsync(
                TFuturesPositionRecord record,
                decimal actualPositionQty)
        {
            // The preconditions are an open record, two distinct recorded ids and a positive live
            // quantity; any breach returns false without querying the exchange.
            if (record == null ||
                !record.IsOpen ||
                record.TpOrderId == null ||
                record.SlOrderId == null ||
                record.TpOrderId == record.SlOrderId ||
                actualPositionQty <= 0m)
            {
                return false;
            }

            var ordersRes =
                await GetFutureConditionalOrdersAsync(record.Symbol);

            if (ordersRes == null ||
                !ordersRes.Success ||
                ordersRes.Data == null)
            {
                TLogger.mLog(
                    "[NearTP] Cannot retrieve conditional orders.");

                return false;
            }

            var orders = ordersRes.Data.ToList();

            // Each id is matched only within the record's symbol, so an order with the same id on
            // another symbol is not used.
            var tpOrder = orders.FirstOrDefault(o =>
                o.Id == record.TpOrderId.Value &&
                string.Equals(
                    o.Symbol,
                    record.Symbol,
                    StringComparison.OrdinalIgnoreCase));

            var slOrder = orders.FirstOrDefault(o =>
                o.Id == record.SlOrderId.Value &&
                string.Equals(
                    o.Symbol,
                    record.Symbol,
                    StringComparison.OrdinalIgnoreCase));

            if (tpOrder == null || slOrder == null)
            {
                TLogger.mLog(
                    "[NearTP] TP or SL order not found.");

                return false;
            }

            // A Buy record means long, so protection must be Sell; any other recorded side,
            // including Sell, expects Buy.
            OrderSide expectedSide =
                record.Side == TFuturesSide.Long
                    ? OrderSide.Sell
                    : OrderSide.Buy;

            // The TP must be a limit TakeProfit with a positive Price and trigger. A
            // TakeProfitMarket order fails here even though the near-TP filter above accepts it.
            bool tpOk =
                tpOrder.Status == AlgoOrderStatus.New &&
                tpOrder.PositionSide == PositionSide.Both &&
                tpOrder.Side == expectedSide &&
                tpOrder.ReduceOnly == true &&
                tpOrder.ClosePosition == false &&
                tpOrder.Type == FuturesOrderType.TakeProfit &&
                tpOrder.Quantity == actualPositionQty &&
                tpOrder.TriggerPrice != null &&
                tpOrder.TriggerPrice.Value > 0m &&
                tpOrder.Price > 0m;

            // The SL must be a StopMarket with a positive trigger; a Stop order fails, and the
            // limit price is not checked.
            bool slOk =
                slOrder.Status == AlgoOrderStatus.New &&
                slOrder.PositionSide == PositionSide.Both &&
                slOrder.Side == expectedSide &&
                slOrder.ReduceOnly == true &&
                slOrder.ClosePosition == false &&
                slOrder.Type == FuturesOrderType.StopMarket &&
                slOrder.Quantity == actualPositionQty &&
                slOrder.TriggerPrice != null &&
                slOrder.TriggerPrice.Value > 0m;

            // Both checks are logged with one message, so the log does not say which order failed.
            if (!tpOk || !slOk)
            {
                TLogger.mLog(
                    "[NearTP] Protective order validation failed.");

                return false;
            }

            TLogger.mLog(
                "[NearTP] Preflight OK: " +
                $"Symbol={record.Symbol} " +
                $"Qty={actualPositionQty} " +
                $"TP={tpOrder.Id} " +
                $"SL={slOrder.Id}");

            return true;
        } // 3️ method for Near TP close

        /// <summary>
        /// Finds a conditional order by exact, case-sensitive client id. The symbol only scopes the
        /// query and is not compared on the result.
        /// </summary>
        public async Task<BinanceFuturesConditionalOrder>
        mGetNearTpConditionalOrderByClientIdAsync(
        string symbol,
        string clientOrderId)
        {
            // Blank input, a failed query, no match and an exception all return null, so only the
            // log tells these cases apart.
            if (string.IsNullOrWhiteSpace(symbol) ||
                string.IsNullOrWhiteSpace(clientOrderId))
            {
                return null;
            }

            try
            {
                var ordersRes =
                    await GetFutureConditionalOrdersAsync(symbol);

                if (ordersRes == null ||
                    !ordersRes.Success ||
                    ordersRes.Data == null)
                {
                    TLogger.mLog(
                        "[NearTP] Conditional order query failed. " +
                        $"Symbol={symbol} " +
                        $"ClientOrderId={clientOrderId}");

                    return null;
                }

                var order = ordersRes.Data
                    .FirstOrDefault(o =>
                        string.Equals(
                            o.ClientOrderId,
                            clientOrderId,
                            System.StringComparison.Ordinal));

                if (order == null)
                {
                    TLogger.mLog(
                        "[NearTP] Conditional order not found. " +
                        $"Symbol={symbol} " +
                        $"ClientOrderId={clientOrderId}");
                }

                return order;
            }
            catch (System.Exception ex)
            {
                TLogger.mLog(
                    "[NearTP] Conditional order lookup exception: " +
                    ex.Message);

                return null;
            }
        } 

        /// <summary>
        /// Copies every response field of the library result into a WebCallResult typed over
        /// IEnumerable, so callers get the same status, data and error under that type.
        /// </summary>
        public async Task<WebCallResult<IEnumerable<BinanceUsdFuturesOrder>>> GetFutureOrdersAsync(string symbol = null)
        {
            try
            {
                var res = await client.UsdFuturesApi.Trading.GetOrdersAsync(symbol);
                return new WebCallResult<IEnumerable<BinanceUsdFuturesOrder>>(
                  res.ResponseStatusCode,
                  res.HttpVersion,
                  res.ResponseHeaders,
                  res.ResponseTime,
                  res.ResponseLength,
                  res.OriginalData,
                  res.RequestId,
                  res.RequestUrl,
                  res.RequestBody,
                  res.RequestMethod,
                  res.RequestHeaders,
                  res.DataSource,
                  res.Data,      
                  res.Error     
              );
            }
            catch (Exception ex)
            {
                // On an exception the caller receives null instead of a failed result, so it must
                // check for null before Success.
                TLogger.mLog("[FuturesOrders] Exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks up one conditional order by exactly one identifier and checks that the response
        /// echoes the symbol and that identifier.
        /// </summary>
        public async Task<TNearTpConditionalOrderLookupResult>
        mGetNearTpConditionalOrderStatusAsync(
            string symbol,
            string clientOrderId = null,
            long? algoOrderId = null)
        {
            // The result starts marked for manual recovery, so every early return and the
            // exception path keep that flag; only a fully matched lookup clears it.
            var result = new TNearTpConditionalOrderLookupResult
            {
                RequiresManualRecovery = true
            };

            if (string.IsNullOrWhiteSpace(symbol))
            {
                result.Error = "Missing conditional order symbol.";
                return result;
            }

            bool hasClientId =
                !string.IsNullOrWhiteSpace(clientOrderId);

            // A zero or negative algo id counts as absent. For example, a client id with
            // algoOrderId 0 is treated as a client-id-only lookup.
            bool hasAlgoId =
                algoOrderId.HasValue &&
                algoOrderId.Value > 0;

            // Supplying both identifiers or neither is refused before any request is sent.
            if (hasClientId == hasAlgoId)
            {
                result.Error =
                    "Specify exactly one conditional order identifier: clientOrderId or algoOrderId.";

                return result;
            }

            try
            {
                WebCallResult<BinanceFuturesConditionalOrder> orderRes;

                // Only the chosen identifier is passed, and the other is sent as null, so the
                // exchange cannot match on a mix of the two.
                if (hasAlgoId)
                {
                    orderRes =
                        await client.UsdFuturesApi.Trading.GetConditionalOrderAsync(
                            algoOrderId: algoOrderId.Value,
                            clientOrderId: null);
                }
                else
                {
                    orderRes =
                        await client.UsdFuturesApi.Trading.GetConditionalOrderAsync(
                            algoOrderId: null,
                            clientOrderId: clientOrderId);
                }

                if (orderRes == null ||
                    !orderRes.Success ||
                    orderRes.Data == null)
                {
                    // The message names the cause: a null response, a missing payload with no
                    // error object, or the exchange's error message.
                    result.Error =
                        "Conditional order lookup failed. " +
                        (orderRes == null
                            ? "Null Binance response."
                            : orderRes.Error == null
                                ? "No order data."
                                : orderRes.Error.Message);

                    return result;
                }

                var order = orderRes.Data;

                // The echoed order must match the requested symbol and identifier, or the result
                // stays marked for recovery with QuerySucceeded false.
                if (!string.Equals(
                        order.Symbol,
                        symbol,
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    result.Error =
                        "Conditional order symbol mismatch.";

                    return result;
                }

                if (hasAlgoId &&
                    order.Id != algoOrderId.Value)
                {
                    result.Error =
                        "Conditional Algo order ID mismatch.";

                    return result;
                }

                if (hasClientId &&
                    !string.Equals(
                        order.ClientOrderId,
                        clientOrderId,
                        System.StringComparison.Ordinal))
                {
                    result.Error =
                        "Conditional client order ID mismatch.";

                    return result;
                }

                // QuerySucceeded and OrderFound are set together and only here.
                result.QuerySucceeded = true;
                result.OrderFound = true;
                result.Order = order;

                // Even if a final broker status is enum-classified as
                // TriggerFailed or Rejected, this is still a successful
                // exact order lookup. Therefore, it does not require manual
                // recovery merely because the broker order reached a final state.
                result.RequiresManualRecovery = false;
                result.Error = null;

                TLogger.mLog(
                    "[NearTP] Conditional order lookup succeeded. " +
                    $"Symbol={symbol} " +
                    $"ClientId={order.ClientOrderId} " +
                    $"AlgoId={order.Id} " +
                    $"Status={order.Status} " +
                    $"Qty={order.Quantity}");

                return result;
            }
            catch (System.Exception ex)
            {
                result.Error =
                    "Conditional order lookup exception: " +
                    ex.Message;

                TLogger.mLog("[NearTP] " + result.Error);

                return result;
            }
        }



        /// <summary>
        /// Shared source for all conditional-order reads in this class; it copies the response the
        /// same way as GetFutureOrdersAsync and returns null on an exception.
        /// </summary>
        public async Task<WebCallResult<IEnumerable<BinanceFuturesConditionalOrder>>>
        GetFutureConditionalOrdersAsync(string symbol = null)
        {
            try
            {
                var res =
                    await client.UsdFuturesApi.Trading.GetConditionalOrdersAsync(symbol);

                return new WebCallResult<IEnumerable<BinanceFuturesConditionalOrder>>(
                    res.ResponseStatusCode,
                    res.HttpVersion,
                    res.ResponseHeaders,
                    res.ResponseTime,
                    res.ResponseLength,
                    res.OriginalData,
                    res.RequestId,
                    res.RequestUrl,
                    res.RequestBody,
                    res.RequestMethod,
                    res.RequestHeaders,
                    res.DataSource,
                    res.Data,
                    res.Error
                );
            }
            catch (Exception ex)
            {
                TLogger.mLog("[FuturesOrders] Exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Keeps pending reduce-only TP/SL orders for the symbol on both sides and in every
        /// position mode, unlike the near-TP filter, and throws when the query fails.
        /// </summary>
        public async Task<List<BinanceFuturesConditionalOrder>>
        mGetActiveProtectiveOrdersAsync(string symbol)
        {
            var ordersRes =
                await GetFutureConditionalOrdersAsync(symbol);

            if (ordersRes == null ||
                !ordersRes.Success ||
                ordersRes.Data == null)
            {
                throw new Exception(
                    "Unable to retrieve protective orders for " + symbol + ".");
            }

            return
                ordersRes.Data
                    .Where(o =>
                        o.Symbol.Equals(
                            symbol,
                            StringComparison.OrdinalIgnoreCase) &&

                        o.Status == AlgoOrderStatus.New &&

                        o.ReduceOnly == true &&
                        (
                            o.Type == FuturesOrderType.TakeProfit ||
                            o.Type == FuturesOrderType.TakeProfitMarket ||
                            o.Type == FuturesOrderType.Stop ||
                            o.Type == FuturesOrderType.StopMarket
                        )
                    )
                    .ToList();
        }



        /// <summary>
        /// Queries current Binance conditional orders (TP/SL algo orders) for a symbol
        /// and cancels any that remain after the parent position is already closed.
        /// Throws if a cancellation cannot be confirmed or if TP/SL orders remain afterwards.
        /// </summary>
        public async Task<(int canceledCount, List<long> canceledIds)> CancelOrphanConditionalTpSlAsync(string symbol)
        {
            // Holds only ids whose cancellation was confirmed; an exception thrown later discards
            // it, so a throw never reports partial work.
            var canceledIds = new List<long>();

            var condRes = await GetFutureConditionalOrdersAsync(symbol);
            if (condRes == null || !condRes.Success || condRes.Data == null)
            {
                throw new Exception($"[Futures] Cannot retrieve conditional orders for {symbol}: {(condRes == null ? "Null response" : condRes.Error?.ToString())}");
            }

            // Collect both take-profit and stop orders so neither is left dangling.
            var orphanConditionals = condRes.Data.Where(o =>
                o.Symbol == symbol && o.Status == AlgoOrderStatus.New &&
                o.ReduceOnly == true &&
                (o.Type == FuturesOrderType.TakeProfitMarket || o.Type == FuturesOrderType.TakeProfit ||
                 o.Type == FuturesOrderType.StopMarket || o.Type == FuturesOrderType.Stop)).ToList();

            // The filter above takes only active (New) orders and compares the symbol exactly,
            // including case, so every active reduce-only TP/SL order for that symbol is cancelled.
            foreach (var conditional in orphanConditionals)
            {
                var cancelRes = await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(conditional.Id);
                // Confirmation needs a successful call, a payload and the payload's own Success
                // flag; if any is missing, the fallback is tried.
                if (!cancelRes.Success ||
                    cancelRes.Data == null ||
                    !cancelRes.Data.Success)
                {
                    TLogger.mLog(
                        $"[Futures] Algo cancellation not confirmed " +
                        $"{symbol} id={conditional.Id}. Trying conditional cancellation.");

                    // The fallback sends both the algo id and the client id. It counts as
                    // confirmed only when it returns a positive AlgoId.
                    var fallbackRes =
                        await client.UsdFuturesApi.Trading
                            .CancelConditionalOrderAsync(
                                algoOrderId: conditional.Id,
                                clientOrderId: conditional.ClientOrderId
                            );

                    if (!fallbackRes.Success ||
                        fallbackRes.Data == null ||
                        fallbackRes.Data.AlgoId <= 0)
                    {
                        string error =
                            $"[Futures] Failed to cancel orphan TP/SL " +
                            $"{symbol} id={conditional.Id}. " +
                            $"AlgoError={cancelRes.Error}, " +
                            $"FallbackError={fallbackRes.Error}";

                        TLogger.mLog(error);

                        // Throwing here stops the loop, so later orders in the list are not tried.
                        throw new Exception(error);
                    }
                }

                // Reached after either the first cancel or the fallback is confirmed.
                canceledIds.Add(conditional.Id);

                TLogger.mLog(
                    $"[Futures] Orphan TP/SL cancellation confirmed " +
                    $"{symbol} id={conditional.Id}");
            }

            // A fresh query is needed because confirmed cancels do not prove that the exchange no
            // longer lists the orders.
            var verifyRes =
                await GetFutureConditionalOrdersAsync(symbol);

            if (verifyRes == null ||
                !verifyRes.Success ||
                verifyRes.Data == null)
            {
                throw new Exception(
                    $"[Futures] Cannot verify orphan cleanup for {symbol}.");
            }

            // Same filter as the cancel step, so any reduce-only TP/SL order that is still
            // active (New) makes the method throw.
            List<BinanceFuturesConditionalOrder> remainingPhysical =
                verifyRes.Data
                    .Where(o =>
                        o.Symbol == symbol && o.Status == AlgoOrderStatus.New &&
                        o.ReduceOnly == true &&
                        (
                            o.Type == FuturesOrderType.TakeProfit ||
                            o.Type == FuturesOrderType.TakeProfitMarket ||
                            o.Type == FuturesOrderType.Stop ||
                            o.Type == FuturesOrderType.StopMarket
                        )
                    )
                    .ToList();

            // Notice this uses the full verification result,
            // not the already-canceled subset.
            if (remainingPhysical.Count > 0)
            {
                throw new Exception(
                    $"[Futures] {remainingPhysical.Count} orphan TP/SL orders " +
                    $"remain active for {symbol}. Blocking new position.");
            }

            // The count is always the length of the returned list.
            return (canceledIds.Count, canceledIds);
        }

        /// <summary>
        /// Unlike CancelOrphanConditionalTpSlAsync, this returns (0, empty) when the query fails
        /// and logs failed cancels instead of throwing. It also skips the verification query.
        /// </summary>
        public async Task<(int canceledCount, List<long> canceledIds)> CancelOrphanConditionalTpSlAsyncOld(string symbol)
        {
            var canceledIds = new List<long>();

            var condRes = await GetFutureConditionalOrdersAsync(symbol);
            if (condRes == null || !condRes.Success || condRes.Data == null)
            {
                return (0, canceledIds);
            }

            // In hedge mode, orders of every position side are kept; otherwise only PositionSide
            // Both orders are.
            bool hedge = await mIsHedgeModePosition();

            // Collect both take-profit and stop orders so neither is left dangling.
            var orphanConditionals = condRes.Data.Where(o =>
                o.Symbol == symbol && o.Status == AlgoOrderStatus.New &&
                (o.Type == FuturesOrderType.TakeProfitMarket || o.Type == FuturesOrderType.TakeProfit ||
                 o.Type == FuturesOrderType.StopMarket || o.Type == FuturesOrderType.Stop) &&
                (hedge || o.PositionSide == PositionSide.Both)).ToList();

            foreach (var cond in orphanConditionals)
            {
                var cancelRes = await client.UsdFuturesApi.Trading.CancelAlgoOrderAsync(cond.Id);
                // A failed cancel is logged and the loop continues, so the returned count can be
                // smaller than the number of matched orders.
                if (cancelRes.Success)
                {
                    canceledIds.Add(cond.Id);
                }
                else
                {
                    TLogger.mLog(
                        $"[Futures] Cancel orphan TP/SL failed {symbol} id={cond.Id}: {cancelRes.Error}");
                }
            }

            return (canceledIds.Count, canceledIds);
        }

        /// <summary>
        /// Gets open (unfilled) orders from Binance.
        /// </summary>
        public async Task<WebCallResult<IEnumerable<BinanceUsdFuturesOrder>>> GetFutureOpenOrdersAsync(string symbol = null)
        {
            // Copies the open-orders response in the same way as GetFutureOrdersAsync.
            try
            {
                var res = await client.UsdFuturesApi.Trading.GetOpenOrdersAsync(symbol);
                return new WebCallResult<IEnumerable<BinanceUsdFuturesOrder>>(
                   res.ResponseStatusCode,
                   res.HttpVersion,
                   res.ResponseHeaders,
                   res.ResponseTime,
                   res.ResponseLength,
                   res.OriginalData,
                   res.RequestId,
                   res.RequestUrl,
                   res.RequestBody,
                   res.RequestMethod,
                   res.RequestHeaders,
                   res.DataSource,
                   res.Data,
                   res.Error
               );
            }
            catch (Exception)
            {
                // The exception is swallowed without logging and null is returned, so callers must
                // check for null before Success.
                return null;
            }
        }
    }
}
