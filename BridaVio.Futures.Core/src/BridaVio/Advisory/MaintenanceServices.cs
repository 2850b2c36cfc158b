/*
 * Plain data holders for purging signals: options with a retention window in days (90 by default)
 * and a flag; a preview with a cutoff time, counts by reason and candidate ids; and a result with
 * before, removed and after counts and two file paths. None of them holds logic.
 */
using System;
using System.Collections.Generic;

namespace BridaVio.Advisory
{
    public sealed class SignalPurgeOptions
    {
        public int RetentionDays { get; set; } = 90;

        public bool ProtectGatePassed { get; set; }
    }

    public sealed class SignalPurgePreview
    {
        public int Total { get; set; }
        public int Candidates { get; set; }
        public int ProtectedExecuted { get; set; }
        public int ProtectedActive { get; set; }
        public int ProtectedRecent { get; set; }
        public int ProtectedLinked { get; set; }
        public int ProtectedGatePassed { get; set; }
        public int EligibleWin { get; set; }
        public int EligibleLoss { get; set; }
        public int EligibleUnknown { get; set; }
        public DateTime CutoffUtc { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add ids without a null check.
        /// </summary>
        public List<Guid> CandidateIds { get; set; } = new List<Guid>();
    }

    public sealed class SignalPurgeResult
    {
        public int Before { get; set; }
        public int Removed { get; set; }
        public int After { get; set; }
        public string ArchivePath { get; set; }
        public string BackupPath { get; set; }
    }
}
