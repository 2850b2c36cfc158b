/*
 * Produces one trade advice from three candle series: the regime series sets the volatility state
 * through an ATR ratio and a market-state evaluation, the execution series supplies EMA, RSI and
 * MACD scoring and the price levels, and an optional mid series can veto longs through a buy bias.
 * A score starts at 50 and is adjusted by indicators, momentum quality, exhaustion, per-direction
 * win rates and the market state, then clamped to 0–100. Per-model thresholds turn the score into
 * setups, and flips, losing-streak rules, promotions, VWAP and sideways filters then override
 * them. Levels, a stop-loss touch lock, sizing, a streak guardrail, an EV and R:R gate and net
 * metrics finish the result. The shared trackers and the cooldown registry are read, and the
 * registry can be written, so the same inputs can give different results over time.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML;
using Microsoft.ML.Data;
using Advisory;
using GallaVia;
using BridaVio;
using BridaVio.Advisory;
namespace BridaVio.Advisory;

/// <summary>
/// Multi-TF tuned advisory engine (Exec + Regime).
/// - Regime candles: confidence (HFT-safe vol, profile, stability)
/// - Exec candles: direction + RSI-based scoring and execution levels
/// </summary>
public partial class TAdvisoryEngine
{
    /// <summary>
    /// Runs the advisory engine using separate Exec and Regime timeframes.
    /// Regime is used for confidence (volatility/profile/stability),
    /// Exec is used for direction scoring, indicators, and execution levels.
    /// </summary>
    public TAdvisoryResult AnalyzeMultiTf_V288(
        string symbol,
        string regimeTimeframe,
        IList<TCandle> regimeCandles,
        string execTimeframe,
        IList<TCandle> execCandles,
        IList<TCandle>? midCandles,
        IList<TFuturesPositionRecord>? recentTrades,
        bool includeOpenPositions,
        int lookbackTrades,
        decimal btcTradeAmount,
        decimal btcTradePercent,
        TAdvisoryModelType modelType,
        TPriceTracker? tracker = null,
        decimal atrSLmult = 1.2m,
        decimal atrTP1mult = 1.8m,
        decimal atrTP2mult = 3.0m,
        int leverage = 30,
        bool logTrades = true)
    {
        // The guards run before any indexing. The later code reads fixed offsets from the end of
        // each list and relies on these minimum counts.
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("symbol is required.", nameof(symbol));

        if (regimeCandles == null || regimeCandles.Count < 30)
            throw new ArgumentException("Not enough regime candles to analyze.", nameof(regimeCandles));

        // With at least 220 closes the 200-period EMA has had time to settle. If its value at the
        // last index is still null, the read below falls back to the last close.
        if (execCandles == null || execCandles.Count < 220) // keep EMA200 stable on exec
            throw new ArgumentException("Not enough execution candles to analyze (need ~220 for EMA200 stability).", nameof(execCandles));

        // The close series feeds EMA50, EMA200, RSI14 and MACD, so every execution-side indicator
        // is indexed the same way as execCandles.
        var closesExec = execCandles.Select(c => c.Close).ToList();

        int lastIndexExec = execCandles.Count - 1;
        var lastCandleExec = execCandles[lastIndexExec];
        decimal lastCloseExec = lastCandleExec.Close;

        int lastIndexRegime = regimeCandles.Count - 1;
        var lastCandleRegime = regimeCandles[lastIndexRegime];
        decimal lastCloseRegime = lastCandleRegime.Close;

        // These three stay 0 unless the mid-candle block runs. They are only reported at the end
        // as the Mid* fields of the result.
        decimal lastClose = 0;
        decimal last24HClose = 0;
        decimal lastLastClose = 0;

        //---------------------------------------------------------
        // 1) CONFIDENCE (REGIME)
        //---------------------------------------------------------

        var atrRegimeList = ATR(regimeCandles, 14);
        // A null ATR at the last regime bar falls back to that bar's high-low range, floored at
        // 0.0001. atrRegime therefore stays positive, which the re-entry distance division relies
        // on later.
        decimal atrRegime = atrRegimeList[lastIndexRegime] ?? Math.Max(lastCandleRegime.High - lastCandleRegime.Low, 0.0001m);
        var atrList = atrRegimeList.Where(a => a.HasValue).Select(a => a!.Value).ToList();
        // The mean covers every non-null ATR value in the regime series. If there are none, the
        // current ATR is used, which makes the ratio 1 and the regime MID.
        decimal avgAtrRegime = atrList.Count > 0 ? atrList.Average() : atrRegime;

        // Example: current ATR 150 and mean 100 give a ratio of 1.5, which falls in the HIGH band.
        // A non-positive mean forces the ratio to 1.
        decimal atrRatio = avgAtrRegime > 0 ? atrRegime / avgAtrRegime : 1m;
        // The three bands, ≤0.90, (0.90, 1.40] and >1.40, cover every ratio, so exactly one flag
        // is true.
        bool isAtrLow = atrRatio <= 0.90m;
        bool isAtrMid = atrRatio > 0.90m && atrRatio <= 1.40m;
        bool isAtrHigh = atrRatio > 1.40m;

        // The evaluation supplies the VWAP, the shock flag, the final volatility, the StableUp and
        // StableDown flags, a score adjustment and the summary text used throughout the rest of
        // the method.
        var ms = TMarketStateEvaluator.Evaluate(regimeCandles, tracker, null);

        // The threshold is computed from the regime candles and then scaled for the regime
        // timeframe. It is compared with ms.Vol_Final, and it is reported as the low bound, with
        // 1.5 times its value as the high bound.
        decimal volThreshold = TVolatilityAnalyzer.ComputeVolatilityThreshold(
            candles: regimeCandles,
            atrPeriod: 14,
            lookback: 50,
            floor: 0.6m,
            lowMul: 0.4m,
            highMul: 0.5m,
            maxAtrPct: 3.0m
        );
        volThreshold = TVolatilityAnalyzer.ApplyTimeframeMultiplier(volThreshold, regimeTimeframe);

        decimal vwap = ms.VWAP_Final;
        // Any VWAP at or below this tiny value counts as missing. The distance below is then 0
        // instead of a division by zero.
        bool hasValidVwap = vwap > 0.0000001m;
        bool vwapShock = ms.VWAPShock;

        // The execution close is measured against the regime VWAP. Example: close 101 and VWAP 100
        // give +1.0%. Negative values mean the price is below the VWAP.
        decimal vwapDistPct = hasValidVwap ? ((lastCloseExec - vwap) / vwap) * 100m : 0m;
        // During a VWAP shock the VWAP is ignored by the structure checks and the extension
        // filters. Note that the low-volatility sideways test later uses vwapDistPct without
        // checking useVWAP, so with a missing VWAP its distance condition (0 < lowVolVwapPct) is
        // always met.
        bool useVWAP = hasValidVwap && !vwapShock;

        // High volatility needs only one condition: the evaluator's volatility above the
        // threshold, or the HIGH ATR band.
        bool highVol = ms.Vol_Final > volThreshold || isAtrHigh;

        // Extreme volatility needs all three conditions together: HIGH ATR band, volatility more
        // than 10% above the threshold, and price at least 14% away from the VWAP. When it holds,
        // the filter stage later clears both directions.
        bool extremeVolatility =
            isAtrHigh && ms.Vol_Final > (volThreshold * 1.10m) && Math.Abs(vwapDistPct) >= 14.0m;

        //---------------------------------------------------------
        // 2) INDICATORS (EXEC TIMEFRAME)
        //---------------------------------------------------------

        var ema50List = EMA(closesExec, 50);
        var ema200List = EMA(closesExec, 200);
        var rsiList = RSI(closesExec, 14);
        var atrExecList = ATR(execCandles, 14);
        var macd = MACD(closesExec, 12, 26, 9);

        // Each indicator value falls back to a neutral value when it is null: the close for the
        // EMAs, 50 for RSI and 0 for the MACD parts.
        decimal ema50 = ema50List[lastIndexExec] ?? lastCloseExec;
        decimal ema200 = ema200List[lastIndexExec] ?? lastCloseExec;
        decimal rsi = rsiList[lastIndexExec] ?? 50m;

        decimal macdLine = macd.Item1[lastIndexExec] ?? 0m;
        decimal sigLine = macd.Item2[lastIndexExec] ?? 0m;
        decimal hist = macd.Item3[lastIndexExec] ?? 0m;
        // The previous histogram bar is needed for the strength tests (|hist| against half of
        // |histPrev|) and for the exhaustion-flip fading and strengthening checks.
        decimal histPrev = lastIndexExec > 0 ? (macd.Item3[lastIndexExec - 1] ?? 0m) : 0m;

        // The trend label is only reported. The score uses the EMA comparison directly.
        string trend = ema50 > ema200 ? "Bullish" : (ema50 < ema200 ? "Bearish" : "Neutral");
        // The default is true, so without usable mid candles longs are not gated by mid-timeframe
        // trend.
        bool buyBias = true;

        // At least 60 mid candles are required. They are sorted by Time, so the order of the input
        // list does not matter.
        if (midCandles != null && midCandles.Count >= 60)
        {
            var midSorted = midCandles.OrderBy(c => c.Time).ToList();
            if (midSorted.Count > 0)
            {
                var lastMid = midSorted.Last();
                // The newest mid candle is dropped while less than four hours have passed since
                // its Time. The trend is then judged only on bars treated as finished.
                if (DateTime.UtcNow < lastMid.Time.AddHours(4))
                    midSorted.RemoveAt(midSorted.Count - 1);
            }
            // 55 closes remain enough for EMA50 even after one bar has been dropped.
            if (midSorted.Count >= 55)
            {
                var midCloses = midSorted.Select(c => c.Close).ToList();
                // n is the last kept bar and p the one before it. Both are valid because at least
                // 55 closes remain.
                int n = midCloses.Count - 1;
                int p = midCloses.Count - 2;
                var midEma20 = EMA(midCloses, 20);
                var midEma50 = EMA(midCloses, 50);

                var lastMidClose = midCloses[n];
                var prevMidClose = midCloses[p];

                var last20 = midEma20[n] ?? lastMidClose;
                var last50 = midEma50[n] ?? lastMidClose;

                lastClose = lastMidClose;
                lastLastClose = prevMidClose;

                var trendUp = last20 > last50;
                var trendDn = last20 < last50;

                bool priceRiseVs12h = false;
                bool priceDipVs12h = false;
                // This check always passes here because at least 55 closes remain. The reference
                // is the close six bars before the last one.
                if (midCloses.Count >= 7)
                {
                    var twelveHrs = midCloses[n - 6];
                    priceRiseVs12h = lastMidClose > twelveHrs;
                    priceDipVs12h = lastMidClose < twelveHrs;
                    last24HClose = twelveHrs;
                }

                // A long bias needs three things: EMA20 above EMA50, the last close above EMA50,
                // and a rise against six bars earlier. When it is false, every path to LONG below
                // is blocked: the setup, the exhaustion flip, the streak flip and the promotion.
                buyBias = ((trendUp && lastMidClose > last50) && priceRiseVs12h);
                bool sellBias = trendDn && lastMidClose < last50;
            }
            // If no six-bars-back close was set, the reported 24h value falls back to the last mid
            // close, which may itself be 0.
            last24HClose = last24HClose > 0 ? last24HClose : lastClose;
        }

        //---------------------------------------------------------
        // 3) SCORE BASE
        //---------------------------------------------------------

        int longThreshold = 65;
        int shortThreshold = 35;

        decimal distVwapPct = 3.0m;
        decimal midVolVwapPct = 0.80m;
        decimal lowVolVwapPct = 1.20m;

        bool isModel4Strong = false;

        // Stricter models need a more extreme score, allow less VWAP extension and use wider
        // sideways bands. isModel4Strong changes how the mid-volatility sideways filter treats
        // non-flipped trades.
        switch (modelType)
        {
            case TAdvisoryModelType.Conservative:
                longThreshold = 68;
                shortThreshold = 32;
                distVwapPct = 2.5m;
                midVolVwapPct = 0.90m;
                lowVolVwapPct = 1.30m;
                isModel4Strong = false;
                break;

            case TAdvisoryModelType.Normal:
                longThreshold = 65;
                shortThreshold = 35;
                distVwapPct = 3.0m;
                midVolVwapPct = 0.80m;
                lowVolVwapPct = 1.20m;
                isModel4Strong = false;
                break;

            case TAdvisoryModelType.Moderate_A:
            case TAdvisoryModelType.Moderate_B:
            case TAdvisoryModelType.Moderate:
                longThreshold = 62;
                shortThreshold = 38;
                distVwapPct = 3.5m;
                midVolVwapPct = 0.70m;
                lowVolVwapPct = 1.10m;
                isModel4Strong = true;
                break;

            case TAdvisoryModelType.Risk:
                longThreshold = 60;
                shortThreshold = 40;
                distVwapPct = 4.0m;
                midVolVwapPct = 0.60m;
                lowVolVwapPct = 1.00m;
                isModel4Strong = true;
                break;
        }

        // Example of the base score: EMA50>EMA200 (+10), close>EMA50 (+6), MACD>signal (+8),
        // hist>0 (+4), RSI 58 (+8) and close above the 5-bar midrange (+6) give 92. The
        // all-opposite case gives 8.
        int score = 50;

        score += (ema50 > ema200) ? 10 : -10;
        score += (lastCloseExec > ema50) ? 6 : -6;
        score += (macdLine > sigLine) ? 8 : -8;
        score += (hist > 0) ?  4 : -4;

        // RSI 50–65 adds 8, RSI beyond 70 or below 30 subtracts 8, and every other value,
        // including 65–70 and 30–50, subtracts 4.
        if (rsi >= 50m && rsi <= 65m) score += 8;
        else if (rsi > 70m || rsi < 30m) score -= 8;
        else score -= 4;

        // Always true given at least 220 candles. The midpoint of the high and low over the last
        // five candles decides ±6.
        if (execCandles.Count >= 6)
        {
            decimal recentHigh = execCandles.Skip(execCandles.Count - 5).Max(c => c.High);
            decimal recentLow = execCandles.Skip(execCandles.Count - 5).Min(c => c.Low);
            score += (lastCloseExec > (recentHigh + recentLow) / 2m) ? 6 : -6;
        }

        //---------------------------------------------------------
        // 5) WIN / LOSS TRACKING
        //---------------------------------------------------------

        List<TClosedTradeOutcome> tradesFutures = TFuturesTradeTracker.MapFuturesClosedOutcomes(recentTrades, symbol, lookbackTrades);
        if (tradesFutures != null && tradesFutures.Count > 0 && lookbackTrades > 0)
        {
            // The win rate covers every mapped outcome. A ±4 nudge applies only when the
            // market-state stability agrees with the direction of the nudge.
            decimal recentWinRate = ComputeWinRateFromOutcomes(tradesFutures, tradesFutures.Count);
            if (recentWinRate > 0.55m && ms.StableUp) score += 4;
            if (recentWinRate < 0.45m && ms.StableDown) score -= 4;
        }

        // This snapshot before momentum quality is what the momentum-quality factor in the EV gate
        // uses, not the final score.
        int scorePreMQ = score;

        // A score of exactly 50 is treated as LONG for the gap and acceleration calculations.
        string likelyDir = score >= 50 ? "LONG" : "SHORT";
        decimal scoreGap = TMomentumQuality.ComputeScoreRsiGap(score, rsi, likelyDir);
        int gapPenalty = TMomentumQuality.ComputeGapPenalty(scoreGap);
        int macdAccel = TMomentumQuality.ComputeMacdAcceleration(hist, histPrev, likelyDir);

        // The adjustments are mirrored. A value added to a long-side score is subtracted from a
        // short-side score, so a positive acceleration pushes either side further from 50.
        if (score >= 50)
        {
            score += gapPenalty;
            score += macdAccel;
        }
        else
        {
            score -= gapPenalty;
            score -= macdAccel;
        }

        bool longExhaustion = false;
        bool shortExhaustion = false;

        // Exhaustion is checked after the momentum-quality step. Example: score 92 with RSI 72
        // loses 16 and becomes 76. With RSI 66 it loses 10 and becomes 82. The flag later allows a
        // SHORT flip.
        if (score >= 88 && rsi > 64m)
        {
            longExhaustion = true;
            int penaltyAmt = rsi > 70m ? 16 : 10;
            score -= penaltyAmt;
        }
        // This mirrors the long case: score ≤12 with RSI <36 gains 10, or 16 when RSI <30. The
        // flag later allows a LONG flip.
        if (score <= 12 && rsi < 36m)
        {
            shortExhaustion = true;
            int boostAmt = rsi < 30m ? 16 : 10;
            score += boostAmt;
        }

        // Per-direction win rates skip the latest 4 results. When the tracker has no rate, the
        // value is null and no adjustment or strong/weak flag is set.
        decimal? longWinRate = TDirectionalLossTracker.GetDirectionalWinRate(symbol, "LONG", excludeLatestN: 4);
        decimal? shortWinRate = TDirectionalLossTracker.GetDirectionalWinRate(symbol, "SHORT", excludeLatestN: 4);
        
        bool longWeak = false, longStrong = false;
        bool shortWeak = false, shortStrong = false;
        
        // The score points toward long, so weak long evidence subtracts 8 while weak short
        // evidence adds 8. Strong evidence moves the score by 4 toward its own side. Rates between
        // 0.40 and 0.65 change nothing.
        if (longWinRate.HasValue)
        {
            if (longWinRate.Value < 0.40m)
            {
                longWeak = true;
                score -= 8;
            }
            else if (longWinRate.Value >= 0.65m)
            {
                longStrong = true;
                score += 4;
            }
        }
        if (shortWinRate.HasValue)
        {
            if (shortWinRate.Value < 0.40m)
            {
                shortWeak = true;
                score += 8;
            }
            else if (shortWinRate.Value >= 0.65m)
            {
                shortStrong = true;
                score -= 4;
            }
        }

        // The market-state adjustment is applied before clamping, so rawScore is always within
        // 0..100.
        score += ms.ScoreAdjustment;
        if (score > 100) score = 100;
        if (score < 0) score = 0;
        int rawScore = score;

        //---------------------------------------------------------
        // 6) FILTERS + RECOMMENDATION
        //---------------------------------------------------------

        bool strongDown = macdLine < sigLine && hist < 0 && Math.Abs(hist) > Math.Abs(0.5m * histPrev);
        bool strongUp = macdLine > sigLine && hist > 0 && hist > Math.Abs(0.5m * histPrev);
        // RSI 50 belongs to both windows. The windows also serve as RSI conditions for the flips
        // and promotions below.
        bool isModerateRsiForDeep = rsi >= 50m && rsi <= 70m;
        bool isModerateRsiForContinuation = rsi <= 50m && rsi >= 30m;

        // Any one path is enough: stable market state, EMA stack with the close above EMA50, or,
        // when the VWAP is usable, EMA stack with the close above the VWAP.
        bool longStructureOk =
            ms.StableUp
            || (ema50 >= ema200 && lastCloseExec >= ema50)
            || (useVWAP && ema50 >= ema200 && lastCloseExec >= vwap);
        bool shortStructureOk =
            ms.StableDown
            || (ema50 <= ema200 && lastCloseExec <= ema50)
            || (useVWAP && ema50 <= ema200 && lastCloseExec <= vwap);

        bool longSetup = score >= longThreshold && longStructureOk && (strongUp || isModerateRsiForDeep);
        // The normal short threshold applies when short structure holds. Otherwise the threshold
        // is five points lower.
        int shortThresholdTemp = shortStructureOk ? shortThreshold : shortThreshold - 5;
        bool shortSetup = score <= shortThresholdTemp && shortStructureOk && (strongDown || isModerateRsiForContinuation);

        // A stable market in the opposite direction cancels the setup.
        bool longFinalRecommendation = longSetup && !ms.StableDown;
        bool shortFinalRecommendation = shortSetup && !ms.StableUp;

        // A VWAP shock in a stable downtrend with RSI below 35 suppresses shorts. RSI below 25
        // blocks shorts and RSI above 75 blocks longs on their own.
        bool longLockdownDump = vwapShock && ms.StableDown && rsi < 35m;
        if (longLockdownDump) shortFinalRecommendation = false;
        if (shortFinalRecommendation && rsi < 25m) shortFinalRecommendation = false;
        if (longFinalRecommendation && rsi > 75m) longFinalRecommendation = false;

        if (longFinalRecommendation && !buyBias) longFinalRecommendation = false;

        bool isMomentumTrap = false;
        // A momentum trap is a score-RSI gap above 35 with decelerating MACD and no strong
        // momentum. It cancels the chosen side and is reported in the rationale.
        if (longFinalRecommendation && scoreGap > 35m && macdAccel < 0 && !strongUp)
        {
            longFinalRecommendation = false;
            isMomentumTrap = true;
        }
        if (shortFinalRecommendation && scoreGap > 35m && macdAccel < 0 && !strongDown)
        {
            shortFinalRecommendation = false;
            isMomentumTrap = true;
        }

        bool exhaustionFlip = false;
        string exhaustionReason = "";
        // The flip is only considered when neither side survived the filters. It needs RSI above
        // 66, fading or non-strong MACD, and opposite-side evidence of at least 50% or short-side
        // strength. The lookup here skips the latest 3 results instead of 4.
        if (longExhaustion && !longFinalRecommendation && !shortFinalRecommendation)
        {
            bool macdFading = (hist < histPrev) || (hist < 0);
            var oppShortWr = TDirectionalLossTracker.GetOppositeDirectionalWinRate(symbol, "LONG", excludeLatestN: 3);
            bool oppShortGood = oppShortWr.HasValue && oppShortWr.Value >= 0.50m;

            if (rsi > 66m && (macdFading || !strongUp) && (oppShortGood || shortStrong))
            {
                shortFinalRecommendation = true;
                exhaustionFlip = true;
                exhaustionReason = $"Long exhaustion → SHORT flip (RSI={rsi:F1}, MACD weakening={macdFading}, oppWR={(oppShortWr.HasValue ? oppShortWr.Value.ToString("P0") : "N/A")})";
            }
        }

        if (shortExhaustion && !longFinalRecommendation && !shortFinalRecommendation)
        {
            bool macdStrengthening = (hist > histPrev) || (hist > 0);
            var oppLongWr = TDirectionalLossTracker.GetOppositeDirectionalWinRate(symbol, "SHORT", excludeLatestN: 3);
            bool oppLongGood = oppLongWr.HasValue && oppLongWr.Value >= 0.50m;

            // The mirror condition for the LONG flip adds the buy-bias requirement.
            if (rsi < 34m && (macdStrengthening || !strongDown) && (oppLongGood || longStrong) && buyBias)
            {
                longFinalRecommendation = true;
                exhaustionFlip = true;
                exhaustionReason = $"Short exhaustion → LONG flip (RSI={rsi:F1}, MACD strengthening={macdStrengthening}, oppWR={(oppLongWr.HasValue ? oppLongWr.Value.ToString("P0") : "N/A")})";
            }
        }

        bool streakFlipApplied = false;
        string streakReason = "";

        // This block runs when LONG is chosen or nothing is chosen. Three or more consecutive LONG
        // losses among the last 10 cancel the long.
        if (longFinalRecommendation || (!longFinalRecommendation && !shortFinalRecommendation))
        {
            int longLossCount = TDirectionalLossTracker.GetConsecutiveDirectionalLosses(
                symbol, "LONG", lookback: 10, cooldown: null, scoreCooldown: null);
            if (longLossCount >= 3)
            {
                var shortWrForStreak = TDirectionalLossTracker.GetDirectionalWinRate(symbol, "SHORT", excludeLatestN: 3);
                bool shortEvidenceOk = shortWrForStreak.HasValue && shortWrForStreak.Value >= 0.50m;

                if (longFinalRecommendation)
                {
                    longFinalRecommendation = false;

                    // After a long is cancelled, it becomes a SHORT only with short evidence of at
                    // least 50% and RSI in 30–50 or above 60. Otherwise the reason records that
                    // the long was blocked without a flip.
                    if (shortEvidenceOk && (isModerateRsiForContinuation || rsi > 60m))
                    {
                        shortFinalRecommendation = true;
                        streakFlipApplied = true;
                        streakReason = $"LONG losing streak ({longLossCount}) → SHORT flip (shortWR={shortWrForStreak!.Value:P0})";
                    }
                    else
                    {
                        streakReason = $"LONG losing streak ({longLossCount}) → blocked, no SHORT flip (shortWR={(shortWrForStreak.HasValue ? shortWrForStreak.Value.ToString("P0") : "N/A")})";
                    }
                }
                else if (!longFinalRecommendation && !shortFinalRecommendation && shortEvidenceOk)
                {
                    // When idle, a long losing streak can promote a SHORT with weaker RSI
                    // conditions: the continuation window, strongDown, or RSI above 62.
                    if (isModerateRsiForContinuation || strongDown || rsi > 62m)
                    {
                        shortFinalRecommendation = true;
                        streakFlipApplied = true;
                        streakReason = $"LONG streak ({longLossCount}) + idle → SHORT promoted (shortWR={shortWrForStreak!.Value:P0})";
                    }
                }
            }
        }

        // A SHORT produced by the long-streak flip is skipped here, so one call cannot flip back
        // and forth. Shorts from scoring or exhaustion, and idle states, are still checked for a
        // short losing streak.
        if ((shortFinalRecommendation && !streakFlipApplied) || (!longFinalRecommendation && !shortFinalRecommendation))
        {
            int shortLossCount = TDirectionalLossTracker.GetConsecutiveDirectionalLosses(
                symbol, "SHORT", lookback: 10, cooldown: null, scoreCooldown: null);
            if (shortLossCount >= 3)
            {
                var longWrForStreak = TDirectionalLossTracker.GetDirectionalWinRate(symbol, "LONG", excludeLatestN: 3);
                bool longEvidenceOk = longWrForStreak.HasValue && longWrForStreak.Value >= 0.50m;

                if (shortFinalRecommendation)
                {
                    shortFinalRecommendation = false;
                    // The mirror of the long-streak rule, plus buyBias. If either condition fails,
                    // the short stays cancelled and the result is NO TRADE.
                    if (longEvidenceOk && (isModerateRsiForDeep || rsi < 40m) && buyBias)
                    {
                        longFinalRecommendation = true;
                        streakFlipApplied = true;
                        streakReason = $"SHORT losing streak ({shortLossCount}) → LONG flip (longWR={longWrForStreak!.Value:P0})";
                    }
                    else
                    {
                        streakReason = $"SHORT losing streak ({shortLossCount}) → blocked, no LONG flip (longWR={(longWrForStreak.HasValue ? longWrForStreak.Value.ToString("P0") : "N/A")})";
                    }
                }
                else if (!longFinalRecommendation && !shortFinalRecommendation && longEvidenceOk)
                {
                    if (isModerateRsiForDeep || strongUp || rsi < 38m)
                    {
                        longFinalRecommendation = true;
                        streakFlipApplied = true;
                        streakReason = $"SHORT streak ({shortLossCount}) + idle → LONG promoted (longWR={longWrForStreak!.Value:P0})";
                    }
                }
            }
        }

        // ── Directional Evidence Promotion ──────────────────────────────────
        // When idle and one direction's learned WR is strong while the other
        // direction's is weak, promote the stronger direction.
        // Uses TWO-TIER thresholds: weak < 0.40, strong >= 0.65.
        bool directionalPromotionApplied = false;
        string directionalPromotionReason = "";

        // Promotion is the last way to reach a trade from an idle state, and it runs only if no
        // flip fired. The strong and weak flags are only set when their rate has a value, so the
        // `!` reads in the reason strings hold.
        if (!longFinalRecommendation && !shortFinalRecommendation && !streakFlipApplied && !exhaustionFlip)
        {
            if (shortStrong && longWeak)
            {
                if (isModerateRsiForContinuation || strongDown || rsi > 58m)
                {
                    shortFinalRecommendation = true;
                    directionalPromotionApplied = true;
                    directionalPromotionReason = $"Directional evidence promotion → SHORT (shortWR={shortWinRate!.Value:P0}, longWR={longWinRate!.Value:P0})";
                }
            }
            else if (longStrong && shortWeak)
            {
                if ((isModerateRsiForDeep || strongUp || rsi < 42m) && buyBias)
                {
                    longFinalRecommendation = true;
                    directionalPromotionApplied = true;
                    directionalPromotionReason = $"Directional evidence promotion → LONG (longWR={longWinRate!.Value:P0}, shortWR={shortWinRate!.Value:P0})";
                }
            }
        }

        // Example with Normal (limit 3.0%): +3.4% above the VWAP blocks a long, and −3.4% blocks a
        // short. This also applies to flipped and promoted trades, and it is off while the VWAP is
        // unusable.
        bool tooFarAboveVWAP = useVWAP && (vwapDistPct > distVwapPct);
        bool tooFarBelowVWAP = useVWAP && (vwapDistPct < -distVwapPct);

        if (longFinalRecommendation && tooFarAboveVWAP) longFinalRecommendation = false;
        if (shortFinalRecommendation && tooFarBelowVWAP) shortFinalRecommendation = false;

        // Sideways and extreme-volatility filters.
        bool lowVolSideways = isAtrLow && Math.Abs(vwapDistPct) < lowVolVwapPct && !ms.StableUp && !ms.StableDown;
        bool midVolSideways = (!ms.StableUp && !ms.StableDown && !highVol) && useVWAP && (Math.Abs(vwapDistPct) < midVolVwapPct);

        // Extreme volatility overrides everything, including flips and promotions.
        if (extremeVolatility)
        {
            longFinalRecommendation = false;
            shortFinalRecommendation = false;
        }
        else
        {
            if (lowVolSideways)
            {
                // In a low-volatility sideways market, Conservative and Normal drop plain score
                // trades. Flipped or promoted trades survive only with strong MACD momentum in
                // their direction. The other models drop trades only when MACD is strong in
                // neither direction and no override applied.
                if (modelType == TAdvisoryModelType.Conservative || modelType == TAdvisoryModelType.Normal)
                {
                    if (!streakFlipApplied && !exhaustionFlip && !directionalPromotionApplied)
                    {
                        longFinalRecommendation = false;
                        shortFinalRecommendation = false;
                    }
                    else
                    {
                        if (longFinalRecommendation && !strongUp) longFinalRecommendation = false;
                        if (shortFinalRecommendation && !strongDown) shortFinalRecommendation = false;
                    }
                }
                else if (!strongUp && !strongDown && !streakFlipApplied && !exhaustionFlip && !directionalPromotionApplied)
                {
                    longFinalRecommendation = false;
                    shortFinalRecommendation = false;
                }
            }

            // In a mid-volatility sideways market, the non-strong models behave like the
            // low-volatility rule above. The strong models keep any trade, overridden or not, only
            // when its MACD momentum is strong.
            if (midVolSideways)
            {
                if (!isModel4Strong)
                {
                    if (!streakFlipApplied && !exhaustionFlip && !directionalPromotionApplied)
                    {
                        longFinalRecommendation = false;
                        shortFinalRecommendation = false;
                    }
                    else
                    {
                        if (longFinalRecommendation && !strongUp) longFinalRecommendation = false;
                        if (shortFinalRecommendation && !strongDown) shortFinalRecommendation = false;
                    }
                }
                else
                {
                    if (longFinalRecommendation && !strongUp) longFinalRecommendation = false;
                    if (shortFinalRecommendation && !strongDown) shortFinalRecommendation = false;
                }
            }
        }

        // If both flags were somehow true, LONG wins because it is tested first.
        string recommendation =
            longFinalRecommendation ? "LONG" :
            shortFinalRecommendation ? "SHORT" :
            "NO TRADE";

        //---------------------------------------------------------
        // 6.5) RE-ENTRY / LINE-TOUCH HELPERS (HFT QUOTING / SNIPING)
        //---------------------------------------------------------

        bool isReEntryContinuation = false;
        bool postWinExhaustion = false;

        // Reference trade from the same symbol+regime, used for both
        // re-entry guard and post-win cooldown state.
        TAdvisorySignal? referenceSignal = null;
        // A reference signal is only looked up when a trade is proposed and trade history was
        // supplied. It is keyed by symbol and regime timeframe.
        if (recommendation != "NO TRADE" && recentTrades != null && recentTrades.Count > 0)
        {
            referenceSignal = TAdvisorySignalTracker.GetReferenceForReEntry(symbol, regimeTimeframe);

            if (referenceSignal != null && referenceSignal.Entry > 0 && atrRegime > 0)
            {
                if (referenceSignal.ClosedAt != null)
                {
                    // General re-entry guard
                    bool sameDir = string.Equals(referenceSignal.Direction, recommendation, StringComparison.OrdinalIgnoreCase);
                    // The distance is measured in regime ATRs. Example: reference entry 100, close
                    // 100.5 and ATR 1 give 0.5, which is under 0.60.
                    decimal priceDistRegimeWins = Math.Abs(lastCloseExec - referenceSignal.Entry) / atrRegime;
                    TimeSpan untilPresent = DateTime.UtcNow - referenceSignal.ClosedAt.Value;

                    // A same-direction signal within 0.6 ATR of the reference entry, where the
                    // reference closed less than 90 minutes ago, counts as a re-entry
                    // continuation. The flag is passed to the level computation, the guardrail and
                    // the probability model.
                    if (       sameDir
                            && priceDistRegimeWins < 0.60m
                            && untilPresent < TimeSpan.FromMinutes(90))
                        isReEntryContinuation = true;

                    // Win — expanded cooldown
                    if (isReEntryContinuation
                        && referenceSignal.Outcome == TAdvisorySignalOutcome.Win
                        && untilPresent < TimeSpan.FromMinutes(120))
                        postWinExhaustion = true;
                }
            }
        }

        // Compute execution levels (Entry, SL, TP1, TP2 + SL pct adjustments)
        TExecutionLevels exec = mComputeExecutionLevels(
            execCandles, atrExecList, lastIndexExec,
            recommendation, lastCloseExec, atrRegime, ema50, ema200,
            macdLine, sigLine, hist, ms, isAtrHigh, isAtrMid, isAtrLow, highVol,
            vwapShock, isReEntryContinuation, postWinExhaustion,
            modelType, atrSLmult, atrTP1mult, atrTP2mult);

        decimal entry = exec.Entry;
        decimal stopLoss = exec.StopLoss;
        decimal tp1 = exec.TakeProfit1;
        decimal tp2 = exec.TakeProfit2;
        // The execution ATR actually used and its floor are reported in the rationale.
        decimal lastATR = exec.LastAtr;
        decimal atrFloor = exec.AtrFloor;

        // -----------------------
        // POST-SL RE-ENTRY LOCK
        //
        // Prevent instant-repeat trades in the same direction if the SL zone
        // was visited within the lookback window. If locked, NO TRADE is recommended.
        // -----------------------
        TimeSpan? slTouchAgo = null;
        bool slTouchedRecently = false;

        // A zero stop-loss skips the lock. For longs the touch test looks at the stop-loss side
        // below the price, for shorts at the side above.
        if (recommendation != "NO TRADE" && stopLoss != 0m)
        {
            bool isLongLock = recommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase);

            TimeSpan slLockWindow = TimeSpan.FromMinutes(90);
            decimal tolerance = 0.001m;

            // The lookback runs 90 minutes back from the last execution candle's Time, with a
            // tolerance of 0.001 around the stop level. A null result means no touch was found in
            // that window.
            slTouchAgo = TimeSinceLastLevelTouch(
                execCandles,
                lastCandleExec.Time,
                stopLoss,
                isLongLock,
                tolerance: tolerance,
                lookback: slLockWindow); // lookback only — no hard cutoff

            // Any touch within the window vetoes the trade. The levels stay computed but are
            // masked when the result is built.
            if (slTouchAgo != null)
            {
                slTouchedRecently = true;
                recommendation = "NO TRADE";
            }
        }

        //---------------------------------------------------------
        // 7) TRADE SIZING + PnL (FUTURES FIXED)
        //---------------------------------------------------------

        (decimal expectedProfitAllTrades, decimal winRate) = mComputePnLLookbackFromFutures(tradesFutures);

        // btcTradeAmount is a quote amount. Example: 1000 at entry 50000 gives a maximum of 0.02
        // base, 25% of that is 0.005 base, and usdtToTrade is back to 250 quote.
        decimal btcMaxTrade = entry > 0 ? btcTradeAmount / entry : 0m;
        decimal btcToTrade = btcMaxTrade * (btcTradePercent / 100m);
        decimal usdtToTrade = entry * btcToTrade;

        // Direction-aware PnL: LONG vs SHORT need opposite sign
        bool isLong = recommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase);
        decimal tp1Amount = 0m;
        decimal tp2Amount = 0m;
        decimal slAmount = 0m;

        // The signed move is oriented so that profit is positive for either side. Example: entry
        // 100, long TP 103 gives +3%, and short TP 97 also gives +3%. A stop is normally negative.
        // A zero entry gives null, which later becomes 0.
        Func<decimal, decimal?> ComputeLevelMovePct = (targetPrice) =>
        {
            if (entry <= 0) return null;
            decimal signedMove = (targetPrice - entry) / entry * 100m;
            return isLong ? signedMove : -signedMove;
        };

        decimal? tp1Pct = 0m, tp2Pct = 0m, slPct = 0m;
        if (recommendation != "NO TRADE" && btcToTrade > 0)
        {
            // The amounts follow the same sign convention: TP amounts are positive and the stop
            // amount is negative for correctly placed levels. The EV gate uses their absolute
            // values.
            tp1Amount = isLong ? (tp1 - entry) * btcToTrade : (entry - tp1) * btcToTrade;
            tp2Amount = isLong ? (tp2 - entry) * btcToTrade : (entry - tp2) * btcToTrade;
            slAmount = isLong ? (stopLoss - entry) * btcToTrade : (entry - stopLoss) * btcToTrade;

            tp1Pct = ComputeLevelMovePct(tp1);
            tp2Pct = ComputeLevelMovePct(tp2);
            slPct = ComputeLevelMovePct(stopLoss);
        }

        if (recommendation != "NO TRADE")
        {
            // The minimum size is more than 1e-8 base and at least 10 quote. Below either, the
            // trade is dropped and all amounts are zeroed.
            if (btcToTrade <= 0.00000001m || usdtToTrade < 10m)
            {
                recommendation = "NO TRADE";
                btcToTrade = 0m;
                slAmount = 0m;
                tp1Amount = tp2Amount = slAmount;
            }
        }

        // Confidence is expressed for the chosen side. Example: score 30 gives SHORT confidence
        // 70, and score 80 gives LONG confidence 80. NO TRADE stays 0.
        int decisionScore = 0;
        if (recommendation == "LONG") decisionScore = score;
        else if (recommendation == "SHORT") decisionScore = 100 - score;

        bool isFlippedTrade = (exhaustionFlip || streakFlipApplied || directionalPromotionApplied);
        // Trades that come from an exhaustion flip, a streak flip or a directional promotion are
        // capped at 88 confidence. The capped value also feeds the guardrail and pBase.
        if (isFlippedTrade && decisionScore > 0)
        {
            int maxFlipConf = 88;
            if (decisionScore > maxFlipConf) decisionScore = maxFlipConf;
        }

        // Every level and amount is zeroed for NO TRADE. BaseQty is still the computed quantity,
        // and BTCMaxTrade is always reported. VolThresholdHigh is 1.5 times the threshold.
        TAdvisoryResult result = new TAdvisoryResult
        {
            Symbol = symbol,
            Timeframe = execTimeframe,
            RegimeTimeframe = regimeTimeframe,
            ExecTimeframe = execTimeframe,

            AsOf = lastCandleExec.Time,
            Trend = trend,
            Confidence = (recommendation == "NO TRADE") ? 0 : decisionScore,
            RawScore = rawScore,

            Recommendation = recommendation,
            Entry = (recommendation == "NO TRADE") ? 0m : entry,

            StopLoss = (recommendation == "NO TRADE") ? 0m : stopLoss,
            TakeProfit1 = (recommendation == "NO TRADE") ? 0m : tp1,
            TakeProfit2 = (recommendation == "NO TRADE") ? 0m : tp2,

            TakeProfit1Amount = (recommendation == "NO TRADE") ? 0m : tp1Amount,
            TakeProfit2Amount = (recommendation == "NO TRADE") ? 0m : tp2Amount,
            StopLossAmount = (recommendation == "NO TRADE") ? 0m : slAmount,

            TP1Pct = (recommendation == "NO TRADE") ? 0m : (tp1Pct ?? 0m),
            TP2Pct = (recommendation == "NO TRADE") ? 0m : (tp2Pct ?? 0m),
            SLPct = (recommendation == "NO TRADE") ? 0m : (slPct ?? 0m),

            BTCMaxTrade = btcMaxTrade,
            BTCToTrade = (recommendation == "NO TRADE") ? 0m : btcToTrade,
            BaseQty = btcToTrade,

            Ema200 = ema200,
            Ema50 = ema50,
            Rsi = rsi,
            VWAP = vwap,
            VWAPDistPct = vwapDistPct,
            VWAPShock = vwapShock,

            HighVol = highVol,
            Vol = ms.Vol_Final,
            VolThresholdLow = volThreshold,
            VolThresholdHigh = volThreshold * 1.5m,
            Leverage = leverage,

            Atr = lastATR,
            AtrRegime = atrRegime,
            Pnl = expectedProfitAllTrades,
            WinRate = winRate,
            IsReEntry = isReEntryContinuation,
            PostWinExhaustion = postWinExhaustion
        };

        // =====================================================================
        // STREAK GUARDRAIL + EV / RR GATE + MOMENTUM QUALITY
        //
        //   pBase    = empirical win probability
        //   mqFactor = momentum-quality multiplier (Score-RSI gap)
        //   p        = clamp(pBase * mqFactor, 0.15, 0.85)
        //
        //   For flipped trades the mqFactor deviation from 1 is damped to 40%.
        //
        //   EV = p*|TP1Amount| - (1-p)*|SLAmount|
        //   rr = |TP1Amount| / |SLAmount|
        //
        //   if EV <= 0 OR rr < minRR → NO TRADE
        // =====================================================================
        if (recommendation != "NO TRADE" && btcToTrade > 0 && tp1Amount != 0 && slAmount != 0)
        {
            // The gate runs only for a live trade with non-zero TP1 and stop amounts. NO TRADE
            // results skip straight to the net metrics.
            decimal tp1Abs = Math.Abs(tp1Amount);
            decimal slAbs = Math.Abs(slAmount);

            if (slAbs > 0 && tp1Abs > 0)
            {
                // Min R:R threshold by model type (conservative -> high conviction; risk -> looser)
                decimal minRR = 1.00m;
                // Example: Risk starts at 0.70 and drops to 0.65 in the HIGH ATR band.
                // Conservative at 1.10 rises to 1.15 in a low-ATR stable trend. The result is
                // always clamped to 0.60–1.20.
                switch (modelType)
                {
                    case TAdvisoryModelType.Conservative:
                        minRR = 1.10m;
                        break;
                    case TAdvisoryModelType.Normal:
                        minRR = 1.00m;
                        break;
                    case TAdvisoryModelType.Moderate:
                    case TAdvisoryModelType.Moderate_A:
                    case TAdvisoryModelType.Moderate_B:
                        minRR = 0.80m;
                        break;
                    case TAdvisoryModelType.Risk:
                        minRR = 0.70m;
                        break;
                }
                if (isAtrHigh) minRR -= 0.05m;
                if (isAtrLow && (ms.StableUp || ms.StableDown)) minRR += 0.05m;
                if (minRR < 0.60m) minRR = 0.60m;
                if (minRR > 1.20m) minRR = 1.20m;

                // Example: TP1 amount 30 against a stop amount of 20 gives an R:R of 1.5.
                decimal rr = tp1Abs / slAbs;

                int decisionConfidence = result.Confidence;
                // Win and loss streaks are taken from recentTrades with a window of 20 and feed
                // the guardrail together with confidence and the risk flags.
                int gWinStreak = GetWinStreak(recentTrades, 20);
                int gLossStreak = GetLossStreak(recentTrades, 20);

                TStreakGuardrail guardrail = TStreakGuardrail.mComputeStreakGuardrail(
                    decisionConfidence,
                    gWinStreak,
                    gLossStreak,
                    postWinExhaustion,
                    highVol,
                    vwapShock);
                // A blocked trade is cleared and a cooldown is registered only if none is already
                // running for this symbol and regime timeframe. The return skips the net metrics
                // and every later rationale line.
                if (guardrail.BlockTrade)
                {
                    mClearTrade(result);
                    result.Recommendation = "NO TRADE";
                    result.Rationale.Add("NO TRADE: Streak guardrail triggered. " + guardrail.Reason);
                    result.GateReason = guardrail.Reason;
                    result.CoolDown = guardrail.Cooldown;

                    if (guardrail.Cooldown != null)
                    {
                        TimeSpan remaining;
                        if (TTradeCooldownRegistry.mIsInCooldown(symbol, regimeTimeframe, out remaining))
                            result.Rationale.Add($"Cooldown already active: remaining {remaining.TotalMinutes:F0} minutes.");
                        else
                        {
                            TTradeCooldownRegistry.mSetCooldown(symbol, regimeTimeframe, guardrail.Cooldown.Value);
                            result.Rationale.Add($"Cooldown set: {guardrail.Cooldown.Value.TotalMinutes:F0} minutes.");
                        }
                    }

                    return result;
                }

                result.CoolDown = guardrail.Cooldown;
                result.GateReason = guardrail.Reason;

                // Adjust quantity via the streak guardrail size multiplier.
                decimal adjustedQty = mApplySizeMultiplier(btcToTrade, guardrail.SizeMultiplier);
                if (adjustedQty <= 0)
                {
                    mClearTrade(result);
                    result.Recommendation = "NO TRADE";
                    result.Rationale.Add("NO TRADE: sizeMultiplier reduced qty below minimum.");
                    return result;
                }

                btcToTrade = adjustedQty;

                // The amounts are recomputed for the scaled quantity so that EV and R:R reflect
                // the real position. The TP1, TP2 and stop amounts and the quantity are written
                // back to the result here.
                tp1Amount = isLong ? (tp1 - entry) * btcToTrade : (entry - tp1) * btcToTrade;
                tp2Amount = isLong ? (tp2 - entry) * btcToTrade : (entry - tp2) * btcToTrade;
                slAmount = isLong ? (stopLoss - entry) * btcToTrade : (entry - stopLoss) * btcToTrade;

                tp1Abs = Math.Abs(tp1Amount);
                slAbs = Math.Abs(slAmount);

                result.TakeProfit1Amount = tp1Amount;
                result.TakeProfit2Amount = tp2Amount;
                result.StopLossAmount = slAmount;
                result.BTCToTrade = btcToTrade;

                // The base probability comes from the decision confidence and the risk flags. The
                // last two arguments are passed as zeros.
                decimal pBase = ComputeEmpiricalPNet(
                                    decisionConfidence, highVol, vwapShock,
                                    isReEntryContinuation, postWinExhaustion, 0, 0);

                // MQ-based probability adjustment: large gap → penalty,
                // small gap → boost.
                decimal mqFactor = TMomentumQuality.ComputeMomentumQualityFactor(scorePreMQ, rsi, hist, histPrev, recommendation);

                // For flipped trades damp the factor because RSI/MACD
                // bonuses are already baked into the score.
                if (isFlippedTrade)
                {
                    // Flipped trades keep 40% of the deviation from 1. Example: 0.80 becomes 0.92,
                    // and 1.20 becomes 1.08.
                    mqFactor = 1.00m + ((mqFactor - 1.00m) * 0.40m);
                }

                decimal p = pBase * mqFactor;
                // Example: pBase 0.70 × 1.30 = 0.91, which is clamped to 0.85. The clamp keeps EV
                // from treating any trade as certain or hopeless.
                p = Math.Max(0.15m, Math.Min(0.85m, p));

                // Example: p 0.55, TP1 30 and stop 20 give 16.5 − 9.0 = 7.5, so EV is positive.
                decimal ev = (p * tp1Abs) - ((1m - p) * slAbs);

                bool isModel4Modeling = (
                    modelType == TAdvisoryModelType.Moderate || modelType == TAdvisoryModelType.Moderate_A || modelType == TAdvisoryModelType.Moderate_B || modelType == TAdvisoryModelType.Risk);

                // ── TP1 PUSH (direction-aware, modelType-filtered) ─
                // When R:R < minRR, push TP1 further (capped at TP2)
                // to make minRR achievable.
                int modelCon = 999;
                switch (modelType)
                {
                    case TAdvisoryModelType.Moderate_A:
                    case TAdvisoryModelType.Moderate_B:
                    case TAdvisoryModelType.Moderate: modelCon = 70; break;
                    case TAdvisoryModelType.Risk: modelCon = 65; break;
                }
                bool tp2IsValidHere = (tp2 > 0);
                // The 0.0005 tolerance stops rounding from triggering a push when R:R already
                // equals the minimum.
                if (isModel4Modeling && tp2IsValidHere && decisionConfidence >= modelCon && (rr + 0.0005m) < minRR)
                {
                    decimal slDistPrice = Math.Abs(entry - stopLoss);
                    if (slDistPrice > 0)
                    {
                        // Example: entry 100, stop 98 and minRR 1.0 give a long TP1 of 102,
                        // limited to TP2 and only moved away from the entry. If the cap keeps TP1
                        // short of the target, the gate below can still reject the trade.
                        decimal tp1MinDist = minRR * slDistPrice;

                        if (recommendation == "LONG")
                        {
                            decimal newTp1 = entry + tp1MinDist;
                            if (newTp1 > tp2) newTp1 = tp2;  // cap at TP2
                            if (newTp1 > tp1) tp1 = newTp1;  // push only, never lower
                        }
                        else // SHORT
                        {
                            decimal newTp1 = entry - tp1MinDist;
                            if (newTp1 < tp2) newTp1 = tp2;  // cap at TP2 (shorts, lower is more profit)
                            if (newTp1 < tp1) tp1 = newTp1;  // push only, never raise
                        }

                        tp1Amount = isLong ? (tp1 - entry) * btcToTrade : (entry - tp1) * btcToTrade;
                        tp1Abs = Math.Abs(tp1Amount);

                        // EV and R:R are recomputed with the pushed TP1, and the new TP1 price,
                        // amount and percentage replace those in the result.
                        if (tp1Abs > 0)
                        {
                            rr = tp1Abs / slAbs;
                            ev = (p * tp1Abs) - ((1m - p) * slAbs);
                            result.Rationale.Add(
                                $"TP1 auto-push applied: New R:R={rr:F2} (min {minRR:F2})."
                            );
                            result.TakeProfit1 = tp1;
                            result.TakeProfit1Amount = tp1Amount;
                            result.TP1Pct = ComputeLevelMovePct(tp1) ?? 0m;
                        }
                    }
                }

                // Store ev and rr on the result for observability/logging
                result.ExpectedValue = ev;
                result.RiskRewardRatio = rr;

                // ── GATE: NO TRADE if EV <= 0 OR R:R below configured minimum ──
                bool evBad = ev <= 0;
                bool rrBad = (rr + 0.0005m) < minRR;
                if (evBad || rrBad)
                {
                    result.Rationale.Add(
                        $"NO TRADE: {(evBad ? "EV<=0" : "poor R:R")}. " +
                        $"EV={ev:F2}, pBase={pBase:P0}, mqFactor={mqFactor:F3}, p={p:P0}, " +
                        $"R:R={rr:F2} (min {minRR:F2}), DecisionScore={decisionConfidence}.");
                    result.Recommendation = "NO TRADE";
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
                } else result.Rationale.Add(
                        $"MODEL EV/RR OK: EV={ev:F2}, pBase={pBase:P0}, mqFactor={mqFactor:F3}, p={p:P0}, " +
                        $"R:R={rr:F2} (min {minRR:F2}), DecisionScore={decisionConfidence}.");
            }
        }

        // The net metrics run for every result that gets this far, traded or not, with the
        // quantity after any guardrail scaling.
        mComputeNetMetrics(
            result,
            btcToTrade,
            entry,
            highVol,
            vwapShock,
            isReEntryContinuation,
            postWinExhaustion
        );

        // The mid values stay 0 when the mid block did not run or had too few bars.
        result.ExecLastClose = lastCloseExec;
        result.RegimeLastClose = lastCloseRegime;
        result.MidLastClose = lastClose;
        result.MidLastClose24h = last24HClose;
        result.MidLastLastClose = lastLastClose;
        result.Rationale.Add($"ExecTF={execTimeframe} | RegimeTF={regimeTimeframe} | ModelType={modelType}");
        result.Rationale.Add($"EXEC EMA50 {(ema50 > ema200 ? ">" : "<")} EMA200 ({ema50:N2} vs {ema200:N2})");
        result.Rationale.Add($"EXEC Close {(lastCloseExec > ema50 ? "above" : "below")} EMA50");
        result.Rationale.Add($"EXEC MACD {(macdLine > sigLine ? ">" : "<")} Signal ({macdLine:N3} vs {sigLine:N3}), Hist: {hist:N4}");
        result.Rationale.Add($"EXEC RSI14 = {rsi:F1}");
        result.Rationale.Add($"REGIME ATR14={atrRegime:F2} | ATRmean={avgAtrRegime:F2} | ATRratio={atrRatio:F2} => {(isAtrHigh ? "HIGH" : (isAtrMid ? "MID" : "LOW"))}");
        result.Rationale.Add($"ATR floor applied: execATR={lastATR:F2} (floor={atrFloor:F2}, regimeATR={atrRegime:F2})");
        result.Rationale.Add($"VWAPShock={vwapShock} | UseVWAP={useVWAP} | VWAPDist(exec)={vwapDistPct:F2}%");
        result.Rationale.Add($"VolThreshold ({regimeTimeframe}) = {volThreshold:F2} | VolFinal={ms.Vol_Final:F2}");
        result.Rationale.Add($"Recent PnL = {result.Pnl:F2} | WinRate={result.WinRate:N1}%");
        result.Rationale.Add($"Market Summary → {ms.Summary}");
        result.Rationale.Add($"MomentumQuality → scorePreMQ={scorePreMQ}, RSI={rsi:F1}, likelyDir={likelyDir}, " +
                             $"gap={scoreGap:F1}, gapPenalty={gapPenalty:+0;-0;0}, macdAccel={macdAccel:+0;-0;0}, " +
                             $"scoreAfterMQ={rawScore}");
        // The warning threshold of 30 is lower than the trap threshold of 35, so a gap between 30
        // and 35 is reported without blocking.
        if (scoreGap > 30m)
            result.Rationale.Add($"MQ WARNING: High Score-RSI divergence (gap={scoreGap:F1}). Indicators aligned but RSI not confirming.");
        if (isMomentumTrap)
            result.Rationale.Add($"MQ GATE: Trade blocked by high gap ({scoreGap:F1}) + fading MACD (accel={macdAccel}).");
        if (exhaustionFlip)
            result.Rationale.Add($"FLIP: {exhaustionReason}");
        if (streakFlipApplied)
            result.Rationale.Add($"FLIP: {streakReason}");
        if (directionalPromotionApplied)
            result.Rationale.Add($"PROMOTE: {directionalPromotionReason}");
        if (isFlippedTrade)
            result.Rationale.Add($"Flipped trade confidence capped at {decisionScore} (max 88).");
        if (longExhaustion)
            result.Rationale.Add($"Exhaustion: Long-side detected (RSI={rsi:F1}, pre-penalty score was ≥88).");
        if (shortExhaustion)
            result.Rationale.Add($"Exhaustion: Short-side detected (RSI={rsi:F1}, pre-boost score was ≤12).");
        if (longWinRate.HasValue)
            result.Rationale.Add($"DirectionalWR: LONG={longWinRate.Value:P0}{(longWeak ? " [WEAK→score-8]" : "")}{(longStrong ? " [STRONG→score+4]" : "")}");
        if (shortWinRate.HasValue)
            result.Rationale.Add($"DirectionalWR: SHORT={shortWinRate.Value:P0}{(shortWeak ? " [WEAK→score+8]" : "")}{(shortStrong ? " [STRONG→score-4]" : "")}");
        if (tooFarAboveVWAP)
            result.Rationale.Add("Filter: Long blocked – price too extended above VWAP.");
        if (tooFarBelowVWAP)
            result.Rationale.Add("Filter: Short blocked – price too extended below VWAP.");
        if (midVolSideways)
            result.Rationale.Add("Filter: Sideways regime (profile-driven).");
        if (extremeVolatility)
            result.Rationale.Add("Filter: Extreme volatility – skipping trade.");
        if (longLockdownDump)
            result.Rationale.Add("Filter: Shock dump exhaustion – avoiding fresh shorts.");
        if (!string.IsNullOrEmpty(streakReason) && !streakFlipApplied)
            result.Rationale.Add($"StreakInfo: {streakReason}");
        // The re-entry and stop-loss touch notes are added only when the final result still
        // trades.
        if (result.Recommendation != "NO TRADE")
        {
            result.Rationale.Add($"ReEntryFlags → isReEntry={isReEntryContinuation}, postWinExhaustion={postWinExhaustion}");
            if (referenceSignal != null)
            {
                if (referenceSignal.ClosedAt != null)
                {
                    // The age here is measured from the last execution candle's Time, while the
                    // re-entry check used the current UTC time, so the two can differ.
                    double minsActive = (lastCandleExec.Time.ToUniversalTime() - referenceSignal.ClosedAt.Value).TotalMinutes;
                    result.Rationale.Add($"ReEntryRef → refDir={referenceSignal.Direction ?? ""}, refEntry={referenceSignal.Entry:F2}, refCloseAgeMin={minsActive:F0}");
                }
            }
            if (slTouchAgo != null)
                result.Rationale.Add($"SL zone last touched {slTouchAgo.Value.TotalMinutes:F1} minutes ago.");
            else
                result.Rationale.Add("SL zone not visited in the recent lookback window.");
            if (slTouchedRecently)
                result.Rationale.Add("Risk filter: SL touched very recently – SL widened, score reduced.");
        }

        //---------------------------------------------------------
        // 8) CANDLE LOGGING (FOR TRAINING CSV)
        //---------------------------------------------------------

        if (logTrades)
        {
            // Copies are stored so the training log does not depend on later changes to the
            // caller's lists.
            result.CandlesUsed = regimeCandles.ToList();      // regime used for 'Vol'
            result.ExecCandlesUsed = execCandles.ToList();    // exec used for signals/features
        }

        if (tradesFutures != null && tradesFutures.Count > 0 && lookbackTrades > 0)
        {
            // The newest outcomes up to lookbackTrades are counted. A trade counts as a win only
            // when its PnL is strictly positive.
            var lastNTrades = tradesFutures
                .OrderByDescending(t => t.TimeUtc)
                .Take(lookbackTrades)
                .ToList();

            if (lastNTrades.Count > 0)
            {
                int wins = lastNTrades.Count(t => t.PnL > 0);

                result.Rationale.Add($"Recent FUTURES trades used: {lastNTrades.Count}, Wins: {wins}");
                if (logTrades)
                {
                    // The logged positions are the closed positions for this symbol with a close
                    // time and either non-zero realized PnL or a positive exit price, newest
                    // first. At least one is taken even if lookbackTrades is lower.
                    result.TradesUsed = recentTrades!
                        .Where(p => p != null)
                        .Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                        .Where(p => !p.IsOpen)
                        .Where(p => p.CloseTimeUtc.HasValue)
                        .Where(p =>
                            (p.RealizedPnl ?? 0m) != 0m ||
                            (p.ExitPrice ?? 0m) > 0m)
                        .OrderByDescending(p => p.CloseTimeUtc!.Value)
                        .Take(Math.Max(1, lookbackTrades))
                        .ToList();
                }
            }
        }

        return result;
    }
}
