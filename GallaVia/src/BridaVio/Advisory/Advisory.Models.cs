/*
 * Plain data types passed into and out of the advisory engine: TCandle holds one OHLCV bar,
 * TInputSnapshot groups indicator readings at one moment, and TAdvisoryResult carries the
 * recommendation, trade levels, sizing, market readings and text reasons. The engine fills one
 * TAdvisoryResult per analysis and may then overwrite its level and amount fields when its
 * expected-value gate turns a signal into NO TRADE. Read Recommendation together with the level
 * fields.
 */
using System;
using System.Collections.Generic;

namespace BridaVio.Advisory
{
    // ─────────────────────────────
    // OHLCV candle type
    // ─────────────────────────────
    public class TCandle
    {
        public TCandle() { }

        public TCandle(DateTime vtime, decimal vopen, decimal vhigh, decimal vlow, decimal vclose, decimal vvolume)
        {
            Time = vtime; Open = vopen; High = vhigh; Low = vlow; Close = vclose; Volume = vvolume;
        }

        public DateTime Time { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }

        /// <summary>
        /// Read-only alias of Close with no storage of its own, so it changes whenever Close is
        /// set.
        /// </summary>
        public decimal Value => Close;
    }

    // ─────────────────────────────
    // Typical technical snapshot
    // ─────────────────────────────
    public class TInputSnapshot
    {
        public string Symbol { get; set; }
        public string Timeframe { get; set; }
        public DateTime AsOf { get; set; }

        public decimal Close { get; set; }
        public decimal Ema50 { get; set; }
        public decimal Ema200 { get; set; }
        public decimal Macd { get; set; }
        public decimal MacdSignal { get; set; }
        public decimal MacdHist { get; set; }
        public decimal Rsi14 { get; set; }
        /// <summary>
        /// Nullable, unlike the other readings, so a missing ATR can be told apart from a zero ATR.
        /// </summary>
        public decimal? Atr14 { get; set; }
    }

    // ─────────────────────────────
    // Advisory engine output
    // ─────────────────────────────
    public class TAdvisoryResult
    {
        public string Symbol { get; set; }
        public string Timeframe { get; set; }
        public DateTime AsOf { get; set; }
        public string Trend { get; set; }         // Bullish / Bearish / Neutral
        /// <summary>
        /// The engine sets this to the decision score for LONG, 100 minus the score for SHORT and 0
        /// for NO TRADE, so a higher value always means more support for the advised side.
        /// </summary>
        public int Confidence { get; set; }       // 0–100
        /// <summary>
        /// Holds the decision score taken before the 5-point recency penalty, so it can differ from
        /// the base that Confidence is built from.
        /// </summary>
        public int RawScore { get; set; }         // raw aggregated score

        public string Recommendation { get; set; } // LONG / SHORT / NO TRADE

        public decimal Entry { get; set; }
        public decimal StopLoss { get; set; }
        public decimal TakeProfit1 { get; set; }
        public decimal TakeProfit2 { get; set; }

        /// <summary>
        /// Profit or loss in quote units for BTCToTrade, signed in the trade's favour: the engine
        /// gives targets a positive value and the stop a negative one, and leaves all three at 0
        /// under NO TRADE.
        /// </summary>
        public decimal TakeProfit1Amount { get; set; }
        public decimal TakeProfit2Amount { get; set; }
        public decimal StopLossAmount { get; set; }

        // Percentage‐of‐entry for each target (signed)
        public decimal TP1Pct { get; set; }    // e.g. +2.34 means +2.34%
        public decimal TP2Pct { get; set; }    // e.g. +5.67
        public decimal SLPct { get; set; }   // e.g. -1.12


        // Position sizing
        public decimal BTCMaxTrade { get; set; }    // max BTC you are willing to trade
        /// <summary>
        /// Equals BTCMaxTrade scaled by the trade percentage, e.g. 0.02 BTC at 50% gives 0.01.
        /// </summary>
        public decimal BTCToTrade { get; set; }     // actual position size for this trade

        public decimal Ema200 { get; set; }
        public decimal Ema50 { get; set; }
        public decimal VWAP { get; set; }
        public decimal VWAPDistPct { get; set; }
        public decimal Vol { get; set; }
        public decimal VolThresholdLow { get; set; }
        /// <summary>
        /// Set by the engine to 1.5 times VolThresholdLow.
        /// </summary>
        public decimal VolThresholdHigh { get; set; }

        public bool HasEntered { get; set; }
        public decimal Rsi { get; set; }
        public decimal Atr { get; set; }
        public decimal Pnl { get; set; }
        public decimal WinRate { get; set; }

