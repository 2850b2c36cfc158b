/*
 * Imports a legacy prospector signals.json file (a JSON array of signals) into the SQLite signal
 * store. Fields are matched by name, case-insensitively; a legacy CreatedAt stands in for
 * CreatedAtUtc, and signals without an id get a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace BridaVio.Futures.Integration.SystemOps
{
    public sealed class LegacyJsonImporter : ILegacyImporter
    {
        private readonly SqliteSignalStore _store;

        public LegacyJsonImporter(SqliteSignalStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public async Task<int> ImportSignalsJsonAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("Signals file not found.", path);

            // Unknown properties are ignored and every conversion error is marked handled, so a
            // bad value leaves that property at its default instead of failing the import.
            // StringEnumConverter lets enums come as names.
            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Error = (s, e) => e.ErrorContext.Handled = true,
                Converters = { new StringEnumConverter() }
            });

            var signals = new List<AdvisorySignal>();
            // The whole file must be a JSON array, or JArray.Parse throws. Items that are not
            // objects are skipped.
            foreach (var item in JArray.Parse(File.ReadAllText(path)))
            {
                if (!(item is JObject o)) continue;

                var signal = o.ToObject<AdvisorySignal>(serializer);
                if (signal == null) continue;

                // An id that is missing or failed to convert reads as Guid.Empty and is replaced,
                // so each import gives such a signal a different id.
                if (signal.Id == Guid.Empty) signal.Id = Guid.NewGuid();
                // CreatedAt is used only when CreatedAtUtc stayed at its default. ToUniversalTime
                // treats a time without zone information as local and shifts it by the machine's
                // offset, while a time already read as UTC stays as it is.
                if (signal.CreatedAtUtc == default(DateTime) && o.TryGetValue("CreatedAt", StringComparison.OrdinalIgnoreCase, out var created))
                    signal.CreatedAtUtc = created.ToObject<DateTime>().ToUniversalTime();

                signals.Add(signal);
            }

            // An empty result skips the store and returns 0; otherwise the count is whatever
            // UpsertAsync reports.
            return signals.Count == 0 ? 0 : await _store.UpsertAsync(signals).ConfigureAwait(false);
        }
    }
}
