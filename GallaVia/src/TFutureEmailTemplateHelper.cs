/*
 * Builds the subject and body of each advisory e-mail as a TAdvisoryEmailMessage: a closed futures
 * trade, a realized profit-and-loss summary, and a new signal whose wording depends on whether
 * auto-execution was off, succeeded or failed. The builders share FormatLevel, which renders a
 * price level with its percent and USD impact and shows "-" for any missing part.
 * mBuildAdvisoryEmail calls mComputeHardStopLoss to get the hard stop row. It then wraps one
 * shared signal body in one of three framings. The builders keep no state between calls, and each
 * stamps the body with the current UTC time where it shows a timestamp.
 */
using GallaVia;
using BridaVio.Advisory;
using System;
using System.Collections.Generic;
using System.Linq;


public static class TFutureEmailTemplateHelper
{

    // Helper function to format decimals or return "-"
    private static string FormatDecimal(decimal? value, string format)
    {
        // A missing value prints as "-", the same placeholder FormatLevel uses for its parts.
        return value.HasValue ? value.Value.ToString(format) : "-";
    }

    // Format a target/stop level with its price, % and USD impact (BTC)
    private static string FormatLevel(string name, decimal? price, decimal? percent, decimal? usd)
    {
        // Each part falls back to "-" on its own, and "0.##" drops trailing zeros. For example,
        // price 51234.567, percent -1.5 and usd -75.25 give "SL: 51234.57 (-1.5%) | -75.25 USD",
        // and a price of 100.00 prints as "100".
        var priceText = price.HasValue ? price.Value.ToString("0.##") : "-";
        var pctText = percent.HasValue ? percent.Value.ToString("0.##") + "%" : "-";
        var usdText = usd.HasValue ? usd.Value.ToString("0.##") + " USD" : "-";
        return $"{name}: {priceText} ({pctText}) | {usdText}";
    }





    /// <summary>
    /// Builds the message sent when a futures position is closed. It lists the exit price, the exit
    /// reason, whether the TP and SL orders were cancelled, the entry, the quantity, the TP1 and SL
    /// levels, the realized and unrealized PnL and the margin. No timeframe or score is attached.
    /// </summary>
    public static TAdvisoryEmailMessage mBuildFutureCloseEmail(
        string symbol,

            // close options
            decimal exitPrice,
               string side,

                    decimal qty,
                    string exitreason,
                    decimal entry, decimal tp1, decimal sl, decimal RNPL, decimal UNPL, decimal margin,
                    bool tpCanceled, bool slCanceled
    )
    {
        // The cancellation flags print as "yes" or "No" exactly as written.
        var tpcanceled1 = tpCanceled ? "yes" : "No";
        var slcanceled1 = slCanceled ? "yes" : "No";

        // The placeholders follow the argument order below. Every level is passed with 0 percent
        // and 0 USD, so a line reads, for example, "Exit Price: 50123.4 (0%) | 0 USD". The
        // quantity keeps up to eight decimals through "0.########".
        var body = string.Format(
            "Future Trade:\r\n" +
            "            - Symbol: {0}\r\n" +
            "            - Side: {1}\r\n" +
            "            - {2}\r\n" +
            "            - Exit Reason {3}\r\n" +
              "            - Tp Order Canceled : {4}\r\n" +
             "            - Sl Order Canceled : {5}\r\n" +
            "            Trade Setup:\r\n" +
            "            - Entry: {6:0.##}\r\n" +
            "            - Qty (derived): {7:0.########}\r\n" +
            "            \r\n" +
            "            Targets:\r\n" +
            "            - {8}\r\n" +
            "\r\n" +
            "            - {9}\r\n" +
            "            \r\n" +
            "            - {10}\r\n" +
            "            - {11}\r\n" +
            "            - {12}\r\n" +
            "\r\n" +
            "            Timestamp: {13:yyyy-MM-dd HH:mm:ss} UTC",

            symbol,
            side,
            FormatLevel("Exit Price", exitPrice, 0, 0),
            exitreason,
            tpcanceled1,
            slcanceled1,
            entry,
            qty,
            FormatLevel("TP1", tp1, 0, 0),
            FormatLevel("SL", sl, 0, 0),
            FormatLevel("Realized NPL", RNPL, 0, 0),
            FormatLevel("UnRealized NPL", UNPL, 0, 0),
            FormatLevel("Margin Used", margin, 0, 0),
            DateTime.UtcNow
        );

        // A closed trade is reported with Kind AutoExecSuccess. For example, symbol BTCUSDT, side
        // LONG and reason TP give the subject "[Future Trade Results] BTCUSDT LONG-TP".
        return new TAdvisoryEmailMessage
        {
            Kind = TAdvisoryEmailKind.AutoExecSuccess,
            Symbol = symbol,
            Timeframe = null,
            Side = side,
            Score = 0,
            Subject = $"[Future Trade Results] {symbol} {side}-{exitreason}",
            Body =
                $"Future Trade Results : {exitreason}ℹ️\r\n\r\n" +
                "                    A future Trade was closed in the platform.\r\n" +
                "                    \r\n" +
                $"                    {body}\r\n\r\n" +
                "                    Action:\r\n" +
                "                    - Review and confirm transaction outcome is as expected.\r\n" +
                "\r\n" +
                "                    Warning:    Automated trading involves risk. Futures and leveraged products may result in losses. \r\n" +
                "                                This message is informational only and not investment advice."

        };
    }



