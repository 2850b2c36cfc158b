#nullable disable

using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Dialogs;

partial class AutoExecuteConfirmDialog
{
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label lblTitle;
    private System.Windows.Forms.Label lblBody;
    private System.Windows.Forms.CheckBox chkUnderstand;
    private BridaVio.Futures.UI.Controls.ThemedButton btnTurnOn;
    private BridaVio.Futures.UI.Controls.ThemedButton btnCancel;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblTitle = new System.Windows.Forms.Label();
        lblBody = new System.Windows.Forms.Label();
        chkUnderstand = new System.Windows.Forms.CheckBox();
        btnTurnOn = new BridaVio.Futures.UI.Controls.ThemedButton();
        btnCancel = new BridaVio.Futures.UI.Controls.ThemedButton();
        SuspendLayout();

        lblTitle.AutoSize = true; lblTitle.Location = new System.Drawing.Point(24, 20); lblTitle.Name = "lblTitle"; lblTitle.Tag = "title"; lblTitle.Text = "Turn on Auto Execute?";
        lblBody.Location = new System.Drawing.Point(24, 56); lblBody.Name = "lblBody"; lblBody.Size = new System.Drawing.Size(392, 40); lblBody.Tag = "secondary"; lblBody.Text = "Approved signals may create real Binance Futures positions.";
        chkUnderstand.AutoSize = true; chkUnderstand.Location = new System.Drawing.Point(27, 104); chkUnderstand.Name = "chkUnderstand"; chkUnderstand.Text = "I understand orders will use real funds";
        btnTurnOn.Enabled = false; btnTurnOn.Location = new System.Drawing.Point(296, 148); btnTurnOn.Name = "btnTurnOn"; btnTurnOn.Size = new System.Drawing.Size(120, 32); btnTurnOn.Text = "Turn on"; btnTurnOn.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Danger;
        btnCancel.Location = new System.Drawing.Point(184, 148); btnCancel.Name = "btnCancel"; btnCancel.Size = new System.Drawing.Size(104, 32); btnCancel.Text = "Cancel";

        ClientSize = new System.Drawing.Size(440, 200);
        Controls.Add(lblTitle); Controls.Add(lblBody); Controls.Add(chkUnderstand); Controls.Add(btnTurnOn); Controls.Add(btnCancel);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        Name = "AutoExecuteConfirmDialog"; StartPosition = System.Windows.Forms.FormStartPosition.CenterParent; Text = "Auto Execute";
        ResumeLayout(false); PerformLayout();
    }
}
