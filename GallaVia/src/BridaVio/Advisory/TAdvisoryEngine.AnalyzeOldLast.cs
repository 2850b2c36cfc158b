/*
 * Turns a candle history into one trade advisory. Indicators computed from the closes and candles
 * feed a 0–100 score. The market-state evaluation and a volatility threshold decide which filters
 * apply, and the risk profile picks the thresholds. A LONG or SHORT that survives the filters gets
 * an ATR-scaled stop and targets, and a position size taken from the trade amount and percent.
 * Gross and then net expected-value and reward-to-risk checks can still turn it into NO TRADE.
 * Each stage appends to the result's rationale, and any NO TRADE outcome leaves the price, size
 * and PnL fields at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaVia;
using Microsoft.ML;
using Microsoft.ML.Data;


namespace BridaVio.Advisory
{
    using global::GallaVia;

    public partial class TAdvisoryEngine
    {
        /// <summary>
        /// Fills the result in a fixed order: score, signals, filters, levels, sizing, then EV/RR.
        /// The local recommendation string is what later stages test, so every place that
        /// downgrades to NO TRADE rewrites it. The three ATR multipliers are only starting points;
        /// the regime and profile adjustments below scale them before any level is set.
        /// </summary>
        public TAdvisoryResult AnalyzeOldLast(string symbol, string timeframe, IList<TCandle> candles, IList<TBotTrade> recentTrades, bool includeOpenPositions, int lookbackTrades, decimal btcTradeAmount, decimal btcTradePercent, TAdvisoryModelType modelType, TPriceTracker tracker = null, decimal atrSLmult = 1.2m, decimal atrTP1mult = 1.8m, decimal atrTP2mult = 3.0m)
        {
            // Both guards throw rather than return a NO TRADE result, so callers must handle
            // ArgumentException for a blank symbol or fewer than 60 candles.
            if (string.IsNullOrWhiteSpace(symbol)) throw new ArgumentException("symbol is required.", nameof(symbol));
            if (candles == null || candles.Count < 60) throw new ArgumentException("Not enough candles to analyze.", nameof(candles));

            // Each indicator series is read at the same index i as the candle list. A null at that
            // index is replaced by a neutral fallback just below.
            var closes = candles.Select(c => c.Close).ToList();
            var ema50 = EMA(closes, 50);
            var ema200 = EMA(closes, 200);
            var rsi = RSI(closes, 14);
            var atr = ATR(candles, 14);
            var (macd, macdSig, macdHistLine) = MACD(closes, 12, 26, 9);

            int i = candles.Count - 1;
            var last = candles[i];

            decimal close = last.Close;
            // Fallbacks keep the scoring defined when a series has no value at the last index. The
            // EMAs fall back to the close, RSI falls back to 50, and ATR falls back to the last
            // bar's range with a tiny floor, so atrVal is never zero when the fallback is used.
            decimal emaFast = ema50[i] ?? close;
            decimal emaSlow = ema200[i] ?? close;
            decimal rsiVal = rsi[i] ?? 50m;
            decimal atrVal = atr[i] ?? Math.Max((last.High - last.Low), 0.0001m);
            decimal macdVal = macd[i] ?? 0m;
            decimal macdSigVal = macdSig[i] ?? 0m;
            decimal macdHist = macdHistLine[i] ?? 0m;
            // The previous histogram bar is only used to judge whether the current MACD histogram
            // is still at least half as strong, in the isBullMacro and isBearMacro tests.
            decimal macdHistPrev = i > 0 ? macdHistLine[i - 1] ?? 0m : 0m;

            // The EMA values are equal only in rare cases, including when both fell back to the
            // close; then the trend reads Neutral.
            string trend = emaFast > emaSlow ? "Bullish" : (emaFast < emaSlow ? "Bearish" : "Neutral");

            // Compares the current ATR with the mean of every non-null ATR value in the history.
            // For example, an ATR of 150 against an average of 100 gives a ratio of 1.5. A
            // non-positive average yields a neutral ratio of 1.
            var atrList = atr.Where(a => a.HasValue).Select(a => a.Value).ToList();
            decimal avgATR = atrList.Count > 0 ? atrList.Average() : atrVal;
            decimal atrRatio = avgATR > 0 ? atrVal / avgATR : 1m;

            // ====================== ATR REGIME CLASSIFICATION ======================
            bool atrLow = atrRatio <= 0.90m;
            // The three regimes split the ratio into ≤0.90, (0.90, 1.30] and >1.30, so exactly one
            // of them is true. They drive the stop and target scaling and the minimum R:R below.
            bool atrMid = (atrRatio > 0.90m && atrRatio <= 1.30m);
            bool atrHigh = atrRatio > 1.30m;



            // ---------------------------
            // Use TM VWAP_Final
            // ---------------------------
            var tm = TMarketStateEvaluator.Evaluate(candles, tracker, null);

            // ---------------------------
            // Dynamic ATR Volatility Threshold
            // ---------------------------
            decimal highVolThreshold = TVolatilityAnalyzer.ComputeVolatilityThreshold(
                candles,
                atrPeriod: 14,
                stdLookback: 50,
                atrWeight: 0.60m,
                stdWeight: 0.40m,
                minPct: 0.500m,
                maxPct: 3.0m
            );
            // The threshold is first derived from the candles, then scaled by the timeframe
            // string. It is compared against tm.Vol_Final, not against the ATR ratio.
            highVolThreshold = TVolatilityAnalyzer.ApplyTimeframeMultiplier(highVolThreshold, timeframe);

            decimal vwap = tm.VWAP_Final;
            // A VWAP at or near zero counts as missing. Then the distance stays 0 and every
            // VWAP-based condition is off.
            bool haveVWAP = vwap > 0.0000001m;
            bool vwapShock = tm.VWAPShock;



            // Signed percent distance from VWAP: close 102 against VWAP 100 gives +2.0, and close
            // 97 gives −3.0.
            decimal vwapDistPct = haveVWAP
                ? (close - vwap) / vwap * 100m
                : 0m;

            // VWAP is ignored whenever the evaluator reports a shock. This disables the VWAP
            // structure triggers, the extension filters and the chop filter, but the sideways
            // filter still uses vwapDistPct.
            bool useVWAP = haveVWAP && !vwapShock;
            // ----------------------------------------------------
            // MODEL-SPECIFIC THRESHOLD & FILTER SETTINGS
            // ----------------------------------------------------
            bool highVol = (tm.Vol_Final > highVolThreshold) || atrHigh;
            // Extreme needs both conditions: a high ATR ratio and a volatility reading more than
            // 10% above the threshold. highVol needs only one of them.
            bool extremeRegime = atrHigh && tm.Vol_Final > highVolThreshold * 1.10m;


            // ---------------------------
            // DEFAULTS: Normal
            // ---------------------------
            int longTh = 65;
            // Normal profile defaults; any model not matched in the switch keeps these values and
            // leaves the side filter off.
            int shortTh = 35;

            // vwapExtLong caps the VWAP distance in both directions. chopVwapLimit and
            // sideVwapLimit are the distance bands in which the chop and sideways filters can
            // fire.
            decimal vwapExtLong = 3.0m;
            decimal chopVwapLimit = 0.8m;
            decimal sideVwapLimit = 1.2m;

            bool enableSideFilter = false;

            // ----------------------------------------------------
            // MODEL-SPECIFIC OVERRIDES
            // ----------------------------------------------------
            switch (modelType)
            {
                // Each profile moves the long and short score thresholds symmetrically around 50,
                // for example 68/32 for Conservative against 60/40 for Risk.
                case TAdvisoryModelType.Conservative:
                    // STRICTER:
                    longTh = 68;
                    shortTh = 32;

                    vwapExtLong = 2.5m;           // tighter VWAP extension
                    chopVwapLimit = 0.9m;
                    sideVwapLimit = 1.3m;
                    break;

                case TAdvisoryModelType.Moderate:
                    // MODERATE:
                    longTh = 62;
                    shortTh = 38;

                    vwapExtLong = 3.5m;
                    chopVwapLimit = 0.7m;
                    sideVwapLimit = 1.1m;

                    // With the side filter on, chop no longer blocks everything. It only drops
                    // trades whose MACD momentum does not confirm the direction.
                    enableSideFilter = true;      // allow trend breakouts in chop
                    break;

                case TAdvisoryModelType.Risk:
                    // RISK (aggressive scalping):
                    longTh = 60;
                    shortTh = 40;

                    vwapExtLong = 4.0m;           // allow wider VWAP extension
                    chopVwapLimit = 0.6m;
                    sideVwapLimit = 1.0m;

                    enableSideFilter = true;      // allow trend breakouts in chop
                    break;
            }



            // ====================== DECISION SCORE ======================
            int rawScore = 50;
            // Each term adds or subtracts the same amount. A fully bullish setup with RSI 50–65
            // scores 50+10+6+8+4+8+6 = 92. A fully bearish one with RSI at 40 scores
            // 50−10−6−8−4−4−6 = 12.
            rawScore += (emaFast > emaSlow) ? 10 : -10;
            rawScore += (close > emaFast) ? 6 : -6;
            rawScore += (macdVal > macdSigVal) ? 8 : -8;
            rawScore += (macdHist > 0) ? 4 : -4;

            // RSI 50–65 adds 8, above 70 or below 30 subtracts 8, and every other value, including
            // 65–70, subtracts 4.
            if (rsiVal >= 50 && rsiVal <= 65) rawScore += 8;
            else if (rsiVal > 70 || rsiVal < 30) rawScore -= 8;
            else rawScore -= 4;

            // Compares the close with the midpoint of the last five bars' range, the current bar
            // included: a high of 110 and a low of 100 put the midpoint at 105.
            if (candles.Count >= 6)
            {
                decimal rh = candles.Skip(candles.Count - 5).Max(c => c.High);
                decimal rl = candles.Skip(candles.Count - 5).Min(c => c.Low);
                rawScore += (close > (rh + rl) / 2m) ? 6 : -6;
            }

            // ====================== OPEN POSITIONS → PnL & WinRate =====================
            if (recentTrades != null && recentTrades.Count > 0 && lookbackTrades > 0)
            {
                // The trimmed list is only checked for a non-empty result. The win rate itself
                // comes from ComputeWinRateFIFO over the full list and the lookback count.
                var recent = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
                if (recent.Count > 0)
                {
                    // The win rate only nudges the score when it agrees with a stable trend. Above
                    // 0.55 in a stable uptrend adds 4, and below 0.45 in a stable downtrend
                    // subtracts 4.
                    decimal winRate = ComputeWinRateFIFO(recentTrades, lookbackTrades);
                    if (winRate > 0.55m && tm.StableUp) rawScore += 4;
                    if (winRate < 0.45m && tm.StableDown) rawScore -= 4;
                }
            }
            rawScore += tm.ScoreAdjustment; // TM macro override

            // Clamped after the evaluator's adjustment, so 92 plus an adjustment of 15 reports
            // 100. RawScore in the result keeps this value even if the SL-zone check later lowers
            // rawScore.
            rawScore = Math.Max(0, Math.Min(100, rawScore));
            int reportedRawScore = rawScore;

            // ====================== SIGNALS ======================
            bool isBullMacro = macdVal > macdSigVal && macdHist > 0 && macdHist > Math.Abs(0.5m * macdHistPrev);
            bool isBearMacro = macdVal < macdSigVal && macdHist < 0 && Math.Abs(macdHist) > Math.Abs(0.5m * macdHistPrev);

            // The two RSI bands share the value 50. There RSI counts as neutral for longs and weak
            // for shorts at once.
            bool isNeutralRSI = rsiVal >= 50 && rsiVal <= 70;
            bool isWeakRSI = rsiVal <= 50 && rsiVal >= 30;

            // --- strict initial structure conditions ---
            bool emaCrossUp = (emaFast >= emaSlow) && (close >= emaFast);
            bool emaCrossDown = (emaFast <= emaSlow) && (close <= emaFast);

            // VWAP structural conditions
            bool vwapCondUp = useVWAP && emaFast >= emaSlow && close >= vwap;
            bool vwapCondDown = useVWAP && emaFast <= emaSlow && close <= vwap;

            // combined structure trigger (a stable trend counts as confirmed structure)
            bool emaLongCond = tm.StableUp || emaCrossUp || vwapCondUp;
            bool emaShortCond = tm.StableDown || emaCrossDown || vwapCondDown;

            // Soft trigger (model-specific threshold)
            bool trendLongSoft = rawScore >= longTh && emaLongCond && (isBullMacro || isNeutralRSI);

            // Short threshold is relaxed by 8 points once the short structure is confirmed
            int shortOverrideThreshold = emaShortCond ? shortTh + 8 : shortTh;

            // With the Normal profile, 35 becomes 43 once the short structure holds. That
            // structure is also required on this line, so a short needs rawScore ≤ 43 plus bearish
            // MACD momentum or RSI in 30–50.
            bool trendShortSoft = rawScore <= shortOverrideThreshold && emaShortCond && (isBearMacro || isWeakRSI);

            // Dump Filter
            // Prevent SHORT signals after shock dump exhaustion (too extended).

            // 1. Shock detection
            bool shockDetected = vwapShock;

            // 2. RSI indicates short-term oversold exhaustion (rebound risk)
            bool rsiExhaustion = rsiVal < 35;

            // 3. Market already in a stable down trend
            bool stableDownStructure = tm.StableDown;

            // If all three → cancel all SHORT signals to avoid chasing dumps
            bool dumpFilter = shockDetected && stableDownStructure && rsiExhaustion;

            // Only shorts pass through the dump filter here: a VWAP shock together with a stable
            // downtrend and RSI below 35 cancels them.
            bool advancedLong = trendLongSoft;
            bool advancedShort = trendShortSoft && !dumpFilter;


            // Filters
            bool extendedUp = useVWAP && vwapDistPct > vwapExtLong;       // price extension from VWAP
            bool extendedDown = useVWAP && vwapDistPct < -vwapExtLong;      // price extension below VWAP (Short)


            // Activate market filters
            bool useTrendFilterLong = tm.StableDown || extendedUp;
            bool useTrendFilterShort = tm.StableUp || extendedDown;

            // Apply filters via locals (do NOT overwrite base advancedLong/advancedShort)
            bool advLongAfterTrendFilter = advancedLong && !useTrendFilterLong;
            bool advShortAfterTrendFilter = advancedShort && !useTrendFilterShort;

            // Sideways Filter: low ATR, price close to VWAP, no stable trend
            bool sideways = atrLow &&
                            Math.Abs(vwapDistPct) < sideVwapLimit &&
                            !tm.StableUp && !tm.StableDown;

            // Chop Filter (sideways scalping)
            bool chop = (!tm.StableUp && !tm.StableDown &&   // tm specific
                                  !highVol &&                // use broadened highVol
                                  useVWAP &&
                                  Math.Abs(vwapDistPct) < chopVwapLimit);

            // ====================== FILTERS — MODEL-SPECIFIC APPLICATION ======================
            if (extremeRegime)
            {
                // All models treat extreme high volatility as NO TRADE
                advLongAfterTrendFilter = false;
                // In the extreme regime both directions are cleared and the sideways and chop
                // checks are skipped.
                advShortAfterTrendFilter = false;
            }
            else
            {



                // ---------------------------
                // SIDEWAYS FILTER
                // ---------------------------
                if (sideways)
                {
                    // Conservative + Normal
                    if (modelType == TAdvisoryModelType.Normal || modelType == TAdvisoryModelType.Conservative)
                    {
                        // Normal and Conservative drop any trade in a sideways market. Moderate
                        // and Risk only do so when MACD gives neither bullish nor bearish
                        // momentum.
                        advLongAfterTrendFilter = false;
                        advShortAfterTrendFilter = false;
                    }
                    // Moderate / Risk — only kill trades if MACD is weak/no structure
                    else if (!isBullMacro && !isBearMacro)
                    {
                        advLongAfterTrendFilter = false;
                        advShortAfterTrendFilter = false;
                    }
                }

                // ---------------------------
                // CHOP FILTER
                // ---------------------------
                if (chop)
                {
                    // Chop can only be true when volatility is not high, VWAP is usable and no
                    // stable trend exists. Its effect depends on whether the profile enabled the
                    // side filter.
                    if (!enableSideFilter)
                    {
                        // Conservative + Normal → full stop
                        advLongAfterTrendFilter = false;
                        advShortAfterTrendFilter = false;
                    }
                    else
                    {
                        // Moderate / Risk → allow trend breakouts
                        if (advLongAfterTrendFilter && !isBullMacro)
                            advLongAfterTrendFilter = false;

                        // A short that survived chop keeps its place only when bearish MACD
                        // momentum confirms it, and the same holds for longs with bullish
                        // momentum.
                        if (advShortAfterTrendFilter && !isBearMacro)
                            advShortAfterTrendFilter = false;
                    }
                }

            }

            // LONG is checked first, so if both filtered signals were still true the result would
            // be LONG.
            string recommendation =
                advLongAfterTrendFilter ? "LONG" :
                (advShortAfterTrendFilter ? "SHORT" :
                "NO TRADE");

            // ====================== RISK LEVELS ======================
            // k = StopLoss distance multiplier
            // y1 = Take Profit 1 multiplier
            // y2 = Take Profit 2 multiplier

            decimal k = atrSLmult;       // default StopLoss multiplier
            // k scales the stop distance and y1/y2 scale the target distances, all in units of the
            // final ATR value.
            decimal y1 = atrTP1mult;     // default TP1 multiplier
            decimal y2 = atrTP2mult;     // default TP2 multiplier

            // Adjust for HIGH ATR regimes — wider SL + closer TP
            if (atrHigh)
            {
                // High ATR example with the defaults: k = 1.2×1.70 = 2.04, y1 = 1.8×0.90 = 1.62,
                // y2 = 3.0×0.90 = 2.70. The defensive block below then keeps 2.04 because it is
                // larger than 1.32, and keeps 1.62 because it is smaller than 1.71.
                k = atrSLmult * 1.70m;
                y1 = atrTP1mult * 0.90m;
                y2 = atrTP2mult * 0.90m;
            }
            // Adjust for MEDIUM ATR regimes — slight SL widening, slightly closer TP
            else if (atrMid)
            {
                k = atrSLmult * 1.30m;
                y1 = atrTP1mult * 0.95m;
                y2 = atrTP2mult * 0.95m;
            }
            // Adjust for LOW ATR regimes in a stable uptrend — tighter SL + farther TP
            else if (atrLow && tm.StableUp)
            {
                // The low-ATR widening of targets applies only with a stable uptrend. Low ATR
                // without it leaves the default multipliers.
                k = atrSLmult * 0.90m;
                y1 = atrTP1mult * 1.05m;
                y2 = atrTP2mult * 1.05m;
            }

            // Adjust for HighVol — more conservative / defensive structure
            if (highVol || tm.StableDown)
            {
                // Max/Min only ever widen the stop and pull targets closer, so this block never
                // undoes a stricter regime setting. In a stable uptrend without high volatility,
                // the branch below does the reverse.
                k = Math.Max(k, atrSLmult * 1.10m);
                y1 = Math.Min(y1, atrTP1mult * 0.95m);
                y2 = Math.Min(y2, atrTP2mult * 0.95m);
            }
            else if (tm.StableUp && !highVol)
            {
                k = Math.Min(k, atrSLmult * 0.95m);
                y1 = Math.Max(y1, atrTP1mult * 1.05m);
                y2 = Math.Max(y2, atrTP2mult * 1.05m);
            }

            // SHORT trades require wider SL
            if (recommendation == "SHORT")
            {
                // Shorts get a stop 10% wider and targets 3% farther: k 2.04 becomes 2.244 and y1
                // 1.62 becomes 1.6686.
                k *= 1.10m;
                y1 *= 1.03m;
                y2 *= 1.03m;
            }

            // ---- APPLY RISK PROFILE SCALING ----
            mApplyRiskProfile(modelType, ref k, ref y1, ref y2);


            // Entry is the last close, and levels are only set for a directional call. For NO
            // TRADE, stop, tp1 and tp2 stay 0, which also skips the SL-zone check.
            decimal entry = close;
            decimal stop = 0, tp1 = 0, tp2 = 0;


            if (recommendation == "LONG")
            {
                // Long example with k=2.04, y1=1.62 and ATR 150 at entry 30000: stop 29694, TP1
                // 30243, TP2 30405 when y2=2.70. mApplyRiskProfile may already have changed the
                // multipliers before this point.
                stop = entry - k * atrVal;
                tp1 = entry + y1 * atrVal;
                tp2 = entry + y2 * atrVal;
            }
            else if (recommendation == "SHORT")
            {
                stop = entry + k * atrVal;
                tp1 = entry - y1 * atrVal;
                tp2 = entry - y2 * atrVal;
            }

            TimeSpan? effectiveRecentTouch = null;

            bool slZoneRecent = false;

            // --- Risk logic for SL zone ---
            if (recommendation != "NO TRADE" && stop != 0)
            {
                // Asks how long ago price last came within 0.10% of the stop, looking back at most
                // 90 minutes from the last candle's time. A null result means no touch in that
                // window.
                bool isLongCalc = recommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase);
                var recentWindow = TimeSpan.FromMinutes(90);
                var minRisk = TimeSpan.FromMinutes(10);

                const decimal epsilonPct = 0.0010m; // 0.10% tolerance
                decimal extraAtrMult = 0.50m;       // Additional ATR distance to push SL

                var lastTouch = TimeSinceLastLevelTouch(
                    candles,
                    last.Time,
                    stop,
                    isLongCalc,
                    epsilonPct,
                    recentWindow
                );

                // A touch less than 10 minutes old widens the stop by an extra half ATR. The
                // targets keep their original multiples of the stop distance.
                effectiveRecentTouch = lastTouch;

                // If SL level was touched recently: move SL farther and reduce score
                if (effectiveRecentTouch.HasValue && effectiveRecentTouch.Value < minRisk)
                {
                    slZoneRecent = true;

                    // Price-based extra distance (ATR based)
                    decimal extraDistance = extraAtrMult * atrVal;

                    // With k=2.04 and ATR 150, the stop distance grows from 306 to 306+75 = 381.
                    if (isLongCalc)
                        stop = entry - (k * atrVal + extraDistance);   // push SL down
                    else
                        stop = entry + (k * atrVal + extraDistance);  // push SL up

                    // Recalculate distance
                    decimal newSlDist = Math.Abs(entry - stop);

                    // Keep TP ratios consistent
                    decimal ratioTp1 = k > 0 ? y1 / k : 1.0m;
                    // With y1=1.62, y2=2.70 and k=2.04, the ratios are about 0.794 and 1.324. The
                    // new targets then sit about 302.6 and 504.3 from the entry when the stop
                    // distance is 381. The fallback ratios apply only when k is not positive.
                    decimal ratioTp2 = k > 0 ? y2 / k : 2.0m;

                    // Rebuild TP1 / TP2
                    if (isLongCalc)
                    {
                        tp1 = entry + newSlDist * ratioTp1;
                        tp2 = entry + newSlDist * ratioTp2;
                    }
                    else
                    {
                        tp1 = entry - newSlDist * ratioTp1;
                        tp2 = entry - newSlDist * ratioTp2;
                    }

                    // Reduce overall score (a short's is raised, capped at 100)
                    rawScore = isLongCalc ? Math.Max(rawScore - 5, 0) : Math.Min(rawScore + 5, 100);
                }
            }

            // ====================== BTC/ALT SIZING ======================
            decimal marginAmount = tracker != null && tracker.GetCurrentPrice() > 0
                ? tracker.GetCurrentPrice()
                : close;

            (decimal currentPnL, decimal currentWinRate) =
                mComputePnLLookback(recentTrades, marginAmount);

            // Size in base units is the trade amount divided by entry, times the percent. An
            // amount of 1000 at entry 50000 with 50% gives 0.02, then 0.01, for a notional of 500.
            decimal btc_allowed = (entry > 0m) ? (btcTradeAmount / entry) : 0m;
            decimal btc_to_trade_raw = btc_allowed * (btcTradePercent / 100m);
            decimal btc_to_trade = btc_to_trade_raw;
            decimal trade_value_usd = entry * btc_to_trade;

            // --- PnL & Percent calculations (hypothetical PnL if TP/SL hit) ---
            bool isLong = recommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase);

            // Helper to compute percent move from entry to a target price (signed)
            decimal? PctMoveAt(decimal? targetPrice)
            {
                // Returns the move in percent with the sign flipped for shorts, so gains are
                // positive in both directions. A long stop 2% below entry and a short stop 2%
                // above both give −2.
                if (!targetPrice.HasValue || entry <= 0m) return null;
                decimal delta = (targetPrice.Value - entry) / entry * 100m;
                // For short trades invert the sign so positive always means "profit" when we talk about gains
                return isLong ? delta : -delta;
            }

            // The amounts are signed. A stop amount is negative for both directions, and the EV
            // code below takes absolute values.
            decimal takeProfit1Amount = 0m;
            decimal takeProfit2Amount = 0m;
            decimal stopLossAmount = 0m;

            decimal? takeProfit1Pct = 0m;
            decimal? takeProfit2Pct = 0m;
            decimal? stopLossPct = 0m;

            // Only compute when we actually have a concrete recommendation and positive size
            if (recommendation != "NO TRADE" && btc_to_trade > 0m)
            {
                // Direction-aware PnL for TP1 (require that levels are set)
                takeProfit1Amount = isLong ? (tp1 - entry) * btc_to_trade : (entry - tp1) * btc_to_trade;
                takeProfit2Amount = isLong ? (tp2 - entry) * btc_to_trade : (entry - tp2) * btc_to_trade;
                stopLossAmount = isLong ? (stop - entry) * btc_to_trade : (entry - stop) * btc_to_trade;

                // Percentages for each target relative to entry
                takeProfit1Pct = PctMoveAt(tp1);
                takeProfit2Pct = PctMoveAt(tp2);
                stopLossPct = PctMoveAt(stop);
            }

            if (recommendation != "NO TRADE")
            {
                // Trades with a negligible size or a notional under 10 are downgraded. With an
                // amount of 15 at 50%, the notional is 7.5, so the result is NO TRADE. All PnL
                // amounts become zero here.
                if (btc_to_trade <= 0.00000001m || trade_value_usd < 10)
                {
                    recommendation = "NO TRADE";
                    btc_to_trade = 0;
                    stopLossAmount = 0m;
                    takeProfit1Amount = takeProfit2Amount = stopLossAmount;
                }
            }

            // Final outputs: always non-null numeric values, plus separate percent fields for clarity
            int confidence = 0;

            // Confidence for a short is the mirror of the score, so rawScore 30 gives 70. It is
            // computed after any SL-zone reduction, while RawScore reports the value from before
            // it.
            if (recommendation == "LONG")
                confidence = rawScore;
            else if (recommendation == "SHORT")
                confidence = 100 - rawScore;

            // For NO TRADE every price, amount, percent and size field is written as 0, but the
            // indicator, VWAP, volatility and lookback fields are still filled. VolThresholdHigh
            // is reported as 1.5 times the computed threshold.
            var result = new TAdvisoryResult
            {
                Symbol = symbol,
                Timeframe = timeframe,
                AsOf = last.Time,
                Trend = trend,
                Confidence = recommendation == "NO TRADE" ? 0 : confidence,
                RawScore = reportedRawScore,
                Recommendation = recommendation,

                Entry = recommendation == "NO TRADE" ? 0m : entry,
                StopLoss = recommendation == "NO TRADE" ? 0m : stop,
                TakeProfit1 = recommendation == "NO TRADE" ? 0m : tp1,
                TakeProfit2 = recommendation == "NO TRADE" ? 0m : tp2,

                // ---- direction-aware PnL and percent fields ----
                TakeProfit1Amount = recommendation == "NO TRADE" ? 0m : takeProfit1Amount,
                TakeProfit2Amount = recommendation == "NO TRADE" ? 0m : takeProfit2Amount,
                StopLossAmount = recommendation == "NO TRADE" ? 0m : stopLossAmount,

                TP1Pct = recommendation == "NO TRADE" ? 0m : (takeProfit1Pct ?? 0m),
                TP2Pct = recommendation == "NO TRADE" ? 0m : (takeProfit2Pct ?? 0m),
                SLPct = recommendation == "NO TRADE" ? 0m : (stopLossPct ?? 0m),

                BTCMaxTrade = btc_allowed,
                BTCToTrade = recommendation == "NO TRADE" ? 0m : btc_to_trade,

                Ema200 = emaSlow,
                Ema50 = emaFast,
                VWAP = vwap,
                VWAPDistPct = vwapDistPct,
                VWAPShock = vwapShock,

                HighVol = highVol,

                Vol = tm.Vol_Final,

                VolThresholdLow = highVolThreshold,
                VolThresholdHigh = highVolThreshold * 1.5m,

                HasEntered = false,

                Rsi = rsiVal,
                Atr = atrVal,

                Pnl = currentPnL,        // ● Always a decimal
                WinRate = currentWinRate // ● Always a decimal
            };

            // ====================== MODEL (GROSS) EV & RISK-REWARD ======================
            if (
                        recommendation != "NO TRADE" &&
                        btc_to_trade > 0m &&
                        takeProfit1Amount != 0 &&
                        stopLossAmount != 0
                    )
            {
                // The gross check uses TP1 as the win and the stop as the loss for the planned
                // size. With win 30, loss 20 and p = 0.55, it gives R:R 1.5 and EV 0.55×30 −
                // 0.45×20 = 7.5.
                decimal userWin = Math.Abs(takeProfit1Amount);

                decimal userLoss = Math.Abs(stopLossAmount);

                if (userLoss <= 0m || userWin <= 0m)
                {
                    result.ExpectedValue = 0m;
                }
                else
                {
                    // Minimum acceptable reward/risk per model
                    decimal minRR;
                    // The per-profile minimum R:R is then nudged by regime. Risk under high ATR
                    // falls to 0.65, and Conservative with low ATR and a stable trend rises to
                    // 1.15. Both stay inside the 0.60–1.20 clamp.
                    switch (modelType)
                    {
                        case TAdvisoryModelType.Conservative:
                            minRR = 1.10m;
                            break;

                        case TAdvisoryModelType.Moderate:
                            minRR = 0.80m;
                            break;

                        case TAdvisoryModelType.Risk:
                            minRR = 0.70m;
                            break;

                        default:
                            minRR = 1.00m;
                            break;
                    }

                    if (atrHigh)
                        minRR -= 0.05m;

                    if (atrLow && (tm.StableUp || tm.StableDown))
                        minRR += 0.05m;

                    minRR = Math.Max(0.60m, Math.Min(1.20m, minRR));

                    decimal rr = userWin / userLoss;
                    // The probability comes from the decision score together with the
                    // high-volatility and VWAP-shock flags, and the net section below reuses the
                    // same call.
                    decimal p = ComputeEmpiricalPNetOld(confidence, highVol, vwapShock);
                    decimal ev = p * userWin - (1m - p) * userLoss;

                    // Moderate / Risk may push TP1 further (capped at TP2) when the score is strong but R:R is short
                    bool allowTp1Push = modelType == TAdvisoryModelType.Moderate || modelType == TAdvisoryModelType.Risk;
                    // Only Moderate (confidence ≥ 70) and Risk (≥ 65) may push TP1. The 999 for
                    // other profiles makes the push unreachable. The 0.0005 tolerance keeps an R:R
                    // that is essentially equal to the minimum from counting as short.
                    int pushMinScore = modelType == TAdvisoryModelType.Moderate ? 70
                                     : (modelType == TAdvisoryModelType.Risk ? 65 : 999);

                    if (allowTp1Push && tp2 > 0m && confidence >= pushMinScore && rr + 0.0005m < minRR)
                    {
                        decimal slDist = Math.Abs(entry - stop);
                        if (slDist > 0m)
                        {
                            // TP1 is moved out to minRR times the stop distance, but never past
                            // TP2 and never closer than it already was. With a stop distance of
                            // 300 and minRR 0.80, the target is 240 from the entry.
                            decimal targetDist = minRR * slDist;

                            if (recommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase))
                            {
                                decimal newTp1 = entry + targetDist;
                                if (newTp1 > tp2) newTp1 = tp2;
                                if (newTp1 > tp1) tp1 = newTp1;
                            }
                            else if (recommendation.Equals("SHORT", StringComparison.OrdinalIgnoreCase))
                            {
                                decimal newTp1 = entry - targetDist;
                                if (newTp1 < tp2) newTp1 = tp2;
                                if (newTp1 < tp1) tp1 = newTp1;
                            }

                            // The win amount is recomputed from the possibly moved TP1 with the
                            // same direction rule as before, and R:R and EV are only refreshed
                            // when it is positive.
                            takeProfit1Amount = isLong ? (tp1 - entry) * btc_to_trade : (entry - tp1) * btc_to_trade;
                            userWin = Math.Abs(takeProfit1Amount);

                            if (userWin > 0m)
                            {
                                rr = userWin / userLoss;
                                ev = p * userWin - (1m - p) * userLoss;
                                result.Rationale.Add($"TP1 auto-push applied: TP1 adjusted (capped at TP2) to improve R:R. New R:R={rr:F2} (min {minRR:F2}).");
                            }
                        }
                    }

                    // EV and R:R are stored even when the trade is then rejected, so the result
                    // shows why it failed.
                    result.ExpectedValue = ev;
                    bool evNotPositive = ev <= 0m;
                    bool rrTooLow = rr + 0.0005m < minRR;
                    result.RiskRewardRatio = rr;

                    // A rejection clears every level and size on the result. It also resets the
                    // local recommendation and size so that the net section below is skipped.
                    if (evNotPositive || rrTooLow)
                    {
                        result.Rationale.Add(
                            $"NO TRADE: {(evNotPositive ? "EV<=0" : "poor R:R")}. " +
                            $"EV={ev:F2}, p≈{p:P0}, R:R={rr:F2} (min {minRR:F2}), DecisionScore={confidence}."
                        );

                        result.Recommendation = "NO TRADE";
                        recommendation = "NO TRADE";
                        btc_to_trade = 0m;
                        result.Confidence = 0;
                        result.BTCToTrade = 0m;
                        result.Entry = 0m;
                        result.StopLoss = 0m;
                        result.TakeProfit1 = 0m;
                        result.TakeProfit2 = 0m;
                        result.TakeProfit1Amount = 0m;
                        result.TakeProfit2Amount = 0m;
                        result.StopLossAmount = 0m;
                        result.TP1Pct = 0m;
                        result.TP2Pct = 0m;
                        result.SLPct = 0m;
                        result.Rationale.Add("Trade levels cleared due to EV/RR filter.");
                    }
                    else
                    {
                        // The accepted branch writes TP1 and its amount back, because the push may
                        // have moved them after the result was built.
                        result.TakeProfit1 = tp1;
                        result.TakeProfit1Amount = takeProfit1Amount;
                        result.TP1Pct = PctMoveAt(tp1) ?? 0m;
                        result.Rationale.Add(
                            $"MODEL (Gross) EV/RR OK: EV={ev:F2}, p≈{p:P0}, R:R={rr:F2} (min {minRR:F2}), DecisionScore={confidence}."
                        );
                    }
                }
            }

            // The net fields default to zero, so they stay zero whenever the net block below does
            // not run.
            result.ExpectedValueNet = 0m;
            result.RiskRewardRatioNet = 0m;
            result.TradeCostEstimate = 0m;
            result.AvgWinNet = 0m;
            result.AvgLossNet = 0m;
            result.PUsed = 0m;

            // ====================== NET EV & RISK-REWARD (fees + slippage) ======================
            if (recommendation != "NO TRADE" && btc_to_trade > 0.00000001m && entry > 0m)
            {
                // Notional is recomputed from the current size. Fees are 0.036% per side and
                // slippage 0.02%. On a notional of 500 that is 0.18 + 0.18 + 0.10 = 0.46, and
                // because both exit fees are equal, p does not change the fee.
                trade_value_usd = entry * btc_to_trade;
                if (trade_value_usd >= 10m)
                {
                    decimal winGross = Math.Abs(takeProfit1Amount);
                    decimal lossGross = Math.Abs(stopLossAmount);

                    if (winGross > 0m && lossGross > 0m)
                    {
                        // Fees: 0.036% of notional on entry and on exit; slippage 0.02% of notional
                        decimal entryFee = 0.00036m * trade_value_usd;
                        decimal exitFeeWin = 0.00036m * trade_value_usd;
                        decimal exitFeeLoss = 0.00036m * trade_value_usd;
                        decimal slippage = 0.0002m * trade_value_usd;

                        decimal pNet = ComputeEmpiricalPNetOld(confidence, highVol, vwapShock);
                        decimal expectedExitFee = pNet * exitFeeWin + (1m - pNet) * exitFeeLoss;
                        decimal feeTotal = entryFee + expectedExitFee;
                        decimal tradeCost = feeTotal + slippage;

                        // Costs come off the win and are added to the loss: a gross win of 30 and
                        // loss of 20 become 29.54 and 20.46. The net EV and R:R are reported but
                        // do not change the recommendation.
                        decimal avgWinNet = winGross - tradeCost;
                        decimal avgLossNet = lossGross + tradeCost;
                        decimal rrNet = avgLossNet > 0m ? avgWinNet / avgLossNet : 0m;
                        decimal evNet = pNet * avgWinNet - (1m - pNet) * avgLossNet;

                        result.TradeCostEstimate = tradeCost;
                        result.AvgWinNet = avgWinNet;
                        result.AvgLossNet = avgLossNet;
                        result.PUsed = pNet;
                        result.RiskRewardRatioNet = rrNet;
                        result.ExpectedValueNet = evNet;

                        result.Rationale.Add(
                            $"NET → Notional={trade_value_usd:F2}, Cost={tradeCost:F2} (fee={feeTotal:F2}, slip={slippage:F2})"
                        );
                        result.Rationale.Add(
                            $"EXECUTION (NET) EV/RR → EVGross = {result.ExpectedValue} , RRGross={result.RiskRewardRatio} , " +
                            $"EVnet={evNet:F2}, RRnet={rrNet:F2}, p≈{pNet:P0}, WinNet={avgWinNet:F2}, LossNet={avgLossNet:F2}"
                        );
                    }
                }
            }




            // ====================== PLACE EXACT RATIONALE UPDATES ======================
            result.Rationale.Add($"ModelType={modelType} | LONG_TH={longTh} SHORT_TH={shortTh} | VWAPext={vwapExtLong:F1}%");
            // These diagnostic lines are added for every outcome, NO TRADE included, after any EV
            // or net lines.
            result.Rationale.Add($"VWAPShock={vwapShock} | UseVWAP={useVWAP} | VWAPDist={vwapDistPct:F2}%");
            result.Rationale.Add($"EMA50 {(emaFast > emaSlow ? ">" : "<")} EMA200 ({emaFast:N2} vs {emaSlow:N2})");
            result.Rationale.Add("Close " + (close > emaFast ? "above" : "below") + " EMA50");
            result.Rationale.Add($"MACD {(macdVal > macdSigVal ? ">" : "<")} Signal ({macdVal:N3} vs {macdSigVal:N3}), Hist: {macdHist:N4}");
            result.Rationale.Add($"RSI14 = {rsiVal:F1}");
            result.Rationale.Add($"ATR14 = {atrVal:F2}");
            result.Rationale.Add($"ATR ratio = {atrRatio:F2} → {(atrHigh ? "HIGH" : atrMid ? "MID" : "LOW")}");
            result.Rationale.Add($"VolThreshold ({timeframe}) = {highVolThreshold:F2} | VolFinal={tm.Vol_Final:F2}");
            result.Rationale.Add($"Recent PnL (lookback) = {result.Pnl:F2} | WinRate={result.WinRate:N1}%");
            result.Rationale.Add("Market Summary → " + tm.Summary);

            // Filter lines report which conditions held, even when the trade was already rejected
            // for another reason.
            if (extendedUp) result.Rationale.Add("Filter: Long blocked – price too extended above VWAP.");
            if (extendedDown) result.Rationale.Add("Filter: Short blocked – price too extended below VWAP.");
            if (chop) result.Rationale.Add("Filter: Sideways regime (profile-driven).");
            if (extremeRegime) result.Rationale.Add("Filter: Extreme volatility (ATR high + Vol high) – skipping trade.");
            if (dumpFilter)
                result.Rationale.Add("Filter: Shock dump exhaustion – avoiding fresh shorts (RSI low).");

            // Tested on the result's recommendation, so trades cleared by the EV/RR check get no
            // SL-zone lines.
            if (result.Recommendation != "NO TRADE")
            {
                if (effectiveRecentTouch.HasValue)
                    result.Rationale.Add($"SL zone last touched {effectiveRecentTouch.Value.TotalMinutes:F1} minutes ago.");
                else
                    result.Rationale.Add("SL zone not visited in the recent lookback window.");

                if (slZoneRecent)
                    result.Rationale.Add("Risk filter: SL touched very recently – SL widened, TP rescaled, score reduced.");
            }

            if (recentTrades != null && recentTrades.Count > 0 && lookbackTrades > 0)
            {
                // The count and wins are taken from the newest trades up to the lookback, counting
                // a trade as a win only when its PnL is positive; a null PnL counts as zero.
                var usedTrades = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
                int usedWins = usedTrades.Count(t => t.PnL.GetValueOrDefault() > 0);
                result.Rationale.Add($"Recent bot trades used: {usedTrades.Count}, Wins: {usedWins}");

                // The candle list is only assigned when the result already holds a non-null list,
                // and it is stored by reference through a cast.
                if (result.CandlesUsed != null)
                    result.CandlesUsed = (IReadOnlyList<TCandle>)candles;
            }

            return result;
        }

    }
}
