/*
 * Runs the trading side of the bot: spot buys and sells, balances and holdings, candle CSV import
 * and export, take-profit sell levels, buy sizing, and checks on futures positions, mostly by
 * delegating to the shared binance service. Successful spot orders also update priceTracker's
 * balance and buy/sell events and the position. The futures check compares FuturesTracker's open
 * records with live exchange positions; a position that has vanished gets an exit reason, leftover
 * TP/SL orders are cancelled and an email alert goes out. A background loop swaps the
 * closed-candle snapshot in _recentCandles under _lockCandles, and mAddSellLevel reads only a copy
 * of it. The refresh loop must have stored at least 20 candles before a sell level can be built.
 */
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Objects.Models.Futures;
using GallaVia;
using MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows.Forms;
using static GallaVia.TBotController;

namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// Makes one pass over the tracked open futures positions. A position still open on the
        /// exchange has its tracked fields overwritten with the exchange figures and is saved to
        /// disk. A position that is gone is classified from its tracked TP/SL conditional orders,
        /// recorded as an exit, cleaned of leftover orders, emailed and logged.
        /// </summary>
        public async Task mCheckFuturesTpSlClosuresAsyncOld()
        {
            // The open set is captured once with ToList, so the pass works on the records that
            // were open when it began.
            var openTracked = FuturesTracker.Positions.Where(p => p.IsOpen).ToList();
            // Returning here skips the exchange call entirely when nothing is being tracked.
            if (openTracked.Count == 0)
            {
                return; // no open futures positions to check
            }

            // Get current position state from Binance
            var posResult = await binance.GetPositionInformationAsync();
            if (!posResult.Success)
            {
                TLogger.mLog("[Futures] CheckFutures Closures: GetPositionInformation error: " + posResult.Error);
                return;
            }

            // Symbols are matched case-insensitively. Each symbol must appear only once in the
            // response, because ToDictionary throws on a duplicate key.
            var exchangePositions = posResult.Data
                .ToDictionary(p => p.Symbol, StringComparer.OrdinalIgnoreCase);

            // Pre-fetch current open conditional orders for each tracked symbol
            Dictionary<string, List<BinanceFuturesConditionalOrder>> ordersCache = new Dictionary<string, List<BinanceFuturesConditionalOrder>>(StringComparer.OrdinalIgnoreCase);
            // ordersCache lets several closed records on the same symbol share one fetch of
            // conditional orders during this pass.
            foreach (TFuturesPositionRecord tracked in openTracked)
            {
                bool exchangePositionIsOpen = false;
                BinancePositionV3 binancePos = null;

                // A tracked symbol that is missing from the exchange response is handled the same
                // as a zero amount, which means closed.
                if (exchangePositions.TryGetValue(tracked.Symbol, out binancePos))
                {
                    // PositionAmt != 0 means there is active exposure on the symbol.
                    // Positive = long, Negative = short.
                    exchangePositionIsOpen = binancePos.PositionAmt != 0m;
                }

                if (exchangePositionIsOpen)
                {
                    // Keep tracked record in sync with Binance data for open positions too
                    tracked.EntryPrice = binancePos.EntryPrice;
                    // Quantity is stored unsigned and the direction moves into Side. For example,
                    // PositionAmt -0.5 becomes Quantity 0.5 with Side Short.
                    tracked.Quantity = Math.Abs(binancePos.PositionAmt);
                    // When the exchange reports no leverage, the tracked leverage is kept.
                    tracked.Leverage = (int)(binancePos.Leverage ?? tracked.Leverage);
                    tracked.MarginUsed = binancePos.InitialMargin;
                    tracked.InitialMargin = binancePos.PositionInitialMargin;
                    tracked.UnRealizedPnl = binancePos.UnrealizedProfit;
                    tracked.BreakEvenPrice = binancePos.BreakEvenPrice;
                    tracked.MaintenanceMargin = binancePos.MaintenanceMargin;
                    tracked.Side = binancePos.PositionAmt > 0 ? TFuturesSide.Long : TFuturesSide.Short;

                    // The whole tracker is written to disk after each open position is synced.
                    // With three open positions, the file is written three times in one pass.
                    string tFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
                    FuturesTracker.mSavePositionsToFile(tFile);
                }
                else
                {
                    string symbol = tracked.Symbol;
                    BinanceFuturesConditionalOrder tpOrder = null;
                    BinanceFuturesConditionalOrder slOrder = null;

                    // Get current open conditional orders for this symbol
                    List<BinanceFuturesConditionalOrder> currentOrders;
                    // When the fetch fails, an empty list is cached. Later records on the same
                    // symbol in this pass do not retry, and their TP/SL lookups come back null,
                    // which leads to ManualClose.
                    if (!ordersCache.TryGetValue(symbol, out currentOrders))
                    {
                        var openOrdersResult = await binance.GetFutureConditionalOrdersAsync(symbol);
                        if (!openOrdersResult.Success)
                        {
                            TLogger.mLog($"[Futures] GetOrders error for {symbol}: {openOrdersResult.Error}");
                            currentOrders = new List<BinanceFuturesConditionalOrder>();
                        }
                        else
                        {
                            currentOrders = openOrdersResult.Data.ToList();
                        }

                        ordersCache[symbol] = currentOrders;
                    }

                    // Find tracked TP and SL order IDs
                    if (tracked.TpOrderId.HasValue)
                    {
                        // The order is matched by Id in the open conditional orders. If the
                        // tracked id is not in that list, tpOrder stays null.
                        tpOrder = currentOrders.FirstOrDefault(o => o.Id == tracked.TpOrderId.Value);
                    }
                    if (tracked.SlOrderId.HasValue)
                    {
                        slOrder = currentOrders.FirstOrDefault(o => o.Id == tracked.SlOrderId.Value);
                    }

                    // Position is closed - determine exit reason
                    TFuturesExitReason exitReason = TFuturesExitReason.Other;
                    // The entry price is the default exit price. It survives only in the
                    // ManualClose case, where the exit is recorded at entry.
                    decimal exitPrice = tracked.EntryPrice;

                    // Check if either TP or SL order was finished (the one that triggered the close)
                    bool tpOrderRemoved = tpOrder != null && tpOrder.Status == Binance.Net.Enums.AlgoOrderStatus.Finished;
                    bool slOrderRemoved = slOrder != null && slOrder.Status == Binance.Net.Enums.AlgoOrderStatus.Finished;

                    if (tpOrderRemoved && !slOrderRemoved)
                    {
                        exitReason = TFuturesExitReason.TakeProfit;
                        // The larger of TpPrice and Price is used. When TpPrice is null, the
                        // lifted comparison is false and Price is taken, or the trigger price when
                        // Price is 0. For example, TpPrice 105 with Price 0 gives 105.
                        exitPrice = tpOrder.TpPrice > tpOrder.Price ? tpOrder.TpPrice.Value : tpOrder.Price > 0m ? tpOrder.Price : (tpOrder.TpTriggerPrice ?? 0m);
                    }
                    else if (slOrderRemoved && !tpOrderRemoved)
                    {
                        exitReason = TFuturesExitReason.StopLoss;
                        // This mirrors the TP rule: the larger of SlPrice and Price, falling back
                        // to Price when SlPrice is null, then to the trigger price.
                        exitPrice = slOrder.SlPrice > slOrder.Price ? slOrder.SlPrice.Value : slOrder.Price > 0m ? slOrder.Price : (slOrder.SlTriggerPrice ?? 0m);
                    }
                    else if (tpOrderRemoved && slOrderRemoved)
                    {
                        // Both finished — use the most recent update timestamp to determine which triggered the close
                        DateTime tpUpdate = tpOrder.UpdateTime > tpOrder.CreateTime ? tpOrder.UpdateTime : tpOrder.CreateTime;
                        DateTime slUpdate = slOrder.UpdateTime > slOrder.CreateTime ? slOrder.UpdateTime : slOrder.CreateTime;
                        // On equal timestamps, TakeProfit wins.
                        if (tpUpdate >= slUpdate)
                        {
                            exitReason = TFuturesExitReason.TakeProfit;
                            exitPrice = tpOrder.TpPrice > tpOrder.Price ? tpOrder.TpPrice.Value : tpOrder.Price > 0m ? tpOrder.Price : (tpOrder.TpTriggerPrice ?? 0m);
                        }
                        else
                        {
                            exitReason = TFuturesExitReason.StopLoss;
                            exitPrice = slOrder.SlPrice > slOrder.Price ? slOrder.SlPrice.Value : slOrder.Price > 0m ? slOrder.Price : (slOrder.SlTriggerPrice ?? 0m);
                        }
                    }
                    else
                    {
                        // Neither tracked order finished — might be manual close, partial, etc.
                        exitReason = TFuturesExitReason.ManualClose;
                    }

                    // The exit is recorded before any orders are cancelled, so a cancel failure
                    // does not stop the record from being made.
                    FuturesTracker.mRecordExit(tracked.Id,
                                               exitPrice,
                                               exitReason,
                                               null,
                                               null,
                                               null,
                                               null);

                    // Cancel orphaned TP/SL conditional orders
                    var (tpCanceled, slCanceled) = await binance.mCancelFutureTpSlConditionAsync(
                        tracked.TpOrderId, tracked.SlOrderId);

                    // This runs for the symbol after the id-based cancel above, whatever that
                    // cancel returned.
                    await binance.CancelOrphanConditionalTpSlAsync(tracked.Symbol);

                    // Send email alert
                    TAdvisoryEmailMessage emailMsg = TFutureEmailTemplateHelper.mBuildFutureCloseEmail(symbol,
                                                        exitPrice,
                                                        tracked.Side.ToString(),
                                                        tracked.Quantity,
                                                        exitReason.ToString(),
                                                        tracked.EntryPrice,
                                                        tpOrder?.TpTriggerPrice ?? 0m,
                                                        slOrder?.SlTriggerPrice ?? 0m,
                                                        tracked.RealizedPnl ?? 0m,
                                                        tracked.UnRealizedPnl ?? 0m,
                                                        tracked.MarginUsed,
                                                        tpCanceled,
                                                        slCanceled);

                    // The email carries the trigger prices of the orders that were found, and 0
                    // for a missing order. Null realized or unrealized PnL is also sent as 0.
                    await TMailService.mSendEmailAlert(cryptoLicenseManager,
                                                       emailMsg.Subject,
                                                       emailMsg.Body,
                                                       EmailRecipient);

                    TLogger.mLog($"[Futures] Position closed detected: {symbol}, " +
                                                $"reason={exitReason}, exitPrice={exitPrice}");

                    tpOrder = slOrder = null;
                }
            }
        }

        /// <summary>
        /// Places a market buy. Only when it succeeds, CurrentBalance is reduced by the requested
        /// quantity, the buy event records the filled Amount and Price returned by the order, and
        /// the position grows by quantity.
        /// </summary>
        public async Task<bool> mBuy(string symbol, decimal quantity, decimal costbasis)
        {
            (bool Succeed, decimal Price, decimal Amount) vOrder = await binance.mPlaceMarketBuy(symbol, quantity, costbasis, Trades);
            if (vOrder.Succeed)
            {
                decimal vPrice = vOrder.Price;
                priceTracker.CurrentBalance -= quantity;
                priceTracker.mAddBuyEvent(vOrder.Amount, vPrice);
                mUpdatePosition(quantity, true);
            }

            return vOrder.Succeed;
        }

        public async Task<bool> mIsHedgeMode()
        {
            return await binance.mIsHedgeModePosition();
        }

        /// <summary>
        /// Converts a USD size into units at the current price. For example, 500 USD at 25000 gives
        /// 0.02. A zero or negative price gives 0 instead of dividing.
        /// </summary>
        public void mSetPositionSizeUSD(decimal vPositionSizeUSD)
        {
            priceTracker.PositionSize = priceTracker.GetCurrentPrice() > 0 ? vPositionSizeUSD / priceTracker.GetCurrentPrice() : 0m;
        }

        /// <summary>
        /// Places a market sell and mirrors mBuy. On success, CurrentBalance grows by the requested
        /// quantity, the sell event records the filled Amount and Price, and the position is
        /// reduced.
        /// </summary>
        public async Task<bool> mSell(string symbol, decimal quantity, decimal costbasis)
        {
            (bool Succeed, decimal Price, decimal Amount) vOrder = await binance.mPlaceMarketSell(symbol, quantity, costbasis, Trades);
            if (vOrder.Succeed)
            {
                decimal vPrice = vOrder.Price;
                priceTracker.CurrentBalance += quantity;
                priceTracker.mAddSellEvent(vOrder.Amount, vPrice);
                mUpdatePosition(quantity, false);
            }
            return vOrder.Succeed;
        }

        public async Task<(decimal quantity, decimal value)> mGetHoldingSymbol(string symbol)
        {
            return await binance.mGetHoldingAsync(symbol);
        }

        public async Task<List<TBinanceService.TBinanceTrade>> mGetTraceHistoryAsync(string symbol)
        {
            return await binance.mGetTraceHistory(symbol);
        }

        public async Task<(decimal open, decimal close)> mGetLatestOpenCloseAsync(string symbol,
                                                                            KlineInterval interval)
        {
            // launch latest klines
            return await binance.mGetLatestOpenCloseAsync(symbol, interval);
        }

        public async void mTest()
        {
            TLogger.mLog("Entering Test");
            binance.mTest();
            TLogger.mLog("Exiting Test");
        }

        /// <summary>
        /// Writes the klines as CSV, overwriting any existing file. Nothing is written or logged
        /// when binance.TestMode is set. Numbers and dates use the current culture, so the file
        /// reads back through mImportKlinesFromCsv on a machine with the same culture.
        /// </summary>
        public async void mExportKlinesToCsv(List<IBinanceKline> klines, string filePath)
        {
            // cant be used in testmode V1
            if (!binance.TestMode)
            {
                var csv = new System.Text.StringBuilder();
                // The column order here is the fixed index layout that mImportKlinesFromCsv reads.
                csv.AppendLine("OpenTime,Open,High,Low,Close,Volume,CloseTime,QuoteVolume,Trades,TakerBuyBase,TakerBuyQuote");

                foreach (var k in klines)
                {
                    csv.AppendLine($"{k.OpenTime},{k.OpenPrice},{k.HighPrice},{k.LowPrice},{k.ClosePrice},{k.Volume},{k.CloseTime},{k.QuoteVolume},{k.TradeCount},{k.TakerBuyBaseVolume},{k.TakerBuyQuoteVolume}");
                }

                var tfile = filePath;
                string tDir = Path.GetDirectoryName(tfile);
                if (tDir != "" && !Directory.Exists(tDir))
                {
                    Directory.CreateDirectory(tDir); // create missing folders
                }

                File.WriteAllText(tfile, csv.ToString());
                TLogger.mLog($"✅ Exported {klines.Count} klines to {filePath}");
            }
        }

        /// <summary>
        /// A plain settable implementation of IBinanceKline, so rows read from CSV can be returned
        /// as the same interface the exchange klines use.
        /// </summary>
        private class TMyBinanceKline : IBinanceKline
        {
            public DateTime OpenTime { get; set; }

            public decimal OpenPrice { get; set; }

            public decimal HighPrice { get; set; }

            public decimal LowPrice { get; set; }

            public decimal ClosePrice { get; set; }

            public decimal Volume { get; set; }

            public DateTime CloseTime { get; set; }

            public decimal QuoteVolume { get; set; }

            public int TradeCount { get; set; }

            public decimal TakerBuyBaseVolume { get; set; }

            public decimal TakerBuyQuoteVolume { get; set; }
        }

        /// <summary>
        /// Reads a CSV in the export layout. The first line is always discarded, and any later line
        /// containing OpenTime is skipped as a repeated header. If a row fails to parse, reading
        /// stops, the error is logged, and the rows parsed so far are returned, so a bad file can
        /// yield a partial list rather than an empty one.
        /// </summary>
        public async Task<List<IBinanceKline>> mImportKlinesFromCsv(string filePath)
        {
            var klines = new List<IBinanceKline>();

            try
            {
                using var reader = new StreamReader(filePath);
                string? line = reader.ReadLine(); // Skip header
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("OpenTime")) continue; // just skip header

                    // A plain comma split. A row with fewer than 11 fields throws when a missing
                    // index is read, and the catch below handles it.
                    var parts = line.Split(',');

                    IBinanceKline kline = new TMyBinanceKline
                    {
                        OpenTime = DateTime.Parse(parts[0]),
                        OpenPrice = decimal.Parse(parts[1]),
                        HighPrice = decimal.Parse(parts[2]),
                        LowPrice = decimal.Parse(parts[3]),
                        ClosePrice = decimal.Parse(parts[4]),
                        Volume = decimal.Parse(parts[5]),
                        CloseTime = DateTime.Parse(parts[6]),
                        QuoteVolume = decimal.Parse(parts[7]),
                        TradeCount = int.Parse(parts[8]),
                        TakerBuyBaseVolume = decimal.Parse(parts[9]),
                        TakerBuyQuoteVolume = decimal.Parse(parts[10])
                    };

                    klines.Add(kline);
                }

                TLogger.mLog($"✅ Imported {klines.Count} klines from {filePath}");

            }
            catch (Exception ex)
            {
                TLogger.mLog($"❌ Failed to Import klines from CSV: " + ex.Message);
            }

            return klines;
        }

        public async Task<List<IBinanceKline>> mGetHistoricalKlinesAsync(string symbol, KlineInterval interval, DateTime startTime, DateTime endTime, int limit)
        {
            return await binance.mGetHistoricalKlinesAsync(symbol, interval, startTime, endTime, limit);
        }

        public async Task<List<(string symbol, decimal quantity)>> mGetHoldingsAsync()
        {
            return await binance.mGetHoldingsAsync();
        }

        public async Task<decimal> mGetUnrealizedGain(string symbol)
        {
            return await binance.mCalculateUnrealizedGainAsync(symbol);
        }

        public async Task<decimal> mGetCostBasic(string symbol)
        {
            return await binance.mCalculateCostBasisAsync(symbol);
        }

        public async Task<decimal> mGetUsdtBalance()
        {
            return await binance.mGetUsdtBalanceAsync();
        }

        /// <summary>
        /// Futures wallet balance
        /// </summary>
        /// <returns></returns>
        public async Task<(decimal totalWalletBalance, decimal availableBalance)> mGetFutureUsdtBalance()
        {
            return await binance.GetFuturesUsdtBalanceAsync();
        }

        /// <summary>
        /// Values all spot holdings in USDT. USDT itself counts 1:1, and every other asset is
        /// priced as its symbol plus USDT. For example, 0.5 BTC at 60000 adds 30000.
        /// </summary>
        public async Task<decimal> GetTotalEstimatedValueInUSDTAsync()
        {
            var holdings = await binance.mGetHoldingsAsync();

            decimal total = 0;

            foreach (var holding in holdings)
            {
                // The comparison is exact and case-sensitive, so only "USDT" takes the 1:1 path.
                if (holding.Symbol == "USDT")
                {
                    total += holding.Available; // Stablecoin = 1:1 with USD
                }
                else
                {
                    decimal price = await binance.mGetCurrentBtcPriceAsync(holding.Symbol + "USDT");

                    // A zero price leaves the asset out of the total and logs it, so the result
                    // can understate the real value.
                    if (price != 0)
                    {
                        decimal precomputedPrice = price;
                        total += holding.Available * precomputedPrice;
                    }
                    else
                    {
                        TLogger.mLog($"Price for {holding.Symbol}USDT not found.");
                    }
                }
            }

            return total;
        }

        public async Task mResolvePendingFeesAsync()
        {
            await binance.mResolvePendingFeesAsync(Trades);
        }

        public async Task<bool> mCancelOrders(string symbol)
        {
            return await binance.mCancelOrders(symbol);
        }

        public async Task<List<TBinanceOrders>> mGetOrders(string symbol)
        {
            return await binance.mGetOrders(symbol);
        }

        /// <summary>
        /// Builds one pending take-profit sell level linked to an executed DCA buy. Its size comes
        /// from indicators on the closed-candle snapshot: the TP percentage is at least the fee
        /// floor and at most 8, and the portion lies between 20 and 100.
        /// </summary>
        public void mAddSellLevel(TDcaLevel trigger)
        {
            // use the closed candles copy so indicators aren't affected by a forming candle
            var candles = mGetRecentCandlesCopy();
            // At least 20 closed candles are required. Until the refresh loop has filled the
            // snapshot, the method returns without adding a level.
            if (candles == null || candles.Count < 20)
            {
                TLogger.mLog("mAddSellLevel: not enough candles; aborting.");
                return;
            }

            // The duplicate check, the level numbering and the insert below all go through
            // tselSvc.Levels, which is built from sellService's Levels and LastLow.
            TSellServiceV2 tselSvc = new TSellServiceV2(sellService.LastLow, sellService.Levels, this);

            // A missing or unexecuted trigger is replaced by the executed DCA level with the
            // latest ExecutionTime.
            if (trigger == null || !trigger.Executed || !trigger.ExecutedPrice.HasValue)
            {
                var latest = dca.Levels.Where(x => x.Executed && x.ExecutedPrice.HasValue).OrderByDescending(x => x.ExecutionTime).FirstOrDefault();
                if (latest == null) { TLogger.mLog("No executed DCA level found to create a sell entry."); return; }
                trigger = latest;
            }

            // Only one pending sell level is allowed per buy. A repeat call for the same buy
            // returns here.
            if (tselSvc.Levels.Any(s => !s.Executed && s.ParentId == trigger.LevelId))
            {
                TLogger.mLog($"Sell level already pending for BUY#{trigger.LevelId}. Skipping.");
                return;
            }

            // 1) Compute market state using snapshot
            var state = BridaVio.Advisory.TMarketStateEvaluator.Evaluate(candles, priceTracker, null);
            bool stableUp = state.StableUp;
            bool stableDown = state.StableDown;
            decimal vwap = state.VWAP_Final;
            decimal vol = state.Vol_Final;

            decimal liveNow = priceTracker.GetCurrentPrice();
            // With this fallback, livePriceValid below is always false, because the buy price
            // cannot reach itself times 1 plus at least 0.2 percent. The TP then takes the less
            // stable branch.
            if (liveNow <= 0) liveNow = trigger.ExecutedPrice.Value; // fallback

            // 2) Adaptive volatility threshold (smoothed)
            decimal adaptiveVolThresh = TVolatilityAnalyzer.ComputeVolatilityThreshold(
                candles,
                atrPeriod: 14,
                stdLookback: 50,
                atrWeight: new decimal(6) / new decimal(10),
                stdWeight: new decimal(4) / new decimal(10),
                minPct: new decimal(5) / new decimal(10),
                maxPct: new decimal(30) / new decimal(10)
            );
            // The "24h" multiplier is applied before smoothing.
            adaptiveVolThresh = TVolatilityAnalyzer.ApplyTimeframeMultiplier(adaptiveVolThresh, "24h");
            // The smoother is created on the first call and kept in _volSmoother, so its state
            // carries over between calls.
            if (_volSmoother == null)
                _volSmoother = new TVolatilityAnalyzer.VolatilityThresholdSmoother(new decimal(15) / new decimal(10));
            decimal smoothVolThresh = _volSmoother.Update(adaptiveVolThresh, new decimal(20) / new decimal(100));

            // 3) Recent ATR percent (stability proxy)
            decimal atrPercent = TVolatilityAnalyzer.ComputeATRPercent(candles, 14);

            // 4) Base TP% derived from volatility + ATR
            decimal baseTp = new decimal(1) + (vol * new decimal(1) / new decimal(100)); // 1% + vol*0.01
            // baseTp is 1 plus vol/100, clamped to between 0.2 and 3. For example, vol 2 gives
            // 1.02. It only feeds the livePriceValid check.
            baseTp = MathUtils.Clamp(baseTp,
                                 new decimal(2) / new decimal(10),  // min 0.2%
                                 new decimal(3) / new decimal(1));  // max 3%

            // Sanity checks
            bool livePriceValid = liveNow >= trigger.ExecutedPrice.Value * (decimal.One + (baseTp / new decimal(100)));
            bool volOk = vol < smoothVolThresh;
            // For example, a smoothed threshold of 2 requires an ATR percent below 1.
            bool atrIsStable = atrPercent < (smoothVolThresh * new decimal(5) / new decimal(10)); // ATR < half of vol threshold

            // 5) Minimum TP to cover fees
            decimal feesTimesTwoPlusProfit = CryptoPlatformCost + (CryptoPlatformCost / new decimal(2)) + (new decimal(10) / new decimal(100));
            // The fee floor is 1.5 times CryptoPlatformCost plus 0.10, and never less than 0.25.
            // For example, a cost of 0.1 gives 0.25 and a cost of 0.2 gives 0.40.
            decimal minTpForFees = Math.Max((new decimal(25) / new decimal(100)), feesTimesTwoPlusProfit); // ≥ 0.25%

            // 6) Build final TP% with fees + gentle risk tweaks
            decimal tpPercent = trigger.TriggerPercent > 0 ? trigger.TriggerPercent
                                                           : 0.0m;

            // Volatility and ATR adjustments
            decimal minTpByATR = atrPercent * new decimal(12) / new decimal(10); // ~1.2 * ATR
            // The base TP is the largest of the trigger's own percent, 1.2 times ATR percent, and
            // the fee floor. For example, trigger 1.0 and ATR 0.8 give max(1.0, 0.96, 0.25) = 1.0.
            decimal minTp = Math.Max(tpPercent, minTpByATR);
            minTp = Math.Max(minTp, minTpForFees);

            // Continuing the example: if all three checks pass, min(0.8, 1.5) is added, giving
            // 1.8. Otherwise, with vol 2, min(0.5, 1) is added, giving 1.5.
            if (volOk && livePriceValid && atrIsStable)
                minTp = minTp + Math.Min(atrPercent, new decimal(15) / new decimal(10)); // add up to 1.5%
            else
                minTp = minTp + Math.Min(vol * new decimal(25) / new decimal(100), new decimal(1)); // add up to 1%

            // Risk tweaks based on market pulse
            bool isStrongTrend = stableDown;   // stable down trend: widen slightly
            bool isRangingMarket = stableUp;     // stable up: trim TP for faster fills

            if (isStrongTrend) minTp *= new decimal(11) / new decimal(10);   // +10%
            // Both flags can be true at once, which nets a factor of 0.99. For example, 1.8 with
            // only stableDown becomes 1.98. The result is then clamped to between the fee floor
            // and 8.
            if (isRangingMarket) minTp *= new decimal(9) / new decimal(10); // -10%

            // Clamp final TP size: [min .. 8%]
            minTp = MathUtils.Clamp(minTp, minTpForFees, new decimal(8));

            // 7) Adaptive portion (sell more when invested more + stable up)
            decimal portion = tselSvc.CalculateAdaptivePortion(dca.Levels, tselSvc.Levels, state);
            // With stableUp, a portion of 75 becomes 60. The clamp that follows lifts, for
            // example, 10 up to 20.
            if (stableUp && portion > new decimal(60)) portion = new decimal(60); // ≤60%
            portion = MathUtils.Clamp(portion, new decimal(20), new decimal(100)); // 20–100%

            // 8) Create SELL entry
            TSellLevel newLower = new TSellLevel
            {
                IsLayeredEntry = false,
                AmountUSD = 0,
                TriggerPercent = minTp,                      // ⬅️ sized for fees + market context
                EntryPrice = trigger.ExecutedPrice.Value,    // linked to that DCA buy
                LevelId = tselSvc.Levels.Count + 1,
                ParentId = trigger.LevelId,                  // ⬅️ link to BUY#
                Portion = portion,
                Executed = false
            };

            // LevelId was set to Count + 1 before this Add, so it numbers the levels in insertion
            // order.
            tselSvc.Levels.Add(newLower);

            TLogger.mLog(
                 $"[AUTO-SELL] BUY#{trigger.LevelId} " +
                 $"TP%={minTp:F2} " +
                 $"Portion={portion:F1}% " +
                 $"ATR%={atrPercent:F2} Vol%={vol:F2} StableUp={stableUp} StableDown={stableDown} " +
                 $"VWAP={vwap:N2} Curr={liveNow:N2} " +
                 $"ExecBuy={trigger.ExecutedPrice.Value:N2} " +
                 $"Thresh={smoothVolThresh:F2}%"
             );
        }

        /// <summary>
        /// Builds a sell level from the executed DCA level with the highest executed price, not the
        /// most recent one. The trigger argument supplies only the EntryPrice comparison and the
        /// ParentId, and the level is added straight to sellService.Levels with a Portion of 100.
        /// </summary>
        public void mAddSellLevelold(TDcaLevel trigger)
        {
            var latestExecuted = dca.Levels
                .Where(x => x.Executed && x.ExecutedPrice.HasValue)
                .OrderByDescending(x => x.ExecutedPrice.Value)
                .FirstOrDefault();

            if (latestExecuted != null)
            {
                decimal vVolatilityPercentage = priceTracker.GetVolatility();
                decimal vCurrentPrice = priceTracker.GetCurrentPrice();
                decimal vATR = priceTracker.CalculateATR(7);
                decimal volatilityTrigger = vATR * (VolatilityThreshold / new decimal(100));
                // This value is a price multiplier. For example, volatility 3 gives 1.05, so the
                // current price must exceed the trigger's EntryPrice by 5 percent.
                decimal vFeesTimeTwoPlusProfit = new decimal(102) / new decimal(100) + (vVolatilityPercentage / 100);
                bool isVolatilityAccepted = vVolatilityPercentage < VolatilityThreshold;
                bool isCurrentTriggerOk = vCurrentPrice > trigger.EntryPrice * vFeesTimeTwoPlusProfit;
                bool isMarketStable = vATR < volatilityTrigger;

                decimal newTriggerPercentage = latestExecuted.TriggerPercent;
                if (isVolatilityAccepted && isCurrentTriggerOk && isMarketStable)
                {
                    newTriggerPercentage += volatilityTrigger; // smaller dip expected
                }
                else if (isVolatilityAccepted)
                {
                    newTriggerPercentage += volatilityTrigger + vFeesTimeTwoPlusProfit;
                }
                // When no increment applied and the base percent was 0, the trigger falls back to
                // volatilityTrigger, or to 1.5 when that is also 0.
                if (newTriggerPercentage == 0)
                {
                    newTriggerPercentage = volatilityTrigger == 0 ? new decimal(15) / new decimal(10) : volatilityTrigger;
                }

                TSellLevel lower = new TSellLevel
                {
                    IsLayeredEntry = false,
                    AmountUSD = 0,
                    TriggerPercent = newTriggerPercentage + CryptoPlatformCost + CryptoPlatformCost / new decimal(2), // percent
                    EntryPrice = latestExecuted.ExecutedPrice.Value,
                    LevelId = sellService.Levels.Count + 1,
                    ParentId = trigger.LevelId,
                    Portion = new decimal(100)
                };

                sellService.Levels.Add(lower);
            }
            else
            {
                TLogger.mLog("No executed DCA level found to create a sell entry.");
            }
        }


        /// <summary>
        /// Points the first pending sell level of this buy at the buy's new executed price.
        /// trigger.ExecutedPrice must have a value. Only one matching level is updated.
        /// </summary>
        public void mUpdateSellLevel(TDcaLevel trigger)
        {
            var latestExecuted = sellService.Levels
                .Where(x => !x.Executed && x.ParentId == trigger.LevelId)
                .FirstOrDefault();

            if (latestExecuted != null)
            {
                latestExecuted.EntryPrice = trigger.ExecutedPrice.Value;
            }
            else
            {
                TLogger.mLog("No Sell level found to modify a sell entry.");
            }
        }

        /// <summary>
        /// Returns a new DCA buy level only when every existing level has been executed. The new
        /// level is built from the highest-priced executed buy and the highest-priced executed
        /// sell. Otherwise it returns null; mCreateBuyLevel may also return null.
        /// </summary>
        public TDcaLevel mExecuteMarketTrendsStrategy(decimal currentPrice)
        {
            TDcaLevel nextLevel = dca.Levels.FirstOrDefault(l => !l.Executed);
            priceTracker.ComputeVolatilityVariation(7, VolatilityThreshold);
            if (nextLevel == null)
            {
                TDcaLevel lastExecutedLevel = dca.Levels.Where(x => x.Executed && x.ExecutedPrice.HasValue)
                                                        .OrderByDescending(x => x.ExecutedPrice.Value)
                                                        .FirstOrDefault(); ;

                TSellLevel lastExecutedSellLevel = sellService.Levels.Where(x => x.Executed && x.ExecutedPrice.HasValue)
                                                                     .OrderByDescending(x => x.ExecutedPrice.Value)
                                                                     .FirstOrDefault();

                TDcaLevel vNewLevel = mCreateBuyLevel(currentPrice, lastExecutedLevel, lastExecutedSellLevel);

                if (vNewLevel != null)
                {
                    TLogger.mLog($"New DCA level created at {vNewLevel.EntryPrice} with target {vNewLevel.TriggerPercent}%");
                }

                return vNewLevel;
            }
            return null;

        }

        /// <summary>
        /// Sizes a buy from the balance. For example: volatility 0.05 gives a risk factor of 1/1.05
        /// ≈ 0.952; last buy 110 at price 100 gives a discount of 1.1; two executed levels give
        /// 1.3. The allocation is 0.5 × 0.952 × 1.1 × 1.3 ≈ 0.681, so a balance of 1000 gives 6.81
        /// units. With maxTradeSize 5, the result is 5 units, total 500. currentPrice must be
        /// non-zero.
        /// </summary>
        public (decimal quantity, decimal total) mCalculateBuyQuantity(decimal currentPrice,
                                                                 decimal avgVolatility,
                                                                 decimal currentBalance,
                                                                 decimal maxTradeSize,
                                                                 decimal? lastExecutedBuyPrice = null,
                                                                 decimal baseAllocationPercent = 0.50m)
        {
            // === 1. Cap volatility to prevent extremes ===
            decimal cappedVolatility = Math.Min(avgVolatility, 0.1m); // max 10%

            // === 2. Inverse volatility risk factor ===
            decimal volatilityRiskFactor = 1.0m / (1.0m + cappedVolatility);

            // === 3. Price discount scaling (avoid extreme boosts) ===
            decimal priceDiscountFactor = 1.0m;
            // The factor is applied only for a positive last buy price. A price below the last buy
            // boosts the allocation, up to 1.5. A price above it shrinks the allocation with no
            // floor; for example, last 90 at price 100 gives 0.9.
            if (lastExecutedBuyPrice.HasValue && lastExecutedBuyPrice.Value > 0)
            {
                priceDiscountFactor = lastExecutedBuyPrice.Value / currentPrice;
                priceDiscountFactor = Math.Min(priceDiscountFactor, 1.5m); // max 150% boost
            }

            // === 4. Increase allocation per executed DCA level ===
            int executedLevelsCount = dca.Levels.Count(l => l.Executed);
            // For example, three executed levels give 1.45.
            decimal additionalAllocationFactor = 1.0m + executedLevelsCount * 0.15m; // increase 15% per executed DCA level

            // === 5. Final allocation percent ===
            decimal allocationPercent = baseAllocationPercent * volatilityRiskFactor * priceDiscountFactor;


            // Apply this factor to the final allocation percent
            allocationPercent *= additionalAllocationFactor;

            // Enforce minimum 50% allocation
            if (allocationPercent < 0.5m) allocationPercent = 0.5m;

            // Calculate base quantity
            decimal baseQuantity = currentBalance * allocationPercent / currentPrice;

            // Enforce max position size
            decimal finalQuantity = Math.Min(maxTradeSize, baseQuantity);

            // Only maxTradeSize caps the quantity; allocationPercent itself can exceed 1.0.
            decimal total = finalQuantity * currentPrice;

            return (finalQuantity, total);


        }


        /// <summary>
        /// Starts a loop that never ends. Each pass fetches 7 days of candles, publishes them as
        /// the snapshot and waits the given minutes. Errors are logged and the loop continues after
        /// the delay. The task is discarded, so nothing outside this loop sees its failures.
        /// </summary>
        public void mStartCandlesAutoRefresh(string symbol, string timeframe = "1h", int minutes = 2)
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        var fresh = await mGetCandlesForFutureAsync(symbol, timeframe, 7 * 24);

                        // 1) drop in-progress candle
                        var last = fresh.Last();
                        // fresh.Last() above throws on an empty response. The catch logs it and
                        // the snapshot stays unchanged until the next pass.
                        var safe = new List<BridaVio.Advisory.TCandle>(fresh);

                        // The newest candle is still open while its start plus one candle spacing
                        // lies in the future.
                        if (safe.Count > 1 && last.Time + (last.Time - safe[safe.Count - 2].Time) > DateTime.UtcNow)
                        {
                            safe.RemoveAt(safe.Count - 1);
                        }

                        // The list reference is swapped whole under the lock, so readers see
                        // either the previous snapshot or the new one, never a half-built list.
                        lock (_lockCandles)
                        {
                            _recentCandles = safe;
                        }

                        TLogger.mLog("✅ Candles refreshed");
                    }
                    catch (Exception ex)
                    {
                        TLogger.mLog("[CandlesRefresh]" + ex.Message);
                    }
                    await Task.Delay(TimeSpan.FromMinutes(minutes));
                }
            });
        }

        /// <summary>
        /// A new list is returned, so callers can enumerate it while the loop swaps in another
        /// snapshot.
        /// </summary>
        public List<BridaVio.Advisory.TCandle> mGetRecentCandlesCopy()
        {
            lock (_lockCandles)
            {
                return new List<BridaVio.Advisory.TCandle>(_recentCandles);
            }
        }

    }

}
