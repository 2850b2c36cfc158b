/*
 * Starting balance, the UTC moment it applies from, and a currency defaulting to USDT.
 */
using System;

namespace BridaVio.Futures.Core.Models
{
    public sealed class PerformanceBaseline
    {
        public decimal InitialBalance
        { get; set; }

        public DateTime EffectiveFromUtc
        { get; set; }

        public string Currency { get; set; } = "USDT";

    }
}
