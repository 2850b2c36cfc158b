  /*
   * Partial code of the main trading form: button handlers for back-testing, the ROI dashboard,
   * the Monte Carlo simulator, ad hoc buy and sell, orders and trade history, license upload and
   * lookup, invitations and config saving. Nearly every handler first goes through
   * mCheckIfLicenseCanRun, and the back-test and live service are kept apart by the shared
   * _isProcessing flag. A back-test swaps the live trade file and the DCA/sell levels out, runs
   * the simulation on the shared _botCtrl, and then puts them back. Status feedback goes through
   * mUpdateStatus, which disables a control, shows the message panel and hides the panel three
   * seconds later by marshalling back with Invoke.
   */
  using Binance.Net.Enums;
using Binance.Net.Interfaces;
using MeldaNo.Logger;
using BridaVio;
using MeldaNo.UI;
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Drawing;

namespace GallaVia
{
    public partial class FrmCrypro : Form
    {
        /// <summary>
        /// Gets candles, applies the form's sizing values, backs up the DCA/sell levels and the
        /// live trade file, clears trades, runs the simulation, and saves its results to a separate
        /// file. It then restores position size, max cash and the levels, and copies the trade file
        /// back and reloads it. Because it is async void, callers cannot await it, and its exceptions are not seen
        /// by them.
        /// </summary>
        private async void btnRunBackTesting()
        {
            // Always false, so every block guarded by it runs: file renames, CSV export, saving
            // results and restoring position size and max cash.
            bool _runsilence_mode = false;
            TLogger.mLog("Reading Binance Trades History for " + nupROIHistoryDays.Value + " months - only 1,500 entries");
            // One candle per hour of the chosen period, so a value of 30 asks for 720 candles.
            int _total_candles = (int)(24 * (nupROIHistoryDays.Value));
            
            List<IBinanceKline> _candles = null;
            try
            {
                // On any failure it falls back to the CSV that an earlier run exported under the
                // same name pattern, so offline runs depend on a previous online run with the same
                // period value; .Result blocks the UI thread while it reads.
                _candles = await GetHistoryKline(_total_candles);
            }
            catch
            {
                _candles = _botCtrl.mImportKlinesFromCsv(string.Format("binanceklines_months{0}.csv", nupROIHistoryDays.Value)).Result;
            }

            // Parsing happens before any bot state is touched, so non-numeric text throws before
            // anything needs restoring.
            decimal _positionSizeUSD_Backup = _botCtrl.PositionSizeUSD;
            decimal _positionSizeUSD = decimal.Parse(txtPositionSizeUSD.Text);

            decimal _maxcash_old = _botCtrl.MaxCashInvestment;
            decimal _maxcash = decimal.Parse(txtMaxCashInvest.Text);

            decimal _volallowruntime = 0;
            // TryParse leaves 0 on bad text. Unlike position size and max cash, this threshold
            // stays applied after the run.
            decimal.TryParse(txtVolatilityThreshold.Text, out _volallowruntime);

            _botCtrl.VolatilityThreshold = _volallowruntime;

            _botCtrl.mSetPositionSizeUSD(_positionSizeUSD);
            _botCtrl.MaxCashInvestment = _maxcash;

            TLogger.mLog("Backinpg up data before back-testing simulator");

            TLogger.mLog("Backup DCA / Sell Strategy");
            // The backup must be taken before mInitDcaSellLevels resets the levels; it is read
            // back after the simulation.
            LevelStorage.mBackupDcaSell(_botCtrl.DcaSelldata);

            TLogger.mLog("Backup Trades");
            // Each run gets its own suffix, so the third run writes "tradesbackup-3" and a sim
            // file ending in 3 without overwriting earlier runs.
            _back_seq++;
            string _backupfile = "tradesbackup-" + _back_seq;
            // Clears recorded prices and buy/sell events so the simulation's chart data does not
            // mix with live data.
            _botCtrl.PriceTracker.Reset();

             
            mInitDcaSellLevels();

            if (!_runsilence_mode) 
            {
                // The live trade file is moved aside before the in-memory trades are cleared, so
                // the real history on disk survives the simulation.
                mRenameFile(_botCtrl.Trades.DefaultTradeFile, _backupfile);
                _botCtrl.Trades.mChangeToDefault();
            }
            
            _botCtrl.Trades.mClearTrades();


            TLogger.mLog("Saving Binance Trades History Klines for " + nupROIHistoryDays.Value + " months - only 1,500 entries");
            if (!_runsilence_mode) {
                // Writes the CSV that the catch above reads when fetching from the exchange fails.
                _botCtrl.mExportKlinesToCsv(_candles, string.Format("binanceklines_months{0}.csv", nupROIHistoryDays.Value));
            }

            TLogger.mLog("Staring Back-Testing Simulator");
            _tradersimfile = _tradersimfilenew + _back_seq; 
            // The simulation returns its own trade manager, which is saved under _tradersimfile;
            // btnLoadsimresults_Click later loads that path.
            TTradeFlowManager _simresult = await _botCtrl.SimulateBacktest(_candles, txtCurrentSymbol.Text, 100, _tradersimfile);

            TLogger.mLog("Back-Testing Simulator completed successfully");
            TLogger.mLog((await _simresult.mGetTradeStatsExtended(txtCurrentSymbol.Text, _botCtrl, false)).ToString());
            _botCtrl.PriceTracker.Reset();

            if (!_runsilence_mode) { 
                _simresult.mSave(_tradersimfile);

                // Puts the user's original position size and max cash back, including the text
                // box, which the simulation had overridden.
                _botCtrl.mSetPositionSizeUSD(_positionSizeUSD_Backup);
                _botCtrl.MaxCashInvestment = _maxcash_old;
                txtPositionSizeUSD.Text = _positionSizeUSD_Backup.ToString();

                TLogger.mLog("Saving Back-Testing Results");
                TLogger.mLog("Restoring DCA / Sell Strategy");
            }

            // The restored levels replace whatever the simulation left in the DCA and sell
            // services.
            TDcaSellData _dcaSellBackup = LevelStorage.mRestoreBackupDcaSell();

            _botCtrl.DCA.Levels = _dcaSellBackup.DcaLevels;
            _botCtrl.DCA.LastHigh = _dcaSellBackup.LastHigh;
            
            _botCtrl.SellService.LastLow = _dcaSellBackup.LastLow;
            _botCtrl.SellService.Levels = _dcaSellBackup.SellLevels;
            
            

            if (!_runsilence_mode) { 
                // Copies the backup over the default trade file but keeps the backup, so a copy of
                // the pre-test history stays on disk.
                mRenameFile(_backupfile, _botCtrl.Trades.DefaultTradeFile, true);
            }
            // The simulation left its trades in the live list; the restored file brings the real
            // history back.
            _botCtrl.Trades.mLoad();

            // Persists the restored levels so the saved file matches the in-memory state after the
            // run.
            LevelStorage.mSaveDcaSell(new TDcaSellData() { 
                LastHigh=_botCtrl.DCA.LastHigh,
                LastLow = _botCtrl.SellService.LastLow,
                DcaLevels = _botCtrl.DCA.Levels,
                SellLevels = _botCtrl.SellService.Levels
            });

            MeldaNo.UI.MessageBox.Show("To visualize the Back-Testing Results. Go to the Trade History and click the Load Back-Testing");
        }

