/*
 * Maps the current win and loss streaks, plus a few risk flags, to a trading adjustment: a minimum
 * score, a size multiplier, an optional cooldown and a block flag. The rules are applied in
 * sequence to one fresh result object, and each rule that fires appends a sentence to Reason. A
 * final step blocks the trade when the engine's score falls short of the required minimum.
 */
using System;

namespace GallaVia
{
    public sealed class TStreakGuardrail
    {
        public bool BlockTrade { get; set; } = false;
        public TimeSpan? Cooldown { get; set; } = null;

        public decimal SizeMultiplier { get; set; } = 1.00m; // 1.0 = no cambia
        public int MinScoreOverride { get; set; } = 0;       // 0 = no cambia Engine.mMinScore

        public string Reason { get; set; } = "";

        // =========================================================================
        // Inputs: winStreak/lossStreak actuales y señales de riesgo
        // decisionScore = el score del engine (0-100)
        // =========================================================================
        public static TStreakGuardrail mComputeStreakGuardrail(
            int decisionScore,
            int winStreak,
            int lossStreak,
            bool postWinExhaustion,
            bool highVol,
            bool vwapShock)
        {
            // Starts neutral: no block, no cooldown, multiplier 1.00 and override 0, so with no
            // streak the result allows the trade unchanged.
            TStreakGuardrail g = new TStreakGuardrail();

            // ---------------------------
            // 1) WIN STREAK (enfriamiento / reducir agresividad)
            // ---------------------------
            if (winStreak >= 3 && postWinExhaustion)
            {
                // The win-streak rule and a loss-streak rule can both fire; for example, winStreak
                // 3 with lossStreak 2 keeps the higher minimum of 85, and the size becomes 0.80 ×
                // 0.85 = 0.68.
                g.MinScoreOverride = Math.Max(g.MinScoreOverride, 85);
                g.SizeMultiplier *= 0.80m;                              // baja tamaño
                g.Reason += $"WinStreak={winStreak} + postWinExhaustion: tighten/size-down. ";
            }

            // ---------------------------
            // 2) LOSS STREAK (anti-tilt / recuperación disciplinada)
            // ---------------------------

            // --- LossStreak = 2: todavía buscamos solo "mejores" setups, pero no es congelamiento ---
            if (lossStreak == 2)
            {
                g.MinScoreOverride = Math.Max(g.MinScoreOverride, 82);
                g.SizeMultiplier *= 0.85m;
                g.Reason += "LossStreak=2: mild tighten + size down. ";
            }

            // --- LossStreak = 3: defensive mejorado ---
            if (lossStreak == 3)
            {
                g.MinScoreOverride = Math.Max(g.MinScoreOverride, 85);
                g.SizeMultiplier *= 0.60m;
                g.Reason += "LossStreak=3: strong tighten + aggressive size cut. ";
            }

            // --- LossStreak >= 4: circuito no solo por score sino por "riesgo combinado" ---
            if (lossStreak >= 4)
            {
                // Either flag is enough to treat the risk as stacked.
                bool stackedRisk = highVol || vwapShock;

                if (stackedRisk)
                {
                    // No matamos sesión; pausa media (y el engine ya resguarda 90m si lo mandas así)
                    g.BlockTrade = true;
                    // This branch blocks the trade and sets the cooldown without raising
                    // MinScoreOverride, so the score check below can only add to Reason, and the
                    // 90-minute cooldown stays in place.
                    g.Cooldown = TimeSpan.FromMinutes(90);
                    g.Reason += "LossStreak>=4 with stacked risk (highVol/vwapShock): circuit breaker 90m. ";
                }
                else
                {
                    // Stand-by selectivo: solo setups elite
                    g.MinScoreOverride = Math.Max(g.MinScoreOverride, 90);
                    // Otherwise trading continues at 0.40 size, and only scores of at least 90 get
                    // through the check below.
                    g.SizeMultiplier *= 0.40m;
                    g.Reason += "LossStreak>=4 but no stacked risk: elite-only + tiny size. ";
                }
            }

            // =========================================================================
            // Aplicación de MinScoreOverride ? BLOQUEO REAL
            // Si el score no alcanza el umbral exigido por streaks, cancelamos y ponemos cooldown
            // =========================================================================
            if (g.MinScoreOverride > 0 && decisionScore < g.MinScoreOverride)
            {
                // The size multiplier has already been reduced and is still returned even when the
                // trade is blocked.
                g.BlockTrade = true;

                // si aún no tenemos cooldown por otra causa, lo aplicamos por streak
                if (g.Cooldown == null)
                {
                    // Example: lossStreak 3 and score 80 against a minimum of 85 gives a block
                    // with 60 minutes. A block caused only by the win-streak rule leaves Cooldown
                    // null, because none of these loss cases match.
                    if (lossStreak == 2) g.Cooldown = TimeSpan.FromMinutes(30);
                    else if (lossStreak == 3) g.Cooldown = TimeSpan.FromMinutes(60);
                    else if (lossStreak >= 4) g.Cooldown = TimeSpan.FromMinutes(90);
                }

                g.Reason += $"Score {decisionScore} < MinScoreOverride {g.MinScoreOverride}: block. ";
            }

            return g;
        }
    }
}
