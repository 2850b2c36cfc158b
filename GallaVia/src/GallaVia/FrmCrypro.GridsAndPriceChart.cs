/*
 * Fills the form's two trade grids and draws its price chart with buy and sell markers.
 * LoadTradesIntoGrid writes an advisory result's trades as unbound rows into dgrFuture, whose
 * columns mEnsureFutureGridColumns must create first. RefreshFuturesGrid rebuilds the binding list
 * behind dgvFutureTrades from the tracker's positions, filtered by _futuresFilterMode, and that
 * list exists only after mInitFutureTradeGrid has run. Both grid loaders pick a target price the
 * same way and let TFuturesTradeTracker.mComputePnl produce the PnL they show. mEnsureChart builds
 * the chart once around three shared value collections, which the chart update methods clear,
 * refill, rescale and label through the price tracker's index-to-time map.
 */
using BridaVio.Advisory;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.WinForms;
using LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Axis = LiveCharts.Wpf.Axis;
using Separator = LiveCharts.Wpf.Separator;
using UserControl = System.Windows.Controls.UserControl;
using CartesianChart = LiveCharts.WinForms.CartesianChart;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Drawing.Color;

namespace GallaVia
{
  public partial class FrmCrypro : Form
  {
    /// <summary>
    /// Replaces every row of dgrFuture with one row per trade in res.TradesUsed. The values are
    /// added by position, so their order must match the Date, Action, Price, Qty, PnL, Note columns
    /// that mEnsureFutureGridColumns creates.
    /// </summary>
    private void LoadTradesIntoGrid(TAdvisoryResult res)
    {
      // Grid controls may only be touched on the UI thread, so a call from another thread re-posts
      // itself with the same result and returns at once.
      if (InvokeRequired)
      {
        BeginInvoke(new Action(() => LoadTradesIntoGrid(res)));
        return;
      }

      // Rows are cleared before the null check, so a null result or a null trade list leaves the
      // grid empty instead of showing stale trades.
      dgrFuture.Rows.Clear();

      if (res == null || res.TradesUsed == null)
        return;

      foreach (TFuturesPositionRecord btrade in res.TradesUsed)
      {
       // The target price handed to mComputePnl defaults to the exit price, or 0 when there is
       // none. When the exit equals the entry, a non-negative realized or unrealized PnL swaps in
       // the take-profit price and a negative one swaps in the stop-loss. A null exit price never
       // equals the entry, so it keeps 0.
       decimal TP = btrade.ExitPrice ?? 0;
        // The first branch wins whenever either PnL is at least 0. For example, realized 2 and
        // unrealized -5 picks the take-profit price. A null PnL compares false on both sides.
        if (btrade.ExitPrice == btrade.EntryPrice && (btrade.RealizedPnl >= 0 || btrade.UnRealizedPnl >= 0))
         TP = btrade.TakeProfitPrice ?? 0;
        else if (btrade.ExitPrice == btrade.EntryPrice && (btrade.RealizedPnl < 0 || btrade.UnRealizedPnl < 0))
          TP = btrade.StopLossPrice ?? 0;

        // The last value, the symbol, fills the column headed Note.
        dgrFuture.Rows.Add(
            btrade.CloseTimeUtc.Value.ToString("yyyy-MM-dd HH:mm"),
            mToActionString(btrade.Side),
            btrade.EntryPrice,
            btrade.Quantity,
           TFuturesTradeTracker.mComputePnl( btrade.UnRealizedPnl ?? 0, btrade.RealizedPnl ?? 0, TP, btrade.StopLossPrice ?? 0, btrade.EntryPrice, btrade.Quantity, btrade.Side, btrade.ExitReason ),
            btrade.Symbol
        );
      }
      // Forces the grid to lay out and repaint once all rows have been added.
      dgrFuture.ResumeLayout();
      dgrFuture.Refresh();

    }
    /// <summary>
    /// Rebuilds the rows of dgvFutureTrades from _botCtrl.FuturesTracker.Positions. Every position
    /// becomes a flattened TFuturesPositionView, whose property names are the column names used by
    /// SetupFuturesGridColumns.
    /// </summary>
    public void RefreshFuturesGrid()
    {
      // The binding list drives grid updates, so it must only change on the UI thread. Calls from
      // other threads are re-posted.
      if (InvokeRequired)
      {
        BeginInvoke(new Action(RefreshFuturesGrid));
        return;
      }

      // Clearing and refilling the same list keeps the binding source and the grid attached to it.
      // Replacing the list would break that link.
      _futuresBindingList.Clear();

      var positions = _botCtrl.FuturesTracker.Positions;

      // Filter your records
      IEnumerable<TFuturesPositionRecord> filtered = positions;

      // Open and Closed keep positions by IsOpen. Any other mode shows every position.
      switch (_futuresFilterMode)
      {
        case TFuturesGridFilterMode.Open:
          filtered = positions.Where(p => p.IsOpen);
          break;

        case TFuturesGridFilterMode.Closed:
          filtered = positions.Where(p => !p.IsOpen);
          break;

        case TFuturesGridFilterMode.All:
        default:
          // no filtering
          break;
      }

      foreach (var p in filtered)
      {
        // Uses the same target-price choice as LoadTradesIntoGrid, so both grids pass mComputePnl
        // the same inputs for the same position.
        decimal TP = p.ExitPrice ?? 0;
        if (p.ExitPrice == p.EntryPrice && (p.RealizedPnl >= 0 ||p.UnRealizedPnl >= 0))
          TP = p.TakeProfitPrice ?? 0;
        else if (p.ExitPrice == p.EntryPrice && (p.RealizedPnl < 0 || p.UnRealizedPnl <0))
          TP = p.StopLossPrice ?? 0;
        // Side and ExitReason become strings and IsOpen becomes "Open" or "Closed". The
        // RealizedPnl column shows the value from mComputePnl, not the position's own realized
        // PnL.
        var view = new TFuturesPositionView
        {
          Id = p.Id,
          Symbol = p.Symbol,
          Side = p.Side.ToString(),
          EntryPrice = p.EntryPrice,
          Quantity = p.Quantity,
          Leverage = p.Leverage,
          MarginUsed = p.MarginUsed,
          TakeProfitPrice = p.TakeProfitPrice,
          StopLossPrice = p.StopLossPrice,
          OpenTimeUtc = p.OpenTimeUtc,
          CloseTimeUtc = p.CloseTimeUtc,
          ExitPrice = p.ExitPrice,
          RealizedPnl =TFuturesTradeTracker.mComputePnl( p.UnRealizedPnl ?? 0,p.RealizedPnl ?? 0, TP, p.StopLossPrice ?? 0, p.EntryPrice, p.Quantity, p.Side, p.ExitReason ),
          UnRealizedPnl = p.UnRealizedPnl,
          InitialMargin = p.InitialMargin,
          MaintenanceMargin = p.MaintenanceMargin,
          BreakEvenPrice = p.BreakEvenPrice,
          ExitReason = p.ExitReason.ToString(),
          Status = p.IsOpen ? "Open" : "Closed"
        };

        // Each Add on the binding list appends one row to the bound grid.
        _futuresBindingList.Add(view);
      }

      // After BindingSource.DataSource is set, ensure columns are configured:
      if (dgvFutureTrades.Columns.Count > 0)
        SetupFuturesGridColumns();
    }
    /// <summary>
    /// Must run before RefreshFuturesGrid, which clears and fills the list created here. The grid
    /// generates one column per public property of TFuturesPositionView, and these are then renamed
    /// and formatted.
    /// </summary>
    private void mInitFutureTradeGrid()
    {
      // Clean setup
      _futuresBindingList = new BindingList<TFuturesPositionView>();
      // The binding source sits between the list and the grid, so the grid follows the list's add
      // and clear notifications.
      _futuresBindingSource = new BindingSource { DataSource = _futuresBindingList };

      dgvFutureTrades.DataSource = _futuresBindingSource;

      // Let the grid auto-generate columns initially
      dgvFutureTrades.AutoGenerateColumns = true;
      dgvFutureTrades.DataSource = _futuresBindingSource;
      // The grid is display-only: no editing, no new-row line and no deleting.
      dgvFutureTrades.ReadOnly = true;
      dgvFutureTrades.AllowUserToAddRows = false;
      dgvFutureTrades.AllowUserToDeleteRows = false;
      dgvFutureTrades.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
      // Fill mode divides the grid's width among the visible columns.
      dgvFutureTrades.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

      // Customize header text + formatting:
      SetupFuturesGridColumns();
    }
    /// <summary>
    /// Looks columns up by property name and skips any that do not exist yet. This lets it be
    /// called before columns are generated, and again from RefreshFuturesGrid once they are.
    /// </summary>
    private void SetupFuturesGridColumns()
    {
      // Hide Id
      if (dgvFutureTrades.Columns["Id"] != null)
        dgvFutureTrades.Columns["Id"].Visible = false;

      // Rename headers
      SetHeader("Symbol", "Symbol");
      // Each call sets only the header text. Data binding still uses the property name.
      SetHeader("Side", "Side");
      SetHeader("EntryPrice", "Entry");
      SetHeader("Quantity", "Qty");
      SetHeader("Leverage", "Lev");
      SetHeader("MarginUsed", "Margin");
      SetHeader("TakeProfitPrice", "TP");
      SetHeader("StopLossPrice", "SL");
      SetHeader("OpenTimeUtc", "Open Time (UTC)");
      SetHeader("CloseTimeUtc", "Close Time (UTC)");
      SetHeader("ExitPrice", "Exit");
      SetHeader("RealizedPnl", "Realized PnL");
      SetHeader("UnRealizedPnl", "UnRealized PnL");
      SetHeader("InitialMargin", "Initial Margin");
      // Header text for the MaintenanceMargin property.
      SetHeader("MaintenanceMargin", "Manage Margin ");
      SetHeader("BreakEvenPrice", "Break Even Price");
      SetHeader("ExitReason", "Exit Reason");
      SetHeader("Status", "Status");

      // Format numeric fields
      FormatDecimal("EntryPrice", "N2");
      FormatDecimal("ExitPrice", "N2");
      FormatDecimal("TakeProfitPrice", "N2");
      FormatDecimal("StopLossPrice", "N2");
      FormatDecimal("Quantity", "N6");
      FormatDecimal("RealizedPnl", "N2");
      FormatDecimal("MarginUsed", "N2");
      FormatDecimal("UnRealizedPnl", "N2");
      FormatDecimal("InitialMargin", "N2");
      FormatDecimal("MaintenanceMargin", "N2");
      FormatDecimal("BreakEvenPrice", "N2");
      // Format dates
      FormatDate("OpenTimeUtc");
      FormatDate("CloseTimeUtc");
    }
    /// <summary>
    /// Renames a column's header if the column exists, and otherwise does nothing.
    /// </summary>
    private void SetHeader(string columnName, string headerText)
    {
      var col = dgvFutureTrades.Columns[columnName];
      if (col != null)
        col.HeaderText = headerText;
    }

