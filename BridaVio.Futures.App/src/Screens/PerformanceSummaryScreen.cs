/*
 * Shows key-value tables that set a strategy performance summary beside one built from exchange
 * fills, income and signals over a chosen period, and can export both as text or request them by
 * e-mail. BeforeRebindAsync loads the bot summary, and Rebind fills the two grids from it. Rebind
 * returns early while that summary is null. The exchange figures are not stored:
 * GetBinancePerformance recomputes them from the in-memory collections each time Rebind or the
 * export needs them.
 */
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BridaVio.Futures.App.Screens
{
    public class PerformanceSummaryScreen : AnalyticsScreenBase
    {
        /// <summary>
        /// Stays null until BeforeRebindAsync completes. Rebind, ReportBody and the e-mail handler
        /// each check it before use.
        /// </summary>
        private PerformanceSummary _botSummary;

        public override string Title => "Performance Summary";
        protected override DateTime? GetSelectedFromUtc() => From(segPeriod.SelectedIndex);

        public PerformanceSummaryScreen()
        {
            InitializeComponent();
            // Index 2 is "30D" in the segment list "Today|7D|30D|3M|6M|1Y|All". The default is set
            // before the handler below is attached, so setting it cannot start that refresh.
            segPeriod.SelectedIndex = 2;
            segPeriod.SelectionChanged += async (s, e) => await RefreshSelectedPeriodAsync();
            KvColumns(gridBot); KvColumns(gridBinance);

            // The report body is built when the button is clicked, so it reflects the period
            // selected at that moment.
            btnExport.Click += async (s, e) =>
                await SaveTextAsync("renlevex-performance-summary-" + Now.ToString("yyyyMMdd") + ".txt", ReportBody());
            btnEmail.Click += async (s, e) =>
            {
                // Until the bot summary has loaded, the click sends nothing and logs nothing.
                if (_botSummary == null) return;
                await Email.SendPerformanceSummaryAsync(_botSummary);
                Log.Emit(Core.Enums.LogChannel.Execution, "Performance summary e-mail requested (" + PeriodName(segPeriod.SelectedIndex) + ")");
            };
        }

        protected override async Task BeforeRebindAsync()
        {
            // When From gives no start date, the bot summary covers the year before now.
            var now = Now; var from = From(segPeriod.SelectedIndex) ?? now.AddYears(-1);
            _botSummary = await Commands.GeneratePerformanceSummaryAsync(from, now, PerspectiveMode.Bot);
        }

        private void GetBinancePerformance(out BinanceSummary summary, out PerformanceSummary performance)
        {
            var from = From(segPeriod.SelectedIndex);
            // A null start means no lower bound, so every fill, income entry and signal is kept.
            var fills = AllFills.Where(f => !from.HasValue || f.TimeUtc >= from.Value).ToList();
            var incomes = AllIncome.Where(i => !from.HasValue || i.TimeUtc >= from.Value).ToList();
            // Only signals executed on Binance reach BinanceAsPerformance. BinanceSummary below is
            // given the full AllSignals list together with the start date instead.
            var signals = AllSignals.Where(s => s != null && s.ExecutedOnBinance && (!from.HasValue || s.CreatedAtUtc >= from.Value)).ToList();
            summary = AnalyticsService.BinanceSummary(fills, incomes, AllSignals, from, null);
            performance = AnalyticsService.BinanceAsPerformance(summary, fills, incomes, signals, Now);
        }

        private string ReportBody()
        {
            if (_botSummary == null) return "Bot performance is not loaded.";
            GetBinancePerformance(out var bs, out var bp);
            // Each key is prefixed with "Bot · " or "Binance · " so the two sets stay apart in one
            // flat report.
            return ReportText("Performance Summary · " + PeriodName(segPeriod.SelectedIndex),
                BotRows(_botSummary).Select(r => new KeyValuePair<string, string>("Bot · " + r.Key, r.Value))
                    .Concat(BinanceRows(bs, bp).Select(r => new KeyValuePair<string, string>("Binance · " + r.Key, r.Value))));
        }

        protected override void Rebind()
        {
            if (_botSummary == null) return;
            GetBinancePerformance(out var bs, out var bp);
            SetKv(gridBot, BotRows(_botSummary));
            SetKv(gridBinance, BinanceRows(bs, bp));
            lblSubtitle.Text = "Generated " + Now.ToString("yyyy-MM-dd HH:mm") + " UTC · " + PeriodName(segPeriod.SelectedIndex);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.FlowLayoutPanel flowActions;
        private BridaVio.Futures.UI.Controls.SegmentedControl segPeriod;
        private BridaVio.Futures.UI.Controls.ThemedButton btnEmail;
        private BridaVio.Futures.UI.Controls.ThemedButton btnExport;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblTitle;
        private BridaVio.Futures.UI.Controls.ScrollPanel mainScroll;
        private System.Windows.Forms.TableLayoutPanel mainTable;
        private BridaVio.Futures.UI.Controls.DataGridPanel gridBot;
        private BridaVio.Futures.UI.Controls.DataGridPanel gridBinance;

        /// <summary>
        /// Lays out a header docked at the top, holding the period selector and the two buttons,
        /// above a scroll panel. The scroll panel holds the bot and exchange grids in two columns
        /// of equal width.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.flowActions = new System.Windows.Forms.FlowLayoutPanel();
            this.segPeriod = new BridaVio.Futures.UI.Controls.SegmentedControl();
            this.btnEmail = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.btnExport = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.mainScroll = new BridaVio.Futures.UI.Controls.ScrollPanel();
            this.mainTable = new System.Windows.Forms.TableLayoutPanel();
            this.gridBot = new BridaVio.Futures.UI.Controls.DataGridPanel();
            this.gridBinance = new BridaVio.Futures.UI.Controls.DataGridPanel();
            this.panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            this.mainScroll.SuspendLayout();
            this.mainTable.SuspendLayout();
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
            this.flowActions.Controls.Add(this.btnEmail);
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
            // btnEmail
            // 
            this.btnEmail.Text = "Send by e-mail";
            this.btnEmail.Location = new System.Drawing.Point(288, 0);
            this.btnEmail.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.btnEmail.Name = "btnEmail";
            this.btnEmail.Size = new System.Drawing.Size(120, 32);
            this.btnEmail.TabIndex = 0;
            // 
            // btnExport
            // 
            this.btnExport.Text = "Export .txt";
            this.btnExport.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Outline;
            this.btnExport.Location = new System.Drawing.Point(416, 0);
            this.btnExport.Margin = new System.Windows.Forms.Padding(0, 0, 24, 0);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(110, 32);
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
            this.lblSubtitle.Text = "Generated report over the selected period";
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(120, 16);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Performance Summary";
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
            this.mainTable.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.mainTable.ColumnCount = 2;
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.mainTable.Controls.Add(this.gridBot, 0, 0);
            this.mainTable.Controls.Add(this.gridBinance, 1, 0);
            this.mainTable.Location = new System.Drawing.Point(16, 0);
            this.mainTable.Name = "mainTable";
            this.mainTable.RowCount = 1;
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 560F));
            this.mainTable.Size = new System.Drawing.Size(1176, 560);
            this.mainTable.TabIndex = 0;
            // 
            // gridBot
            // 
            this.gridBot.Title = "Bot (strategy)";
            this.gridBot.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridBot.Location = new System.Drawing.Point(8, 8);
            this.gridBot.Margin = new System.Windows.Forms.Padding(8);
            this.gridBot.Name = "gridBot";
            this.gridBot.Size = new System.Drawing.Size(300, 200);
            this.gridBot.TabIndex = 0;
            // 
            // gridBinance
            // 
            this.gridBinance.Title = "Binance (actual)";
            this.gridBinance.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridBinance.Location = new System.Drawing.Point(8, 8);
            this.gridBinance.Margin = new System.Windows.Forms.Padding(8);
            this.gridBinance.Name = "gridBinance";
            this.gridBinance.Size = new System.Drawing.Size(300, 200);
            this.gridBinance.TabIndex = 0;
            // 
            // PerformanceSummaryScreen
            // 
            this.Controls.Add(this.mainScroll);
            this.Controls.Add(this.panelHeader);
            this.Name = "PerformanceSummaryScreen";
            this.Size = new System.Drawing.Size(1208, 720);
            this.panelHeader.ResumeLayout(false);
            this.flowActions.ResumeLayout(false);
            this.mainScroll.ResumeLayout(false);
            this.mainTable.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
