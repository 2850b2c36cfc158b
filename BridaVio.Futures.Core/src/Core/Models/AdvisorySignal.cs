/*
 * Plain mutable record of one trading signal with no behaviour of its own. It carries the signal's
 * identity and timing, its direction and entry, and the gate decision with its reason. It also
 * holds expected-value and reward-to-risk figures, target and stop levels, sizing and margin,
 * whether and how it was executed, and its final status, outcome and profit or loss.
 */
using System;
using BridaVio.Futures.Core.Enums;

namespace BridaVio.Futures.Core.Models
{
    public class AdvisorySignal
    {
        public Guid Id { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public string Symbol { get; set; }
        public string Timeframe { get; set; }
        public FuturesSide Direction { get; set; }
        public decimal Entry { get; set; }
        public int Confidence { get; set; }
        public int RawScore { get; set; }
        public double PredictWin { get; set; }
        public GateResult Gate { get; set; }
        public string GateReason { get; set; }
        public double ExpectedValue { get; set; }
        public double ExpectedValueNet { get; set; }
        public double RiskRewardRatio { get; set; }
        public double RiskRewardRatioNet { get; set; }
        public decimal TakeProfit1 { get; set; }
        public decimal TakeProfit2 { get; set; }
        public decimal StrategyStopLoss { get; set; }
        public decimal SoftStopLoss { get; set; }
        public decimal HardStopLoss { get; set; }
        public decimal Liquidation { get; set; }
        public decimal BaseQty { get; set; }
        public decimal FinalExecutionQty { get; set; }
        public decimal MarginUsed { get; set; }
        public decimal Nominal { get; set; }
        public string AdaptiveAllocationTier { get; set; }
        public double AdaptiveAllocationPct { get; set; }
        public bool ExecutedOnBinance { get; set; }
        /// <summary>
        /// The nullable strings and the nullable close fields below are the members a caller may
        /// leave unset; every non-nullable member always holds a value, even if only the type's
        /// default.
        /// </summary>
        public string? ExecutionSkippedReason { get; set; }
        public string? OrderId { get; set; }
        public int ScaleInCount { get; set; }
        public SignalStatus Status { get; set; }
        public SignalOutcome Outcome { get; set; }
        public DateTime? ClosedAtUtc { get; set; }
        public decimal? ClosePrice { get; set; }
        public string? HitLevel { get; set; }
        public decimal Pnl { get; set; }
        public string? Version { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until a caller assigns an array.
        /// </summary>
        public string[] Rationale { get; set; }
        public string? Json { get; set; }
    }
}
