/*
 * Runs one advisory cycle for the selected symbol: it fetches candles, takes either a strong long
 * consensus or the engine's own evaluation, shows the result, gates it, records it through the
 * signal tracker, then sends e-mails and a buy alert when their conditions hold. EvaluateNetGate
 * decides pass or reject by checking the signal's shape, moving the confidence bar by a
 * momentum-quality gap and applying net-cost, expected-value and RSI exhaustion rules, and on a
 * pass it returns a quality score. Two more gate methods apply the same checks in a different
 * order with different short-side thresholds. A separate reporting tick sends a profit-and-loss
 * mail and, when signals exist, a confidence-bucket summary over a window taken from the report
 * interval. All these methods share form state: the license manager, the option objects and the
 * checkboxes that switch recording, output and alerts.
 */
using BridaVio.Advisory;
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms.VisualStyles;

namespace GallaVia
{
    public partial class FrmCrypro : System.Windows.Forms.Form
    {
        /// <summary>
        /// OLD Old Email Summary Template Method
        /// </summary>
        private async Task<string> mAdvisorySummaryEmailTemplateOld(TAdvisorySignalTracker.TAdvisorySummary vAdvSummary)
        {
            // Logs the window and the win, loss, pending and expired totals before the mail is
            // built; the "u" format prints both ends of the window as universal sortable
            // date-time, so the log lines and the mail header show the same values.
            MeldaNo.Logger.TLogger.mLog($"[AdvisorSummary] Window: {vAdvSummary.From:u} - {vAdvSummary.To:u}");
            MeldaNo.Logger.TLogger.mLog($"  Total: {vAdvSummary.TotalSignals}, Wins: {vAdvSummary.Wins}, Losses: {vAdvSummary.Losses}, Pending: {vAdvSummary.Pending}, Expired: {vAdvSummary.Expired}, Accuracy: {vAdvSummary.OverallAccuracyPct:N2}%");

            string bSubject = $" Future Summary Report ";

            // The body starts with the evaluation window and one totals line, each confidence
            // bucket then adds its own line, and a local-time stamp closes it.
            string bBody = $" Window Evaluation :{vAdvSummary.From:u} - {vAdvSummary.To:u}\r\n";
            bBody += $" Total: {vAdvSummary.TotalSignals}, Wins: {vAdvSummary.Wins}, Losses: {vAdvSummary.Losses}, Pending: {vAdvSummary.Pending}, Expired: {vAdvSummary.Expired}, Accuracy: {vAdvSummary.OverallAccuracyPct:N2}%";

            bBody += "\r\n";
            bBody += $"Summary Detail for Confidence Buckets :\r\n";
            // Writes one body line and one log line per bucket; with no buckets the body holds
            // only the header lines and the timestamp.
            foreach (var b in vAdvSummary.Buckets)
            {
                bBody += $"  Confidence  {b.MinConfidence}-{b.MaxConfidence}: Total={b.TotalSignals}, Wins={b.Wins}, Losses={b.Losses}, Acc={b.AccuracyPct:N2}%\r\n";
                MeldaNo.Logger.TLogger.mLog($"  Conf {b.MinConfidence}-{b.MaxConfidence}: Total={b.TotalSignals}, Wins={b.Wins}, Losses={b.Losses}, Acc={b.AccuracyPct:N2}%");
            }
            // The stamp uses local time, while the window above was printed in the universal "u"
            // format.
            bBody += $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

            // Mails go to the licensed user's own address; the send is awaited, and the same body
            // text is then returned to the caller.
            await TMailService.mSendEmailAlert(licenseManager, bSubject, bBody, licenseManager.BridaVioUser.UserEmail);
            return bBody;
        }

