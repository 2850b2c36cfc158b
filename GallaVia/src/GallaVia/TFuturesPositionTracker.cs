/*
 * Plain data records used around futures position handling. TFuturesPositionRecord holds a
 * position's entry, scale-in, exit, cost and near-take-profit protection state. The other classes
 * carry results between steps: order status snapshots, protection decisions, dashboard totals,
 * open results, and reconcile, audit, conditional-order and preflight outcomes. The only computed
 * members are TotalTradingCosts, IsOpen and TotalPnl; everything else is get/set with no checks.
 */
using System;
using System.Collections.Generic;
using Binance.Net.Enums;
using BridaVio.Advisory;
using BridaVioNetLibrary;
using MeldaNo;

namespace GallaVia
{
    /// <summary>
    /// AffectedPositions starts as an empty list, so callers can add to it without a null check.
    /// </summary>
    public sealed class TFuturesDuplicateCleanupResult
    {
        public int Removed { get; set; }
        public List<TFuturesPositionRecord> AffectedPositions { get; set; } = new();
    }

    public class TFuturesPositionRecord
    {
        public string Symbol { get; set; }
        public TFuturesSide Side { get; set; }
        public decimal EntryPrice { get; set; }
        public decimal Quantity { get; set; }
        public int Leverage { get; set; }
        public decimal MarginUsed { get; set; }
        public decimal? TakeProfitPrice { get; set; }
        public decimal? StopLossPrice { get; set; }
        public long? OpenOrderId { get; set; }
        public long? TpOrderId { get; set; }
        public long? SlOrderId { get; set; }
        /// <summary>
        /// Each new instance gets a fresh Guid unless the setter overwrites it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Scale-in counters and the last scale-in price and time, kept alongside the original
        /// entry fields.
        /// </summary>
        public int ScaleInCount { get; set; }
        public decimal TotalScaleInQty { get; set; }
        public decimal LastScaleInPrice { get; set; }
        public DateTime LastScaleInTimeUtc { get; set; }

        public decimal? ExitPrice { get; set; }
        public decimal? RealizedPnl { get; set; }
        public decimal? UnRealizedPnl { get; set; }
        public decimal? InitialMargin { get; set; }
        public decimal? MaintenanceMargin { get; set; }
        public decimal? BreakEvenPrice { get; set; }
        public decimal? EntryCommission { get; set; }
        public decimal? ExitCommission { get; set; }
        public decimal? FundingPnl { get; set; }

        /// <summary>
        /// Missing parts count as zero, and FundingPnl is subtracted, so funding paid raises the
        /// cost. Example: entry 0.4, exit 0.4 and funding -0.1 give 0.9.
        /// </summary>
        public decimal TotalTradingCosts =>
          (EntryCommission ?? 0m) + (ExitCommission ?? 0m) - (FundingPnl ?? 0m);

        public TFuturesExitReason ExitReason { get; set; }

        /// <summary>
        /// Defaults to the moment the record is constructed.
        /// </summary>
        public DateTime OpenTimeUtc { get; set; } = DateTime.UtcNow;
        public DateTime? CloseTimeUtc { get; set; }

        /// <summary>
        /// Depends only on CloseTimeUtc. Setting ExitPrice or RealizedPnl without it leaves the
        /// position open.
        /// </summary>
        public bool IsOpen => CloseTimeUtc == null;

        // =========================
        // Smart Near-TP protection
        // =========================
        public bool NearTpNewPeakSinceLastPullback { get; set; }
        public DateTime? NearTpLastProcessedCandleUtc { get; set; }

        /// <summary>
        /// Near-TP path tracking: the highest progress and peak price seen, the deepest pullback,
        /// the count of meaningful pullbacks and the number of candles observed.
        /// </summary>
        public decimal NearTpMaxProgress { get; set; }
        public decimal? NearTpPeakPrice { get; set; }

        public decimal NearTpMaxPullbackPct { get; set; }

        public int NearTpMeaningfulPullbackCount { get; set; }
        public bool NearTpInsideMeaningfulPullback { get; set; }

        public int NearTpCandlesObserved { get; set; }

