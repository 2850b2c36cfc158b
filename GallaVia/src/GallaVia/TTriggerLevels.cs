/*
 * Trigger level records saved as JSON by LevelStorage: the DCA buy levels and sell levels (both
 * on top of TBaseLevel), the stop-loss and trailing-stop entries, and the trigger kinds that pick
 * their files.
 */
using System;

namespace GallaVia
{
    /// <summary>
    /// A buy level: it fires when the price has dropped TriggerPercent below its anchor (EntryPrice,
    /// or the DCA service's LastHigh while EntryPrice is 0).
    /// </summary>
    public class TDcaLevel : TBaseLevel
    {
        public decimal TriggerPercent { get; set; }
    }

    /// <summary>
    /// A sell level: it fires when the price has risen TriggerPercent above its anchor (EntryPrice,
    /// or the sell service's LastLow while EntryPrice is 0). Portion is the percentage of the
    /// holding to sell when AmountUSD is 0.
    /// </summary>
    public class TSellLevel : TBaseLevel
    {
        public decimal TriggerPercent { get; set; }
        public decimal Portion { get; set; }
    }

    /// <summary>
    /// Fires when the price has fallen TriggerPercent below the position's average entry.
    /// </summary>
    public class TStopLoss
    {
        public decimal TriggerPercent { get; set; }
        public bool Executed { get; set; }
    }

    /// <summary>
    /// Arms (Active) once the price is ActivateAfterGain percent above the position's average
    /// entry, then follows the highest price in PeakPrice and fires when the price falls
    /// TrailPercent below that peak. CooldownUntilUtc holds it back after a sale.
    /// </summary>
    public class TTrailingStop
    {
        public decimal PeakPrice { get; set; }
        public decimal AmountUSD { get; set; }
        public decimal TrailPercent { get; set; }
        public decimal ActivateAfterGain { get; set; }
        public bool Active { get; set; }
        public bool Executed { get; set; }
        public DateTime CooldownUntilUtc { get; set; }
    }

    public enum TriggerType
    {
        DCA,
        Sell,
        StopLoss,
        TrailingStop
    }
}