        /// <summary>
        /// Sends two reports per tick: a futures profit-and-loss mail over the last seven days for
        /// the selected symbol, and, only when the tracker holds signals in the window, a
        /// confidence summary mail.
        /// </summary>
        private async Task AdvisorReportTick()
        {
            var 
                (symbol, interval) = ReadReportInterval();
                // The interval is read as seconds: dividing by 3600 gives hours, so 14400 gives a
                // four-hour window and 900 gives 0.25 hours, since decimal division keeps the
                // fraction.
                var totalHours = (double)(interval / 3600m);
                var summary = TAdvisorySignalTracker.mGetSummary(TimeSpan.FromHours(totalHours));

 // besed on email template for RealTime Trade tracking 

                var endUtc = DateTime.UtcNow;
                // The profit-and-loss window is fixed at seven days back from now and does not
                // follow the report interval used for the summary.
                var startUtc = endUtc.AddDays(-7);
                // The token source is never cancelled in this method, so the fetch runs until it
                // finishes or fails by itself.
                var cts = new CancellationTokenSource();
                // Only realized PnL of closed positions is counted, without fees and funding, and
                // the local time zone is passed for the estimate.
                var pnl = await _pnlService.GetPnlDataAsync(
                    symbol, startUtc, endUtc, includeFeesFunding: false,
                    tz: System.TimeZoneInfo.Local,
                    ct: cts.Token, caller: "AdvisorReportTick");
                // The helper gets empty strings and a zero for three of its arguments; a null body
                // means there is nothing to mail, and both sends are skipped.
                var _msg = TFutureEmailTemplateHelper.BuildFuturesPnlEmail(symbol, "", "",  0,  startUtc, endUtc, pnl);
                // The user's copy has the advisor placeholder removed; a second copy goes to a
                // monitoring mailbox with the subject and the placeholder rewritten to show the
                // user's address.
                if (_msg.Body != null)

                {

// internal Email to Email Reader
                    await TMailService.mSendEmailAlert(
                        licenseManager,
                        _msg.Subject,
                        _msg.Body.Replace("[#advisor]",""),
                        licenseManager.BridaVioUser.UserEmail);
// External for performance Monitoring 

                    await TMailService.mSendEmailAlert(
                        licenseManager,
                        _msg.Subject +" - from:["+ licenseManager.BridaVioUser.UserEmail +"]",
                        _msg.Body.Replace("[#advisor]", "Received From:        " + licenseManager.BridaVioUser.UserEmail),
                        "performance@monitoring.example");
                }

                // The summary mail is sent only when the window holds at least one signal; its
                // returned body is not read further here.
                if (summary.TotalSignals > 0) // if summary is nothinh, then no capture
                {
                    var ret = await mAdvisorySummaryEmailTemplate(summary);
                }
        }

#if FRMCRYPTO_ADVISOR_PANEL // left out of the build: the advisor timer (AdvisorTickSafeAsync, FrmCrypro.LicenseAndTimers.cs) called this pass in the first commit and now calls mAnalyseSymb (FrmCrypro.AnalyseSymbol.cs), because it reads about 35 members of another form (lblAdvisoryOutput, nudConfidenceThr, AdvisorOptions, AdvisorEmailOption, FrmHidden, TIntelligenceBroker, Alert, ... exist nowhere here)
        /// <summary>
        /// One advisory pass, with steps in a fixed order: choose the result, show it, read the
        /// gate thresholds, evaluate the net gate, store and record the result, then mail and
        /// alert. A blank symbol, too few candles or an engine result that is neither LONG nor
        /// SHORT ends the pass early.
        /// </summary>
        private async Task AdvisorTickAsync()
        {
            // Read selected symbol and interval from UI if available
            var (symbol, interval) = ReadReportInterval();
            // A blank symbol ends the pass before any data is fetched.
            if (string.IsNullOrWhiteSpace(symbol)) return;

            // The lookback length comes from AdvisorOptions.LookbackMinutes.
            var candles = await DataSelect_GetKlines(symbol, interval, AdvisorOptions.LookbackMinutes);
            // Fewer than 50 candles counts as too little history, and the pass stops without
            // touching the UI.
            if (candles.Count < 50) return;

            var interest = chkContinuousRateInterest.Checked;
            // A new engine is created each pass from the shared random source and the
            // continuous-interest checkbox state.
            var engine = new TAdvisoryEngine(_rng, interest);

            // Consensus is computed first, because a strong long consensus replaces the engine's
            // evaluation below.
            var consensus = TIntelligenceBroker.EvaluateConsensus(symbol, candles);

            // Prediction-first with fallback:
            // PredictOutput model gate is non-blocking for execution; it must have run and produced a probability.
            bool predGateOk = true;
            bool predProbAvailable = false;
            // If mPredict throws here, both flags are cleared instead of the pass being aborted;
            // predProbAvailable is true only when the debug info carries a probability.
            try
            {
                var PredictSignal = engine.mPredict(candles);
                var pred = PredictSignal;
                predProbAvailable = pred?.DebugInfo?.PredProb != null;
            }
            catch
            {
                predGateOk = false;
                predProbAvailable = false;
            }

            TAdvisoryResult res;
            // Only a LONG consensus whose confidence reaches AdvisorOptions.ConfidenceThreshold
            // takes this path, and then Evaluate does not run at all; any other consensus, SHORT
            // included, falls through to the engine.
            if (consensus.FinalSignal == BridaVio.Advisory.TAdvSignalType.Long &&
                consensus.ConsensusConfidence >= AdvisorOptions.ConfidenceThreshold)
            {
                // The consensus and candles go to BuildConsensusResult, and its result is used for
                // the rest of the pass.
                res = BuildConsensusResult(consensus, candles); 
            }
            else
            {

            // The suppress-recording checkbox is passed to Evaluate as its last argument.
            bool NotUpdateTrack = chkSuppressRecording.Checked;
            res = engine.Evaluate(candles, false, symbol, interval,"AdvisorTickAsync",NotUpdateTrack); // Last

                // From the engine path, only LONG or SHORT continues; anything else hides the
                // output label and ends the pass, so no gate, record, mail or alert follows. A
                // consensus result skips this check.
                if (res.Recommendation is not "LONG" and not "SHORT")
                {
                    // Important: do not skip updates, but do hide the label
                    lblAdvisoryOutput.Visible = false;
                    return;
                }
            }

            // Keep signal visible during auto session (do not force-hide when content exists).
            if (!RunAutoPredictor) panelAdvisor.Visible = true;

            // AdvisorOutputLogPayload chooses between indented JSON of the whole result and the
            // tracker's context text wrapped at 80 characters; in both cases the show-output
            // checkbox decides visibility.
            if (AdvisorOutputLogPayload)
            {
                lblAdvisoryOutput.Visible = chkShowOutput.Checked;

                var opts = new JsonSerializerOptions { WriteIndented = true };
                lblAdvisoryOutput.Text = System.Text.Json.JsonSerializer.Serialize(res, opts);
            }
            else
            {
                lblAdvisoryOutput.Visible = chkShowOutput.Checked;
                lblAdvisoryOutput.Text = WrapText(TAdvisorySignalTracker.LogSignalCTX(engine.Res), 80);
            }

 
            // Whatever text was set above is replaced here by the real-capital context; if any
            // step throws, the earlier text stays and only the error message is logged.
            try
            {
                txtcapital.Text     = AdvisorCapitalOption.CombinedCapital.ToString("N2");

                decimal capital     = AdvisorCapitalOption.CombinedCapital;
                // A null consensus gives a direction score of zero.
                decimal directionScore = consensus?.DirectionScore ?? 0m;



                lblAdvisoryOutput.Text = WrapText(TAdvisorySignalTracker.mBuildCTX_Real(engine.Res, FrmHidden.OptGui, license.UserEmail,capital, directionScore), 80);
            }
            catch (Exception rex)
            {
                MeldaNo.Logger.TLogger.mLog($"[Advisor] Read panel options error: {rex.Message}");
            }

            // ---
            // === CONFIDENCE + NET GATE (Analyze Button) ===
            // --- Read confidence threshold from UI nudConfidenceThr (fallback to AdvisorOptions.ConfidenceThreshold)
            decimal confThreshold = AdvisorOptions.ConfidenceThreshold;
            // Thresholds start from AdvisorOptions and are overridden by the numeric controls when
            // those exist.
            decimal rrNetMin = AdvisorOptions.RRNetMin;
            decimal tp1FloorPct = AdvisorOptions.TP1FloorPct;

            // The confidence threshold is taken from its control whenever the control exists, even
            // at zero, while the RRnet and TP1 floor overrides below apply only to positive
            // values.
            if (nudConfidenceThr != null)
            {
                decimal thr = nudConfidenceThr.Value;   // 0..1 probability
                confThreshold = thr;                    // keep same scale as UI
            }

            if (nudRRNetMin != null && nudRRNetMin.Value > 0) rrNetMin = nudRRNetMin.Value;
            if (nudTP1FloorPct != null && nudTP1FloorPct.Value > 0) tp1FloorPct = nudTP1FloorPct.Value;

            // The volatility and VWAP-shock flags are derived from res and feed both the gate and
            // the mail conditions below.
            bool highVol = InferHighVol(res);
            bool vwapShock = InferVwapShockFromRationale(res);

            // The re-entry and post-win flags come from the tracker; in EvaluateNetGate they never
            // cause a rejection and only lower the quality score.
            bool isReEntry = TAdvisorySignalTracker.mGetReEntryFlagPublic();
            bool postWinExhaustion = TAdvisorySignalTracker.mGetPostWinExhaustionFlagPublic();

            // A rejected gate ends the pass after the optional deep log of gate.Detail.
            var gate = EvaluateNetGate(
                res,
                confThreshold,
                highVol,
                vwapShock,
                rrNetMin,
                tp1FloorPct,
                isReEntry,
                postWinExhaustion
            );

            // Optional: log so you can see why it passed/failed
            if (chkPnlDeepLog.Checked)
            {
                MeldaNo.Logger.TLogger.mLog("   FrmCrypro.Analyze GATE :: " + gate.Detail);
            }
            if (!gate.Ok)
                return;
            // ---

            // STORE to UI STORAGE 
            FrmHidden.mStoreSignalVolatileRadar(res);

            // Recording is wrapped so that any tracker failure is swallowed and the mail step
            // still runs.
            try
            {
                // The metadata ties the record to the engine name, symbol, interval and broker
                // label.
                var meta = new TAdvisorySignalMetadata
                {
                    Engine = _BridaVioEngine,
                    Symbol = symbol,
                    Interval = interval,
                    OnBroker = "Binance"
                    
                };


                // The capital passed is the same combined figure shown in the capital box; the
                // returned id is either a normal record id or one of the status codes handled
                // below.
                var RecID=TAdvisorySignalTracker.mLogAdvisoryResultX(
                        res,
                        meta,
                        recommendedVerifiedCapital: AdvisorCapitalOption.CombinedCapital);

                // for UI RecId [#0] for Local Status 
                    switch (RecID)
                    {
                        // Only the zero code acts, through a debug message; the negative codes and
                        // normal ids go on with no action.
                        case 0:
                             //  RecID=0 indicates a double send.
                             DebugMe($"Double Send on Id={RecID}", "   AdvisorTickAsync");
                         break;
                        case -1:
                             // Hidden, VolatilChecked
                        break;
                        case -2:
                            // Suppressed
                        break;
                        
                        default:
                            // Do Nothign, Record is ok
                        break;
                }

            }
            catch
            {
              // swallow errors so the app keeps running
            }

            // --- Email Trigger for Advisory Signal Report :: Proof of Concept - INITIAL 
            try
            {
                // To_email stays empty unless one of the branches below sets it.
                var To_email ="";

                // The "Email" type sends the signal report to the user's configured address; every
                // other type goes through the trigger path with fixed recipients.
                if (AdvisorEmailOption.StrType == "Email")
                {
                    // All of these must hold: confidence at or above the e-mail threshold control,
                    // high volatility or VWAP shock only when their overrides allow it, alerts
                    // switched on, and expected value at or above the minimum. Example: confidence
                    // 82 against 80 with highVol true and OverAlertOnVolatile false blocks the
                    // mail.
                    if (res.Confidence >= nudEmlConfThr.Value && (!highVol || AdvisorEmailOption.OverAlertOnVolatile) && (!vwapShock || AdvisorEmailOption.OverAlertOnVWAPShock)
                    && AdvisorEmailOption.EmailAlertOn && 
                    (res.ExpectedValue >= AdvisorEmailOption.EmailMinEVThreshold))
                    {
                        
                        // email based on option via radio buttons
                        To_email = AdvisorEmailOption.EmailMine;

                        TMailService.mEmail_Signal_Report(vLicMan: licenseManager, bRes: res, bConf_Level : nudEmlConfThr.Value, bIsHighVol: highVol,
                            bState: AdvisorEmailOption, bConsensus: consensus, bCombinedCapital: AdvisorCapitalOption.CombinedCapital, bAttachTrackingFlag : AttachSignalCTX,
                            bMod : chkRSIModded.Checked, bSend_To:To_email);
                        
                        MeldaNo.Logger.TLogger.mLog($"Email Trigger > Report(From email != Null) Type :  {AdvisorEmailOption.StrType}");
                    }
                    else
                    {
                        // None to send email for AdvisorEmailOption.StrType "Email"
                        MeldaNo.Logger.TLogger.mLog("Email Trigger > SKIP Condition None Reach for Condition Str[Email]");
                        
                    }

                }
                else
                {
                    // Host name and active MAC address are read for every non-Email type, but they
                    // go into the message only in the trigger case.
                    var aHost = Dns.GetHostName();
                    var aMAC = GetActiveMacAddress();
                    var toSend="";

                    // An unmatched type leaves both To_email and toSend empty.
                    switch(AdvisorEmailOption.StrType) // specific internal testing
                    {
                       case "eMailr":
                            To_email = "reader@mailreader.example";
                       
                       break;
                       case "Trigger":
                            To_email = "trigger@automation.example";
                            // The two identity lines are joined with chr13.
                            toSend= "Verified_Computer_ID : " + aHost + chr13 +
                                  "Verified_Mac_Add : "        + aMAC;
                       break;
                       
                    }
                    // This path sends only for LONG, with confidence at or above
                    // TriggerConfThreshold, volatility above its low threshold, alerts on, TP1
                    // above entry and TP1Pct percent of entry at least TP1USDMin. Example: TP1Pct 0.8
                    // at entry 5000 gives 40, which clears a minimum of 30.
                    if (res.Recommendation is "LONG" && res.Confidence >= AdvisorEmailOption.TriggerConfThreshold &&
                        res.Vol > res.VolThresholdLow && AdvisorEmailOption.EmailAlertOn &&
                        ((res.TP1Pct * res.Entry / 100m >= AdvisorEmailOption.TP1USDMin) && (res.TakeProfit1 > res.Entry)))
                    {               
                     
                        // Fire-and-forget -> ""                        
                        TMailService.mEmail_Specific(toSend,vLicMan: licenseManager, bRes: res, bConf_Level: AdvisorEmailOption.TriggerConfThreshold,
                                        bIsHighVol: highVol, bConsensus: consensus, bCombinedCapital: AdvisorCapitalOption.CombinedCapital, bAttachTrackingFlag: AttachSignalCTX, 
                                        To_send:To_email);
                        
                        MeldaNo.Logger.TLogger.mLog("Email Trigger >  Report[From email = Null]");
                        MeldaNo.Logger.TLogger.mLog(" R.Confidence >= AdvisorEmailOption.TriggerConfThreshold : " + res.Confidence + " >= " + AdvisorEmailOption.TriggerConfThreshold);
                        // The log puts the selected volatility window beside the threshold value,
                        // printed to four decimals.
                        MeldaNo.Logger.TLogger.mLog(" R.High Volatile:" + res.Vol + " > " + listVolWindow.SelectedItem?.ToString() + " [" + res.VolThresholdLow.ToString("F4") + "]");
                    }
                    else
                    {
                        // None to send email for AdvisorOptions.StrType "Trigger" 
                        MeldaNo.Logger.TLogger.mLog("Email Trigger > SKIP Condition None Reach for Condition Str[Trigger] ");
    
                    }
                }
// ------------------ BUY ALERT START - Advisory Trigger ----------------------------
// Alert 

                if(chkSendBuyAlert.Checked)
                {
                    // Local placeholders (voice The recommend )
                    std_AddVoiceOutput(std_xlsPhrase("b.rec_on"));

                    // A selected output tag is echoed first in yellow, followed by the fixed buy
                    // recommendation line.
                    string outputText = listOutputperAppTag.SelectedItem?.ToString();
                    if (outputText != null)
                        AppendText(outputText, System.Drawing.Color.Yellow);
                    AppendText(" Consolidation Valid: Recommended for Buy", Color.Yellow);

                    // The buy alert runs whenever its checkbox is set, whatever the mail outcome;
                    // a failure here is swallowed along with the mail errors.
                    var BA = new Alert();
                    // The alert is awaited, so the pass ends only after it returns or throws.
                    await BA.SendBuyAlert(_BridaVioEngine, "Analyze", "");
                }

// ------------------ BUY ALERT END - Advisory Trigger ----------------------------
            }
            catch
            {
              // best-effort only
            }

      
        }
#endif

