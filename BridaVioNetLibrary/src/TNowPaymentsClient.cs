using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Thin gateway wrapper; it does not own the HttpClient, and Dispose only sets a flag.
/// </summary>
public sealed class TNowPaymentsClient:IDisposable
{
    private readonly HttpClient _http;
    private bool disposedValue;

    /// <summary>
    /// Builds a client with the api key sent on every request; relative paths like "v1/auth"
    /// resolve against the base address, so it should end with '/'.
    /// </summary>
    public static HttpClient CreateClient(string vapiKey, string vhttpaddrs)
    {
        var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        var lhttp = new HttpClient(handler);
        lhttp.BaseAddress = new Uri(vhttpaddrs);            
        lhttp.Timeout     = TimeSpan.FromSeconds(30);
        lhttp.DefaultRequestHeaders.Accept.ParseAdd("application/json");               
        lhttp.DefaultRequestHeaders.ExpectContinue = false; // avoid Expect 100-continue quirks on some gateways   
        lhttp.DefaultRequestHeaders.Add("x-api-key", vapiKey);
        return lhttp;
    }


    public TNowPaymentsClient(HttpClient vhttp)
    {
       _http = vhttp;
    }

    public static bool mIsPaidStatus(string status)
    {
        if (string.IsNullOrEmpty(status)) return false;
        status = status.ToLowerInvariant();
        return status == "confirmed" || status == "finished" || status == "completed";
    }

    /// <summary>
    /// Uses an absolute URL, ignoring the base address, and reads only the first ten rows; throws
    /// if the reply has no "data" array.
    /// </summary>
    public async Task<List<TNowPaymentItem>> GetPaymentsAsync()
    {
        var url = $"https://api.nowpayments.io/v1/payment?limit=10&page=0";
      
        var json = await _http.GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);

        var payments = new List<TNowPaymentItem>();
        var data = doc.RootElement.GetProperty("data");

        foreach (var el in data.EnumerateArray())
        {
            var item = JsonSerializer.Deserialize<TNowPaymentItem>(el.GetRawText());
            
            if (item != null)
                payments.Add(item);
        }

