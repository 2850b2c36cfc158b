/*
 * Trailing stops of the spot bot: each arms after its gain over the position's entry, follows the
 * peak, and fires when the price gives back its TrailPercent from that peak.
 */
using System;
using System.Collections.Generic;

namespace GallaVia
{
    public class TTrailingStopService
    {
        public List<TTrailingStop> TrailingStops { get; set; }

        public TTrailingStopService(List<TTrailingStop> trailingStops)
        {
            TrailingStops = trailingStops ?? new List<TTrailingStop>();
        }

        /// <summary>
        /// Arms, raises the peak of, and tests every stop that is not executed. Example: entry 100,
        /// ActivateAfterGain 8 arms at 108; with a peak of 120 and TrailPercent 3 it fires at 116.4
        /// or below. A stop in its cooldown does not fire. Without an open position nothing
        /// happens.
        /// </summary>
        public TTrailingStop mCheckTrigger(decimal price, decimal? posVwap)
        {
            if (price <= 0m || !posVwap.HasValue || posVwap.Value <= 0m) return null;

            foreach (var stop in TrailingStops)
            {
                if (stop.Executed) continue;

                if (!stop.Active)
                {
                    decimal gainPct = (price - posVwap.Value) / posVwap.Value * 100m;
                    if (gainPct < stop.ActivateAfterGain) continue;
                    stop.Active = true;
                    stop.PeakPrice = price;
                }

                if (price > stop.PeakPrice) stop.PeakPrice = price;

                decimal fallPct = stop.PeakPrice > 0m ? (stop.PeakPrice - price) / stop.PeakPrice * 100m : 0m;
                if (fallPct >= stop.TrailPercent && DateTime.UtcNow >= stop.CooldownUntilUtc)
                    return stop;
            }
            return null;
        }
    }
}