        // Optional ML candidate output (0..1)
        public decimal? MlCandidateProb { get; set; }

        /// <summary>
        /// Get-only and created with the object, so callers append to it and never need a null
        /// check.
        /// </summary>
        public List<string> Rationale { get; } = new List<string>();

        // All candles used for analysis and prediction
        public IReadOnlyList<TCandle> CandlesUsed { get; set; }

        public bool UseOpenOrdersOnly { get; set; } = false;

        // Free‐form reason/log lines emitted by the engine
        public List<string> ReasonLogs { get; set; } = new List<string>();

        public DateTime? HasEnteredAtUtc { get; set; }
        /// <summary>
        /// Computed on every read from the current UTC clock, so it grows over time; null while
        /// HasEnteredAtUtc is unset.
        /// </summary>
        public TimeSpan? HasEnteredAge =>
            HasEnteredAtUtc.HasValue ? DateTime.UtcNow - HasEnteredAtUtc.Value : (TimeSpan?)null;

        // Hold/wait guidance
        public TimeSpan? WaitUntilMinAge { get; set; }      // smallest remaining wait across gates
        public DateTime? SignalExpiryUtc { get; set; }      // candle close where signal is invalid

        // Entry gating: EV in PnL terms (positive means model suggests an edge)
        public decimal ExpectedValue { get; set; } = decimal.Zero;

        // Timeframes, trends and last closes of the multi-timeframe analysis
        public string RegimeTimeframe { get; set; }
        public string ExecTimeframe { get; set; }
        public TTrendDirection ExecTrend { get; set; }
        public TTrendDirection RegimeTrend { get; set; }
        public decimal RegimeLastClose { get; set; }
        public decimal ExecLastClose { get; set; }
        public decimal MidLastClose { get; set; }
        public decimal MidLastLastClose { get; set; }
        public decimal MidLastClose24h { get; set; }
        public List<TCandle> ExecCandlesUsed { get; set; }
        public List<GallaVia.TFuturesPositionRecord> TradesUsed { get; set; }

        // Market readings and history flags
        public decimal AtrRegime { get; set; }
        public bool HighVol { get; set; }
        public bool VWAPShock { get; set; }
        public bool IsReEntry { get; set; }
        public bool PostWinExhaustion { get; set; }
        public int CalibratedConfidence { get; set; }

        // Futures levels: leverage, liquidation and the stop-loss layers
        public int Leverage { get; set; }
        public decimal Liquidation { get; set; }
        public decimal SL_Atr { get; set; }
        public decimal StrategyStopLoss { get; set; }
        public decimal SoftStopLoss { get; set; }
        public decimal HardStopLoss { get; set; }
        public bool HardStopLossApplied { get; set; }

        // Net economics (after fees and slippage)
        public decimal RiskRewardRatio { get; set; }
        public decimal ExpectedValueNet { get; set; }
        public decimal RiskRewardRatioNet { get; set; }
        public decimal AvgWinNet { get; set; }
        public decimal AvgLossNet { get; set; }
        public decimal TradeCostEstimate { get; set; }
        public decimal PUsed { get; set; }

        // Sizing before any later scaling
        public decimal BaseQty { get; set; }
        public decimal BaseNominal { get; set; }
        public decimal BaseMarginUse { get; set; }
        public decimal BaseTakeProfit1 { get; set; }
        public decimal BaseTakeProfit1Amount { get; set; }
        public decimal BaseTP1Pct { get; set; }
        public decimal BaseTradeCostEstimate { get; set; }
        public decimal FinalExecutionQty { get; set; }

        // Adaptive allocation
        public decimal AdaptiveAllocationPct { get; set; }
        public decimal AdaptiveAllocationCandidatePct { get; set; }
        public decimal AdaptiveAllocationCapPct { get; set; }
        public decimal AdaptivePreRiskQty { get; set; }
        public string AdaptiveAllocationTier { get; set; }
        public int AdaptiveCapitalScore { get; set; }

        // Gates, cooldown and execution
        public bool GateEvaluated { get; set; }
        public bool GatePass { get; set; }
        public string GateReason { get; set; }
        public string RuleId { get; set; }
        public TimeSpan? CoolDown { get; set; }
        public bool ExecutedOnBinance { get; set; }
        public string ExecutionSkippedReason { get; set; }
    }

    // Entry, stop and targets computed by TAdvisoryEngine.mComputeExecutionLevels
    public class TExecutionLevels
    {
        public decimal Entry { get; set; }
        public decimal StopLoss { get; set; }
        public decimal TakeProfit1 { get; set; }
        public decimal TakeProfit2 { get; set; }
        public decimal AtrFloor { get; set; }
        public decimal LastAtr { get; set; }
    }
}
