/*
 * Keeps the current performance account, reloaded from the account store on most reads, and a list
 * of monthly statements held in memory and persisted as one DPAPI-protected JSON file in the
 * application directory. The constructor loads both. Every statement read and write runs under one
 * lock, and each write saves the whole list through a temporary file and undoes the in-memory
 * change if that save fails. Statements are matched by account and by calendar month in UTC, and
 * the pending-email query and the two mark-sent calls drive the customer and vendor email flags.
 * An optional rollover, set after construction, supplies archived accounts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using MeldaNo.Logger;

namespace BridaVio.Futures.Integration.Performance
{
    public sealed class RenlevexPerformanceRepository : IRenlevexPerformanceRepository
    {
        private readonly RenlevexPerformanceAccountStore _accountStore;
        /// <summary>
        /// Fixed path under the application base directory; the .tmp and .bak files used when
        /// saving sit beside it.
        /// </summary>
        private readonly string _statementsFilePath;
        /// <summary>
        /// Guards _statements and the refresh of _CurrentAccount in the locked methods.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Read from disk only in the constructor, so between saves this list is what all queries
        /// see.
        /// </summary>
        private List<RenlevexMonthlyPerformanceStatement> _statements;
        /// <summary>
        /// Holds the account from the most recent store load and is returned unchanged by
        /// mGetCurrentAccount.
        /// </summary>
        private RenlevexPerformanceAccount _CurrentAccount;

        /// <summary>
        /// Stays null until SetHwmRollover is called; while it is null, an unmatched account id
        /// yields null.
        /// </summary>
        private IRenlevexHwmMonthlyRollover _hwmRollover;

        public RenlevexPerformanceRepository(RenlevexPerformanceAccountStore accountStore)
        {
            if (accountStore == null)
                throw new ArgumentNullException(nameof(accountStore));

            _accountStore = accountStore;

            if( _accountStore != null )
            {
                // An initial load, so mGetCurrentAccount has a value before any query runs.
                _CurrentAccount = _accountStore.Load();
            }

            _statementsFilePath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "performance_statements.dat");

            // A missing, empty or blank file gives an empty list, but content that cannot be
            // decrypted or parsed throws out of the constructor.
            _statements = LoadStatementsInternal();
        }

        public void SetHwmRollover(IRenlevexHwmMonthlyRollover rollover)
        {
            if (rollover == null)
                throw new ArgumentNullException(nameof(rollover));

            _hwmRollover = rollover;
        }

        public Task<RenlevexPerformanceAccount> GetPerformanceAccountAsync(
            Guid accountId,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            RenlevexPerformanceAccount account;

            lock (_lockObject)
            {
                // Reloaded on every call instead of reusing the cached account, so the result
                // reflects the store's current contents.
                _CurrentAccount = _accountStore.Load();
                account = _CurrentAccount;
            }

            // This match does not check PerformanceReportingEnabled, unlike the list query below.
            if (account != null && account.AccountId == accountId)
                return Task.FromResult(account);

            // AccountId was not found in the current account.
            // Check HWM archive.
            if (_hwmRollover != null)
            {
                // Whatever the archive lookup returns is passed through as is.
                var archived =
                    _hwmRollover.FindArchivedAccount(accountId);

                return Task.FromResult(archived);
            }

            return Task.FromResult<RenlevexPerformanceAccount>(null);
        }

        public Task<IReadOnlyList<RenlevexPerformanceAccount>> GetPerformanceAccountsAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            lock (_lockObject)
            {
                _CurrentAccount = _accountStore.Load();

                // An account with reporting disabled is treated like a missing one: the caller
                // gets an empty list, never null.
                if (_CurrentAccount == null ||
                    !_CurrentAccount.PerformanceReportingEnabled)
                {
                    return Task.FromResult<IReadOnlyList<RenlevexPerformanceAccount>>(
                        new List<RenlevexPerformanceAccount>());
                }

                return Task.FromResult<IReadOnlyList<RenlevexPerformanceAccount>>(
                    new List<RenlevexPerformanceAccount>
                    {
                        _CurrentAccount
                    });
            }
        }

        /// <summary>
        /// Returns the same result as GetPerformanceAccountsAsync, but refreshes _CurrentAccount
        /// without taking the lock.
        /// </summary>
        public Task<IReadOnlyList<RenlevexPerformanceAccount>> GetPerformanceAccountsAsyncOld(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            if (_CurrentAccount == null)
            {
                _CurrentAccount = _accountStore.Load();
            }
            else
            {
                _CurrentAccount = _accountStore.Load();
            }

            RenlevexPerformanceAccount account = _CurrentAccount;

            if (account == null || !account.PerformanceReportingEnabled)
            {
                return Task.FromResult<IReadOnlyList<RenlevexPerformanceAccount>>(new List<RenlevexPerformanceAccount>());
            }

            return Task.FromResult<IReadOnlyList<RenlevexPerformanceAccount>>(new List<RenlevexPerformanceAccount> { account });
        }

        /// <summary>
        /// Returns the current account whenever the ids match, even with reporting disabled. It
        /// returns null when the store is empty or the id differs, and archived accounts are never
        /// searched.
        /// </summary>
        public Task<RenlevexPerformanceAccount> GetPerformanceAccountAsyncOld(Guid accountId, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            RenlevexPerformanceAccount account;

            lock (_lockObject)
            {
                if (_CurrentAccount == null)
                {
                    _CurrentAccount = _accountStore.Load();
                }
                else
                {
                    _CurrentAccount = _accountStore.Load();
                }

                account = _CurrentAccount;
            }

            if (account == null || !account.PerformanceReportingEnabled)
            {
                if (account == null)
                    return Task.FromResult<RenlevexPerformanceAccount>(null);
            }

            if (account.AccountId != accountId)
                return Task.FromResult<RenlevexPerformanceAccount>(null);

            return Task.FromResult(account);
        }

        public Task<bool> StatementExistsAsync(Guid accountId, DateTime monthUtc, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Both sides are reduced to midnight UTC on the first of the month, so any day in a
            // month matches; for example, the 17th and the 1st of one month compare equal.
            DateTime normalizedMonth = NormalizeMonth(monthUtc);

            lock (_lockObject)
            {
                // Only Closed statements count here, whereas the duplicate check in
                // SaveClosedStatementAsync ignores status.
                return Task.FromResult(
                    _statements.Any(x =>
                        x.AccountId == accountId &&
                        NormalizeMonth(x.StatementMonthUtc) == normalizedMonth &&
                        x.StatementStatus == RenlevexPerformanceStatementStatus.Closed));
            }
        }

        public Task<RenlevexMonthlyPerformanceStatement> GetPreviousStatementAsync(Guid accountId, DateTime beforeMonthUtc, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            DateTime normalizedBeforeMonth = NormalizeMonth(beforeMonthUtc);

            lock (_lockObject)
            {
                // Keeps Closed statements from strictly earlier months and takes the one with the
                // latest PeriodStartUtc. For example, with closed statements for the two months
                // before the given one, the nearer month is returned; null if there are none.
                RenlevexMonthlyPerformanceStatement previous = _statements
                    .Where(x =>
                        x.AccountId == accountId &&
                        x.StatementStatus == RenlevexPerformanceStatementStatus.Closed &&
                        NormalizeMonth(x.StatementMonthUtc) < normalizedBeforeMonth)
                    .OrderByDescending(x => x.PeriodStartUtc)
                    .FirstOrDefault();

                return Task.FromResult(previous);
            }
        }

        public Task SaveClosedStatementAsync(RenlevexMonthlyPerformanceStatement statement, CancellationToken ct)
        {
            if (statement == null)
                throw new ArgumentNullException(nameof(statement));

            ct.ThrowIfCancellationRequested();

            lock (_lockObject)
            {
                DateTime month = NormalizeMonth(statement.StatementMonthUtc);

                // The check covers account and month whatever the status, so at most one statement
                // per account and month is ever stored.
                if (_statements.Any(x =>
                    x.AccountId == statement.AccountId &&
                    NormalizeMonth(x.StatementMonthUtc) == month))
                {
                    throw new InvalidOperationException(
                        $"A performance statement already exists for AccountId={statement.AccountId}, Month={month:yyyy-MM}.");
                }

                // Added before saving because the save writes the whole list; on failure it is
                // removed again so memory keeps matching disk.
                _statements.Add(statement);

                try
                {
                    SaveStatementsInternal(_statements);
                }
                catch
                {
                    _statements.Remove(statement);
                    throw;
                }
            }

            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<RenlevexMonthlyPerformanceStatement>> GetStatementsPendingEmailAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            lock (_lockObject)
            {
                // A statement stays pending while either flag is false, so it is returned until
                // both emails are marked; the oldest month comes first. The list is new, but it
                // holds the same statement objects.
                List<RenlevexMonthlyPerformanceStatement> pending = _statements
                    .Where(x =>
                        x.StatementStatus == RenlevexPerformanceStatementStatus.Closed &&
                        (!x.CustomerEmailSent || !x.RenlevexEmailSent))
                    .OrderBy(x => x.StatementMonthUtc)
                    .ToList();

                return Task.FromResult<IReadOnlyList<RenlevexMonthlyPerformanceStatement>>(pending);
            }
        }

        public Task MarkCustomerEmailSentAsync(Guid statementId, DateTime sentAtUtc, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            lock (_lockObject)
            {
                RenlevexMonthlyPerformanceStatement statement =
                    _statements.FirstOrDefault(x => x.StatementId == statementId);

                if (statement == null)
                    throw new InvalidOperationException($"Performance statement not found. StatementId={statementId}.");

                // Old values are kept so that a failed save can restore them; marking an
                // already-sent statement again replaces its timestamp.
                bool previousValue = statement.CustomerEmailSent;
                DateTime? previousTimestamp = statement.CustomerEmailSentAtUtc;

                statement.CustomerEmailSent = true;
                // A local time is converted to UTC, and an unspecified kind is taken as UTC
                // without shifting it.
                statement.CustomerEmailSentAtUtc = NormalizeUtc(sentAtUtc);

                try
                {
                    SaveStatementsInternal(_statements);
                }
                catch
                {
                    statement.CustomerEmailSent = previousValue;
                    statement.CustomerEmailSentAtUtc = previousTimestamp;
                    throw;
                }
            }

            return Task.CompletedTask;
        }

        public Task MarkRenlevexEmailSentAsync(Guid statementId, DateTime sentAtUtc, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            lock (_lockObject)
            {
                RenlevexMonthlyPerformanceStatement statement =
                    _statements.FirstOrDefault(x => x.StatementId == statementId);

                if (statement == null)
                    throw new InvalidOperationException($"Performance statement not found. StatementId={statementId}.");

                // Same save-or-restore pattern as the customer flag, applied to the vendor email
                // fields.
                bool previousValue = statement.RenlevexEmailSent;
                DateTime? previousTimestamp = statement.RenlevexEmailSentAtUtc;

                statement.RenlevexEmailSent = true;
                statement.RenlevexEmailSentAtUtc = NormalizeUtc(sentAtUtc);

                try
                {
                    SaveStatementsInternal(_statements);
                }
                catch
                {
                    statement.RenlevexEmailSent = previousValue;
                    statement.RenlevexEmailSentAtUtc = previousTimestamp;
                    throw;
                }
            }

            return Task.CompletedTask;
        }

        private List<RenlevexMonthlyPerformanceStatement> LoadStatementsInternal()
        {
            try
            {
                if (!File.Exists(_statementsFilePath))
                    return new List<RenlevexMonthlyPerformanceStatement>();

                byte[] rawProtectedBytes = File.ReadAllBytes(_statementsFilePath);

                // An empty file is treated as having no statements, just like a missing one.
                if (rawProtectedBytes == null || rawProtectedBytes.Length == 0)
                    return new List<RenlevexMonthlyPerformanceStatement>();

                // If decryption fails, the exception goes to the catch below, where it is logged
                // and rethrown.
                string plainJson = TDpapiHelper.mUnprotect(rawProtectedBytes);

                if (string.IsNullOrWhiteSpace(plainJson))
                    return new List<RenlevexMonthlyPerformanceStatement>();

                List<RenlevexMonthlyPerformanceStatement> statements =
                    JsonSerializer.Deserialize<List<RenlevexMonthlyPerformanceStatement>>(plainJson);

                if (statements == null)
                    return new List<RenlevexMonthlyPerformanceStatement>();

                return statements;
            }
            catch (Exception ex)
            {
                // Only the path and the message are logged. The exception is rethrown so the
                // constructor fails, rather than starting with an empty list that the next save
                // would write over the existing file.
                TLogger.mLog(
                    "[Performance] Failed to load monthly performance statements. File=" +
                    _statementsFilePath +
                    ", Error=" +
                    ex.Message);

                throw;
            }
        }

        private void SaveStatementsInternal(List<RenlevexMonthlyPerformanceStatement> statements)
        {
            if (statements == null)
                throw new ArgumentNullException(nameof(statements));

            // The full indented JSON is encrypted as one block, so every save rewrites the entire
            // file.
            string plainJson = JsonSerializer.Serialize(
                statements,
                new JsonSerializerOptions { WriteIndented = true });

            byte[] encryptedBytes = TDpapiHelper.mProtect(plainJson);

            string tempPath = _statementsFilePath + ".tmp";
            string backupPath = _statementsFilePath + ".bak";

            try
            {
                // Writing to the temporary file first leaves the existing file intact if this
                // write fails.
                File.WriteAllBytes(tempPath, encryptedBytes);

                if (File.Exists(_statementsFilePath))
                    File.Replace(tempPath, _statementsFilePath, backupPath);
                else
                    File.Move(tempPath, _statementsFilePath);
            }
            finally
            {
                // Removes a temporary file left behind when Replace or Move failed; errors while
                // deleting are swallowed, so the original exception is the one that surfaces.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); }
                    catch { }
                }
            }
        }

        private static DateTime NormalizeMonth(DateTime value)
        {
            DateTime utc = NormalizeUtc(value);
            // Only the UTC year and month are kept, and the day is fixed at 1.
            return new DateTime(utc.Year, utc.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        private static DateTime NormalizeUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
                return value;

            if (value.Kind == DateTimeKind.Local)
                return value.ToUniversalTime();

            // An unspecified value is labelled UTC as it stands, with no clock shift.
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        public RenlevexPerformanceAccount mGetCurrentAccount()
        {
            // Returns the cached account without reloading or locking; it is null if the last load
            // found none.
            return _CurrentAccount;
        }
    }
}
