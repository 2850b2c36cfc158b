/*
 * Lists performance statement states with explicit values; Pending is zero, the default.
 */
using System.Text.Json.Serialization;

namespace BridaVio.Futures.Core.Models
{
    public enum RenlevexPerformanceStatementStatus
    {
        Pending = 0,
        Closed = 1,
        Failed = 2
    }

}