    // new Pnl Report with Realized Pnl only
    public static TAdvisoryEmailMessage BuildFuturesPnlEmail(
        string symbol,
        string tf,
        string side,               // LONG / SHORT
        decimal score,             // normalized score (0–100)
        DateTime fromUtc,
        DateTime toUtc,
        GallaVia.TFuturesPnlResult result )

    {
        // Only zero and positive values get an explicit "+", because negative numbers already
        // carry "-" from formatting. So 12.5 shows as "+12.50" and -3 shows as "-3.00".
        string Sign(decimal v) => v >= 0 ? "+" : "";

        // A null result and a result without a Summary are handled the same way.
        var s = result?.Summary;
        if (s == null)
        {
            // When there is no summary, a one-line body is returned under the same kind and
            // subject, without the net figure.
            return new TAdvisoryEmailMessage
            {
                Kind = TAdvisoryEmailKind.PnlReport,
                Symbol = symbol,
                Timeframe = tf,
                Side = side,
                Score = score,
                Subject = $"[PNL SUMMARY] {symbol} {tf}",
                Body = "PnL summary is not available."
            };
        }

        // The period is printed to the minute, and every amount uses two decimals. The day counts
        // and the win rate are printed as the summary gives them, with no recomputation here.
        var body =
            $"PNL SUMMARY (USDT-M FUTURES) 📊\r\n                \r\n" +
            $"                Symbol:        {symbol}\r\n" +
            $"                Period:        {fromUtc:yyyy-MM-dd HH:mm} UTC → {toUtc:yyyy-MM-dd HH:mm} UTC\r\n                [#advisor]\r\n" +
            "                ----------------------------------------\r\n" +
            "                PROFIT & LOSS\r\n" +
            "                ----------------------------------------\r\n" +
            $"                Total Profit   : {s.TotalProfit:0.00} USDT\r\n" +
            $"                Total Loss     : {s.TotalLoss:0.00} USDT\r\n" +
            $"                Net PnL        : {Sign(s.NetProfit)}{s.NetProfit:0.00} USDT\r\n\r\n" +
            "                ----------------------------------------\r\n" +
            "                PERFORMANCE\r\n" +
            "                ----------------------------------------\r\n" +
            $"                Trading Volume : {s.TradingVolume:0.00} USDT\r\n" +
            $"                Win Rate       : {s.WinRatePct:0.00} %\r\n" +
            $"                Winning Days   : {s.WinningDays}\r\n" +
            $"                Losing Days    : {s.LosingDays}\r\n" +
            $"                Breakeven Days : {s.BreakevenDays}\r\n\r\n" +
            "                ----------------------------------------\r\n" +
            "                TRADE STATS\r\n" +
            "                ----------------------------------------\r\n" +
            $"                Avg Profit     : {s.AvgProfit:0.00} USDT\r\n" +
            $"                Avg Loss       : {s.AvgLoss:0.00} USDT\r\n" +
            $"                P/L Ratio      : {s.ProfitLossRatio:0.00}\r\n\r\n" +
            "                ----------------------------------------\r\n" +
            "                NOTES\r\n" +
            "                ----------------------------------------\r\n" +
            "                • Data source: Binance USDT-M Futures (REALIZED_PNL)\r\n" +
            "                • Unrealized positions are excluded\r\n" +
            "                • Fees and funding are excluded unless explicitly stated\r\n" +
        "                \r\n" +
        "                ! This report contains aggregated performance data generated by the RENLEVEX Crypto application.\r\n" +
        "                  It is shared for licensing verification and support purposes only.\r\n" +
        "                  No exchange credentials or account control is transmitted\r\n" +
        "\r\n" +
        "                Warning:    Automated trading involves risk. Futures and leveraged products may result in losses.\r\n" +
        "                            This message is informational only and not investment advice.";

        // The subject repeats the signed net profit. For example, net -42.1 gives "[PNL SUMMARY]
        // BTCUSDT 15m | Net -42.10 USDT".
        return new TAdvisoryEmailMessage
        {
            Kind = TAdvisoryEmailKind.PnlReport,
            Symbol = symbol,
            Timeframe = tf,
            Side = side,
            Score = score,
            Subject = $"[PNL SUMMARY] {symbol} {tf} | Net {Sign(s.NetProfit)}{s.NetProfit:0.00} USDT",
            Body = body
        };

    }






