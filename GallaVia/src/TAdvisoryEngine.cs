/*
 * Computes trade-performance statistics, candle indicators, order-size helpers, stop-loss and
 * take-profit skews, and a reversal detector that signals an emergency exit. Every helper is
 * stateless and works only on its arguments: closed outcomes and futures position records give
 * PnL, win rate and streaks, while bot fills are replayed in time order to rebuild open inventory.
 * Volatility and uptrend stability share one recipe, the sample standard deviation of
 * close-to-close percentage changes. The micro-flip detectors apply their gates in a fixed order,
 * and any failing gate returns false before the exit reason is filled in.
 */
using GallaVia;
using BridaVio.Advisory;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
namespace BridaVio.Advisory;

/// <summary>
/// TAdvisoryEngine
/// Uses TAdvisoryAction-driven execution semantics and strict SELL cost-basis safety.
/// </summary>
public partial class TAdvisoryEngine
{
    private readonly BridaVio.Advisory.IAdvisoryCalibrator _calibrator;

    private const bool TP_IS_MAKER_EXIT = false;

    // ============================================================
    // Helper: Compute PnL and Win Rate from trade list
    // ============================================================
    private static (decimal pnl, decimal winRate) mComputePnLLookbackFromFutures(IList<TClosedTradeOutcome> futClosed)
    {
        // Null or empty input gives zeros. Otherwise PnL is the plain sum of every outcome, and
        // the win rate covers all outcomes because the lookback passed equals the list count. The
        // fraction is scaled to a percentage, so 3 winners out of 4 give 75.
        if (futClosed == null || futClosed.Count == 0)
            return (0m, 0m);

        // Direct outcome PnL from exchange-derived futures records.
        var pnl = futClosed.Sum(t => t.PnL);

        // Normalized win rate [0..1] from closed outcomes.
        var wins = ComputeWinRateFromOutcomes(futClosed, futClosed.Count);

        return (pnl, wins * 100m);
    }

    /// <summary>
    /// Counts consecutive non-negative trades, starting from the newest closed record and stopping
    /// at the first loss. Only records with a close time count, and at most maxLookback of them are
    /// read. Example with PnLs newest first of +5, 0, -2, +3: the streak is 2, because a zero PnL
    /// counts as a win here.
    /// </summary>
    private static int GetWinStreak(IList<TFuturesPositionRecord> recentTrades, int maxLookback = 20)
    {
        if (recentTrades == null || recentTrades.Count == 0)
            return 0;

        var recentClosed = recentTrades
            .Where(t => t.CloseTimeUtc.HasValue)
            .OrderByDescending(t => t.CloseTimeUtc.Value)
            .Take(maxLookback)
            .ToList();

        int streak = 0;
        foreach (var trade in recentClosed)
        {
            // A realized PnL that is null or exactly zero falls back to the unrealized value. If
            // both are missing, the effective PnL is 0 and extends the win streak.
            decimal effectivePnL = trade.RealizedPnl ?? 0m;
            if (effectivePnL == 0m)
            {
                effectivePnL = trade.UnRealizedPnl ?? 0m;
            }

            if (effectivePnL >= 0m) streak++;
            else break;
        }
        return streak;
    }

    /// <summary>
    /// Mirrors GetWinStreak but counts strictly negative trades from the newest close. A zero
    /// effective PnL ends the streak, so +5, 0, -2 newest first gives a loss streak of 0.
    /// </summary>
    private static int GetLossStreak(IList<TFuturesPositionRecord> recentTrades, int maxLookback = 20)
    {
        if (recentTrades == null || recentTrades.Count == 0)
            return 0;

        var recentClosed = recentTrades
            .Where(t => t.CloseTimeUtc.HasValue)
            .OrderByDescending(t => t.CloseTimeUtc.Value)
            .Take(maxLookback)
            .ToList();

        int streak = 0;
        foreach (var trade in recentClosed)
        {
            decimal effectivePnL = trade.RealizedPnl ?? 0m;
            if (effectivePnL == 0m)
            {
                effectivePnL = trade.UnRealizedPnl ?? 0m;
            }

            if (effectivePnL < 0m) streak++;
            else break;
        }
        return streak;
    }

