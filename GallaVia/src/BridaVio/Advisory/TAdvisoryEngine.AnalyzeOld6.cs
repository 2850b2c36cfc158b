/*
 * Turns a candle series into a trade recommendation in one pass. It reads the latest EMA, RSI, ATR
 * and MACD values, classifies volatility by comparing current ATR with its average, and takes
 * VWAP, volatility and stable-trend flags from the market-state evaluator. A 0–100 decision score
 * and model-specific thresholds pick LONG or SHORT, and a chain of filters can then force NO
 * TRADE. ATR multipliers, adjusted for regime, direction and risk profile, set the stop and two
 * targets, which are widened when the stop zone was touched moments ago. Position size turns the
 * levels into amounts, and a final expected-value check can still clear the whole signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaVio.Advisory
{
    public partial class TAdvisoryEngine
    {
        /// <summary>
        /// Requires at least 60 candles and throws ArgumentException otherwise; every other gap
        /// falls back to a default rather than failing. The ATR multipliers default to 1.2 for the
        /// stop and 1.8 and 3.0 for the targets. btcTradeAmount is a quote-currency budget that is
        /// divided by the entry price to get a BTC size.
        /// </summary>
        public TAdvisoryResult AnalyzeOld6(
            string symbol,
            string timeframe,
            IList<TCandle> candles,
            IList<TBotTrade> recentTrades,
            bool includeOpenPositions,
            int lookbackTrades,
            decimal btcTradeAmount,
            decimal btcTradePercent,
            GallaVia.TAdvisoryModelType modelType,
            GallaVia.TPriceTracker tracker = null,
            decimal atrSLmult = 1.2m,
            decimal atrTP1mult = 1.8m,
            decimal atrTP2mult = 3.0m)
        {
            if (candles == null || candles.Count < 60)
                throw new ArgumentException("Not enough candles to analyze.");

            var closes = candles.Select(c => c.Close).ToList();

            // ── Compute indicators ──
            var ema50 = EMA(closes, 50);
            var ema200 = EMA(closes, 200);
            var rsi14 = RSI(closes, 14);
            var atr14 = ATR(candles, 14);
            var macd = MACD(closes);

            int last = candles.Count - 1;
            var cur = candles[last];
            decimal price = cur.Close;

            // The indicator series line up with candles by index and hold null where a value is
            // not defined. Each reading then falls back to a neutral default: price for the EMAs,
            // 50 for RSI, the last bar's high-low range for ATR and 0 for MACD.
            decimal ema50now = ema50[last] ?? price;
            decimal ema200now = ema200[last] ?? price;
            decimal rsiNow = rsi14[last] ?? 50m;
            decimal atrNow = atr14[last] ?? (cur.High - cur.Low);
            decimal macdNow = macd.Item1[last] ?? 0m;
            decimal sigNow = macd.Item2[last] ?? 0m;
            decimal histNow = macd.Item3[last] ?? 0m;
            // The previous histogram bar is kept so the MACD bias checks below can require the
            // current bar to exceed half of it.
            decimal histPrev = last > 0 ? (macd.Item3[last - 1] ?? 0m) : 0m;

            string trend = (ema50now > ema200now) ? "Bullish" : (ema50now < ema200now) ? "Bearish" : "Neutral";

            // ── Identify volatility regime ──
            var recentAtr = atr14.Where(a => a.HasValue).Select(a => a.Value).ToList();
            // Averages every defined ATR value in the series, so ratio compares current volatility
            // with the whole window: ATR 150 against an average of 100 gives 1.5, which is high
            // volatility, while 0.9 or less is low.
            decimal avgHistAtr = recentAtr.Count > 0 ? recentAtr.Average() : atrNow;
            decimal ratio = avgHistAtr > 0 ? atrNow / avgHistAtr : 1m;

            bool isLowVol = ratio <= 0.90m;
            bool isMidVol = ratio > 0.90m && ratio <= 1.30m;
            bool isHighVol = ratio > 1.30m;

            // ── New Stable Market Evaluation via Adaptive N-Candle Method ──
            var snapshot = Advisory.TMarketStateEvaluator.Evaluate(
                candles: candles,
                tracker: tracker,       // live tracker
                assetCfg: null
            );

            // Use final VWAP from snapshot
            decimal vwap = snapshot.VWAP_Final;

            // Compute VWAP distance (if not provided by evaluator, compute here)
            decimal vwapDistP = snapshot.VWAPDistPct != 0m
                ? snapshot.VWAPDistPct
                : (vwap > 0m ? ((price - vwap) / vwap) * 100m : 0m);

            // Use ComputeVolatilityThreshold instead of fixed volThreshold
            decimal volThreshold = TVolatilityAnalyzer.ComputeVolatilityThreshold(candles);

            // Optionally scale it for timeframe (1m smaller, 1h larger)
            volThreshold = TVolatilityAnalyzer.ApplyTimeframeMultiplier(volThreshold, timeframe);

            // VWAP is only used for gating when it exists and there is no VWAP shock
            bool vwapShock = snapshot.VWAPShock;
            // VWAP gates entries only when it is positive and not flagged as a shock; the trend
            // filters, the extension checks and the sideways gate all read this flag.
            bool vwapValid = vwap > 0m && !vwapShock;

            // Stay market gating (simple & deterministic)
            bool riskyVol = snapshot.Vol_Final > volThreshold || isHighVol;
            // riskyVol fires on either high evaluator volatility or a high ATR regime, while
            // isConsolidating needs both a high ATR regime and volatility over 110% of the
            // threshold. isConsolidating blocks all trades; riskyVol only shapes the stops and the
            // sideways gate.
            bool isConsolidating = isHighVol && snapshot.Vol_Final > volThreshold * 1.10m;

            // ── Model-specific parameter overrides ──
            int LONG_TH = 65;
            int SHORT_TH = 35;
            decimal VWAP_EXT_PCT = 3.0m;   // max allowed distance from VWAP (%) before blocking entries
            decimal ATR_SIDEWAYS = 0.8m; // VWAP distance (%) below which the market counts as sideways
            decimal ATR_SIDEWAYS_I = 1.2m; // VWAP distance (%) below which a low-vol market counts as very calm

            bool ALLOW_SIDEWAYS = false; // Toggle whether to allow trades in sideways

            // Model types not named here keep the defaults above, which equal the Normal profile.
            // Stricter profiles raise the long threshold, lower the short one and tighten the VWAP
            // extension limit; only Moderate and Risk allow trades in a sideways market.
            switch (modelType)
            {
                case GallaVia.TAdvisoryModelType.Conservative:
                    LONG_TH = 68; SHORT_TH = 32; VWAP_EXT_PCT = 2.5m;
                    ATR_SIDEWAYS = 0.9m; ATR_SIDEWAYS_I = 1.3m;
                    ALLOW_SIDEWAYS = false;
                    break;
                case GallaVia.TAdvisoryModelType.Normal:
                    LONG_TH = 65; SHORT_TH = 35; VWAP_EXT_PCT = 3.0m;
                    ATR_SIDEWAYS = 0.8m; ATR_SIDEWAYS_I = 1.2m;
                    ALLOW_SIDEWAYS = false;
                    break;
                case GallaVia.TAdvisoryModelType.Moderate:
                    LONG_TH = 62; SHORT_TH = 38; VWAP_EXT_PCT = 3.5m;
                    ATR_SIDEWAYS = 0.7m; ATR_SIDEWAYS_I = 1.1m;
                    ALLOW_SIDEWAYS = true;
                    break;
                case GallaVia.TAdvisoryModelType.Risk:
                    LONG_TH = 60; SHORT_TH = 40; VWAP_EXT_PCT = 4.0m;
                    ATR_SIDEWAYS = 0.6m; ATR_SIDEWAYS_I = 1.0m;
                    ALLOW_SIDEWAYS = true;
                    break;
            }


            // ── Compute “DecisionScore” ──
            int score = 50;
            // Starts from 50 and each check moves it up or down. With every signal bullish it
            // reaches 50+10+6+8+4+8+6+4 = 96 before the evaluator adjustment, and with every
            // signal bearish it can fall as low as 4.
            score += (ema50now > ema200now ? +10 : -10);
            score += (price > ema50now ? +6 : -6);
            score += (macdNow > sigNow ? +8 : -8);
            score += (histNow > 0 ? +4 : -4);

            // RSI from 50 to 65 adds 8, above 70 or below 30 subtracts 8, and the remaining bands
            // from 30 to 50 and from 65 to 70 subtract 4, so only a moderately strong RSI helps.
            if (rsiNow >= 50 && rsiNow <= 65) score += 8;
            else if (rsiNow > 70 || rsiNow < 30) score -= 8;
            else score -= 4;

            // Price vs midpoint of the last 5 candles' range
            if (candles.Count >= 6)
            {
                // Midpoint of the high-low range of the last five candles; closing above it counts
                // as short-term strength.
                decimal recentHigh = candles.Skip(candles.Count - 5).Max(c => c.High);
                decimal recentLow = candles.Skip(candles.Count - 5).Min(c => c.Low);
                score += (price > (recentHigh + recentLow) / 2m ? +6 : -6);
            }

            // PnL lookback influence
            if (recentTrades != null && recentTrades.Count > 0)
            {
                // lastN only checks that at least one trade is in range; the win rate itself comes
                // from ComputeWinRateFIFO over the full list and the lookback count. A
                // lookbackTrades of 0 or less leaves lastN empty and skips this step.
                var lastN = recentTrades
                    .OrderByDescending(t => t.Time)
                    .Take(lookbackTrades)
                    .ToList();
                if (lastN.Count > 0)
                {
                    decimal winrate = ComputeWinRateFIFO(recentTrades, lookbackTrades);
                    // The ±4 applies only when the bot's recent win rate agrees with a stable
                    // market direction: above 55% with a stable rise, or below 45% with a stable
                    // fall.
                    if (winrate > 0.55m && snapshot.StableUp)
                        score += 4;
                    else if (winrate < 0.45m && snapshot.StableDown)
                        score -= 4;
                }
            }

            // Integrate stable-state adjustments into score
            score += snapshot.ScoreAdjustment;
            // The evaluator's ScoreAdjustment is added before clamping, so the score always ends
            // within 0–100.
            if (score > 100) score = 100;
            if (score < 0) score = 0;

            // ── Trend bias ──
            bool macdBullish = macdNow > sigNow && histNow > 0m && histNow > Math.Abs(0.5m * histPrev);
            // MACD bias needs the line on the right side of its signal, the histogram on the right
            // side of zero, and a histogram larger than half the previous bar. For example, a
            // histogram of 4 passes after a previous 6, which needs more than 3, but a histogram
            // of 2 does not.
            bool macdBearish = macdNow < sigNow && histNow < 0m && Math.Abs(histNow) > Math.Abs(0.5m * histPrev);

            bool bullishPhase = (rsiNow >= 50 && rsiNow <= 70);
            // An RSI of exactly 50 belongs to both phases, so at 50 either side can pass this
            // check.
            bool bearishPhase = (rsiNow <= 50 && rsiNow >= 30);

            // A side passes its trend filter in one of three ways: a stable evaluator trend; EMA
            // alignment with price on the trend side of EMA50; or, when VWAP is valid, EMA
            // alignment with price on the trend side of VWAP.
            bool longTrendFilter = snapshot.StableUp || ((ema50now >= ema200now) && (price >= ema50now))
                            || (vwapValid && ema50now >= ema200now && price >= vwap);
            bool shortTrendFilter = snapshot.StableDown || ((ema50now <= ema200now) && (price <= ema50now))
                            || (vwapValid && ema50now <= ema200now && price <= vwap);

            // ── Primary recommendation logic using VWAP + Volatility + Model‐specific thresholds ──

            // Basic LONG/SHORT based on DecisionScore
            bool recLong = (score >= LONG_TH) && longTrendFilter && (macdBullish || bullishPhase);
            // A short is only considered when shortTrendFilter holds, so its score cutoff is in
            // effect always SHORT_TH + 8, e.g. 43 for Normal instead of 35.
            int shortTH = shortTrendFilter ? (SHORT_TH + 8) : SHORT_TH;
            bool recShort = (score <= shortTH) && shortTrendFilter && (macdBearish || bearishPhase);

            // Never trade against a stable market move
            recLong = recLong && !snapshot.StableDown;
            recShort = recShort && !snapshot.StableUp;

            // No short into a VWAP shock of a stable down move with low RSI
            if (vwapShock && snapshot.StableDown && rsiNow < 35m)
                recShort = false;

            // Extension thresholds (how far from VWAP you're willing to go)
            bool longExtended = vwapValid && vwapDistP > VWAP_EXT_PCT;
            // Extension uses the signed VWAP distance. With Normal's 3.0%, a long is blocked at
            // 3.2% above VWAP and a short at 3.2% below it; an invalid VWAP never blocks.
            bool shortExtended = vwapValid && vwapDistP < -VWAP_EXT_PCT;

            if (recLong && longExtended) recLong = false;
            if (recShort && shortExtended) recShort = false;


            // Sideways chop gate (time-symmetric, volatility aware)
            // - fewer trades in consolidation (protect profitability)
            // - but don't over-block when trend is clean and VWAP is far
            bool veryCalm = isLowVol && Math.Abs(vwapDistP) < ATR_SIDEWAYS_I && !snapshot.StableUp && !snapshot.StableDown;
            // Both gates need no stable trend. veryCalm uses the low ATR regime and the wider
            // ATR_SIDEWAYS_I band and does not check VWAP validity. atrSideways needs a valid
            // VWAP, no risky volatility and the narrower ATR_SIDEWAYS band.
            bool atrSideways =
                        !snapshot.StableUp &&
                        !snapshot.StableDown &&
                        !riskyVol &&
                        vwapValid &&
                        Math.Abs(vwapDistP) < ATR_SIDEWAYS; // below this: chop / mean-reversion zone

            // Block trades in extreme volatility
            if (isConsolidating)
            {
                recLong = false;
                recShort = false;
            }

            // Like the gates above, these only ever clear recLong and recShort, so their order
            // does not change the result. In a very calm market Conservative and Normal never
            // trade, while Moderate and Risk still trade when MACD shows a bias in either
            // direction.
            if (veryCalm)
            {
                if (modelType == GallaVia.TAdvisoryModelType.Conservative || (modelType == GallaVia.TAdvisoryModelType.Normal))
                {
                    recLong = false;
                    recShort = false;
                }
                else
                {
                    if (!macdBullish && !macdBearish)
                    {
                        recLong = false; recShort = false;
                    }
                }
            }
            if (atrSideways)
            {
                // With ALLOW_SIDEWAYS (Moderate, Risk), a sideways signal survives only when MACD
                // confirms its own direction; otherwise every sideways signal is dropped.
                if (!ALLOW_SIDEWAYS)
                {
                    recLong = false;
                    recShort = false;
                }
                else
                {
                    if (recLong && !macdBullish) recLong = false;
                    if (recShort && !macdBearish) recShort = false;
                }
            }

            string rec;
            if (recLong)
            {
                rec = "LONG";
            }
            else if (recShort)
            {
                rec = "SHORT";
            }
            else
            {
                rec = "NO TRADE";
            }


            // ATR multiplier adjustments
            decimal slMult = atrSLmult;     // e.g. 1.2
            decimal tp1Mult = atrTP1mult;    // e.g. 1.8
            decimal tp2Mult = atrTP2mult;    // e.g. 3.0

            // If in High-Vol, widen SL and shrink TP
            if (isHighVol)
            {
                // Regime scaling of the caller's multipliers. With the defaults, high volatility
                // gives SL 2.04, TP1 1.62 and TP2 2.7, mid volatility gives 1.56, 1.71 and 2.85,
                // and low volatility with a stable rise gives 1.08, 1.89 and 3.15. Plain low
                // volatility keeps 1.2, 1.8 and 3.0.
                slMult = atrSLmult * 1.70m;
                tp1Mult = atrTP1mult * 0.90m;
                tp2Mult = atrTP2mult * 0.90m;
            }
            else if (isMidVol)
            {
                slMult = atrSLmult * 1.30m;
                tp1Mult = atrTP1mult * 0.95m;
                tp2Mult = atrTP2mult * 0.95m;
            }
            else
            {
                // If low-vol and stably rising, shrink SL and widen TP slightly:
                if (isLowVol && snapshot.StableUp)
                {
                    slMult = atrSLmult * 0.90m;
                    tp1Mult = atrTP1mult * 1.05m;
                    tp2Mult = atrTP2mult * 1.05m;
                }
            }

            // ── Asymmetric ATR tweaks based on final market state ──
            if (riskyVol || snapshot.StableDown)
            {
                // These limits are relative to the caller's base values. They pull the regime
                // result toward a wider stop and nearer targets when volatility is risky or the
                // market falls, and toward a tighter stop and farther targets on a clean rise. For
                // example, mid volatility with a stable rise moves SL from 1.56 down to 1.14 and
                // TP1 from 1.71 up to 1.89.
                slMult = Math.Max(slMult, atrSLmult * 1.10m);
                tp1Mult = Math.Min(tp1Mult, atrTP1mult * 0.95m);
                tp2Mult = Math.Min(tp2Mult, atrTP2mult * 0.95m);
            }
            else if (snapshot.StableUp && !riskyVol)
            {
                slMult = Math.Min(slMult, atrSLmult * 0.95m);
                tp1Mult = Math.Max(tp1Mult, atrTP1mult * 1.05m);
                tp2Mult = Math.Max(tp2Mult, atrTP2mult * 1.05m);
            }

            // ── Short bias adjustments ──
            if (rec == "SHORT")
            {
                slMult *= 1.10m;  // 10% wider SL on shorts
                tp1Mult *= 1.03m;  // 3% further TP1
                tp2Mult *= 1.03m;  // 3% further TP2
            }

            // ── Apply the risk profile after adjusting the multipliers ──
            mApplyRiskProfile(modelType, ref slMult, ref tp1Mult, ref tp2Mult);

            // ── ENTRY, STOPLOSS and TAKE-PROFITS based on final recommendation ──
            decimal entry = price;
            decimal stopLoss = 0m, takeProfit1 = 0m, takeProfit2 = 0m;


            // Levels sit on the trade's side of entry at multiplier times current ATR. With entry
            // 50,000, ATR 100 and final multipliers 1.2, 1.8 and 3.0, a long gets SL 49,880, TP1
            // 50,180 and TP2 50,300. NO TRADE leaves all three at 0, which the recency step below
            // tests for.
            if (rec == "LONG")
            {
                stopLoss = entry - slMult * atrNow;
                takeProfit1 = entry + tp1Mult * atrNow;
                takeProfit2 = entry + tp2Mult * atrNow;
            }
            else if (rec == "SHORT")
            {
                stopLoss = entry + slMult * atrNow;   // For shorts, SL = entry + (SL mult * ATR)
                takeProfit1 = entry - tp1Mult * atrNow;
                takeProfit2 = entry - tp2Mult * atrNow;
            }

            // ───────────────────────────────────────────────
            // Recency-hit adjustment to reduce "perfect hits"
            // Uses TimeSinceLastLevelTouch()
            // ───────────────────────────────────────────────

            int direction = score;

            // dt and adjusted stay null and false for NO TRADE and are read again when the
            // rationale is written. direction keeps the score from before the recency penalty, and
            // it becomes RawScore.
            TimeSpan? dt = null;
            bool adjusted = false;

            if (rec != "NO TRADE" && stopLoss != 0m)
            {
                bool isLongLevel = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);

                // If touched recently -> widen SL, scale TPs, reduce confidence a bit
                var lookbackWindow = TimeSpan.FromMinutes(90);
                var recentWindow = TimeSpan.FromMinutes(10); // “too soon” window
                decimal tolerance = 0.001m; // 0.10%
                decimal extraWidenAtr = 0.5m; // 0.5 × ATR
                // Asks how long ago, relative to the latest candle's time, price came within 0.10%
                // of the planned stop, searching back 90 minutes. A null result is treated as no
                // recent touch.
                dt = TimeSinceLastLevelTouch(
                    candles: candles,
                    referenceTimeUtc: cur.Time,
                    level: stopLoss,
                    isLong: isLongLevel,
                    tolerance: tolerance,
                    lookback: lookbackWindow);

                if (dt.HasValue && dt.Value < recentWindow)
                {
                    adjusted = true;

                    // widen SL by ATR*mult + extra ATR share, both sides
                    decimal widen = extraWidenAtr * atrNow;
                    // A touch within the last 10 minutes pushes the stop a further half ATR away
                    // on the trade's side: with ATR 100 and slMult 1.2, the stop distance grows
                    // from 120 to 170.
                    if (isLongLevel)
                        stopLoss = entry - (slMult * atrNow + widen);
                    else
                        stopLoss = entry + (slMult * atrNow + widen);

                    // Recompute distance to SL after widening
                    decimal structDist = Math.Abs(entry - stopLoss);

                    // Scale TP1/TP2 based on ratios derived from the model ATR scalars
                    decimal ratio1 = slMult > 0m ? tp1Mult / slMult : 1.0m;
                    // Targets keep their multiplier ratio to the stop, so they stretch by the same
                    // factor: tp1Mult 1.8 over slMult 1.2 gives 1.5, moving TP1 from 180 to 255
                    // away from entry. The fallbacks of 1 and 2 apply only if slMult is not
                    // positive.
                    decimal ratio2 = slMult > 0m ? tp2Mult / slMult : 2.0m;

                    if (isLongLevel)
                    {
                        takeProfit1 = entry + structDist * ratio1;
                        takeProfit2 = entry + structDist * ratio2;
                    }
                    else
                    {
                        takeProfit1 = entry - structDist * ratio1;
                        takeProfit2 = entry - structDist * ratio2;
                    }

                    // Reduce confidence slightly because stop is riskier (-5 points)
                    score = isLongLevel ? Math.Max(score - 5, 0) : Math.Min(score + 5, 100);
                }
            }

            // ── Recent PnL and win rate at the current price ──
            decimal currentPrice = tracker != null && tracker.GetCurrentPrice() > 0m
                ? tracker.GetCurrentPrice()
                : price;
            // currentPrice uses the live tracker price when it is positive and the last close
            // otherwise; it feeds only the PnL lookback, not the trade levels.
            var (pnlLookback, winRateLookback) = mComputePnLLookback(recentTrades, currentPrice);

            // 0) Choose how much BTC you actually want to risk on this single trade:
            decimal maxBtcToTrade = entry > 0m
                ? (btcTradeAmount / entry)
                : 0m; // max BTC you are willing to trade

            // 1) Decide the actual position size:
            decimal btcToTrade = maxBtcToTrade * (btcTradePercent / 100m);

            // 2) Compute MTM PnLs (base PnLs on btcToTrade)
            bool isLongRec = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);

            // Helper: percent (of entry) that the price must move to hit target
            decimal? PctMoveAt(decimal? targetPrice)
            {
                // Returns the move to the level as a percent of entry, signed so that moves in the
                // trade's favour are positive. For a short with entry 50,000, TP1 at 49,820 gives
                // +0.36% and a stop at 50,120 gives -0.24%.
                if (!targetPrice.HasValue || entry <= 0m) return null;
                decimal move = ((targetPrice.Value - entry) / entry) * 100m;
                return isLongRec ? move : -move;
            }

            // Amounts and percents stay 0 under NO TRADE or a zero size. btcToTrade is
            // btcTradeAmount divided by entry and scaled by btcTradePercent: 1,000 at entry 50,000
            // and 50% gives 0.01 BTC, so a TP1 180 away is worth 1.8.
            decimal tp1Amt = 0m, tp2Amt = 0m, slAmt = 0m;
            decimal? tp1Pct = 0m, tp2Pct = 0m, slPct = 0m;

            if (rec != "NO TRADE" && btcToTrade > 0m)
            {
                // Absolute PnL amounts in USDT for your selected BTC size
                tp1Amt = isLongRec ? (takeProfit1 - entry) * btcToTrade : (entry - takeProfit1) * btcToTrade;
                // Each amount is signed in the trade's favour, so targets come out positive and
                // the stop negative for both longs and shorts.
                tp2Amt = isLongRec ? (takeProfit2 - entry) * btcToTrade : (entry - takeProfit2) * btcToTrade;
                slAmt = isLongRec ? (stopLoss - entry) * btcToTrade : (entry - stopLoss) * btcToTrade;

                // % move needed to hit each level (based on entry), signed in trade direction
                tp1Pct = PctMoveAt(takeProfit1);
                tp2Pct = PctMoveAt(takeProfit2);
                slPct = PctMoveAt(stopLoss);    // negative: the move against the trade
            }

            // Derive “confidence in your direction of the trade”:
            //  - For LONG: confidence = DecisionScore
            //  - For SHORT: confidence = (100 − DecisionScore)
            int confidence = 0;
            // The score measures bullishness, so a SHORT's confidence flips it: a score of 30
            // gives 70.
            if (rec == "LONG")
            {
                confidence = score;
            }
            else if (rec == "SHORT")
            {
                confidence = 100 - score;
            }
            else
            {
                confidence = 0;
            }


            // ── Build the result object ──
            var res = new TAdvisoryResult
            {
                Symbol = symbol,
                Timeframe = timeframe,
                AsOf = cur.Time,
                Trend = trend,
                Confidence = confidence,
                RawScore = direction,
                Recommendation = rec,

                Entry = entry,
                StopLoss = stopLoss,
                TakeProfit1 = takeProfit1,
                TakeProfit2 = takeProfit2,

                TakeProfit1Amount = tp1Amt,
                TakeProfit2Amount = tp2Amt,
                StopLossAmount = slAmt,

                TP1Pct = tp1Pct.GetValueOrDefault(),
                TP2Pct = tp2Pct.GetValueOrDefault(),
                SLPct = slPct.GetValueOrDefault(),

                BTCMaxTrade = maxBtcToTrade,
                BTCToTrade = btcToTrade,

                Ema200 = ema200now,
                Ema50 = ema50now,
                VWAP = vwap,
                VWAPDistPct = vwapDistP,
                Vol = snapshot.Vol_Final,
                VolThresholdLow = volThreshold,
                VolThresholdHigh = volThreshold * 1.5m,

                HasEntered = false,
                Rsi = rsiNow,
                Atr = atrNow,
                Pnl = pnlLookback,
                WinRate = winRateLookback,
            };
            // ───────────────────────────────────────────────
            // EV GATE (Recommendation only)
            // EV is based on the position-size PnL of TP1 and SL.
            // ───────────────────────────────────────────────
            if (rec != "NO TRADE" && btcToTrade > 0m && tp1Amt != 0m && slAmt != 0m)
            {
                // Position-size PnL (USDT)
                decimal grossUp = Math.Abs(tp1Amt);
                // The gate runs only when both the TP1 and SL amounts are non-zero; it uses
                // magnitudes because the stop amount is negative.
                decimal loss = Math.Abs(slAmt);

                // EV per trade (USDT) using confidence as probability proxy
                if (loss <= 0m)
                {
                    res.ExpectedValue = 0m;
                }
                else
                {
                    // Reward-to-risk of TP1 against the stop; TP2 plays no part in the gate.
                    decimal rr = grossUp / loss;

                    // ───────────────────────────────────────────────
                    // EV PROBABILITY PROXY (DO NOT alter recommendation)
                    // Confidence is mapped into a dedicated EV probability
                    // used only for EV gating.
                    // ───────────────────────────────────────────────
                    decimal pMin = 50m / 100m;     // 50%
                    decimal pMax = 70m / 100m;     // 70%
                    // p starts at 50% and gains one point for each confidence point above 60,
                    // capped at 70%, so confidence 68 gives 58%. Confidence is never negative, so
                    // the lower clamp never changes p.
                    decimal extra = (decimal)Math.Max(confidence - 60, 0) / 100m;
                    decimal p = pMin + extra;

                    // Clamp into [pMin,pMax]
                    if (p < pMin) p = pMin;
                    if (p > pMax) p = pMax;

                    // Expected value of one trade in quote units. With p 0.58, TP1 worth 18 and a
                    // stop costing 12, EV = 10.44 − 5.04 = 5.40 and R:R is 1.5, so the signal
                    // passes. An R:R under 1.1 fails even when EV is positive.
                    decimal ev = p * grossUp - (1m - p) * loss;

                    res.ExpectedValue = ev;

                    // FINAL GATE:
                    //  - EV <= 0  → NO TRADE
                    //  - R:R below 1.10 → NO TRADE
                    //  - otherwise OK
                    if (ev <= 0 || rr < 1.1m)
                    {
                        // DecisionScore (score) is NEVER modified. We only control recommendation.
                        res.Rationale.Add(
            $"NO TRADE: EV <= 0 or poor R:R. EV={ev:F2}, p≈{p:P0}, R:R={rr:F2}, DecisionScore={confidence}.");
                        // Clearing everything, including Entry and Confidence, makes a gated
                        // result look like a plain NO TRADE; BTCMaxTrade, RawScore and the market
                        // readings are kept.
                        res.Recommendation = "NO TRADE";

                        // Wipe SL/TP/PnL fields so nothing is shown for a dead signal
                        res.TakeProfit1Amount = 0m;
                        res.TakeProfit2Amount = 0m;
                        res.StopLossAmount = 0m;
                        res.TP1Pct = 0m;
                        res.TP2Pct = 0m;
                        res.SLPct = 0m;
                        res.Confidence = 0;
                        res.BTCToTrade = 0m;
                        // Also clear level prices so UI has nothing to show
                        res.Entry = 0m;
                        res.StopLoss = 0m;
                        res.TakeProfit1 = 0m;
                        res.TakeProfit2 = 0m;

                        // rec is reset as well, so the stop-touch lines further down are not
                        // written for a cleared signal.
                        rec = "NO TRADE";

                        res.Rationale.Add("Trade levels cleared due to EV filter.");
                    }
                    else
                    {
                        res.Rationale.Add(
                 $"EV filter OK: EV={ev:F2}, p≈{p:P0}, R:R={rr:F2}, DecisionScore={confidence}.");
                    }
                }
            }

            // ── Logging for “why LONG/SHORT vs. NO TRADE” ──

            res.Rationale.Add($"ModelType={modelType} | LONG_TH={LONG_TH} SHORT_TH={SHORT_TH} | VWAPext={VWAP_EXT_PCT:F1}%");
            // These lines are added for every outcome, after any EV line, and report the readings
            // that the score and filters used.
            res.Rationale.Add($"EMA50 {(ema50now > ema200now ? ">" : "<")} EMA200 ({ema50now:N2} vs {ema200now:N2})");
            res.Rationale.Add($"Close {(price > ema50now ? "above" : "below")} EMA50");
            res.Rationale.Add($"MACD {(macdNow > sigNow ? ">" : "<")} Signal ({macdNow:N3} vs {sigNow:N3}), Hist: {histNow:N4}");
            res.Rationale.Add($"RSI14 = {rsiNow:F1}");
            res.Rationale.Add($"ATR14 = {atrNow:F2}");
            res.Rationale.Add($"ATR regime ratio = {ratio:F2} → {(isHighVol ? "HIGH" : (isMidVol ? "MID" : "LOW"))}");
            res.Rationale.Add($"Volatility Threshold ({timeframe}): {volThreshold:F2}");
            res.Rationale.Add($"Recent PnL (lookback): {res.Pnl:F2}");
            res.Rationale.Add($"Win Rate: {res.WinRate:N1}%");
            res.Rationale.Add($"Final VWAP: {snapshot.VWAP_Final:N2} ({(price >= snapshot.VWAP_Final ? "price above VWAP" : "price below VWAP")}) | Dist: {vwapDistP:F2}%");
            res.Rationale.Add($"Final Volatility: {snapshot.Vol_Final:F2}");
            res.Rationale.Add($"Market Summary → {snapshot.Summary}");

            // Filter lines report every condition that held, even when the signal was already
            // blocked for another reason.
            if (atrSideways) res.Rationale.Add($"Filter: Sideways regime (profile-driven).");
            if (longExtended) res.Rationale.Add($"Filter: Long blocked – price too extended above VWAP.");
            if (shortExtended) res.Rationale.Add($"Filter: Short blocked – price too extended below VWAP.");
            if (isConsolidating) res.Rationale.Add($"Filter: Extreme volatility (ATR high + Vol high) – skipping trade.");

            // Log the recency age and whether SL was adjusted
            if (rec != "NO TRADE")
            {
                if (dt.HasValue)
                    res.Rationale.Add($"SL zone last touched {dt.Value.TotalMinutes:F1} minutes ago.");
                else
                    res.Rationale.Add("SL zone not visited in the recent lookback window.");

                if (adjusted)
                    res.Rationale.Add("Risk filter: SL level touched very recently – SL widened, TP1/TP2 rescaled, confidence slightly reduced.");
            }

            // ── Show lookback count and how many were wins ──
            if (recentTrades != null && recentTrades.Count > 0)
            {
                // Recomputes the same newest-first lookback as the score step, here only to count
                // wins by positive PnL.
                var lastN = recentTrades
                    .OrderByDescending(t => t.Time)
                    .Take(lookbackTrades)
                    .ToList();

                int winsInLookback = lastN.Count(t => t.PnL > 0m);
                res.Rationale.Add($"Recent bot trades: {lastN.Count}, Wins: {winsInLookback}");
                res.CandlesUsed = (IReadOnlyList<TCandle>)candles;
            }

            return res;
        }
    }
}
