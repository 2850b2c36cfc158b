/*
 * Reconstructs how a tracked futures position actually closed from the account's exchange fills. A
 * time window around the position's lifetime bounds the trade fetch. Fills are then split into
 * entry fills and closing fills: the closing fills give the weighted exit price, realized profit,
 * exit fee and close time, and the entry fills give the entry fee. Funding is fetched separately.
 * Every early return or caught failure hands back the freshly built result, on which Success was
 * never set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Binance.Net.Enums;
using MeldaNo.Logger;

namespace GallaVia
{
   public partial class TBotController
   {
      /// <summary>
      /// Cancellation through ct propagates as an exception, while any other failure is logged and
      /// yields the unsuccessful result.
      /// </summary>
      private async Task<TBinanceClosedPositionResult> mGetActualClosedPositionResultAsyncXYZDontUse(
         TFuturesPositionRecord tracked,
         CancellationToken ct = default)
      {
         TBinanceClosedPositionResult Result = new TBinanceClosedPositionResult();

         if (tracked == null || string.IsNullOrWhiteSpace(tracked.Symbol))
         {
            return Result;
         }

         try
         {
            // Pads the window by two minutes on each side, so an open at 10:00 and a close at
            // 11:00 give 09:58 to 11:02. A position with no close time reaches one minute past
            // now.
            DateTime FromUtc = tracked.OpenTimeUtc.AddMinutes(-2);

            DateTime ToUtc = tracked.CloseTimeUtc.HasValue
               ? tracked.CloseTimeUtc.Value.AddMinutes(2)
               : DateTime.UtcNow.AddMinutes(1);

            List<Binance.Net.Objects.Models.Futures.BinanceFuturesUsdtTrade> Trades =
               await mGetUserTradesChunkedAsync(
                  tracked.Symbol,
                  FromUtc,
                  ToUtc,
                  ct);

            if (Trades == null ||
                Trades.Count == 0)
            {
               return Result;
            }

            OrderSide EntrySide =
               tracked.Side == TFuturesSide.Long
                  ? OrderSide.Buy
                  : OrderSide.Sell;

            OrderSide ExitSide =
               tracked.Side == TFuturesSide.Long
                  ? OrderSide.Sell
                  : OrderSide.Buy;

            // Fetched trades are filtered again by symbol (case-insensitively) and by the same
            // window, then sorted by time, so the later steps see only this position's market.
            List<Binance.Net.Objects.Models.Futures.BinanceFuturesUsdtTrade> SymbolTrades =
               Trades
                  .Where(t =>
                     t != null &&
                     string.Equals(
                        t.Symbol,
                        tracked.Symbol,
                        StringComparison.OrdinalIgnoreCase) &&
                     t.Timestamp >= FromUtc &&
                     t.Timestamp <= ToUtc)
                  .OrderBy(t => t.Timestamp)
                  .ToList();

            if (SymbolTrades.Count == 0)
            {
               return Result;
            }

            List<Binance.Net.Objects.Models.Futures.BinanceFuturesUsdtTrade> EntryFills;

            // With a known opening order id, only that order's entry-side fills count; without
            // one, every entry-side fill in the window is taken.
            if (tracked.OpenOrderId.HasValue)
            {
               EntryFills = SymbolTrades
                  .Where(t =>
                     t.Side == EntrySide &&
                     t.OrderId == tracked.OpenOrderId.Value)
                  .OrderBy(t => t.Timestamp)
                  .ToList();
            }
            else
            {
               EntryFills = SymbolTrades
                  .Where(t => t.Side == EntrySide)
                  .OrderBy(t => t.Timestamp)
                  .ToList();
            }

            // Only exit-side fills with a non-zero realized profit count as closing fills. If none
            // remain, the window is logged and the result stays unsuccessful.
            List<Binance.Net.Objects.Models.Futures.BinanceFuturesUsdtTrade> ClosingFills =
               SymbolTrades
                  .Where(t =>
                     t.Side == ExitSide &&
                     t.RealizedPnl != 0m)
                  .OrderBy(t => t.Timestamp)
                  .ToList();

            if (ClosingFills.Count == 0)
            {
               TLogger.mLog(
                  "[Futures Closure] No Binance closing fills found. " +
                  $"PositionId={tracked.Id}, " +
                  $"OpenOrderId={tracked.OpenOrderId}, " +
                  $"Symbol={tracked.Symbol}, " +
                  $"From={FromUtc:O}, " +
                  $"To={ToUtc:O}.");

               return Result;
            }

            // Absolute quantities weight the exit price: fills of 1 at 100 and 3 at 104 give (100
            // + 312) / 4 = 103. The zero guard leaves the price at 0 when every quantity is zero.
            decimal TotalExitQty =
               ClosingFills.Sum(t => Math.Abs(t.Quantity));

            decimal WeightedExitPrice = 0m;

            if (TotalExitQty > 0m)
            {
               WeightedExitPrice =
                  ClosingFills.Sum(t =>
                     t.Price * Math.Abs(t.Quantity)) / TotalExitQty;
            }

            decimal RealizedPnl =
               ClosingFills.Sum(t => t.RealizedPnl);

            // Fees are summed as absolute amounts, so a negative fee value still adds to the
            // commission.
            decimal EntryCommission =
               EntryFills.Sum(t => Math.Abs(t.Fee));

            decimal ExitCommission =
               ClosingFills.Sum(t => Math.Abs(t.Fee));

            // Funding runs from the unpadded open time to the recorded close time, or to the
            // padded window end when there is no close time.
            decimal FundingPnl =
               await mGetFundingPnlForPositionAsync(
                  tracked.Symbol,
                  tracked.OpenTimeUtc,
                  tracked.CloseTimeUtc ?? ToUtc,
                  ct);

            // The commission totals add fee amounts across assets without converting them.
            // Distinct non-empty assets on fee-bearing fills are therefore collected, and more
            // than one is logged as a warning.
            List<string> CommissionAssets =
               EntryFills
                  .Concat(ClosingFills)
                  .Where(t =>
                     t != null &&
                     t.Fee != 0m &&
                     !string.IsNullOrWhiteSpace(t.FeeAsset))
                  .Select(t => t.FeeAsset)
                  .Distinct(StringComparer.OrdinalIgnoreCase)
                  .ToList();

            if (CommissionAssets.Count > 1)
            {
               TLogger.mLog(
                  "[Futures Closure] WARNING: Multiple commission assets found. " +
                  $"PositionId={tracked.Id}, " +
                  $"Symbol={tracked.Symbol}, " +
                  $"Assets={string.Join(",", CommissionAssets)}.");
            }

            // The latest closing fill's timestamp becomes the close time. A non-UTC Kind is
            // converted, and ToUniversalTime treats an Unspecified Kind as local time.
            DateTime CloseTimeUtc =
               ClosingFills.Max(t => t.Timestamp);

            if (CloseTimeUtc.Kind != DateTimeKind.Utc)
            {
               CloseTimeUtc = CloseTimeUtc.ToUniversalTime();
            }

            // Success is set only here, after every figure has been computed.
            Result.Success = true;
            Result.ExitPrice = WeightedExitPrice;
            Result.RealizedPnl = RealizedPnl;
            Result.EntryCommission = EntryCommission;
            Result.ExitCommission = ExitCommission;
            Result.FundingPnl = FundingPnl;
            Result.FillCount = ClosingFills.Count;
            Result.CloseTimeUtc = CloseTimeUtc;

            TLogger.mLog(
               "[Futures Closure] Actual Binance close result. " +
               $"PositionId={tracked.Id}, " +
               $"OpenOrderId={tracked.OpenOrderId}, " +
               $"Symbol={tracked.Symbol}, " +
               $"From={FromUtc:O}, " +
               $"To={ToUtc:O}, " +
               $"Exit={WeightedExitPrice:F2}, " +
               $"RealizedPnl={RealizedPnl:F4}, " +
               $"EntryCommission={EntryCommission:F4}, " +
               $"ExitCommission={ExitCommission:F4}, " +
               $"FundingPnl={FundingPnl:F4}, " +
               $"CloseTimeUtc={CloseTimeUtc:O}, " +
               $"EntryFills={EntryFills.Count}, " +
               $"CloseFills={ClosingFills.Count}.");

            return Result;
         }
         catch (OperationCanceledException) when (ct.IsCancellationRequested)
         {
            // This rethrows only when the caller's token requested cancellation. A cancellation
            // from any other source falls to the general handler below and is logged.
            throw;
         }
         catch (Exception Ex)
         {
            TLogger.mLog(
               "[Futures Closure] Failed to recover actual Binance close " +
               $"for PositionId={tracked.Id}, " +
               $"OpenOrderId={tracked.OpenOrderId}, " +
               $"Symbol={tracked.Symbol}: {Ex}");

            return Result;
         }
      }
   }
}
