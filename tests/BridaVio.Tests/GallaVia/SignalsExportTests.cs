/*
 * Runs FrmCrypro's advisor timer callbacks and the signal tracker's CSV export against a local
 * exchange held in files, then checks the tracked signals, the saved signal file and the mail
 * sink. Each tick test writes symbols.json, state.json and a 4h and a 15m candle CSV into a fresh
 * folder and points BRIDAVIO_EXCHANGE_DIR at it. It then builds a FrmCrypro without running its
 * constructor, fills the private fields the tick reads by reflection, and invokes the private
 * async tick methods. TAdvisorySignalTracker's list is static, so each test clears it first and
 * removes the signals it made before asserting.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Advisory;
using BridaVio.Tests.Advisory;
using BridaVio.Tests.Licence;
using BridaVioNetLibrary;
using GallaVia;
using Xunit;

namespace BridaVio.Tests.GallaVia
{
    // TAdvisorySignalTracker keeps one static list, shared with the advisory tests.
    [Collection("AdvisorySignals")]
    public class SignalsExportTests
    {
        // The advisor scheduler's two timer callbacks, run on a pool thread as its timers run
        // them, over a rising BTCUSDT on the local exchange: the tick (AdvisorTickSafeAsync →
        // mAnalyseSymb) takes the engine's LONG, tracks, gates and saves it and mails it; the report
        // tick mails the PnL report and the signal summary. FrmCrypro can't be built under Mono (see
        // FormDataFilesTests), so its fields get what its designer code and Form1_Shown give them.
        [Fact]
        public void AdvisorTicks_TrackAndMailTheSignal_ThenMailTheReports()
        {
            // A fresh folder per run acts as the local exchange; klines holds one CSV per symbol
            // and timeframe, named SYMBOL_TF.csv.
            string lExchange = LicenceTestSetup.NewFolder();
            Directory.CreateDirectory(Path.Combine(lExchange, "klines"));
            File.WriteAllText(Path.Combine(lExchange, "symbols.json"), "[{\"Symbol\":\"BTCUSDT\",\"StepSize\":0.001,\"MinQuantity\":0.001,\"TickSize\":0.1,\"MinNotional\":5}]");
            File.WriteAllText(Path.Combine(lExchange, "state.json"), "{\"FuturesWalletBalance\":1000}");
            // lEnd is now rounded down to a 15-minute boundary in ticks, so both series end on a
            // bar edge: at 10:07:30 the remainder is 7.5 minutes and lEnd becomes 10:00:00.
            var lEnd = new DateTime(DateTime.UtcNow.Ticks - DateTime.UtcNow.Ticks % TimeSpan.FromMinutes(15).Ticks, DateTimeKind.Utc);
            // Both series start at 100000 and drift up (4h: 120 bars at 0.003, 15m: 400 bars at
            // 0.001), the rising market under which the test expects LONG. Rows are ISO UTC time,
            // then open, high, low, close and volume, formatted with invariant culture so decimals
            // keep a dot on any locale.
            foreach (var (lTf, lSpan, lCount, lDrift) in new[] { ("4h", TimeSpan.FromHours(4), 120, 0.003m), ("15m", TimeSpan.FromMinutes(15), 400, 0.001m) })
                File.WriteAllLines(Path.Combine(lExchange, "klines", "BTCUSDT_" + lTf + ".csv"), AdvisoryEngineTests.mCandles(lCount, lSpan, lEnd, 100000m, lDrift)
                    .Select(c => string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ},{1},{2},{3},{4},{5}", c.Time, c.Open, c.High, c.Low, c.Close, c.Volume)));
            // The variable is process-wide, so it is set before anything below reads the exchange.
            Environment.SetEnvironmentVariable("BRIDAVIO_EXCHANGE_DIR", lExchange);

            // GetUninitializedObject skips the constructor and designer code, so every field stays
            // null until Set fills it. SuppressFinalize keeps the finalizer from running on this
            // half-built Form.
            var lForm = (FrmCrypro)FormatterServices.GetUninitializedObject(typeof(FrmCrypro));
            GC.SuppressFinalize(lForm);
            // Set writes a private instance field by name. A misspelt name makes GetField return
            // null, and the SetValue call then throws.
            void Set(string vName, object vValue) => typeof(FrmCrypro).GetField(vName, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(lForm, vValue);
            // Tick invokes a private parameterless method on a pool thread and blocks on the Task
            // it returns. The callback therefore runs off the test thread, as its timer would run
            // it, and any failure comes out of Wait as an AggregateException.
            void Tick(string vName) => Task.Run(() => (Task)typeof(FrmCrypro).GetMethod(vName, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(lForm, null)).Wait();
            // Maximum is set before Value in the initialiser; with the default Maximum of 100,
            // values such as 3600 would throw.
            NumericUpDown Nup(decimal v) => new NumericUpDown { Maximum = 100000m, Value = v };
            // The uninitialised form holds null here, and the tick locks on this object.
            Set("_advisorLock", new object());
            Set("txtCurrentSymbol", new TextBox { Text = "BTCUSDT" });
            Set("cboFutureTF", new ComboBox { Items = { "4h" }, SelectedIndex = 0 });
            Set("cboFutureModelType", new ComboBox { Items = { "Normal" }, SelectedIndex = 0 });
            Set("nupLeverage", Nup(10)); Set("nupBtcPercent", Nup(2)); Set("nupConfTh", Nup(70)); Set("nupBtcTrade", Nup(0)); Set("nupReportTime", Nup(3600));
            // chkFutAutoExec stays unchecked, so no order is placed in this test. chkSendReject is
            // checked in this test only.
            Set("chkUseTP2", new CheckBox()); Set("chkAdaptiveAllocation", new CheckBox()); Set("chkFutAutoExec", new CheckBox()); Set("chkSendReject", new CheckBox { Checked = true });
            // Protect Base64-encodes the bytes mProtect returns; this is the form in which
            // TBridaVioUser is given its key, secret and password.
            string Protect(string v) => Convert.ToBase64String(TDpapiHelper.mProtect(v));
            var lLicence = new TLicenseInfo("1.0", Environment.MachineName, DateTime.UtcNow, "trader@localhost", DateTime.UtcNow, false, "", "Trial", 0);
            // The mails the ticks send are read back later from LicenceTestSetup.MailSinkFolder.
            var lManager = LicenceTestSetup.NewManager(new TBridaVioUser("trader@localhost", lLicence, Protect("test-key"), Protect("test-secret"), Protect("pw")));
            // One bot controller is shared by the advisory and PnL services, so both act on the
            // same manager and exchange.
            var lBot = new TBotController(lManager);
            Set("licenseManager", lManager);
            Set("_botCtrl", lBot);
            Set("_advisorService", new TAdvisoryService(lBot));
            Set("_pnlService", new TFuturesTradeTracker.TFuturesLivePnlService(lBot));

            // lStart is backed off one second so that a mail written in the same second as the
            // tick still passes the timestamp filter below.
            var lStart = DateTime.UtcNow.AddSeconds(-1);
            // Clearing every tracked signal first means Single() below can only find the signal
            // this tick made.
            TAdvisorySignalTracker.mRemoveSignals(TAdvisorySignalTracker.mGetAllSignals().Select(s => s.Id).ToList());
            // The signal tick runs first, so the signal exists when the report tick mails the PnL
            // report and the summary.
            Tick("AdvisorTickSafeAsync");
            Tick("AdvisorReportTickSafeAsync");

            // Single throws if the tick tracked no signal or more than one. The signal is removed
            // before asserting, so a failed assertion does not leave it in the static list.
            var lSignal = TAdvisorySignalTracker.mGetAllSignals().Single();
            TAdvisorySignalTracker.mRemoveSignals(new[] { lSignal.Id });
            Assert.Equal(("BTCUSDT", "4h", "LONG", true), (lSignal.Symbol, lSignal.Timeframe, lSignal.Direction, lSignal.GateEvaluated));
            // The saved file must hold the new Id, which shows the tick saved the signal as well
            // as tracking it.
            Assert.Contains(lSignal.Id.ToString(), File.ReadAllText(TAdvisorySignalTracker.SignalPath));
            // Only .eml files written since lStart count, so older mails in the shared sink folder
            // are ignored.
            var lMails = Directory.GetFiles(LicenceTestSetup.MailSinkFolder(), "*.eml").Where(f => File.GetLastWriteTimeUtc(f) >= lStart).Select(File.ReadAllText).ToList();
            // Each subject must appear in at least one of those mails; the order and number of
            // mails are not checked.
            foreach (var lSubject in new[] { "Subject: [SIGNAL] BTCUSDT 4h LONG", "Subject: [PNL SUMMARY] BTCUSDT", "Subject: Advisory Future Summary Report" })
                Assert.Contains(lMails, m => m.Contains(lSubject));
        }

        // A12 with auto-execution on, over the same rising BTCUSDT: with a futures balance the
        // tick places the LONG on the local exchange and the saved signal keeps its order; with none
        // (no-balance mode) the order is skipped and the signal is not recorded as auto-opened.
        [Fact]
        public void AdvisorTick_WithAutoExec_SavesTheOrder_AndASkipIsNotAutoOpened()
        {
            (BridaVio.Advisory.TAdvisorySignal, string) Tick(decimal vBalance)
            {
                // Each call builds a whole fresh setup, because only the FuturesWalletBalance in
                // state.json differs between the two runs. It returns the one tracked signal and
                // the saved file's text.
                string lExchange = LicenceTestSetup.NewFolder();
                Directory.CreateDirectory(Path.Combine(lExchange, "klines"));
                File.WriteAllText(Path.Combine(lExchange, "symbols.json"), "[{\"Symbol\":\"BTCUSDT\",\"StepSize\":0.001,\"MinQuantity\":0.001,\"TickSize\":0.1,\"MinNotional\":5}]");
                // The balance is written with invariant culture so the JSON number keeps a dot on
                // any locale.
                File.WriteAllText(Path.Combine(lExchange, "state.json"), "{\"FuturesWalletBalance\":" + vBalance.ToString(CultureInfo.InvariantCulture) + "}");
                var lEnd = new DateTime(DateTime.UtcNow.Ticks - DateTime.UtcNow.Ticks % TimeSpan.FromMinutes(15).Ticks, DateTimeKind.Utc);
                foreach (var (lTf, lSpan, lCount, lDrift) in new[] { ("4h", TimeSpan.FromHours(4), 120, 0.003m), ("15m", TimeSpan.FromMinutes(15), 400, 0.001m) })
                    File.WriteAllLines(Path.Combine(lExchange, "klines", "BTCUSDT_" + lTf + ".csv"), AdvisoryEngineTests.mCandles(lCount, lSpan, lEnd, 100000m, lDrift)
                        .Select(c => string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ},{1},{2},{3},{4},{5}", c.Time, c.Open, c.High, c.Low, c.Close, c.Volume)));
                // Resetting the variable on each call makes the second tick read the new folder
                // and not the first one.
                Environment.SetEnvironmentVariable("BRIDAVIO_EXCHANGE_DIR", lExchange);

                var lForm = (FrmCrypro)FormatterServices.GetUninitializedObject(typeof(FrmCrypro));
                GC.SuppressFinalize(lForm);
                void Set(string vName, object vValue) => typeof(FrmCrypro).GetField(vName, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(lForm, vValue);
                NumericUpDown Nup(decimal v) => new NumericUpDown { Maximum = 100000m, Value = v };
                Set("_advisorLock", new object());
                Set("txtCurrentSymbol", new TextBox { Text = "BTCUSDT" });
                Set("cboFutureTF", new ComboBox { Items = { "4h" }, SelectedIndex = 0 });
                Set("cboFutureModelType", new ComboBox { Items = { "Normal" }, SelectedIndex = 0 });
                // No PnL service or nupReportTime is set here, since only the advisor tick runs.
                Set("nupLeverage", Nup(10)); Set("nupBtcPercent", Nup(2)); Set("nupConfTh", Nup(70)); Set("nupBtcTrade", Nup(0)); Set("nupConfML", Nup(0));
                // chkFutAutoExec is checked, so the tick tries to place the LONG on the exchange.
                Set("chkUseTP2", new CheckBox()); Set("chkAdaptiveAllocation", new CheckBox()); Set("chkFutAutoExec", new CheckBox { Checked = true }); Set("chkSendReject", new CheckBox()); Set("chkUseML", new CheckBox());
                string Protect(string v) => Convert.ToBase64String(TDpapiHelper.mProtect(v));
                var lLicence = new TLicenseInfo("1.0", Environment.MachineName, DateTime.UtcNow, "trader@localhost", DateTime.UtcNow, false, "", "Trial", 0);
                var lManager = LicenceTestSetup.NewManager(new TBridaVioUser("trader@localhost", lLicence, Protect("test-key"), Protect("test-secret"), Protect("pw")));
                var lBot = new TBotController(lManager);
                Set("licenseManager", lManager);
                Set("_botCtrl", lBot);
                Set("_advisorService", new TAdvisoryService(lBot));

                TAdvisorySignalTracker.mRemoveSignals(TAdvisorySignalTracker.mGetAllSignals().Select(s => s.Id).ToList());
                // Only the advisor tick runs, on a pool thread; the call waits for it to finish.
                Task.Run(() => (Task)typeof(FrmCrypro).GetMethod("AdvisorTickSafeAsync", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(lForm, null)).Wait();
                var lSignal = TAdvisorySignalTracker.mGetAllSignals().Single();
                // The file is read while the signal is still tracked, before mRemoveSignals drops
                // it.
                string lSaved = File.ReadAllText(TAdvisorySignalTracker.SignalPath);
                TAdvisorySignalTracker.mRemoveSignals(new[] { lSignal.Id });
                return (lSignal, lSaved);
            }

            // With a balance of 1000 the order is placed. The signal is marked executed and
            // auto-opened and has an OrderId, and the saved JSON holds that id in the indented
            // form "OrderId": "…".
            var (lPlaced, lSaved) = Tick(1000m);
            Assert.Equal(("LONG", true, true), (lPlaced.Direction, lPlaced.ExecutedOnBinance, lPlaced.AutoOpenExecuted));
            Assert.False(string.IsNullOrEmpty(lPlaced.OrderId));
            Assert.Contains("\"OrderId\": \"" + lPlaced.OrderId + "\"", lSaved);

            // With a balance of 0 a signal is still tracked, but with the reason NoBalanceMode and
            // both execution flags false.
            var (lSkipped, _) = Tick(0m);
            Assert.Equal(("NoBalanceMode", false, false), (lSkipped.ExecutionSkippedReason, lSkipped.ExecutedOnBinance, lSkipped.AutoOpenExecuted));
        }

        // btnFutureExport writes the signals of the chosen window, one row each, with values
        // holding a comma quoted.
        [Fact]
        public void ExportSignalsToCsv_WritesTheSignalsOfTheWindow()
        {
            // Clearing the shared list first leaves only this test's two signals for the export to
            // see.
            TAdvisorySignalTracker.mRemoveSignals(TAdvisorySignalTracker.mGetAllSignals().Select(s => s.Id).ToList());
            // Advice builds identical results, so the two registered signals differ only in what
            // is set on them afterwards.
            TAdvisoryResult Advice() => new TAdvisoryResult
            {
                Symbol = "CSVUSDT", RegimeTimeframe = "15m", Recommendation = "LONG", Confidence = 80,
                Entry = 100m, StopLoss = 95m, TakeProfit1 = 105m, TakeProfit2 = 110m
            };
            var lRecent = TAdvisorySignalTracker.mRegisterSignal(Advice());
            // The reason contains a comma, so the CSV has to quote it.
            lRecent.ExecutionSkippedReason = "cooldown, spacing";
            var lOld = TAdvisorySignalTracker.mRegisterSignal(Advice());
            // Setting CreatedAt on the returned object 30 hours back puts this signal outside the
            // 24-hour window passed to the export.
            lOld.CreatedAt = DateTime.UtcNow.AddHours(-30);

            string lFile = Path.Combine(Path.GetTempPath(), "gallavia-signals-" + Guid.NewGuid().ToString("N") + ".csv");
            // With a 24-hour window, the recent signal (age about zero) is inside it and the old
            // one (30 hours) is outside.
            TAdvisorySignalTracker.mExportSignalsToCsv(lFile, 24);
            // Both signals are removed right after the export, before any assertion can fail and
            // leave them behind.
            TAdvisorySignalTracker.mRemoveSignals(new[] { lRecent.Id, lOld.Id });

            var lLines = File.ReadAllLines(lFile);
            // The file has a header plus a single row, so the old signal was left out.
            Assert.Equal(2, lLines.Length);
            Assert.StartsWith("Id,OrderId,CreatedAt,Symbol,Timeframe,Direction,", lLines[0]);
            Assert.StartsWith(lRecent.Id + ",", lLines[1]);
            Assert.Contains(",CSVUSDT,15m,", lLines[1]);
            // The comma-holding reason appears wrapped in double quotes between two field
            // separators.
            Assert.Contains(",\"cooldown, spacing\",", lLines[1]);
        }
    }
}
