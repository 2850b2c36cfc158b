/*
 * Reads tracked advisory signals in four ways: all of them, those from the last given number of
 * hours, the active one for a symbol and timeframe, or one by id. It exports signals to CSV with
 * an interval, persists through load and save, and purges.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface ISignalTracker
    {
        Task<IReadOnlyList<AdvisorySignal>> GetAllSignalsAsync();
        
        Task<IReadOnlyList<AdvisorySignal>> GetSignalsForLastHoursAsync(int hours);
        
        Task<AdvisorySignal?> GetActiveSignalAsync(string symbol, string timeframe);
        
        Task<AdvisorySignal?> GetSignalAsync(Guid id);
        
        Task ExportSignalsCsvAsync(string path, TimeSpan interval);
        
        Task LoadAsync();

        Task SaveAsync();

        Task<BridaVio.Advisory.SignalPurgePreview> PreviewPurgeAsync(BridaVio.Advisory.SignalPurgeOptions options);

        /// <summary>
        /// Besides the purge options, takes a set of approved candidate ids and an approved total
        /// that the caller must supply; PreviewPurgeAsync takes the same options type.
        /// </summary>
        Task<BridaVio.Advisory.SignalPurgeResult> PurgeAsync(
            BridaVio.Advisory.SignalPurgeOptions options,
            IReadOnlyCollection<Guid> approvedCandidateIds,
            int approvedTotal);
    }
}
