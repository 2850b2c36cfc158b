/*
 * Rebuilds closed futures round trips from raw fill history. Fills are grouped by symbol in time
 * order and replayed through a running signed net quantity. While a position is open, fills that
 * add to it and fills that reduce it each build up their own quantity, quote notional and realized
 * PnL. When the net quantity returns to exactly zero, one closed trade is emitted with
 * volume-weighted entry and close prices, and all state is cleared. Positions still open at the
 * end of the history produce nothing, and the result is ordered by close time.
 */
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GallaVia
{
    public static class TBinanceTradeRecovery
    {
        /// <summary>
        /// Rekonstruálja zatvorené obchody z futures history fills.
        /// Logika:
        /// - LONG: BUY otvorí, SELL zatvorí
        /// - SHORT: SELL otvorí, BUY zatvorí
        /// Hodnoty berieme z Binance commandiek priamo:
        /// - Quantity
        /// - QuoteQuantity
        /// - Price
        /// - Side
        /// - RealizedPnl
        /// </summary>
        public static List<TRecoveredBinanceClosedTrade> mRebuildClosedTradesFromFills(IEnumerable<BinanceFuturesUsdtTrade> fills)
        {
            var lOut = new List<TRecoveredBinanceClosedTrade>();

            if (fills == null)
                return lOut;

            // Ordering before grouping keeps each symbol's fills in timestamp order inside its
            // group, which the net-quantity replay depends on. Null fills and fills without a
            // symbol are dropped.
            foreach (var lSymbolGroup in fills
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Symbol))
                .OrderBy(x => x.Timestamp)
                .GroupBy(x => x.Symbol))
            {
                // Per-symbol state that carries from one fill to the next and is cleared whenever
                // the position is flat.
                decimal lNetQty = 0m;
                decimal lOpenQty = 0m;
                decimal lOpenNotional = 0m;
                decimal lCloseQty = 0m;
                decimal lCloseNotional = 0m;
                decimal lRealizedPnl = 0m;

                DateTime? lOpenTime = null;
                DateTime? lCloseTime = null;
                long? lEntryOrderId = null;
                long? lExitOrderId = null;
                bool? lDirectionIsLong = null;

                foreach (var lFill in lSymbolGroup)
                {
                    decimal lFillQty = Math.Abs(lFill.Quantity);
                    decimal lQuoteQty = Math.Abs(lFill.QuoteQuantity);

                    // A zero-quantity fill changes nothing and could otherwise start a trade with
                    // no direction, so it is skipped.
                    if (lFillQty <= 0m)
                        continue;

                    // BUY = +, SELL = -
                    decimal lSignedQty = lFill.Side == OrderSide.Buy ? lFillQty : -lFillQty;

                    // A fill that arrives while flat starts a new round trip. All state is cleared
                    // and this fill's side fixes the direction, so a BUY from flat is LONG and a
                    // SELL from flat is SHORT.
                    if (lNetQty == 0m)
                    {
                        lOpenTime = lFill.Timestamp;
                        lCloseTime = null;

                        lOpenQty = 0m;
                        lOpenNotional = 0m;
                        lCloseQty = 0m;
                        lCloseNotional = 0m;
                        lRealizedPnl = 0m;

                        lEntryOrderId = null;
                        lExitOrderId = null;

                        // prvý krok určí smer
                        lDirectionIsLong = (lSignedQty > 0m);
                    }

                    bool lIsEntryTrade = false;
                    bool lIsExitTrade = false;
                    decimal lReverseQty = 0m;
                    decimal lReverseNotional = 0m;

                    // Fills in the trade's direction add to the position and fills against it
                    // reduce it.
                    if (lDirectionIsLong == true)
                    {
                        if (lSignedQty > 0m)
                            lIsEntryTrade = true;
                        else
                            lIsExitTrade = true;
                    }
                    else
                    {
                        if (lSignedQty < 0m)
                            lIsEntryTrade = true;
                        else
                            lIsExitTrade = true;
                    }

                    // Vstup do pozície
                    if (lIsEntryTrade)
                    {
                        lOpenQty += lFillQty;
                        // QuoteQuantity is used when the exchange reports it, otherwise quantity
                        // times price. Example: BUY 1 at 100 then BUY 1 at 110 gives open quantity
                        // 2 and open notional 210.
                        lOpenNotional += (lQuoteQty > 0m ? lQuoteQty : (lFillQty * lFill.Price));
                        lNetQty += lSignedQty;

                        // Only the first entry fill's order id is kept. The exit id is overwritten
                        // on every closing fill, so it ends up as the last closing order.
                        if (lEntryOrderId == null)
                            lEntryOrderId = lFill.OrderId;
                    }
                    // Uzatvorenie pozície
                    else if (lIsExitTrade)
                    {
                        decimal lFillNotional = (lQuoteQty > 0m ? lQuoteQty : (lFillQty * lFill.Price));
                        // A fill larger than the open position closes it and the remainder opens
                        // a new position in the opposite direction.
                        lReverseQty = Math.Max(0m, lFillQty - Math.Abs(lNetQty));
                        lReverseNotional = lReverseQty > 0m ? lFillNotional * lReverseQty / lFillQty : 0m;
                        lCloseQty += lFillQty - lReverseQty;
                        lCloseNotional += lFillNotional - lReverseNotional;
                        // Realized PnL is taken only from closing fills, as the exchange reports
                        // it, and is not computed from prices.
                        lRealizedPnl += lFill.RealizedPnl;
                        lNetQty += lSignedQty > 0m ? (lFillQty - lReverseQty) : -(lFillQty - lReverseQty);

                        lCloseTime = lFill.Timestamp;
                        lExitOrderId = lFill.OrderId;
                    }

                    // Ak sa pozícia dostala späť do nuly, uzavreli sme jeden logický obchod
                    if (lNetQty == 0m && lOpenQty > 0m && lCloseQty > 0m)
                    {
                        // Continuing the example, SELL 2 at 120 gives close notional 240. That
                        // makes the entry price 210 / 2 = 105, the close price 240 / 2 = 120 and
                        // the quantity 2.
                        decimal lMatchedQty = Math.Min(lOpenQty, lCloseQty);

                        decimal lEntryPrice = lOpenQty > 0m ? (lOpenNotional / lOpenQty) : 0m;
                        decimal lClosePrice = lCloseQty > 0m ? (lCloseNotional / lCloseQty) : 0m;

                        lOut.Add(new TRecoveredBinanceClosedTrade
                        {
                            Symbol = lSymbolGroup.Key,
                            IsLong = lDirectionIsLong ?? true,
                            Quantity = lMatchedQty,
                            EntryPrice = lEntryPrice,
                            ClosePrice = lClosePrice,
                            EntryNotional = lOpenNotional,
                            ExitNotional = lCloseNotional,
                            RealizedPnl = lRealizedPnl,
                            OpenTimeUtc = lOpenTime ?? lCloseTime ?? DateTime.UtcNow,
                            CloseTimeUtc = lCloseTime ?? lOpenTime ?? DateTime.UtcNow,
                            EntryOrderId = lEntryOrderId,
                            ExitOrderId = lExitOrderId,
                            PositionSide = PositionSide.Both
                        });

                        // Everything is cleared so the next fill for this symbol starts a fresh
                        // round trip.
                        lNetQty = 0m;
                        lOpenTime = null;
                        lCloseTime = null;
                        lOpenQty = 0m;
                        lOpenNotional = 0m;
                        lCloseQty = 0m;
                        lCloseNotional = 0m;
                        lRealizedPnl = 0m;
                        lEntryOrderId = null;
                        lExitOrderId = null;
                        lDirectionIsLong = null;
                    }

                    // The part of a fill beyond the closed position opens a new one in the fill's direction.
                    if (lReverseQty > 0m)
                    {
                        lOpenTime = lFill.Timestamp;
                        lOpenQty = lReverseQty;
                        lOpenNotional = lReverseNotional;
                        lNetQty = lSignedQty > 0m ? lReverseQty : -lReverseQty;
                        lEntryOrderId = lFill.OrderId;
                        lDirectionIsLong = lSignedQty > 0m;
                    }
                }
            }

            // Trades from all symbols are merged into one list sorted by close time.
            return lOut
                .OrderBy(x => x.CloseTimeUtc)
                .ToList();
        }
    }
}
