using System;

namespace BridaVio.Futures.Core.Models
{
    /// <summary>
    /// Represents a completed calendar-month performance statement that has
    /// passed the High Water Mark (GPR) calculation and been stored in
    /// RENLEVEX_MonthlyPerformance.
    /// </summary>
    public sealed class TRenlevexMonthlyPerformance
    {
        public Guid Id { get; set; }

        /// <summary>
        /// UTC calendar-month start. Example: 2026-05-01T00:00:00Z.
        /// </summary>
        public DateTime PeriodStartUtc { get; set; }

        /// <summary>
        /// UTC calendar-month end. Example: 2026-06-01T00:00:00Z.
        /// This is stored as the exclusive period end.
        /// </summary>
        public DateTime PeriodEndUtc { get; set; }

        public decimal GrossProfit { get; set; }

        /// <summary>
        /// Stored as a negative number or zero.
        /// Example: -25.50.
        /// </summary>
        public decimal GrossLoss { get; set; }

        /// <summary>
        /// GrossProfit + GrossLoss.
        /// </summary>
        public decimal RealizedPnl { get; set; }

        /// <summary>
        /// Stored as a negative number or zero.
        /// </summary>
        public decimal Commission { get; set; }

        /// <summary>
        /// Funding P/L. Positive means funding received, negative means funding paid.
        /// </summary>
        public decimal Funding { get; set; }

        /// <summary>
        /// RealizedPnl + Commission + Funding.
        /// </summary>
        public decimal NetTradingPnl { get; set; }

        /// <summary>
        /// Earned equity at the beginning of the period.
        /// For the current process this is not the opening deposit.
        /// </summary>
        public decimal OpeningPerformanceEquity { get; set; }

        /// <summary>
        /// Earned equity at the end of the period.
        /// </summary>
        public decimal ClosingPerformanceEquity { get; set; }

        /// <summary>
        /// HWM balance before applying this period's result.
        /// </summary>
        public decimal PreviousHighWaterMark { get; set; }

        /// <summary>
        /// Profit amount that created new HWM above the previous HWM.
        /// </summary>
        public decimal NewProfitAboveHighWaterMark { get; set; }

        /// <summary>
        /// HWM balance after applying this period's result.
        /// </summary>
        public decimal NewHighWaterMark { get; set; }

        /// <summary>
        /// Performance fee percentage applied. Example: 20.00.
        /// </summary>
        public decimal PerformanceFeePct { get; set; }

        /// <summary>
        /// Performance fee amount. Example: 10.00 or 0.00.
        /// </summary>
        public decimal PerformanceFeeAmount { get; set; }

        public int ClosedTrades { get; set; }
        public int WinningTrades { get; set; }
        public int LosingTrades { get; set; }

        public DateTime GeneratedAtUtc { get; set; }

        /// <summary>
        /// Suggested values: Draft, Closed, PostedToBinance, EmailPending, EmailSent, Failed.
        /// </summary>
        public string Status { get; set; }
    }

    /// <summary>
    /// Runtime account row used by the GPR/High Water Mark process.
    /// This is separate from the broader RENLEVEX_PerformanceAccounts design so it
    /// can compile as a persistence-agnostic model in BridaVio.Futures.Core.
    /// </summary>
    public sealed class TRenlevexPerformanceAccount
    {
        /// <summary>
        /// Earned performance equity. This changes only from net real trading P/L.
        /// It must not be replaced by live wallet balance during reconciliation.
        /// </summary>
        public decimal PerformanceEquity { get; set; }

        public decimal HighWaterMark { get; set; }

        /// <summary>
        /// End of the latest UTC calendar month processed into monthly performance.
        /// </summary>
        public DateTime LastCalculatedThroughUtc { get; set; }

        /// <summary>
        /// Service percentage charged only when a new High Water Mark is reached.
        /// </summary>
        public decimal PerformanceFeePct { get; set; }
    }
}
