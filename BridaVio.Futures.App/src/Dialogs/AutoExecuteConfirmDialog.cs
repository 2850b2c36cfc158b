/*
 * Confirms turning on automatic execution, and the caller reads DialogResult, which becomes OK
 * only when Turn on is clicked.
 */
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;

namespace BridaVio.Futures.App.Dialogs;

public partial class AutoExecuteConfirmDialog : Form
{
    public AutoExecuteConfirmDialog()
    {
        InitializeComponent();
        // Turn on starts out disabled, so it can be used only while the acknowledgement box is
        // checked.
        chkUnderstand.CheckedChanged += (_, _) => btnTurnOn.Enabled = chkUnderstand.Checked;
        btnTurnOn.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        CancelButton = null;
        BridaVio.Futures.UI.Shell.ThemeCascade.Apply(this);
    }
}
