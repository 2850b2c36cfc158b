/*
 * Resets a result to a no-trade state, measures stop distance in ATR units, estimates the
 * liquidation price from leverage and a maintenance margin rate, and derives win, loss,
 * risk/reward and expected value after fees and slippage. mComputeNetMetrics is the hub: it zeroes
 * its outputs, then reads Recommendation, Leverage, Confidence, the TP1 and SL amounts, Entry,
 * StopLoss and Atr from the same result object it writes to. Those fields must therefore be filled
 * before it runs.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace BridaVio.Advisory {
    /// <summary>
    /// Canonical advisory engine for BTC/USDT (Binance Futures).
    /// </summary>
    public partial class TAdvisoryEngine {
        /// <summary>
        /// Puts the result in the "NO TRADE" state that mComputeNetMetrics checks for, zeroing
        /// size, prices, amounts and percentages so no stale values survive.
        /// </summary>
        private void mClearTrade(TAdvisoryResult res) {
            res.Recommendation = "NO TRADE";
            res.Confidence = 0;
            res.BTCToTrade = 0m;
            //
            res.Entry = 0m;
            res.StopLoss = 0m;
            res.TakeProfit1 = 0m;
            res.TakeProfit2 = 0m;
            //
            res.TakeProfit1Amount = 0m;
            res.TakeProfit2Amount = 0m;
            res.StopLossAmount = 0m;
            //
            res.TP1Pct = 0m;
            res.TP2Pct = 0m;
            res.SLPct = 0m;
        }

        /// <summary>
        /// For example, entry 100, stop 97 and ATR 2 give 1.5. A non-positive ATR returns 0 instead
        /// of dividing by zero.
        /// </summary>
        public static decimal mComputeSlAtr(decimal entry, decimal stopLoss, decimal atr) {
            if (atr <= 0m) return 0m;

            return
                Math.Abs(entry - stopLoss) / atr;

        }

        /// <summary>
        /// The initial margin rate is 1/leverage. For example, entry 100000 at 10x gives a rate of
        /// 0.1, so a long liquidates at 100000 × 0.904 = 90400 and a short at 109600. A
        /// non-positive entry or leverage returns 0.
        /// </summary>
        private static decimal mComputeLiquidationPrice(decimal entryPrice, decimal leverage, bool isLong,
                                                decimal maintenanceMarginRate = 0.004m) {
            if (entryPrice <= 0m || leverage <= 0m)
                return 0m;

            decimal initialMarginRate = 1m / leverage;

            if (isLong) {
                // Long liquidation happens when price drops: entry * (1 - IMR + MMR)
                return entryPrice * (1m - initialMarginRate + maintenanceMarginRate);
            }
            else {
                // Short liquidation happens when price rises: entry * (1 + IMR - MMR)
                return entryPrice * (1m + initialMarginRate - maintenanceMarginRate);
            }
        }

        private void mComputeNetMetrics(TAdvisoryResult res, decimal qty, decimal entry,
                                bool highVol, bool vwapShock, bool isReEntry, bool postWinExhaustion) {

            // Reset net metrics
            res.ExpectedValueNet = 0m;
            res.SL_Atr = 0m;
            res.RiskRewardRatioNet = 0m;
            res.TradeCostEstimate = 0m;
            res.AvgWinNet = 0m;
            res.AvgLossNet = 0m;
            res.PUsed = 0m;
            // Only "long", in any letter case, counts as long; every other recommendation takes
            // the short formula.
            bool isLong = false;
            if (res.Recommendation.ToLower() == "long") isLong = true;
            // A no-trade result keeps all net fields at zero and leaves Liquidation as it was.
            if (res.Recommendation == "NO TRADE" || qty <= 0.00000001m || entry <= 0m)
                return;


            // === LIQUIDATION PRICE ===
            decimal liquidationPrice = mComputeLiquidationPrice
                        (entry, res.Leverage, isLong, maintenanceMarginRate: 0.0040m);
            res.Liquidation = liquidationPrice;

            // Below a notional of 10 the method returns with Liquidation already set but every net
            // field still zero.
            decimal notional = entry * qty;
            if (notional < 10m)
                return;

            decimal tp1 = Math.Abs(res.TakeProfit1Amount);
            decimal sl = Math.Abs(res.StopLossAmount);

            if (tp1 <= 0m || sl <= 0m)
                return;

            // Cost model
            decimal entryFee = 0.00036m * notional;
            decimal trawlingWPerOrder = 0.00036m * notional;
            decimal trawlingLPerOrder = 0.00036m * notional;
            decimal slippage = 0.00020m * notional;

            // Probability
            decimal p = ComputeEmpiricalPNet(decisionScore: res.Confidence, highVol, vwapShock, isReEntry,
                                             postWinExhaustion, winStreak: 0, lossStreak: 0);

            // Costs
            decimal tradeCost = p * trawlingWPerOrder + (1m - p) * trawlingLPerOrder;
            decimal totalCost = entryFee + tradeCost;
            decimal totalExpectedTradeCost = totalCost + slippage;

            // Net amounts
            decimal tpNet = tp1 - totalExpectedTradeCost;
            decimal slNet = sl + totalExpectedTradeCost;

            decimal rrNet = (slNet > 0m) ? (tpNet / slNet) : 0m;
            decimal evNet = p * tpNet - (1m - p) * slNet;

            // SL/ATR (diagnostic)
            decimal slAtr = mComputeSlAtr(res.Entry, res.StopLoss, res.Atr);
            // Assign to result only after all computations complete
            res.TradeCostEstimate = totalExpectedTradeCost;
            res.AvgWinNet = tpNet;
            res.AvgLossNet = slNet;
            res.PUsed = p;
            res.RiskRewardRatioNet = rrNet;
            res.ExpectedValueNet = evNet;
            res.SL_Atr = slAtr;
            // Rationale
            res.Rationale.Add(
                $"NET → Notional={notional:F2}, Cost={totalExpectedTradeCost:F2} (fee={totalCost:F2}, slip={slippage:F2})");
            res.Rationale.Add(
                $"EXECUTION (NET) EV/RR → EVGross={res.ExpectedValue:F2}, RRGross={res.RiskRewardRatio:F2}, EVnet={evNet:F2}, RRnet={rrNet:F2}, p≈{p:P0}, WinNet={tpNet:F2}, LossNet={slNet:F2},SL_Atr ={slAtr:F2}");
        }
    }
}
