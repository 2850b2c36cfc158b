/*
 * Scores how likely a trade is to lose, turns high scores into nearer targets and smaller sizes,
 * and tunes its own trigger level from trade outcomes. mComputeLossLikelihood scores expected
 * value, cost and stop distance, z-normalises the score against recent scores and maps it through
 * a sigmoid. mComputeOverrides and ShouldCutSizeNow act on that likelihood. UpdateHealth takes
 * each finished trade and judges a sliding window of them. Depending on that judgement it raises
 * Threshold, eases it back or disables the engine. All state lives in one instance, in
 * unsynchronised queues and counters.
 */
using System;
using System.Collections.Generic;

namespace GallaVia
{
/// <summary>
/// Result of one likelihood computation. When the engine is disabled, IsValid is false, Reason is
/// "DISABLED" and the numbers are zero, so check IsValid before using them.
/// </summary>
public readonly struct TLossRiskResult
{
    // Raw, z-scored probability of being a losing trade
    public readonly decimal Raw;

    // Sigmoid-transformed (0.0–1.0)
    public readonly decimal LossLikelihood;

    // True if LossLikelihood ≥ threshold
    public readonly bool IsHighRisk;

    // Threshold used for this determination
    public readonly decimal ThresholdUsed;

    // Flag if calculation was successful
    public readonly bool IsValid;

    // Optional reason for failure
    public readonly string Reason;

    public TLossRiskResult(
        decimal raw,
        decimal lossLik,
        bool isHighRisk,
        decimal thresholdUsed,
        bool isValid,
        string reason)
    {
        this.Raw = raw;
        this.LossLikelihood = lossLik;
        this.IsHighRisk = isHighRisk;
        this.ThresholdUsed = thresholdUsed;
        this.IsValid = isValid;
        this.Reason = reason;
    }
}



/// <summary>
/// Adjustments from mComputeOverrides. The neutral value (original TP1, factors 1.0, zero trigger
/// and cut, cut disabled) means leave the position as it is.
/// </summary>
public readonly struct TRiskOverrides
{
    // Adjusted TP1 target price
    public readonly decimal NewTP1;

    // Multiplier to shrink TP1 distance (e.g. 0.25–1.0)
    public readonly decimal Tp1ShrinkFactor;

    // Points in adverse direction that trigger size cut
    public readonly decimal AdverseTriggerPoints;

    // Position size multiplier (0.0–1.0)
    public readonly decimal QtyMultiplier;

    // Percentage of position to cut if adverse move hit
    public readonly decimal CutQtyPct;

    // Flag to enable dynamic size cutting
    public readonly bool EnableSizeCut;

    /// <summary>
    /// Parameters run shrink, quantity multiplier, adverse trigger, cut percentage, which is not
    /// the field order, so positional calls must follow this signature.
    /// </summary>
    public TRiskOverrides(
        decimal newTp1,
        decimal shrink,
        decimal qtyMultiplier,
        decimal adverseTrigger,
        decimal cutPct,
        bool enableCut)
    {
        this.NewTP1 = newTp1;
        this.Tp1ShrinkFactor = shrink;
        this.QtyMultiplier = qtyMultiplier;
        this.AdverseTriggerPoints = adverseTrigger;
        this.CutQtyPct = cutPct;
        this.EnableSizeCut = enableCut;
    }
}

/// <summary>
/// Snapshot from UpdateHealth. WindowN counts the rows collected so far, and Metrics stays null
/// until the window first fills; after that WindowN equals HealthWindow.
/// </summary>
public readonly struct TLossRiskHealth
{
    public readonly int WindowN;
    public readonly bool Enabled;
    public readonly decimal Threshold;
    public readonly TLossRiskHealthMetrics? Metrics;

    public TLossRiskHealth(int windowN, bool enabled, decimal threshold, TLossRiskHealthMetrics? metrics)
    {
        this.WindowN = windowN;
        this.Enabled = enabled;
        this.Threshold = threshold;
        this.Metrics = metrics;
    }
}


/// <summary>
/// Precision is 0 when nothing in the window triggered, and Lift is 0 when the window holds no
/// losses.
/// </summary>
public readonly struct TLossRiskHealthMetrics
{
    public readonly decimal TriggerRate;    // fraction of rows triggered
    public readonly decimal BaseLossRate;   // fraction of rows that were losses in window
    public readonly decimal Precision;      // P(loss | triggered) in window
    public readonly decimal Lift;           // Precision / BaseLossRate
    public readonly string Action;          // optional explain string

    public TLossRiskHealthMetrics(decimal triggerRate, decimal baseLossRate, decimal precision, decimal lift, string action)
    {
        this.TriggerRate = triggerRate;
        this.BaseLossRate = baseLossRate;
        this.Precision = precision;
        this.Lift = lift;
        this.Action = action;
    }
}

public class TLossRiskEngine
{
    // ------------------- Knobs (start simple) -------------------

