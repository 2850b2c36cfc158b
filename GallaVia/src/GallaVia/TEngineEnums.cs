/*
 * Enumerations shared by the futures engine, the advisory service and the forms: position side,
 * exit reason, near-TP protection phase and path class, advisory model, trade direction, adaptive
 * allocation tier and advisory e-mail kind.
 */
namespace GallaVia
{
    public enum TFuturesSide
    {
        Long,
        Short
    }

    public enum TFuturesExitReason
    {
        TakeProfit,
        StopLoss,
        CloseBySync,
        ManualClose,
        Other
    }

    /// <summary>
    /// Where a near-TP protection of a position stands, from the first order in flight to
    /// completion or a required recovery.
    /// </summary>
    public enum TNearTpExecutionPhase
    {
        None,
        TpSubmissionInFlight,
        SlSubmissionInFlight,
        ClosePending,
        CloseConfirmed,
        TpReconciliation,
        SlReconciliation,
        RecoveryRequired,
        Completed
    }

    /// <summary>
    /// How cleanly the price path ran towards TP, best first.
    /// </summary>
    public enum TNearTpPathClass
    {
        Clean,
        Normal,
        Weak,
        VeryWeak
    }

    public enum TAdvisoryModelType
    {
        Conservative,
        Normal,
        Moderate,
        Moderate_A,
        Moderate_B,
        Risk,
        Semi,
        FUTS,
        V2LogisticTriGate
    }

    /// <summary>
    /// Trade direction; LONG/Buy and SHORT/Sell are the other spellings the callers use for the
    /// same two values.
    /// </summary>
    public enum TDirection
    {
        Long,
        Short,
        LONG = Long,
        SHORT = Short,
        Buy = Long,
        Sell = Short
    }

    public enum TAdaptiveAllocationTier
    {
        Defensive,
        Base,
        Strong,
        Exceptional
    }

    public enum TAdvisoryEmailKind
    {
        SignalOnly,
        AutoExecSuccess,
        AutoExecFailed,
        PnlReport
    }
}
