/*
 * Invite-a-friend dialog: asks for the friend's e-mail and first name and the referral name the
 * invitation carries. Prompt returns the entered values, or null when the dialog is cancelled.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GallaVia
{
    /// <summary>
    /// Prompt fills all three values trimmed of surrounding white space.
    /// </summary>
    public class TInviteInfo
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string ReferralName { get; set; }
    }

    public class TInviteDialog : Form
    {
        private readonly TextBox txtEmail;
        private readonly TextBox txtFirstName;
        private readonly TextBox txtReferral;

        public TInviteDialog()
        {
            this.Text = "Invite a Friend";
            this.ClientSize = new Size(400, 160);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Rows sit 35 pixels apart (tops 15, 50, 85) and leave room above the buttons at 120.
            txtEmail = mAddField("Friend's e-mail", 15);
            txtFirstName = mAddField("Friend's first name", 50);
            txtReferral = mAddField("Your name", 85);

            var btnOk = new Button { Text = "Send", Location = new Point(220, 120), Width = 80 };
            // The dialog closes only with an e-mail address filled in.
            btnOk.Click += (s, e) =>
            {
                // Only the raw text is checked: it must not be blank and must contain "@", so "a@"
                // passes and "name" keeps the dialog open.
                if (string.IsNullOrWhiteSpace(txtEmail.Text) || !txtEmail.Text.Contains("@"))
                {
                    MessageBox.Show("Enter your friend's e-mail address.", "Invite a Friend", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Setting DialogResult on a modal form closes it, and ShowDialog returns OK.
                this.DialogResult = DialogResult.OK;
            };
            // Cancel closes without validation; as CancelButton it also answers Escape.
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(310, 120), Width = 80 };
            this.Controls.Add(btnOk);
            this.Controls.Add(btnCancel);
            // Enter goes through the same validating click handler, so it cannot bypass the e-mail
            // check.
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }

        private TextBox mAddField(string vCaption, int vTop)
        {
            // The label sits 3 pixels lower than its box so its text lines up with the box's text.
            this.Controls.Add(new Label { Text = vCaption, AutoSize = true, Location = new Point(10, vTop + 3) });
            var lBox = new TextBox { Location = new Point(140, vTop), Width = 250 };
            this.Controls.Add(lBox);
            return lBox;
        }

        public static TInviteInfo Prompt(IWin32Window vOwner)
        {
            // The text boxes are read before the using block disposes the dialog.
            using (var lDlg = new TInviteDialog())
            {
                // Cancel, Escape and the close box all return null.
                if (lDlg.ShowDialog(vOwner) != DialogResult.OK) return null;
                return new TInviteInfo
                {
                    Email = lDlg.txtEmail.Text.Trim(),
                    FirstName = lDlg.txtFirstName.Text.Trim(),
                    ReferralName = lDlg.txtReferral.Text.Trim()
                };
            }
        }
    }
}
