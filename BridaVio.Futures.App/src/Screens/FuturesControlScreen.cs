/*
 * Settings and control screen for the trading engine. It loads the current trading settings into
 * editor controls and tracks whether the edits differ from the last saved snapshot. It validates
 * and saves those edits, and passes start, pause, resume, stop and run-now requests to the
 * scheduler. Initialize resolves the services and must run before OnShown, which reads the
 * settings service and starts the live timer created there. While the screen is shown, a
 * five-second timer refreshes the price, balance, position and next-cycle readouts, and app events
 * are moved onto the UI thread. A shared _binding flag keeps control changes made by code from
 * counting as user edits.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.App.Dialogs;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Screens
{
    public class FuturesControlScreen : ScreenBase
    {
        public override string Title { get { return "Futures Control"; } }

        private void OpenSignalMaintenance()
        {
            Navigate(typeof(SignalMaintenanceScreen));
        }

        private ITradingSettingsService _settings;
        private ITradingScheduler _scheduler;
        private IRenlevexCommandService _commands;
        private ISignalStore _signals;
        private IExportService _export;
        private IBinanceTradingService _binance;
        private IRuntimeStatusService _runtime;
        private IPositionTracker _positions;
        private IAppEvents _events;
        private IApplicationLogService _log;

        /// <summary>
        /// Snapshot of the last loaded or saved settings. IsDirty compares the editors against it,
        /// Revert rebinds it, and the initial-balance logic uses it to tell a suggested or edited
        /// baseline from the stored one.
        /// </summary>
        private TradingSettings _saved;
        /// <summary>
        /// True while code is writing values into the editors, so the ValueChanged handlers neither
        /// recompute dirtiness nor mark the initial balance as user-edited.
        /// </summary>
        private bool _binding;
        private Timer _liveTimer;
        /// <summary>
        /// Set only by a user change to numInitialBalance. When set, Collect always takes the field
        /// value as the new baseline, even if it matches the clamped saved value.
        /// </summary>
        private bool _initialBalanceEditedByUser;
        private ISignalTracker _signalstrack;

        public FuturesControlScreen()
        {
            InitializeComponent();
            lblSubtitle.Text = "Engine  · Settings persist across restarts";
            rowLeverage.Warning = "Above 20× — liquidation sensitivity is high";

            // One shared handler for most editors. Changes made while _binding is set are ignored,
            // because Bind calls UpdateDirty once at its end.
            EventHandler dirty = delegate
            {
                if (!_binding) UpdateDirty();
            };
            ddModel.ValueChanged += dirty;
            ddTimeframe.ValueChanged += dirty;
            numConfidence.ValueChanged += dirty;
            tglUseMl.CheckedChanged += delegate
            {
                // The ML probability field is only editable while ML logic is on. Bind applies the
                // same rule when loading.
                numMinMl.Enabled = tglUseMl.Checked;
                dirty(this, EventArgs.Empty);
            };
            numMinMl.ValueChanged += dirty;
            numLeverage.ValueChanged += delegate
            {
                // The warning is shown only for leverage strictly above 20, so a value of exactly
                // 20 clears it.
                rowLeverage.Warning = numLeverage.Value > 20
                    ? "Above 20× — liquidation sensitivity is high" : null;
                dirty(this, EventArgs.Empty);
            };
            numInitialBalance.BringToFront();
            numInitialBalance.Enter += delegate
            {
                numInitialBalance.Select();
            };
            // Unlike the shared handler, this one also records that the user typed a baseline and
            // relabels its source, which changes how Collect picks InitialBalance.
            numInitialBalance.ValueChanged += delegate
            {
                if (_binding) return;
                _initialBalanceEditedByUser = true;
                lblInitialBalanceSource.Text = "Manual value — save to confirm";
                UpdateDirty();
            };
            numUtilization.ValueChanged += dirty;
            tglUseTp2.CheckedChanged += dirty;
            tglMicroFlip.CheckedChanged += dirty;
            tglAdaptive.CheckedChanged += dirty;
            numInterval.ValueChanged += dirty;
            numExpiration.ValueChanged += dirty;
            tglAlerts.CheckedChanged += dirty;
            numReport.ValueChanged += dirty;

            btnRevert.Click += delegate { Bind(_saved); };
            btnSave.Click += async delegate { await SaveAsync(); };

            runtimeCard.StartClicked += delegate { _scheduler.Start(); };
            runtimeCard.PauseClicked += delegate { _scheduler.Pause(); };
            runtimeCard.ResumeClicked += delegate { _scheduler.Resume(); };
            runtimeCard.StopClicked += delegate { StopWithConfirmation(); };
            runtimeCard.RunClicked += async delegate { await RunNowAsync(); };

            btnRunNow.Click += async delegate { await RunNowAsync(); };
            btnSummary.Click += async delegate
            {
                // The summary covers one year back to one day ahead in UTC, from the bot
                // perspective. Only the trade count and net PnL are logged before the screen moves
                // to the summary screen.
                var s = await _commands.GeneratePerformanceSummaryAsync(
                    DateTime.UtcNow.AddYears(-1), DateTime.UtcNow.AddDays(1), PerspectiveMode.Bot);
                _log.Emit(LogChannel.Info, "Summary generated: " + s.TotalTrades + " trades, net " + Theme.Money(s.NetRealizedPnl, true));
                Navigate(typeof(PerformanceSummaryScreen));
            };
            btnExportSignals.Click += async delegate
            {
                using (var d = new SaveFileDialog { Filter = "CSV|*.csv",
                    FileName = "renlevex-signals-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".csv" })
                {
                    if (d.ShowDialog(FindForm()) == DialogResult.OK)
                    {
                        // Take caps the export at 100000 signals. If more are stored, only the
                        // queried page is written.
                        var all = await _signals.QueryAsync(new SignalQuery { Take = 100000 });
                        await _export.ExportSignalsAsync(d.FileName, all.Items);
                        _log.Emit(LogChannel.Info, "Exported " + all.Items.Count + " signals to " + d.FileName);
                    }
                }
            };
            btnRebuild.Click += async delegate
            {
                // The button stays disabled while the rebuild runs so it can't start twice, and
                // finally re-enables it even when the rebuild throws.
                btnRebuild.Enabled = false;
                try
                {
                    int n = await _commands.RebuildSignalsAsync();
                    _log.Emit(LogChannel.Info, "Rebuild signals finished (" + n + " recovered)");
                }
                finally { btnRebuild.Enabled = true; }
            };
            btnBinance.Click += delegate { _commands.OpenBinanceDashboard(); };
            btnBinanceNews.Click += delegate { _commands.OpenBinanceNews(); };
            btnBridaVio.Click += delegate { _commands.OpenBridaVioWeb(); };
            btnRepairHistory.Click += async delegate { await RunFuturesHistoryRepairAsync(); };
            btnSignalMaintenance.Click += delegate { OpenSignalMaintenance(); };
            cardTools.Resize += delegate { LayoutTools(); };
            LayoutTools();
        }

        /// <summary>
        /// If the dialog is cancelled the method returns before the button is touched. Otherwise
        /// the range ends at the time captured on entry and starts SelectedDays before it. The
        /// dialog receives a 30-day default.
        /// </summary>
        private async Task RunFuturesHistoryRepairAsync()
        {
            DateTime nowUtc = DateTime.UtcNow;
            DateTime defaultFrom = nowUtc.AddDays(-30);
            DateTime fromUtc = defaultFrom;

            using (var dlg = new RepairFuturesHistoryDialog(defaultFrom, nowUtc))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                fromUtc = nowUtc.AddDays(-dlg.SelectedDays);
            }

            btnRepairHistory.Enabled = false;
            string originalText = btnRepairHistory.Text;
            btnRepairHistory.Text = "Repairing...";
            try
            {
                HistoricalRepairResult result =
                    await _commands.RepairFuturesHistoryAsync(fromUtc, nowUtc);
                using (var resultDlg = new FuturesHistoryRepairResultDialog(result, fromUtc, nowUtc))
                    resultDlg.ShowDialog(this);
            }
            catch (Exception ex)
            {
                // A failed repair is reported through the same dialog type, built from the
                // exception message instead of a result.
                using (var failDlg = new FuturesHistoryRepairResultDialog(ex.Message))
                    failDlg.ShowDialog(this);
            }
            finally
            {
                btnRepairHistory.Text = originalText;
                btnRepairHistory.Enabled = true;
            }
        }

        /// <summary>
        /// Lays out the tools card as a two-column grid inside 16 px side margins, with full-width
        /// rows at the bottom. For example, a width of 401 gives w=369 and half=180, so the right
        /// column starts at x=204 and is 181 wide, taking the odd pixel. btnSignalMaintenance is
        /// not placed here and keeps the bounds set in InitializeComponent.
        /// </summary>
        private void LayoutTools()
        {
            int gap = 8;
            int w = cardTools.Width - 32;
            int half = (w - gap) / 2;
            btnRunNow.SetBounds(16, 44, half, 32);
            btnSummary.SetBounds(16 + half + gap, 44, w - half - gap, 32);
            btnExportSignals.SetBounds(16, 84, half, 32);
            btnRebuild.SetBounds(16 + half + gap, 84, w - half - gap, 32);
            btnBinanceNews.SetBounds(16, 122, half, 32);
            btnBridaVio.SetBounds(16 + half + gap, 122, w - half - gap, 32);
            btnBinance.SetBounds(16, 160, w, 32);
            btnRepairHistory.SetBounds(16, 198, w, 32);
        }

        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _settings = Get<ITradingSettingsService>();
            _scheduler = Get<ITradingScheduler>();
            _commands = Get<IRenlevexCommandService>();
            _signals = Get<ISignalStore>();
            _export = Get<IExportService>();
            _binance = Get<IBinanceTradingService>();
            _runtime = Get<IRuntimeStatusService>();
            _positions = Get<IPositionTracker>();
            _events = Get<IAppEvents>();
            _log = Get<IApplicationLogService>();
            // Scheduler, auto-execute, settings and price events may arrive off the UI thread, so
            // each one goes through Ui before it touches a control.
            _events.SchedulerStateChanged += delegate(object s, SchedulerState st)
            {
                Ui(delegate { runtimeCard.SetScheduler(st, _scheduler.IntervalSeconds); });
            };
            _events.AutoExecuteChanged += delegate(object s, bool on)
            {
                Ui(delegate { runtimeCard.SetAutoExecute(on); });
            };
            _events.SettingsChanged += delegate(object s, TradingSettings st)
            {
                Ui(delegate
                {
                    // A settings change from elsewhere is dropped while the user has unsaved
                    // edits, so their work isn't overwritten. Otherwise the screen adopts its own
                    // clone as the new snapshot and rebinds.
                    if (IsDirty()) return;
                    _saved = st.Clone();
                    Bind(_saved);
                });
            };
            _events.PriceTick += delegate(object s, decimal p)
            {
                Ui(delegate { lblBtc.Text = Theme.Money(p); });
            };

            // The timer is only created here. OnShown starts it and OnHidden stops it, so readouts
            // refresh every 5 s only while the screen is visible.
            _liveTimer = new Timer { Interval = 5000 };
            _liveTimer.Tick += async delegate { await RefreshLiveAsync(); };
            _signalstrack = Get<ISignalTracker>();
        }

        /// <summary>
        /// Skips the action when the control is disposed or has no window handle yet. Otherwise it
        /// queues the action with BeginInvoke from other threads, or runs it directly on the UI
        /// thread.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) BeginInvoke((Delegate)a);
            else a();
        }

        private void Navigate(Type t)
        {
            // Navigation only works when the screen sits directly inside a ScreenHost. Otherwise
            // the request is silently ignored.
            var host = Parent as ScreenHost;
            if (host != null) host.Navigate(t);
        }

        public override void OnShown()
        {
            // The screen works on a clone of the current settings, so edits never change the
            // service's object until Save.
            _saved = _settings.Current.Clone();
            Bind(_saved);
            RefreshLiveAsync();
            _liveTimer.Start();
        }

        public override void OnHidden() { _liveTimer.Stop(); }

        /// <summary>
        /// Writes every setting into its editor under _binding, then clears the user-edit flag and
        /// the error text, and recalculates the dirty state.
        /// </summary>
        private void Bind(TradingSettings s)
        {
            _binding = true;
            ddModel.Value = s.Model;
            ddTimeframe.Value = s.Timeframe;
            numConfidence.Value = s.ConfidenceThreshold;
            tglUseMl.Checked = s.UseMlLogic;
            numMinMl.Value = s.MinMlAcceptanceProbability;
            numMinMl.Enabled = s.UseMlLogic;
            numLeverage.Value = s.Leverage;
            numUtilization.Value = s.AccountBalanceUtilizationPct;
            tglUseTp2.Checked = s.UseTp2;
            tglMicroFlip.Checked = s.AllowMicroFlip;
            tglAdaptive.Checked = s.UseAdaptiveAllocation;
            numInterval.Value = s.ExecutionIntervalSeconds;
            numExpiration.Value = s.SignalExpirationHours;
            tglAlerts.Checked = s.SendRejectionAlerts;
            numReport.Value = s.ReportIntervalSeconds;
            // The baseline is clamped into the field's range and truncated to an integer. A saved
            // 0 therefore shows as the minimum 50, and 1234.56 shows as 1234.
            numInitialBalance.Value = (int)Math.Min(numInitialBalance.Maximum,
                Math.Max((decimal)numInitialBalance.Minimum, s.InitialBalance));
            _initialBalanceEditedByUser = false;
            lblInitialBalanceSource.Text = s.InitialBalance > 0m
                ? "Saved performance baseline"
                : "Waiting for Binance wallet balance";
            _binding = false;
            lblError.Text = "";
            UpdateDirty();
        }

        /// <summary>
        /// Starts from a clone of the current settings, so any property with no editor here keeps
        /// the service's value, and then overlays the editor values.
        /// </summary>
        private TradingSettings Collect()
        {
            TradingSettings s = _settings.Current.Clone();
            s.Model = ddModel.Value;
            s.Timeframe = ddTimeframe.Value;
            s.ConfidenceThreshold = numConfidence.Value;
            s.UseMlLogic = tglUseMl.Checked;
            s.MinMlAcceptanceProbability = numMinMl.Value;
            s.Leverage = numLeverage.Value;
            s.AccountBalanceUtilizationPct = numUtilization.Value;
            s.UseTp2 = tglUseTp2.Checked;
            s.AllowMicroFlip = tglMicroFlip.Checked;
            s.UseAdaptiveAllocation = tglAdaptive.Checked;
            s.ExecutionIntervalSeconds = numInterval.Value;
            s.SignalExpirationHours = numExpiration.Value;
            s.SendRejectionAlerts = tglAlerts.Checked;
            s.ReportIntervalSeconds = numReport.Value;
            // A field that still shows the clamped saved value keeps the exact stored baseline.
            // With a saved 1234.56, the field shows 1234, which equals
            // BoundInitialBalance(1234.56), so 1234.56 is kept and the screen isn't dirty. A
            // suggested or typed value that differs is taken instead.
            s.InitialBalance = _initialBalanceEditedByUser
                || (decimal)numInitialBalance.Value != BoundInitialBalance(_saved.InitialBalance)
                ? (decimal)numInitialBalance.Value : _saved.InitialBalance;
            return s;
        }

        /// <summary>
        /// Uses the same clamp and truncation as Bind, so Collect and RefreshLiveAsync can tell
        /// whether the field still shows the bound saved value.
        /// </summary>
        private decimal BoundInitialBalance(decimal value)
        {
            return (int)Math.Min(numInitialBalance.Maximum,
                Math.Max((decimal)numInitialBalance.Minimum, value));
        }

        private bool IsDirty()
        {
            // Before the first OnShown there is no snapshot, so the screen reports no changes.
            if (_saved == null) return false;
            TradingSettings s = Collect();
            TradingSettings o = _saved;
            return s.Model != o.Model || s.Timeframe != o.Timeframe
                || s.ConfidenceThreshold != o.ConfidenceThreshold || s.UseMlLogic != o.UseMlLogic
                || s.MinMlAcceptanceProbability != o.MinMlAcceptanceProbability
                || s.Leverage != o.Leverage || s.AccountBalanceUtilizationPct != o.AccountBalanceUtilizationPct
                || s.UseTp2 != o.UseTp2 || s.AllowMicroFlip != o.AllowMicroFlip
                || s.UseAdaptiveAllocation != o.UseAdaptiveAllocation
                || s.ExecutionIntervalSeconds != o.ExecutionIntervalSeconds
                || s.SignalExpirationHours != o.SignalExpirationHours
                || s.SendRejectionAlerts != o.SendRejectionAlerts
                || s.ReportIntervalSeconds != o.ReportIntervalSeconds
                || s.InitialBalance != o.InitialBalance;
        }

        private void UpdateDirty()
        {
            bool dirty = IsDirty();
            btnSave.Enabled = dirty;
            badgeDirty.Visible = dirty;
            // The badge is repositioned each time so it follows the title label's current right
            // edge.
            badgeDirty.Location = new Point(lblTitle.Right + 12, 16);
        }

        private async Task SaveAsync()
        {
            TradingSettings s = Collect();
            var errors = _settings.Validate(s);
            // Any validation error stops the save. The messages are joined on one line in
            // lblError, and _saved is unchanged.
            if (errors.Count > 0)
            {
                lblError.Text = string.Join("  ·  ", errors);
                return;
            }
            bool engineOn = _settings.Current.AutoExecute;
            // Confirmation is asked only when leverage or utilization rises while AutoExecute is
            // on. A decrease, or any change with the engine off, saves without a prompt.
            bool raised = s.Leverage > _saved.Leverage
                || s.AccountBalanceUtilizationPct > _saved.AccountBalanceUtilizationPct;
            if (raised && engineOn)
            {
                DialogResult r = MessageBox.Show(FindForm(),
                    "Leverage or balance utilization increased while Auto Execute is ON. "
                    + "New positions will use the new values on real funds. Save?",
                    "Real-money setting", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (r != DialogResult.OK) return;
            }
            try
            {
                await _settings.SaveAsync(s);
                // The snapshot becomes a clone of what was saved, so later edits don't alter it.
                // If SaveAsync throws, these lines are skipped and the screen stays dirty, with
                // the message shown.
                _saved = s.Clone();
                _initialBalanceEditedByUser = false;
                lblInitialBalanceSource.Text = "Saved performance baseline";
                lblError.Text = "";
                UpdateDirty();
                _log.Emit(LogChannel.Info, "Settings saved");
            }
            catch (Exception ex)
            {
                lblError.Text = ex.Message;
            }
        }

        private async Task RunNowAsync()
        {
            // Both Run entry points are disabled for the duration, so a second run can't start
            // from either button. They are re-enabled in finally even if the run throws.
            btnRunNow.Enabled = false;
            runtimeCard.RunEnabled = false;
            try
            {
                await _scheduler.RunOnceAsync();
            }
            finally
            {
                btnRunNow.Enabled = true;
                runtimeCard.RunEnabled = true;
            }
        }

        private async Task RefreshLiveAsync()
        {
            try
            {
                BotRuntimeStatus st = await _runtime.GetStatusAsync();
                runtimeCard.SetStatus(st);

                lblBtc.Text = Theme.Money(
                    await _binance.GetPriceAsync("BTCUSDT"));
                PortfolioSummary p = await _binance.GetPortfolioSummaryAsync();
                lblAvail.Text = Theme.Money(p.Available);
                lblMax.Text = Theme.Money(p.OpenNotional);
                // Suggests a baseline from the wallet only while no baseline is saved, the user
                // hasn't edited the field, the field still shows the bound default and the wallet
                // is positive. For example, a wallet of 742.90 sets the field to 742, which
                // differs from the default 50, so Collect returns 742 and Save becomes enabled.
                if (_saved != null && _saved.InitialBalance <= 0m
                    && !_initialBalanceEditedByUser
                    && (decimal)numInitialBalance.Value == BoundInitialBalance(_saved.InitialBalance)
                    && p.WalletBalance > 0m)
                {
                    // Setting the field under _binding keeps its ValueChanged handler from
                    // treating the suggestion as a manual edit.
                    _binding = true;
                    try
                    {
                        numInitialBalance.Value = (int)Math.Min(
                            numInitialBalance.Maximum, p.WalletBalance);
                    }
                    finally { _binding = false; }
                    lblInitialBalanceSource.Text = "Suggested from Binance wallet — save to confirm";
                    UpdateDirty();
                }
                var open = await _positions.GetOpenPositionsAsync();
                // Sums the Quantity of all open positions to three decimals. With no open
                // positions this shows 0.000.
                lblUsed.Text = open.Sum(position =>
                    position.Quantity).ToString("0.000");
                // The next cycle is shown in local time only while the scheduler reports Running
                // with a scheduled time. Otherwise a dash is shown.
                lblNext.Text = st.NextCycleUtc.HasValue
                    && st.Scheduler == SchedulerState.Running
                        ? st.NextCycleUtc.Value.ToLocalTime().ToString("HH:mm:ss") : "—";
            }
            catch (Exception ex)
            {
                // Any failure ends the refresh at that step. Labels already updated keep their new
                // values, the rest keep their old ones, and the message is logged.
                _log.Emit(LogChannel.Info, "Live readouts: " + ex.Message);
            }
        }

        private async void StopWithConfirmation()
        {
            System.Collections.Generic.IReadOnlyList<FuturesPosition> open = null;
            // A failed lookup leaves open as null, and the stop dialog is still shown with it.
            try { open = await _positions.GetOpenPositionsAsync(); } catch { }
            using (var d = new StopEngineDialog(open))
            {
                if (d.ShowDialog(FindForm()) != DialogResult.OK) return;
            }
            // The scheduler is stopped only after the dialog returns OK.
            _scheduler.Stop();
        }

        private System.ComponentModel.IContainer components;
        private Panel panelHeader;
        private FlowLayoutPanel flowActions;
        private ThemedButton btnRevert;
        private ThemedButton btnSave;
        private StatusBadge badgeDirty;
        private Label lblSubtitle;
        private Label lblTitle;
        private Label lblError;
        private ScrollPanel scroll;
        private TableLayoutPanel tableMain;
        private Panel panelLeft;
        private Panel panelRight;
        private SectionCard cardStrategy;
        private SectionCard cardCapital;
        private SettingRow rowInitialBalance;
        private NumericField numInitialBalance;
        private Label lblInitialBalanceSource;
        private SectionCard cardExecution;
        private SettingRow rowModel;
        private DropdownField ddModel;
        private SettingRow rowTimeframe;
        private DropdownField ddTimeframe;
        private SettingRow rowConfidence;
        private NumericField numConfidence;
        private SettingRow rowUseMl;
        private ToggleSwitch tglUseMl;
        private SettingRow rowMinMl;
        private NumericField numMinMl;
        private SettingRow rowLeverage;
        private NumericField numLeverage;
        private SettingRow rowUtilization;
        private NumericField numUtilization;
        private SettingRow rowUseTp2;
        private ToggleSwitch tglUseTp2;
        private SettingRow rowMicroFlip;
        private ToggleSwitch tglMicroFlip;
        private SettingRow rowAdaptive;
        private ToggleSwitch tglAdaptive;
        private SettingRow rowInterval;
        private NumericField numInterval;
        private SettingRow rowExpiration;
        private NumericField numExpiration;
        private SettingRow rowAlerts;
        private ToggleSwitch tglAlerts;
        private SettingRow rowReport;
        private NumericField numReport;
        private BotRuntimeCard runtimeCard;
        private SectionCard cardLive;
        private SectionCard cardTools;
        private Label lblBtcKey;
        private Label lblBtc;
        private Label lblAvailKey;
        private Label lblAvail;
        private Label lblUsedKey;
        private Label lblUsed;
        private Label lblMaxKey;
        private Label lblMax;
        private Label lblNextKey;
        private Label lblNext;
        private ThemedButton btnRunNow;
        private ThemedButton btnSummary;
        private ThemedButton btnExportSignals;
        private ThemedButton btnRebuild;
        private ThemedButton btnBinance;
        private ThemedButton btnRepairHistory;
        private ThemedButton btnSignalMaintenance;
        private Label lblToolsCaption;
        private ThemedButton btnBinanceNews;
        private ThemedButton btnBridaVio;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the control tree and the editor ranges, steps and option lists. The constructor
        /// overwrites the lblSubtitle text and the rowLeverage warning set here right after this
        /// call.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelHeader = new Panel();
            this.flowActions = new FlowLayoutPanel();
            this.btnRevert = new ThemedButton();
            this.btnSave = new ThemedButton();
            this.badgeDirty = new StatusBadge();
            this.lblError = new Label();
            this.lblSubtitle = new Label();
            this.lblTitle = new Label();
            this.scroll = new ScrollPanel();
            this.tableMain = new TableLayoutPanel();
            this.panelLeft = new Panel();
            this.cardExecution = new SectionCard();
            this.rowReport = new SettingRow();
            this.numReport = new NumericField();
            this.rowAlerts = new SettingRow();
            this.tglAlerts = new ToggleSwitch();
            this.rowExpiration = new SettingRow();
            this.numExpiration = new NumericField();
            this.rowInterval = new SettingRow();
            this.numInterval = new NumericField();
            this.cardCapital = new SectionCard();
            this.rowInitialBalance = new SettingRow();
            this.numInitialBalance = new NumericField();
            this.lblInitialBalanceSource = new Label();
            this.rowAdaptive = new SettingRow();
            this.tglAdaptive = new ToggleSwitch();
            this.rowMicroFlip = new SettingRow();
            this.tglMicroFlip = new ToggleSwitch();
            this.rowUseTp2 = new SettingRow();
            this.tglUseTp2 = new ToggleSwitch();
            this.rowUtilization = new SettingRow();
            this.numUtilization = new NumericField();
            this.rowLeverage = new SettingRow();
            this.numLeverage = new NumericField();
            this.cardStrategy = new SectionCard();
            this.rowMinMl = new SettingRow();
            this.numMinMl = new NumericField();
            this.rowUseMl = new SettingRow();
            this.tglUseMl = new ToggleSwitch();
            this.rowConfidence = new SettingRow();
            this.numConfidence = new NumericField();
            this.rowTimeframe = new SettingRow();
            this.ddTimeframe = new DropdownField();
            this.rowModel = new SettingRow();
            this.ddModel = new DropdownField();
            this.panelRight = new Panel();
            this.cardTools = new SectionCard();
            this.btnBinanceNews = new ThemedButton();
            this.btnRunNow = new ThemedButton();
            this.btnSummary = new ThemedButton();
            this.btnExportSignals = new ThemedButton();
            this.btnRebuild = new ThemedButton();
            this.btnBridaVio = new ThemedButton();
            this.btnBinance = new ThemedButton();
            this.btnRepairHistory = new ThemedButton();
            this.btnSignalMaintenance = new ThemedButton();
            this.lblToolsCaption = new Label();
            this.cardLive = new SectionCard();
            this.lblBtcKey = new Label();
            this.lblBtc = new Label();
            this.lblAvailKey = new Label();
            this.lblAvail = new Label();
            this.lblUsedKey = new Label();
            this.lblUsed = new Label();
            this.lblMaxKey = new Label();
            this.lblMax = new Label();
            this.lblNextKey = new Label();
            this.lblNext = new Label();
            this.runtimeCard = new BotRuntimeCard();
            this.panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            this.scroll.SuspendLayout();
            this.tableMain.SuspendLayout();
            this.panelLeft.SuspendLayout();
            this.cardExecution.SuspendLayout();
            this.rowReport.SuspendLayout();
            this.rowAlerts.SuspendLayout();
            this.rowExpiration.SuspendLayout();
            this.rowInterval.SuspendLayout();
            this.cardCapital.SuspendLayout();
            this.rowInitialBalance.SuspendLayout();
            this.rowAdaptive.SuspendLayout();
            this.rowMicroFlip.SuspendLayout();
            this.rowUseTp2.SuspendLayout();
            this.rowUtilization.SuspendLayout();
            this.rowLeverage.SuspendLayout();
            this.cardStrategy.SuspendLayout();
            this.rowMinMl.SuspendLayout();
            this.rowUseMl.SuspendLayout();
            this.rowConfidence.SuspendLayout();
            this.rowTimeframe.SuspendLayout();
            this.rowModel.SuspendLayout();
            this.panelRight.SuspendLayout();
            this.cardTools.SuspendLayout();
            this.cardLive.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelHeader
            // 
            this.panelHeader.Controls.Add(this.flowActions);
            this.panelHeader.Controls.Add(this.badgeDirty);
            this.panelHeader.Controls.Add(this.lblError);
            this.panelHeader.Controls.Add(this.lblSubtitle);
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Dock = DockStyle.Top;
            this.panelHeader.Location = new Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new Size(3376, 64);
            this.panelHeader.TabIndex = 0;
            // 
            // flowActions
            // 
            this.flowActions.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.flowActions.AutoSize = true;
            this.flowActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flowActions.Controls.Add(this.btnRevert);
            this.flowActions.Controls.Add(this.btnSave);
            this.flowActions.Location = new Point(3108, 14);
            this.flowActions.Name = "flowActions";
            this.flowActions.Size = new Size(244, 32);
            this.flowActions.TabIndex = 4;
            this.flowActions.WrapContents = false;
            // 
            // btnRevert
            // 
            this.btnRevert.Cursor = Cursors.Hand;
            this.btnRevert.Location = new Point(0, 0);
            this.btnRevert.Margin = new Padding(0, 0, 8, 0);
            this.btnRevert.Name = "btnRevert";
            this.btnRevert.Size = new Size(80, 32);
            this.btnRevert.TabIndex = 0;
            this.btnRevert.Text = "Revert";
            // 
            // btnSave
            // 
            this.btnSave.Cursor = Cursors.Hand;
            this.btnSave.Enabled = false;
            this.btnSave.Location = new Point(88, 0);
            this.btnSave.Margin = new Padding(0, 0, 24, 0);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(132, 32);
            this.btnSave.TabIndex = 1;
            this.btnSave.Text = "Save changes";
            this.btnSave.Variant = ButtonVariant.Primary;
            // 
            // badgeDirty
            // 
            this.badgeDirty.Glyph = null;
            this.badgeDirty.Location = new Point(200, 16);
            this.badgeDirty.Name = "badgeDirty";
            this.badgeDirty.Size = new Size(121, 20);
            this.badgeDirty.TabIndex = 2;
            this.badgeDirty.Text = "Unsaved changes";
            this.badgeDirty.Tone = BadgeTone.Warning;
            this.badgeDirty.Visible = false;
            // 
            // lblError
            // 
            this.lblError.AutoSize = true;
            this.lblError.Location = new Point(340, 42);
            this.lblError.Name = "lblError";
            this.lblError.Size = new Size(0, 20);
            this.lblError.TabIndex = 3;
            this.lblError.Tag = "negative";
            // 
            // lblSubtitle
            // 
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new Point(24, 42);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new Size(342, 20);
            this.lblSubtitle.TabIndex = 1;
            this.lblSubtitle.Tag = "caption";
            this.lblSubtitle.Text = "Engine v2.101 - Settings persist across restarts";
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(119, 20);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Futures Control";
            // 
            // scroll
            // 
            this.scroll.Controls.Add(this.tableMain);
            this.scroll.Dock = DockStyle.Fill;
            this.scroll.Location = new Point(0, 64);
            this.scroll.Name = "scroll";
            this.scroll.Size = new Size(3376, 1136);
            this.scroll.TabIndex = 1;
            // 
            // tableMain
            // 
            this.tableMain.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.tableMain.ColumnCount = 2;
            this.tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66F));
            this.tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
            this.tableMain.Controls.Add(this.panelLeft, 0, 0);
            this.tableMain.Controls.Add(this.panelRight, 1, 0);
            this.tableMain.Location = new Point(16, 0);
            this.tableMain.Name = "tableMain";
            this.tableMain.RowCount = 1;
            this.tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 1150F));
            this.tableMain.Size = new Size(3350, 1150);
            this.tableMain.TabIndex = 0;
            // 
            // panelLeft
            // 
            this.panelLeft.Controls.Add(this.cardExecution);
            this.panelLeft.Controls.Add(this.cardCapital);
            this.panelLeft.Controls.Add(this.cardStrategy);
            this.panelLeft.Dock = DockStyle.Fill;
            this.panelLeft.Location = new Point(8, 8);
            this.panelLeft.Margin = new Padding(8);
            this.panelLeft.Name = "panelLeft";
            this.panelLeft.Size = new Size(2195, 1134);
            this.panelLeft.TabIndex = 0;
            // 
            // cardExecution
            // 
            this.cardExecution.Badge = null;
            this.cardExecution.Caption = null;
            this.cardExecution.Controls.Add(this.rowReport);
            this.cardExecution.Controls.Add(this.rowAlerts);
            this.cardExecution.Controls.Add(this.rowExpiration);
            this.cardExecution.Controls.Add(this.rowInterval);
            this.cardExecution.Dock = DockStyle.Top;
            this.cardExecution.Legend = null;
            this.cardExecution.Location = new Point(0, 784);
            this.cardExecution.Margin = new Padding(0);
            this.cardExecution.Name = "cardExecution";
            this.cardExecution.Padding = new Padding(16, 44, 16, 8);
            this.cardExecution.Size = new Size(2195, 300);
            this.cardExecution.Subtitle = null;
            this.cardExecution.TabIndex = 0;
            this.cardExecution.Title = "Execution";
            // 
            // rowReport
            // 
            this.rowReport.Controls.Add(this.numReport);
            this.rowReport.DefaultText = "86400";
            this.rowReport.Dock = DockStyle.Top;
            this.rowReport.Help = "Seconds between performance summary e-mails.";
            this.rowReport.Last = true;
            this.rowReport.Location = new Point(16, 216);
            this.rowReport.Name = "rowReport";
            this.rowReport.Size = new Size(2163, 60);
            this.rowReport.TabIndex = 0;
            this.rowReport.Title = "Report interval";
            this.rowReport.Warning = null;
            // 
            // numReport
            // 
            this.numReport.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.numReport.Location = new Point(2063, 10);
            this.numReport.Maximum = 604800;
            this.numReport.Minimum = 60;
            this.numReport.Name = "numReport";
            this.numReport.Size = new Size(96, 30);
            this.numReport.Step = 3600;
            this.numReport.Suffix = "s";
            this.numReport.TabIndex = 0;
            // 
            // rowAlerts
            // 
            this.rowAlerts.Controls.Add(this.tglAlerts);
            this.rowAlerts.DefaultText = null;
            this.rowAlerts.Dock = DockStyle.Top;
            this.rowAlerts.Help = "E-mail when a signal is rejected by the gate.";
            this.rowAlerts.Location = new Point(16, 164);
            this.rowAlerts.Name = "rowAlerts";
            this.rowAlerts.Size = new Size(2163, 52);
            this.rowAlerts.TabIndex = 0;
            this.rowAlerts.Title = "Send rejection alerts";
            this.rowAlerts.Warning = null;
            // 
            // tglAlerts
            // 
            this.tglAlerts.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.tglAlerts.Cursor = Cursors.Hand;
            this.tglAlerts.Location = new Point(2115, 14);
            this.tglAlerts.Name = "tglAlerts";
            this.tglAlerts.Size = new Size(44, 24);
            this.tglAlerts.TabIndex = 0;
            // 
            // rowExpiration
            // 
            this.rowExpiration.Controls.Add(this.numExpiration);
            this.rowExpiration.DefaultText = "23";
            this.rowExpiration.Dock = DockStyle.Top;
            this.rowExpiration.Help = "Hours before an unexecuted signal expires.";
            this.rowExpiration.Location = new Point(16, 104);
            this.rowExpiration.Name = "rowExpiration";
            this.rowExpiration.Size = new Size(2163, 60);
            this.rowExpiration.TabIndex = 0;
            this.rowExpiration.Title = "Signal expiration";
            this.rowExpiration.Warning = null;
            // 
            // numExpiration
            // 
            this.numExpiration.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.numExpiration.Location = new Point(2063, 10);
            this.numExpiration.Maximum = 168;
            this.numExpiration.Minimum = 1;
            this.numExpiration.Name = "numExpiration";
            this.numExpiration.Size = new Size(96, 30);
            this.numExpiration.Suffix = "h";
            this.numExpiration.TabIndex = 0;
            // 
            // rowInterval
            // 
            this.rowInterval.Controls.Add(this.numInterval);
            this.rowInterval.DefaultText = "20";
            this.rowInterval.Dock = DockStyle.Top;
            this.rowInterval.Help = "Seconds between engine cycles. The scheduler re-arms on save.";
            this.rowInterval.Location = new Point(16, 44);
            this.rowInterval.Name = "rowInterval";
            this.rowInterval.Size = new Size(2163, 60);
            this.rowInterval.TabIndex = 0;
            this.rowInterval.Title = "Execution interval";
            this.rowInterval.Warning = null;
            // 
            // numInterval
            // 
            this.numInterval.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.numInterval.Location = new Point(2063, 10);
            this.numInterval.Maximum = 3600;
            this.numInterval.Minimum = 5;
            this.numInterval.Name = "numInterval";
            this.numInterval.Size = new Size(96, 30);
            this.numInterval.Step = 5;
            this.numInterval.Suffix = "s";
            this.numInterval.TabIndex = 0;
            // 
            // cardCapital
            // 
            this.cardCapital.Badge = "Real-money settings";
            this.cardCapital.Caption = null;
            this.cardCapital.Controls.Add(this.rowInitialBalance);
            this.cardCapital.Controls.Add(this.rowAdaptive);
            this.cardCapital.Controls.Add(this.rowMicroFlip);
            this.cardCapital.Controls.Add(this.rowUseTp2);
            this.cardCapital.Controls.Add(this.rowUtilization);
            this.cardCapital.Controls.Add(this.rowLeverage);
            this.cardCapital.Dock = DockStyle.Top;
            this.cardCapital.Legend = null;
            this.cardCapital.Location = new Point(0, 360);
            this.cardCapital.Margin = new Padding(0);
            this.cardCapital.Name = "cardCapital";
            this.cardCapital.Padding = new Padding(16, 44, 16, 8);
            this.cardCapital.Size = new Size(2195, 424);
            this.cardCapital.Subtitle = null;
            this.cardCapital.TabIndex = 0;
            this.cardCapital.Title = "Capital & risk";
            // 
            // rowInitialBalance
            // 
            this.rowInitialBalance.Controls.Add(this.lblInitialBalanceSource);
            this.rowInitialBalance.Controls.Add(this.numInitialBalance);
            this.rowInitialBalance.DefaultText = null;
            this.rowInitialBalance.Dock = DockStyle.Top;
            this.rowInitialBalance.Help = "Performance baseline. Suggested from Binance wallet if unset; save to confirm.";
            this.rowInitialBalance.Last = true;
            this.rowInitialBalance.Location = new Point(16, 332);
            this.rowInitialBalance.Name = "rowInitialBalance";
            this.rowInitialBalance.Size = new Size(2163, 68);
            this.rowInitialBalance.TabIndex = 5;
            this.rowInitialBalance.Title = "Initial balance (USDT)";
            // 
            // numInitialBalance
            // 
            this.numInitialBalance.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.numInitialBalance.Location = new Point(1989, 9);
            this.numInitialBalance.Maximum = 100000000;
            this.numInitialBalance.Minimum = 50;
            this.numInitialBalance.Name = "numInitialBalance";
            this.numInitialBalance.Size = new Size(170, 32);
            this.numInitialBalance.Suffix = "";
            this.numInitialBalance.TabIndex = 0;
            // 
            // lblInitialBalanceSource
            // 
            this.lblInitialBalanceSource.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblInitialBalanceSource.Location = new Point(1749, 40);
            this.lblInitialBalanceSource.Name = "lblInitialBalanceSource";
            this.lblInitialBalanceSource.Size = new Size(410, 19);
            this.lblInitialBalanceSource.TabIndex = 1;
            this.lblInitialBalanceSource.Tag = "caption";
            this.lblInitialBalanceSource.Text = "Not configured";
            this.lblInitialBalanceSource.TextAlign = ContentAlignment.MiddleRight;
            // 
            // rowAdaptive
            // 
            this.rowAdaptive.Controls.Add(this.tglAdaptive);
            this.rowAdaptive.DefaultText = null;
            this.rowAdaptive.Dock = DockStyle.Top;
            this.rowAdaptive.Help = "Adjusts allocation by tier based on recent performance.";
            this.rowAdaptive.Last = true;
            this.rowAdaptive.Location = new Point(16, 280);
            this.rowAdaptive.Name = "rowAdaptive";
            this.rowAdaptive.RealMoney = true;
            this.rowAdaptive.Size = new Size(2163, 52);
            this.rowAdaptive.TabIndex = 0;
            this.rowAdaptive.Title = "Use adaptive allocation";
            this.rowAdaptive.Warning = null;
            // 
            // tglAdaptive
            // 
            this.tglAdaptive.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.tglAdaptive.Cursor = Cursors.Hand;
            this.tglAdaptive.Location = new Point(2115, 14);
            this.tglAdaptive.Name = "tglAdaptive";
            this.tglAdaptive.Size = new Size(44, 24);
            this.tglAdaptive.TabIndex = 0;
            // 
            // rowMicroFlip
            // 
            this.rowMicroFlip.Controls.Add(this.tglMicroFlip);
            this.rowMicroFlip.DefaultText = null;
            this.rowMicroFlip.Dock = DockStyle.Top;
            this.rowMicroFlip.Help = "Lets the engine flip direction on a micro-exit.";
            this.rowMicroFlip.Location = new Point(16, 228);
            this.rowMicroFlip.Name = "rowMicroFlip";
            this.rowMicroFlip.RealMoney = true;
            this.rowMicroFlip.Size = new Size(2163, 52);
            this.rowMicroFlip.TabIndex = 0;
            this.rowMicroFlip.Title = "Allow MicroFlip";
            this.rowMicroFlip.Warning = null;
            // 
            // tglMicroFlip
            // 
            this.tglMicroFlip.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.tglMicroFlip.Cursor = Cursors.Hand;
            this.tglMicroFlip.Location = new Point(2115, 14);
            this.tglMicroFlip.Name = "tglMicroFlip";
            this.tglMicroFlip.Size = new Size(44, 24);
            this.tglMicroFlip.TabIndex = 0;
            // 
            // rowUseTp2
            // 
            this.rowUseTp2.Controls.Add(this.tglUseTp2);
            this.rowUseTp2.DefaultText = null;
            this.rowUseTp2.Dock = DockStyle.Top;
            this.rowUseTp2.Help = "Keep part of the position open for the second take-profit.";
            this.rowUseTp2.Location = new Point(16, 176);
            this.rowUseTp2.Name = "rowUseTp2";
            this.rowUseTp2.Size = new Size(2163, 52);
            this.rowUseTp2.TabIndex = 0;
            this.rowUseTp2.Title = "Use TP2";
            this.rowUseTp2.Warning = null;
            // 
            // tglUseTp2
            // 
            this.tglUseTp2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.tglUseTp2.Cursor = Cursors.Hand;
            this.tglUseTp2.Location = new Point(2115, 14);
            this.tglUseTp2.Name = "tglUseTp2";
            this.tglUseTp2.Size = new Size(44, 24);
            this.tglUseTp2.TabIndex = 0;
            // 
            // rowUtilization
            // 
            this.rowUtilization.Controls.Add(this.numUtilization);
            this.rowUtilization.DefaultText = "100";
            this.rowUtilization.Dock = DockStyle.Top;
            this.rowUtilization.Help = "Share of available balance the engine may allocate.";
            this.rowUtilization.Location = new Point(16, 116);
            this.rowUtilization.Name = "rowUtilization";
            this.rowUtilization.RealMoney = true;
            this.rowUtilization.Size = new Size(2163, 60);
            this.rowUtilization.TabIndex = 0;
            this.rowUtilization.Title = "Account balance utilization";
            this.rowUtilization.Warning = null;
            // 
            // numUtilization
            // 
            this.numUtilization.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.numUtilization.Location = new Point(2063, 10);
            this.numUtilization.Maximum = 100;
            this.numUtilization.Minimum = 1;
            this.numUtilization.Name = "numUtilization";
            this.numUtilization.Size = new Size(96, 30);
            this.numUtilization.Suffix = "%";
            this.numUtilization.TabIndex = 0;
            // 
            // rowLeverage
            // 
            this.rowLeverage.Controls.Add(this.numLeverage);
            this.rowLeverage.DefaultText = "60";
            this.rowLeverage.Dock = DockStyle.Top;
            this.rowLeverage.Help = "Applied to every position. Higher leverage moves the liquidation price closer to entry.";
            this.rowLeverage.Location = new Point(16, 44);
            this.rowLeverage.Name = "rowLeverage";
            this.rowLeverage.RealMoney = true;
            this.rowLeverage.Size = new Size(2163, 72);
            this.rowLeverage.TabIndex = 0;
            this.rowLeverage.Title = "Leverage";
            this.rowLeverage.Warning = "Above 20x - liquidation sensitivity is high";
            // 
            // numLeverage
            // 
            this.numLeverage.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.numLeverage.Location = new Point(2063, 10);
            this.numLeverage.Maximum = 125;
            this.numLeverage.Minimum = 1;
            this.numLeverage.Name = "numLeverage";
            this.numLeverage.Size = new Size(96, 30);
            this.numLeverage.Suffix = "x";
            this.numLeverage.TabIndex = 0;
            // 
            // cardStrategy
            // 
            this.cardStrategy.Badge = null;
            this.cardStrategy.Caption = null;
            this.cardStrategy.Controls.Add(this.rowMinMl);
            this.cardStrategy.Controls.Add(this.rowUseMl);
            this.cardStrategy.Controls.Add(this.rowConfidence);
            this.cardStrategy.Controls.Add(this.rowTimeframe);
            this.cardStrategy.Controls.Add(this.rowModel);
            this.cardStrategy.Dock = DockStyle.Top;
            this.cardStrategy.Legend = null;
            this.cardStrategy.Location = new Point(0, 0);
            this.cardStrategy.Margin = new Padding(0);
            this.cardStrategy.Name = "cardStrategy";
            this.cardStrategy.Padding = new Padding(16, 44, 16, 8);
            this.cardStrategy.Size = new Size(2195, 360);
            this.cardStrategy.Subtitle = null;
            this.cardStrategy.TabIndex = 0;
            this.cardStrategy.Title = "Strategy";
            // 
            // rowMinMl
            // 
            this.rowMinMl.Controls.Add(this.numMinMl);
            this.rowMinMl.DefaultText = "30";
            this.rowMinMl.Dock = DockStyle.Top;
            this.rowMinMl.Help = "ML win probability required to accept a signal.";
            this.rowMinMl.Last = true;
            this.rowMinMl.Location = new Point(16, 276);
            this.rowMinMl.Name = "rowMinMl";
            this.rowMinMl.Size = new Size(2163, 60);
            this.rowMinMl.TabIndex = 0;
            this.rowMinMl.Title = "Minimum ML acceptance probability";
            this.rowMinMl.Warning = null;
            // 
            // numMinMl
            // 
            this.numMinMl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.numMinMl.Location = new Point(2063, 10);
            this.numMinMl.Maximum = 100;
            this.numMinMl.Name = "numMinMl";
            this.numMinMl.Size = new Size(96, 30);
            this.numMinMl.Suffix = "%";
            this.numMinMl.TabIndex = 0;
            // 
            // rowUseMl
            // 
            this.rowUseMl.Controls.Add(this.tglUseMl);
            this.rowUseMl.DefaultText = null;
            this.rowUseMl.Dock = DockStyle.Top;
            this.rowUseMl.Help = "Adds the ML evaluation to the gate.";
            this.rowUseMl.Location = new Point(16, 224);
            this.rowUseMl.Name = "rowUseMl";
            this.rowUseMl.Size = new Size(2163, 52);
            this.rowUseMl.TabIndex = 0;
            this.rowUseMl.Title = "Use ML logic";
            this.rowUseMl.Warning = null;
            // 
            // tglUseMl
            // 
            this.tglUseMl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.tglUseMl.Cursor = Cursors.Hand;
            this.tglUseMl.Location = new Point(2115, 14);
            this.tglUseMl.Name = "tglUseMl";
            this.tglUseMl.Size = new Size(44, 24);
            this.tglUseMl.TabIndex = 0;
            // 
            // rowConfidence
            // 
            this.rowConfidence.Controls.Add(this.numConfidence);
            this.rowConfidence.DefaultText = "80";
            this.rowConfidence.Dock = DockStyle.Top;
            this.rowConfidence.Help = "Signals below this confidence fail the gate. Valid 50-100.";
            this.rowConfidence.Location = new Point(16, 164);
            this.rowConfidence.Name = "rowConfidence";
            this.rowConfidence.Size = new Size(2163, 60);
            this.rowConfidence.TabIndex = 0;
            this.rowConfidence.Title = "Confidence threshold";
            this.rowConfidence.Warning = null;
            // 
            // numConfidence
            // 
            this.numConfidence.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.numConfidence.Location = new Point(2063, 10);
            this.numConfidence.Maximum = 100;
            this.numConfidence.Minimum = 50;
            this.numConfidence.Name = "numConfidence";
            this.numConfidence.Size = new Size(96, 30);
            this.numConfidence.Suffix = "%";
            this.numConfidence.TabIndex = 0;
            // 
            // rowTimeframe
            // 
            this.rowTimeframe.Controls.Add(this.ddTimeframe);
            this.rowTimeframe.DefaultText = "24h";
            this.rowTimeframe.Dock = DockStyle.Top;
            this.rowTimeframe.Help = "Candle timeframe the model analyses.";
            this.rowTimeframe.Location = new Point(16, 104);
            this.rowTimeframe.Name = "rowTimeframe";
            this.rowTimeframe.Size = new Size(2163, 60);
            this.rowTimeframe.TabIndex = 0;
            this.rowTimeframe.Title = "Timeframe";
            this.rowTimeframe.Warning = null;
            // 
            // ddTimeframe
            // 
            this.ddTimeframe.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.ddTimeframe.Cursor = Cursors.Hand;
            this.ddTimeframe.Location = new Point(2009, 10);
            this.ddTimeframe.Name = "ddTimeframe";
            this.ddTimeframe.Options = "24h|4h|1h";
            this.ddTimeframe.Size = new Size(150, 30);
            this.ddTimeframe.TabIndex = 0;
            // 
            // rowModel
            // 
            this.rowModel.Controls.Add(this.ddModel);
            this.rowModel.DefaultText = "Moderate_A";
            this.rowModel.Dock = DockStyle.Top;
            this.rowModel.Help = "Signal model used by the engine.";
            this.rowModel.Location = new Point(16, 44);
            this.rowModel.Name = "rowModel";
            this.rowModel.Size = new Size(2163, 60);
            this.rowModel.TabIndex = 0;
            this.rowModel.Title = "Model";
            this.rowModel.Warning = null;
            // 
            // ddModel
            // 
            this.ddModel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.ddModel.Cursor = Cursors.Hand;
            this.ddModel.Location = new Point(2009, 10);
            this.ddModel.Name = "ddModel";
            this.ddModel.Options = "Moderate_A|Moderate_B|Aggressive_A";
            this.ddModel.Size = new Size(150, 30);
            this.ddModel.TabIndex = 0;
            // 
            // panelRight
            // 
            this.panelRight.Controls.Add(this.cardTools);
            this.panelRight.Controls.Add(this.cardLive);
            this.panelRight.Controls.Add(this.runtimeCard);
            this.panelRight.Dock = DockStyle.Fill;
            this.panelRight.Location = new Point(2219, 8);
            this.panelRight.Margin = new Padding(8);
            this.panelRight.Name = "panelRight";
            this.panelRight.Size = new Size(1123, 1134);
            this.panelRight.TabIndex = 1;
            // 
            // cardTools
            // 
            this.cardTools.Badge = null;
            this.cardTools.Caption = null;
            this.cardTools.Controls.Add(this.btnBinanceNews);
            this.cardTools.Controls.Add(this.btnRunNow);
            this.cardTools.Controls.Add(this.btnSummary);
            this.cardTools.Controls.Add(this.btnExportSignals);
            this.cardTools.Controls.Add(this.btnRebuild);
            this.cardTools.Controls.Add(this.btnBridaVio);
            this.cardTools.Controls.Add(this.btnBinance);
            this.cardTools.Controls.Add(this.btnRepairHistory);
            this.cardTools.Controls.Add(this.btnSignalMaintenance);
            this.cardTools.Controls.Add(this.lblToolsCaption);
            this.cardTools.Dock = DockStyle.Top;
            this.cardTools.Legend = null;
            this.cardTools.Location = new Point(0, 556);
            this.cardTools.Margin = new Padding(0);
            this.cardTools.Name = "cardTools";
            this.cardTools.Padding = new Padding(16, 44, 16, 12);
            this.cardTools.Size = new Size(1123, 288);
            this.cardTools.Subtitle = null;
            this.cardTools.TabIndex = 2;
            this.cardTools.Title = "Engine tools";
            // 
            // btnBinanceNews
            // 
            this.btnBinanceNews.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.btnBinanceNews.Cursor = Cursors.Hand;
            this.btnBinanceNews.Location = new Point(16, 122);
            this.btnBinanceNews.Name = "btnBinanceNews";
            this.btnBinanceNews.Size = new Size(911, 32);
            this.btnBinanceNews.TabIndex = 5;
            this.btnBinanceNews.Text = "Binance News";
            // 
            // btnRunNow
            // 
            this.btnRunNow.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.btnRunNow.Cursor = Cursors.Hand;
            this.btnRunNow.Location = new Point(16, 44);
            this.btnRunNow.Name = "btnRunNow";
            this.btnRunNow.Size = new Size(911, 32);
            this.btnRunNow.TabIndex = 0;
            this.btnRunNow.Text = "Run analysis now";
            // 
            // btnSummary
            // 
            this.btnSummary.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnSummary.Cursor = Cursors.Hand;
            this.btnSummary.Location = new Point(935, 44);
            this.btnSummary.Name = "btnSummary";
            this.btnSummary.Size = new Size(172, 32);
            this.btnSummary.TabIndex = 1;
            this.btnSummary.Text = "Generate summary";
            // 
            // btnExportSignals
            // 
            this.btnExportSignals.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.btnExportSignals.Cursor = Cursors.Hand;
            this.btnExportSignals.Location = new Point(16, 84);
            this.btnExportSignals.Name = "btnExportSignals";
            this.btnExportSignals.Size = new Size(911, 32);
            this.btnExportSignals.TabIndex = 2;
            this.btnExportSignals.Text = "Export signals";
            // 
            // btnRebuild
            // 
            this.btnRebuild.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnRebuild.Cursor = Cursors.Hand;
            this.btnRebuild.Location = new Point(935, 84);
            this.btnRebuild.Name = "btnRebuild";
            this.btnRebuild.Size = new Size(172, 32);
            this.btnRebuild.TabIndex = 3;
            this.btnRebuild.Text = "Rebuild signals";
            // 
            // btnBridaVio
            // 
            this.btnBridaVio.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnBridaVio.Cursor = Cursors.Hand;
            this.btnBridaVio.Location = new Point(935, 122);
            this.btnBridaVio.Name = "btnBridaVio";
            this.btnBridaVio.Size = new Size(172, 32);
            this.btnBridaVio.TabIndex = 6;
            this.btnBridaVio.Text = "BridaVio Website";
            // 
            // btnBinance
            // 
            this.btnBinance.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.btnBinance.Cursor = Cursors.Hand;
            this.btnBinance.Location = new Point(16, 160);
            this.btnBinance.Name = "btnBinance";
            this.btnBinance.Size = new Size(1091, 32);
            this.btnBinance.TabIndex = 4;
            this.btnBinance.Text = "Binance dashboard";
            // 
            // btnRepairHistory
            // 
            this.btnRepairHistory.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.btnRepairHistory.Cursor = Cursors.Hand;
            this.btnRepairHistory.Location = new Point(16, 198);
            this.btnRepairHistory.Name = "btnRepairHistory";
            this.btnRepairHistory.Size = new Size(1091, 32);
            this.btnRepairHistory.TabIndex = 7;
            this.btnRepairHistory.Text = "Repair Futures History";
            // 
            // btnSignalMaintenance
            // 
            this.btnSignalMaintenance.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.btnSignalMaintenance.Cursor = Cursors.Hand;
            this.btnSignalMaintenance.Location = new Point(16, 236);
            this.btnSignalMaintenance.Name = "btnSignalMaintenance";
            this.btnSignalMaintenance.Size = new Size(1091, 32);
            this.btnSignalMaintenance.TabIndex = 8;
            this.btnSignalMaintenance.Text = "Signal History Maintenance";
            // 
            // lblToolsCaption
            // 
            this.lblToolsCaption.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblToolsCaption.Location = new Point(99, 13);
            this.lblToolsCaption.Name = "lblToolsCaption";
            this.lblToolsCaption.Size = new Size(1021, 23);
            this.lblToolsCaption.TabIndex = 0;
            this.lblToolsCaption.Tag = "caption";
            this.lblToolsCaption.Text = "Tools run against the local engine and its files. They never place orders.";
            // 
            // cardLive
            // 
            this.cardLive.Badge = null;
            this.cardLive.Caption = null;
            this.cardLive.Controls.Add(this.lblBtcKey);
            this.cardLive.Controls.Add(this.lblBtc);
            this.cardLive.Controls.Add(this.lblAvailKey);
            this.cardLive.Controls.Add(this.lblAvail);
            this.cardLive.Controls.Add(this.lblUsedKey);
            this.cardLive.Controls.Add(this.lblUsed);
            this.cardLive.Controls.Add(this.lblMaxKey);
            this.cardLive.Controls.Add(this.lblMax);
            this.cardLive.Controls.Add(this.lblNextKey);
            this.cardLive.Controls.Add(this.lblNext);
            this.cardLive.Dock = DockStyle.Top;
            this.cardLive.Legend = null;
            this.cardLive.Location = new Point(0, 380);
            this.cardLive.Margin = new Padding(0);
            this.cardLive.Name = "cardLive";
            this.cardLive.Padding = new Padding(16, 44, 16, 12);
            this.cardLive.Size = new Size(1123, 176);
            this.cardLive.Subtitle = null;
            this.cardLive.TabIndex = 1;
            this.cardLive.Title = "Live readouts";
            // 
            // lblBtcKey
            // 
            this.lblBtcKey.AutoSize = true;
            this.lblBtcKey.Location = new Point(16, 44);
            this.lblBtcKey.Name = "lblBtcKey";
            this.lblBtcKey.Size = new Size(78, 20);
            this.lblBtcKey.TabIndex = 0;
            this.lblBtcKey.Tag = "secondary";
            this.lblBtcKey.Text = "BTC price";
            // 
            // lblBtc
            // 
            this.lblBtc.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblBtc.Location = new Point(947, 44);
            this.lblBtc.Name = "lblBtc";
            this.lblBtc.Size = new Size(160, 16);
            this.lblBtc.TabIndex = 0;
            this.lblBtc.Tag = "mono-value";
            this.lblBtc.Text = "108,742.50";
            this.lblBtc.TextAlign = ContentAlignment.MiddleRight;
            // 
            // lblAvailKey
            // 
            this.lblAvailKey.AutoSize = true;
            this.lblAvailKey.Location = new Point(16, 68);
            this.lblAvailKey.Name = "lblAvailKey";
            this.lblAvailKey.Size = new Size(118, 20);
            this.lblAvailKey.TabIndex = 0;
            this.lblAvailKey.Tag = "secondary";
            this.lblAvailKey.Text = "USDT available";
            // 
            // lblAvail
            // 
            this.lblAvail.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblAvail.Location = new Point(947, 68);
            this.lblAvail.Name = "lblAvail";
            this.lblAvail.Size = new Size(160, 16);
            this.lblAvail.TabIndex = 0;
            this.lblAvail.Tag = "mono-value";
            this.lblAvail.Text = "600.60";
            this.lblAvail.TextAlign = ContentAlignment.MiddleRight;
            // 
            // lblUsedKey
            // 
            this.lblUsedKey.AutoSize = true;
            this.lblUsedKey.Location = new Point(16, 92);
            this.lblUsedKey.Name = "lblUsedKey";
            this.lblUsedKey.Size = new Size(79, 20);
            this.lblUsedKey.TabIndex = 0;
            this.lblUsedKey.Tag = "secondary";
            this.lblUsedKey.Text = "BTC used";
            // 
            // lblUsed
            // 
            this.lblUsed.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblUsed.Location = new Point(947, 92);
            this.lblUsed.Name = "lblUsed";
            this.lblUsed.Size = new Size(160, 16);
            this.lblUsed.TabIndex = 0;
            this.lblUsed.Tag = "mono-value";
            this.lblUsed.Text = "0.052";
            this.lblUsed.TextAlign = ContentAlignment.MiddleRight;
            // 
            // lblMaxKey
            // 
            this.lblMaxKey.AutoSize = true;
            this.lblMaxKey.Location = new Point(16, 116);
            this.lblMaxKey.Name = "lblMaxKey";
            this.lblMaxKey.Size = new Size(97, 20);
            this.lblMaxKey.TabIndex = 0;
            this.lblMaxKey.Tag = "secondary";
            this.lblMaxKey.Text = "Max position";
            // 
            // lblMax
            // 
            this.lblMax.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblMax.Location = new Point(947, 116);
            this.lblMax.Name = "lblMax";
            this.lblMax.Size = new Size(160, 16);
            this.lblMax.TabIndex = 0;
            this.lblMax.Tag = "mono-value";
            this.lblMax.Text = "5,611.32";
            this.lblMax.TextAlign = ContentAlignment.MiddleRight;
            // 
            // lblNextKey
            // 
            this.lblNextKey.AutoSize = true;
            this.lblNextKey.Location = new Point(16, 140);
            this.lblNextKey.Name = "lblNextKey";
            this.lblNextKey.Size = new Size(80, 20);
            this.lblNextKey.TabIndex = 0;
            this.lblNextKey.Tag = "secondary";
            this.lblNextKey.Text = "Next cycle";
            // 
            // lblNext
            // 
            this.lblNext.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblNext.Location = new Point(947, 140);
            this.lblNext.Name = "lblNext";
            this.lblNext.Size = new Size(160, 16);
            this.lblNext.TabIndex = 0;
            this.lblNext.Tag = "mono-value";
            this.lblNext.Text = "12:41:40";
            this.lblNext.TextAlign = ContentAlignment.MiddleRight;
            // 
            // runtimeCard
            // 
            this.runtimeCard.Dock = DockStyle.Top;
            this.runtimeCard.Location = new Point(0, 0);
            this.runtimeCard.Margin = new Padding(0);
            this.runtimeCard.Name = "runtimeCard";
            this.runtimeCard.Padding = new Padding(16);
            this.runtimeCard.RunEnabled = true;
            this.runtimeCard.Size = new Size(1123, 380);
            this.runtimeCard.TabIndex = 0;
            this.runtimeCard.Tag = "surface";
            // 
            // FuturesControlScreen
            // 
            this.Controls.Add(this.scroll);
            this.Controls.Add(this.panelHeader);
            this.Name = "FuturesControlScreen";
            this.Size = new Size(3376, 1200);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            this.flowActions.ResumeLayout(false);
            this.scroll.ResumeLayout(false);
            this.tableMain.ResumeLayout(false);
            this.panelLeft.ResumeLayout(false);
            this.cardExecution.ResumeLayout(false);
            this.rowReport.ResumeLayout(false);
            this.rowAlerts.ResumeLayout(false);
            this.rowExpiration.ResumeLayout(false);
            this.rowInterval.ResumeLayout(false);
            this.cardCapital.ResumeLayout(false);
            this.rowInitialBalance.ResumeLayout(false);
            this.rowAdaptive.ResumeLayout(false);
            this.rowMicroFlip.ResumeLayout(false);
            this.rowUseTp2.ResumeLayout(false);
            this.rowUtilization.ResumeLayout(false);
            this.rowLeverage.ResumeLayout(false);
            this.cardStrategy.ResumeLayout(false);
            this.rowMinMl.ResumeLayout(false);
            this.rowUseMl.ResumeLayout(false);
            this.rowConfidence.ResumeLayout(false);
            this.rowTimeframe.ResumeLayout(false);
            this.rowModel.ResumeLayout(false);
            this.panelRight.ResumeLayout(false);
            this.cardTools.ResumeLayout(false);
            this.cardLive.ResumeLayout(false);
            this.cardLive.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
