// Stand-in for Binance.Net (not served here): the REST client with the calls the callers make,
// each served by the local exchange in LocalExchange.cs. See README.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Spot;
using Binance.Net.Objects.Options;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;

namespace Binance.Net.Objects.Options
{
    public class BinanceRestOptions
    {
        public ApiCredentials ApiCredentials { get; set; }
    }
}

namespace Binance.Net.Clients
{
    /// <summary>The REST client: spot and USD-M futures APIs of the local exchange.</summary>
    public class BinanceRestClient
    {
        public BinanceRestClient()
        {
            ClientOptions = new BinanceRestOptions();
            SpotApi = new BinanceRestClientSpotApi();
            UsdFuturesApi = new BinanceRestClientUsdFuturesApi();
        }

        public BinanceRestOptions ClientOptions { get; }
        public BinanceRestClientSpotApi SpotApi { get; }
        public BinanceRestClientUsdFuturesApi UsdFuturesApi { get; }
    }

    /// <summary>What an API root and its groups share: the credentials it signs with.</summary>
    public abstract class BinanceRestApi
    {
        internal ApiCredentials Credentials { get; private set; }

        public void SetApiCredentials(ApiCredentials credentials)
        {
            Credentials = credentials;
        }

        /// <summary>
        /// Runs the operation at once and returns an already completed task, so an await on any
        /// call here never yields; Binance.Net sends an HTTP request and completes the task when
        /// the answer arrives. The ct argument that every method here takes is ignored, while
        /// Binance.Net passes it on to cancel the request.
        /// </summary>
        internal Task<WebCallResult<T>> mSigned<T>(string method, string path, Func<ExchangeState, Market, T> op) =>
            Task.FromResult(LocalExchange.mSigned(Credentials, method, path, op));

        internal static Task<WebCallResult<T>> mPublic<T>(string method, string path, Func<Market, T> op) =>
            Task.FromResult(LocalExchange.mPublic(method, path, op));

        internal static IBinanceKline[] mKlines(Market market, string symbol, KlineInterval interval, DateTime? startTime, DateTime? endTime, int? limit)
        {
            SymbolInfo lInfo = market.mSymbol(symbol);
            int lLimit = Math.Min(Math.Max(limit ?? 500, 1), 1500);
            IEnumerable<Binance.Net.Objects.Models.BinanceKline> lRows = market.mKlines(lInfo.Symbol, interval);
            if (startTime.HasValue)
                lRows = lRows.Where(k => k.OpenTime >= startTime.Value.ToUniversalTime());
            if (endTime.HasValue)
                lRows = lRows.Where(k => k.OpenTime <= endTime.Value.ToUniversalTime());
            List<Binance.Net.Objects.Models.BinanceKline> lList = lRows.ToList();
            lList = startTime.HasValue ? lList.Take(lLimit).ToList() : lList.Skip(Math.Max(0, lList.Count - lLimit)).ToList();
            return lList.Select(LocalExchange.mCopy).ToArray<IBinanceKline>();
        }
    }

    public class BinanceRestClientSpotApi : BinanceRestApi
    {
        public BinanceRestClientSpotApi()
        {
            Account = new BinanceRestClientSpotApiAccount(this);
            ExchangeData = new BinanceRestClientSpotApiExchangeData();
            Trading = new BinanceRestClientSpotApiTrading(this);
        }

        public BinanceRestClientSpotApiAccount Account { get; }
        public BinanceRestClientSpotApiExchangeData ExchangeData { get; }
        public BinanceRestClientSpotApiTrading Trading { get; }
    }

    public class BinanceRestClientUsdFuturesApi : BinanceRestApi
    {
        public BinanceRestClientUsdFuturesApi()
        {
            Account = new BinanceRestClientUsdFuturesApiAccount(this);
            ExchangeData = new BinanceRestClientUsdFuturesApiExchangeData();
            Trading = new BinanceRestClientUsdFuturesApiTrading(this);
        }

        public BinanceRestClientUsdFuturesApiAccount Account { get; }
        public BinanceRestClientUsdFuturesApiExchangeData ExchangeData { get; }
        public BinanceRestClientUsdFuturesApiTrading Trading { get; }
    }

    // ====================================================================== spot

    public class BinanceRestClientSpotApiAccount
    {
        private readonly BinanceRestApi _api;

