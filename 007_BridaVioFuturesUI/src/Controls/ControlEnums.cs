namespace BridaVio.Futures.UI.Controls
{
    public enum BadgeTone
    {
        Neutral,
        Positive,
        Negative,
        Warning,
        Accent,
    }

    public enum ButtonVariant
    {
        Primary,
        Secondary,
        Danger,
        Ghost,
        Positive,
    }

    public enum IconTint
    {
        Default,
        Accent,
        Negative,
        Positive,
    }

    public enum MetricTone
    {
        Neutral,
        Positive,
        Negative,
        Warning,
    }
}
