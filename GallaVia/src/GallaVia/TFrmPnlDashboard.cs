/*
 * Binance futures PnL dashboard for one symbol. It loads the realized PnL, commission and funding
 * for the chosen window through TFuturesLivePnlService, shows the summary, and keeps the last
 * result with its window in _pnlresult, _startUtc and _endUtc, which the main form reads when the
 * Send Email button raises SendEmailClicked.
 */
using MeldaNo.Logger;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GallaVia
{
    public class TFrmPnlDashboard : Form
    {
        private readonly string _symbol;
        /// <summary>
        /// May be null; each refresh then only shows a status message and loads nothing.
        /// </summary>
        private readonly TFuturesTradeTracker.TFuturesLivePnlService _pnlService;
        private readonly ComboBox cboWindow;
        private readonly Button btnRefresh;
        private readonly Button btnSendEmail;
        private readonly ListView lvSummary;
        private readonly Label lblStatus;
        /// <summary>
        /// Each refresh cancels the previous source and makes a new one, and closing the form
        /// cancels the current one, so a superseded or orphaned load is asked to stop.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Null until the first refresh has finished.
        /// </summary>
        public TFuturesPnlResult _pnlresult;
        /// <summary>
        /// Set together with _pnlresult, and only after a load succeeds, so the three fields always
        /// describe the same window; a failed refresh leaves the previous values in place.
        /// </summary>
        public DateTime _startUtc;
        public DateTime _endUtc;

        /// <summary>
        /// Fires whatever the load state, even before the first refresh, while _pnlresult is still
        /// null, so handlers must check it.
        /// </summary>
        public event EventHandler SendEmailClicked;

        public TFrmPnlDashboard(string vSymbol, TFuturesTradeTracker.TFuturesLivePnlService vPnlService)
        {
            _symbol = (vSymbol ?? "").Trim();
            _pnlService = vPnlService;

            this.Text = "Futures PnL Dashboard - " + _symbol;
            this.ClientSize = new Size(520, 400);
            this.StartPosition = FormStartPosition.CenterParent;

            cboWindow = new ComboBox { Location = new Point(10, 10), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            cboWindow.Items.AddRange(new object[] { "1 day", "7 days", "30 days", "90 days" });
            // Index 1 is "7 days", the same window that mWindowDays returns from its default
            // branch.
            cboWindow.SelectedIndex = 1;
            btnRefresh = new Button { Text = "Refresh", Location = new Point(140, 9), Width = 90 };
            // Button clicks and the Shown handler both end in mRefreshAsync, which catches its own
            // errors, so the async lambdas never let an exception escape.
            btnRefresh.Click += async (s, e) => await mRefreshAsync();
            btnSendEmail = new Button { Text = "Send Email", Location = new Point(240, 9), Width = 100 };
            btnSendEmail.Click += (s, e) => SendEmailClicked?.Invoke(this, EventArgs.Empty);

            lvSummary = new ListView
            {
                Location = new Point(10, 45),
                Size = new Size(500, 315),
                View = View.Details,
                FullRowSelect = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            lvSummary.Columns.Add("Measure", 250);
            lvSummary.Columns.Add("Value", 220);

            lblStatus = new Label { AutoSize = true, Location = new Point(10, 370), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };

            this.Controls.Add(cboWindow);
            this.Controls.Add(btnRefresh);
            this.Controls.Add(btnSendEmail);
            this.Controls.Add(lvSummary);
            this.Controls.Add(lblStatus);

            // The first load starts once the form is on screen, so "Loading..." and the disabled
            // button are visible during the fetch.
            this.Shown += async (s, e) => await mRefreshAsync();
            this.FormClosed += (s, e) => _cts?.Cancel();
        }

        /// <summary>
        /// Index 0 gives 1 day, 2 gives 30 and 3 gives 90; any other index, including 1 or -1 with
        /// no selection, gives 7.
        /// </summary>
        private int mWindowDays()
        {
            switch (cboWindow.SelectedIndex)
            {
                case 0: return 1;
                case 2: return 30;
                case 3: return 90;
                default: return 7;
            }
        }

        /// <summary>
        /// Loads the PnL of the chosen window (up to now) and shows its summary.
        /// </summary>
        private async Task mRefreshAsync()
        {
            if (_pnlService == null || string.IsNullOrEmpty(_symbol))
            {
                lblStatus.Text = "No symbol or PnL service: start the application services first.";
                return;
            }

            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            // Both ends are UTC and the window ends now; with "30 days" at 12:00 UTC the start is
            // 12:00 UTC thirty days earlier.
            var lEnd = DateTime.UtcNow;
            var lStart = lEnd.AddDays(-mWindowDays());
            btnRefresh.Enabled = false;
            lblStatus.Text = "Loading...";
            try
            {
                var lResult = await _pnlService.GetPnlDataAsync(_symbol, lStart, lEnd, true, TimeZoneInfo.Local, _cts.Token);
                _startUtc = lStart;
                _endUtc = lEnd;
                // Assigned only after the await returns, so a failed or cancelled call keeps the
                // last good result for the Send Email handlers.
                _pnlresult = lResult;
                mShowSummary();
                lblStatus.Text = $"Updated {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
            }
            catch (Exception ex)
            {
                TLogger.mLog("[PnL Dashboard] refresh error: " + ex.Message);
                lblStatus.Text = "Refresh failed: " + ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, so the button cannot stay disabled after an
                // error.
                btnRefresh.Enabled = true;
            }
        }

        private void mShowSummary()
        {
            // Clearing first means a missing summary leaves an empty list rather than stale rows.
            lvSummary.Items.Clear();
            var s = _pnlresult?.Summary;
            if (s == null) return;

            void Add(string vName, string vValue) => lvSummary.Items.Add(new ListViewItem(new[] { vName, vValue }));
            // The window is the UTC pair stored by the last successful refresh, not the current
            // combo selection.
            Add("Window (UTC)", $"{_startUtc:yyyy-MM-dd HH:mm} - {_endUtc:yyyy-MM-dd HH:mm}");
            Add("Net profit (USDT)", s.NetProfit.ToString("N2"));
            Add("Total profit (USDT)", s.TotalProfit.ToString("N2"));
            Add("Total loss (USDT)", s.TotalLoss.ToString("N2"));
            Add("Net after costs (USDT)", s.NetAfterCosts.ToString("N2"));
            Add("Trading volume (USDT)", s.TradingVolume.ToString("N2"));
            // WinRatePct is shown as is with a "%" appended, so it is already a percentage, e.g.
            // 55.5 gives "55.50%".
            Add("Win rate", s.WinRatePct.ToString("N2") + "%");
            Add("Winning / losing / breakeven days", $"{s.WinningDays} / {s.LosingDays} / {s.BreakevenDays}");
            Add("Average profit per winning day", s.AvgProfit.ToString("N2"));
            Add("Average loss per losing day", s.AvgLoss.ToString("N2"));
            Add("Profit / loss ratio", s.ProfitLossRatio.ToString("N2"));
        }
    }
}
