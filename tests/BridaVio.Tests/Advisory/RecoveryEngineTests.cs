/*
 * Runs one recovery state through successive 15m evaluations of a losing long in a steadily
 * falling market. The state moves from Normal to Recovery after enough confirmations, then raises
 * an exit candidate when a rebound is partly given back. The engine keeps the state between calls,
 * so the calls must stay in time order.
 */
using System;
using System.Collections.Generic;
using BridaVio.Recovery;
using Xunit;

namespace BridaVio.Tests.Advisory
{
    // ProbabilityRecoveryEngine as TAdvisoryService.mMonitorRecoveryAsync drives it: one state per
    // position, one evaluation per completed 15m bar.
    public class RecoveryEngineTests
    {
        /// <summary>
        /// The test depends on ConfirmationCount 3 for the mode switch, on MinPositionAgeBars 4
        /// (the position is 24 bars old), and on the rebound and giveback fractions used further
        /// down.
        /// </summary>
        private static readonly RecoveryConfig Cfg = new RecoveryConfig
        {
            HorizonBars = 8, HistoricalBars = 400, SampleStrideBars = 2, MinimumSamples = 20,
            MinPositionAgeBars = 4, ConfirmationCount = 3, MinAdverseProgress = 0.10m,
            RecoveryReboundFraction = 0.50m, RecoveryGivebackFraction = 0.10m, EnableRecoveryExitCandidates = true
        };

        // A market that falls 0.5% every bar: from any start the stop below is hit before the target.
        private static List<PriceBar> mFallingBars(DateTime vend, int vcount)
        {
            // Each call builds a fresh history that ends at vend.
            var bars = new List<PriceBar>();
            decimal p = 1000m;
            // Counting i down puts the oldest bar first, and the last bar opens 15 minutes before
            // vend.
            for (int i = vcount; i > 0; i--)
            {
                // Each bar closes 0.5% below its open, for example 1000, then 995, then 990.025.
                // High equals the open and low equals the close.
                decimal next = p * 0.995m;
                bars.Add(new PriceBar { Utc = vend.AddMinutes(-15 * i), Open = p, High = p, Low = next, Close = next });
                p = next;
            }
            return bars;
        }

        [Fact]
        public void LosingLongSwitchesToRecoveryAfterConfirmationsThenRaisesOneExitCandidate()
        {
            var engine = new ProbabilityRecoveryEngine(Cfg);
            var state = new RecoveryState();
            var t0 = new DateTime(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);
            // Entry 100 sits between a stop 4 below and a target 4 above. At 98 the long is down
            // 2%, halfway from entry to the stop.
            var pos = new RecoveryPosition
            {
                Id = "P1", Symbol = "BTCUSDT", IsLong = true, OpenUtc = t0.AddHours(-6),
                Entry = 100m, TakeProfit = 104m, StopLoss = 96m, CurrentPrice = 98m
            };

            var decisions = new List<RecoveryDecision>();
            // Three bars 15 minutes apart share one state, so each evaluation counts as one
            // confirmation.
            for (int k = 0; k < 3; k++)
            {
                var at = t0.AddMinutes(15 * k);
                decisions.Add(engine.Evaluate(pos, state, mFallingBars(at, 300), at));
            }

            // A market that only falls reaches the stop first, so the expected return is negative.
            Assert.True(decisions[0].Estimate.IsUsable);
            Assert.True(decisions[0].Estimate.ExpectedNetReturn < 0m);
            // After two confirmations the mode is still Normal, and the third switches it to
            // Recovery.
            Assert.Equal(RecoveryMode.Normal, decisions[1].Mode);
            Assert.Equal(RecoveryMode.Recovery, decisions[2].Mode);
            Assert.Equal(RecoveryAction.WatchRebound, decisions[2].Action);

            // Rebound from -2% to -0.4% (80% of the drawdown), then give back to -1.2%.
            var at3 = t0.AddMinutes(45);
            // 99.6 recovers 1.6 of the 2.0 drawdown, which is 80%, above the 0.50 rebound
            // fraction.
            pos.CurrentPrice = 99.6m;
            Assert.Equal(RecoveryAction.WatchRebound, engine.Evaluate(pos, state, mFallingBars(at3, 300), at3).Action);
            var at4 = t0.AddMinutes(60);
            // Falling back to 98.8 gives up 0.8 of the rebound, and this evaluation raises the
            // exit candidate.
            pos.CurrentPrice = 98.8m;
            Assert.Equal(RecoveryAction.RecommendExitCandidate, engine.Evaluate(pos, state, mFallingBars(at4, 300), at4).Action);
            var at5 = t0.AddMinutes(75);
            // The next bar at the same price returns to watching, so the candidate appears only
            // once.
            Assert.Equal(RecoveryAction.WatchRebound, engine.Evaluate(pos, state, mFallingBars(at5, 300), at5).Action);
        }
    }
}
