/*
 * Stand-in for LiveCharts.WinForms (LiveCharts v0), which is not served: the WinForms chart
 * control GallaVia places on its panels. It is a plain Control that keeps its series, axes and
 * settings; it does not draw them (the real one hosts a WPF renderer, which Mono does not have).
 * The WPF background is kept in an object field so the control loads where WPF is missing.
 */
using System.Windows.Forms;
using System.Windows.Media;
using LiveCharts.Events;
using LiveCharts.Wpf;

namespace LiveCharts.Wpf.Charts.Base
{
    /// <summary>What every chart holds: series, legend, tooltip and hover settings.</summary>
    public abstract class Chart : Control
    {
        public event DataHoverHandler DataHover;

        public SeriesCollection Series { get; set; } = new SeriesCollection();
        public LegendLocation LegendLocation { get; set; }
        public bool DisableAnimations { get; set; }
        public bool Hoverable { get; set; } = true;
        public DefaultTooltip DataTooltip { get; set; } = new DefaultTooltip();
        public DefaultLegend DefaultLegend { get; set; } = new DefaultLegend();
        private object background;
        public Brush Background { get => (Brush)background; set => background = value; }

        /// <summary>Asks for a fresh draw after series or axes were replaced.</summary>
        public void Update(bool vRestartView, bool vForce)
        {
            Invalidate();
        }
    }
}

namespace LiveCharts.WinForms
{
    public class CartesianChart : Wpf.Charts.Base.Chart
    {
        public AxesCollection AxisX { get; set; } = new AxesCollection();
        public AxesCollection AxisY { get; set; } = new AxesCollection();
    }
}