        /// <summary>
        /// Limits v to the range lo..hi, so 120 with bounds 0 and 100 gives 100; when lo exceeds hi
        /// the result is always lo.
        /// </summary>
        private static decimal Clamp(decimal v, decimal lo, decimal hi)
                => Math.Max(lo, Math.Min(hi, v));


        /// <summary>
        /// Returns false when res or its Rationale is null, otherwise the VWAPShock flag stored on
        /// the result; the rationale text itself is not examined.
        /// </summary>
        private static bool InferVwapShockFromRationale(TAdvisoryResult res)
        {
            if (res?.Rationale == null) return false;
            return res.VWAPShock;
        }

        /// <summary>
        /// High volatility means Vol strictly above VolThresholdLow, so 0.012 against 0.010 is high
        /// and equal values are not; a null result, a threshold of zero or less, or any exception
        /// gives false.
        /// </summary>
        private bool InferHighVol(TAdvisoryResult res)
        {
            try
            {
                if (res == null) return false;
                if (res.VolThresholdLow > 0m)
                    return res.Vol  > res.VolThresholdLow;
                return false;
            }
            catch { return false; }
        }



        /// <summary>
        /// Runs checks in order and returns at the first failure: signal shape, TP1 and stop loss,
        /// momentum-adjusted threshold, net metrics, TP1 floor, net win, gross and net EV, RSI
        /// exhaustion per side, a recovery pass, side confidence, RRnet minimum, then quality.
        /// Later checks rely on earlier ones; for example Entry is known positive before TP1%
        /// divides by it.
        /// </summary>
        private NetGate EvaluateNetGate(
            BridaVio.Advisory.TAdvisoryResult res,
            decimal confThreshold,      // e.g. nudConfidenceThr value
            bool highVol,
            bool vwapShock,
            decimal rrNetMin,
            decimal tp1FloorPct,
            bool isReEntry,
            bool postWinExhaustion)
        {
            var g = new NetGate();

            // Appends only non-blank lines, separated by the platform newline, so Detail reads as
            // one line per stage.
            void AddDetail(string msg)
            {
                if (string.IsNullOrWhiteSpace(msg))
                    return;

                g.Detail = string.IsNullOrWhiteSpace(g.Detail)
                    ? msg
                    : g.Detail + Environment.NewLine + msg;
            }

            // Basic sanity
            if (res == null || res.Entry <= 0m)
            {
                g.Ok = false;
                g.Reason = "Invalid signal: res/entry.";
                return g;
            }

            // The recommendation is trimmed and upper-cased, so " long " counts as LONG, while
            // null becomes empty and is rejected.
            var rec = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (!(rec == "LONG" || rec == "SHORT"))
            {
                g.Ok = false;
                g.Reason = "NO TRADE.";
                return g;
            }

            // A TP1 or stop loss of zero or less rejects before any metric is read.
            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m)
            {
                g.Ok = false;
                g.Reason = "Missing TP1/SL.";
                return g;
            }

