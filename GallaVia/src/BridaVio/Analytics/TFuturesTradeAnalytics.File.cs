/*
 * Computes per-trade results and overall performance figures for closed futures positions, and
 * draws them into LiveCharts WinForms charts. Every figure comes from three trade-level helpers:
 * GetEffectiveExitPrice picks the exit, GetTradePnl turns it into profit, and GetTradeROI divides
 * that profit by margin. Win, loss and breakeven are only the sign of GetTradePnl. Summary methods
 * first reduce the input to closed rows ordered by open time, while chart builders take the newest
 * maxTrades closed rows in close-time order. The class is static and holds no state; each chart
 * method clears and refills the chart it is handed.
 */
using GallaVia;
using System;
using System.Collections.Generic;
using System.Linq;
using LiveCharts;
using LiveCharts.Wpf;
using LiveCharts.Configurations;
using LiveCharts.Defaults;
using System.Windows.Media;
using LiveCharts.Wpf.Charts.Base;

namespace BridaVio.Analytics
{
	/// <summary>
	/// TFuturesTradeAnalytics
	/// Shared analytics layer for Futures Trades Panel and Futures Main Dashboard.
	/// Designed for single Futures AutoTrading only.
	/// No Spot / Multi Symbol / AI Model logic.
	/// </summary>
	public static class TFuturesTradeAnalytics
	{
		#region Trade Level Calculations

		/// <summary>
		/// Gets effective exit price.
		/// Protective-order closes can have order avgPrice = 0.
		/// In that case the local StopLossPrice is the realized close price.
		/// </summary>
		public static decimal GetEffectiveExitPrice(TFuturesPositionRecord trade)
		{
			// A null record yields 0, which every caller reads as "no usable exit".
			if (trade == null)
			{
				return 0m;
			}

			// A stored exit price is used only when it is strictly positive; zero or negative
			// values are treated as absent, not returned.
			if (trade.ExitPrice.HasValue)
			{
				if (trade.ExitPrice.Value > 0m)
				{
					return trade.ExitPrice.Value;
				}
			}

			// This fallback applies whatever the ExitReason is, so a trade with no exit price but
			// a stop configured is treated as closed at the stop. Example: ExitPrice null and
			// StopLossPrice 95 give 95.
			if (trade.StopLossPrice.HasValue)
			{
				if (trade.StopLossPrice.Value > 0m)
				{
					return trade.StopLossPrice.Value;
				}
			}

			// 0 means neither price is usable; GetTradePnl then returns 0 in its price-based
			// branches, and the movement charts skip the trade.
			return 0m;
		}

		/// <summary>
		/// Gets trade PnL. Prefers stored RealizedPnl; otherwise calculates from entry/exit/direction.
		/// </summary>
		public static decimal GetTradePnl(TFuturesPositionRecord trade)
		{
			// A null record counts as breakeven in every caller, since all of them compare this
			// result against zero.
			if (trade == null)
			{
				return 0m;
			}

			// Quantity is taken as an absolute value, so the sign of the stored quantity never
			// flips the result; direction comes only from Side.
			decimal qty = Math.Abs(trade.Quantity);

			// A zero quantity returns 0 before any stored RealizedPnl is read, so a row with a
			// stored profit but no quantity still counts as breakeven.
			if (qty <= 0m)
			{
				return 0m;
			}

			decimal exitPrice = GetEffectiveExitPrice(trade);

			// Protective stop-loss close must be calculated from local stop-loss price.
			// Trade 1922 is the important example:
			// Entry = 3312.32
			// Stop Loss = 3276.6312
			// Stored RealizedPnl = -0.9054456 was wrong.
			// Correct PnL = (3276.6312 - 3312.32) * 0.1 = -3.56888
			if (trade.ExitReason == TFuturesExitReason.StopLoss)
			{
				// For stop-loss exits the stored RealizedPnl is never read; the result is always
				// recomputed from prices, and no usable exit price gives 0.
				if (exitPrice <= 0m)
				{
					return 0m;
				}

				// Long example: entry 100, stop 95 and quantity 2 give (95 - 100) * 2 = -10; the
				// same prices on a short give +10 in the line below.
				if (trade.Side == TFuturesSide.Long)
				{
					return (exitPrice - trade.EntryPrice) * qty;
				}

				return (trade.EntryPrice - exitPrice) * qty;
			}

			// For every other exit reason, a non-zero stored RealizedPnl is returned as it is; a
			// stored 0 counts as missing, and the price calculation below runs instead.
			if (trade.RealizedPnl.HasValue)
			{
				if (trade.RealizedPnl.Value != 0m)
				{
					return trade.RealizedPnl.Value;
				}
			}

			// With no stored profit and no usable exit price, the trade counts as breakeven.
			if (exitPrice <= 0m)
			{
				return 0m;
			}

			// Fallback repair for closed rows where ManualClose/TakeProfit was not filled,
			// but WebSocket/Auto-Reconcile already stored UnRealizedPnL and OpenOrderId/OrderId.
			if (trade.ExitReason == TFuturesExitReason.ManualClose &&
				trade.EntryPrice == exitPrice &&
				(trade.OpenOrderId ?? 0L) > 0m)
			{
				// Reached only when the exit reason is ManualClose, the effective exit equals the
				// entry exactly (so the price formula would give 0) and an open order id is
				// present. A missing UnRealizedPnl then gives 0.
				return trade.UnRealizedPnl.GetValueOrDefault();
			}

			// Generic price formula with the same sign rule as the stop-loss branch: entry 100,
			// exit 110 and quantity 0.5 give +5 for a long and -5 for a short.
			if (trade.Side == TFuturesSide.Long)
			{
				return (exitPrice - trade.EntryPrice) * qty;
			}

			return (trade.EntryPrice - exitPrice) * qty;
		}

		/// <summary>
		/// Gets trade ROI in percent. PnL / MarginUsed * 100.
		/// If MarginUsed is invalid, falls back to Notional / Leverage.
		/// </summary>
		public static decimal GetTradeROI(TFuturesPositionRecord trade)
		{
			if (trade == null)
			{
				return 0m;
			}

			// Profit comes from GetTradePnl, so the ROI inherits its stop-loss recomputation and
			// its stored-value precedence.
			decimal pnl = GetTradePnl(trade);

			decimal margin = trade.MarginUsed;

			// The fallback margin is notional divided by leverage: entry 2000, quantity 0.5 and
			// leverage 10 give 2000 * 0.5 / 10 = 100. The check needs Quantity itself to be
			// positive, so a negative stored quantity leaves margin at zero.
			if (margin <= 0m && trade.EntryPrice > 0m && trade.Quantity > 0m && trade.Leverage > 0)
			{
				margin = (trade.EntryPrice * Math.Abs(trade.Quantity)) / trade.Leverage;
			}

			// No usable margin yields 0 rather than a division by zero.
			if (margin <= 0m)
			{
				return 0m;
			}

			// Result is a percent, not a fraction: PnL 5 on margin 100 gives 5 / 100 * 100 = 5.
			decimal roi = (pnl / margin) * 100m;

			// Any ROI of 1000 percent or more in either direction is reported as 0. Such rows land
			// in the zero bucket of the ROI chart and count as 0 in every ROI average.
			if (Math.Abs(roi) >= 1000m)
			{
				return 0m;
			}

			return roi;
		}

