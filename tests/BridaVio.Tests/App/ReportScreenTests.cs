/*
 * Opens report, accounting and portfolio screens on the shared AppHost and drives them as a user
 * would. Exports are checked by file: the test switches the current folder to a fresh one, because
 * Ui.Answering saves each file dialog under its proposed name in the current folder. Other tests
 * check e-mail through the mail folder, package pricing sent over the message channel, and wallet
 * figures read from private control fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BridaVio.Futures.App.Screens;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models.MessageChannel;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;
using BridaVio.Tests.Licence;
using Xunit;

namespace BridaVio.Tests.App
{
    // The performance, report and portfolio screens.
    [Collection("App")]
    public class ReportScreenTests
    {
        private readonly AppHost _app;
        /// <summary>
        /// xunit hands every test in the "App" collection the same AppHost, so settings and state
        /// one test changes are seen by the next.
        /// </summary>
        public ReportScreenTests(AppHost app) { _app = app; }

        // B5 Bot, B6 Binance, B7 Analytics, B8 Performance summary, B9 Signal analysis, B10 Trade
        // history: each loads the chosen period and exports its report where the user saves it.
        [Theory]
        [InlineData(typeof(BotPerformanceScreen), "btnExport", "renlevex-bot-performance.txt", "Bot Performance (All)")]
        [InlineData(typeof(BinancePerformanceScreen), "btnExport", "renlevex-binance-income.txt", "Binance income (All)")]
        [InlineData(typeof(AnalyticsScreen), "gridCompare", "renlevex-analytics-overview.txt", "Analytics overview")]
        [InlineData(typeof(PerformanceSummaryScreen), "btnExport", "renlevex-performance-summary-", "")]
        [InlineData(typeof(SignalAnalysisScreen), "btnExport", "renlevex-signal-analysis.txt", "")]
        [InlineData(typeof(TradeHistoryScreen), "btnExport", "renlevex-trade-history.csv", "")]
        public void ReportScreenExportsTheChosenPeriod(Type screenType, string exportControl, string file, string title)
        {
            var folder = LicenceTestSetup.NewFolder();
            var previous = Environment.CurrentDirectory;
            // Must come before the export, since the save dialog is answered relative to
            // Environment.CurrentDirectory.
            Environment.CurrentDirectory = folder;
            var window = new Form { Width = 1440, Height = 900 };
            try
            {
                var host = new ScreenHost { Dock = DockStyle.Fill, Services = _app.Provider };
                window.Controls.Add(host);
                window.Show();
                // Rebinds the WinForms sync context to this thread before navigation, so awaits in
                // the screen's loading code resume here while Until pumps.
                Ui.ThisThread();
                host.Navigate(screenType);
                var screen = host.Current;
                var period = Ui.Find<SegmentedControl>(screen, "segPeriod");
                // A condition that is never true turns Until into a plain two-second message pump,
                // giving the screen's async load time to finish.
                Ui.Until(() => false, 2000);
                period.SelectedIndex = 6;   // All
                Ui.Until(() => false, 2000);

                var export = Ui.Find<Control>(screen, exportControl);
                Ui.Answering(() =>
                {
                    // The analytics screen exports from the grid's header link, which has no click
                    // target, so its event is raised directly.
                    if (export is DataGridPanel grid) Ui.Raise(grid, "HeaderLinkClicked", EventArgs.Empty);
                    else Ui.Click(export);
                    // Waiting inside Answering keeps the timer answering the save dialog. The
                    // trailing wildcard also matches the performance summary's name, which carries
                    // a suffix after its prefix.
                    Assert.True(Ui.Until(() => Directory.GetFiles(folder, file + "*").Length == 1));
                });
                // For rows with an empty title, Contains passes on any text, so those rows only
                // check that the file was written.
                Assert.Contains(title, File.ReadAllText(Directory.GetFiles(folder, file + "*")[0]));
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                window.Dispose();
            }
        }

        [Fact]
        public void PerformanceSummaryIsEmailedToTheUser()
        {
            // Sent mail lands as .eml files in this folder. Counting first lets the test tell its
            // own mail from earlier ones.
            var sent = LicenceTestSetup.MailSinkFolder();
            Directory.CreateDirectory(sent);
            int before = Directory.GetFiles(sent, "*.eml").Length;
            var screen = _app.Open<PerformanceSummaryScreen>(out var window);
            using (window)
            {
                Ui.Until(() => false, 3000);
                Ui.Click(Ui.Find<Control>(screen, "btnEmail"));
                // Sending can take longer than Until's default 15 seconds, so it waits up to 30.
                Assert.True(Ui.Until(() => Directory.GetFiles(sent, "*.eml").Length > before, 30000));
            }
            // The newest file by write time is taken as this test's mail. It should name the user
            // AppHost saved.
            var mail = Directory.GetFiles(sent, "*.eml").OrderBy(File.GetLastWriteTimeUtc).Last();
            Assert.Contains("trader@localhost", File.ReadAllText(mail));
        }

        [Fact]
        public void PerformanceAccountingShowsTheFeeFromPackagePricingAndActivatesOnlyAfterConfirmation()
        {
            var performance = _app.Get<IRenlevexPerformanceManagementService>();
            var screen = _app.Open<PerformanceAccountingScreen>(out var window);
            using (window)
            {
                Ui.Until(() => false, 2000);
                // A PackagePricing message goes through the same channel service the screen
                // listens to. Its PerformancePercentage of 20 should appear as "20%".
                _app.Get<IRenlevexMessageChannelService>().ProcessAsync(
                    "{\"Version\":1,\"MessageId\":\"" + Guid.NewGuid() + "\",\"Type\":\"PackagePricing\",\"CreatedUtc\":\"" + DateTime.UtcNow.ToString("o") +
                    "\",\"Payload\":{\"Currency\":\"USDT\",\"Trial\":0,\"Subscription1Month\":49,\"Subscription3Months\":129,\"Subscription12Months\":449,\"PerformancePercentage\":20}}",
                    CancellationToken.None).Wait();
                var fee = Ui.Find<Label>(screen, "pvConfiguredFee");
                Assert.True(Ui.Until(() => fee.Text == "20%"));

                // Activate opens exactly one confirmation. Answering Cancel must leave the
                // performance account unset (null).
                var asked = Ui.Answering(() => { Ui.Click(Ui.Find<Control>(screen, "btnActivate")); Ui.Until(() => false, 1500); }, DialogResult.Cancel);
                Assert.Single(asked);
                Assert.Null(performance.GetPerformanceAccountAsync().Result);
            }
        }

        [Fact]
        public void AssetsAndPortfolioShowTheFuturesWallet()
        {
            var assets = _app.Open<AssetsScreen>(out var window);
            using (window)
            {
                var grid = Ui.Find<DataGridPanel>(assets, "gridBalances");
                // The first cell of a balances row holds the asset name. The funded futures wallet
                // should give a USDT row.
                Assert.True(Ui.Until(() => Ui.Rows(grid).Any(r => (string)r[0] == "USDT")));
            }
            var portfolio = _app.Open<PortfolioSummaryScreen>(out var window2);
            using (window2)
            {
                // The expected value is formatted with Theme.Money, so it can match the ledger's
                // display string exactly.
                var wallet = Theme.Money(_app.Get<IBinanceTradingService>().GetPortfolioSummaryAsync().Result.WalletBalance);
                var ledger = Ui.Find<LedgerPanel>(portfolio, "ledger");
                var top = typeof(LedgerPanel).GetField("_top", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // The ledger's top clusters are private, so they are read through reflection.
                Assert.True(Ui.Until(() => ((System.Collections.Generic.List<LedgerCluster>)top.GetValue(ledger)).Any(c => c.Label == "Wallet balance" && c.Value == wallet)));
            }
        }
    }
}