        /// <summary>
        /// Trigger state and the path class and protection percentage chosen when protection fired.
        /// </summary>
        public bool NearTpTriggered { get; set; }
        public DateTime? NearTpTriggeredAtUtc { get; set; }
        public decimal? NearTpPriceAtTrigger { get; set; }

        public TNearTpPathClass NearTpPathClass { get; set; }
        public decimal NearTpProtectionPct { get; set; }

        /// <summary>
        /// Outcome of the protective action: the quantity, price and time it ran at.
        /// </summary>
        public bool NearTpProtectionExecuted { get; set; }
        public decimal? NearTpProtectedQuantity { get; set; }
        public decimal? NearTpProtectionPrice { get; set; }
        public DateTime? NearTpProtectionExecutedAtUtc { get; set; }

        /// <summary>
        /// Tracks an in-flight protection: the pending flag, start time, error text, close order id
        /// and current phase.
        /// </summary>
        public bool NearTpExecutionPending { get; set; }
        public DateTime? NearTpExecutionStartedAtUtc { get; set; }
        public string NearTpExecutionError { get; set; }
        public long? NearTpCloseOrderId { get; set; }
        public bool NearTpProtectiveOrdersReconciled { get; set; }

        public TNearTpExecutionPhase NearTpExecutionPhase { get; set; }

        public long? NearTpReplacementTpOrderId { get; set; }
        public long? NearTpReplacementSlOrderId { get; set; }

        /// <summary>
        /// Client order ids are kept next to the exchange order ids for the close and replacement
        /// orders.
        /// </summary>
        public string NearTpCloseClientOrderId { get; set; }
        public string NearTpReplacementTpClientOrderId { get; set; }
        public string NearTpReplacementSlClientOrderId { get; set; }

        /// <summary>
        /// Separate confirmation flags, so the TP and SL replacements can each be confirmed on
        /// their own.
        /// </summary>
        public bool NearTpReplacementTpConfirmed { get; set; }
        public bool NearTpReplacementSlConfirmed { get; set; }

        /// <summary>
        /// Position size before the protective close and the quantity that close was expected to
        /// remove.
        /// </summary>
        public decimal? NearTpPositionQtyBeforeClose { get; set; }
        public decimal? NearTpExpectedCloseQty { get; set; }
    }

    /// <summary>
    /// Snapshot of one order using Binance.Net enums for status, side, position side and type.
    /// </summary>
    public class TNearTpOrderStatus
    {
        public long OrderId { get; set; }
        public OrderStatus Status { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuantityFilled { get; set; }
        public decimal AverageFillPrice { get; set; }
        public bool ReduceOnly { get; set; }
        public OrderSide Side { get; set; }
        public PositionSide PositionSide { get; set; }
        public FuturesOrderType Type { get; set; }
    }

    /// <summary>
    /// Values behind a near-TP protection decision, with a readable Reason.
    /// </summary>
    public class TNearTpProtectionDecision
    {
        public bool Triggered { get; set; }
        public decimal TpProgress { get; set; }
        public decimal MaxProgress { get; set; }
        public decimal MaxPullbackPct { get; set; }
        public int MeaningfulPullbackCount { get; set; }
        public TNearTpPathClass PathClass { get; set; }
        public decimal ProtectionPct { get; set; }
        public decimal MarketPrice { get; set; }
        public string Reason { get; set; }
    }

    public class TFuturesDashboardSummary
    {
        public int TotalPositions { get; set; }
        public int OpenPositions { get; set; }
        public int ClosedPositions { get; set; }
        public int Longs { get; set; }
        public int Shorts { get; set; }

        public decimal AverageEntryPrice { get; set; }
        public decimal TotalInvested { get; set; }

        public decimal RealizedPnl { get; set; }
        public decimal UnrealizedPnl { get; set; }
        /// <summary>
        /// Computed on read. Example: realized 12.5 and unrealized -4 give 8.5.
        /// </summary>
        public decimal TotalPnl => RealizedPnl + UnrealizedPnl;

        /// <summary>
        /// Held as a double, while the money fields are decimal.
        /// </summary>
        public double WinRatePct { get; set; }

