/*
 * Holds the current trading settings, loads and saves them asynchronously, and validates a
 * settings object into a read-only list of strings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface ITradingSettingsService
    {
        TradingSettings Current { get; }

        Task<TradingSettings> LoadAsync();

        Task SaveAsync(TradingSettings settings);

        IReadOnlyList<string> Validate(TradingSettings settings);
    }
}
