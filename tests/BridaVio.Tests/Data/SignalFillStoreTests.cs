/*
 * Fills the SQLite signal and fill stores with rows at known hours after a fixed base time, then
 * checks paging, the filters, the text search and the summary counts against values worked out by
 * hand. Both tests write the same rows a second time to show that an upsert replaces an existing
 * row and does not add a copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Data;
using BridaVio.Futures.Data.Sqlite;
using Xunit;

namespace BridaVio.Tests.Data
{
    // The signal log and trade history the screens page and filter through the SQLite stores.
    public class SignalFillStoreTests
    {
        /// <summary>
        /// A fixed UTC base time; every row is a whole number of hours after it, so sort order and
        /// date ranges have known answers.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);

        static Db NewDb()
        {
            var db = new Db(Path.Combine(Path.GetTempPath(), "bv-tests", Guid.NewGuid().ToString("N"), "renlevex.futures.db"));
            new SchemaMigrator(db).Migrate();
            return db;
        }

        /// <summary>
        /// Every signal is BTCUSDT on 1h with a new Id; only time, direction, gate, status,
        /// executed flag and order id vary.
        /// </summary>
        static AdvisorySignal Signal(int hour, FuturesSide dir, GateResult gate, SignalStatus status, bool executed, string orderId = null) =>
            new AdvisorySignal { Id = Guid.NewGuid(), CreatedAtUtc = T0.AddHours(hour), Symbol = "BTCUSDT", Timeframe = "1h", Direction = dir, Gate = gate, Status = status, ExecutedOnBinance = executed, OrderId = orderId };

        [Fact]
        public async Task SignalLogFiltersPagesNewestFirstAndCounts()
        {
            var store = new SqliteSignalStore(new SignalRepository(NewDb()));
            // Hour 4: Long, Pass, Pending, executed, order ORD-77. It is the newest row and the
            // only one with an order id.
            var open = Signal(4, FuturesSide.Long, GateResult.Pass, SignalStatus.Pending, true, "ORD-77");
            await store.UpsertAsync(new[]
            {
                Signal(0, FuturesSide.Long, GateResult.Pass, SignalStatus.Closed, true),
                Signal(1, FuturesSide.Short, GateResult.Fail, SignalStatus.Expired, false),
                Signal(2, FuturesSide.Short, GateResult.Pass, SignalStatus.Closed, true),
                Signal(3, FuturesSide.Long, GateResult.Fail, SignalStatus.Pending, false),
                open,
            });
            await store.UpsertAsync(new[] { open }); // an update replaces, never duplicates

            // Five rows in pages of two give 3 pages. Newest first, page 1 holds hours 4 and 3, so
            // Skip 2 returns hours 2 and 1 as page 2.
            var page2 = await store.QueryAsync(new SignalQuery { Skip = 2, Take = 2 });
            Assert.Equal((5, 3, 2), (page2.Total, page2.PageCount, page2.Page));
            // Times are compared in UTC, matching the UTC values they were built from.
            Assert.Equal(new[] { T0.AddHours(2), T0.AddHours(1) }, page2.Items.Select(s => s.CreatedAtUtc.ToUniversalTime()));

            // Long with Pass matches hours 0 and 4.
            Assert.Equal(2, (await store.QueryAsync(new SignalQuery { Direction = FuturesSide.Long, Gate = GateResult.Pass })).Total);
            // Pending and executed matches only hour 4; hour 3 is pending but was not sent.
            Assert.Equal(1, (await store.QueryAsync(new SignalQuery { OpenOnly = true, Executed = true })).Total);
            // The lowercase partial text "ord-7" finds "ORD-77", so the search ignores case and
            // matches part of a value.
            Assert.Equal(open.Id, (await store.QueryAsync(new SignalQuery { Search = "ord-7" })).Items.Single().Id);
            // Hours 1 and 2 are both counted, so the range includes its start and its end.
            Assert.Equal(2, (await store.QueryAsync(new SignalQuery { FromUtc = T0.AddHours(1), ToUtc = T0.AddHours(2) })).Total);

            var c = await store.GetCountsAsync();
            // Total 5; gate pass and sent are hours 0, 2 and 4, which gives 3 each; expired is
            // hour 1 only; open counts the two pending rows, hours 3 and 4.
            Assert.Equal((5, 3, 3, 1, 2), (c.Total, c.GatePass, c.SentToBinance, c.Expired, c.Open));
        }

        [Fact]
        public async Task FillResyncDoesNotDuplicateAndHistoryFiltersAndCounts()
        {
            var store = new SqliteFillStore(new FillRepository(NewDb()));
            // Every fill is a Long; the time, order, action, filled flag, fee and reject reason
            // vary.
            ExecutedTrade Fill(int hour, string order, string action, bool filled, decimal fee, string reject = null) =>
                new ExecutedTrade { TimeUtc = T0.AddHours(hour), OrderId = order, Action = action, Filled = filled, Fee = fee, RejectReason = reject, Side = FuturesSide.Long };

            await store.UpsertAsync(new[] { Fill(0, "A1", "Open", true, 0.5m), Fill(1, "A1", "Close", true, 0.25m), Fill(2, "B2", "Open", false, 0m, "Margin insufficient") });
            // The two fills sent again add no rows, as the counts below show.
            await store.UpsertAsync(new[] { Fill(0, "A1", "Open", true, 0.5m), Fill(1, "A1", "Close", true, 0.25m) }); // a second sync of the same fills

            var c = await store.GetCountsAsync();
            // Three rows sent, two filled, one rejected; fees are 0.5 + 0.25 + 0 = 0.75.
            Assert.Equal((3, 2, 1, 0.75m), (c.Sent, c.Filled, c.Rejected, c.Fees));

            var rejected = await store.QueryAsync(new FillQuery { Filled = false });
            Assert.Equal("B2", rejected.Items.Single().OrderId);
            // "margin" finds the reject reason "Margin insufficient", another search that ignores
            // case.
            Assert.Equal(1, (await store.QueryAsync(new FillQuery { Search = "margin" })).Total);
            var newest = await store.QueryAsync(new FillQuery { Take = 1 });
            // Take 1 returns the hour 2 fill, B2, as the newest; Total still counts all three
            // rows.
            Assert.Equal((3, "B2"), (newest.Total, newest.Items[0].OrderId));
        }
    }
}
