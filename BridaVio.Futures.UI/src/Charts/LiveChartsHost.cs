/*
 * Draws chart specs with LiveCharts2 inside a WinForms control and turns clicks on data points
 * back into spec-relative events. Show stores the kind, specs, y-limits and label flags in fields,
 * then calls Rebuild when a live chart exists. Rebuild turns each spec into one or two library
 * series and adds themed axes and tooltip paints. ApplyTheme reuses those stored fields to rebuild
 * with the current theme's colours. Clear drops the specs, so later theme changes skip the rebuild
 * and clicks are ignored. In the designer no chart is created, and the methods skip all chart
 * work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using WinFormsChart = LiveChartsCore.SkiaSharpView.WinForms.CartesianChart;

namespace BridaVio.Futures.UI.Charts
{
    /// <summary>
    /// The LiveCharts2 implementation of IChartHost. Line/Area series render as straight lines,
    /// Columns as slightly rounded bars (signed columns split into positive / negative series), and
    /// GroupedColumns as multi-series grouped bars. Themed from Theme.Current on construction and on
    /// ApplyTheme; animations are disabled (dense, re-draw-heavy views want no animation).
    /// </summary>
    public sealed class LiveChartsHost : UserControl, IChartHost, IThemeAware
    {
        /// <summary>
        /// Stays null at design time, where the constructor hooks no events; Clear, Show and
        /// ApplyTheme test it before any library call.
        /// </summary>
        private readonly WinFormsChart _chart;
        private ChartKind _kind;
        /// <summary>
        /// The last specs passed to Show, kept so ApplyTheme can rebuild and clicks can map back to
        /// spec tags; null before any Show and after Clear.
        /// </summary>
        private IList<ChartSeriesSpec> _specs;
        private double? _yMin;
        private double? _yMax;
        private bool _xLabels;
        private bool _yLabels;

        public event EventHandler<ChartPointClickedEventArgs> PointClicked;

        public LiveChartsHost()
        {
            Dock = DockStyle.Fill;
            Tag = "skip";

            if (DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                // LiveCharts does not render in the designer; show a labelled placeholder instead.
                _chart = null;
                var ph = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "Chart (rendered at runtime)",
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    ForeColor = System.Drawing.Color.Gray
                };
                Controls.Add(ph);
                return;
            }

            _chart = new WinFormsChart { Dock = DockStyle.Fill };
            _chart.LegendPosition = LegendPosition.Hidden;
            _chart.TooltipPosition = TooltipPosition.Top;
            // Zero animation speed and no easing make each Rebuild draw at once.
            _chart.AnimationsSpeed = TimeSpan.Zero;
            _chart.EasingFunction = null;
            _chart.Tag = "skip"; // skip the whole subtree in UI tests

            // Hooked only on the runtime path, so the click handler can assume _chart is set.
            _chart.DataPointerDown += Chart_DataPointerDown;
            Controls.Add(_chart);
            ApplyTheme();
        }

        private void Chart_DataPointerDown(IChartView chart, IEnumerable<ChartPoint> points)
        {
            var pt = points.FirstOrDefault();
            if (pt == null || _specs == null) return;
            // Finds the clicked series' position in the chart's current series list; if the point
            // has no series or the series is not found (IndexOf gives -1), the index falls back to
            // 0.
            int si = pt.Context.Series == null ? 0 : Math.Max(0, _chart.Series.ToList().IndexOf(pt.Context.Series));
            // For signed columns the two underlying series (positive/negative) map back to spec 0.
            if (_kind == ChartKind.Columns && _specs.Count == 1 && _specs[0].SignedColumns) si = 0;
            // Any index past the spec count falls back to spec 0 rather than throwing.
            var spec = si < _specs.Count ? _specs[si] : _specs[0];
            // The tag is read from the same position as the clicked point; a missing Tags array,
            // or one too short for that index, yields null instead of an exception.
            object tag = spec.Tags != null && pt.Index < spec.Tags.Length ? spec.Tags[pt.Index] : null;
            PointClicked?.Invoke(this, new ChartPointClickedEventArgs { SeriesIndex = si, PointIndex = pt.Index, Tag = tag });
        }

        public void Clear()
        {
            if (_chart == null) return;
            // An empty series array empties the plot but keeps the axes and colours; nulling
            // _specs makes later ApplyTheme calls skip Rebuild and makes clicks return early.
            _chart.Series = Array.Empty<ISeries>();
            _specs = null;
        }

        public void Show(ChartKind kind, IList<ChartSeriesSpec> series, double? yMin = null, double? yMax = null, bool showXLabels = true, bool showYLabels = false)
        {
            // Stored before drawing so ApplyTheme can later rebuild the same chart with new
            // colours.
            _kind = kind; _specs = series; _yMin = yMin; _yMax = yMax; _xLabels = showXLabels; _yLabels = showYLabels;
            if (_chart != null) Rebuild();
        }

        public void ApplyTheme()
        {
            var t = Theme.Theme.Current;
            BackColor = t.BgSurface;
            if (_chart == null) return;
            _chart.BackColor = t.BgSurface;
            // Paints are built from theme colours inside Rebuild, so existing series keep the old
            // colours until rebuilt; with no specs there is nothing to redraw.
            if (_specs != null) Rebuild();
        }

        /// <summary>
        /// Keeps the RGB channels of a WinForms colour and replaces its alpha, so the default of
        /// 255 gives an opaque paint.
        /// </summary>
        private static SKColor Sk(System.Drawing.Color c, int alpha = 255) => new SKColor(c.R, c.G, c.B, (byte)alpha);

        /// <summary>
        /// Builds every series and axis from scratch on each call and needs _chart and _specs
        /// non-null, which Show and ApplyTheme check before calling.
        /// </summary>
        private void Rebuild()
        {
            var t = Theme.Theme.Current;
            BackColor = t.BgSurface;
            _chart.BackColor = t.BgSurface;

            var sks = new List<ISeries>();
            string[] labels = null;
            foreach (var s in _specs)
            {
                switch (_kind)
                {
                    // Line and Area share one branch: both draw straight lines without markers,
                    // and an area only appears when FillAlpha is above zero, filled with Fill or,
                    // if Fill is empty, the stroke colour.
                    case ChartKind.Line:
                    case ChartKind.Area:
                        sks.Add(new LineSeries<double>
                        {
                            Name = s.Name,
                            Values = s.Values,
                            GeometrySize = 0,
                            GeometryStroke = null,
                            GeometryFill = null,
                            LineSmoothness = 0,
                            Stroke = new SolidColorPaint(Sk(s.Stroke, 255)) { StrokeThickness = s.Thickness },
                            Fill = s.FillAlpha > 0 ? new SolidColorPaint(Sk(s.Fill.IsEmpty ? s.Stroke : s.Fill, s.FillAlpha)) : null
                        });
                        break;
                    case ChartKind.Columns:
                        // One signed spec becomes two series: values [3, -2, 5] give [3, 0, 5] in
                        // the stroke colour and [0, -2, 0] in Fill or the theme's negative colour.
                        // IgnoresBarPosition puts both in the same slot rather than side by side.
                        // The bar width cap drops from 26 to 8 once there are more than 20 values.
                        if (s.SignedColumns)
                        {
                            sks.Add(new ColumnSeries<double>
                            {
                                Name = s.Name,
                                Values = s.Values.Select(v => v >= 0 ? v : 0d).ToArray(),
                                Fill = new SolidColorPaint(Sk(s.Stroke, 255)),
                                Stroke = null,
                                IgnoresBarPosition = true,
                                MaxBarWidth = s.Values.Length > 20 ? 8 : 26,
                                Rx = 1, Ry = 1
                            });
                            sks.Add(new ColumnSeries<double>
                            {
                                Name = s.Name,
                                Values = s.Values.Select(v => v < 0 ? v : 0d).ToArray(),
                                Fill = new SolidColorPaint(Sk(s.Fill.IsEmpty ? t.Negative : s.Fill, 255)),
                                Stroke = null,
                                IgnoresBarPosition = true,
                                MaxBarWidth = s.Values.Length > 20 ? 8 : 26,
                                Rx = 1, Ry = 1
                            });
                        }
                        else
                        {
                            // Unsigned columns keep the raw values; past 20 values the bar width
                            // cap drops from 22 to 10.
                            sks.Add(new ColumnSeries<double>
                            {
                                Name = s.Name,
                                Values = s.Values,
                                Fill = new SolidColorPaint(Sk(s.Stroke, 255)),
                                Stroke = null,
                                MaxBarWidth = s.Values.Length > 20 ? 10 : 22,
                                Rx = 1, Ry = 1
                            });
                        }
                        break;
                    case ChartKind.GroupedColumns:
                        // Each spec becomes its own series, grouped side by side in every slot;
                        // the width cap and padding are fixed and do not depend on the value
                        // count.
                        sks.Add(new ColumnSeries<double>
                        {
                            Name = s.Name,
                            Values = s.Values,
                            Fill = new SolidColorPaint(Sk(s.Stroke, 255)),
                            Stroke = null,
                            MaxBarWidth = 14,
                            Rx = 1, Ry = 1,
                            Padding = 6
                        });
                        break;
                }
            }
            // Chart_DataPointerDown maps a click back to a spec through this array's order.
            _chart.Series = sks.ToArray();

            // Axes.
            labels = _specs.Count > 0 ? _specs[0].Labels : null;
            // X labels come only from the first spec. With more than 12 labels MinStep is ceil(n /
            // 6), so 30 labels give a step of 5 and about six visible labels; otherwise the step
            // is 1.
            _chart.XAxes = new[]
            {
                new Axis
                {
                    Labels = labels,
                    IsVisible = _xLabels,
                    LabelsPaint = new SolidColorPaint(Sk(t.TextMuted, 255)),
                    TextSize = 10,
                    SeparatorsPaint = null,
                    ShowSeparatorLines = false,
                    MinStep = labels != null && labels.Length > 12 ? Math.Ceiling(labels.Length / 6.0) : 1
                }
            };
            // The Y axis stays visible so its separator lines still draw; when _yLabels is false a
            // null labels paint hides the numbers, and null limits let the library fit the range.
            _chart.YAxes = new[]
            {
                new Axis
                {
                    IsVisible = true,
                    LabelsPaint = _yLabels ? new SolidColorPaint(Sk(t.TextMuted, 255)) : null,
                    TextSize = 10,
                    SeparatorsPaint = new SolidColorPaint(Sk(t.BorderSubtle, 255)) { StrokeThickness = 1 },
                    MinLimit = _yMin,
                    MaxLimit = _yMax
                }
            };
            // The tooltip paints are rebuilt here too, so they follow the theme along with the
            // series and axes.
            _chart.DrawMarginFrame = null;
            _chart.TooltipBackgroundPaint = new SolidColorPaint(Sk(t.BgRaised, 255));
            _chart.TooltipTextPaint = new SolidColorPaint(Sk(t.TextPrimary, 255));
            _chart.TooltipTextSize = 11;
        }
    }
}
