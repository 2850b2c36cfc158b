/*
 * Runs one accounting pass under a single-slot async gate: first applies any due high-water-mark
 * rollovers, then has the monthly performance service create missing statements, and copies its
 * counts into a PerformanceCycleResult. Calls on one instance run one after another, so a second
 * caller waits rather than being turned away. Cancellation and failures both become failed results
 * with zeroed counts, and only failures are logged.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Core.Scheduling;
using BridaVio.Futures.Integration.Performance;
using MeldaNo.Logger;

namespace BridaVio.Futures.Integration.RuntimeHost
{
  public sealed class RenlevexPerformanceCycleService : IRenlevexPerformanceCycle
  {
    private readonly RenlevexMonthlyPerformanceService _performanceService;
    private readonly RenlevexHwmMonthlyRollover _hwmrollover;
    /// <summary>
    /// An initial and maximum count of one makes this a mutex for RunAsync, and waiting on it does
    /// not block a thread.
    /// </summary>
    private readonly SemaphoreSlim _accountingGate = new SemaphoreSlim(1, 1);

    public RenlevexPerformanceCycleService ( RenlevexMonthlyPerformanceService performanceService, RenlevexHwmMonthlyRollover hwmrollover )
    {
      _performanceService = performanceService ?? throw new ArgumentNullException ( nameof ( performanceService ) );
      _hwmrollover = hwmrollover ?? throw new ArgumentNullException ( nameof ( hwmrollover ) );
    }

    public async Task<PerformanceCycleResult> RunAsync ( CancellationToken cancellationToken )
    {
      // Started before waiting on the gate, so Duration includes any time spent queued behind
      // another running cycle.
      var sw = Stopwatch.StartNew ( );

      bool lockAcquired = false;

      try
      {
        await _accountingGate.WaitAsync ( cancellationToken ).ConfigureAwait ( false );
        // Set only after the wait succeeds, so a cancelled wait skips Release; releasing an unheld
        // slot would exceed the maximum of one and throw SemaphoreFullException.
        lockAcquired = true;

        if ( _hwmrollover != null )
        {
          // If the rollover throws, no statements are processed and the cycle is reported as
          // failed.
          await _hwmrollover.ApplyDueAsync ( cancellationToken ).ConfigureAwait ( false );
        }

      var result = await _performanceService.ProcessMissingMonthlyStatementsAsync (
        cancellationToken ).ConfigureAwait ( false );

      sw.Stop ( );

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
        Message = BuildSuccessMessage ( result )
      };
      }
      catch ( OperationCanceledException ex )
      {
        // This also covers cancellation while waiting on the gate; it is not logged and reports
        // zero errors, and earlier work is not counted.
        sw.Stop ( );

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
      catch ( Exception ex )
      {
        sw.Stop ( );

        TLogger.mLog ( "[Performance] Performance cycle failed: " + ex );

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
      finally
      {
        if ( lockAcquired )
        {
          _accountingGate.Release ( );
        }
      }
    }

    private static string BuildSuccessMessage ( RenlevexMonthlyPerformanceProcessResult result )
    {
      if ( result == null )
      {
        return "RENLEVEX performance check completed.";
      }

      // For example, Accounts 3, Existing 3, Generated 0 and Errors 0 give "Accounts=3, no monthly
      // statements were pending, Existing=3, Errors=0.", and email counts are left out.
      if ( result.StatementsGenerated <= 0 )
      {
        return
          "RENLEVEX performance check completed; Accounts=" + result.AccountsProcessed +
          ", no monthly statements were pending, Existing=" + result.StatementsAlreadyExisting +
          ", Errors=" + result.Errors + ".";
      }

      return
        "RENLEVEX performance check completed; Accounts=" + result.AccountsProcessed +
        ", Generated=" + result.StatementsGenerated +
        ", Existing=" + result.StatementsAlreadyExisting +
        ", CustomerEmails=" + result.CustomerEmailsSent +
        ", RenlevexEmails=" + result.RenlevexEmailsSent +
        ", Errors=" + result.Errors + ".";
    }
  }
}