        internal BinanceRestClientSpotApiAccount(BinanceRestApi api) { _api = api; }

        public Task<WebCallResult<BinanceAccountInfo>> GetAccountInfoAsync(CancellationToken ct = default) =>
            _api.mSigned("GET", "/api/v3/account", (s, m) => new BinanceAccountInfo
            {
                Balances = s.SpotBalances
                    .Select(b => new BinanceBalance { Asset = b.Key, Available = b.Value.Free, Total = b.Value.Free + b.Value.Locked })
                    .ToArray(),
            });
    }

    public class BinanceRestClientSpotApiExchangeData
    {
        public Task<WebCallResult<BinanceExchangeInfo>> GetExchangeInfoAsync(CancellationToken ct = default) =>
            BinanceRestApi.mPublic("GET", "/api/v3/exchangeInfo", m => new BinanceExchangeInfo
            {
                Symbols = m.Symbols.Values.Select(i =>
                {
                    var lLot = new BinanceSymbolLotSizeFilter { MinQuantity = i.MinQuantity, StepSize = i.StepSize };
                    return new BinanceSymbol
                    {
                        Name = i.Symbol,
                        LotSizeFilter = lLot,
                        Filters = new BinanceSymbolFilter[] { new BinanceSymbolPriceFilter { TickSize = i.TickSize }, lLot, new BinanceSymbolMinNotionalFilter { MinNotional = i.MinNotional } },
                    };
                }).ToArray(),
            });

        public Task<WebCallResult<BinancePrice>> GetPriceAsync(string symbol, CancellationToken ct = default) =>
            BinanceRestApi.mPublic("GET", "/api/v3/ticker/price", m =>
            {
                SymbolInfo lInfo = m.mSymbol(symbol);
                return new BinancePrice { Price = m.mPriceOrFail(lInfo.Symbol) };
            });

        public Task<WebCallResult<DateTime>> GetServerTimeAsync(CancellationToken ct = default) =>
            BinanceRestApi.mPublic("GET", "/api/v3/time", m => m.Now);
    }

    public class BinanceRestClientSpotApiTrading
    {
        private readonly BinanceRestApi _api;

        internal BinanceRestClientSpotApiTrading(BinanceRestApi api) { _api = api; }

        /// <summary>
        /// A market order fills at once at the current price (by base quantity or by quote
        /// quantity); a limit order holds its funds and waits until the price reaches it.
        /// </summary>
        public Task<WebCallResult<BinanceOrder>> PlaceOrderAsync(
            string symbol,
            OrderSide side,
            SpotOrderType type,
            decimal? quantity = null,
            decimal? quoteQuantity = null,
            string newClientOrderId = null,
            decimal? price = null,
            TimeInForce? timeInForce = null,
            CancellationToken ct = default) =>
            _api.mSigned("POST", "/api/v3/order", (s, m) =>
            {
                SymbolInfo lInfo = m.mSymbol(symbol);
                decimal lMarket = m.mPriceOrFail(lInfo.Symbol);
                // The timeInForce argument is ignored, and a limit order without it is accepted in
                // this stub, unlike the Binance spot API, which rejects a LIMIT order that lacks
                // timeInForce as a missing mandatory parameter.
                decimal lPrice = type == SpotOrderType.Limit
                    ? price ?? throw new ExchangeException(-1102, "Mandatory parameter 'price' was not sent.")
                    : lMarket;
                decimal lQty = quantity
                    ?? (quoteQuantity.HasValue && lInfo.StepSize > 0
                        ? Math.Floor(quoteQuantity.Value / lPrice / lInfo.StepSize) * lInfo.StepSize
                        : throw new ExchangeException(-1102, "Mandatory parameter 'quantity' was not sent."));
                LocalExchange.mCheckQuantity(lInfo, lQty, lPrice, false);

                SpotBalance lPay = s.mSpot(side == OrderSide.Buy ? lInfo.QuoteAsset : lInfo.BaseAsset);
                decimal lNeeded = side == OrderSide.Buy ? lQty * lPrice : lQty;
                if (lPay.Free < lNeeded)
                    throw new ExchangeException(-2010, "Account has insufficient balance for requested action.");

                BinanceOrder lOrder = new BinanceOrder
                {
                    Id = s.mNewId(),
                    ClientOrderId = newClientOrderId ?? Guid.NewGuid().ToString("N"),
                    Symbol = lInfo.Symbol,
                    Side = side,
                    Type = type,
                    Status = OrderStatus.New,
                    Price = type == SpotOrderType.Limit ? lPrice : 0m,
                    Quantity = lQty,
                };
                s.SpotOrders.Add(lOrder);
                bool lMarketable = type == SpotOrderType.Market
                    || (side == OrderSide.Buy ? lMarket <= lPrice : lMarket >= lPrice);
                if (type == SpotOrderType.Limit)
                {
                    lPay.Free -= lNeeded;
                    lPay.Locked += lNeeded;
                }
                if (lMarketable)
                    LocalExchange.mExecuteSpot(s, lInfo, lOrder, lQty, lMarket, type == SpotOrderType.Limit, m.Now);
                else
                    s.CheckedUntil[lOrder.Id] = m.Now;
                return LocalExchange.mCopy(lOrder);
            });

