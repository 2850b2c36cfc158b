using System;

namespace BridaVio.Futures.Core.Models
{
    /// <summary>Compliance status as the compliance service reports it (snake_case, as on the wire).</summary>
    public sealed class ComplianceStatus
    {
        public string identity_status { get; set; }
        public string automation_status { get; set; }
        public bool automation_authorized { get; set; }
        public string license_id { get; set; }
        public string compliance_reference { get; set; }
        public string customer_display_name { get; set; }
        public bool hwm_active { get; set; }
        public HwmAgreement hwm_agreement { get; set; }
    }

    /// <summary>The bilateral HWM agreement as the compliance service returns it.</summary>
    public sealed class HwmAgreement
    {
        public long agreement_id { get; set; }
        public int version { get; set; }
        public string terms_sha256 { get; set; }
        public string effective_date { get; set; }
        public string opening_baseline_usdt { get; set; }
        public decimal fee_percent { get; set; }
    }

    /// <summary>An HWM agreement accepted for the performance account (RenlevexHwmMonthlyRollover).</summary>
    public sealed class SignedAgreement
    {
        public string AgreementId { get; set; }
        public string Version { get; set; }
        public string TermsSha256 { get; set; }
        public DateTime EffectiveDateUtc { get; set; }
        public DateTime StartMonthUtc { get; set; }
        public decimal OpeningBaselineUsdt { get; set; }
        public decimal FeePercent { get; set; }
        public string customer_display_name { get; set; }
    }
}
