/*
 * Updates the fee, reads the account and starts activation for the performance account through the
 * injected standalone runtime. Reads and fee changes go straight to the runtime's account store
 * through Load and Save, while activation is passed to the runtime unchanged. The fee and read
 * methods do their work synchronously and return already completed tasks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Integration.RuntimeHost;

namespace BridaVio.Futures.Integration.Performance
{
    /// <summary>
    /// Performance-account-only fee management.
    /// </summary>
    public sealed class RenlevexPerformanceManagementService : IRenlevexPerformanceManagementService
    {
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
            cancellationToken.ThrowIfCancellationRequested();

            if (performanceFee < 0m || performanceFee > 100m)
                throw new ArgumentOutOfRangeException(
                    nameof(performanceFee),
                    "Performance fee must be between 0 and 100.");

            var account = _runtime.PerformanceAccountStore.Load();
            // When no account is stored the result is null rather than an exception, so callers
            // must check for null before using it.
            if (account == null)
                return Task.FromResult<RenlevexPerformanceAccount>(null);

            // An unchanged fee returns the loaded account without writing the file.
            if (account.PerformanceFeePercent == performanceFee)
                return Task.FromResult(account);

            var oldFee = account.PerformanceFeePercent;
            account.PerformanceFeePercent = performanceFee;

            // If Save throws, the in-memory fee is restored before rethrowing, so the object keeps
            // the fee that was last stored rather than one that was never written.
            try
            {
                _runtime.PerformanceAccountStore.Save(account);
            }
            catch
            {
                account.PerformanceFeePercent = oldFee;
                throw;
            }

            return Task.FromResult(account);
        }

        public Task<RenlevexPerformanceAccount> GetPerformanceAccountAsync(
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (_runtime.PerformanceAccountStore == null)
                throw new InvalidOperationException("Performance account store is not initialized.");

            // Only read the persisted PERFORMANCE account.
            var account = _runtime.PerformanceAccountStore.Load();

            return Task.FromResult(account);
        }

        public Task<RenlevexPerformanceAccount> ActivatePerformanceAccountingAsync(
            decimal performanceFeePercent,
            string customerName,
            CancellationToken cancellationToken = default)
        {
            // Passed to the runtime as is; no range check or cancellation check happens here.
            return _runtime.ActivatePerformanceAccountingAsync(
                performanceFeePercent,
                customerName,
                cancellationToken);
        }
    }
}
