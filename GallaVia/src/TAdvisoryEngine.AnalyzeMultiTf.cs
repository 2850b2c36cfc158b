/*
 * Turns three timeframes of candles plus closed-trade history into one LONG, SHORT or NO TRADE
 * result with levels, size, expected value and a rationale list. Regime candles give the ATR
 * ratio, the volatility threshold and the rolling VWAP. Execution candles give EMA, RSI, MACD and
 * the structure score. Mid candles only gate longs. One integer score and the isLong/isShort flags
 * pass through a fixed order of nudges, vetoes, flips and promotions, so moving a stage changes
 * which later stages see a trade. Per-symbol trackers and the cooldown registry are shared state,
 * read and written here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaVio.Advisory;
namespace BridaVio.Advisory;

public partial class TAdvisoryEngine
{
    /// <summary>
    /// Returns a filled result, or throws ArgumentException on a blank symbol or short candle
    /// lists. The EV stage can throw InvalidOperationException on inconsistent levels. The three
    /// ATR multipliers only reach mComputeExecutionLevels, leverage is only copied into the result,
    /// and logTrades only controls whether candle and trade lists are attached.
    /// </summary>
    public BridaVio.Advisory.TAdvisoryResult AnalyzeMultiTf(
        string symbol,
        string regimeTimeframe,
        IList<BridaVio.Advisory.TCandle> regimeCandles,
        string execTimeframe,
        IList<BridaVio.Advisory.TCandle> execCandles,
        IList<BridaVio.Advisory.TCandle> midCandles,
        IList<GallaVia.TFuturesPositionRecord> recentTrades,
        bool includeOpenPositions,
        int lookbackTrades,
        decimal btcTradeAmount,
        decimal btcTradePercent,
        GallaVia.TAdvisoryModelType modelType,
        bool useTP2,
        GallaVia.TPriceTracker tracker = null,
        decimal atrSLmult = 1.2m,
        decimal atrTP1mult = 1.8m,
        decimal atrTP2mult = 3.0m,
        int leverage = 30,
        bool logTrades = true)
    {
        // Every tracker, registry and filter call below uses this one symbol string, so all
        // per-symbol history is looked up under exactly the caller's spelling.
        string symbol_td = symbol;

        if (string.IsNullOrWhiteSpace(symbol_td))
            throw new ArgumentException("symbol is required.", nameof(symbol));

        // Both the regime ATR and the rolling VWAP use 14-bar windows, and the ATR mean needs more
        // than a handful of values, so 30 is the floor here.
        if (regimeCandles == null || regimeCandles.Count < 30)
            throw new ArgumentException("Not enough regime candles to analyze.", nameof(regimeCandles));

        // If EMA200 had no value at the last index, the fallback below would set it to the last
        // close, and so would EMA50, making the trend read Neutral and both EMA score terms
        // meaningless.
        if (execCandles == null || execCandles.Count < 220)
            throw new ArgumentException("Not enough execution candles to analyze (need ~220 for EMA200 stability).", nameof(execCandles));

        // The closes keep the indices of execCandles, so every indicator list built from them can
        // be read with the same iExec.
        List<decimal> closesExec = execCandles.Select(c => c.Close).ToList();

        // The last element is treated as the current bar, so execCandles must already be in time
        // order; unlike the mid list, it is not sorted here.
        int iExec = execCandles.Count - 1;
        TCandle lastExec = execCandles[iExec];
        decimal execLastClose = lastExec.Close;

        int iReg = regimeCandles.Count - 1;
        TCandle lastRegime = regimeCandles[iReg];
        decimal regimeLastClose = lastRegime.Close;

        // These stay zero unless the mid-timeframe block below gets enough candles, and they are
        // only copied into the result for display.
        decimal midLastClose = 0m;
        decimal midLastClose24h = 0m;
        decimal midLastLastClose = 0m;

        // =====================================================
        // REGIME ATR FOR VOL SPIKE GUARD
        // =====================================================
        var regimeAtrsTmp = ATR(regimeCandles, 14);
        // With no ATR at the last index, the last bar's range stands in, floored at 0.0001 so the
        // re-entry distance, which divides by atrRegime, never divides by zero.
        decimal atrRegime = regimeAtrsTmp[iReg] ?? Math.Max(lastRegime.High - lastRegime.Low, 0.0001m);
        var atrRegimeValues = regimeAtrsTmp.Where(a => a.HasValue).Select(a => a.Value).ToList();
        // The ratio compares current regime ATR with its own average over the list: ATR 150
        // against a mean of 100 gives 1.5, which is atrHigh. A zero mean yields a ratio of 1,
        // which counts as mid range.
        decimal atrRegimeMean = atrRegimeValues.Count > 0 ? atrRegimeValues.Average() : atrRegime;
        decimal atrRatio = atrRegimeMean > 0m ? atrRegime / atrRegimeMean : 1m;
        // The three bands split the ratio with no gaps, so exactly one is true: up to 0.9 is low,
        // above 0.9 up to 1.4 is mid, above 1.4 is high.
        bool atrLow = atrRatio <= 0.9m;
        bool atrMidRange = atrRatio > 0.9m && atrRatio <= 1.4m;
        bool atrHigh = atrRatio > 1.4m;

        #region Determine Market State Evaluator =====================================
        // The evaluator supplies StableUp/StableDown, the exec and regime trend directions,
        // Vol_Final, Summary and a ScoreAdjustment. That adjustment is changed below and only
        // added to the score after the directional win-rate step.
        var marketState = TMarketStateEvaluator.Evaluate(regimeCandles, tracker, execCandles);
        // This threshold is the yardstick for Vol_Final, both in highVol and in the reported
        // low/high volatility thresholds; the second call rescales it for the regime timeframe
        // string.
        decimal volFinalThreshold = TVolatilityAnalyzer.ComputeVolatilityThreshold(
            candles: regimeCandles,
            atrPeriod: 14,
            stdLookback: 50,
            atrWeight: 0.6m,
            stdWeight: 0.4m,
            minPct: 0.5m,
            maxPct: 3.0m);

        volFinalThreshold = TVolatilityAnalyzer.ApplyTimeframeMultiplier(
            volFinalThreshold,
            regimeTimeframe);

        // Rolling 14-bar VWAP on the regime candles drives both the displayed VWAP
        // and the status flags, so they never contradict each other.
        decimal regVWAP = ComputeRollingVWAP(regimeCandles, 14);
        // Checking the VWAP against a tiny positive value keeps the percentage below from dividing
        // by zero when the helper yields no usable VWAP.
        bool hasValidRegVWAP = regVWAP > 0.0000001m;

        // Distance is signed and in percent of VWAP: an exec close of 102,000 against a VWAP of
        // 100,000 gives +2. It compares the exec close with a VWAP built from regime candles.
        decimal regVWAPDistPct = hasValidRegVWAP ? ((execLastClose - regVWAP) / regVWAP) * 100m : 0m;

        decimal vwap = regVWAP;
        decimal vwapDistPct = regVWAPDistPct;

        // A move of 5% or more either side marks a shock, and useVWAP then turns off every
        // VWAP-based confirmation and band filter, so a far-away VWAP cannot vote for either side.
        bool vwapShock = hasValidRegVWAP && Math.Abs(regVWAPDistPct) >= 5.0m;
        bool useVWAP = hasValidRegVWAP && !vwapShock;

        // highVol is true when either volatility measure is high; it feeds the level helper, the
        // streak guardrail and the win probability, not the direction choice.
        bool highVol = marketState.Vol_Final > volFinalThreshold || atrHigh;
        // Needs all three at once: high ATR ratio, Vol_Final more than 10% above the threshold,
        // and a VWAP distance of at least 8%. Its only effect is a rationale line.
        bool shouldSkipHighVol = atrHigh && marketState.Vol_Final > volFinalThreshold * 1.1m && Math.Abs(regVWAPDistPct) >= 8.0m;

        // A stable trend confirmed by price on the same side of VWAP adds or subtracts 2 from the
        // state's ScoreAdjustment, which reaches the score later with the rest of it.
        if (useVWAP)
        {
            if (marketState.StableUp && vwapDistPct > 0m) marketState.ScoreAdjustment += 2;
            if (marketState.StableDown && vwapDistPct < 0m) marketState.ScoreAdjustment -= 2;
        }

        #endregion

        // -------------------------
        // 52) EXEC indicators trend vs macd
        // -------------------------
        var ema50 = EMA(closesExec, 50);
        // EMA200 on the exec closes; with the 220-candle minimum it has a value at the last index,
        // which is the only index the score reads besides the previous MACD histogram.
        var ema200 = EMA(closesExec, 200);
        var rsi = RSI(closesExec, 14);
        var atrs = ATR(execCandles, 14);
        var macd = MACD(closesExec, 12, 26, 9);

        // Missing values fall back to neutral readings: both EMAs to the last close, RSI to 50,
        // MACD parts to zero.
        decimal ema50Last = ema50[iExec] ?? execLastClose;
        decimal ema200Last = ema200[iExec] ?? execLastClose;
        decimal rsiLast = rsi[iExec] ?? 50m;

        decimal macdLine = macd.Item1[iExec] ?? 0m;
        decimal macdSig = macd.Item2[iExec] ?? 0m;
        decimal macdHist = macd.Item3[iExec] ?? 0m;
        // The previous histogram is what MACD acceleration and the isBullish/isBearish tests
        // compare against; at index zero it is taken as zero.
        decimal macdHistPrev = (iExec > 0 ? (macd.Item3[iExec - 1] ?? 0m) : 0m);

        // This string only goes into result.Trend; the score uses the EMA comparison directly.
        string trend = ema50Last > ema200Last ? "Bullish" : ema50Last < ema200Last ? "Bearish" : "Neutral";

        // Defaults to true, so missing or short mid data never blocks a long; only a full
        // evaluation below can set it false.
        bool midTrendAllowsLong = true;
        if (midCandles != null && midCandles.Count >= 60)
        {
            // A sorted copy, so the caller's list is left untouched and the last element is the
            // newest bar.
            var mid = midCandles.OrderBy(c => c.Time).ToList();
            if (mid.Count > 0)
            {
                var last = mid.Last();
                // A newest mid candle stamped less than four hours before the current UTC time is
                // dropped, so the trend test only reads bars at least four hours old; Time must be
                // in UTC for this to hold.
                if (DateTime.UtcNow < last.Time.AddHours(4)) mid.RemoveAt(mid.Count - 1);
            }

            // After trimming, at least 55 bars remain for EMA50 to have a value at the last index.
            if (mid.Count >= 55)
            {
                var midCloses = mid.Select(c => c.Close).ToList();
                int midIndex = midCloses.Count - 1;
                int prevMidIndex = midCloses.Count - 2;
                var midEma20 = EMA(midCloses, 20);
                var midEma50 = EMA(midCloses, 50);

                decimal midClose = midCloses[midIndex];
                decimal midClosePrev = midCloses[prevMidIndex];
                decimal ema20LastMid = midEma20[midIndex] ?? midClose;
                decimal ema50LastMid = midEma50[midIndex] ?? midClose;
                midLastClose = midClose;
                midLastLastClose = midClosePrev;

                bool bullish24HrsAgo = false;

                // Compares the latest close with the close six bars earlier; midLastClose24h
                // records that earlier close for display.
                if (midCloses.Count >= 7)
                {
                    decimal midClose24HrsAgo = midCloses[midIndex - 6];
                    bullish24HrsAgo = midClose > midClose24HrsAgo;
                    midLastClose24h = midClose24HrsAgo;
                }

                // Confirmed uptrend needs EMA20 above EMA50, close above EMA50 and a close higher
                // than six bars back.
                bool bullishConfirmed = ema20LastMid > ema50LastMid && midClose > ema50LastMid && bullish24HrsAgo;
                // Recovery covers EMA20 still at or under EMA50: close above both EMAs, above the
                // previous bar and above six bars back. Example: EMA20 98, EMA50 100, closes 99
                // then 101 with 97 six bars ago gives a recovery.
                bool bullishRecovery = ema20LastMid <= ema50LastMid && midClose > ema20LastMid && midClose > ema50LastMid && midClose > midClosePrev && bullish24HrsAgo;

                midTrendAllowsLong = bullishConfirmed || bullishRecovery;
            }

            // When the block above did not set it, the six-bar-back close falls back to the last
            // mid close, which is itself zero if fewer than 55 bars survived trimming.
            midLastClose24h = midLastClose24h > 0 ? midLastClose24h : midLastClose;
        }

        // maxConfidenceTemp is the minimum score for a LONG, minLongTrend2 the maximum score for a
        // SHORT, bandPct the VWAP band width. Any model type not listed keeps the Normal values
        // set here.
        int maxConfidenceTemp = 65;
        int minLongTrend2 = 35;
        decimal bandPct = 3.0m; // 3%
        switch (modelType)
        {
            case GallaVia.TAdvisoryModelType.Conservative:
                maxConfidenceTemp = 68;
                minLongTrend2 = 32;
                bandPct = 2.5m;
                break;
            case GallaVia.TAdvisoryModelType.Normal:
                maxConfidenceTemp = 65;
                minLongTrend2 = 35;
                bandPct = 3.0m;
                break;
            case GallaVia.TAdvisoryModelType.Moderate:
            case GallaVia.TAdvisoryModelType.Moderate_A:
            case GallaVia.TAdvisoryModelType.Moderate_B:
                maxConfidenceTemp = 62;
                minLongTrend2 = 38;
                bandPct = 3.5m;
                break;
            case GallaVia.TAdvisoryModelType.Risk:
                maxConfidenceTemp = 60;
                minLongTrend2 = 40;
                bandPct = 4.0m;
                break;
        }

        // Overall score (0..100) 
        int scoreBeforeMomentumAdjustment = 50;
        // Each term adds or subtracts a fixed weight from 50. With every term at its extreme,
        // including the win-rate step, the score before momentum runs from 4 to 96; with all EMA,
        // MACD and structure terms bullish and RSI at 55, it reaches 92.
        scoreBeforeMomentumAdjustment += (ema50Last > ema200Last) ? 10 : -10;
        scoreBeforeMomentumAdjustment += execLastClose > ema50Last ? 6 : -6;
        scoreBeforeMomentumAdjustment += (macdLine > macdSig) ? 8 : -8;
        scoreBeforeMomentumAdjustment += macdHist > 0 ? 4 : -4;

        // "Sweet spot" RSI (momentum continuation) vs extreme RSI (reversal risk)
        if (rsiLast >= 50m && rsiLast <= 65m) scoreBeforeMomentumAdjustment += 8;
        else if (rsiLast > 70m || rsiLast < 30m) scoreBeforeMomentumAdjustment -= 8;
        else scoreBeforeMomentumAdjustment -= 4;

        // Recent EXEC structure filter: the close should sit above the midpoint of the latest candles.
        if (execCandles.Count >= 6)
        {
            // The last five candles, the current one included; the close above their high-low
            // midpoint adds 6. Example: high 101,000, low 99,000, close 100,400 is above 100,000.
            decimal recentHigh = execCandles.Skip(execCandles.Count - 5).Max(c => c.High);
            decimal recentLow = execCandles.Skip(execCandles.Count - 5).Min(c => c.Low);
            scoreBeforeMomentumAdjustment += execLastClose > (recentHigh + recentLow) / 2m ? 6 : -6;
        }

        // -------------------------
        // 52b) PnL lookback summary from COINM futures transactions
        // -------------------------
        var allOutcomes = GallaVia.TFuturesTradeTracker.MapFuturesClosedOutcomes(recentTrades, symbol_td, lookbackTrades);
        if (allOutcomes != null && allOutcomes.Count > 0 && lookbackTrades > 0)
        {
            // The win rate only moves the score when it agrees with a stable market state: above
            // 55% in a stable uptrend adds 4, below 45% in a stable downtrend takes 4.
            decimal computedWinRate = ComputeWinRateFromOutcomes(allOutcomes, allOutcomes.Count);

            // Slight confidence adjustment based on win rate (small ±4 max)
            if (computedWinRate > 0.55m && marketState.StableUp) scoreBeforeMomentumAdjustment += 4;
            if (computedWinRate < 0.45m && marketState.StableDown) scoreBeforeMomentumAdjustment -= 4;
        }

        // score is the working value from here on; scoreBeforeMomentumAdjustment stays frozen for
        // the momentum-quality factor and the rationale line.
        int score = scoreBeforeMomentumAdjustment;

        // -------------------------
        // 52c) Momentum Quality Gate — additional context
        // -------------------------
        string likelyDir = score >= 50 ? "LONG" : "SHORT";
        decimal scoreRsiGap = TMomentumQuality.ComputeScoreRsiGap(score, rsiLast, likelyDir);
        int gapPenalty = TMomentumQuality.ComputeGapPenalty(scoreRsiGap);

        int macdAccel = TMomentumQuality.ComputeMacdAcceleration(macdHist, macdHistPrev, likelyDir);

        // The helper values are applied mirrored, so whatever a value does to a long-side score it
        // does in reverse to a short-side score; both move toward or away from 50 by the same
        // amount.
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

        // -------------------------
        // 52d) Trend/RSI exhaustion — penalty (long) or boost (short)
        //      instead of hard override, so the EV/RR filter can still apply.
        // -------------------------
        bool isBullishExhaustion = false;
        bool isBearishExhaustion = false;

        // Runs after momentum quality, so the 88 test sees that adjusted score. Example: score 92
        // with RSI 72 loses 16 and becomes 76, dropping toward the LONG threshold instead of
        // vetoing outright.
        if (score >= 88 && rsiLast > 64)
        {
            isBullishExhaustion = true;
            int penalty = rsiLast > 70 ? 16 : 10;  // stronger penalty at extreme RSI
            score -= penalty;
        }

        // Mirror case: score 10 with RSI 28 gains 16 and becomes 26, still short-leaning but less
        // extreme.
        if (score <= 12 && rsiLast < 36)
        {
            isBearishExhaustion = true;
            int boost = rsiLast < 30 ? 16 : 10;
            score += boost;
        }

        // -------------------------
        // 53) Directional win-rate evidence adjustment
        //      Only nudges score; never flips or hard-blocks.
        // -------------------------
        const int DIR_LOOKBACK = 8;
        const int DIR_COOLDOWN = 7;
        const int DIR_MIN_SAMPLES = 4;

        // A null rate means the tracker gave no figure for that side, and then no nudge and no
        // strong/weak flag is set.
        decimal? longWinRateCfg = GallaVia.TDirectionalLossTracker.GetDirectionalWinRate(
            symbol_td, "LONG", DIR_LOOKBACK, DIR_MIN_SAMPLES, DIR_COOLDOWN);

        decimal? shortWinRateCfg = GallaVia.TDirectionalLossTracker.GetDirectionalWinRate(
            symbol_td, "SHORT", DIR_LOOKBACK, DIR_MIN_SAMPLES, DIR_COOLDOWN);

        bool dirCfgLongWeak = false;
        bool dirCfgLongStrong = false;
        bool dirCfgShortWeak = false;
        bool dirCfgShortStrong = false;

        // Because low scores favour SHORT, a weak LONG record lowers the score and a weak SHORT
        // record raises it; rates from 0.40 up to but not including 0.65 change nothing.
        if (longWinRateCfg.HasValue)
        {
            if (longWinRateCfg.Value < 0.40m)
            {
                dirCfgLongWeak = true;
                score -= 8;
            }
            else if (longWinRateCfg.Value >= 0.65m)
            {
                dirCfgLongStrong = true;
                score += 4;
            }
        }

        if (shortWinRateCfg.HasValue)
        {
            if (shortWinRateCfg.Value < 0.40m)
            {
                dirCfgShortWeak = true;
                score += 8;
            }
            else if (shortWinRateCfg.Value >= 0.65m)
            {
                dirCfgShortStrong = true;
                score -= 4;
            }
        }

        // Apply market state score adjustment
        score += marketState.ScoreAdjustment;

        // Clamp 0..100
        if (score > 100) score = 100;
        if (score < 0) score = 0;

        // The clamped, direction-neutral score is stored as RawScore; the confidence shown later
        // is re-oriented per direction.
        int gapTemp = score;

        // Bullish MACD needs the line above signal, a positive histogram, and a histogram larger
        // than half the previous one's magnitude. Example: previous 10, current 6 passes (6 > 5);
        // current 4 does not.
        bool isBullish = (macdLine > macdSig) && (macdHist > 0) && (macdHist > Math.Abs(0.5m * macdHistPrev));
        bool isBearish = (macdLine < macdSig) && (macdHist < 0) && (Math.Abs(macdHist) > Math.Abs(0.5m * macdHistPrev));
        // The bands share RSI 50, so at exactly 50 both the long and the short RSI conditions
        // pass.
        bool confidenceBandOK = rsiLast >= 50 && rsiLast <= 70;
        bool confidenceBandNO = rsiLast <= 50 && rsiLast >= 30;

        // -------------------------
        // 55) Decision (BTC/USDT)
        // -------------------------
        bool execRegimeAllowsLong =
            marketState.StableUp ||
            (ema50Last >= ema200Last && execLastClose >= ema50Last) ||
            (useVWAP && ema50Last >= ema200Last && execLastClose >= vwap);

        bool execRegimeAllowsShort =
            marketState.StableDown ||
            (ema50Last <= ema200Last && execLastClose <= ema50Last) ||
            (useVWAP && ema50Last <= ema200Last && execLastClose <= vwap);

        // Thresholds are disjoint (LONG needs at least 60, SHORT at most 40 across models), so
        // isLong and isShort cannot both be true here. Example, Normal model: score 66 with RSI 58
        // passes the long test; score 33 with a falling MACD passes the short one.
        bool scoreAndRsiAllowLong = score >= maxConfidenceTemp && execRegimeAllowsLong && (isBullish || confidenceBandOK);
        int shortThreshold = execRegimeAllowsShort ? minLongTrend2 : minLongTrend2 - 5;
        bool scoreAndRsiAllowShort = score <= shortThreshold && execRegimeAllowsShort && (isBearish || confidenceBandNO);

        // A stable trend against the candidate direction vetoes it, whatever the score.
        bool isLong = scoreAndRsiAllowLong && !marketState.StableDown;
        bool isShort = scoreAndRsiAllowShort && !marketState.StableUp;

        // The RSI limits for exhaustion tighten as volatility rises: high ATR uses 30/70, mid
        // 33/67, low 35/65.
        decimal recoveryTrendLimit = atrHigh ? 30m : atrMidRange ? 33m : 35m;
        decimal recoveryShockLimit = atrHigh ? 70m : atrMidRange ? 67m : 65m;

        // Shock exhaustion needs a VWAP shock, a stable trend and an exec trend pointing the same
        // way, with RSI already stretched past the limit; it then stops a fresh trade in that
        // direction.
        bool shockDumpExhaustion = vwapShock && marketState.StableDown && marketState.ExecTrend == TTrendDirection.Down
            && rsiLast < recoveryTrendLimit;
        bool shockRallyExhaustion = vwapShock && marketState.StableUp && marketState.ExecTrend == TTrendDirection.Up
            && rsiLast > recoveryShockLimit;

        // -------------------------
        // 57) Shock exhaustion and RSI extremes
        // -------------------------
        if (shockDumpExhaustion)
        {
            isShort = false;
        }

        if (shockRallyExhaustion)
        {
            isLong = false;
        }

        // Hard RSI extremes veto: no SHORT below 25, no LONG above 75, regardless of what passed
        // before.
        if (isShort && rsiLast < 25)
        {
            isShort = false;
        }

        if (isLong && rsiLast > 75)
        {
            isLong = false;
        }

        // The mid-timeframe gate only applies to longs; shorts never consult it.
        if (isLong && !midTrendAllowsLong)
        {
            isLong = false;
        }

        // Momentum Quality Gate: a high score-RSI gap with fading MACD
        // blocks the trade unless MACD still confirms the direction.
        bool mqKillGate = false;

        // A gap above 35 with negative MACD acceleration blocks the trade unless the MACD test for
        // that direction still passes; mqKillGate only records this for the rationale.
        if (isLong && scoreRsiGap > 35m && macdAccel < 0 && !isBullish)
        {
            isLong = false;
            mqKillGate = true;
        }

        if (isShort && scoreRsiGap > 35m && macdAccel < 0 && !isBearish)
        {
            isShort = false;
            mqKillGate = true;
        }

        // -------------------------
        // 58) Exhaustion flip
        // -------------------------
        bool flipApplied = false;
        string flipReason = "";

        // A flip only runs when the bullish exhaustion penalty fired and no direction survived the
        // vetoes above.
        if (isBullishExhaustion && !isLong && !isShort)
        {
            bool macdWeakening = macdHist < macdHistPrev || macdHist < 0;
            // Queried with "LONG" and a minimum of 3 samples; a missing value does not confirm,
            // but a strong configured SHORT rate can stand in.
            decimal? oppShortWR = GallaVia.TDirectionalLossTracker.GetOppositeDirectionalWinRate(
                symbol_td, "LONG", DIR_LOOKBACK, 3, DIR_COOLDOWN);
            bool shortWinRateConfirms = oppShortWR.HasValue && oppShortWR.Value >= 0.50m;

            // Flip to SHORT needs RSI above 66, a weakening or unconfirmed bullish MACD, and
            // win-rate support. Example: RSI 68, histogram down from 12 to 9, opposite rate 55%
            // flips to SHORT.
            if (rsiLast > 66 && (macdWeakening || !isBullish) && (shortWinRateConfirms || dirCfgShortStrong))
            {
                isShort = true;
                flipApplied = true;
                flipReason = $"Long exhaustion → SHORT flip (RSI={rsiLast:F1}, MACD weakening={macdWeakening}, oppWR={oppShortWR?.ToString("P0") ?? "N/A"})";
            }
        }

        if (isBearishExhaustion && !isLong && !isShort)
        {
            bool macdStrengthening = macdHist > macdHistPrev || macdHist > 0;
            decimal? oppLongWR = GallaVia.TDirectionalLossTracker.GetOppositeDirectionalWinRate(
                symbol_td, "SHORT", DIR_LOOKBACK, 3, DIR_COOLDOWN);
            bool longWinRateConfirms = oppLongWR.HasValue && oppLongWR.Value >= 0.50m;

            // The LONG flip mirrors the short one but also requires the mid-timeframe gate, so it
            // cannot bypass the long-only check at 394.
            if (rsiLast < 34 && (macdStrengthening || !isBearish) && (longWinRateConfirms || dirCfgLongStrong) && midTrendAllowsLong)
            {
                isLong = true;
                flipApplied = true;
                flipReason = $"Short exhaustion → LONG flip (RSI={rsiLast:F1}, MACD strengthening={macdStrengthening}, oppWR={oppLongWR?.ToString("P0") ?? "N/A"})";
            }
        }

        // -------------------------
        // 55b-bis) Streak-driven alternation
        // Granularity: per direction (LONG/SHORT) only.
        // - LONG streak >= 3 -> current LONG losing → try SHORT
        // - SHORT streak >= 3 -> current SHORT losing → try LONG
        // -------------------------
        bool streakDrivenAlternation = false;
        string streakAlternationReason = "";

        // Runs for an active LONG or when idle; a SHORT from the steps above skips it.
        if (isLong || (!isLong && !isShort))
        {
            int longLossStreak = GallaVia.TDirectionalLossTracker.GetConsecutiveDirectionalLosses(symbol_td, "LONG", 10);
            if (longLossStreak >= 3)
            {
                decimal? shortWR = GallaVia.TDirectionalLossTracker.GetDirectionalWinRate(symbol_td, "SHORT", DIR_LOOKBACK, 3, DIR_COOLDOWN);
                bool shortIsViable = shortWR.HasValue && shortWR.Value >= 0.50m;

                // An active LONG on a streak of three or more losses is always dropped; it becomes
                // a SHORT only if the SHORT win rate is at least 50% and RSI is in the short band
                // or above 60.
                if (isLong)
                {
                    // Active LONG with streak>=3: try SHORT, otherwise block the LONG
                    isLong = false;
                    if (shortIsViable && (confidenceBandNO || rsiLast > 60))
                    {
                        isShort = true;
                        streakDrivenAlternation = true;
                        streakAlternationReason = $"LONG losing streak ({longLossStreak}) → SHORT flip (shortWR={shortWR.Value:P0})";
                    }
                    else
                    {
                        streakAlternationReason = $"LONG losing streak ({longLossStreak}) → blocked, no SHORT flip (shortWR={shortWR?.ToString("P0") ?? "N/A"})";
                    }
                }
                else if (!isLong && !isShort && shortIsViable)
                {
                    // Idle with streak>=3 on LONG: promote SHORT
                    if (confidenceBandNO || isBearish || rsiLast > 62)
                    {
                        isShort = true;
                        streakDrivenAlternation = true;
                        streakAlternationReason = $"LONG streak ({longLossStreak}) + idle → SHORT promoted (shortWR={shortWR.Value:P0})";
                    }
                }
            }
        }

        // A SHORT created by the LONG-streak block is excluded, so one call never flips back and
        // forth; a SHORT from earlier stages or an idle state is checked for a SHORT losing
        // streak.
        if ((isShort && !streakDrivenAlternation) || (!isLong && !isShort))
        {
            int shortLossStreak = GallaVia.TDirectionalLossTracker.GetConsecutiveDirectionalLosses(symbol_td, "SHORT", 10);
            if (shortLossStreak >= 3)
            {
                decimal? longWR = GallaVia.TDirectionalLossTracker.GetDirectionalWinRate(symbol_td, "LONG", DIR_LOOKBACK, 3, DIR_COOLDOWN);
                bool longIsViable = longWR.HasValue && longWR.Value >= 0.50m;

                if (isShort)
                {
                    // Active SHORT with streak>=3: try LONG, otherwise block the SHORT
                    isShort = false;
                    // A LONG from this alternation also needs the mid-timeframe gate, like every
                    // other path that creates a LONG.
                    if (longIsViable && (confidenceBandOK || rsiLast < 40) && midTrendAllowsLong)
                    {
                        isLong = true;
                        streakDrivenAlternation = true;
                        streakAlternationReason = $"SHORT losing streak ({shortLossStreak}) → LONG flip (longWR={longWR.Value:P0})";
                    }
                    else
                    {
                        streakAlternationReason = $"SHORT losing streak ({shortLossStreak}) → blocked, no LONG flip (longWR={longWR?.ToString("P0") ?? "N/A"})";
                    }
                }
                else if (!isLong && !isShort && longIsViable)
                {
                    if (confidenceBandOK || isBullish || rsiLast < 38)
                    {
                        isLong = true;
                        streakDrivenAlternation = true;
                        streakAlternationReason = $"SHORT streak ({shortLossStreak}) + idle → LONG promoted (longWR={longWR.Value:P0})";
                    }
                }
            }
        }

        // -------------------------
        // 55c) Directional evidence promotion (idle-only)
        //      Only promotes when the directional win-rate evidence
        //      and current momentum agree.
        // -------------------------
        bool evidencePromoted = false;
        string evidencePromoteReason = "";
        // Only runs while idle and when neither flip mechanism fired, and needs one side strong
        // and the other weak at the same time, plus momentum agreeing with the promoted side.
        if (!isLong && !isShort && !streakDrivenAlternation && !flipApplied)
        {
            if (dirCfgShortStrong && dirCfgLongWeak)
            {
                if (confidenceBandNO || isBearish || rsiLast > 58)
                {
                    isShort = true;
                    evidencePromoted = true;
                    evidencePromoteReason = $"Directional evidence promotion → SHORT (shortWR={shortWinRateCfg.Value:P0}, longWR={longWinRateCfg.Value:P0})";
                }
            }
            else if (dirCfgLongStrong && dirCfgShortWeak)
            {
                if ((confidenceBandOK || isBullish || rsiLast < 42) && midTrendAllowsLong)
                {
                    isLong = true;
                    evidencePromoted = true;
                    evidencePromoteReason = $"Directional evidence promotion → LONG (longWR={longWinRateCfg.Value:P0}, shortWR={shortWinRateCfg.Value:P0})";
                }
            }
        }

        // -------------------------
        // 56) VWAP band filters
        // -------------------------
        bool priceAboveBand = useVWAP && vwapDistPct > bandPct;
        bool priceBelowBand = useVWAP && vwapDistPct < -bandPct;

        bool execTrendDown = marketState.ExecTrend == TTrendDirection.Down;
        bool execTrendUp = marketState.ExecTrend == TTrendDirection.Up;
        bool execTrendSideways = marketState.ExecTrend == TTrendDirection.Sideways;
        bool regimeSideways = marketState.RegimeTrend == TTrendDirection.Sideways;

        // A SHORT is blocked when price is below the band in a falling exec trend with RSI under
        // the recovery limit, unless the close is at or above EMA50, RSI sits in 40–60 or the exec
        // trend is sideways.
        bool dumpBelowBand = priceBelowBand && execTrendDown && rsiLast < recoveryTrendLimit;
        bool shortExceptionOk = execLastClose >= ema50Last || (rsiLast >= 40 && rsiLast <= 60) || execTrendSideways;
        bool badShortVWAP = priceBelowBand && dumpBelowBand && !shortExceptionOk;

        // Mirror rule for LONG: above the band, rising exec trend, RSI past the shock limit, and
        // none of the exceptions.
        bool rallyAboveBand = priceAboveBand && execTrendUp && rsiLast > recoveryShockLimit;
        bool longExceptionOk = execLastClose <= ema50Last || (rsiLast >= 40 && rsiLast <= 60) || execTrendSideways;
        bool badLongVWAP = priceAboveBand && rallyAboveBand && !longExceptionOk;

        if (isLong && badLongVWAP)
        {
            isLong = false;
        }

        if (isShort && badShortVWAP)
        {
            isShort = false;
        }

        // From here the direction can only fall back to NO TRADE; no later step sets LONG or SHORT
        // again.
        string finalRecommendation = isLong ? "LONG" : isShort ? "SHORT" : "NO TRADE";

        // -------------------------
        // 63a) Re-entry detection
        // -------------------------
        bool isReEntry = false;
        bool postWinExhaustion = false;
        TAdvisorySignal lastRef = null;
        // Re-entry looks at the last reference signal for this symbol and regime timeframe, and
        // only once it is closed.
        if (finalRecommendation != "NO TRADE" && recentTrades != null && recentTrades.Count > 0)
        {
            lastRef = TAdvisorySignalTracker.GetReferenceForReEntry(symbol_td, regimeTimeframe);
            if (lastRef != null && lastRef.Entry > 0m && atrRegime > 0m)
            {
                if (lastRef.ClosedAt.HasValue)
                {
                    bool sameDir = string.Equals(lastRef.Direction, finalRecommendation, StringComparison.OrdinalIgnoreCase);
                    // The distance is in regime-ATR units, not percent: last entry 100,000, close
                    // 100,200 and ATR 500 give 0.4, below 0.6; same direction and a close under 90
                    // minutes ago make it a re-entry.
                    decimal entryDistPct = Math.Abs(execLastClose - lastRef.Entry) / atrRegime;
                    TimeSpan closeAge = DateTime.UtcNow - lastRef.ClosedAt.Value;
                    if (sameDir && entryDistPct < 0.6m && closeAge < TimeSpan.FromMinutes(90))
                        isReEntry = true;
                    // Post-win exhaustion is only possible on a re-entry whose reference trade
                    // ended as a win.
                    if (isReEntry && lastRef.Outcome == TAdvisorySignalOutcome.Win && closeAge < TimeSpan.FromMinutes(120))
                        postWinExhaustion = true;
                }
            }
        }

        // -------------------------
        // 59) SL / TP / sizing — delegated to consolidated helper
        // -------------------------
        TExecutionLevels execLevels = mComputeExecutionLevels(
            execCandles, atrs, iExec, finalRecommendation, execLastClose, atrRegime,
            ema50Last, ema200Last, macdLine, macdSig, macdHist, marketState,
            atrHigh, atrMidRange, atrLow, highVol, vwapShock, isReEntry, postWinExhaustion,
            modelType, atrSLmult, atrTP1mult, atrTP2mult);
        decimal entry = execLevels.Entry;
        decimal stopLoss = execLevels.StopLoss;
        decimal takeProfit1 = execLevels.TakeProfit1;
        decimal takeProfit2 = execLevels.TakeProfit2;
        decimal lastAtr = execLevels.LastAtr;
        decimal atrFloor = execLevels.AtrFloor;

        bool shouldClearTradeAfterCooldown = false;
        TimeSpan? proximity = null;
        // A zero stop loss skips this check. Any non-null span from the touch helper, searched
        // with the 0.001 tolerance and 90-minute window, cancels the trade.
        if (finalRecommendation != "NO TRADE" && stopLoss != 0m)
        {
            bool isLongTrade = finalRecommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase);
            TimeSpan minHour = TimeSpan.FromMinutes(90);

            decimal slZoneTol = 0.001m;

            proximity = TimeSinceLastLevelTouch(
                execCandles,
                lastExec.Time,
                stopLoss,
                isLongTrade,
                slZoneTol,
                minHour);

            if (proximity.HasValue)
            {
                shouldClearTradeAfterCooldown = true;
                finalRecommendation = "NO TRADE";
            }
        }

        // -------------------------
        // 61) PnL estimate per 1 BTC Trade + btc to trade is in use
        // -------------------------
        (decimal pnl, decimal winRate) = mComputePnLLookbackFromFutures(allOutcomes);

        // btcTradeAmount is divided by entry, so it is treated as a quote-currency amount; the
        // percentage then scales it. Example: 5,000 at 100,000 gives 0.05, and 40% of that is
        // 0.02. Leverage is not applied.
        decimal btcTradedEntry = (entry > 0m) ? btcTradeAmount / entry : 0m;
        decimal btcMaxTrade = btcTradedEntry;
        decimal btcToTrade = btcMaxTrade * (btcTradePercent / 100m);

        decimal qty = btcToTrade;

        decimal notional = entry * qty;

        bool longTrade = finalRecommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase);

        // Signed move toward profit in percent of entry: for a LONG at 100,000, TP 101,500 gives
        // +1.5 and SL 99,000 gives −1; a SHORT reverses the sign. Null when entry is not positive.
        Func<decimal, decimal?> levelPct = price =>
            entry > 0m ? (longTrade ? price - entry : entry - price) / entry * 100m : (decimal?)null;

        // Same signed logic in quote units: the long example with qty 0.02 gives +30 at TP and −20
        // at SL.
        decimal LevelAmount(decimal price) => longTrade ? (price - entry) * qty : (entry - price) * qty;

        // Stored signed, so a correctly placed stop gives a negative SL amount; the EV stage takes
        // absolute values.
        decimal tp1AmountFuturesForSiblingField =
            finalRecommendation != "NO TRADE" && qty > 0m
                ? (longTrade ? (takeProfit1 - entry) * qty : (entry - takeProfit1) * qty)
                : 0m;

        decimal tp2AmountFuturesForSiblingField =
            finalRecommendation != "NO TRADE" && qty > 0m
                ? (longTrade ? (takeProfit2 - entry) * qty : (entry - takeProfit2) * qty)
                : 0m;

        decimal slAmountFuturesForSiblingField =
            finalRecommendation != "NO TRADE" && qty > 0m
                ? (longTrade ? (stopLoss - entry) * qty : (entry - stopLoss) * qty)
                : 0m;

        decimal? tp1PctForDisplayAndSibling = finalRecommendation != "NO TRADE" && qty > 0m ? levelPct(takeProfit1) : 0m;
        decimal? tp2PctForDisplayAndSibling = finalRecommendation != "NO TRADE" && qty > 0m ? levelPct(takeProfit2) : 0m;
        decimal? slPctForDisplayAndSibling = finalRecommendation != "NO TRADE" && qty > 0m ? levelPct(stopLoss) : 0m;

        if (finalRecommendation != "NO TRADE")
        {
            // A trade under 10 in notional, or with a near-zero quantity, is dropped. Example:
            // 0.00005 at 100,000 is 5 and fails.
            if (qty <= 0.00000001m || notional < 10m)
            {
                finalRecommendation = "NO TRADE";
                qty = 0m;
                slAmountFuturesForSiblingField = tp1AmountFuturesForSiblingField = tp2AmountFuturesForSiblingField = 0m;
            }
        }

        // Confidence is oriented to the chosen side: a score of 30 gives a SHORT confidence of 70;
        // NO TRADE leaves it at zero.
        int decisionScore = 0;
        if (finalRecommendation == "LONG")
        {
            decisionScore = score;
        }
        else if (finalRecommendation == "SHORT")
        {
            decisionScore = 100 - score;
        }

        // Any flip, streak alternation or evidence promotion caps confidence at 88.
        bool anyFlip = flipApplied || streakDrivenAlternation || evidencePromoted;
        if (anyFlip && decisionScore > 0)
        {
            int maxFlipConfidence = 88;
            if (decisionScore > maxFlipConfidence) decisionScore = maxFlipConfidence;
        }

        // Levels, amounts and percentages are zeroed for NO TRADE, but BaseQty keeps the computed
        // quantity and BTCMaxTrade the size before the percentage.
        BridaVio.Advisory.TAdvisoryResult result = new BridaVio.Advisory.TAdvisoryResult
        {
            Symbol = symbol_td,
            Timeframe = execTimeframe,

            RegimeTimeframe = regimeTimeframe,
            ExecTimeframe = execTimeframe,

            AsOf = lastExec.Time,
            Trend = trend,
            Confidence = finalRecommendation == "NO TRADE" ? 0 : decisionScore,
            RawScore = gapTemp,
            Recommendation = finalRecommendation,

            Entry = finalRecommendation == "NO TRADE" ? 0m : entry,
            StopLoss = finalRecommendation == "NO TRADE" ? 0m : stopLoss,
            TakeProfit1 = finalRecommendation == "NO TRADE" ? 0m : takeProfit1,
            TakeProfit2 = finalRecommendation == "NO TRADE" ? 0m : takeProfit2,

            TakeProfit1Amount = finalRecommendation == "NO TRADE" ? 0m : tp1AmountFuturesForSiblingField,
            TakeProfit2Amount = finalRecommendation == "NO TRADE" ? 0m : tp2AmountFuturesForSiblingField,
            StopLossAmount = finalRecommendation == "NO TRADE" ? 0m : slAmountFuturesForSiblingField,
            TP1Pct = finalRecommendation == "NO TRADE" ? 0m : tp1PctForDisplayAndSibling.GetValueOrDefault(),
            TP2Pct = finalRecommendation == "NO TRADE" ? 0m : tp2PctForDisplayAndSibling.GetValueOrDefault(),
            SLPct = finalRecommendation == "NO TRADE" ? 0m : slPctForDisplayAndSibling.GetValueOrDefault(),

            BTCMaxTrade = btcMaxTrade,
            BTCToTrade = finalRecommendation == "NO TRADE" ? 0m : qty,
            BaseQty = qty,

            Ema200 = ema200Last,
            Ema50 = ema50Last,
            Rsi = rsiLast,
            VWAP = vwap,
            VWAPDistPct = vwapDistPct,
            VWAPShock = vwapShock,
            HighVol = highVol,
            Vol = marketState.Vol_Final,
            VolThresholdLow = volFinalThreshold,
            VolThresholdHigh = volFinalThreshold * 1.5m,

            Leverage = leverage,
            Atr = lastAtr,
            AtrRegime = atrRegime,
            Pnl = pnl,
            WinRate = winRate,
            IsReEntry = isReEntry,
            PostWinExhaustion = postWinExhaustion,

            ExecTrend = marketState.ExecTrend,
            RegimeTrend = marketState.RegimeTrend
        };

        // -------------------------
        // 63) Streak guardrail, sizing and EV / R:R filter
        // -------------------------
        if (finalRecommendation != "NO TRADE" && qty > 0m && tp1AmountFuturesForSiblingField != 0m && slAmountFuturesForSiblingField != 0m)
        {
            // The EV block only runs with both a non-zero TP1 and SL amount; otherwise the result
            // keeps its values and goes straight to net metrics.
            decimal rewardAmount1 = Math.Abs(tp1AmountFuturesForSiblingField);
            decimal rewardAmount2 = Math.Abs(tp2AmountFuturesForSiblingField);
            decimal riskAmount = Math.Abs(slAmountFuturesForSiblingField);

            if (riskAmount > 0m && rewardAmount1 > 0m)
            {
                // Minimum R:R per model, widened by 0.05 under high ATR and tightened by 0.05 in a
                // calm, stable trend, then clamped to 0.60–1.20. Example: Risk with high ATR gives
                // 0.65; Conservative calm and stable gives 1.15.
                decimal minRR = 1.00m;
                switch (modelType)
                {
                    case GallaVia.TAdvisoryModelType.Conservative:
                        minRR = 1.10m;
                        break;
                    case GallaVia.TAdvisoryModelType.Normal:
                        minRR = 1.00m;
                        break;
                    case GallaVia.TAdvisoryModelType.Moderate:
                    case GallaVia.TAdvisoryModelType.Moderate_A:
                    case GallaVia.TAdvisoryModelType.Moderate_B:
                        minRR = 0.80m;
                        break;
                    case GallaVia.TAdvisoryModelType.Risk:
                        minRR = 0.70m;
                        break;
                }

                if (atrHigh)
                {
                    minRR -= 0.05m;
                }
                if (atrLow && (marketState.StableUp || marketState.StableDown))
                {
                    minRR += 0.05m;
                }
                if (minRR < 0.60m) minRR = 0.60m;
                if (minRR > 1.20m) minRR = 1.20m;

                decimal rr1 = rewardAmount1 / riskAmount;
                decimal rr2 = rewardAmount2 / riskAmount;

                // Streaks count over at most 20 recent trades; the guardrail also sees confidence,
                // post-win exhaustion and the volatility flags.
                int winStreak = GetWinStreak(recentTrades, 20);
                int lossStreak = GetLossStreak(recentTrades, 20);
                GallaVia.TStreakGuardrail guardrail = GallaVia.TStreakGuardrail.mComputeStreakGuardrail(
                    decisionScore, winStreak, lossStreak, postWinExhaustion, highVol, vwapShock);

                // A blocked trade returns here, before net metrics and the indicator rationale
                // lines are added.
                if (guardrail.BlockTrade)
                {
                    mClearTrade(result);
                    result.Recommendation = "NO TRADE";
                    result.Rationale.Add("NO TRADE: Streak guardrail triggered. " + guardrail.Reason);
                    result.GateReason = guardrail.Reason;
                    result.CoolDown = guardrail.Cooldown;

                    // An existing cooldown is left as it is, so repeated blocks do not restart it;
                    // only a fresh one is registered.
                    if (guardrail.Cooldown.HasValue)
                    {
                        if (!GallaVia.TTradeCooldownRegistry.mIsInCooldown(symbol_td, regimeTimeframe, out TimeSpan remaining))
                        {
                            GallaVia.TTradeCooldownRegistry.mSetCooldown(symbol_td, regimeTimeframe, guardrail.Cooldown.Value);
                            result.Rationale.Add($"Cooldown set: {guardrail.Cooldown.Value.TotalMinutes:F0} minutes.");
                        }
                        else
                        {
                            result.Rationale.Add($"Cooldown already active: remaining {remaining.TotalMinutes:F0} minutes.");
                        }
                    }

                    return result;
                }

                result.CoolDown = guardrail.Cooldown;
                result.GateReason = guardrail.Reason;

                // A multiplier that takes the size to zero returns early with NO TRADE, again
                // skipping net metrics and the later rationale.
                decimal sizedQty = mApplySizeMultiplier(qty, guardrail.SizeMultiplier);
                if (sizedQty <= 0m)
                {
                    mClearTrade(result);
                    result.Recommendation = "NO TRADE";
                    result.Rationale.Add("NO TRADE: sizeMultiplier reduced qty below minimum.");
                    return result;
                }

                // Amounts scale with qty and are recomputed; the percentages do not depend on
                // quantity, so they are not touched.
                qty = sizedQty;
                tp1AmountFuturesForSiblingField = longTrade ? (takeProfit1 - entry) * qty : (entry - takeProfit1) * qty;
                tp2AmountFuturesForSiblingField = longTrade ? (takeProfit2 - entry) * qty : (entry - takeProfit2) * qty;
                slAmountFuturesForSiblingField = longTrade ? (stopLoss - entry) * qty : (entry - stopLoss) * qty;
                rewardAmount1 = Math.Abs(tp1AmountFuturesForSiblingField);
                rewardAmount2 = Math.Abs(tp2AmountFuturesForSiblingField);
                riskAmount = Math.Abs(slAmountFuturesForSiblingField);

                result.TakeProfit1Amount = tp1AmountFuturesForSiblingField;
                result.StopLossAmount = slAmountFuturesForSiblingField;
                result.BTCToTrade = qty;

                // The empirical probability starts from confidence and the volatility and re-entry
                // flags; the momentum factor then scales it. For any flip, only 40% of the
                // factor's deviation from 1 is kept: 1.20 becomes 1.08.
                decimal pBase = ComputeEmpiricalPNet(decisionScore, highVol, vwapShock, isReEntry, postWinExhaustion, 0, 0);
                decimal mqFactor = TMomentumQuality.ComputeMomentumQualityFactor(scoreBeforeMomentumAdjustment, rsiLast, macdHist, macdHistPrev, finalRecommendation);
                if (anyFlip)
                {
                    mqFactor = 1.00m + (mqFactor - 1.00m) * 0.40m;
                }

                // Probability is clamped to 15–85%. Example: pBase 0.55 with factor 1.10 gives
                // 0.605.
                decimal pWin = pBase * mqFactor;
                pWin = Math.Max(0.15m, Math.Min(0.85m, pWin));

                // These checks throw instead of returning NO TRADE, so a bad level from the level
                // helper surfaces to the caller as an exception.
                if (entry <= 0m || qty <= 0m || stopLoss <= 0m || takeProfit1 <= 0m)
                {
                    throw new InvalidOperationException("Invalid entry, quantity, strategy SL or TP1.");
                }

                bool slSideOk = longTrade ? stopLoss < entry : stopLoss > entry;
                bool tp1SideOk = longTrade ? takeProfit1 > entry : takeProfit1 < entry;
                if (!slSideOk || !tp1SideOk)
                {
                    throw new InvalidOperationException("Invalid strategy SL / TP1 direction.");
                }

                decimal riskDistance = Math.Abs(entry - stopLoss);
                if (riskDistance <= 0m)
                {
                    throw new InvalidOperationException("Strategy risk distance must be positive.");
                }

                decimal originalTp1 = takeProfit1;
                decimal tp2Target = takeProfit2;
                // TP2 only counts when it lies beyond TP1 in the trade's direction; otherwise all
                // TP2 amounts, R:R and EV are zero.
                bool hasTp2 = tp2Target > 0m && (longTrade ? tp2Target > originalTp1 : tp2Target < originalTp1);

                slAmountFuturesForSiblingField = longTrade ? (stopLoss - entry) * qty : (entry - stopLoss) * qty;
                riskAmount = Math.Abs(slAmountFuturesForSiblingField);
                if (riskAmount <= 0m)
                {
                    throw new InvalidOperationException("Invalid average loss amount.");
                }

                tp1AmountFuturesForSiblingField = LevelAmount(takeProfit1);
                rewardAmount1 = tp1AmountFuturesForSiblingField;
                rr1 = rewardAmount1 / riskAmount;
                // EV per trade in quote units: p 0.6, reward 300, risk 200 gives 180 − 80 = 100.
                decimal ev1 = pWin * rewardAmount1 - (1m - pWin) * riskAmount;

                tp2AmountFuturesForSiblingField = hasTp2 ? LevelAmount(tp2Target) : 0m;
                rewardAmount2 = tp2AmountFuturesForSiblingField;
                rr2 = hasTp2 ? rewardAmount2 / riskAmount : 0m;
                decimal ev2 = hasTp2 ? pWin * rewardAmount2 - (1m - pWin) * riskAmount : 0m;

                string targetSelection = "ORIGINAL_TP1";
                result.Rationale.Add($"TARGET INITIAL :: TP1={originalTp1:F2}, RR1={rr1:F3}, EV1={ev1:F3}, TP2={tp2Target:F2}, RR2={rr2:F3}, EV2={ev2:F3}, UseTP2={useTP2}.");

                bool pushEligibleModel =
                    modelType == GallaVia.TAdvisoryModelType.Moderate ||
                    modelType == GallaVia.TAdvisoryModelType.Moderate_A ||
                    modelType == GallaVia.TAdvisoryModelType.Moderate_B ||
                    modelType == GallaVia.TAdvisoryModelType.Risk;

                // Only Moderate variants (70) and Risk (65) get a reachable score; other models
                // keep 999, which no clamped score reaches.
                int pushMinScore = 999;
                switch (modelType)
                {
                    case GallaVia.TAdvisoryModelType.Moderate:
                    case GallaVia.TAdvisoryModelType.Moderate_A:
                    case GallaVia.TAdvisoryModelType.Moderate_B:
                        pushMinScore = 70;
                        break;
                    case GallaVia.TAdvisoryModelType.Risk:
                        pushMinScore = 65;
                        break;
                }

                // The push moves TP1 out to exactly minRR times the risk distance, capped at TP2.
                // Example LONG: entry 100,000, SL 99,000, minRR 0.8 gives 100,800; with TP2 at
                // 100,600 it applies 100,600.
                if (pushEligibleModel && hasTp2 && decisionScore >= pushMinScore && rr1 + 0.0005m < minRR)
                {
                    decimal desiredRewardDistance = minRR * riskDistance;
                    decimal desiredTp1 = longTrade ? entry + desiredRewardDistance : entry - desiredRewardDistance;
                    decimal appliedTp1 = longTrade ? Math.Min(desiredTp1, tp2Target) : Math.Max(desiredTp1, tp2Target);

                    // TP1 is only ever moved further from entry, never pulled closer.
                    if (longTrade ? appliedTp1 > takeProfit1 : appliedTp1 < takeProfit1)
                    {
                        takeProfit1 = appliedTp1;
                        tp1AmountFuturesForSiblingField = LevelAmount(takeProfit1);
                        rewardAmount1 = tp1AmountFuturesForSiblingField;
                        rr1 = rewardAmount1 / riskAmount;
                        ev1 = pWin * rewardAmount1 - (1m - pWin) * riskAmount;
                        targetSelection = "TP1_AUTO_PUSH";
                        result.Rationale.Add($"TP1 AUTO-PUSH :: Original={originalTp1:F2}, Desired={desiredTp1:F2}, Applied={takeProfit1:F2}, RR={rr1:F3}, EV={ev1:F3}, CappedByTP2={desiredTp1 != appliedTp1}.");
                    }
                }

                // Needs useTP2 from the caller; the trade then targets TP2 in place of TP1, but
                // only when TP2 itself meets the minimum R:R and has positive EV.
                if (rr1 + 0.0005m < minRR && useTP2 && hasTp2)
                {
                    bool tp2RrOk = rr2 + 0.0005m >= minRR;
                    bool tp2EvOk = ev2 > 0m;
                    if (tp2RrOk && tp2EvOk)
                    {
                        takeProfit1 = tp2Target;
                        tp1AmountFuturesForSiblingField = LevelAmount(takeProfit1);
                        rewardAmount1 = tp1AmountFuturesForSiblingField;
                        rr1 = rewardAmount1 / riskAmount;
                        ev1 = pWin * rewardAmount1 - (1m - pWin) * riskAmount;
                        targetSelection = "TP2_FALLBACK";
                        result.Rationale.Add($"TP2 FALLBACK ACCEPTED :: OriginalTP1={originalTp1:F2}, ExecutableTP1={takeProfit1:F2}, RR={rr1:F3}, EV={ev1:F3}.");
                    }
                    else
                    {
                        result.Rationale.Add($"TP2 FALLBACK FAILED :: TP2={tp2Target:F2}, RR2={rr2:F3} (min {minRR:F3}), EV2={ev2:F3}.");
                    }
                }

                // Final recomputation from whichever TP1 survived, so the result and the EV/RR
                // test use one consistent set of numbers.
                tp1AmountFuturesForSiblingField = LevelAmount(takeProfit1);
                rewardAmount1 = tp1AmountFuturesForSiblingField;
                tp2AmountFuturesForSiblingField = hasTp2 ? LevelAmount(tp2Target) : 0m;
                rewardAmount2 = tp2AmountFuturesForSiblingField;
                rr1 = rewardAmount1 / riskAmount;
                rr2 = hasTp2 ? rewardAmount2 / riskAmount : 0m;
                ev1 = pWin * rewardAmount1 - (1m - pWin) * riskAmount;
                ev2 = hasTp2 ? pWin * rewardAmount2 - (1m - pWin) * riskAmount : 0m;

                // SLPct is not rewritten because the stop and entry are unchanged here.
                result.TakeProfit1 = takeProfit1;
                result.TakeProfit2 = tp2Target;
                result.TakeProfit1Amount = tp1AmountFuturesForSiblingField;
                result.TakeProfit2Amount = tp2AmountFuturesForSiblingField;
                result.StopLossAmount = slAmountFuturesForSiblingField;
                result.BTCToTrade = qty;
                result.TP1Pct = levelPct(takeProfit1).GetValueOrDefault();
                result.TP2Pct = hasTp2 ? levelPct(tp2Target).GetValueOrDefault() : 0m;
                result.ExpectedValue = ev1;
                result.RiskRewardRatio = rr1;

                // The 0.0005 tolerance keeps an R:R that only rounds below the minimum, such as
                // 0.9996 against 1.00, from failing.
                bool evFail = ev1 <= 0m;
                bool rrFail = rr1 + 0.0005m < minRR;
                if (evFail || rrFail)
                {
                    result.Rationale.Add("NO TRADE: " + (evFail ? "EV<=0" : "poor R:R") + ". " +
                        $"EV={ev1:F2}, pBase={pBase:P0}, mqFactor={mqFactor:F3}, p={pWin:P0}, R:R={rr1:F2} (min {minRR:F2}), DecisionScore={decisionScore}.");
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
                }
                else
                {
                    result.Rationale.Add("MODEL EV/RR OK :: TargetSelection=" + targetSelection + ", " +
                        $"EV={ev1:F2}, pBase={pBase:P0}, mqFactor={mqFactor:F3}, p={pWin:P0}, R:R={rr1:F2} (min {minRR:F2}), DecisionScore={decisionScore}.");
                }
            }
        }

        // Runs for every result that reaches this point, with the sized quantity, including NO
        // TRADE results.
        mComputeNetMetrics(result, qty, entry, highVol, vwapShock, isReEntry, postWinExhaustion);

        result.ExecLastClose = execLastClose;
        result.RegimeLastClose = regimeLastClose;
        result.MidLastClose = midLastClose;
        result.MidLastClose24h = midLastClose24h;
        result.MidLastLastClose = midLastLastClose;

        result.Rationale.Add($"ExecTF={execTimeframe} | RegimeTF={regimeTimeframe} | ModelType={modelType}");
        result.Rationale.Add($"EXEC EMA50 {(ema50Last > ema200Last ? ">" : "<")} EMA200 ({ema50Last:N2} vs {ema200Last:N2})");
        result.Rationale.Add($"EXEC Close {(execLastClose > ema50Last ? "above" : "below")} EMA50");
        result.Rationale.Add($"EXEC MACD {(macdLine > macdSig ? ">" : "<")} Signal ({macdLine:N3} vs {macdSig:N3}), Hist: {macdHist:N4}");
        result.Rationale.Add($"EXEC RSI14 = {rsiLast:F1}");
        result.Rationale.Add($"REGIME ATR14={atrRegime:F2} | ATRmean={atrRegimeMean:F2} | ATRratio={atrRatio:F2} => {(atrHigh ? "HIGH" : atrMidRange ? "MID" : "LOW")}");
        result.Rationale.Add($"ATR floor applied: execATR={lastAtr:F2} (floor={atrFloor:F2}, regimeATR={atrRegime:F2})");
        result.Rationale.Add($"VWAPShock={vwapShock} | UseVWAP={useVWAP} | VWAPDist(exec)={vwapDistPct:F2}%");
        result.Rationale.Add($"VolThreshold ({regimeTimeframe}) = {volFinalThreshold:F2} | VolFinal={marketState.Vol_Final:F2}");
        result.Rationale.Add($"Recent PnL = {result.Pnl:F2} | WinRate={result.WinRate:N1}%");

        // After a TP2 fallback, TP1 and TP2 amounts are equal, which is what this detects; two
        // zero amounts also compare equal.
        if (useTP2 && result.TakeProfit1Amount == result.TakeProfit2Amount)
        {
            result.Rationale.Add("Trade Execution : Execution will Use Take Profit 2 instead of Take profit 1");
        }

        result.Rationale.Add($"Market Summary → {marketState.Summary}");
        // The +0;-0;0 format always shows the sign of the adjustment.
        result.Rationale.Add($"MomentumQuality → scorePreMQ={scoreBeforeMomentumAdjustment}, RSI={rsiLast:F1}, likelyDir={likelyDir}, gap={scoreRsiGap:F1}, gapPenalty={gapPenalty:+0;-0;0}, macdAccel={macdAccel:+0;-0;0}, scoreAfterMQ={gapTemp}");
        if (scoreRsiGap > 30m)
        {
            result.Rationale.Add($"MQ WARNING: High Score-RSI divergence (gap={scoreRsiGap:F1}). Indicators aligned but RSI not confirming.");
        }
        if (mqKillGate)
        {
            result.Rationale.Add($"MQ GATE: Trade blocked by high gap ({scoreRsiGap:F1}) + fading MACD (accel={macdAccel}).");
        }
        if (flipApplied)
        {
            result.Rationale.Add($"FLIP: {flipReason}");
        }
        if (streakDrivenAlternation)
        {
            result.Rationale.Add($"FLIP: {streakAlternationReason}");
        }
        if (evidencePromoted)
        {
            result.Rationale.Add($"PROMOTE: {evidencePromoteReason}");
        }
        if (anyFlip)
        {
            result.Rationale.Add($"Flipped trade confidence capped at {decisionScore} (max 88).");
        }
        if (isBullishExhaustion)
        {
            result.Rationale.Add($"Exhaustion: Long-side detected (RSI={rsiLast:F1}, pre-penalty score was ≥88).");
        }
        if (isBearishExhaustion)
        {
            result.Rationale.Add($"Exhaustion: Short-side detected (RSI={rsiLast:F1}, pre-boost score was ≤12).");
        }
        if (longWinRateCfg.HasValue)
        {
            result.Rationale.Add($"DirectionalWR: LONG={longWinRateCfg.Value:P0}{(dirCfgLongWeak ? " [WEAK→score-8]" : "")}{(dirCfgLongStrong ? " [STRONG→score+4]" : "")}");
        }
        if (shortWinRateCfg.HasValue)
        {
            result.Rationale.Add($"DirectionalWR: SHORT={shortWinRateCfg.Value:P0}{(dirCfgShortWeak ? " [WEAK→score+8]" : "")}{(dirCfgShortStrong ? " [STRONG→score-4]" : "")}");
        }
        if (badLongVWAP)
        {
            result.Rationale.Add("Filter: Long blocked – price too extended above VWAP.");
        }
        if (badShortVWAP)
        {
            result.Rationale.Add("Filter: Short blocked – price too extended below VWAP.");
        }
        if (regimeSideways)
        {
            result.Rationale.Add("Filter: Sideways regime (profile-driven).");
        }
        if (shouldSkipHighVol)
        {
            result.Rationale.Add("Filter: Extreme volatility – skipping trade.");
        }
        if (shockDumpExhaustion)
        {
            result.Rationale.Add("Filter: Shock dump exhaustion – avoiding fresh shorts.");
        }
        if (shockRallyExhaustion)
        {
            result.Rationale.Add("Filter: Shock rally exhaustion – avoiding fresh longs.");
        }
        if (!string.IsNullOrEmpty(streakAlternationReason) && !streakDrivenAlternation)
        {
            result.Rationale.Add("StreakInfo: " + streakAlternationReason);
        }

        // -------------------------
        // 63c) Re-entry and SL proximity details
        // -------------------------
        if (result.Recommendation != "NO TRADE")
        {
            result.Rationale.Add($"ReEntryFlags → isReEntry={isReEntry}, postWinExhaustion={postWinExhaustion}");
            if (lastRef != null)
            {
                if (lastRef.ClosedAt.HasValue)
                {
                    // Age is measured from the last exec candle time, not from now as in the
                    // re-entry test.
                    double refCloseAgeMin = (lastExec.Time.ToUniversalTime() - lastRef.ClosedAt.Value).TotalMinutes;
                    result.Rationale.Add($"ReEntryRef → refDir={lastRef.Direction ?? ""}, refEntry={lastRef.Entry:F2}, refCloseAgeMin={refCloseAgeMin:F0}");
                }
            }
            if (proximity.HasValue)
            {
                result.Rationale.Add($"SL zone last touched {proximity.Value.TotalMinutes:F1} minutes ago.");
            }
            else
            {
                result.Rationale.Add("SL zone not visited in the recent lookback window.");
            }
            if (shouldClearTradeAfterCooldown)
            {
                result.Rationale.Add("Risk filter: SL touched very recently – SL widened, score reduced.");
            }
        }

        // Copies are stored, so later changes to the caller's lists do not alter the logged
        // candles.
        if (logTrades)
        {
            result.CandlesUsed = regimeCandles.ToList();
            result.ExecCandlesUsed = execCandles.ToList();
        }

        // -------------------------
        // 66) Add closed-result summary
        // -------------------------
        if (allOutcomes != null && allOutcomes.Count > 0 && lookbackTrades > 0)
        {
            // The newest outcomes up to lookbackTrades; a win is any outcome with positive PnL.
            var latestN = allOutcomes
                .OrderByDescending(t => t.TimeUtc)
                .Take(lookbackTrades)
                .ToList();

            if (latestN.Count > 0)
            {
                int wins = latestN.Count(t => t.PnL > 0);

                result.Rationale.Add($"Recent FUTURES trades used: {latestN.Count}, Wins: {wins}");

                if (logTrades)
                {
                    // Closed positions for this symbol with a close time and either realized PnL
                    // or an exit price, newest first; at least one is kept even when
                    // lookbackTrades is below 1.
                    var latestClosedPositions = (recentTrades ?? Array.Empty<GallaVia.TFuturesPositionRecord>())
                        .Where(p => p != null)
                        .Where(p => (p.Symbol ?? "").Equals(symbol_td, StringComparison.OrdinalIgnoreCase))
                        .Where(p => !p.IsOpen)
                        .Where(p => p.CloseTimeUtc.HasValue)
                        .Where(p => (p.RealizedPnl ?? 0m) != 0m || (p.ExitPrice ?? 0m) > 0m)
                        .OrderByDescending(p => p.CloseTimeUtc.Value)
                        .Take(Math.Max(1, lookbackTrades))
                        .ToList();

                    result.TradesUsed = latestClosedPositions;
                }
            }
        }

        return result;
    }
}