    /// <summary>
    /// Starts from the sum of the PnL recorded on each fill. It then replays the fills oldest
    /// first, keeping one position at a weighted-average cost. Each sell with no recorded PnL adds
    /// (price minus average cost) times the matched quantity. Any quantity still open is marked at
    /// currentPrice and added as unrealized PnL.
    /// </summary>
    private static (decimal pnl, decimal winRate) mComputePnLLookback(IEnumerable<TBotTrade> trades, decimal currentPrice)
    {
        if (trades == null || !trades.Any()) return (pnl: 0m, winRate: 0m);

        decimal realizedPnl = trades.Sum(t => t.PnL ?? 0m);

        decimal openQty = 0m;
        decimal openAvgCost = 0m;

        // Build FIFO inventory and compute realized PnL from SELL fills
        foreach (var t in trades.OrderBy(x => x.Time))
        {
            if (t.Side == TradeSide.Buy)
            {
                // Update weighted avg cost
                openAvgCost = ((openAvgCost * openQty) + (t.Price * t.Quantity)) / (openQty + t.Quantity);
                openQty += t.Quantity;
            }
            else if (t.Side == TradeSide.Sell && openQty > 0)
            {
                // A sell larger than the open quantity only closes what is held, and the surplus
                // is ignored. Selling 1 at 120 against 1 held at 105 adds 15, unless the sell's
                // recorded PnL, already in the sum, counts it.
                decimal closeQty = Math.Min(openQty, t.Quantity);
                decimal tradePnL = (t.Price - openAvgCost) * closeQty;
                if (t.PnL == null) realizedPnl += tradePnL;

                openQty -= closeQty;
                // Once the position is flat, the average cost is reset so that the next buy starts
                // a fresh cost basis.
                if (openQty <= 0)
                {
                    openQty = 0;
                    openAvgCost = 0;
                }
            }
        }

        // Add unrealized PnL
        decimal unrealizedPnl = 0m;
        if (openQty > 0)
        {
            unrealizedPnl = (currentPrice - openAvgCost) * openQty;
        }

        int totalTrades = trades.Count();
        // The win rate counts fills whose recorded PnL is positive, divided by all fills, buys
        // included, and is returned as a percentage from 0 to 100.
        int winTrades = trades.Count(t => (t.PnL ?? 0m) > 0m);
        decimal winRate = totalTrades > 0 ? ((decimal)winTrades / totalTrades) * 100m : 0m;

        return (realizedPnl + unrealizedPnl, winRate);
    }

    // ============================================================
    // VWAP Calculation
    // ============================================================
    public decimal mComputeVWAP(IList<TCandle> candles, int period = 50)
    {
        // Volume-weighted average of the typical price (high+low+close)/3 over the last `period`
        // candles, or over all candles if there are fewer. Example: typical 100 with volume 1 and
        // typical 110 with volume 3 give 430/4 = 107.5.
        if (candles == null || candles.Count == 0) return 0m;

        var relevant = candles.Skip(Math.Max(0, candles.Count - period)).ToList();
        decimal cumPV = 0m, cumVol = 0m;

        foreach (var c in relevant)
        {
            decimal typical = (c.High + c.Low + c.Close) / 3m;
            cumPV += typical * c.Volume;
            cumVol += c.Volume;
        }

        // When the window has no volume at all, the last close is returned instead of dividing by
        // zero.
        return cumVol > 0 ? cumPV / cumVol : relevant.Last().Close;
    }

