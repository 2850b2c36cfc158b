/*
 * Shows the bot's executed-signal performance for the period picked in segPeriod. The base class's
 * Binance income and executed-trade loads are switched off. A bot-perspective summary is fetched
 * into _botSummary by the base BeforeRebindAsync hook, or by RefreshPerformanceAsync when the
 * period changes. Rebind then pushes that summary into the ledger, the five charts, the two grids
 * and the subtitle. Export fetches its own summary for the same window and saves it as a text
 * report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Theme;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>
    /// Bot performance page: ledger, charts and breakdowns of the bot's signal performance
    /// for the selected period, with a text report export.
    /// </summary>
    public partial class BotPerformanceScreen : AnalyticsScreenBase
    {
        /// <summary>
        /// Written by both fetch paths and read by Rebind. It stays null until the first fetch
        /// completes, and until then Rebind does nothing.
        /// </summary>
        private PerformanceSummary _botSummary;
        /// <summary>
        /// Together with _refreshPending, this turns period changes made during a fetch into one
        /// follow-up refresh instead of overlapping fetches.
        /// </summary>
        private bool _refreshing;
        private bool _refreshPending;

        public override string Title { get { return "Bot Performance"; } }

        // Disable the parent's income/trades queries — this screen uses bot signals only.
        protected override bool LoadBinanceIncome { get { return false; } }
        protected override bool LoadExecutedTrades { get { return false; } }

        /// <summary>
        /// When From yields null, each fetch in this class falls back to a window starting one year
        /// before now.
        /// </summary>
        protected override DateTime? GetSelectedFromUtc()
        {
            return From(segPeriod.SelectedIndex);
        }

        public BotPerformanceScreen()
        {
            InitializeComponent();

            // Index 2 is "30D" in the segment items. It is set before the handler is attached, so
            // this assignment cannot start a refresh.
            segPeriod.SelectedIndex = 2; // 30D default
            segPeriod.SelectionChanged += async (s, e) => await RefreshPerformanceAsync();

            gridDirection.SetColumns(
                new GridColumn("Dir", "Direction", 90, GridColumnKind.Directional, false),
                new GridColumn("Trades", "Trades", 60, GridColumnKind.Text, false),
                new GridColumn("Wr", "Win rate", 80, GridColumnKind.Text, false),
                new GridColumn("Pnl", "PnL", 90, GridColumnKind.Pnl, true));

            gridConfidence.SetColumns(
                new GridColumn("Bucket", "Confidence", 120, GridColumnKind.ConfidenceBucket, false),
                new GridColumn("Trades", "Trades", 90, GridColumnKind.Text, false),
                new GridColumn("Wr", "Win rate", 100, GridColumnKind.Text, false),
                new GridColumn("Pnl", "PnL", 120, GridColumnKind.Pnl, false),
                new GridColumn("Share", "Share of trades", 140, GridColumnKind.Text, true));

            // Export requests a fresh summary rather than reusing _botSummary. The try/catch keeps
            // a failure inside this async event handler from escaping it; the error is logged
            // instead.
            btnExport.Click += async (s, e) =>
            {
                try
                {
                    DateTime toUtc = Now;
                    DateTime fromUtc = From(segPeriod.SelectedIndex) ?? toUtc.AddYears(-1);
                    var botSummary = await Commands.GeneratePerformanceSummaryAsync(fromUtc, toUtc, PerspectiveMode.Bot);
                    await SaveTextAsync("renlevex-bot-performance.txt", ReportText("Bot Performance (" + PeriodName(segPeriod.SelectedIndex) + ")", BotRows(botSummary)));
                }
                catch (Exception ex)
                {
                    Log.Emit(LogChannel.Error, "Bot performance export failed: " + ex.Message);
                }
            };
        }

        /// <summary>
        /// Skips null entries and signals not executed on Binance. The start bound is inclusive,
        /// and the result is sorted oldest first.
        /// </summary>
        private List<AdvisorySignal> GetExecutedSignals(DateTime? from)
        {
            var signals = AllSignals.Where(x => x != null && x.ExecutedOnBinance).AsEnumerable();

            if (from.HasValue)
            {
                signals = signals.Where(x => x.CreatedAtUtc >= from.Value);
            }

            return signals.OrderBy(x => x.CreatedAtUtc).ToList();
        }

        /// <summary>
        /// Uses the same window as RefreshPerformanceAsync but shows no loading message and has no
        /// reentrancy guard.
        /// </summary>
        protected override async Task BeforeRebindAsync()
        {
            DateTime toUtc = Now;
            DateTime fromUtc = From(segPeriod.SelectedIndex) ?? toUtc.AddYears(-1);

            _botSummary = await Commands.GeneratePerformanceSummaryAsync(
                fromUtc,
                toUtc,
                PerspectiveMode.Bot);
        }

        private async Task RefreshPerformanceAsync()
        {
            // A fetch is already running, so only record that another is wanted; the running call
            // picks it up when it ends.
            if (_refreshing)
            {
                _refreshPending = true;
                return;
            }

            _refreshing = true;

            try
            {
                DateTime toUtc = Now;
                DateTime fromUtc = From(segPeriod.SelectedIndex) ?? toUtc.AddYears(-1);

                ShowLoadingMessage("Loading " + ScreenBase.PeriodName(segPeriod.SelectedIndex) + " performance...");
                Log.Emit(
                    LogChannel.Info,
                    "[BotPerformance] Period=" + ScreenBase.PeriodName(segPeriod.SelectedIndex)
                    + " | From=" + fromUtc.ToString("yyyy-MM-dd HH:mm:ss")
                    + " | To=" + toUtc.ToString("yyyy-MM-dd HH:mm:ss"));

                _botSummary = await Commands.GeneratePerformanceSummaryAsync(
                    fromUtc,
                    toUtc,
                    PerspectiveMode.Bot);

                Rebind();
            }
            catch (Exception ex)
            {
                Log.Emit(LogChannel.Error, "Bot performance refresh failed: " + ex.Message);
            }
            finally
            {
                // Reset in finally so a failed fetch cannot block later refreshes. The pending
                // check comes after this, so the follow-up call is not deferred again.
                _refreshing = false;
                HideLoading();
            }

            // Example: the user picks 7D and then 3M while a fetch runs. Both clicks only set the
            // flag, and one extra refresh runs, reading the current selection, 3M.
            if (_refreshPending)
            {
                _refreshPending = false;
                await RefreshPerformanceAsync();
            }
        }

        protected override void Rebind()
        {
            if (_botSummary == null)
            {
                return;
            }

            DateTime? from = From(segPeriod.SelectedIndex);
            GetExecutedSignals(from);

            PerformanceSummary bot = _botSummary;

            ledger.Bind(BotTop(bot), BotBottom(bot));

            var theme = Theme.Current;

            BindColumns(chartWeekly, bot.WeeklyPnl, "PnL by week", true, true);
            BindLine(chartRoi, bot.RoiOverTime, "ROI %", theme.Accent, theme.ChartFillAlpha);
            BindLine(chartWinRate, bot.WinRateOverTime, "Win rate", theme.Positive, 0, 0, 100);
            BindColumns(chartDist, bot.PnlDistribution, "Trades", false, true);
            BindColumns(chartDuration, bot.DurationHistogram, "Trades", false, true);

            gridDirection.SetRows(bot.ByDirection.Select(d => new object[] { d.Direction.ToString().ToUpperInvariant(), d.Trades.ToString(), Pct(d.WinRatePct), d.Pnl }));

            var buckets = bot.ByConfidence.ToList();
            // The floor of 1 avoids dividing by zero. Buckets with 30 and 10 trades get shares of
            // 75% and 25%; with no trades, total is 1 and every share is 0%.
            int total = Math.Max(1, buckets.Sum(b => b.Trades));
            gridConfidence.SetRows(buckets.Select(b => new object[] { b.Bucket, b.Trades.ToString(), Pct(b.WinRatePct), b.Pnl, Pct(b.Trades * 100.0 / total) }));

            // Replaces the designer's static subtitle with the period name and the summary's trade
            // count.
            lblSubtitle.Text = "Executed bot performance · " + PeriodName(segPeriod.SelectedIndex) + " · " + bot.TotalTrades + " trades";
        }
    }
}
