/*
 * Checks for application updates 30 seconds after Start and then every six hours, and raises
 * UpdateAvailable once for each newly seen version. The timer callback and CheckNowAsync both go
 * through CheckInternalAsync, where an interlocked flag lets only one check run at a time; a
 * concurrent call simply returns. The last announced version is kept in memory, so the same
 * version is not announced again until a different one appears. Dispose stops the timer, blocks
 * further checks and drops all event subscribers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.Updates
{
    public sealed class RenlevexUpdateCheckScheduler : IDisposable
    {
        private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

        private readonly IUpdateService _updateService;
		private readonly IApplicationLogService _log;
		
        private Timer _timer;
        /// <summary>
        /// 0 when idle, 1 during a check; set and cleared only with Interlocked.Exchange.
        /// </summary>
        private int _checking;
        private bool _disposed;
        /// <summary>
        /// Null until the first announcement, so the first available version always notifies. It is
        /// kept only in memory, so a new instance announces again.
        /// </summary>
        private string _lastNotifiedVersion;

        public event Action<UpdateInfo> UpdateAvailable;

        public RenlevexUpdateCheckScheduler(IUpdateService updateService, IApplicationLogService log)
        {
            if (updateService == null)
            {
                throw new ArgumentNullException("updateService");
            }

			if (log == null)
			{
			    throw new ArgumentNullException("log");
			}

            _updateService = updateService;
			_log = log;
        }

        public void Start()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("RenlevexUpdateCheckScheduler");
            }

            // A second Start while the timer exists does nothing.
            if (_timer != null)
            {
                return;
            }

            _log.Emit(LogChannel.Info,
                "[UpdateScheduler] Starting. " +
                "First check in 30 seconds; interval 6 hours.");

            // The first check comes after 30 seconds, then every 6 hours; the callbacks run on the
            // thread pool.
            _timer = new Timer(
                TimerCallback,
                null,
                InitialDelay,
                CheckInterval);
        }

        /// <summary>
        /// Shares the overlap guard with the timer, so while a timed check is running this returns
        /// at once without checking.
        /// </summary>
        public async Task CheckNowAsync()
        {
            await CheckInternalAsync();
        }

        /// <summary>
        /// async void because Timer takes a void callback. The try keeps an escaping exception from
        /// going unhandled on the thread pool, where it would end the process.
        /// </summary>
        private async void TimerCallback(object state)
        {
            try
            {
                await CheckInternalAsync();
            }
            catch
            {
                // Scheduler must survive transient update-server failures.
            }
        }

        private async Task CheckInternalAsync()
        {
            if (_disposed)
            {
                return;
            }

            // Exchange returns the old value: 0 means this call took the flag, and 1 means another
            // check holds it. In that case this call returns before the try, leaving the flag
            // alone.
            if (Interlocked.Exchange(ref _checking, 1) != 0)
            {
                return;
            }

            try
            {
                _log.Emit(LogChannel.Info, "[UpdateScheduler] Checking for updates.");

                UpdateInfo info =
                    await _updateService.CheckForUpdatesAsync();

                if (info == null)
                {
                    _log.Emit(LogChannel.Warning,
                        "[UpdateScheduler] Update check returned no information.");

                    return;
                }

                if (!info.UpdateAvailable)
                {
                    _log.Emit(LogChannel.Info, "[UpdateScheduler] No update available.");
                    return;
                }

                // An update with no version string is dropped without logging or notifying, and
                // _lastNotifiedVersion stays unchanged.
                if (string.IsNullOrWhiteSpace(info.AvailableVersion))
                {
                    return;
                }

                // Do not spam the user every 6 hours for the same update.
                if (string.Equals(
                        _lastNotifiedVersion,
                        info.AvailableVersion,
                        StringComparison.OrdinalIgnoreCase))
                {
                    _log.Emit(LogChannel.Info,
                        "[UpdateScheduler] Update " +
                        info.AvailableVersion +
                        " already notified.");

                    return;
                }

                // Recorded before the event is raised, so a handler that throws still leaves the
                // version counted as notified. That exception is logged below as a failed check.
                _lastNotifiedVersion = info.AvailableVersion;

                _log.Emit(LogChannel.Info,
                    "[UpdateScheduler] Update available: " +
                    info.AvailableVersion);

                // Copied to a local, so a Dispose that clears the event between the check and the
                // call cannot leave a null to invoke.
                var handler = UpdateAvailable;

                if (handler != null)
				{
				    handler(info);
				}
            }
            catch (Exception ex)
            {
                _log.Emit(LogChannel.Warning,
                    "[UpdateScheduler] Update check failed: " + ex.Message);
            }
            finally
            {
                // Cleared on every path after the flag was taken, including the early returns.
                Interlocked.Exchange(ref _checking, 0);
            }
        }

        /// <summary>
        /// Once _disposed is set, a callback already queued by the timer returns at the top of
        /// CheckInternalAsync. A check already past that point still finishes.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            Timer timer = _timer;
            _timer = null;

            if (timer != null)
            {
                timer.Dispose();
            }

            UpdateAvailable = null;
        }
    }
}
