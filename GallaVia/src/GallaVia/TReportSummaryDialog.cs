/*
 * Shows a modal dialog that asks for a number of hours and returns whether a positive value was
 * entered, along with that value. The form and its controls are disposed when the using block
 * exits.
 */
using System;
using System.Windows.Forms;

namespace GallaVia
{
    public class TReportSummaryDialog
    {
        public static (bool ok, double hours) mAskForAdvisorySummaryInterval()
        {
            using (var f = new Form())
            using (var lbl = new Label())
            using (var tb = new TextBox())
            using (var ok = new Button())
            using (var cancel = new Button())
            {
                f.Text = "Generate Advisory Summary";
                f.Width = 350; f.Height = 180;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.MaximizeBox = false; f.MinimizeBox = false;

                lbl.Text = "Enter interval (hours):";
                lbl.Left = 20; lbl.Top = 20; lbl.Width = 200;

                tb.Left = 20; tb.Top = 50; tb.Width = 100;

                ok.Text = "Generate"; ok.Left = 20; ok.Top = 90; ok.Width = 120;
                ok.DialogResult = DialogResult.OK;

                cancel.Text = "Cancel"; cancel.Left = 160; cancel.Top = 90; cancel.Width = 120;
                cancel.DialogResult = DialogResult.Cancel;

                f.Controls.Add(lbl); f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;

                // Cancel, Escape or closing the window returns (false, 0). Enter presses Generate
                // through AcceptButton.
                if (f.ShowDialog() != DialogResult.OK) return (false, 0);
                // Text that is not a number, or is zero or negative, shows a warning and returns
                // (false, 0) without reopening the dialog. Parsing follows the current culture.
                if (!double.TryParse(tb.Text.Trim(), out var hours) || hours <= 0)
                {
                    MessageBox.Show("Please enter a valid positive number.", "Invalid Value",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return (false, 0);
                }
                return (true, hours);
            }
        }
    }
}
