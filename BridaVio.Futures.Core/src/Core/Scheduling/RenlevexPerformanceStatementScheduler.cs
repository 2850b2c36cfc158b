/*
 * Runs a performance-statement cycle in the background as soon as Start is called, then every six
 * hours until stopped or disposed. Start launches RunAsync on the thread pool with a fresh
 * cancellation source. RunAsync calls RunCycleSafeAsync, which logs the cycle's counts and
 * swallows ordinary failures, and then waits out the interval. StopAsync cancels, awaits the loop
 * and clears the source and task so Start can run again; Stop blocks on it, and Dispose marks the
 * object disposed before stopping. One lock guards the source, the task and the disposed flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;

namespace BridaVio.Futures.Core.Scheduling
{
    public sealed class RenlevexPerformanceStatementScheduler : IDisposable
    {
        private readonly IRenlevexPerformanceCycle _performanceCycle;
        private readonly IApplicationLogService _log;
        private readonly TimeSpan _checkInterval;

        private CancellationTokenSource _cts;
        private Task _schedulerTask;

        private bool _disposed;
        private readonly object _lockObject = new object();

        public RenlevexPerformanceStatementScheduler(
            IRenlevexPerformanceCycle performanceCycle,
            IApplicationLogService log)
        {
            if (performanceCycle == null)
                throw new ArgumentNullException(nameof(performanceCycle));

            if (log == null)
                throw new ArgumentNullException(nameof(log));

            _performanceCycle = performanceCycle;
            _log = log;
            // Fixed at construction; nothing else writes it.
            _checkInterval = TimeSpan.FromHours(6);
        }

        public void Start()
        {
            CancellationToken ct;

            lock (_lockObject)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(RenlevexPerformanceStatementScheduler));

                // A second Start while the loop is still running does nothing. After StopAsync the
                // task is null, so a new loop is launched.
                if (_schedulerTask != null && !_schedulerTask.IsCompleted)
                    return;

                _cts = new CancellationTokenSource();
                ct = _cts.Token;
                // The token is copied into a local under the lock, so the loop keeps its own token
                // after StopAsync nulls _cts. Passing it to Task.Run as well means a cancel before
                // the task starts leaves it canceled without running.
                _schedulerTask = Task.Run(() => RunAsync(ct), ct);
            }

            Log(
                "Performance statement scheduler started. " +
                $"Interval={_checkInterval.TotalHours:N0} hours.");
        }

        /// <summary>
        /// The first cycle runs at once and the delay follows each cycle, so consecutive cycles
        /// start six hours plus the cycle's run time apart.
        /// </summary>
        private async Task RunAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await RunCycleSafeAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of this loop's own token ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    // RunCycleSafeAsync already logs its own failures, so this only sees what
                    // escapes it, such as a throwing logger; the loop still goes on to the delay.
                    Log("Unexpected performance scheduler error.", ex);
                }

                try
                {
                    // Cancelling during the wait ends the loop at once, instead of after up to six
                    // hours.
                    await Task.Delay(_checkInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
            }

            Log("Performance statement scheduler stopped.");
        }

        private async Task RunCycleSafeAsync(CancellationToken ct)
        {
            try
            {
                Log("Performance statement check started.");

                var result = await _performanceCycle
                    .RunAsync(ct)
                    .ConfigureAwait(false);

                // A null result is logged and treated as a finished cycle, not as a failure.
                if (result == null)
                {
                    Log("Performance statement check completed without a result.");
                    return;
                }

                Log(
                    "Performance statement check completed. " +
                    $"Accounts={result.AccountsProcessed}, " +
                    $"Generated={result.StatementsGenerated}, " +
                    $"Existing={result.StatementsAlreadyExisting}, " +
                    $"CustomerEmails={result.CustomerEmailsSent}, " +
                    $"RenlevexEmails={result.RenlevexEmailsSent}, " +
                    $"Errors={result.Errors}.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Rethrown only when this scheduler's token was cancelled, so RunAsync can exit.
                // Any other OperationCanceledException is logged below as a failure and the loop
                // continues.
                throw;
            }
            catch (Exception ex)
            {
                Log("Performance statement cycle failed.", ex);
            }
        }

        /// <summary>
        /// Cancels under the lock but awaits outside it, so the loop's final Log is not blocked by
        /// the lock. A null _cts means the scheduler was never started or is already stopped, and
        /// the method returns at once.
        /// </summary>
        public async Task StopAsync()
        {
            Task task = null;

            lock (_lockObject)
            {
                if (_cts == null)
                    return;

                try
                {
                    // Any exception from Cancel is ignored so that the wait below still happens.
                    _cts.Cancel();
                }
                catch
                {
                }

                task = _schedulerTask;
            }

            if (task != null)
            {
                try
                {
                    // RunAsync normally returns after its break, so this await usually completes
                    // quietly. A cancel that lands before the task starts shows up here as an
                    // OperationCanceledException.
                    await task.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Log("Error while stopping performance scheduler.", ex);
                }
            }

            // Cleared so that a later Start creates a new source and task.
            lock (_lockObject)
            {
                if (_cts != null)
                {
                    _cts.Dispose();
                    _cts = null;
                }

                _schedulerTask = null;
            }
        }

        /// <summary>
        /// Blocks the caller until the loop has exited; errors are logged, not thrown.
        /// </summary>
        public void Stop()
        {
            try
            {
                StopAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log("Error while stopping performance scheduler.", ex);
            }
        }

        /// <summary>
        /// The flag is set before stopping, so a later Start throws ObjectDisposedException instead
        /// of launching a loop. A second Dispose returns at once.
        /// </summary>
        public void Dispose()
        {
            lock (_lockObject)
            {
                if (_disposed)
                    return;

                _disposed = true;
            }

            try
            {
                Stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// With an exception, the message and the full exception text go to the Error channel;
        /// otherwise the message goes to Info. Each line carries a round-trip UTC timestamp and a
        /// fixed tag.
        /// </summary>
        private void Log(string message, Exception ex = null)
        {
            if (ex != null)
            {
                _log.Emit(LogChannel.Error, "Service " +
                    $"[{DateTime.UtcNow:O}] " +
                    $"[PERFORMANCE-SCHEDULER] {message} {ex}");
            }
            else
            {
                _log.Emit(LogChannel.Info, "Service " +
                    $"[{DateTime.UtcNow:O}] " +
                    $"[PERFORMANCE-SCHEDULER] {message}");
            }
        }
    }
}
