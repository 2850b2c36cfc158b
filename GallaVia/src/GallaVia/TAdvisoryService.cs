/*
 * Builds trade advice for a futures symbol and, before each advice, runs two checks on that
 * symbol's open position. One tracks how price approached the take-profit and records a protection
 * level. The other asks a recovery engine whether a losing position should be exited.
 * mGenerateAdvisory fetches candles, takes the controller's futures-state lock, runs
 * mMonitorNearTpProtectionAsync and then mMonitorRecoveryAsync, and then hands a position snapshot
 * to TAdvisoryEngine.AnalyzeMultiTf. Near-TP progress lives on the shared TFuturesPositionRecord
 * objects and is saved to futures_positions.json, while recovery states and pending exit intents
 * go to their own JSON files beside the executable. TDecisionOverride holds static rules that
 * keep, flip or veto a direction.
 */
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Objects;
using BridaVio.Advisory;
using BridaVio.Recovery;
using BridaVio.Risk;
using MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;




namespace GallaVia
{
    /// <summary>
    /// One instance serves one bot controller. The constructor reads the signal tracker and
    /// recovery_states.json, so it throws when that file cannot be parsed.
    /// </summary>
    public class TAdvisoryService
    {
        /// <summary>
        /// Built once in the constructor with fixed thresholds and exposed to callers through
        /// PreOrderRiskGate.
        /// </summary>
        private readonly RenlevexPreOrderRiskGate _preOrderRiskGate;
        /// <summary>
        /// Built in the constructor from the last 168 hours of tracked signals, or from defaults,
        /// and handed to _engine so that both use the same calibration.
        /// </summary>
        private readonly TAdvisoryEngine.TBucketAdvisoryCalibrator _calibrator;
        public RenlevexPreOrderRiskGate PreOrderRiskGate => _preOrderRiskGate;
        private readonly TAdvisoryEngine _engine;
        private TBotController botCtrl;
        /// <summary>
        /// Keyed by position id string. mMonitorRecoveryAsync never edits this dictionary in place:
        /// it copies it, saves the copy and only then swaps the reference, so a failed save leaves
        /// the previous states in memory.
        /// </summary>
        private Dictionary<string, RecoveryState> _recoveryStates;
		private bool mNearTpProtectionShadowMode = true;
        /// <summary>
        /// Stateless rule sets that a caller can run on an engine confidence and direction. Each
        /// method returns on the first matching rule, so the order of the if blocks is the rule
        /// priority.
        /// </summary>
        public static class TDecisionOverride
        {
            /// <summary>
            /// The defaults mean "no decision": Applied is false and FinalDirection is NO TRADE.
            /// Both Apply methods overwrite FinalDirection with the incoming direction as soon as
            /// they build a result.
            /// </summary>
            public sealed class TOverrideResult
            {
                public bool Applied { get; set; }
                public bool NoTrade { get; set; }
                public bool ChangedDirection { get; set; }
                /// <summary>
                /// A confidence delta in points for the caller to add. Only Apply2 sets it (+20 for
                /// R6, +10 for R7); every other outcome leaves it at 0.
                /// </summary>
                public int ChangeConfidence { get; set; }
                public string FinalDirection { get; set; } = "NO TRADE";
                public string Reason { get; set; } = "";
                public string RuleId { get; set; } = "";
            }
            /// <summary>
            /// Scores RSI and ATR by how close each is to a fixed centre and applies R5, R6 and R7
            /// in that order. When none matches, Applied stays false and FinalDirection is the
            /// direction passed in.
            /// </summary>
            public static TOverrideResult Apply2(decimal confidence, string direction, decimal vRsi, decimal vAtr)
            {

                var isShort = direction.Equals("Short", StringComparison.OrdinalIgnoreCase);
                var r = new TOverrideResult
                {
                    FinalDirection = direction,
                };

                // Confidence 70 is inside and 80 is outside, so 80 itself never qualifies for R7.
                var sweetSpot = confidence >= 70 && confidence < 80;

                const double LongRsiMid = 56.0;
                const double LongAtrMid = 220.0;

                // Gaussian closeness score: rsiGood = exp(-((rsi-56)/7)^2). It is 1 at 56, and at
                // 63 it is exp(-1) ≈ 0.368. It exceeds 0.5 for RSI between about 50.2 and 61.8,
                // and it drops below 0.003 once RSI is more than about 16.9 away from 56.
                double rsiGood = Math.Exp(-Math.Pow((double)((double)vRsi - LongRsiMid) / 7.0, 2)); // центр вблизи 50–56
                // Same score for ATR, centred on 220 with width 120. atrGood exceeds 0.5 for ATR
                // between about 120.1 and 319.9, and for a non-negative ATR it falls below 0.003
                // above about 509.3.
                double atrGood = Math.Exp(-Math.Pow((double)((double)vAtr - LongAtrMid) / 120.0, 2));

                // R5 runs before R6 and R7 and only for Short. Example: RSI 30 and ATR 600 give
                // rsiGood ≈ exp(-13.8) and atrGood ≈ exp(-10.0), both below 0.003, so Short
                // becomes Long.
                if (isShort && rsiGood < 0.003 && atrGood < 0.003)
                {
                    r.Applied = true;
                    r.ChangedDirection = true;
                    r.FinalDirection = "Long";
                    r.RuleId = "R5";
                    r.Reason = $"Flip SHORT→LONG: rsiGood and atrGood below 0.003.";
                    return r;
                }

                // R6 ignores confidence and accepts any direction string. Example: RSI 55 and ATR
                // 250 give rsiGood ≈ 0.98 and atrGood ≈ 0.94, so the direction is kept with +20.
                if (rsiGood > 0.5 && atrGood > 0.5)
                {
                    r.Applied = true;
                    r.ChangedDirection = false;
                    r.FinalDirection = direction;
                    r.RuleId = "R6";
                    r.Reason = $"Trade for win: rsiGood and atrGood > 0.5";
                    r.ChangeConfidence += 20;
                    return r;
                }

                // Reached only when R6 failed, which here means atrGood ≤ 0.5. Example: confidence
                // 75, RSI 58 and ATR 400 give rsiGood ≈ 0.92 but atrGood ≈ exp(-2.25) ≈ 0.105, so
                // R7 adds +10.
                if (sweetSpot && (rsiGood > 0.5))
                {
                    r.Applied = true;
                    r.ChangedDirection = false;
                    r.FinalDirection = direction;
                    r.RuleId = "R7";
                    r.Reason = $"Trade for win: sweetconfidence & rsiGood > 0.5";
                    r.ChangeConfidence += 10;
                    return r;
                }

                // No rule matched: ChangeConfidence is 0 and the direction is unchanged.
                return r;
            }
            /// <summary>
            /// Regime rules split on an ATR factor threshold of 20 and on the sign of entryPd. They
            /// act only when confidence is above 80, and any case that R1–R4 does not cover becomes
            /// a NO TRADE veto.
            /// </summary>
            public static TOverrideResult Apply(decimal confidence, string direction, decimal atrFactor, decimal entryPd)
            {
                var r = new TOverrideResult
                {
                    FinalDirection = direction ?? "NO TRADE",
                };

                // 1) Only above 80 confidence
                if (confidence <= 80 || string.IsNullOrWhiteSpace(direction))
                {
                    // Confidence exactly 80 lands here. FinalDirection keeps the incoming
                    // direction, or NO TRADE when that was null.
                    r.Applied = false;
                    r.Reason = "No override (confidence <= 80 or direction missing).";
                    return r;
                }

                // Matching ignores case, and any string other than Long or Short matches neither
                // flag, so R1–R4 cannot fire for it.
                bool isLong = direction.Equals("Long", StringComparison.OrdinalIgnoreCase);
                bool isShort = direction.Equals("Short", StringComparison.OrdinalIgnoreCase);

                // The two ATR flags split at 20 and exactly one of them is always true; 20 itself
                // counts as high.
                bool atrLow = atrFactor < 20;   // strictly < 20
                bool atrHigh = atrFactor >= 20;  // 20+ for flip

                // entryPd of exactly 0 sets neither flag, so zero can never satisfy R1–R4.
                bool entryNeg = entryPd < 0;
                bool entryPos = entryPd > 0;

                // 2.1 Keep LONG if aligned with declared "negative side"
                if (isLong && atrLow && entryNeg)
                {
                    r.Applied = true;
                    r.ChangedDirection = false;
                    r.FinalDirection = "Long";
                    r.RuleId = "R1";
                    r.Reason = "Keep LONG: confidence>80 & ATR<20 & entryPD<0.";
                    return r;
                }

                // 2.2 Keep SHORT if aligned with ATR>=20 & positive side
                if (isShort && atrHigh && entryPos)
                {
                    r.Applied = true;
                    r.ChangedDirection = false;
                    r.FinalDirection = "Short";
                    r.RuleId = "R2";
                    r.Reason = "Keep SHORT: confidence>80 & ATR>=20 & entryPD>0.";
                    return r;
                }

                // 3) Flip SHORT -> LONG under negative side
                if (isShort && atrLow && entryNeg)
                {
                    r.Applied = true;
                    r.ChangedDirection = true;
                    r.FinalDirection = "Long";
                    r.RuleId = "R3";
                    r.Reason = "Flip SHORT→LONG: confidence>80 & ATR<20 & entryPD<0.";
                    return r;
                }

                // 4) Flip LONG -> SHORT under positive side
                if (isLong && atrHigh && entryPos)
                {
                    r.Applied = true;
                    r.ChangedDirection = true;
                    r.FinalDirection = "Short";
                    r.RuleId = "R4";
                    r.Reason = "Flip LONG→SHORT: confidence>80 & ATR>=20 & entryPD>0.";
                    return r;
                }

                bool type1 = r.FinalDirection.Equals("Long", StringComparison.OrdinalIgnoreCase)
                    && atrLow && entryNeg;

                bool type2 = r.FinalDirection.Equals("Short", StringComparison.OrdinalIgnoreCase)
                    && atrHigh && entryPos;

                // Applied stays false even when NoTrade is set below, so callers must read NoTrade
                // to see the veto. Example: Long with atrFactor 25 and entryPd -0.4 fits none of
                // R1–R4 and ends as G3 NO TRADE, as does any direction with entryPd of 0.
                r.Applied = false;
                r.Reason = "No override: confidence>80 but ATR/PD conditions not matched.";
                if (!type1 && !type2)
                {
                    r.NoTrade = true;
                    r.FinalDirection = "NO TRADE";
                    r.RuleId = "G3";
                    r.Reason = "NO TRADE: direction not aligned with ATR/entryPD regime.";

                }
                // 5) Optional: no override → remain as-is (caller decides)
                return r;
            }
        }

