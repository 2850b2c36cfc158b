/*
 * Trains the logit model on closed long signals, saves it to a zip file, loads it into a scorer
 * and checks that it ranks winners above losers. A second test checks that training refuses too
 * few samples or a single outcome class and writes no file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BridaVio.Advisory;
using Xunit;

namespace BridaVio.Tests.Advisory
{
    // The ML logit model behind TAdvisorySignalTracker.TrainFuturesModel and the scorer used by
    // the ML evaluation and replay.
    public class LogitModelTests
    {
        // Closed long signals: high raw scores closed above entry (wins), low ones below (losses).
        private static TAdvisorySignal mSignal(int vscore, bool vwin, int vi) => new TAdvisorySignal
        {
            Symbol = "BTCUSDT", Timeframe = vi % 2 == 0 ? "15m" : "1h", Direction = "Long",
            CreatedAt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddHours(vi * 5),
            ClosedAt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddHours(vi * 5 + 2),
            RawScore = vscore, Confidence = vscore, Entry = 100m, StopLoss = 98m, TakeProfit1 = 103m,
            ClosePrice = vwin ? 103m : 98m,
            Advisory = new TAdvisoryResult { Atr = 1m + vi % 3, Rsi = 40m + vscore / 5m }
        };

        [Fact]
        public void TrainsOnSignalsSavesLoadsAndScoresHigherForWinningProfile()
        {
            // A fixed seed keeps the scores the same on every run.
            var rnd = new Random(7);
            var signals = new List<TAdvisorySignal>();
            for (int i = 0; i < 80; i++)
            {
                // Indices 0 and 1 of every four are wins, so the 80 signals split into 40 wins and
                // 40 losses.
                bool win = i % 4 < 2;
                // Next(25) returns 0 to 24, so wins score 70 to 94 and losses 20 to 44, and the
                // two ranges never overlap.
                signals.Add(mSignal(win ? 70 + rnd.Next(25) : 20 + rnd.Next(25), win, i));
            }
            // A unique file name keeps runs from colliding, and the finally block removes the
            // file.
            string path = Path.Combine(Path.GetTempPath(), "bridavio_logit_test_" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                // 80 samples clear the 40-sample minimum.
                TFuturesLogitTrainer.TrainAndSave(signals, path, minSamples: 40);
                Assert.True(File.Exists(path));

                using (var scorer = new TFuturesLogitScorer(path))
                {
                    // Score 90 lies in the winning range and 25 in the losing range, and both use
                    // the same index, so they have the same timeframe and Atr.
                    var high = scorer.mScore(mSignal(90, true, 1));
                    var low = scorer.mScore(mSignal(25, false, 1));
                    Assert.True(high.predicted, "high pWin " + high.prob);
                    Assert.False(low.predicted, "low pWin " + low.prob);
                    // A score of 95 must get a larger risk multiplier than a score of 20. The out
                    // reason is not used.
                    Assert.True(scorer.nGetMLRiskMultiplier(mSignal(95, true, 2), out _) > scorer.nGetMLRiskMultiplier(mSignal(20, false, 2), out _));
                }
            }
            finally
            {
                if (File.Exists(path)) File.Delete(path);
            }
        }

        [Fact]
        public void TrainingRefusesTooFewSamplesAndSingleClassData()
        {
            var allWins = new List<TAdvisorySignal>();
            for (int i = 0; i < 50; i++) allWins.Add(mSignal(80, true, i));
            // A fixed name is enough here because neither call may write the file.
            string path = Path.Combine(Path.GetTempPath(), "bridavio_logit_refused.zip");

            // 50 samples are below the minimum of 300.
            Assert.Throws<InvalidOperationException>(() => TFuturesLogitTrainer.TrainAndSave(allWins, path, minSamples: 300));
            // 50 samples clear 40, but every signal is a win, so there is only one class.
            Assert.Throws<InvalidOperationException>(() => TFuturesLogitTrainer.TrainAndSave(allWins, path, minSamples: 40));
            Assert.False(File.Exists(path));
        }
    }
}