            // =========================================================
            // MOMENTUM QUALITY RSI-GAP + MQ GATE ADJUST
            // =========================================================

            var mqGap = TMomentumQuality.ComputeScoreRsiGap(res.RawScore, res.Rsi, rec);

            // The gap from TMomentumQuality moves the confidence bar: 20 or less lowers it by 10,
            // over 30 raises it by 5, anything between leaves it. Example: base 80 with gap 35
            // gives 85; gap 15 gives 70, but for LONG the Max below restores 80.
            decimal adjustedConfThreshold = confThreshold;

            if (mqGap <= 20m)
            {
                // Weak momentum
                adjustedConfThreshold = confThreshold - 10m;
            }
            else if (mqGap <= 30m)
            {
                // Moderate - keep default
                adjustedConfThreshold = confThreshold;
            }
            else
            {
                // Strong momentum
                adjustedConfThreshold = confThreshold + 5m;
            }

            // LONG safeguard: never loosen below base threshold
            if (rec != "SHORT")
                adjustedConfThreshold = Math.Max(adjustedConfThreshold, confThreshold);

            // For SHORT the adjusted figure is only logged here, because the SHORT branch below
            // sets its own minimum.
            AddDetail(string.Format(
                "MQ GATE ADJUST :: gap={0:F1}, baseThreshold={1:F0}, adjustedThreshold={2:F0}",
                mqGap,
                confThreshold,
                adjustedConfThreshold));

