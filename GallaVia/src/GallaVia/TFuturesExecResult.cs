/*
 * Holds one futures order outcome: success flag, message, order id and position side.
 */
namespace GallaVia
{
    public sealed class TFuturesExecResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string OrderId { get; set; }
        public string PositionSide { get; set; }
    }
}
