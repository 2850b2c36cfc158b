/*
 * Contract for reading open futures positions, closed positions and executed trades within a
 * from/to range, summarising performance for a dashboard, exporting positions to a CSV path, and
 * persisting tracker state through paired save and load calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface IPositionTracker
    {
        Task<IReadOnlyList<FuturesPosition>> GetOpenPositionsAsync();

        Task<IReadOnlyList<FuturesPosition>> GetClosedPositionsAsync(DateTime fromUtc, DateTime toUtc);

        Task<IReadOnlyList<ExecutedTrade>> GetExecutedTradesAsync(DateTime fromUtc, DateTime toUtc);

        Task<PerformanceSummary> GenerateDashboardAsync();

        Task ExportPositionsCsvAsync(string path);

        Task SaveAsync();

        Task LoadAsync();
    }
}
