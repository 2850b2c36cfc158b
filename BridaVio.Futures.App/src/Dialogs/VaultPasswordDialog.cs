/*
 * Collects a password in a modal form: the Unlock button and Enter both run Submit, which closes
 * with OK only when the box holds non-whitespace text, while Cancel and Escape close with Cancel.
 * The caller reads Password after the dialog closes.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Dialogs;

public class VaultPasswordDialog : Form
{
    private IContainer components = null;
    private Label lblTitle;
    private Label lblDescription;
    private Label lblPassword;
    private TextBox txtPassword;
    private Label lblError;
    private ThemedButton btnCancel;
    private ThemedButton btnOk;

    /// <summary>
    /// Reads the text box live, so its value is meaningful once ShowDialog returns with OK.
    /// </summary>
    public string Password => txtPassword.Text;

    public VaultPasswordDialog()
    {
        InitializeComponent();
        // Lets the form's KeyDown handler see Enter and Escape before the focused control does.
        KeyPreview = true;

        btnOk.Click += (s, e) => Submit();
        btnCancel.Click += (s, e) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        txtPassword.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Return)
            {
                Submit();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        };

        KeyDown += VaultPasswordDialog_KeyDown;

        // Apply theming
        ThemeCascade.Apply(this);
    }

    private void VaultPasswordDialog_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            Submit();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            Close();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    private void Submit()
    {
        // Whitespace-only input is rejected as well as empty input; the dialog stays open and
        // focus returns to the box.
        if (string.IsNullOrWhiteSpace(txtPassword.Text))
        {
            lblError.Text = "A password is required to access the user vault.";
            lblError.ForeColor = Theme.Current.Negative;
            txtPassword.Focus();
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Setting ControlBox to false removes the title-bar close button, so Cancel and Escape are the
    /// only ways out besides a valid password.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        lblTitle = new Label();
        lblDescription = new Label();
        lblPassword = new Label();
        txtPassword = new TextBox();
        lblError = new Label();
        btnCancel = new ThemedButton();
        btnOk = new ThemedButton();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(520, 285);
        ControlBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "VaultPasswordDialog";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "BridaVio";
        ShowInTaskbar = false;
        // 
        // lblTitle
        // 
        lblTitle.AutoSize = true;
        lblTitle.Location = new Point(24, 22);
        lblTitle.Name = "lblTitle";
        lblTitle.Tag = "title";
        lblTitle.Text = "Unlock BridaVio";
        // 
        // lblDescription
        // 
        lblDescription.Location = new Point(24, 54);
        lblDescription.Name = "lblDescription";
        lblDescription.Size = new Size(470, 38);
        lblDescription.Tag = "secondary";
        lblDescription.Text = "Enter your password to securely access the local user vault.";
        // 
        // lblPassword
        // 
        lblPassword.AutoSize = true;
        lblPassword.Location = new Point(24, 105);
        lblPassword.Name = "lblPassword";
        lblPassword.Tag = "secondary";
        lblPassword.Text = "Password";
        // 
        // txtPassword
        // 
        txtPassword.Location = new Point(24, 128);
        txtPassword.Name = "txtPassword";
        txtPassword.PasswordChar = '●';
        txtPassword.Size = new Size(470, 26);
        txtPassword.TabIndex = 0;
        // 
        // lblError
        // 
        lblError.Location = new Point(24, 164);
        lblError.Name = "lblError";
        lblError.Size = new Size(470, 32);
        lblError.Text = "";
        // 
        // btnCancel
        // 
        btnCancel.Location = new Point(270, 220);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(105, 32);
        btnCancel.TabIndex = 1;
        btnCancel.Text = "Cancel";
        btnCancel.Variant = ButtonVariant.Ghost;
        // 
        // btnOk
        // 
        btnOk.Location = new Point(389, 220);
        btnOk.Name = "btnOk";
        btnOk.Size = new Size(105, 32);
        btnOk.TabIndex = 2;
        btnOk.Text = "Unlock";
        btnOk.Variant = ButtonVariant.Primary;
        // 
        // form layout
        // 
        Controls.Add(lblTitle);
        Controls.Add(lblDescription);
        Controls.Add(lblPassword);
        Controls.Add(txtPassword);
        Controls.Add(lblError);
        Controls.Add(btnCancel);
        Controls.Add(btnOk);
        ResumeLayout(false);
        PerformLayout();
    }
}
