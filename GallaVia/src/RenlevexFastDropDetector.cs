/*
 * Flags a sharp, accelerating fall over the last four hours of contiguous 15-minute futures
 * candles. Evaluate cuts the input at the last closed 15-minute boundary before the decision time
 * and rejects gaps, a missing latest candle or bad prices. It then measures the final 16 candles
 * against their own halves, against volume from the preceding 28 hours, and against a Wilder ATR
 * built from aligned, completed four-hour bars. Raw figures and three flags are returned; unusable
 * data throws InvalidOperationException instead of giving a partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class RenlevexRiskCandle
{
    public DateTime OpenTimeUtc { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public decimal BaseVolume { get; set; }
}

public sealed class RenlevexFastDropResult
{
    public decimal Drop4hPct { get; set; }
    public decimal First2hDropPct { get; set; }
    public decimal Last2hDropPct { get; set; }
    public decimal AccelerationPp { get; set; }
    public decimal Atr4h { get; set; }
    public decimal ImpulseAtr { get; set; }
    public decimal RelativeVolume4h { get; set; }
    public decimal Efficiency4h { get; set; }
    public decimal Last1hReturnPct { get; set; }
    public decimal LastCandleCloseLocation { get; set; }
    public bool FastDropShock { get; set; }
    public bool ShortContinuationCandidate { get; set; }
    public bool PossibleSellingClimax { get; set; }
}

public static class RenlevexFastDropDetector
{
    /// <summary>
    /// Floors to the four-hour block of the calendar day, e.g. 13:37 becomes 12:00.
    /// </summary>
    private static DateTime Floor4h(DateTime t) => t.Date.AddHours((t.Hour / 4) * 4);
    private sealed class FourHourBar { public DateTime StartUtc; public decimal High; public decimal Low; public decimal Close; }

    public static RenlevexFastDropResult Evaluate(IReadOnlyList<RenlevexRiskCandle> candles, DateTime decisionUtc)
    {
        DateTime at = decisionUtc.ToUniversalTime();
        var utcNow = at.TimeOfDay;
        // Example: a decision at 10:07 UTC gives endExclusive 10:00, so the candle opened at 09:45
        // is the last one used and the still-open 10:00 candle is excluded.
        var endExclusive = at.Date.AddMinutes(Math.Floor(utcNow.TotalMinutes / 15) * 15);
        var c = candles.Where(x => x.OpenTimeUtc < endExclusive).OrderBy(x => x.OpenTimeUtc).ToArray();
        if (c.Length < 480) throw new InvalidOperationException("Insufficient candles for stable 4h ATR.");
        // Consecutive opens must be exactly 15 minutes apart, so any gap or duplicate throws; the
        // index-based slicing below relies on this.
        for (int i = 1; i < c.Length; i++) if (c[i].OpenTimeUtc - c[i - 1].OpenTimeUtc != TimeSpan.FromMinutes(15)) throw new InvalidOperationException("Missing 15m Futures candle.");
        if (c[c.Length - 1].OpenTimeUtc.AddMinutes(15) != endExclusive) throw new InvalidOperationException("Latest closed candle missing.");
        foreach (var x in c) if (x.Open <= 0 || x.High <= 0 || x.Low <= 0 || x.Close <= 0 || x.High < x.Low || x.BaseVolume < 0) throw new InvalidOperationException("Invalid Futures candle data.");

        // x1 is the last four hours: s is the first open, m the open of the ninth candle, e the
        // last close. Drops are positive when price fell. Example: s 100, m 99, e 97 give first2
        // 1.00, last2 about 2.02 and accel about 1.02 points.
        var x1 = c.Skip(c.Length - 16).ToArray();
        decimal s = x1[0].Open, m = x1[8].Open, e = x1[15].Close;
        decimal drop4h = (s - e) / s * 100m, first2 = (s - m) / s * 100m, last2 = (m - e) / m * 100m;
        decimal accel = last2 - first2;
        // b is the 112 candles just before x1, seven four-hour windows, so baseline is their
        // average volume per four hours.
        var b = c.Skip(c.Length - 128).Take(112).ToArray();
        decimal volume = x1.Sum(x => x.BaseVolume), baseline = b.Sum(x => x.BaseVolume) / 7m;
        if (baseline <= 0) throw new InvalidOperationException("Invalid volume baseline.");
        decimal rel = volume / baseline, path = 0, p = s;
        // Path sums absolute close-to-close moves starting from s; efficiency is net move over
        // path, 1 for a one-way move and near 0 for chop.
        foreach (var x in x1) { path += Math.Abs(x.Close - p); p = x.Close; }
        decimal eff = path > 0 ? Math.Abs(e - s) / path : 0;
        // Return over the last hour, from the open of candle 12 of 16 to the last close.
        decimal prevReturn = (e - x1[12].Open) / x1[12].Open * 100m;
        var bar = x1[15];
        decimal range = bar.High - bar.Low;
        // 0 at the low and 1 at the high; a zero-range bar counts as the middle.
        decimal location = range > 0 ? (bar.Close - bar.Low) / range : .5m;
        // Only buckets with all 16 candles that end by endExclusive count, so a partial first or
        // current bucket is dropped; alignment can leave 480 candles with fewer than 29 bars,
        // which throws.
        var bars = c.GroupBy(x => Floor4h(x.OpenTimeUtc)).OrderBy(g => g.Key).Where(g => g.Count() == 16 && g.Key.AddHours(4) <= endExclusive)
            .Select(g => { var z = g.OrderBy(x => x.OpenTimeUtc).ToArray(); return new FourHourBar { StartUtc = g.Key, High = z.Max(x => x.High), Low = z.Min(x => x.Low), Close = z[15].Close }; })
            .ToArray();
        if (bars.Length < 29) throw new InvalidOperationException("At least 29 completed 4h bars required.");
        var tr = new List<decimal>(); for (int i = 1; i < bars.Length; i++) { var z = bars[i]; var pc = bars[i - 1].Close; tr.Add(Math.Max(z.High - z.Low, Math.Max(Math.Abs(z.High - pc), Math.Abs(z.Low - pc)))); }
        // 29 bars give 28 true ranges: the seed is the mean of the first 14, then period-14 Wilder
        // smoothing runs over the rest.
        decimal atr = tr.Take(14).Average(); for (int i = 14; i < tr.Count; i++) atr = (atr * 13 + tr[i]) / 14;
        if (atr <= 0) throw new InvalidOperationException("Invalid 4h ATR.");
        // The four-hour fall in ATR units; negative when price rose.
        decimal impulse = (s - e) / atr;
        // A shock needs all three: a fall of at least one ATR, a second half at least 0.3 points
        // steeper than the first, and volume at least 1.5 times the baseline.
        bool shock = impulse >= 1.00m && accel >= .30m && rel >= 1.50m;
        bool climax = prevReturn <= -.15m;
        // Candidate: a shock, a last hour down at least 0.15 percent, and a last candle closing
        // below its open in the lower 35 percent of its range. The possible-climax flag needs a
        // shock and either a last hour that fell less than that or a close in the upper 30
        // percent.
        bool candidate = shock && climax && bar.Close < bar.Open && location <= .35m;
        bool possible = shock && (!climax || location >= .70m);
        return new RenlevexFastDropResult { Drop4hPct = drop4h, First2hDropPct = first2, Last2hDropPct = last2, AccelerationPp = accel, Atr4h = atr, ImpulseAtr = impulse, RelativeVolume4h = rel, Efficiency4h = eff, Last1hReturnPct = prevReturn, LastCandleCloseLocation = location, FastDropShock = shock, ShortContinuationCandidate = candidate, PossibleSellingClimax = possible };
    }
}
