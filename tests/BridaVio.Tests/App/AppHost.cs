using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Scheduling;
using BridaVio.Futures.Data;
using BridaVio.Futures.Data.Sqlite;
using BridaVio.Futures.Integration.Binance;
using BridaVio.Futures.Integration.Engine;
using BridaVio.Futures.Integration.Licensing;
using BridaVio.Futures.Integration.MessageChannel;
using BridaVio.Futures.Integration.Performance;
using BridaVio.Futures.Integration.RuntimeHost;
using BridaVio.Futures.Integration.SystemOps;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;
using BridaVio.Tests.Licence;
using BridaVioNetLibrary;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BridaVio.Tests.App
{
    // The program's start (003 Program.Main) from behind its gate: the installer's client config in
    // the program folder, a BridaVio user saved as Quick Start's New User saves it, then the database,
    // stores, settings, runtime bootstrap, compliance (refused: left unpaired), licence monitoring
    // (the mail stand-ins of stubs/MailServer), the adapters Program.Main registers and the trading
    // runtime. Binance is the local exchange (stubs/Binance.Net) in a temporary folder with a BTCUSDT
    // price and a funded futures wallet. No licence exists, so no screen sees a valid one.
    public sealed class AppHost : IDisposable
    {
        public const string Password = "vault-pass-1";
        public readonly string Dir = LicenceTestSetup.NewFolder();
        public readonly ServiceProvider Provider;
        public readonly RenlevexStandaloneRuntime Runtime;
        public readonly Db Db;

        public AppHost()
        {
            var exchange = Path.Combine(Dir, "exchange");
            Directory.CreateDirectory(Path.Combine(exchange, "klines"));
            File.WriteAllText(Path.Combine(exchange, "symbols.json"),
                "[ { \"Symbol\": \"BTCUSDT\", \"StepSize\": 0.001, \"MinQuantity\": 0.001, \"TickSize\": 0.1, \"MinNotional\": 5 } ]");
            File.WriteAllText(Path.Combine(exchange, "state.json"), "{ \"FuturesWalletBalance\": 1000 }");
            var klines = new StringBuilder("OpenTime,Open,High,Low,Close,Volume\n");
            var start = DateTime.UtcNow.Date.AddDays(-3);
            for (int i = 0; i < 6 * 24 * 60; i += 5)
            {
                decimal p = 100000m + (i % 240) - 120m;
                klines.Append(start.AddMinutes(i).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append(',')
                      .Append(p).Append(',').Append(p + 20).Append(',').Append(p - 20).Append(',').Append(p + 5).Append(",10\n");
            }
            File.WriteAllText(Path.Combine(exchange, "klines", "BTCUSDT_5m.csv"), klines.ToString());
            Environment.SetEnvironmentVariable("BRIDAVIO_EXCHANGE_DIR", exchange);

            // The installer's config, installed into a fresh folder and put beside the program (Mono's
            // InstallContext lowercases the targetdir value, so the test output path can't be named).
            if (!File.Exists(TBridaVioLicenseManager.mGetClientConfigVault()))
                File.Copy(LicenceTestSetup.InstallClientConfig(LicenceTestSetup.NewFolder()), TBridaVioLicenseManager.mGetClientConfigVault());
            // A fresh machine: no user and no engine state from an earlier run beside the program.
            foreach (var state in new[] { TBridaVioUser.mGetUserVault(), "futures_positions.json", "futures_positions.json.bak", "kpvbotstate.txt",
                                             "advisory_signals.json", "performance_account.dat", "performance_account.dat.bak", "performance_statements.dat", "performance_statements.dat.bak" })
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, state));
            RenlevexStartupGate.RefreshBoundState();

            var services = new ServiceCollection();
            var appEvents = new AppEvents();
            services.AddSingleton<IAppEvents>(appEvents);
            Db = new Db(Path.Combine(Dir, "renlevex.futures.db"));
            new SchemaMigrator(Db).Migrate();
            var settingsRepo = new SettingsRepository(Db);
            var signalRepo = new SignalRepository(Db);
            var positionRepo = new PositionRepository(Db);
            var incomeRepo = new IncomeRepository(Db);
            var backupRepo = new BackupRepository(Db);
            var fillRepo = new FillRepository(Db);
            services.AddSingleton(Db);
            services.AddSingleton(settingsRepo);
            services.AddSingleton(signalRepo);
            services.AddSingleton(positionRepo);
            services.AddSingleton(incomeRepo);
            services.AddSingleton(backupRepo);
            services.AddSingleton(fillRepo);
            services.AddSingleton<IBackupRestoreService>(new BackupRestoreService(Db, backupRepo));
            var signalStore = new SqliteSignalStore(signalRepo);
            services.AddSingleton<ISignalStore>(signalStore);
            services.AddSingleton<IFillStore>(new SqliteFillStore(fillRepo));
            services.AddSingleton<ILegacyImporter>(new LegacyJsonImporter(signalStore));
            services.AddSingleton<IExportService>(new CsvExportService());
            var settingsService = new TradingSettingsService(settingsRepo, appEvents);
            settingsService.LoadAsync().GetAwaiter().GetResult();
            services.AddSingleton<ITradingSettingsService>(settingsService);
            services.AddSingleton<ISecretsStore>(new DpapiSecretsStore());
            services.AddSingleton(new ThemeManager(appEvents, (k, f) => settingsRepo.Get(k, f), (k, v) => settingsRepo.Set(k, v)));
            AnalyticsService.Configure(settingsService.Current);

            Runtime = new RenlevexStandaloneRuntime(new RenlevexRuntimeOptions
            {
                CurrentVersion = "1.0.0.0",
                SettingsProvider = () => settingsService.Current,
                TestBinanceConnectionOnStartup = true,
                RestoreLegacyBotState = true
            }, services);
            Runtime.InitializeBootstrapAsync().GetAwaiter().GetResult();
            // The mandatory user, as Quick Start's New User saves it.
            using (var userDialog = new global::GallaVia.FrmUserInfoMgn())
            {
                userDialog.mSetLicenseManager(Runtime.LicenseManager);
                Assert.Null(userDialog.mSaveUser("trader@localhost", "test-api-key", "test-secret-key", Password, Password));
            }
            // No compliance server answers here, so pairing is left (as when the user cancels it).
            Runtime.InitializeComplianceAsync(Runtime.LicenseManager.BridaVioUser.LicenseInfo.MachineId).GetAwaiter().GetResult();
            Runtime.ActivateLicenseMonitoringAsync(Password, false, CancellationToken.None).GetAwaiter().GetResult();

            services.AddSingleton(Runtime);
            services.AddSingleton<IRenlevexPerformanceManagementService, RenlevexPerformanceManagementService>();
            services.AddSingleton<IApplicationLogService, LogTailAdapter>();
            services.AddSingleton<IRenlevexTradingEngine, RenlevexTradingEngineAdapter>();
            services.AddSingleton<IBinanceTradingService, BinanceTradingServiceAdapter>();
            services.AddSingleton<ISignalTracker, SignalTrackerAdapter>();
            services.AddSingleton<IPositionTracker, PositionTrackerAdapter>();
            services.AddSingleton<IRenlevexCommandService, RenlevexCommandServiceAdapter>();
            services.AddSingleton<ILicenseService, LicenseServiceAdapter>();
            services.AddSingleton<IUserProfileService, UserProfileAdapter>();
            services.AddSingleton<IEmailService, EmailServiceAdapter>();
            services.AddSingleton<IUpdateService, UpdateServiceAdapter>();
            services.AddSingleton<ITradingScheduler, TradingScheduler>();
            services.AddSingleton<IRuntimeStatusService, RuntimeStatusServiceAdapter>();
            services.AddSingleton<IRenlevexMessageChannelService>(new RenlevexMessageChannelProcessor(new RenlevexMessageChannelStore()));
            Provider = services.BuildServiceProvider();
            Runtime.InitializeTradingRuntimeAsync(Provider, CancellationToken.None, Provider.GetRequiredService<IApplicationLogService>())
                   .GetAwaiter().GetResult();
        }

        public T Get<T>() { return Provider.GetRequiredService<T>(); }

        /// <summary>A window with a ScreenHost on the program's services, navigated to the screen (as the NavRail does).</summary>
        public T Open<T>(out Form window) where T : ScreenBase
        {
            window = new Form { Width = 1440, Height = 900 };
            var host = new ScreenHost { Dock = DockStyle.Fill, Services = Provider };
            window.Controls.Add(host);
            window.Show();
            Ui.ThisThread();
            host.Navigate(typeof(T));
            return (T)host.Current;
        }

        public void Dispose()
        {
            try { Get<ITradingScheduler>().Stop(); } catch { }
            Runtime.Dispose();
            Provider.Dispose();
        }
    }

    [CollectionDefinition("App")]
    public sealed class AppCollection : ICollectionFixture<AppHost> { }

    // Drives a screen as its user does: clicks, waits for its async work, answers its message boxes.
    internal static class Ui
    {
        public static T Find<T>(Control root, string name) where T : Control
        {
            var found = root.Controls.Find(name, true);
            return (T)found.Single();
        }

        /// <summary>Awaits in screen code resume on the test's thread when Until pumps it: Mono's
        /// WindowsFormsSynchronizationContext posts through one control made on the first thread that
        /// used it, and xunit may run each test on another thread.</summary>
        public static void ThisThread()
        {
            var field = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
            var current = field == null ? null : (Control)field.GetValue(null);
            if (current == null || !current.InvokeRequired) return;
            var here = new Control();
            here.CreateControl();
            field.SetValue(null, here);
        }

        public static void Click(Control c)
        {
            ThisThread();
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>A screen's or form's own control that has no Name.</summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>Raises a control's event as the control itself does.</summary>
        public static void Raise(object control, string eventName, object args)
        {
            ThisThread();
            var t = control.GetType();
            FieldInfo field = null;
            for (; field == null && t != null; t = t.BaseType)
                field = t.GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic);
            var handler = (Delegate)field.GetValue(control);
            if (handler.Method.GetParameters().Length == 1) handler.DynamicInvoke(args);
            else handler.DynamicInvoke(control, args);
        }

        /// <summary>The rows a grid shows.</summary>
        public static List<object[]> Rows(DataGridPanel grid)
        {
            return (List<object[]>)typeof(DataGridPanel).GetField("_rows", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(grid);
        }

        /// <summary>Pumps the message loop until the condition holds (or the time is up).</summary>
        public static bool Until(Func<bool> condition, int ms = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                ThisThread();
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>Closes every modal window (message box, dialog) that opens while action runs, with OK or the given result, and returns their texts.</summary>
        public static List<string> Answering(Action action, DialogResult result = DialogResult.OK, Action<Form> fill = null)
        {
            var texts = new List<string>();
            var handled = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && handled.Add(f)).ToList())
                {
                    // Mono's message box draws its text itself and keeps it in msgbox_text.
                    var boxText = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(f);
                    texts.Add(f.Text + ": " + boxText + " " + string.Join(" ", AllTexts(f)));
                    var form = f;
                    // Answered after this tick returns, so a window the answer opens is seen too.
                    f.BeginInvoke(new Action(() =>
                    {
                        if (fill != null) { fill(form); return; }
                        // A file dialog saves under the name it proposes, in the current folder.
                        var save = result == DialogResult.OK ? AllControls(form).OfType<Button>().FirstOrDefault(b => b.Text == "Save") : null;
                        if (save != null)
                        {
                            var name = AllControls(form).OfType<ComboBox>().First(c => c.Text.Contains("renlevex"));
                            name.Text = Path.Combine(Environment.CurrentDirectory, name.Text);
                            save.PerformClick();
                            return;
                        }
                        form.DialogResult = result;
                        form.Close();
                    }));
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
            return texts;
        }

        public static IEnumerable<Control> AllControls(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (var x in AllControls(k)) yield return x;
            }
        }

        private static IEnumerable<string> AllTexts(Control c)
        {
            foreach (Control k in c.Controls)
            {
                if (!string.IsNullOrWhiteSpace(k.Text)) yield return k.Text;
                foreach (var t in AllTexts(k)) yield return t;
            }
        }
    }
}
