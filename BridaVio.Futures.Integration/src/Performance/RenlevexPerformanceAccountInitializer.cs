/*
 * Creates, reads and edits the single performance account held by the injected store. Initialize
 * checks its arguments, returns the stored account unchanged if one exists, and otherwise builds a
 * new account whose high-water mark starts at the initial balance, then saves it.
 * UpdateConfiguration loads the stored account, changes the name, email, fee and reporting flag,
 * and saves it back; Initialize must have run first. Every change goes through the store's Load
 * and Save, and this class keeps no account state of its own.
 */
using System;
using System.Net.Mail;
using System.Text.Json;
using BridaVio.Futures.Core.Models;
using BridaVioNetLibrary;
using MeldaNo.Logger;

namespace BridaVio.Futures.Integration.Performance
{
    /// <summary>
    /// Initializes the single PERFORMANCE account once.
    /// </summary>
    public sealed class RenlevexPerformanceAccountInitializer
    {
        private readonly RenlevexPerformanceAccountStore _accountStore;

        public RenlevexPerformanceAccountInitializer(RenlevexPerformanceAccountStore accountStore)
        {
            if (accountStore == null) throw new ArgumentNullException(nameof(accountStore));
            _accountStore = accountStore;
        }

        public RenlevexPerformanceAccount GetExisting()
        {
            return _accountStore.Load();
        }

        public RenlevexPerformanceAccount Initialize(
            TBridaVioUser cryptoUser,
            decimal initialBalance,
            decimal performanceFeePercent,
            DateTime performanceStartDateUtc,
            string customerName = null)
        {
            if (cryptoUser == null) throw new ArgumentNullException(nameof(cryptoUser));
            // Validation runs before the existence check, so bad arguments throw even when an
            // existing account would have been returned.
            if (initialBalance <= 0m) throw new ArgumentOutOfRangeException(nameof(initialBalance), "Initial performance balance must be greater than zero.");
            if (performanceFeePercent < 0m || performanceFeePercent > 100m) throw new ArgumentOutOfRangeException(nameof(performanceFeePercent), "Performance fee percentage must be between 0 and 100.");

            // Once an account exists, later calls return it as stored and ignore all their
            // arguments, so Initialize cannot reset the balance, fee or start date.
            var existing = _accountStore.Load();
            if (existing != null)
                return existing;

            // Local times are converted to UTC; unspecified times are relabelled as UTC without
            // shifting the clock value.
            var startUtc = NormalizeUtc(performanceStartDateUtc);

            var account = new RenlevexPerformanceAccount
            {
                AccountId = Guid.NewGuid(),
                CustomerName = customerName ?? string.Empty,
                CustomerEmail = cryptoUser.UserEmail ?? string.Empty,
                PerformanceStartDateUtc = startUtc,
                InitialBalance = initialBalance,
                InitialHighWaterMark = initialBalance,
                PerformanceFeePercent = performanceFeePercent,
                PerformanceReportingEnabled = true
            };

            _accountStore.Save(account);

            TLogger.mLog(
                "[Performance] Performance account initialized. " +
                $"AccountId={account.AccountId}, " +
                $"Email={account.CustomerEmail}, " +
                $"StartDate={account.PerformanceStartDateUtc:o}, " +
                $"InitialBalance={account.InitialBalance:N2}, " +
                $"InitialHWM={account.InitialHighWaterMark:N2}, " +
                $"PerformanceFee={account.PerformanceFeePercent:N2}%.");

            return account;
        }

        /// <summary>
        /// Accepts only a bare address: the parsed address must match the trimmed input, ignoring
        /// case, so input with a display name around the address parses but fails the comparison.
        /// </summary>
        private bool mValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            try
            {
                var parsed = new MailAddress(email.Trim());
                return string.Equals(parsed.Address, email.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public RenlevexPerformanceAccount UpdateConfiguration(
            string customerName,
            string customerEmail,
            decimal performanceFeePercent,
            bool reportingEnabled)
        {
            var account = _accountStore.Load();
            if (account == null)
                throw new InvalidOperationException("Performance account has not been initialized.");

            if (performanceFeePercent < 0m || performanceFeePercent > 100m)
                throw new ArgumentOutOfRangeException(
                    nameof(performanceFeePercent),
                    "Performance fee percentage must be between 0 and 100.");

            // A null name keeps the stored name, while an empty string clears it.
            if (customerName != null)
                account.CustomerName = customerName;

            // An invalid or blank email is ignored without an error and the previous address is
            // kept, unlike an out-of-range fee, which throws.
            if (mValidEmail(customerEmail))
                account.CustomerEmail = customerEmail;

            account.PerformanceFeePercent = performanceFeePercent;
            account.PerformanceReportingEnabled = reportingEnabled;

            _accountStore.Save(account);

            TLogger.mLog(
                "[Performance] Performance account configuration updated. " +
                $"AccountId={account.AccountId}, " +
                $"Fee={account.PerformanceFeePercent:N2}%, " +
                $"Enabled={account.PerformanceReportingEnabled}.");

            return account;
        }

        private static DateTime NormalizeUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
                return value;

            if (value.Kind == DateTimeKind.Local)
                return value.ToUniversalTime();

            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
