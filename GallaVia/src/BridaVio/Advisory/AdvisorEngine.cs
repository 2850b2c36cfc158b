/*
 * Turns a candle series and a bot's trade history into a long, short or no-trade advisory with
 * stop and target prices and their money and percent outcomes. AnalyzeOldNew computes EMA50,
 * EMA200, RSI14, ATR14 and MACD over all closes and reads their last values. It adds those
 * readings into a 0–100 score, gates the direction on that score and on EMA alignment, and places
 * exits at ATR multiples that TMarketStateEvaluator's state can widen or shrink. Trade history
 * enters twice: a FIFO win fraction nudges the score, and an average-cost PnL and win percentage
 * are reported. The indicator helpers return lists aligned index for index with their input.
 */
using GallaVia;
using global::Advisory;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaVio.Advisory
{
    /// <summary>
    /// Holds no fields, so each call depends only on its arguments and on what the evaluator,
    /// analyzer and tracker it calls return.
    /// </summary>
    public class AdvisorEngine
    {
        /// <summary>
        /// Replays trades in time order against one averaged long position. The result starts from
        /// the sum of the trades' recorded PnL values and adds the realized PnL from that replay
        /// for sells with no recorded PnL, plus unrealized PnL on whatever is still open. Example:
        /// buy 1 at 100 and buy 1 at 110 give a cost of 105 on 2 units; selling 1 at 120 adds 15;
        /// with the current price at 100, the remaining unit adds −5.
        /// </summary>
        private static (decimal totalPnL, decimal winRate) mComputePnLLookback(IEnumerable<TBotTrade> trades, decimal currentPrice)
        {
            if (trades == null || !trades.Any())
                return (0m, 0m);

            decimal realizedPnl = trades.Sum(t => t.PnL.GetValueOrDefault());

            // Track open position (long, average cost)
            decimal openQty = 0;
            decimal costBasis = 0;

            // Sorting by time matters because the average cost depends on the order in which buys
            // and sells arrive.
            foreach (var t in trades.OrderBy(x => x.Time))
            {
                if (t.Side == TradeSide.Buy)
                {
                    // Blends the new fill into a quantity-weighted average cost, so 1 unit at 100
                    // plus 1 unit at 110 gives 105.
                    costBasis = (costBasis * openQty + t.Price * t.Quantity) / (openQty + t.Quantity);
                    openQty += t.Quantity;
                }
                else if (t.Side == TradeSide.Sell && openQty > 0)
                {
                    // Sells only close what is held: any excess sell quantity is ignored, and
                    // sells with no open quantity are skipped entirely, so no short position is
                    // tracked.
                    var qtySold = Math.Min(openQty, t.Quantity);
                    var pnl = (t.Price - costBasis) * qtySold;
                    if (t.PnL == null) realizedPnl += pnl;
                    openQty -= qtySold;

                    // Once the position is flat, the cost basis is reset so that the next buy
                    // starts a fresh average.
                    if (openQty <= 0)
                    {
                        openQty = 0;
                        costBasis = 0;
                    }
                }
            }

            // Add unrealized PnL if open position exists
            decimal unrealizedPnL = 0;
            if (openQty > 0)
            {
                unrealizedPnL = (currentPrice - costBasis) * openQty;
            }

            // Win rate
            int total = trades.Count();
            // A trade whose PnL is null counts toward the total but never as a win.
            int wins = trades.Count(t => t.PnL.GetValueOrDefault() > 0);
            // Unlike ComputeWinRateFIFO, this is a percentage from 0 to 100; for example, 3 wins
            // out of 8 trades give 37.5.
            decimal winRate = total > 0 ? (decimal)wins / total * 100m : 0;

            return (realizedPnl + unrealizedPnL, winRate);
        }

        /// <summary>
        /// Volume-weighted typical price over the last period candles, or over all of them if there
        /// are fewer. Example: typical 100 with volume 1 and typical 110 with volume 3 give 430 / 4
        /// = 107.5.
        /// </summary>
        public decimal mComputeVWAP(IList<TCandle> candles, int period = 50)
        {
            if (candles == null || candles.Count == 0)
                return 0m;

            var recentCandles = candles
                .Skip(Math.Max(0, candles.Count - period))
                .ToList();

            decimal cumulativePV = 0m;
            decimal cumulativeVolume = 0m;

            foreach (var c in recentCandles)
            {
                var typicalPrice = (c.High + c.Low + c.Close) / 3m; // typical price
                cumulativePV += typicalPrice * (decimal)c.Volume;
                cumulativeVolume += (decimal)c.Volume;
            }

            // If every candle in the window has zero volume, there is no weight to divide by, so
            // the last close is returned instead.
            return cumulativeVolume > 0 ? cumulativePV / cumulativeVolume : recentCandles.Last().Close;
        }

        // Compute volatility (standard deviation) from candle closes
        public decimal mComputeVolatility(IList<TCandle> candles, int lookback = 20)
        {
            // Returns the sample standard deviation, in percent, of the close-to-close changes
            // over the last lookback closes.
            if (candles == null || candles.Count < 2)
                return 0m;

            var recent = candles
                .Skip(Math.Max(0, candles.Count - lookback))
                .Select(c => c.Close)
                .ToList();

            // Percentage change for each period
            var pctChanges = new List<decimal>();
            for (int i = 1; i < recent.Count; i++)
            {
                decimal prev = recent[i - 1];
                decimal curr = recent[i];
                decimal pct = (curr - prev) / prev * 100m; // as percentage
                pctChanges.Add(pct);
            }

            if (pctChanges.Count < 2)
                return 0m;

            // Standard deviation of percentage changes
            decimal mean = pctChanges.Average();
            // Divides by count − 1 (sample form). Example: closes 100, 102 and 101 give changes of
            // 2% and −0.98%, with a mean of 0.51. The squared deviations sum to about 4.44, so the
            // result is about 2.11.
            decimal stdDev = (decimal)Math.Sqrt((double)(pctChanges.Sum(x => (x - mean) * (x - mean)) / (pctChanges.Count - 1)));

            return stdDev; // in percent
        }

        // Determine if the trend is stable uptrend using candle data
        public bool IsStableUptrendFromCandles(IList<TCandle> candles, int lookback = 10, decimal maxVolatility = 1.5m)
        {
            // Needs lookback + 1 candles, although only the last lookback closes are read.
            if (candles == null || candles.Count < lookback + 1)
                return false;

            var recent = candles
                .Skip(candles.Count - lookback)    // last N candles
                .Select(c => c.Close)
                .ToList();

            // Compute slope as price change over lookback period
            decimal slope = 0m;
            for (int i = 1; i < recent.Count; i++)
            {
                // The sum of successive differences telescopes to the last close minus the first,
                // so only the net change decides the sign.
                slope += recent[i] - recent[i - 1];
            }

            // Compute volatility as standard deviation of percentage change
            var pctChanges = new List<decimal>();
            for (int i = 1; i < recent.Count; i++)
            {
                decimal prev = recent[i - 1];
                decimal curr = recent[i];
                pctChanges.Add((curr - prev) / prev * 100m);
            }

            decimal avg = pctChanges.Average();
            // Measured the same way as mComputeVolatility, and compared in percent against
            // maxVolatility.
            decimal volatility = (decimal)Math.Sqrt((double)(pctChanges.Sum(x => (x - avg) * (x - avg)) / (pctChanges.Count - 1)));

            // Stable uptrend = positive slope & volatility below threshold
            return slope > 0 && volatility < maxVolatility;
        }

        /// <summary>
        /// Matches sells against buy lots oldest first and returns the share of matched slices that
        /// made money, as a fraction from 0 to 1. Buys with zero or negative quantity or price
        /// never become lots. A sell that spans two lots produces two entries: after buying 1 at
        /// 100 and 1 at 110, a sell of 1.5 at 120 records 20 and 5. Every trade is matched, and
        /// only the last lookbackClosedLots entries in time order are kept. With a lookback of
        /// zero or less, the outer loop stops after the first trade,
        /// before anything can close, and 0 is returned.
        /// </summary>
        private static decimal ComputeWinRateFIFO(IList<TBotTrade> trades, int lookbackClosedLots)
        {
            if (trades == null || trades.Count == 0)
                return 0m;

            var lots = new Queue<Lot>();
            var closedPositionsPnL = new List<decimal>();

            foreach (var t in trades.OrderBy(x => x.Time))
            {
                if (t.Side == TradeSide.Buy)
                {
                    if (t.Quantity > 0 && t.Price > 0)
                        lots.Enqueue(new Lot
                        {
                            Qty = t.Quantity,
                            Price = t.Price,
                            Time = t.Time
                        });
                }
                else if (t.Side == TradeSide.Sell)
                {
                    var qty = t.Quantity;
                    var sellPrice = t.Price;

                    while (qty > 0 && lots.Count > 0)
                    {
                        // Because Lot is a class, Peek returns the queued instance, so reducing
                        // its Qty shrinks the lot in place.
                        var lot = lots.Peek();
                        var used = Math.Min(lot.Qty, qty);

                        var pnl = (sellPrice - lot.Price) * used;
                        closedPositionsPnL.Add(pnl);

                        lot.Qty -= used;
                        qty -= used;

                        // A lot leaves the queue only when it is fully used; a partly used lot
                        // stays at the front for the next sell.
                        if (lot.Qty <= 0)
                            lots.Dequeue();

                        // This inner break only leaves the matching loop; the check after it also
                        // ends the outer loop over trades.
                        if (lookbackClosedLots <= 0)
                            break;
                    }
                }

                if (lookbackClosedLots <= 0)
                    break;
            }

            if (closedPositionsPnL.Count == 0)
                return 0m;

            // Skip keeps only the most recent lookbackClosedLots entries.
            var recent = closedPositionsPnL
                .Skip(Math.Max(0, closedPositionsPnL.Count - lookbackClosedLots))
                .ToList();

            return recent.Count(p => p > 0) / (decimal)recent.Count;
        }


        /// <summary>
        /// Requires at least 60 candles. EMA200 is seeded with the first close, so with few candles
        /// it mostly reflects the earliest prices. Any trailing parameter left as default keeps the
        /// base stop and target multiples before the market-state adjustment.
        /// </summary>
        public TAdvisoryResult AnalyzeOldNew(
            string symbol,
            string timeframe,
            IList<TCandle> candles,
            IList<TBotTrade> recentTrades,
            bool includeOpenPositions,
            int lookbackTrades,
            decimal btcTradeAmount,
            decimal btcTradePercent,
            GallaVia.TPriceTracker tracker = null,
            decimal atrSLmult = 1.2m,
            decimal atrTP1mult = 1.8m,
            decimal atrTP2mult = 3m)
        {
            if (candles == null || candles.Count < 60)
                throw new ArgumentException("Not enough candles to analyze.");

            // Extract closes for indicators
            var closes = candles.Select(c => c.Close).ToList();

            // EMA50, EMA200, RSI14, ATR14
            var ema50 = EMA(closes, 50);
            var ema200 = EMA(closes, 200);
            var rsi14 = RSI(closes, 14);
            var atr14 = ATR(candles, 14);

            // MACD (12, 26, 9)
            var (macdLine, macdSignal, macdHist) = MACD(closes, 12, 26, 9);

            // Last values
            int i = candles.Count - 1;
            decimal close = candles[i].Close;
            // With 60 or more candles, the EMA and MACD series are never null, RSI is set from
            // index 14 and ATR from index 14, so none of these fallbacks apply at the last index.
            decimal ema50Last = ema50[i] ?? close;
            decimal ema200Last = ema200[i] ?? close;
            decimal rsiLast = rsi14[i] ?? 50m;
            decimal atrLast = atr14[i] ?? (candles[i].High - candles[i].Low);
            decimal macdLast = macdLine[i] ?? 0m;
            decimal macdSigLast = macdSignal[i] ?? 0m;
            decimal macdHistLast = macdHist[i] ?? 0m;

            // marketData supplies the score adjustment, the final volatility, the stable up and
            // down flags, and the VWAP and volatility figures shown in the rationale.
            var marketData = TMarketStateEvaluator.Evaluate(candles, tracker);

            decimal thresholdPct = TVolatilityAnalyzer.ComputeVolatilityThreshold(
                   candles: candles,
                   atrPeriod: 14,
                   vwapLookback: 50,
                   weightVol: 0.6m,
                   weightPrice: 0.4m);

            // The threshold is compared with marketData.Vol_Final below to choose the exit
            // multipliers.
            thresholdPct = TVolatilityAnalyzer.ApplyTimeframeMultiplier(thresholdPct, timeframe);
            // =====================================================
            // SCORING (bias-free, robust)
            // =====================================================
            int score = 50; // neutral

            // Structure / trend (up to ±16)
            score += (ema50Last > ema200Last) ? +10 : -10;
            // Ties count against the bullish side: equal EMAs or a close equal to EMA50 subtract
            // points.
            score += (close > ema50Last) ? +6 : -6;

            // Momentum (MACD) (up to ±12)
            score += (macdLast > macdSigLast) ? +8 : -8;
            // Without trade history or market adjustment, the score runs from 8 to 92. For
            // example, a fully bullish set with RSI at 55 gives 50 + 10 + 6 + 8 + 4 + 8 + 6 = 92.
            score += (macdHistLast > 0m) ? +4 : -4;

            // RSI (balance zones, mild influence)
            if (rsiLast >= 45m && rsiLast <= 65m) score += 8;
            else if (rsiLast > 70m || rsiLast < 30m) score -= 8;

            // Simple mean-reversion companion to trend
            score += (close > (candles.Skip(Math.Max(0, candles.Count - 5))
                                  .Select(c => c.High).Max() +
                              candles.Skip(Math.Max(0, candles.Count - 5))
                                  .Select(c => c.Low).Min()) / 2m) ? +6 : -6;


            // include recentTrades if you have them
            if (recentTrades != null && recentTrades.Count > 0)
            {
                // Sort by time to make sure we take the most recent
                var lastTrades = recentTrades
                    .OrderByDescending(t => t.Time)
                    .Take(lookbackTrades)
                    .ToList();

                // Uses the FIFO fraction from 0 to 1, so the 0.55 and 0.45 bounds mean 55% and
                // 45%; values in between leave the score unchanged.
                decimal winRate = ComputeWinRateFIFO(recentTrades, lookbackTrades);

                // The list is empty only when lookbackTrades is zero or less, which skips the
                // win-rate adjustment.
                if (lastTrades.Count > 0)
                {
                    if (winRate > 0.55m) score += 4;
                    if (winRate < 0.45m) score -= 4;
                }
            }

            // The evaluator's adjustment can push the score beyond 0–100, which is why it is
            // clamped afterwards.
            score += marketData.ScoreAdjustment;

            // Clamp score
            if (score > 100) score = 100;
            if (score < 0) score = 0;

            // Recommendation gates
            bool isLong = score >= 60 && close >= ema50Last && ema50Last >= ema200Last;
            // Both flags can never be true together because their score ranges do not overlap;
            // anything from 41 to 59, or misaligned EMAs, yields no trade.
            bool isShort = score <= 40 && close <= ema50Last && ema50Last <= ema200Last;

            string trend = (ema50Last > ema200Last) ? "Bullish" :
                           (ema50Last < ema200Last) ? "Bearish" : "Neutral";

            // =====================================================
            // RISK / EXITS (informational)
            // =====================================================

            decimal atr = atr14[i] ?? (candles[i].High - candles[i].Low);

            decimal slATR = atrSLmult;
            decimal tp1ATR = atrTP1mult;
            decimal tp2ATR = atrTP2mult;

            // The volatility check takes precedence over StableUp. With the defaults, this branch
            // gives stop 1.32, TP1 1.71 and TP2 2.85 ATR; the floors only bind for very small
            // multiples.
            if (marketData.Vol_Final > thresholdPct || marketData.StableDown)
            {
                // risky / choppy → tighter stop + more conservative targets
                slATR = Math.Max(0.10m, atrSLmult * 1.10m);
                tp1ATR = Math.Max(0.12m, atrTP1mult * 0.95m);
                tp2ATR = Math.Max(0.20m, atrTP2mult * 0.95m);
            }
            else if (marketData.StableUp)
            {
                // safer uptrend → looser stop + slightly bigger TPs
                slATR = Math.Max(0.09m, atrSLmult * 0.95m);
                // With the defaults, this gives stop 1.14, TP1 1.89 and TP2 3.15 ATR.
                tp1ATR = atrTP1mult * 1.05m;
                tp2ATR = atrTP2mult * 1.05m;
            }


            
            decimal entry = close;
            decimal stopLoss = 0, tp1 = 0, tp2 = 0;
            string rec;
            if (isLong)
            {
                // Example: entry 100, ATR 2 and default multiples give a stop of 97.6, TP1 of
                // 103.6 and TP2 of 106.
                stopLoss = entry - slATR * atr;
                tp1 = entry + tp1ATR * atr;
                tp2 = entry + tp2ATR * atr;
                rec = "LONG";
            }
            else if (isShort)
            {
                stopLoss = entry + slATR * atr;
                tp1 = entry - tp1ATR * atr;
                tp2 = entry - tp2ATR * atr;
                rec = "SHORT";
            }
            else
            {
                // Stop and targets stay at zero here; the amounts and percentages computed from
                // them are zeroed further down.
                rec = "NO TRADE";
            }

            // A tracker price of zero or less falls back to the last close, and this price feeds
            // only the unrealized part of the PnL.
            decimal currentPrice = tracker != null && tracker.GetCurrentPrice() > 0
                ? tracker.GetCurrentPrice()
                : close; // fallback to candle close

            var (totalPnL, winRate1) = mComputePnLLookback(recentTrades, currentPrice);
            decimal pnl = totalPnL;
            decimal winRateFinal = winRate1;

            // Divides the amount by the entry price to get a quantity of the base asset, so 1000
            // at 50000 becomes 0.02. The parameter now holds that quantity and is reported as
            // BTCMaxTrade.
            btcTradeAmount = btcTradeAmount / entry;
            decimal btcToTradeConvert = btcTradeAmount * (btcTradePercent) / 100;

            // Direction-aware percent move from entry, so a favourable target is positive for both
            // sides. A long target at 103.6 from 100 gives 3.6, a long stop at 97.6 gives −2.4,
            // and a short target at 96.4 also gives 3.6.
            decimal? PctMoveAt(decimal? targetPrice)
            {
                if (!targetPrice.HasValue || entry <= 0) return null;

                var basePct = ((targetPrice.Value - entry) / entry) * 100m;
                return isLong ? basePct : -basePct;
            }

            // Same product as btcToTradeConvert: a quantity of 0.02 at 50 percent gives 0.01
            // units, so TP1 at 103.6 from 100 earns 0.036.
            decimal btcAmtToTrade = ((close <= 0m) ? 0m : btcTradeAmount * (btcTradePercent / 100m));

            // $ profit/loss using the *recommended* trade size (not a single BTC)
            decimal tp1Amount = isLong
                ? (tp1 - entry) * btcAmtToTrade
                : (entry - tp1) * btcAmtToTrade;

            decimal tp2Amount = isLong
                ? (tp2 - entry) * btcAmtToTrade
                : (entry - tp2) * btcAmtToTrade;

            // For both sides this gives a negative amount, because the stop sits on the losing
            // side of entry.
            decimal slAmount = isLong
                ? (stopLoss - entry) * btcAmtToTrade
                : (entry - stopLoss) * btcAmtToTrade;

            // % moves from entry (direction-aware)
            var tp1Pct = PctMoveAt(tp1);
            var tp2Pct = PctMoveAt(tp2);
            var slPct = PctMoveAt(stopLoss);

            // On no trade, isLong is false and the targets are zero, so the short formulas give
            // entry × size and 100 percent. These would be misleading, hence they are overwritten.
            if (rec.Equals("NO TRADE", StringComparison.OrdinalIgnoreCase))
            {
                tp1Amount = 0m; tp2Amount = 0m; slAmount = 0m;
                tp1Pct = 0m; tp2Pct = 0m; slPct = 0m;
            }

            // Package result
            var res = new TAdvisoryResult
            {
                Symbol = symbol,
                Timeframe = timeframe,
                AsOf = candles[i].Time,
                Trend = trend,
                Confidence = score,
                Recommendation = rec,
                Entry = entry,
                StopLoss = stopLoss,
                TakeProfit1 = tp1,
                TakeProfit2 = tp2,
                TakeProfit1Amount = tp1Amount,
                TakeProfit2Amount = tp2Amount,
                StopLossAmount = slAmount,
                TP1Pct = tp1Pct.Value,
                TP2Pct = tp2Pct.Value,
                SLPct = slPct.Value,
                BTCMaxTrade = btcTradeAmount,
                BTCToTrade = btcToTradeConvert,
                Rsi = rsiLast,
                Atr = atr,
                Pnl = pnl,
                WinRate = winRateFinal
            };

            res.Rationale.Add($"EMA50 {(ema50Last > ema200Last ? ">" : "<")} EMA200 ({ema50Last:N2} vs {ema200Last:N2})");
            res.Rationale.Add($"Close {(close > ema50Last ? "above" : "below")} EMA50");
            res.Rationale.Add($"MACD {(macdLast > macdSigLast ? ">" : "<")} Signal ({macdLast:N3} vs {macdSigLast:N3})");
            res.Rationale.Add($"RSI14 = {rsiLast:F1}");
            res.Rationale.Add($"ATR14 = {atr:F2}");
            res.Rationale.Add($"Volatility Threshold ({timeframe}): {thresholdPct:F2}%");
            // Res.Pnl and res.WinRate come from the average-cost replay, so this win rate is a
            // percentage, while the score used the FIFO fraction.
            res.Rationale.Add($"Recent PnL (lookback): {res.Pnl:F2}");
            res.Rationale.Add($"Win Rate: {res.WinRate:N1}%");

            res.Rationale.Add($"VWAP (Candles): {marketData.VWAP_Candles:N2}{(tracker != null ? $" | VWAP (Tracker): {marketData.VWAP_Tracker:N2}" : "")}");
            res.Rationale.Add($"Volatility (Candles): {marketData.Vol_Candles:F2}{(tracker != null ? $" | Volatility (Tracker): {marketData.Vol_Tracker:F2}" : "")}");

            if (marketData.StableUp)
                res.Rationale.Add("Trend: Stable Uptrend");
            else if (marketData.StableDown)
                res.Rationale.Add("Trend: Stable Downtrend");
            else
                res.Rationale.Add("Trend: Unstable / Sideways");

            res.Rationale.Add($"Final VWAP: {marketData.VWAP_Final:N2} ({(close >= marketData.VWAP_Final ? "price above VWAP" : "price below VWAP")})");
            res.Rationale.Add($"Final Volatility: {marketData.Vol_Final:F2}");

            res.Rationale.Add($"Market Summary → {marketData.Summary}");

            // Show recent bot trades in the rationale
            if (recentTrades != null && recentTrades.Count > 0)
            {
                // Holds up to lookbackTrades most recent trades, not a fixed three, and wins are
                // counted by recorded PnL.
                var last3 = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
                int wins = last3.Count(t => t.PnL.GetValueOrDefault() > 0);
                res.Rationale.Add($"Recent bot trades: {last3.Count}, Wins: {wins}");
                // CandlesUsed is set only when there is trade history; otherwise it keeps whatever
                // TAdvisoryResult starts with.
                res.CandlesUsed = (IReadOnlyList<TCandle>)candles;
            }

            return res;
        }

        // EMA (Exponential Moving Average)
        private List<decimal?> EMA(IList<decimal> src, int period)
        {
            var ema = new List<decimal?>(src.Count);
            decimal? prev = null;
            // Smoothing factor 2 / (period + 1), about 0.039 for period 50. Example with period 3:
            // k is 0.5, so closes 10 and 12 give 10 and then 11.
            decimal k = 2m / (period + 1m);

            for (int i = 0; i < src.Count; i++)
            {
                // Seeding with the first value means every entry has a value, so callers never see
                // nulls from EMA.
                if (prev == null) prev = src[i]; // seed with first value
                else prev = (src[i] - prev) * k + prev;
                ema.Add(prev);
            }
            return ema;
        }

        // RSI (Relative Strength Index)
        private List<decimal?> RSI(IList<decimal> closes, int period)
        {
            var rsi = new List<decimal?>(closes.Count);
            decimal gain = 0, loss = 0;

            rsi.Add(null); // first value undefined

            for (int i = 1; i < closes.Count; i++)
            {
                var change = closes[i] - closes[i - 1];
                decimal g = change > 0 ? change : 0;
                decimal l = change < 0 ? -change : 0;

                // During the first period changes, gain and loss are plain sums and the RSI
                // entries stay null.
                if (i <= period)
                {
                    gain += g;
                    loss += l;

                    rsi.Add(null);

                    // The seed value replaces the null just added at this index, so the first RSI
                    // appears at index period.
                    if (i == period)
                    {
                        var avgGain = gain / period;
                        var avgLoss = loss / period;
                        gain = avgGain;
                        loss = avgLoss;
                        // With no losses, rs is set to 100, which gives 100 − 100/101, about
                        // 99.01, rather than exactly 100.
                        var rs = avgLoss == 0 ? 100m : avgGain / avgLoss;
                        var value = 100m - (100m / (1m + rs));
                        rsi[i] = value;
                    }
                }
                else
                {
                    // Wilder smoothing
                    gain = (gain * (period - 1) + g) / period;
                    loss = (loss * (period - 1) + l) / period;

                    var rs = loss == 0 ? 100m : gain / loss;
                    var value = 100m - (100m / (1m + rs));
                    rsi.Add(value);
                }
            }
            return rsi;
        }

        // TR (True Range)
        private List<decimal?> TrueRange(IList<TCandle> c)
        {
            var tr = new List<decimal?>(c.Count);
            tr.Add(null); // first is not defined
            for (int i = 1; i < c.Count; i++)
            {
                var high = (decimal)c[i].High;
                var low = (decimal)c[i].Low;
                var prevClose = (decimal)c[i - 1].Close;
                // The largest of the bar's range and the gaps from the previous close. Example:
                // prevClose 100, high 105 and low 102 give max(3, 5, 2) = 5.
                var value = Math.Max(
                    (double)(high - low),
                    Math.Max(
                        Math.Abs((double)(high - prevClose)),
                        Math.Abs((double)(low - prevClose))
                    )
                );
                tr.Add((decimal)value);
            }
            return tr;
        }

        // ATR (Average True Range)
        private List<decimal?> ATR(IList<TCandle> c, int period)
        {
            // ATR is null for indices 0 through period − 1, is a simple mean of TR[1..period] at
            // index period, and is Wilder-smoothed after that.
            var tr = TrueRange(c);
            var atr = new List<decimal?>(c.Count);
            decimal? prev = null;

            for (int i = 0; i < c.Count; i++)
            {
                if (i == 0)
                {
                    atr.Add(null);
                    continue;
                }
                var cur = tr[i] ?? 0m;
                if (i < period)
                {
                    atr.Add(null);
                    continue;
                }
                if (i == period)
                {
                    decimal sum = 0m;
                    for (int k = 1; k <= period; k++) sum += tr[k] ?? 0m;
                    prev = sum / period;
                    atr.Add(prev);
                    continue;
                }
                // Prev is always set by this point, so the cur fallback is never reached.
                prev = ((prev ?? cur) * (period - 1) + cur) / period;
                atr.Add(prev);
            }
            return atr;
        }

        // MACD (Moving Average Convergence Divergence)
        private Tuple<List<decimal?>, List<decimal?>, List<decimal?>> MACD(
            IList<decimal> closes, int fast, int slow, int signal)
        {
            // Both EMAs are seeded from the first close, so the MACD line starts at 0 and is never
            // null.
            var emaFast = EMA(closes, fast);
            var emaSlow = EMA(closes, slow);

            var macdLine = new List<decimal?>(closes.Count);
            for (int i = 0; i < closes.Count; i++)
            {
                macdLine.Add((emaFast[i] != null && emaSlow[i] != null)
                    ? emaFast[i] - emaSlow[i]
                    : null);
            }

            // build a non-null decimal series for EMA signal
            var macdForSignal = macdLine.Select(x => x ?? 0m).ToList();
            // Zero-filled nulls would never occur with these EMAs, so the signal is simply a
            // 9-period EMA of the line.
            var sig = EMA(macdForSignal, signal);

            var hist = new List<decimal?>(closes.Count);
            for (int i = 0; i < closes.Count; i++)
            {
                hist.Add((macdLine[i] != null && sig[i] != null)
                    ? macdLine[i] - sig[i]
                    : null);
            }

            // Returned as a Tuple, which the caller deconstructs into line, signal and histogram.
            return new Tuple<List<decimal?>, List<decimal?>, List<decimal?>>(macdLine, sig, hist);
        }


        /// <summary>
        /// Remaining quantity and buy price of one FIFO lot; the fields are mutable because partial
        /// sells reduce Qty in place.
        /// </summary>
        private sealed class Lot
        {
            public decimal Qty;
            public decimal Price;
            public DateTime Time;
        }
    }
}