    public bool Enabled { get; private set; } = true;

    // "z-score probability threshold". 0.60 is gentle; 0.75 is stricter.
    public decimal BaseThreshold { get; } = 0.60m;
    /// <summary>
    /// The live level that LossLikelihood is compared against. It starts at BaseThreshold, and only
    /// UpdateHealth moves it: raising clamps it to 0.55–0.90, and reverting never takes it below
    /// BaseThreshold.
    /// </summary>
    public decimal Threshold { get; private set; } = 0.60m;

    // Rolling window length for mean/std (samples)
    public int WindowSize { get; }

    // -------- Health monitor knobs --------
    public int HealthWindow { get; set; }     // e.g. 60 trades
    public decimal MaxTriggerRate { get; set; } = 0.35m;
    public decimal MinLift { get; set; } = 1.20m;

    // Auto-remediation
    public bool AutoAdjustThreshold { get; set; } = true;
    public decimal RevertStep { get; set; } = 0.01m;   // 1.0 point
    /// <summary>
    /// Derived from MinQtyMultiplier, so 0.60 gives 0.40.
    /// </summary>
    public decimal MaxQtyCutPct => 1m - MinQtyMultiplier;
    public decimal RaiseStep { get; set; } = 0.02m;  // 2.0 points
    public int GoodWindowsToRevert { get; set; } = 2;

    // Bucket monotonicity validation (severity should rise with bucket)
    public int BandCount { get; set; } = 5;
    public decimal InversionTolerance { get; set; } = 0.03m; // 3% tolerance
    public int InversionMaxAllowed { get; set; } = 1;        // allow 1 small inversion

    // Caps (your earlier “small first”)
    public decimal MinTp1Shrink { get; set; } = 0.75m; // never shrink more than 25%
    public decimal MaxCutPct { get; set; } = 0.25m; // cut max 25% size
    public decimal MinQtyMultiplier { get; set; } = 0.60m; // never below 60%

    // ------------------- State for rolling normalization -------------------

    // Keep simple: ring buffer of last N raw values
    // Alternatively use EWMA mean/var to avoid ring buffer.
    private readonly Queue<double> _rawWindow;
    /// <summary>
    /// Running sum and sum of squares of the values in _rawWindow. They are updated on every
    /// enqueue and dequeue, so mean and variance cost O(1) per call.
    /// </summary>
    private double _sum;
    private double _sumSq;

    /// <summary>
    /// Window sizes are floored, so windowSize 10 becomes 30 and healthWindow 5 becomes 20. The
    /// base threshold is clamped to 0.50–0.85, so 0.95 becomes 0.85. HealthWindow can still be
    /// reassigned through its public setter, which bypasses the floor.
    /// </summary>
    public TLossRiskEngine(int windowSize = 200, int healthWindow = 60, decimal baseThreshold = 0.60m)
    {
        WindowSize = Math.Max(30, windowSize);
        HealthWindow = Math.Max(20, healthWindow);

        BaseThreshold = Clamp(baseThreshold, 0.50m, 0.85m);
        Threshold = BaseThreshold;

        _rawWindow = new Queue<double>(WindowSize + 1);

        _healthRows = new Queue<THealthRow>(HealthWindow + 5);
    }




    // ------------------- Core API -------------------