    /// <summary>
    /// Holds the hard stop price, its percent move from entry and its USD impact. All three stay
    /// null when the inputs do not allow a calculation, and FormatLevel then prints "-".
    /// </summary>
    public class THardStopLoss
    {            // Hard SL reference
        public decimal? HardSl;
        public decimal? HardSlPct ;
        public decimal? HardSlAmount ;
    }
    /// <summary>
    /// Computes the Hard Stop Loss reference price, loss percentage, and USD impact.
    /// </summary>
    public static THardStopLoss mComputeHardStopLoss(decimal entry, string side, BridaVio.Advisory.TAdvisoryResult res)
    {
        // These nulls are returned unchanged unless all three inputs in the check below are
        // positive.
        decimal? hardsl = null;
        decimal? hardslpct = null;
        decimal? hardslAmount = null;

        // A zero or negative hard stop, entry or position size means there is nothing to compute.
        if (res.HardStopLoss > 0 && entry > 0 && res.BTCToTrade > 0)
        {
            hardsl = res.HardStopLoss;
            // The side is compared without regard to case; any side other than "LONG" takes the
            // SHORT branch.
            if (string.Equals(side, "LONG", StringComparison.OrdinalIgnoreCase))
            {
                // LONG loss: SL is below entry
                hardslpct = (res.HardStopLoss - entry) / entry * 100m;
                // With entry 50000, hard stop 49000 and BTCToTrade 0.1, this gives -2% and -100
                // USD, so a loss comes out negative.
                hardslAmount = (res.HardStopLoss - entry) * res.BTCToTrade;
            }
            else
            {
                // SHORT loss: SL is above entry
                hardslpct = (entry - res.HardStopLoss) / entry * 100m;
                // With entry 50000, hard stop 51000 and BTCToTrade 0.1, this gives
                // (50000-51000)/50000*100 = -2% and -100 USD, the same sign convention as LONG.
                hardslAmount = (entry - res.HardStopLoss) * res.BTCToTrade;
            }
        }

        // The returned fields feed the "Hard SL" line of the signal e-mail.
        return new THardStopLoss
        {
            HardSl = hardsl,
            HardSlPct = hardslpct,
            HardSlAmount = hardslAmount
        };
    }



