/*
 * E-mail alerts of the engine and the advisory. Every message goes out through the licence
 * manager's own SMTP sender (TBridaVioLicenseManager.mSendEmailAlert), so the mail server comes
 * from the licence configuration. A failed send is logged and never breaks the trade flow that
 * raised the alert.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using BridaVio.Advisory;
using MeldaNo.Logger;

namespace GallaVia
{
    public static class TMailService
    {
        /// <summary>
        /// Sends subject and body to toEmail on a worker thread. Without a licence manager or a
        /// recipient nothing is sent.
        /// </summary>
        public static async Task mSendEmailAlert(TBridaVioLicenseManager vLicMan, string subject, string body, string toEmail)
        {
            if (vLicMan == null || string.IsNullOrWhiteSpace(toEmail))
            {
                TLogger.mLog($"[MAIL] Skipped '{subject}': no licence manager or recipient.");
                return;
            }

            try
            {
                await Task.Run(() => vLicMan.mSendEmailAlert(subject, body, toEmail)).ConfigureAwait(false);
                TLogger.mLog($"[MAIL] Sent '{subject}' to {toEmail}.");
            }
            catch (Exception ex)
            {
                TLogger.mLog($"[MAIL] Failed '{subject}' to {toEmail}: {ex.Message}");
            }
        }

        /// <summary>
        /// Mails the advisory as a signal report to bSend_To. The caller has already decided that
        /// the signal qualifies; the thresholds and options it used are listed in the report.
        /// </summary>
        public static Task mEmail_Signal_Report(TBridaVioLicenseManager vLicMan, TAdvisoryResult bRes, decimal bConf_Level, bool bIsHighVol,
            object bState, object bConsensus, object bCombinedCapital, bool bAttachTrackingFlag, bool bMod, string bSend_To)
        {
            var sb = mBuildSignalBody(bRes, bConf_Level, bIsHighVol, bConsensus, bCombinedCapital, bAttachTrackingFlag);
            if (bState != null) sb.AppendLine($"Email option: {bState}");
            sb.AppendLine($"RSI modded: {(bMod ? "Yes" : "No")}");
            return mSendEmailAlert(vLicMan, $"Signal report: {bRes?.Symbol} {bRes?.Recommendation} ({bRes?.Confidence}%)", sb.ToString(), bSend_To);
        }

        /// <summary>
        /// Mails the advisory to a fixed recipient (To_send), with vText in front of the report.
        /// </summary>
        public static Task mEmail_Specific(string vText, TBridaVioLicenseManager vLicMan, TAdvisoryResult bRes, decimal bConf_Level, bool bIsHighVol,
            object bConsensus, object bCombinedCapital, bool bAttachTrackingFlag, string To_send)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(vText)) sb.AppendLine(vText).AppendLine();
            sb.Append(mBuildSignalBody(bRes, bConf_Level, bIsHighVol, bConsensus, bCombinedCapital, bAttachTrackingFlag));
            return mSendEmailAlert(vLicMan, $"Signal: {bRes?.Symbol} {bRes?.Recommendation} ({bRes?.Confidence}%)", sb.ToString(), To_send);
        }

        private static StringBuilder mBuildSignalBody(TAdvisoryResult r, decimal confLevel, bool highVol, object consensus, object combinedCapital, bool attachTracking)
        {
            var sb = new StringBuilder();
            if (r == null) return sb.AppendLine("No advisory.");

            sb.AppendLine($"{r.Symbol} {r.Timeframe} — {r.Recommendation} (confidence {r.Confidence}%, threshold {confLevel}%)");
            sb.AppendLine($"Trend: {r.Trend}");
            sb.AppendLine($"Entry: {r.Entry:N2}  SL: {r.StopLoss:N2}  TP1: {r.TakeProfit1:N2}  TP2: {r.TakeProfit2:N2}");
            sb.AppendLine($"Size: {r.BTCToTrade} (max {r.BTCMaxTrade})  EV: {r.ExpectedValue:N2}");
            sb.AppendLine($"RSI: {r.Rsi:F1}  ATR: {r.Atr:N2}  Vol: {r.Vol:F2}  High volatility: {(highVol ? "Yes" : "No")}");
            if (consensus != null) sb.AppendLine($"Consensus: {consensus}");
            if (combinedCapital != null) sb.AppendLine($"Combined capital: {combinedCapital}");
            if (attachTracking && r.Rationale.Count > 0)
            {
                sb.AppendLine().AppendLine("Rationale:");
                foreach (var line in r.Rationale) sb.AppendLine(" - " + line);
            }
            return sb;
        }
    }
}
