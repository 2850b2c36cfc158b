/*
 * Keeps one message-channel state object in memory and persists it to message_channel.dat under
 * the local application data folder. The state is loaded once, in the constructor, through
 * TDpapiHelper.mUnprotect and System.Text.Json. Every mutator takes the same lock, changes the
 * state and saves the whole object straight away through TDpapiHelper.mProtect. A save writes a
 * temporary file first and then swaps it into place, keeping the previous file as a .bak copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BridaVio.Futures.Core.Models.MessageChannel;
using MeldaNo.Logger;

namespace BridaVio.Futures.Integration.MessageChannel
{
    public sealed class RenlevexMessageChannelStore
    {
        private readonly string _filePath;
        /// <summary>
        /// Guards _state for reads and mutations, and also serializes saves so that two writers
        /// never share the .tmp file.
        /// </summary>
        private readonly object _lockObject = new object();
        private RenlevexMessageChannelState _state;

        public RenlevexMessageChannelStore()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaVio", "Futures");
            Directory.CreateDirectory(folder);
            _filePath = Path.Combine(folder, "message_channel.dat");
            // A load failure is rethrown from LoadInternal, so the constructor throws rather than
            // starting with default state.
            _state = this.LoadInternal();
        }

        /// <summary>
        /// Returns the live instance the store mutates, not a copy; the lock covers only reading
        /// the field.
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
        /// Guid.Empty is never treated as processed. IDs trimmed out of the 200-entry history also
        /// report false here.
        /// </summary>
        public bool WasProcessed(Guid messageId)
        {
            if (messageId == Guid.Empty)
            {
                return false;
            }

            lock (_lockObject)
            {
                if (_state.ProcessedMessageIds == null)
                {
                    return false;
                }

                return _state.ProcessedMessageIds.Contains(messageId);
            }
        }

        /// <summary>
        /// Empty IDs and IDs already present return without saving, so only a genuinely new ID
        /// writes the file.
        /// </summary>
        public void MarkProcessed(Guid messageId)
        {
            if (messageId == Guid.Empty)
            {
                return;
            }

            lock (_lockObject)
            {
                if (_state.ProcessedMessageIds == null)
                {
                    _state.ProcessedMessageIds = new List<Guid>();
                }

                if (_state.ProcessedMessageIds.Contains(messageId))
                {
                    return;
                }

                _state.ProcessedMessageIds.Add(messageId);
                this.TrimProcessedMessageHistory();
                this.SaveInternal();
            }
        }

        public void SetTradingControl(bool allowNewTrades, string reason, DateTime updatedUtc)
        {
            lock (_lockObject)
            {
                _state.AllowNewTrades = allowNewTrades;
                _state.TradingControlReason = reason;
                // The time is stored as UTC; see NormalizeUtc for how the value is converted or
                // relabelled.
                _state.TradingControlUpdatedUtc = NormalizeUtc(updatedUtc);
                this.SaveInternal();
            }
        }

        public void SetPackagePricing(RenlevexPackagePricingPayload pricing, DateTime updatedUtc)
        {
            if (pricing == null)
            {
                throw new ArgumentNullException("pricing");
            }

            lock (_lockObject)
            {
                // The payload reference is kept as given and persisted in the same save.
                _state.PackagePricing = pricing;
                _state.PackagePricingUpdatedUtc = NormalizeUtc(updatedUtc);
                this.SaveInternal();
            }
        }

        /// <summary>
        /// A missing file, a zero-length file, blank decrypted text or a null deserialization
        /// result each give a fresh default state. Any exception is logged and rethrown.
        /// </summary>
        private RenlevexMessageChannelState LoadInternal()
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return new RenlevexMessageChannelState();
                }

                byte[] encryptedBytes = File.ReadAllBytes(_filePath);
                if (encryptedBytes == null || encryptedBytes.Length == 0)
                {
                    return new RenlevexMessageChannelState();
                }

                string json = TDpapiHelper.mUnprotect(encryptedBytes);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new RenlevexMessageChannelState();
                }

                RenlevexMessageChannelState loaded = JsonSerializer.Deserialize<RenlevexMessageChannelState>(json);
                if (loaded == null)
                {
                    return new RenlevexMessageChannelState();
                }

                // Restores a non-null ID list when the saved JSON carried a null.
                if (loaded.ProcessedMessageIds == null)
                {
                    loaded.ProcessedMessageIds = new List<Guid>();
                }

                return loaded;
            }
            catch (Exception ex)
            {
                TLogger.mLog("[MessageChannel] Failed to load local state. Error=" + ex.Message);
                throw;
            }
        }

        private void SaveInternal()
        {
            string json = JsonSerializer.Serialize(_state, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            byte[] encrypted = TDpapiHelper.mProtect(json);
            string backupPath = _filePath + ".bak";
            string tempPath = _filePath + ".tmp";

            try
            {
                // The new bytes are written fully to .tmp first, so the live file is only ever
                // swapped, never partly overwritten.
                File.WriteAllBytes(tempPath, encrypted);

                if (File.Exists(_filePath))
                {
                    // File.Replace moves the old file to .bak and the temporary file into place;
                    // the very first save has no target file, so it uses Move instead.
                    File.Replace(tempPath, _filePath, backupPath);
                }
                else
                {
                    File.Move(tempPath, _filePath);
                }
            }
            finally
            {
                // Removes a temporary file left behind by a failed swap; delete errors are
                // swallowed so the original exception, if any, propagates.
                if (File.Exists(tempPath))
                {
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void TrimProcessedMessageHistory()
        {
            if (_state.ProcessedMessageIds == null)
            {
                return;
            }

            // Drops from the front, which holds the oldest entries; adding a 201st ID removes
            // index 0.
            while (_state.ProcessedMessageIds.Count > 200)
            {
                _state.ProcessedMessageIds.RemoveAt(0);
            }
        }

        /// <summary>
        /// Utc values are kept and Local values converted. Unspecified values are relabelled as UTC
        /// without shifting the clock, so 10:00 Unspecified becomes 10:00 UTC.
        /// </summary>
        private static DateTime NormalizeUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
            {
                return value;
            }

            if (value.Kind == DateTimeKind.Local)
            {
                return value.ToUniversalTime();
            }

            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
