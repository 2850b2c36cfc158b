/*
 * Stand-in for LiveCharts.Wpf (LiveCharts v0), which is not served: the series, axes, sections,
 * legend, tooltip and point shapes the GallaVia charts are built from. Each keeps what it is given;
 * nothing is drawn. Brushes, dash arrays, visibility and point shapes are the WPF types from the
 * net48 reference assemblies, as the callers pass them (WPF does not run under Mono). They are
 * kept in object fields, so these types still load where WPF is missing; only code that reads or
 * writes a WPF value needs WPF.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using LiveCharts.Definitions.Series;

namespace LiveCharts.Wpf
{
    /// <summary>What every series holds.</summary>
    public abstract class Series : ISeriesView
    {
        public string Title { get; set; }
        public IChartValues Values { get; set; }
        private object stroke;
        public Brush Stroke { get => (Brush)stroke; set => stroke = value; }
        private object fill;
        public Brush Fill { get => (Brush)fill; set => fill = value; }
        public double StrokeThickness { get; set; }
    }

    public class LineSeries : Series
    {
        public double LineSmoothness { get; set; }
        private object pointGeometry;
        public Geometry PointGeometry { get => (Geometry)pointGeometry; set => pointGeometry = value; }
        public double PointGeometrySize { get; set; }
        public bool DataLabels { get; set; }
        private object strokeDashArray;
        public DoubleCollection StrokeDashArray { get => (DoubleCollection)strokeDashArray; set => strokeDashArray = value; }
        private object visibility;
        public Visibility Visibility { get => visibility == null ? Visibility.Visible : (Visibility)visibility; set => visibility = value; }
    }

    public class ColumnSeries : Series
    {
        public bool DataLabels { get; set; }
        public Func<ChartPoint, string> LabelPoint { get; set; }
    }

    public class ScatterSeries : Series
    {
        private object pointGeometry;
        public Geometry PointGeometry { get => (Geometry)pointGeometry; set => pointGeometry = value; }
        public int ScalesYAt { get; set; }
        private object visibility;
        public Visibility Visibility { get => visibility == null ? Visibility.Visible : (Visibility)visibility; set => visibility = value; }
    }

    /// <summary>An axis; NaN limits mean the range follows the data.</summary>
    public class Axis
    {
        public string Title { get; set; }
        public double MinValue { get; set; } = double.NaN;
        public double MaxValue { get; set; } = double.NaN;
        public Func<double, string> LabelFormatter { get; set; }
        public Separator Separator { get; set; }
        public IList<string> Labels { get; set; }
        public double LabelsRotation { get; set; }
        public double FontSize { get; set; }
        private object foreground;
        public Brush Foreground { get => (Brush)foreground; set => foreground = value; }
        public SectionsCollection Sections { get; set; }
    }

    public class Separator
    {
        public double Step { get; set; }
    }

    public class AxesCollection : ObservableCollection<Axis>
    {
    }

    /// <summary>A band (or, with no width, a line) across an axis.</summary>
    public class AxisSection
    {
        public double Value { get; set; }
        public double FromValue { get; set; }
        public double ToValue { get; set; }
        public double SectionWidth { get; set; }
        private object stroke;
        public Brush Stroke { get => (Brush)stroke; set => stroke = value; }
        public double StrokeThickness { get; set; }
    }

    public class SectionsCollection : ObservableCollection<AxisSection>
    {
    }

    public class DefaultTooltip
    {
    }

    public class DefaultLegend
    {
        private object foreground;
        public Brush Foreground { get => (Brush)foreground; set => foreground = value; }
    }

    /// <summary>Point shapes, as unit-size path geometries.</summary>
    public static class DefaultGeometries
    {
        public static readonly Geometry Circle = Geometry.Parse("M 0,1 A 1,1 0 1 1 2,1 A 1,1 0 1 1 0,1 Z");
        public static readonly Geometry Diamond = Geometry.Parse("M 1,0 L 2,1 L 1,2 L 0,1 Z");
        public static readonly Geometry Triangle = Geometry.Parse("M 1,0 L 2,2 L 0,2 Z");
    }
}