        public TFuturesPositionRecord LastLong { get; set; }
        public TFuturesPositionRecord LastShort { get; set; }

        public decimal? NextLongPrice { get; set; }
        public decimal? NextShortPrice { get; set; }
    }

    /// <summary>
    /// Error is nullable and sits alongside Success; the remaining fields describe the opened
    /// position and its orders.
    /// </summary>
    public class TFuturesOpenResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }

        public string Symbol { get; set; }
        public bool IsLong { get; set; }
        public decimal EntryPrice { get; set; }
        public decimal Quantity { get; set; }
        public int Leverage { get; set; }

        public decimal? TakeProfitPrice { get; set; }
        public decimal? StopLossPrice { get; set; }

        public long? OpenOrderId { get; set; }
        public long? TpOrderId { get; set; }
        public long? SlOrderId { get; set; }
        public Guid? PositionId { get; set; }

        public string? TpClientOrderId { get; set; }
        public string? SlclientOrderId { get; set; }
    }

    /// <summary>
    /// Result of rebuilding protection after a partial close: the remaining quantity and any new TP
    /// and SL order ids.
    /// </summary>
    public class TNearTpReconcileResult
    {
        public bool Success { get; set; }
        public bool RequiresRecovery { get; set; }
        public string? Error { get; set; }
        public decimal RemainingQty { get; set; }
        public long? NewTpOrderId { get; set; }
        public long? NewSlOrderId { get; set; }
    }

    /// <summary>
    /// Audit of the live position against its TP and SL orders. It records whether each query
    /// succeeded, so a failed query can be told apart from a missing order.
    /// </summary>
    public class TNearTpProtectionAuditResult
    {
        public bool Success { get; set; }
        public bool PositionFlat { get; set; }
        public bool RequiresReconciliation { get; set; }
        public string? Error { get; set; }

        public decimal ActualPositionQty { get; set; }

        public long? TpOrderId { get; set; }
        public long? SlOrderId { get; set; }

        public decimal TpQuantity { get; set; }
        public decimal SlQuantity { get; set; }

        public bool TpActive { get; set; }
        public bool SlActive { get; set; }

        public bool TpQuantityMatches { get; set; }
        public bool SlQuantityMatches { get; set; }

        public bool TpConfigurationValid { get; set; }
        public bool SlConfigurationValid { get; set; }

        public bool PositionQuerySucceeded { get; set; }
        public bool OrdersQuerySucceeded { get; set; }

        public bool UnexpectedOrdersDetected { get; set; }
        public int UnexpectedOrdersCount { get; set; }
        public string? UnexpectedOrderIds { get; set; }
    }

    public class TNearTpConditionalActionResult
    {
        public bool Success { get; set; }
        public bool RequiresRecovery { get; set; }
        public string? Error { get; set; }
        public long? OrderId { get; set; }
        public string? ClientOrderId { get; set; }
    }

    /// <summary>
    /// Order is the Binance.Net conditional order model and is nullable. QuerySucceeded and
    /// OrderFound are separate flags.
    /// </summary>
    public class TNearTpConditionalOrderLookupResult
    {
        public bool QuerySucceeded { get; set; }
        public bool OrderFound { get; set; }
        public bool RequiresManualRecovery { get; set; }
        public string? Error { get; set; }
        public Binance.Net.Objects.Models.Futures.BinanceFuturesConditionalOrder? Order { get; set; }
    }

    /// <summary>
    /// Preflight before reconciliation: whether protection already exists, whether the position is
    /// flat, and which replacements or manual recovery are required.
    /// </summary>
    public class TNearTpReconciliationPreflight
    {
        public bool Success { get; set; }

        public bool AlreadyProtected { get; set; }
        public bool PositionFlat { get; set; }

        public bool RequiresTpReplacement { get; set; }
        public bool RequiresSlReplacement { get; set; }
        public bool RequiresManualRecovery { get; set; }

        public string? Error { get; set; }

        public decimal RemainingQty { get; set; }
        public long? ExistingTpOrderId { get; set; }
        public long? ExistingSlOrderId { get; set; }
    }
}
