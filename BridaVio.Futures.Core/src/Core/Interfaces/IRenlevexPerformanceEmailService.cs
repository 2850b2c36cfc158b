/*
 * Sends one monthly statement to two recipients through separate methods, so the repository can
 * record each send apart.
 */
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;
namespace BridaVio.Futures.Core.Interfaces
{
    public interface IRenlevexPerformanceEmailService
    {
        Task SendCustomerStatementAsync(RenlevexPerformanceAccount account, RenlevexMonthlyPerformanceStatement statement, CancellationToken ct);
        Task SendRenlevexStatementAsync(RenlevexPerformanceAccount account, RenlevexMonthlyPerformanceStatement statement, CancellationToken ct);
    }
}
