using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.UI.Controls
{
    /// <summary>Page navigation under a table: "Page x of y · n noun", hint, previous/next.</summary>
    [ToolboxItem(true)]
    [DefaultEvent("PageChanged")]
    public class Pager : ThemedControl
    {
        private int _page = 1, _pages = 1, _total, _pageSize = 25;
        private string _hint, _noun = "rows";
        public event EventHandler PageChanged;

        public Pager() { Size = new Size(600, 32); }

        [Browsable(false)]
        public int Page { get { return _page; } }

        [Category("Behavior"), DefaultValue(25)]
        public int PageSize { get { return _pageSize; } set { _pageSize = Math.Max(1, value); } }

        [Category("Appearance")] public string Hint { get { return _hint; } set { _hint = value; Invalidate(); } }
        [Category("Appearance")] public string Noun { get { return _noun; } set { _noun = value; Invalidate(); } }

        /// <summary>Shows the given position; raises no event.</summary>
        public void Set(int page, int pages, int total)
        {
            _pages = Math.Max(1, pages);
            _page = Math.Max(1, Math.Min(_pages, page));
            _total = total;
            Invalidate();
        }

        private Rectangle PrevRect { get { return new Rectangle(Width - 64, 4, 28, Height - 8); } }
        private Rectangle NextRect { get { return new Rectangle(Width - 32, 4, 28, Height - 8); } }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int page = _page;
            if (PrevRect.Contains(e.Location)) page--;
            else if (NextRect.Contains(e.Location)) page++;
            if (page < 1 || page > _pages || page == _page) return;
            _page = page;
            Invalidate();
            Raise(PageChanged);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);
            string text = "Page " + _page + " of " + _pages + " · " + _total + " " + _noun;
            DrawTextLeft(g, text, Theme.Theme.Fonts.Body, P.TextSecondary, new Rectangle(0, 0, Width / 2, Height));
            DrawTextRight(g, _hint, Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(Width / 2, 0, Width / 2 - 72, Height));
            foreach (var b in new[] { Tuple.Create(PrevRect, "‹", _page > 1), Tuple.Create(NextRect, "›", _page < _pages) })
            {
                using (GraphicsPath path = Theme.Theme.RoundedRect(b.Item1, 3))
                using (var pen = new Pen(P.BorderSubtle)) g.DrawPath(pen, path);
                DrawTextCenter(g, b.Item2, Theme.Theme.Fonts.SectionTitle, b.Item3 ? P.TextPrimary : P.TextMuted, b.Item1);
            }
        }
    }

    /// <summary>Log lines, newest at the bottom, coloured by channel; channel and text filter; wheel scrolls.</summary>
    [ToolboxItem(true)]
    public class LogView : ThemedControl
    {
        private const int LineH = 18, Max = 5000;
        private readonly List<ApplicationLogEntry> _all = new List<ApplicationLogEntry>();
        private HashSet<LogChannel> _channels;
        private string _query;
        private int _scroll;

        public LogView() { Size = new Size(600, 200); }

        public void Add(ApplicationLogEntry entry)
        {
            if (entry == null) return;
            _all.Add(entry);
            if (_all.Count > Max) _all.RemoveRange(0, _all.Count - Max);
            Invalidate();
        }

        public void Clear()
        {
            _all.Clear();
            _scroll = 0;
            Invalidate();
        }

        public void SetFilter(List<LogChannel> channels, string query)
        {
            _channels = channels == null ? null : new HashSet<LogChannel>(channels);
            _query = string.IsNullOrWhiteSpace(query) ? null : query.Trim();
            _scroll = 0;
            Invalidate();
        }

        private List<ApplicationLogEntry> Visible()
        {
            return _all.Where(e => (_channels == null || _channels.Contains(e.Channel)) &&
                                   (_query == null || (e.Message ?? "").IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        }

        /// <summary>The lines that pass the filter, one per line.</summary>
        public string AllText()
        {
            return string.Join(Environment.NewLine, Visible().Select(e => e.ToString()));
        }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            _scroll = Math.Max(0, _scroll + Math.Sign(e.Delta) * 3);
            Invalidate();
        }

        private Color ChannelColor(LogChannel c)
        {
            switch (c)
            {
                case LogChannel.Error:       return P.Negative;
                case LogChannel.Warning:
                case LogChannel.Liquidation: return P.AccentText;
                case LogChannel.Signal:
                case LogChannel.Execution:   return P.Positive;
                default:                     return P.TextSecondary;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(P.BgSurface);
            List<ApplicationLogEntry> lines = Visible();
            int fit = Math.Max(1, (Height - 8) / LineH);
            _scroll = Math.Min(_scroll, Math.Max(0, lines.Count - fit));
            int first = Math.Max(0, lines.Count - fit - _scroll);
            int y = 4;
            for (int i = first; i < lines.Count && i < first + fit; i++, y += LineH)
            {
                ApplicationLogEntry l = lines[i];
                DrawTextLeft(g, l.TimeUtc.ToString("HH:mm:ss"), Theme.Theme.Fonts.MonoSmall, P.TextMuted, new Rectangle(12, y, 70, LineH));
                DrawTextLeft(g, l.Channel.ToString().ToUpperInvariant(), Theme.Theme.Fonts.MonoSmall, ChannelColor(l.Channel), new Rectangle(84, y, 96, LineH));
                DrawTextLeft(g, l.Message, Theme.Theme.Fonts.MonoSmall, P.TextPrimary, new Rectangle(182, y, Width - 194, LineH));
            }
        }
    }

    /// <summary>Status-rail switch for Auto Execute. A click asks (ToggleRequested); the owner sets IsOn.</summary>
    [ToolboxItem(true)]
    public class AutoExecuteSwitch : ThemedControl
    {
        private bool _on;
        public event EventHandler ToggleRequested;

        public AutoExecuteSwitch()
        {
            Size = new Size(150, 24);
            Cursor = Cursors.Hand;
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsOn { get { return _on; } set { _on = value; Invalidate(); } }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (Enabled) Raise(ToggleRequested);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);
            var track = new Rectangle(0, (Height - 18) / 2, 34, 18);
            using (GraphicsPath path = Theme.Theme.RoundedRect(track, 9))
            using (var b = new SolidBrush(_on ? P.Negative : P.BgRaised))
            using (var pen = new Pen(_on ? P.Negative : P.BorderStrong))
            {
                g.FillPath(b, path);
                g.DrawPath(pen, path);
            }
            using (var knob = new SolidBrush(_on ? Color.White : P.TextMuted))
                g.FillEllipse(knob, _on ? track.Right - 15 : track.X + 3, track.Y + 3, 12, 12);
            DrawTextLeft(g, "Auto Execute", Theme.Theme.Fonts.Body, P.TextSecondary, new Rectangle(42, 0, Width - 42, Height));
            int x = 42 + Measure("Auto Execute", Theme.Theme.Fonts.Body).Width + 6;
            DrawTextLeft(g, _on ? "ON" : "OFF", Theme.Theme.Fonts.BodySemibold, _on ? P.Negative : P.TextMuted,
                         new Rectangle(x, 0, Math.Max(0, Width - x), Height));
        }
    }

    /// <summary>Status-rail scheduler: state and interval, with start / pause / resume / stop.</summary>
    [ToolboxItem(true)]
    public class SchedulerRailSegment : ThemedControl
    {
        private readonly ThemedButton _start = new ThemedButton { Text = "Start", Variant = ButtonVariant.Ghost };
        private readonly ThemedButton _pause = new ThemedButton { Text = "Pause", Variant = ButtonVariant.Ghost };
        private readonly ThemedButton _resume = new ThemedButton { Text = "Resume", Variant = ButtonVariant.Ghost };
        private readonly ThemedButton _stop = new ThemedButton { Text = "Stop", Variant = ButtonVariant.Ghost };
        private SchedulerState _state = SchedulerState.Stopped;
        private int _interval;

        public event EventHandler StartClicked, PauseClicked, ResumeClicked, StopClicked;

        public SchedulerRailSegment()
        {
            Size = new Size(190, 32);
            foreach (ThemedButton b in new[] { _start, _pause, _resume, _stop }) { b.Size = new Size(50, 24); Controls.Add(b); }
            _start.Click += delegate { Raise(StartClicked); };
            _pause.Click += delegate { Raise(PauseClicked); };
            _resume.Click += delegate { Raise(ResumeClicked); };
            _stop.Click += delegate { Raise(StopClicked); };
            LayoutButtons();
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public SchedulerState State { get { return _state; } set { _state = value; LayoutButtons(); Invalidate(); } }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int IntervalSeconds { get { return _interval; } set { _interval = value; Invalidate(); } }

        private void LayoutButtons()
        {
            _start.Visible = _state == SchedulerState.Stopped;
            _pause.Visible = _state == SchedulerState.Running;
            _resume.Visible = _state == SchedulerState.Paused;
            _stop.Visible = _state != SchedulerState.Stopped;
            int x = Width - 4;
            foreach (ThemedButton b in new[] { _stop, _resume, _pause, _start })
            {
                if (!b.Visible) continue;
                x -= b.Width;
                b.Location = new Point(x, (Height - b.Height) / 2);
                x -= 4;
            }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutButtons(); }

        public override void ApplyTheme()
        {
            foreach (Control c in Controls) c.Invalidate();
            base.ApplyTheme();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);
            Color c = _state == SchedulerState.Running ? P.Positive : _state == SchedulerState.Paused ? P.AccentText : P.Negative;
            DrawTextLeft(g, "Scheduler", Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(0, 0, 90, 14));
            using (var dot = new SolidBrush(c)) g.FillEllipse(dot, 0, 19, 7, 7);
            DrawTextLeft(g, _state + (_state == SchedulerState.Running && _interval > 0 ? " · " + _interval + "s" : ""),
                         Theme.Theme.Fonts.BodySemibold, c, new Rectangle(11, 14, 90, 18));
        }
    }

    /// <summary>Navigation-rail entry: glyph and title; the active one is highlighted.</summary>
    [ToolboxItem(true)]
    public class NavigationButton : ThemedControl
    {
        private string _glyph;
        private bool _active, _hover;

        public NavigationButton()
        {
            Size = new Size(222, 36);
            Cursor = Cursors.Hand;
        }

        [Category("Appearance")]
        public override string Text { get { return base.Text; } set { base.Text = value; Invalidate(); } }
        [Category("Appearance")]
        public string Glyph { get { return _glyph; } set { _glyph = value; Invalidate(); } }
        [Browsable(false)]
        public Type ScreenType { get; set; }
        [Browsable(false)]
        public bool IsActive { get { return _active; } set { _active = value; Invalidate(); } }

        protected override void OnMouseEnter(EventArgs e) { _hover = true;  Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);
            var r = new Rectangle(6, 2, Width - 12, Height - 4);
            if (_active || _hover)
                using (GraphicsPath path = Theme.Theme.RoundedRect(r, 4))
                using (var b = new SolidBrush(P.BgRaised)) g.FillPath(b, path);
            if (_active) using (var bar = new SolidBrush(P.Accent)) g.FillRectangle(bar, 6, 8, 3, Height - 16);
            Color c = _active ? P.TextPrimary : P.TextSecondary;
            DrawTextCenter(g, _glyph, Theme.Theme.Fonts.Glyph, _active ? P.Accent : c, new Rectangle(14, 0, 24, Height));
            DrawTextLeft(g, Text, _active ? Theme.Theme.Fonts.BodySemibold : Theme.Theme.Fonts.Body, c, new Rectangle(46, 0, Width - 52, Height));
        }
    }

    /// <summary>Navigation-rail group header; a click flips Expanded before Click is raised.</summary>
    [ToolboxItem(true)]
    public class NavGroupHeader : ThemedControl
    {
        private bool _expanded = true;

        public NavGroupHeader()
        {
            Size = new Size(222, 28);
            Cursor = Cursors.Hand;
        }

        [Category("Appearance")]
        public override string Text { get { return base.Text; } set { base.Text = value; Invalidate(); } }

        [Category("Behavior"), DefaultValue(true)]
        public bool Expanded { get { return _expanded; } set { _expanded = value; Invalidate(); } }

        protected override void OnClick(EventArgs e)
        {
            Expanded = !_expanded;
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);
            DrawTextLeft(g, (Text ?? "").ToUpperInvariant(), Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(16, 0, Width - 48, Height));
            DrawTextCenter(g, _expanded ? "\uE70D" : "\uE76C", Theme.Theme.Fonts.GlyphSmall, P.TextMuted, new Rectangle(Width - 32, 0, 20, Height));
        }
    }
}
