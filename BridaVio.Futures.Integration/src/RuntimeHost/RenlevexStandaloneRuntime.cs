/*
 * Hosts the trading runtime outside a UI and builds it in stages. InitializeBootstrapAsync creates
 * the license manager, and the optional InitializeComplianceAsync creates the compliance manager.
 * InitializeTradingRuntimeAsync builds the bot controller, restores saved state and futures
 * history, reconciles BTCUSDT positions with the exchange, and wires the advisory,
 * performance-accounting, report, message-channel and update services. InitializeAsync runs
 * bootstrap and trading setup in one call, while ActivateLicenseMonitoringAsync and
 * ActivatePerformanceAccountingAsync are separate steps that throw unless the earlier stages have
 * run. Message-channel payloads from the license feed the bot controller's trade block and can
 * change the stored performance fee, and Dispose tears the services down again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GallaVia;
using static GallaVia.TFuturesTradeTracker;
using BridaVio.Compliance;
using BridaVio.Futures.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Core.Models.MessageChannel;
using BridaVio.Futures.Core.Scheduling;
using BridaVio.Futures.Integration;
using BridaVio.Futures.Integration.MessageChannel;
using BridaVio.Futures.Integration.Performance;
using BridaVio.Futures.Integration.RuntimeHost;
using BridaVio.Futures.Integration.Updates;
using MeldaNo.Logger;




namespace BridaVio.Futures.Integration.RuntimeHost

{
    public sealed class RenlevexStandaloneRuntime : IDisposable
    {
        /// <summary>
        /// Checked in the constructor: never null and always has a SettingsProvider, so later code
        /// calls _options.SettingsProvider() without testing the delegate itself.
        /// </summary>
        private readonly RenlevexRuntimeOptions _options;
        /// <summary>
        /// Created with the instance, so UpdateHistoryStore is usable before any initialization
        /// stage; InitializeTradingRuntimeAsync registers the current version in it.
        /// </summary>
        private readonly RenlevexUpdateHistoryStore _updateHistoryStore = new RenlevexUpdateHistoryStore();
        /// <summary>
        /// Owned by ActivateLicenseMonitoringAsync, which replaces it on each call. It is linked to
        /// the caller's token, so cancelling either one stops both license monitors; Dispose
        /// cancels it and then disposes it.
        /// </summary>
        private CancellationTokenSource _monitorCts;
        /// <summary>
        /// Stays null until InitializeTradingRuntimeAsync stores the log it receives. Until then,
        /// message-channel processing failures are swallowed without being logged.
        /// </summary>
        private IApplicationLogService _log = null;

        /// <summary>
        /// Set by InitializeBootstrapAsync. ComplianceManager is set by InitializeComplianceAsync,
        /// and the other service properties stay null until InitializeTradingRuntimeAsync assigns
        /// them.
        /// </summary>
        public TBridaVioLicenseManager LicenseManager { get; private set; }
        public GallaVia.TBotController BotController { get; private set; }
        public GallaVia.TAdvisoryService AdvisoryService { get; private set; }
        public TFuturesLivePnlService PnlService { get; private set; }
        public RenlevexTradingCycleService TradingCycle { get; private set; }
        public IRenlevexPerformanceCycle PerformanceCycle { get; private set; }
        public IRenlevexTradingActivityReportService TradingActivityReportService { get; private set; }
        public RenlevexMessageChannelStore MessageChannelStore { get; private set; }
        public IRenlevexMessageChannelService MessageChannelProcessor { get; private set; }
        public RenlevexComplianceManager ComplianceManager { get; private set; }
        public RenlevexHwmMonthlyRollover HwmRollover { get; private set; }
        public string CurrentVersion { get { return _options.CurrentVersion; } }

        /// <summary>
        /// Trading/signal gate. Advisory reports still continue when false.
        /// If the message-channel subsystem is not available yet, trading remains allowed.
        /// </summary>
        public bool AllowNewTrades
        {
            get
            {
                // InitializeTradingRuntimeAsync resolves the processor only near its end, so the
                // gate reports true during most of startup.
                if (MessageChannelProcessor == null)
                {
                    return true;
                }
                return MessageChannelProcessor.AllowNewTrades;
            }
        }
        public RenlevexPerformanceAccountInitializer PerformanceAccountInitializer { get; private set; }
        public RenlevexPerformanceAccountStore PerformanceAccountStore { get; private set; }
        public RenlevexPerformanceStatementScheduler PerformanceScheduler { get; private set; }
        public RenlevexTradingActivityReportScheduler TradingActivityReportScheduler { get; private set; }
        public RenlevexUpdateCheckScheduler UpdateScheduler { get; private set; }
        public RenlevexFuturesPositionMonitor FuturesPositionMonitor { get; private set; }
        public RenlevexUpdateHistoryStore UpdateHistoryStore { get { return _updateHistoryStore; } }
        public bool BootstrapInitialized { get; private set; }
        public bool TradingRuntimeInitialized { get; private set; }
        /// <summary>
        /// Read only by InitializeAsync, which builds a service provider from it. The staged path
        /// receives its IServiceProvider as an argument instead.
        /// </summary>
        private ServiceCollection _services { get; set; }

        /// <summary>
        /// Throws ArgumentNullException for null options and ArgumentException when the options
        /// carry no SettingsProvider; the services collection is stored without a check.
        /// </summary>
        public RenlevexStandaloneRuntime(RenlevexRuntimeOptions options, ServiceCollection services)
        {
            _services = services;
            _options = options ?? throw new ArgumentNullException("options");
            if (_options.SettingsProvider == null)
            {
                throw new ArgumentException("SettingsProvider is required.", "options");
            }
        }

        /// <summary>
        /// Applies a license message-channel string to the processor, then copies the resulting
        /// trade permission into the bot controller. BlockByRemoteAdmin is the inverse of
        /// AllowNewTrades, and the reason text is copied alongside it. Any exception is caught here
        /// and logged only when a log is set; a failure inside logging is also swallowed. Callers
        /// therefore never observe an error from this method.
        /// </summary>
        private async Task mProcessMessageChannelAsync(string messageChannel)
        {
            try
            {
                // Null, empty or whitespace channels are ignored, so the controller's block flags
                // keep their previous values.
                if (String.IsNullOrWhiteSpace(messageChannel))
                {
                    return;
                }

                await MessageChannelProcessor.ProcessAsync(
                    messageChannel,
                    CancellationToken.None);

                // Runs after ProcessAsync has finished, so the controller sees the permission
                // produced by this payload.
                BotController.BlockByRemoteAdmin = !MessageChannelProcessor.AllowNewTrades;

                BotController.BlockRemoteReason =
                    MessageChannelProcessor.TradingControlReason;
            }
            catch (Exception ex)
            {
                try
                {
                    if (_log != null)
                        _log.Emit(LogChannel.Error, "[MessageChannel] Processing failed: " + ex.Message);
                }
                catch { }
            }
        }

        /// <summary>
        /// Idempotent. A second call returns at once, so the license manager is not re-created and
        /// OnNewLicense is not subscribed a second time.
        /// </summary>
        public Task InitializeBootstrapAsync()
        {
            if (BootstrapInitialized)
            {
                return Task.CompletedTask;
            }

            LicenseManager = RenlevexLegacyLicenseFactory.Create();

            // A blank CurrentLicenseFile leaves the manager's own default license file in place.
            if (!String.IsNullOrWhiteSpace(_options.CurrentLicenseFile))
            {
                LicenseManager.CurrentLicFile = _options.CurrentLicenseFile;
            }

            // Subscribed before BootstrapInitialized is set, so every later license the manager
            // raises is routed to message-channel processing.
            LicenseManager.OnNewLicense += RuntimeLicenseManager_OnNewLicense;
            BootstrapInitialized = true;
            TLogger.mLog(
                "[NewUI] RENLEVEX bootstrap initialized. Bounded="
                + TFirstRunBootstrap.Bounded
                + ", User="
                + (LicenseManager.BridaVioUser != null ? "Present" : "Missing"));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Creates the compliance manager for this machine against the compliance server named by
        /// the BRIDAVIO_COMPLIANCE_URL setting and reads its status. True when the server confirmed
        /// a status; otherwise LastStatus stays empty and pairing is required.
        /// </summary>
        public async Task<bool> InitializeComplianceAsync(string machineId)
        {
            // The trading cycle receives ComplianceManager when InitializeTradingRuntimeAsync
            // builds it. Calling this after trading startup therefore does not reach a cycle that
            // is already constructed, and that cycle got null if this was never called.
            ComplianceManager = new RenlevexComplianceManager(
                machineId,
                Environment.GetEnvironmentVariable(RenlevexComplianceManager.ServerUrlSetting));

            var status = await ComplianceManager.RefreshStatusAsync(CancellationToken.None).ConfigureAwait(false);
            return status != null;
        }

        /// <summary>
        /// Forwards the message channel of each new license. The returned task is not awaited, so
        /// the handler returns before processing ends; errors are caught and logged inside
        /// mProcessMessageChannelAsync.
        /// </summary>
        private void RuntimeLicenseManager_OnNewLicense(
            TLicenseInfo arg1,
            bool arg2)
        {
            if (arg1 == null)
            {
                return;
            }
            mProcessMessageChannelAsync(arg1.MessageChannel);
        }

        /// <summary>
        /// Starts a performance period from the current futures wallet balance and persists the new
        /// account through PerformanceAccountInitializer. The runtime must be initialized and a
        /// licensed user must exist; any failed check throws before the wallet is queried.
        /// </summary>
        public async Task<BridaVio.Futures.Core.Models.RenlevexPerformanceAccount> ActivatePerformanceAccountingAsync(
            decimal performanceFeePercent,
            string customerName = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!TradingRuntimeInitialized || BotController == null)
            {
                throw new InvalidOperationException(
                    "Trading runtime must be initialized before performance accounting can be activated.");
            }
            if (PerformanceAccountInitializer == null)
            {
                throw new InvalidOperationException(
                    "Performance account initializer is not available.");
            }
            if (LicenseManager == null || LicenseManager.BridaVioUser == null)
            {
                throw new InvalidOperationException(
                    "A valid RENLEVEX user is required before performance accounting can be activated.");
            }
            // The range is inclusive: 0 and 100 are accepted, while -0.01 or 100.01 throw.
            if (performanceFeePercent < 0m || performanceFeePercent > 100m)
            {
                throw new ArgumentOutOfRangeException(
                    "performanceFeePercent",
                    "Performance fee must be between 0 and 100.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Null entries in the tracker are skipped. A single open position blocks activation,
            // so the initial balance never includes unrealized exposure.
            bool hasOpenPosition = BotController.FuturesTracker
                .Positions
                .Any(p => p != null && p.IsOpen);

            if (hasOpenPosition)
            {
                throw new InvalidOperationException(
                    "Performance accounting cannot be activated while a futures position is open. " +
                    "Close the current position first so the performance period starts from a clean accounting boundary.");
            }

            var walletTuple =
                await BotController
                    .mGetFutureUsdtBalance()
                    .ConfigureAwait(false);
            // Checked again after the awaited balance call, so a cancellation during the exchange
            // request stops the method before any account is created.
            cancellationToken.ThrowIfCancellationRequested();
            // Only Item1 of the balance tuple, the available wallet amount, is used as the
            // starting balance.
            Decimal availableWalletBalance = walletTuple.Item1;

            // Zero or negative balances throw. Accounting cannot start from an empty wallet, and
            // this also happens if the exchange reports nothing.
            if (availableWalletBalance <= 0m)
            {
                throw new InvalidOperationException(
                    "The Binance USDT futures wallet balance must be greater than zero.");
            }

            // One timestamp is taken and passed to the initializer, so the logged start date
            // equals the stored PerformanceStartDateUtc.
            DateTime startUtc = DateTime.UtcNow;

            var account = PerformanceAccountInitializer.Initialize(
                LicenseManager.BridaVioUser,
                availableWalletBalance,
                performanceFeePercent,
                startUtc,
                customerName);

            TLogger.mLog(
                "[Performance] Performance accounting activated. AccountId="
                + account.AccountId
                + ", Customer="
                + account.CustomerEmail
                + ", StartUtc="
                + account.PerformanceStartDateUtc.ToString("o")
                + ", InitialBalance="
                + account.InitialBalance.ToString("N2")
                + ", InitialHWM="
                + account.InitialHighWaterMark.ToString("N2")
                + ", Fee="
                + account.PerformanceFeePercent.ToString("N2")
                + "%.");

            return account;
        }


        /// <summary>
        /// Builds the live trading runtime once. A successful run sets TradingRuntimeInitialized,
        /// and later calls return at once. Bootstrap and a licensed user are required. Most steps
        /// that fail are logged and startup continues. Startup aborts on cancellation during
        /// reconciliation, a missing message-channel service, or bindings left unconfigured, and
        /// the flag then stays false, so a later call rebuilds everything.
        /// </summary>
        public async Task InitializeTradingRuntimeAsync(
            IServiceProvider services = null,
            CancellationToken cancellationToken = default(CancellationToken),
            IApplicationLogService log = null)
        {
            if (TradingRuntimeInitialized)
            {
                return;
            }

            if (!BootstrapInitialized || LicenseManager == null)
            {
                throw new InvalidOperationException(
                    "InitializeBootstrapAsync must be called before InitializeTradingRuntimeAsync.");
            }

            if (LicenseManager.BridaVioUser == null)
            {
                throw new InvalidOperationException(
                    "The live trading runtime cannot start without a BridaVio user.");
            }
            _log = log;

            // A new controller is created on each run that gets this far. State restore and every
            // later step operate on this instance.
            BotController = new GallaVia.TBotController(LicenseManager);

            // Runs right after the controller exists, so the saved sizing, limits and thresholds
            // are on it before history is loaded and services are built.
            RestoreLegacyBotState();
            _updateHistoryStore.RegisterVersion(_options.CurrentVersion);

            // ------------------------------------------------------------
            // Forensic restore proof
            // ------------------------------------------------------------

            try
            {
                MeldaNo.Logger.TLogger.mLog("[Startup] Loading trading signal history from disk.");
                // A failure here is only logged; startup continues with whatever signal history
                // the tracker holds.
                TAdvisorySignalTracker.mLoadFromDisk(true);
                int signalCount =
                    TAdvisorySignalTracker.mGetAllSignals().Count;

                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] trading signal history loaded. Records=" +
                    signalCount);
            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Failed loading trading signal history: " +
                    ex);
            }
            // The position history file sits next to the executable. The same path is used for
            // loading, for the repair saves and for the save after reconciliation.
            string futureFile = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "futures_positions.json");
            try
            {
                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Loading futures position history from disk.");
                BotController.FuturesTracker.LoadPositionsFromFile(
                    futureFile);

                // Captured before cleanup, so the log below can report the count before and after
                // duplicates are removed.
                int positionCount = BotController.FuturesTracker.Positions.Count;


                // ------------------------------------------------------------
                // Repair/cleanup duplicate position history.
                // This must run after the JSON is loaded and before the runtime
                // starts relying on recovered ACTIVE/PARTIAL positions.
                // ------------------------------------------------------------
                List<GallaVia.TFuturesPositionRecord> duplicateAffectedRecords = new List<TFuturesPositionRecord>();
                // With applyChanges true, duplicates are removed from the in-memory tracker. The
                // records involved are collected into duplicateAffectedRecords, and the method
                // returns how many duplicates were found.
                int duplicateRemoved =
                    BotController.FuturesTracker.mCleanupDuplicatePositions(
                        applyChanges: true,
                        affectedPositions: duplicateAffectedRecords);

                if (duplicateRemoved > 0)
                {
                    MeldaNo.Logger.TLogger.mLog(
                        "[FuturesTracker] Duplicate history detected. " +
                        "Duplicates=" + duplicateRemoved + ", " +
                        "AffectedRecords=" + duplicateAffectedRecords.Count + ".");

                    try
                    {
                        int positionCountAfterDatabaseRepair = BotController.FuturesTracker.Positions.Count;
                        // The Removed value logged below is the number of affected records
                        // collected by the first cleanup pass. It is not a difference of the two
                        // position counts.
                        int resultCount = duplicateAffectedRecords.Count;
                       
                        MeldaNo.Logger.TLogger.mLog(
                            "[FuturesTracker] Post-repair duplicate cleanup. " +
                            "Before=" + positionCount + ", " +
                            "After=" + positionCountAfterDatabaseRepair + ", " +
                            "Removed=" + resultCount + ".");

                        // Persist repaired history immediately so repeated launches are idempotent.
                        if (resultCount > 0)
                        {
                            // Saves only when the cleanup touched records. A launch that finds no
                            // duplicates leaves the file unchanged.
                            BotController.SafeSaveFuturesTracker(futureFile);

                            MeldaNo.Logger.TLogger.mLog(
                                "[FuturesTracker] Corrected futures history persisted.");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown. The surrounding catch then logs it as a
                        // history-load failure, and startup continues.
                        throw;
                    }
                    catch (Exception repairEx)
                    {
                        MeldaNo.Logger.TLogger.mLog(
                            "[Futures Repair] WARNING: Automatic Binance-backed repair failed. " +
                            "Falling back to local duplicate cleanup. " + repairEx);

                        // Runs cleanup a second time without collecting affected records and saves
                        // only if this pass removes something.
                        int fallbackRemoved =
                            BotController.FuturesTracker.mCleanupDuplicatePositions(
                                applyChanges: true,
                                affectedPositions: null);

                        if (fallbackRemoved > 0)
                        {
                            BotController.SafeSaveFuturesTracker(futureFile);

                            MeldaNo.Logger.TLogger.mLog(
                                "[FuturesTracker] Fallback duplicate cleanup persisted. " +
                                "Removed=" + fallbackRemoved + ".");
                        }
                    }
                }
                else
                {
                    MeldaNo.Logger.TLogger.mLog(
                        "[FuturesTracker] Duplicate history check completed. No duplicates detected.");
                }



            }
            catch (Exception ex)
            {
                // This catch covers loading, cleanup and saving together. A broken file leaves the
                // tracker with whatever it loaded, and startup goes on to exchange reconciliation.
                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Failed loading futures history: " +
                    ex);
            }
            try
            {
                // Only logged; the result does not change any later startup step.
                bool hedgeMode =
                    await BotController
                        .mIsHedgeMode()
                        .ConfigureAwait(false);

                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Binance futures position mode: " +
                    (hedgeMode ? "Hedge" : "One Way"));
            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Unable to determine Binance position mode: " +
                    ex.Message);
            }
            try
            {
                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Starting initial futures reconciliation.");

                // Syncs the local BTCUSDT positions with the exchange. The file is saved only when
                // the sync reports a change, so a clean sync causes no disk write.
                bool changed =
                    await BotController
                        .SyncFuturesPositionsFromExchangeAsyncV2(
                            "BTCUSDT",
                            cancellationToken)
                        .ConfigureAwait(false);

                if (changed)
                {
                    BotController.SafeSaveFuturesTracker(
                        futureFile);
                }
                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Initial futures reconciliation completed. Changed=" + changed);
            }
            catch (OperationCanceledException)
            {
                // Unlike the earlier steps, cancellation here propagates to the caller and ends
                // startup before the services are built.
                throw;
            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Initial futures reconciliation failed: " + ex);
            }


            // Records a not-running state for BTCUSDT after reconciliation; Dispose writes the
            // same state on shutdown.
            BotController.mSaveRunningState(
                false,
                "BTCUSDT");

            AdvisoryService = new GallaVia.TAdvisoryService(BotController);
            PnlService =
                new GallaVia.TFuturesTradeTracker.TFuturesLivePnlService(
                    BotController);
            // Receives ComplianceManager as it is at this moment. InitializeComplianceAsync has to
            // run before this call for the cycle to get a manager.
            TradingCycle =  new RenlevexTradingCycleService(
                    BotController,
                    AdvisoryService,
                    LicenseManager,
                    _options.SettingsProvider,
                    _options.CurrentVersion,
                    ComplianceManager);
            // One store instance is shared by the initializer, the repository and the HWM
            // rollover, so an account created by activation is the one the monthly services read.
            PerformanceAccountStore =
                new RenlevexPerformanceAccountStore();

            PerformanceAccountInitializer =
                new RenlevexPerformanceAccountInitializer(
                    PerformanceAccountStore);

            var repository =
                new RenlevexPerformanceRepository(
                    PerformanceAccountStore);

            var statementGenerator =
                new RenlevexMonthlyStatementGenerator(
                    BotController);

            var emailService =
                new RenlevexPerformanceEmailService(
                    LicenseManager);
            var performanceService =
                new RenlevexMonthlyPerformanceService(
                    repository,
                    statementGenerator,
                    emailService,
                    _log);

            // The rollover needs the repository at construction, and the repository gets the
            // rollover afterwards through SetHwmRollover. That completes the two-way link before
            // any cycle can run.
            HwmRollover =
                new RenlevexHwmMonthlyRollover(
                    PerformanceAccountStore,
                    performanceService,
                    repository);
            repository.SetHwmRollover(HwmRollover);

            PerformanceCycle =
                new RenlevexPerformanceCycleService(
                    performanceService,
                    HwmRollover);

            // Constructed here but started only after the activity report scheduler and the
            // position monitor setup.
            PerformanceScheduler =
                new RenlevexPerformanceStatementScheduler(
                    PerformanceCycle,
                    _log);

            MeldaNo.Logger.TLogger.mLog("[Startup] Advisor report scheduler initialized.");

            // The symbol is supplied as a delegate that always returns BTCUSDT, matching the
            // symbol used for reconciliation.
            FuturesPositionMonitor =
                new RenlevexFuturesPositionMonitor(
                    BotController,
                    () => "BTCUSDT");
            // The Dashboard and Open Positions reload on PositionChanged after a closure or exchange sync.
            var appEvents = services.GetService<BridaVio.Futures.Core.Events.IAppEvents>() as BridaVio.Futures.Core.Events.AppEvents;
            // appEvents is null when the provider has no IAppEvents registration or returns a
            // different implementation. The null-conditional calls then make both handlers do
            // nothing.
            FuturesPositionMonitor.PositionClosed += (s, e) => appEvents?.RaisePosition(null);
            FuturesPositionMonitor.TrackerChanged += (s, e) => appEvents?.RaisePosition(null);

            // May be null when no ITradingScheduler is registered; the value is passed to the
            // configurator unchanged.
            var scheduler = services.GetService<ITradingScheduler>();

            var configurator =
                new RenlevexStandaloneBindingConfigurator(
                    this,
                    _options.SettingsProvider,
                    _options.CurrentVersion,
                    scheduler);

            configurator.Configure();
            // Configure is expected to publish the bindings. Without them the report service
            // cannot be built, so startup throws here with TradingRuntimeInitialized still false.
            if (RenlevexIntegrationBindings.Current == null)
            {
                throw new InvalidOperationException(
                    "RenlevexIntegrationBindings.Current was not configured.");
            }

            TradingActivityReportService = new RenlevexTradingActivityReportService(
                RenlevexIntegrationBindings.Current,
                LicenseManager,   // this is TBridaVioLicenseManager
                _options.CurrentVersion);

            // The interval method is passed itself rather than its value, so the scheduler can
            // read the current setting instead of a number fixed at startup.
            TradingActivityReportScheduler = new RenlevexTradingActivityReportScheduler(
                log,
                TradingActivityReportService,
                GetAdvisorReportIntervalSeconds);
            TradingActivityReportScheduler.Start();

            MeldaNo.Logger.TLogger.mLog("[Startup] Trading activity report scheduler initialized.");


            // The connection test is optional, and its failure is logged with the message only.
            if (_options.TestBinanceConnectionOnStartup)
            {
                try
                {
                    BotController.mTest();
                }
                catch (Exception ex)
                {
                    TLogger.mLog(
                        "[NewUI] Startup Binance test failed: " +
                        ex.Message);
                }
            }
            FuturesPositionMonitor.Start();
            PerformanceScheduler.Start();
            // ------------------------------------------------------------
            // Initialize the message channel to apply subscription limitations.
            // ------------------------------------------------------------
            
            MeldaNo.Logger.TLogger.mLog("[Startup] Initializing Message Channel Handler");
            // GetRequiredService throws when the service is not registered. This call sits outside
            // the try below, so a missing processor aborts startup.
            MessageChannelProcessor = services.GetRequiredService<IRenlevexMessageChannelService>();
            // Subscribed before the license channel is processed, so pricing changes raised by
            // that first payload reach the performance account.
            MessageChannelProcessor.PackagePricingChanged += MessageChannelProcessor_PackagePricingChanged;
            try
            {
                if (LicenseManager != null 
                    && LicenseManager.BridaVioUser != null 
                    && LicenseManager.BridaVioUser.LicenseInfo != null)
                {
                    // Not awaited. Processing runs alongside the rest of startup, and its errors
                    // are caught and logged inside the method.
                    mProcessMessageChannelAsync(
                        LicenseManager.BridaVioUser.LicenseInfo.MessageChannel);
                }



                // Resolution failures here are caught below. UpdateScheduler then stays null,
                // while the runtime is still marked initialized.
                var updateService =
                    services.GetRequiredService<BridaVio.Futures.Core.Interfaces.IUpdateService>();

                UpdateScheduler =
                    new RenlevexUpdateCheckScheduler(
                        updateService,
                        log);

                UpdateScheduler.Start();
            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog("[Startup] Failed Message Channel Handler: " + ex);
            }
            
            TradingRuntimeInitialized = true;

            TLogger.mLog(
                "[NewUI] Live RENLEVEX trading runtime initialized.");
        }

        /// <summary>
        /// Falls back to 86400 seconds (24 hours) when the settings are null or the interval is
        /// zero or negative. For example, 3600 is returned unchanged and -5 becomes 86400.
        /// </summary>
        private int GetAdvisorReportIntervalSeconds()
        {
            var settings = _options.SettingsProvider();

            if (settings == null || settings.ReportIntervalSeconds <= 0)
            {
                return 86400;
            }

            return settings.ReportIntervalSeconds;
        }

        /// <summary>
        /// Returns a TimeSpan version of the report interval. Zero or negative values give 24
        /// hours, and so does any exception, including one caused by null settings. For example,
        /// 1800 seconds becomes 30 minutes.
        /// </summary>
        private TimeSpan GetAdvisorReportInterval()
        {
            try
            {
                var settings = _options.SettingsProvider();
                decimal seconds = (decimal)settings.ReportIntervalSeconds;

                if (seconds <= 0m)
                {
                    return TimeSpan.FromHours(24);
                }

                return TimeSpan.FromSeconds((double)seconds);
            }
            catch
            {
                return TimeSpan.FromHours(24);
            }
        }

        /// <summary>
        /// Applies a new performance fee from a message-channel pricing payload to the stored
        /// account. It persists only a changed, in-range fee, and every failure is logged instead
        /// of thrown.
        /// </summary>
        private void MessageChannelProcessor_PackagePricingChanged(RenlevexPackagePricingPayload payload)
        {
            if (payload == null)
            {
                return;
            }

            try
            {
                // The payload value is converted to decimal before validation, so both the range
                // check and the equality test use decimal arithmetic.
                decimal newFee = (decimal)payload.PerformancePercentage;


                // Uses the same inclusive 0–100 range as ActivatePerformanceAccountingAsync. For
                // example, 120 is logged and ignored.
                if (newFee < 0m || newFee > 100m)
                {
                    TLogger.mLog("[MessageChannel] Invalid performance fee received: " + newFee.ToString("0.##") + "%.");
                    return;
                }

                // The store is null when the payload arrives before InitializeTradingRuntimeAsync
                // has created it.
                if (PerformanceAccountStore == null)
                {
                    TLogger.mLog("[MessageChannel] Performance account store is not initialized.");
                    return;
                }
                RenlevexPerformanceAccount account = PerformanceAccountStore.Load();

                // With no account yet, the fee is only logged. ActivatePerformanceAccountingAsync
                // still takes its fee from its own argument.
                if (account == null)
                {
                    TLogger.mLog("[MessageChannel] Performance fee configured at " + newFee.ToString("0.##") + "%. No performance account is active yet.");
                    return;
                }

                // An unchanged fee is skipped without saving or logging, so repeated payloads do
                // not rewrite the store.
                if (account.PerformanceFeePercent == newFee)
                {
                    return;
                }

                decimal previousFee = account.PerformanceFeePercent;
                // For example, with a stored fee of 20 and a payload of 25, the account is saved
                // with 25 and the log shows 20 to 25.
                account.PerformanceFeePercent = newFee;

                PerformanceAccountStore.Save(account);

                TLogger.mLog("[MessageChannel] Performance fee changed from " + previousFee.ToString("0.##") + "% to " + newFee.ToString("0.##") + "%. AccountId=" + account.AccountId);
            }
            catch (Exception ex)
            {
                TLogger.mLog("[MessageChannel] Failed updating performance account fee. " + ex.Message);
            }
        }

        





        /// <summary>
        /// Performs a reduced, synchronous trading startup. It restores state, loads signal and
        /// position history, checks hedge mode and builds the trading cycle and position monitor.
        /// It skips update-history registration, duplicate cleanup, exchange reconciliation,
        /// performance accounting, report and update schedulers, and message-channel setup, and it
        /// gives the configurator no scheduler. It uses the same TradingRuntimeInitialized flag, so
        /// whichever startup method succeeds first blocks the other.
        /// </summary>
        public Task InitializeTradingRuntimeAsyncOld2()
        {
            if (TradingRuntimeInitialized)
            {
                return Task.CompletedTask;
            }

            if (!BootstrapInitialized || LicenseManager == null)
            {
                throw new InvalidOperationException(
                    "InitializeBootstrapAsync must be called before InitializeTradingRuntimeAsync.");
            }

            if (LicenseManager.BridaVioUser == null)
            {
                throw new InvalidOperationException(
                    "The live trading runtime cannot start without a BridaVio user.");
            }

            BotController = new GallaVia.TBotController(LicenseManager);

            RestoreLegacyBotState();

            // ------------------------------------------------------------
            // Forensic restore proof
            // ------------------------------------------------------------

            try
            {
                MeldaNo.Logger.TLogger.mLog("[Startup] Loading Trading signal history from disk.");
                TAdvisorySignalTracker.mLoadFromDisk(true);
                int signalCount =
                    TAdvisorySignalTracker.mGetAllSignals().Count;

                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Trading signal history loaded. Records=" +
                    signalCount);
            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Failed loading trading signal history: " +
                    ex);
            }
            string futureFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"futures_positions.json");
            try
            {
                MeldaNo.Logger.TLogger.mLog("[Startup] Loading futures position history from disk.");
                BotController.FuturesTracker.LoadPositionsFromFile(futureFile);

                // The null-conditional count logs 0 when the tracker exposes no position list.
                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Futures history loaded. Records=" +
                    (BotController.FuturesTracker.Positions?.Count ?? 0));
            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Failed loading futures history: " +
                    ex);
            }
            try
            {
                // Blocks the calling thread until the exchange answers, because this method is not
                // async.
                bool hedgeMode =
                    BotController
                        .mIsHedgeMode()
                        .GetAwaiter()
                        .GetResult();

                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Binance futures position mode: " +
                    (hedgeMode ? "Hedge" : "One Way"));
            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog(
                    "[Startup] Unable to determine Binance position mode: " +
                    ex.Message);
            }

            BotController.mSaveRunningState(
                false,
                "BTCUSDT");

            AdvisoryService = new GallaVia.TAdvisoryService(BotController);
            PnlService =
                new GallaVia.TFuturesTradeTracker.TFuturesLivePnlService(
                    BotController);
            TradingCycle =
                new RenlevexTradingCycleService(
                    BotController,
                    AdvisoryService,
                    LicenseManager,
                    _options.SettingsProvider,
                    _options.CurrentVersion,
                    ComplianceManager);

            FuturesPositionMonitor =
                new RenlevexFuturesPositionMonitor(
                    BotController,
                    () => "BTCUSDT");

            var configurator =
                new RenlevexStandaloneBindingConfigurator(
                    this,
                    _options.SettingsProvider,
                    _options.CurrentVersion,
                    null);

            configurator.Configure();
            // The monitor starts before the optional connection test, so it runs even when that
            // test fails.
            FuturesPositionMonitor.Start();
            if (_options.TestBinanceConnectionOnStartup)
            {
                try
                {
                    BotController.mTest();
                }
                catch (Exception ex)
                {
                    TLogger.mLog(
                        "[NewUI] Startup Binance test failed: " +
                        ex.Message);
                }
            }

            TradingRuntimeInitialized = true;

            TLogger.mLog(
                "[NewUI] Live RENLEVEX trading runtime initialized.");

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs bootstrap and trading setup in one call. It throws when bootstrap yields no
        /// licensed user, so the trading runtime is never built without one.
        /// </summary>
        public async Task InitializeAsync()
        {
            await InitializeBootstrapAsync().ConfigureAwait(false);

            if (LicenseManager == null || LicenseManager.BridaVioUser == null)
            {
                throw new InvalidOperationException(
                    "InitializeAsync cannot continue because no BridaVio user is available. " +
                    "Use the two-stage startup sequence with RenlevexStartupGate.");
            }

            // Builds a new provider from the stored collection on every call that gets this far.
            // The same provider supplies both the services and the application log.
            IServiceProvider provider = _services.BuildServiceProvider();
            await InitializeTradingRuntimeAsync(provider, CancellationToken.None, provider.GetService<IApplicationLogService>()).ConfigureAwait(false);
        }

        /// <summary>
        /// Makes sure the user's license is validated, then restarts both license monitors under a
        /// fresh cancellation source. Bootstrap, a user and license info are required, and each
        /// missing one throws InvalidOperationException.
        /// </summary>
        public async Task ActivateLicenseMonitoringAsync(
            string password,
            bool appIsRestarting,
            CancellationToken cancellationToken)
        {
            if (!BootstrapInitialized || LicenseManager == null)
            {
                throw new InvalidOperationException(
                    "Runtime bootstrap is not initialized.");
            }

            if (LicenseManager.BridaVioUser == null)
            {
                throw new InvalidOperationException(
                    "License monitoring cannot start without a BridaVio user.");
            }

            string licensePath =
                TBridaVioLicenseManager.mGetCryptoLicenseVault();

            if (LicenseManager.BridaVioUser.LicenseInfo == null)
            {
                throw new InvalidOperationException(
                    "RENLEVEX user license information is not available.");
            }

            // Validation runs only for a license not yet marked valid. The local vault check comes
            // first, and the email-based validation runs only when the local check's Item2 is
            // false.
            if (!LicenseManager.BridaVioUser.LicenseInfo.ValidLicense)
            {
                var first =
                    await LicenseManager.mCheckLocalLicense(
                            password,
                            licensePath,
                            cancellationToken,
                            appIsRestarting)
                        .ConfigureAwait(false);

                if (!first.Item2)
                {
                    await LicenseManager
                        .mCheckLicenseEmailAndValidate(
                            password,
                            licensePath,
                            LicenseManager.BridaVioUser.LicenseInfo.MachineId,
                            LicenseManager.BridaVioUser.LicenseInfo.UserEmail,
                            cancellationToken,
                            appIsRestarting)
                        .ConfigureAwait(false);
                }
            }

            // A previous monitoring session is cancelled and disposed before a new one starts, so
            // repeated calls never leave two sets of monitors running.
            if (_monitorCts != null)
            {
                try { _monitorCts.Cancel(); }
                catch { }
                _monitorCts.Dispose();
            }

            // Linked to the caller's token. Cancelling that token or calling Dispose stops both
            // monitors.
            _monitorCts =
                CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken);

            // The numeric arguments are passed through as given; their meaning is defined by the
            // license manager.
            LicenseManager.mStartMonitoringLicense(
                14,
                24,
                _monitorCts.Token);

            LicenseManager.mStartLocalLicenseMonitoring(
                password,
                licensePath,
                12,
                30,
                600,
                _monitorCts.Token);
        }


        /// <summary>
        /// Copies the saved running state (tuple items 3 to 10) onto the controller when the
        /// options ask for a restore. The state is fully loaded before any assignment. A load
        /// failure therefore leaves the controller untouched, and the error is logged with its
        /// message only.
        /// </summary>
        private void RestoreLegacyBotState()
        {
            if (!_options.RestoreLegacyBotState || BotController == null)
            {
                return;
            }

            try
            {
                var state = GallaVia.TBotStateManager.mLoadRunningState();

                decimal positionSizeUSD = state.Item3;
                int maxAllowTradesPerDay = state.Item4;
                decimal maxCashInvestment = state.Item5;
                DateTime tradingStartDate = state.Item6;
                decimal buyThreshold = state.Item7;
                decimal sellThreshold = state.Item8;
                string licenseyKey = state.Item9;
                string emailAdvisory = state.Item10;

                BotController.mSetPositionSizeUSD(positionSizeUSD);
                BotController.MaxAllowTradesPerDay = maxAllowTradesPerDay;
                BotController.MaxCashInvestment = maxCashInvestment;
                BotController.TradingStartDate = tradingStartDate;
                BotController.SellThreshold = sellThreshold;
                BotController.BuyThreshold = buyThreshold;
                BotController.LicenseyKey = licenseyKey;
                BotController.EmailAdvisory = emailAdvisory;
            }
            catch (Exception ex)
            {
                TLogger.mLog(
                    "[NewUI] Legacy bot-state restore failed: " +
                    ex.Message);
            }
        }

        /// <summary>
        /// Stops services roughly in reverse order of startup, and most steps sit in their own try
        /// so one failure does not skip the rest. Only the performance scheduler and cycle are set
        /// to null, so a second Dispose repeats the other steps on the same objects.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (FuturesPositionMonitor != null)
                {
                    FuturesPositionMonitor.Stop();
                }
            }
            catch { }
            if (PerformanceScheduler != null)
            {
                try
                {
                    PerformanceScheduler.Stop();
                }
                catch { }

                try
                {
                    PerformanceScheduler.Dispose();
                }
                catch { }

                // Cleared so a repeated Dispose skips the scheduler block. Clearing
                // PerformanceCycle drops the reference to the cycle the scheduler ran.
                PerformanceScheduler = null;
                PerformanceCycle = null;
            }

            try
            {
                if (TradingActivityReportScheduler != null)
                {
                    TradingActivityReportScheduler.Dispose();
                }
            }
            catch { }

            try
            {
                if (UpdateScheduler != null)
                {
                    UpdateScheduler.Dispose();
                }
            }
            catch { }


            try
            {
                if (_monitorCts != null)
                {
                    // Cancelled before the license manager's own stop calls, so the monitoring
                    // loops see cancellation and an explicit stop together.
                    _monitorCts.Cancel();
                }
            }
            catch { }

            try
            {
                if (LicenseManager != null)
                {
                    LicenseManager.StopMonitoring();
                }
            }
            catch { }

            try
            {
                if (LicenseManager != null)
                {
                    LicenseManager.StopMonitoringRequests();
                }
            }
            catch { }

            try
            {
                if (BotController != null)
                {
                    // Writes the same not-running BTCUSDT state that startup writes after
                    // reconciliation.
                    BotController.mSaveRunningState(false, "BTCUSDT");
                }
            }
            catch { }

            // Disposed only after cancellation and the license stop calls. Unlike the steps around
            // it, this one is not wrapped in a try.
            if (_monitorCts != null)
            {
                _monitorCts.Dispose();
            }
            try
            {
                if (FuturesPositionMonitor != null)
                {
                    FuturesPositionMonitor.Dispose();
                }
            }
            catch { }
        }

        #region licensing

        /// <summary>
        /// Plain data holder for a license activation outcome: four independently settable
        /// properties with no validation or derived state.
        /// </summary>
        public sealed class RenlevexLicenseActivationResult
        {
            public bool IsValid { get; set; }
            public bool Found { get; set; }
            public bool Expired { get; set; }
            public string Message { get; set; }
        }

        #endregion
    }
}
