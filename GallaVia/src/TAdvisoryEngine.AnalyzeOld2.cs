/*
 * Scores a symbol's latest candle from 50 upward or downward using EMA trend, MACD, RSI, recent
 * range position, the bot's past win rate and a market-state adjustment, then clamps the score to
 * 0–100. Hard gates on VWAP distance, sideways markets and extreme volatility can cancel a
 * proposed side. ATR-scaled multipliers, adjusted by ATR regime and market state, set stop-loss
 * and take-profit prices and their amounts for a position sized from the trade budget. The score,
 * or a calibrated version of it, drives an expected-value check that can downgrade the call to NO
 * TRADE. Every input and filter is recorded as rationale text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaVia;
using BridaVio.Advisory;
namespace BridaVio.Advisory;

public partial class TAdvisoryEngine
{
    /// <summary>
    /// The atr multipliers are base multiples of the current ATR for stop-loss and the two targets,
    /// and regime rules below rescale them. The tracker is optional: without it the market state
    /// comes from candles alone and the candle close is used as the current price.
    /// </summary>
    public TAdvisoryResult AnalyzeOld2(string symbol, string timeframe, IList<TCandle> candles, IList<TBotTrade> recentTrades, bool includeOpenPositions, int lookbackTrades, decimal btcTradeAmount, decimal btcTradePercent, TPriceTracker tracker = null, decimal atrSLmult = 1.2m, decimal atrTP1mult = 1.8m, decimal atrTP2mult = 3.0m)
    {
        // Sixty candles is the only length check, so the 200-period EMA can still be null at the
        // last index; the fallbacks below handle that.
        if (candles == null || candles.Count < 60)
            throw new ArgumentException("Not enough candles to analyze.");

        var closes = candles.Select(c => c.Close).ToList();
        var ema50 = EMA(closes, 50);
        var ema200 = EMA(closes, 200);
        var rsi = RSI(closes, 14);
        var atr = ATR(candles, 14);
        var macdTuple = MACD(closes, 12, 26, 9);

        int last = candles.Count - 1;
        var lastCandle = candles[last];
        decimal price = lastCandle.Close;

        decimal d50 = ema50[last] ?? price;
        decimal d200 = ema200[last] ?? price;
        decimal r = rsi[last] ?? 50m;
        decimal curAtr = atr[last] ?? (lastCandle.High - lastCandle.Low);
        decimal macd = macdTuple.Item1[last] ?? 0;
        decimal signal = macdTuple.Item2[last] ?? 0;
        decimal hist = macdTuple.Item3[last] ?? 0;
        decimal prevHist = last > 0 ? (macdTuple.Item3[last - 1] ?? 0) : 0;

        // ATR regime
        var nonNullAtr = atr.Where(a => a.HasValue).Select(a => a.Value).ToList();
        // Current ATR is compared with the average of all defined ATR values. For example, a
        // current ATR of 150 against a mean of 100 gives a ratio of 1.5, which is the high regime.
        decimal meanAtr = nonNullAtr.Count > 0 ? nonNullAtr.Average() : curAtr;
        decimal atrRatio = meanAtr > 0 ? (curAtr / meanAtr) : 1m;
        // The three flags split the ratio at 0.90 and 1.30 with no gap, so exactly one of them is
        // true.
        bool atrRisingRegime = atrRatio <= 0.90m;
        bool atrMidRegime = atrRatio > 0.90m && atrRatio <= 1.30m;
        bool atrHighRegime = atrRatio > 1.30m;

        // Market state
        var ms = TMarketStateEvaluator.Evaluate(candles, tracker, null);

        // ----- Volatility threshold -----
        decimal volThreshold = TVolatilityAnalyzer.ComputeVolatilityThreshold(candles, 14, 50, 0.6m, 0.4m, 0.5m, 3.0m);
        // The base threshold is computed from candles and then scaled for the timeframe string. It
        // feeds both the volatility-above-threshold flag and the extreme filter.
        volThreshold = TVolatilityAnalyzer.ApplyTimeframeMultiplier(volThreshold, timeframe);

        // ---------------------------
        // 4. Build scored condition for LONG/short entry (dynamic score, hard gates)
        // ---------------------------
        int score = 50;

        // Trend & momentum
        score += (d50 > d200) ? 10 : -10;
        score += (price > d50) ? 6 : -6;
        score += (macd > signal) ? 8 : -8;
        score += (hist > 0) ? 4 : -4;

        // RSI
        if (r >= 45 && r <= 65) score += 8;
        else if (r > 70 || r < 30) score -= 8;

        // Micro structure
        if (candles.Count >= 6)
        {
            // Only the last five candles form this range. A close above its midpoint adds 6 and a
            // close below it subtracts 6.
            decimal recentHigh = candles.Skip(candles.Count - 5).Max(c => c.High);
            decimal recentLow = candles.Skip(candles.Count - 5).Min(c => c.Low);
            decimal mid = (recentHigh + recentLow) / 2m;
            score += price > mid ? 6 : -6;
        }

        // Past behavior vs bot (FIFO)
        if (recentTrades != null && recentTrades.Count > 0)
        {
            var recent = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
            // The win rate comes from the full trade list with the lookback count. Above 0.55 adds
            // 4, below 0.45 subtracts 4, and the band in between leaves the score unchanged.
            decimal winRate = ComputeWinRateFIFO(recentTrades, lookbackTrades);
            if (recent.Count > 0)
            {
                if (winRate > 0.55m) score += 4;
                if (winRate < 0.45m) score -= 4;
            }
        }

        // Market-state adjustment
        score += ms.ScoreAdjustment;

        // Clamping keeps the score a valid 0–100 confidence. A fully bullish setup gives
        // 50+10+6+8+4+8+6+4 = 96 before the market-state adjustment, which can push it past 100.
        if (score > 100) score = 100;
        if (score < 0) score = 0;

        string trend = d50 > d200 ? "Bullish" : d50 < d200 ? "Bearish" : "Neutral";

        // Position and gate flags
        bool macdAlignedBull = macd > signal && hist > 0 && hist > Math.Abs(0.5m * prevHist);
        // The histogram must exceed half of the previous bar's magnitude. For example, with a
        // previous histogram of 0.4, 0.3 passes because 0.3 > 0.2.
        bool macdAlignedBear = macd < signal && hist < 0 && Math.Abs(hist) > Math.Abs(0.5m * prevHist);
        bool rsiOkForLong = r >= 50 && r <= 70;
        bool rsiOkForShort = r <= 50 && r >= 30;

        // Raw decisions (pre-gating)
        bool proposeLong = (score >= 65 && price >= d50 && d50 >= d200) && (macdAlignedBull && rsiOkForLong);
        bool proposeShort = (score <= 35 && price <= d50 && d50 <= d200) && (macdAlignedBear && rsiOkForShort);

        // VWAP extension filters (avoid chasing)
        decimal vwap = ms.VWAP_Final;
        // The distance is a signed percentage. Price 102 against VWAP 100 gives +2%, which is
        // under the 2.5% chase limit. When VWAP is 0 or less, the distance is 0 and no extension
        // filter fires.
        decimal distFromVWAP = vwap > 0 ? ((price - vwap) / vwap * 100m) : 0m;

        bool isExtendedAboveVWAP = vwap > 0 && distFromVWAP > 2.5m;
        bool isExtendedBelowVWAP = vwap > 0 && distFromVWAP < -2.5m;

        if (proposeLong && isExtendedAboveVWAP) proposeLong = false;
        if (proposeShort && isExtendedBelowVWAP) proposeShort = false;

        // ----- Regime filters -----
        if (atrRisingRegime && Math.Abs(distFromVWAP) < 1.2m && !ms.StableUp && !ms.StableDown) { proposeLong = false; proposeShort = false; }

        // A high ATR regime alone counts as above-threshold volatility, even when market-state
        // volatility is below the threshold.
        bool volatilityAboveThreshold = (ms.Vol_Final > volThreshold) || atrHighRegime;

        // Sideways requires no stable trend, no elevated volatility and price within 0.8% of VWAP.
        // Any of these conditions failing keeps the proposal alive.
        bool isSideways = !ms.StableUp && !ms.StableDown && !volatilityAboveThreshold && Math.Abs(distFromVWAP) < 0.8m;
        if (isSideways) { proposeLong = false; proposeShort = false; }

        // Extreme needs both a high ATR ratio and volatility more than 10% over the threshold.
        bool isExtreme = atrHighRegime && ms.Vol_Final > volThreshold * 1.10m;
        if (isExtreme) { proposeLong = false; proposeShort = false; }

        string recommendation;
        if (proposeLong) recommendation = "LONG";
        else if (proposeShort) recommendation = "SHORT";
        else recommendation = "NO TRADE";

        // ---------------------------
        // 5. Risk management based on ATR regime
        // ---------------------------
        decimal slMult = atrSLmult;
        decimal tp1Mult = atrTP1mult;
        decimal tp2Mult = atrTP2mult;

        // Regimes scale the base multipliers first, then the market-state clamp below bounds them.
        // Example: a base SL of 1.2 in the high regime becomes 2.04 and TP1 becomes 1.8×0.9 =
        // 1.62. The clamp then keeps max(2.04, 1.32) and min(1.62, 1.71).
        if (atrHighRegime)
        {
            slMult *= 1.70m;
            tp1Mult *= 0.90m;
            tp2Mult *= 0.90m;
        }
        else if (atrMidRegime)
        {
            slMult *= 1.30m;
            tp1Mult *= 0.95m;
            tp2Mult *= 0.95m;
        }
        else if (atrRisingRegime && ms.StableUp)
        {
            slMult *= 0.90m;
            tp1Mult *= 1.05m;
            tp2Mult *= 1.05m;
        }

        // Elevated volatility or a stable downtrend sets a floor of 1.1× base on the stop and caps
        // targets at 0.95× base. A stable uptrend does the reverse. This branch takes precedence.
        if (volatilityAboveThreshold || ms.StableDown)
        {
            slMult = Math.Max(slMult, atrSLmult * 1.10m);
            tp1Mult = Math.Min(tp1Mult, atrTP1mult * 0.95m);
            tp2Mult = Math.Min(tp2Mult, atrTP2mult * 0.95m);
        }
        else if (ms.StableUp)
        {
            slMult = Math.Min(slMult, atrSLmult * 0.95m);
            tp1Mult = Math.Max(tp1Mult, atrTP1mult * 1.05m);
            tp2Mult = Math.Max(tp2Mult, atrTP2mult * 1.05m);
        }

        decimal entry = price;
        decimal sl = 0m, tp1 = 0m, tp2 = 0m;

        // Levels are offsets of multiplier × ATR from the last close. Example: entry 100, ATR 2,
        // SL 2.04 gives a stop at 95.92 for a long; for a NO TRADE call all levels stay 0.
        if (recommendation == "LONG")
        {
            sl = entry - (slMult * curAtr);
            tp1 = entry + (tp1Mult * curAtr);
            tp2 = entry + (tp2Mult * curAtr);
        }
        else if (recommendation == "SHORT")
        {
            sl = entry + (slMult * curAtr);
            tp1 = entry - (tp1Mult * curAtr);
            tp2 = entry - (tp2Mult * curAtr);
        }

        // ---------------------------
        // 6. PnL & size
        // ---------------------------
        decimal currentPrice = tracker != null && tracker.GetCurrentPrice() > 0 ? tracker.GetCurrentPrice() : price;
        // PnL and win rate here come from a separate lookback helper priced at the tracker's price
        // when it is positive. These are the values reported, not the FIFO rate used in scoring.
        var (pnl, winRate2) = mComputePnLLookback(recentTrades, currentPrice);

        // The budget is converted to units at entry price and then scaled by the percent. Example:
        // 1000 at 50000 gives 0.02, and 50% gives a size of 0.01.
        decimal btcMaxTrade = entry > 0 ? (btcTradeAmount / entry) : 0m;
        decimal btcToTrade = btcMaxTrade * (btcTradePercent / 100m);

        // ---------------------------
        // 7. TP/SL expectations as % PnL and amounts
        // ---------------------------
        decimal atr1 = btcToTrade;
        bool isLong = recommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase);

        // The percentage is signed in the trade's direction. A stop therefore always yields a
        // negative value and targets a positive one, for both long and short.
        decimal? PctMoveAt(decimal? targetPrice)
        {
            if (targetPrice == null || entry <= 0m) return null;
            decimal raw = ((targetPrice.Value - entry) / entry) * 100m;
            return isLong ? raw : -raw;
        }

        decimal? tp1Amt = 0m, tp2Amt = 0m, slAmt = 0m;
        decimal? tpPl1 = 0m, tpPl2 = 0m, slPl = 0m;

        // Amounts are price distance × position size. They are signed the same way as the
        // percentages, so the stop amount is negative.
        if (recommendation != "NO TRADE" && atr1 > 0m)
        {
            tp1Amt = isLong ? (tp1 - entry) * atr1 : (entry - tp1) * atr1;
            tp2Amt = isLong ? (tp2 - entry) * atr1 : (entry - tp2) * atr1;
            slAmt = isLong ? (sl - entry) * atr1 : (entry - sl) * atr1;

            tpPl1 = PctMoveAt(tp1);
            tpPl2 = PctMoveAt(tp2);
            slPl = PctMoveAt(sl);
        }

        var result = new TAdvisoryResult
        {
            Symbol = symbol,
            Timeframe = timeframe,
            AsOf = lastCandle.Time,
            Trend = trend,
            Confidence = score,
            Recommendation = recommendation,
            Entry = entry,
            StopLoss = sl,
            TakeProfit1 = tp1,
            TakeProfit2 = tp2,
            TakeProfit1Amount = tp1Amt ?? 0,
            TakeProfit2Amount = tp2Amt ?? 0,
            StopLossAmount = slAmt ?? 0,
            TP1Pct = tpPl1 ?? 0,
            TP2Pct = tpPl2 ?? 0,
            SLPct = slPl ?? 0,
            BTCMaxTrade = btcMaxTrade,
            BTCToTrade = btcToTrade,
            Ema200 = d200,
            Ema50 = d50,
            VWAP = vwap,
            VWAPDistPct = distFromVWAP,
            Vol = ms.Vol_Final,
            VolThresholdLow = volThreshold,
            VolThresholdHigh = volThreshold * 1.5m,
            HasEntered = false,
            Rsi = r,
            Atr = curAtr,
            Pnl = pnl,
            WinRate = winRate2
        };

        // The calibrator is consulted only for an actual LONG or SHORT. Otherwise the raw score is
        // also reported as calibrated confidence.
        int effective = score;
        if (_calibrator != null && recommendation != "NO TRADE")
        {
            int cal = _calibrator.GetCalibratedConfidence(score, recommendation, timeframe);
            result.CalibratedConfidence = cal;
            effective = cal;
        }
        else
        {
            result.CalibratedConfidence = score;
        }

        // EV check
        if (recommendation != "NO TRADE" && atr1 > 0m && tp1Amt != 0m && slAmt != 0m)
        {
            // The confidence becomes a probability clamped to 0–1. Example: 70 gives 0.7, and with
            // a gain of 10 and a loss of 12, EV = 7 − 3.6 = 3.4, so the trade stands.
            // A calibrated value is already a win rate; the raw score is bullish, so a short wins
            // with 1 minus it.
            decimal pUp = Math.Min(Math.Max((decimal)effective / 100m, 0m), 1m);
            decimal pWin = (isLong || _calibrator != null) ? pUp : 1m - pUp;
            decimal gainAtTP1 = Math.Abs(tp1Amt ?? 0m);
            decimal lossAtSL = Math.Abs(slAmt ?? 0m);
            decimal ev = (pWin * gainAtTP1) - ((1m - pWin) * lossAtSL);

            result.ExpectedValue = ev;

            // Zero EV also rejects. Only the recommendation, amounts and percentages are reset;
            // the stop and target prices stay on the result. This message is added before the
            // indicator rationale lines.
            if (ev <= 0m)
            {
                result.Rationale.Add($"NO TRADE: Negative expected value (EV = {ev:F2}).");
                result.Recommendation = "NO TRADE";
                result.TakeProfit1Amount = 0m;
                result.TakeProfit2Amount = 0m;
                result.StopLossAmount = 0m;
                result.TP1Pct = 0m;
                result.TP2Pct = 0m;
                result.SLPct = 0m;
            }
        }

        // Rationale
        result.Rationale.Add($"EMA50 {(d50 > d200 ? ">" : "<")} EMA200 ({d50:N2} vs {d200:N2})");
        result.Rationale.Add($"Close {(price > d50 ? "above" : "below")} EMA50");
        result.Rationale.Add($"MACD {(macd > signal ? ">" : "<")} Signal ({macd:N3} vs {signal:N3}), Hist: {hist:N4}");
        result.Rationale.Add($"RSI14 = {r:F1}");
        result.Rationale.Add($"ATR14 = {curAtr:F2}");
        // A ratio at or below 0.90 is printed as LOW, matching the atrRisingRegime flag.
        result.Rationale.Add($"ATR regime ratio = {atrRatio:F2} → {(atrHighRegime ? "HIGH" : atrMidRegime ? "MID" : "LOW")}");
        result.Rationale.Add($"Volatility Threshold ({timeframe}): {volThreshold:F2}");
        result.Rationale.Add($"Recent PnL (lookback): {result.Pnl:F2}");
        result.Rationale.Add($"Win Rate: {result.WinRate:N1}%");

        // MarketState insights
        result.Rationale.Add($"VWAP (Candles): {ms.VWAP_Candles:N2}{(tracker != null ? $" | VWAP (Tracker): {ms.VWAP_Tracker:N2}" : string.Empty)}");
        result.Rationale.Add($"Volatility (Candles): {ms.Vol_Candles:F2}{(tracker != null ? $" | Volatility (Tracker): {ms.Vol_Tracker:F2}" : string.Empty)}");
        if (ms.StableUp) result.Rationale.Add("Trend: Stable Uptrend");
        else if (ms.StableDown) result.Rationale.Add("Trend: Stable Downtrend");
        else result.Rationale.Add("Trend: Unstable / Sideways");
        result.Rationale.Add($"Final VWAP: {ms.VWAP_Final:N2} ({(price >= ms.VWAP_Final ? "price above VWAP" : "price below VWAP")}) | Dist from VWAP: {distFromVWAP:F2}%");
        result.Rationale.Add($"Final Volatility: {ms.Vol_Final:F2}");
        result.Rationale.Add("Market Summary → " + ms.Summary);

        // Filter explanations
        if (isSideways) result.Rationale.Add("Filter: Sideways regime – skipping trade.");
        // Extension messages appear whenever price is stretched past 2.5%, even if no trade on
        // that side was proposed.
        if (isExtendedAboveVWAP) result.Rationale.Add("Filter: Long blocked – price too extended above VWAP.");
        if (isExtendedBelowVWAP) result.Rationale.Add("Filter: Short blocked – price too extended below VWAP.");
        if (isExtreme) result.Rationale.Add("Filter: Extreme volatility (ATR high + Vol high) – skipping trade.");

        // Bot trades snapshot
        if (recentTrades != null && recentTrades.Count > 0)
        {
            // The snapshot recounts wins directly from PnL sign, treating a null PnL as zero, so
            // it can differ from the FIFO win rate used in scoring.
            var recent = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
            int wins = recent.Count(t => (t.PnL ?? 0) > 0m);
            result.Rationale.Add($"Recent bot trades: {recent.Count}, Wins: {wins}");

            // The candle list is attached only when recent trades exist.
            result.CandlesUsed = (IReadOnlyList<TCandle>)candles;
        }

        return result;
    }
}
