/*
 * Reconciles closed futures records from the caller's list against results fetched per record from
 * Binance, in two passes linked by two sets of record Ids. Pass 1 takes each distinct closed
 * record in open-time order, fetches its actual close, compares exit price, realized PnL, close
 * time, both commissions and funding, and when changes are enabled writes the Binance values
 * through FuturesTracker. Pass 2 groups the raw list by trimmed upper-case symbol plus
 * OpenOrderId, and marks a record that failed Pass 1 as an orphan only if another closed record
 * with the same key passed. Orphans are removed from the tracker only when changes are enabled;
 * every count ends up in the returned summary.
 */
using Binance.Net;
using CryptoExchange.Net.Objects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// Returns a summary whose counters all stay zero when nothing qualifies. With applyChanges
        /// false the tracker is never written, and each found difference is counted as Skipped.
        /// Cancellation throws between records or between removals, and repairs or removals already
        /// done stay in place.
        /// </summary>
        public async Task<THistoricalPositionRepairResult> mRepairHistoricalFuturesPositionsAsync(
            IReadOnlyList<TFuturesPositionRecord> positions,
            bool applyChanges,
            CancellationToken ct = default(CancellationToken))
        {
            THistoricalPositionRepairResult summary = new THistoricalPositionRepairResult();

            // FuturesTracker.Positions is only null-checked here; both passes read the positions
            // argument, never the tracker's own list.
            if (FuturesTracker == null || FuturesTracker.Positions == null || positions == null || positions.Count == 0)
            {
                return summary;
            }

            // Nulls, open records and records without a close time are dropped, and GroupBy keeps
            // only the first object per Id, so one Id is fetched and counted once. For example,
            // two objects sharing an Id give Checked = 1.
            List<TFuturesPositionRecord> closedPositions = positions
                .Where(p => p != null && !p.IsOpen && p.CloseTimeUtc.HasValue)
                .GroupBy(p => p.Id)
                .Select(g => g.First())
                .OrderBy(p => p.OpenTimeUtc)
                .ToList();

            if (closedPositions.Count == 0)
            {
                return summary;
            }

            // Track which positions were successfully validated against Binance (Pass 1).
            // This prevents orphan removal from deleting a position that Binance could not resolve
            // in the current scan window with a level of confidence allowing us to discard the original..
            HashSet<Guid> validatedPositionIds = new HashSet<Guid>();
            // Holds Ids whose Binance lookup failed in Pass 1; Pass 2 only considers these as
            // orphan candidates.
            HashSet<Guid> unrecoverablePositionIds = new HashSet<Guid>();

            foreach (TFuturesPositionRecord position in closedPositions)
            {
                ct.ThrowIfCancellationRequested();
                // Counted before the lookup, so Checked always equals AlreadyCorrect + Skipped +
                // Repaired + UnableToRecover.
                summary.Checked++;

                long? requestedOrderId = position.OpenOrderId;
                // A missing OpenOrderId only produces a warning and the lookup still runs, but
                // such a record can never join an identity key in Pass 2.
                if (!requestedOrderId.HasValue)
                {
                    MeldaNo.Logger.TLogger.mLog(
                        "[Futures Repair] WARNING: Position has no OpenOrderId. " +
                        string.Format("PositionId={0}, ", position.Id) +
                        "Symbol=" + position.Symbol + ", " +
                        string.Format("Open={0:o}.", position.OpenTimeUtc));
                }

                TBotController.TBinanceClosedPositionResult actual =
                    await mGetActualClosedPositionResultAsync(
                        position,
                        ct);

                // A positive exit price and a close time are both required, which also keeps the
                // later actual.CloseTimeUtc.Value reads from throwing.
                if (actual == null ||
                    !actual.Success ||
                    actual.ExitPrice <= 0m ||
                    !actual.CloseTimeUtc.HasValue)
                {
                    summary.UnableToRecover++;
                    unrecoverablePositionIds.Add(position.Id);
                    MeldaNo.Logger.TLogger.mLog(
                        "[Futures Repair] Unable to recover Binance history. " +
                        string.Format("PositionId={0}, ", position.Id) +
                        "Symbol=" + position.Symbol + ", " +
                        "OpenOrderId=" +
                        (position.OpenOrderId.HasValue ? position.OpenOrderId.Value.ToString() : "NULL") + ".");
                    continue;
                }

                // Recorded as validated before any comparison, so dry runs and failed tracker
                // updates still count here and can still confirm a sibling as an orphan.
                validatedPositionIds.Add(position.Id);

                // Absolute tolerance of 0.01 in price units. Stored 100.004 against actual 100.000
                // differs by 0.004 and passes; stored 100.02 fails. A missing stored value always
                // counts as a mismatch.
                bool exitMismatch =
                    !position.ExitPrice.HasValue ||
                    Math.Abs(position.ExitPrice.Value - actual.ExitPrice) > 0.01m;

                bool pnlMismatch =
                    !position.RealizedPnl.HasValue ||
                    Math.Abs(position.RealizedPnl.Value - actual.RealizedPnl) > 0.01m;

                // Close times within two seconds either way are treated as equal, so Binance
                // rounding of timestamps does not trigger repairs.
                bool closeMismatch =
                    !position.CloseTimeUtc.HasValue ||
                    Math.Abs((position.CloseTimeUtc.Value - actual.CloseTimeUtc.Value).TotalSeconds) > 2.0;

                // Commissions and funding use mNullableDecimalNearlyEqual with a tolerance of
                // 0.00000001, far tighter than the price and PnL checks.
                bool commissionMismatch =
                    !mNullableDecimalNearlyEqual(
                        position.EntryCommission,
                        actual.EntryCommission,
                        0.00000001m);

                bool exitCommissionMismatch =
                    !mNullableDecimalNearlyEqual(
                        position.ExitCommission,
                        actual.ExitCommission,
                        0.00000001m);

                bool fundingMismatch =
                    !mNullableDecimalNearlyEqual(
                        position.FundingPnl,
                        actual.FundingPnl,
                        0.00000001m);

                // Any non-zero unrealized PnL left on a closed record forces the repair path even
                // when every Binance-backed field already matches.
                bool floatingMismatch =
                    position.UnRealizedPnl.HasValue &&
                    Math.Abs(position.UnRealizedPnl.Value) > 0.00000001m;

                if (!exitMismatch &&
                    !pnlMismatch &&
                    !closeMismatch &&
                    !commissionMismatch &&
                    !exitCommissionMismatch &&
                    !fundingMismatch &&
                    !floatingMismatch)
                {
                    summary.AlreadyCorrect++;
                    continue;
                }

                // Only exit price, PnL and close time are printed, so a difference caused only by
                // commissions, funding or leftover unrealized PnL logs matching before and after
                // values.
                MeldaNo.Logger.TLogger.mLog(
                    "[Futures Repair] DIFFERENCE FOUND. " +
                    string.Format("PositionId={0}, ", position.Id) +
                    "Symbol=" + position.Symbol + ", " +
                    "OpenOrderId=" +
                    (position.OpenOrderId.HasValue ? position.OpenOrderId.Value.ToString() : "NULL") + ", " +
                    "Exit=" +
                    (position.ExitPrice.HasValue ? position.ExitPrice.Value.ToString("F8") : "NULL") +
                    string.Format(" -> {0:F8}, ", actual.ExitPrice) +
                    "PnL=" +
                    (position.RealizedPnl.HasValue ? position.RealizedPnl.Value.ToString("F8") : "NULL") +
                    string.Format(" -> {0:F8}, ", actual.RealizedPnl) +
                    "Close=" +
                    (position.CloseTimeUtc.HasValue ? position.CloseTimeUtc.Value.ToString("o") : "NULL") +
                    string.Format(" -> {0:o}.", actual.CloseTimeUtc.Value));

                // Dry-run differences are counted as Skipped, the same counter as failed tracker
                // updates.
                if (!applyChanges)
                {
                    summary.Skipped++;
                    continue;
                }

                // The tracker is given the Binance values for all six fields at once, not only the
                // fields that differed; a false return is counted as Skipped.
                bool updated = FuturesTracker.mRepairHistoricalExit(
                    position.Id,
                    actual.ExitPrice,
                    actual.RealizedPnl,
                    actual.CloseTimeUtc.Value,
                    actual.EntryCommission,
                    actual.ExitCommission,
                    actual.FundingPnl);

                if (updated)
                {
                    summary.Repaired++;
                }
                else
                {
                    summary.Skipped++;
                }
            }

            // Pass 2: confirmed-orphan cleanup.
            // A historical duplicate is removed only when:
            //   1. Binance validation for that tracker row failed in Pass 1; and
            //   2. a tracker sibling representing the same OpenOrderId HAS been validated in this scan; and
            //   3. the sibling belongs to the same symbol and is closed.
            //
            // This proves that the position was duplicated by bot/UI persistence rather than being
            // a second real fill or a real reversal position. Real reversals have different
            // OpenOrderId values, so they are never touched here.
            List<TFuturesPositionRecord> confirmedOrphans = new List<TFuturesPositionRecord>();

            // Keys are built from the raw list, not the deduplicated one, but only for closed
            // records whose Id passed Pass 1. For example, symbol " btcusdt " with order 123 gives
            // "BTCUSDT|123".
            HashSet<string> validatedOrderIdentityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TFuturesPositionRecord validatedPosition in positions)
            {
                if (validatedPosition == null)
                {
                    continue;
                }

                if (validatedPosition.IsOpen)
                {
                    continue;
                }

                if (!validatedPosition.OpenOrderId.HasValue || !validatedPositionIds.Contains(validatedPosition.Id))
                {
                    continue;
                }

                validatedOrderIdentityKeys.Add(
                    (validatedPosition.Symbol ?? string.Empty).Trim().ToUpperInvariant() +
                    "|" +
                    validatedPosition.OpenOrderId.Value.ToString());
            }

            // Pass 2 walks the raw list again, so every object carrying an unrecoverable Id is
            // examined.
            foreach (TFuturesPositionRecord position in positions)
            {
                if (position == null || position.IsOpen)
                {
                    continue;
                }

                // Records without an OpenOrderId, or whose lookup succeeded, are never orphan
                // candidates.
                if (!position.OpenOrderId.HasValue || !unrecoverablePositionIds.Contains(position.Id))
                {
                    continue;
                }

                string orderIdentityKey =
                    (position.Symbol ?? string.Empty).Trim().ToUpperInvariant() +
                    "|" +
                    position.OpenOrderId.Value.ToString();

                // With no validated record sharing the key, the unrecoverable record is kept,
                // because the failure may be a gap in Binance history rather than a duplicate.
                if (!validatedOrderIdentityKeys.Contains(orderIdentityKey))
                {
                    MeldaNo.Logger.TLogger.mLog(
                        "[Futures Repair] Unrecoverable position retained. No Binance-validated sibling exists. " +
                        string.Format("PositionId={0}, ", position.Id) +
                        "Symbol=" + position.Symbol + ", " +
                        string.Format("OpenOrderId={0}.", position.OpenOrderId.Value));
                    continue;
                }

                confirmedOrphans.Add(position);

                // The sibling is searched only to enrich the log line and does not affect removal.
                // Among several validated siblings the latest close wins, and a missing close
                // ranks last through DateTime.MinValue.
                TFuturesPositionRecord canonicalSibling = positions
                    .Where(p => p != null &&
                                p.Id != position.Id &&
                                !p.IsOpen &&
                                p.OpenOrderId.HasValue &&
                                p.OpenOrderId.Value == position.OpenOrderId.Value &&
                                string.Equals(
                                    (p.Symbol ?? string.Empty).Trim(),
                                    (position.Symbol ?? string.Empty).Trim(),
                                    StringComparison.OrdinalIgnoreCase) &&
                                validatedPositionIds.Contains(p.Id))
                    .OrderByDescending(p => p.CloseTimeUtc.HasValue
                        ? p.CloseTimeUtc.Value
                        : DateTime.MinValue)
                    .FirstOrDefault();

                MeldaNo.Logger.TLogger.mLog(
                    "[Futures Repair] ORPHAN CONFIRMED. Unrecoverable tracker position has a Binance-validated sibling. " +
                    string.Format("PositionId={0}, ", position.Id) +
                    "Symbol=" + position.Symbol + ", " +
                    string.Format("OpenOrderId={0}, ", position.OpenOrderId.Value) +
                    string.Format("Open={0:o}, ", position.OpenTimeUtc) +
                    "Close=" +
                    (position.CloseTimeUtc.HasValue ? position.CloseTimeUtc.Value.ToString("o") : "NULL") +
                    ", PnL=" +
                    (position.RealizedPnl.HasValue ? position.RealizedPnl.Value.ToString("F8") : "NULL") +
                    ", CanonicalPositionId=" +
                    (canonicalSibling != null ? canonicalSibling.Id.ToString() : "UNKNOWN") +
                    ", CanonicalClose=" +
                    (canonicalSibling != null && canonicalSibling.CloseTimeUtc.HasValue
                        ? canonicalSibling.CloseTimeUtc.Value.ToString("o")
                        : "NULL") +
                    ", CanonicalPnL=" +
                    (canonicalSibling != null && canonicalSibling.RealizedPnl.HasValue
                        ? canonicalSibling.RealizedPnl.Value.ToString("F8")
                        : "NULL") +
                    ".");
            }

            int orphansRemoved = 0;

            // The dry run only reports how many records would go; the orphan list itself is still
            // returned through ConfirmedOrphans.
            if (confirmedOrphans.Count > 0)
            {
                if (!applyChanges)
                {
                    MeldaNo.Logger.TLogger.mLog(
                        "[Futures Repair] DRY-RUN orphan cleanup. " +
                        string.Format("WouldRemove={0}.", confirmedOrphans.Count));
                }
                else
                {
                    foreach (TFuturesPositionRecord orphan in confirmedOrphans)
                    {
                        // Checked before each removal, so cancelling mid-loop leaves earlier
                        // removals in effect.
                        ct.ThrowIfCancellationRequested();

                        // A failed removal is logged but not counted, so OrphansRemoved can be
                        // lower than ConfirmedOrphans.
                        bool removed = FuturesTracker.mRemovePosition(orphan);

                        if (removed)
                        {
                            orphansRemoved++;
                            MeldaNo.Logger.TLogger.mLog(
                                "[Futures Repair] ORPHAN REMOVED. " +
                                string.Format("PositionId={0}, ", orphan.Id) +
                                "Symbol=" + orphan.Symbol + ", " +
                                "OpenOrderId=" +
                                (orphan.OpenOrderId.HasValue ? orphan.OpenOrderId.Value.ToString() : "NULL") + ", " +
                                "PnL=" +
                                (orphan.RealizedPnl.HasValue ? orphan.RealizedPnl.Value.ToString("F8") : "NULL") + ".");
                        }
                        else
                        {
                            MeldaNo.Logger.TLogger.mLog(
                                "[Futures Repair] WARNING: Confirmed orphan could not be removed. " +
                                string.Format("PositionId={0}.", orphan.Id));
                        }
                    }
                }
            }

            // ValidatedByBinance counts distinct Ids, including records found already correct and
            // dry-run differences.
            summary.ValidatedByBinance = validatedPositionIds.Count;
            summary.ConfirmedOrphans = confirmedOrphans.Count;
            summary.OrphansRemoved = orphansRemoved;

            // Printed in both modes, with Mode telling a dry run apart from an applying run.
            MeldaNo.Logger.TLogger.mLog(
                "[Futures Repair] Historical reconciliation completed. Mode=" + (applyChanges ? "APPLY" : "DRY-RUN") + ", " +
                string.Format("Checked={0}, ", summary.Checked) +
                string.Format("Repaired={0}, ", summary.Repaired) +
                string.Format("AlreadyCorrect={0}, ", summary.AlreadyCorrect) +
                string.Format("UnableToRecover={0}, ", summary.UnableToRecover) +
                string.Format("Skipped={0}, ", summary.Skipped) +
                string.Format("ValidatedByBinance={0}, ", validatedPositionIds.Count) +
                string.Format("ConfirmedOrphans={0}, ", confirmedOrphans.Count) +
                string.Format("OrphansRemoved={0}.", orphansRemoved));

            return summary;
        }
    }
}
