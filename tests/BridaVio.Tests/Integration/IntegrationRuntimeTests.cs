/*
 * Drives the futures runtime's scheduler, position monitor, trackers, performance jobs, report
 * service, compliance client and export against the shared RuntimeFixture. Results are checked
 * through the fixture's log, the tracked objects and the mail sink. The class fixture is built
 * once for the class, and the signal tracker is static, so signals a test adds stay in the shared
 * list unless the test removes them. BackupRestoreTests stands apart and builds its own SQLite
 * database in a fresh folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Advisory;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Data.Sqlite;
using BridaVio.Futures.Integration.SystemOps;
using BridaVio.Tests.Licence;
using MimeKit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BridaVio.Tests.Integration
{
    // B30-B35 and the system jobs of BridaVio Futures, through the runtime and the adapters that
    // 003 Program.cs registers (RuntimeFixture).
    [Collection("BridaVio Futures runtime")]
    public class IntegrationRuntimeTests : IClassFixture<RuntimeFixture>
    {
        private readonly RuntimeFixture _f;

        public IntegrationRuntimeTests(RuntimeFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// Parses every .eml in the sink written from one second before sinceUtc with MimeKit and
        /// looks for one addressed to `to` whose subject contains `subject`. The one-second margin
        /// covers coarse file timestamps.
        /// </summary>
        private static bool MailSent(DateTime sinceUtc, string to, string subject)
        {
            return Directory.GetFiles(LicenceTestSetup.MailSinkFolder(), "*.eml")
                .Where(f => File.GetLastWriteTimeUtc(f) >= sinceUtc.AddSeconds(-1))
                .Select(f => MimeMessage.Load(f))
                .Any(m => m.To.Mailboxes.Any(a => a.Address == to) && m.Subject.Contains(subject));
        }

        [Fact]
        public async Task SchedulerRunsATradingCycleThatSkipsAnalysisWithoutALicenceButEvaluatesSignals()
        {
            // The signal is 30 hours old, with its stop 10 percent below and its target 10 percent
            // above the fixture price; its age, not its price, is what the test expects to expire
            // it.
            var stale = new TAdvisorySignal
            {
                Symbol = "BTCUSDT", Timeframe = "1h", Direction = "LONG", CreatedAt = DateTime.UtcNow.AddHours(-30),
                Entry = RuntimeFixture.Price, StopLoss = RuntimeFixture.Price * 0.9m, TakeProfit1 = RuntimeFixture.Price * 1.1m
            };
            TAdvisorySignalTracker.mAddSignalIfNotExists(stale);
            var scheduler = _f.Provider.GetRequiredService<ITradingScheduler>();
            // The count is read before the run because other tests may already have run the shared
            // scheduler; this cycle must add exactly one.
            int ok = scheduler.Status.SuccessCount;

            await scheduler.RunOnceAsync();

            Assert.Equal(ok + 1, scheduler.Status.SuccessCount);
            // The run still counts as a success even though the fixture's log shows the licence
            // check failing.
            Assert.True(_f.Logged("[LicenseManager] Invalid License"));
            // Status is read from the same object that was handed to the tracker.
            Assert.Equal(TAdvisorySignalStatus.Expired, stale.Status);
        }

        [Fact]
        public async Task PositionMonitorClosesAPositionThatHitItsTakeProfit()
        {
            var bot = _f.Runtime.BotController;
            // The open sets its targets at 1.01 and 0.98 times the fixture price.
            var opened = await bot.mOpenFuturesTPSL("BTCUSDT", true, 10, 0.01m, RuntimeFixture.Price * 1.01m, RuntimeFixture.Price * 0.98m);
            Assert.True(opened.Success, opened.Message);
            // The record is found by matching its open order id, as text, against the id the open
            // returned.
            var record = bot.FuturesTracker.Positions.Single(p => p.OpenOrderId.ToString() == opened.OrderId);

            // The market trades through the take-profit one second later.
            _f.AppendCandles(new[] { (DateTime.UtcNow.AddSeconds(1), RuntimeFixture.Price * 1.02m, RuntimeFixture.Price * 1.015m) });
            // The wait lets the appended candle's timestamp, set one second ahead, pass into the
            // past before polling starts.
            await Task.Delay(1500);
            // Polls up to 40 times, half a second apart (about 20 seconds), and stops as soon as
            // the record closes.
            for (int i = 0; i < 40 && record.IsOpen; i++)
            {
                await _f.Runtime.FuturesPositionMonitor.RunOnceAsync(CancellationToken.None);
                if (record.IsOpen) await Task.Delay(500);
            }

            Assert.False(record.IsOpen);
            // Both prices of the appended candle lie above the 1.01 target, so the close must be
            // recorded as TakeProfit.
            Assert.Equal(global::GallaVia.TFuturesExitReason.TakeProfit, record.ExitReason);
        }

        [Fact]
        public async Task PositionMonitorTellsTheScreensWhenAClosedPositionIsRecorded()
        {
            // A tracked position the exchange no longer holds, as after a TP/SL fill there.
            var record = _f.Runtime.BotController.FuturesTracker.mRecordEntry("BTCUSDT", true, RuntimeFixture.Price, 0.01m, 10, null, null, 4343, null, null);
            bool toldClosed = false;
            // The flag is set only if the record is already closed when PositionChanged fires, so
            // an event raised before the close does not count; |= keeps the flag true once it is
            // set.
            _f.Provider.GetRequiredService<IAppEvents>().PositionChanged += (s, p) => toldClosed |= !record.IsOpen;

            // Polls the same way as above, stopping once the screens have been told of the close.
            for (int i = 0; i < 40 && !toldClosed; i++)
            {
                await _f.Runtime.FuturesPositionMonitor.RunOnceAsync(CancellationToken.None);
                if (!toldClosed) await Task.Delay(500);
            }

            Assert.True(toldClosed);
        }

        [Fact]
        public async Task ExecutedTradesOfAShortPositionAreShort()
        {
            var tracker = _f.Runtime.BotController.FuturesTracker;
            // Records a short entry (false in the second argument) under order id 4242 and closes
            // it at 0.99 of the fixture price.
            var record = tracker.mRecordEntry("BTCUSDT", false, RuntimeFixture.Price, 0.01m, 10, null, null, 4242, null, null);
            tracker.mRecordExit(record.Id, RuntimeFixture.Price * 0.99m, global::GallaVia.TFuturesExitReason.TakeProfit, 10m);

            // The window runs from an hour ago to a minute ahead, so it covers the trades just
            // recorded.
            var trades = await _f.Provider.GetRequiredService<IPositionTracker>().GetExecutedTradesAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1));

            var rows = trades.Where(t => t.OrderId == "4242").ToList();
            Assert.Equal(new[] { "Open", "Close" }, rows.Select(t => t.Action));
            // Both the open row and the close row must carry the Short side.
            Assert.All(rows, t => Assert.Equal(FuturesSide.Short, t.Side));
        }

        [Fact]
        public async Task SignalWhoseGateFailedShowsAsFailedWithItsReason()
        {
            var signal = new TAdvisorySignal
            {
                Symbol = "BTCUSDT", Timeframe = "1h", Direction = "LONG", CreatedAt = DateTime.UtcNow, Entry = RuntimeFixture.Price,
                GateEvaluated = true, GatePass = false, GateReason = "EVNet below minimum"
            };
            TAdvisorySignalTracker.mAddSignalIfNotExists(signal);

            // The signal is looked up by Id among everything the adapter returns, since the shared
            // list holds other tests' signals too.
            var shown = (await _f.Provider.GetRequiredService<ISignalTracker>().GetAllSignalsAsync()).Single(s => s.Id == signal.Id);

            Assert.Equal(GateResult.Fail, shown.Gate);
            Assert.Equal("EVNet below minimum", shown.GateReason);
        }

        [Fact]
        public async Task SignalPurgePreviewKeepsTheGrandchildOfAGatePassedSignal()
        {
            // 400 days back is far past the 30-day retention, so all three closed signals are old
            // enough to purge on age alone.
            var old = DateTime.UtcNow.AddDays(-400);
            // closed builds a closed signal with the given parent, closed that many minutes after
            // it was created.
            Func<Guid, int, TAdvisorySignal> closed = (parent, minutes) => new TAdvisorySignal
            {
                Symbol = "BTCUSDT", Timeframe = "1h", Direction = "LONG", CreatedAt = old, ClosedAt = old.AddMinutes(minutes),
                Status = TAdvisorySignalStatus.Closed, ParentSignalId = parent
            };
            // Guid.Empty marks the top of the chain, and only this top signal passed its gate.
            var parentSignal = closed(Guid.Empty, 10);
            parentSignal.GatePass = true;
            var child = closed(parentSignal.Id, 20);
            var grandchild = closed(child.Id, 30);
            // Each add must return true, which shows none of the three was already tracked.
            foreach (var s in new[] { parentSignal, child, grandchild }) Assert.True(TAdvisorySignalTracker.mAddSignalIfNotExists(s));
            try
            {
                // Only a preview is taken, so nothing is deleted; the child and grandchild must
                // stay out of the candidates because an ancestor passed its gate.
                var preview = await _f.Provider.GetRequiredService<ISignalTracker>().PreviewPurgeAsync(new SignalPurgeOptions { RetentionDays = 30 });

                Assert.DoesNotContain(grandchild.Id, preview.CandidateIds);
                Assert.DoesNotContain(child.Id, preview.CandidateIds);
            }
            finally
            {
                // Removed in finally, so a failed assertion leaves none of the three in the shared
                // tracker.
                TAdvisorySignalTracker.mRemoveSignalsAndSave(new[] { parentSignal.Id, child.Id, grandchild.Id });
            }
        }

        [Fact]
        public async Task MonthlyStatementIsGeneratedAndEmailed()
        {
            var now = DateTime.UtcNow;
            // The first day of last month at midnight UTC. AddMonths rolls January back to
            // December of the previous year.
            var lastMonth = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-1);
            // The account starts last month with the values 1000 and 20, so one monthly statement
            // is due.
            _f.Runtime.PerformanceAccountInitializer.Initialize(_f.Runtime.LicenseManager.BridaVioUser, 1000m, 20m, lastMonth, "Trader");

            var result = await _f.Runtime.PerformanceCycle.RunAsync(CancellationToken.None);

            Assert.True(result.Success, result.Message);
            Assert.Equal(1, result.StatementsGenerated);
            Assert.Equal(1, result.CustomerEmailsSent);
            // The statement mail must reach the licensed user's address.
            Assert.True(MailSent(now, "trader@localhost", "[RENLEVEX PERFORMANCE] Monthly Statement"));
        }

        [Fact]
        public async Task SignedHwmAgreementTakesOverAnAccountThatHasNone()
        {
            var now = DateTime.UtcNow;
            var lastMonth = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-1);
            _f.Runtime.PerformanceAccountInitializer.Initialize(_f.Runtime.LicenseManager.BridaVioUser, 1000m, 20m, lastMonth, "Trader");

            // The agreement's id, its 1500 baseline and its 25 percent fee are expected to replace
            // the values the account was set up with.
            await _f.Runtime.HwmRollover.ObserveSignedAgreementAsync(new SignedAgreement
            {
                AgreementId = "7", Version = "1", TermsSha256 = "ab12", EffectiveDateUtc = lastMonth,
                OpeningBaselineUsdt = 1500m, FeePercent = 25m, customer_display_name = "Trader"
            }, CancellationToken.None);

            var account = _f.Runtime.PerformanceAccountStore.Load();
            Assert.Equal("7", account.HwmAgreementId);
            Assert.Equal(1500m, account.InitialHighWaterMark);
            Assert.Equal(25m, account.PerformanceFeePercent);
        }

        [Fact]
        public void TradingControlMessageOfTheLicenceBlocksNewTrades()
        {
            // The fixture's licence carries a trading-control message, so new trades are blocked,
            // with the fixture's reason recorded on the bot.
            Assert.False(_f.Runtime.AllowNewTrades);
            Assert.True(_f.Runtime.BotController.BlockByRemoteAdmin);
            Assert.Equal(RuntimeFixture.BlockReason, _f.Runtime.BotController.BlockRemoteReason);
        }

        [Fact]
        public async Task CompliancePairingIsRefusedSoNoAutomatedPositionIsAllowed()
        {
            int port = FreePort();
            var stub = Path.Combine(RepoRoot(), "stubs", "ComplianceServer", "compliance_server.py");
            // Starts the Python compliance stub from the repository on that port; python3 has to
            // be on PATH.
            using (var server = Process.Start(new ProcessStartInfo("python3", "\"" + stub + "\" " + port) { UseShellExecute = false }))
            {
                try
                {
                    // The runtime reaches the stub through this variable. It is cleared in finally
                    // so that later tests do not call a killed server.
                    Environment.SetEnvironmentVariable("BRIDAVIO_COMPLIANCE_URL", "http://localhost:" + port);
                    await WaitForPort(port);

                    Assert.False(await _f.Runtime.InitializeComplianceAsync("machine-1"));
                    // The stub refuses pairing with status 403. No compliance status is recorded,
                    // and automated positions stay disallowed.
                    var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _f.Runtime.ComplianceManager.PairAsync(new string('A', 48)));
                    Assert.Contains("403", refused.Message);
                    Assert.Null(_f.Runtime.ComplianceManager.LastStatus);
                    Assert.False(await _f.Runtime.ComplianceManager.CanOpenAutomatedPositionAsync());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("BRIDAVIO_COMPLIANCE_URL", null);
                    server.Kill();
                }
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port, which is released again before its
            // number is returned for the stub.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static async Task WaitForPort(int port)
        {
            // Tries for about five seconds (50 tries, 100 ms apart) and returns whether or not the
            // stub has started listening.
            for (int i = 0; i < 50; i++)
            {
                try { using (var c = new TcpClient()) { await c.ConnectAsync("localhost", port); return; } }
                catch (SocketException) { await Task.Delay(100); }
            }
        }

        private static string RepoRoot()
        {
            // Walks up from the test binaries' folder to the first ancestor that holds a stubs
            // folder.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        [Fact]
        public async Task TradingActivityReportIsEmailed()
        {
            var now = DateTime.UtcNow;

            await _f.Runtime.TradingActivityReportService.RunAsync(CancellationToken.None);

            // The report must go both to the user and to the performance address.
            Assert.True(MailSent(now, "trader@localhost", "7-Day Trading Activity Report"));
            Assert.True(MailSent(now, "performance@vendor.example", "7-Day Trading Activity Report"));
        }

        [Fact]
        public async Task SignalsExportToCsv()
        {
            var store = _f.Provider.GetRequiredService<ISignalStore>();
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid() };
            // Two short signals whose GateReason holds a comma are upserted, to check the CSV
            // quoting.
            await store.UpsertAsync(ids.Select(id => new AdvisorySignal
            {
                Id = id, CreatedAtUtc = DateTime.UtcNow, Symbol = "BTCUSDT", Timeframe = "1h", Direction = FuturesSide.Short,
                Entry = 1234.5m, Confidence = 81, GateReason = "EV, net", Rationale = new string[0]
            }));
            var path = Path.Combine(LicenceTestSetup.NewFolder(), "signals.csv");

            // Take is set high so the query returns every stored signal, including these two.
            var all = await store.QueryAsync(new SignalQuery { Take = 100000 });
            await _f.Provider.GetRequiredService<IExportService>().ExportSignalsAsync(path, all.Items);

            var lines = File.ReadAllLines(path);
            Assert.StartsWith("Id,CreatedAtUtc,Symbol", lines[0]);
            // Each id must start a row showing Short, entry 1234.5 and confidence 81 in adjacent
            // columns, with the comma-holding reason quoted.
            Assert.All(ids, id => Assert.Contains(lines, l => l.StartsWith(id + ",") && l.Contains(",Short,1234.5,81,") && l.Contains("\"EV, net\"")));
        }
    }

    /// <summary>
    /// Builds its own database in a fresh folder and does not use the runtime fixture.
    /// </summary>
    public class BackupRestoreTests
    {
        [Fact]
        public async Task DatabaseBackupIsRestoredAtTheNextStart()
        {
            var db = new Db(Path.Combine(LicenceTestSetup.NewFolder(), "futures.db"));
            new SchemaMigrator(db).Migrate();
            var settings = new SettingsRepository(db);
            var service = new BackupRestoreService(db, new BackupRepository(db));
            settings.Set("theme", "Dark");

            var backup = await service.BackupNowAsync();
            settings.Set("theme", "Light");
            // RestoreAsync only stages the backup: the live setting still reads Light until
            // ApplyPendingRestore runs at the next start and brings back Dark.
            await service.RestoreAsync(backup.Path);
            Assert.Equal("Light", settings.Get("theme", ""));
            BackupRestoreService.ApplyPendingRestore(db.Path);

            Assert.Equal("Dark", settings.Get("theme", ""));
        }
    }
}
