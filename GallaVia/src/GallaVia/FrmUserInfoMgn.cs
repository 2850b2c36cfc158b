/*
 * User management dialog (Login button, and New User in the quick-start guide). It creates the
 * BridaVio user or changes the current one through the licence manager: the user's e-mail, the
 * Binance API keys and the vault password, kept as base64(DPAPI(value)) in the user vault. A
 * changed user needs the current vault password (TBridaVioLicenseManager.mChangeUser checks it).
 * Request License mails the encrypted licence request for the chosen subscription.
 */
using BridaVioNetLibrary;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GallaVia
{
    public class FrmUserInfoMgn : Form
    {
        private TBridaVioLicenseManager licenseManager;
        private readonly TextBox txtEmail;
        private readonly TextBox txtApiKey;
        private readonly TextBox txtSecretKey;
        private readonly TextBox txtPassword;
        private readonly TextBox txtConfirm;
        private readonly ComboBox cboSubscription;
        private readonly Button btnSave;
        private readonly Button btnRequest;
        private readonly Label lblStatus;

        public FrmUserInfoMgn()
        {
            this.Text = "BridaVio User";
            this.ClientSize = new Size(460, 300);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            txtEmail = mAddField("E-mail", 15, false);
            txtApiKey = mAddField("Binance API key", 50, false);
            txtSecretKey = mAddField("Binance secret key", 85, true);
            txtPassword = mAddField("Vault password", 120, true);
            txtConfirm = mAddField("Confirm password", 155, true);

            this.Controls.Add(new Label { Text = "Subscription", AutoSize = true, Location = new Point(10, 193) });
            cboSubscription = new ComboBox { Location = new Point(150, 190), Width = 290, DropDownStyle = ComboBoxStyle.DropDownList };
            this.Controls.Add(cboSubscription);

            lblStatus = new Label { AutoSize = true, Location = new Point(10, 228), ForeColor = Color.DarkBlue };
            this.Controls.Add(lblStatus);

            btnSave = new Button { Text = "Save User", Location = new Point(150, 255), Width = 90 };
            btnSave.Click += btnSave_Click;
            btnRequest = new Button { Text = "Request License", Location = new Point(250, 255), Width = 110 };
            btnRequest.Click += btnRequest_Click;
            // Its DialogResult of Cancel closes the modal dialog without any handler. Setting it
            // as CancelButton below lets Esc do the same.
            var btnClose = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(370, 255), Width = 70 };
            this.Controls.Add(btnSave);
            this.Controls.Add(btnRequest);
            this.Controls.Add(btnClose);
            this.CancelButton = btnClose;
        }

        /// <summary>
        /// Adds a caption and a 290-pixel text box in the same row. The label sits 3 pixels lower
        /// so its text lines up with the box. The constructor spaces the rows 35 pixels apart (15,
        /// 50, 85, 120, 155). vSecret masks the typed text with the system password character.
        /// </summary>
        private TextBox mAddField(string vCaption, int vTop, bool vSecret)
        {
            this.Controls.Add(new Label { Text = vCaption, AutoSize = true, Location = new Point(10, vTop + 3) });
            var lBox = new TextBox { Location = new Point(150, vTop), Width = 290, UseSystemPasswordChar = vSecret };
            this.Controls.Add(lBox);
            return lBox;
        }

        /// <summary>
        /// Shows the current user, if any. The e-mail of an existing user is tied to its licence and
        /// cannot be changed here.
        /// </summary>
        public void mSetLicenseManager(TBridaVioLicenseManager vLicenseManager)
        {
            licenseManager = vLicenseManager;
            cboSubscription.Items.Clear();
            // A null licence manager leaves the subscription list empty rather than throwing.
            cboSubscription.Items.AddRange(licenseManager?.subscription_price_tag ?? new string[0]);

            var lUser = licenseManager?.BridaVioUser;
            if (lUser != null)
            {
                txtEmail.Text = lUser.UserEmail;
                txtEmail.ReadOnly = true;
                txtApiKey.Text = mUnprotectOrEmpty(lUser.BAKey);
                txtSecretKey.Text = mUnprotectOrEmpty(lUser.BSKey);
                // An existing user keeps its stored vault password, because mSaveUser reuses
                // lOld.Password. So the confirmation box has no use here.
                txtConfirm.Enabled = false;
                // If LicenseInfo is null, or its subscription is not among the items, nothing is
                // selected and SelectedIndex stays -1. The check below then falls back to the
                // first item.
                cboSubscription.SelectedItem = lUser.LicenseInfo?.Subscription;
                lblStatus.Text = "Enter your vault password to save changes.";
            }
            else
            {
                lblStatus.Text = "No user yet: fill in the fields to create one.";
            }
            // The first item is chosen only when nothing matched and the list has items. With an
            // empty list, mSaveUser later sends "Trial" as the subscription.
            if (cboSubscription.SelectedIndex < 0 && cboSubscription.Items.Count > 0) cboSubscription.SelectedIndex = 0;
            // A licence request needs an existing user, so the button stays disabled until one has
            // been saved.
            btnRequest.Enabled = lUser != null;
        }

        private static string mUnprotectOrEmpty(string vValue)
        {
            // An empty stored key, or one that fails to decrypt, shows as a blank box instead of
            // raising an error while the form opens.
            if (string.IsNullOrEmpty(vValue)) return "";
            try { return TDpapiHelper.mUnprotect(vValue); }
            catch { return ""; }
        }

        private static string mProtect(string vValue)
        {
            // Null is protected as an empty string, so the vault always receives a base64 value
            // and never null.
            return Convert.ToBase64String(TDpapiHelper.mProtect(vValue ?? string.Empty));
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // mSaveUser returns null on success and an error text otherwise. The form is refreshed
            // only on success.
            string lError = mSaveUser(txtEmail.Text, txtApiKey.Text, txtSecretKey.Text, txtPassword.Text, txtConfirm.Text);
            if (lError != null)
            {
                MessageBox.Show(lError, "BridaVio User", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Reloads the fields from licenseManager.BridaVioUser. After a first save this makes
            // the e-mail read-only, disables the confirmation box and enables Request License.
            mSetLicenseManager(licenseManager);
            lblStatus.Text = "User saved.";
            MessageBox.Show("User saved.", "BridaVio User", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Creates the user (no user yet) or changes the Binance keys of the current one, hands it to
        /// the licence manager and writes the user vault. Returns null when saved, else the reason.
        /// </summary>
        public string mSaveUser(string vEmail, string vApiKey, string vSecretKey, string vPassword, string vConfirm)
        {
            if (licenseManager == null) return "No license manager.";
            var lOld = licenseManager.BridaVioUser;
            // The address is trimmed before the check. The check only needs a non-blank text
            // containing "@", so " a@b " is accepted as "a@b".
            string lEmail = (vEmail ?? "").Trim();

            if (string.IsNullOrWhiteSpace(lEmail) || !lEmail.Contains("@"))
                return "Enter a valid e-mail address.";
            if (string.IsNullOrEmpty(vPassword))
                return "Enter the vault password.";

            TBridaVioUser lUser;
            string lStoredPassword;
            // For a new user the stored password is the protected form of the entered one.
            // mChangeUser therefore compares the password against a value derived from itself, and
            // only the confirmation match guards against typing mistakes.
            if (lOld == null)
            {
                if (vPassword != vConfirm)
                    return "The passwords do not match.";
                lStoredPassword = mProtect(vPassword);
                // The licence id is the machine name joined to the local GUID, e.g. "PC1_"
                // followed by the GUID. With no subscription selected, "Trial" is used.
                var lLicense = new TLicenseInfo(FrmCrypro.GetCurrentVersionFromAssembly(),
                    $"{Environment.MachineName}_{licenseManager.mGetOrCreateLocalGuid()}", DateTime.UtcNow, lEmail,
                    DateTime.UtcNow, false, "", cboSubscription.SelectedItem?.ToString() ?? "Trial", licenseManager.PerformanceFee);
                lUser = new TBridaVioUser(lEmail, lLicense, mProtect((vApiKey ?? "").Trim()), mProtect((vSecretKey ?? "").Trim()), lStoredPassword);
            }
            else
            {
                // The e-mail, licence and vault password of the existing user are kept as they
                // are. Only the two Binance keys are re-protected, so this form cannot change the
                // vault password. The vEmail argument is used only for validation and the log
                // line.
                lStoredPassword = lOld.Password;
                lUser = new TBridaVioUser(lOld.UserEmail, lOld.LicenseInfo, mProtect((vApiKey ?? "").Trim()), mProtect((vSecretKey ?? "").Trim()), lOld.Password);
            }

            // The licence manager takes the user only when the entered password matches the stored one.
            if (!licenseManager.mChangeUser(lUser, lStoredPassword, vPassword))
                return "The vault password is not correct.";

            // The vault is written only after mChangeUser has accepted the user. A wrong password
            // therefore leaves the file on disk untouched.
            TBridaVioUser.mSaveEncryptedVault(lUser, TBridaVioUser.mGetUserVault());
            // The previous user object is flagged for reload, because the licence manager now
            // holds a new object for it.
            if (lOld != null) lOld.RequireReload = true;
            MeldaNo.Logger.TLogger.mLog("BridaVio user saved: " + lEmail);
            return null;
        }

        /// <summary>
        /// Sends the licence request of the current user for the chosen subscription.
        /// </summary>
        private void btnRequest_Click(object sender, EventArgs e)
        {
            var lUser = licenseManager?.BridaVioUser;
            if (lUser == null) return;
            try
            {
                // Builds a licence from the current one with the chosen subscription. If nothing
                // is selected, it keeps the current subscription.
                var lLicense = TLicenseInfo.NewInstance(lUser.LicenseInfo, cboSubscription.SelectedItem?.ToString() ?? lUser.LicenseInfo.Subscription);
                // A copy of the user carrying the new licence is sent. This handler does not
                // replace licenseManager.BridaVioUser or write the vault.
                licenseManager.mSendLicenseRequest(new TBridaVioUser(lUser.UserEmail, lLicense, lUser.BAKey, lUser.BSKey, lUser.Password));
                lblStatus.Text = "License request sent.";
                MessageBox.Show("The license request was sent. The license arrives by e-mail.", "BridaVio User", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure of the request is logged and shown, and the dialog stays open.
                MeldaNo.Logger.TLogger.mLog("License request failed: " + ex.Message);
                MessageBox.Show("The license request could not be sent: " + ex.Message, "BridaVio User", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
