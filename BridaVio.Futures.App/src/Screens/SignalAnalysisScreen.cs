/*
 * Builds a report screen of advisory-signal statistics for a chosen period: gate pass/fail counts,
 * fail reasons, and trades and win rate per confidence bucket. GetFilteredSignals is the single
 * source for both the on-screen view (Rebind) and the text export (Rows), and each call filters
 * again from AllSignals with the current period. The constructor needs InitializeComponent to
 * create the controls first. It then sets the grid columns and wires period changes to Rebind and
 * the export button to Rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Charts;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>
    /// Signal Analysis — GENERATED REPORT.
    ///
    /// Source : AdvisorySignals.
    /// Shows : gate pass/fail split, Gate fail reasons, confidence quality
    ///         (confidence vs win rate) and the bucket table.
    /// </summary>
    public class SignalAnalysisScreen : AnalyticsScreenBase
    {
        public override string Title => "Signal Analysis";

        public SignalAnalysisScreen()
        {
            // Must run first: every line below dereferences controls that InitializeComponent
            // creates, and they are null before it runs.
            InitializeComponent();

            // Index 2 selects "30D" in segPeriod.Items ("Today|7D|30D|3M|6M|1Y|All"). The handler
            // is attached after this assignment, so this line does not trigger Rebind.
            this.segPeriod.SelectedIndex = 2;
            // Each period change recomputes every panel from scratch, with no cached results
            // between selections.
            this.segPeriod.SelectionChanged += (s, e) => this.Rebind();

            this.cardConf.Legend = "▬ Trades    ▬ Win rate";

            // Columns are filled by position, so this order must match the three-element rows
            // built in Rebind: reason, count, share.
            this.gridReasons.SetColumns(
                new GridColumn("Reason", "Reason", 260, GridColumnKind.Text, true),
                new GridColumn("Count", "Count", 80, GridColumnKind.Numeric),
                new GridColumn("Share", "Share of fails", 120, GridColumnKind.Numeric));

            // The six columns map by position to the object arrays returned for each bucket in
            // Rebind; reordering here needs the same change there.
            this.gridBuckets.SetColumns(
                new GridColumn("Bucket", "Confidence", 120, GridColumnKind.Confidence),
                new GridColumn("Trades", "Trades", 80, GridColumnKind.Numeric),
                new GridColumn("Wr", "Win rate", 100, GridColumnKind.Numeric),
                new GridColumn("Pnl", "PnL", 120, GridColumnKind.Currency),
                new GridColumn("Ev", "Avg EV net", 100, GridColumnKind.Numeric),
                new GridColumn("Exec", "Executed", 100, GridColumnKind.Numeric, true));

            // The export takes its text from Rows(), not from the displayed grids. It filters
            // again at click time using whatever period is then selected.
            this.btnExport.Click += async (s, e) =>
                await this.SaveTextAsync(
                    "renlevex-signal-analysis.txt",
                    ReportText("Signal Analysis · " + PeriodName(this.segPeriod.SelectedIndex), this.Rows()));
        }

        /// <summary>
        /// Drops nulls and unset timestamps, both DateTime.MinValue and year 1. It also drops
        /// signals more than five minutes after Now: with Now at 12:00, a signal at 12:04 is kept
        /// and one at 12:06 is dropped. When From returns no value, there is no lower bound. The
        /// result is sorted oldest first.
        /// </summary>
        private List<AdvisorySignal> GetFilteredSignals()
        {
            var from = this.From(this.segPeriod.SelectedIndex);
            var now = this.Now;

            return this.AllSignals
                .Where(x => x != null
                            && x.CreatedAtUtc != DateTime.MinValue
                            && x.CreatedAtUtc.Year > 1
                            && x.CreatedAtUtc <= now.AddMinutes(5)
                            && (!from.HasValue || x.CreatedAtUtc >= from.Value))
                .OrderBy(x => x.CreatedAtUtc)
                .ToList();
        }

        /// <summary>
        /// An iterator, so the filtering and counting run only when the caller enumerates the
        /// pairs, not when Rows() is called.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> Rows()
        {
            var src = this.GetFilteredSignals();
            var pass = src.Count(x => x.Gate == GateResult.Pass);
            // Anything whose Gate is not Pass counts as a fail, whatever its other GateResult
            // value.
            var fail = src.Count - pass;
            // Guarded because an empty period would otherwise divide by zero; it reports 0. For
            // example, 30 passes out of 40 signals gives 75.
            var passRate = src.Count == 0 ? 0 : pass * 100.0 / src.Count;
            var executed = src.Count(x => x.ExecutedOnBinance);
            var expired = src.Count(x => x.Status == SignalStatus.Expired);

            yield return new KeyValuePair<string, string>("Signals", src.Count.ToString());
            yield return new KeyValuePair<string, string>("Gate pass / fail", pass + " / " + fail);
            yield return new KeyValuePair<string, string>("Pass rate", Pct(passRate));
            yield return new KeyValuePair<string, string>("Sent to Binance", executed.ToString());
            yield return new KeyValuePair<string, string>("Expired", expired.ToString());

            // Fail reasons are taken over all filtered signals, while the confidence buckets below
            // use only gate passes, the same split Rebind uses.
            foreach (var r in AnalyticsService.GateFailReasons(src))
                yield return new KeyValuePair<string, string>("Fail · " + r.Key, r.Value.ToString());

            foreach (var b in AnalyticsService.ConfidenceBuckets(src.Where(x => x.Gate == GateResult.Pass)))
                yield return new KeyValuePair<string, string>(
                    "Confidence " + b.Bucket,
                    b.Trades + " trades · " + Pct(b.WinRatePct) + " · " + Signed(b.Pnl));
        }

        protected override void Rebind()
        {
            var src = this.GetFilteredSignals();
            // Materialised once because the pass list is scanned many times below, including once
            // per bucket row.
            var pass = src.Where(x => x.Gate == GateResult.Pass).ToList();

            var fail = src.Count - pass.Count;

            // Average throws on an empty sequence, so both averages fall back to 0 when there is
            // nothing to average.
            var avgConfidence = src.Count == 0
                ? 0
                : src.Average(x => x.Confidence);

            var avgEv = pass.Count == 0
                ? 0
                : pass.Average(x => x.ExpectedValueNet);

            var executed = src.Count(x => x.ExecutedOnBinance);
            // The skips count only gate passes that were not executed; failed signals never count
            // as skips.
            var skipped = pass.Count(x => !x.ExecutedOnBinance);
            // A subset of the skips whose skip reason contains "cooldown" in any case. "Symbol
            // COOLDOWN active" counts; a null or blank reason does not.
            var cooldown = pass.Count(x =>
                !x.ExecutedOnBinance
                && !string.IsNullOrWhiteSpace(x.ExecutionSkippedReason)
                && x.ExecutionSkippedReason.IndexOf("cooldown", StringComparison.OrdinalIgnoreCase) >= 0);

            // The first list is the top row of the ledger, with Signals as the hero value. The
            // second holds the six bottom clusters, matching ledger.BottomColumns = 6. "Avg R:R
            // net" shows an em dash rather than calling Average on an empty pass list.
            this.ledger.Bind(
                new List<LedgerCluster>
                {
                    new LedgerCluster
                    {
                        Label = "Signals",
                        Value = src.Count.ToString(),
                        Hero = true,
                        Secondary = PeriodName(this.segPeriod.SelectedIndex)
                    },
                    new LedgerCluster
                    {
                        Label = "Gate pass rate",
                        Value = Pct(src.Count == 0 ? 0 : pass.Count * 100.0 / src.Count),
                        Secondary = pass.Count + " pass · " + fail + " fail"
                    },
                    new LedgerCluster
                    {
                        Label = "Sent to Binance",
                        Value = executed.ToString(),
                        Secondary = "of " + pass.Count + " gate pass"
                    },
                    new LedgerCluster
                    {
                        Label = "Avg EV net (pass)",
                        Value = avgEv.ToString("0.00"),
                        Secondary = "avg confidence " + avgConfidence.ToString("0.0")
                    }
                },
                new List<LedgerCluster>
                {
                    new LedgerCluster { Label = "LONG", Value = src.Count(x => x.Direction == FuturesSide.Long).ToString() },
                    new LedgerCluster { Label = "SHORT", Value = src.Count(x => x.Direction == FuturesSide.Short).ToString() },
                    new LedgerCluster { Label = "Open", Value = src.Count(x => x.Status == SignalStatus.Pending).ToString() },
                    new LedgerCluster { Label = "Expired", Value = src.Count(x => x.Status == SignalStatus.Expired).ToString() },
                    new LedgerCluster { Label = "Execution skips", Value = skipped.ToString(), Secondary = cooldown + " cooldown" },
                    new LedgerCluster
                    {
                        Label = "Avg R:R net",
                        Value = pass.Count == 0
                            ? "—"
                            : pass.Average(x => x.RiskRewardRatioNet).ToString("0.0")
                    }
                });

            var reasons = AnalyticsService.GateFailReasons(src).ToList();
            // Shares are relative to the sum of reason counts, not to the fail count. Reasons of 3
            // and 1 give a total of 4, so 75 and 25 percent. Math.Max keeps the divisor at least 1
            // when no reasons exist.
            var failTotal = Math.Max(1, reasons.Sum(x => x.Value));

            this.gridReasons.SetRows(reasons.Select(r => new object[]
            {
                r.Key,
                r.Value.ToString(),
                Pct(r.Value * 100.0 / failTotal)
            }));

            // Buckets come only from gate passes, so the chart and the bucket grid ignore failed
            // signals.
            var buckets = AnalyticsService.ConfidenceBuckets(pass).ToList();

            // The Trades series uses the theme's Neutral colour and Win rate uses Accent, in the
            // same order as the legend text set in the constructor.
            var p = Theme.Current;
            this.chartConf.Show(
                ChartKind.DualLine,
                new[]
                {
                    new ChartSeriesSpec
                    {
                        Name = "Trades",
                        Values = buckets.Select(b => (double)b.Trades).ToArray(),
                        Labels = buckets.Select(b => b.Bucket).ToArray(),
                        Stroke = p.Neutral
                    },
                    new ChartSeriesSpec
                    {
                        Name = "Win rate",
                        Values = buckets.Select(b => b.WinRatePct).ToArray(),
                        Labels = buckets.Select(b => b.Bucket).ToArray(),
                        Stroke = p.Accent
                    }
                },
                0,
                null,
                true,
                false);

            // Maps bucket labels to inclusive confidence bounds. Both en-dash and plain-hyphen
            // spellings resolve to the same range.
            var bucketEdges = new Dictionary<string, Tuple<int, int>>(StringComparer.OrdinalIgnoreCase)
            {
                { "80–84", Tuple.Create(80, 84) },
                { "85–89", Tuple.Create(85, 89) },
                { "90–94", Tuple.Create(90, 94) },
                { "95–100", Tuple.Create(95, 100) },

                // Safety for old/plain dash buckets if any exist
                { "80-84", Tuple.Create(80, 84) },
                { "85-89", Tuple.Create(85, 89) },
                { "90-94", Tuple.Create(90, 94) },
                { "95-100", Tuple.Create(95, 100) }
            };

            // Each bucket supplies trades, win rate and PnL itself. Average EV and the executed
            // count are computed here from the pass signals whose confidence falls inside the
            // bucket's range.
            this.gridBuckets.SetRows(buckets.Select(bucket =>
            {
                // The defaults cover 0 to 100. If a label is neither in the table nor parseable,
                // every pass signal counts as a member of that row.
                int lo = 0;
                int hi = 100;

                Tuple<int, int> edge;
                if (bucketEdges.TryGetValue(bucket.Bucket, out edge))
                {
                    lo = edge.Item1;
                    hi = edge.Item2;
                }
                else
                {
                    ParseBucketRange(bucket.Bucket, out lo, out hi);
                }

                // Both bounds are inclusive, so with the label "80–84", confidences 80 and 84 are
                // both members.
                var members = pass
                    .Where(x => x.Confidence >= lo && x.Confidence <= hi)
                    .ToList();

                // Cast to object so both branches share a type; an empty bucket shows an em dash
                // instead of calling Average on nothing.
                var avgEvCell = members.Count == 0
                    ? (object)"—"
                    : members.Average(x => x.ExpectedValueNet).ToString("0.00");

                var exec = members.Count(x => x.ExecutedOnBinance);

                // Pnl is passed as the raw value rather than a string, unlike the other cells, for
                // the Currency column to format.
                return new object[]
                {
                    bucket.Bucket,
                    bucket.Trades.ToString(),
                    Pct(bucket.WinRatePct),
                    bucket.Pnl,
                    avgEvCell,
                    exec.ToString()
                };
            }));

            // Replaces the placeholder subtitle from the designer with the generation time,
            // labelled UTC, and the period name.
            this.lblSubtitle.Text = "Generated " + this.Now.ToString("yyyy-MM-dd HH:mm") + " UTC · " + PeriodName(this.segPeriod.SelectedIndex);
        }

        /// <summary>
        /// Turns the en and em dashes into hyphens and splits on them. It accepts exactly two
        /// integer parts, so "80-84" gives 80 and 84. Any other shape, such as "95+", or a
        /// non-numeric part leaves the range at 0 to 100.
        /// </summary>
        private static void ParseBucketRange(string bucket, out int lo, out int hi)
        {
            lo = 0;
            hi = 100;

            if (string.IsNullOrWhiteSpace(bucket))
                return;

            var normalized = bucket
                .Replace("–", "-")
                .Replace("—", "-")
                .Trim();

            var parts = normalized.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return;

            int parsedLo;
            int parsedHi;
            if (!int.TryParse(parts[0].Trim(), out parsedLo))
                return;

            if (!int.TryParse(parts[1].Trim(), out parsedHi))
                return;

            lo = parsedLo;
            hi = parsedHi;
        }
        #region Designer

        /// <summary>
        /// Holds designer components released in Dispose. When it is null, Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.FlowLayoutPanel flowActions;
        private BridaVio.Futures.UI.Controls.SegmentedControl segPeriod;
        private BridaVio.Futures.UI.Controls.ThemedButton btnExport;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblTitle;
        private BridaVio.Futures.UI.Controls.ScrollPanel mainScroll;
        private System.Windows.Forms.TableLayoutPanel mainTable;
        private BridaVio.Futures.UI.Controls.LedgerPanel ledger;
        private BridaVio.Futures.UI.Controls.DataGridPanel gridReasons;
        private BridaVio.Futures.UI.Controls.ChartCard cardConf;
        private BridaVio.Futures.UI.Controls.DataGridPanel gridBuckets;
        private BridaVio.Futures.UI.Charts.LiveChartsHost chartConf;

        /// <summary>
        /// Releases the designer container only on an explicit dispose, then always lets the base
        /// class clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Docks the header to the top at 64 pixels and fills the rest with a scroll panel holding
        /// a two-column table at 50/50. Its rows are fixed at 212, 300 and 300 pixels. The ledger
        /// and bucket grid span both columns, and reasons sit beside the chart card, which hosts
        /// chartConf. mainScroll is added before panelHeader because WinForms docks controls in
        /// reverse order of addition, so the header claims the top edge before the fill takes the
        /// remaining space.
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
            this.gridReasons = new BridaVio.Futures.UI.Controls.DataGridPanel();
            this.cardConf = new BridaVio.Futures.UI.Controls.ChartCard();
            this.gridBuckets = new BridaVio.Futures.UI.Controls.DataGridPanel();
            this.chartConf = new BridaVio.Futures.UI.Charts.LiveChartsHost();
            this.panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            this.mainScroll.SuspendLayout();
            this.mainTable.SuspendLayout();
            this.cardConf.SuspendLayout();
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
            this.flowActions.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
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
            this.btnExport.Text = "Export .txt";
            this.btnExport.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Ghost;
            this.btnExport.Location = new System.Drawing.Point(288, 0);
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
            this.lblSubtitle.Text = "Generated report: gate statistics, rejection reasons and confidence quality";
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(120, 16);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Signal Analysis";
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
            this.mainTable.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.mainTable.ColumnCount = 2;
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.mainTable.Controls.Add(this.ledger, 0, 0);
            this.mainTable.Controls.Add(this.gridReasons, 0, 1);
            this.mainTable.Controls.Add(this.cardConf, 1, 1);
            this.mainTable.Controls.Add(this.gridBuckets, 0, 2);
            this.mainTable.Location = new System.Drawing.Point(16, 0);
            this.mainTable.Name = "mainTable";
            this.mainTable.RowCount = 3;
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 212F));
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 300F));
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 300F));
            this.mainTable.Size = new System.Drawing.Size(1176, 812);
            this.mainTable.TabIndex = 0;
            // 
            // ledger
            // 
            this.mainTable.SetColumnSpan(this.ledger, 2);
            this.ledger.BottomColumns = 6;
            this.ledger.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ledger.Location = new System.Drawing.Point(8, 8);
            this.ledger.Margin = new System.Windows.Forms.Padding(8);
            this.ledger.Name = "ledger";
            this.ledger.Size = new System.Drawing.Size(300, 200);
            this.ledger.TabIndex = 0;
            // 
            // gridReasons
            // 
            this.gridReasons.Title = "Gate fail reasons";
            this.gridReasons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridReasons.Location = new System.Drawing.Point(8, 8);
            this.gridReasons.Margin = new System.Windows.Forms.Padding(8);
            this.gridReasons.Name = "gridReasons";
            this.gridReasons.Size = new System.Drawing.Size(300, 200);
            this.gridReasons.TabIndex = 0;
            // 
            // cardConf
            // 
            this.cardConf.Footer = true;
            this.cardConf.Title = "Trades and win rate by confidence";
            this.cardConf.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardConf.Location = new System.Drawing.Point(8, 8);
            this.cardConf.Margin = new System.Windows.Forms.Padding(8);
            this.cardConf.Name = "cardConf";
            this.cardConf.Size = new System.Drawing.Size(300, 200);
            this.cardConf.TabIndex = 0;
            // 
            // gridBuckets
            // 
            this.mainTable.SetColumnSpan(this.gridBuckets, 2);
            this.gridBuckets.Title = "Confidence buckets";
            this.gridBuckets.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridBuckets.Location = new System.Drawing.Point(8, 8);
            this.gridBuckets.Margin = new System.Windows.Forms.Padding(8);
            this.gridBuckets.Name = "gridBuckets";
            this.gridBuckets.Size = new System.Drawing.Size(300, 200);
            this.gridBuckets.TabIndex = 0;
            // 
            // chartConf
            // 
            this.chartConf.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartConf.Location = new System.Drawing.Point(16, 44);
            this.chartConf.Name = "chartConf";
            this.chartConf.Size = new System.Drawing.Size(200, 100);
            this.chartConf.TabIndex = 0;
            this.cardConf.Controls.Add(this.chartConf);
            // 
            // SignalAnalysisScreen
            // 
            this.Controls.Add(this.mainScroll);
            this.Controls.Add(this.panelHeader);
            this.Name = "SignalAnalysisScreen";
            this.Size = new System.Drawing.Size(1208, 720);
            this.panelHeader.ResumeLayout(false);
            this.flowActions.ResumeLayout(false);
            this.mainScroll.ResumeLayout(false);
            this.mainTable.ResumeLayout(false);
            this.cardConf.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
