/*
 * Polls the exchange once per cycle for all futures positions and reconciles each open tracked
 * position against it. Positions still live get their size, side, margins and PnL refreshed, and
 * the tracker is saved. Flat positions are classified by which of their own TP/SL conditional
 * orders has finished. Their exit is recorded, leftover conditional orders for the symbol are
 * cancelled, a close e-mail is sent and the tracker is saved. The per-symbol position index and
 * conditional-order cache exist only for the length of one call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using MeldaNo.Logger;

namespace GallaVia
{
   public partial class TBotController
   {
      // ====================================================================
      // mCheckFuturesTpSlClosuresAsync
      // ====================================================================
      // Detect futures positions closed via Futures TP/SL algo orders.
      // Detection path: query both algo orders, classify exit by Status==Finished
      // on the TP order (TAKE_PROFIT side) or SL order (STOP side).
      // Returns true when at least one position was found closed and recorded.
      public async Task<bool> mCheckFuturesTpSlClosuresAsync()
      {
         bool closureRecorded = false;
         // ToList fixes the set of positions for this pass before any exits are recorded in the
         // loop; with no open positions, no exchange call is made.
         var tracked = FuturesTracker.Positions.Where(p => p.IsOpen).ToList();
         if(tracked.Count == 0) return false;

         // Single position info fetch - symbol=null returns all
         var allPositions = await binance.GetPositionInformationAsync(null).ConfigureAwait(false);
         // On a failed or empty response, no position is touched this cycle, so none can be
         // wrongly treated as flat.
         if(allPositions == null || !allPositions.Success || allPositions.Data == null)
         {
            MeldaNo.Logger.TLogger.mLog("[Futures] CheckFutures Closures: GetPositionInformation error: " + allPositions?.Error);
            return false;
         }

         // Index by symbol - prefer the actual position record (PositionAmt != 0)
         var byLiveSymbol = allPositions.Data
            .GroupBy(p => p.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key,
                          g => g.FirstOrDefault(x => x.PositionAmt != 0m) ?? g.First(),
                          StringComparer.OrdinalIgnoreCase);

         // Conditional orders (TP+SL algo) fetched at most once per symbol in this cycle
         var condOrdersBySymbol = new Dictionary<string, List<BinanceFuturesConditionalOrder>>(StringComparer.OrdinalIgnoreCase);

         foreach(var tracked_ in tracked)
         {
            try
            {
               // Position still open: refresh the tracker from the live position
               bool foundSameLive = false;
               BinancePositionV3 liveForOpen = null;
               // A tracked symbol missing from the response leaves foundSameLive false, so it
               // takes the flat path below.
               if(byLiveSymbol.TryGetValue(tracked_.Symbol, out liveForOpen))
               {
                  foundSameLive = liveForOpen != null && liveForOpen.PositionAmt != 0m;
               }
               if(foundSameLive && liveForOpen != null)
               {
                  tracked_.EntryPrice      = liveForOpen.EntryPrice;
                  tracked_.Quantity        = Math.Abs(liveForOpen.PositionAmt);
                  // A null leverage from the exchange keeps the previously tracked value instead
                  // of overwriting it with zero.
                  tracked_.Leverage        = liveForOpen.Leverage != null ? (int)liveForOpen.Leverage.Value : tracked_.Leverage;
                  tracked_.MarginUsed      = liveForOpen.InitialMargin;
                  tracked_.InitialMargin   = liveForOpen.PositionInitialMargin;
                  tracked_.UnRealizedPnl   = liveForOpen.UnrealizedProfit;
                  tracked_.BreakEvenPrice  = liveForOpen.BreakEvenPrice;
                  tracked_.MaintenanceMargin = liveForOpen.MaintenanceMargin;
                  // Side comes from the amount's sign: -0.5 gives Short, and Quantity stores 0.5.
                  tracked_.Side            = liveForOpen.PositionAmt > 0m ? TFuturesSide.Long : TFuturesSide.Short;

                  // The store is saved after every refresh; a save failure here is caught by the
                  // outer catch and skips only this position.
                  var trackerPath_   = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
                  FuturesTracker.mSavePositionsToFile(trackerPath_);
                  continue;
               }

               // Position is FLAT - determine exit reason from algo order statuses.
               var sym = tracked_.Symbol;
               BinanceFuturesConditionalOrder tpCond = null;
               BinanceFuturesConditionalOrder slCond = null;

               // Cached per symbol, so several flat positions on one symbol share one request; a
               // failed request is cached as an empty list, which leads to ManualClose.
               if(!condOrdersBySymbol.TryGetValue(sym, out List<BinanceFuturesConditionalOrder> symConds))
               {
                  var condsResp = await binance.GetFutureConditionalOrdersAsync(sym).ConfigureAwait(false);
                  if(condsResp != null && condsResp.Success && condsResp.Data != null)
                     symConds = condsResp.Data.ToList();
                  else
                  {
                     MeldaNo.Logger.TLogger.mLog(
                        "[Futures] GetFutureConditionalOrders error for " + sym + ": " + condsResp?.Error);
                     symConds = new List<BinanceFuturesConditionalOrder>();
                  }
                  condOrdersBySymbol[sym] = symConds;
               }

               // Only orders whose IDs this position recorded are matched, so other conditional
               // orders on the symbol do not affect the classification.
               if(tracked_.TpOrderId != null)
                  tpCond = symConds.FirstOrDefault(o => o.ConditionalOrderId == tracked_.TpOrderId.Value);
               if(tracked_.SlOrderId != null)
                  slCond = symConds.FirstOrDefault(o => o.ConditionalOrderId == tracked_.SlOrderId.Value);

               bool tpFinished = tpCond != null && tpCond.Status == AlgoOrderStatus.Finished;
               bool slFinished = slCond != null && slCond.Status == AlgoOrderStatus.Finished;

               // With neither order finished the close counts as manual, and the exit price stays
               // at the entry price.
               TFuturesExitReason exitReason = TFuturesExitReason.ManualClose;
               decimal exitPrice = tracked_.EntryPrice;

               // TP finished alone gives TakeProfit, SL finished alone gives StopLoss, and both
               // finished gives Other, which keeps the entry price.
               if(tpFinished && !slFinished)
                  exitReason = TFuturesExitReason.TakeProfit;
               else if(slFinished && !tpFinished)
                  exitReason = TFuturesExitReason.StopLoss;
               else if(tpFinished && slFinished)
                  exitReason = TFuturesExitReason.Other;

               // Futures TP/SL exit price = exact trigger of the firing condition
               if(exitReason == TFuturesExitReason.TakeProfit && tpCond != null)
                  exitPrice = (tpCond.TpPrice ?? 0m) > 0m ? tpCond.TpPrice.Value : tpCond.Price > 0m ? tpCond.Price : (tpCond?.TpTriggerPrice ?? 0m);
               else if(exitReason == TFuturesExitReason.StopLoss && slCond != null)
                  exitPrice = (slCond.SlPrice ?? 0m) > 0m ? slCond.SlPrice.Value : slCond.Price > 0m ? slCond.Price : (slCond?.SlTriggerPrice ?? 0m);

               // The exit is recorded before any cancellation or e-mail, so failures in those
               // later steps do not undo it.
               FuturesTracker.mRecordExit(tracked_.Id, exitPrice, exitReason);
               closureRecorded = true;

               // Cancel the remaining TP/SL pair server-side
               bool tpCancelled = false;
               bool slCancelled = false;
               try
               {
                  // The call is skipped when neither ID is known, and both flags then stay false
                  // in the e-mail.
                  if(tracked_.TpOrderId != null || tracked_.SlOrderId != null)
                  {
                     var (tpOk, slOk) = await binance.mCancelFutureTpSlConditionAsync(
                        tracked_.TpOrderId, tracked_.SlOrderId).ConfigureAwait(false);
                     tpCancelled = tpOk;
                     slCancelled = slOk;
                  }
               }
               catch(Exception cancelEx)
               {
                  MeldaNo.Logger.TLogger.mLog(
                     "[Futures] Cancel TP/SL pair warning " + sym + ": " + cancelEx.Message);
               }

               // Wipe any remaining orphan STOP/TAKE_PROFIT conditional orders
               // for this symbol.
               try
               {
                  // This runs whatever the pair cancellation returned and works on the whole
                  // symbol, catching conditional orders whose IDs were never tracked.
                  await binance.CancelOrphanConditionalTpSlAsync(sym).ConfigureAwait(false);
               }
               catch(Exception orphanEx)
               {
                  MeldaNo.Logger.TLogger.mLog(
                     "[Futures] Cancel orphan warning " + sym + ": " + orphanEx.Message);
               }

               // The e-mail shows the trigger price, falling back to the order's Price and then to
               // 0 when no order was matched.
               decimal tpTriggerForEmail = tpCond?.TpTriggerPrice ?? tpCond?.Price ?? 0m;
               decimal slTriggerForEmail = slCond?.SlTriggerPrice ?? slCond?.Price ?? 0m;
               // Missing PnL values are shown as 0 rather than left out.
               decimal realizedPnl       = tracked_.RealizedPnl ?? 0m;
               decimal unRealizedPnl     = tracked_.UnRealizedPnl ?? 0m;
               decimal marginUsed        = tracked_.MarginUsed;
               TAdvisoryEmailMessage closeEmail = TFutureEmailTemplateHelper.mBuildFutureCloseEmail(
                  sym,
                  exitPrice,
                  tracked_.Side.ToString(),
                  tracked_.Quantity,
                  exitReason.ToString(),
                  tracked_.EntryPrice,
                  tpTriggerForEmail,
                  slTriggerForEmail,
                  realizedPnl,
                  unRealizedPnl,
                  marginUsed,
                  tpCancelled,
                  slCancelled);
               // A null e-mail is only logged; the close is already recorded and still gets saved
               // below.
               if(closeEmail != null)
               {
                  MeldaNo.Logger.TLogger.mLog("[Futures] Sending close email to " + EmailRecipient + " for " + sym + "...");
                  await TMailService.mSendEmailAlert(cryptoLicenseManager, closeEmail.Subject, closeEmail.Body, EmailRecipient).ConfigureAwait(false);
               }
               else
               {
                  MeldaNo.Logger.TLogger.mLog("[Futures] Close email build returned null for " + sym + ".");
               }

               MeldaNo.Logger.TLogger.mLog(
                  string.Format("[Futures] Position closed detected: {0}, reason={1}, exitPrice={2}",
                  sym, exitReason, exitPrice));

               // This save has its own try, so a write failure is logged as a warning and not as a
               // per-symbol error.
               try
               {
                  var trackerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
                  FuturesTracker.mSavePositionsToFile(trackerPath);
               }
               catch(Exception ex)
               {
                  MeldaNo.Logger.TLogger.mLog("[Futures] SavePositionsToFile warning: " + ex.Message);
               }
               continue;
            }
            catch(Exception exc)
            {
               // The catch is per position, so one failing symbol does not stop the others from
               // being checked this cycle.
               MeldaNo.Logger.TLogger.mLog(
                  string.Format("[Futures] mCheckFuturesTpSlClosuresAsync ERROR symbol={0}: {1}",
                  tracked_?.Symbol, exc));
            }
         }
         return closureRecorded;
      }

   }

}
