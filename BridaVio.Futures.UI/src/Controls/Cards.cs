/*
 * Owner-drawn WinForms cards for the dashboard, each derived from ThemedControl and painted with
 * its palette P and the Theme font and shape helpers. ChartCard, LedgerPanel, FunnelCard,
 * BotRuntimeCard and PackageCard first clear to the parent's back colour, then fill and outline a
 * rounded rectangle, so the corners blend into what lies behind; DetailPanel instead fills flat
 * and draws a left border. The Bind and Set methods and the appearance properties store their
 * values and call Invalidate, so OnPaint only reads stored state. DetailPanel's close glyph and
 * BotRuntimeCard's buttons reach the host as events sent through Raise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.UI.Controls
{
    /// <summary>
    /// Card container: title and subtitle on top, optional footer line with caption (left) and
    /// legend (right). Children sit inside Padding.
    /// </summary>
    [ToolboxItem(true)]
    public class ChartCard : ThemedControl
    {
        /// <summary>
        /// Null or empty strings are passed to the draw helpers as they are; only the subtitle is
        /// skipped when empty.
        /// </summary>
        private string _title, _subtitle, _caption, _legend;
        private bool _footer = true;

        public ChartCard()
        {
            Size = new Size(460, 260);
            // The top padding of 44 and the bottom padding of 32 keep docked children clear of the
            // title band drawn at y 12 and the footer rule at Height - 28.
            Padding = new Padding(16, 44, 16, 32);
        }

        [Category("Appearance")] public string Title { get { return _title; } set { _title = value; Invalidate(); } }
        [Category("Appearance")] public string Subtitle { get { return _subtitle; } set { _subtitle = value; Invalidate(); } }
        [Category("Appearance")] public string Caption { get { return _caption; } set { _caption = value; Invalidate(); } }
        [Category("Appearance")] public string Legend { get { return _legend; } set { _legend = value; Invalidate(); } }
        [Category("Appearance"), DefaultValue(true)] public bool Footer { get { return _footer; } set { _footer = value; Invalidate(); } }

        public override void ApplyTheme()
        {
            // Child controls that leave BackColor unset take it from the card, so they match the
            // surface fill.
            BackColor = P.BgSurface;
            base.ApplyTheme();
        }

        /// <summary>
        /// Painting the frame in OnPaintBackground puts it beneath both the child controls and
        /// anything a derived card draws in OnPaint.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : P.BgApp);
            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 4))
            {
                using (var fill = new SolidBrush(P.BgSurface)) g.FillPath(fill, path);
                using (var pen = new Pen(P.BorderSubtle)) g.DrawPath(pen, path);
            }
            DrawTextLeft(g, _title, Theme.Theme.Fonts.SectionTitle, P.TextPrimary, new Rectangle(16, 12, Width - 32, 22));
            if (!string.IsNullOrEmpty(_subtitle))
            {
                // The subtitle starts 10 px after the measured title: a title 120 px wide puts it
                // at x 146. Its width is clamped at zero on narrow cards.
                int x = 16 + Measure(_title, Theme.Theme.Fonts.SectionTitle).Width + 10;
                DrawTextLeft(g, _subtitle, Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(x, 12, Math.Max(0, Width - x - 16), 22));
            }
            // With the footer off, only the header is drawn, but Padding still reserves the bottom
            // 32 px.
            if (!_footer) return;
            using (var pen = new Pen(P.BorderSubtle)) g.DrawLine(pen, 16, Height - 28, Width - 16, Height - 28);
            // The footer splits at the middle. On a 460 px card the caption gets x 16 to 246, and
            // the right-aligned legend gets x 230 to 444.
            DrawTextLeft(g, _caption, Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(16, Height - 26, Width / 2, 22));
            DrawTextRight(g, _legend, Theme.Theme.Fonts.Caption, P.TextSecondary, new Rectangle(Width / 2, Height - 26, Width / 2 - 16, 22));
        }
    }

    /// <summary>One figure of a LedgerPanel.</summary>
    public class LedgerCluster
    {
        public string Label { get; set; }
        public string Value { get; set; }
        public string Secondary { get; set; }
        public string Suffix { get; set; }
        public MetricTone Tone { get; set; }
        public MetricTone SuffixTone { get; set; }
        /// <summary>Drawn larger (the leading figure).</summary>
        public bool Hero { get; set; }
    }

    /// <summary>Key figures: a top row of clusters over a grid of smaller ones.</summary>
    [ToolboxItem(true)]
    public class LedgerPanel : ThemedControl
    {
        /// <summary>
        /// Both lists are held by reference from Bind, so edits made to them later show on the next
        /// paint.
        /// </summary>
        private List<LedgerCluster> _top = new List<LedgerCluster>();
        private List<LedgerCluster> _bottom = new List<LedgerCluster>();
        private int _bottomColumns = 6;

        public LedgerPanel() { Size = new Size(900, 196); }

        [Category("Appearance"), DefaultValue(6)]
        public int BottomColumns { get { return _bottomColumns; } set { _bottomColumns = Math.Max(1, value); Invalidate(); } }

        public void Bind(List<LedgerCluster> top, List<LedgerCluster> bottom)
        {
            _top = top ?? new List<LedgerCluster>();
            _bottom = bottom ?? new List<LedgerCluster>();
            Invalidate();
        }

        /// <summary>
        /// Warning uses the accent text colour. Any tone other than Positive, Negative and Warning
        /// draws in the primary text colour.
        /// </summary>
        private Color ToneColor(MetricTone t)
        {
            switch (t)
            {
                case MetricTone.Positive: return P.Positive;
                case MetricTone.Negative: return P.Negative;
                case MetricTone.Warning:  return P.AccentText;
                default:                  return P.TextPrimary;
            }
        }

        /// <summary>
        /// Stacks a 16 px label, a value band and an optional 16 px secondary line. The value band
        /// is 20 px in the grid, 26 px in the top row and 32 px for a hero.
        /// </summary>
        private void DrawCluster(Graphics g, LedgerCluster c, Rectangle r, bool small)
        {
            DrawTextLeft(g, c.Label, Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(r.X, r.Y, r.Width, 16));
            Font vf = small ? Theme.Theme.Fonts.BodySemibold : Theme.Theme.Fonts.KeyFigure;
            int vh = small ? 20 : (c.Hero ? 32 : 26);
            // A hero in the top row gets a font 1.4 times the key-figure size, created on each
            // paint. The finally block disposes it under the same condition, so the shared theme
            // fonts are never disposed.
            if (c.Hero && !small) vf = new Font(vf.FontFamily, vf.Size * 1.4f, vf.Style);
            try
            {
                DrawTextLeft(g, c.Value, vf, ToneColor(c.Tone), new Rectangle(r.X, r.Y + 16, r.Width, vh));
                if (!string.IsNullOrEmpty(c.Suffix))
                {
                    // The suffix follows the measured value plus a 6 px gap: a value 80 px wide
                    // puts it at r.X + 86.
                    int vw = Measure(c.Value, vf).Width + 6;
                    DrawTextLeft(g, c.Suffix, Theme.Theme.Fonts.BodySemibold, ToneColor(c.SuffixTone),
                                 new Rectangle(r.X + vw, r.Y + 16, Math.Max(0, r.Width - vw), vh));
                }
            }
            finally { if (c.Hero && !small) vf.Dispose(); }
            if (!string.IsNullOrEmpty(c.Secondary))
                DrawTextLeft(g, c.Secondary, Theme.Theme.Fonts.Caption, P.TextSecondary, new Rectangle(r.X, r.Y + 16 + vh, r.Width, 16));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : P.BgApp);
            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 4))
            {
                using (var fill = new SolidBrush(P.BgSurface)) g.FillPath(fill, path);
                using (var pen = new Pen(P.BorderSubtle)) g.DrawPath(pen, path);
            }
            const int pad = 16;
            // Without a bottom grid, the top row takes the full inner height; otherwise it gets an
            // 84 px band.
            int topH = _bottom.Count == 0 ? Height - pad * 2 : 84;
            if (_top.Count > 0)
            {
                // Top columns share the inner width evenly: 900 px and three clusters give w 289,
                // so each cluster is 273 px wide. A divider sits 8 px left of every cluster after
                // the first.
                int w = (Width - pad * 2) / _top.Count;
                for (int i = 0; i < _top.Count; i++)
                {
                    if (i > 0) using (var pen = new Pen(P.BorderSubtle)) g.DrawLine(pen, pad + i * w - 8, pad, pad + i * w - 8, pad + topH - 8);
                    DrawCluster(g, _top[i], new Rectangle(pad + i * w, pad, w - 16, topH), false);
                }
            }
            if (_bottom.Count == 0) return;
            int y0 = pad + topH;
            using (var pen = new Pen(P.BorderSubtle)) g.DrawLine(pen, pad, y0 - 4, Width - pad, y0 - 4);
            // Grid cells fill row by row, 44 px per row. At 900 px and six columns cw is 144, so
            // cluster 10 sits in column 4, row 1, at x 592 and y 148.
            int cw = (Width - pad * 2) / _bottomColumns;
            for (int i = 0; i < _bottom.Count; i++)
            {
                int col = i % _bottomColumns, row = i / _bottomColumns;
                DrawCluster(g, _bottom[i], new Rectangle(pad + col * cw, y0 + 4 + row * 44, cw - 12, 40), true);
            }
        }
    }

    /// <summary>Stages of a pipeline as a row of counts; one stage is highlighted; a footer line below.</summary>
    [ToolboxItem(true)]
    public class FunnelCard : ThemedControl
    {
        private string _title;
        private string[] _labels = new string[0], _values = new string[0];
        /// <summary>
        /// -1, or any index outside the labels, highlights no stage.
        /// </summary>
        private int _highlight = -1;
        private string _footer;

        public FunnelCard() { Size = new Size(900, 128); }

        [Category("Appearance")] public string Title { get { return _title; } set { _title = value; Invalidate(); } }

        public void Bind(string[] labels, string[] values, int highlight, string footer)
        {
            // The labels set the number of stages. Missing values draw as empty and surplus values
            // are ignored.
            _labels = labels ?? new string[0];
            _values = values ?? new string[0];
            _highlight = highlight;
            _footer = footer;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : P.BgApp);
            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 4))
            {
                using (var fill = new SolidBrush(P.BgSurface)) g.FillPath(fill, path);
                using (var pen = new Pen(P.BorderSubtle)) g.DrawPath(pen, path);
            }
            DrawTextLeft(g, _title, Theme.Theme.Fonts.SectionTitle, P.TextPrimary, new Rectangle(16, 10, Width - 32, 22));
            int n = _labels.Length;
            if (n > 0)
            {
                // At 900 px and four stages w is 217, so each box is 205 px wide, leaving a 12 px
                // gap that holds the separator.
                int w = (Width - 32) / n;
                for (int i = 0; i < n; i++)
                {
                    var r = new Rectangle(16 + i * w, 40, w - 12, 48);
                    // The highlighted stage gets the neutral fill and an accent-coloured value.
                    bool hi = i == _highlight;
                    using (GraphicsPath sp = Theme.Theme.RoundedRect(r, 3))
                    using (var b = new SolidBrush(hi ? P.NeutralBg : P.BgRaised)) g.FillPath(b, sp);
                    DrawTextLeft(g, _labels[i], Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(r.X + 10, r.Y + 4, r.Width - 20, 16));
                    DrawTextLeft(g, i < _values.Length ? _values[i] : "", Theme.Theme.Fonts.SectionTitle,
                                 hi ? P.AccentText : P.TextPrimary, new Rectangle(r.X + 10, r.Y + 20, r.Width - 20, 24));
                    // Separators sit between stages only, with none after the last.
                    if (i < n - 1)
                        DrawTextCenter(g, "›", Theme.Theme.Fonts.SectionTitle, P.TextMuted, new Rectangle(r.Right, r.Y, 12, r.Height));
                }
            }
            DrawTextLeft(g, _footer, Theme.Theme.Fonts.Caption, P.TextSecondary, new Rectangle(16, Height - 30, Width - 32, 22));
        }
    }

    /// <summary>Side panel with the details of one signal and a close button.</summary>
    [ToolboxItem(true)]
    public class DetailPanel : ThemedControl
    {
        private AdvisorySignal _s;
        public event EventHandler CloseRequested;

        public DetailPanel() { Size = new Size(320, 600); }

        public void Bind(AdvisorySignal signal)
        {
            _s = signal;
            Invalidate();
        }

        /// <summary>
        /// Recomputed from Width on every use, so painting, hover and click agree after a resize.
        /// </summary>
        private Rectangle CloseRect { get { return new Rectangle(Width - 36, 10, 24, 24); } }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only a click inside the close glyph's square raises CloseRequested; the panel does
            // not hide itself.
            if (CloseRect.Contains(e.Location)) Raise(CloseRequested);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = CloseRect.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(P.BgSurface);
            using (var pen = new Pen(P.BorderSubtle)) g.DrawLine(pen, 0, 0, 0, Height);
            DrawTextCenter(g, "×", Theme.Theme.Fonts.SectionTitle, P.TextSecondary, CloseRect);
            if (_s == null)
            {
                // With no signal, only the close glyph and this placeholder are drawn.
                DrawTextCenter(g, "No signal selected", Theme.Theme.Fonts.Body, P.TextMuted, ClientRectangle);
                return;
            }
            // Any direction other than Long is labelled SHORT in the negative colour.
            bool lng = _s.Direction == FuturesSide.Long;
            DrawTextLeft(g, _s.Symbol + "  " + (lng ? "LONG" : "SHORT"), Theme.Theme.Fonts.SectionTitle,
                         lng ? P.Positive : P.Negative, new Rectangle(16, 10, Width - 56, 24));
            DrawTextLeft(g, _s.CreatedAtUtc.ToString("yyyy-MM-dd HH:mm:ss") + " UTC · " + _s.Timeframe, Theme.Theme.Fonts.Caption,
                         P.TextMuted, new Rectangle(16, 34, Width - 32, 16));

            // Rows are drawn in list order. Quantity shows FinalExecutionQty with three decimals
            // and no fallback. The PnL row is coloured later by matching its key text, so renaming
            // that key drops its sign colour.
            var rows = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Entry", Theme.Theme.Money(_s.Entry)),
                new KeyValuePair<string, string>("Confidence", _s.Confidence + "%"),
                new KeyValuePair<string, string>("Gate", _s.Gate + (string.IsNullOrEmpty(_s.GateReason) ? "" : " · " + _s.GateReason)),
                new KeyValuePair<string, string>("Take profit 1", Theme.Theme.Money(_s.TakeProfit1)),
                new KeyValuePair<string, string>("Take profit 2", Theme.Theme.Money(_s.TakeProfit2)),
                new KeyValuePair<string, string>("Soft stop", Theme.Theme.Money(_s.SoftStopLoss)),
                new KeyValuePair<string, string>("Hard stop", Theme.Theme.Money(_s.HardStopLoss)),
                new KeyValuePair<string, string>("Quantity", _s.FinalExecutionQty.ToString("0.000")),
                new KeyValuePair<string, string>("Margin", Theme.Theme.Money(_s.MarginUsed)),
                new KeyValuePair<string, string>("Executed", _s.ExecutedOnBinance ? "Yes" + (string.IsNullOrEmpty(_s.OrderId) ? "" : " · " + _s.OrderId)
                                                                                  : "No" + (string.IsNullOrEmpty(_s.ExecutionSkippedReason) ? "" : " · " + _s.ExecutionSkippedReason)),
                new KeyValuePair<string, string>("Status", _s.Status + " · " + _s.Outcome + (string.IsNullOrEmpty(_s.HitLevel) ? "" : " · " + _s.HitLevel)),
                new KeyValuePair<string, string>("Closed", _s.ClosedAtUtc.HasValue ? _s.ClosedAtUtc.Value.ToString("yyyy-MM-dd HH:mm") : "—"),
                new KeyValuePair<string, string>("PnL", Theme.Theme.Money(_s.Pnl, true)),
            };
            int y = 60;
            using (var pen = new Pen(P.BorderSubtle)) g.DrawLine(pen, 16, y, Width - 16, y);
            y += 8;
            foreach (var kv in rows)
            {
                DrawTextLeft(g, kv.Key, Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(16, y, 110, 22));
                // PnL takes the positive colour above zero, the negative colour below zero and the
                // primary colour at zero.
                Color c = kv.Key == "PnL" ? (_s.Pnl > 0 ? P.Positive : _s.Pnl < 0 ? P.Negative : P.TextPrimary) : P.TextPrimary;
                DrawTextLeft(g, kv.Value, Theme.Theme.Fonts.Body, c, new Rectangle(126, y, Width - 142, 22));
                y += 24;
            }
            // A null or empty Rationale leaves out the whole section, heading included.
            if (_s.Rationale == null || _s.Rationale.Length == 0) return;
            y += 8;
            DrawTextLeft(g, "Rationale", Theme.Theme.Fonts.BodySemibold, P.TextPrimary, new Rectangle(16, y, Width - 32, 20));
            y += 22;
            foreach (string line in _s.Rationale)
            {
                // Each rationale line gets a fixed 36 px box, word-wrapped and ended with an
                // ellipsis when too long. The loop stops only once y passes the bottom, so the
                // last line drawn can be clipped.
                var r = new Rectangle(16, y, Width - 32, 36);
                TextRenderer.DrawText(g, "• " + line, Theme.Theme.Fonts.Caption, r, P.TextSecondary,
                                      TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                y += 36;
                if (y > Height) break;
            }
        }
    }

    /// <summary>Bot runtime: scheduler state and last/next cycle, with start/pause/resume/stop/run buttons.</summary>
    [ToolboxItem(true)]
    public class BotRuntimeCard : ThemedControl
    {
        private readonly ThemedButton _start = new ThemedButton { Text = "Start", Variant = ButtonVariant.Primary };
        private readonly ThemedButton _pause = new ThemedButton { Text = "Pause", Variant = ButtonVariant.Secondary };
        private readonly ThemedButton _resume = new ThemedButton { Text = "Resume", Variant = ButtonVariant.Primary };
        private readonly ThemedButton _stop = new ThemedButton { Text = "Stop", Variant = ButtonVariant.Danger };
        private readonly ThemedButton _run = new ThemedButton { Text = "Run analysis now", Variant = ButtonVariant.Secondary };
        private SchedulerState _state = SchedulerState.Stopped;
        private int _interval;
        private bool _auto;
        private BotRuntimeStatus _status;

        public event EventHandler StartClicked, PauseClicked, ResumeClicked, StopClicked, RunClicked;

        public BotRuntimeCard()
        {
            Size = new Size(480, 356);
            // All five buttons are added once and sized 96 x 32, and Run is then widened to 150.
            // LayoutButtons decides which of them show.
            foreach (ThemedButton b in new[] { _start, _pause, _resume, _stop, _run }) { b.Size = new Size(96, 32); Controls.Add(b); }
            _run.Width = 150;
            // Clicks are only passed on as card events and the card changes no state, so the host
            // must call SetScheduler or SetStatus for the buttons to switch.
            _start.Click += delegate { Raise(StartClicked); };
            _pause.Click += delegate { Raise(PauseClicked); };
            _resume.Click += delegate { Raise(ResumeClicked); };
            _stop.Click += delegate { Raise(StopClicked); };
            _run.Click += delegate { Raise(RunClicked); };
            LayoutButtons();
        }

        [Category("Behavior"), DefaultValue(true)]
        public bool RunEnabled { get { return _run.Enabled; } set { _run.Enabled = value; } }

        public void SetAutoExecute(bool on) { _auto = on; Invalidate(); }

        public void SetScheduler(SchedulerState state, int intervalSeconds)
        {
            _state = state;
            _interval = intervalSeconds;
            LayoutButtons();
            Invalidate();
        }

        public void SetStatus(BotRuntimeStatus status)
        {
            _status = status;
            // A null status keeps the last state, interval and auto flag, but drops the status
            // lines from the next paint.
            if (status != null) { _state = status.Scheduler; _interval = status.IntervalSeconds; _auto = status.AutoExecute; }
            LayoutButtons();
            Invalidate();
        }

        private void LayoutButtons()
        {
            // Stopped shows Start; Running shows Pause and Stop; Paused shows Resume and Stop. Run
            // is never hidden here. Buttons whose Visible reads true are placed left to right, 8
            // px apart, 48 px above the bottom.
            _start.Visible = _state == SchedulerState.Stopped;
            _pause.Visible = _state == SchedulerState.Running;
            _resume.Visible = _state == SchedulerState.Paused;
            _stop.Visible = _state != SchedulerState.Stopped;
            int y = Height - 48, x = 16;
            foreach (ThemedButton b in new[] { _start, _pause, _resume, _stop, _run })
            {
                if (!b.Visible) continue;
                b.Location = new Point(x, y);
                x += b.Width + 8;
            }
        }

        /// <summary>
        /// The button row depends on Height, so it is laid out again on every resize.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutButtons(); }

        public override void ApplyTheme()
        {
            // Child buttons paint themselves, so they are invalidated to pick up the new palette.
            foreach (Control c in Controls) c.Invalidate();
            base.ApplyTheme();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : P.BgApp);
            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 4))
            {
                using (var fill = new SolidBrush(P.BgSurface)) g.FillPath(fill, path);
                using (var pen = new Pen(P.BorderSubtle)) g.DrawPath(pen, path);
            }
            DrawTextLeft(g, "Bot runtime", Theme.Theme.Fonts.SectionTitle, P.TextPrimary, new Rectangle(16, 12, Width - 32, 22));
            // Running draws in the positive colour, Paused in the accent text colour, and any
            // other state in the negative colour.
            Color sc = _state == SchedulerState.Running ? P.Positive : _state == SchedulerState.Paused ? P.AccentText : P.Negative;
            using (var dot = new SolidBrush(sc)) g.FillEllipse(dot, 16, 50, 8, 8);
            // Running every 60 seconds reads "Running · every 60s"; an interval of zero or less
            // leaves the suffix off.
            DrawTextLeft(g, _state + (_interval > 0 ? " · every " + _interval + "s" : ""), Theme.Theme.Fonts.BodySemibold, sc,
                         new Rectangle(30, 44, Width - 46, 20));

            var lines = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Auto Execute", _auto ? "ON" : "OFF"),
            };
            if (_status != null)
            {
                lines.Add(new KeyValuePair<string, string>("Last cycle", _status.LastCycleUtc.HasValue
                    ? _status.LastCycleUtc.Value.ToString("HH:mm:ss") + " UTC" + (_status.LastCycleDuration.HasValue ? " · " + _status.LastCycleDuration.Value.TotalSeconds.ToString("0.0") + "s" : "") : "—"));
                lines.Add(new KeyValuePair<string, string>("Next cycle", _status.NextCycleUtc.HasValue ? _status.NextCycleUtc.Value.ToString("HH:mm:ss") + " UTC" : "—"));
                lines.Add(new KeyValuePair<string, string>("Cycles", _status.CyclesOk + " ok · " + _status.CyclesFailed + " failed"));
                // Hours are the truncated total and minutes the remainder: 27 hours 5 minutes of
                // uptime reads 27h 5m.
                lines.Add(new KeyValuePair<string, string>("Uptime", (int)_status.Uptime.TotalHours + "h " + _status.Uptime.Minutes + "m"));
                lines.Add(new KeyValuePair<string, string>("Model", (_status.Model ?? "—") + " · " + (_status.Timeframe ?? "—")));
                if (_status.DailyPauseTriggered) lines.Add(new KeyValuePair<string, string>("Daily pause", "Triggered"));
            }
            int y = 74;
            foreach (var kv in lines)
            {
                // Lines stop 80 px above the bottom, clear of the button row at Height - 48.
                if (y > Height - 80) break;
                DrawTextLeft(g, kv.Key, Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(16, y, 120, 22));
                // Auto Execute ON is drawn in the negative colour; OFF and all other values use
                // the primary colour.
                Color c = kv.Key == "Auto Execute" && _auto ? P.Negative : P.TextPrimary;
                DrawTextLeft(g, kv.Value, Theme.Theme.Fonts.Body, c, new Rectangle(136, y, Width - 152, 22));
                y += 24;
            }
        }
    }

    /// <summary>Licence package choice: name, price and period; Selected draws the accent border.</summary>
    [ToolboxItem(true)]
    public class PackageCard : ThemedControl
    {
        private string _name, _price, _period;
        private bool _selected;

        public PackageCard()
        {
            Size = new Size(180, 96);
            // Only the hand cursor marks the card as clickable; the host sets the selection
            // through Selected.
            Cursor = Cursors.Hand;
        }

        [Category("Appearance")] public string PackageName { get { return _name; } set { _name = value; Invalidate(); } }
        [Category("Appearance")] public string Price { get { return _price; } set { _price = value; Invalidate(); } }
        [Category("Appearance")] public string Period { get { return _period; } set { _period = value; Invalidate(); } }
        [Category("Appearance"), DefaultValue(false)] public bool Selected { get { return _selected; } set { _selected = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : P.BgApp);
            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 4))
            {
                // Selected swaps in the neutral fill, a 2 px accent border and an accent-coloured
                // price.
                using (var fill = new SolidBrush(_selected ? P.NeutralBg : P.BgRaised)) g.FillPath(fill, path);
                using (var pen = new Pen(_selected ? P.Accent : P.BorderSubtle, _selected ? 2f : 1f)) g.DrawPath(pen, path);
            }
            DrawTextLeft(g, _name, Theme.Theme.Fonts.BodySemibold, P.TextPrimary, new Rectangle(14, 10, Width - 28, 20));
            DrawTextLeft(g, _price, Theme.Theme.Fonts.KeyFigure, _selected ? P.AccentText : P.TextPrimary, new Rectangle(14, 34, Width - 28, 30));
            DrawTextLeft(g, _period, Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(14, 66, Width - 28, 18));
        }
    }
}
