/*
 * Checks RiskCalculator.Preview, which takes an order request, a price and an available balance,
 * and returns either the preview figures or an Error text.
 */
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using Xunit;

namespace BridaVio.Tests.Core
{
    // The manual-trade order preview.
    public class RiskCalculatorTests
    {
        [Fact]
        public void LongPreviewComputesMarginLiquidationAndLosses()
        {
            // At price 100, 0.1 contracts give a notional of 10 and, at 10x, a margin of 1. The
            // stop at 95 loses 5 × 0.1 = 0.5, which is flagged as the maximum loss. The take
            // profit at 110 gains 1.
            var p = RiskCalculator.Preview(new ManualOrderRequest { Side = FuturesSide.Long, Quantity = 0.1m, Leverage = 10, StopLoss = 95m, TakeProfit = 110m }, 100m, 1000m);
            Assert.Null(p.Error);
            Assert.Equal(10m, p.Notional);
            Assert.Equal(1m, p.Margin);
            Assert.Equal(90.4m, p.EstimatedLiquidation);
            Assert.Equal(0.5m, p.MaxLoss);
            Assert.True(p.MaxLossAtStop);
            Assert.Equal(1m, p.TakeProfitGain);
        }

        /// <summary>
        /// Each case puts a stop or target on the wrong side of the entry at 100 for its side, and
        /// the error must start with the given text.
        /// </summary>
        [Theory]
        [InlineData(FuturesSide.Long, 105, null, "Stop loss must be below")]
        [InlineData(FuturesSide.Short, 95, null, "Stop loss must be above")]
        [InlineData(FuturesSide.Short, null, 105, "Take profit must be below")]
        public void StopsOnTheWrongSideAreRefused(FuturesSide side, int? sl, int? tp, string error)
        {
            var p = RiskCalculator.Preview(new ManualOrderRequest { Side = side, Quantity = 1m, Leverage = 5, StopLoss = sl, TakeProfit = tp }, 100m, 1000m);
            Assert.StartsWith(error, p.Error);
        }

        [Fact]
        public void MarginAboveAvailableBalanceIsRefused()
        {
            // A short of 1 at 100 with 2x leverage needs a margin of 50, which is above the
            // balance of 10.
            var p = RiskCalculator.Preview(new ManualOrderRequest { Side = FuturesSide.Short, Quantity = 1m, Leverage = 2 }, 100m, 10m);
            Assert.Contains("exceeds available balance", p.Error);
        }
    }
}
