/*
 * Keeps the single performance account as one encrypted JSON file in the application's base
 * directory. Load and Save share a lock on this instance, serialize with System.Text.Json and pass
 * the bytes through the TDpapiHelper protect and unprotect calls. Save writes a temporary file
 * first and then swaps it into place.
 */
using System;
using System.IO;
using System.Text.Json;
using BridaVio.Futures.Core.Models;
using MeldaNo.Logger;

namespace BridaVio.Futures.Integration.Performance
{
    /// <summary>
    /// Persists the single PERFORMANCE account, encrypted with DPAPI.
    /// </summary>
    public sealed class RenlevexPerformanceAccountStore
    {
        private readonly string _filePath;
        /// <summary>
        /// Serializes Load and Save only within this instance; separate instances or processes are
        /// not coordinated by it.
        /// </summary>
        private readonly object _lockObject = new object();

        public RenlevexPerformanceAccountStore()
        {
            _filePath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "performance_account.dat");
        }

        public RenlevexPerformanceAccount Load()
        {
            lock (_lockObject)
            {
                // A missing file means no account has been set up yet, so callers get null rather
                // than an error; a blank decrypted payload is treated the same way.
                if (!File.Exists(_filePath))
                    return null;

                try
                {
                    var encryptedData = File.ReadAllBytes(_filePath);
                    var json = TDpapiHelper.mUnprotect(encryptedData);

                    if (string.IsNullOrWhiteSpace(json))
                        return null;

                    return JsonSerializer.Deserialize<RenlevexPerformanceAccount>(json);
                }
                catch (Exception ex)
                {
                    // Read, decrypt and parse failures are logged and rethrown, so a corrupt file
                    // surfaces as an exception rather than as a missing account.
                    TLogger.mLog($"[Performance] Failed to load performance account configuration. Error={ex.Message}");
                    throw;
                }
            }
        }

        public void Save(RenlevexPerformanceAccount account)
        {
            if (account == null)
                throw new ArgumentNullException(nameof(account));

            lock (_lockObject)
            {
                var json = JsonSerializer.Serialize(account, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                var encryptedData = TDpapiHelper.mProtect(json);

                var tempFile = _filePath + ".tmp";
                var backupFile = _filePath + ".bak";

                // The new content is written in full to the .tmp file before the real file is
                // touched. File.Replace keeps the previous version as .bak, and on the first save
                // the temp file is moved into place. The finally block removes a leftover temp
                // file if either step failed.
                try
                {
                    File.WriteAllBytes(tempFile, encryptedData);

                    if (File.Exists(_filePath))
                    {
                        File.Replace(tempFile, _filePath, backupFile);
                    }
                    else
                    {
                        File.Move(tempFile, _filePath);
                    }
                }
                finally
                {
                    if (File.Exists(tempFile))
                    {
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch
                        {
                            // best effort cleanup
                        }
                    }
                }
            }
        }
    }
}
