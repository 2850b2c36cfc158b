using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Binance.Net.Enums;
using GallaVia;
using Xunit;

namespace BridaVio.Tests.Engine
{
    [Collection("Engine")]
    public class FuturesTpSlTests
    {
        // A long opened with TP/SL on the exchange is found closed once the price runs
        // through TP, and the tracker books it as a take-profit with its PnL.
        [Fact]
        public async Task LongOpenedWithTpSl_IsRecordedClosedAtTakeProfit_ThenTheSymbolOpensAndClosesAgain()
        {
            using (var exchange = new TestExchange(100m))
            {
                var bot = EngineTestSetup.NewBot();

                var open = await bot.mOpenFuturesTPSL(TestExchange.Symbol, true, 5, 1m, 110m, 90m);
                Assert.True(open.Success, open.Message);
                Assert.False(await bot.mCheckFuturesTpSlClosuresAsync());

                exchange.MoveTo(111m);
                Assert.True(await bot.mCheckFuturesTpSlClosuresAsync());

                var record = bot.FuturesTracker.Positions.Single();
                Assert.False(record.IsOpen);
                Assert.Equal(TFuturesExitReason.TakeProfit, record.ExitReason);
                Assert.InRange(record.ExitPrice.Value, 110m, 110.02m);
                Assert.InRange(record.RealizedPnl.Value, 10m, 10.02m);

                // The finished TP/SL stay in the exchange's history; the next open and its close
                // still go through and leave no active conditional order behind.
                var again = await bot.mOpenFuturesTPSL(TestExchange.Symbol, true, 5, 1m, 120m, 100m);
                Assert.True(again.Success, again.Message);
                Assert.True(await bot.ClosePositionAndCleanupAsync(TestExchange.Symbol, true));
                var left = await new TBinanceService("test-key", "test-secret", false).GetFutureConditionalOrdersAsync(TestExchange.Symbol);
                Assert.DoesNotContain(left.Data, o => o.Status == AlgoOrderStatus.New);
            }
        }

        // A sync narrowed to one symbol rebuilds that symbol's record from the exchange and keeps
        // the records of the other symbols.
        [Fact]
        public async Task SyncForOneSymbol_KeepsTheOtherSymbolsRecords()
        {
            using (new TestExchange(100m))
            {
                var bot = EngineTestSetup.NewBot();
                File.Delete(Path.Combine(AppContext.BaseDirectory, "futures_positions.json"));
                Assert.True((await bot.mOpenFuturesTPSL(TestExchange.Symbol, true, 5, 1m, 110m, 90m)).Success);
                bot.FuturesTracker.mRecordEntry("ETHUSDT", false, 2000m, 1m, 5, null, null, null, null, null);

                await bot.SyncFuturesPositionsFromExchangeAsyncOldNew(TestExchange.Symbol);

                Assert.Equal(new[] { "BTCUSDT", "ETHUSDT" }, bot.FuturesTracker.Positions.Select(p => p.Symbol).OrderBy(s => s));
            }
        }

        // A scale-in of no more than two steps already meets the fill tolerance: the position grows
        // by the requested quantity, no part of the limit order stays open to fill later, and the
        // stop-loss covers the whole position.
        [Fact]
        public async Task SmallScaleIn_AddsItsQuantityOnce_AndTheStopLossCoversThePosition()
        {
            using (var exchange = new TestExchange(100000m))
            {
                var bot = EngineTestSetup.NewBot();

                var open = await bot.mOpenFuturesTPSL(TestExchange.Symbol, true, 5, 0.01m, 110000m, 90000m);
                Assert.True(open.Success, open.Message);

                var record = bot.FuturesTracker.Positions.Single();
                var add = await bot.mScaleInFuturesTPSL(record.Id, TestExchange.Symbol, true, 5, 0.0002m, 110000m, 90000m);
                Assert.True(add.Success, add.Message);

                exchange.MoveTo(99900m);
                var service = new TBinanceService("test-key", "test-secret", false);
                var position = await service.GetCurrentPositionAsync(TestExchange.Symbol);
                Assert.Equal(0.0102m, position.quantity);

                var orders = await service.GetFutureConditionalOrdersAsync(TestExchange.Symbol);
                Assert.Contains(orders.Data, o => o.Status == AlgoOrderStatus.New
                    && o.Type == FuturesOrderType.StopMarket && o.Quantity == position.quantity);
            }
        }

        // In hedge mode a stop-loss above a long's entry is refused, and the emergency close that
        // follows refuses hedge mode too: the result says the position may still be open.
        [Fact]
        public async Task OpenWhoseStopLossAndEmergencyCloseFail_ReportsThePositionMayStillBeOpen()
        {
            using (var exchange = new TestExchange(100m))
            {
                File.WriteAllText(Path.Combine(exchange.Folder, "state.json"), "{\"FuturesWalletBalance\":10000,\"HedgeMode\":true}");
                var service = new TBinanceService("test-key", "test-secret", false);

                var open = await service.mOpenMarketAsync(TestExchange.Symbol, true, 1m, 5, 110m, 105m);

                Assert.False(open.Success);
                Assert.NotEqual(0m, (await service.GetCurrentPositionAsync(TestExchange.Symbol)).quantity);
                Assert.Contains("may still be open", open.Error);
            }
        }
    }
}
