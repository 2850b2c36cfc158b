/*
 * Runs a dip-buying and take-profit strategy for one symbol and replays it over historical
 * candles. On a buy, the DCA level set is asked for a trigger at the current price, position and
 * spending limits are checked, the order is placed or simulated, the level is marked executed and
 * mirrored into the sell levels, and both level lists are saved. A sell mirrors this through the
 * sell service, sizing the sale from the level's USD amount, portion or quantity. Live variants
 * fetch prices, retry with delays and send e-mail alerts, while backtesting variants take the
 * price and running totals from the caller by ref. Every path mutates the shared priceTracker, dca
 * and sellService state.
 */
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using BridaVio.Advisory;
using MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// Blends ATR as a percentage of the average close (weight 0.6) with the sample standard
        /// deviation of close-to-close percent changes (weight 0.4), then clamps and rounds to two
        /// decimals. Example: ATR 600 over an average close of 40000 gives 1.5%; with a stdDev of
        /// 0.5 the result is 0.9 + 0.2 = 1.1.
        /// </summary>
        public decimal mComputeVolatilityThreshold(int atrPeriod = 14)
        {
            var vcandles = mGetRecentCandlesCopy();
            // atrPeriod + 2 candles guarantee atrPeriod closes for the average and at least two
            // percent changes, so the Count - 1 divisor of the sample deviation is never zero.
            // With the default 14, fewer than 16 candles return 1.5.
            if (vcandles == null || vcandles.Count < atrPeriod + 2)
                return 1.5m; // fallback default

            // ATR comes from the static PriceTracker, not from vcandles, and atrPeriod is not
            // passed to it.
            decimal atr = PriceTracker.CalculateATR();

            // Averages only the last atrPeriod closes, and this average is the divisor for the ATR
            // percentage.
            decimal avgClose = vcandles.Skip(vcandles.Count - atrPeriod).Average(c => c.Close);
            // Example: atr 600 and avgClose 40000 give 1.5.
            decimal atrPercent = (atr / avgClose) * 100;

            // Calculate recent percentage change std deviation (short-term volatility)
            var priceChanges = new List<decimal>();
            // n candles yield n - 1 percent changes. A zero close in the list would make the
            // decimal division throw.
            for (int i = 1; i < vcandles.Count; i++)
            {
                decimal prev = vcandles[i - 1].Close;
                decimal diff = (vcandles[i].Close - prev) / prev * 100;
                priceChanges.Add(diff);
            }

            decimal mean = priceChanges.Average();
            // Sample variance divides by Count - 1. The square root is taken in double and cast
            // back to decimal.
            decimal stdDev = (decimal)Math.Sqrt((double)(priceChanges.Sum(x => (x - mean) * (x - mean)) / (priceChanges.Count - 1)));

            // Combine both ATR% and StdDev for more robustness
            decimal finalThreshold = atrPercent * 0.6m + stdDev * 0.4m;

            // Clamp to reasonable range (0.5%–3.0%)
            return Math.Round(MathUtils.Clamp(finalThreshold, 0.5m, 3.0m), 2);
        }

        /// <summary>
        /// Buys one DCA level, live or simulated, and returns the bought quantity. A missing
        /// trigger or a hit limit returns (false, 0) at once without retrying. Only an invalid
        /// price, a failed order or an exception moves on to the next attempt. In sim mode the
        /// price is vSimPrice and TransTimeValue (ticks) becomes the execution time; no exchange
        /// call, level save or e-mail happens.
        /// </summary>
        public async Task<(bool Success, decimal Quantity)> mFullFillDCA(string symbol, bool vSimMode = false, decimal vSimPrice = 0, long TransTimeValue = 0, int retryCount = 3, int delayMs = 2000)
        {
            // Becomes true once any attempt finds a trigger, and decides whether the failure
            // e-mail is sent after the retries run out.
            bool _validSymbol = false;
            // Stays zero and is passed as the cost basis to mPlaceMarketBuy.
            decimal costBasis = 0;


            for (int attempt = 1; attempt <= retryCount; attempt++)
            {
                try
                {
                    decimal price = vSimPrice;
                    // A TransTimeValue of 0 yields DateTime.MinValue as the trigger time.
                    DateTime transTime = new DateTime(TransTimeValue);

                    if (!vSimMode)
                    {
                        // In live mode the exchange price replaces vSimPrice entirely.
                        price = await binance.mGetCurrentBtcPriceAsync(symbol);
                    }

                    // A non-positive price waits delayMs and uses up one attempt; continue skips
                    // the shared delay at the loop end, so the wait is not doubled.
                    if (price <= 0)
                    {
                        TLogger.mLog($"Attempt {attempt}: Invalid price received for {symbol}");
                        await Task.Delay(delayMs);
                        continue;
                    }

                    // The tracker and the candle cache are fed every valid price, even when no
                    // level fires.
                    priceTracker.Update(price);
                    await mEnsureRecentCandlesAsync(symbol, "24h");

                    var trigger = dca.mCheckTrigger(price, transTime);

                    if (trigger == null)
                    {
                        TLogger.mLog($"Attempt {attempt}: No trigger hit for {symbol} at ${price:F2}");
                        return (false, 0);
                    }

                    TLogger.mLog($"Attempt {attempt}: Trigger found. Buying ${trigger.AmountUSD:F2} of {symbol} at ${price:F2}");
                    _validSymbol = true;

                    // A negative tracked position refuses any buy.
                    if (priceTracker.PositionSize < 0)
                    {
                        TLogger.mLog($"Attempt {attempt}: Reach limit position less than ${priceTracker.PositionSize:F2} of {symbol} at ${price:F2}");

                        return (false, 0);
                    }

                    // The spending cap applies whether or not a position is open, so further
                    // levels cannot buy past it. The cap is MaxCashInvestment plus the current
                    // static balance, counted from TradingStartDate.
                    if (Trades.mHasReachedExpendTradeLimit(TradingStartDate, MaxCashInvestment + PriceTracker.CurrentBalance) == true)
                    {

                        TLogger.mLog($"Attempt {attempt}: Reach limit maximum invest cash ${Trades.LastTradeStats.TotalInvested:F2} of {_maxcashInvestment:F2} of {symbol} at ${price:F2}");

                        return (false, 0);
                    }

                    bool buySuccess = true;
                    // Simulated quantity is the USD amount over the price, e.g. 100 / 50000 =
                    // 0.002. In live mode it is replaced by the exchange-reported quantity.
                    decimal quantity = price > 0 ? trigger.AmountUSD / price : 0;

                    if (!vSimMode)
                    {
                        var buy = await binance.mPlaceMarketBuy(symbol, trigger.AmountUSD, costBasis, Trades);
                        buySuccess = buy.Success;
                        quantity = buy.Quantity;

                    }

                    if (buySuccess)
                    {
                        trigger.Executed = true;
                        trigger.ExecutedPrice = price;
                        trigger.ExecutedQuantity = quantity;
                        trigger.ExecutionTime = transTime;



                        // The static balance drops by the level's USD amount, not by the filled
                        // value.
                        PriceTracker.CurrentBalance -= trigger.AmountUSD;


                        TLogger.mLog($"Success: Bought ${trigger.AmountUSD} {symbol} at ${price}");



                        PriceTracker.mAddBuyEvent(price, trigger.AmountUSD);
                        // Matches on five fields, including Executed, which was just set to true.
                        // If the trigger object is already in dca.Levels, it matches itself and
                        // only its sell level is updated. Otherwise it is added along with a new
                        // sell level.
                        var foundLevel = dca.Levels.Find(
                                               level => level.TriggerPercent == trigger.TriggerPercent &&
                                                        level.AmountUSD == trigger.AmountUSD &&
                                                        level.Executed == trigger.Executed &&
                                                        level.EntryPrice == trigger.EntryPrice &&
                                                        level.IsLayeredEntry == trigger.IsLayeredEntry
                                                        );
                        if (foundLevel == null)
                        {
                            dca.Levels.Add(trigger);
                            mAddSellLevel(trigger);
                        }
                        else
                        {
                            mUpdateSellLevel(trigger);
                        }


                        // Position is updated by USD amount after the level lists are settled.
                        mUpdatePosition(trigger.AmountUSD, isBuy: true);

                        // Save to file or database
                        if (!vSimMode)
                        {
                            // Saves both level lists with dca.LastHigh and sellService.LastLow,
                            // only in live mode, so simulated buys here never overwrite stored
                            // levels.
                            LevelStorage.mSaveDcaSell(new TDcaSellData()
                            {
                                LastHigh = dca.LastHigh,
                                LastLow = sellService.LastLow,
                                DcaLevels = dca.Levels,
                                SellLevels = sellService.Levels
                            });

                            await TMailService.mSendEmailAlert(
                            cryptoLicenseManager,
                            subject: "DCA Success",
                            body: $"Bought ${trigger.AmountUSD} {symbol} at ${price}",
                            toEmail: EmailRecipient
                            );
                        }

                        return (true, quantity);
                    }

                    // Reached only when the order reports failure; the shared delay below follows.
                    TLogger.mLog($"Attempt {attempt}: Buy failed. Retrying...");
                }
                catch (Exception ex)
                {
                    TLogger.mLog($"Attempt {attempt}: Exception - {ex.Message}");
                }

                await Task.Delay(delayMs);
            }
            // The failure alert needs both a found trigger in some attempt and live mode, so a run
            // that never hit a trigger stays silent.
            if (_validSymbol == true && vSimMode == false)
            {
                await TMailService.mSendEmailAlert(
                        cryptoLicenseManager,
                        subject: "DCA Failed",
                        body: $"Failed to buy {symbol} after {retryCount} attempts.",
                        toEmail: EmailRecipient
                    );
            }
            return (false, 0);
        }
        /// <summary>
        /// Backtest buy: the caller owns cash, cumulative investment and position totals through
        /// ref parameters, which are updated in place. The trigger time is DateTime.UtcNow, not the
        /// candle time. A successful buy records a trade in simtrades and saves the levels. Only
        /// exceptions lead to another attempt, and there is no delay between attempts.
        /// </summary>
        public bool mFullFillDCABackTesting(TTradeFlowManager simtrades,
            ref decimal cashBalance,
            ref decimal cuminvested,
            string symbol,
            decimal currentPrice,
            ref decimal totalInvested,
            ref decimal totalQuantity,
            ref decimal averageBuyPrice,
            ref decimal realizedProfit, int retryCount = 3, int delayMs = 2000)
        {


            bool triggerok = false;
            // Recorded as a zero cost basis on every simulated buy trade.
            decimal costBasis = 0;

            for (int attempt = 1; attempt <= retryCount; attempt++)
            {
                try
                {


                    // currentPrice never changes between attempts, so an invalid price takes this
                    // path every time and the method ends returning false.
                    if (currentPrice <= 0)
                    {
                        TLogger.mLog($"Attempt {attempt}: Invalid price received for {symbol}");
                        continue;
                    }

                    priceTracker.Update(currentPrice);
                    // The refresh task is started but not awaited, so the trigger check below does
                    // not wait for it.
                    mEnsureRecentCandlesAsync(symbol, "24h").ConfigureAwait(true);
                    var trigger = dca.mCheckTrigger(currentPrice, DateTime.UtcNow);

                    if (trigger == null)
                    {
                        TLogger.mLog($"Attempt {attempt}: No trigger hit for {symbol} at ${currentPrice:F2}");
                        return false;
                    }

                    // Insufficient caller cash returns before the level is marked executed, so the
                    // level can still fire later.
                    if (cashBalance < trigger.AmountUSD)
                    {
                        TLogger.mLog($"❌ Not enough cash to buy ${trigger.AmountUSD:F2} of {symbol} at ${currentPrice:F2} (Available: ${cashBalance:F2})");
                        return false;
                    }

                    TLogger.mLog($"Attempt {attempt}: Trigger found. Simulating buy of ${trigger.AmountUSD:F2} of {symbol} at ${currentPrice:F2}");
                    triggerok = true;


                    trigger.Executed = true;
                    trigger.ExecutedPrice = currentPrice;

                    TLogger.mLog($"Success: Bought ${trigger.AmountUSD} {symbol} at ${currentPrice}");
                    // cuminvested is a running total written into each trade record.
                    cuminvested += trigger.AmountUSD;
                    cashBalance -= trigger.AmountUSD;



                    // Example: 200 USD at 40000 buys 0.005.
                    decimal quantity = trigger.AmountUSD / currentPrice;
                    // Trade ids are the current trade count plus one.
                    int tradecounter = simtrades.mGetAllTrades().Count() + 1;
                    simtrades.mAddTrade(tradecounter
                        , true, DateTime.UtcNow, "Buy", "USDT", symbol, quantity, currentPrice, trigger.AmountUSD
                        , 0, null, "fullfilled", cuminvested, costBasis, simtrades.PriceTracker.CurrentBalance, simtrades.PriceTracker.OriginalInvestment);

                    // Matches only on trigger percent and USD amount. Unlike the live buy, an
                    // existing level gets no sell-level update here.
                    var foundLevel = dca.Levels.Find(
                                               level => level.TriggerPercent == trigger.TriggerPercent &&
                                                        level.AmountUSD == trigger.AmountUSD
                                                        );
                    if (foundLevel == null)
                    {
                        dca.Levels.Add(trigger);
                        mAddSellLevel(trigger);

                    }
                    // Applies average-cost accounting to the caller's ref totals.
                    mUpdatePositionBackTesting(trigger.AmountUSD, isBuy: true, currentPrice,
                        ref totalInvested, ref totalQuantity, ref averageBuyPrice, ref realizedProfit
                        );
                    // Save to file or database
                    LevelStorage.mSaveDcaSell(new TDcaSellData()
                    {
                        LastHigh = dca.LastHigh,
                        LastLow = sellService.LastLow,
                        DcaLevels = dca.Levels,
                        SellLevels = sellService.Levels
                    });

                    TLogger.mLog($"Simulated buy complete for {symbol} at ${currentPrice}");
                    return true;
                }
                catch (Exception ex)
                {
                    TLogger.mLog($"Attempt {attempt}: Exception - {ex.Message}");
                }

            }

            // Logged only if a trigger was found and later attempts ended in exceptions.
            if (triggerok == true)
            {
                TLogger.mLog($"DCA Failed: Failed to buy {symbol} after {retryCount} attempts.");
            }
            return false;
        }

        /// <summary>
        /// Has no await, so it completes synchronously. It assembles the last high and low and both
        /// level lists from the DCA and SellService properties.
        /// </summary>
        public async Task<TDcaSellData> mGetDcaSell()
        {

            TDcaSellData vdcasell = new TDcaSellData
            {
                LastHigh = this.DCA.LastHigh,
                LastLow = this.SellService.LastLow,
                DcaLevels = this.DCA.Levels,
                SellLevels = this.SellService.Levels
            };
            return vdcasell;
        }

        /// <summary>
        /// Cost basis is quantity times average buy price, e.g. 0.01 × 40000 = 400. The returned
        /// quantity is totalQuantity unchanged.
        /// </summary>
        private (decimal vQuantity, decimal vCostBasis) mGetSimulatedHoldings(string symbol, decimal currentPrice, decimal totalQuantity, decimal averageBuyPrice)
        {

            decimal currentHoldingsInUSD = totalQuantity * currentPrice;
            decimal costBasis = totalQuantity * averageBuyPrice;
            TLogger.mLog($"🔍 Current Holdings for {symbol}: {totalQuantity:F4} - Cost Basis: ${costBasis:F2}");

            return (totalQuantity, costBasis);
        }

        /// <summary>
        /// Backtest sell over caller-owned ref totals. The sale is sized from the level's AmountUSD
        /// when positive, otherwise from its Portion of holdings, and capped at the holdings value.
        /// Example: 0.01 held at 50000 is worth 500; a 100 USD level sells 100, but with only 80
        /// USD held the cap gives 80 &lt; 100 and the sale is rejected.
        /// </summary>
        public bool mFullFillTakeProfitBackTesting(TTradeFlowManager simtrades,
            ref decimal cashBalance,
            ref decimal cuminvested,
            string symbol,
            decimal currentPrice,
            ref decimal totalInvested,
            ref decimal totalQuantity,
            ref decimal averageBuyPrice,
            ref decimal realizedProfit,
            int retryCount = 3, int delayMs = 2000
            )
        {
            bool triggerok = false;

            for (int attempt = 1; attempt <= retryCount; attempt++)
            {
                try
                {
                    // An invalid price stays invalid for every attempt, so the loop runs out and
                    // falls through to mCheckForReset.
                    if (currentPrice <= 0)
                    {
                        TLogger.mLog($"Attempt {attempt}: Invalid price received for {symbol}");
                        continue;
                    }

                    priceTracker.Update(currentPrice);

                    TSellLevel trigger = sellService.mCheckTrigger(currentPrice);

                    if (trigger == null)
                    {
                        TLogger.mLog($"Attempt {attempt}: No sell trigger for {symbol} at ${currentPrice:F2}");
                        return false;
                    }

                    TLogger.mLog($"Attempt {attempt}: Sell Trigger hit. Simulating sell of ${trigger.AmountUSD} {symbol} at ${currentPrice:F2}");

                    // Get simulated holdings
                    var (availableQty, costBasis) = mGetSimulatedHoldings(symbol, currentPrice, totalQuantity, averageBuyPrice);

                    if (availableQty <= 0)
                    {
                        TLogger.mLog($"No holdings available to sell.");
                        return false;
                    }

                    // Calculate USD amount to sell
                    decimal amountUsdToSell = 0;

                    // A positive AmountUSD wins over Portion. Portion is a percentage, e.g. 25
                    // sells a quarter of holdings.
                    if (trigger.AmountUSD > 0)
                    {
                        amountUsdToSell = trigger.AmountUSD;
                    }
                    else if (trigger.Portion > 0)
                    {
                        amountUsdToSell = availableQty * currentPrice * (trigger.Portion / 100);
                    }

                    // Ensure it doesn't exceed available BTC in USD
                    decimal maxUsd = availableQty * currentPrice;
                    amountUsdToSell = Math.Min(amountUsdToSell, maxUsd);

                    // A capped amount below the level's AmountUSD rejects the sale. Portion-only
                    // levels with AmountUSD of zero always pass this test.
                    if (amountUsdToSell < trigger.AmountUSD)
                    {
                        TLogger.mLog($"Calculated USD amount to sell is too small.");
                        return false;
                    }

                    if (amountUsdToSell <= 0)
                    {
                        TLogger.mLog($"Calculated USD amount to sell is zero.");
                        return false;
                    }

                    triggerok = true;

                    cuminvested += trigger.AmountUSD;
                    // The recorded quantity, the position update below and cashBalance all use
                    // amountUsdToSell, so a portion-only level (AmountUSD of zero) also reduces
                    // the holdings it is paid for.
                    decimal soldQty = amountUsdToSell / currentPrice;
                    int tradecounter = simtrades.mGetAllTrades().Count() + 1;
                    // Cash is credited before the trade is recorded and the totals are updated.
                    cashBalance += amountUsdToSell;
                    simtrades.mAddTrade(tradecounter
                        , true, DateTime.UtcNow, "Sell", "BTCUSDT", symbol, soldQty, currentPrice, amountUsdToSell
                        , 0, null, "fullfilled", cuminvested, costBasis, simtrades.PriceTracker.CurrentBalance, simtrades.PriceTracker.OriginalInvestment);

                    mUpdatePositionBackTesting(amountUsdToSell, isBuy: false, currentPrice, ref totalInvested, ref totalQuantity, ref averageBuyPrice, ref realizedProfit);
                    // Local function that marks the sold level executed, adds it to
                    // sellService.Levels if nothing matches its percent and amount, then saves
                    // both level lists.
                    void mUpdateLevel(TSellLevel soldLevel, decimal soldUsd, decimal price)
                    {
                        soldLevel.Executed = true;
                        soldLevel.ExecutedPrice = price;

                        TLogger.mLog($"✅ Sold ${soldUsd:F2} of {symbol} at ${price:F2} (Sell Trigger).");

                        var foundLevel = sellService.Levels.Find(
                                               level => level.TriggerPercent == soldLevel.TriggerPercent &&
                                                        level.AmountUSD == soldLevel.AmountUSD
                                                        );

                        if (foundLevel == null)
                        {
                            sellService.Levels.Add(soldLevel);
                        }

                        // Save to file or database
                        LevelStorage.mSaveDcaSell(new TDcaSellData()
                        {
                            LastHigh = dca.LastHigh,
                            LastLow = sellService.LastLow,
                            DcaLevels = dca.Levels,
                            SellLevels = sellService.Levels
                        });
                    }

                    mUpdateLevel(trigger, amountUsdToSell, currentPrice);


                    TLogger.mLog($"Simulated sell complete for {symbol} at ${currentPrice}");
                    return true;
                }
                catch (Exception ex)
                {
                    TLogger.mLog($"Attempt {attempt}: Exception - {ex.Message}");
                }


            }
            // Reached only after every attempt ended without returning, i.e. on an invalid price
            // or repeated exceptions.
            mCheckForReset(DcaSelldata.SellLevels, priceTracker);

            if (triggerok == true)
            {
                TLogger.mLog($"Sell Failed: Failed to sell {symbol} after {retryCount} attempts.");
            }

            return false;
        }

        /// <summary>
        /// Average-cost bookkeeping. A buy adds USD and quantity and recomputes the average: 100 at
        /// 50000 then 100 at 40000 gives 0.0045 held for 200, an average of 44444.44. A sell
        /// removes the sold quantity at that average, and the gap to the sale amount is realized
        /// profit.
        /// </summary>
        private void mUpdatePositionBackTesting(decimal amountUsd, bool isBuy, decimal currentPrice,
            ref decimal totalInvested,
            ref decimal totalQuantity,
            ref decimal averageBuyPrice,
            ref decimal realizedProfit)
        {
            if (isBuy)
            {
                decimal btc = amountUsd / currentPrice;

                totalInvested += amountUsd;
                totalQuantity += btc;
                averageBuyPrice = totalInvested / totalQuantity;

                TLogger.mLog($"Bought ${amountUsd:F2} at ${currentPrice:F2} - Total Invested: ${totalInvested:F2} - Avg Buy Price: ${averageBuyPrice:F2}");
            }
            else
            {
                // Example: 100 USD at 60000 sells 0.0016667. At an average of 44444.44 that
                // removes 74.07 of invested cost and realizes 25.93.
                decimal quantitySold = amountUsd / currentPrice;
                decimal revenueFromSale = quantitySold * averageBuyPrice;
                decimal profit = amountUsd - revenueFromSale;

                realizedProfit += profit;
                totalQuantity -= quantitySold;
                totalInvested -= revenueFromSale;

                // Selling at average cost leaves invested/quantity unchanged, so the average only
                // needs resetting when the quantity reaches exactly zero.
                if (totalQuantity == 0)
                {
                    averageBuyPrice = 0;
                }

                TLogger.mLog($"Sold ${amountUsd:F2} at ${currentPrice:F2} - Realized Profit: ${profit:F2} - Total Quantity Left: {totalQuantity:F4}");
            }
        }


        /// <summary>
        /// Replays candles in order. It resets the tracker, the balance and dca.LastHigh, then
        /// calls a simulated buy and a simulated take-profit step on each candle's close, records
        /// successful ones in Trades and adjusts a local cash balance. The volatility variation is
        /// recomputed after each candle, and Trades is returned.
        /// </summary>
        public async Task<TTradeFlowManager> SimulateBacktest(List<IBinanceKline> klines,
            string symbol, decimal amountPerBuy, string filename)
        {
            decimal currentPrice = 0;
            // Starting capital also becomes the tracker's current balance and original investment.
            decimal cashBalance = _maxcashInvestment; // Starting capital
            decimal cuminvested = 0;
            var _stats = Trades.mGetLiveTradeStats(true);
            decimal costBasis = 0;

            // Chained assignment zeroes both the tracker position and the local pos.
            decimal pos = priceTracker.PositionSize = 0;
            int orders = 0;
            priceTracker.mInitBuySellEvents();
            priceTracker.CurrentBalance = cashBalance;
            priceTracker.OriginalInvestment = cashBalance;
            priceTracker.TotalProfit = 0;

            priceTracker.mHardReset();
            dca.LastHigh = 0;

            foreach (var kline in klines)
            {
                // stop trading if reach maximum investment limit based on original starting balance.
                if (cashBalance == 0)
                {
                    // Stops only on an exact zero balance; a balance pushed below zero keeps the
                    // loop going.
                    break;
                }

                // The close price drives both steps, and the candle's OpenTime is passed as ticks
                // to the buy.
                currentPrice = kline.ClosePrice;
                orders++;

                decimal _amountUSDToSow = 0;
                DateTime transTime = kline.OpenTime;
                // Refreshed at the start of each candle, so the final PnL log reflects stats from
                // before the last candle's trades.
                _stats = Trades.mGetLiveTradeStats(true);

                bool success = false;
                decimal vquantity = 0;
                costBasis = 0;
                //Buy
                (success, vquantity) = await mFullFillDCAV2(symbol, true, currentPrice, transTime.Ticks);
                int tradecounter = Trades.mGetTradeCount() + 1;
                // The trade value is rebuilt from the returned quantity times the close.
                _amountUSDToSow = vquantity * currentPrice;
                if (success == true && _amountUSDToSow > 0)
                {
                    // Converts back to quantity; apart from decimal rounding this equals the
                    // returned quantity.
                    vquantity = _amountUSDToSow / currentPrice;
                    cuminvested += _amountUSDToSow;
                    Trades.mAddTrade(tradecounter, true, DateTime.UtcNow, "Buy", "USDT", symbol, vquantity, currentPrice, _amountUSDToSow
                                    , 0, null, "fullfilled - " + orders.ToString(), cuminvested, costBasis, Trades.PriceTracker.CurrentBalance, Trades.PriceTracker.OriginalInvestment);


                    // The local cash balance feeds only the stop test at the top of the loop.
                    cashBalance -= _amountUSDToSow;
                    pos = priceTracker.PositionSize;
                }

                //Sell
                (success, vquantity, costBasis) = await mFullFillTakeProfitV2(symbol, true, currentPrice);
                tradecounter = Trades.mGetTradeCount() + 1;
                _amountUSDToSow = vquantity * currentPrice;
                if (success == true && _amountUSDToSow > 0)
                {
                    Trades.mAddTrade(tradecounter, true, DateTime.UtcNow, "Sell", symbol, "USDT", vquantity, currentPrice, _amountUSDToSow
                                , 0, null, "fullfilled - " + orders.ToString(), cuminvested, costBasis, Trades.PriceTracker.CurrentBalance, Trades.PriceTracker.OriginalInvestment);
                    // Sale proceeds are valued at the candle close.
                    cashBalance += _amountUSDToSow;
                    pos = priceTracker.PositionSize;
                }

                // Runs once per candle after both steps, with a window argument of 7 and the
                // current VolatilityThreshold.
                PriceTracker.ComputeVolatilityVariation(7, VolatilityThreshold);
            }
            TLogger.mLog($"Backtesting completed...");

            TLogger.mSaveLog("BackTesting.log");

            // Holding value uses the last candle close.
            decimal currentHoldingsInUSD = _stats.TotalQuantity * currentPrice;

            TLogger.mLog($"🏁 Final PnL: ${_stats.RealizedProfit:F2} - Current Holding Value: ${currentHoldingsInUSD:F2} - Total Quantity: {_stats.TotalQuantity}");
            return Trades;
        }

        /// <summary>
        /// Sells one take-profit level, live or simulated, and returns the sold quantity and its
        /// cost basis. Sizing follows the first positive field of AmountUSD, Portion or Quantity on
        /// the level. As with the buy, a missing trigger or a zero-size result returns at once,
        /// while invalid prices, failed orders and exceptions retry with a delay.
        /// </summary>
        public async Task<(bool Success, decimal Quantity, decimal CostBasis)> mFullFillTakeProfit(string symbol, bool vSimMode = false, decimal vSimPrice = 0, int retryCount = 3, int delayMs = 2000)
        {
            bool _validSymbol = false;
            for (int attempt = 1; attempt <= retryCount; attempt++)
            {
                try
                {
                    decimal price = vSimPrice;

                    if (!vSimMode)
                    {
                        price = await binance.mGetCurrentBtcPriceAsync(symbol);
                    }

                    if (price <= 0)
                    {
                        TLogger.mLog($"Attempt {attempt}: Invalid price received for {symbol}");
                        await Task.Delay(delayMs);
                        continue;
                    }

                    // The tracker is updated before the trigger check, so every valid price is
                    // recorded.
                    priceTracker.Update(price);

                    TSellLevel trigger = sellService.mCheckTrigger(price);

                    if (trigger == null)
                    {
                        TLogger.mLog($"Attempt {attempt}: No sell trigger for {symbol} at ${price}");
                        return (false, 0, 0);
                    }

                    TLogger.mLog($"Attempt {attempt}: Sell Trigger hit. Selling ${trigger.AmountUSD} {symbol} at ${price}");

                    // Get holdings (simulated or real)
                    decimal availableQty = 0;
                    decimal costBasis = 0;

                    // Sim mode uses the last trade stats for quantity and average price, valued at
                    // vSimPrice.
                    if (vSimMode)
                    {
                        decimal vAvgBuyPrice = Trades.LastTradeStats.AvgBuyPrice;
                        decimal totalQty = Trades.LastTradeStats.TotalQuantity;

                        (availableQty, costBasis) = mGetSimulatedHoldings(symbol, vSimPrice, totalQty, vAvgBuyPrice);
                    }
                    else
                    {
                        (availableQty, costBasis) = await binance.mGetHoldingAsync(symbol);
                    }

                    if (availableQty <= 0)
                    {
                        TLogger.mLog($"No holdings available to sell.");
                        return (false, 0, 0);
                    }

                    // Calculate USD amount to sell
                    decimal amountUsdToSell = 0;

                    // Fixed-USD level: the quantity is the level's own Quantity, or the USD amount
                    // over the price when that is zero.
                    if (trigger.AmountUSD > 0)
                    {
                        amountUsdToSell = trigger.AmountUSD;
                        availableQty = trigger.Quantity;
                        if (availableQty == 0)
                        {
                            availableQty = trigger.AmountUSD / price;
                        }
                        costBasis = availableQty * Trades.LastTradeStats.AvgBuyPrice;
                    }
                    else if (trigger.Portion > 0)
                    {
                        // In this branch AmountUSD is not positive, so without a level Quantity
                        // the fallback is non-positive and the sale is based on all available
                        // holdings. Example: 0.01 held at 50000 with Portion 25 sells 125 USD,
                        // 0.0025 units, and a quarter of the cost basis.
                        decimal quantity = trigger.Quantity;
                        if (quantity == 0)
                        {
                            quantity = trigger.AmountUSD / price;
                        }
                        if (quantity <= 0)
                        {
                            quantity = availableQty;
                            costBasis = availableQty * Trades.LastTradeStats.AvgBuyPrice;
                        }

                        availableQty = quantity;
                        costBasis = availableQty * Trades.LastTradeStats.AvgBuyPrice;


                        decimal hold = availableQty * price;

                        amountUsdToSell = hold * (trigger.Portion / 100);
                        availableQty = availableQty * (trigger.Portion / 100);
                        costBasis = costBasis * (trigger.Portion / 100);

                    }
                    else if (trigger.Quantity > 0)
                    {
                        availableQty = trigger.Quantity;
                        costBasis = availableQty * Trades.LastTradeStats.AvgBuyPrice;
                        amountUsdToSell = availableQty * price;
                    }

                    // Ensure it doesn't exceed available BTC in USD
                    if (amountUsdToSell <= 0)
                    {
                        // A level with no positive AmountUSD, Portion or Quantity leaves the
                        // amount at zero and ends here.
                        TLogger.mLog($"Calculated USD amount to sell is zero.");
                        return (false, 0, 0);
                    }
                    // A flat tracked position refuses the sale even when holdings were found.
                    if (priceTracker.PositionSize == 0)
                    {
                        TLogger.mLog($"Attempt {attempt}: Reach limit position less than ${priceTracker.PositionSize:F2} of {symbol} at ${price:F2}");

                        return (false, 0, 0);
                    }

                    decimal maxUsd = availableQty * price;
                    // The Portion and Quantity branches already satisfy this cap. It only lowers
                    // fixed-USD sales whose level Quantity times price is below AmountUSD.
                    amountUsdToSell = Math.Min(amountUsdToSell, maxUsd);

                    _validSymbol = true;
                    bool sellSuccess = false;

                    // Sim mode keeps the computed quantity; live mode replaces it with the
                    // exchange-reported quantity.
                    decimal quantitysold = availableQty;

                    if (!vSimMode)
                    {
                        var sell = await binance.mPlaceMarketSell(symbol, amountUsdToSell, costBasis, Trades);

                        sellSuccess = sell.Success;
                        quantitysold = sell.Quantity;
                    }
                    else
                    {
                        sellSuccess = true;
                    }

                    // Local function that stamps the level as executed, with the given quantity
                    // and the current UTC time.
                    void mUpdateLevel(TSellLevel soldLevel, decimal soldUsd, decimal soldPrice, decimal soldQuantity)
                    {
                        soldLevel.Executed = true;
                        soldLevel.ExecutedPrice = soldPrice;
                        soldLevel.ExecutedQuantity = soldQuantity;
                        soldLevel.ExecutionTime = DateTime.UtcNow;

                        TLogger.mLog($"✅ Sold ${soldUsd:F2} of {symbol} at ${soldPrice:F2} (Sell Trigger).");
                    }

                    if (sellSuccess)
                    {
                        mUpdateLevel(trigger, amountUsdToSell, price, quantitysold);

                        PriceTracker.mAddSellEvent(price, amountUsdToSell);
                        // Profit is the sale proceeds minus the cost basis worked out above.
                        PriceTracker.TotalProfit += amountUsdToSell - costBasis;
                        PriceTracker.CurrentBalance += amountUsdToSell;

                        string fileexecuted = "sellexecuted.csv";
                        string line = $"sold\t{trigger.LevelId}\t{price}\t{trigger.EntryPrice}\t{trigger.Portion}\t{trigger.TriggerPercent}\t{quantitysold}\t{amountUsdToSell}\r\n";
                        // Appends a tab-separated record to sellexecuted.csv in the working
                        // directory, in both sim and live mode.
                        System.IO.File.AppendAllText(fileexecuted, line, System.Text.Encoding.UTF8);


                        if (vSimMode == false)
                        {

                            await TMailService.mSendEmailAlert(
                            cryptoLicenseManager,
                            subject: "Sell Success",
                            body: $"Sold ${amountUsdToSell:F2} of {symbol} at ${price:F2}",
                            toEmail: EmailRecipient
                            );
                        }


                        return (true, quantitysold, costBasis);

                    }
                    else
                    {
                        // A failed sale under 5 USD marks the level executed with zero quantity
                        // and stops, without retrying.
                        if ((amountUsdToSell) < 5.0m)
                        {
                            mUpdateLevel(trigger, amountUsdToSell, price, 0);

                            return (false, 0, 0);
                        }
                    }

                    // Larger failed sales go on to the next attempt after the delay.
                    TLogger.mLog($"Attempt {attempt}: Sell failed. Retrying...");
                }
                catch (Exception ex)
                {
                    TLogger.mLog($"Attempt {attempt}: Exception - {ex.Message}");
                }

                await Task.Delay(delayMs);
            }

            // Runs only when all attempts are used up without a return.
            mCheckForReset(DcaSelldata.SellLevels, priceTracker);

            // The failure alert requires a sale to have been attempted in live mode.
            if (_validSymbol == true && vSimMode == false)
            {
                await TMailService.mSendEmailAlert(
                       cryptoLicenseManager,
                       subject: "Sell Failed",
                       body: $"Failed to sell {symbol} after {retryCount} attempts.",
                       toEmail: EmailRecipient
                   );
            }

            return (false, 0, 0);
        }
    }
}
