/*
 * Closed, gate-passing trades are ordered by close time and summed into cumulative P&L. Equity
 * shifts that sum by a starting balance, and Drawdown turns equity into percent below the running
 * peak. DailyPnl buckets the same trades by UTC date, and Filter can narrow the signals before any
 * of these run. All sums are done in double.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Analytics;

/// <summary>Shared chart / equity series math for the Dashboard and Performance screens.</summary>
public static class SeriesBuilder
{
    /// <summary>
    /// Only signals that passed the gate and reached Closed count; a missing close time falls back
    /// to creation time for ordering.
    /// </summary>
    public static List<AdvisorySignal> ClosedTrades(IEnumerable<AdvisorySignal> signals)
        => signals.Where(s => s.Gate == GateResult.Pass
            && s.Status == SignalStatus.Closed)
        .OrderBy(s => s.ClosedAtUtc ?? s.CreatedAtUtc).ToList();

    /// <summary>Cumulative advisory P&L in trade-close order.</summary>
    public static List<SeriesPoint> BotCumulative(IEnumerable<AdvisorySignal> signals)
    {
        var list = new List<SeriesPoint>();
        var cum = 0d;
        foreach (var s in ClosedTrades(signals))
        {
            cum += (double)s.Pnl;
            // Label is the direction upper-cased, for example LONG or SHORT.
            list.Add(new SeriesPoint
            {
                TimeUtc = s.ClosedAtUtc ?? s.CreatedAtUtc,
                Value = cum,
                SignalId = s.Id,
                Label = s.Direction.ToString().ToUpperInvariant(),
            });
        }
        return list;
    }

    /// <summary>Cumulative realized exchange P&L, pinned to REALIZED_PNL income records.</summary>
    public static List<SeriesPoint> BinanceCumulative(IEnumerable<IncomeRecord> income)
    {
        var list = new List<SeriesPoint>();
        var cum = 0d;
        foreach (var x in income.OrderBy(x => x.TimeUtc))
        {
            // Every income type, fees and funding included, feeds the running sum, but a point is
            // emitted only at a realized-P&L record; realized +10, commission −1, realized +5
            // yields points 10 and 14.
            cum += (double)x.Amount;
            if (x.Type == IncomeType.RealizedPnl)
                list.Add(new SeriesPoint { TimeUtc = x.TimeUtc, Value = cum });
        }
        return list;
    }

    /// <summary>Equity curve = starting balance + cumulative P&L.</summary>
    public static List<SeriesPoint> Equity(List<SeriesPoint> cumulative, double startingBalance)
        => cumulative.Select(p => new SeriesPoint
        {
            TimeUtc = p.TimeUtc,
            Value = startingBalance + p.Value,
            SignalId = p.SignalId,
            Label = p.Label,
        }).ToList();

    public static List<SeriesPoint> DailyPnl(IEnumerable<AdvisorySignal> signals, DateTime nowUtc, int days)
    {
        // Trades are keyed by the date part of their close time, and several trades on one day are
        // summed.
        var byDay = ClosedTrades(signals)
            .GroupBy(s => (s.ClosedAtUtc ?? s.CreatedAtUtc).Date)
            .ToDictionary(g => g.Key, g => g.Sum(s => (double)s.Pnl));
        var list = new List<SeriesPoint>();
        // Yields exactly days points, oldest first and ending on nowUtc's date, with zero for days
        // without trades; days of zero or less gives an empty list, and trades before the window
        // are dropped.
        for (var i = days - 1; i >= 0; i--)
        {
            var day = nowUtc.Date.AddDays(-i);
            list.Add(new SeriesPoint { TimeUtc = day, Value = byDay.TryGetValue(day, out var v) ? v : 0d, Label = day.ToString("MM-dd") });
        }
        return list;
    }

    public static List<SeriesPoint> Drawdown(List<SeriesPoint> equity)
    {
        var list = new List<SeriesPoint>();
        // Starting at MinValue makes the first point the first peak.
        var peak = double.MinValue;
        foreach (var p in equity)
        {
            if (p.Value > peak) peak = p.Value;
            // Percent below the running peak, never positive; equity 1000, 1200, 900 gives 0, 0,
            // −25. A peak of zero or less yields 0, which also keeps zero out of the divisor.
            var pct = peak > 0 ? (p.Value - peak) / peak * 100d : 0d;
            list.Add(new SeriesPoint { TimeUtc = p.TimeUtc, Value = pct, SignalId = p.SignalId });
        }
        return list;
    }

    /// <summary>
    /// The most negative drawdown, −25 in the example above, or 0 for an empty series.
    /// </summary>
    public static double MaxDrawdownPct(List<SeriesPoint> drawdown)
        => drawdown.Count == 0 ? 0d : drawdown.Min(p => p.Value);

    public static IEnumerable<AdvisorySignal> Filter(
        IEnumerable<AdvisorySignal> signals, DateTime nowUtc, int? hoursBack, FuturesSide? direction)
    {
        // Filters are applied lazily and run only when the result is enumerated. A null argument
        // skips its filter, and the time window tests creation time, not close time.
        var seq = signals;
        if (hoursBack is int h)
        {
            var from = nowUtc.AddHours(-h);
            seq = seq.Where(s => s.CreatedAtUtc >= from);
        }
        if (direction is { } d)
            seq = seq.Where(s => s.Direction == d);
        return seq;
    }
}
