/*
 * Enumerates message channel kinds; Unknown is first, so it is the default value.
 */
namespace BridaVio.Futures.Core.Models.MessageChannel
{
    public enum RenlevexMessageChannelType
    {
        Unknown,
        Advisory,
        PackagePricing,
        TradingControl,
        Batch
    }

}
