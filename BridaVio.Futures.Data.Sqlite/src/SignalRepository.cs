/*
 * Persists advisory signals in the Signals table and reads them back. Every public method opens
 * its own connection from Db and disposes it before returning. Upsert flattens a signal into one
 * row: enums and booleans become integers, decimals become doubles, timestamps become UTC
 * round-trip strings and the rationale array becomes a JSON string. Map reverses each of these
 * conversions. Filtered queries get their WHERE clause from Where and return rows newest first.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using Newtonsoft.Json;

namespace BridaVio.Futures.Data.Sqlite
{
    public sealed class SignalRepository
    {
        private readonly Db _db;
        public SignalRepository(Db db) => _db = db;

        /// <summary>
        /// INSERT OR REPLACE means a row that collides on a unique key is deleted and the new one
        /// inserted, so every column is rewritten from this object rather than merged. Each of the
        /// 40 columns and its placeholder must sit at the same position in the two lists, and every
        /// placeholder needs a matching Sql.P call.
        /// </summary>
        public void Upsert(AdvisorySignal s)
        {
            using var conn = _db.Open();
            using var c = new SQLiteCommand(
                @"INSERT OR REPLACE INTO Signals
                (Id,CreatedAtUtc,Symbol,Timeframe,Direction,Entry,Confidence,RawScore,PredictWin,Gate,GateReason,ExpectedValue,ExpectedValueNet,
                 RiskRewardRatio,RiskRewardRatioNet,TakeProfit1,TakeProfit2,StrategyStopLoss,SoftStopLoss,HardStopLoss,Liquidation,BaseQty,FinalExecutionQty,
                 MarginUsed,Nominal,AdaptiveAllocationTier,AdaptiveAllocationPct,ExecutedOnBinance,ExecutionSkippedReason,OrderId,ScaleInCount,Status,Outcome,
                 ClosedAtUtc,ClosePrice,HitLevel,Pnl,Version,Rationale,Json)
                VALUES (@Id,@CreatedAtUtc,@Symbol,@Timeframe,@Direction,@Entry,@Confidence,@RawScore,@PredictWin,@Gate,@GateReason,@ExpectedValue,@ExpectedValueNet,
                 @RiskRewardRatio,@RiskRewardRatioNet,@TakeProfit1,@TakeProfit2,@StrategyStopLoss,@SoftStopLoss,@HardStopLoss,@Liquidation,@BaseQty,@FinalExecutionQty,
                 @MarginUsed,@Nominal,@AdaptiveAllocationTier,@AdaptiveAllocationPct,@ExecutedOnBinance,@ExecutionSkippedReason,@OrderId,@ScaleInCount,@Status,@Outcome,
                 @ClosedAtUtc,@ClosePrice,@HitLevel,@Pnl,@Version,@Rationale,@Json)", conn);

            Sql.P(c, "@Id", s.Id.ToString()); Sql.P(c, "@CreatedAtUtc", Sql.Utc(s.CreatedAtUtc));
            Sql.P(c, "@Symbol", s.Symbol); Sql.P(c, "@Timeframe", s.Timeframe);
            // Decimal prices and quantities are stored as doubles, so a value read back through
            // Map can lose digits that a double cannot hold.
            Sql.P(c, "@Direction", (int)s.Direction); Sql.P(c, "@Entry", (double)s.Entry);
            Sql.P(c, "@Confidence", s.Confidence); Sql.P(c, "@RawScore", s.RawScore);
            Sql.P(c, "@PredictWin", s.PredictWin); Sql.P(c, "@Gate", (int)s.Gate); Sql.P(c, "@GateReason", s.GateReason);
            Sql.P(c, "@ExpectedValue", s.ExpectedValue); Sql.P(c, "@ExpectedValueNet", s.ExpectedValueNet);
            Sql.P(c, "@RiskRewardRatio", s.RiskRewardRatio); Sql.P(c, "@RiskRewardRatioNet", s.RiskRewardRatioNet);
            Sql.P(c, "@TakeProfit1", (double)s.TakeProfit1); Sql.P(c, "@TakeProfit2", (double)s.TakeProfit2);
            Sql.P(c, "@StrategyStopLoss", (double)s.StrategyStopLoss); Sql.P(c, "@SoftStopLoss", (double)s.SoftStopLoss);
            Sql.P(c, "@HardStopLoss", (double)s.HardStopLoss); Sql.P(c, "@Liquidation", (double)s.Liquidation);
            Sql.P(c, "@BaseQty", (double)s.BaseQty); Sql.P(c, "@FinalExecutionQty", (double)s.FinalExecutionQty);
            Sql.P(c, "@MarginUsed", (double)s.MarginUsed); Sql.P(c, "@Nominal", (double)s.Nominal);
            Sql.P(c, "@AdaptiveAllocationTier", s.AdaptiveAllocationTier); Sql.P(c, "@AdaptiveAllocationPct", s.AdaptiveAllocationPct);
            Sql.P(c, "@ExecutedOnBinance", s.ExecutedOnBinance ? 1 : 0); Sql.P(c, "@ExecutionSkippedReason", s.ExecutionSkippedReason);
            Sql.P(c, "@OrderId", s.OrderId); Sql.P(c, "@ScaleInCount", s.ScaleInCount);
            Sql.P(c, "@Status", (int)s.Status); Sql.P(c, "@Outcome", (int)s.Outcome);
            Sql.P(c, "@ClosedAtUtc", Sql.Utc(s.ClosedAtUtc)); Sql.P(c, "@ClosePrice", s.ClosePrice.HasValue ? (double)s.ClosePrice : null);
            Sql.P(c, "@HitLevel", s.HitLevel); Sql.P(c, "@Pnl", (double)s.Pnl); Sql.P(c, "@Version", s.Version);
            // The rationale array is stored as a JSON string such as ["a","b"]. A null array stays
            // NULL, so Map restores null instead of an empty array.
            Sql.P(c, "@Rationale", s.Rationale != null ? JsonConvert.SerializeObject(s.Rationale) : null);
            Sql.P(c, "@Json", s.Json);
            c.ExecuteNonQuery();
        }

        /// <summary>
        /// A null bound is bound as NULL, which makes its "IS NULL" test true and drops that side
        /// of the range; both bounds are inclusive. Timestamps are stored as fixed-width UTC
        /// strings, so the text comparisons and the descending sort follow time order.
        /// </summary>
        public List<AdvisorySignal> Query(DateTime? fromUtc, DateTime? toUtc, int skip, int take)
        {
            var list = new List<AdvisorySignal>();
            using var conn = _db.Open();
            using var c = new SQLiteCommand(
                "SELECT * FROM Signals WHERE (@f IS NULL OR CreatedAtUtc >= @f) AND (@t IS NULL OR CreatedAtUtc <= @t) ORDER BY CreatedAtUtc DESC LIMIT @take OFFSET @skip", conn);
            Sql.P(c, "@f", Sql.Utc(fromUtc)); Sql.P(c, "@t", Sql.Utc(toUtc));
            Sql.P(c, "@take", take); Sql.P(c, "@skip", skip);
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(Map(r));
            return list;
        }

        public int Count()
        {
            using var conn = _db.Open();
            using var c = new SQLiteCommand("SELECT COUNT(*) FROM Signals", conn);
            return Convert.ToInt32(c.ExecuteScalar());
        }

        public void Clear()
        {
            using var conn = _db.Open();
            using var c = new SQLiteCommand("DELETE FROM Signals", conn);
            c.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds the WHERE clause and binds its parameters on the command passed in, so it must be
        /// called once for each command that uses the clause. Only filters that have a value are
        /// added, joined with AND, and with none set it returns an empty string. Search "abc"
        /// becomes "%abc%", which matches any of the four columns containing abc; a % or _ typed in
        /// Search also acts as a wildcard.
        /// </summary>
        private static string Where(SignalQuery q, SQLiteCommand c)
        {
            var w = new List<string>();
            if (!string.IsNullOrEmpty(q.Search))
            {
                w.Add("(Id LIKE @s OR OrderId LIKE @s OR GateReason LIKE @s OR HitLevel LIKE @s)");
                Sql.P(c, "@s", "%" + q.Search + "%");
            }
            if (q.Direction.HasValue) { w.Add("Direction=@dir"); Sql.P(c, "@dir", (int)q.Direction.Value); }
            if (q.Gate.HasValue) { w.Add("Gate=@gate"); Sql.P(c, "@gate", (int)q.Gate.Value); }
            if (q.Outcome.HasValue) { w.Add("Outcome=@oc"); Sql.P(c, "@oc", (int)q.Outcome.Value); }
            if (q.Executed.HasValue) { w.Add("ExecutedOnBinance=@ex"); Sql.P(c, "@ex", q.Executed.Value ? 1 : 0); }
            // OpenOnly filters on SignalStatus.Pending, while false and null both leave the status
            // unfiltered.
            if (q.OpenOnly == true) { w.Add("Status=@st"); Sql.P(c, "@st", (int)SignalStatus.Pending); }
            if (q.FromUtc.HasValue) { w.Add("CreatedAtUtc >= @f"); Sql.P(c, "@f", Sql.Utc(q.FromUtc)); }
            if (q.ToUtc.HasValue) { w.Add("CreatedAtUtc <= @t"); Sql.P(c, "@t", Sql.Utc(q.ToUtc)); }
            return w.Count == 0 ? "" : " WHERE " + string.Join(" AND ", w);
        }

        /// <summary>
        /// Runs two statements on one connection. A COUNT with the same filters but no paging fills
        /// Total, then the paged SELECT fills Items. For example, with Skip 20 and Take 10 over 45
        /// matches, Total is 45 and Items holds matches 21 to 30, newest first.
        /// </summary>
        public PagedResult<AdvisorySignal> Query(SignalQuery q)
        {
            var res = new PagedResult<AdvisorySignal> { Skip = q.Skip, Take = q.Take };
            var items = new List<AdvisorySignal>();
            using var conn = _db.Open();
            using (var cc = new SQLiteCommand(conn))
            {
                cc.CommandText = "SELECT COUNT(*) FROM Signals" + Where(q, cc);
                res.Total = Convert.ToInt32(cc.ExecuteScalar());
            }
            using (var c = new SQLiteCommand(conn))
            {
                c.CommandText = "SELECT * FROM Signals" + Where(q, c) + " ORDER BY CreatedAtUtc DESC LIMIT @take OFFSET @skip";
                Sql.P(c, "@take", q.Take); Sql.P(c, "@skip", q.Skip);
                using var r = c.ExecuteReader();
                while (r.Read()) items.Add(Map(r));
            }
            res.Items = items;
            return res;
        }

        /// <summary>
        /// Each SUM adds up a comparison that is 1 or 0 per row, giving the number of matching rows
        /// in one pass. On an empty table the SUMs return NULL, which Sql.Int turns into 0. The raw
        /// Gate and Status numbers written here must match the enum integers that Upsert stores.
        /// </summary>
        public SignalCounts Counts()
        {
            using var conn = _db.Open();
            using var c = new SQLiteCommand(
                "SELECT COUNT(*), SUM(Gate=0), SUM(ExecutedOnBinance=1), SUM(Status=2), SUM(Status=0) FROM Signals", conn);
            using var r = c.ExecuteReader(); r.Read();
            return new SignalCounts
            {
                Total = Sql.Int(r[0]), GatePass = Sql.Int(r[1]), SentToBinance = Sql.Int(r[2]),
                Expired = Sql.Int(r[3]), Open = Sql.Int(r[4]),
            };
        }

        /// <summary>
        /// Returns null when no row has this Id. The Guid is matched by the same ToString form that
        /// Upsert writes.
        /// </summary>
        public AdvisorySignal? Get(Guid id)
        {
            using var conn = _db.Open();
            using var c = new SQLiteCommand("SELECT * FROM Signals WHERE Id=@Id", conn);
            Sql.P(c, "@Id", id.ToString());
            using var r = c.ExecuteReader();
            return r.Read() ? Map(r) : null;
        }

        /// <summary>
        /// Rebuilds a signal from the current reader row by column name. Id and CreatedAtUtc must
        /// be present, and a NULL in either throws here. Other NULL numeric columns become 0 or
        /// false, and NULL text stays null. ClosePrice and ClosedAtUtc stay null. Stored integers
        /// are cast back to their enums without range checks.
        /// </summary>
        private static AdvisorySignal Map(SQLiteDataReader r)
        {
            var rat = Sql.Str(r["Rationale"]);
            return new AdvisorySignal
            {
                Id = Guid.Parse((string)r["Id"]), CreatedAtUtc = Sql.Dt(r["CreatedAtUtc"])!.Value,
                Symbol = Sql.Str(r["Symbol"])!, Timeframe = Sql.Str(r["Timeframe"])!,
                Direction = (FuturesSide)Sql.Int(r["Direction"]), Entry = Sql.Dec(r["Entry"]),
                Confidence = Sql.Int(r["Confidence"]), RawScore = Sql.Int(r["RawScore"]), PredictWin = Sql.Dbl(r["PredictWin"]),
                Gate = (GateResult)Sql.Int(r["Gate"]), GateReason = Sql.Str(r["GateReason"]),
                ExpectedValue = Sql.Dbl(r["ExpectedValue"]), ExpectedValueNet = Sql.Dbl(r["ExpectedValueNet"]),
                RiskRewardRatio = Sql.Dbl(r["RiskRewardRatio"]), RiskRewardRatioNet = Sql.Dbl(r["RiskRewardRatioNet"]),
                TakeProfit1 = Sql.Dec(r["TakeProfit1"]), TakeProfit2 = Sql.Dec(r["TakeProfit2"]),
                StrategyStopLoss = Sql.Dec(r["StrategyStopLoss"]), SoftStopLoss = Sql.Dec(r["SoftStopLoss"]),
                HardStopLoss = Sql.Dec(r["HardStopLoss"]), Liquidation = Sql.Dec(r["Liquidation"]),
                BaseQty = Sql.Dec(r["BaseQty"]), FinalExecutionQty = Sql.Dec(r["FinalExecutionQty"]),
                MarginUsed = Sql.Dec(r["MarginUsed"]), Nominal = Sql.Dec(r["Nominal"]),
                AdaptiveAllocationTier = Sql.Str(r["AdaptiveAllocationTier"]), AdaptiveAllocationPct = Sql.Dbl(r["AdaptiveAllocationPct"]),
                ExecutedOnBinance = Sql.Int(r["ExecutedOnBinance"]) == 1, ExecutionSkippedReason = Sql.Str(r["ExecutionSkippedReason"]),
                OrderId = Sql.Str(r["OrderId"]), ScaleInCount = Sql.Int(r["ScaleInCount"]),
                Status = (SignalStatus)Sql.Int(r["Status"]), Outcome = (SignalOutcome)Sql.Int(r["Outcome"]),
                ClosedAtUtc = Sql.Dt(r["ClosedAtUtc"]), ClosePrice = Sql.DecN(r["ClosePrice"]), HitLevel = Sql.Str(r["HitLevel"]),
                Pnl = Sql.Dec(r["Pnl"]), Version = Sql.Str(r["Version"]),
                Rationale = rat != null ? JsonConvert.DeserializeObject<string[]>(rat) : null,
                Json = Sql.Str(r["Json"]),
            };
        }
    }
}
