/*
 * Decides, on each price tick, which buy level the bot should act on. CheckTriggerV2 walks the
 * levels in list order and measures the drop from each level's entry price, or from the running
 * high when it has none. It returns the first unexecuted level whose drop reaches its trigger, and
 * sizes that level from the tracker's balance, volatility and maximum trade size when it has no
 * amount yet. Any executed buy less than 30 minutes old blocks every level. When nothing
 * qualifies, ShouldBreakIceV2 lets the bot build a new level, but only in a stable, low-volatility
 * uptrend outside that same cooldown.
 */
using MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVio.Advisory;

namespace GallaVia
{

    public class TDcaServiceV2
    {
        /// <summary>
        /// Supplies the price tracker, sell levels, DCA stats, sizing and level creation; it is
        /// dereferenced without checks, so a null bot fails on the first call.
        /// </summary>
        private readonly TBotController _bot;
        private const bool LOG_BUY_DEBUG = true;   // samme ønskede debug-skik
        /// <summary>
        /// Fallback anchor for levels with no entry price; zero means not yet known and is filled
        /// from the tracker on the next check.
        /// </summary>
        public decimal LastHigh { get; private set; }
        public List<TDcaLevel> Levels { get; }
        public TDcaServiceV2(decimal lastHigh, List<TDcaLevel> dcaLevels,TBotController bot)
        {
            LastHigh = lastHigh;
            // A null list becomes empty, so every check goes straight to the IceBreak evaluation.
            Levels = dcaLevels ?? new List<TDcaLevel>();
            _bot = bot;
        }

       



