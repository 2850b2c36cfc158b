/*
 * Builds one advisory for the latest candle. It first computes indicator series (EMA, RSI, ATR,
 * MACD), each as a list the same length as the candles, null until the indicator has enough data.
 * AnalyzeOld then reads the last index of each series. It adds the market-state and volatility
 * results to a bounded score, and passes that score through trend, MACD, RSI, VWAP and sideways
 * filters to get LONG, SHORT or NO TRADE. Next it sets ATR-based stop and target prices and a coin
 * quantity from the BTC budget. The calibrator field adjusts the confidence, and trades with a
 * non-positive expected value are vetoed before the rationale text is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaVia;
using BridaVio.Advisory;
namespace BridaVio.Advisory;

public partial class TAdvisoryEngine {
	#region public methods...
	#region AnalyzeOld() - uses the old logic.
	// This is the old AnalyzeOld logic, which is a bit more complex and does not include all the new features, but it is kept for reference and comparison with the new Analyze method.
	public TAdvisoryResult AnalyzeOld(string symbol, string timeframe, IList<TCandle> candles, IList<TBotTrade> recentTrades, bool includeOpenPositions, int lookbackTrades, decimal btcTradeAmount, decimal btcTradePercent, TPriceTracker tracker = null, decimal atrSLmult = 1.2m, decimal atrTP1mult = 1.8m, decimal atrTP2mult = 3.0m) {
		// At least 60 candles are required because the MACD signal line only starts at index 33.
		// EMA200 needs 200 candles, so with fewer than that every EMA200 entry is null.
		if (candles == null || candles.Count < 60)
			throw new ArgumentException("Not enough candles to analyze.");

		// Basic indicators
		var closes = candles.Select(c => c.Close).ToList();
		var ema50 = EMA(closes, 50);
		var ema200 = EMA(closes, 200);
		var rsi = RSI(closes, 14);
		var atr = ATR(candles, 14);
		var macd = MACD(closes, 12, 26, 9);

		// Every indicator list is aligned with the candles, so this index selects the newest value
		// in each of them.
		int idx = candles.Count - 1;
		var last = candles[idx];
		decimal price = last.Close;

		// These fallbacks replace warm-up nulls. With fewer than 200 candles, ema200Last equals
		// the close, so the trend test effectively compares EMA50 with the price.
		decimal ema50Last = ema50[idx] ?? price;
		decimal ema200Last = ema200[idx] ?? price;
		decimal rsiLast = rsi[idx] ?? 50m;
		decimal atrLast = atr[idx] ?? (last.High - last.Low);

		// MACD values
		decimal macdLine = macd.Item1[idx] ?? 0m;
		decimal signalLine = macd.Item2[idx] ?? 0m;
		decimal hist = macd.Item3[idx] ?? 0m;
		decimal prevHist = idx > 0 ? (macd.Item3[idx - 1] ?? 0m) : 0m;

		// Market state evaluator
		var ms = TMarketStateEvaluator.Evaluate(candles, tracker);

		// Volatility threshold adjusted for timeframe
		decimal volThreshold = TVolatilityAnalyzer.ComputeVolatilityThreshold(candles);
		// The scaled threshold is later compared with the evaluator's final volatility to decide
		// highVol.
		volThreshold = TVolatilityAnalyzer.ApplyTimeframeMultiplier(volThreshold, timeframe);

		// ---- Enhanced scoring system ----
		int score = 50;
		// Before the market-state adjustment the score can only range from 4 to 96: 50 plus or
		// minus 10, 6, 8, 4, 8, 6 and 4.
		score += ema50Last > ema200Last ? 10 : -10;        // trend
		score += price > ema50Last ? 6 : -6;
		score += macdLine > signalLine ? 8 : -8;           // MACD cross
		score += hist > 0 ? 4 : -4;	// momentum
		// An RSI between 65 and 70, or between 30 and 45, leaves the score unchanged.
		if (rsiLast >= 45 && rsiLast <= 65) score += 8;
		else if (rsiLast > 70 || rsiLast < 30) score -= 8;

		// Candle range positioning
		if (candles.Count >= 6) {
			// The last five candles set a midpoint. For example, a high of 105 and a low of 95
			// give 100, so a close of 101 adds 6. The Count >= 6 guard always holds after the
			// 60-candle check.
			var highestRecent = candles.Skip(candles.Count - 5).Max(c => c.High);
			var lowestRecent = candles.Skip(candles.Count - 5).Min(c => c.Low);
			score += price > (highestRecent + lowestRecent) / 2 ? 6 : -6;
		}

		// Bot trade performance bias (capped)
		// Bot trade performance bias (FIFO win rate)
		if (recentTrades != null && recentTrades.Count > 0) {
			// This list is used only for its count. When lookbackTrades is zero or negative, Take
			// returns nothing and no win-rate bias is applied. The win rate is compared as a
			// fraction.
			var recent = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
			decimal tradeWinRate = ComputeWinRateFIFO(recentTrades, lookbackTrades);

			if (recent.Count > 0) {
				if (tradeWinRate > 0.55m) score += 4;
				if (tradeWinRate < 0.45m) score -= 4;
			}
		}

		// Market state evaluator bias
		score += ms.ScoreAdjustment;

		// Clamping keeps the score usable as a 0–100 probability in the expected-value step.
		if (score > 100) score = 100;
		if (score < 0) score = 0;

		// Determine trend and recommendation
		string trend = ema50Last > ema200Last ? "Bullish" :
					   ema50Last < ema200Last ? "Bearish" : "Neutral";

		// MACD momentum direction filter
		bool macdBullish = macdLine > signalLine && hist > 0 && hist > Math.Abs(0.05m * prevHist);
		// The histogram must also exceed 5% of the previous bar's size. For example, with prevHist
		// = 2, a hist of −0.08 is too weak, while −0.15 passes.
		bool macdBearish = macdLine < signalLine && hist < 0 && Math.Abs(hist) > Math.Abs(0.05m * prevHist);

		// RSI-based directional guard
		bool rsiBullish = rsiLast >= 50 && rsiLast <= 70;	// momentum upside, not overbought
		// An RSI of exactly 50 satisfies both guards. Direction is then settled by the score and
		// EMA conditions.
		bool rsiBearish = rsiLast <= 50 && rsiLast >= 30;	// momentum downside, not oversold

		// Base trend/momentum checks
		bool longPass = (score >= 65 && price >= ema50Last && ema50Last >= ema200Last) && macdBullish && rsiBullish;
		bool shortPass = (score <= 35 && price <= ema50Last && ema50Last <= ema200Last) && macdBearish && rsiBearish;

		// VWAP Extension filter
		decimal vwapLast = ms.VWAP_Final; // use final VWAP from evaluator
		// A close of 100.30 against a VWAP of 100 gives +0.30%, which exceeds 0.25% and blocks a
		// long. A VWAP of zero disables all VWAP filters.
		decimal distFromVwapPct = vwapLast > 0 ? (price - vwapLast) / vwapLast * 100m : 0m;

		// Block long if price is way above VWAP (overextended)
		bool longBlockedByVwap = vwapLast > 0 && distFromVwapPct > 0.25m;
		// Block short if price is way below VWAP (oversold)
		bool shortBlockedByVwap = vwapLast > 0 && distFromVwapPct < -0.25m;

		// Final move from base to apply both block conditions
		if (longPass && longBlockedByVwap) longPass = false;
		if (shortPass && shortBlockedByVwap) shortPass = false;

		// Sideways block: reject if volatility is not above threshold, no stable trend and price hugs VWAP
		bool highVol = ms.Vol_Final > volThreshold;
		// Sideways needs no stable trend, volatility at or below the threshold, and a price within
		// 0.08% of VWAP. It overrides both directions.
		bool sideways = !ms.StableUp && !ms.StableDown && !highVol && vwapLast > 0 && Math.Abs(distFromVwapPct) < 0.08m;
		if (sideways) {
			longPass = false;
			shortPass = false;
		}

		string recommendation = longPass ? "LONG" : shortPass ? "SHORT" : "NO TRADE";

		// Adjust SL/TP multipliers based on market condition
		decimal slMult = atrSLmult;
		decimal tp1Mult = atrTP1mult;
		decimal tp2Mult = atrTP2mult;

		// High volatility or a stable downtrend takes precedence over StableUp. The defaults
		// 1.2/1.8/3.0 become 1.32/1.71/2.85, while StableUp gives 1.14/1.89/3.15. The Math.Max
		// floors only matter for very small inputs.
		if (highVol || ms.StableDown) {
			slMult = Math.Max(0.10m, atrSLmult * 1.10m);
			tp1Mult = Math.Max(0.12m, atrTP1mult * 0.95m);
			tp2Mult = Math.Max(0.20m, atrTP2mult * 0.95m);
		}
		else if (ms.StableUp) {
			slMult = Math.Max(0.09m, atrSLmult * 0.95m);
			tp1Mult = atrTP1mult * 1.05m;
			tp2Mult = atrTP2mult * 1.05m;
		}

		// Entry, SL, TP calculations
		decimal entry = price;
		decimal sl = 0m, tp1 = 0m, tp2 = 0m;
		// Example: entry 100, ATR 2 and default multipliers give SL 97.6, TP1 103.6 and TP2 106.
		// For NO TRADE all three stay 0.
		if (recommendation == "LONG") {
			sl = entry - slMult * atrLast;
			tp1 = entry + tp1Mult * atrLast;
			tp2 = entry + tp2Mult * atrLast;
		}
		else if (recommendation == "SHORT") {
			sl = entry + slMult * atrLast;
			tp1 = entry - tp1Mult * atrLast;
			tp2 = entry - tp2Mult * atrLast;
		}

		// PnL over time (lookback) calculation. This is a summary of the recent performance of the bot, which can provide context for the advisory.
		decimal LatestPrice = tracker != null && tracker.GetCurrentPrice() > 0 ? tracker.GetCurrentPrice() : price;
		// The tracker price feeds only the PnL summary; entry and levels still use the candle
		// close.
		var (totalPnL, winRate) = mComputePnLLookback(recentTrades, LatestPrice);

		// BTC-based trade sizing
		decimal btcMax = price > 0 ? btcTradeAmount / price : 0m;
		// The budget is converted to a coin quantity, then scaled by the percentage. For example,
		// 1000 / 50000 = 0.02, and at 50% this gives 0.01.
		decimal btcToTrade = btcMax * (btcTradePercent / 100); // Adjust based on percentage of max trade

		// Helper: % move to each level (positive = favorable)
		bool isLong = recommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase);
		// This local function captures entry and isLong. It flips the sign for shorts so that
		// favorable moves are always positive, and it returns null when entry is not positive.
		decimal? PctMoveAt(decimal? targetPrice) {
			if (targetPrice == null || entry <= 0m) return null;
			decimal rawPct = ((targetPrice.Value - entry) / entry) * 100m;
			return isLong ? rawPct : -rawPct;
		}

		// Calculate take profit and stop loss amounts
		decimal NetProfit = btcToTrade;
		decimal TpAmount1 = 0m, TpAmount2 = 0m, StopLossAmount = 0m;
		decimal? tp1Pct = 0m, tp2Pct = 0m, slPct = 0m;
		if (recommendation != "NO TRADE" && NetProfit > 0) {
			TpAmount1 = isLong ? (tp1 - entry) * NetProfit : (entry - tp1) * NetProfit;
			TpAmount2 = isLong ? (tp2 - entry) * NetProfit : (entry - tp2) * NetProfit;
			// The stop-loss amount comes out negative for both longs and shorts, while the target
			// amounts come out positive.
			StopLossAmount = isLong ? (sl - entry) * NetProfit : (entry - sl) * NetProfit;

			// % moves (favorable for TP, unfavorable for SL)
			tp1Pct = PctMoveAt(tp1);
			tp2Pct = PctMoveAt(tp2);
			// The SL percentage is therefore negative. For NO TRADE all percentages stay at their
			// initial 0.
			slPct = PctMoveAt(sl); // SL target -> negative % for favorable side
		}

		// Vol holds the timeframe-scaled threshold, not ms.Vol_Final.
		var result = new TAdvisoryResult {
			Symbol = symbol,
			Timeframe = timeframe,
			AsOf = last.Time,
			Trend = trend,
			Confidence = score,
			Recommendation = recommendation,
			Entry = entry,
			StopLoss = sl,
			TakeProfit1 = tp1,
			TakeProfit2 = tp2,
			TakeProfit1Amount = TpAmount1,
			TakeProfit2Amount = TpAmount2,
			StopLossAmount = StopLossAmount,

			TP1Pct = tp1Pct.GetValueOrDefault(),
			TP2Pct = tp2Pct.GetValueOrDefault(),
			SLPct = slPct.GetValueOrDefault(),
			BTCMaxTrade = btcMax,
			BTCToTrade = btcToTrade,
			Ema200 = ema200Last,
			Ema50 = ema50Last,
			VWAP = vwapLast,
			VWAPDistPct = distFromVwapPct,
			Vol = volThreshold,
			VolThresholdLow = 0, // optional placeholder
			VolThresholdHigh = 0, // optional placeholder
			HasEntered = false,			// This can be set later based on actual trade execution, indicating if the recommendation has been acted upon. Here it's false to indicate it's just an advisory.
			Rsi = rsiLast,
			Atr = atrLast,
			Pnl = totalPnL,
			WinRate = winRate
		};

		// --- Calibration adjustment ---
		int calibrated = score;
		// The calibrator is consulted only for actual trades. Otherwise the raw score becomes the
		// calibrated confidence.
		if (_calibrator != null && recommendation != "NO TRADE") {
			calibrated = _calibrator.GetCalibratedConfidence(score, recommendation, timeframe);
			result.CalibratedConfidence = calibrated;
		}
		else {
			result.CalibratedConfidence = score;
		}

		// --- Expected Value Calculation ---
		if (recommendation != "NO TRADE" && NetProfit > 0 && TpAmount1 != 0 && StopLossAmount != 0) {
			// Convert calibrated confidence into probability [0–1]
			decimal p = Math.Min(Math.Max((decimal)calibrated / 100m, 0m), 1.0m);
			// An uncalibrated score is bullish, so a short wins with 1 minus it.
			if (!isLong && _calibrator == null) p = 1m - p;

			// Example: p = 0.7, win 0.036 and loss 0.024 give EV = 0.0252 − 0.0072 = 0.018. With
			// unadjusted multipliers, EV ≤ 0 whenever p ≤ 1.2 / 3.0 = 0.4.
			decimal winAmount = Math.Abs(TpAmount1);
			decimal lossAmount = Math.Abs(StopLossAmount);

			// EV = p * win - (1-p) * loss
			decimal ev = p * winAmount - (1 - p) * lossAmount;

			result.ExpectedValue = ev;

			// Veto low-EV trades
			if (ev <= 0m) {
				// This veto entry is added before the indicator lines, so it heads the rationale.
				// Only the amounts and percentages are zeroed; the SL and TP prices stay on the
				// result.
				result.Rationale.Add($"NO TRADE: Negative expected value (EV = {ev:F2}).");
				result.Recommendation = "NO TRADE";

				// Zero out profit/loss fields since no valid trade
				result.TakeProfit1Amount = 0m;
				result.TakeProfit2Amount = 0m;
				result.StopLossAmount = 0m;
				result.TP1Pct = 0m;
				result.TP2Pct = 0m;
				result.SLPct = 0m;
			}
		}

		// Build rationale / explanation
		result.Rationale.Add($"EMA50 {(ema50Last > ema200Last ? ">" : "<")} EMA200 ({ema50Last:N2} vs {ema200Last:N2})");
		result.Rationale.Add($"Close {(price > ema50Last ? "above" : "below")} EMA50");
		result.Rationale.Add($"MACD {(macdLine > signalLine ? ">" : "<")} Signal ({macdLine:N3} vs {signalLine:N3}), Hist: {hist:N4}");
		result.Rationale.Add($"RSI14 = {rsiLast:F1}");
		result.Rationale.Add($"ATR14 = {atrLast:F2}");
		result.Rationale.Add($"Volatility Threshold ({timeframe}): {volThreshold:F2}%");
		result.Rationale.Add($"Recent PnL (lookback): {result.Pnl:F2}");
		result.Rationale.Add($"Win Rate: {result.WinRate:N1}%");
		// The tracker VWAP is appended only when a tracker was passed in.
		result.Rationale.Add($"VWAP (Candles): {ms.VWAP_Candles:N2}{(tracker != null ? $" | VWAP (Tracker): {ms.VWAP_Tracker:N2}" : string.Empty)}");
		result.Rationale.Add($"Volatility (Candles): {ms.Vol_Candles:F2}{(tracker != null ? $" | Volatility (Tracker): {ms.Vol_Tracker:F2}" : string.Empty)}");

		// StableUp is checked first, so it wins if the evaluator reports both flags.
		if (ms.StableUp)
			result.Rationale.Add("Trend: Stable Uptrend");
		else if (ms.StableDown)
			result.Rationale.Add("Trend: Stable Downtrend");
		else
			result.Rationale.Add("Trend: Unstable / Sideways");

		// Equality with VWAP is reported as "price above VWAP".
		result.Rationale.Add($"Final VWAP: {ms.VWAP_Final:N2} ({(price >= ms.VWAP_Final ? "price above VWAP" : "price below VWAP")}) | Dist from VWAP: {distFromVwapPct:F2}%");
		result.Rationale.Add($"Final Volatility: {ms.Vol_Final:F2}");
		result.Rationale.Add($"Market Summary → {ms.Summary}");
		if (sideways)
			result.Rationale.Add("Filter: Sideways regime – skipping trade.");
		// These filter notes depend only on the VWAP distance, so they can appear even when the
		// direction would not have passed anyway.
		if (longBlockedByVwap)
			result.Rationale.Add("Filter: Long blocked – price too extended above VWAP.");
		if (shortBlockedByVwap)
			result.Rationale.Add("Filter: Short blocked – price too extended below VWAP.");

		// The candles are attached only when recent trades exist. The cast requires a runtime type
		// that implements IReadOnlyList, as List and arrays do; any other type throws
		// InvalidCastException.
		if (recentTrades != null && recentTrades.Count > 0) {
			var recent = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
			int wins = recent.Count(t => (t.PnL ?? 0m) > 0);
			result.Rationale.Add($"Recent bot trades: {recent.Count}, Wins: {wins}");

			// Attach candles so friendly report can draw a mini chart
			result.CandlesUsed = (IReadOnlyList<TCandle>)candles;
		}

		return result;
	}
	#endregion
	#endregion

	#region private methods...

	#region Indicators

	// EMA
	private List<decimal?> EMA(IList<decimal> src, int period) {
		// The output is pre-filled with nulls so that its indices line up with src before any
		// value is computed.
		var output = new List<decimal?>(new decimal?[src.Count]);
		if (src == null || src.Count == 0) return output;

		// For example, period 50 gives k = 2/51 ≈ 0.0392, and period 12 gives ≈ 0.1538.
		decimal k = 2m / (period + 1);
		decimal? ema = null;	// running EMA value

		for (int i = 0; i < src.Count; i++) {
			// The EMA is seeded at index period−1 with a simple average. If period exceeds
			// src.Count the seed is never reached and every entry stays null.
			if (i == period - 1) {
				// First EMA = simple average of first 'period' values
				decimal sma = 0m;
				for (int j = 0; j < period; j++)
					sma += src[j];
				ema = sma / period;
				output[i] = ema;
			}
			else if (i >= period) {
				// EMA formula: EMA_today = (Price_today - EMA_prev) * k + EMA_prev
				ema = (src[i] - ema) * k + ema;
				output[i] = ema;
			}
			else {
				// Not enough data yet
				output[i] = null;
			}
		}

		return output;
	}

	/// <summary>
	/// Unlike EMA, this version seeds from the first value and returns a value at every index, with
	/// no warm-up nulls.
	/// </summary>
	private List<decimal?> EMAOld(IList<decimal> src, int period) {
		var output = new List<decimal?>(src.Count);
		decimal? ema = null;
		decimal k = 2m / (period + 1);
		for (int i = 0; i < src.Count; i++) {
			if (ema == null)
				ema = src[i];
			else
				ema = ((src[i] - ema) * k) + ema;
			output.Add(ema);
		}
		return output;
	}

	/// <summary>
	/// This is so far the best RSI calculation method. It follows the standard RSI formula and is more efficient for long candle series.
	/// I have tested it extensively and it produces RSI values that match well with standard charting platforms.
	/// </summary>
	/// <param name="closes"></param>
	/// <param name="period"></param>
	/// <returns></returns>
	private List<decimal?> RSIOld2(IList<decimal> closes, int period) {
		// Entries are appended in order; the value at index period is then overwritten in place
		// after its null was added.
		var output = new List<decimal?>(closes.Count);
		decimal gainSum = 0m, lossSum = 0m;
		decimal avgGain = 0m, avgLoss = 0m;

		// Early nulls
		output.Add(null); // index 0 has no RSI

		for (int i = 1; i < closes.Count; i++) {
			decimal change = closes[i] - closes[i - 1];
			decimal gain = change > 0 ? change : 0m;
			decimal loss = change < 0 ? -change : 0m;

			if (i <= period) {
				gainSum += gain;
				lossSum += loss;

				output.Add(null);
				if (i == period) {
					avgGain = gainSum / period;
					avgLoss = lossSum / period;
					// When there are no losses, rs becomes 100, which gives an RSI of 100 −
					// 100/101 ≈ 99.01 rather than the 100 that ComputeRsi returns.
					decimal rs = avgLoss == 0 ? 100m : (avgGain / avgLoss);
					decimal rsi = 100m - (100m / (1m + rs));
					output[i] = rsi;
				}
			}
			else {
				avgGain = ((avgGain * (period - 1)) + gain) / period;
				avgLoss = ((avgLoss * (period - 1)) + loss) / period;
				decimal rs = avgLoss == 0 ? 100m : (avgGain / avgLoss);
				decimal rsi = 100m - (100m / (1m + rs));
				output.Add(rsi);
			}
		}

		return output;
	}

	/// <summary>
	/// This is the new RSI calculation method that follows the standard RSI formula.
	/// I have added this here as a reference for RSI calculation. It computes RSI based on average gains and losses over a specified period.
	/// </summary>
	/// <param name="closes"></param>
	/// <param name="period"></param>
	/// <returns></returns>
	private List<decimal?> RSI(IList<decimal> closes, int period) {
		// Indices 0 through period−1 stay null. The first RSI appears at index period, after
		// period price changes.
		var output = new List<decimal?>(new decimal?[closes.Count]);
		if (closes == null || closes.Count == 0 || period <= 0)
			return output;

		decimal gainSum = 0m;
		decimal lossSum = 0m;
		decimal avgGain = 0m;
		decimal avgLoss = 0m;

		for (int i = 1; i < closes.Count; i++) {
			decimal change = closes[i] - closes[i - 1];
			decimal gain = change > 0 ? change : 0m;
			decimal loss = change < 0 ? -change : 0m;

			if (i <= period) {
				gainSum += gain;
				lossSum += loss;

				if (i == period) {
					avgGain = gainSum / period;
					avgLoss = lossSum / period;
					output[i] = ComputeRsi(avgGain, avgLoss);
				}
			}
			else {
				// Wilder's smoothing
				avgGain = ((avgGain * (period - 1)) + gain) / period;
				avgLoss = ((avgLoss * (period - 1)) + loss) / period;
				output[i] = ComputeRsi(avgGain, avgLoss);
			}
		}

		return output;
	}

	/// <summary>
	/// Example: avgGain 1 and avgLoss 0.5 give rs = 2 and an RSI of 66.67. A flat series with no
	/// gains or losses returns 100 because the loss check comes first.
	/// </summary>
	private decimal ComputeRsi(decimal avgGain, decimal avgLoss) {
		if (avgLoss == 0m)
			return 100m; // no losses → RSI = 100 (strongly overbought)
		if (avgGain == 0m)
			return 0m;   // no gains → RSI = 0 (strongly oversold)

		decimal rs = avgGain / avgLoss;
		return 100m - (100m / (1 + rs));
	}

	// True Range
	private List<decimal?> TrueRange(IList<TCandle> c) {
		// Index 0 is null because a true range needs the previous close.
		var output = new List<decimal?>(c.Count);
		output.Add(null);
		for (int i = 1; i < c.Count; i++) {
			var h = c[i].High;
			var l = c[i].Low;
			var prevC = c[i - 1].Close;
			// The range is computed in double and cast back, so it can carry double rounding.
			double tr = Math.Max((double)(h - l),
					Math.Max(Math.Abs((double)(h - prevC)), Math.Abs((double)(l - prevC))));
			output.Add((decimal)tr);
		}
		return output;
	}

	// ATR (simple RMA)
	private List<decimal?> ATR(IList<TCandle> c, int period) {
		// The first ATR, at index period, averages true ranges 1 through period. After that,
		// Wilder smoothing applies.
		var tr = TrueRange(c);
		var output = new List<decimal?>(c.Count);
		decimal? atr = null;
		for (int i = 0; i < c.Count; i++) {
			if (i == 0 || i < period) {
				output.Add(null);
				continue;
			}
			decimal cur = tr[i] ?? 0m;
			if (i == period) {
				decimal sum = 0m;
				for (int k = 1; k <= period; k++) sum += tr[k] ?? 0m;
				atr = sum / period;
			}
			else {
				// Example with period 14, previous ATR 2 and current true range 3: (2 × 13 + 3) /
				// 14 ≈ 2.071.
				atr = ((atr ?? cur) * (period - 1) + cur) / period;
			}
			output.Add(atr);
		}
		return output;
	}

	#region MACD
	/// <summary>
	/// With periods 12/26/9, the MACD line starts at index 25, and the signal and histogram start
	/// at index 33.
	/// </summary>
	private Tuple<List<decimal?>, List<decimal?>, List<decimal?>> MACD(IList<decimal> closes, int fast, int slow, int signal) {
		var emaFast = EMA(closes, fast);
		var emaSlow = EMA(closes, slow);
		var macdLine = new List<decimal?>(closes.Count);
		for (int i = 0; i < closes.Count; i++) {
			macdLine.Add((emaFast[i].HasValue && emaSlow[i].HasValue) ? emaFast[i].Value - emaSlow[i].Value : (decimal?)null);
		}
		var signalLine = EMAFromNullable(macdLine, signal);
		var hist = new List<decimal?>(closes.Count);
		for (int i = 0; i < closes.Count; i++) {
			hist.Add((macdLine[i].HasValue && signalLine[i].HasValue) ? macdLine[i].Value - signalLine[i].Value : (decimal?)null);
		}
		return Tuple.Create(macdLine, signalLine, hist);
	}

	/// <summary>
	/// Nulls are skipped without resetting the running state. The first EMA appears at the
	/// period-th non-null value, not at a fixed index.
	/// </summary>
	private List<decimal?> EMAFromNullable(IList<decimal?> values, int period) {
		var output = new List<decimal?>(values.Count);
		decimal? ema = null;
		decimal k = 2m / (period + 1);

		int count = 0;
		decimal sma = 0m;

		for (int i = 0; i < values.Count; i++) {
			if (values[i] == null) {
				output.Add(null);
				continue;
			}

			decimal val = values[i].Value;
			count++;

			if (count < period) {
				sma += val;
				output.Add(null);
			}
			else if (count == period) {
				sma += val;
				ema = sma / period;
				output.Add(ema);
			}
			else {
				ema = ((val - ema.Value) * k) + ema.Value;
				output.Add(ema);
			}
		}

		return output;
	}
	#endregion
	#endregion
	#endregion
}
