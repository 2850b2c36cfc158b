/*
 * Computes one trade advisory for the newest candle. Indicator series are built from closes and
 * candles, and their last values feed a 0–100 bullish score. That score and the market-state flags
 * from TMarketStateEvaluator then decide LONG, SHORT or NO TRADE through a chain of vetoes. The
 * chosen side gets ATR-scaled stop-loss and take-profit prices, which are widened if price touched
 * the stop zone lately, and coin quantity, dollar outcomes and percent moves are derived from
 * them. An expected-value check may still turn the result into NO TRADE, after which the rationale
 * text and direction-aware confidence are filled in on the returned TAdvisoryResult.
 */
using BridaVio.Advisory;
using System;
using System.Collections.Generic;
using System.Linq;
namespace BridaVio.Advisory;

public partial class TAdvisoryEngine
{
    /// <summary>
    /// Throws ArgumentException when candles is null or holds fewer than 60 entries. The three
    /// multipliers are in ATR units, so with the defaults a LONG at 60000 with ATR 500 starts at SL
    /// 59400, TP1 60900 and TP2 61500 before any regime adjustment.
    /// </summary>
    public TAdvisoryResult AnalyzeOld4(
       string symbol,
       string timeframe,
       IList<TCandle> candles,
       IList<TBotTrade> recentTrades,
       bool includeOpenPositions,
       int lookbackTrades,
       decimal btcTradeAmount,
       decimal btcTradePercent,
       GallaVia.TAdvisoryModelType modelType,
       GallaVia.TPriceTracker tracker = null,
       decimal atrSLmult = 1.2m,
       decimal atrTP1mult = 1.8m,
       decimal atrTP2mult = 3.0m)
    {
        // ---------- 1) Guardrails ----------
        if (candles == null || candles.Count < 60)
            throw new ArgumentException("Not enough candles to analyze.");

        // Every indicator list is read with the candle index, so index i below takes each series'
        // value for the newest candle.
        var closes = candles.Select(c => c.Close).ToList();
        var ema50List  = EMA(closes, 50);
        var ema200List = EMA(closes, 200);
        var rsiList    = RSI(closes, 14);
        var atrList    = ATR(candles, 14);
        var macdTuple  = MACD(closes, 12, 26, 9);

        // i is the newest candle, and every decision is made as of its close.
        int i  = candles.Count - 1;
        var last = candles[i];

        // ---------- 2) Pull basic metrics ----------
        decimal price    = last.Close;
        // Null indicator values fall back to neutral readings: price for both EMAs, so comparisons
        // against price see them as equal, RSI 50, the last candle's high-low range for ATR, and
        // zero for the MACD parts.
        decimal ema50    = ema50List[i]  ?? price;
        decimal ema200   = ema200List[i] ?? price;
        decimal rsi      = rsiList[i]    ?? 50m;
        decimal atr      = atrList[i]    ?? (last.High - last.Low);
        decimal macdLine = macdTuple.Item1[i] ?? 0m;
        decimal macdSig  = macdTuple.Item2[i] ?? 0m;
        decimal macdHist = macdTuple.Item3[i] ?? 0m;
        // The previous histogram bar is kept so the base signals can require momentum that has not
        // faded by more than half.
        decimal macdHistPrev = (i > 0) ? (macdTuple.Item3[i - 1] ?? 0m) : 0m;

        // ATR regime
        var atrVals = atrList.Where(a => a.HasValue).Select(a => a.Value).ToList();
        // atrRatio compares the current ATR with the mean of every available ATR value in the
        // window. For example, ATR 150 over an average of 100 gives 1.5, which counts as high
        // volatility. With no usable average the ratio is 1.
        decimal atrAvg = atrVals.Count > 0 ? atrVals.Average() : atr;
        decimal atrRatio = atrAvg > 0 ? atr / atrAvg : 1m;

        // The three bands cover every ratio without overlap: up to 0.9 is low, above 0.9 up to 1.3
        // is mid, and above 1.3 is high.
        bool isLowVol = atrRatio <= 0.9m;
        bool isMidVol = atrRatio > 0.9m && atrRatio <= 1.3m;
        bool isHighVol = atrRatio > 1.3m;

        // ---------- 2.5) Market state ----------
        var snapshot = Advisory.TMarketStateEvaluator.Evaluate(candles, tracker, null);

        // StableUp and StableDown steer nearly every later filter and the SL/TP multipliers.
        // Wherever both flags could apply, StableUp is checked first.
        bool stableUp = snapshot.StableUp;
        bool stableDown = snapshot.StableDown;

        // Volatility threshold by timeframe
        decimal volThreshold = TVolatilityAnalyzer.ComputeVolatilityThreshold(candles, 14, 50, 0.60m, 0.40m, 0.5m, 3.0m);
        // The timeframe-adjusted threshold is compared with the snapshot's final volatility
        // further down, while the 1.5× high threshold is only reported in the result.
        volThreshold = TVolatilityAnalyzer.ApplyTimeframeMultiplier(volThreshold, timeframe);
        decimal volThresholdHigh = volThreshold * 1.5m;

        // ---------- 3) Trend score ----------
        int score = 50;

        // The score starts at 50 and each check adds or subtracts a fixed weight. Fully bullish
        // readings reach 50+10+6+8+4+8+6 = 92 and fully bearish ones reach 8, before the
        // bot-performance and market-state adjustments.
        score += (ema50 > ema200) ? 10 : -10;
        score += (price > ema50) ? + 6 : -6;
        score += (macdLine > macdSig) ? + 8 : -8;
        score += (macdHist > 0) ? 4 : -4;

        // Only an RSI from 50 to 65 inclusive earns points; every other value, including 66 to 70,
        // takes 8 off.
        if (rsi >= 50 && rsi <= 65) score += 8;
        else if (rsi > 70 || rsi < 30) score -= 8;
        else score -= 8;

        // Compares the close with the midpoint of the high-low range of the last five candles,
        // which include the current one.
        if (candles.Count >= 6)
        {
            var lastN = candles.Skip(candles.Count - 5).ToList();
            decimal rangeHigh = lastN.Max(c => c.High);
            decimal rangeLow = lastN.Min(c => c.Low);
            score += (price > (rangeHigh + rangeLow) / 2m) ? 6 : -6;
        }

        // bot performance filter
        if (recentTrades != null && recentTrades.Count > 0)
        {
            // latest only gates the adjustment on having at least one trade; the win rate itself
            // comes from ComputeWinRateFIFO over the same lookback.
            var latest = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
            decimal fifoWinRate = ComputeWinRateFIFO(recentTrades, lookbackTrades);

            if (latest.Count > 0)
            {
                // Past bot performance moves the score only when it agrees with the market state.
                // A win rate above 0.55 in a stable uptrend adds 4, and one below 0.45 in a stable
                // downtrend subtracts 4.
                if (fifoWinRate > 0.55m && stableUp) score += 4;
                if (fifoWinRate < 0.45m && stableDown) score -= 4;
            }
        }

        // market-state score adjustment
        score += snapshot.ScoreAdjustment;

        // Clamped after the market-state adjustment so the score stays within 0 to 100, which the
        // confidence inversion and the EV bonus rely on.
        if (score > 100) score = 100;
        if (score < 0)   score = 0;

        // ---------- 4) Trend label ----------
        string trend = ema50 > ema200 ? "Bullish" : ema50 < ema200 ? "Bearish" : "Neutral";

        // ---------- 5) Base-model signals ----------
        bool baseBull =
            macdLine > macdSig && macdHist > 0 && macdHist > Math.Abs(0.5m * macdHistPrev);

        // Each base signal needs MACD on the matching side of its signal line, a histogram on the
        // matching side of zero, and a histogram at least half the size of the previous bar. For
        // example, a previous bar of 10 with a current bar of 4 fails, while a current bar of 6
        // passes.
        bool baseBear =
            macdLine < macdSig && macdHist < 0 && Math.Abs(macdHist) > Math.Abs(0.5m * macdHistPrev);

        bool rsiBullOk = rsi >= 50m && rsi <= 70m;
        bool rsiBearOk = rsi <= 50m && rsi >= 20m;
        // Any RSI of 15 or more with a score above 30 also counts as acceptable for shorts, which
        // extends the 20–50 band.
        if (rsi >= 15m && score > 30)
            rsiBearOk = true;

        int longScoreStableUp = 60;
        int shortScoreStableDown = 50;

        // A long needs a score of 65 or more (60 in a stable uptrend) with price, EMA50 and EMA200 stacked upward. A short
        // needs a score of 50 or less with the stack reversed. Either side also needs its MACD
        // signal or an acceptable RSI.
        bool condLong = score >= (stableUp ? longScoreStableUp : 65) && price >= ema50 && ema50 >= ema200 && (baseBull || rsiBullOk);
        bool condShort = score <= 50 && price <= ema50 && ema50 <= ema200 && (baseBear || rsiBearOk);

        bool longOk = false;
        bool shortOk = false;

        // A stable uptrend applies a bar of 60, a stable downtrend blocks longs, and otherwise the
        // bar is 65.
        if (condLong)
        {
            if (stableUp)
                longOk = score >= longScoreStableUp;
            else if (stableDown)
                longOk = false;
            else
                longOk = score >= 65;
        }

        // For shorts, a stable downtrend accepts any score up to 50, a stable uptrend blocks them,
        // and an unstable market needs 35 or less. A score of 45, for example, passes only in a
        // stable downtrend.
        if (condShort)
        {
            if (stableDown)
                shortOk = score <= shortScoreStableDown;
            else if (stableUp)
                shortOk = false;
            else
                shortOk = score <= 35;
        }

        // Moderate/Risk: base conditions are enough, later filters don't veto
        bool relaxed = false;
        // Moderate and Risk models accept whichever base condition holds and set relaxed. That
        // flag later lets the VWAP, quiet-market, sideways and extreme-volatility checks pass over
        // this decision. relaxed stays false when neither base condition holds.
        if (modelType == GallaVia.TAdvisoryModelType.Moderate || modelType == GallaVia.TAdvisoryModelType.Risk)
        {
            if (condLong || condShort)
            {
                if (condLong && !longOk)
                    longOk = true;
                if (condShort && !shortOk)
                    shortOk = true;
                relaxed = true;
            }
        }

        //************ VWAP METRICS ************/
        decimal vwapDistPct = snapshot.VWAP_Final > 0m
            ? ((price - snapshot.VWAP_Final) / snapshot.VWAP_Final) * 100m   // >0 = above VWAP, <0 = below VWAP
            : 0m;

        // A price more than 3% above the final VWAP blocks a long, and more than 3% below blocks a
        // short. A VWAP of zero disables both checks.
        bool rejectVWAP_ForLong = snapshot.VWAP_Final > 0m && vwapDistPct > 3m;
        bool rejectVWAP_ForShort = snapshot.VWAP_Final > 0m && vwapDistPct < -3m;

        // Assigning relaxed keeps the side for a relaxed model and clears it otherwise.
        if (longOk && rejectVWAP_ForLong)
            longOk = relaxed;
        if (shortOk && rejectVWAP_ForShort)
            shortOk = relaxed;

        // Quiet market close to VWAP without a stable trend
        if (isLowVol && Math.Abs(vwapDistPct) < 1.2m && !stableUp && !stableDown && !relaxed)
        {
            longOk = false;
            shortOk = false;
        }

        // Volatility counts as elevated when the snapshot volatility exceeds the timeframe
        // threshold or the ATR regime is high. This flag also sets the SL/TP floors and caps
        // later.
        bool volElevated = snapshot.Vol_Final > volThreshold || isHighVol;
        // Sideways means no stable trend, no elevated volatility and a price within 0.8% of VWAP.
        bool sideways = !stableUp && !stableDown && !volElevated && Math.Abs(vwapDistPct) < 0.8m;
        if (sideways && !relaxed)
        {
            longOk = false;
            shortOk = false;
        }

        // Extreme volatility needs both a high ATR regime and snapshot volatility more than 10%
        // over the threshold.
        bool extremeVol = isHighVol && snapshot.Vol_Final > volThreshold * 1.1m;
        if (extremeVol && !relaxed)
        {
            longOk = false;
            shortOk = false;
        }

        // ---------- 7) Final decision ----------
        string rec;

        // Long takes precedence when both sides survive the filters.
        if (longOk)
            rec = "LONG";
        else if (shortOk)
            rec = "SHORT";
        else
            rec = "NO TRADE";

        // ---------- 8) SL / TP with "SL-touched-recently" risk filter ----------
        // 1) Static SL/TP from ATR + current regime
        decimal effectiveSlMult = atrSLmult;
        // The multipliers first follow the ATR regime; the low-volatility tightening applies only
        // in a stable uptrend.
        decimal effectiveTp1Mult = atrTP1mult;
        decimal effectiveTp2Mult = atrTP2mult;

        if (isHighVol)
        {
            // ⚡ High-vol regime → use wider SL, slightly closer targets
            effectiveSlMult = atrSLmult * 1.7m;  // wider
            // With the defaults, high volatility gives SL 2.04, TP1 1.62 and TP2 2.7 ATR, so TP1
            // sits closer to entry than SL.
            effectiveTp1Mult = atrTP1mult * 0.90m; // slightly closer
            effectiveTp2Mult = atrTP2mult * 0.90m; // slightly closer
        }
        else if (isMidVol)
        {
            effectiveSlMult = atrSLmult * 1.30m;      // wider SL
            effectiveTp1Mult = atrTP1mult * 0.95m;    // slightly closer TP
            effectiveTp2Mult = atrTP2mult * 0.95m;    // slightly closer TP
        }
        else if (isLowVol && stableUp)
        {
            effectiveSlMult = atrSLmult * 0.90m;
            effectiveTp1Mult = atrTP1mult * 1.05m;
            effectiveTp2Mult = atrTP2mult * 1.05m;
        }

        // This second pass sets floors and caps relative to the base multipliers instead of
        // overwriting them. Under elevated volatility or a stable downtrend, SL is at least 1.1×
        // base and the targets at most 0.95× base. Otherwise, in a stable uptrend, SL is at most
        // 0.95× base and the targets at least 1.05× base. For example, the mid regime with
        // defaults keeps SL 1.56, TP1 1.71 and TP2 2.85 ATR.
        if (volElevated || stableDown)
        {
            effectiveSlMult = Math.Max(effectiveSlMult, atrSLmult * 1.10m);      // at least a bit wider SL
            effectiveTp1Mult = Math.Min(effectiveTp1Mult, atrTP1mult * 0.95m);   // at most slightly closer TP
            effectiveTp2Mult = Math.Min(effectiveTp2Mult, atrTP2mult * 0.95m);
        }
        else if (stableUp)
        {
            effectiveSlMult = Math.Min(effectiveSlMult, atrSLmult * 0.95m);
            effectiveTp1Mult = Math.Max(effectiveTp1Mult, atrTP1mult * 1.05m);
            effectiveTp2Mult = Math.Max(effectiveTp2Mult, atrTP2mult * 1.05m);
        }

        // Entry is always the last close, even when a tracker supplies a live price for the PnL
        // step.
        decimal entry = price;

        // 2) Initial static SL/TP (may be none if NO TRADE)
        decimal sl = 0, tp1 = 0, tp2 = 0;

        if (rec == "LONG")
        {
            // A long stops below entry and targets above it, and a short mirrors this. A
            // high-volatility long at 60000 with ATR 500 gives SL 58980, TP1 60810 and TP2 61350.
            sl = entry - effectiveSlMult * atr;
            tp1 = entry + effectiveTp1Mult * atr;
            tp2 = entry + effectiveTp2Mult * atr;
        }
        else if (rec == "SHORT")
        {
            sl = entry + effectiveSlMult * atr;
            tp1 = entry - effectiveTp1Mult * atr;
            tp2 = entry - effectiveTp2Mult * atr;
        }

        // 3) Look-back: how long since price last touched SL zone
        TimeSpan? minutesSinceSlTouch = null;
        bool slTouchedRecently = false;

        // NO TRADE leaves sl at zero, so the touch scan runs only for a chosen side.
        if (rec != "NO TRADE" && sl != 0)
        {
            bool isLongSide = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);

            // Looks up to 90 minutes back from the last candle's time for the most recent touch of
            // SL, within a tolerance of 0.001. A touch less than 10 minutes old counts as recent.
            TimeSpan lookbackWindow = TimeSpan.FromMinutes(90);   // how far back to scan
            TimeSpan recentTouchThreshold = TimeSpan.FromMinutes(10);    // “recently” = last 10 minutes

            decimal slTolerance = 0.001m;
            decimal slBufferAtrFrac = 0.5m;

            minutesSinceSlTouch = TimeSinceLastLevelTouch(
                candles,
                last.Time,
                sl,                 // target level = SL we want to protect
                isLongSide,
                slTolerance,
                lookbackWindow);

            // Was SL touched within last 10 minutes?
            if (minutesSinceSlTouch.HasValue &&
                minutesSinceSlTouch.Value < recentTouchThreshold)
            {
                // In the high-volatility long above with ATR 500, the buffer is 250. SL moves to
                // 60000 − (1020 + 250) = 58730, so newRisk is 1270.
                slTouchedRecently = true;

                // 1) Widen SL by half an ATR → give more room for volatility
                decimal buffer = slBufferAtrFrac * atr;

                if (isLongSide)
                    sl = entry - (effectiveSlMult * atr + buffer);
                else
                    sl = entry + (effectiveSlMult * atr + buffer);

                // 2) Recalculate TP1/TP2 based on new SL distance so that
                //    reward/risk ratio (tp1Mult / slMult etc.) stays consistent.

                decimal newRisk = Math.Abs(entry - sl);
                // The targets keep their ratio to the SL multiplier, so TP1 = 1270 × 1.62/2.04 ≈
                // 1008.5 above entry and TP2 ≈ 1680.9 above entry. The fallback scales apply only
                // when the SL multiplier is not positive.
                decimal tp1Scale = (effectiveSlMult > 0) ? (effectiveTp1Mult / effectiveSlMult) : 1.0m;
                decimal tp2Scale = (effectiveSlMult > 0) ? (effectiveTp2Mult / effectiveSlMult) : 2.0m;

                if (isLongSide)
                {
                    tp1 = entry + newRisk * tp1Scale;
                    tp2 = entry + newRisk * tp2Scale;
                }
                else
                {
                    tp1 = entry - newRisk * tp1Scale;
                    tp2 = entry - newRisk * tp2Scale;
                }

                // 3) Slightly reduce confidence because the level has been “poked” recently
                score = isLongSide ? Math.Max(score - 5, 0) : Math.Min(score + 5, 100);
            }
        }

