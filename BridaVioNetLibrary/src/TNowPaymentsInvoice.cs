using System;
using System.Text.Json.Serialization;


/// <summary>
/// Request body for invoice creation; null optional fields are left out when serialized with the
/// client's options.
/// </summary>
public sealed class TNowPaymentsInvoiceRequest
{
    [JsonPropertyName("price_amount")]
    public decimal PriceAmount { get; set; }

    [JsonPropertyName("price_currency")]
    public string PriceCurrency { get; set; } = "USD";

    /// <summary>
    /// Output of NormalizePayCurrency fits here; null lets the payer choose.
    /// </summary>
    [JsonPropertyName("pay_currency")]
    public string? PayCurrency { get; set; }

    [JsonPropertyName("order_id")]
    public string? OrderId { get; set; }

    [JsonPropertyName("order_description")]
    public string? OrderDescription { get; set; }

    [JsonPropertyName("ipn_callback_url")]
    public string? IpnCallbackUrl { get; set; }

    [JsonPropertyName("success_url")]
    public string? SuccessUrl { get; set; }

    [JsonPropertyName("cancel_url")]
    public string? CancelUrl { get; set; }

    [JsonPropertyName("is_fee_paid_by_user")]
    public bool? IsFeePaidByUser { get; set; }

    [JsonPropertyName("partially_paid")]
    public bool? PartiallyPaid { get; set; }

    [JsonPropertyName("is_fixed_rate")]
    public bool? IsFixedRate { get; set; }

    [JsonPropertyName("expiration_seconds")]
    public int? ExpirationSeconds { get; set; }

    [JsonPropertyName("metadata")]
    public object? Metadata { get; set; } 
    
}

/// <summary>
/// One payment row from the gateway's payment list; names map the snake_case fields of that
/// response.
/// </summary>
public class TNowPaymentItem
{
    [JsonPropertyName("payment_id")]  public string PaymentId  { get; set; }
    [JsonPropertyName("invoice_id")]  public string InvoiceId  { get; set; }
    [JsonPropertyName("order_id")]    public string OrderId    { get; set; }   
    /// <summary>
    /// Compared by mIsPaidStatus, which treats confirmed, finished and completed as paid,
    /// case-insensitively.
    /// </summary>
    [JsonPropertyName("payment_status")] public string PaymentStatus { get; set; } 
    [JsonPropertyName("pay_currency")] public string PayCurrency { get; set; }
    [JsonPropertyName("price_amount")] public decimal PriceAmount { get; set; }    
    [JsonPropertyName("actually_paid")] public decimal ActuallyPaid { get; set; }
    [JsonPropertyName("created_at")]  public DateTime CreatedAt  { get; set; }
}

/// <summary>
/// Invoice creation reply; Id is the invoice id later used to look up payments.
/// </summary>
public sealed class TNowPaymentsInvoiceResponse
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Filled with "created" by CreateInvoiceAsync when the gateway omits it.
    /// </summary>
    [JsonPropertyName("payment_status")]
    public string PaymentStatus { get; set; } = default!;

    [JsonPropertyName("invoice_url")]
    public string InvoiceUrl { get; set; } = string.Empty;

    [JsonPropertyName("order_id")]
    public string? OrderId { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; }   
   
}
