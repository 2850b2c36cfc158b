/*
 * A modal confirmation prints the given open positions one per line under a text that says whether
 * any exist, and only the Stop engine button returns OK.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Dialogs
{
    /// <summary>Confirms stopping the scheduler; lists the open positions, which stay open on Binance. OK means stop.</summary>
    public class StopEngineDialog : Form
    {
        public StopEngineDialog(IReadOnlyList<FuturesPosition> open)
        {
            InitializeComponent();
            // A null list counts as empty, so both give the no-positions text and a blank lines
            // label.
            int n = open == null ? 0 : open.Count;
            lblBody.Text = "The scheduler stops: no new analysis cycles and no new orders until it is started again.\r\n" +
                (n == 0 ? "There are no open positions." : n + " open position(s) stay open on Binance with their TP/SL orders:");
            // Pads the symbol to 10 and the upper-cased side to 5 characters so the columns line
            // up in the mono-value label, with quantity at three decimals and entry price at two;
            // a quantity of 0.0156 shows as 0.016.
            lblLines.Text = n == 0 ? string.Empty : string.Join("\r\n", open.Select(p => $"{p.Symbol,-10} {p.Side.ToString().ToUpperInvariant(),-5} {p.Quantity:0.000}  entry {p.EntryPrice:0.00}"));
            btnOk.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            ThemeCascade.Apply(this);
        }
        private void InitializeComponent()
        {
            this.lblTitle = new Label(); this.lblBody = new Label(); this.lblLines = new Label(); this.btnOk = new ThemedButton(); this.btnCancel = new ThemedButton();
            this.SuspendLayout();
            this.lblTitle.AutoSize = true; this.lblTitle.Location = new System.Drawing.Point(24, 20); this.lblTitle.Name = "lblTitle"; this.lblTitle.Tag = "title"; this.lblTitle.Text = "Stop the engine?";
            this.lblBody.Location = new System.Drawing.Point(24, 56); this.lblBody.Name = "lblBody"; this.lblBody.Size = new System.Drawing.Size(452, 48); this.lblBody.Tag = "secondary";
            this.lblLines.Location = new System.Drawing.Point(24, 108); this.lblLines.Name = "lblLines"; this.lblLines.Size = new System.Drawing.Size(452, 120); this.lblLines.Tag = "mono-value";
            this.btnCancel.Location = new System.Drawing.Point(244, 244); this.btnCancel.Name = "btnCancel"; this.btnCancel.Size = new System.Drawing.Size(104, 32); this.btnCancel.Text = "Cancel";
            this.btnOk.Location = new System.Drawing.Point(356, 244); this.btnOk.Name = "btnOk"; this.btnOk.Size = new System.Drawing.Size(120, 32); this.btnOk.Text = "Stop engine"; this.btnOk.Variant = ButtonVariant.Primary;
            this.ClientSize = new System.Drawing.Size(500, 296); this.Controls.AddRange(new Control[] { this.lblTitle, this.lblBody, this.lblLines, this.btnCancel, this.btnOk });
            this.FormBorderStyle = FormBorderStyle.FixedDialog; this.MaximizeBox = false; this.MinimizeBox = false; this.Name = "StopEngineDialog"; this.ShowInTaskbar = false; this.StartPosition = FormStartPosition.CenterParent; this.Text = "Stop engine";
            this.ResumeLayout(false); this.PerformLayout();
        }
        private Label lblTitle; private Label lblBody; private Label lblLines; private ThemedButton btnOk; private ThemedButton btnCancel;
    }
}
