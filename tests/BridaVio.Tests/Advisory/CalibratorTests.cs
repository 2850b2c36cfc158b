/*
 * Checks that the bucket calibrator fitted from closed signals returns a band's own win rate when
 * that band holds enough signals, and the win rate over all signals when it does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaVio.Advisory;
using Xunit;

namespace BridaVio.Tests.Advisory
{
    // The bucket calibrator TAdvisoryService fits from the last week's signals and hands to the engine.
    public class CalibratorTests
    {
        /// <summary>
        /// Every signal is closed now and differs only in confidence and outcome.
        /// </summary>
        private static TAdvisorySignal mClosed(int vconfidence, bool vwin) => new TAdvisorySignal
        {
            Symbol = "BTCUSDT", Timeframe = "4h", Direction = "Long", Confidence = vconfidence,
            ClosedAt = DateTime.UtcNow, Status = TAdvisorySignalStatus.Closed,
            Outcome = vwin ? TAdvisorySignalOutcome.Win : TAdvisorySignalOutcome.Loss
        };

        [Fact]
        public void BandWithEnoughSignalsTakesItsOwnWinRateThinBandTakesTheOverallRate()
        {
            // 40 signals scored 85 (30 wins) and 10 losing signals scored 30: overall 30/50 = 60%.
            var signals = Enumerable.Range(0, 40).Select(i => mClosed(85, i < 30))
                .Concat(Enumerable.Range(0, 10).Select(i => mClosed(30, false)))
                .ToList();

            // The 40 signals at 85 reach minSignalsPerBucket 30; the 10 at 30 do not.
            var cal = TAdvisoryEngine.TBucketAdvisoryCalibrator.CreateFromSignals(signals, bucketSize: 20, minSignalsPerBucket: 30);

            // 30 wins out of 40 gives 75.
            Assert.Equal(75, cal.GetCalibratedConfidence(85, "LONG", "4h"));
            // That band has only 10 signals, so the overall 60 is used.
            Assert.Equal(60, cal.GetCalibratedConfidence(30, "LONG", "4h"));
        }
    }
}
