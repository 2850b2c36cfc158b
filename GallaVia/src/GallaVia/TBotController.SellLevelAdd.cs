/*
 * Exports price candles to a CSV file, and decides whether to add a take-profit SELL level tied to
 * an executed DCA BUY level, and how. The sell path runs in a fixed order. First it checks for a
 * duplicate under the same parent. Then it builds the target percent from the profit multiplier, a
 * fee floor and ATR, and the quantity from the tracked position or the balance. After that come
 * the parent cap, the exchange filters and a near-price band check. Only then is the level
 * appended to the sell service and logged to a trigger file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Binance.Net.Interfaces;
using GallaVia; //Bring UI enums/classes into scope
using BridaVio.Advisory;
using MeldaNo.Logger;

namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// Every rejecting rule simply returns, so a call may or may not grow vSellv2.Levels.
        /// buyLevel is null from the peak-reset callers; the new level then has parent 0.
        /// </summary>
        private async Task mTryAddSellLevelAsync(TDcaLevel buyLevel, decimal currentPrice, decimal buyPercent, decimal volFinal, bool stableUp, bool strictParentCap, string symbol, TSellServiceV2 vSellv2)
        {
            //1) Skip if we already have a SELL (pending or executed) tied to a specific dca level...
            if (SellService.Levels.FirstOrDefault(t => !t.IsLayeredEntry && t.ParentId == buyLevel?.LevelId && t.EntryPrice == buyLevel?.ExecutedPrice) != null)
            {
                return;
            }

            // Sale commission is 1.5 times CryptoPlatformCost plus 0.1, and the floor never drops
            // under 0.25. For example, a cost of 0.1 gives 0.1 + 0.05 + 0.1 = 0.25.
            decimal comissionSale = (CryptoPlatformCost + (CryptoPlatformCost / 2) + 0.1m);
            decimal feeFloor = Math.Max(0.25m, comissionSale);

            //2) dynamic TP% = profit target + vol adj ...
            var vCandles = mGetRecentCandlesCopy();
            decimal vATR = default;

            // ATR needs at least 14 candles. With fewer, or with a non-positive price, vATR stays
            // 0 and only the fee floor applies.
            if (vCandles != null && vCandles.Count >= 14)
            {
                decimal vAtrAbs = TVolatilityAnalyzer.ComputeATR(vCandles, 14);
                vATR = currentPrice > 0 ? (vAtrAbs / currentPrice) * 100m : 0m; // ATR %
            }

            // Example: buyPercent 1.5 plus multiplier 0.5 gives 2.0. An ATR of 600 at price 60000
            // is 1%, so the ATR floor is 1.2 and 2.0 stays. A calm stable uptrend lifts it to 2.2,
            // inside the 0.25 to 8 clamp, and the later 0.05 rounding keeps 2.2 (2.23 would become
            // 2.25).
            var tpPct = buyPercent + PriceTracker.GetProfitTargetMultiplier();
            var floorFromATR = Math.Max(feeFloor, vATR * 1.2m); // hybrid floor: 1.2x recent ATR%

            tpPct = Math.Max(tpPct, floorFromATR);

            if (volFinal < 1.5m && stableUp)
                tpPct *= 1.10m;

            tpPct = MathUtils.Clamp(tpPct, feeFloor, 8.0m);

            //3) Sell portion
            decimal portion = stableUp ? 60m : 100m;

            //4) Determine remaining quantity from PriceTracker...
            decimal availableQty = PriceTracker.PositionSize > 0 ? PriceTracker.PositionSize : 0.0m;
            decimal sellQty = availableQty * (portion / 100m);	
			
            // Fallback example: a balance of 1000 at price 50000 gives 1000 * 0.10 / 50000 =
            // 0.002. currentPrice must be positive here because it is the divisor.
            if (sellQty <= 0m)
            {                    
                // fallback: use 10% of the current balance, at least 0.001 units
                sellQty = Math.Max(0.001m, PriceTracker.CurrentBalance * 0.10m / currentPrice);	
            }		

            // parent-cap: ensure this SELL doesnt exceed what that BUY has available
            if (strictParentCap && buyLevel != null)
            {
                // A non-positive remainder leaves sellQty unchanged; only a positive remainder can
                // lower it.
                decimal vRemaining = GetRemainingQtyForParent(buyLevel.LevelId); // parent remaining cap

                if (vRemaining > 0)
                    sellQty = Math.Min(sellQty, vRemaining);                        
                if (sellQty <= 0)                    
                    return;
            }                

            // These values are kept when the filter call throws or returns a null part.
            decimal vMinNotional = 5.0m;
            decimal vStepSize = 0.0m;
            decimal vMinQty = 0.0m;

            try
            {
                var vFilters = await binance.mGetSymbolFiltersAsync(symbol);

                if (vFilters.Item1.HasValue)
                    vMinNotional = vFilters.Item1.Value;
                if (vFilters.Item2.HasValue)
                    vMinQty = vFilters.Item2.Value;
                if (vFilters.Item3.HasValue)
                    vStepSize = vFilters.Item3.Value;
            }
            catch { }

            // Normalizing happens before the minimum-quantity bump, so a quantity raised to
            // vMinQty is not normalized again.
            sellQty = NormalizeQuantity(sellQty, vStepSize);
            if (vMinQty > 0 && sellQty < vMinQty)               
                sellQty = vMinQty; // bump up to min qty                

            // enforce MIN_NOTIONAL: if notional too small, bump then re-normalize
            if (sellQty * currentPrice < vMinNotional)
            {
                // Example: 0.00008 at 50000 is a notional of 4, under 5, so the quantity becomes 5
                // / 50000 = 0.0001 before normalizing. If normalizing pushes it back under the
                // minimum, the level is skipped.
                var bumped = vMinNotional / currentPrice;
                sellQty = NormalizeQuantity(bumped, vStepSize);

                if (sellQty * currentPrice < vMinNotional)
                {
                    TLogger.mLog("[SELL] Notional below exchange minimum; skipping level.");
                    return;
                }
            }

            // ensure TP% is a clean step — 0.05 here
            tpPct = Math.Round(tpPct / 0.05m, MidpointRounding.AwayFromZero) * 0.05m;

            //prevent floods of similar SELL levels...
            const decimal windowPct = 0.0010m; // 0.10% window

            // Example: an existing entry of 50000 and a price of 50040 differ by 0.08%, within the
            // 0.10% window, so nothing is added. Levels with an entry of 0 are excluded because
            // the entry is the divisor. This check reads vSellv2.Levels, while the first duplicate
            // check reads SellService.Levels.
            bool vSimilarSell = vSellv2.Levels.Any(t =>
                 t.ParentId == (buyLevel?.LevelId ?? 0) &&
                  t.EntryPrice > 0 &&
                 Math.Abs(t.EntryPrice - currentPrice) / t.EntryPrice <= windowPct);

            if (vSimilarSell)
            {
                TLogger.mLog("[SELL] Similar pending SELL level exists in this band; skipping.");
                return;
            }

            // LevelId is the list size before the add, plus one, so the first level gets 1.
            var vNewSell = new TSellLevel
            {
                AmountUSD = sellQty * currentPrice,       //just for UI; sizing uses Quantity                    
                Quantity = sellQty,                       //IMPORTANT: must be ≤ remaining qty
                TriggerPercent = tpPct,                   //UI shows percent
                EntryPrice = currentPrice,                //entry for TP calculations
                Portion = portion,
                LevelId = vSellv2.Levels.Count + 1,
                ExecutionTime = DateTime.MinValue,
                ParentId = buyLevel?.LevelId ?? 0,        //tie to BUY level for UI mapping
                IsLayeredEntry = false,
                Executed = false,
            };

            //persist...
            vSellv2.Levels.Add(vNewSell);

            // Appends a tab-separated line stamped with the UTC time of day to buyselltrigger.csv
            // in the working directory. The file grows with every added level.
            var vLine = $"{DateTime.UtcNow:HH:mm:ss}\tSELL\t{currentPrice}\t{sellQty}\tTP%={tpPct:F2}\tParent={buyLevel?.LevelId ?? 0}";
            File.AppendAllText("buyselltrigger.csv", vLine + Environment.NewLine, Encoding.UTF8);
            TLogger.mLog("[SELL] New level: " + vLine);
        }		
    }
}
