/*
 * Holds the data passed around by the time-window execution check: a decision record for the
 * current time bucket, the tunable settings with their defaults, and a small record of statistics
 * about what followed a streak. None of these types computes anything except the two flags that
 * are derived from the decision type.
 */
namespace GallaVia
{
    public class TExecutionWindowDecision
    {
        public TExecutionWindowEngine.TExecutionDecisionType DecisionType { get; set; }
        

        /// <summary>
        /// AllowExecution and IsSoftPenalty have no setters and are read from DecisionType, so
        /// DecisionType is the only way to change them. Every type except Block allows execution,
        /// including SoftPenalty.
        /// </summary>
        public bool AllowExecution => DecisionType != TExecutionWindowEngine.TExecutionDecisionType.Block;

        public bool IsSoftPenalty => DecisionType == TExecutionWindowEngine.TExecutionDecisionType.SoftPenalty;

        public string Reason { get; set; }

        public int BucketIndex { get; set; }

        /// <summary>
        /// The total and recent sample sizes, wins and rates are stored as given; nothing here
        /// keeps them consistent with each other.
        /// </summary>
        public int SampleSize { get; set; }
        public int RecentSampleSize { get; set; }
        public int Wins { get; set; }

        public decimal WinRate { get; set; }
        public decimal WilsonWinRate { get; set; }
        public decimal AvgNetPnl { get; set; }
        public decimal RecentAvgNetPnl { get; set; }

        /// <summary>
        /// The adjusted averages are separate values from the raw ones, so a consumer must pick
        /// which pair it reads.
        /// </summary>
        public decimal AdjustedAvgNetPnl { get; set; }
        public decimal AdjustedRecentAvgNetPnl { get; set; }

        // Score final sugerido para el bucket actual
        // Escala semántica ya definida en tu engine
        public int Score { get; set; }

        // Si true, no operar más durante el resto del día
        public bool PauseForDay { get; set; }

        // Racha de wins consecutivos mirando hacia atrás en ese bucket de hoy
        public int ConsecutiveWinsToday { get; set; }

        // Multiplicador sugerido para qty (1.00 = normal, 0.75 = reducido)
        public decimal QtyMultiplier { get; set; } = 1.00m;
    }

    /// <summary>
    /// The settings are plain properties with no range checks, so a zero or negative value, for
    /// example a BucketHours of 0, is kept exactly as set.
    /// </summary>
    public sealed class TExecutionWindowConfig
    {
        // Tamaño del bucket -> 1h, 2h, 4h, etc.
        public int BucketHours { get; set; } = 4;

        // Mínimo de trades para NO usar penalty suave agresiva por bajo sample
        public int MinBucketSample { get; set; } = 12;

        // Máximo de trades históricos del bucket a cargar
        public int MaxBucketTrades { get; set; } = 40;

        // Lookback reciente del mismo bucket para factor sorpresa
        public int RecentBucketLookback { get; set; } = 6;

        // Pausa del día si en el bucket actual ya hubo X wins consecutivos
        public int PauseAfterConsecutiveWins { get; set; } = 3;

        // Si true, bloquea el resto del día cuando se dispara la racha
        public bool PauseForRestOfDay { get; set; } = true;

        // Si true, el contador de racha se comparte entre todos los buckets (resetea a medianoche).
        // Si false, el contador es por bucket (comportamiento anterior).
        public bool UseGlobalDailyPause { get; set; } = true;

        // Cuántos trades "más recientes" cargar como history fuente antes de filtrar por bucket.
        // Con 100 trades + fetch legacy de 1000 no hay cobertura suficiente si hay volumen alto.
        public int HistoryLookbackTrades { get; set; } = 150;

        // Días hacia atrás a cubrir al cargar el history.
        public int HistoryLookbackDays { get; set; } = 21;

        // Si true, la pausa de racha de wins corta aunque el bucket tenga sample pequeño.
        // Si false, un bucket pequeño nunca genera PauseForDay.
        public bool DailyPauseOverridesSmallSample { get; set; } = true;
    }
    /// <summary>
    /// These are plain counters and averages; nothing here requires NextWins plus NextLosses to
    /// equal Sample, or NextWinRate to match them.
    /// </summary>
    public sealed class TStreakStats
    {
        public int Sample { get; set; }
        public int NextWins { get; set; }
        public int NextLosses { get; set; }
        public decimal NextWinRate { get; set; }
        public decimal AvgNextPnl { get; set; }
    }
}
