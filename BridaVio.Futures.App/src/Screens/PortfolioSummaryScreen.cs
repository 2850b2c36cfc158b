/*
 * Shows a futures account snapshot: a ledger of balance and margin figures, a margin-ratio bar and
 * a 30-day wallet-balance line chart. The constructor builds the layout, and Initialize must run
 * before the screen is shown because it supplies the trading, log and event services that
 * LoadAsync uses. Each load fetches one PortfolioSummary and fills every widget from it. Loads
 * happen on show and on theme change, so colours come from the palette current at load time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Charts;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>Wallet balance, margin usage/ratio, and effective exposure from the Binance account state.</summary>
    public class PortfolioSummaryScreen : ScreenBase
    {
        /// <summary>
        /// Null until Initialize runs, so nothing that loads data may be called before it.
        /// </summary>
        private IBinanceTradingService _binance;
        private IApplicationLogService _log;
        private IAppEvents _events;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.FlowLayoutPanel flowActions;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblTitle;
        private BridaVio.Futures.UI.Controls.ScrollPanel mainScroll;
        private System.Windows.Forms.TableLayoutPanel mainTable;
        private BridaVio.Futures.UI.Controls.LedgerPanel ledger;
        private BridaVio.Futures.UI.Controls.RatioBarCard ratio;
        private BridaVio.Futures.UI.Controls.ChartCard cardHistory;
        private System.Windows.Forms.Label lblNote;
        private BridaVio.Futures.UI.Charts.LiveChartsHost chartHistory;

        public override string Title { get { return "Portfolio Summary"; } }

        public PortfolioSummaryScreen()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so this title replaces the one the layout code sets.
            cardHistory.Title = "Balance history — 30 days";
        }

        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _binance = Get<IBinanceTradingService>();
            _log = Get<IApplicationLogService>();
            _events = Get<IAppEvents>();
            // A theme switch reloads the data so the chart stroke picks up the new palette. The
            // Visible check skips hidden screens, and BeginInvoke needs a created handle, which
            // the IsHandleCreated check ensures.
            _events.ThemeChanged += delegate(object s, BridaVio.Futures.Core.Enums.ThemeMode m)
            {
                if (Visible && IsHandleCreated)
                    BeginInvoke(new Action(delegate { LoadAsync(); }));
            };
        }

        /// <summary>
        /// Starts the load without awaiting it, so the screen appears first and fills in when the
        /// fetch returns.
        /// </summary>
        public override void OnShown() { LoadAsync(); }

        private async Task LoadAsync()
        {
            try
            {
                // Any failure from the fetch or while binding is caught below and logged on the
                // Error channel with a "Portfolio: " prefix. Widgets not yet updated keep their
                // earlier values.
                PortfolioSummary pf = await _binance.GetPortfolioSummaryAsync();
                ThemePalette p = Theme.Current;
                // Sign picks the tone: for example, -12.5 gives Loss and 0 gives Neutral.
                MetricTone pnlTone = pf.UnrealizedPnl > 0 ? MetricTone.Profit
                    : pf.UnrealizedPnl < 0 ? MetricTone.Loss : MetricTone.Neutral;

                ledger.Bind(new List<LedgerCluster>
                {
                    new LedgerCluster { Label = "Equity", Value = Theme.Money(pf.Equity), Hero = true },
                    new LedgerCluster { Label = "Wallet balance", Value = Theme.Money(pf.WalletBalance) },
                    new LedgerCluster { Label = "Unrealized PnL", Value = Theme.Money(pf.UnrealizedPnl, true), Tone = pnlTone },
                    new LedgerCluster { Label = "Free", Value = Theme.Money(pf.Available) }
                }, new List<LedgerCluster>
                {
                    new LedgerCluster { Label = "Margin used", Value = Theme.Money(pf.MarginUsed) },
                    new LedgerCluster { Label = "Margin ratio", Value = pf.MarginRatioPct.ToString("0.0") + "%" },
                    new LedgerCluster { Label = "Open notional", Value = Theme.Money(pf.OpenNotional) },
                    new LedgerCluster { Label = "Effective exposure", Value = pf.EffectiveExposure.ToString("0.0") + "×" }
                });
                // The bar gets the same percentage that the ledger shows as text.
                ratio.RatioPct = pf.MarginRatioPct;

                // Balance history last 30 days
                List<KeyValuePair<DateTime, decimal>> hist = pf.BalanceHistory
                    .Where(delegate(KeyValuePair<DateTime, decimal> x)
                    {
                        // Keeps entries no more than 30 days before the newest timestamp, bound
                        // included. If the newest entry is day D, an entry from D-30 stays and one
                        // from D-31 is dropped.
                        DateTime last = pf.BalanceHistory.Count > 0 ? pf.BalanceHistory.Max(delegate(KeyValuePair<DateTime, decimal> k) { return k.Key; }) : DateTime.MinValue;
                        return x.Key >= last.AddDays(-30);
                    }).ToList();
                // First and last values appear only with two or more points. They follow the order
                // of BalanceHistory, since the filter does not sort.
                cardHistory.Subtitle = "wallet balance only" + (hist.Count > 1
                    ? " · " + Theme.Money(hist[0].Value) + " → " + Theme.Money(hist[hist.Count - 1].Value) : "");
                // Balances are cast from decimal to double for the chart, with one MM-dd label per
                // point.
                chartHistory.Show(ChartKind.Line, new List<ChartSeriesSpec>
                {
                    new ChartSeriesSpec { Name = "Wallet balance",
                        Values = hist.Select(delegate(KeyValuePair<DateTime, decimal> x) { return (double)x.Value; }).ToArray(),
                        Labels = hist.Select(delegate(KeyValuePair<DateTime, decimal> x) { return x.Key.ToString("MM-dd"); }).ToArray(),
                        Stroke = p.TextPrimary, Thickness = 1.5f }
                });
            }
            catch (Exception ex) { _log.Emit(LogChannel.Error, "Portfolio: " + ex.Message); }
        }

        protected override void Dispose(bool disposing)
        {
            // Container-owned components are released only on an explicit dispose, not from a
            // finalizer.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The table has two columns split 40/60 and three fixed rows of 212, 240 and 40 pixels.
        /// The ledger and the note span both columns, while the ratio bar and the history card
        /// share the middle row.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.flowActions = new System.Windows.Forms.FlowLayoutPanel();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.mainScroll = new BridaVio.Futures.UI.Controls.ScrollPanel();
            this.mainTable = new System.Windows.Forms.TableLayoutPanel();
            this.ledger = new BridaVio.Futures.UI.Controls.LedgerPanel();
            this.ratio = new BridaVio.Futures.UI.Controls.RatioBarCard();
            this.cardHistory = new BridaVio.Futures.UI.Controls.ChartCard();
            this.lblNote = new System.Windows.Forms.Label();
            this.chartHistory = new BridaVio.Futures.UI.Charts.LiveChartsHost();

            this.panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            this.mainScroll.SuspendLayout();
            this.mainTable.SuspendLayout();
            this.cardHistory.SuspendLayout();
            this.SuspendLayout();

            // panelHeader
            this.panelHeader.Controls.Add(this.flowActions);
            this.panelHeader.Controls.Add(this.lblSubtitle);
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(1208, 64);
            this.panelHeader.TabIndex = 0;

            // flowActions
            this.flowActions.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
            this.flowActions.AutoSize = true;
            this.flowActions.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowActions.Location = new System.Drawing.Point(600, 14);
            this.flowActions.Name = "flowActions";
            this.flowActions.Size = new System.Drawing.Size(584, 32);
            this.flowActions.TabIndex = 2;
            this.flowActions.WrapContents = false;

            // lblSubtitle
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new System.Drawing.Point(24, 42);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(400, 16);
            this.lblSubtitle.TabIndex = 0;
            this.lblSubtitle.Tag = "caption";
            this.lblSubtitle.Text = "Futures account state";

            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(120, 16);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Portfolio Summary";

            // mainScroll
            this.mainScroll.Controls.Add(this.mainTable);
            this.mainScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainScroll.Location = new System.Drawing.Point(0, 64);
            this.mainScroll.Name = "mainScroll";
            this.mainScroll.Size = new System.Drawing.Size(1208, 656);
            this.mainScroll.TabIndex = 3;

            // mainTable
            this.mainTable.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.mainTable.ColumnCount = 2;
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.mainTable.Controls.Add(this.ledger, 0, 0);
            this.mainTable.Controls.Add(this.ratio, 0, 1);
            this.mainTable.Controls.Add(this.cardHistory, 1, 1);
            this.mainTable.Controls.Add(this.lblNote, 0, 2);
            this.mainTable.Location = new System.Drawing.Point(16, 0);
            this.mainTable.Name = "mainTable";
            this.mainTable.RowCount = 3;
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 212F));
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 240F));
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.mainTable.Size = new System.Drawing.Size(1176, 492);
            this.mainTable.TabIndex = 0;

            // ledger
            this.mainTable.SetColumnSpan(this.ledger, 2);
            this.ledger.BottomColumns = 4;
            this.ledger.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ledger.Location = new System.Drawing.Point(8, 8);
            this.ledger.Margin = new System.Windows.Forms.Padding(8);
            this.ledger.Name = "ledger";
            this.ledger.Size = new System.Drawing.Size(300, 200);
            this.ledger.TabIndex = 0;

            // ratio
            this.ratio.Title = "Margin ratio";
            this.ratio.Subtitle = "used margin vs equity";
            this.ratio.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ratio.Location = new System.Drawing.Point(8, 8);
            this.ratio.Margin = new System.Windows.Forms.Padding(8);
            this.ratio.Name = "ratio";
            this.ratio.Size = new System.Drawing.Size(300, 200);
            this.ratio.TabIndex = 0;

            // cardHistory
            this.cardHistory.Title = "Balance history - 30 days";
            this.cardHistory.Subtitle = "wallet balance only";
            this.cardHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardHistory.Location = new System.Drawing.Point(8, 8);
            this.cardHistory.Margin = new System.Windows.Forms.Padding(8);
            this.cardHistory.Name = "cardHistory";
            this.cardHistory.Size = new System.Drawing.Size(300, 200);
            this.cardHistory.TabIndex = 0;
            // Note: chartHistory is a child of cardHistory.
            this.cardHistory.Controls.Add(this.chartHistory);
            this.chartHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartHistory.Location = new System.Drawing.Point(16, 44);
            this.chartHistory.Name = "chartHistory";
            this.chartHistory.Size = new System.Drawing.Size(200, 100);
            this.chartHistory.TabIndex = 0;

            // lblNote
            this.mainTable.SetColumnSpan(this.lblNote, 2);
            this.lblNote.Tag = "caption";
            this.lblNote.Text = "Figures from Binance account state. Bot performance lives in Performance.";
            this.lblNote.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblNote.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblNote.Location = new System.Drawing.Point(8, 8);
            this.lblNote.Margin = new System.Windows.Forms.Padding(8);
            this.lblNote.Name = "lblNote";
            this.lblNote.Size = new System.Drawing.Size(300, 200);
            this.lblNote.TabIndex = 0;

            // Screen
            this.Controls.Add(this.mainScroll);
            this.Controls.Add(this.panelHeader);
            this.Name = "PortfolioSummaryScreen";
            this.Size = new System.Drawing.Size(1208, 720);

            this.panelHeader.ResumeLayout(false);
            this.flowActions.ResumeLayout(false);
            this.mainScroll.ResumeLayout(false);
            this.mainTable.ResumeLayout(false);
            this.cardHistory.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
