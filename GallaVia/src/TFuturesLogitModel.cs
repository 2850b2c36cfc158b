/*
 * Defines the input and output rows of an ML.NET binary classifier and fills input rows from
 * recorded advisory signals. TFuturesLabeling turns a closed signal into a true/false outcome. The
 * feature builder reuses the scoring row and adds that label for training, so training and scoring
 * rows always share the same feature code. TFuturesBalancePlanner counts wins and losses in a
 * labelled set and picks a target majority-to-minority ratio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.Data;
using BridaVio.Advisory;


/// <summary>
/// ML.NET reads the properties as columns. The ColumnName attribute makes the boolean outcome the
/// "Label" column, and the two strings are the only non-numeric features.
/// </summary>
public sealed class TFuturesLogitInput
{
    [ColumnName("Label")]
    public bool Label { get; set; }

    public string Direction { get; set; }      // LONG/SHORT
    public string Timeframe { get; set; }      // 15m, 1h, 4h...

    // Core signal + market context
    public float RawScore { get; set; }     // signal.RawScore or Confidence
    public float Rsi { get; set; }
    public float Atr { get; set; }

    // Engine-derived economics + risk
    public float EV { get; set; }           // ExpectedValue
    public float RR { get; set; }           // RiskRewardRatio
    public float EVNet { get; set; }        // ExpectedValueNet
    public float RRNet { get; set; }        // RiskRewardRatioNet
    public float TradeCost { get; set; }    // TradeCostEstimate

    // Target geometry (very informative for scalping)
    public float TP1Perc { get; set; }      // percent distance TP1 (may be 0 for older rows)
    public float SlAtr { get; set; }        // (abs(entry-sl)/atr)
    public float Tp1Atr { get; set; }       // (abs(entry-tp1)/atr)

    // Time-of-day behavior
    public float Hour { get; set; }         // hour 0-23
    public float DayOfWeek { get; set; }    // 0-6
}

/// <summary>
/// The column names match what an ML.NET binary classifier writes: PredictedLabel, Probability and
/// Score.
/// </summary>
public sealed class TFuturesLogitOutput
{
    [ColumnName("PredictedLabel")]
    public bool PredictedLabel { get; set; }

    // Logistic regression probability for class=true
    public float Probability { get; set; }

    // (optional) keep raw score if you want it
    public float Score { get; set; }
}



/// <summary>
/// LABEL DEFINITION
/// This must NEVER change once bot is running
/// true = trade moved in predicted direction
/// false = trade moved against / timeout fail
/// </summary>
public static class TFuturesLabeling
{
    /// <summary>
    /// Returns null for a null signal, an open signal, a missing or non-positive entry or close, or
    /// a direction other than long or short. A close equal to entry counts as false for both
    /// directions. For example, long with entry 100 and close 101 gives true.
    /// </summary>
    public static bool? GetDirectionalLabel(BridaVio.Advisory.TAdvisorySignal s)
    {
        if (s == null)
            return null;

        if (!s.ClosedAt.HasValue)
            return null;

        var entry = SafeF(s.Entry);
        var close = SafeF(s.ClosePrice);

        if (entry <= 0 || close <= 0)
            return null;

        if (s.Direction.ToLower() == "long")
            return close > entry;

        if (s.Direction.ToLower() == "short")
            return close < entry;

        return null;
    }

    private static float SafeF(decimal? v) => v.HasValue ? (float)v.Value : 0f;
}


/// <summary>
/// Feature builder
/// </summary>
public static class TFuturesLogitFeatureBuilder
{
    /// <summary>
    /// Signals that cannot be labelled are dropped by returning null. Otherwise the scoring row is
    /// reused so the features cannot drift between training and scoring.
    /// </summary>
    public static TFuturesLogitInput FromSignalForTraining(
        BridaVio.Advisory.TAdvisorySignal s)
    {
        var labelOpt = TFuturesLabeling.GetDirectionalLabel(s);
        if (labelOpt == null)
            return null;

        var row = FromSignalForScoring(s);
        row.Label = labelOpt.Value;
        return row;
    }

    /// <summary>
    /// Label is left false here; only FromSignalForTraining sets it. s.Advisory must be non-null
    /// because ATR and RSI are read from it.
    /// </summary>
    public static TFuturesLogitInput FromSignalForScoring(
        BridaVio.Advisory.TAdvisorySignal s)
    {
        if (s == null) return null;

        // --- base safe helpers
        float atr = SafeF(s.Advisory.Atr);
        float entry = SafeF(s.Entry);
        float sl = SafeF(s.StopLoss);
        float tp1 = SafeF(s.TakeProfit1);

        // geometry: SL distance in ATR units, TP1 distance in ATR units
        float slAtr = (atr > 0 && entry > 0 && sl > 0) ? MathF.Abs(entry - sl) / atr : 0f;
        // Distances are given in ATR units and fall back to 0 when ATR, entry or the level is
        // missing. For example, entry 100, SL 98, TP1 103 and ATR 2 give SlAtr 1 and Tp1Atr 1.5.
        float tp1Atr = (atr > 0 && entry > 0 && tp1 > 0) ? MathF.Abs(tp1 - entry) / atr : 0f;




        // The hour and weekday are taken from CreatedAt as stored, with no time-zone conversion.
        var createdUtc = s.CreatedAt;
        int hour = createdUtc.Hour;
        int dow = (int)createdUtc.DayOfWeek; // 0=Sun .. 6=Sat



        return new TFuturesLogitInput
        {
            Label = false,

            Direction = s.Direction,
            Timeframe = s.Timeframe ?? "",

            RawScore = SafeF((decimal)s.RawScore),

            Rsi = SafeF(s.Advisory.Rsi),
            Atr = atr,

            EV = SafeF(s.ExpectedValue),
            RR = SafeF(s.RiskRewardRatio),

            EVNet = SafeF(s.ExpectedValueNet),
            RRNet = SafeF(s.RiskRewardRatioNet),

            TradeCost = SafeF(s.TradeCostEstimate),

            TP1Perc = SafeF(s.TP1Perc),

            SlAtr = slAtr,
            Tp1Atr = tp1Atr,

            Hour = hour,
            DayOfWeek = dow
        };
    }

    private static float SafeF(decimal? v) => v.HasValue ? (float)v.Value : 0f;
    private static float SafeF(double? v) => v.HasValue ? (float)v.Value : 0f;
    /// <summary>
    /// NaN and infinities become 0 so that every feature column holds a finite number.
    /// </summary>
    private static float SafeF(float v) => !float.IsInfinity(v) && !float.IsNaN(v) ? v : 0f;
}



/// <summary>
///  Class balance statistics of a training set.
/// </summary>
public sealed class TBalancePlan
{
    public int Total { get; set; }
    public int Wins { get; set; }   // Label=true
    public int Losses { get; set; } // Label=false

    /// <summary>
    /// An empty plan reports 0 instead of dividing by zero.
    /// </summary>
    public float WinRate => Total <= 0 ? 0f : (float)Wins / Total;
    public float LossRate => Total <= 0 ? 0f : (float)Losses / Total;

    // How much we want majority count to be relative to minority count
    public float TargetMajToMinRatio { get; set; } = 1.0f;
}

public static class TFuturesBalancePlanner
{
    /// <summary>
    /// Counts rows only; it selects and removes none. rows must not be null.
    /// </summary>
    public static TBalancePlan CreatePlan(IReadOnlyList<TFuturesLogitInput> rows)
    {
        int wins = rows.Count(r => r.Label);
        int losses = rows.Count - wins;

        int total = rows.Count;
        float winRate = total > 0 ? (float)wins / total : 0f;

        // Dynamic ratio based on imbalance severity
        float ratio;
        // Severity is measured against either class. For example, 85 wins in 100 give 0.85 and
        // ratio 1.0, 75 give 1.5, and 50 give 2.0. An empty list has win rate 0 and so falls in
        // the severe band.
        if (winRate >= 0.80f || winRate <= 0.20f) ratio = 1.00f;  // severe
        else if (winRate >= 0.70f || winRate <= 0.30f) ratio = 1.50f;  // moderate
        else ratio = 2.00f;

        return new TBalancePlan
        {
            Total = total,
            Wins = wins,
            Losses = losses,
            TargetMajToMinRatio = ratio
        };
    }
}

/// <summary>
/// Holds a training list and a test list; the type does no splitting itself.
/// </summary>
public sealed class StratifiedSplit<T>
{
    public List<T> Train { get; set; }
    public List<T> Test { get; set; }
}
