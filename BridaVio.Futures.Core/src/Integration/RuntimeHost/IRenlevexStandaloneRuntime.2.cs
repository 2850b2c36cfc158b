/*
 * Declares a standalone runtime host that reports whether bootstrap and trading runtime are
 * initialized and whether new trades are allowed. It exposes the message channel processor,
 * performance cycle and statement scheduler. Its operations cover initialization, license
 * monitoring activation from a password and restart flag, and performance accounting activation
 * from a fee percent.
 */
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Scheduling;
using BridaVio.Futures.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    public interface IRenlevexStandaloneRuntime
    {
        bool AllowNewTrades { get; }

        bool BootstrapInitialized { get; }

        IRenlevexMessageChannelService MessageChannelProcessor { get; }

        IRenlevexPerformanceCycle PerformanceCycle { get; }

        RenlevexPerformanceStatementScheduler PerformanceScheduler { get; }

        bool TradingRuntimeInitialized { get; }

        Task ActivateLicenseMonitoringAsync(
            string password,
            bool appIsRestarting,
            CancellationToken cancellationToken);

        /// <summary>
        /// The customer name and cancellation token are optional, so a caller can pass only the fee
        /// percent.
        /// </summary>
        Task<RenlevexPerformanceAccount> ActivatePerformanceAccountingAsync(
            decimal performanceFeePercent,
            string customerName = null,
            CancellationToken cancellationToken = default);

        void Dispose();

        Task InitializeAsync();

        Task InitializeBootstrapAsync();

        Task InitializeTradingRuntimeAsync(
            CancellationToken cancellationToken = default,
            IApplicationLogService log = null);

        Task InitializeTradingRuntimeAsyncOld2();
    }

}
