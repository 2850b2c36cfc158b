/*
 * Decides, for a given price, whether to propose one sell against the bot's executed buy lots, and
 * returns that sell level or null. EvaluateSellOpportunityV2 takes a market snapshot (trend flags,
 * VWAP, volatility) and a gain anchor, then walks the configured sell levels through three
 * strategies and, failing those, tries a synthetic sell. Every accepted path groups profitable
 * lots with BuildSellBatch and scales their remaining quantity by CalculateAdaptivePortion. All
 * paths share the same lot eligibility rule, remaining-quantity reader and fee-and-slippage
 * friction. The two older evaluators size with ResolveDesiredQty capped by GetMaxProfitableSellQty
 * instead of a batch. Evaluation writes EarlyExitAttempted and SyntheticSellSuggested onto the
 * shared levels and lots, so later calls skip those exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldaNo.Logger;
using BridaVio.Advisory;

namespace GallaVia
{
    /// <summary>
    /// Holds the sell levels and a reference to the bot controller, whose DCA buy lots, candles and
    /// price tracker every evaluation reads; the only state it changes is the flags it writes on
    /// those shared levels and lots.
    /// </summary>
    public class TSellServiceV2
    {
        public decimal LastLow { get; private set; }
        /// <summary>
        /// Never null after construction, because a null argument becomes an empty list. The
        /// caller's list instance is kept, so flags set here on its levels, such as
        /// EarlyExitAttempted, are seen by anyone else holding it.
        /// </summary>
        public List<TSellLevel> Levels { get; }
        /// <summary>
        /// Supplies DCA.Levels (the buy lots), recent candles and PriceTracker. The evaluators
        /// dereference it directly, while the anchor and sizing helpers return 0 when the bot or
        /// its lot list is null.
        /// </summary>
        private readonly TBotController _bot;

        public TSellServiceV2(decimal lastLow, List<TSellLevel> sellLevels, TBotController bot)
        {
            LastLow = lastLow;
            Levels = sellLevels ?? new List<TSellLevel>();
            _bot = bot;
        }

        // Fricción total ida y vuelta: fee compra + fee venta + slippage estimado + margen
        private static decimal RoundTripFrictionPct => FEE_PCT_PER_SIDE * 2m + SLIP_PCT + EPSILON_PCT;

        // Límite de lotes por batch de venta; el límite de monto lo impone BATCH_MIN_USD_GAIN
        private const int BATCH_MAX_LOTS = 50;

        /// <summary>
        /// Nivel de venta activo (no ejecutado) asociado al lote de compra, el de menor trigger.
        /// </summary>
        private static TSellLevel FindActiveSellLevelForBuy(dynamic buy, IEnumerable<TSellLevel> sellLevels)
        {
            // With no sell levels there is nothing to match. A lot matches unexecuted sell levels
            // whose ParentId equals its LevelId. When several match, the lowest TriggerPercent
            // wins, so the nearest exit sets the target.
            if (sellLevels == null) return null;
            try
            {
                // buy is dynamic, so a missing LevelId or a comparison that cannot bind fails at
                // run time; the catch turns any such failure into no matching level.
                var buyId = buy.LevelId;
                return sellLevels
                    .Where(s => s.ParentId == buyId && !s.Executed)
                    .OrderBy(s => s.TriggerPercent)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// % objetivo del nivel de venta: TriggerPercent si está definido, si no la distancia EntryPrice vs precio de compra.
        /// </summary>
        private static decimal? GetTargetPctFromSellLevel(TDcaLevel buy, TSellLevel sell)
        {
            if (sell == null) return null;
            // A positive TriggerPercent is returned as the target directly; zero or negative falls
            // through to the price-based form.
            if (sell.TriggerPercent > 0m) return sell.TriggerPercent;
            // Derives the target from prices: an EntryPrice of 103 against a buy filled at 100
            // gives (103 - 100) / 100 * 100 = 3%. An EntryPrice below the fill gives a negative
            // target, and a null fill price fails the check.
            if (sell.EntryPrice > 0m && buy.ExecutedPrice > 0m)
                return (sell.EntryPrice - buy.ExecutedPrice) / buy.ExecutedPrice * 100m;
            // Null lets the caller fall back to its own default.
            return null;
        }

        private decimal? GetPerLevelTargetPctOrNull(TDcaLevel b)
        {
            // Returns null, so in IsSellEligible the fallback chain goes on to
            // DefaultSellTargetPct.
            return null;
        }

        /// <summary>
        /// Un lote es elegible si su gain supera el objetivo + fricción y deja al menos MinUsdGainFloor en USD.
        /// </summary>
        private bool IsSellEligible(TDcaLevel b, IEnumerable<TSellLevel> sells, decimal currPrice)
        {
            // Only executed lots with a positive fill price are considered. This also keeps the
            // division by buyPx below away from zero.
            if (b == null || !b.Executed) return false;
            if (!b.ExecutedPrice.HasValue || b.ExecutedPrice.Value <= 0m) return false;

            // Fully sold lots, whose remaining quantity is 0, are rejected, and a non-positive
            // current price rejects every lot.
            decimal rem = GetRemainingQty(b);
            if (rem <= 0m) return false;
            if (currPrice <= 0m) return false;

            decimal buyPx = b.ExecutedPrice.Value;
            var sell = FindActiveSellLevelForBuy(b, sells);
            // Target order: the matched sell level's percentage, then the per-level hook, then the
            // 0.60% default.
            decimal? targetPct = GetTargetPctFromSellLevel(b, sell) ?? GetPerLevelTargetPctOrNull(b) ?? DefaultSellTargetPct;
            if (!targetPct.HasValue) return false;

            // Gain of this lot alone, measured from its own fill price and not from the anchor the
            // evaluators use.
            decimal gainPct = (currPrice - buyPx) / buyPx * 100m;

            // Sin nivel de venta asociado: piso de catch-up
            decimal effectiveTarget = (sell == null && !GetTargetPctFromSellLevel(b, sell).HasValue)
                ? Math.Max(CatchUpSellPct, targetPct.Value)
                : targetPct.Value;

            // With no matched level, GetTargetPctFromSellLevel also returns null, so the target is
            // max(0.40, resolved target), which is 0.60 with the default. Adding the 0.27
            // friction, the lot needs gainPct + 0.02 >= 0.87, that is at least 0.85%. Bought at
            // 100, it passes at 100.85 and fails at 100.84.
            if (gainPct + EPSILON_PCT < effectiveTarget + RoundTripFrictionPct) return false;
            // A lot past its percentage target is still rejected if its gross gain is under 0.10
            // USD. Bought at 100 and now at 101, with 0.05 units left, it gains 0.05 USD and
            // fails.
            if ((currPrice - buyPx) * rem < MinUsdGainFloor) return false;
            return true;
        }

        /// <summary>
        /// Candidatas elegibles (opcionalmente de un grupo), orden por USD gain.
        /// Parar cuando USD gain >= $3 o al llegar a BATCH_MAX_LOTS; si no se llega a $3, batch vacío.
        /// </summary>
        private List<TDcaLevel> BuildSellBatch(
            IEnumerable<TDcaLevel> buys,
            IEnumerable<TSellLevel> sells,
            decimal currPrice,
            long requiredGroupId,
            out decimal batchUsdGain)
        {
            // The out value is reset first, so every early return reports zero gain.
            batchUsdGain = 0m;
            var result = new List<TDcaLevel>();
            // Missing lot or level lists, or a non-positive price, give an empty batch.
            if (buys == null || sells == null || currPrice <= 0) return result;

            var candidates = new List<SellCandidate>();
            foreach (var b in buys)
            {
                // A non-zero requiredGroupId keeps only the lot whose LevelId equals it. Every
                // caller in this class passes 0, which admits all lots.
                if (requiredGroupId != 0 && b.LevelId != requiredGroupId) continue;
                if (!IsSellEligible(b, sells, currPrice)) continue;
                // ExecutedPrice has a value here because IsSellEligible already required a
                // positive fill price.
                decimal usdGain = (currPrice - b.ExecutedPrice.Value) * GetRemainingQty(b);
                if (usdGain <= 0) continue;
                candidates.Add(new SellCandidate(b, usdGain));
            }
            // Sorted by USD gain, largest first, so the fewest and most profitable lots reach the
            // 3 USD threshold first. List.Sort is unstable, so equal gains keep no fixed order.
            candidates.Sort((a, b) => b.UsdGain.CompareTo(a.UsdGain));

            // Greedy fill: gains of 2.0, 0.8 and 0.5 accumulate to 2.0, 2.8 and 3.3, so the loop
            // stops after the third lot with batchUsdGain at 3.3. Reaching the 50th lot also stops
            // it, even if the sum is still below 3.
            for (int i = 0; i < candidates.Count; i++)
            {
                result.Add(candidates[i].Lot);
                batchUsdGain += candidates[i].UsdGain;
                if (result.Count >= BATCH_MAX_LOTS || batchUsdGain >= BATCH_MIN_USD_GAIN)
                    break;
            }

            // A batch that never reached 3 USD, for example only 2.0 and 0.8 available (2.8), is
            // discarded and its gain reset to 0. The evaluators treat an empty batch as no sell.
            if (batchUsdGain < BATCH_MIN_USD_GAIN)
            {
                batchUsdGain = 0m;
                return new List<TDcaLevel>();
            }
            return result;
        }

        /// <summary>
        /// Precio medio ponderado del batch (asignación proporcional al remanente de cada lote) para imputar solo a este trigger de venta.
        /// Debe usarse con decimal (no int para qty/precio).
        /// </summary>
        public decimal WeightedAvgBuyPriceForAllocation(
            IReadOnlyList<TDcaLevel> lots,
            decimal totalSellQty)
        {
            // A non-positive sell quantity returns 0 rather than a price.
            if (totalSellQty <= 0m) return 0m;
            // totalRem sums remaining quantity over every lot passed in, without the executed and
            // price checks that the second loop applies.
            decimal totalRem = 0m;
            for (int li = 0; li < lots.Count; li++)
                if (GetRemainingQty(lots[li]) > 0m)
                    totalRem += GetRemainingQty(lots[li]);
            if (totalRem <= 0m) return 0m;
            decimal sumWeightAndQty = 0m;
            decimal sumPriceQty = 0m;
            for (int i = 0; i < lots.Count; i++)
            {
                var lot = lots[i];
                if (!lot.Executed) continue;
                if (!lot.ExecutedPrice.HasValue) continue;
                decimal rem = GetRemainingQty(lot);
                if (rem <= 0m) continue;
                // Each lot's share is its fraction of totalRem. Shares stay proportional to
                // remaining quantity whether or not the cap at rem applies, so the result is the
                // remaining-weighted average fill price of the qualifying lots. For example, with
                // 2 units left at 100 and 1 at 130, selling 1.5 takes 1.0 and 0.5, giving (100 +
                // 65) / 1.5 = 110.
                decimal take = totalSellQty * (rem / totalRem);
                decimal use = take <= rem ? take : rem;
                sumWeightAndQty += use;
                sumPriceQty += lot.ExecutedPrice.Value * use;
            }
            // Zero when no lot qualified.
            return sumWeightAndQty > 0m ? (sumPriceQty / sumWeightAndQty) : 0m;
        }

        /// <summary>
        /// Anchor para GAINS (UI y evaluación de salida): promedio ponderado por remanente de
        /// los lotes actuales. Si el último executed price quedó por debajo del 93% del promedio,
        /// se ancla a ese último precio.
        /// </summary>
        private decimal GetCurrentBuyAnchorForGains()
        {
            // Without a bot or a buy lot list there is no anchor, and a 0 makes the evaluators
            // skip every level.
            if (_bot?.DCA?.Levels == null) return 0m;

            decimal weightedSum = 0m;
            decimal remainingQty = 0m;

            // 1) Average ponderado por remanente (refleja estado actual del lote)
            foreach (var b in _bot.DCA.Levels)
            {
                // Only executed lots with a positive price and quantity still held count, so fully
                // sold lots do not pull the average.
                if (!b.Executed) continue;
                if (!b.ExecutedPrice.HasValue) continue;

                decimal p = b.ExecutedPrice.Value;
                if (p <= 0) continue;

                decimal rem = GetRemainingQty(b);
                if (rem <= 0) continue;

                // Each fill price is weighted by the quantity still held, not the quantity
                // originally bought.
                weightedSum += p * rem;
                remainingQty += rem;
            }

            decimal avgP = 0m;
            if (remainingQty > 0)
                avgP = weightedSum / remainingQty;

            // 2) Último executedPrice
            var lastBuy = _bot.DCA.Levels
                .Where(b => b.Executed && b.ExecutedPrice != null)
                .OrderByDescending(b => b.ExecutionTime)
                .FirstOrDefault();

            // The newest fill by ExecutionTime is used even if that lot has already been fully
            // sold.
            decimal lastP = lastBuy?.ExecutedPrice ?? 0m;

            // If one reference is missing, the other is used alone.
            if (avgP <= 0) return lastP;
            if (lastP <= 0) return avgP;

            // Si el último fill quedó muy por debajo del promedio, anclar al último fill
            if (lastP < avgP * 0.93m) return lastP;

            // Reached when the newest fill is at least 93% of the average. With an average of 100,
            // a last fill at 95 keeps the anchor at 100, while a fill at 92 would have anchored at
            // 92. A lower anchor raises the computed gain, so cheap recent buys reach sell
            // triggers at lower prices.
            return avgP;
        }

        // ==============================================================
        // V2: Gating corregido — WEIGHTED AVG anchor + gain check ANTES de sizing
        // ==============================================================
        public TSellLevel EvaluateSellOpportunityV2(
            decimal currentPrice,
            out List<TDcaLevel> batchUsed,
            decimal stableGainThreshold = 1.5m,
            int stabilityWindow = 5)
        {
            // batchUsed always gets a fresh list and is filled only on the path that returns a
            // level, so a null result always comes with an empty list.
            batchUsed = new List<TDcaLevel>();
            TSellLevel selectedLevel = null;

            // Candles are copied from the bot, and one market snapshot serves every level and
            // strategy in this call.
            var candles = _bot.mGetRecentCandlesCopy();
            var market = TMarketStateEvaluator.Evaluate(candles, _bot.PriceTracker);
            bool stableUp = market.StableUp;
            bool stableDown = market.StableDown;
            decimal vwapFinal = market.VWAP_Final;
            decimal volFinal = market.Vol_Final;

            TLogger.mLog($"[SELL-EVAL-V2] VWAP={vwapFinal:N2} Vol={volFinal:F2} Up={stableUp} Down={stableDown}");

            // Computed once before the loop. An anchor of 0 makes every level skip, leaving only
            // the synthetic path.
            decimal avgBuyPrice = GetCurrentBuyAnchorForGains();

            foreach (var lvl in Levels)
            {
                if (avgBuyPrice <= 0) continue;

                // Gain of the whole position against the anchor, not per lot: an anchor of 100 and
                // a price of 101.5 give 1.5%.
                decimal currentGainPercent = ((currentPrice - avgBuyPrice) / avgBuyPrice) * 100m;
                TLogger.mLog($"[SELL-EVAL] lvl={lvl.LevelId} gain={currentGainPercent:F2}% px={currentPrice:F4} anchor={avgBuyPrice:F4} trig={lvl.TriggerPercent:F2}");

                var buy = _bot.DCA.Levels?
                    .Where(b => b.Executed && b.ExecutedPrice != null)
                    .OrderByDescending(b => b.ExecutionTime)
                    .FirstOrDefault();

                // The newest executed buy is looked up only to skip the level when no executed buy
                // with a price exists.
                if (buy == null || buy.ExecutedPrice == null) continue;

                // ---- Estrategia 1: Nivel nuevo alcanzado + batch elegible ----
                if (!lvl.Executed && currentGainPercent >= lvl.TriggerPercent)
                {
                    // Strategy 1 applies only to an unexecuted level whose trigger the anchor gain
                    // has reached. Its batch is built from all lots, since a requiredGroupId of 0
                    // disables the group filter.
                    decimal _bu;
                    long requiredGroupId = 0;
                    var fisto = BuildSellBatch(_bot.DCA.Levels, Levels, currentPrice, requiredGroupId, out _bu);

                    // Besides a non-empty batch, the market must show a stable downtrend,
                    // volatility above 2.5, or a price more than 2% above a positive VWAP (VWAP
                    // 100 needs a price above 102). If none holds, nothing breaks and the loop
                    // moves on to the next level.
                    if (fisto.Count > 0 && (stableDown || volFinal > 2.5m || (vwapFinal > 0 && currentPrice > vwapFinal * 1.02m)))
                    {
                        decimal ventaQty = 0m;
                        // The full remaining quantity of the batch is summed, and each lot is
                        // recorded in batchUsed.
                        for (int si = 0; si < fisto.Count; si++) { ventaQty += GetRemainingQty(fisto[si]); batchUsed.Add(fisto[si]); }

                        decimal portion = CalculateAdaptivePortion(_bot.DCA.Levels, Levels, market);

                        // The clone keeps the configured level's id and trigger but is reset to
                        // unexecuted. Its quantity is the batch total times the portion, so 0.8
                        // units at 55% gives 0.44.
                        selectedLevel = CloneLevel(lvl);
                        selectedLevel.Quantity = ventaQty * (portion / 100m);
                        selectedLevel.AmountUSD = selectedLevel.Quantity * currentPrice;
                        selectedLevel.Executed = false;
                        // A zero EntryPrice is filled with the current price, so the proposal
                        // always carries a price.
                        if (selectedLevel.EntryPrice == 0) selectedLevel.EntryPrice = currentPrice;

                        TLogger.mLog($"[SELL-CONFIRM] portion={portion:F2}% batchLots={fisto.Count} batchQty={ventaQty:F6} batchUSD={_bu:F2}");
                        // The first level that confirms ends the scan, so the order of Levels
                        // decides which level is proposed.
                        break;
                    }
                }

                // ---- Estrategia 2: Layered half-exit ----
                if (selectedLevel == null && lvl.Executed && lvl.ExecutedPrice != null && !lvl.IsLayeredEntry)
                {
                    // Strategy 2 applies to executed, non-layered levels and uses half the
                    // trigger, measured from the level's own fill price. A 1.0% trigger filled at
                    // 200 gives 0.5% and a trigger price of 201.
                    decimal halfGain = lvl.TriggerPercent / 2;
                    decimal trigH = lvl.ExecutedPrice.Value * (1.0m + halfGain / 100m);

                    // Triggers below 0.2%, whose half is under 0.1%, are not split.
                    if (halfGain >= 0.1m && currentPrice >= trigH)
                    {
                        var half = new TSellLevel
                        {
                            TriggerPercent = halfGain,
                            AmountUSD = lvl.AmountUSD,
                            Quantity = lvl.Quantity,
                            IsLayeredEntry = true,
                            EntryPrice = currentPrice,
                            Executed = false,
                            ParentId = lvl.LevelId
                        };

                        decimal _bu;
                        long requiredGroupId = 0;
                        var fisto = BuildSellBatch(_bot.DCA.Levels, Levels, currentPrice, requiredGroupId, out _bu);
                        // Read as count <= 0 || (vol <= 1.2 && !stableDown). Either an empty batch
                        // or a calm, non-falling market ends the whole level loop, not just this
                        // level, leaving only the synthetic path.
                        if (fisto.Count <= 0 || volFinal <= 1.2m && !stableDown) break;

                        decimal ventaQty = 0m;
                        for (int si = 0; si < fisto.Count; si++) { batchUsed.Add(fisto[si]); ventaQty += GetRemainingQty(fisto[si]); }

                        decimal portion = CalculateAdaptivePortion(_bot.DCA.Levels, Levels, market);
                        // Volatility above 3 halves the portion on top of the reduction
                        // CalculateAdaptivePortion already applied.
                        if (volFinal > 3.0m) portion *= 0.50m;
                        half.Quantity = ventaQty * (portion / 100m);
                        half.AmountUSD = half.Quantity * currentPrice;

                        selectedLevel = half;
                        TLogger.mLog($"[SELL-HALF] portion={portion:F2}% batchLots={fisto.Count} batchQty={ventaQty:F6} batchUSD={_bu:F2}");
                        break;
                    }
                }

                // ---- Estrategia 3: Anticipatory early-exit ----
                if (selectedLevel == null &&
                    !lvl.Executed &&
                    !lvl.EarlyExitAttempted &&
                    currentGainPercent >= stableGainThreshold &&
                    currentGainPercent < lvl.TriggerPercent)
                {
                    // Strategy 3 fires before the trigger, once per level, while the gain lies
                    // between stableGainThreshold and the trigger. The price tracker must also
                    // report a stable profit zone relative to the anchor over stabilityWindow.
                    bool stableProfit = _bot.PriceTracker.IsStableProfitZone(avgBuyPrice, currentPrice, currentGainPercent, stabilityWindow);

                    // The exit is pulled forward only on a stable downtrend, volatility above 2.8,
                    // or, when the trend is not stably up, a price more than 3% above a positive
                    // VWAP.
                    if (stableProfit && (stableDown || volFinal > 2.8m || (!stableUp && vwapFinal > 0 && currentPrice > vwapFinal * 1.03m)))
                    {
                        var early = new TSellLevel
                        {
                            TriggerPercent = currentGainPercent,
                            AmountUSD = lvl.AmountUSD,
                            Quantity = lvl.Quantity,
                            EntryPrice = currentPrice,
                            IsLayeredEntry = true,
                            Executed = false,
                            ParentId = lvl.LevelId
                        };

                        decimal _bu;
                        long requiredGroupId = 0;
                        var fisto = BuildSellBatch(_bot.DCA.Levels, Levels, currentPrice, requiredGroupId, out _bu);
                        if (fisto.Count > 0)
                        {
                            decimal ventaQty = 0m;
                            for (int si = 0; si < fisto.Count; si++) { batchUsed.Add(fisto[si]); ventaQty += GetRemainingQty(fisto[si]); }

                            decimal portion = CalculateAdaptivePortion(_bot.DCA.Levels, Levels, market);

                            // High volatility scales the portion by 0.60; otherwise a stable
                            // downtrend raises it by 20%.
                            if (volFinal > 2.8m) portion *= 0.60m;
                            else if (stableDown) portion *= 1.20m;

                            early.Quantity = ventaQty * (portion / 100m);
                            early.AmountUSD = early.Quantity * currentPrice;

                            selectedLevel = early;
                            // EarlyExitAttempted is set on the shared level only when a batch was
                            // found, so an empty batch lets a later call try again.
                            lvl.EarlyExitAttempted = true;
                            TLogger.mLog($"[SELL-EARLY] portion={portion:F2}% batchLots={fisto.Count} batchQty={ventaQty:F6} batchUSD={_bu:F2}");
                            break;
                        }
                    }
                }
            }

            // ---- Estrategia 4: Synthetic SELL for manual-price BUY users (bypasses buildBatch gate) ----
            // Usa como referencia el último BUY ejecutado y el último SELL ejecutado de Levels.
            if (selectedLevel == null)
            {
                // Último lote BUY ejecutado
                var buyActivo = _bot.DCA.Levels?
                    .Where(b => b.Executed && b.ExecutedPrice != null)
                    .OrderByDescending(b => b.ExecutionTime)
                    .FirstOrDefault();

                // Último sell ejecutado
                var sellActivoDelGrupo = Levels?
                    .Where(s => s.Executed && s.ExecutedPrice != null)
                    .OrderByDescending(s => s.ExecutionTime)
                    .FirstOrDefault();

                // SyntheticSellSuggested on that buy lot allows one synthetic proposal per newest
                // buy; a different newest buy is judged by its own flag.
                if (buyActivo != null && buyActivo.ExecutedPrice != null && !buyActivo.SyntheticSellSuggested)
                {
                    // Without any executed sell, the buy price serves as both references.
                    decimal refSell = sellActivoDelGrupo?.ExecutedPrice ?? buyActivo.ExecutedPrice.Value;
                    // refGain is the lower of the last sell price and the last buy price, so gain
                    // is measured from the cheaper reference.
                    decimal refGain = Math.Min(refSell, buyActivo.ExecutedPrice.Value);
                    if (refGain > 0)
                    {
                        decimal gain = ((currentPrice - refGain) / refGain) * 100m;
                        // Measures the gain from the last sell price. With a threshold of 1.5, a
                        // buy at 100, a last sell at 102 and a price of 102.5 give a gain of 2.5%
                        // and gainFromBuy of about 0.49%, which clears 1.5 * 0.25 = 0.375.
                        decimal gainFromBuy = refSell > 0m ? ((currentPrice - refSell) / refSell) * 100m : gain;

                        bool stablePZ = _bot.PriceTracker.IsStableProfitZone(refGain, currentPrice, gain, stabilityWindow);
                        // Requires a stable downtrend, volatility above 3, or a price more than 5%
                        // above a positive VWAP.
                        bool quickStellar = stableDown || volFinal > 3.0m || (vwapFinal > 0 && currentPrice > vwapFinal * 1.05m);

                        if (gain >= stableGainThreshold && gainFromBuy >= stableGainThreshold * 0.25m && stablePZ && quickStellar)
                        {
                            decimal portion = CalculateAdaptivePortion(_bot.DCA.Levels, Levels, market);

                            // Volatility above 3 scales the portion by 0.40; otherwise a stable
                            // downtrend raises it by 30%.
                            if (volFinal > 3.0m) portion *= 0.40m;
                            else if (stableDown) portion *= 1.30m;

                            // Built before the batch. Its Portion is recorded, but its quantity
                            // comes from the batch below; with no batch it is dropped and the
                            // buy's flag stays unset.
                            var synthetic = new TSellLevel
                            {
                                TriggerPercent = gain,
                                AmountUSD = 0m,
                                Quantity = 0m,
                                EntryPrice = currentPrice,
                                Portion = portion,
                                Executed = false,
                                IsLayeredEntry = true,
                                ParentId = buyActivo.LevelId
                            };

                            decimal _bu;
                            // No level trigger gates this path, but it still needs a batch of at
                            // least 3 USD of eligible gain.
                            var batch = BuildSellBatch(_bot.DCA.Levels, Levels, currentPrice, 0, out _bu);
                            if (batch.Count > 0)
                            {
                                decimal ventaQty = 0m;
                                for (int bi = 0; bi < batch.Count; bi++) { batchUsed.Add(batch[bi]); ventaQty += GetRemainingQty(batch[bi]); }

                                synthetic.Quantity = ventaQty * (portion / 100m);
                                synthetic.AmountUSD = synthetic.Quantity * currentPrice;

                                selectedLevel = synthetic;
                                buyActivo.SyntheticSellSuggested = true;
                                TLogger.mLog($"[SELL-SYNTH] VWAP={vwapFinal:N2} Vol={volFinal:F2} Portion={portion:F2}% batchLots={batch.Count} batchQty={ventaQty:F6} batchUSD={_bu:F2}");
                            }
                        }
                    }
                }
            }

            // Null means no sell at this price. Otherwise the level is unexecuted, has Quantity
            // and AmountUSD set, and matches the lots in batchUsed.
            return selectedLevel;
        }

        // ==============================================================
        // OLD2: Respaldo del diseño anterior (anchor + gain check + 4 estrategias),
        // con sizing por GetMaxProfitableSellQty en lugar de batch.
        // ==============================================================
        public TSellLevel EvaluateSellOpportunityV2old2(
            decimal currentPrice,
            decimal stableGainThreshold = 1.5m,
            int stabilityWindow = 5)
        {
            TSellLevel selectedLevel = null;
            // Uses the same market snapshot as V2 but no batching: quantities come from
            // ResolveDesiredQty capped by GetMaxProfitableSellQty.
            var market = TMarketStateEvaluator.Evaluate(_bot.mGetRecentCandlesCopy(), _bot.PriceTracker);
            bool stableUp = market.StableUp;
            bool stableDown = market.StableDown;
            decimal vwapFinal = market.VWAP_Final;
            decimal volFinal = market.Vol_Final;

            TLogger.mLog($"[SELL-EVAL-V2] Market VWAP={vwapFinal:N2} Vol={volFinal:F2} StableUp={stableUp} StableDown={stableDown}");

            foreach (var lvl in Levels)
            {
                // The anchor is recomputed for each level rather than once before the loop.
                decimal avgBuyPrice = GetCurrentBuyAnchorForGains();
                if (avgBuyPrice <= 0) continue;
                decimal currentGainPercent = ((currentPrice - avgBuyPrice) / avgBuyPrice) * 100m;
                TLogger.mLog($"[SELL-EVAL] lvl={lvl.LevelId} gain={currentGainPercent:F2}% price={currentPrice:F4} anchor={avgBuyPrice:F4} trig={lvl.TriggerPercent:F2}");

                var buy = _bot.DCA.Levels?
                    .Where(b => b.Executed && b.ExecutedPrice != null)
                    .OrderByDescending(b => b.ExecutionTime)
                    .FirstOrDefault();

                if (buy == null || buy.ExecutedPrice == null) continue;

                if (!lvl.Executed && currentGainPercent >= lvl.TriggerPercent)
                {
                    // The clone's own Quantity, AmountUSD or Portion sets the desired size in
                    // ResolveDesiredQty.
                    var candidate = CloneLevel(lvl);

                    // SIZING después de la puerta; nunca tocar el gateo
                    decimal desiredQty = ResolveDesiredQty(candidate, currentPrice);
                    // A threshold of 0 counts every lot at or above its fill price, including lots
                    // exactly at break-even, with fees ignored.
                    decimal sellableQty = GetMaxProfitableSellQty(currentPrice, 0m);
                    // The smaller value wins: a level asking for 2 units when only 1.2 are at or
                    // above break-even sizes from 1.2.
                    decimal finalQty = Math.Min(desiredQty, sellableQty);

                    // There is no VWAP > 0 check here, so a VWAP of 0 makes the last clause true
                    // for any positive price.
                    bool marketGreen = stableDown || volFinal > 2.5m || (currentPrice > vwapFinal * 1.02m);
                    // A market that is not green, or nothing to size, ends the whole level loop
                    // and not just this level.
                    if (!(finalQty > 0 && marketGreen)) break;

                    {
                        decimal portion = CalculateAdaptivePortion(_bot.DCA.Levels, Levels, market);
                        // These scalings stack on the ones CalculateAdaptivePortion already made
                        // for volatility and trend: a portion of 60 with volatility above 3
                        // becomes 30.
                        if (volFinal > 3.0m) portion *= 0.50m;
                        else if (stableDown) portion *= 1.20m;
                        else if (stableUp) portion *= 0.80m;

                        // The proposed quantity is finalQty times the portion: 1.2 units at 30%
                        // gives 0.36.
                        candidate.Quantity = finalQty * (portion / 100m);
                        candidate.AmountUSD = candidate.Quantity * currentPrice;
                        candidate.Executed = false;
                        if (candidate.EntryPrice == 0) candidate.EntryPrice = currentPrice;

                        selectedLevel = candidate;
                        TLogger.mLog($"[SELL-CONFIRM] portion={portion:F2}% qty={candidate.Quantity:F6} final={finalQty:F6}");
                        break;
                    }
                }

                if (selectedLevel == null && lvl.Executed && lvl.ExecutedPrice != null && !lvl.IsLayeredEntry)
                {
                    // Half the trigger, measured from this level's own fill price, as in V2's
                    // second strategy.
                    decimal halfGain = lvl.TriggerPercent / 2;
                    decimal triggerPrice = lvl.ExecutedPrice.Value * (1m + halfGain / 100m);

                    if (halfGain >= 0.1m && currentPrice >= triggerPrice)
                    {
                        var candidate = new TSellLevel
                        {
                            TriggerPercent = halfGain,
                            AmountUSD = lvl.AmountUSD,
                            Quantity = lvl.Quantity,
                            IsLayeredEntry = true,
                            EntryPrice = currentPrice,
                            Executed = false,
                            ParentId = lvl.LevelId
                        };

                        decimal desiredQty = ResolveDesiredQty(candidate, currentPrice);
                        decimal sellableQty = GetMaxProfitableSellQty(currentPrice, 0m);
                        decimal finalQty = Math.Min(desiredQty, sellableQty);

                        // The same market condition as V2's second strategy, written positively;
                        // failing it ends the level loop.
                        if (!(finalQty > 0 && (volFinal > 1.2m || stableDown))) break;

                        decimal portion = CalculateAdaptivePortion(_bot.DCA.Levels, Levels, market);
                        if (volFinal > 3.0m) portion *= 0.50m;

                        candidate.Quantity = finalQty * (portion / 100m);
                        candidate.AmountUSD = candidate.Quantity * currentPrice;
                        selectedLevel = candidate;
                        break;
                    }
                }

                if (selectedLevel == null &&
                    !lvl.Executed &&
                    !lvl.EarlyExitAttempted &&
                    currentGainPercent >= stableGainThreshold &&
                    currentGainPercent < lvl.TriggerPercent)
                {
                    bool stableProfit = _bot.PriceTracker.IsStableProfitZone(avgBuyPrice, currentPrice, currentGainPercent, stabilityWindow);
                    // As in the first strategy, a zero VWAP leaves the last clause true whenever
                    // the trend is not stably up.
                    bool accelerate = (stableDown || volFinal > 2.8m || (!stableUp && currentPrice > vwapFinal * 1.03m));
                    if (stableProfit && accelerate)
                    {
                        var candidate = new TSellLevel
                        {
                            TriggerPercent = currentGainPercent,
                            AmountUSD = lvl.AmountUSD,
                            Quantity = lvl.Quantity,
                            EntryPrice = currentPrice,
                            IsLayeredEntry = true,
                            Executed = false,
                            ParentId = lvl.LevelId
                        };

                        decimal desiredQty = ResolveDesiredQty(candidate, currentPrice);
                        // Only lots already gaining at least stableGainThreshold percent count as
                        // sellable here.
                        decimal sellableQty = GetMaxProfitableSellQty(currentPrice, stableGainThreshold);
                        decimal finalQty = Math.Min(desiredQty, sellableQty);
                        if (finalQty > 0)
                        {
                            decimal portion = CalculateAdaptivePortion(_bot.DCA.Levels, Levels, market);
                            if (volFinal > 2.8m) portion *= 0.60m;
                            else if (stableDown) portion *= 1.20m;

                            candidate.Quantity = finalQty * (portion / 100m);
                            candidate.AmountUSD = candidate.Quantity * currentPrice;
                            selectedLevel = candidate;
                            // Marked only when a quantity was found.
                            lvl.EarlyExitAttempted = true;
                            break;
                        }
                    }
                }
            }

            // ---- Estrategia 4: Synthetic SELL for manual-price BUY users (bypasses tier boundaries) ----
            if (selectedLevel == null)
            {
                var currentBuy = _bot.DCA.Levels?
                    .Where(b => b.Executed && b.ExecutedPrice != null)
                    .OrderByDescending(b => b.ExecutionTime)
                    .FirstOrDefault();

                var currentSell = Levels?
                    .Where(s => s.Executed && s.ExecutedPrice != null)
                    .OrderByDescending(s => s.ExecutionTime)
                    .FirstOrDefault();

                // Uses the same reference prices and once-per-buy flag as V2's fourth strategy.
                if (currentBuy != null && currentBuy.ExecutedPrice != null && !currentBuy.SyntheticSellSuggested)
                {
                    decimal referenceSell = currentSell?.ExecutedPrice ?? currentBuy.ExecutedPrice.Value;
                    decimal referenceGain = Math.Min(referenceSell, currentBuy.ExecutedPrice.Value);

                    if (referenceGain > 0)
                    {
                        decimal gainFromSell = ((currentPrice - referenceGain) / referenceGain) * 100m;
                        decimal gainFromBuy = referenceSell > 0m
                            ? ((currentPrice - referenceSell) / referenceSell) * 100m
                            : gainFromSell;

                        bool stableProfitZone = _bot.PriceTracker.IsStableProfitZone(referenceGain, currentPrice, gainFromSell, stabilityWindow);
                        // Without a VWAP guard, a zero VWAP makes quickStellar true for any
                        // positive price.
                        bool quickStellar = stableDown || volFinal > 3.0m || currentPrice > vwapFinal * 1.05m;

                        if (gainFromSell >= stableGainThreshold && gainFromBuy >= stableGainThreshold * 0.25m && stableProfitZone && quickStellar)
                        {
                            decimal portion = CalculateAdaptivePortion(_bot.DCA.Levels, Levels, market);
                            if (volFinal > 3.0m) portion *= 0.40m;
                            else if (stableDown) portion *= 1.30m;

                            var synthetic = new TSellLevel
                            {
                                TriggerPercent = gainFromSell,
                                AmountUSD = 0m,
                                Quantity = 0m,
                                EntryPrice = currentPrice,
                                Portion = portion,
                                Executed = false,
                                IsLayeredEntry = true,
                                ParentId = currentBuy.LevelId
                            };

                            // The synthetic level has no Quantity or AmountUSD, so
                            // ResolveDesiredQty sizes it as Portion percent of all remaining
                            // executed quantity, and the portion is applied again below. With a
                            // portion of 50, 2 units remaining and 1.5 sellable, desired is 1,
                            // final is 1 and the proposal is 0.5.
                            decimal desiredQty = ResolveDesiredQty(synthetic, currentPrice);
                            decimal sellableQty = GetMaxProfitableSellQty(currentPrice, stableGainThreshold);
                            decimal finalQty = Math.Min(desiredQty, sellableQty);
                            if (finalQty > 0)
                            {
                                synthetic.Quantity = finalQty * (portion / 100m);
                                synthetic.AmountUSD = synthetic.Quantity * currentPrice;
                                selectedLevel = synthetic;
                                currentBuy.SyntheticSellSuggested = true;
                                TLogger.mLog($"[SELL-SYNTH] VWAP={vwapFinal:N2} Vol={volFinal:F2} Portion={portion:F2}%");
                            }
                        }
                    }
                }
            }

            return selectedLevel;
        }


        // ==================================================================
        // V2 LEGACY: weighted anchor + gain check primero + sizing.
        // DCA se maneja por lotes (Remaining/SoldQty). Sin VWAP/Vol.
        // Mantener para comparar/revertir.
        // ==================================================================
        public TSellLevel EvaluateSellOpportunityV2Old(
            decimal currentPrice,
            decimal stableGainThreshold = 1.5m,
            int stabilityWindow = 5)
        {
            // No market snapshot is used. Levels are gated only by anchor gain, and quantities are
            // scaled by a portion only through ResolveDesiredQty on the synthetic level.
            TSellLevel selectedLevel = null;

            foreach (var lvl in Levels)
            {
                decimal avgBuyPrice = GetCurrentBuyAnchorForGains();
                if (avgBuyPrice <= 0) continue;

                decimal currentGainPercent = ((currentPrice - avgBuyPrice) / avgBuyPrice) * 100m;
                TLogger.mLog($"[SELL-EVAL] lvl={lvl.LevelId} gain={currentGainPercent:F2}% price={currentPrice:F4} anchor={avgBuyPrice:F4} trig={lvl.TriggerPercent:F2}");

                var buy = _bot.DCA.Levels?
                    .Where(b => b.Executed && b.ExecutedPrice != null)
                    .OrderByDescending(b => b.ExecutionTime)
                    .FirstOrDefault();

                if (buy == null || buy.ExecutedPrice == null) continue;

                // Estrategia 1: Nivel nuevo (DCA promediado + sizing después)
                if (!lvl.Executed && currentGainPercent >= lvl.TriggerPercent)
                {
                    // Sized from the configured level's own Quantity, AmountUSD or Portion.
                    var candidate = CloneLevel(lvl);

                    // SIZING después del gateo puro; jamás dentro del gate
                    decimal desiredQty = ResolveDesiredQty(candidate, currentPrice);
                    decimal sellableQty = GetMaxProfitableSellQty(currentPrice, 0m);
                    decimal finalQty = Math.Min(desiredQty, sellableQty);

                    TLogger.mLog($"[SELL-SIZE] desired={desiredQty:F6} sellable={sellableQty:F6} final={finalQty:F6}");

                    // Nothing sellable ends the level loop.
                    if (finalQty <= 0) break;

                    // The full capped quantity is proposed, with no adaptive portion.
                    candidate.Quantity = finalQty;
                    candidate.AmountUSD = finalQty * currentPrice;
                    candidate.Executed = false;

                    selectedLevel = candidate;
                    break;
                }

                // Estrategia 2: Layered entry (half-exit)
                if (selectedLevel == null && lvl.Executed && lvl.ExecutedPrice != null && !lvl.IsLayeredEntry)
                {
                    decimal halfGain = lvl.TriggerPercent / 2;
                    decimal triggerPrice = lvl.ExecutedPrice.Value * (1m + halfGain / 100m);

                    if (halfGain >= 0.1m && currentPrice >= triggerPrice)
                    {
                        var candidate = new TSellLevel
                        {
                            TriggerPercent = halfGain,
                            AmountUSD = lvl.AmountUSD,
                            Quantity = lvl.Quantity,
                            IsLayeredEntry = true,
                            EntryPrice = currentPrice,
                            Executed = false,
                            ParentId = lvl.LevelId
                        };

                        decimal desiredQty = ResolveDesiredQty(candidate, currentPrice);
                        decimal sellableQty = GetMaxProfitableSellQty(currentPrice, 0m);
                        decimal finalQty = Math.Min(desiredQty, sellableQty);
                        if (finalQty <= 0) break;

                        candidate.Quantity = finalQty;
                        candidate.AmountUSD = finalQty * currentPrice;

                        selectedLevel = candidate;
                        break;
                    }
                }

                // Estrategia 3: Anticipatory early-exit
                if (selectedLevel == null &&
                    !lvl.Executed &&
                    !lvl.EarlyExitAttempted &&
                    currentGainPercent >= stableGainThreshold &&
                    currentGainPercent < lvl.TriggerPercent &&
                    _bot.PriceTracker.IsStableProfitZone(avgBuyPrice, currentPrice, currentGainPercent, stabilityWindow))
                {
                    // Unlike the newer evaluators, the stable-profit check is part of the entry
                    // condition here.
                    var candidate = new TSellLevel
                    {
                        TriggerPercent = currentGainPercent,
                        AmountUSD = lvl.AmountUSD,
                        Quantity = lvl.Quantity,
                        EntryPrice = currentPrice,
                        IsLayeredEntry = true,
                        Executed = false,
                        ParentId = lvl.LevelId
                    };

                    decimal desiredQty = ResolveDesiredQty(candidate, currentPrice);
                    decimal sellableQty = GetMaxProfitableSellQty(currentPrice, stableGainThreshold);
                    decimal finalQty = Math.Min(desiredQty, sellableQty);

                    if (finalQty > 0)
                    {
                        candidate.Quantity = finalQty;
                        candidate.AmountUSD = finalQty * currentPrice;
                        selectedLevel = candidate;
                    }

                    // The level is marked and the loop ends even when no quantity was found, so
                    // each level gets exactly one early-exit attempt.
                    lvl.EarlyExitAttempted = true;
                    break;
                }
            }

            // Estrategia 4: Synthetic SELL for manual-price BUY users (bypasses tier boundaries)
            if (selectedLevel == null)
            {
                var currentBuy = _bot.DCA.Levels?
                    .Where(b => b.Executed && b.ExecutedPrice != null)
                    .OrderByDescending(b => b.ExecutionTime)
                    .FirstOrDefault();

                var currentSell = Levels?
                    .Where(s => s.Executed && s.ExecutedPrice != null)
                    .OrderByDescending(s => s.ExecutionTime)
                    .FirstOrDefault();

                if (currentBuy != null && currentBuy.ExecutedPrice != null && !currentBuy.SyntheticSellSuggested)
                {
                    decimal referenceSell = currentSell?.ExecutedPrice ?? currentBuy.ExecutedPrice.Value;
                    decimal referenceGain = Math.Min(referenceSell, currentBuy.ExecutedPrice.Value);

                    if (referenceGain > 0)
                    {
                        decimal gainFromSell = ((currentPrice - referenceGain) / referenceGain) * 100m;
                        decimal gainFromBuy = referenceSell > 0m
                            ? ((currentPrice - referenceSell) / referenceSell) * 100m
                            : gainFromSell;

                        if (gainFromSell >= stableGainThreshold &&
                            gainFromBuy >= stableGainThreshold * 0.25m &&
                            _bot.PriceTracker.IsStableProfitZone(referenceGain, currentPrice, gainFromSell, stabilityWindow))
                        {
                            // The portion counts lots at or above their fill price, with no market
                            // adjustment, and becomes the synthetic level's Portion, which
                            // ResolveDesiredQty turns into a quantity.
                            decimal portion = CalculateAdaptivePortionOld(_bot.DCA.Levels, Levels);

                            var synthetic = new TSellLevel
                            {
                                TriggerPercent = gainFromSell,
                                AmountUSD = 0m,
                                Quantity = 0m,
                                EntryPrice = currentPrice,
                                Portion = portion,
                                Executed = false,
                                IsLayeredEntry = true,
                                ParentId = currentBuy.LevelId
                            };

                            decimal desiredQty = ResolveDesiredQty(synthetic, currentPrice);
                            decimal sellableQty = GetMaxProfitableSellQty(currentPrice, stableGainThreshold);
                            decimal finalQty = Math.Min(desiredQty, sellableQty);
                            if (finalQty > 0)
                            {
                                synthetic.Quantity = finalQty;
                                synthetic.AmountUSD = finalQty * currentPrice;
                                selectedLevel = synthetic;
                                currentBuy.SyntheticSellSuggested = true;
                            }
                        }
                    }
                }
            }

            return selectedLevel;
        }

        // ==============================================================
        // Helpers: USD gain + batch + sizing
        // ==============================================================
        private const decimal FEE_PCT_PER_SIDE = 0.10m;
        /// <summary>
        /// With a 0.10% fee per side, 0.05% slippage and a 0.02% margin, RoundTripFrictionPct is
        /// 0.10 * 2 + 0.05 + 0.02 = 0.27 percentage points, added to every lot target.
        /// </summary>
        private const decimal SLIP_PCT = 0.05m;
        private const decimal EPSILON_PCT = 0.02m;
        private const decimal BATCH_MIN_USD_GAIN = 3m; // USD mínimo acumulado para que un batch de venta sea válido

        /// <summary>
        /// Percent target used when a lot has no sell level with a usable target.
        /// </summary>
        private const decimal DefaultSellTargetPct = 0.60m;
        /// <summary>
        /// Floor on the target when no sell level matched; with the 0.60 default it never raises
        /// the target.
        /// </summary>
        private const decimal CatchUpSellPct = 0.40m;
        /// <summary>
        /// Minimum gross USD gain per lot, before fees, required by IsSellEligible.
        /// </summary>
        private const decimal MinUsdGainFloor = 0.10m;

        /// <summary>
        /// Pairs a lot with its USD gain, so sorting and summing do not recompute it.
        /// </summary>
        private sealed class SellCandidate
        {
            public TDcaLevel Lot;
            public decimal UsdGain;
            public SellCandidate(TDcaLevel lot, decimal usdGain) { Lot = lot; UsdGain = usdGain; }
        }

        /// <summary>
        /// Copies the listed fields into a new level with Executed forced to false. Fields not
        /// listed, such as ExecutedPrice, ExecutionTime and EarlyExitAttempted, are not copied.
        /// </summary>
        private TSellLevel CloneLevel(TSellLevel src) => new TSellLevel
        {
            LevelId = src.LevelId,
            TriggerPercent = src.TriggerPercent,
            AmountUSD = src.AmountUSD,
            Quantity = src.Quantity,
            Portion = src.Portion,
            EntryPrice = src.EntryPrice,
            Executed = false,
            IsLayeredEntry = src.IsLayeredEntry,
            ParentId = src.ParentId
        };

        /// <summary>
        /// Takes dynamic, so any lot type exposing ExecutedQuantity and, optionally, SoldQuantity
        /// works.
        /// </summary>
        private decimal GetRemainingQty(dynamic buyLevel)
        {
            try
            {
                decimal execQty = 0m;
                object exec = buyLevel.ExecutedQuantity;
                // Only a boxed decimal counts; a null nullable decimal or a value of another
                // numeric type leaves the quantity at 0.
                if (exec is decimal execValue) execQty = execValue;
                decimal soldQty = 0m;
                // A lot without SoldQuantity throws a binder exception here, which is swallowed so
                // the lot counts as unsold.
                try
                {
                    object sold = buyLevel.SoldQuantity;
                    if (sold is decimal soldValue) soldQty = soldValue;
                }
                catch { }
                // Executed 0.5 with 0.2 sold gives 0.3. If sold exceeds executed, say 0.6, the
                // result is clamped to 0 and is never negative.
                decimal remaining = execQty - soldQty;
                return remaining > 0 ? remaining : 0;
            }
            catch { return 0m; }
        }

        private decimal GetMaxProfitableSellQty(
            decimal currentPrice,
            decimal minGainPercent)
        {
            // Sums the remaining quantity of executed lots whose own gain at currentPrice is at
            // least minGainPercent, ignoring fees. Returns 0 without a bot or lot list.
            if (_bot?.DCA?.Levels == null) return 0m;

            decimal totalRemaining = 0m;

            foreach (var b in _bot.DCA.Levels)
            {
                // An exception from one lot skips only that lot.
                try
                {
                    if (!b.Executed) continue;

                    decimal execPrice = b.ExecutedPrice ?? 0m;
                    if (execPrice <= 0) continue;

                    decimal remaining = GetRemainingQty(b);
                    if (remaining <= 0) continue;

                    // Bought at 100 and priced at 101, the gain is 1%, so the lot counts for a
                    // threshold of 0 or 1.0 but not 1.5.
                    decimal gainPct = ((currentPrice - execPrice) / execPrice) * 100m;
                    if (gainPct < minGainPercent) continue;

                    totalRemaining += remaining;
                }
                catch { }
            }

            return totalRemaining;
        }

        /// <summary>
        /// Precedence: an explicit Quantity, then AmountUSD converted at currentPrice, then Portion
        /// percent of all remaining executed quantity. A level with none of these gives 0.
        /// </summary>
        private decimal ResolveDesiredQty(TSellLevel lvl, decimal currentPrice)
        {
            if (currentPrice <= 0m) return 0m;

            if (lvl.Quantity > 0m) return lvl.Quantity;
            // AmountUSD 50 at a price of 25 gives 2 units.
            if (lvl.AmountUSD > 0m) return lvl.AmountUSD / currentPrice;

            if (lvl.Portion > 0m)
            {
                decimal totalRemaining = 0m;

                if (_bot?.DCA?.Levels != null)
                {
                    foreach (var b in _bot.DCA.Levels)
                    {
                        try
                        {
                            if (!b.Executed) continue;
                            totalRemaining += GetRemainingQty(b);
                        }
                        catch { }
                    }
                }

                // A Portion of 40 with 3 units remaining across executed lots gives 1.2 units.
                // Remaining quantity is not filtered by profit here; the callers cap it with
                // GetMaxProfitableSellQty.
                return totalRemaining * (lvl.Portion / 100m);
            }

            return 0m;
        }
        /// <summary>
        /// Returns a percentage between 20 and 100, built from the number of sell-eligible lots and
        /// the market snapshot. Callers multiply the batch quantity by it over 100.
        /// </summary>
        public decimal CalculateAdaptivePortion(IEnumerable<dynamic> buyLevels, IEnumerable<TSellLevel> sellLevels, TMarketStateEvaluator.MarketSnapshot market)
        {
            int profitableLots = 0;

            if (buyLevels != null)
            {
                foreach (dynamic b in buyLevels)
                {
                    try
                    {
                        // Eligibility is checked at the tracker's last price, not at the price the
                        // evaluator received. A failure on any lot only skips that lot.
                        decimal lcPrice = _bot.PriceTracker.LastPrice;
                        if (IsSellEligible(b, sellLevels, lcPrice))
                            profitableLots++;
                    }
                    catch { }
                }
            }

            // Each eligible lot adds 10 points to a base of 25, capped at 100 from 8 lots upward:
            // 3 lots give 55.
            decimal base_Portion = 25m + (profitableLots * 10m);
            base_Portion = MathUtils.Clamp(base_Portion, 25m, 100m);

            if (market != null)
            {
                // Volatility above 3 scales by 0.60 and above 2 by 0.80. A stable downtrend then
                // scales by 1.20, and a stable uptrend by 0.80.
                if (market.Vol_Final > 3.0m) base_Portion *= 0.60m;
                else if (market.Vol_Final > 2.0m) base_Portion *= 0.80m;

                if (market.StableDown) base_Portion *= 1.20m;
                else if (market.StableUp) base_Portion *= 0.80m;

                decimal currentPrice = _bot.PriceTracker.LastPrice;
                if (market.VWAP_Final > 0 && currentPrice > 0)
                {
                    // Distance from VWAP in percent: more than 2.5% above scales by 1.15, more
                    // than 2.5% below by 0.85. Worked example: 55 with volatility 2.5 becomes 44,
                    // a stable downtrend makes it 52.8, and a price 3% above VWAP makes it 60.72.
                    decimal vwapDistance = (currentPrice - market.VWAP_Final) / market.VWAP_Final * 100m;
                    if (vwapDistance > 2.5m) base_Portion *= 1.15m;
                    else if (vwapDistance < -2.5m) base_Portion *= 0.85m;
                }
            }

            // The final clamp lowers the floor to 20: the smallest result, 25 * 0.60 * 0.80 * 0.85
            // = 10.2, is raised to 20, and large boosts are cut at 100.
            base_Portion = MathUtils.Clamp(base_Portion, 20m, 100m);

            // Logs the final portion with its inputs; the null-conditional reads let this run with
            // a null snapshot.
            TLogger.mLog($"[ADAPTIVE-PORTION] Final={base_Portion:F2}% ProfitableLots={profitableLots} Vol={market?.Vol_Final:F2} StableUp={market?.StableUp} StableDown={market?.StableDown}");
            return base_Portion;
        }

        /// <summary>
        /// Portion rule without market input: a lot counts as profitable when the last price is at
        /// or above its fill price, with no fees or targets applied.
        /// </summary>
        private decimal CalculateAdaptivePortionOld(
            IEnumerable<dynamic> buyLevels,
            IEnumerable<TSellLevel> sellLevels)
        {
            int profitableLots = 0;

            if (buyLevels != null)
            {
                foreach (var b in buyLevels)
                {
                    try
                    {
                        // Members are read through dynamic, so a lot lacking them throws and the
                        // empty catch skips it.
                        if (!(b.Executed ?? false)) continue;

                        decimal basePrice = b.ExecutedPrice ?? 0m;
                        if (basePrice <= 0) continue;

                        decimal currentPrice = _bot.PriceTracker.LastPrice;
                        if (currentPrice <= 0) continue;

                        if (currentPrice < basePrice) continue;

                        profitableLots++;
                    }
                    catch { }
                }
            }

            // 25 plus 10 per profitable lot, clamped to 25..100: 5 profitable lots give 75.
            decimal portion = 25m + (profitableLots * 10m);
            return MathUtils.Clamp(portion, 25m, 100m);
        }
    }
}