		/// <summary>
		/// Gets trade duration.
		/// </summary>
		public static TimeSpan GetDuration(TFuturesPositionRecord trade)
		{
			if (trade == null)
			{
				return TimeSpan.Zero;
			}

			// Open trades, and any record without a close time, report zero duration.
			if (!trade.CloseTimeUtc.HasValue)
			{
				return TimeSpan.Zero;
			}

			return trade.CloseTimeUtc.Value - trade.OpenTimeUtc;
		}

		/// <summary>
		/// True if trade PnL is positive.
		/// </summary>
		public static bool IsWin(TFuturesPositionRecord trade)
		{
			// Each call recomputes PnL, so the aggregate methods below that combine IsWin with
			// GetTradePnl evaluate it twice per trade.
			return GetTradePnl(trade) > 0m;
		}

		/// <summary>
		/// True if trade PnL is negative.
		/// </summary>
		public static bool IsLoss(TFuturesPositionRecord trade)
		{
			return GetTradePnl(trade) < 0m;
		}

		/// <summary>
		/// True if trade PnL is exactly zero / breakeven.
		/// </summary>
		public static bool IsBreakeven(TFuturesPositionRecord trade)
		{
			// The decimal comparison is exact: a trade with PnL 0.0000001 is a win, not breakeven.
			return GetTradePnl(trade) == 0m;
		}

		#endregion

		#region Summary Calculations

		/// <summary>
		/// Gets closed futures trades sorted by open time.
		/// </summary>
		public static List<TFuturesPositionRecord> GetClosedTrades(IEnumerable<TFuturesPositionRecord> trades)
		{
			// Base filter for all the public summary figures: drops nulls, rows still open and
			// rows without a close time, then orders by open time, which is the order the drawdown
			// walk in BuildSummary relies on.
			return trades
				.Where(t => t != null)
				.Where(t => !t.IsOpen)
				.Where(t => t.CloseTimeUtc.HasValue)
				.OrderBy(t => t.OpenTimeUtc)
				.ToList();
		}

		/// <summary>
		/// Total PnL from closed futures trades.
		/// </summary>
		public static decimal TotalPnL(IEnumerable<TFuturesPositionRecord> trades)
		{
			// Sums over every closed trade; an input with nothing closed gives 0.
			return GetClosedTrades(trades).Sum(t => GetTradePnl(t));
		}

		/// <summary>
		/// Average ROI from closed futures trades.
		/// </summary>
		public static decimal AverageROI(IEnumerable<TFuturesPositionRecord> trades)
		{
			List<TFuturesPositionRecord> closedTrades = GetClosedTrades(trades);

			if (closedTrades.Count == 0)
			{
				return 0m;
			}

			// Plain mean of per-trade ROI, not total PnL over total margin. Trades whose ROI was
			// set to 0 by the 1000 percent rule still count in the denominator.
			return closedTrades.Average(t => GetTradeROI(t));
		}

		/// <summary>
		/// Futures win rate. Breakeven is not counted as win.
		/// </summary>
		public static decimal WinRate(IEnumerable<TFuturesPositionRecord> trades)
		{
			List<TFuturesPositionRecord> closedTrades = GetClosedTrades(trades);

			if (closedTrades.Count == 0)
			{
				return 0m;
			}

			// Returned as a fraction from 0 to 1, not a percent: 3 wins out of 4 closed trades
			// give 0.75. Breakeven trades stay in the denominator.
			return (decimal)closedTrades.Count(t => IsWin(t)) / closedTrades.Count;
		}

		/// <summary>
		/// Profit factor = gross profit / absolute gross loss.
		/// </summary>
		public static decimal ProfitFactor(IEnumerable<TFuturesPositionRecord> trades)
		{
			List<TFuturesPositionRecord> closedTrades = GetClosedTrades(trades);

			decimal grossProfit = closedTrades
				.Where(t => IsWin(t))
				.Sum(t => GetTradePnl(t));

			decimal grossLoss = Math.Abs(
				closedTrades
				.Where(t => IsLoss(t))
				.Sum(t => GetTradePnl(t)));

			// With no losing trade the gross profit itself is returned (for example 12.5 when the
			// winners made 12.5 in total), whereas BuildSummary reports decimal.MaxValue in the
			// same case.
			if (grossLoss <= 0m)
			{
				return grossProfit;
			}

			// Example: wins of 6 and 4 and losses of -2 and -3 give 10 / 5 = 2.
			return grossProfit / grossLoss;
		}

		/// <summary>
		/// Average winning futures trade PnL.
		/// </summary>
		public static decimal AverageWin(IEnumerable<TFuturesPositionRecord> trades)
		{
			List<decimal> wins = GetClosedTrades(trades)
				.Where(t => IsWin(t))
				.Select(t => GetTradePnl(t))
				.ToList();

			if (wins.Count == 0)
			{
				return 0m;
			}

			// Mean over winning trades only, so breakevens and losses do not pull it down.
			return wins.Average();
		}

		/// <summary>
		/// Average losing futures trade PnL. Returns negative number.
		/// </summary>
		public static decimal AverageLoss(IEnumerable<TFuturesPositionRecord> trades)
		{
			List<decimal> losses = GetClosedTrades(trades)
				.Where(t => IsLoss(t))
				.Select(t => GetTradePnl(t))
				.ToList();

			if (losses.Count == 0)
			{
				return 0m;
			}

			// Losses keep their sign, so the mean is negative; with no losing trade it is 0.
			return losses.Average();
		}

		/// <summary>
		/// Gets the biggest positive futures trade.
		/// </summary>
		public static TFuturesPositionRecord BestTrade(IEnumerable<TFuturesPositionRecord> trades)
		{
			// Highest PnL regardless of sign, so if every trade lost this is the smallest loss;
			// null when nothing is closed. On ties the earlier-opened trade wins, because the
			// ordering is stable and the input is already sorted by open time.
			return GetClosedTrades(trades)
				.OrderByDescending(t => GetTradePnl(t))
				.FirstOrDefault();
		}

		/// <summary>
		/// Gets the worst negative futures trade.
		/// </summary>
		public static TFuturesPositionRecord WorstTrade(IEnumerable<TFuturesPositionRecord> trades)
		{
			// Mirror of BestTrade: the lowest PnL, which is a winning trade when no trade lost;
			// null when nothing is closed.
			return GetClosedTrades(trades)
				.OrderBy(t => GetTradePnl(t))
				.FirstOrDefault();
		}

		/// <summary>
		/// Average futures trade holding duration.
		/// </summary>
		public static TimeSpan AverageDuration(IEnumerable<TFuturesPositionRecord> trades)
		{
			List<TFuturesPositionRecord> closedTrades = GetClosedTrades(trades);

			if (closedTrades.Count == 0)
			{
				return TimeSpan.Zero;
			}

			// Durations are averaged as total seconds in double and then turned back into a
			// TimeSpan.
			double avgSeconds = closedTrades.Average(t => GetDuration(t).TotalSeconds);

			return TimeSpan.FromSeconds(avgSeconds);
		}

		/// <summary>
		/// LONG win rate.
		/// </summary>
		public static decimal LongWinRate(IEnumerable<TFuturesPositionRecord> trades)
		{
			List<TFuturesPositionRecord> longTrades = GetClosedTrades(trades)
				.Where(t => t.Side == TFuturesSide.Long)
				.ToList();

			if (longTrades.Count == 0)
			{
				return 0m;
			}

			// Fraction from 0 to 1 of long trades with positive PnL; 0 when there are no long
			// trades.
			return (decimal)longTrades.Count(t => IsWin(t)) / longTrades.Count;
		}

