/*
 * The runtime status the new UI shows: Binance connection as last tested, engine up once the
 * trading runtime is initialised, the scheduler's state and cycle counts, and the model settings.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Integration.RuntimeHost;

namespace BridaVio.Futures.Integration.SystemOps
{
    public sealed class RuntimeStatusServiceAdapter : IRuntimeStatusService
    {
        /// <summary>
        /// The dependencies are read again on every GetStatusAsync; nothing is cached.
        /// </summary>
        private readonly RenlevexStandaloneRuntime _runtime;
        private readonly ITradingScheduler _scheduler;
        private readonly IBinanceTradingService _binance;
        private readonly ITradingSettingsService _settings;

        public RuntimeStatusServiceAdapter(
            RenlevexStandaloneRuntime runtime,
            ITradingScheduler scheduler,
            IBinanceTradingService binance,
            ITradingSettingsService settings)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
            _binance = binance ?? throw new ArgumentNullException(nameof(binance));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// The runtime always drives the live engine.
        /// </summary>
        public bool IsDemoMode
        {
            get { return false; }
        }

        public string AppVersion
        {
            get { return _runtime.CurrentVersion; }
        }

        /// <summary>
        /// Builds a snapshot synchronously and returns it as a completed task. Each value is read
        /// separately, so the fields are not taken at one single instant.
        /// </summary>
        public Task<BotRuntimeStatus> GetStatusAsync()
        {
            // A null job status leaves the cycle times null and both cycle counts at zero.
            var job = _scheduler.Status;
            var settings = _settings.Current;

            // Engine reports only Connected or Disconnected, from whether the trading runtime is
            // initialised. Uptime is the process lifetime, local now minus the process start (a
            // start at 08:00 and a read at 10:30 give 2h30m), not time since the engine started.
            // With no settings, Model and Timeframe are null and AutoExecute is false.
            return Task.FromResult(new BotRuntimeStatus
            {
                Binance = _binance.Connection,
                Engine = _runtime.TradingRuntimeInitialized ? ConnectionState.Connected : ConnectionState.Disconnected,
                Scheduler = _scheduler.State,
                IntervalSeconds = _scheduler.IntervalSeconds,
                LastCycleUtc = job != null ? job.LastRunUtc : null,
                LastCycleDuration = job != null ? job.LastDuration : null,
                NextCycleUtc = job != null ? job.NextRunUtc : null,
                CyclesOk = job != null ? job.SuccessCount : 0,
                CyclesFailed = job != null ? job.FailureCount : 0,
                Uptime = DateTime.Now - Process.GetCurrentProcess().StartTime,
                EngineVersion = AppVersion,
                Model = settings != null ? settings.Model : null,
                Timeframe = settings != null ? settings.Timeframe : null,
                AutoExecute = settings != null && settings.AutoExecute
            });
        }
    }
}