    /// <summary>
    /// Applies a numeric format string and right alignment so the figures line up by digit, and
    /// does nothing if the column is missing.
    /// </summary>
    private void FormatDecimal(string columnName, string format)
    {
      var col = dgvFutureTrades.Columns[columnName];
      if (col != null)
      {
        col.DefaultCellStyle.Format = format;
        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
      }
    }

    /// <summary>
    /// Sets a 24-hour date-time format on a column if it exists.
    /// </summary>
    private void FormatDate(string columnName)
    {
      var col = dgvFutureTrades.Columns[columnName];
      if (col != null)
        col.DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
    }

    /// <summary>
    /// Prepares dgrFuture for LoadTradesIntoGrid, which adds rows by value. The six columns are
    /// created only while the grid has none, so repeated calls keep the existing columns but
    /// reapply the styles.
    /// </summary>
    private void mEnsureFutureGridColumns()
    {
      var g = dgrFuture;

      if (g.Columns.Count == 0)
      {
        // Each column gets a name used by the style lookups below and a header text.
        g.Columns.Add("Date", "Date/Time");
        g.Columns.Add("Action", "Action");
        g.Columns.Add("Price", "Price");
        g.Columns.Add("Qty", "Qty");
        g.Columns.Add("PnL", "PnL");
        g.Columns.Add("Note", "Note");
      }

      g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
      g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
      g.RowTemplate.Height = 22;
      g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
      g.ReadOnly = true;
      // Rows.Add with values needs an unbound grid, so any data source is removed.
      g.DataSource = null;

      // cell styles
      g.Columns["Price"].DefaultCellStyle.Format = "N2";
      g.Columns["Qty"].DefaultCellStyle.Format = "N4";
      g.Columns["PnL"].DefaultCellStyle.Format = "N2";

      g.Columns["Date"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
      g.Columns["Price"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
      g.Columns["Qty"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
      g.Columns["PnL"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
    }

    /// <summary>
    /// Builds the chart once, guarded by _chartInitialized. Must run before the update methods,
    /// which return at once while the flag is false.
    /// </summary>
    private void mEnsureChart()
    {
      if (_chartInitialized)
        return;

      // --- Create shared value collections ---
      _priceValues = new ChartValues<TTradePoint>();
      _buyValues = new ChartValues<TTradePoint>();
      _sellValues = new ChartValues<TTradePoint>();

      // --- Create series with colors ---
      _priceSeries = new LineSeries
      {
        Title = "Price Feed",
        Values = _priceValues,
        PointGeometry = null,
        StrokeThickness = 2,
        Stroke = Brushes.White
      };

      // Buy points are green circles and sell points red triangles. Both are scaled on the first Y
      // axis, the same one as the price line.
      _buySeries = new ScatterSeries
      {
        Title = "Buy Points",
        Values = _buyValues,
        PointGeometry = DefaultGeometries.Circle,
        Fill = Brushes.LimeGreen,
        Stroke = Brushes.LimeGreen,
        StrokeThickness = 2,
        ScalesYAt = 0
      };

      _sellSeries = new ScatterSeries
      {
        Title = "Sell Points",
        Values = _sellValues,
        PointGeometry = DefaultGeometries.Triangle,
        Fill = Brushes.Red,
        Stroke = Brushes.Red,
        StrokeThickness = 2,
        ScalesYAt = 0
      };

      // The series order fixes the draw order: price first, then buys, then sells on top.
      _series = new SeriesCollection { _priceSeries, _buySeries, _sellSeries };

      // --- Chart control ---
      PriceBuySellChart = new CartesianChart
      {
        Dock = DockStyle.Fill,
        Padding = new Padding(0),
        Margin = new Padding(0),
        BackColor = Color.FromArgb(18, 18, 18),
        Series = _series
      };
      PriceBuySellChart.ForeColor = Color.White; // axes text
      // Inside mEnsureChart after creating PriceBuySellChart:
      PriceBuySellChart.AxisX.Add(new Axis
      {
        Title = "Time (Index)",
        MinValue = 0,
        MaxValue = 1,
        Separator = new Separator { Step = 1 },
        FontSize = 12
      });

      // Y labels show prices with two decimals.
      PriceBuySellChart.AxisY.Add(new Axis
      {
        Title = "Price",
        LabelFormatter = v => v.ToString("N2"),
        MinValue = 0,
        MaxValue = 1,
        FontSize = 12
      });

      // A tooltip object is created and the DataHover handler is attached.
      tradeToolTip = new TTradeTooltip();
      
 
      PriceBuySellChart.DataHover+= PriceBuySellChart_DataHover;
     
      

      // From here on, repeat calls return at the top and the collections above are never
      // recreated.
      _chartInitialized = true;
      PriceBuySellChart.DisableAnimations = true;
      PriceBuySellChart.Hoverable = false;

      // The built-in data tooltip is removed.
      PriceBuySellChart.DataTooltip = null; // CUSTOM TOOLTIP CONTROL
    }

    /// <summary>
    /// Counts how many consecutive indices from startIdx have a time before the start time plus
    /// span. It stops at the first index missing from TimeIndex and returns at least 1. For
    /// example, with a tick every 10 seconds and a 5-minute span, it returns 30.
    /// </summary>
    private int IndicesForSpanold(TimeSpan span, int startIdx)
    {
     if( !_botCtrl.PriceTracker.TimeIndex.TryGetValue(startIdx, out var start) )
        return 1;
      var end = start + span;

      int i = startIdx;
      while (_botCtrl.PriceTracker.TimeIndex.TryGetValue(i, out var t) && t < end)
        i++;

      int count = i - startIdx;
      return Math.Max(1, count);
    }
    /// <summary>
    /// Clamps the start into the TimeIndex key range, then counts indices until one has a time at
    /// or past start plus span or the keys run out. Indices missing from the map are passed over
    /// but still counted, and the result is at least 1.
    /// </summary>
    private int IndicesForSpanold2(TimeSpan span, int startRawIdx)
    {
      var ti = _botCtrl.PriceTracker.TimeIndex;
      if (ti.Count == 0) return 1;

      // Min and Max scan every key, so each call is linear in the size of the map.
      int minKey = ti.Keys.Min();
      int maxKey = ti.Keys.Max();

      // Clamp to available time index range
      startRawIdx = Math.Min(Math.Max(startRawIdx, minKey), maxKey);

      if (!ti.TryGetValue(startRawIdx, out var start))
      {
        
        return 1;
      }

      var end = start + span;

      int i = startRawIdx;
      DateTime curr = start;

      // Count indices until we reach or exceed the span end time
      while (i <= maxKey && (!ti.TryGetValue(i, out curr) || curr < end))
        i++;

      int count = i - startRawIdx;
      return Math.Max(1, count);
    }
    /// <summary>
    /// Gives the number of raw indices that cover span, starting at startRawIdx. An empty map or a
    /// start with no time gives 1. The start is clamped into the key range first, so an index past
    /// the data counts from the last key.
    /// </summary>
    private int IndicesForSpan(TimeSpan span, int startRawIdx)
    {
      var ti = _botCtrl.PriceTracker.TimeIndex;
      if (ti.Count == 0)
        return 1;

      int minKey = ti.Keys.Min();
      int maxKey = ti.Keys.Max();

      // Clamp to available time index range
      startRawIdx = Math.Min(Math.Max(startRawIdx, minKey), maxKey);

      // Retrieve start time
      if (!ti.TryGetValue(startRawIdx, out var start))
        return 1;

      var end = start + span;

      int i = startRawIdx;
      DateTime curr;

      // Count indices until we reach or exceed the span end time
      while (true)
      {
        // Stopping past maxKey limits the count to the end of the data. A span longer than the
        // recorded history returns everything from the start onward.
        if (i > maxKey)
          break;

        // Missing indices are not tested and are simply counted. Only a recorded time at or past
        // the end stops the loop.
        if (ti.TryGetValue(i, out curr))
        {
          if (curr >= end)
            break;
        }

        i++;
      }

      // For example, with a start at key 10 and the first time at least 5 minutes later at key 40,
      // the count is 30. Max keeps the result at least 1 even when the very next index already
      // reaches the end.
      int count = i - startRawIdx;
      return Math.Max(1, count);
    }
    /// <summary>
    /// Refills the three chart collections from (t, price, confidence) tuples. It then fits both
    /// axes around the data and sets the X step and labels so that ticks fall about every five
    /// minutes of real time.
    /// </summary>
    private void UpdatePriceFeedBuySellChart(
      List<(int t, decimal price, decimal confidence)> priceFeed,
      List<(int t, decimal price, decimal confidence)> buyPoints,
      List<(int t, decimal price, decimal confidence)> sellPoints)
    {
      // Does nothing until mEnsureChart has built the collections and the axes.
      if (!_chartInitialized)
        return;

      bool hasFeed = priceFeed != null && priceFeed.Count > 0;
      bool hasBuys = buyPoints != null && buyPoints.Count > 0;
      bool hasSells = sellPoints != null && sellPoints.Count > 0;

      // --- Clear old data ---
      _priceValues.Clear();
      if (hasFeed)
      {
        for (int i = 0; i < priceFeed.Count; i++)
        {
          var p = priceFeed[i];
          // Index t is divided by TimeCompression for the X position. Price points carry a size of
          // 0.
          _priceValues.Add(new TTradePoint(p.t/TimeCompression, (double)p.price, 0.0));
        }
      }

      _buyValues.Clear();
      if (hasBuys)
      {
        for (int i = 0; i < buyPoints.Count; i++)
        {
          var p = buyPoints[i];
          // size >= 0.5 to keep them visible
          var sizeBuy = Math.Max(0.5, (double)p.confidence);
          _buyValues.Add(new TTradePoint(p.t / TimeCompression, (double)p.price, sizeBuy));
        }
      }

      _sellValues.Clear();
      if (hasSells)
      {
        for (int i = 0; i < sellPoints.Count; i++)
        {
          var p = sellPoints[i];
          var sizeSell = Math.Max(0.5, (double)p.confidence);
          _sellValues.Add(new TTradePoint(p.t/ TimeCompression, (double)p.price, sizeSell));
        }
      }

      // (De)show series depending on whether we have data
      _priceSeries.Visibility = hasFeed ? Visibility.Visible : Visibility.Collapsed;
      _buySeries.Visibility = hasBuys ? Visibility.Visible : Visibility.Collapsed;
      _sellSeries.Visibility = hasSells ? Visibility.Visible : Visibility.Collapsed;

      // With no data at all, the axes keep their previous bounds.
      if (!(hasFeed || hasBuys || hasSells))
        return; // Nothing to show

      // ---------------------------------
      // Gather ALL X and Y values
      // ---------------------------------

      double yMin = double.PositiveInfinity;
      double yMax = double.NegativeInfinity;

      // Min/Max Y
      if (hasFeed) foreach (var v in _priceValues) { yMin = Math.Min(yMin, v.Y); yMax = Math.Max(yMax, v.Y); }
      if (hasBuys) foreach (var v in _buyValues) { yMin = Math.Min(yMin, v.Y); yMax = Math.Max(yMax, v.Y); }
      if (hasSells) foreach (var v in _sellValues) { yMin = Math.Min(yMin, v.Y); yMax = Math.Max(yMax, v.Y); }

      // Fallbacks Y
      if (double.IsInfinity(yMin) || double.IsInfinity(yMax))
      {
        yMin = 0; yMax = 1;
      }
      else if (Math.Abs(yMax - yMin) < 1e-12)
      {
        // expand flat line
        yMin = yMin == 0 ? -1 : yMin * 0.98;
        yMax = yMax == 0 ? +1 : yMax * 1.02;
      }
      else
      {
        // small vertical padding (5%)
        var padY = (yMax - yMin) * 0.05;
        yMin -= padY;
        yMax += padY;
      }

      // Min/Max X
      double xMin = double.PositiveInfinity;
      double xMax = double.NegativeInfinity;

      // The X range comes from the stored point times, each divided by TimeCompression.
      if (hasFeed) foreach (var v in _priceValues) { xMin = Math.Min(xMin, v.X); xMax = Math.Max(xMax, v.X); }
      if (hasBuys) foreach (var v in _buyValues) { xMin = Math.Min(xMin, v.X); xMax = Math.Max(xMax, v.X); }
      if (hasSells) foreach (var v in _sellValues) { xMin = Math.Min(xMin, v.X); xMax = Math.Max(xMax, v.X); }

      // Fallbacks X
      if (double.IsInfinity(xMin) || double.IsInfinity(xMax))
      {
        xMin = 0; xMax = 1;
      }
      else
      {
        // The left side gets at least 1 unit or 5 percent of the span, and the right side at least
        // 1 unit or 2 percent. For example, 10 to 30 becomes 9 to 31. A single point is treated as
        // a span of 1.
        double xSpan = xMax - xMin;
        if (xSpan < 1e-9) xSpan = 1; // single point → give a 1-unit span
        var padX = Math.Max(1E0, xSpan * 0.05);
        xMin -= padX;
        xMax += Math.Max(1e-0, xSpan * 0.02);
      }

      // ---------------------------------
      // Apply bounds to axes
      // ---------------------------------
      var ax = PriceBuySellChart.AxisX[0];
      var ay = PriceBuySellChart.AxisY[0];

      // X axis live: Time compression
      ax.MinValue = xMin;
      ax.MaxValue = xMax;

      // Y axis live: price
      ay.MinValue = yMin;
      ay.MaxValue = yMax;

      ax.Title = "Time";
      if (ax.Separator == null)
        ax.Separator = new Separator();

      // Maps raw index to time. Without it no tick step or labels can be worked out, so the bounds
      // just set stay and the method returns.
      var ti = _botCtrl.PriceTracker.TimeIndex;
      if (ti.Count == 0)
        return;

      int minKey = ti.Keys.Min();
      int maxKey = ti.Keys.Max();

      // Ticks are spaced to about this many minutes of real time.
      int intervalMinutes = 5;
      var span = TimeSpan.FromMinutes(intervalMinutes);

      // Visible raw index range, clamped to the available time index range
      int startRawIndex = (int)Math.Floor(ax.MinValue * TimeCompression);
      int endRawIndex = (int)Math.Ceiling(ax.MaxValue * TimeCompression);
      startRawIndex = Math.Min(Math.Max(startRawIndex, minKey), maxKey);
      endRawIndex = Math.Min(Math.Max(endRawIndex, minKey), maxKey);
      if (endRawIndex <= startRawIndex)
        endRawIndex = Math.Min(startRawIndex + 1, maxKey);

      DateTime startTime = DateTime.MinValue;
      DateTime endTime = DateTime.MinValue;

      // First available time at or after the start index
      int idx = startRawIndex;
      while (idx <= maxKey && !ti.TryGetValue(idx, out startTime))
        idx++;
      if (idx > maxKey)
      {
        startTime = ti[minKey];
        startRawIndex = minKey;
      }

      // Last available time at or before the end index
      idx = endRawIndex;
      while (idx >= minKey && !ti.TryGetValue(idx, out endTime))
        idx--;
      if (idx < minKey)
      {
        endTime = ti[maxKey];
        endRawIndex = maxKey;
      }

      // These give the average seconds per raw index. For example, 100 indices over 500 seconds
      // give 5 seconds each, so 300 seconds take 60 indices. The floors of 1, 0.001 and 0.1 stop a
      // division by zero or a zero step.
      double indexCount = Math.Max(1, endRawIndex - startRawIndex);
      double secondsPerIndex = Math.Max(0.001, (endTime - startTime).TotalSeconds) / indexCount;
      double indicesPerInterval = Math.Max(1.0, span.TotalSeconds / Math.Max(0.1, secondsPerIndex));

      // The raw index count becomes an axis step by dividing by TimeCompression. For example, 60
      // indices with a TimeCompression of 10 give a step of 6. The step never goes below 0.025.
      double step5m_compressed = Math.Max(0.025, indicesPerInterval / TimeCompression);

      ax.Separator.Step =  step5m_compressed;

     
      // Maps each tick value back to a rounded raw index and shows its time. Ticks that land on an
      // index with no time are left blank. The lambda keeps the TimeIndex map it was given here.
      ax.LabelFormatter = value =>
      {
        int rawIndex = (int)Math.Round(value * TimeCompression);
        return ti.TryGetValue(rawIndex, out var dt)
            ? $"{dt:yyyy-MM-dd} {dt.Hour:00}:{dt.Minute:00}"
            : "";
      };
    }
    /// <summary>
    /// Fills the series and fits the axes exactly as UpdatePriceFeedBuySellChart does. The X step
    /// here comes from IndicesForSpan instead of an averaged time per index, and a missing
    /// TimeIndex is not checked.
    /// </summary>
    private void UpdatePriceFeedBuySellChartold(
    List<(int t, decimal price, decimal confidence)> priceFeed,
    List<(int t, decimal price, decimal confidence)> buyPoints,
    List<(int t, decimal price, decimal confidence)> sellPoints)
    {
      if (!_chartInitialized)
        return;

      bool hasFeed = priceFeed != null && priceFeed.Count > 0;
      bool hasBuys = buyPoints != null && buyPoints.Count > 0;
      bool hasSells = sellPoints != null && sellPoints.Count > 0;

      // --- Clear old data ---
      _priceValues.Clear();
      // Each collection is refilled exactly as in UpdatePriceFeedBuySellChart: index over
      // TimeCompression for X, confidence floored at 0.5 for marker size.
      if (hasFeed)
      {
        for (int i = 0; i < priceFeed.Count; i++)
        {
          var p = priceFeed[i];
          _priceValues.Add(new TTradePoint(p.t / TimeCompression, (double)p.price, 0.0));
        }
      }

      _buyValues.Clear();
      if (hasBuys)
      {
        for (int i = 0; i < buyPoints.Count; i++)
        {
          var p = buyPoints[i];
          // size >= 0.5 to keep them visible
          var sizeBuy = Math.Max(0.5, (double)p.confidence);
          _buyValues.Add(new TTradePoint(p.t / TimeCompression, (double)p.price, sizeBuy));
        }
      }

      _sellValues.Clear();
      if (hasSells)
      {
        for (int i = 0; i < sellPoints.Count; i++)
        {
          var p = sellPoints[i];
          var sizeSell = Math.Max(0.5, (double)p.confidence);
          _sellValues.Add(new TTradePoint(p.t / TimeCompression, (double)p.price, sizeSell));
        }
      }

      // (De)show series depending on whether we have data
      _priceSeries.Visibility = hasFeed ? Visibility.Visible : Visibility.Collapsed;
      _buySeries.Visibility = hasBuys ? Visibility.Visible : Visibility.Collapsed;
      _sellSeries.Visibility = hasSells ? Visibility.Visible : Visibility.Collapsed;

      if (!(hasFeed || hasBuys || hasSells))
        return; // Nothing to show

      // ---------------------------------
      // Gather ALL X and Y values
      // ---------------------------------

      double yMin = double.PositiveInfinity;
      double yMax = double.NegativeInfinity;

      // Min/Max Y
      if (hasFeed) foreach (var v in _priceValues) { yMin = Math.Min(yMin, v.Y); yMax = Math.Max(yMax, v.Y); }
      if (hasBuys) foreach (var v in _buyValues) { yMin = Math.Min(yMin, v.Y); yMax = Math.Max(yMax, v.Y); }
      if (hasSells) foreach (var v in _sellValues) { yMin = Math.Min(yMin, v.Y); yMax = Math.Max(yMax, v.Y); }

      // Fallbacks Y
      if (double.IsInfinity(yMin) || double.IsInfinity(yMax))
      {
        yMin = 0; yMax = 1;
      }
      else if (Math.Abs(yMax - yMin) < 1e-12)
      {
        // expand flat line
        yMin = yMin == 0 ? -1 : yMin * 0.98;
        yMax = yMax == 0 ? +1 : yMax * 1.02;
      }
      else
      {
        // small vertical padding (5%)
        var padY = (yMax - yMin) * 0.05;
        yMin -= padY;
        yMax += padY;
      }

      // Min/Max X
      double xMin = double.PositiveInfinity;
      double xMax = double.NegativeInfinity;

      // The X range uses the same sources and padding as UpdatePriceFeedBuySellChart.
      if (hasFeed) foreach (var v in _priceValues) { xMin = Math.Min(xMin, v.X); xMax = Math.Max(xMax, v.X); }
      if (hasBuys) foreach (var v in _buyValues) { xMin = Math.Min(xMin, v.X); xMax = Math.Max(xMax, v.X); }
      if (hasSells) foreach (var v in _sellValues) { xMin = Math.Min(xMin, v.X); xMax = Math.Max(xMax, v.X); }

      // Fallbacks X
      if (double.IsInfinity(xMin) || double.IsInfinity(xMax))
      {
        xMin = 0; xMax = 1;
      }
      else
      {
        double xSpan = xMax - xMin;
        if (xSpan < 1e-9) xSpan = 1; // single point → give a 1-unit span
        var padX = Math.Max(1E0, xSpan * 0.05);
        xMin -= padX;
        xMax += Math.Max(1e-0, xSpan * 0.02);
      }

      // ---------------------------------
      // Apply bounds to axes
      // ---------------------------------
      var ax = PriceBuySellChart.AxisX[0];
      var ay = PriceBuySellChart.AxisY[0];

      // X axis live: Time compression
      ax.MinValue = xMin;
      ax.MaxValue = xMax;

      // Y axis live: price
      ay.MinValue = yMin;
      ay.MaxValue = yMax;

      ax.Title = "Time";
      if (ax.Separator == null)
        ax.Separator = new Separator();



      // The step is sized to cover five minutes of real time.
      var span = TimeSpan.FromMinutes(5);

      // Find first with an available time index between minIndex and maxID
      int maxRawIndex = _botCtrl.PriceTracker.TimeIndex.Keys.DefaultIfEmpty().Max();
      int startRawIndex = (int)Math.Round(ax.MinValue);
      while (startRawIndex <= maxRawIndex && !_botCtrl.PriceTracker.TimeIndex.ContainsKey(startRawIndex))
      {
        startRawIndex++;
      }


      startRawIndex = (int)Math.Round(ax.MinValue * TimeCompression);
      while (startRawIndex <= maxRawIndex && !_botCtrl.PriceTracker.TimeIndex.ContainsKey(startRawIndex))
      {
        startRawIndex++;
      }

      // The found index is multiplied by TimeCompression once more before being passed to
      // IndicesForSpan, which clamps it into the key range.
      startRawIndex = (int)Math.Round(startRawIndex * TimeCompression);

      int span_5m_in_indices = IndicesForSpan(span, startRawIndex);

      // The index count over TimeCompression becomes the axis step, never below 0.025.
      double step5m_compressed = Math.Max(0.025, span_5m_in_indices / TimeCompression);

      ax.Separator.Step = step5m_compressed;

      // Labels read TimeIndex from the tracker each time they are drawn. Rounding the value times
      // TimeCompression gives the raw index, and an index with no time shows an empty label.
      ax.LabelFormatter = value =>
      {
        int rawIndex = (int)Math.Round(value * TimeCompression);
        return _botCtrl.PriceTracker.TimeIndex.TryGetValue(rawIndex, out var dt)
            ? $"{dt:yyyy-MM-dd} {dt.Hour:00}:{dt.Minute:00}"
            : "";
      };
    }
  }
}
