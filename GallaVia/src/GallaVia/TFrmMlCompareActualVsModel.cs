/*
 * Shows a review window that pulls recent advisory signals, filters them by the chosen dataset,
 * and shows the baseline and what-if results from TMlEvaluator side by side above a table of rows.
 * The controls are built once in InitializeComponent, and every reload goes through LoadAndRender.
 * It runs when the form is first shown, when the dataset changes or when Refresh is clicked.
 * Editing the threshold, last-days or lookback boxes does not reload anything until one of those
 * happens. Load failures are logged and reported in a message box, and the previous figures stay
 * on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BridaVio.Advisory;          // TAdvisorySignal, TAdvisorySignalTracker
namespace GallaVia
{
    public class TFrmMlCompareActualVsModel : Form
    {
        /// <summary>
        /// Required by the constructor and passed to the evaluator on every reload.
        /// </summary>
        private readonly TFuturesLogitScorer _scorer;

        // UI Controls
        private Panel topBar;
        private Label lblTitle;

        private Panel pnlControls;
        /// <summary>
        /// LoadAndRender compares its choice to these exact strings, so renaming an item changes
        /// the filtering. Any text that matches neither of the first two branches is treated as
        /// "All".
        /// </summary>
        private ComboBox cboDataset;
        /// <summary>
        /// Allowed range is 0.00–1.00 in steps of 0.01, and LoadAndRender converts it to float.
        /// </summary>
        private NumericUpDown nudThreshold;
        private NumericUpDown nudLastDays;
        /// <summary>
        /// Limits how far back the tracker is asked for signals. The default of 720 hours covers 30
        /// days, which is wider than the 14-day default of nudLastDays.
        /// </summary>
        private NumericUpDown nudLookbackHours;
        private Button btnRefresh;
        private Button btnClose;

        private Panel pnlBaseline;
        private Panel pnlWhatIf;
        /// <summary>
        /// Each label holds text of the form "Key: value", and SetMetric depends on that shape when
        /// it rewrites the value.
        /// </summary>
        private Label lblB_Executed, lblB_WinRate, lblB_TotalPnl, lblB_AvgPnl;
        private Label lblW_Executed, lblW_WinRate, lblW_TotalPnl, lblW_AvgPnl;

        private DataGridView grid;
        private Label lblGridHint;

        // Colors (dark theme)
        private static readonly Color C_Bg = Color.FromArgb(14, 17, 23);
        private static readonly Color C_Panel = Color.FromArgb(20, 24, 33);
        private static readonly Color C_Border = Color.FromArgb(36, 42, 58);
        private static readonly Color C_Text = Color.FromArgb(225, 230, 240);
        private static readonly Color C_Muted = Color.FromArgb(150, 160, 180);
        private static readonly Color C_Yellow = Color.FromArgb(252, 213, 53);
        private static readonly Color C_Green = Color.FromArgb(2, 192, 118);
        private static readonly Color C_Red = Color.FromArgb(248, 73, 96);

        public TFrmMlCompareActualVsModel(TFuturesLogitScorer scorer)
        {
            _scorer = scorer ?? throw new ArgumentNullException(nameof(scorer));
            InitializeComponent();
        }

        /// <summary>
        /// Sets up the form and starts the first load on Shown, after the window is visible. The
        /// Resize handler keeps the two cards side by side: at a client width of 1240 each card is
        /// 620 - 28 = 592 wide, and the what-if card starts at 16 + 592 + 16 = 624.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "ML Compare — Actual vs Model";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            BackColor = C_Bg;
            ForeColor = C_Text;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // Initial size if not maximized yet
            Width = 1240; Height = 760;

            // ---------------- Top bar ----------------
            topBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 54,
                BackColor = C_Panel,
                Padding = new Padding(16, 10, 16, 10)
            };
            topBar.Paint += (_, e) =>
            {
                DrawBottomBorder(e.Graphics, topBar);
            };

            lblTitle = new Label
            {
                Dock = DockStyle.Fill,
                Text = "ML Evaluation — Baseline vs What-If (pWin threshold)",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = C_Text,
                TextAlign = ContentAlignment.MiddleLeft
            };
            topBar.Controls.Add(lblTitle);

            // ---------------- Control strip ----------------
            pnlControls = new Panel
            {
                Dock = DockStyle.Top,
                Height = 64,
                BackColor = C_Bg,
                Padding = new Padding(16, 10, 16, 10)
            };

            var lblDs = MakeLabel("Dataset:", 0);
            cboDataset = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = C_Panel,
                ForeColor = C_Text,
                Width = 160,
                Margin = new Padding(0, 2, 14, 0)
            };
            cboDataset.Items.AddRange(new object[] { "Not Executed", "Executed", "All" });
            cboDataset.SelectedIndex = 0;
            cboDataset.SelectedIndexChanged += (_, __) => LoadAndRender();

            var lblThr = MakeLabel("Threshold (pWin):", 0);
            nudThreshold = MakeNud(val: 0.30m, min: 0.00m, max: 1.00m, inc: 0.01m, width: 80);
            nudThreshold.DecimalPlaces = 2;

            var lblDays = MakeLabel("Last Days:", 0);
            nudLastDays = MakeNud(val: 14, min: 1, max: 365, inc: 1, width: 60);

            var lblLb = MakeLabel("Lookback Hours:", 0);
            nudLookbackHours = MakeNud(val: 720, min: 1, max: 5000, inc: 24, width: 90);

            btnRefresh = MakeButton("Refresh", C_Yellow, Color.Black);
            btnRefresh.Click += (_, __) => LoadAndRender();

            btnClose = MakeButton("Close", Color.FromArgb(45, 52, 70), C_Text);
            btnClose.Click += (_, __) => Close();

            // Put controls in a left-to-right flow panel to avoid overlaps
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            flow.Controls.Add(lblDs);
            flow.Controls.Add(cboDataset);

            flow.Controls.Add(Spacer(12));
            flow.Controls.Add(lblLb);
            flow.Controls.Add(nudLookbackHours);

            flow.Controls.Add(Spacer(12));
            flow.Controls.Add(lblDays);
            flow.Controls.Add(nudLastDays);

            flow.Controls.Add(Spacer(12));
            flow.Controls.Add(lblThr);
            flow.Controls.Add(nudThreshold);

            flow.Controls.Add(Spacer(18));
            flow.Controls.Add(btnRefresh);
            flow.Controls.Add(Spacer(8));
            flow.Controls.Add(btnClose);

            pnlControls.Controls.Add(flow);

            // ---------------- Metrics cards ----------------
            var cards = new Panel
            {
                Dock = DockStyle.Top,
                Height = 140,
                Padding = new Padding(16, 0, 16, 8),
                BackColor = C_Bg
            };

            pnlBaseline = MakeCard("BASELINE (All eligible trades)");
            pnlWhatIf = MakeCard($"WHAT-IF (pWin >= threshold)");

            // Two-column layout
            pnlBaseline.Width = (Width / 2) - 28;
            pnlWhatIf.Width = (Width / 2) - 28;
            pnlBaseline.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            pnlWhatIf.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            pnlBaseline.Location = new Point(16, 8);
            pnlWhatIf.Location = new Point(16 + pnlBaseline.Width + 16, 8);

            lblB_Executed = MakeMetricLabel("Executed:", "0");
            lblB_WinRate = MakeMetricLabel("WinRate:", "0.00%");
            lblB_TotalPnl = MakeMetricLabel("Total PnL:", "0.00");
            lblB_AvgPnl = MakeMetricLabel("Avg PnL:", "0.00");

            lblW_Executed = MakeMetricLabel("Executed:", "0");
            lblW_WinRate = MakeMetricLabel("WinRate:", "0.00%");
            lblW_TotalPnl = MakeMetricLabel("Total PnL:", "0.00");
            lblW_AvgPnl = MakeMetricLabel("Avg PnL:", "0.00");

            pnlBaseline.Controls.Add(MetricsGrid(lblB_Executed, lblB_WinRate, lblB_TotalPnl, lblB_AvgPnl));
            pnlWhatIf.Controls.Add(MetricsGrid(lblW_Executed, lblW_WinRate, lblW_TotalPnl, lblW_AvgPnl));

            cards.Controls.Add(pnlBaseline);
            cards.Controls.Add(pnlWhatIf);

            // ---------------- Grid ----------------
            var gridHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = C_Bg,
                Padding = new Padding(16, 0, 16, 16)
            };

            lblGridHint = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(0, 6, 0, 0),
                Text = "Trade rows (baseline vs what-if tagging).",
                ForeColor = C_Muted
            };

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

                // ►► make sure the header renders ◄◄
                ColumnHeadersVisible = true,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 34,

                // optional sizing
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None
            };

            StyleGrid(grid);

            gridHost.Controls.Add(grid);
            gridHost.Controls.Add(lblGridHint);

            // ---------------- Compose ----------------
            Controls.Add(gridHost);
            Controls.Add(cards);
            Controls.Add(pnlControls);
            Controls.Add(topBar);

            Shown += (_, __) => LoadAndRender();
            Resize += (_, __) =>
            {
                pnlBaseline.Width = (ClientSize.Width / 2) - 28;
                pnlWhatIf.Width = (ClientSize.Width / 2) - 28;
                pnlWhatIf.Left = 16 + pnlBaseline.Width + 16;
            };
        }
        /// <summary>
        /// Reapplies the header settings after the grid is rebound. LoadAndRender calls it both
        /// before and after AutoResizeColumns.
        /// </summary>
        private void ForceGridHeader()
        {
            grid.ColumnHeadersVisible = true;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 34;

            // Make sure columns/size didn’t hide it because of sizing modes
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;

            // Refresh repaints right away, while Invalidate also marks the child controls for the
            // next paint pass.
            grid.Refresh();                // immediate repaint
            grid.Invalidate(invalidateChildren: true);
        }


        private void LoadAndRender()
        {
            try
            {
                var threshold = (float)nudThreshold.Value;
                // Passed to the evaluator as a separate window from the lookback hours used to
                // fetch the signals.
                int last_days = (int)nudLastDays.Value;

                // Pull signals from tracker
                var signalsRaw = TAdvisorySignalTracker.mGetSignalsForLastHours((int)nudLookbackHours.Value).ToList() ?? new List<TAdvisorySignal>();

                // Dataset selection
                var datasetSel = cboDataset?.SelectedItem?.ToString() ?? "Not Executed";

                // Every branch keeps only signals with GatePass set. "Executed" also needs an
                // OrderId that is not blank, so an executed signal with an empty OrderId is
                // dropped from that set but still counted under "All".
                List<TAdvisorySignal> signals;
                if (datasetSel == "Not Executed")
                {
                    signals = signalsRaw.Where(s => !s.ExecutedOnBinance && s.GatePass).ToList();
                }
                else if (datasetSel == "Executed")
                {
                    signals = signalsRaw.Where(s => s.ExecutedOnBinance && s.GatePass && !string.IsNullOrWhiteSpace(s.OrderId)).ToList();
                }
                else // "All"
                {
                    signals = signalsRaw.Where(s => s.GatePass).ToList();
                }

                lblTitle.Text = $"ML Evaluation — {datasetSel} (Baseline vs What-If pWin threshold)";
                // Returns the baseline summary, the what-if summary for the threshold, and the
                // rows that are bound to the grid further down.
                var (baseSum, whatifSum, rows) = TMlEvaluator.EvaluateExecutedTradesWhatIf(signals, _scorer, last_days, threshold, onlyClosed: true);

                // Metrics
                SetMetric(lblB_Executed, baseSum.Executed.ToString());
                // P2 formats a fraction as a percentage with two decimals, so 0.5 shows as
                // "50.00%" under the current culture.
                SetMetric(lblB_WinRate, baseSum.WinRate.ToString("P2"));
                // The PnL values are cast to double only to pick the color: green if positive, red
                // if negative, muted if zero.
                SetMetric(lblB_TotalPnl, baseSum.TotalPnl.ToString("F2"), pnlColorByPnl((double)baseSum.TotalPnl));
                SetMetric(lblB_AvgPnl, baseSum.AvgPnl.ToString("F2"), pnlColorByPnl((double)baseSum.AvgPnl));

                SetMetric(lblW_Executed, whatifSum.Executed.ToString());
                SetMetric(lblW_WinRate, whatifSum.WinRate.ToString("P2"));
                SetMetric(lblW_TotalPnl, whatifSum.TotalPnl.ToString("F2"), pnlColorByPnl((double)whatifSum.TotalPnl));
                SetMetric(lblW_AvgPnl, whatifSum.AvgPnl.ToString("F2"), pnlColorByPnl((double)whatifSum.AvgPnl));

                // Logs
                MeldaNo.Logger.TLogger.mLog($"[ML-EVAL] ({datasetSel}) Baseline: executed={baseSum.Executed}, winRate={baseSum.WinRate:P2}, totalPnL={baseSum.TotalPnl:F2}, avgPnL={baseSum.AvgPnl:F2}");
                MeldaNo.Logger.TLogger.mLog($"[ML-EVAL] ({datasetSel}) WhatIf pWin>={threshold:F2}: executed={whatifSum.Executed}, winRate={whatifSum.WinRate:P2}, totalPnL={whatifSum.TotalPnl:F2}, avgPnL={whatifSum.AvgPnl:F2}");

                // Grid data
                grid.DataSource = null;
                // Unbinding and clearing the columns first makes auto-generation rebuild the
                // columns from the new rows, not keep the previous layout.
                grid.Columns.Clear();
                grid.AutoGenerateColumns = true;
                grid.DataSource = rows;
                ForceGridHeader();
                grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
                ForceGridHeader();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and shown. The labels and grid keep
                // whatever the last successful load wrote.
                MeldaNo.Logger.TLogger.mLog("[ML-EVAL-FORM] Error: " + ex.Message);
                MessageBox.Show(this, ex.Message, "Load Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Exactly zero, such as a summary with no trades and zero PnL, gets the muted color.
        /// </summary>
        private Color pnlColorByPnl(double pnl) =>
            pnl > 0 ? C_Green :
            pnl < 0 ? C_Red :
            C_Muted;

        /// <summary>
        /// Colors rows by reading properties of each bound item through reflection, so it works
        /// with any row type that exposes the expected property names.
        /// </summary>
        private void ApplyRowFormattingIfPossible()
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.DataBoundItem == null) continue;

                var item = row.DataBoundItem;
                // The PnL property is tried under the names "Pnl", "PnL" and then "TotalPnl", and
                // the first one found is used.
                var t = item.GetType();

                // Color PnL and direction if present
                var pnlProp = t.GetProperty("Pnl") ?? t.GetProperty("PnL") ?? t.GetProperty("TotalPnl");
                if (pnlProp != null)
                {
                    try
                    {
                        // A null value converts to 0 and gets C_Text. A value that cannot be
                        // converted throws, and the catch leaves the row color unchanged.
                        double v = Convert.ToDouble(pnlProp.GetValue(item));
                        row.DefaultCellStyle.ForeColor = v > 0 ? C_Green : v < 0 ? C_Red : C_Text;
                    }
                    catch { }
                }

                var dirProp = t.GetProperty("Direction") ?? t.GetProperty("Side");
                if (dirProp != null)
                {
                    try
                    {
                        string dir = Convert.ToString(dirProp.GetValue(item)) ?? "";
                        // The match ignores case and only sets the selection background, so the
                        // direction color shows only on the selected row.
                        if (dir.Equals("LONG", StringComparison.OrdinalIgnoreCase))
                            row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(10, 60, 40);
                        else if (dir.Equals("SHORT", StringComparison.OrdinalIgnoreCase))
                            row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(60, 20, 28);
                    }
                    catch { }
                }
            }
        }

        // ---------------- UI helpers ----------------

        private Panel MakeCard(string title)
        {
            // No Dock is set on the card, so the caller sets its width and position. The title
            // label docks at the top, and the metrics table fills the rest of the card.
            var card = new Panel
            {
                Height = 120,
                BackColor = C_Panel,
                Padding = new Padding(14, 12, 14, 12)
            };
            card.Paint += (_, e) => DrawCardBorder(e.Graphics, card);

            var head = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                Text = title,
                ForeColor = C_Yellow,
                Font = new Font("Segoe UI", 10.2f, FontStyle.Bold)
            };

            card.Controls.Add(head);
            return card;
        }

        /// <summary>
        /// Places the first four labels in a 2×2 grid, reading left to right and then top to
        /// bottom. It needs at least four labels, and any after the fourth are ignored.
        /// </summary>
        private Control MetricsGrid(params Label[] metricLabels)
        {
            var tl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(0, 8, 0, 0),
                ColumnStyles =
            {
                new ColumnStyle(SizeType.Percent, 50f),
                new ColumnStyle(SizeType.Percent, 50f)
            },
                RowStyles =
            {
                new RowStyle(SizeType.Percent, 50f),
                new RowStyle(SizeType.Percent, 50f)
            }
            };

            tl.Controls.Add(metricLabels[0], 0, 0);
            tl.Controls.Add(metricLabels[1], 1, 0);
            tl.Controls.Add(metricLabels[2], 0, 1);
            tl.Controls.Add(metricLabels[3], 1, 1);

            return tl;
        }

        private Label MakeMetricLabel(string key, string value)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = C_Text,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = $"{key} {value}",
                Padding = new Padding(2, 0, 2, 0)
            };
        }

        /// <summary>
        /// Keeps the text before the first ':' and appends the new value. For example, "WinRate:
        /// 0.00%" with "55.00%" becomes "WinRate: 55.00%". The color applies to the whole label,
        /// and passing null resets it to C_Text.
        /// </summary>
        private void SetMetric(Label metricLabel, string value, Color? valueColor = null)
        {
            // naive: assumes "Key: Value" format; we replace the "Value" part
            var parts = metricLabel.Text.Split(':');
            if (parts.Length >= 1)
            {
                var key = parts[0].Trim() + ":";
                metricLabel.Text = key + " " + value;
            }
            metricLabel.ForeColor = valueColor ?? C_Text;
        }

        /// <summary>
        /// AutoSize sizes the label to its text, so the width argument has no effect on the result.
        /// </summary>
        private Label MakeLabel(string text, int width)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = C_Muted,
                Margin = new Padding(0, 6, 6, 0)
            };
        }

        private NumericUpDown MakeNud(decimal val, decimal min, decimal max, decimal inc, int width)
        {
            // Minimum and Maximum are assigned before Value, so a starting value such as 720 is
            // already inside the range when it is set. With the default maximum of 100 it would
            // throw.
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = val,
                Increment = inc,
                Width = width,
                BackColor = C_Panel,
                ForeColor = C_Text,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 2, 14, 0),
                TextAlign = HorizontalAlignment.Right
            };
        }

        private Button MakeButton(string text, Color bg, Color fg)
        {
            return new Button
            {
                Text = text,
                Height = 34,
                Width = 110,
                BackColor = bg,
                ForeColor = fg,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 0, 0, 0),
                FlatAppearance = { BorderColor = C_Border, BorderSize = 1 }
            };
        }

        /// <summary>
        /// An empty transparent panel, w pixels wide, that adds a gap between items in the flow
        /// panel.
        /// </summary>
        private Control Spacer(int w)
        {
            return new Panel
            {
                Width = w,
                Height = 1,
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Sets header colors that only take effect because EnableHeadersVisualStyles is false on
        /// this grid.
        /// </summary>
        private void StyleGrid(DataGridView g)
        {
            g.DefaultCellStyle.BackColor = C_Panel;
            g.DefaultCellStyle.ForeColor = C_Text;
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(34, 40, 56);
            g.DefaultCellStyle.SelectionForeColor = C_Text;

            // Header
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(26, 31, 43);
            g.ColumnHeadersDefaultCellStyle.ForeColor = C_Text;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;

            // Show & size header
            g.ColumnHeadersVisible = true;
            g.ColumnHeadersHeight = 34;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;

            // (Avoid EnableHeadersVisualStyles = true; that turns on Windows theming and can hide your colors.)

            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            g.RowTemplate.Height = 28;
            g.RowHeadersVisible = false;
            // Alternating rows are slightly darker than C_Panel so adjacent rows can be told
            // apart.
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(18, 22, 30);

            // tiny safety so nothing is clipped by parents
            g.Margin = new Padding(0);
            g.Padding = new Padding(0);
        }



        private void DrawBottomBorder(Graphics gr, Control c)
        {
            using (var pen = new Pen(C_Border, 1f))
            {
                // The line sits at Height - 1 because that is the last pixel row inside the
                // control.
                gr.DrawLine(pen, 0, c.Height - 1, c.Width, c.Height - 1);
            }
        }

        private void DrawCardBorder(Graphics gr, Control c)
        {
            // Width and height are reduced by one because DrawRectangle outlines a rectangle one
            // pixel larger than its size, which would clip the right and bottom edges.
            var rect = new Rectangle(0, 0, c.Width - 1, c.Height - 1);
            using (var pen = new Pen(C_Border, 1f))
            {
                gr.DrawRectangle(pen, rect);
            }
        }
    }
}