            //TP1% = ((TakeProfit1 - EntryMark) / EntryMark) * 100
            var TP1Pct = res.TP1Pct != 0m ? Math.Abs(res.TP1Pct) : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;
            // TP1% just above uses the absolute value of res.TP1Pct and computes the price
            // distance only when that is zero, so entry 100 and TP1 98.5 give 1.5 for either side;
            // the net figures below are read as the engine set them.
            var EVNet = res.ExpectedValueNet;
            var RRNet = res.RiskRewardRatioNet;        // preferred
            var TradeCost = res.TradeCostEstimate;
            var NetWin = res.AvgWinNet;
            var NetLoss = res.AvgLossNet;
            var P_Used = res.PUsed;

            // Analyze: NET gate diagnostic summary
            // Helps explain refusals/gates without relying on file logs.
            AddDetail($"GATE INPUT :: rec={rec}, Conf={res.Confidence:F1}, RSI={res.Rsi:F1}, TP1%={TP1Pct:F3}, highVol={highVol}, vwapShock={vwapShock}, reEntry={isReEntry}, postWinExh={postWinExhaustion}");
            // The probability uses the P0 format, so 0.62 prints as a whole percent.
            AddDetail($"NET METRICS :: EVnet={EVNet:F2}, RRnet={RRNet:F2}, WinNet={NetWin:F2}, LossNet={NetLoss:F2}, Cost={TradeCost:F2}, p={P_Used:P0}");

            // Analyze cannot compute net safely (e.g., avgLoss=0)
            if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
            {
                // A cost or average net loss of zero or less is treated as net metrics not
                // populated, and the gate stops before any ratio is trusted.
                g.Ok = false;
                g.Reason = "NET metrics not populated.";
                return g;
            }

            // TP1% floor (keep your floor concept)
            if (TP1Pct < tp1FloorPct)
            {
                // With a floor of 0.30, a 0.25 % target rejects and 0.30 passes, since the
                // comparison is strict.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1% {TP1Pct:F3} < floor {tp1FloorPct:F3}.";
                return g;
            }

            // NET gates (use ratio first)
            if (NetWin <= 0m)
            {
                // A net win of zero or less means costs take the whole TP1 gain.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={NetWin:F2}, Cost={TradeCost:F2}).";
                return g;
            }

            // EV gates
            if (res.ExpectedValue <= 0m)
            {
                // Gross EV must be strictly positive.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EV {res.ExpectedValue:F2} <= 0.";
                return g;
            }

            // negative EVNet = TP1% trap → reject
            if (EVNet < 0m)
            {
                // EVNet of exactly zero passes this check.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EVNet {EVNet:F2} <= 0.";
                return g;
            }

            // SHORT downside exhaustion
            if (rec == "SHORT")
            {
                // A SHORT rejects when RSI is 40 or lower with RRnet under 0.85, so RSI 38 with
                // RRnet 0.80 fails, while RSI 38 with RRnet 0.90 continues.
                if (res.Rsi <= 40m && RRNet < 0.85m)
                {
                    g.Ok = false;
                    g.Reason = "FINAL DECISION :: REJECTED : SHORT downside exhaustion. " +
                               $"RSI={res.Rsi:F1} <= 40 and RRnet={RRNet:F2} < 0.85.";
                    return g;
                }
            }

            // LONG upside exhaustion
            if (rec == "LONG")
            {
                // The LONG rule mirrors it: RSI 64 or more with RRnet under 0.75 rejects.
                if (res.Rsi >= 64m && RRNet < 0.75m)
                {
                    g.Ok = false;
                    g.Reason = "FINAL DECISION :: REJECTED : LONG upside exhaustion. " +
                               $"RSI={res.Rsi:F1} >= 64 and RRnet={RRNet:F2} < 0.75.";
                    return g;
                }
            }

            // Recovery reset: allow marginal PASS if RSI recovering, EVnet>0, NetWin>0 and RRnet high enough
            bool longRecoveryPass =
                rec == "LONG" && res.Rsi >= 48m && res.Rsi <= 58m && (decimal)res.Confidence >= 74m &&
                EVNet > 0m && RRNet >= 0.50m &&
                TP1Pct >= tp1FloorPct && NetWin > 0m;

            // LONG recovery needs RSI 48–58, confidence 74 or more and RRnet 0.50 or more; SHORT
            // recovery needs RSI 45–55, confidence 80 or more and RRnet 0.60 or more; both need
            // positive EVNet and net win. Matching either skips the side confidence and
            // RRnet-minimum checks below.
            bool shortRecoveryPass =
                rec == "SHORT" && res.Rsi >= 45m && res.Rsi <= 55m && (decimal)res.Confidence >= 80m &&
                EVNet > 0m && RRNet >= 0.60m &&
                TP1Pct >= tp1FloorPct && NetWin > 0m;

            if (longRecoveryPass || shortRecoveryPass)
            {
                // Recovery quality has its own formula. Example: confidence 76, EVNet 0.5 and
                // RRnet 0.6 give 50 + 7.6 + 5 + 3 = 65.6, or 61.6 with high volatility.
                decimal baseQuality =
                    50m
                  + 0.10m * (decimal)res.Confidence
                  + 10m * EVNet
                  + 5m * RRNet;

                // volatility and re-entry penalties
                if (highVol) baseQuality -= 4m;
                if (vwapShock) baseQuality -= 4m;
                if (isReEntry) baseQuality -= 3m;
                if (postWinExhaustion) baseQuality -= 4m;

                // The pass fields match those of the normal pass, so callers read the same metrics
                // on either route.
                g.Ok = true;
                g.TradeCost = TradeCost;
                g.NetWin = NetWin;
                g.NetLoss = NetLoss;
                g.RRNet = RRNet;
                g.EVNet = EVNet;
                g.TP1Pct = TP1Pct;
                g.P = P_Used;
                g.Quality = baseQuality;
                AddDetail(string.Format(
                    "RECOVERY RESET PASS :: rec={0}, RSI={1:F1}, Conf={2:F1}, EVnet={3:F2}, RRnet={4:F2}, Q={5:F2}.",
                    rec, res.Rsi, res.Confidence, EVNet, RRNet, baseQuality));

                g.Reason = "FINAL DECISION :: OK (RECOVERY RESET PASS): " +
                           $"EVnet={EVNet:F2}, RRnet={RRNet:F2}, RSI={res.Rsi:F1}, Conf={res.Confidence:F1}, Q={baseQuality:F2}.";
                return g;
            }

