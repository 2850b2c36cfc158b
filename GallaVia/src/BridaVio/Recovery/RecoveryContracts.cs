/*
 * Holds per-position recovery data: RecoveryState is mutable and must be passed to
 * ProbabilityRecoveryEngine.Evaluate on every call for one position, while RecoveryDecision is
 * built fresh each call.
 */
using System;

namespace BridaVio.Recovery
{
    /// <summary>Shared read-only recovery contracts. No exchange client dependency is required.</summary>
    public sealed class RecoveryState
    {
        public string PositionId { get; set; }
        public RecoveryMode Mode { get; set; }
        public int ConsecutiveBadAssessments { get; set; }
        public DateTime? ActivatedUtc { get; set; }
        /// <summary>
        /// Starts at zero and is lowered by each accepted evaluation; rebound fractions are
        /// measured against it.
        /// </summary>
        public decimal WorstDirectionalReturn { get; set; }
        public decimal BestDirectionalReturnSinceActivation { get; set; }
        public decimal MaxReboundFraction { get; set; }
        public bool ExitCandidateAlreadyRaised { get; set; }
        public DateTime? LastEvaluationBarUtc { get; set; }
    }

    public sealed class RecoveryDecision
    {
        public RecoveryMode Mode { get; set; }
        public RecoveryAction Action { get; set; }
        public ProbabilityEstimate Estimate { get; set; }
        public string Reason { get; set; }
        public decimal CurrentDirectionalReturn { get; set; }
        public decimal ReboundFraction { get; set; }
    }

    public enum RecoveryMode
    {
        Normal,
        Recovery
    }
}
