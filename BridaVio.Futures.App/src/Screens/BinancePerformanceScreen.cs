/*
 * Shows exchange-reported trading results for a period picked in the header. Changing the period
 * calls RefreshSelectedPeriodAsync. Rebind filters the inherited fill, income and signal
 * collections by the period's start time, builds summaries through AnalyticsService, and fills the
 * ledger, two charts and the income grid. The export button writes the same filtered income as a
 * text report. The grid's header link rebuilds closed trades from fills and logs how many were
 * recovered. The segment index of segPeriod is the one piece of state that every filter, the
 * export and the subtitle read.
 */
namespace BridaVio.Futures.App.Screens
{
	using BridaVio.Futures.Core.Analytics;
	using BridaVio.Futures.Core.Enums;
	using BridaVio.Futures.Core.Models;
	using BridaVio.Futures.UI.Charts;
	using BridaVio.Futures.UI.Controls;
	using BridaVio.Futures.UI.Shell;
	using BridaVio.Futures.UI.Theme;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Windows.Forms;

	public class BinancePerformanceScreen : AnalyticsScreenBase
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Panel panelHeader;
		private System.Windows.Forms.FlowLayoutPanel flowActions;
		private BridaVio.Futures.UI.Controls.SegmentedControl segPeriod;
		private BridaVio.Futures.UI.Controls.ThemedButton btnExport;
		private System.Windows.Forms.Label lblSubtitle;
		private System.Windows.Forms.Label lblTitle;
		private BridaVio.Futures.UI.Controls.ScrollPanel mainScroll;
		private System.Windows.Forms.TableLayoutPanel mainTable;
		private BridaVio.Futures.UI.Controls.LedgerPanel ledger;
		private BridaVio.Futures.UI.Controls.ChartCard cardCumulative;
		private BridaVio.Futures.UI.Controls.ChartCard cardMonthly;
		private BridaVio.Futures.UI.Controls.DataGridPanel gridIncome;
		private BridaVio.Futures.UI.Charts.LiveChartsHost chartCumulative;
		private BridaVio.Futures.UI.Charts.LiveChartsHost chartMonthly;

		public override string Title
		{
			get
			{
				return "Binance Performance";
			}
		}

		protected override DateTime? GetSelectedFromUtc()
		{
			// A null start means no lower bound, both in the Rebind and export filters and in
			// GetLoadFromUtc.
			return From(segPeriod.SelectedIndex);
		}

		public BinancePerformanceScreen()
		{
			InitializeComponent();
			// Index 2 of "Today|7D|30D|3M|6M|1Y|All" is 30D. It is set before the handler below is
			// attached, so this assignment cannot start a refresh.
			segPeriod.SelectedIndex = 2;
			segPeriod.SelectionChanged += new EventHandler(async (s, e) =>
			{
				await RefreshSelectedPeriodAsync();
			}
			);
			// Column order must match the five-element row arrays built in Rebind: time, type
			// badge, symbol, amount, running total.
			gridIncome.SetColumns(new GridColumn[]
			{
				new GridColumn("Time", "Time (UTC)", 150, GridColumnKind.Time, false),
				new GridColumn("Type", "Type", 130, GridColumnKind.Badge, false),
				new GridColumn("Symbol", "Symbol", 100, GridColumnKind.Text, false),
				new GridColumn("Amount", "Amount", 120, GridColumnKind.Money, false),
				new GridColumn("Cum", "Cumulative", 140, GridColumnKind.Money, true)
			});
			// This only rebuilds the trades and logs the count; it does not refresh the screen
			// itself.
			gridIncome.HeaderLinkClicked += new EventHandler(async (s, e) =>
			{
				int recoveredCount = await Binance.RebuildClosedTradesFromFillsAsync();
				Log.Emit(LogChannel.Binance, "Rebuild closed trades from fills: " + recoveredCount.ToString() + " recovered");
			}
			);
			btnExport.Click += new EventHandler(async (s, e) =>
			{
				DateTime? dateTime = From(segPeriod.SelectedIndex);
				// Uses the same start-time filter as Rebind, ordered newest first. Each report
				// line pairs "timestamp  type" with the signed amount.
				IEnumerable<KeyValuePair<string, string>> lines = from i in (from i in AllIncome
				where !dateTime.HasValue || i.TimeUtc >= dateTime.Value
				select i).OrderByDescending((IncomeRecord r) => r.TimeUtc)
				select new KeyValuePair<string, string>(i.TimeUtc.ToString("yyyy-MM-dd HH:mm:ss") + "  " + i.Type.ToString(), Signed(i.Amount));
				await SaveTextAsync("renlevex-binance-income.txt", ReportText("Binance income (" + ScreenBase.PeriodName(segPeriod.SelectedIndex) + ")", lines));
			}
			);
		}

