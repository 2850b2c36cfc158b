/*
 * Turns the form's inputs into a one-off futures order, keeps a live risk preview of it, and sends
 * it on request. The constructor wires every input to Recalc, Initialize resolves the services and
 * subscribes to price and settings events, and OnShown starts LoadAsync to fetch the mark price
 * and available balance. Recalc always builds a fresh request with Build, runs
 * RiskCalculator.Preview on it and stores the result in _preview, which SubmitAsync later reads.
 * SubmitAsync checks the license, requires an error-free preview and a confirmation dialog, then
 * executes the order and shows the outcome in the preview card.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.App.Dialogs;
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Screens
{
    public partial class ManualTradeScreen : ScreenBase
    {
        private IRenlevexCommandService _commands;
        private IBinanceTradingService _binance;
        private ITradingSettingsService _settings;
        private ILicenseService _license;
        private IAppEvents _events;
        private IApplicationLogService _log;
        /// <summary>
        /// Starting mark price, so the preview has a value before LoadAsync replaces it; PriceTick
        /// updates it after that.
        /// </summary>
        private decimal _mark = 108742.50m;
        /// <summary>
        /// Stays zero until LoadAsync reads the portfolio summary; it is passed to RiskCalculator
        /// with every recalculation.
        /// </summary>
        private decimal _available;
        /// <summary>
        /// Result of the latest Recalc; SubmitAsync refuses to send while it is null or carries an
        /// Error, and hands it to the confirm dialog.
        /// </summary>
        private OrderPreview _preview;

        public override string Title
        {
            get { return "Manual Trade"; }
        }

        public ManualTradeScreen()
        {
            InitializeComponent();
            lblSubtitle.Text = "BTCUSDT · one-off order outside the strategy";
            // The handlers are attached further down, so setting these values here does not
            // trigger Recalc.
            numQty.Value = 0.020m;
            numQty.Step = 0.001m;
            numQty.Minimum = 0;
            numQty.Maximum = 10m;
            numLimit.Step = 10;
            numTp.Step = 10;
            numSl.Step = 10;
            numLimit.Maximum = 10000000;
            numTp.Maximum = 10000000;
            numSl.Maximum = 10000000;

            segDirection.SelectionChanged += (s, e) => Recalc();
            segType.SelectionChanged += (s, e) =>
            {
                // Index 1 is "Limit" in the designer's "Market|Limit" items; the limit price is
                // only pre-filled from the mark when it is zero, so a value the user typed
                // survives switching back and forth.
                bool limit = segType.SelectedIndex == 1;
                numLimit.Visible = limit;
                lblLimit.Visible = limit;
                if (limit && numLimit.Value == 0) numLimit.Value = _mark;
                Recalc();
            };
            numQty.ValueChanged += (s, e) => Recalc();
            numLimit.ValueChanged += (s, e) => Recalc();
            numTp.ValueChanged += (s, e) => Recalc();
            numSl.ValueChanged += (s, e) => Recalc();
            tglTpSl.CheckedChanged += (s, e) =>
            {
                bool v = tglTpSl.Checked;
                // The chained assignment shows or hides all four TP/SL controls together; when the
                // toggle is off, Build also drops any TP/SL values that are still entered.
                lblTp.Visible = lblSl.Visible = numTp.Visible = numSl.Visible = v;
                Recalc();
            };
            btnChangeLeverage.Click += (s, e) =>
            {
                // Navigation only happens when the screen sits directly in a ScreenHost; otherwise
                // the click does nothing.
                if (Parent is ScreenHost host) host.Navigate(typeof(FuturesControlScreen));
            };
            btnSubmit.Click += async (s, e) => await SubmitAsync();

            // Keeps the labels in step with their inputs, which the designer starts hidden.
            lblLimit.Visible = false;
            lblTp.Visible = false;
            lblSl.Visible = false;
        }

        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _commands = Get<IRenlevexCommandService>();
            _binance = Get<IBinanceTradingService>();
            _settings = Get<ITradingSettingsService>();
            _license = Get<ILicenseService>();
            _events = Get<IAppEvents>();
            _log = Get<IApplicationLogService>();
            // Ticks can arrive off the UI thread, so the update is marshalled with BeginInvoke.
            // _mark is always updated, but only Market orders recalculate on a tick; a Limit
            // preview waits for the next input change.
            _events.PriceTick += (s, p) =>
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(new Action(() =>
                    {
                        _mark = p;
                        if (segType.SelectedIndex == 0) Recalc();
                    }));
                }
            };
            _events.SettingsChanged += (s, st) =>
            {
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Recalc));
            };
        }

        public override void OnShown()
        {
            // Not awaited; LoadAsync handles its own fetch errors.
            LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                // If either call throws, the earlier _mark and _available stay in place, a warning
                // is logged, and Recalc still runs below.
                _mark = await _binance.GetPriceAsync("BTCUSDT");
                var port = await _binance.GetPortfolioSummaryAsync();
                _available = port.Available;
                lblAvailable.Text = "Available " + Theme.Money(_available, false, 2) + " USDT";
            }
            catch (Exception ex)
            {
                _log.Emit(LogChannel.Warning, "Manual trade load: " + ex.Message);
            }
            Recalc();
        }

        /// <summary>
        /// A blank symbol becomes BTCUSDT, and any other symbol is trimmed and upper-cased.
        /// Leverage falls back to 60 until Initialize has supplied the settings service. TP and SL
        /// are sent only when the toggle is on and the value is above zero, so 0 means "none".
        /// </summary>
        private ManualOrderRequest Build()
        {
            return new ManualOrderRequest
            {
                Symbol = string.IsNullOrWhiteSpace(txtSymbol.Text) ? "BTCUSDT" : txtSymbol.Text.Trim().ToUpperInvariant(),
                Side = segDirection.SelectedIndex == 1 ? FuturesSide.Short : FuturesSide.Long,
                IsLimit = segType.SelectedIndex == 1,
                LimitPrice = segType.SelectedIndex == 1 ? numLimit.Value : (decimal?)null,
                Quantity = numQty.Value,
                Leverage = _settings == null ? 60 : _settings.Current.Leverage,
                TakeProfit = tglTpSl.Checked && numTp.Value > 0 ? numTp.Value : (decimal?)null,
                StopLoss = tglTpSl.Checked && numSl.Value > 0 ? numSl.Value : (decimal?)null
            };
        }

        /// <summary>
        /// Refreshes every preview label and the submit button from a single request and preview,
        /// so the screen always reflects the same numbers.
        /// </summary>
        private void Recalc()
        {
            var req = Build();
            _preview = RiskCalculator.Preview(req, _mark, _available);
            var p = Theme.Current;
            lblLeverageValue.Text = req.Leverage + "× · set in Futures Control";
            lblQtyHelp.Text = "≈ " + Theme.Money(_preview.Notional, false, 2) + " USDT notional · margin required " + Theme.Money(_preview.Margin, false, 2);

            // preview card
            pvSymbol.Text = req.Symbol;
            pvDir.Text = req.Side.ToString().ToUpperInvariant();
            pvDir.ForeColor = req.Side == FuturesSide.Long ? p.Positive : p.Negative;
            pvType.Text = req.IsLimit ? "Limit @ " + Theme.Money(_preview.Price, false, 2) : "Market — fills at market";
            pvQty.Text = req.Quantity.ToString("0.000") + " BTC";
            pvNotional.Text = Theme.Money(_preview.Notional, false, 2) + " USDT";
            pvMargin.Text = Theme.Money(_preview.Margin, false, 2);
            pvLev.Text = req.Leverage + "×";
            pvLiq.Text = Theme.Money(_preview.EstimatedLiquidation, false, 2);
            pvTp.Text = req.TakeProfit.HasValue ? "+" + Theme.Money(_preview.TakeProfitGain, false, 2) + " USDT" : "—";
            pvMax.Text = "≈ " + Theme.Money(_preview.MaxLoss, false, 2) + " USDT (" + (_preview.MaxLossAtStop ? "at stop loss" : "full margin at liquidation") + ")";
            pvMax.ForeColor = p.Negative;

            btnSubmit.Text = "Open " + req.Side.ToString().ToUpperInvariant() + " · " + req.Quantity.ToString("0.000") + " BTC";
            btnSubmit.Variant = req.Side == FuturesSide.Long ? ButtonVariant.Primary : ButtonVariant.Destructive;
            lblError.Text = _preview.Error ?? "";
            // Submit requires both an error-free preview and a Connected Binance service, and the
            // connection message overwrites any preview error text.
            btnSubmit.Enabled = _preview.Error == null && _binance != null && _binance.Connection == ConnectionState.Connected;
            if (_binance != null && _binance.Connection != ConnectionState.Connected)
                lblError.Text = "Binance is not connected.";
        }

        /// <summary>
        /// The request is rebuilt here, but the checks use _preview from the last Recalc, which
        /// runs after every input change. The license must be Valid or Trial, and the user must
        /// confirm the dialog before anything is sent.
        /// </summary>
        private async Task SubmitAsync()
        {
            var req = Build();
            var lic = await _license.GetLicenseInfoAsync();
            if (lic.Status != LicenseStatus.Valid && lic.Status != LicenseStatus.Trial)
            {
                MessageBox.Show(FindForm(), "A valid license is required to place orders.", "Manual Trade", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_preview == null || _preview.Error != null) return;

            using (var dlg = new ConfirmOrderDialog(req, _preview))
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

            // Blocks a second click while the order is in flight; the Recalc in finally restores
            // the enabled state under the usual rules.
            btnSubmit.Enabled = false;
            try
            {
                var result = await _commands.ExecuteManualFutureAsync(req);
                // On success the result line shows the order id, the message and the fill price; a
                // rejection shows only the message, in the negative colour.
                pvResult.Text = result.Accepted ? "✓ Order " + result.OrderId + " " + result.Message + " @ " + Theme.Money(result.FillPrice, false, 2) : "✗ " + result.Message;
                pvResult.ForeColor = result.Accepted ? Theme.Current.Positive : Theme.Current.Negative;
                _log.Emit(result.Accepted ? LogChannel.Execution : LogChannel.Error, "Manual " + req.Side.ToString().ToUpperInvariant() + " " + req.Quantity.ToString("0.000") + " " + req.Symbol + (result.Accepted ? " → order " + result.OrderId + " @ " + Theme.Money(result.FillPrice, false, 2) : " rejected: " + result.Message));
            }
            catch (Exception ex)
            {
                pvResult.Text = "✗ " + ex.Message;
                pvResult.ForeColor = Theme.Current.Negative;
                _log.Emit(LogChannel.Error, "Manual order failed: " + ex.Message);
            }
            finally
            {
                Recalc();
            }
        }
    }
}
