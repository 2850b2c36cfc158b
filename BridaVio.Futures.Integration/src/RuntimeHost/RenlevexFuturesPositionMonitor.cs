/*
 * Polls a bot controller's futures tracker on a background task every ten seconds. Each cycle
 * first checks take-profit/stop-loss closures. It then reconciles positions with the exchange at
 * most every 30 seconds while a position is open, or every 2 minutes otherwise. On any change it
 * saves the tracker to futures_positions.json beside the executable and raises TrackerChanged, and
 * a closure also raises PositionClosed. A non-blocking semaphore drops a cycle if another one,
 * such as a direct RunOnceAsync call, is still running.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GallaVia;
using MeldaNo.Logger;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    /// <summary>
    /// Background monitor for futures positions.
    /// </summary>
    public sealed class RenlevexFuturesPositionMonitor : IDisposable
    {
        private readonly TBotController _botCtrl;
        private readonly Func<string> _symbolProvider;

        /// <summary>
        /// Recreated on each Start, which first disposes the previous one.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _worker;
        private bool _running;

        public event EventHandler PositionClosed;
        public event EventHandler TrackerChanged;

        public bool IsRunning => _running;

        private readonly System.Threading.SemaphoreSlim _operationLock =
            new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// MinValue means the first cycle always reconciles, because the elapsed time exceeds both
        /// intervals.
        /// </summary>
        private DateTime _lastFuturesSyncUtc = DateTime.MinValue;

        /// <param name="botCtrl">Instancia ya inicializada.</param>
        /// <param name="symbolProvider">Proveedor del símbolo activo.</param>
        public RenlevexFuturesPositionMonitor(TBotController botCtrl, Func<string> symbolProvider)
        {
            _botCtrl = botCtrl ?? throw new ArgumentNullException(nameof(botCtrl));
            _symbolProvider = symbolProvider ?? throw new ArgumentNullException(nameof(symbolProvider));
        }

        public void Start()
        {
            // Calling Start while already running does nothing.
            if (_running)
                return;

            if (_cts != null)
                _cts.Dispose();
            _cts = new CancellationTokenSource();
            _running = true;
            _worker = Task.Run(() => RunLoopAsync(_cts.Token));

            TLogger.mLog("[FuturesMonitor] Started.");
        }

        public void Stop()
        {
            if (!_running)
                return;

            try { _cts.Cancel(); } catch { }
            // The flag is cleared at once, without waiting for the worker to finish its current
            // cycle.
            _running = false;

            TLogger.mLog("[FuturesMonitor] Stop requested.");
        }

        private async Task RunLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Errors other than cancellation are logged, and polling resumes after the
                    // delay.
                    await RunOnceAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    TLogger.mLog("[FuturesMonitor] Scheduler check error: " + ex);
                }

                try
                {
                    // The delay observes the token, so Stop ends the wait at once instead of after
                    // up to 10 seconds.
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // If the loop ended on a cancellation exception that this token did not cause, the
            // monitor marks itself stopped. After Stop the flag is already false.
            if (!cancellationToken.IsCancellationRequested)
                _running = false;
        }

        // ── Main cycle ───────────────────────────────────────────────────────

        /// <summary>
        /// Executes a single monitoring cycle.
        /// </summary>
        public async Task RunOnceAsync(CancellationToken cancellationToken)
        {
            // The whole cycle is skipped, before the lock is taken, when the tracker or its
            // position list is missing.
            if (_botCtrl == null ||
                _botCtrl.FuturesTracker == null ||
                _botCtrl.FuturesTracker.Positions == null)
            {
                TLogger.mLog("[FuturesMonitor] Cycle skipped: tracker not initialized.");
                return;
            }

            // A zero timeout returns false immediately if another cycle holds the lock, so
            // overlapping cycles are dropped, not queued.
            var acquired = await _operationLock.WaitAsync(0, cancellationToken);
            if (!acquired)
                return;

            try
            {
                var symbol = _symbolProvider();
                if (string.IsNullOrWhiteSpace(symbol))
                    symbol = "BTCUSDT";

                var futureFile = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "futures_positions.json");

                bool trackerChanged = false;
                bool closureChanged = false;

                closureChanged = await _botCtrl.mCheckFuturesTpSlClosuresAsync();
                // A closure also counts as a tracker change, so a closure alone triggers a save.
                trackerChanged |= closureChanged;

                var hasOpenPosition = _botCtrl.FuturesTracker.Positions.Any(p =>
                    p != null && p.IsOpen);

                // Example: with an open position and a last sync 45 s ago, 45 ≥ 30 and the cycle
                // reconciles. With no open position, 45 s is under the 120 s interval and the sync
                // is skipped.
                var syncInterval = hasOpenPosition
                    ? TimeSpan.FromSeconds(30)
                    : TimeSpan.FromMinutes(2);

                if (DateTime.UtcNow - _lastFuturesSyncUtc >= syncInterval)
                {
                    // This call gets a default token, so Stop does not cancel an exchange call
                    // already in progress.
                    var syncChanged =
                        await _botCtrl.SyncFuturesPositionsFromExchangeAsyncV2(
                            symbol,
                            default(CancellationToken));

                    trackerChanged |= syncChanged;
                    // The timestamp advances only after the sync returns. If the sync throws, the
                    // next cycle, ten seconds later, tries again.
                    _lastFuturesSyncUtc = DateTime.UtcNow;

                    TLogger.mLog(
                        "[FuturesMonitor] Position reconciliation completed. Interval=" +
                        syncInterval.TotalSeconds.ToString("F0") +
                        "s, OpenPosition=" + hasOpenPosition +
                        ", Changed=" + syncChanged + ".");
                }

                if (trackerChanged)
                {
                    _botCtrl.SafeSaveFuturesTracker(futureFile);
                    OnTrackerChanged();
                }

                if (closureChanged)
                    OnPositionClosed();
            }
            finally
            {
                // Releasing in finally means a failing sync or save does not block later cycles.
                _operationLock.Release();
            }
        }

        private void OnTrackerChanged()
        {
            // Copying the delegate to a local first guards against the last subscriber leaving
            // between the null check and the call.
            var handler = TrackerChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnPositionClosed()
        {
            var handler = PositionClosed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            Stop();

            try
            {
                // Waits at most three seconds, and a timeout or a worker fault is swallowed.
                if (_worker != null)
                    _worker.Wait(TimeSpan.FromSeconds(3));
            }
            catch
            {
            }

            if (_cts != null)
            {
                _cts.Dispose();
                _cts = null;
            }

            // The semaphore is disposed only when the worker is absent or finished, so a cycle
            // still running can still release it.
            if (_worker == null || _worker.IsCompleted)
                _operationLock.Dispose();
        }
    }
}
