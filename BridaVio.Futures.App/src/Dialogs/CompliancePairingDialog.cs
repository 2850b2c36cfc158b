/*
 * Collects a pairing code for the licence ID shown and closes with OK only when the trimmed code
 * is exactly 48 characters long. Enter submits from the text box or, through KeyPreview, from
 * anywhere on the form, and every path runs the same checks in Submit. The caller reads
 * PairingCode, which trims the entered text.
 */
using System.Windows.Forms;
using BridaVio.Futures.UI.Theme;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Dialogs;

/// <summary>
/// Dialog for first-run compliance pairing with RENLEVEX licensing server.
/// </summary>
public partial class CompliancePairingDialog : Form
{
    /// <summary>
    /// Gets the pairing code entered by the user.
    /// </summary>
    public string PairingCode => txtPairingCode.Text.Trim();

    /// <summary>
    /// Initializes a new instance of the CompliancePairingDialog class.
    /// </summary>
    /// <param name="licenseId">The license ID to display (for reference).</param>
    public CompliancePairingDialog(string licenseId)
    {
        InitializeComponent();
        
        // Without KeyPreview, the form's KeyDown handler would not see keys pressed while a child
        // control has focus.
        KeyPreview = true; // Required for form-level KeyDown events
        lblLicenseId.Text = $"License ID: {licenseId}";
        
        btnOk.Click += (_, _) => Submit();
        
        btnCancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        
        // Handle Enter key in text box
        txtPairingCode.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                Submit();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        };
        
        // Also allow Enter key to submit (form-level fallback)
        KeyDown += CompliancePairingDialog_KeyDown;
        
        ThemeCascade.Apply(this);
    }

    private void CompliancePairingDialog_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape is handled here because the form sets no CancelButton and hides its control box.
        if (e.KeyCode == Keys.Enter)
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
        // An empty or all-blank entry gets its own message before the length check runs.
        if (string.IsNullOrWhiteSpace(txtPairingCode.Text))
        {
            lblError.Text = "Please enter the pairing code provided by the RENLEVEX administrator.";
            lblError.ForeColor = Theme.Current.Negative;
            txtPairingCode.Focus();
            return;
        }

        // Surrounding spaces are ignored, so a 48-character code with a leading space passes,
        // while 47 or 49 characters show this error and leave the dialog open.
        if (txtPairingCode.Text.Trim().Length != 48)
        {
            lblError.Text = "Invalid pairing code. Please enter the complete 48-character code.";
            lblError.ForeColor = Theme.Current.Negative;
            txtPairingCode.Focus();
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }
}
