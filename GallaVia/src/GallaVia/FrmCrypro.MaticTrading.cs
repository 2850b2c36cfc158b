/*
 * Runs one pass of an automated futures advisor for the symbol and settings read from the form. It
 * sizes a base capital, asks the advisory service for a recommendation, and may close an open
 * position early when a micro flip against it is detected. The advice then passes duplicate,
 * spacing, improvement and cooldown filters, is registered in the signal tracker and is scored by
 * the net gate. With auto-execution on, it goes through loss-engine, ML and liquidation checks
 * before a scale-in or a fresh open. State is shared through _lastAlertKey, the signal tracker
 * (persisted with mSaveToDisk after each decision) and the cooldown registry, and the closing
 * e-mail reports what the tracker recorded.
 */
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.CommonObjects;
using BridaVio.Advisory;
using BridaVio.Futures;
using MeldaNo.Logger;
using LiveCharts.Wpf;
using System;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace GallaVia
{
    public partial class FrmCrypro : Form
    {

        /// <summary>
        /// One watcher pass with many early returns: a null advisory, NO TRADE, a repeated alert
        /// key, no improvement, an active cooldown, zero confidence, a failed registration or a
        /// same-direction cooldown after a close all end the pass without execution or e-mail.
        /// </summary>
        private async Task mAutoAdvisorWatcher()
        {
            (string Symbol, string Timeframe, decimal Balance, int Leverage, decimal RiskPct, decimal TargetProfitPct, TAdvisoryModelType ModelType, bool UseMicrostructure, bool ExtraOption) advisorInput = ReadAdvisorInputsThreadSafe();

            string symbol = advisorInput.Symbol;
            string timeframe = advisorInput.Timeframe;
            decimal usdBalanceToUse = advisorInput.Balance;
            int leverageToUse = advisorInput.Leverage;
            decimal riskPercent = advisorInput.RiskPct;
            decimal targetTp1Percent = advisorInput.TargetProfitPct;
            TAdvisoryModelType modelType = advisorInput.ModelType;
            bool useMicro = advisorInput.UseMicrostructure;

            bool balanceModeMaximixed = false;


            // A balance of 10 or less is taken to mean "use the account": the first tuple item of
            // the live futures USDT balance replaces it. For example, an input of 5 is discarded
            // and the fetched balance is used instead.
            if (usdBalanceToUse <= 10)
            {
                usdBalanceToUse = (await _botCtrl.mGetFutureUsdtBalance()).Item1;
            }

            // Base figures from the inputs. With balance 1000, risk 2% and leverage 10,
            // baseNominal = 20, baseMarginUse = 10000 and baseTradeCostEstimate = 200. Only
            // baseMarginUse feeds the advisory and the execution; the other two appear only in the
            // e-mail.
            decimal baseNominal = usdBalanceToUse * (riskPercent / 100m);
            decimal baseMarginUse = usdBalanceToUse * leverageToUse;

            decimal baseTradeCostEstimate = baseMarginUse * (riskPercent / 100m);

            // A zero product (for example a zero fetched balance) falls back to 100 × leverage so
            // the advisory can still be computed. The flag set here later blocks auto-execution
            // for this pass.
            if (baseMarginUse == decimal.Zero)
            {
                baseMarginUse = 100 * leverageToUse;

                balanceModeMaximixed = true;
            }

            // The advisory is generated from baseMarginUse as the capital figure. A null result
            // ends the pass with no logging, tracking or e-mail.
            TAdvisoryResult? advice = await _advisorService.mGenerateAdvisory(symbol, timeframe, baseMarginUse, riskPercent, modelType, true, useMicro, leverageToUse, false);

            if (advice is null)
                return;
            // Check for MicroFlip exit
            BinancePositionV3? openPos = await _botCtrl.mGetFirstOpenPosition(symbol);
            // The micro-flip exit only runs when a position with a non-zero amount is open, and it
            // runs before any filtering. A position closed here is gone by the time the scale-in
            // check runs, so the same pass can take the fresh-entry path.
            if (openPos != null && Math.Abs(openPos.PositionAmt) > 0)
            {
                string microExitReason = "";
                bool currentIsLong = false;
                // In one-way mode the side is not reported, so it is inferred from the sign of
                // the position amount: positive for a long, negative for a short.
                if (openPos.PositionSide == PositionSide.Both)
                {
                    // Check position amount sign
                    currentIsLong = openPos.PositionAmt > 0;
                }
                else
                {
                    currentIsLong = (openPos.PositionSide == PositionSide.Long);
                }

                // Find last executed signal to get SL
                TAdvisorySignal? lastExec = TAdvisorySignalTracker.GetLastExecutedOpenSignal(symbol,timeframe);
                // The stop comes from the last executed open signal's soft stop, which this method
                // stores on each signal after PrepareStopLossLayers. Without one, it falls back to
                // entry ∓ 1.2 × ATR; for example, a long entered at 100 with ATR 2 gets a stop of
                // 97.6.
                decimal currentSL = lastExec?.SoftStopLoss > 0 
                    ? lastExec.SoftStopLoss 
                    : (currentIsLong ? openPos.EntryPrice - (1.2m * advice.Atr) : openPos.EntryPrice + (1.2m * advice.Atr));

                if (mExitMicroFlip(advice, currentIsLong, openPos, currentSL, out microExitReason))
                {
                    // The checkbox decides whether a detected micro flip actually closes the
                    // position. When unchecked, the flip is still written to the rationale, the
                    // micro-exit journal and the log, so skipped exits stay visible.
                    if (chkMicroFlipAllow.Checked == true)
                    { 
                    advice.Rationale.Add($"MicroFlip detected: {symbol} {(currentIsLong ? "LONG" : "SHORT")} closed early. {microExitReason}");
                    await _botCtrl.mCloseOnlyPositionAsync(symbol, currentIsLong);
                    TAdvisorySignalTracker.mSaveMicroExits($"[MICRO_FLIP_EXIT] {symbol} {(currentIsLong ? "LONG" : "SHORT")} closed early. {microExitReason}");
                    TLogger.mLog($"[MICRO_FLIP_EXIT] {symbol} {(currentIsLong ? "LONG" : "SHORT")} closed early. {microExitReason}");
                    }
                    else
                    {
                        advice.Rationale.Add($"MicroFlip detected: {symbol} {(currentIsLong ? "LONG" : "SHORT")} should closed early because Micro Flip is disable. {microExitReason}");
                        TAdvisorySignalTracker.mSaveMicroExits($"[MICRO_FLIP_EXIT] {symbol} {(currentIsLong ? "LONG" : "SHORT")} NOT closed because Micro Flip is disable. {microExitReason}");
                        TLogger.mLog($"[MICRO_FLIP_EXIT] {symbol} {(currentIsLong ? "LONG" : "SHORT")} not closed early because Micro Flip is disable. {microExitReason}");
                    }
                }
                microExitReason = null;
            }

            // The TargetProfitPct input doubles as the minimum confidence for execution and
            // e-mail. A zero or negative value falls back to 80.
            decimal minConfidence = targetTp1Percent > decimal.Zero ? targetTp1Percent : 80m;

            // A null recommendation becomes NO TRADE. Trimming and upper-casing make later literal
            // comparisons such as "LONG" independent of spacing and case.
            string direction = (advice.Recommendation ?? "NO TRADE").Trim().ToUpperInvariant();

            if (direction == "NO TRADE")
                return;

            decimal entry = advice.Entry;
            // Confidence is converted to decimal so it can be rounded into the alert key and
            // compared with minConfidence.
            decimal conf = (decimal)advice.Confidence;

            bool isActionable = conf > 0m && direction != "NO TRADE";
            bool meetsMinConfidence = isActionable && conf >= minConfidence;

            // The alert key collapses near-identical advisories, for example
            // "X|1h|LONG|2000.12|81.3". An identical key to the previous pass ends it at once. The
            // key is stored before the later filters run, so a pass that is skipped further down
            // still suppresses its exact repeat.
            string alertKey = $"{symbol}|{timeframe}|{direction}|{Math.Round(entry, 2)}|{Math.Round(conf, 1)}";
            if (string.Equals(alertKey, _lastAlertKey, StringComparison.Ordinal))
                return;
            _lastAlertKey = alertKey;

            TimeSpan minAlertGap = TimeSpan.FromMinutes(5);
            // Daily-timeframe signals must be spaced 45 minutes apart instead of 5.
            if (timeframe.Equals("24h", StringComparison.OrdinalIgnoreCase))
                minAlertGap = TimeSpan.FromMinutes(45);

            // Volatility as ATR percent of entry: ATR 30 on entry 2000 gives 1.5%, so minMovePct =
            // max(0.30, 0.375) = 0.375%. When entry or ATR is missing, the 0.30% default is used,
            // which again yields a 0.30% minimum move.
            decimal volPct = (advice.Entry > decimal.Zero && advice.Atr > decimal.Zero) ? (advice.Atr / advice.Entry) * 100m : 0.30m;

            decimal minMovePct = Math.Max(0.30m, 0.25m * volPct);
            int minConfDelta = 5;
            bool skipDueToNoImprovement = false;
            // The previous signal is looked up with the advisory's own symbol and regime timeframe
            // and the current direction, not with the form's timeframe.
            TAdvisorySignal? last = TAdvisorySignalTracker.GetLastSignal(advice.Symbol, advice.RegimeTimeframe, direction);
            bool lastWasExecuted = last != null && last.ExecutedOnBinance;

            // A signal that now clears the minimum confidence, when the previous same-direction
            // one did not, bypasses the spacing and improvement checks. Those checks otherwise
            // apply only when the previous signal was actually executed.
            if (last != null && meetsMinConfidence && (decimal)last.Confidence < minConfidence)
            {
                // Si il y a une meilleure position on autorise l'opération
                skipDueToNoImprovement = false;
            }
            else if (lastWasExecuted)
            {
                TimeSpan elapsed = DateTime.UtcNow - last.CreatedAt;
                if (elapsed < minAlertGap)
                {
                    skipDueToNoImprovement = true;
                    advice.Rationale.Add($"Skipped: last {direction} signal {elapsed.TotalMinutes:F1} minutes ago (min {minAlertGap.TotalMinutes:F1}).");
                }
                else
                {
                    decimal priceMoveAbs = 0m;
                    if (last.Entry > decimal.Zero)
                        priceMoveAbs = Math.Abs((advice.Entry - last.Entry) / last.Entry) * 100m;
                    // Once the time gap has passed, a repeat is still skipped unless price moved
                    // at least minMovePct or confidence changed by more than 5 points. For
                    // example, entries 2000 → 2004 give a 0.2% move, below 0.30%, so a confidence
                    // change of 5 or less skips it.
                    int confDelta = Math.Abs(advice.Confidence - last.Confidence);

                    if (priceMoveAbs < minMovePct && confDelta <= minConfDelta)
                    {
                        skipDueToNoImprovement = true;
                        advice.Rationale.Add($"Skipped: insufficient move since last {direction} signal (ΔPrice={priceMoveAbs:F2}% < {minMovePct:F2}%).");
                    }
                }
            }

            // The registry cooldown is keyed on symbol and timeframe only, so it blocks both
            // directions. The remaining time is logged because nothing else records this skip.
            if (TTradeCooldownRegistry.mIsInCooldown(symbol, timeframe, out var remainingCooldown))
            {
                TLogger.mLog($"Skipped : Cooldown active {symbol} {timeframe}. Remaining {remainingCooldown.TotalMinutes:F0}m");
                skipDueToNoImprovement = true;
            }
            // 8) Skip ciblé (rien envoyé si sous confiance + cooldown)
            if (skipDueToNoImprovement)
                return;

            // Only a non-actionable signal (confidence of zero or less) gets past the filters to
            // here. It ends the pass before anything is registered.
            if (!isActionable)
                return;

            bool autoExec = chkFutAutoExec.Checked;
            // IMPORTANT: register ALL actionable signals (full analysis journal)
            TAdvisorySignal? sig = TAdvisorySignalTracker.mRegisterSignal(advice);
            if (sig == null)
                return;

            // The registered signal is overwritten with this pass's inputs. ExecutedOnBinance
            // starts false and only becomes true after a successful order, which later spacing
            // checks rely on.
            sig.Version = currentVersion;
            sig.Symbol = symbol;
            sig.Timeframe = timeframe;
            sig.Direction = direction;
            sig.Confidence = (int)Math.Round(conf);
            sig.AutoOpenExecuted = autoExec;
            sig.ExecutedOnBinance = false;
            sig.ExecutionSkippedReason = null;

            // --- Re-entry vs fresh-entry detection (need reference BEFORE gate) ---
            bool isRoundTripReEntry = false;
            bool isPostWinRoundTripReEntry = false;
            // Round-trip re-entry requires the same direction as the last reference signal, an
            // entry within 0.6 ATR of it, and a close less than 90 minutes ago. For example,
            // entries 100 and 100.9 with ATR 2 are 0.45 ATR apart. A re-entry whose reference
            // closed as a win is also flagged post-win.
            TAdvisorySignal? _reRef = TAdvisorySignalTracker.GetReferenceForReEntry(symbol, timeframe);
            if (_reRef != null && _reRef.Entry > 0m && advice.Atr > 0m && _reRef.ClosedAt is DateTime _pv)
            {
                bool sameDir = string.Equals(_reRef.Direction, direction, StringComparison.OrdinalIgnoreCase);
                decimal distVsPrev = Math.Abs(advice.Entry - _reRef.Entry) / advice.Atr;
                TimeSpan sinceLastClose = DateTime.UtcNow - _pv;
                if (sameDir && distVsPrev < 0.6m && sinceLastClose < TimeSpan.FromMinutes(90))
                {
                    isRoundTripReEntry = true;
                }
                if (isRoundTripReEntry && _reRef.Outcome == TAdvisorySignalOutcome.Win && sinceLastClose < TimeSpan.FromMinutes(120))
                {
                    isPostWinRoundTripReEntry = true;
                }
            }
            // The flags are stored on the advice as well as passed to the gate, so the later
            // execution and e-mail code receive them with the advice.
            advice.IsReEntry = isRoundTripReEntry;
            advice.PostWinExhaustion = isPostWinRoundTripReEntry;
            // --- end re-entry detection (gate eval still happens later to preserve execution order) ---

            if (meetsMinConfidence)
            {
                // After a closed signal in the same direction, a new one must wait 5 minutes. The
                // skip is persisted with reason CooldownAfterClose before returning, so the
                // journal shows why nothing executed.
                TimeSpan cooldown = TimeSpan.FromMinutes(5);
                TAdvisorySignal? lastClosed = TAdvisorySignalTracker.GetLastClosedSignal(symbol, timeframe);
                if (lastClosed != null && lastClosed.ClosedAt is DateTime cat)
                {
                    TimeSpan sinceLast = DateTime.UtcNow - lastClosed.ClosedAt.Value;
                    bool sameDir = string.Equals(lastClosed.Direction, direction, StringComparison.OrdinalIgnoreCase);

                    if (sameDir && sinceLast < cooldown)
                    {
                        TimeSpan remaining = cooldown - sinceLast;
                        advice.Rationale.Add($"Skipped: cooldown after last closed {direction} signal. Remaining {remaining:mm\\:ss}.");
                        sig.ExecutionSkippedReason = "CooldownAfterClose";
                        TAdvisorySignalTracker.mSaveToDisk();
                        return;
                    }
                    else if (!sameDir && sinceLast < cooldown)
                    {
                        // Direction flip : le cooldown est ignoré.
                        // Régime inversé = nouvelle thèse, pas un recyclage de la précédente.
                        advice.Rationale.Add($"Cooldown active but direction flipped ({lastClosed.Direction}→{direction}) — allowing.");
                    }
                }
            }

            // Base values are snapshotted here, before the loss engine below can replace TP1 and
            // recompute its amount and percent. This keeps the originally advised figures
            // available.
            advice.Leverage = (decimal)leverageToUse;
            advice.BaseTakeProfit1Amount = advice.TakeProfit1Amount;
            advice.BaseTradeCostEstimate = advice.TradeCostEstimate;
            advice.BaseTakeProfit1 = advice.TakeProfit1;
            advice.BaseQty = advice.BTCToTrade;
            advice.BaseTP1Pct = advice.TP1Pct;

            // Notional and margin are derived from the advised quantity. A quantity of 0.5 at 2000
            // gives a notional of 1000, and at leverage 10 a margin of 100.
            advice.BaseNominal = advice.BTCToTrade * advice.Entry;
            advice.BaseMarginUse = advice.BaseNominal / advice.Leverage;

            // Builds the strategy, soft and hard stop layers from the direction and copies them to
            // the signal. The soft stop saved here is what the micro-flip check reads on a later
            // pass.
            PrepareStopLossLayers(advice, direction);
            sig.StrategyStopLoss = advice.StrategyStopLoss;
            sig.SoftStopLoss = advice.SoftStopLoss;
            sig.HardStopLoss = advice.HardStopLoss;


            TLogger.mLog($"[{DateTime.Now:HH:mm:ss}] Advisory {symbol} {timeframe} – {direction} @ {entry} (Conf {conf:0.#}%)");

            // 8) V3 NetGate – évaluer AVANT la persistance de l'historique
            TFuturesExecResult? futExec = null;

            // --- NetGate evaluation (only useful for actionable candidates) ---
            NetGate? gateRes = null;
            // Gate evaluation only happens for signals at or above minConfidence. Below that, the
            // signal is persisted as tracked-only with GatePass false.
            if (meetsMinConfidence)
            {
                // Required edge is 0.45% after costs and 0.20 net-edge RR points, and the re-entry
                // flags computed above are passed in. The gate's verdict, reason and detail go
                // both into the rationale and onto the signal before it is saved.
                gateRes = EvaluateNetGate(
                    advice,
                    minConfidence,
                    advice.HighVol,
                    advice.VWAPShock,
                    minEdgeAfterCostsPct: 0.45m,
                    minNetEdgeRRPoints: 0.20m,
                    isRoundTripReEntry: isRoundTripReEntry,
                    isPostWinRoundTripReEntry: isPostWinRoundTripReEntry);

                advice.GatePass = gateRes.Ok;
                advice.GateReason = gateRes.Reason;

                UpdateSignalFromGate(sig, gateRes);
                sig.GatePass = gateRes.Ok;
                sig.GateReason = gateRes.Reason;
                sig.GateEvaluated = true;

                if (!string.IsNullOrWhiteSpace(gateRes.Detail))
                    advice.Rationale.Add(gateRes.Detail);

                if (!gateRes.Ok)
                    advice.Rationale.Add(gateRes.Reason);

                TAdvisorySignalTracker.mSaveToDisk();
            }
            else
            {

            sig.GateEvaluated = false;
            sig.GateReason = "Not evaluated (tracked-only / below actionable threshold).";
            sig.GatePass = false;
            TAdvisorySignalTracker.mSaveToDisk();
            }
            // --- end NetGate block ---

            if (meetsMinConfidence)
            {
                // This evaluation with the same inputs also zeroes the adaptive allocation on both
                // advice and signal with tier Rejected when the gate fails. Signals below
                // threshold get tier NotEvaluated.
                gateRes = EvaluateNetGate(
                    advice,
                    minConfidence,
                    advice.HighVol,
                    advice.VWAPShock,
                    minEdgeAfterCostsPct: 0.45m,
                    minNetEdgeRRPoints: 0.20m,
                    isRoundTripReEntry: isRoundTripReEntry,
                    isPostWinRoundTripReEntry: isPostWinRoundTripReEntry);

                advice.GatePass = gateRes.Ok;
                advice.GateReason = gateRes.Reason;

                UpdateSignalFromGate(sig, gateRes);                      // remplit les colonnes NetEdge/CostsBps/Slope
                sig.GatePass = gateRes.Ok;
                sig.GateReason = gateRes.Reason;
                sig.GateEvaluated = true;

                if (!string.IsNullOrWhiteSpace(gateRes.Detail))
                    advice.Rationale.Add(gateRes.Detail);

                if (!gateRes.Ok)
                    advice.Rationale.Add(gateRes.Reason);

                if (!gateRes.Ok)
                {
                    advice.AdaptiveAllocationPct = 0m;
                    advice.AdaptiveCapitalScore = 0;
                    advice.AdaptiveAllocationTier = "Rejected";

                    sig.AdaptiveAllocationPct = 0m;
                    sig.AdaptiveCapitalScore = 0;
                    sig.AdaptiveAllocationTier = "Rejected";
                }

                TAdvisorySignalTracker.mSaveToDisk();
            }
            else
            {
                sig.GateEvaluated = false;
                sig.GateReason = "Not evaluated (tracked-only / below actionable threshold).";
                sig.GatePass = false;

                sig.AdaptiveAllocationPct = 0m;
                sig.AdaptiveCapitalScore = 0;
                sig.AdaptiveAllocationTier = "NotEvaluated";

                TAdvisorySignalTracker.mSaveToDisk();
            }




            // -------------------------------------------------
            // Execution (AFTER NetGate; scale-in vs open)
            // -------------------------------------------------
            bool allowExecution = false;
            // Starts true and is only cleared by the liquidation guard. allowExecution starts
            // false and is only set on the fresh-entry path.
            bool allowExecutionLq = true;

            if (meetsMinConfidence && autoExec)
            {
                // Advice sized on the 100 × leverage placeholder is never executed. The skip
                // reason NoBalanceMode is recorded instead.
                if (balanceModeMaximixed == true)
                {
                    advice.Rationale.Add("Skipped execution: btcUsd auto-filled (no balance mode).");
                    sig.ExecutionSkippedReason = "NoBalanceMode";
                    sig.AutoOpenExecuted = false;
                }
                else if (await _botCtrl.mHasOpenPositions(symbol))
                {
                    // ✅ Scale-in smart (NetGate déjà obligatoire)
                    futExec = await TryScaleInExistingPositionAsync(symbol, timeframe, advice, sig, gateRes!, leverageToUse);
                    if (futExec != null && futExec.Success)
                    {
                        sig.OrderId = futExec.OrderId;
                        sig.AutoOpenExecuted = true;
                        sig.ExecutedOnBinance = true;
                        sig.ExecutionSkippedReason = null;
                        advice.Rationale.Add("Scale-in executed successfully.");
                    }
                    else if (futExec != null)
                    {
                        sig.AutoOpenExecuted = false;
                        sig.ExecutedOnBinance = false;
                        sig.ExecutionSkippedReason = string.IsNullOrWhiteSpace(futExec.Message)
                            ? "ScaleInFailed"
                            : futExec.Message;
                        advice.Rationale.Add($"Scale-in not executed: {sig.ExecutionSkippedReason}");
                    }
                    else
                    {
                        sig.AutoOpenExecuted = false;
                        sig.ExecutedOnBinance = false;

                        if (string.IsNullOrWhiteSpace(sig.ExecutionSkippedReason))
                            sig.ExecutionSkippedReason = "ScaleInSkipped";

                        advice.Rationale.Add($"Scale-in skipped: {sig.ExecutionSkippedReason}");
                    }
                    // Persist to disk after attempt
                    TAdvisorySignalTracker.mSaveToDisk();

                }
                else
                {
                    // A fresh open requires a computed, passing gate; otherwise only a skip reason
                    // is recorded.
                    if (gateRes == null)
                    {
                        advice.Rationale.Add("Execution blocked: gate not computed.");
                        sig.ExecutionSkippedReason = "GateMissing";
                        sig.AutoOpenExecuted = false;
                    }
                    else if (!gateRes.Ok)
                    {
                        advice.Rationale.Add("Execution blocked: gate failed.");
                        sig.ExecutionSkippedReason = "GateFailed";
                        sig.AutoOpenExecuted = false;
                    }
                    else
                    {
                        bool isLong = (direction == "LONG");
                        float pWinML = 0f;
                        // All three quantity multipliers start neutral at 1.00. Each of the
                        // following guarded blocks resets its own multiplier to neutral on error,
                        // so one failing engine does not stop the others.
                        decimal lossQtyMul = 1.00m;
                        decimal liqQtyMul = 1.00m;
                        bool lossEngineEnabled = false;
                        decimal lossLikelihood = 0m;
                        bool lossEngineEnableRuntimeCut = false;

                        try
                        {
                            if (advice != null && advice.Recommendation != "NO TRADE")
                            {
                                if (_botCtrl?.FuturesTracker?.lossEngine != null)
                                {
                                    lossEngineEnabled = true;

                                    // The stop distance is measured in ATR units and stays 0 when
                                    // entry, stop or ATR is missing. For example, entry 2000, stop
                                    // 1970 and ATR 20 give 1.5.
                                    decimal slDistAtr = 0m;
                                    if (advice.Atr > 0m && advice.Entry > 0m && advice.StopLoss > 0m)
                                        slDistAtr = Math.Abs(advice.Entry - advice.StopLoss) / advice.Atr;

                                    decimal expectedValueNet = advice.ExpectedValueNet;
                                    decimal tradeCostEstimate = advice.TradeCostEstimate;

                                    TLossRiskResult lossResult = _botCtrl.FuturesTracker.lossEngine.mComputeLossLikelihood(expectedValueNet, tradeCostEstimate, slDistAtr);
                                    lossLikelihood = lossResult.LossLikelihood;

                                    TDirection lossDir = (direction == "LONG") ? TDirection.Long : TDirection.Short;

                                    TRiskOverrides overrides = _botCtrl.FuturesTracker.lossEngine.mComputeOverrides(advice.Entry, advice.TakeProfit1, lossDir, lossResult.LossLikelihood, advice.Confidence);

                                    // Only when the engine enables a size cut can it shorten TP1,
                                    // which triggers a recompute of the TP1 amount and percent,
                                    // and set a positive quantity multiplier. The trigger points
                                    // and cut percentage for the runtime cut are also stored on
                                    // the signal.
                                    if (overrides.EnableSizeCut)
                                    {
                                        lossEngineEnableRuntimeCut = true;

                                        if (overrides.NewTP1 > 0m && overrides.NewTP1 != advice.TakeProfit1)
                                        {
                                            advice.TakeProfit1 = overrides.NewTP1;
                                            RecomputeTp1AmountAndPct(advice);

                                            if (sig != null)
                                                sig.TakeProfit1 = advice.TakeProfit1;
                                        }

                                        if (overrides.QtyMultiplier > 0m)
                                            lossQtyMul = overrides.QtyMultiplier;

                                        if (sig != null)
                                        {
                                            sig.LossLikelihood = lossResult.LossLikelihood;
                                            sig.LossEngineEnableRuntimeCut = true;
                                            sig.LossEngineAdverseTriggerPoints = overrides.AdverseTriggerPoints;
                                            sig.LossEngineCutQtyPct = overrides.CutQtyPct;
                                        }
                                    }
                                    else if (sig != null)
                                    {
                                        sig.LossLikelihood = lossResult.LossLikelihood;
                                        sig.LossEngineEnableRuntimeCut = false;
                                    }

                                    advice.Rationale.Add(
                                        $"LossEngine: LL={lossResult.LossLikelihood:0.00}, Thr={lossResult.ThresholdUsed:0.00}, " +
                                        $"HighRisk={lossResult.IsHighRisk}, Enabled={overrides.EnableSizeCut}, QtyMult={lossQtyMul:0.00}.");
                                }
                            }

                            // Without a loss engine the signal is marked neutral (zero likelihood,
                            // no runtime cut), so stale values from the tracker are not kept.
                            if (sig != null && !lossEngineEnabled)
                            {
                                sig.LossLikelihood = 0m;
                                sig.LossEngineEnableRuntimeCut = false;
                            }

                            if (!lossEngineEnabled)
                                advice.Rationale.Add("LossEngine: not available -> neutral.");
                        }
                        catch (Exception exLoss)
                        {
                            advice?.Rationale.Add($"LossEngine error (ignored): {exLoss.Message}");

                            if (sig != null)
                            {
                                sig.LossLikelihood = 0m;
                                sig.LossEngineEnableRuntimeCut = false;
                            }

                            lossQtyMul = 1.00m;
                        }

                        decimal winDist;

                        try
                        {
                            // The ML multiplier and the win probability come from the win engine
                            // for this signal. The probability is used further down even when the
                            // ML checkbox is off, but it can only block a trade when the box is
                            // checked.
                            winDist = _botCtrl.FuturesTracker.WinEngine.nGetMLRiskMultiplier(sig, out pWinML);

                            if (chkUseML.Checked == true)
                            {
                                // With ML on, the multiplier never exceeds 1.00, so ML can only
                                // shrink size.
                                winDist = Math.Min(1.00m, winDist);

                                // ---- ML-MQ cross-check : MQ proxy from score/RSI gap ----
                                decimal scoreRsiGap = TMomentumQuality.ComputeScoreRsiGap(
                                    advice.RawScore,
                                    advice.Rsi,
                                    direction);
                                int gapPenalty = TMomentumQuality.ComputeGapPenalty(scoreRsiGap);
                                decimal mqProxy = 1.0m + gapPenalty * 0.0125m; // -8% → 0.90, 0% → 1.00
                                // The momentum-quality proxy is clamped to 0.85–1.05. A gap
                                // penalty of −8 gives 0.90; a penalty of −12 would give 0.85.
                                mqProxy = Math.Max(0.85m, Math.Min(1.05m, mqProxy));

                                if (pWinML > 0.93f && mqProxy < 0.93m)
                                {
                                    // Signal ML fort + structure MQ faible = overrating
                                    // Pénaliser le sizing 15-40% sans annuler
                                    decimal mlPenalty = 0.65m + (mqProxy - 0.85m) * 1.5m; // 0.85→0.65, 0.93→0.77
                                    mlPenalty = Math.Max(0.60m, Math.Min(0.85m, mlPenalty));
                                    winDist *= mlPenalty;
                                    advice?.Rationale.Add($"ML-MQ cross-check: pWin={pWinML:F2}, scoreRsiGap={scoreRsiGap:F1}, " +
                                        $"mqProxy={mqProxy:F3} → mlPenalty={mlPenalty:F2}, mlQtyMult={winDist:F2}.");
                                }
                                else if (pWinML > 0.85f && mqProxy >= 0.98m)
                                {
                                    advice?.Rationale.Add($"ML-MQ confirmed: pWin={pWinML:F2}, mqProxy={mqProxy:F3}. No penalty.");
                                }
                                else
                                {
                                    advice?.Rationale.Add($"ML-MQ neutral: pWin={pWinML:F2}, mqProxy={mqProxy:F3}. Standard ML sizing.");
                                }
                                // Cap les entrées sur-optimistes
                                if (pWinML > 0.97f)
                                {
                                    decimal cappedBefore = winDist;
                                    winDist = Math.Min(winDist, 0.88m);
                                    if (cappedBefore != winDist)
                                        advice?.Rationale.Add($"ML overconfidence cap: pWin={pWinML:F2} > 0.97. " +
                                            $"Qty capped {cappedBefore:F2} → {winDist:F2}.");
                                }
                            }
                            else
                            {
                                // With ML off, sizing is neutral regardless of what the win engine
                                // returned.
                                winDist = 1.00m;
                            }

                            if (sig != null)
                            {
                                sig.WinLikeLihood = (decimal)pWinML;
                                sig.WinRiskAdjustment = winDist;
                            }
                        }
                        catch (Exception exML)
                        {
                            advice?.Rationale.Add($"ML sizing error (ignored): {exML.Message}");
                            winDist = 1.00m;
                            pWinML = 0f;
                        }

                        decimal liqEffSl;

                        try
                        {
                            // The hard stop is preferred when set, otherwise the strategy stop is
                            // used. The resulting multiplier is clamped to 0.10–1.00, so the
                            // liquidation check can cut size by up to 90% but never increase it.
                            liqEffSl = advice.HardStopLoss > decimal.Zero ? advice.HardStopLoss : advice.StopLoss;
                            liqQtyMul = _botCtrl.FuturesTracker.mGetLiquidationQtyMultiplier(
                                advice.Entry, liqEffSl, advice.Liquidation, advice.Atr);

                            liqQtyMul = Math.Min(1.00m, Math.Max(0.10m, liqQtyMul));
                        }
                        catch (Exception exLqMul)
                        {
                            advice?.Rationale.Add($"Liquidation qty multiplier error (ignored): {exLqMul.Message}");
                            liqQtyMul = 1.00m;
                        }


                        // -------------------------------------------------
                        // 14) Liquidation safety check
                        //    Blocks execution if SL is too close to liquidation
                        // -------------------------------------------------

                        try
                        {
                            decimal slForLiqCheck = advice.HardStopLoss > decimal.Zero ? advice.HardStopLoss : advice.StopLoss;

                            // Requires at least a 0.15 buffer between the stop and liquidation.
                            // Only a failing check changes anything.
                            TFuturesTradeTracker.TLiquidationCheckResult safety = _botCtrl.FuturesTracker.mCheckLiquidationSafety(advice.Entry,slForLiqCheck,advice.Liquidation,minLiqBufferPct: 0.15m);

                            if (!safety.IsSafe)
                            {
                                advice.Rationale.Add($"LiquidationGuard: BLOCKED — SL/Liq={safety.SlToLiqRatio:0.00}");

                                // Phase 2: adjust current SL to a safe price
                                decimal safeSl = _botCtrl.FuturesTracker.mComputeSafeStopLoss(advice.Entry, advice.Liquidation, 0.15m, advice.Recommendation);

                                // The hard stop is replaced by the recomputed one, and that new
                                // stop is what the validity check and the recheck below use.
                                advice.HardStopLoss = safeSl;
                                sig.HardStopLoss = advice.HardStopLoss;
                                slForLiqCheck = advice.HardStopLoss;
                                advice.Rationale.Add($"LiquidationGuard: HardSL adjusted to {advice.HardStopLoss:F2}");

                                // Allow execution only if the adjusted SL remains technically valid
                                // and does not exceed the hard maximum threshold.
                                if (!_botCtrl.FuturesTracker.mIsExecutionSlValid(
                                        advice.Entry,
                                        slForLiqCheck,
                                        advice.Atr,
                                        advice.Recommendation,
                                        out bool isWideSlValid,
                                        minSlDistancePct: 0.30m,
                                        maxHardSlDistancePct: 8.00m))
                                {
                                    advice.Recommendation = "NO TRADE";
                                    advice.Rationale.Add("LiquidationGuard: Liquidation constraint");
                                    allowExecutionLq = false;
                                }



                                // The recheck after adjustment only reports its result in the
                                // rationale; it does not change allowExecutionLq.
                                TFuturesTradeTracker.TLiquidationCheckResult safetyAfterAdjust =
                                    _botCtrl.FuturesTracker.mCheckLiquidationSafety(
                                        advice.Entry,
                                        slForLiqCheck,
                                        advice.Liquidation,
                                        minLiqBufferPct: 0.15m);

                                advice.Rationale.Add(
                                    $"LiquidationGuard: SafeAfterAdjust={safetyAfterAdjust.IsSafe}, " +
                                    $"WideWarning={isWideSlValid}, " +
                                    $"AllowExecutionLiq={allowExecutionLq}");

                            }
                        }
                        catch (Exception exLqCheck)
                        {
                            advice?.Rationale.Add($"Liquidation safety check error (ignored): {exLqCheck.Message}");
                        }


                        // -------------------------------------------------
                        // 15) Risk summary
                        // -------------------------------------------------

                        advice.Rationale.Add(
                            $"RiskSummary: " +
                            $"LossEngineEnabled={lossEngineEnabled}, RuntimeCut={lossEngineEnableRuntimeCut}, LL={lossLikelihood:0.00} | " +
                            $"QtyMult(Loss)={lossQtyMul:0.00}, QtyMult(ML)={winDist:0.00}, QtyMult(Liq)={liqQtyMul:0.00}, FinalMult=none | " +
                            $"pWinML={pWinML:0.00}, FinalQty={advice.BTCToTrade}, AllowExecutionLiq={allowExecutionLq}");
                        if (sig != null)
                            TAdvisorySignalTracker.mSaveToDisk();

                        allowExecution = true;
                        // The form value is a percentage: 70 gives a minimum win probability of
                        // 0.70. The check only applies with ML enabled.
                        float pWinMin = (float)(nupConfML.Value / 100);

                        if (pWinML < pWinMin && chkUseML.Checked)
                        {
                            TLogger.mLog($"[ML] Trade skipped due to low pWinML={pWinML:F2}");
                            allowExecution = false;
                        }
                        // The skip reason names each failing condition, for example
                        // "LowPWinML(0.62)-LiqPass(No)" when both the ML and liquidation checks
                        // blocked.
                        if (!allowExecution || !allowExecutionLq)
                        {
                            if (sig != null)
                            {
                                if (!allowExecution && !allowExecutionLq)
                                    sig.ExecutionSkippedReason = $"LowPWinML({pWinML:F2})-LiqPass(No)";
                                else if (!allowExecution)
                                    sig.ExecutionSkippedReason = $"LowPWinML({pWinML:F2})";
                                else
                                    sig.ExecutionSkippedReason = $"LiqPass(No)";

                                sig.ExecutedOnBinance = false;
                                sig.AutoOpenExecuted = false;
                            }

                            advice.Rationale.Add($"Execution blocked: {sig?.ExecutionSkippedReason}");
                        }
                        else if (IsFreshEntryBlockedByDynamicReset(symbol, timeframe, direction, advice))
                        {
                            sig.ExecutionSkippedReason = "PostWinDynamicResetBlocked";
                            sig.ExecutedOnBinance = false;
                            sig.AutoOpenExecuted = false;
                            advice.Rationale.Add("Execution: BLOCKED by dynamic reset rule.");
                        }
                        else
                        {
                            // The order is placed with the base margin, risk and TP1 inputs of
                            // this pass plus the adjusted advice. Only a successful result stores
                            // the order id and marks the signal executed, which later spacing and
                            // micro-flip checks rely on.
                            futExec = await mExecuteFutureSafe(advice, isLong, leverageToUse, baseMarginUse, riskPercent, targetTp1Percent, symbol, timeframe);

                            if (futExec != null && futExec.Success)
                            {
                                sig.OrderId = futExec.OrderId;
                                sig.AutoOpenExecuted = true;
                                sig.ExecutedOnBinance = true;
                                sig.ExecutionSkippedReason = null;
                            }
                            else
                            {
                                advice.Rationale.Add($"Execution failed: {futExec?.Message ?? "null result"}");
                                // A null result is recorded as ExecuteReturnedNull so the journal
                                // never shows an empty reason after an attempt.
                                sig.ExecutionSkippedReason = futExec?.Message ?? "ExecuteReturnedNull";
                                sig.AutoOpenExecuted = false;
                            }
                        }
                    }
                }
            }

            if (sig != null)
            {
                // Email/GUI sync depuis la persistance
                advice.ExecutionSkippedReason = sig.ExecutionSkippedReason;
                advice.ExecutedOnBinance = sig.ExecutedOnBinance;
                TAdvisorySignalTracker.mSaveToDisk();
            }



            // && binds tighter than ||, so mail is built when the gate passed and an execution
            // result exists, or whenever the send-rejects box is checked.
            if (advice.GatePass && futExec is not null || chkSendReject.Checked)
            {
                var emailMsg = TFutureEmailTemplateHelper.mBuildAdvisoryEmail(symbol, timeframe,
                       baseNominal, leverageToUse, baseTradeCostEstimate, riskPercent, targetTp1Percent, advice, autoExec, currentVersion, futExec);
                // Even when built, the message is only sent for signals at or above minConfidence.
                // It goes to the licensed user's e-mail address.
                if (emailMsg is not null && meetsMinConfidence)
                {
                    await TMailService.mSendEmailAlert(licenseManager, emailMsg.Subject, emailMsg.Body, licenseManager.BridaVioUser.UserEmail);
                }
            }

        }

    }
}
