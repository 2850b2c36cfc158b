/*
 * Builds a migrated SQLite file and saves and loads TradingSettings through TradingSettingsService
 * on it. One test checks that saved values survive a second migration and a new service instance.
 * The other checks that settings which fail validation are rejected by SaveAsync and that the
 * stored values stay the same.
 */
using System;
using System.IO;
using System.Linq;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Data;
using BridaVio.Futures.Data.Sqlite;
using Xunit;

namespace BridaVio.Tests.Data
{
    // The database path of the BridaVio Futures start — Db, SchemaMigrator, then the trading
    // settings saved and loaded back through TradingSettingsService.
    public class SettingsStoreTests
    {
        /// <summary>
        /// A new database file in its own GUID-named temp folder, migrated before anything uses it.
        /// </summary>
        static Db NewDb()
        {
            var db = new Db(Path.Combine(Path.GetTempPath(), "bv-tests", Guid.NewGuid().ToString("N"), "renlevex.futures.db"));
            new SchemaMigrator(db).Migrate();
            return db;
        }

        [Fact]
        public async System.Threading.Tasks.Task SavedSettingsLoadBackAfterRestart()
        {
            var db = NewDb();
            var svc = new TradingSettingsService(new SettingsRepository(db));
            // Changes are made to a clone of the loaded settings; they reach the database only
            // through SaveAsync.
            var s = (await svc.LoadAsync()).Clone();
            s.Leverage = 7;
            s.ConfidenceThreshold = 91;
            await svc.SaveAsync(s);

            new SchemaMigrator(db).Migrate(); // a second start migrates again without loss
            // A new service and repository read the values back from the database, not from
            // anything the first service holds.
            var reloaded = await new TradingSettingsService(new SettingsRepository(db)).LoadAsync();
            Assert.Equal(7, reloaded.Leverage);
            Assert.Equal(91, reloaded.ConfidenceThreshold);
        }

        [Fact]
        public async System.Threading.Tasks.Task InvalidSettingsAreRefusedAndNotStored()
        {
            var db = NewDb();
            var svc = new TradingSettingsService(new SettingsRepository(db));
            // A leverage of 200 and an interval of 2 seconds together give exactly two validation
            // errors.
            var s = new TradingSettings { Leverage = 200, ExecutionIntervalSeconds = 2 };
            Assert.Equal(2, svc.Validate(s).Count);
            await Assert.ThrowsAsync<ArgumentException>(() => svc.SaveAsync(s));
            // The rejected save left the stored leverage at the default of a new TradingSettings.
            Assert.Equal(new TradingSettings().Leverage, (await svc.LoadAsync()).Leverage);
        }
    }
}
