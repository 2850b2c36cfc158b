/*
 * A themed drop-down picker that paints its own rounded box, the current value and a right-edge
 * glyph. Clicking it builds a context menu from the pipe-separated Options list, and choosing an
 * item sets Value, which repaints and raises ValueChanged. The hover flag only lightens the fill.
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
    [ToolboxItem(true)]
    [DefaultEvent("ValueChanged")]
    public class DropdownField : ThemedControl
    {
        private string            _value   = "";
        /// <summary>
        /// The Options setter rebuilds this ordered list, and OnClick reads it on every open, so
        /// changes take effect on the next click.
        /// </summary>
        private readonly List<string> _options = new List<string>();
        private bool              _hover;
        public event EventHandler ValueChanged;

        public DropdownField()
        {
            Size   = new Size(150, 30);
            Cursor = Cursors.Hand;
        }

        [Category("Data"), Description("Options separated by |")]
        public string Options
        {
            get { return string.Join("|", _options); }
            set
            {
                // Null or empty input leaves no options, and OnClick then opens no menu; because
                // the string is split on '|', an option cannot itself contain that character.
                _options.Clear();
                if (!string.IsNullOrEmpty(value)) _options.AddRange(value.Split('|'));
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Value
        {
            get { return _value; }
            set
            {
                // Unchanged values return early, so re-picking the checked item raises no
                // ValueChanged.
                if (_value == value) return;
                _value = value ?? "";
                Invalidate();
                EventHandler h = ValueChanged; if (h != null) h(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true;  Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (_options.Count == 0 || !Enabled) return;
            ThemePalette p = P;
            // A fresh menu is built on each click, so its check mark and colors follow the current
            // value and palette.
            var menu = new ContextMenuStrip
            {
                ShowImageMargin = false,
                Font            = Theme.Theme.Fonts.Body,
                BackColor       = p.BgRaised,
                ForeColor       = p.TextPrimary,
                Renderer        = new ToolStripProfessionalRenderer(new ThemedMenuColors())
            };
            foreach (string o in _options)
            {
                var item = new ToolStripMenuItem(o)
                {
                    Checked   = o == _value,
                    ForeColor = p.TextPrimary
                };
                // Each handler keeps its own option string, so clicking an item assigns that item.
                string captured = o;
                item.Click += delegate { Value = captured; };
                menu.Items.Add(item);
            }
            // Disposal is posted through BeginInvoke so the strip is not disposed while it is
            // still raising Closed.
            menu.Closed += delegate { BeginInvoke((MethodInvoker)delegate { menu.Dispose(); }); };
            menu.Width = Width;
            menu.Show(this, new Point(0, Height));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing to the parent's color lets the rounded corners blend with the surface
            // behind.
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);
            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 3))
            {
                using (var fill = new SolidBrush(_hover && Enabled ? ControlPaint.Light(P.BgRaised, 0.05f) : P.BgRaised))
                    g.FillPath(fill, path);
                using (var pen = new Pen(P.BorderSubtle)) g.DrawPath(pen, path);
            }
            // The text runs from 10px to 22px short of the right edge, leaving room for the glyph
            // in the 18px cell at Width - 24.
            DrawTextLeft (g, _value, Theme.Theme.Fonts.Body, Enabled ? P.TextPrimary : P.TextMuted,
                          new Rectangle(10, 0, Width - 32, Height));
            DrawTextCenter(g, "\uE70D", Theme.Theme.Fonts.GlyphSmall, P.TextMuted,
                           new Rectangle(Width - 24, 0, 18, Height));
        }
    }
}
