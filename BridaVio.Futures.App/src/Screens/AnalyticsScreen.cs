/*
 * Shows trading analytics in four tabs (overview, bot, Binance, reconciliation), all filtered by
 * the period chosen in the header. Rebind filters signals and income to the period start, then
 * fills every chart and grid. It also starts an async load of two performance summaries, one from
 * the bot's perspective and one from Binance's, which feed the comparison grid. A period change
 * clears the bot summary before calling the base refresh, and a tab change toggles panel
 * visibility and rebinds. The five _overview fields are shared state, and a request counter
 * ensures only the latest summary load publishes its results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Charts;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Screens
{
    public class AnalyticsScreen : AnalyticsScreenBase
    {
        public override string Title => "Analytics";

        private IContainer components;
        private Panel panelHeader, panelTabs;
        private FlowLayoutPanel flowActions;
        private SegmentedControl segPeriod, segTabs;
        private Label lblSubtitle, lblTitle;
        private ScrollPanel overviewScroll, botScroll, binanceScroll, reconScroll;
        private TableLayoutPanel overviewTable, botTable, binanceTable, reconTable;
        private DataGridPanel gridCompare, gridCosts, gridRecon;
        private ChartCard cardWeeklyB, cardWinRateB, cardDurationB, cardDistB, cardMonthlyX, cardCumX;
        private FunnelCard funnel;
        private LiveChartsHost chartWeeklyB, chartWinRateB, chartDurationB, chartDistB, chartMonthlyX, chartCumX;
        /// <summary>
        /// Null in either summary field means "not loaded yet", which makes BuildCompare show
        /// placeholder rows.
        /// </summary>
        private PerformanceSummary _overviewBot;
        private PerformanceSummary _overviewBinance;
        /// <summary>
        /// The period start the summaries were requested for; null is passed through to the load,
        /// which then looks back one year.
        /// </summary>
        private DateTime? _overviewPeriod;
        private bool _overviewLoading;
        /// <summary>
        /// Incremented on every load so older loads that finish late can tell they have been
        /// superseded.
        /// </summary>
        private int _overviewRequest;

        public AnalyticsScreen()
        {
            InitializeComponent();
            // Items are "Today|7D|30D|3M|6M|1Y|All", so index 2 selects 30D; it is set before the
            // handler is attached so this initial choice does not run the refresh handler.
            segPeriod.SelectedIndex = 2;
            segPeriod.SelectionChanged += async (s, e) =>
            {
                // Clearing the bot summary makes the comparison grid show "Loading..." and lets
                // Rebind start a load even when the period value is unchanged.
                _overviewBot = null;
                await RefreshSelectedPeriodAsync();
            };
            segTabs.SelectionChanged += (s, e) => ShowTab(segTabs.SelectedIndex);

            gridCompare.SetColumns(new GridColumn("Metric", "Metric", 220, GridColumnKind.Text, true),
                new GridColumn("Bot", "Bot (strategy)", 160, GridColumnKind.Emphasis),
                new GridColumn("Bin", "Binance (actual)", 160, GridColumnKind.Emphasis),
                new GridColumn("Delta", "Delta", 140, GridColumnKind.Delta));
            gridCompare.HeaderLinkClicked += async (s, e) =>
            {
                // The export keeps the metric name and joins the bot and Binance values as "bot  |
                // binance"; the delta column is not exported.
                var lines = BuildCompare().Select(row => new KeyValuePair<string, string>(row[0].ToString(),
                    row[1]?.ToString() + "  |  " + row[2]?.ToString()));
                await SaveTextAsync("renlevex-analytics-overview.txt", ReportText("Analytics overview", lines));
            };

            gridCosts.SetColumns(new GridColumn("Item", "Item", 200, GridColumnKind.Text, true),
                new GridColumn("Amount", "Amount", 120, GridColumnKind.Money),
                new GridColumn("Share", "Share of realized", 140, GridColumnKind.Number));

            gridRecon.SetColumns(new GridColumn("Time", "Time (UTC)", 130, GridColumnKind.Date),
                new GridColumn("Dir", "Dir", 80, GridColumnKind.Direction),
                new GridColumn("Entry", "Bot entry", 110, GridColumnKind.Number),
                new GridColumn("Fill", "Fill price", 110, GridColumnKind.Number),
                new GridColumn("BotPnl", "Bot PnL", 100, GridColumnKind.Money),
                new GridColumn("BinPnl", "Binance PnL", 110, GridColumnKind.Money),
                new GridColumn("Delta", "Delta", 90, GridColumnKind.Money),
                new GridColumn("Order", "Order", 110, GridColumnKind.Date),
                new GridColumn("Status", "Status", 150, GridColumnKind.Badge, true));
            gridRecon.HeaderLinkClicked += async (s, e) =>
            {
                // Only logs the recovered count; the grid is not rebound here.
                int recovered = await Commands.RebuildSignalsAsync();
                Log.Emit(LogChannel.Info, "Rebuild signals: " + recovered + " recovered");
            };
        }

        /// <summary>
        /// Publishes results only if no newer load started meanwhile: e.g. load #1 for 30D is
        /// running, the user picks 7D and load #2 starts, then #1 finishes, sees 1 != 2, and
        /// discards its data.
        /// </summary>
        private async Task LoadOverviewSummariesAsync(DateTime? from)
        {
            // Skips a duplicate load for the same period; a different period starts a new request
            // that supersedes the running one.
            if (_overviewLoading && _overviewPeriod == from)
                return;
            int request = ++_overviewRequest;
            _overviewPeriod = from;
            _overviewLoading = true;
            _overviewBot = null;
            _overviewBinance = null;
            try
            {
                // A null period start means a window of the last year up to now.
                DateTime start = from ?? DateTime.UtcNow.AddYears(-1);
                DateTime end = DateTime.UtcNow;
                PerformanceSummary bot = await Commands.GeneratePerformanceSummaryAsync(start, end, PerspectiveMode.Bot);
                PerformanceSummary binance = await Commands.GeneratePerformanceSummaryAsync(start, end, PerspectiveMode.Binance);

                // A stale or disposed screen must not overwrite newer summaries or touch the grid.
                if (request != _overviewRequest || IsDisposed)
                    return;
                _overviewBot = bot;
                _overviewBinance = binance;
                gridCompare.SetRows(BuildCompare());
            }
            catch (Exception ex)
            {
                // Errors from superseded loads are dropped silently.
                if (request == _overviewRequest)
                    Log.Emit(LogChannel.Error, "Analytics overview: " + ex.Message);
            }
            finally
            {
                // Only the newest request owns the loading flag; a stale finish must not clear it
                // while a newer load is still running.
                if (request == _overviewRequest)
                    _overviewLoading = false;
            }
        }

        /// <summary>
        /// Indexes follow the segTabs items; any other index hides all four panels. Rebind rebuilds
        /// every tab, not only the visible one.
        /// </summary>
        private void ShowTab(int i)
        {
            overviewScroll.Visible = i == 0;
            botScroll.Visible = i == 1;
            binanceScroll.Visible = i == 2;
            reconScroll.Visible = i == 3;
            Rebind();
        }

        /// <summary>
        /// Signed text with an explicit "+" or a typographic minus; exact zero prints "0" without
        /// the format, e.g. D(-3, "0") gives "−3" and D(0, "0.0") gives "0".
        /// </summary>
        private static string D(double v, string f)
        {
            return v > 0 ? "+" + v.ToString(f) : v < 0 ? "−" + Math.Abs(v).ToString(f) : "0";
        }

        /// <summary>
        /// Every delta is Binance minus bot, e.g. bot win rate 55.0 and Binance 52.5 give "−2.5
        /// pp".
        /// </summary>
        private List<object[]> BuildCompare()
        {
            PerformanceSummary bot = _overviewBot, bin = _overviewBinance;
            var rows = new List<object[]>();
            if (bot == null || bin == null)
            {
                rows.Add(new object[] { "Status", "Loading...", "Loading...", "—" });
                return rows;
            }
            rows.Add(new object[] { "Trades", bot.TotalTrades.ToString(), bin.TotalTrades.ToString(), D(bin.TotalTrades - bot.TotalTrades, "0") });
            rows.Add(new object[] { "Wins / losses", bot.Wins + " / " + bot.Losses, bin.Wins + " / " + bin.Losses, D(bin.Wins - bot.Wins, "0") + " W" });
            rows.Add(new object[] { "Win rate", Pct(bot.WinRatePct), Pct(bin.WinRatePct), D(bin.WinRatePct - bot.WinRatePct, "0.0") + " pp" });
            rows.Add(new object[] { "Net realized PnL", Signed(bot.NetRealizedPnl), Signed(bin.NetRealizedPnl), Signed(bin.NetRealizedPnl - bot.NetRealizedPnl) });
            rows.Add(new object[] { "Profit factor", bot.ProfitFactor.ToString("0.00"), bin.ProfitFactor.ToString("0.00"), D(bin.ProfitFactor - bot.ProfitFactor, "0.00") });
            // Drawdowns are compared as absolute values, so the sign convention of MaxDrawdownPct
            // does not affect the delta.
            rows.Add(new object[] { "Max drawdown", Math.Abs(bot.MaxDrawdownPct).ToString("0.0") + "%", Math.Abs(bin.MaxDrawdownPct).ToString("0.0") + "%", D(Math.Abs(bin.MaxDrawdownPct) - Math.Abs(bot.MaxDrawdownPct), "0.0") + " pp" });
            rows.Add(new object[] { "ROI", bot.RoiPct.ToString("0.0") + "%", bin.RoiPct.ToString("0.0") + "%", D(bin.RoiPct - bot.RoiPct, "0.0") + " pp" });
            rows.Add(new object[] { "Expectancy per trade", Signed(bot.Expectancy), Signed(bin.Expectancy), Signed(bin.Expectancy - bot.Expectancy) });
            rows.Add(new object[] { "Average win", Signed(bot.AverageWin), Signed(bin.AverageWin), Signed(bin.AverageWin - bot.AverageWin) });
            rows.Add(new object[] { "Average loss", Signed(bot.AverageLoss), Signed(bin.AverageLoss), Signed(bin.AverageLoss - bot.AverageLoss) });
            return rows;
        }

        protected override DateTime? GetSelectedFromUtc()
        {
            return From(segPeriod.SelectedIndex);
        }

        protected override void Rebind()
        {
            DateTime? from = From(segPeriod.SelectedIndex);
            // With no period start the full signal list is used as is, not copied; income is
            // always filtered into a new list.
            List<AdvisorySignal> sigs = from.HasValue ? AllSignals.Where(x => x.CreatedAtUtc >= from.Value).ToList() : AllSignals;
            List<IncomeRecord> inc = AllIncome.Where(i => !from.HasValue || i.TimeUtc >= from.Value).ToList();
            ThemePalette pal = Theme.Current;

            // Overview
            gridCompare.SetRows(BuildCompare());
            // Not awaited: the load catches its own errors and fills the grid itself when it
            // completes.
            if (_overviewPeriod != from || (_overviewBot == null && !_overviewLoading))
                LoadOverviewSummariesAsync(from);

            // Bot — PnL by week / Win rate over time / Duration / PnL distribution
            BindColumns(chartWeeklyB, AnalyticsService.PnlByWeek(sigs, Now, 12), "PnL by week", true, true);
            // The window of 20 matches the card subtitle "rolling 20 trades".
            BindLine(chartWinRateB, AnalyticsService.WinRateOverTime(sigs, 20), "Win rate", pal.Positive, 0, 0, 100);
            BindColumns(chartDurationB, AnalyticsService.DurationHistogram(sigs), "Trades", false, true);
            BindColumns(chartDistB, AnalyticsService.PnlDistribution(sigs, 12), "Trades", false, true);

            // Binance
            BindColumns(chartMonthlyX, AnalyticsService.PnlByMonth(inc, Now, 6), "Income", true, true);
            BindLine(chartCumX, SeriesBuilder.BinanceCumulative(inc), "Cumulative", pal.Accent, pal.ChartFillAlpha);
            // Receives the unfiltered fills, income and signals plus the period start, not the
            // filtered lists above.
            BinanceSummary summary = AnalyticsService.BinanceSummary(AllFills, AllIncome, AllSignals, from, null);
            // Decimal division by zero throws, so a zero realized PnL is replaced by 1 as the
            // divisor. E.g. realized 200 and commission 10 give a share of −10 / 200 × 100 = −5.
            decimal total = summary.RealizedPnl == 0 ? 1 : summary.RealizedPnl;
            gridCosts.SetRows(new object[][] {
                new object[] { "Realized PnL", summary.RealizedPnl, "100.0%" },
                new object[] { "Commission", summary.Commission, Pct((double)(-summary.Commission / total * 100)) },
                new object[] { "Funding", summary.Funding, Pct((double)(-summary.Funding / total * 100)) },
                new object[] { "Net after costs", summary.NetAfterCosts, Pct((double)(summary.NetAfterCosts / total * 100)) },
            });

            // Reconciliation
            ReconciliationFunnel fun = AnalyticsService.Funnel(AllSignals, AllFills, summary);
            funnel.Bind(new[] { "Signals", "Gate pass", "Sent to Binance", "Filled", "Closed", "Binance PnL" },
                new[] { fun.Signals.ToString(), fun.GatePass.ToString(), fun.SentToBinance.ToString(), fun.Filled.ToString(), fun.Closed.ToString(), Signed(fun.BinancePnl) },
                5, fun.Rejected + " rejected — " + fun.RejectedBreakdown);

            // Per signal, the earliest Open fill by time; Action is matched case-insensitively,
            // and fills without a signal id are ignored.
            Dictionary<Guid, ExecutedTrade> opens = AllFills.Where(x => x.SignalId.HasValue && string.Equals(x.Action, "Open", StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.SignalId.Value).ToDictionary(g => g.Key, g => g.OrderBy(x => x.TimeUtc).First());
            // Per signal, all Close fills in time order, so partial closes can be summed.
            Dictionary<Guid, List<ExecutedTrade>> closes = AllFills.Where(x => x.SignalId.HasValue && string.Equals(x.Action, "Close", StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.SignalId.Value).ToDictionary(g => g.Key, g => g.OrderBy(x => x.TimeUtc).ToList());

            // Only gate-passed signals in the period, newest first, capped at 200 rows.
            gridRecon.SetRows(sigs.Where(s => s.Gate == GateResult.Pass).OrderByDescending(s => s.CreatedAtUtc).Take(200).Select(s =>
            {
                ExecutedTrade open = null;
                List<ExecutedTrade> closing = null;
                opens.TryGetValue(s.Id, out open);
                closes.TryGetValue(s.Id, out closing);
                bool matched = closing != null && closing.Count > 0;
                // Binance PnL is summed over only those closes that carry a realized value; with
                // none, the cell shows "—" instead of 0.
                bool hasPnl = matched && closing.Any(x => x.RealizedPnl.HasValue);
                decimal binPnl = hasPnl ? closing.Where(x => x.RealizedPnl.HasValue).Sum(x => x.RealizedPnl.Value) : 0m;
                string status;
                // Order matters: not sent to Binance, then no open fill, then an unfilled open
                // (rejected), then any close (matched), otherwise still open.
                if (!s.ExecutedOnBinance)
                    status = "Tracked only";
                else if (open == null)
                    status = "No order";
                else if (!open.Filled)
                    status = "Rejected · " + (open.RejectReason ?? "Unknown");
                else if (matched)
                    status = "Matched";
                else
                    status = "Open on Binance";
                // Matched is positive, any rejection or a missing order is negative, and the rest
                // are neutral.
                var tone = status == "Matched" ? BadgeTone.Positive : status.StartsWith("Rejected", StringComparison.OrdinalIgnoreCase) || status == "No order" ? BadgeTone.Negative : BadgeTone.Neutral;
                // The delta needs both a Binance PnL and a closed bot signal; the order id prefers
                // the open fill's id, then the signal's, then "—".
                return new object[] { s.CreatedAtUtc.ToString("MM-dd HH:mm:ss"), s.Direction.ToString().ToUpperInvariant(),
                    Theme.Money(s.Entry, false, 2), open != null && open.Filled ? Theme.Money(open.Price, false, 2) : "—",
                    s.Status == SignalStatus.Closed ? (object)s.Pnl : "—", hasPnl ? (object)binPnl : "—",
                    hasPnl && s.Status == SignalStatus.Closed ? (object)(binPnl - s.Pnl) : "—",
                    open != null && !string.IsNullOrWhiteSpace(open.OrderId) ? open.OrderId : s.OrderId ?? "—",
                    new BadgeValue(status, tone) };
            }));
            // The period name is appended so the header shows which window all tabs reflect.
            lblSubtitle.Text = "Overview · Bot · Binance · Reconciliation — " + PeriodName(segPeriod.SelectedIndex);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The header and tab strip are added last, so as Dock.Top controls they lay out first and
        /// the four Fill panels, stacked in the same spot, take the remaining area; only the
        /// overview panel starts visible.
        /// </summary>
        private void InitializeComponent()
        {
            panelHeader = new System.Windows.Forms.Panel();
            flowActions = new System.Windows.Forms.FlowLayoutPanel();
            segPeriod = new SegmentedControl();
            lblSubtitle = new System.Windows.Forms.Label();
            lblTitle = new System.Windows.Forms.Label();
            panelTabs = new System.Windows.Forms.Panel();
            segTabs = new SegmentedControl();
            overviewScroll = new ScrollPanel();
            overviewTable = new System.Windows.Forms.TableLayoutPanel();
            gridCompare = new DataGridPanel();
            botScroll = new ScrollPanel();
            botTable = new System.Windows.Forms.TableLayoutPanel();
            cardWeeklyB = new ChartCard();
            cardWinRateB = new ChartCard();
            cardDurationB = new ChartCard();
            cardDistB = new ChartCard();
            chartWeeklyB = new LiveChartsHost();
            chartWinRateB = new LiveChartsHost();
            chartDurationB = new LiveChartsHost();
            chartDistB = new LiveChartsHost();
            binanceScroll = new ScrollPanel();
            binanceTable = new System.Windows.Forms.TableLayoutPanel();
            cardMonthlyX = new ChartCard();
            cardCumX = new ChartCard();
            gridCosts = new DataGridPanel();
            chartMonthlyX = new LiveChartsHost();
            chartCumX = new LiveChartsHost();
            reconScroll = new ScrollPanel();
            reconTable = new System.Windows.Forms.TableLayoutPanel();
            funnel = new FunnelCard();
            gridRecon = new DataGridPanel();
            panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            panelTabs.SuspendLayout();
            overviewScroll.SuspendLayout();
            overviewTable.SuspendLayout();
            botScroll.SuspendLayout();
            botTable.SuspendLayout();
            cardWeeklyB.SuspendLayout();
            cardWinRateB.SuspendLayout();
            cardDurationB.SuspendLayout();
            cardDistB.SuspendLayout();
            binanceScroll.SuspendLayout();
            binanceTable.SuspendLayout();
            cardMonthlyX.SuspendLayout();
            cardCumX.SuspendLayout();
            reconScroll.SuspendLayout();
            reconTable.SuspendLayout();
            this.SuspendLayout();
            panelHeader.Controls.Add(this.flowActions);
            panelHeader.Controls.Add(this.lblSubtitle);
            panelHeader.Controls.Add(this.lblTitle);
            panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            panelHeader.Location = new System.Drawing.Point(0, 0);
            panelHeader.Name = "panelHeader";
            panelHeader.Size = new System.Drawing.Size(1208, 64);
            panelHeader.TabIndex = 0;
            this.flowActions.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.flowActions.AutoSize = true;
            this.flowActions.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowActions.Controls.Add(this.segPeriod);
            this.flowActions.Location = new System.Drawing.Point(600, 14);
            this.flowActions.Name = "flowActions";
            this.flowActions.Size = new System.Drawing.Size(584, 32);
            this.flowActions.TabIndex = 2;
            this.flowActions.WrapContents = false;
            this.segPeriod.Items = "Today|7D|30D|3M|6M|1Y|All";
            this.segPeriod.Location = new System.Drawing.Point(0, 3);
            this.segPeriod.Margin = new System.Windows.Forms.Padding(0, 0, 24, 0);
            this.segPeriod.Name = "segPeriod";
            this.segPeriod.Size = new System.Drawing.Size(280, 26);
            this.segPeriod.TabIndex = 0;
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new System.Drawing.Point(24, 42);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(400, 16);
            this.lblSubtitle.TabIndex = 0;
            this.lblSubtitle.Tag = "caption";
            this.lblSubtitle.Text = "Overview - Bot - Binance - Reconciliation";
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(120, 16);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Analytics";
            panelTabs.Controls.Add(this.segTabs);
            panelTabs.Dock = System.Windows.Forms.DockStyle.Top;
            panelTabs.Location = new System.Drawing.Point(0, 64);
            panelTabs.Name = "panelTabs";
            panelTabs.Size = new System.Drawing.Size(1208, 40);
            panelTabs.TabIndex = 1;
            this.segTabs.Items = "Overview|Bot|Binance|Reconciliation";
            this.segTabs.Location = new System.Drawing.Point(24, 6);
            this.segTabs.Name = "segTabs";
            this.segTabs.Size = new System.Drawing.Size(400, 26);
            this.segTabs.TabIndex = 0;
            overviewScroll.Controls.Add(overviewTable);
            overviewScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            overviewScroll.Location = new System.Drawing.Point(0, 104);
            overviewScroll.Name = "overviewScroll";
            overviewScroll.Size = new System.Drawing.Size(1208, 616);
            overviewScroll.TabIndex = 3;
            overviewTable.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            overviewTable.ColumnCount = 2;
            overviewTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            overviewTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            overviewTable.Controls.Add(gridCompare, 0, 0);
            overviewTable.Location = new System.Drawing.Point(16, 0);
            overviewTable.Name = "overviewTable";
            overviewTable.RowCount = 1;
            overviewTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 420F));
            overviewTable.SetColumnSpan(gridCompare, 2);
            overviewTable.Size = new System.Drawing.Size(1176, 420);
            overviewTable.TabIndex = 0;
            gridCompare.Dock = System.Windows.Forms.DockStyle.Fill;
            gridCompare.HeaderLink = "Export";
            gridCompare.Location = new System.Drawing.Point(8, 8);
            gridCompare.Margin = new System.Windows.Forms.Padding(8);
            gridCompare.Name = "gridCompare";
            gridCompare.Size = new System.Drawing.Size(300, 200);
            gridCompare.TabIndex = 0;
            gridCompare.Title = "Bot vs Binance";
            botScroll.Controls.Add(botTable);
            botScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            botScroll.Location = new System.Drawing.Point(0, 104);
            botScroll.Name = "botScroll";
            botScroll.Size = new System.Drawing.Size(1208, 616);
            botScroll.TabIndex = 3;
            botScroll.Visible = false;
            botTable.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            botTable.ColumnCount = 2;
            botTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            botTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            botTable.Controls.Add(cardWeeklyB, 0, 0);
            botTable.Controls.Add(cardWinRateB, 1, 0);
            botTable.Controls.Add(cardDurationB, 0, 1);
            botTable.Controls.Add(cardDistB, 1, 1);
            botTable.Location = new System.Drawing.Point(16, 0);
            botTable.Name = "botTable";
            botTable.RowCount = 2;
            botTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 260F));
            botTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 260F));
            botTable.Size = new System.Drawing.Size(1176, 520);
            botTable.TabIndex = 0;
            cardWeeklyB.Dock = System.Windows.Forms.DockStyle.Fill;
            cardWeeklyB.Location = new System.Drawing.Point(8, 8);
            cardWeeklyB.Margin = new System.Windows.Forms.Padding(8);
            cardWeeklyB.Name = "cardWeeklyB";
            cardWeeklyB.Size = new System.Drawing.Size(300, 200);
            cardWeeklyB.TabIndex = 0;
            cardWeeklyB.Title = "PnL by week";
            cardWinRateB.Dock = System.Windows.Forms.DockStyle.Fill;
            cardWinRateB.Location = new System.Drawing.Point(8, 8);
            cardWinRateB.Margin = new System.Windows.Forms.Padding(8);
            cardWinRateB.Name = "cardWinRateB";
            cardWinRateB.Size = new System.Drawing.Size(300, 200);
            cardWinRateB.TabIndex = 0;
            cardWinRateB.Title = "Win rate over time";
            cardWinRateB.Subtitle = "rolling 20 trades";
            cardDurationB.Dock = System.Windows.Forms.DockStyle.Fill;
            cardDurationB.Location = new System.Drawing.Point(8, 8);
            cardDurationB.Margin = new System.Windows.Forms.Padding(8);
            cardDurationB.Name = "cardDurationB";
            cardDurationB.Size = new System.Drawing.Size(300, 200);
            cardDurationB.TabIndex = 0;
            cardDurationB.Title = "Trade duration";
            cardDistB.Dock = System.Windows.Forms.DockStyle.Fill;
            cardDistB.Location = new System.Drawing.Point(8, 8);
            cardDistB.Margin = new System.Windows.Forms.Padding(8);
            cardDistB.Name = "cardDistB";
            cardDistB.Size = new System.Drawing.Size(300, 200);
            cardDistB.TabIndex = 0;
            cardDistB.Title = "PnL distribution";
            cardWeeklyB.Controls.Add(chartWeeklyB); chartWeeklyB.Dock = System.Windows.Forms.DockStyle.Fill;
            chartWeeklyB.Location = new System.Drawing.Point(16, 44); chartWeeklyB.Name = "chartWeeklyB"; chartWeeklyB.Size = new System.Drawing.Size(200, 100); chartWeeklyB.TabIndex = 0;
            cardWinRateB.Controls.Add(chartWinRateB); chartWinRateB.Dock = System.Windows.Forms.DockStyle.Fill;
            chartWinRateB.Location = new System.Drawing.Point(16, 44); chartWinRateB.Name = "chartWinRateB"; chartWinRateB.Size = new System.Drawing.Size(200, 100); chartWinRateB.TabIndex = 0;
            cardDurationB.Controls.Add(chartDurationB); chartDurationB.Dock = System.Windows.Forms.DockStyle.Fill;
            chartDurationB.Location = new System.Drawing.Point(16, 44); chartDurationB.Name = "chartDurationB"; chartDurationB.Size = new System.Drawing.Size(200, 100); chartDurationB.TabIndex = 0;
            cardDistB.Controls.Add(chartDistB); chartDistB.Dock = System.Windows.Forms.DockStyle.Fill;
            chartDistB.Location = new System.Drawing.Point(16, 44); chartDistB.Name = "chartDistB"; chartDistB.Size = new System.Drawing.Size(200, 100); chartDistB.TabIndex = 0;
            binanceScroll.Controls.Add(binanceTable);
            binanceScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            binanceScroll.Location = new System.Drawing.Point(0, 104);
            binanceScroll.Name = "binanceScroll";
            binanceScroll.Size = new System.Drawing.Size(1208, 616);
            binanceScroll.TabIndex = 3;
            binanceScroll.Visible = false;
            binanceTable.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            binanceTable.ColumnCount = 2;
            binanceTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            binanceTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            binanceTable.Controls.Add(cardMonthlyX, 0, 0);
            binanceTable.Controls.Add(cardCumX, 1, 0);
            binanceTable.Controls.Add(gridCosts, 0, 1);
            binanceTable.Location = new System.Drawing.Point(16, 0);
            binanceTable.Name = "binanceTable";
            binanceTable.RowCount = 2;
            binanceTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 260F));
            binanceTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 300F));
            binanceTable.Size = new System.Drawing.Size(1176, 560);
            binanceTable.TabIndex = 0;
            cardMonthlyX.Dock = System.Windows.Forms.DockStyle.Fill;
            cardMonthlyX.Location = new System.Drawing.Point(8, 8);
            cardMonthlyX.Margin = new System.Windows.Forms.Padding(8);
            cardMonthlyX.Name = "cardMonthlyX";
            cardMonthlyX.Size = new System.Drawing.Size(300, 200);
            cardMonthlyX.TabIndex = 0;
            cardMonthlyX.Title = "Income by month";
            cardCumX.Dock = System.Windows.Forms.DockStyle.Fill;
            cardCumX.Location = new System.Drawing.Point(8, 8);
            cardCumX.Margin = new System.Windows.Forms.Padding(8);
            cardCumX.Name = "cardCumX";
            cardCumX.Size = new System.Drawing.Size(300, 200);
            cardCumX.TabIndex = 0;
            cardCumX.Title = "Cumulative realized";
            gridCosts.Dock = System.Windows.Forms.DockStyle.Fill;
            gridCosts.Location = new System.Drawing.Point(8, 8);
            gridCosts.Margin = new System.Windows.Forms.Padding(8);
            gridCosts.Name = "gridCosts";
            gridCosts.Size = new System.Drawing.Size(300, 200);
            gridCosts.TabIndex = 0;
            gridCosts.Title = "Cost breakdown";
            binanceTable.SetColumnSpan(this.gridCosts, 2);
            cardMonthlyX.Controls.Add(chartMonthlyX); chartMonthlyX.Dock = System.Windows.Forms.DockStyle.Fill;
            chartMonthlyX.Location = new System.Drawing.Point(16, 44); chartMonthlyX.Name = "chartMonthlyX"; chartMonthlyX.Size = new System.Drawing.Size(200, 100); chartMonthlyX.TabIndex = 0;
            cardCumX.Controls.Add(chartCumX); chartCumX.Dock = System.Windows.Forms.DockStyle.Fill;
            chartCumX.Location = new System.Drawing.Point(16, 44); chartCumX.Name = "chartCumX"; chartCumX.Size = new System.Drawing.Size(200, 100); chartCumX.TabIndex = 0;
            reconScroll.Controls.Add(reconTable);
            reconScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            reconScroll.Location = new System.Drawing.Point(0, 104);
            reconScroll.Name = "reconScroll";
            reconScroll.Size = new System.Drawing.Size(1208, 616);
            reconScroll.TabIndex = 3;
            reconScroll.Visible = false;
            reconTable.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            reconTable.ColumnCount = 1;
            reconTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            reconTable.Controls.Add(funnel, 0, 0);
            reconTable.Controls.Add(gridRecon, 0, 1);
            reconTable.Location = new System.Drawing.Point(16, 0);
            reconTable.Name = "reconTable";
            reconTable.RowCount = 2;
            reconTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 144F));
            reconTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 460F));
            reconTable.Size = new System.Drawing.Size(1176, 604);
            reconTable.TabIndex = 0;
            funnel.Dock = System.Windows.Forms.DockStyle.Fill;
            funnel.Location = new System.Drawing.Point(8, 8);
            funnel.Margin = new System.Windows.Forms.Padding(8);
            funnel.Name = "funnel";
            funnel.Size = new System.Drawing.Size(300, 200);
            funnel.TabIndex = 0;
            gridRecon.Dock = System.Windows.Forms.DockStyle.Fill;
            gridRecon.HeaderLink = "Rebuild signals";
            gridRecon.Location = new System.Drawing.Point(8, 8);
            gridRecon.Margin = new System.Windows.Forms.Padding(8);
            gridRecon.Name = "gridRecon";
            gridRecon.Size = new System.Drawing.Size(300, 200);
            gridRecon.TabIndex = 0;
            gridRecon.Title = "Signal to order reconciliation";
            this.Controls.Add(overviewScroll);
            this.Controls.Add(botScroll);
            this.Controls.Add(binanceScroll);
            this.Controls.Add(reconScroll);
            this.Controls.Add(panelTabs);
            this.Controls.Add(panelHeader);
            this.Name = "AnalyticsScreen";
            this.Size = new System.Drawing.Size(1208, 720);
            panelHeader.ResumeLayout(false);
            this.flowActions.ResumeLayout(false);
            panelTabs.ResumeLayout(false);
            overviewScroll.ResumeLayout(false);
            overviewTable.ResumeLayout(false);
            botScroll.ResumeLayout(false);
            botTable.ResumeLayout(false);
            cardWeeklyB.ResumeLayout(false);
            cardWinRateB.ResumeLayout(false);
            cardDurationB.ResumeLayout(false);
            cardDistB.ResumeLayout(false);
            binanceScroll.ResumeLayout(false);
            binanceTable.ResumeLayout(false);
            cardMonthlyX.ResumeLayout(false);
            cardCumX.ResumeLayout(false);
            reconScroll.ResumeLayout(false);
            reconTable.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