        public Task<WebCallResult<BinanceOrder>> GetOrderAsync(string symbol, long? orderId = null, string origClientOrderId = null, CancellationToken ct = default) =>
            _api.mSigned("GET", "/api/v3/order", (s, m) =>
            {
                SymbolInfo lInfo = m.mSymbol(symbol);
                BinanceOrder lOrder = s.SpotOrders.FirstOrDefault(o => o.Symbol == lInfo.Symbol
                    && ((orderId.HasValue && o.Id == orderId.Value) || (origClientOrderId != null && o.ClientOrderId == origClientOrderId)));
                return LocalExchange.mCopy(lOrder ?? throw new ExchangeException(-2013, "Order does not exist."));
            });

        public Task<WebCallResult<BinanceOrder[]>> GetOpenOrdersAsync(string symbol = null, CancellationToken ct = default) =>
            _api.mSigned("GET", "/api/v3/openOrders", (s, m) =>
            {
                string lSymbol = symbol == null ? null : m.mSymbol(symbol).Symbol;
                return s.SpotOrders.Where(o => o.Status == OrderStatus.New && (lSymbol == null || o.Symbol == lSymbol))
                    .Select(LocalExchange.mCopy).ToArray();
            });

        public Task<WebCallResult<BinanceOrder[]>> CancelAllOrdersAsync(string symbol, CancellationToken ct = default) =>
            _api.mSigned("DELETE", "/api/v3/openOrders", (s, m) =>
            {
                string lSymbol = m.mSymbol(symbol).Symbol;
                List<BinanceOrder> lOpen = s.SpotOrders.Where(o => o.Status == OrderStatus.New && o.Symbol == lSymbol).ToList();
                foreach (BinanceOrder o in lOpen)
                    LocalExchange.mCancelSpot(s, m, o);
                return lOpen.Select(LocalExchange.mCopy).ToArray();
            });

        public Task<WebCallResult<BinanceTrade[]>> GetUserTradesAsync(string symbol, CancellationToken ct = default) =>
            _api.mSigned("GET", "/api/v3/myTrades", (s, m) =>
            {
                string lSymbol = m.mSymbol(symbol).Symbol;
                return s.SpotTrades.Where(t => t.Symbol == lSymbol).Select(LocalExchange.mCopy).ToArray();
            });
    }

    // ====================================================================== USD-M futures

    public class BinanceRestClientUsdFuturesApiAccount
    {
        private readonly BinanceRestApi _api;

        internal BinanceRestClientUsdFuturesApiAccount(BinanceRestApi api) { _api = api; }

        public Task<WebCallResult<BinanceFuturesAccountInfoV3>> GetAccountInfoV3Async(CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v3/account", (s, m) => new BinanceFuturesAccountInfoV3
            {
                Assets = new[] { new BinanceFuturesAccountInfoAsset { Asset = "USDT", WalletBalance = s.FuturesWalletBalance } },
                TotalUnrealizedProfit = LocalExchange.mUnrealized(s, m),
            });

        public Task<WebCallResult<BinanceUsdFuturesAccountBalance[]>> GetBalancesAsync(CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v3/balance", (s, m) => new[]
            {
                new BinanceUsdFuturesAccountBalance
                {
                    Asset = "USDT",
                    WalletBalance = s.FuturesWalletBalance,
                    AvailableBalance = LocalExchange.mAvailable(s, m),
                    CrossUnrealizedPnl = LocalExchange.mUnrealized(s, m),
                },
            });

