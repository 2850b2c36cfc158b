/*
 * Holds the tracker's futures position records in one in-memory list, guarded by a single lock,
 * and runs every operation on those records: ATR and liquidation checks for stop-losses, entry,
 * scale-in and exit recording, profit-and-loss calculation, dashboard figures, reconciliation
 * against the exchange's open positions, duplicate cleanup, and JSON/CSV persistence. The record
 * methods find an entry by Id or by OpenOrderId and change it in place. A position usually goes
 * through mRecordEntry, then optionally mRecordScaleIn, then mRecordExit, a recovery close or a
 * sync close. Readers use Positions, which returns a snapshot list that holds the same record
 * objects. The nested TFuturesLivePnlService only fetches income history through TBotController
 * and shares no state with the tracker.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Binance.Net.Enums;
using Binance.Net.Objects.Models;
using Binance.Net.Objects.Models.Futures;
using BridaVio.Advisory;
using MeldaNo.Logger;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Microsoft.ML.Trainers;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using Formatting = Newtonsoft.Json.Formatting;

namespace GallaVia
{
	// ============================================================
	// TFuturesTradeTracker
	// -----------------------------------------------------------
	// Futures-specific trade tracker
	//
	// OWNS:
	//   - _positions
	//
	// EXPLICITLY DOES NOT OWN:
	//   - Backtest state
	//   - BalancePnL
	//   - Daily state
	//   - Spot position rules
	//   - Win/loss actualization logic
	//
	// Purpose:
	// - Track open futures positions
	// - Track SHORT and LONG separately
	// - Record futures entry/exit from Binance
	// - Export futures positions to CSV
	// - Persist/load futures positions.json
	// ============================================================
	public class TFuturesTradeTracker
	{
		// ----------------------------------------------------
		// Futures risk engine — separate from spot tracker.
		// Prevents futures trades from distorting spot loss scaling.
		// ----------------------------------------------------
		private readonly TLossRiskEngine _lossRiskEngine;

		public TFuturesTradeTracker()
		{
			_lossRiskEngine = new TLossRiskEngine(200, 60, 0.60m);
			// The model path is built from the application's base directory rather than the
			// current working directory, so the scorer finds its Models folder wherever the
			// process is started from.
			var logitModelPath = Path.Combine(
				AppDomain.CurrentDomain.BaseDirectory,
				"Models",
				"futures_logit_v1.zip");
			// The scorer is created once for each tracker instance and is only exposed through
			// WinEngine.
			_logitScorer = new TFuturesLogitScorer(logitModelPath);
		}

		/// <summary>Futures-only loss-scaling engine. Never shared with spot.</summary>
		public TLossRiskEngine lossEngine => _lossRiskEngine;

		/// <summary>
		/// Futures logistic scorer — P(TP hit) for futures trade signals.
		/// Never shared with the spot True Win Engine.
		/// </summary>
		public TFuturesLogitScorer WinEngine => _logitScorer;
		private readonly TFuturesLogitScorer _logitScorer;

		// ----------------------------------------------------
		// Synchronization lock
		// ----------------------------------------------------
		private readonly object _lock = new object();

		// ----------------------------------------------------
		// Futures positions (physical trades)
		// ----------------------------------------------------
		private readonly List<TFuturesPositionRecord> _positions =
			new List<TFuturesPositionRecord>();

		// ----------------------------------------------------
		// Executable SL/Strategy validation helpers
		// NDB 6-criteria trade validation
		// ----------------------------------------------------


		public bool mIsExecutionSlValid(
			decimal entry,
			decimal executionStopLoss,
			decimal atr,
			string recommendation,
			out bool isWideWarning,
			decimal minAtrMult = 0.30m,
			decimal warnAtrMult = 8.00m)
		{
			// The out flag is cleared first so that every early false return leaves it false. Only
			// a valid but wide stop sets it.
			isWideWarning = false;

			// A non-positive entry, stop or ATR rejects the stop outright. The ATR check also
			// keeps the later division by ATR from dividing by zero.
			if (entry <= 0m ||
				executionStopLoss <= 0m ||
				atr <= 0m)
			{
				return false;
			}

			// Anything other than a case-insensitive "LONG", including null or "SHORT", is treated
			// as short, so a short stop must sit above entry.
			bool isLong =
				string.Equals(
					recommendation,
					"LONG",
					StringComparison.OrdinalIgnoreCase);

			// A stop equal to entry fails in both directions, because the comparisons include
			// equality.
			if (isLong && executionStopLoss >= entry) return false;
			if (!isLong && executionStopLoss <= entry) return false;

			var executionDistance =
				Math.Abs(entry - executionStopLoss);

			// The distance is measured in ATR units. Example: entry 100, stop 98, ATR 4 gives 0.5
			// ATR, which is valid; a stop at 99.5 gives 0.125 ATR, which is below the 0.30 minimum
			// and returns false.
			decimal distATR =
				executionDistance / atr;

			if (distATR < minAtrMult)
				return false; // Too tight

			// The comparison is strict, so a stop exactly 8 ATR away neither warns nor fails; wide
			// stops are still returned as valid.
			if (distATR > warnAtrMult)
				isWideWarning = true; // Wide — valid, warn only

			return true;
		}

		/// <summary>
		/// Applies the same side, positivity and ATR-distance rules as mIsExecutionSlValid to the
		/// advisory's own entry, stop, ATR and recommendation, but warns from 3.5 ATR by default
		/// instead of 8.
		/// </summary>
		public bool mIsStrategySlValid(
			TAdvisoryResult res,
			out bool isWideWarning,
			decimal minAtrMult = 0.30m,
			decimal warnAtrMult = 3.50m)
		{
			isWideWarning = false;

			// A missing advisory counts as invalid and does not set the wide warning.
			if (res == null)
			{
				return false;
			}

			var entry = res.Entry;
			var stopLoss = res.StopLoss;
			var atr = res.Atr;
			var recommendation = res.Recommendation;

			if (entry <= 0m ||
				stopLoss <= 0m ||
				atr <= 0m)
			{
				return false;
			}

			bool isLong =
				string.Equals(
					recommendation,
					"LONG",
					StringComparison.OrdinalIgnoreCase);

			if (isLong && stopLoss >= entry) return false;
			if (!isLong && stopLoss <= entry) return false;

			var distance =
				Math.Abs(entry - stopLoss);

			// Example: entry 50, stop 47, ATR 0.8 gives 3.75 ATR, which passes the 0.30 floor and
			// exceeds 3.5, so the result is true with isWideWarning set.
			decimal dATR =
				distance / atr;

			if (dATR < minAtrMult)
				return false; // Too tight

			if (dATR > warnAtrMult)
				isWideWarning = true; // Wide — valid, warn only

			return true;
		}

		/// <summary>
		/// Derives a stop-loss that lies a buffer fraction short of the liquidation price, on the
		/// same side of entry as liquidation. A return of 0 means no stop could be derived, so
		/// callers must treat 0 as "none".
		/// </summary>
		public decimal mComputeSafeStopLoss(
			decimal entry,
			decimal liquidation,
			decimal bufferPct,
			string recommendation)
		{
			// Without both prices the distance to liquidation is unknown, so no stop is suggested.
			if (entry <= 0m || liquidation <= 0m)
				return 0m;

			// Clamp to safe range
			if (bufferPct < 0.01m) bufferPct = 0.01m;   // 1% minimum
			if (bufferPct > 0.50m) bufferPct = 0.50m;   // 50% maximum

			// Determine direction
			bool isLong =
				string.Equals(
					recommendation,
					"LONG",
					StringComparison.OrdinalIgnoreCase);

			// Distance from entry to liquidation
			decimal distance = Math.Abs(entry - liquidation);

			// Entry equal to liquidation leaves no room for a stop.
			if (distance <= 0m)
				return 0m;

			// Safe SL distance = distance * (1 - bufferPct)
			decimal safeDistance = distance * (1m - bufferPct);

			// Guard against zero or negative safeDistance
			if (safeDistance <= 0m)
				return 0m;

			// Example for a long: entry 100, liquidation 80, buffer 0.20 gives distance 20 and
			// safe distance 16, so the stop is 84. Because bufferPct is clamped to at most 0.50,
			// the safe distance is always positive here, and the fallback branches only act when
			// liquidation lies on the other side of entry.
			decimal suggested;

			if (isLong)
			{
				// SL below entry
				suggested = entry - safeDistance;

				// Never allow SL at or below liquidation
				if (suggested <= liquidation)
					suggested = liquidation + (distance * bufferPct);

				// Never allow SL above entry
				if (suggested >= entry)
					suggested = entry * 0.999m;

				// Long result: below entry, and above liquidation whenever liquidation is below
				// entry.
				return suggested;
			}
			else
			{
				// SL above entry
				suggested = entry + safeDistance;

				// Never allow SL at or above liquidation
				if (suggested >= liquidation)
					suggested = liquidation - (distance * bufferPct);

				// Never allow SL below entry
				if (suggested <= entry)
					suggested = entry * 1.001m;

				// Example for a short: entry 100, liquidation 120, buffer 0.20 gives 100 + 16 =
				// 116, which stays below liquidation and above entry.
				return suggested;
			}
		}

		// ============================================================
		// TFuturesTradeTracker - Liquidation Safety Checks
		// NDB 6-criteria - SL must be within bounds from Liquidation
		// ============================================================

		public TLiquidationCheckResult mCheckLiquidationSafety(
			decimal entry,
			decimal stopLoss,
			decimal liquidation,
			decimal minBufferPct = 0.15m)
		{
			// Checks how much of the entry-to-liquidation distance the stop uses. Example: entry
			// 100, stop 90, liquidation 80 gives 10/20 = 0.5, which is within the 0.85 limit
			// implied by the default 0.15 buffer. A stop at 82 gives 0.9 and is unsafe.
			var slDistance = Math.Abs(entry - stopLoss);
			var liqDistance = Math.Abs(entry - liquidation);

			// A zero distance would divide by zero, so it is reported as unsafe with the ratio
			// left at 0.
			if (liqDistance <= 0m)
				return TLiquidationCheckResult.UnSafe("Invalid liquidation distance");

			var slToLiq = slDistance / liqDistance;

			// The boundary is inclusive: a ratio of exactly 1 - minBufferPct is still safe. The
			// side of the stop is not checked, only its distance from entry.
			return new TLiquidationCheckResult
			{
				IsSafe = slToLiq <= (1m - minBufferPct),
				SlToLiqRatio = slToLiq,
				Reason = slToLiq > (1m - minBufferPct)
					? "SL too close to liquidation"
					: "OK"
			};
		}

		/// <summary>
		/// A plain result holder for mCheckLiquidationSafety. Reason is "OK" when safe and explains
		/// the failure otherwise.
		/// </summary>
		public sealed class TLiquidationCheckResult
		{
			public bool IsSafe;
			public decimal SlToLiqRatio;
			public string Reason;

			/// <summary>
			/// Failure results built here leave SlToLiqRatio at 0, so a caller cannot tell an
			/// invalid input from a stop sitting at entry by the ratio alone.
			/// </summary>
			public static TLiquidationCheckResult UnSafe(string reason)
			{
				return new TLiquidationCheckResult
				{
					IsSafe = false,
					Reason = reason
				};
			}
		}

		/// <summary>
		/// Scales quantity down when liquidation is not far enough beyond the stop. ATR divides
		/// both distances, so only their ratio matters once ATR is positive.
		/// </summary>
		public decimal mGetLiquidationQtyMultiplier(
			decimal entry,
			decimal stop,
			decimal liquidation,
			decimal atr)
		{
			// Without a usable ATR, full quantity is returned.
			if (atr <= 0m)
				return 1.00m;

			var riskDist = Math.Abs(entry - stop) / atr;
			var liqDist = Math.Abs(entry - liquidation) / atr;

			// Example: entry 100, stop 96, liquidation 93, ATR 2 gives risk 2 and liquidation 3.5.
			// That is not below 2.4 or 3, but it is below 4, so the multiplier is 0.70. The
			// thresholds are strict, so liquidation exactly twice the risk distance gets 1.00.
			if (liqDist < riskDist * 1.2m)
				return 0.30m;

			if (liqDist < riskDist * 1.5m)
				return 0.50m;

			if (liqDist < riskDist * 2.0m)
				return 0.70m;

			return 1.00m;
		}

		// ----------------------------------------------------
		// Public read-only access
		// ----------------------------------------------------
		public IReadOnlyList<TFuturesPositionRecord> Positions
		{
			get
			{
				// Returns a copy taken under the lock, so callers can enumerate it while other
				// threads add or remove records. The records themselves are shared objects, and
				// changes made through the copy change the tracked positions.
				lock (_lock)
					return _positions.ToList();
			}
		}

		// ============================================================
		// TFuturesLivePnlService
		//
		// PURPOSE
		// Loads futures PnL data from the Binance REST income
		// endpoints (realized PnL, commission, funding fee) and
		// user trades, and builds the PnL summary from them.
		// ============================================================
		public sealed class TFuturesLivePnlService
		{
			/// <summary>
			/// All exchange access in this service goes through this controller; the service keeps
			/// no other state.
			/// </summary>
			private readonly TBotController _client;

			public TFuturesLivePnlService(
				TBotController client)
			{
				_client = client;
			}

			/// <summary>
			/// Fetches realized PnL, commission and funding-fee income for the window with three
			/// sequential awaits. The caller's member name is logged to trace who triggered each
			/// fetch.
			/// </summary>
			public async Task<TFuturesPnlResult> mGetAllIncomeData(
				string symbol,
				DateTime startUtc,
				DateTime endUtc,
				TimeZoneInfo tz,
				CancellationToken ct,
				[CallerMemberName] string caller = null)
			{
				TLogger.mLog($"[AllIncome] CALLED BY={caller}" + $" | From={startUtc:yyyy-MM-dd HH:mm:ss}" + $" | To={endUtc:yyyy-MM-dd HH:mm:ss}"				);
				TLogger.mLog("Before Income  from " +	startUtc.ToString() + " to : " +	endUtc.ToString() + " " +DateTime.Now.ToLongDateString()	);
				// Each fetch is timed with local DateTime.Now deltas, and the elapsed seconds are
				// logged after it completes.
				var _t1 = DateTime.Now;
				// The three requests run one after another, so total latency is the sum of the
				// three calls, and a cancellation stops the remaining ones.
				var realizedIncome =
					await _client.mGetAllIncome(
						IncomeType.RealizedPnl,
						startUtc,
						endUtc,
						ct);
				var ts = (DateTime.Now - _t1).TotalSeconds;
				TLogger.mLog("After Income from " +
							startUtc.ToString() + " to : " +
							endUtc.ToString() + " " +
							DateTime.Now.ToLongDateString() +
							" Total Seconds " + ts.ToString());
				_t1 = DateTime.Now;
				var commission = await _client.mGetAllIncome(
						IncomeType.Commission,
						startUtc,
						endUtc,
						ct);
				ts = (DateTime.Now - _t1).TotalSeconds;
				TLogger.mLog("After Fees from " +
							startUtc.ToString() + " to : " +
							endUtc.ToString() + " " +
							DateTime.Now.ToLongDateString() +
							" Total Seconds " + ts.ToString());
				_t1 = DateTime.Now;
				var funding = await _client.mGetAllIncome(
						IncomeType.FundingFee,
						startUtc,
						endUtc,
						ct);
				ts = (DateTime.Now - _t1).TotalSeconds;
				TLogger.mLog("After Funding from " +
							startUtc.ToString() + " to : " +
							endUtc.ToString() + " " +
							DateTime.Now.ToLongDateString() +
							" Total Seconds " + ts.ToString());
				_t1 = DateTime.Now;
				// The summary returned here is a newly constructed DTO; only the three raw income
				// lists carry fetched data.
				var summary =
					new TBinancePnlSummaryDto();
				return new TFuturesPnlResult
				{
					Summary = summary,
					RealizedIncome = realizedIncome,
					CommissionIncome = commission,
					FundingIncome = funding
				};
			}

			/// <summary>
			/// Sums funding-fee income for one symbol over an inclusive time window. It returns 0
			/// for a blank symbol, an empty or reversed window, no data, or any failure, so a 0
			/// result does not prove that no funding occurred.
			/// </summary>
			private async Task<decimal> mGetFundingPnlForPositionAsync(
				string symbol,
				DateTime fromUtc,
				DateTime toUtc,
				CancellationToken ct)
			{
				if (string.IsNullOrWhiteSpace(symbol))
				{
					return 0m;
				}
				// An equal start and end also returns 0 without calling the exchange.
				if (fromUtc >= toUtc)
				{
					return 0m;
				}
				try
				{
					var income =
						await _client.mGetAllIncome(
							IncomeType.FundingFee,
							fromUtc,
							toUtc,
							ct);
					if (income == null || income.Count == 0)
					{
						return 0m;
					}
					// The income is filtered again locally by type, symbol (ignoring case) and
					// inclusive timestamps, so rows outside the requested symbol or window never
					// enter the sum.
					return income
						.Where(x =>
							x != null &&
							x.IncomeType == IncomeType.FundingFee &&
							!string.IsNullOrWhiteSpace(x.Symbol) &&
							string.Equals(
								x.Symbol,
								symbol,
								StringComparison.OrdinalIgnoreCase) &&
							x.Timestamp >= fromUtc &&
							x.Timestamp <= toUtc)
						.Sum(x => x.Income);
				}
				catch (OperationCanceledException) when (ct.IsCancellationRequested)
				{
					throw;
				}
				catch (Exception ex)
				{
					// Errors are logged with the symbol and ISO-8601 window and then absorbed, so
					// callers always get a number.
					TLogger.mLog(
						"[Futures Funding] " +
						"Failed to recover funding. " +
						$"Symbol={symbol}, " +
						$"From={fromUtc:o}, " +
						$"To={toUtc:o}, " +
						"Error=" + ex.Message);
					return 0m;
				}
			}
			/// <summary>
			/// Returns only the realized-PnL income rows for the window, with the same call-site
			/// and timing logs as mGetAllIncomeData.
			/// </summary>
			public async Task<List<BinanceFuturesIncomeHistory>> mGetAllIncome(
				   string symbol,
				   DateTime startUtc,
				   DateTime endUtc,
				   TimeZoneInfo tz,
				   CancellationToken ct,
				   [CallerMemberName] string caller = null)
			{
				TLogger.mLog($"[AllIncome] CALLED BY={caller}" +  $" | From={startUtc:yyyy-MM-dd HH:mm:ss}" + $" | To={endUtc:yyyy-MM-dd HH:mm:ss}"				);
				TLogger.mLog("Before Income  from " +
					startUtc.ToString() +
					" to : " +
					endUtc.ToString() + " " +
					DateTime.Now.ToLongDateString()
					);
				var _t1 = DateTime.Now;
				var realizedIncome =
					await _client.mGetAllIncome(
						IncomeType.RealizedPnl,
						startUtc,
						endUtc,
						ct);
				var ts = (DateTime.Now - _t1).TotalSeconds;
				TLogger.mLog("After Income from " +
							startUtc.ToString() + " to : " +
							endUtc.ToString() + " " +
							DateTime.Now.ToLongDateString() +
							" Total Seconds " + ts.ToString());
				return realizedIncome;
			}
			/// <summary>
			/// Builds the full PnL result: realized income, then the symbol's user trades, then
			/// commission and funding when requested. It passes all of them to
			/// TBinancePnlAggregator.mBuild along with the time zone and flag.
			/// </summary>
			public async Task<TFuturesPnlResult> GetPnlDataAsync(
				string symbol,
				DateTime startUtc,
				DateTime endUtc,
				bool includeFeesFunding,
				TimeZoneInfo tz,
				CancellationToken ct,
				[CallerMemberName] string caller = null)
			{
				TLogger.mLog($"[PnL] CALLED BY={caller}" +  $" | From={startUtc:yyyy-MM-dd HH:mm:ss}" + $" | To={endUtc:yyyy-MM-dd HH:mm:ss}"				);
				TLogger.mLog("Before Income  from " +
					startUtc.ToString() +
					" to : " +
					endUtc.ToString() + " " +
					DateTime.Now.ToLongDateString()
					);
				var _t1 = DateTime.Now;
				var realizedIncome =
					await _client.mGetAllIncome(
						IncomeType.RealizedPnl,
						startUtc,
						endUtc,
						ct);
				var ts = (DateTime.Now - _t1).TotalSeconds;
				TLogger.mLog("After Income from " +
							startUtc.ToString() + " to : " +
							endUtc.ToString() + " " +
							DateTime.Now.ToLongDateString() +
							" Total Seconds " + ts.ToString());
				_t1 = DateTime.Now;
				// User trades are the only fetch here that takes the symbol; the income fetches
				// cover the window only.
				var trades = await _client.mGetAllUserTrades(
						symbol,
						startUtc, endUtc, ct);
				ts = (DateTime.Now - _t1).TotalSeconds;
				TLogger.mLog(
						"After User Trades from " +
							startUtc.ToString() + " to : " +
							endUtc.ToString() + " " +
							DateTime.Now.ToLongDateString() +
							" Total Seconds " + ts.ToString());
				_t1 = DateTime.Now;
				List<BinanceFuturesIncomeHistory> commission;
				// When fees and funding are excluded, empty lists replace the fetches, so the
				// aggregator and the returned result never receive null for these two.
				if (includeFeesFunding)
				{
					commission = await _client.mGetAllIncome(
								IncomeType.Commission,
								startUtc, endUtc, ct);
				}
				else
				{
					commission = new List<BinanceFuturesIncomeHistory>();
				}
				ts = (DateTime.Now - _t1).TotalSeconds;
				TLogger.mLog(
						"After Fees from " +
							startUtc.ToString() +
							" to : " +
							endUtc.ToString() + " " +
							DateTime.Now.ToLongDateString() +
							" Total Seconds " + ts.ToString());
				_t1 = DateTime.Now;
				List<BinanceFuturesIncomeHistory> funding;
				if (includeFeesFunding)
				{
					funding =
						await _client.mGetAllIncome(
						IncomeType.FundingFee,
						startUtc, endUtc, ct);
				}
				else
				{
					funding = new List<BinanceFuturesIncomeHistory>();
				}
				ts = (DateTime.Now - _t1).TotalSeconds;
				TLogger.mLog(
						"After Funding from " +
							startUtc.ToString() +
							" to : " +
							endUtc.ToString() + " " +
							DateTime.Now.ToLongDateString() +
							" Total Seconds " + ts.ToString());
				_t1 = DateTime.Now;
				// The aggregation step is timed like the fetches, so the log shows whether time
				// went to the network or to building the summary.
				var summary =
					TBinancePnlAggregator.mBuild(
						realizedIncome,
						trades,
						tz,
						includeFeesFunding,
						commission,
						funding);
				ts = (DateTime.Now - _t1).TotalSeconds;
				TLogger.mLog(
						"After Build from " +
							startUtc.ToString() + " to : " +
							endUtc.ToString() + " " +
							DateTime.Now.ToLongDateString() +
							" Total Seconds " + ts.ToString());
				return new TFuturesPnlResult
				{
					Summary = summary,
					RealizedIncome = realizedIncome,
					CommissionIncome = commission,
					FundingIncome = funding
				};
			}
		}

		/// <summary>
		/// Returns the realized PnL whenever one is supplied, even 0. Only a null realized value
		/// falls back to a price-based PnL, which uses the stop-loss price as the exit when no exit
		/// price exists. unRealizedPnl and exitReason do not affect the result.
		/// </summary>
		public static decimal mComputePnl(
			decimal unRealizedPnl,
			decimal? realizedPnl,
			decimal exitPrice,
			decimal stopLossPrice,
			decimal entryPrice,
			decimal qty,
			TFuturesSide direction,
			TFuturesExitReason exitReason)
		{
			var absQty = Math.Abs(qty);
			var isLong = direction == TFuturesSide.Long;

			// Callers that pass GetValueOrDefault() or "?? 0m" always supply a value, so for them
			// this method returns the stored realized PnL (0 when it is absent).
			if (realizedPnl.HasValue)
			{
				return realizedPnl.Value;
			}

			// Example: a short with entry 100, no exit price and a stop at 104 is priced as if it
			// exited at 104.
			var effectiveExit =
				exitPrice > 0m
					? exitPrice
					: stopLossPrice;

			// Missing prices or a zero quantity give 0 rather than a misleading figure.
			if (effectiveExit <= 0m || entryPrice <= 0m || absQty <= 0m)
			{
				return 0m;
			}

			if (!isLong)
			{
				// Short profit is entry minus exit. Example: entry 100, exit 95, qty -2 (absolute
				// value 2) gives +10.
				return (entryPrice - effectiveExit) * absQty;
			}
			return (effectiveExit - entryPrice) * absQty;
		}

		/// <summary>
		/// Chooses the PnL by exit reason. Sync closes always give 0. Stop-loss closes are priced
		/// from the exit (or stop) price. Other closes prefer a non-zero realized value before
		/// pricing. Any computed 0 then falls back to the unrealized PnL.
		/// </summary>
		public static decimal mComputePnloldnew(
			decimal unRealizedPnl,
			decimal realizedPnl,
			decimal exitPrice,
			decimal stopLossPrice,
			decimal entryPrice,
			decimal qty,
			TFuturesSide direction,
			TFuturesExitReason exitReason)
		{
			decimal computedPnl = 0m;

			var absQty = Math.Abs(qty);
			var isLong = direction == TFuturesSide.Long;

			var effectiveExit =
				exitPrice > 0m
					? exitPrice
					: stopLossPrice;

			// Do not fabricate PnL for cancelled / closed-by-sync rows
			if (exitReason == TFuturesExitReason.CloseBySync)
			{
				// A position closed by reconciliation has no known exit, so no PnL is produced for
				// it and the unrealized fallback is skipped too.
				return 0m;
			}

			// Stop-loss rows can be wrong, they can refresh a closing time matched to the
			// unrealized entry in Binance Testnet, causing a false stoploss entry
			if (exitReason == TFuturesExitReason.StopLoss)
			{
				// A stop-loss row without any price returns 0 immediately and does not reach the
				// unrealized fallback.
				if (effectiveExit <= 0m)
				{
					return 0m;
				}
				computedPnl =
					isLong
						? (effectiveExit - entryPrice) * absQty
						: (entryPrice - effectiveExit) * absQty;
			}
			else
			{
				// TP / Manual / Sync:
				// Binance or broker synchronization exit price may be authoritative
				if (realizedPnl != 0m)
				{
					// In this branch a realized value of exactly 0 counts as missing, so the price
					// calculation runs instead.
					return realizedPnl;
				}
				// This check uses the signed qty, so a negative quantity returns 0 even though the
				// formula below would use its absolute value.
				if (effectiveExit <= 0m ||
					entryPrice <= 0m ||
					qty <= 0m)
				{
					return 0m;
				}

				computedPnl =
					isLong
						? (effectiveExit - entryPrice) * absQty
						: (entryPrice - effectiveExit) * absQty;
			}

			// Final fallback
			if (computedPnl == 0m && unRealizedPnl != 0m)
			{
				// Example: a take-profit row with entry 100 and exit 100 computes 0, and an
				// unrealized PnL of 3.2 then becomes the result.
				computedPnl = unRealizedPnl;
			}

			return computedPnl;
		}

		/// <summary>
		/// Realized PnL takes priority when non-zero. Otherwise it prices from the exit with the
		/// signed quantity and, if that is 0, uses the unrealized PnL. There is no stop-loss
		/// fallback.
		/// </summary>
		public static decimal mComputePnlOld(
			decimal unRpnl,
			decimal realizedPnl,
			decimal exitPrice,
			decimal entryPrice,
			decimal qty,
			TFuturesSide direction)
		{
			if (realizedPnl != 0m)
			{
				return realizedPnl;
			}
			// A non-positive quantity returns 0, so this form expects quantities to be stored as
			// absolute values.
			if (exitPrice <= 0m || entryPrice <= 0m || qty <= 0m)
			{
				return 0m;
			}
			decimal PnL;
			if (direction == TFuturesSide.Long)
			{
				PnL= (exitPrice - entryPrice) * qty;
			}
			else
			{
				PnL = (entryPrice - exitPrice) * qty;
			}
			// The unrealized value is only used when the price difference is exactly zero.
			if (PnL == 0m && unRpnl != 0m)
			{
				PnL = unRpnl;
			}
			return PnL;
		}

		/// <summary>
		/// Turns a symbol's closed positions into outcome rows, newest close first. Rows without a
		/// close time, and rows with neither a non-zero realized PnL nor a positive exit price, are
		/// excluded.
		/// </summary>
		public static List<TClosedTradeOutcome> MapFuturesClosedOutcomes(
			IList<TFuturesPositionRecord> vPositions,
			string symbol,
			int lookback)
		{
			// Null or empty input returns an empty list rather than null.
			if (vPositions == null || vPositions.Count == 0)
			{
				return new List<TClosedTradeOutcome>();
			}

			// Take uses Math.Max(1, lookback), so a lookback of 0 or less still returns the single
			// most recent closed outcome.
			return vPositions
				.Where(p => p != null)
				.Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
				.Where(p => !p.IsOpen)
				.Where(p => p.CloseTimeUtc.HasValue)
				.Where(p => p.RealizedPnl.GetValueOrDefault() != 0m ||
						  p.ExitPrice.GetValueOrDefault() > 0m)
				.OrderByDescending(p => p.CloseTimeUtc.Value)
				.Take(Math.Max(1, lookback))
				.Select(p => new TClosedTradeOutcome
				{
					Symbol = p.Symbol,
					TimeUtc = p.CloseTimeUtc.Value,
					PnL = TFuturesTradeTracker.mComputePnl(
						p.UnRealizedPnl.GetValueOrDefault(),
						p.RealizedPnl,
						p.ExitPrice.GetValueOrDefault(),
						p.StopLossPrice.GetValueOrDefault(),
						p.EntryPrice,
						Math.Abs(p.Quantity),
						p.Side,
						p.ExitReason),
					Direction = p.Side
				})
				.ToList();
		}

		/// <summary>
		/// Runs the static mapping over the tracker's own list directly rather than over a
		/// Positions snapshot.
		/// </summary>
		public List<TClosedTradeOutcome> MapFuturesClosedOutcomes(
			string symbol,
			int lookback)
		{
			lock (_lock)
				return MapFuturesClosedOutcomes(_positions, symbol, lookback);
		}

		// ============================================================
		// Dashboard Summary for MFuturesTab and Reporting
		// ============================================================
		public TFuturesDashboardSummary mGenerateDashboard()
		{
			// Every Positions access below takes a new snapshot, so the counts can come from
			// slightly different states if other threads change the list meanwhile.
			var summary = new TFuturesDashboardSummary();
			summary.TotalPositions = Positions.Count;
			summary.OpenPositions = Positions.Count(p => p.IsOpen);
			summary.ClosedPositions = Positions.Count(p => !p.IsOpen);
			summary.Longs = Positions.Count(p => p.Side == TFuturesSide.Long);
			summary.Shorts = Positions.Count(p => p.Side == TFuturesSide.Short);
			var longs = Positions.Where(p => p.Side == TFuturesSide.Long).ToList();
			if (longs.Count > 0)
			{
				// The average entry covers long positions only, both open and closed, and it is
				// not weighted by quantity. Example: long entries at 100 and 120 average 110.
				summary.AverageEntryPrice = longs.Average(x => x.EntryPrice);
			}
			else
			{
				summary.AverageEntryPrice = 0m;
			}
			// TotalInvested sums the margin of every record, including closed ones.
			summary.TotalInvested = Positions.Sum(p => p.MarginUsed);
			// Only closed rows with a realized value take part in the PnL and win-rate figures.
			var closedPositionsWithPnl =
				   Positions
					   .Where(p => !p.IsOpen && p.RealizedPnl != null)
					   .ToList();
			// mComputePnl receives a non-null realized value for each of these rows, so this sum
			// equals the sum of the stored realized PnL.
			summary.RealizedPnl =
				   closedPositionsWithPnl
					   .Sum(p =>
						   mComputePnl(
							   p.UnRealizedPnl ?? 0m,
							   p.RealizedPnl ?? 0m,
							   p.ExitPrice ?? 0m,
							   p.StopLossPrice ?? 0m,
							   p.EntryPrice,
							   p.Quantity,
							   p.Side,
							   p.ExitReason)
					   );
			var positiveWins = closedPositionsWithPnl.Count(p => p.RealizedPnl.Value > 0m);
			var negativeLosses = closedPositionsWithPnl.Count(p => p.RealizedPnl.Value < 0m);
			var r = positiveWins + negativeLosses;
			// Break-even closes count neither as wins nor as losses. Example: 3 wins, 1 loss and 2
			// zero rows give 3 / 4 * 100 = 75.
			summary.WinRatePct = r > 0 ? (((double)positiveWins) / (r)) * 100 : 0;
			try
			{
				// Records with no unrealized value count as 0.
				summary.UnrealizedPnl = Positions.Sum(p => p.UnRealizedPnl ?? 0m);
			}
			catch
			{
			}
			// The most recently opened long, open or closed, or null when there are none.
			summary.LastLong = Positions
			   .Where(p => p.Side == TFuturesSide.Long)
			   .OrderByDescending(p => p.OpenTimeUtc)
			   .FirstOrDefault();
			summary.LastShort = Positions
			   .Where(p => p.Side == TFuturesSide.Short)
			   .OrderByDescending(p => p.OpenTimeUtc)
			   .FirstOrDefault();
			// Skip(1) selects the second-newest open long, so fewer than two open longs gives 0
			// below.
			var nextLong = Positions
			   .Where(p =>
				   p.Side == TFuturesSide.Long &&
				   p.IsOpen &&
				   p.CloseTimeUtc == null)
			   .OrderByDescending(p => p.OpenTimeUtc)
			   .Skip(1)
			   .FirstOrDefault();
			summary.NextLongPrice = nextLong?.EntryPrice ?? 0m;
			// Same selection on shorts: the second-newest open short, or none.
			var nextShort = Positions
			   .Where(p =>
				   p.Side == TFuturesSide.Short &&
				   p.IsOpen &&
				   p.CloseTimeUtc == null)
			   .OrderByDescending(p => p.OpenTimeUtc)
			   .Skip(1)
			   .FirstOrDefault();
			summary.NextShortPrice = nextShort?.EntryPrice ?? 0m;
			return summary;
		}

		// ============================================================
		// Close all locally OPEN positions that are NOT present on exchange.
		// Use with vOpen from FetchOpenPositionsAsync().
		// ============================================================
		public bool mCloseMissingPositionsFromExchangeV2(
			IEnumerable<(string Symbol, bool IsLong)> exchangeOpen,
			string symbolFilter = null)
		{
			// If the local tracker is not initialized,
			// this is not a synchronization event.
			if (Positions == null)
			{
				// Positions always returns a new list, so this branch does not trigger as the code
				// stands.
				return false;
			}

			// Keys combine symbol and side, for example "BTCUSDT|L". A long and a short on the
			// same symbol reconcile independently, and symbol case is ignored. A null exchange
			// list is treated as empty, which closes every local open position that matches the
			// filter.
			var keys = new HashSet<string>(
				(exchangeOpen ?? Enumerable.Empty<(string Symbol, bool IsLong)>())
					.Select(x => x.Symbol + "|" + (x.IsLong ? "L" : "S")),
				StringComparer.OrdinalIgnoreCase);

			// All positions closed in one pass share the same timestamp.
			var now = DateTime.UtcNow;
			bool localOpenPositionClosed = false;

			// The loop works over a snapshot, but the records are the tracked objects, so the
			// assignments below change the tracker's state.
			var localOpenPositions = Positions
				.Where(p => p != null && p.IsOpen)
				.ToList();

			foreach (var c in localOpenPositions)
			{
				// With a filter, positions for other symbols are left alone even when the exchange
				// no longer reports them.
				if (!string.IsNullOrWhiteSpace(symbolFilter) &&
					!string.Equals(
						c.Symbol,
						symbolFilter,
						StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				var key =
					c.Symbol +
					"|" +
					(c.Side == TFuturesSide.Long ? "L" : "S");

				if (keys.Contains(key))
				{
					continue;
				}

				lock (_lock)
				{
					// Idempotent guard.
					// Ensures the same local position is never written twice.
					if (c.CloseTimeUtc != null)
					{
						// A record that already has a close time is skipped, so running the sync again
						// changes nothing and logs nothing.
						continue;
					}

					// Only the close time and exit reason are set. Exit price and PnL stay empty,
					// which is why the PnL helpers give sync closes 0.
					c.CloseTimeUtc = now;
					c.ExitReason = TFuturesExitReason.CloseBySync;
				}

				localOpenPositionClosed = true;

				TLogger.mLog(
					"[Futures Sync] " +
					"Local position closed by reconciliation: " +
					$"Symbol={c.Symbol}, " +
					$"Side={c.Side}, " +
					$"Entry={c.EntryPrice:F2}, " +
					$"Qty={c.Quantity:F8}.");
			}

			// Tells the caller whether anything changed, for example to decide whether to save.
			return localOpenPositionClosed;
		}

		public void mCloseMissingPositionsFromExchange(
			IEnumerable<(string Symbol, bool IsLong)> exchangeOpen,
			string symbolFilter = null)
		{
			// Same reconciliation as the V2 form without the result or the log, and here a null
			// exchange list is passed straight to Select.
			var keys = new HashSet<string>(
				exchangeOpen.Select(x => x.Symbol + "|" + (x.IsLong ? "L" : "S")),
				StringComparer.OrdinalIgnoreCase);
			var now = DateTime.UtcNow;
			// As in the V2 form, IsOpen is checked again under the lock before the write.
			foreach (var vposition in Positions.Where(p => p.IsOpen))
			{
				if (!string.IsNullOrEmpty(symbolFilter)
					&& !vposition.Symbol.Equals(symbolFilter, StringComparison.OrdinalIgnoreCase))
					continue;
				var vKey = vposition.Symbol + "|" +
					(vposition.Side == TFuturesSide.Long ? "L" : "S");
				if (keys.Contains(vKey))
					continue;
				lock (_lock)
				{
					if (!vposition.IsOpen)
						continue;
					vposition.CloseTimeUtc = now;
					vposition.ExitReason = TFuturesExitReason.CloseBySync;
				}
			}
		}

		// ----------------------------------------------------
		// Clear in-memory positions
		// ----------------------------------------------------
		public void mClearPosition()
		{
			// Only the in-memory list is emptied; a saved file is untouched until the next save.
			lock (_lock)
			{
				_positions.Clear();
			}
		}

		// ----------------------------------------------------
		// Save futures positions.json
		// ----------------------------------------------------
		public void mSavePositionsToFileOld(string filePath)
		{
			// Serializes the live list with System.Text.Json while holding the lock and writes the
			// target file directly. Errors are only logged.
			try
			{
				lock (_lock)
				{
					var json = JsonSerializer.Serialize(
						_positions,
						new JsonSerializerOptions
						{
							WriteIndented = true
						});

					File.WriteAllText(filePath, json);
				}
			}
			catch (Exception ex)
			{
				TLogger.mLog("[Futures] SavePositionsToFile Error: " + ex.Message);
			}
		}

		/// <summary>
		/// Saves with Newtonsoft.Json. LoadPositionsFromFile reads with System.Text.Json, so record
		/// properties must round-trip under both serializers.
		/// </summary>
		public void mSavePositionsToFile(string path)
		{
			if (this.Positions == null)
			{
				return;
			}

			// An empty tracker may not replace a file larger than 10 bytes. This keeps an unloaded
			// or cleared tracker from wiping saved history. An empty list can still be written
			// when no file exists or the file is tiny.
			if (this.Positions.Count == 0 &&
				File.Exists(path) &&
				new FileInfo(path).Length > 10)
			{
				TLogger.mLog(
					"[Futures] SAVE ABORTED: refusing to overwrite existing history with empty position collection.");
				return;
			}

			// Serialization reads a snapshot, so no lock is held during the file I/O that follows.
			var json = JsonConvert.SerializeObject(
				this.Positions,
				Formatting.Indented);

			// Writing to a temp file first means a serialization or disk failure leaves the
			// existing file intact.
			var tempPath = path + ".tmp";

			File.WriteAllText(tempPath, json);

			if (File.Exists(path))
			{
				// The previous file is copied to .bak before it is overwritten, so one earlier
				// generation always survives a save.
				File.Copy(path, path + ".bak", true);
			}

			// Copy then delete replaces the target. Exceptions are not caught here, so I/O
			// failures reach the caller.
			File.Copy(tempPath, path, true);
			File.Delete(tempPath);
		}

		// ----------------------------------------------------
		// Export futures positions to CSV
		// ----------------------------------------------------
		public void mExportPositionsToCsv(string filePath)
		{
			try
			{
				var sb = new StringBuilder();

				// ------------------------------------------------
				// Header
				// ------------------------------------------------
				sb.AppendLine(
					"Symbol,Side,EntryPrice,Quantity,Leverage,MarginUsed," +
					"TakeProfitPrice,StopLossPrice," +
					"OpenOrderId,TpOrderId,SlOrderId," +
					"OpenTimeUtc,CloseTimeUtc,ClosePrice,RealizedPnl,IsOpen");

				// ------------------------------------------------
				// Data
				// ------------------------------------------------
				lock (_lock)
				{
					// Rows are built under the lock so the export reflects one consistent state,
					// while the file write happens after the lock is released.
					foreach (var pos in _positions)
					{
						// Nullable fields become empty cells, times are written without a zone
						// marker, and the ClosePrice column holds ExitPrice. Values use the
						// current culture's number formatting.
						sb.AppendLine(
							string.Join(
								",",
								pos.Symbol,
								pos.Side,
								pos.EntryPrice,
								pos.Quantity,
								pos.Leverage,
								pos.MarginUsed,

								pos.TakeProfitPrice?.ToString() ?? "",
								pos.StopLossPrice?.ToString() ?? "",

								pos.OpenOrderId?.ToString() ?? "",
								pos.TpOrderId?.ToString() ?? "",
								pos.SlOrderId?.ToString() ?? "",

								pos.OpenTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"),
								pos.CloseTimeUtc?.ToString("yyyy-MM-dd HH:mm:ss") ?? "",

								pos.ExitPrice?.ToString() ?? "",
								pos.RealizedPnl?.ToString() ?? "",

								pos.IsOpen
							)
						);
					}
				}

				// Encoding.UTF8 writes a byte-order mark at the start of the file.
				File.WriteAllText(
					filePath,
					sb.ToString(),
					Encoding.UTF8);
			}
			catch (Exception ex)
			{
				TLogger.mLog("[CSV Export] Error: " + ex.Message);
			}
		}

		// ----------------------------------------------------
		// Load futures positions.json
		// ----------------------------------------------------
		public void LoadPositionsFromFile(string filePath)
		{
			// A missing file, an unreadable file or a null result leaves the current in-memory
			// list unchanged.
			try
			{
				if (!File.Exists(filePath))
					return;

				var json = File.ReadAllText(filePath);

				// Deserialization finishes before the list is touched, so a parse exception never
				// leaves the tracker half-cleared.
				var loaded =
					JsonSerializer.Deserialize<List<TFuturesPositionRecord>>(json);

				if (loaded == null)
					return;

				// Replacing inside the lock means other threads see either the old set or the
				// complete loaded set.
				lock (_lock)
				{
					_positions.Clear();
					_positions.AddRange(loaded);
				}
			}
			catch (Exception ex)
			{
				TLogger.mLog("[Futures] LoadPositionsFromFile Error: " + ex.Message);
			}
		}

		// ============================================================
		// TFuturesTradeTracker - Record a scale-in on an open position
		// ============================================================
		public TFuturesPositionRecord mRecordScaleIn(
			Guid recordId,
			decimal scaleInEntryPrice,
			decimal addQuantity,
			int leverage,
			decimal? takeProfitPrice,
			decimal? stopLossPrice,
			long? openOrderId,
			long? tpOrderId,
			long? slOrderId)
		{
			lock (_lock)
			{
				// Scale-ins are keyed by the local record Id, not by an exchange order id.
				var pos = _positions.FirstOrDefault(p => p.Id == recordId);

				if (pos == null)
				{
					throw new Exception(
						$"Scale-in failed: position record {recordId} not found.");
				}

				// Throwing rather than returning null tells the caller that the scale-in did not
				// apply to any local record.
				if (pos.CloseTimeUtc != null)
				{
					throw new Exception(
						$"Scale-in failed: position record {recordId} is already closed.");
				}

				// ------------------------------------------------
				// Existing position
				// ------------------------------------------------
				var oldQty = pos.Quantity;
				var oldEntry = pos.EntryPrice;

				// ------------------------------------------------
				// New added quantity
				// ------------------------------------------------
				var newQty = oldQty + addQuantity;

				// A non-positive resulting quantity would break the weighted average, so the
				// record is returned unchanged. No scale-in count or order ids are updated in that
				// case.
				if (newQty <= 0m)
				{
					return pos;
				}

				// ------------------------------------------------
				// VWAP entry
				// ------------------------------------------------
				var newEntry =
					((oldEntry * oldQty) +
					 (scaleInEntryPrice * addQuantity)) / newQty;

				// ------------------------------------------------
				// Update local record
				// ------------------------------------------------
				pos.EntryPrice =
					newEntry;

				// addQuantity is added as given, so a negative value reduces the position.
				pos.Quantity =
					newQty;

				pos.Leverage =
					leverage;

				// ------------------------------------------------
				// IMPORTANT:
				// Binance futures isolated margin is calculated
				// from TOTAL position notional, not only scale-in.
				// ------------------------------------------------
				pos.MarginUsed =
					(newEntry * newQty)
					/
					Math.Max(leverage, 1);

				// TP, SL and the three order ids are overwritten with the new arguments, including
				// nulls, so callers must pass the current protective orders, not only changed
				// ones.
				pos.TakeProfitPrice =
					takeProfitPrice;

				pos.StopLossPrice =
					stopLossPrice;

				pos.OpenOrderId =
					openOrderId;

				pos.TpOrderId =
					tpOrderId;

				pos.SlOrderId =
					slOrderId;

				// The counters accumulate across scale-ins; TotalScaleInQty excludes the original
				// entry quantity.
				pos.ScaleInCount =
					pos.ScaleInCount + 1;

				pos.TotalScaleInQty =
					pos.TotalScaleInQty + addQuantity;

				pos.LastScaleInPrice =
					scaleInEntryPrice;

				pos.LastScaleInTimeUtc =
					DateTime.UtcNow;

				return pos;
			}
		}
		/// <summary>
		/// Adds a new open record or returns an existing one for the same entry order. The caller
		/// always gets back the record it should track.
		/// </summary>
		public TFuturesPositionRecord mRecordEntry(
			string symbol,
			bool isLong,
			decimal entryPrice,
			decimal quantity,
			int leverage,
			decimal? takeProfitPrice,
			decimal? stopLossPrice,
			long? openOrderId,
			long? tpOrderId,
			long? slOrderId)
		{
			var side = isLong
				? TFuturesSide.Long
				: TFuturesSide.Short;

			// Quantity is stored as an absolute value, with direction carried only by Side, which
			// the PnL formulas rely on.
			var absQty = Math.Abs(quantity);
			var lev = Math.Max(leverage, 1);

			// Example: entry 50000, quantity 0.01, leverage 10 gives 500 / 10 = 50 margin.
			// Leverage of 0 or less is stored as 1.
			var marginUsed = entryPrice * absQty / lev;

			lock (_lock)
			{
				// ------------------------------------------------
				// Prevent duplicate local records for the same
				// Binance futures entry order.
				// Same symbol and OpenOrderId means the same entry event.
				// ------------------------------------------------
				if (openOrderId != null)
				{
					// The same symbol (ignoring case) with the same OpenOrderId counts as the same
					// entry. The match also finds closed records, so repeating an old order id
					// returns the closed record instead of opening a new one.
					var existing = _positions.FirstOrDefault(x =>
						x != null &&
						x.OpenOrderId != null &&
						x.OpenOrderId.Value == openOrderId.Value &&
						string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase));

					if (existing != null)
					{
						TLogger.mLog(	"[FuturesTracker] Existing position found. " +
								$"Id={existing.Id}, " +
								$"Symbol={existing.Symbol}, " +
								$"OpenOrderId={openOrderId.Value}, " +
								$"IsOpen={existing.IsOpen}. " +
								"Duplicate entry was not created.");

						// The existing record is returned unchanged; the new prices, TP/SL and
						// order ids are ignored.
						return existing;
					}
				}

				// Entries without an OpenOrderId are never deduplicated, so every such call adds a
				// record.
				var pos = new TFuturesPositionRecord
				{
					Symbol = symbol,
					Side = side,

					EntryPrice = entryPrice,
					Quantity = absQty,
					Leverage = lev,
					MarginUsed = marginUsed,

					TakeProfitPrice = takeProfitPrice,
					StopLossPrice = stopLossPrice,

					OpenOrderId = openOrderId,
					TpOrderId = tpOrderId,
					SlOrderId = slOrderId,

					OpenTimeUtc = DateTime.UtcNow
				};

				// The open time is the local recording time, not the exchange fill time.
				_positions.Add(pos);

				TLogger.mLog(
					"[FuturesTracker] Position entry recorded. " +
					$"Id={pos.Id}, " +
					$"Symbol={pos.Symbol}, " +
					$"Side={pos.Side}, " +
					$"OpenOrderId={(pos.OpenOrderId.HasValue ? pos.OpenOrderId.Value.ToString() : "Unknown")}.");

				return pos;
			}
		}

		/// <summary>
		/// Same as mRecordEntry except that duplicates are matched on OpenOrderId alone, across all
		/// symbols.
		/// </summary>
		public TFuturesPositionRecord mRecordEntryLastOld(
			string symbol,
			bool isLong,
			decimal entryPrice,
			decimal quantity,
			int leverage,
			decimal? takeProfitPrice,
			decimal? stopLossPrice,
			long? openOrderId,
			long? tpOrderId,
			long? slOrderId)
		{
			var side = isLong
				? TFuturesSide.Long
				: TFuturesSide.Short;

			var absQty = Math.Abs(quantity);
			var lev = Math.Max(leverage, 1);

			var marginUsed = entryPrice * absQty / lev;

			lock (_lock)
			{
				if (openOrderId != null)
				{
					var existing = _positions.FirstOrDefault(x =>
						x != null &&
						x.OpenOrderId != null &&
						x.OpenOrderId.Value == openOrderId.Value);

					if (existing != null)
					{
						TLogger.mLog(
							"[FuturesTracker] Existing position found for " +
							$"OpenOrderId={openOrderId.Value}. " +
							$"Id={existing.Id}, " +
							$"Symbol={existing.Symbol}, " +
							$"IsOpen={existing.IsOpen}. " +
							"Duplicate entry was not created.");

						return existing;
					}
				}

				var pos = new TFuturesPositionRecord
				{
					Symbol = symbol,
					Side = side,

					EntryPrice = entryPrice,
					Quantity = absQty,
					Leverage = lev,
					MarginUsed = marginUsed,

					TakeProfitPrice = takeProfitPrice,
					StopLossPrice = stopLossPrice,

					OpenOrderId = openOrderId,
					TpOrderId = tpOrderId,
					SlOrderId = slOrderId,

					OpenTimeUtc = DateTime.UtcNow
				};

				_positions.Add(pos);

				TLogger.mLog(
					"[FuturesTracker] Position entry recorded. " +
					$"Id={pos.Id}, " +
					$"Symbol={pos.Symbol}, " +
					$"Side={pos.Side}, " +
					$"OpenOrderId={(pos.OpenOrderId.HasValue ? pos.OpenOrderId.Value.ToString() : "Unknown")}.");

				return pos;
			}
		}

		/// <summary>
		/// Flags a PnL figure whose magnitude is within 0.2% of |entry × qty|, the position's
		/// notional value.
		/// </summary>
		private static bool LooksLikeNotional(
			decimal maybePnl,
			decimal entry,
			decimal qty)
		{
			var notional = Math.Abs(entry * qty);

			// Without a positive notional there is nothing to compare against, and this also
			// avoids division by zero.
			if (notional <= 0m)
			{
				return false;
			}

			var a = Math.Abs(maybePnl);

			// Example: entry 100, qty 2 gives notional 200. A PnL of 199.7 differs by 0.3, and 0.3
			// / 200 = 0.0015, so it is flagged. A PnL of 10 is not.
			return Math.Abs(a - notional) / notional < 0.002m;
		}

		// ============================================================
		// TFuturesTradeTracker - Record exit of a recovered position
		//
		// PURPOSE
		// Closes one tracked position with the exit data discovered
		// by the recovery engine.
		//
		// realizedPnl
		// Binance realized PnL; when missing or when it looks like the
		// notional value, the PnL is computed from entry/exit prices.
		//
		// closeTimeUtc
		// Close execution time, converted to UTC when needed.
		//
		// entryCommission / exitCommission / fundingPnl
		// Stored as given.
		// ============================================================
		public void mRecordRecoveredExit(
			Guid positionId,
			decimal exitPrice,
			TFuturesExitReason exitReason,
			DateTime closeTimeUtc,
			decimal? realizedPnl = null,
			decimal? entryCommission = null,
			decimal? exitCommission = null,
			decimal? fundingPnl = null)
		{
			try
			{
				lock (_lock)
				{
					// Positions takes _lock again. Monitor locks are re-entrant on the same
					// thread, so this nested acquisition does not block.
					var pos = Positions?
						.FirstOrDefault(x =>
							x != null &&
							x.Id == positionId);

					// An unknown Id is ignored silently. Unlike mRecordExit, a record that is
					// already closed is still updated.
					if (pos == null)
					{
						return;
					}

					var absQty =
						Math.Abs(pos.Quantity);

					decimal computed = 0m;

					// The computed PnL uses the absolute quantity with the side's sign convention;
					// missing prices leave it at 0.
					if (exitPrice > 0m &&
						pos.EntryPrice > 0m &&
						absQty > 0m)
					{
						computed =
							pos.Side == TFuturesSide.Long
								? (exitPrice - pos.EntryPrice) * absQty
								: (pos.EntryPrice - exitPrice) * absQty;
					}

					// A supplied realized PnL wins, even 0; only null uses the computed value.
					var finalPnl =
						realizedPnl ?? computed;

					bool broken = false;

					try
					{
						broken =
							LooksLikeNotional(
								finalPnl,
								pos.EntryPrice,
								absQty);
					}
					catch
					{
						broken = false;
					}

					// Example: long entry 100, exit 105, qty 2 computes 10. A supplied 200.1 is
					// within 0.2% of the 200 notional, so 10 is stored instead.
					if (broken)
					{
						finalPnl = computed;
					}

					pos.ExitPrice = exitPrice;
					pos.ExitReason = exitReason;
					// A Local or Unspecified time is converted as local time, so callers passing
					// exchange times should mark them as UTC.
					pos.CloseTimeUtc =
						closeTimeUtc.Kind == DateTimeKind.Utc
							? closeTimeUtc
							: closeTimeUtc.ToUniversalTime();

					pos.RealizedPnl = finalPnl;

					pos.EntryCommission =
						entryCommission;

					pos.ExitCommission =
						exitCommission;

					pos.FundingPnl =
						fundingPnl;

					// Commission and funding are stored as given, so null clears any earlier
					// value. Unrealized PnL is zeroed because the position is closed.
					pos.UnRealizedPnl = 0m;


				}
			}
			catch (Exception ex)
			{
				TLogger.mLog(
					"[FuturesTracker] mRecordRecoveredExit error " +
					$"posId={positionId}: {ex}");
			}
		}

		/// <summary>
		/// Sets only exit price, reason, UTC close time and a zero unrealized PnL, without taking
		/// the lock. The realized PnL and fees are left as they were.
		/// </summary>
		public void mRecordRecoveredExitOld(
			Guid positionId,
			decimal exitPrice,
			TFuturesExitReason exitReason,
			DateTime closeTimeUtc)
		{
			var pos = Positions.FirstOrDefault(x => x != null && x.Id == positionId);
			if (pos == null)
			{
				return;
			}
			pos.ExitPrice = exitPrice;
			pos.ExitReason = exitReason;
			pos.CloseTimeUtc = closeTimeUtc.Kind == DateTimeKind.Utc
					? closeTimeUtc
					: closeTimeUtc.ToUniversalTime();
			pos.UnRealizedPnl = 0m;
		}

		// ============================================================
		// mCleanupDuplicatePositions
		//
		// SCOPE
		// Finds and removes duplicate records in the in-memory tracked
		// position set only.
		//
		// DUPLICATES ARE
		// - Open positions with the same symbol and OpenOrderId
		// - Closed positions with the same symbol and side and nearly
		//   equal entry, quantity, open/close time, exit and PnL
		//
		// From each duplicate group the most complete record is kept.
		// In dry-run mode nothing is removed, only logged.
		// Affected records are added to affectedPositions when given.
		// ============================================================
		public int mCleanupDuplicatePositions(
			bool applyChanges,
			List<TFuturesPositionRecord> affectedPositions = null)
		{
			lock (_lock)
			{
				// The rest of the method calls Positions many times; each call takes a fresh
				// snapshot, while the removal at the end works on the live list.
				if (Positions == null || Positions.Count <= 1)
					return 0;

				// The counts and raw PnL taken before removal feed the summary log, so a run can
				// be checked by comparing before and after.
				var totalBefore = Positions.Count;

				var closedBefore = Positions
					.Count(p => p != null && !p.IsOpen);

				var rawRealizedBefore = Positions
					.Where(p => p != null && !p.IsOpen)
					.Sum(p => p.RealizedPnl.GetValueOrDefault());

				// The map holds an undirected adjacency between record Ids. A record only appears
				// in it if it was linked to another one.
				var duplicateLinks = new Dictionary<Guid, HashSet<Guid>>();

				// ------------------------------------------------
				// Open duplicates: same symbol + OpenOrderId
				// ------------------------------------------------
				foreach (var g in Positions
					.Where(p => p != null && p.IsOpen && p.OpenOrderId.HasValue)
					.GroupBy(p =>
						new
						{
							Symbol = (p.Symbol ?? string.Empty).Trim().ToUpperInvariant(),
							OpenOrderId = p.OpenOrderId.Value
						})
					.Where(g => g.Count() > 1)
					.ToList())
				{
					// Open records with the same normalized symbol and OpenOrderId are linked
					// pairwise. Example: three copies produce the links A-B, A-C and B-C.
					var same = g.ToList();

					for (int i = 0; i < same.Count; i++)
					{
						for (int j = i + 1; j < same.Count; j++)
						{
							mLinkDuplicatePositions(duplicateLinks, same[i].Id, same[j].Id);
						}
					}
				}

				// ------------------------------------------------
				// Closed duplicates: matching trade data
				// ------------------------------------------------
				var closed = Positions
					.Where(p => p != null && !p.IsOpen && p.CloseTimeUtc.HasValue)
					.OrderBy(p => p.OpenTimeUtc)
					.ToList();

				// Every pair of closed records is compared, so the work grows with the square of
				// the closed count.
				for (int i = 0; i < closed.Count; i++)
				{
					var a = closed[i];

					for (int j = i + 1; j < closed.Count; j++)
					{
						var b = closed[j];

						if (!string.Equals(a.Symbol, b.Symbol, StringComparison.OrdinalIgnoreCase))
							continue;

						if (a.Side != b.Side)
							continue;

						// Two known but different order ids always mean distinct trades. One or
						// both missing ids lets the data comparison decide.
						if (a.OpenOrderId.HasValue &&
							b.OpenOrderId.HasValue &&
							a.OpenOrderId.Value != b.OpenOrderId.Value)
						{
							continue;
						}

						// Prices and PnL may differ by at most 0.01 and quantities by at most
						// 1e-8, with both bounds inclusive. Open times may differ by at most 5
						// seconds and close times by at most 2.
						if (!mDecimalNearlyEqual(a.EntryPrice, b.EntryPrice, 0.01m))
							continue;

						if (!mDecimalNearlyEqual(
								Math.Abs(a.Quantity),
								Math.Abs(b.Quantity),
								0.00000001m))
						{
							continue;
						}

						var dtOpen = (a.OpenTimeUtc - b.OpenTimeUtc).TotalSeconds;
						if (Math.Abs(dtOpen) > 5.0)
							continue;

						if (!a.CloseTimeUtc.HasValue || !b.CloseTimeUtc.HasValue)
							continue;

						var dtClose = (a.CloseTimeUtc.Value - b.CloseTimeUtc.Value).TotalSeconds;
						if (Math.Abs(dtClose) > 2.0)
							continue;

						if (!a.ExitPrice.HasValue || !b.ExitPrice.HasValue)
							continue;

						if (!mDecimalNearlyEqual(a.ExitPrice.Value, b.ExitPrice.Value, 0.01m))
							continue;

						if (!a.RealizedPnl.HasValue || !b.RealizedPnl.HasValue)
							continue;

						if (!mDecimalNearlyEqual(a.RealizedPnl.Value, b.RealizedPnl.Value, 0.01m))
							continue;

						// Links are transitive in effect: if A matches B and B matches C, all
						// three end up in one group even if A and C differ beyond tolerance.
						mLinkDuplicatePositions(duplicateLinks, a.Id, b.Id);
					}
				}

				// ------------------------------------------------
				// Build connected duplicate groups
				// ------------------------------------------------
				var visited = new HashSet<Guid>();
				// Each depth-first walk over the links collects one connected group of duplicates.
				var groups = new List<List<TFuturesPositionRecord>>();

				foreach (var startId in duplicateLinks.Keys)
				{
					if (visited.Contains(startId))
						continue;

					var groupIds = new List<Guid>();
					var stack = new Stack<Guid>();
					stack.Push(startId);

					while (stack.Count > 0)
					{
						var current = stack.Pop();
						// The visited set stops cycles, because every link is stored in both
						// directions.
						if (!visited.Add(current))
							continue;

						groupIds.Add(current);

						if (duplicateLinks.TryGetValue(current, out var next))
						{
							foreach (var n in next)
							{
								if (!visited.Contains(n))
									stack.Push(n);
							}
						}
					}

					// Ids are resolved against a fresh snapshot, so a record removed meanwhile
					// simply drops out, and single-record groups are discarded.
					var group = Positions
						.Where(p => p != null && groupIds.Contains(p.Id))
						.ToList();

					if (group.Count > 1)
						groups.Add(group);
				}

				var removeIds = new HashSet<Guid>();

				foreach (var group in groups)
				{
					// The record kept is the most complete one: closed first, then with an order
					// id, realized PnL, exit price, commissions, funding, break-even and margin
					// figures, with the earliest open time as the final tiebreak.
					var keep = group
						.OrderByDescending(p => !p.IsOpen)
						.ThenByDescending(p => p.OpenOrderId.HasValue)
						.ThenByDescending(p => p.RealizedPnl.HasValue)
						.ThenByDescending(p => p.ExitPrice.HasValue)
						.ThenByDescending(p => p.EntryCommission.HasValue)
						.ThenByDescending(p => p.ExitCommission.HasValue)
						.ThenByDescending(p => p.FundingPnl.HasValue)
						.ThenByDescending(p => p.BreakEvenPrice.HasValue)
						.ThenByDescending(p => p.InitialMargin.HasValue)
						.ThenByDescending(p => p.MaintenanceMargin.HasValue)
						.ThenBy(p => p.OpenTimeUtc)
						.First();

					// Every member of a group, kept or removed, goes to the caller's list once,
					// matched by Id.
					if (affectedPositions != null)
					{
						foreach (var affected in group)
						{
							if (affected != null &&
								!affectedPositions.Any(p => p != null && p.Id == affected.Id))
							{
								affectedPositions.Add(affected);
							}
						}
					}

					TLogger.mLog("============================================================");
					TLogger.mLog(
						"[FuturesTracker Cleanup] " +
						$"DUPLICATE GROUP FOUND. " +
						$"Records={group.Count}, " +
						$"KeepId={keep.Id}, " +
						$"Symbol={keep.Symbol}, " +
						$"Side={keep.Side}.");

					foreach (var p in group)
					{
						var action = p.Id == keep.Id ? "KEEP  " : "REMOVE";

						TLogger.mLog(
							"[FuturesTracker Cleanup] " +
							action + " " +
							$"Id={p.Id}, " +
							$"OpenOrderId=" + (p.OpenOrderId.HasValue ? p.OpenOrderId.Value.ToString() : "NULL") +
							$", " +
							$"Open={p.OpenTimeUtc:o}, " +
							$"Close=" + (p.CloseTimeUtc.HasValue ? p.CloseTimeUtc.Value.ToString("o") : "OPEN") +
							$", " +
							$"Entry={p.EntryPrice:F8}, " +
							$"Exit=" + (p.ExitPrice.HasValue ? p.ExitPrice.Value.ToString("F8") : "NULL") +
							$", " +
							$"Qty={p.Quantity:F8}, " +
							$"PnL=" + (p.RealizedPnl.HasValue ? p.RealizedPnl.Value.ToString("F8") : "NULL") +
							".");

						if (p.Id != keep.Id)
							removeIds.Add(p.Id);
					}
				}

				// In dry-run mode the would-remove count is returned and the list is untouched.
				if (!applyChanges)
				{
					TLogger.mLog("============================================================");
					TLogger.mLog(
						"[FuturesTracker Cleanup] " +
						"SUMMARY: Mode=DRY-RUN, " +
						$"Total={totalBefore}, " +
						$"Closed={closedBefore}, " +
						$"Duplicates={removeIds.Count}, " +
						$"RawRealizedPnl={rawRealizedBefore:F8}.");
					TLogger.mLog("============================================================");

					return removeIds.Count;
				}

				if (removeIds.Count > 0)
				{
					// Removal matches by Id on the live list. Data held only by the removed
					// duplicates is discarded, not merged into the kept record.
					_positions.RemoveAll(p => p != null && removeIds.Contains(p.Id));
				}

				var totalAfter = Positions.Count;

				var closedAfter = Positions
					.Count(p => p != null && !p.IsOpen);

				var rawRealizedAfter = Positions
					.Where(p => p != null && !p.IsOpen)
					.Sum(p => p.RealizedPnl.GetValueOrDefault());

				TLogger.mLog("============================================================");
				TLogger.mLog(
					"[FuturesTracker Cleanup] " +
					"SUMMARY: Mode=APPLY, " +
					$"TotalBefore={totalBefore}, " +
					$"TotalAfter={totalAfter}, " +
					$"ClosedBefore={closedBefore}, " +
					$"ClosedAfter={closedAfter}, " +
					$"Duplicates={removeIds.Count}, " +
					$"RawRealizedPnlBefore={rawRealizedBefore:F8}, " +
					$"RawRealizedPnlAfter={rawRealizedAfter:F8}.");
				TLogger.mLog("============================================================");

				return removeIds.Count;
			}
		}

		/// <summary>
		/// Saves only when the write can be verified. The file is written to a temp path, parsed
		/// back and checked for the same record count, then swapped in, and the final file is read
		/// again. It returns false instead of throwing.
		/// </summary>
		public bool mSavePositionsToFileVerified(string path)
		{
			// An empty tracker never writes, so an existing file cannot be replaced by an empty
			// list here.
			if (string.IsNullOrWhiteSpace(path) || Positions == null || Positions.Count == 0)
			{
				return false;
			}

			var tempPath = path + ".tmp";
			var backupPath = path + ".bak";

			try
			{
				// The target directory is created when missing, so a first save to a new folder
				// succeeds.
				var directory = Path.GetDirectoryName(Path.GetFullPath(path));
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}

				var json = JsonConvert.SerializeObject(Positions, Formatting.Indented);
				// This writes UTF-8 without a byte-order mark.
				File.WriteAllText(tempPath, json, new UTF8Encoding(false));

				// If records are added or removed between the snapshots taken here, the counts
				// differ and the save reports failure without replacing the target.
				var verify = JsonConvert.DeserializeObject<List<TFuturesPositionRecord>>(File.ReadAllText(tempPath));
				if (verify == null || verify.Count != Positions.Count)
				{
					return false;
				}

				if (File.Exists(path))
				{
					// File.Replace swaps the temp file into place and moves the previous file to
					// .bak in one operation, so a valid file exists on disk throughout.
					File.Replace(tempPath, path, backupPath);
				}
				else
				{
					// On the first save there is nothing to back up, so the temp file is simply
					// renamed.
					File.Move(tempPath, path);
				}

				// Re-reading the final file confirms that the replaced content parses and has the
				// expected count.
				var finalVerify = JsonConvert.DeserializeObject<List<TFuturesPositionRecord>>(File.ReadAllText(path));
				return finalVerify != null && finalVerify.Count == Positions.Count;
			}
			catch (Exception ex)
			{
				TLogger.mLog("[NearTP] Verified tracker save failed: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Finds duplicate groups the same way as mCleanupDuplicatePositions, but merges missing
		/// data from the removed duplicates into the kept record before removing them. It also
		/// works on a single null-free copy of the live list.
		/// </summary>
		public int mCleanupDuplicatePositionsLastOld(bool applyChanges = false)
		{
			lock (_lock)
			{
				if (_positions == null || _positions.Count <= 1)
					return 0;

				var raw = _positions
					.Where(p => p != null)
					.ToList();

				var links = new Dictionary<Guid, HashSet<Guid>>();

				// The local link helper duplicates mLinkDuplicatePositions for this method's map.
				void Link(Guid id1, Guid id2)
				{
					if (id1 == id2) return;

					if (!links.ContainsKey(id1))
						links[id1] = new HashSet<Guid>();

					if (!links.ContainsKey(id2))
						links[id2] = new HashSet<Guid>();

					links[id1].Add(id2);
					links[id2].Add(id1);
				}

				// Every record is seeded with an empty link set, so the group walk below visits
				// all records, and a record without links forms a group of one that is then
				// discarded.
				foreach (var p in raw)
				{
					if (!links.ContainsKey(p.Id))
						links[p.Id] = new HashSet<Guid>();
				}

				// Order-id matching here includes closed records as well as open ones.
				foreach (var g in raw
					.Where(p => p.OpenOrderId.HasValue)
					.GroupBy(p =>
						new
						{
							Symbol = (p.Symbol ?? string.Empty).Trim().ToUpperInvariant(),
							OpenOrderId = p.OpenOrderId.Value
						})
					.Where(g => g.Count() > 1))
				{
					var same = g.ToList();

					for (int i = 0; i < same.Count; i++)
					{
						for (int j = i + 1; j < same.Count; j++)
						{
							Link(same[i].Id, same[j].Id);
						}
					}
				}

				// Closed candidates need a positive exit and a realized PnL, and they are sorted
				// by close time so the inner loop can stop early.
				var closed = raw
					.Where(p =>
						!p.IsOpen &&
						p.CloseTimeUtc.HasValue &&
						p.ExitPrice.HasValue &&
						p.ExitPrice.Value > 0m &&
						p.RealizedPnl.HasValue)
					.OrderBy(p => p.CloseTimeUtc.Value)
					.ToList();

				for (int i = 0; i < closed.Count; i++)
				{
					var a = closed[i];

					for (int j = i + 1; j < closed.Count; j++)
					{
						var b = closed[j];

						// Because the list is sorted by close time, the first pair more than 2
						// seconds apart means all later records are further away, so the loop
						// breaks instead of continuing.
						var dtClose = (b.CloseTimeUtc.Value - a.CloseTimeUtc.Value).TotalSeconds;
						if (Math.Abs(dtClose) > 2.0)
							break;

						// Pairs that both have order ids are left to the order-id grouping above,
						// so this data comparison only links records where at least one id is
						// missing.
						if (a.OpenOrderId.HasValue &&
							b.OpenOrderId.HasValue)
						{
							continue;
						}

						if (!string.Equals(a.Symbol, b.Symbol, StringComparison.OrdinalIgnoreCase))
							continue;

						if (a.Side != b.Side)
							continue;

						var dtOpen = (b.OpenTimeUtc - a.OpenTimeUtc).TotalSeconds;
						if (Math.Abs(dtOpen) > 5.0)
							continue;

						if (!mDecimalNearlyEqual(a.EntryPrice, b.EntryPrice, 0.01m))
							continue;

						if (!mDecimalNearlyEqual(
								Math.Abs(a.Quantity),
								Math.Abs(b.Quantity),
								0.00000001m))
						{
							continue;
						}

						if (!mDecimalNearlyEqual(a.ExitPrice.Value, b.ExitPrice.Value, 0.01m))
							continue;

						if (!mDecimalNearlyEqual(a.RealizedPnl.Value, b.RealizedPnl.Value, 0.01m))
							continue;

						Link(a.Id, b.Id);
					}
				}

				// The Id-to-record map assumes Ids are unique in the list; ToDictionary throws on
				// a repeated Id.
				var byId = raw.ToDictionary(p => p.Id, p => p);
				var visited = new HashSet<Guid>();
				var groups = new List<List<TFuturesPositionRecord>>();

				foreach (var p in raw)
				{
					if (visited.Contains(p.Id))
						continue;

					var group = new List<TFuturesPositionRecord>();
					var stack = new Stack<Guid>();
					stack.Push(p.Id);

					while (stack.Count > 0)
					{
						var current = stack.Pop();
						if (!visited.Add(current))
							continue;

						if (!byId.TryGetValue(current, out var item))
							continue;

						group.Add(item);

						if (links.TryGetValue(current, out var next))
						{
							foreach (var n in next)
							{
								if (!visited.Contains(n))
									stack.Push(n);
							}
						}
					}

					if (group.Count > 1)
						groups.Add(group);
				}

				int removedCount = 0;
				var rawRealizedBefore = raw
					.Where(p => !p.IsOpen && p.RealizedPnl.HasValue)
					.Sum(p => p.RealizedPnl.Value);

				foreach (var group in groups)
				{
					// The kept record is chosen as the closed one, then with realized PnL, exit
					// price, close time and order id, and finally the earliest open.
					var keep = group
						.OrderByDescending(p => !p.IsOpen)
						.ThenByDescending(p => p.RealizedPnl.HasValue)
						.ThenByDescending(p => p.ExitPrice.HasValue)
						.ThenByDescending(p => p.CloseTimeUtc.HasValue)
						.ThenByDescending(p => p.OpenOrderId.HasValue)
						.ThenBy(p => p.OpenTimeUtc)
						.First();

					removedCount += group.Count - 1;

					TLogger.mLog("============================================================");
					TLogger.mLog(
						"[FuturesTracker Cleanup] " +
						$"DUPLICATE GROUP FOUND. " +
						$"Records={group.Count}, " +
						$"KeepId={keep.Id}, " +
						$"Symbol={keep.Symbol}, " +
						$"Side={keep.Side}.");

					foreach (var p in group.OrderBy(x => x.OpenTimeUtc))
					{
						TLogger.mLog(
							"[FuturesTracker Cleanup] " +
							(p.Id == keep.Id ? "KEEP   " : "REMOVE ") +
							$"Id={p.Id}, " +
							$"OpenOrderId=" + (p.OpenOrderId.HasValue ? p.OpenOrderId.Value.ToString() : "NULL") +
							$", " +
							$"Open={p.OpenTimeUtc:o}, " +
							$"Close=" + (p.CloseTimeUtc.HasValue ? p.CloseTimeUtc.Value.ToString("o") : "OPEN") +
							$", " +
							$"Entry={p.EntryPrice:F8}, " +
							$"Exit=" + (p.ExitPrice.HasValue ? p.ExitPrice.Value.ToString("F8") : "NULL") +
							$", " +
							$"Qty={p.Quantity:F8}, " +
							$"PnL=" + (p.RealizedPnl.HasValue ? p.RealizedPnl.Value.ToString("F8") : "NULL") +
							".");
					}

					// Merging runs before removal so fields present only on a duplicate are copied
					// to the kept record first. List.Remove then deletes each duplicate object
					// from the live list.
					if (applyChanges)
					{
						// ------------------------------------------------
						// Merge useful close / exit / commission / funding
						// data from removed duplicates into the kept record
						// ------------------------------------------------
						foreach (var removed in group)
						{
							if (removed.Id == keep.Id)
								continue;

							mMergeDuplicatePosition(keep, removed);
						}

						// ------------------------------------------------
						// Remove only the duplicate tracked records
						// ------------------------------------------------
						foreach (var p in group)
						{
							if (p.Id == keep.Id)
								continue;

							_positions.Remove(p);
						}
					}
				}

				List<TFuturesPositionRecord> working;

				if (applyChanges)
				{
					working = _positions
						.Where(p => p != null)
						.ToList();
				}
				else
				{
					// A dry run repeats the same keep ordering to work out which records would go,
					// so the summary shows what an apply run would produce.
					var wouldRemove = new HashSet<Guid>();

					foreach (var group in groups)
					{
						var keep = group
							.OrderByDescending(p => !p.IsOpen)
							.ThenByDescending(p => p.RealizedPnl.HasValue)
							.ThenByDescending(p => p.ExitPrice.HasValue)
							.ThenByDescending(p => p.CloseTimeUtc.HasValue)
							.ThenByDescending(p => p.OpenOrderId.HasValue)
							.ThenBy(p => p.OpenTimeUtc)
							.First();

						foreach (var p in group)
						{
							if (p.Id != keep.Id)
								wouldRemove.Add(p.Id);
						}
					}

					working = raw
						.Where(p => !wouldRemove.Contains(p.Id))
						.ToList();
				}

				// Only closed records with a realized value enter the before and after PnL totals
				// used in the summary.
				var rawRealizedAfter = working
					.Where(p => !p.IsOpen && p.RealizedPnl.HasValue)
					.Sum(p => p.RealizedPnl.Value);

				var closedBefore = raw.Count(p => !p.IsOpen);
				var closedAfter = working.Count(p => !p.IsOpen);

				TLogger.mLog("============================================================");
				TLogger.mLog(
					"[FuturesTracker Cleanup] " +
					$"SUMMARY: Mode={(applyChanges ? "APPLY" : "DRY-RUN")}, " +
					$"TotalBefore={raw.Count}, " +
					$"TotalAfter={working.Count}, " +
					$"ClosedBefore={closedBefore}, " +
					$"ClosedAfter={closedAfter}, " +
					$"Duplicates={removedCount}, " +
					$"RawRealizedPnlBefore={rawRealizedBefore:F8}, " +
					$"RawRealizedPnlAfter={rawRealizedAfter:F8}.");
				TLogger.mLog("============================================================");

				return removedCount;
			}
		}

		/// <summary>
		/// Records an undirected link in both Ids' sets and creates the sets on demand. A self-link
		/// is ignored, so a record never appears as its own duplicate.
		/// </summary>
		private static void mLinkDuplicatePositions(
			Dictionary<Guid, HashSet<Guid>> links,
			Guid first,
			Guid second)
		{
			if (first == second)
				return;

			if (!links.TryGetValue(first, out var firstLinks))
			{
				firstLinks = new HashSet<Guid>();
				links[first] = firstLinks;
			}

			if (!links.TryGetValue(second, out var secondLinks))
			{
				secondLinks = new HashSet<Guid>();
				links[second] = secondLinks;
			}

			firstLinks.Add(second);
			secondLinks.Add(first);
		}

		/// <summary>
		/// The tolerance bound is inclusive; a difference of exactly the tolerance counts as equal.
		/// </summary>
		private static bool mDecimalNearlyEqual(
			decimal first,
			decimal second,
			decimal tolerance)
		{
			return Math.Abs(first - second) <= tolerance;
		}
		// ============================================================
		// TFuturesTradeTracker
		// mMergeDuplicatePosition
		//
		// PURPOSE
		// Before deleting a duplicate futures position, copy any
		// reliable close / exit / commission / funding data into the
		// kept position.
		//
		// WHY
		// Analytics and reporting may use the secondary duplicate rows.
		// This prevents the analytics rows from remaining zero/open.
		// ============================================================
		private static void mMergeDuplicatePosition(
			TFuturesPositionRecord target,
			TFuturesPositionRecord source)
		{
			// Fields are only filled where the kept record lacks them. Existing values on the
			// target are never overwritten, so the chosen record stays authoritative.
			if (target == null || source == null)
				return;

			// ------------------------------------------------
			// Identity / order references
			// ------------------------------------------------
			if (!target.OpenOrderId.HasValue && source.OpenOrderId.HasValue)
				target.OpenOrderId = source.OpenOrderId;

			// Order ids are copied only when the target has none at all.
			if (!target.TpOrderId.HasValue && source.TpOrderId.HasValue)
				target.TpOrderId = source.TpOrderId;

			if (!target.SlOrderId.HasValue && source.SlOrderId.HasValue)
				target.SlOrderId = source.SlOrderId;

			// ------------------------------------------------
			// TP / SL prices
			// ------------------------------------------------
			if ((!target.TakeProfitPrice.HasValue || target.TakeProfitPrice.Value <= 0m) &&
				source.TakeProfitPrice.HasValue &&
				source.TakeProfitPrice.Value > 0m)
			{
				// Prices count as missing when null or non-positive, and only a positive source
				// price replaces them.
				target.TakeProfitPrice = source.TakeProfitPrice;
			}

			if ((!target.StopLossPrice.HasValue || target.StopLossPrice.Value <= 0m) &&
				source.StopLossPrice.HasValue &&
				source.StopLossPrice.Value > 0m)
			{
				target.StopLossPrice = source.StopLossPrice;
			}

			// ------------------------------------------------
			// Closing / exit data
			// ------------------------------------------------
			if ((!target.ExitPrice.HasValue || target.ExitPrice.Value <= 0m) &&
				source.ExitPrice.HasValue &&
				source.ExitPrice.Value > 0m)
			{
				// A positive source exit replaces a zero or missing target exit, which matters for
				// records closed by sync without a price.
				target.ExitPrice = source.ExitPrice;
			}

			if (!target.CloseTimeUtc.HasValue && source.CloseTimeUtc.HasValue)
				target.CloseTimeUtc = source.CloseTimeUtc;

			// Realized PnL is copied only when the target has no value; a target value of 0 is
			// kept as is.
			if (!target.RealizedPnl.HasValue && source.RealizedPnl.HasValue)
				target.RealizedPnl = source.RealizedPnl;

			// ------------------------------------------------
			// Binance attribution fields
			// ------------------------------------------------
			if (!target.EntryCommission.HasValue && source.EntryCommission.HasValue)
				target.EntryCommission = source.EntryCommission;

			if (!target.ExitCommission.HasValue && source.ExitCommission.HasValue)
				target.ExitCommission = source.ExitCommission;

			if (!target.FundingPnl.HasValue && source.FundingPnl.HasValue)
				target.FundingPnl = source.FundingPnl;

			if (!target.UnRealizedPnl.HasValue && source.UnRealizedPnl.HasValue)
				target.UnRealizedPnl = source.UnRealizedPnl;

			// ------------------------------------------------
			// OpenTimeUtc:
			// Prefer the older / more complete open timestamp
			// ------------------------------------------------
			if (source.OpenTimeUtc != DateTime.MinValue)
			{
				// The earliest real open time wins. DateTime.MinValue counts as unset, so it is
				// never copied and is always replaced.
				if (target.OpenTimeUtc == DateTime.MinValue ||
					source.OpenTimeUtc < target.OpenTimeUtc)
				{
					target.OpenTimeUtc = source.OpenTimeUtc;
				}
			}
		}

		/// <summary>
		/// Overwrites the exit data of a closed position with exchange values and logs each old and
		/// new value. It returns false for an unknown Id, an open position, a non-positive exit
		/// price or any exception.
		/// </summary>
		public bool mRepairHistoricalExit(
			Guid positionId,
			decimal exitPrice,
			decimal realizedPnl,
			DateTime closeTimeUtc,
			decimal? entryCommission,
			decimal? exitCommission,
			decimal? fundingPnl)
		{
			try
			{
				lock (_lock)
				{
					var pos = _positions
						.FirstOrDefault(p =>
							p != null &&
							p.Id == positionId);

					if (pos == null)
					{
						TLogger.mLog(
							"[Futures Repair] " +
							"Position not found. " +
							$"PositionId={positionId}.");

						return false;
					}

					// Open positions are refused, so this path cannot close a position; closing
					// goes through the exit recorders.
					if (pos.IsOpen)
					{
						TLogger.mLog(
							"[Futures Repair] " +
							"Refusing to repair OPEN position. " +
							$"PositionId={positionId}, " +
							$"Symbol={pos.Symbol}.");

						return false;
					}

					if (exitPrice <= 0m)
					{
						TLogger.mLog(
							"[Futures Repair] " +
							"Invalid Binance exit price. " +
							$"PositionId={positionId}, " +
							$"ExitPrice={exitPrice}.");

						return false;
					}

					// Non-UTC times are converted as local time before storing.
					if (closeTimeUtc.Kind != DateTimeKind.Utc)
					{
						closeTimeUtc =
							closeTimeUtc.ToUniversalTime();
					}

					// The previous values are captured before the overwrite so the log line can
					// show each change as old -> new.
					var oldExit = pos.ExitPrice;
					var oldPnl = pos.RealizedPnl;
					var oldClose = pos.CloseTimeUtc;
					var oldEntryComm = pos.EntryCommission;
					var oldExitComm = pos.ExitCommission;
					var oldFunding = pos.FundingPnl;

					pos.ExitPrice = exitPrice;
					// The realized PnL is stored exactly as given, without the notional check the
					// exit recorders apply.
					pos.RealizedPnl = realizedPnl;
					pos.CloseTimeUtc = closeTimeUtc;
					// Commission and funding are replaced as given, including null, so a repair
					// can clear earlier values.
					pos.EntryCommission = entryCommission;
					pos.ExitCommission = exitCommission;
					pos.FundingPnl = fundingPnl;
					pos.UnRealizedPnl = 0m;

					TLogger.mLog(
						"[Futures Repair] " +
						"Historical position repaired. " +
						$"PositionId={pos.Id}, " +
						$"Symbol={pos.Symbol}, " +
						$"OpenOrderId=" +
						(pos.OpenOrderId.HasValue
							? pos.OpenOrderId.Value.ToString()
							: "NULL") +
						$", " +
						$"Exit=" +
						(oldExit.HasValue
							? oldExit.Value.ToString("F8")
							: "NULL") +
						$" -> {exitPrice:F8}, " +
						$"PnL=" +
						(oldPnl.HasValue
							? oldPnl.Value.ToString("F8")
							: "NULL") +
						$" -> {realizedPnl:F8}, " +
						$"Close=" +
						(oldClose.HasValue
							? oldClose.Value.ToString("o")
							: "NULL") +
						$" -> {closeTimeUtc:o}, " +
						$"EntryCommission=" +
						(oldEntryComm.HasValue
							? oldEntryComm.Value.ToString("F8")
							: "NULL") +
						$" -> " +
						(entryCommission.HasValue
							? entryCommission.Value.ToString("F8")
							: "NULL") +
						", " +
						$"ExitCommission=" +
						(oldExitComm.HasValue
							? oldExitComm.Value.ToString("F8")
							: "NULL") +
						$" -> " +
						(exitCommission.HasValue
							? exitCommission.Value.ToString("F8")
							: "NULL") +
						", " +
						$"Funding=" +
						(oldFunding.HasValue
							? oldFunding.Value.ToString("F8")
							: "NULL") +
						$" -> " +
						(fundingPnl.HasValue
							? fundingPnl.Value.ToString("F8")
							: "NULL") +
						".");

					return true;
				}
			}
			catch (Exception ex)
			{
				TLogger.mLog(
					"[Futures Repair] " +
					"mRepairHistoricalExit error. " +
					$"PositionId={positionId}: {ex}");

				return false;
			}
		}
		public bool mRemovePosition(TFuturesPositionRecord vPosition)
		{
			// Removes under the lock. Matching uses the record's Equals, and the result
			// says whether anything was removed.
			lock (_lock)
				return _positions.Remove(vPosition);
		}
		// ----------------------------------------------------
		// Record FUTURES EXIT
		// Updates when position is closed:
		// ExitPrice, ExitReason, CloseTimeUtc, RealizedPnl,
		// commissions and funding
		// ----------------------------------------------------
		public void mRecordExit(
		Guid positionId,
		decimal exitPrice,
		TFuturesExitReason reason,
		decimal? realizedPnl = null,
		decimal? entryCommission = null,
		decimal? exitCommission = null,
		decimal? fundingPnl = null)
		{
			try
			{
				lock (_lock)
				{
					var pos = _positions
						.FirstOrDefault(p => p.Id == positionId);

					// Exits apply only to currently open records, so a repeated exit for the same
					// Id has no effect.
					if (pos == null || !pos.IsOpen)
						return;

					pos.ExitPrice = exitPrice;
					pos.ExitReason = reason;
					// The close time is the local recording time, not the exchange execution time;
					// mRecordRecoveredExit takes an explicit time instead.
					pos.CloseTimeUtc = DateTime.UtcNow;

					var absQty =
						Math.Abs(pos.Quantity);

					// Example: short entry 100, exit 95, qty 2 gives (100 - 95) * 2 = 10. Missing
					// prices or a zero quantity give 0.
					var computedPnl =
						(exitPrice > 0m &&
						 pos.EntryPrice > 0m &&
						 absQty > 0m)
							? ((pos.Side == TFuturesSide.Long)
								? (exitPrice - pos.EntryPrice) * absQty
								: (pos.EntryPrice - exitPrice) * absQty)
							: 0m;

					// Never trust suspicious Binance REALIZED_PNL income values
					// that are effectively equal to notional value.
					var finalPnl =
						realizedPnl ?? computedPnl;

					bool broken = false;

					try
					{
						broken =
							LooksLikeNotional(
								finalPnl,
								pos.EntryPrice,
								absQty);
					}
					catch
					{
						broken = false;
					}

					if (broken)
					{
						finalPnl = computedPnl;
					}

					// Commission and funding are stored as given, so omitted arguments record
					// null.
					pos.RealizedPnl = finalPnl;
					pos.EntryCommission = entryCommission;
					pos.ExitCommission = exitCommission;
					pos.FundingPnl = fundingPnl;
					pos.UnRealizedPnl = 0m;
				}
			}
			catch (Exception ex)
			{
				TLogger.mLog(
					"[FuturesTracker] mRecordExit error " +
					$"posId={positionId}: {ex}");
			}
		}

		/// <summary>
		/// Computes PnL with the signed quantity and applies the notional check. Whenever a
		/// negative realized PnL is supplied, it then replaces the result with the record's
		/// unrealized PnL.
		/// </summary>
		public void mRecordExitold(
			Guid positionId,
			decimal exitPrice,
			TFuturesExitReason reason,
			decimal? realizedPnl = null)
		{
			try
			{
				lock (_lock)
				{
					var pos = _positions
						.FirstOrDefault(p => p.Id == positionId);
					if (pos == null || !pos.IsOpen)
						return;
					pos.ExitPrice = exitPrice;
					pos.ExitReason = reason;
					pos.CloseTimeUtc = DateTime.UtcNow;
					// This uses pos.Quantity without Math.Abs, relying on quantities stored as
					// absolute values.
					var calcPnl = (pos.Side == TFuturesSide.Long)
						? (exitPrice - pos.EntryPrice) * pos.Quantity
						: (pos.EntryPrice - exitPrice) * pos.Quantity;
					var rp = realizedPnl ?? calcPnl;
					bool broken = false;
					try
					{
						broken = LooksLikeNotional(rp, pos.EntryPrice, pos.Quantity);
					}
					catch
					{
						broken = false;
					}
					pos.RealizedPnl = broken ? calcPnl : rp;
					// Example: a supplied realized PnL of -4 stores the record's UnRealizedPnl,
					// whatever that is, instead of -4.
					if (realizedPnl.HasValue && realizedPnl.Value < 0m)
					{
						pos.RealizedPnl = pos.UnRealizedPnl;
					}
				}
			}
			catch (Exception ex)
			{
				TLogger.mLog($"[FuturesTracker] mRecordExit error posId={positionId}: {ex}");
			}
		}

		/// <summary>
		/// Runs without a try/catch, so exceptions reach the caller. A supplied realized PnL is
		/// kept unless it looks like notional, in which case price PnL replaces it.
		/// </summary>
		public void mRecordExitOld(
			Guid positionId,
			decimal exitPrice,
			TFuturesExitReason reason,
			decimal? realizedPnl = null)
		{
			lock (_lock)
			{
				var pos = _positions
					.FirstOrDefault(p => p.Id == positionId);

				if (pos == null || !pos.IsOpen)
					return;

				pos.ExitPrice = exitPrice;
				pos.ExitReason = reason;
				pos.CloseTimeUtc = DateTime.UtcNow;

				// Both branches store a realized PnL and return, so the price fallback below only
				// runs when no realized value was supplied.
				if (realizedPnl.HasValue)
				{
					var rp =
						realizedPnl.Value;

					if (LooksLikeNotional(
							rp,
							pos.EntryPrice,
							pos.Quantity))
					{
						var calcPnl =
							pos.Side == TFuturesSide.Long
								? (exitPrice - pos.EntryPrice) * pos.Quantity
								: (pos.EntryPrice - exitPrice) * pos.Quantity;

						pos.RealizedPnl =
							calcPnl;
					}
					else
					{
						pos.RealizedPnl =
							rp;
					}

					return;
				}
				// Without a realized value, PnL is priced from exit and entry with the signed
				// quantity, and commissions and funding are left untouched.
				pos.RealizedPnl =
					pos.Side == TFuturesSide.Long
						? (exitPrice - pos.EntryPrice) * pos.Quantity
						: (pos.EntryPrice - exitPrice) * pos.Quantity;
			}
		}
	}
}
