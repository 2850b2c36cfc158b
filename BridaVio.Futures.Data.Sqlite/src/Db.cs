/*
 * Locates the SQLite database file and opens connections to it. The constructor uses the given
 * path or a file under the user's local application data folder, creating the parent folder up
 * front. Open returns a new, already opened connection with WAL journaling and foreign keys
 * enforced, and the caller must dispose it.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace BridaVio.Futures.Data.Sqlite
{
    public sealed class Db
    {
        public string Path { get; }

        public Db(string? path = null)
        {
            Path = path ?? DefaultPath();
            var dir = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }

        public static string DefaultPath() =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "BridaVio", "Futures", "renlevex.futures.db");

        public SQLiteConnection Open()
        {
            var csb = new SQLiteConnectionStringBuilder
            {
                DataSource = Path, JournalMode = SQLiteJournalModeEnum.Wal, ForeignKeys = true, Version = 3,
            };
            var conn = new SQLiteConnection(csb.ToString());
            conn.Open();
            return conn;
        }
    }
}
