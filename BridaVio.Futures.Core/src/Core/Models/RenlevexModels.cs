/*
 * Holds the data shapes passed between the trading engine, its settings and its dashboards, with
 * almost no logic. They cover credential presence, trading settings with defaults and a copy
 * method, wallet and portfolio figures, and performance and execution summaries broken down by
 * confidence and direction. There is also a signal-to-close funnel, runtime and job status, and
 * log entries that format themselves. Collections are created empty so readers can enumerate them
 * without null checks, and only TradingSettings.Clone and ApplicationLogEntry.ToString compute
 * anything.
 */
using System;
using System.Collections.Generic;
using BridaVio.Futures.Core.Enums;

namespace BridaVio.Futures.Core.Models
{
    /// <summary>
    /// Reports whether keys exist, a short string under ApiKeyLast4 and an update time; no key or
    /// secret property is defined here.
    /// </summary>
    public class BinanceCredentialsInfo
    {
        public bool      HasKeys      { get; set; }
        public string?   ApiKeyLast4  { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// Defaults apply to a fresh instance; percentages and thresholds are whole-number ints, and
    /// the interval fields count seconds, so 86400 for ReportIntervalSeconds is 24 hours and 20 for
    /// ExecutionIntervalSeconds is twenty seconds.
    /// </summary>
    public class TradingSettings
    {
        public string  Model                    { get; set; } = "Moderate_A";
        public string  Timeframe                { get; set; } = "24h";
        public int     ConfidenceThreshold      { get; set; } = 80;
        /// <summary>
        /// AllowMicroFlip, AutoExecute and SendRejectionAlerts have no initializer, so a new
        /// instance has all three false, while the other three flags default to true.
        /// </summary>
        public bool    AllowMicroFlip           { get; set; }
        public bool    UseMlLogic               { get; set; } = true;
        public int     MinMlAcceptanceProbability { get; set; } = 30;
        public int     Leverage                 { get; set; } = 15;
        public int     AccountBalanceUtilizationPct { get; set; } = 15;
        public bool    UseTp2                   { get; set; } = true;
        public bool    UseAdaptiveAllocation    { get; set; } = true;
        public bool    AutoExecute              { get; set; }
        public bool    SendRejectionAlerts      { get; set; }
        public int     ExecutionIntervalSeconds { get; set; } = 20;
        public int     SignalExpirationHours    { get; set; } = 23;
        public int     ReportIntervalSeconds    { get; set; } = 86400;
        public string? CurrentVersion           { get; set; }
        /// <summary>
        /// InitialBalance starts at zero and CurrentVersion at null.
        /// </summary>
        public decimal InitialBalance           { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, which is fully independent here because every
        /// property is a value type or an immutable string, so changing the clone leaves the
        /// original untouched. A collection or object property added to this class would be shared
        /// by both copies.
        /// </summary>
        public TradingSettings Clone() => (TradingSettings)MemberwiseClone();
    }

    public class AssetBalance
    {
        public string  Asset         { get; set; }
        public decimal WalletBalance { get; set; }
        public decimal Available     { get; set; }
        public decimal InMargin      { get; set; }
        public decimal UnrealizedPnl { get; set; }
        public decimal UsdValue      { get; set; }
    }

    public class PortfolioSummary
    {
        public decimal Equity           { get; set; }
        public decimal WalletBalance    { get; set; }
        public decimal Available        { get; set; }
        public decimal MarginUsed       { get; set; }
        public decimal UnrealizedPnl    { get; set; }
        /// <summary>
        /// MarginRatioPct and EffectiveExposure are double while the money fields are decimal, so
        /// arithmetic mixing them needs an explicit conversion.
        /// </summary>
        public double  MarginRatioPct   { get; set; }
        public decimal OpenNotional     { get; set; }
        public double  EffectiveExposure{ get; set; }
        /// <summary>
        /// Starts as an empty list of timestamp-to-balance pairs rather than null.
        /// </summary>
        public List<KeyValuePair<DateTime, decimal>> BalanceHistory { get; set; } = new();
    }

    public class ConfidenceBucketSummary
    {
        public string  Bucket      { get; set; }
        public int     Trades      { get; set; }
        public double  WinRatePct  { get; set; }
        public decimal Pnl         { get; set; }
    }

    public class DirectionSummary
    {
        public FuturesSide Direction { get; set; }
        public int         Trades    { get; set; }
        public int         Wins      { get; set; }
        public int         Losses    { get; set; }
        public double      WinRatePct{ get; set; }
        public decimal     Pnl       { get; set; }
    }

    /// <summary>
    /// Mixes decimal money figures with double percentages and ratios, plus a TimeSpan for average
    /// trade length; every list below starts empty.
    /// </summary>
    public class PerformanceSummary
    {
        public PerspectiveMode Perspective { get; set; }
        public DateTime        FromUtc     { get; set; }
        public DateTime        ToUtc       { get; set; }
        public int             TotalTrades { get; set; }
        public int             Wins        { get; set; }
        public int             Losses      { get; set; }
        public double          WinRatePct  { get; set; }
        public double          ProfitFactor{ get; set; }
        public decimal         NetRealizedPnl { get; set; }
        public double          RoiPct      { get; set; }
        public double          MaxDrawdownPct { get; set; }
        public decimal         Expectancy  { get; set; }
        public decimal         AverageWin  { get; set; }
        public decimal         AverageLoss { get; set; }
        public decimal         LargestWin  { get; set; }
        public decimal         LargestLoss { get; set; }
        public TimeSpan        AverageDuration { get; set; }
        public int             MaxConsecutiveWins { get; set; }
        public int             MaxConsecutiveLosses { get; set; }
        public decimal         TodayPnl    { get; set; }
        public decimal         SevenDayPnl { get; set; }
        public decimal         ThirtyDayPnl{ get; set; }

        public List<ConfidenceBucketSummary> ByConfidence { get; set; } = new();
        public List<DirectionSummary>        ByDirection  { get; set; } = new();

        // Chart series (Net Realized PnL curve, winrate trend, etc.)
        public List<Analytics.SeriesPoint> RoiOverTime    { get; set; } = new();
        /// <summary>
        /// The series lists use Analytics.SeriesPoint and start empty like the breakdown lists
        /// above.
        /// </summary>
        public List<Analytics.SeriesPoint> WinRateOverTime{ get; set; } = new();
        public List<Analytics.SeriesPoint> WeeklyPnl      { get; set; } = new();
        public List<Analytics.SeriesPoint> PnlDistribution{ get; set; } = new();
        public List<Analytics.SeriesPoint> DurationHistogram { get; set; } = new();
    }

    public class BinanceSummary
    {
        public int     OrdersSent            { get; set; }
        public int     OrdersFilled          { get; set; }
        public int     OrdersRejected        { get; set; }
        public int     ClosedTrades          { get; set; }
        public int     Wins                  { get; set; }
        public int     Losses                { get; set; }
        public decimal RealizedPnl           { get; set; }
        public decimal Commission            { get; set; }
        public decimal Funding               { get; set; }
        public decimal NetAfterCosts         { get; set; }
        public double  AverageEntrySlippagePct { get; set; }
        public double  ExecutionSuccessPct     { get; set; }
        public double  SignalToExecutionPct    { get; set; }
    }

    /// <summary>
    /// Counts each stage from signal to closed trade, plus a rejection count, with
    /// RejectedBreakdown as free text that can be null.
    /// </summary>
    public class ReconciliationFunnel
    {
        public int     Signals           { get; set; }
        public int     GatePass          { get; set; }
        public int     SentToBinance     { get; set; }
        public int     Filled            { get; set; }
        public int     Closed            { get; set; }
        public decimal BinancePnl        { get; set; }
        public int     Rejected          { get; set; }
        public string? RejectedBreakdown { get; set; }
    }

    /// <summary>
    /// LastCycleUtc, LastCycleDuration and NextCycleUtc are nullable and may stay unset, whereas
    /// the cycle counters and Uptime default to zero.
    /// </summary>
    public class BotRuntimeStatus
    {
        public ConnectionState Binance          { get; set; }
        public ConnectionState Engine           { get; set; }
        public SchedulerState  Scheduler        { get; set; }
        public int             IntervalSeconds  { get; set; }
        public DateTime?       LastCycleUtc     { get; set; }
        public TimeSpan?       LastCycleDuration{ get; set; }
        public DateTime?       NextCycleUtc     { get; set; }
        public int             CyclesOk         { get; set; }
        public int             CyclesFailed     { get; set; }
        public TimeSpan        Uptime           { get; set; }
        public string          EngineVersion    { get; set; }
        public string          Model            { get; set; }
        public string          Timeframe        { get; set; }
        public bool            AutoExecute      { get; set; }
        public bool            DailyPauseTriggered { get; set; }
        public int             PingMs              { get; set; }
    }

    /// <summary>
    /// Per-job counterpart of the runtime status, with the same nullable timing pattern and success
    /// and failure counters.
    /// </summary>
    public class ScheduledJobStatus
    {
        public string         Name          { get; set; }
        public SchedulerState State         { get; set; }
        public DateTime?      LastRunUtc    { get; set; }
        public DateTime?      NextRunUtc    { get; set; }
        public TimeSpan?      LastDuration  { get; set; }
        public int            SuccessCount  { get; set; }
        public int            FailureCount  { get; set; }
    }

    public class ApplicationLogEntry
    {
        public DateTime TimeUtc { get; set; }
        public LogChannel Channel { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Formats the time of day only, with milliseconds, then the channel name in upper case and
        /// the message. An Error entry at 14:03:07.25 renders as 14:03:07.250 [ERROR] followed by
        /// the text. The date is dropped, so entries from different days look alike.
        /// </summary>
        public override string ToString() =>
            $"{TimeUtc:HH:mm:ss.fff} [{Channel.ToString().ToUpperInvariant()}] {Message}";
    }
}
