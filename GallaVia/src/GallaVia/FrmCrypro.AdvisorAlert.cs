/*
 * Runs one advisory pass for the chosen symbol and timeframe, from reading the desk inputs through
 * an optional order to an optional email alert. Before the signal is registered, early returns end
 * the pass for a repeat of the last alert key, a cooldown hit or a small move. Once registered,
 * the signal record is updated and saved through TAdvisorySignalTracker.mSaveToDisk after each
 * decision, so every later skip or outcome is kept with a reason. The _lastAlertKey field is the
 * only form state the pass writes, and it is set before the later filters run. Quantity is scaled
 * by the loss, ML and liquidation multipliers before the liquidation check, which may move the
 * stop and veto the order.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Binance.Net.Objects.Models.Futures;
using Newtonsoft.Json;
using BridaVio.Advisory;
using Logger = MeldaNo.Logger;
using static GallaVia.FrmCrypro;


namespace GallaVia
{
    public partial class FrmCrypro : Form
    {

        /// <summary>
        /// Reads the inputs, sizes the position, asks the advisor service for a result, and then
        /// filters, gates, sizes and may execute it. The token parameter is not passed to any
        /// awaited call here.
        /// </summary>
        private async Task mAdvisorAlert(CancellationToken token)
        {
            // The inputs come back as one tuple, and the last element is discarded. lBTC holds the
            // balance used for sizing and can be replaced below.
            var (lSymbol, lTF, lBTC, lLev, lConfidence, lMinConf, lModelType, lHighVol, _) = ReadAdvisorInputsThreadSafe();

            var lUsdtValue = false;

            // A value of 10 or less is treated as unset, and the first element of the futures
            // balance tuple replaces it. A balance of 0 from the exchange leaves lBTC at 0.
            if (lBTC <= 10)
            {
                var (lBtc, lUsd) = await _botCtrl.mGetFutureUsdtBalance();
                lBTC = lBtc;
            }

            // Worked example: lBTC=1000, lConfidence=50 and lLev=10 give a margin of 500, a
            // positionSize of 10000 and lNotionalUsed=5000. These two values are computed before
            // the fallback below, so with a zero balance they stay 0 and go to the email that way.
            var nMarginToUse = lBTC * (lConfidence / 100);        // margin
            var positionSize = lBTC * lLev;           // öffentliches LEVERAGED-Size (UI/Platform)
            var lNotionalUsed = positionSize * (lConfidence / 100);


            // When there is no balance, a nominal 100 × leverage is used so an advisory can still
            // be produced. For example, lLev=5 gives 500. lUsdtValue=true later blocks
            // auto-execution with the reason NoBalanceMode.
            if (positionSize == 0)
            {
                positionSize = (100 * lLev);
                lUsdtValue = true;
            }

            // A null result ends the pass silently. Everything below runs only for a non-null
            // advisory.
            var result = await _advisorService.mGenerateAdvisory(lSymbol, lTF, positionSize, lConfidence, lModelType, true, lHighVol, lLev);

            if (result != null)
            {

                // An existing position is checked for an early micro-flip exit before any
                // new-signal filtering. This runs even if the new advisory later turns out to be
                // NO TRADE or a duplicate.
                var pos = await _botCtrl.mGetFirstOpenPosition(lSymbol);

                if (pos != null && Math.Abs(pos.PositionAmt) > 0m)
                {
                    string reason;
                    bool isLong;
                    if (pos.PositionSide == Binance.Net.Enums.PositionSide.Both)
                    {
                        if (pos.PositionAmt > 0m) isLong = true;
                        else isLong = false;
                    }
                    else
                    {
                        isLong = pos.PositionSide == Binance.Net.Enums.PositionSide.Long;
                    }

                    // When mExitMicroFlipOld returns true, its reason is both saved to the
                    // micro-exit record and logged. The advisory flow continues afterwards either
                    // way.
                    if (mExitMicroFlipOld(result, isLong, pos, out reason))
                    {
                        TAdvisorySignalTracker.mSaveMicroExits(
                            $"[MICRO_FLIP_EXIT] {lSymbol} "
                            + (isLong ? "LONG" : "SHORT")
                            + $" closed early. {reason}");

                        Logger.TLogger.mLog(
                            $"[MICRO_FLIP_EXIT] {lSymbol} "
                            + (isLong ? "LONG" : "SHORT")
                            + $" closed early. {reason}");
                    }
                }




                // A minimum confidence of zero or less falls back to 80. This threshold splits
                // actionable signals into high-confidence ones, which are gated, may execute and
                // may email, and tracked-only ones.
                var minConfToAlert = lMinConf > 0m ? lMinConf : 80m;
                var rec0 = result.Recommendation ?? "NO TRADE";
                // The recommendation is trimmed and upper-cased so the string comparisons below
                // match. A null recommendation counts as NO TRADE.
                var direction = rec0.Trim().ToUpperInvariant(); // LONG / SHORT / NO TRADE

                if (direction == "NO TRADE")
                    return;

                var entry = result.Entry;

                var confidence = (decimal)result.Confidence;
                // Because NO TRADE already returned above, this reduces to confidence > 0.
                var isActionable = confidence > 0m && direction != "NO TRADE";
                var isHighConfidence = isActionable && confidence >= minConfToAlert;

                

                // Dedup key example: entry 64123.456 and confidence 82.37 give "…|64123.46|82.4".
                // A later pass with the same rounded values returns here, before cooldown checks.
                // The key is stored even if a later filter skips the signal.
                var key = $"{lSymbol}|{lTF}|{direction}|{Math.Round(entry, 2)}|{Math.Round(confidence, 1)}";
                if (string.Equals(key, _lastAlertKey, StringComparison.Ordinal))
                    return;

                _lastAlertKey = key;

                // The per-direction repeat cooldown is 5 minutes, and 45 minutes for the "24h"
                // timeframe (case-insensitive).
                var cooldown = TimeSpan.FromMinutes(5);

                if (lTF.Equals("24h", StringComparison.OrdinalIgnoreCase))
                    cooldown = TimeSpan.FromMinutes(45);

                // ATR as a percent of entry. For example, ATR 300 at entry 60000 gives 0.5%. When
                // either value is not positive, it falls back to 0.30.
                var atrPctSignal = result.Entry > 0m && result.Atr > 0m
                    ? (result.Atr / result.Entry) * 100m
                    : 0.30m;

                // The required move is at least 0.30%, or a quarter of ATR% if that is larger.
                // 0.5% ATR gives max(0.30, 0.125) = 0.30%, while 4% ATR gives 1.0%.
                var minPricePct = Math.Max(0.30m, 0.25m * atrPctSignal);
                var maxConfDelta = 5;

                var skip = false;

                // The lookup uses the result's own Symbol and RegimeTimeframe together with the
                // normalized direction, not lSymbol and lTF.
                var last = TAdvisorySignalTracker.GetLastSignal(result.Symbol, result.RegimeTimeframe, direction);
                // A signal that has just reached the alert threshold, when the previous one in
                // that direction was below it, bypasses both the cooldown and the move test.
                if (last != null && isHighConfidence && last.Confidence < minConfToAlert)
                {
                    skip = false;
                }
                else if (last != null)
                {
                    // Age is measured in UTC against last.CreatedAt. Inside the cooldown the
                    // signal is skipped without the move test.
                    var age = DateTime.UtcNow - last.CreatedAt;
                    if (age < cooldown)
                    {
                        skip = true;
                        result.Rationale.Add($"Skipped: last {direction} signal {age.TotalMinutes:F1} minutes ago (min {cooldown.TotalMinutes:F1}).");
                    }
                    else
                    {
                        var pricePct = 0m;
                        if (last.Entry > 0m)
                            pricePct = Math.Abs((result.Entry - last.Entry) / last.Entry) * 100m;

                        // After the cooldown, a signal is skipped only when both the price move is
                        // below minPricePct and confidence changed by 5 points or less. A large
                        // confidence change alone is enough to pass.
                        var confDelta = Math.Abs(result.Confidence - last.Confidence);

                        if (pricePct < minPricePct && confDelta <= maxConfDelta)
                        {
                            skip = true;
                            result.Rationale.Add($"Skipped: insufficient move since last {direction} signal (ΔPrice={pricePct:F2}% < {minPricePct:F2}%).");
                        }
                    }
                }


                // Check global trade cooldown to prevent overtrading
                if (TTradeCooldownRegistry.mIsInCooldown(lSymbol, lTF, out TimeSpan remainingCooldown))
                {
                    Logger.TLogger.mLog($"Skipped : Cooldown active {lSymbol} {lTF}. Remaining {remainingCooldown.TotalMinutes:F0}m");
                    skip = true;
                }

                // Skipped signals add rationale lines but are never registered or saved.
                if (skip)
                    return;

                if (!isActionable) return;

                var autoExec = chkFutAutoExec.Checked;

                // Registration builds the tracked record from the result. A null return ends the
                // pass with nothing else stored.
                var signalRec = TAdvisorySignalTracker.mRegisterSignal(result);
                if (signalRec == null) return;

                signalRec.Version = currentVersion;
                signalRec.Symbol = lSymbol;
                signalRec.Timeframe = lTF;
                signalRec.Direction = direction;
                signalRec.Confidence = (int)Math.Round(confidence);
                // AutoOpenExecuted starts as the checkbox state and is overwritten once the
                // execution outcome is known.
                signalRec.AutoOpenExecuted = autoExec;
                signalRec.ExecutedOnBinance = false;
                signalRec.ExecutionSkippedReason = null;

                // ------------------------------------------------------------
                // RE-ENTRY / POST-WIN EXHAUSTION (simple)
                // ------------------------------------------------------------

                var isReEntry = false;
                // Both flags are written onto the result and passed to the net gate, which can
                // weigh re-entries differently.
                var postWinExhaustion = false;

                // The reference is looked up by lSymbol and lTF only, not by direction. The
                // direction is compared below.
                var reference = TAdvisorySignalTracker.GetReferenceForReEntry(lSymbol, lTF);

                // The reference must be closed and have a positive entry, and ATR must be
                // positive, because the distance below divides by ATR.
                if (reference != null
                    && reference.Entry > 0m
                    && result.Atr > 0m
                    && reference.ClosedAt != null)
                {
                    var sameDir = string.Equals(
                        reference.Direction,
                        direction,
                        StringComparison.OrdinalIgnoreCase);

                    // Near reference entry (e.g. within 0.6 ATR)
                    var entryDistanceAtr = Math.Abs(result.Entry - reference.Entry) / result.Atr;

                    // Short time window (e.g. last 90 minutes after close)
                    var sinceClose = DateTime.UtcNow - reference.ClosedAt.Value;

                    // Example: ATR 300, reference entry 60000 and new entry 60150 give 0.5 ATR,
                    // which is under 0.60. This is a re-entry if the reference closed less than 90
                    // minutes ago in the same direction.
                    if (sameDir
                        && entryDistanceAtr < 0.60m
                        && sinceClose < TimeSpan.FromMinutes(90))
                    {
                        isReEntry = true;

                        // Post-WIN exhaustion: re-entry shortly after WIN
                        if (isReEntry
                            && reference.Outcome == TAdvisorySignalOutcome.Win
                            && sinceClose < TimeSpan.FromMinutes(120))
                        {
                            postWinExhaustion = true;
                        }
                    }
                }

                result.IsReEntry = isReEntry;
                result.PostWinExhaustion = postWinExhaustion;

                // x5 add-on gating: require a minimum cooldown after the previous ACTIONABLE signal closes.
                if (isHighConfidence)
                {
                    var minCooldownS = TimeSpan.FromMinutes(5);
                    var lastClosed = TAdvisorySignalTracker.mGetLastClosedTime(lSymbol, lTF);
                    if (lastClosed != null)
                    {
                        var since = DateTime.UtcNow - lastClosed.Value;
                        if (since < minCooldownS)
                        {
                            var remainingS = minCooldownS - since;
                            result.Rationale.Add($"Skipped: cooldown after last closed actionable signal. Remaining {remainingS:mm\\:ss}.");
                            signalRec.ExecutionSkippedReason = "CooldownAfterClose";
                            TAdvisorySignalTracker.mSaveToDisk();
                            return;
                        }
                    }
                }

                // ==================== LOGGING ====================
                result.Leverage = lLev;
                // The pre-scaling values are kept as Base* fields, because the quantity, TP1 and
                // SL may be changed by the sizing and liquidation steps below.
                result.BaseTakeProfit1Amount = result.TakeProfit1Amount;
                result.BaseTradeCostEstimate = result.TradeCostEstimate;
                result.BaseTakeProfit1 = result.TakeProfit1;
                result.BaseQty = result.BTCToTrade;
                result.BaseTP1Pct = result.TP1Pct;
                result.BaseNominal = result.BTCToTrade * result.Entry;
                // Example: BTCToTrade 0.1 at entry 60000 gives a nominal of 6000, and with
                // leverage 10 a margin of 600. Leverage must be non-zero here, or the decimal
                // division throws.
                result.BaseMarginUse = result.BaseNominal / result.Leverage;
 
                // The log uses local time, while the cooldown arithmetic above uses UTC.
                Logger.TLogger.mLog($"[{DateTime.Now:HH:mm:ss}] Advisory {lSymbol} {lTF} – {direction} @ {entry} (Conf {confidence:0.#}%)");

                TFuturesExecResult exec = null;

                NetGate gate = null;
                if (isHighConfidence)
                {
                    // The net gate runs only for high-confidence signals. The two fixed thresholds
                    // are passed with the re-entry flags computed above.
                    gate = EvaluateNetGate(
                           result,
                            minConfToAlert,
                            result.HighVol,
                            result.VWAPShock,
                            0.45m,   // maxAdverseEntryRisk
                            0.20m,   // minExecScore
                            isReEntry,
                            postWinExhaustion);


                    result.GatePass = gate.Ok;
                    result.GateReason = gate.Reason;

                    // UpdateSignalFromGate copies gate data into the record. The three fields
                    // below are then set directly, so their values here are the ones that stay.
                    UpdateSignalFromGate(signalRec, gate);



                    signalRec.GatePass = gate.Ok;
                    signalRec.GateReason = gate.Reason;
                    signalRec.GateEvaluated = true;

                    if (!string.IsNullOrWhiteSpace(gate.Detail))
                        result.Rationale.Add(gate.Detail);

                    if (!gate.Ok)
                        result.Rationale.Add(gate.Reason);

                    // The gate outcome is saved right away, so it is kept even if execution below
                    // fails or is skipped.
                    TAdvisorySignalTracker.mSaveToDisk();
                }
                else
                {
                    // Tracked-only signals are saved with GatePass=false and a fixed reason.
                    // Without a gate they can never reach execution.
                    signalRec.GateEvaluated = false;
                    signalRec.GateReason = "Not evaluated (tracked-only / below actionable threshold).";
                    signalRec.GatePass = false;
                    TAdvisorySignalTracker.mSaveToDisk();
                }


                var okBuy = false;

                var liquidationPass = true;

                // Execution is considered only for high-confidence signals with the auto-exec box
                // checked. It is blocked in order by no-balance mode, an open position on the
                // symbol, and a missing or failed gate.
                if (isHighConfidence && autoExec)
                {
                    if (lUsdtValue)
                    {
                        result.Rationale.Add("Skipped execution: btcUsd auto-filled (no balance mode).");
                        signalRec.ExecutionSkippedReason = "NoBalanceMode";
                        signalRec.AutoOpenExecuted = false;
                    }
                    else if (await _botCtrl.mHasOpenPositions(lSymbol))
                    {
                        result.Rationale.Add("Skipped execution: position already open on exchange (no replacement policy).");
                        signalRec.ExecutionSkippedReason = "OpenPositionExists";
                        signalRec.AutoOpenExecuted = false;
                    }
                    else
                    {
                        if (gate == null)
                        {
                            result.Rationale.Add("Execution blocked: gate not computed.");
                            signalRec.ExecutionSkippedReason = "GateMissing";
                            signalRec.AutoOpenExecuted = false;
                        }
                        else if (!gate.Ok)
                        {
                            result.Rationale.Add("Execution blocked: gate failed.");
                            signalRec.ExecutionSkippedReason = "GateFailed";
                            signalRec.AutoOpenExecuted = false;
                        }
                        else
                        {
                            // This isLong comes from the advisory direction, unlike the one above,
                            // which is inferred from the existing position.
                            var isLong = direction == "LONG";

                            var pWinML = 0f;
                            decimal qtyMultM = 1.00m;
                            decimal qtyMultL = 1.00m;

                            // Each multiplier starts at the neutral 1.00. Every stage that fails
                            // or does not apply leaves its multiplier neutral, so one broken
                            // engine cannot block sizing.
                            var lossQtyMult = 1.00m;
                            var diagLossEnabled = false;
                            var diagLossLikelihood = 0m;
                            var diagLossCutRuntime = false;

                            // The loss engine is used only when the tracker and loss engine exist.
                            // Otherwise the record gets LossLikelihood 0 and no runtime cut.
                            try
                            {
                                if (result != null && result.Recommendation != "NO TRADE"
                                    && _botCtrl?.FuturesTracker?.lossEngine != null)
                                {

                                    diagLossEnabled = true;

                                    var atrPctRisk = 0m;

                                    // This is the stop distance in ATR multiples. For example,
                                    // entry 60000, SL 59400 and ATR 300 give 2.0. It stays 0 when
                                    // ATR, entry or SL is not positive.
                                    if (result.Atr > 0m && result.Entry > 0m && result.StopLoss > 0m)
                                    {
                                        atrPctRisk = Math.Abs(result.Entry - result.StopLoss) / result.Atr;
                                    }

                                    var totalScore = result.ExpectedValueNet;
                                    var costAtr = result.TradeCostEstimate;

                                    var lossAssessment = _botCtrl.FuturesTracker.lossEngine.mComputeLossLikelihood(totalScore, costAtr, atrPctRisk);

                                    diagLossLikelihood = lossAssessment.LossLikelihood;

                                    // Any recommendation other than LONG is treated as SHORT for
                                    // the override computation.
                                    var lossDir = direction == "LONG" ? TDirection.LONG : TDirection.SHORT;
                                    var lossOverrides = _botCtrl.FuturesTracker.lossEngine.mComputeOverrides(
                                        result.Entry,
                                        result.TakeProfit1,
                                        lossDir,
                                        lossAssessment.LossLikelihood,
                                        result.Confidence);


                                    // Only when the engine enables a size cut are a tighter TP1
                                    // and the quantity multiplier applied. A disabled cut records
                                    // the likelihood alone.
                                    if (lossOverrides.EnableSizeCut)
                                    {
                                        diagLossCutRuntime = true;

                                        // TP override
                                        if (lossOverrides.NewTP1 > 0m && lossOverrides.NewTP1 != result.TakeProfit1)
                                        {
                                            result.TakeProfit1 = lossOverrides.NewTP1;
                                            // The TP1 amount and percent depend on the target, so
                                            // they are recomputed right after the target changes.
                                            RecomputeTp1AmountAndPct(result);
                                            if (signalRec != null)
                                                signalRec.TakeProfit1 = result.TakeProfit1;
                                        }



                                        // Size reduction (no sizing-multiplier wiring yet, only BTCToTrade scaling later)
                                        if (lossOverrides.QtyMultiplier > 0m)
                                        {
                                            lossQtyMult = lossOverrides.QtyMultiplier;
                                        }

                                        if (signalRec != null)
                                        {
                                            signalRec.LossLikelihood = lossAssessment.LossLikelihood;
                                            signalRec.LossEngineEnableRuntimeCut = true;
                                            signalRec.LossEngineAdverseTriggerPoints = lossOverrides.AdverseTriggerPoints;
                                            signalRec.LossEngineCutQtyPct = lossOverrides.CutQtyPct;
                                        }
                                    }
                                    else
                                    {
                                        if (signalRec != null)
                                        {
                                            signalRec.LossLikelihood = lossAssessment.LossLikelihood;
                                            signalRec.LossEngineEnableRuntimeCut = false;
                                        }
                                    }

                                  

                                    result.Rationale.Add($"LossEngine: LL={lossAssessment.LossLikelihood:0.00}, Thr={lossAssessment.ThresholdUsed:0.00}, " + $"HighRisk={lossAssessment.IsHighRisk}, Enabled={lossOverrides.EnableSizeCut}, QtyMult={lossQtyMult:0.00}.");
                                }
                                else
                                {
                                    if (signalRec != null)
                                    {
                                        signalRec.LossLikelihood = 0m;
                                        signalRec.LossEngineEnableRuntimeCut = false;
                                    }

                                    result.Rationale.Add("LossEngine: not available -> neutral.");
                                }
                            }
                            catch (Exception ex)
                            {
                                result?.Rationale.Add("LossEngine error (ignored): " + ex.Message);
                                if (signalRec != null)
                                {
                                    signalRec.LossLikelihood = 0m;
                                    signalRec.LossEngineEnableRuntimeCut = false;
                                }
                                lossQtyMult = 1.00m;
                            }
                           
                            try
                            {
                                // The ML engine is queried even when ML is off, so pWinML is still
                                // recorded on the signal.
                                qtyMultM = _botCtrl.FuturesTracker.WinEngine.nGetMLRiskMultiplier(signalRec, out pWinML);
                                    if (chkUseML.Checked)
                                    {
                                        // With ML on, the ML multiplier can only shrink the size,
                                        // never increase it.
                                        qtyMultM = Math.Min(1.00m, qtyMultM);

                                        // MQ cross-check: ML detects HighConf but MQ sees a weak/stale gap signal → dampen.
                                        // Only triggers when MQ proxy clearly disagrees (< 0.93). If MQ is healthy → no extra penalty.
                                        var cxScoreRsiGap = TMomentumQuality.ComputeScoreRsiGap(result.RawScore, result.Rsi, direction);
                                        var cxGapPen      = TMomentumQuality.ComputeGapPenalty(cxScoreRsiGap);
                                        // Example: a gap penalty that gives a proxy of 0.90 lies
                                        // within the 0.85–1.05 clamp.
                                        var cxMqProxy     = 1.00m + cxGapPen * 0.0125m;
                                        cxMqProxy = Math.Max(0.85m, Math.Min(1.05m, cxMqProxy));

                                        // A very high ML win probability paired with a weak
                                        // momentum proxy is damped. A proxy of 0.90 gives 0.65 +
                                        // 0.05 × 1.5 = 0.725, which lies within the 0.60–0.85
                                        // clamp.
                                        if (pWinML > 0.93f && cxMqProxy < 0.93m)
                                        {
                                            var cxMlPenalty = 0.65m + (cxMqProxy - 0.85m) * 1.5m;
                                            cxMlPenalty = Math.Max(0.60m, Math.Min(0.85m, cxMlPenalty));
                                            qtyMultM   *= cxMlPenalty;
                                            result?.Rationale.Add(
                                                $"ML-MQ cross-check: pWin={pWinML:F2}, scoreRsiGap={cxScoreRsiGap:F1}, " +
                                                $"mqProxy={cxMqProxy:F3} → mlPenalty={cxMlPenalty:F2}, mlQtyMult={qtyMultM:F2}.");
                                        }
                                        else if (pWinML > 0.85f && cxMqProxy >= 0.98m)
                                        {
                                            result?.Rationale.Add(
                                                $"ML-MQ confirmed: pWin={pWinML:F2}, mqProxy={cxMqProxy:F3}. No penalty.");
                                        }
                                        else
                                        {
                                            result?.Rationale.Add(
                                                $"ML-MQ neutral: pWin={pWinML:F2}, mqProxy={cxMqProxy:F3}. Standard ML sizing.");
                                        }

                                        // Overconfidence cap: extreme pWin values (>0.97) are capped.
                                        if (pWinML > 0.97f)
                                        {
                                            var capBefore = qtyMultM;
                                            qtyMultM = Math.Min(qtyMultM, 0.88m);
                                            if (capBefore != qtyMultM)
                                            {
                                                result?.Rationale.Add(
                                                    $"ML overconfidence cap: pWin={pWinML:F2} > 0.97. " +
                                                    $"Qty capped {capBefore:F2} → {qtyMultM:F2}.");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // With ML off, ML has no effect on size.
                                        qtyMultM = 1.00m;
                                    }

                                if (signalRec != null)
                                {
                                    signalRec.WinLikeLihood = (decimal)pWinML;
                                    signalRec.WinRiskAdjustment = qtyMultM;
                                }
                            }
                            catch (Exception ex)
                            {
                                result?.Rationale.Add("ML sizing error (ignored): " + ex.Message);
                                qtyMultM = 1.00m;
                                pWinML = 0f;
                            }

                            // Liquidation 
                            try
                            {
                                qtyMultL = _botCtrl.FuturesTracker.mGetLiquidationQtyMultiplier(
                                                result.Entry,
                                                result.StopLoss,
                                                result.Liquidation,
                                                result.Atr);

                                // The liquidation multiplier is clamped to 0.10–1.00, so
                                // liquidation risk alone can shrink the size to a tenth of its
                                // value, but never to nothing.
                                qtyMultL = Math.Min(1.00m, Math.Max(0.10m, qtyMultL));
                            }
                            catch (Exception ex)
                            {
                                result?.Rationale.Add("Liquidation qty multiplier error (ignored): " + ex.Message);
                                qtyMultL = 1.00m;
                            }

                            
                            // Example: Loss 0.80 × ML 0.725 × Liq 1.00 = 0.58. The combined clamp
                            // keeps at least 10% of the size and never enlarges it.
                            var finalQtyMult = lossQtyMult * qtyMultM * qtyMultL;
                            finalQtyMult = Math.Min(1.00m, Math.Max(0.10m, finalQtyMult)); // sanity clamp

                            // After the clamp the value is always positive, so scaling happens
                            // only when the combined multiplier is below 1.00.
                            if (finalQtyMult > 0m && finalQtyMult < 1.00m)
                            {
                                var oldQty = result.BTCToTrade;
                                var newQty = oldQty * finalQtyMult;

                                if (newQty > 0m)
                                {
                                    result.BTCToTrade = newQty;

                                    if (signalRec != null)
                                    {
                                        // Nominal and margin on the record follow the new
                                        // quantity. The Base* snapshot keeps the unscaled figures.
                                        signalRec.Nominal = newQty * result.Entry;
                                        signalRec.MarginUsed = signalRec.Nominal / result.Leverage;
                                    }

                                    //  TP1 Amount wichtig sein Nominal-Umrechnung nötig
                                    RecomputeTp1AmountAndPct(result);

                                    // SL Amount Nominal UI-Konsistenz 
                                    RecomputeSLAmountAndPct(result);

                                    result.Rationale.Add(
                                        $"Qty scaled pre-exec: Loss={lossQtyMult:0.00} × ML={qtyMultM:0.00} × Liq={qtyMultL:0.00} = {finalQtyMult:0.00}. " +
                                        $"OldQty={oldQty}, NewQty={newQty}.");
                                }
                            }

                            try
                            {
                                // The liquidation check runs on the already-scaled trade and can
                                // still veto it. An exception here leaves liquidationPass true.
                                var liquidationCheck = _botCtrl.FuturesTracker.mCheckLiquidationSafety(
                                            result.Entry,
                                            result.StopLoss,
                                            result.Liquidation,
                                            0.15m); // 0.15% minimum safety margin

                                var miniBuffeSafety = false;

                                if (!liquidationCheck.IsSafe)
                                {
                                    result.Rationale.Add(
                                        $"LiquidationGuard: BLOCKED — SL/Liq={liquidationCheck.SlToLiqRatio:0.00}");

                                    // safe gap compute, do not trade
                                    var safeGap = _botCtrl.FuturesTracker.mComputeSafeStopLoss(
                                        result.Entry,
                                        result.Liquidation,
                                        0.15m,
                                        result.Recommendation);
                                    result.StopLoss = safeGap;
                                    RecomputeSLAmountAndPct(result);

                                    result.Rationale.Add($"LiquidationGuard: SL adjusted to {result.StopLoss:F2}");

                                    var slValid = _botCtrl.FuturesTracker.mIsStrategySlValid(result, out miniBuffeSafety, minAtrMult: 0.30m, warnAtrMult: 3.50m);

                                    // An invalid adjusted stop turns the result into NO TRADE and
                                    // blocks execution. The signal record itself stays registered.
                                    if (!slValid)
                                    {
                                        result.Recommendation = "NO TRADE";
                                        result.Rationale.Add($"LiquidationGuard: Liquidation constraint");
                                        liquidationPass = false;
                                    }

                                   

                                    result.Rationale.Add(
                                        $"LiquidationGuard: Safe={liquidationCheck.IsSafe}, " +
                                        $"WideWarning={miniBuffeSafety}, " +
                                        $"AllowExecutionLiq={liquidationPass}");

                                }
                            }
                            catch (Exception ex)
                            {
                                result?.Rationale.Add("Liquidation safety check error (ignored): " + ex.Message);
                                
                            }

                            // One line collects every sizing input and the final quantity, so the
                            // rationale alone can show why the size changed.
                            result.Rationale.Add(
                                $"RiskSummary: " +
                                $"LossEngineEnabled={diagLossEnabled}, RuntimeCut={diagLossCutRuntime}, LL={diagLossLikelihood:0.00} | " +
                                $"QtyMult(Loss)={lossQtyMult:0.00}, QtyMult(ML)={qtyMultM:0.00}, QtyMult(Liq)={qtyMultL:0.00}, FinalMult={finalQtyMult:0.00} | " +
                                $"pWinML={pWinML:0.00}, FinalQty={result.BTCToTrade}, AllowExecutionLiq={liquidationPass}");



                            if (signalRec != null)
                            {
                                TAdvisorySignalTracker.mSaveToDisk();
                            }

                            // okBuy starts true and can be cleared only by the ML probability
                            // threshold below.
                            okBuy = true;

                            // if pWinML less than… do not executed 
                            var minRiskPct = (float)( nupConfML.Value / 100);
                            if (pWinML < minRiskPct && chkUseML.Checked)
                            {
                                Logger.TLogger.mLog($"[ML] Trade skipped due to low pWinML={pWinML:F2}");
                                okBuy = false;
                            }

                            

                            // The skip reason names whichever checks failed, the ML threshold, the
                            // liquidation guard or both, and both execution flags are cleared.
                            if (!okBuy || !liquidationPass)
                            {
                                if (signalRec != null)
                                {
                                    if (!okBuy && !liquidationPass)
                                        signalRec.ExecutionSkippedReason = $"LowPWinML({pWinML:F2})-LiqPass(No)";
                                    else if (!okBuy)
                                        signalRec.ExecutionSkippedReason = $"LowPWinML({pWinML:F2})";
                                    else
                                        signalRec.ExecutionSkippedReason = $"LiqPass(No)";

                                    signalRec.ExecutedOnBinance = false;
                                    signalRec.AutoOpenExecuted = false;
                                }

                                result.Rationale.Add($"Execution blocked: {signalRec?.ExecutionSkippedReason}");
                            }
                            else
                            {
                                // Only here is an order sent, using the scaled result. A null
                                // return is recorded as ExecuteReturnedNull rather than thrown.
                                exec = await mExecuteFutureSafe(result, isLong, lLev, positionSize, lConfidence, lMinConf, lSymbol, lTF);

                                if (exec != null)
                                {
                                    signalRec.OrderId = exec.OrderId;
                                    signalRec.AutoOpenExecuted = true;

                                    signalRec.ExecutedOnBinance = true;
                                    signalRec.ExecutionSkippedReason = null;
                                }
                                else
                                {
                                    result.Rationale.Add("Execution failed: mExecuteFutureSafe returned null.");
                                    signalRec.ExecutionSkippedReason = "ExecuteReturnedNull";
                                    signalRec.AutoOpenExecuted = false;
                                }

                                // The execution outcome is saved on both success and null return.
                                TAdvisorySignalTracker.mSaveToDisk();
                            }
                        }
                    }
                }

                // -----------------------------
                // Persist final exec-reasons back into result (for UI later)
                // -----------------------------
                if (signalRec != null)
                {
                    // The final skip reason and execution flag are copied back onto the result, so
                    // the email and UI show the same outcome as the record.
                    result.ExecutionSkippedReason = signalRec.ExecutionSkippedReason;
                    result.ExecutedOnBinance = signalRec.ExecutedOnBinance;
                    TAdvisorySignalTracker.mSaveToDisk();
                }
                
                // An email is built when the gate passed and an order was placed, or when rejected
                // signals are set to be sent. Execution only happens for high-confidence signals.
                if((result.GatePass && exec != null) || chkSendReject.Checked)
                {
                    var mail = TFutureEmailTemplateHelper.mBuildAdvisoryEmail(
                        lSymbol, lTF,
                        nMarginToUse,
                        lLev,
                        lNotionalUsed,
                        lConfidence,
                        lMinConf,
                        result,
                        autoExec,
                        currentVersion,
                        exec);

                    // Even with reject mails on, only high-confidence signals are sent.
                    // Tracked-only signals build a mail that is then dropped.
                    if (mail != null && isHighConfidence)
                    {
                        await TMailService.mSendEmailAlert(licenseManager, mail.Subject, mail.Body, licenseManager.BridaVioUser.UserEmail);
                    }
                      
                }
            }
        }
    }
}