    // ============================================================
    // Standard Deviation (Volatility) Calculation
    // ============================================================
    public decimal mComputeVolatility(IList<TCandle> candles, int lookback = 20)
    {
        // Returns the sample standard deviation, dividing by n-1, of percentage changes between
        // consecutive closes in the last `lookback` candles. Example: changes of +1, -1 and +1
        // percent have a mean of 1/3, squared deviations summing to 24/9, a variance of 4/3 and a
        // result of about 1.155.
        if (candles == null || candles.Count < 2) return 0m;

        var closes = candles.Skip(Math.Max(0, candles.Count - lookback)).Select(c => c.Close).ToList();
        var priceChanges = new List<decimal>();
        for (int i = 1; i < closes.Count; i++)
        {
            decimal prev = closes[i - 1];
            decimal pct = ((closes[i] - prev) / prev) * 100m;
            priceChanges.Add(pct);
        }

        // At least three closes are needed, which give two changes; otherwise the n-1 divisor
        // would be zero.
        if (priceChanges.Count < 2) return 0m;

        decimal mean = priceChanges.Average();
        decimal variance = priceChanges.Sum(c => (c - mean) * (c - mean)) / (priceChanges.Count - 1);
        return (decimal)Math.Sqrt((double)variance);
    }

    /// <summary>
    /// True only when the last `lookback` closes rose overall and their percentage-change
    /// volatility stays below maxVolatility. It uses the same sample standard deviation as
    /// mComputeVolatility. The guard asks for one candle more than the window reads.
    /// </summary>
    public bool IsStableUptrendFromCandles(IList<TCandle> candles, int lookback = 10, decimal maxVolatility = 1.5m)
    {
        if (candles == null || candles.Count < lookback + 1) return false;

        var closes = candles.Skip(candles.Count - lookback).Select(c => c.Close).ToList();

        // The sum of consecutive differences telescopes to the last close minus the first close of
        // the window.
        decimal net = 0m;
        for (int i = 1; i < closes.Count; i++)
            net += closes[i] - closes[i - 1];

        var priceChanges = new List<decimal>();
        for (int i = 1; i < closes.Count; i++)
        {
            decimal prev = closes[i - 1];
            decimal pct = ((closes[i] - prev) / prev) * 100m;
            priceChanges.Add(pct);
        }
        decimal avg = priceChanges.Average();
        decimal volatility = (decimal)Math.Sqrt((double)(priceChanges.Sum(c => (c - avg) * (c - avg)) / (priceChanges.Count - 1)));

        return net > 0m && volatility < maxVolatility;
    }

    /// <summary>
    /// Returns a fraction from 0 to 1, not a percentage: the winners among the newest `lookback`
    /// outcomes. A lookback of zero or less is treated as 1, and a zero PnL counts as a loss.
    /// </summary>
    private static decimal ComputeWinRateFromOutcomes(IList<TClosedTradeOutcome> closed, int lookback)
    {
        if (closed == null || closed.Count == 0) return 0m;

        var outcomes = closed
            .OrderByDescending(t => t.TimeUtc)
            .Take(Math.Max(1, lookback))
            .ToList();

        if (outcomes.Count == 0) return 0m;

        int wins = outcomes.Count(t => t.PnL > 0m);
        return (decimal)wins / outcomes.Count;
    }

    // ============================================================
    // FIFO-only rolling win-rate: wins vs losses with sell-proportional matching
    // ============================================================
    private static decimal ComputeWinRateFIFO(IList<TBotTrade> trades, int lookbackClosedLots)
    {
        // Replays fills oldest first. Buys queue as lots, skipping any with a non-positive
        // quantity or price. Each sell consumes the oldest lots, and every lot slice it touches
        // becomes one closed PnL entry. Sell quantity beyond the queued lots is ignored. The win
        // rate is the share of positive entries in the window.
        if (trades == null || trades.Count == 0) return 0m;

        var q = new Queue<Lot>();
        var closed = new List<decimal>();

        foreach (var t in trades.OrderBy(x => x.Time))
        {
            if (t.Side == TradeSide.Buy)
            {
                if (t.Quantity > 0 && t.Price > 0)
                    q.Enqueue(new Lot { Qty = t.Quantity, Price = t.Price, Time = t.Time });
            }
            else if (t.Side == TradeSide.Sell)
            {
                decimal sellQty = t.Quantity;
                decimal sellPrice = t.Price;

                while (sellQty > 0 && q.Count > 0)
                {
                    var lot = q.Peek();
                    decimal used = Math.Min(lot.Qty, sellQty);

                    // Example: lots of 1 at 100 and 2 at 110 hit by a sell of 2 at 105 give two
                    // entries, +5 and -5, for a win rate of 0.5.
                    decimal pnl = (sellPrice - lot.Price) * used;
                    closed.Add(pnl);

                    lot.Qty -= used;
                    sellQty -= used;
                    if (lot.Qty <= 0) q.Dequeue();
                }
            }
        }

        if (closed.Count == 0) return 0m;

        var window = closed.Skip(Math.Max(0, closed.Count - lookbackClosedLots)).ToList();
        int wins = window.Count(p => p > 0m);
        return (decimal)wins / window.Count;
    }

