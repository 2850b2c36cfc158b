/*
 * Stores order fills and rejections in the Fills table and reads them back for paging and totals.
 * Upsert writes one ExecutedTrade and relies on the unique index that SchemaMigrator creates, so a
 * repeated report replaces the earlier row. Query builds its filter with Where, then runs a count
 * and a page query on the same connection and maps each row back to ExecutedTrade. Counts and
 * Clear act on the whole table, with no filter.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Data.Sqlite
{
    // Upsert keyed on OrderId+TimeUtc+Action.
    public sealed class FillRepository
    {
        private readonly Db _db;
        public FillRepository(Db db) { _db = db; }

        public void Upsert(ExecutedTrade t)
        {
            using (var cn = _db.Open())
            using (var cmd = new SQLiteCommand(@"INSERT OR REPLACE INTO Fills (TimeUtc,OrderId,Side,Action,Type,Price,Quantity,Notional,Fee,RealizedPnl,Filled,RejectReason,SignalId,Json)
                VALUES (@T,@O,@S,@A,@Ty,@P,@Q,@N,@F,@R,@Fi,@RR,@Sig,@J)", cn))
            {
                Sql.P(cmd, "@T", Sql.Utc(t.TimeUtc)); Sql.P(cmd, "@O", t.OrderId); Sql.P(cmd, "@S", (int)t.Side);
                Sql.P(cmd, "@A", t.Action); Sql.P(cmd, "@Ty", t.Type); Sql.P(cmd, "@P", (double)t.Price);
                Sql.P(cmd, "@Q", (double)t.Quantity); Sql.P(cmd, "@N", (double)t.Notional); Sql.P(cmd, "@F", (double)t.Fee);
                // RealizedPnl is optional. A missing value goes in as null, and Query reads it
                // back with Sql.DecN so the null is kept.
                Sql.P(cmd, "@R", t.RealizedPnl.HasValue ? (object)(double)t.RealizedPnl.Value : null);
                Sql.P(cmd, "@Fi", t.Filled ? 1 : 0); Sql.P(cmd, "@RR", t.RejectReason);
                // SignalId is saved as Guid text and turned back with Guid.Parse in Query, which
                // throws FormatException if the column holds any other text.
                Sql.P(cmd, "@Sig", t.SignalId.HasValue ? t.SignalId.Value.ToString() : null);
                Sql.P(cmd, "@J", null);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds a clause and its parameter to c for each filter that is set and joins the clauses
        /// with AND. With no filters it returns an empty string, so the SQL gets no WHERE. The
        /// parameters are attached to c, so the returned text only works on that same command,
        /// which is why Query calls it once for each command.
        /// </summary>
        private static string Where(FillQuery q, SQLiteCommand c)
        {
            var parts = new List<string>();
            // The search text is wrapped in % so it matches anywhere inside OrderId, RejectReason
            // or Action. A null or empty search adds no filter.
            if (!string.IsNullOrEmpty(q.Search)) { parts.Add("(OrderId LIKE @s OR RejectReason LIKE @s OR Action LIKE @s)"); Sql.P(c, "@s", "%" + q.Search + "%"); }
            if (q.Direction.HasValue) { parts.Add("Side=@dir"); Sql.P(c, "@dir", (int)q.Direction.Value); }
            if (q.Filled.HasValue) { parts.Add("Filled=@fi"); Sql.P(c, "@fi", q.Filled.Value ? 1 : 0); }
            if (q.FromUtc.HasValue) { parts.Add("TimeUtc >= @f"); Sql.P(c, "@f", Sql.Utc(q.FromUtc)); }
            if (q.ToUtc.HasValue) { parts.Add("TimeUtc <= @t"); Sql.P(c, "@t", Sql.Utc(q.ToUtc)); }
            return parts.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parts);
        }

        public PagedResult<ExecutedTrade> Query(FillQuery q)
        {
            var items = new PagedResult<ExecutedTrade> { Skip = q.Skip, Take = q.Take };
            var list = new List<ExecutedTrade>();
            using (var cn = _db.Open())
            {
                // Total counts every matching row without regard to Skip and Take, so a caller can
                // work out the number of pages.
                using (var c = new SQLiteCommand(cn)) { c.CommandText = "SELECT COUNT(*) FROM Fills" + Where(q, c); items.Total = Convert.ToInt32(c.ExecuteScalar()); }
                using (var c = new SQLiteCommand(cn))
                {
                    // Rows come newest first. Example: with Skip=20, Take=10 and 45 matching rows,
                    // Total is 45 and Items holds matches 21 to 30.
                    c.CommandText = "SELECT * FROM Fills" + Where(q, c) + " ORDER BY TimeUtc DESC LIMIT @take OFFSET @skip";
                    Sql.P(c, "@take", q.Take); Sql.P(c, "@skip", q.Skip);
                    using (var r = c.ExecuteReader())
                        while (r.Read())
                        {
                            var sid = Sql.Str(r["SignalId"]);
                            list.Add(new ExecutedTrade
                            {
                                TimeUtc = Sql.Dt(r["TimeUtc"]).Value, OrderId = Sql.Str(r["OrderId"]),
                                Side = (BridaVio.Futures.Core.Enums.FuturesSide)Sql.Int(r["Side"]),
                                Action = Sql.Str(r["Action"]), Type = Sql.Str(r["Type"]),
                                Price = Sql.Dec(r["Price"]), Quantity = Sql.Dec(r["Quantity"]), Notional = Sql.Dec(r["Notional"]), Fee = Sql.Dec(r["Fee"]),
                                RealizedPnl = Sql.DecN(r["RealizedPnl"]), Filled = Sql.Int(r["Filled"]) == 1, RejectReason = Sql.Str(r["RejectReason"]),
                                SignalId = sid != null ? (Guid?)Guid.Parse(sid) : null
                            });
                        }
                }
            }
            items.Items = list;
            return items;
        }

        public void Clear()
        {
            using (var cn = _db.Open())
            using (var cmd = new SQLiteCommand("DELETE FROM Fills", cn)) cmd.ExecuteNonQuery();
        }

        public FillCounts Counts()
        {
            // In SQLite, Filled=1 and Filled=0 evaluate to 1 or 0, so their sums count filled and
            // rejected rows. Sent counts all rows, and Fees adds only the fees of filled rows.
            using (var cn = _db.Open())
            using (var cmd = new SQLiteCommand(@"SELECT COUNT(*), SUM(Filled=1), SUM(Filled=0), SUM(CASE WHEN Filled=1 THEN Fee ELSE 0 END) FROM Fills", cn))
            using (var r = cmd.ExecuteReader())
            {
                // An aggregate query with no GROUP BY always yields exactly one row, even on an
                // empty table, so Read is called without checking its result.
                r.Read();
                return new FillCounts { Sent = Sql.Int(r[0]), Filled = Sql.Int(r[1]), Rejected = Sql.Int(r[2]), Fees = Sql.Dec(r[3]) };
            }
        }
    }
}
