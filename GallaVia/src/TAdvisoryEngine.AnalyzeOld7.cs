/*
 * Turns a candle history into a LONG, SHORT or NO TRADE advisory for one symbol. EMA, RSI, ATR and
 * MACD series are computed and only their newest values are used. Those values, a market snapshot
 * and a timeframe-scaled volatility threshold are summed into a 0–100 score, which is compared
 * with thresholds chosen by the risk profile. Regime and VWAP-extension filters can then veto the
 * signal. For a surviving trade, ATR-scaled stop-loss and take-profit levels, quantities and
 * percentages are built, and an expected-value check can still downgrade it to NO TRADE, with each
 * decision written to the result's Rationale.
 */
using BridaVio.Advisory;
using System;
using System.Collections.Generic;
using System.Linq;
namespace BridaVio.Advisory;

public partial class TAdvisoryEngine
{
    /// <summary>
    /// atrSLmult, atrTP1mult and atrTP2mult are ATR multiples for the stop and the two targets
    /// before regime, direction and profile scaling. tracker is optional and feeds both the market
    /// snapshot and the price used for the PnL lookback. recentTrades may be null; every use of it
    /// is guarded.
    /// </summary>
    public TAdvisoryResult AnalyzeOld7(string symbol, string timeframe, IList<TCandle> candles, IList<TBotTrade> recentTrades,
        bool includeOpenPositions, int lookbackTrades, decimal btcTradeAmount, decimal btcTradePercent, GallaVia.TAdvisoryModelType modelType, GallaVia.TPriceTracker tracker = null,
        decimal atrSLmult = 1.20m, decimal atrTP1mult = 1.80m, decimal atrTP2mult = 3.00m)
    {
        //--------------------------------
        // 1. INPUT VALIDATION
        //--------------------------------
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("symbol is required.", nameof(symbol));
        // At least 60 candles are required, which also guarantees that the five-candle swing check
        // and the previous MACD bar below always have data.
        if (candles == null || candles.Count < 60)
            throw new ArgumentException("Not enough candles to analyze.", nameof(candles));

        //--------------------------------
        // 2. TECHNICAL INDICATORS
        //--------------------------------
        List<decimal> closes = candles.Select(c => c.Close).ToList();

        // Each indicator returns a series aligned index-for-index with candles, so index i below
        // reads the value for the newest candle.
        var ema50 = EMA(closes, 50);
        var ema200 = EMA(closes, 200);
        var rsi = RSI(closes, 14);
        var atr = ATR(candles, 14);

        var macdTuple = MACD(closes, 12, 26, 9); // (macd, signal, hist)

        int i = candles.Count - 1;
        var last = candles[i];

        decimal closeNow = last.Close;
        // A null EMA slot falls back to the current close, so if both EMAs are null the trend
        // reads Neutral, and every EMA-versus-close comparison sees equal values.
        decimal ema50Now = ema50[i] ?? closeNow;
        decimal ema200Now = ema200[i] ?? closeNow;
        // A missing RSI becomes 50, which falls inside the 50–65 band and scores +8.
        decimal rsiNow = rsi[i] ?? 50m;
        // A missing ATR falls back to the newest bar's range, floored at 0.0001, so the ATR ratio
        // and stop distances never use zero.
        decimal atrNow = atr[i] ?? Math.Max(last.High - last.Low, 0.0001m);

        decimal macdNow = macdTuple.Item1[i] ?? 0m;
        decimal macdSig = macdTuple.Item2[i] ?? 0m;
        decimal macdHist = macdTuple.Item3[i] ?? 0m;
        // Since i is at least 59, the previous histogram bar is always read, and a null there
        // becomes 0.
        decimal macdHistPrev = (i > 0 ? macdTuple.Item3[i - 1] : 0m) ?? 0m;

        // trend is only a label for the result; the scoring below repeats the EMA comparison
        // itself.
        string trend = ema50Now > ema200Now ? "Bullish" :
                       ema50Now < ema200Now ? "Bearish" : "Neutral";

        //--------------------------------
        // 3. ATR SPIKE (ORIGINAL - UNCHANGED)
        //--------------------------------
        var atrVals = atr.Where(a => a.HasValue).Select(a => a.Value).ToList();
        // The current ATR is compared with the average of every non-null ATR in the history. For
        // example, 150 against an average of 100 gives 1.5, which is HIGH. Exactly one of the
        // three flags below is true.
        decimal atrAvg = atrVals.Count > 0 ? atrVals.Average() : atrNow;
        decimal atrSpike = atrAvg > 0m ? atrNow / atrAvg : 1m;

        bool atrLOW = atrSpike <= 0.9m;
        bool atrMID = atrSpike > 0.9m && atrSpike <= 1.3m;
        bool atrHIGH = atrSpike > 1.3m;

        //--------------------------------
        // 4. PRICE-ACTION CONFIRMATION (ORIGINAL)
        //--------------------------------
        Advisory.TMarketStateEvaluator.MarketSnapshot mkt = Advisory.TMarketStateEvaluator.Evaluate(candles, tracker, null);

        //--------------------------------
        // 5. VOLATILITY THRESHOLD (ORIGINAL)
        //--------------------------------
        decimal volThreshold = TVolatilityAnalyzer.ComputeVolatilityThreshold(candles);
        // The base threshold from the candles is rescaled according to the timeframe string.
        volThreshold = TVolatilityAnalyzer.ApplyTimeframeMultiplier(volThreshold, timeframe);

        //--------------------------------
        // 6. NEW: VWAP + SHOCK (ADD-ONLY)
        //--------------------------------
        decimal vwap = mkt.VWAP_Final;
        // A VWAP at or below a tiny epsilon counts as absent, so the distance division below never
        // divides by zero.
        bool hasVwap = vwap > 0.0000001m;
        bool vwapShock = mkt.VWAPShock;

        // Example: a close of 103 against a VWAP of 100 gives +3%. A VWAP shock sets useVwap to
        // false, which disables the VWAP-based contexts and the extension filter while still
        // reporting the distance.
        decimal vwapDistPct = hasVwap ? ((closeNow - vwap) / vwap) * 100m : 0m;
        bool useVwap = hasVwap && !vwapShock;

        //--------------------------------
        // 7. VOLATILITY REGIMES (ORIGINAL)
        //--------------------------------
        bool highVol = (mkt.Vol_Final > volThreshold) || atrHIGH;
        // highVol needs either the snapshot volatility above the threshold or a HIGH ATR ratio.
        // extremeVol needs both, with the volatility at least 10% over the threshold.
        bool extremeVol = atrHIGH && (mkt.Vol_Final > volThreshold * 1.1m);

        //--------------------------------
        // 8. THRESHOLDS (EVERYTHING ORIGINAL)
        //--------------------------------
        int thresholdLongBase = 65;
        // These defaults match the Normal profile, so a model type not listed in the switch
        // behaves like Normal.
        int thresholdShortBase = 35;

        decimal vwapExtremePct = 3.0m;
        decimal theshold1 = 0.8m;
        decimal theshold2 = 1.2m;

        // allowShorts is read only in the chaotic-regime filter, where it chooses between a full
        // veto and a momentum requirement.
        bool allowShorts = false;

        // The profiles set the long and short thresholds symmetrically around 50 (68/32, 65/35,
        // 62/38, 60/40), widen the allowed VWAP extension from 2.5% to 4%, and lower the sideways
        // and chaotic distance bands.
        switch (modelType)
        {
            case GallaVia.TAdvisoryModelType.Conservative:
                thresholdLongBase = 68;
                thresholdShortBase = 32;
                vwapExtremePct = 2.5m;
                theshold1 = 0.9m;
                theshold2 = 1.3m;
                allowShorts = false;

                break;

            case GallaVia.TAdvisoryModelType.Normal:
                thresholdLongBase = 65;
                thresholdShortBase = 35;
                vwapExtremePct = 3.0m;
                theshold1 = 0.8m;
                theshold2 = 1.2m;
                allowShorts = false;

                break;

            case GallaVia.TAdvisoryModelType.Moderate:
                thresholdLongBase = 62;
                thresholdShortBase = 38;
                vwapExtremePct = 3.5m;
                theshold1 = 0.7m;
                theshold2 = 1.1m;
                allowShorts = true;

                break;

            case GallaVia.TAdvisoryModelType.Risk:
                thresholdLongBase = 60;
                thresholdShortBase = 40;
                vwapExtremePct = 4.0m;
                theshold1 = 0.6m;
                theshold2 = 1.0m;
                allowShorts = true;

                break;
        }

        //--------------------------------
        // 9. DECISION SCORING (ORIGINAL)
        //--------------------------------
        int decisionScore = 50;

        // The score starts at 50 and every term is symmetric. Without trade history or
        // ScoreAdjustment, it spans 4 to 92. For example, all bullish with RSI between 50 and 65
        // and a close above the swing midpoint gives 50+10+6+8+4+8+6 = 92.
        decisionScore += ema50Now > ema200Now ? 10 : -10;
        decisionScore += closeNow > ema50Now ? 6 : -6;
        decisionScore += macdNow > macdSig ? 8 : -8;
        decisionScore += macdHist > 0m ? 4 : -4;

        // RSI 50–65 is rewarded and readings beyond 70 or under 30 are penalised. The gaps 65–70
        // (including exactly 70) and 30–50 take a milder -4.
        if (rsiNow >= 50 && rsiNow <= 65)
            decisionScore += 8;
        else if (rsiNow > 70 || rsiNow < 30)
            decisionScore -= 8;
        else
            decisionScore -= 4;

        // This is always true given the 60-candle minimum. The close is compared with the midpoint
        // of the high-low range of the last five candles, including the current one.
        if (candles.Count >= 6)
        {
            var recent5 = candles.Skip(candles.Count - 5);
            decimal swingHigh = recent5.Max(c => c.High);
            decimal swingLow = recent5.Min(c => c.Low);
            decisionScore += closeNow > (swingHigh + swingLow) / 2m ? 6 : -6;
        }

        // The bot's win rate comes from ComputeWinRateFIFO over the full trade list and
        // lookbackTrades, as a fraction. It only nudges the score by 4 when it agrees with a
        // stable market direction.
        if (recentTrades != null && recentTrades.Count > 0 && lookbackTrades > 0)
        {
            var recentN = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
            if (recentN.Count > 0)
            {
                decimal winRateBot = ComputeWinRateFIFO(recentTrades, lookbackTrades);

                if (winRateBot > 0.55m && mkt.StableUp) decisionScore += 4;
                if (winRateBot < 0.45m && mkt.StableDown) decisionScore -= 4;
            }
        }

        // The snapshot's own adjustment is added, and then the score is clamped to 0..100.
        // rawScore keeps this value, before any stop-touch penalty.
        decisionScore += mkt.ScoreAdjustment;
        if (decisionScore > 100) decisionScore = 100;
        if (decisionScore < 0) decisionScore = 0;

        int rawScore = decisionScore;

        // Momentum is strong when MACD is on the right side of its signal and the histogram is on
        // the right side of zero and larger than half the previous bar's magnitude. For example, a
        // previous bar of -0.4 and a current bar of 0.3 gives 0.3 > 0.2, so bullish momentum is
        // strong.
        bool strongBullMomentum =
            macdNow > macdSig &&
            macdHist > 0m &&
            macdHist > Math.Abs(0.5m * macdHistPrev);

        bool strongBearMomentum =
            macdNow < macdSig &&
            macdHist < 0m &&
            Math.Abs(macdHist) > Math.Abs(0.5m * macdHistPrev);

        // Both RSI confirmation windows include 50, so RSI 50 can confirm either direction.
        bool rsiLongOK = rsiNow >= 50 && rsiNow <= 70;
        bool rsiShortOK = rsiNow <= 50 && rsiNow >= 30;

        //--------------------------------
        // 10. PATCHED LONG/SHORT (ORIGINAL + TINY ADDITIONS)
        //--------------------------------
        bool longContext =
            mkt.StableUp ||
            (ema50Now >= ema200Now && closeNow >= ema50Now) ||
            (useVwap && ema50Now >= ema200Now && closeNow >= vwap);

        // The comparisons are non-strict, so equal EMAs and an equal close satisfy both the long
        // and the short context.
        bool shortContext =
            mkt.StableDown ||
            (ema50Now <= ema200Now && closeNow <= ema50Now) ||
            (useVwap && ema50Now <= ema200Now && closeNow <= vwap);

        // A LONG needs the profile score, a long context, and either strong momentum or RSI in
        // 50–70.
        bool takeLong =
            decisionScore >= thresholdLongBase &&
            longContext &&
            (strongBullMomentum || rsiLongOK);

        // Because takeShort also requires shortContext, a short can fire only at or below base+8.
        // That is 43 for Normal and 48 for Risk.
        int shortThreshold = shortContext ? thresholdShortBase + 8 : thresholdShortBase;

        bool takeShort =
            decisionScore <= shortThreshold &&
            shortContext &&
            (strongBearMomentum || rsiShortOK);

        // A stable market direction always vetoes a trade against it.
        takeLong = takeLong && !mkt.StableDown;
        takeShort = takeShort && !mkt.StableUp;

        // shock can veto shorts in downtrends
        if (vwapShock && mkt.StableDown && rsiNow < 35m)
            takeShort = false;

        // NEW: extension filter
        bool longExtended = useVwap && vwapDistPct > vwapExtremePct;
        // With the Normal 3% cap, a close 3.5% above a usable VWAP blocks a long, and one 3.5%
        // below blocks a short.
        bool shortExtended = useVwap && vwapDistPct < -vwapExtremePct;

        if (takeLong && longExtended) takeLong = false;
        if (takeShort && shortExtended) takeShort = false;

        //--------------------------------
        // 11. REGIME FILTERS (SIMPLE COMPANION)
        //--------------------------------
        bool denyByExtremeVol = extremeVol;

        // Sideways means a LOW ATR ratio, a close within theshold2 percent of VWAP and no stable
        // direction. Without a VWAP the distance is 0, so that test passes.
        bool wasSideways = atrLOW &&
                           Math.Abs(vwapDistPct) < theshold2 &&
                           !mkt.StableUp && !mkt.StableDown;

        // Chaotic needs a usable VWAP with the close within the tighter theshold1 band, no high
        // volatility and no stable direction.
        bool wasChaotic = !mkt.StableUp && !mkt.StableDown && !highVol &&
                          useVwap && Math.Abs(vwapDistPct) < theshold1;

        // Extreme volatility clears both directions, and the regime checks are then skipped.
        if (denyByExtremeVol)
        {
            takeLong = false;
            takeShort = false;
        }
        else
        {
            // In Moderate and Risk, a sideways signal survives when either strong momentum is
            // present, even one opposite to the chosen side.
            if (wasSideways)
            {
                // Sideways regime: keep bias conservative
                if (modelType == GallaVia.TAdvisoryModelType.Conservative || modelType == GallaVia.TAdvisoryModelType.Normal)
                {
                    // Normal/Conserv: sideways => NO trade
                    takeLong = false;
                    takeShort = false;
                }
                else
                {
                    // Moderate/Risk:
                    // allow trades ONLY if there's real momentum (MACD),
                    // otherwise keep flat.
                    if (!strongBullMomentum && !strongBearMomentum)
                    {
                        takeLong = false;
                        takeShort = false;
                    }
                }
            }

            // This check runs after the sideways one, so a market that is both sideways and
            // chaotic must pass both.
            if (wasChaotic)
            {
                if (!allowShorts)
                {
                    // Conservative/Normal => NO trade in chaotic conditions
                    takeLong = false;
                    takeShort = false;
                }
                else
                {
                    // Moderate/Risk: require matching MACD momentum
                    if (takeLong && !strongBullMomentum)
                        takeLong = false;
                    if (takeShort && !strongBearMomentum)
                        takeShort = false;
                }
            }
        }

        //--------------------------------
        // 12. FINAL RECOMMENDATION
        //--------------------------------
        string recommendation =
            takeLong ? "LONG" :
            takeShort ? "SHORT" :
            "NO TRADE";

        //--------------------------------
        // 13. ATR BASED SL/TP (UNCHANGED)
        //--------------------------------
        decimal atrSLmultLocal = atrSLmult;
        // Local copies keep the caller's base multipliers available as the reference for the Max
        // and Min clamps below.
        decimal atrTP1multLocal = atrTP1mult;
        decimal atrTP2multLocal = atrTP2mult;

        // With the defaults and a HIGH ratio, the stop becomes 1.2×1.7 = 2.04, TP1 becomes 1.8×0.9
        // = 1.62 and TP2 becomes 2.7.
        if (atrHIGH)
        {
            atrSLmultLocal = atrSLmult * 1.70m;
            atrTP1multLocal = atrTP1mult * 0.90m;
            atrTP2multLocal = atrTP2mult * 0.90m;
        }
        else if (atrMID)
        {
            atrSLmultLocal = atrSLmult * 1.30m;
            atrTP1multLocal = atrTP1mult * 0.95m;
            atrTP2multLocal = atrTP2mult * 0.95m;
        }
        else if (atrLOW && mkt.StableUp)
        {
            atrSLmultLocal = atrSLmult * 0.90m;
            atrTP1multLocal = atrTP1mult * 1.05m;
            atrTP2multLocal = atrTP2mult * 1.05m;
        }

        // The clamps are relative to the base values. A HIGH ratio always implies highVol, and the
        // HIGH values already satisfy them (2.04 ≥ 1.32 and 1.62 ≤ 1.71). A LOW ratio with high
        // snapshot volatility lifts the stop to at least 1.32.
        if (highVol || mkt.StableDown)
        {
            atrSLmultLocal = Math.Max(atrSLmultLocal, atrSLmult * 1.10m);
            atrTP1multLocal = Math.Min(atrTP1multLocal, atrTP1mult * 0.95m);
            atrTP2multLocal = Math.Min(atrTP2multLocal, atrTP2mult * 0.95m);
        }
        else if (mkt.StableUp && !highVol)
        {
            atrSLmultLocal = Math.Min(atrSLmultLocal, atrSLmult * 0.95m);
            atrTP1multLocal = Math.Max(atrTP1multLocal, atrTP1mult * 1.05m);
            atrTP2multLocal = Math.Max(atrTP2multLocal, atrTP2mult * 1.05m);
        }

        // Shorts get a stop 10% wider and targets 3% further, applied before the profile
        // adjustment.
        if (recommendation == "SHORT")
        {
            atrSLmultLocal *= 1.10m;
            atrTP1multLocal *= 1.03m;
            atrTP2multLocal *= 1.03m;
        }

        // mApplyRiskProfile adjusts the three multipliers by reference. It runs last, so it works
        // on the regime-scaled and direction-scaled values.
        mApplyRiskProfile(modelType, ref atrSLmultLocal, ref atrTP1multLocal, ref atrTP2multLocal);

        decimal entry = closeNow;
        // For NO TRADE, all three levels stay 0, which the checks below rely on.
        decimal sl = 0m, tp1 = 0m, tp2 = 0m;

        if (recommendation == "LONG")
        {
            // Example: entry 50000, ATR 200, stop multiplier 1.2 and TP1 multiplier 1.8 give a
            // stop at 49760 and TP1 at 50360.
            sl = entry - atrSLmultLocal * atrNow;
            tp1 = entry + atrTP1multLocal * atrNow;
            tp2 = entry + atrTP2multLocal * atrNow;
        }
        else if (recommendation == "SHORT")
        {
            sl = entry + atrSLmultLocal * atrNow;
            tp1 = entry - atrTP1multLocal * atrNow;
            tp2 = entry - atrTP2multLocal * atrNow;
        }

        //--------------------------------
        // 13.5 STOP-LOSS SAFETY FILTER (VERY BASIC)
        //--------------------------------

        TimeSpan? timeSinceSL = null;
        bool lowOnSLrisk = false;

        if (recommendation != "NO TRADE" && sl != 0)
        {
            bool isLong = recommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase);

            TimeSpan windowSpan = TimeSpan.FromMinutes(90);   // search last ~keep default of 90min
            TimeSpan safetyWindow = TimeSpan.FromMinutes(10); // safety window ~default of 10 minutes
            decimal tol = 0.001m;  // ~0.1% tolerance around SL price
            decimal extraAtrOffset = 0.5m; // widen SL by ~50% of ATR if visited recently

            // The search covers candles within 90 minutes before the newest candle's time, looking
            // for a price within 0.1% of the stop. It returns null when no touch is found.
            timeSinceSL = TimeSinceLastLevelTouch(
                candles,
                last.Time,
                sl,
                isLong,
                tol,
                windowSpan);

            // A touch less than 10 minutes old widens the stop by half an ATR. Example: ATR 200
            // and a 1.2 multiplier give 240 + 100 = 340. The targets keep their original ratio to
            // the stop, so 1.8/1.2 = 1.5 puts TP1 510 away.
            if (timeSinceSL.HasValue && timeSinceSL.Value < safetyWindow)
            {
                lowOnSLrisk = true;

                // widen SL a bit so we don't take trades right into a SL level
                decimal extraOffset = extraAtrOffset * atrNow;
                if (isLong)
                    sl = entry - (atrSLmultLocal * atrNow + extraOffset);
                else
                    sl = entry + (atrSLmultLocal * atrNow + extraOffset);

                // rescale TPs based on new SL distance
                decimal newSlDist = Math.Abs(entry - sl);
                // The fallback ratios of 1 and 2 apply only when the stop multiplier is not
                // positive.
                decimal tp1Mult = atrSLmultLocal > 0 ? atrTP1multLocal / atrSLmultLocal : 1m;
                decimal tp2Mult = atrSLmultLocal > 0 ? atrTP2multLocal / atrSLmultLocal : 2m;

                if (isLong)
                {
                    tp1 = entry + newSlDist * tp1Mult;
                    tp2 = entry + newSlDist * tp2Mult;
                }
                else
                {
                    tp1 = entry - newSlDist * tp1Mult;
                    tp2 = entry - newSlDist * tp2Mult;
                }

                // slightly reduce overall confidence
                decisionScore = isLong ? Math.Max(decisionScore - 5, 0) : Math.Min(decisionScore + 5, 100);
            }
        }

