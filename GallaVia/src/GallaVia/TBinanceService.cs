/*
 * Wraps one Binance REST client for both spot and USDT-margined futures, and turns its wrapped
 * call results into plain tuples, records or nulls. Spot account reads feed the holdings, USDT
 * balance and the unrealized-gain path, which combines the current price, the held quantity and an
 * average buy cost. That average cost is built from the trade history. Futures order lookups feed
 * a close check that accepts only one exact reduce-only market fill. Exchange-info lookups supply
 * lot and price limits, and the step helpers snap quantities to those limits. The constructor must
 * run first, because every call relies on the credentials it sets.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Spot;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;
using MeldaNo.Logger;
using Microsoft.ML.Data;
using System.Collections.Generic;
using System.Security.Authentication;

namespace GallaVia {
    // ----------------- BINANCE SERVICE (USD) -----------------

    public partial class TBinanceService {
        /// <summary>
        /// Shared by every method and built only in the constructor; both the spot and futures
        /// sub-APIs are reached through it.
        /// </summary>
        private BinanceRestClient client;


        //! Global flag to track insufficient balance.
        private bool _has_insuficient_balance;
        /// <summary>
        /// Guards _userTradesCache, so readers and writers of the dictionary take this lock rather
        /// than the dictionary itself.
        /// </summary>
        private readonly object _userTradesCacheLock = new();
        /// <summary>
        /// Keyed case-insensitively, so "btcusdt" and "BTCUSDT" share one entry.
        /// </summary>
        private readonly Dictionary<string, UserTradesCacheEntry> _userTradesCache = new(StringComparer.OrdinalIgnoreCase);

        // Ensures only one API refresh per symbol can run at a time
        private readonly Dictionary<string, SemaphoreSlim> _userTradesSemaphores =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards _incomeCache in the same way the trades lock guards the trades cache.
        /// </summary>
        private readonly object _incomeCacheLock = new();

        private readonly Dictionary<IncomeType, IncomeCacheEntry>
            _incomeCache = new();

        /// <summary>
        /// One semaphore per income type, mirroring the per-symbol semaphores used for trade
        /// refreshes.
        /// </summary>
        private readonly Dictionary<IncomeType, SemaphoreSlim>
            _incomeCacheSemaphores = new();

        /// <summary>
        /// The constructor's useTestnet flag; mExportKlinesToCsv writes nothing while it is set.
        /// </summary>
        public bool TestMode { get; }

        /// <summary>
        /// No call is made to the exchange here, so bad keys only show up on the first
        /// authenticated request.
        /// </summary>
        public TBinanceService( string apiKey, string secretKey, bool useTestnet ) {

            TestMode = useTestnet;
            TLogger.mLog( "Creating the Binance Client..." );
            this.client = new BinanceRestClient();

            TLogger.mLog( "Initializing the Security credentials..." );
            // Credentials go on the client options first and are then pushed to each sub-API, so
            // spot and futures sign with the same HMAC key pair.
            client.ClientOptions.ApiCredentials = new( apiKey, secretKey, null, ApiCredentialsType.Hmac );

            client.SpotApi.SetApiCredentials( client.ClientOptions.ApiCredentials );
            client.UsdFuturesApi.SetApiCredentials( client.ClientOptions.ApiCredentials );

        }


        /// <summary>
        /// Tries up to three times and waits 1 s, then 2 s, between failures; after the third
        /// failure it throws with the last error as the inner exception. Wallet balance comes from
        /// the USDT asset, while unrealized profit is the account-wide total across all assets.
        /// </summary>
        public async Task<( decimal WalletBalance, decimal UnrealizedProfit )>
            GetFuturesUsdtBalanceAsync() {

            Exception? lastError = null;

            for ( int attempt = 1; attempt <= 3; attempt++ ) {

                try {

                    WebCallResult<BinanceFuturesAccountInfoV3> result =
                        await client.UsdFuturesApi.Account.GetAccountInfoV3Async();

                    // A failed API result is turned into an exception so the catch below handles
                    // it the same way as a transport error and retries.
                    if ( !result.Success ) {

                        string apiError =
                            result.Error?.ToString()
                            ?? "Unknown account API error";

                        throw new InvalidOperationException(
                            "Binance futures account API error: "
                            + apiError );
                    }

                    if ( result.Data == null ) {

                        throw new InvalidOperationException(
                            "Binance returned null futures account data." );
                    }

                    BinanceFuturesAccountInfoAsset? usdt =
                        result.Data.Assets.FirstOrDefault(
                            a =>
                                string.Equals(
                                    a.Asset,
                                    "USDT",
                                    StringComparison.OrdinalIgnoreCase ) );

                    // A missing USDT asset is treated as a failure and retried, not reported as a
                    // zero balance.
                    if ( usdt == null ) {

                        throw new InvalidOperationException(
                            "USDT futures balance was not returned." );
                    }

                    decimal walletBalance =
                        usdt.WalletBalance;

                    decimal unrealizedProfit =
                        result.Data.TotalUnrealizedProfit;

                    TLogger.mLog(
                        "[FUTURES-BALANCE] "
                        + $"Wallet={walletBalance} | "
                        + $"UnrealizedPnL={unrealizedProfit} | "
                        + $"Equity="
                        + $"{walletBalance + unrealizedProfit}" );

                    return (
                        walletBalance,
                        unrealizedProfit );
                }
                catch ( Exception ex ) {

                    lastError = ex;

                    TLogger.mLog(
                        $"[FUTURES-BALANCE] Attempt {attempt}/3 failed: "
                        + ex.Message );

                    // On the last attempt the loop breaks without waiting, so no delay comes after
                    // the final failure.
                    if ( attempt == 3 ) {

                        break;
                    }

                    // Backoff doubles from the base: attempt 1 gives 1000·2⁰ = 1000 ms and attempt
                    // 2 gives 1000·2¹ = 2000 ms.
                    await Task.Delay(
                        1000 * ( 1 << ( attempt - 1 ) ) );
                }
            }

            throw new InvalidOperationException(
                "Unable to retrieve Binance futures balance after "
                + "3 attempts.",
                lastError );
        }

        /// <summary>
        /// Makes two sequential calls and does no retry. The wallet balance comes from the balances
        /// endpoint and the unrealized total from the account endpoint, and a failure in either
        /// throws.
        /// </summary>
        public async Task<(decimal WalletBalance, decimal UnrealizedProfit)> 
            GetFuturesUsdtBalanceAsyncOld2() {

            WebCallResult<BinanceUsdFuturesAccountBalance[]> balanceResult =
                await client.UsdFuturesApi.Account.GetBalancesAsync();

            if ( !balanceResult.Success ) {

                TLogger.mLog(
                    "GetFuturesUsdtBalanceAsync balance error: "
                    + balanceResult.Error?.ToString() );

                throw new InvalidOperationException(
                    "Unable to retrieve Binance futures balances." );
            }

            BinanceUsdFuturesAccountBalance? usdt =
                balanceResult.Data.FirstOrDefault(
                    a =>
                        a.Asset.Equals(
                            "USDT",
                            StringComparison.OrdinalIgnoreCase ) );

            if ( usdt == null ) {

                throw new InvalidOperationException(
                    "USDT futures balance was not returned." );
            }

            WebCallResult<BinanceFuturesAccountInfoV3> accountResult =
                await client.UsdFuturesApi.Account.GetAccountInfoV3Async();

            if ( !accountResult.Success ) {

                TLogger.mLog(
                    "GetFuturesUsdtBalanceAsync account error: "
                    + accountResult.Error?.ToString() );

                throw new InvalidOperationException(
                    "Unable to retrieve Binance futures account information." );
            }

            decimal walletBalance =
                usdt.WalletBalance;

            decimal unrealizedProfit =
                accountResult.Data.TotalUnrealizedProfit;

            TLogger.mLog(
                "[FUTURES-BALANCE] "
                + $"Wallet={walletBalance} | "
                + $"UnrealizedPnL={unrealizedProfit} | "
                + $"Equity="
                + $"{walletBalance + unrealizedProfit}" );

            return (
                walletBalance,
                unrealizedProfit );
        }

        /// <summary>
        /// Unlike the other balance readers, a failed call or a missing USDT entry returns (0, 0)
        /// rather than throwing. The first element here is the available balance, not the wallet
        /// balance.
        /// </summary>
        public async Task<( decimal WalletBalance, decimal UnrealizedProfit )>
            GetFuturesUsdtBalanceAsyncOld() {

            WebCallResult<BinanceUsdFuturesAccountBalance[]> result =
                await client.UsdFuturesApi.Account.GetBalancesAsync();

            if ( !result.Success ) {

                TLogger.mLog(
                    "GetFuturesUsdtBalanceAsync error: " +
                    result.Error?.ToString() );

                return (0m, 0m);
            }

            BinanceUsdFuturesAccountBalance? usdt =
                result.Data.FirstOrDefault(
                    a => a.Asset.Equals( "USDT", StringComparison.OrdinalIgnoreCase ) );

            if ( usdt != null ) {

                return (
                    usdt.AvailableBalance,
                    usdt.CrossUnrealizedPnl.Value
                );
            }

            return (0m, 0m);

        }

        /// <summary>
        /// Returns only the free spot USDT, without locked funds. If the account has no USDT entry
        /// the result is 0; a failed call throws.
        /// </summary>
        public async Task<decimal> mGetUsdtBalanceAsync() {

            WebCallResult<BinanceAccountInfo> acct =
                await client.SpotApi.Account.GetAccountInfoAsync();

            if ( !acct.Success ) {

                throw new Exception( "Failed to fetch account info." );

            }

            BinanceBalance? usdt =
                acct.Data.Balances.FirstOrDefault(
                    b => b.Asset.Equals( "USDT", StringComparison.OrdinalIgnoreCase ) );

            return usdt?.Available ?? 0m;

        }

        /// <summary>
        /// Drops assets whose free amount is zero, so an asset held entirely in open orders does
        /// not appear.
        /// </summary>
        public async Task<List<(string Symbol, decimal Available)>> mGetHoldingsAsync() {

            WebCallResult<BinanceAccountInfo> acct =
                await client.SpotApi.Account.GetAccountInfoAsync();

            if ( !acct.Success ) {

                throw new Exception( "Failed to fetch account info." );

            }

            return acct.Data.Balances
                        .Where( b => b.Available > 0 )
                        .Select( b => (b.Asset, b.Available) )
                        .ToList();

        }
        /// <summary>
        /// Takes a trading pair and strips "USDT" to find the base asset, so "BTCUSDT" looks up
        /// "BTC". The first tuple element carries the balance's Total, and Locked is always
        /// returned as 0. An asset with no balance entry yields (0, 0).
        /// </summary>
        public async Task<(decimal Available, decimal Locked)> mGetHoldingAsync( string symbol ) {

            WebCallResult<BinanceAccountInfo> result = await client.SpotApi.Account.GetAccountInfoAsync();
            if ( !result.Success ) {
                throw new Exception( "Failed to fetch account info." + result.Error?.ToString() );
            }

            string asset = symbol.Replace( "USDT", "" );
            BinanceBalance? balance = result.Data.Balances.FirstOrDefault( b => b.Asset.Equals( asset, StringComparison.OrdinalIgnoreCase ) );
            if ( balance == null ) {
                return (0m, 0m);
            }

            return ( balance.Total, 0m );

        }

        /// <summary>
        /// Returns the order status only when the order matches a complete one-way reduce-only
        /// market close of exactly the expected size; otherwise it returns null, after logging when
        /// the order was found. Invalid input returns null without calling the exchange.
        /// </summary>
        public async Task<TNearTpOrderStatus?>
            mVerifyNearTpCloseOrderAsync(
                string symbol,
                long orderId,
                bool isLong,
                decimal expectedCloseQty ) {

            if ( orderId <= 0
                 || expectedCloseQty <= 0m ) {

                return null;
            }

            TNearTpOrderStatus? status =
                await mGetNearTpOrderStatusAsync(
                    symbol,
                    orderId );

            if ( status == null ) {

                return null;
            }

            // Closing a long means selling and closing a short means buying, so the required side
            // depends on the position direction.
            OrderSide expectedCloseSide =
                isLong
                    ? OrderSide.Sell
                    : OrderSide.Buy;

            // PositionSide.Both matches one-way position mode. Filled quantity must equal the
            // expected quantity exactly as decimals: 0.010 equals 0.01, but a fill of 0.009
            // against 0.01 fails, even though the order's status is Filled.
            bool verified =
                status.OrderId == orderId
                && status.Status == OrderStatus.Filled
                && status.Type == FuturesOrderType.Market
                && status.Side == expectedCloseSide
                && status.PositionSide == PositionSide.Both
                && status.ReduceOnly
                && status.QuantityFilled == expectedCloseQty
                && status.AverageFillPrice > 0m;

            if ( !verified ) {

                TLogger.mLog(
                    $"[NearTP] CLOSE NOT VERIFIED Symbol={symbol} "
                    + $"OrderId={orderId} "
                    + $"Status={status.Status} "
                    + $"Filled={status.QuantityFilled} "
                    + $"Expected={expectedCloseQty} "
                    + $"ReduceOnly={status.ReduceOnly}" );

                return null;
            }

            TLogger.mLog(
                $"[NearTP] CLOSE VERIFIED Symbol={symbol} "
                + $"OrderId={status.OrderId} "
                + $"Filled={status.QuantityFilled} "
                + $"AveragePrice={status.AverageFillPrice}" );

            return status;
        }

        /// <summary>
        /// Maps the exchange order into TNearTpOrderStatus. Any API failure, null data or thrown
        /// exception becomes null, so callers can't tell a missing order from a network error.
        /// </summary>
        public async Task<TNearTpOrderStatus?>
            mGetNearTpOrderStatusAsync(
                string symbol,
                long orderId ) {

            try {

                WebCallResult<BinanceUsdFuturesOrder>
                    statusResult =
                        await client.UsdFuturesApi.Trading
                            .GetOrderAsync( symbol, orderId );

                if ( !statusResult.Success
                     || statusResult.Data == null ) {

                    TLogger.mLog(
                        "[NearTP] Futures order lookup failed. "
                        + $"Symbol={symbol} OrderId={orderId} "
                        + $"Error={statusResult.Error?.Message}" );

                    return null;
                }

                BinanceUsdFuturesOrder data =
                    statusResult.Data;

                return new TNearTpOrderStatus {
                    OrderId =
                        data.Id,
                    Status =
                        data.Status,
                    Quantity =
                        data.Quantity,
                    QuantityFilled =
                        data.QuantityFilled,
                    AverageFillPrice =
                        data.AveragePrice,
                    ReduceOnly =
                        data.ReduceOnly,
                    Side =
                        data.Side,
                    PositionSide =
                        data.PositionSide,
                    Type =
                        data.Type
                };
            }
            catch ( Exception ex ) {

                TLogger.mLog(
                    "[NearTP] Futures order lookup exception: "
                    + ex.Message );

                return null;
            }
        }


        /// <summary>
        /// Same lookup as mGetNearTpOrderStatusAsync, but it keeps only status and filled quantity,
        /// and it returns null on every failure in the same way.
        /// </summary>
        public async Task<TBinanceOrderStatus?>
            mGetFuturesOrderStatus(
                string symbol,
                long orderId ) {

            try {

                WebCallResult<BinanceUsdFuturesOrder>
                    statusResult =
                        await client.UsdFuturesApi.Trading
                            .GetOrderAsync(
                                symbol,
                                orderId );

                if ( !statusResult.Success
                     || statusResult.Data == null ) {

                    TLogger.mLog(
                        "[NearTP] Futures order lookup failed: "
                        + $"Symbol={symbol}, "
                        + $"OrderId={orderId}, "
                        + $"Error={statusResult.Error?.Message}" );

                    return null;
                }

                return new TBinanceOrderStatus {
                    Status =
                        statusResult.Data.Status,
                    QuantityFilled =
                        statusResult.Data.QuantityFilled
                };
            }
            catch ( Exception ex ) {

                TLogger.mLog(
                    "[NearTP] Futures order lookup exception: "
                    + ex.Message );

                return null;
            }
        }

        /// <summary>
        /// Average cost per unit over all buy fills, with each fill's fee added to that fill's
        /// cost; sells are ignored. Example: buys of 1 at 100 with fee 0.1 and 2 at 130 with fee 0
        /// give (100 + 0.1 + 260) / 3 = 120.0333….
        /// </summary>
        public async Task<decimal> mCalculateCostBasisAsync( string symbol ) {

            List<TBinanceTrade> trades =
                await mGetTraceHistory( symbol );

            decimal totalCost = 0;
            decimal totalQty = 0;

            // Fee is added as a raw number to the price-times-quantity cost, whatever asset it was
            // charged in.
            foreach ( TBinanceTrade t in trades ) {

                if ( t.IsBuyer ) {

                    totalCost +=
                        ( t.Price * t.Quantity ) + t.Fee;
                    totalQty +=
                        t.Quantity;

                }

            }

            decimal avgCost = 0;

            // With no buy fills, or an empty history, the result stays 0 and no division happens.
            if ( totalQty > 0 ) {

                avgCost = totalCost / totalQty;

            }

            return avgCost;
        }

        /// <summary>
        /// Downloads the full spot exchange info on every call and matches the symbol
        /// case-insensitively. Any failure returns all nulls, and each filter is read
        /// independently, so a symbol with a lot filter but no min-notional filter returns a null
        /// MinNotional alongside real lot values.
        /// </summary>
        public async Task<(decimal? MinNotional, decimal? MinQty, decimal? StepSize)>
            mGetSymbolFiltersAsync(
                string symbol ) {

            try {

                WebCallResult<BinanceExchangeInfo> result =
                    await client.SpotApi
                        .ExchangeData
                        .GetExchangeInfoAsync();

                if ( !result.Success ||
                     result.Data == null ) {

                    TLogger.mLog(
                        $"Failed to get exchange info: {result.Error}" );

                    return (
                        null,
                        null,
                        null );
                }

                BinanceSymbol? sym =
                    result.Data.Symbols
                        .FirstOrDefault(
                            s =>
                                s.Name.Equals(
                                    symbol,
                                    StringComparison.OrdinalIgnoreCase ) );

                if ( sym == null ) {

                    TLogger.mLog(
                        $"Symbol {symbol} not found in exchange info" );

                    return (
                        null,
                        null,
                        null );
                }

                decimal? minNotional = null;
                decimal? minQty = null;
                decimal? stepSize = null;

                BinanceSymbolLotSizeFilter? lotFilter =
                    sym.Filters
                        .OfType<BinanceSymbolLotSizeFilter>()
                        .FirstOrDefault();

                if ( lotFilter != null ) {

                    minQty = lotFilter.MinQuantity;
                    stepSize = lotFilter.StepSize;

                }

                // Only the MIN_NOTIONAL filter type is searched, so symbols that publish their
                // notional limit under another filter type report null here.
                BinanceSymbolMinNotionalFilter? nbsFilter =
                    sym.Filters
                        .OfType<BinanceSymbolMinNotionalFilter>()
                        .FirstOrDefault();

                if ( nbsFilter != null ) {

                    minNotional = nbsFilter.MinNotional;

                }

                return (
                    minNotional,
                    minQty,
                    stepSize );

            }
            catch ( Exception ex ) {

                TLogger.mLog(
                    "mGetSymbolFiltersAsync error: " + ex.Message );
                return (
                    null,
                    null,
                    null );

            }

        }

        /// <summary>
        /// Works for any symbol, whatever its name says. A failed lookup returns 0 and does not
        /// throw.
        /// </summary>
        public async Task<decimal> mGetCurrentBtcPriceAsync( string symbol ) {

            WebCallResult<BinancePrice> priceResult =
                await client.SpotApi.ExchangeData.GetPriceAsync( symbol );

            if ( !priceResult.Success ) {

                return 0;

            }

            return priceResult.Data.Price;

        }

        /// <summary>
        /// Gain = (current price − average buy cost) × held amount. For example, price 120, cost
        /// 100 and holding 0.5 give 10. All three lookups run before the zero-quantity check, so
        /// that check saves no API calls.
        /// </summary>
        public async Task<decimal> mCalculateUnrealizedGainAsync( string symbol ) {

            decimal currentPrice =
                await mGetCurrentBtcPriceAsync( symbol );

            // The holding's Total, which mGetHoldingAsync returns in its Available slot, so
            // amounts in open orders are included.
            decimal quantity =
                ( await mGetHoldingAsync( symbol ) ).Available;

            decimal costBasis =
                await mCalculateCostBasisAsync( symbol );

            if ( quantity == 0 || currentPrice <= 0 ) {

                return 0;

            }

            decimal unrealized =
                ( currentPrice - costBasis ) * quantity;

            return unrealized;
        }


        /// <summary>
        /// Attempts to fill in missing fee data for any trades in the trade list that are not yet verified.
        /// </summary>
        public async Task mResolvePendingFeesAsync( TTradeFlowManager vTrades ) {

            foreach ( TTradeFlow? trade in
                vTrades.mGetAllTrades()
                        .Where( t => t.PendingFee ) ) {

                WebCallResult<BinanceTrade[]> fills =
                    await client.SpotApi.Trading
                        .GetUserTradesAsync(
                            trade.TargetAsset );


                if ( fills.Success ) {

                    BinanceTrade? matching =
                        fills.Data.FirstOrDefault( t => t.OrderId == trade.OrderId );

                    if ( matching != null ) {

                        trade.Fee = matching.Fee;
                        trade.FeeAsset = matching.FeeAsset;
                        // Clearing the flag after the fee is set keeps this trade out of the next
                        // pass.
                        trade.PendingFee = false;
                        TLogger.mLog(
                            $"Fee resolved for order {trade.OrderId}: " +
                            $"{trade.Fee} {trade.FeeAsset}" );

                    }

                }

            }

        }


        /// <summary>
        /// Loads the spot fill history for one symbol, marks every entry as "Filled", and derives
        /// source and target symbols from the trade side and fee asset. A failed request yields an
        /// empty list, which callers cannot tell apart from having no trades.
        /// </summary>
        public async Task<List<TBinanceTrade>>
            mGetTraceHistory( string symbol ) {

            WebCallResult<BinanceTrade[]> fills =
                await client.SpotApi.Trading
                    .GetUserTradesAsync(
                        symbol );

            List<TBinanceTrade> trades = new();

            if ( fills.Success ) {

                foreach ( BinanceTrade f in fills.Data ) {

                    // The empty-symbol branch keeps every fill returned.
                    if ( f.Symbol == symbol || string.IsNullOrEmpty( symbol ) ) {

                        trades.Add( new TBinanceTrade {
                            Status =
                                "Filled",
                            Id =
                                f.Id,
                            Price =
                                f.Price,
                            Quantity =
                                f.Quantity,
                            TimeStamp =
                                f.Timestamp,
                            IsBuyer =
                                f.IsBuyer,
                            Fee =
                                f.Fee,
                            FeeAsset =
                                f.FeeAsset,
                            SourceSymbol =
                                f.IsBuyer
                                    ? symbol.Replace(
                                        f.FeeAsset,
                                        "" )
                                    : symbol,
                            TargetSymbol =
                                f.IsBuyer
                                    ? symbol
                                    : f.FeeAsset
                        } );

                    }

                }

            }


            return trades;
        }





        /// <summary>
        /// Rounds down to a whole multiple of step, for example 0.01237 with step 0.001 gives
        /// 0.012. A zero or negative step returns the value unchanged.
        /// </summary>
        public static decimal FloorToStep( decimal value, decimal step ) {

            if ( step <= 0m ) {

                return value;

            }

            return Math.Floor( value / step ) * step;

        }

        /// <summary>
        /// Rounds up to a whole multiple of step, for example 0.01231 with step 0.001 gives 0.013.
        /// A zero or negative step returns the value unchanged.
        /// </summary>
        private static decimal CeilToStep( decimal value, decimal step ) {

            if ( step <= 0m ) {

                return value;
            }

            return Math.Ceiling( value / step ) * step;
        }

        /// <summary>
        /// Reads quantity step, minimum quantity and price tick for a futures symbol from the
        /// futures exchange info. The symbol match is exact and case-sensitive, unlike the spot
        /// filter lookup.
        /// </summary>
        public async Task<( decimal stepSize, decimal minQty, decimal tickSize )> GetFuturesSymbolConstraintsAsync( string symbol ) {

            WebCallResult<BinanceFuturesUsdtExchangeInfo> exchangeInfo =
                await client.UsdFuturesApi.ExchangeData.GetExchangeInfoAsync();

            if ( !exchangeInfo.Success ) {

                throw new Exception( $"Failed to get exchange info: {exchangeInfo.Error}" );

            }



            BinanceFuturesUsdtSymbol s = exchangeInfo.Data.Symbols.FirstOrDefault( s => s.Name == symbol );
            BinanceSymbolLotSizeFilter? lotFilter = s.LotSizeFilter;

            decimal stepSize = lotFilter.StepSize;
            decimal minQty = lotFilter.MinQuantity;
            decimal tickSize = s.PriceFilter.TickSize;

            return ( stepSize, minQty, tickSize );

        }




        /// <summary>
        /// Converts a USD amount into a spot quantity floored to the lot step. Example: 100 / 30000
        /// = 0.0033333… with step 0.0001 gives 0.0033. validLot is false when the lookup fails or
        /// the result is below MinQuantity. In the below-minimum case the floored quantity is still
        /// returned, so callers must check the flag.
        /// </summary>
        public async Task<( decimal validQuantity, bool validLot )>
                mGetValidQuantityFromAmountAsync(
                    string symbol,
                    decimal amountUsd,
                    decimal marketPrice ) {

            bool validLot = true;
            decimal validQuantity = 0m;

            WebCallResult<BinanceExchangeInfo> exchangeInfoResult =
                await client.SpotApi
                    .ExchangeData
                    .GetExchangeInfoAsync();

            if ( !exchangeInfoResult.Success ) {

                TLogger.mLog(
                    "Failed to get exchange info: "
                    + exchangeInfoResult.Error?.Message );

                validLot = false;

            }
            else {

                // The match is exact and case-sensitive, so "btcusdt" is reported as not found
                // here.
                BinanceSymbol? sym =
                    exchangeInfoResult.Data.Symbols
                    .FirstOrDefault( s => s.Name == symbol );

                if ( sym == null ) {

                    TLogger.mLog(
                        $"Symbol {symbol} not found." );

                    validLot = false;

                }
                else {

                    BinanceSymbolLotSizeFilter? lotFilter =
                        sym.LotSizeFilter;

                    if ( lotFilter == null ) {

                        TLogger.mLog(
                            "LOT_SIZE filter not available." );

                        validLot = false;
                    }
                    else {

                        decimal stepSize =
                            lotFilter.StepSize;

                        // Decimal division by zero throws DivideByZeroException, so a zero market
                        // price here, or a zero step size below, raises an exception rather than
                        // setting validLot to false.
                        decimal rawQuantity =
                            amountUsd / marketPrice;

                        // Same rounding as FloorToStep, but with no guard for a zero step.
                        validQuantity =
                            Math.Floor( rawQuantity / stepSize ) * stepSize;

                        if ( validQuantity < lotFilter.MinQuantity ) {

                            TLogger.mLog(
                                $"Calculated quantity ({validQuantity}) is below " +
                                $"MinQty ({lotFilter.MinQuantity})." );

                            validLot = false;

                        }

                    }

                }

            }

            return (
                validQuantity,
                validLot );
        }
    }
}
