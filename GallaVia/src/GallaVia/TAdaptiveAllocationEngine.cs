/*
 * Scores a trade signal from 0 to 100 and turns that score into a capital allocation percentage.
 * The score starts at a neutral 50 and gains or loses fixed points for EVNet, RRNet, confidence,
 * loss likelihood, ML win probability and several risk flags. The score picks one of four tiers,
 * each a fixed multiple of the clamped base percentage. Hard caps from the same inputs then limit
 * the tier's value. Every adjustment appends a line to the result's Reasons, so the list reads as
 * an ordered audit of the decision.
 */
using System;
using System.Collections.Generic;

namespace GallaVia
{
    /// <summary>
    /// Scores trade capital quality and suggests allocation size.
    /// Does not change order side, stop distance, TP, hold duration, or exit logic.
    /// </summary>
    public static class TAdaptiveAllocationEngine
    {
        /// <summary>
        /// Upper bound, in percent, on every tier value, the cap and the final figure; a base of 60
        /// gives an exceptional tier of 120, which is cut to 100.
        /// </summary>
        private static readonly decimal ABSOLUTE_MAX_ALLOCATION = 100.00m;
        /// <summary>
        /// Lower bound on the base, the cap and the final figure, so no path can return a zero or
        /// negative allocation.
        /// </summary>
        private static readonly decimal MIN_ALLOCATION = 0.01m;

