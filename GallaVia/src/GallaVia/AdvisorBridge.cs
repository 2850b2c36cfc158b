/*
 * Turns tracked prices into fixed-width candles across a time window and estimates ATR from the
 * same history. BuildCandlesFromTracker reads the tracker's history first. If that is empty, it
 * falls back to GetPrivatePriceHistory, which makes a random walk only while the shared static
 * sandbox flag is true. The samples are then spread evenly over from..to and grouped into buckets
 * aligned to tf. Every candle has zero volume, and the result is padded to at least 60 bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GallaVia
{
    public static class AdvisorBridge
    {
        public static List<BridaVio.Advisory.TCandle> BuildCandlesFromTracker(TPriceTracker tracker,
         DateTime from, DateTime to, TimeSpan tf, decimal seedPrice)
        {
            List<(int count, decimal price, decimal tpsAtBar)> historyPair = tracker.GetPriceHistoryAll();
            if (historyPair == null || historyPair.Count ==0)
            {
                // Simulated prices get consecutive counts starting at 1 and a zero tpsAtBar.
                var vlst = GetPrivatePriceHistory(tracker,sandbox);
                historyPair = new List<(int count, decimal price, decimal tpsAtBar)>();
                int vIdx =0;
                foreach (decimal vPrice in vlst)
                {
                    vIdx ++;
                    historyPair.Add((vIdx,vPrice,0));
                }
            }

            var ticks = (to - from);
            var n = Math.Max(1, historyPair.Count);

            // Simple mapping: map tracker prices evenly across [from..to]
          
            var pricesByTime = new List<(DateTime t, decimal p)>(n);
            // With no history and sandbox off, the result is null rather than an empty list.
            if (historyPair.Count == 0)
            {
                return null;
            }

            for (int i = 0; i < n; i++)
            {
                // Sample i lands at from + span*i/(n-1), so the first sample sits at from and the
                // last at to. For example, 5 samples over 4 hours are 1 hour apart. A single
                // sample sits at from, because the divisor is clamped to 1.
                var vTime = from.AddMilliseconds(ticks.TotalMilliseconds * i / Math.Max(1, n - 1));
                pricesByTime.Add((vTime, historyPair[i].price));
            }

            // Build candles
            var candles = new List<BridaVio.Advisory.TCandle>();
            if (pricesByTime.Count == 0) return candles;

            // t0 is the start of the tf bucket that holds the first sample, and tNext is that
            // bucket's end.
            var t0 = AlignToBucket(pricesByTime[0].t, tf);
            var tNext = t0.Add(tf);

            decimal open = pricesByTime[0].p;
            decimal high = open, low = open, close = open;
            decimal vol = 0m;

            for (int i = 0; i < pricesByTime.Count; i++)
            {
                var (t, p) = pricesByTime[i];

                // A sample at or past the bucket end closes the current candle. The while loop
                // skips empty buckets, so gaps produce no candles, and the next candle opens at
                // this sample's price.
                if (t >= tNext)
                {
                    candles.Add(new BridaVio.Advisory.TCandle(t0, open, high, low, close, vol));
                    while (t >= tNext)
                    {
                        t0 = tNext;
                        tNext = t0.Add(tf);
                    }
                    open = high = low = close = p;
                    vol = 0m; // volume is not tracked
                }
                else
                {
                    if (p > high) high = p;
                    if (p < low) low = p;
                    close = p;
                }
            }
            // flush last bar
            candles.Add(new BridaVio.Advisory.TCandle(t0, open, high, low, close, vol));

            // Backstop: ensure at least 60 bars (pad if needed)
            if (candles.Count < 60)
            {
                // pad by repeating the last close to make enough history
                while (candles.Count < 60)
                {
                    // Padded bars are flat at the last close, spaced one tf apart. For example, 10
                    // real candles gain 50 flat ones.
                    var last = candles[candles.Count - 1];
                    var pad = new BridaVio.Advisory.TCandle(last.Time.Add(tf), last.Close, last.Close, last.Close, last.Close, 0m);
                    candles.Add(pad);
                }
            }

            return candles;
        }

        public static decimal ApproxAtrFromTracker(TPriceTracker tracker, int period)
        {
            var prices = GetPrivatePriceHistory(tracker);
            // Needs at least period+1 prices, otherwise returns 0. The sandbox fallback is not
            // requested here, so an empty tracker gives 0.
            if (prices == null || prices.Count < period + 1) return 0m;

            return tracker.CalculateATR(prices, period);
        }

        static List<decimal> GetPrivatePriceHistory(TPriceTracker tracker, bool vSandBox = false)
        {
            var vList = tracker.GetPriceHistoryAll();
            if (vList != null && vList.Count >0)
            return vList.Select(x => x.Value).ToList();
            else if(vSandBox)
            {
                List<decimal> Result_Pri = new List<decimal>();
                Random rand = new Random();
                decimal VurrentPrice = 110000m; // BTC starting price
                decimal volatility = 0.004m; // 0.4% per interval

                // Generate 120 simulated intervals
                int intervals = 120;
                for (int i = 0; i < intervals; i++)
                {
                    // Each step moves the price by up to ±0.4% of its current value. The stored
                    // price is rounded to 2 decimals, but the unrounded value carries into the
                    // next step.
                    decimal change = ((decimal)(rand.NextDouble() * 2 - 1)) * VurrentPrice * volatility;
                    VurrentPrice += change;
                    Result_Pri.Add(Math.Round(VurrentPrice,2));
                }
                return Result_Pri;
            }
            else
                return new List<decimal>();
        }

        static DateTime AlignToBucket(DateTime t, TimeSpan tf)
        {
            // Integer division floors the time to a multiple of tf. For example, 10:37 with a
            // 15-minute tf becomes 10:30. The DateTime Kind is kept, and tf must be nonzero.
            var ticks = t.Ticks / tf.Ticks * tf.Ticks;
            return new DateTime(ticks, t.Kind);
        }

        /// <summary>
        /// Shared by all callers and read by BuildCandlesFromTracker to decide whether simulated
        /// prices fill an empty history.
        /// </summary>
        public static bool sandbox = true;
    }
}
