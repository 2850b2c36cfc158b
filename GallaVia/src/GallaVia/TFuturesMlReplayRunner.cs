/*
 * Replays a batch of advisory signals twice, once at full size and once scaled by a model-derived
 * size multiplier, and gathers the comparison in a TReplaySummary. For each signal RunSummary
 * computes the baseline PnL. It then derives a multiplier from the win engine and from the loss
 * engine's likelihood and overrides, and scales the PnL by it. For both runs it tracks wins, worst
 * loss, profit-factor sums and peak-to-trough drawdown, along with statistics about the
 * multipliers. Results are logged under the group name when there was at least one signal.
 */
using BridaVio.Advisory;
using MeldaNo.Logger;
using System;
using System.Collections.Generic;

namespace GallaVia
{
    public class TReplaySummary
    {
        public string Group { get; set; } = "";

        public int Trades { get; set; }
        public int WinsBase { get; set; }
        public int WinsAdj { get; set; }

        /// <summary>
        /// Rates and averages divide by Trades and fall back to zero when there are no trades.
        /// </summary>
        public decimal WinRateBase => Trades <= 0 ? 0 : (decimal)WinsBase / Trades;
        public decimal WinRateAdj => Trades <= 0 ? 0 : (decimal)WinsAdj / Trades;

        public decimal TotalPnlBase { get; set; }
        public decimal TotalPnlAdj { get; set; }

        public decimal DeltaPnl => TotalPnlAdj - TotalPnlBase;
        /// <summary>
        /// Relative change of the adjusted total against the baseline. It is zero when the baseline
        /// total is zero, so there is no division by zero.
        /// </summary>
        public decimal DeltaPnlPct => TotalPnlBase == 0 ? 0 : DeltaPnl / TotalPnlBase;

        public decimal AvgPnlBase => Trades <= 0 ? 0 : TotalPnlBase / Trades;
        public decimal AvgPnlAdj => Trades <= 0 ? 0 : TotalPnlAdj / Trades;

        public decimal WorstLossBase { get; set; }
        public decimal WorstLossAdj { get; set; }

        public decimal SumWinsBase { get; set; }
        public decimal SumLossBaseAbs { get; set; }
        /// <summary>
        /// Gross wins divided by absolute gross losses. A run with no losses reports 0, not
        /// infinity.
        /// </summary>
        public decimal ProfitFactorBase => SumLossBaseAbs <= 0 ? 0 : SumWinsBase / SumLossBaseAbs;

        public decimal SumWinsAdj { get; set; }
        public decimal SumLossAdjAbs { get; set; }
        public decimal ProfitFactorAdj => SumLossAdjAbs <= 0 ? 0 : SumWinsAdj / SumLossAdjAbs;

        /// <summary>
        /// Drawdowns are stored as zero or negative values.
        /// </summary>
        public decimal MaxDrawdownBase { get; set; }
        public decimal MaxDrawdownAdj { get; set; }

        public decimal AvgFinalMult { get; set; }
        public decimal MinFinalMult { get; set; } = 1m;
        public decimal MaxFinalMult { get; set; } = 1m;

        public int CutCount { get; set; }        // <100%
        public int HeavyCutCount { get; set; }   // <=50%

        public decimal CutPct => Trades <= 0 ? 0 : (decimal)CutCount / Trades;
        public decimal HeavyCutPct => Trades <= 0 ? 0 : (decimal)HeavyCutCount / Trades;

        // ZÁCHRANA PRACHU:
        // o koľko zníži absolútne celkové straty použitie s aktívnym ml risk sizingom.
        public decimal LossAbsSaved => SumLossBaseAbs - SumLossAdjAbs;
    }

    public class TFuturesMlReplayRunner
    {
        private readonly TFuturesLogitScorer _winEngine;
        private readonly TLossRiskEngine _lossEngine;

        public TFuturesMlReplayRunner(TFuturesLogitScorer scorer, TLossRiskEngine lossEngine)
        {
            _winEngine = scorer;
            _lossEngine = lossEngine;
        }

