/*
 * Runs one futures advisory cycle for the chosen pair and timeframe. It reads the inputs, works
 * out the planned notional and asks the advisor service for an advisory. It then filters out
 * identical, too-recent, too-small and cooled-down signals before registering the signal with
 * TAdvisorySignalTracker. Actionable signals pass a net expectancy gate. With auto-execution on,
 * the quantity is scaled by the loss, ML and liquidation multipliers, then checked by the
 * liquidation guard, the ML pWin gate and the adaptive window before the order is sent. The
 * tracked record pTr is saved to disk at each decision point, result.Rationale collects every
 * reason, and an email is built at the end.
 */
using Binance.Net.Enums;
using GallaVia.TLicensing;
using GallaVia.TMail;
using BridaVio;
using BridaVio.Advisory;
using BridaVio.Candles;
using BridaVio.LST;
using BridaVio.TFutures;
using BridaVio.TSendEMail;
using BridaVioCommonLibrary;
using BridaVioNetLibrary;
using BridaVioNetLibrary.BridaVio;
using BridaVioNetLibrary.THttp;
using BridaVioNetLibrary.THttp.RENLEVEXSettings;
using BridaVioNetLibrary.THttp.RENLEVEXSettings.TG;
using RenlevexLicensing;
using MeldaNo.Logger;
using Microsoft.ML.Data;
using static BridaVioNetLibrary.SerializationUtils;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using static GallaVia.LivePriceMonitorAPI;
using static GallaVia.TMail.TMailService;
using static BridaVioNetLibrary.THttp.RENLEVEXSettings.TG.TGService;

