/*
 * Declares a scheduler with start, pause, resume and stop, a settable interval in seconds, a
 * single run, a balance event, and exclusive execution of named operations.
 */
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using System;
using System.Threading.Tasks;

namespace BridaVio.Futures.Core.Interfaces;

public interface ITradingScheduler
{
    SchedulerState State { get; }
    ScheduledJobStatus Status { get; }
    int IntervalSeconds { get; set; }
    event Action<decimal> BalanceUpdated;
    void Start();
    void Pause();
    void Resume();
    void Stop();
    Task RunOnceAsync();
    Task<T> RunExclusiveAsync<T>(
        Func<Task<T>> operation,
        string operationName
    );
}
