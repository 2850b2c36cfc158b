/*
 * Turns Binance futures income rows into profit and loss statistics, either as one net figure per
 * calendar day or as a single summary of totals, win rate, day counts, averages, volume and net
 * result. Both methods take a time zone and convert each row's Timestamp into it before taking the
 * date, so a day boundary follows that zone. The summary's trade statistics use only the realized
 * rows, while commission and funding lists change the net figure only when asked for.
 */
using Binance.Net.Objects.Models.Futures;          // te BinanceFuturesIncomeHistory, BinanceFuturesUsdtTrade
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.ML.Data;

namespace GallaVia
{
    public static class TBinancePnlAggregator
    {
        // =========================================================================
        public static List<TDailyPnlPoint> mBuildDailyPnl(IEnumerable<BinanceFuturesIncomeHistory> realizedIncomeRows, TimeZoneInfo tz)
        {
            // Only days that have at least one row appear, sorted oldest first; a day with no
            // income rows is absent rather than listed with zero.
            return realizedIncomeRows
                .GroupBy(x => TimeZoneInfo.ConvertTime(x.Timestamp, tz).Date)
                .Select(g => new TDailyPnlPoint
                {
                    Date = g.Key,
                    Net = g.Sum(x => x.Income)
                })
                .OrderBy(p => p.Date)
                .ToList();
        }

        // =========================================================================
        public static TBinancePnlSummaryDto mBuild(
            List<BinanceFuturesIncomeHistory> realizedPnl,
            List<BinanceFuturesUsdtTrade> trades,
            TimeZoneInfo tz,
            bool includeFeesFunding,
            List<BinanceFuturesIncomeHistory> commission = null,
            List<BinanceFuturesIncomeHistory> funding = null)
        {
            // ?Usamos solo las filas de PnL realizado
            var tradePnlOnly = realizedPnl.Select(x => x.Income).Where(v => v != 0m).ToList();

            // Zero-income rows were dropped above, so they count neither as wins nor as losses;
            // losses are kept as a positive magnitude.
            decimal totalProfit = tradePnlOnly.Where(v => v > 0m).Sum();
            decimal totalLoss = tradePnlOnly.Where(v => v < 0m).Select(v => Math.Abs(v)).Sum();

            // ??"Victorias netas" por día: sum(Income por día)
            var dailyNetRows = realizedPnl
                .GroupBy(x => TimeZoneInfo.ConvertTime(x.Timestamp, tz).Date)
                .Select(g => new
                {
                    Date = g.Key,
                    Net = g.Sum(x => x.Income)
                })
                .ToList();

            // A day counts as breakeven only when its rows sum to exactly zero, for example +5 and
            // -5 on the same local date.
            int winningDays = dailyNetRows.Count(d => d.Net > 0m);
            int losingDays = dailyNetRows.Count(d => d.Net < 0m);
            int breakevenDays = dailyNetRows.Count(d => d.Net == 0m);

            int winsTrades = tradePnlOnly.Count(v => v > 0m);
            int lossTrades = tradePnlOnly.Count(v => v < 0m);
            // Example: 3 positive rows and 1 negative row give 300 / 4 = 75; with no non-zero rows
            // the rate is 0 rather than a division by zero.
            decimal winRatePct = (winsTrades + lossTrades) > 0
                ? (winsTrades * 100m) / (winsTrades + lossTrades)
                : 0m;

            decimal avgProfit = winsTrades > 0
                ? tradePnlOnly.Where(v => v > 0m).Average()
                : 0m;

            decimal avgLoss = lossTrades > 0
                ? tradePnlOnly.Where(v => v < 0m).Select(v => Math.Abs(v)).Average()
                : 0m;

            // Both averages are positive magnitudes, so an average profit of 20 against an average
            // loss of 10 gives 2; with no losses the ratio is reported as 0.
            decimal profitLossRatio = avgLoss > 0m ? (avgProfit / avgLoss) : 0m;

            // Notional is summed over every trade whatever its side, so a buy and its closing sell
            // both add to the volume.
            decimal volumeUsdt = trades.Sum(t => t.Price * t.Quantity);

            // Net after costs (opcional)
            decimal net = totalProfit - totalLoss; // base simple
            // Without costs, net equals totalProfit minus totalLoss, which is the plain sum of all
            // realized income because zero rows add nothing.
            if (includeFeesFunding)
            {
                // A null commission or funding list counts as zero, so costs can be included with
                // only one of the two lists supplied.
                decimal comm = commission != null ? commission.Sum(x => x.Income) : 0m; // suele ser negativo
                decimal fund = funding != null ? funding.Sum(x => x.Income) : 0m; // + o -   
                net = realizedPnl.Sum(x => x.Income) + comm + fund;
            }

            return new TBinancePnlSummaryDto
            {
                TotalProfit = totalProfit,
                TotalLoss = totalLoss,
                TradingVolume = volumeUsdt,

                WinRatePct = winRatePct,

                WinningDays = winningDays,
                LosingDays = losingDays,
                BreakevenDays = breakevenDays,

                AvgProfit = avgProfit,
                AvgLoss = avgLoss,
                ProfitLossRatio = profitLossRatio,

                NetAfterCosts = net
            };
        }
    }
}
