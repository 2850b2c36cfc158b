/*
 * Turns a candle series into a LONG, SHORT or NO TRADE advisory with price levels, trade size and
 * an explanation list. Analyzeold3 computes EMA, RSI, ATR and MACD series and reads their last
 * values. It builds a clamped confidence score and combines it with the indicator conditions to
 * pick a direction. A VWAP/volatility snapshot then filters that direction and shapes the ATR
 * multipliers used for stop and targets. A negative expected value (EV), weighted by the
 * calibrated confidence, downgrades the call, and a rationale is assembled last, so the ordering
 * of these stages matters.
 */
using GallaVia;
using BridaVio.Advisory;
using System;
using System.Collections.Generic;
using System.Linq;
namespace BridaVio.Advisory;

public partial class TAdvisoryEngine
{
        /// <summary>
        /// Needs at least 60 candles, ordered oldest to newest, with the last one treated as the
        /// current completed bar. Throws ArgumentException otherwise. atrSLmult, atrTP1mult and
        /// atrTP2mult are ATR multiples that are later scaled by the volatility regime.
        /// </summary>
        public TAdvisoryResult Analyzeold3(
		   string symbol, string timeframe, IList<TCandle> candles,
		   IList<TBotTrade> recentTrades,
		   bool includeOpenPositions, int lookbackTrades,
		   decimal btcTradeAmount, decimal btcTradePercent, GallaVia.TPriceTracker tracker = null, decimal atrSLmult = 1.2m, decimal atrTP1mult = 1.8m, decimal atrTP2mult = 3.0m)
        {
            if (candles == null || candles.Count < 60)
                throw new ArgumentException("Not enough candles to analyze.");

            // ----- Индикаторы для всех свечей -----
            var closes = candles.Select(c => c.Close).ToList();
            var ema50Series = EMA(closes, 50);
            var ema200Series = EMA(closes, 200);
            var rsi14Series = RSI(closes, 14);
            var atr14Series = ATR(candles, 14);
            var macd = MACD(closes, 12, 26, 9);

            // Текущая (последняя завершённая) свеча
            int lastIdx = candles.Count - 1;
            var last = candles[lastIdx];
            decimal close = last.Close;

            decimal ema50 = ema50Series[lastIdx] ?? close;
            decimal ema200 = ema200Series[lastIdx] ?? close;
            decimal rsi = rsi14Series[lastIdx] ?? 50m;
            decimal atr = atr14Series[lastIdx] ?? (last.High - last.Low);
            decimal macd_line = macd.Item1[lastIdx] ?? 0m;
            decimal signal_line = macd.Item2[lastIdx] ?? 0m;
            decimal hist = macd.Item3[lastIdx] ?? 0m;
            // The previous histogram is used by the MACD conditions below to reject momentum that
            // has faded by more than half.
            decimal prev_hist = lastIdx > 0 ? (macd.Item3[lastIdx - 1] ?? 0m) : 0m;

            // ---- Volatility regime ----
            var avgAtr14 = atr14Series.Where(a => a.HasValue).Select(a => a.Value).ToList();
            // The reference is the mean of every non-null ATR14 value in the series, so atrRatio
            // compares the current ATR with its own history.
            decimal refAtr14 = avgAtr14.Count > 0
                ? avgAtr14.Average()
                : atr;

            decimal atrRatio = refAtr14 > 0m
                ? atr / refAtr14
                : 1m;

            // The three flags partition the ratio. For example, ATR 120 against a mean of 100
            // gives 1.2, which is MID, while 1.31 is HIGH and 0.9 is LOW.
            bool isLowVol = atrRatio <= 0.9m;
            bool isMidVol = atrRatio > 0.9m && atrRatio <= 1.3m;
            bool isHighVol = atrRatio > 1.3m;

            // ----- Unified Market Evaluation (VWAP + NATR + Trend) -----
            var snapshot = Advisory.TMarketStateEvaluator.Evaluate(candles, tracker);

            // ---- Adaptive volatility threshold (candle TF) ----
            decimal adaptiveVolThreshold = TVolatilityAnalyzer.ComputeVolatilityThreshold(candles, 14, 50, 0.6m, 0.4m, 0.5m, 3.0m);
            // The threshold is scaled by timeframe before it is compared with snapshot.Vol_Final
            // in the extreme-volatility and blocking filters.
            adaptiveVolThreshold = TVolatilityAnalyzer.ApplyTimeframeMultiplier(adaptiveVolThreshold, timeframe);

            // ----- Confidence -----
            int confidence = 50;
            // Each indicator adds or subtracts a fixed weight. With every bullish condition met
            // and RSI at 55, the score reaches 50+10+6+8+4+8+6 = 92 before trade history and the
            // snapshot are applied.
            confidence += ema50 > ema200 ? 10 : -10;
            confidence += close > ema50 ? 6 : -6;
            confidence += macd_line > signal_line ? 8 : -8;
            confidence += hist > 0 ? 4 : -4;

            // RSI between 65 and 70 or between 30 and 45 leaves the score unchanged.
            if (rsi >= 45 && rsi <= 65)
                confidence += 8;
            else if (rsi > 70 || rsi < 30)
                confidence -= 8;

            if (candles.Count >= 6)
            {
                // The last five candles include the current one. Close above the midpoint of their
                // high/low range counts as bullish.
                decimal recentHigh = candles.Skip(candles.Count - 5).Max(c => c.High);
                decimal recentLow = candles.Skip(candles.Count - 5).Min(c => c.Low);
                confidence += close > (recentHigh + recentLow) / 2m ? 6 : -6;
            }

            if (recentTrades != null && recentTrades.Count > 0)
            {
                var used = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
                // A win rate strictly between 0.45 and 0.55 leaves confidence unchanged.
                decimal recentWinRate = ComputeWinRateFIFO(recentTrades, lookbackTrades);
                if (used.Count > 0)
                {
                    if (recentWinRate > 0.55m) confidence += 4;
                    if (recentWinRate < 0.45m) confidence -= 4;
                }
            }

            confidence += snapshot.ScoreAdjustment;
            // The clamp runs after the snapshot adjustment, so confidence always stays in the
            // range 0..100.
            if (confidence > 100) confidence = 100;
            if (confidence < 0) confidence = 0;

            // ---- LONG / SHORT / NO TRADE ----

            string trend = ema50 > ema200 ? "Bullish" : ema50 < ema200 ? "Bearish" : "Neutral";

            // For example, with prev_hist 10 a histogram of 6 passes (6 > 5) but 4 does not, so a
            // shrinking bar is rejected.
            bool macdBullish = macd_line > signal_line && hist > 0 && hist > Math.Abs(0.5m * prev_hist);
            bool macdBearish = macd_line < signal_line && hist < 0 && Math.Abs(hist) > Math.Abs(0.5m * prev_hist);

            bool rsiBullish = rsi >= 50 && rsi <= 70;
            bool rsiBearish = rsi <= 50 && rsi >= 30;

            // A LONG needs confidence of at least 65 and price stacked above EMA50 above EMA200,
            // plus the MACD and RSI conditions. A SHORT mirrors this at 35 or below.
            bool hi = (confidence >= 65 &&     // high base confidence
                   close >= ema50 && ema50 >= ema200) &&
                     macdBullish &&
                     rsiBullish;

            bool lo = (confidence <= 35 &&     // low base confidence
                    close <= ema50 && ema50 <= ema200) &&
                     macdBearish &&
                     rsiBearish;

            // ----- VWAP bias -----

            decimal vwap = snapshot.VWAP_Final;
            // This is the signed percent distance from VWAP. With VWAP at 100, a close of 103
            // gives 3%, which exceeds 2.5% and cancels a long signal.
            decimal vwapDistPct = vwap > 0 ? (close - vwap) / vwap * 100 : 0;
            bool extendedLong = vwap > 0 && vwapDistPct > 2.5m;
            bool extendedShort = vwap > 0 && vwapDistPct < -2.5m;

            if (hi && extendedLong) hi = false;
            if (lo && extendedShort) lo = false;

            // ---- Flat/Sideways Filter (using snapshot state) ----

            if (
                isLowVol && Math.Abs(vwapDistPct) < 1.2m && !snapshot.StableUp && !snapshot.StableDown
                )
            {
                // This is a low-volatility chop near VWAP without a stable trend in either
                // direction.
                hi = false;
                lo = false;
            }

            // ---- Extreme volatility filter (NATR-based) ----
            bool extremeVol = snapshot.Vol_Final > adaptiveVolThreshold || isHighVol;

            // ---- Trend-flat filter (snapshot) ----
            bool trendFlat = !snapshot.StableUp && !snapshot.StableDown && !extremeVol && Math.Abs(vwapDistPct) < 0.8m;

            // trendFlat requires the volatility not to be extreme, so it covers a different case
            // from the extreme-volatility check.
            if (trendFlat)
            {
                hi = false;
                lo = false;
            }

            // ---- Hard blockers: ignore classic triggers when vol is extreme ----

            bool blockLongByVol = isHighVol && snapshot.Vol_Final > (adaptiveVolThreshold * 1.1m);

            // Although the name says "long", this check clears both directions.
            if (blockLongByVol)
            {
                hi = false;
                lo = false;
            }



            // If hi and lo were both true, LONG would win. The filters above only ever clear these
            // flags.
            string recommendation;
            if (hi) recommendation = "LONG";
            else if (lo) recommendation = "SHORT";
            else recommendation = "NO TRADE";

            // ----- SL/TP based on ATR -----

            decimal stopDist = atrSLmult;
            // These distances are still ATR multiples and are turned into prices later. In MID
            // volatility with multipliers 1.2/1.8/3.0, they become 1.56, 1.71 and 2.85.
            decimal tp1Dist = atrTP1mult;
            decimal tp2Dist = atrTP2mult;

            if (isHighVol)
            {
                stopDist = atrSLmult * 1.7m;   // wider stop in high volatility
                tp1Dist = atrTP1mult * 0.9m;
                tp2Dist = atrTP2mult * 0.9m;
            }
            else if (isMidVol)
            {
                stopDist = atrSLmult * 1.3m;   // slightly wider stop in medium volatility
                tp1Dist = atrTP1mult * 0.95m;
                tp2Dist = atrTP2mult * 0.95m;
            }
            else
            {
                // LOW volatility only changes the multipliers when the trend is also stable up.
                // Otherwise the base values stay.
                if (isLowVol && snapshot.StableUp)
                {
                    stopDist = atrSLmult * 0.9m;   // squeeze in low volatility
                    tp1Dist = atrTP1mult * 1.05m;
                    tp2Dist = atrTP2mult * 1.05m;
                }
            }

            // These bounds are applied after the regime scaling. Extreme or down-trend conditions
            // enforce a stop of at least 1.1× and targets of at most 0.95×. A stable uptrend
            // instead caps the stop at 0.95× and raises targets to at least 1.05×, e.g. MID
            // 1.56/1.71 becomes 1.14/1.89.
            if (extremeVol || snapshot.StableDown)
            {
                stopDist = Math.Max(stopDist, atrSLmult * 1.1m);
                tp1Dist = Math.Min(tp1Dist, atrTP1mult * 0.95m);
                tp2Dist = Math.Min(tp2Dist, atrTP2mult * 0.95m);
            }
            else if (snapshot.StableUp)
            {
                stopDist = Math.Min(stopDist, atrSLmult * 0.95m);
                tp1Dist = Math.Max(tp1Dist, atrTP1mult * 1.05m);
                tp2Dist = Math.Max(tp2Dist, atrTP2mult * 1.05m);
            }

            // For NO TRADE the stop and target prices stay 0. For a LONG at close 100 with ATR 2
            // and stopDist 1.56, the stop is 96.88.
            decimal entry = close;
            decimal stopLoss = 0, tp1 = 0, tp2 = 0;

            if (recommendation == "LONG")
            {
                stopLoss = entry - stopDist * atr;
                tp1 = entry + tp1Dist * atr;
                tp2 = entry + tp2Dist * atr;
            }
            else if (recommendation == "SHORT")
            {
                stopLoss = entry + stopDist * atr;
                tp1 = entry - tp1Dist * atr;
                tp2 = entry - tp2Dist * atr;
            }

            // Price & PnL per BTC
            var (bad_pnlPerBtc, lc_sumWins) = mComputePnLLookback(recentTrades, tracker != null && tracker.GetCurrentPrice() > 0 ? tracker.GetCurrentPrice() : close);

            // Trade size in BTC
            decimal btcMaxTrade = entry > 0 ? btcTradeAmount / entry : 0;
            // btcTradeAmount is divided by the entry price and then scaled by a percentage. For
            // example, 1000 at 50000 gives 0.02, and at 50% that becomes 0.01.
            decimal btcTrade = btcMaxTrade * (btcTradePercent / 100m);

            // ---------- TP / SL amounts (USDT) ----------
            decimal tp1Amt = 0m;
            decimal tp2Amt = 0m;
            decimal slAmt = 0m;
            // These are nullable because PctMoveAt returns null when entry is not positive. They
            // are flattened to 0 when the result is built.
            decimal? tp1Pct = 0m;
            decimal? tp2Pct = 0m;
            decimal? slPct = 0m;

            bool isLong = recommendation == "LONG";

            // Helper: percent move relative to entry
            decimal? PctMoveAt(decimal? targetPrice)
            {
                // The helper captures entry and isLong, flipping the sign for shorts so that
                // targets read positive and the stop reads negative.
                if (!targetPrice.HasValue || entry <= 0) return null;
                var raw = (targetPrice.Value - entry) / entry * 100m;
                return isLong ? raw : -raw;   // negative = loss
            }

            // Amounts are profit or loss in the price's quote terms for the whole btcTrade size.
            // The stop amount comes out negative.
            if (recommendation != "NO TRADE" && btcTrade > 0)
            {
                tp1Amt = isLong ? (tp1 - entry) * btcTrade : (entry - tp1) * btcTrade;
                tp2Amt = isLong ? (tp2 - entry) * btcTrade : (entry - tp2) * btcTrade;
                slAmt = isLong ? (stopLoss - entry) * btcTrade : (entry - stopLoss) * btcTrade;   // negative = loss
                tp1Pct = PctMoveAt(tp1);
                tp2Pct = PctMoveAt(tp2);
                slPct = PctMoveAt(stopLoss);
            }

            // HasEntered always starts as false.
            var result = new TAdvisoryResult
            {
                Symbol = symbol,
                Timeframe = timeframe,
                AsOf = last.Time,
                Trend = trend,
                Confidence = confidence,
                Recommendation = recommendation,
                Entry = entry,
                StopLoss = stopLoss,
                TakeProfit1 = tp1,
                TakeProfit2 = tp2,
                TakeProfit1Amount = tp1Amt,
                TakeProfit2Amount = tp2Amt,
                StopLossAmount = slAmt,
                TP1Pct = tp1Pct ?? 0,
                TP2Pct = tp2Pct ?? 0,
                SLPct = slPct ?? 0,
                BTCMaxTrade = btcMaxTrade,
                BTCToTrade = btcTrade,
                Ema200 = ema200,
                Ema50 = ema50,
                VWAP = snapshot.VWAP_Final,
                VWAPDistPct = vwapDistPct,
                Vol = snapshot.Vol_Final,
                VolThresholdLow = adaptiveVolThreshold,
                VolThresholdHigh = adaptiveVolThreshold * 1.5m,
                HasEntered = false,
                Rsi = rsi,
                Atr = atr,
                Pnl = bad_pnlPerBtc,
                WinRate = lc_sumWins
            };

            // ---- Calibration via modular calibrator (keep raw) ----
            int dirConf = confidence;

            // Calibration happens only for a directional call. The raw confidence stays in
            // Confidence, and the calibrated value replaces it only for the EV calculation.
            if (_calibrator is not null && recommendation != "NO TRADE")
            {
                int calibEngine = _calibrator.GetCalibratedConfidence(confidence, recommendation, timeframe);
                result.CalibratedConfidence = calibEngine;

                // Feed calibrated value into EV
                dirConf = calibEngine;
            }
            else
            {
                result.CalibratedConfidence = confidence; // no calibration applied
            }


            // Expected-value gate
            if (recommendation is "LONG" or "SHORT" && btcTrade > 0 && tp1Amt != 0 && slAmt != 0)
            {
                // win prob from calibrated/chosen confidence
                decimal p = Math.Min(Math.Max(dirConf / 100m, 0m), 1m);
                // An uncalibrated confidence is bullish, so a short wins with 1 minus it.
                if (!isLong && _calibrator is null) p = 1m - p;
                // Both legs use TP1 and the stop, never TP2. The bounds on p only matter if the
                // calibrator returns a value outside 0..100.
                decimal profit = Math.Abs(tp1Amt);
                decimal loss = Math.Abs(slAmt);
                decimal q = 1m - p;

                // For example, with p = 0.45, profit 1.71 and loss 1.56, EV = 0.7695 − 0.858 ≈
                // −0.09, which forces NO TRADE.
                decimal ev = p * profit - q * loss;
                result.ExpectedValue = ev;

                // The downgrade zeroes the amounts and percentages but leaves Entry, StopLoss and
                // the target prices as already set. Its message is added to Rationale before all
                // the indicator lines.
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

            // ---------- EMA / trend
            result.Rationale.Add($"EMA50 {(ema50 > ema200 ? ">" : "<")} EMA200 ({ema50:N2} vs {ema200:N2})");
            // The rationale lists each indicator in the order it was computed, so readers see the
            // evidence after any EV verdict.
            result.Rationale.Add($"Close {(close > ema50 ? "above" : "below")} EMA50");

            // ---------- MACD / momentum
            result.Rationale.Add($"MACD {(macd_line > signal_line ? ">" : "<")} Signal ({macd_line:N3} vs {signal_line:N3}), Hist: {hist:N4}");

            // ---------- RSI
            result.Rationale.Add($"RSI14 = {rsi:F1}");

            result.Rationale.Add($"ATR14 = {atr:F2}");
            // The label uses the same thresholds as isHighVol and isMidVol, so it matches the
            // regime that drove the multipliers.
            result.Rationale.Add($"ATR regime ratio = {atrRatio:F2} → {(isHighVol ? "HIGH" : isMidVol ? "MID" : "LOW")}");

            // NATR-based volatility context (engine)
            result.Rationale.Add($"Volatility Threshold ({timeframe}): {adaptiveVolThreshold:F2}");
            // Pnl and WinRate come from mComputePnLLookback, which prefers the tracker's live
            // price and falls back to close when the tracker's price is not positive.
            result.Rationale.Add($"Recent PnL (lookback): {result.Pnl:F2}");
            result.Rationale.Add($"Win Rate: {result.WinRate:N1}%");

            // Tracker-based values are appended only when a tracker was passed in.
            result.Rationale.Add($"VWAP (Candles): {snapshot.VWAP_Candles:N2}" +
                     (tracker != null ? $" | VWAP (Tracker): {snapshot.VWAP_Tracker:N2}" : ""));

            result.Rationale.Add($"Volatility (Candles): {snapshot.Vol_Candles:F2}" +
                     (tracker != null ? $" | Volatility (Tracker): {snapshot.Vol_Tracker:F2}" : ""));

            // Stability
            result.Rationale.Add(
                    snapshot.StableUp ? "Trend: Stable Uptrend" :
                    snapshot.StableDown ? "Trend: Stable Downtrend" :
                    "Trend: Unstable / Sideways");

            // Final blended indicators
            result.Rationale.Add($"Final VWAP: {snapshot.VWAP_Final:N2} " +
                                 $"({(close >= snapshot.VWAP_Final ? "price above VWAP" : "price below VWAP")}) " +
                                 $"| Dist from VWAP: {vwapDistPct:F2}%");

            result.Rationale.Add($"Final Volatility: {snapshot.Vol_Final:F2}");
            // Market Summary from Evaluator
            result.Rationale.Add("Market Summary → " + snapshot.Summary);

            // Filter lines report every condition that fired, even when an earlier filter had
            // already cleared the signal.
            if (trendFlat)
            {
                result.Rationale.Add("Filter: Sideways regime – skipping trade.");
            }

            if (extendedLong)
                result.Rationale.Add("Filter: Long blocked – price too extended above VWAP.");

            if (extendedShort)
                result.Rationale.Add("Filter: Short blocked – price too extended below VWAP.");

            // This line appears whenever the volatility block fired, whatever recommendation the
            // other filters had already produced.
            if (blockLongByVol)
            {
                result.Rationale.Add("Filter: Extreme volatility (ATR high + Vol high) – skipping trade.");
            }

            if (recentTrades != null && recentTrades.Count > 0)
            {
                // This repeats the newest-first lookback selection. Here wins are counted directly
                // as trades with a positive PnL, and a null PnL is treated as zero.
                var used = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
                var wins = used.Count(t => (t.PnL ?? 0m) > 0m);
                result.Rationale.Add($"Recent bot trades: {used.Count}, Wins: {wins}");
                // CandlesUsed is assigned only inside this branch, and the cast requires the
                // caller's list to also implement IReadOnlyList.
                result.CandlesUsed = (IReadOnlyList<TCandle>)candles;
            }

            // The caller receives both Confidence and CalibratedConfidence, plus ExpectedValue
            // when the EV gate ran.
            return result;
        }

        // ---------- helpers ----------
        private static TimeSpan? TimeSinceLastLevelTouch(
            IList<TCandle> candles, DateTime now, decimal level, bool isLong,
            decimal tolerancePct, TimeSpan maxLookback)
        {
            // Scans backwards from the newest candle and stops once candles fall before now minus
            // maxLookback. The early exit relies on oldest-to-newest ordering.
            if (candles == null || candles.Count == 0) return null;
            var earliest = now - maxLookback;

            TCandle hit = null;
            for (int i = candles.Count - 1; i >= 0; i--)
            {
                var c = candles[i];
                if (c.Time < earliest) break;

                if (isLong)
                {
                    // tolerancePct is a fraction of level, so 0.002 means 0.2%. A long counts as
                    // touched when the low is within that band or at or below the level, and a
                    // short mirrors this with the high. level must be non-zero, because decimal
                    // division by zero throws.
                    if ((System.Math.Abs((c.Low - level) / level) <= tolerancePct) || (c.Low <= level))
                    { hit = c; break; }
                }
                else
                {
                    if ((System.Math.Abs((c.High - level) / level) <= tolerancePct) || (c.High >= level))
                    { hit = c; break; }
                }
            }
            // Returns the age of the most recent touching candle relative to now, or null if
            // nothing inside the window touched.
            return hit == null ? null : (TimeSpan?)(now - hit.Time);
        }

        public TAdvisoryEngine(IAdvisoryCalibrator calibrator = null)
        {
            // A null calibrator is allowed. Analyzeold3 then reports the raw confidence as the
            // calibrated value.
            _calibrator = calibrator;
        }
}
