/*
 * Lists the actions an HwmSync can result in, from NoAgreement through Transition to Offline.
 */
namespace BridaVio.Futures.Core.Models
{
    public enum HwmSyncAction
    {
        NoAgreement,
        Activate,
        Continue,
        Transition,
        IntegrityMismatch,
        LegacyMigration,
        Suspended,
        Offline
    }
}
