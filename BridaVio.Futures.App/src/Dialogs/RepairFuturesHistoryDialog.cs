/*
 * A modal form shows the end of a UTC time span and lets the user pick a day count between 1 and
 * 365, prefilled from that span; OK and Cancel set DialogResult and close.
 */
using System;
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Dialogs
{
    /// <summary>Asks how many days back the futures history repair reaches; the caller reads SelectedDays after OK.</summary>
    public class RepairFuturesHistoryDialog : Form
    {
        public int SelectedDays => numDays.Value;

        public RepairFuturesHistoryDialog(DateTime fromUtc, DateTime toUtc)
        {
            InitializeComponent();
            // Rounds the span to whole days and floors it at 1, so 36 hours (1.5 days) gives 2 and
            // an empty or reversed span gives 1.
            numDays.Value = Math.Max(1, (int)Math.Round((toUtc - fromUtc).TotalDays));
            lblBody.Text = "Repairs closed futures trades from Binance fills up to " + toUtc.ToString("yyyy-MM-dd HH:mm") + " UTC, over the days chosen below.";
            btnOk.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            ThemeCascade.Apply(this);
        }
        private void InitializeComponent()
        {
            this.lblTitle = new Label(); this.lblBody = new Label(); this.numDays = new NumericField(); this.btnOk = new ThemedButton(); this.btnCancel = new ThemedButton();
            this.SuspendLayout();
            this.lblTitle.AutoSize = true; this.lblTitle.Location = new System.Drawing.Point(24, 20); this.lblTitle.Name = "lblTitle"; this.lblTitle.Tag = "title"; this.lblTitle.Text = "Repair futures history";
            this.lblBody.Location = new System.Drawing.Point(24, 56); this.lblBody.Name = "lblBody"; this.lblBody.Size = new System.Drawing.Size(412, 40); this.lblBody.Tag = "secondary";
            this.numDays.Location = new System.Drawing.Point(24, 104); this.numDays.Name = "numDays"; this.numDays.Size = new System.Drawing.Size(160, 32); this.numDays.Minimum = 1; this.numDays.Maximum = 365; this.numDays.Step = 1; this.numDays.Suffix = " days";
            this.btnCancel.Location = new System.Drawing.Point(204, 152); this.btnCancel.Name = "btnCancel"; this.btnCancel.Size = new System.Drawing.Size(104, 32); this.btnCancel.Text = "Cancel";
            this.btnOk.Location = new System.Drawing.Point(316, 152); this.btnOk.Name = "btnOk"; this.btnOk.Size = new System.Drawing.Size(120, 32); this.btnOk.Text = "Repair"; this.btnOk.Variant = ButtonVariant.Primary;
            this.ClientSize = new System.Drawing.Size(460, 204); this.Controls.AddRange(new Control[] { this.lblTitle, this.lblBody, this.numDays, this.btnCancel, this.btnOk });
            this.FormBorderStyle = FormBorderStyle.FixedDialog; this.MaximizeBox = false; this.MinimizeBox = false; this.Name = "RepairFuturesHistoryDialog"; this.ShowInTaskbar = false; this.StartPosition = FormStartPosition.CenterParent; this.Text = "Repair futures history";
            this.ResumeLayout(false); this.PerformLayout();
        }
        private Label lblTitle; private Label lblBody; private NumericField numDays; private ThemedButton btnOk; private ThemedButton btnCancel;
    }
}
