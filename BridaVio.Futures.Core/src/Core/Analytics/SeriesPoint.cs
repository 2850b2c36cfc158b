/*
 * Chart sample with UTC time, value, optional signal id and label.
 */
using System;

namespace BridaVio.Futures.Core.Analytics;

public sealed class SeriesPoint
{
    public DateTime TimeUtc;
    public double Value;
    public Guid? SignalId;
    public string? Label;
}
