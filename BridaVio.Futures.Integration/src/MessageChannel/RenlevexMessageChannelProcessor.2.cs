/*
 * Turns JSON envelope text into stored state and events. ProcessAsync parses the text and passes
 * the envelope to ProcessEnvelope, which checks version, id, duplicates and expiry, then
 * dispatches by type to the advisory, pricing, trading-control or batch handler. A batch feeds
 * each child back through ProcessEnvelope with nesting turned off. The store is the shared state:
 * it records processed ids and holds the trading control and pricing that the properties read. An
 * id is marked only on success or expiry, so a failed message can be retried. All work runs
 * synchronously, and each returned task is already complete.
 */
using MeldaNo.Logger;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models.MessageChannel;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVio.Futures.Integration.MessageChannel
{
	/// <summary>
	/// Receives RENLEVEX MessageChannel text envelopes.
	///
	/// Intentionally does NOT know about ClientDir, ConnectString, filesystem paths,
	/// browser, ServerCRUD, websockets, email, or database implementation details.
	///
	/// The future mechanism layer may decide which textual source is passed here:
	/// file, WebSocket, SMTP/IMAP mailbox, database, or any other transport.
	/// </summary>
	public sealed class RenlevexMessageChannelProcessor : IRenlevexMessageChannelService
	{
		private readonly RenlevexMessageChannelStore _store;
		/// <summary>
		/// Case-insensitive property names plus string enums, used for the envelope and for every
		/// payload.
		/// </summary>
		private readonly JsonSerializerOptions _jsonOptions;

		public RenlevexMessageChannelProcessor(RenlevexMessageChannelStore store)
		{
			if (store == null)
				throw new ArgumentNullException(nameof(store));

			_store = store;
			_jsonOptions = new JsonSerializerOptions
			{
				PropertyNameCaseInsensitive = true
			};
			// Lets enum fields such as the envelope type be read from their names as well as from
			// numbers.
			_jsonOptions.Converters.Add(new JsonStringEnumConverter());
		}

		/// <summary>
		/// Clears UI subscribers without touching the singleton processor state.
		/// Useful if the same processor has to be re-initialized by a caller.
		/// </summary>
		public void ClearEventHandlers()
		{
			// Nulling the events from inside the class drops all subscribers at once. The store
			// and its processed ids are left as they are.
			AdvisoryReceived = null;
			PackagePricingChanged = null;
			TradingControlChanged = null;
		}

		public event Action<RenlevexAdvisoryMessagePayload> AdvisoryReceived;
		public event Action<RenlevexPackagePricingPayload> PackagePricingChanged;
		public event Action<RenlevexTradingControlPayload> TradingControlChanged;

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
		/// Processes one JSON envelope. The caller is responsible for reading from
		/// any source/channel and passing complete text here.
		/// </summary>
		public Task ProcessAsync(string messageChannel, CancellationToken ct)
		{
			// A token that is already cancelled throws synchronously from the call itself, not
			// through the returned task.
			ct.ThrowIfCancellationRequested();

			// Empty or whitespace text is dropped silently, without a log entry.
			if (string.IsNullOrWhiteSpace(messageChannel))
				return Task.CompletedTask;

			RenlevexMessageChannelEnvelope envelope;

			try
			{
				// Malformed JSON is logged and swallowed here, so parse errors never reach the
				// caller as exceptions.
				envelope = JsonSerializer.Deserialize<RenlevexMessageChannelEnvelope>(messageChannel, _jsonOptions);
			}
			catch (Exception exc)
			{
				TLogger.mLog("[MessageChannel] Invalid message format. Error=" + exc.Message);
				return Task.CompletedTask;
			}

			if (envelope == null)
				return Task.CompletedTask;

			ProcessEnvelope(envelope, ct, allowBatch: true);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Returns true when the message needs no further delivery: it was handled, already
		/// processed, or expired. Returns false for rejections and failures, and the batch handler
		/// turns that into a partial result.
		/// </summary>
		private bool ProcessEnvelope(RenlevexMessageChannelEnvelope envelope, CancellationToken ct, bool allowBatch)
		{
			ct.ThrowIfCancellationRequested();

			if (envelope == null)
				return false;

			// Only version 1 is accepted. Other versions are rejected and are not marked
			// processed.
			if (envelope.Version != 1)
			{
				TLogger.mLog("[MessageChannel] Unsupported version. Version=" + envelope.Version);
				return false;
			}

			// The id is the duplicate-detection key, so an empty id is rejected before the store
			// is consulted.
			if (envelope.MessageId == Guid.Empty)
			{
				TLogger.mLog("[MessageChannel] Message rejected. MessageId is empty.");
				return false;
			}

			// Idempotent processing for duplicate deliveries.
			if (_store.WasProcessed(envelope.MessageId))
				return true;

			// An expiry equal to the current UTC time already counts as expired. Expired ids are
			// marked processed, so a redelivery is skipped as a duplicate.
			if (envelope.ExpiresUtc.HasValue && NormalizeUtc(envelope.ExpiresUtc.Value) <= DateTime.UtcNow)
			{
				TLogger.mLog("[MessageChannel] Expired message ignored. MessageId=" + envelope.MessageId);
				_store.MarkProcessed(envelope.MessageId);
				return true;
			}

			// Stays false for an unknown type, so such a message is logged, left unmarked, and
			// reported as failed.
			bool success = false;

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

					default:
						TLogger.mLog("[MessageChannel] Unknown message type. MessageId=" + envelope.MessageId + ", Type=" + envelope.Type);
						break;
				}
			}
			catch (Exception exc) when (!(exc is OperationCanceledException && ct.IsCancellationRequested))
			{
				// Exceptions from handlers, including the InvalidOperationException thrown for bad
				// payloads, become false here. Only a cancellation raised by this token escapes
				// the filter and propagates.
				TLogger.mLog("[MessageChannel] Processing failed. MessageId=" + envelope.MessageId + ", Type=" + envelope.Type + ", Error=" + exc.Message);
				return false;
			}

			// Marking only after success leaves a failed id eligible for a later retry with the
			// same MessageId.
			if (success)
				_store.MarkProcessed(envelope.MessageId);

			return success;
		}

		private bool ProcessBatch(RenlevexMessageChannelEnvelope envelope, CancellationToken ct)
		{
			RenlevexBatchMessagePayload payload = this.DeserializePayload<RenlevexBatchMessagePayload>(envelope);
			if (payload == null)
				return false;

			// An empty batch throws, and the catch in ProcessEnvelope turns that into false, so
			// the batch id stays unmarked.
			if (payload.Messages == null || payload.Messages.Count == 0)
				throw new InvalidOperationException("Batch message contains no messages.");

			bool allSuccess = true;
			TLogger.mLog("[MessageChannel] Batch received. MessageId=" + envelope.MessageId + ", Count=" + payload.Messages.Count);

			// Children run in order, and each is marked on its own. For example, with children A,
			// B and C where B fails, the batch returns false. On redelivery A and C are skipped as
			// duplicates and only B runs again.
			foreach (RenlevexMessageChannelEnvelope child in payload.Messages)
			{
				// Cancellation between children escapes ProcessEnvelope's catch filter and
				// propagates, leaving the batch unmarked.
				ct.ThrowIfCancellationRequested();

				if (child == null)
				{
					allSuccess = false;
					continue;
				}

				// A nested batch is logged and counted as a failure here, so the remaining
				// children still run.
				if (child.Type == RenlevexMessageChannelType.Batch)
				{
					TLogger.mLog("[MessageChannel] Nested batch rejected. ParentMessageId=" + envelope.MessageId + ", ChildMessageId=" + child.MessageId);
					allSuccess = false;
					continue;
				}

				if (!ProcessEnvelope(child, ct, allowBatch: false))
					allSuccess = false;
			}

			if (allSuccess)
				TLogger.mLog("[MessageChannel] Batch processed successfully. MessageId=" + envelope.MessageId);
			else
				TLogger.mLog("[MessageChannel] Batch partially processed. MessageId=" + envelope.MessageId);

			return allSuccess;
		}

		private bool ProcessAdvisory(RenlevexMessageChannelEnvelope envelope)
		{
			RenlevexAdvisoryMessagePayload payload = this.DeserializePayload<RenlevexAdvisoryMessagePayload>(envelope);
			if (payload == null)
				return false;

			// An advisory needs a title or a message. Either one alone is enough.
			if (string.IsNullOrWhiteSpace(payload.Title) && string.IsNullOrWhiteSpace(payload.Message))
				throw new InvalidOperationException("Advisory message has no title or message.");

			// A zero or negative display time becomes 10 seconds, and subscribers receive the
			// adjusted payload object.
			if (payload.DisplaySeconds <= 0)
				payload.DisplaySeconds = 10;

			TLogger.mLog("[MessageChannel] Advisory received. MessageId=" + envelope.MessageId + ", Category=" + payload.Category + ", Title=" + payload.Title);

			// Copying the event into a local keeps a concurrent ClearEventHandlers from nulling it
			// between the check and the call.
			Action<RenlevexAdvisoryMessagePayload> advisoryHandler = AdvisoryReceived;
			if (advisoryHandler != null)
				advisoryHandler(payload);

			return true;
		}

		private bool ProcessPackagePricing(RenlevexMessageChannelEnvelope envelope)
		{
			RenlevexPackagePricingPayload pricing = this.DeserializePayload<RenlevexPackagePricingPayload>(envelope);
			if (pricing == null)
				return false;

			// Validation throws before the store is touched, so invalid pricing leaves the current
			// pricing unchanged.
			ValidatePricing(pricing);

			// An envelope carrying the default DateTime as its creation time is stamped with the
			// current UTC time instead.
			DateTime updatedUtc = envelope.CreatedUtc == default(DateTime)
			   ? DateTime.UtcNow
			   : NormalizeUtc(envelope.CreatedUtc);

			_store.SetPackagePricing(pricing, updatedUtc);

			TLogger.mLog("[MessageChannel] Package pricing updated. MessageId=" + envelope.MessageId + ", Currency=" + pricing.Currency);

			Action<RenlevexPackagePricingPayload> pricingHandler = PackagePricingChanged;
			if (pricingHandler != null)
				pricingHandler(pricing);

			return true;
		}

		private bool ProcessTradingControl(RenlevexMessageChannelEnvelope envelope)
		{
			RenlevexTradingControlPayload payload = this.DeserializePayload<RenlevexTradingControlPayload>(envelope);
			if (payload == null)
				return false;

			DateTime updatedUtc = envelope.CreatedUtc == default(DateTime)
			   ? DateTime.UtcNow
			   : NormalizeUtc(envelope.CreatedUtc);

			// The store is updated before subscribers are notified.
			_store.SetTradingControl(payload.AllowNewTrades, payload.Reason, updatedUtc);

			TLogger.mLog(
               "[MessageChannel] Trading control updated. " +
                "MessageId=" + envelope.MessageId +
                ", AllowNewTrades=" + payload.AllowNewTrades +
                ", Reason=" + payload.Reason);

			Action<RenlevexTradingControlPayload> tradingHandler = TradingControlChanged;
			if (tradingHandler != null)
				tradingHandler(payload);

			return true;
		}

		private T DeserializePayload<T>(RenlevexMessageChannelEnvelope envelope) where T : class
		{
			// The payload element is turned back into JSON text and deserialized again, with the
			// same options, into the handler's own type.
			string rawPayload = envelope.Payload.GetRawText();
			if (string.IsNullOrWhiteSpace(rawPayload))
				throw new InvalidOperationException("Message payload is empty.");

			T payload = JsonSerializer.Deserialize<T>(rawPayload, _jsonOptions);
			if (payload == null)
				throw new InvalidOperationException("Unable to deserialize message payload.");

			return payload;
		}

		private static void ValidatePricing(RenlevexPackagePricingPayload pricing)
		{
			if (pricing == null)
				throw new ArgumentNullException(nameof(pricing));

			if (string.IsNullOrWhiteSpace(pricing.Currency))
				throw new InvalidOperationException("Package pricing currency is required.");

			if (pricing.Trial < 0m)
				throw new InvalidOperationException("Trial price cannot be negative.");

			if (pricing.Subscription1Month < 0m)
				throw new InvalidOperationException("1 month price cannot be negative.");

			if (pricing.Subscription3Months < 0m)
				throw new InvalidOperationException("3 month price cannot be negative.");

			if (pricing.Subscription12Months < 0m)
				throw new InvalidOperationException("12 month price cannot be negative.");

			// The range is inclusive: 0 and 100 both pass, while 100.5 or -0.1 throws.
			if ((decimal)pricing.PerformancePercentage < 0m ||
			   (decimal)pricing.PerformancePercentage > 100m)
			{
				throw new InvalidOperationException("Performance fee must be between 0 and 100.");
			}
		}

		/// <summary>
		/// Unspecified kind is taken as already UTC, while Local values are converted. For example,
		/// a Local 12:00 in a UTC+2 zone becomes 10:00 UTC, but an Unspecified 12:00 stays 12:00
		/// and is marked Utc.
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
