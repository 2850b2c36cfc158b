/*
 * A fixed-size modal form built in code collects an e-mail and a masked password; the constructor
 * prefills the e-mail, wires both buttons to set DialogResult and close, and applies the theme
 * last.
 */
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Dialogs
{
    /// <summary>Asks for the BridaVio e-mail and password; the caller reads Email and Password after OK.</summary>
    public class LoginDialog : Form
    {
        /// <summary>
        /// Trimmed on every read, so spaces around the address never reach the caller, while the
        /// password is returned exactly as typed.
        /// </summary>
        public string Email => txtEmail.Text.Trim();
        public string Password => txtPassword.Text;

        public LoginDialog(string email)
        {
            InitializeComponent();
            txtEmail.Text = email ?? string.Empty;
            btnOk.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            ThemeCascade.Apply(this);
        }
        private void InitializeComponent()
        {
            this.lblTitle = new Label(); this.txtEmail = new TextField(); this.txtPassword = new TextField(); this.btnOk = new ThemedButton(); this.btnCancel = new ThemedButton();
            this.SuspendLayout();
            this.lblTitle.AutoSize = true; this.lblTitle.Location = new System.Drawing.Point(24, 20); this.lblTitle.Name = "lblTitle"; this.lblTitle.Tag = "title"; this.lblTitle.Text = "Log in";
            this.txtEmail.Location = new System.Drawing.Point(24, 60); this.txtEmail.Name = "txtEmail"; this.txtEmail.Size = new System.Drawing.Size(412, 32); this.txtEmail.Placeholder = "E-mail";
            this.txtPassword.Location = new System.Drawing.Point(24, 104); this.txtPassword.Name = "txtPassword"; this.txtPassword.Size = new System.Drawing.Size(412, 32); this.txtPassword.Password = true; this.txtPassword.Placeholder = "Password";
            this.btnCancel.Location = new System.Drawing.Point(204, 156); this.btnCancel.Name = "btnCancel"; this.btnCancel.Size = new System.Drawing.Size(104, 32); this.btnCancel.Text = "Cancel";
            this.btnOk.Location = new System.Drawing.Point(316, 156); this.btnOk.Name = "btnOk"; this.btnOk.Size = new System.Drawing.Size(120, 32); this.btnOk.Text = "Log in"; this.btnOk.Variant = ButtonVariant.Primary;
            this.ClientSize = new System.Drawing.Size(460, 208); this.Controls.AddRange(new Control[] { this.lblTitle, this.txtEmail, this.txtPassword, this.btnCancel, this.btnOk });
            this.FormBorderStyle = FormBorderStyle.FixedDialog; this.MaximizeBox = false; this.MinimizeBox = false; this.Name = "LoginDialog"; this.ShowInTaskbar = false; this.StartPosition = FormStartPosition.CenterParent; this.Text = "Log in";
            this.ResumeLayout(false); this.PerformLayout();
        }
        private Label lblTitle; private TextField txtEmail; private TextField txtPassword; private ThemedButton btnOk; private ThemedButton btnCancel;
    }
}
