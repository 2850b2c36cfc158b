/*
 * Holds one shared Json.NET settings object that produces indented output, treats dates as UTC and
 * writes null properties instead of omitting them.
 */
using Newtonsoft.Json;

namespace BridaVio.Futures.Data.Sqlite
{
    /// <summary>Shared serializer settings.</summary>
    public static class JsonSettings
    {
        public static readonly JsonSerializerSettings Engine = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            NullValueHandling = NullValueHandling.Include,
        };
    }
}
