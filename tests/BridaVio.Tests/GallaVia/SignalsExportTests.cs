using System;
using System.IO;
using System.Linq;
using BridaVio.Advisory;
using Xunit;

namespace BridaVio.Tests.GallaVia
{
    // TAdvisorySignalTracker keeps one static list, shared with the advisory tests.
    [Collection("AdvisorySignals")]
    public class SignalsExportTests
    {
        // A14: btnFutureExport writes the signals of the chosen window, one row each, with values
        // holding a comma quoted.
        [Fact]
        public void ExportSignalsToCsv_WritesTheSignalsOfTheWindow()
        {
            TAdvisorySignalTracker.mRemoveSignals(TAdvisorySignalTracker.mGetAllSignals().Select(s => s.Id).ToList());
            TAdvisoryResult Advice() => new TAdvisoryResult
            {
                Symbol = "CSVUSDT", RegimeTimeframe = "15m", Recommendation = "LONG", Confidence = 80,
                Entry = 100m, StopLoss = 95m, TakeProfit1 = 105m, TakeProfit2 = 110m
            };
            var lRecent = TAdvisorySignalTracker.mRegisterSignal(Advice());
            lRecent.ExecutionSkippedReason = "cooldown, spacing";
            var lOld = TAdvisorySignalTracker.mRegisterSignal(Advice());
            lOld.CreatedAt = DateTime.UtcNow.AddHours(-30);

            string lFile = Path.Combine(Path.GetTempPath(), "gallavia-signals-" + Guid.NewGuid().ToString("N") + ".csv");
            TAdvisorySignalTracker.mExportSignalsToCsv(lFile, 24);
            TAdvisorySignalTracker.mRemoveSignals(new[] { lRecent.Id, lOld.Id });

            var lLines = File.ReadAllLines(lFile);
            Assert.Equal(2, lLines.Length);
            Assert.StartsWith("Id,OrderId,CreatedAt,Symbol,Timeframe,Direction,", lLines[0]);
            Assert.StartsWith(lRecent.Id + ",", lLines[1]);
            Assert.Contains(",CSVUSDT,15m,", lLines[1]);
            Assert.Contains(",\"cooldown, spacing\",", lLines[1]);
        }
    }
}
