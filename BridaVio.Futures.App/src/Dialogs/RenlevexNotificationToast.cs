/*
 * Builds a borderless, always-on-top toast from an advisory payload, showing its category, title
 * and message and an optional action button. When shown, it places itself in the bottom-right
 * corner of the screen's working area and starts a countdown timer that closes it. The timer is
 * started on Shown and stopped and disposed on FormClosed, whether the toast closes by timeout, by
 * the X button or otherwise. The action button opens the payload URL only when it is an absolute
 * http or https address.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using BridaVio.Futures.Core.Models.MessageChannel;

namespace BridaVio.Futures.App.Dialogs
{
    public sealed class RenlevexNotificationToast : Form
    {
        private readonly Timer _closeTimer;
        private readonly Label _lblTitle;
        private readonly Label _lblMessage;
        private readonly Label _lblCategory;
        private readonly Button _btnAction;
        private readonly Button _btnClose;
        private string _actionUrl;

        public RenlevexNotificationToast(RenlevexAdvisoryMessagePayload payload)
        {
            // A null payload throws before any control is created.
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            // Width must be set before the close button is built, because its Left is derived from
            // it: 420 − 42 = 378, leaving 12 pixels to the right edge.
            Width = 420;
            Height = 185;
            BackColor = Color.FromArgb(28, 30, 35);

            // Category label
            _lblCategory = new Label
            {
                AutoSize = true,
                Left = 20,
                Top = 15,
                ForeColor = Color.Silver,
                Font = new Font(Font.FontFamily, 9, FontStyle.Bold),
                Text = string.IsNullOrWhiteSpace(payload.Category) ? "RENLEVEX NOTIFICATION" : payload.Category.ToUpperInvariant()
            };
            // A blank category shows a default heading. Any other category is upper-cased with
            // invariant culture.
            Controls.Add(_lblCategory);

            // Title label
            _lblTitle = new Label
            {
                Left = 20,
                Top = 40,
                Width = 350,
                Height = 25,
                ForeColor = Color.White,
                Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
                Text = payload.Title ?? string.Empty
            };
            Controls.Add(_lblTitle);

            // Message label
            _lblMessage = new Label
            {
                Left = 20,
                Top = 72,
                Width = 375,
                Height = 55,
                ForeColor = Color.Gainsboro,
                Font = new Font(Font.FontFamily, 9),
                Text = payload.Message ?? string.Empty
            };
            Controls.Add(_lblMessage);

            // Close button (X)
            _btnClose = new Button
            {
                Text = "×",
                Width = 30,
                Height = 30,
                Left = Width - 42,
                Top = 8,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = BackColor
            };
            _btnClose.FlatAppearance.BorderSize = 0;
            // Closing here raises FormClosed, which releases the timer.
            _btnClose.Click += (a,b) => Close();
            Controls.Add(_btnClose);

            // Action button
            _actionUrl = payload.ActionUrl;
            // The button is visible only when ActionUrl is non-blank. ActionText only changes its
            // caption, with "View Details" as the default.
            _btnAction = new Button
            {
                Left = 20,
                Top = 138,
                Width = 120,
                Height = 30,
                Text = string.IsNullOrWhiteSpace(payload.ActionText) ? "View Details" : payload.ActionText,
                Visible = !string.IsNullOrWhiteSpace(payload.ActionUrl)
            };
            _btnAction.Click += BtnAction_Click;
            Controls.Add(_btnAction);

            // Close timer
            int secs = payload.DisplaySeconds;
            // Clamps the display time to 1 through 60 seconds: 0 or a negative value becomes 10,
            // and 90 becomes 60, so the longest Interval is 60000 ms.
            if (secs<=0) secs = 10;
            if (secs>60) secs = 60;
            _closeTimer = new Timer();
            _closeTimer.Interval = secs * 1000;
            // The timer is stopped before closing so it cannot tick again while the form is
            // closing.
            _closeTimer.Tick += (a,b) => { _closeTimer.Stop(); Close(); };

            // Set up event handlers
            Shown += RenlevexNotificationToast_Shown;
            FormClosed += RenlevexNotificationToast_FormClosed;
        }

        private void RenlevexNotificationToast_Shown(object sender, EventArgs e)
        {
            // Positioning happens on Shown, with the working area of the screen the form is on,
            // leaving a 20-pixel margin. For example, with a right edge of 1920: Left = 1920 − 420
            // − 20 = 1480.
            var workArea = Screen.FromControl(this).WorkingArea;
            Left = workArea.Right - Width - 20;
            Top = workArea.Bottom - Height - 20;
            // The countdown starts only once the toast is visible, so time spent before showing
            // does not count.
            _closeTimer.Start();
        }

        private void BtnAction_Click(object sender, EventArgs e)
        {
            // The URL is checked again here, so a click with a blank address does nothing.
            if (string.IsNullOrWhiteSpace(_actionUrl)) return;
            Uri uri;
            // Relative addresses and any scheme other than http or https are dropped silently.
            if (!Uri.TryCreate(_actionUrl, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
            try
            {
                // With UseShellExecute the address is handed to the shell, which opens it in the
                // default handler for the scheme.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Intentionally ignore UI launch errors.
            }
        }

        private void RenlevexNotificationToast_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                // Stopping before disposing ends the ticks even if disposal throws.
                _closeTimer.Stop();
                _closeTimer.Dispose();
            }
            catch
            {
                // Ignore
            }
        }
    }
}
