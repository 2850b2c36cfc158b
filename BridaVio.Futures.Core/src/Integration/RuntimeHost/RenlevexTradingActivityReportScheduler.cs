/*
 * Runs a trading-activity report as soon as Start is called, then again after each wait until
 * cancelled. The wait is read from a provider on every loop, so a changed interval takes effect at
 * the next wait. Start launches the loop on the thread pool under a lock, and only once per
 * instance. ExecuteReportSafeAsync logs report failures instead of letting them end the loop.
 * Dispose cancels and disposes the current cancellation source, which ends the loop at its next
 * wait or check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    public sealed class RenlevexTradingActivityReportScheduler : IDisposable
    {
        private readonly IRenlevexTradingActivityReportService _report_trading_activity;
        private readonly IApplicationLogService _log;
        private readonly Func<int> _reportIntervalSecondsProvider;

        private CancellationTokenSource _cts;
        private Task _schedulerTask;

        /// <summary>
        /// Set by the first Start and never cleared, so every later Start returns early.
        /// </summary>
        private bool _started;
        private bool _disposed;
        private readonly object _lockObject = new object();

        public RenlevexTradingActivityReportScheduler(
            IApplicationLogService log,
            IRenlevexTradingActivityReportService report_trading_activity,
            Func<int> reportIntervalSecondsProvider)
        {
            if (report_trading_activity == null)
                throw new ArgumentNullException(nameof(report_trading_activity));

            _report_trading_activity = report_trading_activity;
            _log = log;

            if (reportIntervalSecondsProvider == null)
                throw new ArgumentNullException(nameof(reportIntervalSecondsProvider));

            _reportIntervalSecondsProvider = reportIntervalSecondsProvider;

            // A source exists from construction, so Dispose has one to cancel even if Start never
            // ran; Start disposes it and replaces it.
            _cts = new CancellationTokenSource();
        }

        public void Start()
        {
            CancellationToken ct;

            lock (_lockObject)
            {
                if (_started)
                    return;

                if (_disposed)
                    throw new ObjectDisposedException(nameof(RenlevexTradingActivityReportScheduler));

                if (_schedulerTask != null && !_schedulerTask.IsCompleted)
                    return;

                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                ct = _cts.Token;
                _started = true;

                // The token is captured in a local, so the loop keeps it after _cts is replaced.
                _schedulerTask = Task.Run(() => RunAsync(ct), ct);
            }

            // The interval is read outside the lock only for this log line. N0 rounds to whole
            // hours, so an interval of 600 seconds is logged as 0 hours.
            var interval = GetReportInterval();

            Log(
                "Trading Activity Report scheduler started. " +
                $"Interval={interval.TotalHours:N0} hours.");
        }

        private void Log(string message, Exception ex = null)
        {
	            if (ex != null)
	{
	    _log.Emit(
	        LogChannel.Error,
	        "Service " +
	        $"[{DateTime.UtcNow:O}] " +
	        $"[TRADING-ACTIVITY-REPORT-SCHEDULER] {message} {ex}");
	}
	else
	{
	    _log.Emit(
	        LogChannel.Info,
	        "Service " +
	        $"[{DateTime.UtcNow:O}] " +
	        $"[TRADING-ACTIVITY-REPORT-SCHEDULER] {message}");
	    }
	}
        
        /// <summary>
        /// The first report runs before any wait; after that, each wait re-reads the interval.
        /// </summary>
        private async Task RunAsync(CancellationToken ct)
        {
            Log("[TradingActivityReport] Scheduler started.");

            await ExecuteReportSafeAsync(ct);

            while (!ct.IsCancellationRequested)
            {
                var interval = GetReportInterval();

                Log(
                    $"[TradingActivityReport] Next report in " +
                    $"{interval.TotalHours:0.##} hours.");

                try
                {
                    // Cancelling during the wait leaves the loop at once.
                    await Task.Delay(interval, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Catches a cancel that lands just as the delay completes, before another report
                // starts.
                if (ct.IsCancellationRequested)
                    break;

                // A cancellation during the report propagates out of RunAsync, so the stopped
                // message is logged only when the loop exits through a wait or a check.
                await ExecuteReportSafeAsync(ct);
            }

            Log("[TradingActivityReport] Scheduler stopped.");
        }

        private async Task ExecuteReportSafeAsync(CancellationToken ct)
        {
            try
            {
                // Checked first, so no report starts once the token is cancelled.
                ct.ThrowIfCancellationRequested();

                Log("[TradingActivityReport] Generating 7-day bot report.");

                await _report_trading_activity
                    .RunAsync(ct);

                Log("[TradingActivityReport] Report completed.");
            }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException not caused by this token is swallowed without
                // logging, and the loop goes on.
                if (ct.IsCancellationRequested)
                    throw;
            }
            catch (Exception ex)
            {
                Log(
                    "[TradingActivityReport] Report generation failed.",
                    ex);
            }
        }

        /// <summary>
        /// Returns the provider's seconds, but falls back to 24 hours (86400 s) when the value is
        /// zero or negative or the provider throws; for example, -5 gives 86400 s.
        /// </summary>
        private TimeSpan GetReportInterval()
        {
            try
            {
				int seconds =
				    _reportIntervalSecondsProvider();
				
				if (seconds <= 0)
					seconds = 24 * 60 * 60;

                return TimeSpan.FromSeconds(
                    seconds);
            }
            catch
            {
                return TimeSpan.FromHours(24);
            }
        }

        /// <summary>
        /// Cancels the loop's current token without waiting for the loop, which ends at its next
        /// wait or check.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _cts.Cancel();
            }
            catch
            {
            }

            try
            {
                _cts.Dispose();
            }
            catch
            {
            }
        }
    }
}
