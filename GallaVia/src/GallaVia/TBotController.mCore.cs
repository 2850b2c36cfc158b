/*
 * Runs the bot's exits and buys through the exchange client. The two stop checks sell part of the
 * holding when their services report a trigger at the live price. The DCA fill methods size, place
 * and book one market buy when the snapshot-driven engine returns a level. Every sale or buy is
 * mirrored into PriceTracker through CurrentBalance, a sell or buy event and mUpdatePosition, then
 * saved through LevelStorage and reported by e-mail. mCheckForReset closes the loop: once the
 * full-exit sell level has executed and the tracked position is zero, mResetAllTriggers re-arms
 * the DCA, sell, trailing and stop-loss flags so the cycle can repeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GallaVia;
using Binance.Net.Interfaces;
using Logger = MeldaNo.Logger;
using MeldaNo.Logger;
using static GallaVia.TBinanceService;
using static BridaVio.Advisory.TMarketStateEvaluator;
using Advisory = BridaVio.Advisory;

namespace GallaVia
{
    public partial class TBotController
    {
        #region SL
        /// <summary>
        /// Returns true only when a stop-loss sale went through. A missing price, no triggered
        /// stop, a zero or sub-$10 notional, or a failed order each return false and leave every
        /// level untouched.
        /// </summary>
        public async Task<bool> mCheckStopLoss(string symbol)
        {
            decimal price = await binance.mGetCurrentBtcPriceAsync(symbol);
            // A zero or negative quote means the price fetch gave nothing usable, so no trigger is
            // evaluated.
            if (price <= 0) return false;

            decimal? posVWAP = PriceTracker.PositionVWAP;
            // The trigger check gets both the live price and the position VWAP, which may be null.
            // A null result means no stop fired; otherwise the returned stop is marked executed
            // after the sale.
            var stop = stopLossService.mCheckTrigger(price, posVWAP);
            if (stop == null) return false;

            // Figure out target quantity for the stop-loss
            var sellLevel = SellService.Levels
                .Where(l => !l.Executed && l.EntryPrice >= price)
                .OrderBy(l => l.EntryPrice) // nearest level above current
                .FirstOrDefault();

            // Live holdings from the exchange cap the sale and are the base for the Portion rule.
            var holdings = await binance.mGetHoldingAsync(symbol);
            decimal totalHoldings = holdings.Available;

            decimal qtyTarget = 0m;

            // Use the nearest sell level's Quantity/USD/Portion as basis
            if (sellLevel != null)
            {
                // Quantity wins over AmountUSD, which wins over Portion. Example: holdings 0.5 at
                // price 20,000 with only Portion 10 set gives 0.05 units, while AmountUSD 300
                // alone gives 0.015 units. With no unexecuted sell level at or above the price,
                // the target stays zero and the sale is skipped below.
                if (sellLevel.Quantity > 0m)            qtyTarget = sellLevel.Quantity;
                else if (sellLevel.AmountUSD > 0m)      qtyTarget = sellLevel.AmountUSD / price;
                else if (sellLevel.Portion > 0m)        qtyTarget = totalHoldings * (sellLevel.Portion / 100m);
            }

            // Clamp to available holdings
            qtyTarget = Math.Min(qtyTarget, totalHoldings);

            // The notional is rounded to cents and is what the sell order is placed with, so the
            // USD amount, not qtyTarget, sets the order size. Example: 0.05 × 20,000 = 1,000.00.
            decimal intendedUsd = Math.Round(qtyTarget * price, 2, MidpointRounding.AwayFromZero);
            if (intendedUsd <= 0m)
            {
                Logger.TLogger.mLog("Stop-Loss: computed notional is zero. Skipping.");
                return false;
            }
            // Sales under $10 are refused here, before any order is sent.
            if (intendedUsd < 10m)
            {
                Logger.TLogger.mLog("Stop-Loss: notional below $10. Skipping.");
                return false;
            }

            var sellResult = await binance.mPlaceMarketSell(symbol, intendedUsd, 0, Trades);
            // On failure nothing is booked and the stop is not marked executed, so a later check
            // can fire it again.
            if (!sellResult.Success) return false;

            // Balance += USD notional
            PriceTracker.CurrentBalance += intendedUsd;

            // Record logical event (qty + price) without faking proceeds in VWAP
            PriceTracker.mAddSellEvent(price, qtyTarget);

            // Position size still reduced by USD
            mUpdatePosition(intendedUsd, false);

            // Marking the stop executed keeps it from firing again until mResetAllTriggers clears
            // it. Saving the full list persists that flag.
            stop.Executed = true;
            LevelStorage.mSaveStopLoss(stopLossService.StopLosses);
            Logger.TLogger.mLog($"🛑 Stop-Loss triggered. Sold ~${intendedUsd:F2} {symbol} at ${price:F2}");

            // The alert is awaited, so the method returns true only after the mail call completes.
            await TMailService.mSendEmailAlert(cryptoLicenseManager, "Stop-Loss triggered",
                $"Stop-Loss triggered on {symbol}. Sold ~${intendedUsd:F2} at ${price:F2}.", EmailRecipient);

            return true;
        }

        /// <summary>
        /// Works like mCheckStopLoss with two differences. It always sells a quarter of the live
        /// holding rather than a sell level's size. It leaves the trailing stop armed behind a
        /// one-minute cooldown instead of marking it executed.
        /// </summary>
        public async Task<bool> mCheckTrailing(string symbol)
        {
            decimal price = await binance.mGetCurrentBtcPriceAsync(symbol);
            if (price <= 0) return false;

            decimal? posVWAP = PriceTracker.PositionVWAP;
            var trail = traiStopService.mCheckTrigger(price, posVWAP);
            if (trail == null) return false;

            var holdings = await binance.mGetHoldingAsync(symbol);
            decimal totalHoldings = holdings.Available;
            // Unlike the stop-loss path, an empty holding is rejected before any sizing.
            if (totalHoldings <= 0m)
            {
                Logger.TLogger.mLog("Trailing: no holdings to sell.");
                return false;
            }

            // 25% rule
            decimal qtyTarget = totalHoldings * 0.25m;
            if (qtyTarget > totalHoldings) qtyTarget = totalHoldings;

            // Compute notional (what we’ll be calling the sell for)
            decimal intendedUsd = Math.Round(qtyTarget * price, 2, MidpointRounding.AwayFromZero);
            // Example: 0.002 units at 30,000 gives 0.0005 units worth $15.00, which passes. A
            // holding of 0.001 units gives $7.50, which the $10 check skips.
            if (intendedUsd <= 0m)
            {
                Logger.TLogger.mLog("Trailing: computed notional is zero. Skipping.");
                return false;
            }
            if (intendedUsd < 10m)
            {
                Logger.TLogger.mLog("Trailing: notional below $10. Skipping.");
                return false;
            }

            // The sell is sized by the cent-rounded USD amount, as in the stop-loss path.
            var sellResult = await binance.mPlaceMarketSell(symbol, intendedUsd, 0, Trades);
            if (!sellResult.Success) return false;

            // Align local logic with the intent:
            decimal executedQty = qtyTarget; // intended
            // Booking uses the intended quantity times the quote price, rounded to 8 places rather
            // than cents, so the booked proceeds can differ slightly from the USD amount sent with
            // the order.
            decimal approxSpent = Math.Round(executedQty * price, 8, MidpointRounding.AwayFromZero);
            PriceTracker.CurrentBalance += approxSpent;
            // The sell event records quantity and quote price, and the USD position is reduced by
            // the same booked proceeds.
            PriceTracker.mAddSellEvent(price, executedQty);
            mUpdatePosition(approxSpent, false);

            // Cooldown
            trail.CooldownUntilUtc = DateTime.UtcNow.AddMinutes(1);
            // Saving the list persists the new cooldown time. Because the stop stays active,
            // repeated triggers can keep selling a quarter of whatever remains, at most once per
            // cooldown window.
            LevelStorage.mSaveTrailStop(traiStopService.TrailingStops);
            Logger.TLogger.mLog($"📉 Trailing Stop triggered. Sold ~${approxSpent:F2} {symbol} at ${price:F2} (qty≈{executedQty:F8}).");

            await TMailService.mSendEmailAlert(cryptoLicenseManager, "Trailing Stop triggered",
                $"Trailing stop on {symbol} executed at ${price:F2}. Proceeds ≈ ${approxSpent:F2}.", EmailRecipient);
            // Do NOT set Executed; trailing stop remains active
            return true;
        }
        #endregion

        /// <summary>
        /// Keeps PositionSize on priceTracker as a USD amount: buys add the amount and sells
        /// subtract it. A sale is clamped at zero, so an oversized sale leaves a flat position
        /// rather than a negative one. Example: size 120, sell 150 gives 0. mCheckForReset relies
        /// on that exact zero.
        /// </summary>
        public void mUpdatePosition(decimal amountUSD, bool isBuy)
        {
            if (isBuy)
            {
                priceTracker.PositionSize += amountUSD;
                Logger.TLogger.mLog($"Bought ${amountUSD}. Position size: ${priceTracker.PositionSize}");
            }
            else
            {
                priceTracker.PositionSize -= amountUSD;
                if (priceTracker.PositionSize < 0)
                    priceTracker.PositionSize = 0; // safety
                Logger.TLogger.mLog($"Sold ${amountUSD}. Position size: ${priceTracker.PositionSize}");

            }
        }
        #region SELL
        /// <summary>
        /// Resets all DCA, sell, and stop loss triggers to allow re-entry, 
        /// but skips resetting the minimum DCA level if the advanced filtering shows risk.
        /// </summary>
        public void mResetAllTriggers(TPriceTracker priceTracker)
        {
            // Set only when the lowest executed DCA level passes all three checks. It gates the
            // reset of the sell, trailing and stop-loss flags below.
            bool dcaReset = false;
            foreach (var level in dca.Levels)
            {
                // Only consider executed DCA levels for reset.
                var minExecutedDca = dca.Levels.Where(l => l.AmountUSD > 0 && l.Executed)
                                   .OrderBy(l => l.EntryPrice)
                                   .FirstOrDefault();
                // When no executed level with a positive AmountUSD exists, nothing is reset and
                // only the save at the end runs.
                if (minExecutedDca != null)
                {
                    // Retrieve dynamic indicators.
                    decimal currentPrice = priceTracker.GetCurrentPrice();
                    // A level stored without an EntryPrice takes its ExecutedPrice, so the
                    // percentage and floor math below has a base.
                    if (minExecutedDca.EntryPrice == 0)
                    {
                        // Assign ExecutedPrice to EntryPrice
                        minExecutedDca.EntryPrice = (decimal)minExecutedDca.ExecutedPrice;
                    }
                    decimal trendDiff = (currentPrice - minExecutedDca.EntryPrice) / minExecutedDca.EntryPrice * 100;
                    decimal volatility = priceTracker.GetVolatility(); // This returns recent realized volatility percentage.

                    // Check if reset conditions are favorable:
                    bool lowVolatility = volatility < VolatilityThreshold;
                    // The price must stay above 98% of the level's entry. Example: entry 30,000
                    // gives a floor of 29,400.
                    bool trendHealthy = currentPrice > minExecutedDca.EntryPrice * 0.98m;
                    // The third condition asks the tracker whether the price is above its moving
                    // average for 50.
                    bool aboveMovingAvg = priceTracker.IsAboveMovingAverage(50);

                    // Only reset if all conditions are favorable.
                    if (lowVolatility && trendHealthy && aboveMovingAvg)
                    {
                        // Clearing Executed and IsLayeredEntry lets this level be filled again.
                        minExecutedDca.Executed = false;
                        minExecutedDca.IsLayeredEntry = false;
                        dcaReset = true;
                        Logger.TLogger.mLog($"Resetting minimum DCA level at {minExecutedDca.EntryPrice} (current price: {currentPrice}, volatility: {volatility}%)");
                    }
                    else
                    {
                        // Skip reset of the min-level if conditions indicate higher risk.
                        Logger.TLogger.mLog($"Skipping reset for {minExecutedDca.EntryPrice} (current price: {currentPrice}, volatility: {volatility}%)");
                    }
                }
            }

            // Reset sell, error, and stop loss triggers if a DCA reset occurred.
            if (dcaReset)
            {
                // Every sell level is re-armed, whatever its portion, so the exit levels start
                // over together with the DCA level.
                foreach (var sl in sellService.Levels)
                {
                    sl.Executed = false;
                    sl.IsLayeredEntry = false;
                }
                // Trailing stops and stop-losses are re-armed as well, so they can fire on the
                // next position.
                foreach (var trail in TrailingStopService.TrailingStops)
                    trail.Executed = false;
                foreach (var stop in StopLossService.StopLosses)
                    stop.Executed = false;
                Logger.TLogger.mLog("All DCA, sell, stop loss, and trailing stop triggers reset, including advanced filtering for minimum DCA level.");
            }

            // Save updated levels.
            TDcaSellData data = new TDcaSellData
            {
                LastHigh = dca.LastHigh,
                LastLow = sellService.LastLow,
                DcaLevels = dca.Levels,
                SellLevels = sellService.Levels
            };
            // The DCA and sell levels, with LastHigh and LastLow, are saved on every call, whether
            // or not a reset happened.
            LevelStorage.mSaveDcaSell(data);
        }

        /// <summary>
        /// Triggers the full reset at most once per call. The first sell level with Portion 100
        /// that has executed, while the tracked USD position is exactly zero, calls
        /// mResetAllTriggers and ends the scan. A partly closed position, or a full-exit level not
        /// yet executed, leaves everything as it is.
        /// </summary>
        public void mCheckForReset(List<TSellLevel> sellLevels, TPriceTracker priceTracker)
        {
            // Reset only if the full-exit sell level executed AND we’re actually flat.
            foreach (var level in sellLevels)
            {
                if (level.Portion == 100 && level.Executed && priceTracker.PositionSize == 0m)
                {
                    mResetAllTriggers(priceTracker);
                    Logger.TLogger.mLog("Price tracker reset after full position exit at trigger: " + level.TriggerPercent + "%");
                    return;
                }
            }
        }
        #endregion
        /// <summary>
        /// "V2" flavor of the DCA fill that:
        ///  - evaluates the market snapshot and checks the DCA trigger,
        ///  - sizes and places the market buy,
        ///  - creates sell levels from the market signals,
        ///  - and saves DCA/SELL levels.
        /// </summary>
   
        public async Task<(bool Success, decimal FilledQty)> mFullFillDCAV2(
            string symbol,
            bool vSimMode = false,
            decimal vSimPrice = 0m,
            long transTimeTicksUtc = 0,
            int retryCount = 3, int delayMs = 2000)
        {
            // Passed as the cost-basis argument of every live buy and never changed here.
            decimal costBasisHint = 0m;
            // Retries cover only an unusable price, a failed buy or an exception, each after
            // delayMs. A pending DCA level, no trigger, a failed balance or cap check, or a
            // notional under the minimum returns at once without retrying. After retryCount
            // attempts the result is (false, 0).
            for (int attempt = 1; attempt <= retryCount; attempt++)
            {
                try
                {
                    // 1) Price
                    decimal price = vSimMode ? vSimPrice : await binance.mGetCurrentBtcPriceAsync(symbol);
                    if (price <= 0)
                    {
                        Logger.TLogger.mLog($"Attempt {attempt}: Invalid price for {symbol}");
                        await Task.Delay(delayMs); continue;
                    }

                    // 2) Timebase + PT update
                    PriceTracker.Update(price);
                    // Ticks above zero are read as a UTC timestamp for the execution time, so a
                    // simulated run can stamp fills with the time passed in; otherwise the current
                    // UTC time is used.
                    DateTime transTimeUtc = transTimeTicksUtc > 0 ? new DateTime(transTimeTicksUtc, DateTimeKind.Utc) : DateTime.UtcNow;
                    // The candle refresh is skipped in simulation, so the snapshot then uses the
                    // candles already held.
                    if (!vSimMode)
                        await mEnsureRecentCandlesAsync(symbol, "24h", 24, maxAgeMinutes: 3);

                    // 3) Engines (named clearly) + advisory snapshot
                    var dcaV2 = new TDcaServiceV2(DCA.LastHigh, DCA.Levels, this);
                    var sellV2 = new TSellServiceV2(SellService.LastLow, SellService.Levels, this);

                    var candles = mGetRecentCandlesCopy();
                    // The snapshot is taken after the candle refresh, from a copy of the recent
                    // candles and the tracker. Its StableUp and Vol_Final later shape the sell
                    // levels.
                    var market = Advisory.TMarketStateEvaluator.Evaluate(
                                    candles: candles,
                                    pt: PriceTracker,
                                    execCandles: null);

                    // 4) DCA trigger
                    bool hasPendingDca = DCA.Levels.Any(l => !l.Executed && l.LevelId != 0 && l.EntryPrice > 0m);
                    // An unexecuted level with a nonzero LevelId and a positive EntryPrice blocks
                    // any new trigger until it fills or is removed.
                    if (hasPendingDca)
                    {
                        Logger.TLogger.mLog("Pending DCA exists → no new DCA will be triggered.");
                        return (false, 0m);
                    }
                    // The engine also receives the sell engine. A null result means the snapshot
                    // and price call for no buy.
                    var trigger = await dcaV2.CheckTriggerV2(symbol, market, price, transTimeUtc, sellV2);
                    if (trigger == null)
                    {
                        Logger.TLogger.mLog($"Attempt {attempt}: No DCA trigger for {symbol} at {price:F4}");
                        return (false, 0m);
                    }

                    // 5) Pre-checks (balance, caps)
                    var invested = PriceTracker.OriginalInvestment - PriceTracker.CurrentBalance;

                    // The amount must be positive because the balance ratio below divides by it.
                    if (trigger.AmountUSD <= 0m)
                    {
                        Logger.TLogger.mLog($"Attempt {attempt}: Trigger has non-positive AmountUSD ({trigger.AmountUSD}). Skipping.");
                        return (false, 0m);
                    }
                    // Both non-failing branches below size the buy at 95% of CurrentBalance,
                    // never above the requested amount.
                    // Example: need 100 and have 95 gives a ratio of 0.95, so the buy is 90.25.
                    // Need 100 and have 50, with exchange cash above $10, gives a buy of 47.50.
                    // Exchange cash of $10 or less returns (false, 0).
                    if (trigger.AmountUSD > PriceTracker.CurrentBalance)
                    {
                        Logger.TLogger.mLog($"Insufficient balance. Need ${trigger.AmountUSD:F2}, have ${PriceTracker.CurrentBalance:F2}");
                        decimal exchBalance = vSimMode
                            ? PriceTracker.CurrentBalance
                            : await binance.mGetUsdtBalanceAsync();

                        // The exchange's USDT balance, or the tracked value in simulation, can
                        // only raise CurrentBalance, never lower it.
                        if (exchBalance > PriceTracker.CurrentBalance)
                            PriceTracker.CurrentBalance = exchBalance;

                        // Approx vs exact match
                        if (PriceTracker.CurrentBalance / trigger.AmountUSD >= 0.95m)
                        {
                            // Try full balance first
                            trigger.AmountUSD = Math.Min(trigger.AmountUSD, PriceTracker.CurrentBalance * 0.95m); //need to pad for fees ;o)
                        }
                        else if (exchBalance > 10m) // only if we still have meaningful cash
                        {
                            // Fallback: use all available funds
                            trigger.AmountUSD = PriceTracker.CurrentBalance * 0.95m; //need to pad for fees ;o)
                        }
                        else
                        {
                            return (false, 0m);
                        }

                        Logger.TLogger.mLog($"Rebalanced buy amount to ${trigger.AmountUSD:F2}");
                    }

                    // invested was computed before the balance refresh, so it uses the tracked
                    // balance as it stood. The check adds the final, possibly rebalanced amount.
                    // Example: original 1,000, balance 400, buy 300 and cap 800 gives 900, and the
                    // buy is refused.
                    if (invested + trigger.AmountUSD > MaxCashInvestment)
                    {
                        Logger.TLogger.mLog($"Max investment cap hit. Invested: ${invested:F2}, Attempt: ${trigger.AmountUSD:F2}, Cap: ${MaxCashInvestment:F2}");
                        return (false, 0m);
                    }

                    // 6) Buy sizing / exchange filters
                    decimal minNotional = 5m;
                    // In simulation these defaults stand: a $5 minimum notional with no minimum
                    // quantity or step. In live mode each one is replaced only when the symbol
                    // filters supply it.
                    decimal minQty = 0m;
                    decimal stepSize = 0m;
                    if (!vSimMode)
                    {
                        var filters = await binance.mGetSymbolFiltersAsync(symbol);
                        if (filters.MinNotional.HasValue) minNotional = filters.MinNotional.Value;
                        if (filters.MinQty.HasValue) minQty = filters.MinQty.Value;
                        if (filters.StepSize.HasValue) stepSize = filters.StepSize.Value;
                    }
                    // The USD amount over price goes through NormalizeQuantity with the step size,
                    // is raised to minQty, and is recomputed from the minimum notional if still
                    // too small. Example: $4 at 30,000 is under a $5 minimum, so the quantity is
                    // redone from 5 / 30,000. If normalization still leaves it under $5, the buy
                    // is skipped.
                    decimal qty = NormalizeQuantity(trigger.AmountUSD / price, stepSize);
                    if (qty < minQty) qty = minQty;
                    if (qty * price < minNotional) qty = NormalizeQuantity(minNotional / price, stepSize);
                    if (qty * price < minNotional)
                    {
                        Logger.TLogger.mLog($"Buy notional below minimum ({qty * price:F2} < {minNotional:F2}). Skipping.");
                        return (false, 0m);
                    }

                    // 7) Place / simulate market buy
                    bool success = true;
                    // In simulation the fill is taken as the normalized quantity at the quote
                    // price.
                    decimal filledQty = qty;
                    decimal avgFill = price;

                    // A live buy is placed by USD amount and returns its own fill quantity and
                    // average price, which replace the computed ones. In that case qty served only
                    // the minimum checks.
                    if (!vSimMode)
                    {
                        (success, filledQty, avgFill) = await binance.mPlaceMarketBuy(symbol, trigger.AmountUSD, costBasisHint, Trades);
                    }
                    if (!success)
                    {
                        Logger.TLogger.mLog($"Attempt {attempt}: Buy failed. Retrying...");
                        // Cleanup pending DCA level on failure
                        if (trigger.LevelId > 0 && !trigger.Executed)
                        {
                            // Removing the unfilled trigger lets the next attempt ask the engine
                            // for a fresh level instead of being stopped by the pending-DCA check.
                            DCA.Levels.Remove(trigger);
                            Logger.TLogger.mLog("Removed pending DCA level due to buy failure.");
                        }
                        await Task.Delay(delayMs);
                        continue;
                    }

                    // 8) Book-keep DCA level + PT events
                    decimal spentUsd = Math.Round(filledQty * avgFill, 8);
                    // Cash falls by fill quantity times average fill, rounded to 8 places, not by
                    // the requested amount.
                    PriceTracker.CurrentBalance -= spentUsd;

                    // The trigger records its fill, so it no longer counts as pending and can
                    // later be chosen as the lowest executed level in mResetAllTriggers.
                    trigger.Executed = true;
                    trigger.ExecutedPrice = avgFill;
                    trigger.ExecutedQuantity = filledQty;
                    trigger.ExecutionTime = transTimeUtc;

                    PriceTracker.mAddBuyEvent(avgFill, filledQty); // authoritative qty/price for VWAP

                    Logger.TLogger.mLog($"[BUY] lvl={trigger.LevelId} qty={filledQty:F6} notional={spentUsd:F2} " +
                                        $"px={avgFill:F4} cash={PriceTracker.CurrentBalance:F2} trig%={trigger.TriggerPercent:F2}");

                    // Ensure the level exists in your collection
                    if (!DCA.Levels.Any(l => l.LevelId == trigger.LevelId))
                        DCA.Levels.Add(trigger);

                    // 9) Sell levels from market signals
                    // ── after you successfully buy and mark the DCA level ──────────────
                    bool wantJackpot =
                        !market.StableUp ||                         // falling: we intend to exit
                        market.Vol_Final > 0.3m;                    // or very cold → harvest bands

                    // Sell levels are built from the fill price, the trigger's percent and the
                    // snapshot. For the last flag, StableUp false or a Vol_Final of 0.4 makes
                    // wantJackpot true; StableUp true with a Vol_Final of 0.2 makes it false.
                    await mTryAddSellLevelAsync(
                        symbol: symbol,
                        currentPrice: avgFill,
                        buyPercent: trigger.TriggerPercent,
                        volFinal: market.Vol_Final,
                        stableUp: market.StableUp,
                        buyLevel: trigger,             // underlyingDca
                        vSellv2: sellV2,              // sell engine
                        strictParentCap: wantJackpot
                    );

                    // Saving after the sell levels are created persists the filled DCA level and
                    // its new sell levels together.
                    LevelStorage.mSaveDcaSell(new TDcaSellData { LastHigh = DCA.LastHigh, LastLow = SellService.LastLow, DcaLevels = DCA.Levels, SellLevels = SellService.Levels });

                    // 11) Email
                    if (!vSimMode)
                    {
                        await TMailService.mSendEmailAlert(cryptoLicenseManager, "DCA Success",
                            $"Bought ${spentUsd:F2} {symbol} at ${avgFill:F4}", EmailRecipient);
                    }
                    // FilledQty is the exchange's fill in live mode and the normalized quantity in
                    // simulation.
                    return (true, filledQty);
                }
                catch (Exception ex)
                {
                    // Any exception ends the attempt, and the loop retries after the delay,
                    // including an exception thrown after a buy was placed and booked.
                    Logger.TLogger.mLog($"Attempt {attempt}: Exception in mFullFillDCAV2 - {ex}");
                    await Task.Delay(delayMs);
                }
            }

            // Reached only when every attempt failed on price, buy or exception.
            return (false, 0m);
        }

        /// <summary>
        /// Follows the same steps as mFullFillDCAV2, with these differences: there is no
        /// pending-DCA guard, candles are refreshed after the snapshot and in simulation too, the
        /// USDT balance is read from the exchange whenever cash is short, a non-positive AmountUSD
        /// is not rejected first, and a failed buy leaves the trigger in DCA.Levels.
        /// </summary>
        public async Task<(bool Success, decimal FilledQty)> mFullFillDCAV2oLD(
            string symbol,
            bool vSimMode = false,
            decimal vSimPrice = 0m,
            long transTimeTicksUtc = 0,
            int retryCount = 3, int delayMs = 2000)
        {
            decimal costBasisHint = 0m;
            for (int attempt = 1; attempt <= retryCount; attempt++)
            {
                try
                {
                    // 1) Price
                    decimal price = vSimMode ? vSimPrice : await binance.mGetCurrentBtcPriceAsync(symbol);
                    if (price <= 0)
                    {
                        Logger.TLogger.mLog($"Attempt {attempt}: Invalid price for {symbol}");
                        await Task.Delay(delayMs); continue;
                    }

                    // 2) Timebase + PT update
                    PriceTracker.Update(price);
                    DateTime transTimeUtc = transTimeTicksUtc > 0 ? new DateTime(transTimeTicksUtc, DateTimeKind.Utc) : DateTime.UtcNow;

                    // 3) Engines (named clearly) + advisory snapshot
                    var dcaV2 = new TDcaServiceV2(DCA.LastHigh, DCA.Levels, this);
                    var sellV2 = new TSellServiceV2(SellService.LastLow, SellService.Levels, this);

                    var candles = mGetRecentCandlesCopy();
                    // The snapshot here reads the candles held before the refresh that follows it.
                    var market = Advisory.TMarketStateEvaluator.Evaluate(
                                    candles: candles,
                                    pt: PriceTracker,
                                    execCandles: null);

                    // 4) DCA trigger
                    await mEnsureRecentCandlesAsync(symbol, "24h", 24, maxAgeMinutes: 3);

                    var trigger = await dcaV2.CheckTriggerV2(symbol, market, price, transTimeUtc, sellV2);
                    if (trigger == null)
                    {
                        Logger.TLogger.mLog($"Attempt {attempt}: No DCA trigger for {symbol} at {price:F4}");
                        return (false, 0m);
                    }

                    // 5) Pre-checks (balance, caps)
                    var invested = PriceTracker.OriginalInvestment - PriceTracker.CurrentBalance;

                    // Rebalancing matches mFullFillDCAV2, except the exchange balance is fetched
                    // even in simulation.
                    if (trigger.AmountUSD > PriceTracker.CurrentBalance)
                    {
                        Logger.TLogger.mLog($"Insufficient balance. Need ${trigger.AmountUSD:F2}, have ${PriceTracker.CurrentBalance:F2}");
                        decimal exchBalance = await binance.mGetUsdtBalanceAsync();

                        if (exchBalance > PriceTracker.CurrentBalance)
                            PriceTracker.CurrentBalance = exchBalance;

                        // Approx vs exact match
                        if (PriceTracker.CurrentBalance / trigger.AmountUSD >= 0.95m)
                        {
                            // Try full balance first
                            trigger.AmountUSD = Math.Min(trigger.AmountUSD, PriceTracker.CurrentBalance * 0.95m); //need to pad for fees ;o)
                        }
                        else if (exchBalance > 10m) // only if we still have meaningful cash
                        {
                            // Fallback: use all available funds
                            trigger.AmountUSD = PriceTracker.CurrentBalance * 0.95m; //need to pad for fees ;o)
                        }
                        else
                        {
                            return (false, 0m);
                        }

                        Logger.TLogger.mLog($"Rebalanced buy amount to ${trigger.AmountUSD:F2}");
                    }

                    if (invested + trigger.AmountUSD > MaxCashInvestment)
                    {
                        Logger.TLogger.mLog($"Max investment cap hit. Invested: ${invested:F2}, Attempt: ${trigger.AmountUSD:F2}, Cap: ${MaxCashInvestment:F2}");
                        return (false, 0m);
                    }

                    // 6) Buy sizing / exchange filters
                    decimal minNotional = 5m;
                    decimal minQty = 0m;
                    decimal stepSize = 0m;
                    if (!vSimMode)
                    {
                        var filters = await binance.mGetSymbolFiltersAsync(symbol);
                        if (filters.MinNotional.HasValue) minNotional = filters.MinNotional.Value;
                        if (filters.MinQty.HasValue) minQty = filters.MinQty.Value;
                        if (filters.StepSize.HasValue) stepSize = filters.StepSize.Value;
                    }
                    decimal qty = NormalizeQuantity(trigger.AmountUSD / price, stepSize);
                    if (qty < minQty) qty = minQty;
                    if (qty * price < minNotional) qty = NormalizeQuantity(minNotional / price, stepSize);
                    if (qty * price < minNotional)
                    {
                        Logger.TLogger.mLog($"Buy notional below minimum ({qty * price:F2} < {minNotional:F2}). Skipping.");
                        return (false, 0m);
                    }

                    // 7) Place / simulate market buy
                    bool success = true;
                    decimal filledQty = qty;
                    decimal avgFill = price;

                    if (!vSimMode)
                    {
                        (success, filledQty, avgFill) = await binance.mPlaceMarketBuy(symbol, trigger.AmountUSD, costBasisHint, Trades);
                    }
                    // A failed buy keeps the trigger in DCA.Levels for the next attempt.
                    if (!success)
                    {
                        Logger.TLogger.mLog($"Attempt {attempt}: Buy failed. Retrying...");
                        await Task.Delay(delayMs);
                        continue;
                    }

                    // 8) Book-keep DCA level + PT events
                    decimal spentUsd = Math.Round(filledQty * avgFill, 8);
                    // Booking, sell-level creation, saving and e-mail match mFullFillDCAV2.
                    PriceTracker.CurrentBalance -= spentUsd;

                    trigger.Executed = true;
                    trigger.ExecutedPrice = avgFill;
                    trigger.ExecutedQuantity = filledQty;
                    trigger.ExecutionTime = transTimeUtc;

                    PriceTracker.mAddBuyEvent(avgFill, filledQty); // authoritative qty/price for VWAP

                    Logger.TLogger.mLog($"[BUY] lvl={trigger.LevelId} qty={filledQty:F6} notional={spentUsd:F2} " +
                                        $"px={avgFill:F4} cash={PriceTracker.CurrentBalance:F2} trig%={trigger.TriggerPercent:F2}");

                    // Ensure the level exists in your collection
                    if (!DCA.Levels.Any(l => l.LevelId == trigger.LevelId))
                        DCA.Levels.Add(trigger);

                    // 9) Sell levels from market signals
                    // ── after you successfully buy and mark the DCA level ──────────────
                    bool wantJackpot =
                        !market.StableUp ||                         // falling: we intend to exit
                        market.Vol_Final > 0.3m;                    // or very cold → harvest bands

                    await mTryAddSellLevelAsync(
                        symbol: symbol,
                        currentPrice: avgFill,
                        buyPercent: trigger.TriggerPercent,
                        volFinal: market.Vol_Final,
                        stableUp: market.StableUp,
                        buyLevel: trigger,             // underlyingDca
                        vSellv2: sellV2,              // sell engine
                        strictParentCap: wantJackpot
                    );

                    LevelStorage.mSaveDcaSell(new TDcaSellData { LastHigh = DCA.LastHigh, LastLow = SellService.LastLow, DcaLevels = DCA.Levels, SellLevels = SellService.Levels });

                    // 11) Email
                    if (!vSimMode)
                    {
                        await TMailService.mSendEmailAlert(cryptoLicenseManager, "DCA Success",
                            $"Bought ${spentUsd:F2} {symbol} at ${avgFill:F4}", EmailRecipient);
                    }
                    return (true, filledQty);
                }
                catch (Exception ex)
                {
                    // The log text names mFullFillDCAV2, so exceptions from this method read as if
                    // they came from that one.
                    Logger.TLogger.mLog($"Attempt {attempt}: Exception in mFullFillDCAV2 - {ex}");
                    await Task.Delay(delayMs);
                }
            }

            // Returns (false, 0) once every attempt has failed.
            return (false, 0m);
        }
        
        
    }
}
