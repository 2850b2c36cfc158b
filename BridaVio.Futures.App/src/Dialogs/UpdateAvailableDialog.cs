/*
 * A modal notice shows the running and the available version strings. Download sets
 * DownloadRequested and returns OK, while Later returns Cancel and leaves the flag false.
 */
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Dialogs
{
    /// <summary>Tells that a newer version is available; OK with DownloadRequested means the user wants it installed.</summary>
    public class UpdateAvailableDialog : Form
    {
        /// <summary>
        /// Starts false and only the Download button sets it, so closing the window any other way
        /// leaves it false.
        /// </summary>
        public bool DownloadRequested { get; private set; }

        public UpdateAvailableDialog(string current, string available)
        {
            InitializeComponent();
            lblBody.Text = "Version " + available + " is available. You are running version " + current + ".";
            btnOk.Click += (_, _) => { DownloadRequested = true; DialogResult = DialogResult.OK; Close(); };
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            ThemeCascade.Apply(this);
        }
        private void InitializeComponent()
        {
            this.lblTitle = new Label(); this.lblBody = new Label(); this.btnOk = new ThemedButton(); this.btnCancel = new ThemedButton();
            this.SuspendLayout();
            this.lblTitle.AutoSize = true; this.lblTitle.Location = new System.Drawing.Point(24, 20); this.lblTitle.Name = "lblTitle"; this.lblTitle.Tag = "title"; this.lblTitle.Text = "Update available";
            this.lblBody.Location = new System.Drawing.Point(24, 56); this.lblBody.Name = "lblBody"; this.lblBody.Size = new System.Drawing.Size(412, 48); this.lblBody.Tag = "secondary";
            this.btnCancel.Location = new System.Drawing.Point(204, 116); this.btnCancel.Name = "btnCancel"; this.btnCancel.Size = new System.Drawing.Size(104, 32); this.btnCancel.Text = "Later";
            this.btnOk.Location = new System.Drawing.Point(316, 116); this.btnOk.Name = "btnOk"; this.btnOk.Size = new System.Drawing.Size(120, 32); this.btnOk.Text = "Download"; this.btnOk.Variant = ButtonVariant.Primary;
            this.ClientSize = new System.Drawing.Size(460, 168); this.Controls.AddRange(new Control[] { this.lblTitle, this.lblBody, this.btnCancel, this.btnOk });
            this.FormBorderStyle = FormBorderStyle.FixedDialog; this.MaximizeBox = false; this.MinimizeBox = false; this.Name = "UpdateAvailableDialog"; this.ShowInTaskbar = false; this.StartPosition = FormStartPosition.CenterParent; this.Text = "Update available";
            this.ResumeLayout(false); this.PerformLayout();
        }
        private Label lblTitle; private Label lblBody; private ThemedButton btnOk; private ThemedButton btnCancel;
    }
}