            // --- SHORT ---
            if (rec == "SHORT")
            {
                // SHORT ignores both the UI threshold and the adjusted one and needs 88, or 85
                // when RSI is 45–55 with gross EV of at least 3.
                decimal SHORT_MIN_CONF = 88m;

                // mid RSI with strong EV may relax slightly
                if (res.Rsi >= 45m && res.Rsi <= 55m && res.ExpectedValue >= 3.0m)
                    SHORT_MIN_CONF = 85m;

                // A gap over 30 lifts the minimum back to at least 88, so RSI 50, EV 3.2 and gap
                // 32 still need 88.
                if (mqGap > 30m)
                    SHORT_MIN_CONF = Math.Max(SHORT_MIN_CONF, 88m);

                if ((decimal)res.Confidence < SHORT_MIN_CONF)
                {
                    g.Ok = false;
                    g.Reason = $"FINAL DECISION :: REJECTED : SHORT requires Conf>={SHORT_MIN_CONF:F0} " +
                               $"(EV={res.ExpectedValue:F2}, RSI={res.Rsi:F1}, gap={mqGap:F1}).";
                    return g;
                }

                // A passing SHORT logs its effective minimum and goes on to the RRnet check.
                AddDetail($"SHORT CONF OVERRIDE :: EV={res.ExpectedValue:F2}, RSI={res.Rsi:F1}, gap={mqGap:F1} => minConf={SHORT_MIN_CONF:F0}");
            }
            else if ((decimal)res.Confidence < adjustedConfThreshold)
            {
                // Confidence threshold (UI controls this)
                g.Ok = false;
                // LONG is compared with the momentum-adjusted threshold, which is never below the
                // base.
                g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {adjustedConfThreshold:F1} " +
                           $"(base={confThreshold:F0}, gap={mqGap:F1}).";
                return g;
            }

            // RRnet gate uses Analyze threshold
            if (RRNet < rrNetMin)
            {
                // Both sides must reach rrNetMin, unless the recovery pass has already returned.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {RRNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            // ------------------------------------------------------------
            // --- Quality score as weighted sum ---
            decimal shortOverridePenalty =
                rec == "SHORT"
                    ? 5m
                    : 0.0m;

            decimal penalty2 =
                (highVol
                    ? 8m
                    : 0.0m)
                +
                (vwapShock
                    ? 6m
                    : 0.0m);

            decimal reEntryPenalty =
                isReEntry
                    ? 6m
                    : 0.0m;

            decimal postWinExhaustionPenalty =
                postWinExhaustion
                    ? 6m // Post-win exhaustion penalty: only active shortly after a win
                    : 0.0m;

            // Normal-pass quality uses gross EV, not EVNet. Example: LONG with confidence 80, EV
            // 0.4 and RRnet 1.5 and no flags gives 44 + 14 + 6 = 64, or 56 with high volatility.
            decimal quality =
                0.55m * (decimal)res.Confidence
              + 35.0m * res.ExpectedValue
              + 12.0m * (RRNet - 1.0m)
              - penalty2
              - shortOverridePenalty
              - reEntryPenalty
              - postWinExhaustionPenalty;

          
            // ------------------------------------------------------------
            // PASS
            g.Ok = true;
            g.TradeCost = TradeCost;
            g.NetWin = NetWin;
            g.NetLoss = NetLoss;
            g.RRNet = RRNet;
            g.EVNet = EVNet;
            g.TP1Pct = TP1Pct;
            g.P = P_Used;
            g.Quality = quality;
            // The reason carries the gap, so a pass can be traced to the threshold it met.
            g.Reason = "FINAL DECISION :: OK (PASS) (Net-from-Analyze): " +
                       $"EVnet={EVNet:F2}, RRnet={RRNet:F2}, TP1%={TP1Pct:F3}, cost={TradeCost:F2}, Q={quality:F2}, gap={mqGap:F1}.";
            return g;
        }


        /// <summary>
        /// Gives the same NetGate result in a different order: SHORT confidence is checked before
        /// TP1 and stop loss, its minimum is 75 when gross EV is 3 or more and 85 otherwise, and a
        /// gap over 30 raises it to 88. There is no RSI exhaustion rule and no recovery pass, and
        /// the RRnet minimum comes before the EV checks.
        /// </summary>
        private NetGate EvaluateNetGateOldMay2026(
            BridaVio.Advisory.TAdvisoryResult res,
            decimal confThreshold,      // e.g. nudConfidenceThr value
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
                if (string.IsNullOrWhiteSpace(msg))
                    return;

                g.Detail = string.IsNullOrWhiteSpace(g.Detail)
                    ? msg
                    : g.Detail + Environment.NewLine + msg;
            }

            // Basic sanity
            if (res == null || res.Entry <= 0m)
            {
                g.Ok = false;
                g.Reason = "Invalid signal: res/entry.";
                return g;
            }

            var rec = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (!(rec == "LONG" || rec == "SHORT"))
            {
                g.Ok = false;
                g.Reason = "NO TRADE.";
                return g;
            }

            // =========================================================
            // MOMENTUM QUALITY RSI-GAP + MQ GATE ADJUST
            // =========================================================

            var mqGap = TMomentumQuality.ComputeScoreRsiGap(res.RawScore, res.Rsi, rec);

            decimal adjustedConfThreshold = confThreshold;

            if (mqGap <= 20m)
            {
                // Weak momentum
                adjustedConfThreshold = confThreshold - 10m;
            }
            else if (mqGap <= 30m)
            {
                // Moderate - keep default
                adjustedConfThreshold = confThreshold;
            }
            else
            {
                // Strong momentum
                adjustedConfThreshold = confThreshold + 5m;
            }

            // LONG safeguard: never loosen below base threshold
            if (rec != "SHORT")
                adjustedConfThreshold = Math.Max(adjustedConfThreshold, confThreshold);

            AddDetail(string.Format(
                "MQ GATE ADJUST :: gap={0:F1}, baseThreshold={1:F0}, adjustedThreshold={2:F0}",
                mqGap,
                confThreshold,
                adjustedConfThreshold));

