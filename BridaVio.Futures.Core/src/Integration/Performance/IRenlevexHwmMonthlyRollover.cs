/*
 * Performance rollover contract: ApplyDueAsync returns a bool, FindArchivedAccount looks up an
 * account by Guid synchronously, and ObserveSignedAgreementAsync receives a signed agreement.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.Performance
{
    public interface IRenlevexHwmMonthlyRollover
    {
        Task<bool> ApplyDueAsync(CancellationToken ct);
        RenlevexPerformanceAccount FindArchivedAccount(Guid accountId);
        Task ObserveSignedAgreementAsync(SignedAgreement signed, CancellationToken ct);
    }
}
