/*
 * Defines the tone and variant choices for controls. Aliases share a value with a main member, so
 * BadgeTone.Bull equals BadgeTone.Positive and MetricTone.Loss equals MetricTone.Negative.
 */
namespace BridaVio.Futures.UI.Controls
{
    public enum BadgeTone
    {
        Neutral,
        Positive,
        Negative,
        Warning,
        Accent,
        /// <summary>
        /// Because aliases are equal values, compare tones by value; ToString on an aliased value
        /// may return any of its names.
        /// </summary>
        Bull = Positive, Success = Positive, Green = Positive, Pos = Positive,
        Bear = Negative, Error = Negative, Danger = Negative, Red = Negative, Neg = Negative,
        Yellow = Warning, Info = Accent, Blue = Accent, Muted = Neutral,
    }

    public enum ButtonVariant
    {
        Primary,
        Secondary,
        Danger,
        Ghost,
        Positive,
        Destructive = Danger, Outline = Secondary,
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
        Profit = Positive, Loss = Negative,
    }
}
