/*
 * Runs the trading engine's futures analysis on a repeating timer while the scheduler is Running.
 * It also lets callers run one cycle on demand, or an exclusive operation that must not overlap a
 * cycle. Start, Pause, Resume and Stop move a shared status object between states and arm or
 * disarm the timer; each state change is logged and raised through the app events. Timer ticks,
 * manual runs and exclusive operations all compete for one flag, _running, so at most one of them
 * runs at a time and the rest are skipped or refused. The interval follows settings changes and
 * never drops below five seconds.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Scheduling
{
    public sealed class TradingScheduler : ITradingScheduler, IDisposable
    {
        private readonly IRenlevexTradingEngine _engine;
        private readonly IAppEvents _events;
        private readonly IApplicationLogService _log;
        private readonly Timer _timer;
        /// <summary>
        /// 0 when idle, 1 while a cycle or an exclusive operation runs; it changes only through
        /// Interlocked.Exchange.
        /// </summary>
        private int _running;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private int _interval = 20;
        private readonly ScheduledJobStatus _status = new ScheduledJobStatus { Name = "Futures analysis", State = SchedulerState.Stopped };
        private readonly object _gate = new object();
        public TradingScheduler(IRenlevexTradingEngine engine, IAppEvents events, IApplicationLogService log, ITradingSettingsService settings)
        {
            // The settings value is clamped to at least 5 seconds (2 becomes 5), matching the
            // IntervalSeconds setter.
            _engine = engine; _events = events; _log = log; _interval = Math.Max(5, settings.Current.ExecutionIntervalSeconds);
            // Created disarmed, so nothing fires until Start or Resume calls Arm. The Task
            // returned by Tick is discarded and the callback returns at once.
            _timer = new Timer(_ => { Tick(); }, null, Timeout.Infinite, Timeout.Infinite);
            // Settings changes go through the setter, so the same clamping and re-arming apply.
            events.SettingsChanged += (_, st) => { IntervalSeconds = st.ExecutionIntervalSeconds; };
        }

        public event Action<decimal> BalanceUpdated;

        private void RaiseBalanceUpdated(decimal balance)
        {
            Action<decimal> handler = BalanceUpdated;
            if (handler != null)
                handler(balance);
        }

        public SchedulerState State { get { return _status.State; } }
        public ScheduledJobStatus Status { get { return _status; } }
        public int IntervalSeconds
        {
            get { return _interval; }
            set
            {
                // For example, 3 becomes 5. An unchanged value returns before logging.
                int v = Math.Max(5, value);
                if (v == _interval) return;
                _interval = v;
                // Re-arming restarts the countdown from now. While paused or stopped, the new
                // value is only stored and takes effect at the next Arm.
                if (State == SchedulerState.Running) Arm();
                _log.Emit(LogChannel.Info, "Scheduler interval set to " + v + " s");
            }
        }

        private void Arm()
        {
            // Due time and period are both the interval, so the first tick comes one interval
            // after arming, not immediately.
            _timer.Change(_interval * 1000, _interval * 1000);
            _status.NextRunUtc = DateTime.UtcNow.AddSeconds(_interval);
        }

        private void Disarm()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _status.NextRunUtc = null;
        }

        /// <summary>
        /// The state is compared and set under _gate, but logging and the event run outside the
        /// lock, so handlers never run while holding it. Setting the same state twice does nothing.
        /// </summary>
        private void Set(SchedulerState s)
        {
            lock (_gate)
            {
                if (_status.State == s) return;
                _status.State = s;
            }
            _log.Emit(LogChannel.Info, "Scheduler " + s.ToString().ToLowerInvariant());
            _events.RaiseSchedulerState(s);
        }

        public void Start()
        {
            if (State == SchedulerState.Running) return;
            // Each Start gets a new source, which later cycles read their token from.
            _cts = new CancellationTokenSource();
            Set(SchedulerState.Running);
            Arm();
        }
        public void Pause()
        {
            if (State != SchedulerState.Running) return;
            Disarm();
            Set(SchedulerState.Paused);
        }
        public void Resume()
        {
            if (State != SchedulerState.Paused) return;
            Set(SchedulerState.Running);
            Arm();
        }
        public void Stop()
        {
            if (State == SchedulerState.Stopped) return;
            Disarm();
            // Cancelling reaches a cycle already in flight through its token. The new source keeps
            // RunOnceAsync usable while stopped, instead of handing it an already-cancelled token.
            _cts.Cancel();
            _cts = new CancellationTokenSource();
            Set(SchedulerState.Stopped);
        }

        /// <summary>
        /// Manual runs ignore the state, so they work while paused or stopped, but they still give
        /// way to a cycle that is already running.
        /// </summary>
        public Task RunOnceAsync() { return Tick(true); }

        private async Task Tick()
        {
            await Tick(false);
        }

        private async Task Tick(bool manual)
        {
            // A tick that fires just after Pause or Stop exits here.
            if (!manual && State != SchedulerState.Running) return;
            // Example: with a 5-second interval and an 8-second cycle started at the 5 s tick, the
            // 10 s tick finds the flag set, logs a warning and returns, and the next cycle starts
            // at the 15 s tick.
            if (Interlocked.Exchange(ref _running, 1) == 1)
            {
                // Mandatory guard: never two cycles on the same account/market state.
                _log.Emit(LogChannel.Warning, "Cycle skipped: previous cycle still running (overlap guard)");
                return;
            }

            var sw = Stopwatch.StartNew();
            try
            {
                // The token is read once here, so a Stop during the await cancels this cycle.
                var r = await _engine.RunFuturesAnalysisAsync(_cts.Token).ConfigureAwait(false);
                if (r != null && r.Balance.HasValue)
                    RaiseBalanceUpdated(r.Balance.Value);
                _status.LastRunUtc = DateTime.UtcNow; _status.LastDuration = sw.Elapsed;
                // NextRunUtc is an estimate counted from the end of this cycle; the timer's real
                // schedule comes from Arm.
                if (State == SchedulerState.Running) _status.NextRunUtc = DateTime.UtcNow.AddSeconds(_interval);
                // The failure text uses the result's message first, then its error's message.
                if (r.Success) _status.SuccessCount++; else { _status.FailureCount++; _log.Emit(LogChannel.Error, "Cycle failed: " + (r.Message ?? (r.Error != null ? r.Error.Message : "unknown"))); }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _status.FailureCount++; _log.Emit(LogChannel.Error, "Cycle failed: " + ex.Message); }
            finally { Interlocked.Exchange(ref _running, 0); }
        }
        

        /// <summary>
        /// Runs the operation only when no cycle or other exclusive operation is active; otherwise
        /// it throws InvalidOperationException rather than waiting. While the operation runs, timer
        /// ticks and RunOnceAsync are skipped. Failures are logged and rethrown to the caller.
        /// </summary>
        public async Task<T> RunExclusiveAsync<T>(
		    Func<Task<T>> operation,
		    string operationName)
		{
		    if (operation == null)
		        throw new ArgumentNullException("operation");

		    if (string.IsNullOrWhiteSpace(operationName))
		        operationName = "maintenance operation";

		    // If the flag was already set, the method throws before the try, so its finally never
		    // clears a flag owned by the running cycle.
		    int running = Interlocked.Exchange(ref _running, 1);
		
		    if (running == 1)
		    {
		        throw new InvalidOperationException(
		            "Cannot start " +
		            operationName +
		            ": another scheduler operation is currently running.");
		    }
		
		    var sw = Stopwatch.StartNew();
		
		    try
		    {
		        _log.Emit(
		            LogChannel.Info,
		            "[Scheduler] Starting exclusive operation: " +
		            operationName);
		
		        T result = await operation()
		            .ConfigureAwait(false);
		
		        _log.Emit(
		            LogChannel.Info,
		            "[Scheduler] Exclusive operation completed: " +
		            operationName +
		            " | Duration=" + sw.Elapsed.ToString());
		
		        return result;
		    }
		    catch (Exception ex)
		    {
		        _log.Emit(
		            LogChannel.Error,
		            "[Scheduler] Exclusive operation failed: " +
		            operationName +
		            " | " + ex.Message);
		
		        throw;
		    }
		    finally
		    {
		        // Cleared on success or failure, so a throwing operation does not block later
		        // cycles.
		        Interlocked.Exchange(ref _running, 0);
		    }
		}
        
        /// <summary>
        /// Stops first, so the state goes to Stopped and the timer is disarmed before it is
        /// disposed.
        /// </summary>
        public void Dispose() { Stop(); _timer.Dispose(); _cts.Cancel(); }
    }
}
