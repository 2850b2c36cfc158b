/*
 * Loads the USDT futures balance from the Binance service and the performance account from the
 * performance service, then shows one of two states. If there is no account, it shows a proposal
 * in which the initial balance and the opening high-water mark both equal the current wallet
 * balance. If there is an account, the setup card is locked to the account's stored values. The
 * fee is never typed by the user: it comes from the message channel's package pricing, and the
 * numeric field only mirrors it. A non-null `_account` switches the screen into locked mode, and
 * most update paths return early once it is set. `Initialize` must run before `OnShown`, because
 * loading and activation use the services resolved there.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Core.Models.MessageChannel;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>
    /// Performance Accounting screen.
    /// Shows Binance USDT futures balances, the configured performance fee and
    /// activates high-water mark performance accounting for the account.
    /// </summary>
    public class PerformanceAccountingScreen : ScreenBase
    {
        /// <summary>
        /// Resolved in `Initialize`. Each is null-checked before use, so a missing service leaves
        /// the screen showing an error rather than failing.
        /// </summary>
        private IRenlevexPerformanceManagementService _performance;
        private IBinanceTradingService _binance;
        private IApplicationLogService _log;
        private IAppEvents _events;
        private IRenlevexMessageChannelService _messageChannel;
        /// <summary>
        /// Fee taken from package pricing. It is set only by `ApplyConfiguredPerformanceFee`, and
        /// only for values from 0 to 100.
        /// </summary>
        private decimal _configuredPerformanceFee;
        /// <summary>
        /// Separates "no pricing received yet" from a real 0% fee. `Recalc` and `ActivateAsync`
        /// both refuse to activate while this is false.
        /// </summary>
        private bool _hasConfiguredPerformanceFee;
        /// <summary>
        /// Null means not activated. Once set, `Recalc`, `LoadConfiguredPerformanceFee` and
        /// `ApplyConfiguredPerformanceFee` do nothing, so the locked values cannot be overwritten.
        /// </summary>
        private RenlevexPerformanceAccount _account;
        /// <summary>
        /// Values from the last successful USDT balance read. `_walletBalance` stays 0 until a load
        /// succeeds, which keeps `Recalc` from enabling activation.
        /// </summary>
        private decimal _walletBalance;
        private decimal _available;
        private decimal _unrealizedPnl;
        private decimal _equity;
        /// <summary>
        /// Reentrancy guards: `LoadAsync` and `ActivateAsync` return at once if their own flag is
        /// already set.
        /// </summary>
        private bool _loading;
        private bool _activating;

        /// <summary>
        /// Owned container, disposed in `Dispose` when disposing is true.
        /// </summary>
        private IContainer components;
        private Panel pnlHeader;
        private Label lblTitle;
        private Label lblSubtitle;
        private ScrollPanel scroll;
        private TableLayoutPanel tableMain;
        private SectionCard cardBinance;
        private Label lblBinanceTitle;
        private Label lblWalletCaption;
        private Label lblAvailableCaption;
        private Label lblUnrealizedCaption;
        private Label lblEquityCaption;
        private Label pvWallet;
        private Label pvAvailable;
        private Label pvUnrealized;
        private Label pvEquity;
        private ThemedButton btnRefresh;
        private SectionCard cardSetup;
        private Label lblSetupTitle;
        private StatusBadge lblStatus;
        private Label lblCustomerName;
        private TextField txtCustomerName;
        private Label lblPerformanceFee;
        private NumericField numPerformanceFee;
        private Label lblProposedBalanceCaption;
        private Label lblProposedHwmCaption;
        private Label lblProposedFeeCaption;
        private Label lblFeeExampleCaption;
        private Label pvProposedBalance;
        private Label pvProposedHwm;
        private Label pvProposedFee;
        private Label pvFeeExample;
        private Label lblActivationHelp;
        private Label lblError;
        private ThemedButton btnActivate;
        private SectionCard cardAccount;
        private Label lblAccountTitle;
        private Label lblAccountIdCaption;
        private Label lblStartDateCaption;
        private Label lblInitialBalanceCaption;
        private Label lblOpeningHwmCaption;
        private Label lblConfiguredFeeCaption;
        private Label lblReportingCaption;
        private Label pvAccountId;
        private Label pvStartDate;
        private Label pvInitialBalance;
        private Label pvOpeningHwm;
        private Label pvConfiguredFee;
        private Label pvReporting;
        /// <summary>
        /// Shows the outcome of the last activation attempt, success or failure text.
        /// </summary>
        private Label pvResult;

        public override string Title { get { return "Performance Accounting"; } }

        public PerformanceAccountingScreen()
        {
            // The fee field is fixed to whole percentages from 0 to 100 and stays disabled because
            // it only displays the configured fee. Both input events rerun `Recalc` so the
            // proposal and button state follow any change.
            InitializeComponent();
            numPerformanceFee.Minimum = 0;
            numPerformanceFee.Maximum = 100;
            numPerformanceFee.Step = 1;
            numPerformanceFee.Value = 0;
            numPerformanceFee.Suffix = "%";
            numPerformanceFee.Enabled = false;
            numPerformanceFee.ValueChanged += delegate { Recalc(); };
            txtCustomerName.TextChanged += delegate { Recalc(); };
            // The async handlers need no try here, since `LoadAsync` and `ActivateAsync` catch
            // their own exceptions.
            btnRefresh.Click += async (s, e) => await LoadAsync();
            btnActivate.Click += async (s, e) => await ActivateAsync();
            ApplyScreenTheme();
        }

        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _performance = Get<IRenlevexPerformanceManagementService>();
            _binance = Get<IBinanceTradingService>();
            _log = Get<IApplicationLogService>();
            _events = Get<IAppEvents>();
            _messageChannel = Get<IRenlevexMessageChannelService>();
            // Pricing updates after the screen opens are applied live through
            // `MessageChannel_PackagePricingChanged`.
            if (_messageChannel != null) _messageChannel.PackagePricingChanged += MessageChannel_PackagePricingChanged;
            // `ThemeChanged` may be raised off the UI thread, so it is marshalled with
            // `BeginInvoke`. That needs a created, undisposed handle, hence the guard.
            if (_events != null) _events.ThemeChanged += delegate
            {
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke(new Action(ApplyScreenTheme));
            };
        }

        /* ----------------------------------------------------------
         * Performance fee from MessageChannel package pricing
         * ---------------------------------------------------------- */
        private void LoadConfiguredPerformanceFee()
        {
            // Once an account exists, its stored fee takes priority over package pricing.
            if (_account != null) return;
            if (_messageChannel == null) return;
            var pricing = _messageChannel.CurrentPackagePricing;
            if (pricing == null) return;
            ApplyConfiguredPerformanceFee(pricing.PerformancePercentage);
        }

        private void ApplyConfiguredPerformanceFee(decimal performanceFee)
        {
            if (_account != null) return;
            // Out-of-range values are logged and ignored, leaving any earlier configured fee in
            // place.
            if (performanceFee < 0 || performanceFee > 100)
            {
                if (_log != null) _log.Emit(LogChannel.Warning, "[PerformanceAccounting] Invalid configured performance fee: " + performanceFee.ToString("0.##") + "%.");
                return;
            }

            _configuredPerformanceFee = performanceFee;
            _hasConfiguredPerformanceFee = true;

            // The field holds whole numbers, so the fee is rounded for display only. For example,
            // 17.5 shows as 18 in the field and "17.5%" in the label, while
            // `_configuredPerformanceFee` keeps 17.5, which is what activation sends.
            decimal clamped = Math.Max(numPerformanceFee.Minimum, Math.Min(numPerformanceFee.Maximum, performanceFee));
            numPerformanceFee.Value = (int)Math.Round(clamped, MidpointRounding.AwayFromZero);
            numPerformanceFee.Enabled = false;
            pvConfiguredFee.Text = performanceFee.ToString("0.##") + "%";
            Recalc();
        }

        /// <summary>
        /// `async void` event handler that may be raised on any thread. On the wrong thread it
        /// re-posts itself to the UI thread and returns. All exceptions are caught because an
        /// escaping one from an `async void` would not reach any caller.
        /// </summary>
        private async void MessageChannel_PackagePricingChanged(RenlevexPackagePricingPayload payload)
        {
            if (payload == null) return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => MessageChannel_PackagePricingChanged(payload)));
                return;
            }

            try
            {
                // With an account already active the new pricing is not applied. The account is
                // re-read instead, since its fee is locked and only the account can change what is
                // shown.
                if (_account != null)
                {
                    _account = await _performance.GetPerformanceAccountAsync();
                    if (_account != null) ShowActivated();
                    return;
                }

                ApplyConfiguredPerformanceFee(payload.PerformancePercentage);
            }
            catch (Exception ex)
            {
                if (_log != null) _log.Emit(LogChannel.Error, "[PerformanceAccounting] Failed refreshing performance fee: " + ex.Message);
            }
        }

        /// <summary>
        /// `LoadAsync` is started without awaiting. It reports failures itself through `lblError`
        /// and the log.
        /// </summary>
        public override void OnShown() { base.OnShown(); ApplyScreenTheme(); LoadAsync(); }

        /// <summary>
        /// Recolors every label from the current theme. `pvReporting` and `pvUnrealized` depend on
        /// state, so this is also called after loads and activation, not only on theme changes.
        /// </summary>
        private void ApplyScreenTheme()
        {
            var theme = Theme.Current;
            BackColor = theme.BgApp;
            pnlHeader.BackColor = theme.BgApp;
            lblTitle.ForeColor = theme.TextPrimary;
            lblSubtitle.ForeColor = theme.TextSecondary;

            SetCaptionColor(theme.TextSecondary,
                lblWalletCaption, lblAvailableCaption, lblUnrealizedCaption, lblEquityCaption,
                lblCustomerName, lblPerformanceFee,
                lblProposedBalanceCaption, lblProposedHwmCaption, lblProposedFeeCaption, lblFeeExampleCaption,
                lblAccountIdCaption, lblStartDateCaption, lblInitialBalanceCaption,
                lblOpeningHwmCaption, lblConfiguredFeeCaption, lblReportingCaption);

            SetValueColor(theme.TextPrimary,
                pvWallet, pvAvailable, pvEquity,
                pvProposedBalance, pvProposedHwm, pvProposedFee, pvFeeExample,
                pvAccountId, pvStartDate, pvInitialBalance, pvOpeningHwm, pvConfiguredFee);

            lblActivationHelp.ForeColor = theme.TextSecondary;
            lblError.ForeColor = theme.Negative;
            pvReporting.ForeColor = (_account != null && _account.PerformanceReportingEnabled) ? theme.Positive : theme.AccentText;
            pvUnrealized.ForeColor = _unrealizedPnl >= 0 ? theme.Positive : theme.Negative;
            Invalidate(true);
        }

        /// <summary>
        /// `SetCaptionColor` and `SetValueColor` do the same work. They are kept apart only so
        /// captions and values can be colored from different theme entries.
        /// </summary>
        private static void SetCaptionColor(Color color, params Label[] labels)
        {
            if (labels == null) return;
            foreach (var label in labels) if (label != null) label.ForeColor = color;
        }

        private static void SetValueColor(Color color, params Label[] labels)
        {
            if (labels == null) return;
            foreach (var label in labels) if (label != null) label.ForeColor = color;
        }

        /// <summary>
        /// Binance is read first. If it throws, the account fetch is skipped and `_account` keeps
        /// its previous value. The configured fee and the not-activated view are applied only when
        /// no account was found, and `Recalc` then refreshes the proposal and the activate button.
        /// </summary>
        private async Task LoadAsync()
        {
            if (_loading) return;
            _loading = true;
            btnRefresh.Enabled = false;

            try
            {
                lblError.Text = string.Empty;
                await LoadBinanceAsync();
                await LoadPerformanceAccountAsync();
                if (_account == null)
                {
                    LoadConfiguredPerformanceFee();
                    ShowNotActivated();
                }
                Recalc();
                ApplyScreenTheme();
            }
            catch (Exception ex)
            {
                // Set after any clearing done by `Recalc`, so the load error stays visible.
                lblError.Text = ex.Message;
                lblError.ForeColor = Theme.Current.Negative;
                if (_log != null) _log.Emit(LogChannel.Warning, "Performance accounting load: " + ex.Message);
            }
            finally
            {
                // Runs on success and failure, so Refresh is always re-enabled and the guard
                // released.
                _loading = false;
                btnRefresh.Enabled = true;
            }
        }

        private async Task LoadBinanceAsync()
        {
            if (_binance == null) throw new InvalidOperationException("Binance service is not available.");
            var balances = await _binance.GetBalancesAsync();
            // Takes the first non-null entry whose asset is USDT, compared case-insensitively. A
            // null list or a missing USDT entry throws, so `LoadAsync` shows the message instead
            // of a zero balance.
            var usdt = balances == null ? null : balances.FirstOrDefault(x => x != null && string.Equals(x.Asset, "USDT", StringComparison.OrdinalIgnoreCase));
            if (usdt == null) throw new InvalidOperationException("USDT futures balance was not returned by Binance.");

            _walletBalance = usdt.WalletBalance;
            _available = usdt.Available;
            _unrealizedPnl = usdt.UnrealizedPnl;
            // Equity is shown from the entry's `UsdValue`, not computed from the wallet balance
            // and the PnL.
            _equity = usdt.UsdValue;

            pvWallet.Text = Theme.Money(_walletBalance, false, 2) + " USDT";
            pvAvailable.Text = Theme.Money(_available, false, 2) + " USDT";
            // A plus sign is added only for zero or positive PnL. The color follows the same rule.
            pvUnrealized.Text = (_unrealizedPnl >= 0 ? "+" : "") + Theme.Money(_unrealizedPnl, false, 2) + " USDT";
            pvUnrealized.ForeColor = _unrealizedPnl >= 0 ? Theme.Current.Positive : Theme.Current.Negative;
            pvEquity.Text = Theme.Money(_equity, false, 2) + " USDT";
        }

        private async Task LoadPerformanceAccountAsync()
        {
            // Cleared before the fetch, so if the call throws the screen is left in the
            // not-activated state.
            _account = null;
            if (_performance == null) { ShowNotActivated(); return; }
            _account = await _performance.GetPerformanceAccountAsync();
            if (_account == null) { ShowNotActivated(); return; }
            ShowActivated();
        }

        /// <summary>
        /// Unlocks the customer name, while the fee field stays disabled. The activate button is
        /// enabled unless an activation is running; `Recalc`, which runs afterwards in `LoadAsync`,
        /// may still disable it.
        /// </summary>
        private void ShowNotActivated()
        {
            var theme = Theme.Current;
            lblStatus.Text = "Not activated";
            lblStatus.Tone = BadgeTone.Warning;
            pvAccountId.Text = "—";
            pvStartDate.Text = "—";
            pvInitialBalance.Text = "—";
            pvOpeningHwm.Text = "—";
            // Shows the package fee when one has been received, otherwise a dash.
            pvConfiguredFee.Text = _hasConfiguredPerformanceFee ? _configuredPerformanceFee.ToString("0.##") + "%" : "—";
            pvReporting.Text = "Inactive";
            pvReporting.ForeColor = theme.AccentText;
            txtCustomerName.Enabled = true;
            numPerformanceFee.Enabled = false;
            btnActivate.Enabled = !_activating;
            btnActivate.Text = "Activate Performance Accounting";
            lblActivationHelp.Text = "Activation captures the current Binance futures wallet balance as the initial balance and opening high-water mark.";
        }

        /// <summary>
        /// Fills the account card from `_account`, which must be non-null, and locks the name, fee
        /// and activate button. The fee field mirrors the account fee rounded and clamped; for
        /// example, 12.5 becomes 13.
        /// </summary>
        private void ShowActivated()
        {
            var theme = Theme.Current;
            lblStatus.Text = "Active";
            lblStatus.Tone = BadgeTone.Success;
            pvAccountId.Text = _account.AccountId.ToString();
            pvStartDate.Text = _account.PerformanceStartDateUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm");
            pvInitialBalance.Text = Theme.Money(_account.InitialBalance, false, 2) + " USDT";
            pvOpeningHwm.Text = Theme.Money(_account.InitialHighWaterMark, false, 2) + " USDT";
            pvConfiguredFee.Text = _account.PerformanceFeePercent.ToString("0.##") + "%";
            pvReporting.Text = _account.PerformanceReportingEnabled ? "Enabled" : "Disabled";
            pvReporting.ForeColor = _account.PerformanceReportingEnabled ? theme.Positive : theme.AccentText;
            txtCustomerName.Text = _account.CustomerName ?? string.Empty;
            int feePercent = (int)Math.Round(_account.PerformanceFeePercent, MidpointRounding.AwayFromZero);
            feePercent = Math.Max(numPerformanceFee.Minimum, Math.Min(numPerformanceFee.Maximum, feePercent));
            numPerformanceFee.Value = feePercent;
            txtCustomerName.Enabled = false;
            numPerformanceFee.Enabled = false;
            btnActivate.Enabled = false;
            btnActivate.Text = "✓ Performance Accounting Active";
            lblActivationHelp.Text = "Performance accounting is active. The initial balance, start date and opening high-water mark are locked.";
            lblError.Text = string.Empty;
        }

        /// <summary>
        /// Builds the proposal shown before activation. The fee example is `1000 × fee / 100`; for
        /// example, a 20% fee gives 200 USDT. The checks run in order, and the first one that fails
        /// sets the error and disables the button. Because this clears `lblError` first, callers
        /// that need to keep an earlier error must restore it afterwards.
        /// </summary>
        private void Recalc()
        {
            if (_account != null) return;
            decimal fee = _hasConfiguredPerformanceFee ? _configuredPerformanceFee : 0m;
            decimal feeOn1000 = 1000m * fee / 100m;
            pvProposedBalance.Text = Theme.Money(_walletBalance, false, 2) + " USDT";
            pvProposedHwm.Text = Theme.Money(_walletBalance, false, 2) + " USDT";
            pvProposedFee.Text = fee.ToString("0.##") + "%";
            pvFeeExample.Text = Theme.Money(feeOn1000, false, 2) + " USDT";
            lblError.Text = string.Empty;
            if (_binance == null) { lblError.Text = "Binance service is not available."; lblError.ForeColor = Theme.Current.Negative; btnActivate.Enabled = false; return; }
            if (!_hasConfiguredPerformanceFee) { lblError.Text = "Performance fee configuration is not available."; lblError.ForeColor = Theme.Current.Negative; btnActivate.Enabled = false; return; }
            // A zero or negative balance blocks activation, which also covers the case where no
            // balance has loaded yet.
            if (_walletBalance <= 0) { lblError.Text = "Binance futures wallet balance must be greater than zero."; lblError.ForeColor = Theme.Current.Negative; btnActivate.Enabled = false; return; }
            btnActivate.Enabled = !_activating;
        }

        private async Task ActivateAsync()
        {
            // Checks the guards, the account and the fee before the confirmation dialog, so the
            // user is never asked to confirm something that cannot run.
            if (_activating) return;
            if (_account != null) return;
            if (_performance == null) { MessageBox.Show(FindForm(), "Performance accounting service is not available.", "Performance Accounting", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!_hasConfiguredPerformanceFee) { MessageBox.Show(FindForm(), "The RENLEVEX performance fee has not been configured.", "Performance Accounting", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // The fee and the name are captured before the dialog, so the values confirmed are the
            // values sent. A blank name becomes null and any other name is trimmed.
            decimal fee = _configuredPerformanceFee;
            string customerName = string.IsNullOrWhiteSpace(txtCustomerName.Text) ? null : txtCustomerName.Text.Trim();

            // The wallet balance is passed only to the dialog. The service call itself receives
            // just the fee and the customer name.
            using (var dialog = new Dialogs.ConfirmPerformanceAccountingDialog(customerName, _walletBalance, fee))
            { if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return; }

            _activating = true;
            // Refresh is disabled as well, so a reload cannot replace `_account` or the balances
            // while activation is awaited.
            btnActivate.Enabled = false;
            btnRefresh.Enabled = false;
            lblError.Text = string.Empty;
            pvResult.Text = string.Empty;

            try
            {
                var account = await _performance.ActivatePerformanceAccountingAsync(fee, customerName);
                // A null result is treated as a failure and goes through the same catch path as a
                // thrown error.
                if (account == null) throw new InvalidOperationException("Performance account activation did not return an account.");
                _account = account;
                ShowActivated();
                pvResult.Text = "✓ Performance accounting activated.\r\nInitial HWM: " + Theme.Money(account.InitialHighWaterMark, false, 2) + " USDT";
                pvResult.ForeColor = Theme.Current.Positive;
                if (_log != null) _log.Emit(LogChannel.Binance, "Performance accounting activated. AccountId=" + account.AccountId + ", Balance=" + account.InitialBalance.ToString("0.00") + ", HWM=" + account.InitialHighWaterMark.ToString("0.00") + ", Fee=" + account.PerformanceFeePercent.ToString("0.##") + "%.");
            }
            catch (Exception ex)
            {
                pvResult.Text = "✗ " + ex.Message;
                pvResult.ForeColor = Theme.Current.Negative;
                lblError.Text = ex.Message;
                lblError.ForeColor = Theme.Current.Negative;
                if (_log != null) _log.Emit(LogChannel.Error, "Performance accounting activation failed: " + ex.Message);
            }
            finally
            {
                _activating = false;
                btnRefresh.Enabled = true;
                // If activation failed, `Recalc` re-evaluates whether the button may be
                // re-enabled. It clears `lblError`, so the activation error is saved first and put
                // back unless `Recalc` set its own message.
                if (_account == null) { string error = lblError.Text; Recalc(); if (string.IsNullOrEmpty(lblError.Text)) lblError.Text = error; }
                ApplyScreenTheme();
            }
        }

        /* ----------------------------------------------------------
         * Dispose
         * ---------------------------------------------------------- */
        protected override void Dispose(bool disposing)
        {
            // Disposes the owned `components` container only on an explicit dispose, then lets the
            // base class release the controls.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /* ----------------------------------------------------------
         * Designer-style layout
         * ---------------------------------------------------------- */
        private void InitializeComponent()
        {
            this.pnlHeader = new System.Windows.Forms.Panel();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.scroll = new BridaVio.Futures.UI.Controls.ScrollPanel();
            this.tableMain = new System.Windows.Forms.TableLayoutPanel();
            this.cardSetup = new BridaVio.Futures.UI.Controls.SectionCard();
            this.lblStatus = new BridaVio.Futures.UI.Controls.StatusBadge();
            this.lblCustomerName = new System.Windows.Forms.Label();
            this.txtCustomerName = new BridaVio.Futures.UI.Controls.TextField();
            this.lblPerformanceFee = new System.Windows.Forms.Label();
            this.numPerformanceFee = new BridaVio.Futures.UI.Controls.NumericField();
            this.lblProposedBalanceCaption = new System.Windows.Forms.Label();
            this.pvProposedBalance = new System.Windows.Forms.Label();
            this.lblProposedHwmCaption = new System.Windows.Forms.Label();
            this.pvProposedHwm = new System.Windows.Forms.Label();
            this.lblProposedFeeCaption = new System.Windows.Forms.Label();
            this.pvProposedFee = new System.Windows.Forms.Label();
            this.lblFeeExampleCaption = new System.Windows.Forms.Label();
            this.pvFeeExample = new System.Windows.Forms.Label();
            this.lblActivationHelp = new System.Windows.Forms.Label();
            this.lblError = new System.Windows.Forms.Label();
            this.btnActivate = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.cardBinance = new BridaVio.Futures.UI.Controls.SectionCard();
            this.lblWalletCaption = new System.Windows.Forms.Label();
            this.pvWallet = new System.Windows.Forms.Label();
            this.lblAvailableCaption = new System.Windows.Forms.Label();
            this.pvAvailable = new System.Windows.Forms.Label();
            this.lblUnrealizedCaption = new System.Windows.Forms.Label();
            this.pvUnrealized = new System.Windows.Forms.Label();
            this.lblEquityCaption = new System.Windows.Forms.Label();
            this.pvEquity = new System.Windows.Forms.Label();
            this.btnRefresh = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.cardAccount = new BridaVio.Futures.UI.Controls.SectionCard();
            this.lblAccountIdCaption = new System.Windows.Forms.Label();
            this.pvAccountId = new System.Windows.Forms.Label();
            this.lblStartDateCaption = new System.Windows.Forms.Label();
            this.pvStartDate = new System.Windows.Forms.Label();
            this.lblInitialBalanceCaption = new System.Windows.Forms.Label();
            this.pvInitialBalance = new System.Windows.Forms.Label();
            this.lblOpeningHwmCaption = new System.Windows.Forms.Label();
            this.pvOpeningHwm = new System.Windows.Forms.Label();
            this.lblConfiguredFeeCaption = new System.Windows.Forms.Label();
            this.pvConfiguredFee = new System.Windows.Forms.Label();
            this.lblReportingCaption = new System.Windows.Forms.Label();
            this.pvReporting = new System.Windows.Forms.Label();
            this.pvResult = new System.Windows.Forms.Label();
            this.lblBinanceTitle = new System.Windows.Forms.Label();
            this.lblAccountTitle = new System.Windows.Forms.Label();
            this.lblSetupTitle = new System.Windows.Forms.Label();
            this.pnlHeader.SuspendLayout();
            this.scroll.SuspendLayout();
            this.tableMain.SuspendLayout();
            this.cardSetup.SuspendLayout();
            this.cardBinance.SuspendLayout();
            this.cardAccount.SuspendLayout();
            this.SuspendLayout();
            // pnlHeader
            this.pnlHeader.Controls.Add(this.lblSubtitle);
            this.pnlHeader.Controls.Add(this.lblTitle);
            this.pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new System.Drawing.Size(1856, 64);
            this.pnlHeader.TabIndex = 0;
            // lblSubtitle
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new System.Drawing.Point(24, 42);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(400, 20);
            this.lblSubtitle.TabIndex = 1;
            this.lblSubtitle.Tag = "caption";
            this.lblSubtitle.Text = "Monthly performance fees · high-water mark accounting";
            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(184, 20);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Performance Accounting";
            // scroll
            this.scroll.Controls.Add(this.tableMain);
            this.scroll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.scroll.Location = new System.Drawing.Point(0, 64);
            this.scroll.Name = "scroll";
            this.scroll.Size = new System.Drawing.Size(1856, 776);
            this.scroll.TabIndex = 1;
            // tableMain
            this.tableMain.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.tableMain.ColumnCount = 2;
            this.tableMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableMain.Controls.Add(this.cardBinance, 0, 0);
            this.tableMain.Controls.Add(this.cardAccount, 1, 0);
            this.tableMain.Controls.Add(this.cardSetup, 0, 1);
            this.tableMain.Location = new System.Drawing.Point(16, 0);
            this.tableMain.Name = "tableMain";
            this.tableMain.RowCount = 2;
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 218F));
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 350F));
            this.tableMain.Size = new System.Drawing.Size(1830, 568);
            this.tableMain.TabIndex = 0;
            // cardSetup
            this.cardSetup.Badge = null;
            this.cardSetup.Caption = "Configure the customer account before performance tracking begins.";
            this.tableMain.SetColumnSpan(this.cardSetup, 2);
            this.cardSetup.Controls.Add(this.lblStatus);
            this.cardSetup.Controls.Add(this.lblCustomerName);
            this.cardSetup.Controls.Add(this.txtCustomerName);
            this.cardSetup.Controls.Add(this.lblPerformanceFee);
            this.cardSetup.Controls.Add(this.numPerformanceFee);
            this.cardSetup.Controls.Add(this.lblProposedBalanceCaption);
            this.cardSetup.Controls.Add(this.pvProposedBalance);
            this.cardSetup.Controls.Add(this.lblProposedHwmCaption);
            this.cardSetup.Controls.Add(this.pvProposedHwm);
            this.cardSetup.Controls.Add(this.lblProposedFeeCaption);
            this.cardSetup.Controls.Add(this.pvProposedFee);
            this.cardSetup.Controls.Add(this.lblFeeExampleCaption);
            this.cardSetup.Controls.Add(this.pvFeeExample);
            this.cardSetup.Controls.Add(this.lblActivationHelp);
            this.cardSetup.Controls.Add(this.lblError);
            this.cardSetup.Controls.Add(this.btnActivate);
            this.cardSetup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardSetup.Legend = null;
            this.cardSetup.Location = new System.Drawing.Point(8, 226);
            this.cardSetup.Margin = new System.Windows.Forms.Padding(8);
            this.cardSetup.Name = "cardSetup";
            this.cardSetup.Padding = new System.Windows.Forms.Padding(16, 44, 16, 16);
            this.cardSetup.Size = new System.Drawing.Size(1814, 334);
            this.cardSetup.Subtitle = null;
            this.cardSetup.TabIndex = 2;
            this.cardSetup.Title = "Performance Accounting Setup";
            // lblStatus
            this.lblStatus.Glyph = null;
            this.lblStatus.Location = new System.Drawing.Point(300, 15);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(100, 20);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "Not activated";
            this.lblStatus.Tone = BridaVio.Futures.UI.Controls.BadgeTone.Warning;
            // lblCustomerName
            this.lblCustomerName.AutoSize = true;
            this.lblCustomerName.Location = new System.Drawing.Point(16, 54);
            this.lblCustomerName.Name = "lblCustomerName";
            this.lblCustomerName.Size = new System.Drawing.Size(122, 20);
            this.lblCustomerName.TabIndex = 1;
            this.lblCustomerName.Tag = "secondary";
            this.lblCustomerName.Text = "Customer name";
            // txtCustomerName
            this.txtCustomerName.Location = new System.Drawing.Point(16, 76);
            this.txtCustomerName.Name = "txtCustomerName";
            this.txtCustomerName.Placeholder = "Customer or account name";
            this.txtCustomerName.Size = new System.Drawing.Size(440, 30);
            this.txtCustomerName.TabIndex = 1;
            // lblPerformanceFee
            this.lblPerformanceFee.AutoSize = true;
            this.lblPerformanceFee.Location = new System.Drawing.Point(488, 54);
            this.lblPerformanceFee.Name = "lblPerformanceFee";
            this.lblPerformanceFee.Size = new System.Drawing.Size(127, 20);
            this.lblPerformanceFee.TabIndex = 2;
            this.lblPerformanceFee.Tag = "secondary";
            this.lblPerformanceFee.Text = "Performance fee";
            // numPerformanceFee
            this.numPerformanceFee.Location = new System.Drawing.Point(488, 76);
            this.numPerformanceFee.Maximum = 100;
            this.numPerformanceFee.Name = "numPerformanceFee";
            this.numPerformanceFee.Size = new System.Drawing.Size(125, 30);
            this.numPerformanceFee.Suffix = "%";
            this.numPerformanceFee.TabIndex = 2;
            // lblProposedBalanceCaption
            this.lblProposedBalanceCaption.AutoSize = true;
            this.lblProposedBalanceCaption.Location = new System.Drawing.Point(16, 138);
            this.lblProposedBalanceCaption.Name = "lblProposedBalanceCaption";
            this.lblProposedBalanceCaption.Size = new System.Drawing.Size(106, 20);
            this.lblProposedBalanceCaption.TabIndex = 3;
            this.lblProposedBalanceCaption.Tag = "secondary";
            this.lblProposedBalanceCaption.Text = "Initial balance";
            // pvProposedBalance
            this.pvProposedBalance.AutoSize = true;
            this.pvProposedBalance.Location = new System.Drawing.Point(16, 162);
            this.pvProposedBalance.Name = "pvProposedBalance";
            this.pvProposedBalance.Size = new System.Drawing.Size(23, 20);
            this.pvProposedBalance.TabIndex = 4;
            this.pvProposedBalance.Tag = "semibold";
            this.pvProposedBalance.Text = "—";
            // lblProposedHwmCaption
            this.lblProposedHwmCaption.AutoSize = true;
            this.lblProposedHwmCaption.Location = new System.Drawing.Point(260, 138);
            this.lblProposedHwmCaption.Name = "lblProposedHwmCaption";
            this.lblProposedHwmCaption.Size = new System.Drawing.Size(113, 20);
            this.lblProposedHwmCaption.TabIndex = 5;
            this.lblProposedHwmCaption.Tag = "secondary";
            this.lblProposedHwmCaption.Text = "Opening HWM";
            // pvProposedHwm
            this.pvProposedHwm.AutoSize = true;
            this.pvProposedHwm.Location = new System.Drawing.Point(260, 162);
            this.pvProposedHwm.Name = "pvProposedHwm";
            this.pvProposedHwm.Size = new System.Drawing.Size(23, 20);
            this.pvProposedHwm.TabIndex = 6;
            this.pvProposedHwm.Tag = "semibold";
            this.pvProposedHwm.Text = "—";
            // lblProposedFeeCaption
            this.lblProposedFeeCaption.AutoSize = true;
            this.lblProposedFeeCaption.Location = new System.Drawing.Point(500, 138);
            this.lblProposedFeeCaption.Name = "lblProposedFeeCaption";
            this.lblProposedFeeCaption.Size = new System.Drawing.Size(127, 20);
            this.lblProposedFeeCaption.TabIndex = 7;
            this.lblProposedFeeCaption.Tag = "secondary";
            this.lblProposedFeeCaption.Text = "Performance fee";
            // pvProposedFee
            this.pvProposedFee.AutoSize = true;
            this.pvProposedFee.Location = new System.Drawing.Point(500, 162);
            this.pvProposedFee.Name = "pvProposedFee";
            this.pvProposedFee.Size = new System.Drawing.Size(23, 20);
            this.pvProposedFee.TabIndex = 8;
            this.pvProposedFee.Tag = "semibold";
            this.pvProposedFee.Text = "—";
            // lblFeeExampleCaption
            this.lblFeeExampleCaption.AutoSize = true;
            this.lblFeeExampleCaption.Location = new System.Drawing.Point(710, 138);
            this.lblFeeExampleCaption.Name = "lblFeeExampleCaption";
            this.lblFeeExampleCaption.Size = new System.Drawing.Size(203, 20);
            this.lblFeeExampleCaption.TabIndex = 9;
            this.lblFeeExampleCaption.Tag = "secondary";
            this.lblFeeExampleCaption.Text = "Fee on +1,000 above HWM";
            // pvFeeExample
            this.pvFeeExample.AutoSize = true;
            this.pvFeeExample.Location = new System.Drawing.Point(710, 162);
            this.pvFeeExample.Name = "pvFeeExample";
            this.pvFeeExample.Size = new System.Drawing.Size(23, 20);
            this.pvFeeExample.TabIndex = 10;
            this.pvFeeExample.Tag = "semibold";
            this.pvFeeExample.Text = "—";
            // lblActivationHelp
            this.lblActivationHelp.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblActivationHelp.Location = new System.Drawing.Point(16, 212);
            this.lblActivationHelp.Name = "lblActivationHelp";
            this.lblActivationHelp.Size = new System.Drawing.Size(2614, 24);
            this.lblActivationHelp.TabIndex = 11;
            this.lblActivationHelp.Tag = "caption";
            this.lblActivationHelp.Text = "Activation captures the current Binance futures wallet balance as the initial bala" +
    "nce and opening high-water mark.";
            // lblError
            this.lblError.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblError.Location = new System.Drawing.Point(16, 244);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(2514, 30);
            this.lblError.TabIndex = 12;
            // btnActivate
            this.btnActivate.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnActivate.Location = new System.Drawing.Point(16, 278);
            this.btnActivate.Name = "btnActivate";
            this.btnActivate.Size = new System.Drawing.Size(300, 32);
            this.btnActivate.TabIndex = 3;
            this.btnActivate.Text = "Activate Performance Accounting";
            this.btnActivate.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Primary;
            // cardBinance
            this.cardBinance.Badge = null;
            this.cardBinance.Caption = "Current Binance USDT-M Futures account balances.";
            this.cardBinance.Controls.Add(this.lblWalletCaption);
            this.cardBinance.Controls.Add(this.pvWallet);
            this.cardBinance.Controls.Add(this.lblAvailableCaption);
            this.cardBinance.Controls.Add(this.pvAvailable);
            this.cardBinance.Controls.Add(this.lblUnrealizedCaption);
            this.cardBinance.Controls.Add(this.pvUnrealized);
            this.cardBinance.Controls.Add(this.lblEquityCaption);
            this.cardBinance.Controls.Add(this.pvEquity);
            this.cardBinance.Controls.Add(this.btnRefresh);
            this.cardBinance.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardBinance.Legend = null;
            this.cardBinance.Location = new System.Drawing.Point(8, 8);
            this.cardBinance.Margin = new System.Windows.Forms.Padding(8);
            this.cardBinance.Name = "cardBinance";
            this.cardBinance.Padding = new System.Windows.Forms.Padding(16, 44, 16, 16);
            this.cardBinance.Size = new System.Drawing.Size(899, 202);
            this.cardBinance.Subtitle = null;
            this.cardBinance.TabIndex = 0;
            this.cardBinance.Title = "Binance Futures Account";
            // lblWalletCaption
            this.lblWalletCaption.AutoSize = true;
            this.lblWalletCaption.Location = new System.Drawing.Point(16, 58);
            this.lblWalletCaption.Name = "lblWalletCaption";
            this.lblWalletCaption.Size = new System.Drawing.Size(113, 20);
            this.lblWalletCaption.TabIndex = 0;
            this.lblWalletCaption.Tag = "secondary";
            this.lblWalletCaption.Text = "Wallet balance";
            // pvWallet
            this.pvWallet.AutoSize = true;
            this.pvWallet.Location = new System.Drawing.Point(16, 82);
            this.pvWallet.Name = "pvWallet";
            this.pvWallet.Size = new System.Drawing.Size(23, 20);
            this.pvWallet.TabIndex = 1;
            this.pvWallet.Tag = "semibold";
            this.pvWallet.Text = "—";
            // lblAvailableCaption
            this.lblAvailableCaption.AutoSize = true;
            this.lblAvailableCaption.Location = new System.Drawing.Point(210, 58);
            this.lblAvailableCaption.Name = "lblAvailableCaption";
            this.lblAvailableCaption.Size = new System.Drawing.Size(72, 20);
            this.lblAvailableCaption.TabIndex = 2;
            this.lblAvailableCaption.Tag = "secondary";
            this.lblAvailableCaption.Text = "Available";
            // pvAvailable
            this.pvAvailable.AutoSize = true;
            this.pvAvailable.Location = new System.Drawing.Point(210, 82);
            this.pvAvailable.Name = "pvAvailable";
            this.pvAvailable.Size = new System.Drawing.Size(23, 20);
            this.pvAvailable.TabIndex = 3;
            this.pvAvailable.Tag = "semibold";
            this.pvAvailable.Text = "—";
            // lblUnrealizedCaption
            this.lblUnrealizedCaption.AutoSize = true;
            this.lblUnrealizedCaption.Location = new System.Drawing.Point(400, 58);
            this.lblUnrealizedCaption.Name = "lblUnrealizedCaption";
            this.lblUnrealizedCaption.Size = new System.Drawing.Size(117, 20);
            this.lblUnrealizedCaption.TabIndex = 4;
            this.lblUnrealizedCaption.Tag = "secondary";
            this.lblUnrealizedCaption.Text = "Unrealized PnL";
            // pvUnrealized
            this.pvUnrealized.AutoSize = true;
            this.pvUnrealized.Location = new System.Drawing.Point(400, 82);
            this.pvUnrealized.Name = "pvUnrealized";
            this.pvUnrealized.Size = new System.Drawing.Size(23, 20);
            this.pvUnrealized.TabIndex = 5;
            this.pvUnrealized.Tag = "semibold";
            this.pvUnrealized.Text = "—";
            // lblEquityCaption
            this.lblEquityCaption.AutoSize = true;
            this.lblEquityCaption.Location = new System.Drawing.Point(590, 58);
            this.lblEquityCaption.Name = "lblEquityCaption";
            this.lblEquityCaption.Size = new System.Drawing.Size(53, 20);
            this.lblEquityCaption.TabIndex = 6;
            this.lblEquityCaption.Tag = "secondary";
            this.lblEquityCaption.Text = "Equity";
            // pvEquity
            this.pvEquity.AutoSize = true;
            this.pvEquity.Location = new System.Drawing.Point(590, 82);
            this.pvEquity.Name = "pvEquity";
            this.pvEquity.Size = new System.Drawing.Size(23, 20);
            this.pvEquity.TabIndex = 7;
            this.pvEquity.Tag = "semibold";
            this.pvEquity.Text = "—";
            // btnRefresh
            this.btnRefresh.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRefresh.Location = new System.Drawing.Point(16, 118);
            this.btnRefresh.Margin = new System.Windows.Forms.Padding(0);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(110, 32);
            this.btnRefresh.TabIndex = 0;
            this.btnRefresh.Text = "Refresh";
            this.btnRefresh.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Ghost;
            // cardAccount
            this.cardAccount.Badge = null;
            this.cardAccount.Caption = "Current performance accounting configuration.";
            this.cardAccount.Controls.Add(this.lblAccountIdCaption);
            this.cardAccount.Controls.Add(this.pvAccountId);
            this.cardAccount.Controls.Add(this.lblStartDateCaption);
            this.cardAccount.Controls.Add(this.pvStartDate);
            this.cardAccount.Controls.Add(this.lblInitialBalanceCaption);
            this.cardAccount.Controls.Add(this.pvInitialBalance);
            this.cardAccount.Controls.Add(this.lblOpeningHwmCaption);
            this.cardAccount.Controls.Add(this.pvOpeningHwm);
            this.cardAccount.Controls.Add(this.lblConfiguredFeeCaption);
            this.cardAccount.Controls.Add(this.pvConfiguredFee);
            this.cardAccount.Controls.Add(this.lblReportingCaption);
            this.cardAccount.Controls.Add(this.pvReporting);
            this.cardAccount.Controls.Add(this.pvResult);
            this.cardAccount.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardAccount.Legend = null;
            this.cardAccount.Location = new System.Drawing.Point(923, 8);
            this.cardAccount.Margin = new System.Windows.Forms.Padding(8);
            this.cardAccount.Name = "cardAccount";
            this.cardAccount.Padding = new System.Windows.Forms.Padding(16, 44, 16, 16);
            this.cardAccount.Size = new System.Drawing.Size(899, 202);
            this.cardAccount.Subtitle = null;
            this.cardAccount.TabIndex = 1;
            this.cardAccount.Title = "Performance Account";
            // lblAccountIdCaption
            this.lblAccountIdCaption.AutoSize = true;
            this.lblAccountIdCaption.Location = new System.Drawing.Point(16, 58);
            this.lblAccountIdCaption.Name = "lblAccountIdCaption";
            this.lblAccountIdCaption.Size = new System.Drawing.Size(89, 20);
            this.lblAccountIdCaption.TabIndex = 0;
            this.lblAccountIdCaption.Tag = "secondary";
            this.lblAccountIdCaption.Text = "Account ID";
            // pvAccountId
            this.pvAccountId.Location = new System.Drawing.Point(16, 80);
            this.pvAccountId.Name = "pvAccountId";
            this.pvAccountId.Size = new System.Drawing.Size(390, 22);
            this.pvAccountId.TabIndex = 1;
            this.pvAccountId.Tag = "semibold";
            this.pvAccountId.Text = "—";
            // lblStartDateCaption
            this.lblStartDateCaption.AutoSize = true;
            this.lblStartDateCaption.Location = new System.Drawing.Point(16, 118);
            this.lblStartDateCaption.Name = "lblStartDateCaption";
            this.lblStartDateCaption.Size = new System.Drawing.Size(62, 20);
            this.lblStartDateCaption.TabIndex = 2;
            this.lblStartDateCaption.Tag = "secondary";
            this.lblStartDateCaption.Text = "Started";
            // pvStartDate
            this.pvStartDate.AutoSize = true;
            this.pvStartDate.Location = new System.Drawing.Point(16, 140);
            this.pvStartDate.Name = "pvStartDate";
            this.pvStartDate.Size = new System.Drawing.Size(23, 20);
            this.pvStartDate.TabIndex = 3;
            this.pvStartDate.Tag = "semibold";
            this.pvStartDate.Text = "—";
            // lblInitialBalanceCaption
            this.lblInitialBalanceCaption.AutoSize = true;
            this.lblInitialBalanceCaption.Location = new System.Drawing.Point(430, 58);
            this.lblInitialBalanceCaption.Name = "lblInitialBalanceCaption";
            this.lblInitialBalanceCaption.Size = new System.Drawing.Size(106, 20);
            this.lblInitialBalanceCaption.TabIndex = 4;
            this.lblInitialBalanceCaption.Tag = "secondary";
            this.lblInitialBalanceCaption.Text = "Initial balance";
            // pvInitialBalance
            this.pvInitialBalance.AutoSize = true;
            this.pvInitialBalance.Location = new System.Drawing.Point(430, 80);
            this.pvInitialBalance.Name = "pvInitialBalance";
            this.pvInitialBalance.Size = new System.Drawing.Size(23, 20);
            this.pvInitialBalance.TabIndex = 5;
            this.pvInitialBalance.Tag = "semibold";
            this.pvInitialBalance.Text = "—";
            // lblOpeningHwmCaption
            this.lblOpeningHwmCaption.AutoSize = true;
            this.lblOpeningHwmCaption.Location = new System.Drawing.Point(430, 118);
            this.lblOpeningHwmCaption.Name = "lblOpeningHwmCaption";
            this.lblOpeningHwmCaption.Size = new System.Drawing.Size(113, 20);
            this.lblOpeningHwmCaption.TabIndex = 6;
            this.lblOpeningHwmCaption.Tag = "secondary";
            this.lblOpeningHwmCaption.Text = "Opening HWM";
            // pvOpeningHwm
            this.pvOpeningHwm.AutoSize = true;
            this.pvOpeningHwm.Location = new System.Drawing.Point(430, 140);
            this.pvOpeningHwm.Name = "pvOpeningHwm";
            this.pvOpeningHwm.Size = new System.Drawing.Size(23, 20);
            this.pvOpeningHwm.TabIndex = 7;
            this.pvOpeningHwm.Tag = "semibold";
            this.pvOpeningHwm.Text = "—";
            // lblConfiguredFeeCaption
            this.lblConfiguredFeeCaption.AutoSize = true;
            this.lblConfiguredFeeCaption.Location = new System.Drawing.Point(650, 58);
            this.lblConfiguredFeeCaption.Name = "lblConfiguredFeeCaption";
            this.lblConfiguredFeeCaption.Size = new System.Drawing.Size(127, 20);
            this.lblConfiguredFeeCaption.TabIndex = 8;
            this.lblConfiguredFeeCaption.Tag = "secondary";
            this.lblConfiguredFeeCaption.Text = "Performance fee";
            // pvConfiguredFee
            this.pvConfiguredFee.AutoSize = true;
            this.pvConfiguredFee.Location = new System.Drawing.Point(650, 80);
            this.pvConfiguredFee.Name = "pvConfiguredFee";
            this.pvConfiguredFee.Size = new System.Drawing.Size(23, 20);
            this.pvConfiguredFee.TabIndex = 9;
            this.pvConfiguredFee.Tag = "semibold";
            this.pvConfiguredFee.Text = "—";
            // lblReportingCaption
            this.lblReportingCaption.AutoSize = true;
            this.lblReportingCaption.Location = new System.Drawing.Point(650, 118);
            this.lblReportingCaption.Name = "lblReportingCaption";
            this.lblReportingCaption.Size = new System.Drawing.Size(79, 20);
            this.lblReportingCaption.TabIndex = 10;
            this.lblReportingCaption.Tag = "secondary";
            this.lblReportingCaption.Text = "Reporting";
            // pvReporting
            this.pvReporting.AutoSize = true;
            this.pvReporting.Location = new System.Drawing.Point(650, 140);
            this.pvReporting.Name = "pvReporting";
            this.pvReporting.Size = new System.Drawing.Size(64, 20);
            this.pvReporting.TabIndex = 11;
            this.pvReporting.Tag = "semibold";
            this.pvReporting.Text = "Inactive";
            // pvResult
            this.pvResult.Location = new System.Drawing.Point(16, 170);
            this.pvResult.Name = "pvResult";
            this.pvResult.Size = new System.Drawing.Size(820, 36);
            this.pvResult.TabIndex = 12;
            this.pvResult.Tag = "caption";
            // lblBinanceTitle
            this.lblBinanceTitle.AutoSize = true;
            this.lblBinanceTitle.Location = new System.Drawing.Point(0, 0);
            this.lblBinanceTitle.Name = "lblBinanceTitle";
            this.lblBinanceTitle.Size = new System.Drawing.Size(100, 23);
            this.lblBinanceTitle.TabIndex = 0;
            this.lblBinanceTitle.Text = "Binance Futures Account";
            this.lblBinanceTitle.Visible = false;
            // lblAccountTitle
            this.lblAccountTitle.AutoSize = true;
            this.lblAccountTitle.Location = new System.Drawing.Point(0, 0);
            this.lblAccountTitle.Name = "lblAccountTitle";
            this.lblAccountTitle.Size = new System.Drawing.Size(100, 23);
            this.lblAccountTitle.TabIndex = 0;
            this.lblAccountTitle.Text = "Performance Account";
            this.lblAccountTitle.Visible = false;
            // lblSetupTitle
            this.lblSetupTitle.AutoSize = true;
            this.lblSetupTitle.Location = new System.Drawing.Point(0, 0);
            this.lblSetupTitle.Name = "lblSetupTitle";
            this.lblSetupTitle.Size = new System.Drawing.Size(100, 23);
            this.lblSetupTitle.TabIndex = 0;
            this.lblSetupTitle.Text = "Performance Accounting Setup";
            this.lblSetupTitle.Visible = false;
            // PerformanceAccountingScreen
            this.Controls.Add(this.scroll);
            this.Controls.Add(this.pnlHeader);
            this.Name = "PerformanceAccountingScreen";
            this.Size = new System.Drawing.Size(1856, 840);
            this.pnlHeader.ResumeLayout(false);
            this.pnlHeader.PerformLayout();
            this.scroll.ResumeLayout(false);
            this.tableMain.ResumeLayout(false);
            this.cardSetup.ResumeLayout(false);
            this.cardSetup.PerformLayout();
            this.cardBinance.ResumeLayout(false);
            this.cardBinance.PerformLayout();
            this.cardAccount.ResumeLayout(false);
            this.cardAccount.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
