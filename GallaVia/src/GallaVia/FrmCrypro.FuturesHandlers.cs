/*
 * Handles the futures and maintenance side of the FrmCrypro window: backing up and restoring data
 * files, generating and executing futures advisories, scheduling advisory timers, loading and
 * exporting tracked positions, producing summaries, opening ML review forms and emailing PnL
 * results. Most actions check the license first. The stricter advisory check accepts only a
 * "12Month" or trial subscription. Trade work goes through the shared _botCtrl and its
 * FuturesTracker, and advisories come from _advisorService. futures_positions.json in the
 * application folder is the hand-off point: a successful execution writes it and
 * mLoadFutTradesDetails reads it back before the grid, dashboard and charts refresh. The shared
 * saveFileDialog1 is reused by backup, trade export and signal export.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

using CryptoExchange.Net.Authentication;

using MeldaNo.Logger;

using BridaVio.Advisory;

using MeldaNo.UI;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;


namespace GallaVia
{
    public partial class FrmCrypro : Form
    {
        #region user event handled
        private void btnBackup_Click(object sender, EventArgs e)
        {
            // The status call here and the one at the end bracket the operation with the button
            // flag false and then true. The closing call runs even when the license check fails or
            // the dialog is cancelled, so the status then reads "Backup completed" without
            // anything having been copied.
            mUpdateStatus(btnBackup, false, "Backup application data into a specify folder");
            if (mCheckIfLicenseCanRun() == true && saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // mCopyifExists takes the folder of the path it is given, so the chosen file's path is passed.
                string backupDir = saveFileDialog1.FileName;
                // Each file is copied on its own and keeps its own result, so one missing file
                // does not stop the rest from being attempted; the folder may be created on
                // demand.
                bool vault = mCopyifExists("my_user_vault.dat", backupDir, createFolder: true);
                bool state = mCopyifExists("kpvbotstate.txt", backupDir, createFolder: true);
                bool dca = mCopyifExists("dca_sell_levels.json", backupDir, createFolder: true);
                bool trades = mCopyifExists("trades.json", backupDir, createFolder: true);
                bool stoploss = mCopyifExists("stoploss_levels.json", backupDir, createFolder: true);
                bool trailstop = mCopyifExists("trailingstop_levels.json", backupDir, createFolder: true);
                bool appSetting = mCopyifExists("configClient.dat", backupDir, createFolder: true);
                bool startup = mCopyifExists("RenlevexStartup.log", backupDir, createFolder: true);
                bool error = mCopyifExists("kpverror.log", backupDir, createFolder: true);

                // All nine copies must succeed for a full backup; a single false, for example a
                // log that was never written, gives the "Incomplete Backup" message.
                if (vault && state && dca && trades && stoploss && trailstop && appSetting && startup && error)
                {
                    MeldaNo.UI.MessageBox.Show("Backup completed");
                }
                else
                {
                    MeldaNo.UI.MessageBox.Show("Incomplete Backup, some files where not copy");
                }
            }
            mUpdateStatus(btnBackup, true, "Backup completed");
        }

        private void btnRestore_Click(object sender, EventArgs e)
        {
            mUpdateStatus(btnRestore, false, "Restore application data into a application folder");
            if (mCheckIfLicenseCanRun() == true && openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // The backup folder is taken from whichever file the user picked, so picking any
                // one of the backed-up files points the restore at the whole set.
                string restoreDir = Path.GetDirectoryName(openFileDialog1.FileName);
                // The destination is a file path inside the application base directory, matching
                // how the backup passes a file path rather than a folder.
                string destinationDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configClient.dat"); //Get the folder inside the configClient.dat for restoration
                // createFolder is false on restore, so the target folder has to exist already,
                // unlike the backup where it may be created.
                bool vault = mCopyifExists(Path.Combine(restoreDir, "my_user_vault.dat"), destinationDir, createFolder: false);
                bool state = mCopyifExists(Path.Combine(restoreDir, "kpvbotstate.txt"), destinationDir, createFolder: false);
                bool dca = mCopyifExists(Path.Combine(restoreDir, "dca_sell_levels.json"), destinationDir, createFolder: false);
                bool trades = mCopyifExists(Path.Combine(restoreDir, "trades.json"), destinationDir, createFolder: false);
                bool stoploss = mCopyifExists(Path.Combine(restoreDir, "stoploss_levels.json"), destinationDir, createFolder: false);
                bool trailstop = mCopyifExists(Path.Combine(restoreDir, "trailingstop_levels.json"), destinationDir, createFolder: false);
                bool appSetting = mCopyifExists(Path.Combine(restoreDir, "configClient.dat"), destinationDir, createFolder: false);
                bool startup = mCopyifExists(Path.Combine(restoreDir, "RenlevexStartup.log"), destinationDir, createFolder: false);
                bool error = mCopyifExists(Path.Combine(restoreDir, "kpverror.log"), destinationDir, createFolder: false);

                if (vault && state && dca && trades && stoploss && trailstop && appSetting && startup && error)
                {
                    MeldaNo.UI.MessageBox.Show("Restore completed");
                }
                else
                {
                    MeldaNo.UI.MessageBox.Show("Incomplete Restore, some files where not Restore");
                }
            }
            mUpdateStatus(btnRestore, true, "Restore completed");
        }
        
        private void chkAutoRun_Click(object sender, EventArgs e)
        {
            // Saves the auto-run flag together with the current symbol each time the box is
            // clicked, so the stored state follows the checkbox immediately.
            _botCtrl.mSaveRunningState(chkAutoRun.Checked, txtCurrentSymbol.Text);
        }

        private async void btnupdate_Click(object sender, EventArgs e)
        {
            // Forwards to the update-check handler and awaits the Task it returns.
            await btnCheckUpdate_Click(sender, e);
        }

        private bool mCanRunFutureAdvisory()
        {
            // Every link in the license chain is null-checked, and a missing user or license info
            // denies access.
            if ((licenseManager != null) && (licenseManager.BridaVioUser != null) &&  (licenseManager.BridaVioUser.LicenseInfo != null))
            {
                // Stores the subscription name as a side effect, and the denial message in the
                // analysis handler shows it.
                _license_type = licenseManager.BridaVioUser.LicenseInfo.Subscription;
                // "12Month" is compared case-sensitively, while the trial name is lower-cased
                // first, so "Trial" and "TRIAL" both pass.
                return ((licenseManager.BridaVioUser.LicenseInfo.Subscription == "12Month") || (licenseManager.BridaVioUser.LicenseInfo.Subscription.ToLower() == "trial"));
            }
            return false;
        }

        private async void btnFutureAnalisis_Click(object sender, EventArgs e)
        {
            // The button stays disabled for the whole await and the outer finally re-enables it on
            // every exit, including the early license and service returns.
            btnFutureAnalisis.Enabled = false;

            try
            {
                
                string symbol = txtCurrentSymbol.Text;
                // The timeframe and model type are read before the license check. An empty model
                // selection falls back to an empty string for mGetModelType.
                string tf = cboFutureTF.SelectedItem.ToString();
                var modelType = TAdvisoryService.mGetModelType(cboFutureModelType?.SelectedItem?.ToString() ?? string.Empty);

                if (mCanRunFutureAdvisory() == false)
                {
                    MeldaNo.UI.MessageBox.Show("License not supported, required a year license to access future advisory service. current :" + _license_type,
                        "Future Advisory",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                    return;
                }

                if (_advisorService == null)
                {
                    MeldaNo.UI.MessageBox.Show("Cannot generate advisory — service is not available.",
                        "Advisory Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                try
                {
                    // The position size passed on is trade amount times leverage; for example 0.01
                    // with leverage 10 gives 0.1.
                    var leverage = nupBtcTrade.Value * nupLeverage.Value;
                    var btcpcnt = nupBtcPercent.Value;

                    
                    // The analysis call passes false for the flag that the execute handler fills
                    // from chkUseTP2, so a preview never uses the second take-profit option.
                    var advisory = await _advisorService.mGenerateAdvisory(symbol, tf, leverage, btcpcnt, modelType, false, true, 30);

                    ShowAdvisoryResult(advisory);

                }
                catch (Exception ex)
                {
                    MeldaNo.UI.MessageBox.Show($"Advisory generation failed:\n{ex.Message}",
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                btnFutureAnalisis.Enabled = true;
            }
        }

        private void ApplyNewAdvisorReportingInterval()
        {
            // Does nothing until the reporting timer exists, so changing the control before the
            // schedule has started only changes the control's value.
            if (_advisorReportingTimer == null) return;
            int newInterval = (int)nupReportTime.Value;

            _advisorReportingInterval = TimeSpan.FromSeconds(newInterval);
            // A zero due time makes the timer fire at once and then repeat every interval; setting
            // 60 triggers a report now and then every 60 seconds.
            _advisorReportingTimer.Change(TimeSpan.Zero, _advisorReportingInterval);

            mShowMessage($"Advisor Reporting interval changed to {newInterval} seconds.");
        }

        private void ApplyNewAdvisorInterval()
        {
            // Same pattern as the reporting interval, but for the advisory generation timer and
            // its own control.
            if (_advisorTimer == null) return;

            int newInterval =(int) nupAdvisorInterval.Value;

            _advisorInterval = TimeSpan.FromSeconds(newInterval);
            _advisorTimer.Change(TimeSpan.Zero, _advisorInterval);

            mShowMessage($"Advisor interval changed to {newInterval} seconds.");
        }
        private void nupAdvisorInterval_ValueChanged(object sender, EventArgs e)
        {
            ApplyNewAdvisorInterval();
        }

        private void btnFutureSchedule_Click(object sender, EventArgs e)
        {
            if(mCanRunFutureAdvisory() == false)
            {
                MeldaNo.UI.MessageBox.Show("License not supported, required a year license to access future advisory service",
                        "Future Advisory",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                return;
            }

            // The lock makes the check-and-toggle atomic, so two quick clicks cannot both see the
            // schedule off and start it twice.
            lock (_advisorLock)
            {
                if (_enableAdvisorySchedule == true)
                {
                    StopAdvisorSchedule();
                    // The flag changes only after StopAdvisorSchedule or StartAdvisorSchedule
                    // returns, so if either throws the flag keeps its old value.
                    _enableAdvisorySchedule = false;
                    return;
                }

                StartAdvisorSchedule();

                _enableAdvisorySchedule = true;
            }
        }

        private async void btnExecuteFuture_Click(object sender, EventArgs e)
        {
            if (mCanRunFutureAdvisory() == false)
            {
                MeldaNo.UI.MessageBox.Show("License not supported, required a year license to access future advisory service",
                        "Future Advisory",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                return;
            }

            // Inputs are captured up front so the confirmation text and the order use the same
            // leverage and risk values even if the controls change during the await.
            var leverage = nupBtcTrade.Value * nupLeverage.Value;
            var btcpcnt = nupBtcPercent.Value;
            var conf = nupConfML.Value;
            string _symbol = txtCurrentSymbol.Text;
            string tf = cboFutureTF.SelectedItem.ToString();
            bool usetp2 = chkUseTP2.Checked;
            var modelType = TAdvisoryService.mGetModelType(cboFutureModelType?.SelectedItem?.ToString() ?? string.Empty);


            try
            {
                // Unlike the analysis button, this request honours chkUseTP2. A null result or a
                // "NO TRADE" recommendation ends here with no order sent.
                var advisory = await _advisorService.mGenerateAdvisory(_symbol, tf, leverage, btcpcnt, modelType, usetp2, true, 30);
                if (advisory == null || advisory.Recommendation == "NO TRADE")
                {
                    MeldaNo.UI.MessageBox.Show("No Trade",
                        "Future Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                ShowAdvisoryResult(advisory);

                // The confirmation text is built from the form's advisory labels and the current
                // tracked price, so the user confirms what is shown on screen. The order itself
                // uses the values from the advisory object.
                if (MeldaNo.UI.MessageBox.Show($"Are you sure to execute the future trade base on the current price {_botCtrl.PriceTracker.GetCurrentPrice()}\n\n" +
                    $" using the actual future advisory of Signal :{this.lblFutSignal.Text} \n\n Advisory Indicators :\n\n Entry Price :{this.lblFutEntry.Text} \n\n Take profit of {this.lblFutTp1.Text}, StopLoss of {this.lblFutLoss.Text} with a confidence level of {this.lblFutureConfidence.Text}" +
                    $"\n\n" + $" Leverage of {nupLeverage.Value} with a Risk % of {nupBtcPercent.Value} of the value amount of {nupBtcTrade.Value}", 
                "Future Service", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    
                    // Any recommendation other than "LONG" that reached this point, which is past
                    // the "NO TRADE" check, opens a short.
                    bool isLong = (advisory.Recommendation == "LONG");

                    // The leverage cast to int drops any fractional part, so 12.5 is sent as 12.
                    // The order size comes from the advisory's BTCToTrade, with TP1 as the
                    // take-profit.
                    var futExecResult = await _botCtrl.mOpenFuturesTPSL(_symbol, isLong, (int)nupLeverage.Value, advisory.BTCToTrade, advisory.TakeProfit1, advisory.StopLoss);
                    if (futExecResult.Success == true)
                    {

                        mLoadFutTradesDetails();//load the tarde details of future trade

                        //save future positions
                        string positionsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
                        _botCtrl.FuturesTracker.mSavePositionsToFile(positionsFile);
                        
                        MeldaNo.UI.MessageBox.Show("Future Execution successfully." + futExecResult.PositionSide + "-" + futExecResult.OrderId + " " + futExecResult.Message,
                                "Future Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MeldaNo.UI.MessageBox.Show("Future Execution not successfully." + futExecResult.PositionSide + " " + futExecResult.Message,
                                    "Future Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                }
            }
            catch (Exception ex)
            {
                MeldaNo.UI.MessageBox.Show($"Advisory generation failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0, 1 and 2 map to All, Open and Closed. Any other index, such as -1 with
            // nothing selected, keeps the previous mode, and the grid is still refreshed.
            switch (cboFilterFutGrid.SelectedIndex)
            {
                case 0: 
                    _futuresFilterMode = TFuturesGridFilterMode.All; 
                    break;
                case 1: 
                    _futuresFilterMode = TFuturesGridFilterMode.Open; 
                    break;
                case 2: 
                    _futuresFilterMode = TFuturesGridFilterMode.Closed; 
                    break;
            }
            RefreshFuturesGrid();
        }

        private async Task mLoadFutTradesDetails()
        {
            if (mCheckIfLicenseCanRun() == true)
            {
                // Tracked positions are reloaded from the local file before the grid refresh so
                // the grid shows what was last saved.
                string positionsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
                
                _botCtrl.FuturesTracker.LoadPositionsFromFile(positionsFile);
               
                RefreshFuturesGrid();//load the binannce or local saved grid data
                

                // The dashboard is awaited before the charts refresh, so the charts are drawn
                // after the dashboard load completes.
                await mLoadFuturesDashboard();

                mRefreshFuturesAnalyticsCharts();//refresh tradess chart data
            }
        }

        private async void btnLoadFutTrades_Click(object sender, EventArgs e)
        {
            await mLoadFutTradesDetails();
        }

        private void btnFutExportTrade_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun() == true)
            {
                // Filter and default name are set just for this export. The filter is cleared
                // afterwards so later users of the shared dialog are not restricted to CSV, but
                // the file name stays set.
                this.saveFileDialog1.Filter = "CSV files (*.csv)|*.csv";
                this.saveFileDialog1.FileName = "futures_positions_export.csv";

                if (this.saveFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    _botCtrl.FuturesTracker.mExportPositionsToCsv(saveFileDialog1.FileName);

                    MeldaNo.UI.MessageBox.Show("Future Trades Save succesfully", "Future Advisory",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                }

                this.saveFileDialog1.Filter = "";
            }
        }

        private async void btnFutCancelOrders_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun() == true)
            {
                // Cancellation covers the orders the tracker knows about, and one boolean reports
                // success or failure for the whole batch.
                if (await _botCtrl.mCancelAllOrdersFromTrackerAsync() == true)
                {
                    MeldaNo.UI.MessageBox.Show("Future Trades Cancel succesfully", "Future Advisory",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    MeldaNo.UI.MessageBox.Show("Future Trades Cancel failed", "Future Advisory",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                }
            }
        }

        private void nupReportTime_ValueChanged(object sender, EventArgs e)
        {
            ApplyNewAdvisorReportingInterval();
        }

        private async void btnGenSummary_Click(object sender, EventArgs e)
        {
            if (mCanRunFutureAdvisory() == false)
            {
                MeldaNo.UI.MessageBox.Show("License not supported, required a year license to access future advisory service",
                        "Future Advisory",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                return;
            }
            // The user picks how many hours back to summarise; a cancelled dialog does nothing.
            var (confirmed, hours) = TReportSummaryDialog.mAskForAdvisorySummaryInterval();

            if (confirmed)
            {
                // Only signals inside the chosen window count. For example, 24 summarises the last
                // day, and an empty window shows "No data available".
                var summary = TAdvisorySignalTracker.mGetSummary(TimeSpan.FromHours(hours));
                if (summary.TotalSignals > 0)
                {
                    // The summary email is awaited before the summary form opens, so the modal
                    // form appears only after the email step returns.
                    await mAdvisorySummaryEmailTemplate(summary);

                    using (var frm = new TAdvisorySummaryForm(summary))
                    {
                        frm.ShowDialog(this);
                    }
                }
                else
                {
                    MeldaNo.UI.MessageBox.Show("No data available", "Advisory Summary", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
        }

        private void btnFutureExport_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun() == true)
            {
                // This export requires both the general license check and the future-advisory
                // subscription.
                if (mCanRunFutureAdvisory() == false)
                {
                    MeldaNo.UI.MessageBox.Show("License not supported, required a year license to access future advisory service",
                            "Future Advisory",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);

                    return;
                }

                var (confirmed, hours) = TReportSummaryDialog.mAskForAdvisorySummaryInterval();
                
                if (confirmed == true && saveFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    // The hours are cast to int, which drops any fractional part of the chosen
                    // interval.
                    TAdvisorySignalTracker.mExportSignalsToCsv(saveFileDialog1.FileName, (int)hours);

                    MeldaNo.UI.MessageBox.Show("Export of Signal successfully", "Future Advisory",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }


        }


        //Show the ml compare between actual live trade and predicted parameters
        public static void  mShowCompareActual(TFuturesLogitScorer vscorer)
        {

            // Shown modally with no owner window, and disposed by the using block when the user
            // closes it.
            using (var frm = new TFrmMlCompareActualVsModel(vscorer))
            {
                frm.MaximizeBox = true;
                frm.ShowDialog();
            }
        }

        //show the replay weight and feature of the ml model for tracking negative and positive performance
        public static void mShowReplaySummaryForm(TFuturesLogitScorer scorer, TLossRiskEngine lossEngine)
        {
            // Takes the win scorer and the loss engine together, so the replay form can show both
            // sides of the model's performance.
            using (var frm = new TFrmMlReplaySummary(scorer, lossEngine))
            {
                frm.MaximizeBox = true;
                frm.ShowDialog();
            }
        }


        private void mEvalMlLast2Weeks(object sender, EventArgs e)
        {
            try
            {

                // Failures opening the comparison form are only logged under the "[ML-EVAL]" tag
                // and are not shown to the user.
                mShowCompareActual(_botCtrl.FuturesTracker.WinEngine);

                
            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog("[ML-EVAL] Error: " + ex.Message);
            }


        }
    
        private void mRunReplay()
        {
            try
            {

                // Passes both engines from the futures tracker. Errors are logged like the
                // evaluation view.
                mShowReplaySummaryForm(_botCtrl.FuturesTracker.WinEngine, _botCtrl.FuturesTracker.lossEngine);

            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog("[ML-EVAL] Error: " + ex.Message);
            }
        }


        private void btnBuildML_Click(object sender, EventArgs e)
        {
            if (mCanRunFutureAdvisory() == false)
            {
                MeldaNo.UI.MessageBox.Show("License not supported, required a year license to access future advisory service",
                            "Future Advisory",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);

                return;
            }

            // The expected password is built from the current UTC day, month and year, so it
            // changes when the UTC date rolls over rather than at local midnight.
            var GtmTime = DateTime.UtcNow;
            var month = GtmTime.Month;
            var year = GtmTime.Year;
            var day = GtmTime.Day;

            var password = TPasswordPrompt.Show("Enter ML Password");
            
            // A null result, a wrong entry or a comparison mismatch under the current culture all
            // simply return, with no message.
            if (password != null && password.Equals($"{day}ML_PASSWORD_PLACEHOLDER{month}{year}{day}",StringComparison.CurrentCulture) == true)
            {
                // disable button & show progress
                btnBuildML.Enabled = false;
                this.Cursor = Cursors.WaitCursor;

                try
                {
                     // Training runs synchronously on the UI thread, so the form is unresponsive
                     // until it finishes. The finally block restores the button and cursor even if
                     // training throws.
                     TAdvisorySignalTracker.TrainFuturesModel();
                }                
                finally
                {

                    btnBuildML.Enabled = true;
                    this.Cursor = Cursors.Default;
                    
                }
            }
        }

        private void chkFutAutoExec_CheckedChanged(object sender, EventArgs e)
        {
            // Only turning the option on asks for confirmation. Unticking after Cancel raises this
            // handler again with Checked false, which skips the prompt.
            if (chkFutAutoExec.Checked == true)
            {
                if(MeldaNo.UI.MessageBox.Show($"Automated trading involves risk. Futures and leveraged products may result in losses. \nThis message is informational only and not investment advice. \nAre you sure you want to automated future trade by the system?\nClick cancel to abort.",
                        "Future Advisory",
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                {
                    chkFutAutoExec.Checked = false;
                }
                    
            }
        }

        async void Card_SendEmailClicked(object sender, EventArgs e)
        {
            try
            {
                // Emailing needs the dashboard's first computed result; until it has one, the user
                // is told to wait and nothing is sent.
                if (_pnlForm._pnlresult == null || _pnlForm._pnlresult.Summary == null)
                {
                    MeldaNo.UI.MessageBox.Show("PnL summary is not ready yet. Please wait for the first refresh.",
                        "PnL Email",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                string symbol = txtCurrentSymbol.Text;
                // The symbol comes from the main form while the time range and PnL result come
                // from the open dashboard, so both must refer to the same session.
                TAdvisoryEmailMessage _msg = TFutureEmailTemplateHelper.BuildFuturesPnlEmail(symbol, "", "", 0, _pnlForm._startUtc, _pnlForm._endUtc,_pnlForm._pnlresult);

                if(_msg.Body != null)
                {
                    // Two messages go out: the user's copy has the advisor placeholder removed,
                    // and a second copy goes to a fixed recipient with the user's address added to
                    // the subject and inserted in place of the placeholder.
                    await TMailService.mSendEmailAlert(licenseManager, _msg.Subject, _msg.Body.Replace("[#advisor]",""), licenseManager.BridaVioUser.UserEmail);
                    await TMailService.mSendEmailAlert(licenseManager, _msg.Subject + " - from:[" + licenseManager.BridaVioUser.UserEmail+"]", _msg.Body.Replace("[#advisor]","Received From:        " + licenseManager.BridaVioUser.UserEmail), "performance@tradingdesk.example");
                }
               

                // The confirmation appears whether or not a body was produced; only an exception
                // leads to the failure message.
                MeldaNo.UI.MessageBox.Show("PnL email sent/queued successfully.",
                    "PnL Email",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MeldaNo.UI.MessageBox.Show("Failed to send PnL email:\r\n" + ex.Message,
                    "PnL Email",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void btnBinDashboard_Click(object sender, EventArgs e)
        {
            // Keeps a single dashboard window. A new one is created only when none exists or the
            // old one was closed and disposed, so the email handler is attached once per instance.
            if (_pnlForm == null || _pnlForm.IsDisposed)
            {
                _pnlForm = new TFrmPnlDashboard(txtCurrentSymbol.Text, _pnlService);
                _pnlForm.SendEmailClicked += Card_SendEmailClicked;
                // Opened modeless with this form as owner, so the main window stays usable.
                _pnlForm.Show(this);
            }
            else
            {
                _pnlForm.BringToFront();
            }
         }

        private void txtEmailccAdv_TextChanged(object sender, EventArgs e)
        {

        }

        private void label62_Click(object sender, EventArgs e)
        {

        }

        private void btnMLEval_Click(object sender, EventArgs e)
        {
            mEvalMlLast2Weeks(sender, e);
        }

        private void btnMLReplay_Click(object sender, EventArgs e)
        {
            mRunReplay();
        }

        private void chkSendReject_CheckedChanged(object sender, EventArgs e)
        {

        }

        private async void btnRebuildSignal_Click(object sender, EventArgs e)
        {
            // Rebuilding runs only when the user answers OK; any other answer leaves the signals
            // untouched.
            if (MeldaNo.UI.MessageBox.Show($"Are you sure you want to Rebuild / Add your signals from Binance. \nThis is will try find signal that match binance close positions,  if not it will match\nA new signal aligned to the binance close enty will be created?\nClick cancel to abort.",
                        "Future Advisory",
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Exclamation) == DialogResult.OK)
            {
                string tf = cboFutureTF.Text;
                string _symbol = txtCurrentSymbol.Text;

                // The window covers the seven days up to now, measured from local time.
                DateTime start = DateTime.Now.AddDays(-7);
                DateTime endUtc = DateTime.Now;

                var allTrades = await _botCtrl.mGetAllUserTrades(_symbol,
                    start,
                    endUtc);

                // Signals are matched or created from the fetched trades for this symbol and
                // timeframe, tagged with currentVersion.
                TAdvisorySignalTracker.mRecoverMissingClosedSignalsFromBinanceAsync(_symbol,tf, currentVersion, allTrades);


            }
        }

        private void chkMicroFlipAllow_CheckedChanged(object sender, EventArgs e)
        {
            // Same confirm-or-revert pattern as auto-execution. The warning adds that a flip
            // closes the current trade and opens the opposite side.
            if (chkMicroFlipAllow.Checked == true)
            {
                if (MeldaNo.UI.MessageBox.Show($"Automated trading involves risk. Futures and leveraged products may result in losses. \nThis message is informational only and not investment advice. \nAre you sure you want to automated micro flip of trade by the system ? \nThis is will close an existing trade that may result in potential loss, \nby opening a new trade in opposite direction\nClick cancel to abort.",
                        "Future Advisory",
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                {
                    chkMicroFlipAllow.Checked = false;
                }

            }
        }

        private void mUpdatePerformanceWindowStatus(int perfvindow)
        {
            // Stays 0 when the tracker or its positions are missing, so the label then reports 0
            // trades.
            int totalTrades = 0;

            if (_botCtrl != null &&
                _botCtrl.FuturesTracker != null &&
                _botCtrl.FuturesTracker.Positions != null)
            {
                // Any position with a close time counts here, whereas the "All" window size below
                // also requires IsOpen to be false.
                totalTrades = _botCtrl.FuturesTracker.Positions.Count(
                    p => p != null && p.CloseTimeUtc.HasValue
                );
            }

            // -1 means show everything. Otherwise the shown count is capped by what exists; a
            // window of 20 with 12 closed trades reads "Showing last 12 of 12 closed trades".
            if (perfvindow == -1)
            {
                lblPerformanceStatus.Text = string.Format(
                    "Showing ALL {0} closed trades",
                    totalTrades
                );
            }
            else
            {
                int shown = Math.Min(perfvindow, totalTrades);
                lblPerformanceStatus.Text = string.Format(
                    "Showing last {0} of {1} closed trades",
                    shown,
                    totalTrades
                );
            }
        }

        private void comboBox1_SelectedIndexChanged_1(object sender, EventArgs e)
        {
            
            int perfwindow = -1;

            // The charts are refreshed without this value being passed in, so they must get the
            // selection through their own code. The computed window is used only for the status
            // label.
            perfwindow = mGetPerformanceWindow(cboPerfWindow.SelectedIndex);

            mRefreshFuturesAnalyticsCharts();
            mUpdatePerformanceWindowStatus(perfwindow);
        }

        private int mGetPerformanceWindow(int perfwindow)
        {
            // With no tracker data the window is 1, which the label then reports as "last 0 of 0".
            if (_botCtrl == null ||
                _botCtrl.FuturesTracker == null ||
                _botCtrl.FuturesTracker.Positions == null)
            {
                return 1;
            }

            int windowSize;
            // Positive values = specific trade count
            if (perfwindow >= 0)
            {
                int selectedWindow = -1;

                // Indexes 0 to 7 map to 7, 10, 20, 30, 50, 75, 100 and 150 trades. An index past 7
                // leaves -1, which the status label treats as "ALL".
                switch (perfwindow)
                {
                    case 0: selectedWindow = 7; break;
                    case 1: selectedWindow = 10; break;
                    case 2: selectedWindow = 20; break;
                    case 3: selectedWindow = 30; break;
                    case 4: selectedWindow = 50; break;
                    case 5: selectedWindow = 75; break;
                    case 6: selectedWindow = 100; break;
                    case 7: selectedWindow = 150; break;
                }

                
                return selectedWindow;
            }

            // -1 = All
            windowSize = _botCtrl.FuturesTracker.Positions.Count(
                 p => p != null && p.IsOpen == false && p.CloseTimeUtc.HasValue
             );

            

            return Math.Max(1, windowSize);
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // Designer-style disposal: the components container is released only on an explicit
            // Dispose, and the base Form then releases the rest.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