        /// <summary>
        /// Scoring must finish before tier selection, and tier selection before the caps, because
        /// the candidate comes from the clamped score and the final value is the smaller of the
        /// candidate and the tightest cap.
        /// </summary>
        public static TAdaptiveAllocationResult Evaluate(
            bool enabled,
            decimal baseAllocationPct,
            decimal confidence,
            decimal evNet,
            decimal rrNet,
            decimal lossLikelihood,
            decimal lossLikelihoodThreshold,
            decimal mlWin,
            bool vwapShock,
            bool isReEntry,
            bool postWinExhaustion,
            bool liquidationSafe,
            bool liquidationWideWarning)
        {
            // Clamps the caller's base into 0.01–100; for example, -5 becomes 0.01 and 150 becomes
            // 100.
            decimal safeBase = Math.Max(MIN_ALLOCATION, Math.Min(100, baseAllocationPct));

            // These defaults are the full answer when the engine is disabled: every percentage
            // equals the clamped base, with tier Base and multiplier 1.00.
            TAdaptiveAllocationResult result = new TAdaptiveAllocationResult
            {
                Enabled = enabled,
                CapitalScore = 50,
                Tier = TAdaptiveAllocationTier.Base,
                BaseAllocationPct = safeBase,
                CandidateAllocationPct = safeBase,
                MaxAllowedAllocationPct = safeBase,
                FinalAllocationPct = safeBase,
                AllocationMultiplier = 1.00m
            };

            if (!enabled)
            {
                result.Reasons.Add("Adaptive allocation disabled -> " + string.Format("{0:F2}%.", safeBase));
                return result;
            }

            // Fifty is the neutral start; with no bonuses or penalties it lands in the Base tier,
            // which spans 45 to 69.
            int score = 50;

            // ── EVNet scoring ──
            if (evNet >= 2.00m)
            {
                score += 20;
                result.Reasons.Add("+20 EVNet >= 2.00");
            }
            else if (evNet >= 1.00m)
            {
                score += 15;
                result.Reasons.Add("+15 EVNet >= 1.00");
            }
            else if (evNet >= 0.50m)
            {
                score += 10;
                result.Reasons.Add("+10 EVNet >= 0.50");
            }
            else if (evNet >= 0.25m)
            {
                score += 5;
                result.Reasons.Add("+5 EVNet >= 0.25");
            }
            else if (evNet < 0.10m)
            {
                // Only an EVNet below 0.10 is penalised; values from 0.10 up to 0.25 leave the
                // score unchanged.
                score -= 10;
                result.Reasons.Add("-10 EVNet < 0.10");
            }

            // ── RRNet scoring ──
            if (rrNet >= 0.95m)
            {
                score += 10;
                result.Reasons.Add("+10 RRNet >= 0.95");
            }
            else if (rrNet >= 0.80m)
            {
                score += 7;
                result.Reasons.Add("+7 RRNet >= 0.80");
            }
            else if (rrNet >= 0.70m)
            {
                score += 2;
                result.Reasons.Add("+2 RRNet >= 0.70");
            }
            else
            {
                // Any RRNet below 0.70, including negative values, loses 10 here and is also
                // capped at base further down.
                score -= 10;
                result.Reasons.Add("-10 RRNet < 0.70");
            }

            // ── Confidence scoring ──
            if (confidence >= 90)
            {
                // Confidence is compared on a 0–100 scale, and values below 85 neither add nor
                // subtract.
                score += 5;
                result.Reasons.Add("+5 Confidence >= 90");
            }
            else if (confidence >= 85)
            {
                score += 3;
                result.Reasons.Add("+3 Confidence >= 85");
            }

            // ── Loss Likelihood scoring ──
            if (lossLikelihood < 0.30m)
            {
                // Because this is an else-if chain, a loss likelihood below 0.45 takes its bonus
                // even when a configured threshold below 0.45 is crossed; the hard cap further
                // down still limits such a trade to base.
                score += 15;
                result.Reasons.Add("+15 LL < 0.30");
            }
            else if (lossLikelihood < 0.45m)
            {
                score += 8;
                result.Reasons.Add("+8 LL < 0.45");
            }
            else if (lossLikelihoodThreshold > 0m && lossLikelihood >= lossLikelihoodThreshold)
            {
                // A threshold of zero or less turns off both this penalty and the matching hard
                // cap.
                score -= 20;
                result.Reasons.Add("-20 LL >= threshold");
            }

            // ── ML win scoring ──
            if (mlWin >= 0.85m && mlWin <= 0.97m)
            {
                // The bonus window is closed at both ends, so 0.97 qualifies and 0.971 does not; a
                // zero mlWin takes neither the bonus nor the penalty.
                score += 5;
                result.Reasons.Add("+5 MLWin 0.85-0.97");
            }
            else if (mlWin > 0m && mlWin < 0.65m)
            {
                score -= 5;
                result.Reasons.Add("-5 MLWin < 0.65");
            }

            if (mlWin > 0.97m)
            {
                // Only a note is added here; the score is not changed.
                result.Reasons.Add("MLWin > 0.97 -> no capital boost.");
            }

            // ── Penalties ──
            if (vwapShock)
            {
                // The five penalty flags stack, so all of them together cost 35 points.
                score -= 5;
                result.Reasons.Add("-5 VWAP shock");
            }
            if (isReEntry)
            {
                score -= 5;
                result.Reasons.Add("-5 Re-entry");
            }

            if (postWinExhaustion)
            {
                score -= 10;
                result.Reasons.Add("-10 Post-win exhaustion");
            }

            if (!liquidationSafe)
            {
                score -= 10;
                result.Reasons.Add("-10 Liquidation safety not confirmed");
            }

            if (liquidationWideWarning)
            {
                score -= 5;
                result.Reasons.Add("-5 Wide liquidation warning");
            }

            // Ensure score is bounded 0-100
            score = Math.Max(0, Math.Min(100, score));
            // The clamp above means a raw score of -15 is stored as 0 and 110 as 100, and tier
            // selection uses the clamped value.
            result.CapitalScore = score;

            // The tiers are 2/3, 1, 4/3 and 2 times the base; a base of 15 gives 10, 15, 20 and
            // 30.
            decimal defensive = safeBase * 0.6666666666666666666666666667m;
            decimal @base = safeBase;
            decimal strong = safeBase * 1.3333333333333333333333333333m;
            decimal exceptional = safeBase * 2.00m;

            // Apply absolute cap on all tier values
            defensive = Math.Min(defensive, ABSOLUTE_MAX_ALLOCATION);
            @base = Math.Min(@base, ABSOLUTE_MAX_ALLOCATION);
            strong = Math.Min(strong, ABSOLUTE_MAX_ALLOCATION);
            exceptional = Math.Min(exceptional, ABSOLUTE_MAX_ALLOCATION);

            // Worked case with a base of 10: EVNet 1.2 (+15), RRNet 0.85 (+7), confidence 88 (+3),
            // LL 0.35 (+8) and mlWin 0.9 (+5) give 88, so the candidate is the Exceptional 20.
            if (score >= 85)
            {
                result.CandidateAllocationPct = exceptional;
                result.Tier = TAdaptiveAllocationTier.Exceptional;
            }
            else if (score >= 70)
            {
                result.CandidateAllocationPct = strong;
                result.Tier = TAdaptiveAllocationTier.Strong;
            }
            else if (score >= 45)
            {
                result.CandidateAllocationPct = @base;
                result.Tier = TAdaptiveAllocationTier.Base;
            }
            else
            {
                result.CandidateAllocationPct = defensive;
                result.Tier = TAdaptiveAllocationTier.Defensive;
            }

            // The cap starts at the exceptional value, so when no hard cap fires, the candidate
            // passes through unchanged.
            decimal cap = exceptional;

            // ── Hard caps ──
            if (lossLikelihoodThreshold > 0m && lossLikelihood >= lossLikelihoodThreshold)
            {
                // Most hard-cap conditions also cost score points above, but the cap holds the
                // trade at base even when the other inputs push the score to Exceptional.
                cap = Math.Min(cap, @base); // 1.00x
                result.Reasons.Add(string.Format("CAP {0:F2}%: ", @base) + "High loss likelihood");
            }

            if (evNet < 0.20m)
            {
                cap = Math.Min(cap, @base); // 1.00x
                result.Reasons.Add(string.Format("CAP {0:F2}%: ", @base) + "EVNet < 0.20");
            }

            if (rrNet < 0.70m)
            {
                cap = Math.Min(cap, @base); // 1.00x
                result.Reasons.Add(string.Format("CAP {0:F2}%: ", @base) + "RRNet < 0.70");
            }

            if (postWinExhaustion)
            {
                cap = Math.Min(cap, @base); // 1.00x
                result.Reasons.Add(string.Format("CAP {0:F2}%: ", @base) + "Post-win exhaustion");
            }

            if (!liquidationSafe)
            {
                cap = Math.Min(cap, @base); // 1.00x
                result.Reasons.Add(string.Format("CAP {0:F2}%: ", @base) + "Liquidation safety");
            }

            if (liquidationWideWarning)
            {
                // In the worked case, a wide warning drops the score to 83 (Strong, 13.33) and
                // caps at 13.33, so Final is 13.33.
                cap = Math.Min(cap, strong);
                result.Reasons.Add(string.Format("CAP {0:F2}%: ", strong) + "Wide liquidation warning");
            }

            // Very weak EVNet + weak RRNet → force Defensive
            if (evNet < 0.10m && rrNet < 0.60m)
            {
                // This is the tightest cap. Because each cap uses Math.Min, it wins over any
                // looser cap applied earlier.
                cap = Math.Min(cap, defensive);
                result.Reasons.Add(string.Format("CAP {0:F2}%: ", defensive) + "Weak EVNet + RRNet");
            }

            // Final absolute bounds
            result.MaxAllowedAllocationPct = Math.Max(MIN_ALLOCATION, Math.Min(ABSOLUTE_MAX_ALLOCATION, cap));

            // Final is the smaller of the tier's candidate and the tightest cap; a Strong
            // candidate of 13.33 under a base cap of 10 becomes 10.
            result.FinalAllocationPct = Math.Min(
                result.CandidateAllocationPct,
                result.MaxAllowedAllocationPct
            );

            result.FinalAllocationPct = Math.Max(MIN_ALLOCATION, Math.Min(ABSOLUTE_MAX_ALLOCATION, result.FinalAllocationPct));

            // Expresses Final as a multiple of the clamped base; for example, Final 20 on a base
            // of 10 gives 2.00.
            result.AllocationMultiplier = safeBase > 0 ? (result.FinalAllocationPct / safeBase) : 1.0m;

            // Always the last entry in Reasons, after every scoring and cap line.
            result.Reasons.Add("FINAL ALLOCATION: " + string.Format("{0:F2}% ", result.FinalAllocationPct) +
                               string.Format("({0:F2}x base ", result.AllocationMultiplier) +
                               string.Format("{0:F2}%).", safeBase));

            return result;
        }
    }

