/*
 * Shows closed trades that passed the gate, filtered by period and direction, newest close first,
 * in a paged grid that puts the bot PnL next to the exchange PnL. Rebind rebuilds the filtered
 * list, resets the pager to page 1 and calls BindPage. BindPage cuts out the current page and
 * joins each signal to its "Close" fills by signal id. _page holds exactly the rows on screen, so
 * row clicks index into it, while _filtered feeds the export and the subtitle totals.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>Closed trades: strategy (bot) result vs exchange (Binance) result, side by side.</summary>
    public class TradeHistoryScreen : AnalyticsScreenBase
    {
        private System.ComponentModel.IContainer components;
        private Panel panelHeader;
        private FlowLayoutPanel flowActions;
        private FilterChip chipDirection;
        private SegmentedControl segPeriod;
        private ThemedButton btnExport;
        private Label lblSubtitle;
        private Label lblTitle;
        private DetailPanel detailPanel;
        private Panel panelContent;
        private DataGridPanel grid;
        private Pager pager;

        /// <summary>
        /// Kept in the same order as the grid rows, because RowClicked uses the row index directly
        /// as an index into this list.
        /// </summary>
        private readonly List<AdvisorySignal> _page = new List<AdvisorySignal>();
        private List<AdvisorySignal> _filtered = new List<AdvisorySignal>();

        public override string Title { get { return "Trade History"; } }

        public TradeHistoryScreen()
        {
            InitializeComponent();
            // Index 6 is the "All" entry of the Items list set in InitializeComponent.
            segPeriod.SelectedIndex = 6;
            segPeriod.SelectionChanged += delegate { pager.Set(1, 1, 0); Rebind(); };
            chipDirection.ValueChanged += delegate { Rebind(); };
            grid.SetColumns(
                new GridColumn("Time", "Closed (UTC)", 130, GridColumnKind.DateTime),
                new GridColumn("Dir", "Dir", 80, GridColumnKind.Direction),
                new GridColumn("Entry", "Entry", 110, GridColumnKind.Price),
                new GridColumn("Exit", "Exit", 110, GridColumnKind.Price),
                new GridColumn("Dur", "Duration", 90, GridColumnKind.Text),
                new GridColumn("Hit", "Hit level", 90, GridColumnKind.Badge),
                new GridColumn("Bot", "Bot PnL", 100, GridColumnKind.Signed),
                new GridColumn("Bin", "Binance PnL", 110, GridColumnKind.Signed),
                new GridColumn("Delta", "Delta", 90, GridColumnKind.Signed),
                new GridColumn("Order", "Order", 110, GridColumnKind.DateTime, wrap: true));
            grid.RowClicked += delegate(object s, int i)
            {
                // Clicks whose index falls outside the current page are ignored.
                if (i >= 0 && i < _page.Count)
                {
                    detailPanel.Bind(_page[i]);
                    detailPanel.Visible = true;
                    // The theme is reapplied each time the panel opens, after Bind has filled it.
                    ThemeCascade.Apply(detailPanel);
                }
            };
            detailPanel.CloseRequested += delegate { detailPanel.Visible = false; };
            pager.PageChanged += delegate { BindPage(); };
            // Exports the whole filtered list, not only the current page.
            btnExport.Click += async delegate
            {
                using (var d = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "renlevex-trade-history.csv" })
                {
                    if (d.ShowDialog(FindForm()) == DialogResult.OK)
                    {
                        await Export.ExportSignalsAsync(d.FileName, _filtered);
                        Log.Emit(LogChannel.Info, "Exported " + _filtered.Count.ToString() + " trades to " + d.FileName);
                    }
                }
            };
        }

        protected override void Rebind()
        {
            var from = From(segPeriod.SelectedIndex);
            // Keeps only signals that pass the gate, are closed, have a usable creation stamp,
            // fall inside the period and match the direction chip.
            _filtered = AllSignals
                .Where(delegate(AdvisorySignal x)
                {
                    if (x == null || x.CreatedAtUtc == DateTime.MinValue) return false;
                    if (x.CreatedAtUtc.Year <= 1) return false;   // corrupt stamp
                    if (x.Gate != GateResult.Pass || x.Status != SignalStatus.Closed) return false;
                    // The period is tested on the close time, falling back to the creation time
                    // when no close time is set.
                    if (from.HasValue && (x.ClosedAtUtc ?? x.CreatedAtUtc) < from.Value) return false;
                    // The chip values "LONG" and "SHORT" compare against the upper-cased enum name
                    // of Direction.
                    return (chipDirection.Value == "All") || (x.Direction.ToString().ToUpperInvariant() == chipDirection.Value);
                })
                .OrderByDescending(delegate(AdvisorySignal x) { return x.ClosedAtUtc ?? x.CreatedAtUtc; })
                .ToList();
            // Ceiling division with a minimum of one page: 45 trades at a page size of 20 gives
            // (45+19)/20 = 3 pages, and 0 trades still gives 1 page.
            int pages = Math.Max(1, (_filtered.Count + pager.PageSize - 1) / pager.PageSize);
            pager.Set(1, pages, _filtered.Count);
            BindPage();
            // The net figure sums the bot Pnl over every filtered trade, across all pages.
            lblSubtitle.Text = _filtered.Count.ToString() + " closed trades · "
                + ScreenBase.PeriodName(segPeriod.SelectedIndex) + " · net "
                + Signed(_filtered.Sum(delegate(AdvisorySignal x) { return x.Pnl; }));
        }

        private void BindPage()
        {
            // Builds a lookup from signal id to that signal's "Close" fills in time order,
            // matching the action case-insensitively. It is rebuilt on every page bind.
            var closes = AllFills
                .Where(delegate(ExecutedTrade f) { return f != null && f.SignalId.HasValue && string.Equals(f.Action, "Close", StringComparison.OrdinalIgnoreCase); })
                .GroupBy(delegate(ExecutedTrade f) { return f.SignalId.Value; })
                .ToDictionary(delegate(IGrouping<Guid, ExecutedTrade> g) { return g.Key; }, delegate(IGrouping<Guid, ExecutedTrade> g) { return g.OrderBy(delegate(ExecutedTrade x) { return x.TimeUtc; }).ToList(); });

            _page.Clear();
            // Page 2 at a page size of 20 skips 20 signals and takes the next 20.
            _page.AddRange(_filtered.Skip((pager.Page - 1) * pager.PageSize).Take(pager.PageSize));
            grid.SetRows(_page.Select(delegate(AdvisorySignal s)
            {
                List<ExecutedTrade> fills = null;
                closes.TryGetValue(s.Id, out fills);
                bool any = fills != null && fills.Count > 0;
                // The latest close fill supplies the exit price and the order id when it has them.
                ExecutedTrade last = any ? fills.OrderByDescending(delegate(ExecutedTrade x) { return x.TimeUtc; }).First() : null;
                bool hasReal = any && fills.Any(delegate(ExecutedTrade x) { return x.RealizedPnl.HasValue; });
                // Exchange PnL sums only the fills that carry a realized PnL. If no fill has one,
                // both the Binance and Delta cells show "—".
                decimal real = hasReal ? fills.Where(delegate(ExecutedTrade x) { return x.RealizedPnl.HasValue; }).Sum(delegate(ExecutedTrade x) { return x.RealizedPnl.Value; }) : 0m;
                // The close time comes from the signal if set, otherwise from the latest fill,
                // otherwise from the creation time.
                DateTime closed = s.ClosedAtUtc ?? (last != null ? last.TimeUtc : s.CreatedAtUtc);
                TimeSpan held = closed - s.CreatedAtUtc;
                // Clamped so that a close time before creation shows "0h 0m" and not a negative
                // duration.
                if (held < TimeSpan.Zero) held = TimeSpan.Zero;
                // The fallback exit is TakeProfit1 on a win and SoftStopLoss otherwise. It is used
                // only when the last fill has no positive price.
                decimal exit = s.Outcome == SignalOutcome.Win ? s.TakeProfit1 : s.SoftStopLoss;
                string exitStr = (last != null && last.Price > 0m) ? Theme.Money(last.Price, false, 2) : Theme.Money(exit, false, 2);
                // Delta is exchange minus bot: a real PnL of 12.5 against a bot Pnl of 10 gives
                // 2.5.
                object delta = hasReal ? (object)(real - s.Pnl) : "—";
                string order = (last != null && !string.IsNullOrWhiteSpace(last.OrderId)) ? last.OrderId : (s.OrderId ?? "—");
                BadgeTone hitTone = s.Outcome == SignalOutcome.Win ? BadgeTone.Pos : s.Outcome == SignalOutcome.Loss ? BadgeTone.Neg : BadgeTone.Neutral;
                string hit = string.IsNullOrWhiteSpace(s.HitLevel) ? "—" : s.HitLevel;
                // The cell order must match the column order set in the constructor. A duration of
                // 26.5 hours renders as "26h 30m".
                return new object[]
                {
                    closed.ToString("MM-dd HH:mm:ss"),
                    s.Direction.ToString().ToUpperInvariant(),
                    Theme.Money(s.Entry, false, 2), exitStr,
                    ((int)held.TotalHours).ToString() + "h " + held.Minutes.ToString() + "m",
                    new BadgeValue(hit, hitTone),
                    s.Pnl,
                    (hasReal ? (object)real : "—"),
                    delta,
                    order
                };
            }));
            // Recounts pages for the filtered list while keeping the current page number.
            int pages = Math.Max(1, (_filtered.Count + pager.PageSize - 1) / pager.PageSize);
            pager.Set(pager.Page, pages, _filtered.Count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Docking follows reverse add order. panelHeader, added last, takes the top first, then
        /// detailPanel takes the right, and panelContent fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            panelHeader = new Panel();
            flowActions = new FlowLayoutPanel();
            chipDirection = new FilterChip();
            segPeriod = new SegmentedControl();
            btnExport = new ThemedButton();
            lblSubtitle = new Label();
            lblTitle = new Label();
            detailPanel = new DetailPanel();
            panelContent = new Panel();
            grid = new DataGridPanel();
            pager = new Pager();
            panelHeader.SuspendLayout();
            flowActions.SuspendLayout();
            panelContent.SuspendLayout();
            SuspendLayout();
            //
            // panelHeader
            //
            panelHeader.Controls.Add(flowActions);
            panelHeader.Controls.Add(lblSubtitle);
            panelHeader.Controls.Add(lblTitle);
            panelHeader.Dock = DockStyle.Top;
            panelHeader.Location = new Point(0, 0);
            panelHeader.Name = "panelHeader";
            panelHeader.Size = new Size(1208, 64);
            panelHeader.TabIndex = 0;
            //
            // flowActions
            //
            flowActions.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            flowActions.AutoSize = true;
            flowActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowActions.Controls.Add(chipDirection);
            flowActions.Controls.Add(segPeriod);
            flowActions.Controls.Add(btnExport);
            flowActions.Location = new Point(600, 14);
            flowActions.Name = "flowActions";
            flowActions.Size = new Size(584, 32);
            flowActions.TabIndex = 2;
            flowActions.WrapContents = false;
            //
            // chipDirection
            //
            chipDirection.Label = "Direction";
            chipDirection.Options = "All|LONG|SHORT";
            chipDirection.Value = "All";
            chipDirection.Location = new Point(0, 3);
            chipDirection.Margin = new Padding(0, 0, 8, 0);
            chipDirection.Name = "chipDirection";
            chipDirection.Size = new Size(110, 26);
            chipDirection.TabIndex = 0;
            //
            // segPeriod
            //
            segPeriod.Items = "Today|7D|30D|3M|6M|1Y|All";
            segPeriod.Location = new Point(118, 3);
            segPeriod.Margin = new Padding(0, 0, 8, 0);
            segPeriod.Name = "segPeriod";
            segPeriod.Size = new Size(280, 26);
            segPeriod.TabIndex = 0;
            //
            // btnExport
            //
            btnExport.Text = "Export trades";
            btnExport.Location = new Point(406, 0);
            btnExport.Margin = new Padding(0, 0, 24, 0);
            btnExport.Name = "btnExport";
            btnExport.Size = new Size(120, 32);
            btnExport.TabIndex = 0;
            //
            // lblSubtitle
            //
            lblSubtitle.AutoSize = true;
            lblSubtitle.Location = new Point(24, 42);
            lblSubtitle.Name = "lblSubtitle";
            lblSubtitle.Size = new Size(400, 16);
            lblSubtitle.TabIndex = 0;
            lblSubtitle.Tag = "caption";
            lblSubtitle.Text = "Closed trades: strategy result next to the exchange result";
            //
            // lblTitle
            //
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(24, 14);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(120, 16);
            lblTitle.TabIndex = 0;
            lblTitle.Tag = "title";
            lblTitle.Text = "Trade History";
            //
            // detailPanel
            //
            detailPanel.Dock = DockStyle.Right;
            detailPanel.Location = new Point(888, 64);
            detailPanel.Name = "detailPanel";
            detailPanel.Size = new Size(320, 656);
            detailPanel.TabIndex = 5;
            detailPanel.Visible = false;
            //
            // panelContent
            //
            panelContent.Controls.Add(grid);
            panelContent.Controls.Add(pager);
            panelContent.Dock = DockStyle.Fill;
            panelContent.Location = new Point(0, 64);
            panelContent.Name = "panelContent";
            panelContent.Padding = new Padding(24, 4, 24, 16);
            panelContent.Size = new Size(888, 656);
            panelContent.TabIndex = 4;
            //
            // grid
            //
            grid.Dock = DockStyle.Fill;
            grid.HeaderVisible = false;
            grid.Location = new Point(24, 4);
            grid.Name = "grid";
            grid.Size = new Size(840, 500);
            grid.TabIndex = 0;
            grid.Title = "";
            //
            // pager
            //
            pager.Dock = DockStyle.Bottom;
            pager.Hint = "Click a row to open the trade";
            pager.Location = new Point(24, 504);
            pager.Name = "pager";
            pager.Noun = "trades";
            pager.Size = new Size(840, 32);
            pager.TabIndex = 1;
            //
            // TradeHistoryScreen
            //
            Controls.Add(panelContent);
            Controls.Add(detailPanel);
            Controls.Add(panelHeader);
            Name = "TradeHistoryScreen";
            Size = new Size(1208, 720);
            panelHeader.ResumeLayout(false);
            flowActions.ResumeLayout(false);
            panelContent.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
