/*
 * Decides which advisory signals may be purged, and then carries out a scheduler-driven purge that
 * must match an earlier preview exactly. mBuildPurgePreview sorts every non-null signal into one
 * protected bucket or the candidate set, and both public entry points use it. mPreviewSignalPurge
 * runs it against the live tracker. mPurgeSignalsOnScheduler takes the preview's CandidateIds and
 * Total back from the caller, rebuilds the preview from fresh tracker state, and refuses to
 * continue unless both still match. Before the tracker is changed, it writes a full backup file
 * and an archive of the purged records, and verifies each by reading it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaVio.Advisory;
using Logger = MeldaNo.Logger;

namespace ElveTro.Integration
{
    internal class TAdvisoryTrackerExtension
    {
        /// <summary>
        /// Classifies signals against a cutoff of nowUtc minus RetentionDays; with RetentionDays 30
        /// the cutoff is 30 days before nowUtc. Null entries count towards Total but fall into no
        /// bucket. The first matching rule wins, so each non-null signal lands in exactly one
        /// bucket. This makes the bucket order significant: an executed signal is always counted as
        /// ProtectedExecuted, even if it is also linked or recent.
        /// </summary>
        private static SignalPurgePreview mBuildPurgePreview(
            SignalPurgeOptions options,
            IReadOnlyList<TAdvisorySignal> signals,
            DateTime nowUtc)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // The same 1..3650 range is checked again in mPurgeSignalsOnScheduler before it calls
            // this method.
            if (options.RetentionDays < 1 || options.RetentionDays > 3650)
                throw new ArgumentOutOfRangeException(nameof(options), "Retention days must be 1..3650.");

            DateTime cutoff = nowUtc.AddDays(-options.RetentionDays);

            SignalPurgePreview preview = new SignalPurgePreview
            {
                Total = signals.Count,
                CutoffUtc = cutoff
            };

            // Protect full clusters: parent + any linked child/grandchild retained.
            HashSet<Guid> linkedProtected = new HashSet<Guid>();

            // Seeds the linked set: if either a child or its parent has GatePass,
            // ExecutedOnBinance or an OrderId, both IDs are added. A parent ID with no matching
            // record is still added, which does no harm because only IDs that exist are looked up
            // later.
            foreach (TAdvisorySignal child in signals)
            {
                if (child == null)
                    continue;
                if (child.ParentSignalId == Guid.Empty)
                    continue;

                // Searches the whole list once for each child, so this pass costs time
                // proportional to the square of the list length.
                TAdvisorySignal parent = signals.FirstOrDefault(x => x != null && x.Id == child.ParentSignalId);

                bool childProtected =
                    child.GatePass ||
                    child.ExecutedOnBinance ||
                    !string.IsNullOrWhiteSpace(child.OrderId);

                bool parentProtected =
                    parent != null &&
                    (
                        parent.GatePass ||
                        parent.ExecutedOnBinance ||
                        !string.IsNullOrWhiteSpace(parent.OrderId)
                    );

                if (childProtected || parentProtected)
                {
                    linkedProtected.Add(child.Id);
                    linkedProtected.Add(child.ParentSignalId);
                }
            }

            // Repeats until a full pass adds nothing, so protection spreads through every parent
            // link in both directions. For example, with A as parent of B and B as parent of C,
            // where only C is executed: the seed adds C and B, then this loop adds A through B's
            // link. A signal with no parent is reached only as another signal's ParentSignalId.
            bool clusterGrew = true;
            while (clusterGrew)
            {
                clusterGrew = false;
                foreach (TAdvisorySignal linked in signals)
                {
                    if (linked == null || linked.ParentSignalId == Guid.Empty)
                        continue;
                    if (linkedProtected.Contains(linked.Id) || linkedProtected.Contains(linked.ParentSignalId))
                        clusterGrew |= linkedProtected.Add(linked.Id) | linkedProtected.Add(linked.ParentSignalId);
                }
            }

            foreach (TAdvisorySignal signal in signals)
            {
                if (signal == null)
                    continue;

                // Any execution marker protects the signal outright, before status, linkage or age
                // are considered.
                if (signal.ExecutedOnBinance || !string.IsNullOrWhiteSpace(signal.OrderId))
                {
                    preview.ProtectedExecuted++;
                    continue;
                }

                // A signal without ClosedAt stops here, which is what makes ClosedAt.Value below
                // safe to read.
                if (signal.Status == TAdvisorySignalStatus.Pending || signal.ClosedAt == null)
                {
                    preview.ProtectedActive++;
                    continue;
                }

                if (linkedProtected.Contains(signal.Id))
                {
                    preview.ProtectedLinked++;
                    continue;
                }

                // Gate-passed signals are kept only when the option is set and the outcome is Win
                // or Loss; other outcomes go on to the later checks.
                if (options.ProtectGatePassed &&
                    signal.GatePass &&
                    (signal.Outcome == TAdvisorySignalOutcome.Win || signal.Outcome == TAdvisorySignalOutcome.Loss))
                {
                    preview.ProtectedGatePassed++;
                    continue;
                }

                // A signal counts as recent if either its creation or its close falls on or after
                // the cutoff. It is protected only if it was also gate-evaluated; a recent signal
                // that was never evaluated can still become a candidate.
                bool isRecent = (signal.CreatedAt >= cutoff) || (signal.ClosedAt.Value >= cutoff);
                if (isRecent && signal.GateEvaluated)
                {
                    preview.ProtectedRecent++;
                    continue;
                }

                bool isTerminal =
                    signal.Status == TAdvisorySignalStatus.Closed ||
                    signal.Status == TAdvisorySignalStatus.Expired ||
                    signal.Status == TAdvisorySignalStatus.Cancelled;

                // Catches closed signals whose Status is not Closed, Expired or Cancelled and
                // counts them as active rather than purging them.
                if (!isTerminal)
                {
                    preview.ProtectedActive++;
                    continue;
                }

                preview.CandidateIds.Add(signal.Id);

                if (signal.Outcome == TAdvisorySignalOutcome.Win) preview.EligibleWin++;
                else if (signal.Outcome == TAdvisorySignalOutcome.Loss) preview.EligibleLoss++;
                else preview.EligibleUnknown++;
            }

            // These counts cover all signals independently of the buckets above; AutoOpenExecuted
            // is tallied here but plays no part in classification.
            int executedOnBinanceCount = signals.Count(s => s != null && s.ExecutedOnBinance);
            int autoOpenExecutedCount = signals.Count(s => s != null && s.AutoOpenExecuted);
            int hasOrderIdCount = signals.Count(s => s != null && !string.IsNullOrWhiteSpace(s.OrderId));
            int anyExecutionMarkerCount = signals.Count(s =>
                s != null &&
                (s.ExecutedOnBinance || s.AutoOpenExecuted || !string.IsNullOrWhiteSpace(s.OrderId)));

            MeldaNo.Logger.TLogger.mLog(
                "[SignalPurge] Execution diagnostics | Total=" + signals.Count +
                " | ExecutedOnBinance=" + executedOnBinanceCount +
                " | AutoOpenExecuted=" + autoOpenExecutedCount +
                " | HasOrderId=" + hasOrderIdCount +
                " | AnyExecutionMarker=" + anyExecutionMarkerCount);

            // Candidates is set from the collected IDs, and the caller later sends them back as
            // approvedCandidateIds.
            preview.Candidates = preview.CandidateIds.Count;

            return preview;
        }

        /// <summary>
        /// Uses the current UTC time; the purge recomputes with its own later time, so a signal
        /// that crosses the cutoff in between makes the two sets differ.
        /// </summary>
        public static SignalPurgePreview mPreviewSignalPurge(SignalPurgeOptions options)
        {
            List<TAdvisorySignal> all = TAdvisorySignalTracker.mGetAllSignals();
            return mBuildPurgePreview(options, all, DateTime.UtcNow);
        }

        /// <summary>
        /// Scheduler-only purge mutation.
        /// Re-scans live tracker state and removes ONLY the preview-confirmed candidate set.
        /// Also re-checks preview total count so concurrent tracker growth cannot cause blind deletion.
        /// </summary>
        public static SignalPurgeResult mPurgeSignalsOnScheduler(
            SignalPurgeOptions options,
            IReadOnlyCollection<Guid> approvedCandidateIds,
            int approvedTotal)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            if (approvedCandidateIds == null)
                throw new ArgumentNullException(nameof(approvedCandidateIds));

            if (options.RetentionDays < 1 || options.RetentionDays > 3650)
                throw new ArgumentOutOfRangeException(nameof(options), "Retention days must be 1..3650.");

            // Empty IDs are dropped from the set and then rejected outright. Because of that
            // order, the count comparison below can only differ because of true duplicates.
            HashSet<Guid> approved = new HashSet<Guid>(approvedCandidateIds.Where(id => id != Guid.Empty));
            if (approvedCandidateIds.Any(id => id == Guid.Empty))
                throw new ArgumentException("Approved purge candidate list contains Guid.Empty.", nameof(approvedCandidateIds));

            if (approved.Count != approvedCandidateIds.Count)
                throw new ArgumentException("Approved purge candidate list contains duplicate signal IDs.", nameof(approvedCandidateIds));

            List<TAdvisorySignal> all = TAdvisorySignalTracker.mGetAllSignals();
            // Null records are rejected here, even though the preview builder would skip them, so
            // every signal below can be dereferenced safely.
            if (all.Any(s => s == null))
                throw new InvalidOperationException("Null signal record detected in advisory history. Resolve the invalid record before running purge.");

            // Takes a separate list as the snapshot, which the counts, backup and after-purge
            // comparison are all measured against.
            List<TAdvisorySignal> before = all.ToList();
            SignalPurgePreview currentPreview = mBuildPurgePreview(options, before, DateTime.UtcNow);
            HashSet<Guid> currentlyEligible = new HashSet<Guid>(currentPreview.CandidateIds);

            // Checks the total as well as the candidate set, so growth in history that leaves the
            // candidate set unchanged still forces a new preview.
            if (currentPreview.Total != approvedTotal)
                throw new InvalidOperationException(
                    "Signal history changed after preview. " +
                    $"PreviewTotal={approvedTotal:N0}, " +
                    $"CurrentTotal={currentPreview.Total:N0}. " +
                    "Preview again before applying the purge.");

            // Requires exact set equality: a candidate that was approved but is now protected, or
            // one that has newly become eligible, both abort the purge.
            if (!currentlyEligible.SetEquals(approved))
                throw new InvalidOperationException(
                    "Signal purge candidates changed after preview. " +
                    $"Approved={approved.Count:N0}, " +
                    $"CurrentlyEligible={currentlyEligible.Count:N0}. " +
                    "Preview again before applying the purge.");

            SignalPurgeResult result = new SignalPurgeResult
            {
                Before = before.Count
            };

            // An empty approved set returns straight away, without writing archive files or
            // touching the tracker.
            if (approved.Count == 0)
            {
                result.Removed = 0;
                result.After = before.Count;
                return result;
            }

            List<TAdvisorySignal> purgedSignals = before
                .Where(s => approved.Contains(s.Id))
                .ToList();

            if (purgedSignals.Count != approved.Count)
                throw new InvalidOperationException(
                    "Approved purge records no longer match the tracker. " +
                    $"Approved={approved.Count:N0}, " +
                    $"Found={purgedSignals.Count:N0}. No purge was applied.");

            // Counts distinct IDs among the matched records; a mismatch with the record count
            // aborts before any file is written.
            int purgedDistinctCount = purgedSignals
                .Select(s => s.Id)
                .Distinct()
                .Count();

            if (purgedDistinctCount != purgedSignals.Count)
                throw new InvalidOperationException("Duplicate signal IDs were detected in advisory history. No purge was applied.");

            string baseDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SignalArchives");
            System.IO.Directory.CreateDirectory(baseDir);
            // The timestamp goes down to fractions of a second, so the full and purged file names
            // share one stamp per run and differ between runs.
            string ts = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff");
            string fullPath = System.IO.Path.Combine(baseDir, $"advisory_signals_FULL_{ts}.json");
            string purgePath = System.IO.Path.Combine(baseDir, $"advisory_signals_PURGED_{ts}.json");

            string fullJson = TAdvisorySignalTracker.mSerializeSignals(before);
            string purgedJson = TAdvisorySignalTracker.mSerializeSignals(purgedSignals);

            System.IO.File.WriteAllText(fullPath, fullJson, System.Text.Encoding.UTF8);
            System.IO.File.WriteAllText(purgePath, purgedJson, System.Text.Encoding.UTF8);

            List<TAdvisorySignal> fullRoundTrip;
            List<TAdvisorySignal> purgeRoundTrip;

            // Each file is read back and deserialized; any read or parse failure is wrapped in an
            // IOException before the tracker is changed.
            try
            {
                fullRoundTrip = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<List<TAdvisorySignal>>(System.IO.File.ReadAllText(fullPath, System.Text.Encoding.UTF8));
            }
            catch (Exception ex)
            {
                throw new System.IO.IOException("Full signal backup could not be verified. No purge was applied.", ex);
            }

            if (fullRoundTrip == null || fullRoundTrip.Count != before.Count)
                throw new System.IO.IOException(
                    "Full signal backup verification failed. " +
                    $"Expected={before.Count:N0}, " +
                    $"Verified={fullRoundTrip?.Count ?? 0:N0}. No purge was applied.");

            try
            {
                purgeRoundTrip = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<List<TAdvisorySignal>>(System.IO.File.ReadAllText(purgePath, System.Text.Encoding.UTF8));
            }
            catch (Exception ex)
            {
                throw new System.IO.IOException("Purged signal archive could not be verified. No purge was applied.", ex);
            }

            if (purgeRoundTrip == null || purgeRoundTrip.Count != purgedSignals.Count)
                throw new System.IO.IOException(
                    "Purged signal archive verification failed. " +
                    $"Expected={purgedSignals.Count:N0}, " +
                    $"Verified={purgeRoundTrip?.Count ?? 0:N0}. No purge was applied.");

            // Beyond the count check, the archived IDs must equal the approved set exactly.
            HashSet<Guid> archivedIds = new HashSet<Guid>(purgeRoundTrip.Select(s => s.Id));
            if (!archivedIds.SetEquals(approved))
                throw new System.IO.IOException("Purged signal archive ID verification failed. The archive does not contain exactly the approved signals. No purge was applied.");

            int removed;
            try
            {
                // The tracker is changed only from this call onward; the checks that follow throw
                // after the removal has already been saved.
                removed = TAdvisorySignalTracker.mRemoveSignalsAndSave(approved);
            }
            catch
            {
                throw;
            }

            if (removed != approved.Count)
                throw new InvalidOperationException(
                    "Signal purge count mismatch after tracker mutation. " +
                    $"Approved={approved.Count:N0}, " +
                    $"Removed={removed:N0}.");

            List<TAdvisorySignal> afterList = TAdvisorySignalTracker.mGetAllSignals();
            // For example, with 500 before and 40 removed, the reloaded tracker must hold exactly
            // 460.
            int expectedAfter = before.Count - removed;

            if (afterList.Count != expectedAfter)
                throw new InvalidOperationException(
                    "Signal tracker count is inconsistent after purge. " +
                    $"Expected={expectedAfter:N0}, " +
                    $"Actual={afterList.Count:N0}.");

            if (afterList.Any(s => s != null && approved.Contains(s.Id)))
                throw new InvalidOperationException("One or more purged signals are still present in the advisory tracker.");

            result.Removed = removed;
            result.After = afterList.Count;
            // The backup and archive paths are returned only on success, together with the counts.
            result.BackupPath = fullPath;
            result.ArchivePath = purgePath;
            return result;
        }
    }
}
