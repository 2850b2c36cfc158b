/*
 * Lists every signal held by the signal tracker in a grid, newest first. The constructor sets up
 * the nine columns, and Initialize resolves the tracker and the log service. Each OnShown reloads
 * the full set and replaces the rows. Initialize has to run before the screen is shown, because
 * the load uses both services.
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
    /// <summary>Every advisory signal the tracker holds, newest first.</summary>
    public class SignalsScreen : ScreenBase
    {
        private ISignalTracker _signals;
        private IApplicationLogService _log;
        private readonly DataGridPanel grid = new DataGridPanel();
        public override string Title { get { return "Signals"; } }
        public SignalsScreen()
        {
            grid.Dock = DockStyle.Fill;
            grid.Title = "Signals";
            grid.SetColumns(new GridColumn("Time", "Time (UTC)", 140, GridColumnKind.Mono), new GridColumn("Symbol", "Symbol", 90, GridColumnKind.Text), new GridColumn("Dir", "Direction", 80, GridColumnKind.Direction), new GridColumn("Entry", "Entry", 110, GridColumnKind.Mono), new GridColumn("Conf", "Confidence", 90, GridColumnKind.Number), new GridColumn("Gate", "Gate", 80, GridColumnKind.Gate), new GridColumn("Status", "Status", 90, GridColumnKind.Text), new GridColumn("Outcome", "Outcome", 90, GridColumnKind.Outcome), new GridColumn("Pnl", "PnL", 110, GridColumnKind.Pnl, true));
            Controls.Add(grid);
        }
        public override void Initialize(IServiceProvider services) { base.Initialize(services); _signals = Get<ISignalTracker>(); _log = Get<IApplicationLogService>(); }
        /// <summary>
        /// The returned task is dropped. If the load fails, the error is logged and the grid keeps
        /// its previous rows.
        /// </summary>
        public override void OnShown() { LoadAsync(); }
        private async Task LoadAsync()
        {
            try
            {
                var all = await _signals.GetAllSignalsAsync();
                // Each row holds nine values in column order. Confidence gets a percent sign
                // appended, Entry goes through Theme.Money, and Pnl is passed unformatted.
                grid.SetRows(all.OrderByDescending(s => s.CreatedAtUtc).Select(s => new object[] { s.CreatedAtUtc.ToString("yyyy-MM-dd HH:mm"), s.Symbol, s.Direction.ToString(), Theme.Money(s.Entry), s.Confidence + "%", s.Gate.ToString(), s.Status.ToString(), s.Outcome.ToString(), s.Pnl }).ToList());
            }
            catch (Exception ex) { _log.Emit(LogChannel.Error, "Signals: " + ex.Message); }
        }
    }
}
