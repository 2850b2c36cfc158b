/*
 * Stores performance accounts and their monthly statements. It offers lookups by account id, a
 * check for whether a statement exists for an account and month, and the latest statement before a
 * given month. It also saves closed statements and keeps a list of statements still pending email,
 * which clears as each recipient's send is marked with a UTC time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;
namespace BridaVio.Futures.Core.Interfaces
{
    public interface IRenlevexPerformanceRepository
    {
        /// <summary>
        /// The only synchronous member here, and its return type is not nullable.
        /// </summary>
        RenlevexPerformanceAccount mGetCurrentAccount();
        Task<IReadOnlyList<RenlevexPerformanceAccount>> GetPerformanceAccountsAsync(CancellationToken ct);
        Task<RenlevexPerformanceAccount?> GetPerformanceAccountAsync(Guid accountId, CancellationToken ct);
        Task<bool> StatementExistsAsync(Guid accountId, DateTime monthUtc, CancellationToken ct);
        Task<RenlevexMonthlyPerformanceStatement?> GetPreviousStatementAsync(Guid accountId, DateTime beforeMonthUtc, CancellationToken ct);
        Task SaveClosedStatementAsync(RenlevexMonthlyPerformanceStatement statement, CancellationToken ct);
        Task<IReadOnlyList<RenlevexMonthlyPerformanceStatement>> GetStatementsPendingEmailAsync(CancellationToken ct);
        Task MarkCustomerEmailSentAsync(Guid statementId, DateTime sentAtUtc, CancellationToken ct);
        Task MarkRenlevexEmailSentAsync(Guid statementId, DateTime sentAtUtc, CancellationToken ct);
    }
}
