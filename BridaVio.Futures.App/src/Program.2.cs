/*
 * Starts the desktop futures app by running a fixed startup sequence on the UI thread. It applies
 * any pending database restore, migrates the schema and registers repositories, stores and
 * settings in a service collection. Then it bootstraps the Renlevex runtime, checks the mandatory
 * user, asks for a vault password and starts license monitoring. Only then does it register the
 * adapters, build the provider, start the live trading runtime and scheduler, and run the main
 * form. Any failure before the form opens shows a message and leaves Main, and the finally block
 * stops the scheduler and disposes the runtime and provider on shutdown.
 */
#nullable disable
using System;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using BridaVio.Futures.App.Shell;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Core.Scheduling;
using BridaVio.Futures.Data;
using BridaVio.Futures.Data.Sqlite;
using BridaVio.Futures.Integration.Binance;
using BridaVio.Futures.Integration.Engine;
using BridaVio.Futures.Integration.Licensing;
using BridaVio.Futures.Integration.SystemOps;
using BridaVio.Futures.Integration.MessageChannel;
using BridaVio.Futures.Integration.RuntimeHost;
using BridaVio.Futures.App.Dialogs;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App
{
    static class Program
    {
        /// <summary>
        /// Holds the log resolved from the provider so it outlives Main's local variable; it is set
        /// once, after the provider is built.
        /// </summary>
        static IApplicationLogService _log;
        static MainForm _mainForm;
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to the Application.ThreadException handler
            // attached further down instead of ending the process. It must be set before any
            // window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            RenlevexStartupGate.RefreshBoundState();

            var services = new ServiceCollection();

            var appEvents = new AppEvents();
            services.AddSingleton<IAppEvents>(appEvents);

            // This runs before the Db below is created, so a restore waiting at the default path
            // is in place before the database is opened and migrated.
            BackupRestoreService.ApplyPendingRestore(Db.DefaultPath());

            // Migration runs before any repository is built, so every repository sees the current
            // schema.
            var db = new Db(); new SchemaMigrator(db).Migrate();
            var settingsRepo = new SettingsRepository(db);
            var signalRepo = new SignalRepository(db);
            var positionRepo = new PositionRepository(db);
            var incomeRepo = new IncomeRepository(db);
            var backupRepo = new BackupRepository(db);
            var fillRepo = new FillRepository(db);
            services.AddSingleton(db);
            services.AddSingleton(settingsRepo);
            services.AddSingleton(signalRepo);
            services.AddSingleton(positionRepo);
            services.AddSingleton(incomeRepo);
            services.AddSingleton(backupRepo);
            services.AddSingleton(fillRepo).AddSingleton<IBackupRestoreService>(new BackupRestoreService(db, backupRepo));

            var signalStore = new SqliteSignalStore(signalRepo);
            var fillStore = new SqliteFillStore(fillRepo);
            services.AddSingleton<ISignalStore>(signalStore);
            services.AddSingleton<IFillStore>(fillStore);
            services.AddSingleton<ILegacyImporter>(new LegacyJsonImporter(signalStore));
            services.AddSingleton<IExportService>(new CsvExportService());

            var settingsService = new TradingSettingsService(settingsRepo, appEvents);
            // Main is not async, so the load blocks here. Settings must be loaded before Current
            // is read by AnalyticsService.Configure and by the runtime's SettingsProvider.
            settingsService.LoadAsync().GetAwaiter().GetResult();
            services.AddSingleton<ITradingSettingsService>(settingsService);
            services.AddSingleton<ISecretsStore>(new DpapiSecretsStore());
            // The theme manager persists its choice through these two delegates, which read and
            // write the settings repository directly rather than the trading settings service.
            services.AddSingleton(new ThemeManager(appEvents,
                (key, fallback) => settingsRepo.Get(key, fallback),
                (key, value) => settingsRepo.Set(key, value)));
            BridaVio.Futures.Core.Analytics.AnalyticsService.Configure(settingsService.Current);

            // The runtime receives the service collection before the provider is built.
            // SettingsProvider is a lambda, so each call reads the settings service's Current at
            // that moment rather than a copy taken here.
            var renlevexRuntime = new RenlevexStandaloneRuntime(new RenlevexRuntimeOptions
            {
                CurrentVersion = typeof(Program).Assembly.GetName().Version.ToString(),
                SettingsProvider = () => settingsService.Current,
                TestBinanceConnectionOnStartup = true,
                RestoreLegacyBotState = true
            }, services);
            // A bootstrap failure ends startup before any window or provider exists, and only the
            // message box is shown.
            try { renlevexRuntime.InitializeBootstrapAsync().GetAwaiter().GetResult(); }
            catch (Exception ex)
            {
                MessageBox.Show("BridaVio could not initialize the license/user environment.\r\n\r\n" + ex.Message, "BridaVio Startup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Any result other than Success disposes the runtime and exits without building the
            // provider.
            if (RenlevexStartupGate.EnsureMandatoryUser(renlevexRuntime.LicenseManager) != RenlevexStartupGateResult.Success)
            {
                renlevexRuntime.Dispose();
                return;
            }

            string runtimePassword;
            using (var dialog = new VaultPasswordDialog())
            {
                // Cancelling the password dialog ends startup. The password is read after the OK
                // check and is passed only to license monitoring.
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    renlevexRuntime.Dispose();
                    return;
                }
                runtimePassword = dialog.Password;
            }
            try { renlevexRuntime.ActivateLicenseMonitoringAsync(runtimePassword).GetAwaiter().GetResult(); }
            catch (Exception ex)
            {
                MessageBox.Show("BridaVio could not initialize license monitoring.\r\n\r\n" + ex.Message, "BridaVio License", MessageBoxButtons.OK, MessageBoxIcon.Error);
                renlevexRuntime.Dispose();
                return;
            }

            // The runtime is registered only after license monitoring has started, so nothing can
            // resolve it from a half-started state.
            services.AddSingleton(renlevexRuntime);
            // These type registrations are built lazily by the provider the first time each one is
            // resolved, not at this point.
            services.AddSingleton<IRenlevexPerformanceManagementService, Integration.Performance.RenlevexPerformanceManagementService>();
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

            var sp = services.BuildServiceProvider();
            var log = sp.GetRequiredService<IApplicationLogService>();
            _log = log;
            // Messages from the external logger go to the Engine channel. The empty catch keeps a
            // failing log sink from throwing back into the logger's caller.
            MeldaNo.Logger.TLogger.mSetExternalLogHandler(message =>
            {
                try { log.Emit(BridaVio.Futures.Core.Enums.LogChannel.Engine, message); } catch { }
            });
            // If the trading runtime fails, both the runtime and the built provider are disposed
            // before the message, because neither reaches the finally block below.
            try { renlevexRuntime.InitializeTradingRuntimeAsync(sp, log: log).GetAwaiter().GetResult(); }
            catch (Exception ex)
            {
                try { log.Emit(BridaVio.Futures.Core.Enums.LogChannel.Error, "Live trading runtime initialization failed: " + ex.Message); } catch { }
                renlevexRuntime.Dispose();
                (sp as IDisposable)?.Dispose();
                MessageBox.Show("BridaVio could not initialize the live trading runtime.\r\n\r\n" + ex.Message, "BridaVio Startup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            sp.GetRequiredService<ThemeManager>().LoadSaved();

            // UI-thread exceptions are logged and shown, and the message loop keeps running
            // afterwards.
            Application.ThreadException += (s, args) =>
            {
                try { log.Emit(BridaVio.Futures.Core.Enums.LogChannel.Error, "Unhandled: " + args.Exception.Message); } catch { }
                MessageBox.Show(args.Exception.Message, "BridaVio Futures — error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // Exceptions on other threads are only logged here. ExceptionObject is joined as text,
            // so the log gets its full ToString output.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                try { log.Emit(BridaVio.Futures.Core.Enums.LogChannel.Error, "Fatal: " + args.ExceptionObject); } catch { }
            };

            // The scheduler starts before the main form opens, and it is stopped in the finally
            // block below.
            sp.GetRequiredService<ITradingScheduler>().Start();
            log.Emit(BridaVio.Futures.Core.Enums.LogChannel.System,
                "BridaVio Futures started · LIVE RENLEVEX engine · db " + db.Path);

            // Try/finally guarantees the scheduler stops and the runtime and
            // service provider are disposed on any shutdown path.
            try
            {
                // The form gets the provider plus the runtime's message channel processor and
                // update scheduler. Application.Run returns only once this form closes.
                _mainForm = new MainForm(sp, renlevexRuntime.MessageChannelProcessor, renlevexRuntime.UpdateScheduler);
                Application.Run(_mainForm);
            }
            finally
            {
                // Stop is wrapped so that an exception from it cannot skip disposing the runtime
                // and provider.
                try { sp.GetRequiredService<ITradingScheduler>().Stop(); } catch { }
                renlevexRuntime.Dispose();
                (sp as IDisposable)?.Dispose();
            }
        }
    }
}