    /// <summary>
    /// Compute loss-likelihood probability in [0..1] using rolling z-score + sigmoid.
    /// </summary>
    /// <param name="evNet">Net expected value (signed).</param>
    /// <param name="tradeCost">Entry+exit cost for this trade (same units as evNet).</param>
    /// <param name="slAtr">SL distance in ATR units (>=0).</param>
    public TLossRiskResult mComputeLossLikelihood(decimal evNet, decimal tradeCost, decimal slAtr)
    {
        if (!Enabled)
            return new TLossRiskResult(0m, 0.0m, false, Threshold,false,"DISABLED");

        // Safety: avoid division-by-zero or negative drifts
        var sl = slAtr <= 0m ? 0.0001m : slAtr;

        // Weighted "TQuant"-like raw score (you can tune weights):
        // raw = -0.55*evNet + 0.30*cost + 0.15*(1/(slAtr+1))
        var invSl = 1m / (sl + 1m);
        // Example: evNet 1, tradeCost 0.2 and slAtr 1 give invSl 0.5 and raw = -0.55 + 0.06 +
        // 0.075 = -0.415. Higher expected value lowers the score, while higher cost and a tighter
        // stop raise it.
        decimal raw = (-0.55m * evNet) + (0.30m * tradeCost) + (0.15m * invSl);

        // Update rolling window with raw score
        ObserveRaw(raw);

        // Compute mean/std from window
        var (mean, std) = GetStats();
        // The current score is already in the window when stats are read, so it is normalised
        // against a set that includes itself. With fewer than 10 samples, z equals raw, so the
        // example above gives sigmoid(-0.415) ≈ 0.40, below the default 0.60. A flat window would
        // give std 0, hence the floor.
        if (std < 1e-9) std = 1e-9;

        // Z-score then sigmoid to convert to probability
        decimal z = (decimal)(((double)raw - mean) / std);
        decimal loss = Sigmoid(z);

        // Every call feeds the rolling window, so scoring the same candidate twice counts it twice
        // in the normalisation.
        bool isHighRisk = (loss >= Threshold);

        return new TLossRiskResult(raw, loss, isHighRisk, Threshold, true, null);
    }



    /// <summary>
    /// Produce position overrides based on loss likelihood.
    /// Intute: as likelihood rises, reduce TP1 distance (more conservative) and cut quantity.
    /// </summary>
    public TRiskOverrides mComputeOverrides(decimal entry, decimal tp1, TDirection dir, decimal lossLik, decimal confidence = 0m)
    {

        // Below Threshold nothing changes. At or above it, t rises linearly to 1 as lossLik
        // approaches 1.
        if (!Enabled || lossLik < Threshold)
        {
            // No modification
            return new TRiskOverrides(tp1, 1.0m, 1.0m, 0m, 0m, false);
        }

        // Gate: don't let the engine modify when confidence is high
        if (confidence >= 95m)
        {
            // confidence is compared on a 0–100 scale, and the default of 0 never passes this
            // gate.
            return new TRiskOverrides(tp1, 1.0m, 1.0m, 0m, 0m, false);
        }

        // Example with Threshold 0.60 and lossLik 0.80: t = 0.20 / 0.40 = 0.5, giving shrink
        // 0.875, qtyMult 0.80 and cutPct 0.125 with the default caps. Threshold stays at or below
        // 0.90 through UpdateHealth and the constructor, so the divisor is never zero.
        var t = Clamp01((lossLik - Threshold) / (1m - Threshold)); // 0..1 over the active range

        // Shrink factor (less travel)
        decimal shrink = Lerp(1.00m, MinTp1Shrink, t);

        // Qty multiplier (less risk)
        decimal qtyMult = Lerp(1.00m, MinQtyMultiplier, t);

        // Cut percentage on adverse move
        decimal cutPct = Lerp(0.00m, MaxCutPct, t);

        // TP1 distance in points (direction-dependent)
        decimal tp1Dist = (dir == TDirection.Long) ? (tp1 - entry) : (entry - tp1);
        tp1Dist = Math.Max(tp1Dist, 0m);

        // If TP1 is non-sensical, don’t modify
        if (tp1Dist <= 0m)
        {
            return new TRiskOverrides(tp1, 1.0m, 1.0m, 0m, 0m, false);
        }

        // Continuing the example, a long with entry 100 and TP1 110 has a distance of 10, so the
        // new TP1 is 100 + 10 × 0.875 = 108.75 and the adverse trigger is 8.75 points.
        decimal newTp1 = (dir == TDirection.Long)
            ? entry + (tp1Dist * shrink)
            : entry - (tp1Dist * shrink);

        decimal adverseTrigger = tp1Dist * shrink; // trigger at distance that matches new TP1 basis

        return new TRiskOverrides(
            newTp1,
            shrink,
            qtyMult,
            adverseTrigger,
            cutPct,
            true);
    }

    /// <summary>
    /// Call periodically (e.g., each M5 candle or each tick batch) to see if we cut size now.
    /// If it returns true, you cut 'CutQtyPct' of current open qty and mark engine as triggered.
    /// </summary>
    public static bool ShouldCutSizeNow(TDirection dir, decimal entry, decimal lastPrice, decimal adverseTriggerPoints)
    {
        // Stateless check. The zero trigger that every no-change case of mComputeOverrides returns
        // never signals a cut. For a long at entry 100 with trigger 8.75, a last price of 91.25 is
        // an adverse move of exactly 8.75 and returns true, because the comparison is inclusive.
        if (adverseTriggerPoints <= 0m) return false;

        decimal adverseMove =
            (dir == TDirection.Long) ? (entry - lastPrice) : (lastPrice - entry);

        return (adverseMove >= adverseTriggerPoints);
    }


