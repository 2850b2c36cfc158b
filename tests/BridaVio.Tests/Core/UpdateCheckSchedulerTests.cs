/*
 * Calls RenlevexUpdateCheckScheduler.CheckNowAsync repeatedly while a fake update service returns
 * whatever each step sets, and records every version announced through UpdateAvailable. A check
 * that finds the current version announces nothing, a new version is announced only once however
 * often it is seen, and an exception from the service does not escape CheckNowAsync or stop later
 * versions from being announced.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Integration.Updates;
using Xunit;

namespace BridaVio.Tests.Core
{
    // The update check scheduler and the update-available dialog it raises.
    public class UpdateCheckSchedulerTests
    {
        sealed class Updates : IUpdateService
        {
            public Func<UpdateInfo> Next;
            /// <summary>
            /// Next runs inside CheckForUpdatesAsync, so a Next that throws makes the call itself
            /// throw rather than return a faulted task.
            /// </summary>
            public Task<UpdateInfo> CheckForUpdatesAsync() => Task.FromResult(Next());
            public Task DownloadAndInstallAsync(UpdateInfo update, IProgress<int> progress) => Task.CompletedTask;
            public Task<IReadOnlyList<KeyValuePair<string, DateTime>>> GetHistoryAsync() => null;
        }

        /// <summary>
        /// Discards every line, so this test depends only on what is announced.
        /// </summary>
        sealed class Log : IApplicationLogService
        {
            public void Emit(LogChannel channel, string message) { }
            public IReadOnlyList<ApplicationLogEntry> GetRecent(int maxEntries) => null;
            public int UnreadErrors => 0;
            public void MarkErrorsRead() { }
            public void Clear() { }
            public string LogFolder => null;
        }

        [Fact]
        public async Task EachNewVersionIsAnnouncedOnceAndServerFailuresAreSwallowed()
        {
            var updates = new Updates();
            using var scheduler = new RenlevexUpdateCheckScheduler(updates, new Log());
            var announced = new List<string>();
            scheduler.UpdateAvailable += u => announced.Add(u.AvailableVersion);

            // The available version equals the current one, so nothing is announced.
            updates.Next = () => new UpdateInfo { CurrentVersion = "1.0.0", AvailableVersion = "1.0.0" };
            await scheduler.CheckNowAsync();
            updates.Next = () => new UpdateInfo { CurrentVersion = "1.0.0", AvailableVersion = "1.1.0" };
            await scheduler.CheckNowAsync();
            // A second check that finds 1.1.0 again is not announced.
            await scheduler.CheckNowAsync();
            // The scheduler has to catch this WebException for the checks after it to run.
            updates.Next = () => throw new System.Net.WebException("update server down");
            await scheduler.CheckNowAsync();
            updates.Next = () => new UpdateInfo { CurrentVersion = "1.0.0", AvailableVersion = "1.2.0" };
            await scheduler.CheckNowAsync();

            // One entry per new version, in the order found; the failed check adds nothing.
            Assert.Equal(new[] { "1.1.0", "1.2.0" }, announced);
        }
    }
}
