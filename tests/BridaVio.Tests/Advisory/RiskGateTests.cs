/*
 * Builds the pre-order risk gate on a synthetic 15m candle feed and checks its decisions. It holds
 * a long after an exhausted rise on normal volume, allows a long in a flat market, and returns
 * Error for a long whose stop is above its entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Advisory;
using BridaVio.Risk;
using Xunit;

namespace BridaVio.Tests.Advisory
{
    // The pre-order risk gate as TAdvisoryService builds it (candle cache provider, logger,
    // settings); the controller's 15m fetch is played by a delegate.
    public class RiskGateTests
    {
        /// <summary>
        /// vprice(from, i) gives the price at the i-th 15-minute boundary after the requested
        /// start, and vlog collects every log message.
        /// </summary>
        private static RenlevexPreOrderRiskGate mBuildGate(Func<DateTime, int, decimal> vprice, List<string> vlog)
        {
            // The first fetch delegate always returns no candles, so only the 15m fetch supplies
            // data.
            var provider = new RenlevexFuturesCandleProvider(
                (s, tf, n, r, b) => Task.FromResult(new List<TCandle>()),
                (s, from, to, ct) =>
                {
                    var list = new List<FuturesCandle>();
                    // count is the number of whole 15-minute steps from from to to.
                    int count = (int)((to - from).TotalMinutes / 15);
                    for (int i = 0; i < count; i++)
                    {
                        // Candle i runs from boundary i to boundary i+1, so each close is the next
                        // open. The fixed volume of 10 makes relative volume exactly 1.0.
                        decimal open = vprice(from, i), close = vprice(from, i + 1);
                        list.Add(new FuturesCandle { OpenTimeUtc = from.AddMinutes(15 * i), Open = open, Close = close,
                            High = Math.Max(open, close), Low = Math.Min(open, close), BaseVolume = 10m });
                    }
                    return Task.FromResult<IReadOnlyList<FuturesCandle>>(list);
                });
            // Info, warning and error messages all go into vlog, and the exception object is
            // dropped.
            var logger = new RenlevexRiskGateLogger(vlog.Add, vlog.Add, (m, ex) => vlog.Add(m));
            return new RenlevexPreOrderRiskGate(provider, logger, new RiskGateSettings());
        }

        private static NewEntryRiskRequest mLongRequest(decimal ventry, decimal vstop) => new NewEntryRiskRequest
        {
            Symbol = "BTCUSDT", Direction = TradeDirection.Long, ProposedEntryPrice = ventry,
            HardStopPrice = vstop, DecisionTimeUtc = DateTime.UtcNow, CorrelationId = "t1"
        };

        [Fact]
        public async Task LongAfterExhaustedRiseOnNormalVolumeIsHeld()
        {
            // Seven flat baseline days at 100, then a steady 6% rise over the last 24 hours; with a
            // 5% stop E = 0.06 / 0.05 = 1.2 >= 0.8 and relative volume 1.0 < 2.0.
            var log = new List<string>();
            // 672 is 7 days of 96 bars each. After that the price climbs 6 over the next 96 bars,
            // reaching 106 at i = 768.
            var gate = mBuildGate((from, i) => i <= 672 ? 100m : 100m + 6m * (i - 672) / 96m, log);

            // 100.7 is 106 × 0.95, a stop 5% below the entry.
            RiskGateResult r = await gate.EvaluateAsync(mLongRequest(106m, 100.7m), CancellationToken.None);

            Assert.Equal(EntryRiskDecision.Hold, r.Decision);
            Assert.True(r.BlockOrder);
            // E is rounded to two places before comparing.
            Assert.Equal(1.2m, Math.Round(r.E.Value, 2));
            Assert.Equal(1.0m, r.RelativeVolume);
            // The gate logs the block under the ENTRY_BLOCKED_E tag.
            Assert.Contains(log, l => l.Contains("ENTRY_BLOCKED_E"));
        }

        [Fact]
        public async Task FlatMarketIsAllowedAndStopOnWrongSideIsAnError()
        {
            // The price alternates between 100 and 101 every bar, so there is no sustained move.
            var gate = mBuildGate((from, i) => 100m + (i % 2), new List<string>());

            // A stop of 95 lies below the long entry, which is valid. A stop of 105 lies above it,
            // on the wrong side.
            RiskGateResult ok = await gate.EvaluateAsync(mLongRequest(100m, 95m), CancellationToken.None);
            RiskGateResult bad = await gate.EvaluateAsync(mLongRequest(100m, 105m), CancellationToken.None);

            Assert.Equal(EntryRiskDecision.Allow, ok.Decision);
            Assert.False(ok.BlockOrder);
            Assert.Equal(EntryRiskDecision.Error, bad.Decision);
            // The Error decision also blocks the order.
            Assert.True(bad.BlockOrder);
        }
    }
}
