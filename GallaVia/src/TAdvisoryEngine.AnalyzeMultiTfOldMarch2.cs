/*
 * Turns a regime candle series, an execution candle series and past futures trades into one
 * TAdvisoryResult for a symbol. The regime series gives an ATR volatility class and a market
 * snapshot with VWAP and volatility. The execution series gives EMA, MACD and RSI values that
 * build a 0–100 score, where a high score favours LONG and a low score favours SHORT. A chain of
 * stages then sets, flips, promotes or cancels the shouldLong/shouldShort pair, so the order of
 * those stages decides the outcome. Levels, sizing, an expected-value and R:R gate, net metrics
 * and rationale follow, and the streak gate may record a cooldown and return early.
 */
using BridaVio.Advisory;
using GallaVia;
using System;
using System.Collections.Generic;
using System.Linq;
using static BridaVio.Advisory.TMarketStateEvaluator;
namespace BridaVio.Advisory;

/// <summary>
/// Advisory engine:
///  - Multi-timeframe analysis (regime + execution)
///  - STRICT prescriptive advisory
///  - VWAP-distance logic
///  - NO-TRADE filter when signals are weak
///  - Exhaustion / streak protection / directional evidence logic
/// </summary>
public partial class TAdvisoryEngine
{
    /// <summary>
    /// Robust multi-timeframe analysis (Futures version + Model + TradesUsed for report):
    /// - Execution TF: EMA 50/200, MACD, RSI14 => decides LONG/SHORT/NO TRADE + confidence + levels
    /// - Regime TF: ATR14 => volatility context (LOW/MID/HIGH) and volatility flag
    /// - LONG / SHORT / NO TRADE
    /// - Confidence 0–100
    /// - Volatility threshold is timeframe-aware (via TVolatilityAnalyzer)
    /// - Trades list is matched via Symbol (must be actual trading symbol)
    /// - Low-volatility filter downgrades signals to NO TRADE if ATR regime is too low
    /// - Model parameter adjusts thresholds and strictness (Conservative / Normal / Moderate / Risk)
    /// - Streak guardrail may block the trade or scale its size
    /// - Produces TradesUsed list so Verification Report can use model-consistent trades
    /// </summary>
    public TAdvisoryResult AnalyzeMultiTf_old_March_2(string symbol, string regimeTimeframe, IList<TCandle> regimeCandles, string execTimeframe, IList<TCandle> execCandles, IList<TFuturesPositionRecord> recentTrades, bool includeOpenPositions, int lookbackTrades, decimal btcTradeAmount, decimal btcTradePercent, TAdvisoryModelType modelType, TPriceTracker tracker = null,
        decimal atrSLmult = 1.2m, decimal atrTP1mult = 1.8m, decimal atrTP2mult = 3.0m, int leverage = 30, bool logTrades = true)

