using System.Threading.Tasks;

namespace BridaVio.Compliance
{
    /// <summary>
    /// Asked by the trading cycle before every automated position.
    /// </summary>
    public interface IRenlevexComplianceManager
    {
        Task<bool> CanOpenAutomatedPositionAsync();
    }
}
