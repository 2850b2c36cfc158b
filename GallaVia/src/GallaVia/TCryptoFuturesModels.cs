/*
 * Plain mutable records with public getters and setters and no behaviour of their own; nothing
 * here validates a value or links one record to another, so whatever fills them must keep related
 * fields consistent, such as a snapshot's expected remaining quantity and a result's actual one.
 */
using Binance.Net.Enums;
using System;

namespace GallaVia
{
  /// <summary>
  /// Every flag starts false and both order ids start null, so a plan that was never filled reads
  /// as invalid, with nothing to replace or cancel.
  /// </summary>
  public class TNearTpReconciliationPlan
  {
    public bool Valid { get; set; }
    public bool RequiresManualRecovery { get; set; }
    public string Error { get; set; }
    public string Symbol { get; set; }
    public decimal RemainingQty { get; set; }
    /// <summary>
    /// Null means no order id is held, which stays distinct from any numeric id.
    /// </summary>
    public long? ExistingTpOrderId { get; set; }
    public long? ExistingSlOrderId { get; set; }
    public bool PositionFlat { get; set; }
    public bool TpReplacementRequired { get; set; }
    public bool SlReplacementRequired { get; set; }
    public bool TpCancellationRequired { get; set; }
    public bool SlCancellationRequired { get; set; }
    public bool AlreadyProtected { get; set; }
  }

  /// <summary>
  /// Defaults are Success false, every quantity zero and the fill price null, so an unset result
  /// never looks like a success.
  /// </summary>
  public class TNearTpCloseResult
  {
    public bool Success { get; set; }
    public bool RequiresReconciliation { get; set; }
    public string Error { get; set; }
    public long? OrderId { get; set; }
    public decimal PositionQtyBefore { get; set; }
    public decimal RequestedCloseQty { get; set; }
    public decimal ActualClosedQty { get; set; }
    public decimal RemainingQty { get; set; }
    /// <summary>
    /// Nullable so an unknown fill price is not confused with zero.
    /// </summary>
    public decimal? AverageFillPrice { get; set; }
    public bool OrderFillVerified { get; set; }
  }

  /// <summary>
  /// All quantities, percentages and sizes default to zero until set.
  /// </summary>
  public class TNearTpCloseSnapshot
  {
    public bool Success { get; set; }
    public string Error { get; set; }
    public string Symbol { get; set; }
    public bool IsLong { get; set; }
    public decimal PositionQty { get; set; }
    public decimal CloseQty { get; set; }
    public decimal ExpectedRemainingQty { get; set; }
    public decimal ProtectionPct { get; set; }
    public decimal StepSize { get; set; }
    public decimal MinQty { get; set; }
  }

  /// <summary>
  /// Side and Status are free strings rather than enums, so any comparison depends on the exact
  /// text stored.
  /// </summary>
  public class TFuturesPositionView
  {
    public Guid Id { get; set; }
    public string Symbol { get; set; }
    public string Side { get; set; }
    public decimal EntryPrice { get; set; }
    public decimal Quantity { get; set; }
    public int Leverage { get; set; }
    public decimal MarginUsed { get; set; }
    public decimal? TakeProfitPrice { get; set; }
    public decimal? StopLossPrice { get; set; }
    public DateTime OpenTimeUtc { get; set; }
    /// <summary>
    /// Nullable, unlike OpenTimeUtc, so an absent close time can be told apart from a default
    /// DateTime.
    /// </summary>
    public DateTime? CloseTimeUtc { get; set; }
    public decimal? ExitPrice { get; set; }
    public decimal? RealizedPnl { get; set; }
    public decimal? UnRealizedPnl { get; set; }
    public decimal? InitialMargin { get; set; }
    public decimal? MaintenanceMargin { get; set; }
    public decimal? BreakEvenPrice { get; set; }
    public string ExitReason { get; set; }
    public string Status { get; set; }
  }

  public sealed class TClosedTradeOutcome
  {
    public string Symbol { get; set; }
    public DateTime TimeUtc { get; set; }
    public decimal PnL { get; set; }
    public TFuturesSide Direction { get; set; }
  }

  /// <summary>
  /// IsLong and the Binance.Net PositionSide enum are set separately, so nothing here keeps them in
  /// agreement.
  /// </summary>
  public sealed class TRecoveredBinanceClosedTrade
  {
    public string Symbol { get; set; }
    public bool IsLong { get; set; }
    public decimal Quantity { get; set; }
    public decimal EntryPrice { get; set; }
    public decimal ClosePrice { get; set; }
    public decimal EntryNotional { get; set; }
    public decimal ExitNotional { get; set; }
    public decimal RealizedPnl { get; set; }
    public DateTime OpenTimeUtc { get; set; }
    public DateTime CloseTimeUtc { get; set; }
    public long? EntryOrderId { get; set; }
    public long? ExitOrderId { get; set; }
    public PositionSide PositionSide { get; set; }
  }

  /// <summary>
  /// The three income lists start null and are separate from Summary, so readers should check each
  /// for null before use.
  /// </summary>
  public sealed class TFuturesPnlResult
  {
    public TBinancePnlSummaryDto Summary { get; set; }
    public System.Collections.Generic.List<Binance.Net.Objects.Models.Futures.BinanceFuturesIncomeHistory> RealizedIncome { get; set; }
    public System.Collections.Generic.List<Binance.Net.Objects.Models.Futures.BinanceFuturesIncomeHistory> CommissionIncome { get; set; }
    public System.Collections.Generic.List<Binance.Net.Objects.Models.Futures.BinanceFuturesIncomeHistory> FundingIncome { get; set; }
  }
}
