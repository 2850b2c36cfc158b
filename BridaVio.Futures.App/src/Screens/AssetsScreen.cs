/*
 * Loads futures wallet balances and a portfolio summary from the trading service, then fills the
 * allocation donut and a balances grid ending in a Total row. Loading runs when the screen is
 * shown and again on theme changes, so palette colours are re-applied. Any load failure is logged
 * to the error channel and leaves the previous display in place.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BridaVio.Futures.UI;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;
namespace BridaVio.Futures.App.Screens
{
    public partial class AssetsScreen : ScreenBase
    {
        private IBinanceTradingService _binance;
        private IApplicationLogService _log;
        private IAppEvents _events;
        public override string Title { get { return "Assets"; } }
        /// <summary>
        /// Column order must match the order of values in each row array built in LoadAsync.
        /// </summary>
        public AssetsScreen() { InitializeComponent(); gridBalances.SetColumns(new GridColumn("Asset", "Asset", 100, GridColumnKind.Text), new GridColumn("Wallet", "Wallet balance", 140, GridColumnKind.Money), new GridColumn("Avail", "Available", 140, GridColumnKind.Money), new GridColumn("Margin", "In margin", 140, GridColumnKind.Money), new GridColumn("Upnl", "Unrealized PnL", 140, GridColumnKind.Pnl), new GridColumn("Usd", "USD value", 140, GridColumnKind.Money, true)); }
        /// <summary>
        /// The services are resolved here, so this must run before OnShown. A theme change reloads
        /// only a visible screen whose handle exists, because BeginInvoke needs a window handle.
        /// </summary>
        public override void Initialize(IServiceProvider services) { base.Initialize(services); _binance = Get<IBinanceTradingService>(); _log = Get<IApplicationLogService>(); _events = Get<IAppEvents>(); _events.ThemeChanged += (s, m) => { if (Visible && IsHandleCreated) BeginInvoke(new Action(() => LoadAsync())); }; }
        public override void OnShown() { LoadAsync(); }
        private async Task LoadAsync()
        {
            try
            {
                var assets = await _binance.GetBalancesAsync(); var p = await _binance.GetPortfolioSummaryAsync();
                var pal = Theme.Current;
                donut.Subtitle = "of equity " + Theme.Money(p.Equity);
                // Negative unrealized PnL is clamped to zero for the slice size, while the legend
                // shows the signed value; -50 gives an empty slice and a legend of -50.
                donut.Bind(new[] { Tuple.Create("Free", (double)p.Available, pal.Accent), Tuple.Create("In margin", (double)p.MarginUsed, pal.Neutral), Tuple.Create("Unrealized", (double)Math.Max(0, p.UnrealizedPnl), pal.Positive) }, "Free " + Theme.Money(p.Available) + " (amber) · in margin " + Theme.Money(p.MarginUsed) + " (neutral) · unrealized " + Theme.Money(p.UnrealizedPnl, true) + " (green)");
                // BTC amounts show three decimals rather than money format, and a zero BTC PnL
                // shows a dash.
                var rows = assets.Select(a => new object[] { a.Asset, a.Asset == "BTC" ? a.WalletBalance.ToString("0.000") : Theme.Money(a.WalletBalance), a.Asset == "BTC" ? a.Available.ToString("0.000") : Theme.Money(a.Available), a.Asset == "BTC" ? a.InMargin.ToString("0.000") : Theme.Money(a.InMargin), (a.UnrealizedPnl == 0 && a.Asset == "BTC") ? "—" : (object)a.UnrealizedPnl, Theme.Money(a.UsdValue) }).ToList();
                // Wallet total is USD value minus unrealized PnL: USDT 1000 with PnL 20 plus BTC
                // 500 gives 1480. Available and margin totals count USDT rows only.
                rows.Add(new object[] { "Total", Theme.Money(assets.Sum(a => a.UsdValue - a.UnrealizedPnl)), Theme.Money(assets.Sum(a => a.Asset == "USDT" ? a.Available : 0)), Theme.Money(assets.Sum(a => a.Asset == "USDT" ? a.InMargin : 0)), assets.Sum(a => a.UnrealizedPnl), Theme.Money(assets.Sum(a => a.UsdValue)) });
                gridBalances.SetRows(rows);
            }
            catch (Exception ex) { _log.Emit(LogChannel.Error, "Assets: " + ex.Message); }
        }
    }
}