    // ============================================================
    // Qty sizing helpers
    // ============================================================
    private static decimal mFloorToStep(decimal value, decimal step)
    {
        // Rounds down to a multiple of step, so 1.237 with a step of 0.01 gives 1.23. Negative
        // values move further from zero. A non-positive step returns the value unchanged.
        if (step <= 0m) return value;
        return Math.Floor(value / step) * step;
    }

    /// <summary>
    /// Clamps the multiplier to the range 0 to 1, so the result can only shrink baseQty. Example: a
    /// base of 0.5 with a multiplier of 1.5 stays 0.5, and a negative multiplier gives 0.
    /// </summary>
    private static decimal mApplySizeMultiplier(decimal baseQty, decimal sizeMultiplier)
    {
        if (baseQty <= 0m) return 0m;

        // Keep it bounded (your non-crypto-insider safety rails)
        if (sizeMultiplier <= 0m) sizeMultiplier = 0m;
        if (sizeMultiplier > 1.0m) sizeMultiplier = 1.0m; // hard cap

        return baseQty * sizeMultiplier;
    }

    // ============================================================
    // Regime profile skew (optional, but fits your “profile drives execParams” idea)
    // ============================================================
    private static void mApplyRiskProfile(
        TAdvisoryModelType profile,
        ref decimal regimeSL,
        ref decimal regimeTP1,
        ref decimal regimeTP2)
    {
        // Use % adjustments rather than absolute prices.

        // Defaults = neutral
        decimal slMul = 1.00m;
        decimal tpMul = 1.00m;

        // Scales the distances in place by profile: the stop-loss by slMul, and both take-profits
        // by the same tpMul. Example under Risk: a stop-loss of 2.0 becomes 2.2 and a first target
        // of 3.0 becomes 2.85. Conservative and any unlisted profile share the default branch.
        switch (profile)
        {
            case TAdvisoryModelType.Risk:
                slMul = 1.10m;  // wider SL (more room)
                tpMul = 0.95m;  // take profit a bit sooner
                break;
            case TAdvisoryModelType.Moderate:
                slMul = 1.05m;
                tpMul = 0.98m;
                break;
            case TAdvisoryModelType.Moderate_A:
                slMul = 1.05m;
                tpMul = 0.98m;
                break;
            case TAdvisoryModelType.Moderate_B:
                slMul = 1.05m;
                tpMul = 0.98m;
                break;
            case TAdvisoryModelType.Normal:
                slMul = 1.00m;
                tpMul = 1.00m;
                break;
            case TAdvisoryModelType.Conservative:
            default:
                slMul = 0.95m;  // tighter SL (less room)
                tpMul = 1.03m;  // hold for TP more
                break;
        }
        regimeSL = (regimeSL * slMul);
        regimeTP1 = (regimeTP1 * tpMul);
        regimeTP2 = (regimeTP2 * tpMul);
    }



  

