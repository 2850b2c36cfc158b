using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Dialogs;

partial class CompliancePairingDialog
{
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.Label lblTitle;
    private System.Windows.Forms.Label lblDescription;
    private System.Windows.Forms.Label lblLicenseId;
    private System.Windows.Forms.Label lblPairingCode;
    private System.Windows.Forms.TextBox txtPairingCode;
    private System.Windows.Forms.Label lblError;
    private BridaVio.Futures.UI.Controls.ThemedButton btnCancel;
    private BridaVio.Futures.UI.Controls.ThemedButton btnOk;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.lblTitle = new System.Windows.Forms.Label();
        this.lblDescription = new System.Windows.Forms.Label();
        this.lblLicenseId = new System.Windows.Forms.Label();
        this.lblPairingCode = new System.Windows.Forms.Label();
        this.txtPairingCode = new System.Windows.Forms.TextBox();
        this.lblError = new System.Windows.Forms.Label();
        this.btnCancel = new BridaVio.Futures.UI.Controls.ThemedButton();
        this.btnOk = new BridaVio.Futures.UI.Controls.ThemedButton();
        // 
        // AutoScaleMode
        // 
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(560, 330);
        this.ControlBox = false;
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "CompliancePairingDialog";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "BridaVio - Compliance";
        this.ShowInTaskbar = false;
        // 
        // lblTitle
        // 
        this.lblTitle.AutoSize = true;
        this.lblTitle.Location = new System.Drawing.Point(24, 22);
        this.lblTitle.Name = "lblTitle";
        this.lblTitle.Tag = "title";
        this.lblTitle.Text = "RENLEVEX Compliance Verification";
        // 
        // lblDescription
        // 
        this.lblDescription.Location = new System.Drawing.Point(24, 55);
        this.lblDescription.Name = "lblDescription";
        this.lblDescription.Size = new System.Drawing.Size(510, 60);
        this.lblDescription.Tag = "secondary";
        this.lblDescription.Text = "This installation requires a one-time compliance connection. Contact your RENLEVEX administrator to obtain a pairing code for your license.";
        // 
        // lblLicenseId
        // 
        this.lblLicenseId.Location = new System.Drawing.Point(24, 124);
        this.lblLicenseId.Name = "lblLicenseId";
        this.lblLicenseId.Size = new System.Drawing.Size(510, 24);
        this.lblLicenseId.Tag = "secondary";
        this.lblLicenseId.Text = "License ID:";
        // 
        // lblPairingCode
        // 
        this.lblPairingCode.AutoSize = true;
        this.lblPairingCode.Location = new System.Drawing.Point(24, 158);
        this.lblPairingCode.Name = "lblPairingCode";
        this.lblPairingCode.Tag = "secondary";
        this.lblPairingCode.Text = "Pairing Code";
        // 
        // txtPairingCode
        // 
        this.txtPairingCode.Location = new System.Drawing.Point(24, 181);
        this.txtPairingCode.Name = "txtPairingCode";
        this.txtPairingCode.Size = new System.Drawing.Size(510, 26);
        this.txtPairingCode.TabIndex = 0;
        this.txtPairingCode.MaxLength = 128;  // Allows pasting larger codes
        this.txtPairingCode.CharacterCasing = System.Windows.Forms.CharacterCasing.Normal;
        // 
        // lblError
        // 
        this.lblError.Location = new System.Drawing.Point(24, 216);
        this.lblError.Name = "lblError";
        this.lblError.Size = new System.Drawing.Size(510, 42);
        this.lblError.Text = "";
        // 
        // btnCancel
        // 
        this.btnCancel.Location = new System.Drawing.Point(310, 274);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(105, 32);
        this.btnCancel.TabIndex = 1;
        this.btnCancel.Text = "Cancel";
        this.btnCancel.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Secondary;
        // 
        // btnOk
        // 
        this.btnOk.Location = new System.Drawing.Point(429, 274);
        this.btnOk.Name = "btnOk";
        this.btnOk.Size = new System.Drawing.Size(105, 32);
        this.btnOk.TabIndex = 2;
        this.btnOk.Text = "Pair & Continue";
        this.btnOk.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Primary;
        // 
        // Add controls
        // 
        this.Controls.Add(this.lblTitle);
        this.Controls.Add(this.lblDescription);
        this.Controls.Add(this.lblLicenseId);
        this.Controls.Add(this.lblPairingCode);
        this.Controls.Add(this.txtPairingCode);
        this.Controls.Add(this.lblError);
        this.Controls.Add(this.btnCancel);
        this.Controls.Add(this.btnOk);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