        /// <summary>
        /// Bar counts are written as days × 24 × 4, and mRecoveryHistoryAsync feeds the engine
        /// 15-minute bars. At that bar size, 35040 historical bars are 365 days, 672 horizon bars
        /// are 7 days, and the 96-bar stride and the 96-bar minimum age are one day each.
        /// </summary>
        private readonly BridaVio.Recovery.ProbabilityRecoveryEngine _recoveryEngine =
            new BridaVio.Recovery.ProbabilityRecoveryEngine(
                new BridaVio.Recovery.RecoveryConfig
                {
                    HistoricalBars = 365 * 24 * 4,
                    HorizonBars = 7 * 24 * 4,
                    SampleStrideBars = 24 * 4,
                    MinimumSamples = 100,
                    MinPositionAgeBars = 24 * 4,
                    ConfirmationCount = 3,
                    EnableRecoveryExitCandidates = true
                });

        /// <summary>
        /// Admits one mMonitorRecoveryAsync run at a time. The history caches below and the
        /// exit-intent file are touched only inside that run, so this semaphore is also what keeps
        /// them consistent.
        /// </summary>
        private readonly SemaphoreSlim _recoveryMutex = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Per-symbol copy of the last validated 15-minute history. It lets the next evaluation
        /// within six hours download only the bars that are missing.
        /// </summary>
        private readonly Dictionary<string, List<PriceBar>> _recoveryHistory =
            new Dictionary<string, List<PriceBar>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The evaluation time each cached history was built for. mRecoveryHistoryAsync uses it to
        /// decide whether the cache can be extended.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recoveryHistoryAt =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private readonly string _recoveryFolder = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "recovery_state");

        /// <summary>
        /// Read once in the constructor and rewritten after every evaluation that returns a
        /// decision. Saves keep a .bak copy next to it.
        /// </summary>
        private readonly string _recoveryFilePath = Path.Combine(
    AppDomain.CurrentDomain.BaseDirectory,
    "recovery_states.json");
        /// <summary>
        /// Maps position id to the UTC time an automated recovery close was decided. An entry is
        /// written before the close is submitted and removed only after the exchange exit is
        /// finalized.
        /// </summary>
        private readonly string _recoveryExitIntentPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "recovery_exit_intents.json");
        /// <summary>
        /// Serializes reads and writes of the recovery state file; the exit-intent file does not
        /// use it.
        /// </summary>
        private readonly object _recoveryFileLock = new object();

        public TAdvisoryService(TBotController vbotCtrl)
        {
            this.botCtrl = vbotCtrl;
            // Runs before the signal query below, whose results seed the calibrator.
            TAdvisorySignalTracker.mLoadFromDisk(true);
            // A missing file yields an empty dictionary, but a corrupt or null file throws out of
            // the constructor.
            _recoveryStates = mLoadRecoveryStatesFromFile(_recoveryFilePath);
            var all = TAdvisorySignalTracker.mGetSignalsForLastHours(168).ToList();
            RenlevexFuturesCandleProvider futureProvider;
            RenlevexRiskGateLogger logger;

            try
            {
                // With at least one signal the calibrator is fitted, using bucketSize 20 and
                // minSignalsPerBucket 30. With no signals, or when fitting throws, it falls back to the
                // defaults, so _calibrator is always set.
                if (all.Count > 0)
                {
                    _calibrator = TAdvisoryEngine.TBucketAdvisoryCalibrator
                        .CreateFromSignals(all, bucketSize: 20, minSignalsPerBucket: 30);
                }
                else
                {
                    _calibrator = TAdvisoryEngine.TBucketAdvisoryCalibrator.CreateDefault();
                }
            }
            catch (Exception ex)
            {
                TLogger.mLog("[Calibrator] CreateFromSignals error: " + ex.Message);
                _calibrator = TAdvisoryEngine.TBucketAdvisoryCalibrator.CreateDefault();
            }

            // 👇 и движок обязательно получает калибратор
            _engine = new TAdvisoryEngine(_calibrator);

            // The risk gate gets its candles through the same controller methods the advisory path
            // uses.
            futureProvider = new RenlevexFuturesCandleProvider(

                getCandles: this.botCtrl.mGetCandlesForFutureAsync,

                getRiskGateCandles: this.botCtrl.mGetRiskGate15mCandlesAsync);

            logger = new RenlevexRiskGateLogger(
                info: msg => TLogger.mLog(msg),
                warning: msg => TLogger.mLog(msg),
                error: (msg, ex) => TLogger.mLog(msg + " " + ex));
            // The candle counts follow from 15-minute candles: 96 candles are 24 hours, 16 candles
            // are 4 hours, and a lag of 30 minutes is two candles.
            _preOrderRiskGate = new RenlevexPreOrderRiskGate(
        provider: futureProvider,
        logger: logger,
        settings: new RiskGateSettings
        {
            EThreshold = 0.80m,
            MaxRelativeVolumeForEHold = 2.00m,
            QThreshold = 0.30m,
            MinDirectionalReturn4hPct = 1.00m,
            CandleMinutes = 15,
            Recent24hCandles = 96,
            BaselineDays = 7,
            Momentum4hCandles = 16,
            MaxCandleLagMinutes = 30
        });
        }

        // ============================================================
        // Failsafe TP-proximity protection: NearTP V1
        // ============================================================

        // ---------------------------------------------------------------
        //  NearTP constants
        // ---------------------------------------------------------------
        private static readonly decimal NearTpTriggerPct = 0.98m;
        /// <summary>
        /// All NearTP fractions are measured against the width |TP - entry|. With entry 100 and TP
        /// 110 (width 10), 0.15 is 1.5 price units and the 0.98 trigger is 109.8.
        /// mClassifyNearTpPath also uses this constant as the Clean/Normal boundary, so changing it
        /// moves both the pullback-counting threshold and that class boundary.
        /// </summary>
        private static readonly decimal NearTpMeaningfulPullbackPct = 0.15m;
        private static readonly decimal NearTpNormalBoundary = 0.15m;
        private static readonly decimal NearTpWeakBoundary = 0.25m;
        private static readonly decimal NearTpVeryWeakBoundary = 0.50m;
        /// <summary>
        /// Protection fractions for each path class, returned by mGetNearTpProtectionPct and stored
        /// on the record when the trigger fires.
        /// </summary>
        private static readonly decimal NearTpCleanProtection = 0.25m;
        private static readonly decimal NearTpNormalProtection = 0.50m;
        private static readonly decimal NearTpWeakProtection = 0.80m;
        private static readonly decimal NearTpVeryWeakProtection = 1.00m;

