using System.Windows.Forms.DataVisualization.Charting;

namespace GallaVia
{
    public partial class FrmCrypro : System.Windows.Forms.Form
    {
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.Windows.Forms.GroupBox groupBox1;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmCrypro));
            System.Windows.Forms.Label label2;
            System.Windows.Forms.Label label1;
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea2 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend2 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.Series series2 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.Title title1 = new System.Windows.Forms.DataVisualization.Charting.Title();
            this.pnlDashboardCenter = new System.Windows.Forms.Panel();
            this.pnlDaysLef = new System.Windows.Forms.Panel();
            this.label30 = new System.Windows.Forms.Label();
            this.lblDaysLeft = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pnlTradeSummary = new System.Windows.Forms.Panel();
            this.pnlSummaryFutureFront = new System.Windows.Forms.Panel();
            this.chkStatsFromBotOnly = new System.Windows.Forms.CheckBox();
            this.panel7 = new System.Windows.Forms.Panel();
            this.lblFutNextShort2 = new System.Windows.Forms.Label();
            this.lblFutNextLong2 = new System.Windows.Forms.Label();
            this.label64 = new System.Windows.Forms.Label();
            this.panel8 = new System.Windows.Forms.Panel();
            this.lblFutClosePos2 = new System.Windows.Forms.Label();
            this.lblFutTotPos2 = new System.Windows.Forms.Label();
            this.lblFutOpenPos2 = new System.Windows.Forms.Label();
            this.panel9 = new System.Windows.Forms.Panel();
            this.lblFutRPnl2 = new System.Windows.Forms.Label();
            this.lblFutTotInvest2 = new System.Windows.Forms.Label();
            this.lblFutProfitPnl2 = new System.Windows.Forms.Label();
            this.panel10 = new System.Windows.Forms.Panel();
            this.lblFutUPnl2 = new System.Windows.Forms.Label();
            this.lblFutAvgEntryPrice2 = new System.Windows.Forms.Label();
            this.lblFutWinRate2 = new System.Windows.Forms.Label();
            this.lblLastShort2 = new System.Windows.Forms.Label();
            this.lblLastLong2 = new System.Windows.Forms.Label();
            this.panel11 = new System.Windows.Forms.Panel();
            this.label78 = new System.Windows.Forms.Label();
            this.lblFutShort2 = new System.Windows.Forms.Label();
            this.lblFutLong2 = new System.Windows.Forms.Label();
            this.pnlGraphFutFront = new System.Windows.Forms.Panel();
            this.lblTradeSummary = new System.Windows.Forms.Label();
            this.lboAssets = new System.Windows.Forms.ListBox();
            this.panel19 = new System.Windows.Forms.Panel();
            this.btnSaveConfig = new System.Windows.Forms.Button();
            this.label28 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.txtPositionSizeUSD = new System.Windows.Forms.TextBox();
            this.nupBuyThreshold = new System.Windows.Forms.NumericUpDown();
            this.label23 = new System.Windows.Forms.Label();
            this.nupSellThreshold = new System.Windows.Forms.NumericUpDown();
            this.nupROIHistoryDays = new System.Windows.Forms.NumericUpDown();
            this.label27 = new System.Windows.Forms.Label();
            this.nMaxTradePerDay = new System.Windows.Forms.NumericUpDown();
            this.txtMaxCashInvest = new System.Windows.Forms.TextBox();
            this.label14 = new System.Windows.Forms.Label();
            this.txtVolatilityThreshold = new System.Windows.Forms.TextBox();
            this.label24 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.txtCryptoPlatCost = new System.Windows.Forms.TextBox();
            this.pnlGraph2 = new System.Windows.Forms.Panel();
            this.btntradeinfo = new System.Windows.Forms.Button();
            this.chkLog = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtCurrentSymbol = new System.Windows.Forms.TextBox();
            this.btnUpdatePortfolio = new System.Windows.Forms.Button();
            this.label8 = new System.Windows.Forms.Label();
            this.btnVcardCsv = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.txtSymbolPrice = new System.Windows.Forms.TextBox();
            this.txtUnrealizedGain = new System.Windows.Forms.TextBox();
            this.txtUSDTBal = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.txtCumulativeROI = new System.Windows.Forms.TextBox();
            this.txtDailyRoi = new System.Windows.Forms.TextBox();
            this.txtSymbolHolding = new System.Windows.Forms.TextBox();
            this.pnlTop = new System.Windows.Forms.Panel();
            this.pnlMessage = new System.Windows.Forms.Panel();
            this.lblAutoResume = new System.Windows.Forms.Label();
            this.pnlSystemMgn = new System.Windows.Forms.Panel();
            this.gboxOper = new System.Windows.Forms.GroupBox();
            this.btnRestore = new System.Windows.Forms.Button();
            this.btnFullSimul = new System.Windows.Forms.Button();
            this.btnSell = new System.Windows.Forms.Button();
            this.btnBackup = new System.Windows.Forms.Button();
            this.btnSimulateBackTesting = new System.Windows.Forms.Button();
            this.btnBuyNow = new System.Windows.Forms.Button();
            this.gboxService = new System.Windows.Forms.GroupBox();
            this.btnStart = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.chkAutoRun = new System.Windows.Forms.CheckBox();
            this.btnStop = new System.Windows.Forms.Button();
            this.gboxUserInfo = new System.Windows.Forms.GroupBox();
            this.btnupdate = new System.Windows.Forms.Button();
            this.btnQuickStart = new System.Windows.Forms.Button();
            this.btnLogin = new System.Windows.Forms.Button();
            this.btnInvite = new System.Windows.Forms.Button();
            this.btnGetLicKey = new System.Windows.Forms.Button();
            this.btnUploadLicKey = new System.Windows.Forms.Button();
            this.pnlDcaStatus = new System.Windows.Forms.Panel();
            this.tbcSettings = new System.Windows.Forms.TabControl();
            this.tbpSetting = new System.Windows.Forms.TabPage();
            this.splMainView = new System.Windows.Forms.SplitContainer();
            this.pnlLogs = new System.Windows.Forms.Panel();
            this.lboxLogs = new System.Windows.Forms.ListBox();
            this.tbpTradeSimulator = new System.Windows.Forms.TabPage();
            this.pnlTradeSimulator = new System.Windows.Forms.Panel();
            this.pnlTradeSimulatorBottom = new System.Windows.Forms.Panel();
            this.splSim = new System.Windows.Forms.SplitContainer();
            this.pnlSimResultRpt = new System.Windows.Forms.Panel();
            this.lblSimTradeOutcome = new System.Windows.Forms.Label();
            this.lblSimMaxDraw = new System.Windows.Forms.Label();
            this.lblSimLosingDays = new System.Windows.Forms.Label();
            this.lblSimAvgDailyProfit = new System.Windows.Forms.Label();
            this.lblSimProfitDays = new System.Windows.Forms.Label();
            this.lblSimSimDays = new System.Windows.Forms.Label();
            this.panel14 = new System.Windows.Forms.Panel();
            this.label29 = new System.Windows.Forms.Label();
            this.panel12 = new System.Windows.Forms.Panel();
            this.chkSimResults = new System.Windows.Forms.CheckBox();
            this.txtSimFeePerTrade = new System.Windows.Forms.TextBox();
            this.txtSimWinRate = new System.Windows.Forms.TextBox();
            this.txtSimLossPerLoss = new System.Windows.Forms.TextBox();
            this.txtSimTradesPerDay = new System.Windows.Forms.TextBox();
            this.txtSimProfitPerWin = new System.Windows.Forms.TextBox();
            this.label22 = new System.Windows.Forms.Label();
            this.txtSimDaysToSim = new System.Windows.Forms.TextBox();
            this.label21 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.pnlSimSettTop = new System.Windows.Forms.Panel();
            this.label16 = new System.Windows.Forms.Label();
            this.chartSim = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.pnlTradeSimulatorTop = new System.Windows.Forms.Panel();
            this.button1 = new System.Windows.Forms.Button();
            this.btnResetSimulator = new System.Windows.Forms.Button();
            this.btnSimExec = new System.Windows.Forms.Button();
            this.tbpFuture = new System.Windows.Forms.TabPage();
            this.pnlFutureMain = new System.Windows.Forms.Panel();
            this.pnlFutureCenter = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.grbSignalRecom = new System.Windows.Forms.GroupBox();
            this.txtFutureRecDetails = new System.Windows.Forms.TextBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.lblFutureRecommend = new System.Windows.Forms.Label();
            this.label43 = new System.Windows.Forms.Label();
            this.grpTradeDetailsFuture = new System.Windows.Forms.GroupBox();
            this.pnlGridFuture = new System.Windows.Forms.Panel();
            this.dgrFuture = new System.Windows.Forms.DataGridView();
            this.grbDisclaimer = new System.Windows.Forms.GroupBox();
            this.txtdisclaimer = new System.Windows.Forms.TextBox();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.grbSignalGraph = new System.Windows.Forms.GroupBox();
            this.pnlFutureGraphPrice = new System.Windows.Forms.Panel();
            this.grpSummaryFuture = new System.Windows.Forms.GroupBox();
            this.label47 = new System.Windows.Forms.Label();
            this.lblFutTp2 = new System.Windows.Forms.Label();
            this.lblFutTp1 = new System.Windows.Forms.Label();
            this.lblFutSignal = new System.Windows.Forms.Label();
            this.lblFutLoss = new System.Windows.Forms.Label();
            this.lblFutEntry = new System.Windows.Forms.Label();
            this.label51 = new System.Windows.Forms.Label();
            this.label49 = new System.Windows.Forms.Label();
            this.label46 = new System.Windows.Forms.Label();
            this.label41 = new System.Windows.Forms.Label();
            this.label45 = new System.Windows.Forms.Label();
            this.label44 = new System.Windows.Forms.Label();
            this.label40 = new System.Windows.Forms.Label();
            this.lblPnlFutureLBack = new System.Windows.Forms.Label();
            this.LblFutureRsi = new System.Windows.Forms.Label();
            this.LblFutureAtr = new System.Windows.Forms.Label();
            this.lblFutureConfidence = new System.Windows.Forms.Label();
            this.label39 = new System.Windows.Forms.Label();
            this.lblFutureTrend = new System.Windows.Forms.Label();
            this.label38 = new System.Windows.Forms.Label();
            this.pnlFutureTop = new System.Windows.Forms.Panel();
            this.chkAdaptiveAllocation = new System.Windows.Forms.CheckBox();
            this.chkUseTP2 = new System.Windows.Forms.CheckBox();
            this.btnRebuildSignal = new System.Windows.Forms.Button();
            this.chkUseML = new System.Windows.Forms.CheckBox();
            this.btnBinDashboard = new System.Windows.Forms.Button();
            this.chkMicroFlipAllow = new System.Windows.Forms.CheckBox();
            this.chkSendReject = new System.Windows.Forms.CheckBox();
            this.chkFutAutoExec = new System.Windows.Forms.CheckBox();
            this.btnGenSummary = new System.Windows.Forms.Button();
            this.label58 = new System.Windows.Forms.Label();
            this.nupReportTime = new System.Windows.Forms.NumericUpDown();
            this.label57 = new System.Windows.Forms.Label();
            this.btnExecuteFuture = new System.Windows.Forms.Button();
            this.nupExpiryAge = new System.Windows.Forms.NumericUpDown();
            this.nupAdvisorInterval = new System.Windows.Forms.NumericUpDown();
            this.nupConfTh = new System.Windows.Forms.NumericUpDown();
            this.nupConfML = new System.Windows.Forms.NumericUpDown();
            this.nupBtcPercent = new System.Windows.Forms.NumericUpDown();
            this.nupBtcTrade = new System.Windows.Forms.NumericUpDown();
            this.nupLeverage = new System.Windows.Forms.NumericUpDown();
            this.cboFutureTF = new System.Windows.Forms.ComboBox();
            this.label53 = new System.Windows.Forms.Label();
            this.label55 = new System.Windows.Forms.Label();
            this.label56 = new System.Windows.Forms.Label();
            this.label52 = new System.Windows.Forms.Label();
            this.label50 = new System.Windows.Forms.Label();
            this.lblFutBTCToTrade = new System.Windows.Forms.Label();
            this.lblFutMaxBTC = new System.Windows.Forms.Label();
            this.label54 = new System.Windows.Forms.Label();
            this.label60 = new System.Windows.Forms.Label();
            this.label48 = new System.Windows.Forms.Label();
            this.label42 = new System.Windows.Forms.Label();
            this.btnFutureSchedule = new System.Windows.Forms.Button();
            this.btnFutureExport = new System.Windows.Forms.Button();
            this.btnMLReplay = new System.Windows.Forms.Button();
            this.btnMLEval = new System.Windows.Forms.Button();
            this.btnBuildML = new System.Windows.Forms.Button();
            this.btnFutureAnalisis = new System.Windows.Forms.Button();
            this.cboFutureModelType = new System.Windows.Forms.ComboBox();
            this.label36 = new System.Windows.Forms.Label();
            this.label35 = new System.Windows.Forms.Label();
            this.label34 = new System.Windows.Forms.Label();
            this.label33 = new System.Windows.Forms.Label();
            this.label37 = new System.Windows.Forms.Label();
            this.tbpFutureTrades = new System.Windows.Forms.TabPage();
            this.pnlfutureTrade = new System.Windows.Forms.Panel();
            this.pnlFutureTrades = new System.Windows.Forms.Panel();
            this.dgvFutureTrades = new System.Windows.Forms.DataGridView();
            this.pnlFutureTradeTop = new System.Windows.Forms.Panel();
            this.pnlFutSummary = new System.Windows.Forms.Panel();
            this.cboFilterFutGrid = new System.Windows.Forms.ComboBox();
            this.panel25 = new System.Windows.Forms.Panel();
            this.lblNextShort = new System.Windows.Forms.Label();
            this.lblNextLong = new System.Windows.Forms.Label();
            this.label59 = new System.Windows.Forms.Label();
            this.label75 = new System.Windows.Forms.Label();
            this.panel26 = new System.Windows.Forms.Panel();
            this.lblClosedPositions = new System.Windows.Forms.Label();
            this.lblTotalPositions = new System.Windows.Forms.Label();
            this.lblOpenPositions = new System.Windows.Forms.Label();
            this.panel27 = new System.Windows.Forms.Panel();
            this.lblRealizedFutPnl = new System.Windows.Forms.Label();
            this.lblTotalFutInvested = new System.Windows.Forms.Label();
            this.lblTotalFutPnl = new System.Windows.Forms.Label();
            this.panel28 = new System.Windows.Forms.Panel();
            this.lblUnRealizedPnLFut = new System.Windows.Forms.Label();
            this.LblAverageFutEntry = new System.Windows.Forms.Label();
            this.lblFutWinRate = new System.Windows.Forms.Label();
            this.lblLastShort = new System.Windows.Forms.Label();
            this.lblLastLong = new System.Windows.Forms.Label();
            this.panel29 = new System.Windows.Forms.Panel();
            this.label61 = new System.Windows.Forms.Label();
            this.LblTotalShorts = new System.Windows.Forms.Label();
            this.lblTotalLongs = new System.Windows.Forms.Label();
            this.btnFutSaveTrades = new System.Windows.Forms.Button();
            this.btnFutCancelOrders = new System.Windows.Forms.Button();
            this.btnFutExportTrade = new System.Windows.Forms.Button();
            this.btnLoadFutTrades = new System.Windows.Forms.Button();
            this.tbpFutAnalytics = new System.Windows.Forms.TabPage();
            this.pnlFutAnalyticsContainer = new System.Windows.Forms.Panel();
            this.panel21 = new System.Windows.Forms.Panel();
            this.cboPerfWindow = new System.Windows.Forms.ComboBox();
            this.lblPerformanceStatus = new System.Windows.Forms.Label();
            this.label62 = new System.Windows.Forms.Label();
            this.pnlFutureAnalytics = new System.Windows.Forms.Panel();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.tmService = new System.Windows.Forms.Timer(this.components);
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            groupBox1 = new System.Windows.Forms.GroupBox();
            label2 = new System.Windows.Forms.Label();
            label1 = new System.Windows.Forms.Label();
            groupBox1.SuspendLayout();
            this.pnlDashboardCenter.SuspendLayout();
            this.pnlDaysLef.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.pnlTradeSummary.SuspendLayout();
            this.pnlSummaryFutureFront.SuspendLayout();
            this.panel7.SuspendLayout();
            this.panel8.SuspendLayout();
            this.panel9.SuspendLayout();
            this.panel10.SuspendLayout();
            this.panel11.SuspendLayout();
            this.panel19.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nupBuyThreshold)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupSellThreshold)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupROIHistoryDays)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nMaxTradePerDay)).BeginInit();
            this.pnlTop.SuspendLayout();
            this.pnlMessage.SuspendLayout();
            this.pnlSystemMgn.SuspendLayout();
            this.gboxOper.SuspendLayout();
            this.gboxService.SuspendLayout();
            this.gboxUserInfo.SuspendLayout();
            this.pnlDcaStatus.SuspendLayout();
            this.tbcSettings.SuspendLayout();
            this.tbpSetting.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splMainView)).BeginInit();
            this.splMainView.Panel1.SuspendLayout();
            this.splMainView.Panel2.SuspendLayout();
            this.splMainView.SuspendLayout();
            this.pnlLogs.SuspendLayout();
            this.tbpTradeSimulator.SuspendLayout();
            this.pnlTradeSimulator.SuspendLayout();
            this.pnlTradeSimulatorBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splSim)).BeginInit();
            this.splSim.Panel1.SuspendLayout();
            this.splSim.Panel2.SuspendLayout();
            this.splSim.SuspendLayout();
            this.pnlSimResultRpt.SuspendLayout();
            this.panel14.SuspendLayout();
            this.panel12.SuspendLayout();
            this.pnlSimSettTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chartSim)).BeginInit();
            this.pnlTradeSimulatorTop.SuspendLayout();
            this.tbpFuture.SuspendLayout();
            this.pnlFutureMain.SuspendLayout();
            this.pnlFutureCenter.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.grbSignalRecom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.grpTradeDetailsFuture.SuspendLayout();
            this.pnlGridFuture.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgrFuture)).BeginInit();
            this.grbDisclaimer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            this.grbSignalGraph.SuspendLayout();
            this.grpSummaryFuture.SuspendLayout();
            this.pnlFutureTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nupReportTime)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupExpiryAge)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupAdvisorInterval)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupConfTh)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupConfML)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupBtcPercent)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupBtcTrade)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupLeverage)).BeginInit();
            this.tbpFutureTrades.SuspendLayout();
            this.pnlfutureTrade.SuspendLayout();
            this.pnlFutureTrades.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvFutureTrades)).BeginInit();
            this.pnlFutureTradeTop.SuspendLayout();
            this.pnlFutSummary.SuspendLayout();
            this.panel25.SuspendLayout();
            this.panel26.SuspendLayout();
            this.panel27.SuspendLayout();
            this.panel28.SuspendLayout();
            this.panel29.SuspendLayout();
            this.tbpFutAnalytics.SuspendLayout();
            this.pnlFutAnalyticsContainer.SuspendLayout();
            this.panel21.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            groupBox1.AutoSize = true;
            groupBox1.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
            groupBox1.Controls.Add(this.pnlDashboardCenter);
            groupBox1.Controls.Add(this.panel19);
            groupBox1.Controls.Add(this.pnlGraph2);
            groupBox1.Controls.Add(this.btntradeinfo);
            groupBox1.Controls.Add(this.chkLog);
            groupBox1.Controls.Add(this.label3);
            groupBox1.Controls.Add(this.txtCurrentSymbol);
            groupBox1.Controls.Add(label2);
            groupBox1.Controls.Add(this.btnUpdatePortfolio);
            groupBox1.Controls.Add(this.label8);
            groupBox1.Controls.Add(this.btnVcardCsv);
            groupBox1.Controls.Add(this.label6);
            groupBox1.Controls.Add(this.txtSymbolPrice);
            groupBox1.Controls.Add(label1);
            groupBox1.Controls.Add(this.txtUnrealizedGain);
            groupBox1.Controls.Add(this.txtUSDTBal);
            groupBox1.Controls.Add(this.label13);
            groupBox1.Controls.Add(this.label12);
            groupBox1.Controls.Add(this.label7);
            groupBox1.Controls.Add(this.txtCumulativeROI);
            groupBox1.Controls.Add(this.txtDailyRoi);
            groupBox1.Controls.Add(this.txtSymbolHolding);
            groupBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            groupBox1.ForeColor = System.Drawing.Color.White;
            groupBox1.Location = new System.Drawing.Point(0, 0);
            groupBox1.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            groupBox1.Name = "groupBox1";
            groupBox1.Padding = new System.Windows.Forms.Padding(1, 1, 1, 1);
            groupBox1.Size = new System.Drawing.Size(1269, 581);
            groupBox1.TabIndex = 7;
            groupBox1.TabStop = false;
            groupBox1.Text = "Portfolio Status";
            // 
            // pnlDashboardCenter
            // 
            this.pnlDashboardCenter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlDashboardCenter.Controls.Add(this.pnlDaysLef);
            this.pnlDashboardCenter.Controls.Add(this.pnlTradeSummary);
            this.pnlDashboardCenter.Controls.Add(this.lboAssets);
            this.pnlDashboardCenter.Location = new System.Drawing.Point(241, 48);
            this.pnlDashboardCenter.Name = "pnlDashboardCenter";
            this.pnlDashboardCenter.Size = new System.Drawing.Size(1106, 663);
            this.pnlDashboardCenter.TabIndex = 29;
            // 
            // pnlDaysLef
            // 
            this.pnlDaysLef.BackColor = System.Drawing.Color.White;
            this.pnlDaysLef.Controls.Add(this.label30);
            this.pnlDaysLef.Controls.Add(this.lblDaysLeft);
            this.pnlDaysLef.Controls.Add(this.pictureBox1);
            this.pnlDaysLef.Location = new System.Drawing.Point(1323, 15);
            this.pnlDaysLef.Name = "pnlDaysLef";
            this.pnlDaysLef.Size = new System.Drawing.Size(168, 117);
            this.pnlDaysLef.TabIndex = 28;
            this.pnlDaysLef.Visible = false;
            // 
            // label30
            // 
            this.label30.AutoSize = true;
            this.label30.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label30.ForeColor = System.Drawing.Color.Black;
            this.label30.Location = new System.Drawing.Point(16, 73);
            this.label30.Name = "label30";
            this.label30.Size = new System.Drawing.Size(130, 31);
            this.label30.TabIndex = 7;
            this.label30.Text = "Days Left";
            // 
            // lblDaysLeft
            // 
            this.lblDaysLeft.AutoSize = true;
            this.lblDaysLeft.Font = new System.Drawing.Font("Microsoft Sans Serif", 40F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblDaysLeft.ForeColor = System.Drawing.Color.Black;
            this.lblDaysLeft.Location = new System.Drawing.Point(79, 0);
            this.lblDaysLeft.Name = "lblDaysLeft";
            this.lblDaysLeft.Size = new System.Drawing.Size(87, 63);
            this.lblDaysLeft.TabIndex = 6;
            this.lblDaysLeft.Text = "15";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.White;
            this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBox1.Image = ((System.Drawing.Image) (resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(168, 117);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // pnlTradeSummary
            // 
            this.pnlTradeSummary.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
            this.pnlTradeSummary.Controls.Add(this.pnlSummaryFutureFront);
            this.pnlTradeSummary.Controls.Add(this.pnlGraphFutFront);
            this.pnlTradeSummary.Controls.Add(this.lblTradeSummary);
            this.pnlTradeSummary.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTradeSummary.Location = new System.Drawing.Point(0, 160);
            this.pnlTradeSummary.Name = "pnlTradeSummary";
            this.pnlTradeSummary.Size = new System.Drawing.Size(1106, 503);
            this.pnlTradeSummary.TabIndex = 17;
            // 
            // pnlSummaryFutureFront
            // 
            this.pnlSummaryFutureFront.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlSummaryFutureFront.AutoSize = true;
            this.pnlSummaryFutureFront.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.pnlSummaryFutureFront.Controls.Add(this.chkStatsFromBotOnly);
            this.pnlSummaryFutureFront.Controls.Add(this.panel7);
            this.pnlSummaryFutureFront.Controls.Add(this.panel8);
            this.pnlSummaryFutureFront.Controls.Add(this.panel9);
            this.pnlSummaryFutureFront.Controls.Add(this.panel10);
            this.pnlSummaryFutureFront.Controls.Add(this.lblLastShort2);
            this.pnlSummaryFutureFront.Controls.Add(this.lblLastLong2);
            this.pnlSummaryFutureFront.Controls.Add(this.panel11);
            this.pnlSummaryFutureFront.Location = new System.Drawing.Point(22, 29);
            this.pnlSummaryFutureFront.Name = "pnlSummaryFutureFront";
            this.pnlSummaryFutureFront.Size = new System.Drawing.Size(1649, 129);
            this.pnlSummaryFutureFront.TabIndex = 19;
            this.pnlSummaryFutureFront.Visible = false;
            // 
            // chkStatsFromBotOnly
            // 
            this.chkStatsFromBotOnly.AutoSize = true;
            this.chkStatsFromBotOnly.Checked = true;
            this.chkStatsFromBotOnly.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkStatsFromBotOnly.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.chkStatsFromBotOnly.Location = new System.Drawing.Point(1433, 3);
            this.chkStatsFromBotOnly.Name = "chkStatsFromBotOnly";
            this.chkStatsFromBotOnly.Size = new System.Drawing.Size(213, 23);
            this.chkStatsFromBotOnly.TabIndex = 23;
            this.chkStatsFromBotOnly.Text = "Compute Stats Only From Bot";
            this.chkStatsFromBotOnly.UseVisualStyleBackColor = true;
            // 
            // panel7
            // 
            this.panel7.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.panel7.Controls.Add(this.lblFutNextShort2);
            this.panel7.Controls.Add(this.lblFutNextLong2);
            this.panel7.Controls.Add(this.label64);
            this.panel7.Location = new System.Drawing.Point(843, 37);
            this.panel7.Name = "panel7";
            this.panel7.Size = new System.Drawing.Size(359, 89);
            this.panel7.TabIndex = 2;
            // 
            // lblFutNextShort2
            // 
            this.lblFutNextShort2.AutoSize = true;
            this.lblFutNextShort2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutNextShort2.ForeColor = System.Drawing.Color.Red;
            this.lblFutNextShort2.Location = new System.Drawing.Point(4, 63);
            this.lblFutNextShort2.Name = "lblFutNextShort2";
            this.lblFutNextShort2.Size = new System.Drawing.Size(125, 19);
            this.lblFutNextShort2.TabIndex = 2;
            this.lblFutNextShort2.Text = "NextShort : 0,000";
            // 
            // lblFutNextLong2
            // 
            this.lblFutNextLong2.AutoSize = true;
            this.lblFutNextLong2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutNextLong2.ForeColor = System.Drawing.Color.Lime;
            this.lblFutNextLong2.Location = new System.Drawing.Point(4, 36);
            this.lblFutNextLong2.Name = "lblFutNextLong2";
            this.lblFutNextLong2.Size = new System.Drawing.Size(142, 19);
            this.lblFutNextLong2.TabIndex = 1;
            this.lblFutNextLong2.Text = "NextLong : 0,000.00";
            // 
            // label64
            // 
            this.label64.Anchor = ((System.Windows.Forms.AnchorStyles) (((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right))));
            this.label64.AutoSize = true;
            this.label64.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label64.ForeColor = System.Drawing.Color.DeepSkyBlue;
            this.label64.Location = new System.Drawing.Point(4, 11);
            this.label64.Name = "label64";
            this.label64.Size = new System.Drawing.Size(45, 19);
            this.label64.TabIndex = 0;
            this.label64.Text = "Next:";
            // 
            // panel8
            // 
            this.panel8.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.panel8.Controls.Add(this.lblFutClosePos2);
            this.panel8.Controls.Add(this.lblFutTotPos2);
            this.panel8.Controls.Add(this.lblFutOpenPos2);
            this.panel8.Location = new System.Drawing.Point(255, 37);
            this.panel8.Name = "panel8";
            this.panel8.Size = new System.Drawing.Size(256, 89);
            this.panel8.TabIndex = 0;
            // 
            // lblFutClosePos2
            // 
            this.lblFutClosePos2.AutoSize = true;
            this.lblFutClosePos2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutClosePos2.ForeColor = System.Drawing.Color.Gold;
            this.lblFutClosePos2.Location = new System.Drawing.Point(12, 36);
            this.lblFutClosePos2.Name = "lblFutClosePos2";
            this.lblFutClosePos2.Size = new System.Drawing.Size(125, 19);
            this.lblFutClosePos2.TabIndex = 0;
            this.lblFutClosePos2.Text = "Close Positions: 0";
            // 
            // lblFutTotPos2
            // 
            this.lblFutTotPos2.AutoSize = true;
            this.lblFutTotPos2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutTotPos2.ForeColor = System.Drawing.Color.GreenYellow;
            this.lblFutTotPos2.Location = new System.Drawing.Point(12, 63);
            this.lblFutTotPos2.Name = "lblFutTotPos2";
            this.lblFutTotPos2.Size = new System.Drawing.Size(130, 19);
            this.lblFutTotPos2.TabIndex = 4;
            this.lblFutTotPos2.Text = "Total Positions : 0 ";
            // 
            // lblFutOpenPos2
            // 
            this.lblFutOpenPos2.AutoSize = true;
            this.lblFutOpenPos2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutOpenPos2.ForeColor = System.Drawing.Color.DeepSkyBlue;
            this.lblFutOpenPos2.Location = new System.Drawing.Point(9, 11);
            this.lblFutOpenPos2.Name = "lblFutOpenPos2";
            this.lblFutOpenPos2.Size = new System.Drawing.Size(125, 19);
            this.lblFutOpenPos2.TabIndex = 0;
            this.lblFutOpenPos2.Text = "Open Positions: 0";
            // 
            // panel9
            // 
            this.panel9.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.panel9.Controls.Add(this.lblFutRPnl2);
            this.panel9.Controls.Add(this.lblFutTotInvest2);
            this.panel9.Controls.Add(this.lblFutProfitPnl2);
            this.panel9.Location = new System.Drawing.Point(529, 37);
            this.panel9.Name = "panel9";
            this.panel9.Size = new System.Drawing.Size(283, 89);
            this.panel9.TabIndex = 0;
            // 
            // lblFutRPnl2
            // 
            this.lblFutRPnl2.AutoSize = true;
            this.lblFutRPnl2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutRPnl2.ForeColor = System.Drawing.Color.Gold;
            this.lblFutRPnl2.Location = new System.Drawing.Point(4, 35);
            this.lblFutRPnl2.Name = "lblFutRPnl2";
            this.lblFutRPnl2.Size = new System.Drawing.Size(165, 19);
            this.lblFutRPnl2.TabIndex = 1;
            this.lblFutRPnl2.Text = "Realized PNL : 0,000.00";
            // 
            // lblFutTotInvest2
            // 
            this.lblFutTotInvest2.AutoSize = true;
            this.lblFutTotInvest2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutTotInvest2.ForeColor = System.Drawing.Color.DeepSkyBlue;
            this.lblFutTotInvest2.Location = new System.Drawing.Point(4, 11);
            this.lblFutTotInvest2.Name = "lblFutTotInvest2";
            this.lblFutTotInvest2.Size = new System.Drawing.Size(122, 19);
            this.lblFutTotInvest2.TabIndex = 0;
            this.lblFutTotInvest2.Text = "Total Invested : 0";
            // 
            // lblFutProfitPnl2
            // 
            this.lblFutProfitPnl2.AutoSize = true;
            this.lblFutProfitPnl2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutProfitPnl2.ForeColor = System.Drawing.Color.Gold;
            this.lblFutProfitPnl2.Location = new System.Drawing.Point(4, 63);
            this.lblFutProfitPnl2.Name = "lblFutProfitPnl2";
            this.lblFutProfitPnl2.Size = new System.Drawing.Size(116, 19);
            this.lblFutProfitPnl2.TabIndex = 4;
            this.lblFutProfitPnl2.Text = "Profit / PNL: 0.0";
            // 
            // panel10
            // 
            this.panel10.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.panel10.Controls.Add(this.lblFutUPnl2);
            this.panel10.Controls.Add(this.lblFutAvgEntryPrice2);
            this.panel10.Controls.Add(this.lblFutWinRate2);
            this.panel10.Location = new System.Drawing.Point(1223, 33);
            this.panel10.Name = "panel10";
            this.panel10.Size = new System.Drawing.Size(408, 89);
            this.panel10.TabIndex = 19;
            // 
            // lblFutUPnl2
            // 
            this.lblFutUPnl2.AutoSize = true;
            this.lblFutUPnl2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutUPnl2.ForeColor = System.Drawing.Color.Lime;
            this.lblFutUPnl2.Location = new System.Drawing.Point(15, 63);
            this.lblFutUPnl2.Name = "lblFutUPnl2";
            this.lblFutUPnl2.Size = new System.Drawing.Size(116, 19);
            this.lblFutUPnl2.TabIndex = 4;
            this.lblFutUPnl2.Text = "UnRealized PnL:";
            // 
            // lblFutAvgEntryPrice2
            // 
            this.lblFutAvgEntryPrice2.AutoSize = true;
            this.lblFutAvgEntryPrice2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutAvgEntryPrice2.ForeColor = System.Drawing.Color.Orange;
            this.lblFutAvgEntryPrice2.Location = new System.Drawing.Point(15, 37);
            this.lblFutAvgEntryPrice2.Name = "lblFutAvgEntryPrice2";
            this.lblFutAvgEntryPrice2.Size = new System.Drawing.Size(191, 19);
            this.lblFutAvgEntryPrice2.TabIndex = 2;
            this.lblFutAvgEntryPrice2.Text = "Average Entry Price : 0,000";
            // 
            // lblFutWinRate2
            // 
            this.lblFutWinRate2.AutoSize = true;
            this.lblFutWinRate2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutWinRate2.ForeColor = System.Drawing.Color.DeepSkyBlue;
            this.lblFutWinRate2.Location = new System.Drawing.Point(15, 11);
            this.lblFutWinRate2.Name = "lblFutWinRate2";
            this.lblFutWinRate2.Size = new System.Drawing.Size(107, 19);
            this.lblFutWinRate2.TabIndex = 3;
            this.lblFutWinRate2.Text = "Wins Rate : 0%";
            // 
            // lblLastShort2
            // 
            this.lblLastShort2.AutoSize = true;
            this.lblLastShort2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblLastShort2.ForeColor = System.Drawing.Color.Red;
            this.lblLastShort2.Location = new System.Drawing.Point(533, 3);
            this.lblLastShort2.Name = "lblLastShort2";
            this.lblLastShort2.Size = new System.Drawing.Size(213, 19);
            this.lblLastShort2.TabIndex = 1;
            this.lblLastShort2.Text = "Last Short : 2025-05-10 / 200.0";
            // 
            // lblLastLong2
            // 
            this.lblLastLong2.AutoSize = true;
            this.lblLastLong2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblLastLong2.ForeColor = System.Drawing.Color.Lime;
            this.lblLastLong2.Location = new System.Drawing.Point(15, 7);
            this.lblLastLong2.Name = "lblLastLong2";
            this.lblLastLong2.Size = new System.Drawing.Size(210, 19);
            this.lblLastLong2.TabIndex = 0;
            this.lblLastLong2.Text = "Last Long : 2025-05-10 / 200.0";
            // 
            // panel11
            // 
            this.panel11.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.panel11.Controls.Add(this.label78);
            this.panel11.Controls.Add(this.lblFutShort2);
            this.panel11.Controls.Add(this.lblFutLong2);
            this.panel11.Location = new System.Drawing.Point(21, 37);
            this.panel11.Name = "panel11";
            this.panel11.Size = new System.Drawing.Size(221, 89);
            this.panel11.TabIndex = 0;
            // 
            // label78
            // 
            this.label78.AutoSize = true;
            this.label78.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.label78.ForeColor = System.Drawing.Color.Orange;
            this.label78.Location = new System.Drawing.Point(7, 63);
            this.label78.Name = "label78";
            this.label78.Size = new System.Drawing.Size(12, 19);
            this.label78.TabIndex = 0;
            this.label78.Text = ".";
            // 
            // lblFutShort2
            // 
            this.lblFutShort2.AutoSize = true;
            this.lblFutShort2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutShort2.ForeColor = System.Drawing.Color.Red;
            this.lblFutShort2.Location = new System.Drawing.Point(7, 37);
            this.lblFutShort2.Name = "lblFutShort2";
            this.lblFutShort2.Size = new System.Drawing.Size(71, 19);
            this.lblFutShort2.TabIndex = 3;
            this.lblFutShort2.Text = "Shorts : 0";
            // 
            // lblFutLong2
            // 
            this.lblFutLong2.AutoSize = true;
            this.lblFutLong2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutLong2.ForeColor = System.Drawing.Color.Lime;
            this.lblFutLong2.Location = new System.Drawing.Point(7, 11);
            this.lblFutLong2.Name = "lblFutLong2";
            this.lblFutLong2.Size = new System.Drawing.Size(68, 19);
            this.lblFutLong2.TabIndex = 2;
            this.lblFutLong2.Text = "Longs : 0";
            // 
            // pnlGraphFutFront
            // 
            this.pnlGraphFutFront.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlGraphFutFront.BackColor = System.Drawing.Color.Transparent;
            this.pnlGraphFutFront.ForeColor = System.Drawing.Color.Black;
            this.pnlGraphFutFront.Location = new System.Drawing.Point(19, 167);
            this.pnlGraphFutFront.Name = "pnlGraphFutFront";
            this.pnlGraphFutFront.Size = new System.Drawing.Size(1014, 326);
            this.pnlGraphFutFront.TabIndex = 18;
            // 
            // lblTradeSummary
            // 
            this.lblTradeSummary.AutoSize = true;
            this.lblTradeSummary.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblTradeSummary.ForeColor = System.Drawing.Color.White;
            this.lblTradeSummary.Location = new System.Drawing.Point(19, 3);
            this.lblTradeSummary.Name = "lblTradeSummary";
            this.lblTradeSummary.Size = new System.Drawing.Size(129, 19);
            this.lblTradeSummary.TabIndex = 1;
            this.lblTradeSummary.Text = "TRADE SUMMARY";
            // 
            // lboAssets
            // 
            this.lboAssets.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.lboAssets.Dock = System.Windows.Forms.DockStyle.Top;
            this.lboAssets.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.lboAssets.FormattingEnabled = true;
            this.lboAssets.Location = new System.Drawing.Point(0, 0);
            this.lboAssets.Name = "lboAssets";
            this.lboAssets.ScrollAlwaysVisible = true;
            this.lboAssets.Size = new System.Drawing.Size(1106, 160);
            this.lboAssets.TabIndex = 11;
            this.lboAssets.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.lboAssets_DrawItem);
            this.lboAssets.SelectedIndexChanged += new System.EventHandler(this.lboAssets_SelectedIndexChanged);
            // 
            // panel19
            // 
            this.panel19.BackColor = System.Drawing.Color.FromArgb(64, 64, 60);
            this.panel19.Controls.Add(this.btnSaveConfig);
            this.panel19.Controls.Add(this.label28);
            this.panel19.Controls.Add(this.label4);
            this.panel19.Controls.Add(this.label15);
            this.panel19.Controls.Add(this.txtPositionSizeUSD);
            this.panel19.Controls.Add(this.nupBuyThreshold);
            this.panel19.Controls.Add(this.label23);
            this.panel19.Controls.Add(this.nupSellThreshold);
            this.panel19.Controls.Add(this.nupROIHistoryDays);
            this.panel19.Controls.Add(this.label27);
            this.panel19.Controls.Add(this.nMaxTradePerDay);
            this.panel19.Controls.Add(this.txtMaxCashInvest);
            this.panel19.Controls.Add(this.label14);
            this.panel19.Controls.Add(this.txtVolatilityThreshold);
            this.panel19.Controls.Add(this.label24);
            this.panel19.Controls.Add(this.label25);
            this.panel19.Controls.Add(this.txtCryptoPlatCost);
            this.panel19.Location = new System.Drawing.Point(9, 201);
            this.panel19.Name = "panel19";
            this.panel19.Size = new System.Drawing.Size(216, 255);
            this.panel19.TabIndex = 27;
            // 
            // btnSaveConfig
            // 
            this.btnSaveConfig.BackColor = System.Drawing.Color.FromArgb(0, 192, 0);
            this.btnSaveConfig.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.btnSaveConfig.Location = new System.Drawing.Point(9, 225);
            this.btnSaveConfig.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.btnSaveConfig.Name = "btnSaveConfig";
            this.btnSaveConfig.Size = new System.Drawing.Size(95, 23);
            this.btnSaveConfig.TabIndex = 27;
            this.btnSaveConfig.Text = "Save Parameters";
            this.btnSaveConfig.UseVisualStyleBackColor = false;
            this.btnSaveConfig.Click += new System.EventHandler(this.btnSaveConfig_Click);
            // 
            // label28
            // 
            this.label28.AutoSize = true;
            this.label28.Location = new System.Drawing.Point(19, 95);
            this.label28.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label28.Name = "label28";
            this.label28.Size = new System.Drawing.Size(91, 13);
            this.label28.TabIndex = 26;
            this.label28.Text = "Sell Threshold % :";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(11, 15);
            this.label4.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(99, 13);
            this.label4.TabIndex = 2;
            this.label4.Text = "Position Size USD :";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(17, 69);
            this.label15.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(92, 13);
            this.label15.TabIndex = 26;
            this.label15.Text = "Buy Threshold % :";
            // 
            // txtPositionSizeUSD
            // 
            this.txtPositionSizeUSD.Location = new System.Drawing.Point(129, 8);
            this.txtPositionSizeUSD.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.txtPositionSizeUSD.Name = "txtPositionSizeUSD";
            this.txtPositionSizeUSD.Size = new System.Drawing.Size(83, 20);
            this.txtPositionSizeUSD.TabIndex = 1;
            // 
            // nupBuyThreshold
            // 
            this.nupBuyThreshold.Location = new System.Drawing.Point(129, 63);
            this.nupBuyThreshold.Name = "nupBuyThreshold";
            this.nupBuyThreshold.Size = new System.Drawing.Size(83, 20);
            this.nupBuyThreshold.TabIndex = 25;
            this.nupBuyThreshold.Value = new decimal(new int[] {
            64,
            0,
            0,
            0});
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(0, 120);
            this.label23.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(110, 13);
            this.label23.TabIndex = 2;
            this.label23.Text = "Max Trades Per Day :";
            // 
            // nupSellThreshold
            // 
            this.nupSellThreshold.Location = new System.Drawing.Point(129, 89);
            this.nupSellThreshold.Name = "nupSellThreshold";
            this.nupSellThreshold.Size = new System.Drawing.Size(83, 20);
            this.nupSellThreshold.TabIndex = 24;
            this.nupSellThreshold.Value = new decimal(new int[] {
            61,
            0,
            0,
            0});
            // 
            // nupROIHistoryDays
            // 
            this.nupROIHistoryDays.Increment = new decimal(new int[] {
            5,
            0,
            0,
            65536});
            this.nupROIHistoryDays.Location = new System.Drawing.Point(129, 147);
            this.nupROIHistoryDays.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.nupROIHistoryDays.Name = "nupROIHistoryDays";
            this.nupROIHistoryDays.Size = new System.Drawing.Size(83, 20);
            this.nupROIHistoryDays.TabIndex = 13;
            this.nupROIHistoryDays.Value = new decimal(new int[] {
            7,
            0,
            0,
            0});
            // 
            // label27
            // 
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(17, 39);
            this.label27.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(92, 13);
            this.label27.TabIndex = 23;
            this.label27.Text = "Max Cash Invest :";
            // 
            // nMaxTradePerDay
            // 
            this.nMaxTradePerDay.Location = new System.Drawing.Point(129, 115);
            this.nMaxTradePerDay.Name = "nMaxTradePerDay";
            this.nMaxTradePerDay.Size = new System.Drawing.Size(83, 20);
            this.nMaxTradePerDay.TabIndex = 13;
            this.nMaxTradePerDay.Value = new decimal(new int[] {
            20,
            0,
            0,
            0});
            // 
            // txtMaxCashInvest
            // 
            this.txtMaxCashInvest.Location = new System.Drawing.Point(129, 32);
            this.txtMaxCashInvest.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.txtMaxCashInvest.Name = "txtMaxCashInvest";
            this.txtMaxCashInvest.Size = new System.Drawing.Size(83, 20);
            this.txtMaxCashInvest.TabIndex = 22;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(9, 152);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(100, 13);
            this.label14.TabIndex = 14;
            this.label14.Text = "History ROI (Days) :";
            // 
            // txtVolatilityThreshold
            // 
            this.txtVolatilityThreshold.Location = new System.Drawing.Point(128, 204);
            this.txtVolatilityThreshold.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.txtVolatilityThreshold.Name = "txtVolatilityThreshold";
            this.txtVolatilityThreshold.Size = new System.Drawing.Size(84, 20);
            this.txtVolatilityThreshold.TabIndex = 21;
            this.txtVolatilityThreshold.Text = "1";
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(4, 181);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(108, 13);
            this.label24.TabIndex = 20;
            this.label24.Text = "Crypto Platform Cost :";
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point(11, 207);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(101, 13);
            this.label25.TabIndex = 20;
            this.label25.Text = "Volatility Threshold :";
            // 
            // txtCryptoPlatCost
            // 
            this.txtCryptoPlatCost.Location = new System.Drawing.Point(128, 175);
            this.txtCryptoPlatCost.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.txtCryptoPlatCost.Name = "txtCryptoPlatCost";
            this.txtCryptoPlatCost.ReadOnly = true;
            this.txtCryptoPlatCost.Size = new System.Drawing.Size(85, 20);
            this.txtCryptoPlatCost.TabIndex = 21;
            this.txtCryptoPlatCost.Text = "0.10";
            // 
            // pnlGraph2
            // 
            this.pnlGraph2.Location = new System.Drawing.Point(13, 487);
            this.pnlGraph2.Name = "pnlGraph2";
            this.pnlGraph2.Size = new System.Drawing.Size(223, 217);
            this.pnlGraph2.TabIndex = 19;
            // 
            // btntradeinfo
            // 
            this.btntradeinfo.Location = new System.Drawing.Point(479, 277);
            this.btntradeinfo.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.btntradeinfo.Name = "btntradeinfo";
            this.btntradeinfo.Size = new System.Drawing.Size(132, 23);
            this.btntradeinfo.TabIndex = 15;
            this.btntradeinfo.Text = "Get Latest Trade Info";
            this.btntradeinfo.UseVisualStyleBackColor = true;
            // 
            // chkLog
            // 
            this.chkLog.AutoSize = true;
            this.chkLog.Location = new System.Drawing.Point(15, 465);
            this.chkLog.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.chkLog.Name = "chkLog";
            this.chkLog.Size = new System.Drawing.Size(74, 17);
            this.chkLog.TabIndex = 3;
            this.chkLog.Text = "Show Log";
            this.chkLog.UseVisualStyleBackColor = true;
            this.chkLog.CheckedChanged += new System.EventHandler(this.chkLog_CheckStateChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label3.Location = new System.Drawing.Point(239, 17);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(131, 13);
            this.label3.TabIndex = 12;
            this.label3.Text = "All my Assets Balance";
            // 
            // txtCurrentSymbol
            // 
            this.txtCurrentSymbol.Location = new System.Drawing.Point(121, 17);
            this.txtCurrentSymbol.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.txtCurrentSymbol.Name = "txtCurrentSymbol";
            this.txtCurrentSymbol.Size = new System.Drawing.Size(105, 20);
            this.txtCurrentSymbol.TabIndex = 10;
            this.txtCurrentSymbol.Text = "BTCUSDT";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.ForeColor = System.Drawing.Color.White;
            label2.Location = new System.Drawing.Point(16, 25);
            label2.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(84, 13);
            label2.TabIndex = 9;
            label2.Text = "Current Symbol :";
            // 
            // btnUpdatePortfolio
            // 
            this.btnUpdatePortfolio.BackColor = System.Drawing.Color.FromArgb(0, 192, 0);
            this.btnUpdatePortfolio.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.btnUpdatePortfolio.Location = new System.Drawing.Point(129, 459);
            this.btnUpdatePortfolio.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.btnUpdatePortfolio.Name = "btnUpdatePortfolio";
            this.btnUpdatePortfolio.Size = new System.Drawing.Size(95, 24);
            this.btnUpdatePortfolio.TabIndex = 8;
            this.btnUpdatePortfolio.Text = "Refresh";
            this.btnUpdatePortfolio.UseVisualStyleBackColor = false;
            this.btnUpdatePortfolio.Click += new System.EventHandler(this.btnUpdatePortfolio_Click);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(11, 167);
            this.label8.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(88, 13);
            this.label8.TabIndex = 2;
            this.label8.Text = "Unrealized Gain :";
            // 
            // btnVcardCsv
            // 
            this.btnVcardCsv.Location = new System.Drawing.Point(679, 20);
            this.btnVcardCsv.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.btnVcardCsv.Name = "btnVcardCsv";
            this.btnVcardCsv.Size = new System.Drawing.Size(105, 23);
            this.btnVcardCsv.TabIndex = 7;
            this.btnVcardCsv.Text = "VCard Convert";
            this.btnVcardCsv.UseVisualStyleBackColor = true;
            this.btnVcardCsv.Visible = false;
            this.btnVcardCsv.Click += new System.EventHandler(this.btnVcardCsv_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(15, 145);
            this.label6.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(85, 13);
            this.label6.TabIndex = 2;
            this.label6.Text = "USDT Balance :";
            // 
            // txtSymbolPrice
            // 
            this.txtSymbolPrice.Location = new System.Drawing.Point(121, 41);
            this.txtSymbolPrice.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.txtSymbolPrice.Name = "txtSymbolPrice";
            this.txtSymbolPrice.ReadOnly = true;
            this.txtSymbolPrice.Size = new System.Drawing.Size(105, 20);
            this.txtSymbolPrice.TabIndex = 1;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.ForeColor = System.Drawing.Color.White;
            label1.Location = new System.Drawing.Point(17, 47);
            label1.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(83, 13);
            label1.TabIndex = 0;
            label1.Text = "Symbol Price $ :";
            // 
            // txtUnrealizedGain
            // 
            this.txtUnrealizedGain.Location = new System.Drawing.Point(121, 161);
            this.txtUnrealizedGain.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.txtUnrealizedGain.Name = "txtUnrealizedGain";
            this.txtUnrealizedGain.ReadOnly = true;
            this.txtUnrealizedGain.Size = new System.Drawing.Size(105, 20);
            this.txtUnrealizedGain.TabIndex = 1;
            // 
            // txtUSDTBal
            // 
            this.txtUSDTBal.Location = new System.Drawing.Point(121, 137);
            this.txtUSDTBal.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.txtUSDTBal.Name = "txtUSDTBal";
            this.txtUSDTBal.ReadOnly = true;
            this.txtUSDTBal.Size = new System.Drawing.Size(105, 20);
            this.txtUSDTBal.TabIndex = 1;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(1, 121);
            this.label13.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(98, 13);
            this.label13.TabIndex = 2;
            this.label13.Text = "Cummulative ROI  :";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(17, 93);
            this.label12.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(83, 13);
            this.label12.TabIndex = 2;
            this.label12.Text = "Avg Daily ROI  :";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(7, 69);
            this.label7.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(94, 13);
            this.label7.TabIndex = 2;
            this.label7.Text = "Symbol Holdings  :";
            // 
            // txtCumulativeROI
            // 
            this.txtCumulativeROI.Location = new System.Drawing.Point(121, 113);
            this.txtCumulativeROI.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.txtCumulativeROI.Name = "txtCumulativeROI";
            this.txtCumulativeROI.ReadOnly = true;
            this.txtCumulativeROI.Size = new System.Drawing.Size(105, 20);
            this.txtCumulativeROI.TabIndex = 1;
            // 
            // txtDailyRoi
            // 
            this.txtDailyRoi.Location = new System.Drawing.Point(121, 89);
            this.txtDailyRoi.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.txtDailyRoi.Name = "txtDailyRoi";
            this.txtDailyRoi.ReadOnly = true;
            this.txtDailyRoi.Size = new System.Drawing.Size(105, 20);
            this.txtDailyRoi.TabIndex = 1;
            // 
            // txtSymbolHolding
            // 
            this.txtSymbolHolding.Location = new System.Drawing.Point(121, 65);
            this.txtSymbolHolding.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.txtSymbolHolding.Name = "txtSymbolHolding";
            this.txtSymbolHolding.ReadOnly = true;
            this.txtSymbolHolding.Size = new System.Drawing.Size(105, 20);
            this.txtSymbolHolding.TabIndex = 1;
            // 
            // pnlTop
            // 
            this.pnlTop.AutoSize = true;
            this.pnlTop.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
            this.pnlTop.Controls.Add(this.pnlMessage);
            this.pnlTop.Controls.Add(this.pnlSystemMgn);
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Location = new System.Drawing.Point(0, 0);
            this.pnlTop.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new System.Drawing.Size(1760, 94);
            this.pnlTop.TabIndex = 10;
            // 
            // pnlMessage
            // 
            this.pnlMessage.Controls.Add(this.lblAutoResume);
            this.pnlMessage.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlMessage.Location = new System.Drawing.Point(0, 63);
            this.pnlMessage.Name = "pnlMessage";
            this.pnlMessage.Size = new System.Drawing.Size(1760, 31);
            this.pnlMessage.TabIndex = 8;
            this.pnlMessage.Visible = false;
            // 
            // lblAutoResume
            // 
            this.lblAutoResume.BackColor = System.Drawing.Color.Gold;
            this.lblAutoResume.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblAutoResume.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblAutoResume.ForeColor = System.Drawing.Color.Red;
            this.lblAutoResume.Location = new System.Drawing.Point(0, 0);
            this.lblAutoResume.Name = "lblAutoResume";
            this.lblAutoResume.Size = new System.Drawing.Size(1760, 31);
            this.lblAutoResume.TabIndex = 2;
            this.lblAutoResume.Text = " ";
            this.lblAutoResume.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pnlSystemMgn
            // 
            this.pnlSystemMgn.AutoSize = true;
            this.pnlSystemMgn.Controls.Add(this.gboxOper);
            this.pnlSystemMgn.Controls.Add(this.gboxService);
            this.pnlSystemMgn.Controls.Add(this.gboxUserInfo);
            this.pnlSystemMgn.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlSystemMgn.Location = new System.Drawing.Point(0, 0);
            this.pnlSystemMgn.Name = "pnlSystemMgn";
            this.pnlSystemMgn.Size = new System.Drawing.Size(1760, 63);
            this.pnlSystemMgn.TabIndex = 5;
            // 
            // gboxOper
            // 
            this.gboxOper.Controls.Add(this.btnRestore);
            this.gboxOper.Controls.Add(this.btnFullSimul);
            this.gboxOper.Controls.Add(this.btnSell);
            this.gboxOper.Controls.Add(this.btnBackup);
            this.gboxOper.Controls.Add(this.btnSimulateBackTesting);
            this.gboxOper.Controls.Add(this.btnBuyNow);
            this.gboxOper.ForeColor = System.Drawing.Color.White;
            this.gboxOper.Location = new System.Drawing.Point(425, 13);
            this.gboxOper.Name = "gboxOper";
            this.gboxOper.Size = new System.Drawing.Size(599, 47);
            this.gboxOper.TabIndex = 6;
            this.gboxOper.TabStop = false;
            this.gboxOper.Text = "Quick Operations";
            // 
            // btnRestore
            // 
            this.btnRestore.ForeColor = System.Drawing.Color.White;
            this.btnRestore.Location = new System.Drawing.Point(441, 17);
            this.btnRestore.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.btnRestore.Name = "btnRestore";
            this.btnRestore.Size = new System.Drawing.Size(95, 23);
            this.btnRestore.TabIndex = 2;
            this.btnRestore.Text = "Restore Backup";
            this.btnRestore.UseVisualStyleBackColor = false;
            this.btnRestore.Click += new System.EventHandler(this.btnRestore_Click);
            // 
            // btnFullSimul
            // 
            this.btnFullSimul.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
            this.btnFullSimul.ForeColor = System.Drawing.Color.White;
            this.btnFullSimul.Location = new System.Drawing.Point(457, 17);
            this.btnFullSimul.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.btnFullSimul.Name = "btnFullSimul";
            this.btnFullSimul.Size = new System.Drawing.Size(137, 23);
            this.btnFullSimul.TabIndex = 1;
            this.btnFullSimul.Text = "Full Simulate BackTesting";
            this.btnFullSimul.UseVisualStyleBackColor = false;
            this.btnFullSimul.Visible = false;
            this.btnFullSimul.Click += new System.EventHandler(this.btnFullSimul_Click);
            // 
            // btnSell
            // 
            this.btnSell.ForeColor = System.Drawing.Color.White;
            this.btnSell.Location = new System.Drawing.Point(97, 17);
            this.btnSell.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.btnSell.Name = "btnSell";
            this.btnSell.Size = new System.Drawing.Size(75, 23);
            this.btnSell.TabIndex = 1;
            this.btnSell.Text = "Sell %";
            this.btnSell.UseVisualStyleBackColor = false;
            this.btnSell.Click += new System.EventHandler(this.btnSell_Click);
            // 
            // btnBackup
            // 
            this.btnBackup.ForeColor = System.Drawing.Color.White;
            this.btnBackup.Location = new System.Drawing.Point(337, 17);
            this.btnBackup.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.btnBackup.Name = "btnBackup";
            this.btnBackup.Size = new System.Drawing.Size(95, 23);
            this.btnBackup.TabIndex = 1;
            this.btnBackup.Text = "Backup Data";
            this.btnBackup.UseVisualStyleBackColor = false;
            this.btnBackup.Click += new System.EventHandler(this.btnBackup_Click);
            // 
            // btnSimulateBackTesting
            // 
            this.btnSimulateBackTesting.ForeColor = System.Drawing.Color.White;
            this.btnSimulateBackTesting.Location = new System.Drawing.Point(187, 17);
            this.btnSimulateBackTesting.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.btnSimulateBackTesting.Name = "btnSimulateBackTesting";
            this.btnSimulateBackTesting.Size = new System.Drawing.Size(137, 23);
            this.btnSimulateBackTesting.TabIndex = 1;
            this.btnSimulateBackTesting.Text = "Simulate BackTesting";
            this.btnSimulateBackTesting.UseVisualStyleBackColor = false;
            this.btnSimulateBackTesting.Click += new System.EventHandler(this.btnSimulateBackTesting_Click);
            // 
            // btnBuyNow
            // 
            this.btnBuyNow.ForeColor = System.Drawing.Color.White;
            this.btnBuyNow.Location = new System.Drawing.Point(7, 17);
            this.btnBuyNow.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.btnBuyNow.Name = "btnBuyNow";
            this.btnBuyNow.Size = new System.Drawing.Size(75, 23);
            this.btnBuyNow.TabIndex = 1;
            this.btnBuyNow.Text = "Buy Now";
            this.btnBuyNow.UseVisualStyleBackColor = false;
            this.btnBuyNow.Click += new System.EventHandler(this.btnBuyNow_ClickAsync);
            // 
            // gboxService
            // 
            this.gboxService.Controls.Add(this.btnStart);
            this.gboxService.Controls.Add(this.lblStatus);
            this.gboxService.Controls.Add(this.chkAutoRun);
            this.gboxService.Controls.Add(this.btnStop);
            this.gboxService.ForeColor = System.Drawing.Color.White;
            this.gboxService.Location = new System.Drawing.Point(19, 13);
            this.gboxService.Name = "gboxService";
            this.gboxService.Size = new System.Drawing.Size(399, 45);
            this.gboxService.TabIndex = 5;
            this.gboxService.TabStop = false;
            this.gboxService.Text = "Service Management";
            // 
            // btnStart
            // 
            this.btnStart.BackColor = System.Drawing.Color.Green;
            this.btnStart.ForeColor = System.Drawing.Color.White;
            this.btnStart.Location = new System.Drawing.Point(100, 16);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(100, 23);
            this.btnStart.TabIndex = 1;
            this.btnStart.Text = "Start Service";
            this.btnStart.UseVisualStyleBackColor = false;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.BackColor = System.Drawing.Color.Red;
            this.lblStatus.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblStatus.ForeColor = System.Drawing.Color.White;
            this.lblStatus.Location = new System.Drawing.Point(9, 17);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(66, 19);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.Text = "Stopped";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblStatus.Click += new System.EventHandler(this.lblStatus_Click);
            // 
            // chkAutoRun
            // 
            this.chkAutoRun.AutoSize = true;
            this.chkAutoRun.ForeColor = System.Drawing.Color.White;
            this.chkAutoRun.Location = new System.Drawing.Point(311, 23);
            this.chkAutoRun.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.chkAutoRun.Name = "chkAutoRun";
            this.chkAutoRun.Size = new System.Drawing.Size(71, 17);
            this.chkAutoRun.TabIndex = 0;
            this.chkAutoRun.Text = "Auto Run";
            this.chkAutoRun.UseVisualStyleBackColor = true;
            this.chkAutoRun.Click += new System.EventHandler(this.chkAutoRun_Click);
            // 
            // btnStop
            // 
            this.btnStop.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
            this.btnStop.ForeColor = System.Drawing.Color.White;
            this.btnStop.Location = new System.Drawing.Point(207, 16);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(100, 23);
            this.btnStop.TabIndex = 1;
            this.btnStop.Text = "Stop Service";
            this.btnStop.UseVisualStyleBackColor = false;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // gboxUserInfo
            // 
            this.gboxUserInfo.Controls.Add(this.btnupdate);
            this.gboxUserInfo.Controls.Add(this.btnQuickStart);
            this.gboxUserInfo.Controls.Add(this.btnLogin);
            this.gboxUserInfo.Controls.Add(this.btnInvite);
            this.gboxUserInfo.Controls.Add(this.btnGetLicKey);
            this.gboxUserInfo.Controls.Add(this.btnUploadLicKey);
            this.gboxUserInfo.ForeColor = System.Drawing.Color.White;
            this.gboxUserInfo.Location = new System.Drawing.Point(1044, 13);
            this.gboxUserInfo.Name = "gboxUserInfo";
            this.gboxUserInfo.Size = new System.Drawing.Size(591, 47);
            this.gboxUserInfo.TabIndex = 4;
            this.gboxUserInfo.TabStop = false;
            this.gboxUserInfo.Text = "License Management";
            // 
            // btnupdate
            // 
            this.btnupdate.ForeColor = System.Drawing.Color.Blue;
            this.btnupdate.Location = new System.Drawing.Point(465, 16);
            this.btnupdate.Name = "btnupdate";
            this.btnupdate.Size = new System.Drawing.Size(117, 23);
            this.btnupdate.TabIndex = 11;
            this.btnupdate.Text = "Check for Updates";
            this.toolTip1.SetToolTip(this.btnupdate, "Check for the Latest App Update");
            this.btnupdate.UseVisualStyleBackColor = true;
            this.btnupdate.Click += new System.EventHandler(this.btnupdate_Click);
            // 
            // btnQuickStart
            // 
            this.btnQuickStart.ForeColor = System.Drawing.Color.Blue;
            this.btnQuickStart.Location = new System.Drawing.Point(343, 16);
            this.btnQuickStart.Name = "btnQuickStart";
            this.btnQuickStart.Size = new System.Drawing.Size(119, 23);
            this.btnQuickStart.TabIndex = 10;
            this.btnQuickStart.Text = "Quick Start Guide";
            this.toolTip1.SetToolTip(this.btnQuickStart, "Load a Quick Guide how to Use the App");
            this.btnQuickStart.UseVisualStyleBackColor = true;
            this.btnQuickStart.Click += new System.EventHandler(this.btnQuickStart_Click);
            // 
            // btnLogin
            // 
            this.btnLogin.ForeColor = System.Drawing.Color.Blue;
            this.btnLogin.Location = new System.Drawing.Point(17, 17);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Size = new System.Drawing.Size(75, 23);
            this.btnLogin.TabIndex = 3;
            this.btnLogin.Text = "Login";
            this.btnLogin.UseVisualStyleBackColor = true;
            this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
            // 
            // btnInvite
            // 
            this.btnInvite.ForeColor = System.Drawing.Color.Blue;
            this.btnInvite.Location = new System.Drawing.Point(260, 17);
            this.btnInvite.Name = "btnInvite";
            this.btnInvite.Size = new System.Drawing.Size(75, 23);
            this.btnInvite.TabIndex = 3;
            this.btnInvite.Text = "Invite Friend";
            this.btnInvite.UseVisualStyleBackColor = true;
            this.btnInvite.Click += new System.EventHandler(this.btnInvite_Click);
            // 
            // btnGetLicKey
            // 
            this.btnGetLicKey.ForeColor = System.Drawing.Color.Blue;
            this.btnGetLicKey.Location = new System.Drawing.Point(179, 17);
            this.btnGetLicKey.Name = "btnGetLicKey";
            this.btnGetLicKey.Size = new System.Drawing.Size(75, 23);
            this.btnGetLicKey.TabIndex = 3;
            this.btnGetLicKey.Text = "Get License Key";
            this.btnGetLicKey.UseVisualStyleBackColor = true;
            this.btnGetLicKey.Click += new System.EventHandler(this.btnGetLicKey_Click);
            // 
            // btnUploadLicKey
            // 
            this.btnUploadLicKey.ForeColor = System.Drawing.Color.Blue;
            this.btnUploadLicKey.Location = new System.Drawing.Point(97, 17);
            this.btnUploadLicKey.Name = "btnUploadLicKey";
            this.btnUploadLicKey.Size = new System.Drawing.Size(75, 23);
            this.btnUploadLicKey.TabIndex = 3;
            this.btnUploadLicKey.Text = "Upload License Key";
            this.btnUploadLicKey.UseVisualStyleBackColor = true;
            this.btnUploadLicKey.Click += new System.EventHandler(this.btnUploadLicKey_Click);
            // 
            // pnlDcaStatus
            // 
            this.pnlDcaStatus.Controls.Add(this.tbcSettings);
            this.pnlDcaStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlDcaStatus.Location = new System.Drawing.Point(0, 94);
            this.pnlDcaStatus.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.pnlDcaStatus.Name = "pnlDcaStatus";
            this.pnlDcaStatus.Size = new System.Drawing.Size(1760, 613);
            this.pnlDcaStatus.TabIndex = 11;
            // 
            // tbcSettings
            // 
            this.tbcSettings.Controls.Add(this.tbpSetting);
            this.tbcSettings.Controls.Add(this.tbpTradeSimulator);
            this.tbcSettings.Controls.Add(this.tbpFuture);
            this.tbcSettings.Controls.Add(this.tbpFutureTrades);
            this.tbcSettings.Controls.Add(this.tbpFutAnalytics);
            this.tbcSettings.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbcSettings.Location = new System.Drawing.Point(0, 0);
            this.tbcSettings.Name = "tbcSettings";
            this.tbcSettings.SelectedIndex = 0;
            this.tbcSettings.Size = new System.Drawing.Size(1760, 613);
            this.tbcSettings.TabIndex = 8;
            // 
            // tbpSetting
            // 
            this.tbpSetting.Controls.Add(this.splMainView);
            this.tbpSetting.Location = new System.Drawing.Point(4, 22);
            this.tbpSetting.Name = "tbpSetting";
            this.tbpSetting.Padding = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.tbpSetting.Size = new System.Drawing.Size(1275, 587);
            this.tbpSetting.TabIndex = 0;
            this.tbpSetting.Text = "Settings";
            this.tbpSetting.UseVisualStyleBackColor = true;
            // 
            // splMainView
            // 
            this.splMainView.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
            this.splMainView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splMainView.ForeColor = System.Drawing.Color.White;
            this.splMainView.Location = new System.Drawing.Point(3, 3);
            this.splMainView.Name = "splMainView";
            this.splMainView.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splMainView.Panel1
            // 
            this.splMainView.Panel1.Controls.Add(groupBox1);
            // 
            // splMainView.Panel2
            // 
            this.splMainView.Panel2.Controls.Add(this.pnlLogs);
            this.splMainView.Panel2.Enabled = false;
            this.splMainView.Panel2Collapsed = true;
            this.splMainView.Size = new System.Drawing.Size(1269, 581);
            this.splMainView.SplitterDistance = 526;
            this.splMainView.TabIndex = 10;
            // 
            // pnlLogs
            // 
            this.pnlLogs.BackColor = System.Drawing.Color.Transparent;
            this.pnlLogs.Controls.Add(this.lboxLogs);
            this.pnlLogs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlLogs.Location = new System.Drawing.Point(0, 0);
            this.pnlLogs.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.pnlLogs.Name = "pnlLogs";
            this.pnlLogs.Size = new System.Drawing.Size(100, 31);
            this.pnlLogs.TabIndex = 11;
            // 
            // lboxLogs
            // 
            this.lboxLogs.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
            this.lboxLogs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lboxLogs.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.lboxLogs.ForeColor = System.Drawing.Color.White;
            this.lboxLogs.FormattingEnabled = true;
            this.lboxLogs.Location = new System.Drawing.Point(0, 0);
            this.lboxLogs.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.lboxLogs.Name = "lboxLogs";
            this.lboxLogs.Size = new System.Drawing.Size(100, 31);
            this.lboxLogs.TabIndex = 0;
            this.lboxLogs.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.lboxLogs_DrawItem);
            // 
            // tbpTradeSimulator
            // 
            this.tbpTradeSimulator.Controls.Add(this.pnlTradeSimulator);
            this.tbpTradeSimulator.Location = new System.Drawing.Point(4, 22);
            this.tbpTradeSimulator.Name = "tbpTradeSimulator";
            this.tbpTradeSimulator.Size = new System.Drawing.Size(2325, 966);
            this.tbpTradeSimulator.TabIndex = 4;
            this.tbpTradeSimulator.Text = "Monte Carlo Trade Simulator";
            this.tbpTradeSimulator.UseVisualStyleBackColor = true;
            // 
            // pnlTradeSimulator
            // 
            this.pnlTradeSimulator.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
            this.pnlTradeSimulator.Controls.Add(this.pnlTradeSimulatorBottom);
            this.pnlTradeSimulator.Controls.Add(this.pnlTradeSimulatorTop);
            this.pnlTradeSimulator.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTradeSimulator.Location = new System.Drawing.Point(0, 0);
            this.pnlTradeSimulator.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.pnlTradeSimulator.Name = "pnlTradeSimulator";
            this.pnlTradeSimulator.Size = new System.Drawing.Size(2325, 966);
            this.pnlTradeSimulator.TabIndex = 4;
            // 
            // pnlTradeSimulatorBottom
            // 
            this.pnlTradeSimulatorBottom.Controls.Add(this.splSim);
            this.pnlTradeSimulatorBottom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTradeSimulatorBottom.Location = new System.Drawing.Point(0, 51);
            this.pnlTradeSimulatorBottom.Name = "pnlTradeSimulatorBottom";
            this.pnlTradeSimulatorBottom.Size = new System.Drawing.Size(2325, 915);
            this.pnlTradeSimulatorBottom.TabIndex = 3;
            // 
            // splSim
            // 
            this.splSim.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splSim.Location = new System.Drawing.Point(0, 0);
            this.splSim.Name = "splSim";
            // 
            // splSim.Panel1
            // 
            this.splSim.Panel1.Controls.Add(this.pnlSimResultRpt);
            this.splSim.Panel1.Controls.Add(this.panel12);
            // 
            // splSim.Panel2
            // 
            this.splSim.Panel2.Controls.Add(this.chartSim);
            this.splSim.Panel2Collapsed = true;
            this.splSim.Size = new System.Drawing.Size(2325, 915);
            this.splSim.SplitterDistance = 559;
            this.splSim.TabIndex = 5;
            // 
            // pnlSimResultRpt
            // 
            this.pnlSimResultRpt.Controls.Add(this.lblSimTradeOutcome);
            this.pnlSimResultRpt.Controls.Add(this.lblSimMaxDraw);
            this.pnlSimResultRpt.Controls.Add(this.lblSimLosingDays);
            this.pnlSimResultRpt.Controls.Add(this.lblSimAvgDailyProfit);
            this.pnlSimResultRpt.Controls.Add(this.lblSimProfitDays);
            this.pnlSimResultRpt.Controls.Add(this.lblSimSimDays);
            this.pnlSimResultRpt.Controls.Add(this.panel14);
            this.pnlSimResultRpt.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlSimResultRpt.Location = new System.Drawing.Point(0, 251);
            this.pnlSimResultRpt.Name = "pnlSimResultRpt";
            this.pnlSimResultRpt.Size = new System.Drawing.Size(2325, 251);
            this.pnlSimResultRpt.TabIndex = 4;
            this.pnlSimResultRpt.Visible = false;
            // 
            // lblSimTradeOutcome
            // 
            this.lblSimTradeOutcome.AutoSize = true;
            this.lblSimTradeOutcome.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblSimTradeOutcome.ForeColor = System.Drawing.Color.White;
            this.lblSimTradeOutcome.Location = new System.Drawing.Point(313, 167);
            this.lblSimTradeOutcome.Name = "lblSimTradeOutcome";
            this.lblSimTradeOutcome.Size = new System.Drawing.Size(165, 21);
            this.lblSimTradeOutcome.TabIndex = 1;
            this.lblSimTradeOutcome.Text = "Trade Outcome : Profit";
            // 
            // lblSimMaxDraw
            // 
            this.lblSimMaxDraw.AutoSize = true;
            this.lblSimMaxDraw.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblSimMaxDraw.ForeColor = System.Drawing.Color.Orange;
            this.lblSimMaxDraw.Location = new System.Drawing.Point(313, 127);
            this.lblSimMaxDraw.Name = "lblSimMaxDraw";
            this.lblSimMaxDraw.Size = new System.Drawing.Size(167, 21);
            this.lblSimMaxDraw.TabIndex = 1;
            this.lblSimMaxDraw.Text = "Max Draw Down : 20%";
            // 
            // lblSimLosingDays
            // 
            this.lblSimLosingDays.AutoSize = true;
            this.lblSimLosingDays.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblSimLosingDays.ForeColor = System.Drawing.Color.Red;
            this.lblSimLosingDays.Location = new System.Drawing.Point(33, 167);
            this.lblSimLosingDays.Name = "lblSimLosingDays";
            this.lblSimLosingDays.Size = new System.Drawing.Size(189, 21);
            this.lblSimLosingDays.TabIndex = 1;
            this.lblSimLosingDays.Text = "Losing Days :  100 ( 10% )";
            // 
            // lblSimAvgDailyProfit
            // 
            this.lblSimAvgDailyProfit.AutoSize = true;
            this.lblSimAvgDailyProfit.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblSimAvgDailyProfit.ForeColor = System.Drawing.Color.LawnGreen;
            this.lblSimAvgDailyProfit.Location = new System.Drawing.Point(313, 87);
            this.lblSimAvgDailyProfit.Name = "lblSimAvgDailyProfit";
            this.lblSimAvgDailyProfit.Size = new System.Drawing.Size(190, 21);
            this.lblSimAvgDailyProfit.TabIndex = 1;
            this.lblSimAvgDailyProfit.Text = "Average Daily Profit : 80%";
            // 
            // lblSimProfitDays
            // 
            this.lblSimProfitDays.AutoSize = true;
            this.lblSimProfitDays.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblSimProfitDays.ForeColor = System.Drawing.Color.Orange;
            this.lblSimProfitDays.Location = new System.Drawing.Point(33, 127);
            this.lblSimProfitDays.Name = "lblSimProfitDays";
            this.lblSimProfitDays.Size = new System.Drawing.Size(206, 21);
            this.lblSimProfitDays.TabIndex = 1;
            this.lblSimProfitDays.Text = "Profitable Days : 200 ( 50% )";
            // 
            // lblSimSimDays
            // 
            this.lblSimSimDays.AutoSize = true;
            this.lblSimSimDays.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblSimSimDays.ForeColor = System.Drawing.Color.DeepSkyBlue;
            this.lblSimSimDays.Location = new System.Drawing.Point(33, 87);
            this.lblSimSimDays.Name = "lblSimSimDays";
            this.lblSimSimDays.Size = new System.Drawing.Size(156, 21);
            this.lblSimSimDays.TabIndex = 1;
            this.lblSimSimDays.Text = "Simulated Days : 200";
            // 
            // panel14
            // 
            this.panel14.Controls.Add(this.label29);
            this.panel14.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel14.Location = new System.Drawing.Point(0, 0);
            this.panel14.Name = "panel14";
            this.panel14.Size = new System.Drawing.Size(2325, 56);
            this.panel14.TabIndex = 0;
            // 
            // label29
            // 
            this.label29.AutoSize = true;
            this.label29.Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label29.ForeColor = System.Drawing.Color.White;
            this.label29.Location = new System.Drawing.Point(7, 15);
            this.label29.Name = "label29";
            this.label29.Size = new System.Drawing.Size(326, 30);
            this.label29.TabIndex = 0;
            this.label29.Text = "Monte Carlo Simulator Results";
            // 
            // panel12
            // 
            this.panel12.Controls.Add(this.chkSimResults);
            this.panel12.Controls.Add(this.txtSimFeePerTrade);
            this.panel12.Controls.Add(this.txtSimWinRate);
            this.panel12.Controls.Add(this.txtSimLossPerLoss);
            this.panel12.Controls.Add(this.txtSimTradesPerDay);
            this.panel12.Controls.Add(this.txtSimProfitPerWin);
            this.panel12.Controls.Add(this.label22);
            this.panel12.Controls.Add(this.txtSimDaysToSim);
            this.panel12.Controls.Add(this.label21);
            this.panel12.Controls.Add(this.label19);
            this.panel12.Controls.Add(this.label20);
            this.panel12.Controls.Add(this.label18);
            this.panel12.Controls.Add(this.label17);
            this.panel12.Controls.Add(this.pnlSimSettTop);
            this.panel12.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel12.Location = new System.Drawing.Point(0, 0);
            this.panel12.Name = "panel12";
            this.panel12.Size = new System.Drawing.Size(2325, 251);
            this.panel12.TabIndex = 1;
            // 
            // chkSimResults
            // 
            this.chkSimResults.AutoSize = true;
            this.chkSimResults.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.chkSimResults.ForeColor = System.Drawing.Color.White;
            this.chkSimResults.Location = new System.Drawing.Point(37, 215);
            this.chkSimResults.Name = "chkSimResults";
            this.chkSimResults.Size = new System.Drawing.Size(223, 25);
            this.chkSimResults.TabIndex = 3;
            this.chkSimResults.Text = "View Monte Carlo Results";
            this.chkSimResults.UseVisualStyleBackColor = true;
            this.chkSimResults.CheckedChanged += new System.EventHandler(this.chkSimResults_CheckedChanged);
            // 
            // txtSimFeePerTrade
            // 
            this.txtSimFeePerTrade.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.txtSimFeePerTrade.Location = new System.Drawing.Point(447, 159);
            this.txtSimFeePerTrade.Name = "txtSimFeePerTrade";
            this.txtSimFeePerTrade.Size = new System.Drawing.Size(100, 29);
            this.txtSimFeePerTrade.TabIndex = 2;
            // 
            // txtSimWinRate
            // 
            this.txtSimWinRate.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.txtSimWinRate.Location = new System.Drawing.Point(167, 159);
            this.txtSimWinRate.Name = "txtSimWinRate";
            this.txtSimWinRate.Size = new System.Drawing.Size(100, 29);
            this.txtSimWinRate.TabIndex = 2;
            // 
            // txtSimLossPerLoss
            // 
            this.txtSimLossPerLoss.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.txtSimLossPerLoss.Location = new System.Drawing.Point(447, 119);
            this.txtSimLossPerLoss.Name = "txtSimLossPerLoss";
            this.txtSimLossPerLoss.Size = new System.Drawing.Size(100, 29);
            this.txtSimLossPerLoss.TabIndex = 2;
            // 
            // txtSimTradesPerDay
            // 
            this.txtSimTradesPerDay.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.txtSimTradesPerDay.Location = new System.Drawing.Point(167, 119);
            this.txtSimTradesPerDay.Name = "txtSimTradesPerDay";
            this.txtSimTradesPerDay.Size = new System.Drawing.Size(100, 29);
            this.txtSimTradesPerDay.TabIndex = 2;
            // 
            // txtSimProfitPerWin
            // 
            this.txtSimProfitPerWin.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.txtSimProfitPerWin.Location = new System.Drawing.Point(447, 79);
            this.txtSimProfitPerWin.Name = "txtSimProfitPerWin";
            this.txtSimProfitPerWin.Size = new System.Drawing.Size(100, 29);
            this.txtSimProfitPerWin.TabIndex = 2;
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label22.ForeColor = System.Drawing.Color.White;
            this.label22.Location = new System.Drawing.Point(313, 167);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(102, 21);
            this.label22.TabIndex = 1;
            this.label22.Text = "Fee Per Trade";
            // 
            // txtSimDaysToSim
            // 
            this.txtSimDaysToSim.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.txtSimDaysToSim.Location = new System.Drawing.Point(167, 79);
            this.txtSimDaysToSim.Name = "txtSimDaysToSim";
            this.txtSimDaysToSim.Size = new System.Drawing.Size(100, 29);
            this.txtSimDaysToSim.TabIndex = 2;
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label21.ForeColor = System.Drawing.Color.White;
            this.label21.Location = new System.Drawing.Point(313, 127);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(102, 21);
            this.label21.TabIndex = 1;
            this.label21.Text = "Loss Per Loss";
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label19.ForeColor = System.Drawing.Color.White;
            this.label19.Location = new System.Drawing.Point(33, 167);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(73, 21);
            this.label19.TabIndex = 1;
            this.label19.Text = "Win Rate";
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label20.ForeColor = System.Drawing.Color.White;
            this.label20.Location = new System.Drawing.Point(313, 87);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(106, 21);
            this.label20.TabIndex = 1;
            this.label20.Text = "Profit Per Win";
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label18.ForeColor = System.Drawing.Color.White;
            this.label18.Location = new System.Drawing.Point(33, 127);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(112, 21);
            this.label18.TabIndex = 1;
            this.label18.Text = "Trades Per Day";
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label17.ForeColor = System.Drawing.Color.White;
            this.label17.Location = new System.Drawing.Point(33, 87);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(127, 21);
            this.label17.TabIndex = 1;
            this.label17.Text = "Days to Simulate";
            // 
            // pnlSimSettTop
            // 
            this.pnlSimSettTop.Controls.Add(this.label16);
            this.pnlSimSettTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlSimSettTop.Location = new System.Drawing.Point(0, 0);
            this.pnlSimSettTop.Name = "pnlSimSettTop";
            this.pnlSimSettTop.Size = new System.Drawing.Size(2325, 56);
            this.pnlSimSettTop.TabIndex = 0;
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label16.ForeColor = System.Drawing.Color.White;
            this.label16.Location = new System.Drawing.Point(7, 15);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(338, 30);
            this.label16.TabIndex = 0;
            this.label16.Text = "Monte Carlo Simulator Settings";
            // 
            // chartSim
            // 
            chartArea2.AxisX.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea2.AxisX.Title = "Day";
            chartArea2.AxisY.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea2.AxisY.Title = "Profit (%)";
            chartArea2.Name = "MainArea";
            this.chartSim.ChartAreas.Add(chartArea2);
            this.chartSim.Dock = System.Windows.Forms.DockStyle.Fill;
            legend2.Name = "Legend1";
            this.chartSim.Legends.Add(legend2);
            this.chartSim.Location = new System.Drawing.Point(0, 0);
            this.chartSim.Name = "chartSim";
            series1.ChartArea = "MainArea";
            series1.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            series1.Legend = "Legend1";
            series1.LegendText = "Daily Profit";
            series1.Name = "SeriesDailyProfit";
            series1.XValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Int32;
            series2.ChartArea = "MainArea";
            series2.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            series2.Legend = "Legend1";
            series2.LegendText = "Cummulative Profit";
            series2.Name = "SeriesCumProfit";
            series2.XValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Int32;
            this.chartSim.Series.Add(series1);
            this.chartSim.Series.Add(series2);
            this.chartSim.Size = new System.Drawing.Size(64, 67);
            this.chartSim.TabIndex = 5;
            this.chartSim.Text = "Monte Carlo Simulator Result";
            title1.Name = "Title1";
            title1.Text = "Monte Carlo Simulation of Micro Trading Strategy";
            this.chartSim.Titles.Add(title1);
            // 
            // pnlTradeSimulatorTop
            // 
            this.pnlTradeSimulatorTop.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
            this.pnlTradeSimulatorTop.Controls.Add(this.button1);
            this.pnlTradeSimulatorTop.Controls.Add(this.btnResetSimulator);
            this.pnlTradeSimulatorTop.Controls.Add(this.btnSimExec);
            this.pnlTradeSimulatorTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTradeSimulatorTop.Location = new System.Drawing.Point(0, 0);
            this.pnlTradeSimulatorTop.Name = "pnlTradeSimulatorTop";
            this.pnlTradeSimulatorTop.Size = new System.Drawing.Size(2325, 51);
            this.pnlTradeSimulatorTop.TabIndex = 2;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(228, 13);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(119, 23);
            this.button1.TabIndex = 3;
            this.button1.Text = "Cancel";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click_1);
            // 
            // btnResetSimulator
            // 
            this.btnResetSimulator.Location = new System.Drawing.Point(116, 13);
            this.btnResetSimulator.Name = "btnResetSimulator";
            this.btnResetSimulator.Size = new System.Drawing.Size(92, 23);
            this.btnResetSimulator.TabIndex = 1;
            this.btnResetSimulator.Text = "Reset Simulator";
            this.btnResetSimulator.UseVisualStyleBackColor = true;
            this.btnResetSimulator.Click += new System.EventHandler(this.btnResetSimulator_Click);
            // 
            // btnSimExec
            // 
            this.btnSimExec.Location = new System.Drawing.Point(23, 13);
            this.btnSimExec.Name = "btnSimExec";
            this.btnSimExec.Size = new System.Drawing.Size(75, 23);
            this.btnSimExec.TabIndex = 0;
            this.btnSimExec.Text = "Run Simulator";
            this.btnSimExec.UseVisualStyleBackColor = true;
            this.btnSimExec.Click += new System.EventHandler(this.btnSimExec_Click);
            // 
            // tbpFuture
            // 
            this.tbpFuture.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
            this.tbpFuture.Controls.Add(this.pnlFutureMain);
            this.tbpFuture.Location = new System.Drawing.Point(4, 22);
            this.tbpFuture.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.tbpFuture.Name = "tbpFuture";
            this.tbpFuture.Size = new System.Drawing.Size(1752, 587);
            this.tbpFuture.TabIndex = 5;
            this.tbpFuture.Text = "Future Advisory";
            // 
            // pnlFutureMain
            // 
            this.pnlFutureMain.Controls.Add(this.pnlFutureCenter);
            this.pnlFutureMain.Controls.Add(this.pnlFutureTop);
            this.pnlFutureMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlFutureMain.Location = new System.Drawing.Point(0, 0);
            this.pnlFutureMain.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.pnlFutureMain.Name = "pnlFutureMain";
            this.pnlFutureMain.Size = new System.Drawing.Size(1752, 587);
            this.pnlFutureMain.TabIndex = 0;
            // 
            // pnlFutureCenter
            // 
            this.pnlFutureCenter.Controls.Add(this.tableLayoutPanel1);
            this.pnlFutureCenter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlFutureCenter.Location = new System.Drawing.Point(0, 199);
            this.pnlFutureCenter.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.pnlFutureCenter.Name = "pnlFutureCenter";
            this.pnlFutureCenter.Size = new System.Drawing.Size(1752, 388);
            this.pnlFutureCenter.TabIndex = 1;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.grbSignalRecom, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.grpTradeDetailsFuture, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.grbDisclaimer, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.grbSignalGraph, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.grpSummaryFuture, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 5;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 57.66423F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 42.33577F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 168F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 199F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 72F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(1752, 388);
            this.tableLayoutPanel1.TabIndex = 22;
            // 
            // grbSignalRecom
            // 
            this.grbSignalRecom.BackColor = System.Drawing.Color.FromArgb(32, 32, 70);
            this.grbSignalRecom.Controls.Add(this.txtFutureRecDetails);
            this.grbSignalRecom.Controls.Add(this.pictureBox2);
            this.grbSignalRecom.Controls.Add(this.lblFutureRecommend);
            this.grbSignalRecom.Controls.Add(this.label43);
            this.grbSignalRecom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grbSignalRecom.ForeColor = System.Drawing.Color.White;
            this.grbSignalRecom.Location = new System.Drawing.Point(1, 119);
            this.grbSignalRecom.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.grbSignalRecom.Name = "grbSignalRecom";
            this.grbSignalRecom.Padding = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.grbSignalRecom.Size = new System.Drawing.Size(1750, 197);
            this.grbSignalRecom.TabIndex = 4;
            this.grbSignalRecom.TabStop = false;
            this.grbSignalRecom.Text = "Signal Recommendation ";
            // 
            // txtFutureRecDetails
            // 
            this.txtFutureRecDetails.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.txtFutureRecDetails.Location = new System.Drawing.Point(1, 79);
            this.txtFutureRecDetails.Multiline = true;
            this.txtFutureRecDetails.Name = "txtFutureRecDetails";
            this.txtFutureRecDetails.ReadOnly = true;
            this.txtFutureRecDetails.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtFutureRecDetails.Size = new System.Drawing.Size(1748, 117);
            this.txtFutureRecDetails.TabIndex = 7;
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = ((System.Drawing.Image) (resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.Location = new System.Drawing.Point(16, 12);
            this.pictureBox2.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(64, 63);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox2.TabIndex = 2;
            this.pictureBox2.TabStop = false;
            // 
            // lblFutureRecommend
            // 
            this.lblFutureRecommend.AutoSize = true;
            this.lblFutureRecommend.ForeColor = System.Drawing.Color.Aqua;
            this.lblFutureRecommend.Location = new System.Drawing.Point(95, 39);
            this.lblFutureRecommend.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.lblFutureRecommend.Name = "lblFutureRecommend";
            this.lblFutureRecommend.Size = new System.Drawing.Size(0, 13);
            this.lblFutureRecommend.TabIndex = 1;
            // 
            // label43
            // 
            this.label43.AutoSize = true;
            this.label43.ForeColor = System.Drawing.Color.Orange;
            this.label43.Location = new System.Drawing.Point(95, 23);
            this.label43.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label43.Name = "label43";
            this.label43.Size = new System.Drawing.Size(125, 13);
            this.label43.TabIndex = 0;
            this.label43.Text = "Recommended Advisory:";
            // 
            // grpTradeDetailsFuture
            // 
            this.grpTradeDetailsFuture.Controls.Add(this.pnlGridFuture);
            this.grpTradeDetailsFuture.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpTradeDetailsFuture.ForeColor = System.Drawing.Color.White;
            this.grpTradeDetailsFuture.Location = new System.Drawing.Point(1, -49);
            this.grpTradeDetailsFuture.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.grpTradeDetailsFuture.Name = "grpTradeDetailsFuture";
            this.grpTradeDetailsFuture.Padding = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.grpTradeDetailsFuture.Size = new System.Drawing.Size(1750, 166);
            this.grpTradeDetailsFuture.TabIndex = 25;
            this.grpTradeDetailsFuture.TabStop = false;
            this.grpTradeDetailsFuture.Text = "Trade Details in this Analysis";
            // 
            // pnlGridFuture
            // 
            this.pnlGridFuture.AutoScroll = true;
            this.pnlGridFuture.Controls.Add(this.dgrFuture);
            this.pnlGridFuture.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlGridFuture.Location = new System.Drawing.Point(1, 14);
            this.pnlGridFuture.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.pnlGridFuture.Name = "pnlGridFuture";
            this.pnlGridFuture.Size = new System.Drawing.Size(1748, 151);
            this.pnlGridFuture.TabIndex = 0;
            // 
            // dgrFuture
            // 
            this.dgrFuture.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgrFuture.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgrFuture.Location = new System.Drawing.Point(0, 0);
            this.dgrFuture.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.dgrFuture.Name = "dgrFuture";
            this.dgrFuture.ReadOnly = true;
            this.dgrFuture.RowHeadersWidth = 51;
            this.dgrFuture.RowTemplate.Height = 24;
            this.dgrFuture.Size = new System.Drawing.Size(1748, 151);
            this.dgrFuture.TabIndex = 1;
            // 
            // grbDisclaimer
            // 
            this.grbDisclaimer.BackColor = System.Drawing.Color.FromArgb(32, 32, 70);
            this.grbDisclaimer.Controls.Add(this.txtdisclaimer);
            this.grbDisclaimer.Controls.Add(this.pictureBox3);
            this.grbDisclaimer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grbDisclaimer.ForeColor = System.Drawing.Color.White;
            this.grbDisclaimer.Location = new System.Drawing.Point(1, 318);
            this.grbDisclaimer.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.grbDisclaimer.Name = "grbDisclaimer";
            this.grbDisclaimer.Padding = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.grbDisclaimer.Size = new System.Drawing.Size(1750, 70);
            this.grbDisclaimer.TabIndex = 21;
            this.grbDisclaimer.TabStop = false;
            this.grbDisclaimer.Text = "Disclaimer";
            // 
            // txtdisclaimer
            // 
            this.txtdisclaimer.BackColor = System.Drawing.Color.FromArgb(32, 32, 70);
            this.txtdisclaimer.ForeColor = System.Drawing.Color.White;
            this.txtdisclaimer.Location = new System.Drawing.Point(97, 13);
            this.txtdisclaimer.Multiline = true;
            this.txtdisclaimer.Name = "txtdisclaimer";
            this.txtdisclaimer.ReadOnly = true;
            this.txtdisclaimer.Size = new System.Drawing.Size(1424, 59);
            this.txtdisclaimer.TabIndex = 8;
            this.txtdisclaimer.Text = resources.GetString("txtdisclaimer.Text");
            // 
            // pictureBox3
            // 
            this.pictureBox3.Image = ((System.Drawing.Image) (resources.GetObject("pictureBox3.Image")));
            this.pictureBox3.Location = new System.Drawing.Point(16, 12);
            this.pictureBox3.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(64, 63);
            this.pictureBox3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox3.TabIndex = 2;
            this.pictureBox3.TabStop = false;
            // 
            // grbSignalGraph
            // 
            this.grbSignalGraph.BackColor = System.Drawing.Color.FromArgb(32, 32, 70);
            this.grbSignalGraph.Controls.Add(this.pnlFutureGraphPrice);
            this.grbSignalGraph.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grbSignalGraph.ForeColor = System.Drawing.Color.White;
            this.grbSignalGraph.Location = new System.Drawing.Point(1, -28);
            this.grbSignalGraph.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.grbSignalGraph.Name = "grbSignalGraph";
            this.grbSignalGraph.Padding = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.grbSignalGraph.Size = new System.Drawing.Size(1750, 1);
            this.grbSignalGraph.TabIndex = 22;
            this.grbSignalGraph.TabStop = false;
            this.grbSignalGraph.Text = "Signal Graph";
            // 
            // pnlFutureGraphPrice
            // 
            this.pnlFutureGraphPrice.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlFutureGraphPrice.Location = new System.Drawing.Point(1, 14);
            this.pnlFutureGraphPrice.Name = "pnlFutureGraphPrice";
            this.pnlFutureGraphPrice.Size = new System.Drawing.Size(1748, 0);
            this.pnlFutureGraphPrice.TabIndex = 20;
            // 
            // grpSummaryFuture
            // 
            this.grpSummaryFuture.Controls.Add(this.label47);
            this.grpSummaryFuture.Controls.Add(this.lblFutTp2);
            this.grpSummaryFuture.Controls.Add(this.lblFutTp1);
            this.grpSummaryFuture.Controls.Add(this.lblFutSignal);
            this.grpSummaryFuture.Controls.Add(this.lblFutLoss);
            this.grpSummaryFuture.Controls.Add(this.lblFutEntry);
            this.grpSummaryFuture.Controls.Add(this.label51);
            this.grpSummaryFuture.Controls.Add(this.label49);
            this.grpSummaryFuture.Controls.Add(this.label46);
            this.grpSummaryFuture.Controls.Add(this.label41);
            this.grpSummaryFuture.Controls.Add(this.label45);
            this.grpSummaryFuture.Controls.Add(this.label44);
            this.grpSummaryFuture.Controls.Add(this.label40);
            this.grpSummaryFuture.Controls.Add(this.lblPnlFutureLBack);
            this.grpSummaryFuture.Controls.Add(this.LblFutureRsi);
            this.grpSummaryFuture.Controls.Add(this.LblFutureAtr);
            this.grpSummaryFuture.Controls.Add(this.lblFutureConfidence);
            this.grpSummaryFuture.Controls.Add(this.label39);
            this.grpSummaryFuture.Controls.Add(this.lblFutureTrend);
            this.grpSummaryFuture.Controls.Add(this.label38);
            this.grpSummaryFuture.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpSummaryFuture.ForeColor = System.Drawing.Color.White;
            this.grpSummaryFuture.Location = new System.Drawing.Point(1, 1);
            this.grpSummaryFuture.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.grpSummaryFuture.Name = "grpSummaryFuture";
            this.grpSummaryFuture.Padding = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.grpSummaryFuture.Size = new System.Drawing.Size(1750, 1);
            this.grpSummaryFuture.TabIndex = 0;
            this.grpSummaryFuture.TabStop = false;
            this.grpSummaryFuture.Text = "Summary Card";
            // 
            // label47
            // 
            this.label47.ForeColor = System.Drawing.Color.White;
            this.label47.Location = new System.Drawing.Point(531, 53);
            this.label47.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label47.Name = "label47";
            this.label47.Size = new System.Drawing.Size(76, 15);
            this.label47.TabIndex = 9;
            this.label47.Text = "Stop Loss :";
            this.label47.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lblFutTp2
            // 
            this.lblFutTp2.AutoSize = true;
            this.lblFutTp2.ForeColor = System.Drawing.Color.Lime;
            this.lblFutTp2.Location = new System.Drawing.Point(1073, 53);
            this.lblFutTp2.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.lblFutTp2.Name = "lblFutTp2";
            this.lblFutTp2.Size = new System.Drawing.Size(10, 13);
            this.lblFutTp2.TabIndex = 8;
            this.lblFutTp2.Text = " ";
            // 
            // lblFutTp1
            // 
            this.lblFutTp1.AutoSize = true;
            this.lblFutTp1.ForeColor = System.Drawing.Color.Lime;
            this.lblFutTp1.Location = new System.Drawing.Point(831, 53);
            this.lblFutTp1.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.lblFutTp1.Name = "lblFutTp1";
            this.lblFutTp1.Size = new System.Drawing.Size(10, 13);
            this.lblFutTp1.TabIndex = 8;
            this.lblFutTp1.Text = " ";
            // 
            // lblFutSignal
            // 
            this.lblFutSignal.AutoSize = true;
            this.lblFutSignal.ForeColor = System.Drawing.Color.Lime;
            this.lblFutSignal.Location = new System.Drawing.Point(801, 32);
            this.lblFutSignal.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.lblFutSignal.Name = "lblFutSignal";
            this.lblFutSignal.Size = new System.Drawing.Size(10, 13);
            this.lblFutSignal.TabIndex = 8;
            this.lblFutSignal.Text = " ";
            // 
            // lblFutLoss
            // 
            this.lblFutLoss.AutoSize = true;
            this.lblFutLoss.ForeColor = System.Drawing.Color.Lime;
            this.lblFutLoss.Location = new System.Drawing.Point(609, 55);
            this.lblFutLoss.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.lblFutLoss.Name = "lblFutLoss";
            this.lblFutLoss.Size = new System.Drawing.Size(10, 13);
            this.lblFutLoss.TabIndex = 8;
            this.lblFutLoss.Text = " ";
            // 
            // lblFutEntry
            // 
            this.lblFutEntry.AutoSize = true;
            this.lblFutEntry.ForeColor = System.Drawing.Color.Lime;
            this.lblFutEntry.Location = new System.Drawing.Point(449, 55);
            this.lblFutEntry.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.lblFutEntry.Name = "lblFutEntry";
            this.lblFutEntry.Size = new System.Drawing.Size(10, 13);
            this.lblFutEntry.TabIndex = 8;
            this.lblFutEntry.Text = " ";
            // 
            // label51
            // 
            this.label51.AutoSize = true;
            this.label51.ForeColor = System.Drawing.Color.White;
            this.label51.Location = new System.Drawing.Point(999, 53);
            this.label51.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label51.Name = "label51";
            this.label51.Size = new System.Drawing.Size(74, 13);
            this.label51.TabIndex = 7;
            this.label51.Text = "Take Profit 2 :";
            // 
            // label49
            // 
            this.label49.AutoSize = true;
            this.label49.ForeColor = System.Drawing.Color.White;
            this.label49.Location = new System.Drawing.Point(757, 53);
            this.label49.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label49.Name = "label49";
            this.label49.Size = new System.Drawing.Size(74, 13);
            this.label49.TabIndex = 7;
            this.label49.Text = "Take Profit 1 :";
            // 
            // label46
            // 
            this.label46.AutoSize = true;
            this.label46.ForeColor = System.Drawing.Color.White;
            this.label46.Location = new System.Drawing.Point(400, 53);
            this.label46.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label46.Name = "label46";
            this.label46.Size = new System.Drawing.Size(40, 13);
            this.label46.TabIndex = 7;
            this.label46.Text = "Entry  :";
            // 
            // label41
            // 
            this.label41.AutoSize = true;
            this.label41.ForeColor = System.Drawing.Color.White;
            this.label41.Location = new System.Drawing.Point(759, 32);
            this.label41.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label41.Name = "label41";
            this.label41.Size = new System.Drawing.Size(42, 13);
            this.label41.TabIndex = 7;
            this.label41.Text = "Signal :";
            // 
            // label45
            // 
            this.label45.AutoSize = true;
            this.label45.ForeColor = System.Drawing.Color.DarkOrange;
            this.label45.Location = new System.Drawing.Point(400, 32);
            this.label45.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label45.Name = "label45";
            this.label45.Size = new System.Drawing.Size(92, 13);
            this.label45.TabIndex = 6;
            this.label45.Text = "PNL (LoopBack) :";
            // 
            // label44
            // 
            this.label44.AutoSize = true;
            this.label44.ForeColor = System.Drawing.Color.DarkOrange;
            this.label44.Location = new System.Drawing.Point(229, 53);
            this.label44.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label44.Name = "label44";
            this.label44.Size = new System.Drawing.Size(35, 13);
            this.label44.TabIndex = 5;
            this.label44.Text = "ATR :";
            // 
            // label40
            // 
            this.label40.AutoSize = true;
            this.label40.ForeColor = System.Drawing.Color.DarkOrange;
            this.label40.Location = new System.Drawing.Point(233, 32);
            this.label40.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label40.Name = "label40";
            this.label40.Size = new System.Drawing.Size(31, 13);
            this.label40.TabIndex = 4;
            this.label40.Text = "RSI :";
            // 
            // lblPnlFutureLBack
            // 
            this.lblPnlFutureLBack.AutoSize = true;
            this.lblPnlFutureLBack.ForeColor = System.Drawing.Color.Lime;
            this.lblPnlFutureLBack.Location = new System.Drawing.Point(496, 32);
            this.lblPnlFutureLBack.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.lblPnlFutureLBack.Name = "lblPnlFutureLBack";
            this.lblPnlFutureLBack.Size = new System.Drawing.Size(10, 13);
            this.lblPnlFutureLBack.TabIndex = 3;
            this.lblPnlFutureLBack.Text = " ";
            // 
            // LblFutureRsi
            // 
            this.LblFutureRsi.AutoSize = true;
            this.LblFutureRsi.ForeColor = System.Drawing.Color.Lime;
            this.LblFutureRsi.Location = new System.Drawing.Point(268, 32);
            this.LblFutureRsi.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.LblFutureRsi.Name = "LblFutureRsi";
            this.LblFutureRsi.Size = new System.Drawing.Size(10, 13);
            this.LblFutureRsi.TabIndex = 3;
            this.LblFutureRsi.Text = " ";
            // 
            // LblFutureAtr
            // 
            this.LblFutureAtr.AutoSize = true;
            this.LblFutureAtr.ForeColor = System.Drawing.Color.Lime;
            this.LblFutureAtr.Location = new System.Drawing.Point(268, 53);
            this.LblFutureAtr.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.LblFutureAtr.Name = "LblFutureAtr";
            this.LblFutureAtr.Size = new System.Drawing.Size(10, 13);
            this.LblFutureAtr.TabIndex = 3;
            this.LblFutureAtr.Text = " ";
            // 
            // lblFutureConfidence
            // 
            this.lblFutureConfidence.AutoSize = true;
            this.lblFutureConfidence.ForeColor = System.Drawing.Color.Lime;
            this.lblFutureConfidence.Location = new System.Drawing.Point(103, 53);
            this.lblFutureConfidence.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.lblFutureConfidence.Name = "lblFutureConfidence";
            this.lblFutureConfidence.Size = new System.Drawing.Size(10, 13);
            this.lblFutureConfidence.TabIndex = 3;
            this.lblFutureConfidence.Text = " ";
            // 
            // label39
            // 
            this.label39.AutoSize = true;
            this.label39.ForeColor = System.Drawing.Color.Gold;
            this.label39.Location = new System.Drawing.Point(17, 53);
            this.label39.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label39.Name = "label39";
            this.label39.Size = new System.Drawing.Size(67, 13);
            this.label39.TabIndex = 2;
            this.label39.Text = "Confidence :";
            // 
            // lblFutureTrend
            // 
            this.lblFutureTrend.AutoSize = true;
            this.lblFutureTrend.ForeColor = System.Drawing.Color.Aqua;
            this.lblFutureTrend.Location = new System.Drawing.Point(103, 32);
            this.lblFutureTrend.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.lblFutureTrend.Name = "lblFutureTrend";
            this.lblFutureTrend.Size = new System.Drawing.Size(10, 13);
            this.lblFutureTrend.TabIndex = 1;
            this.lblFutureTrend.Text = " ";
            // 
            // label38
            // 
            this.label38.AutoSize = true;
            this.label38.ForeColor = System.Drawing.Color.DarkOrange;
            this.label38.Location = new System.Drawing.Point(15, 32);
            this.label38.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.label38.Name = "label38";
            this.label38.Size = new System.Drawing.Size(86, 13);
            this.label38.TabIndex = 0;
            this.label38.Text = "Trend Direction :";
            // 
            // pnlFutureTop
            // 
            this.pnlFutureTop.BackColor = System.Drawing.Color.Black;
            this.pnlFutureTop.Controls.Add(this.chkAdaptiveAllocation);
            this.pnlFutureTop.Controls.Add(this.chkUseTP2);
            this.pnlFutureTop.Controls.Add(this.btnRebuildSignal);
            this.pnlFutureTop.Controls.Add(this.chkUseML);
            this.pnlFutureTop.Controls.Add(this.btnBinDashboard);
            this.pnlFutureTop.Controls.Add(this.chkMicroFlipAllow);
            this.pnlFutureTop.Controls.Add(this.chkSendReject);
            this.pnlFutureTop.Controls.Add(this.chkFutAutoExec);
            this.pnlFutureTop.Controls.Add(this.btnGenSummary);
            this.pnlFutureTop.Controls.Add(this.label58);
            this.pnlFutureTop.Controls.Add(this.nupReportTime);
            this.pnlFutureTop.Controls.Add(this.label57);
            this.pnlFutureTop.Controls.Add(this.btnExecuteFuture);
            this.pnlFutureTop.Controls.Add(this.nupExpiryAge);
            this.pnlFutureTop.Controls.Add(this.nupAdvisorInterval);
            this.pnlFutureTop.Controls.Add(this.nupConfTh);
            this.pnlFutureTop.Controls.Add(this.nupConfML);
            this.pnlFutureTop.Controls.Add(this.nupBtcPercent);
            this.pnlFutureTop.Controls.Add(this.nupBtcTrade);
            this.pnlFutureTop.Controls.Add(this.nupLeverage);
            this.pnlFutureTop.Controls.Add(this.cboFutureTF);
            this.pnlFutureTop.Controls.Add(this.label53);
            this.pnlFutureTop.Controls.Add(this.label55);
            this.pnlFutureTop.Controls.Add(this.label56);
            this.pnlFutureTop.Controls.Add(this.label52);
            this.pnlFutureTop.Controls.Add(this.label50);
            this.pnlFutureTop.Controls.Add(this.lblFutBTCToTrade);
            this.pnlFutureTop.Controls.Add(this.lblFutMaxBTC);
            this.pnlFutureTop.Controls.Add(this.label54);
            this.pnlFutureTop.Controls.Add(this.label60);
            this.pnlFutureTop.Controls.Add(this.label48);
            this.pnlFutureTop.Controls.Add(this.label42);
            this.pnlFutureTop.Controls.Add(this.btnFutureSchedule);
            this.pnlFutureTop.Controls.Add(this.btnFutureExport);
            this.pnlFutureTop.Controls.Add(this.btnMLReplay);
            this.pnlFutureTop.Controls.Add(this.btnMLEval);
            this.pnlFutureTop.Controls.Add(this.btnBuildML);
            this.pnlFutureTop.Controls.Add(this.btnFutureAnalisis);
            this.pnlFutureTop.Controls.Add(this.cboFutureModelType);
            this.pnlFutureTop.Controls.Add(this.label36);
            this.pnlFutureTop.Controls.Add(this.label35);
            this.pnlFutureTop.Controls.Add(this.label34);
            this.pnlFutureTop.Controls.Add(this.label33);
            this.pnlFutureTop.Controls.Add(this.label37);
            this.pnlFutureTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlFutureTop.Location = new System.Drawing.Point(0, 0);
            this.pnlFutureTop.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.pnlFutureTop.Name = "pnlFutureTop";
            this.pnlFutureTop.Size = new System.Drawing.Size(1752, 199);
            this.pnlFutureTop.TabIndex = 1;
            // 
            // chkAdaptiveAllocation
            // 
            this.chkAdaptiveAllocation.AutoSize = true;
            this.chkAdaptiveAllocation.ForeColor = System.Drawing.Color.White;
            this.chkAdaptiveAllocation.Location = new System.Drawing.Point(1205, 31);
            this.chkAdaptiveAllocation.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.chkAdaptiveAllocation.Name = "chkAdaptiveAllocation";
            this.chkAdaptiveAllocation.Size = new System.Drawing.Size(139, 17);
            this.chkAdaptiveAllocation.TabIndex = 21;
            this.chkAdaptiveAllocation.Text = "Use Adaptive Allocation";
            this.chkAdaptiveAllocation.UseVisualStyleBackColor = true;
            // 
            // chkUseTP2
            // 
            this.chkUseTP2.AutoSize = true;
            this.chkUseTP2.Checked = true;
            this.chkUseTP2.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkUseTP2.ForeColor = System.Drawing.Color.White;
            this.chkUseTP2.Location = new System.Drawing.Point(918, 31);
            this.chkUseTP2.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.chkUseTP2.Name = "chkUseTP2";
            this.chkUseTP2.Size = new System.Drawing.Size(68, 17);
            this.chkUseTP2.TabIndex = 21;
            this.chkUseTP2.Text = "Use TP2";
            this.chkUseTP2.UseVisualStyleBackColor = true;
            // 
            // btnRebuildSignal
            // 
            this.btnRebuildSignal.BackColor = System.Drawing.Color.Green;
            this.btnRebuildSignal.ForeColor = System.Drawing.Color.White;
            this.btnRebuildSignal.Location = new System.Drawing.Point(1122, 135);
            this.btnRebuildSignal.Name = "btnRebuildSignal";
            this.btnRebuildSignal.Size = new System.Drawing.Size(129, 23);
            this.btnRebuildSignal.TabIndex = 20;
            this.btnRebuildSignal.Text = "Rebuild Signals";
            this.btnRebuildSignal.UseVisualStyleBackColor = false;
            this.btnRebuildSignal.Click += new System.EventHandler(this.btnRebuildSignal_Click);
            // 
            // chkUseML
            // 
            this.chkUseML.AutoSize = true;
            this.chkUseML.Checked = true;
            this.chkUseML.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkUseML.ForeColor = System.Drawing.Color.White;
            this.chkUseML.Location = new System.Drawing.Point(637, 84);
            this.chkUseML.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.chkUseML.Name = "chkUseML";
            this.chkUseML.Size = new System.Drawing.Size(92, 17);
            this.chkUseML.TabIndex = 19;
            this.chkUseML.Text = "Use ML Logic";
            this.chkUseML.UseVisualStyleBackColor = true;
            // 
            // btnBinDashboard
            // 
            this.btnBinDashboard.BackColor = System.Drawing.Color.Green;
            this.btnBinDashboard.ForeColor = System.Drawing.Color.White;
            this.btnBinDashboard.Location = new System.Drawing.Point(975, 135);
            this.btnBinDashboard.Name = "btnBinDashboard";
            this.btnBinDashboard.Size = new System.Drawing.Size(129, 23);
            this.btnBinDashboard.TabIndex = 18;
            this.btnBinDashboard.Text = "Binance Dashboard";
            this.btnBinDashboard.UseVisualStyleBackColor = false;
            this.btnBinDashboard.Click += new System.EventHandler(this.btnBinDashboard_Click);
            // 
            // chkMicroFlipAllow
            // 
            this.chkMicroFlipAllow.AutoSize = true;
            this.chkMicroFlipAllow.ForeColor = System.Drawing.Color.White;
            this.chkMicroFlipAllow.Location = new System.Drawing.Point(758, 31);
            this.chkMicroFlipAllow.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.chkMicroFlipAllow.Name = "chkMicroFlipAllow";
            this.chkMicroFlipAllow.Size = new System.Drawing.Size(99, 17);
            this.chkMicroFlipAllow.TabIndex = 17;
            this.chkMicroFlipAllow.Text = "Allow Micro Flip";
            this.chkMicroFlipAllow.UseVisualStyleBackColor = true;
            this.chkMicroFlipAllow.CheckedChanged += new System.EventHandler(this.chkMicroFlipAllow_CheckedChanged);
            // 
            // chkSendReject
            // 
            this.chkSendReject.AutoSize = true;
            this.chkSendReject.ForeColor = System.Drawing.Color.White;
            this.chkSendReject.Location = new System.Drawing.Point(637, 35);
            this.chkSendReject.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.chkSendReject.Name = "chkSendReject";
            this.chkSendReject.Size = new System.Drawing.Size(104, 17);
            this.chkSendReject.TabIndex = 17;
            this.chkSendReject.Text = "Send Rejections";
            this.chkSendReject.UseVisualStyleBackColor = true;
            this.chkSendReject.CheckedChanged += new System.EventHandler(this.chkSendReject_CheckedChanged);
            // 
            // chkFutAutoExec
            // 
            this.chkFutAutoExec.AutoSize = true;
            this.chkFutAutoExec.ForeColor = System.Drawing.Color.White;
            this.chkFutAutoExec.Location = new System.Drawing.Point(637, 59);
            this.chkFutAutoExec.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.chkFutAutoExec.Name = "chkFutAutoExec";
            this.chkFutAutoExec.Size = new System.Drawing.Size(90, 17);
            this.chkFutAutoExec.TabIndex = 17;
            this.chkFutAutoExec.Text = "Auto Execute";
            this.chkFutAutoExec.UseVisualStyleBackColor = true;
            this.chkFutAutoExec.CheckedChanged += new System.EventHandler(this.chkFutAutoExec_CheckedChanged);
            // 
            // btnGenSummary
            // 
            this.btnGenSummary.BackColor = System.Drawing.Color.Green;
            this.btnGenSummary.ForeColor = System.Drawing.Color.White;
            this.btnGenSummary.Location = new System.Drawing.Point(1201, 105);
            this.btnGenSummary.Name = "btnGenSummary";
            this.btnGenSummary.Size = new System.Drawing.Size(100, 23);
            this.btnGenSummary.TabIndex = 16;
            this.btnGenSummary.Text = "Gen Summary";
            this.btnGenSummary.UseVisualStyleBackColor = false;
            this.btnGenSummary.Click += new System.EventHandler(this.btnGenSummary_Click);
            // 
            // label58
            // 
            this.label58.AutoSize = true;
            this.label58.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label58.ForeColor = System.Drawing.Color.White;
            this.label58.Location = new System.Drawing.Point(1075, 52);
            this.label58.Name = "label58";
            this.label58.Size = new System.Drawing.Size(130, 19);
            this.label58.TabIndex = 15;
            this.label58.Text = "(Interval Seconds)";
            // 
            // nupReportTime
            // 
            this.nupReportTime.Increment = new decimal(new int[] {
            60,
            0,
            0,
            0});
            this.nupReportTime.Location = new System.Drawing.Point(1079, 73);
            this.nupReportTime.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.nupReportTime.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.nupReportTime.Minimum = new decimal(new int[] {
            3600,
            0,
            0,
            0});
            this.nupReportTime.Name = "nupReportTime";
            this.nupReportTime.Size = new System.Drawing.Size(96, 20);
            this.nupReportTime.TabIndex = 14;
            this.toolTip1.SetToolTip(this.nupReportTime, "Interval in seconds that a summary report of the advisory evaluation performance");
            this.nupReportTime.Value = new decimal(new int[] {
            86400,
            0,
            0,
            0});
            this.nupReportTime.ValueChanged += new System.EventHandler(this.nupReportTime_ValueChanged);
            // 
            // label57
            // 
            this.label57.AutoSize = true;
            this.label57.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label57.ForeColor = System.Drawing.Color.White;
            this.label57.Location = new System.Drawing.Point(1075, 32);
            this.label57.Name = "label57";
            this.label57.Size = new System.Drawing.Size(76, 19);
            this.label57.TabIndex = 13;
            this.label57.Text = "Reporting";
            // 
            // btnExecuteFuture
            // 
            this.btnExecuteFuture.BackColor = System.Drawing.Color.Green;
            this.btnExecuteFuture.ForeColor = System.Drawing.Color.White;
            this.btnExecuteFuture.Location = new System.Drawing.Point(1089, 105);
            this.btnExecuteFuture.Name = "btnExecuteFuture";
            this.btnExecuteFuture.Size = new System.Drawing.Size(100, 23);
            this.btnExecuteFuture.TabIndex = 12;
            this.btnExecuteFuture.Text = "Execute Future";
            this.btnExecuteFuture.UseVisualStyleBackColor = false;
            this.btnExecuteFuture.Click += new System.EventHandler(this.btnExecuteFuture_Click);
            // 
            // nupExpiryAge
            // 
            this.nupExpiryAge.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nupExpiryAge.Location = new System.Drawing.Point(1697, 113);
            this.nupExpiryAge.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.nupExpiryAge.Maximum = new decimal(new int[] {
            72,
            0,
            0,
            0});
            this.nupExpiryAge.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.nupExpiryAge.Name = "nupExpiryAge";
            this.nupExpiryAge.Size = new System.Drawing.Size(43, 20);
            this.nupExpiryAge.TabIndex = 11;
            this.nupExpiryAge.Value = new decimal(new int[] {
            23,
            0,
            0,
            0});
            this.nupExpiryAge.ValueChanged += new System.EventHandler(this.nupAdvisorInterval_ValueChanged);
            // 
            // nupAdvisorInterval
            // 
            this.nupAdvisorInterval.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nupAdvisorInterval.Location = new System.Drawing.Point(1448, 113);
            this.nupAdvisorInterval.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.nupAdvisorInterval.Maximum = new decimal(new int[] {
            3600,
            0,
            0,
            0});
            this.nupAdvisorInterval.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.nupAdvisorInterval.Name = "nupAdvisorInterval";
            this.nupAdvisorInterval.Size = new System.Drawing.Size(96, 20);
            this.nupAdvisorInterval.TabIndex = 11;
            this.toolTip1.SetToolTip(this.nupAdvisorInterval, "Interval in seconds to automatic run the advisory");
            this.nupAdvisorInterval.Value = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.nupAdvisorInterval.ValueChanged += new System.EventHandler(this.nupAdvisorInterval_ValueChanged);
            // 
            // nupConfTh
            // 
            this.nupConfTh.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nupConfTh.Location = new System.Drawing.Point(1566, 73);
            this.nupConfTh.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.nupConfTh.Name = "nupConfTh";
            this.nupConfTh.Size = new System.Drawing.Size(96, 20);
            this.nupConfTh.TabIndex = 11;
            this.nupConfTh.Value = new decimal(new int[] {
            80,
            0,
            0,
            0});
            // 
            // nupConfML
            // 
            this.nupConfML.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nupConfML.Location = new System.Drawing.Point(637, 137);
            this.nupConfML.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.nupConfML.Name = "nupConfML";
            this.nupConfML.Size = new System.Drawing.Size(96, 20);
            this.nupConfML.TabIndex = 11;
            this.toolTip1.SetToolTip(this.nupConfML, "% of Max ML Threashold to Ignore");
            this.nupConfML.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            // 
            // nupBtcPercent
            // 
            this.nupBtcPercent.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nupBtcPercent.Location = new System.Drawing.Point(1449, 72);
            this.nupBtcPercent.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.nupBtcPercent.Name = "nupBtcPercent";
            this.nupBtcPercent.Size = new System.Drawing.Size(96, 20);
            this.nupBtcPercent.TabIndex = 11;
            this.toolTip1.SetToolTip(this.nupBtcPercent, "How much of available USDT balance will be exposed");
            this.nupBtcPercent.Value = new decimal(new int[] {
            100,
            0,
            0,
            0});
            // 
            // nupBtcTrade
            // 
            this.nupBtcTrade.Location = new System.Drawing.Point(1313, 73);
            this.nupBtcTrade.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.nupBtcTrade.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.nupBtcTrade.Name = "nupBtcTrade";
            this.nupBtcTrade.Size = new System.Drawing.Size(96, 20);
            this.nupBtcTrade.TabIndex = 11;
            // 
            // nupLeverage
            // 
            this.nupLeverage.Increment = new decimal(new int[] {
            25,
            0,
            0,
            0});
            this.nupLeverage.Location = new System.Drawing.Point(1207, 73);
            this.nupLeverage.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.nupLeverage.Maximum = new decimal(new int[] {
            150,
            0,
            0,
            0});
            this.nupLeverage.Name = "nupLeverage";
            this.nupLeverage.Size = new System.Drawing.Size(96, 20);
            this.nupLeverage.TabIndex = 11;
            this.toolTip1.SetToolTip(this.nupLeverage, "Multiplier of the available balance will be use for future trend");
            this.nupLeverage.Value = new decimal(new int[] {
            60,
            0,
            0,
            0});
            // 
            // cboFutureTF
            // 
            this.cboFutureTF.FormattingEnabled = true;
            this.cboFutureTF.Items.AddRange(new object[] {
            "1m",
            "5m",
            "15m",
            "1h",
            "4h",
            "12h",
            "24h"});
            this.cboFutureTF.Location = new System.Drawing.Point(919, 71);
            this.cboFutureTF.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.cboFutureTF.Name = "cboFutureTF";
            this.cboFutureTF.Size = new System.Drawing.Size(152, 21);
            this.cboFutureTF.TabIndex = 10;
            this.cboFutureTF.Text = "24h";
            // 
            // label53
            // 
            this.label53.AutoSize = true;
            this.label53.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label53.ForeColor = System.Drawing.Color.White;
            this.label53.Location = new System.Drawing.Point(1563, 113);
            this.label53.Name = "label53";
            this.label53.Size = new System.Drawing.Size(129, 19);
            this.label53.TabIndex = 9;
            this.label53.Text = "Expiry Max Hours";
            // 
            // label55
            // 
            this.label55.AutoSize = true;
            this.label55.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label55.ForeColor = System.Drawing.Color.White;
            this.label55.Location = new System.Drawing.Point(1445, 93);
            this.label55.Name = "label55";
            this.label55.Size = new System.Drawing.Size(190, 19);
            this.label55.TabIndex = 9;
            this.label55.Text = "Schedule Interval(Seconds)";
            // 
            // label56
            // 
            this.label56.AutoSize = true;
            this.label56.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label56.ForeColor = System.Drawing.Color.White;
            this.label56.Location = new System.Drawing.Point(1563, 51);
            this.label56.Name = "label56";
            this.label56.Size = new System.Drawing.Size(215, 19);
            this.label56.TabIndex = 9;
            this.label56.Text = "% Confidence Signal Threshold";
            this.toolTip1.SetToolTip(this.label56, "Determine the % of confidence greater than or equal to this threshold that an em" +
        "ail will trigger as signal");
            // 
            // label52
            // 
            this.label52.AutoSize = true;
            this.label52.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label52.ForeColor = System.Drawing.Color.White;
            this.label52.Location = new System.Drawing.Point(1445, 49);
            this.label52.Name = "label52";
            this.label52.Size = new System.Drawing.Size(93, 19);
            this.label52.TabIndex = 9;
            this.label52.Text = "% Utilization";
            // 
            // label50
            // 
            this.label50.AutoSize = true;
            this.label50.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label50.ForeColor = System.Drawing.Color.White;
            this.label50.Location = new System.Drawing.Point(1311, 49);
            this.label50.Name = "label50";
            this.label50.Size = new System.Drawing.Size(134, 19);
            this.label50.TabIndex = 9;
            this.label50.Text = "BTC - USD Amount";
            // 
            // lblFutBTCToTrade
            // 
            this.lblFutBTCToTrade.AutoSize = true;
            this.lblFutBTCToTrade.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutBTCToTrade.ForeColor = System.Drawing.Color.White;
            this.lblFutBTCToTrade.Location = new System.Drawing.Point(1311, 111);
            this.lblFutBTCToTrade.Name = "lblFutBTCToTrade";
            this.lblFutBTCToTrade.Size = new System.Drawing.Size(17, 19);
            this.lblFutBTCToTrade.TabIndex = 9;
            this.lblFutBTCToTrade.Text = "0";
            // 
            // lblFutMaxBTC
            // 
            this.lblFutMaxBTC.AutoSize = true;
            this.lblFutMaxBTC.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutMaxBTC.ForeColor = System.Drawing.Color.White;
            this.lblFutMaxBTC.Location = new System.Drawing.Point(1393, 137);
            this.lblFutMaxBTC.Name = "lblFutMaxBTC";
            this.lblFutMaxBTC.Size = new System.Drawing.Size(17, 19);
            this.lblFutMaxBTC.TabIndex = 9;
            this.lblFutMaxBTC.Text = "0";
            // 
            // label54
            // 
            this.label54.AutoSize = true;
            this.label54.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label54.ForeColor = System.Drawing.Color.White;
            this.label54.Location = new System.Drawing.Point(1311, 93);
            this.label54.Name = "label54";
            this.label54.Size = new System.Drawing.Size(72, 19);
            this.label54.TabIndex = 9;
            this.label54.Text = "BTC Used";
            // 
            // label60
            // 
            this.label60.AutoSize = true;
            this.label60.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label60.ForeColor = System.Drawing.Color.White;
            this.label60.Location = new System.Drawing.Point(1311, 136);
            this.label60.Name = "label60";
            this.label60.Size = new System.Drawing.Size(68, 19);
            this.label60.TabIndex = 9;
            this.label60.Text = "Max BTC";
            // 
            // label48
            // 
            this.label48.AutoSize = true;
            this.label48.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label48.ForeColor = System.Drawing.Color.White;
            this.label48.Location = new System.Drawing.Point(1201, 49);
            this.label48.Name = "label48";
            this.label48.Size = new System.Drawing.Size(71, 19);
            this.label48.TabIndex = 9;
            this.label48.Text = "Leverage";
            // 
            // label42
            // 
            this.label42.AutoSize = true;
            this.label42.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label42.ForeColor = System.Drawing.Color.White;
            this.label42.Location = new System.Drawing.Point(915, 49);
            this.label42.Name = "label42";
            this.label42.Size = new System.Drawing.Size(88, 19);
            this.label42.TabIndex = 9;
            this.label42.Text = "Time Frame";
            // 
            // btnFutureSchedule
            // 
            this.btnFutureSchedule.BackColor = System.Drawing.Color.Green;
            this.btnFutureSchedule.ForeColor = System.Drawing.Color.White;
            this.btnFutureSchedule.Location = new System.Drawing.Point(975, 105);
            this.btnFutureSchedule.Name = "btnFutureSchedule";
            this.btnFutureSchedule.Size = new System.Drawing.Size(100, 23);
            this.btnFutureSchedule.TabIndex = 8;
            this.btnFutureSchedule.Text = "Start Scheduler";
            this.btnFutureSchedule.UseVisualStyleBackColor = false;
            this.btnFutureSchedule.Click += new System.EventHandler(this.btnFutureSchedule_Click);
            // 
            // btnFutureExport
            // 
            this.btnFutureExport.BackColor = System.Drawing.Color.Green;
            this.btnFutureExport.ForeColor = System.Drawing.Color.White;
            this.btnFutureExport.Location = new System.Drawing.Point(855, 105);
            this.btnFutureExport.Name = "btnFutureExport";
            this.btnFutureExport.Size = new System.Drawing.Size(100, 23);
            this.btnFutureExport.TabIndex = 8;
            this.btnFutureExport.Text = "Export";
            this.btnFutureExport.UseVisualStyleBackColor = false;
            this.btnFutureExport.Click += new System.EventHandler(this.btnFutureExport_Click);
            // 
            // btnMLReplay
            // 
            this.btnMLReplay.BackColor = System.Drawing.Color.Green;
            this.btnMLReplay.ForeColor = System.Drawing.Color.White;
            this.btnMLReplay.Location = new System.Drawing.Point(855, 135);
            this.btnMLReplay.Name = "btnMLReplay";
            this.btnMLReplay.Size = new System.Drawing.Size(100, 23);
            this.btnMLReplay.TabIndex = 8;
            this.btnMLReplay.Text = "ML Replay";
            this.btnMLReplay.UseVisualStyleBackColor = false;
            this.btnMLReplay.Click += new System.EventHandler(this.btnMLReplay_Click);
            // 
            // btnMLEval
            // 
            this.btnMLEval.BackColor = System.Drawing.Color.Green;
            this.btnMLEval.ForeColor = System.Drawing.Color.White;
            this.btnMLEval.Location = new System.Drawing.Point(743, 135);
            this.btnMLEval.Name = "btnMLEval";
            this.btnMLEval.Size = new System.Drawing.Size(100, 23);
            this.btnMLEval.TabIndex = 8;
            this.btnMLEval.Text = "Eval ML Last Trades";
            this.btnMLEval.UseVisualStyleBackColor = false;
            this.btnMLEval.Click += new System.EventHandler(this.btnMLEval_Click);
            // 
            // btnBuildML
            // 
            this.btnBuildML.BackColor = System.Drawing.Color.Green;
            this.btnBuildML.ForeColor = System.Drawing.Color.White;
            this.btnBuildML.Location = new System.Drawing.Point(637, 105);
            this.btnBuildML.Name = "btnBuildML";
            this.btnBuildML.Size = new System.Drawing.Size(100, 23);
            this.btnBuildML.TabIndex = 8;
            this.btnBuildML.Text = "Build ML ";
            this.btnBuildML.UseVisualStyleBackColor = false;
            this.btnBuildML.Click += new System.EventHandler(this.btnBuildML_Click);
            // 
            // btnFutureAnalisis
            // 
            this.btnFutureAnalisis.BackColor = System.Drawing.Color.Green;
            this.btnFutureAnalisis.ForeColor = System.Drawing.Color.White;
            this.btnFutureAnalisis.Location = new System.Drawing.Point(743, 105);
            this.btnFutureAnalisis.Name = "btnFutureAnalisis";
            this.btnFutureAnalisis.Size = new System.Drawing.Size(100, 23);
            this.btnFutureAnalisis.TabIndex = 8;
            this.btnFutureAnalisis.Text = "Run Analysis";
            this.btnFutureAnalisis.UseVisualStyleBackColor = false;
            this.btnFutureAnalisis.Click += new System.EventHandler(this.btnFutureAnalisis_Click);
            // 
            // cboFutureModelType
            // 
            this.cboFutureModelType.FormattingEnabled = true;
            this.cboFutureModelType.Items.AddRange(new object[] {
            "Conservative",
            "Normal",
            "Moderate",
            "Moderate_A",
            "Moderate_B",
            "High Risk"});
            this.cboFutureModelType.Location = new System.Drawing.Point(758, 69);
            this.cboFutureModelType.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.cboFutureModelType.Name = "cboFutureModelType";
            this.cboFutureModelType.Size = new System.Drawing.Size(152, 21);
            this.cboFutureModelType.TabIndex = 7;
            this.cboFutureModelType.Text = "Moderate_A";
            // 
            // label36
            // 
            this.label36.AutoSize = true;
            this.label36.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label36.ForeColor = System.Drawing.Color.Orange;
            this.label36.Location = new System.Drawing.Point(757, 49);
            this.label36.Name = "label36";
            this.label36.Size = new System.Drawing.Size(88, 19);
            this.label36.TabIndex = 5;
            this.label36.Text = "Model Type";
            // 
            // label35
            // 
            this.label35.AutoSize = true;
            this.label35.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label35.ForeColor = System.Drawing.Color.White;
            this.label35.Location = new System.Drawing.Point(25, 49);
            this.label35.Name = "label35";
            this.label35.Size = new System.Drawing.Size(356, 19);
            this.label35.TabIndex = 3;
            this.label35.Text = "Real-Time Predictive Insights (Advisory Mode Only)";
            // 
            // label34
            // 
            this.label34.BackColor = System.Drawing.Color.FromArgb(192, 192, 0);
            this.label34.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.label34.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.label34.ForeColor = System.Drawing.Color.DarkRed;
            this.label34.Location = new System.Drawing.Point(29, 69);
            this.label34.Name = "label34";
            this.label34.Size = new System.Drawing.Size(163, 19);
            this.label34.TabIndex = 2;
            this.label34.Text = "⚠\uFE0F Trading Risk Notice";
            // 
            // label33
            // 
            this.label33.AutoSize = true;
            this.label33.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label33.ForeColor = System.Drawing.Color.White;
            this.label33.Location = new System.Drawing.Point(24, 15);
            this.label33.Name = "label33";
            this.label33.Size = new System.Drawing.Size(248, 25);
            this.label33.TabIndex = 1;
            this.label33.Text = "Renlevex Future Advisory Panel";
            // 
            // label37
            // 
            this.label37.AutoSize = true;
            this.label37.BackColor = System.Drawing.Color.Black;
            this.label37.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.label37.ForeColor = System.Drawing.Color.White;
            this.label37.Location = new System.Drawing.Point(25, 91);
            this.label37.Name = "label37";
            this.label37.Size = new System.Drawing.Size(675, 60);
            this.label37.TabIndex = 6;
            this.label37.Text = resources.GetString("label37.Text");
            // 
            // tbpFutureTrades
            // 
            this.tbpFutureTrades.Controls.Add(this.pnlfutureTrade);
            this.tbpFutureTrades.Location = new System.Drawing.Point(4, 22);
            this.tbpFutureTrades.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.tbpFutureTrades.Name = "tbpFutureTrades";
            this.tbpFutureTrades.Size = new System.Drawing.Size(2325, 966);
            this.tbpFutureTrades.TabIndex = 6;
            this.tbpFutureTrades.Text = "Future Trades";
            this.tbpFutureTrades.UseVisualStyleBackColor = true;
            // 
            // pnlfutureTrade
            // 
            this.pnlfutureTrade.Controls.Add(this.pnlFutureTrades);
            this.pnlfutureTrade.Controls.Add(this.pnlFutureTradeTop);
            this.pnlfutureTrade.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlfutureTrade.Location = new System.Drawing.Point(0, 0);
            this.pnlfutureTrade.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.pnlfutureTrade.Name = "pnlfutureTrade";
            this.pnlfutureTrade.Size = new System.Drawing.Size(2325, 966);
            this.pnlfutureTrade.TabIndex = 3;
            // 
            // pnlFutureTrades
            // 
            this.pnlFutureTrades.Controls.Add(this.dgvFutureTrades);
            this.pnlFutureTrades.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlFutureTrades.Location = new System.Drawing.Point(0, 208);
            this.pnlFutureTrades.Name = "pnlFutureTrades";
            this.pnlFutureTrades.Size = new System.Drawing.Size(2325, 758);
            this.pnlFutureTrades.TabIndex = 3;
            // 
            // dgvFutureTrades
            // 
            this.dgvFutureTrades.BackgroundColor = System.Drawing.Color.FromArgb(30, 30, 47);
            this.dgvFutureTrades.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvFutureTrades.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvFutureTrades.Location = new System.Drawing.Point(0, 0);
            this.dgvFutureTrades.Name = "dgvFutureTrades";
            this.dgvFutureTrades.RowHeadersWidth = 51;
            this.dgvFutureTrades.Size = new System.Drawing.Size(2325, 758);
            this.dgvFutureTrades.TabIndex = 0;
            // 
            // pnlFutureTradeTop
            // 
            this.pnlFutureTradeTop.BackColor = System.Drawing.Color.FromArgb(30, 30, 47);
            this.pnlFutureTradeTop.Controls.Add(this.pnlFutSummary);
            this.pnlFutureTradeTop.Controls.Add(this.btnFutSaveTrades);
            this.pnlFutureTradeTop.Controls.Add(this.btnFutCancelOrders);
            this.pnlFutureTradeTop.Controls.Add(this.btnFutExportTrade);
            this.pnlFutureTradeTop.Controls.Add(this.btnLoadFutTrades);
            this.pnlFutureTradeTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlFutureTradeTop.Location = new System.Drawing.Point(0, 0);
            this.pnlFutureTradeTop.Name = "pnlFutureTradeTop";
            this.pnlFutureTradeTop.Size = new System.Drawing.Size(2325, 208);
            this.pnlFutureTradeTop.TabIndex = 2;
            // 
            // pnlFutSummary
            // 
            this.pnlFutSummary.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlFutSummary.AutoSize = true;
            this.pnlFutSummary.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.pnlFutSummary.Controls.Add(this.cboFilterFutGrid);
            this.pnlFutSummary.Controls.Add(this.panel25);
            this.pnlFutSummary.Controls.Add(this.label75);
            this.pnlFutSummary.Controls.Add(this.panel26);
            this.pnlFutSummary.Controls.Add(this.panel27);
            this.pnlFutSummary.Controls.Add(this.panel28);
            this.pnlFutSummary.Controls.Add(this.lblLastShort);
            this.pnlFutSummary.Controls.Add(this.lblLastLong);
            this.pnlFutSummary.Controls.Add(this.panel29);
            this.pnlFutSummary.Location = new System.Drawing.Point(23, 60);
            this.pnlFutSummary.Name = "pnlFutSummary";
            this.pnlFutSummary.Size = new System.Drawing.Size(2643, 129);
            this.pnlFutSummary.TabIndex = 7;
            // 
            // cboFilterFutGrid
            // 
            this.cboFilterFutGrid.FormattingEnabled = true;
            this.cboFilterFutGrid.Items.AddRange(new object[] {
            "All",
            "Open",
            "Closed"});
            this.cboFilterFutGrid.Location = new System.Drawing.Point(930, 5);
            this.cboFilterFutGrid.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.cboFilterFutGrid.Name = "cboFilterFutGrid";
            this.cboFilterFutGrid.Size = new System.Drawing.Size(99, 21);
            this.cboFilterFutGrid.TabIndex = 22;
            this.cboFilterFutGrid.Text = "All";
            this.cboFilterFutGrid.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // panel25
            // 
            this.panel25.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.panel25.Controls.Add(this.lblNextShort);
            this.panel25.Controls.Add(this.lblNextLong);
            this.panel25.Controls.Add(this.label59);
            this.panel25.Location = new System.Drawing.Point(631, 37);
            this.panel25.Name = "panel25";
            this.panel25.Size = new System.Drawing.Size(267, 89);
            this.panel25.TabIndex = 2;
            // 
            // lblNextShort
            // 
            this.lblNextShort.AutoSize = true;
            this.lblNextShort.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblNextShort.ForeColor = System.Drawing.Color.Red;
            this.lblNextShort.Location = new System.Drawing.Point(4, 63);
            this.lblNextShort.Name = "lblNextShort";
            this.lblNextShort.Size = new System.Drawing.Size(125, 19);
            this.lblNextShort.TabIndex = 2;
            this.lblNextShort.Text = "NextShort : 0,000";
            // 
            // lblNextLong
            // 
            this.lblNextLong.AutoSize = true;
            this.lblNextLong.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblNextLong.ForeColor = System.Drawing.Color.Lime;
            this.lblNextLong.Location = new System.Drawing.Point(4, 36);
            this.lblNextLong.Name = "lblNextLong";
            this.lblNextLong.Size = new System.Drawing.Size(142, 19);
            this.lblNextLong.TabIndex = 1;
            this.lblNextLong.Text = "NextLong : 0,000.00";
            // 
            // label59
            // 
            this.label59.Anchor = ((System.Windows.Forms.AnchorStyles) (((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right))));
            this.label59.AutoSize = true;
            this.label59.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.label59.ForeColor = System.Drawing.Color.DeepSkyBlue;
            this.label59.Location = new System.Drawing.Point(4, 11);
            this.label59.Name = "label59";
            this.label59.Size = new System.Drawing.Size(45, 19);
            this.label59.TabIndex = 0;
            this.label59.Text = "Next:";
            // 
            // label75
            // 
            this.label75.AutoSize = true;
            this.label75.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label75.ForeColor = System.Drawing.Color.White;
            this.label75.Location = new System.Drawing.Point(859, 3);
            this.label75.Name = "label75";
            this.label75.Size = new System.Drawing.Size(66, 21);
            this.label75.TabIndex = 20;
            this.label75.Text = "Filter By";
            // 
            // panel26
            // 
            this.panel26.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.panel26.Controls.Add(this.lblClosedPositions);
            this.panel26.Controls.Add(this.lblTotalPositions);
            this.panel26.Controls.Add(this.lblOpenPositions);
            this.panel26.Location = new System.Drawing.Point(175, 37);
            this.panel26.Name = "panel26";
            this.panel26.Size = new System.Drawing.Size(217, 89);
            this.panel26.TabIndex = 0;
            // 
            // lblClosedPositions
            // 
            this.lblClosedPositions.AutoSize = true;
            this.lblClosedPositions.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblClosedPositions.ForeColor = System.Drawing.Color.Gold;
            this.lblClosedPositions.Location = new System.Drawing.Point(12, 36);
            this.lblClosedPositions.Name = "lblClosedPositions";
            this.lblClosedPositions.Size = new System.Drawing.Size(125, 19);
            this.lblClosedPositions.TabIndex = 0;
            this.lblClosedPositions.Text = "Close Positions: 0";
            // 
            // lblTotalPositions
            // 
            this.lblTotalPositions.AutoSize = true;
            this.lblTotalPositions.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblTotalPositions.ForeColor = System.Drawing.Color.GreenYellow;
            this.lblTotalPositions.Location = new System.Drawing.Point(12, 63);
            this.lblTotalPositions.Name = "lblTotalPositions";
            this.lblTotalPositions.Size = new System.Drawing.Size(130, 19);
            this.lblTotalPositions.TabIndex = 4;
            this.lblTotalPositions.Text = "Total Positions : 0 ";
            // 
            // lblOpenPositions
            // 
            this.lblOpenPositions.AutoSize = true;
            this.lblOpenPositions.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblOpenPositions.ForeColor = System.Drawing.Color.DeepSkyBlue;
            this.lblOpenPositions.Location = new System.Drawing.Point(9, 11);
            this.lblOpenPositions.Name = "lblOpenPositions";
            this.lblOpenPositions.Size = new System.Drawing.Size(125, 19);
            this.lblOpenPositions.TabIndex = 0;
            this.lblOpenPositions.Text = "Open Positions: 0";
            // 
            // panel27
            // 
            this.panel27.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.panel27.Controls.Add(this.lblRealizedFutPnl);
            this.panel27.Controls.Add(this.lblTotalFutInvested);
            this.panel27.Controls.Add(this.lblTotalFutPnl);
            this.panel27.Location = new System.Drawing.Point(400, 37);
            this.panel27.Name = "panel27";
            this.panel27.Size = new System.Drawing.Size(226, 89);
            this.panel27.TabIndex = 0;
            // 
            // lblRealizedFutPnl
            // 
            this.lblRealizedFutPnl.AutoSize = true;
            this.lblRealizedFutPnl.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblRealizedFutPnl.ForeColor = System.Drawing.Color.Gold;
            this.lblRealizedFutPnl.Location = new System.Drawing.Point(4, 35);
            this.lblRealizedFutPnl.Name = "lblRealizedFutPnl";
            this.lblRealizedFutPnl.Size = new System.Drawing.Size(165, 19);
            this.lblRealizedFutPnl.TabIndex = 1;
            this.lblRealizedFutPnl.Text = "Realized PNL : 0,000.00";
            // 
            // lblTotalFutInvested
            // 
            this.lblTotalFutInvested.AutoSize = true;
            this.lblTotalFutInvested.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblTotalFutInvested.ForeColor = System.Drawing.Color.DeepSkyBlue;
            this.lblTotalFutInvested.Location = new System.Drawing.Point(4, 11);
            this.lblTotalFutInvested.Name = "lblTotalFutInvested";
            this.lblTotalFutInvested.Size = new System.Drawing.Size(122, 19);
            this.lblTotalFutInvested.TabIndex = 0;
            this.lblTotalFutInvested.Text = "Total Invested : 0";
            // 
            // lblTotalFutPnl
            // 
            this.lblTotalFutPnl.AutoSize = true;
            this.lblTotalFutPnl.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblTotalFutPnl.ForeColor = System.Drawing.Color.Gold;
            this.lblTotalFutPnl.Location = new System.Drawing.Point(4, 63);
            this.lblTotalFutPnl.Name = "lblTotalFutPnl";
            this.lblTotalFutPnl.Size = new System.Drawing.Size(116, 19);
            this.lblTotalFutPnl.TabIndex = 4;
            this.lblTotalFutPnl.Text = "Profit / PNL: 0.0";
            // 
            // panel28
            // 
            this.panel28.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.panel28.Controls.Add(this.lblUnRealizedPnLFut);
            this.panel28.Controls.Add(this.LblAverageFutEntry);
            this.panel28.Controls.Add(this.lblFutWinRate);
            this.panel28.Location = new System.Drawing.Point(904, 37);
            this.panel28.Name = "panel28";
            this.panel28.Size = new System.Drawing.Size(274, 89);
            this.panel28.TabIndex = 19;
            // 
            // lblUnRealizedPnLFut
            // 
            this.lblUnRealizedPnLFut.AutoSize = true;
            this.lblUnRealizedPnLFut.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblUnRealizedPnLFut.ForeColor = System.Drawing.Color.Lime;
            this.lblUnRealizedPnLFut.Location = new System.Drawing.Point(15, 63);
            this.lblUnRealizedPnLFut.Name = "lblUnRealizedPnLFut";
            this.lblUnRealizedPnLFut.Size = new System.Drawing.Size(116, 19);
            this.lblUnRealizedPnLFut.TabIndex = 4;
            this.lblUnRealizedPnLFut.Text = "UnRealized PnL:";
            // 
            // LblAverageFutEntry
            // 
            this.LblAverageFutEntry.AutoSize = true;
            this.LblAverageFutEntry.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.LblAverageFutEntry.ForeColor = System.Drawing.Color.Orange;
            this.LblAverageFutEntry.Location = new System.Drawing.Point(15, 37);
            this.LblAverageFutEntry.Name = "LblAverageFutEntry";
            this.LblAverageFutEntry.Size = new System.Drawing.Size(191, 19);
            this.LblAverageFutEntry.TabIndex = 2;
            this.LblAverageFutEntry.Text = "Average Entry Price : 0,000";
            // 
            // lblFutWinRate
            // 
            this.lblFutWinRate.AutoSize = true;
            this.lblFutWinRate.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblFutWinRate.ForeColor = System.Drawing.Color.DeepSkyBlue;
            this.lblFutWinRate.Location = new System.Drawing.Point(15, 11);
            this.lblFutWinRate.Name = "lblFutWinRate";
            this.lblFutWinRate.Size = new System.Drawing.Size(107, 19);
            this.lblFutWinRate.TabIndex = 3;
            this.lblFutWinRate.Text = "Wins Rate : 0%";
            // 
            // lblLastShort
            // 
            this.lblLastShort.AutoSize = true;
            this.lblLastShort.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblLastShort.ForeColor = System.Drawing.Color.Red;
            this.lblLastShort.Location = new System.Drawing.Point(345, 7);
            this.lblLastShort.Name = "lblLastShort";
            this.lblLastShort.Size = new System.Drawing.Size(213, 19);
            this.lblLastShort.TabIndex = 1;
            this.lblLastShort.Text = "Last Short : 2025-05-10 / 200.0";
            // 
            // lblLastLong
            // 
            this.lblLastLong.AutoSize = true;
            this.lblLastLong.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblLastLong.ForeColor = System.Drawing.Color.Lime;
            this.lblLastLong.Location = new System.Drawing.Point(15, 7);
            this.lblLastLong.Name = "lblLastLong";
            this.lblLastLong.Size = new System.Drawing.Size(210, 19);
            this.lblLastLong.TabIndex = 0;
            this.lblLastLong.Text = "Last Long : 2025-05-10 / 200.0";
            // 
            // panel29
            // 
            this.panel29.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.panel29.Controls.Add(this.label61);
            this.panel29.Controls.Add(this.LblTotalShorts);
            this.panel29.Controls.Add(this.lblTotalLongs);
            this.panel29.Location = new System.Drawing.Point(21, 37);
            this.panel29.Name = "panel29";
            this.panel29.Size = new System.Drawing.Size(149, 89);
            this.panel29.TabIndex = 0;
            // 
            // label61
            // 
            this.label61.AutoSize = true;
            this.label61.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.label61.ForeColor = System.Drawing.Color.Orange;
            this.label61.Location = new System.Drawing.Point(7, 63);
            this.label61.Name = "label61";
            this.label61.Size = new System.Drawing.Size(12, 19);
            this.label61.TabIndex = 0;
            this.label61.Text = ".";
            // 
            // LblTotalShorts
            // 
            this.LblTotalShorts.AutoSize = true;
            this.LblTotalShorts.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.LblTotalShorts.ForeColor = System.Drawing.Color.Red;
            this.LblTotalShorts.Location = new System.Drawing.Point(7, 37);
            this.LblTotalShorts.Name = "LblTotalShorts";
            this.LblTotalShorts.Size = new System.Drawing.Size(71, 19);
            this.LblTotalShorts.TabIndex = 3;
            this.LblTotalShorts.Text = "Shorts : 0";
            // 
            // lblTotalLongs
            // 
            this.lblTotalLongs.AutoSize = true;
            this.lblTotalLongs.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblTotalLongs.ForeColor = System.Drawing.Color.Lime;
            this.lblTotalLongs.Location = new System.Drawing.Point(7, 11);
            this.lblTotalLongs.Name = "lblTotalLongs";
            this.lblTotalLongs.Size = new System.Drawing.Size(68, 19);
            this.lblTotalLongs.TabIndex = 2;
            this.lblTotalLongs.Text = "Longs : 0";
            // 
            // btnFutSaveTrades
            // 
            this.btnFutSaveTrades.Location = new System.Drawing.Point(337, 13);
            this.btnFutSaveTrades.Name = "btnFutSaveTrades";
            this.btnFutSaveTrades.Size = new System.Drawing.Size(119, 23);
            this.btnFutSaveTrades.TabIndex = 4;
            this.btnFutSaveTrades.Text = "Save Trades";
            this.btnFutSaveTrades.UseVisualStyleBackColor = true;
            // 
            // btnFutCancelOrders
            // 
            this.btnFutCancelOrders.Location = new System.Drawing.Point(203, 13);
            this.btnFutCancelOrders.Name = "btnFutCancelOrders";
            this.btnFutCancelOrders.Size = new System.Drawing.Size(119, 23);
            this.btnFutCancelOrders.TabIndex = 3;
            this.btnFutCancelOrders.Text = "Cancel all Orders";
            this.btnFutCancelOrders.UseVisualStyleBackColor = true;
            this.btnFutCancelOrders.Click += new System.EventHandler(this.btnFutCancelOrders_Click);
            // 
            // btnFutExportTrade
            // 
            this.btnFutExportTrade.Location = new System.Drawing.Point(115, 13);
            this.btnFutExportTrade.Name = "btnFutExportTrade";
            this.btnFutExportTrade.Size = new System.Drawing.Size(75, 23);
            this.btnFutExportTrade.TabIndex = 1;
            this.btnFutExportTrade.Text = "Export Trades";
            this.btnFutExportTrade.UseVisualStyleBackColor = true;
            this.btnFutExportTrade.Click += new System.EventHandler(this.btnFutExportTrade_Click);
            // 
            // btnLoadFutTrades
            // 
            this.btnLoadFutTrades.Location = new System.Drawing.Point(23, 13);
            this.btnLoadFutTrades.Name = "btnLoadFutTrades";
            this.btnLoadFutTrades.Size = new System.Drawing.Size(75, 23);
            this.btnLoadFutTrades.TabIndex = 0;
            this.btnLoadFutTrades.Text = "Load Trades";
            this.btnLoadFutTrades.UseVisualStyleBackColor = true;
            this.btnLoadFutTrades.Click += new System.EventHandler(this.btnLoadFutTrades_Click);
            // 
            // tbpFutAnalytics
            // 
            this.tbpFutAnalytics.Controls.Add(this.pnlFutAnalyticsContainer);
            this.tbpFutAnalytics.Location = new System.Drawing.Point(4, 22);
            this.tbpFutAnalytics.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.tbpFutAnalytics.Name = "tbpFutAnalytics";
            this.tbpFutAnalytics.Padding = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.tbpFutAnalytics.Size = new System.Drawing.Size(2325, 966);
            this.tbpFutAnalytics.TabIndex = 7;
            this.tbpFutAnalytics.Text = "Future Analytics";
            this.tbpFutAnalytics.UseVisualStyleBackColor = true;
            // 
            // pnlFutAnalyticsContainer
            // 
            this.pnlFutAnalyticsContainer.Controls.Add(this.panel21);
            this.pnlFutAnalyticsContainer.Controls.Add(this.pnlFutureAnalytics);
            this.pnlFutAnalyticsContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlFutAnalyticsContainer.Location = new System.Drawing.Point(2, 2);
            this.pnlFutAnalyticsContainer.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.pnlFutAnalyticsContainer.Name = "pnlFutAnalyticsContainer";
            this.pnlFutAnalyticsContainer.Size = new System.Drawing.Size(2321, 962);
            this.pnlFutAnalyticsContainer.TabIndex = 0;
            // 
            // panel21
            // 
            this.panel21.Controls.Add(this.cboPerfWindow);
            this.panel21.Controls.Add(this.lblPerformanceStatus);
            this.panel21.Controls.Add(this.label62);
            this.panel21.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel21.Location = new System.Drawing.Point(0, 0);
            this.panel21.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.panel21.Name = "panel21";
            this.panel21.Size = new System.Drawing.Size(2321, 52);
            this.panel21.TabIndex = 7;
            // 
            // cboPerfWindow
            // 
            this.cboPerfWindow.FormattingEnabled = true;
            this.cboPerfWindow.Items.AddRange(new object[] {
            "7",
            "10",
            "20",
            "30",
            "50",
            "75",
            "100",
            "150",
            "ALL"});
            this.cboPerfWindow.Location = new System.Drawing.Point(203, 12);
            this.cboPerfWindow.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.cboPerfWindow.Name = "cboPerfWindow";
            this.cboPerfWindow.Size = new System.Drawing.Size(198, 21);
            this.cboPerfWindow.TabIndex = 1;
            this.cboPerfWindow.Text = "50";
            this.cboPerfWindow.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged_1);
            // 
            // lblPerformanceStatus
            // 
            this.lblPerformanceStatus.AutoSize = true;
            this.lblPerformanceStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, ((System.Drawing.FontStyle) ((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.lblPerformanceStatus.ForeColor = System.Drawing.Color.Blue;
            this.lblPerformanceStatus.Location = new System.Drawing.Point(24, 32);
            this.lblPerformanceStatus.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblPerformanceStatus.Name = "lblPerformanceStatus";
            this.lblPerformanceStatus.Size = new System.Drawing.Size(185, 13);
            this.lblPerformanceStatus.TabIndex = 0;
            this.lblPerformanceStatus.Text = "Showing: Last 50 closed trades";
            // 
            // label62
            // 
            this.label62.AutoSize = true;
            this.label62.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            this.label62.ForeColor = System.Drawing.Color.Black;
            this.label62.Location = new System.Drawing.Point(24, 12);
            this.label62.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label62.Name = "label62";
            this.label62.Size = new System.Drawing.Size(131, 13);
            this.label62.TabIndex = 0;
            this.label62.Text = "Performance Window:";
            // 
            // pnlFutureAnalytics
            // 
            this.pnlFutureAnalytics.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlFutureAnalytics.Location = new System.Drawing.Point(0, 0);
            this.pnlFutureAnalytics.Name = "pnlFutureAnalytics";
            this.pnlFutureAnalytics.Size = new System.Drawing.Size(2321, 962);
            this.pnlFutureAnalytics.TabIndex = 6;
            this.pnlFutureAnalytics.Visible = false;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // tmService
            // 
            this.tmService.Interval = 5000;
            // 
            // FrmCrypro
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1760, 707);
            this.Controls.Add(this.pnlDcaStatus);
            this.Controls.Add(this.pnlTop);
            this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(1, 1, 1, 1);
            this.Name = "FrmCrypro";
            this.Text = "Renlevex CryptoFutures(v2.039)";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Resize += new System.EventHandler(this.FrmCrypro_Resize);
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            this.pnlDashboardCenter.ResumeLayout(false);
            this.pnlDaysLef.ResumeLayout(false);
            this.pnlDaysLef.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.pnlTradeSummary.ResumeLayout(false);
            this.pnlTradeSummary.PerformLayout();
            this.pnlSummaryFutureFront.ResumeLayout(false);
            this.pnlSummaryFutureFront.PerformLayout();
            this.panel7.ResumeLayout(false);
            this.panel7.PerformLayout();
            this.panel8.ResumeLayout(false);
            this.panel8.PerformLayout();
            this.panel9.ResumeLayout(false);
            this.panel9.PerformLayout();
            this.panel10.ResumeLayout(false);
            this.panel10.PerformLayout();
            this.panel11.ResumeLayout(false);
            this.panel11.PerformLayout();
            this.panel19.ResumeLayout(false);
            this.panel19.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nupBuyThreshold)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupSellThreshold)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupROIHistoryDays)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nMaxTradePerDay)).EndInit();
            this.pnlTop.ResumeLayout(false);
            this.pnlTop.PerformLayout();
            this.pnlMessage.ResumeLayout(false);
            this.pnlSystemMgn.ResumeLayout(false);
            this.gboxOper.ResumeLayout(false);
            this.gboxService.ResumeLayout(false);
            this.gboxService.PerformLayout();
            this.gboxUserInfo.ResumeLayout(false);
            this.pnlDcaStatus.ResumeLayout(false);
            this.tbcSettings.ResumeLayout(false);
            this.tbpSetting.ResumeLayout(false);
            this.splMainView.Panel1.ResumeLayout(false);
            this.splMainView.Panel1.PerformLayout();
            this.splMainView.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splMainView)).EndInit();
            this.splMainView.ResumeLayout(false);
            this.pnlLogs.ResumeLayout(false);
            this.tbpTradeSimulator.ResumeLayout(false);
            this.pnlTradeSimulator.ResumeLayout(false);
            this.pnlTradeSimulatorBottom.ResumeLayout(false);
            this.splSim.Panel1.ResumeLayout(false);
            this.splSim.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splSim)).EndInit();
            this.splSim.ResumeLayout(false);
            this.pnlSimResultRpt.ResumeLayout(false);
            this.pnlSimResultRpt.PerformLayout();
            this.panel14.ResumeLayout(false);
            this.panel14.PerformLayout();
            this.panel12.ResumeLayout(false);
            this.panel12.PerformLayout();
            this.pnlSimSettTop.ResumeLayout(false);
            this.pnlSimSettTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chartSim)).EndInit();
            this.pnlTradeSimulatorTop.ResumeLayout(false);
            this.tbpFuture.ResumeLayout(false);
            this.pnlFutureMain.ResumeLayout(false);
            this.pnlFutureCenter.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.grbSignalRecom.ResumeLayout(false);
            this.grbSignalRecom.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.grpTradeDetailsFuture.ResumeLayout(false);
            this.pnlGridFuture.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgrFuture)).EndInit();
            this.grbDisclaimer.ResumeLayout(false);
            this.grbDisclaimer.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            this.grbSignalGraph.ResumeLayout(false);
            this.grpSummaryFuture.ResumeLayout(false);
            this.grpSummaryFuture.PerformLayout();
            this.pnlFutureTop.ResumeLayout(false);
            this.pnlFutureTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nupReportTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupExpiryAge)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupAdvisorInterval)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupConfTh)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupConfML)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupBtcPercent)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupBtcTrade)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupLeverage)).EndInit();
            this.tbpFutureTrades.ResumeLayout(false);
            this.pnlfutureTrade.ResumeLayout(false);
            this.pnlFutureTrades.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvFutureTrades)).EndInit();
            this.pnlFutureTradeTop.ResumeLayout(false);
            this.pnlFutureTradeTop.PerformLayout();
            this.pnlFutSummary.ResumeLayout(false);
            this.pnlFutSummary.PerformLayout();
            this.panel25.ResumeLayout(false);
            this.panel25.PerformLayout();
            this.panel26.ResumeLayout(false);
            this.panel26.PerformLayout();
            this.panel27.ResumeLayout(false);
            this.panel27.PerformLayout();
            this.panel28.ResumeLayout(false);
            this.panel28.PerformLayout();
            this.panel29.ResumeLayout(false);
            this.panel29.PerformLayout();
            this.tbpFutAnalytics.ResumeLayout(false);
            this.pnlFutAnalyticsContainer.ResumeLayout(false);
            this.panel21.ResumeLayout(false);
            this.panel21.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
