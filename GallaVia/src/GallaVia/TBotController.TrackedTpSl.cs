/*
 * Reconciles the bot's futures position records with the positions and open orders the exchange
 * reports. The async sync method fetches positions, keeps only non-flat ones (optionally for one
 * symbol), then fetches open orders once and, for each position, picks the newest reduce-only
 * take-profit and stop-loss orders. Positions with no matching open record are added through
 * FuturesTracker.mRecordEntry, and matched records have entry, quantity, leverage and TP/SL values
 * overwritten. The two static helpers apply the same TP/SL matching to a single record and report
 * whether anything changed. mSaveFutureFile writes the tracker to a JSON file beside the
 * executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Objects;
using MeldaNo.Logger;

namespace GallaVia
{
    public partial class TBotController
    {
        #region =============  BOT POSTIONS AND TRANSACTIONS  ================
		/// <summary>
		/// Only fills in or updates TP/SL values and never clears them: when no matching order
		/// exists, or its price is missing or zero, the record keeps its stored values. Returns
		/// false on a null record or order list.
		/// </summary>
		private static bool mUpdateTrackedTpSl(
			TFuturesPositionRecord tracked,
			string symbol,
			List<BinanceUsdFuturesOrder> openOrders)
		{
			if (tracked == null || openOrders == null)
				return false;

			bool changed = false;
			bool isLong = tracked.Side == TFuturesSide.Long;
			// Only orders on the side that reduces the tracked position count, so for a long
			// record a Buy take-profit order is ignored.
			OrderSide closingSide = isLong ? OrderSide.Sell : OrderSide.Buy;

			List<BinanceUsdFuturesOrder> closingOrders = openOrders
				.Where(o => o != null &&
							string.Equals(o.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
							o.Side == closingSide &&
							(o.Status == OrderStatus.New || o.Status == OrderStatus.PartiallyFilled))
				.ToList();

			// When several reduce-only TP orders qualify, the most recently updated one wins;
			// stop-loss orders are chosen the same way below.
			BinanceUsdFuturesOrder tpOrder = closingOrders
				.Where(o => (o.Type == FuturesOrderType.TakeProfit || o.Type == FuturesOrderType.TakeProfitMarket) && o.ReduceOnly)
				.OrderByDescending(o => o.UpdateTime)
				.FirstOrDefault();

			BinanceUsdFuturesOrder slOrder = closingOrders
				.Where(o => (o.Type == FuturesOrderType.Stop || o.Type == FuturesOrderType.StopMarket) && o.ReduceOnly)
				.OrderByDescending(o => o.UpdateTime)
				.FirstOrDefault();

			if (tpOrder != null)
			{
				// Prefers the trigger price and falls back to the order price. For example,
				// StopPrice 65000 and Price 0 gives 65000, while no StopPrice and Price 64000
				// gives 64000.
				decimal? tpPrice = tpOrder.StopPrice ?? tpOrder.Price;

				// A zero or missing price leaves the record untouched, so an order without a
				// usable price cannot wipe a stored value.
				if (tpPrice.HasValue && tpPrice.Value > 0)
				{
					if (tracked.TpOrderId != tpOrder.Id)
					{
						tracked.TpOrderId = tpOrder.Id;
						changed = true;
					}

					if (tracked.TakeProfitPrice != tpPrice)
					{
						tracked.TakeProfitPrice = tpPrice;
						changed = true;
					}
				}
			}

			if (slOrder != null)
			{
				decimal? slPrice = slOrder.StopPrice ?? slOrder.Price;

				if (slPrice.HasValue && slPrice.Value > 0)
				{
					if (tracked.SlOrderId != slOrder.Id)
					{
						tracked.SlOrderId = slOrder.Id;
						changed = true;
					}

					if (tracked.StopLossPrice != slPrice)
					{
						tracked.StopLossPrice = slPrice;
						changed = true;
					}
				}
			}

			return changed;
		}

		/// <summary>
		/// Mirrors the exchange exactly: if no matching order is found, the order ids and prices
		/// are set to null. Unlike mUpdateTrackedTpSl, it does not filter by order side and does
		/// not check tracked or openOrders for null.
		/// </summary>
		private static bool mUpdateTrackedTpSlOldNew(
			TFuturesPositionRecord tracked,
			string symbol,
			List<BinanceUsdFuturesOrder> openOrders)
		{
			bool changed = false;
			List<BinanceUsdFuturesOrder> symbolOrders = openOrders
				.Where(x => x != null && string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
				.ToList();
			BinanceUsdFuturesOrder tpOrder = symbolOrders
				.Where(o => (o.Type == FuturesOrderType.TakeProfit ||
							 o.Type == FuturesOrderType.TakeProfitMarket) &&
							o.ReduceOnly &&
							(o.Status == OrderStatus.New || o.Status == OrderStatus.PartiallyFilled))
				.OrderByDescending(o => o.UpdateTime)
				.FirstOrDefault();
			BinanceUsdFuturesOrder slOrder = symbolOrders
				.Where(o => (o.Type == FuturesOrderType.Stop ||
							 o.Type == FuturesOrderType.StopMarket) &&
							o.ReduceOnly &&
							(o.Status == OrderStatus.New || o.Status == OrderStatus.PartiallyFilled))
				.OrderByDescending(o => o.UpdateTime)
				.FirstOrDefault();
			long? newTpOrderId = tpOrder?.Id;
			// A null here clears the stored take-profit price in the comparison below.
			decimal? newTpPrice = tpOrder == null ? null : (tpOrder.StopPrice ?? tpOrder.Price);
			long? newSlOrderId = slOrder?.Id;
			decimal? newSlPrice = slOrder == null ? null : (slOrder.StopPrice ?? slOrder.Price);
			if (tracked.TpOrderId != newTpOrderId)
			{
				tracked.TpOrderId = newTpOrderId;
				changed = true;
			}
			if (tracked.TakeProfitPrice != newTpPrice)
			{
				tracked.TakeProfitPrice = newTpPrice;
				changed = true;
			}
			if (tracked.SlOrderId != newSlOrderId)
			{
				tracked.SlOrderId = newSlOrderId;
				changed = true;
			}
			if (tracked.StopLossPrice != newSlPrice)
			{
				tracked.StopLossPrice = newSlPrice;
				changed = true;
			}
			return changed;
		}
		/// <summary>
		/// Uses async API calls to get positions and open orders
		/// </summary>
		/// <param name="symbol"></param>
		/// <returns></returns>
		public async System.Threading.Tasks.Task<bool> SyncFuturesPositionsFromExchangeAsyncV2Old(string symbol = null)
		{
			// Returns true when a record was added or any tracked field changed; saving is left to
			// the caller.
			bool changed = false;
			// With no tracker, it returns before any exchange call.
			if (FuturesTracker == null || FuturesTracker.Positions == null)
				return false;
			WebCallResult<IEnumerable<BinancePositionV3>> posRes =
				await binance.GetPositionInformationAsync();
			if (posRes == null || !posRes.Success || posRes.Data == null)
			{
				TLogger.mLog(
					$"[Futures Sync] Position query failed. {posRes?.Error?.ToString() ?? "Null Binance response"}");
				return false;
			}
			// A PositionAmt of zero is treated as no position and skipped.
			List<BinancePositionV3> openPositions = posRes.Data
				.Where(p => p != null && p.PositionAmt != 0m)
				.ToList();
			if (!string.IsNullOrWhiteSpace(symbol))
			{
				openPositions = openPositions
					.Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
					.ToList();
			}
			// With nothing open, records are left as they are, including ones still marked open.
			if (openPositions.Count == 0)
				return false;
			WebCallResult<IEnumerable<BinanceUsdFuturesOrder>> ordersRes = await binance.GetFutureOrdersAsync(symbol);
			bool ordersAvailable = ordersRes != null && ordersRes.Success && ordersRes.Data != null;
			List<BinanceUsdFuturesOrder> openOrders = ordersAvailable
				? ordersRes.Data.ToList()
				: new List<BinanceUsdFuturesOrder>();
			// If the order query fails, positions are still reconciled, but existing TP/SL fields
			// are kept and new records are created without TP/SL.
			if (!ordersAvailable)
			{
				TLogger.mLog(
					"[Futures Sync] Open order query failed. Existing TP/SL tracker values preserved.");
			}
			foreach (BinancePositionV3 pos in openPositions)
			{
				string currentSymbol = pos.Symbol;
				// The sign gives the direction: PositionAmt -0.5 becomes a short with qty 0.5.
				bool isLong = pos.PositionAmt > 0m;
				decimal qty = Math.Abs(pos.PositionAmt);
				decimal entryPrice = pos.EntryPrice;
				List<BinanceUsdFuturesOrder> symbolOrders = openOrders
					.Where(o => string.Equals(o.Symbol, currentSymbol, StringComparison.OrdinalIgnoreCase))
					.ToList();
				long? tpOrderId = null;
				decimal? tpPrice = null;
				long? slOrderId = null;
				decimal? slPrice = null;
				if (ordersAvailable)
				{
					BinanceUsdFuturesOrder tpOrder = symbolOrders
						.Where(o => (o.Type == FuturesOrderType.TakeProfit ||
									 o.Type == FuturesOrderType.TakeProfitMarket) &&
									o.ReduceOnly &&
									(o.Status == OrderStatus.New || o.Status == OrderStatus.PartiallyFilled))
						.OrderByDescending(o => o.UpdateTime)
						.FirstOrDefault();
					if (tpOrder != null)
					{
						tpOrderId = tpOrder.Id;
						tpPrice = tpOrder.StopPrice ?? tpOrder.Price;
					}
					BinanceUsdFuturesOrder slOrder = symbolOrders
						.Where(o => (o.Type == FuturesOrderType.Stop ||
									 o.Type == FuturesOrderType.StopMarket) &&
									o.ReduceOnly &&
									(o.Status == OrderStatus.New || o.Status == OrderStatus.PartiallyFilled))
						.OrderByDescending(o => o.UpdateTime)
						.FirstOrDefault();
					if (slOrder != null)
					{
						slOrderId = slOrder.Id;
						slPrice = slOrder.StopPrice ?? slOrder.Price;
					}
				}
				TFuturesSide expectedSide = isLong ? TFuturesSide.Long : TFuturesSide.Short;
				// Matches an open record by symbol, case-insensitively, and by side; if several
				// match, the first one is used.
				TFuturesPositionRecord tracked = FuturesTracker.Positions
					.FirstOrDefault(record =>
						record != null &&
						record.IsOpen &&
						string.Equals(record.Symbol, currentSymbol, StringComparison.OrdinalIgnoreCase) &&
						record.Side == expectedSide);
				if (tracked == null)
				{
					FuturesTracker.mRecordEntry(
						currentSymbol,
						isLong,
						entryPrice,
						qty,
						pos.Leverage.HasValue ? (int)pos.Leverage.Value : 1,
						tpPrice,
						slPrice,
						null,
						tpOrderId: tpOrderId,
						slOrderId: slOrderId);
					changed = true;
					TLogger.mLog(
						$"[Futures Sync] Recovered untracked Binance position: " +
						$"{currentSymbol} {expectedSide}, " +
						$"Qty={qty:F8}, Entry={entryPrice:F2}.");
					// Skips reconciliation because the new record was built from the exchange
					// values.
					continue;
				}
				// Reconcile expected position state.
				if (tracked.EntryPrice != entryPrice)
				{
					tracked.EntryPrice = entryPrice;
					changed = true;
				}
				if (tracked.Quantity != qty)
				{
					tracked.Quantity = qty;
					changed = true;
				}
				// Leverage is changed only when the exchange reports one.
				if (pos.Leverage.HasValue && tracked.Leverage != (int)pos.Leverage.Value)
				{
					tracked.Leverage = (int)pos.Leverage.Value;
					changed = true;
				}
				// Unlike mUpdateTrackedTpSl, a successful order query with no matching order sets
				// TP/SL prices and ids to null.
				if (ordersAvailable)
				{
					if (tracked.TakeProfitPrice != tpPrice)
					{
						tracked.TakeProfitPrice = tpPrice;
						changed = true;
					}
					if (tracked.StopLossPrice != slPrice)
					{
						tracked.StopLossPrice = slPrice;
						changed = true;
					}
					if (tracked.TpOrderId != tpOrderId)
					{
						tracked.TpOrderId = tpOrderId;
						changed = true;
					}
					if (tracked.SlOrderId != slOrderId)
					{
						tracked.SlOrderId = slOrderId;
						changed = true;
					}
				}
			}
			return changed;
		}

		public async Task mSaveFutureFile() 
		{
			string path;
			// Fixed file name in the application base directory, so every run reads and writes the
			// same file.
			path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
			SafeSaveFuturesTracker(path);
		}
		#endregion
	}
}
