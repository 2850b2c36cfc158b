/*
 * Estimates how volatile a candle series is, as a percent of price, and turns that into a noise
 * threshold and a 0..100 score. ComputeATR gives Wilder's average true range, and
 * ComputeATRPercent scales it by the recent mean close. ComputePriceStdDevPercent measures the
 * spread of close-to-close percentage moves. ComputeVolatilityThreshold blends the two percentages
 * with normalised weights and clamps the result, while ComputeVolatilityScore maps each onto
 * 0..100 before blending. ApplyTimeframeMultiplier rescales a threshold for the chart interval,
 * and VolatilityThresholdSmoother keeps the only state, one running value, so the threshold moves
 * gradually between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaVio.Advisory;

public static class TVolatilityAnalyzer
{
    /// <summary>
    /// Попытка реализовать ATR (Average True Range) для классификации режимов волатильности.
    /// </summary>
    /// <param name="candles">Коллекция исторических свечей (каждая свеча содержит High, Low, Close).</param>
    /// <param name="period">Период для вычисления ATR (обычно 14).</param>
    /// <returns>Средний истинный диапазон.</returns>
    public static decimal ComputeATR(IList<TCandle> candles, int period)
    {
        // Минимум нужен N+1 (N свечей для 14-периода + 1 предыдущая свеча для первого TR).
        if (candles == null || candles.Count < period + 1)
        {
            return 0;
        }

        // One true range per candle after the first, so N candles give N-1 values; the first
        // candle only supplies a previous close.
        var trValues = new List<decimal>(candles.Count - 1);

        for (int i = 1; i < candles.Count; i++)
        {
            decimal high = candles[i].High;
            decimal low = candles[i].Low;
            decimal prevClose = candles[i - 1].Close;

            decimal tr1 = Math.Abs(high - low);
            decimal tr2 = Math.Abs(high - prevClose);
            decimal tr3 = Math.Abs(low - prevClose);

            // True range is the largest of the bar's own range and its distances from the previous
            // close, so a gap counts even when High-Low is small.
            decimal tr = Math.Max(tr1, Math.Max(tr2, tr3));
            trValues.Add(tr);
        }

        // Простое скользящее среднее (SMA) TR до момента первого полного окна
        decimal atr = trValues.Take(period).Average();

        // Экспоненциальное скользящее среднее с коэффициентом сглаживания Уайлдера.
        for (int i = period; i < trValues.Count; i++)
        {
            // The seed is the plain mean of the first period TRs; each later TR then moves it by
            // 1/period. Example: period 14 and 20 candles give 19 TRs, a seed from TRs 0..13, then
            // five smoothing steps over TRs 14..18.
            atr = (atr * (period - 1) + trValues[i]) / period;
        }

        return atr;
    }

    /// <summary>
    /// Возвращает ATR в процентах от средней цены закрытия — единица,
    /// совместимая с порогами операции (которые уже в «%»).
    /// </summary>
    public static decimal ComputeATRPercent(IList<TCandle> candles, int period)
    {
        if (candles == null || candles.Count < period + 1)
        {
            return 0;
        }

        decimal atr = ComputeATR(candles, period);
        // Divides by the mean close of the last period candles, not of the whole series. Example:
        // an ATR of 250 over a mean close of 20000 gives 1.25.
        decimal avgClose = candles.Skip(candles.Count - period).Average(c => c.Close);
        if (avgClose <= 0)
        {
            return 0;
        }

        return (atr / avgClose) * 100m; // теперь «атр в процентах», например 1.25
    }

    /// <summary>
    /// Стандартное отклонение процентного изменения Close за N свечей — вторая
    /// «нога» в объединённом пороге (дополняет ATR устойчивостью к одному длинному
    /// рывку, который в чистом ATR «размазывается» на 14 свечей).
    /// Возвращает значение в процентах (совместимо с operation.VolatilityThreshold).
    /// </summary>
    public static decimal ComputePriceStdDevPercent(IList<TCandle> candles, int lookback)
    {
        if (candles == null || candles.Count < Math.Max(lookback, 3))
        {
            return 0;
        }

        var pctChanges = new List<decimal>(lookback);

        // Uses the last lookback changes; when Count equals lookback the start moves to 1, so only
        // lookback-1 changes are produced, e.g. 50 candles with lookback 50 give 49 changes.
        int startIndex = candles.Count - lookback;
        if (startIndex < 1)
        {
            startIndex = 1;
        }

        for (int i = startIndex; i < candles.Count; i++)
        {
            decimal prev = candles[i - 1].Close;
            decimal curr = candles[i].Close;
            // Non-positive previous closes are skipped, so fewer changes than expected may remain.
            if (prev > 0)
            {
                pctChanges.Add((curr - prev) / prev * 100m);
            }
        }

        // A sample deviation needs at least two values, so fewer than two returns 0.
        if (pctChanges.Count < 2)
        {
            return 0;
        }

        decimal avg = pctChanges.Average();
        decimal variance = 0;
        for (int i = 0; i < pctChanges.Count; i++)
        {
            var diff = pctChanges[i] - avg;
            variance += diff * diff;
        }
        // Divides by n-1, giving the sample variance; the square root is taken through double.
        variance /= (pctChanges.Count - 1);

        return (decimal)Math.Sqrt((double)variance);
    }

    /// <summary>
    /// Возвращает данные, пригодные для вставки в настройки/ВЫЧИСЛЕНИЯ.
    /// </summary>
    public static decimal ComputeVolatilityThreshold(
        IList<TCandle> candles,
        int atrPeriod = 14,
        int stdLookback = 50,
        decimal atrWeight = 0.6m,
        decimal stdWeight = 0.4m,
        decimal minPct = 0.5m,
        decimal maxPct = 3.0m)
    {
        // Too short a history falls back to 1.5 percent. The check covers only the ATR: with
        // enough candles for ATR but fewer than stdLookback, stdPct is 0 and the blend is just the
        // ATR share, e.g. 30 candles and an ATR of 1.0% give 0.6.
        if (candles == null || candles.Count < Math.Max(atrPeriod + 1, 3))
        {
            return 1.5m;
        }

        decimal atrPct = ComputeATRPercent(candles, atrPeriod);
        decimal stdPct = ComputePriceStdDevPercent(candles, stdLookback);

        // Weights are normalised, so they need not sum to one; a non-positive sum falls back to
        // 0.6 and 0.4.
        decimal totalW = atrWeight + stdWeight;
        if (totalW <= 0)
        {
            atrWeight = 0.6m;
            stdWeight = 0.4m;
            totalW = 1m;
        }
        // Example with defaults: atrPct 1.0 and stdPct 2.0 give 0.6 + 0.8 = 1.4, which lies inside
        // 0.5..3.0 and is returned as 1.40.
        decimal combined = (atrPct * (atrWeight / totalW)) + (stdPct * (stdWeight / totalW));

        return Math.Round(Clamp(combined, minPct, maxPct), 2);
    }

    /// <summary>
    /// Применяет мультипликатор по таймфрейму (мелкие ТФ → больше «считаем шумом»).
    /// </summary>
    public static decimal ApplyTimeframeMultiplier(decimal thresholdPct, string timeframe)
    {
        decimal mult = 1.0m;
        // Matching is exact after trimming and case-sensitive, so "1H" or "30m" take the default
        // 1.0. Example: 1.40 on "1m" gives 2.10.
        switch ((timeframe ?? "").Trim())
        {
            case "1m": mult = 1.5m; break;
            case "5m": mult = 1.2m; break;
            case "15m": mult = 1.0m; break;
            case "1h": mult = 0.8m; break;
            case "4h": mult = 0.6m; break;
            default: mult = 1.0m; break;
        }
        return Math.Round(thresholdPct * mult, 2);
    }

    /// <summary>
    /// Скор 0..100 «насколько сейчас бурно» — для диагностического лога, чтобы
    /// быстро увидеть в истории повторных операций, в каком режиме вывод был сделан.
    /// 0 = абсолютно тихо, 100 = максимально бурно.
    /// </summary>
    public static int ComputeVolatilityScore(IList<TCandle> candles, int atrPeriod = 14, int stdLookback = 50)
    {
        decimal atrPct = ComputeATRPercent(candles, atrPeriod);
        decimal stdPct = ComputePriceStdDevPercent(candles, stdLookback);

        // ATR is mapped from 0.3..3.5 percent and std from 0.3..4.5 percent onto 0..100, capped at
        // both ends. Example: atrPct 1.9 and stdPct 2.4 each sit mid-range, giving 50, 50 and a
        // score of 50. Too short a history makes both helpers return 0, so the score is 0.
        decimal atrScaled = ScaleTo100(atrPct, 0.3m, 3.5m);
        decimal stdScaled = ScaleTo100(stdPct, 0.3m, 4.5m);

        int score = (int)Math.Round(atrScaled * 0.6m + stdScaled * 0.4m);
        if (score < 0) score = 0;
        if (score > 100) score = 100;
        return score;
    }

    private static decimal Clamp(decimal v, decimal min, decimal max)
    {
        if (v < min) return min;
        if (v > max) return max;
        return v;
    }

    private static decimal ScaleTo100(decimal value, decimal min, decimal max)
    {
        // A degenerate range returns 0 instead of dividing by zero.
        if (max <= min) return 0m;
        var t = (value - min) / (max - min);
        if (t < 0) t = 0;
        if (t > 1) t = 1;
        return t * 100m;
    }

    /// <summary>
    /// Простейший коэффициент для сглаживания входящего порога. Чтобы переключение
    /// со 1.0% на 0.7% на ОДНОЙ свече не сдвигало операцию сразу — порог будет
    /// плавно подтягиваться к новому значению.
    /// </summary>
    public sealed class VolatilityThresholdSmoother
    {
        /// <summary>
        /// Holds the unrounded running value; rounding applies only to returned values, so small
        /// steps keep accumulating.
        /// </summary>
        private decimal _prev;
        private bool _hasPrev;

        public VolatilityThresholdSmoother(decimal initial = 1.5m)
        {
            _prev = initial;
            _hasPrev = true;
        }

        public void Reset(decimal initial = 1.5m)
        {
            _prev = initial;
            _hasPrev = true;
        }

        /// <summary>
        /// Сглаживает: _prev = alpha*new + (1-alpha)*prev. alpha — вес НОВОГО значения
        /// [0..1]. С alpha=0.2 порог догоняет изменения за ~5 свечей.
        /// </summary>
        public decimal Update(decimal newValue, decimal alpha = 0.2m)
        {
            if (!_hasPrev)
            {
                _prev = newValue;
                _hasPrev = true;
                return newValue;
            }

            // Alpha is clamped into 0..1: 0 freezes the value and 1 jumps straight to the new one.
            if (alpha < 0) alpha = 0;
            if (alpha > 1) alpha = 1;

            // Example: prev 1.00, new 0.70 and alpha 0.2 give 0.80 + 0.14 = 0.94.
            _prev = _prev * (1m - alpha) + newValue * alpha;
            return Math.Round(_prev, 2);
        }

        public decimal Current => Math.Round(_prev, 2);
    }
}