            // --- SHORT ---
            if (rec == "SHORT")
            {
                // Example: EV 3.5 gives 75, the same EV with gap 31 gives 88, and EV 2 gives 85.
                decimal SHORT_MIN_CONF =
                    res.ExpectedValue >= 3.0m ? 75m : 85m;   // your rule: EV >=3 → 75 else 85

                // you can optionally override with rank-aware:
                if (mqGap > 30m)
                    SHORT_MIN_CONF = Math.Max(SHORT_MIN_CONF, 88m);

                if ((decimal)res.Confidence < SHORT_MIN_CONF)
                {
                    g.Ok = false;
                    // The rule label shows which branch set the minimum, checking the gap first.
                    g.Reason =
                        $"FINAL DECISION :: REJECTED : SHORT requires Conf>={SHORT_MIN_CONF:F0} " +
                        $"(EV={res.ExpectedValue:F2}, gap={mqGap:F1}, " +
                        $"rule={(mqGap > 30m ? "high-gap→88" : (res.ExpectedValue >= 3.0m ? "EV≥3→75" : "EV<3→85"))}).";
                    return g;
                }

                AddDetail($"SHORT CONF OVERRIDE :: EV={res.ExpectedValue:F2}, gap={mqGap:F1} => minConf={SHORT_MIN_CONF:F0}");
            }

            // This check comes after the SHORT confidence check, so a low-confidence SHORT reports
            // its confidence even when targets are missing.
            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m)
            {
                g.Ok = false;
                g.Reason = "Missing TP1/SL.";
                return g;
            }

            //TP1% = ((TakeProfit1 - EntryMark) / EntryMark) * 100
            var TP1Pct = res.TP1Pct != 0m ? Math.Abs(res.TP1Pct) : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;
            var EVNet = res.ExpectedValueNet;
            var RRNet = res.RiskRewardRatioNet;        // preferred
            var TradeCost = res.TradeCostEstimate;
            var NetWin = res.AvgWinNet;
            var NetLoss = res.AvgLossNet;
            var P_Used = res.PUsed;

            // Analyze: NET gate diagnostic summary
            // Helps explain refusals/gates without relying on file logs.
            AddDetail($"GATE INPUT :: rec={rec}, Conf={res.Confidence:F1}, TP1%={TP1Pct:F3}, highVol={highVol}, vwapShock={vwapShock}, reEntry={isReEntry}, postWinExh={postWinExhaustion}");
            AddDetail($"NET METRICS :: EVnet={EVNet:F2}, RRnet={RRNet:F2}, WinNet={NetWin:F2}, LossNet={NetLoss:F2}, Cost={TradeCost:F2}, p={P_Used:P0}");

            // Analyze cannot compute net safely (e.g., avgLoss=0)
            if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
            {
                g.Ok = false;
                g.Reason = "NET metrics not populated.";
                return g;
            }

            // Confidence threshold (UI controls this)
            if (rec != "SHORT")
            {
                // LONG uses the momentum-adjusted threshold; SHORT was settled above.
                if ((decimal)res.Confidence < adjustedConfThreshold)
                {
                    g.Ok = false;
                    g.Reason =
                        $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {adjustedConfThreshold:F1} " +
                        $"(base={confThreshold:F0}, gap={mqGap:F1}).";
                    return g;
                }
            }

