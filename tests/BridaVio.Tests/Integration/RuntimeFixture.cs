/*
 * Builds one fully initialised trading runtime for integration tests and keeps it alive until
 * Dispose. The constructor first lays out the exchange folder named by BRIDAVIO_EXCHANGE_DIR and
 * clears persisted performance and position files. It then writes the client config and user
 * vault, and wires the database-backed services into a ServiceCollection. The runtime goes through
 * bootstrap and compliance before its adapters are registered, and the provider is built only
 * after that, ahead of InitializeTradingRuntimeAsync. Logger messages are copied into EngineLog,
 * which Logged searches, and AppendCandles lets a test extend the market after construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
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
using BridaVio.Tests.Licence;
using BridaVioNetLibrary;
using MeldaNo.Logger;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVio.Tests.Integration
{
    // BridaVio Futures' runtime as 003 Program.cs joins it, from behind the start gate: the
    // installed client config (mail hosts: the local stand-ins), a user with Binance keys and an
    // invalid licence whose message channel carries a TradingControl block, the Binance stand-in
    // (BRIDAVIO_EXCHANGE_DIR) with a funded account and minute candles up to now.
    public sealed class RuntimeFixture : IDisposable
    {
        /// <summary>
        /// Flat price of the seeded candles; AppendCandles also uses it as the ceiling of the low
        /// field, so a candle closing above it still reaches down to it.
        /// </summary>
        public const decimal Price = 100000m;
        /// <summary>
        /// Written into the blocking TradingControl payload built in the constructor.
        /// </summary>
        public const string BlockReason = "Maintenance window";

        public RenlevexStandaloneRuntime Runtime { get; }
        public ServiceProvider Provider { get; }
        public string ExchangeDir { get; }
        /// <summary>
        /// Messages from the logger's external handler, in arrival order; every access locks the
        /// list itself, since the handler and Logged may run on different threads.
        /// </summary>
        public List<string> EngineLog { get; } = new List<string>();

        public RuntimeFixture()
        {
            ExchangeDir = LicenceTestSetup.NewFolder();
            // Process-wide setting, made before the runtime is built so anything reading it during
            // initialisation sees this folder.
            Environment.SetEnvironmentVariable("BRIDAVIO_EXCHANGE_DIR", ExchangeDir);
            // One BTCUSDT symbol with its quantity step, minimum quantity, tick size and minimum
            // notional.
            File.WriteAllText(Path.Combine(ExchangeDir, "symbols.json"),
                "[{\"Symbol\":\"BTCUSDT\",\"StepSize\":0.001,\"MinQuantity\":0.001,\"TickSize\":0.1,\"MinNotional\":5}]");
            // Account state with a futures wallet balance of 1000.
            File.WriteAllText(Path.Combine(ExchangeDir, "state.json"), "{\"FuturesWalletBalance\":1000}");
            Directory.CreateDirectory(Path.Combine(ExchangeDir, "klines"));
            var start = DateTime.UtcNow.AddHours(-6);
            // 6 * 60 = 360 one-minute candles starting six hours ago, the last opening one minute
            // before construction, all with high and close at Price.
            AppendCandles(Enumerable.Range(0, 6 * 60).Select(i => (start.AddMinutes(i), Price, Price)));

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Files left in the output folder by an earlier run are removed so performance and
            // position state start empty; File.Delete does not throw when a file is absent.
            foreach (var f in new[] { "performance_account.dat", "performance_statements.dat", "futures_positions.json" })
                File.Delete(Path.Combine(baseDir, f));
            // An existing client config at the vault path is kept; otherwise the installer is run
            // into a scratch folder and its output copied into place.
            if (!File.Exists(TBridaVioLicenseManager.mGetClientConfigVault()))
                File.Copy(LicenceTestSetup.InstallClientConfig(LicenceTestSetup.NewFolder()), TBridaVioLicenseManager.mGetClientConfigVault());

            // A TradingControl message with AllowNewTrades false, handed to the licence below as
            // its message channel content; the timestamp uses the round-trip "o" format.
            string block = "{\"Version\":1,\"MessageId\":\"" + Guid.NewGuid() + "\",\"Type\":\"TradingControl\",\"CreatedUtc\":\"" +
                           DateTime.UtcNow.ToString("o") + "\",\"Payload\":{\"AllowNewTrades\":false,\"Reason\":\"" + BlockReason + "\"}}";
            // The machine id is the machine name plus a fresh Guid, so each fixture gets its own.
            var licence = new TLicenseInfo("1.0", Environment.MachineName + "_" + Guid.NewGuid(), DateTime.UtcNow, "trader@localhost",
                DateTime.UtcNow, false, "", "Trial", 0, block);
            // The same DPAPI-protected value is stored for both key fields of the user.
            string key = Convert.ToBase64String(TDpapiHelper.mProtect("local-key"));
            TBridaVioUser.mSaveEncryptedVault(
                new TBridaVioUser("trader@localhost", licence, key, key, Convert.ToBase64String(TDpapiHelper.mProtect("pw"))),
                TBridaVioUser.mGetUserVault());
            // Called only once the client config and user vault are on disk.
            RenlevexStartupGate.RefreshBoundState();

            var services = new ServiceCollection();
            var appEvents = new AppEvents();
            services.AddSingleton<IAppEvents>(appEvents);
            var db = new Db(Path.Combine(LicenceTestSetup.NewFolder(), "futures.db"));
            new SchemaMigrator(db).Migrate();
            var settingsRepo = new SettingsRepository(db);
            var signalStore = new SqliteSignalStore(new SignalRepository(db));
            services.AddSingleton(db);
            services.AddSingleton<IBackupRestoreService>(new BackupRestoreService(db, new BackupRepository(db)));
            services.AddSingleton<ISignalStore>(signalStore);
            services.AddSingleton<IExportService>(new CsvExportService());
            var settingsService = new TradingSettingsService(settingsRepo, appEvents);
            // Loaded synchronously so Current holds the stored settings before
            // AnalyticsService.Configure and the runtime's SettingsProvider read it.
            settingsService.LoadAsync().GetAwaiter().GetResult();
            services.AddSingleton<ITradingSettingsService>(settingsService);
            AnalyticsService.Configure(settingsService.Current);

            // SettingsProvider reads settingsService.Current on each call rather than capturing
            // one value.
            Runtime = new RenlevexStandaloneRuntime(new RenlevexRuntimeOptions
            {
                CurrentVersion = "1.0.0.0",
                SettingsProvider = () => settingsService.Current,
                TestBinanceConnectionOnStartup = true,
                RestoreLegacyBotState = true
            }, services);
            // Bootstrap, then compliance with the licence's machine id; both finish before any
            // further services are registered.
            Runtime.InitializeBootstrapAsync().GetAwaiter().GetResult();
            Runtime.InitializeComplianceAsync(licence.MachineId).GetAwaiter().GetResult();

            // Registered as an existing instance, which the provider does not dispose; Dispose
            // does that explicitly.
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
            // Unlike the adapters above, this service is built here with its own store instead of
            // by the provider.
            services.AddSingleton<IRenlevexMessageChannelService>(new RenlevexMessageChannelProcessor(new RenlevexMessageChannelStore()));

            Provider = services.BuildServiceProvider();
            var log = Provider.GetRequiredService<IApplicationLogService>();
            // Installed before InitializeTradingRuntimeAsync so messages logged during start-up
            // also land in EngineLog; failures of the log service are swallowed so logging never
            // throws back into the logger.
            TLogger.mSetExternalLogHandler(message =>
            {
                lock (EngineLog) EngineLog.Add(message);
                try { log.Emit(LogChannel.Info, message); } catch { }
            });

            Runtime.InitializeTradingRuntimeAsync(Provider, CancellationToken.None, log).GetAwaiter().GetResult();
        }

        /// <summary>Appends minute candles (open time, high, close) to the stand-in's market.</summary>
        public void AppendCandles(IEnumerable<(DateTime Open, decimal High, decimal Close)> candles)
        {
            // Invariant culture keeps '.' as decimal separator and the same date digits whatever
            // the machine locale.
            var c = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // One line per candle: open time, then Close, High, the lower of Close and Price,
            // Close again and a fixed 1; e.g. (t, 101000, 100500) gives
            // t,100500,101000,100000,100500,1. The Z is written without converting the time, so
            // callers pass UTC times as the constructor does.
            foreach (var k in candles)
                sb.Append(k.Open.ToString("yyyy-MM-ddTHH:mm:ssZ", c)).Append(',').Append(k.Close.ToString(c)).Append(',')
                  .Append(k.High.ToString(c)).Append(',').Append(Math.Min(k.Close, Price).ToString(c)).Append(',')
                  .Append(k.Close.ToString(c)).Append(",1\n");
            // Appends, so later calls extend the series already on disk.
            File.AppendAllText(Path.Combine(ExchangeDir, "klines", "BTCUSDT_1m.csv"), sb.ToString());
        }

        public bool Logged(string text)
        {
            // Substring match against any captured message.
            lock (EngineLog) return EngineLog.Any(l => l.Contains(text));
        }

        public void Dispose()
        {
            // Lifts the block again so the message channel store of this user profile starts clear.
            Runtime.MessageChannelProcessor.ProcessAsync(
                "{\"Version\":1,\"MessageId\":\"" + Guid.NewGuid() + "\",\"Type\":\"TradingControl\",\"Payload\":{\"AllowNewTrades\":true}}",
                CancellationToken.None).GetAwaiter().GetResult();
            // Cleared before the provider is disposed so later logger messages no longer reach its
            // log service.
            TLogger.mSetExternalLogHandler(null);
            // Stop errors are ignored so teardown still disposes the runtime and provider.
            try { Provider.GetRequiredService<ITradingScheduler>().Stop(); } catch { }
            Runtime.Dispose();
            Provider.Dispose();
        }
    }
}
