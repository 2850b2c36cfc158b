// Stand-in for the Binance exchange behind Binance.Net (not served here): a local exchange whose
// account state lives in a JSON file and whose market data is kline CSV files, all in the folder
// named by BRIDAVIO_EXCHANGE_DIR (default: "exchange" beside the program). See README.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Binance.Net.Enums;
using Binance.Net.Objects.Models;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Spot;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Binance.Net
{
    /// <summary>A request the exchange refuses: code and message of the failed result.</summary>
    internal sealed class ExchangeException : Exception
    {
        public ExchangeException(int code, string message) : base(message) { Code = code; }
        public int Code { get; }
    }

    internal sealed class SpotBalance
    {
        public decimal Free { get; set; }
        public decimal Locked { get; set; }
    }

    internal sealed class PositionRow
    {
        public string Symbol { get; set; }
        public PositionSide PositionSide { get; set; }
        /// <summary>Signed: long positive, short negative.</summary>
        public decimal Amount { get; set; }
        public decimal EntryPrice { get; set; }
        /// <summary>Commission paid on the part still open (for the break-even price).</summary>
        public decimal OpenFees { get; set; }
        public DateTime UpdateTime { get; set; }
    }

    /// <summary>Everything the exchange knows about the account (state.json).</summary>
    internal sealed class ExchangeState
    {
        public decimal FuturesWalletBalance { get; set; }
        public Dictionary<string, SpotBalance> SpotBalances { get; set; } = new Dictionary<string, SpotBalance>();
        public bool HedgeMode { get; set; }
        public decimal FuturesFeeRate { get; set; } = 0.0004m;
        public decimal SpotFeeRate { get; set; } = 0.001m;
        public decimal MaintenanceMarginRate { get; set; } = 0.004m;
        public int DefaultLeverage { get; set; } = 20;
        public Dictionary<string, int> Leverage { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, FuturesMarginType> MarginType { get; set; } = new Dictionary<string, FuturesMarginType>();
        public List<PositionRow> Positions { get; set; } = new List<PositionRow>();
        public List<BinanceUsdFuturesOrder> FuturesOrders { get; set; } = new List<BinanceUsdFuturesOrder>();
        public List<BinanceFuturesConditionalOrder> ConditionalOrders { get; set; } = new List<BinanceFuturesConditionalOrder>();
        public List<BinanceFuturesUsdtTrade> FuturesTrades { get; set; } = new List<BinanceFuturesUsdtTrade>();
        public List<BinanceFuturesIncomeHistory> Income { get; set; } = new List<BinanceFuturesIncomeHistory>();
        public List<BinanceOrder> SpotOrders { get; set; } = new List<BinanceOrder>();
        public List<BinanceTrade> SpotTrades { get; set; } = new List<BinanceTrade>();
        /// <summary>Per open order: the time up to which the price path was already checked.</summary>
        public Dictionary<long, DateTime> CheckedUntil { get; set; } = new Dictionary<long, DateTime>();
        public long NextId { get; set; } = 1;

        public long mNewId() => NextId++;

        public int mLeverage(string symbol) => Leverage.TryGetValue(symbol, out int l) ? l : DefaultLeverage;

        public SpotBalance mSpot(string asset)
        {
            if (!SpotBalances.TryGetValue(asset, out SpotBalance b))
            {
                b = new SpotBalance();
                SpotBalances[asset] = b;
            }
            return b;
        }
    }

    /// <summary>A symbol's trading rules (symbols.json).</summary>
    internal sealed class SymbolInfo
    {
        public string Symbol { get; set; }
        public string BaseAsset { get; set; }
        public string QuoteAsset { get; set; }
        public decimal StepSize { get; set; }
        public decimal MinQuantity { get; set; }
        public decimal TickSize { get; set; }
        public decimal MinNotional { get; set; }
    }

    /// <summary>Symbols and klines read from the exchange folder.</summary>
    internal sealed class Market
    {
        private static readonly Dictionary<string, (DateTime Stamp, long Length, List<BinanceKline> Rows)> sCache =
            new Dictionary<string, (DateTime, long, List<BinanceKline>)>();

        internal static readonly (KlineInterval Interval, string Code, TimeSpan Span)[] Intervals =
        {
            (KlineInterval.OneMinute, "1m", TimeSpan.FromMinutes(1)),
            (KlineInterval.ThreeMinutes, "3m", TimeSpan.FromMinutes(3)),
            (KlineInterval.FiveMinutes, "5m", TimeSpan.FromMinutes(5)),
            (KlineInterval.FifteenMinutes, "15m", TimeSpan.FromMinutes(15)),
            (KlineInterval.ThirtyMinutes, "30m", TimeSpan.FromMinutes(30)),
            (KlineInterval.OneHour, "1h", TimeSpan.FromHours(1)),
            (KlineInterval.TwoHour, "2h", TimeSpan.FromHours(2)),
            (KlineInterval.FourHour, "4h", TimeSpan.FromHours(4)),
            (KlineInterval.SixHour, "6h", TimeSpan.FromHours(6)),
            (KlineInterval.TwelveHour, "12h", TimeSpan.FromHours(12)),
            (KlineInterval.OneDay, "1d", TimeSpan.FromDays(1)),
        };

        private readonly string _folder;

        public Market(string folder, DateTime now)
        {
            _folder = folder;
            Now = now;
            string lPath = Path.Combine(folder, "symbols.json");
            List<SymbolInfo> lList = File.Exists(lPath)
                ? JsonConvert.DeserializeObject<List<SymbolInfo>>(File.ReadAllText(lPath)) ?? new List<SymbolInfo>()
                : new List<SymbolInfo>();
            foreach (SymbolInfo s in lList.Where(s => !string.IsNullOrWhiteSpace(s.Symbol)))
            {
                s.Symbol = s.Symbol.Trim().ToUpperInvariant();
                if (string.IsNullOrEmpty(s.QuoteAsset))
                    s.QuoteAsset = new[] { "USDT", "USDC", "FDUSD", "BUSD", "BTC", "ETH", "BNB" }.FirstOrDefault(q => s.Symbol.EndsWith(q) && s.Symbol.Length > q.Length) ?? "USDT";
                if (string.IsNullOrEmpty(s.BaseAsset))
                    s.BaseAsset = s.Symbol.EndsWith(s.QuoteAsset) ? s.Symbol.Substring(0, s.Symbol.Length - s.QuoteAsset.Length) : s.Symbol;
                Symbols[s.Symbol] = s;
            }
        }

        public DateTime Now { get; }

        public Dictionary<string, SymbolInfo> Symbols { get; } = new Dictionary<string, SymbolInfo>();

        public SymbolInfo mSymbol(string symbol)
        {
            if (symbol != null && Symbols.TryGetValue(symbol.Trim().ToUpperInvariant(), out SymbolInfo s))
                return s;
            throw new ExchangeException(-1121, "Invalid symbol.");
        }

        /// <summary>The klines of one file, or null when there is no file for that interval.</summary>
        private List<BinanceKline> mFile(string symbol, string code)
        {
            string lPath = Path.Combine(_folder, "klines", symbol + "_" + code + ".csv");
            if (!File.Exists(lPath))
                return null;
            FileInfo lInfo = new FileInfo(lPath);
            lock (sCache)
            {
                if (sCache.TryGetValue(lPath, out var c) && c.Stamp == lInfo.LastWriteTimeUtc && c.Length == lInfo.Length)
                    return c.Rows;
            }
            List<BinanceKline> lRows = new List<BinanceKline>();
            foreach (string lLine in File.ReadAllLines(lPath))
            {
                string[] p = lLine.Split(',');
                if (p.Length < 5 || !char.IsDigit(p[0].Trim().FirstOrDefault()))
                    continue; // header or blank line
                DateTime lOpen = mParseTime(p[0]);
                lRows.Add(new BinanceKline
                {
                    OpenTime = lOpen,
                    OpenPrice = mDec(p, 1),
                    HighPrice = mDec(p, 2),
                    LowPrice = mDec(p, 3),
                    ClosePrice = mDec(p, 4),
                    Volume = mDec(p, 5),
                    CloseTime = p.Length > 6 && p[6].Trim().Length > 0
                        ? mParseTime(p[6])
                        : lOpen + Intervals.First(i => i.Code == code).Span - TimeSpan.FromMilliseconds(1),
                    QuoteVolume = mDec(p, 7),
                    TradeCount = p.Length > 8 && p[8].Trim().Length > 0 ? int.Parse(p[8].Trim(), CultureInfo.InvariantCulture) : 0,
                    TakerBuyBaseVolume = mDec(p, 9),
                    TakerBuyQuoteVolume = mDec(p, 10),
                });
            }
            lRows.Sort((a, b) => a.OpenTime.CompareTo(b.OpenTime));
            lock (sCache)
                sCache[lPath] = (lInfo.LastWriteTimeUtc, lInfo.Length, lRows);
            return lRows;
        }

        private static decimal mDec(string[] p, int i) =>
            p.Length > i && p[i].Trim().Length > 0 ? decimal.Parse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture) : 0m;

        /// <summary>ISO 8601 (UTC unless it says otherwise) or Unix milliseconds.</summary>
        private static DateTime mParseTime(string s)
        {
            s = s.Trim();
            if (long.TryParse(s, out long ms))
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms);
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        /// <summary>The finest interval file of the symbol (the price path), or null.</summary>
        private List<BinanceKline> mFinest(string symbol)
        {
            foreach (var i in Intervals)
            {
                List<BinanceKline> lRows = mFile(symbol, i.Code);
                if (lRows != null && lRows.Count > 0)
                    return lRows;
            }
            return null;
        }

        /// <summary>Index of the last kline (sorted by open time) that opened at or before 'time', or -1.</summary>
        private static int mLastAtOrBefore(List<BinanceKline> rows, DateTime time)
        {
            int lLo = 0, lHi = rows.Count - 1, lFound = -1;
            while (lLo <= lHi)
            {
                int lMid = (lLo + lHi) / 2;
                if (rows[lMid].OpenTime <= time) { lFound = lMid; lLo = lMid + 1; }
                else lHi = lMid - 1;
            }
            return lFound;
        }

        /// <summary>The current price: close of the last kline that opened at or before now.</summary>
        public decimal? mPrice(string symbol)
        {
            // The price is the close of the newest kline file row at or before now, so it stays
            // frozen at the last row once the file ends. Binance Futures values positions and
            // margin at a separate mark price, but this exchange uses this single price for all of
            // it.
            List<BinanceKline> lRows = mFinest(symbol);
            int lIndex = lRows == null ? -1 : mLastAtOrBefore(lRows, Now);
            return lIndex < 0 ? (decimal?)null : lRows[lIndex].ClosePrice;
        }

        public decimal mPriceOrFail(string symbol)
        {
            return mPrice(symbol) ?? throw new ExchangeException(-1003, $"No price data for {symbol}.");
        }

        /// <summary>The klines of the price path that opened after 'after' and at or before now.</summary>
        public List<BinanceKline> mPathSince(string symbol, DateTime after)
        {
            List<BinanceKline> lRows = mFinest(symbol);
            if (lRows == null)
                return new List<BinanceKline>();
            int lFirst = mLastAtOrBefore(lRows, after) + 1;
            int lLast = mLastAtOrBefore(lRows, Now);
            return lLast < lFirst ? new List<BinanceKline>() : lRows.GetRange(lFirst, lLast - lFirst + 1);
        }

        /// <summary>
        /// The klines of one interval up to now: from its own file, or built from the finest file
        /// whose interval divides it.
        /// </summary>
        public List<BinanceKline> mKlines(string symbol, KlineInterval interval)
        {
            var lWanted = Intervals.First(i => i.Interval == interval);
            List<BinanceKline> lOwn = mFile(symbol, lWanted.Code);
            if (lOwn != null)
                return lOwn.Where(k => k.OpenTime <= Now).ToList();
            foreach (var i in Intervals.Where(i => i.Span < lWanted.Span && lWanted.Span.Ticks % i.Span.Ticks == 0))
            {
                List<BinanceKline> lRows = mFile(symbol, i.Code);
                if (lRows == null)
                    continue;
                return lRows
                    .Where(k => k.OpenTime <= Now)
                    .GroupBy(k => new DateTime(k.OpenTime.Ticks - k.OpenTime.Ticks % lWanted.Span.Ticks, DateTimeKind.Utc))
                    .Select(g => new BinanceKline
                    {
                        OpenTime = g.Key,
                        CloseTime = g.Key + lWanted.Span - TimeSpan.FromMilliseconds(1),
                        OpenPrice = g.First().OpenPrice,
                        HighPrice = g.Max(k => k.HighPrice),
                        LowPrice = g.Min(k => k.LowPrice),
                        ClosePrice = g.Last().ClosePrice,
                        Volume = g.Sum(k => k.Volume),
                        QuoteVolume = g.Sum(k => k.QuoteVolume),
                        TradeCount = g.Sum(k => k.TradeCount),
                        TakerBuyBaseVolume = g.Sum(k => k.TakerBuyBaseVolume),
                        TakerBuyQuoteVolume = g.Sum(k => k.TakerBuyQuoteVolume),
                    })
                    .ToList();
            }
            return new List<BinanceKline>();
        }
    }

    /// <summary>
    /// The exchange: each call locks the state file, loads it, fills the open orders the price has
    /// reached since the last call, runs the request and saves the state.
    /// </summary>
    internal static class LocalExchange
    {
        public const string FolderVariable = "BRIDAVIO_EXCHANGE_DIR";

        private static readonly object sLock = new object();

        private static readonly JsonSerializerSettings sJson = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            Converters = { new StringEnumConverter() },
        };

        public static string Folder
        {
            get
            {
                string lDir = Environment.GetEnvironmentVariable(FolderVariable);
                return string.IsNullOrWhiteSpace(lDir)
                    ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exchange")
                    : lDir;
            }
        }

        /// <summary>Runs a request that reads the market only.</summary>
        public static WebCallResult<T> mPublic<T>(string method, string path, Func<Market, T> op)
        {
            Stopwatch lWatch = Stopwatch.StartNew();
            try
            {
                // A public call reads the kline files as they stand. It does not settle open
                // orders, so only a signed call advances fills.
                Market lMarket = new Market(Folder, DateTime.UtcNow);
                return mResult(method, path, lWatch, op(lMarket), null);
            }
            catch (ExchangeException ex)
            {
                return mResult<T>(method, path, lWatch, default, new Error(ex.Code, ex.Message));
            }
        }

        /// <summary>Runs a signed request against the account state.</summary>
        public static WebCallResult<T> mSigned<T>(ApiCredentials credentials, string method, string path, Func<ExchangeState, Market, T> op)
        {
            Stopwatch lWatch = Stopwatch.StartNew();
            // Unlike Binance, which rejects a request whose HMAC-SHA256 signature, timestamp or
            // key permissions do not check out, this exchange accepts any non-empty key and secret
            // and checks nothing else; the -2015 error appears only when one of them is null or
            // empty.
            if (credentials == null || string.IsNullOrEmpty(credentials.Key) || string.IsNullOrEmpty(credentials.Secret))
                return mResult<T>(method, path, lWatch, default, new Error(-2015, "Invalid API-key, IP, or permissions for action."));

            lock (sLock)
            {
                Directory.CreateDirectory(Folder);
                using (FileStream lFile = mOpenState(Path.Combine(Folder, "state.json")))
                {
                    string lText = new StreamReader(lFile, Encoding.UTF8).ReadToEnd();
                    ExchangeState lState = string.IsNullOrWhiteSpace(lText)
                        ? new ExchangeState()
                        : JsonConvert.DeserializeObject<ExchangeState>(lText, sJson);
                    Market lMarket = new Market(Folder, DateTime.UtcNow);
                    mSettle(lState, lMarket);
                    string lSettled = JsonConvert.SerializeObject(lState, sJson);
                    try
                    {
                        T lData = op(lState, lMarket);
                        mWrite(lFile, JsonConvert.SerializeObject(lState, sJson));
                        return mResult(method, path, lWatch, lData, null);
                    }
                    catch (ExchangeException ex)
                    {
                        mWrite(lFile, lSettled);
                        return mResult<T>(method, path, lWatch, default, new Error(ex.Code, ex.Message));
                    }
                }
            }
        }

        private static FileStream mOpenState(string path)
        {
            for (int lTry = 0; ; lTry++)
            {
                try
                {
                    // The state file is opened with FileShare.None, so only one process can use
                    // the exchange at a time. After 100 failed attempts, 50 ms apart, the
                    // IOException reaches the caller instead of becoming a failed result.
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (lTry < 100)
                {
                    Thread.Sleep(50); // another process holds the state
                }
            }
        }

        private static void mWrite(FileStream file, string text)
        {
            byte[] lBytes = new UTF8Encoding(false).GetBytes(text);
            file.SetLength(0);
            file.Position = 0;
            file.Write(lBytes, 0, lBytes.Length);
            file.Flush();
        }

        private static WebCallResult<T> mResult<T>(string method, string path, Stopwatch watch, T data, Error error)
        {
            // Every refusal here comes back as HTTP 400 with no response headers, HTTP 1.1 and no
            // raw body. Binance also sends headers such as the used request weight, which callers
            // reading ResponseHeaders will not find here.
            return new WebCallResult<T>(
                error == null ? HttpStatusCode.OK : HttpStatusCode.BadRequest,
                new Version(1, 1),
                new KeyValuePair<string, IEnumerable<string>>[0],
                watch.Elapsed,
                null,
                null,
                null,
                path,
                null,
                method,
                new KeyValuePair<string, IEnumerable<string>>[0],
                "Server",
                data,
                error);
        }

        // ------------------------------------------------------------------ order matching

        /// <summary>Whether an order waiting at 'level' is reached by a price range [low, high].</summary>
        private static bool mReached(FuturesOrderType type, OrderSide side, decimal level, decimal low, decimal high)
        {
            switch (type)
            {
                case FuturesOrderType.Limit:
                case FuturesOrderType.TakeProfit:
                case FuturesOrderType.TakeProfitMarket:
                    return side == OrderSide.Buy ? low <= level : high >= level;
                default: // Stop, StopMarket
                    return side == OrderSide.Buy ? high >= level : low <= level;
            }
        }

        /// <summary>Fills every open order whose price the market reached since it was last checked.</summary>
        private static void mSettle(ExchangeState state, Market market)
        {
            var lSymbols = state.FuturesOrders.Where(o => o.Status == OrderStatus.New).Select(o => o.Symbol)
                .Concat(state.ConditionalOrders.Where(o => o.Status == AlgoOrderStatus.New).Select(o => o.Symbol))
                .Concat(state.SpotOrders.Where(o => o.Status == OrderStatus.New).Select(o => o.Symbol))
                .Distinct().ToList();

            foreach (string lSymbol in lSymbols)
            {
                decimal? lPrice = market.mPrice(lSymbol);
                if (lPrice == null)
                    continue;
                DateTime lFrom = state.FuturesOrders.Where(o => o.Symbol == lSymbol && o.Status == OrderStatus.New).Select(o => o.Id)
                    .Concat(state.ConditionalOrders.Where(o => o.Symbol == lSymbol && o.Status == AlgoOrderStatus.New).Select(o => o.Id))
                    .Concat(state.SpotOrders.Where(o => o.Symbol == lSymbol && o.Status == OrderStatus.New).Select(o => o.Id))
                    .Select(id => mChecked(state, id, market.Now)).Min();
                var lSteps = market.mPathSince(lSymbol, lFrom)
                    .Select(k => (Time: k.OpenTime, Low: k.LowPrice, High: k.HighPrice))
                    .ToList();
                lSteps.Add((market.Now, lPrice.Value, lPrice.Value));

                // Orders are matched only when a signed call arrives, by replaying the candle
                // ranges since the last check. Binance matches continuously against its order
                // book. Within one candle, only whether the high or low touched the level decides
                // a fill.
                foreach (var lStep in lSteps)
                {
                    // Stops before take-profits and limits within one candle: the cautious reading.
                    foreach (BinanceFuturesConditionalOrder c in state.ConditionalOrders
                                 .Where(o => o.Symbol == lSymbol && o.Status == AlgoOrderStatus.New && mChecked(state, o.Id, market.Now) < lStep.Time)
                                 .OrderBy(o => o.Type == FuturesOrderType.StopMarket ? 0 : 1).ToList())
                    {
                        if (mReached(c.Type, c.Side, c.TriggerPrice.Value, lStep.Low, lStep.High))
                            mTriggerConditional(state, market, c, lStep.Time);
                    }
                    foreach (BinanceUsdFuturesOrder o in state.FuturesOrders
                                 .Where(o => o.Symbol == lSymbol && o.Status == OrderStatus.New && mChecked(state, o.Id, market.Now) < lStep.Time)
                                 .OrderBy(o => o.Type == FuturesOrderType.StopMarket || o.Type == FuturesOrderType.Stop ? 0 : 1).ToList())
                    {
                        decimal lLevel = o.Type == FuturesOrderType.Limit ? o.Price : o.StopPrice.Value;
                        if (mReached(o.Type, o.Side, lLevel, lStep.Low, lStep.High))
                            mTriggerFutures(state, market, o, lStep.Time);
                    }
                    foreach (BinanceOrder s in state.SpotOrders
                                 .Where(o => o.Symbol == lSymbol && o.Status == OrderStatus.New && mChecked(state, o.Id, market.Now) < lStep.Time).ToList())
                    {
                        if (mReached(FuturesOrderType.Limit, s.Side, s.Price, lStep.Low, lStep.High))
                            mExecuteSpot(state, market.mSymbol(s.Symbol), s, s.Quantity, s.Price, true, lStep.Time);
                    }
                }
            }

            // Every order still open has now been checked up to now.
            state.CheckedUntil = state.FuturesOrders.Where(o => o.Status == OrderStatus.New).Select(o => o.Id)
                .Concat(state.ConditionalOrders.Where(o => o.Status == AlgoOrderStatus.New).Select(o => o.Id))
                .Concat(state.SpotOrders.Where(o => o.Status == OrderStatus.New).Select(o => o.Id))
                .ToDictionary(id => id, id => market.Now);
        }

        /// <summary>An order with no mark (e.g. written by hand) is checked against the current price only.</summary>
        private static DateTime mChecked(ExchangeState state, long id, DateTime now) =>
            state.CheckedUntil.TryGetValue(id, out DateTime t) ? t : now.AddTicks(-1);

        private static void mTriggerConditional(ExchangeState state, Market market, BinanceFuturesConditionalOrder c, DateTime time)
        {
            decimal lFillPrice = c.Price > 0 ? c.Price : c.TriggerPrice.Value;
            try
            {
                decimal lQty = mExecuteFutures(state, market, c.Symbol, c.Side, c.PositionSide, c.Quantity, lFillPrice,
                    c.ReduceOnly, c.ClosePosition, c.Id, time);
                c.Status = AlgoOrderStatus.Finished;
                c.Quantity = lQty;
                if (c.Type == FuturesOrderType.StopMarket) c.SlPrice = lFillPrice; else c.TpPrice = lFillPrice;
            }
            catch (ExchangeException)
            {
                c.Status = AlgoOrderStatus.Expired; // e.g. reduce-only with no position left
            }
            c.UpdateTime = time;
        }

        private static void mTriggerFutures(ExchangeState state, Market market, BinanceUsdFuturesOrder o, DateTime time)
        {
            // A triggered StopMarket or TakeProfitMarket fills exactly at its StopPrice, with no
            // slippage. On Binance such an order becomes a market order and fills at whatever the
            // book offers once triggered.
            decimal lFillPrice = o.Type == FuturesOrderType.StopMarket || o.Type == FuturesOrderType.TakeProfitMarket
                ? o.StopPrice.Value
                : o.Price;
            try
            {
                // The whole quantity fills in one trade at one price. There is no order book
                // depth, so an order never ends PartiallyFilled here, although Binance can fill it
                // in parts.
                o.QuantityFilled = mExecuteFutures(state, market, o.Symbol, o.Side, o.PositionSide, o.Quantity, lFillPrice,
                    o.ReduceOnly, o.ClosePosition, o.Id, time);
                o.AveragePrice = lFillPrice;
                o.Status = OrderStatus.Filled;
            }
            catch (ExchangeException)
            {
                o.Status = OrderStatus.Expired;
            }
            o.UpdateTime = time;
        }

        // ------------------------------------------------------------------ futures

        /// <summary>The position side an order acts on, in the account's position mode.</summary>
        public static PositionSide mResolveSide(ExchangeState state, OrderSide side, PositionSide? positionSide, bool reducing)
        {
            if (!state.HedgeMode)
                return PositionSide.Both;
            if (positionSide == PositionSide.Long || positionSide == PositionSide.Short)
                return positionSide.Value;
            return (side == OrderSide.Buy) != reducing ? PositionSide.Long : PositionSide.Short;
        }

        public static decimal mUnrealized(ExchangeState state, Market market) =>
            state.Positions.Sum(p => (market.mPrice(p.Symbol) is decimal px) ? (px - p.EntryPrice) * p.Amount : 0m);

        public static decimal mInitialMargin(ExchangeState state, Market market) =>
            state.Positions.Sum(p => Math.Abs(p.Amount) * (market.mPrice(p.Symbol) ?? p.EntryPrice) / state.mLeverage(p.Symbol));

        public static decimal mAvailable(ExchangeState state, Market market) =>
            state.FuturesWalletBalance + mUnrealized(state, market) - mInitialMargin(state, market);

        /// <summary>
        /// Only quantity rules are enforced. The price is not checked against TickSize, whereas
        /// Binance rejects a price that is off the symbol's tick grid.
        /// </summary>
        public static void mCheckQuantity(SymbolInfo info, decimal quantity, decimal price, bool reducing)
        {
            if (quantity <= 0)
                throw new ExchangeException(-4003, "Quantity less than or equal to zero.");
            if (info.StepSize > 0 && quantity % info.StepSize != 0)
                throw new ExchangeException(-1111, "Precision is over the maximum defined for this asset.");
            if (quantity < info.MinQuantity)
                throw new ExchangeException(-4005, $"Quantity less than minimum quantity {info.MinQuantity}.");
            if (!reducing && quantity * price < info.MinNotional)
                throw new ExchangeException(-4164, $"Order's notional must be no smaller than {info.MinNotional}.");
        }

        /// <summary>
        /// Fills a futures order at a price: opens, adds to, reduces, closes or (one-way) flips the
        /// position, books realized PnL and commission to the wallet and records the fill and the
        /// income rows. Returns the quantity filled.
        /// </summary>
        public static decimal mExecuteFutures(ExchangeState state, Market market, string symbol, OrderSide side,
            PositionSide? positionSide, decimal quantity, decimal price, bool reduceOnly, bool closePosition, long orderId, DateTime time)
        {
            bool lReducing = reduceOnly || closePosition;
            PositionSide lSide = mResolveSide(state, side, positionSide, lReducing);
            PositionRow lPos = state.Positions.FirstOrDefault(p => p.Symbol == symbol && p.PositionSide == lSide);
            decimal lAmount = lPos?.Amount ?? 0m;
            decimal lSign = side == OrderSide.Buy ? 1m : -1m;

            bool lOpposes = lAmount != 0 && Math.Sign(lAmount) != Math.Sign(lSign);
            if (closePosition)
                quantity = lOpposes ? Math.Abs(lAmount) : 0m;
            decimal lClosing = lOpposes ? Math.Min(quantity, Math.Abs(lAmount)) : 0m;
            decimal lOpening = quantity - lClosing;
            if (lReducing && lClosing <= 0)
                throw new ExchangeException(-2022, "ReduceOnly Order is rejected.");
            if (lReducing)
            {
                lOpening = 0m;
                quantity = lClosing;
            }
            if (state.HedgeMode && lOpening > 0 && ((lSide == PositionSide.Long) != (side == OrderSide.Buy)))
                throw new ExchangeException(-2022, "ReduceOnly Order is rejected.");

            // One FuturesFeeRate is charged whether the order rests or takes. Binance charges
            // different maker and taker rates, so a filled limit order costs the taker rate here.
            // For example, 1 at 30000 with the default 0.0004 costs 12 USDT.
            decimal lFee = quantity * price * state.FuturesFeeRate;
            if (lOpening > 0)
            {
                decimal lNeeded = lOpening * price / state.mLeverage(symbol) + lFee;
                // The margin test counts only open positions. Binance also reserves initial margin
                // for open orders, so several resting orders can be accepted here that Binance
                // would refuse as a group.
                if (lNeeded > mAvailable(state, market) + lClosing * (price - (lPos?.EntryPrice ?? 0m)) * Math.Sign(lAmount))
                    throw new ExchangeException(-2019, "Margin is insufficient.");
            }

            decimal lRealized = lClosing * (price - (lPos?.EntryPrice ?? 0m)) * Math.Sign(lAmount);
            if (lPos == null)
            {
                lPos = new PositionRow { Symbol = symbol, PositionSide = lSide };
                state.Positions.Add(lPos);
            }
            if (lClosing > 0)
            {
                lPos.OpenFees -= lPos.OpenFees * lClosing / Math.Abs(lAmount);
                lPos.Amount += lSign * lClosing;
            }
            if (lOpening > 0)
            {
                decimal lHeld = Math.Abs(lPos.Amount);
                lPos.EntryPrice = (lHeld * lPos.EntryPrice + lOpening * price) / (lHeld + lOpening);
                lPos.Amount += lSign * lOpening;
                lPos.OpenFees += lOpening * price * state.FuturesFeeRate;
            }
            lPos.UpdateTime = time;
            if (lPos.Amount == 0)
                state.Positions.Remove(lPos);

            state.FuturesWalletBalance += lRealized - lFee;
            state.FuturesTrades.Add(new BinanceFuturesUsdtTrade
            {
                Id = state.mNewId(),
                OrderId = orderId,
                Symbol = symbol,
                Side = side,
                Price = price,
                Quantity = quantity,
                QuoteQuantity = quantity * price,
                Fee = lFee,
                FeeAsset = "USDT",
                RealizedPnl = lRealized,
                Timestamp = time,
            });
            if (lClosing > 0)
                mIncome(state, symbol, IncomeType.RealizedPnl, lRealized, time);
            mIncome(state, symbol, IncomeType.Commission, -lFee, time);
            return quantity;
        }

        /// <summary>
        /// Only RealizedPnl and Commission rows are ever written by this exchange. No funding fee
        /// is booked, while Binance charges or pays funding on open futures positions at regular
        /// intervals.
        /// </summary>
        private static void mIncome(ExchangeState state, string symbol, IncomeType type, decimal amount, DateTime time)
        {
            state.Income.Add(new BinanceFuturesIncomeHistory
            {
                Symbol = symbol,
                Asset = "USDT",
                Income = amount,
                IncomeType = type,
                Timestamp = time,
            });
        }

        public static BinancePositionV3 mPositionV3(ExchangeState state, Market market, PositionRow p)
        {
            decimal lPrice = market.mPrice(p.Symbol) ?? p.EntryPrice;
            int lLeverage = state.mLeverage(p.Symbol);
            decimal lAbs = Math.Abs(p.Amount);
            decimal lMmr = state.MaintenanceMarginRate;
            // Price at which equity meets the maintenance margin: the wallet backs a cross position,
            // the position's own initial margin an isolated one.
            bool lIsolated = state.MarginType.TryGetValue(p.Symbol, out FuturesMarginType t) && t == FuturesMarginType.Isolated;
            decimal lCover = lIsolated ? lAbs * p.EntryPrice / lLeverage : state.FuturesWalletBalance;
            // The liquidation price is only reported. Nothing here closes a position when the
            // price crosses it, unlike Binance, which liquidates.
            decimal lLiq = Math.Max(0m, (lCover - p.EntryPrice * p.Amount) / (lMmr * lAbs - p.Amount));
            // Only the fields shown are set. Other fields of BinancePositionV3 keep their defaults
            // here, while Binance fills them.
            return new BinancePositionV3
            {
                Symbol = p.Symbol,
                PositionSide = p.PositionSide,
                PositionAmt = p.Amount,
                EntryPrice = p.EntryPrice,
                BreakEvenPrice = p.EntryPrice + p.OpenFees / p.Amount,
                LiquidationPrice = lLiq,
                UnrealizedProfit = (lPrice - p.EntryPrice) * p.Amount,
                InitialMargin = lAbs * lPrice / lLeverage,
                PositionInitialMargin = lAbs * lPrice / lLeverage,
                MaintenanceMargin = lAbs * lPrice * lMmr,
                Leverage = lLeverage,
            };
        }

        // ------------------------------------------------------------------ spot

        /// <summary>Fills a spot order at a price, moving the assets and booking the fee.</summary>
        public static void mExecuteSpot(ExchangeState state, SymbolInfo info, BinanceOrder order, decimal quantity, decimal price, bool fromLocked, DateTime time)
        {
            SpotBalance lBase = state.mSpot(info.BaseAsset);
            SpotBalance lQuote = state.mSpot(info.QuoteAsset);
            decimal lCost = quantity * price;
            decimal lFee;
            string lFeeAsset;
            if (order.Side == OrderSide.Buy)
            {
                if (fromLocked) lQuote.Locked -= order.Price * quantity; else lQuote.Free -= lCost;
                if (fromLocked) lQuote.Free += (order.Price - price) * quantity;
                lFee = quantity * state.SpotFeeRate;
                lFeeAsset = info.BaseAsset;
                lBase.Free += quantity - lFee;
            }
            else
            {
                if (fromLocked) lBase.Locked -= quantity; else lBase.Free -= quantity;
                lFee = lCost * state.SpotFeeRate;
                lFeeAsset = info.QuoteAsset;
                lQuote.Free += lCost - lFee;
            }
            order.QuantityFilled = quantity;
            order.Status = OrderStatus.Filled;
            state.SpotTrades.Add(new BinanceTrade
            {
                Id = state.mNewId(),
                OrderId = order.Id,
                Symbol = order.Symbol,
                Price = price,
                Quantity = quantity,
                QuoteQuantity = lCost,
                Fee = lFee,
                FeeAsset = lFeeAsset,
                IsBuyer = order.Side == OrderSide.Buy,
                Timestamp = time,
            });
        }

        /// <summary>Releases what an open spot order holds and marks it canceled.</summary>
        public static void mCancelSpot(ExchangeState state, Market market, BinanceOrder order)
        {
            SymbolInfo lInfo = market.mSymbol(order.Symbol);
            if (order.Side == OrderSide.Buy)
            {
                SpotBalance q = state.mSpot(lInfo.QuoteAsset);
                q.Locked -= order.Price * order.Quantity;
                q.Free += order.Price * order.Quantity;
            }
            else
            {
                SpotBalance b = state.mSpot(lInfo.BaseAsset);
                b.Locked -= order.Quantity;
                b.Free += order.Quantity;
            }
            order.Status = OrderStatus.Canceled;
        }

        /// <summary>A copy of a state object, so callers never hold the exchange's own rows.</summary>
        public static T mCopy<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, sJson), sJson);
    }
}
