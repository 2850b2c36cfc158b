/*
 * Computes entry, stop-loss and two take-profit prices for a LONG or SHORT signal at candle index
 * i. It builds an ATR floor from the current ATR, a 100-bar ATR percentile and the signal candle's
 * range, then sizes a wick cushion from recent wicks. Base multipliers are adjusted in a fixed
 * order: volatility tier, trend overlay, short side, re-entry, then risk profile. The adjusted
 * multipliers are turned into prices, the stop is blended with the recent swing extreme and
 * capped, and the stop is then moved so TP1 distance stays at least 0.55 of stop distance. Any
 * other rec value leaves all three levels at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaVio.Advisory;

using BridaVio;
namespace BridaVio.Advisory;

public partial class TAdvisoryEngine {
    private BridaVio.Advisory.TExecutionLevels mComputeExecutionLevels_Old_March(
        IList<BridaVio.Advisory.TCandle> execCandles,
        IReadOnlyList<decimal?> atr14Exec,
        int i,
        string rec,
        decimal execClose,
        decimal atrRegime,
        decimal e50,
        decimal e200,
        decimal macdNow,
        decimal macdSig,
        decimal macdHist,
        Advisory.TMarketStateEvaluator.MarketSnapshot market,
        bool atrHigh,
        bool atrMid,
        bool atrLow,
        bool highVol,
        bool vwapShock,
        bool isReEntry,
        bool postWinExhaustion,
        GallaVia.TAdvisoryModelType modelType,
        decimal atrSLmult,
        decimal atrTP1mult,
        decimal atrTP2mult) {

        // Index 0 and empty input return all-zero levels. Past this guard, i is at least 1, so the
        // swing window below always holds at least one candle.
        if (i <= 0 || execCandles == null || execCandles.Count == 0) {
            return new BridaVio.Advisory.TExecutionLevels {
                Entry = 0m,
                StopLoss = 0m,
                TakeProfit1 = 0m,
                TakeProfit2 = 0m,
                LastAtr = 0m,
                AtrFloor = 0m
            };
        }

        var signalCandle = execCandles[i];
        decimal entry = execClose;

        // If no ATR is available at i, the signal candle's range is used instead, with a tiny
        // minimum so later multiplications are never zero.
        decimal lastAtr = atr14Exec[i] ?? Math.Max(signalCandle.High - signalCandle.Low, 0.0001m);
        decimal atrPct100 = AtrPercentile(atr14Exec, i, 100, 20);
        decimal minBuf = Math.Max((signalCandle.High - signalCandle.Low) * 0.25m, 0.0001m);

        // The ratio is held between 0.08 and 0.15. For example, atrRegime 100 and atrPct100 20
        // give 0.20, which clamps to 0.15. The floor is then the largest of 15, 20 and minBuf.
        decimal vwapMult = Clamp(
            (atrRegime > 0m ? (atrPct100 / atrRegime) : 0.12m),
            0.08m,
            0.15m);

        decimal atrFloor = Math.Max(
            atrRegime * vwapMult,
            Math.Max(atrPct100, minBuf));

        decimal slAtrFloor = Math.Max(lastAtr, atrFloor);
        // Targets use a slightly lower floor (90%) than the stop, so a large percentile-driven
        // floor stretches targets less than it stretches the stop.
        decimal tpAtrFloor = Math.Max(lastAtr, atrFloor * 0.90m);

        decimal wickCushionRaw = ComputeWickCushion(execCandles, i, 96, 85);
        decimal baseWickCushion = Math.Max(wickCushionRaw, 0.10m * slAtrFloor);

        // True when the EMA50/EMA200 order disagrees with the MACD line and histogram, so trend
        // and momentum point opposite ways.
        bool noTrendSituation =
            (e50 > e200 && macdNow < macdSig && macdHist < 0m) ||
            (e50 < e200 && macdNow > macdSig && macdHist > 0m);

        // Each condition below only raises the factor through Math.Max, so the highest matching
        // value wins and the order of the checks does not matter. For example, atrLow together
        // with vwapShock gives 1.20.
        decimal baseFactor = 0.40m;

        if (!market.StableUp && !market.StableDown && !highVol) {
            baseFactor = Math.Max(baseFactor, 0.75m);
        }

        if (atrLow) {
            baseFactor = Math.Max(baseFactor, 0.85m);
        }

        if (highVol) {
            baseFactor = Math.Max(baseFactor, 1.00m);
        }

        if (vwapShock) {
            baseFactor = Math.Max(baseFactor, 1.20m);
        }

        if (noTrendSituation) {
            baseFactor = Math.Max(baseFactor, 0.90m);
        }

        decimal wickCushion = baseWickCushion * baseFactor;

        decimal maxCushion = vwapShock
            ? 0.60m * slAtrFloor
            : 0.45m * slAtrFloor;

        // The cushion is held between 8% of the stop ATR floor and 45% of it, or 60% during a VWAP
        // shock.
        wickCushion = Clamp(
            wickCushion,
            0.08m * slAtrFloor,
            maxCushion);

        decimal sl = atrSLmult;
        decimal tp1 = atrTP1mult;
        decimal tp2 = atrTP2mult;

        // These volatility tiers are exclusive: the first match wins. The low-ATR tier applies
        // only in a stable uptrend.
        if (atrHigh) {
            sl = atrSLmult * 1.7m;
            tp1 = atrTP1mult * 0.90m;
            tp2 = atrTP2mult * 0.90m;
        } else if (atrMid) {
            sl = atrSLmult * 1.3m;
            tp1 = atrTP1mult * 0.95m;
            tp2 = atrTP2mult * 0.95m;
        } else if (atrLow && market.StableUp) {
            sl = atrSLmult * 0.90m;
            tp1 = atrTP1mult * 1.05m;
            tp2 = atrTP2mult * 1.05m;
        }

        // The Min and Max calls only push a multiplier further in the same direction. An atrHigh
        // stop of 1.7x therefore survives the 1.10x floor unchanged.
        if (highVol || market.StableDown) {
            sl = Math.Max(sl, atrSLmult * 1.10m);
            tp1 = Math.Min(tp1, atrTP1mult * 0.95m);
            tp2 = Math.Min(tp2, atrTP2mult * 0.95m);
        } else if (market.StableUp && !highVol) {
            sl = Math.Min(sl, atrSLmult * 0.95m);
            tp1 = Math.Max(tp1, atrTP1mult * 1.05m);
            tp2 = Math.Max(tp2, atrTP2mult * 1.05m);
        }

        if (rec == "SHORT") {
            sl *= highVol ? 1.06m : 1.10m;
            tp1 *= highVol ? 1.00m : 1.03m;
            tp2 *= highVol ? 1.00m : 1.03m;
        }

        // For example, with FUTS, re-entry and post-win exhaustion all set, the stop factor is
        // 1.12 × 1.06 = 1.1872. Scaling its excess by 0.70 gives 1.13104. TP1 becomes 0.94 × 0.92
        // = 0.8648, which scales to 0.90536.
        if (rec != "NO TRADE" && (isReEntry || postWinExhaustion)) {
            decimal reentrySlFactor = isReEntry ? 1.12m : 1.00m;
            decimal reentryTp1Factor = isReEntry ? 0.94m : 1.00m;
            decimal reentryTp2Factor = isReEntry ? 0.97m : 1.00m;

            if (postWinExhaustion) {
                reentrySlFactor *= 1.06m;
                reentryTp1Factor *= 0.92m;
                reentryTp2Factor *= 0.96m;
            }

            if (modelType == GallaVia.TAdvisoryModelType.FUTS) {
                reentrySlFactor = 1.00m + ((reentrySlFactor - 1.00m) * 0.70m);
                reentryTp1Factor = 1.00m - ((1.00m - reentryTp1Factor) * 0.70m);
                reentryTp2Factor = 1.00m - ((1.00m - reentryTp2Factor) * 0.70m);
            }

            sl *= reentrySlFactor;
            tp1 *= reentryTp1Factor;
            tp2 *= reentryTp2Factor;

            // Keeps TP2 beyond TP1 after the uneven target factors are applied.
            if (tp2 < tp1) {
                tp2 = tp1 * 1.10m;
            }
        }

        // The multipliers are passed by reference, so the risk profile can rewrite them before
        // they become prices.
        mApplyRiskProfile(modelType, ref sl, ref tp1, ref tp2);

        int searchWindow = 32;
        if (market.StableUp || market.StableDown) {
            searchWindow = 24;
        } else if (highVol || atrLow) {
            searchWindow = 40;
        }

        // The swing scan covers the candles before i and leaves out the signal candle itself.
        int windowStart = Math.Max(0, i - searchWindow);

        decimal swingLow = decimal.MaxValue;
        decimal swingHigh = decimal.MinValue;

        for (int j = windowStart; j < i; j++) {
            var c = execCandles[j];
            if (c.Low < swingLow) swingLow = c.Low;
            if (c.High > swingHigh) swingHigh = c.High;
        }

        if (swingLow == decimal.MaxValue) swingLow = signalCandle.Low;
        if (swingHigh == decimal.MinValue) swingHigh = signalCandle.High;

        decimal stopLoss = default(decimal);
        decimal tp1Final = default(decimal);
        decimal tp2Final = default(decimal);

        if (rec == "LONG") {
            tp1Final = entry + (tp1 * tpAtrFloor);
            tp2Final = entry + (tp2 * tpAtrFloor);

            // Example: entry 100, slAtrFloor 2, sl 1.5, cushion 0.5 gives an ATR stop of 96.5. A
            // swing low of 94 gives a structural stop of 93.5. Limiting that to 1.2 below the ATR
            // stop gives 95.3, the lower of the two is 95.3, and the 5.6 cap is not hit.
            decimal atrBasedStop = entry - ((sl * slAtrFloor) + wickCushion);
            decimal structuralStop = swingLow - wickCushion;

            decimal maxOutsideExtra = 0.60m * slAtrFloor;
            decimal limitedStructuralStop = Math.Max(structuralStop, atrBasedStop - maxOutsideExtra);

            stopLoss = Math.Min(atrBasedStop, limitedStructuralStop);

            decimal tightCap = 2.8m * slAtrFloor;
            if ((entry - stopLoss) > tightCap) {
                stopLoss = entry - tightCap;
            }
        } else if (rec == "SHORT") {
            tp1Final = entry - (tp1 * tpAtrFloor);
            tp2Final = entry - (tp2 * tpAtrFloor);

            // This mirrors the LONG branch with directions reversed: the higher of the ATR stop
            // and the limited structural stop is taken, then capped at 2.8 × slAtrFloor above
            // entry.
            decimal atrBasedStop = entry + ((sl * slAtrFloor) + wickCushion);
            decimal structuralStop = swingHigh + wickCushion;

            decimal maxOutsideExtra = 0.60m * slAtrFloor;
            decimal limitedStructuralStop = Math.Min(structuralStop, atrBasedStop + maxOutsideExtra);

            stopLoss = Math.Max(atrBasedStop, limitedStructuralStop);

            decimal tightCap = 2.8m * slAtrFloor;
            if ((stopLoss - entry) > tightCap) {
                stopLoss = entry + tightCap;
            }
        }

        decimal stopDist = 0m;
        decimal tp1Dist = 0m;

        if (rec == "LONG") {
            stopDist = entry - stopLoss;
            tp1Dist = tp1Final - entry;
        } else if (rec == "SHORT") {
            stopDist = stopLoss - entry;
            tp1Dist = entry - tp1Final;
        }

        // When TP1 distance is below 0.55 of the stop distance, the stop distance is reset to
        // tp1Dist / 0.55. In the example, TP1 at 102 against a 4.7 stop distance (ratio 0.43)
        // moves the stop to about 96.36.
        if (stopDist > 0m && (tp1Dist / stopDist) < 0.55m) {
            decimal widenedStopDist = tp1Dist / 0.55m;

            if (rec == "LONG") {
                stopLoss = entry - widenedStopDist;
            } else if (rec == "SHORT") {
                stopLoss = entry + widenedStopDist;
            }
        }

        // LastAtr reports slAtrFloor, the floored value actually used for the stop, not the raw
        // ATR at i.
        return new BridaVio.Advisory.TExecutionLevels {
            Entry = entry,
            StopLoss = stopLoss,
            TakeProfit1 = tp1Final,
            TakeProfit2 = tp2Final,
            LastAtr = slAtrFloor,
            AtrFloor = atrFloor
        };
    }
}
