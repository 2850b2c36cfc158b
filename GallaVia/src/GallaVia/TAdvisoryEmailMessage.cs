/*
 * Holds one advisory email: its kind, subject and body, plus the symbol, timeframe, side and score
 * it reports.
 */
namespace GallaVia
{
    public sealed class TAdvisoryEmailMessage
    {
        public TAdvisoryEmailKind Kind { get; set; }

        public string Subject { get; set; }
        public string Body { get; set; }

        public string Symbol { get; set; }
        public string Timeframe { get; set; }
        public string Side { get; set; }

        public decimal Score { get; set; }
    }
}
