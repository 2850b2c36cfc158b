/*
 * Checks each closed futures position whose close time falls in a UTC window against the
 * exchange's trade history, and either logs or writes corrections to exit price, PnL, close time,
 * fees and funding. The first pass sorts every position into a validated set or an unrecoverable
 * set. The second pass builds symbol-and-order keys from the validated set. An unrecoverable
 * position with the same key as a validated one is treated as a duplicate, and it is removed from
 * the tracker only in apply mode. Both sets and all the counters feed the returned summary.
 */
using MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// With applyChanges false, nothing in the tracker is changed; the same comparisons run and
        /// are logged, and the summary reports what would be done. Cancellation throws
        /// OperationCanceledException, and any repairs or removals already applied stay in place.
        /// </summary>
        public async Task<THistoricalPositionRepairResult> mRepairHistoricalFuturesPositionsAsyncOriginal(
            DateTime fromUtc,
            DateTime toUtc,
            bool applyChanges,
            CancellationToken ct = default)
        {
            THistoricalPositionRepairResult summary = new THistoricalPositionRepairResult();

            // With no tracker or no position list, an all-zero summary comes back without any
            // logging.
            if (FuturesTracker == null || FuturesTracker.Positions == null)
            {
                return summary;
            }

            // ToUniversalTime treats Local and Unspecified values as local time, so a caller
            // passing Unspecified times that are already UTC gets a window shifted by the
            // machine's offset.
            if (fromUtc.Kind != DateTimeKind.Utc)
            {
                fromUtc = fromUtc.ToUniversalTime();
            }

            if (toUtc.Kind != DateTimeKind.Utc)
            {
                toUtc = toUtc.ToUniversalTime();
            }

            HashSet<Guid> validatedPositionIds = new HashSet<Guid>();
            HashSet<Guid> unrecoverablePositionIds = new HashSet<Guid>();

            // Both bounds are inclusive. The list is a snapshot taken once and reused by both
            // later passes, so it is unaffected by what the repair and removal calls do to the
            // tracker's own collection.
            List<TFuturesPositionRecord> positions = FuturesTracker.Positions
                .Where(p =>
                {
                    return p != null
                        && !p.IsOpen
                        && p.CloseTimeUtc.HasValue
                        && p.CloseTimeUtc.Value >= fromUtc
                        && p.CloseTimeUtc.Value <= toUtc;
                })
                .OrderBy(p => p.OpenTimeUtc)
                .ToList();

            TLogger.mLog(
                "[Futures Repair] Historical reconciliation started. " +
                $"Mode={(applyChanges ? "APPLY" : "DRY-RUN")}, " +
                $"From={fromUtc:o}, " +
                $"To={toUtc:o}, " +
                $"Positions={positions.Count}.");

            foreach (TFuturesPositionRecord position in positions)
            {
                ct.ThrowIfCancellationRequested();

                // Every checked position increments exactly one of UnableToRecover,
                // AlreadyCorrect, Skipped or Repaired. Unless cancellation stops the loop, Checked
                // equals their sum.
                summary.Checked++;

                // A position without OpenOrderId is still reconciled, but both later passes skip
                // it, so it can never be matched as a duplicate or serve as the validated twin.
                if (!position.OpenOrderId.HasValue)
                {
                    TLogger.mLog(
                        "[Futures Repair] WARNING: Position has no OpenOrderId. " +
                        $"PositionId={position.Id}, " +
                        $"Symbol={position.Symbol}, " +
                        $"Open={position.OpenTimeUtc:o}.");
                }

                TBinanceClosedPositionResult actual =
                    await mGetActualClosedPositionResultAsync(position, ct);

                // A missing result, a failure flag, a non-positive exit price or a missing close
                // time all count the same way. The position goes into the unrecoverable set and
                // becomes a removal candidate in the second pass.
                if (actual == null
                    || !actual.Success
                    || actual.ExitPrice <= 0.0m
                    || !actual.CloseTimeUtc.HasValue)
                {
                    summary.UnableToRecover++;
                    unrecoverablePositionIds.Add(position.Id);

                    TLogger.mLog(
                        "[Futures Repair] Unable to recover Binance history. " +
                        $"PositionId={position.Id}, " +
                        $"Symbol={position.Symbol}, " +
                        $"OpenOrderId={(position.OpenOrderId.HasValue ? position.OpenOrderId.Value.ToString() : "NULL")}.");

                    continue;
                }
                // The position joins the validated set before any comparison is made. It still
                // counts as validated if it later turns out correct, is skipped in dry-run mode or
                // fails to repair.
                validatedPositionIds.Add(position.Id);

                // The tolerance is absolute, not relative. For example, a stored exit of 100.005
                // against an actual 100.02 differs by 0.015 > 0.01, so it is flagged, while
                // 100.015 against 100.02 is not.
                bool exitDifferent =
                    (!position.ExitPrice.HasValue)
                    || (Math.Abs(position.ExitPrice.Value - actual.ExitPrice) > 0.01m);

                bool pnlDifferent =
                    (!position.RealizedPnl.HasValue)
                    || (Math.Abs(position.RealizedPnl.Value - actual.RealizedPnl) > 0.01m);

                // The close-time test is a strict greater-than. Times 2.0 seconds apart count as
                // equal, and times 2.5 seconds apart are flagged.
                bool closeTimeDifferent =
                    (!position.CloseTimeUtc.HasValue)
                    || (Math.Abs(
                            (position.CloseTimeUtc.Value - actual.CloseTimeUtc.Value).TotalSeconds)
                        > 2.0);

                // Fees and funding use a much tighter tolerance, 0.00000001. Null handling is left
                // to the helper.
                bool entryCommissionDifferent =
                    !mNullableDecimalNearlyEqual(
                        position.EntryCommission,
                        actual.EntryCommission,
                        0.00000001m);

                bool exitCommissionDifferent =
                    !mNullableDecimalNearlyEqual(
                        position.ExitCommission,
                        actual.ExitCommission,
                        0.00000001m);

                bool fundingDifferent =
                    !mNullableDecimalNearlyEqual(
                        position.FundingPnl,
                        actual.FundingPnl,
                        0.00000001m);

                // A closed record still carrying a nonzero unrealized PnL is flagged even when
                // every exchange figure matches.
                bool stillMarkedOpenWithPnl =
                    position.UnRealizedPnl.HasValue
                    && Math.Abs(position.UnRealizedPnl.Value) > 0.00000001m;

                bool isDifferent =
                    exitDifferent
                    || pnlDifferent
                    || closeTimeDifferent
                    || entryCommissionDifferent
                    || exitCommissionDifferent
                    || fundingDifferent
                    || stillMarkedOpenWithPnl;

                if (!isDifferent)
                {
                    summary.AlreadyCorrect++;
                    continue;
                }

                // Only exit, PnL and close time appear here. A position flagged only for fees,
                // funding or unrealized PnL logs values on both sides of the arrows that may look
                // identical.
                TLogger.mLog(
                    "[Futures Repair] DIFFERENCE FOUND. " +
                    $"PositionId={position.Id}, " +
                    $"Symbol={position.Symbol}, " +
                    $"OpenOrderId={(position.OpenOrderId.HasValue ? position.OpenOrderId.Value.ToString() : "NULL")}, " +
                    $"Exit={(position.ExitPrice.HasValue ? position.ExitPrice.Value.ToString("F8") : "NULL")} -> {actual.ExitPrice:F8}, " +
                    $"PnL={(position.RealizedPnl.HasValue ? position.RealizedPnl.Value.ToString("F8") : "NULL")} -> {actual.RealizedPnl:F8}, " +
                    $"Close={(position.CloseTimeUtc.HasValue ? position.CloseTimeUtc.Value.ToString("o") : "NULL")} -> {actual.CloseTimeUtc.Value:o}.");

                if (!applyChanges)
                {
                    summary.Skipped++;
                    continue;
                }

                // All actual values are passed together, so a single differing field sends every
                // field through the tracker's repair call. A false return counts as Skipped, not
                // as a failure.
                bool repaired =
                    FuturesTracker.mRepairHistoricalExit(
                        position.Id,
                        actual.ExitPrice,
                        actual.RealizedPnl,
                        actual.CloseTimeUtc.Value,
                        actual.EntryCommission,
                        actual.ExitCommission,
                        actual.FundingPnl);

                if (repaired)
                {
                    summary.Repaired++;
                }
                else
                {
                    summary.Skipped++;
                }
            }

            List<TFuturesPositionRecord> orphanCandidates = new List<TFuturesPositionRecord>();
            // Keys are matched case-insensitively and also upper-cased. For example, symbol "
            // btcusdt " with OpenOrderId 123 becomes "BTCUSDT|123".
            HashSet<string> confirmedClosedLifecycleKeys =
                new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);

            foreach (TFuturesPositionRecord position in positions)
            {
                // Only positions validated in the first pass contribute keys, so an unrecoverable
                // record can never vouch for another unrecoverable record.
                if (position == null
                    || position.IsOpen
                    || !position.OpenOrderId.HasValue
                    || !validatedPositionIds.Contains(position.Id))
                {
                    continue;
                }

                string key =
                    (position.Symbol ?? string.Empty)
                        .Trim()
                        .ToUpperInvariant()
                        + "|"
                        + position.OpenOrderId.Value;

                confirmedClosedLifecycleKeys.Add(key);
            }

            foreach (TFuturesPositionRecord position in positions)
            {
                // Only unrecoverable positions are candidates. Validated duplicates sharing one
                // key are all kept.
                if (position == null
                    || position.IsOpen
                    || !position.OpenOrderId.HasValue
                    || !unrecoverablePositionIds.Contains(position.Id))
                {
                    continue;
                }

                string key =
                    (position.Symbol ?? string.Empty)
                        .Trim()
                        .ToUpperInvariant()
                        + "|"
                        + position.OpenOrderId.Value;

                // Without a validated twin, the unrecoverable record is kept, because nothing
                // shows that it duplicates a real trade.
                if (!confirmedClosedLifecycleKeys.Contains(key))
                {
                    TLogger.mLog(
                        "[Futures Repair] Unrecoverable position retained. " +
                        "No Binance-validated sibling exists. " +
                        $"PositionId={position.Id}, " +
                        $"Symbol={position.Symbol}, " +
                        $"OpenOrderId={position.OpenOrderId.Value}.");

                    continue;
                }

                orphanCandidates.Add(position);

                // The canonical twin is looked up only for the log. Among validated siblings it
                // picks the one with the latest close, treating a null close as DateTime.MinValue.
                // Its symbol test trims but does not upper-case, and the ordinal ignore-case
                // comparison makes that equivalent to the key match.
                TFuturesPositionRecord canonical =
                    positions
                        .Where(p =>
                        {
                            return p != null
                                && p.Id != position.Id
                                && !p.IsOpen
                                && p.OpenOrderId.HasValue
                                && p.OpenOrderId.Value == position.OpenOrderId.Value
                                && string.Equals(
                                        (p.Symbol ?? string.Empty).Trim(),
                                        (position.Symbol ?? string.Empty).Trim(),
                                        StringComparison.OrdinalIgnoreCase)
                                && validatedPositionIds.Contains(p.Id);
                        })
                        .OrderByDescending(p =>
                        {
                            return p.CloseTimeUtc
                                ?? DateTime.MinValue;
                        })
                        .FirstOrDefault();

                TLogger.mLog(
                    "[Futures Repair] ORPHAN CONFIRMED. " +
                    "Unrecoverable tracker position has a Binance-validated sibling. " +
                    $"PositionId={position.Id}, " +
                    $"Symbol={position.Symbol}, " +
                    $"OpenOrderId={position.OpenOrderId.Value}, " +
                    $"Open={position.OpenTimeUtc:o}, " +
                    $"Close={(position.CloseTimeUtc.HasValue ? position.CloseTimeUtc.Value.ToString("o") : "NULL")}, " +
                    $"PnL={(position.RealizedPnl.HasValue ? position.RealizedPnl.Value.ToString("F8") : "NULL")}, " +
                    $"CanonicalPositionId={(canonical != null ? canonical.Id.ToString() : "UNKNOWN")}, " +
                    $"CanonicalClose={(canonical != null && canonical.CloseTimeUtc.HasValue ? canonical.CloseTimeUtc.Value.ToString("o") : "NULL")}, " +
                    $"CanonicalPnL={(canonical != null && canonical.RealizedPnl.HasValue ? canonical.RealizedPnl.Value.ToString("F8") : "NULL")}.");
            }

            int orphansRemoved = 0;

            // Removal comes after all matching is done, so every candidate was judged against the
            // same full snapshot.
            if (orphanCandidates.Count > 0)
            {
                if (!applyChanges)
                {
                    TLogger.mLog(
                        "[Futures Repair] DRY-RUN orphan cleanup. " +
                        $"WouldRemove={orphanCandidates.Count}.");
                }
                else
                {
                    foreach (TFuturesPositionRecord orphan in orphanCandidates)
                    {
                        ct.ThrowIfCancellationRequested();

                        // A false return from the tracker logs a warning and leaves the record
                        // uncounted, so OrphansRemoved can be lower than ConfirmedOrphans.
                        if (FuturesTracker.mRemovePosition(orphan))
                        {
                            orphansRemoved++;

                            TLogger.mLog(
                                "[Futures Repair] ORPHAN REMOVED. " +
                                $"PositionId={orphan.Id}, " +
                                $"Symbol={orphan.Symbol}, " +
                                $"OpenOrderId={(orphan.OpenOrderId.HasValue ? orphan.OpenOrderId.Value.ToString() : "NULL")}, " +
                                $"PnL={(orphan.RealizedPnl.HasValue ? orphan.RealizedPnl.Value.ToString("F8") : "NULL")}.");
                        }
                        else
                        {
                            TLogger.mLog(
                                "[Futures Repair] WARNING: Confirmed orphan could not be removed. " +
                                $"PositionId={orphan.Id}.");
                        }
                    }
                }
            }

            // ConfirmedOrphans is filled in both modes, while OrphansRemoved is always 0 in
            // dry-run mode. ValidatedByBinance counts every position with a usable exchange
            // result, whatever its outcome.
            summary.ValidatedByBinance = validatedPositionIds.Count;
            summary.ConfirmedOrphans = orphanCandidates.Count;
            summary.OrphansRemoved = orphansRemoved;

            TLogger.mLog(
                "[Futures Repair] Historical reconciliation completed. " +
                $"Mode={(applyChanges ? "APPLY" : "DRY-RUN")}, " +
                $"Checked={summary.Checked}, " +
                $"Repaired={summary.Repaired}, " +
                $"AlreadyCorrect={summary.AlreadyCorrect}, " +
                $"UnableToRecover={summary.UnableToRecover}, " +
                $"Skipped={summary.Skipped}, " +
                $"ValidatedByBinance={validatedPositionIds.Count}, " +
                $"ConfirmedOrphans={orphanCandidates.Count}, " +
                $"OrphansRemoved={orphansRemoved}.");

            return summary;
        }
    }
}
