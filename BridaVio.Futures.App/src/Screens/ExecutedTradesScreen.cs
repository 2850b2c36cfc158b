/*
 * Lists executed trades from the position tracker in a grid. The constructor builds the grid and
 * its eight columns. Initialize resolves the tracker and the log service. Every OnShown starts a
 * load that queries the past year up to now and replaces the rows, newest first. Initialize must
 * run before the screen is first shown, because the load uses both services.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>The executed futures trades (fills) of the last year, newest first.</summary>
    public class ExecutedTradesScreen : ScreenBase
    {
        private IPositionTracker _positions;
        private IApplicationLogService _log;
        private readonly DataGridPanel grid = new DataGridPanel();
        public override string Title { get { return "Executed Trades"; } }
        public ExecutedTradesScreen()
        {
            grid.Dock = DockStyle.Fill;
            grid.Title = "Executed trades";
            grid.SetColumns(new GridColumn("Time", "Time (UTC)", 140, GridColumnKind.Mono), new GridColumn("Order", "Order", 120, GridColumnKind.Mono), new GridColumn("Side", "Side", 80, GridColumnKind.Direction), new GridColumn("Action", "Action", 90, GridColumnKind.Text), new GridColumn("Price", "Price", 110, GridColumnKind.Mono), new GridColumn("Qty", "Quantity", 90, GridColumnKind.Mono), new GridColumn("Fee", "Fee", 90, GridColumnKind.Mono), new GridColumn("Pnl", "Realized PnL", 110, GridColumnKind.Pnl, true));
            Controls.Add(grid);
        }
        public override void Initialize(IServiceProvider services) { base.Initialize(services); _positions = Get<IPositionTracker>(); _log = Get<IApplicationLogService>(); }
        /// <summary>
        /// The load task is not awaited. LoadAsync catches and logs its own failures, so OnShown
        /// returns at once.
        /// </summary>
        public override void OnShown() { LoadAsync(); }
        private async Task LoadAsync()
        {
            try
            {
                // Each bound reads the clock separately, giving a one-year window that ends at the
                // moment of the call.
                var trades = await _positions.GetExecutedTradesAsync(DateTime.UtcNow.AddYears(-1), DateTime.UtcNow);
                // Row values follow the column order set in the constructor. When RealizedPnl
                // boxes to null, the cell shows a dash instead.
                grid.SetRows(trades.OrderByDescending(t => t.TimeUtc).Select(t => new object[] { t.TimeUtc.ToString("yyyy-MM-dd HH:mm"), t.OrderId, t.Side.ToString(), t.Action, Theme.Money(t.Price), t.Quantity.ToString("0.000"), Theme.Money(t.Fee), (object)t.RealizedPnl ?? "—" }).ToList());
            }
            catch (Exception ex) { _log.Emit(LogChannel.Error, "Executed trades: " + ex.Message); }
        }
    }
}
