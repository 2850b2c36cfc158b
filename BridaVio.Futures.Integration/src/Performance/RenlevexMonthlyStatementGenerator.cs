/*
 * Builds one period's performance statement figures from the futures tracker held by the injected
 * controller. CalculateAsync picks the positions closed inside the half-open window from
 * periodStartUtc up to periodEndExclusiveUtc and keeps only those with a realized P&L. It then
 * sums their realized, funding and commission amounts and classifies each trade by its net result
 * from GetNetTradePnl. BuildCalculation turns those totals, plus the caller's opening balance and
 * high-water mark, into the net, fee and closing figures. The work runs synchronously and the
 * returned task is already completed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GallaVia;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.Performance
{
    /// <summary>
    /// Calculates monthly performance statement figures from
    /// closed futures tracker records only.
    /// </summary>
    public sealed class RenlevexMonthlyStatementGenerator : IRenlevexMonthlyStatementGenerator
    {
        private readonly TBotController _botController;

        public RenlevexMonthlyStatementGenerator(TBotController botController)
        {
            if (botController == null)
                throw new ArgumentNullException(nameof(botController));

            _botController = botController;
        }

        /// <summary>
        /// Cancellation is checked only before and after the position filtering; once summing
        /// starts, the call runs to the end.
        /// </summary>
        public Task<RenlevexMonthlyStatementCalculation> CalculateAsync(
            RenlevexPerformanceAccount account,
            DateTime periodStartUtc,
            DateTime periodEndExclusiveUtc,
            decimal openingBalance,
            decimal openingHighWaterMark,
            CancellationToken ct)
        {
            if (account == null)
                throw new ArgumentNullException(nameof(account));

            ct.ThrowIfCancellationRequested();

            // A null Positions collection is treated as empty, which gives a calculation whose
            // totals and counts are all zero, with a win rate of zero.
            var positions = _botController.FuturesTracker.Positions
                ?? Enumerable.Empty<TFuturesPositionRecord>();

            // The end bound is exclusive, so a position closed exactly at periodEndExclusiveUtc
            // falls into the next period and is not counted in two adjacent periods; null entries
            // and open positions are dropped.
            var closedPositions = positions
                .Where(p =>
                    p != null &&
                    p.CloseTimeUtc.HasValue &&
                    p.CloseTimeUtc.Value >= periodStartUtc &&
                    p.CloseTimeUtc.Value < periodEndExclusiveUtc)
                .OrderBy(p => p.CloseTimeUtc.Value)
                .ToList();

            ct.ThrowIfCancellationRequested();

            // Closed positions without a realized P&L are left out of every total and count,
            // including their funding and commissions.
            var scoredPositions = closedPositions
                .Where(p => p.RealizedPnl.HasValue)
                .ToList();

            var realizedProfitLoss = scoredPositions.Sum(p => p.RealizedPnl.Value);
            var fundingPnl = scoredPositions.Sum(p => p.FundingPnl ?? 0m);
            // Commissions are taken as absolute values, so an amount recorded as -3 or +3 adds 3
            // to costs either way.
            var entryCommission = scoredPositions.Sum(p => Math.Abs(p.EntryCommission ?? 0m));
            var exitCommission = scoredPositions.Sum(p => Math.Abs(p.ExitCommission ?? 0m));

            var tradingCosts = entryCommission + exitCommission;

            // Gross P&L is realized P&L plus funding, before trading costs.
            var grossProfitLoss = realizedProfitLoss + fundingPnl;

            var numberOfTrades = scoredPositions.Count;
            // Trades are classified on net P&L, not on realized P&L alone: realized +2, funding 0
            // and commissions 1.5 + 1 give -0.5, so the trade counts as losing. Every decimal is
            // above, below or equal to zero, so the three counts add up to numberOfTrades.
            var winningTrades = scoredPositions.Count(p => GetNetTradePnl(p) > 0m);
            var losingTrades = scoredPositions.Count(p => GetNetTradePnl(p) < 0m);
            var breakevenTrades = scoredPositions.Count(p => GetNetTradePnl(p) == 0m);

            var calculation = BuildCalculation(
                account,
                openingBalance,
                openingHighWaterMark,
                realizedProfitLoss,
                fundingPnl,
                entryCommission,
                exitCommission,
                grossProfitLoss,
                tradingCosts,
                numberOfTrades,
                winningTrades,
                losingTrades,
                breakevenTrades);

            return Task.FromResult(calculation);
        }

        /// <summary>
        /// Uses the same zero-for-missing and absolute-commission rules as the period totals, so
        /// per-trade results agree with them.
        /// </summary>
        private static decimal GetNetTradePnl(TFuturesPositionRecord position)
        {
            if (position == null)
                return 0m;

            var realized = position.RealizedPnl ?? 0m;
            var funding = position.FundingPnl ?? 0m;
            var entryCommission = Math.Abs(position.EntryCommission ?? 0m);
            var exitCommission = Math.Abs(position.ExitCommission ?? 0m);

            return realized + funding - entryCommission - exitCommission;
        }

        /// <summary>
        /// Example: opening balance 10,000, opening HWM 10,500, net P&amp;L 1,000 and a 20% fee
        /// give a closing balance of 11,000, profit above HWM of 500, a fee of 100, post-fee equity
        /// of 10,900, a closing HWM of max(10,500, 10,900) = 10,900 and a net customer profit of
        /// 900.
        /// </summary>
        private static RenlevexMonthlyStatementCalculation BuildCalculation(
            RenlevexPerformanceAccount account,
            decimal openingBalance,
            decimal openingHighWaterMark,
            decimal realizedProfitLoss,
            decimal fundingPnl,
            decimal entryCommission,
            decimal exitCommission,
            decimal grossProfitLoss,
            decimal tradingCosts,
            int numberOfTrades,
            int winningTrades,
            int losingTrades,
            int breakevenTrades)
        {
            // Net P&L after trading costs only (no performance fee deduction).
            var netProfitLoss = grossProfitLoss - tradingCosts;

            var closingBalance = openingBalance + netProfitLoss;

            // The fee applies only to the part above the opening mark; a closing balance at or
            // below it gives a fee of zero.
            var profitAboveHwm = closingBalance > openingHighWaterMark
                ? closingBalance - openingHighWaterMark
                : 0m;

            // The stored fee percent is clamped to 0..100, so it can never produce a negative fee
            // or a fee larger than the profit above the mark.
            var feePercent = account.PerformanceFeePercent;
            if (feePercent < 0m) feePercent = 0m;
            if (feePercent > 100m) feePercent = 100m;

            var performanceFee = profitAboveHwm * (feePercent / 100m);

            // Equity after the fee charge is the closing balance and the candidate high-water mark.
            var closingHighWaterMark = closingBalance - performanceFee;

            // Equity HWM cannot regress below the open-of-month HWM due to loss or fee.
            var adjustedClosingHwm = Math.Max(openingHighWaterMark, closingHighWaterMark);

            var netCustomerProfit = netProfitLoss - performanceFee;

            // Percentage of scored trades with a positive net result, e.g. 3 wins out of 4 gives
            // 75; with no trades it is 0 and nothing is divided.
            var winRate = numberOfTrades > 0
                ? (decimal)winningTrades / numberOfTrades * 100m
                : 0m;

            return new RenlevexMonthlyStatementCalculation
            {
                OpeningBalance = openingBalance,
                ClosingBalance = closingHighWaterMark,

                RealizedProfitLoss = realizedProfitLoss,
                FundingPnl = fundingPnl,
                EntryCommission = entryCommission,
                ExitCommission = exitCommission,

                GrossProfitLoss = grossProfitLoss,
                TradingCosts = tradingCosts,
                NetProfitLoss = netProfitLoss,

                ClosingHighWaterMark = adjustedClosingHwm,

                PerformanceFee = performanceFee,
                NetCustomerProfit = netCustomerProfit,

                NumberOfTrades = numberOfTrades,
                WinningTrades = winningTrades,
                LosingTrades = losingTrades,
                BreakevenTrades = breakevenTrades,
                WinRate = winRate
            };
        }
    }
}