        // ---------------------------------------------------------------
        //  mUpdateNearTpJourney
        //  Replays ONE 15m candle to update the position's NearTP journey
        //  state (peak, max pullback, meaningful pullback count).
        // ---------------------------------------------------------------
        private void mUpdateNearTpJourney(TFuturesPositionRecord record, TCandle candle)
        {
            if (record == null || candle == null) { return; }
            if (record.NearTpTriggered) { return; }                 // path already locked
            // A missing or non-positive TP, or a non-positive entry, would make the progress ratio
            // meaningless, so such records are left untouched.
            if (!record.TakeProfitPrice.HasValue || record.TakeProfitPrice.Value <= 0m) { return; }
            if (record.EntryPrice <= 0m) { return; }
            // Makes the replay repeatable: a candle at or before the last processed time is
            // ignored, so overlapping candle lists from successive calls are never counted twice.
            if (record.NearTpLastProcessedCandleUtc.HasValue &&
                record.NearTpLastProcessedCandleUtc.Value >= candle.Time) { return; }

            decimal tpPrice = record.TakeProfitPrice.Value;
            // Progress and peak use the candle's best price for the side (the high for Long, the
            // low for Short), while the pullback below uses the close.
            decimal favorablePrice = mGetNearTpFavorablePrice(record.Side, candle.High, candle.Low);
            decimal tpProgress = mGetNearTpProgress(record.Side, record.EntryPrice, tpPrice, favorablePrice);

            // Example with entry 100 and TP 110: a candle high of 109.9 gives progress 0.99. Such
            // a candle does not add to NearTpCandlesObserved and does not move the peak.
            if (tpProgress >= NearTpTriggerPct)
            {
                // 98 % was already touched inside this candle: mark the
                // candle processed and leave the journey state unchanged.
                record.NearTpLastProcessedCandleUtc = candle.Time;
                return;
            }

            // Count EVERY processed 15m candle, even one whose favorable
            // price did not set a new peak.
            record.NearTpCandlesObserved++;

            // Peak update (only reached while below 98 %).
            bool peakUpdated = false;
            // With no peak yet, the first candle processed below 98% always becomes the peak.
            if (!record.NearTpPeakPrice.HasValue)
            {
                peakUpdated = true;
            }
            else
            {
                if (record.Side == TFuturesSide.Long)
                {
                    if (favorablePrice > record.NearTpPeakPrice.Value) { peakUpdated = true; }
                }
                else
                {
                    if (favorablePrice < record.NearTpPeakPrice.Value) { peakUpdated = true; }
                }
            }

            if (peakUpdated)
            {
                record.NearTpPeakPrice = favorablePrice;
                // NearTpMaxProgress moves only together with a new peak, so it is the progress of
                // the best price seen below 98%.
                if (tpProgress > record.NearTpMaxProgress) { record.NearTpMaxProgress = tpProgress; }
                // Flag that a new peak has been observed since the last
                // meaningful pullback. The next >=15% pullback counts as a
                // new meaningful pullback.
                record.NearTpNewPeakSinceLastPullback = true;
            }

            // Pullback measurement and max update (every candle close vs the
            // CURRENT peak).
            decimal pullbackPct = 0m;
            // The pullback is measured from the current peak to this candle's close, so a candle
            // that sets a new peak can still register a pullback if it closes well off its high or
            // low.
            if (record.NearTpPeakPrice.HasValue)
            {
                pullbackPct = mGetNearTpPullbackPct(
                    record.Side,
                    record.NearTpPeakPrice.Value,
                    candle.Close,
                    record.EntryPrice,
                    tpPrice);
            }
            // A running maximum that never decreases; it drives the path classification when the
            // trigger fires.
            if (pullbackPct > record.NearTpMaxPullbackPct)
            {
                record.NearTpMaxPullbackPct = pullbackPct;
            }

            // Counting example (Long, entry 100, TP 110): the peak is 108 and a later close of 106
            // gives (108-106)/10 = 0.20 ≥ 0.15. That adds one pullback if a new peak was flagged
            // and the position is not already inside a pullback.
            if (pullbackPct >= NearTpMeaningfulPullbackPct)
            {
                if (!record.NearTpInsideMeaningfulPullback && record.NearTpNewPeakSinceLastPullback)
                {
                    record.NearTpMeaningfulPullbackCount++;
                    record.NearTpInsideMeaningfulPullback = true;
                    record.NearTpNewPeakSinceLastPullback = false;
                }
            }
            else
            {
                // A close back within 15% of the peak ends the pullback episode. A second count
                // then needs both this reset and a new peak, so a long slide inside one dip counts
                // once.
                record.NearTpInsideMeaningfulPullback = false;
            }

            // Stored after the journey update so that the next replay resumes from the following
            // candle.
            record.NearTpLastProcessedCandleUtc = candle.Time;
        }

        // ---------------------------------------------------------------
        //  mCheckNearTpTrigger
        //  Evaluate the trigger and record the use-case classification
        //  in the position itself (NearTpPathClass / NearTpProtectionPct).
        // ---------------------------------------------------------------
        private TNearTpProtectionDecision mCheckNearTpTrigger(
            TFuturesPositionRecord record,
            decimal currentMarketPrice)
        {
            // No decision for closed, already-triggered or incomplete records. Because
            // NearTpTriggered blocks re-entry, the trigger fires at most once per record.
            if (record == null || !record.IsOpen || record.NearTpTriggered
                || !record.TakeProfitPrice.HasValue || record.EntryPrice <= 0m
                || currentMarketPrice <= 0m)
            {
                return null;
            }

            decimal tpPrice = record.TakeProfitPrice.Value;
            // TP must lie on the profitable side of entry. A Long with TP below entry would
            // otherwise reach positive progress while losing money.
            bool tpBeyondEntry =
                (record.Side == TFuturesSide.Long && tpPrice > record.EntryPrice) ||
                (record.Side == TFuturesSide.Short && tpPrice < record.EntryPrice);
            if (!tpBeyondEntry) { return null; }

            // Uses the live price rather than candle data. Example: Long entry 100, TP 110 and a
            // market price of 109.8 give progress 0.98, which is exactly enough.
            decimal tpProgress = mGetNearTpProgress(record.Side, record.EntryPrice, tpPrice, currentMarketPrice);
            if (tpProgress < NearTpTriggerPct) { return null; }
            // At least one candle must have been replayed below 98%. A position whose every
            // replayed candle already touched 98% never triggers.
            if (record.NearTpCandlesObserved <= 0) { return null; }

            // Example: a max pullback of 0.20 with one counted pullback gives Normal (0.50
            // protection). The same 0.20 with two counted pullbacks gives Weak (0.80).
            TNearTpPathClass pathClass = mClassifyNearTpPath(
                record.NearTpMaxPullbackPct,
                record.NearTpMeaningfulPullbackCount);

            decimal protection = mGetNearTpProtectionPct(pathClass);
            // The four known classes all map to positive fractions, so this return is reached only
            // for any other enum value.
            if (protection <= 0m) { return null; }

            var decision = new TNearTpProtectionDecision
            {
                Triggered = true,
                TpProgress = tpProgress,
                MaxProgress = record.NearTpMaxProgress,
                MaxPullbackPct = record.NearTpMaxPullbackPct,
                MeaningfulPullbackCount = record.NearTpMeaningfulPullbackCount,
                PathClass = pathClass,
                ProtectionPct = protection,
                MarketPrice = currentMarketPrice,
                Reason =
                    $"NearTP V1 | Progress={tpProgress:P1}" +
                    $" | MaxPullback={record.NearTpMaxPullbackPct:P1}" +
                    $" | Pullbacks={record.NearTpMeaningfulPullbackCount}" +
                    $" | Path={pathClass}" +
                    $" | Protect={protection:P0}"
            };

            // Mutating the shared record locks the journey, since mUpdateNearTpJourney returns
            // early once NearTpTriggered is set. The caller must save positions to persist the
            // trigger.
            record.NearTpTriggered = true;
            record.NearTpTriggeredAtUtc = DateTime.UtcNow;
            record.NearTpPriceAtTrigger = currentMarketPrice;
            record.NearTpPathClass = pathClass;
            record.NearTpProtectionPct = protection;

            return decision;
        }

        // ---------------------------------------------------------------
        //  mGetNearTpProgress
        //  TPProgress = (market - entry) / |TP - entry| for Long.
        //  TPProgress = (entry - market) / |TP - entry| for Short.
        //  Not leverage-dependent - pure geometric position.
        // ---------------------------------------------------------------
        private decimal mGetNearTpProgress(TFuturesSide side, decimal entryPrice, decimal tpPrice, decimal marketPrice)
        {
            // Example: Long with entry 100, TP 110 and market 105 gives 0.5. Short with entry 100,
            // TP 90 and market 95 gives (100-95)/10 = 0.5. The result is negative while the
            // position is losing and above 1 beyond TP, and it is 0 when TP equals entry.
            decimal denom = Math.Abs(tpPrice - entryPrice);
            if (denom <= 0m) { return 0m; }
            if (side == TFuturesSide.Long)
            {
                return (marketPrice - entryPrice) / denom;
            }
            return (entryPrice - marketPrice) / denom;
        }

        // ---------------------------------------------------------------
        //  mGetNearTpFavorablePrice
        //  Side-neutral "peak" for the journey: for Long this is the candle
        //  high (strongest upside print), for Short it is the candle low
        //  (strongest downside print). Used by mUpdateNearTpJourney for the
        //  progress and peak tracking.
        // ---------------------------------------------------------------
        private decimal mGetNearTpFavorablePrice(TFuturesSide side, decimal candleHigh, decimal candleLow)
        {
            // Long favors the candle high and Short favors the candle low.
            return side == TFuturesSide.Long ? candleHigh : candleLow;
        }

        // ---------------------------------------------------------------
        //  mGetNearTpPullbackPct
        //  Pullback from peak as a fraction of the |TP - Entry| TP-zone
        //  width. Returns 0 if the price moved beyond the peak toward TP or
        //  the width is degenerate.
        // ---------------------------------------------------------------
        private decimal mGetNearTpPullbackPct(
            TFuturesSide side,
            decimal peakPrice,
            decimal currentPrice,
            decimal entryPrice,
            decimal tpPrice)
        {
            // Example: Short with entry 100, TP 90, peak 91 and current 93 gives (93-91)/10 = 0.2.
            decimal tpWidth = Math.Abs(tpPrice - entryPrice);
            if (tpWidth <= 0m) { return 0m; }

            decimal adverseDelta;
            if (side == TFuturesSide.Long)
            {
                // Long: peak >= current = pullback. Non-negative result.
                adverseDelta = peakPrice - currentPrice;
            }
            else
            {
                // Short: current >= peak = pullback. Non-negative result.
                adverseDelta = currentPrice - peakPrice;
            }

            // Price at or beyond the peak toward TP is no pullback.
            if (adverseDelta <= 0m) { return 0m; }
            return adverseDelta / tpWidth;
        }

