/*
 * Handles the bot's main window: it starts and stops a 5-second service timer and its companion
 * schedules, shows licence notices and days left, edits and saves four kinds of trigger levels,
 * and fills the holdings and futures dashboards. Each service tick runs in a fixed order: licence
 * check, first-run loading, reading numeric settings into the controller, fetching the price, then
 * evaluating advisory signals. Almost every path goes through the shared `_botCtrl` controller, so
 * start, load and save actions return early or are skipped while it is absent. Licence callbacks
 * post their UI changes with `BeginInvoke` instead of touching controls directly.
 */
using Logger = MeldaNo.Logger;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;
using Microsoft.ML.Transforms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Binance.Net.Clients;
using Binance.Net.Enums;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace GallaVia
{
    public partial class FrmCrypro : Form
    {

        /// <summary>
        /// Writes the release notes for the running build to the log, chosen by an exact string
        /// match on `currentVersion` (for example "v2.080"). Some entries add the version and
        /// release header and others log only a single line.
        /// </summary>
        private void mVersionSummary()
        {
            switch(currentVersion)
            {
                case "v2.075":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 3/19/2026\r\n" +
                        "MQ Score-RSI gap penalty + MACD acceleration in score model\r\n" +
                        "MQ soft gate (gap>35 + fading MACD blocks trade)\r\n" +
                        "MQ-adjusted EV probability (mqFactor on pBase)\r\n" +
                        "Directional win-rate evidence in score (±8/±4)\r\n" +
                        "Exhaustion flip, streak flip, directional promotion\r\n" +
                        "Symmetric LONG SL buffer in mComputeExecutionLevels\r\n" +
                        "ML overconfidence guard in AdvisorTickAsync");
                    break;
                case "v2.076":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 3/20/2026\r\n" +
                    "MQ-adjusted gate threshold (gap≤20 → conf-10, gap>30 → conf+5)\r\n" +
                    "SHORT gate: no low-gap relaxation, gap>30 needs ≥88\r\n" +
                    "Same-direction-only cooldown after close");
                    break;
                case "v2.077":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 3/23/2026\r\n" +
                    "RSI hard floor: SHORT blocked when RSI<25, LONG blocked when RSI>75\r\n" +
                    "SHORT gate: removed low-gap relaxation below 85");
                    break;
                case "v2.078":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 3/25/2026\r\n" +
                    "Wick survival buffer: LONG +10%, SHORT +5% extra SL room");
                    break;
                case "v2.079":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 4/13/2026\r\n" +
                    "SL tightened 30% both directions (replaced v2.078 wick buffer)\r\n" +
                    "DATA: 33 trades, 0 wins killed at 0.70x, all losses shrink\r\n" +
                    "4h trend filter: LONGs require 4h EMA20>EMA50 + price>EMA20\r\n" +
                    "4h guard applies to flips and promotions too — no LONG against 4h\r\n" +
                    "SHORTs unchanged — 74% WR, no filter needed\r\n" +
                    "Monitor: win rate drop from intrabar wicks or blocked good longs");
                    break;
                case "v2.080" :
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 4/15/2026\r\n" +
                    "Gate: LONG confidence floor restored to 80 minimum (no MQ relaxation)\r\n" +
                    "DATA: LONGs at 43% WR consuming slot, blocking 74% WR SHORTs\r\n" +
                    "Fewer marginal LONGs = more slot availability for SHORTs");
                    break;
                case "v2.081":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 4/16/2026\r\n" +
                    "Microflip: Introduce a simplify version for MicroFlip");
                    break;
                case "v2.082":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 4/17/2026\r\n" +
                    "Remove ML quantity reduction, fix the SL last touched to match the 90 minutes");
                    break;
                case "v2.083":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 5/04/2026\r\n" +
                    "Phase 1 upgrade: enabled controlled scale-in instead of rejecting open positions. Added better-signal filter, cost-aware trigger, exposure caps, ATR spacing, and position tracking via PositionRecordId.");
                    break;
                case "v2.084":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 5/05/2026\r\n" +
                    "Added post win reset block logic. If theres a reset structure, or reset scenario after a previous win do the trade else cancel the execution");
                    break;
                case "v2.085":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 5/20/2026\r\n" +
                    "Introduced adaptive volatility-aware stop-loss expansion:\r\n" +
                    "- Added optional adaptive stop-loss expansion up to 3x ATR for qualified setups\r\n" +
                    "- Improved trade survival against BTC volatility shakeouts and continuation pullbacks\r\n" +
                    "- Reduced premature stop-outs during strong trend continuation phases\r\n" +
                    "- Preserved existing TP1 execution structure while increasing position durability\r\n" +
                    "- Adaptive SL applied before GatePass / EVNet evaluation to ensure consistent RR/EV recalculation");
                    break;
                case "v2.086":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 5/23/2026\r\n" +
                    "Fix bug consecutive loss count:\r\n");
                    break;
                case "v2.087":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 5/30/2026\r\n" +
                    "Enhanced NetGate evaluation with directional exhaustion protection and recovery/reset acceptance logic:\r\n" +
                    "- Added SHORT downside exhaustion rejection (low RSI continuation trap protection)\r\n" +
                    "- Added LONG upside exhaustion rejection for overheated continuation entries\r\n" +
                    "- Introduced Recovery/Reset Pass logic to allow high-quality pullback and reset setups previously rejected by GatePass\r\n" +
                    "- Improved RSI regime awareness for LONG and SHORT directional filtering\r\n" +
                    "- Tightened SHORT confidence requirements in divergent/high-gap conditions\r\n" +
                    "- Improved balance between trade selectivity and recovery opportunity acceptance\r\n" +
                    "- Reduced probability of late continuation entries during momentum exhaustion phases\r\n" +
                    "- Preserved existing EVNet/RRNet cost-aware validation framework");
                    break;
                case "v2.088":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 5/30/2026\r\n" +
                    "Introduced layered stop-loss architecture and enhanced MicroFlip confirmation:\r\n" +
                    "- Separated Strategy SL, Soft SL, and Hard SL responsibilities\r\n" +
                    "- Strategy SL now preserved for GatePass, EV, RR, and LossEngine evaluation\r\n" +
                    "- Hard SL introduced as liquidation-aware Binance emergency protection\r\n" +
                    "- Soft SL introduced for discretionary bot-managed exit decisions\r\n" +
                    "- Binance execution now uses HardStopLoss instead of analytical SL\r\n" +
                    "- Added liquidation-aware Hard SL validation and dynamic adjustment\r\n" +
                    "- Added execution-safe liquidation quantity multiplier using Hard SL\r\n" +
                    "- Enhanced MicroFlip logic to require 15m execution candle close beyond Soft SL\r\n" +
                    "- Added ATR-based break-distance confirmation to reduce wick/chop exits\r\n" +
                    "- Added optional 4h mid-timeframe directional confirmation for medium-strength reversal signals\r\n" +
                    "- Improved scale-in execution auditing and execution failure rationale tracking\r\n" +
                    "- Preserved dynamic reset logic, ML controls, recovery filters, and scale-in framework.");
                    break;
                case "v2.089":
                    Logger.TLogger.mLog("Latest VWAP 90 days change");
                    break;
                case "v2.090":
                    Logger.TLogger.mLog("Probability computation change from 40 to 75 range, and loss streak penalties");
                    break;
                case "v2.091":
                    Logger.TLogger.mLog("Change soft risk for exaustation of short and long, and consider reset momentum");
                    break;
                case "v2.092":
                    Logger.TLogger.mLog("Change avoidFreshShort and Long in shock, to be more dynamic");
                    break;
                case "v2.093":
                    Logger.TLogger.mLog("Version " + currentVersion + ": Release 6/29/2026\r\n" +
                    "Major refinement of VWAP exhaustion and continuation logic:\r\n" +
                    "- Replaced static VWAP extension blocking with dynamic exhaustion detection.\r\n" +
                    "- Fresh SHORTs are blocked only during true capitulation (VWAP shock + ExecTrend Down + adaptive RSI threshold).\r\n" +
                    "- Fresh LONGs are blocked only during euphoric rallies (VWAP shock + ExecTrend Up + adaptive RSI threshold).\r\n" +
                    "- Added recovery detection to distinguish trend continuation from market exhaustion.\r\n" +
                    "- Allows continuation entries after healthy pullbacks instead of rejecting all VWAP-extended markets.\r\n" +
                    "- Adaptive RSI thresholds now vary by ATR regime to better handle different volatility conditions.\r\n" +
                    "- Improves separation between exhaustion, pullback resets, and trend continuation while preserving existing trend-following philosophy.");
                    break;
                case "v2.094":
                    Logger.TLogger.mLog("Change microflip logic to be enable / disable by the user");
                    break;
                case "v2.095":
                    Logger.TLogger.mLog("Change Evaluate Signal to consider the strategy stop loss instead of the normal stop loss");
                    break;
                case "v2.096":
                    Logger.TLogger.mLog("Change Summary Report Log, to count wins/losses sent to Binance");
                    break;
                case "v2.097":
                    Logger.TLogger.mLog("Futures analytics upgrade: PnL/SL and ROI fixes, safer Binance reconciliation, performance dashboard and synchronized trade windows; enhanced 4H mid-TF trend detection with Established + Recovery states, allowing trend confirmation before EMA20/EMA50 crossover when price reclaims EMA50, moves with the latest candle, and 24h momentum confirms direction.");
                    break;
                case "v2.098":
                    Logger.TLogger.mLog("Minor change fix sync and future check optimization, non lock operation, and less time consuming");
                    break;
                case "v2.099":
                    Logger.TLogger.mLog("Minor change include the check control to use TP2 instead of TP1 only if TP1 < 0.5%");
                    break;
                case "v2.100":
                    Logger.TLogger.mLog("Split of solutions for futures, fix sync between binance  and platform, future stats fix");
                    break;
                case "v2.101":
                    Logger.TLogger.mLog("Adaptive capital allocation added: dynamically scales configured futures allocation proportionally across Defensive/Base/Strong/Exceptional tiers, using EVNet, RRNet, confidence, LossEngine risk, ML probability, VWAP/re-entry/exhaustion context and liquidation safety; adaptive sizing now updates final BTC quantity and execution/email allocation while preserving existing GatePass and liquidation logic.");
                    break;

                // Any version string without its own case, including null or one with a different
                // format, falls here and logs that no changes are available.
                default:
                Logger.TLogger.mLog("Version " + currentVersion + ": no changes available");
                    break;
            }
        }
    
        /// <summary>
        /// Starting is refused if the timer is already running or no controller exists, so a second
        /// call cannot start the service twice.
        /// </summary>
        private void mStartBot()
        {
            if (tmService.Enabled || _botCtrl == null)
                return;

            // The service ticks every 5000 ms and each tick runs `mServiceProcessNew`.
            // `_first_run` makes the first tick after a start load trades and begin the candle
            // refresh.
            tmService.Enabled = true;
            tmService.Interval = 5000;
            tmService.Tick += mServiceProcessNew;
            tmService.Start();
            _first_run = true;
            mServiceStatus(true);
            // After the timer, the advisory tracker is loaded from disk and the advisor schedule,
            // status blinking and futures timer are started. The running state is then saved
            // against the current symbol and the auto-run box is ticked to match.
            TAdvisorySignalTracker.mLoadFromDisk(true);
            StartAdvisorSchedule();
            mStartBlinking();
            mInitFutureTimer();
            _botCtrl.mSaveRunningState(true, txtCurrentSymbol.Text);
            chkAutoRun.Checked = true;
            Logger.TLogger.mLog("Auto-check started.");
        }

        private void BlinkTimer_Tick(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Does nothing unless the service timer is running, so calling it twice or before any
        /// start is harmless.
        /// </summary>
        private void mStopBot()
        {
            
            if (tmService.Enabled)
            {
                tmService.Stop();
                mServiceStatus(false);
                mStopBlinking();
                // The futures timer and advisor schedule stop together with the main timer. The
                // running state is saved as false only when a controller exists.
                _futuresCheckTimer.Stop();
                StopAdvisorSchedule();
                if (_botCtrl!=null)
                    _botCtrl.mSaveRunningState(false, txtCurrentSymbol.Text);
                Logger.TLogger.mLog("Auto-check stopped.");
                 tmService.Enabled = false;
            }
        }

        public void StartAutoCheck(TBinanceService client, string symbol, decimal targetPrice)

        {
           
        }

        private void btnInitLicense_Click(object sender, EventArgs e)
        {
            mInitCryptoLicenseManager(false);
        }

        /// <summary>
        /// Empty or null messages are ignored. Otherwise the notification is queued on the form's
        /// UI thread with `BeginInvoke`, which returns without waiting, and any exception from
        /// queuing (for example when the window handle is not yet created) is swallowed.
        /// </summary>
        private void mUpdateLicenseMessage(string Message)
        {
            if (!string.IsNullOrEmpty(Message))
            {
                try
                {
                    this.BeginInvoke(new System.Action(() =>
                    {
                        mShowLicenseNotification(Message);
                    }));


                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// A plain status message is shown and the days-left panel is hidden, so the countdown
        /// appears only while a renewal warning is in effect.
        /// </summary>
        private void LicenseManager_OnStatusMessage(string obj)
        {
            mUpdateLicenseMessage(obj);
            try
            {
                this.BeginInvoke(new System.Action(() =>
                {
                    pnlDaysLef.Visible=false;
                }));


            }
            catch
            {

            }
        }

        private void LicenseManager_OnRequestLicense(string obj)
        {
            mUpdateLicenseMessage(obj);
        }

        /// <summary>
        /// `arg1` is the expiry date and `arg2` the days left. With 12 days the message reads "...
        /// 12 days left", the days-left panel becomes visible and its label shows "12".
        /// </summary>
        private void LicenseManager_OnRenewalWarning(DateTime arg1, int arg2)
        {
            string strMessage = string.Format("License almost expiring  on the date : {0:yyyy-MM-dd}, {1} days left", arg1, arg2);
            mUpdateLicenseMessage(strMessage);
            try
            {
                this.BeginInvoke(new System.Action(() =>
                {
                    pnlDaysLef.Visible = true;
                    lblDaysLeft.Text = arg2.ToString();
                }));


            }
            catch
            {

            }
        }

        /// <summary>
        /// The output sits next to the chosen file with its extension replaced, so "contacts.vcf"
        /// is converted into "contacts.csv" in the same folder. Cancelling the dialog does nothing.
        /// </summary>
        private void btnVcardCsv_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {

                var strFile = openFileDialog1.FileName;
                string strOutFile = strFile.Replace(Path.GetExtension(strFile), ".csv");

                TVCardConvert.mConvert(strFile, strOutFile);
                
            }
        }


        /// <summary>
        /// Rebuilds the four grid bindings (DCA buys, sells, stop-loss and trailing stops) from
        /// storage. Any list that is empty is replaced with built-in defaults, and those defaults
        /// are written back to storage. Needs `_botCtrl` to be set, because its DCA `LastHigh` and
        /// sell `LastLow` are read.
        /// </summary>
        private void mLoadAllLevels()
        {
            // Set when any of the four stored lists came back empty. In that case all four lists
            // are saved, including those that were already populated, so storage ends up complete.
            bool lSaveTrigger = false;

            List<TDcaLevel> lDcaLevels = new List<TDcaLevel>();
            List<TSellLevel> lSellLevels = new List<TSellLevel>();
            List<TStopLoss> lStoseLevels = new List<TStopLoss>();
            List<TTrailingStop> lTrailingLevel = new List<TTrailingStop>();


            lDcaLevels = LevelStorage.mLoadDcaSell().DcaLevels;
            lSellLevels = LevelStorage.mLoadDcaSell().SellLevels;
            lStoseLevels = LevelStorage.mLoadStopLoss();
            lTrailingLevel = LevelStorage.mLoadTrailStop();

            // The bindings first wrap what was loaded. Their counts then decide which lists get
            // defaults, and the empty ones are rebuilt further down.
            dcaBinding = new BindingList<TDcaLevel>(lDcaLevels);
            sellBinding = new BindingList<TSellLevel>(lSellLevels);
            stopLossBinding = new BindingList<TStopLoss>(lStoseLevels);
            trailingBinding = new BindingList<TTrailingStop>(lTrailingLevel);

            if (sellBinding.Count == 0)
            {
                lSellLevels = TriggerDefaultsHelper.mGetDefaultSellLevels();
                lSaveTrigger = true;
            }

            if (dcaBinding.Count == 0)
            {
                lDcaLevels = TriggerDefaultsHelper.mGetDefaultDcaLevels();
                lSaveTrigger = true;

            }

            if (stopLossBinding.Count == 0)
            {
                lSaveTrigger = true;
                lStoseLevels = TriggerDefaultsHelper.mGetDefaultStopLossLevels();
            }

            if (trailingBinding.Count == 0)
            {
                lSaveTrigger = true;
                lTrailingLevel = TriggerDefaultsHelper.mGetDefaultTrailingStops();
            }

            // `LastHigh` and `LastLow` come from the live controller rather than from storage, so
            // saving defaults keeps the current high and low reference points.
            TDcaSellData lDcaSellData = new TDcaSellData()
            {
                LastHigh = _botCtrl.DCA.LastHigh,
                LastLow = _botCtrl.SellService.LastLow,
                DcaLevels = lDcaLevels,
                SellLevels = lSellLevels
            };

           

            if (lSaveTrigger)
            {
                LevelStorage.mSaveDcaSell(lDcaSellData);
                LevelStorage.mSaveDcaSell(lDcaSellData);
                LevelStorage.mSaveStopLoss(lStoseLevels);
                LevelStorage.mSaveTrailStop(lTrailingLevel);
            }


            // Only bindings that were empty are replaced, now holding the defaults. Non-empty
            // bindings keep the lists loaded from storage.
            if (dcaBinding.Count == 0)
            {
                dcaBinding = new BindingList<TDcaLevel>(lDcaLevels);
            }

            if (sellBinding.Count == 0)
            {
                sellBinding = new BindingList<TSellLevel>(lSellLevels);
            }

            if (stopLossBinding.Count == 0)
            {
                stopLossBinding = new BindingList<TStopLoss>(lStoseLevels);
            }

            if (trailingBinding.Count == 0)
            {
                trailingBinding = new BindingList<TTrailingStop>(lTrailingLevel);
            }

        }




        private void mInitDcaSellLevels()
        {
           _botCtrl.mInitDefaultTriggers();
        }

        private void dataGridView1_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {

        }

        

        /// <summary>
        /// Clears the `Executed` flag on every level in all four bindings after the user confirms.
        /// This changes only the in-memory lists: nothing is written until the triggers are saved.
        /// </summary>
        private void btnResetTrigger_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                DialogResult result = MeldaNo.UI.MessageBox.Show("System","Are you sure to reset default triggers, executed triggers will be mark as not executed", MessageBoxButtons.OKCancel);

                if (result == DialogResult.OK)
                {
                    foreach (var item in dcaBinding)
                    {
                        item.Executed = false;
                    }
                    foreach (var item in sellBinding)
                    {
                        item.Executed = false;
                    }
                    foreach (var item in stopLossBinding)
                    {
                        item.Executed = false;
                    }
                    foreach (var item in trailingBinding)
                    {
                        item.Executed = false;
                    }



                }
            }
        }

        /// <summary>
        /// The grid lists are copied into the controller's DCA and sell services first, so the
        /// saved record and the running controller hold the same levels. Stop-loss and trailing
        /// levels are saved straight from their bindings. Nothing runs unless the licence check
        /// passes.
        /// </summary>
        private void btnSaveTriggers_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                _botCtrl.DCA.Levels = dcaBinding.ToList();
                _botCtrl.SellService.Levels = sellBinding.ToList();

                TDcaSellData lDcaSellData = new TDcaSellData()
                {
                    LastHigh = _botCtrl.DCA.LastHigh,
                    LastLow = _botCtrl.SellService.LastLow,
                    DcaLevels = _botCtrl.DCA.Levels,
                    SellLevels = _botCtrl.SellService.Levels
                };

                LevelStorage.mSaveDcaSell(lDcaSellData);
                LevelStorage.mSaveDcaSell(lDcaSellData);
                LevelStorage.mSaveStopLoss(stopLossBinding.ToList());
                LevelStorage.mSaveTrailStop(trailingBinding.ToList());
                MeldaNo.UI.MessageBox.Show("All levels saved!");
            }
        }

        /// <summary>
        /// The controller reloads its triggers first, then the form rebuilds its bindings from
        /// storage. Both therefore show the same stored levels, with defaults filled in for any
        /// list that is empty.
        /// </summary>
        private void btnLoadTriggers_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                _botCtrl.mLoadTriggers();
                mLoadAllLevels();
            }
        }

        /// <summary>
        /// Colours a label by the sign of an amount: below zero is red, above zero is lime, and
        /// exactly zero is white.
        /// </summary>
        private void mChangeAmountColor(decimal vAmount, Label vObject)
        {
            if (vAmount < 0)
                vObject.ForeColor = Color.Red;
            else
            if (vAmount > 0)
                vObject.ForeColor = Color.Lime;
            else
            {
                vObject.ForeColor = Color.White;
            }
        }

        /// <summary>
        /// Copies an already built futures summary onto the front-page panel and then makes the
        /// panel visible. Entry prices are formatted to two decimals here, and missing last trades
        /// or next prices show "N/A".
        /// </summary>
        private async Task mLoadFutureFrontDashboard(TFuturesDashboardSummary dash)
        {


            lblFutTotPos2.Text = "Total Positions :" + dash.TotalPositions.ToString();
            lblFutOpenPos2.Text = "Open Positions :" + dash.OpenPositions.ToString();
            lblFutClosePos2.Text = "Close Positions:" + dash.ClosedPositions.ToString();
            lblFutLong2.Text = "Longs :" + dash.Longs.ToString();
            lblFutShort2.Text = "Shorts :" + dash.Shorts.ToString();
            lblFutTotInvest2.Text = "Total Invested:" + dash.TotalInvested.ToString("0.00");
            mChangeAmountColor(dash.RealizedPnl, lblFutRPnl2);
            lblFutRPnl2.Text = "Realized Pnl:" + dash.RealizedPnl.ToString("0.00");
            lblFutWinRate2.Text = "Win Rate:" + dash.WinRatePct.ToString("0.0") + " %";
            lblFutProfitPnl2.Text = "Profit / Pnl:" + dash.TotalPnl.ToString("0.00");
            lblFutAvgEntryPrice2.Text = "Average Entry Price:" + dash.AverageEntryPrice.ToString("0.00");
            mChangeAmountColor(dash.UnrealizedPnl, lblFutUPnl2);
            mChangeAmountColor(dash.TotalPnl, lblFutProfitPnl2);
            lblFutUPnl2.Text = "UnRealized PnL:" + dash.UnrealizedPnl.ToString("0.00");

            lblLastLong2.Text = dash.LastLong != null
     ? $"Last Long:{dash.LastLong.Symbol} @ {dash.LastLong.EntryPrice.ToString("0.00")} (Qty {dash.LastLong.Quantity})"
     : "Last Long:N/A";

            lblLastShort2.Text = dash.LastShort != null
                ? $"Last Short:{dash.LastShort.Symbol} @ {dash.LastShort.EntryPrice.ToString("0.00")} (Qty {dash.LastShort.Quantity})"
                : "Last Short:N/A";

            lblFutNextLong2.Text = dash.NextLongPrice != null
            ? "NextLong:" + dash.NextLongPrice.Value.ToString("0.00")
            : "NextLong:N/A";

            lblFutNextShort2.Text = dash.NextShortPrice != null
                ? "NextShort:" + dash.NextShortPrice.Value.ToString("0.00")
                : "NextShort:N/A";

            pnlSummaryFutureFront.Visible = true;
        }

        /// <summary>
        /// Builds one dashboard summary from the futures tracker and shows it on the futures tab.
        /// The same summary is then passed to the front panel, so both views show one snapshot.
        /// Entry prices on this tab appear unformatted, while the front panel rounds them.
        /// </summary>
        private async Task mLoadFuturesDashboard()
        {


            var dash = _botCtrl.FuturesTracker.mGenerateDashboard();

            lblTotalPositions.Text = "Total Positions :" + dash.TotalPositions.ToString();
            lblOpenPositions.Text = "Open Positions :" + dash.OpenPositions.ToString();
            lblClosedPositions.Text = "Close Positions:" + dash.ClosedPositions.ToString();
            lblTotalLongs.Text = "Longs :" + dash.Longs.ToString();
            LblTotalShorts.Text = "Shorts :" + dash.Shorts.ToString();
            lblTotalFutInvested.Text = "Total Invested:" + dash.TotalInvested.ToString("0.00");
            mChangeAmountColor(dash.RealizedPnl, lblRealizedFutPnl);
            lblRealizedFutPnl.Text = "Realized Pnl:" + dash.RealizedPnl.ToString("0.00");
            lblFutWinRate.Text = "Win Rate:" + dash.WinRatePct.ToString("0.0") + " %";
            lblTotalFutPnl.Text = "Profit / Pnl:" + dash.TotalPnl.ToString("0.00");
            LblAverageFutEntry.Text = "Average Entry Price:" + dash.AverageEntryPrice.ToString("0.00");
            mChangeAmountColor(dash.UnrealizedPnl, lblUnRealizedPnLFut);
            // The total-PnL label is coloured by the combined profit figure, independently of the
            // realized and unrealized labels above it.
            mChangeAmountColor(dash.TotalPnl, lblTotalFutPnl);
            lblUnRealizedPnLFut.Text = "UnRealized PnL:" + dash.UnrealizedPnl.ToString("0.00");

            lblLastLong.Text = dash.LastLong != null
     ? $"Last Long:{dash.LastLong.Symbol} @ {dash.LastLong.EntryPrice} (Qty {dash.LastLong.Quantity})"
     : "Last Long:N/A";

            lblLastShort.Text = dash.LastShort != null
                ? $"Last Short:{dash.LastShort.Symbol} @ {dash.LastShort.EntryPrice} (Qty {dash.LastShort.Quantity})"
                : "Last Short:N/A";

            lblNextLong.Text = dash.NextLongPrice != null ?   "NextLong:" + dash.NextLongPrice.Value.ToString("0.00") : "NextLong:N/A";
            lblNextShort.Text = dash.NextShortPrice != null ? "NextShort:" + dash.NextShortPrice.Value.ToString("0.00") : "NextShort:N/A";

            mLoadFutureFrontDashboard(dash);
        }


        /// <summary>
        /// Refreshes the price, holding and unrealized gain for the current symbol, then lists
        /// every held asset with its USDT value and gain against cost basis, and adds the futures
        /// balance line. Any exception is logged and the remaining updates are skipped. Does
        /// nothing when no controller exists.
        /// </summary>
        private async Task mUpdateDashboard()
        {
            if (_botCtrl == null) return;


            try
            {


                // Running total of spot asset values in USDT. Assets with a zero price add nothing
                // to it, and the futures balance is not included.
                decimal _totalusd = 0;
                var hold = await _botCtrl.mGetHoldingSymbol(txtCurrentSymbol.Text);

                var price = await _botCtrl.mCheckPrice(txtCurrentSymbol.Text);

                var futbalance = await _botCtrl.mGetFutureUsdtBalance();

                txtSymbolPrice.Text = price.Value.ToString("N10");

                decimal ugain = await _botCtrl.mGetUnrealizedGain(txtCurrentSymbol.Text);

                var holdings = await _botCtrl.mGetHoldingsAsync();

                txtSymbolHolding.Text = hold.quantity.ToString("N10");
                txtUnrealizedGain.Text = ugain.ToString("N10");

                // The asset list is cleared on the UI thread before the loop, so each refresh
                // rebuilds it from scratch.
                this.Invoke((MethodInvoker)(() => { lboAssets.Items.Clear(); }));

                foreach (var holding in holdings)
                {
                    // Assets with a zero or negative amount are left out of the list.
                    if (holding.quantity > 0)
                    {
                        string displayText;

                        // Get current price in USDT
                        decimal priceInUsdt;

                        // USDT is valued at 1 without a price request. Every other asset is priced
                        // through its "<asset>USDT" pair.
                        if (holding.symbol == "USDT")
                        {
                            priceInUsdt = 1m; // 1 USDT = 1 USDT
                        }
                        else
                        {
                            var _price = await _botCtrl.mCheckPrice(holding.symbol+"USDT");
                            priceInUsdt = _price.Value;
                        }

                        var costprice = await _botCtrl.mGetCostBasic(holding.symbol + "USDT");

                        // A price of zero is treated as unknown: the asset is listed with its
                        // amount only, and no value or gain is computed.
                        if (priceInUsdt == 0)
                        {
                            // No price available (e.g., delisted tokens)
                            displayText = $"{holding.symbol}: {holding.quantity} (Unknown value)";
                        }
                        else
                        {
                            decimal _usd_amount = holding.quantity * priceInUsdt;
                            _totalusd = _totalusd + _usd_amount;

                            // Gain versus cost basis
                            decimal statdiff = 0;
                          
                            // Gain against cost basis in percent. With cost 100 and price 110 the
                            // result is (110 − 100) / 100 × 100 = 10, shown as "+10.00%". With no
                            // cost basis (0) it stays 0 and shows "+0.00%".
                            if (costprice > 0)
                            {

                                statdiff = ((priceInUsdt - costprice) / costprice) * 100;
                            }
                            string statgain = statdiff >= 0 ? $"+{statdiff:F2}%" : $"{statdiff:F2}%";
                            
                            displayText = $"{holding.symbol}: {holding.quantity} (~{_usd_amount:N10}) [{statgain}]";
                        }

                        // Update UI
                        this.Invoke((MethodInvoker)(() =>
                        {
                            lboAssets.Items.Add(displayText);
                        }));
                    }
                }

               
                // Futures unrealized PnL as a percent of balance. A balance of 200 with UPnl −10
                // gives −5.00%. A zero balance yields 0 instead of dividing. Unlike the spot
                // lines, an exact zero here has no plus sign, because the test is `> 0`.
                decimal pct = futbalance.Item1 > 0 ? (futbalance.Item2 / futbalance.Item1) * 100 : 0;
                string pctText = pct > 0 ? $"+{pct:F2}%" : $"{pct:F2}%";

                string futuredisplayText = $"FUTURE USDT: {futbalance.Item1} UPNL [{futbalance.Item2} - {pctText}]";

                this.Invoke((MethodInvoker)(() =>
                {
                    lboAssets.Items.Add(futuredisplayText);
                }));


                // Shows the spot total in USDT with ten decimals once every asset has been added.
                this.Invoke((MethodInvoker)(() =>
                {
                    txtUSDTBal.Text = string.Format("{0:N10}", _totalusd);
                }));


            }
            catch (Exception ex)
            {
                Logger.TLogger.mLog(ex.Message);
            }

        }

        async private void button1_Click(object sender, EventArgs e)
        {
           


        }

        private void mInitializeTradeFlowGrid()
        {
        }


        private void mInitializeOrdersGrid()
        {
        }

       

        /// <summary>
        /// The timer handler for each service tick. `_isProcessing` drops any tick that arrives
        /// while an earlier one is still awaiting, because this async void handler can overlap
        /// itself on the 5-second interval. Every early `return` inside the `try` still passes
        /// through `finally`, which clears the flag.
        /// </summary>
        private async void mServiceProcessNew(object sender, EventArgs e)
        {
            if (_isProcessing) return;
            _isProcessing = true;

            try
            {

                // The licence is valid only when the nested flag is exactly true. A missing user,
                // a missing licence info object or false all end the tick here, before any market
                // work.
                var _licensevalid = licenseManager.BridaVioUser?.LicenseInfo?.ValidLicense;

               

                if (_licensevalid != true)
                {
                    Logger.TLogger.mLog($"Invalid License detected. Please request a valid license.");
                    return;
                }


                // Runs once after each start: trades are loaded and candle refresh begins for the
                // symbol shown. Clearing the flag keeps later ticks from repeating it.
                if (_first_run)
                {
                    _botCtrl.Trades.mLoad();
                    
                    _botCtrl.mStartCandlesAutoRefresh(txtCurrentSymbol.Text);
                    _first_run = false;

                }

                // All four text settings must parse as decimals or the whole tick is skipped. One
                // bad field therefore stops price checks and signal evaluation until it is
                // corrected.
                if (!decimal.TryParse(txtPositionSizeUSD.Text, out var psize) ||
                    !decimal.TryParse(txtMaxCashInvest.Text, out var maxCash) ||
                    !decimal.TryParse(txtVolatilityThreshold.Text, out var vt) ||
                    !decimal.TryParse(txtCryptoPlatCost.Text, out var cplatcost))
                {
                    Logger.TLogger.mLog($"Invalid numeric configuration values. Skipping this tick.");
                    return;
                }


                // Settings are pushed into the controller on every tick, so edits in the form take
                // effect on the next tick without a restart.
                _botCtrl.mSetPositionSizeUSD(psize);                  // $ per BUY/SELL order
                _botCtrl.MaxCashInvestment = maxCash;                   // total limit
                _botCtrl.VolatilityThreshold = vt;  // % volatility needed
                _botCtrl.CryptoPlatformCost = cplatcost;
                _botCtrl.MaxAllowTradesPerDay = (int)nMaxTradePerDay.Value;

                // The price tracker is seeded once from the maximum cash setting, and only while
                // it has no positive balance and is not yet initialized. After that, changing the
                // max cash field no longer resets its balance.
                if (_botCtrl.PriceTracker.CurrentBalance <= 0 && !_botCtrl.PriceTracker.IsInitialized)
                {
                    _botCtrl.PriceTracker.CurrentBalance = maxCash;
                    _botCtrl.PriceTracker.OriginalInvestment = maxCash;
                    _botCtrl.PriceTracker.IsInitialized = true;
                }


                var price = await _botCtrl.mCheckPrice(txtCurrentSymbol.Text);
                // A null price means no usable quote, and the tick stops before any signal is
                // evaluated.
                if (price == null)
                {
                    Logger.TLogger.mLog("Price unavailable or stale; skipping tick.");
                    return; // Not safe to act this tick
                }

                txtSymbolPrice.Text = price.Value.ToString("N10");


                // The futures balance is truncated toward zero into the numeric box, so 123.9
                // shows as 123. If the fetch fails, or the value is outside the control's range
                // and the assignment throws, the box is set to 0 and the tick continues.
                try
                {
                    var _futbalance = await _botCtrl.mGetFutureUsdtBalance();
                    nupBtcTrade.Value = (int)_futbalance.Item1;
                }
                catch (Exception)
                {
                    nupBtcTrade.Value = 0;
                }



                 // Signals older than this age are treated as expired. The box value is used in
                 // hours when it is positive; 0 or less falls back to 6 hours, so a value of 12
                 // gives 12 hours.
                 TimeSpan maxAge = TimeSpan.FromHours(nupExpiryAge.Value > 0 ? (int)nupExpiryAge.Value : 6);

                // Advisory signals for the current symbol are checked against the fresh price only
                // after the licence, settings and price steps above have all succeeded.
                TAdvisorySignalTracker.mEvaluateSignals(
                    txtCurrentSymbol.Text,
                    price.Value,
                    maxAge);

            }
            catch (Exception ex)
            {
                // Any other failure in the tick is logged with its full exception text. The next
                // timer tick tries again from the start.
                Logger.TLogger.mLog($"Error in Service Process: {ex.ToString()}");

            }
            finally
            {
                _isProcessing = false;
            }


           
        }

    }
   
}
