/*
 * Shows a modal consent form that checks the high-water-mark accounting inputs, writes them as
 * aligned text lines, and returns DialogResult.OK only after the acknowledgement box is ticked and
 * Activate is clicked. The constructor must call InitializeComponent first, because every label
 * and button it fills or wires is created there. The checkbox handler and the Activate click
 * handler both read the same checkbox, so the button state and the click guard always agree.
 * Invalid arguments throw before any handler is attached, and Cancel always closes with
 * DialogResult.Cancel.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Dialogs
{
    /// <summary>
    /// High-risk consent gate. The OK button is disabled until the user ticks the explicit
    /// acknowledgement checkbox, revealing the financial consequences before activation.
    /// </summary>
    public class ConfirmPerformanceAccountingDialog : Form
    {
        private IContainer components = null;

        private Label lblTitle;
        private Label lblBody;
        private Label lblLines;
        private Label lblMaxLoss;
        private CheckBox chkUnderstand;
        private ThemedButton btnOk;
        private ThemedButton btnCancel;

        public ConfirmPerformanceAccountingDialog(
            string customerName,
            decimal initialBalance,
            decimal openingHighWaterMark,
            decimal performanceFeePercent,
            string agreementId,
            string agreementVersion)
        {
            InitializeComponent();

            // Zero or negative amounts are rejected, while a fee of exactly 0 or exactly 100
            // percent passes the range check.
            if (initialBalance <= 0m)
                throw new ArgumentOutOfRangeException(nameof(initialBalance));
            if (openingHighWaterMark <= 0m)
                throw new ArgumentOutOfRangeException(nameof(openingHighWaterMark));
            if (performanceFeePercent < 0m || performanceFeePercent > 100m)
                throw new ArgumentOutOfRangeException(nameof(performanceFeePercent));
            // Whitespace-only IDs and versions count as missing. customerName has no such check
            // and falls back to a dash when shown.
            if (string.IsNullOrWhiteSpace(agreementId))
                throw new ArgumentException("HWM agreement ID is required.", nameof(agreementId));
            if (string.IsNullOrWhiteSpace(agreementVersion))
                throw new ArgumentException("HWM agreement version is required.", nameof(agreementVersion));

            // This is the fee owed on a 1,000 USDT gain above the mark. For a 20 percent fee, 1000
            // × 20 / 100 = 200, which appears on the fee example line.
            decimal perThousand = 1000m * performanceFeePercent / 100m;

            lblTitle.Text = "Activate Performance Accounting?";
            lblBody.Text =
                "Confirm the signed HWM agreement and the accounting values below.";

            // The captions are padded with spaces so the values form a column, which only lines up
            // in a fixed-width font. The "0.##" format prints 20 as 20 and 12.5 as 12.5.
            lblLines.Text =
                "Customer         " + (string.IsNullOrWhiteSpace(customerName) ? "—" : customerName.Trim()) + "\r\n" +
                "Binance balance  " + Theme.Money(initialBalance, false, 2) + " USDT\r\n" +
                "Opening HWM      " + Theme.Money(openingHighWaterMark, false, 2) + " USDT\r\n" +
                "Performance fee  " + performanceFeePercent.ToString("0.##") + "%\r\n" +
                "Agreement ID     " + agreementId + "\r\n" +
                "Agreement ver.   " + agreementVersion + "\r\n" +
                "Fee example      " + Theme.Money(perThousand, false, 2) +
                   " USDT per +1,000 USDT above HWM";

            lblMaxLoss.Text =
                "The opening HWM comes from your signed agreement.\r\n" +
                "The balance and activation date are recorded separately.";

            chkUnderstand.Text =
                "I confirm these accounting values and the referenced HWM agreement.";
            // The box starts unticked, so every opening of the dialog needs a fresh, explicit
            // tick.
            chkUnderstand.Checked = false;

            chkUnderstand.CheckedChanged += (s, e) =>
            {
                btnOk.Enabled = chkUnderstand.Checked;
            };

            btnOk.Text = "Activate";
            btnOk.Enabled = false;
            btnOk.Click += (s, e) =>
            {
                // This second guard means a click does nothing without the tick, even if the
                // button was enabled some other way.
                if (!chkUnderstand.Checked) return;
                DialogResult = DialogResult.OK;
                Close();
            };
            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            // Theming runs last, after all texts and handlers are in place.
            ThemeCascade.Apply(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the controls at fixed pixel positions. Activate is disabled here as well, so it
        /// is off before the constructor wires the checkbox.
        /// </summary>
        private void InitializeComponent()
        {
            lblTitle = new Label();
            lblBody = new Label();
            lblLines = new Label();
            lblMaxLoss = new Label();
            chkUnderstand = new CheckBox();
            btnOk = new ThemedButton();
            btnCancel = new ThemedButton();

            SuspendLayout();

            lblTitle.AutoSize = true;
            lblTitle.Location = new System.Drawing.Point(24, 20);
            lblTitle.Name = "lblTitle";
            lblTitle.TabIndex = 0;
            lblTitle.Tag = "title";
            lblTitle.Text = "Activate Performance Accounting?";

            lblBody.Location = new System.Drawing.Point(24, 54);
            lblBody.Name = "lblBody";
            lblBody.Size = new System.Drawing.Size(512, 38);
            lblBody.TabIndex = 1;
            lblBody.Tag = "secondary";

            lblLines.Location = new System.Drawing.Point(24, 102);
            lblLines.Name = "lblLines";
            lblLines.Size = new System.Drawing.Size(512, 180);
            lblLines.TabIndex = 2;
            lblLines.Tag = "mono-value";
            lblLines.AutoSize = false;

            lblMaxLoss.Location = new System.Drawing.Point(24, 292);
            lblMaxLoss.Name = "lblMaxLoss";
            lblMaxLoss.Size = new System.Drawing.Size(512, 46);
            lblMaxLoss.TabIndex = 3;
            lblMaxLoss.Tag = "negative-semibold";
            lblMaxLoss.AutoSize = false;

            chkUnderstand.Location = new System.Drawing.Point(27, 348);
            chkUnderstand.Name = "chkUnderstand";
            chkUnderstand.Size = new System.Drawing.Size(509, 44);
            chkUnderstand.TabIndex = 4;
            chkUnderstand.AutoSize = false;
            chkUnderstand.UseVisualStyleBackColor = true;

            btnOk.Enabled = false;
            btnOk.Location = new System.Drawing.Point(400, 410);
            btnOk.Name = "btnOk";
            btnOk.Size = new System.Drawing.Size(136, 36);
            btnOk.TabIndex = 5;
            btnOk.Text = "Activate";
            btnOk.Variant = ButtonVariant.Primary;

            btnCancel.Location = new System.Drawing.Point(288, 410);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(104, 36);
            btnCancel.TabIndex = 6;
            btnCancel.Text = "Cancel";

            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(560, 470);
            Controls.Add(lblTitle);
            Controls.Add(lblBody);
            Controls.Add(lblLines);
            Controls.Add(lblMaxLoss);
            Controls.Add(chkUnderstand);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ConfirmPerformanceAccountingDialog";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Confirm HWM Performance Accounting";

            ResumeLayout(false);
            PerformLayout();
        }
    }
}