        // ---------------------------------------------------------------
        //  mClassifyNearTpPath
        //  V1 use-case classification (all percentages expressed as
        //  fractions, i.e. 0.15 = 15 %):
        //      MaxPullbackPct < 0.15                -> CleanPath    (25 %)
        //      0.15 <= MaxPullbackPct < 0.25        -> NormalPath   (50 %)
        //      0.25 <= MaxPullbackPct < 0.50        -> WeakPath     (80 %)
        //      MaxPullbackPct >= 0.50               -> VeryWeakPath (100 %)
        //  Multiple meaningful pullbacks (>=2) drive the class one step
        //  worse regardless of MaxPullbackPct.
        // ---------------------------------------------------------------
        private TNearTpPathClass mClassifyNearTpPath(decimal maxPullbackPct, int meaningfulPullbackCount)
        {
            TNearTpPathClass pathClass;

            if (maxPullbackPct < NearTpMeaningfulPullbackPct)
            {
                pathClass = TNearTpPathClass.Clean;
            }
            else if (maxPullbackPct < NearTpWeakBoundary)
            {
                pathClass = TNearTpPathClass.Normal;
            }
            else if (maxPullbackPct < NearTpVeryWeakBoundary)
            {
                pathClass = TNearTpPathClass.Weak;
            }
            else
            {
                pathClass = TNearTpPathClass.VeryWeak;
            }

            // Multiple meaningful pullbacks dominate over the raw MaxPullbackPct.
            if (meaningfulPullbackCount >= 2)
            {
                // Example: a max pullback of 0.10 with two counted pullbacks moves from Clean to
                // Normal. VeryWeak is already the worst class and stays as it is.
                switch (pathClass)
                {
                    case TNearTpPathClass.VeryWeak: break;
                    case TNearTpPathClass.Clean: pathClass = TNearTpPathClass.Normal; break;
                    case TNearTpPathClass.Normal: pathClass = TNearTpPathClass.Weak; break;
                    case TNearTpPathClass.Weak: pathClass = TNearTpPathClass.VeryWeak; break;
                }
            }

            return pathClass;
        }

        // ---------------------------------------------------------------
        //  mGetNearTpProtectionPct
        //  Protection fraction mapped from the path class. Uses the
        //  per-use-case constants declared above.
        // ---------------------------------------------------------------
        private decimal mGetNearTpProtectionPct(TNearTpPathClass pathClass)
        {
            // An unlisted value falls to 0, which makes mCheckNearTpTrigger return null.
            switch (pathClass)
            {
                case TNearTpPathClass.Clean: return NearTpCleanProtection;
                case TNearTpPathClass.Normal: return NearTpNormalProtection;
                case TNearTpPathClass.Weak: return NearTpWeakProtection;
                case TNearTpPathClass.VeryWeak: return NearTpVeryWeakProtection;
                default: return 0m;
            }
        }        

        /// <summary>
        /// The controller parameter is dynamic, so mGetHistoricalKlinesAsync is bound at run time.
        /// There are three outcomes: exchange candles, synthetic candles when the exchange returns
        /// none or sandbox mode is on, or null when the fetch throws.
        /// </summary>
        private async Task<List<BridaVio.Advisory.TCandle>> mGetCandlesOrSandboxAsync(
            bool useSandbox,
            string symbol,
            string timeframe,
            int hoursLookback,
            dynamic _botCtrl)
        {
            if (!useSandbox)
            {
                try
                {
                    var interval = mToBinanceInterval(timeframe);
                    // The sign of hoursLookback is ignored, so -24 and 24 both reach 24 hours
                    // back; at most 1500 klines are requested.
                    var from = DateTime.UtcNow.AddHours(-Math.Abs(hoursLookback));
                    var to = DateTime.UtcNow;

                    List<IBinanceKline> klines =
                        await _botCtrl.mGetHistoricalKlinesAsync(symbol, interval, from, to, 1500).ConfigureAwait(false);

                    if (klines != null && klines.Count > 0)
                    {
                        // Volume is filled from each kline's taker-buy base volume.
                        var candles = klines.Select(k => new BridaVio.Advisory.TCandle
                        {
                            Time = k.OpenTime,
                            Open = k.OpenPrice,
                            High = k.HighPrice,
                            Low = k.LowPrice,
                            Close = k.ClosePrice,
                            Volume = k.TakerBuyBaseVolume
                        }).ToList();
                        return candles;
                    }

                    // Фолбэк в песочницу, если пусто
                    return mMakeSandboxCandles(110000m, 0.0004m, ToSpan(timeframe), 120);
                }
                catch
                {
                    // Unlike an empty result, an exception gives null, so callers must handle both
                    // synthetic candles and null.
                    return null;
                }
            }

            // Песочница на запрос
            return mMakeSandboxCandles(110000m, 0.0004m, ToSpan(timeframe), 120);
        }

        // ======= [ADVISORY SANDBOX HELPERS INSERT: BEGIN] =======
        private static List<BridaVio.Advisory.TCandle> mMakeSandboxCandles(decimal start, decimal vol, TimeSpan span, int count)
        {
            // Random walk: each step moves by up to ±vol of the current price. With start 110000
            // and vol 0.0004, that is up to ±44 per candle.
            var rnd = new Random();
            var list = new List<BridaVio.Advisory.TCandle>(count);
            decimal price = start;
            // Timestamps start count spans before now and step one span each time, so the last
            // candle opens one span before now.
            var t0 = DateTime.UtcNow.AddTicks(-span.Ticks * count);

            for (int i = 0; i < count; i++)
            {
                decimal noise = (decimal)(rnd.NextDouble() * 2.0 - 1.0) * price * vol;
                decimal open = price;
                // The close is floored at 1, so the walk never reaches zero or below.
                decimal close = Math.Max(1m, open + noise);
                // The high and low extend beyond the open/close range by up to vol of that price,
                // which keeps Low ≤ Open, Close ≤ High.
                decimal high = Math.Max(open, close) * (1m + (decimal)rnd.NextDouble() * vol);
                decimal low = Math.Min(open, close) * (1m - (decimal)rnd.NextDouble() * vol);
                decimal vlm = (decimal)(rnd.NextDouble() * 1000.0 + 100.0);

                list.Add(new BridaVio.Advisory.TCandle
                {
                    Time = t0,
                    Open = Math.Round(open, 2),
                    High = Math.Round(high, 2),
                    Low = Math.Round(low, 2),
                    Close = Math.Round(close, 2),
                    Volume = Math.Round(vlm, 2)
                });

                price = close;
                t0 += span;
            }
            return list;
        }
        // ======= [ADVISORY SANDBOX HELPERS INSERT: END] =======