    {
        #region Candles
        
        // Input preconditions are checked before any indicator work, so every later index into the
        // candle lists (Count - 1, Count - 5) stays in range.
        if (string.IsNullOrWhiteSpace(symbol)) throw new ArgumentException("symbol is required.", nameof(symbol));
        if (regimeCandles == null || regimeCandles.Count < 30) throw new ArgumentException("Not enough regime candles to analyze.", nameof(regimeCandles));
        // 220 execution candles leave about 20 bars beyond the 200-bar EMA period, so the slow EMA
        // at the last index is expected to have a value rather than fall back to the close.
        if (execCandles == null || execCandles.Count < 220) throw new ArgumentException("Not enough execution candles to analyze (need ~220 for EMA200 stability).", nameof(execCandles));


        #endregion
        
        #region ========= EXECUTION analysis =========

        // All execution indicator series below are indexed with execLast, so they must be as long
        // as execCandles and aligned bar for bar.
        var execCloses = execCandles.Select(c => c.Close).ToList();
        int execLast = execCandles.Count - 1;
        var lastExec = execCandles[execLast];
        decimal lastExecClose = lastExec.Close;

        int regimeLast = regimeCandles.Count - 1;
        var lastRegime = regimeCandles[regimeLast];

        // ATR14 on regime timeframe (volatility sanity + context). Safe null-handling.
        var regimeAtrSeries = ATR(regimeCandles, 14);
        // If the ATR series has no value on the last regime bar, the last bar's High-Low range is
        // used instead, floored at 0.0001 so regimeAtr stays positive; it is later a divisor in
        // the re-entry distance.
        decimal regimeAtr = regimeAtrSeries[regimeLast] ?? Math.Max(lastRegime.High - lastRegime.Low, 0.0001m);

        var regimeAtrVals = regimeAtrSeries.Where(a => a.HasValue).Select(a => a.Value).ToList();
        // The mean covers every non-null ATR value in the regime series; with no values at all the
        // mean equals the current ATR, which makes volRatio exactly 1 and the class MID.
        decimal regimeAtrMean = regimeAtrVals.Count > 0 ? regimeAtrVals.Average() : regimeAtr;

        // Example: current ATR 120 against a mean of 100 gives a ratio of 1.20, which falls in the
        // MID band below; 85 against 100 gives 0.85, which is LOW.
        decimal volRatio = regimeAtrMean > 0 ? (regimeAtr / regimeAtrMean) : 1.0m;

        // Classify volatility regime ONCE
        bool isLowVol = volRatio <= 0.90m;
        // The three bands split at 0.90 and 1.40 and do not overlap, so exactly one of isLowVol,
        // isMidVol and isHighVol is true for any ratio.
        bool isMidVol = volRatio > 0.90m && volRatio <= 1.40m;
        bool isHighVol = volRatio > 1.40m;

        #region MarketState

        // Calculate current regime using your enhanced evaluator
        MarketSnapshot marketState = TMarketStateEvaluator.Evaluate(regimeCandles, tracker, null);

        // === Timeframe-aware volatility threshold ===

        decimal baseVolThresholdLow = TVolatilityAnalyzer.ComputeVolatilityThreshold(regimeCandles, atrPeriod: 14, volLookback: 50, kLow: 0.60m, kHigh: 0.40m, floorLow: 0.5m, floorHigh: 3.0m);
        // The threshold is adjusted for the regime timeframe string and is then compared only
        // against marketState.Vol_Final, not against the ATR ratio.
        decimal volThresholdLow = TVolatilityAnalyzer.ApplyTimeframeMultiplier(baseVolThresholdLow, regimeTimeframe);

        decimal vwap = marketState.VWAP_Final;
        // A VWAP at or near zero counts as missing; the distance is then 0 and all VWAP-based
        // rules (sideways band, VWAP blocks, VWAP alignment) are switched off through
        // useVwapLogic.
        bool hasVwap = vwap > 0.0000001m;
        bool vwapShock = marketState.VWAPShock;
        // Signed percentage distance of the execution close from VWAP, for example close 102 and
        // VWAP 100 give +2.0, and close 97 gives -3.0.
        decimal vwapDistPct = hasVwap ? ((lastExecClose - vwap) / vwap) * 100m : 0m;
        // During a VWAP shock, VWAP is still reported but not used for alignment, the sideways
        // test or the long/short VWAP blocks.
        bool useVwapLogic = hasVwap && !vwapShock;
        bool highVol = marketState.Vol_Final > volThresholdLow || isHighVol;  // True if market vol above threshold OR regime ATR high
        
        // All three conditions must hold together; when the flag is set, the filter stage later
        // cancels both directions no matter how the signal was produced.
        bool volatilityFLag = isHighVol &&
                              marketState.Vol_Final > volThresholdLow * 1.1m      // 110% of threshold
                              && Math.Abs(vwapDistPct) >= 14.0m;                // extremely outside VWAP

        #endregion


        // Execution indicators on EXEC timeframe (fast)
        var emaFast = EMA(execCloses, 50);
        // Periods used on the execution series: EMA 50 and 200, RSI 14, ATR 14, and MACD 12/26/9,
        // whose tuple holds line, signal and histogram in that order.
        var emaSlow = EMA(execCloses, 200);
        var rsi = RSI(execCloses, 14);
        var execAtrSeries = ATR(execCandles, 14);
        var macd = MACD(execCloses, 12, 26, 9);

        // Missing indicator values fall back to neutral inputs: EMAs to the last close, RSI to 50
        // and MACD parts to 0, so the score below still gets a full set of terms.
        decimal ema50 = emaFast[execLast] ?? lastExecClose;
        decimal ema200 = emaSlow[execLast] ?? lastExecClose;
        decimal rsiVal = rsi[execLast] ?? 50m;

        decimal macdLine = macd.Item1[execLast] ?? 0m;
        decimal signalLine = macd.Item2[execLast] ?? 0m;
        decimal histVal = macd.Item3[execLast] ?? 0m;
        // The previous histogram bar is needed for the momentum strength tests and the exhaustion
        // fade/heal checks; on a single bar it would be 0.
        decimal histPrev = execLast > 0 ? (macd.Item3[execLast - 1] ?? 0m) : 0m;

        // trendBias only feeds the result's Trend text; the scoring below compares the EMAs
        // itself.
        string trendBias = ema50 > ema200 ? "Bullish" : ema50 < ema200 ? "Bearish" : "Neutral";

        #endregion
        
        #region ========= STRICT ADVISORY SCORING & NO-TRADE FILTER =========

        // Thresholds by model
        int longThreshold = 65;
        // These defaults equal the Normal profile and stay in force for any model type the switch
        // does not list.
        int shortThreshold = 35;
        decimal vwapEpsilonPct = 3.0m;
        decimal sidewaysVwapPct = 0.8m;
        decimal lowVolVwapPct = 1.2m;
        bool relaxedSideways = false;

        // Higher longThreshold and lower shortThreshold make a signal harder to reach;
        // vwapEpsilonPct is how far from VWAP price may sit before a direction is blocked, and
        // relaxedSideways lets sideways or chop markets keep momentum-confirmed trades.
        switch (modelType)
        {
            case TAdvisoryModelType.Conservative:
                longThreshold = 68;
                shortThreshold = 32;
                vwapEpsilonPct = 2.5m;
                sidewaysVwapPct = 0.9m;
                lowVolVwapPct = 1.3m;
                relaxedSideways = false;
                break;
            case TAdvisoryModelType.Normal:
                longThreshold = 65;
                shortThreshold = 35;
                vwapEpsilonPct = 3.0m;
                sidewaysVwapPct = 0.8m;
                lowVolVwapPct = 1.2m;
                relaxedSideways = false;
                break;
            case TAdvisoryModelType.Moderate:
            case TAdvisoryModelType.Moderate_A:
            case TAdvisoryModelType.Moderate_B:
                longThreshold = 62;
                shortThreshold = 38;
                vwapEpsilonPct = 3.5m;
                sidewaysVwapPct = 0.7m;
                lowVolVwapPct = 1.1m;
                relaxedSideways = true;
                break;
            case TAdvisoryModelType.Risk:
                longThreshold = 60;
                shortThreshold = 40;
                vwapEpsilonPct = 4.0m;
                sidewaysVwapPct = 0.6m;
                lowVolVwapPct = 1.0m;
                relaxedSideways = true;
                break;
        }

        // Baseline score
        int adv = 50;
        // The score starts at 50 and each term moves it up for bullish evidence and down for
        // bearish. Example with everything bullish and RSI 60: 50+10+6+8+4+8 = 86, and a close in
        // the upper half of the last five bars adds 6 for 92.
        adv += ema50 > ema200 ? 10 : -10;
        adv += lastExecClose > ema50 ? 6 : -6;
        adv += macdLine > signalLine ? 8 : -8;
        adv += histVal > 0m ? 4 : -4;
        // RSI 50–65 adds 8, above 70 or below 30 subtracts 8, and every other value (30–50 and
        // above 65 up to 70) subtracts 4, so RSI 68 costs 4 points.
        if (rsiVal >= 50m && rsiVal <= 65m)
            adv += 8;
        else if (rsiVal > 70m || rsiVal < 30m)
            adv -= 8;
        else
            adv -= 4;

        // Subtle structure bonus: is lastExecClose in upper/lower half of last 5 bars?
        if (execCandles.Count >= 6)
        {
            decimal recentHigh = execCandles.Skip(execCandles.Count - 5).Max(c => c.High);     // highest high over last 5 candles
            decimal recentLow = execCandles.Skip(execCandles.Count - 5).Min(c => c.Low);       // lowest low over last 5 candles
            adv += lastExecClose > (recentHigh + recentLow) / 2m ? 6 : -6;                     // small structure boost/penalty
        }

        // WinRate influence from recent FUTURES trades.
        // Matches by PositionRecord.Symbol (trading symbol).
        var recentOutcomes = TFuturesTradeTracker.MapFuturesClosedOutcomes(recentTrades, symbol, lookbackTrades);
        // Recent outcomes only nudge the score by 4 points, and only when the recent win rate and
        // a stable market trend point the same way.
        if (recentOutcomes != null && recentOutcomes.Count > 0 && lookbackTrades > 0)
        {
            decimal winRateRecent = ComputeWinRateFromOutcomes(recentOutcomes, recentOutcomes.Count);
            if (winRateRecent > 0.55m && marketState.StableUp) adv += 4;
            if (winRateRecent < 0.45m && marketState.StableDown) adv -= 4;
        }

        // Exhaustion penalties (over-extended in score space)
        bool longOvertemp = false;
        bool shortOvertemp = false;

       // Long exhaustion: a score of 88 or more with RSI above 64 loses 16 points when RSI is
       // above 70, else 10. Example: 92 with RSI 72 becomes 76. The flag is kept for the flip test
       // later.
       if (adv >= 88 && rsiVal > 64m)
        {
            longOvertemp = true;
            int penalty = rsiVal > 70m ? 16 : 10;
            adv -= penalty;
        }

        // Short exhaustion mirrors the long case: a score of 12 or less with RSI below 36 gains 16
        // points when RSI is below 30, else 10, so 8 with RSI 28 becomes 24.
        if (adv <= 12 && rsiVal < 36m)
        {
            shortOvertemp = true;
            int boost = rsiVal < 30m ? 16 : 10;
            adv += boost;
        }

        // Directional win-rate influence (LONG vs SHORT separately)
        var longWR = TDirectionalLossTracker.GetDirectionalWinRate(symbol, "LONG", start:8, end:4, totalToTakeMin:7);
        var shortWR = TDirectionalLossTracker.GetDirectionalWinRate(symbol, "SHORT", start: 8, end: 4, totalToTakeMin: 7);
        bool longWeak = false, longStrong = false;
        bool shortWeak = false, shortStrong = false;

        // The score is one axis, so evidence for a side moves it in that side's direction: a weak
        // LONG record subtracts 8 and a strong one adds 4, while a weak SHORT record adds 8 and a
        // strong one subtracts 4.
        if (longWR.HasValue)
        {
            if (longWR.Value < 0.40m)
            {
                longWeak = true;
                adv -= 8;
            }
            else if (longWR.Value >= 0.65m)
            {
                longStrong = true;
                adv += 4;
            }
        }

        if (shortWR.HasValue)
        {
            if (shortWR.Value < 0.40m)
            {
                shortWeak = true;
                adv += 8;
            }
            else if (shortWR.Value >= 0.65m)
            {
                shortStrong = true;
                adv -= 4;
            }
        }

        // Market-state score adjustment
        adv += marketState.ScoreAdjustment;

        // FINAL BOUNDS
        if (adv > 100) adv = 100;
        // Together with the line above, this clamps the score into 0..100 after the market-state
        // adjustment, for example 104 becomes 100 and -3 becomes 0.
        if (adv < 0) adv = 0;

        // advisory keeps the clamped score as RawScore; the later SL-touch penalty changes only
        // adv, so RawScore and Confidence can differ by that 5 points.
        int advisory = adv;


        // ========= STRICT SETUP TRIGGERS =========

        bool momentumUp = macdLine > signalLine && histVal > 0m && histVal > Math.Abs(0.5m * histPrev);
        // Momentum needs MACD above its signal, a positive histogram and a histogram larger than
        // half the previous bar's magnitude. Example: previous -0.4 and current 0.3 gives 0.3 >
        // 0.2, so momentumUp is true.
        bool momentumDown = macdLine < signalLine && histVal < 0m && Math.Abs(histVal) > Math.Abs(0.5m * histPrev);

        // RSI of exactly 50 counts as healthy for both buying and selling.
        bool rsiHealthyBuy = rsiVal >= 50m && rsiVal <= 70m;
        bool rsiHealthySell = rsiVal <= 50m && rsiVal >= 30m;

        // Regime alignment
        bool regimeAlignedUp =  marketState.StableUp || ((ema50 >= ema200) && (lastExecClose >= ema50))
            || (useVwapLogic && ema50 >= ema200 && lastExecClose >= vwap);
        // Alignment holds through a stable market trend, through EMA order plus the close on the
        // right side of EMA50, or, when VWAP logic is on, through EMA order plus the close on the
        // right side of VWAP.
        bool regimeAlignedDown =  marketState.StableDown
            || ((ema50 <= ema200) && (lastExecClose <= ema50))
            || (useVwapLogic && ema50 <= ema200 && lastExecClose <= vwap);

        // === Sideways detection
        // Conditions:
        //  - marketState.StableUp and marketState.StableDown must be false (no stable trend)
        //  - volatility must not be high
        //  - price must be within the model's VWAP band
        bool sideways =
            !marketState.StableUp &&
            !marketState.StableDown &&
            !highVol &&
            useVwapLogic &&
            Math.Abs(vwapDistPct) < sidewaysVwapPct;

        // Low-volatility chop: low ATR regime, price near VWAP, no stable trend
        bool lowVolChop =
            isLowVol &&
            Math.Abs(vwapDistPct) < lowVolVwapPct &&
            !marketState.StableUp &&
            !marketState.StableDown;

        // hard VWAP filter booleans
        bool blockLongForVwap = useVwapLogic && vwapDistPct > vwapEpsilonPct;
        // Example for Normal (3%): with VWAP 100, a close of 103.5 is +3.5% and blocks longs,
        // while a close of 96.5 is -3.5% and blocks shorts. The blocks are applied only after all
        // flips and promotions.
        bool blockShortForVwap = useVwapLogic && vwapDistPct < -vwapEpsilonPct;


        // --- Liquid buy / sell triggers ---
        bool liquidBuyTrigger =
            adv >= longThreshold &&
            regimeAlignedUp &&
            (momentumUp || rsiHealthyBuy);

        int shortThresholdAdjusted = regimeAlignedDown ? shortThreshold : shortThreshold - 5;

        bool liquidSellTrigger =
            adv <= shortThresholdAdjusted &&
            regimeAlignedDown &&
            (momentumDown || rsiHealthySell);


        // === Decide base directions from triggers ===
        bool shouldLong = liquidBuyTrigger && !marketState.StableDown;
        // The buy trigger needs a score of at least 60 and the sell trigger at most 40 under every
        // profile, so at this point at most one direction is set; a stable trend the other way
        // vetoes the trigger.
        bool shouldShort = liquidSellTrigger && !marketState.StableUp;

        // Shock dump exhaustion: VWAP shock in a stable downtrend with low RSI → no fresh shorts
        bool shockDumpExhaustion_longblock = vwapShock && marketState.StableDown && rsiVal < 35m;
        // After a VWAP shock inside a stable downtrend with RSI under 35, a triggered short is
        // dropped; the flag also adds a rationale line.
        if (shockDumpExhaustion_longblock)
            shouldShort = false;

        // These flags record why a direction came from something other than the base triggers;
        // they later relax the chop and sideways filters and cap the decision score at 88.
        bool flippedForExhaustion = false;
        string flipRationale = "";

        // Long exhaustion flip:
        // If no setup triggered but the score was overheated on the long side:
        // - RSI already overbought
        // - MACD momentum fading or not confirming upside
        // - opposite-side results are solid or SHORT is strong
        if (longOvertemp && !shouldLong && !shouldShort)
        {


            // The long side counts as fading when the histogram shrank against the previous bar or
            // is negative.
            bool longSideFading = (histVal < histPrev || histVal < 0m);
            var oppWR = TDirectionalLossTracker.GetOppositeDirectionalWinRate(symbol, "LONG", start: 8, end:3, totalToTakeMin: 7);

            bool longHasWRAndBad = oppWR.HasValue 
                && oppWR.Value >= 0.50m;

            // The flip needs RSI above 66, which is stricter than the 64 used for the exhaustion
            // penalty, plus fading or absent upward momentum, plus either an opposite-direction
            // win rate of at least 50% or a strong SHORT record.
            if (rsiVal > 66m &&
                (longSideFading || !momentumUp) && 
                (longHasWRAndBad || shortStrong))
            {
                // Convert LONG setup into SHORT setup
                shouldShort = true;
                flippedForExhaustion = true;
                flipRationale = string.Format("Long exhaustion → SHORT flip (RSI={0:F1}, MACD weakening={1}, oppWR={2})", rsiVal, longSideFading, oppWR.HasValue ? oppWR.Value.ToString("P0") : "N/A");
            }
        }

        // Short exhaustion flip:
        // If no setup triggered but the score was overheated on the short side:
        // - RSI already oversold
        // - MACD momentum "healing" upward or not confirming downside
        // - opposite-side results are solid or LONG is strong
        if (shortOvertemp && !shouldLong && !shouldShort)
        {
            // The short side counts as healing when the histogram grew against the previous bar or
            // is positive; the flip below mirrors the long case with RSI under 34.
            bool shortSideHealing = (histVal > histPrev || histVal > 0m);
            var oppWR = TDirectionalLossTracker.GetOppositeDirectionalWinRate(symbol, "SHORT", start: 8, end: 3, totalToTakeMin: 7);

            bool shortHasWRAndBad = oppWR.HasValue 
                && oppWR.Value >= 0.50m;

            if (rsiVal < 34m &&
                (shortSideHealing || !momentumDown) && 
                (shortHasWRAndBad || longStrong))
            {
                // Convert SHORT setup into LONG setup
                shouldLong = true;
                flippedForExhaustion = true;
                flipRationale = string.Format("Short exhaustion → LONG flip (RSI={0:F1}, MACD strengthening={1}, oppWR={2})", rsiVal, shortSideHealing, oppWR.HasValue ? oppWR.Value.ToString("P0") : "N/A");
            }
        }


        // ===================================================================
        // === DIRECTIONAL LOSING STREAK GUARDRAIL
        // === Detect 3+ consecutive directional losses. Only do something
        // === if the OPPOSITE direction has historically solid performance.
        // === Otherwise, just suppress and wait.
        // ===================================================================
        bool longStreakFlipped = false;
        string streakFlipRationale = "";

        // LONG SIDE: 3+ consecutive losses on LONG
        if (shouldLong || (!shouldLong && !shouldShort))
        {
            // The LONG streak check runs when a long is pending or when no direction is set; a
            // pending short skips it.
            var longConsecutiveLosses = TDirectionalLossTracker.GetConsecutiveDirectionalLosses(symbol, "LONG", confidenceMin:10);
            if (longConsecutiveLosses >= 3)
            {
                var shortWinRateStreak = TDirectionalLossTracker.GetDirectionalWinRate(symbol, "SHORT", start: 8, end: 3, totalToTakeMin: 7);
                bool shortWinRateGood = shortWinRateStreak.HasValue && shortWinRateStreak.Value >= 0.50m;

                // A pending long is always cancelled on a streak of 3 or more. It becomes a short
                // only when SHORT's win rate is at least 50% and RSI is 30–50 or above 60, so RSI
                // 55 leaves no trade.
                if (shouldLong)
                {
                    // Someone set up LONG but we have a losing streak. Don't blindly flip.
                    shouldLong = false; // CANCEL the LONG no matter what
                    if (shortWinRateGood)
                    {
                        // We have SHORT data and it's solid. NOW we can flip.
                        if (rsiHealthySell || rsiVal > 60m) 
                        {
                            shouldShort = true;
                            longStreakFlipped = true;
                            streakFlipRationale = $"LONG losing streak ({longConsecutiveLosses}) → SHORT flip (shortWR={shortWinRateStreak.Value:P0})";
                        } else
                        {
                            streakFlipRationale = $"LONG losing streak ({longConsecutiveLosses}) → blocked, no SHORT flip (shortWR={(shortWinRateStreak.HasValue ? shortWinRateStreak.Value.ToString("P0") : "N/A")})";
                        }
                    }
                    else
                    {
                        // SHORT data is weak/unknown. Just block the LONG. Don't suggest something we don't trust.
                        streakFlipRationale = $"LONG losing streak ({longConsecutiveLosses}) → blocked, no SHORT flip (shortWR={(shortWinRateStreak.HasValue ? shortWinRateStreak.Value.ToString("P0") : "N/A")})";
                    }
                }
                else if (!shouldShort && !shouldLong && shortWinRateGood)
                {
                    // No signal, but LONG streak is bad AND SHORT has solid history.
                    // Promote when sell-side RSI / momentum conditions support it.
                    if (rsiHealthySell || momentumDown || rsiVal > 62m)
                    {
                        // With no signal at all, a LONG streak plus a SHORT win rate of at least
                        // 50% promotes a short when RSI is 30–50 or above 62, or downward momentum
                        // holds.
                        shouldShort = true;
                        longStreakFlipped = true;
                        streakFlipRationale = $"LONG streak ({longConsecutiveLosses}) + idle → SHORT promoted (shortWR={shortWinRateStreak.Value:P0})";
                    }
                }
            }
        }

        // SHORT SIDE: 3+ consecutive losses on SHORT
        if ((shouldShort && !longStreakFlipped) || (!shouldLong && !shouldShort))
        {
            // A short created by the LONG streak flip is not examined again here; any other
            // pending short, or the idle state, goes through the SHORT streak check.
            var shortConsecutiveLosses = TDirectionalLossTracker.GetConsecutiveDirectionalLosses(symbol, "SHORT", confidenceMin: 10);
            if (shortConsecutiveLosses >= 3)
            {
                var longWinRateStreak = TDirectionalLossTracker.GetDirectionalWinRate(symbol, "LONG", start: 8, end: 3, totalToTakeMin: 7);
                bool longWinRateGood = longWinRateStreak.HasValue && longWinRateStreak.Value >= 0.50m;

                if (shouldShort)
                {
                    shouldShort = false; // CANCEL the SHORT no matter what
                    if (longWinRateGood)
                    {
                        // Mirrors the long side: RSI 50–70 or below 40 allows the LONG flip, so
                        // RSI 45 leaves no trade. The same longStreakFlipped flag marks flips from
                        // either side.
                        if (rsiHealthyBuy || rsiVal < 40m) 
                        {
                            shouldLong = true;
                            longStreakFlipped = true;
                            streakFlipRationale = $"SHORT losing streak ({shortConsecutiveLosses}) → LONG flip (longWR={longWinRateStreak.Value:P0})";
                        } else
                        {
                            streakFlipRationale = $"SHORT losing streak ({shortConsecutiveLosses}) → blocked, no LONG flip (longWR={(longWinRateStreak.HasValue ? longWinRateStreak.Value.ToString("P0") : "N/A")})";
                        }
                    }
                    else
                    {
                        streakFlipRationale = $"SHORT losing streak ({shortConsecutiveLosses}) → blocked, no LONG flip (longWR={(longWinRateStreak.HasValue ? longWinRateStreak.Value.ToString("P0") : "N/A")})";
                    }
                }
                else if (!shouldShort && !shouldLong && longWinRateGood)
                {
                    if (rsiHealthyBuy || momentumUp || rsiVal < 38m)
                    {
                        shouldLong = true;
                        longStreakFlipped = true;
                        streakFlipRationale = $"SHORT streak ({shortConsecutiveLosses}) + idle → LONG promoted (longWR={longWinRateStreak.Value:P0})";
                    }
                }
            }
        }
        // ===================================================================
        // === END DIRECTIONAL LOSING STREAK GUARDRAIL
        // ===================================================================

        // ===================================================================
        // === DIRECTIONAL EVIDENCE-BASED PROMOTION
        // === When there is NO signal but the OPPOSITE direction has
        // === strong historical win-rate evidence + favorable conditions,
        // === promote the evidence-backed direction.
        // === 
        // === This does NOT override strict signals, exhaustion flips,
        // === or streak flips — it only fires when there's no native signal.
        // ===================================================================
        bool promotedByEvidence = false;
        string promotionReason = "";
        // Evidence promotion runs only when nothing is set and no exhaustion or streak flip has
        // happened, so it never overrides an earlier decision.
        if (!shouldShort && !shouldLong && !flippedForExhaustion && !longStreakFlipped)
        {
            // Scenario 1: LONG is weak, but SHORT has great evidence → promote SHORT
            if (shortStrong && longWeak)
            {
                // shortStrong and longWeak are set only when both directional win rates have
                // values, so reading their Value in the reason text below is covered by this
                // branch.
                bool shortConditionsFavorable = rsiHealthySell || momentumDown || rsiVal > 58m;
                if (shortConditionsFavorable)
                {
                    shouldShort = true;
                    promotedByEvidence = true;
                    promotionReason = $"Directional evidence promotion → SHORT (shortWR={shortWR.Value:P0}, longWR={longWR.Value:P0})";
                }
            }
            // Scenario 2: SHORT is weak, but LONG has great evidence → promote LONG
            else if (longStrong && shortWeak)
            {
                // Long promotion accepts RSI 50–70, RSI under 42, or upward momentum.
                bool longConditionsFavorable = rsiHealthyBuy || momentumUp || rsiVal < 42m;
                if (longConditionsFavorable)
                {
                    shouldLong = true;
                    promotedByEvidence = true;
                    promotionReason = $"Directional evidence promotion → LONG (longWR={longWR.Value:P0}, shortWR={shortWR.Value:P0})";
                }
            }
        }
        // ===================================================================
        // === END DIRECTIONAL EVIDENCE-BASED PROMOTION
        // ===================================================================

        // Hard VWAP filter
        if (shouldLong && blockLongForVwap)
            shouldLong = false;

        // Together with the check above, the VWAP blocks also apply to flipped and promoted
        // trades, since they run after every flip stage.
        if (shouldShort && blockShortForVwap)
            shouldShort = false;

        // === Extreme volatility / low-vol chop / sideways filters ===
        bool promotedOrFlipped = longStreakFlipped || flippedForExhaustion || promotedByEvidence;

        // Extreme volatility cancels both directions and skips the chop and sideways filters,
        // since nothing remains to filter.
        if (volatilityFLag)
        {
            shouldLong = false;
            shouldShort = false;
        }
        else
        {
            // In low-volatility chop, Conservative and Normal drop native signals and keep flipped
            // or promoted ones only with momentum in their own direction; other profiles drop
            // signals only when there is no momentum either way and nothing was flipped or
            // promoted.
            if (lowVolChop)
            {
                if (modelType == TAdvisoryModelType.Conservative || modelType == TAdvisoryModelType.Normal)
                {
                    if (!promotedOrFlipped)
                    {
                        shouldLong = false;
                        shouldShort = false;
                    }
                    else
                    {
                        if (shouldLong && !momentumUp) shouldLong = false;
                        if (shouldShort && !momentumDown) shouldShort = false;
                    }
                }
                else if (!momentumUp && !momentumDown && !promotedOrFlipped)
                {
                    shouldLong = false;
                    shouldShort = false;
                }
            }

            // Sideways handling: non-relaxed profiles drop native signals, while relaxed profiles
            // and flipped or promoted trades need momentum in the trade's direction. If both
            // directions were set, the recommendation on the next line would choose LONG.
            if (sideways)
            {
                if (!relaxedSideways && !promotedOrFlipped)
                {
                    shouldLong = false;
                    shouldShort = false;
                }
                else
                {
                    if (shouldLong && !momentumUp) shouldLong = false;
                    if (shouldShort && !momentumDown) shouldShort = false;
                }
            }
        }


        // recommendation string
        string rec = shouldLong ? "LONG" : shouldShort ? "SHORT" : "NO TRADE";

        #endregion


        #region ============================ RE-ENTRY CONTEXT (PASS B, Futures) ============================

        // Re-entry context is looked up only for an actionable recommendation when a trade list is
        // given; otherwise both flags stay false and bestRef stays null.
        bool isReEntry = false;
        bool postWinExhaustion = false;
        TAdvisorySignal bestRef = null;

        if (rec != "NO TRADE" && recentTrades != null && recentTrades.Count > 0)
        {
            // The reference signal is looked up by symbol and regime timeframe, not by execution
            // timeframe.
            bestRef = TAdvisorySignalTracker.GetReferenceForReEntry(symbol, regimeTimeframe);

            if (bestRef != null && bestRef.Entry > 0m && regimeAtr > 0m && bestRef.ClosedAt.HasValue)
            {
                bool sameDir = string.Equals(bestRef.Direction, rec, StringComparison.OrdinalIgnoreCase);
                // The distance from the reference entry is measured in regime ATR units. Example:
                // close 100.5, reference entry 100 and ATR 1 give 0.5, which is under the 0.6
                // limit.
                decimal deltaEntryFrac = Math.Abs(lastExecClose - bestRef.Entry) / regimeAtr;
                // The age uses the wall clock, not the candle time, and treats ClosedAt as UTC.
                TimeSpan sinceClose = DateTime.UtcNow - bestRef.ClosedAt.Value;

                // A re-entry means the same direction, within 0.6 ATR of the reference entry and
                // within 90 minutes of its close.
                if (sameDir && deltaEntryFrac < 0.6m && sinceClose < TimeSpan.FromMinutes(90.0))
                {
                    isReEntry = true;
                }

                if (isReEntry && bestRef.Outcome == TAdvisorySignalOutcome.Win && sinceClose < TimeSpan.FromMinutes(120.0))
                {
                    postWinExhaustion = true;
                }
            }
        }

        #endregion


        #region ============================ EXECUTION LEVELS (ENTRY / SL / TP) – ATR-competitive TP selection

        // Levels are computed for whatever rec is, including NO TRADE. The result zeroes them
        // later in that case, and the re-entry and volatility flags are passed on for the level
        // calculation.
        var levels = mComputeExecutionLevels(
            execCandles: execCandles,
            execAtrSeries: execAtrSeries,
            execLast: execLast,
            recommendation: rec,
            lastExecClose: lastExecClose,
            atr: regimeAtr,
            ema50: ema50,
            ema200: ema200,
            macdLine: macdLine,
            signalLine: signalLine,
            histVal: histVal,
            marketState: marketState,
            isHighVol: isHighVol,
            isMidVol: isMidVol,
            isLowVol: isLowVol,
            highVol: highVol,
            vwapShock: vwapShock,
            isReEntry: isReEntry,
            postWinExhaustion: postWinExhaustion,
            modelType: modelType,
            atrSLmult: atrSLmult,
            atrTP1mult: atrTP1mult,
            atrTP2mult: atrTP2mult
        );

        decimal entry = levels.Entry;
        decimal sl = levels.StopLoss;
        decimal tp1 = levels.TakeProfit1;
        decimal tp2 = levels.TakeProfit2;
        decimal lastAtr = levels.LastAtr;
        decimal atrFloor = levels.AtrFloor;

        // === Risk filter: recent TOUCH (not breach) near SL zone → push SL wider + penalize score ===
        TimeSpan? slTouchAge = null;
        // The SL-touch check runs only for a trade with a nonzero stop; the touch age is also
        // reported in the rationale.
        bool recentSlZoneTouch = false;

        if (rec != "NO TRADE" && sl != 0m)
        {
            bool slIsLong = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);

            TimeSpan retestWindow = TimeSpan.FromMinutes(90.0);
            TimeSpan recentWindow = TimeSpan.FromMinutes(10.0);
            decimal touchZonePct = 0.001m;   // 0.1% band around SL
            decimal extraSlAtrMult = 0.5m;        // how much to push SL wider

            // Looks back 90 minutes from the last execution candle's time for a touch within a
            // 0.1% band around the stop, on the side given by slIsLong.
            slTouchAge = TimeSinceLastLevelTouch(
                execCandles,
                lastExec.Time,
                sl,
                slIsLong,
                zonePct: touchZonePct,
                lookback: retestWindow);

            // A touch under 10 minutes old widens the stop by half the execution ATR. Example: a
            // long stop at 9800 with lastAtr 200 moves to 9700. The score then drops 5, floored at
            // 0.
            if (slTouchAge.HasValue && slTouchAge.Value < recentWindow)
            {
                recentSlZoneTouch = true;

                decimal extraSlDist = extraSlAtrMult * lastAtr;
                if (slIsLong)
                    sl = sl - extraSlDist;
                else
                    sl = sl + extraSlDist;


                // Recent SL touch → slightly reduce confidence but don't hammer it too hard.
                adv = Math.Max(adv - 5, 0);
            }
        }