        /// <summary>
        /// Checks whether the current price triggers any BUY (DCA) levels.
        /// If triggered, calculates investment and quantity automatically.
        /// </summary>
        public async Task<TDcaLevel> CheckTriggerV2(string vsymbol, TMarketStateEvaluator.MarketSnapshot vmarket, decimal currentPrice, DateTime transTimeUtc, TSellServiceV2 vSellv2)
        {
            // Unspecified times are taken as UTC so the cooldown compares against stored execution
            // times in the same sense.
            if (transTimeUtc.Kind == DateTimeKind.Unspecified)
                transTimeUtc = DateTime.SpecifyKind(transTimeUtc, DateTimeKind.Utc);

            // Sørg for at LastHigh er aktuel
            if (LastHigh == 0m)
                LastHigh = _bot.PriceTracker.LastHigh;

            // 1) Først: sædvanlig DCA pr. level (du har allerede denne logik)
            foreach (var level in Levels)
            {
                // Example: anchor 100 and price 97 give a drop of 3%, which fires a level whose
                // trigger is 2.5 but not one at 3.5; a price above the anchor gives a negative
                // drop and never fires.
                var anchor = level.EntryPrice > 0 ? level.EntryPrice : LastHigh;
                if (anchor <= 0m) continue;

                var dropPct = (anchor - currentPrice) / anchor * 100m;
                TLogger.mLog($"[BUY-EVAL] lvl={level.LevelId} drop={dropPct:F2}% price={currentPrice:F4} anchor={anchor:F4} trig={level.TriggerPercent:F2}");

                // Executed levels are skipped only after the log line, so every level's drop is
                // logged on every tick.
                if (level.Executed) continue;
                if (dropPct < level.TriggerPercent) continue;

                // opdater tracker som i din eksisterende kode
                _bot.PriceTracker.Update(currentPrice);
                // Refreshing LastHigh here makes later levels without an entry price use the
                // tracker's current high as their anchor.
                LastHigh = _bot.PriceTracker.LastHigh;

                // cooldown
                var lastExec = Levels
                    .Where(x => x.Executed && x.ExecutedPrice.HasValue)
                    .OrderByDescending(x => x.ExecutionTime)
                    .FirstOrDefault();

                // The cooldown uses the newest executed level across the whole list, not the level
                // under test: a buy executed 20 minutes before this tick blocks all levels for 10
                // more minutes.
                if (lastExec?.ExecutionTime.HasValue == true &&
                    lastExec.ExecutionTime.Value.AddMinutes(30) > transTimeUtc)
                {
                    TLogger.mLog($"[BUY-EVAL] lvl={level.LevelId} skipped due to cooldown.");
                    continue;
                }

                // UpdateNew is consulted on every hit; a missing buy signal, a sell signal or a
                // non-positive maximum trade size rejects this level, and the loop tries the next
                // one.
                var (buy, sell, mts, minprft, maxtsiz, percent) = _bot.PriceTracker.UpdateNew(currentPrice, _bot.BuyThreshold, _bot.SellThreshold, _bot.CryptoPlatformCost, vmarket);
                if (!buy || sell || maxtsiz <= 0m)
                {
                    TLogger.mLog($"[BUY-EVAL] lvl={level.LevelId} hit but UpdateNew rejected (buy={buy}, sell={sell}, maxTradeSize={maxtsiz}).");
                    continue;
                }

                // beregn amount/qty som du allerede gør
                if (level.AmountUSD == 0m && level.Quantity == 0m)
                {
                    // Sizing runs only for levels with neither an amount nor a quantity, so preset
                    // levels are returned exactly as configured.
                    var (avgDcaPrice, avgQuantity) = _bot.DCA.mGetExecutedPriceStats();
                    var (qty, usd) = _bot.mCalculateBuyQuantity(
                        currentPrice,
                        _bot.PriceTracker.GetVolatilityAvg(),
                        _bot.PriceTracker.CurrentBalance,
                        maxtsiz,
                        avgDcaPrice,
                        0.50m
                    );
                    // Only the USD amount falls back, to a quarter of the balance (1,000 gives
                    // 250); Quantity is stored as computed either way.
                    if (usd <= 0m) usd = _bot.PriceTracker.CurrentBalance * 0.25m;

                    level.AmountUSD = usd;
                    level.Quantity = qty;

                    if (level.EntryPrice == 0m)
                        level.EntryPrice = currentPrice;

                    // The trigger can only rise: a configured 2% with a tracker percent of 3
                    // becomes 3%.
                    level.TriggerPercent = Math.Max(level.TriggerPercent, percent);
                }

                // ✅ Return straks første regulære DCA-level der opfylder betingelserne
                return level;
            }

            // 2) Ingen regulære DCA-levels ramt → evaluér IceBreak
            var lastExecuted = Levels
                .Where(x => x.Executed && x.ExecutedPrice.HasValue)
                .OrderByDescending(x => x.ExecutionTime)
                .FirstOrDefault();

            var lastSell = _bot.SellService.Levels
                .Where(x => x.Executed && x.ExecutedPrice.HasValue)
                .OrderByDescending(x => x.ExecutionTime)
                .FirstOrDefault();

            // The IceBreak check gets the newest executed buy, so its cooldown matches the
            // per-level one.
            if (ShouldBreakIceV2(currentPrice, lastExecuted, transTimeUtc))
            {
                // With no executed buy yet, a default template anchored at the current price seeds
                // the new level; lastSell may be null here.
                var seed = lastExecuted ?? new TDcaLevel
                {
                    TriggerPercent = 0.75m,
                    AmountUSD = 50m,
                    EntryPrice = currentPrice,
                    Executed = false,
                    ExecutedPrice = null,
                    ExecutionTime = DateTime.MinValue,
                    IsLayeredEntry = false
                };

                var newLevel = await _bot.mCreateBuyLevelV2(vsymbol, currentPrice, seed, lastSell, vSellv2);
                TLogger.mLog($"[BUY-EVAL] BreakIce lvl={seed.LevelId} price={currentPrice:F4} trig={seed.TriggerPercent:F2} newlevel={(newLevel != null)}");
                // This may return null when the bot creates no level, which callers see the same
                // as no trigger.
                return newLevel;
            }

            // Intet trigget
            return null;
        }

