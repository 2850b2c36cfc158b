using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Binance.Net.Enums;
using GallaVia;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BridaVio.Tests.Engine
{
    [Collection("Engine")]
    public class SpotLevelTests
    {
        // The service tick buys a DCA level once the price has dropped its trigger percent
        // below the high and is turning up again, and sells against it after a rise.
        [Fact]
        public async Task DcaLevelBuysOnDrop_AndSellLevelSellsOnRise()
        {
            using (var exchange = new TestExchange(100m))
            {
                var bot = EngineTestSetup.NewBot();
                bot.mInitDefaultTriggers();
                bot.DCA.Levels = new List<TDcaLevel> { new TDcaLevel { TriggerPercent = 3m, AmountUSD = 100m } };
                bot.SellService.Levels = new List<TSellLevel>();
                bot.MaxCashInvestment = 1000m;
                bot.PriceTracker.CurrentBalance = 1000m;
                // The ticks the service loop saw before: a flat market, a dip to 90, a rebound.
                foreach (var p in Enumerable.Repeat(100m, 30).Concat(new[] { 98m, 95m, 92m, 90m, 90m, 91m, 93m, 95m }))
                    bot.PriceTracker.UpdateNew(p, bot.BuyThreshold, bot.SellThreshold, bot.CryptoPlatformCost);

                exchange.MoveTo(96m);
                var buy = await bot.mFullFillDCAV2(TestExchange.Symbol, false, 0m, 0, 1, 10);

                Assert.True(buy.Success);
                var level = bot.DCA.Levels.Single(l => l.Executed);
                Assert.Equal(96m, level.ExecutedPrice);
                decimal btcBought = SpotBalance(exchange, "BTC");
                Assert.True(btcBought > 0m);

                foreach (var p in new[] { 97m, 98m, 99m, 100m })
                    bot.PriceTracker.UpdateNew(p, bot.BuyThreshold, bot.SellThreshold, bot.CryptoPlatformCost);
                exchange.MoveTo(101m);
                var sell = await bot.mFullFillTakeProfitV2(TestExchange.Symbol, false, 0m, 1, 10);

                Assert.True(sell.success);
                Assert.True(bot.SellService.Levels.Single().Executed);
                Assert.True(SpotBalance(exchange, "BTC") < btcBought);
            }
        }

        // A DCA level that asks for more than the tracked cash buys no more than its amount,
        // even when the exchange holds far more USDT than the level asks for.
        [Fact]
        public async Task DcaLevelBuy_WithTrackedCashShort_BuysNoMoreThanTheLevelAmount()
        {
            using (var exchange = new TestExchange(100m))
            {
                var bot = EngineTestSetup.NewBot();
                bot.mInitDefaultTriggers();
                bot.DCA.Levels = new List<TDcaLevel> { new TDcaLevel { TriggerPercent = 3m, AmountUSD = 100m } };
                bot.SellService.Levels = new List<TSellLevel>();
                bot.MaxCashInvestment = 10000m;
                bot.PriceTracker.CurrentBalance = 50m;
                foreach (var p in Enumerable.Repeat(100m, 30).Concat(new[] { 98m, 95m, 92m, 90m, 90m, 91m, 93m, 95m }))
                    bot.PriceTracker.UpdateNew(p, bot.BuyThreshold, bot.SellThreshold, bot.CryptoPlatformCost);

                exchange.MoveTo(96m);
                var buy = await bot.mFullFillDCAV2(TestExchange.Symbol, false, 0m, 0, 1, 10);

                Assert.True(buy.Success);
                decimal spentUsdt = 10000m - SpotBalance(exchange, "USDT");
                Assert.InRange(spentUsdt, 90m, 101m);
            }
        }

        // With a position open and 1000 already spent against a 500 cap, a further DCA level
        // does not buy.
        [Fact]
        public async Task DcaLevel_WithPositionOpenAndSpendingPastTheCap_DoesNotBuy()
        {
            using (new TestExchange(100m))
            {
                var bot = EngineTestSetup.NewBot();
                bot.DCA.Levels = new List<TDcaLevel> { new TDcaLevel { EntryPrice = 100m, TriggerPercent = 3m, AmountUSD = 100m } };
                bot.MaxCashInvestment = 500m;
                bot.PriceTracker.CurrentBalance = 0m;
                bot.PriceTracker.PositionSize = 10m;
                bot.Trades.mAddTrade(1, true, DateTime.UtcNow.AddMinutes(-1), "Buy", "USDT", TestExchange.Symbol, 10m, 100m, 1000m, 0m, "USDT", "FILLED", 1000m, 0m, 0m, 1000m);

                var buy = await bot.mFullFillDCA(TestExchange.Symbol, true, 96m, DateTime.UtcNow.Ticks, 1, 0);

                Assert.False(buy.Success);
            }
        }

        // A fixed-USD take-profit of 110 at 110 sells 1 unit bought at an average of 100: its cost
        // basis is 100 dollars, so the profit is 10.
        [Fact]
        public async Task FixedUsdTakeProfit_CostBasisIsTheSoldQuantityAtTheAverageBuyPrice()
        {
            using (new TestExchange(100m))
            {
                var bot = EngineTestSetup.NewBot();
                bot.SellService.Levels = new List<TSellLevel> { new TSellLevel { EntryPrice = 100m, TriggerPercent = 5m, AmountUSD = 110m } };
                bot.Trades.LastTradeStats.AvgBuyPrice = 100m;
                bot.Trades.LastTradeStats.TotalQuantity = 2m;
                bot.PriceTracker.PositionSize = 2m;

                var sell = await bot.mFullFillTakeProfit(TestExchange.Symbol, true, 110m, 1, 0);

                Assert.Equal((true, 1m, 100m), (sell.Success, sell.Quantity, sell.CostBasis));
            }
        }

        // A back-test sell on a portion-only level: half of 2 units at 110 pays 110 and leaves
        // 1 unit with 100 invested.
        [Fact]
        public void BackTestPortionSell_ReducesTheHoldingsItIsPaidFor()
        {
            using (new TestExchange(100m))
            {
                var bot = EngineTestSetup.NewBot();
                bot.SellService.Levels = new List<TSellLevel> { new TSellLevel { EntryPrice = 100m, TriggerPercent = 5m, Portion = 50m } };
                decimal cash = 0m, cumInvested = 200m, invested = 200m, quantity = 2m, average = 100m, profit = 0m;

                Assert.True(bot.mFullFillTakeProfitBackTesting(bot.Trades, ref cash, ref cumInvested, TestExchange.Symbol, 110m,
                    ref invested, ref quantity, ref average, ref profit));

                Assert.Equal((110m, 1m, 100m, 10m), (cash, quantity, invested, profit));
            }
        }

        // On a peak reset the buy-level builders ask for a sell level without a buy level; an
        // existing sell level does not keep the new one from being added.
        [Fact]
        public async Task PeakResetSellLevel_WithoutBuyLevel_IsAddedBesideAnExistingOne()
        {
            using (new TestExchange(100m))
            {
                var bot = EngineTestSetup.NewBot();
                bot.PriceTracker.PositionSize = 1m;
                bot.SellService.Levels = new List<TSellLevel> { new TSellLevel { EntryPrice = 90m, TriggerPercent = 3m, Portion = 100m } };
                var sellV2 = new TSellServiceV2(0m, bot.SellService.Levels, bot);
                var add = typeof(TBotController).GetMethod("mTryAddSellLevelAsync", BindingFlags.Instance | BindingFlags.NonPublic);

                await (Task)add.Invoke(bot, new object[] { null, 100m, 1.5m, 1m, false, true, TestExchange.Symbol, sellV2 });

                Assert.Equal(2, bot.SellService.Levels.Count);
            }
        }

        // The form's start builds the controller and then loads its levels (Form1_Shown →
        // mLoadAllLevels); FrmCrypro cannot be built under Mono, so both run on an uninitialized form.
        // The first start has no level files and saves the defaults; the next one loads the saved levels.
        [Fact]
        public void FormStart_LoadsTheSavedLevels()
        {
            using (new TestExchange(100m))
            {
                var form = (FrmCrypro)FormatterServices.GetUninitializedObject(typeof(FrmCrypro));
                GC.SuppressFinalize(form);
                TBotController Start()
                {
                    var bot = EngineTestSetup.NewBot();
                    typeof(FrmCrypro).GetField("_botCtrl", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, bot);
                    typeof(FrmCrypro).GetMethod("mLoadAllLevels", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                    return bot;
                }

                Start();
                var saved = LevelStorage.mLoadDcaSell();
                Assert.Equal(1.5m, saved.DcaLevels.Single().TriggerPercent);
                saved.LastHigh = 120m;
                saved.DcaLevels[0].TriggerPercent = 4m;
                LevelStorage.mSaveDcaSell(saved);

                var next = Start();
                var binding = (BindingList<TDcaLevel>)typeof(FrmCrypro).GetField("dcaBinding", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                Assert.Equal((120m, 4m, 4m), (next.DCA.LastHigh, next.DCA.Levels.Single().TriggerPercent, binding.Single().TriggerPercent));
            }
        }

        // The back-test saves its hourly klines under the bare name binanceklines_months{N}.csv,
        // so in the working folder (the program's, like the level files), and a later run without
        // the exchange reads the same candles back; a later save under that name replaces the file.
        [Fact]
        public async Task BackTestKlines_ExportThenImport()
        {
            using (var exchange = new TestExchange(100m, 300))
            {
                var bot = EngineTestSetup.NewBot();
                var klines = await bot.mGetHistoricalKlinesAsync(TestExchange.Symbol, KlineInterval.OneHour, DateTime.UtcNow.AddHours(-3), DateTime.UtcNow, 1500);

                bot.mExportKlinesToCsv(klines, "binanceklines_months3.csv");
                var read = await bot.mImportKlinesFromCsv("binanceklines_months3.csv");
                bot.mExportKlinesToCsv(read.Take(1).ToList(), "binanceklines_months3.csv");

                Assert.True(File.Exists(Path.Combine(exchange.Folder, "binanceklines_months3.csv")));
                Assert.NotEmpty(klines);
                Assert.Equal(klines.Select(k => (k.OpenTime, k.ClosePrice)), read.Select(k => (k.OpenTime, k.ClosePrice)));
                Assert.Single(await bot.mImportKlinesFromCsv("binanceklines_months3.csv"));
            }
        }

        // The price tracker's trailing stop, armed past the profit target, sits the snapshot's
        // ATR percent (times 2.4) below the price, and a position bought after the stop's position
        // was sold starts without it.
        [Fact]
        public void TrailingStop_IsAtrPercentBelowThePrice_AndDoesNotCarryToTheNextPosition()
        {
            var tracker = new TPriceTracker { CurrentBalance = 1000000000m };
            var market = new BridaVio.Advisory.TMarketStateEvaluator.MarketSnapshot { ATR_Pct = 1m };
            foreach (var p in Enumerable.Repeat(40000m, 30))
                tracker.UpdateNew(p, 50m, 50m, 0.1m, market);

            tracker.PositionSize = 1m;
            tracker.LastBuyPrice = 40000m;
            // 44,000 arms the stop at 44,000 - 2.4 % = 42,944; a dip of 10 does not reach it.
            tracker.UpdateNew(44000m, 50m, 50m, 0.1m, market);
            Assert.False(tracker.UpdateNew(43990m, 50m, 50m, 0.1m, market).sell);
            Assert.True(tracker.UpdateNew(42900m, 50m, 50m, 0.1m, market).sell);

            // Sold; the next position is bought at 40,000, below the old stop.
            tracker.PositionSize = 0m;
            tracker.UpdateNew(42900m, 50m, 50m, 0.1m, market);
            tracker.PositionSize = 1m;
            tracker.LastBuyPrice = 40000m;
            Assert.False(tracker.UpdateNew(40000m, 50m, 50m, 0.1m, market).sell);
        }

        // A flat market (the last 14 moves all zero, so no ATR) gives the three-argument update
        // no buy and no sell.
        [Fact]
        public void ThreeArgumentUpdate_OnAFlatMarket_GivesNoSignal()
        {
            var tracker = new TPriceTracker { CurrentBalance = 1000m };
            foreach (var p in Enumerable.Repeat(40000m, 29))
                tracker.UpdateNew(p, 50m, 50m);

            var r = tracker.UpdateNew(40000m, 50m, 50m);
            Assert.Equal((false, false, 0m), (r.buy, r.sell, r.volatility));
        }

        // The spot statistics: buying 2 for 200 and selling 1 for 110 with 1 still held at 105
        // gives a final PnL of 110 - 200 + 105 = 15; the sale's profit is inside its value.
        [Fact]
        public async Task TradeStats_FinalPnlCountsTheRealisedProfitOnce()
        {
            using (new TestExchange(105m))
            {
                var bot = EngineTestSetup.NewBot();
                bot.mInitDefaultTriggers();
                bot.Trades.mAddTrade(1, true, DateTime.UtcNow.AddMinutes(-2), "Buy", "USDT", TestExchange.Symbol, 2m, 100m, 200m, 0m, "USDT", "FILLED", 200m, 0m, 800m, 1000m);
                bot.Trades.mAddTrade(2, true, DateTime.UtcNow.AddMinutes(-1), "Sell", TestExchange.Symbol, "USDT", 1m, 110m, 110m, 0m, "USDT", "FILLED", 90m, 0m, 910m, 1000m);

                var stats = await bot.Trades.mGetTradeStatsExtended(TestExchange.Symbol, bot, false);

                Assert.Equal(10m, stats.RealizedPnL);
                Assert.Equal(15m, stats.FinalPnL);
            }
        }

        private static decimal SpotBalance(TestExchange exchange, string asset)
        {
            var state = JObject.Parse(File.ReadAllText(Path.Combine(exchange.Folder, "state.json")));
            return (decimal?)state["SpotBalances"]?[asset]?["Free"] ?? 0m;
        }
    }
}