        #endregion

        #region ============================ PNL / WINRATE + POSITION SIZING ============================

        // Notional trade uses the execution-level entry price
        decimal entryPrice = entry;

        // PnL and win rate for the report come from the same symbol-filtered outcomes used for the
        // score nudge.
        var (pnlLookback, winRateLookback) = mComputePnLLookbackFromFutures(recentOutcomes);

        // POSITION SIZING LOGIC (Before materializing the response)
        // 1. Calculate max BTC user could trade at entry price
        // 2. Calculate BTC to actually trade based on percentage input
        // 3. Calculate actual trade amount in USDT
        decimal maxBtcTrade = (entryPrice > 0) ? btcTradeAmount / entryPrice * 1 : 0m;
        decimal btcToTrade = maxBtcTrade * (btcTradePercent / 100m);
        decimal tradeAmount = entryPrice * btcToTrade;
        bool isLong = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);

        decimal tp1DollarVal = 0m;
        decimal tp2DollarVal = 0m;
        decimal slDollarVal = 0m;
        decimal tp1Pct = 0m;
        decimal tp2Pct = 0m;
        decimal slPct = 0m;

        // Dollar values are signed from the trade's point of view, so the stop normally comes out
        // negative. Example long: entry 50000, TP1 51000, SL 49500 and qty 0.01 give +10 and -5,
        // which is +2% and -1% of the 500 notional.
        if (rec != "NO TRADE" && btcToTrade > 0m)
        {
            tp1DollarVal = isLong 
                ? (tp1 - entryPrice) * btcToTrade 
                : (entryPrice - tp1) * btcToTrade;

            tp2DollarVal = isLong 
                ? (tp2 - entryPrice) * btcToTrade 
                : (entryPrice - tp2) * btcToTrade;

            slDollarVal = isLong 
                ? (sl - entryPrice) * btcToTrade 
                : (entryPrice - sl) * btcToTrade;

            tp1Pct = tp1DollarVal / (entryPrice * btcToTrade) * 100m;
            tp2Pct = tp2DollarVal / (entryPrice * btcToTrade) * 100m;
            slPct = slDollarVal / (entryPrice * btcToTrade) * 100m;
        }

        if(rec != "NO TRADE")
        {
            // Quantities of 1e-8 or less, or notionals under 10, turn the recommendation into NO
            // TRADE. Entry and levels stay in the locals but are zeroed in the result through the
            // rec checks.
            if(btcToTrade <= 0.00000001m || tradeAmount < 10m)
            {
                 // No trade if notional is too small or zero
                rec = "NO TRADE";

                // Reset dependent values to prevent misrepresentation
                btcToTrade = 0m;
                tp1DollarVal = tp2DollarVal = slDollarVal = 0m;
                tp1Pct = tp2Pct = slPct = 0m;
            }
        }


        // DecisionScore
        int decisionScore = 0;
        // The decision score is oriented to the chosen side: LONG uses adv directly and SHORT uses
        // 100 - adv, so adv 30 gives a SHORT confidence of 70. NO TRADE keeps 0. adv here already
        // includes the SL-touch reduction.
        if (rec == "LONG")
        {
            decisionScore = adv;
        }
        else if (rec == "SHORT")
        {
            decisionScore = 100 - adv;
        }

        bool flipped = flippedForExhaustion || longStreakFlipped || promotedByEvidence;

        // Cap DecisionScore if the trade is flipped (reversed) to prevent HighConf misclassification:
        if (flipped && decisionScore > 0)
        {
            // Any flipped or promoted trade has its decision score capped at 88.
            int cap = 88;
            if (decisionScore > cap)
                decisionScore = cap;
        }

        #endregion
        
        #region Result
        // The result zeroes every trade-specific field when rec is NO TRADE, but always carries
        // indicator context, BTCMaxTrade, the volatility values and the lookback PnL.
        var result = new TAdvisoryResult
        {
            Symbol = symbol,
            Timeframe = execTimeframe,                 // FINAL trade timeframe
            RegimeTimeframe = regimeTimeframe,
            ExecTimeframe = execTimeframe,
            AsOf = lastExec.Time,
            Trend = trendBias,
            Confidence = rec == "NO TRADE" ? 0 : decisionScore,
            RawScore = advisory,
            Recommendation = rec,

            Entry = rec == "NO TRADE" ? 0 : entry,
            StopLoss = rec == "NO TRADE" ? 0 : sl,
            TakeProfit1 = rec == "NO TRADE" ? 0 : tp1,
            TakeProfit2 = rec == "NO TRADE" ? 0 : tp2,

            TakeProfit1Amount = rec == "NO TRADE" ? 0 : tp1DollarVal,
            TakeProfit2Amount = rec == "NO TRADE" ? 0 : tp2DollarVal,
            StopLossAmount = rec == "NO TRADE" ? 0 : slDollarVal,

            TP1Pct = rec == "NO TRADE" ? 0 : tp1Pct,
            TP2Pct = rec == "NO TRADE" ? 0 : tp2Pct,
            SLPct = rec == "NO TRADE" ? 0 : slPct,

            BTCMaxTrade = maxBtcTrade,
            BTCToTrade = rec == "NO TRADE" ? 0 : btcToTrade,

            Ema200 = ema200,
            Ema50 = ema50,
            Rsi = (decimal)rsiVal,
            VWAP = vwap,
            VWAPDistPct = vwapDistPct,
            VWAPShock = vwapShock,
            HighVol = highVol,
            Vol = marketState.Vol_Final,
            VolThresholdLow = volThresholdLow,
            VolThresholdHigh = volThresholdLow * 1.5m,   // soft cap for logging only
            Leverage = leverage,

            Atr = lastAtr,                    // execution ATR (floored)
            AtrRegime = regimeAtr,            // regime-level ATR (for context)

            Pnl = pnlLookback,
            WinRate = winRateLookback,

            IsReEntry = isReEntry,
            PostWinExhaustion = postWinExhaustion
        };
        #endregion


        #region ========= MODEL (GROSS) EV/RR FILTER using p≈(DecisionScore vs empirical win-rate) =========
        // The "model" decides whether a trade is worth taking or not, based on the combination of
        // - The scorer's decision score (how confident the setup is)
        // - Recent win-rate stats (or a conservative default if unavailable)
        // If the trade doesn't meet EV and R:R thresholds, we downgrade to NO TRADE
        // with a clear rationale, so the model behaves honestly and filters out weak setups.
        
        // Only run if we have an actionable trade direction and a sane stop loss
        if (rec != "NO TRADE" && btcToTrade > 0m && tp1DollarVal != 0m && slDollarVal != 0m)
        {
            // Compute directional risk (always positive for comparison/display)
            decimal tp1Dollars = Math.Abs(tp1DollarVal);
            // The gate needs both magnitudes positive, so a TP1 or stop sitting exactly at entry
            // skips it and the trade passes without EV/RR values.
            decimal slDollars = Math.Abs(slDollarVal);

            // Guard against obviously broken SL
            if (slDollars > 0 && tp1Dollars > 0)
            {
                // === 1) Minimum R:R requirement by model type ===
                decimal minAccRR = 1.00m;
                // Model profiles set the minimum TP1 R:R; unlisted types keep 1.00.
                switch (modelType)
                {
                    case TAdvisoryModelType.Conservative:
                        minAccRR = 1.10m;
                        break;
                    case TAdvisoryModelType.Normal:
                        minAccRR = 1.00m;
                        break;
                    case TAdvisoryModelType.Moderate:
                    case TAdvisoryModelType.Moderate_A:
                    case TAdvisoryModelType.Moderate_B:
                        minAccRR = 0.80m;
                        break;
                    case TAdvisoryModelType.Risk:
                        minAccRR = 0.70m;
                        break;
                }

                // Volatility adjustments
                if (isHighVol)
                    minAccRR -= 0.05m;

                if (isLowVol && (marketState.StableUp || marketState.StableDown))
                    minAccRR += 0.05m;

                // High volatility lowers the minimum by 0.05 and a low-volatility stable trend
                // raises it by 0.05, then it is clamped to 0.60..1.20. Example: Normal in high
                // volatility gives 0.95, and Risk in high volatility is 0.65.
                if (minAccRR < 0.60m) minAccRR = 0.60m;
                if (minAccRR > 1.20m) minAccRR = 1.20m;

                // Directional R:R for TP1
                decimal tp1Rr = tp1Dollars / slDollars;

                // === 2) Streak guardrail: may block the trade or scale its size ===
                int winStreak = GetWinStreak(recentTrades, 20);
                int lossStreak = GetLossStreak(recentTrades, 20);
                TStreakGuardrail guard = TStreakGuardrail.mComputeStreakGuardrail(decisionScore, winStreak, lossStreak, postWinExhaustion, highVol, vwapShock);

                // A block clears the trade, records the reason and returns at once, so net
                // metrics, the context rationale and the candle and trade logging below are
                // skipped for this result.
                if (guard.BlockTrade)
                {
                    mClearTrade(result);
                    result.Recommendation = "NO TRADE";
                    result.Rationale.Add("NO TRADE: Streak guardrail triggered. " + guard.Reason);
                    result.GateReason = guard.Reason;
                    result.CoolDown = guard.Cooldown;

                    if (guard.Cooldown.HasValue)
                    {
                        TimeSpan remaining;
                        // A cooldown is registered only when none is active for this symbol and
                        // regime timeframe, so an active cooldown keeps its remaining time instead
                        // of being extended.
                        if (!TTradeCooldownRegistry.mIsInCooldown(symbol, regimeTimeframe, out remaining))
                        {
                            TTradeCooldownRegistry.mSetCooldown(symbol, regimeTimeframe, guard.Cooldown.Value);
                            result.Rationale.Add($"Cooldown set: {guard.Cooldown.Value.TotalMinutes:F0} minutes.");
                        }
                        else
                        {
                            result.Rationale.Add($"Cooldown already active: remaining {remaining.TotalMinutes:F0} minutes.");
                        }
                    }

                    return result;
                }

                // Cooldown and reason are copied even when the trade is allowed, so callers can
                // see a guardrail note on a live recommendation.
                result.CoolDown = guard.Cooldown;
                result.GateReason = guard.Reason;

                // The guardrail's size multiplier is applied to the quantity; a result of zero or
                // less ends with NO TRADE and returns here.
                decimal sizedBtc = mApplySizeMultiplier(btcToTrade, guard.SizeMultiplier);
                if (sizedBtc <= 0m)
                {
                    mClearTrade(result);
                    result.Recommendation = "NO TRADE";
                    result.Rationale.Add("NO TRADE: sizeMultiplier reduced qty below minimum.");
                    return result;
                }

                // Recompute dollar values with the guarded size
                btcToTrade = sizedBtc;
                // Dollar values are recomputed for the sized quantity; the percentage fields do
                // not depend on quantity, so they keep their earlier values.
                tp1DollarVal = isLong ? (tp1 - entry) * btcToTrade : (entry - tp1) * btcToTrade;
                tp2DollarVal = isLong ? (tp2 - entry) * btcToTrade : (entry - tp2) * btcToTrade;
                slDollarVal = isLong ? (sl - entry) * btcToTrade : (entry - sl) * btcToTrade;
                tp1Dollars = Math.Abs(tp1DollarVal);
                slDollars = Math.Abs(slDollarVal);

                result.TakeProfit1Amount = tp1DollarVal;
                result.TakeProfit2Amount = tp2DollarVal;
                result.StopLossAmount = slDollarVal;
                result.BTCToTrade = btcToTrade;

                // p is the win probability for the chosen direction, based on the decision score,
                // the risk flags and the symbol's history; it feeds the EV below.
                decimal p = ComputeEmpiricalPNet_Directional(
                                        decisionScore,
                                        highVol,
                                        vwapShock,
                                        isReEntry,
                                        postWinExhaustion,
                                        rec,
                                        symbol);           // 0.0..1.0

                
                // Expected value in dollar terms using TP1 and SL
                decimal expectedValue = p * tp1Dollars - (1.0m - p) * slDollars;

                // Model-based score thresholds for the TP1 push
                bool useRFilterDecision = (modelType == TAdvisoryModelType.Moderate || modelType == TAdvisoryModelType.Moderate_A || modelType == TAdvisoryModelType.Moderate_B || modelType == TAdvisoryModelType.Risk);
                // 999 cannot be reached by a 0..100 score, so Conservative, Normal and any other
                // type never get the TP1 push; the push flag above is false for them as well.
                int minDecisionScoreForModerateCheck = 999;
                if (modelType == TAdvisoryModelType.Moderate || modelType == TAdvisoryModelType.Moderate_A || modelType == TAdvisoryModelType.Moderate_B)
                {
                    // Moderate family: more balanced score threshold
                    minDecisionScoreForModerateCheck = 70;
                }
                else if (modelType == TAdvisoryModelType.Risk)
                {
                    // Risk: allow deeper probing
                    minDecisionScoreForModerateCheck = 65;
                }

                // hasTP2 only checks for a positive price, which serves as the cap for the TP1
                // push in either direction.
                bool hasTP2 = tp2 > 0m;

                // TP1 auto-push for Moderate / Risk models
                // Condition 1: Model = Moderate family or Risk AND Score >= Threshold
                // Condition 2: TP2 is set (valid target exists)
                // Condition 3: Actual R:R (tp1Rr) is less than Minimum Accepted R/R
                bool doManualPushTP1 = useRFilterDecision &&
                                       hasTP2 && 
                                       decisionScore >= minDecisionScoreForModerateCheck && 
                                       tp1Rr + 0.0005m < minAccRR;

                // The push moves TP1 to minAccRR times the entry-to-stop distance, capped at TP2
                // and only moving away from entry. Example long: entry 100, SL 98, min 0.8 gives
                // 101.6; with TP2 at 103 and TP1 at 101.2, TP1 becomes 101.6 and R:R becomes 0.80.
                if (doManualPushTP1)
                {
                    decimal riskDist = Math.Abs(entry - sl);
                    if (riskDist > 0m)
                    {
                        // Distance TP1 needs for the minimum R:R
                        decimal targetRiskMoney = minAccRR * riskDist;

                        // Adjust TP1 price – push it further ONLY if it helps
                        decimal candidateTp1;
                        if (rec == "LONG")
                        {
                            candidateTp1 = entry + targetRiskMoney;

                            // Do NOT go beyond TP2
                            if (candidateTp1 > tp2)
                                candidateTp1 = tp2;

                            // Only overwrite if bigger profit, never pull back closer
                            if (candidateTp1 > tp1)
                                tp1 = candidateTp1;
                        }
                        else
                        {
                            candidateTp1 = entry - targetRiskMoney;

                            // Do NOT go beyond TP2
                            if (candidateTp1 < tp2)
                                candidateTp1 = tp2;

                            // Only overwrite if bigger profit, never pull closer
                            if (candidateTp1 < tp1)
                                tp1 = candidateTp1;
                        }


                        // Recompute TP1 dollar amount after price move
                        tp1DollarVal = isLong ? (tp1 - entry) * btcToTrade : (entry - tp1) * btcToTrade;
                        tp1Dollars = Math.Abs(tp1DollarVal);

                        // When the pushed TP1 still yields no profit distance, the earlier R:R and
                        // EV stay in force and the result's TP1 is left unchanged.
                        if (tp1Dollars > 0m)
                        {
                            tp1Rr = tp1Dollars / slDollars;
                            expectedValue = p * tp1Dollars - (1.0m - p) * slDollars;

                            // Keep result.TakeProfit1 in sync
                            result.Rationale.Add($"TP1 auto-push applied: New R:R={tp1Rr:F2} (min {minAccRR:F2}).");

                            result.TakeProfit1 = tp1;
                            result.TakeProfit1Amount = tp1DollarVal;
                            result.TP1Pct = tp1DollarVal / (entryPrice * btcToTrade) * 100m;
                        }
                    }
                }

                // Example EV: p 0.55, TP1 gain 10 and stop loss 5 give 0.55×10 - 0.45×5 = 3.25,
                // which passes the EV test.
                result.ExpectedValue = expectedValue;
                result.RiskRewardRatio = tp1Rr;


                // EV filter: reject bad expectancy.
                bool evTooLow = expectedValue <= 0m;

                // R:R filter: reject poor expected R:R on TP1
                bool rrTooLow = (tp1Rr + 0.0005m) < minAccRR;

                // A trade fails on EV of zero or less, or on R:R under the minimum. The 0.0005
                // tolerance lets an R:R such as 0.7996 against 0.80 pass, which covers a value a
                // push has just set to the minimum.
                if (evTooLow || rrTooLow)
                {
                    // A rejected trade keeps its EV and R:R on the result for the report, but
                    // every level, size and amount is zeroed.
                    result.Recommendation = "NO TRADE";
                    result.Confidence = 0;

                    // Clear trade sizing and TP/SL so UI and reports do not show contradictory values.
                    result.BTCToTrade = decimal.Zero;

                    result.Entry = decimal.Zero;
                    result.StopLoss = decimal.Zero;
                    result.TakeProfit1 = decimal.Zero;
                    result.TakeProfit2 = decimal.Zero;

                    result.TakeProfit1Amount = decimal.Zero;
                    result.TakeProfit2Amount = decimal.Zero;
                    result.StopLossAmount = decimal.Zero;

                    result.TP1Pct = decimal.Zero;
                    result.TP2Pct = decimal.Zero;
                    result.SLPct = decimal.Zero;

                    result.Rationale.Add($"NO TRADE: {(evTooLow ? "EV<=0" : "poor R:R")}. EV={expectedValue:F2}, p≈{p:P0}, R:R={tp1Rr:F2} (min {minAccRR:F2}), DecisionScore={decisionScore}.");
                    result.Rationale.Add("Trade levels cleared due to EV/RR filter.");
                }
                else
                {
                    result.Rationale.Add($"MODEL (Gross) EV/RR OK: EV={expectedValue:F2}, p≈{p:P0}, R:R={tp1Rr:F2} (min {minAccRR:F2}), DecisionScore={decisionScore}.");
                }
            }
        }
        #endregion

        // Net metrics run for every result that reached this point, including NO TRADE ones, using
        // the local quantity and entry price.
        mComputeNetMetrics(result, btcToTrade, entry, highVol, vwapShock, isReEntry, postWinExhaustion);


        #region Rationale
        // Rationale (concise, decision logic)
        result.Rationale.Add($"ExecTF={execTimeframe} | RegimeTF={regimeTimeframe} | ModelType={modelType}");
        result.Rationale.Add($"EXEC EMA50 {(ema50 > ema200 ? ">" : "<")} EMA200 ({ema50:N2} vs {ema200:N2})");
        result.Rationale.Add($"EXEC Close {(lastExecClose > ema50 ? "above" : "below")} EMA50");
        result.Rationale.Add($"EXEC MACD {(macdLine > signalLine ? ">" : "<")} Signal ({macdLine:N3} vs {signalLine:N3}), Hist: {histVal:N4}");
        result.Rationale.Add($"EXEC RSI14 = {rsiVal:F1}");
        // The label follows the same 0.90/1.40 ATR-ratio bands used for the volatility classes.
        result.Rationale.Add($"REGIME ATR14={regimeAtr:F2} | ATRmean={regimeAtrMean:F2} | ATRratio={volRatio:F2} => {(isHighVol ? "HIGH" : isMidVol ? "MID" : "LOW")}");
        result.Rationale.Add($"ATR floor applied: execATR={lastAtr:F2} (floor={atrFloor:F2}, regimeATR={regimeAtr:F2})");
        result.Rationale.Add($"VWAPShock={vwapShock} | UseVWAP={useVwapLogic} | VWAPDist(exec)={vwapDistPct:F2}%");
        result.Rationale.Add($"VolThreshold ({regimeTimeframe}) = {volThresholdLow:F2} | VolFinal={marketState.Vol_Final:F2}");
        result.Rationale.Add($"Recent PnL = {result.Pnl:F2} | WinRate={result.WinRate:N1}%");

        #region MarketState Rationale

        result.Rationale.Add($"Market Summary → {marketState.Summary}");

        #endregion

        // === Exhaustion / Directional WR / DecisionScore rationale ===
        
        if (flippedForExhaustion)
        {
            result.Rationale.Add("FLIP: " + flipRationale);
        }

        if (longStreakFlipped)
        {
            result.Rationale.Add("FLIP: " + streakFlipRationale);
        }

        if (promotedByEvidence)
        {
            result.Rationale.Add("PROMOTE: " + promotionReason);
        }

        // The line reports the final decision score, which is at most 88 and may be lower when no
        // capping was needed.
        if (flipped)
        {
            result.Rationale.Add($"Flipped trade confidence capped at {decisionScore} (max 88).");
        }

        if (longOvertemp)
        {
            result.Rationale.Add($"Exhaustion: Long-side detected (RSI={rsiVal:F1}, pre-penalty score was ≥88).");
        }

        if (shortOvertemp)
        {
            result.Rationale.Add($"Exhaustion: Short-side detected (RSI={rsiVal:F1}, pre-boost score was ≤12).");
        }

        if (longWR.HasValue)
        {
            result.Rationale.Add($"DirectionalWR: LONG={longWR.Value:P0}{(longWeak ? " [WEAK→score-8]" : "")}{(longStrong ? " [STRONG→score+4]" : "")}");
        }
        if (shortWR.HasValue)
        {
            result.Rationale.Add($"DirectionalWR: SHORT={shortWR.Value:P0}{(shortWeak ? " [WEAK→score+8]" : "")}{(shortStrong ? " [STRONG→score-4]" : "")}");
        }

        // === VWAP / Sideways filter rationale ===
        
        if (blockLongForVwap)
        {
            result.Rationale.Add("Filter: Long blocked – price too extended above VWAP.");
        }
        if (blockShortForVwap)
        {
            result.Rationale.Add("Filter: Short blocked – price too extended below VWAP.");
        }

        if (sideways)
        {
            result.Rationale.Add("Filter: Sideways regime (profile-driven).");
        }

        // === Extreme Volatility Skip rationale ===
        
        if (volatilityFLag)
        {
            result.Rationale.Add("Filter: Extreme volatility (ATR high + Vol high) – skipping trade.");
        }

        // === Shock Dump Exhaustion rationale ===
        if (shockDumpExhaustion_longblock)
        {
            result.Rationale.Add("Filter: Shock dump exhaustion – avoiding fresh shorts (RSI low).");
        }

        // Directional Streak Guard
        if (!string.IsNullOrEmpty(streakFlipRationale) && !longStreakFlipped)
        {
            result.Rationale.Add("StreakInfo: " + streakFlipRationale);
        }

        // === Pass B (Futures version) – Re-entry / post-win rationale ===
        if (result.Recommendation != "NO TRADE")
        {
            result.Rationale.Add($"ReEntryFlags → isReEntry={isReEntry}, postWinExhaustion={postWinExhaustion}");

            if (bestRef?.ClosedAt != null)
            {
                // The age here is measured from the last candle's time converted to UTC, not from
                // the wall clock used when the re-entry flags were set.
                double deltaMin = (lastExec.Time.ToUniversalTime() - bestRef.ClosedAt.Value).TotalMinutes;
                result.Rationale.Add($"ReEntryRef → refDir={bestRef.Direction ?? ""}, refEntry={bestRef.Entry:F2}, refCloseAgeMin={deltaMin:F0}");
            }

            // === Risk filter rationale ===
            if (slTouchAge.HasValue)
            {
                result.Rationale.Add($"SL zone last touched {slTouchAge.Value.TotalMinutes:F1} minutes ago.");
            }
            else
            {
                result.Rationale.Add("SL zone not visited in the recent lookback window.");
            }

            if (recentSlZoneTouch)
            {
                result.Rationale.Add("Risk filter: SL touched very recently – SL widened, score reduced.");
            }
        }
        #endregion



        #region Used Candles for Logging

        // Candle lists are copied into the result only when logging is on.
        if (logTrades)
        {
            result.CandlesUsed = regimeCandles.ToList();
            result.ExecCandlesUsed = execCandles.ToList();
        }


        #endregion



        #region Used FutureTrade as Record
        if (recentOutcomes != null && recentOutcomes.Count > 0 && lookbackTrades > 0)
        {
                // Counts at most lookbackTrades outcomes, newest first by TimeUtc, and treats a
                // positive PnL as a win.
                int takeTrades = Math.Min(lookbackTrades, recentOutcomes.Count);
                var recentList = recentOutcomes
                    .OrderByDescending(t => t.TimeUtc)
                    .Take(takeTrades)
                    .ToList();

                if (recentList.Count > 0)
                {
                    int wins = recentList.Count(t => t.PnL > 0m);
                    result.Rationale.Add($"Recent FUTURES trades used: {recentList.Count}, Wins: {wins}");

                    if (logTrades)
                    {
                        // The trades kept for the report are this symbol's closed records with a
                        // close time and either a nonzero realized PnL or a positive exit price,
                        // newest first, capped at lookbackTrades.
                        var tradesForModel = recentTrades
                            .Where(p => p != null)
                            .Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                            .Where(p => !p.IsOpen)
                            .Where(p => p.CloseTimeUtc.HasValue)
                            .Where(p => p.RealizedPnl.GetValueOrDefault() != 0m || p.ExitPrice.GetValueOrDefault() > 0m)
                            .OrderByDescending(p => p.CloseTimeUtc.Value)
                            .Take(Math.Max(1, lookbackTrades));

                        result.TradesUsed = tradesForModel.ToList();
                    }

                }
        }

        #endregion

        // Results that reach this point have passed the SL-touch, EV/RR and net-metric stages;
        // early returns happen only at the streak block and the sizing check.
        return result;
    }
}
