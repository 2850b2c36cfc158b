/*
 * Wraps one shared REST client to reach the exchange's spot and USD futures endpoints. It places
 * good-till-canceled spot limit buys, reads an order's status and filled quantity, lists nonzero
 * spot balances, and reads server time, candle history and the newest candle. Every method uses
 * the same client field, so that field must be set before any call. The spot helpers report
 * failure with sentinel values (0, null, an empty list, DateTime.MinValue), while the candle
 * loaders throw, so callers must check each method's result in its own way.
 */
using Binance.Net;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Objects;
using Binance.Net.Objects.Models;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Spot;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Logging.Extensions;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using MeldaNo.Logger;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GallaVia {
    public partial class TBinanceService {


        /// <summary>
        /// Always a buy with GoodTillCanceled, so the order stays open until it fills or is
        /// canceled. Returns the exchange order id, or 0 when the request fails; the error detail
        /// is dropped, so a caller can only test for 0.
        /// </summary>
        public async Task<long> mPlaceLimitOrder(string symbol, decimal quantity, decimal price) {
            var placeOrderResult = await client.SpotApi.Trading.PlaceOrderAsync(
                symbol: symbol,
                side: OrderSide.Buy,
                type: SpotOrderType.Limit,
                quantity: quantity,
                price: price,
                timeInForce: TimeInForce.GoodTillCanceled);

            if (placeOrderResult.Success) {
                return placeOrderResult.Data.Id;
            }
            else {
                return 0;
            }
        }

        /// <summary>
        /// Copies only the status and filled quantity into the result, or returns null when the
        /// request fails. Callers must null-check before reading either value.
        /// </summary>
        public async Task<TBinanceOrderStatus> mGetOrderStatus(string symbol, long Id) {
            var orderInfoResult = await client.SpotApi.Trading.GetOrderAsync(
                symbol: symbol,
                orderId: Id);

            if (orderInfoResult.Success) {
                return new TBinanceOrderStatus {
                    Status = orderInfoResult.Data.Status,
                    QuantityFilled = orderInfoResult.Data.QuantityFilled,
                };
            }
            else {
                return null;
            }
        }
        /// <summary>
        /// Fetches futures candles for the window in a single request. The limit caps how many rows
        /// this one call returns, and no further pages are requested.
        /// </summary>
        public async Task<List<IBinanceKline>> mGetHistoricalKlinesAsync(
            string symbol,
            KlineInterval interval,
            DateTime startTime,
            DateTime endTime,
            int limit) {
            var result = await client.UsdFuturesApi.ExchangeData.GetKlinesAsync(
            symbol: symbol,
            interval: interval,
            startTime: startTime,
            endTime: endTime,
            limit: limit
            );
            // Unlike the spot helpers, a failed request here throws, and the message carries the
            // error.
            if (!result.Success)
                throw new Exception("Failed to load historical data: " + result.Error);

            return result.Data.ToList();
        }
        /// <summary>
        /// Runs the ping and then the server-time request, and logs both success flags with the
        /// returned time on one line. Being async void, it gives the caller no task to await.
        /// </summary>
        public async void mTest() {
            TLogger.mLog($"Start ping Test");
            var ping = await client.UsdFuturesApi.ExchangeData.PingAsync();
            var server = await client.UsdFuturesApi.ExchangeData.GetServerTimeAsync();
            TLogger.mLog($"PingOk={ping.Success} ServerTimeOk={server.Success} {server.Data}\r\n");
        }
        public async Task<(decimal Open, decimal Close)> mGetLatestOpenCloseAsync(
            string symbol,
            KlineInterval interval) {
            // Passes no time range and a limit of 1, so only a single candle comes back.
            var result = await client.UsdFuturesApi.ExchangeData.GetKlinesAsync(
                symbol: symbol,
                interval: interval,
                limit: 1);

            // A successful but empty reply also counts as failure, which guarantees First below
            // has an element. Error can be null in that case, hence the ?. operator.
            if (!result.Success || result.Data.Count() == 0)
                throw new Exception("Failed to fetch kline data: " + result.Error?.Message);

            var kline = result.Data.First();
            return (kline.OpenPrice, kline.ClosePrice);
        }

        /// <summary>
        /// One row per asset, holding the asset code with its total and available amounts.
        /// </summary>
        public class TBinanceAccountSnapShop {

            public string Name { get; set; }
            public decimal Total { get; set; }
            public decimal Available { get; set; }

        }
        /// <summary>
        /// Keeps only spot assets whose total is above zero. A failed request returns an empty
        /// list, just like an account with no balances.
        /// </summary>
        public async Task<List<TBinanceAccountSnapShop>> mGetSnapShopt(string symbol) {
            var response = await client.SpotApi.Account.GetAccountInfoAsync();

            List<TBinanceAccountSnapShop> accounts = new List<TBinanceAccountSnapShop>();

            if (response.Success) {
                foreach (var balance in response.Data.Balances.Where(b => b.Total > 0)) {
                    accounts.Add(new TBinanceAccountSnapShop() {
                        Name = balance.Asset,
                        Total = balance.Total,
                        Available = balance.Available,

                    });
                }
            }
            return accounts;
        }

        public async Task<DateTime> mGetServerTime() {

            var time = await client.SpotApi.ExchangeData.GetServerTimeAsync();
            if (time.Success) {
                return time.Data;
            }

            // A failure returns DateTime.MinValue instead of throwing, so callers compare against
            // it to detect an error.
            return DateTime.MinValue;
        }

        /// <summary>
        /// The lock objects and flags are static, so every instance of the service in the process
        /// shares them.
        /// </summary>
        private static readonly object _livePartialProbeLock = new object();
        private static bool _livePartialProbeCalled = false;
        private static readonly object _partialTestLock = new object();
        private static bool _partialTestSubmitted = false;
        private static readonly TimeSpan UserTradesCacheLifetime = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan UserTradesCacheEndTolerance = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan UserTradesLiveEdgeWindow = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan IncomeCacheLifetime = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan IncomeCacheEndTolerance = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan IncomeLiveEdgeWindow = TimeSpan.FromMinutes(5);

        /// <summary>
        /// True when the conditional order is flagged reduce-only or close-position; either flag is
        /// enough.
        /// </summary>
        internal static bool IsReduceOnlyOrClosePosition(BinanceFuturesConditionalOrder o) {
            return o.ReduceOnly || o.ClosePosition;
        }

        /// <summary>
        /// Holds trade rows loaded for the FromUtc to ToUtc range, together with the time they were
        /// loaded. Rows starts as an empty list, so it is not null unless reassigned.
        /// </summary>
        private sealed class UserTradesCacheEntry {

            public DateTime FromUtc { get; set; }
            public DateTime ToUtc { get; set; }
            public DateTime LoadedAtUtc { get; set; }
            public List<BinanceFuturesUsdtTrade> Rows { get; set; } = new List<BinanceFuturesUsdtTrade>();

        }

        /// <summary>
        /// Same shape as the trade cache entry, but holds income history rows for a range and its
        /// load time.
        /// </summary>
        private sealed class IncomeCacheEntry {

            public DateTime FromUtc { get; set; }
            public DateTime ToUtc { get; set; }
            public DateTime LoadedAtUtc { get; set; }
            public List<BinanceFuturesIncomeHistory> Rows { get; set; } = new List<BinanceFuturesIncomeHistory>();

        }

        /// <summary>
        /// A single trade with its price, quantity, buyer flag, fee and fee asset, status, symbols
        /// and timestamp.
        /// </summary>
        public class TBinanceTrade {

            public long Id { get; set; }
            public decimal Price { get; set; }
            public decimal Quantity { get; set; }
            public bool IsBuyer { get; set; }
            public decimal Fee { get; set; }
            public string Status { get; set; }
            public string SourceSymbol { get; set; }
            public string TargetSymbol { get; set; }
            public string FeeAsset { get; set; }
            public DateTime TimeStamp { get; set; }

        }


    }


}
