/*
 * One advisory signal as TAdvisorySignalTracker keeps it in advisory_signals.json: the advisory's
 * levels and scores, the gates and windows it passed, how it was sized and executed on Binance,
 * and how it ended. Direction is the text "LONG" or "SHORT".
 */
using System;

namespace BridaVio.Advisory
{
    /// <summary>
    /// Life cycle of a signal; the names match BridaVio.Futures.Core's SignalStatus, which the
    /// runtime host fills from them by name.
    /// </summary>
    public enum TAdvisorySignalStatus
    {
        Pending,
        Closed,
        Expired,
        Cancelled
    }

    public enum TAdvisorySignalOutcome
    {
        Unknown,
        Pending,
        Win,
        Loss
    }

    public class TAdvisorySignal
    {
        // Identity and timing
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// The signal this one scaled into; Guid.Empty for a first entry.
        /// </summary>
        public Guid ParentSignalId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? EnteredAt { get; set; }
        public DateTime? ClosedAt { get; set; }
        public string Symbol { get; set; }
        public string Timeframe { get; set; }
        public string Direction { get; set; }
        public TAdvisorySignalStatus Status { get; set; } = TAdvisorySignalStatus.Pending;
        public TAdvisorySignalOutcome Outcome { get; set; }
        public string Version { get; set; }

        // Prices
        public decimal Entry { get; set; }
        public decimal StopLoss { get; set; }
        public decimal TakeProfit1 { get; set; }
        public decimal TakeProfit2 { get; set; }
        public decimal? ClosePrice { get; set; }
        /// <summary>
        /// Which level ended the signal (e.g. "TP1", "SL", "Expired").
        /// </summary>
        public string HitLevel { get; set; }
        public decimal Liquidation { get; set; }
        public decimal SoftStopLoss { get; set; }
        public decimal HardStopLoss { get; set; }
        public decimal StrategyStopLoss { get; set; }

        // Scores and economics
        public int Confidence { get; set; }
        public int RawScore { get; set; }
        public decimal PredictWin { get; set; }
        public decimal ExpectedValue { get; set; }
        public decimal ExpectedValueNet { get; set; }
        public decimal RiskRewardRatio { get; set; }
        public decimal RiskRewardRatioNet { get; set; }
        public decimal AvgWinNet { get; set; }
        public decimal AvgLossNet { get; set; }
        public decimal TradeCostEstimate { get; set; }
        public decimal PUsed { get; set; }
        public decimal TP1Perc { get; set; }
        public decimal Quality { get; set; }

        // Gates
        public bool GateEvaluated { get; set; }
        public bool GatePass { get; set; }
        public string GateReason { get; set; }
        public string OverrideRule { get; set; }
        public bool IsCoolDown { get; set; }

        // Execution
        public bool HasEntered { get; set; }
        public bool ExecutedOnBinance { get; set; }
        public string ExecutionSkippedReason { get; set; }
        public string OrderId { get; set; }
        public bool AutoOpenExecuted { get; set; }
        public decimal RecoveredNetPnl { get; set; }

        // Sizing and scale-in
        public decimal BaseQty { get; set; }
        public decimal FinalExecutionQty { get; set; }
        public decimal ScaledQty { get; set; }
        public decimal MarginUsed { get; set; }
        public decimal Nominal { get; set; }
        public int ScaleInCount { get; set; }
        public bool IsScaleIn { get; set; }
        public decimal LastScaleInPrice { get; set; }

        // Adaptive capital allocation
        public decimal AdaptiveAllocationPct { get; set; }
        public decimal AdaptiveAllocationCandidatePct { get; set; }
        public decimal AdaptiveAllocationCapPct { get; set; }
        public string AdaptiveAllocationTier { get; set; }
        public int AdaptiveCapitalScore { get; set; }
        public decimal AdaptivePreRiskQty { get; set; }

        // Execution window
        public bool WindowPass { get; set; }
        public string WindowReason { get; set; }
        public bool DailyPauseTriggered { get; set; }
        public int ConsecutiveWinsToday { get; set; }
        public int WindowBucket { get; set; }
        public int WindowBucketSample { get; set; }
        public int WindowBucketRecentSample { get; set; }
        public int WindowBucketWins { get; set; }
        public decimal WindowBucketWinRate { get; set; }
        public decimal WindowBucketWilsonWinRate { get; set; }
        public decimal WindowBucketAvgNetPnl { get; set; }
        public decimal WindowBucketRecentAvgNetPnl { get; set; }
        public decimal WindowBucketAdjustedAvgNetPnl { get; set; }
        public decimal WindowBucketAdjustedRecentAvgNetPnl { get; set; }
        public int WindowBucketScore { get; set; }

        // Fast-drop detector
        public bool FastDropEvaluated { get; set; }
        public bool FastDropShock { get; set; }
        public decimal FastDrop4hPct { get; set; }
        public decimal FastDropFirst2hPct { get; set; }
        public decimal FastDropLast2hPct { get; set; }
        public decimal FastDropAccelerationPp { get; set; }
        public decimal FastDropAtr4h { get; set; }
        public decimal FastDropImpulseAtr { get; set; }
        public decimal FastDropRelativeVolume4h { get; set; }
        public decimal FastDropEfficiency4h { get; set; }
        public decimal FastDropLast1hReturnPct { get; set; }
        public decimal FastDropLastCandleCloseLocation { get; set; }
        public bool FastDropContinuationCandidate { get; set; }
        public bool FastDropPossibleClimax { get; set; }
        public bool FastDropExhaustionOverrideCandidate { get; set; }

        // Loss engine
        public decimal LossLikelihood { get; set; }
        public decimal LossLikelihoodThreshold { get; set; }
        public decimal WinLikeLihood { get; set; }
        public decimal WinRiskAdjustment { get; set; }
        public decimal LossEngineCutQtyPct { get; set; }
        public decimal LossEngineAdverseTriggerPoints { get; set; }
        public bool LossEngineCutExecuted { get; set; }
        public bool LossEngineEnableRuntimeCut { get; set; }

        /// <summary>
        /// The advisory the signal was made from; null for signals rebuilt from Binance.
        /// </summary>
        public TAdvisoryResult Advisory { get; set; }
    }
}
