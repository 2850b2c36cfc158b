/*
 * Computes one account's statement over a UTC period whose start is included and whose end is
 * excluded, starting from a given opening balance and opening high-water mark.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface IRenlevexMonthlyStatementGenerator
    {
        Task<RenlevexMonthlyStatementCalculation> CalculateAsync(
            RenlevexPerformanceAccount account,
            DateTime periodStartUtc,
            DateTime periodEndExclusiveUtc,
            decimal openingBalance,
            decimal openingHighWaterMark,
            CancellationToken ct);
    }
}
