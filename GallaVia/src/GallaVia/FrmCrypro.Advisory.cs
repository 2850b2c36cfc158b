/*
 * Turns one advisory result into a tracked signal and, when the user allows it, into an exchange
 * order. Each tick method reads the form inputs and derives the margin and notional band. It then
 * gets an advisory and drops repeated or noisy same-direction signals. It registers the signal
 * with TAdvisorySignalTracker, applies cooldowns and a net-quality gate, may open a futures
 * position through _botCtrl and ends by emailing the user. The tracker and _lastAlertKey are state
 * shared by every tick, so each decision depends on earlier ticks. The helper methods recompute
 * take-profit and stop-loss amounts, hand orders to _botCtrl and drive a blink timer.
 */
using BridaVio.Advisory;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GallaVia
{

    public partial class FrmCrypro : Form
    {

        /// <summary>
        /// Returns true to block a new entry in the same direction as the last closed executed
        /// trade, and only when that trade was a win. Any one reset condition lets the entry
        /// through. Example: the last LONG win closed at 100 with ATR 2. A new LONG at 100.4 is 0.2
        /// ATR away and above the exit, so there is no price reset. If RSI is 60 (above 56), Ema50
        /// is 99 (cap 99.4 &lt; 100.4), the breakout test fails and less than 3 hours have passed,
        /// the entry is blocked and a rationale line is added.
        /// </summary>
        private bool IsFreshEntryBlockedByDynamicReset(
       string symbol,
       string tf,
       string direction,
       TAdvisoryResult res)
        {
            // Returns false when nothing has closed yet for this symbol and timeframe, or when the
            // close time is missing, so the first trade is never blocked.
            var last = TAdvisorySignalTracker.GetLastClosedExecuted(symbol, tf);
            if (last == null || !last.ClosedAt.HasValue)
                return false;

            // only block same-direction re-entry right after a WIN
            if (!string.Equals(last.Direction, direction, StringComparison.OrdinalIgnoreCase))
                return false;

            // Losses and other outcomes never block re-entry; only a win in the same direction
            // does.
            if (last.Outcome != TAdvisorySignalOutcome.Win)
                return false;

            // A zero or negative ATR or entry would make the ATR distance meaningless or divide by
            // zero, so the check gives up and allows entry.
            if (res.Atr <= 0 || res.Entry <= 0)
                return false;

            var sinceClose = DateTime.UtcNow - last.ClosedAt.Value;
            // The exit reference is the actual close price when it is positive; otherwise it falls
            // back to the last trade's first take-profit.
            var exitRef = last.ClosePrice.HasValue && last.ClosePrice.Value > 0
                ? last.ClosePrice.Value
                : last.TakeProfit1;
            // The distance is in ATR units. With entry 99, exit 100 and ATR 2, distAtr is 0.5,
            // which meets the 0.50 price-reset threshold.
            var distAtr = Math.Abs(res.Entry - exitRef) / res.Atr;

            // Pass conditions (fresh/new leg allowed to enter even right after WIN)
            bool priceReset =
                distAtr >= 0.50m &&
                (direction == "LONG" ? res.Entry < exitRef : res.Entry > exitRef);

            // The price-reset test above compares direction to "LONG" with exact case, so any
            // other value is handled as short there. A long counts as reset once RSI has cooled to
            // 56 or below. A short counts as reset once RSI is at or above 45.
            bool rsiReset =
                direction == "LONG"
                ? res.Rsi <= 56m
                : res.Rsi >= 45m;

            // Needs a positive Ema50. A long may be at most 0.2 ATR above the EMA; a short may be
            // at most 0.2 ATR below it.
            bool emaReset =
                res.Ema50 > 0 &&
                (direction == "LONG"
                    ? res.Entry <= res.Ema50 + (0.20m * res.Atr)
                    : res.Entry >= res.Ema50 - (0.20m * res.Atr));

            // A far move (at least 1 ATR) is accepted as a new leg only when net EV, net
            // risk/reward and confidence are all high and RSI is not stretched above 64.
            bool strongBreakout =
                distAtr >= 1.00m &&
                res.ExpectedValueNet >= 0.50m &&
                res.RiskRewardRatioNet >= 0.75m &&
                res.Confidence >= 90m &&
                res.Rsi <= 64m;

            // After 3 hours since the close, the block lifts no matter what the indicators show.
            bool cooldownPassed = sinceClose >= TimeSpan.FromHours(3);

            if (priceReset || rsiReset || emaReset || strongBreakout || cooldownPassed)
                return false;

            // The reason is recorded in the result's rationale, so it shows up wherever the
            // rationale is displayed or emailed.
            res.Rationale.Add(
                $"Post-win dynamic reset blocked: sinceClose={sinceClose.TotalMinutes:F0}m, " +
                $"distATR={distAtr:F2}, RSI={res.Rsi:F1}. " +
                $"Waiting for pullback/RSI/EMA reset or strong breakout.");

            return true;
        }

        /// <summary>
        /// Sets the first take-profit's money amount and percent so both are positive when TP1 lies
        /// on the profit side. Example: LONG, entry 100, TP1 102, 0.5 units gives amount 1 and
        /// TP1Pct 2. SHORT, entry 100, TP1 98, 0.5 units gives (100-98)*0.5 = 1, and the raw
        /// percent -2 is negated to 2.
        /// </summary>
        private static void RecomputeTp1AmountAndPct(TAdvisoryResult res)
        {
            if (res == null)
                return;

            // Leaves the existing values untouched when the entry, TP1 or quantity is missing or
            // nonpositive; this also keeps the division by Entry safe.
            if (res.Entry <= 0 || res.TakeProfit1 <= 0 || res.BTCToTrade <= 0)
                return;

            // Any recommendation other than LONG, compared without regard to case, is priced as a
            // short.
            bool isLong = string.Equals(res.Recommendation, "LONG", StringComparison.OrdinalIgnoreCase);
            decimal btc = res.BTCToTrade;

            res.TakeProfit1Amount = isLong
                ? (res.TakeProfit1 - res.Entry) * btc
                : (res.Entry - res.TakeProfit1) * btc;

            decimal tp1Pct = (res.TakeProfit1 - res.Entry) / res.Entry * 100m;
            res.TP1Pct = isLong ? tp1Pct : -tp1Pct;
        }

        /// <summary>
        /// Sets the stop-loss money amount and a negative percent. Example: LONG, entry 100, stop
        /// 98, 0.5 units gives distance 2, amount 1 and SLPct -2.
        /// </summary>
        private static void RecomputeSLAmountAndPct(TAdvisoryResult res)
        {
            if (res == null)
                return;

            // Returns without changes on a missing or nonpositive entry, stop or quantity, which
            // also keeps the division by Entry safe.
            if (res.Entry <= 0 || res.StopLoss <= 0 || res.BTCToTrade <= 0)
                return;

            bool isLong = string.Equals(res.Recommendation, "LONG", StringComparison.OrdinalIgnoreCase);
            decimal btc = res.BTCToTrade;

            decimal slDist = isLong
                ? res.Entry - res.StopLoss
                : res.StopLoss - res.Entry;

            // A stop on the profit side gives a negative raw distance; it is turned into its
            // magnitude, so StopLossAmount is never negative.
            if (slDist < 0)
                slDist = Math.Abs(slDist);

            res.StopLossAmount = slDist * btc;

            // SL percent is negative to mean "loss"
            decimal slPercent = slDist / res.Entry * 100m;
            res.SLPct = -slPercent;
        }

#if FRMCRYPRO_ADVISOR_OLD // left out of the build: two older advisor ticks written against another mGenerateAdvisory (isAutoOpenEnalbled, gateMinExpectedHoldMinutes, gateOnlyOpposite); nothing calls them, the scheduler runs mAnalyseSymb
        /// <summary>
        /// Runs one advisory cycle: fetch, filter duplicates and noise, register the signal, apply
        /// the closed-trade cooldown, evaluate the net gate for actionable signals, maybe
        /// auto-execute, and email when the signal is actionable. Each return before registration
        /// leaves the tracker untouched.
        /// </summary>
        private async Task AdvisorTickAsyncOldLast()
        {
            var (symbol, tf, balance, leverage, btcPercent, confthr, modelType, (useTP2, _)) = ReadAdvisorInputsThreadSafe();

            bool noBalanceMode = false;

            // A form balance of 10 or less is replaced by the exchange's futures USDT balance.
            if (balance <= 10)
                balance = (await _botCtrl.mGetFutureUsdtBalance()).Value;

            // Example: balance 200, leverage 10 and btcPercent 25 give marginToUse 50, btcUsd (the
            // leveraged band) 2000 and leverageToUse 500.
            var marginToUse = balance * (btcPercent / 100);
            var btcUsd = balance * leverage;
            var leverageToUse = btcUsd * (btcPercent / 100);


            // With no balance, the advisory still runs on a notional 100 USDT band, but
            // noBalanceMode later stops auto-execution. If leverage is also 0, the band stays 0.
            if (btcUsd == 0)
            {
                btcUsd = 100 * leverage;
                noBalanceMode = true;
            }

            // The leveraged band, not the margin, is passed as the sizing band for the advisory.
            var res = await _advisorService.mGenerateAdvisory(symbol, tf, /*band*/ btcUsd, btcPercent, modelType, use3TP: useTP2,
                isAutoOpenEnalbled: true,
                gateMinExpectedHoldMinutes: 30,
                gateOnlyOpposite: true);

            if (res == null)
                return;

            // --- Rule-based confidence threshold from advisor ML panel (fallback 80) ---
            var confTh = confthr > 0 ? confthr : 80m;

            // Normalized recommendation
            var rec = (res.Recommendation ?? "NO TRADE").Trim().ToUpperInvariant();
            // A missing recommendation is treated as NO TRADE and ends the tick without tracking,
            // logging or email.
            if (rec == "NO TRADE")
                return;

            var entry = res.Entry;
            var confidence = (decimal)res.Confidence;


            // Actionable = has a direction and confidence meets threshold
            var isTrackableDirection = confidence > 0m && rec != "NO TRADE";
            // A signal is tracked when it has a direction and positive confidence, and it is
            // actionable only when it also reaches the threshold. With the default 80, a LONG at
            // 78 is tracked only.
            var isActionable = isTrackableDirection && confidence >= confTh;

            // ----------------------------------------------------------------------
            // Dedup identical alerts by (Symbol, TF, Recommendation, rounded Entry, rounded Conf)
            // ----------------------------------------------------------------------
            var alertKey = $"{symbol}|{tf}|{rec}|{Math.Round(entry, 2)}|{Math.Round(confidence, 1)}";
            // The key rounds entry to 2 decimals and confidence to 1, so small changes in the same
            // direction count as the same alert. The key is stored before the cooldown checks, so
            // even a signal skipped below still suppresses an identical follow-up.
            if (string.Equals(alertKey, _lastAlertKey, StringComparison.Ordinal))
                return;

            _lastAlertKey = alertKey;

            // ----------------------------------------------------------------------
            // Cooldown + move + confidence gating for SAME direction signals
            //   - MinCooldown: no new same-direction signal before this time
            //   - SmallMovePct: price must move at least this % from last same-direction entry
            //   - SmallConfDelta: confidence must differ at least this much from last signal
            // ----------------------------------------------------------------------
            var minCooldown = TimeSpan.FromMinutes(5);
            var smallMovePct = 0.3m;                    // 0.3% price move => considered noise
            var smallConfDelta = 5;                      // 5% confidence change = meaningful change

            bool skipForCooldown = false;

            // Last signal with same symbol/tf/direction
            var lastSig = TAdvisorySignalTracker.GetLastSignal(res.Symbol, res.Timeframe, rec);
            // A signal that has just crossed into actionable, while the previous same-direction
            // signal was below threshold, skips both the time and noise cooldowns.
            if (lastSig != null && isActionable && (decimal)lastSig.Confidence < confTh)
            {
                skipForCooldown = false;

            }
            else if (lastSig != null)
            {
                // Timestamps are compared in UTC, so CreatedAt is assumed to be UTC.
                var sinceLast = DateTime.UtcNow - lastSig.CreatedAt;
                if (sinceLast < minCooldown)
                {
                    skipForCooldown = true;
                    res.Rationale.Add(
                        $"Skipped: last {rec} signal {sinceLast.TotalMinutes:F1} minutes ago (min {minCooldown.TotalMinutes:F1}).");
                }
                else
                {
                    var lastEntry = lastSig.Entry;
                    decimal movePct = 0m;
                    // With no usable previous entry the move stays 0%, so only the confidence
                    // change can keep the signal.
                    if (lastEntry > 0)
                        movePct = Math.Abs((res.Entry - lastEntry) / lastEntry) * 100m;

                    // Example: the last signal at 100 with confidence 82, now 100.2 with
                    // confidence 85. The move is 0.2% (< 0.3) and the change is 3 (<= 5), so the
                    // signal is skipped as noise.
                    var confDelta = Math.Abs(res.Confidence - lastSig.Confidence);

                    // If movement is very small AND confidence barely changed => treat as noise
                    if (movePct < smallMovePct && confDelta <= smallConfDelta)
                    {
                        skipForCooldown = true;
                        res.Rationale.Add(
                            $"Skipped: price change too small since last {rec} signal (ΔPrice={movePct:F2}% < {smallMovePct:F2}%)."
                        );
                    }
                }
            }

            if (skipForCooldown)
                return;

            // ----------------------------------------------------------------------
            // Register signal only if it has a direction and confidence > 0
            // ----------------------------------------------------------------------
            if (!isTrackableDirection)
                return;

            // The auto-execute checkbox is read here, after the awaits above, so it reflects the
            // state when the advisory came back.
            var autoExecuteEnabled = chkFutAutoExec.Checked;

            //  Register tracked signal
            var signal = TAdvisorySignalTracker.mRegisterSignal(res);
            if (signal == null)
                return;

            // Set to the checkbox state before any order is placed, so a true value alone does not
            // mean an order was sent.
            signal.AutoOpenExecuted = autoExecuteEnabled;

            if (isActionable)
            {
                var minCooldown2 = TimeSpan.FromMinutes(5);
                // The second cooldown is for actionable signals only: none is acted on within 5
                // minutes of the last closed signal for this symbol and timeframe. The signal
                // stays registered and is saved before returning.
                var lastClosedAt = TAdvisorySignalTracker.mGetLastClosedTime(symbol, tf);

                if (lastClosedAt != null)
                {
                    var elapsed = DateTime.UtcNow - lastClosedAt.Value;
                    if (elapsed < minCooldown2)
                    {
                        var remaining = minCooldown2 - elapsed;
                        res.Rationale.Add(
                            $"Skipped: cooldown after last closed actionable signal. Remaining {remaining:mm\\:ss}.");

                        TAdvisorySignalTracker.mSaveToDisk();
                        return;
                    }
                }
            }

            MeldaNo.Logger.TLogger.mLog(
                $"[{DateTime.Now:HH:mm:ss}] Advisory {symbol} {tf} – {rec} @ {entry} (Conf {confidence:0.#}%)");

            TFuturesExecResult execResult = null;
            NetGate gate = null;

            // ===================== TRADE FILTER (pre-execution gate) =====================
            if (isActionable)
            {
                var weakMomentum = res.HighVol;
                var weakLiquidity = res.VWAPShock;

                // The gate is evaluated for every actionable signal, even with auto-execute off,
                // so the saved signal and the email carry its verdict. HighVol and VWAPShock are
                // passed in as the momentum and liquidity warnings, with minimum net risk/reward
                // 0.45 and minimum net EV 0.20.
                gate = EvaluateNetGateOld(
                    res,
                    confTh,
                    highVol: weakMomentum,
                    vwapShock: weakLiquidity,
                    minRRNet: 0.45m,        // RR-NET
                    minEvNetAbs: 0.20m
                );
                res.GatePass = gate.Ok;
                res.GateReason = gate.Reason;

                // The gate outcome is written to both the advisory result and the tracked signal,
                // and saved so it persists across restarts.
                UpdateSignalFromGate(signal, gate);
                signal.GatePass = gate.Ok;
                signal.GateReason = gate.Reason;
                signal.GateEvaluated = true;

                res.Rationale.Add($"quality :{gate.Quality}");
                if (!string.IsNullOrWhiteSpace(gate.Detail))
                    res.Rationale.Add(gate.Detail);

                if (!gate.Ok)
                    res.Rationale.Add(gate.Reason);

                TAdvisorySignalTracker.mSaveToDisk();
            }
            else
            {
                // Tracked-only signals are marked as not evaluated, so they can be told apart from
                // signals that failed the gate.
                signal.GateEvaluated = false;
                signal.GateReason = "Not evaluated (tracked-only / below actionable threshold).";
                signal.GatePass = false;
                TAdvisorySignalTracker.mSaveToDisk();
            }

            // ----------------------------------------------------------------------
            // AUTO-EXECUTE FUTURE
            // ----------------------------------------------------------------------
            if (isActionable && autoExecuteEnabled)
            {
                // Checks run in order and the first hit wins: no-balance mode, an open position on
                // the exchange, the SHORT confidence guard, a missing gate, then a failed gate.
                // Only if none applies is an order placed.
                if (noBalanceMode)
                {
                    res.Rationale.Add("Skipped execution: btcUsd auto-filled (no balance mode).");
                }
                // HARD GATE: if a position is open on exchange, do NOT open another one.
                else if (await _botCtrl.mHasOpenPositions(symbol))
                {
                    res.Rationale.Add("Skipped execution: position already open on exchange (no replacement policy).");
                }
                else if (rec == "SHORT" && (decimal)res.Confidence < 85m)
                {
                    res.Rationale.Add("Final Decision : Rejected: SHORT requires Conf>=85 (guardrail).");
                }
                else if (gate == null)
                {
                    res.Rationale.Add("Execution blocked: gate not computed.");
                }
                else if (!gate.Ok)
                {
                    res.Rationale.Add("Execution blocked: gate failed.");
                }
                else
                {
                    // ===================== GATE PASSED → EXECUTE =====================
                    var isLong = rec == "LONG";

                    // The order size comes from res.BTCToTrade inside mExecuteFutureSafe; the band
                    // and the other arguments are passed along with it.
                    execResult = await mExecuteFutureSafe(
                        res,
                        isLong,
                        leverage,
                        btcUsd,     // the band you used for BTCToTrade calc
                        btcPercent,
                        confthr,
                        symbol,
                        tf);
                    if (execResult != null)
                    {
                        // The exchange order id links the tracked signal to the position for later
                        // outcome tracking.
                        signal.OrderId = execResult.OrderId;
                        signal.AutoOpenExecuted = true;   // keep this as “tracking/exec ran”, not necessarily filled

                        res.Rationale.Add(gate.Reason);
                    }
                    else
                    {
                        res.Rationale.Add("Execution failed: mExecuteFutureSafe returned null.");
                    }

                    TAdvisorySignalTracker.mSaveToDisk();
                }
            }

            // ----------------------------------------------------------------------
            // EMAIL – only for actionable signals (Long/Short, conf >= confTh)
            // ----------------------------------------------------------------------
            var msg = TFutureEmailTemplateHelper.mBuildAdvisoryEmail(symbol, tf, marginToUse,
                 leverage, leverageToUse, btcPercent, confthr,
                 res,
                 autoExecuteEnabled,
                 currentVersion, execResult);

            if (msg != null && isActionable)
            {
                // The alert goes to the licensed user's email address through the license manager.
                await TMailService.mSendEmailAlert(licenseManager, msg.Subject, msg.Body, licenseManager.BridaVioUser.UserEmail);

            }
        }

        /// <summary>
        /// Works like AdvisorTickAsyncOldLast up to the closed-trade cooldown. The difference is
        /// that the net gate runs only inside the auto-execute branch, after the no-balance,
        /// open-position and SHORT checks. Signals that are not auto-executed therefore never get
        /// gate results, and all changes are saved once near the end.
        /// </summary>
        private async Task AdvisorTickAsyncOld3()
        {
            var (symbol, tf, balance, leverage, btcPercent, confthr, modelType, (useTP2, _)) = ReadAdvisorInputsThreadSafe();

            bool noBalanceMode = false;

            // Uses the same balance fallback and band math as the other tick: a form balance of 10
            // or less is replaced by the exchange balance.
            if (balance <= 10)
                balance = (await _botCtrl.mGetFutureUsdtBalance()).Value;

            var marginToUse = balance * (btcPercent / 100);
            var btcUsd = balance * leverage;
            var leverageToUse = btcUsd * (btcPercent / 100);


            if (btcUsd == 0)
            {
                btcUsd = 100 * leverage;
                noBalanceMode = true;
            }

            var res = await _advisorService.mGenerateAdvisory(symbol, tf, /*band*/ btcUsd, btcPercent, modelType, use3TP: useTP2,
                isAutoOpenEnalbled: true,
                gateMinExpectedHoldMinutes: 30,
                gateOnlyOpposite: true);

            if (res == null)
                return;

            // --- Rule-based confidence threshold from advisor ML panel (fallback 80) ---
            var confTh = confthr > 0 ? confthr : 80m;

            // Normalized recommendation
            var rec = (res.Recommendation ?? "NO TRADE").Trim().ToUpperInvariant();
            if (rec == "NO TRADE")
                return;

            var entry = res.Entry;
            var confidence = (decimal)res.Confidence;


            // Actionable = has a direction and confidence meets threshold
            var isTrackableDirection = confidence > 0m && rec != "NO TRADE";
            var isActionable = isTrackableDirection && confidence >= confTh;

            // ----------------------------------------------------------------------
            // Dedup identical alerts by (Symbol, TF, Recommendation, rounded Entry, rounded Conf)
            // ----------------------------------------------------------------------
            var alertKey = $"{symbol}|{tf}|{rec}|{Math.Round(entry, 2)}|{Math.Round(confidence, 1)}";
            // Uses the same rounded dedup key as the other tick; the key is stored before the
            // noise filter runs.
            if (string.Equals(alertKey, _lastAlertKey, StringComparison.Ordinal))
                return;

            _lastAlertKey = alertKey;

            // ----------------------------------------------------------------------
            // Cooldown + move + confidence gating for SAME direction signals
            //   - MinCooldown: no new same-direction signal before this time
            //   - SmallMovePct: price must move at least this % from last same-direction entry
            //   - SmallConfDelta: confidence must differ at least this much from last signal
            // ----------------------------------------------------------------------
            var minCooldown = TimeSpan.FromMinutes(5);
            var smallMovePct = 0.3m;                    // 0.3% price move => considered noise
            var smallConfDelta = 5;                      // 5% confidence change = meaningful change

            bool skipForCooldown = false;

            // Last signal with same symbol/tf/direction
            var lastSig = TAdvisorySignalTracker.GetLastSignal(res.Symbol, res.Timeframe, rec);
            // An actionable signal that follows a below-threshold one in the same direction skips
            // the cooldown filters.
            if (lastSig != null && isActionable && (decimal)lastSig.Confidence < confTh)
            {
                skipForCooldown = false;

            }
            else if (lastSig != null)
            {
                var sinceLast = DateTime.UtcNow - lastSig.CreatedAt;
                if (sinceLast < minCooldown)
                {
                    skipForCooldown = true;
                    res.Rationale.Add(
                        $"Skipped: last {rec} signal {sinceLast.TotalMinutes:F1} minutes ago (min {minCooldown.TotalMinutes:F1}).");
                }
                else
                {
                    var lastEntry = lastSig.Entry;
                    decimal movePct = 0m;
                    if (lastEntry > 0)
                        movePct = Math.Abs((res.Entry - lastEntry) / lastEntry) * 100m;

                    var confDelta = Math.Abs(res.Confidence - lastSig.Confidence);

                    // If movement is very small AND confidence barely changed => treat as noise
                    if (movePct < smallMovePct && confDelta <= smallConfDelta)
                    {
                        skipForCooldown = true;
                        res.Rationale.Add(
                            $"Skipped: price change too small since last {rec} signal (ΔPrice={movePct:F2}% < {smallMovePct:F2}%)."
                        );
                    }
                }
            }

            if (skipForCooldown)
                return;

            // ----------------------------------------------------------------------
            // Register signal only if it has a direction and confidence > 0
            // ----------------------------------------------------------------------
            if (!isTrackableDirection)
                return;

            var autoExecuteEnabled = chkFutAutoExec.Checked;

            // The signal is registered only after the dedup and noise filters have passed.
            var signal = TAdvisorySignalTracker.mRegisterSignal(res);
            if (signal == null)
                return;

            signal.AutoOpenExecuted = autoExecuteEnabled;

            // --- TIME GATE: cooldown after the last closed actionable signal ---
            if (isActionable)
            {
                // Actionable signals wait 5 minutes after the last closed signal; the registered
                // signal is saved before returning.
                var minCooldown2 = TimeSpan.FromMinutes(5);
                var lastClosedAt = TAdvisorySignalTracker.mGetLastClosedTime(symbol, tf);

                if (lastClosedAt != null)
                {
                    var elapsed = DateTime.UtcNow - lastClosedAt.Value;
                    if (elapsed < minCooldown2)
                    {
                        var remaining = (minCooldown2 - elapsed);
                        res.Rationale.Add($"Skipped: cooldown after last closed actionable signal. Remaining {remaining:mm\\:ss}.");
                        TAdvisorySignalTracker.mSaveToDisk();
                        return;
                    }
                }
            }

            MeldaNo.Logger.TLogger.mLog(
                $"[{DateTime.Now:HH:mm:ss}] Advisory {symbol} {tf} – {rec} @ {entry} (Conf {confidence:0.#}%)");

            TFuturesExecResult execResult = null; ;

            // ----------------------------------------------------------------------
            // AUTO-EXECUTE FUTURE 
            // ----------------------------------------------------------------------
            if (isActionable && autoExecuteEnabled)
            {

                if (noBalanceMode)
                {
                    res.Rationale.Add("Skipped execution: btcUsd auto-filled (no balance mode).");
                }
                // HARD GATE: if a position is open on exchange, do NOT open another one.
                //    (No replacement policy. You will handle closes manually.)
                else if (await _botCtrl.mHasOpenPositions(symbol))
                {
                    res.Rationale.Add("Skipped execution: position already open on exchange (no replacement policy).");
                }
                else if (rec == "SHORT" && (decimal)res.Confidence < 85m && res.ExpectedValue < 3)
                {
                    res.Rationale.Add("Final Decision : Rejected: SHORT requires Conf>=85 (guardrail) if  EV < 3 or conf >= 80 with EV >= 3.");
                }
                else
                {
                    // ===================== TRADE FILTER (pre-execution gate) =====================

                    var weakMomentum = res.HighVol;
                    var weakLiquidity = res.VWAPShock;

                    // Uses the same thresholds as the other tick. The gate's probability, net win,
                    // net loss and cost estimate are copied onto the tracked signal field by
                    // field.
                    var gate = EvaluateNetGateOld(
                        res,
                        confTh,
                        highVol: weakMomentum,
                        vwapShock: weakLiquidity,
                        minRRNet: 0.45m,        // RR-NET
                        minEvNetAbs: 0.20m
                    );
                    res.GatePass = gate.Ok;
                    res.GateReason = gate.Reason;
                    signal.PUsed = gate.P;
                    signal.AvgWinNet = gate.NetWin;
                    signal.AvgLossNet = gate.NetLoss;
                    signal.TradeCostEstimate = gate.TradeCost;
                    signal.GatePass = gate.Ok;

                    res.Rationale.Add($"quality :{gate.Quality}");
                    if (!string.IsNullOrWhiteSpace(gate.Detail))
                        res.Rationale.Add(gate.Detail);

                    if (!gate.Ok)
                    {
                        res.Rationale.Add(gate.Reason);
                    }
                    else
                    {
                        // ===================== GATE PASSED → EXECUTE =====================
                        var isLong = rec == "LONG";

                        // Places the order only after the gate has passed; the stop sent is the
                        // hard stop when the advisory gives one.
                        execResult = await mExecuteFutureSafe(
                            res,
                            isLong,
                            leverage,
                            btcUsd,     // the band you used for BTCToTrade calc
                            btcPercent,
                            confthr,
                            symbol,
                            tf);
                        if (execResult != null)
                        {
                            signal.OrderId = execResult.OrderId;
                            signal.AutoOpenExecuted = true;   // keep this as “tracking/exec ran”, not necessarily filled

                            res.Rationale.Add(gate.Reason);
                        }
                        else
                        {
                            res.Rationale.Add("Execution failed: mExecuteFutureSafe returned null.");
                        }
                    }
                }

            }

            // A single save here covers registration, the gate fields and the order id on every
            // path past the time gate.
            TAdvisorySignalTracker.mSaveToDisk();

            // ----------------------------------------------------------------------
            // EMAIL – only for actionable signals (Long/Short, conf >= confTh)
            // ----------------------------------------------------------------------
            var msg = TFutureEmailTemplateHelper.mBuildAdvisoryEmail(symbol, tf, marginToUse,
                 leverage, leverageToUse, btcPercent, confthr,
                 res,
                 autoExecuteEnabled,
                 currentVersion, execResult);

            // Only actionable signals are emailed, whether or not an order was placed.
            if (msg != null && isActionable)
            {
                await TMailService.mSendEmailAlert(licenseManager, msg.Subject, msg.Body, licenseManager.BridaVioUser.UserEmail);

            }
        }
#endif

        /// <summary>
        /// Opens a position using the form's current leverage and symbol, with the advisory's
        /// quantity, TP1 and regular StopLoss. The match on LONG is case-sensitive, so anything
        /// else opens a short.
        /// </summary>
        private async Task<TFuturesExecResult> mExecuteFuture(TAdvisoryResult  res)
        {
            var isLong = res.Recommendation == "LONG";
            var btcUsd = (nupBtcTrade.Value + (nupBtcTrade.Value * nupLeverage.Value));
                var btcPercent = nupBtcPercent.Value;
                var confthr = nupConfML.Value;

            var symbol = txtCurrentSymbol.Text;
            var tf = cboFutureTF.SelectedItem.ToString();

            return  await _botCtrl.mOpenFuturesTPSL(symbol, isLong,
                (int)nupLeverage.Value, res.BTCToTrade, res.TakeProfit1, res.StopLoss);
            }

        private async Task<TFuturesExecResult>  mExecuteFutureSafe(TAdvisoryResult res, bool isLong,
            int leverage, decimal btc, decimal btcperc, decimal confthr, string symbol, string tf)
        {
            
            
            // A positive HardStopLoss takes precedence over the regular StopLoss as the exchange
            // stop; only the first take-profit is sent.
            var resSL = res.HardStopLoss > 0 ? res.HardStopLoss : res.StopLoss;

            return       await _botCtrl.mOpenFuturesTPSL(symbol, isLong, leverage, res.BTCToTrade, res.TakeProfit1, resSL);
        }

        private async Task<TFuturesExecResult>  mExecuteFutureScaleInSafe(Guid positionRecordId, TAdvisoryResult res, bool isLong, int leverage, string symbol,string tf)
        {
           
          

            
          // Adds to the position identified by positionRecordId, using the advisory's quantity,
          // TP1 and regular StopLoss.
          return  await _botCtrl.mScaleInFuturesTPSL(positionRecordId, symbol, isLong, leverage,
                res.BTCToTrade, res.TakeProfit1, res.StopLoss);

        }

        /// <summary>
        /// Creates a new 500 ms timer on every call and overwrites _blinkTimer. Call mStopBlinking
        /// first, or the earlier timer keeps ticking with no reference left to stop it. As a
        /// Windows Forms timer, its Tick runs on the UI thread.
        /// </summary>
        private void mStartBlinking()
        {
            _blinkTimer = new Timer();
            _blinkTimer.Interval = 500;
            _blinkTimer.Tick += BlinkTimer_Tick;
            _blinkTimer.Start();
        }

        private void mStopBlinking()
        {
            // Stops and disposes the current timer but leaves the field set, so mStartBlinking
            // must create a new one before blinking again.
            if (_blinkTimer != null)
            {
                _blinkTimer.Stop();
                _blinkTimer.Dispose();
            }
        }
    }
}
