/*
 * Turns an account and a monthly statement into plain-text email subjects and bodies. The customer
 * builder writes a greeting, an account block, balance, trading, high-water-mark and
 * trade-statistics sections, a sign-off and a risk notice. The internal builder lists the same
 * figures under customer and period headings, without a greeting or notice. Both rely on three
 * private formatters that use the invariant culture, so numbers and dates come out the same under
 * any machine locale. Neither builder changes its inputs or recomputes any figure; the statement's
 * values are printed as stored.
 */
using System;
using System.Globalization;
using System.Text;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.Performance
{
    /// <summary>
    /// Subject and body pair returned by both builders; the body is plain text whose lines end with
    /// Environment.NewLine via StringBuilder.AppendLine.
    /// </summary>
    public sealed class TPerformanceEmailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    /// <summary>
    /// Stateless: each call reads only its arguments and creates a new StringBuilder and message.
    /// </summary>
    public static class TPerformanceEmailTemplateHelper
    {
        public static TPerformanceEmailMessage mBuildCustomerStatementEmail(
            RenlevexPerformanceAccount account,
            RenlevexMonthlyPerformanceStatement statement)
        {
            if (account == null) throw new ArgumentNullException(nameof(account));
            if (statement == null) throw new ArgumentNullException(nameof(statement));

            // The invariant culture keeps the month name in English whatever the current culture
            // is.
            var monthLabel = statement.PeriodStartUtc.ToString(
                "MMMM yyyy",
                CultureInfo.InvariantCulture);

            // A blank or whitespace name falls back to the word "Customer", and only in the
            // greeting; the account block shows the ID, not the name.
            var customerName = string.IsNullOrWhiteSpace(account.CustomerName)
                ? "Customer"
                : account.CustomerName;

            var subject = $"[RENLEVEX PERFORMANCE] Monthly Statement - {monthLabel}";

            var sb = new StringBuilder();

            sb.AppendLine("RENLEVEX MONTHLY PERFORMANCE STATEMENT");
            sb.AppendLine();
            sb.AppendLine($"Dear {customerName},");
            sb.AppendLine();
            sb.AppendLine($"Your RENLEVEX monthly performance statement for {monthLabel} has been completed.");
            sb.AppendLine();

            sb.AppendLine("ACCOUNT");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Account ID: {account.AccountId}");
            sb.AppendLine($"Period: {FormatDate(statement.PeriodStartUtc)} to {FormatDate(statement.PeriodEndUtc)}");
            // The fee rate is read from the account when the email is built, not from the
            // statement, so it shows the current setting even if it changed after the statement's
            // figures were computed.
            sb.AppendLine($"Performance Fee Rate: {FormatPercent(account.PerformanceFeePercent)}");
            sb.AppendLine();

            sb.AppendLine("BALANCE SUMMARY");
            sb.AppendLine("----------------------------------------");
            // Labels are padded with spaces so that values line up in a fixed-width font; keep the
            // padding when adding lines.
            sb.AppendLine($"Opening Balance:          {FormatMoney(statement.OpeningBalance)}");
            sb.AppendLine($"Closing Balance:          {FormatMoney(statement.ClosingBalance)}");
            sb.AppendLine();

            sb.AppendLine("TRADING PERFORMANCE");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Realized P&L:             {FormatMoney(statement.RealizedProfitLoss)}");
            sb.AppendLine($"Funding P&L:              {FormatMoney(statement.FundingPnl)}");
            sb.AppendLine($"Gross P&L:                {FormatMoney(statement.GrossProfitLoss)}");
            sb.AppendLine();

            sb.AppendLine($"Entry Commission:         {FormatMoney(statement.EntryCommission)}");
            sb.AppendLine($"Exit Commission:          {FormatMoney(statement.ExitCommission)}");
            sb.AppendLine($"Total Trading Costs:      {FormatMoney(statement.TradingCosts)}");
            sb.AppendLine();

            sb.AppendLine($"Net P&L:                  {FormatMoney(statement.NetProfitLoss)}");
            sb.AppendLine();

            sb.AppendLine("HIGH WATER MARK / PERFORMANCE FEE");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Opening High Water Mark:  {FormatMoney(statement.OpeningHighWaterMark)}");
            sb.AppendLine($"Performance Fee Rate:     {FormatPercent(account.PerformanceFeePercent)}");
            sb.AppendLine($"Performance Fee:          {FormatMoney(statement.PerformanceFee)}");
            sb.AppendLine($"Net Customer Profit:      {FormatMoney(statement.NetCustomerProfit)}");
            sb.AppendLine($"Closing High Water Mark:  {FormatMoney(statement.ClosingHighWaterMark)}");
            sb.AppendLine();

            sb.AppendLine("TRADE STATISTICS");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Total Trades:             {statement.NumberOfTrades}");
            sb.AppendLine($"Winning Trades:           {statement.WinningTrades}");
            sb.AppendLine($"Losing Trades:            {statement.LosingTrades}");
            sb.AppendLine($"Breakeven Trades:         {statement.BreakevenTrades}");
            sb.AppendLine($"Win Rate:                 {FormatPercent(statement.WinRate)}");
            sb.AppendLine();

            sb.AppendLine("STATEMENT INFORMATION");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Statement ID: {statement.StatementId}");
            sb.AppendLine($"Status: {statement.StatementStatus}");
            sb.AppendLine($"Generated: {statement.GeneratedAtUtc:yyyy-MM-dd HH:mm:ss} UTC");
            sb.AppendLine();

            sb.AppendLine("Regards,");
            sb.AppendLine("BridaVio");
            sb.AppendLine();

            // Only the customer version carries this risk notice; the internal body ends after the
            // statement state block.
            sb.AppendLine("Important: Futures and leveraged trading involve substantial risk. Past performance does not guarantee future results.");

            return new TPerformanceEmailMessage
            {
                Subject = subject,
                Body = sb.ToString()
            };
        }

        public static TPerformanceEmailMessage mBuildRenlevexStatementEmail(
            RenlevexPerformanceAccount account,
            RenlevexMonthlyPerformanceStatement statement)
        {
            if (account == null) throw new ArgumentNullException(nameof(account));
            if (statement == null) throw new ArgumentNullException(nameof(statement));

            var monthLabel = statement.PeriodStartUtc.ToString(
                "MMMM yyyy",
                CultureInfo.InvariantCulture);

            // Uses the stored customer name without the "Customer" fallback, so a blank name
            // leaves nothing before the dash.
            var subject = $"[RENLEVEX PERFORMANCE CLOSED] {account.CustomerName} - {monthLabel}";

            var sb = new StringBuilder();

            sb.AppendLine("RENLEVEX MONTHLY PERFORMANCE STATEMENT CLOSED");
            sb.AppendLine();

            sb.AppendLine("CUSTOMER");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Name: {account.CustomerName}");
            // Shows the account's stored email, which may differ from the licensed user's address
            // that the email service actually uses.
            sb.AppendLine($"Email: {account.CustomerEmail}");
            sb.AppendLine($"Account ID: {account.AccountId}");
            sb.AppendLine($"Statement ID: {statement.StatementId}");
            sb.AppendLine();

            sb.AppendLine("PERIOD");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Month: {monthLabel}");
            sb.AppendLine($"From: {FormatDate(statement.PeriodStartUtc)}");
            sb.AppendLine($"To: {FormatDate(statement.PeriodEndUtc)}");
            sb.AppendLine();

            sb.AppendLine("FINANCIAL PERFORMANCE");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Opening Balance:          {FormatMoney(statement.OpeningBalance)}");
            sb.AppendLine($"Realized P&L:             {FormatMoney(statement.RealizedProfitLoss)}");
            sb.AppendLine($"Funding P&L:              {FormatMoney(statement.FundingPnl)}");
            sb.AppendLine($"Gross P&L:                {FormatMoney(statement.GrossProfitLoss)}");
            sb.AppendLine($"Entry Commission:         {FormatMoney(statement.EntryCommission)}");
            sb.AppendLine($"Exit Commission:          {FormatMoney(statement.ExitCommission)}");
            sb.AppendLine($"Trading Costs:            {FormatMoney(statement.TradingCosts)}");
            sb.AppendLine($"Net P&L:                  {FormatMoney(statement.NetProfitLoss)}");
            sb.AppendLine();

            sb.AppendLine("HIGH WATER MARK / FEE");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Opening HWM:              {FormatMoney(statement.OpeningHighWaterMark)}");
            sb.AppendLine($"Performance Fee Rate:     {FormatPercent(account.PerformanceFeePercent)}");
            sb.AppendLine($"Performance Fee:          {FormatMoney(statement.PerformanceFee)}");
            sb.AppendLine($"Net Customer Profit:      {FormatMoney(statement.NetCustomerProfit)}");
            sb.AppendLine($"Closing Balance:          {FormatMoney(statement.ClosingBalance)}");
            sb.AppendLine($"Closing HWM:              {FormatMoney(statement.ClosingHighWaterMark)}");
            sb.AppendLine();

            sb.AppendLine("TRADE STATISTICS");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Trades:                   {statement.NumberOfTrades}");
            sb.AppendLine($"Wins:                     {statement.WinningTrades}");
            sb.AppendLine($"Losses:                   {statement.LosingTrades}");
            sb.AppendLine($"Breakeven:                {statement.BreakevenTrades}");
            sb.AppendLine($"Win Rate:                 {FormatPercent(statement.WinRate)}");
            sb.AppendLine();

            sb.AppendLine("STATEMENT STATE");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Status: {statement.StatementStatus}");
            sb.AppendLine($"Generated: {statement.GeneratedAtUtc:yyyy-MM-dd HH:mm:ss} UTC");

            // Subject and body are returned separately; the email service adds its own sender tag
            // to both before sending this internal copy.
            return new TPerformanceEmailMessage
            {
                Subject = subject,
                Body = sb.ToString()
            };
        }

        /// <summary>
        /// Two decimals with thousands separators and a fixed USDT suffix: 1234.5 becomes "1,234.50
        /// USDT" and -12 becomes "-12.00 USDT".
        /// </summary>
        private static string FormatMoney(decimal value)
        {
            return value.ToString("#,##0.00", CultureInfo.InvariantCulture) + " USDT";
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped: 20 becomes "20%", 12.5 becomes "12.5%"
        /// and 66.6667 becomes "66.67%". The value is taken as already a percentage and is not
        /// multiplied by 100.
        /// </summary>
        private static string FormatPercent(decimal value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Date part only, in year-month-day order; any time of day is dropped.
        /// </summary>
        private static string FormatDate(DateTime value)
        {
            return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