        // ---------- 9) PnL & Win Rate ----------
        decimal buyPrice = tracker != null && tracker.GetCurrentPrice() > 0
            ? tracker.GetCurrentPrice()
            : price;

        // buyPrice prefers a positive tracker price and otherwise uses the last close. It feeds
        // only the PnL lookback, not the entry or the targets.
        var (pnlEstimate, winRate) = mComputePnLLookback(recentTrades, buyPrice);

        // ---------- 10) BTC quantities ----------
        decimal btcMaxTrade = entry > 0 ? (btcTradeAmount / entry) : 0;
        // btcTradeAmount is divided by entry to get the coin quantity it buys, then scaled by the
        // percent. For example, 1000 at 50000 gives 0.02, and 50% of that trades 0.01.
        decimal btcToTrade = btcMaxTrade * (btcTradePercent / 100m);

        // ---------- 10.2) Percent-move helper ----------
        bool isLong = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);

        // A local function that captures entry and isLong. The sign is flipped for shorts so a
        // favourable move is positive and a stop is negative; a long SL at 58980 from 60000 gives
        // −1.7.
        decimal? PctMoveAt(decimal? targetPrice)
        {
            if (targetPrice == null || entry <= 0m) return null;
            // Percent move from entry to the target, in the direction of the trade.
            decimal raw = ((targetPrice.Value - entry) / entry) * 100m;
            return isLong ? raw : -raw;
        }

        // ---------- 10.3) Dollar outcomes at TP / SL ----------
        // amount = (target − entry) × coinQty, in the direction of the trade. Negative = loss.
        decimal coinQty = btcToTrade;
        // The outcomes stay zero for NO TRADE or a zero quantity, which also keeps the EV filter
        // from running.
        decimal tp1Amount = 0m, tp2Amount = 0m, slAmount = 0m;
        decimal? tp1Pct = 0m, tp2Pct = 0m, slPct = 0m;

        if (rec != "NO TRADE" && coinQty > 0m)
        {
            // Signed by trade side, so the target amounts come out positive and the stop amount
            // negative.
            tp1Amount = isLong ? (tp1 - entry) * coinQty : (entry - tp1) * coinQty;
            tp2Amount = isLong ? (tp2 - entry) * coinQty : (entry - tp2) * coinQty;
            slAmount = isLong ? (sl - entry) * coinQty : (entry - sl) * coinQty;
            tp1Pct = PctMoveAt(tp1);
            tp2Pct = PctMoveAt(tp2);
            slPct = PctMoveAt(sl);
        }

        // The result is built before the EV filter, so that filter can overwrite Recommendation
        // and zero the outcomes while the SL and TP prices stay in place.
        TAdvisoryResult result = new TAdvisoryResult
        {
            Symbol = symbol,
            Timeframe = timeframe,
            AsOf = last.Time,
            Trend = trend,
            Confidence = score,
            Recommendation = rec,
            Entry = entry,
            StopLoss = sl,
            TakeProfit1 = tp1,
            TakeProfit2 = tp2,

            TakeProfit1Amount = tp1Amount,
            TakeProfit2Amount = tp2Amount,
            StopLossAmount = slAmount,
            TP1Pct = tp1Pct ?? 0m,
            TP2Pct = tp2Pct ?? 0m,
            SLPct = slPct ?? 0m,

            BTCMaxTrade = btcMaxTrade,
            BTCToTrade = btcToTrade,
            Ema200 = ema200,
            Ema50 = ema50,
            VWAP = snapshot.VWAP_Final,
            VWAPDistPct = vwapDistPct,
            Vol = snapshot.Vol_Final,
            VolThresholdLow = volThreshold,
            VolThresholdHigh = volThresholdHigh,

            HasEntered = false,
            Rsi = rsi,
            Atr = atr,

            Pnl = pnlEstimate,
            WinRate = winRate,
        };

        // ---------- 10.5) EV filter (Expected Value) ----------
        // Reject trades where EV <= 0 or R:R is poor, even if direction is "OK".
        // EV uses indicator confidence (score) + R:R as proxies for win probability.
        if (rec != "NO TRADE" && coinQty > decimal.Zero && result.TakeProfit1Amount != decimal.Zero && result.StopLossAmount != decimal.Zero)
        {
            // Both amounts use the same coin quantity, so rr equals TP1 distance over SL distance.
            // With the default multipliers that is 1.8/1.2 = 1.5 in the plain low regime,
            // 1.71/1.56 ≈ 1.096 in the mid regime, and 1.62/2.04 ≈ 0.79 in the high regime.
            decimal profitAmt = Math.Abs(result.TakeProfit1Amount);
            decimal lossAmt = Math.Abs(result.StopLossAmount);

            if (lossAmt <= decimal.Zero)
            {
                result.ExpectedValue = decimal.Zero;
            }
            else
            {
                // R:R = potential profit / potential loss
                decimal rr = profitAmt / lossAmt;

                // Base win probability ~0.50 + nudge from confidence
                decimal baseP = 0.50m;
                decimal confBonus = 0m;
                if (rec.Equals("LONG", StringComparison.OrdinalIgnoreCase))
                {
                    // Only scores beyond the side's threshold add probability. A LONG scoring 80
                    // and a SHORT scoring 20 both get 0.15, so p = 0.65. The score here already
                    // includes any SL-touch penalty.
                    confBonus = Math.Max((decimal)score - 65m, 0m) / 100m;
                }
                else if (rec.Equals("SHORT", StringComparison.OrdinalIgnoreCase))
                {
                    confBonus = Math.Max(35m - (decimal)score, 0m) / 100m;
                }

                // The clamp keeps p between 0.50 and 0.70, so scores above 85 for longs or below
                // 15 for shorts add nothing more.
                decimal winProb = baseP + confBonus; // capped to [0.50, 0.70]
                if (winProb < 0.50m) winProb = 0.50m;
                if (winProb > 0.70m) winProb = 0.70m;

                // For example, p 0.65 with a profit of 15 and a loss of 10 gives EV = 0.65×15 −
                // 0.35×10 = 6.25, and R:R 1.5 passes.
                decimal ev = (winProb * profitAmt) - ((1m - winProb) * lossAmt);
                result.ExpectedValue = ev;

                // Reject conditions
                if (ev <= decimal.Zero || rr < 1.10m)
                {
                    result.Rationale.Add($"NO TRADE: EV <= 0 or poor R:R. EV = {ev:F2}, p≈{winProb:P0}, R:R={rr:F2}.");

                    // A rejection changes the recommendation and zeroes the amounts and percents,
                    // but StopLoss, the TakeProfit prices and ExpectedValue keep their values.
                    result.Recommendation = "NO TRADE";
                    result.TakeProfit1Amount = decimal.Zero;
                    result.TakeProfit2Amount = decimal.Zero;
                    result.StopLossAmount = decimal.Zero;
                    result.TP1Pct = decimal.Zero;
                    result.TP2Pct = decimal.Zero;
                    result.SLPct = decimal.Zero;
                }
                else
                {
                    result.Rationale.Add($"EV filter OK: EV = {ev:F2}, p≈{winProb:P0}, R:R={rr:F2}.");
                }
            }
        }

        // ---------- 11) Rationale ----------
        result.Rationale.Add($"EMA50 {(ema50 > ema200 ? ">" : "<")} EMA200 ({ema50:N2} vs {ema200:N2})");
        // Equal EMAs print as "<" in the line above, and a close equal to EMA50 prints as "below"
        // here.
        result.Rationale.Add($"Close {(price > ema50 ? "above" : "below")} EMA50");
        result.Rationale.Add($"MACD {(macdLine > macdSig ? ">" : "<")} Signal ({macdLine:N3} vs {macdSig:N3}), Hist: {macdHist:N4}");
        result.Rationale.Add($"RSI14 = {rsi:F1}");
        result.Rationale.Add($"ATR14 = {atr:F2}");
        // The label follows the same bands as the regime flags, so LOW covers every ratio up to
        // 0.9.
        result.Rationale.Add($"ATR regime ratio = {atrRatio:F2} → {(isHighVol ? "HIGH" : (isMidVol ? "MID" : "LOW"))}");
        result.Rationale.Add($"Volatility Threshold ({timeframe}): {volThreshold:F2}");
        result.Rationale.Add($"Recent PnL (lookback): {result.Pnl:F2}");
        result.Rationale.Add($"Win Rate: {result.WinRate:N1}%");

        // The tracker-derived VWAP and volatility are shown only when a tracker was passed.
        result.Rationale.Add(
            $"VWAP (Candles): {snapshot.VWAP_Candles:N2}" +
            (tracker != null ? $" | VWAP (Tracker): {snapshot.VWAP_Tracker:N2}" : string.Empty));

        result.Rationale.Add(
            $"Volatility (Candles): {snapshot.Vol_Candles:F2}" +
            (tracker != null ? $" | Volatility (Tracker): {snapshot.Vol_Tracker:F2}" : string.Empty));

        if (stableUp) result.Rationale.Add("Trend: Stable Uptrend");
        else if (stableDown) result.Rationale.Add("Trend: Stable Downtrend");
        else result.Rationale.Add("Trend: Unstable / Sideways");

        result.Rationale.Add(
            $"Final VWAP: {(snapshot.VWAP_Final):N2} " +
            $"({(price >= snapshot.VWAP_Final ? "price above VWAP" : "price below VWAP")}) " +
            $"| Dist from VWAP: {vwapDistPct:F2}%");

        result.Rationale.Add($"Final Volatility: {snapshot.Vol_Final:F2}");
        result.Rationale.Add("Market Summary → " + snapshot.Summary);

        // These filter notes are added whenever their condition held, even if a relaxed model or
        // an earlier veto meant the filter did not change the outcome.
        if (sideways)
            result.Rationale.Add("Filter: Sideways regime – skipping trade.");
        if (rejectVWAP_ForLong)
            result.Rationale.Add("Filter: Long blocked – price too extended above VWAP.");
        if (rejectVWAP_ForShort)
            result.Rationale.Add("Filter: Short blocked – price too extended below VWAP.");
        if (extremeVol)
            result.Rationale.Add("Filter: Extreme volatility (ATR high + Vol high) – skipping trade.");

        // SL / TP risk-filter info
        if (rec != "NO TRADE")
        {
            // Keyed on rec, the decision made before the EV filter, so a trade rejected there
            // still reports its SL-touch scan.
            if (minutesSinceSlTouch.HasValue)
                result.Rationale.Add($"SL zone last touched {minutesSinceSlTouch.Value.TotalMinutes:F1} minutes ago.");
            else
                result.Rationale.Add("SL zone not visited in the recent lookback window.");

            if (slTouchedRecently)
                result.Rationale.Add("Risk filter: SL level touched very recently – SL widened, TP1/TP2 rescaled, confidence slightly reduced.");
        }

        // ---------- 12) Confidence (direction-aware) ----------
        // SHORT → bear certainty = 100 − bull score
        if (rec.ToLower() == "short")
        {
            // Also keyed on rec, so a SHORT rejected by the EV filter still has its confidence
            // inverted; a bullish score of 20 becomes 80.
            result.Confidence = 100 - result.Confidence;
        }

        if (recentTrades != null && recentTrades.Count > 0)
        {
            // Takes the same latest-trades slice as the score filter, and counts a trade as a win
            // only if its PnL is positive; a null PnL does not count.
            var latest = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
            int wins = latest.Count(t => (t.PnL ?? 0m) > 0);

            result.Rationale.Add($"Recent bot trades: {latest.Count}, Wins: {wins}");

            // CandlesUsed is set only when recent trades exist. The cast requires candles to also
            // implement IReadOnlyList<TCandle>, as List<T> and arrays do, or it throws
            // InvalidCastException.
            result.CandlesUsed = (IReadOnlyList<TCandle>)candles;
        }

        return result;
    }

}
