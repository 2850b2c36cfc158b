/*
 * The sell levels of the spot bot and the running low they are measured from. A level fires when
 * the price has risen its TriggerPercent above its anchor; TSellServiceV2 wraps the same Levels
 * for the market-aware path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldaNo.Logger;

namespace GallaVia
{
    public class TSellService
    {
        private readonly TBotController _bot;
        /// <summary>
        /// Quantity sold against each buy level, keyed by the buy's LevelId.
        /// </summary>
        private readonly Dictionary<int, decimal> _saleAllocations = new Dictionary<int, decimal>();

        /// <summary>
        /// Lowest price seen; the anchor of levels without an EntryPrice.
        /// </summary>
        public decimal LastLow { get; set; }
        public List<TSellLevel> Levels { get; set; }

        public TSellService(decimal lastLow, List<TSellLevel> sellLevels, TBotController bot)
        {
            LastLow = lastLow;
            Levels = sellLevels ?? new List<TSellLevel>();
            _bot = bot;
        }

        /// <summary>
        /// Moves LastLow down with the price and returns the first pending level whose rise above
        /// its anchor reaches its TriggerPercent, e.g. a level bought at 100 with 3% fires at 103.
        /// Returns null when nothing fires.
        /// </summary>
        public TSellLevel mCheckTrigger(decimal price)
        {
            if (price <= 0m) return null;
            if (LastLow == 0m || price < LastLow) LastLow = price;

            foreach (var level in Levels.Where(l => !l.Executed).OrderBy(l => l.TriggerPercent))
            {
                decimal anchor = level.EntryPrice > 0m ? level.EntryPrice : LastLow;
                if (anchor <= 0m) continue;

                decimal risePct = (price - anchor) / anchor * 100m;
                if (risePct >= level.TriggerPercent)
                    return level;
            }
            return null;
        }

        /// <summary>
        /// Books qty as sold against the buy level parentLevelId and logs the running total.
        /// </summary>
        public void RegisterSaleAllocation(int parentLevelId, decimal qty)
        {
            _saleAllocations.TryGetValue(parentLevelId, out var sold);
            _saleAllocations[parentLevelId] = sold + qty;
            TLogger.mLog($"[SELL-ALLOC] buy lvl={parentLevelId} +{qty:F8} total={sold + qty:F8}");
        }
    }
}
