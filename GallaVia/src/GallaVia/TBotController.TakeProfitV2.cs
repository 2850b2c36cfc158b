/*
 * Sells some or all of a holding when the sell service reports a trigger at the current price, and
 * records the result. Both take-profit methods follow the same flow: get a price (live or
 * simulated), evaluate a trigger, size the sell against holdings, place a market sell unless
 * simulating, update PriceTracker cash and profit, mark the sell level executed, save DCA and sell
 * levels, and email on live sells. They retry after an invalid price, a failed sell or an
 * exception, up to retryCount attempts, but return at once when there is no trigger, no holdings
 * or a sell below the minimum. NormalizeQuantity floors sizes to the exchange step, and the nested
 * types are small result holders, a semaphore lease and a kline implementation.
 */
using Binance.Net.Enums;
using BridaVioNetLibrary;
using MeldaNo.Logger;
using Microsoft.ML;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using BridaVio.Advisory;


namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// Returns (true, filled quantity, USD cost basis) on a completed sell, or (false, 0, 0)
        /// otherwise. In simulation, vSimPrice is used as the price, holdings come from
        /// Trades.LastTradeStats, and no exchange calls, filter lookups or emails happen.
        /// </summary>
        public async Task<(bool success, decimal quantity, decimal costBasis)> mFullFillTakeProfitV2(string symbol, bool vSimMode = false, decimal vSimPrice = 0.0m, int retryCount = 3, int delayMs = 2000)
        {
            int attempt = 1;
            // Declared outside the try block but assigned on every attempt before it is read.
            decimal notional;
            while (attempt <= retryCount)
            {
                try
                {
                    decimal price;
					if (vSimMode)
						price = vSimPrice;
					else
						price = await binance.mGetCurrentBtcPriceAsync(symbol);

					// A zero or negative price uses up an attempt and waits delayMs before trying
					// again.
					if (price <= 0)
					{
						TLogger.mLog($"Attempt {attempt}: Invalid price for {symbol}");
						await Task.Delay(delayMs);
						attempt++;
						continue;
					}

					// The tracker sees this price before the trigger is evaluated, so the
					// evaluation and the later balance updates use the same price.
					PriceTracker.Update(price);
					await mEnsureRecentCandlesAsync(symbol, "24h", 24, 3);
					var _sellbatchused = new List<TDcaLevel>();
					var sellV2 = new TSellServiceV2(SellService.LastLow, SellService.Levels, this);
					// The out argument replaces the list created just above, leaving
					// _sellbatchused with the buy levels this sell draws from. That list is used
					// later for the weighted cost basis and for the per-level allocation.
					var trigger = sellV2.EvaluateSellOpportunityV2(
						price,
						out _sellbatchused,
						1.5m,
						5
					);

					// A missing trigger is a normal outcome and ends the call without retrying.
					if (trigger is null)
					{
						TLogger.mLog($"Attempt {attempt}: No sell trigger for {symbol} at ${price:F4}");
						return (false, 0m, 0M);
					}

					decimal holdingsQty;


					if (vSimMode)
					{
						// In simulation the holding is the quantity the bot's own trade stats
						// record, not an exchange balance.
						decimal totalQuantity = Trades.LastTradeStats.TotalQuantity;
						holdingsQty = totalQuantity;
					}
					else
					{
						(holdingsQty, _) = await binance.mGetHoldingAsync(symbol);
					}

					// Empty holdings also end the call without retrying.
					if (holdingsQty <= 0)
					{
						TLogger.mLog("No holdings to sell.");
						return (false, 0m, 0M);
					}

                    // Determine target sell quantity for this trigger.
					decimal qtyTarget;

					// 1) If trigger specifies quantity (priority for merged sells)
					if (trigger.Quantity > 0)
						qtyTarget = trigger.Quantity;
					// 2) else if USD amount specified
					else if (trigger.AmountUSD > 0)
						qtyTarget = trigger.AmountUSD / price;
					// 3) else if percentage portion specified
					else if (trigger.Portion > 0)
						qtyTarget = holdingsQty * (trigger.Portion / 100m);
					// 4) fallback = full holdings
					else
						qtyTarget = holdingsQty;

					// Clamp to actual holdings
					qtyTarget = Math.Min(qtyTarget, holdingsQty);

					// Binance minimum notional check (required for TRX, etc.)
					decimal minNotional = 5m; // safe fallback
												// Exchange filters (LOT_SIZE / MIN_NOTIONAL). Must be real in live mode too.
					decimal minQty = 0m;
					// Zero step size and zero minimum quantity mean no rule applies. In simulation
					// they stay at zero and minNotional stays at 5.
					decimal stepSize = 0m;

					if (!vSimMode)
					{
						// Each filter replaces its default only when the exchange returns a value
						// for it.
						var (minNotionalFromApi, minQtyFromApi, stepSizeFromApi) = await binance.mGetSymbolFiltersAsync(symbol);
						if (minNotionalFromApi.HasValue) minNotional = minNotionalFromApi.Value;
						if (minQtyFromApi.HasValue) minQty = minQtyFromApi.Value;
						if (stepSizeFromApi.HasValue) stepSize = stepSizeFromApi.Value;
					}

					// Normalize qty to Binance step size (prevents "Account has insufficient balance" caused by rounding).
					qtyTarget = NormalizeQuantity(qtyTarget, stepSize);

					// Enforce min lot
					if (minQty > 0m && qtyTarget < minQty)
						qtyTarget = minQty;

					// If quantity too small, bump to meet exchange minimum
					notional = qtyTarget * price;
					// Example: price 0.25 and qtyTarget 12 give a notional of 3, below 5.
					// neededQty is 5 / 0.25 = 20, and a step of 1 keeps it at 20. If holdings are
					// at least 20, the sell becomes 20 units with a notional of 5.
					if (notional < minNotional)
					{
						// compute needed qty to meet minimum notional
						decimal neededQty = minNotional / price;
						neededQty = NormalizeQuantity(neededQty, stepSize);

						// Make sure we do not exceed holdings
						if (neededQty <= holdingsQty)
						{
							qtyTarget = neededQty;
							notional = qtyTarget * price;
						}
					}

					// Final check - skip cleanly
					if (notional < minNotional)
					{
						// Reached when holdings cannot cover the bumped quantity, or when flooring
						// to the step leaves the notional short. The call ends without retrying.
						TLogger.mLog($"Sell notional below exchange minimum ({notional:F4} < {minNotional:F2}). Skipping.");
						return (false, 0m, 0M);
					}

					// qty is the quote-currency value of the sell (quantity times price, rounded
					// to 8 places), and it is the value passed to mPlaceMarketSell. quantity keeps
					// the base amount.
					decimal qty = Math.Round(qtyTarget * price, 8);
					decimal quantity = qtyTarget;
					bool success = true;
					// In simulation the whole target quantity counts as filled at the current
					// price.
					decimal filledQty = quantity;
					decimal fillPrice = price;

					if (!vSimMode)
					{
						(success, filledQty, fillPrice) = await binance.mPlaceMarketSell(symbol, qty, 0, Trades);
						// If the exchange reports no fill price, the evaluated price is used, so
						// proceeds and the chart marker still get a price.
						if (fillPrice <= 0m) fillPrice = price;
					}

					// A failed order waits and retries from the start, fetching the price and
					// evaluating the trigger again.
					if (!success)
					{
						TLogger.mLog($"Attempt {attempt}: Sell failed. Retrying...");
						await Task.Delay(delayMs);
						attempt++;
						continue;
					}

					// Example: 2 units filled at 1.10 give proceeds of 2.20. A weighted average
					// buy price of 1.00 gives a cost basis of 2.00, so cash rises by 2.20 and
					// TotalProfit by 0.20.
					decimal amountUsdToSell = Math.Round(filledQty * fillPrice, 8);
					// The average is weighted over the buy levels in the batch for the filled
					// quantity, so the cost basis follows the levels actually sold against.
					decimal avgBuyPrice = sellV2.WeightedAvgBuyPriceForAllocation(_sellbatchused, filledQty);
					decimal costBasisUsd = Math.Round(filledQty * avgBuyPrice, 8);

					PriceTracker.CurrentBalance += amountUsdToSell;
					PriceTracker.TotalProfit += (amountUsdToSell - costBasisUsd);

					// Update level as executed.
					var levelRef = SellService.Levels.FirstOrDefault(l => l.LevelId == trigger.LevelId) ?? trigger;
					// Prefers the stored level with the trigger's LevelId so the saved list is
					// updated; otherwise the trigger object itself is marked and added to Levels
					// below.
					levelRef.Executed = true;
					levelRef.ExecutedPrice = fillPrice;
					levelRef.ExecutedQuantity = filledQty;
					levelRef.ExecutionTime = DateTime.UtcNow;

					// Track a "sell marker" on the chart
					PriceTracker.mAddSellEvent(fillPrice, filledQty);

					// -------------------- SELL LOGGING (authoritative) --------------------
					foreach (var buyLevel in _sellbatchused)
					{
						// The filled quantity is split evenly across the batch. For example, 0.3
						// over three buy levels allocates 0.1 to each. An empty batch skips the
						// loop, so there is no division by zero.
						var qtyAlloc = filledQty / _sellbatchused.Count;
						SellService.RegisterSaleAllocation(buyLevel.LevelId, qtyAlloc);
						buyLevel.SoldQuantity = (buyLevel.SoldQuantity ?? 0m) + qtyAlloc;
					}

					TLogger.mLog(
						$"[SELL] lvl={levelRef.LevelId} Buy Included = {_sellbatchused.Count} qty={filledQty:F6} notional={amountUsdToSell:F2} px={fillPrice:F4} cash={PriceTracker.CurrentBalance:F2} trig%={levelRef.TriggerPercent:F2}"
					);

					// Adds the level only when no level with the same LevelId is present, so
					// repeated sells do not create duplicates.
					if (!SellService.Levels.Any(l => l.LevelId == levelRef.LevelId))
						SellService.Levels.Add(levelRef);

					// Saves DCA and sell state together after every successful sell, in simulation
					// as well, so a restart reloads the executed flags and sold quantities.
					LevelStorage.mSaveDcaSell(new TDcaSellData
					{
						LastHigh = DCA.LastHigh,
						LastLow = SellService.LastLow,
						DcaLevels = DCA.Levels,
						SellLevels = SellService.Levels
					});

					if (!vSimMode)
					{
						await TMailService.mSendEmailAlert(
							cryptoLicenseManager,
							"Sell Success",
							$"Sold ${amountUsdToSell:F2} of {symbol} at ${fillPrice:F4}",
							EmailRecipient);
					}

					// The cost basis returned here is the same value subtracted from proceeds for
					// TotalProfit.
					return (true, filledQty, costBasisUsd);
				}
				catch (Exception ex)
				{
					// After an exception, control falls through to the shared delay and attempt
					// increment below.
					TLogger.mLog($"Attempt {attempt}: Exception in mFullFillTakeProfitV2 - {ex}");
				}

				await Task.Delay(delayMs);
				attempt++;
            }
			// Reached only after retryCount attempts each hit an invalid price, a failed sell or
			// an exception.
			return (false, 0m, 0M); // All retries failed
        }

		/// <summary>
		/// Floors qty down to a whole multiple of stepSize. For example, 12.3456 with a step of
		/// 0.01 gives 12.34. Flooring never rounds up past the amount held.
		/// </summary>
		private static decimal NormalizeQuantity(decimal qty, decimal stepSize)
		{
			if (qty <= 0m) return 0m;
			// A zero or negative step means no step rule, so the quantity is returned unchanged. A
			// non-positive qty always returns 0.
			if (stepSize <= 0m) return qty;

			// floor to step
			return Math.Floor(qty / stepSize) * stepSize;
		}

		/// <summary>
		/// Same flow and return shape as mFullFillTakeProfitV2, with these differences: a fixed
		/// minimum notional of 5 and no exchange filters or step flooring; cost basis from
		/// Trades.LastTradeStats.AvgBuyPrice; every price value taken from the evaluated price; and
		/// the full filled quantity credited to the trigger's ParentId.
		/// </summary>
		public async Task<(bool success, decimal quantity, decimal costBasis)> mFullFillTakeProfitV2old(string symbol, bool vSimMode = false, decimal vSimPrice = 0.0m,
	int retryCount = 3, int delayMs = 2000)
        {
            int attempt = 1;
            while (attempt <= retryCount)
            {
                try
                {
                    decimal price;
                    if (vSimMode)
                        price = vSimPrice;
                    else
                        price = await binance.mGetCurrentBtcPriceAsync(symbol);

                    if (price <= 0)
                    {
                        TLogger.mLog($"Attempt {attempt}: Invalid price for {symbol}");
                        await Task.Delay(delayMs);
                        attempt++;
                        continue;
                    }

                    PriceTracker.Update(price);
                    var sellV2 = new TSellServiceV2(SellService.LastLow, SellService.Levels, this);
					await mEnsureRecentCandlesAsync(symbol, "24h", 24, 3);
                    var _sellbatchused = new List<TDcaLevel>();
                    var trigger = sellV2.EvaluateSellOpportunityV2(
						price,
                        out _sellbatchused,
                        1.5m,
                        5);
                    if (trigger is null)
                    {
                        TLogger.mLog($"Attempt {attempt}: No sell trigger for {symbol} at ${price:F4}");
                        return (false, 0m, 0M);
                    }

                    decimal holdingsQty;
                    if (vSimMode)
                    {
                        holdingsQty = Trades.LastTradeStats.TotalQuantity;
                    }
                    else
                    {
                        (holdingsQty, _) = await binance.mGetHoldingAsync(symbol);
                    }

                    if (holdingsQty <= 0)
                    {
                        TLogger.mLog("No holdings to sell.");
                        return (false, 0m, 0M);
                    }
                    // Determine target sell quantity for this trigger.
                    decimal qtyTarget;

                    // 1) If trigger specifies quantity (priority for merged sells)
                    if (trigger.Quantity > 0)
                        qtyTarget = trigger.Quantity;
                    // 2) else if USD amount specified
                    else if (trigger.AmountUSD > 0)
                        qtyTarget = trigger.AmountUSD / price;
                    // 3) else if percentage portion specified
                    else if (trigger.Portion > 0)
                        qtyTarget = holdingsQty * (trigger.Portion / 100m);
                    // 4) fallback = full holdings
                    else
                        qtyTarget = holdingsQty;

                    // Clamp to actual holdings
                    qtyTarget = Math.Min(qtyTarget, holdingsQty);

                    // Minimum notional check
                    if (qtyTarget * price < 5m)
                    {
                        TLogger.mLog("Sell notional below minimum. Skipping.");
                        return (false, 0m, 0M);
                    }
                    // As in the other method, qty holds quantity times price and is what
                    // mPlaceMarketSell receives.
                    decimal qty = Math.Round(qtyTarget * price, 8);
                    decimal quantity = qtyTarget;
                    bool success = true;
                    decimal filledQty = quantity;
					if (!vSimMode)
                    {
                        var sellResult = await binance.mPlaceMarketSell(symbol, qty, 0, Trades);
                        success = sellResult.Item1;
                        filledQty = sellResult.Item2;
                    }

                    if (!success)
                    {
                        TLogger.mLog($"Attempt {attempt}: Sell failed. Retrying...");
                        await Task.Delay(delayMs);
                        attempt++;
                        continue;
                    }

                    decimal amountUsdToSell = Math.Round(filledQty * price, 8);
                    // The cost basis uses the average buy price across all tracked trades, not the
                    // levels in _sellbatchused.
                    decimal costBasisUsd = Math.Round(filledQty * Trades.LastTradeStats.AvgBuyPrice, 8);

                    PriceTracker.CurrentBalance += amountUsdToSell;
					PriceTracker.TotalProfit += (amountUsdToSell - costBasisUsd);

					// Mark trigger as executed ONLY after sell succeeds (prevents false executions).
					trigger.Executed = true;
					// The trigger is marked only after the sell has succeeded, so a failed attempt
					// leaves it unexecuted.
					trigger.ExecutedPrice = price;
					trigger.ExecutedQuantity = filledQty;
					trigger.ExecutionTime = DateTime.UtcNow;

					PriceTracker.mAddSellEvent(price, filledQty);
					// The whole filled quantity is credited to one parent level, identified by
					// trigger.ParentId.
					SellService.RegisterSaleAllocation(trigger.ParentId, filledQty);

					TLogger.mLog($"[SELL-EVAL] lvl={trigger.LevelId} amount={amountUsdToSell:F2}% price={price:F4} cash={priceTracker.CurrentBalance:F4} trig={trigger.TriggerPercent:F2}");

					// Update Dca parent correctly.	
					TDcaServiceV2 dcaV2 = new TDcaServiceV2(DCA.LastHigh, DCA.Levels, this);
					// The parent is looked up by the trigger's ParentId in the levels of a
					// TDcaServiceV2 built from DCA.LastHigh and DCA.Levels. A missing parent is
					// skipped.
					TDcaLevel parent = dcaV2.Levels.Find(l => l.LevelId == trigger.ParentId);
					if (parent != null)
					{
						parent.SoldQuantity = (parent.SoldQuantity ?? 0m) + filledQty;
					}

					// Add to sellLevels only after execution is confirmed
					if (!sellV2.Levels.Any(l => l.LevelId == trigger.LevelId))
						sellV2.Levels.Add(trigger);

					// Saves state through sellV2's LastLow and Levels, which were built from
					// SellService.LastLow and SellService.Levels.
					LevelStorage.mSaveDcaSell(new TDcaSellData
					{
						LastHigh = DCA.LastHigh,
						LastLow = sellV2.LastLow,
						DcaLevels = DCA.Levels,
						SellLevels = sellV2.Levels
					});

					if (!vSimMode)
					{
						await TMailService.mSendEmailAlert(
							cryptoLicenseManager,
							"Sell Success",
							$"Sold ${amountUsdToSell:F2} of {symbol} at ${price:F4}",
							EmailRecipient);
					}

					return (true, filledQty, costBasisUsd);
				}
                catch (Exception ex)
                {
                    TLogger.mLog($"Attempt {attempt}: Exception in mFullFillTakeProfitV2 - {ex}");
                }

                await Task.Delay(delayMs);
                attempt++;
            }
            return (false, 0m, 0M); // All retries failed
        }

        /// <summary>
        /// Marks a trigger executed with the given price, quantity and current UTC time, logs the
        /// sale and calls mUpdatePosition with the sale amount and false. It keeps the trigger in
        /// sellService.Levels and saves levels only outside simulation.
        /// </summary>
        private void mMarkSellTriggerExecuted(TSellLevel trigger, decimal amountUsdToSell, decimal price, decimal quantity, ref (string symbol, bool vSimMode) context)
        {
            trigger.Executed = true;
            trigger.ExecutedPrice = new Decimal?(price);
            trigger.ExecutedQuantity = new Decimal?(quantity);
            trigger.ExecutionTime = new DateTime?(DateTime.UtcNow);
            TLogger.mLog($"✅ Sold ${amountUsdToSell:F2} of {context.symbol} at ${price:F2}(Sell Trigger).");
            mUpdatePosition(amountUsdToSell, false);
			// Matches on TriggerPercent and AmountUSD, not LevelId, so a level with the same
			// values counts as present and the trigger is not added.
			if (sellService.Levels.Find(new Predicate<TSellLevel>(l => l.TriggerPercent == trigger.TriggerPercent && l.AmountUSD == trigger.AmountUSD)) == null)
			{
				sellService.Levels.Add(trigger);
			}
			// In simulation the level list changes only in memory; nothing is written to
			// LevelStorage.
			if (!context.vSimMode)
                LevelStorage.mSaveDcaSell(new TDcaSellData()
                {
                    LastHigh = dca.LastHigh,
                    LastLow = sellService.LastLow,
                    DcaLevels = dca.Levels,
                    SellLevels = sellService.Levels
                });
        }

        /// <summary>
        /// Counters for a position repair run. Each starts at zero and is only a plain settable
        /// property here.
        /// </summary>
        public sealed class THistoricalPositionRepairResult
        {
            public int Checked { get; set; }
            public int Repaired { get; set; }
            public int AlreadyCorrect { get; set; }
            public int UnableToRecover { get; set; }
            public int Skipped { get; set; }

            public int ValidatedByBinance { get; set; }
            public int ConfirmedOrphans { get; set; }
            public int OrphansRemoved { get; set; }
        }

		public sealed class TBinanceClosedPositionResult
		{
			public bool Success { get; set; }
			public decimal ExitPrice { get; set; }
			public decimal RealizedPnl { get; set; }
			public int FillCount { get; set; }

			public decimal EntryCommission { get; set; }
			public decimal ExitCommission { get; set; }
			public decimal FundingPnl { get; set; }

			/// <summary>
			/// All trading-related fees/funding that should reduce bot capital.
			/// Always returned as a positive cost.
			/// </summary>
			public decimal TotalTradingCosts
			{
				// The sign of each input is dropped before summing. For example, entry -0.4, exit
				// 0.5 and funding +0.3 give 1.2, so funding adds to the cost whichever sign it
				// has.
				get { return Math.Abs(EntryCommission) + Math.Abs(ExitCommission) + Math.Abs(FundingPnl); }
			}

			public DateTime? CloseTimeUtc { get; set; }
		}

        /// <summary>
        /// One fill as a time, side, quantity, price and optional order id. OrderId is nullable, so
        /// a fill can exist without one.
        /// </summary>
        private sealed class TFuturesExposureFill
        {
            public DateTime TimeUtc { get; set; }
            public bool IsBuy { get; set; }
            public decimal Quantity { get; set; }
            public decimal Price { get; set; }
            public long? OrderId { get; set; }
        }

        /// <summary>
        /// Holds whether fills belong to one position episode, and if the size reached zero, when
        /// and at what price. The start time and first price of any new episode are nullable.
        /// </summary>
        private sealed class TPositionContinuityResult
        {
            public bool SameEpisode { get; set; }
            public bool ReachedZero { get; set; }

            public DateTime? ZeroTimeUtc { get; set; }
            public decimal? ZeroPrice { get; set; }

            public DateTime? NewEpisodeStartUtc { get; set; }
            public decimal? NewEpisodeFirstPrice { get; set; }
        }

        /// <summary>
        /// Releases a semaphore slot that the caller has already taken when the lease is disposed.
        /// The constructor does not wait on the gate.
        /// </summary>
        private sealed class TFuturesStateLease : IDisposable
        {
            SemaphoreSlim? _gate;

            public TFuturesStateLease(SemaphoreSlim gate)
            {
                _gate = gate;
            }

            public void Dispose()
            {
                // Interlocked.Exchange clears the field atomically, so only the first Dispose
                // releases the semaphore and later or concurrent calls do nothing.
                SemaphoreSlim? gate = Interlocked.Exchange(ref _gate, null);
                gate?.Release();
            }
        }

		/// <summary>
		/// A cached span of candles from FromUtc to ToUtc, with LoadedAtUtc recording when it was
		/// filled.
		/// </summary>
		private sealed class CandleCacheEntry
		{
            public DateTime FromUtc { get; set; }
            public DateTime ToUtc { get; set; }
            public DateTime LoadedAtUtc { get; set; }
            /// <summary>
            /// Starts as an empty list, so a new entry never has null Candles.
            /// </summary>
            public List<TCandle> Candles { get; set; } = new();
        }

    }
}
