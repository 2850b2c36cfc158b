/*
 * Implements IPositionTracker as a pass-through to delegates on RenlevexIntegrationBindings,
 * looked up on every call via the B property and RequireDelegate and invoked with the caller's
 * arguments. The adapter keeps no state of its own beyond the bindings reference. Any ordering
 * between LoadAsync, SaveAsync and the queries is whatever the bound delegates impose.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.Engine
{
    public sealed class PositionTrackerAdapter : IPositionTracker
    {
        private readonly RenlevexIntegrationBindings _bindings;
        /// <summary>
        /// Chains with null bindings, leaving resolution to Require on each use of B.
        /// </summary>
        public PositionTrackerAdapter(): this(null)
        {
        }

        public PositionTrackerAdapter(RenlevexIntegrationBindings bindings)
        {
            _bindings = bindings;
        }

        private RenlevexIntegrationBindings B
        {
            get { return RenlevexIntegrationBindings.Require(_bindings); }
        }

        public Task<IReadOnlyList<FuturesPosition>> GetOpenPositionsAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetOpenPositionsAsync, "GetOpenPositionsAsync")();
        }

        public Task<IReadOnlyList<FuturesPosition>> GetClosedPositionsAsync(DateTime fromUtc, DateTime toUtc)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetClosedPositionsAsync, "GetClosedPositionsAsync")(fromUtc, toUtc);
        }

        public Task<IReadOnlyList<ExecutedTrade>> GetExecutedTradesAsync(DateTime fromUtc, DateTime toUtc)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GetExecutedTradesAsync, "GetExecutedTradesAsync")(fromUtc, toUtc);
        }

        /// <summary>
        /// The interface name differs from the binding it uses: dashboard generation maps to
        /// GeneratePositionDashboardAsync.
        /// </summary>
        public Task<PerformanceSummary> GenerateDashboardAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.GeneratePositionDashboardAsync, "GeneratePositionDashboardAsync")();
        }

        public Task ExportPositionsCsvAsync(string path)
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.ExportPositionsCsvAsync, "ExportPositionsCsvAsync")(path);
        }

        /// <summary>
        /// Maps to SavePositionsAsync; LoadAsync below maps to LoadPositionsAsync in the same way,
        /// so the binding names are not the interface names.
        /// </summary>
        public Task SaveAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.SavePositionsAsync, "SavePositionsAsync")();
        }

        public Task LoadAsync()
        {
            return RenlevexIntegrationBindings.RequireDelegate(B.LoadPositionsAsync, "LoadPositionsAsync")();
        }
    }
}
