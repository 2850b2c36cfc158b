/*
 * Runs one cancellable pass of the performance cycle and returns its result.
 */
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface IRenlevexPerformanceCycle
    {
        Task<PerformanceCycleResult> RunAsync(CancellationToken ct);
    }
}
