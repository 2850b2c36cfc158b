/*
 * Maps raw signal scores to calibrated confidence through score bands, each carrying a historical
 * win rate, and computes MACD, signal and histogram series from closing prices. A calibrator is
 * built either from a fixed default table or from closed signals. In the second case each band
 * takes the win rate of its own wins and losses when it has enough of them, and the overall rate
 * otherwise. The bands are sorted once in the constructor and afterwards only read by
 * GetCalibratedConfidence.
 */
using BridaVio.Advisory;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaVio.Advisory
{
    public partial class TAdvisoryEngine
    {
        public class TBucketAdvisoryCalibrator : IAdvisoryCalibrator
        {
            /// <summary>
            /// Bands sorted by FromScore; lookup takes the first band that contains the score, so
            /// where bands overlap, the one starting lowest wins.
            /// </summary>
            private readonly List<TBucketCalibrationPoint> _buckets;

            public TBucketAdvisoryCalibrator(IEnumerable<TBucketCalibrationPoint> buckets)
            {
                _buckets = buckets.OrderBy(b => b.FromScore).ToList();
            }

            /// <summary>
            /// Clamps the score to 0..100, then returns the matching band's win rate clamped to
            /// 0..100 and rounded half away from zero, so 52.5 becomes 53. A score that falls in no
            /// band is returned as the clamped score itself.
            /// </summary>
            public int GetCalibratedConfidence(int rawScore, string direction, string timeframe)
            {
                if (rawScore < 0) rawScore = 0;
                if (rawScore > 100) rawScore = 100;

                var bucket = _buckets.FirstOrDefault(b => rawScore >= b.FromScore && rawScore <= b.ToScore);
                if (bucket == null) return rawScore;

                var winRate = bucket.WinRatePct;
                if (winRate < 0m) winRate = 0m;
                if (winRate > 100m) winRate = 100m;

                return (int)Math.Round(winRate, 0, MidpointRounding.AwayFromZero);
            }

            public static TBucketAdvisoryCalibrator CreateDefault()
            {
                return new TBucketAdvisoryCalibrator(new[]
                {
                    new TBucketCalibrationPoint { FromScore = 0,  ToScore = 19,  WinRatePct = 40m },
                    new TBucketCalibrationPoint { FromScore = 20, ToScore = 39,  WinRatePct = 48m },
                    new TBucketCalibrationPoint { FromScore = 40, ToScore = 59,  WinRatePct = 52m },
                    new TBucketCalibrationPoint { FromScore = 60, ToScore = 79,  WinRatePct = 60m },
                    new TBucketCalibrationPoint { FromScore = 80, ToScore = 100, WinRatePct = 68m },
                });
            }

            public static TBucketAdvisoryCalibrator CreateFromSignals(
                IEnumerable<TAdvisorySignal> signals,
                int bucketSize = 20,
                int minSignalsPerBucket = 30)
            {
                if (signals == null) throw new ArgumentNullException(nameof(signals));

                // Only signals with a close time and a settled outcome count; if there are none,
                // the fixed default table is used instead.
                var closed = signals
                    .Where(s => s.ClosedAt != null && s.Outcome != TAdvisorySignalOutcome.Pending)
                    .ToList();

                if (closed.Count == 0)
                    return CreateDefault();

                // Outcomes other than Win or Loss are dropped here, so every win rate below is
                // wins over decided trades only.
                var rows = closed
                    .Select(s => new
                    {
                        Score = s.Confidence,
                        IsWin = s.Outcome == TAdvisorySignalOutcome.Win,
                        OutcomeRaw = s.Outcome
                    })
                    .Where(x => x.OutcomeRaw == TAdvisorySignalOutcome.Win || x.OutcomeRaw == TAdvisorySignalOutcome.Loss)
                    .ToList();

                if (rows.Count == 0)
                    return CreateDefault();

                // Computed over all decided rows, including scores outside 0..100 that no band
                // will ever catch.
                var globalWinRate = rows.Count(r => r.IsWin) * 100m / rows.Count;

                // With bucketSize 20, ceil(101/20) gives 6 bands: 0-19, 20-39 and so on up to
                // 80-99, plus a last band forced to end at 100, which here holds only the score
                // 100.
                int bucketCount = (int)Math.Ceiling(101m / bucketSize);
                var points = new List<TBucketCalibrationPoint>();

                for (int i = 0; i < bucketCount; i++)
                {
                    int fromScore = i * bucketSize;
                    int toScore = (i == bucketCount - 1) ? 100 : (fromScore + bucketSize - 1);

                    var bucketRows = rows
                        .Where(r => r.Score >= fromScore && r.Score <= toScore)
                        .ToList();

                    decimal winRessh;
                    // A band with fewer than minSignalsPerBucket rows takes the overall win rate
                    // instead of its own, so a thin band is not set by a handful of trades.
                    if (bucketRows.Count >= minSignalsPerBucket)
                        winRessh = bucketRows.Count(r => r.IsWin) * 100m / bucketRows.Count;
                    else
                        winRessh = globalWinRate;

                    points.Add(new TBucketCalibrationPoint
                    {
                        FromScore = fromScore,
                        ToScore = toScore,
                        WinRatePct = winRessh
                    });
                }

                return new TBucketAdvisoryCalibrator(points);
            }
        }

        #region Indicators Old (EMA / MACD) - CLEAN VERSION

        /// <summary>
        /// Needs EMA to return lists at least as long as its input, with null where a value is not
        /// yet defined, because all three series are indexed by close position. MACD is fast EMA
        /// minus slow EMA and is null while either is null.
        /// </summary>
        private Tuple<List<decimal?>, List<decimal?>, List<decimal?>> MACDOld(IList<decimal> closes, int fast, int slow, int signal)
        {
            var emaFast = EMA(closes, fast);
            var emaSlow = EMA(closes, slow);

            var macd = new List<decimal?>(closes.Count);
            for (int i = 0; i < closes.Count; i++)
            {
                if (emaFast[i] == null || emaSlow[i] == null) macd.Add(null);
                else macd.Add(emaFast[i].Value - emaSlow[i].Value);
            }

            // signal = EMA(macd), пустые значения заменяются на 0
            var macdForEma = macd.Select(x => x ?? 0m).ToList();
            // Warm-up gaps enter the signal EMA as zeros, so early signal values are pulled toward
            // zero until the MACD series fills in.
            var emaSignal = EMA(macdForEma, signal);

            var hist = new List<decimal?>(closes.Count);
            for (int i = 0; i < closes.Count; i++)
            {
                // The histogram is null wherever MACD or signal is null, which keeps all three
                // returned lists aligned with closes.
                if (macd[i] == null || emaSignal[i] == null)
                    hist.Add(null);
                else
                    hist.Add(macd[i].Value - emaSignal[i].Value);
            }

            return new Tuple<List<decimal?>, List<decimal?>, List<decimal?>>(macd, emaSignal, hist);
        }
        #endregion

        private static readonly decimal BINANCE_FEE_RATE = 0.0005m;        // 0.05% taker fee
        private static readonly decimal SLIPPAGE_RT_PCT = 0.0002m;         // 0.02% round trip slippage
        private static readonly decimal MIN_NOTIONAL_USDT = 10m;           // Binance min notional
        private static readonly decimal MIN_QTY_EPS = 0.00000001m;         // epsilon for float comparisons
        private static readonly decimal BINANCE_TAKER_FEE = 0.00036m;
        private static readonly decimal BINANCE_MAKER_FEE = 0.00018m;

        private sealed class Lot
        {
            public decimal Qty;      // base qty >0
            public decimal Price;    // entry avg price for this lot
            public DateTime Time;    // optional
        }
    }
}
