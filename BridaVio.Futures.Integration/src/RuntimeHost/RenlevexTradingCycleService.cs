/*
 * Runs one BTCUSDT futures cycle. RunAsync checks the licence, runs AdvisorTickCoreAsync, then
 * settles tracked signals against the latest price and reports duration, whether the tracker grew,
 * and the futures USDT balance. AdvisorTickCoreAsync fetches the balance and gets one advisory
 * result. It may close an open position early on a micro-flip, then filters the signal through
 * dedupe, cooldown and re-entry rules before registering it with the static signal tracker.
 * Signals that are strong enough are scored by EvaluateNetGate and, when auto-execution and
 * compliance allow, sized and sent with TP1 and a hard stop. The only state carried between cycles
 * in this object is the last alert key. Everything else lives in the shared tracker, the cooldown
 * registry and the bot controller.
 */
#define Centralized_Futures_Cycle
using GallaVia;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using BridaVio.Advisory;
using BridaVio.Compliance;
using BridaVio.Futures.Core.Models;
using BridaVio.Risk;
using MeldaNo.Logger;
using Logger = MeldaNo.Logger;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    /// <summary>
    /// Every field except _lastAlertKey is set once in the constructor. _lastAlertKey is read and
    /// written inside each tick without any locking.
    /// </summary>
    public sealed class RenlevexTradingCycleService
    {
        /// <summary>
        /// Source of prices, balances and open positions, and the route for closing positions and
        /// placing orders. It also supplies the futures tracker engines used for sizing and the
        /// remote-admin block flag checked before execution and alerts.
        /// </summary>
        private readonly TBotController _botCtrl;
        /// <summary>
        /// Produces the advisory result for each tick and exposes the pre-order risk gate that
        /// mExecuteFutureSafe consults just before sending an order.
        /// </summary>
        private readonly TAdvisoryService _advisorService;
        /// <summary>
        /// Read by RunAsync for the licence check and by the alert step, which sends mail to the
        /// licensed user's address.
        /// </summary>
        private readonly global::TBridaVioLicenseManager _licenseManager;
        /// <summary>
        /// Invoked again at several points in a cycle rather than once, so later steps see the
        /// setting values current at that moment. Only ReadAdvisorInputs and RunAsync guard against
        /// a null result.
        /// </summary>
        private readonly Func<TradingSettings> _settingsProvider;
        /// <summary>
        /// Stamped onto every registered signal and passed to the alert email builder. It is
        /// "unknown" when the constructor gets a blank value.
        /// </summary>
        private readonly string _currentVersion;
        /// <summary>
        /// Key of the last signal that got past the NO TRADE check. A tick producing the same key
        /// returns before any cooldown work, so each symbol, timeframe, direction, entry and
        /// confidence combination is processed once until one of them changes.
        /// </summary>
        private string _lastAlertKey;
        /// <summary>
        /// Asked before every possible auto-execution. A refusal switches auto-execution off for
        /// the rest of that tick only.
        /// </summary>
        private readonly IRenlevexComplianceManager _compliance;
        private const bool EnableLiveBinanceTest = true;

        /// <summary>
        /// All collaborators are required and checked here, so the rest of the class dereferences
        /// them without null checks. Only the version string falls back to a default.
        /// </summary>
        public RenlevexTradingCycleService(
            TBotController botCtrl,
            TAdvisoryService advisorService,
            global::TBridaVioLicenseManager licenseManager,
            Func<TradingSettings> settingsProvider,
            string currentVersion,
            IRenlevexComplianceManager vcompmanager)
        {
            _compliance = vcompmanager ?? throw new ArgumentNullException(nameof(vcompmanager));
            _botCtrl = botCtrl ?? throw new ArgumentNullException(nameof(botCtrl));
            _advisorService = advisorService ?? throw new ArgumentNullException(nameof(advisorService));
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
            _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
            _currentVersion = string.IsNullOrWhiteSpace(currentVersion) ? "unknown" : currentVersion;
        }


        /// <summary>
        /// Runs only the advisor tick, without the licence check or the price-based signal
        /// evaluation, and leaves Balance unset. It never throws: cancellation and other exceptions
        /// come back as Success=false with the exception attached.
        /// </summary>
        public async Task<TradingCycleResult> RunAsyncOld(System.Threading.CancellationToken cancellationToken)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Tracker count before the tick. NewSignal is true only when the count afterwards is
            // larger, so a tick that registers nothing, or a tracker that drops entries, reports
            // false.
            var before = TAdvisorySignalTracker.mGetAllSignals().Count;
            try
            {
                await AdvisorTickCoreAsync(cancellationToken).ConfigureAwait(false);
                // The tick checks the token only at its start, so this catches a cancellation
                // requested while the tick was running.
                cancellationToken.ThrowIfCancellationRequested();
                var after = TAdvisorySignalTracker.mGetAllSignals().Count;
                sw.Stop();
                return new TradingCycleResult
                {
                    Success = true,
                    NewSignal = after > before,
                    Duration = sw.Elapsed,
                    Message = after > before ? "RENLEVEX futures analysis completed; a new signal was tracked." : "RENLEVEX futures analysis completed."
                };
            }
            catch (OperationCanceledException exception)
            {
                // Cancellation is reported without logging; the caller sees it only through the
                // result's message and Error.
                sw.Stop();
                return new TradingCycleResult { Success = false, NewSignal = false, Duration = sw.Elapsed, Message = "RENLEVEX futures analysis was cancelled.", Error = exception };
            }
            catch (Exception exception)
            {
                sw.Stop();
                // Any other failure is logged with the full exception text and returned, so
                // callers never need their own try/catch.
                Logger.TLogger.mLog("[NewUI] Futures cycle failed: " + exception);
                return new TradingCycleResult { Success = false, NewSignal = false, Duration = sw.Elapsed, Message = exception.Message, Error = exception };
            }
        }
        /// <summary>
        /// Same result contract as RunAsyncOld, plus the balance. On success Balance is the futures
        /// USDT balance from the tick, or 0 when the licence check skipped it. On any failure
        /// Balance is null. After the tick it always evaluates tracked BTCUSDT signals against the
        /// latest price.
        /// </summary>
        public async Task<TradingCycleResult> RunAsync(System.Threading.CancellationToken cancellationToken)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var before = TAdvisorySignalTracker.mGetAllSignals().Count;
            try
            {
                // Stays 0 when the licence is rejected, so a failed licence still gives a
                // successful result with a zero balance rather than a null one.
                decimal balance = new decimal();
                // The tick needs a user object, a valid licence and at least one day left.
                // Otherwise only a log line is written and the cycle continues to the signal
                // evaluation below.
                if (_licenseManager.BridaVioUser == null || !_licenseManager.BridaVioUser.LicenseInfo.ValidLicense || _licenseManager.BridaVioUser.LicenseInfo.mGetDaysLeft() <= 0)
                {
                    Logger.TLogger.mLog("[LicenseManager] Invalid License or License Expired: ");
                }
                else
                {
                    balance = await AdvisorTickCoreAsync(cancellationToken).ConfigureAwait(false);
                }

                // Stops the cycle before the price request when cancellation came in during the
                // tick.
                cancellationToken.ThrowIfCancellationRequested();

                var symbol = "BTCUSDT";
                // The last price is fetched independently of the tick. A missing or non-positive
                // quote skips signal evaluation without an error.
                decimal? last = await _botCtrl.mCheckPrice(symbol).ConfigureAwait(false);
                if (last.HasValue && last.Value > 0m)
                {
                    // A null settings result or a non-positive expiration falls back to 24 hours.
                    // Example: SignalExpirationHours=6 gives a 6-hour window, and 0 gives 24.
                    var tr = _settingsProvider?.Invoke();
                    int hrs = (tr != null && tr.SignalExpirationHours > 0) ? tr.SignalExpirationHours : 24;
                    // Tracked signals are settled against the latest price even when the licence
                    // check failed and no new analysis ran.
                    TAdvisorySignalTracker.mEvaluateSignals(symbol, last.Value, TimeSpan.FromHours(hrs));
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Counted after evaluation, so NewSignal reflects growth across both the tick and
                // the evaluation.
                var after = TAdvisorySignalTracker.mGetAllSignals().Count;
                sw.Stop();

                return new TradingCycleResult
                {
                    Success = true,
                    NewSignal = after > before,
                    Duration = sw.Elapsed,
                    Message = after > before ? "RENLEVEX futures analysis completed; a new signal was tracked." : "RENLEVEX futures analysis completed.",
                    Balance = balance

                };
            }
            catch (OperationCanceledException exception)
            {
                sw.Stop();
                return new TradingCycleResult { Success = false, NewSignal = false, Duration = sw.Elapsed, Message = "RENLEVEX futures analysis was cancelled.", Error = exception, Balance = null };
            }
            catch (Exception exception)
            {
                sw.Stop();
                Logger.TLogger.mLog("[NewUI] Futures cycle failed: " + exception);

                return new TradingCycleResult { Success = false, NewSignal = false, Duration = sw.Elapsed, Message = exception.Message, Balance = null, Error = exception };
            }
        }

        /// <summary>
        /// Turns the current settings into the tick's inputs. Missing or non-positive values are
        /// replaced by defaults: timeframe 24h, leverage 15, balance utilisation 15%, confidence
        /// threshold 80 and model Moderate_A. The symbol is always BTCUSDT and btcUsd is always 0,
        /// so AdvisorTickCoreAsync always fetches the exchange balance itself.
        /// </summary>
        private (string symbol, string tf, decimal btcUsd, int leverage, decimal btcPercent, decimal confThreshold, TAdvisoryModelType modelType, bool enableTp2, bool enableAdaptiveAllocation) ReadAdvisorInputs()
        {
            // A null settings object becomes a fresh TradingSettings, so every value below falls
            // to its default.
            var settings = _settingsProvider() ?? new TradingSettings();

            string symbol = "BTCUSDT";
            // A non-blank timeframe is trimmed, so " 4h " is used as "4h". Cooldown and tracker
            // lookups later compare against this trimmed text.
            string tf = string.IsNullOrWhiteSpace(settings.Timeframe) ? "24h" : settings.Timeframe.Trim();
            int leverage = settings.Leverage <= 0 ? 15 : settings.Leverage;
            decimal btcUsd = 0m;
            decimal btcPercent = settings.AccountBalanceUtilizationPct <= 0 ? 15 : (decimal)settings.AccountBalanceUtilizationPct;
            decimal confThreshold = settings.ConfidenceThreshold <= 0 ? 80 : (decimal)settings.ConfidenceThreshold;
            // A null model name is replaced before the lookup. What an unrecognised name maps to
            // is decided inside mGetModelType.
            var modelType = TAdvisoryService.mGetModelType(settings.Model ?? "Moderate_A");
            return (symbol, tf, btcUsd, leverage, btcPercent, confThreshold, modelType, settings.UseTp2, settings.UseAdaptiveAllocation);
        }

        /// <summary>
        /// Rewrites TakeProfit1Amount in USDT and TP1Pct from Entry, TakeProfit1 and BTCToTrade. It
        /// is called after TP1 or the quantity changes. A non-positive entry, TP1 or quantity
        /// leaves both fields untouched. Example: LONG entry 60000, TP1 60600, qty 0.01 gives 6
        /// USDT and TP1Pct 1. SHORT entry 60000, TP1 59400 gives 6 USDT, and the raw -1% is flipped
        /// to TP1Pct 1.
        /// </summary>
        private static void RecomputeTp1AmountAndPct(BridaVio.Advisory.TAdvisoryResult res)
        {
            if (res == null) return;

            if (res.Entry <= 0m || res.TakeProfit1 <= 0m || res.BTCToTrade <= 0m)
                return;

            // Any recommendation other than LONG, in any letter case, is treated as a short.
            bool isLong = string.Equals(res.Recommendation, "LONG", StringComparison.OrdinalIgnoreCase);

            decimal qty = res.BTCToTrade;

            // TP1 USDT amount
            res.TakeProfit1Amount =
                isLong
                    ? (res.TakeProfit1 - res.Entry) * qty
                    : (res.Entry - res.TakeProfit1) * qty;

            // TP1 percentage (signed)
            decimal pctRaw =
                (res.TakeProfit1 - res.Entry) / res.Entry * 100m;

            // The sign is flipped for shorts so that a TP1 on the profitable side reads as a
            // positive percentage in both directions.
            res.TP1Pct = isLong ? pctRaw : -pctRaw;
        }

        /// <summary>
        /// Rewrites StopLossAmount as a positive USDT loss and SLPct as a non-positive percentage
        /// from Entry, StopLoss and BTCToTrade. It does nothing when any of them is non-positive.
        /// Example: LONG entry 60000, SL 59400, qty 0.01 gives a distance of 600, an amount of 6
        /// and SLPct -1.
        /// </summary>
        private static void RecomputeSLAmountAndPct(BridaVio.Advisory.TAdvisoryResult res)
        {
            if (res == null) return;

            if (res.Entry <= 0m || res.StopLoss <= 0m || res.BTCToTrade <= 0m)
                return;

            bool isLong = string.Equals(res.Recommendation, "LONG", StringComparison.OrdinalIgnoreCase);

            decimal qty = res.BTCToTrade;

            decimal distance =
                isLong
                    ? (res.Entry - res.StopLoss)
                    : (res.StopLoss - res.Entry);

            // A stop on the profit side of entry gives a negative distance. Taking the absolute
            // value keeps StopLossAmount a loss-sized positive number instead of a gain.
            if (distance < 0m)
                distance = Math.Abs(distance); // safety: always absolute distance

            res.StopLossAmount = distance * qty;

            decimal pctAbs =
                (distance / res.Entry) * 100m;

            // Always zero or negative in both directions, unlike TP1Pct, which follows the
            // direction.
            res.SLPct = -pctAbs;

        }

        /// <summary>
        /// One analysis-to-execution pass. It returns the futures USDT balance fetched at the
        /// start, or a fresh one after a successful order, and every early exit returns the
        /// starting balance. The token is checked only at entry, so once past that point the pass
        /// runs to completion, order included. The micro-flip exit runs before dedupe and cooldown,
        /// so an opposite signal that is later suppressed can still close a losing position.
        /// Registration happens before the re-entry and execution checks, so skipped signals are
        /// saved with their reasons.
        /// </summary>
        private async Task<decimal> AdvisorTickCoreAsync(System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var (symbol, tf, btcUsd, leverage, btcPercent, confThreshold, modelType, enableTp2, enableAdaptiveAllocation) = ReadAdvisorInputs();
            bool noBalanceMode = false;
            // btcUsd from ReadAdvisorInputs is always 0, so this fetch runs on every pass. Only
            // the first value of the returned pair is used as the balance.
            if (btcUsd <= 10)
            {
                (decimal f, decimal u) = await _botCtrl.mGetFutureUsdtBalance();
                btcUsd = f;
            }
            // Example: a 1000 USDT balance at 15x and 15% gives fixedBTCAmount 150, fixedNominal
            // 15000 and fixedMarginUse 2250. The percentage and the two amounts feed the alert
            // email and are recomputed if adaptive allocation changes the percentage.
            var fixedBTCAmount = btcUsd * (btcPercent / 100);
            var fixedNominal = btcUsd * leverage;
            var fixedMarginUse = fixedNominal * (btcPercent / 100);
            // The tuple is a value copy taken before the zero-balance fallback below, so it keeps
            // the original fixedNominal even when the local is replaced.
            var fixedValues = (symbol, tf, btcUsd, leverage, btcPercent, fixedBTCAmount, fixedNominal, fixedMarginUse);


            // A zero balance would give the engine zero exposure, so 100 × leverage is used
            // instead (1500 at 15x) and noBalanceMode is set. The signal is still analysed,
            // tracked and alerted, but execution is refused later.
            if (fixedNominal == 0)
            {
                fixedNominal = 100 * leverage;
                noBalanceMode = true;
            }
            // ---------------------------------------------
            // F) Run engine analysis (one-shot)
            // ---------------------------------------------
            var res = await _advisorService.mGenerateAdvisory(
                vsymbol: symbol,
                vtimeframe: tf,
                btcTrade: fixedNominal,                 // core expects USDT (BTC * leverage as proxy exposure cap)
                btcTradePercent: btcPercent,
                vmodeltype: modelType,
                vuseTP2: enableTp2,
                leverage: leverage
                );

            // With no result there is nothing to filter, so the pass ends before the micro-flip
            // check and before any tracking.
            if (res == null)
                return btcUsd;

            // =========================================================
            // MICRO-FLIP EXIT: close an open position early when an
            // opposite signal breaks its soft SL.
            // =========================================================
            var pos = await _botCtrl.mGetFirstOpenPosition(symbol);
            // Only the first open position on the symbol is examined, and only when its amount is
            // non-zero in either direction.
            if (pos != null && Math.Abs(pos.PositionAmt) > 0)
            {
                // Determine position direction
                string posSide = "";
                bool isLong = false;

                // In one-way mode the side is not reported, so it is inferred from the sign of
                // the position amount: 0.01 is long, and -0.01 is short.
                if (pos.PositionSide == PositionSide.Both)
                {
                    // Fallback if hedge mode disabled
                    if (pos.PositionAmt > 0m)
                        isLong = true;
                    else
                        isLong = false;
                }
                else
                {
                    isLong = (pos.PositionSide == PositionSide.Long);
                }

                // ---- Soft SL from current signal (no signal creation) ----
                var activeSignalForMicro = TAdvisorySignalTracker.GetLastExecutedOpenSignal(symbol, tf);
                // Uses the soft SL stored on the last executed open signal when it has one.
                // Otherwise it derives a level 1.2 ATR beyond the exchange entry price. Example: a
                // long from 60000 with ATR 500 gives 59400, and a short gives 60600.
                decimal softStopLossForMicro =
                    (activeSignalForMicro != null && activeSignalForMicro.SoftStopLoss > 0m)
                        ? activeSignalForMicro.SoftStopLoss
                        : (isLong
                            ? (pos.EntryPrice - (1.2m * res.Atr))
                            : (pos.EntryPrice + (1.2m * res.Atr)));

                // ---- Micro-flip detection ----
                string microFlipReason;
                // A micro-flip needs an opposite recommendation, a soft SL broken by the last
                // close, and the position in loss (see mExitMicroFlip). The AllowMicroFlip setting
                // then decides whether the position is actually closed or the event is only
                // recorded.
                if (mExitMicroFlip(res, isLong, pos, softStopLossForMicro, out microFlipReason))
                {
                    // Settings are read again at detection time, so the flag reflects its current
                    // value rather than the snapshot from ReadAdvisorInputs.
                    var nSettings = _settingsProvider.Invoke();
                    if (nSettings.AllowMicroFlip)
                    {
                        // When enabled, the rationale notes the exit and only the main position is
                        // closed. The pass then continues with the new signal, so later steps may
                        // open a new position if none remains.
                        res.Rationale.Add(
                            $"MicroFlip detected: {symbol} { (isLong ? "LONG" : "SHORT") } closed early. {microFlipReason}"
                        );

                        // Close only the main position
                        await _botCtrl.mCloseOnlyPositionAsync(symbol, isLong);

                        // The exit goes to both the tracker's micro-exit log and the logger,
                        // whether or not the position was closed, with wording that says which.
                        TAdvisorySignalTracker.mSaveMicroExits($"[MICRO_FLIP_EXIT] {symbol} { (isLong ? "LONG" : "SHORT") } closed early. {microFlipReason}");
                        Logger.TLogger.mLog($"[MICRO_FLIP_EXIT] {symbol} { (isLong ? "LONG" : "SHORT") } closed early. {microFlipReason}");
                    }
                    else
                    {
                        res.Rationale.Add(
                       $"MicroFlip detected: {symbol} { (isLong ? "LONG" : "SHORT") } should closed early because Micro Flip is disable. {microFlipReason}"
                   );

                        TAdvisorySignalTracker.mSaveMicroExits($"[MICRO_FLIP_EXIT] {symbol} { (isLong ? "LONG" : "SHORT") } NOT closed because Micro Flip is disable. {microFlipReason}");
                        Logger.TLogger.mLog($"[MICRO_FLIP_EXIT] {symbol} { (isLong ? "LONG" : "SHORT") } not closed early because Micro Flip is disable. {microFlipReason}");

                    }
                }
                microFlipReason = null;

            } // END IF 1


            // Same fallback of 80 that ReadAdvisorInputs applies. This value is the actionable
            // threshold used by strongEnough, the cooldown exemption and the gate.
            decimal confidenceAlert = (confThreshold > 0m) ? confThreshold : 80m;
            // A null recommendation counts as NO TRADE. The trimmed upper-case form is used for
            // every later comparison and as the signal's Direction.
            var rec = res.Recommendation ?? "NO TRADE";
            var upperRec = rec.Trim().ToUpperInvariant();

            if (upperRec == "NO TRADE")
                return btcUsd;

            var entryPrice = res.Entry;
            var confidencePct = (decimal)res.Confidence;
            // signalStrongEnough only needs a positive confidence on a LONG or SHORT call, while
            // strongEnough also needs the threshold. Signals in between are tracked but never
            // gated, executed or emailed. Example: threshold 80 with confidence 72 is tracked
            // only, and with 80 it is strong.
            bool signalStrongEnough = confidencePct > 0m && upperRec != "NO TRADE";
            bool strongEnough = signalStrongEnough && confidencePct >= confidenceAlert;

            // dedupe “send email once per change”
            var alertKey = $"{symbol}|{tf}|{upperRec}|{Math.Round(entryPrice, 2)}|{Math.Round(confidencePct, 1)}";
            if (string.Equals(alertKey, _lastAlertKey, StringComparison.Ordinal))
                return btcUsd;

            // Stored before the cooldown checks, so a signal suppressed below is not reconsidered
            // on the next pass unless its key changes.
            _lastAlertKey = alertKey;

            #region ANTI SPAM

            // ---------------------------------------------
            // Cooldown: skip same-direction re-tracking if last signal is recent
            // ---------------------------------------------
            // Cooldown (time-based) + move-based (ATR-based)
            TimeSpan cooldown = TimeSpan.FromMinutes(5);
            // The time-based cooldown is 5 minutes, or 45 minutes when the timeframe is 24h in any
            // letter case.
            if (tf.Equals("24h", StringComparison.OrdinalIgnoreCase))
                cooldown = TimeSpan.FromMinutes(45);

            // ATR% should track "current market noise" and be available at tracking time.
            var atrPctNow = (res.Entry > 0m && res.Atr > 0m)
                ? (res.Atr / res.Entry) * 100m
                : 0.30m; // conservative default when ATR is unavailable

            // Minimum % price move required to allow a new signal after cooldown (scales with ATR%)
            decimal minPriceMovePct = Math.Max(
                0.30m,      // floor
                0.25m * atrPctNow   // ~quarter of ATR, scales naturally through low vs high vol regimes
            );

            // Minimum confidence change required to allow a new signal after cooldown
            int minConfDelta = 5;
            // The price-move floor scales with current ATR%. Example: entry 60000 with ATR 600 is
            // 1%, giving max(0.30, 0.25) = 0.30%. ATR 1800 is 3%, giving 0.75%. Without ATR the
            // 0.30% default gives 0.075, so the 0.30 floor applies.
            bool suppressedByCooldown = false;
            TimeSpan remaining;
            // Looks up the last same-direction signal by the result's own Symbol and
            // RegimeTimeframe, not by the local symbol and tf used elsewhere.
            var last = TAdvisorySignalTracker.GetLastSignal(res.Symbol, res.RegimeTimeframe, upperRec);
            bool lastWasExecuted = last != null && last.ExecutedOnBinance;
            // A previous signal that was below the alert threshold never blocks a strong one,
            // whether or not it was executed.
            if (last != null && strongEnough && last.Confidence < confidenceAlert)
            {
                // If last signal was below the actionable threshold, do NOT let it block subsequent attempts.
                suppressedByCooldown = false;
            }
            else if (lastWasExecuted)
            {
                // Only a previous signal that was executed on the exchange starts the time and
                // move checks. Tracked-only predecessors impose no cooldown here.
                var dtLast = DateTime.UtcNow - last.CreatedAt;
                if (dtLast < cooldown)
                {
                    suppressedByCooldown = true;
                    res.Rationale.Add(
                        $"Skipped: last {upperRec} signal {dtLast.TotalMinutes:F1} minutes ago (min {cooldown.TotalMinutes:F1}).");
                }
                else
                {
                    // Compute % price move since last signal
                    decimal priceMovePct = 0m;
                    // A non-positive previous entry leaves the move at 0, so only a confidence
                    // change larger than 5 can lift the suppression.
                    if (last.Entry > 0m)
                        priceMovePct = Math.Abs((res.Entry - last.Entry) / last.Entry) * 100m;

                    // Confidence delta (absolute)
                    int confDelta = Math.Abs(res.Confidence - last.Confidence);

                    // Skip unless a meaningful change appeared
                    if (priceMovePct < minPriceMovePct && confDelta <= minConfDelta)
                    {
                        // Suppression needs both a small price move and a small confidence change.
                        // Example: last LONG at 60000 with confidence 84, now 60120 with
                        // confidence 87, gives a move of 0.2% against a 0.30% floor and a delta of
                        // 3 ≤ 5, so it is skipped. A delta of 6 would let it through.
                        suppressedByCooldown = true;
                        res.Rationale.Add(
                            $"Skipped: insufficient move since last {upperRec} signal " +
                            $"(ΔPrice={priceMovePct:F2}% < {minPriceMovePct:F2}%).");
                    }
                }
            }

            // ---------------------------------------------
            // Registry cooldown: block while the symbol/timeframe is in its cooldown window.
            // ---------------------------------------------
            if (TTradeCooldownRegistry.mIsInCooldown(symbol, tf, out remaining))
            {
                // The registry check runs whatever the checks above decided. It can add
                // suppression but never remove it.
                Logger.TLogger.mLog($"Skipped : Cooldown active {symbol} {tf}. Remaining {remaining.TotalMinutes:F0}m");
                suppressedByCooldown = true;
            }


            // Suppressed signals return before registration, so they leave no tracker entry; only
            // the alert key remembers them.
            if (suppressedByCooldown) return btcUsd;
            #endregion

            // A zero or negative confidence also ends the pass here, untracked. From here on
            // AutoExecute is read once into a snapshot used by the rest of the pass.
            if (!signalStrongEnough)
                return btcUsd;

            // Capture the current setting snapshot before this trading cycle/execution decision is taken.
            bool tmpAutoExecutionEnabled = _settingsProvider().AutoExecute;

            // ---------------------------------------------
            // Track signal
            // ---------------------------------------------

            var signal = TAdvisorySignalTracker.mRegisterSignal(res);
            // A null registration ends the pass. Past this point every path leaves a signal in the
            // tracker, so later code uses signal without null checks in several places.
            if (signal == null)
                return btcUsd;

            // Identity fields on the registered signal are overwritten with local values.
            // Confidence is rounded with the default banker's rule, so 82.5 becomes 82 and 83.5
            // becomes 84.
            signal.Version = _currentVersion;
            signal.Symbol = symbol;
            signal.Timeframe = tf;
            signal.Direction = upperRec;
            signal.Confidence = (int)Math.Round(confidencePct);
            // Starts as the auto-execute snapshot with ExecutedOnBinance false and no skip reason.
            // The execution branch corrects these fields on every outcome it reaches.
            signal.AutoOpenExecuted = tmpAutoExecutionEnabled;
            signal.ExecutedOnBinance = false;
            signal.ExecutionSkippedReason = null;


            // =========================================================
            // RE-ENTRY DETECTION (same symbol+tf, same X% window)
            // Use last CLOSED signal as reference (most recent end state).
            // =========================================

            var refForReEntry = TAdvisorySignalTracker.GetReferenceForReEntry(symbol, tf);
            // Re-entry needs a closed reference in the same direction, within 0.6 ATR of its
            // entry, closed less than 90 minutes ago. Example: reference entry 60200, current
            // 60000, ATR 500 gives 0.4 ATR, so a reference closed 30 minutes ago makes this a
            // re-entry.
            bool isReEntry = false;
            bool postWinExhaustion = false;

            // The ATR check prevents a division by zero in the distance below, and a missing
            // reference leaves both flags false.
            if (refForReEntry != null && refForReEntry.Entry > 0m && res.Atr > 0m)
            {
                if (refForReEntry.ClosedAt.HasValue)
                {
                    bool sameDir = string.Equals(refForReEntry.Direction, upperRec, StringComparison.OrdinalIgnoreCase);

                    // Dynamic window: within 0.60 ATR of last signal entry
                    decimal atrNow = res.Atr;
                    decimal distATR = Math.Abs(res.Entry - refForReEntry.Entry) / atrNow;

                    var nowUtc = DateTime.UtcNow;

                    TimeSpan sinceClose = nowUtc - refForReEntry.ClosedAt.Value;

                    // Default re-entry rule: near the last signal and recent
                    if (sameDir && distATR < 0.6m && sinceClose < TimeSpan.FromMinutes(90))
                        isReEntry = true;

                    // Post-win exhaustion: last one was WON and we’re very close to its level
                    if (isReEntry && refForReEntry.Outcome == TAdvisorySignalOutcome.Win && sinceClose < TimeSpan.FromMinutes(120))
                        postWinExhaustion = true;
                }
            }

            // Any re-entry after a winning reference is also post-win exhaustion, because re-entry
            // already needs less than 90 minutes. Both flags are stored on the result and later
            // widen nothing in the soft SL rule, lower gate quality and feed adaptive allocation.
            res.IsReEntry = isReEntry;
            res.PostWinExhaustion = postWinExhaustion;


            // Strong signals need a 5-minute gap after the last closed same-direction signal.
            // Example: a LONG closed 2 minutes ago blocks a new LONG with 03:00 remaining, while a
            // SHORT is allowed and only noted.
            if (strongEnough)
            {
                TimeSpan minGapSameDir = TimeSpan.FromMinutes(5);

                var lastClosed = TAdvisorySignalTracker.GetLastClosedSignal(symbol, tf);
                if (lastClosed != null && lastClosed.ClosedAt.HasValue)
                {
                    var sinceLastClose = DateTime.UtcNow - lastClosed.ClosedAt.Value;
                    bool sameDirClosed = string.Equals(lastClosed.Direction, upperRec, StringComparison.OrdinalIgnoreCase);

                    if (sameDirClosed && sinceLastClose < minGapSameDir)
                    {
                        var remainingGap = minGapSameDir - sinceLastClose;
                        res.Rationale.Add($"Skipped: cooldown after last closed {upperRec} signal. Remaining {remainingGap:mm\\:ss}.");
                        signal.ExecutionSkippedReason = "CooldownAfterClose";
                        // The signal is already registered, so the skip reason is saved to disk
                        // before returning.
                        TAdvisorySignalTracker.mSaveToDisk();
                        return btcUsd;
                    }

                    if (!sameDirClosed && sinceLastClose < minGapSameDir)
                    {
                        res.Rationale.Add($"Cooldown active but direction flipped ({lastClosed.Direction}→{upperRec}) — allowing.");
                    }
                } // END IF 1 : Signal is closed 
            } // END IF : Signal is Strong 

            // ---------------------------------------------
            // SAFE LEVERAGE
            // ---------------------------------------------
            res.Leverage = leverage;

            // --------------------------------------------------
            // IMMUTABLE BASE CONTRACT (snapshot from engine)
            // --------------------------------------------------

            res.BaseTakeProfit1Amount = res.TakeProfit1Amount;
            // The engine's TP1, amounts, cost, quantity and notional are frozen in Base fields
            // before any later step changes them, so alerts and logs can compare final values with
            // the engine's. Example: qty 0.03 at 60000 gives BaseNominal 1800, and BaseMarginUse
            // is 120 at 15x. Leverage is at least 1, so the division is safe.
            res.BaseTradeCostEstimate = res.TradeCostEstimate;

            res.BaseTakeProfit1 = res.TakeProfit1;
            res.BaseQty = res.BTCToTrade;
            res.BaseTP1Pct = res.TP1Pct;
            res.BaseNominal = res.BTCToTrade * res.Entry;
            res.BaseMarginUse = res.BaseNominal / res.Leverage;

            // ---------------------------------------------
            // F) UI log for Advisor signal
            // ---------------------------------------------
            PrepareStopLossLayers(res, upperRec);
            // The stop layers are built before the gate and copied to the signal, so even
            // untracked-for-execution signals keep strategy, soft and hard levels.
            signal.StrategyStopLoss = res.StrategyStopLoss;
            signal.SoftStopLoss = res.SoftStopLoss;
            signal.HardStopLoss = res.HardStopLoss;
            // The log time uses local clock time, while every cooldown and reset comparison uses
            // UTC.
            Logger.TLogger.mLog($"[{DateTime.Now:HH:mm:ss}] Advisory {symbol} {tf} – {upperRec} @ {entryPrice} (Conf {confidencePct:0.#}%)");

            // ---------------------------------------------
            // Execute / Alert decision
            // ---------------------------------------------
            TFuturesExecResult futuExec = null;
            // Stays null for signals below the actionable threshold; the execution branch treats a
            // null gate as a block.
            NetGate netGate = null;

            if (strongEnough)
            {
                // ---------------------------------------------
                // G) ORDER EXECUTION GATE (single source of truth)
                // ---------------------------------------------
                RenlevexFastDropResult fastDrop = null;
                DateTime fastDropAsOfUtc = DateTime.UtcNow;

                // Fast-drop metrics are only fetched for SHORT recommendations. A failure is
                // logged and the gate runs without them.
                if (res != null && string.Equals(res.Recommendation, "SHORT", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Uses CancellationToken.None, so cancelling the cycle does not interrupt
                        // this request.
                        fastDrop = await _botCtrl
                            .mEvaluateFastDropAsync(symbol, fastDropAsOfUtc, System.Threading.CancellationToken.None);
                    }
                    catch (Exception exFastDrop)
                    {
                        Logger.TLogger.mLog(
                            "[FASTDROP-UNAVAILABLE] " +
                            $"Signal={signal.Id} " +
                            $"Symbol={symbol} " +
                            $"Reason={exFastDrop.Message}");
                    }
                }

                if (fastDrop != null)
                {
                    signal.FastDropEvaluated = true;
                    signal.FastDrop4hPct = fastDrop.Drop4hPct;
                    signal.FastDropFirst2hPct = fastDrop.First2hDropPct;
                    signal.FastDropLast2hPct = fastDrop.Last2hDropPct;
                    signal.FastDropAccelerationPp = fastDrop.AccelerationPp;
                    signal.FastDropAtr4h = fastDrop.Atr4h;
                    signal.FastDropImpulseAtr = fastDrop.ImpulseAtr;
                    signal.FastDropRelativeVolume4h = fastDrop.RelativeVolume4h;
                    signal.FastDropEfficiency4h = fastDrop.Efficiency4h;
                    signal.FastDropLast1hReturnPct = fastDrop.Last1hReturnPct;
                    signal.FastDropLastCandleCloseLocation = fastDrop.LastCandleCloseLocation;
                    signal.FastDropShock = fastDrop.FastDropShock;
                    signal.FastDropContinuationCandidate = fastDrop.ShortContinuationCandidate;
                    signal.FastDropPossibleClimax = fastDrop.PossibleSellingClimax;
                    // The override candidate uses the same RSI ≤ 40 and net RR < 0.85 condition
                    // that makes EvaluateNetGate veto a SHORT, plus a shock and continuation
                    // without a possible climax. It is only recorded on the signal and does not
                    // change the gate.
                    bool downsideExhaustion = res.Rsi <= 40m && res.RiskRewardRatioNet < 0.85m;
                    signal.FastDropExhaustionOverrideCandidate =
                        downsideExhaustion &&
                        fastDrop.FastDropShock &&
                        fastDrop.ShortContinuationCandidate &&
                        !fastDrop.PossibleSellingClimax;
                }  // END IF1

                // Fixed gate floors: net RR at least 0.45 and a TP1 move of at least 0.20%.
                // HighVol and VWAPShock come straight from the engine result.
                netGate = EvaluateNetGate(
                       res,
                       confidenceAlert,
                       highVol: res.HighVol,
                       vwapShock: res.VWAPShock,
                       rrNetMin: RRNET_MIN_DEFAULT,
                       tp1FloorPct: TP1_FLOOR_PCT,
                       isReEntry: isReEntry,
                       postWinExhaustion: postWinExhaustion,
                       fastDrop);

                res.GatePass = netGate.Ok;
                res.GateReason = netGate.Reason;

                // Copies the gate's net metrics and quality to the signal. On a failed gate those
                // fields hold NetGate defaults of 0, since metrics are set only on a pass.
                UpdateSignalFromGate(signal, netGate);
                signal.GatePass = netGate.Ok;
                signal.GateReason = netGate.Reason;
                signal.GateEvaluated = true;

                // IMPORTANT: append GATE lines (MQ-adjusted threshold is here)
                if (!string.IsNullOrWhiteSpace(netGate.Detail))
                    res.Rationale.Add(netGate.Detail);

                if (!netGate.Ok)
                    res.Rationale.Add(netGate.Reason);

                // Saved right after gating, so the gate verdict persists even if a later step
                // throws.
                TAdvisorySignalTracker.mSaveToDisk();

                fastDrop = null;
            }
            else
            {
                // Signals below the threshold are marked as not evaluated with an explanatory
                // reason, and then saved.
                signal.GateEvaluated = false;
                signal.GateReason = "Not evaluated (tracked-only / below actionable threshold).";
                signal.GatePass = false;
                TAdvisorySignalTracker.mSaveToDisk();
            }

            // Execution decision
            bool proceedExecution = false;
            // Starts as allowed and is turned off only when the liquidation guard's adjusted hard
            // SL fails validation.
            bool allowExecutionByLiqGuard = true; // allow unless explicitly blocked by guard

            // Compliance is asked on every pass that reaches here. A refusal only disables
            // auto-execution; tracking, saving and alerts continue, and the cleared snapshot is
            // also what the alert email receives as isAutoEnabled.
            if (_compliance == null || !await _compliance.CanOpenAutomatedPositionAsync())
            {
                res.Rationale.Add("Execution blocked: compliance failed : no consent for automation execution.");
                signal.ExecutionSkippedReason = "compliance";
                signal.AutoOpenExecuted = false;
                tmpAutoExecutionEnabled = false;
            }


            // Checks run in order: no-balance mode, an open position, a missing gate, a failed
            // gate. The first match sets the skip reason, and sizing and ordering happen only when
            // all four are clear.
            if (strongEnough && tmpAutoExecutionEnabled)
            {
                if (noBalanceMode)
                {
                    res.Rationale.Add("Skipped execution: btcUsd auto-filled (no balance mode).");
                    signal.ExecutionSkippedReason = "NoBalanceMode";
                    signal.AutoOpenExecuted = false;
                }
                else if (await _botCtrl.mHasOpenPositions(symbol))
                {
                    // Any open position on the symbol blocks a fresh entry; this path never scales
                    // in or replaces.
                    res.Rationale.Add("Skipped execution: position already open on exchange (no replacement policy).");
                    signal.ExecutionSkippedReason = "OpenPositionExists";
                    signal.AutoOpenExecuted = false;
                }
                else if (netGate == null)
                {
                    res.Rationale.Add("Execution blocked: gate not computed.");
                    signal.ExecutionSkippedReason = "GateMissing";
                    signal.AutoOpenExecuted = false;
                }
                else if (!netGate.Ok)
                {
                    res.Rationale.Add("Execution blocked: gate failed.");
                    signal.ExecutionSkippedReason = "GateFailed";
                    signal.AutoOpenExecuted = false;
                }
                else
                {
                    // Prepare parameters required for execution
                    bool isLong = (upperRec == "LONG");

                    // Each multiplier starts at 1, so a missing or failing engine leaves it
                    // neutral. lossThreshold keeps its 0.60 default unless the loss engine reports
                    // one and is only used by adaptive allocation and the risk summary.
                    float pWin = 0f;
                    decimal lossMult = 1.00m;
                    decimal mlMult = 1.00m;
                    decimal liqMult = 1.00m;
                    decimal lossLikelihood = 0m;
                    decimal lossThreshold = 0.60m; // default when not provided by the loss engine
                    TAdaptiveAllocationResult adaptiveAllocResult = null;

                    // ---------------------------------------------
                    // LOSS ENGINE INTEGRATION (sizing + TP override)
                    // ---------------------------------------------
                    try
                    {
                        if (res != null && res.Recommendation != "NO TRADE")
                        {
                            // The loss engine is optional. Without it the signal records zero loss
                            // likelihood and no runtime cut.
                            if ((_botCtrl?.FuturesTracker?.lossEngine) != null)
                            {
                                // Compute slDist (ATR-normalized distance from entry to stop)
                                decimal atrNorm = 0m;
                                // ATR-normalised stop distance. Example: entry 60000, SL 59400,
                                // ATR 400 gives 1.5. It stays 0 when ATR, entry or SL is missing.
                                if (res.Atr > 0m && res.Entry > 0m && res.StopLoss > 0m)
                                {
                                    atrNorm = Math.Abs(res.Entry - res.StopLoss) / res.Atr;
                                }

                                // Use Net metrics
                                decimal evNet = res.ExpectedValueNet;
                                decimal cost = res.TradeCostEstimate;

                                var llRes = _botCtrl.FuturesTracker.lossEngine.mComputeLossLikelihood(evNet, cost, atrNorm);
                                lossLikelihood = llRes.LossLikelihood;
                                lossThreshold = llRes.ThresholdUsed;

                                bool isLong2 = (upperRec == "LONG");
                                var llDir = isLong2 ? TDirection.Long : TDirection.Short;

                                // Overrides apply only when EnableSizeCut is set. TP1 may be
                                // replaced and its amount recomputed at the engine quantity, and a
                                // positive QtyMultiplier becomes lossMult. The runtime-cut
                                // parameters are stored on the signal for use while the position
                                // is open.
                                var ov = _botCtrl.FuturesTracker.lossEngine.mComputeOverrides(res.Entry, res.TakeProfit1, llDir, llRes.LossLikelihood, res.Confidence);
                                if (ov.EnableSizeCut)
                                {
                                    // TP1 override
                                    if (ov.NewTP1 > 0m && ov.NewTP1 != res.TakeProfit1)
                                    {
                                        res.TakeProfit1 = ov.NewTP1;
                                        // Recomputed with the engine's BTCToTrade at this point;
                                        // the final quantity below triggers another recompute.
                                        RecomputeTp1AmountAndPct(res);

                                        if (signal != null)
                                            signal.TakeProfit1 = res.TakeProfit1;
                                    }

                                    // Qty multiplier from loss engine
                                    if (ov.QtyMultiplier > 0m)
                                        lossMult = ov.QtyMultiplier;

                                    if (signal != null)
                                    {
                                        signal.LossLikelihood = llRes.LossLikelihood;
                                        signal.LossEngineEnableRuntimeCut = true;
                                        signal.LossEngineAdverseTriggerPoints = ov.AdverseTriggerPoints;
                                        signal.LossEngineCutQtyPct = ov.CutQtyPct;
                                    }
                                }
                                else
                                {
                                    if (signal != null)
                                    {
                                        signal.LossLikelihood = llRes.LossLikelihood;
                                        signal.LossEngineEnableRuntimeCut = false;
                                    }
                                }

                                res.Rationale.Add(
                                    $"LossEngine: LL={llRes.LossLikelihood:0.00}, Thr={llRes.ThresholdUsed:0.00}, " +
                                    $"HighRisk={llRes.IsHighRisk}, Enabled={ov.EnableSizeCut}, QtyMult={lossMult:0.00}.");
                            }
                            else
                            {
                                if (signal != null)
                                {
                                    signal.LossLikelihood = 0m;
                                    signal.LossEngineEnableRuntimeCut = false;
                                }
                                res.Rationale.Add("LossEngine: not available -> neutral.");
                            }
                        }
                        else
                        {
                            // Recommendation NO TRADE
                            if (signal != null)
                            {
                                signal.LossLikelihood = 0m;
                                signal.LossEngineEnableRuntimeCut = false;
                            }
                            res.Rationale.Add("LossEngine: not available -> neutral.");
                        }
                    }
                    catch (Exception exLL)
                    {
                        // Any loss-engine failure is noted and sizing continues with a neutral
                        // multiplier. A TP1 already replaced before the failure stays replaced.
                        res?.Rationale.Add("LossEngine error (ignored): " + exLL.Message);
                        if (signal != null)
                        {
                            signal.LossLikelihood = 0m;
                            signal.LossEngineEnableRuntimeCut = false;
                        }
                        lossMult = 1.00m;
                    }


                    // ---------------------------------------------
                    // ML CONFIDENCE (optional, read-only at entry)
                    // ---------------------------------------------
                    try
                    {
                        // The win engine is called even with UseMlLogic off, so pWin is still
                        // recorded. Only the multiplier is reset to 1 in that case.
                        mlMult = _botCtrl.FuturesTracker.WinEngine.nGetMLRiskMultiplier(signal, out pWin);

                        // Check settings
                        if (_settingsProvider().UseMlLogic)
                        {
                            // ==========================================================
                            // ML-MQ INTEGRATION: Cross-validate ML with MQ (soft bridge)
                            // ==========================================================

                            mlMult = Math.Min(1.00m, mlMult); // Max downside
                            // Momentum cross-check: mlMult is first capped at 1, then mqProxy = 1
                            // + gapPenaltyPts × 0.0125, clamped to [0.85, 1.05]. Example: -8
                            // points gives 0.90, and +8 gives 1.05 after the clamp.
                            var scoreRsiGap = TMomentumQuality.ComputeScoreRsiGap(res.RawScore, res.Rsi, upperRec);
                            int gapPenaltyPts = TMomentumQuality.ComputeGapPenalty(scoreRsiGap);
                            decimal mqProxy = 1.00m + (gapPenaltyPts) * 0.0125m;
                            mqProxy = Math.Max(0.85m, Math.Min(1.05m, mqProxy));

                            // When ML is very confident but momentum quality is weak, penalty =
                            // 0.65 + (mqProxy − 0.85) × 1.5, clamped to [0.60, 0.85]. Example:
                            // pWin 0.95 with mqProxy 0.90 gives 0.725, so an mlMult of 1.0 becomes
                            // 0.725.
                            if (pWin > 0.93f && mqProxy < 0.93m)
                            {
                                decimal mqPenalty = 0.65m + (mqProxy - 0.85m) * 1.5m;
                                mqPenalty = Math.Max(0.60m, Math.Min(0.85m, mqPenalty));
                                mlMult *= mqPenalty;
                                res?.Rationale.Add(
                                    $"ML-MQ cross-check: pWin={pWin:F2}, scoreRsiGap={scoreRsiGap:F1}, " +
                                    $"mqProxy={mqProxy:F3} → mlPenalty={mqPenalty:F2}, mlQtyMult={mlMult:F2}.");
                            }
                            else if (pWin > 0.85f && mqProxy >= 0.98m)
                            {
                                // Both high confidence - no penalty
                                res?.Rationale.Add($"ML-MQ confirmed: pWin={pWin:F2}, mqProxy={mqProxy:F3}. No penalty.");
                            }
                            else
                            {
                                res?.Rationale.Add($"ML-MQ neutral: pWin={pWin:F2}, mqProxy={mqProxy:F3}. Standard ML sizing.");
                            }

                            // Hard cap: never let ML push qty multiplier above 88% when pWin > 97%
                            if (pWin > 0.97f)
                            {
                                // Above pWin 0.97 the multiplier is capped at 0.88 after any
                                // penalty, and a rationale line is written only when the cap
                                // lowered it.
                                var capBefore = mlMult;
                                mlMult = Math.Min(mlMult, 0.88m);
                                if (capBefore != mlMult)
                                {
                                    res?.Rationale.Add(
                                        $"ML overconfidence cap: pWin={pWin:F2} > 0.97. " +
                                        $"Qty capped {capBefore:F2} → {mlMult:F2}.");
                                }
                            }
                        }
                        else
                        {
                            mlMult = 1.00m;
                        }

                        if (signal != null)
                        {
                            signal.WinLikeLihood = (decimal)pWin;
                            signal.WinRiskAdjustment = mlMult;
                        }
                    }
                    catch (Exception exML)
                    {
                        // Runtime ML crash safeguard
                        res?.Rationale.Add("ML sizing error (ignored): " + exML.Message);
                        // A crash resets both the multiplier and pWin to 0. With UseMlLogic on and
                        // a positive minimum acceptance, the acceptance check below then skips the
                        // trade.
                        mlMult = 1.00m;
                        pWin = 0f;
                    }

                    // ---------------------------------------------
                    // G.0 LIQUIDATION-AWARE QTY MULTIPLIER (SL->LIQ)
                    // ---------------------------------------------
                    try
                    {
                        // Uses the hard SL from PrepareStopLossLayers when set, otherwise the
                        // strategy SL. The tracker's multiplier is then clamped to [0.10, 1.00].
                        decimal hardSlForLiqCheck = res.HardStopLoss > 0m ? res.HardStopLoss : res.StopLoss;
                        liqMult = _botCtrl.FuturesTracker.mGetLiquidationQtyMultiplier(res.Entry, hardSlForLiqCheck, res.Liquidation, res.Atr);
                        liqMult = Math.Min(1.00m, Math.Max(0.10m, liqMult));
                    }
                    catch (Exception exLiq1)
                    {
                        res?.Rationale.Add("Liquidation qty multiplier error (ignored): " + exLiq1.Message);
                        liqMult = 1.00m;
                    }


                    // ---------------------------------------------
                    // G.2 LIQUIDATION SAFETY GUARD (SL->LIQ distance guard)
                    // ---------------------------------------------
                    try
                    {
                        // This guard works on the same hard-or-strategy SL, so an SL adjusted here
                        // is the one later sent to the exchange by mExecuteFutureSafe.
                        decimal hardSlForLiq = res.HardStopLoss > 0m ? res.HardStopLoss : res.StopLoss;

                        var liqCheck = _botCtrl.FuturesTracker.mCheckLiquidationSafety(
                            res.Entry, hardSlForLiq, res.Liquidation,
                            minBufferPct: 0.15m
                        );

                        bool liqIsWide = false;

                        // When the tracker reports the SL too close to liquidation at a 0.15
                        // minimum ratio, the hard SL is replaced by a computed safe level and
                        // validated. An invalid level turns the result into NO TRADE and blocks
                        // execution, but sizing and the risk summary still run.
                        if (!liqCheck.IsSafe)
                        {
                            // -----------------------------------------
                            // 1) LOG ORIGINAL LIQUIDATION CHECK DETAILS
                            // -----------------------------------------
                            res.Rationale.Add($"LiquidationGuard: BLOCKED — SL/Liq={liqCheck.SlToLiqRatio:0.00}");

                            // -----------------------------------------
                            // 2) AUTO-ADJUST HARD SL TO SAFE LEVEL
                            // -----------------------------------------
                            decimal liqnew_SL = _botCtrl.FuturesTracker.mComputeSafeStopLoss(
                                res.Entry,
                                res.Liquidation,
                                0.15m,                      // safety ratio
                                res.Recommendation          // LONG or SHORT
                            );

                            res.HardStopLoss = liqnew_SL;
                            signal.HardStopLoss = res.HardStopLoss;
                            hardSlForLiq = res.HardStopLoss;

                            res.Rationale.Add($"LiquidationGuard: HardSL adjusted to {res.HardStopLoss:F2}");

                            // Validate the adjusted hard SL
                            bool tpValid = _botCtrl.FuturesTracker.mIsExecutionSlValid(
                                res.Entry,
                                hardSlForLiq,
                                res.Atr,
                                res.Recommendation,
                                out liqIsWide);

                            if (!tpValid)
                            {
                                // The changed Recommendation travels in res to the alert email, so
                                // a blocked signal is reported as NO TRADE.
                                res.Recommendation = "NO TRADE";
                                res.Rationale.Add("LiquidationGuard: Liquidation constraint");
                                allowExecutionByLiqGuard = false;
                            }

                            // -----------------------------------------
                            // 3) RE-CHECK SAFETY AFTER ADJUSTMENT
                            // -----------------------------------------
                            var liqCheck2 = _botCtrl.FuturesTracker.mCheckLiquidationSafety(
                                res.Entry, hardSlForLiq, res.Liquidation,
                                minBufferPct: 0.15m
                            );

                            // The re-check after adjustment is only logged; it does not change
                            // allowExecutionByLiqGuard.
                            res.Rationale.Add($"LiquidationGuard: SafeAfterAdjust={liqCheck2.IsSafe}, WideWarning={liqIsWide}, AllowExecutionLiq={allowExecutionByLiqGuard}");
                        }
                    }
                    catch (Exception exLiq)
                    {
                        // Never break trading because of liquidation check failure
                        res?.Rationale.Add("Liquidation safety check error (ignored): " + exLiq.Message);
                    }

                    // ---------------------------------------------
                    // G.2 ADAPTIVE ALLOCATION ENGINE (BEFORE SIZE MULTIPLIERS)
                    // ---------------------------------------------
                    decimal baseAllocationPct = fixedValues.btcPercent;
                    // The configured percentage and the engine's BaseQty are the fallback if
                    // adaptive allocation fails.
                    decimal allocatedBaseQty = res.BaseQty;

                    try
                    {
                        // Called even when adaptive allocation is disabled, with the flag passed
                        // in. Its inputs include loss likelihood, pWin, VWAP shock, re-entry flags
                        // and the liquidation guard outcome.
                        adaptiveAllocResult = TAdaptiveAllocationEngine.Evaluate(
                            enableAdaptiveAllocation,
                            fixedValues.btcPercent,
                            confidencePct,
                            res.ExpectedValueNet,
                            res.RiskRewardRatioNet,
                            lossLikelihood,
                            lossThreshold,
                            (decimal)pWin,
                            res.VWAPShock,
                            isReEntry,
                            postWinExhaustion,
                            allowExecutionByLiqGuard,
                            false
                        );

                        baseAllocationPct = adaptiveAllocResult.FinalAllocationPct;

                        // Alert snapshot follows the adaptive allocation
                        fixedValues.btcPercent = baseAllocationPct;
                        // The alert snapshot follows the final percentage. Example: 1000 USDT at a
                        // final 10% gives fixedBTCAmount 100.
                        fixedValues.fixedBTCAmount = btcUsd * (fixedValues.btcPercent / 100m);
                        fixedValues.fixedMarginUse = fixedNominal * (fixedValues.btcPercent / 100m);

                        // Quantity scales by final over configured percentage. Example: configured
                        // 15%, final 10%, BaseQty 0.03 gives a ratio of 0.6667 and a pre-risk
                        // quantity of 0.02. A configured 0% keeps the ratio at 1.
                        var allocationMult = btcPercent > 0m
                            ? baseAllocationPct / btcPercent
                            : 1m;

                        allocatedBaseQty = res.BaseQty * allocationMult;

                        // Store persistent adaptive allocation result
                        res.AdaptiveAllocationPct = baseAllocationPct;
                        res.AdaptiveAllocationCandidatePct = adaptiveAllocResult.CandidateAllocationPct;
                        res.AdaptiveAllocationCapPct = adaptiveAllocResult.MaxAllowedAllocationPct;
                        res.AdaptiveCapitalScore = adaptiveAllocResult.CapitalScore;
                        res.AdaptiveAllocationTier = adaptiveAllocResult.Tier.ToString();
                        res.AdaptivePreRiskQty = allocatedBaseQty;
                        // Mirror to tracker signal (so the saved signal + UI can show it too)
                        if (signal != null)
                        {
                            signal.AdaptiveAllocationPct = baseAllocationPct;
                            signal.AdaptiveAllocationCandidatePct = adaptiveAllocResult.CandidateAllocationPct;
                            signal.AdaptiveAllocationCapPct = adaptiveAllocResult.MaxAllowedAllocationPct;
                            signal.AdaptiveCapitalScore = adaptiveAllocResult.CapitalScore;
                            signal.AdaptiveAllocationTier = adaptiveAllocResult.Tier.ToString();
                            signal.AdaptivePreRiskQty = allocatedBaseQty;
                        }

                        res.Rationale.Add("ADAPTIVE CAPITAL :: " + adaptiveAllocResult.Summary);

                        foreach (var reasonLine in adaptiveAllocResult.Reasons)
                        {
                            res.Rationale.Add("  Capital → " + reasonLine);
                        }

                        res.Rationale.Add(
                            "Adaptive Qty :: " +
                            $"BaseQty={res.BaseQty:F8} @ {btcPercent:F1}% → " +
                            $"PreRiskQty={allocatedBaseQty:F8} @ {baseAllocationPct:F1}%"
                        );
                    }
                    catch (Exception exAdaptiveAlloc)
                    {
                        // On failure the base percentage and quantity are kept and the tier is
                        // marked FallbackBase. The fixedValues snapshot keeps its original
                        // percentage.
                        baseAllocationPct = btcPercent;
                        allocatedBaseQty = res.BaseQty;

                        res.AdaptiveAllocationPct = btcPercent;
                        res.AdaptiveAllocationTier = "FallbackBase";
                        res.AdaptivePreRiskQty = res.BaseQty;

                        res.Rationale.Add("Adaptive allocation error → using base allocation: " + exAdaptiveAlloc.Message);
                    }

                    // Clamp with hard rails
                    lossMult = Math.Max(0.10m, Math.Min(1.00m, lossMult));
                    // Each multiplier is clamped to [0.10, 1.00] before it is reported in the
                    // final-size and risk-summary lines.
                    mlMult = Math.Max(0.10m, Math.Min(1.00m, mlMult));
                    liqMult = Math.Max(0.10m, Math.Min(1.00m, liqMult));

                    // ---------------------------------------------
                    // FINAL EXECUTION QTY (NO TP OVERRIDE)
                    // ---------------------------------------------
                    decimal finalSizeMult = 1.0m;
                    // finalSizeMult is fixed at 1, so the executed quantity equals the adaptive
                    // pre-risk quantity.
                    decimal finalQty = allocatedBaseQty * finalSizeMult;

                    // A non-positive quantity leaves BTCToTrade at the engine value and skips the
                    // money recompute and the FINAL SIZE line.
                    if (finalQty > 0m)
                    {
                        res.BTCToTrade = finalQty;
                        res.FinalExecutionQty = finalQty;

                        if (signal != null)
                        {
                            signal.FinalExecutionQty = finalQty;
                            // Example: qty 0.02 at 60000 gives a nominal of 1200, and 80 of margin
                            // at 15x.
                            signal.Nominal = finalQty * res.Entry;
                            signal.MarginUsed = signal.Nominal / res.Leverage;
                        }

                        // Recalculate Monetary amounts
                        RecomputeTp1AmountAndPct(res);
                        // Both amounts are recomputed for the new quantity. The SL amount uses
                        // res.StopLoss, not the hard SL that will be placed.
                        RecomputeSLAmountAndPct(res);

                        res.Rationale.Add(
                            $"FINAL SIZE :: " +
                            $"BaseQty={res.BaseQty:F8} | " +
                            $"AdaptiveQty={allocatedBaseQty:F8} | " +
                            $"Loss={lossMult:F2} × " +
                            $"ML={mlMult:F2} × " +
                            $"Liq={liqMult:F2} " +
                            $"= FinalMult={finalSizeMult:F3} | " +
                            $"FinalQty={finalQty:F8}"
                        );
                    }

                    // ---------------------------------------------
                    // Final risk summary
                    // ---------------------------------------------
                    res.Rationale.Add(
                        $"RiskSummary: " +
                        $"Adaptive={baseAllocationPct:F2}% " +
                        $"[{res.AdaptiveAllocationTier}, " +
                        $"CapitalScore={res.AdaptiveCapitalScore}] | " +
                        $"LL={lossLikelihood:F2}/{lossThreshold:F2} | " +
                        $"SuggestedMult(Loss)={lossMult:F2}, " +
                        $"SuggestedMult(ML)={mlMult:F2}, " +
                        $"SuggestedMult(Liq)={liqMult:F2} | " +
                        $"BaseQty={res.BaseQty:F8}, " +
                        $"AdaptiveQty={allocatedBaseQty:F8}, " +
                        $"FinalQty={res.BTCToTrade:F8} | " +
                        $"pWinML={pWin:F2}, " +
                        $"AllowExecutionLiq={allowExecutionByLiqGuard}"
                    );

                    // Persist updated sizing snapshot
                    if (signal != null)
                        TAdvisorySignalTracker.mSaveToDisk();

                    // From here execution is assumed, and only the ML acceptance, liquidation,
                    // dynamic-reset and remote-admin checks can stop it.
                    proceedExecution = true;

                    // The setting is a percentage. Example: 60 becomes 0.60, so with UseMlLogic on
                    // a pWin of 0.55 skips the trade. With UseMlLogic off the minimum is ignored.
                    float minPWin = (float)((decimal)_settingsProvider().MinMlAcceptanceProbability / 100m);

                    if (pWin < minPWin && _settingsProvider().UseMlLogic)
                    {
                        Logger.TLogger.mLog($"[ML] Trade skipped due to low pWinML={pWin:F2}");
                        proceedExecution = false;
                    }

                    // ---------------------------------------------
                    // EXECUTION GATE
                    // ---------------------------------------------
                    if (!proceedExecution || !allowExecutionByLiqGuard)
                    {
                        if (signal != null)
                        {
                            // Combined, ML-only and liquidation-only cases each get their own skip
                            // reason. Both execution flags are cleared, overriding the
                            // auto-execute snapshot.
                            if (!proceedExecution && !allowExecutionByLiqGuard)
                            {
                                signal.ExecutionSkippedReason = $"LowPWinML({pWin:F2})-LiqPass(No)";
                            }
                            else if (!proceedExecution)
                            {
                                signal.ExecutionSkippedReason = $"LowPWinML({pWin:F2})";
                            }
                            else
                            {
                                signal.ExecutionSkippedReason = "LiqPass(No)";
                            }

                            signal.ExecutedOnBinance = false;
                            signal.AutoOpenExecuted = false;
                        }

                        res.Rationale.Add($"Execution blocked: {signal?.ExecutionSkippedReason}");
                    }
                    // ---------------------------------------------
                    // Post-win dynamic-reset gate for fresh entries
                    // ---------------------------------------------
                    else if (IsFreshEntryBlockedByDynamicReset(symbol, tf, upperRec, res))
                    {
                        // The dynamic-reset rule is consulted only after the ML and liquidation
                        // checks pass; signal is never null here, because a null registration
                        // returned earlier.
                        signal.ExecutionSkippedReason = "PostWinDynamicResetBlocked";
                        signal.ExecutedOnBinance = false;
                        signal.AutoOpenExecuted = false;
                        res.Rationale.Add("Execution: BLOCKED by dynamic reset rule.");
                    }
                    else if (_botCtrl.BlockByRemoteAdmin)
                    {
                        if (signal != null)
                        {

                            // The remote block reason is appended to the skip reason so the saved
                            // signal shows why trading was held.
                            signal.ExecutionSkippedReason = $"RenlevexTradingControlBlocked -{_botCtrl.BlockRemoteReason}";
                            signal.ExecutedOnBinance = false;
                            signal.AutoOpenExecuted = false;

                        }

                        res.Rationale.Add("Execution: BLOCKED by RENLEVEX trading control.");
                    }
                    else
                    {
                        // ---------------------------------------------
                        // EXECUTE (LATE)
                        // ---------------------------------------------
                        futuExec = await mExecuteFutureSafe(res, isLong, leverage, fixedNominal, baseAllocationPct, confThreshold, symbol, tf, signal.Id.ToString());

                        // On success the exchange order id is stored and the signal is marked
                        // executed. Any other outcome, including a risk-gate block, keeps the
                        // message as the skip reason. An InvalidOperationException from a bad
                        // liquidation price is not caught here; it ends the pass, and RunAsync
                        // reports a failed cycle.
                        if (futuExec != null && futuExec.Success)
                        {
                            signal.OrderId = futuExec.OrderId;
                            signal.AutoOpenExecuted = true;
                            signal.ExecutedOnBinance = true;
                            signal.ExecutionSkippedReason = null;
                        }
                        else
                        {
                            res.Rationale.Add("Execution failed: " + (futuExec?.Message ?? "null result"));
                            signal.ExecutionSkippedReason = futuExec?.Message ?? "ExecuteReturnedNull";
                            signal.AutoOpenExecuted = false;
                        }
                    }
                }
            }   // END IF1 : ExecuteFromCore 

            if (signal != null)
            {
                // The signal's final execution status is mirrored onto the result so the alert
                // email shows it.
                res.ExecutionSkippedReason = signal.ExecutionSkippedReason;
                res.ExecutedOnBinance = signal.ExecutedOnBinance;
                TAdvisorySignalTracker.mSaveToDisk();
            }

            // ---------------------------------------------
            // H) NEW SIGN ALERTS
            // ---------------------------------------------
            if (!_botCtrl.BlockByRemoteAdmin &&
                ((res.GatePass && futuExec != null) || _settingsProvider().SendRejectionAlerts))
            {
                // An email is built when there is no remote block and either the gate passed with
                // an execution attempt or rejection alerts are enabled. It is sent only for strong
                // signals, and a null email from the builder skips sending.
                var email = TFutureEmailTemplateHelper.mBuildAdvisoryEmail(
                    symbol,
                    tf,
                    fixedValues.fixedBTCAmount,
                    leverage,
                    fixedValues.fixedMarginUse,
                    fixedValues.btcPercent,
                    confThreshold,
                    res,                // TAdvisoryResult
                    tmpAutoExecutionEnabled,    // isAutoEnabled
                    _currentVersion,
                    futuExec);

                if (email != null && strongEnough)
                {
                    // The tick runs only for a licensed user, so BridaVioUser is set here and
                    // supplies the recipient.
                    await GallaVia.TMailService.mSendEmailAlert(_licenseManager, email.Subject, email.Body, _licenseManager.BridaVioUser.UserEmail);
                }
            }

            // After a filled order the balance is read again and returned, so RunAsync reports the
            // post-order figure.
            if (futuExec != null && futuExec.Success)
            {
                var uf = await _botCtrl.mGetFutureUsdtBalance();
                btcUsd = uf.Item1;
                return uf.Item1;

            }
            return btcUsd;
        }

        // SCALE-IN
        // Condition: position exists + signal produced + same side + better than what we already have.
        // Then allow ScaleIn on Binance and attach to the same position record.

        private async Task<TFuturesExecResult> TryScaleInExistingPositionAsync(
            string symbol,
            string tf,
            BridaVio.Advisory.TAdvisoryResult res,
            BridaVio.Advisory.TAdvisorySignal signal,
            NetGate gate,
            int leverage)
        {
            // Checks run in order and the first failure sets a ScaleInBlocked_* reason and returns
            // null. The order is: gate, an exchange position, same direction, an active executed
            // signal with an Id, a materially better signal, enough unrealised profit, fewer than
            // 2 scale-ins, and at least 0.5 ATR spacing. Only a failed order, or one held back by
            // the remote-admin block, returns a non-null unsuccessful result.
            if (gate == null || !gate.Ok)
            {
                signal.ExecutionSkippedReason = "ScaleInBlocked_GateFailed";
                res.Rationale.Add("Scale-in blocked: gate failed.");
                return null;
            }

            var pos = await _botCtrl.mGetFirstOpenPosition(symbol);
            if (pos == null || Math.Abs(pos.PositionAmt) <= 0m)
            {
                signal.ExecutionSkippedReason = "ScaleInBlocked_NoExchangePosition";
                res.Rationale.Add("Scale-in blocked: no open exchange position found.");
                return null;
            }

            // In one-way mode a position counts as long when its amount is positive.
            bool existingIsLong =
                (pos.PositionSide == global::Binance.Net.Enums.PositionSide.Long) ||
                (pos.PositionSide == global::Binance.Net.Enums.PositionSide.Both && pos.PositionAmt > 0m);

            bool incomingIsLong = res.Recommendation.Equals("LONG", StringComparison.OrdinalIgnoreCase);

            if (existingIsLong != incomingIsLong)
            {
                signal.ExecutionSkippedReason = "ScaleInBlocked_OppositeDirection";
                res.Rationale.Add("Scale-in blocked: open position direction differs from signal.");
                return null;
            }

            // The active executed signal in this direction is the reference, and its Id is passed
            // as the position record id for the add.
            var activeSignal = TAdvisorySignalTracker.GetLastExecutedOpenSignal(symbol, tf, res.Recommendation);
            if (activeSignal == null)
            {
                signal.ExecutionSkippedReason = "ScaleInBlocked_NoActiveSignal";
                res.Rationale.Add("Scale-in blocked: no active executed signal reference found.");
                return null;
            }

            // The active signal id is the position record id
            if (activeSignal.Id == Guid.Empty)
            {
                signal.ExecutionSkippedReason = "ScaleInBlocked_MissingPositionRecordId";
                res.Rationale.Add("Scale-in blocked: active signal has no PositionRecordId.");
                return null;
            }

            // Rule: latest signal must be materially better than the active position signal
            if (!(res.Confidence >= activeSignal.Confidence + 3 &&
                  res.ExpectedValueNet > activeSignal.ExpectedValueNet &&
                  res.RiskRewardRatioNet > activeSignal.RiskRewardRatioNet))
            {
                // Better means at least 3 points more confidence plus strictly higher net EV and
                // net RR. Example: active confidence 84 and new 86 is blocked even with better EV
                // and RR.
                signal.ExecutionSkippedReason = "ScaleInBlocked_NotBetter";
                res.Rationale.Add("Scale-in blocked: signal is not materially better than active signal.");
                return null;
            }

            decimal currentQty = Math.Abs(pos.PositionAmt);
            decimal incomingQty = res.BTCToTrade;

            // Profit on the existing quantity if marked at the new entry. Example: a long of 0.02
            // from 60000 with a new entry of 61000 gives 20 USDT. It must reach half the trade
            // cost estimate, or 0.575 when no cost is set.
            decimal unrealized = incomingIsLong
                ? (res.Entry - pos.EntryPrice) * currentQty
                : (pos.EntryPrice - res.Entry) * currentQty;

            decimal requiredMove = res.TradeCostEstimate > 0m
                ? res.TradeCostEstimate
                : 1.15m;

            if (unrealized < requiredMove * 0.5m)
            {
                signal.ExecutionSkippedReason = "ScaleInBlocked_UnrealizedTooSmall";
                res.Rationale.Add(
                    $"Scale-in blocked: unrealized={unrealized:F2}, required={requiredMove * 0.5m:F2}.");
                return null;
            }

            int maxScaleIns = 2;
            if (activeSignal.ScaleInCount >= maxScaleIns)
            {
                signal.ExecutionSkippedReason = "ScaleInBlocked_MaxScaleIns";
                res.Rationale.Add($"Scale-in blocked: max scale-ins reached {activeSignal.ScaleInCount}/{maxScaleIns}.");
                return null;
            }

            if (activeSignal.LastScaleInPrice > 0m && res.Atr > 0m)
            {
                // Example: last add at 60000, new entry 60200, ATR 500 gives 0.4 ATR, which is too
                // close.
                var atrDistance = Math.Abs(res.Entry - activeSignal.LastScaleInPrice) / res.Atr;
                if (atrDistance < 0.50m)
                {
                    signal.ExecutionSkippedReason = "ScaleInBlocked_InsufficientSpacing";
                    res.Rationale.Add($"Scale-in blocked: spacing {atrDistance:F2} ATR < 0.50 ATR.");
                    return null;
                }
            }

            // The total is capped at 1.8 × the original base and each add at half the current
            // size. Example: base 0.02, current 0.02, incoming 0.03 gives min(0.03, 0.01, 0.016) =
            // 0.01.
            decimal baseQty = activeSignal.BaseQty > 0m ? activeSignal.BaseQty : currentQty;
            decimal maxTotalQty = baseQty * 1.80m;

            decimal maxByCurrent = currentQty * 0.50m;
            decimal remainingCapacity = maxTotalQty - currentQty;

            decimal addQty = Math.Min(incomingQty, Math.Min(maxByCurrent, remainingCapacity));

            if (addQty <= 0m)
            {
                signal.ExecutionSkippedReason = "ScaleInBlocked_NoCapacity";
                res.Rationale.Add("Scale-in blocked: no remaining exposure capacity.");
                return null;
            }

            // Temporarily scale signal size to incrementQty
            decimal originalQty = res.BTCToTrade;
            // BTCToTrade holds the add size only for the order call and is restored right after,
            // so res keeps the full signal size for logging.
            res.BTCToTrade = addQty;

            var addExec = await mExecuteFutureScaleInSafe(
                positionRecordId: activeSignal.Id,
                res: res,
                isLong: incomingIsLong,
                leverage: leverage,
                symbol: symbol,
                tf: tf
            );

            res.BTCToTrade = originalQty;

            if (addExec == null || !addExec.Success)
            {
                signal.ExecutionSkippedReason = "ScaleInExecuteFailed";
                res.Rationale.Add("Scale-in failed: " + (addExec?.Message ?? "null execution result"));
                return addExec;
            }

            // These counters on the active signal feed the max-count and spacing checks of the
            // next scale-in.
            activeSignal.ScaleInCount += 1;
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
                $"ScaleInCount={activeSignal.ScaleInCount}/{maxScaleIns}.");

            return addExec;
        }

        /// <summary>
        /// Returns true when the last closed signal, executed or not, was a win in the same
        /// direction that closed less than 2 hours ago. No exceptions apply, unlike
        /// IsFreshEntryBlockedByDynamicReset.
        /// </summary>
        private bool IsPostWinResetBlocked(string symbol, string tf, TAdvisoryResult res)
        {
            var lastTrackedSignal = TAdvisorySignalTracker.GetLastClosedSignal(symbol, tf);

            if (lastTrackedSignal == null || lastTrackedSignal.ClosedAt == null)
                return false;

            bool sameDirection = string.Equals(
                lastTrackedSignal.Direction,
                res.Recommendation,
                StringComparison.OrdinalIgnoreCase);

            if (!sameDirection)
                return false;

            bool lastClosedWon = lastTrackedSignal.Outcome == TAdvisorySignalOutcome.Win;

            if (!lastClosedWon)
                return false;

            bool recentlyClosed =
                (DateTime.UtcNow - lastTrackedSignal.ClosedAt.Value) < TimeSpan.FromHours(2);

            // Same direction, recent post-win → block
            return recentlyClosed;
        }

        /// <summary>
        /// Builds three stop levels from the engine SL. Strategy is the engine SL. Soft is an
        /// ATR-based exit used only when it is wider. Hard is the execution stop, placed 40% of the
        /// entry-to-liquidation distance away from liquidation and never inside the soft SL.
        /// Example: LONG entry 60000, SL 59500, ATR 400, confidence 82, EVnet 0.2 gives soft 59000.
        /// With liquidation 56000 the offset is 1600, so hard is 57600.
        /// </summary>
        private void PrepareStopLossLayers(TAdvisoryResult res, string rec)
        {
            if (res == null)
                return;

            if (res.Entry <= 0m || res.StopLoss <= 0m)
                return;
            // rec is the normalised recommendation passed by the caller, so anything other than
            // LONG is treated as a short.
            bool isLong = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);
            res.StrategyStopLoss = res.StopLoss;
            // Soft stop-loss
            decimal soft = res.StrategyStopLoss;
            // Soft SL = close-based manual exit level.
            if (res.Atr > 0m)
            {
                decimal softMult = 1.8m;

                // 3.0 ATR needs confidence ≥ 85, EVnet ≥ 0.30, RRnet ≥ 0.65 and no post-win
                // exhaustion. 2.5 ATR needs confidence ≥ 80 and EVnet ≥ 0.15. Otherwise 1.8 ATR is
                // used. PostWinExhaustion is already set by the caller, so the re-entry result
                // affects this width.
                if (res.Confidence >= 85 &&
                    res.ExpectedValueNet >= 0.30m &&
                    res.RiskRewardRatioNet >= 0.65m &&
                    !res.PostWinExhaustion)
                {
                    softMult = 3.0m;
                }
                else if (res.Confidence >= 80 &&
                         res.ExpectedValueNet >= 0.15m)
                {
                    softMult = 2.5m;
                }

                decimal atrSoftSl = isLong
                    ? res.Entry - (softMult * res.Atr)
                    : res.Entry + (softMult * res.Atr);

                // Soft SL must be wider than strategy SL.
                decimal strategyDist = Math.Abs(res.Entry - res.StrategyStopLoss);

                // The ATR level replaces the strategy SL only when it is strictly farther from
                // entry, so the soft SL is never tighter than the strategy SL.
                if (Math.Abs(res.Entry - atrSoftSl) > strategyDist)
                    soft = atrSoftSl;
                else
                    soft = res.StrategyStopLoss;
            }
            // Without ATR the soft SL equals the strategy SL.
            res.SoftStopLoss = soft;

            // Hard execution stop must sit between soft SL and liquidation.
            // It must NOT cross soft SL or jump beyond liquidation bracket.
            decimal executionHard = res.SoftStopLoss;

            // Without a liquidation price the hard SL equals the soft SL.
            if (res.Liquidation > 0m)
            {
                // 40% means execution SL sits at 40% of the entry-liquidation distance, measured from liquidation.
                decimal liqStopLevel = 0.40m;

                decimal liqOffset = Math.Abs(res.Entry - res.Liquidation) * liqStopLevel;

                decimal liqLocked = isLong
                    ? res.Liquidation + liqOffset
                    : res.Liquidation - liqOffset;

                // For a long the hard SL is pulled up to the soft SL if the 40% level sits above
                // it, then pushed back above liquidation if it reached it; shorts mirror this.
                // Example: soft 57000 against a locked level of 57600 gives a hard SL of 57000.
                executionHard = liqLocked;

                // Clamp to soft SL side only.
                if (isLong)
                {
                    // Must not be above soft SL because soft SL is the intended manual exit.
                    if (executionHard > res.SoftStopLoss)
                        executionHard = res.SoftStopLoss;

                    // Must not cross liquidation.
                    if (executionHard <= res.Liquidation)
                        executionHard = res.Liquidation + liqOffset;
                }
                else
                {
                    // Must not be below soft SL for short.
                    if (executionHard < res.SoftStopLoss)
                        executionHard = res.SoftStopLoss;

                    // Must not cross liquidation.
                    if (executionHard >= res.Liquidation)
                        executionHard = res.Liquidation - liqOffset;
                }
            }

            res.HardStopLoss = executionHard;


            // Mark if hard SL differs from strategy SL (for clarity in logs)
            res.HardStopLossApplied = (res.HardStopLoss != res.StrategyStopLoss);

            // HardStopLossApplied is true whenever the hard level differs from the strategy SL,
            // which is the usual case once ATR or liquidation is known.
            res.Rationale.Add(
                $"SL Layers prepared: StrategySL={res.StrategyStopLoss:F2}, " +
                $"SoftSL={res.SoftStopLoss:F2}, HardSL={res.HardStopLoss:F2}, Liq={res.Liquidation:F2}.");
        }

        /// <summary>
        /// Widens StopLoss itself to an ATR-based level, using the same multiplier rules as the
        /// soft SL, when that level is farther than the current SL and TP1 distance over SL
        /// distance is at least 0.40. Example: LONG entry 60000, TP1 60600, ATR 400 at 1.8 gives SL
        /// 59280 and a ratio of 600/720 = 0.83, so it applies if the current SL is closer.
        /// </summary>
        private void ApplyAdaptiveAtrStopLossOld(TAdvisoryResult res, string rec)
        {
            if (res == null)
                return;

            if (res.Atr <= 0m || res.Entry <= 0m || res.TakeProfit1 <= 0m)
                return;

            bool isLong = rec.Equals("LONG", StringComparison.OrdinalIgnoreCase);

            decimal atrMult = 1.8m;

            if (res.Confidence >= 85 &&
                res.ExpectedValueNet >= 0.30m &&
                res.RiskRewardRatioNet >= 0.65m &&
                !res.PostWinExhaustion)
            {
                atrMult = 3.0m;
            }
            else if (res.Confidence >= 80 &&
                     res.ExpectedValueNet >= 0.15m)
            {
                atrMult = 2.5m;
            }

            decimal adaptiveSl = isLong
                ? res.Entry - (atrMult * res.Atr)
                : res.Entry + (atrMult * res.Atr);

            decimal tpDist = Math.Abs(res.TakeProfit1 - res.Entry);
            decimal slDist = Math.Abs(res.Entry - adaptiveSl);

            if (slDist <= 0m)
                return;

            decimal rr = tpDist / slDist;
            if (rr < 0.40m)
            {
                res.Rationale.Add($"Adaptive ATR SL skipped: RR={rr:F2} below minimum.");
                return;
            }

            decimal currentDist = Math.Abs(res.Entry - res.StopLoss);

            if (Math.Abs(res.Entry - adaptiveSl) > currentDist)
            {
                decimal oldSl = res.StopLoss;
                res.StopLoss = adaptiveSl;
                RecomputeSLAmountAndPct(res);

                res.Rationale.Add(
                    $"Adaptive ATR SL applied: ATRx={atrMult:F1}, " +
                    $"OldSL={oldSl:F2}, NewSL={res.StopLoss:F2}");
                return;
            }

            res.Rationale.Add("Adaptive ATR SL skipped: existing SL already wider.");
        }

        /// <summary>
        /// Micro-flip rule based on the signal alone. It needs an opposite recommendation with
        /// confidence ≥ 85, positive gross EV, and the position losing when marked at the signal
        /// entry. Example: a long from 60000 with a new SHORT at 59400 is at -1% and qualifies.
        /// </summary>
        private bool mExitMicroFlipOld(
            BridaVio.Advisory.TAdvisoryResult res,
            bool positionIsLong,
            BinancePositionV3 vPos,
            out string vreason
        )
        {
            vreason = null;
            var opposite = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (!((positionIsLong && opposite == "SHORT") || (!positionIsLong && opposite == "LONG")))
                return false;

            // Require strong opposite confidence
            if (res.Confidence < 85) return false;

            // Require positive EV to avoid noise
            if (res.ExpectedValue <= 0m) return false;

            // Require current PnL still negative (avoid cutting winners)
            decimal currentPnlPct;
            var mark = res.Entry;
            if (positionIsLong)
            {
                currentPnlPct = ((mark - vPos.EntryPrice) / vPos.EntryPrice) * 100m;
            }
            else // SHORT position
            {
                currentPnlPct = ((vPos.EntryPrice - mark) / vPos.EntryPrice) * 100m;
            }
            if (currentPnlPct >= 0m) return false;

            vreason = $"MICRO_FLIP: {(positionIsLong ? "LONG" : "SHORT")} in loss ({currentPnlPct:+0.00;-0.00}%), " +
                 $"opposite {opposite} signal Conf={res.Confidence}, EV={res.ExpectedValue:F2}";

            return true;
        }

        /// <summary>
        /// Delegates the decision to the engine's emergency-exit rule on the last execution candle
        /// with fixed numeric parameters, and passes back the engine's reason.
        /// </summary>
        private bool mExitMicroFlipOldV2080(
            BridaVio.Advisory.TAdvisoryResult res,
            bool positionIsLong,
            BinancePositionV3 vPos,
            out string vreason)
        {
            int i = res.ExecCandlesUsed.Count - 1;

            string reasonMicroFlip;
            var shouldMicroFlip = TAdvisoryEngine.mShouldEmergencyExit_MicroFlip(
                res.ExecCandlesUsed.ToArray(),
                i,
                positionIsLong,
                vPos.EntryPrice,
                res.Ema50,
                res.Atr,
                out reasonMicroFlip,
                8,
                10,
                3,
                0.15m,
                0.60m,
                0.05m,
                0.10m,
                0.45m);
            vreason = reasonMicroFlip;
            return shouldMicroFlip;
        }

        /// <summary>
        /// Returns true with a reason only when every condition holds. The recommendation must
        /// oppose the position, and the last execution close must break the soft SL by at least
        /// 0.10 ATR. The position must be in loss at that close, and the signal must be strong
        /// (confidence ≥ 84, EVnet ≥ 0) or medium (confidence ≥ 78, EVnet &gt; −0.10) with
        /// mid-timeframe confirmation. Missing inputs return false.
        /// </summary>
        private bool mExitMicroFlip(
            BridaVio.Advisory.TAdvisoryResult res,
            bool positionIsLong,
            BinancePositionV3 vPos,
            decimal softStopLoss,  //Micro Flip must be detected only after Soft SL is crossed
            out string vreason
        )
        {
            vreason = null;

            if (res == null || vPos == null)
                return false;

            if (softStopLoss <= 0m || res.Entry <= 0m) return false;

            var opposite = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (!((positionIsLong && opposite == "SHORT") || (!positionIsLong && opposite == "LONG")))
                return false;

            // Use closed-bar close if available, else entry fallback
            decimal currentPrice = (res.ExecLastClose > 0m) ? res.ExecLastClose : res.Entry;

            // =======================================================
            // MICRO-FLIP SOFT SL BREACH CHECK
            // =======================================================
            bool softSlBroken =
                positionIsLong
                    ? (currentPrice <= softStopLoss)
                    : (currentPrice >= softStopLoss);

            // The last execution close is used, falling back to entry. Example: a long with soft
            // SL 59400 and a close of 59350 is broken, while 59450 is not.
            if (!softSlBroken)
                return false;

            // Choppy regime guard
            // Do not allow MicroFlip if the latest execution-bar close has NOT
            // broken away from the SoftSL by at least 0.10 × ATR.
            decimal softSlBreakDistance = Math.Abs(currentPrice - softStopLoss);

            // Example: ATR 500 needs a close at least 50 beyond the soft SL, so 59350 passes and
            // 59380 does not. Without ATR the distance requirement is skipped.
            if (res.Atr > 0m &&
                softSlBreakDistance < 0.10m * res.Atr)
            {
                // Price only tapped/poked through SoftSL.
                return false;
            }

            // PnL guard - we only allow MicroFlip when the position is losing.
            decimal currentPnlPct =
                positionIsLong
                    ? ((currentPrice - vPos.EntryPrice) / vPos.EntryPrice) * 100m
                    : ((vPos.EntryPrice - currentPrice) / vPos.EntryPrice) * 100m;

            // A position at breakeven or in profit is never flipped, however strong the opposite
            // signal.
            if (currentPnlPct >= 0m)
                return false;

            // =======================================================
            // INTELLIGENT MICRO-FLIP MODES
            // Mode A:
            // Strong opposite signal, 15m-only exit
            //
            // Mode B:
            // Medium opposite signal requires 4h/mid confirmation
            // =======================================================

            bool midBearishConfirm = true;

            // Without both mid-timeframe closes confirmation stays true, so medium mode then needs
            // only its confidence and EV conditions.
            if (res.MidLastClose > 0m && res.MidLastLastClose > 0m)
            {
                if (positionIsLong)
                {
                    // LONG exit confirmation: 4h close is making lower close.
                    midBearishConfirm = res.MidLastClose < res.MidLastLastClose;
                }
                else
                {
                    // SHORT exit confirmation: 4h close is making higher close.
                    midBearishConfirm = res.MidLastClose > res.MidLastLastClose;
                }
            }

            // Strong mode needs no mid-timeframe confirmation; when both modes pass, the reason
            // names the strong one.
            bool strongOppositeMode =
                res.Confidence >= 84 &&
                res.ExpectedValueNet >= 0m;

            bool mediumOppositeMode =
                res.Confidence >= 78 &&
                res.ExpectedValueNet > -0.10m;

            bool strongModePass = strongOppositeMode;

            bool mediumModePass =
                mediumOppositeMode &&
                midBearishConfirm;

            if (!strongModePass && !mediumModePass)
                return false;

            string modeReason = strongModePass
                ? "Strong opposite signal"
                : "Medium opposite signal + 4h confirmation";

            vreason =
                $"SOFT_SL_MICRO_FLIP: {(positionIsLong ? "LONG" : "SHORT")} " +
                $"soft SL broken by 15m close. " +
                $"Close15m={currentPrice:F2}, SoftSL={softStopLoss:F2}, BreakDist={softSlBreakDistance:F2}, " +
                $"PnL={currentPnlPct:+0.00;-0.00}%, Opposite={opposite}, Conf={res.Confidence:F1}, " +
                $"EVNet={res.ExpectedValueNet:F2}, MidConfirm={midBearishConfirm}, Mode={modeReason}.";

            return true;
        }

        /// <summary>
        /// Places the order with TP1 and the hard SL (strategy SL if no hard SL is set) after an
        /// entry and liquidation sanity check and the pre-order risk gate. It throws
        /// InvalidOperationException on a non-positive entry or liquidation, or a liquidation on
        /// the profit side of entry. Under a remote-admin block it sends nothing and returns a new,
        /// unfilled result.
        /// </summary>
        private async Task<TFuturesExecResult> mExecuteFutureSafe(BridaVio.Advisory.TAdvisoryResult res, bool isLong,
                                                   int leverage, decimal btc, decimal btcperc,
                                                   decimal confthr, string symbol, string tf, string signalid)
        {
            string _symbol = symbol;

            // Prefer the hard SL for the exchange-side stop, fall back to the strategy SL
            decimal binanceStopLoss = res.HardStopLoss > 0m ? res.HardStopLoss : res.StopLoss;

            TFuturesExecResult fut = new TFuturesExecResult();
            if (!_botCtrl.BlockByRemoteAdmin)
            {
                // E GATE — entry / liquidation sanity
                decimal e_entry = res.Entry;
                decimal e_liquidation = res.Liquidation;

                if (e_entry <= 0m || e_liquidation <= 0m)
                    throw new InvalidOperationException("Invalid entry or liquidation price for E gate.");

                if ((isLong && e_liquidation >= e_entry) ||
                    (!isLong && e_liquidation <= e_entry))
                    throw new InvalidOperationException("Invalid liquidation direction.");

                // Example: LONG entry 60000 with liquidation 56000 gives a distance of 4000, so
                // the risk gate is told of a hard stop at 58000, halfway to liquidation.
                var e_liqDist = Math.Abs(e_entry - e_liquidation);

                decimal new_Hard = isLong
                    ? e_entry - e_liqDist * 0.60m
                    : e_entry + e_liqDist * 0.60m;

                decimal new_MaxAllowed = isLong
                   ? e_entry - e_liqDist * 0.50m
                   : e_entry + e_liqDist * 0.50m;

                new_Hard = isLong
                    ? Math.Min(new_Hard, res.SoftStopLoss)
                    : Math.Max(new_Hard, res.SoftStopLoss);

                // Pre-order risk gate
                RiskGateResult riskGate = await _advisorService.PreOrderRiskGate.EvaluateAsync(
                    new NewEntryRiskRequest
                    {
                        Symbol = symbol,
                        Direction = isLong ? TradeDirection.Long : TradeDirection.Short,
                        ProposedEntryPrice = e_entry,
                        HardStopPrice = new_MaxAllowed,
                        DecisionTimeUtc = DateTime.UtcNow,
                        CorrelationId = signalid
                    },
                    System.Threading.CancellationToken.None);

                // A risk-gate block returns an unsuccessful result with the reason and sets
                // GateReason, and no order is sent. Monitor status below only adds a warning.
                if (riskGate.BlockOrder)
                {
                    res.Rationale.Add("Skipped execution: [RISK GATE] ENTRY BLOCKED: " + riskGate.Reason);
                    res.GateReason = "RiskGateEntry";
                    fut.Success = false;
                    fut.Message = "Skipped execution: [RISK GATE] ENTRY BLOCKED: " + riskGate.Reason;
                    return fut;
                }

                if (riskGate.QAdvisory == AdvisoryStatus.Warning)
                {
                    res.Rationale.Add(
                        "[RISK GATE] MONITOR WARNING: E allowed the trade but Q indicates risk. " +
                        $"E={riskGate.E}, V={riskGate.RelativeVolume}, " +
                        $"Q={riskGate.QHighLow}, " +
                        $"4h={riskGate.DirectionalReturn4hPct}%");
                }

                // TP/SL placement on Binance
                fut = await _botCtrl.mOpenFuturesTPSL(_symbol, isLong, leverage, res.BTCToTrade, res.TakeProfit1, binanceStopLoss);

                // The futures tracker is saved to futures_positions.json in the application base
                // directory, and only after a successful order.
                string futurefile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
                if (fut.Success)
                {
                    _botCtrl.SafeSaveFuturesTracker(futurefile);
                }
            }

            return fut;
        }


        private async Task<TFuturesExecResult> mExecuteFutureScaleInSafe(System.Guid positionRecordId, TAdvisoryResult res, bool isLong,
                                                   int leverage,
                                                    string symbol, string tf)
        {
            // Sends the caller's BTCToTrade as the add size with TP1 and res.StopLoss, without the
            // checks mExecuteFutureSafe applies, except the remote-admin block: while it is set, no
            // order is sent and an empty unsuccessful result is returned.
            if (_botCtrl.BlockByRemoteAdmin)
                return new TFuturesExecResult();
            return  await _botCtrl.mScaleInFuturesTPSL(positionRecordId, symbol, isLong, leverage, res.BTCToTrade, res.TakeProfit1, res.StopLoss);
        }
        /// <summary>
        /// After a winning executed trade in the same direction, a fresh entry is blocked unless a
        /// reset condition holds: distance continuation, RSI reset, EMA50 pullback, strong fresh
        /// momentum, or 3 hours since close. It returns false (allowed) when no such win exists,
        /// the direction differs, or ATR or entry is missing.
        /// </summary>
        private bool IsFreshEntryBlockedByDynamicReset(
            string symbol,
            string tf,
            string direction,
            TAdvisoryResult res)
        {
            // ---------------------------------------------
            // Dynamic reset rule
            // Use latest closed same-direction EXECUTED signal as post-entry anchor.
            // ---------------------------------------------
            var lastClosed = TAdvisorySignalTracker.GetLastClosedExecuted(symbol, tf);

            if (lastClosed == null || lastClosed.ClosedAt == null)
                return false;

            if (!string.Equals(lastClosed.Direction, direction, StringComparison.OrdinalIgnoreCase))
                return false;

            // Only WON signal resets dynamic entry
            if (lastClosed.Outcome != TAdvisorySignalOutcome.Win)
                return false;

            // Basic sanity
            if (res.Atr <= 0m || res.Entry <= 0m)
                return false;

            // ---------------------------------------------
            // Time since close
            // ---------------------------------------------
            var sinceClose = DateTime.UtcNow - (DateTime)lastClosed.ClosedAt;


            // The reference is the actual close price when known, otherwise the won signal's TP1.
            var refPrice = lastClosed.ClosePrice.HasValue && lastClosed.ClosePrice.Value > 0m
            ? lastClosed.ClosePrice.Value
                : lastClosed.TakeProfit1;

            // Distance in ATR from the actual won execution reference
            decimal distATR = Math.Abs(res.Entry - refPrice) / res.Atr;

            // Continuation means price has come back past the reference on the entry side: below
            // it for LONG, above it for SHORT. Example: LONG reference 61000, entry 60500, ATR 800
            // gives 0.625 ATR and continuation, so the distance reset holds.
            bool isContinuation =
                direction == "LONG"
                    ? res.Entry < refPrice
                    : res.Entry > refPrice;

            // ---------------------------------------------
            // RESET RULES
            // ---------------------------------------------

            // 1) Large distance from the won close
            bool strongDistanceReset =
                distATR >= 0.50m && isContinuation;

            // 2) Momentum reset
            bool rsiReset =
                direction == "LONG"
                    ? res.Rsi <= 56m
                    : res.Rsi >= 45m;

            // 3) Pullback toward EMA50
            bool emaPullbackReset =
                res.Ema50 > 0m &&
                (direction == "LONG"
                    ? res.Entry <= (res.Ema50 + 0.20m * res.Atr)
                    : res.Entry >= (res.Ema50 - 0.20m * res.Atr));

            // 4) Strong fresh momentum exception
            bool strongFreshMomentum =
                distATR >= 1.00m &&
                res.ExpectedValueNet >= 0.50m &&
                res.RiskRewardRatioNet >= 0.75m &&
                (decimal)res.Confidence >= 90m &&
                res.Rsi <= 64m;

            // 5) Time reset
            bool timeReset = sinceClose >= TimeSpan.FromHours(3);

            // ---------------------------------------------
            // FINAL BLOCK
            // Fresh entry only if one reset condition is met
            // ---------------------------------------------
            bool isBlocked =
                !(
                    strongDistanceReset ||
                    rsiReset ||
                    emaPullbackReset ||
                    strongFreshMomentum ||
                    timeReset
                );

            // ---------------------------------------------
            // Rationale logging
            // ---------------------------------------------
            if (isBlocked)
            {
                // The blocking explanation goes into the rationale; the caller separately records
                // PostWinDynamicResetBlocked on the signal.
                res.Rationale.Add(
                    $"Post-win dynamic reset blocked: sinceClose={sinceClose.TotalMinutes:F0}m, " +
                    $"distATR={distATR:F2}, RSI={res.Rsi:F1}. " +
                    $"Waiting for pullback/RSI/EMA reset or strong breakout.");
            }

            return isBlocked;
        }
        /// <summary>
        /// Bounds v to [lo, hi]. If lo exceeds hi the result is lo.
        /// </summary>
        private static decimal Clamp(decimal v, decimal lo, decimal hi)
        {            // Safety clamp
            return Math.Max(lo, Math.Min(hi, v));
        }

        /// <summary>
        /// Returns the result's VWAPShock flag. The Rationale check only makes a null list read as
        /// false.
        /// </summary>
        private static bool InferVwapShockFromRationale(BridaVio.Advisory.TAdvisoryResult res)
        {
            if (res?.Rationale == null) return false;
            return res.VWAPShock;
        }

        /// <summary>
        /// High volatility means Vol strictly above a positive VolThresholdLow. A missing
        /// threshold, a null result or any exception gives false.
        /// </summary>
        private bool InferHighVol(BridaVio.Advisory.TAdvisoryResult res)
        {
            try
            {
                if (res == null) return false;

                if (res.VolThresholdLow > 0m)
                {
                    return res.Vol > res.VolThresholdLow;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in fixed order and the first failure returns Ok=false with a reason. The
        /// order is: valid entry, LONG or SHORT, TP1 and SL present, net metrics populated, TP1
        /// floor, positive net win, positive gross EV, non-negative EVnet, exhaustion veto,
        /// recovery reset pass (an early OK), confidence, then the RR floor. A pass fills the net
        /// metrics and a quality score. Detail collects diagnostic lines either way.
        /// </summary>
        private NetGate EvaluateNetGate(
            BridaVio.Advisory.TAdvisoryResult res,
            decimal confThreshold,
            bool highVol,
            bool vwapShock,
            decimal rrNetMin,
            decimal tp1FloorPct,
            bool isReEntry,
            bool postWinExhaustion,
            RenlevexFastDropResult fastDrop = null)
        {
            var g = new NetGate();
            // Appends lines separated by newlines; blank messages are ignored.
            void AddDetail(string msg)
            {
                if (string.IsNullOrWhiteSpace(msg)) return;
                g.Detail = string.IsNullOrWhiteSpace(g.Detail) ? msg : (g.Detail + Environment.NewLine + msg);
            }
            if (res == null || res.Entry <= 0m) { g.Ok = false; g.Reason = "Invalid signal: res/entry."; return g; }

            string rec0 = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (rec0 != "LONG" && rec0 != "SHORT") { g.Ok = false; g.Reason = "NO TRADE."; return g; }

            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m) { g.Ok = false; g.Reason = "Missing TP1/SL."; return g; }

            #region MQ-ADJUSTED PER-TRADE THRESHOLD CALCULATION: 
            decimal mqScoreRsiGapGate = TMomentumQuality.ComputeScoreRsiGap(res.RawScore, res.Rsi, rec0);
            decimal perTradeThreshold = confThreshold;
            // The threshold moves with the score/RSI gap: ≤ 20 lowers it by 10, ≤ 30 keeps it,
            // above 30 raises it by 5. For LONG it can only rise. Example: base 80 with gap 35
            // gives 85, and gap 15 stays 80. SHORT uses its own minimum below, so this value
            // governs LONG.
            if (mqScoreRsiGapGate <= 20m)
            {
                perTradeThreshold = confThreshold - 10m;
            }
            else if (mqScoreRsiGapGate <= 30m)
            {
                perTradeThreshold = confThreshold;
            }
            else
            {
                perTradeThreshold = confThreshold + 5m;
            }
            // Safety: for LONG never lower than slider
            if (rec0 != "SHORT")
                perTradeThreshold = Math.Max(perTradeThreshold, confThreshold);

            AddDetail($"MQ GATE ADJUST :: gap={mqScoreRsiGapGate:F1}, " +$"baseThreshold={confThreshold:F0}, adjustedThreshold={perTradeThreshold:F0}");

            #endregion

            // The engine's TP1Pct is used by magnitude when non-zero; otherwise the move is
            // derived. Example: entry 60000 with TP1 60300 gives 0.5%.
            decimal tp1Pct = (res.TP1Pct != 0m)
                ? Math.Abs(res.TP1Pct)
                : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;

            // NET inputs
            decimal evNet = res.ExpectedValueNet;
            decimal rrNet = res.RiskRewardRatioNet;
            decimal cost = res.TradeCostEstimate;
            decimal winNet = res.AvgWinNet;
            decimal lossNet = res.AvgLossNet;
            decimal pUsed = res.PUsed;
            AddDetail($"GATE INPUT :: rec={rec0}, Conf={res.Confidence:F1}, RSI={res.Rsi:F1}, TP1%={tp1Pct:F3}, " + $"highVol={highVol}, vwapShock={vwapShock}, reEntry={isReEntry}, postWinExh={postWinExhaustion}");
            AddDetail($"NET METRICS :: EVnet={evNet:F2}, RRnet={rrNet:F2}, WinNet={winNet:F2}, LossNet={lossNet:F2}, Cost={cost:F2}, p={pUsed:P0}");
            // A zero trade cost or zero average net loss means the engine did not fill net
            // metrics, so the signal is rejected rather than scored on zeros.
            if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
            {
                g.Ok = false;
                g.Reason = "NET metrics not populated.";
                return g;
            }

            // 1) TP1Pct floor
            if (tp1Pct < tp1FloorPct)
            { g.Ok = false; g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}."; return g; }

            // 2) TP beats trading costs (hard economic rule)
            if (winNet <= 0m)
            {
                g.Ok = false; g.Reason = $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winNet:F2}, Cost={cost:F2}).";
                return g;
            }

            // 3) Expected value must be positive BEFORE final approval
            if (res.ExpectedValue <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EV {res.ExpectedValue:F2} <= 0.";
                return g;
            }

            // Gross EV must be strictly positive, while net EV only has to be non-negative.
            if (evNet < 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EVNet {evNet:F2} <= 0.";
                return g;
            }

            #region EXHAUSTION VETO (SHORT on oversold, LONG on overbought)
            // A SHORT with RSI ≤ 40 and net RR < 0.85 is always vetoed. Fast-drop data only adds
            // diagnostic lines and does not lift the veto.
            if (rec0 == "SHORT")
            {
                if (res.Rsi <= 40m && res.RiskRewardRatioNet < 0.85m)
                {
                    bool fastDropCandidate = fastDrop != null
                        && (fastDrop.FastDropShock
                            && fastDrop.ShortContinuationCandidate
                            && !fastDrop.PossibleSellingClimax);

                    AddDetail($"FASTDROP SHADOW :: " +
                    $"Candidate={fastDropCandidate}, " +
                    $"Available={(fastDrop != null)}");

                    if (fastDrop != null)
                    {
                        AddDetail(
                            "FASTDROP METRICS :: " +
                            $"Drop4h={fastDrop.Drop4hPct:F3}%, " +
                            $"First2h={fastDrop.First2hDropPct:F3}%, " +
                            $"Last2h={fastDrop.Last2hDropPct:F3}%, " +
                            $"Acceleration={fastDrop.AccelerationPp:F3}pp, " +
                            $"ATR4h={fastDrop.Atr4h:F2}, " +
                            $"ImpulseATR={fastDrop.ImpulseAtr:F3}, " +
                            $"Volume4h={fastDrop.RelativeVolume4h:F3}, " +
                            $"Efficiency={fastDrop.Efficiency4h:F3}, " +
                            $"LastHour={fastDrop.Last1hReturnPct:F3}%, " +
                            $"CloseLocation={fastDrop.LastCandleCloseLocation:F3}, " +
                            $"Shock={fastDrop.FastDropShock}, " +
                            $"Continuation={fastDrop.ShortContinuationCandidate}, " +
                            $"Climax={fastDrop.PossibleSellingClimax}");
                    }

                    g.Ok = false;
                    g.Reason = $"FINAL DECISION :: REJECTED : SHORT downside exhaustion. " +
                               $"RSI={res.Rsi:F1} <= 40 and RRnet={res.RiskRewardRatioNet:F2} < 0.85.";
                    return g;
                }
            }
            if (rec0 == "LONG")
            {
                // A LONG with RSI ≥ 64 and net RR < 0.75 is vetoed as upside exhaustion.
                if (res.Rsi >= 64m && res.RiskRewardRatioNet < 0.75m)
                {
                    g.Ok = false;
                    g.Reason = $"FINAL DECISION :: REJECTED : LONG upside exhaustion. " +
                               $"RSI={res.Rsi:F1} >= 64 and RRnet={res.RiskRewardRatioNet:F2} < 0.75.";
                    return g;
                }
            }
            #endregion

            #region RECOVERY RESET PASS (clean RSI/conf reset overrides)

            // The reset pass needs mid-range RSI with moderate confidence and net RR: LONG RSI
            // 48–58, confidence ≥ 74, RRnet ≥ 0.50; SHORT RSI 45–55, confidence ≥ 80, RRnet ≥
            // 0.60. It also needs positive EVnet, the TP1 floor and positive net win.
            bool isLongResetPass = (rec0 == "LONG"
                                    && res.Rsi >= 48m && res.Rsi <= 58m
                                    && (decimal)res.Confidence >= 74m
                                    && evNet > 0m
                                    && rrNet >= 0.50m
                                    && tp1Pct >= tp1FloorPct
                                    && winNet > 0m);
            bool isShortResetPass = (rec0 == "SHORT"
                                                 && res.Rsi >= 45m && res.Rsi <= 55m
                                                 && (decimal)res.Confidence >= 80m
                                                 && evNet > 0m
                                                 && rrNet >= 0.60m
                                                 && tp1Pct >= tp1FloorPct
                                                 && winNet > 0m);
            // The reset pass returns OK before the confidence and RR checks, so a LONG at
            // confidence 74 passes even against a base threshold of 80. Quality example:
            // confidence 80, EVnet 0.4, RRnet 0.6 gives 50 + 8 + 4 + 3 = 65, less 4 for high
            // volatility.
            if (isLongResetPass || isShortResetPass)
            {
                decimal resetQuality =
                    50m +
                    0.10m * (decimal)res.Confidence +
                    10m * evNet +
                    5m * rrNet;

                if (highVol) resetQuality -= 4m;
                if (vwapShock) resetQuality -= 4m;
                if (isReEntry) resetQuality -= 3m;
                if (postWinExhaustion) resetQuality -= 4m;

                g.Ok = true;
                g.TradeCost = cost;
                g.NetWin = winNet;
                g.NetLoss = lossNet;
                g.RRNet = rrNet;
                g.EVNet = evNet;
                g.TP1Pct = tp1Pct;
                g.P = pUsed;
                g.Quality = resetQuality;
                AddDetail($"RECOVERY RESET PASS :: rec={rec0}, RSI={res.Rsi:F1}, " +$"Conf={res.Confidence:F1}, EVnet={evNet:F2}, RRnet={rrNet:F2}, Q={resetQuality:F2}.");

                g.Reason = $"FINAL DECISION :: OK (RECOVERY RESET PASS): " +
                           $"EVnet={evNet:F2}, RRnet={rrNet:F2}, RSI={res.Rsi:F1}, " +
                           $"Conf={res.Confidence:F1}, Q={resetQuality:F2}.";

                return g;
            }
            #endregion
            #region Confidence
            if (rec0 == "SHORT")
            {
                // SHORT needs 88 confidence, or 85 with RSI 45–55 and gross EV ≥ 3. A gap above 30
                // keeps it at 88. Example: confidence 86, RSI 50, EV 3.2 passes, and with EV 2 it
                // is rejected.
                decimal minConfRequired = 88m;
                if (res.Rsi >= 45m && res.Rsi <= 55m && res.ExpectedValue >= 3.0m)
                    minConfRequired = 85m;
                if (mqScoreRsiGapGate > 30m) minConfRequired = Math.Max(minConfRequired, 88m);

                if (res.Confidence < minConfRequired)
                {
                    g.Ok = false;
                    g.Reason = $"FINAL DECISION :: REJECTED : " +
                               $"SHORT requires Conf>={minConfRequired:F0} " +
                               $"(EV={res.ExpectedValue:F2}, RSI={res.Rsi:F1}, gap={mqScoreRsiGapGate:F1}).";
                    return g;
                }
                else
                    AddDetail($"SHORT CONF OVERRIDE :: EV={res.ExpectedValue:F2}, RSI={res.Rsi:F1}, gap={mqScoreRsiGapGate:F1} " +
                              $"=> minConf={minConfRequired:F0}");
            }
            else if (res.Confidence < perTradeThreshold)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {perTradeThreshold:F1} " +
                           $"(base={confThreshold:F0}, gap={mqScoreRsiGapGate:F1}).";
                return g;
            }
            #endregion
            // Dynamic RR floor (Behaviour Guard)
            if (rrNet < rrNetMin)
            {
                // The RR floor comes from the caller (0.45 in AdvisorTickCoreAsync) and is checked
                // last, after confidence.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
                return g;
            }
           
            // Example: LONG with confidence 85, gross EV 0.5, RRnet 0.9 and no flags gives 46.75 +
            // 17.5 − 1.2 = 63.05. The same inputs as a SHORT give 58.05.
            decimal qv_apply = ( rec0 == "SHORT") ? 5m : 0m;
            decimal qv_risk = (highVol ? 8m : 0m) + (vwapShock ? 6m : 0m);
            decimal qv_re = isReEntry ? 6m : 0m;
            decimal qv_pw = postWinExhaustion ? 6m : 0m;
            decimal quality =
                  0.55m * (decimal)res.Confidence
                + 35.0m * res.ExpectedValue
                + 12.0m * (rrNet - 1.0m)
                - qv_risk
                - qv_apply
                - qv_re
                - qv_pw;

            g.Ok = true;
            g.TradeCost = cost;
            g.NetWin = winNet;
            g.NetLoss = lossNet;
            g.RRNet = rrNet;
            g.EVNet = evNet;
            g.TP1Pct = tp1Pct;
            g.P = pUsed;
            g.Quality = quality;

            g.Reason = $"FINAL DECISION :: OK (PASS) (Net-from-Analyze): EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={cost:F2}, Q={quality:F2}, gap={mqScoreRsiGapGate:F1}.";


            return g;
        }

        /// <summary>
        /// Same checks as EvaluateNetGate in a different order, without the exhaustion veto or the
        /// reset pass. SHORT confidence is checked first. The RR floor comes before the EV checks,
        /// and the LONG threshold check comes after the net-metrics check.
        /// </summary>
        private NetGate EvaluateNetGateOldMay2026(
            BridaVio.Advisory.TAdvisoryResult res,
            decimal confThreshold,
            bool highVol,
            bool vwapShock,
            decimal rrNetMin,
            decimal tp1FloorPct,
            bool isReEntry,
            bool postWinExhaustion)
        {
            var g = new NetGate();
            void AddDetail(string msg)
            {
                if (string.IsNullOrWhiteSpace(msg)) return;
                g.Detail = string.IsNullOrWhiteSpace(g.Detail) ? msg : (g.Detail + Environment.NewLine + msg);
            }
            if (res == null || res.Entry <= 0m) { g.Ok = false; g.Reason = "Invalid signal: res/entry."; return g; }



            // IMPORTANT: use GATE's own status, NOT signal (signal may not exist / may be null)
            string recNow = (res.Recommendation ?? "").Trim().ToUpperInvariant();

            if (recNow != "LONG" && recNow != "SHORT") { g.Ok = false; g.Reason = "NO TRADE."; return g; }

            #region MQ-ADJUSTED PER-TRADE THRESHOLD CALCULATION: 
            decimal scoreRsiGap = TMomentumQuality.ComputeScoreRsiGap(res.RawScore, res.Rsi, recNow);
            decimal perTradeThreshold = confThreshold;
            if (scoreRsiGap <= 20m)
            {
                perTradeThreshold = confThreshold - 10m;
            }
            else if (scoreRsiGap <= 30m)
            {
                perTradeThreshold = confThreshold;
            }
            else
            {
                perTradeThreshold = confThreshold + 5m;
            }
            // Safety: for LONG never lower than slider
            if (recNow != "SHORT")
                perTradeThreshold = Math.Max(perTradeThreshold, confThreshold);

            AddDetail(
    $"MQ GATE ADJUST :: gap={scoreRsiGap:F1}, " +
    $"baseThreshold={confThreshold:F0}, adjustedThreshold={perTradeThreshold:F0}");

            #endregion

            #region Confidence override for SHORT trades
            if (recNow == "SHORT")
            {
                // SHORT needs 75 when gross EV is at least 3, otherwise 85, and a gap above 30
                // raises either to 88. Example: EV 3.5, gap 25 and confidence 78 passes.
                decimal minConfRequired = (res.ExpectedValue >= 3.0m) ? 75m : 85m;
                if (scoreRsiGap > 30m) minConfRequired = Math.Max(minConfRequired, 88m);

                if (res.Confidence < minConfRequired)
                {
                    g.Ok = false;
                    g.Reason = $"FINAL DECISION :: REJECTED : " +
                               $"SHORT requires Conf>={minConfRequired:F0} " +
                               $"(EV={res.ExpectedValue:F2}, gap={scoreRsiGap:F1}, " +
                               $"rule={(scoreRsiGap > 30m ? "high-gap→88" : res.ExpectedValue >= 3.0m ? "EV≥3→75" : "EV<3→85")}).";
                    return g;
                }
                else
                    AddDetail($"SHORT CONF OVERRIDE :: EV={res.ExpectedValue:F2}, gap={scoreRsiGap:F1} " +
                              $"=> minConf={minConfRequired:F0}");
            }

            #endregion

            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m) { g.Ok = false; g.Reason = "Missing TP1/SL."; return g; }

            decimal tp1Pct = (res.TP1Pct != 0m)
                ? Math.Abs(res.TP1Pct)
                : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;

            // NET inputs
            decimal evNet = res.ExpectedValueNet;
            decimal rrNet = res.RiskRewardRatioNet;
            decimal cost = res.TradeCostEstimate;
            decimal winNet = res.AvgWinNet;
            decimal lossNet = res.AvgLossNet;
            decimal pUsed = res.PUsed;

            AddDetail($"GATE INPUT :: rec={recNow}, Conf={res.Confidence:F1}, TP1%={tp1Pct:F3}, " +$"highVol={highVol}, vwapShock={vwapShock}, reEntry={isReEntry}, postWinExh={postWinExhaustion}");
            AddDetail($"NET METRICS :: EVnet={evNet:F2}, RRnet={rrNet:F2}, WinNet={winNet:F2}, LossNet={lossNet:F2}, Cost={cost:F2}, p={pUsed:P0}");

            if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
            {
                g.Ok = false;
                g.Reason = "NET metrics not populated.";
                return g;
            }
            #region Confidence threshold
            if (recNow != "SHORT" && res.Confidence < perTradeThreshold)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {perTradeThreshold:F1} " +
                           $"(base={confThreshold:F0}, gap={scoreRsiGap:F1}).";
                return g;
            }
            #endregion

            // 1) TP1Pct floor
            if (tp1Pct < tp1FloorPct)
            { g.Ok = false; g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}."; return g; }

            // 2) TP beats trading costs (hard economic rule)
            if (winNet <= 0m)
            {
                g.Ok = false; g.Reason = $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winNet:F2}, Cost={cost:F2}).";
                return g;
            }

            // 3) Dynamic RR floor (Behaviour Guard)
            if (rrNet < rrNetMin)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            // 4) Expected value must be positive BEFORE final approval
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

            decimal qv_short = (recNow == "SHORT") ? 5m : 0m;
            decimal qv_risk = (highVol ? 8m : 0m) + (vwapShock ? 6m : 0m);
            decimal qv_re = isReEntry ? 6m : 0m;
            decimal qv_pw = postWinExhaustion ? 6m : 0m;
            decimal quality =
                  0.55m * (decimal)res.Confidence
                + 35.0m * res.ExpectedValue
                + 12.0m * (rrNet - 1.0m)
                - qv_risk
                - qv_short
                - qv_re
                - qv_pw;

            g.Ok = true;
            g.TradeCost = cost;
            g.NetWin = winNet;
            g.NetLoss = lossNet;
            g.RRNet = rrNet;
            g.EVNet = evNet;
            g.TP1Pct = tp1Pct;
            g.P = pUsed;
            g.Quality = quality;

            g.Reason =
                $"FINAL DECISION :: OK (PASS) (Net-from-Analyze): EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={cost:F2}, Q={quality:F2}, gap={scoreRsiGap:F1}.";
            return g;
        }
        /// <summary>
        /// Gate without the momentum-gap adjustment or the exhaustion rules. SHORT needs 75 or 85
        /// depending on gross EV ≥ 3, and other directions must reach the plain confThreshold.
        /// </summary>
        private NetGate EvaluateNetGate_old_march(
            BridaVio.Advisory.TAdvisoryResult res,
            decimal confThreshold,
            bool highVol,
            bool vwapShock,
            decimal rrNetMin,
            decimal tp1FloorPct,
            bool isReEntry,
            bool postWinExhaustion)
        {
            var g = new NetGate();
            void AddDetail(string msg)
            {
                if (string.IsNullOrWhiteSpace(msg)) return;
                g.Detail = string.IsNullOrWhiteSpace(g.Detail) ? msg : (g.Detail + Environment.NewLine + msg);
            }
            if (res == null || res.Entry <= 0m) { g.Ok = false; g.Reason = "Invalid signal: res/entry."; return g; }



            // IMPORTANT: use GATE's own status, NOT signal (signal may not exist / may be null)
            string recNow = (res.Recommendation ?? "").Trim().ToUpperInvariant();

            if (recNow != "LONG" && recNow != "SHORT") { g.Ok = false; g.Reason = "NO TRADE."; return g; }

            #region Confidence override for SHORT trades
            if (recNow == "SHORT")
            {
                decimal minConfRequired = (res.ExpectedValue >= 3.0m) ? 75m : 85m;

                if (res.Confidence < minConfRequired)
                {
                    g.Ok = false;
                    g.Reason = $"FINAL DECISION :: REJECTED : " +
                               $"SHORT requires Conf>={minConfRequired:F0} " +
                               $"(EV ={res.ExpectedValue:F2}, rule={(res.ExpectedValue >= 3.0m ? "EV >=3 → 75" : "EV <3 → 85")}).";
                    return g;
                }
                else
                    AddDetail($"SHORT CONF OVERRIDE :: EV ={res.ExpectedValue:F2} " +
                              $"=> minConf={minConfRequired:F0}");
            }

            #endregion

            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m) { g.Ok = false; g.Reason = "Missing TP1/SL."; return g; }

            decimal tp1Pct = (res.TP1Pct != 0m)
                ? Math.Abs(res.TP1Pct)
                : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;

            // NET inputs
            decimal evNet = res.ExpectedValueNet;
            decimal rrNet = res.RiskRewardRatioNet;
            decimal cost = res.TradeCostEstimate;
            decimal winNet = res.AvgWinNet;
            decimal lossNet = res.AvgLossNet;
            decimal pUsed = res.PUsed;

            AddDetail($"GATE INPUT :: rec={recNow}, Conf={res.Confidence:F1}, TP1%={tp1Pct:F3}, highVol={highVol}, vwapShock={vwapShock}, reEntry={isReEntry}, postWinExh={postWinExhaustion}");
            AddDetail($"NET METRICS :: EVnet={evNet:F2}, RRnet={rrNet:F2}, WinNet={winNet:F2}, LossNet={lossNet:F2}, Cost={cost:F2}, p={pUsed:P0}");


            if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
            {
                g.Ok = false;
                g.Reason = "NET metrics not populated.";
                return g;
            }
            #region Confidence threshold
            if (recNow != "SHORT" && res.Confidence < confThreshold)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {confThreshold:F1}.";
                return g;
            }
            #endregion
            // 1) TP1Pct floor
            if (tp1Pct < tp1FloorPct)
            { g.Ok = false; g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}."; return g; }

            // 2) TP beats trading costs (hard economic rule)
            if (winNet <= 0m)
            {
                g.Ok = false; g.Reason = $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winNet:F2}, Cost={cost:F2}).";
                return g;
            }

            // 3) Dynamic RR floor (Behaviour Guard)
            if (rrNet < rrNetMin)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            // 4) Expected value must be positive BEFORE final approval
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

            decimal qv_short = (recNow == "SHORT") ? 5m : 0m;
            decimal qv_risk = (highVol ? 8m : 0m) + (vwapShock ? 6m : 0m);
            decimal qv_re = isReEntry ? 6m : 0m;
            decimal qv_pw = postWinExhaustion ? 6m : 0m;
            decimal quality =
                  0.55m * (decimal)res.Confidence
                + 35.0m * res.ExpectedValue
                + 12.0m * (rrNet - 1.0m)
                - qv_risk
                - qv_short
                - qv_re
                - qv_pw;

            g.Ok = true;
            g.TradeCost = cost;
            g.NetWin = winNet;
            g.NetLoss = lossNet;
            g.RRNet = rrNet;
            g.EVNet = evNet;
            g.TP1Pct = tp1Pct;
            g.P = pUsed;
            g.Quality = quality;

            g.Reason =
                $"FINAL DECISION :: OK (PASS) (Net-from-Analyze): EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={cost:F2}, Q={quality:F2}.";
            return g;
        }
        /// <summary>
        /// Gate without the re-entry, post-win and EVnet checks. Quality only subtracts the
        /// volatility, VWAP and short penalties.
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
                if (string.IsNullOrWhiteSpace(msg)) return;
                g.Detail = string.IsNullOrWhiteSpace(g.Detail) ? msg : (g.Detail + Environment.NewLine + msg);
            }
            if (res == null || res.Entry <= 0m) { g.Ok = false; g.Reason = "Invalid signal: res/entry."; return g; }



            // IMPORTANT: use GATE's own status, NOT signal (signal may not exist / may be null)
            string recNow = (res.Recommendation ?? "").Trim().ToUpperInvariant();

            if (recNow != "LONG" && recNow != "SHORT") { g.Ok = false; g.Reason = "NO TRADE."; return g; }

            #region Confidence override for SHORT trades
            if (recNow == "SHORT")
            {
                decimal minConfRequired = (res.ExpectedValue >= 3.0m) ? 75m : 85m;

                if (res.Confidence < minConfRequired)
                {
                    g.Ok = false;
                    g.Reason = $"FINAL DECISION :: REJECTED : " +
                               $"SHORT requires Conf>={minConfRequired:F0} " +
                               $"(EV ={res.ExpectedValue:F2}, rule={(res.ExpectedValue >= 3.0m ? "EV >=3 → 75" : "EV <3 → 85")}).";
                    return g;
                }
                else
                    AddDetail($"SHORT CONF OVERRIDE :: EV ={res.ExpectedValue:F2} " +
                              $"=> minConf={minConfRequired:F0}");
            }

            #endregion

            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m) { g.Ok = false; g.Reason = "Missing TP1/SL."; return g; }

            decimal tp1Pct = (res.TP1Pct != 0m)
                ? Math.Abs(res.TP1Pct)
                : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;

            // NET inputs
            decimal evNet = res.ExpectedValueNet;
            decimal rrNet = res.RiskRewardRatioNet;
            decimal cost = res.TradeCostEstimate;
            decimal winNet = res.AvgWinNet;
            decimal lossNet = res.AvgLossNet;
            decimal pUsed = res.PUsed;

            AddDetail($"GATE INPUT :: rec={recNow}, Conf={res.Confidence:F1}, TP1%={tp1Pct:F3}, highVol={highVol}, vwapShock={vwapShock}");
            AddDetail($"NET METRICS :: EVnet={evNet:F2}, RRnet={rrNet:F2}, WinNet={winNet:F2}, LossNet={lossNet:F2}, Cost={cost:F2}, p={pUsed:P0}");


            if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
            {
                g.Ok = false;
                g.Reason = "NET metrics not populated.";
                return g;
            }
            #region Confidence threshold
            if (recNow != "SHORT" && res.Confidence < confThreshold)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {confThreshold:F1}.";
                return g;
            }
            #endregion
            // 1) TP1Pct floor
            if (tp1Pct < tp1FloorPct)
            { g.Ok = false; g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}."; return g; }

            // 2) TP beats trading costs (hard economic rule)
            if (winNet <= 0m)
            {
                g.Ok = false; g.Reason = $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winNet:F2}, Cost={cost:F2}).";
                return g;
            }

            // 3) Dynamic RR floor (Behaviour Guard)
            if (rrNet < rrNetMin)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            // 4) Expected value must be positive BEFORE final approval
            if (res.ExpectedValue <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EV {res.ExpectedValue:F2} <= 0.";
                return g;
            }

            decimal qv_short = (recNow == "SHORT") ? 5m : 0m;
            decimal qv_risk = (highVol ? 8m : 0m) + (vwapShock ? 6m : 0m);
            decimal quality =
                  0.55m * (decimal)res.Confidence
                + 35.0m * res.ExpectedValue
                + 12.0m * (rrNet - 1.0m)
                - qv_risk
                - qv_short;

            g.Ok = true;
            g.TradeCost = cost;
            g.NetWin = winNet;
            g.NetLoss = lossNet;
            g.RRNet = rrNet;
            g.EVNet = evNet;
            g.TP1Pct = tp1Pct;
            g.P = pUsed;
            g.Quality = quality;

            g.Reason =
                $"FINAL DECISION :: OK (PASS) (Net-from-Analyze): EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={cost:F2}, Q={quality:F2}.";
            return g;
        }
        /// <summary>
        /// Net metrics count as missing only when cost is non-positive and EVnet, RRnet, net win
        /// and net loss are all exactly zero. Confidence is checked for both directions, and
        /// quality uses net EV instead of gross EV.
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

            if (res == null || res.Entry <= 0m) { g.Ok = false; g.Reason = "Invalid signal: res/entry."; return g; }



            // IMPORTANT: use GATE's own status, NOT signal (signal may not exist / may be null)
            string recNow = (res.Recommendation ?? "").Trim().ToUpperInvariant();

            if (recNow != "LONG" && recNow != "SHORT") { g.Ok = false; g.Reason = "NO TRADE."; return g; }

            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m) { g.Ok = false; g.Reason = "Missing TP1/SL."; return g; }

            decimal tp1Pct = (res.TP1Pct != 0m)
                ? Math.Abs(res.TP1Pct)
                : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;

            // NET inputs
            decimal evNet = res.ExpectedValueNet;
            decimal rrNet = res.RiskRewardRatioNet;
            decimal cost = res.TradeCostEstimate;
            decimal winNet = res.AvgWinNet;
            decimal lossNet = res.AvgLossNet;
            decimal pUsed = res.PUsed;

            if (res.TradeCostEstimate <= 0m && evNet == 0m && rrNet == 0m && winNet == 0m && lossNet == 0m)
            {
                g.Ok = false;
                g.Reason = "NET metrics not populated (ExpectedValueNet/RiskRewardRatioNet/TradeCostEstimate).";
                return g;
            }
            #region Confidence threshold
            if ((decimal)res.Confidence < confThreshold)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {confThreshold:F1}.";
                return g;
            }
            #endregion
            // 1) TP1Pct floor
            if (tp1Pct < tp1FloorPct)
            { g.Ok = false; g.Reason = $"FINAL DECISION :: REJECTED : TP1% {tp1Pct:F3} < floor {tp1FloorPct:F3}."; return g; }

            // 2) TP beats trading costs (hard economic rule)
            if (winNet <= 0m)
            {
                g.Ok = false; g.Reason = $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={winNet:F2}, Cost={cost:F2}).";
                return g;
            }

            // 3) Dynamic RR floor (Behaviour Guard)
            if (rrNet < rrNetMin)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {rrNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            // 4) Net expected value must be positive
            if (evNet <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EVnet {evNet:F2} <= 0.";
                return g;
            }
            decimal qv_short = (recNow == "SHORT") ? 5m : 0m;
            decimal qv_risk = (highVol ? 8m : 0m) + (vwapShock ? 6m : 0m);
            decimal quality =
                   0.55m * (decimal)res.Confidence
                 + 35.0m * evNet
                 + 12.0m * (rrNet - 1.0m)
                 - qv_risk
                 - qv_short;

            g.Ok = true;
            g.TradeCost = cost;
            g.NetWin = winNet;
            g.NetLoss = lossNet;
            g.RRNet = rrNet;
            g.EVNet = evNet;
            g.TP1Pct = tp1Pct;
            g.P = pUsed;
            g.Quality = quality;

            g.Reason =
                $"FINAL DECISION :: OK (PASS) (Net-from-Analyze): EVnet={evNet:F2}, RRnet={rrNet:F2}, TP1%={tp1Pct:F3}, cost={cost:F2}, Q={quality:F2}.";
            return g;
        }

        /// <summary>
        /// Quality of an active signal with the gate's base formula on gross EV and RR and no
        /// penalties. Example: confidence 80, EV 0.4, RR 1.2 gives 44 + 14 + 2.4 = 60.4.
        /// </summary>
        private static decimal ApproxActiveQuality(BridaVio.Advisory.TAdvisorySignal active)
        {
            decimal conf = (decimal)active.Confidence;
            decimal ev = active.ExpectedValue;
            decimal rr = active.RiskRewardRatio;
            return 0.55m * conf + 35m * ev + 12m * (rr - 1m);
        }

        /// <summary>
        /// Copies the gate's net metrics and quality onto the tracker signal and marks it
        /// evaluated; null inputs do nothing.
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
            signal.GateEvaluated = true;
            signal.Quality = gate.Quality;
        }

        /// <summary>
        /// For re-entries and post-win setups, widens the SL and pulls TP1 toward entry by ATR
        /// fractions, then rewrites amounts and percentages. Example: LONG entry 60000, SL 59500,
        /// TP1 60600, ATR 500 with both flags gives 0.60 ATR of widening (SL 59200) and 0.40 ATR of
        /// pull (TP1 60400).
        /// </summary>
        private void ApplyReEntryLevelAdjustments(
            BridaVio.Advisory.TAdvisoryResult res,
            bool isReEntry,
            bool postWinExhaustion,
            decimal btcUsd,
            decimal btcPercent,
            TAdvisoryModelType modelType)
        {
            if (res == null)
                return;

            string rec = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (rec != "LONG" && rec != "SHORT")
                return;

            if (!isReEntry && !postWinExhaustion)
                return;

            if (res.Entry <= 0m || res.Atr <= 0m || res.StopLoss <= 0m || res.TakeProfit1 <= 0m)
                return;

            decimal entry = res.Entry;
            decimal Pct(decimal price)
            {
                return (price - entry) / entry * 100m;
            }

            // Quantity comes from balance and percentage, not from the engine's BTCToTrade.
            // Example: 1000 USDT at 60000 and 15% gives 0.0025.
            decimal qty = (entry > 0m ? btcUsd / entry : 0m) * (btcPercent / 100m);
            if (qty <= 0m)
                return;

            bool isLong = rec == "LONG";
            decimal sl = res.StopLoss;
            decimal tp1 = res.TakeProfit1;
            decimal tp2 = res.TakeProfit2;
            decimal atr = res.Atr;

            decimal slDist = Math.Abs(entry - sl);
            if (slDist <= 0m)
                return;

            // ATR widening of SL and pull-in of TP1
            decimal slWidenAtr = isReEntry ? 0.35m : 0m;
            // Re-entry adds 0.35 ATR to the SL distance and pulls TP1 by 0.20 ATR. Post-win
            // exhaustion adds 0.25 and 0.20 more. The conservative model scales both by 0.70.
            decimal tpPullAtr = isReEntry ? 0.20m : 0m;

            if (postWinExhaustion)
            {
                slWidenAtr += 0.25m;
                tpPullAtr += 0.20m;
            }

            if (modelType == TAdvisoryModelType.Conservative)
            {
                slWidenAtr *= 0.70m;
                tpPullAtr *= 0.70m;
            }

            if (slWidenAtr > 0m)
            {
                decimal widen = slWidenAtr * atr;
                if (isLong)
                    sl = entry - (slDist + widen);
                else
                    sl = entry + (slDist + widen);
            }

            slDist = Math.Abs(entry - sl);

            if (tpPullAtr > 0m)
            {
                decimal pull = tpPullAtr * atr;
                if (isLong)
                {
                    tp1 -= pull;
                    // TP1 is kept on the profit side of entry, at least 0.20 ATR away, and never
                    // beyond TP2 when TP2 is set. Example: a long pulled to 59950 from entry 60000
                    // with ATR 500 resets to 60100.
                    if (tp1 <= entry)
                        tp1 = entry + 0.20m * atr;
                    if (tp2 > 0m && tp1 > tp2)
                        tp1 = tp2;
                }
                else
                {
                    tp1 += pull;
                    if (tp1 >= entry)
                        tp1 = entry - 0.20m * atr;
                    if (tp2 > 0m && tp1 < tp2)
                        tp1 = tp2;
                }
            }

            res.StopLoss = sl;
            res.TakeProfit1 = tp1;
            res.TakeProfit2 = tp2;

            res.TakeProfit1Amount = isLong ? (tp1 - entry) * qty : (entry - tp1) * qty;
            res.TakeProfit2Amount = tp2 > 0m ? (isLong ? (tp2 - entry) * qty : (entry - tp2) * qty) : 0m;
            // Written as price difference times quantity without taking an absolute value, so a
            // stop on the loss side gives a negative amount for both directions.
            res.StopLossAmount = isLong ? (sl - entry) * qty : (entry - sl) * qty;

            res.TP1Pct = isLong ? Pct(tp1) : -Pct(tp1);
            res.TP2Pct = tp2 > 0m ? (isLong ? Pct(tp2) : -Pct(tp2)) : 0m;
            res.SLPct = isLong ? Pct(sl) : -Pct(sl);

            res.Rationale.Add($"ReEntryLevelAdjust: reEntry={isReEntry}, postWinExh={postWinExhaustion} → SL/TP1 adjusted.");
            res.Rationale.Add($"ReEntryLevelAdjust: SL={res.StopLoss:F2}, TP1={res.TakeProfit1:F2}, TP2={res.TakeProfit2:F2}, TP1%={res.TP1Pct:F3}.");
        }

        private static readonly object _liveTestLock = new object();
        private static bool _liveTestStarted = false;

        private const decimal BINANCE_FEE_RATE = 0.0005m;
        private const decimal SLIPPAGE_RT_PCT = 0.0003m;
        private const decimal TP1_FLOOR_PCT = 0.20m;
        private const decimal RRNET_MIN_DEFAULT = 0.45m;
        private const decimal UPGRADE_DELTA_Q = 8m;
        private static readonly TimeSpan MIN_HOLD_BEFORE_REPLACE = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Verdict of a gate evaluation. Ok and Reason are set on every path, the net metrics and
        /// Quality only on a pass, and Detail collects lines the caller appends to the rationale.
        /// </summary>
        private sealed class NetGate
        {
            public bool Ok;
            public decimal Notional;

            public decimal TradeCost;     // NET cost estimate (per trade)
            public decimal GrossWin;      // GROSS AvgWin
            public decimal GrossLoss;     // GROSS AvgLoss
            public decimal NetWin;        // NET AvgWin
            public decimal NetLoss;       // NET AvgLoss
            public decimal RRNet;         // NET RR
            public decimal P;
            public decimal EVNet;

            public decimal TP1Pct;        // signed % from the engine (abs may be used)
            public decimal Quality;

            public string Reason = "";
            public string Detail = "";
        }
    }
}