        return payments;
    }

   
    /// <summary>
    /// Normalizes ids that may arrive as strings or numbers so they compare as text; a numeric 123
    /// becomes "123".
    /// </summary>
    private static string? GetPropAsString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p)) return null;
        switch (p.ValueKind)
        {
            case JsonValueKind.String: return p.GetString();
            case JsonValueKind.Number: return p.GetRawText();
            case JsonValueKind.True: return "true";
            case JsonValueKind.False: return "false";
            case JsonValueKind.Null: return null;
            default: return p.GetRawText().Trim('"');
        }
    }

    /// <summary>
    /// Missing or unparseable amounts read as 0, indistinguishable from a real zero.
    /// </summary>
    private static decimal GetPropAsDecimal(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p)) return 0m;
        if (p.ValueKind == JsonValueKind.Number)
        {
            if (p.TryGetDecimal(out var d)) return d;
            if (p.TryGetDouble(out var dbl)) return (decimal)dbl;
        }
        if (p.ValueKind == JsonValueKind.String && decimal.TryParse(p.GetString(), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
            return v;
        return 0m;
    }

    /// <summary>
    /// Numbers are treated as Unix seconds; failures give DateTime.MinValue, which sorts last in
    /// the newest-first ordering.
    /// </summary>
    private static DateTime GetPropAsDateTime(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p)) return DateTime.MinValue;
        if (p.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(p.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto))
            return dto.UtcDateTime;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var ms))
            return DateTimeOffset.FromUnixTimeSeconds(ms).UtcDateTime;
        return DateTime.MinValue;
    }

    /// <summary>
    /// Tolerant parse that accepts either snake_case or camelCase names; never returns null.
    /// </summary>
    private static TNowPaymentItem? ParseNowPaymentItem(JsonElement el)
    {       
        var moId     = GetPropAsString(el, "payment_id")  ?? GetPropAsString(el, "paymentId");
        var moInvoiceId   = GetPropAsString(el, "invoice_id")    ?? GetPropAsString(el, "invoiceId");
        var moOrderId     = GetPropAsString(el, "order_id")      ?? GetPropAsString(el, "orderId");    
        var stStatus      = GetPropAsString(el, "payment_status")?? GetPropAsString(el, "status");
        var stCurrency    = GetPropAsString(el, "pay_currency")  ?? GetPropAsString(el, "payCurrency");
        var moAmount      = GetPropAsDecimal(el, "price_amount");
        var moActuallyPaid= GetPropAsDecimal(el, "actually_paid");
        var dtCreatedAt   = GetPropAsDateTime(el, "created_at");      

        var item = new TNowPaymentItem
        {           
            PaymentId = moId,
            InvoiceId = moInvoiceId,
            OrderId = moOrderId,
            PaymentStatus = stStatus,
            PayCurrency = stCurrency,
            PriceAmount = moAmount,
            ActuallyPaid = moActuallyPaid,
            CreatedAt = dtCreatedAt
        };         

        return item;
    }

    // Return the most recent matching payment (paid preferred, then newest by created_at, then id)
    public async Task<TNowPaymentItem?> GetLatestPaymentAsync(string invoiceId, string machineId)
    {
        // Invoice id wins; the machine id is matched against order_id only when no invoice id is
        // given.
        bool filterByInvoice = !string.IsNullOrWhiteSpace(invoiceId);
        bool filterByOrder = !filterByInvoice && !string.IsNullOrWhiteSpace(machineId);
        if (!filterByInvoice && !filterByOrder) return null;

        var matches = new List<TNowPaymentItem>();

        int page = 0;
        // Scans at most three pages of 50, so matches older than the first 150 rows are never
        // seen.
        while (page < 3)
        {
            var url = $"v1/payment?limit={50}&page={page}&sortBy=created_at&orderBy=asc";

            using var resp = await _http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) break; // stop on failure

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                break;

            int countThisPage = 0;

            foreach (var el in data.EnumerateArray())
            {
                // support both snake_case and camelCase property names
                var elInvoiceId = GetPropAsString(el, "invoice_id") ?? GetPropAsString(el, "invoiceId");
                var elOrderId = GetPropAsString(el, "order_id") ?? GetPropAsString(el, "orderId");

                if (filterByInvoice && !string.Equals(elInvoiceId, invoiceId, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (filterByOrder && !string.Equals(elOrderId, machineId, StringComparison.OrdinalIgnoreCase))
                    continue;

                // parse the element into a TNowPaymentItem
                var item = ParseNowPaymentItem(el);
                if (item != null)
                {
                    matches.Add(item);
                    countThisPage++;
                }
            }

            // stop if nothing matched on this page and it was the last page
            if (countThisPage == 0 && data.GetArrayLength() < 50)
                break;

            page++;
        }

        if (matches.Count == 0) return null;

        // Choose best candidate: prefer paid statuses first, then newest CreatedAt, then highest Id
        return matches
            .OrderByDescending(m => mIsPaidStatus(m.PaymentStatus))
            .ThenByDescending(m => m.CreatedAt)
            .ThenByDescending(m => m.PaymentId, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Signs in with account credentials; throws with the body text on a non-success status. The
    /// returned token's expiry is reset at receipt.
    /// </summary>
    public async Task<TBearerToken> GetJwtAsync(string email, string password, CancellationToken ct = default)
    {
        // Build body
        var body = new { email = email, password = password };
        var json = JsonSerializer.Serialize(body);

        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var resp = await _http.PostAsync("v1/auth", content, ct).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Auth failed: {text}");       

        TBearerToken lToken = JsonSerializer.Deserialize<TBearerToken>(text, JsonOpts);
        lToken.mSetTimeExpiration();

        return lToken;
    }

    /// <summary>
    /// Looks only at the first 50 rows and returns the first whose order_id equals the machine id,
    /// case-insensitively, in server order rather than newest.
    /// </summary>
    public async Task<TNowPaymentItem?> GetPaymentsAsync(string machineid)
    {
        var url =$"v1/payment?limit={50}&page={0}";

        var json = await _http.GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);

        var payments = new List<TNowPaymentItem>();
        var data = doc.RootElement.GetProperty("data");

        foreach (var el in data.EnumerateArray())
        {
            var item = JsonSerializer.Deserialize<TNowPaymentItem>(el.GetRawText());
            
            if (item != null)
                payments.Add(item);
        }

        if (payments.Count>0)            
            return payments.Find(a => string.Equals(a.OrderId, machineid, StringComparison.OrdinalIgnoreCase));

        return null;
    }

    /// <summary>
    /// Normalize common userinput pay_currency values to NowPayments expected tokens.
    /// e.g. "usdt-tron" -> "usdttrc20", "usdt-erc20" -> "usdterc20", "usdt-bep20" -> "usdtbsc", "btc" stays "btc".
    /// Throws ArgumentException if invalid.
    /// </summary>
    public static string? NormalizePayCurrency(string v)
    {
        // Empty input yields null so the field is omitted; known aliases map to gateway tokens,
        // and anything else must be plain lower-case letters and digits after trimming.
        if (string.IsNullOrWhiteSpace(v)) return null;
        v = v.Trim().ToLowerInvariant();

        // USDT / TRC20 aliases
        if (v == "usdt-tron" || v == "usdt_tron" || v == "usdt (trc20)" || v == "usdt trc20" || v == "usdttrc20" || v == "trc20" || v == "tron")
            return "usdttrc20";

        // USDT / ERC20 aliases
        if (v == "usdt-erc20" || v == "usdt_erc20" || v == "usdt (erc20)" || v == "usdt erc20" || v == "usdterc20" || v == "erc20" || v == "ethereum")
            return "usdterc20";

        // USDT / BEP20 aliases
        if (v == "usdt-bep20" || v == "usdt_bep20" || v == "usdt (bep20)" || v == "usdt bep20" || v == "usdtbsc" || v == "bep20" || v == "bsc" || v == "binance smart chain")
            return "usdtbsc";

        // BNB / BSC aliases
        if (v == "bnb-bsc" || v == "bnb_bsc" || v == "bnb (bsc)" || v == "bnb bsc" || v == "bnbbsc")
            return "bnbbsc";

        // numeric/alpha tokens: allow alphanumeric tokens (btc, eth, usdt, trx, bsc wallet id, etc.)
        for (int i = 0; i < v.Length; i++)
        {
            char c = v[i];
            bool isAlpha = (c >= 'a' && c <= 'z');
            bool isDigit = (c >= '0' && c <= '9');
            if (!isAlpha && !isDigit)
                throw new ArgumentException("pay_currency must be alphanumeric, e.g. usdttrc20 / usdterc20 / usdtbsc / btc / eth");
        }

        return v;
    }

   
    /// <summary>
    /// Creates a NOWPayments invoice.
    /// </summary>
    public async Task<TNowPaymentsInvoiceResponse> CreateInvoiceAsync(TNowPaymentsInvoiceRequest request, CancellationToken ct = default)
    {
        // Checked before any network call so bad requests never reach the gateway.
        if (request.PriceAmount <= 0m) throw new ArgumentException("PriceAmount must be > 0.");
        if (string.IsNullOrWhiteSpace(request.PriceCurrency))
            throw new ArgumentException("PriceCurrency is required.");

        var json = JsonSerializer.Serialize(request, JsonOpts);

        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var resp = await _http.PostAsync("v1/invoice", content, ct).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
            throw new Exception($"NOWPayments error: {text}");

        var result = JsonSerializer.Deserialize<TNowPaymentsInvoiceResponse>(text, JsonOpts)
               ?? throw new Exception("Failed to parse NOWPayments response.");

        result.PaymentStatus = string.IsNullOrEmpty(result.PaymentStatus) ? "created" : result.PaymentStatus;
        
        return result;
    }

    /// <summary>
    /// Case-insensitive reads and null-omitting writes, shared by auth and invoice calls.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private void Dispose(bool disposing)
    {
        if (!disposedValue)
        {           
            disposedValue = true;
        }
    }

    public void Dispose()
    {       
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