    /// <summary>
    /// Compares each value against an ATR multiple skewed by profile, instead of scaling it. The
    /// stop-loss becomes the smaller of itself and atrSLmult times slPct. Each take-profit becomes
    /// the larger of itself and its ATR multiple times tpPct, so targets never fall below that
    /// floor.
    /// </summary>
    private static void mApplyRiskProfileOld(
TAdvisoryModelType profile,
decimal atrSLmult, decimal atrTP1mult, decimal atrTP2mult,
ref decimal regimeSL,
ref decimal regimeTP1,
ref decimal regimeTP2)
    {
        decimal slPct, tpPct;
        switch (profile)
        {
            case TAdvisoryModelType.Moderate:
                slPct = 1.00m;  // 100%
                tpPct = 1.00m;
                break;

            case TAdvisoryModelType.Conservative:
                slPct = 0.95m;  // -5%
                tpPct = 1.05m;  // +5% (let winners run)
                break;

            case TAdvisoryModelType.Risk:
                slPct = 1.10m;  // +10%
                tpPct = 0.90m;  // -10%
                break;

            default:
                slPct = 0.95m;  // -5%
                tpPct = 1.05m;  // +5% (let winners run)
                break;
        }



        // Apply % skew, but never exceed ATR-derived bounds
        regimeSL = Math.Min(regimeSL, atrSLmult * slPct);   // conservative can reduce; risk can widen up to ATR bound
        regimeTP1 = Math.Max(regimeTP1, atrTP1mult * tpPct); // conservative makes TP farther; risk can shorten
        regimeTP2 = Math.Max(regimeTP2, atrTP2mult * tpPct);
    }
    /// <summary>
    /// Bounds v to the range from lo to hi. If lo exceeds hi, the result is lo.
    /// </summary>
    private static decimal Clamp(decimal v, decimal lo, decimal hi)
    {
        return Math.Max(lo, Math.Min(hi, v));
    }

    // Keep your existing empirical p_net map (this is the “prior”)
    private static decimal ComputeEmpiricalPNetOld(int decisionScore, bool highVol, bool vwapShock)
    {
        // Score bonuses are cumulative, so a score of 85 adds all five for 0.70 before clamping.
        // High volatility and a VWAP shock each subtract, and the result is clamped to the range
        // 0.45 to 0.62. Example: a score of 70 with both penalties gives 0.45+0.07-0.05 = 0.47,
        // and a score under 65 with high volatility gives 0.42, which rises back to 0.45.
        decimal pNet = 0.45m; // safer conservative baseline

        // score uplifts (moderate only)
        if (decisionScore >= 65) pNet += 0.03m;
        if (decisionScore >= 70) pNet += 0.04m;
        if (decisionScore >= 75) pNet += 0.05m;
        if (decisionScore >= 80) pNet += 0.06m;
        if (decisionScore >= 85) pNet += 0.07m;

        // conservative penalties
        if (highVol) pNet -= 0.03m;
        if (vwapShock) pNet -= 0.02m;

        // clamp to conservative band
        return Clamp(pNet, 0.45m, 0.62m);
    }

    /// <summary>
    /// Takes up to `lookback` ATR values ending just before idx (idx itself is excluded), drops
    /// nulls and sorts them ascending. The (int) cast truncates the index: 21 values at the 80th
    /// percentile give index 16.
    /// </summary>
    private static decimal AtrPercentile(
    IReadOnlyList<decimal?> atr,
    int idx,
    int lookback,
    int percentile)
    {
        var vals = atr.Skip(Math.Max(0, idx - lookback))
                      .Take(Math.Min(lookback, idx))
                      .Where(x => x.HasValue)
                      .Select(x => x.Value)
                      .OrderBy(x => x)
                      .ToList();

        // With fewer than ten values this returns the largest one, or 0 when there are none.
        if (vals.Count < 10) return vals.LastOrDefault();

        int k = (int)Clamp((percentile / 100m) * (vals.Count - 1), 0, vals.Count - 1);
        return vals[k];
    }

    /// <summary>
    /// Collects the positive upper and lower wick lengths of candles start through idx, idx
    /// included, so idx must be a valid index. It returns the requested percentile of the sorted
    /// lengths, using the same truncated index as AtrPercentile.
    /// </summary>
    private static decimal ComputeWickCushion(
    IList<TCandle> candles,
    int idx,
    int lookback,
    int percentile)
    {
        int start = Math.Max(0, idx - lookback);

        var wicks = new List<decimal>(lookback * 2);
        for (int j = start; j <= idx; j++)
        {
            var c = candles[j];

            // Upper wick: distance from the higher of open/close to high
            decimal upperWick = c.High - Math.Max(c.Open, c.Close);
            // Lower wick: distance from the lower of open/close to low
            decimal lowerWick = Math.Min(c.Open, c.Close) - c.Low;

            // Only keep non-zero wicks
            if (upperWick > 0m) wicks.Add(upperWick);
            if (lowerWick > 0m) wicks.Add(lowerWick);
        }

        // A candle can add up to two wicks, but fewer than ten wicks in total give a cushion of
        // zero.
        if (wicks.Count < 10) return 0m;

        wicks.Sort();
        int k = (int)Clamp((percentile / 100m) * (wicks.Count - 1), 0, wicks.Count - 1);
        return wicks[k];
    }



