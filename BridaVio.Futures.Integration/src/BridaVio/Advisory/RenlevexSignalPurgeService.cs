/*
 * Runs a two-step signal purge. PreviewAsync computes the preview synchronously and wraps it in a
 * completed task. PurgeAsync takes an approved preview and hands the deletion to the injected
 * dispatcher, which runs the delegate it is given. A one-slot semaphore lets only one purge run at
 * a time, and later callers wait instead of failing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ElveTro.Integration;

namespace BridaVio.Advisory
{
    /// <summary>
    /// Deletion runs on the scheduler through an injected dispatch dependency.
    /// </summary>
    public sealed class RenlevexSignalPurgeService
    {
        private readonly Func<Func<SignalPurgeResult>, Task<SignalPurgeResult>>
            _dispatchToScheduler;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public RenlevexSignalPurgeService(Func<Func<SignalPurgeResult>, Task<SignalPurgeResult>> dispatchToScheduler)
        {
            _dispatchToScheduler = dispatchToScheduler
                ?? throw new ArgumentNullException(nameof(dispatchToScheduler));
        }

        public Task<SignalPurgePreview> PreviewAsync(SignalPurgeOptions options)
        {
            return Task.FromResult(TAdvisoryTrackerExtension.mPreviewSignalPurge(options));
        }

        public async Task<SignalPurgeResult> PurgeAsync(
            SignalPurgeOptions options,
            SignalPurgePreview approved)
        {
            if (approved == null) throw new ArgumentNullException(nameof(approved));

            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The delegate passes the approved preview's candidate ids and total along with
                // the options, which ties the purge to the preview that was approved.
                return await _dispatchToScheduler(
                    () => TAdvisoryTrackerExtension.mPurgeSignalsOnScheduler(
                        options,
                        approved.CandidateIds,
                        approved.Total)).ConfigureAwait(false);
            }
            finally
            {
                // Releasing in finally means a faulted dispatch cannot block later purges.
                _gate.Release();
            }
        }
    }
}
