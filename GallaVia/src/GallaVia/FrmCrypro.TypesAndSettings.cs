/*
 * Reads the form's trade settings and supplies the range and label helpers that the charts use.
 * GetAdvisorySettings and GetPositionSettings each read the same symbol, timeframe, trade amount,
 * leverage, percent and model controls into a positional tuple. They differ in the confidence
 * control they read, the leverage type, the defaults and the extras. TradeChartRange and
 * TrackerChartRange hold axis bounds that callers seed and then widen point by point, and they
 * turn an axis value back into an "HH:mm" label. The static decimals hold the fee, slippage and
 * gate thresholds.
 */
namespace GallaVia
{
	#region using


	using MeldaNo.Logger;

	using LiveCharts;

	using Microsoft.ML;
	using Microsoft.ML.Data;

	using Newtonsoft.Json;

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net.Http;
	using System.Text.Json;
	using System.Threading;
	using System.Timers;
	using System.Windows.Forms;

	using Label = System.Windows.Forms.Label;
	using TextBox = System.Windows.Forms.TextBox;
	using Timer = System.Windows.Forms.Timer;

	#endregion using

	public partial class FrmCrypro : Form
	{
		#region Private Classes

		// NET gate snapshot
		private sealed class NetGate
		{
			public bool Ok;
			public decimal Notional;
			public decimal TradeCost;
			public decimal GrossWin;
			public decimal GrossLoss;
			public decimal NetWin;
			public decimal NetLoss;
			public decimal RRNet;
			public decimal P;
			public decimal EVNet;
			public decimal TP1Pct;
			public decimal Quality;
			/// <summary>
			/// Reason and Detail start empty rather than null, so they can be read before any gate
			/// logic assigns them.
			/// </summary>
			public string Reason = "";
			public string Detail = "";
		}

		private sealed class PlotPoint
		{
			#region Public Constructors

			public PlotPoint(double index, double price, double qty)
			{
				Index = index;
				Price = price;
				Qty = qty;
			}

			#endregion Public Constructors

			#region Public Fields

			public double Index;
			public double Price;
			public double Qty;

			#endregion Public Fields
		}

		// Closure classes for lambda-captured outer-scope variables
		private sealed class TradeChartRange
		{
			#region Public Fields

			/// <summary>
			/// These bounds only ever widen, so callers must seed them before calling the Grow
			/// methods.
			/// </summary>
			public double yMin;
			public double yMax;
			public double xMin;
			public double xMax;
			public int minKey;
			public int maxKey;
			public Dictionary<int, DateTime> ti;
			public int intervalMinutes;

			#endregion Public Fields

			#region Internal Methods

			/// <summary>
			/// Widens yMin/yMax to cover every point's Y and never shrinks them; an empty
			/// collection leaves them unchanged. For example, bounds 100..110 with points at 95 and
			/// 112 become 95..112.
			/// </summary>
			internal void GrowYRange(LiveCharts.ChartValues<TTradePoint> points)
			{
				for (int i = 0; i < points.Count; i++)
				{
					double py = points[i].Y;

					if (py < this.yMin)
						this.yMin = py;

					if (py > this.yMax)
						this.yMax = py;
				}
			}

			internal void GrowXRange(LiveCharts.ChartValues<TTradePoint> points)
			{
				for (int i = 0; i < points.Count; i++)
				{
					double px = points[i].X;

					if (px < this.xMin)
						this.xMin = px;

					if (px > this.xMax)
						this.xMax = px;
				}
			}

			internal string FormatAxisTime(double v)
			{
				// Scales the axis value back to a key, rounds it and clamps it into
				// minKey..maxKey. For example, a scaled value of 12.6 becomes 13, and anything
				// above maxKey becomes maxKey.
				int idx = Math.Min(Math.Max((int)Math.Round(v * TimeCompression), this.minKey), this.maxKey);
				DateTime dt = DateTime.MinValue;

				// Walk back to the nearest earlier key that has a timestamp
				int key = idx;
				// A failed TryGetValue resets dt to default(DateTime), which is DateTime.MinValue,
				// so the check below detects the case where no key at or below idx has a time.
				while (key >= this.minKey && !this.ti.TryGetValue(key, out dt))
					key--;

				if (dt == DateTime.MinValue)
					return string.Empty;

				// Snap to chart bar start so candlestick alignment works
				int snap = (dt.Minute / this.intervalMinutes) * this.intervalMinutes;
				// Keeping dt.Kind lets ToLocalTime convert a UTC time and leave a Local time as it
				// is.
				DateTime intervalStart = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, snap, 0, dt.Kind);

				return intervalStart.ToLocalTime().ToString("HH:mm");
			}

			#endregion Internal Methods
		}

		private sealed class TrackerChartRange
		{
			#region Public Fields

			public double yMin;
			public double yMax;
			public double xMin;
			public double xMax;
			public FrmCrypro Owner;

			#endregion Public Fields

			#region Internal Methods

