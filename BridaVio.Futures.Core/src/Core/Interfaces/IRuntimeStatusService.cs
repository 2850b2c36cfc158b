/*
 * Gives the demo-mode flag and app version synchronously, and a full runtime status snapshot
 * asynchronously.
 */
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface IRuntimeStatusService
    {
        bool IsDemoMode { get; }

        string AppVersion { get; }

        Task<BotRuntimeStatus> GetStatusAsync();
    }
}
