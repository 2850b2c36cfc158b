/*
 * What the probability recovery engine advises for an open position in recovery mode.
 */
namespace BridaVio.Recovery
{
    public enum RecoveryAction
    {
        None,
        InsufficientData,
        WatchRebound,
        WarnReboundGiveback,
        RecommendExitCandidate
    }
}
