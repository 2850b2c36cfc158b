/*
 * Client of the RENLEVEX compliance/HWM server (the customer-compliance portal). The server's base
 * address comes from the BRIDAVIO_COMPLIANCE_URL setting (environment variable). RefreshStatusAsync
 * reads this machine's compliance status, PairAsync pairs the machine with the 48-character code
 * from the portal. Whatever the server does not confirm counts as refused: with no server
 * configured or reachable, or any non-success answer, LastStatus stays empty, pairing throws and no
 * automated position is allowed.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;
using MeldaNo.Logger;

namespace BridaVio.Compliance
{
    public sealed class RenlevexComplianceManager : IRenlevexComplianceManager
    {
        public const string ServerUrlSetting = "BRIDAVIO_COMPLIANCE_URL";

        private readonly string _machineId;
        private readonly string _serverUrl;

        public RenlevexComplianceManager(string machineId, string serverUrl)
        {
            _machineId = machineId ?? "";
            _serverUrl = string.IsNullOrWhiteSpace(serverUrl) ? null : serverUrl.TrimEnd('/');
        }

        /// <summary>
        /// The last status the server confirmed; null until then and after any refusal.
        /// </summary>
        public ComplianceStatus LastStatus { get; private set; }

        public async Task<ComplianceStatus> RefreshStatusAsync(CancellationToken ct)
        {
            try
            {
                LastStatus = await SendAsync(HttpMethod.Get, "/status?machine_id=" + Uri.EscapeDataString(_machineId), null, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LastStatus = null;
                TLogger.mLog("[Compliance] Status refused: " + ex.Message);
            }
            return LastStatus;
        }

        public async Task PairAsync(string pairingCode)
        {
            if (string.IsNullOrWhiteSpace(pairingCode))
                throw new ArgumentException("Pairing code is required.", nameof(pairingCode));

            var body = JsonSerializer.Serialize(new { machine_id = _machineId, pairing_code = pairingCode.Trim() });
            LastStatus = null;
            LastStatus = await SendAsync(HttpMethod.Post, "/pair", body, CancellationToken.None).ConfigureAwait(false);
        }

        public HwmAgreement GetHwmAgreement()
        {
            var status = LastStatus;
            return status == null ? null : status.hwm_agreement;
        }

        public Task<bool> CanOpenAutomatedPositionAsync()
        {
            var status = LastStatus;
            return Task.FromResult(status != null && status.automation_authorized);
        }

        private async Task<ComplianceStatus> SendAsync(HttpMethod method, string path, string json, CancellationToken ct)
        {
            if (_serverUrl == null)
                throw new InvalidOperationException("Compliance server is not configured (" + ServerUrlSetting + ").");

            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            using (var request = new HttpRequestMessage(method, _serverUrl + path))
            {
                if (json != null)
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var response = await client.SendAsync(request, ct).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException("Compliance server refused (" + (int)response.StatusCode + "): " + text);

                    var status = JsonSerializer.Deserialize<ComplianceStatus>(text);
                    if (status == null)
                        throw new InvalidOperationException("Compliance server returned no status.");
                    return status;
                }
            }
        }
    }
}
