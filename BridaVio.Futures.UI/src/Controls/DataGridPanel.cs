/*
 * Draws a themed card holding an optional title row, a column header row and a scrolling list of
 * read-only rows, and turns mouse input into row, link and header-link events. SetColumns and
 * SetRows replace the two lists that painting and hit testing both read. ColumnRects derives
 * column edges from the current width on every paint, click and move, so a resize needs no extra
 * bookkeeping. The shared _top field is the first visible row and _hover the highlighted one; both
 * are indexes into _rows, clamped on SetRows and wheel scrolls and reset to -1 when rows are
 * replaced or the mouse leaves. Each cell is formatted by CellText and styled by DrawCell
 * according to its column's kind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.UI.Controls
{
    /// <summary>One column of a DataGridPanel. Fill columns share the width left over by the others.</summary>
    public class GridColumn
    {
        /// <summary>
        /// For an ordinary column, width is its fixed pixel width; for a fill column, it is the
        /// minimum the column keeps when the spare width is smaller. DataGridPanel never reads key.
        /// </summary>
        public GridColumn(string key, string header, int width, GridColumnKind kind, bool fill = false, bool wrap = false)
        {
            Key = key; Header = header; Width = width; Kind = kind; Fill = fill; Wrap = wrap;
        }

        public string Key { get; private set; }
        public string Header { get; private set; }
        public int Width { get; private set; }
        public GridColumnKind Kind { get; private set; }
        public bool Fill { get; private set; }
        public bool Wrap { get; private set; }
    }

    /// <summary>A cell drawn as a coloured pill.</summary>
    public class BadgeValue
    {
        public BadgeValue(string text, BadgeTone tone) { Text = text; Tone = tone; }

        public string Text { get; private set; }
        public BadgeTone Tone { get; private set; }

        /// <summary>
        /// Returning Text means CellText's Convert.ToString yields the pill label, which DrawCell
        /// then draws as a badge in any column.
        /// </summary>
        public override string ToString() { return Text; }
    }

    /// <summary>
    /// Card with a title line (optional header link) over a read-only table. Cells are strings,
    /// numbers or BadgeValues, formatted and coloured by their column's kind. A click on a Link
    /// cell raises LinkClicked (row, cell text), elsewhere on a row RowClicked (row); the mouse
    /// wheel scrolls.
    /// </summary>
    [ToolboxItem(true)]
    public class DataGridPanel : ThemedControl
    {
        /// <summary>
        /// Pixel sizes of the title row, the column header row and each body row, plus the
        /// horizontal inset on both sides of the card.
        /// </summary>
        private const int TitleH = 40, HeadH = 28, RowH = 32, Pad = 16;
        private readonly List<GridColumn> _columns = new List<GridColumn>();
        /// <summary>
        /// Each entry holds one row's cells in column order; a null entry or a short array reads as
        /// empty cells through Cell.
        /// </summary>
        private readonly List<object[]> _rows = new List<object[]>();
        private string _title, _headerLink;
        private bool _headerVisible = true;
        /// <summary>
        /// _top is the scroll offset, the index of the first row drawn; _hover is the row under the
        /// mouse, or -1 when there is none.
        /// </summary>
        private int _top, _hover = -1;

        public event EventHandler HeaderLinkClicked;
        /// <summary>
        /// The pair's Key is the index into the rows given to SetRows, not the on-screen position,
        /// and its Value is the formatted cell text.
        /// </summary>
        public event EventHandler<KeyValuePair<int, string>> LinkClicked;
        public event EventHandler<int> RowClicked;

        public DataGridPanel() { Size = new Size(600, 240); }

        [Category("Appearance")]
        public string Title { get { return _title; } set { _title = value; Invalidate(); } }

        [Category("Appearance"), Description("Accent link at the right of the title line.")]
        public string HeaderLink { get { return _headerLink; } set { _headerLink = value; Invalidate(); } }

        [Category("Appearance"), DefaultValue(true)]
        public bool HeaderVisible { get { return _headerVisible; } set { _headerVisible = value; Invalidate(); } }

        public void SetColumns(params GridColumn[] columns)
        {
            _columns.Clear();
            _columns.AddRange(columns);
            Invalidate();
        }

        public void SetRows(IEnumerable<object[]> rows)
        {
            _rows.Clear();
            _rows.AddRange(rows);
            // Keeps the scroll offset but stops it past the last full page: with 50 rows and 5
            // visible, _top is capped at 45. When all rows fit, Count - VisibleRows is negative
            // and Max pins _top to 0.
            _top = Math.Max(0, Math.Min(_top, _rows.Count - VisibleRows));
            // The old hover index may now point at a different row, so the highlight is cleared
            // until the next mouse move.
            _hover = -1;
            Invalidate();
        }

        /// <summary>
        /// With the title hidden, the header row starts at y 0 and every body row moves up by
        /// TitleH.
        /// </summary>
        private int TitleHeight { get { return _headerVisible ? TitleH : 0; } }
        private int RowsTop { get { return TitleHeight + HeadH; } }
        /// <summary>
        /// Whole rows that fit below the header with a 4-pixel bottom margin, never less than 1.
        /// For example, Height 240 with the title shown gives (240 - 68 - 4) / 32 = 5.
        /// </summary>
        private int VisibleRows { get { return Math.Max(1, (Height - RowsTop - 4) / RowH); } }

        private Rectangle LinkRect
        {
            get
            {
                // The same rectangle is used for drawing and for hit tests: the link's measured
                // width plus 4, right-aligned inside the Pad inset and spanning the full title
                // height.
                int w = Measure(_headerLink, Theme.Theme.Fonts.Body).Width + 4;
                return new Rectangle(Width - Pad - w, 0, w, TitleH);
            }
        }

        /// <summary>Left edge and width of each column; fill columns share the spare width.</summary>
        private Rectangle[] ColumnRects()
        {
            var r = new Rectangle[_columns.Count];
            // Only X and Width of each rectangle are filled in; callers supply Y and Height per
            // row.
            int fixedW = _columns.Where(c => !c.Fill).Sum(c => c.Width);
            int fills = _columns.Count(c => c.Fill);
            // Spare is the width left after both insets and all fixed columns, floored at 0.
            int spare = Math.Max(0, Width - Pad * 2 - fixedW);
            int x = Pad;
            for (int i = 0; i < _columns.Count; i++)
            {
                // Fill columns split the spare width equally but never shrink below their own
                // Width. For example, Width 600, fixed total 300 and two fills of Width 80 give
                // spare 268, so each fill gets 134. When spare is 0, each fill keeps its own Width
                // and the columns can extend past the right inset.
                int w = _columns[i].Fill ? Math.Max(_columns[i].Width, spare / Math.Max(1, fills)) : _columns[i].Width;
                r[i] = new Rectangle(x, 0, w, 0);
                x += w;
            }
            return r;
        }

        private int RowAt(int y)
        {
            if (y < RowsTop) return -1;
            // Adds the scroll offset to the row slot. With RowsTop 68, _top 10 and y 140, the
            // result is 10 + 72 / 32 = 12. Points below the last row return -1.
            int row = _top + (y - RowsTop) / RowH;
            return row < _rows.Count ? row : -1;
        }

        private int ColumnAt(int x)
        {
            Rectangle[] cols = ColumnRects();
            for (int i = 0; i < cols.Length; i++)
                if (x >= cols[i].X && x < cols[i].X + cols[i].Width) return i;
            // Returns -1 in the left inset and to the right of the last column.
            return -1;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // The header link is tested first and returns, so a link click raises only
            // HeaderLinkClicked.
            if (_headerVisible && !string.IsNullOrEmpty(_headerLink) && LinkRect.Contains(e.Location))
            {
                Raise(HeaderLinkClicked);
                return;
            }
            int row = RowAt(e.Y);
            // Clicks on the title row, the header row or below the data raise nothing.
            if (row < 0) return;
            int col = ColumnAt(e.X);
            if (col >= 0 && _columns[col].Kind == GridColumnKind.Link)
            {
                string text = CellText(Cell(row, col), _columns[col].Kind);
                // A Link cell with no text swallows the click instead of falling through to
                // RowClicked.
                if (text.Length == 0) return;
                EventHandler<KeyValuePair<int, string>> h = LinkClicked;
                if (h != null) h(this, new KeyValuePair<int, string>(row, text));
                return;
            }
            EventHandler<int> rh = RowClicked;
            if (rh != null) rh(this, row);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int row = RowAt(e.Y);
            int col = ColumnAt(e.X);
            bool link = (row >= 0 && col >= 0 && _columns[col].Kind == GridColumnKind.Link) ||
                        (_headerVisible && !string.IsNullOrEmpty(_headerLink) && LinkRect.Contains(e.Location));
            // The hand cursor shows over any data row as well as over link cells and the header
            // link.
            Cursor = link || row >= 0 ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hovered row changes, not on every mouse move.
            if (row != _hover) { _hover = row; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each event moves three rows whatever the size of Delta; a positive Delta scrolls
            // toward the top. Min caps the offset at the last full page, and Max then holds it at
            // 0 when all rows fit.
            int top = Math.Max(0, Math.Min(_rows.Count - VisibleRows, _top - Math.Sign(e.Delta) * 3));
            if (top != _top) { _top = top; Invalidate(); }
        }

        /// <summary>
        /// Taking focus on mouse press lets the grid receive later wheel input, which WinForms
        /// sends to the focused control.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); }

        private object Cell(int row, int col)
        {
            object[] cells = _rows[row];
            // Short or null row arrays yield null, which CellText renders as empty text.
            return cells != null && col < cells.Length ? cells[col] : null;
        }

        private static string CellText(object cell, GridColumnKind kind)
        {
            if (cell == null) return "";
            // Only decimal, double and float are money-formatted, with the extra flag for Pnl
            // columns. An int falls through to invariant ToString even in a Pnl column.
            if (cell is decimal || cell is double || cell is float)
            {
                decimal v = Convert.ToDecimal(cell, CultureInfo.InvariantCulture);
                return kind == GridColumnKind.Pnl ? Theme.Theme.Money(v, true) : Theme.Theme.Money(v);
            }
            return Convert.ToString(cell, CultureInfo.InvariantCulture);
        }

        /// <summary>Sign of a numeric cell or of signed text (+/−/-); 0 when neither.</summary>
        private static int Sign(object cell, string text)
        {
            // Unlike CellText, this method also treats int as numeric, so an int cell still gets a
            // sign colour.
            if (cell is decimal || cell is double || cell is float || cell is int)
                return Math.Sign(Convert.ToDecimal(cell, CultureInfo.InvariantCulture));
            if (text.StartsWith("+")) return 1;
            // Both the Unicode minus sign and the ASCII hyphen count as negative.
            if (text.StartsWith("−") || text.StartsWith("-")) return -1;
            return 0;
        }

        /// <summary>
        /// Number and Pnl columns are right-aligned in both the header and the cells.
        /// </summary>
        private static bool Right(GridColumnKind kind) { return kind == GridColumnKind.Number || kind == GridColumnKind.Pnl; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing to the parent's colour makes the corners outside the rounded card blend
            // into the surrounding area.
            g.Clear(Parent == null ? P.BgApp : Parent.BackColor);
            // Width - 1 and Height - 1 keep the border pen's stroke inside the client area.
            using (GraphicsPath path = Theme.Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 4))
            {
                using (var fill = new SolidBrush(P.BgSurface)) g.FillPath(fill, path);
                using (var pen = new Pen(P.BorderSubtle)) g.DrawPath(pen, path);
            }

            if (_headerVisible)
            {
                DrawTextLeft(g, _title, Theme.Theme.Fonts.SectionTitle, P.TextPrimary, new Rectangle(Pad, 0, Width - Pad * 2, TitleH));
                if (!string.IsNullOrEmpty(_headerLink))
                    DrawTextRight(g, _headerLink, Theme.Theme.Fonts.Body, P.AccentText, LinkRect);
            }

            Rectangle[] cols = ColumnRects();
            int top = TitleHeight;
            using (var pen = new Pen(P.BorderSubtle))
            {
                if (_headerVisible) g.DrawLine(pen, 1, top, Width - 2, top);
                g.DrawLine(pen, 1, top + HeadH, Width - 2, top + HeadH);
            }
            for (int c = 0; c < _columns.Count; c++)
            {
                // Subtracting 8 from the column width leaves a gap before the next column's text.
                var r = new Rectangle(cols[c].X, top, cols[c].Width - 8, HeadH);
                if (Right(_columns[c].Kind)) DrawTextRight(g, _columns[c].Header, Theme.Theme.Fonts.Caption, P.TextMuted, r);
                else DrawTextLeft(g, _columns[c].Header, Theme.Theme.Fonts.Caption, P.TextMuted, r);
            }

            // With no rows, a centred placeholder spanning two row heights replaces the body.
            if (_rows.Count == 0)
            {
                DrawTextCenter(g, "No data", Theme.Theme.Fonts.Body, P.TextMuted, new Rectangle(0, RowsTop, Width, RowH * 2));
                return;
            }

            // The +1 draws the partly visible row under the last whole one. The y check below
            // stops any row that would start at the bottom border.
            int last = Math.Min(_rows.Count, _top + VisibleRows + 1);
            for (int row = _top; row < last; row++)
            {
                int y = RowsTop + (row - _top) * RowH;
                if (y >= Height - 2) break;
                // The hover fill is drawn before the cells so the text sits on top of it.
                if (row == _hover)
                    using (var hb = new SolidBrush(P.BgRaised)) g.FillRectangle(hb, 1, y, Width - 2, RowH);
                for (int c = 0; c < _columns.Count; c++)
                    DrawCell(g, Cell(row, c), _columns[c], new Rectangle(cols[c].X, y, cols[c].Width - 8, RowH));
                using (var pen = new Pen(P.BorderSubtle)) g.DrawLine(pen, Pad, y + RowH - 1, Width - Pad, y + RowH - 1);
            }
        }

        private void DrawCell(Graphics g, object cell, GridColumn col, Rectangle r)
        {
            string text = CellText(cell, col.Kind);
            Font font = Theme.Theme.Fonts.Body;
            Color color = P.TextPrimary;
            BadgeValue badge = cell as BadgeValue;
            switch (col.Kind)
            {
                case GridColumnKind.Outcome:
                    // The tone comes from a BadgeValue when there is one. Otherwise it comes from
                    // the text prefix: "Win" is positive, "Loss" is negative and anything else is
                    // neutral.
                    BadgeTone tone = badge != null ? badge.Tone
                        : text.StartsWith("Win") ? BadgeTone.Positive
                        : text.StartsWith("Loss") ? BadgeTone.Negative : BadgeTone.Neutral;
                    if (text.Length > 0) DrawBadge(g, text, tone, r);
                    // Outcome cells return here, so empty outcome cells draw nothing at all.
                    return;
                case GridColumnKind.Pnl:
                case GridColumnKind.SignedText:
                    int sign = Sign(cell, text);
                    color = sign > 0 ? P.Positive : sign < 0 ? P.Negative : P.TextPrimary;
                    font = Theme.Theme.Fonts.BodySemibold;
                    break;
                case GridColumnKind.Direction:
                    color = text.Equals("LONG", StringComparison.OrdinalIgnoreCase) ? P.Positive
                          : text.Equals("SHORT", StringComparison.OrdinalIgnoreCase) ? P.Negative : P.TextPrimary;
                    font = Theme.Theme.Fonts.BodySemibold;
                    break;
                case GridColumnKind.Gate:
                    color = text.StartsWith("Pass") || text.StartsWith("Allow") ? P.Positive
                          : text.StartsWith("Fail") || text.StartsWith("Block") ? P.Negative : P.TextSecondary;
                    break;
                case GridColumnKind.Link:
                    color = P.AccentText;
                    break;
                case GridColumnKind.Mono:
                    font = Theme.Theme.Fonts.Mono;
                    color = P.TextSecondary;
                    break;
                case GridColumnKind.Bold:
                    font = Theme.Theme.Fonts.BodySemibold;
                    break;
            }
            // A BadgeValue in a column of any other kind is still drawn as a pill with its own
            // tone, ignoring the colour and font chosen above.
            if (badge != null) { DrawBadge(g, text, badge.Tone, r); return; }
            // Wrapped columns are always drawn left-aligned with word breaks and an ellipsis, even
            // when their kind is right-aligned.
            if (col.Wrap)
                TextRenderer.DrawText(g, text, font, r, color, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak |
                                      TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            else if (Right(col.Kind)) DrawTextRight(g, text, font, color, r);
            else DrawTextLeft(g, text, font, color, r);
        }

        private void DrawBadge(Graphics g, string text, BadgeTone tone, Rectangle cell)
        {
            Color c, fill;
            switch (tone)
            {
                case BadgeTone.Positive: c = P.Positive; fill = P.PositiveBg; break;
                case BadgeTone.Negative: c = P.Negative; fill = P.NegativeBg; break;
                case BadgeTone.Warning:
                // Warning and Accent currently draw identically.
                case BadgeTone.Accent:   c = P.AccentText; fill = P.NeutralBg; break;
                default:                 c = P.Neutral; fill = P.NeutralBg; break;
            }
            // The pill is the caption text width plus 16 pixels, capped at the cell width. It is
            // 20 pixels tall and centred vertically, and radius 10 gives it fully rounded ends.
            int w = Math.Min(cell.Width, Measure(text, Theme.Theme.Fonts.Caption).Width + 16);
            var r = new Rectangle(cell.X, cell.Y + (cell.Height - 20) / 2, w, 20);
            using (GraphicsPath path = Theme.Theme.RoundedRect(r, 10))
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            DrawTextCenter(g, text, Theme.Theme.Fonts.Caption, c, r);
        }
    }
}
