/*
 * Records newly signed high-water-mark agreements and later switches the performance account over
 * to their terms. ObserveSignedAgreementAsync either writes the terms straight into an account
 * that has no agreement yet, or stores them in a pending file with a computed start month.
 * ApplyDueAsync is run in that start month: it archives the current account and saves a new one
 * built from the pending terms and the previous month's closed statement. Both public async
 * methods hold one single-slot semaphore, so an observation and a rollover never interleave.
 * Pending terms and archived accounts are kept as JSON protected through TDpapiHelper and written
 * through a temporary file.
 */
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Core.Scheduling;
using MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVio.Futures.Integration.Performance
{
public sealed class RenlevexHwmMonthlyRollover : IRenlevexHwmMonthlyRollover
{
    readonly RenlevexPerformanceAccountStore _accounts;
    readonly RenlevexMonthlyPerformanceService _monthly;
    readonly IRenlevexPerformanceRepository _repository;
    readonly string _pendingPath;
    readonly string _historyPath;
    /// <summary>
    /// One permit, shared by ObserveSignedAgreementAsync and ApplyDueAsync, so each sees the
    /// other's changes to the pending file whole.
    /// </summary>
    readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
    public RenlevexHwmMonthlyRollover(RenlevexPerformanceAccountStore accounts, RenlevexMonthlyPerformanceService monthly, IRenlevexPerformanceRepository repository)
    {
        _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
        _monthly = monthly ?? throw new ArgumentNullException(nameof(monthly));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaVio", "Futures", "Performance");
        Directory.CreateDirectory(dir);
        _pendingPath = Path.Combine(dir, "hwm_pending.dat");
        _historyPath = Path.Combine(dir, "hwm_account_history.dat");
    }
    /// <summary>
    /// Deletes the pending file only when it holds exactly this agreement, matching id, version and
    /// terms hash case-insensitively; a pending file for any other agreement is left in place.
    /// </summary>
    void ClearPendingForAgreement(SignedAgreement agreement)
    {
        if (!File.Exists(_pendingPath)) return;
        var pending = Read<SignedAgreement>(_pendingPath);
        if (pending == null) return;
        if (pending.AgreementId == agreement.AgreementId && pending.Version == agreement.Version && string.Equals(pending.TermsSha256, agreement.TermsSha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(_pendingPath);
            TLogger.mLog("[HWM] Pending agreement transition cleared: " + agreement.AgreementId);
        }
    }
    public async Task ObserveSignedAgreementAsync(SignedAgreement signed, CancellationToken ct)
    {
        if (signed == null) throw new ArgumentNullException(nameof(signed));
        Validate(signed);

        var currentAccount = _accounts.Load();
        // An account that exists but carries no agreement id takes the signed terms directly
        // instead of waiting for a month-start rollover.
        bool isLegacyAccount = currentAccount != null && string.IsNullOrWhiteSpace(currentAccount.HwmAgreementId);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Reloaded under the gate. A missing account is an error, because the first agreement
            // must be activated through a separate initializer.
            var current = _accounts.Load();
            if (current == null) throw new InvalidOperationException("Activate the first HWM agreement using the existing account initializer.");
            currentAccount = current;
            isLegacyAccount = string.IsNullOrWhiteSpace(current.HwmAgreementId);
            // These terms are already active, so nothing is scheduled, and a pending copy of the
            // same terms is dropped.
            if (SameIdentity(current, signed))
            {
                var existingPending = Read<SignedAgreement>(_pendingPath);
                if (existingPending != null && SameIdentity(current, existingPending)) File.Delete(_pendingPath);
                return;
            }
            // The same agreement id and version arriving with a different terms hash is refused;
            // changed terms must come under a new version.
            if (string.Equals(current.HwmAgreementId, signed.AgreementId, StringComparison.OrdinalIgnoreCase) && string.Equals(current.HwmAgreementVersion, signed.Version, StringComparison.OrdinalIgnoreCase) && !string.Equals(current.HwmTermsSha256, signed.TermsSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Signed HWM terms hash changed without a new agreement version.");

            // The legacy path sets both the starting balance and the starting high-water mark to
            // the signed opening baseline and uses the effective date as the performance start,
            // with no rollover.
            if (isLegacyAccount)
            {
                currentAccount.CustomerName = signed.customer_display_name;
                currentAccount.HwmAgreementId = signed.AgreementId;
                currentAccount.HwmAgreementVersion = signed.Version;
                currentAccount.HwmTermsSha256 = signed.TermsSha256;
                currentAccount.HwmAgreementEffectiveDateUtc = signed.EffectiveDateUtc;
                currentAccount.InitialBalance = signed.OpeningBaselineUsdt;
                currentAccount.InitialHighWaterMark = signed.OpeningBaselineUsdt;
                currentAccount.PerformanceFeePercent = signed.FeePercent;
                currentAccount.PerformanceStartDateUtc = signed.EffectiveDateUtc;
                currentAccount.PerformanceReportingEnabled = true;
                _accounts.Save(currentAccount);
                ClearPendingForAgreement(signed);
                TLogger.mLog("[HWM] Legacy account synchronized with WordPress. Agreement=" + signed.AgreementId + ", Baseline=" + signed.OpeningBaselineUsdt + ", Fee=" + signed.FeePercent + ", Effective=" + signed.EffectiveDateUtc.ToString("yyyy-MM-dd"));
                return;
            }

            // Switches always start on the first day of a month. An agreement effective on day 1
            // of month M starts in month M, and one effective on day 15 of month M starts on day 1
            // of month M+1. The time of day is dropped first, so day 1 at 09:30 still counts as
            // day 1.
            var d = signed.EffectiveDateUtc.Date;
            var monthStart = new DateTime(d.Year, d.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            signed.StartMonthUtc = d == monthStart ? monthStart : monthStart.AddMonths(1);
            var pending = Read<SignedAgreement>(_pendingPath);
            // Only one transition can wait at a time. Resubmitting the same agreement overwrites
            // the pending file with the recomputed start month, but a different agreement is
            // refused while one is pending.
            if (pending != null && !SameIdentity(pending, signed)) throw new InvalidOperationException("Another HWM transition is pending. Resolve it before replacing it.");
            Write(_pendingPath, signed);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Returns true only when it actually replaced the account. Returns false when nothing is
    /// pending, when the start month has not arrived, or when the pending terms are already active,
    /// in which case the pending file is deleted.
    /// </summary>
    public async Task<bool> ApplyDueAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pending = Read<SignedAgreement>(_pendingPath);
            if (pending == null || DateTime.UtcNow < pending.StartMonthUtc) return false;
            var current = _accounts.Load();
            if (current == null) throw new InvalidOperationException("Current performance account missing.");
            if (SameIdentity(current, pending)) { File.Delete(_pendingPath); return false; }

            // Rollover proceeds only during the start month itself. With StartMonthUtc on day 1 of
            // month M, a call in month M goes ahead, and a call in month M+1 or later throws.
            var now = DateTime.UtcNow;
            var currentMonthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            if (currentMonthStart > pending.StartMonthUtc) throw new InvalidOperationException("HWM rollover is overdue. Historical monthly statements need reconciliation.");

            // Missing monthly statements are produced first. A null result or a nonzero Errors
            // count stops the rollover before the account changes.
            var result = await _monthly.ProcessMissingMonthlyStatementsAsync(ct).ConfigureAwait(false);
            if (result == null || result.Errors != 0) throw new InvalidOperationException("Cannot change HWM: prior monthly processing failed.");

            // The statement found must be for exactly month M-1 and must be Closed. Its closing
            // balance becomes the new account's starting balance.
            var previous = await _repository.GetPreviousStatementAsync(current.AccountId, pending.StartMonthUtc, ct).ConfigureAwait(false);
            var previousMonth = pending.StartMonthUtc.AddMonths(-1);
            if (previous == null || previous.StatementMonthUtc.Year != previousMonth.Year || previous.StatementMonthUtc.Month != previousMonth.Month || previous.StatementStatus != RenlevexPerformanceStatementStatus.Closed) throw new InvalidOperationException("Previous month's closed performance statement is required before HWM rollover.");

            // The outgoing account is archived once per AccountId, so FindArchivedAccount can
            // still return it after the switch and a repeated attempt adds no duplicate.
            var history = Read<List<RenlevexPerformanceAccount>>(_historyPath) ?? new List<RenlevexPerformanceAccount>();
            if (!history.Any(x => x.AccountId == current.AccountId)) { history.Add(current); Write(_historyPath, history); }
            // The new account gets a fresh AccountId, which keeps the old account's statements
            // under the old id. Its starting balance comes from the closed statement, while its
            // high-water mark restarts at the signed baseline, and the two can differ.
            var next = new RenlevexPerformanceAccount
            {
                AccountId = Guid.NewGuid(),
                CustomerName = current.CustomerName,
                CustomerEmail = current.CustomerEmail,
                PerformanceStartDateUtc = pending.StartMonthUtc,
                InitialBalance = previous.ClosingBalance,
                InitialHighWaterMark = pending.OpeningBaselineUsdt,
                PerformanceFeePercent = pending.FeePercent,
                PerformanceReportingEnabled = current.PerformanceReportingEnabled,
                HwmAgreementId = pending.AgreementId,
                HwmAgreementVersion = pending.Version,
                HwmTermsSha256 = pending.TermsSha256,
                HwmAgreementEffectiveDateUtc = pending.EffectiveDateUtc
            };
            _accounts.Save(next);
            // The new account is saved before the pending file is deleted. If the delete fails,
            // the next call finds the pending terms already active and deletes the file then.
            File.Delete(_pendingPath);
            return true;
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Returns null when there is no history file or no archived account with that id.
    /// </summary>
    public RenlevexPerformanceAccount FindArchivedAccount(Guid accountId) => (Read<List<RenlevexPerformanceAccount>>(_historyPath) ?? new List<RenlevexPerformanceAccount>()).FirstOrDefault(x => x.AccountId == accountId);
    /// <summary>
    /// Identity is the agreement id, version and terms hash, each compared ordinally and
    /// case-insensitively.
    /// </summary>
    static bool SameIdentity(RenlevexPerformanceAccount a, SignedAgreement b) => string.Equals(a.HwmAgreementId, b.AgreementId, StringComparison.OrdinalIgnoreCase) && string.Equals(a.HwmAgreementVersion, b.Version, StringComparison.OrdinalIgnoreCase) && string.Equals(a.HwmTermsSha256, b.TermsSha256, StringComparison.OrdinalIgnoreCase);
    static bool SameIdentity(SignedAgreement a, SignedAgreement b) => string.Equals(a.AgreementId, b.AgreementId, StringComparison.OrdinalIgnoreCase) && string.Equals(a.Version, b.Version, StringComparison.OrdinalIgnoreCase) && string.Equals(a.TermsSha256, b.TermsSha256, StringComparison.OrdinalIgnoreCase);
    static void Validate(SignedAgreement a)
    {
        // Rejects a blank id, version or hash, an unset effective date, a baseline of zero or
        // less, and a fee outside 0 to 100 inclusive.
        if (string.IsNullOrWhiteSpace(a.AgreementId) || string.IsNullOrWhiteSpace(a.Version) || string.IsNullOrWhiteSpace(a.TermsSha256) || a.EffectiveDateUtc == default || a.OpeningBaselineUsdt <= 0m || a.FeePercent < 0m || a.FeePercent > 100m) throw new ArgumentException("Invalid signed HWM agreement.");
    }
    /// <summary>
    /// Returns null only when the file does not exist. An empty file, content that unprotects to
    /// blank, or JSON null throws InvalidDataException instead of being treated as absent.
    /// </summary>
    static T Read<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        var b = File.ReadAllBytes(path);
        if (b.Length == 0) throw new InvalidDataException("Empty accounting file: " + path);
        var j = TDpapiHelper.mUnprotect(b);
        if (string.IsNullOrWhiteSpace(j)) throw new InvalidDataException("Unreadable accounting file: " + path);
        return JsonSerializer.Deserialize<T>(j) ?? throw new InvalidDataException("Invalid accounting file: " + path);
    }
    static void Write<T>(string path, T value)
    {
        // Writes to a temporary file and then swaps it in. File.Replace keeps the previous content
        // as a .bak copy, and File.Move handles the first write because Replace needs an existing
        // destination.
        var b = TDpapiHelper.mProtect(JsonSerializer.Serialize(value));
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, b);
        if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else System.IO.File.Move(tmp, path);
    }
}
}
