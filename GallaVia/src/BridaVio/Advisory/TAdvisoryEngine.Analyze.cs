/*
 * Turns a candle series and recent bot trades into one advisory: LONG, SHORT or NO TRADE, with
 * entry, stop-loss, two take-profits, position size, and gross and net expected value. Analyze
 * first computes EMA50/200, RSI14, ATR14 and MACD. It takes regime, VWAP and volatility readings
 * from TMarketStateEvaluator and TVolatilityAnalyzer, and folds everything into a 0–100 score that
 * is compared against thresholds chosen by modelType. A candidate direction then passes regime,
 * VWAP-extension, sideways and extreme-volatility filters, plus a re-entry check against
 * TAdvisorySignalTracker. ATR multiples, tuned by volatility band, regime, direction, re-entry and
 * profile, place the levels, and a recent stop touch can widen them. Sizing, a reward-to-risk and
 * EV gate, and a fee-and-slippage net estimate come last, and each step appends text to the
 * result's Rationale list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaVia;

namespace BridaVio.Advisory
{
    public partial class TAdvisoryEngine
    {
        #region Public Method

        /// <summary>
        /// Weak setups still return a full TAdvisoryResult; only a blank symbol or fewer than 60
        /// candles throw. The three ATR multipliers are base values that later steps scale, so the
        /// final stop and target distances differ from them. recentTrades and tracker may be null.
        /// Without trades, the win-rate adjustment, re-entry check and trade-count rationale are
        /// skipped. Without a tracker, the last candle close is the price for the PnL lookback.
        /// </summary>
        public TAdvisoryResult Analyze(
            string symbol,
            string timeframe,
            IList<TCandle> candles,
            IList<TBotTrade> recentTrades,
            bool includeOpenPositions,
            int lookbackTrades,
            decimal btcTradeAmount,
            decimal btcTradePercent,
            TAdvisoryModelType modelType, 
            TPriceTracker tracker = null,
            decimal atrSLmult = 1.2m,
            decimal atrTP1mult = 1.8m,
            decimal atrTP2mult = 3.0m)
        {
            if (string.IsNullOrWhiteSpace(symbol))
                throw new ArgumentException("symbol is required.", nameof(symbol));
            if (candles == null || candles.Count < 60)
                throw new ArgumentException("Not enough candles to analyze.", nameof(candles));

            // Only closes feed EMA, RSI and MACD; ATR gets the full candles because it also reads
            // highs and lows.
            var closes = candles.Select(x => x.Close).ToList();

            // Indicators
            var ema50 = EMA(closes, 50);
            var ema200 = EMA(closes, 200);
            var rsi14 = RSI(closes, 14);
            var atr14 = ATR(candles, 14);
            var macd = MACD(closes, 12, 26, 9);

            int last = candles.Count - 1;
            var c = candles[last];
            decimal close = c.Close;

            // Each indicator series is read at the last candle index, so it must line up
            // one-to-one with candles. A null value there falls back to a neutral reading: the
            // close for each EMA, which makes the trend Neutral when both are null, and 50 for
            // RSI.
            decimal ema50Val = ema50[last] ?? close;
            decimal ema200Val = ema200[last] ?? close;
            decimal rsiVal = rsi14[last] ?? 50m;
            // The ATR fallback is the last candle's range with a floor of 0.0001. This keeps
            // atrVal positive, so the ATR-unit distance in the re-entry check and the SL/TP
            // offsets never work from zero.
            decimal atrVal = atr14[last] ?? Math.Max(c.High - c.Low, 0.0001m);

            // MACD returns three aligned series: line, signal and histogram. A null value counts
            // as zero, which leaves macdUp and macdHistPos false.
            decimal macdVal = macd.Item1[last] ?? 0m;
            decimal sigVal = macd.Item2[last] ?? 0m;
            decimal histVal = macd.Item3[last] ?? 0m;
            // The previous histogram bar is used only by the momentum triggers, which compare the
            // current bar with half its magnitude.
            decimal prevHistVal = last > 0 ? (macd.Item3[last - 1] ?? 0m) : 0m;

            string trend = ema50Val > ema200Val ? "Bullish" : ema50Val < ema200Val ? "Bearish" : "Neutral";

            // ATR baseline
            var atrs = atr14.Where(a => a.HasValue).Select(a => a.Value).ToList();
            // atrAvg is the mean of every defined ATR value in the buffer, so atrRatio compares
            // the latest ATR with the whole window. With no defined values the ratio is 1, which
            // falls in the MID band.
            decimal atrAvg = atrs.Count > 0 ? atrs.Average() : atrVal;
            decimal atrRatio = atrAvg > 0 ? (atrVal / atrAvg) : 1m;

            // --- ATR Band ---
            bool atrLow = atrRatio <= 0.9m;                          // LOW ~ NEUTRAL
            // The bands do not overlap: ATR 130 against an average of 100 gives 1.30, still MID,
            // while 131 is HIGH. These bands drive extreme-volatility blocking, the SL/TP
            // multipliers and the minimum R:R.
            bool atrMid = atrRatio > 0.9m && atrRatio <= 1.3m;        // MID
            bool atrHigh = atrRatio > 1.3m;                           // HIGH

            // --- MarketState module (combines Volume/IV smooth, VWAP + shock, Stability, Regime) 
            var ms = TMarketStateEvaluator.Evaluate(candles, tracker, null);

            // Use threshold from returned volatility value
            decimal volThreshold = TVolatilityAnalyzer.ComputeVolatilityThreshold(
                candles: candles,                // OHLCV candles buffer
                atrPeriod: 14,                   // ATR(14)
                stdLookback: 50,                 // stddev of returns over 50 candles
                atrWeight: 0.60m,                // ATR share of the blend
                stdWeight: 0.4m,                 // stddev share of the blend
                minPct: 0.50m,                   // clamp output floor
                maxPct: 3.0m                     // clamp output ceiling
            );

            // Apply scaling factor depending on the timeframe text.
            volThreshold = TVolatilityAnalyzer.ApplyTimeframeMultiplier(volThreshold, timeframe);

            // VWAP / shock
            decimal vwap = ms.VWAP_Final;
            // A VWAP at or below 1e-7 is treated as absent, which also protects the percentage
            // division below.
            bool useVWAPGate = vwap > 1e-7m;
            bool vwapShock = ms.VWAPShock;
            // Signed distance from VWAP in percent, e.g. close 101 and VWAP 100 give +1.00. It
            // stays 0 when VWAP is unusable.
            decimal vwapDistPct = useVWAPGate ? ((close - vwap) / vwap * 100m) : 0m;
            // A VWAP shock keeps vwapDistPct computed and reported, but it turns off the VWAP
            // entry structure, the extension blocks and the Sideway flag, since those read
            // useVWAP.
            bool useVWAP = useVWAPGate && !vwapShock;

            // Derived flags
            bool highVol = ms.Vol_Final > volThreshold || atrHigh;
            // highVol needs either measure over its limit, while extremeVol needs both: a HIGH ATR
            // band and Vol_Final more than 10% above the timeframe-scaled threshold, e.g. above
            // 3.3 for a threshold of 3.0.
            bool extremeVol = atrHigh && ms.Vol_Final > (volThreshold * 1.10m);


            // PROFILE: thresholds
            //
            int LONG_TH = 65;      // baseline Long threshold
            // These baselines equal the Normal profile and stay in force for any modelType not
            // listed in the switch, which has no default branch.
            int SHORT_TH = 35;     // baseline Short threshold
            // Applied in both directions: more than +VWAP_LONG_MAX percent blocks longs, and below
            // minus the same value blocks shorts.
            decimal VWAP_LONG_MAX = 3.0m;      // block Long/Short if price is this % away from VWAP (extension)
            // SIDEWAYS_VWAP_MIN bounds the absolute VWAP distance for the Sideway flag, and
            // TUNE_SIDEWAYS does the same for the calm Avg_Sideway flag.
            decimal SIDEWAYS_VWAP_MIN = 0.8m;  // sideways when |close-VWAP| < this %
            decimal TUNE_SIDEWAYS = 1.2m;      // calm sideways when |close-VWAP| < this %
            // haveMaxProfit decides how Sideway acts: false removes both directions, true only
            // demands a momentum trigger.
            bool haveMaxProfit = false;

            // Moving from Conservative to Risk, LONG_TH falls and SHORT_TH rises, which widens the
            // score range that can yield a trade; the VWAP extension limit loosens and the
            // sideways distance bands shrink.
            switch (modelType)
            {
                case TAdvisoryModelType.Conservative:
                    LONG_TH = 68;
                    SHORT_TH = 32;
                    VWAP_LONG_MAX = 2.5m;
                    SIDEWAYS_VWAP_MIN = 0.9m;
                    TUNE_SIDEWAYS = 1.3m;
                    haveMaxProfit = false;
                    break;

                case TAdvisoryModelType.Normal:
                    LONG_TH = 65;
                    SHORT_TH = 35;
                    VWAP_LONG_MAX = 3.0m;
                    SIDEWAYS_VWAP_MIN = 0.8m;
                    TUNE_SIDEWAYS = 1.2m;
                    haveMaxProfit = false;
                    break;

                case TAdvisoryModelType.Moderate:
                    LONG_TH = 62;
                    SHORT_TH = 38;
                    VWAP_LONG_MAX = 3.5m;
                    SIDEWAYS_VWAP_MIN = 0.7m;
                    TUNE_SIDEWAYS = 1.1m;
                    haveMaxProfit = true;
                    break;

                case TAdvisoryModelType.Risk:
                    LONG_TH = 60;
                    SHORT_TH = 40;
                    VWAP_LONG_MAX = 4.0m;
                    SIDEWAYS_VWAP_MIN = 0.6m;
                    TUNE_SIDEWAYS = 1.0m;
                    haveMaxProfit = true;
                    break;
            }

            // ------------------ Scoring ------------------
            int score = 50;

            // EMA: Long/Short
            score += (ema50Val > ema200Val) ? 10 : -10;

            // Close vs EMA50
            score += (close > ema50Val) ? 6 : -6;

            // The score starts at 50 and each signal adds or subtracts a fixed amount: EMA cross
            // ±10, close vs EMA50 ±6, MACD vs signal ±8, histogram sign ±4, RSI +8/−4/−8 and
            // five-bar midpoint ±6. A fully bullish bar reaches 50+10+6+8+4+8+6 = 92 before the
            // win-rate and market-state adjustments. Equality always lands on the negative side,
            // e.g. a close exactly on EMA50 gives −6. RSI between 65 and 70 or between 30 and 50
            // takes the −4 middle case.
            bool macdUp = macdVal > sigVal;
            bool macdDown = macdVal < sigVal;
            bool macdHistPos = histVal > 0m;
            bool macdHistNeg = histVal < 0m;

            // MACD vs Signal: Long/Short
            score += macdUp ? 8 : -8;
            // MACD hist
            score += macdHistPos ? 4 : -4;

            // RSI: bonus for 50..65, penalty outside 30..70
            if (rsiVal >= 50m && rsiVal <= 65m)
                score += 8;              // healthy bullish RSI
            else if (rsiVal > 70 || rsiVal < 30)
                score -= 8;              // overbought / oversold penalty
            else
                score -= 4;

            // Price action vs candle midpoint
            if (candles.Count >= 6)
            {
                // _H5_ and _L5_ are the highest high and lowest low of the last five candles, the
                // current one included; a close above their midpoint adds 6.
                decimal _H5_ = candles.Skip(candles.Count - 5).Max(x => x.High);
                decimal _L5_ = candles.Skip(candles.Count - 5).Min(x => x.Low);
                score += (close > ((_H5_ + _L5_) / 2m)) ? 6 : -6;
            }

            // RecentWinRate bonus/penalty
            if (recentTrades != null && recentTrades.Count > 0 && lookbackTrades > 0)
            {
                // Keeps the newest lookbackTrades trades by Time; the adjustment runs only when
                // this selection is non-empty.
                var recentWRTrades = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
                if (recentWRTrades.Count > 0)
                {
                    // ComputeWinRateFIFO receives the full list and the lookback count. Its result
                    // moves the score only when it agrees with the regime: above 0.55 in a stable
                    // uptrend adds 4, below 0.45 in a stable downtrend subtracts 4, and values in
                    // between do nothing.
                    decimal recentWR = ComputeWinRateFIFO(recentTrades, lookbackTrades);
                    if (recentWR > 0.55m && ms.StableUp) score += 4;
                    if (recentWR < 0.45m && ms.StableDown) score -= 4;
                }
            }

            // MarketState additive bonus
            score += ms.ScoreAdjustment;

            // Clamping comes after ScoreAdjustment, so an overshoot such as 92 + 4 + 10 ends at
            // 100.
            score = Math.Max(0, Math.Min(100, score));
            // rawScore is taken before the stop-touch penalty, so RawScore never includes that
            // 5-point cut, while Confidence does.
            int rawScore = score; // may be adjusted later by the SL-touch risk filter

            // MACD momentum: histogram must clearly expand against the previous bar
            bool Long_Trigger = macdUp && macdHistPos && histVal > Math.Abs(0.5m * prevHistVal);
            // A trigger needs MACD and histogram on the same side, and a current histogram
            // magnitude above half the previous bar's. With a previous bar of 10, a current 6
            // passes (6 > 5) and 4 fails. A zero or null previous bar lets any non-zero histogram
            // on the right side pass.
            bool Short_Trigger = macdDown && macdHistNeg && Math.Abs(histVal) > Math.Abs(0.5m * prevHistVal);

            // RSI zones
            bool rsiLongZone = rsiVal >= 50m && rsiVal <= 70m;
            // RSI 50 lies in both zones; each zone is an alternative to the MACD trigger for its
            // side.
            bool rsiShortZone = rsiVal <= 50m && rsiVal >= 30m;

            // Trend / VWAP structure that allows an entry
            bool startWhenL = ms.StableUp || (ema50Val >= ema200Val && close >= ema50Val) || (useVWAP && ema50Val >= ema200Val && close >= vwap);

            // For entry structure a stable regime alone is enough. Otherwise price must sit on the
            // trend side of EMA50, or, when VWAP is usable, on the trend side of VWAP. Equalities
            // count, so flat EMAs permit either direction.
            bool startWhenS = ms.StableDown || (ema50Val <= ema200Val && close <= ema50Val) || (useVWAP && ema50Val <= ema200Val && close <= vwap);

            // cand
            bool cand_long = score >= LONG_TH & startWhenL && (Long_Trigger | rsiLongZone);
            // Because cand_short also requires startWhenS, a short is always judged against
            // SHORT_TH + 8, e.g. a score of 43 or less under Normal. LONG_TH stays above SHORT_TH
            // + 8 in every profile (68/40, 65/43, 62/46, 60/48), so one score never qualifies for
            // both sides.
            int execShortTh = startWhenS ? (SHORT_TH + 8) : SHORT_TH;
            // cand
            bool cand_short = score <= execShortTh & startWhenS && (Short_Trigger | rsiShortZone);

            // Regime suppression: block the countertrend side only
            bool finalLong = cand_long && !ms.StableDown;
            bool finalShort = cand_short && !ms.StableUp;

            // Fresh exhaustion rebound guard:
            // if post-shock selloff is already deeply oversold, avoid fresh countertrend shorts
            bool shockExhaustionForShort =
                vwapShock && ms.StableDown && rsiVal < 35m;

            // After a VWAP shock in a stable downtrend with RSI under 35, shorts are dropped; the
            // rationale reports the flag.
            if (shockExhaustionForShort)
                finalShort = false;

            // VWAP extension
            bool AvoidLong_VWAP_Overextended = useVWAP && vwapDistPct > VWAP_LONG_MAX;
            // Under Normal a close 3.2% above a usable VWAP cancels a long, while 2.9% does not.
            bool AvoidShort_VWAP_Oversold = useVWAP && vwapDistPct < -VWAP_LONG_MAX;

            if (finalLong && AvoidLong_VWAP_Overextended) finalLong = false;
            if (finalShort && AvoidShort_VWAP_Oversold) finalShort = false;

            // Calm sideways: low ATR, VWAP not stretched, no stable regime
            bool Avg_Sideway =
                atrLow &&
                Math.Abs(vwapDistPct) < TUNE_SIDEWAYS &&
                !ms.StableUp &&
                !ms.StableDown;

            // Avg_Sideway needs a low ATR band, a VWAP distance under TUNE_SIDEWAYS and no regime,
            // but not a usable VWAP, so with VWAP absent its distance test passes on 0. Sideway
            // needs a usable VWAP, no regime, no high volatility and a distance under the tighter
            // SIDEWAYS_VWAP_MIN.
            bool Sideway =
                !ms.StableUp &&
                !ms.StableDown &&
                !highVol &&
                useVWAP &&
                Math.Abs(vwapDistPct) < SIDEWAYS_VWAP_MIN;

            // Extreme volatility cancels both sides and skips the sideways rules; otherwise both
            // sideways rules may apply in turn.
            if (extremeVol)
            {
                // Extreme volatility world overrides entry logic
                finalLong = false;
                finalShort = false;
            }
            else
            {
                if (Avg_Sideway)
                {
                    // Conservative and Normal block every entry in calm sideways. Moderate and
                    // Risk block only when neither trigger fired, so a trigger on either side
                    // keeps both candidates.
                    if (modelType == TAdvisoryModelType.Conservative ||
                        modelType == TAdvisoryModelType.Normal)
                    {
                        // stricter models block calm sideways entirely
                        finalLong = false;
                        finalShort = false;
                    }
                    else if (!Long_Trigger && !Short_Trigger)
                    {
                        // looser/risky models tolerate "calm" only with a momentum trigger
                        finalLong = false;
                        finalShort = false;
                    }
                }


                if (Sideway)
                {
                    // haveMaxProfit is false for Conservative, Normal and unlisted profiles, so
                    // Sideway removes any trade. For Moderate and Risk, each side survives only
                    // with its own MACD trigger, which drops entries that rested on the RSI zone
                    // alone.
                    if (haveMaxProfit == false)
                    {
                        // HARD BLOCK
                        finalLong = false;
                        finalShort = false;
                    }
                    else
                    {
                        // ADD-ON rule: only with a directional trigger
                        if (finalLong && !Long_Trigger) finalLong = false;
                        if (finalShort && !Short_Trigger) finalShort = false;
                    }
                }
            }

            // DECISION LAYER: convert threshold into final trade
            string rec = finalLong ? "LONG" : finalShort ? "SHORT" : "NO TRADE";

            // Re-entry flags
            bool isReEntry = false;
            // isReEntry marks a same-direction signal close to a recently closed reference entry;
            // postWinExhaustion also requires that the reference closed as a Win. Both only adjust
            // SL/TP factors and the EV probability inputs; neither blocks a trade.
            bool postWinExhaustion = false;

            TAdvisorySignal refEntrySig = null;
            // The reference lookup runs only for an actionable recommendation with trade history;
            // refEntrySig is kept for the rationale.
            if (rec != "NO TRADE" && recentTrades != null && recentTrades.Count > 0)
            {
                refEntrySig = TAdvisorySignalTracker.GetReferenceForReEntry(symbol, timeframe);

                // A positive reference entry and ATR are required because the distance is measured
                // in ATR units.
                if (refEntrySig != null && refEntrySig.Entry > 0 && atrVal > 0)
                {
                    // requires ClosedAt present and same direction
                    if (refEntrySig.ClosedAt != null)
                    {
                        bool sameDir = string.Equals(refEntrySig.Direction, rec, StringComparison.OrdinalIgnoreCase);
                        // The price gap in ATRs, e.g. close 100.3, reference 100.0 and ATR 1.0
                        // give 0.3, under the 0.6 limit.
                        decimal dist = Math.Abs(close - refEntrySig.Entry) / atrVal;
                        // The age uses the current UTC clock rather than the candle time, so the
                        // 90-minute window depends on when Analyze runs.
                        TimeSpan closedAge = DateTime.UtcNow - refEntrySig.ClosedAt.Value;

                        if (sameDir && dist < 0.6m && closedAge < TimeSpan.FromMinutes(90))
                            isReEntry = true;

                        if (isReEntry && refEntrySig.Outcome == TAdvisorySignalOutcome.Win &&
                            closedAge < TimeSpan.FromMinutes(120))
                            postWinExhaustion = true;
                    }
                }
            }

            // -----------------------------
            // SL/TP
            // -----------------------------
            decimal useSLmult = atrSLmult;
            // SL/TP distances are ATR multiples. They start from the caller's bases and are
            // adjusted in a fixed order: ATR band, volatility/regime bounds, short widening,
            // re-entry factors, then mApplyRiskProfile. Reordering changes the results, because
            // the bounds compare against the bases with Math.Max and Math.Min.
            decimal useTP1mult = atrTP1mult;
            decimal useTP2mult = atrTP2mult;

            // Vol-aware tightening
            if (atrHigh)
            {
                // HIGH band: a wider stop and nearer targets, e.g. bases 1.2/1.8/3.0 become
                // 2.04/1.62/2.70.
                useSLmult = atrSLmult * 1.7m;
                useTP1mult = atrTP1mult * 0.9m;
                useTP2mult = atrTP2mult * 0.9m;
            }
            else if (atrMid)
            {
                // MID band: 1.2/1.8/3.0 becomes 1.56/1.71/2.85.
                useSLmult = atrSLmult * 1.3m;
                useTP1mult = atrTP1mult * 0.95m;
                useTP2mult = atrTP2mult * 0.95m;
            }
            else if (atrLow && ms.StableUp)
            {
                // LOW band with a stable uptrend tightens to 1.08/1.89/3.15; LOW without it keeps
                // the bases.
                useSLmult = atrSLmult * 0.9m;
                useTP1mult = atrTP1mult * 1.05m;
                useTP2mult = atrTP2mult * 1.05m;
            }

            // These bounds only limit the band result. In high volatility or a stable downtrend,
            // SL is at least 1.1× base and targets at most 0.95×, so a LOW-band 1.2/1.8/3.0
            // becomes 1.32/1.71/2.85, while a HIGH-band SL of 2.04 stays. A stable uptrend without
            // high volatility caps SL at 0.95× and lifts targets to at least 1.05×.
            if (highVol || ms.StableDown)
            {
                useSLmult = Math.Max(useSLmult, atrSLmult * 1.1m);
                useTP1mult = Math.Min(useTP1mult, atrTP1mult * 0.95m);
                useTP2mult = Math.Min(useTP2mult, atrTP2mult * 0.95m);
            }
            else if (ms.StableUp && !highVol)
            {
                useSLmult = Math.Min(useSLmult, atrSLmult * 0.95m);
                useTP1mult = Math.Max(useTP1mult, atrTP1mult * 1.05m);
                useTP2mult = Math.Max(useTP2mult, atrTP2mult * 1.05m);
            }

            // Shorts get a further 10% wider stop and 3% farther targets, e.g. MID 1.56/1.71/2.85
            // becomes 1.716/1.7613/2.9355.
            if (rec == "SHORT")
            {
                useSLmult *= 1.10m;     // SHORT: wider SL
                useTP1mult *= 1.03m;
                useTP2mult *= 1.03m;
            }

            // Re-entry / post-win adjustments
            if (rec != "NO TRADE" && (isReEntry || postWinExhaustion))
            {
                // Re-entry widens SL by 12% and pulls TP1 in by 6% and TP2 by 3%. Post-win
                // exhaustion multiplies on top, giving combined factors 1.1872, 0.8648 and 0.9312.
                decimal slFactor = isReEntry ? 1.12m : 1.00m;
                decimal tp1Factor = isReEntry ? 0.94m : 1.00m;
                decimal tp2Factor = isReEntry ? 0.97m : 1.00m;

                if (postWinExhaustion)
                {
                    slFactor *= 1.06m;   // bigger SL
                    tp1Factor *= 0.92m;  // earlier TP1
                    tp2Factor *= 0.96m;  // earlier TP2
                }

                // Conservative applies only 70% of the adjustment
                if (modelType == TAdvisoryModelType.Conservative)
                {
                    // Conservative keeps 70% of each factor's distance from 1, so the combined
                    // 1.1872/0.8648/0.9312 become 1.13104/0.90536/0.95184.
                    slFactor = 1.00m + (slFactor - 1.00m) * 0.70m;
                    tp1Factor = 1.00m - (1.00m - tp1Factor) * 0.70m;
                    tp2Factor = 1.00m - (1.00m - tp2Factor) * 0.70m;
                }

                useSLmult *= slFactor;
                useTP1mult *= tp1Factor;
                useTP2mult *= tp2Factor;

                // The uneven target factors could leave TP2 short of TP1; in that case TP2 is
                // reset to 10% beyond TP1.
                if (useTP2mult < useTP1mult)
                    useTP2mult = useTP1mult * 1.10m;
            }

            // apply profile multiplier SL/TP1/TP2
            mApplyRiskProfile(modelType, ref useSLmult, ref useTP1mult, ref useTP2mult);

            // Entry is the last candle close, not the tracker price; every level is entry ±
            // multiplier × ATR.
            decimal entry = close;
            decimal sl = 0m, tp1 = 0m, tp2 = 0m;

            if (rec == "LONG")
            {
                // Entry 100, ATR 2 and final multipliers 1.56/1.71/2.85 give SL 96.88, TP1 103.42
                // and TP2 105.70.
                sl = entry - useSLmult * atrVal;
                tp1 = entry + useTP1mult * atrVal;
                tp2 = entry + useTP2mult * atrVal;
            }
            else if (rec == "SHORT")
            {
                // Shorts mirror this with the stop above and targets below; for NO TRADE all
                // levels stay 0.
                sl = entry + useSLmult * atrVal;
                tp1 = entry - useTP1mult * atrVal;
                tp2 = entry - useTP2mult * atrVal;
            }

            // -----------------------------
            // Risk filter: if the SL zone was touched very recently,
            // widen SL by 0.5 ATR, rescale TPs to the new risk distance and reduce score by 5
            // -----------------------------
            TimeSpan? lastSlTouch = null;
            bool slTouchedRecently = false;

            // Runs only when the LONG or SHORT branch above has set a stop level.
            if (rec != "NO TRADE" && sl != 0m)
            {
                bool isLongDir = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);
                TimeSpan touchLookback = TimeSpan.FromMinutes(90);
                TimeSpan recentTouchWindow = TimeSpan.FromMinutes(10);
                decimal touchTolerance = 0.001m;
                decimal widenAtrMult = 0.5m;

                // Looks back up to 90 minutes from the last candle's time for a touch of the stop
                // level within 0.1%, with isLongDir giving the side. A null result is reported as
                // no visit in that window.
                lastSlTouch = TimeSinceLastLevelTouch(candles, c.Time, sl, isLongDir, touchTolerance, touchLookback);

                // Only a touch less than 10 minutes old widens the stop; a touch 10 to 90 minutes
                // back is only reported.
                if (lastSlTouch.HasValue && lastSlTouch.Value < recentTouchWindow)
                {
                    slTouchedRecently = true;

                    // The stop moves 0.5 ATR farther out, e.g. a multiplier of 1.56 and ATR 100
                    // move it from 156 to 206 away from entry.
                    decimal extraBuffer = widenAtrMult * atrVal;
                    if (isLongDir)
                        sl = entry - (useSLmult * atrVal + extraBuffer);
                    else
                        sl = entry + (useSLmult * atrVal + extraBuffer);

                    decimal riskDistance = Math.Abs(entry - sl);
                    // Targets keep the reward-to-risk ratios implied by their multipliers and
                    // scale to the new distance: a TP1 ratio of 1.71/1.56 ≈ 1.096 puts TP1 about
                    // 225.8 from entry instead of 171. The 1 and 2 fallbacks apply when the SL
                    // multiplier is zero.
                    decimal tp1RR = useSLmult > 0m ? useTP1mult / useSLmult : 1m;
                    decimal tp2RR = useSLmult > 0m ? useTP2mult / useSLmult : 2m;

                    if (isLongDir)
                    {
                        tp1 = entry + riskDistance * tp1RR;
                        tp2 = entry + riskDistance * tp2RR;
                    }
                    else
                    {
                        tp1 = entry - riskDistance * tp1RR;
                        tp2 = entry - riskDistance * tp2RR;
                    }

                    // Floored at 0 (a short's raises the score, capped at 100). It comes after
                    // rawScore was taken, so only the confidence computed later reflects it.
                    score = isLongDir ? Math.Max(score - 5, 0) : Math.Min(score + 5, 100);
                }
            }

            // Estimate the price at alert time: tracker's last price if available, else candle close
            decimal entryPrice =
                (tracker != null && tracker.GetCurrentPrice() > 0m)
                    ? tracker.GetCurrentPrice()
                    : c.Close;

            // entryPrice serves only this PnL and win-rate lookback, whose outputs are reported
            // and play no part in the decision.
            var (pnl, wr) = mComputePnLLookback(recentTrades, entryPrice);

            // calculate btcMaxTradeSize
            decimal btcMaxTradeSize = (entry > 0m) ? (btcTradeAmount / entry) : 0m;
            // btcTradeAmount is a quote-currency budget converted to base quantity at entry, then
            // scaled by btcTradePercent. A budget of 1000 at entry 50000 gives a maximum of 0.02,
            // and 50% of that is 0.01, worth 500 in quote.
            decimal useQty = btcMaxTradeSize * (btcTradePercent / 100m);

            // calculate btcToUseToTrade
            decimal btcToUseToTrade = useQty;

            // calculate usdtToUseToTrade
            decimal usdtToUseToTrade = entry * btcToUseToTrade;

            // isLong and the helper below read the final recommendation text, so NO TRADE counts
            // as not long.
            bool isLong = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);

            // Pct move helper:
            // LONG: ((target - entry) / entry) * 100
            // SHORT: ((entry - target) / entry) * 100 (positive when favorable)
            decimal? pctMoveAt(decimal? targetPrice)
            {
                // Percent move from entry, signed so a favourable move is positive: LONG 100 to
                // 103.42 gives +3.42, SHORT 100 to 97 gives +3, and a stop gives a negative value.
                // A null target or non-positive entry yields null, later read as 0.
                if (!targetPrice.HasValue || entry <= 0m) return null;
                decimal pct = ((targetPrice.Value - entry) / entry) * 100m;
                return isLong ? pct : -pct;
            }

            // --------------------------------------------------------------------
            // Amount (quote USDT) = price diff * btcQty
            // --------------------------------------------------------------------
            decimal tp1_amount = 0m;
            decimal tp2_amount = 0m;
            decimal sl_amount = 0m;

            decimal? tp1Pct = 0m;
            decimal? tp2Pct = 0m;
            decimal? slPct = 0m;

            // Quote-currency result at each level for the sized quantity: targets are positive and
            // the stop is negative in both directions, e.g. 0.01 units and a 3.42 move give
            // 0.0342.
            if (rec != "NO TRADE" && btcToUseToTrade > 0m)
            {
                tp1_amount = isLong ? (tp1 - entry) * btcToUseToTrade : (entry - tp1) * btcToUseToTrade;
                tp2_amount = isLong ? (tp2 - entry) * btcToUseToTrade : (entry - tp2) * btcToUseToTrade;
                sl_amount = isLong ? (sl - entry) * btcToUseToTrade : (entry - sl) * btcToUseToTrade;

                tp1Pct = pctMoveAt(tp1);
                tp2Pct = pctMoveAt(tp2);
                slPct = pctMoveAt(sl);
            }

            // --------------------------------------------------------------------
            // If trade size invalid => clear levels
            // --------------------------------------------------------------------
            if (rec != "NO TRADE")
            {
                // Orders of about 1e-8 units or less, or under 10 in quote, become NO TRADE. The
                // 500 notional above passes, while 0.5% of a 1000 budget gives 5 and fails.
                if (btcToUseToTrade <= 0.00000001m || usdtToUseToTrade < 10m)
                {
                    rec = "NO TRADE";
                    btcToUseToTrade = 0m;
                    sl_amount = 0m;

                    // All three amounts end at zero.
                    tp1_amount = tp2_amount = sl_amount;
                }
            }

            // Direction-based confidence: LONG uses Score; SHORT uses inverted score.
            int dConfidence = 0;
            // Confidence depends on direction: score 80 gives LONG confidence 80, score 30 gives
            // SHORT confidence 70, and NO TRADE gives 0. The result built below zeroes every level
            // for NO TRADE but always reports BTCMaxTrade and the market readings.
            // VolThresholdHigh is 1.5× the threshold and is only reported.
            if (rec == "LONG") dConfidence = score;
            else if (rec == "SHORT") dConfidence = 100 - score;


            // -----------------------------
            // Build result
            // -----------------------------
            var res = new TAdvisoryResult
            {
                Symbol = symbol,
                Timeframe = timeframe,
                AsOf = c.Time,
                Trend = trend,
                Confidence = (rec == "NO TRADE") ? 0 : dConfidence,
                RawScore = rawScore,
                Recommendation = rec,
                Entry = rec == "NO TRADE" ? 0m : entry,
                StopLoss = rec == "NO TRADE" ? 0m : sl,
                TakeProfit1 = rec == "NO TRADE" ? 0m : tp1,
                TakeProfit2 = rec == "NO TRADE" ? 0m : tp2,
                TakeProfit1Amount = rec == "NO TRADE" ? 0m : tp1_amount,
                TakeProfit2Amount = rec == "NO TRADE" ? 0m : tp2_amount,
                StopLossAmount = rec == "NO TRADE" ? 0m : sl_amount,
                TP1Pct = (rec == "NO TRADE") ? 0m : tp1Pct.GetValueOrDefault(),
                TP2Pct = (rec == "NO TRADE") ? 0m : tp2Pct.GetValueOrDefault(),
                SLPct = (rec == "NO TRADE") ? 0m : slPct.GetValueOrDefault(),

                BTCMaxTrade = btcMaxTradeSize,
                BTCToTrade = (rec == "NO TRADE") ? 0m : useQty,

                Ema200 = ema200Val,
                Ema50 = ema50Val,
                VWAP = vwap,
                VWAPDistPct = vwapDistPct,
                VWAPShock = vwapShock,
                HighVol = highVol,
                Vol = ms.Vol_Final,
                VolThresholdLow = volThreshold,
                VolThresholdHigh = volThreshold * 1.5m,
                HasEntered = false,
                Rsi = rsiVal,
                Atr = atrVal,
                Pnl = pnl,
                WinRate = wr,
                IsReEntry = isReEntry,
                PostWinExhaustion = postWinExhaustion
            };

            // ------------------------------
            // Reward/Risk + Expected Value (TP1 vs SL amounts)
            // ------------------------------
            if (rec != "NO TRADE" && btcToUseToTrade > 0m && tp1_amount != 0m && sl_amount != 0m)
            {
                // The gross gate compares TP1 profit with the stop loss in quote amounts; TP2
                // plays no part in R:R or EV.
                decimal winAmt = Math.Abs(tp1_amount);
                decimal lossAmt = Math.Abs(sl_amount);

                if (lossAmt > 0m && winAmt > 0m)
                {
                    // The minimum R:R comes from the profile, shifts with volatility and is
                    // clamped to 0.60–1.20. Risk 0.70 in a HIGH band becomes 0.65, and
                    // Conservative 1.10 in LOW with a stable regime becomes 1.15; unlisted
                    // profiles use 1.00.
                    decimal threshold = 1.00m;
                    switch (modelType)
                    {
                        case TAdvisoryModelType.Conservative: threshold = 1.10m; break;
                        case TAdvisoryModelType.Normal: threshold = 1.00m; break;
                        case TAdvisoryModelType.Moderate: threshold = 0.80m; break;
                        case TAdvisoryModelType.Risk: threshold = 0.70m; break;
                    }

                    if (atrHigh) threshold -= 0.05m;
                    if (atrLow && (ms.StableUp || ms.StableDown)) threshold += 0.05m;

                    if (threshold < 0.60m) threshold = 0.60m;
                    if (threshold > 1.20m) threshold = 1.20m;

                    // Reward/Risk
                    decimal rr = winAmt / lossAmt;

                    // Expected Value (model, gross): EV = p * win - (1 - p) * loss
                    decimal pModel = ComputeEmpiricalPNet(
                        dConfidence,
                        highVol,
                        vwapShock,
                        isReEntry,
                        postWinExhaustion,
                        0,
                        0);

                    // With p 0.55, win 10 and loss 8, EV is 0.55×10 − 0.45×8 = 1.9. The
                    // probability comes from ComputeEmpiricalPNet, fed the direction confidence
                    // and the volatility, shock and re-entry flags.
                    decimal EV_model = pModel * winAmt - (1m - pModel) * lossAmt;

                    bool strongTier = (modelType == TAdvisoryModelType.Moderate || modelType == TAdvisoryModelType.Risk);

                    // The TP1 push is open only to Moderate at confidence 70 or more and Risk at
                    // 65 or more; the 999 default keeps every other profile out.
                    int userconfidence = 999;

                    switch (modelType)
                    {
                        case TAdvisoryModelType.Moderate: userconfidence = 70; break;
                        case TAdvisoryModelType.Risk: userconfidence = 65; break;
                    }

                    // A positive TP2 is needed because TP2 caps the pushed TP1.
                    bool haveTp2 = tp2 > 0m;

                    // Stronger profiles with high confidence: push TP1 out to reach the minimum R:R (capped at TP2)
                    if (strongTier && haveTp2 && dConfidence >= userconfidence && rr + 0.0005m < threshold)
                    {
                        decimal riskDist = Math.Abs(entry - sl);
                        if (riskDist > 0m)
                        {
                            // TP1 moves out to exactly threshold × risk, capped at TP2 and never
                            // pulled closer. LONG entry 100, stop 98, TP1 101.5 (R:R 0.75), TP2
                            // 105 and a threshold of 0.80 give TP1 101.6 and R:R 0.80.
                            decimal tp1DistNew = threshold * riskDist;

                            if (rec == "LONG")
                            {
                                decimal tp1Now = entry + tp1DistNew;
                                if (tp1Now > tp2) tp1Now = tp2;
                                if (tp1Now > tp1) tp1 = tp1Now;
                            }
                            else
                            {
                                decimal tp1Now = entry - tp1DistNew;
                                if (tp1Now < tp2) tp1Now = tp2;
                                if (tp1Now < tp1) tp1 = tp1Now;
                            }

                            // recompute TP1 amount to match the new tp1 price
                            tp1_amount = isLong ? (tp1 - entry) * btcToUseToTrade
                                                : (entry - tp1) * btcToUseToTrade;
                            winAmt = Math.Abs(tp1_amount);

                            // Only the TP1 fields of the result are overwritten here; the stop and
                            // TP2 stay as built. If the TP2 cap still leaves R:R under the
                            // minimum, the gate below rejects the trade.
                            if (winAmt > 0m)
                            {
                                rr = winAmt / lossAmt;
                                EV_model = pModel * winAmt - (1m - pModel) * lossAmt;

                                res.Rationale.Add($"TP1 auto-push applied: New R:R={rr:F2} (min {threshold:F2}).");
                                res.TakeProfit1 = tp1;
                                res.TakeProfit1Amount = tp1_amount;
                                res.TP1Pct = pctMoveAt(tp1).GetValueOrDefault();
                            }
                        }
                    }

                    // Gross EV and R:R are stored whether or not the trade passes.
                    res.ExpectedValue = EV_model;
                    res.RiskRewardRatio = rr;

                    bool evFail = EV_model <= 0m;
                    // A non-positive EV, or an R:R more than 0.0005 under the minimum, rejects the
                    // trade; e.g. 0.7996 passes a minimum of 0.80.
                    bool rrFail = rr + 0.0005m < threshold;

                    // Gate trade on MODEL only (ignore execution costs for direction choice)
                    if (evFail || rrFail)
                    {
                        res.Rationale.Add(
                            $"NO TRADE: {(evFail ? "EV<=0" : "poor R:R")}. " +
                            $"EV={EV_model:F2}, p≈{pModel:P0}, R:R={rr:F2} (min {threshold:F2}), DecisionScore={dConfidence}.");

                        // Rejection clears the result's levels and size, but the local quantity is
                        // left as it was. The net section checks res.Recommendation, so it is
                        // skipped for a rejected trade.
                        res.Recommendation = "NO TRADE";
                        res.Confidence = 0;
                        res.BTCToTrade = 0m;

                        // Clear trade-levels for UI/alerts
                        res.Entry = 0m;
                        res.StopLoss = 0m;
                        res.TakeProfit1 = 0m;
                        res.TakeProfit2 = 0m;

                        res.TakeProfit1Amount = 0m;
                        res.TakeProfit2Amount = 0m;
                        res.StopLossAmount = 0m;

                        res.TP1Pct = 0m;
                        res.TP2Pct = 0m;
                        res.SLPct = 0m;

                        res.Rationale.Add("Trade levels cleared due to EV/RR filter.");
                    }
                    else
                    {
                        res.Rationale.Add(
                            $"MODEL (Gross) EV/RR OK: EV={EV_model:F2}, p≈{pModel:P0}, R:R={rr:F2} (min {threshold:F2}), DecisionScore={dConfidence}.");
                    }
                }
            }

            // -----------------------------
            // NET (EXECUTION) EV/RR (SIZED) — fees/slippage on actual notional
            // -----------------------------
            // Reset net outputs on every run (UI-safe)
            res.ExpectedValueNet = 0m;
            // Net fields are reset first, so a rejected or unsized trade reports zeros.
            res.RiskRewardRatioNet = 0m;
            res.TradeCostEstimate = 0m;
            res.AvgWinNet = 0m;
            res.AvgLossNet = 0m;
            res.PUsed = 0m;

            if (res.Recommendation != "NO TRADE"
                && btcToUseToTrade > 0.00000001m
                && res.Entry > 0m)
            {
                // Notional/size in quote currency ≈ qty * entry
                usdtToUseToTrade = res.Entry * btcToUseToTrade;

                // Notional is recomputed from the result's entry and the local quantity, under the
                // same 10-quote floor as before.
                if (usdtToUseToTrade >= 10m)
                {
                    decimal winNotional = Math.Abs(res.TakeProfit1Amount);
                    decimal lossNotional = Math.Abs(res.StopLossAmount);

                    if (winNotional > 0m && lossNotional > 0m)
                    {
                        // A 0.036% fee is charged on the notional for entry and for either exit,
                        // plus one side of 0.02% slippage. Exits are priced at the entry notional,
                        // not at the target or stop price.
                        const decimal feeRate = 0.00036m;        // 0.036%
                        const decimal worstDeviation = 0.0002m;  // 0.02%

                        decimal entryFee = feeRate * usdtToUseToTrade;
                        decimal exitFeeTp = feeRate * usdtToUseToTrade;
                        decimal exitFeeSl = feeRate * usdtToUseToTrade;
                        decimal slipOneSide = worstDeviation * usdtToUseToTrade;

                        // res.Confidence equals the gross step's direction confidence for any
                        // trade that reaches this point.
                        decimal pThresh = ComputeEmpiricalPNet(
                            res.Confidence,
                            highVol,
                            vwapShock,
                            isReEntry,
                            postWinExhaustion,
                            0,
                            0);

                        // Entry fee + probability-weighted exit fee, plus slippage
                        decimal expectedExitFee = pThresh * exitFeeTp + (1m - pThresh) * exitFeeSl;
                        // With equal exit fees, the expected exit fee is one fee whatever p is. A
                        // notional of 500 gives entry fee 0.18, exit fee 0.18 and slippage 0.10,
                        // for a total cost of 0.46.
                        decimal fees = entryFee + expectedExitFee;
                        decimal tradeCost = fees + slipOneSide;

                        // NET amounts
                        decimal winNet = winNotional - tradeCost;
                        // Costs lower the win and raise the loss: win 10 and loss 8 become 9.54
                        // and 8.46, so R:R drops from 1.25 to about 1.13.
                        decimal lossNet = lossNotional + tradeCost;

                        decimal rrNet = (lossNet > 0m) ? (winNet / lossNet) : 0m;
                        // Net EV is only reported; nothing after this changes the recommendation
                        // on its basis.
                        decimal evNet = pThresh * winNet - (1m - pThresh) * lossNet;

                        // Persist to results
                        res.TradeCostEstimate = tradeCost;
                        res.AvgWinNet = winNet;
                        res.AvgLossNet = lossNet;
                        res.PUsed = pThresh;
                        res.RiskRewardRatioNet = rrNet;
                        res.ExpectedValueNet = evNet;

                        res.Rationale.Add(
                            $"NET → Notional={usdtToUseToTrade:F2}, Cost={tradeCost:F2} " +
                            $"(fee={fees:F2}, slip={slipOneSide:F2})");
                        res.Rationale.Add(
                            $"EXECUTION (NET) EV/RR → EVGross={res.ExpectedValue:F2}, RRGross={res.RiskRewardRatio:F2}, " +
                            $"EVnet={evNet:F2}, RRnet={rrNet:F2}, p≈{pThresh:P0}, WinNet={winNet:F2}, LossNet={lossNet:F2}");
                    }
                }
            }

            // -----------------------------
            // Rationale
            // -----------------------------
            res.Rationale.Add($"ModelType={modelType} | LONG_TH={LONG_TH} SHORT_TH={SHORT_TH} | VWAPext={VWAP_LONG_MAX:F1}%");
            // The summary lines are added after the gate and net messages, so Rationale lists the
            // decision first.
            res.Rationale.Add($"VWAPShock={vwapShock} | UseVWAP={useVWAP} | VWAPDist={vwapDistPct:F2}%");
            res.Rationale.Add($"EMA50 {(ema50Val > ema200Val ? ">" : "<")} EMA200 ({ema50Val:N2} vs {ema200Val:N2})");
            res.Rationale.Add("Close " + (close > ema50Val ? "above" : "below") + " EMA50");
            res.Rationale.Add($"MACD {(macdVal > sigVal ? ">" : "<")} Signal ({macdVal:N3} vs {sigVal:N3}), Hist: {histVal:N4}");
            res.Rationale.Add($"RSI14 = {rsiVal:F1}");
            res.Rationale.Add($"ATR14 = {atrVal:F2}");
            res.Rationale.Add($"ATR ratio = {atrRatio:F2} → {(atrHigh ? "HIGH" : atrMid ? "MID" : "LOW")}");
            res.Rationale.Add($"VolThreshold ({timeframe}) = {volThreshold:F2} | VolFinal={ms.Vol_Final:F2}");
            res.Rationale.Add($"Recent PnL (lookback) = {res.Pnl:F2} | WinRate={res.WinRate:N1}%");
            res.Rationale.Add("Market Summary → " + ms.Summary);

            // Filter lines report every condition that fired, even when the trade was already
            // cancelled elsewhere or went the other way.
            if (AvoidLong_VWAP_Overextended)
                res.Rationale.Add("Filter: Long blocked – price too extended above VWAP.");
            if (AvoidShort_VWAP_Oversold)
                res.Rationale.Add("Filter: Short blocked – price too extended below VWAP.");

            if (Sideway)
                res.Rationale.Add("Filter: Sideways regime (profile-driven).");

            if (extremeVol)
                res.Rationale.Add("Filter: Extreme volatility (ATR high + Vol high) – skipping trade.");

            if (shockExhaustionForShort)
                res.Rationale.Add("Filter: Shock dump exhaustion – avoiding fresh shorts (RSI low).");

            if (res.Recommendation != "NO TRADE")
            {
                // Re-entry, reference and stop-touch details are added only for a recommendation
                // that passed every gate.
                res.Rationale.Add($"ReEntryFlags → isReEntry={isReEntry}, postWinExhaustion={postWinExhaustion}");

                // reference info as a convenient debug
                if (refEntrySig != null)
                {
                    if (refEntrySig.ClosedAt != null)
                    {
                        // This age runs from the last candle's time, while the re-entry decision
                        // used the current clock, so the two figures can differ.
                        res.Rationale.Add(
                            $"ReEntryRef → refDir={refEntrySig.Direction ?? ""}, " +
                            $"refEntry={refEntrySig.Entry:F2}, " +
                            $"refCloseAgeMin={(c.Time.ToUniversalTime() - refEntrySig.ClosedAt.Value).TotalMinutes:F0}");
                    }
                }

                if (lastSlTouch.HasValue)
                    res.Rationale.Add($"SL zone last touched {lastSlTouch.Value.TotalMinutes:F1} minutes ago.");
                else
                    res.Rationale.Add("SL zone not visited in the recent lookback window.");

                if (slTouchedRecently)
                    res.Rationale.Add("Risk filter: SL touched very recently – SL widened, TP rescaled, score reduced.");
            }

            if (recentTrades != null && recentTrades.Count > 0 && lookbackTrades > 0)
            {
                // Counts the newest lookbackTrades trades; only a positive PnL is a win, and a
                // null PnL counts as zero.
                var usedTrades = recentTrades.OrderByDescending(t => t.Time).Take(lookbackTrades).ToList();
                int usedWins = usedTrades.Count(t => t.PnL.GetValueOrDefault() > 0m);

                res.Rationale.Add($"Recent bot trades used: {usedTrades.Count}, Wins: {usedWins}");

                if (res.CandlesUsed != null)
                    res.CandlesUsed = (IReadOnlyList<TCandle>)candles;
            }

            // Every path that gets past the argument checks returns a result.
            return res;
        }
        #endregion
    }
}
