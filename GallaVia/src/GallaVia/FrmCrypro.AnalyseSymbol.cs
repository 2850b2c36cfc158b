/*
 * Runs one analysis pass for the symbol and timeframe on the form. It reads the inputs, asks the
 * advisor service for a recommendation, and may close an open position whose signal has flipped.
 * The result then passes, in order, a duplicate-alert check, time and price-move filters, a
 * cooldown registry and registration on the signal tracker, which is saved to disk at each
 * decision point. Threshold-passing signals are gated and, with auto-execution on, sized through
 * loss, ML, liquidation and adaptive-allocation steps before a futures order or scale-in is sent.
 * _lastAlertKey carries the previous alert key across calls, and skip reasons end on the result
 * and an optional email.
 */
using Binance.Net.Objects.Models;
using BridaVio.Advisory;
using BridaVioNetLibrary;
using MeldaNo.Logger;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GallaVia
{
    public partial class FrmCrypro : Form
    {
        /////////////////////////////////////////
        /// Part 2 ANALYSE SYMBOL WITH ADVISOR // 
        /////////////////////////////////////////
        private async Task mAnalyseSymb()
        {
            // Read UI inputs safely on UI thread
            var (symb, tfRaw, btcUsd, defaultLev, riskPc, version, modelType, isTracker, useBalance) =
                ReadAdvisorInputsThreadSafe();

            var tf = tfRaw;

            // Use the futures USDT balance when no amount was entered
            bool btcAutoFilled = false;
            // An entered amount of 10 or less counts as none and is replaced by the futures USDT
            // balance, so 5 becomes whatever the account holds. A balance read this way still
            // leaves btcAutoFilled false.
            if (btcUsd <= 10)
            {
                var (balanceUsdt, _) = await _botCtrl.mGetFutureUsdtBalance();
                btcUsd = balanceUsdt;
            }

            // Worked example: btcUsd 1000, leverage 10 and riskPc 2 give maxRiskUsd 20,
            // debitAvailable 10000 and riskAmountUsd 200. These are fixed before the zero-debit
            // fallback below, so in that fallback riskAmountUsd is 0.
            decimal maxRiskUsd = btcUsd * (riskPc / 100m);
            decimal debitAvailable = btcUsd * defaultLev;
            decimal riskAmountUsd = debitAvailable * (riskPc / 100m);

            // These start as the un-adapted values. The adaptive-allocation step replaces them
            // only when it succeeds, and the email at the end reports whichever values are
            // current.
            decimal slPctForAdvisor = riskPc;
            decimal appliedMaxRiskUsd = maxRiskUsd;
            decimal appliedRiskAmountUsd = riskAmountUsd;

            // A zero debit switches to a nominal 100-unit balance so the advisor can still size a
            // signal; leverage 10 gives 1000. The flag set here blocks real execution further
            // down.
            if (debitAvailable == 0)
            {
                debitAvailable = 100 * defaultLev;
                btcAutoFilled = true; // Mode NoBalance : on NE trade pas
            }

            // ===============================
            // 2) Generate advisory (realityMode: default = true)
            // ===============================
            var res = await _advisorService.mGenerateAdvisory(symb, tf, debitAvailable, riskPc, modelType, true, isTracker, defaultLev, false);

            // A null advisory ends the pass with nothing tracked, closed or sent.
            if (res == null) return;


            // ==========================================================
            // MICRO FLIP EXIT
            // If opposite signal appear while position is open,
            // close position immediately to avoid both LONG and SHORT
            // ==========================================================

            var openPosition = await _botCtrl.mGetFirstOpenPosition(symb);

            // The micro-flip exit runs only when the exchange reports a non-zero position amount.
            // In one-way mode its sign gives the side; otherwise the side comes from PositionSide.
            if (openPosition != null && Math.Abs(openPosition.PositionAmt) > 0)
            {
                string microExitReason = "";
                bool isLongSide = false;

                // In one-way (Both) mode no side is reported, so it is inferred from the sign of
                // the position amount: positive means long, otherwise short.
                if (openPosition.PositionSide == Binance.Net.Enums.PositionSide.Both)
                {
                    //'*==============================*
                    //' One-way position: amount above zero == Long
                    //' amount below zero == Short
                    //'*==============================*
                    if (openPosition.PositionAmt > 0m) isLongSide = true;
                    else isLongSide = false;
                }
                else
                    isLongSide = openPosition.PositionSide == Binance.Net.Enums.PositionSide.Long;

                // The soft stop-loss of this signal, when positive, is the level handed to the
                // flip check. Null is passed as the third argument.
                BridaVio.Advisory.TAdvisorySignal lastCandidate =
                            TAdvisorySignalTracker.GetLastExecutedOpenSignal(
                                symb,
                                tf,
                                null);

                // Falls back to 1.2 ATR beyond entry when no stored soft stop exists. Entry 60000
                // with ATR 500 gives 59400 for a long and 60600 for a short.
                decimal lastStoredSoftSl =
                    lastCandidate != null && lastCandidate.SoftStopLoss > 0
                        ? lastCandidate.SoftStopLoss
                        : isLongSide
                            ? openPosition.EntryPrice - (1.2m * res.Atr)
                            : openPosition.EntryPrice + (1.2m * res.Atr);

                // mExitMicroFlip decides and fills microExitReason. The checkbox only chooses
                // between closing the position and recording that it would have been closed.
                // Either way the pass continues to the new signal below.
                if (mExitMicroFlip(res, isLongSide, openPosition, lastStoredSoftSl, out microExitReason))
                {
                    if (chkMicroFlipAllow.Checked)
                    {
                        res.Rationale.Add(
                        $"MicroFlip detected: {symb} " +
                        $"{(isLongSide ? "LONG" : "SHORT")} closed early. " +
                        microExitReason);

                        // Closes only the side derived above. The same message then goes to the
                        // tracker's micro-exit record and to the log.
                        await _botCtrl.mCloseOnlyPositionAsync(symb, isLongSide);
                        TAdvisorySignalTracker.mSaveMicroExits(
                            $"[MICRO_FLIP_EXIT] {symb} {(isLongSide ? "LONG" : "SHORT")}" +
                            $" closed early. {microExitReason}");

                        TLogger.mLog($"[MICRO_FLIP_EXIT] {symb} {(isLongSide ? "LONG" : "SHORT")}" +
                            $" closed early. {microExitReason}");
                    }
                    else
                    {
                        // With the option off, the rationale, the micro-exit record and the log
                        // all state that the position was left open.
                        res.Rationale.Add(
                        $"MicroFlip detected: {symb} " +
                        $"{(isLongSide ? "LONG" : "SHORT")} should closed early because Micro Flip is disable. " +
                        microExitReason);

                        TAdvisorySignalTracker.mSaveMicroExits(
                           $"[MICRO_FLIP_EXIT] {symb} {(isLongSide ? "LONG" : "SHORT")}" +
                           $" NOT closed because Micro Flip is disable. {microExitReason}");

                        TLogger.mLog($"[MICRO_FLIP_EXIT] {symb} {(isLongSide ? "LONG" : "SHORT")}" +
                            $" not closed early because Micro Flip is disable. {microExitReason}");
                    }
                }

                microExitReason = null;
            }

            // Threshold (default 80%)
            decimal minConfPct = (version != null && version > 0) ? (decimal)version : 80m;

            // Parse recommendation/direction safely
            var rec = (res.Recommendation ?? "NO TRADE").Trim().ToUpperInvariant();
            // The recommendation is trimmed and upper-cased first, so null and " no trade " both
            // end the pass here. The confidence threshold above is version itself when it is
            // positive (e.g. 75) and otherwise 80.
            if (rec == "NO TRADE") return;

            // Confidence in 0..100
            decimal entryPx = res.Entry;
            // Advisor confidence is taken as a 0..100 percentage. entryPx feeds the dedup key and
            // the trade log line.
            decimal confPct = (decimal)res.Confidence;

            // NO TRADE has already returned, so isActionable reduces to a positive confidence.
            // meetsThreshold also needs confPct at or above minConfPct, so 79 fails an 80
            // threshold.
            bool isActionable = confPct > 0 && rec != "NO TRADE";

            // 1) Actionable threshold
            bool meetsThreshold = isActionable && confPct >= minConfPct;

            // 2) Dedup alert key
            // Realtime alert behavior (requested):
            // - 1h triggers only when a change happens (symbol/tf/direction/entry/conf bucket).
            // - Still: no more than once per 5 minutes per symbol+tf+direction+entry bucket.
            string alertKey = $"{symb}|{tf}|{rec}|{Math.Round(entryPx, 2)}|{Math.Round(confPct, 1)}";
            // The key rounds entry to 2 decimals and confidence to 1, so entry 43210.567 with
            // confidence 82.34 ends in 43210.57|82.3. A key identical to the previous pass returns
            // at once. The key is stored before every later filter, so a signal rejected below is
            // still deduplicated on the next pass.
            if (string.Equals(alertKey, _lastAlertKey, StringComparison.Ordinal))
                return;
            _lastAlertKey = alertKey;

            // 3) Recommendation cooldown (3–5 minutes default for realtime 1h alerts)
            // Note: Even if a signal passes filters (threshold + move delta),
            // we still avoid posting a new HIGH-CONF alert too frequently.
            TimeSpan minGapBetweenSame = TimeSpan.FromMinutes(5);
            // The same-direction time gap is 5 minutes, or 45 for the 24h timeframe, matched
            // case-insensitively.
            if (tf.Equals("24h", StringComparison.OrdinalIgnoreCase))
                minGapBetweenSame = TimeSpan.FromMinutes(45);

            // 4) Similar-signal filter: require meaningful change vs last same-direction signal
            // (prevents repetitive alerts when the system produces nearly identical output).
            decimal atrPct = (res.Entry > 0 && res.Atr > 0) ? (res.Atr / res.Entry) * 100.0m : 0.30m;
            // The minimum move is the larger of 0.30% and a quarter of ATR as a percent of entry.
            // ATR 300 on entry 60000 is 0.5%, giving 0.30%; ATR 3000 is 5%, giving 1.25%. A
            // missing entry or ATR uses 0.30%.
            decimal minMovePct = Math.Max(0.30m, 0.25m * atrPct);
            // Alongside the price move, confidence must change by more than 5 points for a similar
            // signal to count as new.
            int minConfDelta = 5;

            bool trySkip = false;
            // The lookup uses the advisor's own symbol and regime timeframe, which are not
            // necessarily symb and tf, together with the normalized direction.
            var lastSame = TAdvisorySignalTracker.GetLastSignal(res.Symbol, res.RegimeTimeframe, rec);
            // Time and move filters apply only when the last same-direction signal was executed on
            // the exchange. Paper-only predecessors never cause a skip here.
            bool lastWasExecuted = lastSame != null && lastSame.ExecutedOnBinance;

            // A signal meeting the threshold is never skipped when the last same-direction signal was below it.
            if (lastSame != null && meetsThreshold && lastSame.Confidence < minConfPct)
            {
                // A signal that has just crossed the threshold after a below-threshold predecessor
                // bypasses the time and move filters. The cooldown registry below still applies.
                trySkip = false;
            }
            else if (lastWasExecuted)
            {
                // Age is measured in UTC from the stored creation time. Within the gap the signal
                // is skipped whatever the price did.
                var dt = DateTime.UtcNow - lastSame.CreatedAt;
                if (dt < minGapBetweenSame)
                {
                    trySkip = true;
                    res.Rationale.Add($"Skipped: last {rec} signal {dt.TotalMinutes:F1} minutes ago (min {minGapBetweenSame.TotalMinutes:F1}).");
                }
                else
                {
                    // Relative price change in percent: last entry 60000 and new 60150 give 0.25%.
                    // With a last entry of 0 it stays 0, which counts as no move.
                    decimal dPricePct = 0m;
                    if (lastSame.Entry > 0)
                        dPricePct = Math.Abs((res.Entry - lastSame.Entry) / lastSame.Entry) * 100.0m;

                    // Absolute confidence difference in points. A 0.25% move under a 0.30% minimum
                    // with a 4-point change is a repeat and skipped. A larger move, or a change of
                    // 6 points or more, passes.
                    int dConf = Math.Abs(res.Confidence - lastSame.Confidence);

                    // NOTE: Min Move is in PERCENT (e.g., 0.30%), so compare percent vs percent.
                    if (dPricePct < minMovePct && dConf <= minConfDelta)
                    {
                        trySkip = true;
                        res.Rationale.Add($"Skipped: insufficient move since last {rec} signal (ΔPrice={dPricePct:F2}% < {minMovePct:F2}%).");
                    }
                }
            }

            // The trade cooldown registry is checked independently and can skip even when the
            // other filters passed. Its remaining time goes only to the log, not to the rationale.
            if (TTradeCooldownRegistry.mIsInCooldown(
                symb, tf, out var remCooldown))
            {
                TLogger.mLog(
                    $"Skipped : Cooldown active {symb} {tf}. " +
                    $"Remaining {remCooldown.TotalMinutes:F0}m");
                trySkip = true;
            }
            // Every filter skip returns before registration, so skipped signals leave no tracker
            // entry.
            if (trySkip)
                return;

            // ------------------------------------------------------------------
            // Step 1 — Evaluate Net Expectancy + ML + Regime (gate)
            // - Store results on the signal Tracker (ExpectedValueNet, WinRate, ML predictions, GatePass).
            // - Only executes when meetsThreshold == true
            // ------------------------------------------------------------------
            if (!isActionable)
                return;

            // Persist the (advisor) signal first (tracking + Backtest compatibility)

            bool shouldExecute = chkFutAutoExec.Checked;
            // Registration comes before the execution decision, so every actionable signal is
            // tracked, even one blocked later. A null return aborts the pass.
            var signal = TAdvisorySignalTracker.mRegisterSignal(res);
            if (signal == null)
                return;

            // UI values and the normalized recommendation overwrite what registration took from
            // res. Confidence is rounded to whole points with banker's rounding, so 82.5 becomes
            // 82.
            signal.Version = currentVersion;
            signal.Symbol = symb;
            signal.Timeframe = tf;
            signal.Direction = rec;
            signal.Confidence = (int)Math.Round(confPct);
            // The auto-exec checkbox value is stored here and stays until a scale-in or the block
            // paths below overwrite it.
            signal.AutoOpenExecuted = shouldExecute;

            // Execution state starts reset. Only a successful order or scale-in sets
            // ExecutedOnBinance true.
            signal.ExecutedOnBinance = false;
            signal.ExecutionSkippedReason = null;
            bool isReEntry = false;
            bool postWinExhaustion = false;

            // Re-entry is judged against a reference signal that is closed and has an entry. An
            // ATR of zero also disables the check, leaving both flags false.
            var referenceSignal =
                TAdvisorySignalTracker.GetReferenceForReEntry(
                    symb,
                    tf);

            if (referenceSignal != null &&
                referenceSignal.Entry > 0 &&
                res.Atr > 0 &&
                referenceSignal.ClosedAt != null)
            {
                bool sameDirection = string.Equals(
                    referenceSignal.Direction,
                    rec,
                    StringComparison.OrdinalIgnoreCase);

                // Distance between entries in ATR units: entries 60300 and 60000 with ATR 600 give
                // 0.5, which is under the 0.60 limit.
                decimal atrDistance =
                    Math.Abs(res.Entry - referenceSignal.Entry) / res.Atr;

                TimeSpan elapsed =
                    DateTime.UtcNow- referenceSignal.ClosedAt.Value;

                // Re-entry needs the same direction (case ignored), entries less than 0.60 ATR
                // apart, and a close under 90 minutes ago.
                if (sameDirection &&
                    atrDistance < 0.60m &&
                    elapsed < TimeSpan.FromMinutes(90))
                {
                    isReEntry = true;

                    // If last close was a win, treat as post-win exhaustion
                    if (referenceSignal.Outcome == TAdvisorySignalOutcome.Win
                        && elapsed < TimeSpan.FromMinutes(120))
                    {
                        // A winning close inside this window also marks post-win exhaustion. Both
                        // flags go onto res and later into the gate and adaptive allocation.
                        postWinExhaustion = true;
                    }
                }

            }

            res.IsReEntry = isReEntry;
            res.PostWinExhaustion = postWinExhaustion;


                // ----------------------------------------------
                // Cooldown before opening new trade
                // ----------------------------------------------

                const int cooldownMinutes = 5;

            // This close cooldown applies only to threshold-passing signals, whether paper-only or
            // executed.
            if (meetsThreshold)
            {
                // --- Cooldown: applies to both paper-only and executed entries on same direction ---
                var cooldownWindow = TimeSpan.FromMinutes(cooldownMinutes);
                // Only the most recent closed signal for this symbol and timeframe matters. One
                // without a close time is ignored.
                var lastClosed = TAdvisorySignalTracker.GetLastClosedSignal(symb, tf);
                if (lastClosed != null && lastClosed.ClosedAt != null)
                {
                    TimeSpan sinceClose = DateTime.UtcNow - lastClosed.ClosedAt.Value;
                    // Only block re-entry on same direction; allow opposite direction immediately
                    bool sameDir = string.Equals(lastClosed.Direction, rec, StringComparison.OrdinalIgnoreCase);
                    // A same-direction close under 5 minutes ago ends the pass; a close 3:20 ago
                    // shows 01:40 remaining. The signal stays registered with reason
                    // CooldownAfterClose and is saved before returning.
                    if (sameDir && sinceClose < cooldownWindow)
                    {
                        TimeSpan remaining = cooldownWindow - sinceClose;
                        res.Rationale.Add(
                            $"Skipped: cooldown after last closed {rec} signal. " +
                            $"Remaining {remaining:mm\\:ss}.");
                        signal.ExecutionSkippedReason = "CooldownAfterClose";
                        TAdvisorySignalTracker.mSaveToDisk();
                        return;
                    }
                    // Opposite direction is allowed: skip reason stays as-is from Gate / other skip logic
                    if (!sameDir && sinceClose < cooldownWindow)
                    {
                        // An opposite-direction signal inside the window is allowed and only noted
                        // in the rationale.
                        res.Rationale.Add(
                            $"Cooldown active but direction flipped ({lastClosed.Direction}→{rec}) — allowing.");
                    }
                }
            }

            // Leverage is set on res first because the base margin below divides by it.
            res.Leverage = defaultLev;

            // Preserve BASE (snapshot) values before we mutate TakeProfit1 / Qty / PnL based on Adaptive Allocation.
            res.BaseTakeProfit1Amount = res.TakeProfit1Amount;
            // The snapshots are taken before the loss engine or adaptive allocation can change
            // TP1, quantity and PnL. BaseQty is also the starting point of the adaptive quantity.
            res.BaseTradeCostEstimate = res.TradeCostEstimate;
            res.BaseTakeProfit1 = res.TakeProfit1;
            res.BaseQty = res.BTCToTrade;

            // Base percent (TP1% equivalent):
            res.BaseTP1Pct = res.TP1Pct;

            // Also store BaseNominal (QTY × entry) and the BaseMarginUse (NOM / Leverage).
            res.BaseNominal = res.BTCToTrade * res.Entry;
            // Base nominal is quantity times entry, and margin is nominal over leverage: 0.01 at
            // 60000 is 600, which uses 60 margin at leverage 10.
            res.BaseMarginUse = res.BaseNominal / res.Leverage;

            // ==========================================================
            // Build stop-loss layers (strategy / soft / hard)
            // ==========================================================
            PrepareStopLossLayers(res, rec);
            // PrepareStopLossLayers writes the three stop levels onto res, and they are copied to
            // the tracker here. The liquidation guard may later move HardStopLoss, on both.
            signal.StrategyStopLoss = res.StrategyStopLoss;
            signal.SoftStopLoss = res.SoftStopLoss;
            signal.HardStopLoss = res.HardStopLoss;

            // This line logs local time, while the tracker ages above use UTC.
            TLogger.mLog(string.Format("[{0:HH:mm:ss}] Trading {1} {2} – {3} @ {4} (Conf {5:0.#}%)",
                DateTime.Now, symb, tf, rec, entryPx, confPct));

            // 5) Execute on futures only when:
            //    - user enabled Auto-Exec
            //    - signal meets the confidence threshold
            //    - NOT using the no-balance fallback (btcAutoFilled==false)

            TFuturesExecResult? execRes = null;
            NetGate? gate = null;

            // Evaluate gate only when the signal meets the confidence threshold
            if (meetsThreshold)
            {
                // The gate receives the threshold, the volatility and VWAP-shock flags, post-exit
                // minimums of 0.45 win rate and 0.20 EV, and the re-entry flags computed above.
                gate = EvaluateNetGate(
                    res,
                    minConfPct,
                    res.HighVol,
                    res.VWAPShock,
                    rrNetMin: 0.45m,
                    tp1FloorPct: 0.20m,
                    isReEntry,
                    postWinExhaustion);

                // Store gate fields
                res.GatePass = gate.Ok;
                // The gate result is mirrored on res, and the email condition at the end reads
                // res.GatePass.
                res.GateReason = gate.Reason;

                // Store gate fields on tracker signal
                UpdateSignalFromGate(signal, gate);

                // Set again after UpdateSignalFromGate so the tracker's pass flag, reason and
                // evaluated flag always match this gate.
                signal.GatePass = gate.Ok;
                signal.GateReason = gate.Reason;
                signal.GateEvaluated = true;

                // Detail is appended whenever present; the reason only on failure.
                if (!string.IsNullOrWhiteSpace(gate.Detail))
                    res.Rationale.Add(gate.Detail);

                if (!gate.Ok)
                    res.Rationale.Add(gate.Reason);

                TAdvisorySignalTracker.mSaveToDisk();
            }
            else
            {
                // Below-threshold signals are recorded as not evaluated with GatePass false and
                // saved, then fall through without execution.
                signal.GateEvaluated = false;
                signal.GateReason = "Not evaluated (tracked-only / below actionable threshold).";
                signal.GatePass = false;
                TAdvisorySignalTracker.mSaveToDisk();
            }

            // allowExecution is set only inside the full sizing path. allowExecutionLiq starts
            // true, and only the liquidation guard clears it.
            bool allowExecution = false;
            bool allowExecutionLiq = true;

            // Execution needs both the threshold and the auto-exec option. Otherwise the signal
            // stays tracked-only with whatever skip reason it already has.
            if (meetsThreshold && shouldExecute)
            {
                // Block real execution if btcUsd was NOT real account balance
                if (btcAutoFilled)
                {
                    // No-balance mode from the zero-debit fallback never reaches an order.
                    res.Rationale.Add("Skipped execution: btcUsd auto-filled (no balance mode).");
                    signal.ExecutionSkippedReason = "NoBalanceMode";
                    signal.AutoOpenExecuted = false;
                }
                else 
                {

                    // An existing position on the symbol takes the scale-in route instead of a
                    // fresh entry. This branch does not check gate.Ok itself; the gate is handed
                    // to the scale-in routine.
                    bool hasExistingPosition = await _botCtrl.mHasOpenPositions(symb);

                    if (hasExistingPosition)
                    {
                        var scaleInResult = await TryScaleInExistingPositionAsync(
                           symb,
                           tf,
                           res,
                           signal,
                           gate,
                           defaultLev
                        );

                        // There are three outcomes. Success records the order id. A failed result
                        // keeps its message or ScaleInFailed. A null result keeps any earlier skip
                        // reason or uses ScaleInSkipped.
                        execRes = scaleInResult;

                        if (execRes != null && execRes.Success)
                        {
                            signal.OrderId = execRes.OrderId;
                            signal.AutoOpenExecuted = true;
                            signal.ExecutedOnBinance = true;
                            signal.ExecutionSkippedReason = null;
                            res.Rationale.Add("Scale-in executed successfully.");
                        }
                        else if (execRes != null)
                        {
                            signal.AutoOpenExecuted = false;
                            signal.ExecutedOnBinance = false;
                            signal.ExecutionSkippedReason = string.IsNullOrWhiteSpace(execRes.Message) ? "ScaleInFailed" : execRes.Message;
                            res.Rationale.Add($"Scale-in not executed: {signal.ExecutionSkippedReason}");
                        }
                        else
                        {
                            signal.AutoOpenExecuted = false;
                            signal.ExecutedOnBinance = false;
                            if (string.IsNullOrWhiteSpace(signal.ExecutionSkippedReason))
                                signal.ExecutionSkippedReason = "ScaleInSkipped";
                            res.Rationale.Add($"Scale-in skipped: {signal.ExecutionSkippedReason}");
                        }

                        TAdvisorySignalTracker.mSaveToDisk();
                    }
                    else if (gate == null)
                    {
                        res.Rationale.Add("Execution blocked: gate not computed.");
                        signal.ExecutionSkippedReason = "GateMissing";
                        signal.AutoOpenExecuted = false;
                        // skip
                    }
                    else
                    {
                        // A failed gate blocks a fresh entry before any of the sizing steps run.
                        if (!gate.Ok)
                        {

                            res.Rationale.Add("Execution blocked: gate failed.");
                            signal.ExecutionSkippedReason = "GateFailed";
                            signal.AutoOpenExecuted = false;
                            // skip
                        }
                        else
                        {
                            // Execute via BotController futures
                            bool sideLong = (rec == "LONG");

                            // Neutral defaults. Each step below may change its value and falls
                            // back to these on an exception. loss_Thr 0.60 is what adaptive
                            // allocation sees when the loss engine is unavailable.
                            float pWinML = 0f;
                            decimal lossMult = 1.00m;
                            decimal winAdjMult = 1.00m;
                            decimal liqQtyMult = 1.00m;
                            decimal loss_LL = 0m;
                            decimal loss_Thr = 0.60m;

                            // ==============================
                            // PRE-GATE: Compute LossEngine + ML suggested multipliers + Liquidation multiplier
                            // They are saved into the Tracker signal.
                            // ==============================


                            // 0) Compute LossEngine first (PRE-GATE)
                            try
                            {
                                // This runs only when the tracker has a loss engine. Otherwise the
                                // likelihood is recorded as 0 with the runtime cut off.
                                if (res != null && res.Recommendation != "NO TRADE" &&
                                    _botCtrl?.FuturesTracker?.lossEngine != null)
                                {
                                    // Predicted adverse move in ATR units: entry 60000, stop 59100
                                    // and ATR 600 give 1.5. It is zero when any of the three is
                                    // missing.
                                    decimal predAdv = 0m;
                                    if (res.Atr > 0 && res.Entry > 0 && res.StopLoss > 0)
                                        predAdv = Math.Abs(res.Entry - res.StopLoss) / res.Atr;

                                    decimal ev = res.ExpectedValueNet;
                                    decimal cost = res.TradeCostEstimate;

                                    // The likelihood comes from net expected value, trade cost and
                                    // the predicted adverse move. Its threshold is kept for
                                    // adaptive allocation.
                                    var loss = _botCtrl.FuturesTracker.lossEngine.mComputeLossLikelihood(ev, cost, predAdv);
                                    loss_LL = loss.LossLikelihood;
                                    loss_Thr = loss.ThresholdUsed;

                                    TDirection dir = (rec == "LONG") ? TDirection.Long : TDirection.Short;

                                    TRiskOverrides riskCfg = _botCtrl.FuturesTracker.lossEngine
                                                                   .mComputeOverrides(res.Entry, res.TakeProfit1, dir, loss.LossLikelihood, res.Confidence);

                                    // EnableSizeCut switches the pilot on. Only then may TP1 be
                                    // replaced, the quantity multiplier taken and runtime cut
                                    // settings stored on the signal.
                                    bool pilot = riskCfg.EnableSizeCut;

                                    // Apply overrides
                                    if (pilot)
                                    {
                                        // A) TP1 modifié automatiquement
                                        if (riskCfg.NewTP1 > 0m && riskCfg.NewTP1 != res.TakeProfit1)
                                        {
                                            // A new TP1 also recomputes its amount and percent on
                                            // res and is mirrored on the tracker signal.
                                            res.TakeProfit1 = riskCfg.NewTP1;
                                            RecomputeTp1AmountAndPct(res);
                                            if (signal != null)
                                                signal.TakeProfit1 = res.TakeProfit1;
                                        }

                                        // B) QTY cut si pilot enabled
                                        if (riskCfg.QtyMultiplier > 0m)
                                            lossMult = riskCfg.QtyMultiplier;

                                        // Trigger points and cut percent are stored on the signal
                                        // with the runtime cut enabled.
                                        if (signal != null)
                                        {
                                            signal.LossLikelihood = loss.LossLikelihood;
                                            signal.LossEngineEnableRuntimeCut = true;
                                            signal.LossEngineAdverseTriggerPoints = riskCfg.AdverseTriggerPoints;
                                            signal.LossEngineCutQtyPct = riskCfg.CutQtyPct;
                                        }
                                    }
                                    else
                                    {
                                        // Non-runtime: always neutral — gate/filter decides, not runtime cut
                                        if (signal != null)
                                        {
                                            // Without the pilot the likelihood is still recorded,
                                            // but the runtime cut is disabled.
                                            signal.LossLikelihood = loss.LossLikelihood;
                                            signal.LossEngineEnableRuntimeCut = false;
                                        }
                                    }

                                    // QtyMult shows lossMult, which stays 1.00 unless the pilot
                                    // supplied a positive multiplier.
                                    res.Rationale.Add(
                                        $"LossEngine: LL={loss.LossLikelihood:0.00}, Thr={loss.ThresholdUsed:0.00}, " +
                                        $"HighRisk={loss.IsHighRisk}, Enabled={riskCfg.EnableSizeCut}, QtyMult={lossMult:0.00}.");
                                }
                                else
                                {
                                    if (signal != null) { signal.LossLikelihood = 0m; signal.LossEngineEnableRuntimeCut = false; }
                                    res.Rationale.Add("LossEngine: not available -> neutral.");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any loss-engine exception is recorded and resets both the
                                // multiplier and the signal's loss fields.
                                res?.Rationale.Add($"LossEngine error (ignored): {ex.Message}");
                                if (signal != null) { signal.LossLikelihood = 0m; signal.LossEngineEnableRuntimeCut = false; }
                                lossMult = 1.00m;
                            }

                            // 1) ML suggested multipliers (PRE-GATE)
                            try
                            {
                                // The ML multiplier and win probability are always computed; the
                                // checkbox only decides whether the multiplier is applied. With ML
                                // off the multiplier resets to 1, but pWinML is still stored.
                                winAdjMult = _botCtrl.FuturesTracker.WinEngine.nGetMLRiskMultiplier(signal, out pWinML);
                                if (chkUseML.Checked)
                                {
                                    // With ML on, the multiplier can only shrink size, since it is
                                    // capped at 1.00.
                                    winAdjMult = Math.Min(1.00m, winAdjMult);

                                    // Cross-check ML with momentum quality (score / RSI gap)
                                    decimal scoreRsiGap = TMomentumQuality.ComputeScoreRsiGap(res.RawScore, res.Rsi, rec);
                                    int gapPenalty = TMomentumQuality.ComputeGapPenalty(scoreRsiGap);
                                    // Momentum-quality proxy: 1 plus 0.0125 per gap-penalty point,
                                    // clamped to 0.85..1.05. A penalty of -8 gives 0.90, and a
                                    // penalty of 0 gives 1.00.
                                    decimal mqProxy = 1.00m + gapPenalty * 0.0125m;
                                    mqProxy = Math.Max(0.85m, Math.Min(1.05m, mqProxy));

                                    if (pWinML > 0.93f && mqProxy < 0.93m)
                                    {
                                        // High ML confidence with weak momentum is penalized.
                                        // mqProxy 0.90 gives 0.65 + 0.05×1.5 = 0.725, so a
                                        // multiplier of 1.00 drops to 0.725. mqProxy 0.85 gives
                                        // 0.65. The clamp is 0.60..0.85.
                                        decimal mlPenalty = 0.65m + (mqProxy - 0.85m) * 1.5m;
                                        mlPenalty = Math.Max(0.60m, Math.Min(0.85m, mlPenalty));
                                        winAdjMult *= mlPenalty;
                                        res?.Rationale.Add(
                                            $"ML-MQ cross-check: pWin={pWinML:F2}, scoreRsiGap={scoreRsiGap:F1}, " +
                                            $"mqProxy={mqProxy:F3} → mlPenalty={mlPenalty:F2}, mlQtyMult={winAdjMult:F2}.");
                                    }
                                    else if (pWinML > 0.85f && mqProxy >= 0.98m)
                                    {
                                        // The confirmed and neutral cases only add a rationale
                                        // line and leave the multiplier unchanged.
                                        res?.Rationale.Add($"ML-MQ confirmed: pWin={pWinML:F2}, mqProxy={mqProxy:F3}. No penalty.");
                                    }
                                    else
                                    {
                                        res?.Rationale.Add($"ML-MQ neutral: pWin={pWinML:F2}, mqProxy={mqProxy:F3}. Standard ML sizing.");
                                    }

                                    // Overconfidence cap
                                    if (pWinML > 0.97f)
                                    {
                                        // Above 0.97 win probability the multiplier is capped at
                                        // 0.88, so 0.95 becomes 0.88. A note is added only when
                                        // the cap actually lowered it.
                                        decimal mlMultBeforeCap = winAdjMult;
                                        winAdjMult = Math.Min(winAdjMult, 0.88m);
                                        if (mlMultBeforeCap != winAdjMult)
                                        {
                                            res?.Rationale.Add(
                                                $"ML overconfidence cap: pWin={pWinML:F2} > 0.97. " +
                                                $"Qty capped {mlMultBeforeCap:F2} → {winAdjMult:F2}.");
                                        }
                                    }
                                }
                                else
                                {
                                    winAdjMult = 1.00m;
                                }

                                if (signal != null)
                                {
                                    // The win likelihood and the applied adjustment are stored on
                                    // the signal.
                                    signal.WinLikeLihood = (decimal)pWinML;
                                    signal.WinRiskAdjustment = winAdjMult;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An ML error resets both the multiplier and the probability. With
                                // ML on and a minimum above zero, the ML confidence gate below
                                // then blocks execution.
                                res?.Rationale.Add($"ML sizing error (ignored): {ex.Message}");
                                winAdjMult = 1.00m; pWinML = 0f;
                            }

                            // 2) Liquidation-based QTY suggested multiplier (PRE-GATE)
                            try
                            {
                                // The hard stop is preferred over the plain stop when it is set,
                                // in both liquidation steps.
                                decimal liqSlSnapshot = (res.HardStopLoss > 0m ? res.HardStopLoss : res.StopLoss);

                                liqQtyMult =
                                    _botCtrl.FuturesTracker.mGetLiquidationQtyMultiplier(
                                        res.Entry,
                                        liqSlSnapshot,
                                        res.Liquidation,
                                        res.Atr);

                                // Clamped to 0.10..1.00, so 1.3 becomes 1.00 and 0.05 becomes
                                // 0.10.
                                liqQtyMult =
                                    Math.Min(
                                        1.00m,
                                        Math.Max(
                                            0.10m,
                                            liqQtyMult));
                            }
                            catch (Exception ex)
                            {
                                res?.Rationale.Add($"Liquidation qty multiplier error (ignored): {ex.Message}");
                                liqQtyMult = 1.00m;
                            }

                            // 3) Liquidation safety check
                            // Uses actual entry, SL, liquidation from the advisory result.
                            // When unsafe, adjust HardStopLoss to the safe level, then check Execution SL validity.
                            try
                            {
                                decimal liqSlForCheck = res.HardStopLoss > 0m ? res.HardStopLoss : res.StopLoss;
                                // Safety is judged from entry, stop and liquidation, with 0.15 as
                                // the last argument. An unsafe result reports the
                                // stop-to-liquidation ratio.
                                var liqCheck = _botCtrl.FuturesTracker.mCheckLiquidationSafety(
                                    res.Entry,
                                    liqSlForCheck,
                                    res.Liquidation,
                                    0.15m);

                                bool liqWideWarning = false;

                                if (!liqCheck.IsSafe)
                                {
                                    res.Rationale.Add(
                                            $"LiquidationGuard: BLOCKED — SL/Liq={liqCheck.SlToLiqRatio:0.00}"
                                        );

                                    // The hard stop on res is replaced by the computed safe level.
                                    // The new stop is then validated against ATR with 0.30 and
                                    // 8.00 passed.
                                    decimal safeStopLoss =
                                        _botCtrl.FuturesTracker.mComputeSafeStopLoss(
                                            res.Entry,
                                            res.Liquidation,
                                            0.15m,
                                            res.Recommendation);

                                    res.HardStopLoss = safeStopLoss;
                                    signal.HardStopLoss = res.HardStopLoss;
                                    liqSlForCheck = res.HardStopLoss;

                                    res.Rationale.Add(
                                        $"LiquidationGuard: HardSL adjusted to {res.HardStopLoss:F2}"
                                    );

                                    bool slValid =
                                        _botCtrl.FuturesTracker.mIsExecutionSlValid(
                                            res.Entry,
                                            liqSlForCheck,
                                            res.Atr,
                                            res.Recommendation,
                                            out liqWideWarning,
                                            0.30m,
                                            8.00m);

                                    if (!slValid)
                                    {
                                        // An invalid stop turns the recommendation into NO TRADE
                                        // and clears allowExecutionLiq, which blocks the order
                                        // later; the signal stays tracked.
                                        res.Recommendation = "NO TRADE";

                                        res.Rationale.Add(
                                            "LiquidationGuard: Liquidation constraint");

                                        allowExecutionLiq = false;
                                    }

                                    // The recheck is only reported in the rationale and does not
                                    // change allowExecutionLiq.
                                    var recheck = _botCtrl.FuturesTracker.mCheckLiquidationSafety(
                                                                                        res.Entry,
                                                                                        liqSlForCheck,
                                                                                        res.Liquidation,
                                                                                        0.15m);
                                    res.Rationale.Add(
                                        $"LiquidationGuard: SafeAfterAdjust={recheck.IsSafe}, WideWarning={liqWideWarning}, AllowExecutionLiq={allowExecutionLiq}"
                                    );
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception here leaves allowExecutionLiq as it was, so this
                                // step alone does not block execution.
                                res?.Rationale.Add($"Liquidation safety check error (ignored): {ex.Message}");
                            }

                            // 4) Adaptive allocation:
                            // Base allocation -> adaptive allocation -> adaptive (pre-risk) qty
                            decimal adjustedAllocation = riskPc;
                            // Fallback values are the un-adapted allocation and base quantity,
                            // kept if Evaluate throws.
                            decimal adaptiveQty = res.BaseQty;
                            TAdaptiveAllocationResult? adaptiveContext = null;

                            try
                            {
                                // Evaluate combines balance mode, base risk percent, confidence,
                                // net EV and R:R, loss likelihood against its threshold, ML win
                                // probability, VWAP shock, the re-entry flags and the liquidation
                                // pass.
                                adaptiveContext =
                                    TAdaptiveAllocationEngine.Evaluate(
                                        useBalance,
                                        riskPc,
                                        res.Confidence,
                                        res.ExpectedValueNet,
                                        res.RiskRewardRatioNet,
                                        loss_LL,
                                        loss_Thr,
                                        (decimal)pWinML,
                                        res.VWAPShock,
                                        isReEntry,
                                        postWinExhaustion,
                                        allowExecutionLiq,
                                        false
                                    );

                                adjustedAllocation =
                                    adaptiveContext.FinalAllocationPct;

                                slPctForAdvisor =
                                    adjustedAllocation;

                                // The email's risk figures are redone with the adapted percent;
                                // btcUsd 1000 at 1.5% gives 15.
                                appliedMaxRiskUsd = btcUsd * (slPctForAdvisor / 100m);
                                appliedRiskAmountUsd = debitAvailable * (slPctForAdvisor / 100m);

                                // Quantity scales with the allocation ratio. riskPc 2 adapted to
                                // 1.5 gives 0.75, so BaseQty 0.01 becomes 0.0075. A riskPc of 0
                                // keeps the ratio at 1.
                                decimal allocationRatio =
                                    riskPc > 0m ? adjustedAllocation / riskPc : 1m;

                                adaptiveQty = res.BaseQty * allocationRatio;

                                // Allocation details go onto both res and the signal, so the UI,
                                // the email and the tracker show the same figures.
                                res.AdaptiveAllocationPct = adjustedAllocation;
                                res.AdaptiveAllocationCandidatePct = adaptiveContext.CandidateAllocationPct;
                                res.AdaptiveAllocationCapPct = adaptiveContext.MaxAllowedAllocationPct;
                                res.AdaptiveCapitalScore = adaptiveContext.CapitalScore;
                                res.AdaptiveAllocationTier = adaptiveContext.Tier.ToString();
                                res.AdaptivePreRiskQty = adaptiveQty;

                                if (signal != null)
                                {
                                    signal.AdaptiveAllocationPct = adjustedAllocation;
                                    signal.AdaptiveAllocationCandidatePct = adaptiveContext.CandidateAllocationPct;
                                    signal.AdaptiveAllocationCapPct = adaptiveContext.MaxAllowedAllocationPct;
                                    signal.AdaptiveCapitalScore = adaptiveContext.CapitalScore;
                                    signal.AdaptiveAllocationTier = adaptiveContext.Tier.ToString();
                                    signal.AdaptivePreRiskQty = adaptiveQty;
                                }

                                res.Rationale.Add("ADAPTIVE CAPITAL :: " + adaptiveContext.Summary);

                                foreach (var capitalReason in adaptiveContext.Reasons)
                                    res.Rationale.Add("  Capital → " + capitalReason);

                                res.Rationale.Add(
                                    "Adaptive Qty :: " +
                                    $"BaseQty={res.BaseQty:F8} @ {riskPc:F1}% → " +
                                    $"PreRiskQty={adaptiveQty:F8} @ {adjustedAllocation:F1}%");
                            }
                            catch (Exception ex)
                            {
                                // On error the base allocation is restored and the tier reads
                                // FallbackBase. The applied risk figures keep their earlier
                                // values.
                                adjustedAllocation = riskPc;
                                adaptiveQty = res.BaseQty;
                                res.AdaptiveAllocationPct = riskPc;
                                res.AdaptiveAllocationTier = "FallbackBase";
                                res.AdaptivePreRiskQty = res.BaseQty;
                                res.Rationale.Add($"Adaptive allocation error → using base allocation: {ex.Message}");
                            }

                            // ------------------------------------------------------
                            // Sanitize multipliers (avoid NaN/0 propagating to tracker)
                            // ------------------------------------------------------
                            lossMult = Math.Max(0.10m, Math.Min(1.00m, lossMult));
                            // All three multipliers are clamped to 0.10..1.00. They feed only the
                            // log lines and the rationale, because the quantity below uses
                            // adaptiveQty and FinalMult.
                            winAdjMult = Math.Max(0.10m, Math.Min(1.00m, winAdjMult));
                            liqQtyMult = Math.Max(0.10m, Math.Min(1.00m, liqQtyMult));

                            // ------------------------------------------------------
                            // Final size: adaptive qty is the single source of truth for execution qty
                            // ------------------------------------------------------
                            decimal FinalMult = 1.0m;
                            // With FinalMult at 1.0, the execution quantity equals adaptiveQty.
                            decimal finalExecutionQty = adaptiveQty * FinalMult;

                            // A zero or negative quantity leaves BTCToTrade at the advisor's value
                            // and skips the TP1 and stop recomputation.
                            if (finalExecutionQty > 0)
                            {
                                // The quantity is written to res before TP1 and stop amounts are
                                // recomputed from res.
                                res.BTCToTrade = finalExecutionQty;
                                res.FinalExecutionQty = finalExecutionQty;

                                if (signal != null)
                                {
                                    signal.FinalExecutionQty =
                                        finalExecutionQty;

                                    // Tracker nominal and margin follow the final quantity: 0.0075
                                    // at 60000 is 450 nominal, which is 45 margin at leverage 10.
                                    signal.Nominal =
                                        finalExecutionQty
                                        * res.Entry;

                                    signal.MarginUsed =
                                        signal.Nominal
                                        / res.Leverage;
                                }

                                // -----------------------------
                                // RECOMPUTE TP1 amount + tracker PnL/TP1%
                                // -----------------------------
                                RecomputeTp1AmountAndPct(res);

                                // -----------------------------
                                // RECOMPUTE SL amount + tracker SL%
                                // -----------------------------
                                RecomputeSLAmountAndPct(res);

                                res.Rationale.Add(
                                    "FINAL SIZE :: " +
                                    $"BaseQty={res.BaseQty:F8} | " +
                                    $"AdaptiveQty={adaptiveQty:F8} | " +
                                    $"Loss={lossMult:F2} × " +
                                    $"ML={winAdjMult:F2} × " +
                                    $"Liq={liqQtyMult:F2} " +
                                    $"= FinalMult={FinalMult:F3} | " +
                                    $"FinalQty={finalExecutionQty:F8}"
                                );
                            }

                            // --- Risk Summary (single readable line) ---
                            {
                                // One summary line collects allocation, loss likelihood, the
                                // multipliers, the quantities and the liquidation flag.
                                var sb = new System.Text.StringBuilder();
                                sb.Append("RiskSummary: ");
                                sb.Append($"Adaptive={adjustedAllocation:F2}% ");
                                sb.Append("[" + res.AdaptiveAllocationTier + ", ");
                                sb.Append($"CapitalScore={res.AdaptiveCapitalScore}] | ");
                                sb.Append($"LL={loss_LL:F2}/{loss_Thr:F2} | ");
                                sb.Append($"SuggestedMult(Loss)={lossMult:F2}, ");
                                sb.Append($"SuggestedMult(ML)={winAdjMult:F2}, ");
                                sb.Append($"SuggestedMult(Liq)={liqQtyMult:F2} | ");
                                sb.Append($"BaseQty={res.BaseQty:F8}, ");
                                sb.Append($"AdaptiveQty={adaptiveQty:F8}, ");
                                sb.Append($"FinalQty={res.BTCToTrade:F8} | ");
                                sb.Append($"pWinML={pWinML:F2}, ");
                                sb.Append($"AllowExecutionLiq={allowExecutionLiq}");

                                res.Rationale.Add(sb.ToString());
                            }


                            // Persist into tracker
                            if (signal != null)
                            {
                                // The tracker is saved with all sizing fields before the final
                                // go/no-go decision.
                                TAdvisorySignalTracker.mSaveToDisk();
                            }

                            // ML confidence gate
                            allowExecution = true;
                            // The ML minimum is a percent from the numeric box, so 60 means pWinML
                            // must reach 0.60. It applies only with ML enabled.
                            float minPWinML = (float)(nupConfML.Value / 100m);
                            if (pWinML < minPWinML && chkUseML.Checked)
                            {
                                TLogger.mLog($"[ML] Trade skipped due to low pWinML={pWinML:F2}");
                                allowExecution = false;
                            }

                            // A low ML probability, a failed liquidation guard, or both block the
                            // order, and the reason string names which.
                            if (!allowExecution || !allowExecutionLiq)
                            {
                                if (signal != null)
                                {
                                    if (!allowExecution && !allowExecutionLiq)
                                        signal.ExecutionSkippedReason = $"LowPWinML({pWinML:F2})-LiqPass(No)";
                                    else if (!allowExecution)
                                        signal.ExecutionSkippedReason = $"LowPWinML({pWinML:F2})";
                                    else
                                        signal.ExecutionSkippedReason = "LiqPass(No)";

                                    signal.ExecutedOnBinance = false;
                                    signal.AutoOpenExecuted = false;
                                }

                                // signal is never null at this point, so the reason is always
                                // shown.
                                res.Rationale.Add($"Execution blocked: {signal?.ExecutionSkippedReason}");
                            }
                            else if (IsFreshEntryBlockedByDynamicReset(symb, tf, rec, res))
                            {
                                // This rule is consulted only after the ML and liquidation checks
                                // pass. A block is recorded as PostWinDynamicResetBlocked.
                                signal.ExecutionSkippedReason = "PostWinDynamicResetBlocked";
                                signal.ExecutedOnBinance = false;
                                signal.AutoOpenExecuted = false;
                                res.Rationale.Add("Execution: BLOCKED by dynamic reset rule.");
                            }
                            else
                            {
                                // Gate done — commit execution path

                                execRes = await mExecuteFutureSafe(
                                    res,
                                    sideLong,
                                    defaultLev,
                                    debitAvailable,
                                    adjustedAllocation,
                                    version,
                                    symb,
                                    tf);

                                // The order uses the adapted allocation percent. On success the
                                // order id is stored and the signal is marked executed.
                                if (execRes != null && execRes.Success)
                                {
                                    signal.OrderId = execRes.OrderId;
                                    signal.AutoOpenExecuted = true;
                                    signal.ExecutedOnBinance = true;
                                    signal.ExecutionSkippedReason = null;
                                }
                                else
                                {
                                    // IMPORTANT: keep skip reason visible to UI/logs
                                    res.Rationale.Add($"Execution failed: {execRes?.Message ?? "null result"}");

                                    // The failure message, or ExecuteReturnedNull, becomes the
                                    // skip reason, and the signal is marked as not auto-opened.
                                    signal.ExecutionSkippedReason = execRes?.Message ?? "ExecuteReturnedNull";
                                    // keep AutoOpenExecuted = false
                                    signal.AutoOpenExecuted = false;
                                }
                            }
                        }
                    }
                }

            }
            // Make sure UI sees skip reason
            if (signal != null)
            {
                // The skip reason and execution flag are copied onto res, so the UI and the email
                // see the tracker's final state, which is then saved.
                res.ExecutionSkippedReason = signal.ExecutionSkippedReason;
                res.ExecutedOnBinance = signal.ExecutedOnBinance;
                TAdvisorySignalTracker.mSaveToDisk();
            }


            // 6) Email templating with template + indicators + grade
            // Sent when the gate passed with an execution result, or when rejects are requested
            if ((res.GatePass && execRes != null) || chkSendReject.Checked)
            {
                // An email is built when the gate passed and an order or scale-in returned a
                // result, or when rejects are requested. Its risk figures are the adapted ones
                // when allocation succeeded.
                var emailData = TFutureEmailTemplateHelper.mBuildAdvisoryEmail(
                        symb, tf, appliedMaxRiskUsd, defaultLev, appliedRiskAmountUsd,
                        slPctForAdvisor, version, res, autoExecuteEnabled: shouldExecute,
                        currentVersion, execRes
                );

                // Mail goes only to the licensed user's address and only for threshold-passing
                // signals, so below-threshold rejects are built but never sent.
                if (emailData != null && meetsThreshold)
                {
                    await TMailService.mSendEmailAlert(licenseManager, emailData.Subject, emailData.Body, licenseManager.BridaVioUser.UserEmail);
                }
            }
        }


        /////////////////////////////////////////
        /// Part 3 ANALYSE SYMBOL WITH ADVISOR // 
        /////////////////////////////////////////


    }// End class
}
