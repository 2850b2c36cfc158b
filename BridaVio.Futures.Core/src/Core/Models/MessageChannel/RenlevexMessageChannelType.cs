/*
 * Explicit values fix each message channel type to a number, with zero as Unknown, the enum's
 * default for an unset value.
 */
using System.Text.Json;

namespace BridaVio.Futures.Core.Models.MessageChannel
{
    public enum RenlevexMessageChannelType
    {
        Unknown = 0,
        Advisory = 1,
        PackagePricing = 2,
        TradingControl = 3,
        Batch = 4
    }
}
