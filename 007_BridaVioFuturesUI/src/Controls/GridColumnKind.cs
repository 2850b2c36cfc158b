namespace BridaVio.Futures.UI.Controls
{
    /// <summary>How a column's cell text is formatted/coloured.</summary>
    public enum GridColumnKind
    {
        Text,
        Number,
        Pnl,
        Direction,
        Gate,
        Outcome,
        Link,
        Mono,
        Bold,
        SignedText,
    }
}