        private async Task<List<decimal>> mGetPriceHistoryOrSandboxAsync(
            TPriceTracker tracker,
            bool useSandbox,
            string symbol,
            string timeframe,
            int hoursLookback,
            dynamic _botCtrl)
        {
            // 1) пробуем взять реальную историю из трекера, если она есть
            var hist = tracker?.GetPriceHistoryAll();
            // The tracker's history takes priority, whatever the sandbox flag or timeframe; Item2
            // of each entry becomes the value.
            if (hist != null && hist.Count > 0)
            {
                return hist.Select(x => x.Item2).ToList();
            }

            // 2) если sandbox — синтетика
            if (useSandbox)
                return mGenerateSandboxSeries(110000m, 0.0004m, 120);

            // 3) фолбэк: пробуем взять свечи через _botCtrl
            try
            {
                // Fallback to the close prices of the requested timeframe. An empty fetch gives
                // synthetic values and an exception gives null.
                var interval = mToBinanceInterval(timeframe);
                var from = DateTime.UtcNow.AddHours(-Math.Abs(hoursLookback));
                var to = DateTime.UtcNow;

                List<IBinanceKline> klines =
                    await _botCtrl.mGetHistoricalKlinesAsync(symbol, interval, from, to, 1500).ConfigureAwait(false);

                if (klines != null && klines.Count > 0)
                    return klines.Select(k => k.ClosePrice).ToList();

                return mGenerateSandboxSeries(110000m, 0.0004m, 120);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same walk as mMakeSandboxCandles but returns only prices; even the first value is
        /// already one step away from start.
        /// </summary>
        private static List<decimal> mGenerateSandboxSeries(decimal start, decimal vol, int count)
        {
            var rnd = new Random();
            var s = new List<decimal>(count);
            decimal p = start;
            for (int i = 0; i < count; i++)
            {
                decimal noise = (decimal)(rnd.NextDouble() * 2.0 - 1.0) * p * vol;
                p = Math.Max(1m, p + noise);
                s.Add(Math.Round(p, 2));
            }
            return s;
        }

        /// <summary>
        /// A missing file means no pending intents. Parse errors propagate to the caller.
        /// </summary>
        private Dictionary<string, DateTime> mLoadRecoveryExitIntents()
        {
            if (!File.Exists(_recoveryExitIntentPath))
            {
                return new Dictionary<string, DateTime>();
            }

            var intents = Newtonsoft.Json.JsonConvert
                .DeserializeObject<Dictionary<string, DateTime>>(
                    File.ReadAllText(_recoveryExitIntentPath));

            // A file whose JSON is null is treated as corrupt rather than empty, so a pending
            // close is not silently forgotten.
            if (intents == null)
            {
                throw new InvalidDataException("Invalid recovery exit intents.");
            }

            return intents;
        }

        private void mSaveRecoveryExitIntents(Dictionary<string, DateTime> intents)
        {
            // Writes to a temporary file first, so a failed write leaves the previous intents file
            // intact.
            string tempPath = _recoveryExitIntentPath + ".tmp";
            File.WriteAllText(
                tempPath,
                Newtonsoft.Json.JsonConvert.SerializeObject(
                    intents,
                    Newtonsoft.Json.Formatting.Indented));

            if (File.Exists(_recoveryExitIntentPath))
            {
                // File.Replace swaps the new file in and keeps the previous one as .bak. File.Move
                // covers the first save, when there is nothing to replace.
                File.Replace(tempPath, _recoveryExitIntentPath,
                    _recoveryExitIntentPath + ".bak", true);
            }
            else
            {
                File.Move(tempPath, _recoveryExitIntentPath);
            }
        }

        /// <summary>
        /// Returns true only after the controller confirms the exchange exit. The intent is removed
        /// afterwards, so a failure leaves it for the next monitor pass to finish.
        /// </summary>
        private async Task<bool> mFinalizeRecoveryCloseAsync(
            TFuturesPositionRecord tracked,
            string positionId)
        {
            if (!await botCtrl.mFinalizeRecoveryExitAsync(tracked)
                .ConfigureAwait(false))
            {
                return false;
            }
            var relivedExitIntent = mLoadRecoveryExitIntents();
            // Remove returns false when the id was never pending, which skips the write while
            // still reporting success.
            if (relivedExitIntent.Remove(positionId))
            {
                mSaveRecoveryExitIntents(relivedExitIntent);
            }

            TLogger.mLog(
                "[RECOVERY] Exchange exit reconciled: " + positionId);
            return true;
        }

        private async Task mMonitorRecoveryAsync(
    string symbol,
    List<BridaVio.Advisory.TCandle> execCandles,
    bool isAutomated)
        {
            // The wait happens before the try, and the finally below releases the semaphore on
            // every path after it, including early returns and exceptions.
            await _recoveryMutex.WaitAsync().ConfigureAwait(false);

            try
            {
                if (string.IsNullOrWhiteSpace(symbol)
                    || execCandles == null || execCandles.Count == 0)
                {
                    return;
                }

                DateTime nowUtc = DateTime.UtcNow;

                // Picks the latest candle that has fully closed, assuming 15-minute candles.
                // Example: at 10:37 a candle opened at 10:15 ends at 10:30 and qualifies, but the
                // 10:30 candle does not.
                TCandle closed = execCandles
                    .Where(c => c.Time != DateTime.MinValue
                             && c.Time.AddMinutes(15) <= nowUtc)
                    .OrderByDescending(c => c.Time)
                    .FirstOrDefault();

                if (closed == null) { return; }

                // The evaluation time is the close time of that candle (10:30 in the example),
                // which lands on a quarter hour as mRecoveryHistoryAsync requires.
                DateTime evaluationUtc = DateTime
                    .SpecifyKind(closed.Time.AddMinutes(15), DateTimeKind.Utc);

                var pendingIntents = mLoadRecoveryExitIntents();

                // Unfinished exits for this symbol are settled first. Matching uses only symbol
                // and id, not IsOpen, so a record closed elsewhere can still be finalized.
                if (pendingIntents.Count > 0
                    && botCtrl.FuturesTracker != null
                    && botCtrl.FuturesTracker.Positions != null)
                {
                    var pendingRecords = botCtrl.FuturesTracker.Positions
                        .Where(p => p != null
                            && string.Equals(p.Symbol, symbol,
                                StringComparison.OrdinalIgnoreCase)
                            && pendingIntents.ContainsKey(p.Id.ToString()))
                        .ToList();

                    foreach (var pending in pendingRecords)
                    {
                        await mFinalizeRecoveryCloseAsync(
                            pending,
                            pending.Id.ToString()).ConfigureAwait(false);
                    }

                    // Reloaded because mFinalizeRecoveryCloseAsync rewrites the file. Any intent
                    // still present blocks a new evaluation, so no second exit decision is made
                    // while one is pending.
                    pendingIntents = mLoadRecoveryExitIntents();

                    if (pendingRecords.Any(p =>
                        pendingIntents.ContainsKey(p.Id.ToString())))
                    {
                        TLogger.mLog(
                            "[RECOVERY] Unmatched/pending exit intent: " + symbol);
                        return;
                    }
                }

                BinancePositionV3 live = await botCtrl
                    .mGetFirstOpenPosition(symbol)
                    .ConfigureAwait(false);

                if (live == null || live.PositionAmt == 0m
                    || live.EntryPrice <= 0m)
                {
                    return;
                }

                // A positive amount is Long and a negative one is Short; zero was rejected above.
                bool isLong = live.PositionAmt > 0m;

                if (botCtrl.FuturesTracker == null
                    || botCtrl.FuturesTracker.Positions == null)
                {
                    return;
                }

                // Links the exchange position to exactly one tracker record by symbol, side and
                // entry price, allowing a relative difference of 1e-6. For an entry of 100000 that
                // is 0.1. TP, SL and open time must be present because the engine needs them.
                List<TFuturesPositionRecord> candidates = botCtrl
                    .FuturesTracker.Positions
                    .Where(p =>
                        p.IsOpen
                        && string.Equals(p.Symbol, symbol,
                            StringComparison.OrdinalIgnoreCase)
                        && (p.Side == TFuturesSide.Long) == isLong
                        && p.EntryPrice > 0m
                        && Math.Abs(p.EntryPrice - live.EntryPrice)
                            / live.EntryPrice <= 0.000001m
                        && p.TakeProfitPrice.HasValue
                        && p.StopLossPrice.HasValue
                        && p.OpenTimeUtc != DateTime.MinValue)
                    .ToList();

                // Zero or several matches make the episode ambiguous, so nothing is evaluated.
                if (candidates.Count != 1)
                {
                    TLogger.mLog(
                        "[RECOVERY] Skip: live/tracker episode mismatch "
                        + symbol);
                    return;
                }

                TFuturesPositionRecord tracked = candidates[0];

                // Gives way to a NearTP execution in progress, so two exits never run on the same
                // position.
                if (tracked.NearTpExecutionPending) { return; }

                decimal tp = tracked.TakeProfitPrice.Value;
                decimal sl = tracked.StopLossPrice.Value;

                // Example: Long with SL 95, entry 100 and TP 110 passes. A Short needs TP < entry
                // < SL.
                bool geometry = isLong
                    ? sl < live.EntryPrice && live.EntryPrice < tp
                    : tp < live.EntryPrice && live.EntryPrice < sl;

                if (!geometry)
                {
                    TLogger.mLog(
                        "[RECOVERY] Skip: invalid TP/SL geometry "
                        + symbol);
                    return;
                }

                string positionId = tracked.Id.ToString();

                if (_recoveryStates == null)
                {
                    // Thrown inside the try, so it is logged by the catch below rather than
                    // escaping.
                    throw new InvalidOperationException(
                        "Recovery states have not been initialized.");
                }

                // A position seen for the first time starts from an empty state with only its id.
                if (!_recoveryStates.TryGetValue(
                        positionId, out RecoveryState state)
                    || state == null)
                {
                    state = new RecoveryState
                    {
                        PositionId = positionId
                    };
                }

                // At most one evaluation per closed bar: a stored bar time equal to or later than
                // this one means the bar was already handled.
                if (state.LastEvaluationBarUtc.HasValue
                    && state.LastEvaluationBarUtc.Value >= evaluationUtc)
                {
                    return;
                }

                decimal? price = await botCtrl
                    .mCheckPrice(symbol).ConfigureAwait(false);

                if (!price.HasValue || price.Value <= 0m)
                {
                    return;
                }

                // Needs the complete 372-day 15-minute window; any gap or download failure skips
                // this pass.
                List<PriceBar> history = await mRecoveryHistoryAsync(
                    symbol,
                    evaluationUtc).ConfigureAwait(false);

                if (history == null || history.Count == 0)
                {
                    TLogger.mLog(
                        "[RECOVERY] Skip: historical data unavailable "
                        + symbol);
                    return;
                }

                // Entry comes from the live exchange position, while TP, SL and open time come
                // from the tracker record.
                var position = new RecoveryPosition
                {
                    Id = positionId,
                    Symbol = symbol,
                    IsLong = isLong,
                    OpenUtc = DateTime.SpecifyKind(
                        tracked.OpenTimeUtc, DateTimeKind.Utc),
                    Entry = live.EntryPrice,
                    TakeProfit = tp,
                    StopLoss = sl,
                    CurrentPrice = price.Value
                };

                // The clone is what the engine receives and what is saved below, so fields missing
                // from mRecoveryCloneState are lost after the first evaluation.
                RecoveryState stateBefore = mRecoveryCloneState(state);

                RecoveryDecision decision = _recoveryEngine.Evaluate(
                    position,
                    stateBefore,
                    history,
                    evaluationUtc);

                if (decision == null)
                {
                    TLogger.mLog(
                        "[RECOVERY] Engine returned null decision "
                        + symbol);
                    return;
                }

                // Copy, save, then publish. If the save throws, the catch logs it and
                // _recoveryStates keeps its previous contents. The copy always holds at least this
                // position, so the empty-save guard never blocks it.
                var updatedStates =
                    new Dictionary<string, RecoveryState>(_recoveryStates);

                updatedStates[positionId] = stateBefore;

                mSaveRecoveryStatesToFile(
                    _recoveryFilePath,
                    updatedStates);

                _recoveryStates = updatedStates;

                string estimateText = "no estimate";

                if (decision.Estimate != null)
                {
                    // Probabilities are printed with one decimal place and the expected net return
                    // with three, for example 41.2 % and 0.153 %.
                    estimateText =
                        "samples=" + decision.Estimate.Samples
                        + " pTP=" + decision.Estimate.PTp.ToString("P1")
                        + " pSL=" + decision.Estimate.PSl.ToString("P1")
                        + " EVnet=" + decision.Estimate.ExpectedNetReturn
                            .ToString("P3");
                }

                TLogger.mLog(
                    "[RECOVERY] " + symbol
                    + " position=" + positionId
                    + " mode=" + decision.Mode
                    + " action=" + decision.Action
                    + " price=" + price.Value.ToString()
                    + " " + estimateText
                    + " reason=" + decision.Reason);

                // Only automated runs act on RecommendExitCandidate; manual runs just log the decision.
                if (decision.Action == RecoveryAction.RecommendExitCandidate
                    && isAutomated)
                {
                    if (tracked.NearTpExecutionPending) { return; }

                    BinancePositionV3 exitLive =
                        await botCtrl.mGetFirstOpenPosition(symbol)
                            .ConfigureAwait(false);

                    // Re-reads the exchange after the slow evaluation and cancels if the side, the
                    // absolute size or the entry price (same 1e-6 tolerance) changed in the
                    // meantime.
                    if (exitLive == null
                        || exitLive.PositionAmt == 0m
                        || (exitLive.PositionAmt > 0m) != isLong
                        || Math.Abs(exitLive.PositionAmt)
                            != Math.Abs(live.PositionAmt)
                        || Math.Abs(exitLive.EntryPrice - live.EntryPrice)
                            / live.EntryPrice > 0.000001m)
                    {
                        TLogger.mLog(
                            "[RECOVERY] Exit cancelled: live position changed "
                            + symbol);
                        return;
                    }

                    var pending = mLoadRecoveryExitIntents();

                    // An intent already recorded for this position means a close was already
                    // attempted, so it is not submitted again.
                    if (pending.ContainsKey(positionId))
                    {
                        return;
                    }

                    // The intent is persisted before the close is sent, so a crash or failure
                    // between the two steps leaves a record that the pending block above will see.
                    pending.Add(positionId, DateTime.UtcNow);
                    mSaveRecoveryExitIntents(pending);

                    TLogger.mLog(
                        "[RECOVERY] Submitting close " + symbol
                        + " position=" + positionId
                        + " qty=" + Math.Abs(exitLive.PositionAmt));

                    bool cleanupOk = await botCtrl
                        .ClosePositionAndCleanupAsync(
                            symbol, isLong)
                        .ConfigureAwait(false);

                    // On failure the intent stays on disk, which stops further evaluations of this
                    // symbol until the exit is finalized.
                    if (!cleanupOk)
                    {
                        TLogger.mLog(
                            "[RECOVERY][ACTION REQUIRED] Close or cleanup unresolved "
                            + symbol
                            + "; exit intent retained. NO AUTOMATIC RETRY.");
                        return;
                    }

                    // A failed finalize also keeps the intent, and the next pass retries only the
                    // finalize step, not the close.
                    if (!await mFinalizeRecoveryCloseAsync(
                            tracked,
                            positionId).ConfigureAwait(false))
                    {
                        TLogger.mLog(
                            "[RECOVERY][ACTION REQUIRED] Close reconciliation pending; no retry: "
                            + symbol + " " + positionId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including file and state errors, ends here and is logged rather
                // than thrown to mGenerateAdvisory.
                TLogger.mLog(
                    "[RECOVERY] Monitor error; execution status may be uncertain: "
                    + ex);
            }
            finally
            {
                _recoveryMutex.Release();
            }
        }

        /// <summary>
        /// Returns exactly 372 days of contiguous, validated 15-minute bars that end just before
        /// evalUtc, or null. It reuses and extends the cached history when possible and pages
        /// through the exchange otherwise.
        /// </summary>
        private async Task<List<PriceBar>> mRecoveryHistoryAsync(
    string symbol,
    DateTime evalUtc)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return null;
            }

            DateTime nowUtc = DateTime.UtcNow;

            // Rejects a timestamp that is not UTC, lies in the future or is not on a quarter-hour
            // boundary. Example: 10:30:00 UTC passes, 10:31 fails.
            if (evalUtc.Kind != DateTimeKind.Utc || evalUtc > nowUtc
                || evalUtc.Minute % 15 != 0 || evalUtc.Second != 0
                || evalUtc.Millisecond != 0)
            {
                TLogger.mLog(
                    "[RECOVERY] Invalid evaluation timestamp: "
                    + evalUtc.ToString("O"));
                return null;
            }

            // 372 days × 96 bars gives 35712 bars, which equals the engine's 35040 historical bars
            // plus its 672 horizon bars. The last bar required opens 15 minutes before evalUtc.
            DateTime fromUtc = evalUtc.AddDays(-372);
            DateTime lastRequiredUtc = evalUtc.AddMinutes(-15);
            List<PriceBar> all = null;

            // The cache is reused when it was built for an evaluation no later than this one and
            // under six hours earlier, starts at or before the new window, and ends before
            // evalUtc. Example: cached at 10:00, evaluated at 10:30, the two oldest bars are
            // sliced off and only 10:00 and 10:15 are fetched.
            if (_recoveryHistory.TryGetValue(symbol, out var cached)
                && _recoveryHistoryAt.TryGetValue(
                    symbol, out var cachedEvalUtc)
                && cached != null && cached.Count > 0
                && cachedEvalUtc <= evalUtc
                && (evalUtc - cachedEvalUtc).TotalHours < 6
                && cached[0].Utc <= fromUtc
                && cached[cached.Count - 1].Utc < evalUtc)
            {
                all = cached
                    .Where(b => b.Utc >= fromUtc && b.Utc < evalUtc)
                    .ToList();

                // A sliced cache with any spacing other than 15 minutes is discarded and the whole
                // window is downloaded again.
                if (all.Count <= 0
                    || all.Zip(all.Skip(1),
                        (a, b) => b.Utc - a.Utc)
                        .Any(d => d != TimeSpan.FromMinutes(15)))
                {
                    all = null;
                }
            }

            DateTime cursor;

            if (all == null || all.Count == 0)
            {
                all = new List<PriceBar>();
                cursor = fromUtc;
            }
            else
            {
                cursor = all[all.Count - 1].Utc
                    .AddMinutes(15);
            }

            int pages = 0;

            // Each page spans 21000 minutes, which is 1400 bars and matches the 1400 limit. A cold
            // load of 35712 bars takes 26 pages, well under the cap of 40; hitting the cap fails
            // the count check below.
            while (cursor < evalUtc && pages < 40)
            {
                DateTime endUtc = cursor.AddMinutes(21000);

                if (endUtc > evalUtc)
                {
                    endUtc = evalUtc;
                }

                var klines = await botCtrl
                    .mGetHistoricalKlinesAsync(
                        symbol,
                        KlineInterval.FifteenMinutes,
                        cursor,
                        endUtc,
                        1400)
                    .ConfigureAwait(false);

                if (klines == null || klines.Count == 0)
                {
                    TLogger.mLog(
                        "[RECOVERY] Historical download failed "
                        + symbol + " cursor="
                        + cursor.ToString("O"));
                    return null;
                }

                var page = new List<PriceBar>();

                foreach (IBinanceKline k in klines)
                {
                    DateTime openUtc;

                    // Open times are normalized to UTC: a local time is converted and an
                    // unspecified one is taken as UTC. This keeps comparisons with cursor and
                    // evalUtc consistent.
                    if (k.OpenTime.Kind == DateTimeKind.Utc)
                    {
                        openUtc = k.OpenTime;
                    }
                    else if (k.OpenTime.Kind == DateTimeKind.Local)
                    {
                        openUtc = k.OpenTime.ToUniversalTime();
                    }
                    else
                    {
                        openUtc = DateTime.SpecifyKind(
                            k.OpenTime, DateTimeKind.Utc);
                    }

                    // Bars before the cursor are already held and would duplicate the previous
                    // page.
                    if (openUtc < cursor)
                    {
                        continue;
                    }

                    // Keeps only bars that have fully closed by evalUtc. Example: for evalUtc
                    // 10:30 a bar opening at 10:30 is dropped and the 10:15 bar is kept.
                    if (openUtc.AddMinutes(15) > evalUtc)
                    {
                        continue;
                    }

                    page.Add(new PriceBar
                    {
                        Utc = openUtc,
                        Open = k.OpenPrice,
                        High = k.HighPrice,
                        Low = k.LowPrice,
                        Close = k.ClosePrice
                    });
                }

                if (page.Count > 1
                    && page.Zip(page.Skip(1),
                        (a, b) => b.Utc - a.Utc)
                        .Any(d => d != TimeSpan.FromMinutes(15)))
                {
                    TLogger.mLog(
                        "[RECOVERY] Historical gap detected in page "
                        + symbol);
                    return null;
                }

                if (page.Count == 0)
                {
                    return null;
                }

                // Each page must start exactly at the cursor, otherwise bars are missing between
                // two pages.
                if (page[0].Utc != cursor)
                {
                    TLogger.mLog(
                        "[RECOVERY] Historical gap at "
                        + cursor.ToString("O"));
                    return null;
                }

                all.AddRange(page);

                DateTime nextCursor = page[page.Count - 1].Utc
                    .AddMinutes(15);

                // Guards against a page that does not advance, which would loop until the page
                // cap.
                if (nextCursor <= cursor)
                {
                    return null;
                }

                cursor = nextCursor;
                pages++;
            }

            // Final trim, duplicate removal and sort before validation; a cached slice and new
            // pages meet here.
            all = all
                .Where(b => b.Utc >= fromUtc && b.Utc < evalUtc)
                .GroupBy(b => b.Utc)
                .Select(g => g.First())
                .OrderBy(b => b.Utc)
                .ToList();

            int expectedCount = 372 * 24 * 4;

            // The whole window must be exactly 35712 bars, from fromUtc to lastRequiredUtc, 15
            // minutes apart, with positive lows and Open and Close inside each bar's Low–High
            // range.
            bool invalid =
                all.Count != expectedCount
                || all.Count == 0
                || all[0].Utc != fromUtc
                || all[all.Count - 1].Utc != lastRequiredUtc
                || all.Any(b =>
                    b.Low <= 0m
                    || b.High < b.Low
                    || b.Open < b.Low || b.Open > b.High
                    || b.Close < b.Low || b.Close > b.High)
                || all.Zip(all.Skip(1),
                    (a, b) => b.Utc - a.Utc)
                    .Any(d => d != TimeSpan.FromMinutes(15));

            if (invalid)
            {
                TLogger.mLog(
                    "[RECOVERY] Historical data invalid "
                    + symbol + " Count=" + all.Count.ToString()
                    + " Expected=" + expectedCount.ToString());
                return null;
            }

            // Only validated data is cached, so a failed download leaves the previous cache in
            // place.
            _recoveryHistory[symbol] = all;
            _recoveryHistoryAt[symbol] = evalUtc;

            TLogger.mLog(
                "[RECOVERY] History ready " + symbol
                + " Candles=" + all.Count.ToString()
                + " From=" + fromUtc.ToString("O")
                + " To=" + lastRequiredUtc.ToString("O")
                + " Pages=" + pages.ToString());

            return all;
        }

        private RecoveryState mRecoveryCloneState(
            RecoveryState source)
        {
            // A field-by-field copy. A new RecoveryState field must be added here, or it will not
            // reach the engine or the saved file.
            return new RecoveryState
            {
                PositionId = source.PositionId,
                Mode = source.Mode,
                ConsecutiveBadAssessments =
                    source.ConsecutiveBadAssessments,
                ActivatedUtc = source.ActivatedUtc,
                WorstDirectionalReturn =
                    source.WorstDirectionalReturn,
                BestDirectionalReturnSinceActivation =
                    source.BestDirectionalReturnSinceActivation,
                MaxReboundFraction = source.MaxReboundFraction,
                ExitCandidateAlreadyRaised =
                    source.ExitCandidateAlreadyRaised,
                LastEvaluationBarUtc =
                    source.LastEvaluationBarUtc
            };
        }

        /// <summary>
        /// Missing file means no states. A null or unreadable file is logged and rethrown, which
        /// fails the constructor.
        /// </summary>
        private Dictionary<string, RecoveryState> mLoadRecoveryStatesFromFile(string path)
        {
            lock (_recoveryFileLock)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return new Dictionary<string, RecoveryState>();
                    }

                    var loaded = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, RecoveryState>>(File.ReadAllText(path));
                    if (loaded == null)
                    {
                        throw new InvalidDataException("Recovery state file contains null data.");
                    }

                    return loaded;
                }
                catch (Exception ex)
                {
                    TLogger.mLog("[Recovery] ERROR loading recovery states: " + ex.Message);
                    throw;
                }
            }
        }

