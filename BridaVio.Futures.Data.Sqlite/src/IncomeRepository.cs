/*
 * Appends income entries to the IncomeRecords table and reads back those inside a time range. Add
 * inserts one row per call and stores the IncomeType enum as its integer value. Query returns
 * matching rows newest first as IncomeRecord objects, casting Type back to the enum.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Data.Sqlite
{
    public sealed class IncomeRepository
    {
        private readonly Db _db;
        public IncomeRepository(Db db) { _db = db; }

        public void Add(IncomeRecord i)
        {
            using (var cn = _db.Open())
            using (var cmd = new SQLiteCommand(@"INSERT INTO IncomeRecords (TimeUtc,Type,Amount,Symbol) VALUES (@T,@Ty,@A,@S)", cn))
            {
                Sql.P(cmd, "@T", Sql.Utc(i.TimeUtc)); Sql.P(cmd, "@Ty", (int)i.Type); Sql.P(cmd, "@A", (double)i.Amount); Sql.P(cmd, "@S", i.Symbol);
                cmd.ExecuteNonQuery();
            }
        }

        public List<IncomeRecord> Query(DateTime fromUtc, DateTime toUtc)
        {
            var list = new List<IncomeRecord>();
            using (var cn = _db.Open())
            using (var cmd = new SQLiteCommand(@"SELECT * FROM IncomeRecords WHERE TimeUtc BETWEEN @f AND @t ORDER BY TimeUtc DESC", cn))
            {
                // BETWEEN includes both ends, so records stamped exactly at fromUtc or toUtc are
                // returned. If fromUtc is later than toUtc, nothing matches and the list is empty.
                Sql.P(cmd, "@f", Sql.Utc(fromUtc)); Sql.P(cmd, "@t", Sql.Utc(toUtc));
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new IncomeRecord { TimeUtc = Sql.Dt(r["TimeUtc"]).Value, Type = (IncomeType)Sql.Int(r["Type"]), Amount = Sql.Dec(r["Amount"]), Symbol = Sql.Str(r["Symbol"]) });
            }
            return list;
        }
    }
}
