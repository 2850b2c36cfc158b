/*
 * Stores typed settings as JSON text under a string key in the Settings table. Set serialises the
 * value with Json.NET and overwrites any earlier value for that key. Get deserialises the stored
 * text into T.
 */
using System.Data.SQLite;
using Newtonsoft.Json;

namespace BridaVio.Futures.Data.Sqlite
{
    public sealed class SettingsRepository
    {
        private readonly Db _db;
        public SettingsRepository(Db db) { _db = db; }

        public void Set<T>(string key, T value)
        {
            using (var cn = _db.Open())
            using (var cmd = new SQLiteCommand(@"INSERT OR REPLACE INTO Settings (Key,ValueJson) VALUES (@K,@V)", cn))
            {
                Sql.P(cmd, "@K", key); Sql.P(cmd, "@V", JsonConvert.SerializeObject(value));
                cmd.ExecuteNonQuery();
            }
        }

        public T Get<T>(string key, T fallback)
        {
            using (var cn = _db.Open())
            using (var cmd = new SQLiteCommand(@"SELECT ValueJson FROM Settings WHERE Key=@K", cn))
            {
                Sql.P(cmd, "@K", key);
                var o = cmd.ExecuteScalar();
                // fallback is returned only when the key has no row. A stored JSON null
                // deserialises to default(T) instead, and text that does not fit T makes Json.NET
                // throw.
                return o == null || o == System.DBNull.Value ? fallback : JsonConvert.DeserializeObject<T>((string)o);
            }
        }
    }
}
