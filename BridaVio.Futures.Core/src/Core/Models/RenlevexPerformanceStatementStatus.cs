/*
 * Defines three performance statement states: Pending, Closed and Failed.
 */
namespace BridaVio.Futures.Core.Models
{
    public enum RenlevexPerformanceStatementStatus
    {
        Pending,
        Closed,
        Failed
    }
}
