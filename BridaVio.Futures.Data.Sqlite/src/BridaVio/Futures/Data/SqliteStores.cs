/*
 * Adapts the synchronous SQLite repositories to the asynchronous store and settings interfaces.
 * The signal and fill stores run each repository call on the thread pool with Task.Run and return
 * its result unchanged. The settings service keeps the last loaded or saved TradingSettings in
 * Current and reads and writes them under one fixed key. Every save is checked by Validate before
 * it is written, and the new value is then announced through the optional event sink.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Data.Sqlite;

namespace BridaVio.Futures.Data
{
    /// <summary>Wraps the SQLite repositories in the shared store interfaces.</summary>
    public sealed class SqliteSignalStore : ISignalStore
    {
        private readonly SignalRepository _repo;
        public SqliteSignalStore(SignalRepository repo) => _repo = repo;

        public Task<PagedResult<BridaVio.Futures.Core.Models.AdvisorySignal>> QueryAsync(SignalQuery q) =>
            Task.Run(() => _repo.Query(q));

        public Task<BridaVio.Futures.Core.Models.AdvisorySignal> GetAsync(Guid id) =>
            Task.Run(() => _repo.Get(id));

        public Task<SignalCounts> GetCountsAsync() => Task.Run(() => _repo.Counts());

        public Task<int> UpsertAsync(IEnumerable<BridaVio.Futures.Core.Models.AdvisorySignal> signals)
        {
            // Signals are enumerated inside the background task, with one Upsert and one
            // connection per item and no enclosing transaction. If an item throws, the items
            // before it stay written and the task faults instead of returning a count. An empty
            // sequence gives 0.
            return Task.Run(() =>
            {
                var n = 0;
                foreach (var s in signals) { _repo.Upsert(s); n++; }
                return n;
            });
        }
    }

    public sealed class SqliteFillStore : IFillStore
    {
        private readonly FillRepository _repo;
        public SqliteFillStore(FillRepository repo) => _repo = repo;

        public Task<PagedResult<BridaVio.Futures.Core.Models.ExecutedTrade>> QueryAsync(FillQuery q) =>
            Task.Run(() => _repo.Query(q));

        public Task<FillCounts> GetCountsAsync() => Task.Run(() => _repo.Counts());

        public Task<int> UpsertAsync(IEnumerable<BridaVio.Futures.Core.Models.ExecutedTrade> fills)
        {
            return Task.Run(() =>
            {
                var n = 0;
                foreach (var f in fills) { _repo.Upsert(f); n++; }
                return n;
            });
        }
    }

    public sealed class TradingSettingsService : ITradingSettingsService
    {
        private const string Key = "trading.settings";
        private readonly SettingsRepository _repo;
        private readonly IAppEvents? _events;

        public TradingSettings Current { get; private set; } = new TradingSettings();

        public TradingSettingsService(SettingsRepository repo, IAppEvents? events = null)
        {
            _repo = repo;
            _events = events;
        }

        public Task<TradingSettings> LoadAsync()
        {
            // Replaces Current with the stored settings, passing a new TradingSettings as the
            // default argument to Get, and completes synchronously.
            Current = _repo.Get(Key, new TradingSettings());
            return Task.FromResult(Current);
        }

        public Task SaveAsync(TradingSettings settings)
        {
            // Validation runs before any write, so out-of-range settings never reach storage.
            // Every failing rule is reported at once, joined with "; " in the exception message.
            var errors = Validate(settings);
            if (errors.Count > 0) throw new ArgumentException(string.Join("; ", errors));
            _repo.Set(Key, settings);
            // Current and the event are updated only after Set returns, so a failed write leaves
            // Current as it was. Listeners receive the instance that Current holds, not the
            // caller's object.
            Current = settings.Clone();
            _events?.RaiseSettings(Current);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each rule is checked on its own with inclusive bounds and adds its own message. For
        /// example, Leverage 0 with ReportIntervalSeconds 30 yields two messages, while Leverage
        /// 125 passes. The report interval has no upper bound, and an empty list means valid.
        /// </summary>
        public IReadOnlyList<string> Validate(TradingSettings s)
        {
            var e = new List<string>();
            if (s.ConfidenceThreshold < 50 || s.ConfidenceThreshold > 100) e.Add("Confidence threshold must be between 50 and 100.");
            if (s.MinMlAcceptanceProbability < 0 || s.MinMlAcceptanceProbability > 100) e.Add("Minimum ML acceptance probability must be between 0 and 100.");
            if (s.Leverage < 1 || s.Leverage > 125) e.Add("Leverage must be between 1 and 125.");
            if (s.AccountBalanceUtilizationPct < 1 || s.AccountBalanceUtilizationPct > 100) e.Add("Account balance utilization must be between 1 and 100.");
            if (s.ExecutionIntervalSeconds < 5 || s.ExecutionIntervalSeconds > 3600) e.Add("Execution interval must be between 5 and 3600 seconds.");
            if (s.SignalExpirationHours < 1 || s.SignalExpirationHours > 168) e.Add("Signal expiration must be between 1 and 168 hours.");
            if (s.ReportIntervalSeconds < 60) e.Add("Report interval must be at least 60 seconds.");
            return e;
        }
    }
}
