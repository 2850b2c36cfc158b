/*
 * Tests the monthly statement catch-up with in-memory fakes. Repo holds one account and the saved
 * statements. Generator adds a fixed 10 to each month's opening balance and can throw on its first
 * calls. Mail counts sends and can refuse the first customer mail, and Log discards its output.
 * The account starts on the tenth day of the month two months back, so two finished months lack
 * statements. The result counters check generation, existing statements, mails and errors across
 * repeated runs of the same service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Core.Scheduling;
using Xunit;

namespace BridaVio.Tests.Core
{
    // Monthly performance statements — catch-up of missing months and e-mail retries.
    public class MonthlyPerformanceServiceTests
    {
        /// <summary>
        /// Repo has a single account, so account ids are ignored: existence is matched by month
        /// only, and the previous statement is the latest one before the given month.
        /// </summary>
        sealed class Repo : IRenlevexPerformanceRepository
        {
            public RenlevexPerformanceAccount Account;
            public readonly List<RenlevexMonthlyPerformanceStatement> Statements = new List<RenlevexMonthlyPerformanceStatement>();
            public RenlevexPerformanceAccount mGetCurrentAccount() => Account;
            public Task<IReadOnlyList<RenlevexPerformanceAccount>> GetPerformanceAccountsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<RenlevexPerformanceAccount>>(new[] { Account });
            public Task<RenlevexPerformanceAccount> GetPerformanceAccountAsync(Guid accountId, CancellationToken ct) => Task.FromResult(Account);
            public Task<bool> StatementExistsAsync(Guid accountId, DateTime monthUtc, CancellationToken ct) => Task.FromResult(Statements.Any(s => s.StatementMonthUtc == monthUtc));
            public Task<RenlevexMonthlyPerformanceStatement> GetPreviousStatementAsync(Guid accountId, DateTime beforeMonthUtc, CancellationToken ct) =>
                Task.FromResult(Statements.Where(s => s.StatementMonthUtc < beforeMonthUtc).OrderBy(s => s.StatementMonthUtc).LastOrDefault());
            public Task SaveClosedStatementAsync(RenlevexMonthlyPerformanceStatement statement, CancellationToken ct) { Statements.Add(statement); return Task.CompletedTask; }
            /// <summary>
            /// A statement stays pending while either mail flag is false. The Mark methods do
            /// nothing here, so the pending list depends only on the flags held on the statement
            /// objects.
            /// </summary>
            public Task<IReadOnlyList<RenlevexMonthlyPerformanceStatement>> GetStatementsPendingEmailAsync(CancellationToken ct) =>
                Task.FromResult<IReadOnlyList<RenlevexMonthlyPerformanceStatement>>(Statements.Where(s => !s.CustomerEmailSent || !s.RenlevexEmailSent).ToList());
            public Task MarkCustomerEmailSentAsync(Guid statementId, DateTime sentAtUtc, CancellationToken ct) => Task.CompletedTask;
            public Task MarkRenlevexEmailSentAsync(Guid statementId, DateTime sentAtUtc, CancellationToken ct) => Task.CompletedTask;
        }

        sealed class Generator : IRenlevexMonthlyStatementGenerator
        {
            public int FailFirst;
            public readonly List<(DateTime Start, decimal Opening)> Calls = new List<(DateTime, decimal)>();
            public Task<RenlevexMonthlyStatementCalculation> CalculateAsync(RenlevexPerformanceAccount account, DateTime periodStartUtc, DateTime periodEndExclusiveUtc, decimal openingBalance, decimal openingHighWaterMark, CancellationToken ct)
            {
                // Post-decrement makes FailFirst = 1 throw on the first call only; after that the
                // counter is at or below zero and calls succeed.
                if (FailFirst-- > 0) throw new InvalidOperationException("income history unavailable");
                Calls.Add((periodStartUtc, openingBalance));
                // Only successful calls are recorded. The closing balance is the opening plus 10,
                // for example 1000 becoming 1010.
                return Task.FromResult(new RenlevexMonthlyStatementCalculation { OpeningBalance = openingBalance, NetProfitLoss = 10m, ClosingBalance = openingBalance + 10m, ClosingHighWaterMark = openingBalance + 10m });
            }
        }

        sealed class Mail : IRenlevexPerformanceEmailService
        {
            public int FailCustomerFirst, Customer, Renlevex;
            public Task SendCustomerStatementAsync(RenlevexPerformanceAccount account, RenlevexMonthlyPerformanceStatement statement, CancellationToken ct)
            {
                // Like FailFirst, this refuses only as many customer mails as the starting count;
                // the internal mail never fails.
                if (FailCustomerFirst-- > 0) throw new InvalidOperationException("SMTP refused");
                Customer++; return Task.CompletedTask;
            }
            public Task SendRenlevexStatementAsync(RenlevexPerformanceAccount account, RenlevexMonthlyPerformanceStatement statement, CancellationToken ct) { Renlevex++; return Task.CompletedTask; }
        }

        sealed class Log : IApplicationLogService
        {
            public void Emit(LogChannel channel, string message) { }
            public IReadOnlyList<ApplicationLogEntry> GetRecent(int maxEntries) => null;
            public int UnreadErrors => 0;
            public void MarkErrorsRead() { }
            public void Clear() { }
            public string LogFolder => null;
        }

        /// <summary>
        /// Midnight UTC on the first day of the current month, computed once from the clock.
        /// </summary>
        static readonly DateTime ThisMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The start date falls nine days after the first of the month two months ago, inside that
        /// month.
        /// </summary>
        static Repo AccountStartedTwoMonthsAgo() => new Repo
        {
            Account = new RenlevexPerformanceAccount { AccountId = Guid.NewGuid(), PerformanceStartDateUtc = ThisMonth.AddMonths(-2).AddDays(9), InitialBalance = 1000m, InitialHighWaterMark = 1000m, PerformanceReportingEnabled = true }
        };

        [Fact]
        public async Task MissingMonthsAreClosedInOrderEachOpeningAtThePreviousClose()
        {
            var repo = AccountStartedTwoMonthsAgo();
            var gen = new Generator();
            var mail = new Mail();
            var r = await new RenlevexMonthlyPerformanceService(repo, gen, mail, new Log()).ProcessMissingMonthlyStatementsAsync(CancellationToken.None);

            Assert.Equal(2, r.StatementsGenerated);
            Assert.Equal(0, r.Errors);
            // The first month starts at the account's start date, and the second at the first of
            // last month.
            Assert.Equal(repo.Account.PerformanceStartDateUtc, gen.Calls[0].Start); // first month counts from the start date
            Assert.Equal(ThisMonth.AddMonths(-1), gen.Calls[1].Start);
            // The second month opens at the first month's close: 1000, then 1010.
            Assert.Equal(new[] { 1000m, 1010m }, gen.Calls.Select(c => c.Opening));
            Assert.Equal(1010m, repo.Statements[0].ClosingBalance);
            // Each of the two statements is mailed once to the customer and once internally.
            Assert.Equal(2, mail.Customer);
            Assert.Equal(2, mail.Renlevex);
        }

        [Fact]
        public async Task AFailedMonthStopsCatchUpAndFailedMailsAreRetriedNextRun()
        {
            var repo = AccountStartedTwoMonthsAgo();
            var gen = new Generator { FailFirst = 1 };
            var mail = new Mail { FailCustomerFirst = 1 };
            var svc = new RenlevexMonthlyPerformanceService(repo, gen, mail, new Log());

            // In run 1 the first month fails, which is one error, and the later month is not
            // attempted, so no calculation is recorded.
            var r1 = await svc.ProcessMissingMonthlyStatementsAsync(CancellationToken.None);
            Assert.Equal((0, 1), (r1.StatementsGenerated, r1.Errors));
            Assert.Empty(gen.Calls); // the later month waits for the failed one

            var r2 = await svc.ProcessMissingMonthlyStatementsAsync(CancellationToken.None);
            // In run 2 both months are generated. The first customer mail is refused, so one
            // customer mail, two internal mails and one error are reported.
            Assert.Equal((2, 1, 2, 1), (r2.StatementsGenerated, r2.CustomerEmailsSent, r2.RenlevexEmailsSent, r2.Errors));

            var r3 = await svc.ProcessMissingMonthlyStatementsAsync(CancellationToken.None);
            // In run 3 nothing new is generated and both statements already exist. Only the
            // refused customer mail is retried, and no internal mail is sent.
            Assert.Equal((0, 2, 1, 0), (r3.StatementsGenerated, r3.StatementsAlreadyExisting, r3.CustomerEmailsSent, r3.RenlevexEmailsSent));
        }
    }
}
