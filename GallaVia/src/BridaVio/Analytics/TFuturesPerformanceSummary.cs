/*
 * Performance figures of closed futures trades, filled by TFuturesTradeAnalytics.BuildSummary.
 * Rates are fractions from 0 to 1; amounts are in quote currency.
 */
using GallaVia;
using System;

namespace BridaVio.Analytics
{
	/// <summary>
	/// Holds closed-trade summary figures as public settable properties with no logic of its own,
	/// so every value depends on the code that fills it. Figures are grouped as totals, averages,
	/// extremes, long and short splits, and exit-type counts.
	/// </summary>
	public class TFuturesPerformanceSummary
	{
		/// <summary>
		/// Nothing here ties Wins plus Losses to TotalTrades, or WinRate to their ratio.
		/// </summary>
		public int TotalTrades { get; set; }
		public int Wins { get; set; }
		public int Losses { get; set; }
		public decimal WinRate { get; set; }

		public decimal TotalPnL { get; set; }
		public decimal NetProfit { get; set; }
		public decimal GrossProfit { get; set; }
		public decimal GrossLoss { get; set; }
		public decimal ProfitFactor { get; set; }
		public decimal Expectancy { get; set; }

		public decimal AverageWin { get; set; }
		public decimal AverageLoss { get; set; }
		public decimal AverageTrade { get; set; }
		public decimal AverageROI { get; set; }
		/// <summary>
		/// AverageDuration and AverageHoldingMinutes are set separately; nothing here keeps them in
		/// agreement.
		/// </summary>
		public TimeSpan AverageDuration { get; set; }
		public decimal AverageHoldingMinutes { get; set; }

		public decimal MaxWin { get; set; }
		public decimal MaxLoss { get; set; }
		public decimal MaxDrawdown { get; set; }
		public decimal RecoveryFactor { get; set; }
		/// <summary>
		/// BestTrade and WorstTrade are references that stay null until assigned.
		/// </summary>
		public TFuturesPositionRecord BestTrade { get; set; }
		public TFuturesPositionRecord WorstTrade { get; set; }

		public int LongTrades { get; set; }
		public decimal LongPnL { get; set; }
		public decimal LongWinRate { get; set; }
		public decimal LongAverageROI { get; set; }

		public int ShortTrades { get; set; }
		public decimal ShortPnL { get; set; }
		public decimal ShortWinRate { get; set; }
		public decimal ShortAverageROI { get; set; }

		/// <summary>
		/// These counters are independent; nothing here makes them add up to TotalTrades.
		/// </summary>
		public int TakeProfitTrades { get; set; }
		public int StopLossTrades { get; set; }
		public int ScaleInTrades { get; set; }
	}
}
