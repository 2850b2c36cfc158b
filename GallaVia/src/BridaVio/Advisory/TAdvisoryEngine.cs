/*
 * Four independent decision helpers for the advisory engine, sharing no fields with each other.
 * The static micro-flip check walks a fixed sequence of price gates over the execution candles and
 * stops at the first one that fails, so it says yes only when every gate holds. The directional
 * probability helper wraps the base empirical estimate and blends it with a per-symbol,
 * per-direction win rate. The execution-level builder scales the caller's ATR multipliers through
 * regime, direction and re-entry adjustments, then turns them into entry, stop and two targets.
 * The rolling VWAP is a standalone volume-weighted typical price over the newest candles by time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaVio.Advisory
{
	public partial class TAdvisoryEngine
	{
		#region ShouldEmergencyExitShort_MicroFlip

		// ==========================================================================
		//  EMERGENCY EXIT: MICRO FLIP DETECTOR (SHORT)
		// ==========================================================================
		//
		//  Purpose:
		//    Detect a downside sweep → flip → compression → bullish breakout pattern
		//    that indicates a momentum flip against an active SHORT position. This
		//    is an EMERGENCY EXIT mechanism.
		//
		//  Detection sequence (all gates must pass):
		//
		//    1. SWEEP:
		//       low(j) < min(low[j-sweepLookback .. j-1]) - sweepEpsAtr * ATR
		//       for the earliest j in [i-sweepSearchBack, i-1].
		//                                                                [required]
		//
		//    2. FLIP:
		//       close(x) > sweepLow + sweepEpsAtr * ATR for some x in (j, i]
		//       Confirms that the sweep was reclaimed by price.
		//                                                                [required]
		//
		//    3. COMPRESSION (3 bars by default):
		//       range = compressionHigh - compressionLow <= 0.60 * ATR
		//       over the compressionBars bars immediately before the breakout bar.
		//                                                                [required]
		//
		//    4. HIGHER LOW:
		//       low[k] > low[k-1]  (only checked when compressionBars > 1)
		//                                                                [required ≥2-bar]
		//
		//    5. BREAKOUT:
		//       close(i) > compressionHigh + breakoutEps, bullish candle with a
		//       body of at least 45% of its range.
		//                                                                [required]
		//
		//    Follow-through (OR-gate):
		//       close(i) > ema50 + epsilon(0.10 * ATR)  OR
		//       close(i) > entryPrice - epsilon(0.10 * ATR)
		//                                                                [required]
		//
		//  Returns:
		//    true  on micro-flip breakout detection; reason set to a short
		//          human-readable string identifying the pattern.
		//    false on any required-gate failure; reason is null.

		public static bool mShouldEmergencyExitShort_MicroFlip(
			IList<TCandle> execCandles,
			int i,
			decimal entryPrice,
			decimal ema50,
			decimal atr,
			out string reason,
			int sweepLookback = 8,
			int sweepSearchBack = 10,
			int compressionBars = 3,
			decimal sweepEpsAtr = 0.15m,
			decimal compressionAtrMult = 0.60m,
			decimal breakoutEpsAtr = 0.05m,
			decimal reclaimPivotEpsAtr = 0.10m)
		{
			// The out parameter is cleared first so every early false return leaves reason null,
			// as the header promises.
			reason = null;

			// Needs at least 30 candles, and bar i must be at least 20. The index i is used
			// directly against the list, so the caller must pass an i inside the list.
			if (execCandles == null || execCandles.Count < 30)
				return false;

			if (i < 20)
				return false;

			// The ATR argument is floored before the epsilons are built, so a zero or negative ATR
			// still gives small positive tolerances instead of zero or inverted ones.
			atr = System.Math.Max(atr, 0.0001m);

			decimal epsSweep = sweepEpsAtr * atr;
			decimal epsBreak = breakoutEpsAtr * atr;
			decimal epsReclaimPivot = reclaimPivotEpsAtr * atr;

			// =====================================================================
			//  Step 1: SWEEP — find a low that breaks the prior low structure
			//  by epsilon * ATR within sweepSearchBack bars.
			//
			//  We search forward from i - sweepSearchBack up to i-1. For each
			//  candidate j:
			//      low[j] < min(low[max(0, j - sweepLookback) .. j-1]) - epsSweep
			//
			//  The first (earliest) matching bar is taken as the sweep.
			// =====================================================================
			int sweepSearchStart = System.Math.Max(1, i - sweepSearchBack);
			// With i=50 and sweepSearchBack=10 the scan covers j=40..49. Starting at 1 or later
			// keeps the structure window below non-empty, so structLow is always a real low and
			// never decimal.MaxValue.
			int sweepSearchEnd = i - 1;
			int sweepBarIdx = -1;
			decimal sweepLow = 0m;

			for (int j = sweepSearchStart; j <= sweepSearchEnd; j++)
			{
				int structLookbackStart = System.Math.Max(0, j - sweepLookback);
				decimal structLow = decimal.MaxValue;
				for (int k = structLookbackStart; k < j; k++)
					structLow = System.Math.Min(structLow, execCandles[k].Low);

				// The sweep must undercut the lowest low of up to sweepLookback earlier bars by
				// more than epsSweep. Equal or marginal new lows do not count.
				bool isSweep = (execCandles[j].Low < structLow - epsSweep);

				if (isSweep)
				{
					sweepBarIdx = j;
					sweepLow = execCandles[j].Low;
					// Taking the earliest match anchors later steps to the oldest sweep, which
					// leaves the most room for the compression window after it.
					break; // earliest sweep first
				}
			}

			if (sweepBarIdx < 0)
				return false; // no recent sweep detected

			// =====================================================================
			//  Step 2: FLIP — check whether some bar after the sweep had a close
			//  above (sweepLow + epsSweep). This confirms price reclaimed the
			//  swept level and the sweep is the start of an up-move.
			// =====================================================================
			bool flipOccurred = false;
			// The reclaim may happen on any bar after the sweep, including the breakout bar i
			// itself.
			for (int j = sweepBarIdx + 1; j <= i; j++)
			{
				if (execCandles[j].Close > sweepLow + epsSweep)
				{
					flipOccurred = true;
					break;
				}
			}

			if (!flipOccurred)
				return false; // sweep but no flip — could be a continuation, not a flip

			// =====================================================================
			//  Step 3 + 4: COMPRESSION + HIGHER LOW.
			//
			//  The compressionBars bars before the breakout bar (k = i-1 and
			//  back) must have a combined range <= compressionAtrMult * ATR and,
			//  for two or more bars, a higher-low progression (low[k] > low[k-1]).
			//  The compression window must start after the sweep bar.
			// =====================================================================
			int breakoutCandleIdx = i;
			int compStartIdx = breakoutCandleIdx - 1;
			// With i=50 and compressionBars=3 the window is bars 47..49. The next check then
			// requires the sweep to sit at bar 46 or earlier.
			int compEndIdx = compStartIdx - (compressionBars - 1);

			if (compEndIdx <= sweepBarIdx)
				return false; // compression window too close to sweep

			// Range check
			decimal compHigh = decimal.MinValue;
			decimal compLow = decimal.MaxValue;
			for (int k = compEndIdx; k <= compStartIdx; k++)
			{
				compHigh = System.Math.Max(compHigh, execCandles[k].High);
				compLow  = System.Math.Min(compLow,  execCandles[k].Low);
			}
			decimal compRange = compHigh - compLow;
			// The range uses the highest high and lowest low of the whole window, not the sum of
			// bar ranges. With ATR 2 and the default multiplier 0.60, the window may span at most
			// 1.20.
			bool rangeTooWide = (compRange > compressionAtrMult * atr);

			// Higher-low check: every bar's low must exceed the prior bar's low.
			// For 1-bar compression, this check is vacuous (no pair to compare),
			// so we skip it and treat higherLow as passing. For ≥2 bars we
			// require strict progression to filter pullbacks during compression.
			bool higherLow;
			if (compressionBars < 2)
			{
				higherLow = true; // single-bar window; vacuous check
			}
			else
			{
				higherLow = true;
				for (int k = compEndIdx + 1; k <= compStartIdx; k++)
				{
					// Equal lows fail the test, so the progression must be strictly rising from
					// bar to bar.
					if (execCandles[k].Low <= execCandles[k - 1].Low)
					{
						higherLow = false;
						break;
					}
				}
			}

			if (rangeTooWide || !higherLow)
				return false; // not a compression pattern

			// =====================================================================
			//  Step 5: BREAKOUT — current bar must close cleanly above the
			//  compression high by epsilon.
			// =====================================================================
			TCandle breakoutCandle = execCandles[breakoutCandleIdx];
			// Three conditions together: a green candle, a close beyond the compression high plus
			// epsBreak, and a body of at least 45% of the bar's range. The range is floored at
			// 0.0001 so a flat bar cannot make the comparison meaningless.
			bool isBullishBreakout = breakoutCandle.Close > breakoutCandle.Open;
			bool breakCloseAbove = breakoutCandle.Close > compHigh + epsBreak;

			decimal breakoutRange = System.Math.Max(breakoutCandle.High - breakoutCandle.Low, 0.0001m);
			bool strongBreakout = System.Math.Abs(breakoutCandle.Close - breakoutCandle.Open)
			                       >= 0.45m * breakoutRange;

			if (!(isBullishBreakout && breakCloseAbove && strongBreakout))
				return false; // not a clean breakout

			// =====================================================================
			//  Step 6: FOLLOW-THROUGH — close must also have reclaimed EMA50 or
			//  exceeded entry to give the breakout actionable confirmation.
			// =====================================================================
			bool aboveEma50 = breakoutCandle.Close > (ema50 + epsReclaimPivot);
			// This tolerance goes the other way from the EMA test: a close up to epsReclaimPivot
			// below entry still passes. Only one of the two tests has to hold.
			bool aboveEntry = breakoutCandle.Close > (entryPrice - epsReclaimPivot);

			if (!(aboveEma50 || aboveEntry))
				return false; // breakout but neither channel reclaim nor entry exceed

			// =====================================================================
			//  All gates passed — set human-readable reason and return true.
			// =====================================================================
			reason = $"MICRO_FLIP_EXIT SHORT: sweepLow={sweepLow:F2}, " +
			         $"compRange={compRange:F2}<=({compressionAtrMult*atr:F2}), " +
			         $"breakClose={breakoutCandle.Close:F2}>compHigh={compHigh:F2}, " +
			         $"reclaim={(aboveEma50?"EMA50":"ENTRY")}.";
			// When both reclaim conditions are true, the reason text names EMA50 because that test
			// is checked first.
			return true;
		}
		#endregion
		#region ComputeEmpiricalPNet_Directional

		// Blends the empirical P(win) with the directional rolling win rate:
		//  0.7*Empirical + 0.3*DirWinRate, with a penalty if the directional win rate
		//  is poor (< 45%, stronger below 35%) and a bonus if it is good (>= 65%).
		private decimal ComputeEmpiricalPNet_Directional(int decisionScore, bool highVol, bool vwapShock, bool isReEntry, bool postWinExhaustion, string direction, string symbol)
		{
			// The two trailing zeros go straight to ComputeEmpiricalPNet. The directional
			// adjustment here is applied only afterwards, on that result.
			decimal baseP = ComputeEmpiricalPNet(decisionScore, highVol, vwapShock, isReEntry, postWinExhaustion, 0, 0);
			// A null result means no directional history is available. In that case the base
			// estimate is returned as is, with no blending and no clamping.
			decimal? dirWr = GallaVia.TDirectionalLossTracker.GetDirectionalWinRate(symbol, direction, 10, 5, 7);

			if (!dirWr.HasValue)
				return baseP;

			// For example, baseP 0.60 with dirWr 0.30 gives 0.42 + 0.09 = 0.51, then ×0.85 =
			// 0.4335. With dirWr 0.70 it gives 0.63 ×1.05 = 0.6615. The penalty and the bonus
			// bands never overlap.
			decimal blended = 0.7m * baseP + 0.3m * dirWr.Value;

			// Strong penalty for a poor directional history
			if (dirWr.Value < 0.35m)
				blended *= 0.85m;
			else if (dirWr.Value < 0.45m)
				blended *= 0.92m; // mild punish in fragile recent history

			// Slight bonus for clean directional history
			if (dirWr.Value >= 0.65m)
				blended *= 1.05m;

			// The final value is clamped to [0.15, 0.85] after all factors have been applied.
			return Math.Max(0.15m, Math.Min(0.85m, blended));
		}

		#endregion

		// =====================================================================
		//  ComputeExecutionLevels — regime-adaptive SL/TP levels
		//
		//  ATR backbone with a regime-adaptive floor, wick cushion from a
		//  96-bar p85 window, structural swing low/high over 32 bars (24 if
		//  stable / 40 if highVol or low ATR), stop capped at 2.8 ATR and
		//  pulled 30% toward entry, then a minimum TP1:SL ratio of 0.55.
		// =====================================================================
		private BridaVio.Advisory.TExecutionLevels mComputeExecutionLevels(IList<BridaVio.Advisory.TCandle> execCandles, IReadOnlyList<decimal?> atr14Exec, int i, string rec, decimal execClose, decimal atrRegime, decimal e50, decimal e200, decimal macdNow, decimal macdSig, decimal macdHist, Advisory.TMarketStateEvaluator.MarketSnapshot market, bool atrHigh, bool atrMid, bool atrLow, bool highVol, bool vwapShock, bool isReEntry, bool postWinExhaustion, GallaVia.TAdvisoryModelType modelType, decimal atrSLmult, decimal atrTP1mult, decimal atrTP2mult)
		{
			// Bad input returns a levels object with every field zero rather than throwing. Index
			// 0 is rejected too, so the swing loop further down always has at least one prior bar.
			if (i <= 0 || execCandles == null || execCandles.Count == 0)
			{
				return new BridaVio.Advisory.TExecutionLevels
				{
					Entry = 0m,
					StopLoss = 0m,
					TakeProfit1 = 0m,
					TakeProfit2 = 0m,
					LastAtr = 0m,
					AtrFloor = 0m
				};
			}

			BridaVio.Advisory.TCandle c = execCandles[i];
			decimal entry = execClose;

			// Regime-adaptive SL floor
			decimal lastAtr = atr14Exec[i] ?? Math.Max(c.High - c.Low, 0.0001m);
			// A null ATR at bar i falls back to the bar's own high-low range, floored at 0.0001.
			decimal atrP100 = AtrPercentile(atr14Exec, i, 100, 20);
			decimal rawDay = Math.Max((c.High - c.Low) * 0.25m, 0.0001m);
			// The ratio atrP100/atrRegime is forced into [0.08, 0.15], with 0.12 when atrRegime is
			// not positive. The floor is then the largest of that scaled regime ATR, atrP100, and
			// a quarter of the current bar's range.
			decimal regimeMultDynamic = Clamp(atrRegime > 0m ? atrP100 / atrRegime : 0.12m, 0.08m, 0.15m);
			decimal atrFloor = Math.Max(atrRegime * regimeMultDynamic, Math.Max(atrP100, rawDay));
			decimal effAtr = Math.Max(lastAtr, atrFloor);
			// effAtr sizes the stops. Targets use atrForProtection, which can sit below effAtr
			// because it only needs to reach 90% of the floor.
			decimal atrForProtection = Math.Max(lastAtr, atrFloor * 0.9m);
			decimal vwapWickCushion = Math.Max(ComputeWickCushion(execCandles, i, 96, 85), 0.10m * effAtr);

			// Stop multiplier ladder
			bool surgePair = (e50 > e200 && macdNow < macdSig && macdHist < 0m) || (e50 < e200 && macdNow > macdSig && macdHist > 0m);
			// Each rung raises the multiplier only through Math.Max, so the strongest condition
			// wins and rungs never stack. For example, atrLow with vwapShock gives 1.20, not a
			// product.
			decimal stopVwapMult = 0.40m;
			if (!market.StableUp && !market.StableDown && !highVol)
				stopVwapMult = Math.Max(stopVwapMult, 0.75m);
			if (atrLow)
				stopVwapMult = Math.Max(stopVwapMult, 0.85m);
			if (highVol)
				stopVwapMult = Math.Max(stopVwapMult, 1.00m);
			if (vwapShock)
				stopVwapMult = Math.Max(stopVwapMult, 1.20m);
			if (surgePair)
				stopVwapMult = Math.Max(stopVwapMult, 0.90m);
			decimal stopVwapDist = vwapWickCushion * stopVwapMult;
			decimal stopVwapCap = vwapShock ? 0.60m * effAtr : 0.45m * effAtr;
			// The cushion distance is held between 0.08 and 0.45 of effAtr, or up to 0.60 of
			// effAtr during a VWAP shock.
			stopVwapDist = Clamp(stopVwapDist, 0.08m * effAtr, stopVwapCap);

			// Regime-adaptive ATR widening (preserve high>mid>low ordering)
			decimal slMult = atrSLmult;
			decimal tp1M = atrTP1mult;
			decimal tp2M = atrTP2mult;
			// The else-if chain means only the first matching ATR band applies. The low-ATR
			// widening also needs StableUp.
			if (atrHigh)
			{
				slMult = atrSLmult * 1.7m;
				tp1M = atrTP1mult * 0.90m;
				tp2M = atrTP2mult * 0.90m;
			}
			else if (atrMid)
			{
				slMult = atrSLmult * 1.3m;
				tp1M = atrTP1mult * 0.95m;
				tp2M = atrTP2mult * 0.95m;
			}
			else if (atrLow && market.StableUp)
			{
				slMult = atrSLmult * 0.9m;
				tp1M = atrTP1mult * 1.05m;
				tp2M = atrTP2mult * 1.05m;
			}

			// HighVol/StableDown knobs
			if (highVol || market.StableDown)
			{
				// These bounds are measured against the caller's base multipliers, not the banded
				// values. For example, with base SL 1.0 and atrLow+StableUp giving 0.9, a high-vol
				// bar lifts it back to 1.10.
				slMult = Math.Max(slMult, atrSLmult * 1.10m);
				tp1M = Math.Min(tp1M, atrTP1mult * 0.95m);
				tp2M = Math.Min(tp2M, atrTP2mult * 0.95m);
			}
			else if (market.StableUp && !highVol)
			{
				slMult = Math.Min(slMult, atrSLmult * 0.95m);
				tp1M = Math.Max(tp1M, atrTP1mult * 1.05m);
				tp2M = Math.Max(tp2M, atrTP2mult * 1.05m);
			}

			// Spin-zone direction-bias
			if (rec == "SHORT")
			{
				// Any rec other than "SHORT" or "LONG" skips the direction bias. Such a rec also
				// gets no prices below, leaving stop and targets at zero.
				slMult *= highVol ? 1.06m : 1.08m;
				tp1M *= highVol ? 1.00m : 1.02m;
				tp2M *= highVol ? 1.00m : 1.02m;
			}
			else if (rec == "LONG")
			{
				if (market.StableUp && !highVol)
				{
					slMult *= 1.03m;
					tp1M *= 1.02m;
					tp2M *= 1.02m;
				}
				else
				{
					slMult *= highVol ? 1.06m : 1.07m;
					tp1M *= 1.00m;
					tp2M *= 1.00m;
				}
			}

			// RETRACEMENT-SIZING: when in re-entry or post-win exhaustion, the
			// SL must be WIDER because retests are likelier, and the TPs are
			// pulled in.
			if (rec != "NO TRADE" && (isReEntry || postWinExhaustion))
			{
				decimal slR = isReEntry ? 1.12m : 1.00m;
				decimal tp1R = isReEntry ? 0.94m : 1.00m;
				decimal tp2R = isReEntry ? 0.97m : 1.00m;
				if (postWinExhaustion)
				{
					slR *= 1.06m;
					tp1R *= 0.92m;
					tp2R *= 0.96m;
				}
				// V2 experiment: blend 70% of the way from 1.0 for reentry safety (preserves backbone).
				if (modelType == GallaVia.TAdvisoryModelType.V2LogisticTriGate)
				{
					// Under V2 only 70% of the adjustment is kept. Re-entry after exhaustion gives
					// slR 1.12×1.06 = 1.1872, which becomes 1 + 0.1872×0.7 ≈ 1.131. tp1R 0.94×0.92
					// = 0.8648 becomes ≈ 0.905.
					slR = 1.0m + (slR - 1.0m) * 0.70m;
					tp1R = 1.0m - (1.0m - tp1R) * 0.70m;
					tp2R = 1.0m - (1.0m - tp2R) * 0.70m;
				}
				slMult *= slR;
				tp1M *= tp1R;
				tp2M *= tp2R;
				// The scaling can invert the two targets, so TP2 is pushed to 10% beyond TP1
				// whenever that happens.
				if (tp2M < tp1M) tp2M = tp1M * 1.10m;
			}

			// The multipliers go in by reference, so any change made by the risk profile feeds
			// directly into the level math below.
			mApplyRiskProfile(modelType, ref slMult, ref tp1M, ref tp2M);

			// Structural swing anchor (lookback 32, 24 if stable, 40 if highVol or low ATR)
			int tpLb = 32;
			if (market.StableUp || market.StableDown) tpLb = 24;
			else if (highVol || atrLow) tpLb = 40;
			// The swing window covers bars i-tpLb through i-1 and leaves out the current bar.
			int tpBt = Math.Max(0, i - tpLb);
			decimal tpSwl = decimal.MaxValue, tpSwh = decimal.MinValue;
			for (int t = tpBt; t < i; t++)
			{
				BridaVio.Advisory.TCandle b = execCandles[t];
				if (b.Low < tpSwl) tpSwl = b.Low;
				if (b.High > tpSwh) tpSwh = b.High;
			}
			if (tpSwl == decimal.MaxValue) tpSwl = c.Low;
			if (tpSwh == decimal.MinValue) tpSwh = c.High;

			// Compute TP1/TP2 from regime-adapted multipliers, then pull the
			// stop 30% toward entry.
			decimal t1 = 0m, t2 = 0m, st = 0m;
			if (rec == "LONG")
			{
				t1 = entry + tp1M * atrForProtection;
				t2 = entry + tp2M * atrForProtection;

				decimal atrSlDist = entry - (slMult * effAtr + stopVwapDist);
				decimal structuralSl = tpSwl - stopVwapDist;
				decimal slFloorTol = 0.60m * effAtr;
				// For a LONG, the structural stop may sit at most 0.60·effAtr below the ATR-based
				// stop. Taking the minimum then keeps the stop at least as far from entry as the
				// ATR stop.
				decimal preBlend = Math.Max(structuralSl, atrSlDist - slFloorTol);
				st = Math.Min(atrSlDist, preBlend);
				decimal capOverATR = 2.8m * effAtr;
				if (entry - st > capOverATR) st = entry - capOverATR;
				decimal exceed = (entry - st) * 0.30m;
				st += exceed;
			}
			else if (rec == "SHORT")
			{
				t1 = entry - tp1M * atrForProtection;
				t2 = entry - tp2M * atrForProtection;

				decimal atrSlDist = entry + (slMult * effAtr + stopVwapDist);
				decimal structuralSl = tpSwh + stopVwapDist;
				decimal slFloorTol = 0.60m * effAtr;
				decimal preBlend = Math.Min(structuralSl, atrSlDist + slFloorTol);
				// SHORT example: entry 100, effAtr 2, slMult 1.5, cushion 0.5 gives an ATR stop of
				// 103.5. A swing high of 102 gives a structural stop of 102.5. The result is
				// max(103.5, 102.5) = 103.5, within the 5.6 cap; pulling in 30% (1.05) gives
				// 102.45.
				st = Math.Max(atrSlDist, preBlend);
				decimal capOverATR = 2.8m * effAtr;
				if (st - entry > capOverATR) st = entry + capOverATR;
				decimal exceed = (st - entry) * 0.30m;
				st -= exceed;
			}

			// Min reward:risk cap — tighten the stop so that TP1/SL is at least 0.55.
			decimal tp1Dist = 0m, slDist = 0m;
			if (rec == "LONG")
			{
				tp1Dist = t1 - entry;
				slDist = entry - st;
			}
			else if (rec == "SHORT")
			{
				tp1Dist = entry - t1;
				slDist = st - entry;
			}
			// The slDist > 0 test guards the division. For example, tp1Dist 1.1 against slDist 2.4
			// is a ratio of 0.458, so the stop moves to 1.1/0.55 = 2.0 from entry, making the
			// ratio exactly 0.55.
			if (slDist > 0m && tp1Dist / slDist < 0.55m)
			{
				decimal maxTp1Dist = tp1Dist / 0.55m;
				if (rec == "LONG")
					st = entry - maxTp1Dist;
				else if (rec == "SHORT")
					st = entry + maxTp1Dist;
			}

			// LastAtr reports the effective ATR used for the stops, not the raw ATR at bar i.
			return new BridaVio.Advisory.TExecutionLevels
			{
				Entry = entry,
				StopLoss = st,
				TakeProfit1 = t1,
				TakeProfit2 = t2,
				LastAtr = effAtr,
				AtrFloor = atrFloor
			};
		}

		// =====================================================================
		//  SECTION: ROLLING VWAP — proximity computation.
		//
		//  Rolling VWAP over the last N candles (by time), using the typical
		//  price (high + low + close) / 3; candles without volume are skipped.
		//
		//  Inputs:
		//    candles  — price candles
		//    lookback — number of candles in rolling window
		//
		//  Returns:
		//    VWAP price, or 0 if input is empty / no volume / lookback <= 0.

		private static decimal ComputeRollingVWAP(IList<TCandle> candles, int lookback)
		{
			if (candles == null || candles.Count == 0 || lookback <= 0)
				return 0m;

			// A time-sorted copy is made, so the order of the input list does not matter and the
			// window is always the newest lookback candles.
			var sorted = candles.OrderBy(c => c.Time).ToList();
			int startIdx = Math.Max(0, sorted.Count - lookback);
			var window = sorted.Skip(startIdx).ToList();

			decimal sumPV = 0m;
			decimal sumV = 0m;

			foreach (var c in window)
			{
				decimal vol = c.Volume;
				if (vol <= 0m) continue;
				// For example, candles with typical prices 100 and 110 and volumes 1 and 3 give
				// (100 + 330) / 4 = 107.5. Bars with zero or negative volume are excluded from
				// both sums.
				decimal typical = (c.High + c.Low + c.Close) / 3m;
				sumPV += typical * vol;
				sumV += vol;
			}

			if (sumV <= 0m)
				return 0m;

			return sumPV / sumV;
		}
	}
}
