/// <summary>
/// Holds the counts from a repair pass. Changed is true only when Repaired or OrphansRemoved is
/// above zero, so the other counts never set it.
/// </summary>
public sealed class HistoricalRepairResult
{
    public int Checked { get; set; }
    public int Repaired { get; set; }
    public int AlreadyCorrect { get; set; }
    public int UnableToRecover { get; set; }
    public int Skipped { get; set; }
    public int ConfirmedOrphans { get; set; }
    public int OrphansRemoved { get; set; }
    public bool Changed { get { return Repaired > 0 || OrphansRemoved > 0; } }
}
