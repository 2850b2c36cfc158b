/*
 * Holds the bot's trade records in one in-memory list that every method reads or changes. That
 * list is saved as indented JSON to whichever file was last loaded, or to the default file. New
 * trades arrive one at a time through mAddTrade or in bulk from exchange data through
 * mLoadFromBinance, and each addition rewrites the whole file at once. The limit checks, totals
 * and per-coin statistics are recomputed from the list on every call by filtering on Action, the
 * asset pair, the bot flag and a "Failed" status. Results from mGetLiveTradeStats and
 * mGetTradeStats are cached in tradeStats, which LastTradeStats exposes.
 */
using MeldaNo.Logger;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GallaVia
{
    /// <summary>
    /// Every query rescans tradeFlows and none keeps running totals, so a trade that is removed or
    /// edited in place changes all later results.
    /// </summary>
    public class TTradeFlowManager
    {
        /// <summary>
        /// This is a relative name, so it resolves against the process working directory. It is
        /// both the default save target and the only file the parameterless mLoad reads.
        /// </summary>
        private string FilePath = "trades.json";
        /// <summary>
        /// Trades are kept in insertion or file order, not sorted by date. Several methods take
        /// LastOrDefault as the most recent balance, which relies on that order.
        /// </summary>
        private List<TTradeFlow> tradeFlows = new List<TTradeFlow>();
        /// <summary>
        /// Replaced by mGetLiveTradeStats and mGetTradeStats. While it still holds no buys or
        /// sells, mGetLastTradeStats falls back on a fresh bot-only calculation.
        /// </summary>
        private TTradeStats tradeStats = new TTradeStats();
        /// <summary>
        /// Supplies the current and original balances stamped onto trades imported in
        /// mLoadFromBinance.
        /// </summary>
        private TPriceTracker _priceTracker;
        public TTradeStats LastTradeStats
        {
            get { return tradeStats; }
        }
        public string DefaultTradeFile
        {
            get { return FilePath; }
        }
        public TPriceTracker PriceTracker
        {
            get { return _priceTracker; }
        }
        /// <summary>
        /// The file the parameterless mSave writes to. The constructor, both mLoad overloads and
        /// mChangeToDefault set it; mSave(string) and mSaveDefault do not.
        /// </summary>
        string _currentfile = "";
        public TTradeFlowManager(TPriceTracker priceTracker)
        {
            _currentfile = FilePath;
            _priceTracker = priceTracker;
        }
        /// <summary>
        /// just get trade count, not all trades
        /// </summary>
        /// <returns></returns>
        public int mGetTradeCount()
        {
            // Counts every stored trade, including failed ones and ones not made by the bot.
            return tradeFlows.Count();
        }
        /// <summary>
        /// Sums the bot's non-failed buys and sells dated on or after vfromDate, dropping the time
        /// of day from each trade date. It blocks once buys reach vMaxCash reduced by the net loss.
        /// Example: buys of 300 and sells of 100 give netPnL -200; with vMaxCash 500 the limit is
        /// 300, and 300 &gt;= 300 returns true.
        /// </summary>
        public bool mHasReachedExpendTradeLimit(DateTime vfromDate, decimal vMaxCash)
        {
            DateTime today = DateTime.UtcNow.Date;

            // 1. Sum all Buy trades executed since vfromDate
            decimal totalSpentToday =
                ( from t in tradeFlows.Select(a => a)
                  where t.Date.Date >= vfromDate
                    && t.TradeByBot
                    && t.Action == "Buy"
                    && !t.Status.Contains("Failed")
                select t.TotalValue ).Sum();
            // Sum all Sell trades executed since vfromDate
            decimal totalSoldToday =
                ( from t in tradeFlows.Select(a => a)
                  where t.Date.Date >= vfromDate
                    && t.TradeByBot
                    && t.Action == "Sell"
                    && !t.Status.Contains("Failed")
                select t.TotalValue ).Sum();
            decimal netPnL = totalSoldToday - totalSpentToday;

            // If you are currently net positive, you have 0 risk capital being spent
            if (netPnL > 0)
            {
                // A net gain returns without any comparison. Equal buys and sells (netPnL 0) still
                // fall through to the check against vMaxCash.
                return false;
            }
            // 2. Compare against your current balance
            // Only block if the money out for the day exceeds the capital currently held by the bot
            return totalSpentToday >= vMaxCash + netPnL;
        }
        /// <summary>
        /// Counts only today's non-failed bot buys; sells do not count toward the limit. Today
        /// comes from the UTC clock and is compared with the date part of each stored Date. The
        /// count is returned through tradesExecutedToday even when the limit is not reached, and a
        /// maxTradesPerDay of zero or less always reports the limit as reached.
        /// </summary>
        public bool mHasReachedDailyTradeLimit(int maxTradesPerDay, out int tradesExecutedToday)
        {
            DateTime today = DateTime.UtcNow.Date;

            // Count successful Buy trades executed by the bot today
            var executedToday = tradeFlows.Where(t =>
                t.Date.Date == today &&
                t.TradeByBot &&
                t.Action == "Buy" &&
                !t.Status.Contains("Failed")).ToList();

            tradesExecutedToday = executedToday.Count;

            return tradesExecutedToday >= maxTradesPerDay;
        }
        /// <summary>
        /// The date test is equality against the trade's date part, so fromDate must be the
        /// midnight value of the wanted day; a fromDate carrying a time of day matches no trade and
        /// gives zero. Only non-failed bot buys count, and fees are excluded.
        /// </summary>
        public decimal mGetTotalTradeBy(DateTime fromDate)
        {
            DateTime today = fromDate;

            // Sum of TotalValue for all bot-executed Buy trades today
            decimal totalSpentToday = tradeFlows
                .Where(t => t.Date.Date == today
                         && t.TradeByBot
                         && t.Action == "Buy"
                         && !t.Status.Contains("Failed")).ToList().Sum(a => a.TotalValue);
            return totalSpentToday;
        }
        /// <summary>
        /// Same day-equality rule as mGetTotalTradeBy, applied to non-failed bot sells. The sum is
        /// the gross sale value before fees.
        /// </summary>
        public decimal mGetTotalSalesBy(DateTime fromDate)
        {
            DateTime today = fromDate;

            // Sum of TotalValue for all bot-executed Sell trades today
            decimal totalSpentToday = tradeFlows
                .Where(t => t.Date.Date == today
                         && t.TradeByBot
                         && t.Action == "Sell"
                         && !t.Status.Contains("Failed")).ToList().Sum(a => a.TotalValue);
            return totalSpentToday;
        }
        /// <summary>
        /// Writes a header plus one line per stored trade in list order, overwriting any existing
        /// file. Values are joined with commas as they are, with no quoting or escaping.
        /// </summary>
        public void mExportToCSV(string vfilePath)
        {
            List<string> trades_temp = new List<string>();
            trades_temp.Add("OrderId,Date,TradeByBot,Action,SourceAsset,TargetAsset,Quantity,PricePerUnit,TotalValue,CumulativeInvested,Fee,FeeAsset,PendingFee,Status,Profit");
            foreach (var t in tradeFlows)
            {
                // The column order must match the header above. Quantity keeps 8 decimals, prices
                // and values keep 2 and the fee keeps 4, while bools print as True or False.
                string trades_line = string.Join(",",
                    t.OrderId,
                    t.Date.ToString("yyyy-MM-dd HH:mm:ss"),
                    t.TradeByBot,
                    t.Action,
                    t.SourceAsset,
                    t.TargetAsset,
                    t.Quantity.ToString("F8"),
                    t.PricePerUnit.ToString("F2"),
                    t.TotalValue.ToString("F2"),
                    t.CumulativeInvested.ToString("F2"),
                    t.Fee.ToString("F4"),
                    t.FeeAsset,
                    t.PendingFee,
                    t.Status,
                    t.Profit);

                trades_temp.Add(trades_line);
            }

            File.WriteAllLines(vfilePath, trades_temp);
        }
        /// <summary>
        /// Writes to the default file without changing _currentfile, so a later mSave still targets
        /// the file loaded last.
        /// </summary>
        public void mSaveDefault()
        {
            mSave(DefaultTradeFile);
        }
        /// <summary>
        /// Only switches the save target; nothing is loaded or saved here.
        /// </summary>
        public void mChangeToDefault()
        {
            _currentfile = DefaultTradeFile;
        }
        /// <summary>
        /// Serialises the whole list on each call, so every call rewrites the complete file.
        /// mAddTrade and mDeleteFailTrades rely on this to persist their changes.
        /// </summary>
        public void mSave()
        {
            string json = JsonConvert.SerializeObject(tradeFlows, Formatting.Indented);
            File.WriteAllText(_currentfile, json);

        }
        /// <summary>
        /// Empties memory only; the file keeps its trades until the next save. A later mAddTrade
        /// would then overwrite the file with just the new trade.
        /// </summary>
        public void mClearTrades()
        {
            tradeFlows.Clear();
        }
        /// <summary>
        /// Writes a copy to vFileName, while the parameterless mSave keeps targeting _currentfile.
        /// </summary>
        public void mSave(string vFileName)
        {
            string json = JsonConvert.SerializeObject(tradeFlows, Formatting.Indented);
            File.WriteAllText(vFileName,json);

        }
        /// <summary>
        /// Always reads the default file, whatever was loaded before. If that file is absent it
        /// does nothing and leaves the current list in place, and a file holding JSON null yields
        /// an empty list.
        /// </summary>
        public void mLoad()
        {            
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                tradeFlows = JsonConvert.DeserializeObject<List<TTradeFlow>>(json) ?? new List<TTradeFlow>();
                _currentfile = FilePath;

                //GallaVia 2.6b make sure Profit set
                foreach (var trade in tradeFlows)
                {
                    // Backfills Profit for bot sells stored with zero, using the same formula as
                    // mAddTrade. For example, TotalValue 110, CostBasis 100 and Fee 0.11 give
                    // 9.89. The new values stay in memory until the next save.
                    if (trade.Profit == 0 && trade.Action == "Sell" && trade.TradeByBot)
                    {
                        trade.Profit = trade.TotalValue - trade.CostBasis - trade.Fee;
                    }
                }

            }
        }
        /// <summary>
        /// Like mLoad(), a missing file changes nothing. Unlike it, the Profit backfill here
        /// applies to every zero-profit trade, including buys and trades not made by the bot.
        /// </summary>
        public void mLoad(string vFileName)
        {
            if (File.Exists(vFileName))
            {
                string json = File.ReadAllText(vFileName);
                tradeFlows = JsonConvert.DeserializeObject<List<TTradeFlow>>(json) ?? new List<TTradeFlow>();
                //GallaVia 2.6b make sure Profit set
                foreach (var trade in tradeFlows)
                {
                    // For a buy with CostBasis 0 this sets Profit to TotalValue minus Fee, e.g.
                    // 100 - 0 - 0.1 = 99.9.
                    if (trade.Profit == 0)
                    {
                        trade.Profit = trade.TotalValue - trade.CostBasis - trade.Fee;
                    }
                }
                // Set after loading so that later mSave calls write back to this same file.
                _currentfile = vFileName;

            }
        }
        /// <summary>
        /// Matches "Failed" anywhere in the status, in any letter case, and skips trades without a
        /// status. It then saves to _currentfile at once.
        /// </summary>
        public void mDeleteFailTrades()
        {
            tradeFlows.RemoveAll(t => t.Status != null && t.Status.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0);
            mSave();
        }
        /// <summary>
        /// Replaces the cached tradeStats with a fresh result. It then overwrites that result's
        /// cash and original balance with the values on the last trade in the list, which is the
        /// last one added or loaded rather than the latest by date. With no trades, those two
        /// values stay as the metrics call set them.
        /// </summary>
        public TTradeStats mGetLiveTradeStats(bool vBotOnly)
        {
            tradeStats = TTradingMetrics.mCalculateMetrics(tradeFlows, vBotOnly);

            // sync with Price Tracker.
            if (tradeFlows.Count > 0)
            {
                tradeStats.CashBalance = tradeFlows.LastOrDefault().CashBalance;
                tradeStats.OriginalInvestment = tradeFlows.LastOrDefault().InitialBalance;
            }

            return tradeStats;
        }
        /// <summary>
        /// Returns the cached stats unless they show no buys and no sells, in which case it
        /// recalculates for bot trades only. If the recalculated stats also show none, the next
        /// call recalculates again.
        /// </summary>
        public TTradeStats mGetLastTradeStats()
        {
            if (LastTradeStats.TotalBuys + LastTradeStats.TotalSells == 0)
                mGetLiveTradeStats(true);

            return LastTradeStats;
        }
        /// <summary>
        /// GallaVia 2.6c new interface for mAddTrade
        /// </summary>
        /// <param name="vOrderId"></param>
        /// <param name="vTradeByBot"></param>
        /// <param name="vDate"></param>
        /// <param name="Action"></param>
        /// <param name="vSourceAsset"></param>
        /// <param name="vTargetAsset"></param>
        /// <param name="vQuantity"></param>
        /// <param name="vPricePerUnit"></param>
        /// <param name="vTotalValue"></param>
        /// <param name="vFee"></param>
        /// <param name="vFeeAsset"></param>
        /// <param name="vStatus"></param>
        /// <param name="vCumulativeInvested"></param>
        /// <param name="vCostBasis"></param>
        /// <param name="vCashBalance"></param>
        /// <param name="vInitialBalance"></param>
        public void mAddTrade(long vOrderId, bool vTradeByBot, DateTime vDate, string Action, string vSourceAsset, string vTargetAsset, decimal vQuantity, decimal vPricePerUnit
            , decimal vTotalValue, decimal vFee, string vFeeAsset, string vStatus
            , decimal vCumulativeInvested, decimal vCostBasis, decimal vCashBalance, decimal vInitialBalance)
        {
            TTradeFlow trade = new TTradeFlow();
            trade.OrderId = vOrderId;
            trade.Status = vStatus;
            trade.FeeAsset = vFeeAsset;
            trade.TradeByBot = vTradeByBot;
            trade.Action = Action;
            trade.Date = vDate;
            trade.SourceAsset = vSourceAsset;
            trade.TargetAsset = vTargetAsset;
            trade.Quantity = vQuantity;
            trade.PricePerUnit = vPricePerUnit;
            trade.TotalValue = vTotalValue;
            trade.Fee = vFee;
            // A zero fee marks the fee as not yet known. mLoadFromBinance later refreshes Fee,
            // FeeAsset and Status on a matching order.
            trade.PendingFee = vFee == 0;
            trade.CumulativeInvested = vCumulativeInvested;
            trade.CostBasis = vCostBasis;
            trade.CashBalance = vCashBalance;
            trade.InitialBalance = vInitialBalance;
            // Same formula as the load backfill: TotalValue 110, CostBasis 100 and Fee 0.1 give
            // 9.9. A buy passed with CostBasis 0 gets TotalValue minus the fee.
            trade.Profit = (trade.TotalValue - trade.CostBasis) - trade.Fee;
            // Hands off to the overload that appends and saves, so each call rewrites the trade
            // file.
            mAddTrade(trade);

        }
        /// <summary>
        /// Refresh stats, similar to mGetLiveTradeStats.
        /// </summary>
        /// <param name="vBotOnly"></param>
        public void mRefreshStats(bool vBotOnly)
        {
            // Discards the returned stats; callers read them afterwards through LastTradeStats.
            mGetLiveTradeStats(vBotOnly);
        }

        /// <summary>
        /// Merges exchange trades by matching the stored OrderId against the exchange Id. With
        /// vBotOnly set, an existing trade not made by the bot is left alone, but unknown orders
        /// are always added; with it cleared, every match is refreshed. Added trades are marked as
        /// not made by the bot and are saved one by one as they are added.
        /// </summary>
        public void mLoadFromBinance(List<TBinanceService.TBinanceTrade> vtrades, bool vBotOnly)
        {
            foreach (var trade in vtrades)
            {
                TTradeFlow trade_found = tradeFlows.Find(a => a.OrderId == trade.Id);
                //GallaVia 2.6b, sometimes Future has no Tradelow.ByBot data, for future, vBotOnly should false
                if (!vBotOnly || trade_found == null || trade_found.TradeByBot == vBotOnly)
                {
                    // Existing trades keep their price, quantity and profit. Only the fee, fee
                    // asset and status are copied from the exchange.
                    if (trade_found == null)
                    {
                        // order not in the stored trades, load from Binance
                        decimal cumulativeInvested = mGetCummulativeInvested(trade.TargetSymbol, vBotOnly);
                        // A buy adds price times quantity plus fee and a sell subtracts its
                        // proceeds. For example, buying 0.5 units at 200 with fee 0.1 adds 100.1.
                        cumulativeInvested += trade.IsBuyer ? trade.Price * trade.Quantity + trade.Fee : -(trade.Price * trade.Quantity);

                        // CostBasis 0 makes the stored Profit equal TotalValue minus the fee. The
                        // balances come from the price tracker at import time, not at trade time.
                        mAddTrade(trade.Id, false, trade.TimeStamp, trade.IsBuyer ? "Buy" : "Sell", trade.SourceSymbol, trade.TargetSymbol, trade.Quantity, trade.Price, trade.Price * trade.Quantity, trade.Fee, trade.FeeAsset, trade.Status, cumulativeInvested, 0, PriceTracker.CurrentBalance, PriceTracker.OriginalInvestment);
                    }
                    else
                    {
                        //May have Pending Fee state, update status of the order.
                        trade_found.Fee = trade.Fee;
                        trade_found.FeeAsset = trade.FeeAsset;
                        trade_found.Status = trade.Status;
                    }

                }
            }
        }
        /// <summary>
        /// Appends without checking for a duplicate OrderId and saves the whole list to
        /// _currentfile immediately.
        /// </summary>
        public void mAddTrade(TTradeFlow trade)
        {
            tradeFlows.Add(trade);
            mSave();
        }
        public int mGetTotalBuys(bool vBotOnly)
        {
            // With vBotOnly false the bot condition is always true, so every non-failed buy
            // counts; with it true, only bot buys count.
            return tradeFlows.Where(t => t.Action == "Buy" && (t.TradeByBot == vBotOnly || !vBotOnly) && !t.Status.Contains("Failed")).Count();
        }
        public int mGetTotalSell(bool vBotOnly)
        {
            // Sell counterpart of mGetTotalBuys, with the same bot filter.
            return tradeFlows.Where(t => t.Action == "Sell" && (t.TradeByBot == vBotOnly || !vBotOnly) && !t.Status.Contains("Failed")).Count();
        }
        /// <summary>
        /// Gives the net cash still tied up in symbol: buy value plus fees, minus gross sell
        /// proceeds. Example: a buy of 100 with fee 0.1 and a sell of 60 give 40.1. The result goes
        /// negative once sales exceed cost.
        /// </summary>
        public decimal mGetCummulativeInvested(string symbol, bool vBotOnly)
        {
            decimal buyCost = tradeFlows
                .Where(t => t.Action == "Buy" && t.TargetAsset == symbol && !t.Status.Contains("Failed") && (t.TradeByBot == vBotOnly || !vBotOnly))
                .Sum(t => t.TotalValue + t.Fee);

            decimal sellRevenue = tradeFlows
                .Where(t => t.Action == "Sell" && t.SourceAsset == symbol && !t.Status.Contains("Failed") && (t.TradeByBot == vBotOnly || !vBotOnly))
                .Sum(t => t.TotalValue); // usually no fee on sell proceeds, adjust if fees deducted from proceeds

            return buyCost - sellRevenue;
        }
        /// <summary>
        /// Buys add quantity when symbol is the target asset, and sells subtract it when symbol is
        /// the source. For example, buys of 1.5 and 0.5 and a sell of 1.2 leave 0.8.
        /// </summary>
        public decimal mGetNetQuantityHeld(string symbol, bool vBotOnly)
        {
            decimal buyQty = tradeFlows
                .Where(t => t.Action == "Buy" && t.TargetAsset == symbol && !t.Status.Contains("Failed") && (t.TradeByBot == vBotOnly || !vBotOnly))
                .Sum(t => t.Quantity);

            decimal sellQty = tradeFlows
                .Where(t => t.Action == "Sell" && t.SourceAsset == symbol && !t.Status.Contains("Failed") && (t.TradeByBot == vBotOnly || !vBotOnly))
                .Sum(t => t.Quantity);

            return buyQty - sellQty;
        }
        /// <summary>
        /// Counts only buys paid in USDT, fees included; buys paid with any other asset are left
        /// out.
        /// </summary>
        public decimal mGetTotalInvested(bool byBotOnly = false)
        {
            if (byBotOnly)
            {
                return tradeFlows
                    .Where(t => t.Action == "Buy" && t.SourceAsset == "USDT" && t.TradeByBot && !t.Status.Contains("Failed"))
                    .Sum(t => t.TotalValue + t.Fee);
            }
            else
            {
                return tradeFlows
                    .Where(t => t.Action == "Buy" && t.SourceAsset == "USDT" && !t.Status.Contains("Failed"))
                    .Sum(t => t.TotalValue + t.Fee);
            }
        }
        /// <summary>
        /// Realized PnL in USDT for a given symbol, excludes coins like BNB
        /// </summary>
        /// <param name="symbol"></param>
        /// <returns></returns>
        public decimal mGetRealizedPnL(string symbol)
        {
            decimal buyCost = tradeFlows
                .Where(t => t.Action == "Sell" && t.SourceAsset == symbol && !t.Status.Contains("Failed"))
                .Sum(t => t.CumulativeInvested);

            decimal sellRevenue = tradeFlows
                .Where(t => t.Action == "Sell" && t.SourceAsset == symbol && !t.Status.Contains("Failed"))
                .Sum(t => t.TotalValue - t.Fee);

            return sellRevenue - buyCost;
        }
        /// <summary>
        /// Sums proceeds minus fees for sells into USDT, optionally for bot sells only.
        /// </summary>
        public decimal mGetTotalRealized(bool byBotOnly = false)
        {
            if (byBotOnly)
            {
                return tradeFlows
                .Where(t => t.Action == "Sell" && t.TargetAsset == "USDT" && t.TradeByBot && !t.Status.Contains("Failed"))
                .Sum(t => t.TotalValue - t.Fee);
            }
            else
            {
                return tradeFlows
                    .Where(t => t.Action == "Sell" && t.TargetAsset == "USDT" && !t.Status.Contains("Failed"))
                    .Sum(t => t.TotalValue - t.Fee);
            }
        }
        /// <summary>
        /// GallaVia 2.6b extended mGetTradeStats with wins, losses and final PnL, async
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="vBotCntrl"></param>
        /// <param name="vBotOnly"></param>
        /// <returns></returns>
        public async Task<TTradeStats> mGetTradeStatsExtended(string symbol, TBotController vBotCntrl, bool vBotOnly)
        {
            TTradeStats stats = new TTradeStats(); 

            List<TTradeFlow> trades = tradeFlows.Where(t => t.TargetAsset == symbol || t.SourceAsset == symbol).ToList();
            if (trades.Count == 0) return stats;
            stats.CashBalance = trades.LastOrDefault().CashBalance;
            // Set the stats


            // Separate buys and sells
            List<TTradeFlow> buyTrades = trades.Where(t => t.Action == "Buy" && t.TargetAsset == symbol && !t.Status.Contains("Failed") && (t.TradeByBot == vBotOnly || !vBotOnly)).ToList();
            List<TTradeFlow> sellTrades = trades.Where(t => t.Action == "Sell" && t.SourceAsset == symbol && !t.Status.Contains("Failed") && (t.TradeByBot == vBotOnly || !vBotOnly)).ToList();

            stats.OriginalInvestment = trades.LastOrDefault().InitialBalance;
            // Current DCA and Sell levels
            stats.CurrentPrice = (decimal)(await vBotCntrl.mCheckPrice(symbol));

            // The next pending level is the non-executed one with the smallest TriggerPercent.
            // When every level is executed it is null, and the trigger falls back to zero below.
            TDcaLevel currentDca = vBotCntrl.DCA.Levels.Where(l => !l.Executed).OrderBy(l => l.TriggerPercent).FirstOrDefault();
            TSellLevel currentSell = vBotCntrl.SellService.Levels.Where(l => !l.Executed).OrderBy(l => l.TriggerPercent).FirstOrDefault();

            stats.LowPrice = vBotCntrl.PriceTracker.LastLow;
            stats.HighPrice = vBotCntrl.PriceTracker.LastHigh;

            // Default baseLows fallback
            decimal baseLow = vBotCntrl.SellService.LastLow;
            // The DCA trigger is measured from the level's own entry price when it has one,
            // otherwise from the sell service's last low. The sell trigger mirrors this with the
            // DCA's last high.
            if (currentDca != null && currentDca.EntryPrice > 0)
                baseLow = currentDca.EntryPrice;

            decimal baseHigh = vBotCntrl.DCA.LastHigh;
            if (currentSell != null && currentSell.EntryPrice > 0)
                baseHigh = currentSell.EntryPrice;

            // Stays zero when there are no buys, so FinalPnL then counts only sale value and
            // holding value.
            decimal buyTotalCost = 0;
            // BUY-related stats
            if (buyTrades.Any())
            {
                var lastBuy = buyTrades.OrderByDescending(t => t.Date).First();
                stats.LastBuyDate = lastBuy.Date;
                stats.LastBuyPrice = lastBuy.PricePerUnit;
                stats.TotalBuys = buyTrades.Count();

                // Holdings and the average price use all matching buys and sells, not only trades
                // since the last full exit.
                stats.Holdings = buyTrades.Sum(t => t.Quantity) - sellTrades.Sum(t => t.Quantity);
                decimal totalCost = buyTrades.Sum(t => t.TotalValue + t.Fee);
                decimal totalQty = buyTrades.Sum(t => t.Quantity);
                stats.TotalInvested = totalCost;
                // The average price includes fees: 2 units bought for 200 with fee 0.2 give 100.1.
                // buyTotalCost multiplies back to the total cost, give or take decimal rounding.
                stats.AvgBuyPrice = totalQty > 0 ? totalCost / totalQty : 0;
                buyTotalCost = totalQty * stats.AvgBuyPrice;
            }


            // Sell-related stats
            if (vBotCntrl.SellService != null)
            {
                if (currentSell != null)
                {
                    // Example: baseHigh 100 and a 5 percent level give a sell trigger of 105.
                    stats.NextSellTrigger = baseHigh * (1 + currentSell.TriggerPercent / 100m);
                    stats.NextSellTriggerPercent = currentSell.TriggerPercent;
                }
                else
                {
                    stats.NextSellTrigger = 0;
                    stats.NextSellTriggerPercent = 0;
                }
            }

            // Next DCA trigger
            if (vBotCntrl.DCA.Levels != null)
            {
                if (currentDca != null)
                {
                    // Example: baseLow 100 and a 3 percent level give a buy trigger of 97.
                    stats.NextBuyTrigger = baseLow * (1 - currentDca.TriggerPercent / 100m);
                    stats.NextBuyTriggerPercent = currentDca.TriggerPercent;
                }
                else
                {
                    stats.NextBuyTrigger = 0;
                    stats.NextBuyTriggerPercent = 0;
                }
            }

            decimal soldQty = 0;
            decimal soldValue = 0;
            int wins = 0, losses = 0;

            foreach (var sell in sellTrades)
            {
                //legacy formula with 2.6c mismatch on Total Realised Profit, set it back to v2.6 formula
                decimal avgBuyPriceAtSale = stats.AvgBuyPrice;
                decimal costOfSoldUnits = sell.Quantity * avgBuyPriceAtSale;
                decimal basis = sell.CostBasis;
                // A sell with no stored basis, as imported exchange trades have, is costed at
                // quantity times that average. For example, 1 unit at an average of 100.1 costs
                // 100.1.
                if (basis == 0) basis = costOfSoldUnits; //Binance Data will have CostBasis = 0;

                decimal profit = (sell.TotalValue) - basis - sell.Fee;

                soldValue += sell.TotalValue;
                soldQty += sell.Quantity;
                stats.RealizedPnL += profit;
                //GallaVia 2.6b use realisedPNL, to calculate current profit, as it is the definition from binance
                stats.RealizedProfit += profit;
                // A sell with exactly zero profit counts as a loss.
                if (profit > 0) wins++;
                else losses++;
            }

            stats.Wins = wins;
            stats.Losses = losses;
            stats.TotalSells = sellTrades.Count;
            // Example: 3 wins out of 4 sells give 75. With no sells both rates are 0.
            stats.WinRate = sellTrades.Count > 0 ? ((decimal)wins / sellTrades.Count) * 100 : 0;
            stats.LossRate = sellTrades.Count > 0 ? ((decimal)losses / sellTrades.Count) * 100 : 0;

            // Holding value uses the awaited current price. Worked through with the FinalPnL line:
            // buying 2 for 200 and selling 1 for 110 with no stored basis gives profit 10. The 1
            // unit still held at 105 is worth 105, so FinalPnL = 110 - 200 + 105 = 15.
            stats.CurrentHoldingValue = stats.Holdings * stats.CurrentPrice;

            //GallaVia 2.6b simplify the formula
            //  1-buyTotalCost = Value 
            //  2- realised profit is already inside the sale value, so it is not added again
            // 3- add back holding value 
            // 4- adding back close at current pricing. as effectively 1,3 will be removed upon close all.
            // effectively just count the total value of all trades
            stats.FinalPnL = soldValue - buyTotalCost + stats.CurrentHoldingValue;
            // Takes the first item of the running-state tuple as the active flag.
            stats.BotActive = TBotStateManager.mLoadRunningState().Item1;

            // Average Sell Price
            if (sellTrades.Any())
            {
                decimal totalSellValue = sellTrades.Sum(t => t.TotalValue );
                decimal totalSellQty = sellTrades.Sum(t => t.Quantity);
                // The gross average sale price before fees, whereas mGetTradeStats adds fees in.
                stats.AvgSellPrice = totalSellQty > 0 ? totalSellValue / totalSellQty : 0;
            }

            // Last Sell Details
            if (sellTrades.Any())
            {
                // The latest sell by trade date, not by list position.
                var lastSell = sellTrades.OrderByDescending(t => t.Date).First();
                stats.LastSellDate = lastSell.Date;
                stats.LastSellPrice = lastSell.PricePerUnit;
            }
            // Logs the stats text on every call.
            TLogger.mLog(stats.ToString());
            return stats;
        }

        /// <summary>
        /// Lighter per-coin statistics with the same triggers, holdings and averages as
        /// mGetTradeStatsExtended. It sets no wins, losses, FinalPnL or TotalInvested, and it works
        /// out realised profit from totals rather than per sell. The result also replaces the
        /// tradeStats cache.
        /// </summary>
        public async Task<TTradeStats> mGetTradeStats(string symbol,  TBotController vBotCntrl, bool vBotOnly)
        {
            TTradeStats stats = new TTradeStats();
            List<TTradeFlow> trades = tradeFlows.Where(t => t.TargetAsset == symbol || t.SourceAsset == symbol).ToList();
            if (trades.Count == 0) return stats;
            stats.CashBalance = trades.LastOrDefault().CashBalance;
            // Set the stats

            
            // Separate buys and sells
            List<TTradeFlow> buyTrades = trades.Where(t => t.Action == "Buy" && t.TargetAsset == symbol && !t.Status.Contains("Failed") && (t.TradeByBot == vBotOnly || !vBotOnly)).ToList();
            List<TTradeFlow> sellTrades = trades.Where(t => t.Action == "Sell" && t.SourceAsset == symbol && !t.Status.Contains("Failed") && (t.TradeByBot == vBotOnly || !vBotOnly)).ToList();

            stats.OriginalInvestment = trades.LastOrDefault().InitialBalance;
            // Current DCA and Sell levels
            stats.CurrentPrice = (decimal)(await vBotCntrl.mCheckPrice(symbol));

            TDcaLevel currentDca = vBotCntrl.DCA.Levels.Where(l => !l.Executed).OrderBy(l => l.TriggerPercent).FirstOrDefault();
            TSellLevel currentSell = vBotCntrl.SellService.Levels.Where(l => !l.Executed).OrderBy(l => l.TriggerPercent).FirstOrDefault();

            stats.LowPrice = vBotCntrl.PriceTracker.LastLow;
            stats.HighPrice = vBotCntrl.PriceTracker.LastHigh;

            // Default baseLows fallback
            decimal baseLow = vBotCntrl.SellService.LastLow;
            if (currentDca != null && currentDca.EntryPrice > 0)
                baseLow = currentDca.EntryPrice;

            decimal baseHigh = vBotCntrl.DCA.LastHigh;
            if (currentSell != null && currentSell.EntryPrice > 0)
                baseHigh = currentSell.EntryPrice;


            // BUY-related stats
            if (buyTrades.Any())
            {
                var lastBuy = buyTrades.OrderByDescending(t => t.Date).First();
                stats.LastBuyDate = lastBuy.Date;
                stats.LastBuyPrice = lastBuy.PricePerUnit;
                stats.TotalBuys = buyTrades.Count();

                stats.Holdings = buyTrades.Sum(t => t.Quantity) - sellTrades.Sum(t => t.Quantity);
                decimal totalCost = buyTrades.Sum(t => t.TotalValue + t.Fee);
                decimal totalQty = buyTrades.Sum(t => t.Quantity);
                stats.AvgBuyPrice = totalQty > 0 ? totalCost / totalQty : 0;
            }


            // Sell-related stats
            if (vBotCntrl.SellService != null)
            {
                if (currentSell != null)
                {
                    stats.NextSellTrigger = baseHigh * (1 + currentSell.TriggerPercent / 100m);
                    stats.NextSellTriggerPercent = currentSell.TriggerPercent;
                }
                else
                {
                    stats.NextSellTrigger = 0;
                    stats.NextSellTriggerPercent = 0;
                }
            }

            // Next DCA trigger
            if (vBotCntrl.DCA.Levels != null)
            {
                if (currentDca != null)
                {
                    stats.NextBuyTrigger = baseLow * (1 - currentDca.TriggerPercent / 100m);
                    stats.NextBuyTriggerPercent = currentDca.TriggerPercent;
                }
                else
                {
                    stats.NextBuyTrigger = 0;
                    stats.NextBuyTriggerPercent = 0;
                }
            }

            if (sellTrades.Any())
            {
                var lastSell = sellTrades.OrderByDescending(t => t.Date).First();
                stats.LastSellDate = lastSell.Date;
                stats.LastSellPrice = lastSell.PricePerUnit;
                stats.TotalSells = sellTrades.Count;

                // Fees are added to sell value here, so 1 unit sold for 110 with fee 0.1 gives an
                // average sale price of 110.1.
                decimal totalSellValue = sellTrades.Sum(t => t.TotalValue + t.Fee);
                decimal totalSellQty = sellTrades.Sum(t => t.Quantity);
                stats.AvgSellPrice = totalSellQty > 0 ? totalSellValue / totalSellQty : 0;
            }


            decimal soldQty = 0, soldValue = 0;
            foreach (var sell in sellTrades)
            {
                soldValue += sell.TotalValue;
                soldQty += sell.Quantity;
            }

            // All sold units are costed at the overall average buy price, and sell fees are not
            // deducted. For example, 1 unit sold for 110 against an average of 100.1 gives
            // RealizedPnL 9.9.
            decimal avgBuyPriceAtSale = stats.AvgBuyPrice;
            decimal costOfSoldUnits = soldQty * avgBuyPriceAtSale;
            stats.RealizedPnL = soldValue - costOfSoldUnits;

            stats.BotActive = TBotStateManager.mLoadRunningState().Item1;
            // Caches the result so that LastTradeStats and mGetLastTradeStats return this coin's
            // figures.
            tradeStats = stats;

            return stats;
        }
        public IEnumerable<TTradeFlow> mGetAllTrades()
        {
            // Returns the live list itself rather than a copy. Enumeration therefore reflects
            // later changes and fails if the list changes mid-loop.
            return tradeFlows;
        }
        public IEnumerable<TTradeFlow> mGetAllTrades(bool vBotOnly)
        {
            // The filter runs lazily each time the result is enumerated. With vBotOnly false,
            // every trade passes.
            return tradeFlows.Where(a=> a.TradeByBot == vBotOnly || !vBotOnly);
        }

    }
}