			internal void GrowYRange(LiveCharts.ChartValues<TTradePoint> points)
			{
				for (int i = 0; i < points.Count; i++)
				{
					double py = points[i].Y;
					if (py < this.yMin) this.yMin = py;
					if (py > this.yMax) this.yMax = py;
				}
			}

			internal void GrowXRange(LiveCharts.ChartValues<TTradePoint> points)
			{
				for (int i = 0; i < points.Count; i++)
				{
					double px = points[i].X;
					if (px < this.xMin) this.xMin = px;
					if (px > this.xMax) this.xMax = px;
				}
			}

			internal string FormatAxisTime(double v)
			{
				// Unlike the trade chart, this uses no clamping and no walk-back: the rounded key
				// must exist in the tracker's TimeIndex, or the label is blank.
				int sec = (int)Math.Round(v * TimeCompression);
				if (!this.Owner._botCtrl.PriceTracker.TimeIndex.TryGetValue(sec, out DateTime dt))
					return string.Empty;
				return dt.ToLocalTime().ToString("HH:mm");
			}

			#endregion Internal Methods
		}

		#endregion Private Classes

		// ── cost constants (authoritative) ──────────────────────────────
		private static readonly decimal BINANCE_FEE_RATE = 0.0005m;      // 0.05% per side
		private static readonly decimal SLIPPAGE_RT_PCT = 0.0003m;      // 0.03% round-trip slippage assumption

		// Gate floors/thresholds
		private static readonly decimal TP1_FLOOR_PCT = 0.20m;
		private static readonly decimal RRNET_MIN_DEFAULT = 0.45m;

		private static readonly decimal UPGRADE_DELTA_Q = 8m;
		private static readonly TimeSpan MIN_HOLD_BEFORE_REPLACE = TimeSpan.FromMinutes(3);

		/// <summary>
		/// Tuple order is symbol, timeframe, tradeAmount, leverage, percent, confidence, modelType,
		/// then (useTp2, adaptiveAllocation), and callers must read it in that order. A blank
		/// symbol or an unselected timeframe yields an empty string.
		/// </summary>
		private System.ValueTuple<string, string, decimal, int, decimal, decimal, TAdvisoryModelType, System.ValueTuple<bool, bool>> GetAdvisorySettings()
		{
			string symbol = !string.IsNullOrWhiteSpace(this.txtCurrentSymbol.Text) ? this.txtCurrentSymbol.Text.Trim() : string.Empty;
			string timeframe = this.cboFutureTF?.SelectedItem?.ToString() ?? string.Empty;
			// Casting decimal to int truncates any fraction of the leverage value.
			int leverage = (int)this.nupLeverage.Value;
			decimal percent = this.nupBtcPercent.Value;
			decimal confidence = this.nupConfTh.Value;
			decimal tradeAmount = this.nupBtcTrade.Value;
			bool useTp2 = this.chkUseTP2.Checked;
			bool adaptiveAllocation = this.chkAdaptiveAllocation.Checked;
			TAdvisoryModelType modelType = TAdvisoryService.mGetModelType(this.cboFutureModelType?.SelectedItem?.ToString() ?? string.Empty);
			// A zero or negative allocation falls back to 40; GetPositionSettings applies no such
			// default.
			if (percent <= 0m) percent = 40m;
			return new System.ValueTuple<string, string, decimal, int, decimal, decimal, TAdvisoryModelType, System.ValueTuple<bool, bool>>(symbol, timeframe, tradeAmount, leverage, percent, confidence, modelType, new System.ValueTuple<bool, bool>(useTp2, adaptiveAllocation));
		}

		/// <summary>
		/// Returns symbol, timeframe, tradeAmount, leverage, notional, percent and the ML
		/// confidence, with the model type in the nested tuple. Leverage stays decimal here.
		/// </summary>
		private System.ValueTuple<string, string, decimal, decimal, decimal, decimal, decimal, System.ValueTuple<TAdvisoryModelType>> GetPositionSettings()
		{
			decimal tradeAmount = this.nupBtcTrade.Value;
			decimal leverage = this.nupLeverage.Value;
			// Notional is margin times leverage, so a trade amount of 100 at leverage 10 gives
			// 1000.
			decimal notional = tradeAmount * leverage;
			decimal percent = this.nupBtcPercent.Value;
			// This reads nupConfML, whereas the advisory settings read nupConfTh.
			decimal mlConfidence = this.nupConfML.Value;
			TAdvisoryModelType mType = TAdvisoryService.mGetModelType(this.cboFutureModelType?.SelectedItem?.ToString() ?? string.Empty);
			string symbol = !string.IsNullOrWhiteSpace(this.txtCurrentSymbol.Text) ? this.txtCurrentSymbol.Text.Trim() : string.Empty;
			string timeframe = this.cboFutureTF?.SelectedItem?.ToString() ?? string.Empty;
			return new System.ValueTuple<string, string, decimal, decimal, decimal, decimal, decimal, System.ValueTuple<TAdvisoryModelType>>(symbol, timeframe, tradeAmount, leverage, notional, percent, mlConfidence, new System.ValueTuple<TAdvisoryModelType>(mType));
		}
	}
}
