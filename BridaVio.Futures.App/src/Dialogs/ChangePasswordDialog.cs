/*
 * Collects the current and new passwords and returns OK only after the new one passes the length
 * and match checks, after which callers read Current and NewPassword.
 */
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;

namespace BridaVio.Futures.App.Dialogs;

public partial class ChangePasswordDialog : Form
{
    public string Current => txtCurrent.Text;
    public string NewPassword => txtNew.Text;

    public ChangePasswordDialog()
    {
        InitializeComponent();
        btnOk.Click += (_, _) =>
        {
            // A failed check keeps the dialog open and shows why. The current password is never
            // checked here, and a 7-character entry such as "abcdefg" is rejected.
            if (txtNew.Text.Length < 8) { lblError.Text = "New password must be at least 8 characters."; return; }
            if (txtNew.Text != txtConfirm.Text) { lblError.Text = "Passwords do not match."; return; }
            DialogResult = DialogResult.OK; Close();
        };
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        BridaVio.Futures.UI.Shell.ThemeCascade.Apply(this);
    }
}
