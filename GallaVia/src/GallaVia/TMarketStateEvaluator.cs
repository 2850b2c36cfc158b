/*
 * One market reading for the spot engine and the advisory engine: a candle VWAP and ATR-percent
 * volatility, the same from the live price tracker, the trend of the regime (and, when given, the
 * execution) candles, and from them the StableUp/StableDown flags, the VWAP shock flag and a score
 * adjustment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaVia;

namespace BridaVio.Advisory
{
    public enum TTrendDirection
    {
        Up,
        Down,
        Sideways
    }

    public class TMarketStateEvaluator
    {
        /// <summary>
        /// Candles in the rolling VWAP, the ATR period and the EMAs of the trend test.
        /// </summary>
        private const int VwapWindow = 20;
        private const int AtrPeriod = 14;
        private const int FastEma = 20;
        private const int SlowEma = 50;
        /// <summary>
        /// A price this many percent away from VWAP is a shock; volatility above StableVolMax
        /// percent is never a stable trend.
        /// </summary>
        private const decimal VwapShockPct = 5.0m;
        private const decimal StableVolMax = 2.0m;

        public class MarketSnapshot
        {
            public bool StableUp { get; set; }
            public bool StableDown { get; set; }
            public bool VWAPShock { get; set; }
            public decimal VWAP_Candles { get; set; }
            public decimal VWAP_Tracker { get; set; }
            public decimal VWAP_Final { get; set; }
            public decimal Vol_Candles { get; set; }
            public decimal Vol_Tracker { get; set; }
            public decimal Vol_Final { get; set; }
            /// <summary>
            /// ATR(14) as a percent of the recent closes, e.g. 1.25.
            /// </summary>
            public decimal ATR_Pct { get; set; }
            public TTrendDirection RegimeTrend { get; set; }
            public TTrendDirection ExecTrend { get; set; }
            /// <summary>
            /// Points for a 0..100 long-bias score: +10 in a stable uptrend, -10 in a stable
            /// downtrend; callers may add their own confirmations.
            /// </summary>
            public int ScoreAdjustment { get; set; }
            public string Summary { get; set; }
        }

        /// <summary>
        /// Reads candles (the regime timeframe), the tracker's live prices (pt, may be null) and
        /// execCandles (may be null; the execution timeframe's trend, else the regime's). The VWAP
        /// prefers the candles and falls back to the tracker; the final volatility is the mean of
        /// the candle and tracker readings, or the one that is available.
        /// </summary>
        public static MarketSnapshot Evaluate(IList<TCandle> candles, TPriceTracker pt, IList<TCandle> execCandles = null)
        {
            var snap = new MarketSnapshot();
            var bars = (candles ?? new List<TCandle>()).Where(c => c != null).OrderBy(c => c.Time).ToList();

            snap.VWAP_Candles = mRollingVwap(bars, VwapWindow);
            snap.ATR_Pct = TVolatilityAnalyzer.ComputeATRPercent(bars, AtrPeriod);
            snap.Vol_Candles = snap.ATR_Pct;

            if (pt != null)
            {
                snap.VWAP_Tracker = pt.ComputeMovingAverage(VwapWindow);
                snap.Vol_Tracker = pt.GetVolatility();
            }

            snap.VWAP_Final = snap.VWAP_Candles > 0m ? snap.VWAP_Candles : snap.VWAP_Tracker;
            snap.Vol_Final = snap.Vol_Candles > 0m && snap.Vol_Tracker > 0m
                ? (snap.Vol_Candles + snap.Vol_Tracker) / 2m
                : Math.Max(snap.Vol_Candles, snap.Vol_Tracker);

            decimal lastPrice = pt != null ? pt.GetCurrentPrice() : 0m;
            if (lastPrice <= 0m && bars.Count > 0) lastPrice = bars[bars.Count - 1].Close;

            snap.RegimeTrend = mTrend(bars);
            var exec = (execCandles ?? new List<TCandle>()).Where(c => c != null).OrderBy(c => c.Time).ToList();
            snap.ExecTrend = exec.Count > 0 ? mTrend(exec) : snap.RegimeTrend;

            decimal vwapDistPct = snap.VWAP_Final > 0m && lastPrice > 0m
                ? (lastPrice - snap.VWAP_Final) / snap.VWAP_Final * 100m
                : 0m;
            snap.VWAPShock = Math.Abs(vwapDistPct) >= VwapShockPct;

            bool calm = snap.Vol_Final <= StableVolMax && !snap.VWAPShock;
            snap.StableUp = calm && snap.RegimeTrend == TTrendDirection.Up && vwapDistPct >= 0m;
            snap.StableDown = calm && snap.RegimeTrend == TTrendDirection.Down && vwapDistPct <= 0m;
            snap.ScoreAdjustment = snap.StableUp ? 10 : snap.StableDown ? -10 : 0;

            snap.Summary =
                $"{(snap.StableUp ? "Stable uptrend" : snap.StableDown ? "Stable downtrend" : "Unstable / sideways")}" +
                $" | regime={snap.RegimeTrend} exec={snap.ExecTrend}" +
                $" | VWAP={snap.VWAP_Final:N2} ({vwapDistPct:+0.00;-0.00}%){(snap.VWAPShock ? " SHOCK" : "")}" +
                $" | Vol={snap.Vol_Final:F2}% ATR={snap.ATR_Pct:F2}%";
            return snap;
        }

        /// <summary>
        /// Volume-weighted typical price of the last window candles; the plain mean of the typical
        /// prices when they carry no volume, and 0 without candles.
        /// </summary>
        private static decimal mRollingVwap(List<TCandle> bars, int window)
        {
            if (bars.Count == 0) return 0m;
            var last = bars.Skip(Math.Max(0, bars.Count - window)).ToList();
            decimal volume = last.Sum(c => c.Volume);
            if (volume > 0m)
                return last.Sum(c => (c.High + c.Low + c.Close) / 3m * c.Volume) / volume;
            return last.Average(c => (c.High + c.Low + c.Close) / 3m);
        }

        /// <summary>
        /// Up when EMA20 is above EMA50 and the last close above EMA20, Down in the mirror case,
        /// Sideways otherwise or with fewer than 50 candles.
        /// </summary>
        private static TTrendDirection mTrend(List<TCandle> bars)
        {
            if (bars.Count < SlowEma) return TTrendDirection.Sideways;
            var closes = bars.Select(c => c.Close).ToList();
            decimal fast = mEma(closes, FastEma);
            decimal slow = mEma(closes, SlowEma);
            decimal last = closes[closes.Count - 1];

            if (fast > slow && last > fast) return TTrendDirection.Up;
            if (fast < slow && last < fast) return TTrendDirection.Down;
            return TTrendDirection.Sideways;
        }

        private static decimal mEma(List<decimal> values, int period)
        {
            decimal k = 2m / (period + 1);
            decimal ema = values.Take(period).Average();
            for (int i = period; i < values.Count; i++)
                ema = values[i] * k + ema * (1m - k);
            return ema;
        }
    }
}
