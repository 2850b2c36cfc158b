/*
 * Keeps the tracker's open futures positions in line with the exchange, and cleans up closed
 * history. The main sync method reads every non-flat exchange position and the open orders. It
 * pairs each position with the newest open local record of the same symbol and side. A position
 * with no match is handed to the recovery path with recent trades. For a matched one, trades since
 * it opened decide whether the old episode ended, in which case its exit is booked from the fills
 * and a new episode is recovered, or whether to copy size, margin and TP/SL onto the record.
 * Helpers sum funding income, compare nullable decimals, drop closed records that duplicate a
 * validated record's open order, and select closed records by close time for repair.
 */
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// Returns true when any record was imported, closed, or had a synced field change; it
        /// returns false when nothing changed and also when the tracker or the position query is
        /// unavailable. Cancellation is checked once per exchange position, so an exception can
        /// leave earlier positions already updated.
        /// </summary>
        public async Task<bool> SyncFuturesPositionsFromExchangeAsyncV2(string symbol = null, System.Threading.CancellationToken ct = default)
        {
            // Accumulates across every position and branch; only the final value is returned.
            bool changed = false;

            // Without a tracker there is nothing to compare against, so the method reports no
            // change rather than throwing.
            if (FuturesTracker == null || FuturesTracker.Positions == null)
            {
                TLogger.mLog("[Futures Sync] Tracker not initialized.");
                return false;
            }

            // Positions for all symbols are requested; the optional symbol filter is applied
            // locally below.
            var positionsResult = await binance.GetPositionInformationAsync(null);

            if (positionsResult == null ||
                !positionsResult.Success ||
                positionsResult.Data == null)
            {
                TLogger.mLog(
                    "[Futures Sync] Position query failed: " +
                    (positionsResult != null && positionsResult.Error != null
                        ? positionsResult.Error.ToString()
                        : "Null response"));

                return false;
            }

            // A zero amount is a flat slot the exchange still reports, so it is dropped; the
            // Math.Abs applied later shows the amount can be negative.
            List<BinancePositionV3> exchangeOpen =
                positionsResult.Data
                    .Where(x => x != null &&
                                x.PositionAmt != 0m)
                    .ToList();

            // A blank or null symbol means every symbol is synced.
            if (!string.IsNullOrWhiteSpace(symbol))
            {
                exchangeOpen = exchangeOpen
                    .Where(x =>
                        string.Equals(
                            x.Symbol,
                            symbol,
                            StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // The open orders feed the TP/SL sync and the recovery calls for every position in
            // this pass.
            var openOrdersResult =
                await binance.GetFutureOrdersAsync(symbol);

            // A failed order query degrades to an empty list instead of aborting the sync, so
            // TP/SL matching simply finds no orders.
            List<BinanceUsdFuturesOrder> openOrders =
                openOrdersResult != null &&
                openOrdersResult.Success &&
                openOrdersResult.Data != null
                    ? openOrdersResult.Data.ToList()
                    : new List<BinanceUsdFuturesOrder>();

            foreach (var exPos in exchangeOpen)
            {
                // Throws OperationCanceledException; positions handled before this point keep
                // their changes.
                ct.ThrowIfCancellationRequested();

                string currentSymbol = exPos.Symbol;

                // Direction is derived from the exchange record and selects which local side to
                // match.
                bool exchangeIsLong = mExchangePositionIsLong(exPos);
                TFuturesSide side = exchangeIsLong
                    ? TFuturesSide.Long
                    : TFuturesSide.Short;

                // If duplicate open records exist for one symbol and side, only the most recently
                // opened one is synced.
                TFuturesPositionRecord tracked = FuturesTracker.Positions
                    .Where(x =>
                        x != null &&
                        x.IsOpen &&
                        string.Equals(
                            x.Symbol,
                            currentSymbol,
                            StringComparison.OrdinalIgnoreCase) &&
                        x.Side == side)
                    .OrderByDescending(x => x.OpenTimeUtc)
                    .FirstOrDefault();


                // ---------------------------------------------------------
                // 1) IMPORT POSITION MỚI HOẶC RECONSTRUCT POSITION ĐÃ MẤT TRACKING
                // ---------------------------------------------------------
                if (tracked == null)
                {
                    // With no local record there is no open time to start from, so a fixed
                    // seven-day lookback is used for trade history.
                    DateTime nowUtc = DateTime.UtcNow;
                    DateTime fromUtc = nowUtc.AddDays(-7);

                    List<BinanceFuturesUsdtTrade> recentTrades = await mGetUserTradesChunkedAsync(
                        currentSymbol,
                        fromUtc,
                        DateTime.UtcNow,
                        ct);

                    // Receives the raw exchange position, the open orders and those trades, and
                    // rebuilds the local record from them.
                    await mRecoverCurrentExchangePositionAsync(
                        exPos,
                        openOrders,
                        recentTrades,
                        ct);

                    changed = true;
                }
                else
                {
                    // ---------------------------------------------------------
                    // 2) POSITION ĐANG ĐƯỢC TRACK → KIỂM TRA REVERSE / CLOSE / NEW EPISODE
                    // ---------------------------------------------------------
                    DateTime trackedOpenUtc = tracked.OpenTimeUtc;

                    // Five minutes before the recorded open time allows the opening fill to fall
                    // inside the window when the stored time is slightly late, e.g. open at 10:00
                    // queries from 09:55.
                    DateTime queryFrom = trackedOpenUtc.AddMinutes(-5);

                    // The start is floored at two years back, so a very old record never asks for
                    // history earlier than that.
                    DateTime binanceMinRetainedUtc = DateTime.UtcNow.AddYears(-2);

                    if (queryFrom < binanceMinRetainedUtc)
                    {
                        queryFrom = DateTime.UtcNow.AddYears(-2);
                    }

                    List<BinanceFuturesUsdtTrade> trades =
                        await mGetUserTradesChunkedAsync(
                            currentSymbol,
                            queryFrom,
                            DateTime.UtcNow,
                            ct);

                    // The raw trades are turned into fills, and the continuity check below works
                    // only on those fills.
                    List<TFuturesExposureFill> fills =
                        mNormalizeUserTrades(trades);

                    // Decides from the fills whether the exchange position is still the tracked
                    // episode or a later one that began after the quantity reached zero.
                    TPositionContinuityResult continuity =
                        mEvaluatePositionContinuity(
                            tracked,
                            fills);

                    // Both conditions are needed; a new episode without a confirmed zero point
                    // falls through to the plain field sync below.
                    if (!continuity.SameEpisode && continuity.ReachedZero)
                    {
                        // When no zero price is known, the entry price is used as exit, giving a
                        // near-zero calculated result unless fills override it.
                        decimal oldExit =
                            continuity.ZeroPrice ?? tracked.EntryPrice;

                        DateTime oldClose =
                            continuity.ZeroTimeUtc ?? DateTime.UtcNow;

                        // ------------------------------------------------------------
                        // ACTUAL BINANCE PNL RECOVERY FOR CLOSED POSITION EPISODE
                        //
                        // Step:
                        //   1) Lấy closing fills từ Binance userTrades.
                        //   2) realizedPnl = SUM(fill.RealizedPnl) của closing fills.
                        //   3) entryCommission / exitCommission = SUM(|fill.Fee|).
                        //   4) exitPrice = quantity-weighted average từ closing fills.
                        //   5) fundingPnl = income history (FundingFee).
                        // ------------------------------------------------------------
                        decimal? recoveredRealizedPnl = null;
                        // These stay null when no closing fills are found, and null tells the
                        // tracker to use its own calculated values.
                        decimal? recoveredEntryCommission = null;
                        decimal? recoveredExitCommission = null;
                        decimal? recoveredFundingPnl = null;

                        // A long is closed by sells and a short by buys.
                        Binance.Net.Enums.OrderSide closingSide =
                            tracked.Side == TFuturesSide.Long
                                ? Binance.Net.Enums.OrderSide.Sell
                                : Binance.Net.Enums.OrderSide.Buy;

                        // Times are normalised to UTC before comparing with trade timestamps; an
                        // Unspecified kind is treated as local by ToUniversalTime.
                        var episodeStartUtc = tracked.OpenTimeUtc.Kind == DateTimeKind.Utc
                            ? tracked.OpenTimeUtc
                            : tracked.OpenTimeUtc.ToUniversalTime();
                        var episodeEndUtc = oldClose.Kind == DateTimeKind.Utc
                            ? oldClose
                            : oldClose.ToUniversalTime();

                        // The window runs one minute before open to five seconds after the zero
                        // time, e.g. open 10:00 and close 12:00 keeps trades from 09:59 to
                        // 12:00:05.
                        List<BinanceFuturesUsdtTrade> closingTrades = trades
                            .Where(t =>
                                t != null &&
                                t.Side == closingSide &&
                                t.Timestamp >= episodeStartUtc.AddMinutes(-1) &&
                                t.Timestamp <= episodeEndUtc.AddSeconds(5))
                            .OrderBy(t => t.Timestamp)
                            .ToList();

                        // Every recovered value below is set together, so all four are either
                        // present or all null.
                        if (closingTrades.Count > 0)
                        {
                            // a) Recovered realizedPnl = sum(RealizedPnl) của closing fills.
                            recoveredRealizedPnl = closingTrades
                                .Sum(t => t.RealizedPnl);

                            // b) Recovered exit price = weighted average theo quantity.
                            decimal totalCloseQty = closingTrades.Sum(t => Math.Abs(t.Quantity));

                            // Guards the division below when every fill has zero quantity.
                            if (totalCloseQty > 0m)
                            {
                                // For example, fills of 2 at 100 and 1 at 103 give (200 + 103) / 3
                                // = 101.
                                decimal weightedExitPrice =
                                    closingTrades.Sum(t => t.Price * Math.Abs(t.Quantity)) / totalCloseQty;

                                // A non-positive average leaves the earlier fallback exit in
                                // place.
                                if (weightedExitPrice > 0m)
                                {
                                    oldExit = weightedExitPrice;
                                }
                            }

                            // c) Recovered entry fee = sum(Fee chính thức) của các entry fills
                            //    trong episode này. Không ước lượng notional × rate.
                            Binance.Net.Enums.OrderSide entrySide =
                                tracked.Side == TFuturesSide.Long
                                    ? Binance.Net.Enums.OrderSide.Buy
                                    : Binance.Net.Enums.OrderSide.Sell;

                            // Entry fills use the same time window as the closing fills.
                            List<BinanceFuturesUsdtTrade> entryTrades = trades
                                .Where(t =>
                                    t != null &&
                                    t.Side == entrySide &&
                                    t.Timestamp >= episodeStartUtc.AddMinutes(-1) &&
                                    t.Timestamp <= episodeEndUtc.AddSeconds(5))
                                .OrderBy(t => t.Timestamp)
                                .ToList();

                            // Fees are summed as absolute values, so sign conventions in the trade
                            // data do not reduce the total.
                            recoveredEntryCommission = entryTrades
                                .Sum(t => Math.Abs(t.Fee));

                            // d) Recovered exit fee = sum(|Fee|) của closing fills.
                            recoveredExitCommission = closingTrades
                                .Sum(t => Math.Abs(t.Fee));

                            // e) Funding PnL trong thời gian giữ position.
                            decimal fundingPnl = await mGetFundingPnlForPositionAsync(
                                tracked.Symbol,
                                episodeStartUtc,
                                episodeEndUtc,
                                ct);
                            // Funding is looked up only when closing fills exist; otherwise it
                            // stays null with the others.
                            recoveredFundingPnl = fundingPnl;

                            // The .Value reads are safe here because all four values were assigned
                            // in this branch.
                            TLogger.mLog(
                                "[Futures Sync] Actual Binance recovered close found. " +
                                $"Id={tracked.Id}, " +
                                $"Symbol={tracked.Symbol}, " +
                                $"Side={tracked.Side}, " +
                                $"Fills={closingTrades.Count}, " +
                                $"Exit={oldExit:F2}, " +
                                $"RealizedPnl={recoveredRealizedPnl.Value:F4}, " +
                                $"EntryCommission={recoveredEntryCommission.Value:F4}, " +
                                $"ExitCommission={recoveredExitCommission.Value:F4}, " +
                                $"FundingPnl={recoveredFundingPnl.Value:F4}.");
                        }
                        else
                        {
                            // Only a warning is logged; the exit is still recorded below with null
                            // recovered values.
                            TLogger.mLog(
                                "[Futures Sync] WARNING: No Binance closing fills found for recovered position. " +
                                $"Id={tracked.Id}, " +
                                $"Symbol={tracked.Symbol}. " +
                                $"Tracker will use calculated PnL fallback.");
                        }

                        // Closes the tracked record before the new episode is created, so the
                        // recovery call does not find the old record still open.
                        FuturesTracker.mRecordRecoveredExit(
                            tracked.Id,
                            oldExit,
                            TFuturesExitReason.CloseBySync,
                            oldClose,
                            recoveredRealizedPnl,
                            recoveredEntryCommission,
                            recoveredExitCommission,
                            recoveredFundingPnl);

                        // Prints "Fallback" instead of a number when the tracker computed the PnL
                        // itself.
                        TLogger.mLog(
                            "[Futures Sync] Previous position episode ended. " +
                            $"Id={tracked.Id}, " +
                            $"Symbol={tracked.Symbol}, " +
                            $"Side={tracked.Side}, " +
                            $"Close={oldClose:o}, " +
                            $"Exit={oldExit:F2}, " +
                            $"RealizedPnl=" +
                            (
                                recoveredRealizedPnl.HasValue
                                    ? recoveredRealizedPnl.Value.ToString("F4")
                                    : "Fallback"
                            ));

                        // The same trade list is reused and the new episode's start time is passed
                        // along, so the rebuilt record begins after the old one ended.
                        await mRecoverCurrentExchangePositionAsync(
                            exPos,
                            openOrders,
                            trades,
                            ct,
                            continuity.NewEpisodeStartUtc);

                        // A closed episode always counts as a change, even if recovery wrote
                        // nothing new.
                        changed = true;
                    }
                    else
                    {
                        // ---------------------------------------------------------
                        // 3) SAME POSITION EPISODE → SYNC QUANTITY / ENTRY / MARGIN / TP/SL
                        // ---------------------------------------------------------
                        if (tracked.EntryPrice != exPos.EntryPrice)
                        {
                            // Exact decimal comparison; any difference from the exchange, however
                            // small, overwrites the local value.
                            tracked.EntryPrice = exPos.EntryPrice;
                            changed = true;
                        }

                        // The tracker stores quantity unsigned; direction lives in Side.
                        decimal exchangeQty = Math.Abs(exPos.PositionAmt);

                        if (tracked.Quantity != exchangeQty)
                        {
                            tracked.Quantity = exchangeQty;
                            changed = true;
                        }

                        // Leverage is synced only when the exchange supplies it; otherwise the
                        // local value is kept.
                        if (exPos.Leverage != null)
                        {
                            int exchangeLeverage = (int)exPos.Leverage.Value;

                            if (tracked.Leverage != exchangeLeverage)
                            {
                                tracked.Leverage = exchangeLeverage;
                                changed = true;
                            }
                        }

                        // MarginUsed takes the exchange's InitialMargin, while the local
                        // InitialMargin takes PositionInitialMargin.
                        if (tracked.MarginUsed != exPos.InitialMargin)
                        {
                            tracked.MarginUsed = exPos.InitialMargin;
                            changed = true;
                        }

                        if (tracked.InitialMargin != exPos.PositionInitialMargin)
                        {
                            tracked.InitialMargin = exPos.PositionInitialMargin;
                            changed = true;
                        }

                        if (tracked.BreakEvenPrice != exPos.BreakEvenPrice)
                        {
                            tracked.BreakEvenPrice = exPos.BreakEvenPrice;
                            changed = true;
                        }

                        if (tracked.MaintenanceMargin != exPos.MaintenanceMargin)
                        {
                            tracked.MaintenanceMargin = exPos.MaintenanceMargin;
                            changed = true;
                        }

                        // Unrealized PnL is refreshed on every pass but does not set the changed
                        // flag, so it alone never makes the method return true.
                        tracked.UnRealizedPnl = exPos.UnrealizedProfit;

                        // Compares the record's TP/SL with this symbol's open orders and returns
                        // true when it changed them.
                        if (mUpdateTrackedTpSl(
                            tracked,
                            currentSymbol,
                            openOrders))
                        {
                            changed = true;
                        }
                    }
                }
            }

            // ---------------------------------------------------------
            // 4) KIỂM TRA POSITION TRONG TRACKER NHƯNG BINANCE KHÔNG CÒN
            // ---------------------------------------------------------
            var validatedOpenKeys = new HashSet<string>(
                exchangeOpen.Select(x =>
                    mExchangeKey(
                        x.Symbol,
                        mExchangePositionIsLong(x))),
                StringComparer.OrdinalIgnoreCase);

            // A snapshot list is taken so the loop reads a fixed set of records.
            var localOpenPositions = FuturesTracker.Positions
                .Where(x => x != null && x.IsOpen)
                .ToList();

            foreach (var tracked in localOpenPositions)
            {
                // With a symbol filter, local records for other symbols are not checked, since
                // their exchange positions were filtered out above.
                if (!string.IsNullOrWhiteSpace(symbol) &&
                    !string.Equals(
                        tracked.Symbol,
                        symbol,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The local side is turned into the same long flag the exchange key uses.
                string key = mExchangeKey(
                    tracked.Symbol,
                    tracked.Side == TFuturesSide.Long);

                if (!validatedOpenKeys.Contains(key))
                {
                    // The record is only logged; it stays open in the tracker and does not affect
                    // the return value.
                    TLogger.mLog(
                        "[Futures Sync] Local open position absent from exchange. " +
                        $"Id={tracked.Id}, " +
                        $"Symbol={tracked.Symbol}, " +
                        $"Side={tracked.Side}.");
                }
            }

            return changed;
        }

        /// <summary>
        /// Lấy tổng Funding PnL thực từ Binance trong khoảng thời gian position được giữ.
        /// Dùng income history với IncomeType = FundingFee.
        /// Dương: bot nhận funding; Âm: bot bị thu funding.
        /// Lỗi/không có dữ liệu → 0 để không phá tracker.
        /// </summary>
        private async Task<decimal> mGetFundingPnlForPositionAsync(
            string symbol,
            DateTime fromUtc,
            DateTime toUtc,
            System.Threading.CancellationToken ct)
        {
            // A blank symbol could match no funding entry, so zero is returned without a query.
            if (string.IsNullOrWhiteSpace(symbol))
                return 0m;
            // An empty or reversed window means no holding time, hence no funding.
            if (fromUtc >= toUtc)
                return 0m;

            try
            {
                // The income query is not limited by symbol, so filtering by symbol happens after
                // it returns.
                List<BinanceFuturesIncomeHistory> fundingItems = await mGetAllIncome(
                    IncomeType.FundingFee,
                    fromUtc,
                    toUtc,
                    ct);

                // No funding entries means the position neither paid nor received funding in the
                // window.
                if (fundingItems == null || fundingItems.Count == 0)
                    return 0m;

                // Filter thêm theo symbol + khoảng thời gian để an toàn.
                return fundingItems
                    .Where(x => x != null &&
                                x.IncomeType == IncomeType.FundingFee &&
                                !string.IsNullOrWhiteSpace(x.Symbol) &&
                                string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                                x.Timestamp >= fromUtc &&
                                x.Timestamp <= toUtc)
                    .Sum(x => x.Income);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and treated as zero funding, so a close is still booked.
                TLogger.mLog(
                    "[Futures Funding] Failed to recover funding. " +
                    $"Symbol={symbol}, " +
                    $"From={fromUtc:o}, " +
                    $"To={toUtc:o}, " +
                    $"Error={ex.Message}");

                return 0m;
            }
        }

        /// <summary>
        /// Two nulls count as equal and one null as different; e.g. 1.0001 and 1.0003 with
        /// tolerance 0.0005 are equal.
        /// </summary>
        private static bool mNullableDecimalNearlyEqual(
            decimal? first,
            decimal? second,
            decimal tolerance)
        {
            if (!first.HasValue && !second.HasValue)
                return true;

            if (!first.HasValue || !second.HasValue)
                return false;

            return Math.Abs(first.Value - second.Value) <= tolerance;
        }

        /// <summary>
        /// Removes closed records listed as unrecoverable when a validated closed record shares
        /// their symbol and opening order id. Returns how many were removed, zero when either set
        /// is null or empty.
        /// </summary>
        private int mRemoveBinanceValidatedOrphanPositions(
            HashSet<Guid> validatedPositionIds,
            HashSet<Guid> unrecoverablePositionIds)
        {
            if (validatedPositionIds == null ||
                unrecoverablePositionIds == null ||
                validatedPositionIds.Count == 0 ||
                unrecoverablePositionIds.Count == 0)
            {
                return 0;
            }

            // Works on a snapshot, so removals made at the end do not disturb the scan.
            List<TFuturesPositionRecord> allPositions =
                FuturesTracker.Positions
                    .Where(p => p != null)
                    .ToList();

            // Groups validated, closed records with an opening order id by trimmed upper-case
            // symbol and order id; e.g. " btcusdt " and order 42 key as ("BTCUSDT", 42), and a
            // null symbol keys as empty.
            Dictionary<(string, long), List<TFuturesPositionRecord>> positionsByOpenOrder =
                allPositions
                    .Where(p =>
                        validatedPositionIds.Contains(p.Id) &&
                        !p.IsOpen &&
                        p.OpenOrderId.HasValue)
                    .GroupBy(p =>
                        (
                            (p.Symbol ?? string.Empty).Trim().ToUpperInvariant(),
                            p.OpenOrderId.Value
                        ))
                    .ToDictionary(
                        g => g.Key,
                        g => g.ToList());

            // With no validated group there is nothing an unrecoverable record could duplicate.
            if (positionsByOpenOrder.Count == 0)
            {
                return 0;
            }

            List<TFuturesPositionRecord> confirmedOrphans =
                new List<TFuturesPositionRecord>();

            // Only closed unrecoverable records that have an opening order id are candidates.
            foreach (var position in allPositions)
            {
                if (position == null ||
                    position.IsOpen ||
                    !position.OpenOrderId.HasValue ||
                    !unrecoverablePositionIds.Contains(position.Id))
                {
                    continue;
                }

                var key = (
                    (position.Symbol ?? string.Empty).Trim().ToUpperInvariant(),
                    position.OpenOrderId.Value
                );

                if (!positionsByOpenOrder.TryGetValue(
                        key,
                        out List<TFuturesPositionRecord> group))
                {
                    continue;
                }

                // When several validated records share the key, the one with the latest close time
                // is the reference, and records without a close time sort last.
                TFuturesPositionRecord binanceValidated =
                    group
                        .OrderByDescending(p =>
                            p.CloseTimeUtc.HasValue
                                ? p.CloseTimeUtc.Value
                                : DateTime.MinValue)
                        .FirstOrDefault();

                // A record found in both sets that is itself the reference is kept, so a record is
                // never removed because of itself.
                if (binanceValidated == null ||
                    binanceValidated.Id == position.Id)
                {
                    continue;
                }

                // Removals are collected here and applied after the scan.
                confirmedOrphans.Add(position);

                TLogger.mLog(
                    "[Futures Repair] ORPHAN CONFIRMED. " +
                    "Removing unrecoverable tracker position. " +
                    $"PositionId={position.Id}, " +
                    $"Symbol={position.Symbol}, " +
                    $"OpenOrderId={position.OpenOrderId.Value}, " +
                    $"Open={position.OpenTimeUtc:O}, " +
                    $"Close=" +
                    (position.CloseTimeUtc.HasValue
                        ? position.CloseTimeUtc.Value.ToString("O")
                        : "NULL") +
                    $", " +
                    $"PnL=" +
                    (position.RealizedPnl.HasValue
                        ? position.RealizedPnl.Value.ToString("0.00000000")
                        : "NULL") +
                    $", " +
                    $"BinancePositionId={binanceValidated.Id}, " +
                    $"BinanceClose=" +
                    (binanceValidated.CloseTimeUtc.HasValue
                        ? binanceValidated.CloseTimeUtc.Value.ToString("O")
                        : "NULL") +
                    $", " +
                    $"BinancePnl=" +
                    (binanceValidated.RealizedPnl.HasValue
                        ? binanceValidated.RealizedPnl.Value.ToString("0.00000000")
                        : "NULL") +
                    $".");
            }

            // Each confirmed record is removed through the tracker.
            foreach (var orphan in confirmedOrphans)
            {
                FuturesTracker.mRemovePosition(orphan);
            }

            if (confirmedOrphans.Count > 0)
            {
                TLogger.mLog(
                    "[Futures Repair] Binance-validated orphan cleanup completed. " +
                    $"Removed={confirmedOrphans.Count}.");
            }

            // The count covers only this call's removals.
            return confirmedOrphans.Count;
        }

        /// <summary>
        /// Selects closed records whose close time lies in the inclusive range, sorted by open
        /// time, and passes them to the list-based overload with applyChanges. A missing tracker
        /// returns an empty result.
        /// </summary>
        public async Task<THistoricalPositionRepairResult>
        mRepairHistoricalFuturesPositionsAsync(
            DateTime fromUtc,
            DateTime toUtc,
            bool applyChanges,
            System.Threading.CancellationToken ct = default)
        {
            if (FuturesTracker == null ||
                FuturesTracker.Positions == null)
            {
                return new THistoricalPositionRepairResult();
            }

            // Both bounds are converted to UTC so they compare with stored close times; an
            // Unspecified kind is treated as local.
            if (fromUtc.Kind != DateTimeKind.Utc)
                fromUtc = fromUtc.ToUniversalTime();

            if (toUtc.Kind != DateTimeKind.Utc)
                toUtc = toUtc.ToUniversalTime();

            // Records without a close time are left out, since they cannot be placed in the range.
            List<TFuturesPositionRecord> targets =
                FuturesTracker.Positions
                    .Where(p =>
                        p != null &&
                        !p.IsOpen &&
                        p.CloseTimeUtc.HasValue &&
                        p.CloseTimeUtc.Value >= fromUtc &&
                        p.CloseTimeUtc.Value <= toUtc)
                    .OrderBy(p => p.OpenTimeUtc)
                    .ToList();

            // The actual repair, and whether it writes anything, is left to the list-based
            // overload.
            return await mRepairHistoricalFuturesPositionsAsync(
                targets,
                applyChanges,
                ct);
        }
    }
}
