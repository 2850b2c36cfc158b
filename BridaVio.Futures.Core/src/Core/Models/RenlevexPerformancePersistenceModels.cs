/*
 * Holds the data for monthly performance-fee accounting: an account's starting figures and
 * agreement terms, a stored monthly statement, a calculation result, and counters for a processing
 * run. None of these types computes or validates a figure. The calculation carries every money and
 * trade-count figure of the statement except OpeningHighWaterMark, but no identity, period, status
 * or email fields.
 */
using System;

namespace BridaVio.Futures.Core.Models;

public sealed class RenlevexPerformanceAccount
{
    public Guid AccountId { get; set; }
    /// <summary>
    /// Customer fields start empty rather than null, unlike the Hwm agreement strings below.
    /// </summary>
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;

    public DateTime PerformanceStartDateUtc { get; set; }
    public decimal InitialBalance { get; set; }
    /// <summary>
    /// Separate from InitialBalance, so the starting high-water mark need not equal the starting
    /// balance.
    /// </summary>
    public decimal InitialHighWaterMark { get; set; }
    public decimal PerformanceFeePercent { get; set; }
    public bool PerformanceReportingEnabled { get; set; }

    // The signed HWM agreement the account follows (RenlevexHwmMonthlyRollover).
    public string HwmAgreementId { get; set; }
    /// <summary>
    /// Not initialized, so this and HwmTermsSha256 stay null until assigned, even though they are
    /// declared non-nullable.
    /// </summary>
    public string HwmAgreementVersion { get; set; }
    public string HwmTermsSha256 { get; set; }
    /// <summary>
    /// Nullable, so an account without an effective date is distinguishable from one at DateTime's
    /// default value.
    /// </summary>
    public DateTime? HwmAgreementEffectiveDateUtc { get; set; }
}

public sealed class RenlevexMonthlyPerformanceStatement
{
    public Guid StatementId { get; set; }
    public Guid AccountId { get; set; }

    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }

    public decimal OpeningBalance { get; set; }
    public decimal ClosingBalance { get; set; }
    public decimal RealizedProfitLoss { get; set; }
    public decimal FundingPnl { get; set; }
    public decimal EntryCommission { get; set; }
    public decimal ExitCommission { get; set; }
    public decimal GrossProfitLoss { get; set; }
    public decimal TradingCosts { get; set; }
    public decimal NetProfitLoss { get; set; }
    public decimal OpeningHighWaterMark { get; set; }
    public decimal ClosingHighWaterMark { get; set; }
    public decimal PerformanceFee { get; set; }
    public decimal NetCustomerProfit { get; set; }

    /// <summary>
    /// Nothing here forces WinningTrades, LosingTrades and BreakevenTrades to sum to
    /// NumberOfTrades, nor fixes the scale of WinRate.
    /// </summary>
    public int NumberOfTrades { get; set; }
    public int WinningTrades { get; set; }
    public int LosingTrades { get; set; }
    public decimal WinRate { get; set; }
    public int BreakevenTrades { get; set; }

    public RenlevexPerformanceStatementStatus StatementStatus { get; set; }
    public DateTime GeneratedAtUtc { get; set; }
    /// <summary>
    /// Stored alongside PeriodStartUtc and PeriodEndUtc and not derived from them, so all three
    /// must be set consistently by whoever fills the statement.
    /// </summary>
    public DateTime StatementMonthUtc { get; set; }

    /// <summary>
    /// Customer and Renlevex delivery are tracked separately, each as a flag with a nullable
    /// timestamp, so one can be recorded as sent while the other is not.
    /// </summary>
    public bool CustomerEmailSent { get; set; }
    public DateTime? CustomerEmailSentAtUtc { get; set; }
    public bool RenlevexEmailSent { get; set; }
    public DateTime? RenlevexEmailSentAtUtc { get; set; }
}

public sealed class RenlevexMonthlyStatementCalculation
{
    public decimal OpeningBalance { get; set; }
    public decimal ClosingBalance { get; set; }
    public decimal GrossProfitLoss { get; set; }
    public decimal TradingCosts { get; set; }
    public decimal NetProfitLoss { get; set; }
    public decimal ClosingHighWaterMark { get; set; }
    public decimal PerformanceFee { get; set; }
    public decimal NetCustomerProfit { get; set; }

    public int NumberOfTrades { get; set; }
    public int WinningTrades { get; set; }
    public int LosingTrades { get; set; }
    public decimal WinRate { get; set; }
    public int BreakevenTrades { get; set; }

    public decimal RealizedProfitLoss { get; set; }
    public decimal FundingPnl { get; set; }
    public decimal EntryCommission { get; set; }
    public decimal ExitCommission { get; set; }
}

/// <summary>
/// Repeats the process-result counters and adds Success, Duration, Message and an optional
/// Exception for the run as a whole.
/// </summary>
public sealed class PerformanceCycleResult
{
    public bool Success { get; set; }

    public int AccountsProcessed { get; set; }
    public int StatementsGenerated { get; set; }
    public int StatementsAlreadyExisting { get; set; }

    public int CustomerEmailsSent { get; set; }
    public int RenlevexEmailsSent { get; set; }

    public int Errors { get; set; }

    public TimeSpan Duration { get; set; }

    public string? Message { get; set; }
    public Exception? Error { get; set; }
}

public sealed class RenlevexMonthlyPerformanceProcessResult
{
    public int AccountsProcessed { get; set; }

    public int StatementsGenerated { get; set; }
    public int StatementsAlreadyExisting { get; set; }

    public int CustomerEmailsSent { get; set; }
    public int RenlevexEmailsSent { get; set; }

    public int Errors { get; set; }
}

/// <summary>
/// Only the message-and-inner-exception constructor exists, so every throw site must supply a
/// message.
/// </summary>
public sealed class RenlevexDuplicatePerformanceStatementException : Exception
{
    public RenlevexDuplicatePerformanceStatementException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
