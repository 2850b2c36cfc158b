/*
 * Shows a modal summary of a manual order and returns DialogResult.OK only after the real-funds
 * checkbox is ticked and the order button is clicked. The user's choices are read from r: side,
 * quantity, symbol, leverage, limit flag, take profit and stop loss. The computed amounts are read
 * from p: price, notional, margin, estimated liquidation and max loss. Cancel always closes with
 * DialogResult.Cancel.
 */
using System.ComponentModel;
using System.Windows.Forms;
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Dialogs
{
    /// <summary>
    /// High-risk confirmation gate. The OK button stays disabled until the explicit
    /// "I understand" checkbox is ticked, so an order is only placed after an
    /// acknowledged decision.
    /// </summary>
    public class ConfirmOrderDialog : Form
    {
        private IContainer components = null;

        private Label lblTitle;
        private Label lblBody;
        private Label lblLines;
        private Label lblMaxLoss;
        private CheckBox chkUnderstand;
        private ThemedButton btnOk;
        private ThemedButton btnCancel;

        public ConfirmOrderDialog(ManualOrderRequest r, OrderPreview p)
        {
            InitializeComponent();

            // The quantity is printed at full precision and labelled with the base asset of r.Symbol,
            // so 0.5 on ETHUSDT shows as 0.5 ETH.
            lblTitle.Text = "Open " + r.Side.ToString().ToUpperInvariant() + " " + r.Quantity.ToString("0.############") + " " + ClosePositionDialog.BaseAsset(r.Symbol) + "?";
            // The take-profit and stop-loss lines are appended only when set, so the block has six
            // to eight lines. A market order shows no price at all.
            lblLines.Text =
                "Symbol      " + r.Symbol + "\r\n" +
                "Type        " + (r.IsLimit ? "Limit @ " + Theme.Money(p.Price, false, 2) : "Market — fills at market") + "\r\n" +
                "Notional    " + Theme.Money(p.Notional, false, 2) + " USDT\r\n" +
                "Margin      " + Theme.Money(p.Margin, false, 2) + " USDT\r\n" +
                "Leverage    " + r.Leverage + "×\r\n" +
                "Liquidation ≈ " + Theme.Money(p.EstimatedLiquidation, false, 2) +
                (r.TakeProfit.HasValue ? "\r\nTake profit " + Theme.Money(r.TakeProfit.Value, false, 2) : "") +
                (r.StopLoss.HasValue ? "\r\nStop loss   " + Theme.Money(r.StopLoss.Value, false, 2) : "");
            // MaxLossAtStop only selects which case the wording names. The amount itself is taken
            // from p unchanged.
            lblMaxLoss.Text = "Max loss ≈ " + Theme.Money(p.MaxLoss, false, 2) + " USDT (" + (p.MaxLossAtStop ? "at stop loss" : "full margin at liquidation") + ")";

            // OK is enabled only while the box is ticked, and unticking turns it off again.
            chkUnderstand.CheckedChanged += (s, e) => btnOk.Enabled = chkUnderstand.Checked;
            btnOk.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            ThemeCascade.Apply(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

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
            lblTitle.Size = new System.Drawing.Size(200, 20);
            lblTitle.TabIndex = 0;
            lblTitle.Tag = "title";
            lblTitle.Text = "Confirm order";

            lblBody.Location = new System.Drawing.Point(24, 54);
            lblBody.Name = "lblBody";
            lblBody.Size = new System.Drawing.Size(432, 34);
            lblBody.TabIndex = 0;
            lblBody.Tag = "secondary";
            lblBody.Text = "This order uses real funds on Binance Futures.";

            lblLines.Location = new System.Drawing.Point(24, 92);
            lblLines.Name = "lblLines";
            lblLines.Size = new System.Drawing.Size(432, 120);
            lblLines.TabIndex = 0;
            lblLines.Tag = "mono-value";
            lblLines.Text = "";

            lblMaxLoss.AutoSize = true;
            lblMaxLoss.Location = new System.Drawing.Point(24, 218);
            lblMaxLoss.Name = "lblMaxLoss";
            lblMaxLoss.Size = new System.Drawing.Size(200, 16);
            lblMaxLoss.TabIndex = 0;
            lblMaxLoss.Tag = "negative-semibold";
            lblMaxLoss.Text = "";

            chkUnderstand.AutoSize = true;
            chkUnderstand.Location = new System.Drawing.Point(27, 248);
            chkUnderstand.Name = "chkUnderstand";
            chkUnderstand.Size = new System.Drawing.Size(300, 20);
            chkUnderstand.TabIndex = 0;
            chkUnderstand.Text = "I understand this order uses real funds";

            btnCancel.Location = new System.Drawing.Point(208, 288);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(104, 32);
            btnCancel.TabIndex = 0;
            btnCancel.Text = "Cancel";

            btnOk.Enabled = false; // gated on confirmation
            btnOk.Location = new System.Drawing.Point(320, 288);
            btnOk.Name = "btnOk";
            btnOk.Size = new System.Drawing.Size(136, 32);
            btnOk.TabIndex = 0;
            btnOk.Variant = ButtonVariant.Danger;
            btnOk.Text = "Place order";

            ClientSize = new System.Drawing.Size(480, 340);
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
            Name = "ConfirmOrderDialog";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Confirm order";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
