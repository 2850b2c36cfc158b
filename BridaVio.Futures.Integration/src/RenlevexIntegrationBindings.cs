/*
 * The one binding table between the new UI's adapters and the RENLEVEX runtime. The runtime's
 * RenlevexStandaloneBindingConfigurator fills Current with delegates onto the live engine; the
 * adapters read it through Require and call each delegate through RequireDelegate, so a call to an
 * operation nobody bound fails with its name instead of a NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Advisory;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration
{
    /// <summary>
    /// Every operation is a public settable delegate with no default, so a new instance has all of
    /// them null, and each one works only after something assigns it. The table holds no logic
    /// beyond the two static guards.
    /// </summary>
    public sealed class RenlevexIntegrationBindings
    {
        /// <summary>
        /// A process-wide static with no locking. Assigning a new table affects later Require calls
        /// made with null, while callers that already hold the previous instance keep using it.
        /// </summary>
        public static RenlevexIntegrationBindings Current { get; set; }

        /// <summary>
        /// An explicitly passed table wins over Current, which lets an adapter be built against its
        /// own instance. Both being null throws InvalidOperationException, so the result is never
        /// null.
        /// </summary>
        public static RenlevexIntegrationBindings Require(RenlevexIntegrationBindings bindings)
        {
            var result = bindings ?? Current;
            if (result == null)
                throw new InvalidOperationException("RENLEVEX integration bindings are not configured. Initialize the trading runtime first.");
            return result;
        }

        /// <summary>
        /// The class constraint admits delegate types. The delegate is returned unchanged so the
        /// caller can check and invoke in one expression. name is used only in the exception
        /// message.
        /// </summary>
        public static T RequireDelegate<T>(T method, string name) where T : class
        {
            if (method == null)
                throw new InvalidOperationException("RENLEVEX binding '" + name + "' is not configured.");
            return method;
        }

        // Trading and Binance.
        public Func<CancellationToken, Task<TradingCycleResult>> RunFuturesAnalysisAsync { get; set; }
        /// <summary>
        /// These four order operations share one request and result signature, so the table cannot
        /// tell them apart by type; each must be bound under its own property.
        /// </summary>
        public Func<ManualOrderRequest, Task<ManualOrderResult>> BuyNowAsync { get; set; }
        public Func<ManualOrderRequest, Task<ManualOrderResult>> SellNowAsync { get; set; }
        public Func<ManualOrderRequest, Task<ManualOrderResult>> ExecuteManualFutureAsync { get; set; }
        public Func<ManualOrderRequest, Task<ManualOrderResult>> PlaceOrderAsync { get; set; }
        public Func<Task<BinanceSummary>> GetCurrentBinanceSummaryAsync { get; set; }
        /// <summary>
        /// The DateTime pairs are passed through as given; neither this table nor Require checks
        /// their order or kind.
        /// </summary>
        public Func<DateTime, DateTime, PerspectiveMode, Task<PerformanceSummary>> GeneratePerformanceSummaryAsync { get; set; }
        public Func<DateTime, DateTime, Task<ReconciliationFunnel>> GetReconciliationFunnelAsync { get; set; }
        public Func<Task<int>> RebuildSignalsAsync { get; set; }
        public Func<Task<int>> RebuildClosedTradesFromFillsAsync { get; set; }
        public Func<DateTime, DateTime, Task<HistoricalRepairResult>> RepairFuturesHistoryAsync { get; set; }
        public Func<Task<bool>> TestConnectionAsync { get; set; }
        public Func<Task<IReadOnlyList<AssetBalance>>> GetBalancesAsync { get; set; }
        public Func<Task<PortfolioSummary>> GetPortfolioSummaryAsync { get; set; }
        public Func<string, Task<decimal>> GetPriceAsync { get; set; }
        public Func<Guid, Task<ManualOrderResult>> ClosePositionAsync { get; set; }
        public Func<DateTime, DateTime, Task<IReadOnlyList<IncomeRecord>>> GetIncomeHistoryAsync { get; set; }
        public Func<DateTime, DateTime, Task<BinanceSummary>> GetBinanceSummaryAsync { get; set; }

        // Positions.
        public Func<Task<IReadOnlyList<FuturesPosition>>> GetOpenPositionsAsync { get; set; }
        public Func<DateTime, DateTime, Task<IReadOnlyList<FuturesPosition>>> GetClosedPositionsAsync { get; set; }
        public Func<DateTime, DateTime, Task<IReadOnlyList<ExecutedTrade>>> GetExecutedTradesAsync { get; set; }
        public Func<Task<PerformanceSummary>> GeneratePositionDashboardAsync { get; set; }
        public Func<string, Task> ExportPositionsCsvAsync { get; set; }
        public Func<Task> SavePositionsAsync { get; set; }
        public Func<Task> LoadPositionsAsync { get; set; }

        // Signals.
        public Func<Task<IReadOnlyList<AdvisorySignal>>> GetAllSignalsAsync { get; set; }
        public Func<int, Task<IReadOnlyList<AdvisorySignal>>> GetSignalsForLastHoursAsync { get; set; }
        public Func<string, string, Task<AdvisorySignal>> GetActiveSignalAsync { get; set; }
        public Func<Guid, Task<AdvisorySignal>> GetSignalAsync { get; set; }
        public Func<string, TimeSpan, Task> ExportSignalsCsvAsync { get; set; }
        public Func<Task> LoadSignalsAsync { get; set; }
        public Func<Task> SaveSignalsAsync { get; set; }
        public Func<SignalPurgeOptions, Task<SignalPurgePreview>> PreviewSignalPurgeAsync { get; set; }
        public Func<SignalPurgeOptions, IReadOnlyCollection<Guid>, int, Task<SignalPurgeResult>> PurgeSignalsAsync { get; set; }

        // Browser links.
        public Action OpenBinanceDashboard { get; set; }
        /// <summary>
        /// These are plain Actions, so the caller gets no result or task back and cannot learn from
        /// the table whether the link opened.
        /// </summary>
        public Action OpenBinanceNews { get; set; }
        public Action OpenBridaVioWeb { get; set; }

        // Licence.
        public Func<Task<LicenseInfo>> GetLicenseInfoAsync { get; set; }
        public Func<Task<IReadOnlyList<LicensePackage>>> GetPackagesAsync { get; set; }
        public Func<string, string, Task<LicenseInfo>> LoadLicenseFileAsync { get; set; }
        public Func<string, Task<bool>> RequestLicenseAsync { get; set; }
        public Func<string, string, Task<bool>> LoginAsync { get; set; }

        // Profile.
        public Func<Task<UserProfile>> GetProfileAsync { get; set; }
        public Func<UserProfile, Task> SaveProfileAsync { get; set; }
        public Func<string, string, Task<bool>> ChangePasswordAsync { get; set; }
        public Func<Task<BinanceCredentialsInfo>> GetCredentialsInfoAsync { get; set; }
        public Func<string, string, Task> UpdateBinanceKeysAsync { get; set; }
        public Func<string, Task<bool>> VerifyPasswordAsync { get; set; }

        // Updates.
        public Func<Task<UpdateInfo>> CheckForUpdatesAsync { get; set; }
        /// <summary>
        /// Any bound method receives the caller's IProgress&lt;int&gt; unchanged; the table adds no
        /// reporting or null handling of its own.
        /// </summary>
        public Func<UpdateInfo, IProgress<int>, Task> DownloadAndInstallAsync { get; set; }
        public Func<Task<IReadOnlyList<KeyValuePair<string, DateTime>>>> GetUpdateHistoryAsync { get; set; }
    }
}
