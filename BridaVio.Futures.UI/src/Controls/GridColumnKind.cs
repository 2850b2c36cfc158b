/*
 * Defines how grid cells are formatted: ten distinct kinds, with the remaining names as aliases of
 * them.
 */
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
        /// <summary>
        /// SignedText is its own value, unlike Signed below, which equals Pnl.
        /// </summary>
        SignedText,
        /// <summary>
        /// Aliases share their base member's value, so Price == Number and a switch cannot list
        /// both as cases.
        /// </summary>
        Numeric = Number, Price = Number, Currency = Number, Confidence = Number,
        Money = Pnl, Signed = Pnl, Delta = Pnl,
        Directional = Direction, GateResult = Gate, Badge = Outcome, BadgeValue = Outcome,
        Date = Mono, DateTime = Mono, Time = Mono, Timestamp = Mono,
        Emphasis = Bold, ConfidenceBucket = Text,
    }
}
