/*
 * Defines the wire shapes for a message channel. The envelope carries a version, an id, a type,
 * timestamps and an undecoded JSON payload, and the payload classes are shapes that payload can be
 * read into. A batch payload nests further envelopes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BridaVio.Futures.Core.Models.MessageChannel;

public sealed class RenlevexMessageChannelEnvelope
{
    public int Version { get; set; }

    public Guid MessageId { get; set; }

    public RenlevexMessageChannelType Type { get; set; }

    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// Null means that no expiry is set; there is no expiry check in this file.
    /// </summary>
    public DateTime? ExpiresUtc { get; set; }

    /// <summary>
    /// Kept as a raw JsonElement so it can be deserialized later. An unset value is
    /// default(JsonElement), whose ValueKind is Undefined.
    /// </summary>
    public JsonElement Payload { get; set; }
}

public sealed class RenlevexBatchMessagePayload
{
    public List<RenlevexMessageChannelEnvelope> Messages { get; set; }

    public RenlevexBatchMessagePayload()
    {
        // Created up front, so a new batch has an empty list rather than null.
        Messages = new List<RenlevexMessageChannelEnvelope>();
    }
}

public sealed class RenlevexAdvisoryMessagePayload
{
    public string? Title { get; set; }

    public string? Message { get; set; }

    public string? Category { get; set; }

    public int DisplaySeconds { get; set; }

    public string? ActionText { get; set; }

    public string? ActionUrl { get; set; }
}

public sealed class RenlevexPackagePricingPayload
{
    public string? Currency { get; set; }

    public decimal Trial { get; set; }

    public decimal Subscription1Month { get; set; }

    public decimal Subscription3Months { get; set; }

    public decimal Subscription12Months { get; set; }

    public int PerformancePercentage { get; set; }
}

public sealed class RenlevexTradingControlPayload
{
    public bool AllowNewTrades { get; set; }

    public string? Reason { get; set; }

    public bool DisplayMessage { get; set; }
}
