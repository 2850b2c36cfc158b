/*
 * Stores advisory signals, with paged querying, lookup by Guid that may return null, overall
 * counts, and a bulk upsert of many signals that returns an int.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface ISignalStore
    {
        Task<PagedResult<AdvisorySignal>> QueryAsync(SignalQuery query);

        Task<AdvisorySignal?> GetAsync(Guid id);

        Task<SignalCounts> GetCountsAsync();

        Task<int> UpsertAsync(IEnumerable<AdvisorySignal> signals);
    }
}
