/*
 * Runs one futures analysis-and-execution cycle for BTCUSDT. RunAsync wraps AdvisorTickCoreAsync,
 * which reads settings and the USDT balance, requests an advisory, may close an open position on a
 * micro-flip, filters duplicates and cooldowns, and registers a signal in the static
 * TAdvisorySignalTracker. The tick then runs EvaluateNetGate and either scales into an open
 * position or sizes a fresh order through loss, ML, liquidation and adaptive-allocation steps
 * before mExecuteFutureSafe. RunAsync then re-evaluates tracked signals at the live price. State
 * carried between cycles is _lastAlertKey plus whatever the tracker and bot controller hold.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GallaVia;
using GallaVia.Utility;
using Binance.Net.Enums;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Futures;
using BridaVio.Advisory;
using BridaVio.Futures.Core.Models;
using MeldaNo.Logger;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    /// <summary>
    /// Collaborators are fixed at construction; _lastAlertKey is the only field that changes
    /// afterwards, and it is read and written without locking, so overlapping RunAsync calls on one
    /// instance see each other's key.
    /// </summary>
    public sealed class RenlevexTradingCycleService
    {
        private readonly GallaVia.TBotController _botCtrl;
        private readonly GallaVia.TAdvisoryService _advisorService;
        private readonly TBridaVioLicenseManager _licenseManager;
        /// <summary>
        /// Invoked afresh at each read rather than cached, so a settings change can take effect
        /// between two reads in the same cycle, for example between AutoExecute and UseMlLogic.
        /// ReadAdvisorInputs and RunAsync substitute for a null result; the other reads use the
        /// returned object's members directly.
        /// </summary>
        private readonly Func<BridaVio.Futures.Core.Models.TradingSettings> _settingsProvider;
        /// <summary>
        /// Stamped on every signal the tick registers and passed to the advisory email builder;
        /// blank or whitespace input becomes "unknown".
        /// </summary>
        private readonly String _currentVersion;
        /// <summary>
        /// Key of the last advisory that got past the NO TRADE check, built as
        /// symbol|timeframe|direction|entry rounded to 2|confidence rounded to 1. It starts null,
        /// so the first cycle never matches, and it is stored before the cooldown and gate checks,
        /// so an identical advisory on the next cycle is dropped even if the earlier one was
        /// skipped.
        /// </summary>
        private string _lastAlertKey;
        /// <summary>
        /// Every collaborator is mandatory and a null one throws ArgumentNullException; only the
        /// version string gets a default.
        /// </summary>
        public RenlevexTradingCycleService(
                GallaVia.TBotController botCtrl,
                GallaVia.TAdvisoryService advisorService,
                TBridaVioLicenseManager licenseManager,
                Func<BridaVio.Futures.Core.Models.TradingSettings> settingsProvider,
                String currentVersion)
        {
            _botCtrl = botCtrl ?? throw new ArgumentNullException(nameof(botCtrl));
            _advisorService = advisorService ?? throw new ArgumentNullException(nameof(advisorService));
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
            _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
            _currentVersion = string.IsNullOrWhiteSpace(currentVersion) ? "unknown" : currentVersion;
        }

        /// <summary>
        /// Runs the tick and reports the outcome without the live-price signal evaluation that
        /// RunAsync adds and without returning the balance. NewSignal compares the tracker's signal
        /// count before and after the tick.
        /// </summary>
        public async Task<BridaVio.Futures.Core.Models.TradingCycleResult> RunAsyncOld(CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();

            // Counted before the tick so NewSignal is true only when the count afterwards is
            // strictly larger; an equal or smaller count reports no new signal.
            var before = TAdvisorySignalTracker.mGetAllSignals().Count;

            try
            {
                await AdvisorTickCoreAsync(cancellationToken).ConfigureAwait(false);

                // A cancellation requested after the tick has finished still turns the result into
                // the cancelled one through the catch below.
                cancellationToken.ThrowIfCancellationRequested();

                var after = TAdvisorySignalTracker.mGetAllSignals().Count;
                stopwatch.Stop();

                return new BridaVio.Futures.Core.Models.TradingCycleResult
                {
                    Success = true,
                    NewSignal = after > before,
                    Duration = stopwatch.Elapsed,
                    Message = after > before
                        ? "RENLEVEX futures analysis completed; a new signal was tracked."
                        : "RENLEVEX futures analysis completed."
                };
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation yields Success false with the exception attached, but unlike the
                // general catch it is not logged.
                stopwatch.Stop();

                return new BridaVio.Futures.Core.Models.TradingCycleResult
                {
                    Success = false,
                    NewSignal = false,
                    Duration = stopwatch.Elapsed,
                    Message = "RENLEVEX futures analysis was cancelled.",
                    Error = ex
                };
            }
            catch (Exception ex)
            {
                stopwatch.Stop();

                // Logs the whole exception, stack trace included, while the result message carries
                // only ex.Message.
                TLogger.mLog("[NewUI] Futures cycle failed: " + ex);

                return new BridaVio.Futures.Core.Models.TradingCycleResult
                {
                    Success = false,
                    NewSignal = false,
                    Duration = stopwatch.Elapsed,
                    Message = ex.Message,
                    Error = ex
                };
            }
        }

        /// <summary>
        /// Runs the tick, evaluates tracked signals against the current BTCUSDT price, and folds
        /// everything into a TradingCycleResult. Every exception is caught: cancellation gives the
        /// "cancelled" message, anything else is logged and reported with its message, and in both
        /// cases Success is false and Balance null.
        /// </summary>
        public async Task<BridaVio.Futures.Core.Models.TradingCycleResult> RunAsync(CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            var before = TAdvisorySignalTracker.mGetAllSignals().Count;

            try
            {
                // The value returned is the available USDT balance the tick worked with, re-read
                // from the exchange when an order or a scale-in succeeded.
                var balance = await AdvisorTickCoreAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                var symbol = "BTCUSDT";
                // A null or non-positive price skips evaluation without failing the cycle.
                var currentPrice = await _botCtrl.mCheckPrice(symbol).ConfigureAwait(false);
                if (currentPrice != null && currentPrice.Value > 0m)
                {
                    var settings = _settingsProvider?.Invoke();
                    // Expiry falls back to 24 hours when settings are missing or
                    // SignalExpirationHours is zero or negative; a setting of 6 hands the tracker
                    // TimeSpan.FromHours(6).
                    var expHours = settings != null && settings.SignalExpirationHours > 0
                                   ? settings.SignalExpirationHours : 24;
                    TAdvisorySignalTracker.mEvaluateSignals(symbol, currentPrice.Value, TimeSpan.FromHours(expHours));
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Read after mEvaluateSignals, so NewSignal reflects the net change in count
                // across both the tick and the evaluation.
                var after = TAdvisorySignalTracker.mGetAllSignals().Count;
                stopwatch.Stop();

                return new BridaVio.Futures.Core.Models.TradingCycleResult
                {
                    Success = true,
                    NewSignal = after > before,
                    Duration = stopwatch.Elapsed,
                    Message = after > before
                        ? "RENLEVEX futures analysis completed; a new signal was tracked."
                        : "RENLEVEX futures analysis completed.",
                    Balance = balance,
                };
            }
            catch (OperationCanceledException ex)
            {
                stopwatch.Stop();
                // A failed cycle reports Balance null rather than a stale figure.
                return new BridaVio.Futures.Core.Models.TradingCycleResult
                {
                    Success = false,
                    NewSignal = false,
                    Duration = stopwatch.Elapsed,
                    Message = "RENLEVEX futures analysis was cancelled.",
                    Error = ex,
                    Balance = null,
                };
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                TLogger.mLog("[NewUI] Futures cycle failed: " + ex);
                return new BridaVio.Futures.Core.Models.TradingCycleResult
                {
                    Success = false,
                    NewSignal = false,
                    Duration = stopwatch.Elapsed,
                    Message = ex.Message,
                    Balance = null,
                    Error = ex,
                };
            }
        }

        /// <summary>
        /// Turns current settings into the tick's inputs with defaults: null settings become a new
        /// TradingSettings, a blank timeframe becomes "24h" and a set one is trimmed, and leverage
        /// 15, allocation 15 percent and confidence threshold 80 replace any zero or negative
        /// value. A missing model name becomes "Moderate_A".
        /// </summary>
        private (string Symbol, string TF, decimal CapitalFallback, int Leverage, decimal AllocationPct, decimal ConfThreshold, TAdvisoryModelType ModelType, bool UseTp2, bool UseAdaptiveAllocation) ReadAdvisorInputs()
        {
            var settings = _settingsProvider() ?? new TradingSettings();
            var useTp2 = settings.UseTp2;
            var symbol = "BTCUSDT";
            var tf = string.IsNullOrWhiteSpace(settings.Timeframe) ? "24h" : settings.Timeframe.Trim();
            var leverage = settings.Leverage <= 0 ? 15 : settings.Leverage;
            var allocationPct = settings.AccountBalanceUtilizationPct <= 0 ? 15m : (decimal)settings.AccountBalanceUtilizationPct;
            var confThreshold = settings.ConfidenceThreshold <= 0 ? 80m : (decimal)settings.ConfidenceThreshold;
            // Always 0, which is below the tick's threshold of 10, so the tick replaces it with
            // the exchange balance on every cycle.
            var capitalFallback = 0m;

            // Only the name is passed to TAdvisoryService.mGetModelType; how an unknown name maps
            // is decided there.
            var modelType = GallaVia.TAdvisoryService.mGetModelType(settings.Model ?? "Moderate_A");
            var useAdaptiveAllocation = settings.UseAdaptiveAllocation;

            return (symbol, tf, capitalFallback, leverage, allocationPct, confThreshold, modelType, useTp2, useAdaptiveAllocation);

        }

        /// <summary>
        /// Recomputes TP1 profit in quote currency and TP1 percent from Entry, TakeProfit1 and
        /// BTCToTrade, leaving earlier values untouched when any of those is zero or negative. LONG
        /// entry 100, TP1 103, quantity 2 gives amount 6 and 3 percent; SHORT entry 100, TP1 97,
        /// quantity 2 gives amount 6 and percent -(-3) = 3.
        /// </summary>
        private static void RecomputeTp1AmountAndPct(BridaVio.Advisory.TAdvisoryResult res)
        {
            if (res == null) return;
            if (res.Entry <= 0m || res.TakeProfit1 <= 0m || res.BTCToTrade <= 0m) return;

            // Any recommendation other than LONG, in any letter case, is computed as a short.
            var isLong = string.Equals(res.Recommendation, "LONG", StringComparison.OrdinalIgnoreCase);

            var qty = res.BTCToTrade;
            res.TakeProfit1Amount = isLong
                ? (res.TakeProfit1 - res.Entry) * qty
                : (res.Entry - res.TakeProfit1) * qty;

            decimal pct = (res.TakeProfit1 - res.Entry) / res.Entry * 100m;
            res.TP1Pct = isLong ? pct : -pct;
        }

        /// <summary>
        /// Recomputes the stop-loss amount and percent. Per-unit risk is forced positive, so
        /// StopLossAmount is a positive loss figure and SLPct is negative: LONG entry 100, stop 98,
        /// quantity 2 gives risk 2, amount 4 and SLPct -2. A stop on the wrong side of entry yields
        /// the same positive figures through Math.Abs.
        /// </summary>
        private static void RecomputeSLAmountAndPct(BridaVio.Advisory.TAdvisoryResult res)
        {
            if (res == null) return;
            if (res.Entry <= 0m || res.StopLoss <= 0m || res.BTCToTrade <= 0m) return;

            bool isLong = string.Equals(res.Recommendation, "LONG", StringComparison.OrdinalIgnoreCase);

            var qty = res.BTCToTrade;

            decimal riskPerUnit = isLong
                ? (res.Entry - res.StopLoss)
                : (res.StopLoss - res.Entry);
            if (riskPerUnit < 0m) riskPerUnit = Math.Abs(riskPerUnit);

            res.StopLossAmount = riskPerUnit * qty;

            decimal pct = (riskPerUnit / res.Entry) * 100m;
            res.SLPct = -pct;
        }

        /// <summary>
        /// Performs one tick and returns the USDT balance it worked with. Stages run in a fixed
        /// order, each able to return early: inputs and balance, advisory, micro-flip handling of
        /// an open position, NO TRADE and duplicate checks, cooldown filtering, signal
        /// registration, re-entry flags, post-close cooldown, stop-loss layers, net gate, then
        /// execution and alerting. Each path after the signal is registered reaches a
        /// TAdvisorySignalTracker.mSaveToDisk call.
        /// </summary>
        private async Task<decimal> AdvisorTickCoreAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // === Phase B – read inputs from settings ===
            var (symbol, tf, balanceUsd, leverage, allocationPct, confThreshold, modelType, useTp2, useAdaptiveAllocation) = ReadAdvisorInputs();

            // ReadAdvisorInputs always supplies 0 here, so the available futures USDT balance is
            // fetched every tick.
            if (balanceUsd <= 10) {
                var balanceAlloc = await _botCtrl.mGetFutureUsdtBalance();
                balanceUsd = balanceAlloc.Available;
            }

            // With balance 1000, leverage 15 and allocation 15: btcUSD 150, notional 15000,
            // gateNotional 2250. The gate* values feed only the email and are replaced once the
            // adaptive allocation step has run.
            decimal btcUSD = balanceUsd * (allocationPct / 100m);
            decimal notional = balanceUsd * leverage;
            decimal gateNotional = notional * (allocationPct / 100m);
            decimal gatePercTrade = allocationPct;
            decimal gateUSD = btcUSD;

            var noBalanceMode = false;
            // A zero balance gives zero notional; the advisory is then sized on 100 × leverage
            // (1500 at leverage 15) so it can still be produced, and noBalanceMode later stops
            // automatic execution.
            if (notional == 0)
            {
                notional = 100 * leverage;
                noBalanceMode = true;
            }

            // The advisory is always requested with isSimulationMode true; notional goes in as
            // btcQuantity and the allocation percent as btcPercent, and any order sizing
            // downstream starts from the BTCToTrade it returns.
            var res = await _advisorService.mGenerateAdvisory(
                    symbol: symbol,
                    timeframePreset: tf,
                    btcQuantity: notional,
                    btcPercent: allocationPct, // show %
                    modelType: modelType,
                    isSimulationMode: true,
                    UseTp2: useTp2,
                    lvg: leverage,
                    useQuiteVol: false
                );

            // A null advisory skips everything below and the tick returns the balance as fetched.
            if (res != null)
            {
                var position = await _botCtrl.mGetFirstOpenPosition(symbol);
                if (position != null && Math.Abs(position.PositionAmt) > 0m)
                {
                    string vreason = "";
                    bool mIsLong = false;

                    // Direction of the open position: a Short-side position whose liquidation
                    // price lies below its entry is treated as long, any other Short-side position
                    // as short, and otherwise the position counts as long only when its side is
                    // Long.
                    if (position.PositionSide == PositionSide.Short)
                    {
                        if (position.LiquidationPrice < position.EntryPrice)
                        {
                            mIsLong = true;
                        }
                        else
                        {
                            mIsLong = false;
                        }
                    }
                    else
                    {
                        mIsLong = position.PositionSide == PositionSide.Long;
                    }


                    // The soft stop comes from the last executed open signal for this symbol and
                    // timeframe when it holds one above zero; otherwise it sits 1.2 ATR beyond the
                    // position's entry, e.g. entry 60000 and ATR 500 give 59400 for a long and
                    // 60600 for a short.
                    var activeSignalForSoftSl = TAdvisorySignalTracker.GetLastExecutedOpenSignal(symbol, tf);
                    decimal softSlForFlip = activeSignalForSoftSl != null && activeSignalForSoftSl.SoftStopLoss > 0m
                        ? activeSignalForSoftSl.SoftStopLoss
                        : (mIsLong
                            ? position.EntryPrice - 1.2m * res.Atr
                            : position.EntryPrice + 1.2m * res.Atr);

                    // mExitMicroFlip fires only when the advisory points the other way; the tick
                    // then carries on with the same advisory, which may go on to open the opposite
                    // side.
                    if (mExitMicroFlip(res, mIsLong, position, softSlForFlip, out vreason))
                    {
                        // The position is closed only when AllowMicroFlip is on; with it off the
                        // event is still written to the micro-exit log, the rationale and the
                        // logger, but no order is sent.
                        if(_settingsProvider().AllowMicroFlip) {
                            res.Rationale.Add(
                                    $"MicroFlip detected: {symbol} {(mIsLong ? "LONG" : "SHORT")} closed early. {vreason}"
                                );

                            await _botCtrl.mCloseOnlyPositionAsync(symbol, mIsLong);

                            TAdvisorySignalTracker.mSaveMicroExits($"[MICRO_FLIP_EXIT] {symbol} {(mIsLong ? "LONG" : "SHORT")} closed early. {vreason}");
                            TLogger.mLog($"[MICRO_FLIP_EXIT] {symbol} {(mIsLong ? "LONG" : "SHORT")} closed early. {vreason}");
                        } else {
                            res.Rationale.Add(
                                    $"MicroFlip detected: {symbol} {(mIsLong ? "LONG" : "SHORT")} should closed early because Micro Flip is disable. {vreason}"
                                );
                            TAdvisorySignalTracker.mSaveMicroExits($"[MICRO_FLIP_EXIT] {symbol} {(mIsLong ? "LONG" : "SHORT")} NOT closed because Micro Flip is disable. {vreason}");
                            TLogger.mLog($"[MICRO_FLIP_EXIT] {symbol} {(mIsLong ? "LONG" : "SHORT")} not closed early because Micro Flip is disable. {vreason}");
                        }

                        vreason = null;
                    }
                }

                var confThr = confThreshold > 0 ? confThreshold : 80m;

                // A null recommendation counts as NO TRADE. This return comes after the micro-flip
                // step, which needs LONG or SHORT and therefore never acts on a NO TRADE advisory.
                var recNorm = (res.Recommendation ?? "NO TRADE").Trim().ToUpperInvariant();
                if (recNorm == "NO TRADE")
                    return balanceUsd;

                var entry = res.Entry;
                decimal confTotal = res.Confidence;
                // With NO TRADE already returned, actionable here comes down to confidence above
                // zero. clearCandidate also needs confidence at or above the threshold, e.g. 82
                // against 80 qualifies and 79 does not; only clear candidates reach the gate, the
                // post-close cooldown and execution.
                var actionableSignal = (confTotal > 0) && !string.Equals(recNorm, "NO TRADE", StringComparison.OrdinalIgnoreCase);
                var clearCandidate = actionableSignal && confTotal >= confThr;

                // For example "BTCUSDT|24h|LONG|60123.46|82.0". An exact ordinal match with the
                // previous cycle's key stops the tick before anything is registered.
                string alertKey = $"{symbol}|{tf}|{recNorm}|{Math.Round(entry, 2)}|{Math.Round(confTotal, 1)}";
                if (string.Equals(alertKey, _lastAlertKey, StringComparison.Ordinal))
                    return balanceUsd;
                // Stored before the later skips, so an advisory dropped by a cooldown below still
                // blocks its identical successor.
                _lastAlertKey = alertKey;


                // Minimum age of the last executed signal in the same direction: 5 minutes, or 45
                // minutes on the 24h timeframe.
                TimeSpan cooldown = TimeSpan.FromMinutes(5);
                if (tf.Equals("24h", StringComparison.OrdinalIgnoreCase)) cooldown = TimeSpan.FromMinutes(45);

                // Minimum price move in percent, never below 0.30: entry 60000 with ATR 1200 gives
                // atrPct 2 and minDeltaPct 0.5; with ATR missing atrPct defaults to 0.30 and the
                // minimum stays 0.30.
                decimal atrPct = res.Entry > 0m && res.Atr > 0m ? (res.Atr / res.Entry * 100m) : 0.30m;
                decimal minDeltaPct = Math.Max(0.30m, 0.25m * atrPct);
                int deltaConf = 5;

                var skipAlert = false;
                // Looked up by the advisory's own Symbol and RegimeTimeframe plus the normalized
                // direction, not by the tick's symbol and tf.
                var last = TAdvisorySignalTracker.GetLastSignal(res.Symbol, res.RegimeTimeframe, recNorm);
                bool existingIsExecuted = last != null && last.ExecutedOnBinance;
                // A clear candidate whose predecessor was below the threshold bypasses both the
                // cooldown and the move checks; otherwise only executed predecessors are checked,
                // so a non-executed predecessor never causes a skip here.
                if (last != null && clearCandidate && last.Confidence < confThr)
                {
                    skipAlert = false;
                }
                else if (existingIsExecuted)
                {
                    // Inside the cooldown the advisory is skipped; after it, a skip still happens
                    // when price moved less than minDeltaPct and confidence changed by at most 5.
                    // Last entry 60000 and new 60120 give 0.2 percent, under 0.30, and confidence
                    // 81 against 83 differs by 2, so the advisory is skipped.
                    TimeSpan since = DateTime.UtcNow - last.CreatedAt;
                    if (since < cooldown)
                    {
                        skipAlert = true;
                        res.Rationale.Add($"Skipped: last {recNorm} signal {since.TotalMinutes:F1} minutes ago (min {cooldown.TotalMinutes:F1}).");
                    }
                    else
                    {
                        // A last entry of zero leaves priceDelta at 0, so only a confidence change
                        // above 5 lets such an advisory through.
                        decimal priceDelta = 0m;
                        if (last.Entry > 0m)
                            priceDelta = Math.Abs((res.Entry - last.Entry) / last.Entry) * 100m;

                        int confDelta = Math.Abs(res.Confidence - last.Confidence);

                        if (priceDelta < minDeltaPct && confDelta <= deltaConf)
                        {
                            skipAlert = true;
                            res.Rationale.Add($"Skipped: insufficient move since last {recNorm} signal (ΔPrice={priceDelta:F2}% < {minDeltaPct:F2}%).");
                        }
                    }
                }

                TimeSpan remaining=TimeSpan.Zero;
                // A separate registry cooldown per symbol and timeframe; remaining is filled by
                // reference and only logged.
                if (GallaVia.TTradeCooldownRegistry.mIsInCooldown(symbol, tf, ref remaining))
                {
                    MeldaNo.Logger.TLogger.mLog($"Skipped : Cooldown active {symbol} {tf}. Remaining {remaining.TotalMinutes:F0}m");
                    skipAlert = true;
                }

                // Skipped advisories return before mRegisterSignal, so they are never tracked and
                // the rationale lines added above stay only on this advisory object.
                if (skipAlert)
                    return balanceUsd;

                if (!actionableSignal)
                {
                    return balanceUsd;
                }

                var automatic = _settingsProvider().AutoExecute;

                // From here the signal exists in the tracker; a null result ends the tick without
                // further action.
                var sig = TAdvisorySignalTracker.mRegisterSignal(res);
                if (sig == null) return balanceUsd;

                sig.Version = _currentVersion;
                sig.Symbol = symbol;
                sig.Timeframe = tf;
                sig.Direction = recNorm;
                sig.Confidence = (int)Math.Round(confTotal);
                // AutoOpenExecuted starts equal to AutoExecute and is cleared by each blocking
                // path below; ExecutedOnBinance starts false and is set only by a successful order
                // or scale-in.
                sig.AutoOpenExecuted = automatic;
                sig.ExecutedOnBinance = false;
                sig.ExecutionSkippedReason = null;

                bool isReEntry = false;
                bool postWinExhaustion = false;

                // Re-entry needs a closed reference signal in the same direction, within 0.60 ATR
                // of the new entry and closed under 90 minutes ago. Reference entry 60000, new
                // entry 60200 and ATR 500 give 0.40 ATR, so a same-direction close 30 minutes
                // earlier marks a re-entry. No reference, a zero reference entry or zero ATR leave
                // both flags false.
                var refSignal = TAdvisorySignalTracker.GetReferenceForReEntry(symbol, tf);
                if (refSignal != null && refSignal.Entry > 0m && res.Atr > 0m)
                {
                    if (refSignal.ClosedAt != null)
                    {
                        bool sameDirection =
                            string.Equals(refSignal.Direction, recNorm, StringComparison.OrdinalIgnoreCase);

                        decimal distATR = Math.Abs(res.Entry - refSignal.Entry) / res.Atr;

                        var closedAgo = DateTime.UtcNow - refSignal.ClosedAt.Value;

                        if (sameDirection && distATR < 0.60m && closedAgo < TimeSpan.FromMinutes(90))
                        {
                            isReEntry = true;
                        }

                        // Post-win exhaustion is a re-entry whose reference closed as a Win.
                        if (isReEntry && refSignal.Outcome == TAdvisorySignalOutcome.Win && closedAgo < TimeSpan.FromMinutes(120)) {
                            postWinExhaustion = true;
                        }
                    }
                }
                // Stored on the advisory because PrepareStopLossLayers reads PostWinExhaustion and
                // the gate receives both flags.
                res.IsReEntry = isReEntry;
                res.PostWinExhaustion = postWinExhaustion;

                // A clear candidate in the same direction as a signal closed under 5 minutes ago
                // stops here, after registration: the signal keeps ExecutionSkippedReason
                // "CooldownAfterClose", is saved, and never gets a gate evaluation. An
                // opposite-direction close inside the window only adds a note.
                if (clearCandidate)
                {
                    var postCloseCooldown = TimeSpan.FromMinutes(5);

                    var lastClosed = TAdvisorySignalTracker.GetLastClosedSignal(symbol, tf);
                    if (lastClosed != null && lastClosed.ClosedAt.HasValue)
                    {
                        var sinceClosed = DateTime.UtcNow - lastClosed.ClosedAt.Value;
                        bool sameDir = string.Equals(
                            lastClosed.Direction, recNorm, StringComparison.OrdinalIgnoreCase);

                        if (sameDir && sinceClosed < postCloseCooldown)
                        {
                            var remainClose = postCloseCooldown - sinceClosed;
                            res.Rationale.Add(
                                $"Skipped: cooldown after last closed {recNorm} signal. Remaining {remainClose:mm\\:ss}."
                            );

                            sig.ExecutionSkippedReason = "CooldownAfterClose";
                            TAdvisorySignalTracker.mSaveToDisk();

                            return balanceUsd;
                        }
                        else if (!sameDir && sinceClosed < postCloseCooldown)
                        {
                            res.Rationale.Add(
                                $"Cooldown active but direction flipped ({lastClosed.Direction}→{recNorm}) — allowing."
                            );
                        }
                    }
                }

                // Snapshots sizing before later steps change it. BTCToTrade 0.05 at entry 60000
                // gives BaseNominal 3000 and, at leverage 15, BaseMarginUse 200; ReadAdvisorInputs
                // keeps leverage positive, so the division is never by zero.
                res.Leverage = (decimal)leverage;
                res.BaseTakeProfit1Amount = res.TakeProfit1Amount;
                res.BaseTradeCostEstimate = res.TradeCostEstimate;
                res.BaseTakeProfit1 = res.TakeProfit1;

                res.BaseQty = res.BTCToTrade;
                res.BaseTP1Pct = res.TP1Pct;
                res.BaseNominal = res.BTCToTrade * res.Entry;
                res.BaseMarginUse = res.BaseNominal / res.Leverage;

                // Must run before the copy below and before the liquidation steps, which read
                // HardStopLoss from the advisory.
                PrepareStopLossLayers(res, recNorm);

                sig.StrategyStopLoss = res.StrategyStopLoss;
                sig.SoftStopLoss = res.SoftStopLoss;
                sig.HardStopLoss = res.HardStopLoss;

                TLogger.mLog($"[{DateTime.Now:HH:mm:ss}] Advisory {symbol} {tf} – {recNorm} @ {entry} (Conf {confTotal:0.#}%)");

                // === NET GATE (evaluate using AnalyzeVolatility output; no re-calcs) ===
                NetGate gate = null; // << ÚNICO gate, accesible para ejecución

                // Only clear candidates are gated; the floors of 0.45 net risk/reward and 0.20
                // percent TP1 are fixed at this call.
                if (clearCandidate)
                {
                    gate = EvaluateNetGate(
                        res,
                        confThr,
                        highVol: res.HighVol,
                        vwapShock: res.VWAPShock,
                        rrNetMin: 0.45m,
                        tp1FloorPct: 0.20m,
                        isReEntry,
                        postWinExhaustion
                    );

                    res.GatePass = gate.Ok;
                    res.GateReason = gate.Reason;

                    // Copies the gate's net metrics and quality onto the signal, including zeros
                    // when the gate rejected before filling them.
                    UpdateSignalFromGate(sig, gate);

                    sig.GatePass = gate.Ok;
                    sig.GateReason = gate.Reason;
                    sig.GateEvaluated = true;

                    if (!string.IsNullOrWhiteSpace(gate.Detail))
                    {
                        res.Rationale.Add(gate.Detail);
                    }

                    if (!gate.Ok)
                    {
                        res.Rationale.Add(gate.Reason);
                    }

                    TAdvisorySignalTracker.mSaveToDisk();
                }
                else
                {
                    // Below-threshold signals are tracked with GatePass false and this reason, and
                    // GateEvaluated false tells them apart from gate rejections.
                    sig.GateEvaluated = false;
                    sig.GateReason = "Not evaluated (tracked-only / below actionable threshold).";
                    sig.GatePass = false;
                    TAdvisorySignalTracker.mSaveToDisk();
                }

                var isLong = recNorm == "LONG";

                TFuturesExecResult executionResultEarlyCheck = null;

                // Execution is attempted only for clear candidates in AutoExecute mode. Branches
                // are tried in order: no-balance mode blocks, any open position on the symbol goes
                // to scale-in (which checks the gate itself), a missing or failed gate blocks, and
                // only then is a fresh order sized and sent.
                if (clearCandidate && automatic)
                {
                    if (noBalanceMode)
                    {
                        res.Rationale.Add("Skipped execution: btcUsd auto-filled (no balance mode).");
                        sig.ExecutionSkippedReason = "NoBalanceMode";
                        sig.AutoOpenExecuted = false;
                    }
                    else if (await _botCtrl.mHasOpenPositions(symbol))
                    {
                        // A null return means TryScaleInExistingPositionAsync declined and has
                        // already written its reason onto the signal; a non-null unsuccessful
                        // result is an order attempt that failed.
                        var scaleInRes = await TryScaleInExistingPositionAsync(symbol, tf, res, sig, gate, leverage);
                        executionResultEarlyCheck = scaleInRes;

                        if (scaleInRes != null && scaleInRes.Success)
                        {
                            sig.OrderId = scaleInRes.OrderId;
                            sig.AutoOpenExecuted = true;
                            sig.ExecutedOnBinance = true;
                            sig.ExecutionSkippedReason = null;
                            res.Rationale.Add("Scale-in executed successfully.");
                        }
                        else if (scaleInRes != null)
                        {
                            sig.AutoOpenExecuted = false;
                            sig.ExecutedOnBinance = false;
                            sig.ExecutionSkippedReason = string.IsNullOrWhiteSpace(scaleInRes.Message)
                                ? "ScaleInFailed" : scaleInRes.Message;
                            res.Rationale.Add($"Scale-in not executed: {sig.ExecutionSkippedReason}");
                        }
                        else
                        {
                            // Keeps the specific reason set by the scale-in guard and falls back
                            // to "ScaleInSkipped" only when none was written.
                            sig.AutoOpenExecuted = false;
                            sig.ExecutedOnBinance = false;
                            if (string.IsNullOrWhiteSpace(sig.ExecutionSkippedReason))
                                sig.ExecutionSkippedReason = "ScaleInSkipped";
                            res.Rationale.Add($"Scale-in skipped: {sig.ExecutionSkippedReason}");
                        }

                        TAdvisorySignalTracker.mSaveToDisk();
                    }
                    else if (gate == null)
                    {
                        res.Rationale.Add("Execution blocked: gate not computed.");
                        sig.ExecutionSkippedReason = "GateMissing";
                        sig.AutoOpenExecuted = false;
                    }
                    else if (!gate.Ok)
                    {
                        res.Rationale.Add("Execution blocked: gate failed.");
                        sig.ExecutionSkippedReason = "GateFailed";
                        sig.AutoOpenExecuted = false;
                    }
                    else
                    {
                        // === LOSSENGINE HOOK v2080 (WinEngine-style Snapshot v1 + RuntimeCut v1) ===

                        float winProb = 0f;

                        // The three multipliers start neutral at 1.00; winProb starts at 0, which
                        // is what the ML filter sees if the ML step never assigns it.
                        decimal qtyMul = 1.00m;
                        decimal mlQtyMul = 1.00m;
                        decimal liqQtyMul = 1.00m;

                        decimal lossLikelihood = 0m;
                        decimal lossThresholdUsed = 0.60m;

                        // candidateAllocationPct is filled below with the stop distance in ATR
                        // units for the loss engine; adaptiveAllocationPct and adaptivePreRiskQty
                        // start at the base allocation and quantity and stay there if the adaptive
                        // step fails.
                        decimal candidateAllocationPct = 0m;
                        decimal adaptiveAllocationPct = allocationPct;
                        decimal adaptivePreRiskQty = res.BaseQty;

                        try
                        {
                            // Without a loss engine on the controller's FuturesTracker the step is
                            // neutral: the signal's loss fields are cleared and a note is added.
                            if (res != null && res.Recommendation != "NO TRADE" && _botCtrl?.FuturesTracker?.lossEngine != null)
                            {
                                // Stop distance in ATR: entry 60000, stop 59000, ATR 500 give 2.0;
                                // if any input is zero it stays 0.
                                if (res.Atr > 0m && res.Entry > 0m && res.StopLoss > 0m)
                                    candidateAllocationPct = Math.Abs(res.Entry - res.StopLoss) / res.Atr;

                                decimal eVNet_m = res.ExpectedValueNet;
                                decimal tradeCostEstimate_m = res.TradeCostEstimate;

                                // lossLikelihood and lossThresholdUsed taken from this result feed
                                // the adaptive allocation step and the risk summary.
                                var ll_m = _botCtrl.FuturesTracker.lossEngine.mComputeLossLikelihood(
                                    eVNet_m,
                                    tradeCostEstimate_m,
                                    candidateAllocationPct);

                                lossLikelihood = ll_m.LossLikelihood;
                                lossThresholdUsed = ll_m.ThresholdUsed;

                                var dir_m = (recNorm == "LONG") ? TDirection.LONG : TDirection.SHORT;

                                GallaVia.TRiskOverrides ov = _botCtrl.FuturesTracker.lossEngine.mComputeOverrides(
                                    entry: res.Entry,
                                    tp1: res.TakeProfit1,
                                    direction: dir_m,
                                    lossLikelihood: ll_m.LossLikelihood,
                                    confidence: (decimal)res.Confidence
                                );

                                // 1) Decide si aplica corte (policy del motor)
                                if (ov.EnableSizeCut)
                                {
                                    // 2) TP override (SOLO si cambia)
                                    if (ov.NewTP1 > 0m && ov.NewTP1 != res.TakeProfit1)
                                    {
                                        // TP1 is replaced only when the engine enables a size cut
                                        // and offers a positive, different price; TP1 amount and
                                        // percent are then recomputed for the unchanged quantity
                                        // and the signal's TP1 is synced.
                                        res.TakeProfit1 = ov.NewTP1;

                                        // SIEMPRE recalcular amounts/pcts del TP1 después de overridear TP1
                                        RecomputeTp1AmountAndPct(res);

                                        // Y refrescar tracker si existe (para que el DTO muestre el TP1 final)
                                        if (sig != null)
                                        {
                                            sig.TakeProfit1 = res.TakeProfit1;
                                        }
                                    }

                                    // 3) Multiplicador de qty
                                    if (ov.QtyMultiplier > 0m)
                                    {
                                        // A non-positive multiplier from the engine leaves qtyMul
                                        // at 1.00.
                                        qtyMul = ov.QtyMultiplier;
                                    }

                                    // 4) Snapshot v1: fields del tracker (NO bloqueante)
                                    if (sig != null)
                                    {
                                        sig.LossLikelihood = ll_m.LossLikelihood;
                                        sig.LossEngineEnableRuntimeCut = true;
                                        sig.LossEngineAdverseTriggerPoints = ov.AdverseTriggerPoints;
                                        sig.LossEngineCutQtyPct = ov.CutQtyPct;
                                    }
                                }
                                else
                                {
                                    // Snapshot v1: mantiene ll incluso si no hay corte (debug/telemetría)
                                    if (sig != null)
                                    {
                                        sig.LossLikelihood = ll_m.LossLikelihood;
                                        sig.LossEngineEnableRuntimeCut = false;
                                    }
                                }

                                // qtyMul shows the engine's multiplier only when a size cut was
                                // enabled; otherwise it is still 1.00.
                                res.Rationale.Add(
                                    $"LossEngine: LL={ll_m.LossLikelihood:0.00}, Thr={ll_m.ThresholdUsed:0.00}, " +
                                    $"HighRisk={ll_m.IsHighRisk}, Enabled={ov.EnableSizeCut}, QtyMult={qtyMul:0.00}."
                                );
                            }
                            else
                            {
                                // Snapshot v1: asegura flags/fields limpios si el engine no está disponible
                                if (sig != null)
                                {
                                    sig.LossLikelihood = 0m;
                                    sig.LossEngineEnableRuntimeCut = false;
                                }

                                res.Rationale.Add("LossEngine: not available -> neutral.");
                            }
                        }
                        catch (Exception exLL)
                        {
                            res?.Rationale.Add($"LossEngine error (ignored): {exLL.Message}");

                            // Snapshot v1: asegura flags/fields limpios ante errores
                            if (sig != null)
                            {
                                sig.LossLikelihood = 0m;
                                sig.LossEngineEnableRuntimeCut = false;
                            }

                            // Any loss-engine exception resets the quantity multiplier and clears
                            // the signal's loss fields; lossLikelihood and lossThresholdUsed keep
                            // whatever was assigned before the throw.
                            qtyMul = 1.00m;
                        }
                        // === LOSSENGINE HOOK v2080 END ===

                        // === NEW V2 (ML): WIN RISK AS PENALTY MULTIPLIER (NO HARD BLOCK) ===
                        try
                        {
                            // Runs whether or not UseMlLogic is on, so winProb is filled either
                            // way and later drives the ML filter and the adaptive allocation. A
                            // missing FuturesTracker or WinEngine throws inside this try and lands
                            // in the catch below, which leaves winProb at 0.
                            mlQtyMul = _botCtrl.FuturesTracker.WinEngine.nGetMLRiskMultiplier(sig, ref winProb);

                            // With UseMlLogic on, the ML multiplier is capped at 1.00,
                            // cross-checked against a momentum-quality proxy and, above 0.97 win
                            // probability, capped at 0.88; with it off the multiplier is reset to
                            // 1.00.
                            if (_settingsProvider().UseMlLogic)
                            {
                            // Safety clamp (nunca sube tamaño por ML)
                            mlQtyMul = Math.Min(1.00m, mlQtyMul);

                            // MQ PROXY: gap-based predictor
                            decimal mqScoreRsiGap = TMomentumQuality.ComputeScoreRsiGap(
                                res.RawScore, res.Rsi, recNorm);
                            int gapPenalty = TMomentumQuality.ComputeGapPenalty(mqScoreRsiGap);
                            // mqProxy is 1 plus 0.0125 per gap-penalty point, clamped to
                            // 0.85–1.05; a penalty of -8 gives 0.90.
                            decimal mqProxy = 1.00m + (gapPenalty * 0.0125m);
                            mqProxy = Math.Max(0.85m, Math.Min(1.05m, mqProxy));

                            if (winProb > 0.93f && mqProxy < 0.93m)
                            {
                                // Applies only when win probability exceeds 0.93 and the proxy is
                                // below 0.93. With mqProxy 0.90 the penalty is 0.65 + 0.05 × 1.5 =
                                // 0.725, so a multiplier of 1.00 becomes 0.725.
                                decimal mlPenalty = 0.65m + ((mqProxy - 0.85m) * 1.5m);
                                mlPenalty = Math.Max(0.60m, Math.Min(0.85m, mlPenalty));
                                mlQtyMul *= mlPenalty;

                                res?.Rationale.Add(
                                    $"ML-MQ cross-check: pWin={winProb:F2}, scoreRsiGap={mqScoreRsiGap:F1}, " +
                                    $"mqProxy={mqProxy:F3} → mlPenalty={mlPenalty:F2}, mlQtyMult={mlQtyMul:F2}."
                                );
                            }
                            else if (winProb > 0.85f && mqProxy >= 0.98m)
                            {
                                res?.Rationale.Add(
                                    $"ML-MQ confirmed: pWin={winProb:F2}, mqProxy={mqProxy:F3}. No penalty."
                                );
                            }
                            else
                            {
                                res?.Rationale.Add(
                                    $"ML-MQ neutral: pWin={winProb:F2}, mqProxy={mqProxy:F3}. Standard ML sizing."
                                );
                            }

                            // Very high win probabilities cut size: at pWin 0.98 a multiplier of
                            // 1.00 drops to 0.88, while 0.725 stays as it is.
                            if (winProb > 0.97f)
                            {
                                var mlUncapped = mlQtyMul;
                                mlQtyMul = Math.Min(mlQtyMul, 0.88m);

                                if (mlUncapped != mlQtyMul)
                                {
                                    res?.Rationale.Add(
                                        $"ML overconfidence cap: pWin={winProb:F2} > 0.97. " +
                                        $"Qty capped {mlUncapped:F2} → {mlQtyMul:F2}."
                                    );
                                }
                            }
                            } // end UseMlLogic
                            else
                            {
                                // UseMlLogic OFF: ML no ajusta tamaño
                                mlQtyMul = 1.00m;
                            }

                            // Stores the probability and the resulting ML multiplier on the
                            // signal.
                            if (sig != null)
                            {
                                sig.WinLikeLihood = (decimal)winProb;
                                sig.WinRiskAdjustment = mlQtyMul;
                            }
                        }
                        catch (Exception exML)
                        {
                            res?.Rationale.Add($"ML sizing error (ignored): {exML.Message}");
                            // An ML error makes winProb 0; with UseMlLogic on and a positive
                            // minimum acceptance probability, the ML filter further down then
                            // blocks the order.
                            mlQtyMul = 1.00m;
                            winProb = 0f;
                        }

                        // === NEW V2: LIQUIDATION QTY MULTIPLIER ===
                        try
                        {
                            // The hard stop is preferred when set, since it is the stop
                            // mExecuteFutureSafe sends with the order.
                            var slForLiqMul = (res.HardStopLoss > 0m) ? res.HardStopLoss : res.StopLoss;

                            // The result is clamped to 0.10–1.00 right after this call; an
                            // exception leaves it at 1.00.
                            liqQtyMul = _botCtrl.FuturesTracker.mGetLiquidationQtyMultiplier(
                                entry: res.Entry,
                                slFinal: slForLiqMul,
                                liqPrice: res.Liquidation,
                                atr: res.Atr
                            );

                            // Safety clamp (defensivo)
                            liqQtyMul = Math.Min(1.00m, Math.Max(0.10m, liqQtyMul));
                        }
                        catch (Exception exML)
                        {
                            res?.Rationale.Add($"Liquidation qty multiplier error (ignored): {exML.Message}");
                            liqQtyMul = 1.00m;
                        }
                        // === LIQUIDATION QTY MULTIPLIER END ===

                        // === NEW V2: LIQUIDATION SAFETY GUARD (PATH A) ===
                        bool allowExecutionLiq = true;

                        try
                        {
                            // When the stop is unsafe against the liquidation price at ratio 0.15,
                            // the hard stop is moved, synced to the signal and checked against ATR
                            // and width limits; if that check fails the recommendation becomes NO
                            // TRADE and execution is disallowed. The second safety check only adds
                            // to the rationale and does not change the decision.
                            var slForLiq = (res.HardStopLoss > 0m) ? res.HardStopLoss : res.StopLoss;

                            var liqRes = _botCtrl.FuturesTracker.mCheckLiquidationSafety(
                                entry: res.Entry,
                                sl: slForLiq,
                                liqPrice: res.Liquidation,
                                0.15m
                            );

                            bool isWideSL = false;

                            if (!liqRes.IsSafe)
                            {
                                res.Rationale.Add($"LiquidationGuard: BLOCKED — SL/Liq={liqRes.SlToLiqRatio:0.00}");

                                // Ajustar SL fuera del “muro de liquidación”
                                res.HardStopLoss = _botCtrl.FuturesTracker.mComputeSafeStopLoss(
                                    entry: res.Entry,
                                    liqPrice: res.Liquidation,
                                    safetyRatio: 0.15m,
                                    isLong: res.Recommendation
                                );

                                if (sig != null) sig.HardStopLoss = res.HardStopLoss;
                                slForLiq = res.HardStopLoss;

                                res.Rationale.Add(
                                    $"LiquidationGuard: HardSL adjusted to {res.HardStopLoss:F2}"
                                );

                                // Validar SL forzado según ATR + anti-wide
                                var slValid = _botCtrl.FuturesTracker.mIsExecutionSlValid(
                                    entry: res.Entry,
                                    sl: slForLiq,
                                    atr: res.Atr,
                                    isLong: res.Recommendation,
                                    slIsWide: ref isWideSL,
                                    minATRRatio: 0.30m,
                                    maxPctRatio: 8.00m
                                );

                                // Setting NO TRADE changes the advisory object that is mirrored
                                // and emailed, while allowExecutionLiq false is what blocks the
                                // order further down.
                                if (!slValid)
                                {
                                    // Cancelar trade → no enviar orden a Binance
                                    res.Recommendation = "NO TRADE";
                                    res.Rationale.Add("LiquidationGuard: Liquidation constraint");

                                    allowExecutionLiq = false;
                                }

                                // === FINAL LIQUIDATION SAFETY CHECK (CHECKPOINT) ===

                                var liqChk = _botCtrl.FuturesTracker.mCheckLiquidationSafety(
                                    entry: res.Entry,
                                    sl: slForLiq,
                                    liqPrice: res.Liquidation,
                                    0.15m
                                );

                                res.Rationale.Add($"LiquidationGuard: SafeAfterAdjust={liqChk.IsSafe}, WideWarning={isWideSL}, AllowExecutionLiq={allowExecutionLiq}");
                            }
                        }
                        catch (Exception exLiq)
                        {
                            // An exception in the guard leaves allowExecutionLiq true, so
                            // execution stays possible.
                            res?.Rationale.Add($"Liquidation safety check error (ignored): {exLiq.Message}");
                        }
                        // === LIQUIDATION SAFETY GUARD END ===

                        // === ADAPTIVE CAPITAL ALLOCATION ENGINE ===
                        try
                        {
                            // Combines confidence, net EV and risk/reward, loss likelihood, ML win
                            // probability, VWAP shock, re-entry, post-win and liquidation flags
                            // into a final allocation percent; useAdaptiveAllocation is passed
                            // through, so the engine decides what happens when it is off.
                            var capitalResult = TAdaptiveAllocationEngine.Evaluate(
                                useAdaptiveAllocation: useAdaptiveAllocation,
                                baseAllocationPct: allocationPct,
                                confidence: res.Confidence,
                                evNet: res.ExpectedValueNet,
                                rrNet: res.RiskRewardRatioNet,
                                lossLikelihood: lossLikelihood,
                                lossThresholdUsed: lossThresholdUsed,
                                pWinMl: (decimal)winProb,
                                vwapShock: res.VWAPShock,
                                isReEntry: isReEntry,
                                postWinExhaustion: postWinExhaustion,
                                allowExecutionLiq: allowExecutionLiq,
                                capitalFirstMode: false
                            );

                            adaptiveAllocationPct = capitalResult.FinalAllocationPct;

                            // The email figures now follow the adaptive percent: balance 1000,
                            // adaptive 10 percent and notional 15000 give gateUSD 100 and
                            // gateNotional 1500.
                            gatePercTrade = adaptiveAllocationPct;
                            gateUSD = balanceUsd * (gatePercTrade / 100m);
                            gateNotional = notional * (gatePercTrade / 100m);

                            decimal allocationRatio =
                                allocationPct > 0m
                                    ? adaptiveAllocationPct / allocationPct
                                    : 1m;

                            // Quantity scales by adaptive over base allocation: base 15, adaptive
                            // 10 and BaseQty 0.06 give ratio 0.667 and 0.04. A zero base keeps the
                            // ratio at 1, though ReadAdvisorInputs already replaces zero with 15.
                            adaptivePreRiskQty = res.BaseQty * allocationRatio;

                            res.AdaptiveAllocationPct = adaptiveAllocationPct;
                            res.AdaptiveAllocationCandidatePct = capitalResult.CandidateAllocationPct;
                            res.AdaptiveAllocationCapPct = capitalResult.MaxAllowedAllocationPct;
                            res.AdaptiveCapitalScore = capitalResult.CapitalScore;
                            res.AdaptiveAllocationTier = capitalResult.Tier.ToString();
                            res.AdaptivePreRiskQty = adaptivePreRiskQty;

                            if (sig != null)
                            {
                                sig.AdaptiveAllocationPct = adaptiveAllocationPct;
                                sig.AdaptiveAllocationCandidatePct = capitalResult.CandidateAllocationPct;
                                sig.AdaptiveAllocationCapPct = capitalResult.MaxAllowedAllocationPct;
                                sig.AdaptiveCapitalScore = capitalResult.CapitalScore;
                                sig.AdaptiveAllocationTier = capitalResult.Tier.ToString();
                                sig.AdaptivePreRiskQty = adaptivePreRiskQty;
                            }

                            res.Rationale.Add($"ADAPTIVE CAPITAL :: {capitalResult.Summary}");

                            foreach (var reason in capitalResult.Reasons)
                            {
                                res.Rationale.Add($"  Capital → {reason}");
                            }

                            res.Rationale.Add(
                                $"Adaptive Qty :: " +
                                $"BaseQty={res.BaseQty:F8} @ {allocationPct:F1}% → " +
                                $"PreRiskQty={adaptivePreRiskQty:F8} @ {adaptiveAllocationPct:F1}%"
                            );
                        }
                        catch (Exception exCapital)
                        {
                            // On failure the base allocation and quantity are used and the tier
                            // reads "FallbackBase"; the email figures keep their pre-adaptive
                            // values.
                            adaptiveAllocationPct = allocationPct;
                            adaptivePreRiskQty = res.BaseQty;

                            res.AdaptiveAllocationPct = allocationPct;
                            res.AdaptiveAllocationTier = "FallbackBase";
                            res.AdaptivePreRiskQty = res.BaseQty;

                            res.Rationale.Add(
                                $"Adaptive allocation error → using base allocation: {exCapital.Message}"
                            );
                        }
                        // === END ADAPTIVE CAPITAL ALLOCATION ENGINE ===

                        // === CLAMPS (Anti-double-stacking) ===
                        qtyMul = Math.Max(0.10m, Math.Min(1.00m, qtyMul));
                        // All three multipliers are clamped to 0.10–1.00 for reporting; finalMult
                        // is fixed at 1.0, so the final quantity equals adaptivePreRiskQty and the
                        // multipliers appear only in the rationale.
                        mlQtyMul = Math.Max(0.10m, Math.Min(1.00m, mlQtyMul));
                        liqQtyMul = Math.Max(0.10m, Math.Min(1.00m, liqQtyMul));

                        decimal finalMult = 1.0m;
                        decimal finalExecutionQty = adaptivePreRiskQty * finalMult;
                        // When the final quantity is zero or less, BTCToTrade keeps the advisory's
                        // quantity and TP1/SL figures are not recomputed.
                        if (finalExecutionQty > 0m)
                        {
                            res.BTCToTrade = finalExecutionQty;
                            res.FinalExecutionQty = finalExecutionQty;

                            if (sig != null)
                            {
                                sig.FinalExecutionQty = finalExecutionQty;
                                sig.Nominal = finalExecutionQty * res.Entry;
                                sig.MarginUsed = sig.Nominal / res.Leverage;
                            }

                            // Profit and loss figures follow the new quantity: 0.04 at entry 60000
                            // with TP1 60600 gives a TP1 amount of 24.
                            RecomputeTp1AmountAndPct(res);
                            RecomputeSLAmountAndPct(res);

                            res.Rationale.Add(
                                $"FINAL SIZE :: " +
                                $"BaseQty={res.BaseQty:F8} | " +
                                $"AdaptiveQty={adaptivePreRiskQty:F8} | " +
                                $"Loss={qtyMul:F2} × " +
                                $"ML={mlQtyMul:F2} × " +
                                $"Liq={liqQtyMul:F2} " +
                                $"= FinalMult={finalMult:F3} | " +
                                $"FinalQty={finalExecutionQty:F8}"
                            );
                        }
                        
                        res.Rationale.Add(
                            $"RiskSummary: " +
                            $"Adaptive={adaptiveAllocationPct:F2}% " +
                            $"[{res.AdaptiveAllocationTier}, CapitalScore={res.AdaptiveCapitalScore}] | " +
                            $"LL={lossLikelihood:F2}/{lossThresholdUsed:F2} | " +
                            $"SuggestedMult(Loss)={qtyMul:F2}, " +
                            $"SuggestedMult(ML)={mlQtyMul:F2}, " +
                            $"SuggestedMult(Liq)={liqQtyMul:F2} | " +
                            $"BaseQty={res.BaseQty:F8}, " +
                            $"AdaptiveQty={adaptivePreRiskQty:F8}, " +
                            $"FinalQty={res.BTCToTrade:F8} | " +
                            $"pWinML={winProb:F2}, " +
                            $"AllowExecutionLiq={allowExecutionLiq}"
                        );

                        // Persistir TP1/SL amount/pct actualizados
                        if (sig != null) TAdvisorySignalTracker.mSaveToDisk();

                        // === ML FILTER: BLOCK TRADE IF pWinML BELOW USER THRESHOLD ===
                        var gatePass_m = true;
                        // The setting is a percentage turned into a fraction, e.g. 70 becomes
                        // 0.70; the filter applies only with UseMlLogic on.
                        var minMlAccept_m = (float)((decimal)_settingsProvider().MinMlAcceptanceProbability / 100m);
                        if (winProb < minMlAccept_m && _settingsProvider().UseMlLogic)
                        {
                            TLogger.mLog($"[ML] Trade skipped due to low pWinML={winProb:F2}");
                            gatePass_m = false;
                        }

                        // A blocked order records which filter stopped it: low ML probability, the
                        // liquidation guard, or both.
                        if (!gatePass_m || !allowExecutionLiq)
                        {
                            if (sig != null)
                            {
                                if (!gatePass_m && !allowExecutionLiq)
                                {
                                    sig.ExecutionSkippedReason = $"LowPWinML({winProb:F2})-LiqPass(No)";
                                }
                                else if (!gatePass_m)
                                {
                                    sig.ExecutionSkippedReason = $"LowPWinML({winProb:F2})";
                                }
                                else
                                {
                                    sig.ExecutionSkippedReason = $"LiqPass(No)";
                                }
                                sig.ExecutedOnBinance = false;
                                sig.AutoOpenExecuted = false;
                            }
                            res.Rationale.Add($"Execution blocked: {sig?.ExecutionSkippedReason}");
                        }
                        // === END ML FILTER ===

                        // === NEW POST-WIN RESET GUARD ===
                        else if (IsFreshEntryBlockedByDynamicReset(symbol, tf, recNorm, res))
                        {
                            // Reached only when both filters pass;
                            // IsFreshEntryBlockedByDynamicReset adds its own rationale line when
                            // it blocks.
                            sig.ExecutionSkippedReason = "PostWinDynamicResetBlocked";
                            sig.ExecutedOnBinance = false;
                            sig.AutoOpenExecuted = false;
                            res.Rationale.Add("Execution: BLOCKED by dynamic reset rule.");
                        }
                        // === END NEW POST-WIN RESET GUARD ===
                        else if (_botCtrl.BlockByRemoteAdmin) {
                            if (sig != null)
                            {
                                // The controller's reason is recorded with the signal;
                                // mExecuteFutureSafe checks the same flag again before sending.
                                sig.ExecutionSkippedReason = $"RenlevexTradingControlBlocked -{_botCtrl.BlockRemoteReason}";
                                sig.ExecutedOnBinance = false;
                                sig.AutoOpenExecuted = false;
                            }
                            res.Rationale.Add("Execution: BLOCKED by RENLEVEX trading control.");
                        }
                        else
                        {
                            // The order takes BTCToTrade, TakeProfit1 and the hard stop from the
                            // advisory as prepared above.
                            var execRes = await mExecuteFutureSafe(res, isLong, leverage, notional, adaptiveAllocationPct, confThreshold, symbol, tf);
                            executionResultEarlyCheck = execRes;
                            if (execRes != null && execRes.Success)
                            {
                                sig.OrderId = execRes.OrderId;
                                sig.AutoOpenExecuted = true;
                                sig.ExecutedOnBinance = true;
                                sig.ExecutionSkippedReason = null;
                            }
                            else
                            {
                                // A null result is recorded as "ExecuteReturnedNull".
                                res.Rationale.Add($"Execution failed: {execRes?.Message ?? "null result"}");
                                sig.ExecutionSkippedReason = execRes?.Message ?? "ExecuteReturnedNull";
                                sig.AutoOpenExecuted = false;
                            }
                        }
                    }
				}

                // Mirrors the execution outcome onto the advisory, which the email reads, and
                // persists the signal.
                if (sig != null)
                {
                    res.ExecutionSkippedReason = sig.ExecutionSkippedReason;
                    res.ExecutedOnBinance = sig.ExecutedOnBinance;
                    TAdvisorySignalTracker.mSaveToDisk();
                }

				// Email: send only when gate passed and an execution result exists, or when rejection alerts are enabled.
				if(!_botCtrl.BlockByRemoteAdmin && (res.GatePass && executionResultEarlyCheck != null || _settingsProvider().SendRejectionAlerts))
                {
                    // && binds tighter than ||, so the email is built when no remote block is
                    // active and either the gate passed with an execution result (scale-in or
                    // order) or rejection alerts are on; it is sent only for a non-null email on a
                    // clear candidate, to the user email held by the license manager.
                    var email = TFutureEmailTemplateHelper.mBuildAdvisoryEmail(
                                                symbol,
                                                tf,
                                                gateUSD,
                                                leverage,
                                                /* tradeNotional */ gateNotional,
                                                /* percTrade */ gatePercTrade,
                                                /* confThreshold */ confThreshold,
                                                /* r */ res,
                                                /* automaticMode */ automatic,
                                        /* version */ _currentVersion,
                                        /* execResult */ executionResultEarlyCheck
                    );

                    if (email != null && clearCandidate)
                        await TMailService.mSendEmailAlert(_licenseManager, email.Subject, email.Body, _licenseManager.BridaVioUser.UserEmail);

				}

				// After a successful order or scale-in the balance is re-read so the caller sees
				// the post-trade figure.
				if (executionResultEarlyCheck != null && executionResultEarlyCheck.Success)
				{
                    balanceUsd = (await _botCtrl.mGetFutureUsdtBalance()).Available;
				}

			}

			// Every path that gets past the null-advisory check without returning early ends here;
			// early returns give the balance as fetched at the start.
			return balanceUsd;


        }

        /// <summary>
        /// Blocks a fresh entry that repeats the direction of the last closed executed signal when
        /// that one won and no reset condition holds; missing data means no block. Any one
        /// condition releases it: a pullback of at least 0.50 ATR against the direction, RSI at
        /// most 56 for LONG or at least 45 for SHORT, entry within 0.20 ATR of EMA50 on the
        /// favourable side, a strong breakout, or three hours since the close.
        /// </summary>
        private bool IsFreshEntryBlockedByDynamicReset(
            string symbol,
            string tf,
            string direction,
            BridaVio.Advisory.TAdvisoryResult res)
        {
            var lastClosed = TAdvisorySignalTracker.GetLastClosedExecuted(symbol, tf);

            if (lastClosed == null || !lastClosed.ClosedAt.HasValue)
                return false;

            if (!string.Equals(lastClosed.Direction, direction, StringComparison.OrdinalIgnoreCase))
                return false;

            if (lastClosed.Outcome != TAdvisorySignalOutcome.Win)
                return false;

            if (res.Atr <= 0m || res.Entry <= 0m)
                return false;

            var sinceClose = DateTime.UtcNow - lastClosed.ClosedAt.Value;

            // The reference is the recorded close price when positive, otherwise TP1.
            decimal refPrice = lastClosed.ClosePrice.HasValue && lastClosed.ClosePrice.Value > 0m
                ? lastClosed.ClosePrice.Value
                : lastClosed.TakeProfit1;

            decimal distAtr = Math.Abs(res.Entry - refPrice) / res.Atr;

            // Direction comparisons here rely on the caller passing upper-case LONG or SHORT.
            bool pulledBack = distAtr >= 0.50m &&
                (direction == "LONG" ? res.Entry < refPrice : res.Entry > refPrice);

            bool rsiReset = direction == "LONG" ? res.Rsi <= 56m : res.Rsi >= 45m;

            bool emaReset = res.Ema50 > 0m &&
                (direction == "LONG"
                    ? res.Entry <= res.Ema50 + 0.20m * res.Atr
                    : res.Entry >= res.Ema50 - 0.20m * res.Atr);

            // LONG trace: reference 61000, entry 61200, ATR 500 give 0.4 ATR with no pullback
            // since entry is above the reference; RSI 60 exceeds 56; EMA50 60500 plus 100 is below
            // 61200; under 1 ATR rules out a breakout; closed one hour ago, so the entry is
            // blocked.
            bool strongBreakout = distAtr >= 1.00m &&
                res.ExpectedValueNet >= 0.50m &&
                res.RiskRewardRatioNet >= 0.75m &&
                res.Confidence >= 90 &&
                res.Rsi <= 64m;

            bool timeReset = sinceClose >= TimeSpan.FromHours(3);

            if (pulledBack || rsiReset || emaReset || strongBreakout || timeReset)
                return false;

            res.Rationale.Add(
                $"Post-win dynamic reset blocked: sinceClose={sinceClose.TotalMinutes:F0}m, " +
                $"distATR={distAtr:F2}, RSI={res.Rsi:F1}. " +
                "Waiting for pullback/RSI/EMA reset or strong breakout."
            );

            return true;
        }

        /// <summary>
        /// Bounds v into [lo, hi]; when lo exceeds hi the result is lo.
        /// </summary>
        private static decimal Clamp(decimal v, decimal lo, decimal hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }

        /// <summary>
        /// Returns the advisory's VWAPShock flag whenever a rationale list exists; the list's
        /// contents are not read.
        /// </summary>
        private static bool InferVwapShockFromRationale(BridaVio.Advisory.TAdvisoryResult res)
        {
            if (res?.Rationale == null)
                return false;

            return res.VWAPShock;
        }

        /// <summary>
        /// High volatility means Vol above a positive VolThresholdLow; a null advisory, a
        /// non-positive threshold or any exception gives false.
        /// </summary>
        private bool InferHighVol(BridaVio.Advisory.TAdvisoryResult res)
        {
            try
            {
                if (res == null)
                    return false;

                if (res.VolThresholdLow > 0m)
                    return res.Vol > res.VolThresholdLow;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Outcome of a net gate evaluation. Ok and Reason carry the decision, Detail collects
        /// trace lines joined by newlines, and the metrics and Quality are set only when a gate
        /// passes.
        /// </summary>
        private sealed class NetGate
        {
            public bool Ok;
            public decimal Notional;
            public decimal TradeCost;
            public decimal GrossWin;
            public decimal GrossLoss;
            public decimal NetWin;
            public decimal NetLoss;
            public decimal RRNet;
            public decimal P;
            public decimal EVNet;
            public decimal TP1Pct;
            public decimal Quality;

            public string Reason = "";
            public string Detail = "";
        }

        // ===== BTC net gate policy (future) =====
        private const decimal BINANCE_FEE_RATE = 0.0005m; // per side
        private const decimal SLIPPAGE_RT_PCT = 0.0003m;  // 0.03% total RT
        private const decimal TP1_FLOOR_PCT = 0.20m;  // TP1% floor
        private const decimal RRNET_MIN_DEFAULT = 0.45m;  // base RRnet min
        private const decimal UPGRADE_DELTA_Q = 8m;     // edge to replace
        private static readonly TimeSpan MIN_HOLD_BEFORE_REPLACE = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Gate the tick calls. Checks run in order and the first failure returns: valid entry,
        /// LONG or SHORT, TP1 and stop present, net metrics present, TP1 percent floor, positive
        /// net win, positive EV, non-negative net EV, side-specific exhaustion, a recovery fast
        /// pass, side-specific confidence, then the net risk/reward minimum. A pass scores Quality
        /// from confidence, EV and risk/reward minus penalties.
        /// </summary>
        private NetGate EvaluateNetGate(
            BridaVio.Advisory.TAdvisoryResult res,
            decimal confThreshold,
            bool highVol,
            bool vwapShock,
            decimal rrNetMin,
            decimal tp1FloorPct,
            bool isReEntry,
            bool postWinExhaustion
        )
        {

            var g = new NetGate();

            // Appends a line to g.Detail, ignoring blank messages.
            void AddDetail(string msg)
            {
                if (string.IsNullOrWhiteSpace(msg))
                    return;

                g.Detail = string.IsNullOrWhiteSpace(g.Detail)
					? msg
					: g.Detail + Environment.NewLine + msg;
            }

            // --- Basic validations ---
            if (res == null || res.Entry <= 0m)
            {
                g.Ok = false;
                g.Reason = "Invalid signal: res/entry.";
                return g;
            }

            var recNorm = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (recNorm != "LONG" && recNorm != "SHORT")
            {
                g.Ok = false;
                g.Reason = "NO TRADE.";
                return g;
            }

            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m)
            {
                g.Ok = false;
                g.Reason = "Missing TP1/SL.";
                return g;
            }

            // === NEW MQ-AWARE CONFIDENCE THRESHOLD ===
            decimal mqScoreRsiGap = TMomentumQuality.ComputeScoreRsiGap(res.RawScore, res.Rsi, recNorm);
            decimal minConfDyn = confThreshold;

            if (mqScoreRsiGap <= 20m) { minConfDyn = confThreshold - 10m; }
            else if (mqScoreRsiGap <= 30m) { minConfDyn = confThreshold; }
            else { minConfDyn = confThreshold + 5m; }

            // For LONG the threshold can only rise, so gap 15 keeps 80. SHORT is checked later
            // against its own fixed minimum, so minConfDyn decides only LONG entries and is merely
            // reported for SHORT.
            if (recNorm != "SHORT")
            {
                minConfDyn = Math.Max(minConfDyn, confThreshold);
            }

            AddDetail($"MQ GATE ADJUST :: gap={mqScoreRsiGap:F1}, baseThreshold={confThreshold:F0}, adjustedThreshold={minConfDyn:F0}");
            // === END NEW MQ-AWARE CONFIDENCE THRESHOLD ===

            // Base values (NOT net)
            var tp1Pct = (res.TP1Pct != 0m)
                ? Math.Abs(res.TP1Pct)
                : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;

            // Net figures are taken as the advisory computed them. tp1Pct above prefers the
            // advisory's own TP1Pct in absolute value and otherwise derives it: entry 60000 and
            // TP1 60300 give 0.5 percent.
            var evNet = res.ExpectedValueNet;
            var rrNet = res.RiskRewardRatioNet;
            var cost = res.TradeCostEstimate;
            var winNet = res.AvgWinNet;
            var lossNet = res.AvgLossNet;
            var p = res.PUsed;

            // Trazas útiles (NO gate)
            AddDetail(
                $"GATE INPUT :: rec={recNorm}, Conf={res.Confidence:F1}, RSI={res.Rsi:F1}, TP1%={tp1Pct:F3}, highVol={highVol}, vwapShock={vwapShock}, reEntry={isReEntry}, postWinExh={postWinExhaustion}"
            );

            AddDetail(
                $"NET METRICS :: EVnet={evNet:F2}, RRnet={rrNet:F2}, WinNet={winNet:F2}, LossNet={lossNet:F2}, Cost={cost:F2}, p={p:P0}"
            );

            // --- Ahora sí, leyendo net desde AnalyzeVolatility (sin recalcular) ---
            if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
            {
                // Both trade cost and average net loss must be positive, otherwise the advisory is
                // treated as lacking net metrics.
                g.Ok = false;
                g.Reason = "NET metrics not populated.";
                return g;
            }

            //
            // 1) Floor de ganancia mínima (CRÍTICO)
            //
            if (tp1Pct < tp1FloorPct)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}.";
                return g;
            }

            //
            // 2) Viabilidad contra costos (CRÍTICO)
            //
            if (winNet <= 0m)
            {
                g.Ok = false;
                g.Reason =
                    $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winNet:F2}, Cost={cost:F2}).";
                return g;
            }

            //
            // 3) Expected Value base y neto
            //
            if (res.ExpectedValue <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EV {res.ExpectedValue:F2} <= 0.";
                return g;
            }

            // A net EV of exactly zero passes this check.
            if (res.ExpectedValueNet < 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EVNet {res.ExpectedValueNet:F2} <= 0.";
                return g;
            }

            // === NEW V9.0 SHORT/LONG exhaustion gates (run BEFORE candidate detection) ===
            if (recNorm == "SHORT")
            {
                // SHORT is rejected when RSI is at most 42 and net risk/reward is below 0.85; LONG
                // below mirrors it with RSI at least 64 and 0.75. Both run before the recovery
                // pass, so a recovery candidate cannot bypass them.
                bool shortDownExhaustion = res.Rsi <= 42m && rrNet < 0.85m;
                if (shortDownExhaustion)
                {
                    g.Ok = false;
                    g.Reason = "FINAL DECISION :: REJECTED : SHORT downside exhaustion. " +
                               $"RSI={res.Rsi:F1} <= 42 and RRnet={rrNet:F2} < 0.85.";
                    return g;
                }
            }

            if (recNorm == "LONG")
            {
                bool longUpExhaustion = res.Rsi >= 64m && rrNet < 0.75m;
                if (longUpExhaustion)
                {
                    g.Ok = false;
                    g.Reason = "FINAL DECISION :: REJECTED : LONG upside exhaustion. " +
                               $"RSI={res.Rsi:F1} >= 64 and RRnet={rrNet:F2} < 0.75.";
                    return g;
                }
            }

            // === NEW RECOVERY RESET PASS ===
            bool isCandidateLong = (recNorm == "LONG" &&
                                    res.Rsi >= 48m && res.Rsi <= 58m &&
                                    res.Confidence >= 74m &&
                                    evNet > 0m &&
                                    rrNet >= 0.50m &&
                                    tp1Pct >= tp1FloorPct &&
                                    winNet > 0m);

            // A recovery candidate sits in a mid RSI band (48–58 LONG, 45–55 SHORT) with
            // confidence at least 74 or 80, positive net EV, net risk/reward at least 0.50 or
            // 0.60, and the TP1 floor met. It passes at once, skipping the stricter confidence
            // checks and rrNetMin below.
            bool isCandidateShort = (recNorm == "SHORT" &&
                                     res.Rsi >= 45m && res.Rsi <= 55m &&
                                     res.Confidence >= 80m &&
                                     evNet > 0m &&
                                     rrNet >= 0.60m &&
                                     tp1Pct >= tp1FloorPct &&
                                     winNet > 0m);

            if (isCandidateLong || isCandidateShort)
            {
                // Q = base + Confidence + EVnet + RRnet - penalties
                decimal q = 50m + 0.10m * res.Confidence + 10m * evNet + 5m * rrNet;

                // Quality for this pass: confidence 80, net EV 0.4, net risk/reward 0.6 give 50 +
                // 8 + 4 + 3 = 65, less 4 for high volatility, 4 for VWAP shock, 3 for re-entry and
                // 4 for post-win exhaustion as flagged.
                if (highVol) q -= 4m;
                if (vwapShock) q -= 4m;
                if (isReEntry) q -= 3m;
                if (postWinExhaustion) q -= 4m;

                g.Ok = true;
                g.TradeCost = cost;
                g.NetWin = winNet;
                g.NetLoss = lossNet;
                g.RRNet = rrNet;
                g.EVNet = evNet;
                g.TP1Pct = tp1Pct;
                g.P = p;
                g.Quality = q;

                AddDetail($"RECOVERY RESET PASS :: rec={recNorm}, RSI={res.Rsi:F1}, Conf={res.Confidence:F1}, EVnet={evNet:F2}, RRnet={rrNet:F2}, Q={q:F2}.");

                g.Reason = "FINAL DECISION :: OK (RECOVERY RESET PASS): " +
                           $"EVnet={evNet:F2}, RRnet={rrNet:F2}, RSI={res.Rsi:F1}, Conf={res.Confidence:F1}, Q={q:F2}.";

                return g;
            }
            // === END NEW RECOVERY RESET PASS ===


            // === SHORT CONF OVERRIDE (MQ-AWARE adjustment) / LONG confidence check ===
            if (recNorm == "SHORT")
            {
                // SHORT needs confidence 85 when RSI is 45–55 and EV at least 3, otherwise 88, and
                // 88 whenever the gap exceeds 30; confThreshold plays no part for SHORT here.
                bool isShortGoodWR = (res.Rsi >= 45m && res.Rsi <= 55m &&
                                     res.ExpectedValue >= 3.0m);
                decimal strictShortMinConf = isShortGoodWR ? 85m : 88m;

                if (mqScoreRsiGap > 30m)
                {
                    strictShortMinConf = Math.Max(strictShortMinConf, 88m);
                }

                if (res.Confidence < strictShortMinConf)
                {
                    g.Ok = false;
                    g.Reason = $"FINAL DECISION :: REJECTED : SHORT requires Conf>={strictShortMinConf:F0} " +
                               $"(EV={res.ExpectedValue:F2}, RSI={res.Rsi:F1}, gap={mqScoreRsiGap:F1}).";
                    return g;
                }
                AddDetail($"SHORT CONF OVERRIDE :: EV={res.ExpectedValue:F2}, RSI={res.Rsi:F1}, gap={mqScoreRsiGap:F1} => minConf={strictShortMinConf:F0}");
            }
            else if ((decimal)res.Confidence < minConfDyn)
            {
                // LONG needs confidence at or above the gap-adjusted threshold.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {minConfDyn:F1} " +
                           $"(base={confThreshold:F0}, gap={mqScoreRsiGap:F1}).";
                return g;
            }

            //
            // Ratio riesgo/beneficio neto mínimo
            //
            if (rrNet < rrNetMin)
            {
                // Net risk/reward is compared with the caller's rrNetMin, 0.45 from the tick.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            int shockPenalty = (highVol ? 8 : 0) + (vwapShock ? 6 : 0);
            int shortPenalty = recNorm == "SHORT" ? 5 : 0;
            int reEntryPenalty = isReEntry ? 6 : 0;
            int postWinExhaustionPenalty = postWinExhaustion ? 6 : 0;
            // Quality for a full pass: confidence 85, EV 0.5, net risk/reward 1.2 with high
            // volatility give 46.75 + 17.5 + 2.4 − 8 = 58.65; VWAP shock takes 6, SHORT 5,
            // re-entry 6 and post-win exhaustion 6 more.
            decimal q2 = (0.55m * res.Confidence)
				+ (35.0m * res.ExpectedValue)
				+ (12.0m * (rrNet - 1.0m))
				- shockPenalty - shortPenalty - reEntryPenalty - postWinExhaustionPenalty;

            g.Ok = true;
            g.TradeCost = cost;
            g.NetWin = winNet;
            g.NetLoss = lossNet;
            g.RRNet = rrNet;
            g.EVNet = evNet;
            g.TP1Pct = tp1Pct;
            g.P = p;
            g.Quality = q2;
            g.Reason = "FINAL DECISION :: OK (PASS) (Net-from-Analyze): " +
				$"EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={cost:F2}, Q={q2:F2}, gap={mqScoreRsiGap:F1}.";
            return g;
        }

        /// <summary>
        /// Takes the same inputs as EvaluateNetGate but orders the checks differently: SHORT
        /// confidence runs first, needing 75 when EV is at least 3, otherwise 85, and 88 when the
        /// gap exceeds 30; LONG is checked against the gap-adjusted threshold before the TP1 floor;
        /// risk/reward comes before EV; there are no exhaustion checks and no recovery pass.
        /// Quality uses the full-pass formula of EvaluateNetGate.
        /// </summary>
        private NetGate EvaluateNetGateOldMay2026(
            BridaVio.Advisory.TAdvisoryResult res,
            decimal confThreshold,
            bool highVol,
            bool vwapShock,
            decimal rrNetMin,
            decimal tp1FloorPct,
            bool isReEntry,
            bool postWinExhaustion
        )
        {

            var g = new NetGate();

            void AddDetail(string msg)
            {
                if (string.IsNullOrWhiteSpace(msg))
                    return;

                g.Detail = string.IsNullOrWhiteSpace(g.Detail)
					? msg
					: g.Detail + Environment.NewLine + msg;
            }

            // --- Basic validations ---
            if (res == null || res.Entry <= 0m)
            {
                g.Ok = false;
                g.Reason = "Invalid signal: res/entry.";
                return g;
            }

            var recNorm = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (recNorm != "LONG" && recNorm != "SHORT")
            {
                g.Ok = false;
                g.Reason = "NO TRADE.";
                return g;
            }

            // === NEW MQ-AWARE CONFIDENCE THRESHOLD ===
            decimal mqScoreRsiGap = TMomentumQuality.ComputeScoreRsiGap(res.RawScore, res.Rsi, recNorm);
            decimal minConfDyn = confThreshold;

            if (mqScoreRsiGap <= 20m) { minConfDyn = confThreshold - 10m; }
            else if (mqScoreRsiGap <= 30m) { minConfDyn = confThreshold; }
            else { minConfDyn = confThreshold + 5m; }

            if (recNorm != "SHORT")
            {
                minConfDyn = Math.Max(minConfDyn, confThreshold);
            }

            AddDetail($"MQ GATE ADJUST :: gap={mqScoreRsiGap:F1}, baseThreshold={confThreshold:F0}, adjustedThreshold={minConfDyn:F0}");
            // === END NEW MQ-AWARE CONFIDENCE THRESHOLD ===

            // === NEW V8.8 SHORT MQ-adjusted dynamic confidence gate ===
            if (recNorm == "SHORT")
            {

                // EV 3.2 with gap 25 gives 75; a gap of 35 raises it to 88.
                decimal strictShortMinConf = res.ExpectedValue >= 3.0m ? 75m : 85m;
                if (mqScoreRsiGap > 30m)
                {
                    strictShortMinConf = Math.Max(strictShortMinConf, 88m);
                }

                if (res.Confidence < strictShortMinConf)
                {
                    g.Ok = false;
                    g.Reason =
                        $"FINAL DECISION :: REJECTED : SHORT requires Conf>={strictShortMinConf:F0} " +
                        $"(EV={res.ExpectedValue:F2}, gap={mqScoreRsiGap:F1}, " +
                        $"rule=" + (mqScoreRsiGap > 30m ? "high-gap→88" : (res.ExpectedValue >= 3.0m ? "EV≥3→75" : "EV<3→85")) + ").";

                    return g;
                }
                AddDetail($"SHORT CONF OVERRIDE :: EV={res.ExpectedValue:F2}, gap={mqScoreRsiGap:F1} => minConf={strictShortMinConf:F0}");
            }
            // === END NEW V8.8 SHORT CONF OVERRIDE ===

            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m)
            {
                g.Ok = false;
                g.Reason = "Missing TP1/SL.";
                return g;
            }

            // Base values (NOT net)
            var tp1Pct = (res.TP1Pct != 0m)
                ? Math.Abs(res.TP1Pct)
                : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;

            var evNet = res.ExpectedValueNet;
            var rrNet = res.RiskRewardRatioNet;
            var cost = res.TradeCostEstimate;
            var winNet = res.AvgWinNet;
            var lossNet = res.AvgLossNet;
            var p = res.PUsed;

            // Trazas útiles (NO gate)
            AddDetail(
                $"GATE INPUT :: rec={recNorm}, Conf={res.Confidence:F1}, TP1%={tp1Pct:F3}, highVol={highVol}, vwapShock={vwapShock}, reEntry={isReEntry}, postWinExh={postWinExhaustion}"
            );

            AddDetail(
                $"NET METRICS :: EVnet={evNet:F2}, RRnet={rrNet:F2}, WinNet={winNet:F2}, LossNet={lossNet:F2}, Cost={cost:F2}, p={p:P0}"
            );

            // --- Ahora sí, leyendo net desde AnalyzeVolatility (sin recalcular) ---
            if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
            {
                g.Ok = false;
                g.Reason = "NET metrics not populated.";
                return g;
            }

            //
            // 1) Probabilidad mínima de confianza (CRÍTICO)
            //
            if (recNorm != "SHORT" && (decimal)res.Confidence < minConfDyn)
            {
                // Only LONG reaches this check, since SHORT was handled at the start.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {minConfDyn:F1} (base={confThreshold:F0}, gap={mqScoreRsiGap:F1}).";
                return g;
            }

            //
            // 2) Floor de ganancia mínima (CRÍTICO)
            //
            if (tp1Pct < tp1FloorPct)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}.";
                return g;
            }

            //
            // 3) Viabilidad contra costos (CRÍTICO)
            //
            if (winNet <= 0m)
            {
                g.Ok = false;
                g.Reason =
                    $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winNet:F2}, Cost={cost:F2}).";
                return g;
            }

            //
            // 4) Ratio riesgo/beneficio neto mínimo
            //
            if (rrNet < rrNetMin)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            //
            // 5) Expected Value base y neto (EVnet para calidad/sizing)
            //
            if (res.ExpectedValue <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EV {res.ExpectedValue:F2} <= 0.";
                return g;
            }

            if (res.ExpectedValueNet < 0m)
            {
                // As in EvaluateNetGate, a net EV of exactly zero passes.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EVNet {res.ExpectedValueNet:F2} <= 0.";
                return g;
            }

            int shockPenalty = (highVol ? 8 : 0) + (vwapShock ? 6 : 0);
            int shortPenalty = recNorm == "SHORT" ? 5 : 0;
            int reEntryPenalty = isReEntry ? 6 : 0;
            int postWinExhaustionPenalty = postWinExhaustion ? 6 : 0;
            decimal q = (0.55m * res.Confidence)
				+ (35.0m * res.ExpectedValue)
				+ (12.0m * (rrNet - 1.0m))
				- shockPenalty - shortPenalty - reEntryPenalty - postWinExhaustionPenalty;

            g.Ok = true;
            g.TradeCost = cost;
            g.NetWin = winNet;
            g.NetLoss = lossNet;
            g.RRNet = rrNet;
            g.EVNet = evNet;
            g.TP1Pct = tp1Pct;
            g.P = p;
            g.Quality = q;
            g.Reason = "FINAL DECISION :: OK (PASS) (Net-from-Analyze): " +
				$"EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={cost:F2}, Q={q:F2}, gap={mqScoreRsiGap:F1}.";
            return g;
        }

        /// <summary>
        /// Same check order as the gate above but without the momentum-quality adjustment: SHORT
        /// needs 75 or 85 depending on EV alone, and LONG is compared directly with confThreshold.
        /// Quality and penalties match the full-pass formula.
        /// </summary>
        private NetGate EvaluateNetGate_old_march(
            BridaVio.Advisory.TAdvisoryResult res,
            decimal confThreshold,
            bool highVol,
            bool vwapShock,
            decimal rrNetMin,
            decimal tp1FloorPct,
            bool isReEntry,
            bool postWinExhaustion
        )
        {

            var g = new NetGate();

            void AddDetail(string msg)
            {
                if (string.IsNullOrWhiteSpace(msg))
                    return;

                g.Detail = string.IsNullOrWhiteSpace(g.Detail)
					? msg
					: g.Detail + Environment.NewLine + msg;
            }

            // --- Basic validations ---
            if (res == null || res.Entry <= 0m)
            {
                g.Ok = false;
                g.Reason = "Invalid signal: res/entry.";
                return g;
            }

            var recNorm = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (recNorm != "LONG" && recNorm != "SHORT")
            {
                g.Ok = false;
                g.Reason = "NO TRADE.";
                return g;
            }

            /* === SHORT Strict Gate (SHORT only - stricter than base) === */
            if (recNorm == "SHORT")
            {

                // Checked before TP1 and stop are validated, so a low-confidence SHORT is rejected
                // for confidence even when its levels are missing.
                decimal strictShortMinConf = res.ExpectedValue >= 3.0m ? 75m : 85m;

                if (res.Confidence < strictShortMinConf)
                {
                    g.Ok = false;
                    g.Reason =
                        $"FINAL DECISION :: REJECTED : SHORT requires Conf>={strictShortMinConf:F0} " +
                        $"(EV ={res.ExpectedValue:F2}, rule=" + (res.ExpectedValue >= 3.0m ? "EV >=3 → 75" : "EV <3 → 85") + ").";

                    return g;
                }

                AddDetail($"SHORT CONF OVERRIDE :: EV ={res.ExpectedValue:F2} => minConf={strictShortMinConf:F0}");
            }
            /* === END SHORT CONF OVERRIDE === */

            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m)
            {
                g.Ok = false;
                g.Reason = "Missing TP1/SL.";
                return g;
            }

            // Base values (NOT net)
            var tp1Pct = (res.TP1Pct != 0m)
                ? Math.Abs(res.TP1Pct)
                : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;

            var evNet = res.ExpectedValueNet;
            var rrNet = res.RiskRewardRatioNet;
            var cost = res.TradeCostEstimate;
            var winNet = res.AvgWinNet;
            var lossNet = res.AvgLossNet;
            var p = res.PUsed;

            // Trazas útiles (NO gate)
            AddDetail(
                $"GATE INPUT :: rec={recNorm}, Conf={res.Confidence:F1}, TP1%={tp1Pct:F3}, highVol={highVol}, vwapShock={vwapShock}, reEntry={isReEntry}, postWinExh={postWinExhaustion}"
            );

            AddDetail(
                $"NET METRICS :: EVnet={evNet:F2}, RRnet={rrNet:F2}, WinNet={winNet:F2}, LossNet={lossNet:F2}, Cost={cost:F2}, p={p:P0}"
            );

            // --- Ahora sí, leyendo net desde AnalyzeVolatility (sin recalcular) ---
            if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
            {
                g.Ok = false;
                g.Reason = "NET metrics not populated.";
                return g;
            }

            //
            // 1) Probabilidad mínima de confianza (CRÍTICO)
            //
            if (recNorm != "SHORT" && (decimal)res.Confidence < confThreshold)
            {
                // SHORT arrives here having passed its own rule and is exempt from confThreshold.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {confThreshold:F1}.";
                return g;
            }

            //
            // 2) Floor de ganancia mínima (CRÍTICO)
            //
            if (tp1Pct < tp1FloorPct)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}.";
                return g;
            }

            //
            // 3) Viabilidad contra costos (CRÍTICO)
            //
            if (winNet <= 0m)
            {
                g.Ok = false;
                g.Reason =
                    $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winNet:F2}, Cost={cost:F2}).";
                return g;
            }

            //
            // 4) Ratio riesgo/beneficio neto mínimo
            //
            if (rrNet < rrNetMin)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            //
            // 5) Expected Value base y neto (EVnet para calidad/sizing)
            //
            if (res.ExpectedValue <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EV {res.ExpectedValue:F2} <= 0.";
                return g;
            }

            if (res.ExpectedValueNet < 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EVNet {res.ExpectedValueNet:F2} <= 0.";
                return g;
            }

            int shockPenalty = (highVol ? 8 : 0) + (vwapShock ? 6 : 0);
            int shortPenalty = recNorm == "SHORT" ? 5 : 0;
            int reEntryPenalty = isReEntry ? 6 : 0;
            int postWinExhaustionPenalty = postWinExhaustion ? 6 : 0;
            decimal q = (0.55m * res.Confidence)
				+ (35.0m * res.ExpectedValue)
				+ (12.0m * (rrNet - 1.0m))
				- shockPenalty - shortPenalty - reEntryPenalty - postWinExhaustionPenalty;

            g.Ok = true;
            g.TradeCost = cost;
            g.NetWin = winNet;
            g.NetLoss = lossNet;
            g.RRNet = rrNet;
            g.EVNet = evNet;
            g.TP1Pct = tp1Pct;
            g.P = p;
            g.Quality = q;
            g.Reason = "FINAL DECISION :: OK (PASS) (Net-from-Analyze): " +
				$"EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={cost:F2}, Q={q:F2}.";
            return g;
        }

        /// <summary>
        /// Six-argument gate without re-entry or post-win inputs and without a net EV check;
        /// otherwise it follows the order of the gate above, and quality subtracts only the
        /// volatility, VWAP-shock and SHORT penalties.
        /// </summary>
        private NetGate EvaluateNetGateOld2(
                BridaVio.Advisory.TAdvisoryResult res,
                decimal confThreshold,
                bool highVol,
                bool vwapShock,
                decimal rrNetMin,
                decimal tp1FloorPct)
        {

            var g = new NetGate();

            void AddDetail(string msg)
            {
                if (string.IsNullOrWhiteSpace(msg))
                    return;

                g.Detail = string.IsNullOrWhiteSpace(g.Detail)
					? msg
					: g.Detail + Environment.NewLine + msg;
            }

            // --- Basic validations ---
            if (res == null || res.Entry <= 0m)
            {
                g.Ok = false;
                g.Reason = "Invalid signal: res/entry.";
                return g;
            }

            var recNorm = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (recNorm != "LONG" && recNorm != "SHORT")
            {
                g.Ok = false;
                g.Reason = "NO TRADE.";
                return g;
            }

            /* === SHORT Strict Gate (SHORT only - stricter than base) === */
            if (recNorm == "SHORT")
            {

                decimal strictShortMinConf = res.ExpectedValue >= 3.0m ? 75m : 85m;

                if (res.Confidence < strictShortMinConf)
                {
                    g.Ok = false;
                    g.Reason =
                        $"FINAL DECISION :: REJECTED : SHORT requires Conf>={strictShortMinConf:F0} " +
                        $"(EV ={res.ExpectedValue:F2}, rule=" + (res.ExpectedValue >= 3.0m ? "EV >=3 → 75" : "EV <3 → 85") + ").";

                    return g;
                }

                AddDetail($"SHORT CONF OVERRIDE :: EV ={res.ExpectedValue:F2} => minConf={strictShortMinConf:F0}");
            }
            /* === END SHORT CONF OVERRIDE === */

            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m)
            {
                g.Ok = false;
                g.Reason = "Missing TP1/SL.";
                return g;
            }

            // Base values (NOT net)
            var tp1Pct = (res.TP1Pct != 0m)
				? Math.Abs(res.TP1Pct)
				: (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;

            var evNet = res.ExpectedValueNet;
            var rrNet = res.RiskRewardRatioNet;
            var cost = res.TradeCostEstimate;
            var winNet = res.AvgWinNet;
            var lossNet = res.AvgLossNet;
            var p = res.PUsed;

            // Trazas útiles (NO gate)
            AddDetail(
					$"GATE INPUT :: rec={recNorm}, Conf={res.Confidence:F1}, TP1%={tp1Pct:F3}, highVol={highVol}, vwapShock={vwapShock}"
				);

            AddDetail(
					$"NET METRICS :: EVnet={evNet:F2}, RRnet={rrNet:F2}, WinNet={winNet:F2}, LossNet={lossNet:F2}, Cost={cost:F2}, p={p:P0}"
				);

            // --- Ahora sí, leyendo net desde AnalyzeVolatility (sin recalcular) ---
            if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
            {
                g.Ok = false;
                g.Reason = "NET metrics not populated.";
                return g;
            }

            //
            // 1) Probabilidad mínima de confianza (CRÍTICO)
            //
            if (recNorm != "SHORT" && (decimal)res.Confidence < confThreshold)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {confThreshold:F1}.";
                return g;
            }

            //
            // 2) Floor de ganancia mínima (CRÍTICO)
            //
            if (tp1Pct < tp1FloorPct)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}.";
                return g;
            }

            //
            // 3) Viabilidad contra costos (CRÍTICO)
            //
            if (winNet <= 0m)
            {
                g.Ok = false;
                g.Reason =
						$"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winNet:F2}, Cost={cost:F2}).";
                return g;
            }

            //
            // 4) Ratio riesgo/beneficio neto mínimo
            //
            if (rrNet < rrNetMin)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            //
            // 5) Expected Value base
            //
            if (res.ExpectedValue <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EV {res.ExpectedValue:F2} <= 0.";
                return g;
            }

            int shockPenalty = (highVol ? 8 : 0) + (vwapShock ? 6 : 0);
            int shortPenalty = recNorm == "SHORT" ? 5 : 0;
            // SHORT with confidence 90, EV 0.4, net risk/reward 1.1 and VWAP shock scores 49.5 +
            // 14 + 1.2 − 6 − 5 = 53.7.
            decimal q = (0.55m * res.Confidence)
					+ (35.0m * res.ExpectedValue)
					+ (12.0m * (rrNet - 1.0m))
					- shockPenalty - shortPenalty;

            g.Ok = true;
            g.TradeCost = cost;
            g.NetWin = winNet;
            g.NetLoss = lossNet;
            g.RRNet = rrNet;
            g.EVNet = evNet;
            g.TP1Pct = tp1Pct;
            g.P = p;
            g.Quality = q;
            g.Reason = "FINAL DECISION :: OK (PASS) (Net-from-Analyze): " +
					$"EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={cost:F2}, Q={q:F2}.";
            return g;
        }

        /// <summary>
        /// Gate without any SHORT-specific confidence rule or trace details: every direction is
        /// compared with confThreshold, and quality weights net EV instead of gross EV.
        /// </summary>
        private NetGate EvaluateNetGateOld(
                BridaVio.Advisory.TAdvisoryResult res,
                decimal confThreshold,
                bool highVol,
                bool vwapShock,
                decimal rrNetMin,
                decimal tp1FloorPct)
        {

            var g = new NetGate();

            // --- Basic validations ---
            if (res == null || res.Entry <= 0m)
            {
                g.Ok = false;
                g.Reason = "Invalid signal: res/entry.";
                return g;
            }

            var recNorm = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (recNorm != "LONG" && recNorm != "SHORT")
            {
                g.Ok = false;
                g.Reason = "NO TRADE.";
                return g;
            }

            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m)
            {
                g.Ok = false;
                g.Reason = "Missing TP1/SL.";
                return g;
            }

            // Base values (NOT net)
            var tp1Pct = (res.TP1Pct != 0m)
                ? Math.Abs(res.TP1Pct)
                : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;

            var evNet = res.ExpectedValueNet;
            var rrNet = res.RiskRewardRatioNet;
            var cost = res.TradeCostEstimate;
            var winNet = res.AvgWinNet;
            var lossNet = res.AvgLossNet;
            var p = res.PUsed;


            // --- Ahora sí, leyendo net desde AnalyzeVolatility (sin recalcular) ---
            if (res.TradeCostEstimate <= 0m &&
                res.ExpectedValueNet == 0m &&
                res.RiskRewardRatioNet == 0m &&
                res.AvgWinNet == 0m &&
                res.AvgLossNet == 0m)
            {
                // Rejected as unpopulated only when cost is non-positive and all four net metrics
                // are exactly zero; one non-zero metric lets the checks continue.
                g.Ok = false;
                g.Reason = "NET metrics not populated (ExpectedValueNet/RiskRewardRatioNet/TradeCostEstimate).";
                return g;
            }

            //
            // 1) Probabilidad mínima de confianza (CRÍTICO)
            //
            if ((decimal)res.Confidence < confThreshold)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {confThreshold:F1}.";
                return g;
            }

            //
            // 2) Floor de ganancia mínima (CRÍTICO)
            //
            if (tp1Pct < tp1FloorPct)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}.";
                return g;
            }

            //
            // 3) Viabilidad contra costos (CRÍTICO)
            //
            if (winNet <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winNet:F2}, Cost={cost:F2}).";
                return g;
            }

            //
            // 4) Ratio riesgo/beneficio neto mínimo
            //
            if (rrNet < rrNetMin)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            //
            // 5) Expected Value neto
            //
            if (res.ExpectedValueNet <= 0m)
            {
                // Here a net EV of exactly zero is rejected.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EVnet {res.ExpectedValueNet:F2} <= 0.";
                return g;
            }

            int shockPenalty = (highVol ? 8 : 0) + (vwapShock ? 6 : 0);
            int shortPenalty = recNorm == "SHORT" ? 5 : 0;
            decimal q = (0.55m * res.Confidence)
                + (35.0m * res.ExpectedValueNet)
                + (12.0m * (rrNet - 1.0m))
                - shockPenalty - shortPenalty;

            g.Ok = true;
            g.TradeCost = cost;
            g.NetWin = winNet;
            g.NetLoss = lossNet;
            g.RRNet = rrNet;
            g.EVNet = evNet;
            g.TP1Pct = tp1Pct;
            g.P = p;
            g.Quality = q;
            g.Reason = "FINAL DECISION :: OK (PASS) (Net-from-Analyze): " +
                $"EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={cost:F2}, Q={q:F2}.";
            return g;
        }

        /// <summary>
        /// Scores an existing signal with the full-pass weights and no penalties, from its stored
        /// gross EV and risk/reward: confidence 82, EV 0.4, risk/reward 1.5 give 45.1 + 14 + 6 =
        /// 65.1.
        /// </summary>
        private static decimal ApproxActiveQuality(BridaVio.Advisory.TAdvisorySignal active)
        {
            decimal conf = active.Confidence;
            decimal ev = active.ExpectedValue;
            decimal rr = active.RiskRewardRatio;

            return (0.55m * conf) + (35m * ev) + (12m * (rr - 1m));
        }

        /// <summary>
        /// Writes probability, net win and loss, cost, net risk/reward, net EV, TP1 percent and
        /// quality from the gate onto the signal; a null argument makes it a no-op. For a gate that
        /// rejected early these are NetGate defaults, i.e. zero.
        /// </summary>
        private static void UpdateSignalFromGate(BridaVio.Advisory.TAdvisorySignal signal, NetGate gate)
		{
			if (signal == null || gate == null)
				return;

			signal.PUsed = gate.P;
			signal.AvgWinNet = gate.NetWin;
			signal.AvgLossNet = gate.NetLoss;
			signal.TradeCostEstimate = gate.TradeCost;
			signal.RiskRewardRatioNet = gate.RRNet;
			signal.ExpectedValueNet = gate.EVNet;
			signal.TP1Perc = gate.TP1Pct;

			// ⇧ Gate-persisted fields
			signal.GateEvaluated = true;
			signal.Quality = gate.Quality;
		}

		/// <summary>
		/// Widens the stop and pulls TP1 toward entry by ATR multiples for a re-entry or post-win
		/// exhaustion, then recomputes amounts and percents for a quantity derived from btcUsd and
		/// btcPercent. It leaves the advisory unchanged for NO TRADE, when neither flag is set, or
		/// when entry, ATR, stop or TP1 is not positive.
		/// </summary>
		private void ApplyReEntryLevelAdjustments(
				BridaVio.Advisory.TAdvisoryResult res,
				bool isReEntry,
				bool postWinExhaustion,
				decimal btcUsd,
				decimal btcPercent,
				TAdvisoryModelType modelType
			)
        {
            if (res == null)
                return;

            var rec = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (rec != "LONG" && rec != "SHORT")
                return;

            if (!isReEntry && !postWinExhaustion)
                return;

            if (res.Entry <= 0m || res.Atr <= 0m || res.StopLoss <= 0m || res.TakeProfit1 <= 0m)
                return;

            decimal entry = res.Entry;

            decimal Pct(decimal price)
            {
                return ((price - entry) / entry) * 100m;
            }

            // Quantity converts btcUsd at entry and scales by the percent: 3000 at entry 60000 and
            // 50 percent gives 0.025.
            decimal contractQty = entry > 0m ? btcUsd / entry : 0m;
            decimal qty = contractQty * (btcPercent / 100m);
            if (qty <= 0m)
                return;

            bool isLong = rec == "LONG";

            decimal sl = res.StopLoss;
            decimal tp1 = res.TakeProfit1;
            decimal tp2 = res.TakeProfit2;
            decimal atr = res.Atr;

            decimal originalStopDistance = Math.Abs(entry - sl);
            if (originalStopDistance <= 0m)
                return;

            decimal slExtraAtrMult = 0m;
            decimal tp1ReductionAtrMult = 0m;

            // Re-entry adds 0.35 ATR to the stop and takes 0.20 ATR off TP1; post-win exhaustion
            // adds 0.25 and 0.20; Moderate_A keeps 70 percent of the sums, so re-entry alone there
            // gives 0.245 and 0.14.
            if (isReEntry)
            {
                slExtraAtrMult += 0.35m;
                tp1ReductionAtrMult += 0.20m;
            }

            if (postWinExhaustion)
            {
                slExtraAtrMult += 0.25m;
                tp1ReductionAtrMult += 0.20m;
            }

            if (modelType == TAdvisoryModelType.Moderate_A)
            {
                slExtraAtrMult *= 0.70m;
                tp1ReductionAtrMult *= 0.70m;
            }

            // LONG entry 60000, stop 59500, ATR 400 and stop multiplier 0.245: extra 98, new stop
            // 59402.
            if (slExtraAtrMult > 0m)
            {
                decimal extraSlAmount = slExtraAtrMult * atr;

                if (isLong)
                    sl = entry - (originalStopDistance + extraSlAmount);
                else
                    sl = entry + (originalStopDistance + extraSlAmount);
            }

            originalStopDistance = Math.Abs(entry - sl);

            if (tp1ReductionAtrMult > 0m)
            {
                decimal tp1ReductionAmount = tp1ReductionAtrMult * atr;

                if (isLong)
                {
                    tp1 -= tp1ReductionAmount;
                    // If the reduction crosses entry, TP1 is reset to 0.20 ATR on the profit side;
                    // a set TP2 caps how far TP1 may sit beyond it.
                    if (tp1 <= entry)
                        tp1 = entry + (0.20m * atr);

                    if (tp2 > 0m && tp1 > tp2)
                        tp1 = tp2;
                }
                else
                {
                    tp1 += tp1ReductionAmount;
                    if (tp1 >= entry)
                        tp1 = entry - (0.20m * atr);

                    if (tp2 > 0m && tp1 < tp2)
                        tp1 = tp2;
                }
            }

            res.StopLoss = sl;
            res.TakeProfit1 = tp1;
            res.TakeProfit2 = tp2;

            // Amounts here keep their sign: TP amounts are positive at a profitable level and
            // StopLossAmount is negative on both sides, e.g. LONG stop 59402 from 60000 with
            // quantity 0.025 gives -14.95, unlike the positive amount from
            // RecomputeSLAmountAndPct.
            res.TakeProfit1Amount = isLong
				? (tp1 - entry) * qty
				: (entry - tp1) * qty;

            res.TakeProfit2Amount = tp2 > 0m
				? (isLong ? (tp2 - entry) * qty : (entry - tp2) * qty)
				: 0m;

            res.StopLossAmount = isLong
				? (sl - entry) * qty
				: (entry - sl) * qty;

            // Percents follow the same convention: TP1Pct positive toward profit and SLPct
            // negative, e.g. stop 59402 from 60000 gives about -0.997 for a LONG.
            res.TP1Pct = isLong ? Pct(tp1) : -Pct(tp1);
            res.TP2Pct = tp2 > 0m ? (isLong ? Pct(tp2) : -Pct(tp2)) : 0m;
            res.SLPct = isLong ? Pct(sl) : -Pct(sl);

            res.Rationale.Add(
				$"ReEntryLevelAdjust: reEntry={isReEntry}, postWinExh={postWinExhaustion} → SL/TP1 adjusted."
			);

            res.Rationale.Add(
				$"ReEntryLevelAdjust: SL={res.StopLoss:F2}, TP1={res.TakeProfit1:F2}, TP2={res.TakeProfit2:F2}, TP1%={res.TP1Pct:F3}."
			);
        }




        /// <summary>Micro Flip: emergency exit only when opposite signal is strong.</summary>