        private void mSaveRecoveryStatesToFile(
    string path,
    Dictionary<string, RecoveryState> states)
        {
            // A null collection is ignored.
            if (states == null)
            {
                return;
            }

            lock (_recoveryFileLock)
            {
                try
                {
                    // Refuses to replace a non-trivial file with an empty dictionary; a file of 10
                    // bytes or less (such as "{}") may be overwritten.
                    if (states.Count == 0 && File.Exists(path)
                        && new FileInfo(path).Length > 10)
                    {
                        TLogger.mLog(
                            "[Recovery] SAVE ABORTED: refusing to overwrite existing recovery states with empty collection.");
                        return;
                    }

                    string payload = Newtonsoft.Json.JsonConvert.SerializeObject(
                        states,
                        Newtonsoft.Json.Formatting.Indented);

                    string directoryPath = Path.GetDirectoryName(
                        Path.GetFullPath(path));

                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }

                    // Writes the new content to a temporary file, backs up the current file to
                    // .bak, copies the new content over it and deletes the temporary file. Errors
                    // are logged and rethrown.
                    string tempPath = path + ".tmp";

                    File.WriteAllText(tempPath, payload);

                    if (File.Exists(path))
                    {
                        File.Copy(path, path + ".bak", true);
                    }

                    File.Copy(tempPath, path, true);
                    File.Delete(tempPath);
                }
                catch (Exception ex)
                {
                    TLogger.mLog("[Recovery] ERROR saving recovery states: " + ex.Message);
                    throw;
                }
            }
        }
        /// <summary>
        /// Runs the NearTP state machine for the first open tracker record of the symbol: replay
        /// closed candles, check the trigger against the live price, then execute protection in
        /// automated mode. The record is saved after the replay and again after a trigger.
        /// </summary>
        private async Task mMonitorNearTpProtectionAsync(
            string symbol,
            List<BridaVio.Advisory.TCandle> execCandles,
            bool isAutomated)
        {
            if (execCandles == null || execCandles.Count == 0)
            {
                return;
            }

            // Only the first open record for the symbol is handled; others for the same symbol are
            // ignored.
            TFuturesPositionRecord record = botCtrl.FuturesTracker.Positions
                .Where(p => p.IsOpen
                    && string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();

            if (record == null
                || !record.TakeProfitPrice.HasValue
                || record.TakeProfitPrice.Value <= 0m)
            {
                return;
            }
            string futureFile = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
                "futures_positions.json");

            // Replays only candles that opened at or after the position opened and have fully
            // closed, oldest first. A candle that opened before the position, even within the same
            // 15 minutes, is never replayed.
            if (!record.NearTpTriggered)
            {
                // Replay 15m candles that closed after the position opened,
                // in time order, skipping those already processed.
                foreach (var execCandle in execCandles
                    .Where(c => c.Time >= record.OpenTimeUtc
                        && (c.Time.AddMinutes(15)) <= DateTime.UtcNow)
                    .OrderBy(c => c.Time))
                {
                    if (record.NearTpLastProcessedCandleUtc.HasValue
                        && execCandle.Time <= record.NearTpLastProcessedCandleUtc.Value)
                    {
                        continue;
                    }
                    mUpdateNearTpJourney(record, execCandle);
                }
                // Saved after every replay, even when no candle was new.
                botCtrl.FuturesTracker.mSavePositionsToFile(futureFile);


                decimal? marketPx = await botCtrl.mCheckPrice(symbol);
                if (!marketPx.HasValue || marketPx.Value <= 0m)
                {
                    return;
                }

                TNearTpProtectionDecision triggerDecision =
                    mCheckNearTpTrigger(record, marketPx.Value);

                if (triggerDecision == null || !triggerDecision.Triggered)
                {
                    return;
                }
                // Saved again because mCheckNearTpTrigger changed the record's trigger fields.
                botCtrl.FuturesTracker.mSavePositionsToFile(futureFile);

                TLogger.mLog($"[NearTP] {triggerDecision.Reason}");
            }

            // A record triggered in an earlier call skips the block above and comes straight here.
            // A manual run only records the trigger, and a later automated run executes it while
            // NearTpProtectionExecuted and NearTpExecutionPending are both false.
            if (!isAutomated) { return; }
            if (!record.NearTpTriggered || record.NearTpProtectionExecuted || record.NearTpExecutionPending)
            {
                return;
            }

            // Requires a live position on the same side as the record; the live size, not the
            // record's, is passed on as the quantity.
            BinancePositionV3 live = await botCtrl.mGetFirstOpenPosition(symbol);
            if (live == null || live.PositionAmt == 0m ||
                (live.PositionAmt > 0m) != (record.Side == TFuturesSide.Long))
            {
                return;
            }

            bool executed = await botCtrl.mExecuteNearTpProtectionAsync(
                record,
                Math.Abs(live.PositionAmt),
                futureFile,
                false);
            TLogger.mLog($"[NearTP] Execution result: {executed}");
        }
		/// <summary>
		/// Trims the input and ignores case. Blank or unknown values, such as "1w", fall back to 15
		/// minutes.
		/// </summary>
		public static Binance.Net.Enums.KlineInterval mToBinanceInterval(string timeframe)
        {
            if (string.IsNullOrWhiteSpace(timeframe))
                return Binance.Net.Enums.KlineInterval.FifteenMinutes;

            switch (timeframe.Trim().ToLowerInvariant())
            {
                case "1m": return Binance.Net.Enums.KlineInterval.OneMinute;
                case "3m": return Binance.Net.Enums.KlineInterval.ThreeMinutes;
                case "5m": return Binance.Net.Enums.KlineInterval.FiveMinutes;
                case "15m": return Binance.Net.Enums.KlineInterval.FifteenMinutes;
                case "30m": return Binance.Net.Enums.KlineInterval.ThirtyMinutes;
                case "1h": return Binance.Net.Enums.KlineInterval.OneHour;
                case "2h": return Binance.Net.Enums.KlineInterval.TwoHour;
                case "4h": return Binance.Net.Enums.KlineInterval.FourHour;
                case "6h": return Binance.Net.Enums.KlineInterval.SixHour;
                case "12h": return Binance.Net.Enums.KlineInterval.TwelveHour;
                case "1d":
                case "24h":
                case "day":
                case "d":
                case "1day": return Binance.Net.Enums.KlineInterval.OneDay;
                default: return Binance.Net.Enums.KlineInterval.FifteenMinutes;
            }
        }


        public static TAdvisoryModelType mGetModelType(string modelType)
        {
            // Matching ignores case, and "high risk" needs the space. Unknown names give
            // Conservative.
            switch (modelType.ToLower())
            {
                case ("conservative"):
                    return TAdvisoryModelType.Conservative;
                case "normal":
                    return TAdvisoryModelType.Normal;
                case "moderate":
                    return TAdvisoryModelType.Moderate;
                case "moderate_a":
                    return TAdvisoryModelType.Moderate_A;                  
                case "moderate_b":
                    return TAdvisoryModelType.Moderate_B;
                case "high risk":
                    return TAdvisoryModelType.Risk;
                default:
                    return TAdvisoryModelType.Conservative;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive and covers fewer timeframes than
        /// mToBinanceInterval. Anything else, such as "30m" or "1H", gives 15 minutes.
        /// </summary>
        public static TimeSpan ToSpan(string tf)
        {
            switch (tf)
            {
                case "1m": return TimeSpan.FromMinutes(1);
                case "5m": return TimeSpan.FromMinutes(5);
                case "15m": return TimeSpan.FromMinutes(15);
                case "1h": return TimeSpan.FromHours(1);
                case "4h": return TimeSpan.FromHours(4);
                case "12h": return TimeSpan.FromHours(12);
                case "24h": return TimeSpan.FromHours(24);
                default: return TimeSpan.FromMinutes(15);
            }
        }


        /// <summary>
        /// Fetches regime, 15-minute execution and 4-hour candles, runs the NearTP and recovery
        /// monitors under the futures-state lock, then runs the multi-timeframe engine on a
        /// position snapshot. Any exception returns null, with a message box only in manual mode.
        /// </summary>
        public async Task<TAdvisoryResult> mGenerateAdvisory(
        string vsymbol,
        string vtimeframe,
        decimal btcTrade,
        decimal btcTradePercent,
        TAdvisoryModelType vmodeltype,
        bool vuseTP2,
        bool isAutomated = true,
        int leverage = 30,
        bool logTrades = true)
        {
            try
            {
                // ------------------------------------------------------------
                // 1) Settings
                // ------------------------------------------------------------
                string regimeTf = vtimeframe;
                string execTf = "15m";

                // Minimum candle counts required before the engine is run.
                const int regimeCandlesLimit = 90;
                // The engine is not run with fewer than 90 regime candles or 200 execution
                // candles; either shortfall throws to the catch below.
                const int execCandlesLimit = 200;

                // ------------------------------------------------------------
                // 3) Fetch candles.
                // ------------------------------------------------------------
                var regimeCandles = await botCtrl.mGetCandlesForFutureAsync(
                    vsymbol, regimeTf, 90, 3, true);
                var execCandles = await botCtrl.mGetCandlesForFutureAsync(
                    vsymbol, execTf, 400, 3, false);

                var midCandles = await botCtrl.mGetCandlesForFutureAsync(
                    vsymbol, "4h", 60, 10, false);

                if (regimeCandles == null || regimeCandles.Count < regimeCandlesLimit)
                    throw new Exception($"Not enough regime candles (" +
                        $"{regimeCandles?.Count ?? 0})");

                if (execCandles == null || execCandles.Count < execCandlesLimit)
                    throw new Exception($"Not enough execution candles (" +
                        $"{execCandles?.Count ?? 0})");

                // The monitors run under the controller's futures-state lock and in this order.
                // NearTP goes first so that its pending execution flag is set before recovery
                // checks it.
                using (await botCtrl.AcquireFuturesStateAsync())
                {
                    await mMonitorNearTpProtectionAsync(
                        vsymbol, execCandles, isAutomated);
                    await mMonitorRecoveryAsync(
                    vsymbol, execCandles, isAutomated);
                }

                // ------------------------------------------------------------
                // 4) Current futures positions snapshot
                // ------------------------------------------------------------
                List<GallaVia.TFuturesPositionRecord> pPositions = botCtrl.FuturesTracker.Positions.ToList();

                // ------------------------------------------------------------
                // 6) Run engine (multi-timeframe: regime + exec)
                // ------------------------------------------------------------
                TAdvisoryResult advisory = _engine.AnalyzeMultiTf(
                    symbol: vsymbol,

                    // 4h = regime gate
                    regimeTimeframe: regimeTf,
                    regimeCandles: regimeCandles,

                    // futures source = telemetry + P/L
                    recentTrades: pPositions,

                    // 15m = execution candle stream
                    execTimeframe: execTf,
                    execCandles: execCandles,

                    midCandles: midCandles,

                    // Binance flow gate
                    includeOpenPositions: true,

                    // historical scale
                    lookbackTrades: 30,

                    btcTradeAmount: btcTrade,
                    btcTradePercent: btcTradePercent,
                    modelType: vmodeltype,

                    // TP2 mode
                    useTP2: vuseTP2,
                    tracker: botCtrl.PriceTracker,
                    atrSLmult: 1.2m,
                    atrTP1mult: 1.8m,
                    atrTP2mult: 3.0m,

                    leverage: leverage,
                    logTrades: logTrades
                );


                // Returned as the engine produced it.
                return advisory;
            }
            catch (Exception ex)
            {
                // Automated runs fail silently with null; manual runs also show the message.
                if (!isAutomated)
                {
                    MessageBox.Show(
                        "Advisor Error:\n" + ex.Message,
                        "Advisor",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                return null;
            }
        }
        /// <summary>
        /// Single-timeframe variant that feeds the engine 400 candles and the recorded trade
        /// history, including virtual trades, with TP2 always enabled.
        /// </summary>
        public async Task<TAdvisoryResult> mGenerateAdvisoryOld(
        string vsymbol,
        string vtimeframe,
        decimal btcTrade,
        decimal btcTradePercent,
        TAdvisoryModelType vmodeltype,
        bool isAutomated = true)
        {
            try
            {
                // 1) Свечи
                string tf = vtimeframe;
                var candles = await botCtrl.mGetCandlesForFutureAsync(vsymbol, tf, 400, 3, false);

                // 3) История торгов (если есть запись сделок)
                var bTrades = botCtrl.Trades.mGetAllTrades(vBotOnly: false);
                // Converts the recorded trades into the bot-trade form that Analyze accepts.
                var trd = TradeMapper.ToBotTrades(bTrades);

                // 4) Вызов advisor
                var advisory = _engine.Analyze(
                    vsymbol,
                    tf,
                    candles,
                    trd,
                    includeOpenPositions: true,
                    lookbackTrades: 100,
                    btcTrade,
                    btcTradePercent,
                    vmodeltype,
                    tracker: botCtrl.PriceTracker,       // <--- GLOBAL TRACKER

                    atrSLmult: 1.2m,
                    atrTP1mult: 1.8m,
                    atrTP2mult: 3.0m
                );
                return advisory;
            }
            catch (Exception ex)
            {
                // 1. Error alert
                if (!isAutomated)
                {
                    MessageBox.Show(
                "Advisor Error:\n" + ex.Message,
                "Advisor",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
                }
                // Same error handling as mGenerateAdvisory: null, plus a message box when not
                // automated.
                return null;
            }
        }
    }
}
