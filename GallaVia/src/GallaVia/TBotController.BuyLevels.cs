/*
 * Fetches Binance candle history for the advisory code and turns each evaluated price tick into
 * new DCA buy levels and profit-taking sell levels. The buy-level methods share one flow: read
 * metrics from PriceTracker, score the market with TMarketStateEvaluator over the shared
 * _recentCandles list, reject unstable markets, ask PriceTracker.UpdateNew for trigger,
 * peak-reset, drawdown and increment values, then size and append levels to the dca list and the
 * sell service. Buys and sells from one call exclude each other, because a buy needs no peak reset
 * and a sell needs one. Every created level is also appended as a tab-separated line to
 * buyselltrigger.csv in the working directory.
 */
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Objects.Models.Spot;
using Binance.Net.Objects.Options;
using CryptoExchange.Net.Authentication;
using BridaVio;
using BridaVio.Advisory;
using Advisory = BridaVio.Advisory;
using MeldaNo.Logger;
using Microsoft.ML.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Task = System.Threading.Tasks.Task;



namespace GallaVia
{
    // ============================
    // TBotController Implementation
    // ============================
    public partial class TBotController
    {
        /// <summary>
        /// Derives the lookback window from a wanted candle count instead of a fixed number of
        /// hours, then fetches and maps klines the same way as the hours-based overload.
        /// maxAgeMinutes is accepted but not read here.
        /// </summary>
        public async Task<List<BridaVio.Advisory.TCandle>> mGetCandlesForFutureAsyncOld(
    string symbol,
    string timeframe,
    int minCandles = 400,
    int maxAgeMinutes = 3,
    bool isRegime = false)
        {
            // Any exception is logged and turned into a null result, so callers see the same null
            // as for an empty response and must check for it.
            try
            {
                // Compute how many hours of data to fetch for the requested candle count
                int hours = GetLookbackHoursForMinCandles(timeframe, minCandles, isRegime);

                DateTime toUtc = DateTime.UtcNow;   // Binance expects UTC
                DateTime fromUtc = toUtc.AddHours(-hours);

                // The text timeframe such as "15m" is mapped to Binance's KlineInterval enum. The
                // 1500 passed below caps how many klines are requested, so a large minCandles
                // cannot raise the count past that cap.
                KlineInterval binanceInterval = TAdvisoryService.mToBinanceInterval(timeframe);

                // ------------------------------------------------------------
                // Fetch candles from Binance
                // ------------------------------------------------------------
                var klines = await mGetHistoricalKlinesAsync(symbol, binanceInterval, fromUtc, toUtc, 1500)
                                    .ConfigureAwait(false);

                // An empty response returns null rather than an empty list, so callers only have
                // to test for null.
                if (klines == null || klines.Count == 0)
                {
                    MeldaNo.Logger.TLogger.mLog($"[CANDLES] No data for {symbol} {timeframe}");
                    return null;
                }

                // ------------------------------------------------------------
                // Convert to TCandle format
                // ------------------------------------------------------------
                var candles = klines.Select(k => new BridaVio.Advisory.TCandle
                {
                    Time = k.OpenTime,
                    Open = k.OpenPrice,
                    High = k.HighPrice,
                    Low = k.LowPrice,
                    Close = k.ClosePrice,
                    Volume = k.Volume
                }).ToList();

                // Each kline's OpenTime becomes the candle Time. After the ConfigureAwait(false)
                // above, this code may run off the UI thread, so it only logs and returns.
                MeldaNo.Logger.TLogger.mLog(
                    $"[CANDLES] {symbol} TF={timeframe} Candles={candles.Count} LookbackHours={hours}");

                return candles;
            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog("[CANDLES] Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Computes where an incremental candle refresh should start: a timeframe-dependent overlap
        /// back from toUtc, but never earlier than the start of the cached range. The overlap makes
        /// the latest candles, which may still have been forming, get fetched again.
        /// </summary>
        private static DateTime mGetCandleRefreshFrom(string timeframe, DateTime toUtc, DateTime cacheFrom)
        {
            TimeSpan overlap;
            // Null becomes an empty string, and text is trimmed and lowercased, so " 1H " matches
            // "1h" and null falls to the default case.
            switch ((timeframe ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "1m": overlap = TimeSpan.FromMinutes(10); break;
                case "3m": overlap = TimeSpan.FromMinutes(30); break;
                case "5m": overlap = TimeSpan.FromMinutes(45); break;
                case "15m": overlap = TimeSpan.FromHours(1); break;
                case "30m": overlap = TimeSpan.FromHours(2); break;
                case "1h": overlap = TimeSpan.FromHours(4); break;
                case "2h": overlap = TimeSpan.FromHours(8); break;
                case "4h": overlap = TimeSpan.FromHours(12); break;
                case "6h": overlap = TimeSpan.FromHours(18); break;
                case "8h": overlap = TimeSpan.FromHours(24); break;
                case "12h": overlap = TimeSpan.FromHours(36); break;
                // "1d" and "24h" are treated as the same timeframe.
                case "1d":
                case "24h": overlap = TimeSpan.FromDays(3); break;
                // Any unknown timeframe gets the same 4-hour overlap as "1h".
                default: overlap = TimeSpan.FromHours(4); break;
            }

            DateTime refreshFrom = toUtc.Subtract(overlap);
            // Example: "1h" with toUtc 12:00 gives 08:00; if the cache only starts at 09:00 the
            // result is 09:00, so the refresh never reaches before cached data.
            if (refreshFrom < cacheFrom)
                refreshFrom = cacheFrom;

            return refreshFrom;
        }

        /// <summary>
        /// Overload that takes a plain lookback in hours (default 24) instead of a candle count. It
        /// has the same null-on-empty and null-on-exception contract and the same 1500-kline cap.
        /// </summary>
        public async Task<List<BridaVio.Advisory.TCandle>> mGetCandlesForFutureAsyncOld(
    string symbol,
    string timeframe,
    int hours = 24,
    int maxAgeMinutes = 3)
        {
            try
            {
                DateTime toUtc = DateTime.UtcNow;                     // Binance expects UTC
                DateTime fromUtc = toUtc.AddHours(-hours);            // Configurable lookback
                KlineInterval binanceInterval = TAdvisoryService.mToBinanceInterval(timeframe);

                // ---------------------------------------------------------
                // 1. Fetch raw candles from Binance
                // ---------------------------------------------------------
                var klines = await mGetHistoricalKlinesAsync(
                    symbol,
                    binanceInterval,
                    fromUtc,
                    toUtc,
                    1500).ConfigureAwait(false);

                // No data is logged and reported as null, the same as the exception path below.
                if (klines == null || klines.Count == 0)
                {
                    MeldaNo.Logger.TLogger.mLog($"[CANDLES] No data returned for {symbol} {timeframe}");
                    return null;
                }

                // ---------------------------------------------------------
                // 2. Convert to internal TCandle format for AdvisoryService
                // ---------------------------------------------------------
                var candles = klines.Select(k => new BridaVio.Advisory.TCandle
                {
                    Time = k.OpenTime,
                    Open = k.OpenPrice,
                    High = k.HighPrice,
                    Low = k.LowPrice,
                    Close = k.ClosePrice,
                    Volume = k.Volume

                }).ToList();

                MeldaNo.Logger.TLogger.mLog($"[CANDLES] Refreshed {candles.Count} candles for {symbol} {timeframe}");
                return candles;
            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog("[CANDLES] Error refreshing candles: " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Builds at most one new DCA buy level and, when the peak has reset, at most one sell
        /// level, returning the buy or null. It calls TMarketStateEvaluator, PriceTracker.UpdateNew
        /// and IsStableBuyingZone in that order. Level ids come from list counts, so each call
        /// appends to the shared dca and SellService lists.
        /// </summary>
        public TDcaLevel mCreateBuyLevel(decimal currentPrice, TDcaLevel trigger, TSellLevel sellTrigger)
        {
            // A missing tracker or a zero or negative balance stops the method before any metric
            // is read.
            if (PriceTracker == null || PriceTracker.CurrentBalance <= 0)
            {
                TLogger.mLog("Cannot create DCA level: no balance or PriceTracker unavailable.");
                return null;
            }

            if (trigger == null)
            {
                TLogger.mLog("No executed DCA trigger provided — skipping buy entry creation.");
                return null;
            }

            // ────────────────────────────────────────────────────────────
            // ✅ A. MARKET CONTEXT & METRICS
            // ────────────────────────────────────────────────────────────
            decimal peak = PriceTracker.LastHigh;
            decimal atr = PriceTracker.CalculateATR(14);
            decimal volatilityPct = PriceTracker.GetVolatility();
            decimal currentBalance = PriceTracker.CurrentBalance;
            decimal maAvg = PriceTracker.ComputeMovingAverage(14);

            decimal percRiseFromBottom = peak > 0
                ? (currentPrice - peak) / peak * 100m
                : 0m;

            // ────────────────────────────────────────────────────────────
            // ✅ B. MARKET STATE EVALUATION
            // ────────────────────────────────────────────────────────────
            var buyState = Advisory.TMarketStateEvaluator.Evaluate(_recentCandles, PriceTracker, null);

            // The evaluator scores the shared _recentCandles list, so its trend flags, VWAP and
            // volatility describe the candles last loaded into that field, not only currentPrice.
            bool stableUp = buyState.StableUp;
            bool stableDown = buyState.StableDown;
            decimal vwap = buyState.VWAP_Final;
            decimal volFinal = buyState.Vol_Final;

            // Hard safety gate
            if (stableDown || volFinal > 3.5m)
            {
                TLogger.mLog($"[DCA] Skipped: Market unstable (Vol={volFinal:F2}, StableDown={stableDown}).");
                return null;
            }

            // UpdateNew is only reached after the stability gate, so an unstable market never
            // reaches it. Of its tuple, isTrigger, peakReset, drawdown and minIncrement are used.
            // The two overrides that follow run in order: an uptrend below VWAP forces the trigger
            // on, then volatility above 2.5 turns it off. The volatility rule wins, and because
            // values above 3.5 were already rejected, it acts on 2.5 < Vol <= 3.5.
            var (isTrigger, peakReset, triggerPrice, _, drawdown, minIncrement) =
                PriceTracker.UpdateNew(currentPrice, BuyThreshold, SellThreshold);

            // ✅ UPTREND PROTECTION
            if (stableUp && currentPrice < vwap)
                isTrigger = true;

            // ✅ VOLATILITY HARD STOP
            if (volFinal > 2.5m)
                isTrigger = false;

            // ────────────────────────────────────────────────────────────
            // ✅ C. POSITION SIZING
            // ────────────────────────────────────────────────────────────
            // The position size shrinks as volatility rises, down to a floor.
            decimal stagePos = Math.Max(0.5m, 3.0m - volFinal);
            // Example: balance 1000, volFinal 1.2 gives stagePos 1.8, so at price 50000 the
            // balance-based size is 1000 × 0.05 × 1.8 / 50000 = 0.0018 units. At volFinal 2.8 the
            // raw 0.2 is lifted to the 0.5 floor.
            decimal baseEntry = 0.05m;
            // The balance-based size is divided by price, so it is in base-asset units and is
            // compared directly with the drawdown value UpdateNew returned. The smaller of the two
            // is taken.
            decimal amount = Math.Min(
                drawdown,
                currentBalance * baseEntry * stagePos / currentPrice
            );

            TDcaLevel buyLevel = null;

            // A buy needs the trigger, no peak reset and more than 10 in balance. Because a sell
            // below needs peakReset, one call never yields both a buy and a sell.
            bool canBuy = isTrigger && !peakReset && currentBalance > 10;

            // Reference = the trigger entry, or the SELL level when it is higher.
            // The MA14 fallback ensures the reference is never zero.
            decimal bestEntry = trigger.EntryPrice;
            // The SELL entry also wins when it equals the trigger entry.
            if (sellTrigger != null && sellTrigger.EntryPrice >= trigger.EntryPrice) bestEntry = sellTrigger.EntryPrice;
            // Example: maAvg 100 and minIncrement 2 give a fallback reference of 100 × 0.98 = 98.
            if (bestEntry == 0) bestEntry = maAvg * (1 - minIncrement / 100);

            // ✅ STABLE-PROFIT GATE
            bool inStableBuyZone = PriceTracker.IsStableBuyingZone(bestEntry, currentPrice, 1.5m, 5);
            // This return comes before the sell section, so in a stable profit zone neither a buy
            // nor a sell is created, even when the peak has reset.
            if (inStableBuyZone)
            {
                TLogger.mLog($"[DCA] Skipped: market already in stable profit zone (Entry={bestEntry}, Price={currentPrice}).");
                return null;
            }

            if (canBuy)
            {
                decimal amountUsd = amount * currentPrice;

                // TriggerPercent stores the increment from UpdateNew, and the level id is one more
                // than the current count (three levels give id 4). ExecutionTime starts at
                // DateTime.MinValue.
                buyLevel = new TDcaLevel()
                {
                    IsLayeredEntry = false,
                    AmountUSD = amountUsd,
                    TriggerPercent = minIncrement,
                    EntryPrice = currentPrice,
                    LevelId = dca.Levels.Count + 1,
                    ExecutionTime = DateTime.MinValue,
                    ParentId = 0
                };

                // The level is appended to the shared dca list before the method returns, so it
                // exists there even if the caller ignores the returned value.
                dca.Levels.Add(buyLevel);

                // The trace line is tab-separated: time, BUY, price, base quantity, USD amount,
                // then the volatility and VWAP used.
                string csv =
                    $"{DateTime.UtcNow:HH:mm:ss}\tBUY\t{currentPrice}\t{amount}\t{amountUsd}\t" +
                    $"Vol={volFinal:F2}\tVWAP={vwap:N2}";

                // A relative path, so the file is created or appended in the process's current
                // directory.
                File.AppendAllText("buyselltrigger.csv", csv + Environment.NewLine, Encoding.UTF8);
                TLogger.mLog("[DCA] New BUY level created: " + csv);
            }

            // ────────────────────────────────────────────────────────────
            // ✅ D. SELL LEVEL
            // ────────────────────────────────────────────────────────────
            // One new sell is created only when no unexecuted sell is pending.
            if (peakReset && (PriceTracker.PositionSize > 0 || isTrigger))
            {
                // Any unexecuted level in SellService blocks a new sell, so at most one pending
                // sell exists at a time from this path.
                var freeSell = SellService.Levels.FirstOrDefault(l => !l.Executed);

                if (freeSell == null)   // allow new sell if none are active
                {
                    // Example: minIncrement 1.2 plus a multiplier of 0.8 gives a 2.0 % target.
                    // With volFinal below 1.5 in a stable uptrend it becomes 3.0 %.
                    decimal profit = minIncrement + PriceTracker.GetProfitTargetMultiplier();
                    if (volFinal < 1.5m && stableUp)
                        profit *= 1.5m;

                    // PositionSize is divided by price, so it is treated as a quote amount.
                    // PositionSize 500 at price 50000 gives 0.01, and a zero position reached
                    // through isTrigger still gets the 0.001 floor.
                    decimal sellQty = Math.Max(0.001m, PriceTracker.PositionSize / currentPrice);

                    // The sell section only runs with peakReset, which rules out a buy in this
                    // call, so buyLevel is null here and ParentId is always 0 on this path.
                    TSellLevel sellLevel = new TSellLevel()
                    {
                        IsLayeredEntry = false,
                        AmountUSD = sellQty * currentPrice,
                        Quantity = sellQty,
                        TriggerPercent = profit,
                        EntryPrice = currentPrice,
                        Portion = 100,
                        LevelId = SellService.Levels.Count + 1,
                        ExecutionTime = DateTime.MinValue,
                        ParentId = buyLevel != null ? buyLevel.LevelId : 0
                    };

                    SellService.Levels.Add(sellLevel);

                    string sellCsv = $"{DateTime.UtcNow:HH:mm:ss}\tSELL\t{currentPrice}\t{sellQty}\tTP%={profit:F2}";
                    File.AppendAllText("buyselltrigger.csv", sellCsv + Environment.NewLine, Encoding.UTF8);
                    TLogger.mLog("[DCA] New SELL level created: " + sellCsv);
                }
            }

            // Once a buy was built from it, the passed trigger is marked as a layered entry. In
            // every other case null is returned.
            if (canBuy)
            {
                trigger.IsLayeredEntry = true;
                return buyLevel;
            }
            else
            {
                TLogger.mLog("[DCA] No new buy or sell signal qualified.");
            }

            return null;

        }


        /// <summary>
        /// Async variant that confirms the trigger instead of forcing it, sizes from drawdown
        /// alone, and hands sell creation to mCreateSellLevelFromSignals with the evaluator's
        /// volatility and trend. It uses the same balance, stability and stable-zone gates as
        /// mCreateBuyLevel, and vSellv2 is passed through to the sell helper.
        /// </summary>
        public async Task<TDcaLevel> mCreateBuyLevelV2(
          string vsymbol,
          decimal currentPrice,
          TDcaLevel trigger,
          TSellLevel sellTrigger, TSellServiceV2 vSellv2)
        {
            if (PriceTracker == null || PriceTracker.CurrentBalance <= 0)
            {
                TLogger.mLog("Cannot create DCA level: no balance or PriceTracker unavailable.");
                return null;
            }

            if (trigger == null)
            {
                TLogger.mLog("No executed DCA trigger provided — skipping buy entry creation.");
                return null;
            }

            // ────────────────────────────────────────────────────────────
            // MARKET CONTEXT
            // ────────────────────────────────────────────────────────────
            decimal peak = PriceTracker.LastHigh;
            decimal atr = PriceTracker.CalculateATR(14);
            // The volatility result is discarded. Only the evaluator's Vol_Final drives the gates
            // and sizing below.
            _ = PriceTracker.GetVolatility();
            decimal currentBalance = PriceTracker.CurrentBalance;
            decimal maAvg = PriceTracker.ComputeMovingAverage(14);

            decimal percRiseFromBottom = peak > 0 ? (currentPrice - peak) / peak * 100m : 0m;

            // ────────────────────────────────────────────────────────────
            // MARKET STATE
            // ────────────────────────────────────────────────────────────
            var buyState = Advisory.TMarketStateEvaluator.Evaluate(_recentCandles, PriceTracker, null);
            // Trend flags, VWAP and volatility come from evaluating the shared _recentCandles, as
            // in mCreateBuyLevel.
            bool stableUp = buyState.StableUp;
            bool stableDown = buyState.StableDown;
            decimal VWAP_Final = buyState.VWAP_Final;
            decimal Vol_Final = buyState.Vol_Final;

            // Safety gate uses the enriched volatility from evaluator
            if (stableDown || Vol_Final > 3.5m)
            {
                TLogger.mLog($"[DCA] Skipped: Market unstable " +
                             $"(Vol={Vol_Final:F2}, StableDown={stableDown}).");
                return null;
            }

            // This UpdateNew overload also receives the platform cost and the full evaluator
            // state.
            var (isTrigger, peakReset, triggerPrice, _, drawdown, minIncrement)
                = PriceTracker.UpdateNew(currentPrice, BuyThreshold, SellThreshold, CryptoPlatformCost, buyState);

            // The trigger only holds in a calm uptrend with price below VWAP
            bool trendConfirmed = stableUp && currentPrice < VWAP_Final && Vol_Final <= 2.5m;
            // The &= means confirmation can only clear a trigger that UpdateNew raised, never
            // raise one. An uptrend below VWAP therefore no longer forces a buy on its own.
            isTrigger &= trendConfirmed;

            // ────────────────────────────────────────────────────────────
            // POSITION SIZING
            // ────────────────────────────────────────────────────────────
            // Higher volatility → smaller share of the drawdown amount.
            decimal stagePos = MathUtils.Clamp(1.5m - Vol_Final / 2m, 0.5m, 1.0m);
            // Example: Vol_Final 0.8 gives 1.1, clamped to 1.0 (the full drawdown). 1.6 gives 0.7.
            // At 2.4 the raw 0.3 is lifted to 0.5, so a confirmed trigger buys between half and
            // all of the drawdown.
            decimal amount = drawdown * stagePos;

            TDcaLevel buyLevel = null;
            // Same rule as mCreateBuyLevel: a buy and a peak reset exclude each other, so the sell
            // branch below never receives a non-null buyLevel.
            bool canBuy = isTrigger && !peakReset && currentBalance > 10;

            decimal bestEntry = trigger.EntryPrice;
            if (sellTrigger != null && sellTrigger.EntryPrice >= trigger.EntryPrice)
                bestEntry = sellTrigger.EntryPrice;
            if (bestEntry == 0) bestEntry = maAvg * (1 - minIncrement / 100);

            // This return happens before sell creation, so a stable profit zone also suppresses
            // the sell helper.
            bool inStableBuyZone = PriceTracker.IsStableBuyingZone(bestEntry, currentPrice, 1.5m, 5);
            if (inStableBuyZone)
            {
                TLogger.mLog($"[DCA] Skipped: market already in stable profit zone " +
                             $"(Entry={bestEntry}, Price={currentPrice}).");
                return null;
            }

            // A zero or negative drawdown gives a zero or negative amount, and no level is created
            // even when canBuy holds.
            if (canBuy && amount > 0m)
            {
                decimal amountUsd = amount * currentPrice;

                buyLevel = new TDcaLevel()
                {
                    IsLayeredEntry = false,
                    AmountUSD = amountUsd,
                    TriggerPercent = minIncrement,
                    EntryPrice = currentPrice,
                    LevelId = dca.Levels.Count + 1,
                    ExecutionTime = DateTime.MinValue,
                    ParentId = 0
                };

                dca.Levels.Add(buyLevel);

                string csv =
                    $"{DateTime.UtcNow:HH:mm:ss}\tBUY\t{currentPrice}\t{amount}\t{amountUsd}\t" +
                    $"Vol={Vol_Final:F2}\tVWAP={VWAP_Final:N2}";

                File.AppendAllText("buyselltrigger.csv", csv + Environment.NewLine, Encoding.UTF8);
                TLogger.mLog("[DCA] New BUY level created: " + csv);
            }

            // ────────────────────────────────────────────────────────────
            // SELL LEVEL CREATION
            // ────────────────────────────────────────────────────────────
            if (peakReset && (PriceTracker.PositionSize > 0 || isTrigger))
            {
                // The helper is asked for a stricter parent cap when the trend is not a stable
                // uptrend or volatility is above 3.0.
                bool strictParentCap = !buyState.StableUp || buyState.Vol_Final > 3.0m;
                // Awaited so that sell creation finishes before this method logs or returns.
                await mTryAddSellLevelAsync(buyLevel, currentPrice, minIncrement, buyState.Vol_Final,
                    buyState.StableUp, strictParentCap, vsymbol, vSellv2);
            }

            // Here buyLevel is non-null exactly when canBuy held and amount was positive, so the
            // trigger is only marked when a level was really added.
            if (canBuy && buyLevel != null)
            {
                trigger.IsLayeredEntry = true;
                return buyLevel;
            }

            TLogger.mLog("[DCA] No new buy or sell signal qualified.");
            return null;
        }


        /// <summary>
        /// Async variant that keeps mCreateBuyLevel's trigger forcing and balance-based sizing, but
        /// hands sell creation to mCreateSellLevelFromSignals like mCreateBuyLevelV2.
        /// </summary>
        public async Task<TDcaLevel> mCreateBuyLevelV2Old(
          string vsymbol,
          decimal currentPrice,
          TDcaLevel trigger,
          TSellLevel sellTrigger, TSellServiceV2 vSellv2)
        {
            if (PriceTracker == null || PriceTracker.CurrentBalance <= 0)
            {
                TLogger.mLog("Cannot create DCA level: no balance or PriceTracker unavailable.");
                return null;
            }

            if (trigger == null)
            {
                TLogger.mLog("No executed DCA trigger provided — skipping buy entry creation.");
                return null;
            }

            // Market context
            decimal peak = PriceTracker.LastHigh;
            decimal atr = PriceTracker.CalculateATR(14);
            _ = PriceTracker.GetVolatility();
            decimal currentBalance = PriceTracker.CurrentBalance;
            decimal maAvg = PriceTracker.ComputeMovingAverage(14);

            decimal percRiseFromBottom = peak > 0 ? (currentPrice - peak) / peak * 100m : 0m;

            // Market state
            var buyState = Advisory.TMarketStateEvaluator.Evaluate(_recentCandles, PriceTracker, null);
            bool stableUp = buyState.StableUp;
            bool stableDown = buyState.StableDown;
            decimal VWAP_Final = buyState.VWAP_Final;
            decimal Vol_Final = buyState.Vol_Final;

            if (stableDown || Vol_Final > 3.5m)
            {
                TLogger.mLog($"[DCA] Skipped: Market unstable " +
                             $"(Vol={Vol_Final:F2}, StableDown={stableDown}).");
                return null;
            }

            // Same UpdateNew overload as in V2, with platform cost and evaluator state.
            var (isTrigger, peakReset, triggerPrice, _, drawdown, minIncrement)
                = PriceTracker.UpdateNew(currentPrice, BuyThreshold, SellThreshold, CryptoPlatformCost, buyState);

            // Uptrend below VWAP forces the trigger, high volatility cancels it
            if (stableUp && currentPrice < VWAP_Final)
                isTrigger = true;

            // Runs after the forcing rule above, so volatility above 2.5 cancels even a forced
            // trigger.
            if (Vol_Final > 2.5m)
                isTrigger = false;

            // Position sizing shrinks with volatility, down to a floor
            decimal stagePos = Math.Max(0.5m, 3.0m - Vol_Final);
            decimal baseEntry = 0.05m;
            // Example: balance 2000, Vol_Final 1.0, price 40000 gives 2000 × 0.05 × 2.0 / 40000 =
            // 0.005 units, capped by drawdown.
            decimal amount = Math.Min(drawdown, currentBalance * baseEntry * stagePos / currentPrice);

            TDcaLevel buyLevel = null;
            bool canBuy = isTrigger && !peakReset && currentBalance > 10;

            decimal bestEntry = trigger.EntryPrice;
            if (sellTrigger != null && sellTrigger.EntryPrice >= trigger.EntryPrice)
                bestEntry = sellTrigger.EntryPrice;
            if (bestEntry == 0) bestEntry = maAvg * (1 - minIncrement / 100);

            // Returning here also skips the sell helper below.
            if (PriceTracker.IsStableBuyingZone(bestEntry, currentPrice, 1.5m, 5))
            {
                TLogger.mLog($"[DCA] Skipped: market already in stable profit zone " +
                             $"(Entry={bestEntry}, Price={currentPrice}).");
                return null;
            }

            if (canBuy)
            {
                decimal amountUsd = amount * currentPrice;

                buyLevel = new TDcaLevel()
                {
                    IsLayeredEntry = false,
                    AmountUSD = amountUsd,
                    TriggerPercent = minIncrement,
                    EntryPrice = currentPrice,
                    LevelId = dca.Levels.Count + 1,
                    ExecutionTime = DateTime.MinValue,
                    ParentId = 0
                };

                dca.Levels.Add(buyLevel);

                string csv =
                    $"{DateTime.UtcNow:HH:mm:ss}\tBUY\t{currentPrice}\t{amount}\t{amountUsd}\t" +
                    $"Vol={Vol_Final:F2}\tVWAP={VWAP_Final:N2}";

                File.AppendAllText("buyselltrigger.csv", csv + Environment.NewLine, Encoding.UTF8);
                TLogger.mLog("[DCA] New BUY level created: " + csv);
            }

            // The sell helper gets the same strict-cap rule as in V2, and buyLevel is always null
            // on this path because a peak reset rules out a buy.
            if (peakReset && (PriceTracker.PositionSize > 0 || isTrigger))
            {
                bool strictParentCap = !buyState.StableUp || buyState.Vol_Final > 3.0m;
                await mTryAddSellLevelAsync(buyLevel, currentPrice, minIncrement, buyState.Vol_Final,
                    buyState.StableUp, strictParentCap, vsymbol, vSellv2);
            }

            // With canBuy true the level was always created above, so the returned value is
            // non-null.
            if (canBuy)
            {
                trigger.IsLayeredEntry = true;
                return buyLevel;
            }

            TLogger.mLog("[DCA] No new buy or sell signal qualified.");
            return null;
        }

        // Remaining = ExecutedQty − SoldQty of the executed parent buy level
        private decimal GetRemainingQtyForParent(int parentId)
        {
            // The parent must be executed and carry an ExecutedQuantity. Otherwise, or when no
            // level has this id, zero is returned.
            TDcaLevel parent = DCA.Levels.FirstOrDefault(l => l.LevelId == parentId && l.Executed && l.ExecutedQuantity.HasValue);
            if (parent == null) return decimal.Zero;

            decimal sold = parent.SoldQuantity.GetValueOrDefault();
            decimal executed = parent.ExecutedQuantity.Value;
            // Overselling clamps to zero: executed 0.5 and sold 0.6 give 0, not -0.1.
            return Math.Max(decimal.Zero, executed - sold);
        }

        /// <summary>
        /// Synchronous builder that sizes buys through mCalculateBuyQuantity and builds its own
        /// sell level with a trend-scaled profit target. It tracks recent targets in
        /// _positive_trends and overwrites the single-row files buytrigger.csv and selltrigger.csv
        /// besides appending to buyselltrigger.csv.
        /// </summary>
        public TDcaLevel mCreateBuyLevelAsyncOld(decimal currentprice, TDcaLevel trigger, TSellLevel sellTrigger)
        {
            if (PriceTracker.CurrentBalance <= 0)
                return null;

            if (trigger == null)
            {
                TLogger.mLog("No executed DCA level found to create a buy entry.");
                return null;
            }

            decimal volatility = PriceTracker.GetVolatility();
            decimal price = PriceTracker.GetCurrentPrice();
            decimal atr = PriceTracker.CalculateATR(14);
            decimal lastHigh = PriceTracker.LastHigh;
            // VolatilityThreshold is treated as a percentage of the 14-period ATR.
            decimal atrThreshold = atr * (VolatilityThreshold / 100);
            PriceTracker.IsAboveMovingAverage(14);
            // Distance from the last high in percent, negative below the high. Example: price 99,
            // high 100 gives -1.
            decimal percFromHigh = lastHigh > 0 ? (price - lastHigh) / lastHigh * 100 : 0m;

            // Only the two averages are kept. The deviation calls below are made but their results
            // are not stored.
            decimal volatilityAvg = priceTracker.GetVolatilityAvg();
            decimal variationAvg = priceTracker.GetVariationAvg();
            priceTracker.GetVolatiltyDeviation();
            priceTracker.GetVariationDeviation();

            decimal triggerPercent = trigger.TriggerPercent;
            // This uses the trigger's own TriggerPercent before triggerPercent is overwritten with
            // minIncrement, so the fallback entry and the profit target rest on different
            // percentages.
            decimal maEntry = PriceTracker.ComputeMovingAverage(14) * (1 - triggerPercent / 100);
            decimal quantity = 0;

            // Variation is stable when it stays within ±10% of the ATR threshold
            bool variationStable = false;
            // Example: ATR 200 and VolatilityThreshold 50 give a threshold of 100 and a band of
            // 10, so variation counts as stable between 90 and 110.
            decimal band = atrThreshold * 0.10m;
            decimal lower = atrThreshold - band;
            decimal upper = atrThreshold + band;
            if (variationAvg >= lower && variationAvg <= upper)
                variationStable = true;

            // The three-argument UpdateNew is used here, without platform cost or evaluator state.
            var (isTrigger, peakReset, _, _, drawdown, minIncrement) =
                priceTracker.UpdateNew(currentprice, BuyThreshold, SellThreshold);
            // From here on, triggerPercent is the increment from UpdateNew. It feeds the profit
            // target below.
            triggerPercent = minIncrement;

            TDcaLevel buyLevel = null;
            int parentId = 0;

            decimal bestEntry = trigger.EntryPrice;
            if (sellTrigger != null && sellTrigger.EntryPrice >= trigger.EntryPrice)
                bestEntry = sellTrigger.EntryPrice;
            if (bestEntry == 0)
                bestEntry = maEntry;

            // The zone check uses the tracker's own current price, while UpdateNew and the sell
            // sizing use the currentprice argument.
            bool inStableBuyZone = PriceTracker.IsStableBuyingZone(bestEntry, price, 1.5m, 5);

            // No new buys while buys outnumber sells and a position is open
            if (Trades.mGetTotalBuys(true) > Trades.mGetTotalSell(true) && priceTracker.PositionSize > 0)
                isTrigger = false;

            // The buy path needs a trigger that survived the buy/sell count gate, a price outside
            // the stable zone and no peak reset. The 10 balance floor is checked only after
            // sizing.
            if (isTrigger && !inStableBuyZone && !peakReset)
            {
                // The average executed price of the DCA levels, with 0.50 as the last argument,
                // feeds the quantity calculation together with average volatility, balance and
                // drawdown.
                var (avgExecutedPrice, _) = DCA.mGetExecutedPriceStats();
                var (buyQty, buyUsd) = mCalculateBuyQuantity(price, volatilityAvg, PriceTracker.CurrentBalance,
                    drawdown, avgExecutedPrice, 0.50m);
                quantity = buyQty;
                decimal amountUsd = buyUsd;

                // The new level records TriggerPercent 0, unlike the other builders, which store
                // the increment.
                if (PriceTracker.CurrentBalance > 10)
                {
                    buyLevel = new TDcaLevel()
                    {
                        IsLayeredEntry = false,
                        AmountUSD = amountUsd,
                        TriggerPercent = 0,
                        EntryPrice = price,
                        LevelId = dca.Levels.Count + 1,
                        ExecutionTime = DateTime.MinValue,
                        ParentId = 0
                    };
                    dca.Levels.Add(buyLevel);
                    parentId = buyLevel.LevelId;

                    // WriteAllText replaces buytrigger.csv on each buy, so it holds only the
                    // latest row, while buyselltrigger.csv keeps growing.
                    File.WriteAllText("buytrigger.csv", price + "\t" + quantity + "\t" + amountUsd + "\r\n", Encoding.UTF8);
                    File.AppendAllText("buyselltrigger.csv", "buy\t" + price + "\t" + quantity + "\t" + amountUsd + "\r\n", Encoding.UTF8);
                }
            }

            // Because the buy path needs !peakReset, buyLevel is always null on entry here, and
            // the parent comes from the lookup below.
            if (peakReset && (priceTracker.PositionSize > 0 || isTrigger))
            {
                if (buyLevel == null)
                {
                    // Falls back to the executed, funded buy with the highest ExecutedPrice as the
                    // parent of the new sell.
                    buyLevel = dca.Levels
                        .Where(l => l.AmountUSD > 0 && l.Executed)
                        .OrderByDescending(l => l.ExecutedPrice)
                        .FirstOrDefault();
                }
                parentId = buyLevel != null ? buyLevel.LevelId : 0;

                // Close to the high, keep part of the position
                decimal keepFraction;
                // Within 0 to -1 % of the high, 0.5 + (1 − |p/3|) is at least 1.1667 (p = -1 gives
                // 0.5 + 0.6667), so the minimum makes keepFraction 1. The whole position is kept,
                // and the quantity check below then skips the sell. Further from the high nothing
                // is kept.
                if (percFromHigh <= 0.0m && percFromHigh >= -1)
                    keepFraction = Math.Min(1, 0.5m + (1 - Math.Abs(percFromHigh / 3)));
                else
                    keepFraction = 0;

                // The position size is turned into a base quantity at the argument price, then
                // reduced by the kept fraction.
                quantity = PriceTracker.PositionSize / currentprice;
                quantity -= quantity * keepFraction;

                // As in mCreateBuyLevel, a pending unexecuted sell blocks a new one.
                if (SellService.Levels.Where(l => !l.Executed).FirstOrDefault() == null)
                {
                    // Example: triggerPercent 1 and multiplier 0.5 give 1 + 0.5 + 0.525 = 2.025
                    // when variation is stable, else 1.5.
                    decimal profit = variationStable
                        ? triggerPercent + PriceTracker.GetProfitTargetMultiplier() + PriceTracker.GetProfitTargetMultiplier() * 1.05m
                        : triggerPercent + PriceTracker.GetProfitTargetMultiplier();
                    decimal baseProfit = profit;

                    // The rolling window holds at most 20 targets and is updated whenever no sell
                    // is pending, even when the quantity later turns out to be zero.
                    _positive_trends.Add(profit);
                    if (_positive_trends.Count > 20)
                        _positive_trends.RemoveAt(0);

                    // The mean covers the last 14 entries, or fewer while the window is small.
                    // With two or fewer entries the current profit is used.
                    decimal trendMean = _positive_trends.Count > 2
                        ? _positive_trends.Skip(_positive_trends.Count - Math.Min(14, _positive_trends.Count)).Average()
                        : profit;

                    // Example: profit 1.5 and trendMean 1.2 give max(4.8, 6.0) = 6.0 %, so the
                    // stored target is four times the larger of the two.
                    profit = Math.Max(trendMean * 4, profit * 4);

                    // selltrigger.csv is overwritten with price, base profit, scaled profit and
                    // trend mean, while the combined file gets the same values with a "sell"
                    // prefix.
                    File.WriteAllText("selltrigger.csv", price + "\t" + baseProfit + "\t" + profit + "\t" + trendMean + "\r\n", Encoding.UTF8);
                    File.AppendAllText("buyselltrigger.csv", "sell\t" + price + "\t" + baseProfit + "\t" + profit + "\t" + trendMean + "\r\n", Encoding.UTF8);

                    // No sell level is added when the kept fraction leaves no quantity. AmountUSD
                    // stays 0 and only Quantity is set.
                    if (quantity > 0)
                    {
                        TSellLevel sellLevel = new TSellLevel()
                        {
                            IsLayeredEntry = false,
                            AmountUSD = 0,
                            Quantity = quantity,
                            TriggerPercent = profit,
                            EntryPrice = currentprice,
                            Portion = 100,
                            LevelId = sellService.Levels.Count + 1,
                            ExecutionTime = DateTime.MinValue,
                            ParentId = parentId
                        };
                        sellService.Levels.Add(sellLevel);
                    }
                }
            }

            // The trigger is marked as layered whenever a buy was allowed, even if the stable-zone
            // check or the balance floor left buyLevel null, so null can come back here too.
            if (isTrigger && !peakReset)
            {
                trigger.IsLayeredEntry = true;
                return buyLevel;
            }

            return null;
        }
    }
}
