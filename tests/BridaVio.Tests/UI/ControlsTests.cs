using System.Collections.Generic;
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;
using Xunit;

namespace BridaVio.Tests.UI
{
    // B1/B10/B15/B17: tables, period selectors and numeric settings the screens are built from.
    public class ControlsTests
    {
        private sealed class ClickableGrid : DataGridPanel
        {
            public void ClickAt(int x, int y) { OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
        }

        private sealed class ClickableSegments : SegmentedControl
        {
            public void ClickAt(int x, int y) { OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
        }

        [Fact]
        public void GridRaisesRowAndLinkClicksForTheRowUnderTheMouse()
        {
            // The backup history grid: Date, Size, Path (fill), Restore link; 900 px wide.
            var grid = new ClickableGrid { Width = 900, Height = 300, Title = "Backup history", HeaderLink = "Export" };
            grid.SetColumns(new GridColumn("Date", "Date", 160, GridColumnKind.Text),
                            new GridColumn("Size", "Size", 90, GridColumnKind.Numeric),
                            new GridColumn("Path", "Path", 400, GridColumnKind.Text, true),
                            new GridColumn("Restore", "", 90, GridColumnKind.Link));
            grid.SetRows(new List<object[]> { new object[] { "a", "1 KB", "/x/a", "Restore" }, new object[] { "b", "2 KB", "/x/b", "Restore" } });
            int row = -1, headerClicks = 0;
            KeyValuePair<int, string>? link = null;
            grid.RowClicked += (s, i) => row = i;
            grid.LinkClicked += (s, kv) => link = kv;
            grid.HeaderLinkClicked += (s, e) => headerClicks++;

            grid.ClickAt(100, 40 + 28 + 32 + 10);       // second row, Date cell
            grid.ClickAt(800, 40 + 28 + 10);            // first row, Restore link
            grid.ClickAt(100, 40 + 28 + 32 * 3);        // below the last row
            grid.ClickAt(870, 20);                      // header link

            Assert.Equal(1, row);
            Assert.Equal(new KeyValuePair<int, string>(0, "Restore"), link);
            Assert.Equal(1, headerClicks);
        }

        [Fact]
        public void SegmentClickSelectsItAndRaisesOnce()
        {
            var seg = new ClickableSegments { Items = "Today|7D|30D|3M|6M|1Y|All", Width = 284, Height = 28 };
            int changes = 0;
            seg.SelectionChanged += (s, e) => changes++;

            seg.ClickAt(2 + 40 * 2 + 20, 14);           // third of seven 40 px segments
            seg.SelectedIndex = 2;                      // same again: no event

            Assert.Equal(2, seg.SelectedIndex);
            Assert.Equal("30D", seg.SelectedItem);
            Assert.Equal(1, changes);
        }

        [Fact]
        public void NumericFieldKeepsValuesWithinItsLimits()
        {
            var num = new NumericField { Maximum = 3600, Minimum = 5, Step = 5 };
            int changes = 0;
            num.ValueChanged += (s, e) => changes++;

            num.Value = 10000;
            Assert.Equal(3600, num.Value);
            num.Value = 1;
            Assert.Equal(5, num.Value);
            num.Value = 20;
            Assert.Equal(20, num.Value);
            Assert.Equal(3, changes);
        }
    }
}
