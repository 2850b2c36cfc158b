/*
 * Turns a regime candle series and an execution candle series into a LONG, SHORT or NO TRADE
 * recommendation, with entry, stop-loss, take-profit levels, position size and a written
 * rationale. Regime candles supply an ATR ratio, volatility threshold and VWAP/market state.
 * Execution candles supply EMA, RSI and MACD readings, which build a gross 0–100 score that
 * profile thresholds and regime filters turn into a candidate direction. The candidate then passes
 * through re-entry detection, level computation, post-stop-loss widening, minimum-size checks, a
 * streak guardrail with possible cooldown, an optional TP1 push, and an expected-value /
 * risk-reward gate. Any of these can downgrade the result to NO TRADE. The reference-signal lookup
 * and the cooldown registry are reached through static types keyed by symbol and regime timeframe,
 * so cooldown state set here affects later calls for the same pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaVia;
using BridaVio.Advisory.Windower;

namespace BridaVio.Advisory
{
  /// <summary>
  /// Advisory engine (Futures).
  /// 
  /// UI-facing contract:
  /// - Input recentTrades: IList<TFuturesPositionRecord> (App-level UI transport with symbol)
  /// - Internally maps to List<TClosedTradeOutcome> (Core GateCheck input)
  /// </summary>
  public partial class TAdvisoryEngine
  {
    /// <summary>
    /// Throws on bad input; otherwise always returns a result, either early when the streak
    /// guardrail blocks or the size multiplier empties the position, or at the end after net
    /// metrics and rationale are added. The ATR multipliers are only forwarded to
    /// mComputeExecutionLevels, leverage is only copied onto the result, and logTrades decides
    /// whether candle and trade lists are attached.
    /// </summary>
    public TAdvisoryResult AnalyzeMultiTfOld_March(
      string symbol,
      string regimeTimeframe,
      IList<TCandle> regimeCandles,
      string execTimeframe,
      IList<TCandle> execCandles,
      IList<TFuturesPositionRecord> recentTrades,   // UI FUTURES transport
      bool includeOpenPositions,
      int lookbackTrades,
      decimal btcTradeAmount,
      decimal btcTradePercent,
      TAdvisoryModelType modelType,
      TPriceTracker tracker = null,
      decimal atrSLmult = 1.2m,
      decimal atrTP1mult = 1.8m,
      decimal atrTP2mult = 3.0m,
      int leverage = 30,
      bool logTrades = true)
    {
      // A missing symbol would break both the trade mapping and the cooldown and reference-signal
      // keys, so it is rejected up front.
      if (string.IsNullOrWhiteSpace(symbol))
        throw new ArgumentException("symbol is required.", nameof(symbol));
      // At least 30 regime candles are required so ATR(14) and the market-state evaluation have
      // enough history.
      if (regimeCandles == null || regimeCandles.Count < 30)
        throw new ArgumentException("Not enough regime candles to analyze.", nameof(regimeCandles));
      // 220 execution candles leave room for EMA200 to be defined at the last index; shorter input
      // throws rather than falling back to price.
      if (execCandles == null || execCandles.Count < 220)
        throw new ArgumentException("Not enough execution candles to analyze (need ~220 for EMA200 stability).", nameof(execCandles));

      // --- Exec series
      var closes = execCandles.Select(c => c.Close).ToList();
      // All execution indicators are read at this index, so every series below must be aligned
      // one-to-one with execCandles.
      var lastIndex = execCandles.Count - 1;
      var lastExec = execCandles[lastIndex];
      // The last close acts as the current price for scoring, VWAP distance, re-entry distance and
      // sizing.
      var price = lastExec.Close;

      // --- Regime series (ATR + volatility threshold + VWAP state)
      var regIndex = regimeCandles.Count - 1;
      var regLast = regimeCandles[regIndex];

      // Regime ATR(14)
      var atrRegSeries = ATR(regimeCandles, 14);
      // If ATR is undefined at the last bar, the last bar's range is used instead, floored at
      // 0.0001 so later divisions by atrRegime never hit zero.
      var atrRegime = atrRegSeries[regIndex] ?? Math.Max(regLast.High - regLast.Low, 0.0001m);
      // The mean covers every defined ATR value in the regime series, not a fixed window.
      var atrRegimeSma = atrRegSeries.Where(a => a.HasValue).Select(a => a.Value).ToList();
      var atrRegimeMean = atrRegimeSma.Count > 0 ? atrRegimeSma.Average() : atrRegime;
      // Ratio of current ATR to its mean: for example ATR 150 against a mean of 100 gives 1.5,
      // which lands in the high bucket; a zero mean falls back to 1, the mid bucket.
      var atrRegimeRatio = atrRegimeMean > 0 ? (atrRegime / atrRegimeMean) : 1m;

      // The three buckets split the ratio exactly: ≤0.9 low, above 0.9 up to 1.4 mid, above 1.4
      // high, so exactly one is true.
      bool atrLow = atrRegimeRatio <= 0.9m;
      bool atrMid = atrRegimeRatio > 0.9m && atrRegimeRatio <= 1.4m;
      bool atrHigh = atrRegimeRatio > 1.4m;

      // Regime state (VWAP + vol threshold)
      var market = TMarketStateEvaluator.Evaluate(regimeCandles, tracker);
      // The raw threshold comes from regime candles and is then scaled for the regime timeframe
      // before being compared with market.Vol_Final.
      var volThreshold = TVolatilityAnalyzer.ComputeVolatilityThreshold(regimeCandles);
      // Prevent low-TF noise: scale threshold (but do NOT double-count ATR regime)
      volThreshold = TVolatilityAnalyzer.ApplyTimeframeMultiplier(volThreshold, regimeTimeframe);

      // VWAP from Regime Stability
      var vwapFinal = market.VWAP_Final;
      // The small epsilon guards the percentage division below; without a VWAP the distance stays
      // 0.
      bool hasVwap = vwapFinal > 0.0000001m;

      // A VWAP shock does not block trading by itself; it turns off VWAP-based bias and stretch
      // filters and feeds the guardrail and EV tables.
      bool vwapShock = market.VWAPShock;

      // Signed distance of price from VWAP in percent: price 103 against VWAP 100 gives +3;
      // negative means below VWAP.
      var vwapDistPct = hasVwap ? ((price - vwapFinal) / vwapFinal) * 100m : 0m;
      // The distance is still reported and used by the severe and range checks even when useVwap
      // is false.
      bool useVwap = hasVwap && !vwapShock;

      // High vol if Volatility shows big impulses OR ATR regime expands strongly
      bool highVol = market.Vol_Final > volThreshold || atrHigh;

      // Severe condition: ATR high + Vol high
      bool severe =
          atrHigh &&
          market.Vol_Final > (volThreshold * 1.1m) &&
          Math.Abs(vwapDistPct) >= 14.0m;

      // --- Exec indicators
      var ema50Exec = EMA(closes, 50);
      // EMA series may hold nulls during warm-up; only the value at lastIndex is used, with price
      // as fallback.
      var ema200Exec = EMA(closes, 200);

      // RSI and the execution ATR series are index-aligned with execCandles; the ATR series is
      // passed whole to mComputeExecutionLevels.
      var rsiSeries = RSI(closes, 14);
      var atrExecSeries = ATR(execCandles, 14);

      var macdSeries = MACD(closes, 12, 26, 9);
      // Undefined MACD values read as 0, which scores as bearish momentum in the comparisons
      // below.
      var macd = macdSeries.Item1[lastIndex] ?? 0m;
      var macdSignal = macdSeries.Item2[lastIndex] ?? 0m;
      var macdHist = macdSeries.Item3[lastIndex] ?? 0m;
      // The previous histogram value is needed for the turning-up and turning-down strength tests.
      var macdHistPrev = lastIndex > 0 ? (macdSeries.Item3[lastIndex - 1] ?? 0m) : 0m;

      // With the 220-candle precondition these fallbacks should rarely apply; when they do,
      // price-versus-EMA comparisons become ties.
      var ema50 = ema50Exec[lastIndex] ?? price;
      var ema200 = ema200Exec[lastIndex] ?? price;
      var rsi = rsiSeries[lastIndex] ?? 50m;

      // Trend is only a label on the result; scoring compares the EMAs directly.
      var trend = ema50 > ema200 ? "Bullish" : ema50 < ema200 ? "Bearish" : "Neutral";

      // ----- Profile knobs (model type)
      // Global threshold rule (GROSS): openScore >= openMinExec
      // Short threshold: score <= closeForPullback (+ 8 in bearish context)
      var openMinExec = 65;
      // The initial values equal the Normal profile, so an unknown model type behaves like Normal.
      var closeForPullback = 35;
      // Percentage distance from VWAP beyond which a same-direction entry counts as stretched and
      // is blocked.
      var minVwapDist = 3.0m;      // max VWAP stretch for entries
      // When no stable direction exists and price sits within this percentage of VWAP, the
      // sideways filter engages.
      var trendVwapMax = 0.8m;     // sideways band around VWAP
      // Percentage band used by the low-ATR range filter.
      var tightRange = 1.2m;       // range band around VWAP
      // Despite its name this flag gates both longs and shorts inside the sideways regime.
      var allowPullbackLong = false;

      // Looser profiles lower the long threshold, raise the short threshold, tolerate more VWAP
      // stretch and narrow the sideways bands.
      switch (modelType)
      {
        case TAdvisoryModelType.Conservative:
          openMinExec = 68;
          closeForPullback = 32;
          minVwapDist = 2.5m;
          trendVwapMax = 0.9m;
          tightRange = 1.3m;
          allowPullbackLong = false;
          break;

        // Normal repeats the defaults explicitly.
        case TAdvisoryModelType.Normal:
          openMinExec = 65;
          closeForPullback = 35;
          minVwapDist = 3.0m;
          trendVwapMax = 0.8m;
          tightRange = 1.2m;
          allowPullbackLong = false;
          break;

        // Moderate, Moderate_A and Moderate_B share identical knobs here; they differ only where
        // later code checks them by name.
        case TAdvisoryModelType.Moderate:
          openMinExec = 62;
          closeForPullback = 38;
          minVwapDist = 3.5m;
          trendVwapMax = 0.7m;
          tightRange = 1.1m;
          allowPullbackLong = true;
          break;

        case TAdvisoryModelType.Moderate_A:
          openMinExec = 62;
          closeForPullback = 38;
          minVwapDist = 3.5m;
          trendVwapMax = 0.7m;
          tightRange = 1.1m;
          allowPullbackLong = true;
          break;

        case TAdvisoryModelType.Moderate_B:
          openMinExec = 62;
          closeForPullback = 38;
          minVwapDist = 3.5m;
          trendVwapMax = 0.7m;
          tightRange = 1.1m;
          allowPullbackLong = true;
          break;

        // Risk is the loosest profile: long at 60, short at 40 (48 when bearish).
        case TAdvisoryModelType.Risk:
          openMinExec = 60;
          closeForPullback = 40;
          minVwapDist = 4.0m;
          trendVwapMax = 0.6m;
          tightRange = 1.0m;
          allowPullbackLong = true;
          break;

        default:
          break;
      }

      // ----- GROSS DecisionScore (no PnL/WinRate/ReEntry/Exhaustion here)
      var score = 50;

      // Trend context (EMA50 vs EMA200)
      score += ema50 > ema200 ? 10 : -10;

      // Exec EMA50 vs price
      score += price > ema50 ? 6 : -6;

      // MACD momentum (gross)
      score += macd > macdSignal ? 8 : -8;
      // Each indicator adds or subtracts a fixed weight around the neutral 50, so the score moves
      // symmetrically with bullish or bearish readings.
      score += macdHist > 0 ? 4 : -4;

      // RSI band
      if (rsi >= 50m && rsi <= 65m) score += 8;
      else if (rsi > 70m || rsi < 30m) score -= 8;
      else score -= 4;

      // Short-window structure nudge
      if (execCandles.Count >= 6)
      {
        // The last five candles include the current one; the score rises when price sits above the
        // midpoint of their high–low range. With the 220-candle precondition the count guard is
        // always met.
        var last5High = execCandles.Skip(execCandles.Count - 5).Max(c => c.High);
        var last5Low = execCandles.Skip(execCandles.Count - 5).Min(c => c.Low);
        score += price > (last5High + last5Low) / 2m ? 6 : -6;
      }

      // ----- Optional performance context (meta only; do NOT change indicator math)
      var trades = TFuturesTradeTracker.MapFuturesClosedOutcomes(recentTrades, symbol, lookbackTrades);

      // Performance context only nudges the score by ±4, and only when it agrees with a stable
      // market direction.
      if (trades != null && trades.Count > 0 && lookbackTrades > 0)
      {
        // The win rate is a fraction here, compared against 0.55 and 0.45.
        var winRateCtx = ComputeWinRateFromOutcomes(trades, trades.Count);
        if (winRateCtx > 0.55m && market.StableUp) score += 4;      // mild
        if (winRateCtx < 0.45m && market.StableDown) score -= 4;    // mild
      }

      // VWAP + State feed score (bounded, advisory-only)
      score += market.ScoreAdjustment;

      // Clamping keeps the score in 0–100: an all-bullish reading gives 50+10+6+8+4+8+6 = 92, and
      // the win-rate bonus plus market.ScoreAdjustment can push it past 100.
      if (score > 100) score = 100;
      if (score < 0) score = 0;

      // This snapshot, reported as RawScore, is taken before the post-stop-loss penalty;
      // Confidence uses the later, possibly reduced score.
      var rawScoreWithVwap = score;

      // MACD boolean flags (kept for trend-guards)
      var macdTurningUp = (macd > macdSignal) && (macdHist > 0) && (macdHist > Math.Abs(0.5m * macdHistPrev));
      // Turning requires MACD on the right side of signal, histogram on the right side of zero,
      // and histogram magnitude above half the previous one: previous 0.4 and current 0.25 passes
      // because 0.25 > 0.2.
      var macdTurningDown = (macd < macdSignal) && (macdHist < 0) && (Math.Abs(macdHist) > Math.Abs(0.5m * macdHistPrev));

      // RSI of exactly 50 counts as healthy for both directions.
      var healthyLong = rsi >= 50m && rsi <= 70m;
      var healthyShort = rsi <= 50m && rsi >= 30m;

      // When EMA50 equals EMA200, both bullish and bearish can hold at once; the score thresholds
      // then decide.
      var bullish = market.StableUp || (ema50 >= ema200 && price >= ema50) || (useVwap && ema50 >= ema200 && price >= vwapFinal);
      var bearish = market.StableDown || (ema50 <= ema200 && price <= ema50) || (useVwap && ema50 <= ema200 && price <= vwapFinal);

      // A long needs the score at or above the profile threshold, a bullish bias, and either MACD
      // turning up or RSI in 50–70.
      var longTop = score >= openMinExec && bullish && (macdTurningUp || healthyLong);

      // Bearish context relaxes the short threshold
      var shortMaxScore = bearish ? closeForPullback + 8 : closeForPullback;
      // In Normal, a bearish context lets shorts qualify with a score up to 35+8 = 43.
      var shortTop = score <= shortMaxScore && bearish && (macdTurningDown || healthyShort);

      // --- Candidate + extreme filters
      bool candidateLong = longTop && !market.StableDown;
      bool candidateShort = shortTop && !market.StableUp;
      // Shock-dump exhaustion gate (mirror of shake-out gate for shorts):
      // After a VWAP shock event, in StableDown with deep oversold RSI,
      // reversals to the upside are high-probability. Block fresh SHORT entries
      // to avoid chasing the exhaustion and getting stopped out.
      bool shockExhaustionShort = vwapShock && market.StableDown && rsi < 35m;
      // This exhaustion gate only ever removes shorts; longs are unaffected.
      if (shockExhaustionShort)
        candidateShort = false;

      // In Normal, a VWAP distance of +3.4% exceeds the 3.0 limit and blocks a long; shorts are
      // blocked at -3.4%.
      bool stretchedUp = useVwap && vwapDistPct > minVwapDist;
      bool stretchedDown = useVwap && vwapDistPct < -minVwapDist;

      if (candidateLong && stretchedUp)
        candidateLong = false;

      if (candidateShort && stretchedDown)
        candidateShort = false;

      // The range flag needs low ATR, price within tightRange% of VWAP and no stable direction; it
      // does not require useVwap, so a zero distance from a missing VWAP also qualifies.
      bool rangeFlag = atrLow && Math.Abs(vwapDistPct) < tightRange && !market.StableUp && !market.StableDown;
      // The sideways flag additionally needs usable VWAP and no high volatility.
      bool trendFlag = !market.StableUp && !market.StableDown && !highVol && useVwap && Math.Abs(vwapDistPct) < trendVwapMax;

      // Severe vol: block all entries
      if (severe)
      {
        // Severe conditions override every profile and skip the range and sideways logic.
        candidateLong = false;
        candidateShort = false;
      }
      else
      {
        // Range regime: disabled for Conservative/Normal, otherwise requires MACD momentum
        if (rangeFlag)
        {
          // Conservative and Normal never trade a low-ATR range.
          if (modelType == TAdvisoryModelType.Conservative || modelType == TAdvisoryModelType.Normal)
          {
            candidateLong = false;
            candidateShort = false;
          }
          else if (!macdTurningUp && !macdTurningDown)
          {
            // Other profiles trade a range only when MACD shows a turn in either direction.
            candidateLong = false;
            candidateShort = false;
          }
        }

        if (trendFlag)
        {
          // Sideways regime: only profiles allowing pullbacks may trade, and only with MACD confirmation.
          if (!allowPullbackLong)
          {
            // Profiles without pullback permission stand aside in the sideways regime.
            candidateLong = false;
            candidateShort = false;
          }
          else
          {
            // With permission, each direction still needs its own MACD turn.
            if (candidateLong && !macdTurningUp)
              candidateLong = false;

            if (candidateShort && !macdTurningDown)
              candidateShort = false;
          }
        }
      }

      // Both candidates cannot be true together: the long threshold is at least 60 and the short
      // threshold at most 48.
      var config = candidateLong ? "LONG" : candidateShort ? "SHORT" : "NO TRADE";

      // -----------------------------
      // ReEntryFlags / PostWinExhaustionFlag
      // -----------------------------
      bool isReEntry = false;
      bool postWinExhaustion = false;

      TAdvisorySignal referenceSignal = null;

      // Re-entry checks run only for a candidate direction and when a trade history was passed in.
      if (config != "NO TRADE" && recentTrades != null && recentTrades.Count > 0)
      {
        // The reference signal is looked up per symbol and regime timeframe, not execution
        // timeframe.
        referenceSignal = TAdvisorySignalTracker.GetReferenceForReEntry(symbol, regimeTimeframe);
        if (referenceSignal != null && referenceSignal.Entry > 0m && atrRegime > 0m)
        {
          if (referenceSignal.ClosedAt.HasValue)
          {
            bool sameDirection = string.Equals(referenceSignal.Direction, config, StringComparison.OrdinalIgnoreCase);
            // Distance from the previous entry in regime ATRs: price 100.5, reference entry 100
            // and ATR 1 give 0.5, below the 0.60 limit.
            decimal distInAtr = Math.Abs(price - referenceSignal.Entry) / atrRegime;
            // Elapsed time uses the wall clock, not the last candle time, so replays of old
            // candles see large ages.
            TimeSpan sinceClose = DateTime.UtcNow - referenceSignal.ClosedAt.Value;

            // A re-entry is the same direction, close to the previous entry, within 90 minutes of
            // its close.
            if (sameDirection && distInAtr < 0.60m && sinceClose < TimeSpan.FromMinutes(90))
              isReEntry = true;

            // Post-win exhaustion is a subset of re-entry where the reference closed as a win.
            if (isReEntry && referenceSignal.Outcome == TAdvisorySignalOutcome.Win && sinceClose < TimeSpan.FromMinutes(120))
              postWinExhaustion = true;
          }
        }
      }

      // -----------------------------
      // Exec Levels (BTC pre-sizing inside)
      // -----------------------------
      var eff = mComputeExecutionLevels(
          execCandles,
          atrExecSeries,
          lastIndex,
          config,
          price,
          atrRegime,
          ema50,
          ema200,
          macd,
          macdSignal,
          macdHist,
          market,
          atrHigh,
          atrMid,
          atrLow,
          highVol,
          vwapShock,
          isReEntry,
          postWinExhaustion,
          modelType,
          atrSLmult,
          atrTP1mult,
          atrTP2mult);

      // Entry, stop and targets come from mComputeExecutionLevels, which also receives config, so
      // it can return levels for NO TRADE too.
      var entry = eff.Entry;
      var sl = eff.StopLoss;
      var tp1 = eff.TakeProfit1;
      var tp2 = eff.TakeProfit2;
      var atr = eff.LastAtr;
      // The floor actually used for execution ATR is kept only for the rationale.
      var atrFloorUsed = eff.AtrFloor;

      // Post-SL cool-down: detect recent SL zone touch (prevents immediate re-entry into the same squeeze/dump zone)
      TimeSpan? lastSlTouchAgo = null;
      bool postSlPressureActive = false;

      // A stop-loss of 0 means no level was produced, so the touch check is skipped.
      if (config != "NO TRADE" && sl != 0m)
      {
        bool isLongCfg = config.Equals("LONG", StringComparison.OrdinalIgnoreCase);

        var postSlLookback = TimeSpan.FromMinutes(90);
        var postSlWindow = TimeSpan.FromMinutes(10);
        // A 0.10% band around the stop price counts as touching it.
        decimal slZonePct = 0.001m;       // 0.10% band around SL
        decimal widenPctAtr = 0.5m;       // widen by 0.5 * ATR

        // The lookback is measured back from the last candle time over the execution candles.
        lastSlTouchAgo = TimeSinceLastLevelTouch(
            execCandles,
            lastExec.Time,
            sl,
            isLongCfg,
            zonePct: slZonePct,
            lookback: postSlLookback);

        // A touch within the last 10 minutes of a 90-minute lookback counts as recent pressure.
        if (lastSlTouchAgo.HasValue && lastSlTouchAgo.Value < postSlWindow)
        {
          postSlPressureActive = true;

          // The stop is pushed away from entry by half an execution ATR: ATR 200 moves a long stop
          // from 9800 to 9700. Entry and targets stay put, so risk grows and R:R falls.
          var widenAmt = widenPctAtr * atr;
          if (isLongCfg) sl -= widenAmt;
          else sl += widenAmt;

          // The 5-point penalty lowers Confidence but not RawScore, and is floored at 0 (a
          // short's raises the score, capped at 100).
          score = isLongCfg ? Math.Max(score - 5, 0) : Math.Min(score + 5, 100);
        }
      }

      // PnL + WinRate from the mapped futures closed outcomes
      var (pnl, winRate) = mComputePnLLookbackFromFutures(trades);

      // ----- BTC allocation: compute first, then project PnL-at-TP/SL amounts (BTC amounts)
      var btcMaxTrade = entry > 0 ? (btcTradeAmount / entry) : 0m;
      // btcTradeAmount is a quote amount converted to base quantity at entry: 1000 quote at entry
      // 50000 gives 0.02, and 50% trades 0.01, worth 500 quote.
      var btcToTrade = btcMaxTrade * (btcTradePercent / 100m);

      // Position value in QUOTE
      var btcToTradeQuote = entry * btcToTrade;

      decimal tp1Amt = 0m, tp2Amt = 0m, slAmt = 0m;
      bool isLong = string.Equals(config, "LONG", StringComparison.OrdinalIgnoreCase);

      // Returns the move to a target as a percentage of entry, sign-flipped for shorts so profit
      // is positive: short entry 100 with TP 97 gives +3.
      Func<decimal, decimal?> pctFromEntry = (targetPrice) =>
      {
        if (entry <= 0m) return null;
        var raw = ((targetPrice - entry) / entry) * 100m;
        return isLong ? raw : -raw; // SHORT profit when price goes down
      };

      decimal? tp1Pct = 0m;
      decimal? tp2Pct = 0m;
      decimal? slPct = 0m;

      // Amounts are quote profit per level, positive for targets and negative for the stop when
      // levels sit on the expected sides of entry.
      if (config != "NO TRADE" && btcToTrade > 0m)
      {
        // Use tp1 for clearing (mirror for SHORT config)
        tp1Amt = isLong ? (tp1 - entry) * btcToTrade : (entry - tp1) * btcToTrade;
        tp2Amt = isLong ? (tp2 - entry) * btcToTrade : (entry - tp2) * btcToTrade;
        slAmt = isLong ? (sl - entry) * btcToTrade : (entry - sl) * btcToTrade;

        tp1Pct = pctFromEntry(tp1);
        tp2Pct = pctFromEntry(tp2);
        slPct = pctFromEntry(sl);
      }

      // UI/sim threshold: minimum quantity and minimum quote value
      if (config != "NO TRADE")
      {
        // Positions under 10 quote value or effectively zero quantity are downgraded to NO TRADE
        // and their amounts zeroed.
        if (btcToTrade <= 0.00000001m || btcToTradeQuote < 10m)
        {
          config = "NO TRADE";
          btcToTrade = 0m;
          tp1Amt = tp2Amt = slAmt = 0m;
        }
      }

      // Determine Confidence (flip for SHORT so higher = more "short-favorable")
      int confidence = 0;
      // Confidence for a short is inverted, so a short score of 30 reports 70.
      if (config == "LONG")
        confidence = score;
      else if (config == "SHORT")
        confidence = 100 - score;

      // For NO TRADE every level, amount, percentage and quantity is forced to 0, while
      // BTCMaxTrade and indicator values are still reported.
      var result = new TAdvisoryResult()
      {
        Symbol = symbol,
        Timeframe = execTimeframe,
        RegimeTimeframe = regimeTimeframe,
        ExecTimeframe = execTimeframe,
        AsOf = lastExec.Time,
        Trend = trend,

        // IMPORTANT: Confidence should be 0 for NO TRADE
        Confidence = config == "NO TRADE" ? 0 : confidence,

        RawScore = rawScoreWithVwap,
        Recommendation = config,

        Entry = config == "NO TRADE" ? 0m : entry,
        StopLoss = config == "NO TRADE" ? 0m : sl,
        TakeProfit1 = config == "NO TRADE" ? 0m : tp1,
        TakeProfit2 = config == "NO TRADE" ? 0m : tp2,

        TakeProfit1Amount = config == "NO TRADE" ? 0m : tp1Amt,
        TakeProfit2Amount = config == "NO TRADE" ? 0m : tp2Amt,
        StopLossAmount = config == "NO TRADE" ? 0m : slAmt,

        TP1Pct = config == "NO TRADE" ? 0m : tp1Pct ?? 0m,
        TP2Pct = config == "NO TRADE" ? 0m : tp2Pct ?? 0m,
        SLPct = config == "NO TRADE" ? 0m : slPct ?? 0m,

        BTCMaxTrade = btcMaxTrade,
        // IMPORTANT: BTCToTrade must be 0 for NO TRADE
        BTCToTrade = config == "NO TRADE" ? 0m : btcToTrade,

        Ema200 = ema200,
        Ema50 = ema50,
        Rsi = rsi,

        VWAP = vwapFinal,
        VWAPDistPct = vwapDistPct,
        VWAPShock = vwapShock,
        HighVol = highVol,

        Vol = market.Vol_Final,
        VolThresholdLow = volThreshold,
        VolThresholdHigh = volThreshold * 1.5m,

        Leverage = leverage,
        Atr = atr,
        AtrRegime = atrRegime,
        Pnl = pnl,
        WinRate = winRate,
        IsReEntry = isReEntry,
        PostWinExhaustion = postWinExhaustion
      };

      // --- Enforce minimum RiskReward based on model policy
      if (config != "NO TRADE" && btcToTrade > 0m && tp1Amt != 0m && slAmt != 0m)
      {
        // This gate only runs for a sized trade with nonzero TP1 and stop amounts.
        var absTp1Amt = Math.Abs(tp1Amt);
        var absTp2Amt = Math.Abs(tp2Amt);
        var absSlAmt = Math.Abs(slAmt);

        if (absSlAmt > 0m && absTp1Amt > 0m)
        {
          decimal minRR;
          // Unknown model types fall back to the Normal minimum of 1.00.
          switch (modelType)
          {
            case TAdvisoryModelType.Conservative:
              minRR = 1.10m; // model sets stricter R:R
              break;
            case TAdvisoryModelType.Normal:
              minRR = 1.00m;
              break;
            case TAdvisoryModelType.Moderate:
              minRR = 0.80m; // allows slightly worse R:R
              break;
            case TAdvisoryModelType.Moderate_A:
              minRR = 0.80m;
              break;
            case TAdvisoryModelType.Moderate_B:
              minRR = 0.80m;
              break;
            case TAdvisoryModelType.Risk:
              minRR = 0.70m; // risk profile accepts even weaker R:R
              break;
            default:
              minRR = 1.00m;
              break;
          }

          // High ATR relaxes the floor by 0.05; low ATR with a stable direction tightens it by
          // 0.05. Risk in high ATR ends at 0.65, Conservative in stable low ATR at 1.15.
          if (atrHigh)
            minRR -= 0.05m;

          if (atrLow)
          {
            if (market.StableUp || market.StableDown)
              minRR += 0.05m;
          }
          // The clamp keeps the minimum within 0.60–1.20 whatever the profile and adjustments.
          if (minRR < 0.60m) minRR = 0.60m;    // sane lower bound
          if (minRR > 1.20m) minRR = 1.20m;    // allow higher min R:R for strict model

          // TP1 reward over stop risk: 18 quote at TP1 and 10 at the stop give 1.8.
          var currentRR = absTp1Amt / absSlAmt;
          _ = absTp2Amt / absSlAmt; // TP2 R:R currently not used for qualification

          // Streak guardrail (may block the trade or scale its size)
          int winStreak = GetWinStreak(recentTrades, 20);
          int lossStreak = GetLossStreak(recentTrades, 20);
          TStreakGuardrail guardrail = TStreakGuardrail.mComputeStreakGuardrail(
                                confidence,
                                winStreak,
                                lossStreak,
                                postWinExhaustion,
                                highVol,
                                vwapShock);

          // A blocked trade returns immediately, so net metrics and the indicator rationale lines
          // below are not added.
          if (guardrail.BlockTrade)
          {
            mClearTrade(result);
            result.Recommendation = "NO TRADE";
            result.Rationale.Add("NO TRADE: Streak guardrail triggered. " + guardrail.Reason);
            result.GateReason = guardrail.Reason;
            result.CoolDown = guardrail.Cooldown;

            if (guardrail.Cooldown.HasValue)
            {
              // An existing cooldown is never overwritten or extended; only its remaining time is
              // reported.
              if (!TTradeCooldownRegistry.mIsInCooldown(symbol, regimeTimeframe, out TimeSpan remaining))
              {
                TTradeCooldownRegistry.mSetCooldown(symbol, regimeTimeframe, guardrail.Cooldown.Value);
                result.Rationale.Add($"Cooldown set: {guardrail.Cooldown.Value.TotalMinutes:F0} minutes.");
              }
              else
              {
                result.Rationale.Add($"Cooldown already active: remaining {remaining.TotalMinutes:F0} minutes.");
              }
            }
            return result;
          }

          result.CoolDown = guardrail.Cooldown;
          result.GateReason = guardrail.Reason;

          // The guardrail can scale size down; a result of zero or less ends the analysis as NO
          // TRADE.
          var baseQty = btcToTrade;
          var sizedQty = mApplySizeMultiplier(baseQty, guardrail.SizeMultiplier);
          if (sizedQty <= 0m)
          {
            mClearTrade(result);
            result.Recommendation = "NO TRADE";
            result.Rationale.Add($"NO TRADE: sizeMultiplier reduced qty below minimum. baseQty={baseQty}, mult={guardrail.SizeMultiplier}");
            return result;
          }

          btcToTrade = sizedQty;
          // Amounts are recomputed for the scaled quantity; currentRR stays valid because reward
          // and risk scale by the same factor.
          tp1Amt = isLong ? (tp1 - entry) * btcToTrade : (entry - tp1) * btcToTrade;
          tp2Amt = isLong ? (tp2 - entry) * btcToTrade : (entry - tp2) * btcToTrade;
          slAmt = isLong ? (sl - entry) * btcToTrade : (entry - sl) * btcToTrade;

          absTp1Amt = Math.Abs(tp1Amt);
          absTp2Amt = Math.Abs(tp2Amt);
          absSlAmt = Math.Abs(slAmt);

          result.TakeProfit1Amount = tp1Amt;
          result.TakeProfit2Amount = tp2Amt;
          result.StopLossAmount = slAmt;
          result.BTCToTrade = btcToTrade;

          // Net expected value (EV) on the TP1/SL payoffs
          decimal pNetOnSL = ComputeEmpiricalPNet(
                                confidence,       // DecisionScore drives table bucket
                                highVol,
                                vwapShock,
                                isReEntry,
                                postWinExhaustion,
                                adv5: 0,
                                adv15: 0
                            );

          // Expected value charges the stop amount with the loss probability: p 0.55, TP1 18 and
          // stop 10 give 0.55×18 − 0.45×10 = 5.4.
          decimal cost = (1 - pNetOnSL) * absSlAmt;
          decimal evOnSL = pNetOnSL * absTp1Amt - cost;
          _ = pNetOnSL * absTp2Amt - cost; // evOnTP2 (optional)

          // Decide if TP1 may be pushed toward TP2 when R:R is below the floor
          bool canForceByTP1Push = (modelType == TAdvisoryModelType.Moderate ||
                                    modelType == TAdvisoryModelType.Moderate_A ||
                                    modelType == TAdvisoryModelType.Moderate_B ||
                                    modelType == TAdvisoryModelType.Risk);
          // 999 exceeds any possible confidence, so Conservative and Normal never push TP1.
          int forceScoreMin = modelType == TAdvisoryModelType.Moderate ? 70 :
                              modelType == TAdvisoryModelType.Moderate_A ? 70 :
                              modelType == TAdvisoryModelType.Moderate_B ? 70 :
                              modelType == TAdvisoryModelType.Risk ? 65 :
                              999; // conservative/Normal never trigger

          bool hasTP2 = tp2 > 0m;

          // The 0.0005 tolerance avoids rejecting ratios that fall short of the minimum only by
          // rounding.
          if (canForceByTP1Push && hasTP2 && confidence >= forceScoreMin && currentRR + 0.0005m < minRR)
          {
            // Keep distance to SL; move TP1 out to the minimum R:R, capped at TP2
            decimal pipA = Math.Abs(entry - sl);
            // pipA is the price distance to the stop, which already includes any post-stop-loss
            // widening.
            if (pipA > 0m)
            {
              // With entry 100, stop 98 and minimum 1.0, TP1 needs 2 points, moving to 102 unless
              // TP2 is nearer.
              decimal tp1DistNeeded = minRR * pipA;

              if (config == "LONG")
              {
                decimal candidateTP1 = entry + tp1DistNeeded;
                if (candidateTP1 > tp2)
                  candidateTP1 = tp2;
                // TP1 only moves farther from entry, never closer, and never past TP2.
                if (candidateTP1 > tp1)
                  tp1 = candidateTP1;
              }
              else
              {
                // SHORT: mirrored
                decimal candidateTP1 = entry - tp1DistNeeded;
                // For shorts TP2 lies below entry, so the cap and the move use reversed
                // comparisons.
                if (candidateTP1 < tp2)
                  candidateTP1 = tp2;
                if (candidateTP1 < tp1)
                  tp1 = candidateTP1;
              }

              tp1Amt = isLong
                ? (tp1 - entry) * btcToTrade
                : (entry - tp1) * btcToTrade;

              // R:R and EV are recomputed with the same stop cost; only TP1 fields are updated on
              // the result.
              absTp1Amt = Math.Abs(tp1Amt);
              if (absTp1Amt > 0m)
              {
                currentRR = absTp1Amt / absSlAmt;
                evOnSL = pNetOnSL * absTp1Amt - cost;

                result.Rationale.Add($"TP1 auto-push applied: New R:R={currentRR:F2} (min {minRR:F2}).");
                result.TakeProfit1 = tp1;
                result.TakeProfit1Amount = tp1Amt;
                result.TP1Pct = pctFromEntry(tp1) ?? 0m;
              }
            }
          }

          result.ExpectedValue = evOnSL;
          result.RiskRewardRatio = currentRR;

          // Either a non-positive expected value or an R:R still below the minimum rejects the
          // trade.
          bool evFail = evOnSL <= 0m;
          bool rrFail = currentRR + 0.0005m < minRR;

          // All trade fields are zeroed here, while EV, R:R and the guardrail reason stay on the
          // result for display.
          if (evFail || rrFail)
          {
            result.Rationale.Add(
              $"NO TRADE: {(evFail ? "EV<=0" : "poor R:R")}. EV={evOnSL:F2}, p≈{pNetOnSL:P0}, R:R={currentRR:F2} (min {minRR:F2}), DecisionScore={confidence}.");
            result.Recommendation = "NO TRADE";
            result.Confidence = 0;
            result.BTCToTrade = 0m;
            result.Entry = 0m;
            result.StopLoss = 0m;
            result.TakeProfit1 = 0m;
            result.TakeProfit2 = 0m;
            result.TakeProfit1Amount = 0m;
            result.TakeProfit2Amount = 0m;
            result.StopLossAmount = 0m;
            result.TP1Pct = 0m;
            result.TP2Pct = 0m;
            result.SLPct = 0m;
            result.Rationale.Add("Trade levels cleared due to EV/RR filter.");
          }
          else
          {
            // The OK line records the values that passed, including any pushed TP1.
            result.Rationale.Add(
              $"MODEL (Gross) EV/RR OK: EV={evOnSL:F2}, p≈{pNetOnSL:P0}, R:R={currentRR:F2} (min {minRR:F2}), DecisionScore={confidence}.");
          }
        }
      }

      // Net metrics run for every result reaching this point, including NO TRADE, with the
      // possibly scaled quantity.
      mComputeNetMetrics(
                          result: result,
                          btcToTrade: btcToTrade,
                          entry: entry,
                          highVol: highVol,
                          vwapShock: vwapShock,
                          isReEntry: isReEntry,
                          postWinExhaustion: postWinExhaustion
                      );
      // Indicator rationale lines are appended after the EV/RR lines, so their order reflects
      // evaluation, not importance.
      result.Rationale.Add($"ExecTF={execTimeframe} | RegimeTF={regimeTimeframe} | ModelType={modelType}");

      // Rationale (gross decision first; performance context later)
      // Exec decision
      result.Rationale.Add($"EXEC EMA50 {(ema50 > ema200 ? ">" : "<")} EMA200 ({ema50:N2} vs {ema200:N2})");
      result.Rationale.Add($"EXEC Close {(price > ema50 ? "above" : "below")} EMA50");
      result.Rationale.Add($"EXEC MACD {(macd > macdSignal ? ">" : "<")} Signal ({macd:N3} vs {macdSignal:N3}), Hist: {macdHist:N4}");
      result.Rationale.Add($"EXEC RSI14 = {rsi:F1}");

      // Regime context
      result.Rationale.Add($"REGIME ATR14={atrRegime:F2} | ATRmean={atrRegimeMean:F2} | ATRratio={atrRegimeRatio:F2} => {(atrHigh ? "HIGH" : atrMid ? "MID" : "LOW")}");
      // Shows execution ATR after the floor, next to the floor and regime ATR it was compared
      // with.
      result.Rationale.Add($"ATR floor applied: execATR={atr:F2} (floor={atrFloorUsed:F2}, regimeATR={atrRegime:F2})");
      result.Rationale.Add($"VWAPShock={vwapShock} | UseVWAP={useVwap} | VWAPDist(exec)={vwapDistPct:F2}%");
      result.Rationale.Add($"VolThreshold ({regimeTimeframe}) = {volThreshold:F2} | VolFinal={market.Vol_Final:F2}");
      // WinRate comes from mComputePnLLookbackFromFutures and is printed with a percent sign.
      result.Rationale.Add($"Recent PnL = {result.Pnl:F2} | WinRate={result.WinRate:N1}%");
      result.Rationale.Add($"Market Summary → {market.Summary}");

      // Filter logs (high-signal)
      if (stretchedUp)
        result.Rationale.Add("Filter: Long blocked – price too extended above VWAP.");

      // Filter lines report which gates were active even if another gate had already removed the
      // candidate.
      if (stretchedDown)
        result.Rationale.Add("Filter: Short blocked – price too extended below VWAP.");

      if (trendFlag)
        result.Rationale.Add("Filter: Sideways regime (profile-driven).");

      if (severe)
        result.Rationale.Add("Filter: Extreme volatility (ATR high + Vol high) – skipping trade.");

      if (shockExhaustionShort)
        result.Rationale.Add("Filter: Shock dump exhaustion – avoiding fresh shorts (RSI low).");

      // Re-entry and stop-loss touch details are added only while a trade is still recommended.
      if (result.Recommendation != "NO TRADE")
      {
        result.Rationale.Add($"ReEntryFlags → isReEntry={isReEntry}, postWinExhaustion={postWinExhaustion}");
        if (referenceSignal != null)
        {
          if (referenceSignal.ClosedAt.HasValue)
          {
            // This age uses the last candle time, unlike the wall-clock age used to set the flags,
            // so the two can differ.
            var mins = (lastExec.Time.ToUniversalTime() - referenceSignal.ClosedAt.Value).TotalMinutes;
            result.Rationale.Add($"ReEntryRef → refDir={referenceSignal.Direction ?? ""}, refEntry={referenceSignal.Entry:F2}, refCloseAgeMin={mins:F0}");
          }
        }

        // A null touch time means no touch within the 90-minute lookback, or no check because the
        // stop was 0.
        if (lastSlTouchAgo.HasValue)
          result.Rationale.Add($"SL zone last touched {lastSlTouchAgo.Value.TotalMinutes:F1} minutes ago.");
        else
          result.Rationale.Add("SL zone not visited in the recent lookback window.");

        if (postSlPressureActive)
          result.Rationale.Add("Risk filter: SL touched very recently – SL widened,  score reduced.");
      }
      // optional: store candles used (off by default if you want lighter responses)
      if (logTrades)
      {
        // Copies the lists so the result does not reference the caller's collections.
        result.CandlesUsed = regimeCandles.ToList();
        result.ExecCandlesUsed = execCandles.ToList();
      }

      // optional: store trades used
      if (trades != null && trades.Count > 0 && lookbackTrades > 0)
      {
        // Counts wins among the most recent mapped outcomes, capped at lookbackTrades.
        var usedTrades = trades
            .OrderByDescending(t => t.TimeUtc)
            .Take(lookbackTrades)
            .ToList();
        if (usedTrades.Count > 0)
        {
          result.Rationale.Add($"Recent FUTURES trades used: {usedTrades.Count}, Wins: {usedTrades.Count(t => t.PnL > 0)}");
          if (logTrades)
          {
            // The attached list repeats the symbol, closed-state and nonzero-result filtering on
            // the raw records, taking at least one record.
            var usedFuturesTrades = recentTrades
                .Where(p => p != null)
                .Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .Where(p => !p.IsOpen)
                .Where(p => p.CloseTimeUtc.HasValue)
                .Where(p => p.RealizedPnl.GetValueOrDefault() != 0m || p.ExitPrice.GetValueOrDefault() > 0m)
                .OrderByDescending(p => p.CloseTimeUtc.Value)
                .Take(Math.Max(1, lookbackTrades))
                .ToList();

            result.TradesUsed = usedFuturesTrades;
          }
        }
      }
      return result;

    }
  }
}
