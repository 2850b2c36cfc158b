/*
 * Shows the outcome of a futures history maintenance run. One constructor fills seven
 * caption/value rows of counts, the date period and a summary chosen by whether anything changed.
 * The other constructor is for failure: it keeps the same layout but shows only a title and an
 * error message, and hides the period and every count row. Both constructors run
 * InitializeComponent first, then set texts, then wire Close to return OK, then apply the theme.
 * Because both wire Close to OK, callers cannot tell success from failure by the DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Dialogs
{
    public class FuturesHistoryRepairResultDialog : Form
    {
        public FuturesHistoryRepairResultDialog(HistoricalRepairResult result, DateTime fromUtc, DateTime toUtc)
        {
            InitializeComponent();
            // Only the date part of each bound is printed, as given, with no time-zone conversion.
            lblPeriod.Text = "Period: " + fromUtc.ToString("yyyy-MM-dd") + " to " + toUtc.ToString("yyyy-MM-dd");
            lblCheckedValue.Text = result.Checked.ToString();
            lblRepairedValue.Text = result.Repaired.ToString();
            lblCorrectValue.Text = result.AlreadyCorrect.ToString();
            lblUnableValue.Text = result.UnableToRecover.ToString();
            lblSkippedValue.Text = result.Skipped.ToString();
            lblOrphansValue.Text = result.ConfirmedOrphans.ToString();
            lblRemovedValue.Text = result.OrphansRemoved.ToString();
            // result.Changed alone picks the message, whatever the individual counts are.
            lblSummary.Text = result.Changed
                ? "Local futures history was corrected and the updated tracker was saved."
                : "Maintenance completed. No changes to the local futures history were required.";
            btnClose.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            ThemeCascade.Apply(this);
        }
        /// <summary>
        /// Failure mode: a blank or null message is replaced by a generic sentence.
        /// </summary>
        public FuturesHistoryRepairResultDialog(string errorMessage)
        {
            InitializeComponent();
            lblTitle.Text = "Futures history repair failed";
            lblSummary.Text = string.IsNullOrWhiteSpace(errorMessage) ? "The maintenance operation could not be completed." : errorMessage;
            lblPeriod.Visible = false;
            SetResultsVisible(false);
            btnClose.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            ThemeCascade.Apply(this);
        }
        /// <summary>
        /// Toggles each caption together with its value so no row appears half-shown. Period
        /// visibility is set separately by the caller.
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
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Designer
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

        /// <summary>
        /// Captions sit at x = 24 and values at x = 360. Rows step 24 pixels, from y = 134 for
        /// Checked down to y = 278 for Orphans removed, above the Close button at y = 322.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new Label();
            this.lblSummary = new Label();
            this.lblPeriod = new Label();
            this.lblChecked = new Label();
            this.lblCheckedValue = new Label();
            this.lblRepaired = new Label();
            this.lblRepairedValue = new Label();
            this.lblCorrect = new Label();
            this.lblCorrectValue = new Label();
            this.lblUnable = new Label();
            this.lblUnableValue = new Label();
            this.lblSkipped = new Label();
            this.lblSkippedValue = new Label();
            this.lblOrphans = new Label();
            this.lblOrphansValue = new Label();
            this.lblRemoved = new Label();
            this.lblRemovedValue = new Label();
            this.btnClose = new ThemedButton();
            this.SuspendLayout();
            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 20);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Futures history maintenance completed";
            // lblSummary
            this.lblSummary.Location = new System.Drawing.Point(24, 56);
            this.lblSummary.Name = "lblSummary";
            this.lblSummary.Size = new System.Drawing.Size(392, 40);
            this.lblSummary.Tag = "secondary";
            this.lblSummary.Text = "";
            // lblPeriod
            this.lblPeriod.AutoSize = true;
            this.lblPeriod.Location = new System.Drawing.Point(24, 102);
            this.lblPeriod.Name = "lblPeriod";
            this.lblPeriod.Tag = "semibold";
            this.lblPeriod.Text = "Period:";
            // lblChecked
            this.lblChecked.AutoSize = true;
            this.lblChecked.Location = new System.Drawing.Point(24, 134);
            this.lblChecked.Name = "lblChecked";
            this.lblChecked.Text = "Checked";
            // lblCheckedValue
            this.lblCheckedValue.AutoSize = true;
            this.lblCheckedValue.Location = new System.Drawing.Point(360, 134);
            this.lblCheckedValue.Name = "lblCheckedValue";
            this.lblCheckedValue.Tag = "semibold";
            this.lblCheckedValue.Text = "0";
            // lblRepaired
            this.lblRepaired.AutoSize = true;
            this.lblRepaired.Location = new System.Drawing.Point(24, 158);
            this.lblRepaired.Name = "lblRepaired";
            this.lblRepaired.Text = "Repaired";
            // lblRepairedValue
            this.lblRepairedValue.AutoSize = true;
            this.lblRepairedValue.Location = new System.Drawing.Point(360, 158);
            this.lblRepairedValue.Name = "lblRepairedValue";
            this.lblRepairedValue.Tag = "semibold";
            this.lblRepairedValue.Text = "0";
            // lblCorrect
            this.lblCorrect.AutoSize = true;
            this.lblCorrect.Location = new System.Drawing.Point(24, 182);
            this.lblCorrect.Name = "lblCorrect";
            this.lblCorrect.Text = "Already correct";
            // lblCorrectValue
            this.lblCorrectValue.AutoSize = true;
            this.lblCorrectValue.Location = new System.Drawing.Point(360, 182);
            this.lblCorrectValue.Name = "lblCorrectValue";
            this.lblCorrectValue.Tag = "semibold";
            this.lblCorrectValue.Text = "0";
            // lblUnable
            this.lblUnable.AutoSize = true;
            this.lblUnable.Location = new System.Drawing.Point(24, 206);
            this.lblUnable.Name = "lblUnable";
            this.lblUnable.Text = "Unable to recover";
            // lblUnableValue
            this.lblUnableValue.AutoSize = true;
            this.lblUnableValue.Location = new System.Drawing.Point(360, 206);
            this.lblUnableValue.Name = "lblUnableValue";
            this.lblUnableValue.Tag = "semibold";
            this.lblUnableValue.Text = "0";
            // lblSkipped
            this.lblSkipped.AutoSize = true;
            this.lblSkipped.Location = new System.Drawing.Point(24, 230);
            this.lblSkipped.Name = "lblSkipped";
            this.lblSkipped.Text = "Skipped";
            // lblSkippedValue
            this.lblSkippedValue.AutoSize = true;
            this.lblSkippedValue.Location = new System.Drawing.Point(360, 230);
            this.lblSkippedValue.Name = "lblSkippedValue";
            this.lblSkippedValue.Tag = "semibold";
            this.lblSkippedValue.Text = "0";
            // lblOrphans
            this.lblOrphans.AutoSize = true;
            this.lblOrphans.Location = new System.Drawing.Point(24, 254);
            this.lblOrphans.Name = "lblOrphans";
            this.lblOrphans.Text = "Confirmed orphans";
            // lblOrphansValue
            this.lblOrphansValue.AutoSize = true;
            this.lblOrphansValue.Location = new System.Drawing.Point(360, 254);
            this.lblOrphansValue.Name = "lblOrphansValue";
            this.lblOrphansValue.Tag = "semibold";
            this.lblOrphansValue.Text = "0";
            // lblRemoved
            this.lblRemoved.AutoSize = true;
            this.lblRemoved.Location = new System.Drawing.Point(24, 278);
            this.lblRemoved.Name = "lblRemoved";
            this.lblRemoved.Text = "Orphans removed";
            // lblRemovedValue
            this.lblRemovedValue.AutoSize = true;
            this.lblRemovedValue.Location = new System.Drawing.Point(360, 278);
            this.lblRemovedValue.Name = "lblRemovedValue";
            this.lblRemovedValue.Tag = "semibold";
            this.lblRemovedValue.Text = "0";
            // btnClose
            this.btnClose.Location = new System.Drawing.Point(296, 322);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(120, 32);
            this.btnClose.Text = "Close";
            // Form
            this.ClientSize = new System.Drawing.Size(440, 374);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.lblSummary);
            this.Controls.Add(this.lblPeriod);
            this.Controls.Add(this.lblChecked);
            this.Controls.Add(this.lblCheckedValue);
            this.Controls.Add(this.lblRepaired);
            this.Controls.Add(this.lblRepairedValue);
            this.Controls.Add(this.lblCorrect);
            this.Controls.Add(this.lblCorrectValue);
            this.Controls.Add(this.lblUnable);
            this.Controls.Add(this.lblUnableValue);
            this.Controls.Add(this.lblSkipped);
            this.Controls.Add(this.lblSkippedValue);
            this.Controls.Add(this.lblOrphans);
            this.Controls.Add(this.lblOrphansValue);
            this.Controls.Add(this.lblRemoved);
            this.Controls.Add(this.lblRemovedValue);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.Name = "FuturesHistoryRepairResultDialog";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Futures history maintenance";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
