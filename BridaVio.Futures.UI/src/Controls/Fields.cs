/*
 * Provides themed input controls. NumericField narrows the decimal-based field to whole numbers by
 * hiding its members with int versions that cast through the base. TextField hosts a borderless
 * TextBox and paints its own frame, placeholder and copy glyph around it; it shows the placeholder
 * by hiding the box. SearchBox hooks TextField's text-change path to raise SearchChanged.
 * FilterChip repaints a dropdown field as a labelled pill, and SegmentedControl keeps a list of
 * labels and one selected index, raising SelectionChanged when the index changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.UI.Controls
{
    /// <summary>Whole-number input: the DecimalField with no decimals and int limits.</summary>
    [ToolboxItem(true)]
    [DefaultEvent("ValueChanged")]
    public class NumericField : DecimalField
    {
        /// <summary>
        /// Setting Decimals to 0 and Step to 1 in the constructor makes the inherited editing logic
        /// work in whole steps.
        /// </summary>
        public NumericField() { Decimals = 0; Step = 1; }

        /// <summary>
        /// These int accessors hide the decimal ones; the getter casts, which truncates any
        /// fractional limit set through the base type.
        /// </summary>
        [Category("Data")] public new int Minimum { get { return (int)base.Minimum; } set { base.Minimum = value; } }
        [Category("Data")] public new int Maximum { get { return (int)base.Maximum; } set { base.Maximum = value; } }
        [Category("Data")] public new int Step    { get { return (int)base.Step; } set { base.Step = value; } }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new int Value { get { return (int)Math.Round(base.Value); } set { base.Value = value; } }
    }

    /// <summary>Single-line text input with placeholder, password/mono/read-only modes and a copy button.</summary>
    [ToolboxItem(true)]
    public class TextField : ThemedControl
    {
        /// <summary>
        /// The inner box has no border so that the painted rounded frame is the only outline.
        /// </summary>
        private readonly TextBox _box = new TextBox { BorderStyle = System.Windows.Forms.BorderStyle.None };
        private string _placeholder;
        private bool _mono, _copy, _hint;

        public TextField()
        {
            Size = new Size(240, 30);
            Controls.Add(_box);
            // Edits in the inner box are re-raised through this control's OnTextChanged, so
            // subclasses such as SearchBox and TextChanged subscribers see them.
            _box.TextChanged += delegate { ShowPlaceholder(); OnTextChanged(EventArgs.Empty); };
            // Repaints so the frame switches to its focused colour.
            _box.GotFocus += delegate { Invalidate(); };
            _box.LostFocus += delegate { ShowPlaceholder(); };
            // LayoutBox runs before ApplyTheme, and ApplyTheme lays the box out again after
            // setting the font, which changes the box's height.
            LayoutBox();
            ApplyTheme();
        }

        [Category("Appearance")]
        public override string Text { get { return _box.Text; } set { _box.Text = value ?? ""; } }

        [Category("Appearance")]
        public string Placeholder { get { return _placeholder; } set { _placeholder = value; ShowPlaceholder(); } }

        [Category("Behavior"), DefaultValue(false)]
        public bool Password { get { return _box.UseSystemPasswordChar; } set { _box.UseSystemPasswordChar = value; } }

        [Category("Behavior"), DefaultValue(false)]
        public bool ReadOnly { get { return _box.ReadOnly; } set { _box.ReadOnly = value; Invalidate(); } }

        [Category("Appearance"), DefaultValue(false)]
        public bool Mono { get { return _mono; } set { _mono = value; ApplyTheme(); } }

        [Category("Behavior"), DefaultValue(false), Description("Copy glyph at the right edge; a click copies the text.")]
        public bool CopyButton { get { return _copy; } set { _copy = value; LayoutBox(); Invalidate(); } }

        /// <summary>The placeholder shows through an empty, unfocused box: the box hides behind it.</summary>
        private void ShowPlaceholder()
        {
            // The hint shows only when the box is empty, unfocused and a placeholder exists;
            // typing or focusing the box hides it again.
            _hint = _box.Text.Length == 0 && !_box.Focused && !string.IsNullOrEmpty(_placeholder);
            // Hiding the box lets OnPaint draw the placeholder text in its place.
            _box.Visible = !_hint;
            Invalidate();
        }

        private void LayoutBox()
        {
            // The box is centred vertically with an 8-pixel left inset. Its width leaves 24 more
            // pixels for the copy glyph and never drops below 20.
            _box.Location = new Point(8, (Height - _box.Height) / 2);
            _box.Width = Math.Max(20, Width - 16 - (_copy ? 24 : 0));
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutBox(); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // With CopyButton on, the rightmost 28 pixels act as the button. Clipboard.SetText
            // rejects an empty string, hence the length check.
            if (_copy && e.X > Width - 28) { if (_box.Text.Length > 0) Clipboard.SetText(_box.Text); }
            else { _hint = false; _box.Visible = true; _box.Focus(); }
        }

        public override void ApplyTheme()
        {
            _box.BackColor = P.BgRaised;
            _box.ForeColor = P.TextPrimary;
            _box.Font = _mono ? Theme.Theme.Fonts.Mono : Theme.Theme.Fonts.Body;
            // A font change alters the single-line box's height, so the box is re-centred here.
            LayoutBox();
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
                using (var pen = new Pen(_box.Focused ? P.Accent : P.BorderSubtle)) g.DrawPath(pen, path);
            }
            if (_copy)
                DrawTextCenter(g, "\uE8C8", Theme.Theme.Fonts.GlyphSmall, P.TextMuted, new Rectangle(Width - 26, 0, 20, Height));
            if (_hint)
                DrawTextLeft(g, _placeholder, _box.Font, P.TextMuted, new Rectangle(8, 0, Width - 16, Height));
            // When the hosted box's background no longer matches the colour the frame was just
            // painted with, the theme is reapplied to bring it back in step.
            if (_box.BackColor != P.BgRaised) ApplyTheme();
        }
    }

    /// <summary>Search input: a TextField whose text is the query.</summary>
    [ToolboxItem(true)]
    [DefaultEvent("SearchChanged")]
    public class SearchBox : TextField
    {
        public event EventHandler SearchChanged;

        public SearchBox() { Size = new Size(200, 30); }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Query { get { return Text.Trim(); } set { Text = value; } }

        /// <summary>
        /// SearchChanged fires on every text change, including programmatic sets and edits that
        /// only add or remove whitespace.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Raise(SearchChanged);
        }
    }

    /// <summary>Filter pill "Label: Value ▾"; a click opens the options (DropdownField behaviour).</summary>
    [ToolboxItem(true)]
    public class FilterChip : DropdownField
    {
        private string _label;

        public FilterChip() { Size = new Size(150, 28); }

        [Category("Appearance")]
        public string Label { get { return _label; } set { _label = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);
            // A radius of half the height gives the chip fully rounded ends.
            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), (Height - 1) / 2))
            {
                using (var fill = new SolidBrush(P.BgRaised)) g.FillPath(fill, path);
                using (var pen = new Pen(P.BorderSubtle)) g.DrawPath(pen, path);
            }
            int x = 12;
            if (!string.IsNullOrEmpty(_label))
            {
                string l = _label + ":";
                DrawTextLeft(g, l, Theme.Theme.Fonts.Body, P.TextMuted, new Rectangle(x, 0, Width - x, Height));
                // The value text starts 4 pixels after the measured "Label:" text, or at x 12 when
                // there is no label.
                x += Measure(l, Theme.Theme.Fonts.Body).Width + 4;
            }
            // The value area stops 22 pixels short of the right edge, leaving room for the
            // trailing glyph.
            DrawTextLeft(g, Value, Theme.Theme.Fonts.BodySemibold, P.TextPrimary, new Rectangle(x, 0, Math.Max(0, Width - x - 22), Height));
            DrawTextCenter(g, "\uE70D", Theme.Theme.Fonts.GlyphSmall, P.TextMuted, new Rectangle(Width - 22, 0, 16, Height));
        }
    }

    /// <summary>Row of mutually exclusive segments ("A|B|C"); one is selected.</summary>
    [ToolboxItem(true)]
    [DefaultEvent("SelectionChanged")]
    public class SegmentedControl : ThemedControl
    {
        private readonly List<string> _items = new List<string>();
        private int _selected;
        private bool _directionColors;
        public event EventHandler SelectionChanged;

        public SegmentedControl()
        {
            Size = new Size(240, 28);
            Cursor = Cursors.Hand;
        }

        [Category("Data"), Description("Segments separated by |")]
        public string Items
        {
            get { return string.Join("|", _items); }
            set
            {
                _items.Clear();
                // Split keeps empty pieces, so "A||B" gives three segments, the middle one blank;
                // an empty or null value clears all segments.
                if (!string.IsNullOrEmpty(value)) _items.AddRange(value.Split('|'));
                Invalidate();
            }
        }

        [Category("Data"), DefaultValue(0)]
        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // Assigning the current index does nothing and raises no event.
                if (_selected == value) return;
                _selected = value;
                Invalidate();
                Raise(SelectionChanged);
            }
        }

        [Browsable(false)]
        public string SelectedItem { get { return _selected >= 0 && _selected < _items.Count ? _items[_selected] : null; } }

        [Category("Appearance"), DefaultValue(false), Description("First segment green, second red when selected (LONG|SHORT).")]
        public bool DirectionColors { get { return _directionColors; } set { _directionColors = value; Invalidate(); } }

        private Rectangle Segment(int i)
        {
            // The segments share the inner width equally. For example, a width of 240 with 2 items
            // gives 118 pixels each, at x 2 and x 120.
            int w = _items.Count == 0 ? Width : (Width - 4) / _items.Count;
            return new Rectangle(2 + i * w, 2, w, Height - 5);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // A disabled control ignores clicks, though it still paints its selection.
            if (!Enabled) return;
            for (int i = 0; i < _items.Count; i++)
                if (Segment(i).Contains(e.Location)) { SelectedIndex = i; return; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);
            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 4))
            {
                using (var fill = new SolidBrush(P.BgRaised)) g.FillPath(fill, path);
                using (var pen = new Pen(P.BorderSubtle)) g.DrawPath(pen, path);
            }
            for (int i = 0; i < _items.Count; i++)
            {
                Rectangle r = Segment(i);
                bool sel = i == _selected;
                Color text = P.TextSecondary;
                if (sel)
                {
                    Color fill = P.BgSurface;
                    text = P.TextPrimary;
                    // With DirectionColors on, selected index 0 is drawn positive and any other
                    // selected index negative.
                    if (_directionColors) { fill = i == 0 ? P.PositiveBg : P.NegativeBg; text = i == 0 ? P.Positive : P.Negative; }
                    using (GraphicsPath sp = Theme.Theme.RoundedRect(r, 3))
                    using (var b = new SolidBrush(fill)) g.FillPath(b, sp);
                }
                DrawTextCenter(g, _items[i], sel ? Theme.Theme.Fonts.BodySemibold : Theme.Theme.Fonts.Body, text, r);
            }
        }
    }
}
