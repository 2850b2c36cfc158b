/*
 * Builds a futures portfolio snapshot from the USDT balance and the tracker's open positions, and
 * adds a rebuilt 30-day daily balance history. The history starts from the current wallet balance
 * and walks backward, undoing each day's summed realized, commission and funding income fetched
 * for the current symbol. A failure anywhere in that rebuild leaves a single point for today, and
 * the balance and margin figures are still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Binance.Net.Objects.Models.Futures;
using GallaVia;
using MeldaNo.Logger;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    public sealed partial class RenlevexStandaloneBindingConfigurator
    {
        public async Task<PortfolioSummary> mBindingGetPortfolioSummaryAsync()
        {
            var bal = await _botCtrl.mGetFutureUsdtBalance();
            // A null position list counts as empty, and null or closed records are dropped, so the
            // sums below see open positions only.
            var openPositions = (_botCtrl.FuturesTracker.Positions ?? new List<TFuturesPositionRecord>())
                .Where(p => p != null && p.IsOpen)
                .ToList();

            var marginUsed = openPositions.Sum(p => p.MarginUsed);
            // Taking the absolute value keeps notional non-negative whatever sign quantity or
            // price carries.
            var openNotional = openPositions.Sum(p => Math.Abs(p.EntryPrice * p.Quantity));

            var walletBalance = bal.Wallet;
            var equity = walletBalance + bal.Upnl;
            // Available is wallet minus margin, not equity minus margin, and is clamped at zero:
            // wallet 100 with margin 120 gives 0.
            var available = Math.Max(0m, bal.Wallet - marginUsed);
            var nowUtc = DateTime.UtcNow;
            var utcFromDate = nowUtc.AddDays(-30);
            List<KeyValuePair<DateTime, decimal>> balanceHistory;

            try
            {
                // Income is requested only for the symbol returned here, so income on other
                // symbols does not enter the history.
                var symbol = mBindingGetCurrentSymbol();
                var pnlResult = await _pnlService.mGetAllIncomeData(
                    symbol,
                    utcFromDate,
                    nowUtc,
                    TimeZoneInfo.Utc);
                var allIncomes = new List<BinanceFuturesIncomeHistory>();

                if (pnlResult?.RealizedIncome != null)
                    allIncomes.AddRange(pnlResult.RealizedIncome);

                if (pnlResult?.CommissionIncome != null)
                    allIncomes.AddRange(pnlResult.CommissionIncome);

                if (pnlResult?.FundingIncome != null)
                    allIncomes.AddRange(pnlResult.FundingIncome);

                // Keys are date-only values, so they match the midnight cursor dates used in the
                // loop.
                var dailyNetMovements = allIncomes
                    .GroupBy(x => x.Timestamp.Date)
                    .ToDictionary(g => g.Key, g => g.Sum(x => x.Income));

                var currentBalance = bal.Wallet;
                var cursorDate = nowUtc.Date;
                var reversed = new List<KeyValuePair<DateTime, decimal>>();

                reversed.Add(new KeyValuePair<DateTime, decimal>(cursorDate, currentBalance));

                // This yields 31 points, today plus 30 earlier days. With wallet 1000, today's
                // income +20 and yesterday's -5, the points are today 1000, yesterday 980 and the
                // day before 985.
                for (int i = 0; i < 30; i++)
                {
                    decimal movementOfDay = 0m;
                    if (dailyNetMovements.TryGetValue(cursorDate, out var mov))
                        movementOfDay = mov;

                    // Reverse the movement to get the previous day's ending balance
                    currentBalance -= movementOfDay;
                    cursorDate = cursorDate.AddDays(-1);

                    reversed.Add(new KeyValuePair<DateTime, decimal>(cursorDate, currentBalance));
                }

                // Sorting by date puts the oldest day first, so index 0 is the start balance
                // logged below.
                balanceHistory = reversed.OrderBy(x => x.Key).ToList();

                // Calculate breakdown for logging
                var realizedTotal = pnlResult?.RealizedIncome?.Sum(x => x.Income) ?? 0m;
                // These totals are used only for the log line and are summed again from the raw
                // lists.
                var commissionTotal = pnlResult?.CommissionIncome?.Sum(x => x.Income) ?? 0m;
                var fundingTotal = pnlResult?.FundingIncome?.Sum(x => x.Income) ?? 0m;
                var totalNetMovement = realizedTotal + commissionTotal + fundingTotal;

                TLogger.mLog("[Portfolio] Balance history generated. " +
                    "RealizedRows=" + (pnlResult?.RealizedIncome?.Count ?? 0) +
                    " CommissionRows=" + (pnlResult?.CommissionIncome?.Count ?? 0) +
                    " FundingRows=" + (pnlResult?.FundingIncome?.Count ?? 0) +
                    " HistoryPoints=" + balanceHistory.Count +
                    " Realized=" + realizedTotal +
                    " Commission=" + commissionTotal +
                    " Funding=" + fundingTotal +
                    " NetMovement=" + totalNetMovement +
                    " StartBalance=" + (balanceHistory.Count > 0 ? balanceHistory[0].Value : 0m) +
                    " CurrentBalance=" + bal.Wallet);
            }
            catch (Exception ex)
            {
                // The fallback history holds a single point: today's date and the current wallet
                // balance.
                TLogger.mLog("[Portfolio] Failed rebuilding balance history: " + ex.Message);
                balanceHistory = new List<KeyValuePair<DateTime, decimal>>
                {
                    new KeyValuePair<DateTime, decimal>(DateTime.UtcNow.Date, bal.Wallet)
                };
            }
            
            return new PortfolioSummary
            {
                Equity = equity,
                WalletBalance = walletBalance,
                Available = available,
                MarginUsed = marginUsed,
                UnrealizedPnl = bal.Upnl,
                MarginRatioPct = equity > 0m ? (double)(marginUsed / equity * 100m) : 0d,
                OpenNotional = openNotional,
                EffectiveExposure = equity > 0m ? (double)(openNotional / equity) : 0d,
                BalanceHistory = balanceHistory
            };
        }
    }
}
