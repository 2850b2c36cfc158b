/*
 * CSV export of signals and executed trades (invariant culture, RFC 4180 quoting), and the reading
 * back of a trades CSV written by ExportTradesAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.SystemOps
{
    /// <summary>
    /// Both exporters build the whole text in a StringBuilder on the calling thread and hand only
    /// the file write to the thread pool. LoadTradesAsync reads trades back by column position, so
    /// TradesHeader, the field array in ExportTradesAsync and the indexes in LoadTradesAsync must
    /// change together.
    /// </summary>
    public sealed class CsvExportService : IExportService
    {
        /// <summary>
        /// Fourteen columns. LoadTradesAsync needs at least fourteen fields per line, and it skips
        /// the first line without checking that it matches this header.
        /// </summary>
        private const string TradesHeader = "TimeUtc,Symbol,OrderId,Side,Action,Type,Price,Quantity,Notional,Fee,RealizedPnl,Filled,RejectReason,SignalId";

        public Task ExportSignalsAsync(string path, IReadOnlyList<AdvisorySignal> signals)
        {
            // The path is checked before any task exists, so a blank path throws from the call
            // itself, not from the returned task.
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Export path is required.", nameof(path));

            var c = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("Id,CreatedAtUtc,Symbol,Timeframe,Direction,Entry,Confidence,RawScore,Gate,GateReason,TakeProfit1,TakeProfit2,StrategyStopLoss,SoftStopLoss,HardStopLoss,Quantity,ExecutedOnBinance,OrderId,Status,Outcome,ClosedAtUtc,ClosePrice,Pnl,Version");
            // A null list gives a header-only file, and null entries are skipped, so the row count
            // can be lower than the list count.
            foreach (var s in signals ?? new List<AdvisorySignal>())
            {
                if (s == null) continue;
                // Quantity is FinalExecutionQty when it is above zero, otherwise BaseQty:
                // FinalExecutionQty 0 with BaseQty 0.5 writes 0.5. Dates use the round-trip "o"
                // format and numbers use the invariant culture, so the decimal separator is always
                // a point and never the comma delimiter.
                sb.AppendLine(string.Join(",", new[]
                {
                    s.Id.ToString(),
                    s.CreatedAtUtc.ToString("o", c),
                    Csv(s.Symbol),
                    Csv(s.Timeframe),
                    s.Direction.ToString(),
                    s.Entry.ToString(c),
                    s.Confidence.ToString(c),
                    s.RawScore.ToString(c),
                    s.Gate.ToString(),
                    Csv(s.GateReason),
                    s.TakeProfit1.ToString(c),
                    s.TakeProfit2.ToString(c),
                    s.StrategyStopLoss.ToString(c),
                    s.SoftStopLoss.ToString(c),
                    s.HardStopLoss.ToString(c),
                    (s.FinalExecutionQty > 0m ? s.FinalExecutionQty : s.BaseQty).ToString(c),
                    s.ExecutedOnBinance.ToString(),
                    Csv(s.OrderId),
                    s.Status.ToString(),
                    s.Outcome.ToString(),
                    s.ClosedAtUtc.HasValue ? s.ClosedAtUtc.Value.ToString("o", c) : "",
                    s.ClosePrice.HasValue ? s.ClosePrice.Value.ToString(c) : "",
                    s.Pnl.ToString(c),
                    Csv(s.Version)
                }));
            }

            // The text is fixed before Task.Run, so changes to the list after this call do not
            // reach the file. WriteAllText replaces any existing file and, with Encoding.UTF8,
            // starts it with a byte order mark.
            return Task.Run(() => File.WriteAllText(path, sb.ToString(), Encoding.UTF8));
        }

        public Task ExportTradesAsync(string path, IReadOnlyList<ExecutedTrade> trades)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Export path is required.", nameof(path));

            var c = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine(TradesHeader);
            foreach (var t in trades ?? new List<ExecutedTrade>())
            {
                if (t == null) continue;
                sb.AppendLine(string.Join(",", new[]
                {
                    t.TimeUtc.ToString("o", c),
                    Csv(t.Symbol),
                    Csv(t.OrderId),
                    t.Side.ToString(),
                    Csv(t.Action),
                    Csv(t.Type),
                    t.Price.ToString(c),
                    t.Quantity.ToString(c),
                    t.Notional.ToString(c),
                    t.Fee.ToString(c),
                    t.RealizedPnl.HasValue ? t.RealizedPnl.Value.ToString(c) : "",
                    t.Filled.ToString(),
                    Csv(t.RejectReason),
                    t.SignalId.HasValue ? t.SignalId.Value.ToString() : ""
                }));
            }

            return Task.Run(() => File.WriteAllText(path, sb.ToString(), Encoding.UTF8));
        }

        public Task<IReadOnlyList<ExecutedTrade>> LoadTradesAsync(string path)
        {
            // All reading and parsing run on the thread pool, so a missing file, a short line or
            // an unparsable value faults the returned task instead of throwing here.
            return Task.Run(() =>
            {
                var c = CultureInfo.InvariantCulture;
                var result = new List<ExecutedTrade>();
                // Each physical line is one record. The first line is taken as the header and
                // blank lines are ignored.
                foreach (var line in File.ReadAllLines(path, Encoding.UTF8).Skip(1))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var f = Split(line);
                    // Lines with more than fourteen fields are accepted and the extra fields are
                    // ignored.
                    if (f.Count < 14) throw new InvalidDataException("Not a trades CSV: " + line);

                    // RoundtripKind keeps the kind written by the "o" format, so a time exported
                    // as UTC (ending in Z) loads back with Kind Utc. Side is parsed
                    // case-insensitively. Empty text fields come back null through Null, so a null
                    // and an empty string both load as null.
                    result.Add(new ExecutedTrade
                    {
                        TimeUtc = DateTime.Parse(f[0], c, DateTimeStyles.RoundtripKind),
                        Symbol = Null(f[1]),
                        OrderId = Null(f[2]),
                        Side = (FuturesSide)Enum.Parse(typeof(FuturesSide), f[3], true),
                        Action = Null(f[4]),
                        Type = Null(f[5]),
                        Price = decimal.Parse(f[6], c),
                        Quantity = decimal.Parse(f[7], c),
                        Notional = decimal.Parse(f[8], c),
                        Fee = decimal.Parse(f[9], c),
                        RealizedPnl = f[10].Length == 0 ? (decimal?)null : decimal.Parse(f[10], c),
                        Filled = bool.Parse(f[11]),
                        RejectReason = Null(f[12]),
                        SignalId = f[13].Length == 0 ? (Guid?)null : Guid.Parse(f[13])
                    });
                }
                return (IReadOnlyList<ExecutedTrade>)result;
            });
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote or line break, and doubles inner
        /// quotes: a,"b" becomes "a,""b""". Null and empty both give an empty field.
        /// </summary>
        private static string Csv(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static string Null(string value)
        {
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Splits one line with a small state machine. Inside quotes, a doubled quote adds one
        /// quote and a single quote ends quoting; outside quotes, a quote starts quoting and a
        /// comma closes the field. Traced, x,"a,""b""" gives the fields x and a,"b".
        /// </summary>
        private static List<string> Split(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else sb.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { fields.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            // The last field is always added, so "a," gives two fields and a line without commas
            // gives one.
            fields.Add(sb.ToString());
            return fields;
        }
    }
}