        public Task<WebCallResult<BinanceFuturesPositionMode>> GetPositionModeAsync(CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v1/positionSide/dual", (s, m) => new BinanceFuturesPositionMode { IsHedgeMode = s.HedgeMode });

        public Task<WebCallResult<BinanceFuturesInitialLeverageChangeResult>> ChangeInitialLeverageAsync(string symbol, int leverage, CancellationToken ct = default) =>
            _api.mSigned("POST", "/fapi/v1/leverage", (s, m) =>
            {
                string lSymbol = m.mSymbol(symbol).Symbol;
                if (leverage < 1 || leverage > 125)
                    throw new ExchangeException(-4028, $"Leverage {leverage} is not valid.");
                s.Leverage[lSymbol] = leverage;
                return new BinanceFuturesInitialLeverageChangeResult { Symbol = lSymbol, Leverage = leverage };
            });

        public Task<WebCallResult<BinanceFuturesChangeMarginTypeResult>> ChangeMarginTypeAsync(string symbol, FuturesMarginType marginType, CancellationToken ct = default) =>
            _api.mSigned("POST", "/fapi/v1/marginType", (s, m) =>
            {
                string lSymbol = m.mSymbol(symbol).Symbol;
                if (s.Positions.Any(p => p.Symbol == lSymbol))
                    throw new ExchangeException(-4048, "Margin type cannot be changed if there exists position.");
                s.MarginType[lSymbol] = marginType;
                return new BinanceFuturesChangeMarginTypeResult { Symbol = lSymbol, MarginType = marginType };
            });

        /// <summary>
        /// With a symbol: its rows for each position side of the account's mode, empty ones too;
        /// without: every open position.
        /// </summary>
        public Task<WebCallResult<BinancePositionDetailsUsdt[]>> GetPositionInformationAsync(string symbol = null, CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v2/positionRisk", (s, m) =>
            {
                if (symbol == null)
                    return s.Positions.Select(p => new BinancePositionDetailsUsdt
                    {
                        Symbol = p.Symbol, PositionSide = p.PositionSide, Quantity = p.Amount, EntryPrice = p.EntryPrice,
                    }).ToArray();
                string lSymbol = m.mSymbol(symbol).Symbol;
                PositionSide[] lSides = s.HedgeMode ? new[] { PositionSide.Long, PositionSide.Short } : new[] { PositionSide.Both };
                return lSides.Select(side =>
                {
                    PositionRow p = s.Positions.FirstOrDefault(r => r.Symbol == lSymbol && r.PositionSide == side);
                    return new BinancePositionDetailsUsdt
                    {
                        Symbol = lSymbol, PositionSide = side, Quantity = p?.Amount ?? 0m, EntryPrice = p?.EntryPrice ?? 0m,
                    };
                }).ToArray();
            });

        /// <summary>Income rows, oldest first, filtered by symbol, type (API name) and time.</summary>
        public Task<WebCallResult<BinanceFuturesIncomeHistory[]>> GetIncomeHistoryAsync(
            string symbol = null,
            string incomeType = null,
            DateTime? startTime = null,
            DateTime? endTime = null,
            int? skipCount = null,
            int? limit = null,
            long? receiveWindow = null,
            CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v1/income", (s, m) =>
            {
                // The receiveWindow argument is ignored in this stub, whereas Binance.Net sends it
                // as recvWindow and the server checks the request's timestamp against it. Without
                // startTime and endTime, every stored row can come back here, while the Binance
                // API then answers with the most recent seven days only.
                string lSymbol = symbol == null ? null : m.mSymbol(symbol).Symbol;
                IncomeType? lType = null;
                if (!string.IsNullOrEmpty(incomeType))
                {
                    lType = Enum.GetValues(typeof(IncomeType)).Cast<IncomeType?>().FirstOrDefault(t =>
                        string.Equals(t.ToString(), incomeType, StringComparison.OrdinalIgnoreCase)
                        || typeof(IncomeType).GetField(t.ToString())
                            .GetCustomAttributes(typeof(CryptoExchange.Net.Attributes.MapAttribute), false)
                            .Cast<CryptoExchange.Net.Attributes.MapAttribute>()
                            .Any(a => a.Values.Contains(incomeType, StringComparer.OrdinalIgnoreCase)))
                        ?? throw new ExchangeException(-1100, "Illegal characters found in parameter 'incomeType'.");
                }
                int lLimit = Math.Min(Math.Max(limit ?? 100, 1), 1000);
                return s.Income
                    .Where(i => (lSymbol == null || i.Symbol == lSymbol)
                        && (lType == null || i.IncomeType == lType)
                        && (!startTime.HasValue || i.Timestamp >= startTime.Value.ToUniversalTime())
                        && (!endTime.HasValue || i.Timestamp <= endTime.Value.ToUniversalTime()))
                    .OrderBy(i => i.Timestamp)
                    .Skip(skipCount ?? 0)
                    .Take(lLimit)
                    .Select(LocalExchange.mCopy)
                    .ToArray();
            });
    }