        /// <summary>
        /// Earlier variant of the BUY (DCA) trigger check: no UpdateNew rejection and only the USD amount is calculated.
        /// </summary>
        public async Task<TDcaLevel> CheckTriggerV2oLD(string vsymbol, TMarketStateEvaluator.MarketSnapshot vmarket, decimal currentPrice, DateTime transTimeUtc, TSellServiceV2 vSellv2)
        {
            // Same flow as CheckTriggerV2, but UpdateNew cannot reject a hit, it is called only
            // when sizing is needed, Quantity is never set and the trigger percent is never
            // raised.
            if (transTimeUtc.Kind == DateTimeKind.Unspecified)
                transTimeUtc = DateTime.SpecifyKind(transTimeUtc, DateTimeKind.Utc);

            if (LastHigh == 0m)
                LastHigh = _bot.PriceTracker.LastHigh;

            foreach (var level in Levels)
            {
                var anchor = level.EntryPrice > 0 ? level.EntryPrice : LastHigh;
                if (anchor <= 0m) continue;

                var dropPct = (anchor - currentPrice) / anchor * 100m;
                TLogger.mLog($"[BUY-EVAL] lvl={level.LevelId} drop={dropPct:F2}% price={currentPrice:F4} anchor={anchor:F4} trig={level.TriggerPercent:F2}");

                // Executed or not-yet-deep-enough levels are skipped after logging, as in
                // CheckTriggerV2.
                if (level.Executed || dropPct < level.TriggerPercent) continue;

                _bot.PriceTracker.Update(currentPrice);
                LastHigh = _bot.PriceTracker.LastHigh;

                var newestExecuted = Levels
                    .Where(x => x.Executed && x.ExecutedPrice.HasValue)
                    .OrderByDescending(x => x.ExecutionTime)
                    .FirstOrDefault();

                var inCooldown = newestExecuted?.ExecutionTime.HasValue == true &&
                                 newestExecuted.ExecutionTime.Value.AddMinutes(30) > transTimeUtc;
                if (inCooldown) continue;

                if (level.AmountUSD == 0m && level.Quantity == 0m)
                {
                    var avgPrice = _bot.DCA.mGetExecutedPriceStats().Item1;
                    // Only the maximum trade size is taken from UpdateNew; its buy and sell
                    // signals are ignored here.
                    var tradeSize = _bot.PriceTracker.UpdateNew(currentPrice, _bot.BuyThreshold, _bot.SellThreshold, _bot.CryptoPlatformCost, vmarket).Item5;

                    var amount = _bot.mCalculateBuyQuantity(
                        currentPrice,
                        _bot.PriceTracker.GetVolatilityAvg(),
                        _bot.PriceTracker.CurrentBalance,
                        tradeSize,
                        avgPrice,
                        0.50m
                    ).Item2;
                    // The quarter-balance fallback applies only when the amount is exactly zero,
                    // so a negative amount is stored as returned.
                    if (amount == 0m) amount = _bot.PriceTracker.CurrentBalance * 0.25m;

                    level.AmountUSD = amount;

                    if (level.EntryPrice == 0m)
                        level.EntryPrice = currentPrice;
                }

                return level;
            }

            var previousBuy = Levels
                .Where(x => x.Executed && x.ExecutedPrice.HasValue)
                .OrderByDescending(x => x.ExecutionTime)
                .FirstOrDefault();

            var previousSell = _bot.SellService.Levels
                .Where(x => x.Executed && x.ExecutedPrice.HasValue)
                .OrderByDescending(x => x.ExecutionTime)
                .FirstOrDefault();

            // Without an IceBreak the method returns null; otherwise the newest buy, or a default
            // template, seeds mCreateBuyLevelV2.
            if (!ShouldBreakIceV2(currentPrice, previousBuy, transTimeUtc))
                return null;

            var template = previousBuy ?? new TDcaLevel
            {
                TriggerPercent = 0.75m,
                AmountUSD = 50m,
                EntryPrice = currentPrice,
                Executed = false,
                ExecutedPrice = null,
                ExecutionTime = DateTime.MinValue,
                IsLayeredEntry = false
            };

            var created = await _bot.mCreateBuyLevelV2(vsymbol, currentPrice, template, previousSell, vSellv2);
            TLogger.mLog($"[BUY-EVAL] BreakIce lvl={template.LevelId} price={currentPrice:F4} trig={template.TriggerPercent:F2} newlevel={(created != null)}");
            return created;
        }


        private bool ShouldBreakIceV2(decimal currentPrice, TBaseLevel lastExecuted, DateTime transTimeUtc)
        {
            // Both readings are taken before the cooldown test, so the tracker is queried even
            // when the result is already false.
            var currentVolatility = _bot.PriceTracker.GetVolatility();
            var stableUptrend = _bot.PriceTracker.IsStableUptrend(10, 1.5m);

            // Cooldown: ingen ny IceBreak hvis seneste købelevel kom for nylig
            if (lastExecuted?.ExecutionTime.HasValue == true &&
                lastExecuted.ExecutionTime.Value.AddMinutes(30) > transTimeUtc)
            {
                // A buy executed less than 30 minutes before this tick blocks IceBreak, whatever
                // the trend; a level without an execution time never blocks it.
                return false;
            }

            // Krav: stabil optrend + lav volatilitet
            return stableUptrend && currentVolatility < 1.2m;
        }






    }
}
