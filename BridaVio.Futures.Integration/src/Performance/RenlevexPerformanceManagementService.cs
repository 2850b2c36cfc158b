/*
 * Exposes the performance account and the fee agreement to callers by delegating to the shared
 * standalone runtime. Account reads go to the runtime's account store, and activation is forwarded
 * to the runtime unchanged. The active agreement is taken from a freshly refreshed compliance
 * status. Fee updates always throw, so the fee can only come from the agreement.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Integration.RuntimeHost;

namespace BridaVio.Futures.Integration.Performance
{
    public sealed class RenlevexPerformanceManagementService : IRenlevexPerformanceManagementService
    {
        /// <summary>
        /// Required at construction and holds the account store and compliance manager read below;
        /// this class keeps no other state.
        /// </summary>
        private readonly RenlevexStandaloneRuntime _runtime;

        public RenlevexPerformanceManagementService(RenlevexStandaloneRuntime runtime)
        {
            if (runtime == null)
                throw new ArgumentNullException(nameof(runtime));

            _runtime = runtime;
        }

        public Task<RenlevexPerformanceAccount> UpdatePerformanceFeeAsync(
            decimal performanceFee,
            CancellationToken cancellationToken = default)
        {
            // Cancellation is checked before the refusal, so a cancelled caller gets
            // OperationCanceledException rather than InvalidOperationException.
            cancellationToken.ThrowIfCancellationRequested();

            cancellationToken.ThrowIfCancellationRequested();

            throw new InvalidOperationException(
                "Performance fee changes are not permitted locally. The fee is controlled by the signed RENLEVEX HWM agreement.");
        }

        public Task<RenlevexPerformanceAccount> GetPerformanceAccountAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The runtime may not have created its store yet, so this check gives a clear error
            // instead of a NullReferenceException on Load.
            if (_runtime.PerformanceAccountStore == null)
                throw new InvalidOperationException("Performance account store is not initialized.");

            var account = _runtime.PerformanceAccountStore.Load();

            return Task.FromResult(account);
        }

        public Task<RenlevexPerformanceAccount> ActivatePerformanceAccountingAsync(
            decimal performanceFeePercent,
            string customerName,
            CancellationToken cancellationToken = default)
        {
            // Validation and persistence of the activation happen inside the runtime, and its task
            // is returned as is.
            return _runtime.ActivatePerformanceAccountingAsync(
                performanceFeePercent,
                customerName,
                cancellationToken);
        }

        public Task<BridaVio.Futures.Core.Models.HwmAgreement> GetActiveHwmAgreementAsync()
        {
            if (_runtime == null || _runtime.ComplianceManager == null)
                return Task.FromResult<BridaVio.Futures.Core.Models.HwmAgreement>(null);

            // Waits synchronously for the refresh to finish and then wraps the result in a
            // completed task; no caller token reaches the refresh.
            var status = _runtime.ComplianceManager.RefreshStatusAsync(default(CancellationToken)).GetAwaiter().GetResult();

            // Null is returned unless the status marks the agreement active and also carries one,
            // so callers must treat null as no agreement.
            if (status == null || !status.hwm_active || status.hwm_agreement == null)
                return Task.FromResult<BridaVio.Futures.Core.Models.HwmAgreement>(null);

            return Task.FromResult(status.hwm_agreement);
        }
    }
}