		/// <summary>
		/// SHORT win rate.
		/// </summary>
		public static decimal ShortWinRate(IEnumerable<TFuturesPositionRecord> trades)
		{
			List<TFuturesPositionRecord> shortTrades = GetClosedTrades(trades)
				.Where(t => t.Side == TFuturesSide.Short)
				.ToList();

			if (shortTrades.Count == 0)
			{
				return 0m;
			}

			// Short counterpart of LongWinRate, with the same scale and the same rule for an empty
			// set.
			return (decimal)shortTrades.Count(t => IsWin(t)) / shortTrades.Count;
		}

		/// <summary>
		/// Number of Take Profit closed futures trades.
		/// </summary>
		public static int TpCount(IEnumerable<TFuturesPositionRecord> trades)
		{
			// Counts by recorded exit reason only, whether or not the trade made money.
			return GetClosedTrades(trades)
				.Count(t => t.ExitReason == TFuturesExitReason.TakeProfit);
		}

		/// <summary>
		/// Number of Stop Loss closed futures trades.
		/// </summary>
		public static int SlCount(IEnumerable<TFuturesPositionRecord> trades)
		{
			// Counts stop-loss exits by reason; these are the trades whose PnL GetTradePnl
			// recomputes from the stop price.
			return GetClosedTrades(trades)
				.Count(t => t.ExitReason == TFuturesExitReason.StopLoss);
		}

		/// <summary>
		/// Number of futures trades that used scale-in.
		/// </summary>
		public static int ScaleInTrades(IEnumerable<TFuturesPositionRecord> trades)
		{
			// A trade counts once however many scale-ins it had.
			return GetClosedTrades(trades)
				.Count(t => t.ScaleInCount > 0);
		}

		#endregion

		#region Shared Graph Logic

		/// <summary>
		/// Returns the latest closed futures trades.
		/// Shared by Futures TradesPanel and Futures MainDashboard graphs.
		/// </summary>
		private static List<TFuturesPositionRecord> GetRecentClosedTrades(
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			// A null source gives an empty list, so the chart builders can treat it as "nothing to
			// draw".
			if (positions == null)
			{
				return new List<TFuturesPositionRecord>();
			}

			// A non-positive limit is raised to 1, so at least the newest trade is kept.
			if (maxTrades <= 0)
			{
				maxTrades = 1;
			}

			// Takes the newest trades by close time, then puts them back in oldest-first order.
			// Example: maxTrades 3 with five closed trades closing at times 1 to 5 keeps those
			// closing at 3, 4 and 5, ordered 3, 4, 5, so charts read left to right in time.
			return positions
				.Where(p => p != null)
				.Where(p => !p.IsOpen)
				.Where(p => p.CloseTimeUtc.HasValue)
				.OrderByDescending(p => p.CloseTimeUtc.Value)
				.Take(maxTrades)
				.OrderBy(p => p.CloseTimeUtc.Value)
				.ToList();
		}

		/// <summary>
		/// Builds futures summary.
		/// </summary>
		public static TFuturesPerformanceSummary BuildSummary(IEnumerable<TFuturesPositionRecord> positions)
		{
			// Unlike the charts, the summary uses every closed trade, not just the newest, ordered
			// by open time; that order drives the equity and drawdown walk below.
			List<TFuturesPositionRecord> rows = GetClosedTrades(positions);

			TFuturesPerformanceSummary summary = new TFuturesPerformanceSummary();

			if (rows.Count == 0)
			{
				// With nothing closed, the summary keeps the values set by its constructor.
				return summary;
			}

			decimal totalPnl = 0m;
			decimal grossProfit = 0m;
			decimal grossLoss = 0m;

			decimal longPnl = 0m;
			decimal shortPnl = 0m;

			decimal longRoi = 0m;
			decimal shortRoi = 0m;
			decimal allRoi = 0m;

			int wins = 0;
			int losses = 0;

			int longTrades = 0, longWins = 0;
			int shortTrades = 0, shortWins = 0;

			int tpCount = 0;
			int slCount = 0;
			int scaleInTrades = 0;

			decimal totalDurationMinutes = 0m;

			// Sentinels: maxWin moves only on a winning trade and maxLoss only on a losing one. An
			// untouched sentinel therefore means "no such trade" and is mapped to 0 at the end.
			decimal maxWin = decimal.MinValue;
			decimal maxLoss = decimal.MaxValue;

			TFuturesPositionRecord bestTrade = null;
			TFuturesPositionRecord worstTrade = null;

			// Equity starts at 0 and the peak never drops below 0, so a run of losses from the
			// very first trade already counts as drawdown.
			decimal equity = 0m;
			decimal peakEquity = 0m;
			decimal maxDrawdown = 0m;

			foreach (TFuturesPositionRecord row in rows)
			{
				// PnL and ROI are computed once per row here, so every figure in the summary
				// agrees with a single GetTradePnl result for that row.
				decimal effectivePnl = GetTradePnl(row);
				decimal effectiveRoi = GetTradeROI(row);

				totalPnl += effectivePnl;
				allRoi += effectiveRoi;

				totalDurationMinutes += (decimal)GetDuration(row).TotalMinutes;

				if (row.ExitReason == TFuturesExitReason.TakeProfit)
				{
					tpCount++;
				}

				if (row.ExitReason == TFuturesExitReason.StopLoss)
				{
					slCount++;
				}

				if (row.ScaleInCount > 0)
				{
					scaleInTrades++;
				}

	
				// Breakeven rows (PnL exactly 0) enter neither the win branch nor the loss branch,
				// yet they still count in TotalTrades and in every rate's denominator.
				if (effectivePnl > 0m)
				{
					wins++;

					grossProfit += effectivePnl;

					// The strict comparison keeps the earliest-opened trade when two wins tie for
					// the largest PnL; the loss branch below behaves the same way. BestTrade stays
					// null when no trade won.
					if (effectivePnl > maxWin)
					{
						maxWin = effectivePnl;
						bestTrade = row;
					}
				}
				else if (effectivePnl < 0m)
				{
					losses++;

					grossLoss += Math.Abs(effectivePnl);

					if (effectivePnl < maxLoss)
					{
						maxLoss = effectivePnl;
						worstTrade = row;
					}
				}

				// A Side other than Long or Short still counts in the overall totals but in
				// neither direction bucket.
				if (row.Side == TFuturesSide.Long)
				{
					longTrades++;
					longPnl += effectivePnl;
					longRoi += effectiveRoi;

					if (effectivePnl > 0m)
					{
						longWins++;
					}
				}
				else if (row.Side == TFuturesSide.Short)
				{
					shortTrades++;
					shortPnl += effectivePnl;
					shortRoi += effectiveRoi;

					if (effectivePnl > 0m)
					{
						shortWins++;
					}
				}

				// Running drawdown walk. Example with PnLs +5, -3, -4, +10: equity is 5, 2, -2, 8;
				// peak is 5, 5, 5, 8; drawdown is 0, 3, 7, 0; maxDrawdown ends at 7.
				equity += effectivePnl;

				if (equity > peakEquity)
				{
					peakEquity = equity;
				}

				decimal drawdown = peakEquity - equity;

				if (drawdown > maxDrawdown)
				{
					maxDrawdown = drawdown;
				}
			}

			summary.TotalTrades = rows.Count;
			summary.Wins = wins;
			summary.Losses = losses;
			// Fraction from 0 to 1, the same scale as WinRate.
			summary.WinRate = rows.Count > 0 ? (decimal)wins / rows.Count : 0m;

			summary.TotalPnL = totalPnl;
			// NetProfit and TotalPnL hold the same value; nothing is deducted between them here.
			summary.NetProfit = totalPnl;

			summary.GrossProfit = grossProfit;
			summary.GrossLoss = grossLoss;
			summary.AverageWin = wins > 0 ? grossProfit / wins : 0m;
			// Stored as a negative number, matching AverageLoss: losses of -2 and -4 give -3.
			summary.AverageLoss = losses > 0 ? -(grossLoss / losses) : 0m;

			if (grossLoss > 0m)
			{
				summary.ProfitFactor = grossProfit / grossLoss;
			}
			else
			{
				// With no losses, any profit gives decimal.MaxValue as an "unbounded" marker and
				// no profit gives 0, so displays receive decimal.MaxValue in the all-winning case.
				summary.ProfitFactor = grossProfit > 0 ? decimal.MaxValue : 0m;
			}

			summary.AverageTrade = rows.Count > 0 ? totalPnl / rows.Count : 0m;

			// Mean of per-trade ROI across all rows, the same figure AverageROI returns.
			summary.AverageROI = rows.Count > 0 ? allRoi / rows.Count : 0m;

			summary.LongTrades = longTrades;
			summary.LongPnL = longPnl;
			summary.LongAverageROI = longTrades > 0 ? longRoi / longTrades : 0m;
			summary.LongWinRate = longTrades > 0 ? (decimal)longWins / longTrades : 0m;

			summary.ShortTrades = shortTrades;
			summary.ShortPnL = shortPnl;
			summary.ShortAverageROI = shortTrades > 0 ? shortRoi / shortTrades : 0m;
			summary.ShortWinRate = shortTrades > 0 ? (decimal)shortWins / shortTrades : 0m;

			summary.TakeProfitTrades = tpCount;
			summary.StopLossTrades = slCount;
			summary.ScaleInTrades = scaleInTrades;

			summary.AverageHoldingMinutes = rows.Count > 0 ? totalDurationMinutes / rows.Count : 0m;
			// Minutes are summed as decimal and converted through double into a TimeSpan.
			summary.AverageDuration = TimeSpan.FromMinutes((double)summary.AverageHoldingMinutes);

			summary.MaxWin = maxWin == decimal.MinValue ? 0m : maxWin;
			summary.MaxLoss = maxLoss == decimal.MaxValue ? 0m : maxLoss;

			summary.BestTrade = bestTrade;
			summary.WorstTrade = worstTrade;

			// Breakeven rows fall into neither rate, so WinRate plus lossRate can be below 1.
			decimal lossRate = rows.Count > 0 ? (decimal)losses / rows.Count : 0m;

			// Expectancy per trade. Example: 10 trades, with 6 wins averaging 2 and 4 losses
			// averaging -1.5, give 0.6 * 2 - 0.4 * 1.5 = 0.6.
			summary.Expectancy =
				(summary.WinRate * summary.AverageWin)
				- (lossRate * Math.Abs(summary.AverageLoss));

			summary.MaxDrawdown = maxDrawdown;

			if (maxDrawdown > 0m)
			{
				// Example: total PnL 14 with a max drawdown of 7 gives 2.
				summary.RecoveryFactor = totalPnl / maxDrawdown;
			}
			else
			{
				// Same convention as ProfitFactor: no drawdown with positive PnL gives
				// decimal.MaxValue; otherwise 0.
				summary.RecoveryFactor = totalPnl > 0m ? decimal.MaxValue : 0m;
			}

			return summary;
		}

