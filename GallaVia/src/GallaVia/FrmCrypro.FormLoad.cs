/*
 * Drives the main trading window. On first show it builds the bot controller from the license
 * manager and reloads saved settings. It then fills charts, order and trade grids, statistics and
 * futures positions, awaiting each load in turn on the UI thread. Most loaders return early when
 * _botCtrl is null, so if the controller cannot be built the window stays open with empty views.
 * The back-test routine sweeps buy/sell thresholds over one set of hourly klines, saving and
 * restoring DCA/sell levels and controller settings around each run. Other handlers put advisory
 * results, Monte Carlo results and rolling price windows into labels and charts.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Interfaces.Clients.SpotApi;
using Binance.Net.Objects.Options;
using BridaVioNetLibrary;
using MeldaNo.Logger;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using static GallaVia.TBinanceService;
using static GallaVia.TFuturesTradeTracker;


namespace GallaVia
{
    public partial class FrmCrypro : Form
    {

        /// <summary>
        /// Plots a Monte Carlo result on chartSim and fills the summary labels. The whole update
        /// goes through Invoke, so controls are touched on the UI thread even when a worker calls
        /// this.
        /// </summary>
        async Task mUpdateSimResults(TMonteCarloResult vResult)
        {
            // Captured by the lambda below, so it carries the running total across the loop
            // iterations.
            double cumulative = 0;

            Invoke(new MethodInvoker(() => {


                // Reads DayilyProfits[0] to DayilyProfits[TotalSimulatedDays-1], so the list must
                // hold at least TotalSimulatedDays entries. X values start at 1, not 0.
                for (int i = 0; i < vResult.TotalSimulatedDays; i++)
                {
                    // Each daily profit is a fraction shown as a percent. For example, days of
                    // 0.012 and -0.005 plot 1.2 and -0.5 on Series[0], and the running total on
                    // Series[1] goes 1.2, then 0.7.
                    double dPcnt = (double)vResult.DayilyProfits[i] * 100;
                    cumulative += dPcnt;
                    chartSim.Series[0].Points.AddXY(i + 1, dPcnt);
                    chartSim.Series[1].Points.AddXY(i + 1, cumulative);
                }

                chartSim.Titles[0].Text = $"Monte Carlo Simulation of Micro Trading Strategy";
                lblSimSimDays.Text = $"Days: {vResult.TotalSimulatedDays}, ";
                // The shares use double division, so a TotalSimulatedDays of zero prints NaN
                // instead of throwing. For example, 18 profitable days out of 30 shows 60.00%.
                lblSimProfitDays.Text = $"Profitable Days: {vResult.ProfitableDays} ({(double)vResult.ProfitableDays * 100 / vResult.TotalSimulatedDays:F2}%)";
                lblSimLosingDays.Text = $"Losing Days: {vResult.LossDays} ({(double)vResult.LossDays * 100 / vResult.TotalSimulatedDays:F2}%), ";
                lblSimAvgDailyProfit.Text = $"Average Daily Profit: {vResult.AvgDailyProfit:F4}%, ";
                lblSimMaxDraw.Text = $"Max Drawdown: {vResult.MaxDrawDown:F4}%";
                lblSimTradeOutcome.Text = $"Trade Outcome: " + vResult.ResultOutCome;

            }));


        }

        /// <summary>
        /// Each level series holds two equal points, so it draws as a flat horizontal line. The
        /// current-price and next-buy series are emptied and given one point on every call.
        /// </summary>
        public void mUpdateStrategyData(double lowPrice, double highPrice, double avgPrice, double currentPrice, double nextBuy)
        {

            lowPriceSeries[0] = lowPrice;
            lowPriceSeries[1] = lowPrice;
            highPriceSeries[0] = highPrice;
            highPriceSeries[1] = highPrice;
            avgPriceSeries[0] = avgPrice;
            avgPriceSeries[1] = avgPrice;
            // The plotted current price sits 5 above the input and the next-buy point sits 5 below
            // it. For example, currentPrice 100 plots at 105, and nextBuy 90 plots at 85.
            double dCurrent = currentPrice + 5;

            currentPriceSeries.Clear();
            currentPriceSeries.Add(dCurrent);
            double dNext = nextBuy - 5;
            nextBuySeries.Clear();
            nextBuySeries.Add(dNext);
        }

        /// <summary>
        /// Keeps rolling windows of the last 50 prices and volatility readings. Both lists grow
        /// together, so when the 51st value arrives the oldest of each is dropped and both stay at
        /// 50.
        /// </summary>
        async void mUpdatePriceChart(decimal vPrice, decimal vBuying, decimal vSelling)
        {

            PriceValues.Add((double)vPrice);
            VolatilValues.Add((double)_botCtrl.PriceTracker.GetVolatility());

            if (PriceValues.Count > 50)
            {
                PriceValues.RemoveAt(0);
            }
            if (VolatilValues.Count > 50)
            {
                VolatilValues.RemoveAt(0);
            }




        }

        private async void Form1_Shown(object sender, EventArgs e)
        {
            // The startup sequence runs only while _form_shown is false, and the flag is set only
            // at the very end of the block.
            if (!_form_shown)
            {

                currentVersion = GetCurrentVersionFromAssembly();
                Text = "Renlevex CryptoFutures (" + currentVersion + ")";

                await btnCheckUpdate_Click(sender, e);

                // licenseManager must be set up here, because the controller is built from it on
                // the next step.
                mInitCryptoLicenseManager(true);


                try
                {
                    // If construction throws, the catch below logs the error and shows it. The
                    // later steps then rely on their own null checks of _botCtrl.
                    _botCtrl = new TBotController(licenseManager);

                    if (_botCtrl != null)
                    {
                        TLogger.mLog("Controler initialize");
                        // Loading the configuration again once the controller exists lets the
                        // _botCtrl branches inside mLoadConfiguration pass the saved limits,
                        // thresholds, key and email to it.
                        mLoadConfiguration();

                        // This depends on mLoadConfiguration running first, because that call
                        // fills txtCurrentSymbol.
                        _botCtrl.mSaveRunningState(false, txtCurrentSymbol.Text);

                        _botCtrl.mTest();

                        // The advisory and live PnL services are both built on the same controller
                        // instance.
                        _advisorService = new TAdvisoryService(_botCtrl);

                        _pnlService = new TFuturesLivePnlService(_botCtrl);

                    }
                }
                catch (Exception ex)
                {

                    TLogger.mLog(ex.Message);
                    MeldaNo.UI.MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                }

                if (_botCtrl != null)
                {

                    TLogger.mLog("Initiating Load Levels settings");
                    mLoadAllLevels();
                }



                TLogger.mLog("Initiating Trade settings");


                TLogger.mLog("Initiating Dashboard settings");
                await mUpdateDashboard();

                TLogger.mLog("Initiating Futures Analytics Charts");
                mInitializeFuturesAnalyticsCharts();



                TLogger.mLog("Initiating Strategy settings");
                mInitializeStrategyChart();

                TLogger.mLog("Initiating Grid settings");
                mInitializeTradeFlowGrid();
                mInitializeOrdersGrid();

                TLogger.mLog("Initiating Simulator settings");
                mInitSimulator();

                TLogger.mLog("Initiating Load Order/Trades");
                // The grids were set up above, before orders and trade history are loaded into
                // them.
                await mLoadOrdersToGrid();

                await mLoadTradeHistoryToGrid();


                TLogger.mLog("Initiating Load Stats");
                await mLoadStats();

                TLogger.mLog("Stats Loaded successfully");

                mVersionSummary();



                // False when no user is loaded. The value is later used to enable or stop the
                // service.
                bool _enable = licenseManager.BridaVioUser?.LicenseInfo.ValidLicense ?? false;

                try
                {
                    // If the balance text cannot be parsed, or the value falls outside the
                    // control's Minimum..Maximum range, the catch sets the control to 100.
                    nupBtcTrade.Value = decimal.Parse(txtUSDTBal.Text);
                }
                catch (Exception)
                {
                    nupBtcTrade.Value = 100;
                }

                

                TAdvisorySignalTracker.mLoadFromDisk(true);

                if (_botCtrl != null)
                {
                    // The file path is built from the application's base directory, not from the
                    // working directory.
                    string _positionsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");

                    try
                    {
                        TLogger.mLog("[Startup] Loading futures position history from disk.");
                        // A failed load is only logged. Startup then goes on with whatever the
                        // tracker already holds.
                        _botCtrl.FuturesTracker.LoadPositionsFromFile(_positionsFile);
                        TLogger.mLog("[Startup] Futures history loaded. " + $"Records={(_botCtrl.FuturesTracker.Positions?.Count ?? 0)}");
                    }
                    catch (Exception ex)
                    {
                        TLogger.mLog("[Startup] Failed loading futures history: " + ex?.ToString());
                    }

                    // The positions loaded from disk are shown first. After the exchange sync
                    // below, the view is loaded again, so the grid ends up matching the exchange
                    // state.
                    await mLoadFutTradesDetails();

                    // Appended to the summary text that mLoadConfiguration set, so the mode shows
                    // after the trading start date.
                    if (await _botCtrl.mIsHedgeMode())
                    {
                        lblTradeSummary.Text += " Trade Mode :Hedge";
                    }
                    else
                    {
                        lblTradeSummary.Text += " Trade Mode :One Way";
                    }

                    await _botCtrl.SyncFuturesPositionsFromExchangeAsync(txtCurrentSymbol.Text);
                    await mLoadFutTradesDetails();

                    if (_enable)
                    { 
                        TLogger.mLog("License Subscription type " + licenseManager.BridaVioUser.LicenseInfo.Subscription);
                    }
                }


                // Runs whether or not the controller exists, and is passed the license validity
                // found above.
                mStopAndDissableService(_enable);

                if (_isNewLicense)
                {
                    mNewLicenseCheckRaised(licenseManager.BridaVioUser?.LicenseInfo);
                }

                _form_shown = true;
            }

        }

        /// <summary>
        /// Builds the extended trade statistics for the current symbol. The bot-only checkbox
        /// decides whether only bot trades count.
        /// </summary>
        async Task mLoadStats()
        {

            if (_botCtrl == null)
            {
                return;
            }
            await _botCtrl.Trades.mGetTradeStatsExtended(txtCurrentSymbol.Text, _botCtrl, chkStatsFromBotOnly.Checked);

        }


        async Task mAddOrderRow(TBinanceOrders record)
        {

            record.Status.Status.ToString();
            _ = Resource1.botbuytrade;
            _ = Resource1.botselltrade;
            _ = Resource1.bottrade;
        }

        async Task mAddTradeRow(TTradeFlow record)
        {

            var action = record.Action;

            var b1 = Resource1.botbuytrade;
            var b2 = Resource1.botselltrade;
            var b3 = Resource1.bottrade;

            if (record.Action == "Buy" || record.Action == "Sell" || record.Action == "Trade")
            {

            }

        }




        /// <summary>
        /// Packs the separate trade fields into a TTradeFlow and hands it to the record overload.
        /// </summary>
        async Task mAddTradeRow(long vOrderId,
            bool vTradeByBot,
            string vStatus,
            DateTime vDate,
            string Action,
            string vSourceAsset,
            string vTargetAsset,
            decimal vQuantity,
            decimal vPricePerUnit,
            decimal vTotalValue,
            decimal vFee,
            string vFeeAsset,
            bool vPendingFee,
            decimal vCumulativeInvested)
        {

            TTradeFlow record = new TTradeFlow();
            record.OrderId = vOrderId;
            record.TradeByBot = vTradeByBot;
            record.Status = vStatus;
            record.FeeAsset = vFeeAsset;
            record.PendingFee = vPendingFee;

            record.Action = Action;
            record.Date = vDate;
            record.SourceAsset = vSourceAsset;
            record.TargetAsset = vTargetAsset;
            record.Quantity = vQuantity;
            record.PricePerUnit = vPricePerUnit;
            record.TotalValue = vTotalValue;
            record.Fee = vFee;
            record.CumulativeInvested = vCumulativeInvested;

            await mAddTradeRow(record);

        }

        async Task mLoadOrdersToGrid()
        {
            if (_botCtrl == null)
            {
                return;
            }
            List<TBinanceOrders> _orders = await _botCtrl.mGetOrders(txtCurrentSymbol.Text);
            foreach (TBinanceOrders _record in _orders)
            {
                await mAddOrderRow(_record);
            }

        }

        /// <summary>
        /// Always asks for bot-only trades, for both the rows and the statistics, whatever the
        /// checkbox says.
        /// </summary>
        async Task mLoadTradeBotOnlyToGrid()
        {
            if (_botCtrl == null)
            {
                return;
            }

            IEnumerable<TTradeFlow> _trades = _botCtrl.Trades.mGetAllTrades(true);

            foreach (TTradeFlow _record in _trades)
            {
                await mAddTradeRow(_record);
            }

            await _botCtrl.Trades.mGetTradeStatsExtended(txtCurrentSymbol.Text, _botCtrl, vBotOnly: true);
        }


        /// <summary>
        /// Fetches the exchange trade history for the current symbol and merges it into Trades
        /// using the bot-only filter. It then walks every trade, adding rows and, if needed,
        /// seeding the price tracker.
        /// </summary>
        async Task mLoadTradeHistoryToGrid()
        {

            TLogger.mLog("Loading TradeHistory");

            if (_botCtrl == null)
            {
                return;
            }


            List<TBinanceTrade> _history = await _botCtrl.mGetTraceHistoryAsync(txtCurrentSymbol.Text);

            TLogger.mLog("Loading Trade fromBinance ");
            _botCtrl.Trades.mLoadFromBinance(_history, chkStatsFromBotOnly.Checked);


            TLogger.mLog("Loading All trades");
            IEnumerable<TTradeFlow> trades = _botCtrl.Trades.mGetAllTrades(chkStatsFromBotOnly.Checked);


            TLogger.mLog($"Loading All trades {trades.Count()}");

            // Acts as a latch. Once the price history is found empty at any record, the flag stays
            // true for all later records, even after AddPrice makes the history non-empty. This
            // way the tracker is seeded from the rest of the trades in order.
            bool _newHistory = false;
            foreach (TTradeFlow _record in trades)
            {
                await mAddTradeRow(_record);

                if (_botCtrl.PriceTracker.GetPriceHistoryAll().Count() == 0)
                {
                    _newHistory = true;
                }

                if (_newHistory)
                {
                    // Every record adds its price. Buy and sell events are added only for the
                    // exact strings "Buy" and "Sell", so an action such as "Trade" adds a price
                    // only.
                    _botCtrl.PriceTracker.AddPrice(_record.PricePerUnit);

                    if (_record.Action == "Buy")
                    {
                        _botCtrl.PriceTracker.mAddBuyEvent(_record.PricePerUnit, _record.Quantity);
                    }
                    else if (_record.Action == "Sell")
                    {
                        _botCtrl.PriceTracker.mAddSellEvent(_record.PricePerUnit, _record.Quantity);
                    }

                }
            }

            await _botCtrl.Trades.mGetTradeStatsExtended(txtCurrentSymbol.Text, _botCtrl, vBotOnly: chkStatsFromBotOnly.Checked);

        }



        /// <summary>
        /// Scales only the direct children that are Panels; each of those Panels scales its own
        /// child controls. Controls of any other type in the container are left unchanged.
        /// </summary>
        void ScaleLabelFonts(Control container, float scaleFactor)
        {
            foreach (Control ctrl in container.Controls)
            {

                if (ctrl is Panel panel)
                {
                    panel.Scale(scaleFactor);
                }
            }
        }

        /// <summary>
        /// Reads the saved running state. The eighth element, rest2, is the nested tuple rest, and
        /// its Item2 holds the saved key.
        /// </summary>
        private string mLoadLicenseKey()
        {

            DateTime _tradeUntilOld = DateTime.UtcNow.Date;
            string _keybackup = string.Empty;
            string _email = string.Empty;

            var (autoresume, symbol, positionusd, maxtrades, maxusdbalance, tradingstartdate, buythreshold, sellthreshold, keybackup, email) = TBotStateManager.mLoadRunningState();

            _keybackup = keybackup;
            return _keybackup;
        }

        private void mLoadConfiguration()
        {

            bool _autoresume = false;
            string _symbol = "";
            decimal _positionusd = 0;
            int _maxtrades = 0;
            decimal _maxusdbalance = 5000;
            DateTime _tradingstartdate = DateTime.UtcNow.Date;

            decimal _buythreshold = 64;
            decimal _sellthreshold = 61;
            string _keybackup = string.Empty;
            string _email = string.Empty;

            var (autoresume, symbol, positionusd, maxtrades, maxusdbalance, tradingstartdate, buythreshold, sellthreshold, keybackup, email) = TBotStateManager.mLoadRunningState();

            _autoresume = autoresume;
            _symbol = symbol;
            _positionusd = positionusd;
            _maxtrades = maxtrades;
            _maxusdbalance = maxusdbalance;
            _tradingstartdate = tradingstartdate;
            _buythreshold = buythreshold;
            _sellthreshold = sellthreshold;
            _keybackup = keybackup;
            _email = email;


            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);


            // An empty or null saved symbol falls back to BTCUSDT.
            txtCurrentSymbol.Text = string.IsNullOrEmpty(_symbol) ? "BTCUSDT" : _symbol;

            // A NumericUpDown throws ArgumentOutOfRangeException if the value lies outside its
            // Minimum..Maximum range. The same rule applies to the threshold controls below.
            nMaxTradePerDay.Value = _maxtrades;

            // The saved values reach the controller only when it already exists. Otherwise only
            // the form controls are filled.
            if (_botCtrl != null)
            {
                _botCtrl.mSetPositionSizeUSD(_positionusd);
                _botCtrl.MaxAllowTradesPerDay = _maxtrades;
                _botCtrl.MaxCashInvestment = _maxusdbalance;
                _botCtrl.TradingStartDate = _tradingstartdate;
                _botCtrl.SellThreshold = _sellthreshold;
                _botCtrl.BuyThreshold = _buythreshold;
                _botCtrl.LicenseyKey = _keybackup;
                _botCtrl.EmailAdvisory = _email;
            }

            lboxLogs.ForeColor = System.Drawing.Color.White;

            // Registers a global LiveCharts mapper, so any series of TTradePoint plots its X and Y
            // properties. The registration must happen before such series are drawn.
            Charting.For<TTradePoint>(Mappers.Xy<TTradePoint>()
            .X(p => p.X)
            .Y(p => p.Y)
            );

            // With auto-resume saved, the bot starts at once during configuration loading.
            // Otherwise the service status is shown as stopped.
            if (_autoresume)
            {
                mStartBot();
                mShowAutoResumeNotification();
            }
            else
            {
                mServiceStatus(false);
            }


            nupBuyThreshold.Value = _buythreshold;
            nupSellThreshold.Value = _sellthreshold;


            // N10 keeps ten decimals with group separators. For example, 5000 shows as
            // 5,000.0000000000 under an en-US culture. The back-test reads these boxes again with
            // decimal.Parse, which accepts group separators.
            txtPositionSizeUSD.Text = _positionusd.ToString("N10");
            txtMaxCashInvest.Text = _maxusdbalance.ToString("N10");

            lblTradeSummary.Text = "TRADE SUMMARY [ Trading Date from :" + _tradingstartdate.ToString() + "]";

            if (_botCtrl != null)
            {

                _botCtrl.mSetPositionSizeUSD(_positionusd);
            }


        }

        private void Form1_Load(object sender, EventArgs e)
        {
            mLoadConfiguration();
        }

        /// <summary>
        /// Shows an advisory result in the futures labels, the details box, the trades grid and the
        /// price chart, then shows a modal notice. A null result does nothing.
        /// </summary>
        private void ShowAdvisoryResult(BridaVio.Advisory.TAdvisoryResult res)
        {
            if (res == null) return;
            // If this method might be called from a background thread, marshal to UI thread:
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the call and returns at once, without waiting for the UI
                // thread to finish it.
                this.BeginInvoke((Action)(() => this.ShowAdvisoryResult(res)));
                return;
            }



            lblFutureTrend.Text = res.Trend ?? "";


            lblFutureConfidence.Text = $"{res.Confidence}%";
            lblFutureRecommend.Text = "Signal: " + res.Recommendation;
            LblFutureRsi.Text = $"{res.Rsi:F1}";
            lblPnlFutureLBack.Text = string.Format("{0:F2}", res.Pnl);
            LblFutureAtr.Text = string.Format("{0:F2}", res.Atr);

            txtFutureRecDetails.Clear();
            foreach (var r in res.Rationale)
            {
                // Each rationale item in its own line with a bullet
                txtFutureRecDetails.AppendText("• " + r + Environment.NewLine);
            }

            // Any recommendation other than the exact text "NO TRADE" fills the level labels. For
            // example, stop 61234.56, amount 12.3456 and 1.23 percent show as "61,234.6 ~
            // 12.35(1.2%) " under an en-US culture.
            if (res.Recommendation != "NO TRADE")
            {
                txtFutureRecDetails.AppendText(Environment.NewLine);

                lblFutEntry.Text = $"{res.Entry:N1}";
                lblFutLoss.Text = $"{res.StopLoss:N1} ~ {res.StopLossAmount:N2}({res.SLPct:F1}%) ";
                lblFutTp1.Text = $"{res.TakeProfit1:N1} ~ {res.TakeProfit1Amount:N2}({res.TP1Pct:F1}%)";
                lblFutTp2.Text = $"{res.TakeProfit2:N1} ~ {res.TakeProfit2Amount:N2}({res.TP2Pct:F1}%)";
                lblFutSignal.Text = $"{res.Recommendation}";


                lblFutMaxBTC.Text = $"{res.BTCMaxTrade:N2}";
                lblFutBTCToTrade.Text = $"{res.BTCToTrade:N2}";





                txtFutureRecDetails.AppendText(
                   $"Entry: {res.Entry:N2}\r\nSL: {res.StopLoss:N2}\r\nTP1: {res.TakeProfit1:N2}\r\nTP2: {res.TakeProfit2:N2}"
                );


            }
            else
            {
                // Clears the level labels, so levels from an earlier signal do not stay on screen.
                lblFutEntry.Text = "";
                lblFutLoss.Text = "";
                lblFutTp1.Text = "";
                lblFutTp2.Text = "";
                lblFutSignal.Text = "";

            }


            // colorize by action
            switch (res.Recommendation)
            {
                case "LONG":
                    lblFutureRecommend.ForeColor = Color.LightGreen;
                    lblFutSignal.ForeColor = Color.LightGreen;
                    break;
                case "SHORT":
                    lblFutureRecommend.ForeColor = Color.OrangeRed;
                    lblFutSignal.ForeColor = Color.OrangeRed;
                    break;
                // Any other recommendation, including NO TRADE, turns both labels gray.
                default:
                    lblFutureRecommend.ForeColor = Color.Gray;
                    lblFutSignal.ForeColor = Color.Gray;
                    break;
            }

            // Once the labels are set, the grid and chart are filled from the candles the result
            // used. The message box then blocks until it is closed.
            LoadTradesIntoGrid(res);

            mUpdateFuturePriceChart(res.CandlesUsed, res);

            MeldaNo.UI.MessageBox.Show("Advisory service executed. See the recomendation section for more details.", "Advisory Service", MessageBoxButtons.OK, MessageBoxIcon.Information);

        }

        private void groupBox1_Enter(object sender, EventArgs e)
        {

        }

        private void lboAssets_DrawItem(object sender, DrawItemEventArgs e)
        {
            // An index of -1 reaches this handler when there is no item to draw.
            if (e.Index < 0) return;

            var item = lboAssets.Items[e.Index].ToString();
            // Items whose text contains "(Unknown value)" are drawn white, and all others
            // DeepSkyBlue.
            bool isUnknownBalance = item.Contains("(Unknown value)");

            e.DrawBackground(); // optional

            Brush textBrush = isUnknownBalance ? Brushes.White : Brushes.DeepSkyBlue;

            e.Graphics.DrawString(item, e.Font, textBrush, e.Bounds);
            e.DrawFocusRectangle(); // optional
        }

        private void lblStatus_Click(object sender, EventArgs e)
        {

        }

        private void pnlheadtopleft_Paint(object sender, PaintEventArgs e)
        {

        }

        private void chkLog_CheckStateChanged(object sender, EventArgs e)
        {
            // Only the Checked state shows the log panel. Unchecked and Indeterminate both
            // collapse it.
            splMainView.Panel2Collapsed = (!(chkLog.CheckState == CheckState.Checked));
        }

        private void pnlbotright_Paint(object sender, PaintEventArgs e)
        {

        }


        /// <summary>
        /// Returns true only when a debugger is attached to the current process.
        /// </summary>
        bool mIsDebugging()
        {
            return System.Diagnostics.Debugger.IsAttached;
        }
     
    

        /// <summary>
        /// Sweeps buy and sell threshold pairs over one fetched set of hourly klines and runs a
        /// simulated back-test for each pair. Around every run it saves the DCA/sell levels and
        /// restores them afterwards.
        /// </summary>
        async void btnFullRunBackTesting()
        {


            // In silent mode, the steps that export klines as CSV, save the results and restore
            // the position size and maximum cash are skipped; the trade file is set aside and put
            // back in both modes.
            bool _runsilence_mode = !mIsDebugging();

            if (mIsDebugging())
            {
                // The header is written once per sweep. Each pair adds one row at the end of its
                // run.
                File.AppendAllText("execution_thresholds.txt", $"buythreshold\tsellthreshold\trealizedPnl\tfinalPnl\trealizeProfit\tavgBuyPrice\tavgSellPrice\tTotalBuys\tTotalSells\r\n");
            }

            TLogger.mLog("Reading Binance Trades History for " + nupROIHistoryDays.Value.ToString() + " months - only 1,500 entries");
            // The box value counts days. For example, 30 gives -720, so the fetch starts 720 hours
            // back.
            int _hoursbefore = (int)((new decimal(-24)) * nupROIHistoryDays.Value);

            // Fetched once and reused for every pair, capped at 1,500 one-hour klines.
            List<IBinanceKline> _result = await _botCtrl.mGetHistoricalKlinesAsync(txtCurrentSymbol.Text, Binance.Net.Enums.KlineInterval.OneHour, DateTime.Now.AddHours(_hoursbefore), DateTime.UtcNow, 1500);

            // Buy thresholds go from 75 down to 24 and sell thresholds from 25 up to 99, which is
            // 52 × 75 = 3900 pairs in all.
            var _buyThresholdOld = _botCtrl.BuyThreshold;
            var _sellThresholdOld = _botCtrl.SellThreshold;
            for (int _buythreshold = 75; _buythreshold > 23; _buythreshold--)
            {

                for (int _sellthreshold = 25; _sellthreshold < 100; _sellthreshold++)
                {

                    if (_buythreshold > 21 || _sellthreshold >= 89)
                    {
                        _botCtrl.BuyThreshold = _buythreshold;
                        _botCtrl.SellThreshold = _sellthreshold;

                        // Saved before the text boxes overwrite them, so a non-silent run can put
                        // them back afterwards.
                        decimal _positionSizeUSD_Backup = _botCtrl.PositionSizeUSD;
                        decimal _maxcash_old = _botCtrl.MaxCashInvestment;


                        // decimal.Parse throws a FormatException on text it cannot parse, and that
                        // ends the sweep.
                        decimal _newPosition = decimal.Parse(txtPositionSizeUSD.Text);
                        decimal _maxusdbalance = decimal.Parse(txtMaxCashInvest.Text);


                        decimal _newThreshold;
                        // If the text fails to parse, TryParse leaves the value at 0, so the
                        // volatility threshold becomes 0.
                        decimal.TryParse(txtVolatilityThreshold.Text, out _newThreshold);

                        _botCtrl.VolatilityThreshold = _newThreshold;



                        _botCtrl.mSetPositionSizeUSD(_newPosition);
                        _botCtrl.MaxCashInvestment = _maxusdbalance;


                        TLogger.mLog("Backinpg up data before back-testing simulator");
                        TLogger.mLog("Backup DCA / Sell Strategy");
                        // Saves the current DCA and sell levels. They are restored after each run,
                        // so every pair starts from the same levels.
                        LevelStorage.mBackupDcaSell(_botCtrl.DcaSelldata);



                        TLogger.mLog("Backup Trades");
                        // Goes up by one for each pair, giving each run its own trade backup name
                        // and simulation file name.
                        _back_seq++;
                        string _backupfile = "tradesbackup-" + _back_seq.ToString();

                        mRenameFile(_botCtrl.Trades.DefaultTradeFile, _backupfile, false);
                        _botCtrl.Trades.mChangeToDefault();
                        // Runs in both modes, so every simulation starts from an empty trade list.
                        _botCtrl.Trades.mClearTrades();

                        TLogger.mLog("Saving Binance Trades History Klines for " + nupROIHistoryDays.Value.ToString() + " months - only 1,500 entries");

                        if (!_runsilence_mode)
                        {
                            _botCtrl.mExportKlinesToCsv(_result, $"binanceklines_months{nupROIHistoryDays.Value}.csv");
                        }
                        TLogger.mLog("Staring Back-Testing Simulator");


                        _tradersimfile = _tradersimfilenew + _back_seq.ToString();
                        TTradeFlowManager _simresult = await _botCtrl.SimulateBacktest(_result, txtCurrentSymbol.Text, 100, _tradersimfile);

                        MeldaNo.Logger.TLogger.mLog("Back-Testing Simulator completed successfully");
                        // Statistics come from the simulated trade set, not from the live trades,
                        // and cover all trades rather than bot trades only.
                        var _stats = await _simresult.mGetTradeStatsExtended(txtCurrentSymbol.Text, _botCtrl, false);

                        if (mIsDebugging())
                        {
                            File.AppendAllText("execution_thresholds.txt", $"{_buythreshold}\t{_sellthreshold}\t{_stats.RealizedPnL}\t{_stats.FinalPnL}\t{_stats.RealizedProfit}\t{_stats.AvgBuyPrice}\t{_stats.AvgSellPrice}\t{_stats.TotalBuys}\t{_stats.TotalSells}\r\n");

                        }

                        TLogger.mLog(_stats.ToString());
                        // Resets the price tracker, so the next pair does not inherit prices from
                        // this run.
                        _botCtrl.PriceTracker.Reset();

                        if (!_runsilence_mode)
                        {
                            _simresult.mSave(_tradersimfile);

                            _botCtrl.mSetPositionSizeUSD(_positionSizeUSD_Backup);
                            _botCtrl.MaxCashInvestment = _maxcash_old;
                            txtPositionSizeUSD.Text = _positionSizeUSD_Backup.ToString();
                            TLogger.mLog("Saving Back-Testing Results");

                            TLogger.mLog("Restoring DCA / Sell Strategy");
                        }



                        // Puts back the levels saved before this run, undoing whatever the
                        // simulation changed.
                        TDcaSellData _backup = LevelStorage.mRestoreBackupDcaSell();
                        _botCtrl.DCA.Levels = _backup.DcaLevels;
                        _botCtrl.DCA.LastHigh = _backup.LastHigh;


                        _botCtrl.SellService.LastLow = _backup.LastLow;
                        _botCtrl.SellService.Levels = _backup.SellLevels;


                        //restore file (silent mode keeps no backup copy)
                        mRenameFile(_backupfile, _botCtrl.Trades.DefaultTradeFile, !_runsilence_mode);


                        // Writes the restored levels to storage, so the stored copy matches the
                        // in-memory levels before the next pair starts.
                        LevelStorage.mSaveDcaSell(new TDcaSellData()
                        {
                            LastHigh = _botCtrl.DCA.LastHigh,
                            LastLow = _botCtrl.SellService.LastLow,
                            DcaLevels = _botCtrl.DCA.Levels,
                            SellLevels = _botCtrl.SellService.Levels
                        });

                    }

                }
            }



            _botCtrl.BuyThreshold = _buyThresholdOld;
            _botCtrl.SellThreshold = _sellThresholdOld;
            // The simulations left their trades in the live list; the restored file brings the
            // real history back.
            _botCtrl.Trades.mLoad();

            // Shown once, after every pair has run.
            MeldaNo.UI.MessageBox.Show("To visualize the Back-Testing Results. Go to the Trade Flow History Tab and click the Load Back-Testing");


        }



        /// <summary>
        /// Collects one-hour klines for the past vHours in batches of up to 1,500, adding each
        /// batch to the result in order.
        /// </summary>
        async Task<List<IBinanceKline>> GetHistoryKline(int vHours)
        {
            var allKlines = new List<IBinanceKline>();
            var startTime = DateTime.UtcNow.AddHours(vHours * -1);
            var endTime = DateTime.UtcNow;
            var limit = 1500;
            while (startTime < endTime)
            {
                var batch = await _botCtrl.mGetHistoricalKlinesAsync(txtCurrentSymbol.Text, KlineInterval.OneHour, startTime, endTime, limit);

                // A null or empty batch ends the paging, as does reaching the end time.
                if (batch == null || !batch.Any())
                    break;

                allKlines.AddRange(batch);

                // Ensure no overlap or gap: next start time is after last kline
                startTime = batch.Last().CloseTime.AddMilliseconds(1);

                // Optional: delay to avoid throttling
                await Task.Delay(200);
            }
            return allKlines;
        }
    }
}
