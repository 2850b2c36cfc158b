/*
 * Checks a manual order request against a mark price and an available balance. It derives the
 * notional, margin, estimated liquidation, capped loss and take-profit gain into an OrderPreview.
 * It also gives the P&L of closing a position at a mark price.
 */
using System;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Analytics
{
public static class RiskCalculator
{
    /// <summary>
    /// Taken off the 1/leverage move for a long, and added back for a short, when estimating
    /// liquidation.
    /// </summary>
    public const decimal MaintenanceMarginRate = 0.004m;

    public static OrderPreview Preview(ManualOrderRequest r, decimal markPrice, decimal available)
    {
        var p = new OrderPreview();
        // Set before validation so even a rejected preview carries a price; a limit order without
        // a positive limit price falls back to the mark price.
        p.Price = r.IsLimit && r.LimitPrice is > 0m ? r.LimitPrice.Value : markPrice;
        // Each failed check returns at once and leaves later fields at zero; the leverage check
        // also keeps zero out of the divisions below.
        if (r.Quantity <= 0m) { p.Error = "Quantity must be greater than zero."; return p; }
        if (r.Leverage < 1) { p.Error = "Leverage must be at least 1x."; return p; }
        p.Notional = Math.Round(p.Price * r.Quantity, 2);
        p.Margin = Math.Round(p.Notional / r.Leverage, 2);
        var lev = (decimal)r.Leverage;
        // Example: price 100 and leverage 10 give a long liquidation of 100 × (1 − 0.1 + 0.004) =
        // 90.40, and a short one of 100 × (1 + 0.1 − 0.004) = 109.60.
        p.EstimatedLiquidation = Math.Round(r.Side == FuturesSide.Long ? p.Price * (1m - (1m / lev) + MaintenanceMarginRate) : p.Price * (1m + (1m / lev) - MaintenanceMarginRate), 2);
        if (r.StopLoss is > 0m)
        {
            if (r.Side == FuturesSide.Long && r.StopLoss.Value >= p.Price) { p.Error = "Stop loss must be below the entry price."; return p; }
            if (r.Side == FuturesSide.Short && r.StopLoss.Value <= p.Price) { p.Error = "Stop loss must be above the entry price."; return p; }
            var stopLoss = Math.Round(Math.Abs(p.Price - r.StopLoss.Value) * r.Quantity, 2);
            // Loss is capped at margin. With price 100, quantity 2 and margin 20, a stop at 95
            // loses 10, so MaxLoss is 10 and MaxLossAtStop is true. A stop at 80 would lose 40, so
            // MaxLoss is 20 and the flag is false.
            p.MaxLoss = Math.Min(stopLoss, p.Margin);
            p.MaxLossAtStop = stopLoss < p.Margin;
        }
        else { p.MaxLoss = p.Margin; p.MaxLossAtStop = false; }
        if (r.TakeProfit is > 0m)
        {
            if (r.Side == FuturesSide.Long && r.TakeProfit.Value <= p.Price) { p.Error = "Take profit must be above the entry price."; return p; }
            if (r.Side == FuturesSide.Short && r.TakeProfit.Value >= p.Price) { p.Error = "Take profit must be below the entry price."; return p; }
            p.TakeProfitGain = Math.Round(Math.Abs(r.TakeProfit.Value - p.Price) * r.Quantity, 2);
        }
        // Checked last and without returning, so a preview over the balance still holds every
        // computed figure.
        if (p.Margin > available) p.Error = $"Margin required ({p.Margin:0.00} USDT) exceeds available balance ({available:0.00} USDT).";
        return p;
    }

    /// <summary>
    /// A long gains when mark is above entry, a short when it is below; entry 100, mark 105,
    /// quantity 2 gives 10.00 long or −10.00 short.
    /// </summary>
    public static decimal ClosePnl(FuturesPosition pos, decimal mark)
        => Math.Round((pos.Side == FuturesSide.Long ? mark - pos.EntryPrice : pos.EntryPrice - mark) * pos.Quantity, 2);
}
}
