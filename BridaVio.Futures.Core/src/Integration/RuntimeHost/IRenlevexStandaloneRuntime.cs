/*
 * Disposable standalone runtime exposing whether new trades are allowed, whether bootstrap and
 * trading runtime are initialized, and its message channel processor, performance cycle and
 * statement scheduler. Setup is split into general, bootstrap and trading-runtime initialization,
 * with license monitoring and performance accounting activated separately.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Core.Scheduling;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    public interface IRenlevexStandaloneRuntime : IDisposable
    {
        bool AllowNewTrades { get; }
        bool BootstrapInitialized { get; }
        IRenlevexMessageChannelService MessageChannelProcessor { get; }
        IRenlevexPerformanceCycle PerformanceCycle { get; }
        RenlevexPerformanceStatementScheduler PerformanceScheduler { get; }
        bool TradingRuntimeInitialized { get; }

        Task ActivateLicenseMonitoringAsync(string password, bool appIsRestarting, CancellationToken cancellationToken);
        /// <summary>
        /// Takes a fee percent, an optional customer name and an optional token, and returns the
        /// resulting performance account.
        /// </summary>
        Task<RenlevexPerformanceAccount> ActivatePerformanceAccountingAsync(decimal performanceFeePercent, string? customerName = null, CancellationToken cancellationToken = default);
        Task InitializeAsync();
        Task InitializeBootstrapAsync();
        Task InitializeTradingRuntimeAsync(CancellationToken cancellationToken = default, IApplicationLogService? log = null);
        Task InitializeTradingRuntimeAsyncOld2();
    }
}
