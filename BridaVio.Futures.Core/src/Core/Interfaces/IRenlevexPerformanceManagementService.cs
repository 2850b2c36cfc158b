/*
 * Reads and configures the current performance account. The getter's result is nullable.
 * Activation takes a fee percentage and a customer name, and the fee update returns the account it
 * changed.
 */
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;
namespace BridaVio.Futures.Core.Interfaces
{
    public interface IRenlevexPerformanceManagementService
    {
        Task<RenlevexPerformanceAccount?> GetPerformanceAccountAsync(CancellationToken cancellationToken = default);
        Task<RenlevexPerformanceAccount> ActivatePerformanceAccountingAsync(decimal performanceFeePercent, string customerName, CancellationToken cancellationToken = default);
        Task<RenlevexPerformanceAccount> UpdatePerformanceFeeAsync(decimal performanceFee, CancellationToken cancellationToken = default);
    }
}