    public class BinanceRestClientUsdFuturesApiExchangeData
    {
        public Task<WebCallResult<BinanceFuturesUsdtExchangeInfo>> GetExchangeInfoAsync(CancellationToken ct = default) =>
            BinanceRestApi.mPublic("GET", "/fapi/v1/exchangeInfo", m => new BinanceFuturesUsdtExchangeInfo
            {
                Symbols = m.Symbols.Values.Select(i => new BinanceFuturesUsdtSymbol
                {
                    Name = i.Symbol,
                    LotSizeFilter = new BinanceSymbolLotSizeFilter { MinQuantity = i.MinQuantity, StepSize = i.StepSize },
                    PriceFilter = new BinanceSymbolPriceFilter { TickSize = i.TickSize },
                }).ToArray(),
            });

        /// <summary>Klines of the interval, up to now: from startTime forward, else the last ones up to endTime.</summary>
        public Task<WebCallResult<IBinanceKline[]>> GetKlinesAsync(
            string symbol,
            KlineInterval interval,
            DateTime? startTime = null,
            DateTime? endTime = null,
            int? limit = null,
            CancellationToken ct = default) =>
            BinanceRestApi.mPublic("GET", "/fapi/v1/klines", m => BinanceRestApi.mKlines(m, symbol, interval, startTime, endTime, limit));

        public Task<WebCallResult<DateTime>> GetServerTimeAsync(CancellationToken ct = default) =>
            BinanceRestApi.mPublic("GET", "/fapi/v1/time", m => m.Now);

        /// <summary>Answers with the round trip in milliseconds.</summary>
        public Task<WebCallResult<long>> PingAsync(CancellationToken ct = default)
        {
            Stopwatch lWatch = Stopwatch.StartNew();
            return BinanceRestApi.mPublic("GET", "/fapi/v1/ping", m => lWatch.ElapsedMilliseconds);
        }
    }

    public class BinanceRestClientUsdFuturesApiTrading
    {
        private readonly BinanceRestApi _api;

        internal BinanceRestClientUsdFuturesApiTrading(BinanceRestApi api) { _api = api; }

