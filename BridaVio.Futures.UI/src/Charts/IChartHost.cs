using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.UI.Charts
{
    /// <summary>The chart shapes the Charts screen needs.</summary>
    public enum ChartKind { Line, Area, Columns, GroupedColumns, Column = Columns, SignedColumns = Columns, Bar = GroupedColumns, DualLine = Line }

    /// <summary>
    /// The thin wrapper around the chart library — the only page-facing surface. Lets the library be
    /// swapped without touching pages. Data is handed over in library-neutral specs; click events are
    /// raised back.
    /// </summary>
    public interface IChartHost
    {
        void Show(ChartKind kind, IList<ChartSeriesSpec> series, double? yMin = null, double? yMax = null, bool showXLabels = true, bool showYLabels = false);
        /// <summary>Re-resolve the library's themed colours from Theme.Current.</summary>
        void ApplyTheme();
        /// <summary>Remove all plotted data (and forget the specs); leaves the empty pane.</summary>
        void Clear();

        event EventHandler<ChartPointClickedEventArgs> PointClicked;
    }
}
