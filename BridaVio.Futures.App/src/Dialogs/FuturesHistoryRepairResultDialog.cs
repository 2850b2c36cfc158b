/*
 * Reports the outcome of a history repair through two constructors. One fills a grid of caption
 * and value rows from a HistoricalRepairResult and the requested date range. The other shows an
 * error message and hides the whole grid. Both build the same controls through InitializeComponent
 * first and differ only in what they set or hide afterwards. The dialog offers no choice: Close
 * always returns DialogResult.OK.
 */
using System;
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Dialogs
{
    public class FuturesHistoryRepairResultDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lblTitle;
        private Label lblSummary;
        private Label lblPeriod;
        private Label lblChecked;
        private Label lblCheckedValue;
        private Label lblRepaired;
        private Label lblRepairedValue;
        private Label lblCorrect;
        private Label lblCorrectValue;
        private Label lblUnable;
        private Label lblUnableValue;
        private Label lblSkipped;
        private Label lblSkippedValue;
        private Label lblOrphans;
        private Label lblOrphansValue;
        private Label lblRemoved;
        private Label lblRemovedValue;
        private ThemedButton btnClose;

        public FuturesHistoryRepairResultDialog(HistoricalRepairResult result, DateTime fromUtc, DateTime toUtc)
        {
            InitializeComponent();
            // Both dates print as yyyy-MM-dd with no time-zone conversion, so the time of day is
            // dropped.
            lblPeriod.Text = "Period: " + fromUtc.ToString("yyyy-MM-dd") + " to " + toUtc.ToString("yyyy-MM-dd");
            lblCheckedValue.Text = result.Checked.ToString();
            lblRepairedValue.Text = result.Repaired.ToString();
            lblCorrectValue.Text = result.AlreadyCorrect.ToString();
            lblUnableValue.Text = result.UnableToRecover.ToString();
            lblSkippedValue.Text = result.Skipped.ToString();
            lblOrphansValue.Text = result.ConfirmedOrphans.ToString();
            lblRemovedValue.Text = result.OrphansRemoved.ToString();
            // Changed decides only the summary wording. The counts are shown either way, even when
            // all of them are zero.
            if (result.Changed)
            {
                lblSummary.Text = "Local futures history was corrected and the updated tracker was saved.";
            }
            else
            {
                lblSummary.Text = "Maintenance completed. No changes to the local futures history were required.";
            }
            btnClose.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            ThemeCascade.Apply(this);
        }

        public FuturesHistoryRepairResultDialog(string errorMessage)
        {
            InitializeComponent();
            lblTitle.Text = "Futures history repair failed";
            // A blank or whitespace-only message falls back to a generic sentence, so the summary
            // is never empty.
            lblSummary.Text = string.IsNullOrWhiteSpace(errorMessage) ? "The maintenance operation could not be completed." : errorMessage;
            // No result exists on this path, so the period and rows are hidden. Otherwise the
            // value labels would still show their default "0".
            lblPeriod.Visible = false;
            SetResultsVisible(false);
            btnClose.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            ThemeCascade.Apply(this);
        }

        /// <summary>
        /// Each caption is toggled together with its value label, so a row is never half visible.
        /// </summary>
        private void SetResultsVisible(bool visible)
        {
            lblChecked.Visible = visible; lblCheckedValue.Visible = visible;
            lblRepaired.Visible = visible; lblRepairedValue.Visible = visible;
            lblCorrect.Visible = visible; lblCorrectValue.Visible = visible;
            lblUnable.Visible = visible; lblUnableValue.Visible = visible;
            lblSkipped.Visible = visible; lblSkippedValue.Visible = visible;
            lblOrphans.Visible = visible; lblOrphansValue.Visible = visible;
            lblRemoved.Visible = visible; lblRemovedValue.Visible = visible;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The rows start at y 134 and are 24 pixels apart, with captions at x 24 and values at x
        /// 360. Adding a row means moving the Close button and enlarging the ClientSize height to
        /// match.
        /// </summary>
        private void InitializeComponent()
        {
            lblTitle = new Label();
            lblSummary = new Label();
            lblPeriod = new Label();
            lblChecked = new Label(); lblCheckedValue = new Label();
            lblRepaired = new Label(); lblRepairedValue = new Label();
            lblCorrect = new Label(); lblCorrectValue = new Label();
            lblUnable = new Label(); lblUnableValue = new Label();
            lblSkipped = new Label(); lblSkippedValue = new Label();
            lblOrphans = new Label(); lblOrphansValue = new Label();
            lblRemoved = new Label(); lblRemovedValue = new Label();
            btnClose = new ThemedButton();
            SuspendLayout();

            lblTitle.AutoSize = true;
            lblTitle.Location = new System.Drawing.Point(24, 20);
            lblTitle.Name = "lblTitle";
            lblTitle.Tag = "title";
            lblTitle.Text = "Futures history maintenance completed";

            lblSummary.Location = new System.Drawing.Point(24, 56);
            lblSummary.Name = "lblSummary";
            lblSummary.Size = new System.Drawing.Size(392, 40);
            lblSummary.Tag = "secondary";
            lblSummary.Text = "";

            lblPeriod.AutoSize = true;
            lblPeriod.Location = new System.Drawing.Point(24, 102);
            lblPeriod.Name = "lblPeriod";
            lblPeriod.Tag = "semibold";
            lblPeriod.Text = "Period:";

            lblChecked.AutoSize = true; lblChecked.Location = new System.Drawing.Point(24, 134); lblChecked.Name = "lblChecked"; lblChecked.Text = "Checked";
            lblCheckedValue.AutoSize = true; lblCheckedValue.Location = new System.Drawing.Point(360, 134); lblCheckedValue.Name = "lblCheckedValue"; lblCheckedValue.Tag = "semibold"; lblCheckedValue.Text = "0";
            lblRepaired.AutoSize = true; lblRepaired.Location = new System.Drawing.Point(24, 158); lblRepaired.Name = "lblRepaired"; lblRepaired.Text = "Repaired";
            lblRepairedValue.AutoSize = true; lblRepairedValue.Location = new System.Drawing.Point(360, 158); lblRepairedValue.Name = "lblRepairedValue"; lblRepairedValue.Tag = "semibold"; lblRepairedValue.Text = "0";
            lblCorrect.AutoSize = true; lblCorrect.Location = new System.Drawing.Point(24, 182); lblCorrect.Name = "lblCorrect"; lblCorrect.Text = "Already correct";
            lblCorrectValue.AutoSize = true; lblCorrectValue.Location = new System.Drawing.Point(360, 182); lblCorrectValue.Name = "lblCorrectValue"; lblCorrectValue.Tag = "semibold"; lblCorrectValue.Text = "0";
            lblUnable.AutoSize = true; lblUnable.Location = new System.Drawing.Point(24, 206); lblUnable.Name = "lblUnable"; lblUnable.Text = "Unable to recover";
            lblUnableValue.AutoSize = true; lblUnableValue.Location = new System.Drawing.Point(360, 206); lblUnableValue.Name = "lblUnableValue"; lblUnableValue.Tag = "semibold"; lblUnableValue.Text = "0";
            lblSkipped.AutoSize = true; lblSkipped.Location = new System.Drawing.Point(24, 230); lblSkipped.Name = "lblSkipped"; lblSkipped.Text = "Skipped";
            lblSkippedValue.AutoSize = true; lblSkippedValue.Location = new System.Drawing.Point(360, 230); lblSkippedValue.Name = "lblSkippedValue"; lblSkippedValue.Tag = "semibold"; lblSkippedValue.Text = "0";
            lblOrphans.AutoSize = true; lblOrphans.Location = new System.Drawing.Point(24, 254); lblOrphans.Name = "lblOrphans"; lblOrphans.Text = "Confirmed orphans";
            lblOrphansValue.AutoSize = true; lblOrphansValue.Location = new System.Drawing.Point(360, 254); lblOrphansValue.Name = "lblOrphansValue"; lblOrphansValue.Tag = "semibold"; lblOrphansValue.Text = "0";
            lblRemoved.AutoSize = true; lblRemoved.Location = new System.Drawing.Point(24, 278); lblRemoved.Name = "lblRemoved"; lblRemoved.Text = "Orphans removed";
            lblRemovedValue.AutoSize = true; lblRemovedValue.Location = new System.Drawing.Point(360, 278); lblRemovedValue.Name = "lblRemovedValue"; lblRemovedValue.Tag = "semibold"; lblRemovedValue.Text = "0";

            btnClose.Location = new System.Drawing.Point(296, 322);
            btnClose.Name = "btnClose";
            btnClose.Size = new System.Drawing.Size(120, 32);
            btnClose.Text = "Close";

            ClientSize = new System.Drawing.Size(440, 374);
            Controls.Add(lblTitle);
            Controls.Add(lblSummary);
            Controls.Add(lblPeriod);
            Controls.Add(lblChecked); Controls.Add(lblCheckedValue);
            Controls.Add(lblRepaired); Controls.Add(lblRepairedValue);
            Controls.Add(lblCorrect); Controls.Add(lblCorrectValue);
            Controls.Add(lblUnable); Controls.Add(lblUnableValue);
            Controls.Add(lblSkipped); Controls.Add(lblSkippedValue);
            Controls.Add(lblOrphans); Controls.Add(lblOrphansValue);
            Controls.Add(lblRemoved); Controls.Add(lblRemovedValue);
            Controls.Add(btnClose);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Name = "FuturesHistoryRepairResultDialog";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Futures history maintenance";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
