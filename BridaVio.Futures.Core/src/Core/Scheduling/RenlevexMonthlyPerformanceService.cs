/*
 * Generates any missing month-end performance statements for one account, then retries unsent
 * statement emails. ProcessMissingMonthlyStatementsAsync picks the account, and
 * ProcessAccountAsync walks its months in order from the start month through the last completed
 * UTC month. GenerateMonthAsync computes and saves each missing month, taking its opening balance
 * and high-water mark from the previous statement, so months must be filled oldest first.
 * RetryPendingEmailsAsync then sends the customer and RENLEVEX emails for the statements the
 * repository reports as pending. Failures are counted in the result and logged rather than thrown,
 * except cancellation, which propagates.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Scheduling
{
    public sealed class RenlevexMonthlyPerformanceService
    {
        private readonly IRenlevexPerformanceRepository _repository;
        private readonly IRenlevexMonthlyStatementGenerator _statementGenerator;
        private readonly IRenlevexPerformanceEmailService _emailService;
        private readonly IApplicationLogService _log;

        /// <summary>
        /// The repository, generator and email service are required, and a null one throws
        /// ArgumentNullException; the log service is stored as given.
        /// </summary>
        public RenlevexMonthlyPerformanceService(
            IRenlevexPerformanceRepository repository,
            IRenlevexMonthlyStatementGenerator statementGenerator,
            IRenlevexPerformanceEmailService emailService,
            IApplicationLogService log
            )
        {
            _log = log;
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _statementGenerator = statementGenerator ?? throw new ArgumentNullException(nameof(statementGenerator));
            _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));
        }

        /// <summary>
        /// Returns counters for one catch-up run; only the account chosen here gets statements
        /// generated, but the email retry covers every pending statement.
        /// </summary>
        public async Task<RenlevexMonthlyPerformanceProcessResult> ProcessMissingMonthlyStatementsAsync(
            CancellationToken ct)
        {
            var result = new RenlevexMonthlyPerformanceProcessResult();

            var nowUtc = DateTime.UtcNow;

            // Midnight on the first of the current UTC month; subtracting one month gives the
            // start of the last fully finished month, and in January AddMonths(-1) rolls back to
            // December of the previous year, so the month being written is never still in
            // progress.
            var currentMonthUtc = new DateTime(
                nowUtc.Year,
                nowUtc.Month,
                1,
                0,
                0,
                0,
                DateTimeKind.Utc);

            var lastCompletedMonth =
                currentMonthUtc.AddMonths(-1);

            if (_repository == null)
            {
                throw new InvalidOperationException(
                    "Performance repository is not a RenlevexPerformanceRepository.");
            }

            // The account comes from mGetCurrentAccount first, and only when that gives null is
            // the first entry of the full account list used, so at most one account is processed
            // per run.
            var account =
                _repository.mGetCurrentAccount();

            if (account == null)
            {
                var accounts =
                    await _repository.GetPerformanceAccountsAsync(ct)
                        .ConfigureAwait(false);

                account =
                    accounts.FirstOrDefault();
            }

            // A missing account, or one with reporting turned off, skips generation but still
            // reaches the email retry below.
            if (account != null &&
                account.PerformanceReportingEnabled)
            {
                ct.ThrowIfCancellationRequested();

                try
                {
                    // Counted before processing, so an account whose catch-up throws appears in
                    // AccountsProcessed as well as in Errors.
                    result.AccountsProcessed++;

                    await ProcessAccountAsync(
                            account,
                            lastCompletedMonth,
                            result,
                            ct)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (ct.IsCancellationRequested)
                {
                    // Cancellation is rethrown only when this run's token asked for it; an
                    // OperationCanceledException from anything else falls to the general handler
                    // and is counted as an error.
                    throw;
                }
                catch (Exception ex)
                {
                    result.Errors++;

                    Log(
                        $"Account processing failed. AccountId={account.AccountId}",
                        ex);
                }
            }

            // Runs whether or not an account was found or processed, so statements saved in
            // earlier runs still get their emails retried.
            await RetryPendingEmailsAsync(
                    result,
                    ct)
                .ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Visits month starts from the account's start month up to and including
        /// lastCompletedMonth, generating each month that has no saved statement.
        /// </summary>
        private async Task ProcessAccountAsync(
            RenlevexPerformanceAccount account,
            DateTime lastCompletedMonth,
            RenlevexMonthlyPerformanceProcessResult result,
            CancellationToken ct)
        {
            // Truncated to the first of its month, so a start on the 17th still makes that whole
            // month the first one visited; GenerateMonthAsync later narrows the calculation to
            // begin on the 17th.
            var startMonth =
                NormalizeMonth(account.PerformanceStartDateUtc);

            if (startMonth > lastCompletedMonth)
                return;

            var month = startMonth;

            while (month <= lastCompletedMonth)
            {
                ct.ThrowIfCancellationRequested();

                var exists =
                    await _repository.StatementExistsAsync(
                            account.AccountId,
                            month,
                            ct)
                        .ConfigureAwait(false);

                if (exists)
                {
                    result.StatementsAlreadyExisting++;
                }
                else
                {
                    try
                    {
                        await GenerateMonthAsync(
                                account,
                                month,
                                ct)
                            .ConfigureAwait(false);

                        result.StatementsGenerated++;
                    }
                    catch (
                        RenlevexDuplicatePerformanceStatementException)
                    {
                        // A duplicate reported while generating is treated like a statement that
                        // already existed, so the loop carries on to the next month.
                        result.StatementsAlreadyExisting++;

                        Log(
                            $"Statement already exists. " +
                            $"Account={account.AccountId}, " +
                            $"Month={month:yyyy-MM}");
                    }
                    catch (Exception ex)
                    {
                        // Stopping at the first failed month matters because each later month
                        // takes its opening balance and high-water mark from the latest earlier
                        // statement; carrying on would chain that month to an older one and leave
                        // a gap.
                        result.Errors++;

                        Log(
                            $"Failed generating monthly statement. " +
                            $"Account={account.AccountId}, " +
                            $"Month={month:yyyy-MM}",
                            ex);

                        // Stop further catch-up for this account this run.
                        // Next invocation will try again.
                        break;
                    }
                }

                month = month.AddMonths(1);
            }
        }

        /// <summary>
        /// Builds and saves one Closed statement for the given month, chaining its opening figures
        /// from the statement before it.
        /// </summary>
        private async Task GenerateMonthAsync(
            RenlevexPerformanceAccount account,
            DateTime month,
            CancellationToken ct)
        {
            var periodStartUtc =
                NormalizeMonth(month);

            var periodEndExclusiveUtc =
                periodStartUtc.AddMonths(1);

            // A null previous statement marks this as the account's first statement, which then
            // opens from the account's own InitialBalance and InitialHighWaterMark.
            var previous =
                await _repository.GetPreviousStatementAsync(
                        account.AccountId,
                        periodStartUtc,
                        ct)
                    .ConfigureAwait(false);

            var openingBalance =
                previous != null
                    ? previous.ClosingBalance
                    : account.InitialBalance;

            var openingHighWaterMark =
                previous != null
                    ? previous.ClosingHighWaterMark
                    : account.InitialHighWaterMark;

            var calculationStartUtc =
                periodStartUtc;

            // Only a first statement can start mid-month: with no previous statement and an
            // account start strictly inside this month, the calculation begins at that start. For
            // a start on the 10th it runs from the 10th to the first of next month, while a start
            // exactly on the 1st keeps the full month.
            if (previous == null &&
                account.PerformanceStartDateUtc >
                periodStartUtc &&
                account.PerformanceStartDateUtc <
                periodEndExclusiveUtc)
            {
                calculationStartUtc =
                    account.PerformanceStartDateUtc;
            }

            // The generator receives an exclusive end plus the chained opening balance and
            // high-water mark, and supplies every money, fee and trade-count figure stored below.
            var calculation =
                await _statementGenerator.CalculateAsync(
                        account,
                        calculationStartUtc,
                        periodEndExclusiveUtc,
                        openingBalance,
                        openingHighWaterMark,
                        ct)
                    .ConfigureAwait(false);

            // StatementMonthUtc is always the month's first instant, while PeriodStartUtc may be
            // the later start chosen above. PeriodEndUtc is the exclusive end minus one tick, the
            // month's last representable instant, so the stored range is inclusive.
            // OpeningHighWaterMark comes from the chained value rather than the calculation, and
            // both email flags start false, the flags TrySendStatementEmailsAsync checks before
            // each send.
            var statement =
                new RenlevexMonthlyPerformanceStatement
                {
                    StatementId =
                        Guid.NewGuid(),

                    AccountId =
                        account.AccountId,

                    StatementMonthUtc =
                        periodStartUtc,

                    PeriodStartUtc =
                        calculationStartUtc,

                    PeriodEndUtc =
                        periodEndExclusiveUtc.AddTicks(-1),

                    OpeningBalance =
                        calculation.OpeningBalance,

                    ClosingBalance =
                        calculation.ClosingBalance,

                    RealizedProfitLoss =
                        calculation.RealizedProfitLoss,

                    FundingPnl =
                        calculation.FundingPnl,

                    EntryCommission =
                        calculation.EntryCommission,

                    ExitCommission =
                        calculation.ExitCommission,

                    GrossProfitLoss =
                        calculation.GrossProfitLoss,

                    TradingCosts =
                        calculation.TradingCosts,

                    NetProfitLoss =
                        calculation.NetProfitLoss,

                    OpeningHighWaterMark =
                        openingHighWaterMark,

                    ClosingHighWaterMark =
                        calculation.ClosingHighWaterMark,

                    PerformanceFee =
                        calculation.PerformanceFee,

                    NetCustomerProfit =
                        calculation.NetCustomerProfit,

                    NumberOfTrades =
                        calculation.NumberOfTrades,

                    WinningTrades =
                        calculation.WinningTrades,

                    LosingTrades =
                        calculation.LosingTrades,

                    BreakevenTrades =
                        calculation.BreakevenTrades,

                    WinRate =
                        calculation.WinRate,

                    StatementStatus =
                        RenlevexPerformanceStatementStatus.Closed,

                    GeneratedAtUtc =
                        DateTime.UtcNow,

                    CustomerEmailSent =
                        false,

                    RenlevexEmailSent =
                        false
                };

            // The log line below is written only after the save returns, so a failed save produces
            // the caller's error log instead.
            await _repository.SaveClosedStatementAsync(
                    statement,
                    ct)
                .ConfigureAwait(false);

            Log(
                $"[Performance] Monthly statement generated. " +
                $"Account={account.AccountId}, " +
                $"Month={month:yyyy-MM}, " +
                $"Opening={statement.OpeningBalance:N2}, " +
                $"RealizedPnl={statement.RealizedProfitLoss:N2}, " +
                $"FundingPnl={statement.FundingPnl:N2}, " +
                $"EntryCommission={statement.EntryCommission:N2}, " +
                $"ExitCommission={statement.ExitCommission:N2}, " +
                $"TradingCosts={statement.TradingCosts:N2}, " +
                $"NetPnl={statement.NetProfitLoss:N2}, " +
                $"PerformanceFee={statement.PerformanceFee:N2}, " +
                $"Closing={statement.ClosingBalance:N2}, " +
                $"HWM={statement.ClosingHighWaterMark:N2}, " +
                $"Trades={statement.NumberOfTrades}, " +
                $"Wins={statement.WinningTrades}, " +
                $"Losses={statement.LosingTrades}, " +
                $"Breakeven={statement.BreakevenTrades}.");
        }

        /// <summary>
        /// Sends outstanding emails for every statement the repository lists as pending, from any
        /// account and any run. A statement whose account can no longer be loaded is skipped
        /// without counting an error, and a failure for one statement is logged and counted before
        /// moving to the next.
        /// </summary>
        private async Task RetryPendingEmailsAsync(
            RenlevexMonthlyPerformanceProcessResult result,
            CancellationToken ct)
        {
            var pendingStatements =
                await _repository
                    .GetStatementsPendingEmailAsync(ct)
                    .ConfigureAwait(false);

            foreach (var statement in pendingStatements)
            {
                ct.ThrowIfCancellationRequested();

                try
                {
                    var account =
                        await _repository.GetPerformanceAccountAsync(
                                statement.AccountId,
                                ct)
                            .ConfigureAwait(false);

                    if (account == null)
                        continue;

                    await TrySendStatementEmailsAsync(
                            account,
                            statement,
                            result,
                            ct)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (ct.IsCancellationRequested)
                {
                    // Only cancellation requested through this token stops the loop; other
                    // exceptions are contained per statement.
                    throw;
                }
                catch (Exception ex)
                {
                    result.Errors++;

                    Log(
                        $"Email retry failed. " +
                        $"Statement={statement.StatementId}",
                        ex);
                }
            }
        }

        /// <summary>
        /// Handles the customer email and the RENLEVEX email independently: either can fail without
        /// blocking the other, and each is skipped when its flag already says sent.
        /// </summary>
        private async Task TrySendStatementEmailsAsync(
            RenlevexPerformanceAccount account,
            RenlevexMonthlyPerformanceStatement statement,
            RenlevexMonthlyPerformanceProcessResult result,
            CancellationToken ct)
        {
            if (!statement.CustomerEmailSent)
            {
                // A flag is stored only after its send succeeds, so if sending works but marking
                // fails, the flag stays false and a later run sends that email again. The catch
                // below also takes OperationCanceledException, counting a cancelled send as an
                // error rather than rethrowing it.
                try
                {
                    await _emailService.SendCustomerStatementAsync(
                            account,
                            statement,
                            ct)
                        .ConfigureAwait(false);

                    await _repository.MarkCustomerEmailSentAsync(
                            statement.StatementId,
                            DateTime.UtcNow,
                            ct)
                        .ConfigureAwait(false);

                    // Updating the in-memory object too keeps it in line with the stored state for
                    // the rest of this call.
                    statement.CustomerEmailSent = true;
                    result.CustomerEmailsSent++;
                }
                catch (Exception ex)
                {
                    result.Errors++;

                    Log(
                        $"Customer statement email failed. " +
                        $"Statement={statement.StatementId}",
                        ex);
                }
            }

            if (!statement.RenlevexEmailSent)
            {
                try
                {
                    await _emailService.SendRenlevexStatementAsync(
                            account,
                            statement,
                            ct)
                        .ConfigureAwait(false);

                    await _repository.MarkRenlevexEmailSentAsync(
                            statement.StatementId,
                            DateTime.UtcNow,
                            ct)
                        .ConfigureAwait(false);

                    statement.RenlevexEmailSent = true;
                    result.RenlevexEmailsSent++;
                }
                catch (Exception ex)
                {
                    result.Errors++;

                    Log(
                        $"RENLEVEX statement email failed. " +
                        $"Statement={statement.StatementId}",
                        ex);
                }
            }
        }

        /// <summary>
        /// Keeps only year and month and sets midnight on the 1st, labelled UTC; the components are
        /// read as given, so a value of another Kind is relabelled, not converted.
        /// </summary>
        private static DateTime NormalizeMonth(
            DateTime dateTimeUtc)
        {
            return new DateTime(
                dateTimeUtc.Year,
                dateTimeUtc.Month,
                1,
                0,
                0,
                0,
                DateTimeKind.Utc);
        }

        /// <summary>
        /// Writes to the Error channel with the exception text appended when one is given,
        /// otherwise to Info; each line carries a UTC round-trip timestamp and the PERFORMANCE tag.
        /// </summary>
        private void Log(string message, Exception? ex = null)
        {
            if (ex != null)
            {
                _log.Emit(LogChannel.Error,
                    $"Service [{DateTime.UtcNow:O}] [PERFORMANCE] {message}{(ex == null ? string.Empty : $" {ex}")}");
                return;
            }
            _log.Emit(LogChannel.Info,
                $"Service [{DateTime.UtcNow:O}] [PERFORMANCE] {message}{(ex == null ? string.Empty : $" {ex}")}");
        }
    }
}
