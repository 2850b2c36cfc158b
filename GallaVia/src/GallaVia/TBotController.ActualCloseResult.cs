/*
 * Starting from a tracked position record, the method fetches every fill for the symbol between
 * two minutes before the open and either five minutes after the recorded close or one minute past
 * now. It narrows that list to opening fills and to closing candidates on the opposite side, then
 * greedily picks closing fills until their quantity equals the tracked quantity. Only if the
 * quantity and timing checks pass does it fill in the result and set Success, after adding entry
 * and exit fees and the funding from mGetFundingPnlForPositionAsync. Any early exit returns the
 * result object as first built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Binance.Net.Enums;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Spot;
using CryptoExchange.Net;
using CryptoExchange.Net.Objects;
using BridaVioNetLibrary;
using MeldaNo.Logger;
using Microsoft.ML.Runtime;

namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// Returns a result whose Success is set to true only on the final path; every rejection
        /// returns the object as constructed here. When tracked.CloseTimeUtc has a value the method
        /// works in historical mode, otherwise in live mode.
        /// </summary>
        private async Task<TBinanceClosedPositionResult> mGetActualClosedPositionResultAsync(
            TFuturesPositionRecord tracked,
            CancellationToken ct = default)
        {
            // This one instance is what every early return hands back, so callers must check
            // Success rather than the numeric fields.
            var result = new TBinanceClosedPositionResult();

            // A null record or blank symbol is returned before the try block, so it is never
            // logged.
            if ( tracked == null || string.IsNullOrWhiteSpace( tracked.Symbol ) )
            {
                return result;
            }

            try
            {
                DateTime openTimeUtc = tracked.OpenTimeUtc;

                // DateTime values of Unspecified or Local kind are converted as local time, so
                // every later comparison runs in UTC against the fill timestamps.
                if ( openTimeUtc.Kind != DateTimeKind.Utc )
                {
                    openTimeUtc = openTimeUtc.ToUniversalTime();
                }

                DateTime? expectedCloseTimeUtc = tracked.CloseTimeUtc;

                if ( expectedCloseTimeUtc.HasValue &&
                     expectedCloseTimeUtc.Value.Kind != DateTimeKind.Utc )
                {
                    expectedCloseTimeUtc = expectedCloseTimeUtc.Value.ToUniversalTime();
                }

                // The two-minute lead lets entry fills stamped slightly before the recorded open
                // time still fall inside the fetched range.
                DateTime fromUtc = openTimeUtc.AddMinutes( -2 );

                // In historical mode the window ends five minutes after the recorded close. In
                // live mode it ends one minute past the current time.
                DateTime toUtc =
                    expectedCloseTimeUtc.HasValue
                        ? expectedCloseTimeUtc.Value.AddMinutes( 5 )
                        : DateTime.UtcNow.AddMinutes( 1 );

                // For example, an open at 10:00 with a recorded close at 09:50 gives From 09:58
                // and To 09:55, so the search is abandoned.
                if ( toUtc <= fromUtc )
                {
                    TLogger.mLog(
                        "[Futures Closure] Invalid recovery window. " +
                        "PositionId=" + tracked.Id + ", " +
                        "Symbol=" + tracked.Symbol + ", " +
                        "From=" + fromUtc.ToString( "o" ) + ", " +
                        "To=" + toUtc.ToString( "o" ) + "." );

                    return result;
                }

                List<BinanceFuturesUsdtTrade> fills =
                    await mGetUserTradesChunkedAsync(
                        tracked.Symbol,
                        fromUtc,
                        toUtc,
                        ct );

                // An empty history is returned silently, without a log line.
                if ( fills == null ||
                     fills.Count == 0 )
                {
                    return result;
                }

                // A LONG position is entered by buying and exited by selling; any other side value
                // is treated as short.
                OrderSide entrySide =
                    tracked.Side == TFuturesSide.Long
                        ? OrderSide.Buy
                        : OrderSide.Sell;

                OrderSide exitSide =
                    tracked.Side == TFuturesSide.Long
                        ? OrderSide.Sell
                        : OrderSide.Buy;

                List<BinanceFuturesUsdtTrade> entryFills;

                if ( tracked.OpenOrderId.HasValue )
                {
                    // With a known opening order id, only fills of that exact order and side count
                    // as the entry, however long the window is.
                    entryFills =
                        fills
                            .Where( t =>
                                t != null &&
                                t.Side == entrySide &&
                                t.OrderId == tracked.OpenOrderId.Value )
                            .OrderBy( t => t.Timestamp )
                            .ToList();

                    // If the recorded order is absent from the fetched fills, the method gives up
                    // and does not fall back to matching by time.
                    if ( entryFills.Count == 0 )
                    {
                        TLogger.mLog(
                            "[Futures Closure] Exact opening order not found. " +
                            "PositionId=" + tracked.Id + ", " +
                            "Symbol=" + tracked.Symbol + ", " +
                            "OpenOrderId=" + tracked.OpenOrderId.Value + "." );

                        return result;
                    }
                }
                else
                {
                    DateTime entryFallbackEnd = openTimeUtc.AddMinutes( 5 );

                    // Without an order id, every entry-side fill from two minutes before to five
                    // minutes after the open is taken as the entry. Unrelated fills in that span
                    // are therefore counted too.
                    entryFills =
                        fills
                            .Where( t =>
                                t != null &&
                                t.Side == entrySide &&
                                t.Timestamp >= fromUtc &&
                                t.Timestamp <= entryFallbackEnd )
                            .OrderBy( t => t.Timestamp )
                            .ToList();

                    if ( entryFills.Count == 0 )
                    {
                        TLogger.mLog(
                            "[Futures Closure] Unable to identify legacy entry. " +
                            "PositionId=" + tracked.Id + ", " +
                            "Symbol=" + tracked.Symbol + ", " +
                            "Open=" + openTimeUtc.ToString( "o" ) + "." );

                        return result;
                    }
                }

                // The sign of the tracked quantity is dropped, so short positions stored as
                // negative amounts still compare against absolute fill quantities.
                decimal quantityNeeded = Math.Abs( tracked.Quantity );

                if ( quantityNeeded <= 0 )
                {
                    TLogger.mLog(
                        "[Futures Closure] Invalid tracked quantity. " +
                        "PositionId=" + tracked.Id + ", " +
                        "Symbol=" + tracked.Symbol + ", " +
                        "Qty=" + tracked.Quantity.ToString( "F8" ) + "." );

                    return result;
                }

                List<BinanceFuturesUsdtTrade> closingCandidates;

                if ( expectedCloseTimeUtc.HasValue )
                {
                    DateTime closeWindowStart = expectedCloseTimeUtc.Value.AddMinutes( -5 );
                    DateTime closeWindowEnd = expectedCloseTimeUtc.Value.AddMinutes( 5 );

                    // Historical mode takes exit-side fills within five minutes either side of the
                    // recorded close, oldest first.
                    closingCandidates =
                        fills
                            .Where( t =>
                                t != null &&
                                t.Side == exitSide &&
                                t.RealizedPnl != 0m &&
                                t.Timestamp >= closeWindowStart &&
                                t.Timestamp <= closeWindowEnd )
                            .OrderBy( t => t.Timestamp )
                            .ToList();
                }
                else
                {
                    // Live mode searches from the open to the window end, newest first, so the
                    // greedy pass below prefers the most recent exits.
                    closingCandidates =
                        fills
                            .Where( t =>
                                t != null &&
                                t.Side == exitSide &&
                                t.RealizedPnl != 0m &&
                                t.Timestamp >= openTimeUtc &&
                                t.Timestamp <= toUtc )
                            .OrderByDescending( t => t.Timestamp )
                            .ToList();
                }

                if ( closingCandidates.Count == 0 )
                {
                    TLogger.mLog(
                        "[Futures Closure] No matching closing fills found. " +
                        "PositionId=" + tracked.Id + ", " +
                        "Symbol=" + tracked.Symbol + ", " +
                        "OpenOrderId=" +
                        ( tracked.OpenOrderId.HasValue
                            ? tracked.OpenOrderId.Value.ToString()
                            : "NULL" ) + ", " +
                        "ExpectedClose=" +
                        ( expectedCloseTimeUtc.HasValue
                            ? expectedCloseTimeUtc.Value.ToString( "o" )
                            : "LIVE" ) + "." );

                    return result;
                }

                // Quantities match within one hundred-millionth of a unit, which absorbs rounding
                // in the decimal sums.
                decimal toleranceQty = 0.00000001m;
                decimal selectedQty = 0m;
                var closingFills = new List<BinanceFuturesUsdtTrade>();

                if ( expectedCloseTimeUtc.HasValue )
                {
                    foreach ( BinanceFuturesUsdtTrade fill in
                        closingCandidates.OrderBy( t => t.Timestamp ) )
                    {
                        // Selection stops as soon as the needed quantity is reached within
                        // tolerance.
                        if ( selectedQty >= quantityNeeded - toleranceQty )
                        {
                            break;
                        }

                        decimal fillQty = Math.Abs( fill.Quantity );

                        if ( fillQty <= 0 )
                        {
                            continue;
                        }

                        // A fill that would overshoot is skipped instead of ending the loop, so a
                        // smaller later fill can still complete the amount. For example, needing
                        // 1.0 from fills of 0.6, 0.5 and 0.4 takes 0.6, skips 0.5 and takes 0.4.
                        if ( selectedQty + fillQty > quantityNeeded + toleranceQty )
                        {
                            continue;
                        }

                        closingFills.Add( fill );
                        selectedQty += fillQty;
                    }
                }
                else
                {
                    // The same greedy rule runs over the newest-first order from live mode.
                    foreach ( BinanceFuturesUsdtTrade fill in closingCandidates )
                    {
                        if ( selectedQty >= quantityNeeded - toleranceQty )
                        {
                            break;
                        }

                        decimal fillQty = Math.Abs( fill.Quantity );

                        if ( fillQty <= 0 )
                        {
                            continue;
                        }

                        if ( selectedQty + fillQty > quantityNeeded + toleranceQty )
                        {
                            continue;
                        }

                        closingFills.Add( fill );
                        selectedQty += fillQty;
                    }
                }

                // Re-sorting restores time order for live-mode selections. It does not change
                // which fills were chosen.
                closingFills =
                    closingFills
                        .OrderBy( t => t.Timestamp )
                        .ToList();

                if ( closingFills.Count == 0 )
                {
                    return result;
                }

                decimal recoveredCloseQty =
                    closingFills.Sum( t => Math.Abs( t.Quantity ) );

                // A selection that falls short, because no combination was found by the greedy
                // pass, is rejected with the candidate and selected counts logged.
                if ( Math.Abs( recoveredCloseQty - quantityNeeded ) > toleranceQty )
                {
                    TLogger.mLog(
                        "[Futures Closure] REJECTED: Closing quantity mismatch. " +
                        "PositionId=" + tracked.Id + ", " +
                        "Symbol=" + tracked.Symbol + ", " +
                        "OpenOrderId=" +
                        ( tracked.OpenOrderId.HasValue
                            ? tracked.OpenOrderId.Value.ToString()
                            : "NULL" ) +
                        ", ExpectedQty=" + quantityNeeded.ToString( "F8" ) +
                        ", RecoveredQty=" + recoveredCloseQty.ToString( "F8" ) +
                        ", Candidates=" + closingCandidates.Count +
                        ", Selected=" + closingFills.Count + "." );

                    return result;
                }

                decimal totalClosingQty =
                    closingFills.Sum( t => Math.Abs( t.Quantity ) );

                if ( totalClosingQty <= 0 )
                {
                    return result;
                }

                // The exit price is weighted by quantity: 0.6 at 100 and 0.4 at 110 give (60 + 44)
                // / 1.0 = 104.
                decimal weightedExitPrice =
                    closingFills.Sum( t => t.Price * Math.Abs( t.Quantity ) ) / totalClosingQty;

                if ( weightedExitPrice <= 0 )
                {
                    return result;
                }

                // Realized profit is the exchange-reported value summed over the chosen fills, not
                // recomputed from the entry and exit prices.
                decimal realizedPnl =
                    closingFills.Sum( t => t.RealizedPnl );

                // The close time is the timestamp of the last chosen fill, which also bounds the
                // funding query below.
                DateTime closeTimeUtc =
                    closingFills.Max( t => t.Timestamp );

                if ( closeTimeUtc.Kind != DateTimeKind.Utc )
                {
                    closeTimeUtc = closeTimeUtc.ToUniversalTime();
                }

                // In historical mode, a close more than 300 seconds from the recorded close time
                // is rejected.
                if ( expectedCloseTimeUtc.HasValue )
                {
                    double closeDiffSeconds =
                        Math.Abs( ( closeTimeUtc - expectedCloseTimeUtc.Value ).TotalSeconds );

                    double maxCloseDiffSeconds =
                        TimeSpan.FromMinutes( 5 ).TotalSeconds;

                    if ( closeDiffSeconds > maxCloseDiffSeconds )
                    {
                        TLogger.mLog(
                            "[Futures Closure] REJECTED: Historical close outside expected window. " +
                            "PositionId=" + tracked.Id + ", " +
                            "Symbol=" + tracked.Symbol + ", " +
                            "LocalClose=" + expectedCloseTimeUtc.Value.ToString( "o" ) + ", " +
                            "BinanceClose=" + closeTimeUtc.ToString( "o" ) + ", " +
                            "DifferenceSeconds=" + closeDiffSeconds.ToString( "F0" ) + "." );

                        return result;
                    }
                }

                // Fees are summed as absolute values, so a negative fee amount on a fill counts as
                // a cost here.
                decimal entryCommission =
                    entryFills.Sum( t => Math.Abs( t.Fee ) );

                decimal exitCommission =
                    closingFills.Sum( t => Math.Abs( t.Fee ) );

                // Funding is requested from the possibly adjusted open time to the recovered close
                // time, with the same cancellation token.
                decimal fundingPnl =
                    await this.mGetFundingPnlForPositionAsync(
                        tracked.Symbol,
                        openTimeUtc,
                        closeTimeUtc,
                        ct );

                // The fee sums above add amounts without regard to their asset, so any zero-fee
                // fills are ignored here and a mix of assets is logged as a warning. The result is
                // still returned.
                List<string> commissionAssets =
                    entryFills
                        .Concat( closingFills )
                        .Where( t =>
                            t != null &&
                            t.Fee != 0m &&
                            !string.IsNullOrWhiteSpace( t.FeeAsset ) )
                        .Select( t => t.FeeAsset )
                        .Distinct( StringComparer.OrdinalIgnoreCase )
                        .ToList();

                if ( commissionAssets.Count > 1 )
                {
                    TLogger.mLog(
                        "[Futures Closure] WARNING: Multiple commission assets found. " +
                        "PositionId=" + tracked.Id + ", " +
                        "Symbol=" + tracked.Symbol + ", " +
                        "Assets=" + string.Join( ",", commissionAssets ) + "." );
                }

                // Success is set only here, after every check has passed; FillCount counts closing
                // fills only.
                result.Success = true;
                result.ExitPrice = weightedExitPrice;
                result.RealizedPnl = realizedPnl;
                result.EntryCommission = entryCommission;
                result.ExitCommission = exitCommission;
                result.FundingPnl = fundingPnl;
                result.FillCount = closingFills.Count;
                result.CloseTimeUtc = closeTimeUtc;

                // The log records the mode, the window, the figures and the fill counts so a
                // recovery can be compared with the local record.
                TLogger.mLog(
                    "[Futures Closure] Actual Binance close result. " +
                    "Mode=" +
                    ( expectedCloseTimeUtc.HasValue
                        ? "HISTORICAL"
                        : "LIVE" ) + ", " +
                    "PositionId=" + tracked.Id + ", " +
                    "OpenOrderId=" +
                    ( tracked.OpenOrderId.HasValue
                        ? tracked.OpenOrderId.Value.ToString()
                        : "NULL" ) + ", " +
                    "Symbol=" + tracked.Symbol + ", " +
                    "From=" + fromUtc.ToString( "o" ) + ", " +
                    "To=" + toUtc.ToString( "o" ) + ", " +
                    "Exit=" + weightedExitPrice.ToString( "F2" ) + ", " +
                    "RealizedPnl=" + realizedPnl.ToString( "F4" ) + ", " +
                    "EntryCommission=" + entryCommission.ToString( "F8" ) + ", " +
                    "ExitCommission=" + exitCommission.ToString( "F8" ) + ", " +
                    "FundingPnl=" + fundingPnl.ToString( "F8" ) + ", " +
                    "CloseTimeUtc=" + closeTimeUtc.ToString( "o" ) + ", " +
                    "ExpectedQty=" + quantityNeeded.ToString( "F8" ) + ", " +
                    "RecoveredQty=" + recoveredCloseQty.ToString( "F8" ) + ", " +
                    "EntryFills=" + entryFills.Count + ", " +
                    "CloseFills=" + closingFills.Count + ", " +
                    "CloseCandidates=" + closingCandidates.Count + "." );

                return result;
            }
            catch ( OperationCanceledException ) when ( ct.IsCancellationRequested )
            {
                // Cancellation requested through ct is passed on to the caller rather than turned
                // into a failed result.
                throw;
            }
            catch ( Exception exc )
            {
                // Any other exception, including a cancellation not raised by ct, is logged with
                // its full text and yields the unsuccessful result.
                TLogger.mLog(
                    "[Futures Closure] Failed to recover actual Binance close " +
                    "for PositionId=" + tracked.Id + ", " +
                    "Symbol=" + tracked.Symbol + ", " +
                    "OpenOrderId=" +
                    ( tracked.OpenOrderId.HasValue
                        ? tracked.OpenOrderId.Value.ToString()
                        : "NULL" ) +
                    ": " + exc );

                return result;
            }
        }
    }
}