		/// <summary>
		/// Builds MT5 style movement chart.
		/// Entry price -> Exit price segment.
		/// Green = Win, Red = Loss.
		/// Circle = LONG, Diamond = SHORT.
		/// </summary>
		public static void BuildTradeMovementChart(
			LiveCharts.WinForms.CartesianChart chart,
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			// The chart is cleared only after both arguments pass this check, so a null source
			// leaves the chart's current content untouched.
			if (chart == null || positions == null)
			{
				return;
			}

			// Series and both axes are emptied before filtering, so a call with no drawable trades
			// leaves an empty chart rather than stale data.
			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			// After the newest-trades cut, rows are re-sorted by open time, and trades without a
			// positive entry price are dropped.
			List<TFuturesPositionRecord> trades = GetRecentClosedTrades(positions, maxTrades)
				.Where(t => t.EntryPrice > 0m)
				.OrderBy(t => t.OpenTimeUtc)
				.ToList();

			if (trades.Count == 0)
			{
				return;
			}

			SeriesCollection series = new SeriesCollection();

			// The x position advances only for plotted trades, so skipped trades leave no gap
			// between segments.
			double index = 0.0;

			foreach (TFuturesPositionRecord trade in trades)
			{
				decimal exit = GetEffectiveExitPrice(trade);

				// Trades with neither an exit price nor a stop-loss price are skipped here.
				if (exit <= 0m)
				{
					continue;
				}

				decimal pnl = GetTradePnl(trade);
				decimal roi = GetTradeROI(trade);

				bool isLong = trade.Side == TFuturesSide.Long;

				Brush color;

				// Colour follows the sign of PnL, and breakeven is gray.
				if (pnl > 0m)
				{
					color = Brushes.ForestGreen;
				}
				else if (pnl < 0m)
				{
					color = Brushes.IndianRed;
				}
				else
				{
					color = Brushes.Gray;
				}

				ChartValues<ObservablePoint> values = new ChartValues<ObservablePoint>();

				values.Add(new ObservablePoint(index, (double)trade.EntryPrice));
				// Each trade is a two-point line from the entry at x = index to the exit at x =
				// index + 0.65, leaving a 0.35 gap before the next entry. Example: the third
				// plotted trade spans x 2.0 to 2.65.
				values.Add(new ObservablePoint(index + 0.65, (double)exit));

				string directionText = isLong ? "LONG" : "SHORT";
				string resultText = pnl > 0m ? "WIN" : pnl < 0m ? "LOSS" : "BE";

				// One series per trade. Because the x-axis labels are blanked below, the series
				// title is the only place where the trade's direction, result, PnL and ROI appear.
				LineSeries lineSeries = new LineSeries
				{
					Title = directionText + " " + resultText +
						" | PnL " + pnl.ToString("+0.00;-0.00;0.00") +
						" | ROI " + roi.ToString("+0.0;-0.0;0.0") + "%",
					Values = values,
					LineSmoothness = 0.0,
					Stroke = color,
					StrokeThickness = 2.0,
					Fill = Brushes.Transparent,
					PointGeometry = isLong
						? DefaultGeometries.Circle
						: DefaultGeometries.Diamond,
					PointGeometrySize = 7.0,
					DataLabels = false
				};

				series.Add(lineSeries);

				index += 1.0;
			}

			chart.Series = series;

			// The formatter returns an empty string for every x, so trade positions carry no text;
			// Step 1 puts a separator at every whole index.
			chart.AxisX.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Trades",
				MinValue = 0,
				LabelFormatter = delegate (double value) { return ""; },
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			// Prices are labelled in whole dollars with group separators.
			chart.AxisY.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Price",
				LabelFormatter = delegate (double value) { return "$" + value.ToString("N0"); }
			});

