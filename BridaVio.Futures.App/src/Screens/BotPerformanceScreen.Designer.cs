namespace BridaVio.Futures.App.Screens
{
    partial class BotPerformanceScreen
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.flowActions = new System.Windows.Forms.FlowLayoutPanel();
            this.segPeriod = new BridaVio.Futures.UI.Controls.SegmentedControl();
            this.btnExport = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.mainScroll = new BridaVio.Futures.UI.Controls.ScrollPanel();
            this.mainTable = new System.Windows.Forms.TableLayoutPanel();
            this.ledger = new BridaVio.Futures.UI.Controls.LedgerPanel();
            this.cardWeekly = new BridaVio.Futures.UI.Controls.ChartCard();
            this.cardRoi = new BridaVio.Futures.UI.Controls.ChartCard();
            this.cardWinRate = new BridaVio.Futures.UI.Controls.ChartCard();
            this.cardDist = new BridaVio.Futures.UI.Controls.ChartCard();
            this.cardDuration = new BridaVio.Futures.UI.Controls.ChartCard();
            this.gridDirection = new BridaVio.Futures.UI.Controls.DataGridPanel();
            this.gridConfidence = new BridaVio.Futures.UI.Controls.DataGridPanel();
            this.chartWeekly = new BridaVio.Futures.UI.Charts.LiveChartsHost();
            this.chartRoi = new BridaVio.Futures.UI.Charts.LiveChartsHost();
            this.chartWinRate = new BridaVio.Futures.UI.Charts.LiveChartsHost();
            this.chartDist = new BridaVio.Futures.UI.Charts.LiveChartsHost();
            this.chartDuration = new BridaVio.Futures.UI.Charts.LiveChartsHost();
            this.panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            this.mainScroll.SuspendLayout();
            this.mainTable.SuspendLayout();
            this.cardWeekly.SuspendLayout();
            this.cardRoi.SuspendLayout();
            this.cardWinRate.SuspendLayout();
            this.cardDist.SuspendLayout();
            this.cardDuration.SuspendLayout();
            this.SuspendLayout();
            //
            // panelHeader
            //
            this.panelHeader.Controls.Add(this.flowActions);
            this.panelHeader.Controls.Add(this.lblSubtitle);
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(1208, 64);
            this.panelHeader.TabIndex = 0;
            // 
            // flowActions
            // 
            this.flowActions.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.flowActions.AutoSize = true;
            this.flowActions.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowActions.Controls.Add(this.segPeriod);
            this.flowActions.Controls.Add(this.btnExport);
            this.flowActions.Location = new System.Drawing.Point(600, 14);
            this.flowActions.Name = "flowActions";
            this.flowActions.Size = new System.Drawing.Size(584, 32);
            this.flowActions.TabIndex = 2;
            this.flowActions.WrapContents = false;
            //
            // segPeriod
            //
            this.segPeriod.Items = "Today|7D|30D|3M|6M|1Y|All";
            this.segPeriod.Location = new System.Drawing.Point(0, 3);
            this.segPeriod.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.segPeriod.Name = "segPeriod";
            this.segPeriod.Size = new System.Drawing.Size(280, 26);
            this.segPeriod.TabIndex = 0;
            //
            // btnExport
            //
            this.btnExport.Text = "Export report";
            this.btnExport.Location = new System.Drawing.Point(288, 0);
            this.btnExport.Margin = new System.Windows.Forms.Padding(0, 0, 24, 0);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(120, 32);
            this.btnExport.TabIndex = 0;
            // 
            // lblSubtitle
            // 
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new System.Drawing.Point(24, 42);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(400, 16);
            this.lblSubtitle.TabIndex = 0;
            this.lblSubtitle.Tag = "caption";
            this.lblSubtitle.Text = "Signal-based performance from the strategy tracker";
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(120, 16);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Bot Performance";
            //
            // mainScroll
            //
            this.mainScroll.Controls.Add(this.mainTable);
            this.mainScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainScroll.Location = new System.Drawing.Point(0, 64);
            this.mainScroll.Name = "mainScroll";
            this.mainScroll.Size = new System.Drawing.Size(1208, 656);
            this.mainScroll.TabIndex = 3;
            //
            // mainTable
            //
            this.mainTable.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.mainTable.ColumnCount = 3;
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.34F));
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33F));
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33F));
            this.mainTable.Controls.Add(this.ledger, 0, 0);
            this.mainTable.Controls.Add(this.cardWeekly, 0, 1);
            this.mainTable.Controls.Add(this.cardRoi, 1, 1);
            this.mainTable.Controls.Add(this.cardWinRate, 2, 1);
            this.mainTable.Controls.Add(this.cardDist, 0, 2);
            this.mainTable.Controls.Add(this.cardDuration, 1, 2);
            this.mainTable.Controls.Add(this.gridDirection, 2, 2);
            this.mainTable.Controls.Add(this.gridConfidence, 0, 3);
            this.mainTable.Location = new System.Drawing.Point(16, 0);
            this.mainTable.Name = "mainTable";
            this.mainTable.RowCount = 4;
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 212F));
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 240F));
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 240F));
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 260F));
            this.mainTable.Size = new System.Drawing.Size(1176, 952);
            this.mainTable.TabIndex = 0;
            //
            // ledger
            //
            this.mainTable.SetColumnSpan(this.ledger, 3);
            this.ledger.BottomColumns = 6;
            this.ledger.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ledger.Location = new System.Drawing.Point(8, 8);
            this.ledger.Margin = new System.Windows.Forms.Padding(8);
            this.ledger.Name = "ledger";
            this.ledger.Size = new System.Drawing.Size(300, 200);
            this.ledger.TabIndex = 0;
            //
            // cardWeekly
            //
            this.cardWeekly.Controls.Add(this.chartWeekly);
            this.cardWeekly.Title = "PnL by week";
            this.cardWeekly.Subtitle = "last 12 weeks";
            this.cardWeekly.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardWeekly.Location = new System.Drawing.Point(8, 8);
            this.cardWeekly.Margin = new System.Windows.Forms.Padding(8);
            this.cardWeekly.Name = "cardWeekly";
            this.cardWeekly.Size = new System.Drawing.Size(300, 200);
            this.cardWeekly.TabIndex = 0;
            //
            // cardRoi
            //
            this.cardRoi.Controls.Add(this.chartRoi);
            this.cardRoi.Title = "ROI over time";
            this.cardRoi.Subtitle = "% of starting balance";
            this.cardRoi.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardRoi.Location = new System.Drawing.Point(8, 8);
            this.cardRoi.Margin = new System.Windows.Forms.Padding(8);
            this.cardRoi.Name = "cardRoi";
            this.cardRoi.Size = new System.Drawing.Size(300, 200);
            this.cardRoi.TabIndex = 0;
            //
            // cardWinRate
            //
            this.cardWinRate.Controls.Add(this.chartWinRate);
            this.cardWinRate.Title = "Win rate over time";
            this.cardWinRate.Subtitle = "rolling 20 trades";
            this.cardWinRate.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardWinRate.Location = new System.Drawing.Point(8, 8);
            this.cardWinRate.Margin = new System.Windows.Forms.Padding(8);
            this.cardWinRate.Name = "cardWinRate";
            this.cardWinRate.Size = new System.Drawing.Size(300, 200);
            this.cardWinRate.TabIndex = 0;
            //
            // cardDist
            //
            this.cardDist.Controls.Add(this.chartDist);
            this.cardDist.Title = "PnL distribution";
            this.cardDist.Subtitle = "closed trades";
            this.cardDist.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardDist.Location = new System.Drawing.Point(8, 8);
            this.cardDist.Margin = new System.Windows.Forms.Padding(8);
            this.cardDist.Name = "cardDist";
            this.cardDist.Size = new System.Drawing.Size(300, 200);
            this.cardDist.TabIndex = 0;
            //
            // cardDuration
            //
            this.cardDuration.Controls.Add(this.chartDuration);
            this.cardDuration.Title = "Trade duration";
            this.cardDuration.Subtitle = "hours open";
            this.cardDuration.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardDuration.Location = new System.Drawing.Point(8, 8);
            this.cardDuration.Margin = new System.Windows.Forms.Padding(8);
            this.cardDuration.Name = "cardDuration";
            this.cardDuration.Size = new System.Drawing.Size(300, 200);
            this.cardDuration.TabIndex = 0;
            //
            // gridDirection
            //
            this.gridDirection.Title = "By direction";
            this.gridDirection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridDirection.Location = new System.Drawing.Point(8, 8);
            this.gridDirection.Margin = new System.Windows.Forms.Padding(8);
            this.gridDirection.Name = "gridDirection";
            this.gridDirection.Size = new System.Drawing.Size(300, 200);
            this.gridDirection.TabIndex = 0;
            //
            // gridConfidence
            //
            this.mainTable.SetColumnSpan(this.gridConfidence, 3);
            this.gridConfidence.Title = "By confidence bucket";
            this.gridConfidence.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridConfidence.Location = new System.Drawing.Point(8, 8);
            this.gridConfidence.Margin = new System.Windows.Forms.Padding(8);
            this.gridConfidence.Name = "gridConfidence";
            this.gridConfidence.Size = new System.Drawing.Size(300, 200);
            this.gridConfidence.TabIndex = 0;
            //
            // chartWeekly
            //
            this.chartWeekly.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartWeekly.Location = new System.Drawing.Point(16, 44);
            this.chartWeekly.Name = "chartWeekly";
            this.chartWeekly.Size = new System.Drawing.Size(200, 100);
            this.chartWeekly.TabIndex = 0;
            //
            // chartRoi
            //
            this.chartRoi.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartRoi.Location = new System.Drawing.Point(16, 44);
            this.chartRoi.Name = "chartRoi";
            this.chartRoi.Size = new System.Drawing.Size(200, 100);
            this.chartRoi.TabIndex = 0;
            //
            // chartWinRate
            //
            this.chartWinRate.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartWinRate.Location = new System.Drawing.Point(16, 44);
            this.chartWinRate.Name = "chartWinRate";
            this.chartWinRate.Size = new System.Drawing.Size(200, 100);
            this.chartWinRate.TabIndex = 0;
            //
            // chartDist
            //
            this.chartDist.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartDist.Location = new System.Drawing.Point(16, 44);
            this.chartDist.Name = "chartDist";
            this.chartDist.Size = new System.Drawing.Size(200, 100);
            this.chartDist.TabIndex = 0;
            //
            // chartDuration
            //
            this.chartDuration.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartDuration.Location = new System.Drawing.Point(16, 44);
            this.chartDuration.Name = "chartDuration";
            this.chartDuration.Size = new System.Drawing.Size(200, 100);
            this.chartDuration.TabIndex = 0;
            //
            // BotPerformanceScreen
            //
            this.Controls.Add(this.mainScroll);
            this.Controls.Add(this.panelHeader);
            this.Name = "BotPerformanceScreen";
            this.Size = new System.Drawing.Size(1208, 720);
            this.panelHeader.ResumeLayout(false);
            this.flowActions.ResumeLayout(false);
            this.mainScroll.ResumeLayout(false);
            this.mainTable.ResumeLayout(false);
            this.cardWeekly.ResumeLayout(false);
            this.cardRoi.ResumeLayout(false);
            this.cardWinRate.ResumeLayout(false);
            this.cardDist.ResumeLayout(false);
            this.cardDuration.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.FlowLayoutPanel flowActions;
        private BridaVio.Futures.UI.Controls.SegmentedControl segPeriod;
        private BridaVio.Futures.UI.Controls.ThemedButton btnExport;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblTitle;
        private BridaVio.Futures.UI.Controls.ScrollPanel mainScroll;
        private System.Windows.Forms.TableLayoutPanel mainTable;
        private BridaVio.Futures.UI.Controls.LedgerPanel ledger;
        private BridaVio.Futures.UI.Controls.ChartCard cardWeekly;
        private BridaVio.Futures.UI.Controls.ChartCard cardRoi;
        private BridaVio.Futures.UI.Controls.ChartCard cardWinRate;
        private BridaVio.Futures.UI.Controls.ChartCard cardDist;
        private BridaVio.Futures.UI.Controls.ChartCard cardDuration;
        private BridaVio.Futures.UI.Controls.DataGridPanel gridDirection;
        private BridaVio.Futures.UI.Controls.DataGridPanel gridConfidence;
        private BridaVio.Futures.UI.Charts.LiveChartsHost chartWeekly;
        private BridaVio.Futures.UI.Charts.LiveChartsHost chartRoi;
        private BridaVio.Futures.UI.Charts.LiveChartsHost chartWinRate;
        private BridaVio.Futures.UI.Charts.LiveChartsHost chartDist;
        private BridaVio.Futures.UI.Charts.LiveChartsHost chartDuration;
    }
}
