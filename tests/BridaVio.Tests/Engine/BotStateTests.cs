/*
 * Runs in the serial Engine collection. Sets the controller's trading settings and saves its
 * running state with a symbol, then reads the state back as one tuple. It then saves a stopped
 * state without a licence key and checks that only the running flag changes.
 */
using System;
using GallaVia;
using Xunit;

namespace BridaVio.Tests.Engine
{
    /// <summary>
    /// This collection turns off parallel runs, because TestExchange changes the process
    /// environment and working folder.
    /// </summary>
    [Collection("Engine")]
    public class BotStateTests
    {
        // The trading configuration saved by the controller comes back on the next start.
        [Fact]
        public void RunningStateSavedByController_LoadsBack()
        {
            using (new TestExchange(100m))
            {
                var bot = EngineTestSetup.NewBot();
                bot.MaxAllowTradesPerDay = 7;
                bot.MaxCashInvestment = 2500m;
                bot.TradingStartDate = new DateTime(2026, 3, 1);
                bot.BuyThreshold = 70m;
                bot.SellThreshold = 30m;
                bot.LicenseyKey = "KEY-1";
                bot.EmailAdvisory = "advice@localhost";
                bot.PriceTracker.PositionSize = 150m;

                // Saves the running flag as true and the symbol as ETHUSDT, together with the
                // settings set above.
                bot.mSaveRunningState(true, "ETHUSDT");
                var state = TBotStateManager.mLoadRunningState();

                // Tuple order: running, symbol, position size, trades per day, max cash, start
                // date, buy threshold, sell threshold, licence key, advisory email.
                Assert.Equal((true, "ETHUSDT", 150m, 7, 2500m, new DateTime(2026, 3, 1), 70m, 30m, "KEY-1", "advice@localhost"), state);

                // Stopping keeps everything else, including the licence key when none is given.
                TBotStateManager.mSaveActualState(null, false);
                var stopped = TBotStateManager.mLoadRunningState();
                Assert.False(stopped.isRunning);
                // The null key passed to the stop leaves the saved key in place.
                Assert.Equal(state.licensekey, stopped.licensekey);
                Assert.Equal(state.MaxCash, stopped.MaxCash);
            }
        }
    }
}