        public TReplaySummary RunSummary(IEnumerable<TAdvisorySignal> signals, string group)
        {
            var lSummary = new TReplaySummary
            {
                Group = group
            };

            int lTotal = 0;

            int lWinsBase = 0;
            int lWinsAdj = 0;

            decimal lTotalPnlBase = 0m;
            decimal lTotalPnlAdj = 0m;

            decimal lWorstBase = 0m;
            decimal lWorstAdj = 0m;

            decimal lSumWinsBase = 0m;
            decimal lSumLossBaseAbs = 0m;

            decimal lSumWinsAdj = 0m;
            decimal lSumLossAdjAbs = 0m;

            decimal lEquityBase = 0m;
            decimal lPeakBase = 0m;
            decimal lMaxDdBase = 0m;

            decimal lEquityAdj = 0m;
            decimal lPeakAdj = 0m;
            decimal lMaxDdAdj = 0m;

            decimal lMultSum = 0m;
            int lMultCount = 0;
            decimal lMultMin = 1.00m;
            // Min starts at the clamp ceiling and max at the clamp floor. Every clamped multiplier
            // lies between them, so the first one either moves both bounds or equals them.
            decimal lMultMax = 0.10m;

            int lCutCount = 0;
            int lHeavyCut = 0;

            Func<TAdvisorySignal, decimal> lCalcPnl = s => TMlEvaluator.mComputeDirectionalPnl(s);

            foreach (var lSignal in signals)
            {
                lTotal++;

                var lRec = lCalcPnl(lSignal);

                // Baseline
                lTotalPnlBase += lRec;

                // A zero-PnL signal is not a win. In the sums below it falls on the loss side,
                // where it adds nothing.
                if (lRec > 0m) lWinsBase++;

                if (lRec < lWorstBase) lWorstBase = lRec;

                if (lRec > 0m)
                    lSumWinsBase += lRec;
                else
                    lSumLossBaseAbs += Math.Abs(lRec);

                // Equity is the running total of PnL, and the peak is its highest value so far.
                // Example: PnLs 10, -5 and 3 give equity 10, 5 and 8, and drawdowns 0, -5 and -2,
                // so the maximum drawdown is -5.
                lEquityBase += lRec;
                if (lEquityBase > lPeakBase) lPeakBase = lEquityBase;
                decimal lDdBase = lEquityBase - lPeakBase;
                if (lDdBase < lMaxDdBase) lMaxDdBase = lDdBase;

                var lResult = TAdvisoryResultSnapshotBuilder.FromSignalSnapshot(lSignal);
                // A signal without a result snapshot still counts in Trades and in the baseline
                // figures. It adds nothing to the adjusted figures or to the multiplier
                // statistics.
                if (lResult == null)
                    continue;

                // 1) win engine
                decimal lPWin = _winEngine.nGetMLRiskMultiplier(lSignal, out float lPWinRaw);

                // 2) loss engine
                decimal lAtr = lResult.Atr;
                // Stop-loss distance in ATR units for the loss engine, or 0 when any input is
                // missing. Example: entry 100, stop 97 and ATR 2 give 3 / 2 = 1.5.
                decimal lSlDist = (lResult.Entry > 0m && lResult.StopLoss > 0m) ? Math.Abs(lResult.Entry - lResult.StopLoss) : 0m;
                decimal lContextSlAtrMult = (lAtr > 0m && lSlDist > 0m) ? (lSlDist / lAtr) : 0m;

                var lLoss = _lossEngine.mComputeLossLikelihood(lResult.ExpectedValueNet, lResult.TradeCostEstimate, lContextSlAtrMult);

                // Any recommendation other than "LONG" is passed as short.
                var lRiskOverrides = _lossEngine.mComputeOverrides(
                    lResult.Entry,
                    lResult.TakeProfit1,
                    lResult.Recommendation == "LONG" ? TDirection.Long : TDirection.Short,
                    lLoss.LossLikelihood,
                    (decimal)lResult.Confidence
                );

                // 3) size multiplier
                decimal lMlMult = 1.00m;

                // The loss engine's quantity multiplier replaces the default 1.00 only when it
                // enables a size cut with a positive value. The win engine's multiplier is applied
                // on top, and the product is clamped to the range 0.10 to 1.00. Example: 0.6 times
                // 0.5 gives 0.30. 0.6 times 0.1 gives 0.06, which is raised to 0.10. 1.2 times 1.1
                // gives 1.32, which is lowered to 1.00.
                if (lRiskOverrides.EnableSizeCut && lRiskOverrides.QtyMultiplier > 0.00m)
                {
                    lMlMult = lRiskOverrides.QtyMultiplier;
                }

                lMlMult *= lPWin;
                lMlMult = Math.Min(1.00m, Math.Max(0.10m, lMlMult));

                lMultSum += lMlMult;
                lMultCount++;
                if (lMlMult < lMultMin) lMultMin = lMlMult;
                if (lMlMult > lMultMax) lMultMax = lMlMult;
                if (lMlMult < 1.00m) lCutCount++;
                if (lMlMult <= 0.50m) lHeavyCut++;

                // The multiplier is always positive, so scaling never flips a trade's sign and
                // only shrinks its size.
                var lAdjPnl = lRec * lMlMult;

                // Adjusted
                lTotalPnlAdj += lAdjPnl;

                if (lAdjPnl > 0m) lWinsAdj++;
                if (lAdjPnl < lWorstAdj) lWorstAdj = lAdjPnl;

                if (lAdjPnl > 0m)
                    lSumWinsAdj += lAdjPnl;
                else
                    lSumLossAdjAbs += Math.Abs(lAdjPnl);

                lEquityAdj += lAdjPnl;
                if (lEquityAdj > lPeakAdj) lPeakAdj = lEquityAdj;
                decimal lDdAdj = lEquityAdj - lPeakAdj;
                if (lDdAdj < lMaxDdAdj) lMaxDdAdj = lDdAdj;
            }

            lSummary.Trades = lTotal;
            lSummary.WinsBase = lWinsBase;
            lSummary.WinsAdj = lWinsAdj;

            lSummary.TotalPnlBase = lTotalPnlBase;
            lSummary.TotalPnlAdj = lTotalPnlAdj;

            lSummary.WorstLossBase = lWorstBase;
            lSummary.WorstLossAdj = lWorstAdj;

            lSummary.SumWinsBase = lSumWinsBase;
            lSummary.SumLossBaseAbs = lSumLossBaseAbs;

            lSummary.SumWinsAdj = lSumWinsAdj;
            lSummary.SumLossAdjAbs = lSumLossAdjAbs;

            lSummary.MaxDrawdownBase = lMaxDdBase;
            lSummary.MaxDrawdownAdj = lMaxDdAdj;

            // With no scored signals, the multiplier statistics report 1.00.
            lSummary.AvgFinalMult = lMultCount > 0 ? (lMultSum / lMultCount) : 1.00m;
            lSummary.MinFinalMult = lMultCount > 0 ? lMultMin : 1.00m;
            lSummary.MaxFinalMult = lMultCount > 0 ? lMultMax : 1.00m;
            lSummary.CutCount = lCutCount;
            lSummary.HeavyCutCount = lHeavyCut;

            // Logging runs only when there was at least one signal, which also keeps the win-rate
            // divisions below away from zero.
            if (lTotal > 0)
            {

                TLogger.mLog("=======================================");
                TLogger.mLog($"[ML-EVAL] Group={group} Trades={lTotal}");
                TLogger.mLog($"[ML-EVAL] Group={group} Baseline: winRate={(decimal)lWinsBase / lTotal:P2}, totalPnL={lTotalPnlBase:0.00}, worstLoss={lWorstBase:0.00}");
                TLogger.mLog($"[ML-EVAL] Group={group} Adjusted: winRate={(decimal)lWinsAdj / lTotal:P2}, totalPnL={lTotalPnlAdj:0.00}, worstLoss={lWorstAdj:0.00}");
                TLogger.mLog($"[ML-EVAL] Group={group} PF: base={lSummary.ProfitFactorBase:0.00}, adj={lSummary.ProfitFactorAdj:0.00} | MaxDD: base={lMaxDdBase:0.00}, adj={lMaxDdAdj:0.00}");
                TLogger.mLog($"[ML-EVAL] Group={group} Mult: avg={lSummary.AvgFinalMult:0.00}, min={lSummary.MinFinalMult:0.00}, max={lSummary.MaxFinalMult:0.00} | cut={lSummary.CutPct:P1}, heavyCut={lSummary.HeavyCutPct:P1}");
                TLogger.mLog("=======================================");
            }

            return lSummary;
        }
    }
}
