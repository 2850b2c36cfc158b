#nullable disable

using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Dialogs;

partial class ClosePositionDialog
{
    /// <summary>Required designer variable.</summary>
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.Label lblTitle;
    private System.Windows.Forms.Label lblBody;
    private System.Windows.Forms.Label lblLines;
    private System.Windows.Forms.Label lblMaxLoss;
    private System.Windows.Forms.CheckBox chkUnderstand;
    private BridaVio.Futures.UI.Controls.ThemedButton btnOk;
    private BridaVio.Futures.UI.Controls.ThemedButton btnCancel;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.lblTitle = new System.Windows.Forms.Label();
        this.lblBody = new System.Windows.Forms.Label();
        this.lblLines = new System.Windows.Forms.Label();
        this.lblMaxLoss = new System.Windows.Forms.Label();
        this.chkUnderstand = new System.Windows.Forms.CheckBox();
        this.btnOk = new BridaVio.Futures.UI.Controls.ThemedButton();
        this.btnCancel = new BridaVio.Futures.UI.Controls.ThemedButton();
        this.SuspendLayout();

        // lblTitle
        this.lblTitle.AutoSize = true;
        this.lblTitle.Location = new System.Drawing.Point(24, 20);
        this.lblTitle.Name = "lblTitle";
        this.lblTitle.Size = new System.Drawing.Size(200, 20);
        this.lblTitle.TabIndex = 0;
        this.lblTitle.Tag = "title";
        this.lblTitle.Text = "Close position?";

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
        this.btnOk.Text = "Close position";
        this.btnOk.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Danger;

        // btnCancel
        this.btnCancel.Location = new System.Drawing.Point(208, 288);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(104, 32);
        this.btnCancel.TabIndex = 0;
        this.btnCancel.Text = "Cancel";

        // form
        this.ClientSize = new System.Drawing.Size(480, 340);
        this.Controls.Add(this.lblTitle);
        this.Controls.Add(this.lblBody);
        this.Controls.Add(this.lblLines);
        this.Controls.Add(this.lblMaxLoss);
        this.Controls.Add(this.chkUnderstand);
        this.Controls.Add(this.btnOk);
        this.Controls.Add(this.btnCancel);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "ClosePositionDialog";
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Close position?";
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