        //--------------------------------
        // 15. POSITION SIZING
        //--------------------------------
        decimal calcPrice = tracker != null && tracker.GetCurrentPrice() > 0
        ? tracker.GetCurrentPrice()
        : closeNow;

        // The lookback PnL is valued at the tracker's live price when it is positive, and
        // otherwise at the last close. Both values are only reported.
        var (pnl, winRate) = mComputePnLLookback(recentTrades, calcPrice);

        // coins is the largest quantity the trade amount buys at entry. For example, 1000 / 50000
        // = 0.02, and a 50% trade percent then gives 0.01.
        decimal coins = entry > 0 ? (btcTradeAmount / entry) : 0m;

        decimal btcToTrade = coins * (btcTradePercent / 100m);

        //--------------------------------
        // P/L Calculations (Quantity Multiplier)
        //--------------------------------
        decimal qty = btcToTrade;

        // isLongDir is false for both SHORT and NO TRADE. The amounts below are computed only for
        // a real trade.
        bool isLongDir = recommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase);

        // The local function captures entry and isLongDir and returns the move to a price as a
        // percent from the trade's side.
        decimal? PctMoveAt(decimal? targetPrice)
        {
            if (!targetPrice.HasValue || entry <= 0m) return null;

            decimal pct = (targetPrice.Value - entry) / entry * 100m;
            return isLongDir ? pct : -pct; // SHORT profits when price goes down
        }

        decimal takeProfit1Amount = 0m;
        decimal takeProfit2Amount = 0m;
        decimal stopLossAmount = 0m;

        decimal tp1Pct = 0m;
        decimal tp2Pct = 0m;
        decimal slPct = 0m;

        // The target amounts come out positive and the stop amount negative in both directions.
        // Example: a long with qty 0.01 gives TP1 (50360-50000)×0.01 = 3.6 and a stop amount of
        // -2.4.
        if (recommendation != "NO TRADE" && qty > 0m)
        {
            takeProfit1Amount = isLongDir ? (tp1 - entry) * qty : (entry - tp1) * qty;
            takeProfit2Amount = isLongDir ? (tp2 - entry) * qty : (entry - tp2) * qty;
            stopLossAmount = isLongDir ? (sl - entry) * qty : (entry - sl) * qty;

            tp1Pct = PctMoveAt(tp1) ?? 0m;
            tp2Pct = PctMoveAt(tp2) ?? 0m;
            slPct = PctMoveAt(sl) ?? 0m;   // equivalent to ((sl - entry)/entry)*100 for LONG; negative for SHORT
        }

        //--------------------------------
        // 16. CONFIDENCE PERCENT
        //--------------------------------
        int confidencePercent = 0;
        // Confidence mirrors the score for shorts, so a score of 30 gives 70. It uses the score
        // after any stop-touch penalty.
        if (recommendation == "LONG") confidencePercent = decisionScore;
        else if (recommendation == "SHORT") confidencePercent = 100 - decisionScore;

        bool noTrade = recommendation == "NO TRADE";

        // A NO TRADE result zeroes every level and amount but still reports BTCMaxTrade, the
        // indicators, the VWAP data and the volatility data.
        var result = new TAdvisoryResult
        {
            Symbol = symbol,
            Timeframe = timeframe,
            AsOf = last.Time,
            Trend = trend,
            Confidence = noTrade ? 0 : confidencePercent,
            RawScore = rawScore,
            Recommendation = recommendation,
            Entry = noTrade ? 0m : entry,
            StopLoss = noTrade ? 0m : sl,
            TakeProfit1 = noTrade ? 0m : tp1,
            TakeProfit2 = noTrade ? 0m : tp2,
            TakeProfit1Amount = noTrade ? 0m : takeProfit1Amount,
            TakeProfit2Amount = noTrade ? 0m : takeProfit2Amount,
            StopLossAmount = noTrade ? 0m : stopLossAmount,
            TP1Pct = noTrade ? 0m : tp1Pct,
            TP2Pct = noTrade ? 0m : tp2Pct,
            SLPct = noTrade ? 0m : slPct,
            BTCMaxTrade = coins,
            BTCToTrade = noTrade ? 0m : btcToTrade,
            Ema200 = ema200Now,
            Ema50 = ema50Now,
            VWAP = vwap,
            VWAPDistPct = vwapDistPct,
            Vol = mkt.Vol_Final,
            VolThresholdLow = volThreshold,
            VolThresholdHigh = volThreshold * 1.5m,
            HasEntered = false,
            Rsi = rsiNow,
            Atr = atrNow,
            Pnl = pnl,
            WinRate = winRate
        };

        // ============================
        // Expected-Value (Probability) Filter
        // ============================
        if (recommendation != "NO TRADE" && qty > 0m && takeProfit1Amount != 0m && stopLossAmount != 0m)
        {
            // Absolute values are taken because the stop amount is negative.
            decimal avgWin = Math.Abs(takeProfit1Amount);
            decimal avgLoss = Math.Abs(stopLossAmount);

            if (avgLoss <= 0m)
            {
                // Avoid divide-by-zero in rationale; treat EV as 0.
                result.ExpectedValue = 0m;
            }
            else
            {
                // rr is TP1's reward against the stop's risk. In the running example, 3.6 / 2.4 =
                // 1.5.
                decimal rr = avgWin / avgLoss;

                // Estimate win probability from the decision score (0..100) -> 0.50..0.70
                // Base 50% + 1% per score point above 60 (capped at 70%).
                decimal pWin = 0.50m + (Math.Max(confidencePercent - 60, 0) / 100m);
                // A confidence of 66 gives 0.56, and 85 gives 0.75, which is capped to 0.70.
                if (pWin < 0.50m) pWin = 0.50m;
                if (pWin > 0.70m) pWin = 0.70m;

                // Expected Value per trade: EV = p*W - (1-p)*L
                decimal expectedValue = (pWin * avgWin) - ((1m - pWin) * avgLoss);

                // In the running example, 0.56×3.6 - 0.44×2.4 = 0.96. That is positive and rr 1.5
                // is at least 1.10, so the trade passes.
                result.ExpectedValue = expectedValue;

                // Filter thresholds:
                // - Require EV > 0
                // - Require baseline R:R >= ~1.10 (so wins are at least ~10% bigger than losses)
                const decimal minRR = 1.10m;

                // On failure, the levels, amounts and percentages are cleared, while ExpectedValue
                // keeps the computed figure.
                if (expectedValue <= 0m || rr < minRR)
                {
                    result.Rationale.Add(
                        $"NO TRADE: EV <= 0 or poor R:R. EV={expectedValue:F2}, p≈{pWin:P0}, R:R={rr:F2}, DecisionScore={confidencePercent}.");

                    // Force HOLD / NO TRADE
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

                    // The local recommendation is reset too, so the stop-zone lines below are
                    // skipped for a downgraded trade.
                    recommendation = "NO TRADE";
                    result.Rationale.Add("Trade levels cleared due to EV filter.");
                }
                else
                {
                    result.Rationale.Add(
                        $"EV filter OK: EV={expectedValue:F2}, p≈{pWin:P0}, R:R={rr:F2}, DecisionScore={confidencePercent}.");
                }
            }
        }

        //--------------------------------
        // 17. RATIONALE & RESULT
        //--------------------------------
        result.Rationale.Add($"ModelType={modelType} | LONG_TH={thresholdLongBase} SHORT_TH={thresholdShortBase} | VWAPext={vwapExtremePct:F1}%");
        // These lines are always added, after any EV lines, so the Rationale begins with the EV
        // verdict when one was made.
        result.Rationale.Add($"VWAPShock={vwapShock} | UseVWAP={useVwap} | VWAPDist={vwapDistPct:F2}%");

        result.Rationale.Add($"EMA50 {(ema50Now > ema200Now ? ">" : "<")} EMA200 ({ema50Now:N2} vs {ema200Now:N2})");
        result.Rationale.Add("Close " + (closeNow > ema50Now ? "above" : "below") + " EMA50");
        result.Rationale.Add($"MACD {(macdNow > macdSig ? ">" : "<")} Signal ({macdNow:N3} vs {macdSig:N3}), Hist: {macdHist:N4}");
        result.Rationale.Add($"RSI14 = {rsiNow:F1}");
        result.Rationale.Add($"ATR14 = {atrNow:F2}");
        // The label uses the same cutoffs as the LOW, MID and HIGH flags: 0.9 and 1.3.
        result.Rationale.Add($"ATR ratio = {atrSpike:F2} → {(atrHIGH ? "HIGH" : atrMID ? "MID" : "LOW")}");
        result.Rationale.Add($"VolThreshold ({timeframe}) = {volThreshold:F2} | VolFinal={mkt.Vol_Final:F2}");
        result.Rationale.Add($"Recent PnL (lookback) = {result.Pnl:F2} | WinRate={result.WinRate:N1}%");
        result.Rationale.Add($"Market Summary → {mkt.Summary}");
        if (longExtended) result.Rationale.Add("Filter: Long blocked – price too extended above VWAP.");
        if (shortExtended) result.Rationale.Add("Filter: Short blocked – price too extended below VWAP.");
        if (wasChaotic) result.Rationale.Add("Filter: Sideways regime (profile-driven).");
        if (extremeVol) result.Rationale.Add("Filter: Extreme volatility (ATR high + Vol high) – skipping trade.");

        // This repeats the veto condition used for shorts earlier, so the reason appears even when
        // no short was proposed.
        if (vwapShock && mkt.StableDown && rsiNow < 35m) result.Rationale.Add("Filter: Shock dump exhaustion – avoiding fresh shorts (RSI low).");

        // Add safety rationale if applicable
        if (recommendation != "NO TRADE")
        {
            // These lines are written only for a trade that survived the EV filter. null means no
            // touch within the 90-minute window.
            if (timeSinceSL.HasValue)
                result.Rationale.Add($"SL zone last touched {timeSinceSL.Value.TotalMinutes:F1} minutes ago.");
            else
                result.Rationale.Add("SL zone not visited in the recent lookback window.");

            if (lowOnSLrisk)
                result.Rationale.Add("Risk filter: SL touched very recently – SL widened, TP rescaled, score reduced.");
        }

        if (recentTrades != null && recentTrades.Count > 0 && lookbackTrades > 0)
        {
            var recentN = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
            // The trades are counted again here, newest first. A null PnL counts as 0, which is
            // not a win.
            int wins = recentN.Count(t => (t.PnL ?? 0) > 0);
            result.Rationale.Add($"Recent bot trades used: {recentN.Count}, Wins: {wins}");
        }

        // The caller's list must also implement IReadOnlyList<TCandle>, as List<T> and arrays do;
        // otherwise this cast throws InvalidCastException.
        result.CandlesUsed = (IReadOnlyList<TCandle>)candles;

        return result;
    }
}
