/*
 * Holds the message-channel state that the store persists: processed message IDs, the new-trade
 * switch with its reason and time, and the last package pricing with its time.
 */
using System;
using System.Collections.Generic;
using BridaVio.Futures.Core.Models.MessageChannel;

namespace BridaVio.Futures.Integration.MessageChannel
{
    public sealed class RenlevexMessageChannelState
    {
        /// <summary>
        /// The defaults are an empty ID list and trading allowed; the store also falls back to this
        /// constructor when there is no saved state.
        /// </summary>
        public RenlevexMessageChannelState()
        {
            ProcessedMessageIds = new List<Guid>();
            AllowNewTrades = true;
        }

        /// <summary>
        /// The store keeps this list in insertion order and trims it to the newest 200 IDs.
        /// </summary>
        public List<Guid> ProcessedMessageIds { get; set; }
        public bool AllowNewTrades { get; set; }
        public string TradingControlReason { get; set; }
        public DateTime? TradingControlUpdatedUtc { get; set; }

        // Persist the last accepted pricing so restarts do not lose the current package state.
        public RenlevexPackagePricingPayload PackagePricing { get; set; }
        public DateTime? PackagePricingUpdatedUtc { get; set; }
    }
}
