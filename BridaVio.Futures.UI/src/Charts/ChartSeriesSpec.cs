using System;
using System.Drawing;

namespace BridaVio.Futures.UI.Charts
{
    /// <summary>One series handed to IChartHost.Show, free of any chart library type.</summary>
    public class ChartSeriesSpec
    {
        public string Name { get; set; }
        public double[] Values { get; set; }
        public string[] Labels { get; set; }
        public Color Stroke { get; set; }
        public Color Fill { get; set; }
        public int FillAlpha { get; set; }
        public float Thickness { get; set; } = 1f;
        /// <summary>Columns: positive values in Stroke, negative ones in Fill.</summary>
        public bool SignedColumns { get; set; }
        /// <summary>One object per point, handed back in PointClicked.</summary>
        public object[] Tags { get; set; }
    }

    public class ChartPointClickedEventArgs : EventArgs
    {
        public int SeriesIndex { get; set; }
        public int PointIndex { get; set; }
        public object Tag { get; set; }
    }
}
