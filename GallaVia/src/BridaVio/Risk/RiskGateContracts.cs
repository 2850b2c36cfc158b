/*
 * Contracts of the pre-order risk gate: the 15-minute candle source (implemented by
 * RenlevexFuturesCandleProvider), the logger (RenlevexRiskGateLogger), the trade direction of a
 * request and the gate's decision and Q advisory status.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVio.Risk
{
    public interface IFuturesCandleProvider
    {
        Task<IReadOnlyList<FuturesCandle>> Get15MinuteCandlesAsync(string symbol, DateTime fromUtcInclusive, DateTime toUtcExclusive, CancellationToken cancellationToken);
        Task mTestRiskGateCandleCacheAsync();
    }

    public interface IRiskGateLogger
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message, Exception exception);
    }

    public enum TradeDirection
    {
        Long,
        Short
    }

    public enum EntryRiskDecision
    {
        Allow,
        Hold,
        Error
    }

    public enum AdvisoryStatus
    {
        Normal,
        Warning,
        Unavailable
    }
}
