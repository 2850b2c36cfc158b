/*
 * Rebuilds a recommendation from a stored signal by copying its prices and metrics, then
 * recalculating the take-profit and stop-loss money amounts and percentages from entry, target and
 * position size. A null signal, or one without a positive entry, stop and first target, yields
 * null.
 */
using System;

namespace BridaVio.Advisory
{
    public static class TAdvisoryResultSnapshotBuilder
    {
        public static TAdvisoryResult FromSignalSnapshot(TAdvisorySignal s)
        {
            if (s == null) return null;

            if (s.Entry <= 0 || s.StopLoss <= 0 || s.TakeProfit1 <= 0)
                return null;

            // Atr, BTCToTrade and Leverage fall back to 0 when the signal has no Advisory. With a
            // zero size, both recompute steps below return early and leave the amounts and
            // percentages unset.
            var res = new TAdvisoryResult
            {
                Symbol = s.Symbol,
                Timeframe = s.Timeframe,
                Recommendation = s.Direction,
                Confidence = s.Confidence,

                Entry = s.Entry,
                StopLoss = s.StopLoss,
                TakeProfit1 = s.TakeProfit1,
                Liquidation = s.Liquidation,

                Atr = s.Advisory?.Atr ?? 0m,
                ExpectedValueNet = s.ExpectedValueNet,
                RiskRewardRatioNet = s.RiskRewardRatioNet,
                TradeCostEstimate = s.TradeCostEstimate,

                BTCToTrade = s.Advisory?.BTCToTrade ?? 0m,
                Leverage = s.Advisory?.Leverage ?? 0
            };

            // всегда пересчитываем, НЕ доверяем старым полям
            RecomputeTp1AmountAndPct(res);
            RecomputeSLAmountAndPct(res);

            return res;
        }

        private static void RecomputeTp1AmountAndPct(TAdvisoryResult res)
        {
            if (res.Entry <= 0 || res.TakeProfit1 <= 0 || res.BTCToTrade <= 0)
                return;

            // Any direction other than LONG, in any letter case, is treated as short. A long with
            // entry 100, target 110 and size 2 gives an amount of 20 and 10%; a short with entry
            // 100 and target 90 gives the same 20 and 10% after the sign flip.
            bool isLong = string.Equals(res.Recommendation, "LONG", StringComparison.OrdinalIgnoreCase);

            res.TakeProfit1Amount =
                isLong
                ? (res.TakeProfit1 - res.Entry) * res.BTCToTrade
                : (res.Entry - res.TakeProfit1) * res.BTCToTrade;

            decimal rawPct =
                (res.TakeProfit1 - res.Entry) / res.Entry * 100m;

            // чтобы LONG/SHORT не путались
            res.TP1Pct = isLong ? rawPct : -rawPct;
        }

        private static void RecomputeSLAmountAndPct(TAdvisoryResult res)
        {
            if (res.Entry <= 0 || res.StopLoss <= 0 || res.BTCToTrade <= 0)
                return;

            bool isLong = string.Equals(res.Recommendation, "LONG", StringComparison.OrdinalIgnoreCase);

            // Both sides come out negative when the stop sits on the losing side. A long with
            // entry 100, stop 95 and size 2 gives -10 and -5%; a short with entry 100 and stop 105
            // also gives -10 and -5%.
            res.StopLossAmount =
                isLong
                ? (res.StopLoss - res.Entry) * res.BTCToTrade
                : (res.Entry - res.StopLoss) * res.BTCToTrade;

            decimal rawPct =
                (res.StopLoss - res.Entry) / res.Entry * 100m;

            // ВАЖНО: SL не должен быть положительным для LONG
            res.SLPct = isLong ? rawPct : -rawPct;
        }
    }
}