    /// <summary>
    /// Call once per finished trade with the likelihood and trigger state recorded at entry. Rows
    /// enter a sliding window of HealthWindow trades, and the three counters are adjusted on both
    /// enqueue and dequeue, so rates need no rescan. Once the window is full, every call
    /// re-evaluates it, so consecutive calls judge overlapping windows that differ by one trade.
    /// </summary>
    public TLossRiskHealth UpdateHealth(decimal lossLikAtEntry, bool wasTriggered, bool wasLoss)
    {
        var row = new THealthRow
        {
            Triggered = wasTriggered,
            Loss = wasLoss,
            LossLik = Clamp01(lossLikAtEntry)
        };

        _healthRows.Enqueue(row);

        if (wasTriggered) _healthTriggers++;
        if (wasLoss) _healthLosses++;
        if (wasTriggered && wasLoss) _healthTriggeredLosses++;

        while (_healthRows.Count > HealthWindow)
        {
            var old = _healthRows.Dequeue();
            if (old.Triggered) _healthTriggers--;
            if (old.Loss) _healthLosses--;
            if (old.Triggered && old.Loss) _healthTriggeredLosses--;
        }

        // Until the window is full, no decision is made and Threshold is left alone.
        if (_healthRows.Count < HealthWindow)
        {
            return new TLossRiskHealth(_healthRows.Count, Enabled, Threshold, null);
        }

        // Example with HealthWindow 60, 24 triggers, 18 losses and 12 triggered losses: trigRate
        // 0.40, baseLoss 0.30, precision 0.50 and lift ≈ 1.67. Lift passes MinLift 1.20, but
        // trigRate exceeds 0.35, so the window is unhealthy.
        decimal trigRate = (decimal)_healthTriggers / HealthWindow;
        decimal baseLoss = (decimal)_healthLosses / HealthWindow;

        decimal precision = (_healthTriggers > 0)
            ? (decimal)_healthTriggeredLosses / _healthTriggers
            : 0m;

        decimal lift = (baseLoss > 0m) ? (precision / baseLoss) : 0m;

        // --- Bucket monotonicity check (small-first) ---
        var (inversions, bandLossRates) = ComputeMonotonicity(_healthRows, BandCount, InversionTolerance);
        bool isMonotonic = (inversions <= InversionMaxAllowed);
        bool isTriggerHealthy = (trigRate <= MaxTriggerRate);
        bool isPrecisionHealthy = (baseLoss <= 0m) || (lift >= MinLift); // if baseLoss==0, don't block

        bool healthy = isTriggerHealthy && isPrecisionHealthy && isMonotonic;

        string action = null;

        if (!healthy)
        {
            // Each unhealthy call raises Threshold by RaiseStep, so from 0.60 it takes 15
            // consecutive unhealthy calls to reach the 0.90 cap.
            _goodStreak = 0;

            action = $"UNHEALTHY: trig={trigRate:0.00}, lift={lift:0.00}, inv={inversions}";

            if (AutoAdjustThreshold)
            {
                Threshold = Clamp(Threshold + RaiseStep, 0.55m, 0.90m);
                action += $"; TH+({RaiseStep:0.00})->{Threshold:0.00}";
            }
            else
            {
                // Enabled has a private setter and this is its only assignment, so once disabled
                // the instance stays disabled. After that, mComputeLossLikelihood returns invalid
                // results and mComputeOverrides returns no change.
                Enabled = false;
                action += "; DISABLED";
            }
        }
        else
        {
            // The streak is not reset after a revert. Once it reaches GoodWindowsToRevert, every
            // further healthy call lowers Threshold by RevertStep until it reaches BaseThreshold;
            // for example, 0.66 needs six reverting calls to get back to 0.60.
            _goodStreak++;

            if (_goodStreak >= GoodWindowsToRevert)
            {
                if (Threshold > BaseThreshold)
                {
                    var before = Threshold;
                    Threshold = Math.Max(BaseThreshold, Threshold - RevertStep);
                    action = $"HEALTHY: revert TH {before:0.00}->{Threshold:0.00}";
                }
                else
                {
                    action = "HEALTHY: TH at base";
                }
            }
            else
            {
                action = $"HEALTHY: streak={_goodStreak}/{GoodWindowsToRevert}";
            }
        }

        var metrics = new TLossRiskHealthMetrics(
            trigRate,
            baseLoss,
            precision,
            lift,
            $"monoInv={inversions}, bandLoss={string.Join(",", bandLossRates)}; {action}");

        return new TLossRiskHealth(HealthWindow, Enabled, Threshold, metrics);

    }

// ------------------- Internals -------------------

