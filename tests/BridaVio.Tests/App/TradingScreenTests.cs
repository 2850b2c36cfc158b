/*
 * Exercises the trading screens against the local exchange that AppHost runs, whose state is kept
 * in exchange/state.json under the app folder. OpenLong opens a small BTCUSDT long through the
 * command service when no position is open, so the tests that need a position can share one. The
 * tests that close a position wait until the position tracker reports none. Screens are opened in
 * their own windows and driven through Ui, and Answering collects the dialogs raised so tests can
 * count or inspect them. ExchangeOrders counts the orders in the exchange's state file, which
 * shows whether a screen placed an order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BridaVio.Futures.App.Screens;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Data;
using BridaVio.Futures.Data.Sqlite;
using BridaVio.Futures.Integration;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using Xunit;

namespace BridaVio.Tests.App
{
    // The trading screens against the local exchange.
    [Collection("App")]
    public class TradingScreenTests
    {
        private readonly AppHost _app;
        public TradingScreenTests(AppHost app) { _app = app; }

        /// <summary>
        /// Returns early when a position is already open, so repeated calls keep a single position.
        /// Otherwise it opens 0.002 BTC at 10x, and the request must be accepted, with its message
        /// shown on failure.
        /// </summary>
        private void OpenLong()
        {
            if (!NoOpenPosition()) return;
            var r = _app.Get<IRenlevexCommandService>().ExecuteManualFutureAsync(
                new ManualOrderRequest { Symbol = "BTCUSDT", Side = FuturesSide.Long, Quantity = 0.002m, Leverage = 10 }).Result;
            Assert.True(r.Accepted, r.Message);
        }

        private bool NoOpenPosition() { return _app.Get<IPositionTracker>().GetOpenPositionsAsync().Result.Count == 0; }

        private int ExchangeOrders()
        {
            // Counts "ClientOrderId" keys in the raw state JSON, one per stored order; for
            // example, two stored orders give 2.
            return Regex.Matches(File.ReadAllText(Path.Combine(_app.Dir, "exchange", "state.json")), "\"ClientOrderId\"").Count;
        }

        [Fact]
        public void DashboardShowsTheOpenPositionAndClosesItAfterConfirmation()
        {
            OpenLong();
            var screen = _app.Open<DashboardScreen>(out var window);
            using (window)
            {
                // Waits up to 60 seconds for the dashboard's initial load task to complete.
                Assert.True(Ui.Until(() => screen.EnsureInitialLoadAsync().IsCompleted, 60000));
                var grid = Ui.Find<DataGridPanel>(screen, "gridPositions");
                // Exactly one row is expected: the long opened by OpenLong.
                Assert.Single(Ui.Rows(grid));
                Assert.Equal("BTCUSDT", Ui.Rows(grid)[0][0].ToString());

                var asked = Ui.Answering(() =>
                {
                    // Raises the grid's LinkClicked event for row 0 and the "Close" link, as a
                    // click would. The wait for no position runs inside Answering, so the
                    // confirmation dialog is answered meanwhile.
                    Ui.Raise(grid, "LinkClicked", new KeyValuePair<int, string>(0, "Close"));
                    Assert.True(Ui.Until(NoOpenPosition));
                });
                // Exactly one dialog, the close confirmation, must have been raised.
                Assert.Single(asked);
            }
        }

        // Choosing "Binance (actual)" rebinds the KPIs to the exchange view at once.
        [Fact]
        public void DashboardPerspectiveSwitchRebindsToTheExchangeView()
        {
            var screen = _app.Open<DashboardScreen>(out var window);
            using (window)
            {
                Assert.True(Ui.Until(() => screen.EnsureInitialLoadAsync().IsCompleted, 60000));
                // hero reads the first cluster in the ledger panel's _top list, whose Secondary
                // text names the current perspective.
                System.Func<string> hero = () => Ui.Field<List<LedgerCluster>>(Ui.Find<LedgerPanel>(screen, "ledger"), "_top")[0].Secondary;
                Assert.StartsWith("Binance actual", hero());
                Ui.Find<SegmentedControl>(screen, "segPerspective").SelectedIndex = 1;
                // No wait happens between the switch and this check, so the rebind must take
                // effect immediately.
                Assert.StartsWith("Bot tracked", hero());
            }
        }

        // A first load that fails (the exchange does not answer) loads again when the dashboard is shown again.
        [Fact]
        public void DashboardLoadsOnTheNextVisitAfterAFailedFirstLoad()
        {
            var bindings = RenlevexIntegrationBindings.Current;
            var portfolio = bindings.GetPortfolioSummaryAsync;
            // The portfolio summary binding is replaced with one that throws a WebException, which
            // makes the first load fail. The finally block restores the original binding even if
            // the wait fails.
            bindings.GetPortfolioSummaryAsync = () => { throw new System.Net.WebException("The exchange did not answer."); };
            var screen = _app.Open<DashboardScreen>(out var window);
            using (window)
            {
                try { var load = screen.EnsureInitialLoadAsync(); Assert.True(Ui.Until(() => load.IsCompleted, 60000)); }
                finally { bindings.GetPortfolioSummaryAsync = portfolio; }
                System.Func<List<LedgerCluster>> top = () => Ui.Field<List<LedgerCluster>>(Ui.Find<LedgerPanel>(screen, "ledger"), "_top");
                // After the failed load the ledger has no top clusters.
                Assert.Empty(top());

                // Navigating away and back through the ScreenHost must start a new load that fills
                // the ledger within 60 seconds.
                var host = (ScreenHost)screen.Parent;
                host.Navigate(typeof(SignalsScreen));
                host.Navigate(typeof(DashboardScreen));
                Assert.True(Ui.Until(() => top().Count > 0, 60000));
            }
        }

        [Fact]
        public void FuturesControlSavesSettingsAndAsksBeforeRaisingRiskUnderAutoExecute()
        {
            var settings = _app.Get<ITradingSettingsService>();
            var screen = _app.Open<FuturesControlScreen>(out var window);
            using (window)
            {
                var leverage = Ui.Find<NumericField>(screen, "numLeverage");
                var save = Ui.Find<Control>(screen, "btnSave");
                leverage.Value = 10;
                // With Auto Execute off, saving raises no dialog and settings.Current picks up
                // leverage 10.
                Assert.Empty(Ui.Answering(() => { Ui.Click(save); Assert.True(Ui.Until(() => settings.Current.Leverage == 10)); }));
                // A new service over the same repository reads back 10, which shows the value was
                // stored and not only held in memory.
                var stored = new TradingSettingsService(_app.Get<SettingsRepository>(), new AppEvents());
                stored.LoadAsync().Wait();
                Assert.Equal(10, stored.Current.Leverage);

                // Auto Execute is turned on through a clone of the current settings saved via
                // SaveAsync. The finally block turns it off again for the other tests.
                var on = settings.Current.Clone();
                on.AutoExecute = true;
                settings.SaveAsync(on).Wait();
                try
                {
                    leverage.Value = 12;
                    // The Auto Execute warning is answered with Cancel, so the higher leverage of
                    // 12 must not be saved and 10 remains.
                    var asked = Ui.Answering(() => { Ui.Click(save); Ui.Until(() => false, 1500); }, DialogResult.Cancel);
                    Assert.Contains(asked, t => t.Contains("Auto Execute is ON"));
                    Assert.Equal(10, settings.Current.Leverage);
                }
                finally
                {
                    var off = settings.Current.Clone();
                    off.AutoExecute = false;
                    settings.SaveAsync(off).Wait();
                }
            }
        }

        [Fact]
        public void ManualTradePlacesNoOrderWithoutAValidLicence()
        {
            // Preconditions: the exchange answers and the licence is not Valid, so a refusal can
            // only come from the licence check.
            Assert.True(_app.Get<IBinanceTradingService>().TestConnectionAsync().Result);
            Assert.NotEqual(LicenseStatus.Valid, _app.Get<ILicenseService>().GetLicenseInfoAsync().Result.Status);
            var screen = _app.Open<ManualTradeScreen>(out var window);
            using (window)
            {
                var submit = Ui.Find<ThemedButton>(screen, "btnSubmit");
                Assert.True(Ui.Until(() => submit.Enabled));
                // The order count is taken once the submit button is enabled, just before the
                // click.
                int orders = ExchangeOrders();

                var asked = Ui.Answering(() => { Ui.Click(submit); Ui.Until(() => false, 1500); });

                Assert.Contains(asked, t => t.Contains("A valid license is required to place orders."));
                // The exchange state must hold the same number of orders as before the attempt.
                Assert.Equal(orders, ExchangeOrders());
            }
        }

        [Fact]
        public void OpenPositionsShowsACardPerPositionAndClosesFromIt()
        {
            OpenLong();
            var screen = _app.Open<OpenPositionsScreen>(out var window);
            using (window)
            {
                PositionCard card = null;
                // Polls until a PositionCard appears and captures it in card for the close below.
                Assert.True(Ui.Until(() => (card = Ui.AllControls(screen).OfType<PositionCard>().FirstOrDefault()) != null));

                var asked = Ui.Answering(() =>
                {
                    // Raises the card's CloseClicked event, while Answering handles the one
                    // confirmation dialog.
                    Ui.Raise(card, "CloseClicked", System.EventArgs.Empty);
                    Assert.True(Ui.Until(NoOpenPosition));
                });
                Assert.Single(asked);
            }
        }

        // The executed trades screen lists the exchange's fills.
        [Fact]
        public void ExecutedTradesListsTheFills()
        {
            OpenLong();
            // Fills from the past year are read through the tracker so the grid can be compared
            // with them.
            var fills = _app.Get<IPositionTracker>().GetExecutedTradesAsync(System.DateTime.UtcNow.AddYears(-1), System.DateTime.UtcNow).Result;
            Assert.NotEmpty(fills);
            var screen = _app.Open<ExecutedTradesScreen>(out var window);
            using (window)
            {
                var grid = Ui.AllControls(screen).OfType<DataGridPanel>().Single();
                Assert.True(Ui.Until(() => Ui.Rows(grid).Count == fills.Count));
                // The grid's second column holds order ids, and the first fill's id must appear
                // there.
                Assert.Contains(Ui.Rows(grid), r => r[1].ToString() == fills[0].OrderId.ToString());
            }
        }
    }
}