        /// <summary>
        /// A market order fills at once at the current price. A limit order fills at once when the
        /// price is already past it, else waits; stop and take-profit orders wait for stopPrice.
        /// </summary>
        public Task<WebCallResult<BinanceUsdFuturesOrder>> PlaceOrderAsync(
            string symbol,
            OrderSide side,
            FuturesOrderType type,
            decimal? quantity,
            decimal? price = null,
            PositionSide? positionSide = null,
            TimeInForce? timeInForce = null,
            bool? reduceOnly = null,
            string newClientOrderId = null,
            decimal? stopPrice = null,
            bool? closePosition = null,
            CancellationToken ct = default) =>
            _api.mSigned("POST", "/fapi/v1/order", (s, m) =>
            {
                SymbolInfo lInfo = m.mSymbol(symbol);
                decimal lMarket = m.mPriceOrFail(lInfo.Symbol);
                bool lClose = closePosition == true;
                bool lReducing = reduceOnly == true || lClose;
                // The timeInForce argument is ignored here too, so a limit order without it is
                // accepted, unlike the Binance futures API, which requires timeInForce for a LIMIT
                // order.
                if ((type == FuturesOrderType.Limit || type == FuturesOrderType.Stop || type == FuturesOrderType.TakeProfit) && !price.HasValue)
                    throw new ExchangeException(-1102, "Mandatory parameter 'price' was not sent.");
                if (type != FuturesOrderType.Market && type != FuturesOrderType.Limit && !stopPrice.HasValue)
                    throw new ExchangeException(-1102, "Mandatory parameter 'stopPrice' was not sent.");
                if (!lClose)
                    LocalExchange.mCheckQuantity(lInfo, quantity ?? 0m, price ?? lMarket, lReducing);

                BinanceUsdFuturesOrder lOrder = new BinanceUsdFuturesOrder
                {
                    Id = s.mNewId(),
                    ClientOrderId = newClientOrderId ?? Guid.NewGuid().ToString("N"),
                    Symbol = lInfo.Symbol,
                    Side = side,
                    PositionSide = LocalExchange.mResolveSide(s, side, positionSide, lReducing),
                    Type = type,
                    Status = OrderStatus.New,
                    Price = price ?? 0m,
                    StopPrice = stopPrice,
                    Quantity = quantity ?? 0m,
                    ReduceOnly = reduceOnly == true,
                    ClosePosition = lClose,
                    UpdateTime = m.Now,
                };
                if (type == FuturesOrderType.Market
                    || (type == FuturesOrderType.Limit && (side == OrderSide.Buy ? lMarket <= lOrder.Price : lMarket >= lOrder.Price)))
                {
                    lOrder.QuantityFilled = LocalExchange.mExecuteFutures(s, m, lInfo.Symbol, side, positionSide, lOrder.Quantity, lMarket,
                        lReducing, lClose, lOrder.Id, m.Now);
                    lOrder.AveragePrice = lMarket;
                    lOrder.Status = OrderStatus.Filled;
                }
                else if (type != FuturesOrderType.Limit && mWouldTrigger(type, side, stopPrice.Value, lMarket))
                {
                    throw new ExchangeException(-2021, "Order would immediately trigger.");
                }
                else
                {
                    s.CheckedUntil[lOrder.Id] = m.Now;
                }
                s.FuturesOrders.Add(lOrder);
                return LocalExchange.mCopy(lOrder);
            });

        /// <summary>
        /// Places a conditional (algo) order: it waits until the price reaches stopPrice (the
        /// trigger), then fills at its price (limit kinds) or at the trigger (market kinds).
        /// </summary>
        public Task<WebCallResult<BinanceFuturesConditionalOrder>> PlaceConditionalOrderAsync(
            string symbol,
            OrderSide side,
            ConditionalOrderType type,
            decimal? quantity = null,
            decimal? price = null,
            PositionSide? positionSide = null,
            TimeInForce? timeInForce = null,
            bool? reduceOnly = null,
            string newClientOrderId = null,
            decimal? stopPrice = null,
            decimal? activationPrice = null,
            decimal? callbackRate = null,
            WorkingType? workingType = null,
            bool? closePosition = null,
            CancellationToken ct = default) =>
            _api.mSigned("POST", "/fapi/v1/algoOrder", (s, m) =>
            {
                SymbolInfo lInfo = m.mSymbol(symbol);
                decimal lMarket = m.mPriceOrFail(lInfo.Symbol);
                FuturesOrderType lType = type == ConditionalOrderType.StopMarket ? FuturesOrderType.StopMarket
                    : type == ConditionalOrderType.TakeProfit ? FuturesOrderType.TakeProfit
                    : FuturesOrderType.TakeProfitMarket;
                bool lClose = closePosition == true;
                if (!stopPrice.HasValue)
                    throw new ExchangeException(-1102, "Mandatory parameter 'stopPrice' was not sent.");
                // Any trailing parameter is rejected in this stub, while the Binance futures API
                // accepts activationPrice and callbackRate for trailing-stop orders.
                if (activationPrice.HasValue || callbackRate.HasValue)
                    throw new ExchangeException(-1106, "Trailing parameters are not served by this exchange.");
                if (lType == FuturesOrderType.TakeProfit && !price.HasValue)
                    throw new ExchangeException(-1102, "Mandatory parameter 'price' was not sent.");
                if (!lClose)
                    LocalExchange.mCheckQuantity(lInfo, quantity ?? 0m, stopPrice.Value, reduceOnly == true);
                if (mWouldTrigger(lType, side, stopPrice.Value, lMarket))
                    throw new ExchangeException(-2021, "Order would immediately trigger.");

                bool lStop = lType == FuturesOrderType.StopMarket;
                BinanceFuturesConditionalOrder lOrder = new BinanceFuturesConditionalOrder
                {
                    Id = s.mNewId(),
                    ClientOrderId = newClientOrderId ?? Guid.NewGuid().ToString("N"),
                    Symbol = lInfo.Symbol,
                    Side = side,
                    PositionSide = LocalExchange.mResolveSide(s, side, positionSide, reduceOnly == true || lClose),
                    Type = lType,
                    WorkingType = workingType ?? WorkingType.Contract,
                    Status = AlgoOrderStatus.New,
                    Price = price ?? 0m,
                    Quantity = quantity ?? 0m,
                    TriggerPrice = stopPrice,
                    TpTriggerPrice = lStop ? null : stopPrice,
                    SlTriggerPrice = lStop ? stopPrice : null,
                    TpPrice = lStop ? null : price,
                    ReduceOnly = reduceOnly == true,
                    ClosePosition = lClose,
                    CreateTime = m.Now,
                    UpdateTime = m.Now,
                };
                s.ConditionalOrders.Add(lOrder);
                s.CheckedUntil[lOrder.Id] = m.Now;
                return LocalExchange.mCopy(lOrder);
            });