namespace GallaVia
{
    public partial class FrmCrypro : Form
    {
        private async Task mProcessFuturesAdvisoryAndMaybeExecuteAsync()
        {
            // Inputs are read once through ReadAdvisorInputsThreadSafe, and the last tuple element
            // is discarded. P is the capital base, QtyToTrade is a percentage, and PriceToBuySell
            // later serves as the confidence threshold.
            var (symbol, timeframe, P, lev, QtyToTrade, PriceToBuySell, advisorModelType, useMlForecast, _) = ReadAdvisorInputsThreadSafe();

            // WARNING: if P <= 10, we are going to use all money in account.
            bool usedAutoFill = false;
            if (P <= 10)
            {
                // Replaces the entered capital with the futures USDT balance reported by the bot
                // controller, so every later notional figure is based on the account balance.
                var futureBalance = await _botCtrl.mGetFutureUsdtBalance();
                // A zero balance here gives P = 0, which makes plannedNotional1USD zero and sends
                // control into the auto-fill branch below.
                P = futureBalance.balance;
            }

            // Three derived figures come from P. Example: P=200, QtyToTrade=50, lev=10 gives
            // plannedNotional_USD=100, plannedNotional1USD=2000 and tradeCostEst=1000. Only the
            // last two scale with leverage.
            decimal plannedNotional_USD = P * (QtyToTrade / 100m);
            decimal plannedNotional1USD = P * (decimal)lev;
            decimal tradeCostEst = plannedNotional1USD * (QtyToTrade / 100m);

            // With no capital, a notional of 100 × leverage is used so the advisory can still be
            // generated. The usedAutoFill flag later prevents any real order from this synthetic
            // size.
            if (plannedNotional1USD == 0)
            {
                plannedNotional1USD = 100 * lev;
                usedAutoFill = true;
            }

            // The advisory is generated with the leveraged notional and the real leverage. A null
            // result ends the cycle with nothing tracked, logged or emailed.
            var result = await _advisorService.mGenerateAdvisory(symbol, timeframe, plannedNotional1USD, QtyToTrade, advisorModelType, true, useMlForecast, lev, false);
            if (result == null)
                return;

            // -----------------------------
            // MICRO FLIP EXIT on an already open position
            // -----------------------------
            var openPosition = await _botCtrl.mGetFirstOpenPosition(symbol);
            // This micro-flip check runs on every cycle with an open position, before any signal
            // filtering, so it happens even when the new signal is later skipped or is NO TRADE.
            if (openPosition != null && Math.Abs(openPosition.PositionAmt) > 0m)
            {
                string exitReason = "";
                bool isLongPosition;
                // In one-way mode (PositionSide.Both) the side is not reported, so it is inferred:
                // a long position has a positive position amount.
                if (openPosition.PositionSide == PositionSide.Both)
                    isLongPosition = openPosition.PositionAmt > 0m;
                else
                    isLongPosition = openPosition.PositionSide == PositionSide.Long;

                // Only when mExitMicroFlipOld reports true is the message stored with the
                // tracker's micro-exit log and written to the logger. The exit reason comes from
                // that method's out parameter.
                if (mExitMicroFlipOld(result, isLongPosition, openPosition, out exitReason))
                {
                    string exitMessage = $"[MICRO_FLIP_EXIT] {symbol} {(isLongPosition ? "LONG" : "SHORT")} closed early. {exitReason}";
                    TAdvisorySignalTracker.mSaveMicroExits(exitMessage);
                    TLogger.mLog(exitMessage);
                }
            }

            // PrimaryRegimeChange is the confidence threshold for an actionable signal: the
            // PriceToBuySell input when it is positive, otherwise 80. Example: input 0 makes the
            // threshold 80, so confidence 82 is actionable and 75 is tracked only.
            decimal PrimaryRegimeChange = PriceToBuySell > 0m ? PriceToBuySell : 80m;

            // A null recommendation is treated as NO TRADE. Trimming and upper-casing make the
            // later "LONG" comparisons and the alert key independent of case and spacing.
            string direction = (result.Recommendation ?? "NO TRADE").Trim().ToUpperInvariant();
            if (direction == "NO TRADE")
                return;

            decimal entry = result.Entry;
            decimal confidence = (decimal)result.Confidence;
            // hasSignal requires a positive confidence. isActionable additionally requires the
            // threshold, and it decides whether the gate, the cooldown-after-close and execution
            // apply.
            bool hasSignal = confidence > 0m && direction != "NO TRADE";
            bool isActionable = hasSignal && confidence >= PrimaryRegimeChange;

            // Avoid repeating the very same alert
            string alertKey = $"{symbol}|{timeframe}|{direction}|{Math.Round(entry, 2)}|{Math.Round(confidence, 1)}";
            // The key rounds entry to 2 decimals and confidence to 1, so an advisory differing
            // only below that precision is dropped. The key is stored before the later filters, so
            // an identical repeat is dropped even if the first one was skipped.
            if (string.Equals(alertKey, _lastAlertKey, StringComparison.Ordinal))
                return;
            _lastAlertKey = alertKey;

            // This is the minimum spacing between two signals of the same direction: 5 minutes, or
            // 45 minutes on the 24h timeframe.
            TimeSpan minInterval = TimeSpan.FromMinutes(5);
            if (timeframe.Equals("24h", StringComparison.OrdinalIgnoreCase))
                minInterval = TimeSpan.FromMinutes(45);

            // ATR as a percent of entry sets the required price move, with 0.30% as a floor and as
            // the fallback when entry or ATR is missing. Example: entry 60000 and ATR 600 give
            // atrPct 1.0, so 0.25 and then the floor of 0.30. ATR 3000 gives atrPct 5, so 1.25.
            decimal atrPct = result.Entry > 0m && result.Atr > 0m ? result.Atr / result.Entry * 100m : 0.30m;
            decimal minMovePct = Math.Max(0.30m, 0.25m * atrPct);
            int maxConfDelta = 5;
            bool skip = false;

            // The lookup uses the advisory's own symbol and RegimeTimeframe with the current
            // direction, not the timeframe input.
            var lastSignal = TAdvisorySignalTracker.GetLastSignal(result.Symbol, result.RegimeTimeframe, direction);
            // If the previous same-direction signal was below the threshold and this one is
            // actionable, the time and move filters are bypassed so the upgrade is not suppressed.
            // The cooldown registry below still applies.
            if (lastSignal != null && isActionable && (decimal)lastSignal.Confidence < PrimaryRegimeChange)
            {
                skip = false;
            }
            else if (lastSignal != null)
            {
                // CreatedAt is compared against UtcNow, so the tracker's timestamps are taken as
                // UTC.
                TimeSpan sinceLastSignal = DateTime.UtcNow - lastSignal.CreatedAt;
                if (sinceLastSignal < minInterval)
                {
                    skip = true;
                    result.Rationale.Add($"Skipped: last {direction} signal {sinceLastSignal.TotalMinutes:F1} minutes ago (min {minInterval.TotalMinutes:F1}).");
                }
                else
                {
                    // With a non-positive previous entry, priceMovePct stays 0, so only the
                    // confidence delta can let the signal through.
                    decimal priceMovePct = 0m;
                    if (lastSignal.Entry > 0m)
                        priceMovePct = Math.Abs((result.Entry - lastSignal.Entry) / lastSignal.Entry) * 100m;

                    int confDelta = Math.Abs(result.Confidence - lastSignal.Confidence);
                    // A signal is dropped only when both the price move and the confidence change
                    // are small. Example: last 60000 at 78, now 60120 at 81 gives 0.20% < 0.30%
                    // and delta 3 ≤ 5, so it is skipped. Delta 6 would pass.
                    if (priceMovePct < minMovePct && confDelta <= maxConfDelta)
                    {
                        skip = true;
                        result.Rationale.Add($"Skipped: insufficient move since last {direction} signal (ΔPrice={priceMovePct:F2}% < {minMovePct:F2}%).");
                    }
                }
            }

            // ---------------------------
            // COOLDOWN WRAPPER (per-symbol/timeframe)
            // ---------------------------
            if (TTradeCooldownRegistry.mIsInCooldown(symbol, timeframe, out var remain))
            {
                // The registry cooldown is independent of the tracker history and also overrides
                // the actionable-upgrade bypass above.
                TLogger.mLog($"Skipped : Cooldown active {symbol} {timeframe}. Remaining {remain.TotalMinutes:F0}m");
                skip = true;
            }

            // Skipped signals return before mRegisterSignal, so they are never tracked or
            // persisted. Their rationale lines are lost with the result.
            if (skip)
                return;

            if (!hasSignal)
                return;

            bool autoExec = chkFutAutoExec.Checked;

            // From here on the signal exists in the tracker. Every later early return first
            // records a reason and saves to disk, so the stored record explains itself.
            var pTr = TAdvisorySignalTracker.mRegisterSignal(result);
            if (pTr == null)
                return;

            // These fields overwrite what registration copied from the result with the form
            // inputs. Confidence is stored rounded to an integer, for example 81.6 becomes 82.
            pTr.Version = currentVersion;
            pTr.Symbol = symbol;
            pTr.Timeframe = timeframe;
            pTr.Direction = direction;
            pTr.Confidence = (int)Math.Round(confidence);
            // AutoOpenExecuted starts false. It is cleared again when ML or liquidation
            // blocks execution and set true only when an order result comes back.
            pTr.AutoOpenExecuted = false;
            pTr.ExecutedOnBinance = false;
            pTr.ExecutionSkippedReason = null;

            // Re-entry / post-win exhaustion detection against the last closed signal
            bool isReEntry = false;
            // postWinExhaustion can only be true when isReEntry is, because it is evaluated on top
            // of it.
            bool postWinExhaustion = false;
            // Both flags are computed only against a reference that has closed and has a positive
            // entry, and only when the current ATR is positive. Otherwise both stay false.
            var reference = TAdvisorySignalTracker.GetReferenceForReEntry(symbol, timeframe);
            if (reference != null && reference.Entry > 0m && result.Atr > 0m)
            {
                if (reference.ClosedAt.HasValue)
                {
                    bool sameDirection = string.Equals(reference.Direction, direction, StringComparison.OrdinalIgnoreCase);
                    // Distance is measured in ATR units. Example: ATR 400 with entries 60000 and
                    // 60200 gives 0.5, under 0.60, so a same-direction signal within 90 minutes of
                    // the close counts as a re-entry.
                    decimal distanceAtr = Math.Abs(result.Entry - reference.Entry) / result.Atr;
                    TimeSpan sinceClose = DateTime.UtcNow - reference.ClosedAt.Value;

                    if (sameDirection && distanceAtr < 0.60m && sinceClose < TimeSpan.FromMinutes(90))
                        isReEntry = true;

                    if (isReEntry && reference.Outcome == TAdvisorySignalOutcome.Win && sinceClose < TimeSpan.FromMinutes(120))
                        postWinExhaustion = true;
                }
            }

            // The flags are written onto the result so the net gate and later reporting see them.
            result.IsReEntry = isReEntry;
            result.PostWinExhaustion = postWinExhaustion;

            // Cooldown gate: avoid rapid flip-flop actionable entries
            if (isActionable)
            {
                // This applies only to actionable signals: within 5 minutes of the last closed
                // signal for this symbol and timeframe, the tracked record gets
                // CooldownAfterClose, is saved, and the cycle ends without a gate result or email.
                DateTime? lastClosedEntry = TAdvisorySignalTracker.mGetLastClosedTime(symbol, timeframe);
                if (lastClosedEntry.HasValue)
                {
                    TimeSpan sinceLast = DateTime.UtcNow - lastClosedEntry.Value;
                    TimeSpan entryCooldown = TimeSpan.FromMinutes(5);
                    if (sinceLast < entryCooldown)
                    {
                        TimeSpan remainingCooldown = entryCooldown - sinceLast;
                        // The remaining time is formatted as minutes and seconds. Example: 3m20s
                        // since the close leaves 01:40.
                        result.Rationale.Add($"Skipped: cooldown after last closed actionable signal. Remaining {remainingCooldown:mm\\:ss}.");
                        pTr.ExecutionSkippedReason = "CooldownAfterClose";
                        TAdvisorySignalTracker.mSaveToDisk();
                        return;
                    }
                }
            }

            // tracked leverage must be the REAL leverage used
            result.Leverage = (decimal)lev;

            // Store pre-ML/pre-Net baseline risk numbers (for drift reporting in V3)
            result.BaseTakeProfit1Amount = result.TakeProfit1Amount;
            // These Base* values are captured before any multiplier or override changes quantity,
            // TP1 or cost. Later code changes only the live fields, so the two sets can be
            // compared.
            result.BaseTradeCostEstimate = result.TradeCostEstimate;
            result.BaseTakeProfit1 = result.TakeProfit1;
            result.BaseQty = result.BTCToTrade;
            result.BaseTP1Pct = result.TP1Pct;
            result.BaseNominal = result.BTCToTrade * result.Entry;
            // Example: BTCToTrade 0.05 at entry 60000 gives a nominal of 3000, and leverage 10
            // gives a margin of 300.
            result.BaseMarginUse = result.BaseNominal / result.Leverage;

            // The log uses local time, while tracker comparisons above use UTC.
            TLogger.mLog($"[{DateTime.Now:HH:mm:ss}] Advisory {symbol} {timeframe} – {direction} @ {entry} (Conf {confidence:0.#}%)");

            // execResult stays null unless an order is actually sent. The email condition below
            // depends on this.
            TFuturesExecResult? execResult = null;
            NetGate? net2 = null;

            // NET (post-cost) expectancy gate
            if (isActionable)
            {
                // The gate is evaluated only for actionable signals. It uses the threshold, the
                // high-volatility and VWAP-shock blocks, a minimum cost-to-ATR ratio of 0.45, a
                // minimum net EV of 0.20, and the re-entry flags computed above.
                net2 = EvaluateNetGate(
                    r: result,
                    pPct: PrimaryRegimeChange,
                    volBlock: result.HighVol,
                    vwapExtensionBlock: result.VWAPShock,
                    minCostAtrRatio: 0.45m,
                    minNetEV: 0.20m,
                    isReEntry: isReEntry,
                    postWinExhaustion: postWinExhaustion);

                // The verdict is mirrored to both the advisory and the tracked record.
                // UpdateSignalFromGate receives the whole gate result, and the three assignments
                // after it then set the gate fields explicitly.
                result.GatePass = net2.Ok;
                result.GateReason = net2.Reason;
                UpdateSignalFromGate(pTr, net2);
                pTr.GatePass = net2.Ok;
                pTr.GateReason = net2.Reason;
                pTr.GateEvaluated = true;

                // Detail is appended whenever present, and the reason only on failure, so a pass
                // does not add a bare reason line.
                if (!string.IsNullOrWhiteSpace(net2.Detail))
                    result.Rationale.Add(net2.Detail);

                if (!net2.Ok)
                    result.Rationale.Add(net2.Reason);

                TAdvisorySignalTracker.mSaveToDisk();
            }
            else
            {
                // Below-threshold signals are stored with GatePass false and an explanatory
                // reason, so a stored false does not always mean the gate failed.
                pTr.GateEvaluated = false;
                pTr.GateReason = "Not evaluated (tracked-only / below actionable threshold).";
                pTr.GatePass = false;
                TAdvisorySignalTracker.mSaveToDisk(); // persist why not evaluated
            }

            // The ML flag is set only inside the execution branch, and the liquidation flag
            // defaults to allowing. Neither is read after that branch.
            bool executionAllowedByML = false;
            bool allowExecutionLiq = true;

            // Execution is considered only for actionable signals with the auto-execute box
            // checked. All other paths go straight to the email section.
            if (isActionable && autoExec)
            {
                // A synthetic notional from the zero-capital case must never reach the exchange.
                if (usedAutoFill)
                {
                    result.Rationale.Add("Skipped execution: btcUsd auto-filled (no balance mode).");
                    pTr.ExecutionSkippedReason = "NoBalanceMode";
                }
                else
                {
                    // do not execute if any open position already exists on exchange.
                    if (await _botCtrl.mHasOpenPositions(symbol))
                    {
                        result.Rationale.Add("Skipped execution: position already open on exchange (no replacement policy).");
                        pTr.ExecutionSkippedReason = "OpenPositionExists";
                    }
                    else if (net2 == null)
                    {
                        result.Rationale.Add("Execution blocked: gate not computed.");
                        pTr.ExecutionSkippedReason = "GateMissing";
                    }
                    else if (!net2.Ok)
                    {
                        result.Rationale.Add("Execution blocked: gate failed.");
                        pTr.ExecutionSkippedReason = "GateFailed";
                    }
                    else
                    {
                        // Every multiplier starts at 1.00, meaning no reduction, so a failing or
                        // absent engine leaves the size unchanged.
                        bool isLong = direction == "LONG";
                        float _pWinML = 0f;
                        decimal QtyMult = 1.00m;
                        decimal mlMult = 1.00m;
                        decimal liquMult = 1.00m;
                        bool lossEngineEnabled = false;
                        decimal lossLikelihood = 0m;
                        bool lossEngineRuntimeCut = false;

                        try
                        {
                            if (result != null && result.Recommendation != "NO TRADE")
                            {
                                if (_botCtrl?.FuturesTracker?.lossEngine != null)
                                {
                                    lossEngineEnabled = true;

                                    var stopMult = 0m;
                                    // stopMult is the stop distance in ATR units. Example: entry
                                    // 60000, SL 59400 and ATR 400 give 1.5. It stays 0 when any of
                                    // the three is missing.
                                    if (result.Atr > 0m && result.Entry > 0m && result.StopLoss > 0m)
                                        stopMult = Math.Abs(result.Entry - result.StopLoss) / result.Atr;

                                    var invalidation = result.ExpectedValueNet; // net EV after costs
                                    var costPts = result.TradeCostEstimate;       // net cost (typically points)

                                    // Loss likelihood is derived from the net EV after costs, the
                                    // cost estimate and the stop distance.
                                    var loss = _botCtrl.FuturesTracker.lossEngine.mComputeLossLikelihood(
                                        invalidation,
                                        costPts,
                                        stopMult);

                                    lossLikelihood = loss.LossLikelihood;

                                    var dir = direction == "LONG" ? TDirection.Buy : TDirection.Sell;

                                    // The overrides use the advisory confidence as the win
                                    // estimate together with the computed loss likelihood.
                                    // Direction maps LONG to Buy and anything else to Sell.
                                    var ov = _botCtrl.FuturesTracker.lossEngine.mComputeOverrides(
                                        entry: result.Entry,
                                        tp1: result.TakeProfit1,
                                        dir: dir,
                                        pLoss: loss.LossLikelihood,
                                        pWin: (decimal)result.Confidence);

                                    // Only an enabled size cut changes anything. A positive,
                                    // different TP1 replaces the target and its amount is
                                    // recomputed, and a positive quantity multiplier replaces
                                    // 1.00.
                                    if (ov.EnableSizeCut)
                                    {
                                        lossEngineRuntimeCut = true;

                                        if (ov.NewTP1 > 0m && ov.NewTP1 != result.TakeProfit1)
                                        {
                                            result.TakeProfit1 = ov.NewTP1;

                                            RecomputeTp1AmountAndPct(result);

                                            if (pTr != null)
                                                pTr.TakeProfit1 = result.TakeProfit1;
                                        }

                                        if (ov.QtyMultiplier > 0m)
                                            QtyMult = ov.QtyMultiplier;

                                        if (pTr != null)
                                        {
                                            pTr.LossLikelihood = loss.LossLikelihood;
                                            pTr.LossEngineEnableRuntimeCut = true;
                                            pTr.LossEngineAdverseTriggerPoints = ov.AdverseTriggerPoints;
                                            pTr.LossEngineCutQtyPct = ov.CutQtyPct;
                                        }
                                    }
                                    else if (pTr != null)
                                    {
                                        pTr.LossLikelihood = loss.LossLikelihood;
                                        pTr.LossEngineEnableRuntimeCut = false;
                                    }

                                    // The line logs the likelihood, the threshold used, the
                                    // high-risk flag and the resulting multiplier, even when no
                                    // cut was enabled.
                                    result.Rationale.Add(
                                        $"LossEngine: LL={loss.LossLikelihood:0.00}, Thr={loss.ThresholdUsed:0.00}, " +
                                        $"HighRisk={loss.IsHighRisk}, Enabled={ov.EnableSizeCut}, QtyMult={QtyMult:0.00}.");
                                }
                                else
                                {
                                    if (pTr != null)
                                    {
                                        pTr.LossLikelihood = 0m;
                                        pTr.LossEngineEnableRuntimeCut = false;
                                    }

                                    result.Rationale.Add("LossEngine: not available -> neutral.");
                                }
                            }
                            else
                            {
                                if (pTr != null)
                                {
                                    pTr.LossLikelihood = 0m;
                                    pTr.LossEngineEnableRuntimeCut = false;
                                }

                                result.Rationale.Add("LossEngine: not available -> neutral.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any loss-engine exception is recorded in the rationale and sizing
                            // falls back to neutral. TP1 may already have been replaced before the
                            // exception.
                            result?.Rationale.Add("LossEngine error (ignored): " + ex.Message);

                            if (pTr != null)
                            {
                                pTr.LossLikelihood = 0m;
                                pTr.LossEngineEnableRuntimeCut = false;
                            }

                            QtyMult = 1.00m;
                        }

                        try
                        {
                            // A missing FuturesTracker or WinEngine throws here and is caught
                            // below, giving a neutral multiplier and pWin 0.
                            decimal mlMultRaw = _botCtrl.FuturesTracker.WinEngine.nGetMLRiskMultiplier(
                                info: pTr,
                                out _pWinML);

                            // When ML is on, the multiplier is capped at 1.00, so ML can only
                            // shrink the size. Off, it has no effect, though pWin is still
                            // computed and stored.
                            if (chkUseML.Checked)
                                mlMult = Math.Min(1.00m, mlMultRaw);
                            else
                                mlMult = 1.00m;

                            // copy back into pTr for persistence / future UI
                            if (pTr != null)
                            {
                                pTr.WinLikeLihood = (decimal)_pWinML;
                                pTr.WinRiskAdjustment = mlMult;
                            }
                        }
                        catch (Exception ex)
                        {
                            result?.Rationale.Add("ML sizing error (ignored): " + ex.Message);
                            mlMult = 1.00m;
                            _pWinML = 0f;
                        }

                        try
                        {
                            // The liquidation-based multiplier is clamped to between 0.10 and
                            // 1.00, so this factor alone can cut the size by at most 90%.
                            liquMult = _botCtrl.FuturesTracker.mGetLiquidationQtyMultiplier(
                                        entry: result.Entry,
                                        stopLoss: result.StopLoss,
                                        liquidation: result.Liquidation,
                                        atr: result.Atr);

                            liquMult = Math.Min(1.00m, Math.Max(0.10m, liquMult));
                        }
                        catch (Exception ex)
                        {
                            result?.Rationale.Add("Liquidation qty multiplier error (ignored): " + ex.Message);
                            liquMult = 1.00m;
                        }

                        // The three factors multiply and are clamped again. Example: 0.8 × 0.9 ×
                        // 0.5 = 0.36, while 0.2 × 0.3 × 0.5 = 0.03 is raised to 0.10.
                        decimal FinalMult = QtyMult * mlMult * liquMult;
                        FinalMult = Math.Min(1.00m, Math.Max(0.10m, FinalMult));

                        // After the clamp FinalMult is never zero, so this only skips the case of
                        // exactly 1.00, where the size is unchanged.
                        if (FinalMult > 0m && FinalMult < 1.00m)
                        {
                            decimal oldQty = result.BTCToTrade;
                            decimal newQty = oldQty * FinalMult;

                            if (newQty > 0m)
                            {
                                result.BTCToTrade = newQty;

                                if (pTr != null)
                                {
                                    // The tracked nominal and margin follow the new quantity. The
                                    // TP1 and SL amounts are recomputed from it, while the Base*
                                    // fields keep the pre-scaling values.
                                    pTr.Nominal = result.BTCToTrade * result.Entry;
                                    pTr.MarginUsed = pTr.Nominal / result.Leverage;
                                }
                                RecomputeTp1AmountAndPct(result);
                                RecomputeSLAmountAndPct(result);

                                result.Rationale.Add(
                                    $"Qty scaled pre-exec: Loss={QtyMult:0.00} × ML={mlMult:0.00} × Liq={liquMult:0.00} = {FinalMult:0.00}. " +
                                    $"OldQty={oldQty}, NewQty={newQty}.");
                            }
                        }

                        try
                        {
                            // The check uses a minimum SL-to-liquidation ratio of 0.15. When it
                            // passes, nothing is changed or logged here.
                            TFuturesTradeTracker.TLiquidationCheckResult liqCheck = _botCtrl.FuturesTracker.mCheckLiquidationSafety(
                                    entry: result.Entry,
                                    stopLoss: result.StopLoss,
                                    liquidation: result.Liquidation,
                                    minSafeRatio: 0.15m);

                            bool wideSlOnly = false;

                            if (!liqCheck.IsSafe)
                            {
                                result.Rationale.Add($"LiquidationGuard: BLOCKED — SL/Liq={liqCheck.SlToLiqRatio:0.00}");

                                // Try to auto-correct SL first (side + liq distance).
                                decimal safeSl = _botCtrl.FuturesTracker.mComputeSafeStopLoss(
                                    result.Entry,
                                    result.Liquidation,
                                    0.15m,
                                    result.Recommendation);
                                result.StopLoss = safeSl;

                                RecomputeSLAmountAndPct(result);
                                result.Rationale.Add($"LiquidationGuard: SL adjusted to {result.StopLoss:F2}");

                                if (!_botCtrl.FuturesTracker.mIsStrategySlValid(result, out wideSlOnly, 0.30m, 3.50m))
                                {
                                    result.Recommendation = "NO TRADE";
                                    result.Rationale.Add("LiquidationGuard: Liquidation constraint");
                                    allowExecutionLiq = false;
                                }

                                result.Rationale.Add($"LiquidationGuard: Safe={liqCheck.IsSafe}, WideWarning={wideSlOnly}, AllowExecutionLiq={allowExecutionLiq}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception leaves allowExecutionLiq true, so a failed check does
                            // not block the order.
                            result?.Rationale.Add("Liquidation safety check error (ignored): " + ex.Message);
                        }

                        // One summary line records every sizing factor, the final quantity and the
                        // liquidation verdict.
                        result.Rationale.Add(
                            $"RiskSummary: LossEngineEnabled={lossEngineEnabled}, RuntimeCut={lossEngineRuntimeCut}, LL={lossLikelihood:0.00} | " +
                            $"QtyMult(Loss)={QtyMult:0.00}, QtyMult(ML)={mlMult:0.00}, QtyMult(Liq)={liquMult:0.00}, FinalMult={FinalMult:0.00} | " +
                            $"pWinML={_pWinML:0.00}, FinalQty={result.BTCToTrade}, AllowExecutionLiq={allowExecutionLiq}");

                        if (pTr != null)
                            TAdvisorySignalTracker.mSaveToDisk();

                        // --- ML pWin gate (do not overwrite the advisory verdict) ---
                        float minPwinForExec = (float)(nupConfML.Value / 100m);

                        executionAllowedByML = true;
                        if (_pWinML < minPwinForExec && chkUseML.Checked)
                        {
                            TLogger.mLog($"[ML] Trade skipped due to low pWinML={_pWinML:F2}");
                            executionAllowedByML = false;
                        }

                        // The stored reason names each failing gate. Example: both failing gives
                        // LowPWinML(0.42)-LiqPass(No).
                        if (!executionAllowedByML || !allowExecutionLiq)
                        {
                            if (pTr != null)
                            {
                                // keep the model's direction history as advisory,
                                // but record that execution did not happen
                                if (!executionAllowedByML && !allowExecutionLiq)
                                    pTr.ExecutionSkippedReason = $"LowPWinML({_pWinML:F2})-LiqPass(No)";
                                else if (!executionAllowedByML)
                                    pTr.ExecutionSkippedReason = $"LowPWinML({_pWinML:F2})";
                                else
                                    pTr.ExecutionSkippedReason = "LiqPass(No)";

                                pTr.ExecutedOnBinance = false;
                                pTr.AutoOpenExecuted = false;
                            }

                            result.Rationale.Add($"Execution blocked: {pTr?.ExecutionSkippedReason}");
                        }
                        else
                        {
                            // -----------------------------
                            // ADAPTIVE WINDOW GATE
                            // -----------------------------
                            bool adaptiveExecutionAllowed = true;
                            decimal adaptiveWindowQtyMult = 1.00m;

                            try
                            {
                                // The engine is built fresh on every cycle. Percent-style values
                                // are written as n/100m, for example 40/100m = 0.40.
                                var awEngine = new TAdaptiveWindowEngine(new TAdaptiveWindowEngine.TAdaptiveWindowConfig
                                {
                                    PrimaryBucketHours = 8,
                                    MinSampleForHardBlock = 24,
                                    MinRecentSampleForHardBlock = 6,
                                    HistoryLookbackDays = 45,
                                    HistoryLookbackTrades = 300,
                                    RecentLookbackCount = 10,
                                    MaxTradesPerWindow = 100,

                                    WilsonBlockThreshold = 40 / 100m,
                                    WilsonPenaltyThreshold = 45 / 100m,

                                    StrongPenaltyQtyMult = 70 / 100m,
                                    LightPenaltyQtyMult = 85 / 100m,

                                    NeighborBucketWeight = 50 / 100m,
                                    GlobalContextWeight = 25 / 100m,

                                    RecencyHalfLifeDays = 10m,

                                    FilterByDirection = true,

                                    // daily pause is optional and can easily overfilter early
                                    EnableDailyPause = false,
                                    PauseAfterConsecutiveWins = 0
                                });

                                // The adaptive window is evaluated over every tracked signal,
                                // including the one just registered.
                                var allSignalsForAW = TAdvisorySignalTracker.mGetAllSignals();

                                TAdaptiveWindowEngine.TAdaptiveWindowDecision gAW =
                                    awEngine.Evaluate(symbol, timeframe, direction, DateTime.UtcNow, allSignalsForAW);

                                result.WindowPass = gAW.AllowExecution;
                                result.WindowReason = gAW.Reason;

                                if (pTr != null)
                                {
                                    pTr.WindowPass = gAW.AllowExecution;
                                    pTr.WindowReason = gAW.Reason;
                                    pTr.WindowBucket = gAW.CurrentBucketIndex;
                                    pTr.WindowBucketSample = gAW.PrimarySample;
                                    pTr.WindowBucketRecentSample = gAW.RecentSample;

                                    // persist context-aware values into legacy fields too
                                    pTr.WindowBucketWilsonWinRate = gAW.CompositeWilson;
                                    pTr.WindowBucketAdjustedAvgNetPnl = gAW.CompositeAdjAvg;
                                    pTr.WindowBucketAdjustedRecentAvgNetPnl = gAW.CompositeAdjRecent;
                                    // The composite score is stored as an integer percent.
                                    // Example: 0.634 × 100 rounds to 63.
                                    pTr.WindowBucketScore = (int)Math.Round(gAW.CompositeScore * 100m);
                                }

                                adaptiveExecutionAllowed = gAW.AllowExecution;
                                adaptiveWindowQtyMult = gAW.QtyMultiplier;

                                // Like the other multipliers, the window can only shrink an
                                // allowed trade, and the TP1, SL, nominal and margin values are
                                // updated to the new quantity.
                                if (adaptiveExecutionAllowed && adaptiveWindowQtyMult < 1.00m)
                                {
                                    decimal adaptiveOldQty = result.BTCToTrade;
                                    decimal adaptiveNewQty = adaptiveOldQty * adaptiveWindowQtyMult;

                                    if (adaptiveNewQty > 0m)
                                    {
                                        result.BTCToTrade = adaptiveNewQty;

                                        // recompute TP1 and SL dependent values using new qty
                                        RecomputeTp1AmountAndPct(result);
                                        RecomputeSLAmountAndPct(result);

                                        if (pTr != null)
                                        {
                                            pTr.Nominal = result.BTCToTrade * result.Entry;
                                            pTr.MarginUsed = pTr.Nominal / result.Leverage;
                                        }

                                        result.Rationale.Add(
                                            $"AdaptiveWindow qty adjustment applied: {adaptiveWindowQtyMult:0.00}x. " +
                                            $"OldQty={adaptiveOldQty}, NewQty={adaptiveNewQty}.");
                                    }
                                }

                                // A blocked window records either the daily pause, with today's
                                // consecutive win count, or a plain window block.
                                if (!adaptiveExecutionAllowed && pTr != null)
                                {
                                    pTr.ExecutionSkippedReason = gAW.PauseForDay
                                        ? $"AdaptiveDailyPause({gAW.ConsecutiveWinsToday})"
                                        : "AdaptiveWindowBlock";
                                }
                            }
                            catch (Exception ex)
                            {
                                // failsafe: if adaptive layer crashes, do not kill the whole pipeline
                                adaptiveExecutionAllowed = true;
                                // An engine exception allows execution, so the order goes ahead
                                // with whatever quantity was set before the failure.
                                TLogger.mLog("[AdaptiveWindow] Error: " + ex.Message);
                                result.Rationale.Add("AdaptiveWindow error (ignored): " + ex.Message);
                            }

                            if (adaptiveExecutionAllowed)
                            {
                                // The order uses the possibly rescaled result together with the
                                // original leverage, notional and inputs.
                                execResult = await mExecuteFutureSafe(
                                    result,
                                    isLong,
                                    lev,
                                    plannedNotional1USD,
                                    QtyToTrade,
                                    PriceToBuySell,
                                    symbol,
                                    timeframe);

                                if (execResult != null)
                                {
                                    // pTr is known to be non-null here because a null registration
                                    // returned earlier.
                                    pTr.OrderId = execResult.OrderId;
                                    pTr.AutoOpenExecuted = true;
                                    pTr.ExecutedOnBinance = true;
                                    pTr.ExecutionSkippedReason = null;
                                }
                                else
                                {
                                    result.Rationale.Add("Execution failed: mExecuteFutureSafe returned null.");
                                    pTr.ExecutionSkippedReason = "ExecuteReturnedNull";
                                }
                            }

                            // The final execution state is saved on both the success and the
                            // failure path.
                            TAdvisorySignalTracker.mSaveToDisk();
                        }
                    }
                }
            }

            // -----------------------------
            // EMAIL SEND
            // -----------------------------
            if (pTr != null)
            {
                // The execution outcome is copied back to the advisory so the email template
                // reports it.
                result.ExecutionSkippedReason = pTr.ExecutionSkippedReason;
                result.ExecutedOnBinance = pTr.ExecutedOnBinance;
                TAdvisorySignalTracker.mSaveToDisk();
            }

            // An email is built when the gate passed and an order result exists, or whenever
            // sending rejects is checked.
            if ((result.GatePass && execResult is not null) || chkSendReject.Checked)
            {
                TAdvisoryEmailMessage _email = TFutureEmailTemplateHelper.mBuildAdvisoryEmail(
                    symbol, timeframe,
                    plannedNotional_USD,
                    (decimal)lev,
                    tradeCostEst,
                    QtyToTrade,
                    PriceToBuySell,
                    result,
                    autoExec,
                    currentVersion,
                    execResult
                );

                // Even a built email is sent only for actionable signals, so tracked-only
                // advisories never send mail. The recipient is the licensed user's address.
                if (_email != null && isActionable)
                    await TMailService.mSendEmailAlert(licenseManager, _email.Subject, _email.Body, this.licenseManager.BridaVioUser.UserEmail);
            }
        }
    }
}
