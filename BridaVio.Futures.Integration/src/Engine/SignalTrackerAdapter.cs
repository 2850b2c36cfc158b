/*
 * Implements ISignalTracker by forwarding each call to a delegate on RenlevexIntegrationBindings,
 * looked up per call through B and RequireDelegate, and returning its task unchanged. Most members
 * pass their arguments through unchecked, but the two purge members first reject null options or
 * null candidate ids. The adapter holds no signal state itself, so loading, saving, previewing and
 * purging all act on whatever the bound delegates manage.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Advisory;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.Engine
{
    public sealed class SignalTrackerAdapter : ISignalTracker
    {
        private readonly RenlevexIntegrationBindings _bindings;
        /// <summary>
        /// Chains with null bindings, resolved by Require on each use of B.
        /// </summary>
        public SignalTrackerAdapter(): this(null)
        {
        }

        public SignalTrackerAdapter(RenlevexIntegrationBindings bindings)
        {
            _bindings = bindings;
        }

        private RenlevexIntegrationBindings B
        {
            get { return RenlevexIntegrationBindings.Require(_bindings); }
        }

        public Task<IReadOnlyList<AdvisorySignal>> GetAllSignalsAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetAllSignalsAsync, "GetAllSignalsAsync")();
        }

        public Task<IReadOnlyList<AdvisorySignal>> GetSignalsForLastHoursAsync(int hours)
        {
            // hours is not validated here; zero or negative values reach the delegate as given.
            return RenlevexIntegrationBindings.RequireDelegate(B.GetSignalsForLastHoursAsync, "GetSignalsForLastHoursAsync")(hours);
        }

        public Task<AdvisorySignal> GetActiveSignalAsync(string symbol, string timeframe)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetActiveSignalAsync, "GetActiveSignalAsync")(symbol, timeframe);
        }

        public Task<AdvisorySignal> GetSignalAsync(Guid id)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetSignalAsync, "GetSignalAsync")(id);
        }

        public Task ExportSignalsCsvAsync(string path, TimeSpan interval)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.ExportSignalsCsvAsync, "ExportSignalsCsvAsync")(path, interval);
        }

        public Task LoadAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.LoadSignalsAsync, "LoadSignalsAsync")();
        }

        public Task SaveAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.SaveSignalsAsync, "SaveSignalsAsync")();
        }

        public Task<SignalPurgePreview> PreviewPurgeAsync(SignalPurgeOptions options)
        {
            // The null check runs before B is read, so a null argument raises
            // ArgumentNullException synchronously even when the bindings cannot be resolved.
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            return RenlevexIntegrationBindings.RequireDelegate(
                B.PreviewSignalPurgeAsync,
                "PreviewSignalPurgeAsync")(options);
        }

        /// <summary>
        /// The candidate ids and approvedTotal are forwarded without this adapter checking that
        /// they agree with each other or with an earlier preview, and approvedTotal may be any int.
        /// </summary>
        public Task<SignalPurgeResult> PurgeAsync(
            SignalPurgeOptions options,
            IReadOnlyCollection<Guid> approvedCandidateIds,
            int approvedTotal)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            if (approvedCandidateIds == null)
            {
                throw new ArgumentNullException("approvedCandidateIds");
            }

            return RenlevexIntegrationBindings.RequireDelegate(
                B.PurgeSignalsAsync,
                "PurgeSignalsAsync")(options, approvedCandidateIds, approvedTotal);
        }
    }
}
