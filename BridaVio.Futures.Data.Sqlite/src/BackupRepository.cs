/*
 * Records backup entries in the Backups table and reads them back. Add writes one row per call.
 * All returns every row as BackupInfo, newest TimeUtc first, with no paging. Each method holds the
 * result of _db.Open() in a using block, so it is disposed when the method returns.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Data.Sqlite
{
    public sealed class BackupRepository
    {
        private readonly Db _db;
        public BackupRepository(Db db) { _db = db; }

        public void Add(BackupInfo b)
        {
            using (var cn = _db.Open())
            using (var cmd = new SQLiteCommand(@"INSERT INTO Backups (TimeUtc,Path,SizeBytes) VALUES (@T,@P,@S)", cn))
            {
                Sql.P(cmd, "@T", Sql.Utc(b.TimeUtc)); Sql.P(cmd, "@P", b.Path); Sql.P(cmd, "@S", b.SizeBytes);
                cmd.ExecuteNonQuery();
            }
        }

        public List<BackupInfo> All()
        {
            var list = new List<BackupInfo>();
            using (var cn = _db.Open())
            using (var cmd = new SQLiteCommand(@"SELECT * FROM Backups ORDER BY TimeUtc DESC", cn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    list.Add(new BackupInfo { TimeUtc = Sql.Dt(r["TimeUtc"]).Value, Path = Sql.Str(r["Path"]), SizeBytes = Convert.ToInt64(r["SizeBytes"]) });
            return list;
        }
    }
}
