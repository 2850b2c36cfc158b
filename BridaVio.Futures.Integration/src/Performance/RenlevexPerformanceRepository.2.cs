/*
 * Keeps the current performance account, reloaded from the account store on each account query,
 * and a list of monthly statements held in memory and persisted as one DPAPI-protected JSON file
 * in the application base directory. The constructor loads both. Every statement query and write
 * runs under one lock, and each write saves the whole list, then restores the in-memory change if
 * that save throws. Statements are matched by account and by calendar month in UTC. The
 * pending-email query and the two mark-sent calls drive the customer and vendor email flags.
 */
using MeldaNo.Logger;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVio.Futures.Integration.Performance
{
	/// <summary>
	/// IPerformanceRepository implementation for Performance 1.0.
	///
	/// Current phase:
	///   - Settings: loaded via RenlevexPerformanceAccountStore.
	///   - Statements: persistent DPAPI-protected local file.
	///
	/// No server communication.
	/// </summary>
	public sealed class RenlevexPerformanceRepository : IRenlevexPerformanceRepository
	{
		private readonly RenlevexPerformanceAccountStore _accountStore;
		/// <summary>
		/// Fixed file name under the application base directory; the .tmp and .bak files used when
		/// saving sit beside it.
		/// </summary>
		private readonly string _statementsFilePath;

		/// <summary>
		/// Read from disk only in the constructor, so between saves this list is what every
		/// statement query sees.
		/// </summary>
		private List<RenlevexMonthlyPerformanceStatement> _statements;
		/// <summary>
		/// Set by the constructor and by each account query, and returned unchanged by
		/// mGetCurrentAccount; the account methods touch it without taking the lock.
		/// </summary>
		private RenlevexPerformanceAccount _CurrentAccount;

		/// <summary>
		/// Guards _statements in every statement method.
		/// </summary>
		private readonly object _lockObject = new object();

		public RenlevexPerformanceRepository(RenlevexPerformanceAccountStore accountStore)
		{
			if (accountStore == null)
				throw new ArgumentNullException(nameof(accountStore));

			_accountStore = accountStore;
			if (_accountStore != null)
				_CurrentAccount = _accountStore.Load();

			string baseDir = AppDomain.CurrentDomain.BaseDirectory;
			_statementsFilePath = Path.Combine(baseDir, "performance_statements.dat");

			// A missing, empty or blank file gives an empty list, but content that cannot be
			// decrypted or parsed throws out of the constructor.
			_statements = LoadStatementsInternal();
		}



		// ------------------------------------------------------------
		// SETTINGS / ACCOUNT SNAPSHOT
		// ------------------------------------------------------------

		public Task<IReadOnlyList<RenlevexPerformanceAccount>> GetPerformanceAccountsAsync(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			// Both branches reload from the store, so every call reflects the store's current
			// contents and refreshes the cached account.
			if(_CurrentAccount==null)
				_CurrentAccount = _accountStore.Load();
			else 
				_CurrentAccount = _accountStore.Load();
			RenlevexPerformanceAccount current = _CurrentAccount;
			
			// An account with reporting disabled is treated like a missing one: the caller gets an
			// empty list, never null.
			if(current==null || !current.PerformanceReportingEnabled)
				return Task.FromResult((IReadOnlyList<RenlevexPerformanceAccount>)new List<RenlevexPerformanceAccount>());

			var accounts = new List<RenlevexPerformanceAccount>
			{
				current
			};

			return Task.FromResult((IReadOnlyList<RenlevexPerformanceAccount>)accounts);
		}

		public Task<RenlevexPerformanceAccount> GetPerformanceAccountAsync(Guid accountId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			if (_CurrentAccount == null)
				_CurrentAccount = _accountStore.Load();
			else
				_CurrentAccount = _accountStore.Load();
			RenlevexPerformanceAccount current = _CurrentAccount;

			if (current == null || !current.PerformanceReportingEnabled)
				if(current==null)
				return Task.FromResult<RenlevexPerformanceAccount>(null);

			// A non-null account whose id differs yields null; a matching account is returned
			// whether or not reporting is enabled.
			if (current.AccountId != accountId)
				return Task.FromResult<RenlevexPerformanceAccount>(null);

			return Task.FromResult(current);
		}

		// ------------------------------------------------------------
		// STATEMENTS
		// ------------------------------------------------------------

		public Task<bool> StatementExistsAsync(Guid accountId, DateTime monthUtc, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// Both sides are reduced to midnight UTC on the first of the month, so any day
			// matches; the 17th and the 1st of one month compare equal.
			DateTime normalizedMonth = NormalizeMonth(monthUtc);

			lock (_lockObject)
			{
				// Only Closed statements count here, whereas the duplicate check in
				// SaveClosedStatementAsync ignores status.
				bool exists = _statements.Any(x =>
                   x.AccountId == accountId &&
                   NormalizeMonth(x.StatementMonthUtc) == normalizedMonth &&
                    x.StatementStatus == RenlevexPerformanceStatementStatus.Closed);

				return Task.FromResult(exists);
			}
		}

		public Task<RenlevexMonthlyPerformanceStatement> GetPreviousStatementAsync(Guid accountId, DateTime beforeMonthUtc, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			DateTime normalizedBeforeMonth = NormalizeMonth(beforeMonthUtc);

			lock (_lockObject)
			{
				// Keeps Closed statements from strictly earlier months and takes the one with the
				// latest PeriodStartUtc; null when none exist.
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

				// The check ignores status, so at most one statement per account and month is ever
				// stored.
				bool alreadyExists = _statements.Any(x =>
                   x.AccountId == statement.AccountId &&
                   NormalizeMonth(x.StatementMonthUtc) == month);

				if (alreadyExists)
				{
					throw new InvalidOperationException(
					   "A performance statement already exists for " +
                        $"AccountId={statement.AccountId}, Month={month:yyyy-MM}.");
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
				// A statement stays pending while either flag is false, oldest month first. The
				// list is new but holds the same statement objects.
				List<RenlevexMonthlyPerformanceStatement> pending = _statements
                   .Where(x =>
                        x.StatementStatus == RenlevexPerformanceStatementStatus.Closed &&
					   (!x.CustomerEmailSent || !x.RenlevexEmailSent))
                   .OrderBy(x => x.StatementMonthUtc)
                   .ToList();

				return Task.FromResult((IReadOnlyList<RenlevexMonthlyPerformanceStatement>)pending);
			}
		}

		public Task MarkCustomerEmailSentAsync(Guid statementId, DateTime sentAtUtc, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			lock (_lockObject)
			{
				RenlevexMonthlyPerformanceStatement statement = _statements
                   .FirstOrDefault(x => x.StatementId == statementId);

				if (statement == null)
					throw new InvalidOperationException(
                    $"Performance statement not found. StatementId={statementId}.");

				// Old values are kept so a failed save can restore them; marking an already-sent
				// statement again replaces its timestamp.
				bool previousCustomerEmailSent = statement.CustomerEmailSent;
				DateTime? previousCustomerEmailSentAtUtc = statement.CustomerEmailSentAtUtc;

				statement.CustomerEmailSent = true;
				// A local time is converted to UTC; an unspecified kind is labelled UTC without
				// shifting.
				statement.CustomerEmailSentAtUtc = NormalizeUtc(sentAtUtc);

				try
				{
					SaveStatementsInternal(_statements);
				}
				catch
				{
					statement.CustomerEmailSent = previousCustomerEmailSent;
					statement.CustomerEmailSentAtUtc = previousCustomerEmailSentAtUtc;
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
				RenlevexMonthlyPerformanceStatement statement = _statements
                   .FirstOrDefault(x => x.StatementId == statementId);

				if (statement == null)
					throw new InvalidOperationException(
                    $"Performance statement not found. StatementId={statementId}.");

				// Same save-or-restore pattern as the customer flag, applied to the vendor email
				// fields.
				bool previousRenlevexEmailSent = statement.RenlevexEmailSent;
				DateTime? previousRenlevexEmailSentAtUtc = statement.RenlevexEmailSentAtUtc;

				statement.RenlevexEmailSent = true;
				statement.RenlevexEmailSentAtUtc = NormalizeUtc(sentAtUtc);

				try
				{
					SaveStatementsInternal(_statements);
				}
				catch
				{
					statement.RenlevexEmailSent = previousRenlevexEmailSent;
					statement.RenlevexEmailSentAtUtc = previousRenlevexEmailSentAtUtc;
					throw;
				}
			}

			return Task.CompletedTask;
		}

		// ------------------------------------------------------------
		// INTERNAL STATEMENT PERSISTENCE
		// ------------------------------------------------------------

		private List<RenlevexMonthlyPerformanceStatement> LoadStatementsInternal()
		{
			try
			{
				if (!File.Exists(_statementsFilePath))
					return new List<RenlevexMonthlyPerformanceStatement>();

				byte[] protectedBytes = File.ReadAllBytes(_statementsFilePath);
				// An empty file is treated as having no statements, just like a missing one.
				if (protectedBytes == null || protectedBytes.Length == 0)
					return new List<RenlevexMonthlyPerformanceStatement>();

				// A decryption failure goes to the catch below, where it is logged and rethrown.
				string json = TDpapiHelper.mUnprotect(protectedBytes);
				if (string.IsNullOrWhiteSpace(json))
					return new List<RenlevexMonthlyPerformanceStatement>();

				List<RenlevexMonthlyPerformanceStatement> statements =
                    JsonSerializer.Deserialize<List<RenlevexMonthlyPerformanceStatement>>(json);

				return statements ?? new List<RenlevexMonthlyPerformanceStatement>();
			}
			catch (Exception ex)
			{
				// Rethrown so the constructor fails, rather than starting with an empty list that
				// the next save would write over the existing file.
				TLogger.mLog(
                   "[Performance] Failed to load monthly performance statements. " +
                    $"File={_statementsFilePath}, Error={ex.Message}");

				throw;
			}
		}

		private void SaveStatementsInternal(List<RenlevexMonthlyPerformanceStatement> statements)
		{
			if (statements == null)
				throw new ArgumentNullException(nameof(statements));

			// The whole list is serialized and encrypted as one block, so every save rewrites the
			// entire file.
			string json = JsonSerializer.Serialize(
               statements,
               new JsonSerializerOptions { WriteIndented = true });

			byte[] protectedBytes = TDpapiHelper.mProtect(json);

			string tempPath = _statementsFilePath + ".tmp";
			string backupPath = _statementsFilePath + ".bak";

			try
			{
				// Writing to the temporary file first leaves the existing file intact if this
				// write fails.
				File.WriteAllBytes(tempPath, protectedBytes);

				if (File.Exists(_statementsFilePath))
				{
					// Replace swaps the new content in and keeps the previous file as the .bak
					// copy.
					File.Replace(tempPath, _statementsFilePath, backupPath);
				}
				else
				{
					File.Move(tempPath, _statementsFilePath);
				}
			}
			finally
			{
				// Removes a temporary file left behind when Replace or Move failed; delete errors
				// are swallowed so the original exception surfaces.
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
			// Only the UTC year and month are kept; a value on the 17th at 23:00 becomes the 1st
			// at 00:00 of that month.
			return new DateTime(utc.Year, utc.Month, 1, 0, 0, 0, DateTimeKind.Utc);
		}

		private static DateTime NormalizeUtc(DateTime value)
		{
			if (value.Kind == DateTimeKind.Utc)
				return value;

			if (value.Kind == DateTimeKind.Local)
				return value.ToUniversalTime();

			// An unspecified value is relabelled as UTC without shifting, so 10:00 Unspecified
			// becomes 10:00 UTC.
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