    /// <summary>
    /// Carries the engine's output: the score, the tier, the percentage at each stage (base,
    /// candidate, cap, final) and the ordered reasons.
    /// </summary>
    public class TAdaptiveAllocationResult
    {
        public bool Enabled
        {
            get;
            set;
        }

        public int CapitalScore
        {
            get;
            set;
        }

        public TAdaptiveAllocationTier Tier
        {
            get;
            set;
        }

        public decimal BaseAllocationPct
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the tier's value before any hard cap is applied.
        /// </summary>
        public decimal CandidateAllocationPct
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the tightest cap after clamping to 0.01–100.
        /// </summary>
        public decimal MaxAllowedAllocationPct
        {
            get;
            set;
        }

        public decimal FinalAllocationPct
        {
            get;
            set;
        }

        public decimal AllocationMultiplier
        {
            get;
            set;
        }

        /// <summary>
        /// Starts as an empty list, so Evaluate can append without a null check.
        /// </summary>
        public List<string> Reasons
        {
            get;
            set;
        } = new List<string>();

        /// <summary>
        /// Gives a one-line view of every numeric stage; percentages are shown to two decimals.
        /// </summary>
        public string Summary
        {
            get
            {
                return string.Format("Enabled={0} | ", Enabled) +
                       string.Format("Score={0} | ", CapitalScore) +
                       string.Format("Tier={0} | ", Tier) +
                       string.Format("Base={0:F2}% | ", BaseAllocationPct) +
                       string.Format("Candidate={0:F2}% | ", CandidateAllocationPct) +
                       string.Format("Cap={0:F2}% | ", MaxAllowedAllocationPct) +
                       string.Format("Final={0:F2}% | ", FinalAllocationPct) +
                       string.Format("Multiplier={0:F2}x", AllocationMultiplier);
            }
        }
    }
}
