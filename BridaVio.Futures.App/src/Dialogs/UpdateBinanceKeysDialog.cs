/*
 * A modal form collects a Binance API key and a masked secret key in monospaced fields. Both
 * buttons set DialogResult and close, and the theme is applied once every control exists.
 */
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Dialogs
{
    /// <summary>Asks for new Binance API and secret keys; the caller reads ApiKey and SecretKey after OK.</summary>
    public class UpdateBinanceKeysDialog : Form
    {
        /// <summary>
        /// Both keys are trimmed on every read, so whitespace around a pasted key is dropped before
        /// the caller sees it.
        /// </summary>
        public string ApiKey => txtApiKey.Text.Trim();
        public string SecretKey => txtSecretKey.Text.Trim();

        public UpdateBinanceKeysDialog()
        {
            InitializeComponent();
            btnOk.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            ThemeCascade.Apply(this);
        }
        private void InitializeComponent()
        {
            this.lblTitle = new Label(); this.txtApiKey = new TextField(); this.txtSecretKey = new TextField(); this.btnOk = new ThemedButton(); this.btnCancel = new ThemedButton();
            this.SuspendLayout();
            this.lblTitle.AutoSize = true; this.lblTitle.Location = new System.Drawing.Point(24, 20); this.lblTitle.Name = "lblTitle"; this.lblTitle.Tag = "title"; this.lblTitle.Text = "Update Binance keys";
            this.txtApiKey.Location = new System.Drawing.Point(24, 60); this.txtApiKey.Name = "txtApiKey"; this.txtApiKey.Size = new System.Drawing.Size(412, 32); this.txtApiKey.Mono = true; this.txtApiKey.Placeholder = "API key";
            this.txtSecretKey.Location = new System.Drawing.Point(24, 104); this.txtSecretKey.Name = "txtSecretKey"; this.txtSecretKey.Size = new System.Drawing.Size(412, 32); this.txtSecretKey.Mono = true; this.txtSecretKey.Password = true; this.txtSecretKey.Placeholder = "Secret key";
            this.btnCancel.Location = new System.Drawing.Point(204, 156); this.btnCancel.Name = "btnCancel"; this.btnCancel.Size = new System.Drawing.Size(104, 32); this.btnCancel.Text = "Cancel";
            this.btnOk.Location = new System.Drawing.Point(316, 156); this.btnOk.Name = "btnOk"; this.btnOk.Size = new System.Drawing.Size(120, 32); this.btnOk.Text = "Save keys"; this.btnOk.Variant = ButtonVariant.Primary;
            this.ClientSize = new System.Drawing.Size(460, 208); this.Controls.AddRange(new Control[] { this.lblTitle, this.txtApiKey, this.txtSecretKey, this.btnCancel, this.btnOk });
            this.FormBorderStyle = FormBorderStyle.FixedDialog; this.MaximizeBox = false; this.MinimizeBox = false; this.Name = "UpdateBinanceKeysDialog"; this.ShowInTaskbar = false; this.StartPosition = FormStartPosition.CenterParent; this.Text = "Update Binance keys";
            this.ResumeLayout(false); this.PerformLayout();
        }
        private Label lblTitle; private TextField txtApiKey; private TextField txtSecretKey; private ThemedButton btnOk; private ThemedButton btnCancel;
    }
}
