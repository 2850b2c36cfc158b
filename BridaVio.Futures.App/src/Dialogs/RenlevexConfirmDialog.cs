/*
 * Provides a reusable themed yes/cancel prompt. The static Show builds the dialog, shows it
 * modally over the owner, disposes it and returns its result. The Confirm button yields Yes.
 * Cancel, Escape or closing the window yields Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BridaVio.Futures.UI.Theme;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Dialogs
{
    /// <summary>Themed confirmation dialog with an optional warning line. Returns Yes when confirmed, Cancel otherwise.</summary>
    public class RenlevexConfirmDialog : Form
    {
        public RenlevexConfirmDialog(string title, string message, string confirmText = "Confirm", string cancelText = "Cancel", string warningText = null)
        {
            InitializeComponent();
            // Only null falls back to "Confirmation"; an empty title stays empty.
            this.Text = title ?? "Confirmation";
            lblTitle.Text = title ?? "Confirmation";
            lblBody.Text = message ?? string.Empty;
            lblWarning.Text = warningText ?? string.Empty;
            // A null or whitespace warning leaves the red line hidden.
            lblWarning.Visible = !string.IsNullOrWhiteSpace(warningText);
            // Unlike the title, button texts fall back to defaults when blank, not only when null.
            btnConfirm.Text = string.IsNullOrWhiteSpace(confirmText) ? "Confirm" : confirmText;
            btnCancel.Text = string.IsNullOrWhiteSpace(cancelText) ? "Cancel" : cancelText;
            btnConfirm.Click += BtnConfirm_Click;
            btnCancel.Click += BtnCancel_Click;
            // KeyPreview lets the form see Escape even when a button has focus.
            KeyPreview = true;
            KeyDown += RenlevexConfirmDialog_KeyDown;
            DialogResult = DialogResult.Cancel;
            ThemeCascade.Apply(this);
        }
        private void BtnConfirm_Click(object sender, EventArgs e) { DialogResult = DialogResult.Yes; Close(); }
        private void BtnCancel_Click(object sender, EventArgs e) { DialogResult = DialogResult.Cancel; Close(); }
        /// <summary>
        /// SuppressKeyPress keeps the Escape key from also reaching the focused control.
        /// </summary>
        private void RenlevexConfirmDialog_KeyDown(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; e.Handled = true; e.SuppressKeyPress = true; Close(); } }
        public static DialogResult Show(IWin32Window owner, string title, string message, string confirmText = "Confirm", string cancelText = "Cancel", string warningText = null)
        { using (var d = new RenlevexConfirmDialog(title, message, confirmText, cancelText, warningText)) return d.ShowDialog(owner); }
        private void InitializeComponent()
        {
            this.lblTitle = new Label(); this.lblBody = new Label(); this.lblWarning = new Label(); this.btnConfirm = new ThemedButton(); this.btnCancel = new ThemedButton();
            this.SuspendLayout();
            this.lblTitle.AutoSize = true; this.lblTitle.Location = new System.Drawing.Point(24, 20); this.lblTitle.Name = "lblTitle"; this.lblTitle.Size = new System.Drawing.Size(200, 20); this.lblTitle.TabIndex = 0; this.lblTitle.Tag = "title"; this.lblTitle.Text = "Confirmation";
            this.lblBody.Location = new System.Drawing.Point(24, 58); this.lblBody.Name = "lblBody"; this.lblBody.Size = new System.Drawing.Size(532, 190); this.lblBody.TabIndex = 1; this.lblBody.Tag = "secondary"; this.lblBody.Text = "";
            this.lblWarning.Location = new System.Drawing.Point(24, 256); this.lblWarning.Name = "lblWarning"; this.lblWarning.Size = new System.Drawing.Size(532, 42); this.lblWarning.TabIndex = 2; this.lblWarning.Tag = "negative-semibold"; this.lblWarning.Text = ""; this.lblWarning.Visible = false;
            this.btnCancel.Location = new System.Drawing.Point(324, 318); this.btnCancel.Name = "btnCancel"; this.btnCancel.Size = new System.Drawing.Size(104, 32); this.btnCancel.TabIndex = 3; this.btnCancel.Text = "Cancel";
            this.btnConfirm.Location = new System.Drawing.Point(436, 318); this.btnConfirm.Name = "btnConfirm"; this.btnConfirm.Size = new System.Drawing.Size(120, 32); this.btnConfirm.TabIndex = 4; this.btnConfirm.Text = "Confirm"; this.btnConfirm.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Primary;
            this.ClientSize = new System.Drawing.Size(580, 372); this.Controls.Add(this.lblTitle); this.Controls.Add(this.lblBody); this.Controls.Add(this.lblWarning); this.Controls.Add(this.btnCancel); this.Controls.Add(this.btnConfirm);
            this.FormBorderStyle = FormBorderStyle.FixedDialog; this.MaximizeBox = false; this.MinimizeBox = false; this.Name = "RenlevexConfirmDialog"; this.ShowInTaskbar = false; this.StartPosition = FormStartPosition.CenterParent; this.Text = "Confirmation";
            this.ResumeLayout(false); this.PerformLayout();
        }
        private Label lblTitle; private Label lblBody; private Label lblWarning; private ThemedButton btnConfirm; private ThemedButton btnCancel;
    }
}