        private static bool mWouldTrigger(FuturesOrderType type, OrderSide side, decimal trigger, decimal market)
        {
            return type == FuturesOrderType.TakeProfit || type == FuturesOrderType.TakeProfitMarket
                ? (side == OrderSide.Buy ? market <= trigger : market >= trigger)
                : (side == OrderSide.Buy ? market >= trigger : market <= trigger);
        }

        private static BinanceFuturesCancelAlgoOrderResult mCancelAlgo(ExchangeState s, Market m, long? algoOrderId, string clientOrderId)
        {
            BinanceFuturesConditionalOrder lOrder = s.ConditionalOrders.FirstOrDefault(o =>
                (algoOrderId.HasValue && o.Id == algoOrderId.Value) || (clientOrderId != null && o.ClientOrderId == clientOrderId));
            if (lOrder == null || lOrder.Status != AlgoOrderStatus.New)
                throw new ExchangeException(-2011, "Unknown order sent.");
            lOrder.Status = AlgoOrderStatus.Canceled;
            lOrder.UpdateTime = m.Now;
            return new BinanceFuturesCancelAlgoOrderResult { AlgoId = lOrder.Id, Success = true, Message = "success" };
        }

        public Task<WebCallResult<BinanceFuturesCancelAlgoOrderResult>> CancelAlgoOrderAsync(long algoOrderId, CancellationToken ct = default) =>
            _api.mSigned("DELETE", "/fapi/v1/algoOrder", (s, m) => mCancelAlgo(s, m, algoOrderId, null));

        public Task<WebCallResult<BinanceFuturesCancelAlgoOrderResult>> CancelConditionalOrderAsync(long? algoOrderId = null, string clientOrderId = null, CancellationToken ct = default) =>
            _api.mSigned("DELETE", "/fapi/v1/algoOrder", (s, m) => mCancelAlgo(s, m, algoOrderId, clientOrderId));

        public Task<WebCallResult<BinanceFuturesConditionalOrder>> GetConditionalOrderAsync(long? algoOrderId = null, string clientOrderId = null, CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v1/algoOrder", (s, m) =>
            {
                BinanceFuturesConditionalOrder lOrder = s.ConditionalOrders.FirstOrDefault(o =>
                    (algoOrderId.HasValue && o.Id == algoOrderId.Value) || (clientOrderId != null && o.ClientOrderId == clientOrderId));
                return LocalExchange.mCopy(lOrder ?? throw new ExchangeException(-2013, "Order does not exist."));
            });

        public Task<WebCallResult<BinanceFuturesConditionalOrder[]>> GetOpenConditionalOrdersAsync(string symbol = null, CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v1/openAlgoOrders", (s, m) =>
            {
                string lSymbol = symbol == null ? null : m.mSymbol(symbol).Symbol;
                return s.ConditionalOrders.Where(o => o.Status == AlgoOrderStatus.New && (lSymbol == null || o.Symbol == lSymbol))
                    .Select(LocalExchange.mCopy).ToArray();
            });

        public Task<WebCallResult<BinanceFuturesConditionalOrder[]>> GetConditionalOrdersAsync(string symbol = null, CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v1/allAlgoOrders", (s, m) =>
            {
                string lSymbol = symbol == null ? null : m.mSymbol(symbol).Symbol;
                return s.ConditionalOrders.Where(o => lSymbol == null || o.Symbol == lSymbol).Select(LocalExchange.mCopy).ToArray();
            });

