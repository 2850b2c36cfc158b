/*
 * Converts between .NET values and SQLite column values for the repositories. Timestamps are
 * written in UTC with the round-trip "o" format and parsed with RoundtripKind, so the trailing Z
 * brings them back as UTC. The readers turn NULL into null or 0, and P binds a C# null as
 * DBNull.Value so that it reaches SQLite as NULL.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Data.Sqlite
{
    internal static class Sql
    {
        /// <summary>
        /// ToUniversalTime treats a DateTime of Unspecified kind as local time before converting
        /// it.
        /// </summary>
        public static string? Utc(DateTime? d) => d?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        public static DateTime? Dt(object? o) => o == null || o is DBNull ? (DateTime?)null : DateTime.Parse((string)o, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        public static decimal Dec(object? o) => o == null || o is DBNull ? 0m : Convert.ToDecimal(o, CultureInfo.InvariantCulture);
        public static decimal? DecN(object? o) => o == null || o is DBNull ? (decimal?)null : Convert.ToDecimal(o, CultureInfo.InvariantCulture);
        public static double Dbl(object? o) => o == null || o is DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);
        public static int Int(object? o) => o == null || o is DBNull ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture);
        public static string? Str(object? o) => o == null || o is DBNull ? null : (string)o;
        public static void P(SQLiteCommand c, string n, object? v) => c.Parameters.AddWithValue(n, v ?? DBNull.Value);
    }
}
