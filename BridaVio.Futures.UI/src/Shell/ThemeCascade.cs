using System.Drawing;
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.UI.Shell
{
    /// <summary>
    /// Applies the current theme to a control tree. Plain WinForms controls are styled by their Tag
    /// (secondary, semibold, caption, title, section, mono, mono-value, negative, negative-semibold,
    /// positive-semibold, accent-value, glyph-accent, surface); themed controls repaint through
    /// IThemeAware.ApplyTheme. "skip" leaves a subtree alone (after its own ApplyTheme).
    /// </summary>
    public static class ThemeCascade
    {
        public static void Apply(Control root)
        {
            if (root == null) return;
            ThemePalette p = Theme.Theme.Current;
            string tag = root.Tag as string;

            IThemeAware aware = root as IThemeAware;
            if (aware != null) aware.ApplyTheme();
            if (tag == "skip") return;

            if (tag == "surface") root.BackColor = p.BgSurface;
            else if (root is Form || root is ScreenBase) root.BackColor = p.BgApp;

            if (root is Label)
            {
                Style(root, tag, p);
            }
            else if (root is TextBoxBase && !(root.Parent is ThemedControl))    // a themed field styles its own box
            {
                root.BackColor = p.BgRaised;
                root.ForeColor = p.TextPrimary;
                root.Font = tag == "mono" ? Theme.Theme.Fonts.Mono : Theme.Theme.Fonts.Body;
            }
            else if (root is ButtonBase || root is ListControl)
            {
                root.ForeColor = p.TextPrimary;
            }

            foreach (Control child in root.Controls) Apply(child);
        }

        private static void Style(Control c, string tag, ThemePalette p)
        {
            Font f = Theme.Theme.Fonts.Body;
            Color color = p.TextPrimary;
            switch (tag)
            {
                case "secondary":         color = p.TextSecondary; break;
                case "semibold":          f = Theme.Theme.Fonts.BodySemibold; break;
                case "caption":           f = Theme.Theme.Fonts.Caption; color = p.TextMuted; break;
                case "title":             f = Theme.Theme.Fonts.KeyFigure; break;
                case "section":           f = Theme.Theme.Fonts.SectionTitle; break;
                case "mono":              f = Theme.Theme.Fonts.Mono; color = p.TextSecondary; break;
                case "mono-value":        f = Theme.Theme.Fonts.Mono; break;
                case "negative":          color = p.Negative; break;
                case "negative-semibold": f = Theme.Theme.Fonts.BodySemibold; color = p.Negative; break;
                case "positive-semibold": f = Theme.Theme.Fonts.BodySemibold; color = p.Positive; break;
                case "accent-value":      f = Theme.Theme.Fonts.BodySemibold; color = p.AccentText; break;
                case "glyph-accent":      f = Theme.Theme.Fonts.Glyph; color = p.Accent; break;
            }
            c.Font = f;
            c.ForeColor = color;
        }
    }
}
