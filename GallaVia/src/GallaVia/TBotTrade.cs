/*
 * A spot trade in the form the advisory engine reads (win rates, PnL look-back), and the mapping
 * from the bot's recorded trades.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaVio.Advisory;

namespace BridaVio.Advisory
{
    public enum TradeSide
    {
        Buy,
        Sell
    }

    public class TBotTrade
    {
        public DateTime Time { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public TradeSide Side { get; set; }
        /// <summary>
        /// Realized profit of a sell; null for buys.
        /// </summary>
        public decimal? PnL { get; set; }
    }
}

namespace GallaVia
{
    public static class TradeMapper
    {
        /// <summary>
        /// Keeps the buys and sells that did not fail, oldest first; other actions (e.g. REPAY)
        /// are dropped. A sell carries its recorded Profit as PnL.
        /// </summary>
        public static List<TBotTrade> ToBotTrades(IEnumerable<TTradeFlow> trades)
        {
            var result = new List<TBotTrade>();
            if (trades == null) return result;

            foreach (var t in trades.OrderBy(x => x.Date))
            {
                if (t.Status != null && t.Status.Contains("Failed")) continue;

                bool isBuy = string.Equals(t.Action, "Buy", StringComparison.OrdinalIgnoreCase);
                bool isSell = string.Equals(t.Action, "Sell", StringComparison.OrdinalIgnoreCase);
                if (!isBuy && !isSell) continue;

                result.Add(new TBotTrade
                {
                    Time = t.Date,
                    Price = t.PricePerUnit,
                    Quantity = t.Quantity,
                    Side = isBuy ? TradeSide.Buy : TradeSide.Sell,
                    PnL = isSell ? t.Profit : (decimal?)null
                });
            }
            return result;
        }
    }
}
