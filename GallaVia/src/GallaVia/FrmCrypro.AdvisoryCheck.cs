/*
 * Runs one advisory cycle for a futures symbol: it reads the form inputs, derives a notional from
 * the entered or fetched balance, asks the advisor service for a signal and may close an open
 * position early on a reversal. Repeats and too-early signals are dropped by checking the last
 * alert key, the last tracked signal, the cooldown registry and the last closed signal. A
 * surviving signal is registered with the tracker, the net gate is evaluated if confidence is high
 * enough, and with auto-execute on the quantity is scaled by loss-engine, ML and liquidation
 * multipliers before the order is placed. Every skip path jumps to FinishTracking, which copies
 * the outcome onto the result and may e-mail an alert. The tracked signal is saved to disk after
 * each state change, and _lastAlertKey is form state kept between calls.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using BridaVio.Advisory;
using MeldaNo.Logger;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace GallaVia
{
    public partial class FrmCrypro : Form
    {
        private async Task mAdvisoryCheck()
        {
            // All form inputs are read in one call and used as this local snapshot for the rest of
            // the cycle, so later control changes do not affect it; only chkFutAutoExec, chkUseML,
            // nupConfML and chkSendReject are read directly later on.
            var (symbol, interval, baseQty, leverage, tpPct, slPct, modelType, spinCtrlShortChecked) = ReadAdvisorInputsThreadSafe();

            // Set only when the notional comes out as zero and falls back to a fixed amount; once
            // set, automatic execution is skipped further down.
            bool noBalanceMode = false;
            // auto-fill snapshot balance
            if (baseQty <= 10)
            {
                (baseQty, decimal totBalanceUsdt) = await _botCtrl.mGetFutureUsdtBalance();
            }

            // notional used by advisory
            decimal btcUsd = baseQty * (tpPct / 100m);
            // Worked example: baseQty 500 and leverage 10 give a notional of 5000; with tpPct 2
            // the reverse cost is 5000 × 0.02 = 100, which is passed only to the e-mail builder.
            decimal nominalValue = baseQty * leverage;
            decimal reverseNominalValueCost = nominalValue * (tpPct / 100m);

            // A zero notional arises when both the entered amount and the fetched balance are
            // zero, or when leverage is zero.
            if (nominalValue == 0m)
            {
                // Fallback of 100 per unit of leverage, e.g. 100 × 10 = 1000, so the advisory
                // still gets a usable size while execution stays disabled.
                nominalValue = 100m * leverage;
                noBalanceMode = true;
            }

            // winLoss is always true here and flat sizing always off; nominalValue is the notional
            // computed above or its fallback.
            TAdvisoryResult? result = await _advisorService.mGenerateAdvisory(
                symbol,
                interval,
                nominalValue,
                tpPct,
                modelType,
                winLoss: true,
                spinCtrlShortChecked,
                leverage,
                btcUsdFlatSizing: false
            );

            // -------------------------
            // Common throttling + dedupe
            // -------------------------
            if (result == null) return;

            // ---------------------------------------------------------
            // MICRO-FLIP HUNTER (EARLY EXIT)
            // If a position is open and RetestExit signals reversal, 
            // we flatten immediately without waiting for SL/TP.
            // ---------------------------------------------------------
            var pos = await _botCtrl.mGetFirstOpenPosition(symbol);
            // Micro-flip check runs before any dedupe or throttling, so an open position can be
            // flattened even when the new signal is later dropped as a repeat.
            if (pos != null && Math.Abs(pos.PositionAmt) > 0m)
            {
                string side = "";
                bool isLong = false;
                // In one-way (Both) mode the side is not reported, so it is inferred: a
                // positive position amount means a long, anything else is treated as short.
                if (pos.PositionSide == Binance.Net.Enums.PositionSide.Both)
                {
                    if (pos.PositionAmt > 0m) { isLong = true; }
                    else { isLong = false; }
                }
                else
                {
                    // In hedge mode the reported position side decides directly.
                    isLong = pos.PositionSide == Binance.Net.Enums.PositionSide.Long;
                }

                // mExitMicroFlipOld decides and performs the exit; when it returns true, side
                // holds its description for the log lines.
                if (mExitMicroFlipOld(result, isLong, pos, out side))
                {
                    // The same message goes to the micro-exit record and to the general log.
                    TAdvisorySignalTracker.mSaveMicroExits($"[MICRO_FLIP_EXIT] {symbol} {(isLong ? "LONG" : "SHORT")} closed early. {side}");
                    TLogger.mLog($"[MICRO_FLIP_EXIT] {symbol} {(isLong ? "LONG" : "SHORT")} closed early. {side}");
                }
            }


            // The stop-loss percentage input doubles as the minimum confidence for execution; when
            // it is zero or negative, 80 is used.
            decimal minAlertConf = slPct > 0m ? slPct : 80m;

            // A null recommendation counts as NO TRADE, and the comparison is case-insensitive
            // because the text is trimmed and upper-cased first.
            string direction = (result.Recommendation ?? "NO TRADE").Trim().ToUpperInvariant();
            if (direction == "NO TRADE")
                return;

            decimal entry = result.Entry;
            decimal conf = (decimal)result.Confidence;

            // Only actionable signals should go through alert-throttling
            bool isActionable = conf > 0m && direction != "NO TRADE";

            // isActionable only needs a positive confidence, but execution, the gate and the
            // e-mail all need this stricter threshold.
            bool isActionableForExecution = conf >= minAlertConf && direction != "NO TRADE";

            // Example key: SYM|1h|LONG|60000.13|82.5 — entry is rounded to 2 places and confidence
            // to 1, so tiny drifts still count as the same alert.
            string alertKey = $"{symbol}|{interval}|{direction}|{Math.Round(entry, 2)}|{Math.Round(conf, 1)}";
            // An identical key to the previous call ends the cycle at once, before any throttling
            // or tracking.
            if (string.Equals(alertKey, _lastAlertKey, StringComparison.Ordinal))
                return;

            // The key is stored before throttling, so a signal that is later skipped still blocks
            // its exact repeat.
            _lastAlertKey = alertKey;


            // Minimum time between two signals in the same direction: 5 minutes, or 45 minutes for
            // the 24h interval.
            var minGap = TimeSpan.FromMinutes(5);
            if (interval.Equals("24h", StringComparison.OrdinalIgnoreCase))
                minGap = TimeSpan.FromMinutes(45);


            // 0.30% is *very* small for BTCFDUSD +10m — you may be generating signals in chop/noise.
            // Use ATR-based throttle:
            // - base = 0.30%
            // - final = max(0.30%, ATR%Entry * 0.25)
            //
            // This keeps clean trends reachable, but avoids flipping inside noise.
            decimal atrPctEntry = (result.Entry > 0m && result.Atr > 0m)
                ? (result.Atr / result.Entry) * 100m
                : 0.30m; // fallback if ATR missing

            // Example: entry 60000 with ATR 900 is 1.5%, times 0.25 gives 0.375%, which beats the
            // 0.30% floor; ATR 300 gives 0.125%, so the 0.30% floor applies.
            decimal minMovePct = Math.Max(0.30m, atrPctEntry * 0.25m); // adaptive requirement (shortTerm trend compatible)
            // Confidence differences up to and including this value count as no change in
            // strength.
            int minConfDelta = 5; // optional: require additional strength

            // Collects every reason to drop the signal; the cooldown registry can set it
            // regardless of the last-signal checks.
            bool skipBecauseNoMove = false;
            bool execute = false;

            // Check last actionable signal for this symbol
            var lastSig = TAdvisorySignalTracker.GetLastSignal(result.Symbol, result.RegimeTimeframe, direction);


            // When the previous signal in this direction was below the execution threshold and the
            // current one reaches it, the time and move throttles are bypassed so the first
            // executable signal is not held back.
            if (lastSig != null && isActionableForExecution && (decimal)lastSig.Confidence < minAlertConf)
            {
                skipBecauseNoMove = false;
            }
            else
            if (lastSig != null)
            {
                // Uses UtcNow, so CreatedAt on tracked signals is compared as UTC.
                var elapsed = DateTime.UtcNow - lastSig.CreatedAt;
                // Too soon after the last signal in the same direction: the reason is added to the
                // rationale, although a skipped signal is never e-mailed.
                if (elapsed < minGap)
                {
                    skipBecauseNoMove = true;
                    result.Rationale.Add(
                        $"Skipped: last {direction} signal {elapsed.TotalMinutes:F1} minutes ago (min {minGap.TotalMinutes:F1}).");
                }
                else
                {
                    // Price move %
                    decimal pricePct = 0m;
                    // A zero or negative stored entry leaves the move at 0%, which counts as no
                    // movement.
                    if (lastSig.Entry > 0m)
                        pricePct = Math.Abs((result.Entry - lastSig.Entry) / lastSig.Entry) * 100m;

                    // Confidence is an integer on both result and stored signal, so the difference
                    // is whole points.
                    int confDelta = Math.Abs(result.Confidence - lastSig.Confidence);

                    // Both conditions must hold to skip: e.g. a 0.20% move under a 0.30% minimum
                    // with a 3-point confidence change is skipped, while a 6-point change is let
                    // through even without price movement.
                    if (pricePct < minMovePct && confDelta <= minConfDelta)
                    {
                        skipBecauseNoMove = true;
                        result.Rationale.Add(
                            $"Skipped: insufficient move since last {direction} signal (ΔPrice={pricePct:F2}% < {minMovePct:F2}%).");
                    }
                }
            }

            // The cooldown registry is checked independently of the last tracked signal and logs
            // the remaining minutes rounded to whole numbers.
            if (TTradeCooldownRegistry.mIsInCooldown(symbol, interval, out TimeSpan leftLive))
            {
                TLogger.mLog($"Skipped : Cooldown active {symbol} {interval}. Remaining {leftLive.TotalMinutes:F0}m");
                skipBecauseNoMove = true;
            }

            // A skipped signal is never registered, gated or e-mailed; only _lastAlertKey has
            // changed.
            if (skipBecauseNoMove)
            {
                return;
            }

            // Any positive-confidence LONG or SHORT reaches registration; the direction test
            // repeats the earlier NO TRADE exit.
            if (isActionable && direction != "NO TRADE")
            {
                bool autoExecute = chkFutAutoExec.Checked;

                // Always register tracked signal (even if filtered later)
                TAdvisorySignal? tracked = TAdvisorySignalTracker.mRegisterSignal(result);

                // When registration yields null, nothing else happens in this cycle: no gate, no
                // execution and no e-mail.
                if (tracked != null)
                {
                    // Overwrites the tracker's copy with this cycle's inputs so history matches
                    // what the user configured, not what the advisory reported.
                    tracked.Version = currentVersion;
                    tracked.Symbol = symbol;
                    tracked.Timeframe = interval;
                    tracked.Direction = direction;

                    // Keep your ML integer conf for history/UI
                    tracked.Confidence = (int)Math.Round(conf);

                    // Requested intendedExecution
                    tracked.AutoOpenExecuted = autoExecute;

                    // Default “not executed/not evaluated yet”
                    tracked.ExecutedOnBinance = false;
                    // Reset here so each later skip path can write its own reason, or leave it
                    // null on success.
                    tracked.ExecutionSkippedReason = null;

                    // ------------------------
                    // ReEntry detection refactored
                    // ------------------------
                    bool reEntryLong = false;
                    // Post-win exhaustion can only be true when a re-entry was also detected.
                    bool postWinExhaustion = false;

                    // The reference must be a closed signal with a known close time and both entry
                    // and ATR must be positive; otherwise both flags stay false.
                    var last24 = TAdvisorySignalTracker.GetReferenceForReEntry(symbol, tracked.Timeframe);
                    if (last24 != null && last24.Entry > 0m && result.Atr > 0m && last24.ClosedAt != null)
                    {
                        bool sameDirection = string.Equals(last24.Direction, direction, StringComparison.OrdinalIgnoreCase);
                        // Distance between entries in ATR units, e.g. |60300 − 60000| / 600 = 0.5.
                        decimal entryDistAtr = Math.Abs(result.Entry - last24.Entry) / result.Atr;
                        TimeSpan timeSinceRef = DateTime.UtcNow - last24.ClosedAt!.Value;

                        // Existing continuation detector (kept, but now based on closure reference)
                        if (sameDirection)
                        {
                            // Same direction, within 0.60 ATR of the reference entry and less than
                            // 90 minutes after it closed marks a re-entry; the 0.5 ATR case closed
                            // 40 minutes ago qualifies.
                            if (entryDistAtr < 0.60m && timeSinceRef < TimeSpan.FromMinutes(90))
                                reEntryLong = true;
                        }

                        // “Post-win exhaustion” detector (we will use this to skip day-3 pullbacks)
                        if (reEntryLong && last24.Outcome == TAdvisorySignalOutcome.Win)
                        {
                            // A re-entry right after a winning close, within 120 minutes, is
                            // flagged as exhaustion; the gate receives this flag.
                            if (timeSinceRef < TimeSpan.FromMinutes(120))
                                postWinExhaustion = true;
                        }
                    }

                    // Both flags are written to the result before the gate reads them.
                    result.IsReEntry = reEntryLong;
                    result.PostWinExhaustion = postWinExhaustion;

                    // The after-close cooldown only applies to signals that could be executed;
                    // below-threshold signals are still tracked.
                    if (isActionableForExecution)
                    {
                        // Five minutes after the last closed signal for this symbol and interval,
                        // an executable signal is dropped.
                        TimeSpan cooldown = TimeSpan.FromMinutes(5);

                        DateTime? lastClosed = TAdvisorySignalTracker.mGetLastClosedTime(symbol, interval);
                        if (lastClosed != null)
                        {
                            var sinceClosed = DateTime.UtcNow - lastClosed.Value;
                            if (sinceClosed < cooldown)
                            {
                                // Remaining time shown as minutes:seconds, e.g. 2 minutes after
                                // close leaves 03:00.
                                var left = cooldown - sinceClosed;
                                result.Rationale.Add($"Skipped: cooldown after last closed actionable signal. Remaining {left:mm\\:ss}.");
                                tracked.ExecutionSkippedReason = "CooldownAfterClose";
                                // The skip reason is saved before the early return, so no gate,
                                // execution or e-mail follows.
                                TAdvisorySignalTracker.mSaveToDisk();
                                return;
                            }
                        }
                    }

                    // Base values are taken before the loss engine and sizing steps below change
                    // TP1, quantity or the stop, so the unscaled figures stay available.
                    result.Leverage = leverage;
                    result.BaseTakeProfit1Amount = result.TakeProfit1Amount;
                    result.BaseTradeCostEstimate = result.TradeCostEstimate;
                    result.BaseTakeProfit1 = result.TakeProfit1;
                    result.BaseQty = result.BTCToTrade;
                    result.BaseTP1Pct = result.TP1Pct;

                    // Example: 0.01 units at entry 60000 is a nominal of 600; at leverage 10 the
                    // margin use is 60.
                    result.BaseNominal = result.BTCToTrade * result.Entry;
                    result.BaseMarginUse = result.BaseNominal / result.Leverage;

                    TLogger.mLog($"[{DateTime.Now:HH:mm:ss}] Advisory {symbol} {interval} – {direction} @ {entry} (Conf {conf:0.#}%)");

                    // Stays null unless an order is actually placed; the e-mail decision depends
                    // on it.
                    TFuturesExecResult? futuresExec = null;

                    NetGate? gate = null;
                    if (isActionableForExecution)
                    {
                        // The gate gets the execution threshold as its minimum confidence, fixed
                        // buffer and EMA-expansion minimums, plus the volatility, VWAP-shock,
                        // re-entry and exhaustion flags computed earlier.
                        gate = EvaluateNetGate(
                            result,
                            minConf: minAlertConf,
                            result.HighVol,
                            result.VWAPShock,
                            minBuffer: 0.45m,
                            emaExpandMin: 0.20m,
                            result.IsReEntry,
                            result.PostWinExhaustion
                        );

                        result.GatePass = gate.Ok;
                        result.GateReason = gate.Reason;

                        // UpdateSignalFromGate runs first; the three fields set right after it
                        // always leave the tracked gate state matching this gate.
                        UpdateSignalFromGate(tracked, gate);

                        tracked.GatePass = gate.Ok;
                        tracked.GateReason = gate.Reason;
                        tracked.GateEvaluated = true;

                        // Gate detail is added even on a pass; the reason is added only on
                        // failure.
                        if (!string.IsNullOrWhiteSpace(gate.Detail))
                            result.Rationale.Add(gate.Detail);

                        if (!gate.Ok)
                            result.Rationale.Add(gate.Reason);

                        TAdvisorySignalTracker.mSaveToDisk();
                    }
                    else
                    {
                        // Below-threshold signals are recorded as not evaluated, with GatePass
                        // false, so history tells them apart from gate failures.
                        tracked.GateEvaluated = false;
                        tracked.GateReason = "Not evaluated (tracked-only / below actionable threshold).";
                        tracked.GatePass = false;
                        TAdvisorySignalTracker.mSaveToDisk();
                    }

                    execute = false;                    
                    bool allowExecutionLiq = true;

                     // Sizing and execution only run for signals at or above the threshold with
                     // the auto-execute box checked; other signals go straight to the e-mail
                     // decision.
                     if (isActionableForExecution && autoExecute)
                    {
                        //skip Auto Execution when btcUsd was auto-filled and user did not enter manually
                        if (noBalanceMode == true)
                        {
                            // An order is never placed on the fallback notional.
                            result.Rationale.Add("Skipped execution: btcUsd auto-filled (no balance mode).");
                            tracked.ExecutionSkippedReason = "NoBalanceMode";
                            tracked.AutoOpenExecuted = false;
                            goto FinishTracking;
                        }

                        // ✅ NEW: Open-position gate (Binance is source of truth)
                        bool hasOpenPos = await _botCtrl.mHasOpenPositions(symbol);
                        if (hasOpenPos)
                        {
                            result.Rationale.Add("Skipped execution: position already open on exchange (no replacement policy).");
                            tracked.ExecutionSkippedReason = "OpenPositionExists";
                            tracked.AutoOpenExecuted = false;
                            goto FinishTracking;
                        }

                        // ✅ Execute ONLY if there is ALSO a setup gate pass (no tracking gate involved)
                        if (gate == null)
                        {
                            result.Rationale.Add("Execution blocked: gate not computed.");
                            tracked.ExecutionSkippedReason = "GateMissing";
                            tracked.AutoOpenExecuted = false;
                            goto FinishTracking;
                        }

                        // A failed gate stops execution before any sizing work.
                        if (!gate.Ok)
                        {
                            result.Rationale.Add("Execution blocked: gate failed.");
                            tracked.ExecutionSkippedReason = "GateFailed";
                            tracked.AutoOpenExecuted = false;
                            goto FinishTracking;
                        }


                        // Only an exact LONG counts as long; every other direction is sent to
                        // execution as short.
                        bool isLong = direction == "LONG";
                        float pWinML = 0f;
                        decimal qtyMultLoss = 1.0m;
                        decimal qtyMultML = 1.0m;
                        decimal qtyMultLiq = 1.0m;
                        TLossRiskResult? lossRisk = null;
                        decimal lossLikelihood = 0m;
                        bool runtimeCutEnabled = false;
                        bool runtimeCutApplied = false;

                        // ------------------------------------------------------------
                        // Loss-Likelihood Engine (Deterministic Real-Time Risk Sizing)
                        // - Loss-engine => returns (qtyMult, runtimeCutAllowed, threshold, LL)
                        // ------------------------------------------------------------
                        try
                        {
                            // Needs the loss engine to exist on the futures tracker; without it
                            // the else branch records neutral values.
                            if (result != null && result.Recommendation != "NO TRADE" &&
                                _botCtrl?.FuturesTracker?.lossEngine != null)
                            {
                                runtimeCutEnabled = true;

                                // Approx winProb (used by EV gate + baseline) from SL vs ATR
                                decimal winProbApprox = 0m;
                                // The stop distance in ATR multiples is passed as the approximate
                                // win probability, e.g. |60000 − 59400| / 600 = 1.0; it stays 0
                                // when any input is missing.
                                if (result.Atr > 0m && result.Entry > 0m && result.StopLoss > 0m)
                                {
                                    winProbApprox = Math.Abs(result.Entry - result.StopLoss) / result.Atr; // ATR multiple == probability approximation
                                }

                                decimal evNet = result.ExpectedValueNet;     // numerator units
                                decimal cost = result.TradeCostEstimate;     // numerator units

                                lossRisk = _botCtrl.FuturesTracker.lossEngine.mComputeLossLikelihood(
                                    expectedValueNet: evNet,
                                    costPerTrade: cost,
                                    approxWinProb: winProbApprox // denominator uses ATR naturally inside engine
                                );

                                // Kept in a local so the risk summary can show it even when no
                                // size cut applies.
                                lossLikelihood = lossRisk.LossLikelihood;

                                // -------------------------
                                // ✅ Apply Loss Engine (ONE block)
                                // -------------------------
                                // result.Recommendation  == string "LONG"/"SHORT"
                                TDirection direction1 = direction == "LONG" ? TDirection.Long : TDirection.Short;

                                // The engine may return a new TP1, a quantity multiplier and
                                // runtime-cut settings based on entry, TP1, direction, loss
                                // likelihood and confidence.
                                TRiskOverrides ov = _botCtrl.FuturesTracker.lossEngine.mComputeOverrides(
                                    entry: result.Entry,
                                    tp1: result.TakeProfit1,
                                    direction: direction1,
                                    LL: lossRisk.LossLikelihood,
                                    advisoryConfidence: (decimal)result.Confidence
                                );

                                decimal qtyMult = 1.0m;

                                // Only when the engine enables a size cut are TP1 and quantity
                                // touched; otherwise the multiplier stays 1.0.
                                if (ov.EnableSizeCut)
                                {
                                    runtimeCutApplied = true;

                                    // A new TP1 is taken only when positive and different, and the
                                    // TP1 amount and percentage are recomputed so they match the
                                    // moved target.
                                    if (ov.NewTP1 > 0m && ov.NewTP1 != result.TakeProfit1)
                                    {
                                        result.TakeProfit1 = ov.NewTP1;
                                        RecomputeTp1AmountAndPct(result);
                                        if (tracked != null) tracked.TakeProfit1 = result.TakeProfit1;
                                    }

                                    // A zero or negative multiplier from the engine is ignored,
                                    // leaving 1.0.
                                    if (ov.QtyMultiplier > 0m)
                                        qtyMult = ov.QtyMultiplier;

                                    if (tracked != null)
                                    {
                                        tracked.LossLikelihood = lossRisk.LossLikelihood;
                                        tracked.LossEngineEnableRuntimeCut = true;

                                        // Trigger points and cut percentage are stored on the
                                        // tracked signal for use while the position runs.
                                        tracked.LossEngineAdverseTriggerPoints = ov.AdverseTriggerPoints;
                                        tracked.LossEngineCutQtyPct = ov.CutQtyPct;
                                    }
                                }
                                else
                                {
                                    if (tracked != null)
                                    {
                                        tracked.LossLikelihood = lossRisk.LossLikelihood;
                                        tracked.LossEngineEnableRuntimeCut = false;
                                    }
                                }

                                // Keep your previous value
                                qtyMultLoss = qtyMult;

                                // Threshold, high-risk flag and applied multiplier go into the
                                // rationale so the e-mail shows why the size changed.
                                result.Rationale.Add($"LossEngine: LL={lossRisk.LossLikelihood:0.00}, Thr={lossRisk.ThresholdUsed:0.00}, " +
                                                    $"HighRisk={lossRisk.IsHighRisk}, Enabled={ov.EnableSizeCut}, QtyMult={qtyMult:0.00}.");
                            }
                            else
                            {
                                // No engine / no recommendation => neutral behavior
                                // Make sure you don't carry over evaluation-time defaults
                                if (tracked != null)
                                {
                                    // Reset so values from an earlier evaluation of this signal
                                    // are not carried over.
                                    tracked.LossLikelihood = 0m;
                                    tracked.LossEngineEnableRuntimeCut = false;
                                }
                                result.Rationale.Add("LossEngine: not available -> neutral.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any loss-engine error is logged to the rationale and the multiplier
                            // is reset to 1.0; flags already set before the throw, such as
                            // runtimeCutApplied or a moved TP1, are kept.
                            result?.Rationale.Add("LossEngine error (ignored): " + ex.Message);
                            // fallback: neutral + safe defaults
                            if (tracked != null)
                            {
                                tracked.LossLikelihood = 0m;
                                tracked.LossEngineEnableRuntimeCut = false;
                            }
                            qtyMultLoss = 1.0m;
                        }

//////////////// WINLOSS_QTY_MULT /////////////////////
                        try
                        {
                            // 1) Risk-based qty multiplier
                            qtyMultML = _botCtrl.FuturesTracker.WinEngine.nGetMLRiskMultiplier(tracked, out pWinML);

                            // The ML multiplier and pWinML are always computed, but only with the
                            // ML box checked does the multiplier affect quantity.
                            if (chkUseML.Checked)
                            {
                                // ✅ CHANGE: never allow ML risk to increase qty
                                qtyMultML = Math.Min(1.00m, qtyMultML);

                                // ✅ INVERSE ML CORRELATION GUARD
                                decimal? dirWR = TDirectionalLossTracker.GetDirectionalWinRate(symbol, direction, 8, 4, 7);
                                // A very confident model (above 0.90) against a weak directional
                                // win rate (below 45%) cuts the ML multiplier by a quarter, e.g.
                                // 1.0 becomes 0.75; no win rate means no penalty.
                                if (dirWR.HasValue && pWinML > 0.90f && dirWR.Value < 0.45m)
                                {
                                    decimal mlInverseCorrelationPenalty = 0.75m;
                                    qtyMultML *= mlInverseCorrelationPenalty;
                                    result.Rationale.Add($"ML inverse-correlation guard: pWin={pWinML:F2} but dirWR={dirWR.Value:P0}. ML qty penalized to {qtyMultML:F2}.");
                                }
                                else if (dirWR.HasValue && pWinML > 0.85f && dirWR.Value >= 0.60m)
                                {
                                    // Informational only: the multiplier is left unchanged.
                                    result.Rationale.Add($"ML confidence confirmed: pWin={pWinML:F2}, dirWR={dirWR.Value:P0}. No penalty.");
                                }

                                // ✅ ML CONFIDENCE CAP (prevents overconfidence in uncertain setups)
                                if (pWinML > 0.97f)
                                {
                                    // Above 0.97 the multiplier is held to at most 0.85, so 1.0
                                    // becomes 0.85 and 0.75 stays 0.75.
                                    qtyMultML = Math.Min(qtyMultML, 0.85m);
                                    result.Rationale.Add($"ML confidence cap: pWin={pWinML:F2} > 0.97. Qty capped at {qtyMultML:F2}.");
                                }
                                

                            }
                            else
                            {
                                // pWinML keeps the engine value even when disabled, so it is still
                                // stored and shown in the summary.
                                qtyMultML = 1.00m; // neutral when disabled (ONLY QTY)
                            }

                            // Both the probability and the applied multiplier are stored so the
                            // saved history shows them.
                            if (tracked != null)
                            {
                                // Persist BOTH so logs/files show it
                                tracked.WinLikeLihood = (decimal)pWinML;
                                tracked.WinRiskAdjustment = qtyMultML;
                            }
                        }
                        catch (Exception ex)
                        {
                            // On error, quantity is not scaled by ML and pWinML drops to 0, which
                            // fails the ML confidence gate below when ML is enabled.
                            result?.Rationale.Add("ML sizing error (ignored): " + ex.Message);
                            qtyMultML = 1.00m;
                            pWinML = 0f;
                        }
//////////////// WINLOSS_QTY_MULT /////////////////////

                        // 4) Liquidation proximity qty multiplier (protective “mark price” pressure)
                        try
                        {
                            qtyMultLiq = _botCtrl.FuturesTracker.mGetLiquidationQtyMultiplier(
                                result.Entry,
                                result.StopLoss,
                                result.Liquidation,
                                result.Atr
                            );
                            // Clamped to [0.10, 1.0], so this factor can only reduce size and
                            // never below 10%.
                            qtyMultLiq = Math.Min(1.0m, Math.Max(0.10m, qtyMultLiq));
                        }
                        catch (Exception ex)
                        {
                            result?.Rationale.Add("Liquidation qty multiplier error (ignored): " + ex.Message);
                            qtyMultLiq = 1.0m;
                        }

                        // 5) Final combined qty multiplier (bounded)
                        decimal combinedQtyMult = qtyMultLoss * qtyMultML * qtyMultLiq;
                        // Example: 0.8 × 0.75 × 1.0 = 0.6; 0.3 × 0.3 × 1.0 = 0.09 is raised to
                        // 0.10, so size is never cut below 10% of the advisory quantity.
                        combinedQtyMult = Math.Min(1.0m, Math.Max(0.10m, combinedQtyMult));

                        // 6) Apply to BTCToTrade before execution
                        if (combinedQtyMult > 0m && combinedQtyMult < 1.0m)
                        {
                            // Only a real reduction changes quantity; a multiplier of exactly 1.0
                            // leaves everything untouched.
                            decimal oldQty = result.BTCToTrade;
                            decimal newQty = oldQty * combinedQtyMult;

                            if (newQty > 0m)
                            {
                                result.BTCToTrade = newQty;

                                if (tracked != null)
                                {
                                    // Example: 0.02 × 0.6 = 0.012 units; at entry 60000 that is a
                                    // nominal of 720 and at leverage 10 a margin of 72.
                                    tracked.Nominal = newQty * result.Entry;
                                    tracked.MarginUsed = tracked.Nominal / result.Leverage;
                                }

                                // TP1 and stop-loss amounts depend on quantity, so both are
                                // recomputed after scaling.
                                RecomputeTp1AmountAndPct(result);
                                RecomputeSLAmountAndPct(result);

                                result.Rationale.Add($"Qty scaled pre-exec: Loss={qtyMultLoss:0.00} × ML={qtyMultML:0.00} × Liq={qtyMultLiq:0.00} = {combinedQtyMult:0.00}. " +
                                                     $"OldQty={oldQty}, NewQty={newQty}.");
                            }
                        }

    ////// ----LIQ-------- /////

                        try
                        {
                            // Checks the stop against the liquidation price with a minimum ratio
                            // of 0.15; this runs after scaling and uses the current stop.
                            var liqCheck = _botCtrl.FuturesTracker.mCheckLiquidationSafety(
                                entry: result.Entry,
                                stopLoss: result.StopLoss,
                                liq: result.Liquidation,
                                minRatio: 0.15m);

                            // Set by mIsStrategySlValid when it judges the stop wide; shown in the
                            // rationale but not used to block.
                            bool WIDESLwARNING = false;

                            if (!liqCheck.IsSafe)
                            {
                                result.Rationale.Add($"LiquidationGuard: BLOCKED — SL/Liq={liqCheck.SlToLiqRatio:0.00}");

                                // An unsafe stop is replaced by one computed from entry and
                                // liquidation with the same 0.15 ratio, and its amount and
                                // percentage are recomputed.
                                decimal newSl = _botCtrl.FuturesTracker.mComputeSafeStopLoss(
                                    entry: result.Entry,
                                    liq: result.Liquidation,
                                    minRatio: 0.15m,
                                    direction: result.Recommendation
                                );

                                result.StopLoss = newSl;
                                RecomputeSLAmountAndPct(result);
                                result.Rationale.Add($"LiquidationGuard: SL adjusted to {result.StopLoss:F2}");

                                // The moved stop is checked against the bounds 0.30 and 3.50;
                                // failing it turns the signal into NO TRADE and blocks execution.
                                if (!_botCtrl.FuturesTracker.mIsStrategySlValid(result, out WIDESLwARNING, 0.30m, 3.50m))
                                {
                                    result.Recommendation = "NO TRADE";
                                    result.Rationale.Add($"LiquidationGuard: Liquidation constraint");
                                    allowExecutionLiq = false;
                                }

                                result.Rationale.Add($"LiquidationGuard: Safe={liqCheck.IsSafe}, WideWarning={WIDESLwARNING}, AllowExecutionLiq={allowExecutionLiq}");
                            }
                        }

                        catch (Exception ex)
                        {
                            // An error here leaves allowExecutionLiq true, so execution is not
                            // blocked by the liquidation check.
                            result?.Rationale.Add("Liquidation safety check error (ignored): " + ex.Message);
                        }

                        // [MUST EXECUTE]
                        result.Rationale.Add($"RiskSummary: " +
                            $"LossEngineEnabled={runtimeCutEnabled}, RuntimeCut={runtimeCutApplied}, LL={lossLikelihood:0.00} | " +
                            $"QtyMult(Loss)={qtyMultLoss:0.00}, QtyMult(ML)={qtyMultML:0.00}, QtyMult(Liq)={qtyMultLiq:0.00}, FinalMult={combinedQtyMult:0.00} | " +
                            $"pWinML={pWinML:0.00}, FinalQty={result.BTCToTrade}, AllowExecutionLiq={allowExecutionLiq}");

                        if (tracked != null)
                        {
                            TAdvisorySignalTracker.mSaveToDisk();
                        }


                        // Execution defaults to allowed; the ML gate and the liquidation flag can
                        // still block it.
                        execute = true;


                        // 2. NEW: ML MINIMUM CONFIDENCE GATE
                        float mlMinProb = (float)(nupConfML.Value / 100m);
                        // Example: a control value of 60 means 0.60; pWinML 0.55 is blocked, but
                        // only while the ML box is checked.
                        if (pWinML < mlMinProb && chkUseML.Checked)
                        {
                            TLogger.mLog($"[ML] Trade skipped due to low pWinML={pWinML:F2}");
                            execute = false;
                        }
                   
                        if (execute == false || allowExecutionLiq == false)
                        {
                            if (tracked != null)
                            {
                              
                                // Reason codes tell which of the two blockers fired; both can
                                // apply at once.
                                if (execute == false && allowExecutionLiq == false)
                                {
                                    tracked.ExecutionSkippedReason = $"LowPWinML({pWinML:F2})-LiqPass(No)";                                   
                                }
                                else if (execute == false)
                                {
                                  tracked.ExecutionSkippedReason = $"LowPWinML({pWinML:F2})";                                    
                                }
                                else
                                {
                                    tracked.ExecutionSkippedReason = $"LiqPass(No)";                                    
                                }

                                tracked.ExecutedOnBinance = false;
                                // AutoOpenExecuted is reset because it was set earlier from the
                                // checkbox before anything was known.
                                tracked.AutoOpenExecuted = false;
                            }

                            result.Rationale.Add($"Execution blocked: {tracked?.ExecutionSkippedReason}");
                            goto FinishTracking;
                        }

                        // Gets the scaled quantity and possibly moved stop through result, but the
                        // notional, tpPct and slPct are the cycle's original inputs.
                        futuresExec = await mExecuteFutureSafe(result, isLong, leverage, nominalValue, tpPct, slPct, symbol, interval);

                        if (futuresExec != null)
                        {
                            // Success stores the exchange order id and clears any skip reason.
                            tracked.OrderId = futuresExec.OrderId;
                            tracked.AutoOpenExecuted = true;
                            tracked.ExecutedOnBinance = true;
                            tracked.ExecutionSkippedReason = null;
                        }
                        else
                        {
                            result.Rationale.Add("Execution failed: mExecuteFutureSafe returned null.");
                            // A null from the execution call is recorded as a failure rather than
                            // a skip.
                            tracked.ExecutionSkippedReason = "ExecuteReturnedNull";
                            tracked.AutoOpenExecuted = false;
                        }

                        TAdvisorySignalTracker.mSaveToDisk();
                    }
                    // Every skip path in the execution block jumps here, so the result always gets
                    // the tracked flags before the e-mail decision.
                    FinishTracking:
                    // Copy flags into result so email can reflect reality
                    if (tracked != null)
                    {
                        // The e-mail template reads these from the result.
                        result.ExecutionSkippedReason = tracked.ExecutionSkippedReason;
                        result.ExecutedOnBinance = tracked.ExecutedOnBinance;
                        TAdvisorySignalTracker.mSaveToDisk();
                    }

                    // An e-mail is built when the gate passed and an order was placed, or when the
                    // send-reject box is checked so blocked signals are reported too.
                    if ((result.GatePass && futuresExec != null) || chkSendReject.Checked)
                    { 
                        // btcUsd here is the entered or fetched amount times the take-profit
                        // percentage, computed at the start of the cycle.
                        TAdvisoryEmailMessage msg = TFutureEmailTemplateHelper.mBuildAdvisoryEmail(
                                    symbol, interval, btcUsd, leverage, reverseNominalValueCost, tpPct, slPct, result, autoExecute, currentVersion, futuresExec);

                        // Below-threshold signals are never e-mailed, even with send-reject
                        // checked; the alert goes to the licensed user's e-mail address.
                        if (msg != null && isActionableForExecution)
                        {
                            await TMailService.mSendEmailAlert(licenseManager, msg.Subject, msg.Body, licenseManager.BridaVioUser.UserEmail);
                        }
                    }

                }
            }
        }
    }
}
