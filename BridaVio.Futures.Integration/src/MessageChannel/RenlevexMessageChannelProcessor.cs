/*
 * Parses administrative messages from a JSON string, applies them to the local store and raises a
 * typed event for each message kind. Each envelope must be version 1 with a non-empty MessageId.
 * IDs the store already holds are skipped, expired messages are recorded without being applied,
 * and the rest are dispatched on Type. A batch envelope carries child envelopes that pass through
 * the same checks, one level deep. A message's ID is recorded only after it has been applied and
 * its handlers have returned without throwing, so a failed message is applied again if it is
 * redelivered.
 */
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models.MessageChannel;
using MeldaNo.Logger;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVio.Futures.Integration.MessageChannel
{
    /// <summary>
    /// Processes administrative MessageChannel messages and exposes typed callbacks.
    /// </summary>
    public sealed class RenlevexMessageChannelProcessor : IRenlevexMessageChannelService
    {
        private readonly RenlevexMessageChannelStore _store;
        /// <summary>
        /// Property names are matched case-insensitively and enums are accepted as strings; the
        /// same options serve the envelope and every payload.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;

        public RenlevexMessageChannelProcessor(RenlevexMessageChannelStore store)
        {
            if (store == null)
                throw new ArgumentNullException("store");

            _store = store;

            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            _jsonOptions.Converters.Add(new JsonStringEnumConverter());
        }

        /// <summary>
        /// Removes all subscribers from the three events. Later messages still update the store but
        /// notify no one.
        /// </summary>
        public void ClearEventHandlers()
        {
            AdvisoryReceived = null;
            PackagePricingChanged = null;
            TradingControlChanged = null;
        }

        public event Action<RenlevexAdvisoryMessagePayload> AdvisoryReceived;

        public event Action<RenlevexPackagePricingPayload> PackagePricingChanged;

        public event Action<RenlevexTradingControlPayload> TradingControlChanged;

        /// <summary>
        /// Reads the store on every access, so the value follows the latest trading-control message
        /// and is true when none has been recorded.
        /// </summary>
        public bool AllowNewTrades
        {
            get { return _store.CurrentState.AllowNewTrades; }
        }

        public string TradingControlReason
        {
            get { return _store.CurrentState.TradingControlReason; }
        }

        public RenlevexPackagePricingPayload CurrentPackagePricing
        {
            get { return _store.CurrentState.PackagePricing; }
        }

        /// <summary>
        /// The work runs synchronously and a completed task is returned. Blank input and JSON that
        /// fails to parse are ignored or logged rather than thrown; only a cancellation request
        /// throws, also one seen between the children of a batch.
        /// </summary>
        public Task ProcessAsync(string messageChannel, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(messageChannel))
                return Task.CompletedTask;

            RenlevexMessageChannelEnvelope envelope;
            try
            {
                envelope = JsonSerializer.Deserialize<RenlevexMessageChannelEnvelope>(messageChannel, _jsonOptions);
            }
            catch (Exception ex)
            {
                TLogger.mLog("[MessageChannel] Invalid message format. Error=" + ex.Message);
                return Task.CompletedTask;
            }

            if (envelope == null)
                return Task.CompletedTask;

            // The top-level call allows one batch level. The success flag is dropped because
            // failures are already logged.
            ProcessEnvelope(envelope, ct, true);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true when the message is handled now, was handled earlier, or has expired.
        /// Returns false when it is rejected or fails, and then its ID stays unrecorded.
        /// </summary>
        private bool ProcessEnvelope(RenlevexMessageChannelEnvelope envelope, CancellationToken ct, bool allowBatch)
        {
            ct.ThrowIfCancellationRequested();

            if (envelope == null)
                return false;

            if (envelope.Version != 1)
            {
                TLogger.mLog("[MessageChannel] Unsupported version. Version=" + envelope.Version);
                return false;
            }

            if (envelope.MessageId == Guid.Empty)
            {
                TLogger.mLog("[MessageChannel] Message rejected. MessageId is empty.");
                return false;
            }

            // A duplicate delivery counts as success without running handlers again.
            if (_store.WasProcessed(envelope.MessageId))
                return true;

            if (envelope.ExpiresUtc.HasValue)
            {
                // An ExpiresUtc of Unspecified kind is read as UTC. An expiry equal to the current
                // instant already counts as expired, and the ID is recorded so the message is not
                // examined again.
                DateTime expiresUtc = NormalizeUtc(envelope.ExpiresUtc.Value);
                if (expiresUtc <= DateTime.UtcNow)
                {
                    TLogger.mLog("[MessageChannel] Expired message ignored. MessageId=" + envelope.MessageId);
                    _store.MarkProcessed(envelope.MessageId);
                    return true;
                }
            }

            bool success = false;

            // Any exception from payload parsing, validation, the store or a handler is caught
            // below and yields false. By then the store may already hold the new value, but the ID
            // stays unrecorded. Inside a batch, a cancellation raised between children is not
            // caught there; it is thrown to the caller.
            try
            {
                switch (envelope.Type)
                {
                    case RenlevexMessageChannelType.Advisory:
                        success = ProcessAdvisory(envelope);
                        break;

                    case RenlevexMessageChannelType.PackagePricing:
                        success = ProcessPackagePricing(envelope);
                        break;

                    case RenlevexMessageChannelType.TradingControl:
                        success = ProcessTradingControl(envelope);
                        break;

                    case RenlevexMessageChannelType.Batch:
                        if (!allowBatch)
                            throw new InvalidOperationException("Nested MessageChannel batches are not allowed.");

                        success = ProcessBatch(envelope, ct);
                        break;

                    // An unknown type leaves success false, so the message is logged but not
                    // recorded and is examined again if redelivered.
                    default:
                        TLogger.mLog("[MessageChannel] Unknown message type. MessageId=" + envelope.MessageId + ", Type=" + envelope.Type);
                        break;
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                TLogger.mLog("[MessageChannel] Processing failed. MessageId=" + envelope.MessageId + ", Type=" + envelope.Type + ", Error=" + ex.Message);
                return false;
            }

            if (success)
                _store.MarkProcessed(envelope.MessageId);

            return success;
        }

        /// <summary>
        /// Children run in order, and each success is recorded under the child's own ID, so a
        /// redelivered batch skips its completed children. The parent ID is recorded only when
        /// every child succeeded. A null child or a nested batch counts as a failure but does not
        /// stop the remaining children. An empty list throws, and the caller reports it as a
        /// failure.
        /// </summary>
        private bool ProcessBatch(RenlevexMessageChannelEnvelope envelope, CancellationToken ct)
        {
            RenlevexBatchMessagePayload payload = DeserializePayload<RenlevexBatchMessagePayload>(envelope);

            if (payload == null)
                return false;

            if (payload.Messages == null || payload.Messages.Count == 0)
                throw new InvalidOperationException("Batch message contains no messages.");

            bool allSucceeded = true;

            TLogger.mLog("[MessageChannel] Batch received. MessageId=" + envelope.MessageId + ", Count=" + payload.Messages.Count);

            foreach (RenlevexMessageChannelEnvelope child in payload.Messages)
            {
                ct.ThrowIfCancellationRequested();

                if (child == null)
                {
                    allSucceeded = false;
                    continue;
                }

                if (child.Type == RenlevexMessageChannelType.Batch)
                {
                    TLogger.mLog("[MessageChannel] Nested batch rejected. ParentMessageId=" + envelope.MessageId + ", ChildMessageId=" + child.MessageId);
                    allSucceeded = false;
                    continue;
                }

                // Passing false makes ProcessEnvelope throw if a batch ever reaches it from here,
                // a second guard behind the check above.
                bool ok = ProcessEnvelope(child, ct, false);

                if (!ok)
                    allSucceeded = false;
            }

            if (allSucceeded)
                TLogger.mLog("[MessageChannel] Batch processed successfully. MessageId=" + envelope.MessageId);
            else
                TLogger.mLog("[MessageChannel] Batch partially processed. MessageId=" + envelope.MessageId);

            return allSucceeded;
        }

        private bool ProcessAdvisory(RenlevexMessageChannelEnvelope envelope)
        {
            RenlevexAdvisoryMessagePayload payload = DeserializePayload<RenlevexAdvisoryMessagePayload>(envelope);

            if (payload == null)
                return false;

            // Rejected only when both the title and the message are blank; either one is enough.
            if (string.IsNullOrWhiteSpace(payload.Title) && string.IsNullOrWhiteSpace(payload.Message))
                throw new InvalidOperationException("Advisory message has no title or message.");

            // A display time of zero or less becomes 10 before handlers see the payload.
            if (payload.DisplaySeconds <= 0)
                payload.DisplaySeconds = 10;

            TLogger.mLog("[MessageChannel] Advisory received. MessageId=" + envelope.MessageId + ", Category=" + payload.Category + ", Title=" + payload.Title);

            Action<RenlevexAdvisoryMessagePayload> handler = AdvisoryReceived;

            if (handler != null)
                handler(payload);

            return true;
        }

        private bool ProcessPackagePricing(RenlevexMessageChannelEnvelope envelope)
        {
            RenlevexPackagePricingPayload pricing = DeserializePayload<RenlevexPackagePricingPayload>(envelope);

            if (pricing == null)
                return false;

            ValidatePricing(pricing);

            // A CreatedUtc left at its default value is stamped with the current time. The store
            // is updated before the event fires, so a handler reading CurrentPackagePricing sees
            // the new values.
            DateTime createdUtc = envelope.CreatedUtc == default(DateTime)
                ? DateTime.UtcNow
                : NormalizeUtc(envelope.CreatedUtc);

            _store.SetPackagePricing(pricing, createdUtc);

            TLogger.mLog("[MessageChannel] Package pricing updated. MessageId=" + envelope.MessageId + ", Currency=" + pricing.Currency);

            Action<RenlevexPackagePricingPayload> handler = PackagePricingChanged;

            if (handler != null)
                handler(pricing);

            return true;
        }

        private bool ProcessTradingControl(RenlevexMessageChannelEnvelope envelope)
        {
            RenlevexTradingControlPayload payload = DeserializePayload<RenlevexTradingControlPayload>(envelope);

            if (payload == null)
                return false;

            DateTime createdUtc = envelope.CreatedUtc == default(DateTime)
                ? DateTime.UtcNow
                : NormalizeUtc(envelope.CreatedUtc);

            // Stored before handlers run, so AllowNewTrades already reflects this message inside a
            // TradingControlChanged handler.
            _store.SetTradingControl(payload.AllowNewTrades, payload.Reason, createdUtc);

            TLogger.mLog("[MessageChannel] Trading control updated. MessageId=" + envelope.MessageId + ", AllowNewTrades=" + payload.AllowNewTrades + ", Reason=" + payload.Reason);

            Action<RenlevexTradingControlPayload> handler = TradingControlChanged;

            if (handler != null)
                handler(payload);

            return true;
        }

        /// <summary>
        /// Re-reads the envelope's raw JSON element as text and parses it with the same options. A
        /// payload that parses to null throws, and the caller reports that as a failure.
        /// </summary>
        private T DeserializePayload<T>(RenlevexMessageChannelEnvelope envelope) where T : class
        {
            string rawPayload = envelope.Payload.GetRawText();

            if (string.IsNullOrWhiteSpace(rawPayload))
                throw new InvalidOperationException("Message payload is empty.");

            T value = JsonSerializer.Deserialize<T>(rawPayload, _jsonOptions);

            if (value == null)
                throw new InvalidOperationException("Unable to deserialize message payload.");

            return value;
        }

        /// <summary>
        /// Currency must be non-blank, all four prices must be zero or more, and the performance
        /// percentage must lie between 0 and 100 inclusive.
        /// </summary>
        private static void ValidatePricing(RenlevexPackagePricingPayload pricing)
        {
            if (pricing == null)
                throw new ArgumentNullException("pricing");

            if (string.IsNullOrWhiteSpace(pricing.Currency))
                throw new InvalidOperationException("Package pricing currency is required.");

            if (pricing.Trial < 0)
                throw new InvalidOperationException("Trial price cannot be negative.");

            if (pricing.Subscription1Month < 0)
                throw new InvalidOperationException("1 month price cannot be negative.");

            if (pricing.Subscription3Months < 0)
                throw new InvalidOperationException("3 month price cannot be negative.");

            if (pricing.Subscription12Months < 0)
                throw new InvalidOperationException("12 month price cannot be negative.");

            if (pricing.PerformancePercentage < 0 || pricing.PerformancePercentage > 100)
                throw new InvalidOperationException("Performance fee must be between 0 and 100.");
        }

        /// <summary>
        /// Utc values pass through, and Local values are converted. Unspecified values are
        /// relabeled as UTC without shifting, so 10:00 Unspecified becomes 10:00 UTC.
        /// </summary>
        private static DateTime NormalizeUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
                return value;

            if (value.Kind == DateTimeKind.Local)
                return value.ToUniversalTime();

            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
