/*
 * Persists futures positions in the Positions table and loads them back with optional filters.
 * Upsert writes the full position keyed by its Guid Id, so saving the same position again replaces
 * its row instead of adding one. Query narrows rows by open state and open time, then hands each
 * row to Map, which rebuilds a FuturesPosition from the columns Upsert writes. Decimal amounts are
 * stored as double and read back through Sql.Dec.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Data.Sqlite
{
    public sealed class PositionRepository
    {
        private readonly Db _db;
        public PositionRepository(Db db) { _db = db; }

        public void Upsert(FuturesPosition p)
        {
            // INSERT OR REPLACE deletes the row with the same Id and inserts a new one. Each call
            // therefore rewrites the whole row, and a column not listed in the statement would not
            // keep its earlier value.
            using (var cn = _db.Open())
            using (var cmd = new SQLiteCommand(@"INSERT OR REPLACE INTO Positions
                (Id,Symbol,Side,EntryPrice,MarkPrice,Quantity,Leverage,Margin,Notional,LiquidationPrice,TakeProfit1,TakeProfit2,SoftStopLoss,HardStopLoss,EntryOrderId,TpOrderId,SlOrderId,
                 ScaleInCount,BreakEvenPrice,UnrealizedPnl,ExitPrice,ExitReason,RealizedPnl,IsOpen,OpenTimeUtc,CloseTimeUtc,SignalId,Json)
                VALUES (@Id,@Symbol,@Side,@EntryPrice,@MarkPrice,@Quantity,@Leverage,@Margin,@Notional,@LiquidationPrice,@TakeProfit1,@TakeProfit2,@SoftStopLoss,@HardStopLoss,@EntryOrderId,@TpOrderId,@SlOrderId,
                 @ScaleInCount,@BreakEvenPrice,@UnrealizedPnl,@ExitPrice,@ExitReason,@RealizedPnl,@IsOpen,@OpenTimeUtc,@CloseTimeUtc,@SignalId,@Json)", cn))
            {
                Sql.P(cmd, "@Id", p.Id.ToString()); Sql.P(cmd, "@Symbol", p.Symbol); Sql.P(cmd, "@Side", (int)p.Side);
                // Decimals are cast to double to fit the REAL columns, so digits beyond double
                // precision are not kept.
                Sql.P(cmd, "@EntryPrice", (double)p.EntryPrice); Sql.P(cmd, "@MarkPrice", (double)p.MarkPrice); Sql.P(cmd, "@Quantity", (double)p.Quantity);
                Sql.P(cmd, "@Leverage", p.Leverage); Sql.P(cmd, "@Margin", (double)p.Margin); Sql.P(cmd, "@Notional", (double)p.Notional);
                Sql.P(cmd, "@LiquidationPrice", (double)p.LiquidationPrice);
                Sql.P(cmd, "@TakeProfit1", (double)p.TakeProfit1); Sql.P(cmd, "@TakeProfit2", (double)p.TakeProfit2);
                Sql.P(cmd, "@SoftStopLoss", (double)p.SoftStopLoss); Sql.P(cmd, "@HardStopLoss", (double)p.HardStopLoss);
                Sql.P(cmd, "@EntryOrderId", p.EntryOrderId); Sql.P(cmd, "@TpOrderId", p.TpOrderId); Sql.P(cmd, "@SlOrderId", p.SlOrderId);
                Sql.P(cmd, "@ScaleInCount", p.ScaleInCount); Sql.P(cmd, "@BreakEvenPrice", (double)p.BreakEvenPrice);
                Sql.P(cmd, "@UnrealizedPnl", (double)p.UnrealizedPnl);
                // ExitPrice and SignalId are nullable and go in as null when they have no value.
                // The take-profit, stop and PnL values are written as numbers on every call.
                Sql.P(cmd, "@ExitPrice", p.ExitPrice.HasValue ? (object)(double)p.ExitPrice.Value : null);
                Sql.P(cmd, "@ExitReason", (int)p.ExitReason);
                Sql.P(cmd, "@RealizedPnl", (double)p.RealizedPnl);
                Sql.P(cmd, "@IsOpen", p.IsOpen ? 1 : 0);
                Sql.P(cmd, "@OpenTimeUtc", Sql.Utc(p.OpenTimeUtc));
                // Map reads CloseTimeUtc back without .Value, so it may be empty. OpenTimeUtc is
                // read with .Value and is NOT NULL in the schema.
                Sql.P(cmd, "@CloseTimeUtc", Sql.Utc(p.CloseTimeUtc));
                Sql.P(cmd, "@SignalId", p.SignalId.HasValue ? p.SignalId.Value.ToString() : null);
                Sql.P(cmd, "@Json", p.Json);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each argument left null turns its filter off through the IS NULL test. Query(null, null,
        /// null) returns every position, and Query(true, null, null) returns only open ones. Both
        /// time bounds are inclusive and apply to OpenTimeUtc. Results come most recently opened
        /// first.
        /// </summary>
        public List<FuturesPosition> Query(bool? isOpen, DateTime? fromUtc, DateTime? toUtc)
        {
            var list = new List<FuturesPosition>();
            using (var cn = _db.Open())
            using (var cmd = new SQLiteCommand(@"SELECT * FROM Positions WHERE (@o IS NULL OR IsOpen=@o) AND (@f IS NULL OR OpenTimeUtc >= @f) AND (@t IS NULL OR OpenTimeUtc <= @t) ORDER BY OpenTimeUtc DESC", cn))
            {
                // isOpen becomes 1 or 0, the same encoding Upsert uses for IsOpen. A null value
                // leaves the parameter null, so the first condition holds for every row.
                Sql.P(cmd, "@o", isOpen.HasValue ? (object)(isOpen.Value ? 1 : 0) : null);
                Sql.P(cmd, "@f", Sql.Utc(fromUtc)); Sql.P(cmd, "@t", Sql.Utc(toUtc));
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) list.Add(Map(r));
            }
            return list;
        }

        /// <summary>
        /// Reads one row by column name into a FuturesPosition, relying on SELECT * to return every
        /// column that Upsert writes. Id is cast straight to string and parsed as a Guid, so Id
        /// text that is not a Guid makes Guid.Parse throw. Side and ExitReason are cast from their
        /// stored integers back to their enums.
        /// </summary>
        private static FuturesPosition Map(SQLiteDataReader r)
        {
            var sid = Sql.Str(r["SignalId"]);
            return new FuturesPosition
            {
                Id = Guid.Parse((string)r["Id"]), Symbol = Sql.Str(r["Symbol"]), Side = (FuturesSide)Sql.Int(r["Side"]),
                EntryPrice = Sql.Dec(r["EntryPrice"]), MarkPrice = Sql.Dec(r["MarkPrice"]), Quantity = Sql.Dec(r["Quantity"]),
                Leverage = Sql.Int(r["Leverage"]), Margin = Sql.Dec(r["Margin"]), Notional = Sql.Dec(r["Notional"]),
                LiquidationPrice = Sql.Dec(r["LiquidationPrice"]),
                TakeProfit1 = Sql.Dec(r["TakeProfit1"]), TakeProfit2 = Sql.Dec(r["TakeProfit2"]),
                SoftStopLoss = Sql.Dec(r["SoftStopLoss"]), HardStopLoss = Sql.Dec(r["HardStopLoss"]),
                EntryOrderId = Sql.Str(r["EntryOrderId"]), TpOrderId = Sql.Str(r["TpOrderId"]), SlOrderId = Sql.Str(r["SlOrderId"]),
                ScaleInCount = Sql.Int(r["ScaleInCount"]), BreakEvenPrice = Sql.Dec(r["BreakEvenPrice"]),
                UnrealizedPnl = Sql.Dec(r["UnrealizedPnl"]), ExitPrice = Sql.DecN(r["ExitPrice"]),
                ExitReason = (ExitReason)Sql.Int(r["ExitReason"]), RealizedPnl = Sql.Dec(r["RealizedPnl"]),
                IsOpen = Sql.Int(r["IsOpen"]) == 1, OpenTimeUtc = Sql.Dt(r["OpenTimeUtc"]).Value,
                CloseTimeUtc = Sql.Dt(r["CloseTimeUtc"]),
                SignalId = sid != null ? (Guid?)Guid.Parse(sid) : null, Json = Sql.Str(r["Json"])
            };
        }
    }
}
