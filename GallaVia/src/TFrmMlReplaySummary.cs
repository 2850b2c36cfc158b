/*
 * Loads advisory signals from the last N hours and splits them into groups by gate and execution
 * state. Each group goes to a replay runner, which returns one summary for that group. The
 * summaries are copied into a DataTable and bound to a grid. At paint time, cell formatting
 * renders percentages and plain decimals, and a coloring pass sets green or red text on the profit
 * and drawdown cells. Column name strings are the shared contract: the table builder, the
 * formatter and the colorer all look columns up by the same names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BridaVio.Advisory;
using GallaVia;
using MeldaNo.Logger;

public class TFrmMlReplaySummary : Form
{
    /// <summary>
    /// Shared by every run: each click builds a new runner around this scorer and the loss engine
    /// below.
    /// </summary>
    private readonly TFuturesLogitScorer _scorer;
    private readonly TLossRiskEngine _lossEngine;

    /// <summary>
    /// Bounded to 1..5000 hours and read as an int at the start of each run, so a change only takes
    /// effect on the next click.
    /// </summary>
    private NumericUpDown nudLookbackHours;
    private Button btnRunAll;

    /// <summary>
    /// Its item texts must match the case labels in RunSelectedGroup; any other text falls into the
    /// All filter.
    /// </summary>
    private ComboBox cboGroup;
    private Button btnRunGroup;

    /// <summary>
    /// Rebuilt on every bind: columns are cleared and regenerated from the DataTable, so per-cell
    /// colors from an earlier run do not carry over.
    /// </summary>
    private DataGridView grid;
    private Label lblNotes;

    // ===== Style =====
    private static readonly Color C_Bg = Color.FromArgb(14, 17, 23);
    private static readonly Color C_Panel = Color.FromArgb(20, 24, 33);
    private static readonly Color C_Border = Color.FromArgb(36, 42, 58);
    private static readonly Color C_Text = Color.FromArgb(225, 230, 240);
    private static readonly Color C_Muted = Color.FromArgb(150, 160, 180);
    private static readonly Color C_Yellow = Color.FromArgb(252, 213, 53);
    /// <summary>
    /// Used for non-negative total, delta and saved-loss cells; zero counts as green.
    /// </summary>
    private static readonly Color C_Green = Color.FromArgb(2, 192, 118);
    private static readonly Color C_Red = Color.FromArgb(248, 73, 96);

    /// <summary>
    /// Null arguments throw before any control is created, so a constructed form always has both
    /// dependencies.
    /// </summary>
    public TFrmMlReplaySummary(TFuturesLogitScorer scorer, TLossRiskEngine lossEngine)
    {
        _scorer = scorer ?? throw new ArgumentNullException(nameof(scorer));
        _lossEngine = lossEngine ?? throw new ArgumentNullException(nameof(lossEngine));
        InitializeComponent();
    }

    /// <summary>
    /// Builds the whole layout in code. The window opens maximized, so Width and Height only set
    /// the restored size. The grid panel is added to Controls first and docked Fill, so it takes
    /// whatever space the top-docked panels leave. CellFormatting is attached once here and serves
    /// every later bind. The Shown handler starts a full run with the default 720-hour lookback as
    /// soon as the window first appears.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "ML Replay — Summary";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BackColor = C_Bg;
        ForeColor = C_Text;
        Font = new Font("Segoe UI", 9.5f);
        Width = 1180;
        Height = 680;

        // ===== Header =====
        var pnlTop = new Panel
        {
            Dock = DockStyle.Top,
            Height = 58,
            BackColor = C_Panel,
            Padding = new Padding(16, 10, 16, 10)
        };
        pnlTop.Paint += (_, e) => DrawBottomBorder(e.Graphics, pnlTop);

        var lblTitle = new Label
        {
            Dock = DockStyle.Fill,
            Text = "ML Replay Runner — Baseline vs Adjusted (Summary Only)",
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = C_Text,
            TextAlign = ContentAlignment.MiddleLeft
        };
        pnlTop.Controls.Add(lblTitle);

        // ===== Controls Panel (2 rows) =====
        var pnlControls = new Panel
        {
            Dock = DockStyle.Top,
            Height = 68,
            BackColor = C_Bg,
            Padding = new Padding(16, 12, 16, 10)
        };

        // Row 1: Lookback + Run All
        var lblLookback = new Label
        {
            Text = "Lookback Hours:",
            ForeColor = C_Muted,
            AutoSize = true,
            Margin = new Padding(0, 6, 6, 0)
        };

        nudLookbackHours = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 5000,
            Value = 720,          // ketentuan kamu: default 720 jam
            Increment = 24,
            Width = 90,
            BackColor = C_Panel,
            ForeColor = C_Text,
            BorderStyle = BorderStyle.FixedSingle,
            TextAlign = HorizontalAlignment.Right,
            Margin = new Padding(0, 2, 14, 0)
        };

        btnRunAll = MakeButton("Run All (3 groups)", C_Yellow, Color.Black);
        btnRunAll.Width = 160;
        btnRunAll.Click += (_, __) => RunAllGroups();

        // Row 2: Group selector + Run Selected
        cboGroup = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = C_Panel,
            ForeColor = C_Text,
            Width = 170
        };
        cboGroup.Items.AddRange(new object[] { "Not Executed", "Executed", "All" });
        cboGroup.SelectedIndex = 0;

        btnRunGroup = MakeButton("Run Selected", Color.FromArgb(45, 52, 70), C_Text);
        btnRunGroup.Width = 130;
        btnRunGroup.Click += (_, __) => RunSelectedGroup();

        // layout panel
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            WrapContents = false,
            AutoScroll = true
        };

        flow.Controls.Add(lblLookback);
        flow.Controls.Add(nudLookbackHours);
        flow.Controls.Add(btnRunAll);
        flow.Controls.Add(Spacer(18));
        flow.Controls.Add(new Label { Text = "Group:", ForeColor = C_Muted, AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        flow.Controls.Add(cboGroup);
        flow.Controls.Add(btnRunGroup);

        pnlControls.Controls.Add(flow);

        // ===== Notes =====
        lblNotes = new Label
        {
            Dock = DockStyle.Top,
            Height = 26,
            Padding = new Padding(16, 0, 16, 0),
            ForeColor = C_Muted,
            Text = "Summary: Trades, WinRate, TotalPnL, AvgPnL, WorstLoss, ProfitFactor, MaxDrawdown, Cuts."
        };

        // ===== Grid =====
        var pnlGrid = new Panel { Dock = DockStyle.Fill, BackColor = C_Bg, Padding = new Padding(16, 0, 16, 16) };
        grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = C_Panel,
            BorderStyle = BorderStyle.None,
            GridColor = C_Border,
            EnableHeadersVisualStyles = false,

            ReadOnly = true,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,

            AutoGenerateColumns = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
            RowHeadersVisible = false,
            ColumnHeadersVisible = true,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 34,

            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
            RowTemplate = { Height = 28 },

            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,

            VirtualMode = false
        };
        StyleGrid(grid);
        grid.CellFormatting += Grid_CellFormatting_DataTable;
        pnlGrid.Controls.Add(grid);

        // Order: top (title) -> controls -> notes -> grid
        Controls.Add(pnlGrid);
        Controls.Add(pnlTop);
        Controls.Add(pnlControls);
        Controls.Add(lblNotes);

        Shown += (_, __) => RunAllGroups();
    }

    /// <summary>
    /// Loads signals once and partitions that list, so all three summaries come from the same
    /// snapshot.
    /// </summary>
    private void RunAllGroups()
    {
        try
        {
            int hours = (int)nudLookbackHours.Value;
            var all = LoadSignals(hours);

            // Not Executed keeps gate-passed signals that were not sent to Binance.
            var notExec = all.Where(s => !s.ExecutedOnBinance && s.GatePass).ToList();
            // Executed also requires an order id, so an executed signal without one appears only
            // in All.
            var exec = all.Where(s => s.ExecutedOnBinance && s.GatePass && s.OrderId != null).ToList();
            // All takes every gate-passed signal, e.g. 10 not executed, 6 executed with ids and 1
            // executed without an id gives 17 here, not 16.
            var allGate = all.Where(s => s.GatePass).ToList();

            // The summaries run one after another on the calling thread; from a click the window
            // stays unresponsive until all three finish.
            var runner = new TFuturesMlReplayRunner(_scorer, _lossEngine);
            var summaries = new List<TReplaySummary>
            {
                runner.RunSummary(notExec, "Not Executed"),
                runner.RunSummary(exec, "Executed"),
                runner.RunSummary(allGate, "All")
            };

            // Binding touches the grid, so a call from another thread is marshaled to the UI
            // thread; a click or Shown binds directly.
            if (InvokeRequired) BeginInvoke(new Action(() => BindSummaryTable(summaries)));
            else BindSummaryTable(summaries);
        }
        catch (Exception ex)
        {
            // A failure while loading, replaying or binding leaves the grid showing the previous
            // results; the error is logged and shown modally.
            TLogger.mLog("[ML-REPLAY-FORM] Error: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Replay Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void RunSelectedGroup()
    {
        try
        {
            int hours = (int)nudLookbackHours.Value;
            var all = LoadSignals(hours);

            // A missing selection is treated as All, and the chosen text doubles as the group
            // label passed to the runner.
            string g = (cboGroup.SelectedItem?.ToString() ?? "All");
            IEnumerable<TAdvisorySignal> picked;

            switch (g)
            {
                case "Not Executed":
                    picked = all.Where(s => !s.ExecutedOnBinance && s.GatePass);
                    break;

                case "Executed":
                    picked = all.Where(s => s.ExecutedOnBinance && s.GatePass && s.OrderId != null);
                    break;

                default:
                    picked = all.Where(s => s.GatePass);
                    break;
            }

            var runner = new TFuturesMlReplayRunner(_scorer, _lossEngine);
            // picked is a deferred query; ToList here is where the filter actually runs.
            var summaries = new List<TReplaySummary> { runner.RunSummary(picked.ToList(), g) };

            if (InvokeRequired) BeginInvoke(new Action(() => BindSummaryTable(summaries)));
            else BindSummaryTable(summaries);
        }
        catch (Exception ex)
        {
            TLogger.mLog("[ML-REPLAY-FORM] Error: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Replay Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns the tracker's signals for the given window as a list.
    /// </summary>
    private List<TAdvisorySignal> LoadSignals(int lookbackHours)
    {
        var signals = TAdvisorySignalTracker.mGetSignalsForLastHours(lookbackHours);
        return signals.ToList() ?? new List<TAdvisorySignal>();
    }

    /// <summary>
    /// Converts the summaries to a DataTable, rebinds from scratch, then colors and repaints.
    /// Coloring must follow binding, because the rows it styles only exist once the data source is
    /// set.
    /// </summary>
    private void BindSummaryTable(List<TReplaySummary> summaries)
    {
        // hindari null yg bikin DataTable ribet
        if (summaries == null) summaries = new List<TReplaySummary>();

        DataTable dt = BuildSummaryDataTable(summaries);

        // === HARD RESET biar GPU/virtualization gak "nyangkut" ===
        grid.SuspendLayout();

        // Clearing both the source and the columns drops any earlier column set, so the
        // regenerated columns match the DataTable exactly.
        grid.DataSource = null;
        grid.Columns.Clear();          // hapus kolom tooltip auto-generated dari List<TReplaySummary>
        grid.AutoGenerateColumns = true;

        // Binding to the DataView keeps the generated column names equal to the DataTable column
        // names that the formatter and colorer look up.
        grid.DataSource = dt.DefaultView;

        grid.ResumeLayout();

        // === PAKSA repaint & rebuild layout (ini yg biasanya bikin header+rows kebangun) ===
        grid.Refresh();
        grid.Invalidate();

        // resize columns setelah binding kebangun
        grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);

        // Runs after rows exist; styles set here are lost on the next rebind, which calls it
        // again.
        ApplyGridColoring_DataTable();
        ForceGridRebuildAndPaint();

        // optional: pastikan grid ada di atas (biar gak ketutup elemen lain)
        grid.BringToFront();

        // debug kecil (muncul di log kamu)
        TLogger.mLog($"[ML-REPLAY-FORM] Bound rows={dt.Rows.Count}, gridRows={grid.Rows.Count}");
    }

    /// <summary>
    /// Declares one typed column per summary metric; with an empty list the table has headers but
    /// no rows.
    /// </summary>
    private DataTable BuildSummaryDataTable(List<TReplaySummary> summaries)
    {
        var dt = new DataTable("ReplaySummary");

        dt.Columns.Add("Group", typeof(string));
        dt.Columns.Add("Trades", typeof(int));
        dt.Columns.Add("WinsBase", typeof(int));
        dt.Columns.Add("WinsAdj", typeof(int));
        dt.Columns.Add("WinRateBase", typeof(decimal));
        dt.Columns.Add("WinRateAdj", typeof(decimal));
        dt.Columns.Add("TotalPnlBase", typeof(decimal));
        dt.Columns.Add("TotalPnlAdj", typeof(decimal));
        dt.Columns.Add("DeltaPnl", typeof(decimal));
        dt.Columns.Add("DeltaPnlPct", typeof(decimal));
        dt.Columns.Add("AvgPnlBase", typeof(decimal));
        dt.Columns.Add("AvgPnlAdj", typeof(decimal));
        dt.Columns.Add("WorstLossBase", typeof(decimal));
        dt.Columns.Add("WorstLossAdj", typeof(decimal));
        dt.Columns.Add("ProfitFactorBase", typeof(decimal));
        dt.Columns.Add("ProfitFactorAdj", typeof(decimal));
        dt.Columns.Add("MaxDrawdownBase", typeof(decimal));
        dt.Columns.Add("MaxDrawdownAdj", typeof(decimal));
        dt.Columns.Add("AvgFinalMult", typeof(decimal));
        dt.Columns.Add("MinFinalMult", typeof(decimal));
        dt.Columns.Add("MaxFinalMult", typeof(decimal));
        dt.Columns.Add("CutCount", typeof(int));
        dt.Columns.Add("HeavyCutCount", typeof(int));
        dt.Columns.Add("CutPct", typeof(decimal));
        dt.Columns.Add("HeavyCutPct", typeof(decimal));
        dt.Columns.Add("LossAbsSaved", typeof(decimal));

        foreach (var s in summaries)
        {
            // Values are positional and must follow the Columns.Add order above. Swapping two
            // values of the same type would silently show them under the wrong headers, while a
            // type mismatch throws.
            dt.Rows.Add(
                s.Group,
                s.Trades,
                s.WinsBase,
                s.WinsAdj,
                s.WinRateBase,
                s.WinRateAdj,
                s.TotalPnlBase,
                s.TotalPnlAdj,
                s.DeltaPnl,
                s.DeltaPnlPct,
                s.AvgPnlBase,
                s.AvgPnlAdj,
                s.WorstLossBase,
                s.WorstLossAdj,
                s.ProfitFactorBase,
                s.ProfitFactorAdj,
                s.MaxDrawdownBase,
                s.MaxDrawdownAdj,
                s.AvgFinalMult,
                s.MinFinalMult,
                s.MaxFinalMult,
                s.CutCount,
                s.HeavyCutCount,
                s.CutPct,
                s.HeavyCutPct,
                s.LossAbsSaved
            );
        }

        return dt;
    }

    /// <summary>
    /// Reapplies the header and row sizes also set in StyleGrid, then forces layout and a
    /// synchronous paint through Update.
    /// </summary>
    private void ForceGridRebuildAndPaint()
    {
        grid.Visible = true;
        grid.Enabled = true;

        grid.SuspendLayout();

        grid.ColumnHeadersVisible = true;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 34;

        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        grid.RowTemplate.Height = 28;

        grid.ScrollBars = ScrollBars.Both;

        grid.ResumeLayout(performLayout: true);

        grid.PerformLayout();
        grid.Invalidate(invalidateChildren: true);
        grid.Refresh();
        grid.Update(); // force paint now
    }

    /// <summary>
    /// Runs at paint time for each cell; only the displayed text changes and the stored decimals
    /// stay intact. Strings and ints such as Group and Trades pass through unformatted.
    /// </summary>
    private void Grid_CellFormatting_DataTable(object sender, DataGridViewCellFormattingEventArgs e)
    {
        if (grid.Columns[e.ColumnIndex] == null) return;

        string col = grid.Columns[e.ColumnIndex].Name ?? "";

        // format kolom %
        if (e.Value is decimal dec)
        {
            // These five names must match the DataTable columns; a renamed column would fall
            // through to plain two-decimal formatting.
            if (col.Equals("WinRateBase", StringComparison.OrdinalIgnoreCase) ||
                col.Equals("WinRateAdj", StringComparison.OrdinalIgnoreCase) ||
                col.Equals("DeltaPnlPct", StringComparison.OrdinalIgnoreCase) ||
                col.Equals("CutPct", StringComparison.OrdinalIgnoreCase) ||
                col.Equals("HeavyCutPct", StringComparison.OrdinalIgnoreCase))
            {
                // P2 multiplies by 100, so 0.1234 displays as 12.34 with a percent sign, while
                // 12.34 would display as 1,234.00.
                e.Value = dec.ToString("P2");
                e.FormattingApplied = true;
                return;
            }

            // Other decimals get two places, e.g. 12.3456 shows as 12.35 and -1.5 as -1.50.
            e.Value = dec.ToString("0.00");
            e.FormattingApplied = true;
        }
    }

    /// <summary>
    /// Reads raw cell values, not formatted text, so the sign tests see real decimals. Cells that
    /// are absent or null keep the default color.
    /// </summary>
    private void ApplyGridColoring_DataTable()
    {
        foreach (DataGridViewRow r in grid.Rows)
        {
            if (r.IsNewRow) continue;

            // TotalPnlAdj / DeltaPnl / LossAbsSaved
            if (TryGetCellDecimal(r, "TotalPnlAdj", out var totalAdj))
                r.Cells["TotalPnlAdj"].Style.ForeColor = (totalAdj >= 0 ? C_Green : C_Red);

            // A zero delta is shown green, the same as a gain.
            if (TryGetCellDecimal(r, "DeltaPnl", out var delta))
                r.Cells["DeltaPnl"].Style.ForeColor = (delta >= 0 ? C_Green : C_Red);

            // MaxDrawdownAdj (drawdown biasanya negatif, jadi merah kalau minus)
            if (TryGetCellDecimal(r, "MaxDrawdownAdj", out var ddAdj))
                r.Cells["MaxDrawdownAdj"].Style.ForeColor = (ddAdj < 0 ? C_Red : C_Text);

            // The sign rule is the same as for the totals: negative is red, zero or more is green.
            if (TryGetCellDecimal(r, "LossAbsSaved", out var saved))
                r.Cells["LossAbsSaved"].Style.ForeColor = (saved >= 0 ? C_Green : C_Red);
        }
    }

    /// <summary>
    /// Returns false with val 0 when the column is absent, the cell is null or DBNull, or the value
    /// cannot convert.
    /// </summary>
    private bool TryGetCellDecimal(DataGridViewRow r, string colName, out decimal val)
    {
        val = 0m;
        if (!grid.Columns.Contains(colName)) return false;

        object v = r.Cells[colName].Value;
        if (v == null || v == DBNull.Value) return false;

        try
        {
            val = Convert.ToDecimal(v);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void BindSummary(List<TReplaySummary> summaries)
    {
        // kalau list null, tetap bind biar kolom header muncul
        if (summaries == null) summaries = new List<TReplaySummary>();

        var bl = new BindingList<TReplaySummary>(summaries);
        grid.DataSource = null;
        grid.DataSource = bl;

        grid.Refresh();
        grid.AutoResizeColumns();
        ApplyGridColoring();
    }

    private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
    {
        string col = grid.Columns[e.ColumnIndex]?.Name ?? "";

        // format angka persen
        if (e.Value is decimal dec)
        {
            if (col.IndexOf("WinRate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                col.IndexOf("Pct", StringComparison.OrdinalIgnoreCase) >= 0 ||
                col.Equals("CutPct", StringComparison.OrdinalIgnoreCase) ||
                col.Equals("HeavyCutPct", StringComparison.OrdinalIgnoreCase))
            {
                // tampilkan sebagai persen dengan 2 desimal
                e.Value = dec.ToString("P2"); // ex: 0.123 -> 12.30%
                e.FormattingApplied = true;
                return;
            }

            // angka biasa format 2 desimal
            e.Value = dec.ToString("0.00");
            e.FormattingApplied = true;
        }
    }

    private void ApplyGridColoring()
    {
        // coloring: TotalPnlAdj & DeltaPnl hijau kalau >=0, merah kalau <0
        foreach (DataGridViewRow r in grid.Rows)
        {
            var item = r.DataBoundItem as TReplaySummary;
            if (item == null) continue;

            // kalau kolom gak ada, skip
            SetCellColorIfExists(r, "TotalPnlAdj", item.TotalPnlAdj >= 0 ? C_Green : C_Red);
            SetCellColorIfExists(r, "DeltaPnl", item.DeltaPnl >= 0 ? C_Green : C_Red);
            SetCellColorIfExists(r, "MaxDrawdownAdj", item.MaxDrawdownAdj < 0 ? C_Red : C_Text);
            SetCellColorIfExists(r, "LossAbsSaved", item.LossAbsSaved >= 0 ? C_Green : C_Red);
        }
    }

    /// <summary>
    /// Does nothing when the column is absent from the grid.
    /// </summary>
    private void SetCellColorIfExists(DataGridViewRow r, string columnName, Color color)
    {
        if (grid.Columns.Contains(columnName))
            r.Cells[columnName].Style.ForeColor = color;
    }

    // ===== UI Helpers (same style) =====

    private Button MakeButton(string text, Color bg, Color fg) => new Button
    {
        Text = text,
        Height = 34,
        BackColor = bg,
        ForeColor = fg,
        FlatStyle = FlatStyle.Flat,
        Margin = new Padding(0, 0, 10, 0),
        FlatAppearance = { BorderColor = C_Border, BorderSize = 1 }
    };

    /// <summary>
    /// An empty transparent panel that only adds a horizontal gap between flow-layout items.
    /// </summary>
    private Control Spacer(int w) => new Panel
    {
        Width = w,
        Height = 1,
        BackColor = Color.Transparent
    };

    /// <summary>
    /// Header colors only take effect because EnableHeadersVisualStyles is set false in the
    /// initializer.
    /// </summary>
    private void StyleGrid(DataGridView g)
    {
        g.DefaultCellStyle.BackColor = C_Panel;
        g.DefaultCellStyle.ForeColor = C_Text;
        g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(34, 40, 56);
        g.DefaultCellStyle.SelectionForeColor = C_Text;

        g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(26, 31, 43);
        g.ColumnHeadersDefaultCellStyle.ForeColor = C_Text;
        g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);

        g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        g.ColumnHeadersVisible = true;
        g.ColumnHeadersHeight = 34;
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;

        g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;

        g.RowTemplate.Height = 28;
        g.RowHeadersVisible = false;
        g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(18, 22, 30);
    }

    /// <summary>
    /// Draws a one-pixel line along the control's last pixel row on every Paint of the header
    /// panel.
    /// </summary>
    private void DrawBottomBorder(Graphics gr, Control c)
    {
        using (var pen = new Pen(C_Border, 1f))
            gr.DrawLine(pen, 0, c.Height - 1, c.Width, c.Height - 1);
    }
}
