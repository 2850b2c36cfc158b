/*
 * Runs one cancellable pass of the trading activity report.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface IRenlevexTradingActivityReportService
    {
        Task RunAsync(CancellationToken ct);
    }
}
