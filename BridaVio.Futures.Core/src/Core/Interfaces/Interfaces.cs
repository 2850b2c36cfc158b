/*
 * Declares the service contracts the app's features rest on. They cover named secret storage,
 * signal and fill stores with paged queries and batch upserts, and licensing. They also cover
 * position tracking, export, backup and restore, exchange trading, demo data, user commands,
 * email, logging, runtime status, legacy import and an incoming message channel.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Interfaces;

/// <summary>
/// Secrets are addressed by name. Protect stores a plain-text value, Unprotect may return null, and
/// Last4 and UpdatedAtUtc return nullable metadata for a name.
/// </summary>
public interface ISecretsStore
{
    bool Has(string name);
    void Protect(string name, string plainText);
    string? Unprotect(string name);
    string? Last4(string name);
    DateTime? UpdatedAtUtc(string name);
    void Remove(string name);
}

/// <summary>
/// Signals are read one at a time by id, with a nullable result, in pages through a SignalQuery, or
/// as counts, and are written in batches.
/// </summary>
public interface ISignalStore
{
    Task<PagedResult<AdvisorySignal>> QueryAsync(SignalQuery query);
    Task<AdvisorySignal?> GetAsync(Guid id);
    Task<SignalCounts> GetCountsAsync();
    Task<int> UpsertAsync(IEnumerable<AdvisorySignal> signals);
}

/// <summary>
/// Mirrors the signal store for executed trades: paged query, counts and batch upsert, but no
/// lookup by id.
/// </summary>
public interface IFillStore
{
    Task<PagedResult<ExecutedTrade>> QueryAsync(FillQuery query);
    Task<FillCounts> GetCountsAsync();
    Task<int> UpsertAsync(IEnumerable<ExecutedTrade> fills);
}

/// <summary>
/// LoadLicenseFileAsync takes a file path and a password and returns license info, while
/// RequestLicenseAsync and LoginAsync report their outcome as a bool.
/// </summary>
public interface ILicenseService
{
    Task<LicenseInfo> GetLicenseInfoAsync();
    Task<IReadOnlyList<LicensePackage>> GetPackagesAsync();
    Task<LicenseInfo> LoadLicenseFileAsync(string path, string password);
    Task<bool> RequestLicenseAsync(string packageName);
    Task<bool> LoginAsync(string email, string password);
    Task<LicenseInfo> CycleDemoStateAsync();
}

/// <summary>
/// Closed positions and executed trades are read over a UTC from/to range; SaveAsync and LoadAsync
/// take no arguments.
/// </summary>
public interface IPositionTracker
{
    Task<IReadOnlyList<FuturesPosition>> GetOpenPositionsAsync();
    Task<IReadOnlyList<FuturesPosition>> GetClosedPositionsAsync(DateTime fromUtc, DateTime toUtc);
    Task<IReadOnlyList<ExecutedTrade>> GetExecutedTradesAsync(DateTime fromUtc, DateTime toUtc);
    Task<PerformanceSummary> GenerateDashboardAsync();
    Task ExportPositionsCsvAsync(string path);
    Task SaveAsync();
    Task LoadAsync();
}

/// <summary>
/// LoadTradesAsync reads ExecutedTrade records back from a path, the same type ExportTradesAsync
/// writes.
/// </summary>
public interface IExportService
{
    Task ExportSignalsAsync(string path, IReadOnlyList<AdvisorySignal> signals);
    Task ExportTradesAsync(string path, IReadOnlyList<ExecutedTrade> trades);
    Task<IReadOnlyList<ExecutedTrade>> LoadTradesAsync(string path);
}

public interface IBackupRestoreService
{
    Task<BackupInfo> BackupNowAsync();
    Task<IReadOnlyList<BackupInfo>> GetHistoryAsync();
    Task RestoreAsync(string backupPath);
    string BackupFolder { get; }
}

/// <summary>
/// Connection is read synchronously. Orders and closes return a ManualOrderResult, with a close
/// naming its position by Guid, and the income and summary calls take a UTC range.
/// </summary>
public interface IBinanceTradingService
{
    ConnectionState Connection { get; }
    Task<bool> TestConnectionAsync();
    Task<IReadOnlyList<AssetBalance>> GetBalancesAsync();
    Task<PortfolioSummary> GetPortfolioSummaryAsync();
    Task<decimal> GetPriceAsync(string symbol);
    Task<ManualOrderResult> PlaceOrderAsync(ManualOrderRequest request);
    Task<ManualOrderResult> ClosePositionAsync(Guid positionId);
    Task<IReadOnlyList<IncomeRecord>> GetIncomeHistoryAsync(DateTime fromUtc, DateTime toUtc);
    Task<BinanceSummary> GetBinanceSummaryAsync(DateTime fromUtc, DateTime toUtc);
    Task<int> RebuildClosedTradesFromFillsAsync();
}

/// <summary>
/// Supplies sample data through get-only properties of the same types the live services return,
/// such as signals, positions, income, summaries and license.
/// </summary>
public interface IDemoDataProvider
{
    IReadOnlyList<AdvisorySignal> Signals { get; }
    IReadOnlyList<FuturesPosition> Positions { get; }
    IReadOnlyList<ExecutedTrade> ExecutedTrades { get; }
    IReadOnlyList<IncomeRecord> Income { get; }
    PerformanceSummary BotSummary { get; }
    PerformanceSummary BinanceSummaryAsPerformance { get; }
    BinanceSummary BinanceSummary { get; }
    ReconciliationFunnel Funnel { get; }
    PortfolioSummary Portfolio { get; }
    IReadOnlyList<AssetBalance> Assets { get; }
    BotRuntimeStatus Runtime { get; }
    LicenseInfo License { get; }
    UserProfile Profile { get; }
}

/// <summary>
/// BuyNowAsync, SellNowAsync and ExecuteManualFutureAsync all take a ManualOrderRequest, the type
/// RiskCalculator.Preview checks; the three Open methods are synchronous and return nothing.
/// </summary>
public interface IRenlevexCommandService
{
    Task<TradingCycleResult> RunFuturesAnalysisAsync();
    Task<ManualOrderResult> BuyNowAsync(ManualOrderRequest request);
    Task<ManualOrderResult> SellNowAsync(ManualOrderRequest request);
    Task<ManualOrderResult> ExecuteManualFutureAsync(ManualOrderRequest request);
    Task<BinanceSummary> GetBinanceSummaryAsync();
    /// <summary>
    /// perspective picks one of the two PerspectiveMode values, Bot or Binance.
    /// </summary>
    Task<PerformanceSummary> GeneratePerformanceSummaryAsync(DateTime fromUtc, DateTime toUtc, PerspectiveMode perspective);
    Task<ReconciliationFunnel> GetReconciliationFunnelAsync(DateTime fromUtc, DateTime toUtc);
    Task<int> RebuildSignalsAsync();
    Task<HistoricalRepairResult> RepairFuturesHistoryAsync(DateTime fromUtc, DateTime toUtc);
    void OpenBinanceDashboard();
    void OpenBinanceNews();
    void OpenBridaVioWeb();
}

public interface IEmailService
{
    Task SendRejectionAlertAsync(AdvisorySignal signal, string reason);
    Task SendPerformanceSummaryAsync(PerformanceSummary summary);
    Task SendInvitationAsync(string friendEmail, string referralCode);
}

public interface IPerformanceBaselineProvider
{
    Task<PerformanceBaseline> GetAsync();
}

/// <summary>
/// Emit writes a message on a LogChannel, and GetRecent takes a cap on how many entries come back.
/// UnreadErrors and MarkErrorsRead work as a pair over error entries.
/// </summary>
public interface IApplicationLogService
{
    IReadOnlyList<ApplicationLogEntry> GetRecent(int maxEntries);
    int UnreadErrors { get; }
    void MarkErrorsRead();
    void Clear();
    string LogFolder { get; }
    void Emit(LogChannel channel, string message);
}

public interface IRuntimeStatusService
{
    bool IsDemoMode { get; }
    string AppVersion { get; }
    Task<BotRuntimeStatus> GetStatusAsync();
}

public interface ILegacyImporter
{
    /// <summary>Import a legacy RENLEVEX Future Trading prospector <c>signals.json</c> file.</summary>
    Task<int> ImportSignalsJsonAsync(string path);
}

/// <summary>
/// ProcessAsync takes the channel as a string. The three events use plain Action delegates that
/// pass only the payload, and CurrentPackagePricing is nullable while AllowNewTrades and
/// TradingControlReason are not.
/// </summary>
public interface IRenlevexMessageChannelService
{
    event Action<Models.MessageChannel.RenlevexAdvisoryMessagePayload> AdvisoryReceived;
    event Action<Models.MessageChannel.RenlevexPackagePricingPayload> PackagePricingChanged;
    event Action<Models.MessageChannel.RenlevexTradingControlPayload> TradingControlChanged;
    Task ProcessAsync(string messageChannel, CancellationToken cancellationToken);
    Models.MessageChannel.RenlevexPackagePricingPayload? CurrentPackagePricing { get; }
    bool AllowNewTrades { get; }
    string TradingControlReason { get; }
    void ClearEventHandlers();
}
