/*
 * Declares a store of advisory signals that can be queried by recent hours, by symbol and
 * timeframe, or by id, exported to CSV at an interval, loaded and saved, and purged after an
 * optional preview.
 */
using BridaVio.Futures.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BridaVio.Futures.Core.Interfaces;

public interface ISignalTracker
{
    Task<IReadOnlyList<AdvisorySignal>> GetAllSignalsAsync();
    Task<IReadOnlyList<AdvisorySignal>> GetSignalsForLastHoursAsync(int hours);
    Task<AdvisorySignal> GetActiveSignalAsync(string symbol, string timeframe);
    Task<AdvisorySignal> GetSignalAsync(Guid id);
    Task ExportSignalsCsvAsync(string path, TimeSpan interval);
    Task LoadAsync();
    Task SaveAsync();
    Task<BridaVio.Advisory.SignalPurgePreview> PreviewPurgeAsync(BridaVio.Advisory.SignalPurgeOptions options);
    /// <summary>
    /// Purging takes an explicit set of approved candidate ids and an approved total, besides the
    /// options.
    /// </summary>
    Task<BridaVio.Advisory.SignalPurgeResult> PurgeAsync(BridaVio.Advisory.SignalPurgeOptions options, IReadOnlyCollection<Guid> approvedCandidateIds, int approvedTotal);
}
