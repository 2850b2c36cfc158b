/*
 * Keeps the message channel state in memory and writes it to an encrypted file after every change.
 * The state is loaded once in the constructor. Each mutator takes the same lock, changes the
 * in-memory object and saves the whole object before releasing the lock. The list of processed
 * message IDs is what the processor uses to skip repeats, and it is capped at 200 entries.
 */
using BridaVio.Futures.Core.Models.MessageChannel;
using MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BridaVio.Futures.Integration.MessageChannel
{
    /// <summary>
    /// Persists MessageChannel state locally.
    /// State is encrypted using DPAPI through TDpapiHelper.
    /// </summary>
    public sealed class RenlevexMessageChannelStore
    {
        private readonly string _filePath;
        /// <summary>
        /// The single instance that CurrentState hands out; mutators change it in place.
        /// </summary>
        private RenlevexMessageChannelState _state;
        private readonly object _lockObject = new object();

        public RenlevexMessageChannelStore()
        {
            string appFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BridaVio",
                "Futures");

            Directory.CreateDirectory(appFolder);

            _filePath = Path.Combine(appFolder, "message_channel.dat");
            // A failed load throws out of the constructor, while a missing or empty file yields
            // the default state.
            _state = LoadInternal();
        }

        /// <summary>
        /// Returns the live instance, not a copy. The lock covers only the read of the field, so
        /// callers see later changes as mutators make them.
        /// </summary>
        public RenlevexMessageChannelState CurrentState
        {
            get
            {
                lock (_lockObject)
                {
                    return _state;
                }
            }
        }

        /// <summary>
        /// The empty Guid is never recorded, so it always reports false.
        /// </summary>
        public bool WasProcessed(Guid messageId)
        {
            if (messageId == Guid.Empty)
                return false;

            lock (_lockObject)
            {
                if (_state.ProcessedMessageIds == null)
                    return false;

                return _state.ProcessedMessageIds.Contains(messageId);
            }
        }

        public void MarkProcessed(Guid messageId)
        {
            if (messageId == Guid.Empty)
                return;

            lock (_lockObject)
            {
                if (_state.ProcessedMessageIds == null)
                    _state.ProcessedMessageIds = new List<Guid>();

                // An ID that is already recorded returns without saving, so repeats cause no disk
                // write.
                if (_state.ProcessedMessageIds.Contains(messageId))
                    return;

                _state.ProcessedMessageIds.Add(messageId);
                // Trimming happens before the save, so the file never holds more than 200 IDs.
                TrimProcessedMessageHistory();
                SaveInternal();
            }
        }

        public void SetTradingControl(bool allowNewTrades, string reason, DateTime updatedUtc)
        {
            lock (_lockObject)
            {
                _state.AllowNewTrades = allowNewTrades;
                _state.TradingControlReason = reason;
                _state.TradingControlUpdatedUtc = NormalizeUtc(updatedUtc);
                SaveInternal();
            }
        }

        public void SetPackagePricing(RenlevexPackagePricingPayload pricing, DateTime updatedUtc)
        {
            if (pricing == null)
                throw new ArgumentNullException("pricing");

            lock (_lockObject)
            {
                _state.PackagePricing = pricing;
                _state.PackagePricingUpdatedUtc = NormalizeUtc(updatedUtc);
                SaveInternal();
            }
        }

        /// <summary>
        /// Any exception is logged and rethrown. Blank content or JSON null falls back to defaults,
        /// and a missing ID list is replaced with an empty one that WasProcessed and MarkProcessed
        /// can rely on.
        /// </summary>
        private RenlevexMessageChannelState LoadInternal()
        {
            try
            {
                if (!File.Exists(_filePath))
                    return new RenlevexMessageChannelState();

                byte[] encryptedBytes = File.ReadAllBytes(_filePath);

                if (encryptedBytes == null || encryptedBytes.Length == 0)
                    return new RenlevexMessageChannelState();

                string json = TDpapiHelper.mUnprotect(encryptedBytes);

                if (string.IsNullOrWhiteSpace(json))
                    return new RenlevexMessageChannelState();

                RenlevexMessageChannelState state = JsonSerializer.Deserialize<RenlevexMessageChannelState>(json);

                if (state == null)
                    return new RenlevexMessageChannelState();

                if (state.ProcessedMessageIds == null)
                    state.ProcessedMessageIds = new List<Guid>();

                return state;
            }
            catch (Exception ex)
            {
                TLogger.mLog("[MessageChannel] Failed to load local state. Error=" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Every caller holds the lock. Serializes indented JSON, protects it through TDpapiHelper
        /// and swaps it in through a temporary file, keeping the previous file as .bak. The finally
        /// block removes a leftover temporary file when the swap fails and ignores errors from that
        /// delete.
        /// </summary>
        private void SaveInternal()
        {
            string json = JsonSerializer.Serialize(_state, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            byte[] encryptedBytes = TDpapiHelper.mProtect(json);

            string tempPath = _filePath + ".tmp";
            string backupPath = _filePath + ".bak";

            try
            {
                File.WriteAllBytes(tempPath, encryptedBytes);

                if (File.Exists(_filePath))
                    File.Replace(tempPath, _filePath, backupPath);
                else
                    File.Move(tempPath, _filePath);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// IDs are appended at the end, so removing index 0 drops the oldest: adding a 201st ID
        /// removes the first. An ID dropped this way is no longer reported by WasProcessed.
        /// </summary>
        private void TrimProcessedMessageHistory()
        {
            const int maxItems = 200;

            if (_state.ProcessedMessageIds == null)
                return;

            while (_state.ProcessedMessageIds.Count > maxItems)
                _state.ProcessedMessageIds.RemoveAt(0);
        }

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
