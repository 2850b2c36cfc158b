/*
 * Boots the desktop app on one STA thread and runs the whole startup sequence before any window
 * opens. It applies a pending backup restore, opens and migrates the database, builds repositories
 * and stores, and loads trading settings. It then hands the service collection to the runtime,
 * which works through licence bootstrap, the mandatory user gate, the vault password, compliance
 * pairing and licence monitoring in that order. The adapters are registered and the provider is
 * built only after these steps succeed, so every adapter resolves against an initialised runtime.
 * The trading runtime, agreement sync, theme, global error handlers and scheduler follow, and the
 * finally block tears everything down when the main form closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BridaVio.Compliance;
using BridaVio.Futures.App.Dialogs;
using BridaVio.Futures.App.Shell;
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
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
using BridaVio.Futures.UI.Theme;
using MeldaNo.Logger;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVio.Futures.App;

internal static class Program
{
    /// <summary>
    /// Assigned only after the provider is built, so it stays null through every earlier startup
    /// step.
    /// </summary>
    private static IApplicationLogService? _log;
    /// <summary>
    /// Set right before Application.Run and null until then.
    /// </summary>
    private static MainForm? _mainForm;

    /// <summary>
    /// Windows Forms and the modal dialogs shown during startup need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends UI-thread exceptions to the Application.ThreadException handler
        // registered further down, instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        // Runs before the service collection exists, so it cannot rely on any service registered
        // below.
        RenlevexStartupGate.RefreshBoundState();

        var services = new ServiceCollection();
        // One AppEvents instance is shared: it is registered as IAppEvents and also passed
        // straight to the settings service and the theme manager, so all of them use the same
        // object.
        var appEvents = new AppEvents();
        services.AddSingleton<IAppEvents>(appEvents);

        // Runs before the Db is constructed, so a restored database file is already in place
        // before any connection opens it and before migrations run.
        BackupRestoreService.ApplyPendingRestore(Db.DefaultPath());
        var db = new Db();
        // Migration runs before any repository is created or used, so the repositories work
        // against the current schema.
        new SchemaMigrator(db).Migrate();
        var settingsRepo = new SettingsRepository(db);
        var signalRepo = new SignalRepository(db);
        var positionRepo = new PositionRepository(db);
        var incomeRepo = new IncomeRepository(db);
        var backupRepo = new BackupRepository(db);
        var fillRepo = new FillRepository(db);
        // Registering existing instances makes the container hand back these exact objects rather
        // than building new ones.
        services.AddSingleton(db);
        services.AddSingleton(settingsRepo);
        services.AddSingleton(signalRepo);
        services.AddSingleton(positionRepo);
        services.AddSingleton(incomeRepo);
        services.AddSingleton(backupRepo);
        services.AddSingleton(fillRepo);
        services.AddSingleton<IBackupRestoreService>(new BackupRestoreService(db, backupRepo));

        // Each store is created once and shared; signalStore backs ISignalStore and also feeds the
        // legacy importer, so imported records land in the same store the app reads.
        var signalStore = new SqliteSignalStore(signalRepo);
        var fillStore = new SqliteFillStore(fillRepo);
        services.AddSingleton<ISignalStore>(signalStore);
        services.AddSingleton<IFillStore>(fillStore);
        services.AddSingleton<ILegacyImporter>(
            new LegacyJsonImporter(signalStore));
        services.AddSingleton<IExportService>(new CsvExportService());

        var settingsService = new TradingSettingsService(settingsRepo, appEvents);
        // Blocking wait, because AnalyticsService.Configure and the runtime's SettingsProvider
        // both read settingsService.Current and need it loaded first.
        settingsService.LoadAsync().GetAwaiter().GetResult();
        services.AddSingleton<ITradingSettingsService>(settingsService);
        services.AddSingleton<ISecretsStore>(new DpapiSecretsStore());
        services.AddSingleton(
            new ThemeManager(appEvents, (k, f) => settingsRepo.Get(k, f), (k, v) => settingsRepo.Set(k, v)));

        AnalyticsService.Configure(settingsService.Current);

        // SettingsProvider is a lambda, so the runtime reads settingsService.Current each time it
        // calls it rather than holding a snapshot taken here.
        var runtime = new RenlevexStandaloneRuntime(new RenlevexRuntimeOptions
        {
            CurrentVersion = typeof(Program).Assembly.GetName().Version.ToString(),
            SettingsProvider = () => settingsService.Current,
            TestBinanceConnectionOnStartup = true,
            RestoreLegacyBotState = true
        }, services);

        try
        {
            // Any bootstrap exception shows its message and ends Main, so neither the user gate
            // nor anything after it runs.
            runtime.InitializeBootstrapAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            MessageBox.Show("BridaVio could not initialize the license/user environment.\r\n\r\n" + ex.Message,
                "BridaVio Startup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Mandatory BridaVio-user login/registration.
        if (RenlevexStartupGate.EnsureMandatoryUser(runtime.LicenseManager) != RenlevexStartupGateResult.Continue)
        {
            // Any gate result other than Continue disposes the runtime and exits before the vault
            // dialog appears.
            runtime.Dispose();
            return;
        }

        string vaultPassword;
        using (var vaultDlg = new VaultPasswordDialog())
        {
            // Cancelling the vault dialog disposes the runtime and exits; on OK the password is
            // kept only in a local until licence monitoring uses it.
            if (vaultDlg.ShowDialog() != DialogResult.OK)
            {
                runtime.Dispose();
                return;
            }

            vaultPassword = vaultDlg.Password;
        }

        // Gebruik de echte machine-id van de licentiecomponent.
        string machineId = "";

        try
        {
            // Each null check guards one level of the licence chain; if any level is null or
            // throws, machineId keeps its initial value and startup goes on.
            if (runtime.LicenseManager != null &&
                runtime.LicenseManager.BridaVioUser != null &&
                runtime.LicenseManager.BridaVioUser.LicenseInfo != null)
            {
                machineId = runtime.LicenseManager.BridaVioUser.LicenseInfo.MachineId;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("License Manager error" + ex.Message);
        }

        // Separate runtime-based RENLEVEX compliance/HWM first-use registration.
        BridaVio.Futures.Core.Models.ComplianceStatus compliance = null;
        // The step label is updated before each action, so both error reports below name the last
        // step reached when an exception occurs.
        string complianceStep = "Starting Compliance Initialization";

        try
        {
            complianceStep = "Checking runtime instance";
            if (runtime == null)
            {
                throw new InvalidOperationException("runtime is NULL before compliance initialization.");
            }

            complianceStep = "Calling InitializeComplianceAsync";
            // Readiness is recomputed right after from whether LastStatus holds an object, so
            // pairing is offered exactly when no status exists.
            bool complianceReady = runtime.InitializeComplianceAsync(machineId)
                .GetAwaiter()
                .GetResult();

            complianceStep = "Checking ComplianceManager instance";
            if (runtime.ComplianceManager == null)
            {
                throw new InvalidOperationException("runtime.ComplianceManager is NULL.");
            }

            complianceStep = "Reading ComplianceManager.LastStatus";
            compliance = runtime.ComplianceManager.LastStatus;
            complianceReady = compliance != null;

            complianceStep = "Reading compliance authorization flags";

            complianceStep = "Logging compliance status";
            if (compliance != null)
            {
                                TLogger.mLog(
                    "[Compliance] Identity=" + compliance.identity_status +
                    " Automation=" + compliance.automation_status +
                    " Authorized=" + compliance.automation_authorized +
                    " License=" + compliance.license_id);
            }
            else
            {
                TLogger.mLog("[Compliance] LastStatus is NULL. Pairing required.");
            }

            if (!complianceReady)
            {
                complianceStep = "Creating CompliancePairingDialog";
                // The pairing dialog is only shown when no status exists; if the user cancels it,
                // compliance stays null and startup continues to licence monitoring.
                using (var pairDialog = new CompliancePairingDialog(machineId))
                {
                    complianceStep = "Displaying CompliancePairingDialog";
                    if (pairDialog.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            complianceStep = "Calling ComplianceManager.PairAsync";
                            runtime.ComplianceManager
                                .PairAsync(pairDialog.PairingCode)
                                .GetAwaiter()
                                .GetResult();

                            complianceStep = "Reading LastStatus after pairing";
                            // LastStatus is read again after pairing; pairing counts as successful
                            // only when it is now non-null.
                            compliance = runtime.ComplianceManager.LastStatus;
                            complianceReady = compliance != null;

                            if (complianceReady)
                            {
                                complianceStep = "Logging successful pairing";
                                                                TLogger.mLog(
                                    "[Compliance] Pairing completed. Reference: " +
                                    compliance.compliance_reference);
                            }
                            else
                            {
                                                                TLogger.mLog("[Compliance] PairAsync completed, but LastStatus is NULL.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Pairing exceptions are handled here rather than by the outer catch;
                            // the full report is shown and logged, and startup still continues.
                            string detailedPairError =
                                "COMPLIANCE PAIRING ERROR\n\n" +
                                "STEP: " + complianceStep + "\n\n" +
                                "TYPE: " + ex.GetType().FullName + "\n\n" +
                                "MESSAGE: " + ex.Message + "\n\n" +
                                "SOURCE: " + ex.Source + "\n\n" +
                                "METHOD: " + ex.TargetSite + "\n\n" +
                                "STACK TRACE:\n" + ex.StackTrace + "\n\n" +
                                "INNER EXCEPTION:\n" + (ex.InnerException?.ToString() ?? "None");

                            MessageBox.Show(
                                detailedPairError,
                                "BridaVio - Compliance Pairing Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);

                                                        TLogger.mLog(detailedPairError);

                            complianceReady = false;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Compliance failures never stop startup: the report is shown and logged, then
            // execution moves on to licence monitoring.
            string detailedComplianceError =
                "COMPLIANCE INITIALIZATION ERROR\n\n" +
                "STEP: " + complianceStep + "\n\n" +
                "TYPE: " + ex.GetType().FullName + "\n\n" +
                "MESSAGE: " + ex.Message + "\n\n" +
                "SOURCE: " + ex.Source + "\n\n" +
                "METHOD: " + ex.TargetSite + "\n\n" +
                "STACK TRACE:\n" + ex.StackTrace + "\n\n" +
                "INNER EXCEPTION:\n" + (ex.InnerException?.ToString() ?? "None");

            MessageBox.Show(
                detailedComplianceError,
                "BridaVio - Compliance Initialization Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

                        TLogger.mLog(detailedComplianceError);
        }

        try
        {
            // Unlike compliance, a licence-monitoring failure is fatal: the runtime is disposed
            // and Main exits.
            runtime.ActivateLicenseMonitoringAsync(vaultPassword, false, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            MessageBox.Show("BridaVio could not initialize license monitoring.\r\n\r\n" + ex.Message,
                "BridaVio License", MessageBoxButtons.OK, MessageBoxIcon.Error);
            runtime.Dispose();
            return;
        }

        // The runtime is registered only after the steps above, so the adapters resolved from the
        // provider receive an initialised instance.
        services.AddSingleton(runtime);
        // Type registrations are built by the container on first resolve and then reused as
        // singletons.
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

        // Built once, after every registration; anything added to services after this point would
        // not be visible to the provider.
        var provider = services.BuildServiceProvider();
        var log = provider.GetRequiredService<IApplicationLogService>();
        _log = log;
        // Engine logger output goes to the log service on the Engine channel; exceptions are
        // swallowed so a logging failure never reaches the code that logged.
        TLogger.mSetExternalLogHandler(message =>
        {
            try { log.Emit(LogChannel.Info, message); } catch { }
        });

        try
        {
            // A failure here lands in the outer catch below, which tears down the runtime and
            // provider and exits.
            runtime.InitializeTradingRuntimeAsync(provider, CancellationToken.None, log).GetAwaiter().GetResult();

            // Bilaterale HWM-afspraak (WordPress is bron/admin-source).
            try
            {
                // Sync runs only when a status exists, hwm_active is set, an agreement is returned
                // and HwmRollover is present; otherwise it is skipped without logging.
                var complianceManager = runtime.ComplianceManager;
                if (complianceManager != null &&
                    complianceManager.LastStatus != null &&
                    complianceManager.LastStatus.hwm_active &&
                    complianceManager.GetHwmAgreement() != null &&
                    runtime.HwmRollover != null)
                {
                    var wpHwm = complianceManager.GetHwmAgreement();

                    // Parsed with the invariant culture, so "1500.50" reads as 1500.50 whatever
                    // the Windows locale is; a baseline of "0" or any negative value throws.
                    if (!decimal.TryParse(
                        wpHwm.opening_baseline_usdt,
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out decimal wpHwmBaseline) || wpHwmBaseline <= 0m)
                    {
                        throw new InvalidOperationException(
                            "Invalid WordPress HWM opening baseline.");
                    }

                    // Only the exact year-month-day dash pattern parses; a value with a time part
                    // or a different separator throws.
                    if (!DateTime.TryParseExact(
                        wpHwm.effective_date,
                        "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out DateTime wpHwmEffectiveDate))
                    {
                        throw new InvalidOperationException(
                            "Invalid WordPress HWM effective date.");
                    }

                    // TryParseExact yields Kind Unspecified; SpecifyKind labels midnight of that
                    // day as UTC without shifting the clock value.
                    DateTime wpHwmEffectiveDateUtc = DateTime.SpecifyKind(
                        wpHwmEffectiveDate.Date,
                        DateTimeKind.Utc);

                    // The numeric id and version are stored as strings, and the display name comes
                    // from the compliance status read earlier.
                    SignedAgreement wpHwmAgreement = new SignedAgreement
                    {
                        AgreementId = wpHwm.agreement_id.ToString(),
                        Version = wpHwm.version.ToString(),
                        TermsSha256 = wpHwm.terms_sha256,
                        EffectiveDateUtc = wpHwmEffectiveDateUtc,
                        OpeningBaselineUsdt = wpHwmBaseline,
                        FeePercent = wpHwm.fee_percent,
                        customer_display_name = compliance.customer_display_name
                    };

                    // The agreement is observed first, and ApplyDueAsync is called only after this
                    // call completes.
                    runtime.HwmRollover
                        .ObserveSignedAgreementAsync(
                            wpHwmAgreement,
                            System.Threading.CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();

                    // Loaded only for the debug line below; a null account is printed as NONE in
                    // both fields.
                    var currentPerformanceAccount = runtime.PerformanceAccountStore.Load();

                    log.Emit(
                        BridaVio.Futures.Core.Enums.LogChannel.Info,
                        "[HWM DEBUG] Current account=" +
                        (currentPerformanceAccount == null ? "NONE" : currentPerformanceAccount.AccountId.ToString()) +
                        ", Local agreement=" +
                        (currentPerformanceAccount == null ? "NONE" : currentPerformanceAccount.HwmAgreementId) +
                        ", WordPress agreement=" +
                        wpHwmAgreement.AgreementId);

                    // The returned flag is only logged here; startup takes the same path whether
                    // or not a rollover was applied.
                    bool hwmRolloverApplied = runtime.HwmRollover
                        .ApplyDueAsync(System.Threading.CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();

                    log.Emit(
                        BridaVio.Futures.Core.Enums.LogChannel.Info,
                        "[HWM DEBUG] Rollover applied=" + hwmRolloverApplied);

                    log.Emit(
                        LogChannel.Info,
                        "[HWM] WordPress agreement synchronized. Agreement=" +
                        wpHwmAgreement.AgreementId +
                        ", Version=" +
                        wpHwmAgreement.Version);
                }
            }
            catch (Exception ex)
            {
                // Agreement sync errors are logged with the full exception but do not abort
                // startup; the trading runtime stays initialised.
                log.Emit(LogChannel.Error,
                    "[HWM] Agreement synchronization failed: " + ex);
            }
        }
        catch (Exception ex)
        {
            // Logging is wrapped because the log service itself may fail; the runtime and provider
            // are disposed before the message box, and Main exits.
            try { log.Emit(LogChannel.Error, "Live trading runtime initialization failed: " + ex.Message); } catch { }
            runtime.Dispose();
            (provider as IDisposable)?.Dispose();
            MessageBox.Show("BridaVio could not initialize the live trading runtime.\r\n\r\n" + ex.Message,
                "BridaVio Startup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The saved theme is applied only after the trading runtime has started successfully.
        provider.GetRequiredService<ThemeManager>().LoadSaved();

        // Because of the CatchException mode set earlier, UI-thread exceptions arrive here; the
        // app logs them, shows the message and keeps running.
        Application.ThreadException += (_, args) =>
        {
            try { log.Emit(LogChannel.Error, "Unhandled: " + args.Exception.Message); } catch { }
            MessageBox.Show(args.Exception.Message, "BridaVio Futures — error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        // This handler only logs; it does not keep the process alive after a non-UI exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            try { log.Emit(LogChannel.Error, "Fatal: " + args.ExceptionObject); } catch { }
        };

        // The scheduler starts before the main form is constructed, so trading work can already
        // run while the window is being built.
        provider.GetRequiredService<ITradingScheduler>().Start();
        log.Emit(LogChannel.Info, $"BridaVio Futures started · LIVE RENLEVEX engine · db {db.Path}");

        try
        {
            // The message channel processor and update scheduler are passed in from the runtime
            // directly rather than resolved from the container.
            _mainForm = new MainForm(provider, runtime.MessageChannelProcessor, runtime.UpdateScheduler);
            Application.Run(_mainForm);
        }
        finally
        {
            // Runs when Application.Run returns or throws: the scheduler stops first, then the
            // runtime and provider are disposed, and a Stop error is swallowed so disposal still
            // happens.
            try { provider.GetRequiredService<ITradingScheduler>().Stop(); } catch { }
            runtime.Dispose();
            (provider as IDisposable)?.Dispose();
        }
    }
}
