/*
 * Runs TradingScheduler against a fake engine that counts its calls, a log that records its lines,
 * and a settings service on a fresh SQLite file for each test. The settings service and the
 * scheduler receive the same AppEvents instance, and a handler on that instance collects the
 * scheduler's state changes. The tests cover the timed start, pause, resume and stop, a run-now
 * after stop, the overlap guard on cycles and on exclusive maintenance work, and the counting of
 * cycle results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Core.Scheduling;
using BridaVio.Futures.Data;
using BridaVio.Futures.Data.Sqlite;
using Xunit;

namespace BridaVio.Tests.Core
{
    // The scheduler the StatusRail drives and the runtime's trading cycle runs on.
    public class TradingSchedulerTests
    {
        /// <summary>
        /// Each call increments Calls and stores the token it was given. The task it returns comes
        /// from Next, so a test can pick the cycle result or hand back a task that stays pending.
        /// </summary>
        sealed class Engine : IRenlevexTradingEngine
        {
            /// <summary>
            /// Interlocked keeps the count exact if a cycle starts on another thread while the test
            /// thread polls the value.
            /// </summary>
            public int Calls;
            /// <summary>
            /// Holds the token from the most recent cycle, so a test can check whether that token
            /// was cancelled.
            /// </summary>
            public CancellationToken Token;
            /// <summary>
            /// By default a cycle completes at once with Success and a zero balance, so tests that
            /// don't set Next still get a successful cycle.
            /// </summary>
            public Func<Task<TradingCycleResult>> Next = () => Task.FromResult(new TradingCycleResult { Success = true, Balance = 0m });
            public Task<TradingCycleResult> RunFuturesAnalysisAsync(CancellationToken ct) { Interlocked.Increment(ref Calls); Token = ct; return Next(); }
        }

        /// <summary>
        /// Only Emit keeps anything; the other members return null, zero or nothing.
        /// </summary>
        sealed class Log : IApplicationLogService
        {
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// Each line is stored as "channel: message". For example, LogChannel.Error with "Cycle
            /// failed: exchange unreachable" becomes the exact line the failure test looks for. The
            /// lock keeps Add safe if Emit is called from more than one thread.
            /// </summary>
            public void Emit(LogChannel channel, string message) { lock (Lines) Lines.Add(channel + ": " + message); }
            public IReadOnlyList<ApplicationLogEntry> GetRecent(int maxEntries) => null;
            public int UnreadErrors => 0;
            public void MarkErrorsRead() { }
            public void Clear() { }
            public string LogFolder => null;
        }

        /// <summary>
        /// Each call puts the database in a folder named by a new GUID, so tests never share stored
        /// settings.
        /// </summary>
        static TradingSettingsService Settings(AppEvents events)
        {
            var db = new Db(Path.Combine(Path.GetTempPath(), "bv-tests", Guid.NewGuid().ToString("N"), "renlevex.futures.db"));
            // The schema has to be migrated before the repository reads or writes settings.
            new SchemaMigrator(db).Migrate();
            return new TradingSettingsService(new SettingsRepository(db), events);
        }

        [Fact]
        public async Task StartRunsCyclesOnTheTimerAndPauseResumeStopFollowTheRail()
        {
            var events = new AppEvents();
            var states = new List<SchedulerState>();
            events.SchedulerStateChanged += (_, s) => states.Add(s);
            var settings = Settings(events);
            // With a 5 second interval, the first timed cycle is the only one expected within the
            // polling window.
            await settings.SaveAsync(new TradingSettings { ExecutionIntervalSeconds = 5 });
            var engine = new Engine();
            using var scheduler = new TradingScheduler(engine, events, new Log(), settings);

            scheduler.Start();
            // Polls every 100 ms for at most 100 rounds, about 10 seconds, and stops as soon as
            // the engine has been called once.
            for (var i = 0; i < 100 && engine.Calls == 0; i++) await Task.Delay(100);
            Assert.Equal(1, engine.Calls);
            // A running scheduler reports its next run time; the pause below clears it.
            Assert.NotNull(scheduler.Status.NextRunUtc);

            scheduler.Pause();
            Assert.Null(scheduler.Status.NextRunUtc);
            scheduler.Resume();
            scheduler.Stop();
            scheduler.Resume(); // only a paused scheduler resumes
            Assert.Equal(SchedulerState.Stopped, scheduler.State);
            // Only four events are expected, so a resume after Stop that raised a state change
            // would add a fifth entry and fail the test.
            Assert.Equal(new[] { SchedulerState.Running, SchedulerState.Paused, SchedulerState.Running, SchedulerState.Stopped }, states.ToArray());

            // Saving settings (FuturesControl) re-times the scheduler.
            await settings.SaveAsync(new TradingSettings { ExecutionIntervalSeconds = 45 });
            // The save raises no direct call on the scheduler, yet its interval follows the saved
            // value.
            Assert.Equal(45, scheduler.IntervalSeconds);
        }

        [Fact]
        public async Task RunNowAfterStopRunsACycleThatIsNotCancelled()
        {
            var events = new AppEvents();
            var engine = new Engine();
            using var scheduler = new TradingScheduler(engine, events, new Log(), Settings(events));

            scheduler.Start();
            scheduler.Stop();
            await scheduler.RunOnceAsync();

            Assert.Equal(1, engine.Calls);
            Assert.False(engine.Token.IsCancellationRequested);
        }

        [Fact]
        public async Task OverlapGuardSkipsACycleAndRefusesMaintenanceWhileOneRuns()
        {
            var events = new AppEvents();
            var log = new Log();
            var engine = new Engine();
            // Each cycle's task stays pending until release is completed, which keeps the first
            // cycle in progress.
            var release = new TaskCompletionSource<TradingCycleResult>();
            engine.Next = () => release.Task;
            using var scheduler = new TradingScheduler(engine, events, log, Settings(events));

            // Not awaited, so this cycle is still in progress for the next three calls.
            var running = scheduler.RunOnceAsync();
            // The second run returns without calling the engine (Calls stays 1) and logs a line
            // that contains "overlap guard".
            await scheduler.RunOnceAsync();
            // Exclusive maintenance work is refused with InvalidOperationException while a cycle
            // runs.
            await Assert.ThrowsAsync<InvalidOperationException>(() => scheduler.RunExclusiveAsync(() => Task.FromResult(1), "purge"));
            Assert.Equal(1, engine.Calls);
            Assert.Contains(log.Lines, l => l.Contains("overlap guard"));

            release.SetResult(new TradingCycleResult { Success = true, Balance = 10m });
            await running;
            // Once the cycle has finished, the exclusive delegate runs and its value, 7, comes
            // back to the caller.
            Assert.Equal(7, await scheduler.RunExclusiveAsync(() => Task.FromResult(7), "purge"));
        }

        [Fact]
        public async Task CycleResultsAreCountedAndAFailureLogsTheEngineMessage()
        {
            var events = new AppEvents();
            var log = new Log();
            var engine = new Engine();
            using var scheduler = new TradingScheduler(engine, events, log, Settings(events));
            decimal? balance = null;
            // The handler keeps the last balance raised; the final 123 shows the failed cycle did
            // not replace it.
            scheduler.BalanceUpdated += b => balance = b;

            engine.Next = () => Task.FromResult(new TradingCycleResult { Success = true, Balance = 123m });
            await scheduler.RunOnceAsync();
            engine.Next = () => Task.FromResult(new TradingCycleResult { Success = false, Message = "exchange unreachable" });
            await scheduler.RunOnceAsync();

            Assert.Equal(123m, balance);
            Assert.Equal(1, scheduler.Status.SuccessCount);
            Assert.Equal(1, scheduler.Status.FailureCount);
            // The failure is logged on the Error channel with the engine's message after "Cycle
            // failed: ".
            Assert.Contains(log.Lines, l => l == "Error: Cycle failed: exchange unreachable");
        }
    }
}
