/*
 * Reconciles every open, locally tracked futures position against Binance with one position query
 * per call. A row whose position is still live has its entry price, quantity, leverage, margins,
 * break-even price and unrealized PnL copied from Binance. A row whose position is gone has its
 * take-profit and stop-loss conditional orders looked up, with a per-call cache keyed by symbol.
 * The cause of the close is then classified, the actual fill is recovered, and the exit is
 * recorded through FuturesTracker. Leftover orders are then cancelled and an alert email is sent,
 * and the method reports whether any tracked row was changed.
 */
using Binance.Net;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Authentication;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BridaVioNetLibrary;
using MeldaNo.Logger;

namespace GallaVia {
   public partial class TBotController {
      /// <summary>
      /// Returns true only when at least one row was synced with a differing value or recorded as
      /// closed. It returns false on a missing tracker, when no rows are open, or when the position
      /// query fails.
      /// </summary>
      private async Task<bool> mCheckClosedPositionTrackedWithPnLAsync() {
         // CLOSED POSITION DETECTION:
         // Binance conditional TP/SL can close the real futures position before this bot sees it.
         //
         // Recovery order:
         // 1) Query real Binance position first.
         //    If still open, sync tracked quantity/margin/PnL and stop.
         //
         // 2) If Binance position is gone, query that tracked position's conditional TP/SL
         //    order status and update the exact local row by PositionId.
         //
         // 3) Cancel stale TP/SL orders for the closed position.
         //
         // 4) Try to recover actual Binance close fill:
         //       - close-side order average price for ExitPrice
         //       - userTrades commission + realizedPnl for fees/funding/final realized PnL
         //    These values are always recalculated at close time, including older restored rows.
         //
         // 5) Only mark local row CLOSED after actual Binance close data is available,
         //    or after a usable TP/SL exit price is known.
         // ============================================================

         if (FuturesTracker == null || FuturesTracker.Positions == null)
            return false;

         bool changed = false;
         // The snapshot is taken with ToList before any await, so the loop works on a fixed set of
         // rows even if mRecordExit alters Positions during the loop.
         var openTracked = FuturesTracker.Positions.Where(p => p != null && p.IsOpen).ToList();
         if (openTracked.Count == 0)
            return false;

         // One call covers all symbols, so a failure here aborts the whole pass and leaves every
         // row untouched until the next call.
         var positionResult = await binance.GetPositionInformationAsync();
         if (positionResult == null || !positionResult.Success || positionResult.Data == null) {
            TLogger.mLog("[Futures Closure] Position query failed. " + (positionResult?.Error?.ToString() ?? "Null Binance response"));
            return false;
         }

         var livePositions = positionResult.Data.Where(p => p != null).ToList();
         // The case-insensitive cache means that two tracked rows on the same symbol, for example
         // a long and a short, cost only one conditional-order request.
         Dictionary<string, List<BinanceFuturesConditionalOrder>> symbolConditionalOrders =
            new Dictionary<string, List<BinanceFuturesConditionalOrder>>(StringComparer.OrdinalIgnoreCase);

         foreach (var tracked in openTracked) {
            // Each row has its own try block, so an exception on one symbol is logged and the
            // remaining rows are still processed.
            try {
               if (tracked == null || string.IsNullOrWhiteSpace(tracked.Symbol))
                  continue;

               string symbol = tracked.Symbol;
               bool localIsLong = tracked.Side == TFuturesSide.Long;

               // Rows are matched on both symbol and position side, which supports hedge-mode
               // accounts. A live entry with PositionAmt of zero is treated the same as a missing
               // one.
               var live = livePositions
                  .Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                  .Where(p => localIsLong ? p.PositionSide == PositionSide.Long : p.PositionSide == PositionSide.Short)
                  .FirstOrDefault();

               // Position exists: ONLY sync tracked row with real Binance data.
               // IMPORTANT:
               // Do not close here from UnrealizedProfit.
               if (live != null && live.PositionAmt != 0m) {
                  decimal livePrice = live.EntryPrice;
                  decimal liveQty = Math.Abs(live.PositionAmt);

                  if (tracked.EntryPrice != livePrice) {
                     tracked.EntryPrice = livePrice;
                     changed = true;
                  }

                  if (tracked.Quantity != liveQty) {
                     tracked.Quantity = liveQty;
                     changed = true;
                  }

                  if (live.Leverage.HasValue) {
                     // The cast truncates any fractional leverage value before it is compared and
                     // stored.
                     int liveLeverage = (int)live.Leverage.Value;
                     if (tracked.Leverage != liveLeverage) {
                        tracked.Leverage = liveLeverage;
                        changed = true;
                     }
                  }

                  // The local MarginUsed mirrors Binance InitialMargin, while the local
                  // InitialMargin mirrors PositionInitialMargin. Keep this mapping if either field
                  // is renamed.
                  if (tracked.MarginUsed != live.InitialMargin) {
                     tracked.MarginUsed = live.InitialMargin;
                     changed = true;
                  }

                  if (tracked.InitialMargin != live.PositionInitialMargin) {
                     tracked.InitialMargin = live.PositionInitialMargin;
                     changed = true;
                  }

                  if (tracked.BreakEvenPrice != live.BreakEvenPrice) {
                     tracked.BreakEvenPrice = live.BreakEvenPrice;
                     changed = true;
                  }

                  if (tracked.MaintenanceMargin != live.MaintenanceMargin) {
                     tracked.MaintenanceMargin = live.MaintenanceMargin;
                     changed = true;
                  }

                  // This is assigned without setting changed, so a tick in which only unrealized
                  // PnL moved makes the method return false.
                  tracked.UnRealizedPnl = live.UnrealizedProfit;
                  continue;
               }

               // Position is gone from Binance.
               // Check this specific tracked row's conditional TP/SL order.
               BinanceFuturesConditionalOrder tpOrder = null;
               BinanceFuturesConditionalOrder slOrder = null;

               // A failed query is cached as an empty list. Later rows on that symbol in the same
               // pass then find no TP/SL orders and classify as ManualClose without retrying.
               if (!symbolConditionalOrders.TryGetValue(symbol, out var orders)) {
                  var ordersResult = await binance.GetFutureConditionalOrdersAsync(symbol);
                  if (ordersResult != null && ordersResult.Success && ordersResult.Data != null) {
                     orders = ordersResult.Data.ToList();
                  } else {
                     orders = new List<BinanceFuturesConditionalOrder>();
                     TLogger.mLog("[Futures Closure] Conditional order query failed for " + symbol + ": " +
                        (ordersResult?.Error?.ToString() ?? "Null response"));
                  }
                  symbolConditionalOrders[symbol] = orders;
               }

               if (tracked.TpOrderId.HasValue) {
                  // Matching requires both the stored AlgoId and the expected order type, so an
                  // order with the right id but a different type is ignored.
                  tpOrder = orders.FirstOrDefault(o =>
                     o != null &&
                     o.AlgoId == tracked.TpOrderId.Value &&
                     o.OrderType == FuturesOrderType.TakeProfitMarket);
               }

               if (tracked.SlOrderId.HasValue) {
                  slOrder = orders.FirstOrDefault(o =>
                     o != null &&
                     o.AlgoId == tracked.SlOrderId.Value &&
                     o.OrderType == FuturesOrderType.StopMarket);
               }

               // Only Finished status counts as triggered. A cancelled or still-waiting order
               // leaves its flag false.
               bool tpTriggered = tpOrder != null && tpOrder.Status == AlgoOrderStatus.Finished;
               bool slTriggered = slOrder != null && slOrder.Status == AlgoOrderStatus.Finished;

               // The reason is TakeProfit when only the TP finished, StopLoss when only the SL
               // finished, and Other when both finished. It stays ManualClose when neither did.
               var exitReason = TFuturesExitReason.ManualClose;
               if (tpTriggered && !slTriggered)
                  exitReason = TFuturesExitReason.TakeProfit;
               else if (slTriggered && !tpTriggered)
                  exitReason = TFuturesExitReason.StopLoss;
               else if (tpTriggered && slTriggered)
                  exitReason = TFuturesExitReason.Other;

               // Start from the conditional order TP/SL price, but do not trust it as authoritative.
               // It can be the trail target rather than the real Binance close fill.
               decimal exitPrice = 0m;
               // The price is taken in order from the order's TpPrice, then its Price, then the
               // row's TakeProfitPrice, each used only if positive. The StopLoss branch follows
               // the same order with SL fields.
               if (exitReason == TFuturesExitReason.TakeProfit) {
                  if (tpOrder != null && tpOrder.TpPrice.HasValue && tpOrder.TpPrice.Value > 0m)
                     exitPrice = tpOrder.TpPrice.Value;
                  else if (tpOrder != null && tpOrder.Price > 0m)
                     exitPrice = tpOrder.Price;
                  else if (tracked.TakeProfitPrice.HasValue && tracked.TakeProfitPrice.Value > 0m)
                     exitPrice = tracked.TakeProfitPrice.Value;
               } else if (exitReason == TFuturesExitReason.StopLoss) {
                  if (slOrder != null && slOrder.SlPrice.HasValue && slOrder.SlPrice.Value > 0m)
                     exitPrice = slOrder.SlPrice.Value;
                  else if (slOrder != null && slOrder.Price > 0m)
                     exitPrice = slOrder.Price;
                  else if (tracked.StopLossPrice.HasValue && tracked.StopLossPrice.Value > 0m)
                     exitPrice = tracked.StopLossPrice.Value;
               }

               // If the TP/SL readback is incomplete, try a secondary fallback before deferring.
               if (exitPrice <= 0m) {
                  // For ManualClose and Other no trigger price exists, so exitPrice stays zero
                  // here and only fill recovery can supply an exit price.
                  if (exitReason == TFuturesExitReason.StopLoss && tracked.StopLossPrice.HasValue && tracked.StopLossPrice.Value > 0m)
                     exitPrice = tracked.StopLossPrice.Value;
                  else if (exitReason == TFuturesExitReason.TakeProfit && tracked.TakeProfitPrice.HasValue && tracked.TakeProfitPrice.Value > 0m)
                     exitPrice = tracked.TakeProfitPrice.Value;
                  else
                     exitPrice = 0m;

                  if (exitPrice <= 0m)
                     TLogger.mLog("[Futures Closure] Reliable TP/SL exit price not available for " + symbol +
                        ". Will attempt Binance fill recovery.");
               }

               TBinanceClosedPositionResult actualClose = await mGetActualClosedPositionResultAsync(tracked);

               decimal recoveredExitPrice = exitPrice;
               decimal? recoveredPnl = null;
               decimal? recoveredEntryFee = null;
               decimal? recoveredExitFee = null;
               decimal? recoveredFundingPnl = null;

               // A recovered ExitPrice replaces the trigger price only when positive. PnL, fees
               // and funding stay null unless recovery succeeded.
               if (actualClose != null && actualClose.Success) {
                  if (actualClose.ExitPrice > 0m)
                     recoveredExitPrice = actualClose.ExitPrice;

                  recoveredPnl = actualClose.RealizedPnl;
                  recoveredEntryFee = actualClose.EntryCommission;
                  recoveredExitFee = actualClose.ExitCommission;
                  recoveredFundingPnl = actualClose.FundingPnl;

                  TLogger.mLog("[Futures Closure] Actual Binance close recovered. " +
                     $"PositionId={tracked.Id}, " +
                     $"Symbol={tracked.Symbol}, " +
                     $"Exit={recoveredExitPrice:F2}, " +
                     $"RealizedPnl={actualClose.RealizedPnl:F4}, " +
                     $"Fills={actualClose.FillCount}.");
               } else {
                  TLogger.mLog("[Futures Closure] WARNING: Binance close details " +
                     $"could not be recovered for PositionId={tracked.Id}, " +
                     $"Symbol={tracked.Symbol}.");
               }

               // A row is closed when fill recovery succeeded or a positive trigger price is
               // known. For example, if the SL finished at 100 and recovery fails, the row closes
               // at 100 with null PnL and fees.
               bool acceptedClose = actualClose != null && actualClose.Success;
               bool hasTriggerExitPrice = recoveredExitPrice > 0m;

               // HARD RULE:
               // Do not close a local row with realized PnL = 0 just because:
               // - TP/SL detection is incomplete
               // - Binance userTrades is temporarily unavailable
               // - commission/funding readback is incomplete
               //
               // Leave it OPEN/deferred and retry later till it pass a moment and
               // then update with working PnL..
               if (!acceptedClose && !hasTriggerExitPrice) {
                  // A deferred row keeps IsOpen true, so the next call repeats the position query
                  // and order lookup for it.
                  TLogger.mLog("[Futures Closure] DEFERRED: " +
                     $"PositionId={tracked.Id}, " +
                     $"Symbol={tracked.Symbol}. " +
                     "Binance position is gone but reliable close data is not available yet. " +
                     "Local position remains open.");
                  continue;
               }

               FuturesTracker.mRecordExit(
                  tracked.Id,
                  recoveredExitPrice,
                  exitReason,
                  recoveredPnl,
                  recoveredEntryFee,
                  recoveredExitFee,
                  recoveredFundingPnl);

               exitPrice = recoveredExitPrice;
               changed = true;

               bool cancelledTp = false;
               bool cancelledSl = false;

               // Cancel stale TP/SL orders for the closed position.
               try {
                  // Cancellation runs only when the row holds at least one order id. A failure is
                  // only logged and does not undo the exit already recorded.
                  if (tracked.TpOrderId.HasValue || tracked.SlOrderId.HasValue) {
                     var cancelResult =
                        await binance.mCancelFutureTpSlConditionAsync(tracked.TpOrderId, tracked.SlOrderId);

                     cancelledTp = cancelResult.TpCanceled;
                     cancelledSl = cancelResult.SlCanceled;
                  }
               } catch (Exception ex) {
                  TLogger.mLog("[Futures Closure] Cancel TP/SL warning " + symbol + ": " + ex.Message);
               }

               // Catch orphan conditional orders Binance left behind.
               try {
                  // This runs whether or not the row held order ids, covering conditional orders
                  // on the symbol that are not tied to the stored ids.
                  await binance.CancelOrphanConditionalTpSlAsync(symbol);
               } catch (Exception ex) {
                  TLogger.mLog("[Futures Closure] Cancel orphan warning " + symbol + ": " + ex.Message);
               }

               // The email uses the trigger-price fields, not the TpPrice or SlPrice used for the
               // exit. The ?? chain stops at the first non-null value, so a zero order Price is
               // still used rather than the tracked price.
               decimal email_tp_trigger = tpOrder?.TpTriggerPrice ?? tpOrder?.Price ?? tracked.TakeProfitPrice ?? 0m;
               decimal email_sl_trigger = slOrder?.SlTriggerPrice ?? slOrder?.Price ?? tracked.StopLossPrice ?? 0m;
               // This is read after mRecordExit, so it shows whatever that call left on the row
               // rather than recoveredPnl directly.
               decimal email_pnl = tracked.RealizedPnl ?? 0m;
               // This is the unrealized PnL from the last pass where the position was still live.
               decimal email_unrealized = tracked.UnRealizedPnl ?? 0m;
               decimal email_margin = tracked.MarginUsed;

               TAdvisoryEmailMessage pEmailMessage = TFutureEmailTemplateHelper.mBuildFutureCloseEmail(
                  symbol,
                  recoveredExitPrice,
                  tracked.Side.ToString(),
                  tracked.Quantity,
                  exitReason.ToString(),
                  tracked.EntryPrice,
                  email_tp_trigger,
                  email_sl_trigger,
                  email_pnl,
                  email_unrealized,
                  email_margin,
                  cancelledTp,
                  cancelledSl
               );

               // A failed send is only logged. The row is already recorded as closed, so the email
               // is not retried on later calls.
               if (pEmailMessage != null) {
                  try {
                     await TMailService.mSendEmailAlert(
                        cryptoLicenseManager,
                        pEmailMessage.Subject,
                        pEmailMessage.Body,
                        EmailRecipient);
                  } catch (Exception ex) {
                     TLogger.mLog("[Futures Closure] Email warning " + symbol + ": " + ex.Message);
                  }
               }

               TLogger.mLog("[Futures Closure] CLOSED: " +
                  $"{symbol} {tracked.Side}, " +
                  $"Reason={exitReason}, " +
                  $"Entry={tracked.EntryPrice:F2}, " +
                  $"Exit={recoveredExitPrice:F2}, " +
                  $"Qty={tracked.Quantity:F8}.");
            } catch (Exception ex) {
               // The full exception is logged. If the failure came before mRecordExit, the row
               // stays open and is retried on the next call.
               TLogger.mLog("[Futures Closure] ERROR " +
                  $"symbol={tracked?.Symbol}: {ex}");
            }
         }

         // The caller receives true if any row was synced or closed during this pass.
         return changed;
      }
   }
}
