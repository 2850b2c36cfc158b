/*
 * The new UI's mail: performance summaries and rejection alerts go to the licensed user through the
 * engine's mail service, invitations through the licence manager's invitation mail. All of them use
 * the SMTP account of the client configuration.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Integration.RuntimeHost;

namespace BridaVio.Futures.Integration.SystemOps
{
    public sealed class EmailServiceAdapter : IEmailService
    {
        private readonly RenlevexStandaloneRuntime _runtime;

        public EmailServiceAdapter(RenlevexStandaloneRuntime runtime)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        /// <summary>
        /// Read again on every send, so a user who signed out after construction makes the send
        /// throw InvalidOperationException synchronously. Alerts and summaries go to this user's
        /// UserEmail.
        /// </summary>
        private TBridaVioLicenseManager LicenseManager
        {
            get
            {
                if (_runtime.LicenseManager == null || _runtime.LicenseManager.BridaVioUser == null)
                    throw new InvalidOperationException("A BridaVio user is required to send e-mail.");
                return _runtime.LicenseManager;
            }
        }

        public Task SendRejectionAlertAsync(AdvisorySignal signal, string reason)
        {
            if (signal == null) throw new ArgumentNullException(nameof(signal));

            var body = new StringBuilder();
            body.AppendLine("Signal: " + signal.Symbol + " " + signal.Timeframe + " " + signal.Direction);
            body.AppendLine("Created (UTC): " + signal.CreatedAtUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            body.AppendLine("Entry: " + signal.Entry.ToString(CultureInfo.InvariantCulture));
            body.AppendLine("Confidence: " + signal.Confidence + "%");
            // A null reason falls back to the signal's GateReason.
            body.AppendLine("Reason: " + (reason ?? signal.GateReason));

            var lm = LicenseManager;
            // The mail service's task is returned without awaiting, so send failures surface
            // through that task. A missing user throws here, before sending.
            return GallaVia.TMailService.mSendEmailAlert(lm, "RENLEVEX signal rejected: " + signal.Symbol + " " + signal.Direction, body.ToString(), lm.BridaVioUser.UserEmail);
        }

        /// <summary>
        /// Every figure is taken straight from the summary; nothing is computed here.
        /// </summary>
        public Task SendPerformanceSummaryAsync(PerformanceSummary summary)
        {
            if (summary == null) throw new ArgumentNullException(nameof(summary));

            var c = CultureInfo.InvariantCulture;
            var body = new StringBuilder();
            // Only the dates of the period are shown. "0.##" drops trailing zeros (55.50 shows as
            // 55.5 and 60 as 60), while "0.00" keeps two decimals (12.3 shows as 12.30), all in
            // the invariant culture.
            body.AppendLine("Period (UTC): " + summary.FromUtc.ToString("yyyy-MM-dd", c) + " - " + summary.ToUtc.ToString("yyyy-MM-dd", c));
            body.AppendLine("Perspective: " + summary.Perspective);
            body.AppendLine("Trades: " + summary.TotalTrades + " (wins " + summary.Wins + ", losses " + summary.Losses + ")");
            body.AppendLine("Win rate: " + summary.WinRatePct.ToString("0.##", c) + "%");
            body.AppendLine("Profit factor: " + summary.ProfitFactor.ToString("0.##", c));
            body.AppendLine("Net realized PnL: " + summary.NetRealizedPnl.ToString("0.00", c) + " USDT");
            body.AppendLine("ROI: " + summary.RoiPct.ToString("0.##", c) + "%");
            body.AppendLine("Max drawdown: " + summary.MaxDrawdownPct.ToString("0.##", c) + "%");
            body.AppendLine("Expectancy: " + summary.Expectancy.ToString("0.00", c) + " USDT");
            body.AppendLine("Today / 7 days / 30 days: " + summary.TodayPnl.ToString("0.00", c) + " / " + summary.SevenDayPnl.ToString("0.00", c) + " / " + summary.ThirtyDayPnl.ToString("0.00", c) + " USDT");

            var lm = LicenseManager;
            return GallaVia.TMailService.mSendEmailAlert(lm, "RENLEVEX performance summary", body.ToString(), lm.BridaVioUser.UserEmail);
        }

        public Task SendInvitationAsync(string friendEmail, string referralCode)
        {
            // Only the friend's address is checked; a null referralCode is passed through
            // unchanged.
            if (string.IsNullOrWhiteSpace(friendEmail)) throw new ArgumentException("E-mail address is required.", nameof(friendEmail));

            var lm = LicenseManager;
            // The licence manager is resolved before Task.Run, so a missing user throws here. The
            // invitation call itself runs on the thread pool, with the address trimmed and an
            // empty second argument.
            return Task.Run(() => lm.mSendInviteEmail(friendEmail.Trim(), string.Empty, referralCode));
        }
    }
}
