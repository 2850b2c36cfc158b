/*
 * Checks that advisory signals are registered from advice, judged against a later price, written
 * to the signal file, read back and summarised. Signals live in one static list shared by the
 * whole test run, so the test clears its own symbol first and uses Ids to pick out its two
 * signals. Clearing the list and then loading from disk shows that the evaluation's result, not
 * just the memory, survives.
 */
using System;
using System.IO;
using System.Linq;
using BridaVio.Advisory;
using Xunit;

namespace BridaVio.Tests.Advisory
{
    // TAdvisorySignalTracker keeps one static list and advisory_signals.json next to the program.
    [Collection("AdvisorySignals")]
    public class SignalTrackerTests
    {
        /// <summary>
        /// Every advice has entry 100 on symbol TSTUSDT. The long uses stop 95, TP1 105 and TP2
        /// 110. The short uses stop 105, TP1 95 and TP2 90. A price of 111 therefore lies past
        /// every long target and past the short's stop.
        /// </summary>
        private static TAdvisoryResult mAdvice(string vrec, decimal vsl, decimal vtp1, decimal vtp2, int vconfidence) => new TAdvisoryResult
        {
            Symbol = "TSTUSDT", Timeframe = "15m", RegimeTimeframe = "4h", Recommendation = vrec, Confidence = vconfidence,
            Entry = 100m, StopLoss = vsl, TakeProfit1 = vtp1, TakeProfit2 = vtp2,
            GateEvaluated = true, GatePass = true, ExecutedOnBinance = true
        };

        [Fact]
        public void SignalsAreEvaluatedSavedLoadedAndSummarised()
        {
            // Drops TSTUSDT signals left by an earlier run or test, so the counts in the summary
            // below see only this test's two.
            TAdvisorySignalTracker.mRemoveSignals(TAdvisorySignalTracker.mGetAllSignals().Where(s => s.Symbol == "TSTUSDT").Select(s => s.Id).ToList());

            var longSig = TAdvisorySignalTracker.mRegisterSignal(mAdvice("LONG", 95m, 105m, 110m, 70));
            var shortSig = TAdvisorySignalTracker.mRegisterSignal(mAdvice("SHORT", 105m, 95m, 90m, 90));
            Assert.Equal(70m, longSig.PredictWin);
            // The short's expected value is not its confidence of 90, which pins how direction
            // enters PredictWin.
            Assert.Equal(10m, shortSig.PredictWin);

            // 111 is past the long's TP2 and the short's stop.
            TAdvisorySignalTracker.mEvaluateSignals("TSTUSDT", 111m);

            // Forget the in-memory list, then read the file written by the evaluation.
            TAdvisorySignalTracker.mRemoveSignals(new[] { longSig.Id, shortSig.Id });
            Assert.DoesNotContain(TAdvisorySignalTracker.mGetAllSignals(), s => s.Symbol == "TSTUSDT");
            Assert.True(File.Exists(TAdvisorySignalTracker.SignalPath));
            TAdvisorySignalTracker.mLoadFromDisk(false);

            var loaded = TAdvisorySignalTracker.mGetAllSignals();
            Assert.Equal("TP2", loaded.Single(s => s.Id == longSig.Id).HitLevel);
            Assert.Equal(TAdvisorySignalOutcome.Loss, loaded.Single(s => s.Id == shortSig.Id).Outcome);

            // The one-hour window takes in both signals just registered.
            var sum = TAdvisorySignalTracker.mGetSummary(TimeSpan.FromHours(1));
            Assert.Equal(2, sum.TotalSignals);
            Assert.Equal(1, sum.Wins);
            Assert.Equal(1, sum.Losses);
            Assert.Equal(50m, sum.OverallAccuracyPct);
            // The same 1-of-2 accuracy is expected as 50 in the percent field and 0.5 in the Bin
            // field.
            Assert.Equal(0.5m, sum.OverallAccuracyBinPct);
            Assert.Equal(new[] { "Long", "Short" }, sum.Directions.Select(d => d.Direction).OrderBy(d => d));
        }
    }
}
