/*
 * Implements IRenlevexCommandService by forwarding each command to a delegate on
 * RenlevexIntegrationBindings, resolved per call through B and RequireDelegate. The task-returning
 * members pass their arguments straight through and return the delegate's task. The three Open
 * methods work differently. They use an optional bound action when one is set and otherwise launch
 * a fixed web page through the operating system shell, so a missing binding there is not an error.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.Engine
{
    public sealed class RenlevexCommandServiceAdapter : IRenlevexCommandService
    {
        private readonly RenlevexIntegrationBindings _bindings;
        /// <summary>
        /// Chains with null bindings, which reach Require on each access of B.
        /// </summary>
        public RenlevexCommandServiceAdapter(): this(null)
        {
        }

        public RenlevexCommandServiceAdapter(RenlevexIntegrationBindings bindings)
        {
            _bindings = bindings;
        }

        private RenlevexIntegrationBindings B
        {
            get { return RenlevexIntegrationBindings.Require(_bindings); }
        }

        public Task<TradingCycleResult> RunFuturesAnalysisAsync()
        {
            // The interface takes no token, so the analysis is started with CancellationToken.None
            // and cannot be cancelled through this path; RenlevexTradingEngineAdapter calls the
            // same binding with a caller-supplied token.
            return RenlevexIntegrationBindings
                .RequireDelegate(B.RunFuturesAnalysisAsync, "RunFuturesAnalysisAsync")(System.Threading.CancellationToken.None);
        }

        public Task<ManualOrderResult> BuyNowAsync(ManualOrderRequest request)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.BuyNowAsync, "BuyNowAsync")(request);
        }

        public Task<ManualOrderResult> SellNowAsync(ManualOrderRequest request)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.SellNowAsync, "SellNowAsync")(request);
        }

        public Task<ManualOrderResult> ExecuteManualFutureAsync(ManualOrderRequest request)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.ExecuteManualFutureAsync, "ExecuteManualFutureAsync")(request);
        }

        public Task<BinanceSummary> GetBinanceSummaryAsync()
        {
            // Takes no date range and maps to GetCurrentBinanceSummaryAsync, not the ranged
            // GetBinanceSummaryAsync binding that the trading service adapter uses.
            return RenlevexIntegrationBindings.RequireDelegate(B.GetCurrentBinanceSummaryAsync, "GetCurrentBinanceSummaryAsync")();
        }

        public Task<PerformanceSummary> GeneratePerformanceSummaryAsync(
            DateTime fromUtc,
            DateTime toUtc,
            PerspectiveMode perspective)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GeneratePerformanceSummaryAsync, "GeneratePerformanceSummaryAsync")(
                fromUtc,
                toUtc,
                perspective);
        }

        public Task<ReconciliationFunnel> GetReconciliationFunnelAsync(DateTime fromUtc, DateTime toUtc)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetReconciliationFunnelAsync, "GetReconciliationFunnelAsync")(fromUtc, toUtc);
        }

        public Task<int> RebuildSignalsAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.RebuildSignalsAsync, "RebuildSignalsAsync")();
        }

        public Task<HistoricalRepairResult> RepairFuturesHistoryAsync(DateTime fromUtc, DateTime toUtc)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.RepairFuturesHistoryAsync, "RepairFuturesHistoryAsync")(fromUtc, toUtc);
        }

        public void OpenBinanceDashboard()
        {
            // B is evaluated twice here, so Require runs once for the check and again for the
            // call.
            if (B.OpenBinanceDashboard != null)
            {
                B.OpenBinanceDashboard();
                return;
            }

            // UseShellExecute must be true for a web address to open in the default browser; with
            // it false, Process.Start would try to run the address as an executable.
            Process.Start(new ProcessStartInfo("https://www.binance.com/en/futures/BTCUSDT") { UseShellExecute = true });
        }

        public void OpenBinanceNews()
        {
            if (B.OpenBinanceNews != null)
            {
                B.OpenBinanceNews();
                return;
            }

            Process.Start(new ProcessStartInfo("https://www.binance.com/en-AE/square/news/all") { UseShellExecute = true });
        }

        public void OpenBridaVioWeb()
        {
            if (B.OpenBridaVioWeb != null)
            {
                B.OpenBridaVioWeb();
                return;
            }

            Process.Start(new ProcessStartInfo("https://www.bridavio.example") { UseShellExecute = true });
        }
    }
}
