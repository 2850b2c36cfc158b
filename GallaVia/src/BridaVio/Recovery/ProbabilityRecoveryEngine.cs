/*
 * Tracks one position across successive completed bars through a shared RecoveryState that moves
 * from Normal to Recovery mode. Each call binds the state to the position, rejects repeated or
 * earlier timestamps, refreshes the historical first-hit estimate and updates the worst return.
 * Normal mode needs ConfirmationCount consecutive bad assessments to switch. Recovery mode then
 * watches for a rebound that is partly given back, raising at most one exit candidate per state
 * when enabled. Nothing here returns the mode to Normal.
 */
using System;
using System.Collections.Generic;

namespace BridaVio.Recovery
{
    /// <summary>
    /// Evaluates a position one completed bar at a time. Recovery mode does not automatically
    /// switch TP/SL; it emits proposals, giveback warnings and human exit candidates.
    /// Exit candidates are emitted once per recovery episode by default to avoid order spam.
    /// </summary>
    public sealed class ProbabilityRecoveryEngine
    {
        private readonly RecoveryConfig _cfg;
        public ProbabilityRecoveryEngine(RecoveryConfig cfg) { _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg)); }

        private static decimal Directional(RecoveryPosition p) => (p.IsLong ? p.CurrentPrice - p.Entry : p.Entry - p.CurrentPrice) / p.Entry;

        public RecoveryDecision Evaluate(RecoveryPosition position, RecoveryState state, IList<PriceBar> historicalBars, DateTime evaluationUtc)
        {
            if (position == null || state == null || position.Entry <= 0m || position.CurrentPrice <= 0m)
            {
                throw new ArgumentException("Invalid position/state");
            }
            // A fresh state takes the id of the first position evaluated with it; afterwards any
            // other id is refused.
            if (state.PositionId != null && state.PositionId != position.Id)
            {
                throw new InvalidOperationException("State belongs to another position episode");
            }
            state.PositionId = position.Id;
            var decision = new RecoveryDecision { Mode = state.Mode, Action = RecoveryAction.None };
            decision.CurrentDirectionalReturn = Directional(position);
            // Repeated or earlier timestamps return before any state changes, leaving Estimate
            // unset and Action None.
            if (state.LastEvaluationBarUtc.HasValue && evaluationUtc <= state.LastEvaluationBarUtc.Value)
            {
                decision.Reason = "Duplicate or out-of-order evaluation"; return decision;
            }
            state.LastEvaluationBarUtc = evaluationUtc;
            // From a fresh state's zero, the worst return never rises above zero.
            state.WorstDirectionalReturn = Math.Min(state.WorstDirectionalReturn, decision.CurrentDirectionalReturn);
            decision.Estimate = HistoricalFirstHitAnalyzer.Analyze(historicalBars, position, _cfg, evaluationUtc);

            if (state.Mode == RecoveryMode.Normal)
            {
                if (!decision.Estimate.IsUsable)
                {
                    // An unusable estimate breaks any run of bad assessments.
                    state.ConsecutiveBadAssessments = 0;
                    decision.Action = RecoveryAction.InsufficientData;
                    decision.Reason = decision.Estimate.Note;
                    return decision;
                }
                int ageBars = (int)Math.Floor((evaluationUtc - position.OpenUtc).TotalMinutes / 15d);
                decimal initialRisk = Math.Abs((position.StopLoss - position.Entry) / position.Entry);
                // Entry 100 and stop 95 give an initial risk of 0.05, so with MinAdverseProgress
                // 0.5 the return must fall below -0.025.
                bool adverse = decision.CurrentDirectionalReturn < -initialRisk * _cfg.MinAdverseProgress;
                bool badExpected = decision.Estimate.ExpectedNetReturn < _cfg.NegativeExpectedValueThreshold;
                // The counter grows only while age, adverse move and negative expected value hold
                // together, and drops to zero otherwise.
                state.ConsecutiveBadAssessments = ageBars >= _cfg.MinPositionAgeBars && adverse && badExpected
                    ? state.ConsecutiveBadAssessments + 1 : 0;
                if (state.ConsecutiveBadAssessments >= _cfg.ConfirmationCount)
                {
                    // Activation falls straight through to the Recovery block below in the same
                    // call.
                    state.Mode = RecoveryMode.Recovery;
                    state.ActivatedUtc = evaluationUtc;
                    state.BestDirectionalReturnSinceActivation = decision.CurrentDirectionalReturn;
                    decision.Reason = "Persistent negative conditional historical expected return";
                }
                else
                {
                    decision.Reason = "Normal monitoring";
                }
            }

            if (state.Mode == RecoveryMode.Recovery)
            {
                state.BestDirectionalReturnSinceActivation = Math.Max(state.BestDirectionalReturnSinceActivation, decision.CurrentDirectionalReturn);
                decimal adverseSpan = -state.WorstDirectionalReturn;
                // Fraction of the worst drawdown recovered: worst -0.04 and current -0.01 give
                // 0.75; with no drawdown it stays 0.
                decimal rebound = adverseSpan > 0m ? (decision.CurrentDirectionalReturn - state.WorstDirectionalReturn) / adverseSpan : 0m;
                state.MaxReboundFraction = Math.Max(state.MaxReboundFraction, rebound);
                decision.ReboundFraction = rebound;
                bool reboundSeen = state.MaxReboundFraction >= _cfg.RecoveryReboundFraction;
                // Giveback is measured from the peak rebound, so a peak of 0.75 followed by 0.40
                // gives 0.35.
                bool giveback = state.MaxReboundFraction - rebound >= _cfg.RecoveryGivebackFraction;
                if (reboundSeen && giveback && !state.ExitCandidateAlreadyRaised)
                {
                    // With exit candidates disabled the flag is never set, so the warning repeats
                    // on every qualifying bar.
                    decision.Action = _cfg.EnableRecoveryExitCandidates ? RecoveryAction.RecommendExitCandidate : RecoveryAction.WarnReboundGiveback;
                    if (_cfg.EnableRecoveryExitCandidates) { state.ExitCandidateAlreadyRaised = true; }
                    decision.Reason = "Rebound giveback: human/execution-layer review required";
                }
                else
                {
                    decision.Action = RecoveryAction.WatchRebound;
                    // Keeps the activation reason on the bar that switched modes.
                    if (decision.Reason == null) { decision.Reason = "Recovery monitoring"; }
                }
            }
            decision.Mode = state.Mode;
            return decision;
        }
    }
}