    /// <summary>
    /// Detects a reversal at candle i by checking, in order: a recent sweep past a local extreme, a
    /// close back through that level, a tight and contracting compression just before i, a strong
    /// candle at i breaking out of the compression, and a close past EMA50 or near the entry. Only
    /// when every gate passes does it return true and fill reason.
    /// </summary>
    public static bool mShouldEmergencyExit_MicroFlip(
    IList<TCandle> execCandles,
    int i,
    bool isLong,
    decimal entryPrice,
    decimal ema50,
    decimal atr,
    out string reason,

    // Tunables
    int sweepLookback = 8,      // candles used to define a local high/low
    int sweepSearchBack = 10,   // how far back to look for the sweep candle
    int compressionBars = 3,    // bars immediately before the flip candle
    decimal sweepEpsAtr = 0.15m,
    decimal compressionAtrMult = 0.60m,
    decimal breakoutEpsAtr = 0.05m,
    decimal reclaimPivotEpsAtr = 0.10m,
    decimal bodyDominance = 0.45m)
    {
        reason = null;
        if (execCandles == null || execCandles.Count < 30) return false;
        if (i < 20) return false; // need some history

        // A floor on ATR keeps every epsilon positive. Example: an ATR of 2 gives a sweep margin
        // of 0.3, a breakout margin of 0.1 and a reclaim margin of 0.2.
        atr = Math.Max(atr, 0.0001m);
        var sweepEps = sweepEpsAtr * atr;
        var breakEps = breakoutEpsAtr * atr;
        var reclaimEps = reclaimPivotEpsAtr * atr;

        // -------------------------
        // Step 1) Detect recent SWEEP
        // -------------------------
        int searchStart = Math.Max(1, i - sweepSearchBack);
        int searchEnd = i - 1; // candle BEFORE the current flip candle

        int sweepIdx = -1;
        decimal sweepLevel = 0m; // high/low that was violated

        // Candles are scanned from the oldest in the window forward, and the first match stops the
        // scan, so the earliest sweep is chosen. Starting at index 1 keeps at least one earlier
        // candle for the prior extreme.
        for (int j = searchStart; j <= searchEnd; j++)
        {
            int baseStart = Math.Max(0, j - sweepLookback);

            if (isLong)
            {
                // For LONG exit, we care about sweeping highs (stop hunt above)
                decimal prevHigh = decimal.MinValue;
                for (int k = baseStart; k < j; k++)
                    prevHigh = Math.Max(prevHigh, execCandles[k].High);

                // Must *pierce* the prior high by an ATR-aware margin
                if (execCandles[j].High > (prevHigh + sweepEps))
                {
                    sweepIdx = j;
                    sweepLevel = execCandles[j].High;
                    break;
                }
            }
            else
            {
                // For SHORT exit, we care about sweeping lows (stop hunt below)
                decimal prevLow = decimal.MaxValue;
                for (int k = baseStart; k < j; k++)
                    prevLow = Math.Min(prevLow, execCandles[k].Low);

                if (execCandles[j].Low < (prevLow - sweepEps))
                {
                    sweepIdx = j;
                    sweepLevel = execCandles[j].Low;
                    break;
                }
            }
        }

        if (sweepIdx < 0) return false;

        // ------------------------------------------
        // Step 2) Require FAILED BREAKOUT (no follow)
        // ------------------------------------------
        // After sweep, subsequent candles should close back through the sweep level.
        // This is the “false breakout” proxy.
        bool failedBreakout = false;
        // The check runs up to and including i, so the flip candle itself can be the close back
        // through the sweep level.
        for (int k = sweepIdx + 1; k <= i; k++)
        {
            if (isLong)
            {
                // failure to sustain above the sweep high -> close below it
                if (execCandles[k].Close < (sweepLevel - sweepEps))
                {
                    failedBreakout = true;
                    break;
                }
            }
            else
            {
                // failure to sustain below the sweep low -> close above it
                if (execCandles[k].Close > (sweepLevel + sweepEps))
                {
                    failedBreakout = true;
                    break;
                }
            }
        }

        if (!failedBreakout) return false;

        // ------------------------------------------
        // Step 3) Require COMPRESSION before flip
        // ------------------------------------------
        int compEnd = i - 1;       // last completed candle before flip
        // Example: with i=50 and three compression bars, the bars are 47 to 49, so the sweep must
        // be at index 46 or earlier.
        int compStart = compEnd - (compressionBars - 1);

        // Also make sure compression happens after/near the sweep
        if (compStart <= sweepIdx) return false;

        decimal compHigh = decimal.MinValue;
        decimal compLow = decimal.MaxValue;

        for (int k = compStart; k <= compEnd; k++)
        {
            compHigh = Math.Max(compHigh, execCandles[k].High);
            compLow = Math.Min(compLow, execCandles[k].Low);
        }

        decimal compRange = compHigh - compLow;
        // The combined range of the compression bars must not exceed compressionAtrMult times ATR;
        // with an ATR of 2 and the default multiplier, the limit is 1.2.
        if (compRange > (compressionAtrMult * atr)) return false;

        // Impulse-reversal => range contracts (lower highs / higher lows)
        bool contracting = true;
        for (int k = compStart + 1; k <= compEnd; k++)
        {
            if (isLong)
            {
                // longs: expect highs to stop making new highs (lower highs)
                if (execCandles[k].High >= execCandles[k - 1].High) { contracting = false; break; }
            }
            else
            {
                // shorts: expect lows to stop making new lows (higher lows)
                if (execCandles[k].Low <= execCandles[k - 1].Low) { contracting = false; break; }
            }
        }
        if (!contracting) return false;

        // ------------------------------------------
        // Step 4) The flip candle itself must "fire"
        // ------------------------------------------
        var cur = execCandles[i];
        decimal range = Math.Max(cur.High - cur.Low, 0.0001m);
        decimal body = Math.Abs(cur.Close - cur.Open);
        // The body must cover at least bodyDominance of the candle's range. The range has a floor
        // so that a doji with a zero range does not pass on a zero body.
        bool closeDominant = body >= (bodyDominance * range);

        bool flipBreak = isLong
            ? (cur.Close < cur.Open && cur.Close < (compLow - breakEps) && closeDominant)
            : (cur.Close > cur.Open && cur.Close > (compHigh + breakEps) && closeDominant);

        if (!flipBreak) return false;

        // ------------------------------------------
        // Step 5) Structural reclaim (EMA50 OR entry)
        // ------------------------------------------
        bool reclaimEma = isLong
            ? (cur.Close < (ema50 - reclaimEps))
            : (cur.Close > (ema50 + reclaimEps));

        // For a long, the entry gate passes when the close is below the entry plus a small margin.
        // For a short, it passes when the close is above the entry minus that margin.
        bool reclaimEntry = isLong
            ? (cur.Close < (entryPrice + reclaimEps))
            : (cur.Close > (entryPrice - reclaimEps));

        if (!(reclaimEma || reclaimEntry)) return false;

        // Reason string (log-friendly)
        var dir = isLong ? "LONG" : "SHORT";
        var sweepName = isLong ? "sweepHigh" : "sweepLow";
        var contractName = isLong ? "lowerHighs" : "higherLows";
        // When both gates pass, the reason names EMA50.
        var reclaimName = reclaimEma ? "EMA50" : "ENTRY";

        reason = $"MICRO_FLIP_EXIT {dir}:entryPrice{entryPrice} {sweepName}={sweepLevel:F2}, " +
                 $"compRange={compRange:F2}<=({compressionAtrMult * atr:F2}), {contractName}, " +
                 $"breakClose={cur.Close:F2}, reclaim={reclaimName}.";
        return true;
    }

