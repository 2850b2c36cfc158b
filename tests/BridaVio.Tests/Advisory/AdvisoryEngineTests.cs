using System;
using System.Collections.Generic;
using BridaVio.Advisory;
using GallaVia;
using Xunit;

namespace BridaVio.Tests.Advisory
{
    // One-shot futures analysis: TAdvisoryService.mGenerateAdvisory hands 4h regime, 15m
    // execution and 4h mid candles to TAdvisoryEngine.AnalyzeMultiTf.
    [Collection("AdvisorySignals")]
    public class AdvisoryEngineTests
    {
        // A climb of two up bars and one smaller down bar (RSI near 60), ending at vend on vlast.
        internal static List<TCandle> mCandles(int vcount, TimeSpan vtf, DateTime vend, decimal vlast, decimal vdrift)
        {
            var closes = new decimal[vcount + 1];
            closes[0] = 1m;
            for (int i = 1; i <= vcount; i++)
                closes[i] = closes[i - 1] * (i % 3 == 0 ? 1m - 1.4m * vdrift : 1m + vdrift);
            decimal scale = vlast / closes[vcount];
            var list = new List<TCandle>();
            for (int i = 1; i <= vcount; i++)
            {
                decimal open = closes[i - 1] * scale, close = closes[i] * scale;
                list.Add(new TCandle(vend.AddTicks(-vtf.Ticks * (vcount - i + 1)), open,
                    Math.Max(open, close) * 1.0005m, Math.Min(open, close) * 0.9995m, close, 100m));
            }
            return list;
        }

        [Fact]
        public void UptrendGivesALongWithStopBelowAndTargetsAboveEntry()
        {
            var end = new DateTime(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);
            var engine = new TAdvisoryEngine(TAdvisoryEngine.TBucketAdvisoryCalibrator.CreateDefault());

            TAdvisoryResult r = engine.AnalyzeMultiTf(
                symbol: "ADVTESTUSDT",
                regimeTimeframe: "4h", regimeCandles: mCandles(90, TimeSpan.FromHours(4), end, 100000m, 0.003m),
                execTimeframe: "15m", execCandles: mCandles(400, TimeSpan.FromMinutes(15), end, 100000m, 0.001m),
                midCandles: mCandles(60, TimeSpan.FromHours(4), end, 100000m, 0.003m),
                recentTrades: new List<TFuturesPositionRecord>(), includeOpenPositions: true, lookbackTrades: 30,
                btcTradeAmount: 1000m, btcTradePercent: 100m, modelType: TAdvisoryModelType.Normal, useTP2: true);

            Assert.True(r.Recommendation == "LONG", r.Recommendation + ": " + string.Join(" / ", r.Rationale));
            Assert.True(r.StopLoss < r.Entry, $"SL {r.StopLoss} entry {r.Entry}");
            Assert.True(r.Entry < r.TakeProfit1 && r.TakeProfit1 <= r.TakeProfit2, $"entry {r.Entry} TP1 {r.TakeProfit1} TP2 {r.TakeProfit2}");
            Assert.True(r.Confidence > 50);
        }

        // A bought unit sold again with its profit recorded (as TradeMapper hands the sells over)
        // reports that profit once.
        [Fact]
        public void RecordedSellProfitCountsOnceInThePnl()
        {
            var end = new DateTime(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);
            var engine = new TAdvisoryEngine(TAdvisoryEngine.TBucketAdvisoryCalibrator.CreateDefault());
            var trades = new List<TBotTrade>
            {
                new TBotTrade { Time = end.AddHours(-2), Side = TradeSide.Buy, Price = 100m, Quantity = 1m },
                new TBotTrade { Time = end.AddHours(-1), Side = TradeSide.Sell, Price = 120m, Quantity = 1m, PnL = 20m },
            };

            TAdvisoryResult r = engine.Analyze("ADVTESTUSDT", "1h", mCandles(250, TimeSpan.FromHours(1), end, 100m, 0.003m),
                trades, includeOpenPositions: true, lookbackTrades: 30, btcTradeAmount: 1000m, btcTradePercent: 100m,
                modelType: TAdvisoryModelType.Normal);

            Assert.Equal(20m, r.Pnl);
        }
    }
}
