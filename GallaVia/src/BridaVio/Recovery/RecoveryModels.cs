/*
 * Plain data holders for estimating whether an open position reaches its take-profit or its
 * stop-loss first. The classes hold price bars, one position, tuning settings and the resulting
 * estimate. None of them has logic of its own; any consumer reads and fills these properties.
 */
using System;

namespace BridaVio.Recovery
{
	/// <summary>
	/// One OHLC bar keyed by UTC time; the settings below count bars as 15 minutes each.
	/// </summary>
	public sealed class PriceBar
	{
		public DateTime Utc { get; set; }
		public decimal Open { get; set; }
		public decimal High { get; set; }
		public decimal Low { get; set; }
		public decimal Close { get; set; }
	}

	/// <summary>
	/// Counts are in bars and the rest are decimal fractions. Derived defaults: HorizonBars 96*7 =
	/// 672, HistoricalBars 24*4*365 = 35040, SampleStrideBars and MinPositionAgeBars 96 each.
	/// NegativeExpectedValueThreshold and EstimatedFundingCostFraction default to 0, and
	/// EnableRecoveryExitCandidates defaults to false.
	/// </summary>
	public sealed class RecoveryConfig
	{
		// 7-day observation: 7 * 24 * 4 = 672 fifteen-minute bars.
		public int HorizonBars { get; set; } = 96 * 7;
		// Historical window: one year of 15-minute bars.
		public int HistoricalBars { get; set; } = 24 * 4 * 365;
		// Sampling interval: one day.
		public int SampleStrideBars { get; set; } = 24 * 4;
		// Minimum usable sample count.
		public int MinimumSamples { get; set; } = 100;
		// Minimum age before recovery detection starts: one day.
		public int MinPositionAgeBars { get; set; } = 24 * 4;
		// Three consecutive confirmations.
		public int ConfirmationCount { get; set; } = 3;
		// Minimum adverse progress required before recovery.
		public decimal MinAdverseProgress { get; set; } = 0.10m;
		// Rebound threshold.
		public decimal RecoveryReboundFraction { get; set; } = 0.90m;
		// Price movement back toward adverse terms beyond this disarms recovery.
		public decimal RecoveryGivebackFraction { get; set; } = 0.02m;
		// Threshold below which the historical model may recommend exit.
		public decimal NegativeExpectedValueThreshold { get; set; }
		// Round-trip transaction cost estimate.
		public decimal EstimatedRoundTripCostFraction { get; set; } = 0.0008m;
		// Estimated funding/holding cost as a fraction of position notional.
		public decimal EstimatedFundingCostFraction { get; set; }
		// Recovery exit candidates are disabled by default.
		public bool EnableRecoveryExitCandidates { get; set; }
	}

	public sealed class RecoveryPosition
	{
		public string Id { get; set; }
		public string Symbol { get; set; }
		public bool IsLong { get; set; }
		public DateTime OpenUtc { get; set; }
		public decimal Entry { get; set; }
		public decimal TakeProfit { get; set; }
		public decimal StopLoss { get; set; }
		public decimal CurrentPrice { get; set; }
	}

	/// <summary>
	/// The raw counts sit beside the P fields, so a consumer can see how many samples each
	/// probability rests on; IsUsable and Note tell whether the result can be relied on and why.
	/// </summary>
	public sealed class ProbabilityEstimate
	{
		public int Samples { get; set; }
		public int TpFirst { get; set; }
		public int SlFirst { get; set; }
		public int Neither { get; set; }
		public int Ambiguous { get; set; }
		public decimal PTp { get; set; }
		public decimal PSl { get; set; }
		public decimal PNeither { get; set; }
		public decimal ExpectedPriceReturn { get; set; }
		public decimal ExpectedNetReturn { get; set; }
		public decimal MedianTpHours { get; set; }
		public decimal MedianSlHours { get; set; }
		public string Note { get; set; }
		public bool IsUsable { get; set; }
	}
}
