/*
 * The DCA (buy) levels of the spot bot and the running high they are measured from. A level fires
 * when the price has dropped its TriggerPercent below its anchor; TDcaServiceV2 wraps the same
 * Levels for the market-aware path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GallaVia
{
    public class TDcaService
    {
        private readonly TBotController _bot;

        /// <summary>
        /// Highest price seen; the anchor of levels without an EntryPrice.
        /// </summary>
        public decimal LastHigh { get; set; }
        public List<TDcaLevel> Levels { get; set; }

        public TDcaService(decimal lastHigh, List<TDcaLevel> dcaLevels, TBotController bot)
        {
            LastHigh = lastHigh;
            Levels = dcaLevels ?? new List<TDcaLevel>();
            _bot = bot;
        }

        /// <summary>
        /// Moves LastHigh up with the price and returns the first pending level whose drop from
        /// its anchor reaches its TriggerPercent, e.g. anchor 100, price 97 fires a 3% level. The
        /// level is returned unchanged; the caller marks it executed once the buy went through.
        /// Returns null when nothing fires.
        /// </summary>
        public TDcaLevel mCheckTrigger(decimal price, DateTime t)
        {
            if (price <= 0m) return null;
            if (price > LastHigh) LastHigh = price;

            foreach (var level in Levels.Where(l => !l.Executed).OrderBy(l => l.TriggerPercent))
            {
                decimal anchor = level.EntryPrice > 0m ? level.EntryPrice : LastHigh;
                if (anchor <= 0m) continue;

                decimal dropPct = (anchor - price) / anchor * 100m;
                if (dropPct >= level.TriggerPercent)
                    return level;
            }
            return null;
        }

        /// <summary>
        /// Quantity-weighted average price of the executed levels and their average quantity;
        /// (0, 0) when nothing has been executed.
        /// </summary>
        public (decimal avgPrice, decimal avgQty) mGetExecutedPriceStats()
        {
            var executed = Levels.Where(l => l.Executed && l.ExecutedPrice.HasValue && l.ExecutedPrice.Value > 0m).ToList();
            if (executed.Count == 0) return (0m, 0m);

            decimal totalQty = executed.Sum(l => l.ExecutedQuantity ?? 0m);
            decimal avgPrice = totalQty > 0m
                ? executed.Sum(l => l.ExecutedPrice.Value * (l.ExecutedQuantity ?? 0m)) / totalQty
                : executed.Average(l => l.ExecutedPrice.Value);
            return (avgPrice, totalQty / executed.Count);
        }
    }
}
