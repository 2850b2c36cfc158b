/*
 * Shows a fixed-size confirmation form that summarises a customer's performance-accounting setup
 * before activation: initial balance, an opening high-water mark equal to that balance, the fee
 * percentage and a worked fee example. The constructor builds the controls, fills the summary text
 * and wires the buttons. Activate returns OK and stays disabled until the acknowledgement box is
 * ticked. Cancel returns Cancel.
 */
using System.Drawing;
using System.Windows.Forms;
using BridaVio.Futures.UI.Theme;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Dialogs
{
    public class ConfirmPerformanceAccountingDialog : Form
    {
        public ConfirmPerformanceAccountingDialog(string customerName, decimal initialBalance, decimal performanceFeePercent)
        {
            InitializeComponent();
            // The fee example is computed on a fixed 1,000 USDT gain above the high-water mark,
            // e.g. a 20% fee gives 1000 × 20 / 100 = 200.
            var sampleFee = (1000m * performanceFeePercent) / 100m;
            lblTitle.Text = "Activate Performance Accounting?";
            lblLines.Text =
                "Customer        " + (string.IsNullOrWhiteSpace(customerName) ? "—" : customerName) + "\r\n" +
                "Initial balance " + Theme.Money(initialBalance, false, 2) + " USDT\r\n" +
                "Opening HWM     " + Theme.Money(initialBalance, false, 2) + " USDT\r\n" +
                "Performance fee " + performanceFeePercent.ToString("0.##") + "%\r\n" +
                "Fee example     " + Theme.Money(sampleFee, false, 2) + " USDT on +1,000 USDT above HWM";
            lblMaxLoss.Text = "The initial balance, performance start date and opening high-water mark are \r\nlocked after activation.\r\n";
            chkUnderstand.Text = "I understand performance accounting starts from this point";
            // The box toggles the button both ways, so unticking it disables Activate again.
            chkUnderstand.CheckedChanged += (s, e) => btnOk.Enabled = chkUnderstand.Checked;
            btnOk.Text = "Activate";
            // The button starts disabled, so OK can only be returned after the user ticks the box.
            btnOk.Enabled = false;
            btnOk.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            ThemeCascade.Apply(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Designer
        private System.ComponentModel.IContainer components = null;
        private Label lblTitle;
        private Label lblBody;
        private Label lblLines;
        private Label lblMaxLoss;
        private CheckBox chkUnderstand;
        private ThemedButton btnOk;
        private ThemedButton btnCancel;

        /// <summary>
        /// Lays out the controls. The constructor then replaces the text of lblTitle, lblLines,
        /// lblMaxLoss, chkUnderstand and btnOk.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new Label();
            this.lblBody = new Label();
            this.lblLines = new Label();
            this.lblMaxLoss = new Label();
            this.chkUnderstand = new CheckBox();
            this.btnOk = new ThemedButton();
            this.btnCancel = new ThemedButton();
            this.SuspendLayout();
            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 20);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(200, 20);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Confirm order";
            // lblBody
            this.lblBody.Location = new System.Drawing.Point(24, 54);
            this.lblBody.Name = "lblBody";
            this.lblBody.Size = new System.Drawing.Size(432, 34);
            this.lblBody.TabIndex = 0;
            this.lblBody.Tag = "secondary";
            this.lblBody.Text = "This order uses real funds on Binance Futures.";
            // lblLines
            this.lblLines.Location = new System.Drawing.Point(24, 92);
            this.lblLines.Name = "lblLines";
            this.lblLines.Size = new System.Drawing.Size(432, 120);
            this.lblLines.TabIndex = 0;
            this.lblLines.Tag = "mono-value";
            this.lblLines.Text = "";
            // lblMaxLoss
            this.lblMaxLoss.AutoSize = true;
            this.lblMaxLoss.Location = new System.Drawing.Point(24, 218);
            this.lblMaxLoss.Name = "lblMaxLoss";
            this.lblMaxLoss.Size = new System.Drawing.Size(200, 16);
            this.lblMaxLoss.TabIndex = 0;
            this.lblMaxLoss.Tag = "negative-semibold";
            this.lblMaxLoss.Text = "";
            // chkUnderstand
            this.chkUnderstand.AutoSize = true;
            this.chkUnderstand.Location = new System.Drawing.Point(27, 248);
            this.chkUnderstand.Name = "chkUnderstand";
            this.chkUnderstand.Size = new System.Drawing.Size(300, 20);
            this.chkUnderstand.TabIndex = 0;
            this.chkUnderstand.Text = "I understand this order uses real funds";
            // btnOk
            this.btnOk.Enabled = false;
            this.btnOk.Location = new System.Drawing.Point(320, 288);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(136, 32);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "Place order";
            this.btnOk.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Primary;
            // btnCancel
            this.btnCancel.Location = new System.Drawing.Point(208, 288);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(104, 32);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            // ConfirmOrderDialog
            this.ClientSize = new System.Drawing.Size(480, 340);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.lblBody);
            this.Controls.Add(this.lblLines);
            this.Controls.Add(this.lblMaxLoss);
            this.Controls.Add(this.chkUnderstand);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfirmOrderDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Confirm order";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
