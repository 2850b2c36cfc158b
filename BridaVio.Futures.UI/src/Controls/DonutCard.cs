/*
 * Three hand-painted card controls: a donut of category values, a horizontal ratio bar with a
 * warning marker, and an open-position card with a header, a six-column key-value grid, a
 * price-level line and a four-column safety strip. Data arrives through Bind methods or property
 * setters, and each of them calls Invalidate so the next OnPaint redraws from stored fields. Each
 * OnPaint recomputes its whole layout from the current Width and Height, starting with a rounded
 * surface over a background cleared to the parent's color. PositionCard also hosts two buttons,
 * places them in OnResize and re-raises their clicks as its own events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BridaVio.Futures.UI.Controls
{
    /// <summary>Donut chart with one band per category (allocation).</summary>
    [ToolboxItem(true)]
    public class DonutCard : ThemedControl
    {
        private string _title = "Allocation";
        private string _subtitle;
        /// <summary>
        /// Item2 is the slice value and Item3 its band color; negative values count as zero when
        /// the donut is painted.
        /// </summary>
        private readonly List<Tuple<string, double, Color>> _slices = new List<Tuple<string, double, Color>>();
        private string _legend;

        public DonutCard()
        {
            Size = new Size(460, 250);
        }

        [Category("Appearance")]
        public string Title
        {
            get => _title;
            set { _title = value; Invalidate(); }
        }

        [Category("Appearance")]
        public string Subtitle
        {
            get => _subtitle;
            set { _subtitle = value; Invalidate(); }
        }

        /// <summary>Replaces slices. Legend appears below the donut when non-empty.</summary>
        public void Bind(IEnumerable<Tuple<string, double, Color>> slices, string legend)
        {
            // Clearing first means each call replaces the whole set, and the slices are copied
            // into the list, so later changes to the caller's sequence only show after another
            // Bind.
            _slices.Clear();
            _slices.AddRange(slices);
            _legend = legend;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing to the parent's back color lets the area outside the rounded corners blend
            // with whatever the card sits on.
            g.Clear(Parent != null ? Parent.BackColor : P.BgApp);

            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 4))
            {
                using (SolidBrush fill = new SolidBrush(P.BgSurface)) g.FillPath(fill, path);
                using (Pen stroke = new Pen(P.BorderSubtle)) g.DrawPath(stroke, path);
            }

            DrawTextLeft(g, _title, Theme.Theme.Fonts.SectionTitle, P.TextPrimary, new Rectangle(16, 12, 200, 22));
            // The subtitle starts 10px after the measured title width, so it follows the title
            // however long that is.
            if (!string.IsNullOrEmpty(_subtitle)) DrawTextLeft(g, _subtitle, Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(16 + Measure(_title, Theme.Theme.Fonts.SectionTitle).Width + 10, 12, 300, 22));

            using (Pen sep = new Pen(P.BorderSubtle)) g.DrawLine(sep, 16, 40, Width - 16, 40);

            double total = 0;
            // The total uses the same zero clamp as the sweep calculation, so negative slices
            // neither shrink the ring nor draw.
            foreach (Tuple<string, double, Color> s in _slices) total += Math.Max(0, s.Item2);

            // The diameter fits the width less 16px on each side and the height less 90px for the
            // header and legend, with a 60px floor; at the default 460x250 that gives min(428,
            // 160) = 160, placed at x = 150 and y = 50.
            int r = Math.Min(Width - 32, Height - 90);
            r = Math.Max(60, r);
            Rectangle rect = new Rectangle((Width - r) / 2, 50 + (Height - 90 - r) / 2, r, r);
            if (total <= 0)
            {
                // With no slices, or only non-positive values, a plain ring in the border color is
                // drawn so the card never looks blank.
                using (Pen empty = new Pen(P.BorderSubtle, r * 0.3f)) g.DrawEllipse(empty, Rectangle.Inflate(rect, -(int)(r * 0.15), -(int)(r * 0.15)));
            }
            else
            {
                // GDI+ angles run clockwise from three o'clock, so -90 starts the first band at
                // twelve o'clock.
                float start = -90;
                foreach (Tuple<string, double, Color> s in _slices)
                {
                    // Each band's sweep is its share of 360 degrees; values 30 and 10 give a total
                    // of 40 and sweeps of 270 and 90.
                    float sweep = (float)(Math.Max(0, s.Item2) / total * 360.0);
                    if (sweep <= 0f) continue;
                    // The pen is 0.3r wide and centered on an ellipse inset by 0.15r, so the
                    // band's outer edge meets the square; for r = 160 the pen is 48px wide on a
                    // 112px ellipse, which covers radii 32 to 80.
                    using (Pen band = new Pen(s.Item3, r * 0.3f)) g.DrawArc(band, Rectangle.Inflate(rect, -(int)(r * 0.15), -(int)(r * 0.15)), start, sweep);
                    start += sweep;
                }
            }

            // The legend takes the bottom 28px, which is part of the 90px kept clear when the
            // donut size is chosen.
            if (!string.IsNullOrEmpty(_legend)) DrawTextLeft(g, _legend, Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(16, Height - 28, Width - 32, 20));
        }
    }

    /// <summary>Horizontal bar with warning marker (margin ratio).</summary>
    [ToolboxItem(true)]
    public class RatioBarCard : ThemedControl
    {
        private string _title = "Margin ratio";
        private string _subtitle;
        /// <summary>
        /// Both _ratio and _warn are percentages on a 0-100 scale.
        /// </summary>
        private double _ratio;
        private double _warn = 80;

        public RatioBarCard()
        {
            Size = new Size(460, 200);
        }

        [Category("Appearance")]
        public string Title
        {
            get => _title;
            set { _title = value; Invalidate(); }
        }

        [Category("Appearance")]
        public string Subtitle
        {
            get => _subtitle;
            set { _subtitle = value; Invalidate(); }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double RatioPct
        {
            get => _ratio;
            set { _ratio = value; Invalidate(); }
        }

        [Category("Appearance"), DefaultValue(80.0)]
        public double WarningPct
        {
            get => _warn;
            set { _warn = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : P.BgApp);

            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 4))
            {
                using (SolidBrush surface = new SolidBrush(P.BgSurface)) g.FillPath(surface, path);
                using (Pen stroke = new Pen(P.BorderSubtle)) g.DrawPath(stroke, path);
            }

            DrawTextLeft(g, _title, Theme.Theme.Fonts.SectionTitle, P.TextPrimary, new Rectangle(16, 12, 200, 22));
            if (!string.IsNullOrEmpty(_subtitle)) DrawTextLeft(g, _subtitle, Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(16 + Measure(_title, Theme.Theme.Fonts.SectionTitle).Width + 10, 12, 300, 22));
            using (Pen sep = new Pen(P.BorderSubtle)) g.DrawLine(sep, 16, 40, Width - 16, 40);

            // The track sits 6px below the vertical middle, which leaves room above it for the
            // large percentage figure.
            int barY = Height / 2 + 6;
            int pad = 24;
            int barW = Width - pad * 2;
            using (GraphicsPath bg = Theme.Theme.RoundedRect(new Rectangle(pad, barY - 5, barW, 10), 5))
            using (SolidBrush raised = new SolidBrush(P.BgRaised)) g.FillPath(raised, bg);

            // The ratio is clamped to 0-100 before scaling; with the default width the track is
            // 460 - 48 = 412px, so 50% fills 206px and 130% fills all 412px.
            int val = (int)(barW * Math.Max(0, Math.Min(100, _ratio)) / 100.0);
            // At or above the warning level the fill takes the warning marker's color, from half
            // the warning level it takes the accent color, and below that the positive color; with
            // the default 80 that means 85 -> warning color, 40 to just under 80 -> accent, under
            // 40 -> positive.
            Color fill = _ratio >= _warn ? P.Negative : (_ratio >= _warn / 2 ? P.Accent : P.Positive);
            // A non-zero fill is widened to at least 10px, the diameter of the rounded ends, so a
            // tiny ratio still draws a proper pill shape.
            if (val > 0)
            using (GraphicsPath bar = Theme.Theme.RoundedRect(new Rectangle(pad, barY - 5, Math.Max(10, val), 10), 5))
            using (SolidBrush brush = new SolidBrush(fill)) g.FillPath(brush, bar);

            // Unlike the fill, the marker position is not clamped, so a WarningPct outside 0-100
            // puts the marker beyond the ends of the track.
            int warnX = pad + (int)(barW * _warn / 100.0);
            using (Pen warnPen = new Pen(P.Negative, 2f)) g.DrawLine(warnPen, warnX, barY - 12, warnX, barY + 12);

            // The figure shows the raw, unclamped ratio, so 130% reads as "130.0%" even though the
            // bar stops at full.
            DrawTextLeft(g, _ratio.ToString("0.0") + "%", Theme.Theme.Fonts.KeyFigure, fill, new Rectangle(pad, barY - 44, 200, 26));
            // The right edge at Width - 24 lines this caption up with the end of the track.
            DrawTextRight(g, "warning at " + _warn.ToString("0") + "%", Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(0, barY + 16, Width - 24, 16));
        }
    }

    /// <summary>Open position card: header line, key-value grid, level line and safety strip.</summary>
    [ToolboxItem(true)]
    public class PositionCard : ThemedControl
    {
        /// <summary>
        /// A null position selects the empty state in OnPaint.
        /// </summary>
        private Core.Models.FuturesPosition _p;
        /// <summary>
        /// The mark is held apart from the position so SetMark can update it between binds.
        /// </summary>
        private decimal _mark;
        private readonly ThemedButton _view = new ThemedButton { Variant = ButtonVariant.Ghost, Text = "View signal" };
        private readonly ThemedButton _close = new ThemedButton { Variant = ButtonVariant.Danger, Text = "Close position" };

        public event EventHandler ViewSignalClicked;
        public event EventHandler CloseClicked;
        /// <summary>
        /// Reference time for the position's age; it is only set by Bind, so the age shown does not
        /// advance between binds.
        /// </summary>
        private DateTime _now = DateTime.UtcNow;

        public PositionCard()
        {
            Size = new Size(1100, 300);
            Controls.Add(_view);
            Controls.Add(_close);
            _view.Size = new Size(100, 30);
            _close.Size = new Size(130, 30);
            // Copying the delegate to a local before the null check keeps an unsubscribe on
            // another thread from causing a null call, and the card rather than the button is
            // passed as sender.
            _view.Click += (s, e) => { var h = ViewSignalClicked; if (h != null) h(this, EventArgs.Empty); };
            _close.Click += (s, e) => { var h = CloseClicked; if (h != null) h(this, EventArgs.Empty); };
        }

        [Browsable(false)]
        public Core.Models.FuturesPosition Position => _p;

        /// <summary>Replaces the displayed position (or null for the empty state).</summary>
        public void Bind(Core.Models.FuturesPosition p, decimal? mark, DateTime? nowUtc = null)
        {
            _p = p;
            // An explicit mark wins, then the position's own MarkPrice, then 0 when there is no
            // position.
            _mark = mark ?? (p != null ? p.MarkPrice : 0m);
            _now = nowUtc ?? DateTime.UtcNow;
            Invalidate();
        }

        public void SetMark(decimal mark)
        {
            // Non-positive marks are ignored so the last good price stays on screen.
            if (mark <= 0) return;
            _mark = mark;
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Both buttons are pinned to the right edge: Close is 130px wide with a 16px margin,
            // and View sits 10px to its left at Width - 256.
            _close.Location = new Point(Width - 146, 12);
            _view.Location = new Point(Width - 256, 12);
        }

        public override void ApplyTheme()
        {
            _view.Invalidate();
            _close.Invalidate();
            base.ApplyTheme();
        }

        private decimal UPnl => _p != null ? _p.UnrealizedPnl : 0m;

        /// <summary>
        /// Percentage move from the first price to the second, with a Unicode minus sign; 50000 to
        /// 52500 gives "(+5.00%)", and an empty string if either price is not positive.
        /// </summary>
        private static string Pct(decimal from, decimal to)
        {
            if (from <= 0 || to <= 0) return "";
            decimal v = (to - from) / from * 100m;
            return "(" + (v >= 0 ? "+" : "−") + Math.Abs(v).ToString("0.00") + "%)";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : P.BgApp);

            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 4))
            {
                using (SolidBrush fill = new SolidBrush(P.BgSurface)) g.FillPath(fill, path);
                using (Pen stroke = new Pen(P.BorderSubtle)) g.DrawPath(stroke, path);
            }
            if (_p == null)
            {
                // InDesigner selects a placeholder message, so the control can be drawn without a
                // bound position.
                DrawTextCenter(g, InDesigner ? "PositionCard - bound at runtime" : "No open position",
                    Theme.Theme.Fonts.Body, P.TextMuted, ClientRectangle);
                return;
            }

            const int pad = 16;
            decimal u = UPnl;
            Color uColor = u >= 0 ? P.Positive : P.Negative;

            // Header
            int x = pad;
            DrawTextLeft(g, _p.Symbol, Theme.Theme.Fonts.SectionTitle, P.TextPrimary, new Rectangle(x, 14, 80, 24));
            // x advances through the header, so each piece starts 12px after the measured width of
            // the one before it.
            x += Measure(_p.Symbol, Theme.Theme.Fonts.SectionTitle).Width + 12;
            string side = _p.Side.ToString().ToUpperInvariant();
            int sw = Measure(side, Theme.Theme.Fonts.BodySemibold).Width + 16;
            var sideRect = new Rectangle(x, 16, sw, 20);
            using (GraphicsPath sidePath = Theme.Theme.RoundedRect(sideRect, 10))
            using (SolidBrush sb = new SolidBrush(_p.Side == Core.Enums.FuturesSide.Long ? P.PositiveBg : P.NegativeBg)) g.FillPath(sb, sidePath);
            DrawTextCenter(g, side, Theme.Theme.Fonts.BodySemibold, _p.Side == Core.Enums.FuturesSide.Long ? P.Positive : P.Negative, sideRect);
            x += sw + 12;
            var openAge = _now - _p.OpenTimeUtc;
            // The age is clamped to zero when the open time is later than the reference time.
            if (openAge < TimeSpan.Zero) openAge = TimeSpan.Zero;
            // Hours are not rolled over into days, so an age of 26 hours 5 minutes reads "26h 5m".
            string metaText = _p.Quantity.ToString("0.000") + " BTC  ·  " + _p.Leverage + "×  ·  " + (int)openAge.TotalHours + "h " + openAge.Minutes + "m  ·  ";
            DrawTextLeft(g, metaText, Theme.Theme.Fonts.Body, P.TextSecondary, new Rectangle(x, 14, 300, 24));
            x += Measure(metaText, Theme.Theme.Fonts.Body).Width;
            DrawTextLeft(g, _p.EntryOrderId ?? "", Theme.Theme.Fonts.Mono, P.TextMuted, new Rectangle(x, 14, 160, 24));

            using (Pen sep = new Pen(P.BorderSubtle)) g.DrawLine(sep, pad, 52, Width - pad, 52);

            // Key-value grid
            string[] keys = { "Entry", "Mark", "Liquidation", "Margin", "Notional", "Unrealized" };
            // A non-positive liquidation price shows as a dash rather than a price.
            string[] vals = { Theme.Theme.Money(_p.EntryPrice, false), Theme.Theme.Money(_mark, false), _p.LiquidationPrice > 0 ? Theme.Theme.Money(_p.LiquidationPrice, false) : "—", Theme.Theme.Money(_p.Margin, false), Theme.Theme.Money(_p.Notional, false), Theme.Theme.Money(u, true) };
            // The grid has six equal columns; from the second column on, a divider is drawn 8px
            // left of the column's start.
            int colW = (Width - pad * 2) / 6;
            for (int i = 0; i < 6; i++)
            {
                int cx = pad + i * colW;
                if (i > 0) using (Pen p2 = new Pen(P.BorderSubtle)) g.DrawLine(p2, cx - 8, 64, cx - 8, 100);
                DrawTextLeft(g, keys[i], Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(cx, 62, colW - 12, 14));
                DrawTextLeft(g, vals[i], Theme.Theme.Fonts.KeyFigure, i == 5 ? uColor : P.TextPrimary, new Rectangle(cx, 78, colW - 12, 24));
                if (i == 5)
                {
                    int vw = Measure(vals[i], Theme.Theme.Fonts.KeyFigure).Width;
                    // The unrealized PnL is shown as a percentage of margin: -150 on a margin of
                    // 1000 gives "(−15.0%)", and a zero margin shows nothing instead of dividing
                    // by zero.
                    string pctText = _p.Margin != 0 ? "(" + (u >= 0 ? "+" : "−") + Math.Abs(u / _p.Margin * 100).ToString("0.0") + "%)" : "";
                    DrawTextLeft(g, pctText, Theme.Theme.Fonts.BodySemibold, uColor, new Rectangle(cx + vw + 6, 82, Math.Max(0, colW - vw - 8), 20));
                }
            }
            using (Pen sep = new Pen(P.BorderSubtle)) g.DrawLine(sep, pad, 110, Width - pad, 110);

            // Level line with collision-aware label bands
            DrawTextLeft(g, "Position levels", Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(pad, 118, 400, 14));
            // Only positive prices set the scale, so unset levels do not stretch it toward zero.
            decimal[] priceSet = new[] { _p.LiquidationPrice, _p.HardStopLoss, _p.SoftStopLoss, _p.EntryPrice, _mark, _p.TakeProfit1, _p.TakeProfit2 }.Where(v => v > 0).ToArray();
            decimal lo = priceSet.Length > 0 ? priceSet.Min() : 0m;
            decimal hi = priceSet.Length > 0 ? priceSet.Max() : 1m;
            // With a single price, or all prices equal, hi is pushed one unit above lo so the
            // range is never empty.
            if (hi <= lo) hi = lo + 1m;
            // Each end is padded by 5% of the range; prices from 48000 to 52000 give a span of
            // 200, so the scale runs from 47800 to 52200.
            decimal span = (hi - lo) * 0.05m;
            if (span <= 0) span = Math.Max(hi * 0.001m, 1m);
            lo -= span;
            hi += span;
            // The padding never takes the low end below zero.
            if (lo < 0) lo = 0m;

            int lineX = pad + 8;
            int lineW = Math.Max(1, Width - pad * 2 - 16);
            int lineY = 172;
            // Linear price-to-pixel map clamped to the ends of the line; at the default width
            // lineX is 24 and lineW is 1052, so 50000 on a 47800-52200 scale lands at 24 + 526 =
            // 550.
            Func<decimal, int> PriceToX = price =>
            {
                if (hi <= lo) return lineX;
                decimal pct = (price - lo) / (hi - lo);
                if (pct < 0m) pct = 0m;
                if (pct > 1m) pct = 1m;
                return lineX + (int)((double)pct * lineW);
            };
            using (Pen line = new Pen(P.BorderStrong, 2f)) g.DrawLine(line, lineX, lineY, lineX + lineW, lineY);

            // Build per-marker info and a label "band" for collision avoidance.
            // Two bands above the line (y-44 and y-26), two bands below (y+10 and y+28).
            // Place each label in the first band, in preferred order, that does not
            // collide with a previously-placed label rectangle.
            var markers = new[]
            {
                new { Price = _p.LiquidationPrice, Label = "Liq", Color = P.Negative, PreferredAbove = false, Dot = true },
                new { Price = _p.HardStopLoss,     Label = "Hard SL", Color = P.TextMuted, PreferredAbove = true, Dot = false },
                new { Price = _p.SoftStopLoss,     Label = "Soft SL", Color = P.Negative, PreferredAbove = false, Dot = false },
                new { Price = _p.EntryPrice,       Label = "Entry", Color = P.TextSecondary, PreferredAbove = true, Dot = false },
                new { Price = _mark,               Label = "Mark", Color = P.Accent, PreferredAbove = false, Dot = true },
                new { Price = _p.TakeProfit1,      Label = "TP1", Color = P.Positive, PreferredAbove = true, Dot = false },
                new { Price = _p.TakeProfit2,      Label = "TP2", Color = P.Positive, PreferredAbove = false, Dot = true }
            }.Where(m => m.Price > 0).Select(m =>
            {
                // Text and width are computed once per marker so the placement pass can size its
                // rectangles without measuring again.
                string text = m.Label + " " + Theme.Theme.Money(m.Price, false);
                int tw = Measure(text, Theme.Theme.Fonts.Caption).Width;
                int markerX = PriceToX(m.Price);
                return new { m.Price, m.Label, m.Color, m.PreferredAbove, m.Dot, Text = text, TextWidth = tw, MarkerX = markerX };
            }).OrderBy(m => m.MarkerX).ToList();

            // The markers are sorted by MarkerX, so ticks and labels are handled from left to
            // right and labels further left claim bands first.
            foreach (var m in markers)
            {
                using (Pen tick = new Pen(m.Color, 2f)) g.DrawLine(tick, m.MarkerX, lineY - 6, m.MarkerX, lineY + 6);
                if (m.Dot) using (SolidBrush dot = new SolidBrush(m.Color)) g.FillEllipse(dot, m.MarkerX - 3, lineY - 3, 6, 6);
            }

            // Label band rectangles above (2 bands) and below (2 bands).
            int[] bandY = new[] { lineY - 44, lineY - 26, lineY + 10, lineY + 28 };
            // Holds the label rectangles placed so far, stored without the collision margin.
            var placed = new List<Rectangle>();
            foreach (var m in markers)
            {
                int left  = m.MarkerX - m.TextWidth / 2;
                // Each label is centered on its marker, then shifted to stay between the ends of
                // the line; a marker 10px from the left end with an 80px label starts at lineX
                // rather than 30px before it.
                int clamp = Math.Max(lineX, Math.Min(left, lineX + lineW - m.TextWidth));
                // Band indices run from top to bottom: 0 and 1 are above the line, 1 being nearest
                // to it, and 2 and 3 are below, 2 being nearest; each label tries its nearer band
                // on its preferred side first, then the farther one, then the other side.
                int[] order = m.PreferredAbove ? new[] { 1, 0, 2, 3 } : new[] { 2, 3, 1, 0 };
                Rectangle chosen = Rectangle.Empty; bool found = false;
                foreach (int bi in order)
                {
                    var cand = new Rectangle(clamp, bandY[bi], m.TextWidth + 4, 14);
                    // collision: expand cand horizontally by 6px so adjacent labels still leave a gap
                    var collisionBox = new Rectangle(cand.X - 6, cand.Y, cand.Width + 12, cand.Height);
                    // Only the candidate gets the 6px margin on each side, so neighbouring labels
                    // keep a gap of at least 6px.
                    if (!placed.Any(rr => rr.IntersectsWith(collisionBox))) { chosen = cand; found = true; break; }
                }
                // When all four bands collide, the label falls back to the nearest band on its
                // preferred side and may overlap another label.
                if (!found)
                {
                    int bi2 = m.PreferredAbove ? 1 : 2;
                    chosen = new Rectangle(clamp, bandY[bi2], m.TextWidth + 4, 14);
                }
                Color textColor = m.Color == P.BorderStrong ? P.TextMuted : m.Color;
                DrawTextLeft(g, m.Text, Theme.Theme.Fonts.Caption, textColor, chosen);
                // Fallback labels are recorded too, so labels placed after them still avoid them.
                placed.Add(chosen);
            }

            // Safety strip
            using (Pen sep = new Pen(P.BorderSubtle)) g.DrawLine(sep, pad, 218, Width - pad, 218);
            // The labels and prices are parallel arrays, one entry per column of the four-column
            // strip.
            string[] sLabels = { "TP1 · distance from mark", "TP2", "Soft SL", "Hard SL" };
            decimal[] sPrices = { _p.TakeProfit1, _p.TakeProfit2, _p.SoftStopLoss, _p.HardStopLoss };
            int sColW = (Width - pad * 2) / 4;
            for (int i = 0; i < 4; i++)
            {
                int cx = pad + i * sColW;
                if (i > 0) using (Pen p2 = new Pen(P.BorderSubtle)) g.DrawLine(p2, cx - 8, 224, cx - 8, 262);
                DrawTextLeft(g, sLabels[i], Theme.Theme.Fonts.Caption, P.TextMuted, new Rectangle(cx, 222, sColW - 12, 14));
                decimal price = sPrices[i];
                // Unset levels show a dash and no percentage.
                if (price <= 0)
                {
                    DrawTextLeft(g, "—", Theme.Theme.Fonts.KeyFigure, P.TextMuted, new Rectangle(cx, 238, sColW - 12, 24));
                    continue;
                }
                string priceText = Theme.Theme.Money(price, false, 0);
                DrawTextLeft(g, priceText, Theme.Theme.Fonts.KeyFigure, P.TextPrimary, new Rectangle(cx, 238, sColW - 12, 24));
                int priceWidth = Measure(priceText, Theme.Theme.Fonts.KeyFigure).Width;
                // The distance is measured from the current mark to the level; mark 50000 and TP1
                // 51000 give "(+2.00%)", and a mark that is not positive gives an empty string.
                string pct = Pct(_mark, price);
                // The color depends on the column, not the sign: the two take-profit columns
                // always use the positive color and the two stop-loss columns always use the
                // negative color.
                Color pctColor = i < 2 ? P.Positive : P.Negative;
                DrawTextLeft(g, pct, Theme.Theme.Fonts.BodySemibold, pctColor, new Rectangle(cx + priceWidth + 6, 242, Math.Max(0, sColW - priceWidth - 8), 20));
            }
        }
    }
}