		/// <summary>
		/// With no period start, the window falls back to one year before toUtc. Otherwise the
		/// selected start is used unchanged.
		/// </summary>
		protected DateTime GetLoadFromUtc(DateTime toUtc)
		{
			DateTime? fromUtc = From(segPeriod.SelectedIndex);
			if (!fromUtc.HasValue)
			{
				return toUtc.AddYears(-1);
			}
			return fromUtc.Value;
		}

		protected override void Rebind()
		{
			DateTime? dateTime = From(segPeriod.SelectedIndex);
			List<ExecutedTrade> executedTrades = (from f in AllFills
			where !dateTime.HasValue || f.TimeUtc >= dateTime.Value
			select f).ToList();
			List<IncomeRecord> all = (from i in AllIncome
			where !dateTime.HasValue || i.TimeUtc >= dateTime.Value
			select i).ToList();
			// Keeps only non-null signals executed on Binance and created inside the period.
			List<AdvisorySignal> signals = (from s in AllSignals
			where s != null && s.ExecutedOnBinance && (!dateTime.HasValue || s.CreatedAtUtc >= dateTime.Value)
			select s).ToList();
			// Running total captured and mutated by the projection that fills the grid rows.
			decimal cum;
			BinanceSummary summary = AnalyticsService.BinanceSummary(executedTrades, all, AllSignals, dateTime, null);
			// The performance view is derived from the Binance summary together with the same
			// filtered fills and income, and Now.
			PerformanceSummary summary2 = AnalyticsService.BinanceAsPerformance(summary, executedTrades, all, signals, Now);
			List<LedgerCluster> clusters = new List<LedgerCluster>
			{
				new LedgerCluster(){Label = "Realized PnL", Value = Signed(summary.RealizedPnl), Tone = Tone(summary.RealizedPnl), Hero = true, Secondary = summary.ClosedTrades.ToString() + " closed · " + summary.Wins.ToString() + " W / " + summary.Losses.ToString() + " L"},
				new LedgerCluster(){Label = "Net after costs", Value = Signed(summary.NetAfterCosts), Tone = Tone(summary.NetAfterCosts), Secondary = "fees " + Signed(summary.Commission) + " · funding " + Signed(summary.Funding)},
				new LedgerCluster(){Label = "Execution success", Value = Pct(summary.ExecutionSuccessPct), Secondary = summary.OrdersSent.ToString() + " sent · " + summary.OrdersFilled.ToString() + " filled · " + summary.OrdersRejected.ToString() + " rejected"},
				new LedgerCluster(){Label = "Signal to execution", Value = Pct(summary.SignalToExecutionPct), Secondary = "avg entry slippage " + summary.AverageEntrySlippagePct.ToString("0.00") + "%"}
			};
			List<LedgerCluster> values = new List<LedgerCluster>
			{
				new LedgerCluster(){Label = "Win rate", Value = Pct(summary2.WinRatePct)},
				new LedgerCluster(){Label = "Profit factor", Value = summary2.ProfitFactor.ToString("0.00")},
				new LedgerCluster(){Label = "ROI (net)", Value = ((!(summary2.RoiPct >= 0.0)) ? "" : "+") + summary2.RoiPct.ToString("0.0") + "%", Tone = Tone(summary2.RoiPct)},
				new LedgerCluster(){Label = "Max drawdown", Value = "−" + Math.Abs(summary2.MaxDrawdownPct).ToString("0.0") + "%"},
				new LedgerCluster(){Label = "Avg win", Value = Signed(summary2.AverageWin), Tone = MetricTone.Positive},
				new LedgerCluster(){Label = "Avg loss", Value = Signed(summary2.AverageLoss), Tone = MetricTone.Negative},
				new LedgerCluster(){Label = "Today", Value = Signed(summary2.TodayPnl), Tone = Tone(summary2.TodayPnl)},
				new LedgerCluster(){Label = "7D", Value = Signed(summary2.SevenDayPnl), Tone = Tone(summary2.SevenDayPnl)},
				new LedgerCluster(){Label = "30D", Value = Signed(summary2.ThirtyDayPnl), Tone = Tone(summary2.ThirtyDayPnl)},
				new LedgerCluster(){Label = "Largest win", Value = Signed(summary2.LargestWin), Tone = MetricTone.Positive},
				new LedgerCluster(){Label = "Largest loss", Value = Signed(summary2.LargestLoss), Tone = MetricTone.Negative},
				new LedgerCluster(){Label = "Commission share", Value = (summary.RealizedPnl == 0m) ? "—" : Pct((double)(-summary.Commission / summary.RealizedPnl * new decimal(100)))}
			};
			ledger.Bind(clusters, values);
			ThemePalette current = Theme.Current;
			BindLine(chartCumulative, SeriesBuilder.BinanceCumulative(all), "Cumulative realized", current.Accent, current.ChartFillAlpha, null, null);
			BindColumns(chartMonthly, AnalyticsService.PnlByMonth(all, Now, 6), "Income", true, true);
			// Reset before each bind so totals never carry over from a previous period.
			cum = 0m;
			// The running sum must be taken in ascending time order. For amounts 5, -2, 3 the
			// totals are 5, 3, 6. Reverse then puts the newest first (3→6, -2→3, 5→5), and Take
			// keeps 200 rows. ToList enumerates once; enumerating again would keep adding onto
			// cum.
			var enumerable = all.OrderBy((IncomeRecord r) => r.TimeUtc)
			.Select((IncomeRecord i) => new { i, cum = cum += i.Amount }).Reverse().Take(200)
			.ToList();
			// RealizedPnl rows get the "Realized" label with a success tone. Every other type
			// shows its enum name with an info tone.
			gridIncome.SetRows(from x in enumerable
			select new object[] { x.i.TimeUtc.ToString("yyyy-MM-dd HH:mm:ss"), new BadgeValue((x.i.Type == IncomeType.RealizedPnl) ? "Realized" : x.i.Type.ToString(), (x.i.Type != IncomeType.RealizedPnl) ? BadgeTone.Info : BadgeTone.Success), x.i.Symbol, x.i.Amount, x.cum });
			// The count covers every filtered income row, not just the 200 shown in the grid.
			lblSubtitle.Text = "Exchange-reported · " + ScreenBase.PeriodName(segPeriod.SelectedIndex) + " · " + all.Count.ToString() + " income rows";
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
		/// Lays out a three-column table. The ledger spans all three columns. The cumulative chart
		/// spans two columns beside the monthly chart. The grid spans the full width. panelHeader
		/// is added after mainScroll, so WinForms docks it first to the top, and the scroll panel
		/// fills the rest.
		/// </summary>
		private void InitializeComponent()
		{
			panelHeader = new System.Windows.Forms.Panel();
			flowActions = new System.Windows.Forms.FlowLayoutPanel();
			segPeriod = new BridaVio.Futures.UI.Controls.SegmentedControl();
			btnExport = new BridaVio.Futures.UI.Controls.ThemedButton();
			lblSubtitle = new System.Windows.Forms.Label();
			lblTitle = new System.Windows.Forms.Label();
			mainScroll = new BridaVio.Futures.UI.Controls.ScrollPanel();
			mainTable = new System.Windows.Forms.TableLayoutPanel();
			ledger = new BridaVio.Futures.UI.Controls.LedgerPanel();
			cardCumulative = new BridaVio.Futures.UI.Controls.ChartCard();
			cardMonthly = new BridaVio.Futures.UI.Controls.ChartCard();
			gridIncome = new BridaVio.Futures.UI.Controls.DataGridPanel();
			chartCumulative = new BridaVio.Futures.UI.Charts.LiveChartsHost();
			chartMonthly = new BridaVio.Futures.UI.Charts.LiveChartsHost();
			panelHeader.SuspendLayout();
			flowActions.SuspendLayout();
			mainScroll.SuspendLayout();
			mainTable.SuspendLayout();
			cardCumulative.SuspendLayout();
			cardMonthly.SuspendLayout();
			SuspendLayout();
			panelHeader.Controls.Add(flowActions);
			panelHeader.Controls.Add(lblSubtitle);
			panelHeader.Controls.Add(lblTitle);
			panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
			panelHeader.Location = new System.Drawing.Point(0, 0);
			panelHeader.Name = "panelHeader";
			panelHeader.Size = new System.Drawing.Size(1208, 64);
			panelHeader.TabIndex = 0;
			flowActions.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
			flowActions.AutoSize = true;
			flowActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			flowActions.Controls.Add(segPeriod);
			flowActions.Controls.Add(btnExport);
			flowActions.Location = new System.Drawing.Point(600, 14);
			flowActions.Name = "flowActions";
			flowActions.Size = new System.Drawing.Size(584, 32);
			flowActions.TabIndex = 2;
			flowActions.WrapContents = false;
			segPeriod.Items = "Today|7D|30D|3M|6M|1Y|All";
			segPeriod.Location = new System.Drawing.Point(0, 3);
			segPeriod.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
			segPeriod.Name = "segPeriod";
			segPeriod.Size = new System.Drawing.Size(280, 26);
			segPeriod.TabIndex = 0;
			btnExport.Text = "Export income";
			btnExport.Location = new System.Drawing.Point(288, 0);
			btnExport.Margin = new System.Windows.Forms.Padding(0, 0, 24, 0);
			btnExport.Name = "btnExport";
			btnExport.Size = new System.Drawing.Size(120, 32);
			btnExport.TabIndex = 0;
			lblSubtitle.AutoSize = true;
			lblSubtitle.Location = new System.Drawing.Point(24, 42);
			lblSubtitle.Name = "lblSubtitle";
			lblSubtitle.Size = new System.Drawing.Size(400, 16);
			lblSubtitle.TabIndex = 0;
			lblSubtitle.Tag = "caption";
			lblSubtitle.Text = "Exchange-reported orders, realized PnL, fees and funding";
			lblTitle.AutoSize = true;
			lblTitle.Location = new System.Drawing.Point(24, 14);
			lblTitle.Name = "lblTitle";
			lblTitle.Size = new System.Drawing.Size(120, 16);
			lblTitle.TabIndex = 0;
			lblTitle.Tag = "title";
			lblTitle.Text = "Binance Performance";
			mainScroll.Controls.Add(mainTable);
			mainScroll.Dock = System.Windows.Forms.DockStyle.Fill;
			mainScroll.Location = new System.Drawing.Point(0, 64);
			mainScroll.Name = "mainScroll";
			mainScroll.Size = new System.Drawing.Size(1208, 656);
			mainScroll.TabIndex = 3;
			mainTable.Anchor = ((AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
			mainTable.ColumnCount = 3;
			mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.34f));
			mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33f));
			mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33f));
			mainTable.Controls.Add(ledger, 0, 0);
			mainTable.Controls.Add(cardCumulative, 0, 1);
			mainTable.Controls.Add(cardMonthly, 2, 1);
			mainTable.Controls.Add(gridIncome, 0, 2);
			mainTable.Location = new System.Drawing.Point(16, 0);
			mainTable.Name = "mainTable";
			mainTable.RowCount = 3;
			mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 212f));
			mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 300f));
			mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 380f));
			mainTable.Size = new System.Drawing.Size(1176, 892);
			mainTable.TabIndex = 0;
			mainTable.SetColumnSpan(ledger, 3);
			ledger.BottomColumns = 6;
			ledger.Dock = System.Windows.Forms.DockStyle.Fill;
			ledger.Location = new System.Drawing.Point(8, 8);
			ledger.Margin = new System.Windows.Forms.Padding(8);
			ledger.Name = "ledger";
			ledger.Size = new System.Drawing.Size(300, 200);
			ledger.TabIndex = 0;
			mainTable.SetColumnSpan(cardCumulative, 2);
			cardCumulative.Title = "Cumulative realized";
			cardCumulative.Subtitle = "after fees and funding";
			cardCumulative.Dock = System.Windows.Forms.DockStyle.Fill;
			cardCumulative.Location = new System.Drawing.Point(8, 8);
			cardCumulative.Margin = new System.Windows.Forms.Padding(8);
			cardCumulative.Name = "cardCumulative";
			cardCumulative.Size = new System.Drawing.Size(300, 200);
			cardCumulative.TabIndex = 0;
			cardMonthly.Title = "Income by month";
			cardMonthly.Subtitle = "realized + fees + funding";
			cardMonthly.Dock = System.Windows.Forms.DockStyle.Fill;
			cardMonthly.Location = new System.Drawing.Point(8, 8);
			cardMonthly.Margin = new System.Windows.Forms.Padding(8);
			cardMonthly.Name = "cardMonthly";
			cardMonthly.Size = new System.Drawing.Size(300, 200);
			cardMonthly.TabIndex = 0;
			mainTable.SetColumnSpan(gridIncome, 3);
			gridIncome.Title = "Income history";
			gridIncome.HeaderLink = "Rebuild from fills";
			gridIncome.Dock = System.Windows.Forms.DockStyle.Fill;
			gridIncome.Location = new System.Drawing.Point(8, 8);
			gridIncome.Margin = new System.Windows.Forms.Padding(8);
			gridIncome.Name = "gridIncome";
			gridIncome.Size = new System.Drawing.Size(300, 200);
			gridIncome.TabIndex = 0;
			cardCumulative.Controls.Add(chartCumulative);
			chartCumulative.Dock = System.Windows.Forms.DockStyle.Fill;
			chartCumulative.Location = new System.Drawing.Point(16, 44);
			chartCumulative.Name = "chartCumulative";
			chartCumulative.Size = new System.Drawing.Size(200, 100);
			chartCumulative.TabIndex = 0;
			cardMonthly.Controls.Add(chartMonthly);
			chartMonthly.Dock = System.Windows.Forms.DockStyle.Fill;
			chartMonthly.Location = new System.Drawing.Point(16, 44);
			chartMonthly.Name = "chartMonthly";
			chartMonthly.Size = new System.Drawing.Size(200, 100);
			chartMonthly.TabIndex = 0;
			Controls.Add(mainScroll);
			Controls.Add(panelHeader);
			Name = "BinancePerformanceScreen";
			Size = new System.Drawing.Size(1208, 720);
			panelHeader.ResumeLayout(false);
			flowActions.ResumeLayout(false);
			mainScroll.ResumeLayout(false);
			mainTable.ResumeLayout(false);
			cardCumulative.ResumeLayout(false);
			cardMonthly.ResumeLayout(false);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
