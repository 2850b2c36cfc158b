/*
 * Brings the SQLite schema up to date by running numbered steps in order and recording each one as
 * it finishes. Migrate reads the highest applied version from SchemaVersion, then runs every step
 * above it. V1 creates the Signals, Positions, IncomeRecords, PerformanceSnapshots, Settings and
 * Backups tables with their indexes, and V2 creates Fills. All steps share one connection and run
 * their statements through Exec.
 */
using System;
using System.Data.SQLite;

namespace BridaVio.Futures.Data.Sqlite
{
    public sealed class SchemaMigrator
    {
        // Version 2 adds the Fills table.
        public const int CurrentVersion = 2;
        private readonly Db _db;
        public SchemaMigrator(Db db) { _db = db; }

        public void Migrate()
        {
            using (var cn = _db.Open())
            {
                // The version table is created first so that the MAX query below works on a
                // brand-new database.
                Exec(cn, "CREATE TABLE IF NOT EXISTS SchemaVersion (Version INTEGER NOT NULL);");
                int cur = 0;
                using (var c = new SQLiteCommand("SELECT MAX(Version) FROM SchemaVersion", cn))
                {
                    var o = c.ExecuteScalar();
                    // MAX over an empty table returns NULL, which arrives as DBNull. In that case
                    // cur stays 0 and both steps run.
                    if (o != null && o != DBNull.Value) cur = Convert.ToInt32(o);
                }
                // Steps are checked in ascending order, and each records its version right after
                // its tables exist. Example: a fresh database runs V1 then V2 and stores 1 and 2,
                // a database at version 1 runs only V2, and one at version 2 runs nothing.
                if (cur < 1) { V1(cn); Exec(cn, "INSERT INTO SchemaVersion (Version) VALUES (1);"); }
                if (cur < 2) { V2(cn); Exec(cn, "INSERT INTO SchemaVersion (Version) VALUES (2);"); }
            }
        }

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running this step over tables that already exist
        /// leaves them unchanged.
        /// </summary>
        private static void V1(SQLiteConnection cn)
        {
            Exec(cn, @"CREATE TABLE IF NOT EXISTS Signals (
                Id TEXT PRIMARY KEY, CreatedAtUtc TEXT NOT NULL, Symbol TEXT, Timeframe TEXT, Direction INTEGER,
                Entry REAL, Confidence INTEGER, RawScore INTEGER, PredictWin REAL, Gate INTEGER, GateReason TEXT,
                ExpectedValue REAL, ExpectedValueNet REAL, RiskRewardRatio REAL, RiskRewardRatioNet REAL,
                TakeProfit1 REAL, TakeProfit2 REAL, StrategyStopLoss REAL, SoftStopLoss REAL, HardStopLoss REAL, Liquidation REAL,
                BaseQty REAL, FinalExecutionQty REAL, MarginUsed REAL, Nominal REAL, AdaptiveAllocationTier TEXT, AdaptiveAllocationPct REAL,
                ExecutedOnBinance INTEGER, ExecutionSkippedReason TEXT, OrderId TEXT, ScaleInCount INTEGER,
                Status INTEGER, Outcome INTEGER, ClosedAtUtc TEXT, ClosePrice REAL, HitLevel TEXT, Pnl REAL, Version TEXT,
                Rationale TEXT, Json TEXT);");
            Exec(cn, "CREATE INDEX IF NOT EXISTS IX_Signals_CreatedAt ON Signals(CreatedAtUtc);");
            Exec(cn, "CREATE INDEX IF NOT EXISTS IX_Signals_Status ON Signals(Status);");
            Exec(cn, "CREATE INDEX IF NOT EXISTS IX_Signals_Gate ON Signals(Gate);");
            Exec(cn, @"CREATE TABLE IF NOT EXISTS Positions (
                Id TEXT PRIMARY KEY, Symbol TEXT, Side INTEGER, EntryPrice REAL, MarkPrice REAL, Quantity REAL, Leverage INTEGER,
                Margin REAL, Notional REAL, LiquidationPrice REAL, TakeProfit1 REAL, TakeProfit2 REAL, SoftStopLoss REAL, HardStopLoss REAL,
                EntryOrderId TEXT, TpOrderId TEXT, SlOrderId TEXT, ScaleInCount INTEGER, BreakEvenPrice REAL, UnrealizedPnl REAL,
                ExitPrice REAL, ExitReason INTEGER, RealizedPnl REAL, IsOpen INTEGER NOT NULL, OpenTimeUtc TEXT NOT NULL, CloseTimeUtc TEXT,
                SignalId TEXT, Json TEXT);");
            Exec(cn, "CREATE INDEX IF NOT EXISTS IX_Positions_IsOpen ON Positions(IsOpen);");
            Exec(cn, "CREATE INDEX IF NOT EXISTS IX_Positions_CloseTime ON Positions(CloseTimeUtc);");
            Exec(cn, @"CREATE TABLE IF NOT EXISTS IncomeRecords (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, TimeUtc TEXT NOT NULL, Type INTEGER NOT NULL, Amount REAL NOT NULL, Symbol TEXT);");
            Exec(cn, "CREATE INDEX IF NOT EXISTS IX_Income_Time ON IncomeRecords(TimeUtc);");
            Exec(cn, "CREATE TABLE IF NOT EXISTS PerformanceSnapshots (Id INTEGER PRIMARY KEY AUTOINCREMENT, TimeUtc TEXT NOT NULL, PeriodJson TEXT NOT NULL);");
            // Key is the primary key, which lets SettingsRepository.Set overwrite an existing
            // value with INSERT OR REPLACE.
            Exec(cn, "CREATE TABLE IF NOT EXISTS Settings (Key TEXT PRIMARY KEY, ValueJson TEXT NOT NULL);");
            Exec(cn, "CREATE TABLE IF NOT EXISTS Backups (Id INTEGER PRIMARY KEY AUTOINCREMENT, TimeUtc TEXT NOT NULL, Path TEXT NOT NULL, SizeBytes INTEGER NOT NULL);");
        }

        private static void V2(SQLiteConnection cn)
        {
            Exec(cn, @"CREATE TABLE IF NOT EXISTS Fills (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, TimeUtc TEXT NOT NULL, OrderId TEXT, Side INTEGER, Action TEXT, Type TEXT, Price REAL, Quantity REAL, Notional REAL,
                Fee REAL, RealizedPnl REAL, Filled INTEGER NOT NULL, RejectReason TEXT, SignalId TEXT, Json TEXT);");
            Exec(cn, "CREATE INDEX IF NOT EXISTS IX_Fills_Time ON Fills(TimeUtc);");
            // This unique index makes INSERT OR REPLACE in FillRepository.Upsert replace a
            // matching fill. SQLite treats NULLs as distinct in unique indexes, so rows with a
            // null OrderId never collide.
            Exec(cn, "CREATE UNIQUE INDEX IF NOT EXISTS UX_Fills_Order ON Fills(OrderId, TimeUtc, Action);");
        }

        private static void Exec(SQLiteConnection cn, string sql)
        {
            // Each statement gets its own command, which is disposed as soon as it has run.
            using (var c = new SQLiteCommand(sql, cn)) c.ExecuteNonQuery();
        }
    }
}
