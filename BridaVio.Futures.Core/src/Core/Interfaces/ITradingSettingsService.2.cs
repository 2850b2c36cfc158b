/*
 * Declares loading, saving and validating trading settings, where validation yields a list of
 * strings and the current settings are readable.
 */
using BridaVio.Futures.Core.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BridaVio.Futures.Core.Interfaces;

public interface ITradingSettingsService
{
    TradingSettings Current { get; }
    Task<TradingSettings> LoadAsync();
    Task SaveAsync(TradingSettings settings);
    IReadOnlyList<string> Validate(TradingSettings settings);
}
