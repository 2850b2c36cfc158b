/*
 * Sends a finished monthly statement by email, either to the customer or as an internal copy to a
 * fixed mailbox. Both methods check their inputs and take the customer address from the license
 * manager's current user, not from the account's stored email. They build the text with
 * TPerformanceEmailTemplateHelper, pass it to TMailService.mSendEmailAlert and log once the send
 * has returned. A missing user, a blank address or a null message stops the call with an exception
 * before anything is sent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using MeldaNo.Logger;
using GallaVia;

namespace BridaVio.Futures.Integration.Performance
{
    /// <summary>
    /// Email delivery for PERFORMANCE statements.
    /// </summary>
    public sealed class RenlevexPerformanceEmailService : IRenlevexPerformanceEmailService
    {
        private readonly TBridaVioLicenseManager _licenseManager;
        /// <summary>
        /// Fixed recipient of every internal statement copy.
        /// </summary>
        private const string RenlevexPerformanceEmail = "performance@statements.example";

        public RenlevexPerformanceEmailService(TBridaVioLicenseManager licenseManager)
        {
            if (licenseManager == null)
                throw new ArgumentNullException(nameof(licenseManager));

            _licenseManager = licenseManager;
        }

        public async Task SendCustomerStatementAsync(
            RenlevexPerformanceAccount account,
            RenlevexMonthlyPerformanceStatement statement,
            CancellationToken ct)
        {
            // Cancellation is checked before validation and again just before sending; a send
            // already in progress is not cancelled through ct.
            ct.ThrowIfCancellationRequested();

            if (account == null)
                throw new ArgumentNullException(nameof(account));

            if (statement == null)
                throw new ArgumentNullException(nameof(statement));

            if (_licenseManager.BridaVioUser == null)
                throw new InvalidOperationException("BridaVio user is not available.");

            // The address comes from the licensed user, so the account's CustomerEmail, even after
            // UpdateConfiguration changes it, does not decide where this email goes.
            var customerEmail = _licenseManager.BridaVioUser.UserEmail;
            if (string.IsNullOrWhiteSpace(customerEmail))
                throw new InvalidOperationException("Customer email is not configured.");

            var message = TPerformanceEmailTemplateHelper.mBuildCustomerStatementEmail(account, statement);
            if (message == null)
                throw new InvalidOperationException("Unable to build customer performance email.");

            ct.ThrowIfCancellationRequested();

            await TMailService.mSendEmailAlert(
                _licenseManager,
                message.Subject,
                message.Body,
                customerEmail);

            // Runs only after the send completes without throwing, so a failed send leaves no
            // success entry.
            TLogger.mLog(
                $"[Performance] Customer statement email sent. " +
                $"Account={account.AccountId}, Email={customerEmail}, Month={statement.PeriodStartUtc:yyyy-MM}");
        }

        public async Task SendRenlevexStatementAsync(
            RenlevexPerformanceAccount account,
            RenlevexMonthlyPerformanceStatement statement,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            if (account == null)
                throw new ArgumentNullException(nameof(account));

            if (statement == null)
                throw new ArgumentNullException(nameof(statement));

            if (_licenseManager.BridaVioUser == null)
                throw new InvalidOperationException("BridaVio user is not available.");

            var customerEmail = _licenseManager.BridaVioUser.UserEmail;
            if (string.IsNullOrWhiteSpace(customerEmail))
                throw new InvalidOperationException("Customer email is not configured.");

            var message = TPerformanceEmailTemplateHelper.mBuildRenlevexStatementEmail(account, statement);
            if (message == null)
                throw new InvalidOperationException("Unable to build RENLEVEX performance email.");

            ct.ThrowIfCancellationRequested();

            // The customer's address is appended to the subject and placed at the top of the body,
            // which shows the sender in the internal mailbox; a subject S becomes "S -
            // from:[address]".
            var emailfrom = message.Subject + " - from:[" + customerEmail + "]";
            var body = "Received From:        " + customerEmail + Environment.NewLine + Environment.NewLine + message.Body;

            await TMailService.mSendEmailAlert(
                _licenseManager,
                emailfrom,
                body,
                RenlevexPerformanceEmail);

            TLogger.mLog(
                $"[Performance] RENLEVEX internal statement email sent. " +
                $"Account={account.AccountId}, From={customerEmail}, To=performance@statements.example, Month={statement.PeriodStartUtc:yyyy-MM}");
        }
    }
}