    private void ObserveRaw(decimal raw)
    {
        // After each call the queue holds at most WindowSize values, with the oldest evicted first
        // and removed from both sums.
        double r = (double)raw;

        _rawWindow.Enqueue(r);
        _sum += r;
        _sumSq += r * r;

        while (_rawWindow.Count > WindowSize)
        {
            double old = _rawWindow.Dequeue();
            _sum -= old;
            _sumSq -= old * old;
        }
    }

    private (double mean, double std) GetStats()
    {
        int n = _rawWindow.Count;
        // The neutral (0, 1) makes z equal to the raw score itself.
        if (n < 10)
        {
            // Not enough samples yet; return neutral stats
            return (0.0, 1.0);
        }

        double mean = _sum / n;
        // Population variance from sum and sum^2 (approx)
        double var = (_sumSq / n) - (mean * mean);
        if (var < 0) var = 0;
        double std = Math.Sqrt(var);

        return (mean, std);
    }


// ------------------- Health governor -------------------

    private struct THealthRow
    {
        /// <summary>
        /// One finished trade as UpdateHealth sees it. LossLik is already clamped to 0–1, so it
        /// always maps to a band.
        /// </summary>
        public bool Triggered;
        public bool Loss;
        public decimal LossLik;
    }

    private readonly Queue<THealthRow> _healthRows;

    /// <summary>
    /// Counts of triggered rows, losing rows and rows that were both, over the rows currently in
    /// _healthRows.
    /// </summary>
    private int _healthTriggers;
    private int _healthLosses;
    private int _healthTriggeredLosses;

    // If things keep looking bad, we keep raising TH.
    // If things improve for a few consecutive windows, we revert down.


    private int _goodStreak;







    // --- Bucket monotonicity (small-first) ---
    private static (int inversions, decimal[] bandLossRates) ComputeMonotonicity(
        IEnumerable<THealthRow> rows,
        int bands,
        decimal tol)
    {
        // Band count is limited to 3–10. With 5 bands, a LossLik of 0.37 gives 1.85 and lands in
        // band 1, while exactly 1.0 gives 5 and is pulled back into band 4.
        bands = Math.Max(3, Math.Min(10, bands));

        var n = new int[bands];
        var loss = new int[bands];

        foreach (var r in rows)
        {
            int b = (int)Math.Floor((double)(r.LossLik * bands));
            if (b >= bands) b = bands - 1;
            if (b < 0) b = 0;

            n[b]++;
            if (r.Loss) loss[b]++;
        }

        // loss rates per band (safe when n==0)
        var rates = new decimal[bands];
        for (int i = 0; i < bands; i++)
            rates[i] = (n[i] > 0) ? ((decimal)loss[i] / n[i]) : 0m;

        // count inversions with tolerance
        int inv = 0;
        // Example with tol 0.03: rates 0.10, 0.30, 0.25 count one inversion at band 2, because
        // 0.25 + 0.03 = 0.28 is below 0.30. A band with no rows has rate 0, so it counts as an
        // inversion whenever the band before it has a loss rate above tol.
        for (int i = 1; i < bands; i++)
        {
            // if higher bucket does NOT exceed previous by more than -tol
            // meaning: rates[i] + tol < rates[i-1] => inversion
            if (rates[i] + tol < rates[i - 1])
                inv++;
        }

        return (inv, rates);
    }

    // ------------------- Math utils -------------------

    private static decimal Sigmoid(decimal x)
    {
        // clamp to avoid overflow in Exp
        x = Clamp(x, -10m, 10m);

        // decimal doesn't do Exp natively; convert to double only here
        double dx = (double)x;
        // With z clamped to ±10, the output stays between about 0.0000454 and 0.9999546.
        double sig = 1.0 / (1.0 + Math.Exp(-dx));
        return (decimal)sig;
    }

    private static decimal Clamp01(decimal x)
    {
        if (x < 0m) return 0m;
        if (x > 1m) return 1m;
        return x;
    }

    private static decimal Clamp(decimal x, decimal lo, decimal hi)
    {
        if (x < lo) return lo;
        if (x > hi) return hi;
        return x;
    }

    private static decimal Lerp(decimal a, decimal b, decimal t)
    {
        // With t in 0..1, the result runs from a to b; for example, Lerp(1.00, 0.75, 0.5) = 0.875.
        return a + (b - a) * t;
    }
}
}
