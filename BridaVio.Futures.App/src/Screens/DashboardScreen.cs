/*
 * Builds a dashboard screen that compares the strategy's tracked results with what the exchange
 * reports. It loads data through injected services and binds it into a ledger, charts, a funnel
 * and two grids. Initialize must run before the screen is used, because it resolves every service
 * and subscribes to app events that reach the UI thread through Ui. The first OnShown starts
 * LoadAsync once through EnsureInitialLoadAsync, and later period changes go through
 * RefreshPeriodDataAsync, which refetches only the window-dependent data. Both end in Rebind,
 * which redraws from the shared cached fields, and perspective, direction and PnL/Equity toggles
 * redraw from those same fields without fetching.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.App.Dialogs;
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Charts;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>
    /// Dashboard that sets the strategy's tracked results (bot) beside what the exchange reports (Binance):
    /// ledger, cumulative PnL, daily PnL, drawdown, confidence buckets, the signal-to-Binance funnel,
    /// open positions and recent signals.
    /// </summary>
    public class DashboardScreen : ScreenBase
    {
        /// <summary>
        /// These references stay null until Initialize resolves them, and the handlers wired in the
        /// constructor dereference them, so those handlers depend on Initialize having run first.
        /// </summary>
        private IAppEvents _events;
        private IRenlevexCommandService _commands;
        private ISignalTracker _signals;
        private IPositionTracker _positions;
        private IBinanceTradingService _binance;
        private IRuntimeStatusService _runtime;
        private ITradingScheduler _scheduler;
        private ITradingSettingsService _settings;
        private IApplicationLogService _log;

        /// <summary>Two summaries are kept: the bot's expected results and the actual results on Binance.</summary>
        private PerformanceSummary _bot, _bin;
        /// <summary>
        /// _funnel and _portfolio join _bot and _bin as the four results Rebind requires; while any
        /// of them is null, Rebind draws nothing.
        /// </summary>
        private ReconciliationFunnel _funnel;
        private PortfolioSummary _portfolio;

        /// <summary>
        /// Set when the initial load starts, not when it finishes, so a second
        /// EnsureInitialLoadAsync call awaits the same task instead of starting another; LoadAsync
        /// clears it again on failure.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Set when the theme changes while the screen is hidden; OnShown then redraws the charts
        /// once and clears it.
        /// </summary>
        private bool _chartsStale;
        private Task _initialLoadTask;

        /// <summary>
        /// These start as empty lists so the binding code and the price-tick handler can enumerate
        /// them before the first load completes.
        /// </summary>
        private IReadOnlyList<AdvisorySignal> _allSignals = new List<AdvisorySignal>();
        private IReadOnlyList<AdvisorySignal> _executedSignals = new List<AdvisorySignal>();
        private IReadOnlyList<IncomeRecord> _income = new List<IncomeRecord>();
        private IReadOnlyList<FuturesPosition> _open = new List<FuturesPosition>();
        /// <summary>
        /// Series rebuilt by Rebind: the bot cumulative line, the Binance cumulative line and the
        /// equity curve, which BindCumulative and BindSecondaryCharts read.
        /// </summary>
        private List<SeriesPoint> _botCum = new List<SeriesPoint>();
        private List<SeriesPoint> _binCum = new List<SeriesPoint>();
        private List<SeriesPoint> _equity = new List<SeriesPoint>();
        /// <summary>
        /// Holds the rows shown in the recent-signals grid in the same order, so a clicked row
        /// index maps straight back to its signal.
        /// </summary>
        private readonly List<AdvisorySignal> _recent = new List<AdvisorySignal>();

        public override string Title => "Dashboard";

        public event EventHandler InitialLoadCompleted;

        public DashboardScreen()
        {
            InitializeComponent();
            cardCumulative.Legend = "▬ Bot cumulative    ▬ Binance actual";
            cardConfidence.Legend = "▬ Trades    ▬ Win rate";
            // Set before the handler below is attached, so choosing the default 30D window does
            // not start a period refresh.
            segPeriod.SelectedIndex = 2;                                    // 30D
            segPeriod.SelectionChanged += async (s, e) => await RefreshPeriodDataAsync(); // Requeries for the new window and binds once.
            segPnlEquity.SelectionChanged += (s, e) => BindCumulative();    // Nothing to fetch, no perspective to reset.
            segPerspective.SelectionChanged += (s, e) => Rebind();
            chipDirection.ValueChanged += (s, e) => Rebind();

            // Each point's Tag is the executed signal that BindCumulative matched to it, or null
            // when none matched.
            chartCumulative.PointClicked += (s, e) =>
            {
                if (e.Tag is AdvisorySignal sig) ShowDetail(sig);           // A bar with no signal behind it has nothing to show.
            };
            detailPanel.CloseRequested += (s, e) => detailPanel.Visible = false;
            // Row index i is checked against _recent because the grid's rows were built from that
            // list in order.
            gridSignals.RowClicked += (s, i) => { if (i >= 0 && i < _recent.Count) ShowDetail(_recent[i]); };
            gridSignals.HeaderLinkClicked += (s, e) => NavigateTo(typeof(SignalsScreen));

            // The link text tells the two link columns apart: "Inspect" navigates away, and any
            // other link is treated as a close request for the row at kv.Key. The close is sent
            // only after the dialog, shown with a freshly fetched price, returns OK. The result is
            // then logged to the execution or error channel, and the open list is refetched and
            // rebound.
            gridPositions.LinkClicked += async (s, kv) =>
            {
                if (kv.Value == "Inspect") { NavigateTo(typeof(OpenPositionsScreen)); return; }
                if (kv.Key < 0 || kv.Key >= _open.Count) return;
                var p = _open[kv.Key];
                var mark = await _binance.GetPriceAsync(p.Symbol);
                using (var dlg = new ClosePositionDialog(p, mark))
                {
                    if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                }
                var closeResult = await _binance.ClosePositionAsync(p.Id);
                _log.Emit(closeResult.Accepted ? LogChannel.Execution : LogChannel.Error, "Close " + p.Symbol + " → " + closeResult.Message);
                _open = await _positions.GetOpenPositionsAsync();
                BindPositions();
            };

            // Start, pause and resume go straight to the scheduler; stop goes through a
            // confirmation dialog first.
            runtimeCard.StartClicked += (s, e) => _scheduler.Start();
            runtimeCard.PauseClicked += (s, e) => _scheduler.Pause();
            runtimeCard.ResumeClicked += (s, e) => _scheduler.Resume();
            runtimeCard.StopClicked += (s, e) => StopWithConfirmation();
            // The Run button stays disabled for the whole analysis so it cannot be started twice
            // at once; the finally re-enables it even if the analysis throws.
            runtimeCard.RunClicked += async (s, e) =>
            {
                runtimeCard.RunEnabled = false;
                try { await _commands.RunFuturesAnalysisAsync(); } finally { runtimeCard.RunEnabled = true; }
            };

            // The timer only refreshes the runtime card; OnShown starts it and OnHidden stops it,
            // so no status polling happens while the screen is hidden.
            refreshTimer.Tick += async (s, e) => await RefreshRuntimeAsync();

            // Column order must match the order of values in each row array BindPositions builds;
            // the Inspect column's link text is what the LinkClicked handler checks.
            gridPositions.SetColumns(new[]
            {
                new GridColumn("Symbol", "Symbol", 100, GridColumnKind.Badge),
                new GridColumn("Dir", "Dir", 90, GridColumnKind.Direction),
                new GridColumn("Entry", "Entry", 120, GridColumnKind.Numeric),
                new GridColumn("Mark", "Mark", 120, GridColumnKind.Numeric),
                new GridColumn("Qty", "Qty", 80, GridColumnKind.Numeric),
                new GridColumn("Lev", "Lev", 60, GridColumnKind.Numeric),
                new GridColumn("Margin", "Margin", 100, GridColumnKind.Numeric),
                new GridColumn("Liq", "Liquidation", 130, GridColumnKind.Numeric),
                new GridColumn("uPnl", "uPnL", 150, GridColumnKind.Money),
                new GridColumn("Age", "Age", 90, GridColumnKind.Text, true),
                new GridColumn("Inspect", "", 80, GridColumnKind.Link),
                new GridColumn("Close", "Actions", 70, GridColumnKind.Link)
            });
            // Column order matches the eight-value row arrays built at the end of Rebind.
            gridSignals.SetColumns(new[]
            {
                new GridColumn("Time", "Time (UTC)", 130, GridColumnKind.Timestamp),
                new GridColumn("Dir", "Dir", 90, GridColumnKind.Direction),
                new GridColumn("Entry", "Entry", 140, GridColumnKind.Numeric),
                new GridColumn("Conf", "Conf", 70, GridColumnKind.Numeric),
                new GridColumn("Gate", "Gate", 80, GridColumnKind.GateResult),
                new GridColumn("Exec", "Executed", 140, GridColumnKind.Text),
                new GridColumn("Outcome", "Outcome", 200, GridColumnKind.BadgeValue, true),
                new GridColumn("Pnl", "PnL", 110, GridColumnKind.Money)
            });
        }

        /// <summary>
        /// Resolves every service before subscribing, since the handlers below use them. Each
        /// handler body goes through Ui, which marshals it to the control's thread when the event
        /// is raised from another thread.
        /// </summary>
        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _events = Get<IAppEvents>();
            _commands = Get<IRenlevexCommandService>();
            _signals = Get<ISignalTracker>();
            _positions = Get<IPositionTracker>();
            _binance = Get<IBinanceTradingService>();
            _runtime = Get<IRuntimeStatusService>();
            _scheduler = Get<ITradingScheduler>();
            _settings = Get<ITradingSettingsService>();
            _log = Get<IApplicationLogService>();
            _events.SchedulerStateChanged += (s, st) => Ui(() => runtimeCard.SetScheduler(st, _scheduler.IntervalSeconds));
            _events.AutoExecuteChanged += (s, on) => Ui(() => runtimeCard.SetAutoExecute(on));
            // A theme change redraws the charts at once only while the screen is visible;
            // otherwise it just marks them stale for OnShown.
            _events.ThemeChanged += (s, m) => Ui(() =>
            {
                if (Visible) { BindCumulative(); BindSecondaryCharts(); }
                else _chartsStale = true;
            });
            // Price ticks only touch the positions grid, passing the tick price on so
            // BindPositions recomputes live figures for BTCUSDT rows.
            _events.PriceTick += (s, p) => Ui(() => { if (_open.Count > 0) BindPositions(p); });
            // Any position change refetches the whole open list from the tracker rather than
            // patching in the single position passed with the event.
            _events.PositionChanged += (s, p) => Ui(async () => { _open = await _positions.GetOpenPositionsAsync(); BindPositions(); });
        }

        /// <summary>
        /// Drops the action if the control is disposed or has no window handle yet, since
        /// BeginInvoke needs a handle. From another thread it queues the action asynchronously;
        /// otherwise it runs it inline.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) BeginInvoke(a); else a();
        }

        /// <summary>
        /// Navigation only happens when the screen sits directly in a ScreenHost; otherwise the
        /// call does nothing.
        /// </summary>
        private void NavigateTo(Type t) { if (Parent is ScreenHost h) h.Navigate(t); }

        /// <summary>
        /// The first show, or the first after a failed load, starts the full load without awaiting
        /// it. Later shows redraw the charts if a theme change left them stale, then refresh the
        /// runtime card once before the timer takes over.
        /// </summary>
        public override void OnShown()
        {
            if (!_loaded) EnsureInitialLoadAsync();
            else
            {
                if (_chartsStale) { _chartsStale = false; BindCumulative(); BindSecondaryCharts(); }
                RefreshRuntimeAsync();
            }
            refreshTimer.Start();
        }

        public override void OnHidden() { refreshTimer.Stop(); }

        /// <summary>
        /// Fetches every dashboard input in sequence, updating the loading message at each step:
        /// all signals, then the window's income, both performance summaries, the funnel, the
        /// portfolio and the open positions. Rebind runs only after all of them are set, and
        /// InitialLoadCompleted is raised only on success. Any exception is logged and swallowed,
        /// so awaiting this task does not throw, and the finally always hides the loading overlay.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                ShowLoadingMessage("Loading Dashboard Data...");
                _allSignals = await _signals.GetAllSignalsAsync();
                // The executed subset is computed once here and reused by Rebind and the charts;
                // period changes do not refetch signals.
                _executedSignals = _allSignals.Where(x => x != null && x.ExecutedOnBinance).ToList();

                var to = Now;

                // A null start falls back to two years before now, the same cap
                // GetSelectedPeriodFromUtc uses for the All period.
                var fromNullable = From(segPeriod.SelectedIndex);
                var from = fromNullable == null
                    ? Now.AddYears(-2)
                    : fromNullable.Value;

                _log.Emit(
                    LogChannel.Info,
                    "[Dashboard] Period=" + PeriodName(segPeriod.SelectedIndex) +
                    " | From=" + from.ToString("yyyy-MM-dd HH:mm:ss") +
                    " | To=" + to.ToString("yyyy-MM-dd HH:mm:ss")
                );

                ShowLoadingMessage("Loading Binance income...");
                _income = await _binance.GetIncomeHistoryAsync(from, to);

                ShowLoadingMessage("Loading bot performance...");
                _bot = await _commands.GeneratePerformanceSummaryAsync(from, to, PerspectiveMode.Bot);

                ShowLoadingMessage("Loading Binance performance...");
                _bin = await _commands.GeneratePerformanceSummaryAsync(from, to, PerspectiveMode.Binance);

                ShowLoadingMessage("Loading Funnel Data...");
                _funnel = await _commands.GetReconciliationFunnelAsync(from, to);

                // The funnel's last stage is overwritten with the Binance summary's net realized
                // PnL, so the funnel and the Binance ledger figure agree.
                if (_funnel != null && _bin != null)
                    _funnel.BinancePnl = _bin.NetRealizedPnl;

                ShowLoadingMessage("Loading portfolio...");
                _portfolio = await _binance.GetPortfolioSummaryAsync();
                // Portfolio and open positions do not depend on the period, and
                // RefreshPeriodDataAsync does not fetch them again.
                _open = await _positions.GetOpenPositionsAsync();

                ShowLoadingMessage("Preparing dashboard...");

                // Rebind runs before the runtime status await, so the data is bound while the
                // status request is still pending.
                Rebind();
                await RefreshRuntimeAsync();

                InitialLoadCompleted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _loaded = false;                                            // Loads again on the next visit.
                _log.Emit(LogChannel.Error, "Dashboard load: " + ex.Message);
            }
            finally
            {
                HideLoading();
            }
        }


        /// <summary>
        /// Starts LoadAsync at most once per successful load and hands every caller the same task.
        /// After a failure _loaded is false again, so the next call starts a fresh load.
        /// </summary>
        public async Task EnsureInitialLoadAsync()
        {
            if (!_loaded)
            {
                _loaded = true;
                _initialLoadTask = LoadAsync();
            }

            if (_initialLoadTask != null)
                await _initialLoadTask;
        }

        /// <summary>
        /// Returns the start of the selected window that ends at toUtc. Fixed periods subtract
        /// HoursBack; for example, 30D at 720 hours gives toUtc minus 30 days. For All it takes the
        /// earliest signal creation time within the last two years, skipping null signals and
        /// default timestamps. It falls back to two years back when there are no signals or none
        /// fall inside that range.
        /// </summary>
        private DateTime GetSelectedPeriodFromUtc(DateTime toUtc)
        {
            if (HoursBack.HasValue)
                return toUtc.AddHours(-HoursBack.Value);

            DateTime maxHistoryFrom = toUtc.AddYears(-2);

            if (_allSignals == null || _allSignals.Count == 0)
                return maxHistoryFrom;

            // The cast to DateTime? makes Min return null on an empty sequence instead of
            // throwing.
            var earliest = _allSignals
                .Where(x =>
                    x != null &&
                    x.CreatedAtUtc != DateTime.MinValue &&
                    x.CreatedAtUtc.Year > 1 &&
                    x.CreatedAtUtc >= maxHistoryFrom &&
                    x.CreatedAtUtc <= toUtc)
                .Min(x => (DateTime?)x.CreatedAtUtc);

            return earliest ?? maxHistoryFrom;
        }

        /// <summary>
        /// Reruns only the period-dependent fetches (income, both summaries and the funnel) and
        /// then rebinds. It returns at once if the initial load has not started. On error it logs,
        /// and the screen keeps its last binding.
        /// </summary>
        private async Task RefreshPeriodDataAsync()
        {
            if (!_loaded)
                return;

            try
            {
                ShowLoadingMessage("Loading Dashboard Data...");

                var to = Now;
                var from = GetSelectedPeriodFromUtc(to);

                _log.Emit(
                    LogChannel.Info,
                    "[Dashboard] Period=" + PeriodName(segPeriod.SelectedIndex) +
                    " | From=" + from.ToString("yyyy-MM-dd HH:mm:ss") +
                    " | To=" + to.ToString("yyyy-MM-dd HH:mm:ss")
                );

                ShowLoadingMessage("Loading Binance income...");
                _income = await _binance.GetIncomeHistoryAsync(from, to);

                ShowLoadingMessage("Loading bot performance...");
                _bot = await _commands.GeneratePerformanceSummaryAsync(from, to, PerspectiveMode.Bot);

                ShowLoadingMessage("Loading Binance performance...");
                _bin = await _commands.GeneratePerformanceSummaryAsync(from, to, PerspectiveMode.Binance);

                ShowLoadingMessage("Loading Funnel Data...");
                _funnel = await _commands.GetReconciliationFunnelAsync(from, to);

                // Same override as in LoadAsync, so the funnel's PnL follows the new window.
                if (_funnel != null && _bin != null)
                    _funnel.BinancePnl = _bin.NetRealizedPnl;

                Rebind();
            }
            catch (Exception ex)
            {
                _log.Emit(LogChannel.Error, "Dashboard period refresh: " + ex.Message);
            }
            finally
            {
                HideLoading();
            }
        }

        /// <summary>
        /// Returns quietly before Initialize has set the service. Failures only log a warning, so a
        /// timer tick never throws.
        /// </summary>
        private async Task RefreshRuntimeAsync()
        {
            if (_runtime == null) return;
            try
            {
                var st = await _runtime.GetStatusAsync();
                Ui(() => runtimeCard.SetStatus(st));
            }
            catch (Exception ex)
            {
                _log.Emit(LogChannel.Warning, "Runtime refresh: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps the period selector to a window length in hours for indices 0 to 5: 24, 168 (7
        /// days), 720 (30 days), 2160 (90 days), 4320 (180 days) and 8760 (365 days). Index 6 (All)
        /// and any other index give null, meaning no lower bound.
        /// </summary>
        private int? HoursBack
        {
            get
            {
                switch (segPeriod.SelectedIndex)
                {
                    case 0: return 24;
                    case 1: return 168;
                    case 2: return 720;
                    case 3: return 2160;
                    case 4: return 4320;
                    case 5: return 8760;
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Null stands for the All option, meaning no direction filter; any chip value other than
        /// LONG or SHORT also maps to null.
        /// </summary>
        private FuturesSide? Direction => chipDirection.Value == "LONG"
            ? FuturesSide.Long
            : (chipDirection.Value == "SHORT" ? FuturesSide.Short : (FuturesSide?)null);

        /// <summary>
        /// Index 0 is the Bot (strategy) segment; any other index selects the Binance view.
        /// </summary>
        private bool BotPerspective => segPerspective.SelectedIndex == 0;

        /// <summary>
        /// The same predicate LoadAsync uses to build _executedSignals, exposed statically; a null
        /// input yields an empty sequence rather than throwing.
        /// </summary>
        public static IEnumerable<AdvisorySignal> ExecutedSignals(IEnumerable<AdvisorySignal> signals)
        {
            if (signals == null)
                return Enumerable.Empty<AdvisorySignal>();

            return signals.Where(x => x != null && x.ExecutedOnBinance);
        }

        /// <summary>
        /// Redraws the whole screen from cached data without fetching, so filter changes call it
        /// directly. It returns early until all four results have loaded.
        /// </summary>
        private void Rebind()
        {
            if (_bot == null || _bin == null || _funnel == null || _portfolio == null) return;

            // The bot line is built from the executed signals; the Binance line from the wallet income rows inside the same time window.
            var filtered = SeriesBuilder.Filter(_executedSignals, Now, HoursBack, Direction).ToList();
            var trades = SeriesBuilder.ClosedTrades(filtered);
            _botCum = SeriesBuilder.BotCumulative(filtered);

            int? hb = HoursBack;
            // With All selected, DateTime.MinValue keeps every fetched income row. Otherwise rows
            // older than the window are dropped; for example, 7D keeps rows from the last 168
            // hours.
            DateTime incomeFrom = hb == null ? DateTime.MinValue : Now.AddHours(-hb.Value);
            _binCum = SeriesBuilder.BinanceCumulative(_income.Where(i => i.TimeUtc >= incomeFrom));
            // 500 is the starting equity, which the legend in BindCumulative shows as 500.00.
            _equity = SeriesBuilder.Equity(_botCum, 500d);

            // allTime holds only when there is neither a window nor a direction filter; it
            // switches the drawdown and subtitle text to all-time wording.
            bool allTime = hb == null && Direction == null;
            var p = BotPerspective ? _bot : _bin;
            // Recomputed rather than trusted from the backend: the chips filter on direction and entry window, which WinRate has no parameter for.
            int n, wins, losses; decimal pnl; double wr, dd;
            // Only the bot view with a direction filter counts stats locally from the filtered
            // closed trades; for example, 8 trades with 5 wins gives 62.5%. Every other
            // combination takes the stats from the chosen perspective's summary, which was fetched
            // for the selected window.
            if (BotPerspective && Direction != null) { n = trades.Count; wins = trades.Count(x => x.Outcome == SignalOutcome.Win); losses = trades.Count(x => x.Outcome == SignalOutcome.Loss); pnl = trades.Sum(x => x.Pnl); wr = n > 0 ? wins * 100.0 / n : 0; dd = SeriesBuilder.MaxDrawdownPct(SeriesBuilder.Drawdown(_equity)); }
            else { n = p.TotalTrades; wins = p.Wins; losses = p.Losses; pnl = p.NetRealizedPnl; wr = p.WinRatePct; dd = p.MaxDrawdownPct; }

            // Only the first open position feeds the unrealized suffix and caption. The suffix is
            // its PnL as a percent of its margin; for example, 12.5 on 250 margin gives +5.0%, and
            // a zero margin shows +0.0% instead of dividing by zero. The headline value and tone
            // use the portfolio total.
            var open = _open.FirstOrDefault();
            // The hero cluster's secondary text shows the other perspective's net PnL so both
            // figures stay visible; the Binance view also shows the funnel's rejected count.
            var clusters = new List<LedgerCluster>
            {
                new LedgerCluster { Label = "Net realized PnL", Value = Theme.Money(pnl, true, 2), Tone = Tone(pnl), Hero = true, Secondary = BotPerspective ? "Binance actual " + Theme.Money(_bin.NetRealizedPnl, true, 2) : "Bot tracked " + Theme.Money(_bot.NetRealizedPnl, true, 2) + " · " + _funnel.Rejected + " rejected" },
                new LedgerCluster { Label = "Unrealized PnL", Value = Theme.Money(_portfolio.UnrealizedPnl, true, 2), Tone = Tone(_portfolio.UnrealizedPnl), Suffix = open == null ? null : ("(" + Pct(open.Margin == 0 ? 0 : (double)(open.UnrealizedPnl / open.Margin * 100)) + ")"), SuffixTone = Tone(_portfolio.UnrealizedPnl), Secondary = open == null ? "No open position" : (_open.Count + " open position · " + open.Symbol + " " + open.Side.ToString().ToUpperInvariant()) },
                new LedgerCluster { Label = "Win rate", Value = wr.ToString("0.0") + "%", Secondary = wins + " W / " + losses + " L · " + n + " trades" },
                new LedgerCluster { Label = "Max drawdown", Value = "−" + Math.Abs(dd).ToString("0.0") + "%", Tone = MetricTone.Neutral, Secondary = (allTime ? "All time" : segPeriod.SelectedItem) + " · from equity peak" }
            };
            // Wallet, margin and day-window figures come from the portfolio and the chosen
            // summary, not from the direction filter. The LONG and SHORT clusters look up that
            // direction's entry in ByDirection and show a dash with a neutral tone when it is
            // missing.
            var details = new List<LedgerCluster>
            {
                new LedgerCluster { Label = "Wallet balance", Value = Theme.Money(_portfolio.WalletBalance, false, 2) + " USDT" },
                new LedgerCluster { Label = "Available", Value = Theme.Money(_portfolio.Available, false, 2) },
                new LedgerCluster { Label = "Used margin", Value = Theme.Money(_portfolio.MarginUsed, false, 2) },
                new LedgerCluster { Label = "Equity", Value = Theme.Money(_portfolio.Equity, false, 2) },

                new LedgerCluster { Label = "Today", Value = Theme.Money(p.TodayPnl, true, 2), Tone = Tone(p.TodayPnl) },
                new LedgerCluster { Label = "7D", Value = Theme.Money(p.SevenDayPnl, true, 2), Tone = Tone(p.SevenDayPnl) },
                new LedgerCluster { Label = "30D", Value = Theme.Money(p.ThirtyDayPnl, true, 2), Tone = Tone(p.ThirtyDayPnl) },
                new LedgerCluster { Label = "Profit factor", Value = p.ProfitFactor.ToString("0.00") },
                new LedgerCluster { Label = "ROI", Value = (p.RoiPct >= 0 ? "+" : "") + p.RoiPct.ToString("0.0") + "%", Tone = p.RoiPct >= 0 ? MetricTone.Positive : MetricTone.Negative },
                new LedgerCluster { Label = "Open positions", Value = _open.Count.ToString() },

                new LedgerCluster { Label = "LONG",  Value = p.ByDirection.FirstOrDefault(d => d.Direction == FuturesSide.Long)  is DirectionSummary lo ? Theme.Money(lo.Pnl, true, 2) : "—", Tone = p.ByDirection.FirstOrDefault(d => d.Direction == FuturesSide.Long)  is DirectionSummary lt ? Tone(lt.Pnl) : MetricTone.Neutral, Suffix = p.ByDirection.FirstOrDefault(d => d.Direction == FuturesSide.Long)  is DirectionSummary ls ? "(" + ls.WinRatePct.ToString("0.0") + "%)" : null, SuffixTone = p.ByDirection.FirstOrDefault(d => d.Direction == FuturesSide.Long)  is DirectionSummary lv ? Tone(lv.Pnl) : MetricTone.Neutral },
                new LedgerCluster { Label = "SHORT", Value = p.ByDirection.FirstOrDefault(d => d.Direction == FuturesSide.Short) is DirectionSummary so ? Theme.Money(so.Pnl, true, 2) : "—", Tone = p.ByDirection.FirstOrDefault(d => d.Direction == FuturesSide.Short) is DirectionSummary st ? Tone(st.Pnl) : MetricTone.Neutral, Suffix = p.ByDirection.FirstOrDefault(d => d.Direction == FuturesSide.Short) is DirectionSummary sk ? "(" + sk.WinRatePct.ToString("0.0") + "%)" : null, SuffixTone = p.ByDirection.FirstOrDefault(d => d.Direction == FuturesSide.Short) is DirectionSummary sv ? Tone(sv.Pnl) : MetricTone.Neutral }
            };
            ledger.Bind(clusters, details);

            // With 30D, LONG and 12 trades the subtitle reads "12 trades · 30D · LONG"; with All
            // and no direction it ends in "all time".
            cardCumulative.Subtitle = n + " trades · " + (allTime ? "all time" : segPeriod.SelectedItem + (Direction == null ? "" : " · " + chipDirection.Value));
            BindCumulative();
            // The filtered list is passed on so the daily chart uses the same filter without
            // rebuilding it.
            BindSecondaryCharts(filtered);

            // Stage labels and values are parallel arrays; the last value is the Binance PnL set
            // during loading.
            funnel.Bind(new[] { "Signals", "Gate pass", "Sent to Binance", "Filled", "Closed", "Binance PnL" },
                new[] { _funnel.Signals.ToString(), _funnel.GatePass.ToString(), _funnel.SentToBinance.ToString(), _funnel.Filled.ToString(), _funnel.Closed.ToString(), Theme.Money(_funnel.BinancePnl, true, 2) }, 5,
                _funnel.Rejected + " rejected — " + _funnel.RejectedBreakdown);
            BindPositions();

            // _recent is refilled in place before SetRows, so grid row indices and list indices
            // stay aligned for RowClicked.
            _recent.Clear();
            _recent.AddRange(filtered.OrderByDescending(x => x.CreatedAtUtc).Take(5));
            // PnL is shown only for gate-passing signals; failing ones get a dash.
            gridSignals.SetRows(_recent.Select(x => new object[]
            {
                x.CreatedAtUtc.ToString("MM-dd HH:mm:ss"), x.Direction.ToString().ToUpperInvariant(),
                Theme.Money(x.Entry, false, 2), x.Confidence.ToString(),
                (x.Gate == GateResult.Pass ? "Pass" : "Fail"),
                x.ExecutedOnBinance ? "Yes" : "No" + (string.IsNullOrEmpty(x.ExecutionSkippedReason) ? "" : " · " + x.ExecutionSkippedReason),
                OutcomeBadge(x), x.Gate == GateResult.Pass ? (object)x.Pnl : "—"
            }));
        }

        /// <summary>
        /// Checks run in order, so a pending or expired status takes precedence over any outcome. A
        /// win on a signal not executed on Binance is marked as tracked, and anything else falls
        /// back to the status name.
        /// </summary>
        private static BadgeValue OutcomeBadge(AdvisorySignal x)
        {
            if (x.Status == SignalStatus.Pending) return new BadgeValue("Open", BadgeTone.Positive);
            if (x.Status == SignalStatus.Expired) return new BadgeValue("Expired", BadgeTone.Neutral);
            if (x.Outcome == SignalOutcome.Win) return new BadgeValue("Win · " + x.HitLevel + (x.ExecutedOnBinance ? "" : " (tracked)"), BadgeTone.Positive);
            if (x.Outcome == SignalOutcome.Loss) return new BadgeValue("Loss · " + x.HitLevel, BadgeTone.Negative);
            return new BadgeValue(x.Status.ToString(), BadgeTone.Neutral);
        }

        /// <summary>
        /// Rebuilds every row from _open in order, so grid row indices match _open for the link
        /// handler. With a tick price, only BTCUSDT rows use it: the mark is replaced and PnL
        /// becomes the price difference times quantity, with the sign flipped for shorts. For
        /// example, a long with entry 60000, tick 60500 and quantity 0.010 gives 5. Other rows keep
        /// their stored mark and unrealized PnL.
        /// </summary>
        private void BindPositions(decimal? mark = null)
        {
            gridPositions.SetRows(_open.Select(p =>
            {
                bool ticked = mark != null && p.Symbol == "BTCUSDT";         // The price tick is BTCUSDT's price, as the status rail shows it.
                decimal m = ticked ? mark.Value : p.MarkPrice;
                decimal pnl = ticked ? ((p.Side == FuturesSide.Long ? m - p.EntryPrice : p.EntryPrice - m) * p.Quantity) : p.UnrealizedPnl;
                // Age shows whole hours plus the minutes component, for example 26h 5m, so hours
                // are not capped at 24.
                var age = Now - p.OpenTimeUtc;
                return new object[]
                {
                    p.Symbol, p.Side.ToString().ToUpperInvariant(), Theme.Money(p.EntryPrice, false, 2), Theme.Money(m, false, 2),
                    p.Quantity.ToString("0.000"), p.Leverage + "×", Theme.Money(p.Margin, false, 2), Theme.Money(p.LiquidationPrice, false, 2),
                    pnl, ((int)age.TotalHours) + "h " + age.Minutes + "m", "Inspect", "Close"
                };
            }));
        }

        /// <summary>
        /// Draws the cumulative card in PnL or Equity mode from the series Rebind built, and
        /// returns until the bot summary exists. The accent stroke and fill go to whichever line
        /// matches the current perspective.
        /// </summary>
        private void BindCumulative()
        {
            if (_bot == null) return;
            var t = Theme.Current;
            bool eq = segPnlEquity.SelectedIndex == 1;
            var src = eq ? _equity : _botCum;

            // Each point's tag is the executed signal whose Id equals the point's SignalId, found
            // by linear search, or null; the click handler opens the detail panel only for real
            // signals.
            var specs = new List<ChartSeriesSpec>
            {
                new ChartSeriesSpec
                {
                    Name = eq ? "Equity" : "Bot cumulative",
                    Values = src.Select(x => x.Value).ToArray(),
                    Labels = src.Select(x => x.TimeUtc.ToString("MM-dd")).ToArray(),
                    Stroke = BotPerspective ? t.Accent : t.TextMuted,
                    FillAlpha = BotPerspective ? t.ChartFillAlpha : 0,
                    Thickness = 2f,
                    Tags = src.Select(x => _executedSignals.FirstOrDefault(sg => sg.Id == x.SignalId)).ToArray()
                }
            };
            // The Binance line appears only in PnL mode. Its income-based points need not match
            // the bot's count, so it is resampled onto the bot's point count and reuses the bot's
            // labels.
            if (!eq)
            {
                var binOnBotTimes = Resample(_binCum, src.Count);
                specs.Add(new ChartSeriesSpec
                {
                    Name = "Binance actual",
                    Values = binOnBotTimes,
                    Labels = specs[0].Labels,
                    Stroke = BotPerspective ? t.TextMuted : t.Accent,
                    FillAlpha = BotPerspective ? 0 : t.ChartFillAlpha,
                    Thickness = 1.5f,
                });
            }

            cardCumulative.Legend = eq ? "▬ Equity (start 500.00)" : "▬ Bot cumulative    ▬ Binance actual";

            chartCumulative.Show(ChartKind.Line,
                specs);
        }

        /// <summary>Stretches the Binance series onto the bot series' point count, taking the nearest point by index.</summary>
        private static double[] Resample(List<SeriesPoint> src, int n)
        {
            // n = 0 gives an empty array, and an empty source gives n zeros, so the second line
            // lies flat at zero.
            if (n == 0) return new double[0];
            if (src.Count == 0) return new double[n];
            var o = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Maps i proportionally onto the source index range, and Max(1, n - 1) avoids
                // dividing by zero when n is 1. For n = 5 and 3 source points, i = 0 to 4 give
                // positions 0, 0.5, 1, 1.5 and 2. Math.Round's default to-even rounding turns
                // these into indices 0, 0, 1, 2, 2.
                int j = (int)Math.Round((double)i / Math.Max(1, n - 1) * (src.Count - 1));
                o[i] = src[j].Value;
            }
            return o;
        }

        /// <summary>
        /// filtered is null when this is called outside Rebind, such as after a theme change, and
        /// the filter is then rebuilt from the current selections. The daily chart is built for the
        /// last 30 days. The drawdown chart uses the equity curve, and the confidence bars come
        /// from the perspective's summary, so the bars ignore the direction filter.
        /// </summary>
        private void BindSecondaryCharts(List<AdvisorySignal> filtered = null)
        {
            if (_bot == null || _bin == null) return;
            var t = Theme.Current;
            var daily = SeriesBuilder.DailyPnl(filtered ?? SeriesBuilder.Filter(_executedSignals, Now, HoursBack, Direction).ToList(), Now, 30);

            chartDaily.Show(ChartKind.SignedColumns,
                new[] { new ChartSeriesSpec { Name = "Daily PnL", Values = daily.Select(x => x.Value).ToArray(), Labels = daily.Select(x => x.Label).ToArray(), Stroke = t.Positive, Fill = t.Negative, SignedColumns = true } });

            var dd = SeriesBuilder.Drawdown(_equity);
            chartDrawdown.Show(ChartKind.Line,
                new[] { new ChartSeriesSpec { Name = "Drawdown", Values = dd.Select(x => x.Value).ToArray(), Labels = dd.Select(x => x.TimeUtc.ToString("MM-dd")).ToArray(), Stroke = t.Negative, FillAlpha = 38, Thickness = 1.5f } }, -15, 0);

            var p = BotPerspective ? _bot : _bin;
            chartConfidence.Show(ChartKind.Bar,
                new[]
                {
                    new ChartSeriesSpec { Name = "Trades", Values = p.ByConfidence.Select(b => (double)b.Trades).ToArray(), Labels = p.ByConfidence.Select(b => b.Bucket).ToArray(), Stroke = t.Neutral },
                    new ChartSeriesSpec { Name = "Win rate", Values = p.ByConfidence.Select(b => b.WinRatePct).ToArray(), Labels = p.ByConfidence.Select(b => b.Bucket).ToArray(), Stroke = t.Accent }
                }, 0, null, true);
        }

        private void ShowDetail(AdvisorySignal s)
        {
            detailPanel.Bind(s);
            detailPanel.Visible = true;
            ThemeCascade.Apply(detailPanel);
        }

        /// <summary>
        /// Runs as async void from the Stop click handler, so nothing awaits it. A failure to fetch
        /// open positions is swallowed and the dialog receives null; the scheduler stops only when
        /// the dialog returns OK.
        /// </summary>
        private async void StopWithConfirmation()
        {
            IReadOnlyList<FuturesPosition> open = null;
            try { open = await _positions.GetOpenPositionsAsync(); } catch { }
            using (var dlg = new StopEngineDialog(open))
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            }
            _scheduler.Stop();
        }

        /// <summary>
        /// Zero maps to neutral, so a flat PnL gets neither the positive nor the negative tone.
        /// </summary>
        private static MetricTone Tone(decimal v) => v > 0 ? MetricTone.Positive : (v < 0 ? MetricTone.Negative : MetricTone.Neutral);
        /// <summary>
        /// Uses a typographic minus for negatives and a plus for zero and above; for example,
        /// -3.456 gives −3.5%.
        /// </summary>
        private static string Pct(double v) => (v >= 0 ? "+" : "−") + Math.Abs(v).ToString("0.0") + "%";

        /// <summary>
        /// Disposing the designer container also disposes refreshTimer, which was created with it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && components != null) components.Dispose(); base.Dispose(disposing); }

        #region Designer

        private IContainer components;
        private Panel panelHeader;
        private FlowLayoutPanel flowFilters;
        private SegmentedControl segPerspective, segPeriod;
        private FilterChip chipDirection, chipTimeframe, chipModel;
        private Label lblCaption, lblTitle;
        private DetailPanel detailPanel;
        private ScrollPanel panelScroll;
        private TableLayoutPanel tableMain;
        private LedgerPanel ledger;
        private ChartCard cardCumulative; private SegmentedControl segPnlEquity; private LiveChartsHost chartCumulative;
        private BotRuntimeCard runtimeCard;
        private ChartCard cardDaily; private LiveChartsHost chartDaily;
        private ChartCard cardDrawdown; private LiveChartsHost chartDrawdown;
        private ChartCard cardConfidence; private LiveChartsHost chartConfidence;
        private FunnelCard funnel;
        private DataGridPanel gridPositions, gridSignals;
        /// <summary>
        /// Its interval is set to 5000 ms in InitializeComponent.
        /// </summary>
        private Timer refreshTimer;

        /// <summary>
        /// The option strings set here fix the indices and values the code reads: perspective index
        /// 0 is Bot, period indices 0 to 6 run from Today to All, and direction values are All,
        /// LONG and SHORT.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            panelHeader = new Panel();
            flowFilters = new FlowLayoutPanel();
            segPerspective = new SegmentedControl();
            segPeriod = new SegmentedControl();
            chipDirection = new FilterChip();
            chipTimeframe = new FilterChip();
            chipModel = new FilterChip();
            lblCaption = new Label();
            lblTitle = new Label();
            detailPanel = new DetailPanel();
            panelScroll = new ScrollPanel();
            tableMain = new TableLayoutPanel();
            ledger = new LedgerPanel();
            cardCumulative = new ChartCard();
            segPnlEquity = new SegmentedControl();
            chartCumulative = new LiveChartsHost();
            runtimeCard = new BotRuntimeCard();
            cardDaily = new ChartCard();
            chartDaily = new LiveChartsHost();
            cardDrawdown = new ChartCard();
            chartDrawdown = new LiveChartsHost();
            cardConfidence = new ChartCard();
            chartConfidence = new LiveChartsHost();
            funnel = new FunnelCard();
            gridPositions = new DataGridPanel();
            gridSignals = new DataGridPanel();
            refreshTimer = new System.Windows.Forms.Timer(components);
            panelHeader.SuspendLayout();
            flowFilters.SuspendLayout();
            panelScroll.SuspendLayout();
            tableMain.SuspendLayout();
            cardCumulative.SuspendLayout();
            cardDaily.SuspendLayout();
            cardDrawdown.SuspendLayout();
            cardConfidence.SuspendLayout();
            SuspendLayout();
            //
            // panelHeader
            //
            panelHeader.Controls.Add(flowFilters);
            panelHeader.Controls.Add(lblCaption);
            panelHeader.Controls.Add(lblTitle);
            panelHeader.Dock = DockStyle.Top;
            panelHeader.Location = new Point(0, 0);
            panelHeader.Name = "panelHeader";
            panelHeader.Size = new Size(1856, 80);
            panelHeader.TabIndex = 0;
            //
            // flowFilters
            //
            flowFilters.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            flowFilters.AutoSize = true;
            flowFilters.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowFilters.Controls.Add(segPerspective);
            flowFilters.Controls.Add(segPeriod);
            flowFilters.Controls.Add(chipDirection);
            flowFilters.Controls.Add(chipTimeframe);
            flowFilters.Controls.Add(chipModel);
            flowFilters.Location = new Point(945, 14);
            flowFilters.Name = "flowFilters";
            flowFilters.Size = new Size(887, 26);
            flowFilters.TabIndex = 2;
            flowFilters.WrapContents = false;
            //
            // segPerspective
            //
            segPerspective.Cursor = Cursors.Hand;
            segPerspective.Items = "Bot (strategy)|Binance (actual)";
            segPerspective.Location = new Point(0, 0);
            segPerspective.Margin = new Padding(0, 0, 8, 0);
            segPerspective.Name = "segPerspective";
            segPerspective.Size = new Size(218, 26);
            segPerspective.TabIndex = 0;
            //
            // segPeriod
            //
            segPeriod.Cursor = Cursors.Hand;
            segPeriod.Items = "Today|7D|30D|3M|6M|1Y|All";
            segPeriod.Location = new Point(226, 0);
            segPeriod.Margin = new Padding(0, 0, 8, 0);
            segPeriod.Name = "segPeriod";
            segPeriod.Size = new Size(339, 26);
            segPeriod.TabIndex = 1;
            //
            // chipDirection
            //
            chipDirection.Cursor = Cursors.Hand;
            chipDirection.Label = "Direction";
            chipDirection.Location = new Point(573, 0);
            chipDirection.Margin = new Padding(0, 0, 8, 0);
            chipDirection.Name = "chipDirection";
            chipDirection.Options = "All|LONG|SHORT";
            chipDirection.Size = new Size(109, 26);
            chipDirection.TabIndex = 2;
            chipDirection.Value = "All";
            //
            // chipTimeframe
            //
            chipTimeframe.Cursor = Cursors.Hand;
            chipTimeframe.Label = "";
            chipTimeframe.Location = new Point(690, 0);
            chipTimeframe.Margin = new Padding(0, 0, 8, 0);
            chipTimeframe.Name = "chipTimeframe";
            chipTimeframe.Options = "24h|4h|1h";
            chipTimeframe.Size = new Size(60, 26);
            chipTimeframe.TabIndex = 3;
            chipTimeframe.Value = "24h";
            //
            // chipModel
            //
            chipModel.Cursor = Cursors.Hand;
            chipModel.Label = "";
            chipModel.Location = new Point(758, 0);
            chipModel.Margin = new Padding(0, 0, 24, 0);
            chipModel.Name = "chipModel";
            chipModel.Options = "Moderate_A|Moderate_B|Aggressive_A";
            chipModel.Size = new Size(105, 26);
            chipModel.TabIndex = 4;
            chipModel.Value = "Moderate_A";
            //
            // lblCaption
            //
            lblCaption.AutoSize = true;
            lblCaption.Location = new Point(24, 54);
            lblCaption.Name = "lblCaption";
            lblCaption.Size = new Size(706, 20);
            lblCaption.Tag = "caption";
            lblCaption.Text = "Bot: signals and trades tracked by the strategy. Binance: orders and PnL reported by the exchange.";
            lblCaption.TabIndex = 1;
            //
            // lblTitle
            //
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(24, 14);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(88, 20);
            lblTitle.Tag = "title";
            lblTitle.Text = "Dashboard";
            lblTitle.TabIndex = 0;
            //
            // detailPanel
            //
            detailPanel.Dock = DockStyle.Right;
            detailPanel.Location = new Point(1536, 80);
            detailPanel.Name = "detailPanel";
            detailPanel.Size = new Size(320, 677);
            detailPanel.Visible = false;
            detailPanel.TabIndex = 1;
            //
            // panelScroll
            //
            panelScroll.Controls.Add(tableMain);
            panelScroll.Dock = DockStyle.Fill;
            panelScroll.Location = new Point(0, 80);
            panelScroll.Name = "panelScroll";
            panelScroll.Size = new Size(1536, 677);
            panelScroll.TabIndex = 2;
            //
            // tableMain
            //
            tableMain.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tableMain.ColumnCount = 3;
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            tableMain.Controls.Add(ledger, 0, 0);
            tableMain.Controls.Add(cardCumulative, 0, 1);
            tableMain.Controls.Add(runtimeCard, 2, 1);
            tableMain.Controls.Add(cardDaily, 0, 2);
            tableMain.Controls.Add(cardDrawdown, 1, 2);
            tableMain.Controls.Add(cardConfidence, 2, 2);
            tableMain.Controls.Add(funnel, 0, 3);
            tableMain.Controls.Add(gridPositions, 0, 4);
            tableMain.Controls.Add(gridSignals, 0, 5);
            tableMain.Location = new Point(16, 0);
            tableMain.Name = "tableMain";
            tableMain.RowCount = 6;
            tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 212F));
            tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 372F));
            tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 166F));
            tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 144F));
            tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 120F));
            tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 244F));
            tableMain.Size = new Size(1510, 1258);
            tableMain.TabIndex = 0;
            //
            // ledger
            //
            tableMain.SetColumnSpan(ledger, 3);
            ledger.Dock = DockStyle.Fill;
            ledger.Location = new Point(8, 8);
            ledger.Margin = new Padding(8);
            ledger.Name = "ledger";
            ledger.Size = new Size(1494, 196);
            ledger.TabIndex = 0;
            //
            // cardCumulative
            //
            cardCumulative.Caption = "Click a point to open the trade.";
            tableMain.SetColumnSpan(cardCumulative, 2);
            cardCumulative.Controls.Add(segPnlEquity);
            cardCumulative.Controls.Add(chartCumulative);
            cardCumulative.Dock = DockStyle.Fill;
            cardCumulative.Footer = true;
            cardCumulative.Legend = null;
            cardCumulative.Location = new Point(8, 220);
            cardCumulative.Margin = new Padding(8);
            cardCumulative.Name = "cardCumulative";
            cardCumulative.Padding = new Padding(16, 44, 16, 32);
            cardCumulative.Size = new Size(990, 356);
            cardCumulative.Subtitle = "118 trades - all time";
            cardCumulative.TabIndex = 1;
            cardCumulative.Title = "Cumulative PnL";
            //
            // segPnlEquity
            //
            segPnlEquity.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            segPnlEquity.Cursor = Cursors.Hand;
            segPnlEquity.Items = "PnL|Equity";
            segPnlEquity.Location = new Point(866, 10);
            segPnlEquity.Name = "segPnlEquity";
            segPnlEquity.Size = new Size(115, 26);
            segPnlEquity.TabIndex = 1;
            //
            // chartCumulative
            //
            chartCumulative.Dock = DockStyle.Fill;
            chartCumulative.Location = new Point(16, 44);
            chartCumulative.Name = "chartCumulative";
            chartCumulative.Size = new Size(958, 280);
            chartCumulative.TabIndex = 0;
            chartCumulative.Tag = "skip";
            //
            // runtimeCard
            //
            runtimeCard.Dock = DockStyle.Fill;
            runtimeCard.Location = new Point(1014, 220);
            runtimeCard.Margin = new Padding(8);
            runtimeCard.Name = "runtimeCard";
            runtimeCard.Padding = new Padding(16);
            runtimeCard.RunEnabled = true;
            runtimeCard.Size = new Size(488, 356);
            runtimeCard.TabIndex = 2;
            runtimeCard.Tag = "surface";
            //
            // cardDaily
            //
            cardDaily.Caption = null;
            cardDaily.Controls.Add(chartDaily);
            cardDaily.Dock = DockStyle.Fill;
            cardDaily.Legend = null;
            cardDaily.Location = new Point(8, 592);
            cardDaily.Margin = new Padding(8);
            cardDaily.Name = "cardDaily";
            cardDaily.Padding = new Padding(16, 44, 16, 12);
            cardDaily.Size = new Size(487, 150);
            cardDaily.Subtitle = "last 30 days";
            cardDaily.TabIndex = 3;
            cardDaily.Title = "Daily PnL";
            //
            // chartDaily
            //
            chartDaily.Dock = DockStyle.Fill;
            chartDaily.Location = new Point(16, 44);
            chartDaily.Name = "chartDaily";
            chartDaily.Size = new Size(455, 94);
            chartDaily.TabIndex = 0;
            chartDaily.Tag = "skip";
            //
            // cardDrawdown
            //
            cardDrawdown.Caption = null;
            cardDrawdown.Controls.Add(chartDrawdown);
            cardDrawdown.Dock = DockStyle.Fill;
            cardDrawdown.Legend = null;
            cardDrawdown.Location = new Point(511, 592);
            cardDrawdown.Margin = new Padding(8);
            cardDrawdown.Name = "cardDrawdown";
            cardDrawdown.Padding = new Padding(16, 44, 16, 12);
            cardDrawdown.Size = new Size(487, 150);
            cardDrawdown.Subtitle = "% from equity peak";
            cardDrawdown.TabIndex = 4;
            cardDrawdown.Title = "Drawdown";
            //
            // chartDrawdown
            //
            chartDrawdown.Dock = DockStyle.Fill;
            chartDrawdown.Location = new Point(16, 44);
            chartDrawdown.Name = "chartDrawdown";
            chartDrawdown.Size = new Size(455, 94);
            chartDrawdown.TabIndex = 0;
            chartDrawdown.Tag = "skip";
            //
            // cardConfidence
            //
            cardConfidence.Caption = null;
            cardConfidence.Controls.Add(chartConfidence);
            cardConfidence.Dock = DockStyle.Fill;
            cardConfidence.Footer = true;
            cardConfidence.Legend = null;
            cardConfidence.Location = new Point(1014, 592);
            cardConfidence.Margin = new Padding(8);
            cardConfidence.Name = "cardConfidence";
            cardConfidence.Padding = new Padding(16, 44, 16, 32);
            cardConfidence.Size = new Size(488, 150);
            cardConfidence.Subtitle = null;
            cardConfidence.TabIndex = 5;
            cardConfidence.Title = "Performance by confidence";
            //
            // chartConfidence
            //
            chartConfidence.Dock = DockStyle.Fill;
            chartConfidence.Location = new Point(16, 44);
            chartConfidence.Name = "chartConfidence";
            chartConfidence.Size = new Size(456, 74);
            chartConfidence.TabIndex = 0;
            chartConfidence.Tag = "skip";
            //
            // funnel
            //
            tableMain.SetColumnSpan(funnel, 3);
            funnel.Dock = DockStyle.Fill;
            funnel.Location = new Point(8, 758);
            funnel.Margin = new Padding(8);
            funnel.Name = "funnel";
            funnel.Size = new Size(1494, 128);
            funnel.TabIndex = 6;
            funnel.Title = "Signal to Binance";
            //
            // gridPositions
            //
            tableMain.SetColumnSpan(gridPositions, 3);
            gridPositions.Dock = DockStyle.Fill;
            gridPositions.HeaderLink = null;
            gridPositions.Location = new Point(8, 902);
            gridPositions.Margin = new Padding(8);
            gridPositions.Name = "gridPositions";
            gridPositions.Padding = new Padding(1, 40, 1, 1);
            gridPositions.Size = new Size(1494, 104);
            gridPositions.TabIndex = 7;
            gridPositions.Title = "Open positions";
            //
            // gridSignals
            //
            tableMain.SetColumnSpan(gridSignals, 3);
            gridSignals.Dock = DockStyle.Fill;
            gridSignals.HeaderLink = "Open Signals";
            gridSignals.Location = new Point(8, 1022);
            gridSignals.Margin = new Padding(8);
            gridSignals.Name = "gridSignals";
            gridSignals.Padding = new Padding(1, 40, 1, 1);
            gridSignals.Size = new Size(1494, 228);
            gridSignals.TabIndex = 8;
            gridSignals.Title = "Recent signals";
            //
            // refreshTimer
            //
            refreshTimer.Interval = 5000;
            //
            // DashboardScreen
            //
            Controls.Add(panelScroll);
            Controls.Add(detailPanel);
            Controls.Add(panelHeader);
            Name = "DashboardScreen";
            Size = new Size(1856, 757);
            panelHeader.ResumeLayout(false);
            panelHeader.PerformLayout();
            flowFilters.ResumeLayout(false);
            panelScroll.ResumeLayout(false);
            tableMain.ResumeLayout(false);
            cardCumulative.ResumeLayout(false);
            cardDaily.ResumeLayout(false);
            cardDrawdown.ResumeLayout(false);
            cardConfidence.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion
    }
}
