/*
 * Draws the form's LiveCharts charts: a price feed with buy and sell markers, a volatility line
 * and a strategy chart of price levels. The price chart takes three lists of (Index, Price, Qty)
 * tuples and turns each entry into a TTradePoint holding index, price and quantity, then fits both
 * axes to the data with some padding. Two initializers each build a new PriceBuySellChart with
 * fresh series, create the trade tooltip and hook DataHover. The update method instead refills the
 * shared _priceValues, _buyValues and _sellValues collections and only runs once _chartInitialized
 * is set. Closing the form unhooks the hover handler and disposes the chart.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LiveCharts;
using LiveCharts.Definitions.Series;
using LiveCharts.Events;
using LiveCharts.Wpf;

using System.Collections.Generic;
using System.Linq;

using MediaBrushes = System.Windows.Media.Brushes;

namespace GallaVia
{

    public partial class FrmCrypro : System.Windows.Forms.Form
    {

        private void UpdatePriceFeedBuySellChartOld(List<(int Index, decimal Price, decimal Qty)> priceFeed,
                                               List<(int Index, decimal Price, decimal Qty)> buyPoints,
                                               List<(int Index, decimal Price, decimal Qty)> sellPoints)
        {
            // Returns before touching anything if the chart is not set up, because the steps below
            // read _priceValues, the three series and the chart's first X and Y axes, which must
            // already exist.
            if (!_chartInitialized) return;

            // Availability
            bool hasPF = priceFeed != null && priceFeed.Count > 0;
            // A null list and an empty list are treated alike: in both cases the matching series
            // is emptied and hidden.
            bool hasBuy = buyPoints != null && buyPoints.Count > 0;
            bool hasSell = sellPoints != null && sellPoints.Count > 0;

            // PriceFeed (copy; if you don't construct a new ChartValues)
            _priceValues.Clear();
            if (hasPF)
            {
                for (int i = 0; i < priceFeed.Count; i++)
                {
                    var p = priceFeed[i];
                    // The feed has no quantity, so Qty is stored as 0; buy and sell points keep
                    // their real quantity for the hover tooltip.
                    _priceValues.Add(new TTradePoint(p.Index, (double)p.Price, 0));   // Y = Price
                }
            }

            // BUY (fresh points for each bot)
            _buyValues.Clear();
            if (hasBuy)
            {
                for (int i = 0; i < buyPoints.Count; i++)
                {
                    var p = buyPoints[i];
                    _buyValues.Add(new TTradePoint(p.Index, (double)p.Price, (double)p.Qty)); // Y = Price
                }
            }

            // SELL (fresh points for each bot)
            _sellValues.Clear();
            if (hasSell)
            {
                for (int i = 0; i < sellPoints.Count; i++)
                {
                    var p = sellPoints[i];
                    _sellValues.Add(new TTradePoint(p.Index, (double)p.Price, (double)p.Qty)); // Y = Price
                }
            }

            // Series visibility
            _priceSeries.Visibility = hasPF ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Collapsing an empty series hides it without removing it from the chart, so the same
            // series objects stay bound to their value collections.
            _buySeries.Visibility = hasBuy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _sellSeries.Visibility = hasSell ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // When all three inputs are empty the series are now cleared and hidden, and the axes
            // keep whatever range they had from the previous call.
            if (!(hasPF || hasBuy || hasSell)) return;

            // ---------------- Y range (NO Min()/Max() for ChartValues) ----------------
            double yMin = 0, yMax = 1;
            {
                // Infinite seeds mean the first value seen always replaces both bounds, so no real
                // price has to be picked as a starting point.
                double mn = double.PositiveInfinity;
                double mx = double.NegativeInfinity;

                void Acc(double y)
                {
                    if (y < mn) mn = y;
                    if (y > mx) mx = y;
                }

                // Only collections flagged as non-empty are scanned, so at least one value reaches
                // Acc whenever this code runs.
                if (hasPF) for (int i = 0; i < _priceValues.Count; i++) Acc(_priceValues[i].Y);
                if (hasBuy) for (int i = 0; i < _buyValues.Count; i++) Acc(_buyValues[i].Y);
                if (hasSell) for (int i = 0; i < _sellValues.Count; i++) Acc(_sellValues[i].Y);

                // fallback if empty/invalid
                if (double.IsInfinity(mn) || double.IsInfinity(mx))
                {
                    yMin = 0;
                    yMax = 1;
                }
                else if (Math.Abs(mx - mn) < 1e-12)
                {
                    // A flat series has no height, so it is widened by 2% each way: all prices at
                    // 100 give a range of 98 to 102, and all prices at 0 give -1 to 1.
                    yMin = (mn == 0) ? -1 : mn * 0.98;  // expand flat series
                    yMax = (mx == 0) ? 1 : mx * 1.02;
                }
                else
                {
                    // Example: prices from 100 to 200 give a Y range of 95 to 210, so the lowest
                    // and highest points are not drawn on the chart's edge.
                    yMin = mn * 0.95;       // padding
                    yMax = mx * 1.05;
                }
            }

            // ---------------- X range ----------------
            double xMin, xMax;
            if (hasPF)
            {
                // The feed sets the left edge. Buy and sell points can only push the right edge
                // further out, never the left one.
                xMin = _priceValues.Count > 0 ? _priceValues.Min(p => p.X) : 0;
                xMax = _priceValues.Count > 0 ? _priceValues.Max(p => p.X) : 1;
                if (hasBuy && _buyValues.Count > 0) xMax = Math.Max(xMax, _buyValues.Max(p => p.X));
                if (hasSell && _sellValues.Count > 0) xMax = Math.Max(xMax, _sellValues.Max(p => p.X));
            }
            else if (hasBuy)
            {
                xMin = _buyValues.Min(p => p.X);
                xMax = _buyValues.Max(p => p.X);
            }
            else
            {
                xMin = _sellValues.Min(p => p.X);
                xMax = _sellValues.Max(p => p.X);
            }

            // Apply to live API
            var xAxis = PriceBuySellChart.AxisX[0];
            var yAxis = PriceBuySellChart.AxisY[0];

            // The X range gets 5% of the index span added on the left and 2% on the right:
            // indices 100 to 200 give an axis from 95 to 202.
            double xSpan = Math.Max(1, xMax - xMin);
            xAxis.MinValue = xMin - xSpan * 0.05;
            xAxis.MaxValue = xMax + xSpan * 0.02;
            // The separator is created only when missing, so an existing one keeps its other
            // settings and only its Step changes.
            if (xAxis.Separator == null) xAxis.Separator = new LiveCharts.Wpf.Separator();
            // This aims at about 20 grid steps and never uses a step below 1: a span of 0 to 100
            // gives steps of 5, and a span of 0 to 10 gives steps of 1.
            xAxis.Separator.Step = Math.Max(1, (xMax - xMin) / 20.0);

            yAxis.MinValue = yMin;
            yAxis.MaxValue = yMax;
        }




        /// <summary>
        /// Runs as the window closes and releases the price chart before the base class raises the
        /// FormClosing event.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // unhook event if you attached it
            if (PriceBuySellChart != null)
                PriceBuySellChart.DataHover -= PriceBuySellChart_DataHover;

            // dispose chart gracefully
            if (PriceBuySellChart != null)
            {
                // The hover handler is removed before the chart is disposed. Setting the field to
                // null then makes both null checks skip if this override runs again.
                PriceBuySellChart.Dispose();
                PriceBuySellChart = null;
            }

            base.OnFormClosing(e);
        }



        /// <summary>
        /// Builds a new PriceBuySellChart from scratch. Null inputs become empty point lists, and
        /// only series that have points are added, so an empty buy or sell list adds no series at
        /// all.
        /// </summary>
        private void InitializePRiceFeedBuySellChartNew2(List<(int Index, decimal Price, decimal Qty)> priceFeed,
                                               List<(int Index, decimal Price, decimal Qty)> buyPoints,
                                               List<(int Index, decimal Price, decimal Qty)> sellPoints)
        {
            // PlotPoint works as an intermediate holder of Index, Price and Qty; the bounds are
            // computed from it before TTradePoint values are made for the series.
            var pfPts = new List<PlotPoint>();
            if (priceFeed != null)
                foreach (var p in priceFeed)
                    pfPts.Add(new PlotPoint(p.Index, (double)p.Price, 0)); // Y = Price

            var buyPts = new List<PlotPoint>();
            if (buyPoints != null)
                foreach (var p in buyPoints)
                    buyPts.Add(new PlotPoint(p.Index, (double)p.Price, (double)p.Qty)); // Y = Price

            var sellPts = new List<PlotPoint>();
            if (sellPoints != null)
                foreach (var p in sellPoints)
                    sellPts.Add(new PlotPoint(p.Index, (double)p.Price, (double)p.Qty)); // Y = Price

            // Build Y bounds from actual values
            var yList = new List<double>();
            if (pfPts.Count > 0) yList.AddRange(pfPts.ConvertAll(x => x.Price));
            if (buyPts.Count > 0) yList.AddRange(buyPts.ConvertAll(x => x.Price));
            if (sellPts.Count > 0) yList.AddRange(sellPts.ConvertAll(x => x.Price));

            double yMin, yMax;
            // Same padding rules as the update method: a flat series is widened by 2% each way or
            // set to -1..1 at zero, a normal range gets 5% added below and above, and no data
            // gives 0..1.
            if (yList.Count > 0)
            {
                var ymin = yList.Min();
                var ymax = yList.Max();
                if (Math.Abs(ymax - ymin) < 1e-12)
                {
                    yMin = (ymin == 0) ? -1 : ymin * 0.98;
                    yMax = (ymax == 0) ? 1 : ymax * 1.02;
                }
                else
                {
                    yMin = ymin * 0.95;
                    yMax = ymax * 1.05;
                }
            }
            else
            {
                yMin = 0;
                yMax = 1;
            }

            // X bounds (time points)
            var hasPF = pfPts.Count > 0;
            var hasBuy = buyPts.Count > 0;
            var hasSell = sellPts.Count > 0;
            // With no data at all the method returns here, before a chart is created or the hover
            // event is hooked, so the previous PriceBuySellChart stays in place.
            if (!(hasPF || hasBuy || hasSell)) return;

            double xMin, xMax;
            if (hasPF)
            {
                xMin = pfPts.Min(p => p.Index);
                xMax = pfPts.Max(p => p.Index);
                // A missing side counts as index 0. Example: feed indices 0..50, highest buy 55
                // and highest sell 52 give maxBuySell 55, so xMax becomes 55. If both are at or
                // below 50, xMax stays 50.
                var maxBuy = hasBuy ? buyPts.Select(a => a.Index).Max() : 0;
                var maxSell = hasSell ? sellPts.Select(a => a.Index).Max() : 0;
                var maxBuySell = maxBuy;
                if (maxBuySell < maxSell) maxBuySell = maxSell;
                if (xMax < maxBuySell)
                {
                    if (maxBuySell > maxSell) xMax = maxBuySell;
                    else xMax = maxSell;
                }
            }
            else if (hasBuy)
            {
                xMin = buyPts.Min(p => p.Index);
                xMax = buyPts.Max(p => p.Index);
            }
            else
            {
                xMin = sellPts.Min(p => p.Index);
                xMax = sellPts.Max(p => p.Index);
            }

            // Create XY values for each series (SINGLE axis)
            var collection = new SeriesCollection();

            if (hasPF)
            {
                // PointGeometry null draws the feed as a plain line with no markers, so only buys
                // and sells show up as hoverable shapes.
                var pfSeries = new LineSeries
                {
                    Title = "Price Feed",
                    Values = new ChartValues<TTradePoint>(
                        pfPts.ConvertAll(x => new TTradePoint(x.Index, x.Price, 0))
                    ),
                    PointGeometry = null,
                    StrokeThickness = 2,
                    Stroke = MediaBrushes.White
                };
                collection.Add(pfSeries);
            }

            if (hasBuy)
            {
                // Buy markers are green circles and sell markers are red triangles. Both use Y
                // axis 0, the only Y axis added below, so trades share the price scale of the
                // feed.
                var buySeries = new ScatterSeries
                {
                    Title = "Buy Points",
                    Values = new ChartValues<TTradePoint>(
                        buyPts.ConvertAll(x => new TTradePoint(x.Index, x.Price, x.Qty))
                    ),
                    PointGeometry = DefaultGeometries.Circle,
                    Fill = MediaBrushes.LimeGreen,
                    Stroke = MediaBrushes.LimeGreen,
                    StrokeThickness = 2,
                    ScalesYAt = 0
                };
                collection.Add(buySeries);
            }

            if (hasSell)
            {
                var sellSeries = new ScatterSeries
                {
                    Title = "Sell Points",
                    Values = new ChartValues<TTradePoint>(
                        sellPts.ConvertAll(x => new TTradePoint(x.Index, x.Price, x.Qty))
                    ),
                    PointGeometry = DefaultGeometries.Triangle,
                    Fill = MediaBrushes.Red,
                    Stroke = MediaBrushes.Red,
                    StrokeThickness = 2,
                    ScalesYAt = 0
                };
                collection.Add(sellSeries);
            }

            // Build chart


            PriceBuySellChart = new LiveCharts.WinForms.CartesianChart
            {
                Dock = DockStyle.Fill,
                Padding = new System.Windows.Forms.Padding(0),
                Margin = new System.Windows.Forms.Padding(0),
                BackColor = Color.FromArgb(18, 18, 18)
            };
            // The chart is set up in code here. The axes are cleared before new ones are added, so
            // each chart ends up with exactly one X axis and one Y axis.
            PriceBuySellChart.ForeColor = Color.White;

            PriceBuySellChart.Series = collection;

            // X axis label (time index)
            PriceBuySellChart.AxisX.Clear();
            // The X bounds use the same 5% and 2% padding and the same 20-step rule as the update
            // method, so both paths frame the same data alike.
            double xSpan = Math.Max(1, xMax - xMin);
            PriceBuySellChart.AxisX.Add(new Axis
            {
                Title = "Time (Index)",
                MinValue = xMin - xSpan * 0.05,
                MaxValue = xMax + xSpan * 0.02,
                Separator = new Separator { Step = Math.Max(1, (xMax - xMin) / 20.0) },
                FontSize = 12,
            });

            // Y axis label (price)
            PriceBuySellChart.AxisY.Clear();
            // N2 shows prices with two decimals and group separators, for example 1234.5 shows as
            // 1,234.50.
            PriceBuySellChart.AxisY.Add(new Axis
            {
                Title = "Price",
                LabelFormatter = v => v.ToString("N2"),
                MinValue = yMin,
                MaxValue = yMax,
                FontSize = 12,
            });

            // The tooltip is created before DataHover is hooked, so the handler always finds a
            // tooltip the first time a point is hovered.
            tradeToolTip = new TTradeTooltip();
            // hover event
            PriceBuySellChart.DataHover += PriceBuySellChart_DataHover;
        }


        /// <summary>
        /// Calls Select and Count on each list, so all three lists must be non-null. The buy series
        /// is always added, even when it has no points, and the sell series only when sells exist.
        /// </summary>
        private void InitializePriceFeedBuySellChartNew(
    List<(int Index, decimal Price, decimal Qty)> priceFeed,
    List<(int Index, decimal Price, decimal Qty)> buyPoints,
    List<(int Index, decimal Price, decimal Qty)> sellPoints)
        {
            // Feed, buy and sell prices are pooled into one list, so the Y range covers all three.
            // Example: prices from 100 to 200 give a range of 95 to 210, and with no prices at all
            // both bounds are 0.
            var allPrices = priceFeed.Select(p => (double)p.Price /* price */)
                                    .Concat(buyPoints.Select(p => (double)p.Price))
                                    .Concat(sellPoints.Select(p => (double)p.Price))
                                    .ToList();
            var yMin = allPrices.Count > 0 ? allPrices.Min() * 0.95 : 0;
            var yMax = allPrices.Count > 0 ? allPrices.Max() * 1.05 : 0;

            // Create LineSeries for price feed
            var priceFeedSeries = new LineSeries
            {
                Title = "Price Feed",
                Values = new ChartValues<TTradePoint>(priceFeed.Select(pf => new TTradePoint(pf.Index, (double)pf.Price, 0))),
                PointGeometry = null,
                StrokeThickness = 2,
                Stroke = System.Windows.Media.Brushes.White
            };

            // Create ScatterSeries for buy points (green dots)
            var buySeries = new ScatterSeries
            {
                Title = "Buy Points",
                Values = new ChartValues<TTradePoint>(buyPoints.Select(bp => new TTradePoint(bp.Index, (double)bp.Price, (double)bp.Qty))),
                PointGeometry = DefaultGeometries.Circle,
                Fill = System.Windows.Media.Brushes.LimeGreen,
                Stroke = System.Windows.Media.Brushes.LimeGreen,
                StrokeThickness = 2,
                ScalesYAt = 0
            };

            // Create ScatterSeries for sell points (red triangles)
            var sellSeries = new ScatterSeries
            {
                Title = "Sell Points",
                Values = new ChartValues<TTradePoint>(sellPoints.Select(sp => new TTradePoint(sp.Index, (double)sp.Price, (double)sp.Qty))),
                PointGeometry = DefaultGeometries.Triangle,
                Fill = System.Windows.Media.Brushes.Red,
                Stroke = System.Windows.Media.Brushes.Red,
                StrokeThickness = 2,
                ScalesYAt = 0
            };

            // Initialize the chart once
            PriceBuySellChart = new LiveCharts.WinForms.CartesianChart
            {
                Dock = DockStyle.Fill,
                Padding = new System.Windows.Forms.Padding(0),
                Margin = new System.Windows.Forms.Padding(0),
                BackColor = Color.FromArgb(18, 18, 18)
            };
            // A new chart replaces the field on every call; the earlier chart's hover subscription
            // is not removed here.
            PriceBuySellChart.ForeColor = Color.White;

            if (sellPoints.Count > 0)
            {
                PriceBuySellChart.Series = new SeriesCollection { priceFeedSeries, buySeries, sellSeries };
            }
            else
            {
                // Assign series collection
                PriceBuySellChart.Series = new SeriesCollection { priceFeedSeries, buySeries };
            }



            // X axis label (time index)
            PriceBuySellChart.AxisX.Clear();
            // With an empty feed the method stops right after clearing the X axis. No axes are
            // added, no tooltip is created and the hover event stays unhooked.
            if (priceFeed.Count == 0) return;
            PriceBuySellChart.AxisX.Add(new Axis
            {
                Title = "Time (Index)",
                MinValue = priceFeed.Min(p => p.Index),
                MaxValue = priceFeed.Max(p => p.Index),
                Separator = new Separator { Step = Math.Max(1, (priceFeed.Max(p => p.Index) - priceFeed.Min(p => p.Index)) / 20) }, // Step for 20 labels
                FontSize = 12,
            });

            // Y axis label (price)
            PriceBuySellChart.AxisY.Clear();
            PriceBuySellChart.AxisY.Add(new Axis
            {
                Title = "Price",
                LabelFormatter = value => value.ToString("N2"),
                MinValue = yMin,
                MaxValue = yMax,
                FontSize = 12,

            });


            tradeToolTip = new TTradeTooltip();
            // hover event
            PriceBuySellChart.DataHover += PriceBuySellChart_DataHover;
        }




        /// <summary>
        /// Feed, buy and sell values are all TTradePoint instances, so hovering the feed line shows
        /// the tooltip too, with a quantity of 0. Hovering a point of any other type does nothing.
        /// </summary>
        private void PriceBuySellChart_DataHover(object sender, ChartPoint chartPoint)
        {
            if (chartPoint.Instance is TTradePoint)
            {

                // The hovered point is handed to the tooltip, and the form is passed along when
                // the tooltip is shown. tradeToolTip must already have been created by one of the
                // initializers.
                tradeToolTip.Data = chartPoint.Instance as TTradePoint;
                tradeToolTip.DoShow(this);

            }


        }



        /// <summary>
        /// Builds the volatility chart, whose single line is bound directly to VolatilValues, so
        /// the chart draws whatever that collection holds.
        /// </summary>
        private void mInitializeVolatilChart()
        {
            // Create red/green lines for buySection and sellSection
            buySection = new AxisSection
            {
                Value = 0,
                Stroke = MediaBrushes.Green,
                StrokeThickness = 2,
                SectionWidth = 0 // Vertical line
            };
            // Both sections start at value 0 and have zero width, so each one draws as a single
            // 2-pixel line, green for buys and red for sells, at whatever value is set later.
            sellSection = new AxisSection
            {
                Value = 0,
                Stroke = MediaBrushes.Red,
                StrokeThickness = 2,
                SectionWidth = 0 // Vertical line
            };

            VolatilChart = new LiveCharts.WinForms.CartesianChart
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Series = new SeriesCollection
                    {
                    new LineSeries
                    {
                        // Y labels get a dollar sign in front of the raw value, so 12.5 shows as
                        // $12.5.
                        Title = "Price Volatility ",
                        Values = VolatilValues,
                        PointGeometry =  DefaultGeometries.Circle,
                        PointGeometrySize = 6

                    }
                },

                AxisX = new AxesCollection { new Axis { Title = "Index", LabelsRotation = 0 } },
                AxisY = new AxesCollection { new Axis { Title = "Volatility", LabelFormatter = val => string.Format("${0}", val) } }


            };

        }
        /// <summary>
        /// Builds the strategy chart and adds it to pnlGraph2. Each of its five line series is
        /// bound to a field collection, so changing lowPriceSeries, highPriceSeries,
        /// avgPriceSeries, currentPriceSeries or nextBuySeries updates the chart.
        /// </summary>
        private void mInitializeStrategyChart()
        {
            this.StrategyChart = new LiveCharts.WinForms.CartesianChart
            {
                Dock = DockStyle.Fill,
                Series = new SeriesCollection
                    {
                    new LineSeries
                    {
                        // The low and high lines use dash patterns 2 and 4, so they look different
                        // even apart from colour. LineSmoothness 0 draws straight segments between
                        // points.
                        Title = "Low Price",
                        Values = lowPriceSeries,
                        Stroke = System.Windows.Media.Brushes.Blue,
                        Fill = System.Windows.Media.Brushes.Transparent,
                        PointGeometry = null,
                        StrokeThickness = 2,
                        LineSmoothness = 0,
                        StrokeDashArray = new System.Windows.Media.DoubleCollection { 2 } // Dotted
                    },
                    new LineSeries
                    {
                        Title = "High Price",
                        Values = highPriceSeries,
                        Stroke = System.Windows.Media.Brushes.Red,
                        Fill = System.Windows.Media.Brushes.Transparent,
                        PointGeometry = null,
                        StrokeThickness = 2,
                        LineSmoothness = 0,
                        StrokeDashArray = new System.Windows.Media.DoubleCollection { 4 } // Dotted
                    },
                    new LineSeries
                    {
                        Title = "Avg Market Price",
                        Values = avgPriceSeries,
                        Stroke = System.Windows.Media.Brushes.Orange,
                        Fill = System.Windows.Media.Brushes.Transparent,
                        PointGeometry = null,
                        StrokeThickness =2,
                        LineSmoothness = 0
                    },
                    new LineSeries
                    {
                        Title = "Current Price",
                        Values = currentPriceSeries,
                        Stroke = System.Windows.Media.Brushes.Green,
                        PointGeometry =  DefaultGeometries.Circle,
                        PointGeometrySize = 16,
                        StrokeThickness =3
                    },
                    new LineSeries
                    {
                        Title = "Next Buy Level",
                        Values = nextBuySeries,
                        Stroke = System.Windows.Media.Brushes.Purple,
                        PointGeometry =  DefaultGeometries.Triangle,
                        PointGeometrySize = 16,
                        StrokeThickness =3
                    }
                },
                AxisX = new AxesCollection { new  Axis { Title = "Step", Labels = new[] { "Start", "End" }  }  },
                AxisY = new AxesCollection { new  Axis { Title = "Price", LabelFormatter = val => string.Format("${0}", val) } },
                LegendLocation = LegendLocation.Top,
                Background = System.Windows.Media.Brushes.White


            };
            // Black legend text keeps the legend readable on the chart's white background.
            StrategyChart.DefaultLegend = new DefaultLegend { Foreground = System.Windows.Media.Brushes.Black };
            // Setting DataTooltip to null turns off LiveCharts' default hover tooltip for this
            // chart.
            StrategyChart.DataTooltip = null; // optional

            // The chart fills pnlGraph2 because its Dock is Fill. The X axis labels name only
            // positions 0 and 1, as Start and End.
            this.pnlGraph2.Controls.Add(this.StrategyChart);
            
            StrategyChart.LegendLocation = LegendLocation.Top;

        }




    }



}