        /// <summary>
        /// Copy with overwrite, then delete the source unless vKeepSource is set. All exceptions
        /// are swallowed: a missing source leaves the target as it was, and a failed delete leaves
        /// both files in place.
        /// </summary>
        private void mRenameFile(string vsource, string vtarget, bool vKeepSource=false)
        {
            try
            {
                System.IO.File.Copy(vsource, vtarget, true);
                if (!vKeepSource)
                {
                    System.IO.File.Delete(vsource);
                }
            }
            catch { }
        }

        /// <summary>
        /// Refreshes price and dashboard, then derives ROI figures from hourly candles over the
        /// chosen period. Any failure, including a null price from mCheckPrice making .Value throw,
        /// is caught and shown as a message.
        /// </summary>
        private async void btnUpdatePortfolio_Click(object sender, EventArgs e)
        {
            try
            {
                decimal? price = (await _botCtrl.mCheckPrice(txtCurrentSymbol.Text));

             
                await mUpdateDashboard();

                txtSymbolPrice.Text = price.Value.ToString("N2");
               

                // The window reaches back 24 hours per unit of the period control, so a value of 7
                // asks for 168 hourly candles.
                List<IBinanceKline> hlist = await _botCtrl.mGetHistoricalKlinesAsync(txtCurrentSymbol.Text, KlineInterval.OneHour, DateTime.Now.AddHours(-24 * (int)nupROIHistoryDays.Value), DateTime.UtcNow, 1500);

                // The cumulative helper throws on an empty list, so both figures are computed only
                // when candles came back.
                if (hlist.Count > 0)
                {
                    // Calculate daily ROI
                    List<decimal> dailyRoiList = hlist
                        .Where(k => k.OpenPrice > 0)
                        .Select(k => (k.ClosePrice - k.OpenPrice) / k.OpenPrice * 100)
                        .ToList();

                    // A plain average of per-candle percent changes. For example, +1% and -0.5%
                    // give 0.25. The empty check avoids Average throwing when every candle has a
                    // zero open.
                    decimal _dailyRoi = dailyRoiList.Count == 0 ? 0 : dailyRoiList.Average();

                    // Calculate cumulative ROI (compounded)
                    decimal cumulativeROI = mCalculateCumulativeRoi(hlist);


                    // Display in textboxes
                    txtDailyRoi.Text = _dailyRoi.ToString("F2");
                    // Both values are already percentages, so F2 shows them as-is with two
                    // decimals.
                    txtCumulativeROI.Text = cumulativeROI.ToString("F2");
                } 

               
            }
            catch (Exception ex)
            {
                MeldaNo.UI.MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Compounds the per-candle returns. For example, +10% then -10% gives 1.1 × 0.9 = 0.99,
        /// which is returned as -1. Candles with a zero open are skipped; if all are skipped the
        /// product stays 1 and the result is 0.
        /// </summary>
        public decimal mCalculateCumulativeRoi(List<IBinanceKline> klines)
        {
            // Null and empty lists are rejected with an exception rather than returning 0.
            if (klines == null || klines.Count == 0)
                throw new ArgumentException("Klines list is empty.");

            decimal cumulative = 1m;

            foreach (var k in klines.Where(k => k.OpenPrice > 0))
            {
                decimal dailyRoi = (k.ClosePrice - k.OpenPrice) / k.OpenPrice;
                cumulative *= (1 + dailyRoi);
            }

            // Converts the growth factor to a percentage: a factor of 1.05 becomes 5.
            decimal cumulativeRoiPct = (cumulative - 1) * 100;
            return cumulativeRoiPct;
        }
        private void pnlTradeFlowTop_Paint(object sender, PaintEventArgs e)
        {

        }

        

        /// <summary>
        /// Chart data comes from PriceTracker, so it shows whatever the tracker last recorded, live
        /// or simulated.
        /// </summary>
        private async void btnLoadTrades_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                await mLoadTradeHistoryToGrid();
                UpdatePriceFeedBuySellChart(_botCtrl.PriceTracker.GetPriceHistoryAll(), _botCtrl.PriceTracker.GetBuyEvents(), _botCtrl.PriceTracker.GetSellEvents());
            }
        }

        

