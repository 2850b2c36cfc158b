/*
 * Runs one pass of the monthly performance-statement job through RenlevexMonthlyPerformanceService
 * and turns its outcome into a PerformanceCycleResult, timing the run with a stopwatch. On success
 * the service's counters are copied, and a null result counts as all zeros. Cancellation gives a
 * failed result with zero errors and no log entry. Any other exception is logged and gives a
 * failed result counting one error, so service failures come back in the result rather than as
 * thrown exceptions.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Core.Scheduling;
using MeldaNo.Logger;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    public sealed class RenlevexPerformanceCycleService : IRenlevexPerformanceCycle
    {
        private readonly RenlevexMonthlyPerformanceService _performanceService;

        /// <summary>
        /// Rejects null so that RunAsync can call the service without a null check.
        /// </summary>
        public RenlevexPerformanceCycleService(RenlevexMonthlyPerformanceService performanceService)
        {
            if (performanceService == null)
            {
                throw new ArgumentNullException(nameof(performanceService));
            }

            _performanceService = performanceService;
        }

        public async Task<PerformanceCycleResult> RunAsync(System.Threading.CancellationToken cancellationToken)
        {
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                // A token that is already cancelled skips the service call entirely and goes to
                // the cancellation branch.
                cancellationToken.ThrowIfCancellationRequested();

                RenlevexMonthlyPerformanceProcessResult result = await _performanceService.ProcessMissingMonthlyStatementsAsync(cancellationToken)
                    .ConfigureAwait(false);

                // A cancellation requested while the service ran is still reported as cancelled,
                // even if the service finished, and the counters it returned are dropped.
                cancellationToken.ThrowIfCancellationRequested();
                // Stopped before the result is built, so Duration covers only the cancellation
                // checks and the service call.
                sw.Stop();

                return new PerformanceCycleResult
                {
                    Success = true,

                    AccountsProcessed = result != null ? result.AccountsProcessed : 0,
                    StatementsGenerated = result != null ? result.StatementsGenerated : 0,
                    StatementsAlreadyExisting = result != null ? result.StatementsAlreadyExisting : 0,
                    CustomerEmailsSent = result != null ? result.CustomerEmailsSent : 0,
                    RenlevexEmailsSent = result != null ? result.RenlevexEmailsSent : 0,
                    Errors = result != null ? result.Errors : 0,

                    Duration = sw.Elapsed,
                    Message = BuildSuccessMessage(result)
                };
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation keeps Errors at 0 and writes nothing to the log, so it is not
                // counted as a failure in error totals.
                sw.Stop();

                return new PerformanceCycleResult
                {
                    Success = false,
                    AccountsProcessed = 0,
                    StatementsGenerated = 0,
                    StatementsAlreadyExisting = 0,
                    CustomerEmailsSent = 0,
                    RenlevexEmailsSent = 0,
                    Errors = 0,
                    Duration = sw.Elapsed,
                    Message = "RENLEVEX performance cycle was cancelled.",
                    Error = ex
                };
            }
            catch (Exception ex)
            {
                sw.Stop();

                // Concatenating the exception logs its full ToString text, including the stack
                // trace, while Message below keeps only the short text.
                TLogger.mLog("[Performance] Performance cycle failed: " + ex);

                return new PerformanceCycleResult
                {
                    Success = false,
                    AccountsProcessed = 0,
                    StatementsGenerated = 0,
                    StatementsAlreadyExisting = 0,
                    CustomerEmailsSent = 0,
                    RenlevexEmailsSent = 0,
                    Errors = 1,
                    Duration = sw.Elapsed,
                    Message = ex.Message,
                    Error = ex
                };
            }
        }

        /// <summary>
        /// Picks one of three texts. With no statements generated, the email counts are left out:
        /// Accounts=5, Generated=0, Existing=5, Errors=0 gives "RENLEVEX performance check
        /// completed; Accounts=5, no monthly statements were pending, Existing=5, Errors=0."
        /// </summary>
        private static string BuildSuccessMessage(RenlevexMonthlyPerformanceProcessResult result)
        {
            if (result == null)
            {
                return "RENLEVEX performance check completed.";
            }

            if (result.StatementsGenerated <= 0)
            {
                return
                    "RENLEVEX performance check completed; " +
                    "Accounts=" + result.AccountsProcessed + ", " +
                    "no monthly statements were pending, " +
                    "Existing=" + result.StatementsAlreadyExisting + ", " +
                    "Errors=" + result.Errors + ".";
            }

            return
                "RENLEVEX performance check completed; " +
                "Accounts=" + result.AccountsProcessed + ", " +
                "Generated=" + result.StatementsGenerated + ", " +
                "Existing=" + result.StatementsAlreadyExisting + ", " +
                "CustomerEmails=" + result.CustomerEmailsSent + ", " +
                "RenlevexEmails=" + result.RenlevexEmailsSent + ", " +
                "Errors=" + result.Errors + ".";
        }
    }
}
