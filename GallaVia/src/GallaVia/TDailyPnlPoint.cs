using System;

namespace GallaVia
{
    /// <summary>
    /// Net realized futures PnL of one calendar day.
    /// </summary>
    public class TDailyPnlPoint
    {
        public DateTime Date { get; set; }
        public decimal Net { get; set; }
    }
}