private bool mExitMicroFlip(
        BridaVio.Advisory.TAdvisoryResult res,
        bool positionIsLong,
        BinancePositionV3 vPos,
        decimal softStopLoss,
        out string vreason)
{
    // Decides whether an open position should be closed early. All must hold: the advisory points
    // the other way, the last execution close has broken the soft stop by at least 10 percent of
    // ATR (not checked when ATR is 0), the position is at a loss at that close, and the opposite
    // advisory is strong (confidence 84, net EV not negative) or medium (confidence 78, net EV
    // above -0.10, mid closes moving against the position). On true, vreason describes the
    // decision.
    vreason = null;

    if (res == null || vPos == null)
        return false;

    if (softStopLoss <= 0m || res.Entry <= 0m)
        return false;

    string opposite = (res.Recommendation ?? "").Trim().ToUpperInvariant();

    bool isOpposite =
        positionIsLong && opposite == "SHORT" ||
        !positionIsLong && opposite == "LONG";

    if (!isOpposite)
        return false;

    // Falls back to the advisory entry when ExecLastClose is not set.
    decimal close15m =
        res.ExecLastClose > 0m ? res.ExecLastClose : res.Entry;

    bool SoftSLBroken =
        positionIsLong
            ? close15m <= softStopLoss
            : close15m >= softStopLoss;

    if (!SoftSLBroken)
        return false;

    // Long trace: entry 60000, soft stop 59400, ATR 500, close 59300 give a break of 100, above
    // the 50 minimum, and a loss of about 1.17 percent.
    decimal breakDistance = Math.Abs(close15m - softStopLoss);

    // Ignore tiny noise:
    // break must exceed 10% of ATR
    if (res.Atr > 0m && breakDistance < (0.10m * res.Atr))
        return false;

    decimal pnlPct =
        positionIsLong
            ? ((close15m - vPos.EntryPrice) / vPos.EntryPrice) * 100m
            : ((vPos.EntryPrice - close15m) / vPos.EntryPrice) * 100m;

    if (pnlPct >= 0m)
        return false;

    // Smart confirmation by side
    bool strongOppositeSignal =
        res.Confidence >= 84m &&
        res.ExpectedValueNet >= 0m;

    // Confirmation defaults to true when either mid close is missing, so a medium signal then
    // needs only its confidence and net EV.
    bool midSignalConfirms = true;

    if (res.MidLastClose > 0m && res.MidLastLastClose > 0m)
    {
        midSignalConfirms =
            positionIsLong
                ? res.MidLastClose < res.MidLastLastClose
                : res.MidLastClose > res.MidLastLastClose;
    }

    bool mediumSignalWithConfirmation =
        res.Confidence >= 78m &&
        res.ExpectedValueNet > -0.10m &&
        midSignalConfirms;

    if (!strongOppositeSignal && !mediumSignalWithConfirmation)
        return false;

    // The reason names the strong mode whenever both modes hold.
    string mode =
        strongOppositeSignal
            ? "Strong opposite signal"
            : "Medium opposite signal + 4h confirmation";

    vreason =
        $"SOFT_SL_MICRO_FLIP: {(positionIsLong ? "LONG" : "SHORT")} soft SL broken by 15m close. " +
        $"Close15m={close15m:F2}, SoftSL={softStopLoss:F2}, BreakDist={breakDistance:F2}, " +
        $"PnL={pnlPct:+0.00;-0.00}%, Opposite={opposite}, Conf={res.Confidence:F1}, " +
        $"EVNet={res.ExpectedValueNet:F2}, MidConfirm={midSignalConfirms}, Mode={mode}.";

    return true;
}


        /// <summary>Micro Flip: cierre temprano cuando hay opuesto fuerte y la posición está en pérdida.</summary>
        private bool mExitMicroFlipOld(BridaVio.Advisory.TAdvisoryResult res, bool positionIsLong, BinancePositionV3 vPos, out string vreason)
        {
            // Simpler micro-flip test using the advisory entry as the current price: opposite
            // direction, confidence at least 85, positive gross EV, and the position at a loss.
            vreason = null;

            string opposite = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            bool isOpposite =
                (positionIsLong && opposite == "SHORT") ||
                (!positionIsLong && opposite == "LONG");

            if (!isOpposite)
                return false;

            // Requisitos MVP
            if (res.Confidence < 85) return false;
            if (res.ExpectedValue <= 0m) return false;

            // P&L actual: >0 = ganancia

            decimal pnlPct;
            // A long entered at 60000 with advisory entry 59700 is at a loss of 0.5 percent, which
            // qualifies.
            decimal pric = res.Entry;

            if (positionIsLong)
            {
                pnlPct = ((pric - vPos.EntryPrice) / vPos.EntryPrice) * 100m;
            }
            else
            {
                pnlPct = ((vPos.EntryPrice - pric) / vPos.EntryPrice) * 100m;
            }

            if (pnlPct >= 0m)
                return false;

            vreason = $"MICRO_FLIP: {(positionIsLong ? "LONG" : "SHORT")} in loss ({pnlPct:+0.00;-0.00}%), " +
                      $"opposite {opposite} signal Conf={res.Confidence}, EV={res.ExpectedValue:F2}";

            return true;
        }

        /// <summary>Micro Flip: cierre temprano cuando hay opuesto fuerte y la posición está en pérdida.</summary>
        private bool mExitMicroFlipOldV2080(BridaVio.Advisory.TAdvisoryResult res, bool positionIsLong, BinancePositionV3 vPos, out string vreason)
        {
            // Delegates to TAdvisoryEngine.mShouldEmergencyExit_MicroFlip with the advisory's
            // execution candles, the index of the last one, EMA50 and ATR.
            vreason = null;
            var i = res.ExecCandlesUsed.Count - 1;
            var res1 = TAdvisoryEngine.mShouldEmergencyExit_MicroFlip(res.ExecCandlesUsed.ToArray(), i, positionIsLong, vPos.EntryPrice, res.Ema50, res.Atr, out vreason);

            return res1;
        }

		// ---------- EXECUTION WRAPPERS ----------

		private async Task<TFuturesExecResult> TryScaleInExistingPositionAsync(
		string symbol,
		string tf,
		BridaVio.Advisory.TAdvisoryResult res,
		BridaVio.Advisory.TAdvisorySignal signal,
		NetGate gate,
		int leverage)
		{
			// Adds to an open position in the signal's direction instead of opening a new one.
			// Each guard that fails writes a reason onto the new signal and a rationale line and
			// returns null: failed gate, no exchange position, opposite direction, no active
			// executed signal or one with an empty Id, a setup not better on confidence, net EV
			// and net risk/reward together, too little unrealized profit, two scale-ins already
			// done, or spacing under 0.50 ATR.
			if (gate == null || !gate.Ok)
			{
				signal.ExecutionSkippedReason = "ScaleInBlocked_GateFailed";
				res.Rationale.Add("Scale-in blocked: gate failed.");
				return null;
			}

			var position = await _botCtrl.mGetFirstOpenPosition(symbol);

			if (position == null || Math.Abs(position.PositionAmt) <= 0m)
			{
				signal.ExecutionSkippedReason = "ScaleInBlocked_NoExchangePosition";
				res.Rationale.Add("Scale-in blocked: no open exchange position found.");
				return null;
			}

			// Unlike the tick's micro-flip logic, a Short-side position counts as long here when
			// PositionAmt is positive.
			bool currentIsLong =
				position.PositionSide == PositionSide.Short
					? position.PositionAmt > 0m
					: position.PositionSide == PositionSide.Long;

			bool incomingIsLong =
				string.Equals(res.Recommendation, "LONG", StringComparison.OrdinalIgnoreCase);

			if (currentIsLong != incomingIsLong)
			{
				signal.ExecutionSkippedReason = "ScaleInBlocked_OppositeDirection";
				res.Rationale.Add("Scale-in blocked: open position direction differs from signal.");
				return null;
			}

			// The last executed open signal for this symbol, timeframe and direction; its Id is
			// what the scale-in order is recorded against.
			var activeSignal = TAdvisorySignalTracker.GetLastExecutedOpenSignal(symbol, tf, res.Recommendation);

			if (activeSignal == null)
			{
				signal.ExecutionSkippedReason = "ScaleInBlocked_NoActiveSignal";
				res.Rationale.Add("Scale-in blocked: no active executed signal reference found.");
				return null;
			}

			if (activeSignal.Id == Guid.Empty)
			{
				signal.ExecutionSkippedReason = "ScaleInBlocked_MissingPositionRecordId";
				res.Rationale.Add("Scale-in blocked: active signal has no PositionRecordId.");
				return null;
			}

			// Exigencia mínima: no hacer DCA por inercia. Solo si el nuevo setup está materialmente mejor.
			bool confidenceImproved = res.Confidence >= activeSignal.Confidence + 3;
			// Confidence must rise by at least 3 points and both net EV and net risk/reward must
			// be strictly higher: 83 against an active 80 qualifies, 82 does not.
			bool evImproved = res.ExpectedValueNet > activeSignal.ExpectedValueNet;
			bool rrImproved = res.RiskRewardRatioNet > activeSignal.RiskRewardRatioNet;

			if (!(confidenceImproved && evImproved && rrImproved))
			{
				signal.ExecutionSkippedReason = "ScaleInBlocked_NotBetter";
				res.Rationale.Add("Scale-in blocked: signal is not materially better than active signal.");
				return null;
			}

			decimal currentQty = Math.Abs(position.PositionAmt);
			decimal incomingQty = res.BTCToTrade;

			decimal unrealizedGrossUsd = incomingIsLong
				? (res.Entry - position.EntryPrice) * currentQty
				: (position.EntryPrice - res.Entry) * currentQty;

			// Unrealized profit is measured at the new advisory entry on the current size: long
			// 0.1 at 60000 with entry 60200 gives 20, against a minimum of 0.575 when the cost
			// estimate is missing (1.15 × 0.50).
			decimal tradeCostEstimate = res.TradeCostEstimate > 0m
				? res.TradeCostEstimate
				: 1.15m;

			decimal minUnrealizedUsd = tradeCostEstimate * 0.50m;

			// No promediar posición recién abierta ni perdedora.
			if (unrealizedGrossUsd < minUnrealizedUsd)
			{
				signal.ExecutionSkippedReason = "ScaleInBlocked_UnrealizedTooSmall";
				res.Rationale.Add(
					$"Scale-in blocked: unrealized={unrealizedGrossUsd:F2}, required={minUnrealizedUsd:F2}."
				);
				return null;
			}

			int maxScaleIns = 2;

			// The count lives on the active signal and rises only after a successful scale-in.
			if (activeSignal.ScaleInCount >= maxScaleIns)
			{
				signal.ExecutionSkippedReason = "ScaleInBlocked_MaxScaleIns";
				res.Rationale.Add(
					$"Scale-in blocked: max scale-ins reached {activeSignal.ScaleInCount}/{maxScaleIns}."
				);
				return null;
			}

			// Espaciamiento mínimo entre scale-ins.
			if (activeSignal.LastScaleInPrice > 0m && res.Atr > 0m)
			{
				// Spacing from the previous scale-in: 60000 to 60150 with ATR 400 is 0.375 ATR,
				// under 0.50, so blocked. Not checked when there was no earlier scale-in or ATR is
				// 0.
				decimal scaleDistanceAtr =
					Math.Abs(res.Entry - activeSignal.LastScaleInPrice) / res.Atr;

				decimal minScaleDistanceAtr = 0.50m;

				if (scaleDistanceAtr < minScaleDistanceAtr)
				{
					signal.ExecutionSkippedReason = "ScaleInBlocked_InsufficientSpacing";
					res.Rationale.Add(
						$"Scale-in blocked: spacing {scaleDistanceAtr:F2} ATR < {minScaleDistanceAtr:F2} ATR."
					);
					return null;
				}
			}

			// Base conservadora: no usar CurrentQty si ya fue inflada.
			decimal originalQty = activeSignal.BaseQty > 0m
				? activeSignal.BaseQty
				: currentQty;

			// Total exposure is capped at 1.8 times the active signal's BaseQty, or the current
			// size when that is unset, and one step may add at most half the current size.
			decimal maxTotalQty = originalQty * 1.80m;

			// Máximo 50% adicional por scale-in, contra la posición actual.
			decimal maxAddByGrowthStep =
				currentQty * 0.50m;

			// Qty restante para no pasar +80% total contra original.
			decimal remainingByCap =
				maxTotalQty - currentQty;

			// Base 0.10, current 0.15, incoming 0.08: cap 0.18, step limit 0.075, room 0.03, so
			// 0.03 is added. A current size at or above the cap leaves nothing to add and blocks.
			decimal addQty = Math.Min(
				incomingQty,
				Math.Min(maxAddByGrowthStep, remainingByCap)
			);

			if (addQty <= 0m)
			{
				signal.ExecutionSkippedReason = "ScaleInBlocked_NoCapacity";
				res.Rationale.Add("Scale-in blocked: no remaining exposure capacity.");
				return null;
			}

			decimal originalScaleQty = res.BTCToTrade;

			// BTCToTrade holds the add size only for the order call and is restored afterwards, so
			// the advisory keeps its full size; an exception from the call propagates before the
			// restore.
			res.BTCToTrade = addQty;

			var result = await mExecuteFutureScaleInSafe(
				activeSignal.Id,
				res,
				incomingIsLong,
				leverage,
				symbol,
				tf
			);

			res.BTCToTrade = originalScaleQty;

			if (result == null || !result.Success)
			{
				signal.ExecutionSkippedReason =
					"ScaleInExecuteFailed";

				res.Rationale.Add(
					"Scale-in failed: " +
					(result?.Message ?? "null execution result")
				);

				return result;
			}

			// Marca activa/agrupa la señal nueva contra la original
			activeSignal.ScaleInCount += 1;
			// Counters on the active signal change only after success; persistence comes from the
			// caller's mSaveToDisk.
			activeSignal.LastScaleInPrice = res.Entry;
			activeSignal.ScaledQty += addQty;

			signal.IsScaleIn = true;
			signal.ParentSignalId = activeSignal.Id;
			signal.ExecutedOnBinance = true;
			signal.AutoOpenExecuted = true;
			signal.ExecutionSkippedReason = null;

			res.Rationale.Add(
				$"Scale-in executed: AddQty={addQty}, CurrentQtyBefore={currentQty}, " +
				$"IncomingQty={incomingQty}, MaxTotalQty={maxTotalQty}, " +
				$"ScaleInCount={activeSignal.ScaleInCount}/{maxScaleIns}."
			);

            return result;
		}

		/// <summary>
		/// True when the last closed signal for the symbol and timeframe has the advisory's
		/// direction (case-insensitive), closed as a Win and closed under two hours ago; a missing
		/// close time or any mismatch gives false.
		/// </summary>
		private bool IsPostWinResetBlocked(
            string symbol,
            string tf,
            BridaVio.Advisory.TAdvisoryResult res)
        {

            var ultimaClosed = TAdvisorySignalTracker.GetLastClosedSignal(symbol, tf);

            if (ultimaClosed == null || ultimaClosed.ClosedAt == null)
                return false;

            bool sameDirection =
                string.Equals(ultimaClosed.Direction, res.Recommendation, StringComparison.OrdinalIgnoreCase);

            if (!sameDirection)
                return false;

            if (ultimaClosed.Outcome != TAdvisorySignalOutcome.Win)
                return false;

            var closedAgo = DateTime.UtcNow - ultimaClosed.ClosedAt.Value;

            if (closedAgo >= TimeSpan.FromHours(2))
                return false;

            return true;
        }



        /// <summary>
        /// Builds three stop levels on the advisory: strategy is the original StopLoss, soft is the
        /// wider of that and entry ± atrMin × ATR, and hard sits 15 percent of the
        /// entry-to-liquidation distance inside liquidation, never closer to entry than soft.
        /// Nothing changes when entry or stop is not positive; rec, not res.Recommendation, decides
        /// the side.
        /// </summary>
        private void PrepareStopLossLayers(
            BridaVio.Advisory.TAdvisoryResult res,
            string rec)
        {
            if (res == null)
                return;

            if (res.Entry <= 0m || res.StopLoss <= 0m)
                return;

            bool isLong = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);

            // 1) Strategy SL = SL originalmente calculado
            res.StrategyStopLoss = res.StopLoss;

            // Base para SoftSL
            decimal baseSoftSl = res.StrategyStopLoss;

            // 2) Soft SL = SL original + ATR dinámico
            if (res.Atr > 0m)
            {
                // atrMin is 3.0 for confidence at least 85, net EV at least 0.30, net risk/reward
                // at least 0.65 and no post-win exhaustion; 2.5 for confidence at least 80 with
                // net EV at least 0.15; otherwise 1.8.
                decimal atrMin = 1.8m;
                if (res.Confidence >= 85m &&
                    res.ExpectedValueNet >= 0.30m &&
                    res.RiskRewardRatioNet >= 0.65m &&
                    !res.PostWinExhaustion)
                {
                    atrMin = 3.0m;
                }
                else if (res.Confidence >= 80m &&
                         res.ExpectedValueNet >= 0.15m)
                {
                    atrMin = 2.5m;
                }

                decimal atrExtraSl =
                    isLong
                        ? res.Entry - (atrMin * res.Atr)
                        : res.Entry + (atrMin * res.Atr);

                decimal existingDist =
                    Math.Abs(res.Entry - res.StrategyStopLoss);

                // LONG entry 60000, ATR 400, atrMin 3.0 give 58800; the original stop 59500 is
                // only 500 away, so the soft stop becomes 58800. Without ATR the soft stop equals
                // the strategy stop.
                baseSoftSl =
                    Math.Abs(res.Entry - atrExtraSl) > existingDist
                        ? atrExtraSl
                        : res.StrategyStopLoss;
            }

            res.SoftStopLoss = baseSoftSl;

            // 3) Hard SL inicial = mismo que SoftSL, ajustado contra Liquidation

            decimal hardSl = res.SoftStopLoss;

            // Without a liquidation price the hard stop equals the soft stop.
            if (res.Liquidation > 0m)
            {
                decimal hardGapPct = 0.15m;
                // LONG entry 60000 with liquidation 56000 gives gap 600 and a hard stop of 56600;
                // a soft stop of 58800 leaves it there, while a soft stop of 56300 pulls it down
                // to 56300.
                decimal hardGap = Math.Abs(res.Entry - res.Liquidation) * hardGapPct;

                hardSl =
                    isLong
                        ? res.Liquidation + hardGap
                        : res.Liquidation - hardGap;

                // El HardSL nunca puede exceder el SoftSL
                if (isLong)
                {
                    if (hardSl > res.SoftStopLoss)
                        hardSl = res.SoftStopLoss;

                    // If that leaves the hard stop at or past liquidation, it is put back at
                    // liquidation plus the gap.
                    if (hardSl <= res.Liquidation)
                        hardSl = res.Liquidation + hardGap;
                }
                else
                {
                    if (hardSl < res.SoftStopLoss)
                        hardSl = res.SoftStopLoss;

                    if (hardSl >= res.Liquidation)
                        hardSl = res.Liquidation - hardGap;
                }

            }

            res.HardStopLoss = hardSl;
            // True whenever hard and strategy stops differ, including the case without a
            // liquidation price where the hard stop equals a wider soft stop.
            res.HardStopLossApplied = res.HardStopLoss != res.StrategyStopLoss;

            res.Rationale.Add(
                $"SL Layers prepared: StrategySL={res.StrategyStopLoss:F2}, " +
                $"SoftSL={res.SoftStopLoss:F2}, HardSL={res.HardStopLoss:F2}, " +
                $"Liq={res.Liquidation:F2}."
            );
        }

        /// <summary>
        /// Replaces StopLoss with entry ± atrMin × ATR when that is wider than the current stop and
        /// TP1 distance over the new stop distance is at least 0.40, then recomputes the stop
        /// amount and percent; atrMin uses the same tiers as PrepareStopLossLayers.
        /// </summary>
        private void ApplyAdaptiveAtrStopLossOld(
            BridaVio.Advisory.TAdvisoryResult res,
            string rec)
        {
            if (res == null)
                return;

            if (res.Atr <= 0m ||
                res.Entry <= 0m ||
                res.TakeProfit1 <= 0m)
            {
                return;
            }

            bool isLong = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);

            decimal atrMin = 1.8m;

            if (res.Confidence >= 85m &&
                    res.ExpectedValueNet >= 0.30m &&
                    res.RiskRewardRatioNet >= 0.65m &&
                    !res.PostWinExhaustion)
            {
                atrMin = 3.0m;
            }
            else if (res.Confidence >= 80m &&
                     res.ExpectedValueNet >= 0.15m)
            {
                atrMin = 2.5m;
            }

            decimal adaptivePreRiskSl;

            if (isLong)
            {
                adaptivePreRiskSl = res.Entry - (atrMin * res.Atr);
            }
            else
            {
                adaptivePreRiskSl = res.Entry + (atrMin * res.Atr);
            }

            decimal tpDistance = Math.Abs(res.TakeProfit1 - res.Entry);
            decimal slDistance = Math.Abs(res.Entry - adaptivePreRiskSl);

            if (slDistance <= 0m)
                return;

            // Entry 60000, ATR 400, atrMin 1.8 give a stop at 59280; TP1 60500 makes the ratio 500
            // / 720 ≈ 0.69, so it proceeds and replaces an existing stop at 59500.
            decimal rr = tpDistance / slDistance;

			      if (rr < 0.40m)
			{
				res.Rationale.Add(
						$"Adaptive ATR SL skipped: RR={rr:F2} below minimum."
					);
				return;
			}

            decimal oldDistance = Math.Abs(res.Entry - res.StopLoss);

            if (Math.Abs(res.Entry - adaptivePreRiskSl) > oldDistance)
			{
				decimal oldSl = res.StopLoss;

				res.StopLoss = adaptivePreRiskSl;

				RecomputeSLAmountAndPct(res);

				res.Rationale.Add(
						$"Adaptive ATR SL applied: ATRx={atrMin:F1}, " +
						$"OldSL={oldSl:F2}, NewSL={res.StopLoss:F2}"
					);
			}
			else
            {
                res.Rationale.Add(
                    "Adaptive ATR SL skipped: existing SL already wider."
                );
            }
        }

		
		/// <summary>
		/// Sends a new futures order with TP and stop through the bot controller, using the hard
		/// stop when set. With a remote block active it returns a freshly constructed
		/// TFuturesExecResult and sends nothing; the tick reads that result through Success.
		/// </summary>
		private async Task<TFuturesExecResult> mExecuteFutureSafe(
            BridaVio.Advisory.TAdvisoryResult res,
            bool isLong,
            int leverage,
            decimal btc,
            decimal btcperc,
            decimal confthr,
            string symbol,
            string tf)
        {
            decimal slFinal = (res.HardStopLoss > 0m) ? res.HardStopLoss : res.StopLoss;
            var symbol1 = symbol;
            var result = new TFuturesExecResult();

            if (!_botCtrl.BlockByRemoteAdmin)
                result = await _botCtrl.mOpenFuturesTPSL(
                    symbol1,
                    isLong,
                    leverage,
                    res.BTCToTrade,
                    res.TakeProfit1,
                    slFinal
                );

            return result;

        }

        /// <summary>
        /// Scale-in counterpart recorded against positionRecordId; it sends the advisory's StopLoss
        /// rather than the hard stop, and whatever quantity the caller placed in BTCToTrade.
        /// </summary>
        private async Task<TFuturesExecResult> mExecuteFutureScaleInSafe(
            Guid positionRecordId,
            BridaVio.Advisory.TAdvisoryResult res,
            bool isLong,
            int leverage,
            string symbol,
            string tf
       )
        {
            var r = new TFuturesExecResult();

            if (!_botCtrl.BlockByRemoteAdmin)
                r = await _botCtrl.mScaleInFuturesTPSL(
                        positionRecordId,
                        symbol,
                        isLong,
                        leverage,
                        res.BTCToTrade,
                        res.TakeProfit1,
                        res.StopLoss
                    );

            return r;
        }
    }
}