			chart.LegendLocation = LegendLocation.None;
			chart.DisableAnimations = true;
			chart.Hoverable = true;
			// Update(true, true) restarts the view and forces a redraw after the series and axes
			// were replaced.
			chart.Update(true, true);
		}

		/// <summary>
		/// Builds MT5 style movement chart.
		/// Entry price -> Exit price segment.
		/// Green = Win, Red = Loss.
		/// Circle = LONG, Diamond = SHORT.
		/// </summary>
		public static void BuildTradeMovementChartOld(
			LiveCharts.WinForms.CartesianChart chart,
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			// Only the chart is checked; a null positions list is absorbed by
			// GetRecentClosedTrades and ends at the empty-trades return.
			if (chart == null)
			{
				return;
			}

			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			List<TFuturesPositionRecord> trades = GetRecentClosedTrades(positions, maxTrades)
				.Where(t => t.EntryPrice > 0m)
				.OrderBy(t => t.OpenTimeUtc)
				.ToList();

			if (trades.Count == 0)
			{
				return;
			}

			SeriesCollection series = new SeriesCollection();

			double index = 0.0;

			foreach (TFuturesPositionRecord trade in trades)
			{
				decimal exit = GetEffectiveExitPrice(trade);

				if (exit <= 0m)
				{
					continue;
				}

				decimal pnl = GetTradePnl(trade);
				decimal roi = GetTradeROI(trade);

				bool isLong = trade.Side == TFuturesSide.Long;
				bool isWin = pnl > 0m;

				Brush color;

				// Four colours by direction and result: long win, long non-win, short win and
				// short non-win. A breakeven trade is not a win, so it takes the non-win colour of
				// its side while its title still says BE.
				if (isLong && isWin)
				{
					color = Brushes.LimeGreen;
				}
				else if (isLong)
				{
					color = Brushes.DarkGreen;
				}
				else if (isWin)
				{
					color = Brushes.Orange;
				}
				else
				{
					color = Brushes.Red;
				}

				ChartValues<ObservablePoint> values = new ChartValues<ObservablePoint>();

				values.Add(new ObservablePoint(index, (double)trade.EntryPrice));
				values.Add(new ObservablePoint(index + 0.65, (double)exit));

				string directionText = isLong ? "LONG" : "SHORT";
				string resultText = isWin ? "WIN" : pnl < 0m ? "LOSS" : "BE";

				LineSeries lineSeries = new LineSeries
				{
					Title = directionText + " " + resultText +
						" | PnL " + pnl.ToString("+0.00;-0.00;0.00") +
						" | ROI " + roi.ToString("+0.0;-0.0;0.0") + "%",
					Values = values,

					LineSmoothness = 0.0,

					Stroke = color,
					StrokeThickness = 2.0,
					Fill = Brushes.Transparent,

					PointGeometry = DefaultGeometries.Circle,
					PointGeometrySize = 7.0,

					DataLabels = false
				};

				series.Add(lineSeries);

				index += 1.0;
			}

			// No Hoverable setting or explicit Update call follows here, and the x axis keeps the
			// library's default label formatter.
			chart.Series = series;

			chart.AxisX.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Trades",
				MinValue = 0,
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			chart.AxisY.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Price",
				LabelFormatter = value => "$" + value.ToString("N0")
			});

			chart.LegendLocation = LiveCharts.LegendLocation.None;
			chart.DisableAnimations = true;
		}

		/// <summary>
		/// Returns exactly one label per trade, in the same order as the trades, so it lines up
		/// index for index with the chart values. Only every labelEvery-th entry and the last one
		/// carry text; the rest are empty strings. Example: 26 trades with labelEvery 3 label
		/// indexes 0, 3, ..., 24 and 25.
		/// </summary>
		private static List<string> BuildSparseLabels(
			List<TFuturesPositionRecord> trades,
			int labelEvery,
			bool includeDirection,
			string dateFormat)
		{
			List<string> labels = new List<string>();

			if (trades == null || trades.Count == 0)
			{
				return labels;
			}

			// A non-positive step becomes 1, which also avoids a modulo by zero.
			if (labelEvery <= 0)
			{
				labelEvery = 1;
			}

			for (int i = 0; i < trades.Count; i++)
			{
				TFuturesPositionRecord t = trades[i];

				if (i % labelEvery == 0 || i == trades.Count - 1)
				{
					// The close time is formatted with the caller's pattern; a missing close time
					// gives an empty label.
					string label = t.CloseTimeUtc.HasValue ? t.CloseTimeUtc.Value.ToString(dateFormat) : "";

					if (includeDirection)
					{
						// The direction letter sits on its own line above the date; any Side other
						// than Long shows as S.
						label = (t.Side == TFuturesSide.Long ? "L" : "S") + "\n" + label;
					}

					labels.Add(label);
				}
				else
				{
					labels.Add("");
				}
			}

			return labels;
		}

		/// <summary>
		/// The label step grows with the count. Examples: 12 or fewer trades label every trade, 25
		/// trades use 3 (indexes 0 to 24, nine labels), and 120 trades use 10 (indexes 0 to 110
		/// plus the last, thirteen labels).
		/// </summary>
		private static int GetLabelEvery(int tradeCount)
		{
			if (tradeCount > 100) return 10;
			if (tradeCount > 80) return 8;
			if (tradeCount > 50) return 5;
			if (tradeCount > 30) return 4;
			if (tradeCount > 20) return 3;
			if (tradeCount > 12) return 2;

			return 1;
		}

		/// <summary>
		/// Builds latest closed futures trades PnL chart.
		/// Used by Futures Main Dashboard and Futures Trades Panel.
		/// Green = Profit, Red = Loss, Gray = Breakeven.
		/// </summary>
		public static void BuildPnlChart(
			LiveCharts.WinForms.CartesianChart chart,
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			// Same null and clearing rules as BuildTradeMovementChart.
			if (chart == null || positions == null)
			{
				return;
			}

			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			List<TFuturesPositionRecord> trades = GetRecentClosedTrades(positions, maxTrades);

			if (trades.Count == 0)
			{
				return;
			}

			// Three parallel value lists, one per result class, each with exactly one entry per
			// trade. A NaN marks a slot that belongs to another class, so index i in every series
			// matches label i.
			ChartValues<double> positiveValues = new ChartValues<double>();
			ChartValues<double> negativeValues = new ChartValues<double>();
			ChartValues<double> zeroValues = new ChartValues<double>();

			foreach (TFuturesPositionRecord trade in trades)
			{
				decimal pnl = GetTradePnl(trade);

				if (pnl > 0m)
				{
					positiveValues.Add((double)pnl);
					negativeValues.Add(double.NaN);
					zeroValues.Add(double.NaN);
				}
				else if (pnl < 0m)
				{
					positiveValues.Add(double.NaN);
					negativeValues.Add((double)pnl);
					zeroValues.Add(double.NaN);
				}
				else
				{
					positiveValues.Add(double.NaN);
					negativeValues.Add(double.NaN);
					zeroValues.Add(0d);
				}
			}

			int labelEvery = GetLabelEvery(trades.Count);
			// PnL labels carry the direction letter and the close date and time.
			List<string> labels = BuildSparseLabels(trades, labelEvery, true, "MM-dd HH:mm");
			// Value labels appear on win and loss columns only for 20 or fewer trades; breakeven
			// columns never show them.
			bool showValueLabels = trades.Count <= 20;

			ColumnSeries winSeries = new ColumnSeries
			{
				Title = "WIN",
				Values = positiveValues,
				Fill = Brushes.ForestGreen,
				Stroke = Brushes.DarkGreen,
				StrokeThickness = 1,
				DataLabels = showValueLabels,
				LabelPoint = point => point.Y.ToString("+$0.00;-$0.00;$0.00")
			};

			ColumnSeries lossSeries = new ColumnSeries
			{
				Title = "LOSS",
				Values = negativeValues,
				Fill = Brushes.IndianRed,
				Stroke = Brushes.DarkRed,
				StrokeThickness = 1,
				DataLabels = showValueLabels,
				LabelPoint = point => point.Y.ToString("+$0.00;-$0.00;$0.00")
			};

			ColumnSeries beSeries = new ColumnSeries
			{
				Title = "BE",
				Values = zeroValues,
				Fill = Brushes.Gray,
				Stroke = Brushes.DimGray,
				StrokeThickness = 1,
				DataLabels = false
			};

			chart.Series = new SeriesCollection
			{
				winSeries,
				lossSeries,
				beSeries
			};

			// The sparse labels are used with Step 1, so every trade keeps its slot and the empty
			// labels simply print nothing.
			chart.AxisX.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Closed Trades",
				Labels = labels,
				LabelsRotation = 0,
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			chart.AxisY.Add(new LiveCharts.Wpf.Axis
			{
				Title = "PnL USD",
				LabelFormatter = value => value.ToString("+$0.00;-$0.00;$0.00")
			});

			chart.LegendLocation = LiveCharts.LegendLocation.None;
			chart.DisableAnimations = true;
			chart.Hoverable = true;
			// Forces a fresh redraw with the new series and axes, as in the movement chart.
			chart.Update(true, true);
		}

		/// <summary>
		/// Builds latest closed futures trades ROI chart.
		/// Green = Positive ROI, Red = Negative ROI, Gray = Zero ROI.
		/// </summary>
		public static void BuildRoiChart(
			LiveCharts.WinForms.CartesianChart chart,
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			// Same null and clearing rules as the PnL chart.
			if (chart == null || positions == null)
			{
				return;
			}

			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			List<TFuturesPositionRecord> trades = GetRecentClosedTrades(positions, maxTrades);

			if (trades.Count == 0)
			{
				return;
			}

			ChartValues<double> positiveValues = new ChartValues<double>();
			ChartValues<double> negativeValues = new ChartValues<double>();
			ChartValues<double> zeroValues = new ChartValues<double>();

			foreach (TFuturesPositionRecord trade in trades)
			{
				// Uses GetTradeROI, so a trade with no usable margin, or whose ROI reached 1000
				// percent, shows in the gray zero series.
				decimal roi = GetTradeROI(trade);

				if (roi > 0m)
				{
					positiveValues.Add((double)roi);
					negativeValues.Add(double.NaN);
					zeroValues.Add(double.NaN);
				}
				else if (roi < 0m)
				{
					positiveValues.Add(double.NaN);
					negativeValues.Add((double)roi);
					zeroValues.Add(double.NaN);
				}
				else
				{
					positiveValues.Add(double.NaN);
					negativeValues.Add(double.NaN);
					zeroValues.Add(0d);
				}
			}

			int labelEvery = GetLabelEvery(trades.Count);
			// ROI labels carry the direction letter and the close date only.
			List<string> labels = BuildSparseLabels(trades, labelEvery, true, "MM-dd");
			// The threshold for value labels here is 15 trades, lower than the PnL chart's 20.
			bool showValueLabels = trades.Count <= 15;

			ColumnSeries winSeries = new ColumnSeries
			{
				Title = "Positive ROI",
				Values = positiveValues,
				Fill = Brushes.ForestGreen,
				Stroke = Brushes.DarkGreen,
				StrokeThickness = 1,
				DataLabels = showValueLabels,
				LabelPoint = point => point.Y.ToString("+0.0;-0.0;0.0") + "%"
			};

			ColumnSeries lossSeries = new ColumnSeries
			{
				Title = "Negative ROI",
				Values = negativeValues,
				Fill = Brushes.IndianRed,
				Stroke = Brushes.DarkRed,
				StrokeThickness = 1,
				DataLabels = showValueLabels,
				LabelPoint = point => point.Y.ToString("+0.0;-0.0;0.0") + "%"
			};

			ColumnSeries beSeries = new ColumnSeries
			{
				Title = "Zero ROI",
				Values = zeroValues,
				Fill = Brushes.Gray,
				Stroke = Brushes.DimGray,
				StrokeThickness = 1,
				DataLabels = false
			};

			chart.Series = new SeriesCollection
			{
				winSeries,
				lossSeries,
				beSeries
			};

			chart.AxisX.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Trades",
				Labels = labels,
				LabelsRotation = 0,
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			// Tick values print directly with a percent sign, since GetTradeROI already returns
			// percent.
			chart.AxisY.Add(new LiveCharts.Wpf.Axis
			{
				Title = "ROI %",
				LabelFormatter = value => value.ToString("0.0") + "%"
			});

			chart.LegendLocation = LiveCharts.LegendLocation.None;
			chart.DisableAnimations = true;
			chart.Hoverable = true;
			chart.Update(true, true);
		}

		/// <summary>
		/// Builds latest closed futures trades cumulative PnL chart.
		/// Uses the same filtered source as TradeGraph.
		/// </summary>
		public static void BuildCumulativePnlChart(
			LiveCharts.WinForms.CartesianChart chart,
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			if (chart == null || positions == null)
			{
				return;
			}

			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			// Recent-trade window, oldest first, so the line runs forward in time.
			List<TFuturesPositionRecord> trades = GetRecentClosedTrades(positions, maxTrades);

			if (trades.Count == 0)
			{
				return;
			}

			// One point per trade: the running sum of PnL from the first trade in the window. The
			// line therefore starts at that trade's own PnL, not at the total of all earlier
			// trades.
			ChartValues<double> points = new ChartValues<double>();
			decimal cumulative = 0m;

			foreach (TFuturesPositionRecord trade in trades)
			{
				cumulative += GetTradePnl(trade);
				points.Add((double)cumulative);
			}

			int labelEvery = GetLabelEvery(trades.Count);
			// Labels hold only the date, without a direction letter.
			List<string> labels = BuildSparseLabels(trades, labelEvery, false, "MM-dd");

			// Point markers shrink from 4 to 2 when there are more than 100 trades.
			LineSeries lineSeries = new LineSeries
			{
				Title = "Cumulative PnL",
				Values = points,
				LineSmoothness = 0.0,
				PointGeometry = DefaultGeometries.Circle,
				PointGeometrySize = trades.Count > 100 ? 2 : 4,
				StrokeThickness = 2.0,
				Stroke = Brushes.DodgerBlue,
				Fill = Brushes.Transparent
			};

			chart.Series = new SeriesCollection { lineSeries };

			chart.AxisX.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Trades",
				Labels = labels,
				LabelsRotation = 0,
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			chart.AxisY.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Cumulative PnL",
				LabelFormatter = value => value.ToString("+$0.00;-$0.00;$0.00")
			});

			chart.LegendLocation = LiveCharts.LegendLocation.None;
			chart.DisableAnimations = true;
			chart.Hoverable = true;
			chart.Update(true, true);
		}

		/// <summary>
		/// Builds latest closed futures trades drawdown chart.
		/// Uses the same filtered source as TradeGraph.
		/// </summary>
		public static void BuildDrawdownChart(
			LiveCharts.WinForms.CartesianChart chart,
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			if (chart == null || positions == null)
			{
				return;
			}

			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			List<TFuturesPositionRecord> trades = GetRecentClosedTrades(positions, maxTrades);

			if (trades.Count == 0)
			{
				return;
			}

			ChartValues<double> points = new ChartValues<double>();

			// Same peak and drawdown walk as BuildSummary, but only over the recent window, so the
			// deepest point here can differ from the summary's MaxDrawdown.
			decimal cumulative = 0m;
			decimal peak = 0m;

			foreach (TFuturesPositionRecord trade in trades)
			{
				cumulative += GetTradePnl(trade);

				if (cumulative > peak)
				{
					peak = cumulative;
				}

				decimal drawdown = peak - cumulative;

				// Drawdown is plotted negated so the line hangs below zero: PnLs +5, -3, -4 give
				// points 0, -3, -7.
				points.Add(-(double)drawdown);
			}

			int labelEvery = GetLabelEvery(trades.Count);
			List<string> labels = BuildSparseLabels(trades, labelEvery, false, "MM-dd");

			LineSeries serie = new LineSeries
			{
				Title = "Drawdown",
				Values = points,
				LineSmoothness = 0.0,
				PointGeometry = DefaultGeometries.Circle,
				PointGeometrySize = trades.Count > 100 ? 2 : 4,
				StrokeThickness = 2.0,
				Stroke = Brushes.IndianRed,
				Fill = Brushes.Transparent
			};

			chart.Series = new SeriesCollection { serie };

			chart.AxisX.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Trades",
				Labels = labels,
				LabelsRotation = 0,
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			// MaxValue 0 pins the top of the y axis at zero; the formatter prints -7 as -$7.00.
			chart.AxisY.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Drawdown USD",
				MaxValue = 0,
				LabelFormatter = value => value.ToString("$0.00;-$0.00;$0.00")
			});

			chart.LegendLocation = LiveCharts.LegendLocation.None;
			chart.DisableAnimations = true;
			chart.Hoverable = true;
			chart.Update(true, true);
		}

		/// <summary>
		/// Builds latest closed futures trades PnL chart.
		/// Green = Profit, Red = Loss.
		/// </summary>
		public static void BuildPnlChartOld(
			LiveCharts.WinForms.CartesianChart chart,
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			// Only the chart is checked; a null positions list ends at the empty-trades return.
			if (chart == null)
			{
				return;
			}

			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			List<TFuturesPositionRecord> trades = GetRecentClosedTrades(positions, maxTrades);

			if (trades.Count == 0)
			{
				return;
			}

			// A single series of signed PnL, one column per trade, with no colour split by result.
			ChartValues<double> values = new ChartValues<double>();
			List<string> labels = new List<string>();

			foreach (TFuturesPositionRecord trade in trades)
			{
				decimal pnl = GetTradePnl(trade);

				values.Add((double)pnl);

				string side =
					trade.Side == TFuturesSide.Long
					? "L"
					: "S";

				// CloseTimeUtc.Value is safe to read here because GetRecentClosedTrades keeps only
				// rows with a close time. Every trade gets a label, rotated 45 degrees on the
				// axis.
				labels.Add(
					side +
					"\n" +
					trade.CloseTimeUtc.Value.ToString("MM-dd HH:mm"));
			}

			// Data labels are shown on every column, whatever the trade count.
			ColumnSeries series = new ColumnSeries
			{
				Title = "Trade PnL",
				Values = values,
				DataLabels = true,
				LabelPoint = point => point.Y.ToString("+$0.00;-$0.00;$0.00")
			};

			chart.Series = new SeriesCollection
			{
				series
			};

			chart.AxisX.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Closed Trades",
				Labels = labels,
				LabelsRotation = 45,
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			chart.AxisY.Add(new LiveCharts.Wpf.Axis
			{
				Title = "PnL USD",
				LabelFormatter = value => value.ToString("+$0.00;-$0.00;$0.00")
			});

			chart.LegendLocation =
				LiveCharts.LegendLocation.None;

			// No Hoverable setting or explicit Update call follows.
			chart.DisableAnimations = true;
		}

		/// <summary>
		/// Builds cumulative PnL chart.
		/// </summary>
		public static void BuildCumulativePnlChartOld(
			LiveCharts.WinForms.CartesianChart chart,
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			if (chart == null)
			{
				return;
			}

			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			List<TFuturesPositionRecord> trades = GetRecentClosedTrades(positions, maxTrades);

			if (trades.Count == 0)
			{
				return;
			}

			// Running sum per trade, as in BuildCumulativePnlChart, but every point gets its own
			// date label.
			ChartValues<double> points = new ChartValues<double>();
			List<string> labels = new List<string>();

			decimal cumulative = 0m;

			foreach (TFuturesPositionRecord trade in trades)
			{
				decimal pnl = GetTradePnl(trade);

				cumulative += pnl;

				points.Add((double)cumulative);

				labels.Add(trade.CloseTimeUtc.Value.ToString("MM-dd"));
			}

			LineSeries serie = new LineSeries
			{
				Title = "Cumulative PnL",
				Values = points,
				LineSmoothness = 0.0,
				PointGeometry = DefaultGeometries.Circle,
				PointGeometrySize = 5,
				StrokeThickness = 2,
				Fill = Brushes.Transparent
			};

			chart.Series = new SeriesCollection
			{
				serie
			};

			chart.AxisX.Add(new Axis
			{
				Title = "Trades",
				Labels = labels,
				LabelsRotation = 45,
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			chart.AxisY.Add(new Axis
			{
				Title = "Cumulative PnL",
				LabelFormatter = value => value.ToString("+$0.00;-$0.00;$0.00")
			});

			chart.LegendLocation =
				LiveCharts.LegendLocation.None;

			chart.DisableAnimations = true;
		}

		/// <summary>
		/// Builds drawdown chart.
		/// </summary>
		public static void BuildDrawdownChartOld(
			LiveCharts.WinForms.CartesianChart chart,
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			if (chart == null)
			{
				return;
			}

			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			List<TFuturesPositionRecord> trades = GetRecentClosedTrades(positions, maxTrades);

			if (trades.Count == 0)
			{
				return;
			}

			// Same peak and drawdown walk as BuildDrawdownChart, with a date label for every trade
			// and no explicit point geometry.
			ChartValues<double> points = new ChartValues<double>();
			List<string> labels = new List<string>();

			decimal cumulative = 0m;
			decimal peak = 0m;

			foreach (TFuturesPositionRecord trade in trades)
			{
				decimal pnl = GetTradePnl(trade);

				cumulative += pnl;

				if (cumulative > peak)
				{
					peak = cumulative;
				}

				decimal drawdown = peak - cumulative;

				points.Add(-(double)drawdown);

				labels.Add(trade.CloseTimeUtc.Value.ToString("MM-dd"));
			}

			LineSeries serie = new LineSeries
			{
				Title = "Drawdown",
				Values = points,
				LineSmoothness = 0.0,
				PointGeometrySize = 4,
				StrokeThickness = 2,
				Fill = Brushes.Transparent
			};

			chart.Series = new SeriesCollection
			{
				serie
			};

			chart.AxisX.Add(new Axis
			{
				Title = "Trades",
				Labels = labels,
				LabelsRotation = 45,
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			// MaxValue 0 keeps the top of the axis at zero; the "$" prefix comes before N2
			// formatting, so -7 prints as $-7.00.
			chart.AxisY.Add(new Axis
			{
				Title = "Drawdown USD",
				MaxValue = 0,
				LabelFormatter = value =>
					"$" + value.ToString("N2")
			});

			chart.LegendLocation =
				LiveCharts.LegendLocation.None;

			chart.DisableAnimations = true;
		}

		/// <summary>
		/// Builds ROI chart.
		/// </summary>
		public static void BuildRoiChartOld(
			LiveCharts.WinForms.CartesianChart chart,
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			if (chart == null)
			{
				return;
			}

			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			List<TFuturesPositionRecord> trades = GetRecentClosedTrades(positions, maxTrades);

			if (trades.Count == 0)
			{
				return;
			}

			// Signed ROI per trade in a single column series, labelled with direction and date.
			ChartValues<double> values = new ChartValues<double>();
			List<string> labels = new List<string>();

			foreach (TFuturesPositionRecord trade in trades)
			{
				decimal roi = GetTradeROI(trade);

				values.Add((double)roi);

				string side =
					trade.Side == TFuturesSide.Long
					? "L"
					: "S";

				labels.Add(
					side +
					"\n" +
					trade.CloseTimeUtc.Value.ToString("MM-dd"));
			}

			ColumnSeries series = new ColumnSeries
			{
				Title = "ROI",
				Values = values,
				DataLabels = true,
				LabelPoint = point =>
					point.Y.ToString("+0.0;-0.0;0.0") + "%"
			};

			chart.Series = new SeriesCollection
			{
				series
			};

			chart.AxisX.Add(new Axis
			{
				Title = "Trades",
				Labels = labels,
				LabelsRotation = 45,
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			chart.AxisY.Add(new Axis
			{
				Title = "ROI %",
				LabelFormatter = value =>
					value.ToString("0.0") + "%"
			});

			chart.LegendLocation =
				LiveCharts.LegendLocation.None;

			chart.DisableAnimations = true;
		}

		/// <summary>
		/// Builds LONG vs SHORT net PnL chart.
		/// Shared by Futures TradesPanel and Futures MainDashboard.
		/// </summary>
		public static void BuildDirectionPnlChart(
			LiveCharts.WinForms.CartesianChart chart,
			IEnumerable<TFuturesPositionRecord> positions,
			int maxTrades)
		{
			if (chart == null || positions == null)
			{
				return;
			}

			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			// Only the newest maxTrades closed trades are used, so these totals differ from the
			// summary's LongPnL and ShortPnL whenever older trades exist.
			List<TFuturesPositionRecord> trades = GetRecentClosedTrades(positions, maxTrades);

			if (trades.Count == 0)
			{
				return;
			}

			decimal longPnl = trades
				.Where(t => t.Side == TFuturesSide.Long)
				.Sum(t => GetTradePnl(t));

			decimal shortPnl = trades
				.Where(t => t.Side == TFuturesSide.Short)
				.Sum(t => GetTradePnl(t));

			int longCount = trades.Count(t => t.Side == TFuturesSide.Long);
			int shortCount = trades.Count(t => t.Side == TFuturesSide.Short);

			// Each win test recomputes PnL for that trade.
			int longWins = trades.Count(t => t.Side == TFuturesSide.Long && GetTradePnl(t) > 0m);
			int shortWins = trades.Count(t => t.Side == TFuturesSide.Short && GetTradePnl(t) > 0m);

			// Win rates here are percents from 0 to 100, unlike the 0-to-1 fractions of
			// LongWinRate and the summary. Example: 3 wins out of 4 long trades give 75.
			decimal longWinRate = longCount > 0 ? (decimal)longWins / longCount * 100m : 0m;
			decimal shortWinRate = shortCount > 0 ? (decimal)shortWins / shortCount * 100m : 0m;

			// Two x categories: the long series has its value at index 0 and NaN at index 1, the
			// short series the reverse, so each direction draws one column in its own slot.
			ChartValues<double> longValues = new ChartValues<double>
	{
		(double)longPnl,
		double.NaN
	};

			ChartValues<double> shortValues = new ChartValues<double>
	{
		double.NaN,
		(double)shortPnl
	};

			// Data labels print the signed net PnL, and a NaN slot prints an empty label.
			ColumnSeries longSeries = new ColumnSeries
			{
				Title = "LONG",
				Values = longValues,
				Fill = Brushes.DodgerBlue,
				Stroke = Brushes.RoyalBlue,
				StrokeThickness = 1,
				DataLabels = true,
				LabelPoint = point =>
					double.IsNaN(point.Y)
					? ""
					: point.Y.ToString("+$0.00;-$0.00;$0.00")
			};

			ColumnSeries shortSeries = new ColumnSeries
			{
				Title = "SHORT",
				Values = shortValues,
				Fill = Brushes.DarkOrange,
				Stroke = Brushes.OrangeRed,
				StrokeThickness = 1,
				DataLabels = true,
				LabelPoint = point =>
					double.IsNaN(point.Y)
					? ""
					: point.Y.ToString("+$0.00;-$0.00;$0.00")
			};

			chart.Series = new SeriesCollection
			{
				longSeries,
				shortSeries
			};

			// Each category label stacks direction, trade count and win rate on three lines, for
			// example LONG, 4 trades, WR 75.0%.
			chart.AxisX.Add(new LiveCharts.Wpf.Axis
			{
				Labels = new List<string>
		{
			$"LONG\n{longCount} trades\nWR {longWinRate:F1}%",
			$"SHORT\n{shortCount} trades\nWR {shortWinRate:F1}%"
		},
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			chart.AxisY.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Net PnL",
				LabelFormatter = value => value.ToString("+$0.00;-$0.00;$0.00")
			});

			chart.LegendLocation = LiveCharts.LegendLocation.None;
			chart.DisableAnimations = true;
			chart.Hoverable = true;
			chart.Update(true, true);
		}

		/// <summary>
		/// Builds LONG vs SHORT net PnL chart.
		/// Shared by Futures TradesPanel and Futures MainDashboard.
		/// </summary>
		public static void BuildDirectionPnlChartOld(
	LiveCharts.WinForms.CartesianChart chart,
	IEnumerable<TFuturesPositionRecord> positions)
		{
			// Only the chart is checked before clearing.
			if (chart == null)
			{
				return;
			}

			chart.Series.Clear();
			chart.AxisX.Clear();
			chart.AxisY.Clear();

			// Uses every closed trade from GetClosedTrades rather than a recent window.
			List<TFuturesPositionRecord> rows = GetClosedTrades(positions);

			if (rows.Count == 0)
			{
				return;
			}

			decimal longPnl = rows
				.Where(t => t.Side == TFuturesSide.Long)
				.Sum(t => GetTradePnl(t));

			decimal shortPnl = rows
				.Where(t => t.Side == TFuturesSide.Short)
				.Sum(t => GetTradePnl(t));

			// One series with long net PnL at x 0 and short net PnL at x 1, matching the two axis
			// labels below.
			ChartValues<double> values = new ChartValues<double>();
			values.Add((double)longPnl);
			values.Add((double)shortPnl);

			ColumnSeries series = new ColumnSeries
			{
				Title = "Direction PnL",
				Values = values,
				DataLabels = true,
				LabelPoint = point =>
					point.Y.ToString("+$0.00;-$0.00;$0.00")
			};

			chart.Series = new SeriesCollection
			{
				series
			};

			chart.AxisX.Add(new LiveCharts.Wpf.Axis
			{
				Labels = new List<string> { "LONG", "SHORT" },
				Separator = new LiveCharts.Wpf.Separator { Step = 1 }
			});

			chart.AxisY.Add(new LiveCharts.Wpf.Axis
			{
				Title = "Net PnL",
				LabelFormatter = value =>
					value.ToString("+$0.00;-$0.00;$0.00")
			});

			chart.LegendLocation =
				LiveCharts.LegendLocation.None;

			chart.DisableAnimations = true;
		}

		#endregion

	}
}
