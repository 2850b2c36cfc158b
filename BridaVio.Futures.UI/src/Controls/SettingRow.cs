/*
 * Lays out one settings line: a title, optional help and warning captions, an optional
 * right-aligned 'Default:' caption, and child editor controls pinned to the right edge. Children
 * are re-placed when added, when the row resizes and when DefaultText changes, because the default
 * line decides whether editors are centered or held near the top. OnPaint keeps help and warning
 * text clear of the widest child. RealMoney adds a left bar and a badge that follows the title.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.UI.Controls
{
    /// <summary>
    /// Setting row: title, help, default, editor.
    /// Editor children anchor to the right; they center vertically when there is no default-value line.
    /// </summary>
    [ToolboxItem(true)]
    public class SettingRow : ThemedControl
    {
        /// <summary>
        /// _danger backs RealMoney and _last backs Last; null or empty help, warning or default
        /// text skips that line when painting.
        /// </summary>
        private string _title = "Setting", _help, _default, _warning;
        private bool _danger, _last;

        public SettingRow() { Size = new Size(700, 56); }

        [Category("Appearance")]
        public string Title { get { return _title; } set { _title = value; Invalidate(); } }
        [Category("Appearance")]
        public string Help { get { return _help; } set { _help = value; Invalidate(); } }
        /// <summary>
        /// Setting the default re-places each child, because the default line moves editors from
        /// vertically centered to y 10.
        /// </summary>
        [Category("Appearance"), Description("Rendered as 'Default: value' under the editor.")]
        public string DefaultText { get { return _default; } set { _default = value; foreach (Control c in Controls) PlaceEditor(c); Invalidate(); } }
        [Category("Appearance"), Description("Amber warning line under the help text (e.g. leverage above 20x).")]
        public string Warning { get { return _warning; } set { _warning = value; Invalidate(); } }
        [Category("Appearance"), DefaultValue(false),
         Description("Real-money treatment: amber left bar and the shield badge.")]
        public bool RealMoney { get { return _danger; } set { _danger = value; Invalidate(); } }
        [Category("Appearance"), DefaultValue(false), Description("Suppress the bottom hairline (last row of a card).")]
        public bool Last { get { return _last; } set { _last = value; Invalidate(); } }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // Top|Right anchoring keeps an editor against the right edge as the row resizes, and
            // PlaceEditor then sets its exact spot.
            e.Control.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            PlaceEditor(e.Control);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            foreach (Control c in Controls) PlaceEditor(c);
        }

        /// <summary>
        /// Example: in the default 700x56 row, a 120x30 editor lands at x 576 and y 13; with
        /// default text it sits at y 10, leaving the bottom for the caption.
        /// </summary>
        private void PlaceEditor(Control c)
        {
            // Editor right-aligned; vertically centered when there is no default-value line.
            c.Location = new Point(Width - c.Width - 4,
                                   string.IsNullOrEmpty(_default) ? (Height - c.Height) / 2 : 10);
        }

        public override void ApplyTheme()
        {
            // Push theme to embedded editor controls, then repaint.
            foreach (object child in Controls)
            {
                // Only ThemedControl children are re-themed; other controls keep their own colors.
                ThemedControl t = child as ThemedControl;
                if (t != null) t.ApplyTheme();
            }
            base.ApplyTheme();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);

            int x = 0;
            if (_danger)
            {
                // 3px amber vertical bar, 6px inset from top/bottom.
                using (var br = new SolidBrush(P.Accent)) g.FillRectangle(br, 0, 6, 3, Height - 12);
                // Title and captions shift 14px right to clear the bar.
                x += 14;
            }

            Size tsz = Measure(_title, Theme.Theme.Fonts.BodySemibold);
            DrawTextLeft(g, _title, Theme.Theme.Fonts.BodySemibold, P.TextPrimary,
                         new Rectangle(x, 10, tsz.Width + 4, 18));

            if (_danger)
            {
                // amber outline pill "shield Affects real-money execution" -- exactly one badge.
                const string pill = "Affects real-money execution";
                // The caption starts 20px into the pill, after the glyph at 7px, and gets pw - 22
                // of width.
                int pw = Measure(pill, Theme.Theme.Fonts.Caption).Width + 26;
                // The pill sits 10px after the measured title, so it moves with the title's
                // length.
                Rectangle r = new Rectangle(x + tsz.Width + 10, 9, pw, 20);
                using (GraphicsPath rp = Theme.Theme.RoundedRect(r, 10))
                using (var pen = new Pen(P.Accent))
                    g.DrawPath(pen, rp);
                DrawTextLeft(g, "\uEA18", Theme.Theme.Fonts.GlyphSmall, P.AccentText,
                             new Rectangle(r.X + 7, r.Y, 12, r.Height));
                DrawTextLeft(g, pill, Theme.Theme.Fonts.Caption, P.AccentText,
                             new Rectangle(r.X + 20, r.Y, pw - 22, r.Height));
            }

            // editorW is the widest child plus a 16px gap; for example, a RealMoney row (x 14) 700
            // wide with a 120px editor gives the captions 700 - 14 - 136 - 8 = 542px.
            int editorW = 0;
            foreach (Control c in Controls) editorW = Math.Max(editorW, c.Width + 16);
                                           // help/warning must not run under the editor

            if (!string.IsNullOrEmpty(_help))
                DrawTextLeft(g, _help, Theme.Theme.Fonts.Caption, P.TextSecondary,
                             new Rectangle(x, 28, Width - x - editorW - 8, 16));
            // The warning sits at y 44, under the help line at y 28, in the accent text color.
            if (!string.IsNullOrEmpty(_warning))
                DrawTextLeft(g, _warning, Theme.Theme.Fonts.Caption, P.AccentText,
                             new Rectangle(x, 44, Width - x - editorW - 8, 16));
            // The default caption is right-aligned in the bottom 22px, under the editor that
            // PlaceEditor raised to y 10.
            if (!string.IsNullOrEmpty(_default))
                DrawTextRight(g, "Default: " + _default, Theme.Theme.Fonts.Caption, P.TextMuted,
                              new Rectangle(0, Height - 22, Width - 4, 16));

            if (!_last)
                using (var pen = new Pen(P.BorderSubtle))
                    g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }
    }
}
