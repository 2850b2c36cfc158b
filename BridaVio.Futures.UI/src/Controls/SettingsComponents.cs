/*
 * Self-painting settings widgets that take colors from the theme palette: a card with an optional
 * badge pill, a numeric field, a notice strip, a status chip and a connection indicator. Of these,
 * only DecimalField handles input here. It wraps a borderless TextBox, keeps a clamped decimal in
 * step with the box text, and raises ValueChanged from both its Value setter and the box's
 * TextChanged handler. The others repaint when a property is set, and StatusBadge also resizes its
 * width to fit its content.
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
    /// Settings card: a chart card that defaults to Footer = off
    /// and can carry a badge next to its title.
    /// </summary>
    [ToolboxItem(true)]
    public class SectionCard : ChartCard
    {
        private string _badge;

        public SectionCard() { Footer = false; }

        [Category("Appearance")]
        public string Badge { get { return _badge; } set { _badge = value; Invalidate(); } }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            // With no badge text, only the base card is painted.
            if (string.IsNullOrEmpty(_badge)) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            ThemePalette p = Theme.Theme.Current;
            // The badge is a small amber outline pill to the right of the title.
            int x = 16 + TextRenderer.MeasureText(Title ?? "", Theme.Theme.Fonts.SectionTitle,
                                                  Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width + 10;
            // The pill starts at 16px plus the measured title width plus a 10px gap; its width is
            // the badge text plus 26, with the glyph at 7px and the caption from 20px with w - 22
            // of width. NoPadding keeps both measurements tight.
            int w = TextRenderer.MeasureText(_badge, Theme.Theme.Fonts.Caption,
                                             Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width + 26;
            Rectangle r = new Rectangle(x, 13, w, 20);
            using (GraphicsPath path = Theme.Theme.RoundedRect(r, 10))
                using (var pen = new Pen(p.Accent))
                    g.DrawPath(pen, path);
            TextRenderer.DrawText(g, "\uEA18", Theme.Theme.Fonts.GlyphSmall, new Rectangle(r.X + 7, r.Y, 12, r.Height),
                                  p.AccentText, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, _badge, Theme.Theme.Fonts.Caption, new Rectangle(r.X + 20, r.Y, w - 22, r.Height),
                                  p.AccentText, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Numeric input with spin arrows, keyboard stepping, clamping to a range and a unit suffix.
    /// </summary>
    [ToolboxItem(true)]
    [DefaultEvent("ValueChanged")]
    public class DecimalField : ThemedControl
    {
        /// <summary>
        /// Borderless and right-aligned, so the outer control's painted frame, suffix and spin area
        /// surround it; the box is the only child and receives all typing.
        /// </summary>
        private readonly TextBox _box = new TextBox
        {
            BorderStyle = System.Windows.Forms.BorderStyle.None,
            TextAlign   = HorizontalAlignment.Right
        };

        /// <summary>
        /// Defaults: range 0 to 1,000,000, step 0.001 and 3 decimals, so a new field shows 0.000.
        /// </summary>
        private decimal _value, _min, _max = 1000000m, _step = 0.001m;
        private int     _decimals = 3;
        private string  _suffix = "";
        public event EventHandler ValueChanged;

        public DecimalField()
        {
            Size = new Size(120, 30);
            Controls.Add(_box);
            // Enter commits the typed text, and SuppressKeyPress keeps the key from reaching the
            // box. Up and Down step through Value, so the result is clamped, reformatted and
            // reported.
            _box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { Commit(); e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Up)   { Value += _step; e.Handled = true; }
                else if (e.KeyCode == Keys.Down) { Value -= _step; e.Handled = true; }
            };
            // Leaving the box also commits, so typed text is parsed even when Enter is never
            // pressed; GotFocus only repaints so the frame can switch to the accent color.
            _box.LostFocus  += delegate { Commit(); };
            _box.GotFocus   += delegate { Invalidate(); };
            // Typing updates the value live without rewriting the text. Parseable input is clamped
            // and reported, while unparseable input is ignored until Commit restores the last
            // value. Example: with Maximum 100, typing 250 sets the value to 100 while the box
            // still shows 250 until commit.
            _box.TextChanged += delegate
            {
                decimal d;
                // InvariantCulture makes '.' the decimal separator in every locale;
                // NumberStyles.Any also accepts signs, grouping separators and exponents.
                if (decimal.TryParse(_box.Text, System.Globalization.NumberStyles.Any,
                                     System.Globalization.CultureInfo.InvariantCulture, out d) && d != _value)
                {
                    _value = Math.Max(_min, Math.Min(_max, d));
                    EventHandler h = ValueChanged; if (h != null) h(this, EventArgs.Empty);
                }
            };
            // The box is laid out and given formatted text at construction, before any Value is
            // set.
            LayoutBox();
            _box.Text = _value.ToString("F" + _decimals,
                                        System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Changing a bound re-assigns the current value through the setter, so it is clamped into
        /// the new range at once; if Minimum ends above Maximum, the clamp yields Minimum.
        /// </summary>
        [Category("Data")] public decimal Minimum { get { return _min; } set { _min = value; Value = _value; } }
        [Category("Data")] public decimal Maximum { get { return _max; } set { _max = value; Value = _value; } }
        /// <summary>
        /// Step applies to later Up/Down keys and spin-area clicks.
        /// </summary>
        [Category("Data")] public decimal Step    { get { return _step; } set { _step = value; } }
        [Category("Data"), DefaultValue(3)]
        public int Decimals
        {
            get { return _decimals; }
            // Negative counts become 0, and the box is reformatted at once; with Decimals 2, for
            // example, 1.5 shows as 1.50.
            set { _decimals = Math.Max(0, value); _box.Text = _value.ToString("F" + _decimals, System.Globalization.CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// The suffix width changes the room the box gets, so the box is laid out again.
        /// </summary>
        [Category("Appearance")]
        public string Suffix { get { return _suffix; } set { _suffix = value ?? ""; LayoutBox(); Invalidate(); } }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public decimal Value
        {
            get { return _value; }
            set
            {
                // Example: with the default range, 1,500,000 clamps to 1,000,000 and -5 clamps to
                // 0.
                decimal v = Math.Max(_min, Math.Min(_max, value));
                bool ch = v != _value;
                // _value is stored before the text is written, so when the formatted text parses
                // back to the same number, the TextChanged handler sees no change and raises
                // nothing extra.
                _value = v;
                _box.Text = v.ToString("F" + _decimals, System.Globalization.CultureInfo.InvariantCulture);
                Invalidate();
                // The text is always rewritten, which normalizes typed input, but the event fires
                // only when the clamped value actually differs.
                if (ch) { EventHandler h = ValueChanged; if (h != null) h(this, EventArgs.Empty); }
            }
        }

        /// <summary>
        /// Parseable text goes through the Value setter, which clamps, formats and raises the
        /// event; anything else re-assigns the current value, which puts its formatted text back
        /// into the box.
        /// </summary>
        private void Commit()
        {
            decimal d;
            Value = decimal.TryParse(_box.Text, System.Globalization.NumberStyles.Any,
                                     System.Globalization.CultureInfo.InvariantCulture, out d) ? d : _value;
        }

        private void LayoutBox()
        {
            // Example: Width 120 with a 20px suffix gives a box 120 - 8 - 20 - 34 = 58px wide; the
            // 20px floor keeps it usable in narrow fields.
            int sw = Measure(_suffix, Theme.Theme.Fonts.Body).Width;
            _box.Location = new Point(8, (Height - _box.Height) / 2);
            _box.Width = Math.Max(20, Width - 8 - sw - 34);
                                              // 34px reserved on the right for the spin arrows, plus the unit suffix
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutBox(); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // The rightmost 20px is the spin area: its upper half steps up and its lower half
            // steps down, so a click at y below 15 in a 30px-tall field steps up.
            if (e.X > Width - 20)
            {
                if (e.Y < Height / 2) Value += _step; else Value -= _step;
            }
        }

        /// <summary>
        /// The TextBox paints itself, so theme colors and the mono font must be pushed into it
        /// directly.
        /// </summary>
        public override void ApplyTheme()
        {
            _box.BackColor = P.BgRaised;
            _box.ForeColor = P.TextPrimary;
            _box.Font      = Theme.Theme.Fonts.Mono;
            base.ApplyTheme();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);
            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 3))
            {
                using (var fill = new SolidBrush(P.BgRaised)) g.FillPath(fill, path);
                // The frame turns accent-colored while the box has focus.
                using (var pen = new Pen(_box.Focused ? P.Accent : P.BorderSubtle)) g.DrawPath(pen, path);
            }
            int sw = Measure(_suffix, Theme.Theme.Fonts.Body).Width;
            // The suffix is drawn starting at Width - 26 minus its width; the box ends at Width -
            // 34 minus that width, so an 8px gap remains.
            DrawTextLeft(g, _suffix, Theme.Theme.Fonts.Body, P.TextSecondary,
                         new Rectangle(Width - 22 - sw - 4, 0, sw + 4, Height));
            // A divider at Width - 20 bounds the spin area, and its two glyphs fill the upper and
            // lower halves that OnMouseClick uses as step zones.
            using (var pen = new Pen(P.BorderSubtle))
                g.DrawLine(pen, Width - 20, 4, Width - 20, Height - 5);
            DrawTextCenter(g, "\uE70E", Theme.Theme.Fonts.GlyphSmall, P.TextMuted,
                           new Rectangle(Width - 20, 1, 18, Height / 2 - 1));
            DrawTextCenter(g, "\uE70D", Theme.Theme.Fonts.GlyphSmall, P.TextMuted,
                           new Rectangle(Width - 20, Height / 2, 18, Height / 2 - 2));
            if (_box.BackColor != P.BgRaised) ApplyTheme();      // absorb runtime palette swaps
        }
    }

    /// <summary>Notice strip: 1px accent border with a matching icon; danger mode uses the negative colors.</summary>
    [ToolboxItem(true)]
    public class InlineNotice : ThemedControl
    {
        private bool _danger;
        public InlineNotice() { Size = new Size(600, 32); }

        [Category("Appearance"), DefaultValue(false)]
        public bool Danger { get { return _danger; } set { _danger = value; Invalidate(); } }

        [Category("Appearance")]
        public override string Text { get { return base.Text; } set { base.Text = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            // Danger switches the border, icon and text to the negative color and adds a
            // negative-tinted fill; otherwise only an accent outline is drawn over the parent
            // color.
            Color c = _danger ? P.Negative : P.Accent;
            using (GraphicsPath path = Theme.Theme.RoundedRect(r, 4))
            {
                if (_danger) using (var fill = new SolidBrush(P.NegativeBg)) g.FillPath(fill, path);
                using (var pen = new Pen(c)) g.DrawPath(pen, path);
            }
            DrawTextLeft(g, "\uEA18", Theme.Theme.Fonts.Glyph, _danger ? P.Negative : P.AccentText,
                         new Rectangle(12, 0, 20, Height));
            // Text starts at 36px, after the 20px icon cell at 12px, and stops 8px from the right
            // edge.
            DrawTextLeft(g, Text, Theme.Theme.Fonts.Body, _danger ? P.Negative : P.AccentText,
                         new Rectangle(36, 0, Width - 44, Height));
        }
    }

    /// <summary>Pill status chip with optional dot, glyph and outline.</summary>
    [ToolboxItem(true)]
    public class StatusBadge : ThemedControl
    {
        private BadgeTone _tone = BadgeTone.Neutral;
        private bool _dot, _outline;
        private string _glyph;

        public StatusBadge() { Size = new Size(72, 20); }

        [Category("Appearance"), DefaultValue(BadgeTone.Neutral)]
        public BadgeTone Tone { get { return _tone; } set { _tone = value; Invalidate(); } }
        [Category("Appearance"), DefaultValue(false)]
        public bool Dot { get { return _dot; } set { _dot = value; AutoSizeToText(); Invalidate(); } }
        [Category("Appearance"), DefaultValue(false), Description("Amber outline + icon = caution/pending.")]
        public bool Outline { get { return _outline; } set { _outline = value; Invalidate(); } }
        [Category("Appearance")]
        public string Glyph { get { return _glyph; } set { _glyph = value; AutoSizeToText(); Invalidate(); } }
        [Category("Appearance")]
        public override string Text { get { return base.Text; } set { base.Text = value; AutoSizeToText(); Invalidate(); } }

        /// <summary>
        /// Width = text width + 22 (11px each side), plus 12 with a dot and plus 16 with a glyph;
        /// 40px text with both gives 90. Only Text, Dot and Glyph trigger this, and Height is left
        /// unchanged.
        /// </summary>
        private void AutoSizeToText()
        {
            Size sz = Measure(Text, Theme.Theme.Fonts.BodySemibold);
            Width = sz.Width + 22 + (_dot ? 12 : 0) + (string.IsNullOrEmpty(_glyph) ? 0 : 16);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);

            Color c, fill;
            // Each tone picks one color for the dot, glyph and text, plus a fill; any tone not
            // listed falls back to neutral.
            switch (_tone)
            {
                case BadgeTone.Positive: c = P.Positive; fill = P.PositiveBg; break;
                case BadgeTone.Negative: c = P.Negative; fill = P.NegativeBg; break;
                case BadgeTone.Warning:  c = P.AccentText; fill = Color.Transparent; break;
                case BadgeTone.Accent:   c = P.AccentText; fill = P.NeutralBg; break;
                default:                 c = P.Neutral; fill = P.NeutralBg; break;
            }
            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2))
            {
                // Warning always renders as an outline with the accent pen, so its transparent
                // fill is never used; other tones outline in their own color when Outline is set
                // and are filled otherwise.
                if (_outline || _tone == BadgeTone.Warning)
                    using (var pen = new Pen(_tone == BadgeTone.Warning ? P.Accent : c)) g.DrawPath(pen, path);
                else
                    using (var fillBr = new SolidBrush(fill)) g.FillPath(fillBr, path);
            }
            int x = 11;
            // Content advances from x 11: the 8px dot is centered vertically and moves x by 12,
            // the glyph cell moves it by 16, and the text is centered in the rest minus 11px,
            // matching AutoSizeToText.
            if (_dot) { using (var dot = new SolidBrush(c)) g.FillEllipse(dot, x, Height / 2 - 4, 8, 8); x += 12; }
            if (!string.IsNullOrEmpty(_glyph)) { DrawTextLeft(g, _glyph, Theme.Theme.Fonts.GlyphSmall, c, new Rectangle(x, 0, 14, Height)); x += 16; }
            DrawTextCenter(g, Text, Theme.Theme.Fonts.BodySemibold, c, new Rectangle(x, 0, Width - x - 11, Height));
        }
    }

    /// <summary>Connection state indicator: label plus a colored dot and the state text.</summary>
    [ToolboxItem(true)]
    public class ConnectionStatusIndicator : ThemedControl
    {
        private Core.Enums.ConnectionState _state = Core.Enums.ConnectionState.Disconnected;
        private string _label = "Binance";
        private bool _compact = true;

        public ConnectionStatusIndicator() { Size = new Size(96, 32); }

        [Category("Appearance")] public string Label { get { return _label; } set { _label = value; Invalidate(); } }
        [Category("Appearance"), DefaultValue(true),
         Description("Compact = label above state (status rail). Otherwise label left, state right (cards).")]
        public bool Compact { get { return _compact; } set { _compact = value; Invalidate(); } }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Core.Enums.ConnectionState State { get { return _state; } set { _state = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);

            string text; Color c;
            // Disconnected and any unlisted state share the default branch, showing 'Disconnected'
            // in the negative color, as Error does.
            switch (_state)
            {
                case Core.Enums.ConnectionState.Connected:  text = "Connected";   c = P.Positive; break;
                case Core.Enums.ConnectionState.Connecting: text = "Connecting…"; c = P.Accent;   break;
                case Core.Enums.ConnectionState.Error:      text = "Error";       c = P.Negative; break;
                default:                                    text = "Disconnected";c = P.Negative; break;
            }

            // Compact layout stacks a 14px caption label over a 7px dot at y 19, with the state
            // text starting at x 11.
            if (_compact)
            {
                DrawTextLeft(g, _label, Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(0, 0, Width, 14));
                using (var dot = new SolidBrush(c)) g.FillEllipse(dot, 0, 19, 7, 7);
                DrawTextLeft(g, text, Theme.Theme.Fonts.BodySemibold, c, new Rectangle(11, 14, Width - 11, 18));
                return;
            }

            DrawTextLeft(g, _label, Theme.Theme.Fonts.Body, P.TextSecondary, new Rectangle(0, 0, Width / 2, Height));
            // Wide layout puts the label in the left half and right-aligns the state text across
            // the full width; the dot is placed 12px left of the measured text width so it sits
            // just before the text.
            Size tsz = Measure(text, Theme.Theme.Fonts.BodySemibold);
            using (var dot = new SolidBrush(c)) g.FillEllipse(dot, Width - tsz.Width - 12, Height / 2 - 3, 7, 7);
            DrawTextRight(g, text, Theme.Theme.Fonts.BodySemibold, c, new Rectangle(0, 0, Width, Height));
        }
    }
}
