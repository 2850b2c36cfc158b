using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GallaVia;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BridaVio.Tests.Engine
{
    [Collection("Engine")]
    public class SpotLevelTests
    {
        // A1: the service tick buys a DCA level once the price has dropped its trigger percent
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

        private static decimal SpotBalance(TestExchange exchange, string asset)
        {
            var state = JObject.Parse(File.ReadAllText(Path.Combine(exchange.Folder, "state.json")));
            return (decimal?)state["SpotBalances"]?[asset]?["Free"] ?? 0m;
        }
    }
}
