/*
 * A mutable data row with no logic, so nothing checks its fields against one another.
 */
using System;
using BridaVio.Futures.Core.Enums;

namespace BridaVio.Futures.Core.Models;

/// <summary>One row of the trade history.</summary>
public class ExecutedTrade
{
    public DateTime TimeUtc { get; set; }

    public string? OrderId { get; set; }

    public FuturesSide Side { get; set; }

    public string? Action { get; set; }

    public string? Type { get; set; }

    public decimal Price { get; set; }

    public decimal Quantity { get; set; }

    /// <summary>
    /// Stored separately from Price and Quantity rather than computed, so nothing keeps Notional
    /// equal to their product.
    /// </summary>
    public decimal Notional { get; set; }

    public decimal Fee { get; set; }

    /// <summary>
    /// Nullable, so a row with no realized result stays distinct from one that broke even at zero.
    /// </summary>
    public decimal? RealizedPnl { get; set; }

    public bool Filled { get; set; }

    public string? RejectReason { get; set; }

    public Guid? SignalId { get; set; }

    public string? Symbol { get; set; }
}
