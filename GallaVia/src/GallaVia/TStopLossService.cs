/*
 * Stop-loss entries of the spot bot: each fires once the price has fallen its TriggerPercent below
 * the position's volume-weighted entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace GallaVia
{
    public class TStopLossService
    {
        public List<TStopLoss> StopLosses { get; set; }

        public TStopLossService(List<TStopLoss> stopLosses)
        {
            StopLosses = stopLosses ?? new List<TStopLoss>();
        }

        /// <summary>
        /// Returns the armed stop with the smallest percent that the price has reached, e.g. entry
        /// 100 and a 10% stop fire at 90 or below. Without an open position (posVwap null or 0)
        /// nothing fires.
        /// </summary>
        public TStopLoss mCheckTrigger(decimal price, decimal? posVwap)
        {
            if (price <= 0m || !posVwap.HasValue || posVwap.Value <= 0m) return null;

            decimal dropPct = (posVwap.Value - price) / posVwap.Value * 100m;
            return StopLosses
                .Where(s => !s.Executed && s.TriggerPercent > 0m && dropPct >= s.TriggerPercent)
                .OrderBy(s => s.TriggerPercent)
                .FirstOrDefault();
        }
    }
}