        public Task<WebCallResult<BinanceUsdFuturesOrder>> CancelOrderAsync(string symbol, long? orderId = null, string origClientOrderId = null, CancellationToken ct = default) =>
            _api.mSigned("DELETE", "/fapi/v1/order", (s, m) =>
            {
                string lSymbol = m.mSymbol(symbol).Symbol;
                BinanceUsdFuturesOrder lOrder = s.FuturesOrders.FirstOrDefault(o => o.Symbol == lSymbol
                    && ((orderId.HasValue && o.Id == orderId.Value) || (origClientOrderId != null && o.ClientOrderId == origClientOrderId)));
                if (lOrder == null || lOrder.Status != OrderStatus.New)
                    throw new ExchangeException(-2011, "Unknown order sent.");
                lOrder.Status = OrderStatus.Canceled;
                lOrder.UpdateTime = m.Now;
                return LocalExchange.mCopy(lOrder);
            });

        public Task<WebCallResult<BinanceUsdFuturesOrder>> GetOrderAsync(string symbol, long? orderId = null, string origClientOrderId = null, long? receiveWindow = null, CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v1/order", (s, m) =>
            {
                // The receiveWindow argument is ignored in this stub, unlike Binance.Net, which
                // sends it as recvWindow with the signed request.
                string lSymbol = m.mSymbol(symbol).Symbol;
                BinanceUsdFuturesOrder lOrder = s.FuturesOrders.FirstOrDefault(o => o.Symbol == lSymbol
                    && ((orderId.HasValue && o.Id == orderId.Value) || (origClientOrderId != null && o.ClientOrderId == origClientOrderId)));
                return LocalExchange.mCopy(lOrder ?? throw new ExchangeException(-2013, "Order does not exist."));
            });

        public Task<WebCallResult<BinanceUsdFuturesOrder[]>> GetOrdersAsync(string symbol = null, CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v1/allOrders", (s, m) =>
            {
                string lSymbol = symbol == null ? null : m.mSymbol(symbol).Symbol;
                return s.FuturesOrders.Where(o => lSymbol == null || o.Symbol == lSymbol).Select(LocalExchange.mCopy).ToArray();
            });

        public Task<WebCallResult<BinanceUsdFuturesOrder[]>> GetOpenOrdersAsync(string symbol = null, CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v1/openOrders", (s, m) =>
            {
                string lSymbol = symbol == null ? null : m.mSymbol(symbol).Symbol;
                return s.FuturesOrders.Where(o => o.Status == OrderStatus.New && (lSymbol == null || o.Symbol == lSymbol))
                    .Select(LocalExchange.mCopy).ToArray();
            });

        /// <summary>The open positions (V3: non-empty ones only).</summary>
        public Task<WebCallResult<BinancePositionV3[]>> GetPositionsAsync(string symbol = null, CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v3/positionRisk", (s, m) =>
            {
                string lSymbol = symbol == null ? null : m.mSymbol(symbol).Symbol;
                return s.Positions.Where(p => lSymbol == null || p.Symbol == lSymbol)
                    .Select(p => LocalExchange.mPositionV3(s, m, p)).ToArray();
            });

        /// <summary>Fills, oldest first, by symbol and time.</summary>
        public Task<WebCallResult<BinanceFuturesUsdtTrade[]>> GetUserTradesAsync(
            string symbol,
            DateTime? startTime = null,
            DateTime? endTime = null,
            int? limit = null,
            CancellationToken ct = default) =>
            _api.mSigned("GET", "/fapi/v1/userTrades", (s, m) =>
            {
                string lSymbol = m.mSymbol(symbol).Symbol;
                int lLimit = Math.Min(Math.Max(limit ?? 500, 1), 1000);
                return s.FuturesTrades
                    .Where(t => t.Symbol == lSymbol
                        && (!startTime.HasValue || t.Timestamp >= startTime.Value.ToUniversalTime())
                        && (!endTime.HasValue || t.Timestamp <= endTime.Value.ToUniversalTime()))
                    .OrderBy(t => t.Timestamp)
                    .Take(lLimit)
                    .Select(LocalExchange.mCopy)
                    .ToArray();
            });
    }
}
