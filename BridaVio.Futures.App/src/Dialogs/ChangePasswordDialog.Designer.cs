#nullable disable

using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Dialogs;

partial class ChangePasswordDialog
{
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label lblTitle;
    private System.Windows.Forms.Label lblCurrent;
    private BridaVio.Futures.UI.Controls.TextField txtCurrent;
    private System.Windows.Forms.Label lblNew;
    private BridaVio.Futures.UI.Controls.TextField txtNew;
    private System.Windows.Forms.Label lblConfirm;
    private BridaVio.Futures.UI.Controls.TextField txtConfirm;
    private System.Windows.Forms.Label lblError;
    private BridaVio.Futures.UI.Controls.ThemedButton btnOk;
    private BridaVio.Futures.UI.Controls.ThemedButton btnCancel;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblTitle = new System.Windows.Forms.Label();
        lblCurrent = new System.Windows.Forms.Label();
        txtCurrent = new BridaVio.Futures.UI.Controls.TextField();
        lblNew = new System.Windows.Forms.Label();
        txtNew = new BridaVio.Futures.UI.Controls.TextField();
        lblConfirm = new System.Windows.Forms.Label();
        txtConfirm = new BridaVio.Futures.UI.Controls.TextField();
        lblError = new System.Windows.Forms.Label();
        btnOk = new BridaVio.Futures.UI.Controls.ThemedButton();
        btnCancel = new BridaVio.Futures.UI.Controls.ThemedButton();
        SuspendLayout();

        lblTitle.AutoSize = true; lblTitle.Location = new System.Drawing.Point(24, 20); lblTitle.Name = "lblTitle"; lblTitle.Size = new System.Drawing.Size(200, 20); lblTitle.TabIndex = 0; lblTitle.Tag = "title"; lblTitle.Text = "Change password";
        lblCurrent.AutoSize = true; lblCurrent.Location = new System.Drawing.Point(24, 56); lblCurrent.Name = "lblCurrent"; lblCurrent.Size = new System.Drawing.Size(100, 16); lblCurrent.TabIndex = 0; lblCurrent.Tag = "secondary"; lblCurrent.Text = "Current password";
        txtCurrent.Location = new System.Drawing.Point(24, 76); txtCurrent.Name = "txtCurrent"; txtCurrent.Password = true; txtCurrent.Size = new System.Drawing.Size(392, 30); txtCurrent.TabIndex = 0;
        lblNew.AutoSize = true; lblNew.Location = new System.Drawing.Point(24, 116); lblNew.Name = "lblNew"; lblNew.Size = new System.Drawing.Size(100, 16); lblNew.TabIndex = 0; lblNew.Tag = "secondary"; lblNew.Text = "New password";
        txtNew.Location = new System.Drawing.Point(24, 136); txtNew.Name = "txtNew"; txtNew.Password = true; txtNew.Size = new System.Drawing.Size(392, 30); txtNew.TabIndex = 0;
        lblConfirm.AutoSize = true; lblConfirm.Location = new System.Drawing.Point(24, 176); lblConfirm.Name = "lblConfirm"; lblConfirm.Size = new System.Drawing.Size(100, 16); lblConfirm.TabIndex = 0; lblConfirm.Tag = "secondary"; lblConfirm.Text = "Confirm new password";
        txtConfirm.Location = new System.Drawing.Point(24, 196); txtConfirm.Name = "txtConfirm"; txtConfirm.Password = true; txtConfirm.Size = new System.Drawing.Size(392, 30); txtConfirm.TabIndex = 0;
        lblError.AutoSize = true; lblError.Location = new System.Drawing.Point(24, 236); lblError.Name = "lblError"; lblError.Size = new System.Drawing.Size(0, 13); lblError.TabIndex = 0; lblError.Tag = "negative";
        btnOk.Location = new System.Drawing.Point(296, 264); btnOk.Name = "btnOk"; btnOk.Size = new System.Drawing.Size(120, 32); btnOk.TabIndex = 0; btnOk.Text = "Change password"; btnOk.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Primary;
        btnCancel.Location = new System.Drawing.Point(184, 264); btnCancel.Name = "btnCancel"; btnCancel.Size = new System.Drawing.Size(104, 32); btnCancel.TabIndex = 0; btnCancel.Text = "Cancel";

        ClientSize = new System.Drawing.Size(440, 316);
        Controls.Add(lblTitle); Controls.Add(lblCurrent); Controls.Add(lblNew); Controls.Add(lblConfirm);
        Controls.Add(txtCurrent); Controls.Add(txtNew); Controls.Add(txtConfirm); Controls.Add(lblError);
        Controls.Add(btnOk); Controls.Add(btnCancel);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Name = "ChangePasswordDialog"; ShowInTaskbar = false; StartPosition = System.Windows.Forms.FormStartPosition.CenterParent; Text = "Change password";
        ResumeLayout(false); PerformLayout();
    }
}
