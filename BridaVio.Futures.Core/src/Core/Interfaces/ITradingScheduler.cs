/*
 * Controls a recurring trading job: Start, Pause, Resume and Stop drive its state, IntervalSeconds
 * can be set, RunOnceAsync triggers a single run, and BalanceUpdated reports a decimal balance.
 */
using System;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface ITradingScheduler
    {
        SchedulerState State { get; }
        ScheduledJobStatus Status { get; }
        int IntervalSeconds { get; set; }

        event System.Action<decimal> BalanceUpdated;

        void Start();

        void Pause();

        void Resume();

        void Stop();

        Task RunOnceAsync();

        Task<T> RunExclusiveAsync<T>(Func<Task<T>> operation, string operationName);
    }
}
