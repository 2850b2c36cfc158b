/*
 * Holds the figures an order preview computes, plus the message of the first check that fails.
 */
namespace BridaVio.Futures.Core.Analytics;

public sealed class OrderPreview
{
    public decimal Price;
    public decimal Notional;
    public decimal Margin;
    public decimal EstimatedLiquidation;
    public decimal MaxLoss;
    public decimal TakeProfitGain;
    public bool MaxLossAtStop;
    public string? Error;
}
