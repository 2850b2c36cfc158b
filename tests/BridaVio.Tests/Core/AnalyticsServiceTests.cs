/*
 * Checks AnalyticsService's calculations on hand-built signals, fills and income. Configure sets
 * an initial balance of 1000, which ROI and drawdown are measured against. Signal builds a closed,
 * gate-passed, executed long at confidence 90 with entry 100, created at the given hour after T0;
 * its outcome follows the sign of pnl.
 */
using System;
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using Xunit;

namespace BridaVio.Tests.Core
{
    // The figures the Dashboard and the performance screens show.
    public class AnalyticsServiceTests
    {
        static readonly DateTime T0 = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);

        static AdvisorySignal Signal(int hour, decimal pnl, bool executed = true, GateResult gate = GateResult.Pass, SignalStatus status = SignalStatus.Closed) =>
            new AdvisorySignal
            {
                Id = Guid.NewGuid(), CreatedAtUtc = T0.AddHours(hour), ClosedAtUtc = T0.AddHours(hour + 1), Direction = FuturesSide.Long, Confidence = 90,
                Entry = 100m, Pnl = pnl, Gate = gate, Status = status, ExecutedOnBinance = executed,
                Outcome = pnl > 0 ? SignalOutcome.Win : pnl < 0 ? SignalOutcome.Loss : SignalOutcome.Unknown,
            };

        [Fact]
        public void BotSummaryCountsOnlyExecutedPassedClosedTrades()
        {
            AnalyticsService.Configure(new TradingSettings { InitialBalance = 1000m });
            var signals = new[]
            {
                Signal(0, 100m), Signal(1, -50m), Signal(2, 30m),
                Signal(3, 500m, executed: false),          // never sent to Binance
                Signal(4, 500m, gate: GateResult.Fail),    // refused by the gate
                Signal(5, 0m, status: SignalStatus.Pending),
            };

            // Only the first three signals count, with P&L of 100, -50 and 30. The unexecuted,
            // gate-failed and pending signals are excluded.
            var s = AnalyticsService.BotSummary(signals, T0.AddDays(1));

            Assert.Equal(3, s.TotalTrades);
            // Net 80. Win rate is 2/3 = 66.7. Profit factor is 130/50 = 2.6. ROI is 80/1000 = 8.0.
            // Drawdown is 1050/1100 - 1, about -4.5%.
            Assert.Equal(80m, s.NetRealizedPnl);
            Assert.Equal(66.7, s.WinRatePct);
            Assert.Equal(2.6, s.ProfitFactor);
            Assert.Equal(8.0, s.RoiPct);
            Assert.Equal(-4.5, s.MaxDrawdownPct); // equity 1100 → 1050
            Assert.Equal(1, s.MaxConsecutiveLosses);
            // All three counted trades have confidence 90, so they fall in the "90–94" bucket.
            Assert.Equal(3, s.ByConfidence.Find(b => b.Bucket == "90–94").Trades);
        }

        [Fact]
        public void BinanceSummaryPrefersIncomeOverFillsAndFunnelGroupsRejections()
        {
            AnalyticsService.Configure(new TradingSettings { InitialBalance = 1000m });
            var signal = Signal(0, 0m, status: SignalStatus.Pending);
            var fills = new[]
            {
                new ExecutedTrade { TimeUtc = T0.AddHours(1), Action = "Open", Filled = true, Price = 101m, SignalId = signal.Id },
                new ExecutedTrade { TimeUtc = T0.AddHours(2), Action = "Open", Filled = false, RejectReason = "Margin insufficient" },
                new ExecutedTrade { TimeUtc = T0.AddHours(3), Action = "open", Filled = false, RejectReason = "margin insufficient" },
                new ExecutedTrade { TimeUtc = T0.AddHours(4), Action = "Close", Filled = true, RealizedPnl = 20m },
            };
            var income = new[]
            {
                new IncomeRecord { TimeUtc = T0.AddHours(4), Type = IncomeType.RealizedPnl, Amount = 15m },
                new IncomeRecord { TimeUtc = T0.AddHours(4), Type = IncomeType.Commission, Amount = -1m },
                new IncomeRecord { TimeUtc = T0.AddHours(5), Type = IncomeType.Funding, Amount = -0.5m },
            };

            // Realized P&L is 15 from the income records, not 20 from the fills. Net after costs
            // is 15 - 1 - 0.5 = 13.5. One of the three opens filled, giving 33.3. The linked fill
            // at 101 against the signal's entry of 100 gives 1.0% slippage.
            var b = AnalyticsService.BinanceSummary(fills, income, new[] { signal });
            Assert.Equal(15m, b.RealizedPnl);
            Assert.Equal(13.5m, b.NetAfterCosts);
            Assert.Equal(33.3, b.ExecutionSuccessPct);
            Assert.Equal(1.0, b.AverageEntrySlippagePct);
            // Without income records, realized P&L falls back to the fills' 20.
            Assert.Equal(20m, AnalyticsService.BinanceSummary(fills, null, new[] { signal }).RealizedPnl);

            var f = AnalyticsService.Funnel(new[] { signal }, fills, b);
            Assert.Equal(3, f.SentToBinance);
            Assert.Equal(1, f.Filled);
            Assert.Equal(1, f.Closed);
            // The three opens count as sent. The two rejections group into one reason despite the
            // different letter case in Action and RejectReason.
            Assert.Equal("2 margin insufficient", f.RejectedBreakdown);
        }
    }
}
