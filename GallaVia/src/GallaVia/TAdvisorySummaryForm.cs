/*
 * Shows a read-only window of advisory signal results, all taken from the one summary object
 * passed to the constructor. The constructor builds every control first and only then fills them,
 * so the fill step relies on the controls already existing. Overall counts and accuracy go into
 * header labels. Per-direction rows and per-confidence-band rows go into two grids that share the
 * remaining height. Accuracy values drive one three-colour scale used in labels, grid cells and
 * tinted bucket rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BridaVio.Advisory;

namespace GallaVia
{
    internal class TAdvisorySummaryForm : Form
    {
        /// <summary>
        /// Never null, because the constructor rejects null; only PopulateUi reads it.
        /// </summary>
        private readonly TAdvisorySignalTracker.TAdvisorySummary _summary;

        private Label lblWindow;
        private Label lblTotals;
        private Label lblAccuracy;
        private Label lblTimestamp;
        private DataGridView dgvDirections;
        private DataGridView dgvBuckets;

        public TAdvisorySummaryForm(TAdvisorySignalTracker.TAdvisorySummary summary)
        {
            // Rejecting null here keeps PopulateUi from dereferencing a missing summary later.
            _summary = summary ?? throw new ArgumentNullException(nameof(summary));

            Text = "Advisory Summary";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(950, 650);
            MinimumSize = new Size(900, 600);

            // BuildUi must run first: it creates the labels and grids that PopulateUi writes into,
            // and those fields stay null until then.
            BuildUi();
            PopulateUi();
        }

        private void BuildUi()
        {
            TableLayoutPanel panelMain = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(10)
            };
            // The first two rows size themselves to the header panel and the summary box; the last
            // two split the remaining height equally between the two grids.
            panelMain.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panelMain.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panelMain.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            panelMain.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            // The labels inside are placed at fixed points (y 5 and 30) rather than laid out, so
            // they only fit while this 60-pixel height holds.
            Panel panelHeader = new Panel()
            {
                Dock = DockStyle.Top,
                Height = 60
            };

            // Fonts are derived from the form's own Font, so bold and italic follow whatever base
            // font the form has.
            lblWindow = new Label()
            {
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Location = new Point(5, 5)
            };

            lblTimestamp = new Label()
            {
                AutoSize = true,
                Font = new Font(Font, FontStyle.Italic),
                Location = new Point(5, 30)
            };

            panelHeader.Controls.Add(lblWindow);
            panelHeader.Controls.Add(lblTimestamp);

            GroupBox gbSummary = new GroupBox()
            {
                Text = "Overall Summary",
                Dock = DockStyle.Top,
                Height = 80
            };

            lblTotals = new Label()
            {
                AutoSize = true,
                Location = new Point(10, 25)
            };

            lblAccuracy = new Label()
            {
                AutoSize = true,
                Location = new Point(10, 50),
                Font = new Font(Font, FontStyle.Bold)
            };

            gbSummary.Controls.Add(lblTotals);
            gbSummary.Controls.Add(lblAccuracy);

            GroupBox gbDirections = new GroupBox()
            {
                Text = "Summary by Direction",
                Dock = DockStyle.Fill
            };

            dgvDirections = new DataGridView()
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            // The first argument is the column name that PopulateUi uses to look up cells, such as
            // row.Cells["Accuracy"]; the second is only header text, so renaming the first breaks
            // the styling lookup.
            dgvDirections.Columns.Add("Direction", "Direction");
            dgvDirections.Columns.Add("Total", "Total");
            dgvDirections.Columns.Add("Wins", "Wins");
            dgvDirections.Columns.Add("Losses", "Losses");
            dgvDirections.Columns.Add("Pending", "Pending");
            dgvDirections.Columns.Add("Expired", "Expired");
            dgvDirections.Columns.Add("Accuracy", "Acc %");

            gbDirections.Controls.Add(dgvDirections);

            GroupBox gbBuckets = new GroupBox()
            {
                Text = "Confidence Buckets",
                Dock = DockStyle.Fill
            };

            dgvBuckets = new DataGridView()
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            // The values passed to Rows.Add in PopulateUi must follow this column order.
            dgvBuckets.Columns.Add("Range", "Confidence Range");
            dgvBuckets.Columns.Add("Total", "Total");
            dgvBuckets.Columns.Add("Wins", "Wins");
            dgvBuckets.Columns.Add("Losses", "Losses");
            dgvBuckets.Columns.Add("Accuracy", "Acc %");
            dgvBuckets.Columns.Add("ByDirection", "By Direction");

            gbBuckets.Controls.Add(dgvBuckets);

            // Each child goes into column 0 of its own row, matching the four row styles set
            // above.
            panelMain.Controls.Add(panelHeader, 0, 0);
            panelMain.Controls.Add(gbSummary, 0, 1);
            panelMain.Controls.Add(gbDirections, 0, 2);
            panelMain.Controls.Add(gbBuckets, 0, 3);

            Controls.Add(panelMain);
        }

        private void PopulateUi()
        {
            // Dates use the standard "u" format string, which gives a sortable year-month-day time
            // layout.
            lblWindow.Text =
                $"Window Evaluation: {_summary.From:u} - {_summary.To:u}";
            lblTimestamp.Text =
                $"Timestamp: {_summary.TimeStamp:u}";

            lblTotals.Text =
                $"Total: {_summary.TotalSignals}, Wins: {_summary.Wins}, Losses: {_summary.Losses}, " +
                $"Pending: {_summary.Pending}, Expired: {_summary.Expired}";

            lblAccuracy.Text =
                $"Overall Accuracy: {_summary.OverallAccuracyPct:N2}%";

            lblAccuracy.ForeColor = GetAccuracyColor(_summary.OverallAccuracyPct);

            // Clearing first means a repeated call replaces the rows instead of appending
            // duplicates.
            dgvDirections.Rows.Clear();
            // Rows are sorted by the direction text, so Long comes before Short, for example.
            foreach (TAdvisorySignalTracker.TAdvisoryDirectionSummary d in _summary.Directions.OrderBy(x => x.Direction))
            {
                // Rows.Add returns the new row's index, which is used right after to style that
                // same row; the values follow the column order set in BuildUi.
                int i = dgvDirections.Rows.Add(
                    d.Direction,
                    d.TotalSignals,
                    d.Wins,
                    d.Losses,
                    d.Pending,
                    d.Expired,
                    d.AccuracyPct.ToString("N2")
                );

                DataGridViewRow row = dgvDirections.Rows[i];

                // Only Long and Short, in any letter case, get a green or red tint; any other
                // direction keeps the grid's default background.
                if (d.Direction.Equals("Long", StringComparison.OrdinalIgnoreCase))
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(220, 245, 220);
                }
                else if (d.Direction.Equals("Short", StringComparison.OrdinalIgnoreCase))
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(245, 220, 220);
                }

                // This lookup depends on the column name given in BuildUi, not on the "Acc %"
                // header.
                DataGridViewCell accCell = row.Cells["Accuracy"];
                accCell.Style.ForeColor = GetAccuracyColor(d.AccuracyPct);
                accCell.Style.Font = new Font(dgvDirections.Font, FontStyle.Bold);
            }

            dgvBuckets.Rows.Clear();
            // Buckets are ordered by their lower bound, so the bands appear in rising confidence.
            foreach (TAdvisorySignalTracker.TAdvisoryConfidenceBucketSummary b in
                _summary.Buckets.OrderBy(x => x.MinConfidence))
            {
                // For MinConfidence 60 and MaxConfidence 70, the label reads 60-70.
                string bucketName = $"{b.MinConfidence}-{b.MaxConfidence}";
                string dirText = BuildBucketDirectionText(b.DirectionStats);

                int i = dgvBuckets.Rows.Add(
                    bucketName,
                    b.TotalSignals,
                    b.Wins,
                    b.Losses,
                    b.AccuracyPct.ToString("N2"),
                    dirText
                );

                DataGridViewRow row = dgvBuckets.Rows[i];
                Color accColor = GetAccuracyColor(b.AccuracyPct);
                // The whole row gets a pale tint of the accuracy colour, while the accuracy cell
                // keeps the full colour. With 0.75 white, DarkGreen (0,100,0) becomes
                // (191,216,191).
                row.DefaultCellStyle.BackColor = MixWithWhite(accColor, 0.75f);

                DataGridViewCell accCell = row.Cells["Accuracy"];
                accCell.Style.ForeColor = accColor;
                accCell.Style.Font = new Font(dgvBuckets.Font, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Builds one line per direction entry, joined by Environment.NewLine, for the By Direction
        /// cell. A null or empty list gives an empty string, which leaves that cell blank.
        /// </summary>
        private string BuildBucketDirectionText(List<TAdvisorySignalTracker.TAdvisoryBucketDirectionSummary> list)
        {
            if (list == null || list.Count == 0)
            {
                return string.Empty;
            }

            return string.Join(
                Environment.NewLine,
                list.Select(d =>
                    $"{d.Direction}: Total={d.TotalSignals}, Wins={d.Wins}, Losses={d.Losses}, Acc={d.AccuracyPct:N2}%"
                )
            );
        }

        /// <summary>
        /// Maps a percentage on the 0–100 scale to a colour. 80 and above is DarkGreen, 50 up to
        /// just below 80 is DarkOrange, and anything lower, such as 49.99, is DarkRed.
        /// </summary>
        private Color GetAccuracyColor(decimal accuracyPct)
        {
            if (accuracyPct >= 80m)
            {
                return Color.DarkGreen;
            }

            if (accuracyPct >= 50m)
            {
                return Color.DarkOrange;
            }

            return Color.DarkRed;
        }

        /// <summary>
        /// Blends each RGB channel linearly toward 255 by whiteRatio, which is clamped to 0–1
        /// first, so results stay within 0–255 for Color.FromArgb. A ratio of 0 returns the colour
        /// unchanged, 1 gives white, and the result is always fully opaque.
        /// </summary>
        private Color MixWithWhite(Color color, float whiteRatio)
        {
            whiteRatio = Math.Max(0f, Math.Min(1f, whiteRatio));
            float colorRatio = 1f - whiteRatio;

            // Casting to int truncates, so 216.25 becomes 216.
            int r = (int)(color.R * colorRatio + 255f * whiteRatio);
            int g = (int)(color.G * colorRatio + 255f * whiteRatio);
            int b = (int)(color.B * colorRatio + 255f * whiteRatio);

            return Color.FromArgb(r, g, b);
        }
    }
}