    // Long-only convenience variant:
    public static bool mShouldEmergencyExitLong_MicroFlip(
        IList<TCandle> execCandles, int i, decimal entryPrice, decimal ema50, decimal atr,
        out string reason,
        int sweepLookback = 8, int sweepSearchBack = 10, int compressionBars = 3,
        decimal sweepEpsAtr = 0.15m, decimal compressionAtrMult = 0.60m,
        decimal breakoutEpsAtr = 0.05m, decimal reclaimPivotEpsAtr = 0.10m)
    {
        // Has the same gates as the general detector with isLong fixed to true. The body-dominance
        // share is fixed at 0.45, and the reason adds compLow but omits the entry price.
        reason = null;
        if (execCandles == null || execCandles.Count < 30) return false;
        if (i < 20) return false;

        atr = Math.Max(atr, 0.0001m);
        var sweepEps = sweepEpsAtr * atr;
        var breakEps = breakoutEpsAtr * atr;
        var reclaimEps = reclaimPivotEpsAtr * atr;

        int searchStart = Math.Max(1, i - sweepSearchBack);
        int searchEnd = i - 1;

        int sweepIdx = -1;
        decimal sweepH = 0m;

        for (int j = searchStart; j <= searchEnd; j++)
        {
            int baseStart = Math.Max(0, j - sweepLookback);
            decimal prevHigh = decimal.MinValue;
            for (int k = baseStart; k < j; k++)
                prevHigh = Math.Max(prevHigh, execCandles[k].High);

            if (execCandles[j].High > prevHigh + sweepEps)
            {
                sweepIdx = j;
                sweepH = execCandles[j].High;
                break;
            }
        }

        if (sweepIdx < 0) return false;

        bool failedBreakout = false;
        for (int k = sweepIdx + 1; k <= i; k++)
        {
            if (execCandles[k].Close < sweepH - sweepEps)
            {
                failedBreakout = true;
                break;
            }
        }
        if (!failedBreakout) return false;

        int compEnd = i - 1;
        int compStart = compEnd - (compressionBars - 1);
        if (compStart <= sweepIdx) return false;

        decimal compHigh = decimal.MinValue;
        decimal compLow = decimal.MaxValue;
        for (int k = compStart; k <= compEnd; k++)
        {
            compHigh = Math.Max(compHigh, execCandles[k].High);
            compLow = Math.Min(compLow, execCandles[k].Low);
        }

        decimal compRange = compHigh - compLow;
        bool tightRange = compRange <= compressionAtrMult * atr;

        bool contracting = true;
        for (int k = compStart + 1; k <= compEnd; k++)
        {
            if (execCandles[k].High >= execCandles[k - 1].High)
            {
                contracting = false;
                break;
            }
        }

        // Equality with the range limit still counts as tight, matching the general version's
        // strict greater-than rejection.
        if (!tightRange || !contracting) return false;

        var cur = execCandles[i];
        bool bearish = cur.Close < cur.Open;
        bool breakLow = cur.Close < (compLow - breakEps);
        decimal range = Math.Max(cur.High - cur.Low, 0.0001m);
        bool closeDominant = Math.Abs(cur.Close - cur.Open) >= (0.45m * range);

        if (!(bearish && breakLow && closeDominant)) return false;

        bool reclaimEma = cur.Close < (ema50 - reclaimEps);
        bool reclaimEntry = cur.Close < (entryPrice + reclaimEps);

        if (!(reclaimEma || reclaimEntry)) return false;

        reason = $"MICRO_FLIP_EXIT LONG: sweepHigh={sweepH:F2}, compRange={compRange:F2}<=({compressionAtrMult * atr:F2}), " +
                 $"breakClose={cur.Close:F2}<compLow={compLow:F2}, reclaim=" + (reclaimEma ? "EMA50" : "ENTRY") + ".";
        return true;
    }


}