        /// <summary>
        /// Fees are resolved first so the reloaded grid shows the updated fee values.
        /// </summary>
        private async void btnUpdatePendFee_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                await _botCtrl.mResolvePendingFeesAsync();
                await mLoadTradeHistoryToGrid();
            }
        }

        /// <summary>
        /// Cancels open orders for the symbol in the text box, not for every symbol.
        /// </summary>
        private async void btnCancelAllOrders_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                await _botCtrl.mCancelOrders(txtCurrentSymbol.Text);
            }
        }

        private async void btnLoadOrders_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                await mLoadOrdersToGrid();
            }
        }

        private void lboAssets_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Exports only when the save dialog returns OK.
        /// </summary>
        private void btnExportTrades_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    _botCtrl.Trades.mExportToCSV(saveFileDialog1.FileName);
                }
            }
        }

        private void FrmCrypro_Resize(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Invoke runs synchronously when already on the UI thread. The report panel and the second
        /// split pane are toggled together so they never disagree.
        /// </summary>
        private void chkSimResults_CheckedChanged(object sender, EventArgs e)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                pnlSimResultRpt.Visible = chkSimResults.Checked;
                splSim.Panel2Collapsed = !chkSimResults.Checked;
            }));
        }
        /// <summary>
        /// Marked async but contains no await, so it finishes synchronously. Both chart series,
        /// index 0 and 1, must exist or Clear throws.
        /// </summary>
        private async Task mInitSimulator()
        {
            this.Invoke((MethodInvoker)(() =>
            {
                txtSimDaysToSim.Text = "30";
                txtSimWinRate.Text = "0.60";
                txtSimTradesPerDay.Text = "20";
                txtSimProfitPerWin.Text = "0.005";
                txtSimLossPerLoss.Text = "0.003";
                txtSimFeePerTrade.Text = "0.001";

                lblSimAvgDailyProfit.Text = "";
                lblSimLosingDays.Text = "";
                lblSimMaxDraw.Text = "";
                lblSimProfitDays.Text = "";
                lblSimTradeOutcome.Text = "";
                lblSimSimDays.Text = "";

                chartSim.Series[0].Points.Clear();
                chartSim.Series[1].Points.Clear();
            }));
        }

        private async void btnResetSimulator_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                await mInitSimulator();
            }
        }

        /// <summary>
        /// Copies the six text fields into the shared Monte Carlo settings before computing. A
        /// parse failure part-way leaves the earlier fields already assigned while the catch
        /// reports the error.
        /// </summary>
        private async void btnSimExec_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                try
                {
                    _botCtrl.MonteCarloSetting.DaysToSimulate = int.Parse(txtSimDaysToSim.Text);
                    _botCtrl.MonteCarloSetting.TradesPerDay = int.Parse(txtSimTradesPerDay.Text);

                    _botCtrl.MonteCarloSetting.ProfitPerWin = double.Parse(txtSimProfitPerWin.Text);
                    _botCtrl.MonteCarloSetting.LossPerLoss = double.Parse(txtSimLossPerLoss.Text);
                    _botCtrl.MonteCarloSetting.feePerTrade = double.Parse(txtSimFeePerTrade.Text);
                    _botCtrl.MonteCarloSetting.WinRate = double.Parse(txtSimWinRate.Text);

                    TMonteCarloResult _results = await _botCtrl.MonteCarloSimulator.mCompute();

                    await mUpdateSimResults(_results);

                    // Setting Checked raises CheckedChanged only when the value changes, so the
                    // explicit call makes sure the report panel opens even if it was already
                    // checked.
                    chkSimResults.Checked = true;
                    chkSimResults_CheckedChanged(this, e);
                    MeldaNo.UI.MessageBox.Show("Monte Carlo simulator completed");
                }
                catch (Exception ex)
                {
                    MeldaNo.UI.MessageBox.Show("Error setting the Monte Carlo Parameters, ensure data types match the input [" + ex.Message + "]");
                }
            }


        }

        /// <summary>
        /// Writes the in-memory trades to disk.
        /// </summary>
        private void btnSaveTrades_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                _botCtrl.Trades.mSave();
                MeldaNo.UI.MessageBox.Show("Trades Save to Disk");
            }
        }

        private void pnlGraph_Paint(object sender, PaintEventArgs e)
        {



        }
        private void panel13_Paint(object sender, PaintEventArgs e)
        {

        }

        /// <summary>
        /// The back-test is refused while the live service holds _isProcessing. btnRunBackTesting
        /// is started without being awaited, so control returns here at its first await.
        /// </summary>
        private void btnSimulateBackTesting_Click(object sender, EventArgs e)
        {
            mUpdateStatus(btnBuyNow, false, "Simulate back testing started...");
            if (mCheckIfLicenseCanRun())
            {
                if (!_isProcessing)
                {

                    btnRunBackTesting();
                    mUpdateStatus(btnBuyNow, false, "Simulate back testing completed successfully");

                }
                else
                {
                    mUpdateStatus(btnBuyNow, false, "Simulate back testing - failed");
                    MeldaNo.UI.MessageBox.Show("Renlevex Cryptobot service is running, can not run any other processes.");
                }
            }
        }

        /// <summary>
        /// _tradersimfile is assigned by btnRunBackTesting, so this loads the results file of the
        /// last back-test run in this session.
        /// </summary>
        private async void btnLoadsimresults_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                _botCtrl.Trades.mLoad(_tradersimfile);               
                await mLoadTradeBotOnlyToGrid();
                UpdatePriceFeedBuySellChart(_botCtrl.PriceTracker.GetPriceHistoryAll(), _botCtrl.PriceTracker.GetBuyEvents(), _botCtrl.PriceTracker.GetSellEvents());
            }
        }

        /// <summary>
        /// Only surfaces the license error box when the license is not valid; the result is
        /// ignored.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            mCheckIfLicenseCanRun();
        }

        private void pnlPriceBuySellChart_Paint(object sender, PaintEventArgs e)
        {

        }

        /// <summary>
        /// A null user, a null LicenseInfo (through ?.) and ValidLicense false are all treated as
        /// invalid. The error box is shown here, so callers only need to check the return value.
        /// </summary>
        private bool mCheckIfLicenseCanRun()
        {
            if (licenseManager.BridaVioUser == null || licenseManager.BridaVioUser.LicenseInfo?.ValidLicense != true)
            {
                MeldaNo.UI.MessageBox.Show("Renlevex Cryptobot requires a valid license, can not run any other processes.", "License Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Same license and _isProcessing gate as the single back-test.
        /// </summary>
        private void btnFullSimul_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                if (!_isProcessing)
                {
                    btnFullRunBackTesting();

                }
                else MeldaNo.UI.MessageBox.Show("Renlevex Cryptobot service is running, can not run any other processes.");
            }

        }

        /// <summary>
        /// Owner-draw handler: an index of -1 occurs when the list is empty and is skipped; every
        /// entry is drawn as white text over the default background.
        /// </summary>
        private void lboxLogs_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;

            var item = lboxLogs.Items[e.Index].ToString();
            e.DrawBackground();

            Brush brush = Brushes.White;

            // Draw the text manually
            e.Graphics.DrawString(item, e.Font, brush, e.Bounds);

            e.DrawFocusRectangle();
        }

        private void button2_Click_1(object sender, EventArgs e)
        {

        }

        private void button3_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                // The visibility is read before toggling. When the trade panel is hiding,
                // analytics fills the space and is shown; when it is showing, analytics docks to
                // the top and is hidden. Exactly one of the two ends up visible.
                pnlFutureAnalytics.Dock = pnlfutureTrade.Visible ? DockStyle.Fill : DockStyle.Top;
                pnlfutureTrade.Visible = !pnlfutureTrade.Visible;

                if (pnlfutureTrade.Visible)
                    pnlFutureAnalytics.Visible = false;
                else
                    pnlFutureAnalytics.Visible = true;
            }

        }

        /// <summary>
        /// Passes the shared license manager to the modal dialog so changes made there apply to
        /// this form.
        /// </summary>
        private void btnLogin_Click(object sender, EventArgs e)
        {
            var form = new FrmUserInfoMgn();
            form.mSetLicenseManager(licenseManager);
            form.ShowDialog(this);
        }


        /// <summary>
        /// The hide runs on a thread-pool continuation after three seconds, so it must marshal back
        /// to the UI thread with Invoke.
        /// </summary>
        private void mShowMessage(string msg)
        {
            TLogger.mLog(msg);
            lblAutoResume.Visible = true;
            pnlMessage.Visible = true;
            lblAutoResume.Text = msg;
            
            Task.Delay(3000).ContinueWith(_ =>
            {
                this.Invoke((Action)(() => {
                    lblAutoResume.Visible = false;
                    pnlMessage.Visible = false;
                    
                }));
            });
        }

        /// <summary>
        /// Same timed message panel as mShowMessage, plus it sets Enabled on the given control.
        /// Callers pass false when work starts and true when it ends, so the button is locked while
        /// it runs.
        /// </summary>
        private void mUpdateStatus(Control vC, bool vStatus, string msg)
        {
            vC.Enabled = vStatus;
            TLogger.mLog(msg);
            lblAutoResume.Visible = true;
            pnlMessage.Visible = true;
            lblAutoResume.Text = msg;

            Task.Delay(3000).ContinueWith(_ =>
            {
                this.Invoke((Action)(() => {
                    lblAutoResume.Visible = false;
                    pnlMessage.Visible = false;

                }));
            });
        }

        /// <summary>
        /// Asks for the vault password before the file dialog. A cancelled dialog only re-enables
        /// the button.
        /// </summary>
        private void btnUploadLicKey_Click(object sender, EventArgs e)
        {
            mUpdateStatus(btnUploadLicKey, false, "Loading License Key");
            openFileDialog1.Title = "Get Renlevex Crypto License Key File";
            var cts = new System.Threading.CancellationTokenSource();
            string passwordStr = TPasswordPrompt.Show("Please enter your password to access the user vault:");

            string usersFolder = TBridaVioLicenseManager.mGetCryptoLicenseVault();
            
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                
                string filetobcopy = System.IO.Path.Combine(usersFolder, System.IO.Path.GetFileName(openFileDialog1.FileName));

                // An existing vault file with the same name is kept, not overwritten.
                if (!System.IO.File.Exists(filetobcopy))
                {
                    System.IO.File.Copy(openFileDialog1.FileName, filetobcopy);
                }
                // Blocks the UI thread on the license check; the token source is never cancelled
                // here.
                var result = licenseManager.mCheckLocalLicense(passwordStr, usersFolder, cts.Token, false).Result;
                // Item2 is the validity flag; only a valid license triggers mCleanAllLicenses with
                // the copied file.
                if (result.Item2)
                {
                    licenseManager.mCleanAllLicenses(filetobcopy);
                    mUpdateStatus(btnUploadLicKey, true, "Loading License Key loaded successfully");
                    MeldaNo.UI.MessageBox.Show("License loaded successfully... close and reopen your application", "License Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    mUpdateStatus(btnUploadLicKey, true, "Loading License Key failed ~ invalid license deteded");
                    MeldaNo.UI.MessageBox.Show("Invalid License detected...", "License Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else mUpdateStatus(btnUploadLicKey, true, "Loading License Key cancel");
        }

        /// <summary>
        /// Reads MachineId and UserEmail from the current LicenseInfo, so a null user or
        /// LicenseInfo throws here.
        /// </summary>
        private void btnGetLicKey_Click(object sender, EventArgs e)
        {
            mUpdateStatus(btnGetLicKey, false, "Get License Key");


            var cts = new System.Threading.CancellationTokenSource();
            string passwordStr = TPasswordPrompt.Show("Please enter your password to access the user vault:");

            string usersFolder = TBridaVioLicenseManager.mGetCryptoLicenseVault();

            var result = licenseManager.mCheckLicenseEmailAndValidate(passwordStr,usersFolder, licenseManager.BridaVioUser.LicenseInfo.MachineId,
                    licenseManager.BridaVioUser.LicenseInfo.UserEmail, cts.Token, false).Result;
            // Three outcomes in priority order: a license was found; otherwise an active license
            // that is reported as invalid; otherwise nothing found. The button is re-enabled in
            // each case.
            if (result.isValid)
            {
                mUpdateStatus(btnGetLicKey, true, "Loading License Key successfully");
                MeldaNo.UI.MessageBox.Show("License Manager", "License loaded successfully... close and reopen your application", MessageBoxButtons.OK, MessageBoxIcon.Error);
               
            }
            else if (result.found)
            {
                mUpdateStatus(btnGetLicKey, true, $"Loading License Key failed ~ invalid license");
                MeldaNo.UI.MessageBox.Show("License Manager", "Invalid License detected...", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                mUpdateStatus(btnGetLicKey, true, $"Loading License Key failed ~ No license found...");
                MeldaNo.UI.MessageBox.Show("License Manager", "No License found...", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only colours change, never Enabled. True highlights start in green and stop in red with
        /// the other actions grey; false gives every button the dark background with white text.
        /// </summary>
        private void mMenuBotton(bool vEnable)
        {
            if (vEnable)
            {
                btnStart.BackColor = System.Drawing.Color.FromArgb(0, 192, 0);
                btnStop.BackColor = System.Drawing.Color.Red;

                btnBuyNow.BackColor = System.Drawing.Color.Gray;
                btnSell.BackColor = System.Drawing.Color.Gray;
                btnSimulateBackTesting.BackColor = System.Drawing.Color.Gray;
                btnFullSimul.BackColor = System.Drawing.Color.Gray;
            }
            if (!vEnable)
            {
                btnStart.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
                btnStart.ForeColor = System.Drawing.Color.White;

                btnStop.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
                btnStop.ForeColor = System.Drawing.Color.White;

                btnBuyNow.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
                btnSell.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
                btnSimulateBackTesting.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
                btnFullSimul.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);

                btnBuyNow.ForeColor = System.Drawing.Color.White;
                btnBuyNow.ForeColor = System.Drawing.Color.White;
                btnSell.ForeColor = System.Drawing.Color.White;
                btnSimulateBackTesting.ForeColor = System.Drawing.Color.White;
                btnFullSimul.ForeColor = System.Drawing.Color.White;


            }

        }
        /// <summary>
        /// When enabling with a valid license, restarts the bot only if the persisted state says it
        /// was running; only the status field of the loaded tuple is used. LicenseInfo is read
        /// without a null check, so it must be set whenever the user is. The button colours are
        /// always applied at the end.
        /// </summary>
        private void mStopAndDissableService(bool vEnable)
        {
            if (vEnable)
            {
                if (licenseManager.BridaVioUser != null && licenseManager.BridaVioUser.LicenseInfo.ValidLicense)
                {

                    bool _isRunning = false;

                    DateTime _lastclosingtime = DateTime.UtcNow.Date;
                    (bool status, string symbol, decimal balanceingusd, int maxtradeperday, decimal investment, DateTime binanceretentiondate, decimal iniprice, decimal, string, string) result = TBotStateManager.mLoadRunningState();
                    _isRunning = result.status;

                    if (_isRunning)
                    {
                        mStartBot();
                    }
                }

            }
            mMenuBotton(vEnable);
        }
        private void button5_Click(object sender, EventArgs e)
        {

        }

        private void button1_Click_1(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Fetches a fresh price from the exchange before the helper prompts for the amount and
        /// places the buy. A null price makes .Value throw.
        /// </summary>
        private async void btnBuyNow_ClickAsync(object sender, EventArgs e)
        {
            mUpdateStatus(btnBuyNow, false, "Buying advoc crypto ");
            if (mCheckIfLicenseCanRun())
            {
                var symbol = txtCurrentSymbol.Text;
                 var price = (await _botCtrl.mCheckPrice(symbol)).Value;
                
                var (success, usdtSpent, coinBought) =
                    await TBuySellAdHocHelper.mAdhocPromptAndBuyAsync(_botCtrl, this, symbol, price);

                if (success)
                {
                    MeldaNo.UI.MessageBox.Show( this,
                        $"Bought {coinBought:F8} {symbol} (~${usdtSpent:F2})",
                        "Adhoc Buy");
                    mUpdateStatus(btnBuyNow, true, "Buying advoc crypto successf");
                }
                else
                {
                    mUpdateStatus(btnBuyNow, true, "Buying advoc crypto failed");
                    MeldaNo.UI.MessageBox.Show(this,
                        $"Failed Buy {coinBought:F8} {symbol} (~${usdtSpent:F2})",
                        "Adhoc Buy", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Uses the tracker's last recorded price rather than a fresh quote, so the prompt reflects
        /// whatever PriceTracker last saw.
        /// </summary>
        private async void btnSell_Click(object sender, EventArgs e)
        {
            mUpdateStatus(btnBuyNow, false, "Selling advoc crypto ");
            if (mCheckIfLicenseCanRun())
            {
                var symbol = txtCurrentSymbol.Text;
                var price = _botCtrl.PriceTracker.GetCurrentPrice();

                var (success, usdtReceived, notionalUsd) =
                    await TBuySellAdHocHelper.mAdhocPromptAndSellByNotionalAsync(_botCtrl, this, symbol, price);

                if (success)
                {
                    mUpdateStatus(btnBuyNow, true, "Selling advoc crypto successfully");
                    MeldaNo.UI.MessageBox.Show( this,
                        $"Sold {notionalUsd:F8} BTC (~${usdtReceived:F2})",
                        "Adhoc Sell");
                }
                else
                {
                    mUpdateStatus(btnBuyNow, true, "Selling advoc crypto failed");
                    MeldaNo.UI.MessageBox.Show( this,
                        $"Failed Sell {notionalUsd:F8} {symbol} (~${usdtReceived:F2})",
                        "Adhoc Sell", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// A null result means the dialog was cancelled.
        /// </summary>
        private void btnInvite_Click(object sender, EventArgs e)
        {
            TInviteInfo _info = TInviteDialog.Prompt(this);

            if (_info != null)
            {
                try
                {
                    mUpdateStatus(btnInvite, false, "Sending Invite Email to friend");
                    // The send runs synchronously, so a mail failure reaches the catch below.
                    licenseManager.mSendInviteEmail(_info.Email, _info.FirstName, _info.ReferralName, true);
                    mUpdateStatus(btnInvite, true, "Invitation Sent successfully");
                    MeldaNo.UI.MessageBox.Show("Invitation sent successfully", "License Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    mUpdateStatus(btnInvite, true, "Invitation failed ~ error sending the invitation");
                    MeldaNo.UI.MessageBox.Show("Error sending the Invitation " + ex.Message, "License Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Applies the form values to _botCtrl and persists them with the service's enabled state
        /// and the symbol.
        /// </summary>
        private void btnSaveConfig_Click(object sender, EventArgs e)
        {
            try
            {
                mUpdateStatus(btnSaveConfig, false, "Saving config file ");
                decimal _maxcash = 0;
                decimal _volallowruntime = 0;
                decimal _costperplatform = 0;

                // Bad text gives 0 instead of failing, and the threshold is applied before the
                // Parse calls below, so it stays set even when they throw.
                decimal.TryParse(txtVolatilityThreshold.Text, out _volallowruntime);
                _botCtrl.VolatilityThreshold = _volallowruntime;

                decimal _positionSizeUSD = decimal.Parse(txtPositionSizeUSD.Text);
                _maxcash = decimal.Parse(txtMaxCashInvest.Text);

                _botCtrl.mSetPositionSizeUSD(_positionSizeUSD);
                _botCtrl.MaxCashInvestment = _maxcash;
                _botCtrl.VolatilityThreshold = _volallowruntime;
                // _costperplatform is never read from the form, so each save sets the platform
                // cost to 0.
                _botCtrl.CryptoPlatformCost = _costperplatform;

                _botCtrl.MaxAllowTradesPerDay = (int)nMaxTradePerDay.Value;
                _botCtrl.BuyThreshold = nupBuyThreshold.Value;
                _botCtrl.SellThreshold = nupSellThreshold.Value;

                // tmService.Enabled is stored as the running flag, together with the current
                // symbol.
                _botCtrl.mSaveRunningState(tmService.Enabled, txtCurrentSymbol.Text);
                mUpdateStatus(btnSaveConfig, true, "Saving config file sucessfully");
                MeldaNo.UI.MessageBox.Show("Information Save Successfully", "License Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                mUpdateStatus(btnSaveConfig, true, "Saving config failed ~" + ex.Message);
                MeldaNo.UI.MessageBox.Show("Error Saving configuration " + ex.Message, "License Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        private void chkStats_FromBotOnly2_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void toolStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        private async void btnDelTradesFail_Click(object sender, EventArgs e)
        {
        }

        private void pnlTriggerHeader_Paint(object sender, PaintEventArgs e)
        {

        }

        private void btnQuickStart_Click(object sender, EventArgs e)
        {
            // The using block disposes the modal quick-start form once it closes.
            using (TQuickStartForm strt = new TQuickStartForm(licenseManager))
            {
                strt.ShowDialog(this);
            }
        }

        private void btnDefTrig_Click(object sender, EventArgs e)
        {
            if (mCheckIfLicenseCanRun())
            {
                // The user must confirm before the current triggers are overwritten.
                if (MeldaNo.UI.MessageBox.Show("System", "Are you sure to load default triggers, current trigger will be override", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    _botCtrl.mInitDefaultTriggers();
                    // Reuses the load-triggers handler to refresh the display after the defaults
                    // replace the current triggers.
                    btnLoadTriggers_Click(sender, e);
                    MeldaNo.UI.MessageBox.Show("load default triggers completed");
                }
            }

        }
        /// <summary>
        /// Copies the file into the directory of destination; the file name in destination is
        /// ignored. With createFolder, a yyyyMMdd subfolder based on local time is added and
        /// created, so "x\trades.json" to "bk\y" lands in "bk\&lt;yyyyMMdd&gt;\trades.json". A
        /// missing source still returns true; only an exception returns false.
        /// </summary>
        private bool mCopyifExists(string filename, string destination, bool createFolder = true)
        {
            try
            {
                if (System.IO.File.Exists(filename))
                {
                    string _foldercheck = System.DateTime.Now.ToString("yyyyMMdd");
                    string _destfile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(destination), System.IO.Path.GetFileName(filename));
                    if (createFolder)
                    {
                        _destfile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(destination), _foldercheck, System.IO.Path.GetFileName(filename));
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_destfile));
                    }

                    System.IO.File.Copy(filename, _destfile, true);

                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