            // TP1% floor (keep your floor concept)
            if (TP1Pct < tp1FloorPct)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1% {TP1Pct:F3} < floor {tp1FloorPct:F3}.";
                return g;
            }

            // NET gates (use ratio first)
            if (NetWin <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={NetWin:F2}, Cost={TradeCost:F2}).";
                return g;
            }

            // RRnet gate uses Analyze threshold
            if (RRNet < rrNetMin)
            {
                // RRnet is checked before the EV rules here, so a result failing both reports the
                // RRnet reason.
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {RRNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            // EV gates
            if (res.ExpectedValue <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EV {res.ExpectedValue:F2} <= 0.";
                return g;
            }

            // negative EVNet = TP1% trap → reject
            if (res.ExpectedValueNet < 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EVNet {res.ExpectedValueNet:F2} <= 0.";
                return g;
            }

            // ------------------------------------------------------------
            // --- Quality score as weighted sum ---
            decimal shortOverridePenalty =
                rec == "SHORT"
                    ? 5m
                    : 0.0m;

            decimal penalty2 =
                (highVol
                    ? 8m
                    : 0.0m)
                +
                (vwapShock
                    ? 6m
                    : 0.0m);

            decimal reEntryPenalty =
                isReEntry
                    ? 6m
                    : 0.0m;

            decimal postWinExhaustionPenalty =
                postWinExhaustion
                    ? 6m // Post-win exhaustion penalty: only active shortly after a win
                    : 0.0m;

            // The weights and penalties are the same as in the normal pass of EvaluateNetGate.
            decimal quality =
                0.55m * (decimal)res.Confidence
              + 35.0m * res.ExpectedValue
              + 12.0m * (RRNet - 1.0m)
              - penalty2
              - shortOverridePenalty
              - reEntryPenalty
              - postWinExhaustionPenalty;

          
            // ------------------------------------------------------------
            // PASS
            g.Ok = true;
            g.TradeCost = TradeCost;
            g.NetWin = NetWin;
            g.NetLoss = NetLoss;
            g.RRNet = RRNet;
            g.EVNet = EVNet;
            g.TP1Pct = TP1Pct;
            g.P = P_Used;
            g.Quality = quality;
            g.Reason = $"FINAL DECISION :: OK (PASS) (Net-from-Analyze): EVnet={EVNet:F2}, RRnet={RRNet:F2}, TP1%={TP1Pct:F3}, cost={TradeCost:F2}, Q={quality:F2}, gap={mqGap:F1}.";
            return g;
        }






        /// <summary>
        /// Same result shape without the momentum gap: a SHORT needs 75 when gross EV is 3 or more
        /// and 85 otherwise, and LONG is compared directly with confThreshold. Otherwise the checks
        /// follow the order of the gate above, and the pass reason carries no gap.
        /// </summary>
        private NetGate EvaluateNetGate_old_march(
            BridaVio.Advisory.TAdvisoryResult res,
            decimal confThreshold,      // e.g. nudConfidenceThr value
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
                if (string.IsNullOrWhiteSpace(msg))
                    return;

                g.Detail = string.IsNullOrWhiteSpace(g.Detail)
                    ? msg
                    : g.Detail + Environment.NewLine + msg;
            }

            // Basic sanity
            if (res == null || res.Entry <= 0m)
            {
                g.Ok = false; g.Reason = "Invalid signal: res/entry.";
                return g;
            }

            var rec = (res.Recommendation ?? "").Trim().ToUpperInvariant();
            if (!(rec == "LONG" || rec == "SHORT"))
            { g.Ok = false; g.Reason = "NO TRADE."; return g; }

            // --- SHORT ---
            if (rec == "SHORT")
            {
                // --- SHORT dynamic min confidence (EV-tiered) ---
                decimal SHORT_MIN_CONF =
                    res.ExpectedValue >= 3.0m ? 75m : 85m;

                // Example: a SHORT with EV 2.5 and confidence 80 fails the 85 minimum.
                if ((decimal)res.Confidence < SHORT_MIN_CONF)
                {
                    g.Ok = false;
                    g.Reason =
                        $"FINAL DECISION :: REJECTED : SHORT requires Conf>={SHORT_MIN_CONF:F0} " +
                        $"(EV ={res.ExpectedValue:F2}, " +
                        $"rule={(res.ExpectedValue >= 3.0m ? "EV >=3 → 75" : "EV <3 → 85")}).";
                    return g;
                }
                AddDetail($"SHORT CONF OVERRIDE :: EV ={res.ExpectedValue:F2} => minConf={SHORT_MIN_CONF:F0}");
            }

            if (res.TakeProfit1 <= 0m || res.StopLoss <= 0m)
            {
                g.Ok = false;
                g.Reason = "Missing TP1/SL.";
                return g;
            }

            //TP1% = ((TakeProfit1 - EntryMark) / EntryMark) * 100
            var TP1Pct = res.TP1Pct != 0m ? Math.Abs(res.TP1Pct) : (Math.Abs(res.TakeProfit1 - res.Entry) / res.Entry) * 100m;
            var EVNet = res.ExpectedValueNet;
            var RRNet = res.RiskRewardRatioNet;       // preferred
            var TradeCost = res.TradeCostEstimate;
            var NetWin = res.AvgWinNet;
            var NetLoss = res.AvgLossNet;
            var P_Used = res.PUsed;

            // Analyze: NET gate diagnostic summary
            // Helps explain refusals/gates without relying on file logs.
            AddDetail($"GATE INPUT :: rec={rec}, Conf={res.Confidence:F1}, TP1%={TP1Pct:F3}, highVol={highVol}, vwapShock={vwapShock}, reEntry={isReEntry}, postWinExh={postWinExhaustion}");
            AddDetail($"NET METRICS :: EVnet={EVNet:F2}, RRnet={RRNet:F2}, WinNet={NetWin:F2}, LossNet={NetLoss:F2}, Cost={TradeCost:F2}, p={P_Used:P0}");


            // Analyze cannot compute net safely (e.g., avgLoss=0)
            if (res.TradeCostEstimate <= 0m || res.AvgLossNet <= 0m)
            {
                g.Ok = false;
                g.Reason = "NET metrics not populated.";
                return g;
            }

            // Confidence threshold (UI controls this)
            if (rec != "SHORT")
            {
                // With no adjustment, a LONG at 79.9 against a threshold of 80 rejects.
                if ((decimal)res.Confidence < confThreshold)
                {
                    g.Ok = false;
                    g.Reason = $"FINAL DECISION :: REJECTED : Conf {res.Confidence:F1} < {confThreshold:F1}.";
                    return g;
                }
            }

            // TP1% floor (keep your floor concept)
            if (TP1Pct < tp1FloorPct)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1% {TP1Pct:F3} < floor {tp1FloorPct:F3}.";
                return g;
            }

            // NET gates (use ratio first)
            if (NetWin <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : TP1 cannot beat costs (WinNet={NetWin:F2}, Cost={TradeCost:F2}).";
                return g;
            }

            // RRnet gate uses Analyze threshold
            if (RRNet < rrNetMin)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : RRnet {RRNet:F2} < {rrNetMin:F2}.";
                return g;
            }

            // EV gates
            if (res.ExpectedValue <= 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EV {res.ExpectedValue:F2} <= 0.";
                return g;
            }

            // negative EVNet = TP1% trap → reject
            if (res.ExpectedValueNet < 0m)
            {
                g.Ok = false;
                g.Reason = $"FINAL DECISION :: REJECTED : EVNet {res.ExpectedValueNet:F2} <= 0.";
                return g;
            }


            // ------------------------------------------------------------
            // --- Quality score as weighted sum ---
            decimal shortOverridePenalty =
                              rec == "SHORT"
                        ? 5m
                    : 0.0m;

            decimal penalty2 =
                (highVol
                    ? 8m
                    : 0.0m)
                +
                (vwapShock
                    ? 6m
                    : 0.0m)
                ;

            // Generic re-entry / chasing-a-winner penalty.
            decimal reEntryPenalty =
                isReEntry
                    ? 6m
                    : 0.0m;

            // Optional stricter penalty only shortly after a win.
            decimal postWinExhaustionPenalty =
                postWinExhaustion
                    ? 6m      // Post-win exhaustion penalty: only active shortly after a win
                    : 0.0m;

            // The weights match the other two gates: confidence 80, EV 0.4 and RRnet 1.5 with no
            // flags again give 64.
            decimal quality =
                0.55m * (decimal)res.Confidence
              + 35.0m * res.ExpectedValue
              + 12.0m * (RRNet - 1.0m)
              - penalty2
              - shortOverridePenalty
              - reEntryPenalty
              - postWinExhaustionPenalty;

            // ------------------------------------------------------------
            // PASS
            g.Ok = true;
            g.TradeCost = TradeCost;
            g.NetWin = NetWin;
            g.NetLoss = NetLoss;
            g.RRNet = RRNet;
            g.EVNet = EVNet;
            g.TP1Pct = TP1Pct;
            g.P = P_Used;
            g.Quality = quality;
            g.Reason =
                $"FINAL DECISION :: OK (PASS) (Net-from-Analyze): " +
                $"EVnet={EVNet:F2}, RRnet={RRNet:F2}, TP1%={TP1Pct:F3}, " +
                $"cost={TradeCost:F2}, Q={quality:F2}.";
            return g;
        }
    }
}
