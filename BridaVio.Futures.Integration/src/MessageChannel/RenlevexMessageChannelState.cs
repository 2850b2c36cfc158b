/*
 * Serializable snapshot of the message channel state, which the store encrypts to disk and the
 * processor reads from.
 */
using BridaVio.Futures.Core.Models.MessageChannel;
using System;
using System.Collections.Generic;

namespace BridaVio.Futures.Integration.MessageChannel
{
    /// <summary>
    /// Local persisted state for the Futures client.
    /// </summary>
    public sealed class RenlevexMessageChannelState
    {
        /// <summary>
        /// These defaults also apply when System.Text.Json creates a loaded object, so properties
        /// absent from the file keep trading allowed and an empty ID list.
        /// </summary>
        public RenlevexMessageChannelState()
        {
            ProcessedMessageIds = new List<Guid>();
            AllowNewTrades = true;
        }

        public List<Guid> ProcessedMessageIds { get; set; }

        public bool AllowNewTrades { get; set; }

        public RenlevexPackagePricingPayload PackagePricing { get; set; }

        public DateTime? PackagePricingUpdatedUtc { get; set; }

        public DateTime? TradingControlUpdatedUtc { get; set; }

        public string TradingControlReason { get; set; }
    }
}
