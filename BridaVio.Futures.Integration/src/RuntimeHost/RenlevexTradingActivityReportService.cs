/*
 * Builds a plain-text report of the last seven days of trading activity and emails it. RunAsync
 * first requires seven data delegates on the bindings object to be set. It then fetches each data
 * set over one shared from/to window and hands them all to BuildReport, which writes fixed
 * sections and skips the body of any section whose source object is null. The text is sent to the
 * license user's email address, and then a second copy, prefixed with that address, goes to a
 * fixed recipient. Cancellation is checked before each fetch and send, and nothing is sent when no
 * address is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using MeldaNo.Logger;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    public sealed class RenlevexTradingActivityReportService : IRenlevexTradingActivityReportService
    {
        /// <summary>
        /// Delegates that supply the report data; RunAsync requires seven of them to be non-null
        /// before it fetches anything.
        /// </summary>
        private readonly RenlevexIntegrationBindings _bindings;
        /// <summary>
        /// Supplies the recipient address through BridaVioUser.UserEmail and is passed to both mail
        /// calls.
        /// </summary>
        private readonly TBridaVioLicenseManager _licenseManager;
        /// <summary>
        /// Printed in the report header; it is not validated, and a null value concatenates as an
        /// empty string.
        /// </summary>
        private readonly string _currentVersion;

        /// <summary>
        /// Only bindings and licenseManager are rejected when null; currentVersion is stored as
        /// given.
        /// </summary>
        public RenlevexTradingActivityReportService(
            RenlevexIntegrationBindings bindings,
            TBridaVioLicenseManager licenseManager,
            string currentVersion)
        {
            if (bindings == null) throw new ArgumentNullException(nameof(bindings));
            if (licenseManager == null) throw new ArgumentNullException(nameof(licenseManager));

            _bindings = bindings;
            _licenseManager = licenseManager;
            _currentVersion = currentVersion;
        }

        public async Task RunAsync(CancellationToken ct)
        {
            // Stops before anything is logged or fetched if cancellation was already requested.
            ct.ThrowIfCancellationRequested();

            // Both bounds derive from a single UtcNow read, so every windowed query below gets
            // identical bounds: fromUtc is exactly 168 hours before toUtc.
            DateTime toUtc = DateTime.UtcNow;
            DateTime fromUtc = toUtc.AddDays(-7);

            TLogger.mLog(
                "[TradingReport] Starting 7-day trading activity report. From="
                + fromUtc.ToString("yyyy-MM-dd HH:mm:ss")
                + " UTC To="
                + toUtc.ToString("yyyy-MM-dd HH:mm:ss")
                + " UTC.");

            // All bindings are checked before any await, so a missing one throws
            // InvalidOperationException without partial data having been fetched.
            if (_bindings.GetBinanceSummaryAsync == null)
                throw new InvalidOperationException("GetBinanceSummaryAsync binding is not configured.");
            if (_bindings.GeneratePerformanceSummaryAsync == null)
                throw new InvalidOperationException("GeneratePerformanceSummaryAsync binding is not configured.");
            if (_bindings.GetReconciliationFunnelAsync == null)
                throw new InvalidOperationException("GetReconciliationFunnelAsync binding is not configured.");
            if (_bindings.GetPortfolioSummaryAsync == null)
                throw new InvalidOperationException("GetPortfolioSummaryAsync binding is not configured.");
            if (_bindings.GetOpenPositionsAsync == null)
                throw new InvalidOperationException("GetOpenPositionsAsync binding is not configured.");
            if (_bindings.GetClosedPositionsAsync == null)
                throw new InvalidOperationException("GetClosedPositionsAsync binding is not configured.");
            if (_bindings.GetExecutedTradesAsync == null)
                throw new InvalidOperationException("GetExecutedTradesAsync binding is not configured.");

            // The token is checked between awaits, not passed into the bindings, so a running
            // fetch completes and cancellation takes effect at the next check.
            ct.ThrowIfCancellationRequested();

            // A null result is tolerated: BuildSubject treats it as a net of zero and BuildReport
            // prints the section heading with no figures.
            BinanceSummary binance =
                await _bindings.GetBinanceSummaryAsync(fromUtc, toUtc);

            ct.ThrowIfCancellationRequested();

            // The performance figures are requested in the Bot perspective mode for the same
            // seven-day window.
            PerformanceSummary performance =
                await _bindings.GeneratePerformanceSummaryAsync(
                        fromUtc,
                        toUtc,
                        BridaVio.Futures.Core.Enums.PerspectiveMode.Bot);

            ct.ThrowIfCancellationRequested();

            ReconciliationFunnel funnel =
                await _bindings.GetReconciliationFunnelAsync(fromUtc, toUtc);

            ct.ThrowIfCancellationRequested();

            // Takes no window: the portfolio is the current account state rather than a seven-day
            // figure.
            PortfolioSummary portfolio =
                await _bindings.GetPortfolioSummaryAsync();

            ct.ThrowIfCancellationRequested();

            // A null list becomes an empty list so BuildReport can read Count and enumerate
            // without null checks; the summary objects above are not replaced and are null-checked
            // inside BuildReport instead.
            IReadOnlyList<FuturesPosition> openPositions =
                await _bindings.GetOpenPositionsAsync()
                ?? new List<FuturesPosition>();

            ct.ThrowIfCancellationRequested();

            IReadOnlyList<FuturesPosition> closedPositions =
                await _bindings.GetClosedPositionsAsync(fromUtc, toUtc)
                ?? new List<FuturesPosition>();

            ct.ThrowIfCancellationRequested();

            IReadOnlyList<ExecutedTrade> executions =
                await _bindings.GetExecutedTradesAsync(fromUtc, toUtc)
                ?? new List<ExecutedTrade>();

            ct.ThrowIfCancellationRequested();

            string report = BuildReport(
                fromUtc,
                toUtc,
                binance,
                performance,
                funnel,
                portfolio,
                openPositions,
                closedPositions,
                executions);

            // A blank report ends the run before any email is sent.
            if (string.IsNullOrWhiteSpace(report))
            {
                TLogger.mLog("[TradingReport] Report body is empty. Email was not sent.");
                return;
            }

            string subject = BuildSubject(binance);

            // A missing user object yields a null address, which the next check treats the same as
            // a blank one.
            string customerEmail =
                _licenseManager.BridaVioUser != null
                ? _licenseManager.BridaVioUser.UserEmail
                : null;

            // Without an address the report is discarded: neither the customer email nor the copy
            // is sent.
            if (string.IsNullOrWhiteSpace(customerEmail))
            {
                TLogger.mLog("[TradingReport] Customer email is not available. Report was generated but cannot be delivered.");
                return;
            }

            ct.ThrowIfCancellationRequested();

            // The customer email is awaited first; if it throws, the run ends and the copy below
            // is not sent.
            await GallaVia.TMailService.mSendEmailAlert(
                _licenseManager,
                subject,
                report,
                customerEmail);

            TLogger.mLog("[TradingReport] Customer report sent to registered email address.");

            ct.ThrowIfCancellationRequested();

            // The copy body is a "Received From:" line with the customer address, a blank line,
            // then the unchanged report text.
            string performanceCopyBody =
                "Received From:        "
                + customerEmail
                + Environment.NewLine
                + Environment.NewLine
                + report;

            // The copy's subject appends " - from:[address]" to the customer subject so copies
            // from different users can be told apart.
            await GallaVia.TMailService.mSendEmailAlert(
                _licenseManager,
                subject + " - from:[" + customerEmail + "]",
                performanceCopyBody,
                "performance@vendor.example");

            TLogger.mLog("[TradingReport] RENLEVEX performance copy sent.");
            TLogger.mLog("[TradingReport] 7-day trading activity report completed.");
        }

        /// <summary>
        /// Puts the Binance net-after-costs figure in the subject; a null summary shows as "Net
        /// +0.00 USDT".
        /// </summary>
        private string BuildSubject(BinanceSummary binance)
        {
            decimal net =
                binance == null
                ? 0.0m
                : binance.NetAfterCosts;

            // ToString already adds "-" for negatives, so only "+" is added, zero included:
            // -12.346 gives "Net -12.35 USDT" and 4 gives "Net +4.00 USDT".
            string sign = net >= 0.0m ? "+" : "";

            return "[RENLEVEX FUTURES] 7-Day Trading Activity Report | Net "
                   + sign
                   + net.ToString("0.00")
                   + " USDT";
        }

        /// <summary>
        /// Writes the sections in a fixed order: account, Binance, trading, optional direction,
        /// signals, positions, optional open-position list, then fixed disclaimer text. The three
        /// lists must be non-null (RunAsync ensures this), while the four summary objects may be
        /// null, in which case their heading is written with no body lines.
        /// </summary>
        private string BuildReport(
            DateTime fromUtc,
            DateTime toUtc,
            BinanceSummary binance,
            PerformanceSummary performance,
            ReconciliationFunnel funnel,
            PortfolioSummary portfolio,
            IReadOnlyList<FuturesPosition> openPositions,
            IReadOnlyList<FuturesPosition> closedPositions,
            IReadOnlyList<ExecutedTrade> executions)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("RENLEVEX FUTURES — 7-DAY TRADING ACTIVITY REPORT");
            sb.AppendLine();
            sb.AppendLine("Period:         "
                          + fromUtc.ToString("yyyy-MM-dd HH:mm")
                          + " UTC -> "
                          + toUtc.ToString("yyyy-MM-dd HH:mm")
                          + " UTC");
            sb.AppendLine("RENLEVEX Version:    " + _currentVersion);
            sb.AppendLine();

            sb.AppendLine("==================================================");
            sb.AppendLine("ACCOUNT STATUS");
            sb.AppendLine("==================================================");

            if (portfolio != null)
            {
                sb.AppendLine("Wallet Balance:       " + portfolio.WalletBalance.ToString("0.00") + " USDT");
                sb.AppendLine("Equity:               " + portfolio.Equity.ToString("0.00") + " USDT");
                sb.AppendLine("Available Balance:    " + portfolio.Available.ToString("0.00") + " USDT");
                sb.AppendLine("Unrealized PnL:       " + Signed(portfolio.UnrealizedPnl) + " USDT");
                sb.AppendLine("Margin Used:          " + portfolio.MarginUsed.ToString("0.00") + " USDT");
                sb.AppendLine("Margin Ratio:         " + portfolio.MarginRatioPct.ToString("0.00") + " %");
                sb.AppendLine("Open Notional:        " + portfolio.OpenNotional.ToString("0.00") + " USDT");
                sb.AppendLine("Effective Exposure:   " + portfolio.EffectiveExposure.ToString("0.00") + "x");
            }

            // Taken from the open-positions list rather than the portfolio, so this line appears
            // even when portfolio is null.
            sb.AppendLine("Open Positions:        " + openPositions.Count.ToString());
            sb.AppendLine();

            sb.AppendLine("==================================================");
            sb.AppendLine("7-DAY BINANCE PERFORMANCE");
            sb.AppendLine("==================================================");

            if (binance != null)
            {
                sb.AppendLine("Closed Trades:        " + binance.ClosedTrades.ToString());
                sb.AppendLine("Winning Trades:       " + binance.Wins.ToString());
                sb.AppendLine("Losing Trades:        " + binance.Losses.ToString());
                sb.AppendLine("Realized PnL:         " + Signed(binance.RealizedPnl) + " USDT");
                sb.AppendLine("Net After Costs:      " + Signed(binance.NetAfterCosts) + " USDT");
                sb.AppendLine("Orders Sent:          " + binance.OrdersSent.ToString());
                sb.AppendLine("Orders Filled:        " + binance.OrdersFilled.ToString());
                sb.AppendLine("Execution Success:    " + binance.ExecutionSuccessPct.ToString("0.00") + " %");
                sb.AppendLine("Signal to Execution:  " + binance.SignalToExecutionPct.ToString("0.00") + " %");
            }

            sb.AppendLine();

            sb.AppendLine("==================================================");
            sb.AppendLine("RENLEVEX TRADING PERFORMANCE");
            sb.AppendLine("==================================================");

            if (performance != null)
            {
                sb.AppendLine("Total Trades:         " + performance.TotalTrades.ToString());
                sb.AppendLine("Wins:                 " + performance.Wins.ToString());
                sb.AppendLine("Losses:               " + performance.Losses.ToString());
                sb.AppendLine("Win Rate:             " + performance.WinRatePct.ToString("0.00") + " %");
                sb.AppendLine("Net Realized PnL:     " + Signed(performance.NetRealizedPnl) + " USDT");
                sb.AppendLine("ROI:                  " + performance.RoiPct.ToString("0.00") + " %");
                sb.AppendLine("Profit Factor:        " + FormatDouble(performance.ProfitFactor));
                sb.AppendLine("Expectancy:           " + Signed(performance.Expectancy) + " USDT");
                sb.AppendLine("Average Win:          " + Signed(performance.AverageWin) + " USDT");
                sb.AppendLine("Average Loss:         " + Signed(performance.AverageLoss) + " USDT");
                sb.AppendLine("Largest Win:          " + Signed(performance.LargestWin) + " USDT");
                sb.AppendLine("Largest Loss:         " + Signed(performance.LargestLoss) + " USDT");
                sb.AppendLine("Max Drawdown:         " + performance.MaxDrawdownPct.ToString("0.00") + " %");
                sb.AppendLine("Average Duration:     " + FormatDuration(performance.AverageDuration));
                sb.AppendLine("Max Consecutive Wins: " + performance.MaxConsecutiveWins.ToString());
                sb.AppendLine("Max Consecutive Loss: " + performance.MaxConsecutiveLosses.ToString());
            }

            sb.AppendLine();

            // The whole direction section, heading included, is left out when there is no
            // performance data or no per-direction entries.
            if (performance != null && performance.ByDirection != null && performance.ByDirection.Count > 0)
            {
                sb.AppendLine("==================================================");
                sb.AppendLine("DIRECTION PERFORMANCE");
                sb.AppendLine("==================================================");

                // Only the first Long and first Short entries are used; any further entries or
                // other sides are not printed.
                DirectionSummary longSummary =
                    performance.ByDirection.FirstOrDefault(
                        x => x.Direction == BridaVio.Futures.Core.Enums.FuturesSide.Long);

                DirectionSummary shortSummary =
                    performance.ByDirection.FirstOrDefault(
                        x => x.Direction == BridaVio.Futures.Core.Enums.FuturesSide.Short);

                if (longSummary != null)
                {
                    sb.AppendLine("LONG");
                    sb.AppendLine("  Trades:              " + longSummary.Trades.ToString());
                    sb.AppendLine("  Wins:                " + longSummary.Wins.ToString());
                    sb.AppendLine("  Losses:              " + longSummary.Losses.ToString());
                    sb.AppendLine("  Win Rate:            " + longSummary.WinRatePct.ToString("0.00") + " %");
                    sb.AppendLine("  PnL:                 " + Signed(longSummary.Pnl) + " USDT");
                    sb.AppendLine();
                }

                if (shortSummary != null)
                {
                    sb.AppendLine("SHORT");
                    sb.AppendLine("  Trades:              " + shortSummary.Trades.ToString());
                    sb.AppendLine("  Wins:                " + shortSummary.Wins.ToString());
                    sb.AppendLine("  Losses:              " + shortSummary.Losses.ToString());
                    sb.AppendLine("  Win Rate:            " + shortSummary.WinRatePct.ToString("0.00") + " %");
                    sb.AppendLine("  PnL:                 " + Signed(shortSummary.Pnl) + " USDT");
                    sb.AppendLine();
                }
            }

            sb.AppendLine("==================================================");
            sb.AppendLine("SIGNAL & EXECUTION ACTIVITY");
            sb.AppendLine("==================================================");

            if (funnel != null)
            {
                sb.AppendLine("Signals Generated:    " + funnel.Signals.ToString());
                sb.AppendLine("Gate Passed:          " + funnel.GatePass.ToString());
                sb.AppendLine("Sent to Binance:      " + funnel.SentToBinance.ToString());
                sb.AppendLine("Filled:               " + funnel.Filled.ToString());
                sb.AppendLine("Closed:               " + funnel.Closed.ToString());
                sb.AppendLine("Not Executed:         " + funnel.Rejected.ToString());

                // The breakdown string is appended as given, under its own heading, only when it
                // has non-blank content.
                if (!string.IsNullOrWhiteSpace(funnel.RejectedBreakdown))
                {
                    sb.AppendLine();
                    sb.AppendLine("Not Executed Breakdown:");
                    sb.AppendLine(funnel.RejectedBreakdown);
                }
            }

            sb.AppendLine();

            sb.AppendLine("==================================================");
            sb.AppendLine("POSITION ACTIVITY");
            sb.AppendLine("==================================================");
            sb.AppendLine("Positions Open Now:    " + openPositions.Count.ToString());
            sb.AppendLine("Positions Closed:      " + closedPositions.Count.ToString());

            // Executions are tallied by Action compared case-insensitively, so "open" and "OPEN"
            // both count; null entries and any other action value count toward neither total.
            int opensInExecutions = 0;
            int closesInExecutions = 0;

            foreach (ExecutedTrade trade in executions)
            {
                if (trade == null)
                    continue;

                if (string.Equals(trade.Action, "Open", StringComparison.OrdinalIgnoreCase))
                    opensInExecutions++;
                else if (string.Equals(trade.Action, "Close", StringComparison.OrdinalIgnoreCase))
                    closesInExecutions++;
            }

            sb.AppendLine("Execution Opens:       " + opensInExecutions.ToString());
            sb.AppendLine("Execution Closes:      " + closesInExecutions.ToString());
            sb.AppendLine();

            // The per-position list appears only when at least one position is open.
            if (openPositions.Count > 0)
            {
                sb.AppendLine("==================================================");
                sb.AppendLine("CURRENT OPEN POSITIONS");
                sb.AppendLine("==================================================");

                foreach (FuturesPosition p in openPositions)
                {
                    if (p == null)
                        continue;

                    // Entry price is shown with two decimals; quantity keeps up to eight decimals
                    // and drops trailing zeros, so 0.00150000 prints as "0.0015" and 2 prints as
                    // "2".
                    sb.AppendLine(
                        p.Symbol
                        + " | "
                        + p.Side.ToString()
                        + " | Entry "
                        + p.EntryPrice.ToString("0.00")
                        + " | Qty "
                        + p.Quantity.ToString("0.########"));
                }

                sb.AppendLine();
            }

            sb.AppendLine("==================================================");
            sb.AppendLine("REPORT INFORMATION");
            sb.AppendLine("==================================================");
            sb.AppendLine("This report summarizes automated trading activity recorded by RENLEVEX Futures and Binance during the reporting period.");
            sb.AppendLine();
            sb.AppendLine("Realized results are based on completed activity. Open positions and unrealized results may change after this report is generated.");
            sb.AppendLine();
            sb.AppendLine("Automated trading, futures and leveraged products involve risk and may result in losses.");
            sb.AppendLine();
            sb.AppendLine("This report is provided for account activity, performance monitoring and support purposes. It does not constitute investment advice.");

            return sb.ToString();
        }

        /// <summary>
        /// Adds an explicit "+" to non-negative values and rounds to two decimals in the current
        /// culture: 3.5 gives "+3.50", -2.1 gives "-2.10", 0 gives "+0.00".
        /// </summary>
        private static string Signed(decimal value)
        {
            return (value >= 0.0m ? "+" : "") + value.ToString("0.00");
        }

        /// <summary>
        /// Used for the profit factor: infinities print as "∞" or "-∞", NaN prints as "0.00", and
        /// other values get two decimals.
        /// </summary>
        private static string FormatDouble(double value)
        {
            if (double.IsPositiveInfinity(value)) return "∞";
            if (double.IsNegativeInfinity(value)) return "-∞";
            if (double.IsNaN(value)) return "0.00";
            return value.ToString("0.00");
        }

        /// <summary>
        /// Picks the largest unit that reaches one: 36 hours gives TotalDays 1.5, so "1.5 days"; 90
        /// minutes gives "1.5 hours"; 59.6 minutes rounds to "60 minutes". Zero and negative
        /// durations fall through to the minutes branch.
        /// </summary>
        private static string FormatDuration(TimeSpan value)
        {
            if (value.TotalDays >= 1.0)
                return value.TotalDays.ToString("0.0") + " days";

            if (value.TotalHours >= 1.0)
                return value.TotalHours.ToString("0.0") + " hours";

            return value.TotalMinutes.ToString("0") + " minutes";
        }
    }
}
