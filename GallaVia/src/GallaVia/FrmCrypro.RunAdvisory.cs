/*
 * Turns user settings into a futures advisory for one symbol and timeframe, and can act on it. It
 * takes one snapshot of the inputs, falls back to the live futures balance or a fixed nominal, and
 * asks the advisory service for a result. It may then close an open position early on a micro
 * flip. The result passes de-duplication and cooldown filters, is registered as a tracked signal,
 * and is run through the gate, loss-likelihood, ML win-probability and liquidation checks before a
 * new entry or a scale-in. Each decision is written to the signal and its rationale, the tracker
 * is saved to disk, and an alert e-mail can be sent.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using BridaVio.Advisory;

namespace GallaVia
{
    /// <summary>
    /// Windows Forms form providing UI and logic for generating crypto market advisories
    /// and optionally executing futures trades on Binance.  It pulls balances from a
    /// bot controller, invokes the advisory service to compute trades and risk
    /// metrics, enforces cooldown policies, and dispatches notification emails.
    /// </summary>
    public partial class FrmCrypro : Form
    {
        /// <summary>
        /// Executes the asynchronous advisory workflow, including balance retrieval, advisory invocation,
        /// micro-flip exits, cooldown enforcement, optional trade execution and email notifications.
        /// </summary>
        private async Task mRunAdvisoryAsync()
        {
            // Takes all inputs at once so the rest of the method, which awaits repeatedly, works
            // on fixed values. The Item1 to Item8 order below must match the tuple this call
            // returns.
            var lvAdvInputs = ReadAdvisorInputsThreadSafe();

            // Extract raw primitives from the snapshot for use in this method
            string lvCoint = lvAdvInputs.Item1;
            string lvEra = lvAdvInputs.Item2;
            decimal lvBtcUsd = lvAdvInputs.Item3;
            int lvLev = lvAdvInputs.Item4;
            decimal lvBtcUsd_pct = lvAdvInputs.Item5;
            decimal lvMinConf = lvAdvInputs.Item6;
            TAdvisoryModelType lvModelType = lvAdvInputs.Item7;
            Boolean lvAllowNewTrade = lvAdvInputs.Item8;
            // Becomes true only when the nominal falls back to a fixed size below; the execution
            // step later refuses to trade in that mode.
            Boolean lvBtcUsdAutoFilled = false;

            // 1) Resolve margin-to-use, compute nominals
            if (lvBtcUsd <= 10)
            {
                (decimal lvFutBalance, _) = await _botCtrl.mGetFutureUsdtBalance();
                // A balance input of 10 or less is replaced by the futures USDT balance; the
                // second element of the returned tuple is discarded.
                lvBtcUsd = lvFutBalance;
            }

            // Worked example: balance 1000, percent 10, leverage 5 gives margin 100, nominal 5000
            // and trade cost 500. Margin and trade cost feed only the e-mail template.
            decimal lvMarginUse = lvBtcUsd * (lvBtcUsd_pct / 100m);
            decimal nominal = lvBtcUsd * (decimal)lvLev;
            decimal tradeCostUsd = nominal * (lvBtcUsd_pct / 100m);
            
            // Check if balance is absent (0 size) and use 100 USD as nominal
            if (nominal == decimal.Zero)
            {
                // With no balance the nominal is 100 times the leverage, so leverage 5 gives 500;
                // margin and trade cost above keep their zero values.
                nominal = 100 * (decimal)lvLev;
                lvBtcUsdAutoFilled = true;
            }

            // 2) Generate advisory.
            TAdvisoryResult? lvResult = await _advisorService.mGenerateAdvisory(
                lvCoint,
                lvEra,
                nominal,
                lvBtcUsd_pct,
                lvModelType,
                true,
                lvAllowNewTrade,
                lvLev,
                false
            );

            // A null advisory ends the method with no tracking, execution or e-mail.
            if (lvResult is not null)
            {
                // 3) MicroFlip exit: close an active position when a direction flip is detected.
                BinancePositionV3 lvFlipPosition = await _botCtrl.mGetFirstOpenPosition(lvCoint);
                // Only a position with a non-zero amount is considered for a micro-flip exit; the
                // first open position for the symbol is used.
                if (lvFlipPosition != null && Math.Abs(lvFlipPosition.PositionAmt) > 0m)
                {
                    string microFlipExitReason = "";
                    bool flipPosIsLong = false;
                    {
                        // In one-way mode (Both) the side is not reported, so it is inferred: a
                        // positive position amount means a long.
                        if (lvFlipPosition.PositionSide == PositionSide.Both)
                        {
                            if (lvFlipPosition.PositionAmt > 0m) flipPosIsLong = true;
                            else flipPosIsLong = false;
                        }
                        else
                        {
                            flipPosIsLong = lvFlipPosition.PositionSide == PositionSide.Long;
                        }
                    }

                    // The soft stop loss comes from the last executed open signal when it has a
                    // positive value. Otherwise it is 1.2 ATR away from entry; a long at 100 with
                    // ATR 2 gives 97.6.
                    TAdvisorySignal? lvMicroFlipBoundary = TAdvisorySignalTracker.GetLastExecutedOpenSignal(lvCoint, lvEra);
                    decimal lvMicroFlipSoftSl = lvMicroFlipBoundary is not null && lvMicroFlipBoundary.SoftStopLoss > 0m
                        ? lvMicroFlipBoundary.SoftStopLoss
                        : (flipPosIsLong
                            ? lvFlipPosition.EntryPrice - (1.2m * lvResult.Atr)
                            : lvFlipPosition.EntryPrice + (1.2m * lvResult.Atr));

                    // mExitMicroFlip decides whether to exit and supplies the reason text. The
                    // checkbox decides only whether the position is actually closed; both branches
                    // record the event in the rationale, the micro-exit store and the log.
                    if (mExitMicroFlip(lvResult, flipPosIsLong, lvFlipPosition, lvMicroFlipSoftSl, out microFlipExitReason))
                    {
                        if (chkMicroFlipAllow.Checked)
                        {
                            lvResult.Rationale.Add($"MicroFlip detected: {lvCoint} {(flipPosIsLong ? "LONG" : "SHORT")} closed early. " + microFlipExitReason);
                            // Once this close completes, the open-position check further down can
                            // come back false, so a fresh entry can open in the same run.
                            await _botCtrl.mCloseOnlyPositionAsync(lvCoint, flipPosIsLong);
                            TAdvisorySignalTracker.mSaveMicroExits($"[MICRO_FLIP_EXIT] {lvCoint} {(flipPosIsLong ? "LONG" : "SHORT")} closed early. " + microFlipExitReason);
                            MeldaNo.Logger.TLogger.mLog($"[MICRO_FLIP_EXIT] {lvCoint} {(flipPosIsLong ? "LONG" : "SHORT")} closed early. " + microFlipExitReason);
                        }
                        else
                        {
                            lvResult.Rationale.Add($"MicroFlip detected: {lvCoint} {(flipPosIsLong ? "LONG" : "SHORT")} should closed early because Micro Flip is disable. " + microFlipExitReason);
                            TAdvisorySignalTracker.mSaveMicroExits($"[MICRO_FLIP_EXIT] {lvCoint} {(flipPosIsLong ? "LONG" : "SHORT")} NOT closed because Micro Flip is disable. " + microFlipExitReason);
                            MeldaNo.Logger.TLogger.mLog($"[MICRO_FLIP_EXIT] {lvCoint} {(flipPosIsLong ? "LONG" : "SHORT")} not closed early because Micro Flip is disable. " + microFlipExitReason);
                        }
                    }
                }

                // 4) Actionability + cooldown + quiet alert logic
                decimal minConf = (lvMinConf > 0m ? lvMinConf : 80m);

                // A null recommendation is treated as NO TRADE. Returning here happens after any
                // micro-flip exit but before a signal is registered, so nothing is tracked or
                // e-mailed.
                string dirText = (lvResult.Recommendation ?? "NO TRADE").Trim().ToUpperInvariant();
                if (dirText == "NO TRADE")
                    return;

                decimal entryPrice = lvResult.Entry;
                decimal confValue = (decimal)lvResult.Confidence;

                // dirText is already known not to be NO TRADE, so actionability reduces to a
                // positive confidence.
                var isActionable = confValue > 0 && dirText != "NO TRADE";
                var execGate = isActionable && confValue >= minConf;

                // De-duplication key: an entry of 65000.126 and confidence 82.34 round to 65000.13
                // and 82.3. The key is stored before the cooldown checks, so an identical repeat
                // is dropped even when the earlier one was skipped.
                string currentKey = $"{lvCoint}|{lvEra}|{dirText}|{Math.Round(entryPrice,2)}|{Math.Round(confValue,1)}";
                if (string.Equals(currentKey, _lastAlertKey, StringComparison.Ordinal))
                    return;
                _lastAlertKey = currentKey;

                // Signal-level cooldown
                TimeSpan fomoCooldown = TimeSpan.FromMinutes(5);
                // The 24h timeframe, in any letter case, uses a 45-minute signal cooldown; all
                // others use 5 minutes.
                if (lvEra.Equals("24h", StringComparison.OrdinalIgnoreCase))
                    fomoCooldown = TimeSpan.FromMinutes(45);

                // The minimum price move is a quarter of ATR as a percentage of entry, floored at
                // 0.30%. Entry 100 with ATR 2 gives 2% and a minimum of 0.50%; ATR 0.8 gives
                // 0.20%, raised to 0.30%. Without a usable entry or ATR, 0.30% is used.
                decimal atrPct = lvResult.Entry > 0m && lvResult.Atr > 0m ? lvResult.Atr / lvResult.Entry * 100m : 0.30m;
                decimal fomoCooldownMinPricePct = Math.Max(0.30m, 0.25m * atrPct);
                int fomoCooldownMinConf = 5;

                // The lookup is keyed by the result's own Symbol and RegimeTimeframe plus
                // direction, not by lvCoint and lvEra.
                TAdvisorySignal? lastSignal = TAdvisorySignalTracker.GetLastSignal(lvResult.Symbol, lvResult.RegimeTimeframe, dirText);
                bool isSkip = false;

                bool lastWasExecutedFomo = lastSignal != null && lastSignal.ExecutedOnBinance;
                // When this signal clears the execution gate but the last same-direction signal
                // was below it, the FOMO time and price checks are skipped altogether.
                if (lastSignal != null && execGate && (decimal)lastSignal.Confidence < minConf)
                    isSkip = false;
                else if (lastWasExecutedFomo)
                {
                    // lastSignal is non-null here because lastWasExecutedFomo requires it. The
                    // cooldown applies only when the last same-direction signal was executed on
                    // Binance.
                    TimeSpan timeSinceLastEntry = DateTime.UtcNow - lastSignal.CreatedAt;
                    if (timeSinceLastEntry < fomoCooldown)
                    {
                        isSkip = true;
                        lvResult.Rationale.Add($"Skipped: last {dirText} signal {timeSinceLastEntry.TotalMinutes:F1} minutes ago (min {fomoCooldown.TotalMinutes:F1}).");
                    }
                    else
                    {
                        decimal pricePctMove = 0m;
                        if (lastSignal.Entry > 0m)
                            pricePctMove = Math.Abs((lvResult.Entry - lastSignal.Entry) / lastSignal.Entry) * 100m;
                        // Outside the time window, the signal is still skipped when both price and
                        // confidence barely moved. For example, a 0.20% move against a 0.50%
                        // minimum with a confidence change of 3 is skipped; a change of 6 or a
                        // 0.60% move passes.
                        int confDelta = Math.Abs(lvResult.Confidence - lastSignal.Confidence);

                        if (pricePctMove < fomoCooldownMinPricePct && confDelta <= fomoCooldownMinConf)
                        {
                            isSkip = true;
                            lvResult.Rationale.Add($"Skipped: insufficient move since last {dirText} signal (ΔPrice={pricePctMove:F2}% < {fomoCooldownMinPricePct:F2}%).");
                        }
                    }
                }

                // Generic trade cooldown
                if (TTradeCooldownRegistry.mIsInCooldown(lvCoint, lvEra, out TimeSpan remainCd))
                {
                    // The registry cooldown overrides every decision above. It writes only to the
                    // log, not to the rationale.
                    MeldaNo.Logger.TLogger.mLog($"Skipped : Cooldown active {lvCoint} {lvEra}. Remaining {remainCd.TotalMinutes:F0}m");
                    isSkip = true;                    
                }

                // Skipped signals return before registration, so they leave no tracked signal and
                // send no e-mail.
                if (isSkip) return;

                // 5) Track (all) & Execute (if needed)
                if (isActionable == false)
                    return;

                bool isExecution = chkFutAutoExec.Checked;
                // Every actionable signal is registered, whether or not it will execute. If
                // registration returns null, the gate, execution and e-mail steps are all skipped.
                TAdvisorySignal? sig = TAdvisorySignalTracker.mRegisterSignal(lvResult);
                if (sig is not null)
                {
                    // 5.1) Meta
                    sig.Version = currentVersion;
                    // Symbol, timeframe and direction are overwritten with this run's values, so
                    // later tracker lookups by coin and timeframe find this signal.
                    sig.Symbol = lvCoint;
                    sig.Timeframe = lvEra;
                    sig.Direction = dirText;
                    // Math.Round on a decimal rounds half to even, so 82.5 becomes 82 and 83.5
                    // becomes 84.
                    sig.Confidence = (int)Math.Round(confValue);
                    
                    // AutoOpenExecuted starts as the checkbox state. Each failed or skipped
                    // execution path below resets it to false.
                    sig.AutoOpenExecuted = isExecution;
                    sig.ExecutedOnBinance = false;
                    sig.ExecutionSkippedReason = null;

                    // 5.2) Re-entry / exhaustion flags
                    bool isReEntry = false;
                    bool postWinExhaustion = false;
                    TAdvisorySignal? refSig = TAdvisorySignalTracker.GetReferenceForReEntry(lvCoint, lvEra);
                    // A re-entry is a same-direction signal within 0.60 ATR of a reference signal
                    // that closed under 90 minutes ago. For example, a reference entry of 100, a
                    // new entry of 101 and ATR 2 give a distance of 0.5. A re-entry already
                    // implies under 90 minutes, so exhaustion marks exactly a re-entry after a
                    // winning reference.
                    if (refSig is not null && refSig.Entry > 0m && lvResult.Atr > 0m && refSig.ClosedAt.HasValue)
                    {
                        bool sameDir = string.Equals(refSig.Direction, dirText, StringComparison.OrdinalIgnoreCase);
                        decimal entryAtrDist = Math.Abs(lvResult.Entry - refSig.Entry) / lvResult.Atr;
                        TimeSpan sinceRefClose = DateTime.UtcNow - refSig.ClosedAt.Value;
                        if (sameDir && entryAtrDist < 0.60m && sinceRefClose < TimeSpan.FromMinutes(90))
                            isReEntry = true;
                        if (isReEntry && refSig.Outcome == TAdvisorySignalOutcome.Win && sinceRefClose < TimeSpan.FromMinutes(120))
                            postWinExhaustion = true;
                    }
                    // Both flags are written to the result before EvaluateNetGate, which also
                    // receives them as arguments.
                    lvResult.IsReEntry = isReEntry;
                    lvResult.PostWinExhaustion = postWinExhaustion;

                    // Cooldown after the last closed signal
                    if (execGate)
                    {
                        // A same-direction signal within 5 minutes of the last closed signal is
                        // saved with its reason, then the method returns with no execution or
                        // e-mail. An opposite-direction signal only gets a rationale note.
                        TimeSpan closeCooldown = TimeSpan.FromMinutes(5);
                        TAdvisorySignal? lastClosed = TAdvisorySignalTracker.GetLastClosedSignal(lvCoint, lvEra);
                        if (lastClosed != null && lastClosed.ClosedAt.HasValue)
                        {
                            TimeSpan sinceClose = DateTime.UtcNow - lastClosed.ClosedAt.Value;
                            bool sameCloseDir = string.Equals(lastClosed.Direction, dirText, StringComparison.OrdinalIgnoreCase);
                            if (sameCloseDir && sinceClose < closeCooldown)
                            {
                                TimeSpan remainClose = closeCooldown - sinceClose;
                                lvResult.Rationale.Add($"Skipped: cooldown after last closed {dirText} signal. Remaining {remainClose:mm\\:ss}.");
                                sig.ExecutionSkippedReason = "CooldownAfterClose";
                                TAdvisorySignalTracker.mSaveToDisk();
                                return;
                            }
                            if (!sameCloseDir && sinceClose < closeCooldown)
                                lvResult.Rationale.Add($"Cooldown active but direction flipped ({lastClosed.Direction}→{dirText}) — allowing.");
                        }
                    }

                    // Base values before any risk adjustments
                    lvResult.Leverage = lvLev;
                    // These snapshots hold the advisory's own sizing before the loss engine or
                    // liquidation guard change TP1 or stops. Example: quantity 0.01 at 60000 gives
                    // a base nominal of 600 and, at leverage 5, a base margin of 120.
                    lvResult.BaseTakeProfit1Amount = lvResult.TakeProfit1Amount;
                    lvResult.BaseTradeCostEstimate = lvResult.TradeCostEstimate;
                    lvResult.BaseTakeProfit1 = lvResult.TakeProfit1;
                    lvResult.BaseQty = lvResult.BTCToTrade;
                    lvResult.BaseTP1Pct = lvResult.TP1Pct;
                    lvResult.BaseNominal = lvResult.BTCToTrade * lvResult.Entry;
                    lvResult.BaseMarginUse = lvResult.BaseNominal / lvResult.Leverage;

                    // This must run before the gate and liquidation checks, because they read
                    // HardStopLoss and StopLoss. The soft stop copied to the signal is what the
                    // micro-flip step reads back from the last executed open signal in a later
                    // run.
                    PrepareStopLossLayers(lvResult, dirText);
                    sig.StrategyStopLoss = lvResult.StrategyStopLoss;
                    sig.SoftStopLoss = lvResult.SoftStopLoss;
                    sig.HardStopLoss = lvResult.HardStopLoss;

                    // This log line is written for every tracked signal, executed or not, and uses
                    // local time, while the cooldown arithmetic uses UTC.
                    MeldaNo.Logger.TLogger.mLog($"[{DateTime.Now:HH:mm:ss}] Advisory {lvCoint} {lvEra} – {dirText} @ {entryPrice} (Conf {confValue:0.#}%)");

                    // Remains null unless a scale-in or a fresh execution actually runs; the
                    // e-mail condition depends on this.
                    TFuturesExecResult fut_order = null;

                    // 5.3) Evaluacion gate
                    NetGate? lvNetGate = null;
                    if (execGate)
                    {
                        // Fixed coverage and required-edge arguments for EvaluateNetGate; only
                        // gate-eligible signals are evaluated.
                        decimal lvNetGateCoverage = 0.45m;
                        decimal lvNetGateRequiredEdgePct = 0.20m;
                        
                        lvNetGate = EvaluateNetGate(
                            lvResult,
                            minConf,
                            lvResult.HighVol,
                            lvResult.VWAPShock,
                            lvNetGateCoverage,
                            lvNetGateRequiredEdgePct,
                            isReEntry,
                            postWinExhaustion);

                        lvResult.GatePass = lvNetGate.Ok;
                        lvResult.GateReason = lvNetGate.Reason;

                        // After UpdateSignalFromGate, the pass flag, reason and evaluated flag are
                        // assigned again, so they always match this gate result.
                        UpdateSignalFromGate(sig, lvNetGate);

                        // mirror gate into signal
                        sig.GatePass = lvNetGate.Ok;
                        sig.GateReason = lvNetGate.Reason;
                        sig.GateEvaluated = true;

                        if (!string.IsNullOrWhiteSpace(lvNetGate.Detail))
                            lvResult.Rationale.Add(lvNetGate.Detail);
                        if (!lvNetGate.Ok)
                            lvResult.Rationale.Add(lvNetGate.Reason);

                        // The tracker is saved in both branches, so gate outcomes are stored even
                        // when nothing executes.
                        TAdvisorySignalTracker.mSaveToDisk();
                    }
                    else
                    {
                        sig.GateEvaluated = false;
                        sig.GateReason = "Not evaluated (tracked-only / below actionable threshold).";
                        sig.GatePass = false;

                        TAdvisorySignalTracker.mSaveToDisk();
                    }

                    // ---------------------------
                    // EXECUTION ORDER ENFORCEMENT
                    // ---------------------------
                    bool execOk = false;
                    // Only the liquidation guard below can set this to false; an error in that
                    // guard leaves it true.
                    bool lvLiqPass = true;

                    if (execGate && isExecution)
                    {
                        // In auto-filled mode there is no real balance, so execution is refused.
                        // Tracking and e-mail still go ahead.
                        if (lvBtcUsdAutoFilled)
                        {
                            lvResult.Rationale.Add("Skipped execution: btcUsd auto-filled (no balance mode).");
                            sig.ExecutionSkippedReason = "NoBalanceMode";
                            sig.AutoOpenExecuted = false;
                        }
                        else
                        {
                            bool hasOpenPositions = await _botCtrl.mHasOpenPositions(lvCoint);
                            // With a position already open, the scale-in routine takes over and
                            // receives the gate result instead of it being checked here. The ML,
                            // loss-engine and liquidation steps below apply only to fresh entries.
                            if (hasOpenPositions)
                            {
                                TFuturesExecResult? scaleInResult = await TryScaleInExistingPositionAsync(lvCoint, lvEra, lvResult, sig, lvNetGate, lvLev);

                                fut_order = scaleInResult;
                                if (fut_order != null && fut_order.Success)
                                {
                                    sig.OrderId = fut_order.OrderId;
                                    sig.AutoOpenExecuted = true;
                                    sig.ExecutedOnBinance = true;
                                    sig.ExecutionSkippedReason = null;
                                    lvResult.Rationale.Add("Scale-in executed successfully.");
                                }
                                else if (fut_order != null)
                                {
                                    sig.AutoOpenExecuted = false;
                                    sig.ExecutedOnBinance = false;
                                    sig.ExecutionSkippedReason = string.IsNullOrWhiteSpace(fut_order.Message) ? "ScaleInFailed" : fut_order.Message;
                                    lvResult.Rationale.Add($"Scale-in not executed: {sig.ExecutionSkippedReason}");
                                }
                                else
                                {
                                    // A null scale-in result keeps any reason the scale-in routine
                                    // already wrote to the signal, and falls back to
                                    // ScaleInSkipped.
                                    sig.AutoOpenExecuted = false;
                                    sig.ExecutedOnBinance = false;
                                    if (string.IsNullOrWhiteSpace(sig.ExecutionSkippedReason))
                                        sig.ExecutionSkippedReason = "ScaleInSkipped";
                                    lvResult.Rationale.Add($"Scale-in skipped: {sig.ExecutionSkippedReason}");
                                }

                                TAdvisorySignalTracker.mSaveToDisk();
                            }
                            else if (lvNetGate is null)
                            {
                                lvResult.Rationale.Add("Execution blocked: gate not computed.");
                                sig.ExecutionSkippedReason = "GateMissing";
                                sig.AutoOpenExecuted = false;
                            }
                            else if (!lvNetGate.Ok)
                            {
                                lvResult.Rationale.Add("Execution blocked: gate failed.");
                                sig.ExecutionSkippedReason = "GateFailed";
                                sig.AutoOpenExecuted = false;
                            }
                            else
                            {
                                // Only the exact text LONG is a long; every other actionable
                                // direction is sent as a short.
                                bool isLong = dirText == "LONG";

                                // ---------------------------------------------------------
                                //  Predict Win with ML
                                // ---------------------------------------------------------
                                float pWin = 0f;

                                // Current execution risk multipliers (initialized to 1.0 if no advanced features are available).
                                decimal lossQtyMult = 1.00m;
                                // The three multipliers start neutral at 1.00. Each try block
                                // below resets its own multiplier to neutral on an exception.
                                decimal mlQtyMult = 1.00m;
                                decimal liqQtyMult = 1.00m;
                                bool lossEngineEnabled_FinalMult = false;
                                bool lossRuntimeCut_FinalMult = false;
                                decimal lossLikelihood_FinalMult = 0.00m;

                                // --- LossEngine soft sizing (neutral if dependencies are missing) ---
                                try
                                {
                                    if (lvResult != null && lvResult.Recommendation != "NO TRADE")
                                    {
                                        // If the tracker or loss engine is missing, the neutral
                                        // branch runs; a null controller or tracker is caught by
                                        // the null-conditional chain.
                                        if (_botCtrl?.FuturesTracker?.lossEngine != null)
                                        {
                                            lossEngineEnabled_FinalMult = true;

                                            decimal riskAtrMult = 0.0m;
                                            // Example: entry 100, stop 97 and ATR 2 give a risk of
                                            // 1.5 ATR. If any of the three values is missing, the
                                            // risk stays 0.
                                            if (lvResult.Atr > 0m && lvResult.Entry > 0m && lvResult.StopLoss > 0m)
                                                riskAtrMult = Math.Abs(lvResult.Entry - lvResult.StopLoss) / lvResult.Atr;
                                            decimal adv = lvResult.ExpectedValueNet;
                                            decimal windowCost = lvResult.TradeCostEstimate;
                                            
                                            // Loss likelihood is computed from the net expected
                                            // value, the trade cost estimate and the stop distance
                                            // in ATR.
                                            var lvRisk = _botCtrl.FuturesTracker.lossEngine.mComputeLossLikelihood(adv, windowCost, riskAtrMult);
                                            lossLikelihood_FinalMult = lvRisk.LossLikelihood;

                                            // Any recommendation other than LONG maps to SHORT for
                                            // the overrides.
                                            var lvDir = (dirText == "LONG") ? TDirection.LONG : TDirection.SHORT;
                                            var bot = _botCtrl.FuturesTracker.lossEngine.mComputeOverrides(
                                                entryPrice: lvResult.Entry,
                                                tp1: lvResult.TakeProfit1,
                                                direction: lvDir,
                                                LL: lvRisk.LossLikelihood,
                                                confidencePct: lvResult.Confidence
                                            );

                                            // When EnableSizeCut is false, the engine's TP1,
                                            // quantity, trigger and cut values are ignored; only
                                            // the likelihood and a disabled runtime cut are
                                            // stored.
                                            if (bot.EnableSizeCut)
                                            {
                                                lossRuntimeCut_FinalMult = true;

                                                if (bot.NewTP1 > 0 && bot.NewTP1 != lvResult.TakeProfit1)
                                                {
                                                    // The new TP1 is taken only when it is positive and
                                                    // differs from the current one. The TP1 amount and
                                                    // percent are then recomputed, and the signal is
                                                    // updated to match.
                                                    lvResult.TakeProfit1 = bot.NewTP1;
                                                    RecomputeTp1AmountAndPct(lvResult); // updates TP1 amount/%
                                                    if (sig != null) sig.TakeProfit1 = lvResult.TakeProfit1;
                                                }

                                                // Apply ONLY quantity multiplier now
                                                if (bot.QtyMultiplier > 0m)
                                                    lossQtyMult = bot.QtyMultiplier;

                                                // Persist only the strict engine state to TAdvisorySignal
                                                if (sig != null)
                                                {
                                                    sig.LossLikelihood               = lvRisk.LossLikelihood;
                                                    sig.LossEngineEnableRuntimeCut   = true;
                                                    sig.LossEngineAdverseTriggerPoints = bot.AdverseTriggerPoints;
                                                    sig.LossEngineCutQtyPct            = bot.CutQtyPct;
                                                }
                                            }
                                            else
                                            {
                                                // Master Switch: OFF -> No risk adjustments
                                                if (sig != null)
                                                {
                                                    sig.LossLikelihood               = lvRisk.LossLikelihood;
                                                    sig.LossEngineEnableRuntimeCut   = false;
                                                }
                                            }

                                            lvResult.Rationale.Add($"LossEngine: LL={lvRisk.LossLikelihood:0.00}, Thr={lvRisk.ThresholdUsed:0.00}, " +
                                                                    $"HighRisk={lvRisk.IsHighRisk}, Enabled={bot.EnableSizeCut}, QtyMult={lossQtyMult:0.00}.");
                                        }
                                        else
                                        {
                                            // LossEngine not available -> neutral
                                            if (sig != null)
                                            {
                                                sig.LossLikelihood = 0;
                                                sig.LossEngineEnableRuntimeCut = false;
                                            }
                                            lvResult.Rationale.Add($"LossEngine: not available -> neutral.");
                                        }
                                    }
                                    else
                                    {
                                        // No advisory recommendation -> neutral (no adjustments / no overrides)
                                        if (sig != null)
                                        {
                                            sig.LossLikelihood = 0;
                                            sig.LossEngineEnableRuntimeCut = false;
                                        }
                                        lvResult.Rationale.Add($"LossEngine: not available -> neutral.");
                                    }
                                }
                                catch (Exception lossEx)
                                {
                                    // Any loss-engine failure is ignored: the signal gets zero
                                    // likelihood, no runtime cut, and a neutral multiplier.
                                    lvResult?.Rationale.Add($"LossEngine error (ignored): {lossEx.Message}");
                                    if (sig != null)
                                    {
                                        sig.LossLikelihood = 0;
                                        sig.LossEngineEnableRuntimeCut = false;
                                    }
                                    lossQtyMult = 1.00m;
                                }

                                // --- LIVE ML SIZING (Controlled by Checkbox) ---
                                try
                                {
                                    // The win engine runs whether or not ML sizing is enabled, so
                                    // pWin is always recorded on the signal. A failure here leaves
                                    // pWin at 0.
                                    var lvMlResult = _botCtrl.FuturesTracker.WinEngine.nGetMLRiskMultiplier(sig, out pWin);
                                    // If the UI checkbox is checked, apply the ML multipliers
                                    if (chkUseML.Checked)
                                    {
                                        // KEEP this cap so it doesn't increase size above 100%.
                                        mlQtyMult = Math.Min(1.00m, lvMlResult);

                                        // ML vs MQ cross-check: catch ML ≥ 0.95 + low MQ overconfidence
                                        decimal lvMqComputedScore = TMomentumQuality.ComputeScoreRsiGap(lvResult.RawScore, lvResult.Rsi, dirText);
                                        int      lvMqComputedPenalty = TMomentumQuality.ComputeGapPenalty(lvMqComputedScore);
                                        // The momentum proxy is 1 plus 0.0125 per penalty point,
                                        // clamped to between 0.85 and 1.05. For example, a penalty
                                        // of -8 gives 0.90, and -20 gives 0.75, which is raised to
                                        // 0.85.
                                        decimal lvMqProxy = 1.00m + lvMqComputedPenalty * 0.0125m;
                                        lvMqProxy = Math.Max(0.85m, Math.Min(1.05m, lvMqProxy));

                                        if (pWin > 0.93f && lvMqProxy < 0.93m)
                                        {
                                            // A very confident model paired with weak momentum
                                            // scales the ML multiplier down. A proxy of 0.90 gives
                                            // 0.65 + 0.05 × 1.5 = 0.725, which is kept within 0.60
                                            // to 0.85 and then multiplied in.
                                            decimal lvOverrideQtyMult = 0.65m + (lvMqProxy - 0.85m) * 1.5m;
                                            lvOverrideQtyMult = Math.Max(0.60m, Math.Min(0.85m, lvOverrideQtyMult));
                                            mlQtyMult *= lvOverrideQtyMult;
                                            lvResult?.Rationale.Add($"ML-MQ cross-check: pWin={pWin:F2}, scoreRsiGap={lvMqComputedScore:F1}, "
                                                + $"mqProxy={lvMqProxy:F3} → mlPenalty={lvOverrideQtyMult:F2}, mlQtyMult={mlQtyMult:F2}.");
                                        }
                                        else if (pWin > 0.85f && lvMqProxy >= 0.98m)
                                        {
                                            lvResult?.Rationale.Add($"ML-MQ confirmed: pWin={pWin:F2}, mqProxy={lvMqProxy:F3}. No penalty.");
                                        }
                                        else
                                        {
                                            lvResult?.Rationale.Add($"ML-MQ neutral: pWin={pWin:F2}, mqProxy={lvMqProxy:F3}. Standard ML sizing.");
                                        }

                                        // Above 0.97 the multiplier is capped at 0.88: 1.00
                                        // becomes 0.88, while an already reduced 0.725 is left
                                        // unchanged and gets no note.
                                        if (pWin > 0.97f)
                                        {
                                            decimal lvBeforeCap = mlQtyMult;
                                            mlQtyMult = Math.Min(mlQtyMult, 0.88m);
                                            if (lvBeforeCap != mlQtyMult)
                                                lvResult?.Rationale.Add($"ML overconfidence cap: pWin={pWin:F2} > 0.97. " + $"Qty capped {lvBeforeCap:F2} → {mlQtyMult:F2}.");
                                        }
                                    }
                                    else
                                    {
                                        // Checkbox is unchecked; default to clean 100% sizing
                                        mlQtyMult = 1.00m;
                                    }

                                    if (sig != null)
                                    {
                                        // ALWAYS save the raw probability for UI dashboard visibility and offline learning
                                        sig.WinLikeLihood = (decimal)pWin;
                                        // The raw probability is stored even when ML sizing is
                                        // off; the adjustment stored is the final ML multiplier.
                                        sig.WinRiskAdjustment = mlQtyMult;
                                    }
                                }
                                catch (Exception mlEx)
                                {
                                    lvResult?.Rationale.Add($"ML sizing error (ignored): {mlEx.Message}");
                                    mlQtyMult = 1.00m;
                                    pWin = 0f;
                                }

                                // --- Liquidation qty multiplier (neutral if liquidation is not available) ---
                                try
                                {
                                    // The hard stop is preferred, with the strategy stop as
                                    // fallback. The result is kept within 0.10 to 1.00, so
                                    // liquidation can only shrink size.
                                    decimal liqEffectiveSl = lvResult.HardStopLoss > 0m ? lvResult.HardStopLoss : lvResult.StopLoss;
                                    liqQtyMult = _botCtrl.FuturesTracker.mGetLiquidationQtyMultiplier(lvResult.Entry, liqEffectiveSl, lvResult.Liquidation, lvResult.Atr);
                                    liqQtyMult = Math.Min(1.00m, Math.Max(0.10m, liqQtyMult)); // Ensure size reduction goes in the right direction
                                }
                                catch (Exception liqEx)
                                {
                                    lvResult?.Rationale.Add($"Liquidation qty multiplier error (ignored): {liqEx.Message}");
                                    liqQtyMult = 1.00m;
                                }

                                // --- Liquidation safety check (adjust if unsafe, skip only if unsafe after adjustment) ---
                                try
                                {
                                    decimal checkSl = lvResult.HardStopLoss > 0m ? lvResult.HardStopLoss : lvResult.StopLoss;
                                    TFuturesTradeTracker.TLiquidationCheckResult liqCheck = _botCtrl.FuturesTracker.mCheckLiquidationSafety(lvResult.Entry, checkSl, lvResult.Liquidation);

                                    bool lvAdjustedWide = false;

                                    // An unsafe stop is replaced by a computed safe hard stop. If
                                    // that stop is still not valid for execution, the result
                                    // becomes NO TRADE and liquidation blocks execution. The
                                    // second safety check only feeds the rationale.
                                    if (!liqCheck.IsSafe)
                                    {
                                        lvResult.Rationale.Add($"LiquidationGuard: BLOCKED — SL/Liq={liqCheck.SlToLiqRatio:0.00}");
                                        decimal safeSl = _botCtrl.FuturesTracker.mComputeSafeStopLoss(lvResult.Entry, lvResult.Liquidation, direction: lvResult.Recommendation);
                                        lvResult.HardStopLoss = safeSl;
                                        if (sig != null) sig.HardStopLoss = lvResult.HardStopLoss;
                                        checkSl = lvResult.HardStopLoss;
                                        lvResult.Rationale.Add($"LiquidationGuard: HardSL adjusted to {lvResult.HardStopLoss:F2}");

                                        if (!_botCtrl.FuturesTracker.mIsExecutionSlValid(lvResult.Entry, checkSl, lvResult.Atr, lvResult.Recommendation, out lvAdjustedWide))
                                        {
                                            // Changing the recommendation here also changes what
                                            // the e-mail template receives for this result.
                                            lvResult.Recommendation = "NO TRADE";
                                            lvResult.Rationale.Add($"LiquidationGuard: Liquidation constraint");
                                            lvLiqPass = false;
                                        }

                                        TFuturesTradeTracker.TLiquidationCheckResult chk2 = _botCtrl.FuturesTracker.mCheckLiquidationSafety(lvResult.Entry, checkSl, lvResult.Liquidation);
                                        lvResult.Rationale.Add($"LiquidationGuard: SafeAfterAdjust={chk2.IsSafe}, WideWarning={lvAdjustedWide}, AllowExecutionLiq={lvLiqPass}");
                                    }

                                }
                                catch (Exception liqEx)
                                {
                                    // A failed liquidation check leaves lvLiqPass true and the
                                    // stops unchanged.
                                    lvResult?.Rationale.Add($"Liquidation safety check error (ignored): {liqEx.Message}");
                                }

                                // --- Single summary block (Qty multipliers and quality flags) ---
                                lvResult.Rationale.Add(
                                    $"RiskSummary: " +
                                    $"LossEngineEnabled={lossEngineEnabled_FinalMult}, RuntimeCut={lossRuntimeCut_FinalMult}, LL={lossLikelihood_FinalMult:0.00} | " +
                                    $"QtyMult(Loss)={lossQtyMult:0.00}, QtyMult(ML)={mlQtyMult:0.00}, QtyMult(Liq)={liqQtyMult:0.00}, FinalMult=none | " +
                                    $"pWinML={pWin:0.00}, FinalQty={lvResult.BTCToTrade}, AllowExecutionLiq={lvLiqPass}");

                                // Multipliers, likelihoods and stop changes are saved before the
                                // final go or no-go decision.
                                if (sig != null)
                                    TAdvisorySignalTracker.mSaveToDisk();

                                // --- 4) EXECUTE TRADE CHECK (pWin Threshold) ---
                                execOk = true;

                                // Get the threshold from the UI
                                var pWinEdit = (float)(nupConfML.Value / 100m);

                                // Check if the model probability is high enough
                                if (pWin < pWinEdit && chkUseML.Checked)
                                {
                                    MeldaNo.Logger.TLogger.mLog($"[ML] Trade skipped due to low pWinML={pWin:F2}");
                                    execOk = false;
                                }

                                // Final execution gate check: Both ML and Liquidity must pass
                                if (!execOk || !lvLiqPass)
                                {
                                    if (sig != null)
                                    {
                                        // The skip reason records which checks failed: both, ML
                                        // only, or liquidation only.
                                        if (!execOk && !lvLiqPass)
                                            sig.ExecutionSkippedReason = $"LowPWinML({pWin:F2})-LiqPass(No)";
                                        else if (!execOk)
                                            sig.ExecutionSkippedReason = $"LowPWinML({pWin:F2})";
                                        else
                                            sig.ExecutionSkippedReason = "LiqPass(No)";
                                        sig.ExecutedOnBinance = false;
                                        sig.AutoOpenExecuted = false;
                                    }
                                    lvResult.Rationale.Add($"Execution blocked: {sig?.ExecutionSkippedReason}");
                                }
                                else if (IsFreshEntryBlockedByDynamicReset(lvCoint, lvEra, dirText, lvResult))
                                {
                                    sig.ExecutionSkippedReason = "PostWinDynamicResetBlocked";
                                    sig.ExecutedOnBinance = false;
                                    sig.AutoOpenExecuted = false;
                                    lvResult.Rationale.Add("Execution: BLOCKED by dynamic reset rule.");
                                }
                                else
                                {
                                    // ---------------------------------------------------------
                                    //  ACTUAL EXECUTION
                                    // ---------------------------------------------------------
                                    fut_order = await mExecuteFutureSafe(
                                            lvResult,
                                            isLong,
                                            lvLev,
                                            nominal,
                                            lvBtcUsd_pct,
                                            lvMinConf,
                                            lvCoint,
                                            lvEra);

                                    if (fut_order != null && fut_order.Success)
                                    {
                                        sig.OrderId = fut_order.OrderId;
                                        sig.AutoOpenExecuted = true;
                                        sig.ExecutedOnBinance = true;
                                        sig.ExecutionSkippedReason = null; // Really open on Binance
                                    }
                                    else
                                    {
                                        // A failed order and a null result both keep the signal
                                        // marked as not executed, with the order message or
                                        // ExecuteReturnedNull as the reason.
                                        lvResult.Rationale.Add($"Execution failed: {fut_order?.Message ?? "null result"}");
                                        sig.ExecutionSkippedReason = fut_order?.Message ?? "ExecuteReturnedNull";
                                        sig.AutoOpenExecuted = false;
                                    }
                                }
                            }
                        }
                    }

                    if (sig != null)
                    {
                        // The final execution state is copied onto the result so the e-mail
                        // template shows it.
                        lvResult.ExecutionSkippedReason = sig.ExecutionSkippedReason;
                        lvResult.ExecutedOnBinance = sig.ExecutedOnBinance;
                        TAdvisorySignalTracker.mSaveToDisk();
                    }

                    // ---------------------------
                    // EMAIL (optional alert)
                    // ---------------------------
                    if ((lvResult.GatePass && fut_order != null) || chkSendReject.Checked)
                    {
                        TAdvisoryEmailMessage lvEmailAdvisor = TFutureEmailTemplateHelper.mBuildAdvisoryEmail(
                         lvCoint, lvEra, lvMarginUse, lvLev, tradeCostUsd,
                         lvBtcUsd_pct, lvMinConf, lvResult, isExecution,
                         currentVersion, fut_order);
                        if (lvEmailAdvisor is not null && execGate)
                        {
                            // The send is awaited, so a mail failure ends this method with an
                            // exception after all tracking has already been saved.
                            await TMailService.mSendEmailAlert(licenseManager, lvEmailAdvisor.Subject, lvEmailAdvisor.Body, licenseManager.BridaVioUser.UserEmail);
                        }
                    }
                }
            }
        }
    }
}