    /// <summary>
    /// Builds the e-mail for a new advisory signal, or returns null when no e-mail should be sent.
    /// The order of checks chooses the variant: auto-execute off gives SignalOnly, a successful
    /// execResult gives AutoExecSuccess, and anything else gives AutoExecFailed.
    /// </summary>
    public static TAdvisoryEmailMessage mBuildAdvisoryEmail(
        string symbol,
        string tf,
        decimal original,  // margin allocated
        decimal leverage,  // leverage

                decimal btcUsd, // used to compute the BTC to trade in USD
                decimal btcPercent, // percentage must be between 1-100

                decimal confthreshold, // Confidence threshold

        TAdvisoryResult res,
        bool autoExecuteEnabled,
        string vVersion,
        TFuturesExecResult execResult = null)
    {
        // A null result yields no message, and callers must handle the null return.
        if (res == null) return null;

        // A null Recommendation becomes "NO TRADE", which returns null just below. The comparison
        // is exact and case-sensitive.
        var side = res.Recommendation ?? "NO TRADE";
        // The confidence is shown with one decimal through "0.#", in the subject and the body.
        var score = (decimal)res.Confidence;          // normalized 0–100
        var gatePass = res.GatePass ? "Yes" : "No";
        var gateReason = res.GateReason;

        // No trade -> no email in your “no spam” policy
        if (side == "NO TRADE") return null;

        // derived (not from engine)
        var entry = res.Entry;

        // The levels are cast to nullable decimals so they match FormatLevel's parameters.
        var tp1 = (decimal?)res.TakeProfit1;
        var tp2 = (decimal?)res.TakeProfit2;
        var sl = (decimal?)res.StopLoss;

        var tp1Pct = (decimal?)res.TP1Pct;
        var tp2Pct = (decimal?)res.TP2Pct;
        var slPct = (decimal?)res.SLPct;

        var tp1Amount = (decimal?)res.TakeProfit1Amount;
        var tp2Amount = (decimal?)res.TakeProfit2Amount;
        var slAmount = (decimal?)res.StopLossAmount;

        // BTC to trade is allocation/timeframe input under your rule (engine provides)
        var btcToTrade = res.BTCToTrade;

        // derived notional + margin (not from engine)
        var targetPositionValResult = original;
        // Entry must be nonzero, or this decimal division throws DivideByZeroException. For
        // example, an allocation of 1000 at entry 50000 gives 0.02.
        var derivedQty = targetPositionValResult / entry;
        var baseQty = res.BaseQty;
        var BaseTakeProfit1 = res.BaseTakeProfit1;
        var BaseTakeProfit1Amount = res.BaseTakeProfit1Amount;
        var BaseTp1Pct = (decimal?)res.BaseTP1Pct;

        // Hard SL reference
        var hardstoploss = mComputeHardStopLoss(entry, side, res);

        // The bullets are joined by separator, so ["trend up","RSI ok"] becomes "trend up\r\n• RSI
        // ok". A null list becomes an empty string.
        var rationaleJoined = string.Join("\r\n• ",
            res.Rationale ?? new List<string>());

        // The first bullet is added only when there is text, so an empty rationale leaves out the
        // whole Rationale section below.
        if (!string.IsNullOrWhiteSpace(rationaleJoined))
            rationaleJoined = "• " + rationaleJoined;

        // This body is shared unchanged by all three variants returned below; only the heading,
        // the action text and the order details differ.
        var body =
            $"Signal:\r\n" +
            $"            - Symbol: {symbol}\r\n" +
            $"            - Timeframe: {tf}\r\n" +
            $"            - Side: {side}\r\n" +
            $"            - Score: {score:0.#}\r\n" +
            $"            - Gate Pass:{gatePass}\r\n" +
            $"            - Gate Reason:{gateReason}\r\n" +
            $"            - Version    :{vVersion}\r\n" +
            $"            Trade Setup:\r\n" +
            $"            - Entry: {entry:0.##}\r\n" +
            $"            - Qty (derived): {btcToTrade:0.########}\r\n" +
            $"            - Qty (original): {derivedQty:0.########}\r\n" +
            $"            - Base Qty : {baseQty:0.########}\r\n" +
            $"            - Leverage: {leverage:0.##}x\r\n" +
            $"            - Allocation Original:{original:0.##} USD\r\n" +
            $"            - Allocation with Leverage: {btcUsd:0.##} USD ({btcPercent:0.##}%)\r\n" +
            $"            - Risk Reward Ratio :{res.RiskRewardRatio:F2}\r\n" +
            $"            - Expected Value    :{res.ExpectedValue:F2}\r\n" +
            $"            - Risk Reward Ratio(NET) :{res.RiskRewardRatioNet:F2}\r\n" +
            $"            - Expected Value   (NET) :{res.ExpectedValueNet:F2}\r\n" +
            $"\r\n" +
            $"            Targets:\r\n" +
            $"            - {FormatLevel("Base TP1", BaseTakeProfit1, BaseTp1Pct, BaseTakeProfit1Amount)}\r\n" +
            $"            - {FormatLevel("TP1", tp1, tp1Pct, tp1Amount)}\r\n" +
            $"            - {FormatLevel("TP2", tp2, tp2Pct, tp2Amount)}\r\n" +
            $"            - {FormatLevel("Strategy SL", sl, slPct, slAmount)}\r\n" +
            $"            - {FormatLevel("Hard SL", hardstoploss.HardSl, hardstoploss.HardSlPct, hardstoploss.HardSlAmount)}\r\n" +
            $"\r\n" +
            $"            {(string.IsNullOrWhiteSpace(rationaleJoined) ? "" : $"Rationale:\r\n{rationaleJoined}\r\n")}\r\n" +
            $"            Timestamp: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC";


        // With auto-execute off, the signal is reported as information only, whatever execResult
        // holds.
        if (!autoExecuteEnabled)
        {
            return new TAdvisoryEmailMessage
            {
                Kind = TAdvisoryEmailKind.SignalOnly,
                Symbol = symbol,
                Timeframe = tf,
                Side = side,
                Score = score,
                Subject = $"[SIGNAL] {symbol} {tf} {side} | Score {score:0.#}",
                Body =
                    "AUTO EXECUTION: DISABLED ℹ️\r\n\r\n" +
                    "                    A futures advisory signal was generated.\r\n" +
                    "                    No position was opened automatically.\r\n" +
                    "\r\n" +
                    $"                    {body}\r\n\r\n" +
                    "                    Action:\r\n" +
                    "                    - Review and execute manually, or enable Auto-Execute.\r\n" +
                    "                    \r\n" +
                    "                    Warning:    Automated trading involves risk. Futures and leveraged products may result in losses. \r\n" +
                    "                                This message is informational only and not investment advice."
            };
        }

        // Auto-execute enabled
        if (execResult != null && execResult.Success)
        {
            // Reached only when auto-execute is on and execResult reports Success. A missing
            // OrderId prints "-", and a missing PositionSide falls back to the signal's side.
            return new TAdvisoryEmailMessage
            {
                Kind = TAdvisoryEmailKind.AutoExecSuccess,
                Symbol = symbol,
                Timeframe = tf,
                Side = side,
                Score = score,
                Subject = $"[AUTO EXECUTED] {symbol} {tf} {side} | Score {score:0.#}",
                Body =
                    "AUTO EXECUTION: SUCCESS ✅\r\n\r\n" +
                    "                    The futures position was opened automatically.\r\n\r\n" +
                    $"                    {body}\r\n\r\n" +
                    "                    Order Info:\r\n" +
                    $"                    - OrderId: {(execResult.OrderId ?? "-")}\r\n" +
                    $"                    - PositionSide: {(execResult.PositionSide ?? side)}\r\n" +
                    $"                    - Mode: Auto-Execute\r\n\r\n" +
                    $"                     Warning:    Automated trading involves risk.Futures and leveraged products may result in losses.\r\n" +
                    $"                                This message is informational only and not investment advice."

            };
        }



        // Auto-execute enabled but failed (or not executed due to gate rejection/error)
        var failReason = execResult == null ? "REJECTED" : "FAILED";
        // Covers auto-execute being on with either no execResult (shown as "REJECTED") or an
        // unsuccessful one (shown as "FAILED"). The failure line uses execResult.Message, or
        // "Unknown error" when that is null.
        return new TAdvisoryEmailMessage
        {
            Kind = TAdvisoryEmailKind.AutoExecFailed,
            Symbol = symbol,
            Timeframe = tf,
            Side = side,
            Score = score,
            Subject = $"[AUTO EXEC FAILED] {symbol} {tf} {side} | Score {score:0.#}",
            Body =
                $"AUTO EXECUTION: {failReason} ❌\r\n\r\n" +
                "                    A valid advisory signal was generated,\r\n" +
                "                    but the position could not be opened automatically.\r\n" +
                "\r\n" +
                $"                    {body}\r\n\r\n" +
                "                    Failure Reason:\r\n" +
                $"                    - {(execResult?.Message ?? "Unknown error")}\r\n" +
                "\r\n" +
                "                    Action:\r\n" +
                "                    - No position was opened.\r\n" +
                "                    - Check balance, min notional, leverage limits, API permissions, or exchange connectivity.\r\n" +
                "\r\n" +
                "                    Warning:    Automated trading involves risk. Futures and leveraged products may result in losses. \r\n" +
                "                                This message is informational only and not investment advice."
        };
    }

}
