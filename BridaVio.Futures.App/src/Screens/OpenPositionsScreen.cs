using System;
using System.Collections.Generic;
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
    /// <summary>
    /// Open perpetual position management with close (market flat) and
    /// real-time mark price via IAppEvents.PriceTick.
    /// </summary>
    public class OpenPositionsScreen : ScreenBase
    {
        private IPositionTracker _positions;
        private ISignalTracker _signals;
        private IAppEvents _events;
        private IApplicationLogService _log;
        private IRuntimeStatusService _runtime;
        private IBinanceTradingService _binance;
        private readonly List<PositionCard> _cards = new List<PositionCard>();
        private readonly List<string> _cardSymbols = new List<string>();
        private readonly List<FuturesPosition> _openPositions = new List<FuturesPosition>();
        private decimal _mark;
        private bool _loading;
        private bool _reloadPending;

        public override string Title => "Open Positions";

        public OpenPositionsScreen()
        {
            InitializeComponent();
            detailPanel.CloseRequested += (s, e) => { detailPanel.Visible = false; };
        }

        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _positions = Get<IPositionTracker>();
            _signals = Get<ISignalTracker>();
            _events = Get<IAppEvents>();
            _log = Get<IApplicationLogService>();
            _runtime = Get<IRuntimeStatusService>();
            _binance = Get<IBinanceTradingService>();

            scroll.Resize += (s, e) => Relayout();

            _events.PriceTick += (s, p) =>
            {
                if (!IsHandleCreated || IsDisposed) { return; }
                BeginInvoke(new Action(() =>
                {
                    _mark = p;
                    if (_openPositions.Count == 0) { return; }
                    string tickSymbol = "BTCUSDT";                           // The price tick is BTCUSDT's price, as the status rail shows it.
                    for (int i = 0; i < _cards.Count && i < _cardSymbols.Count; i++)
                    {
                        if (string.Equals(_cardSymbols[i], tickSymbol, StringComparison.OrdinalIgnoreCase)) { _cards[i].SetMark(p); }
                    }
                }));
            };

            _events.PositionChanged += (s, pos) =>
            {
                if (!IsHandleCreated || IsDisposed) { return; }
                BeginInvoke(new Action(() => LoadAsync()));
            };
        }

        public override void OnShown()
        {
            LoadAsync();
        }

        private async Task LoadAsync()
        {
            if (_loading) { _reloadPending = true; return; }
            _loading = true;
            try
            {
                ShowLoadingMessage("Loading open positions...");

                var list = await _positions.GetOpenPositionsAsync();
                _openPositions.Clear();
                if (list != null) { _openPositions.AddRange(list.Where(p => p != null)); }

                if (_openPositions.Count > 0)
                {
                    string firstSymbol = _openPositions[0].Symbol;
                    try
                    {
                        decimal live = await _binance.GetPriceAsync(firstSymbol);
                        if (live > 0m) { _mark = live; }
                    }
                    catch (Exception ex)
                    {
                        _log.Emit(LogChannel.Info, "[OpenPositions] Initial price lookup failed for " + firstSymbol + ": " + ex.Message);
                    }
                }

                flowCards.SuspendLayout();
                try
                {
                    var oldControls = flowCards.Controls.Cast<Control>().ToList();
                    flowCards.Controls.Clear();
                    foreach (var oldControl in oldControls) { oldControl.Dispose(); }
                    _cards.Clear();
                    _cardSymbols.Clear();
                    DateTime now = DateTime.UtcNow;

                    foreach (var p in _openPositions)
                    {
                        var card = new PositionCard
                        {
                            Width = Math.Max(600, scroll.Width - 24 - 34),
                            Height = 276,
                            Margin = new Padding(0, 0, 0, 16)
                        };

                        decimal cardMark = p.MarkPrice;
                        if (_mark > 0m && string.Equals(p.Symbol, _openPositions[0].Symbol, StringComparison.OrdinalIgnoreCase))
                        {
                            cardMark = _mark;
                        }

                        try
                        {
                            decimal perSymbol = await _binance.GetPriceAsync(p.Symbol);
                            if (perSymbol > 0m) { cardMark = perSymbol; }
                        }
                        catch (Exception ex)
                        {
                            _log.Emit(LogChannel.Info, "[OpenPositions] Price lookup failed for " + p.Symbol + ": " + ex.Message);
                        }

                        card.Bind(p, cardMark > 0m ? (decimal?)cardMark : null, now);
                        if (cardMark > 0m) { card.SetMark(cardMark); }

                        FuturesPosition captured = p;

                        card.ViewSignalClicked += async (s, e) =>
                        {
                            if (!captured.SignalId.HasValue)
                            {
                                _log.Emit(LogChannel.Info, "[OpenPositions] Position " + captured.Symbol + " has no SignalId.");
                                return;
                            }
                            if (_signals == null)
                            {
                                _log.Emit(LogChannel.Info, "[OpenPositions] ISignalTracker is not available.");
                                return;
                            }
                            try
                            {
                                AdvisorySignal sig = await _signals.GetSignalAsync(captured.SignalId.Value);
                                if (sig == null)
                                {
                                    _log.Emit(LogChannel.Info, "[OpenPositions] Signal not found: " + captured.SignalId.Value);
                                    return;
                                }
                                detailPanel.Bind(sig);
                                detailPanel.Visible = true;
                                ThemeCascade.Apply(detailPanel);
                            }
                            catch (Exception ex)
                            {
                                _log.Emit(LogChannel.Error, "[OpenPositions] Could not load signal " + captured.SignalId.Value + ": " + ex.Message);
                            }
                        };

                        card.CloseClicked += async (s, e) =>
                        {
                            await ClosePositionAsync(captured);
                        };

                        flowCards.Controls.Add(card);
                        _cards.Add(card);
                        _cardSymbols.Add(p.Symbol);
                    }

                    if (_openPositions.Count == 0)
                    {
                        var empty = new PositionCard
                        {
                            Width = Math.Max(600, scroll.Width - 58),
                            Height = 120
                        };
                        flowCards.Controls.Add(empty);
                    }
                }
                finally
                {
                    flowCards.ResumeLayout();
                }

                lblSubtitle.Text = (_openPositions.Count == 1 ? "1 open position" : (_openPositions.Count + " open positions"))
                                   + (_openPositions.Count > 0 ? " · " + string.Join(", ", _openPositions.Select(p => p.Symbol).Distinct()) + " perpetual" : "");

                ThemeCascade.Apply(flowCards);

                foreach (var p in _openPositions)
                {
                    _log.Emit(
                        LogChannel.Info,
                        "[OpenPositions] " + p.Symbol + " " + p.Side.ToString() +
                        " | Entry=" + p.EntryPrice +
                        " | Mark=" + p.MarkPrice +
                        " | Qty=" + p.Quantity +
                        " | Lev=" + p.Leverage +
                        " | Margin=" + p.Margin +
                        " | Liq=" + p.LiquidationPrice +
                        " | HardSL=" + p.HardStopLoss +
                        " | SoftSL=" + p.SoftStopLoss +
                        " | TP1=" + p.TakeProfit1 +
                        " | TP2=" + p.TakeProfit2 +
                        " | uPnL=" + p.UnrealizedPnl +
                        " | SignalId=" + (p.SignalId.HasValue ? p.SignalId.Value.ToString() : "null"));
                }
            }
            catch (Exception ex)
            {
                _log.Emit(LogChannel.Error, "Open positions load: " + ex);
            }
            finally
            {
                _loading = false;
                HideLoading();
            }
            if (_reloadPending)
            {
                _reloadPending = false;
                await LoadAsync();
            }
        }

        private async Task ClosePositionAsync(FuturesPosition p)
        {
            decimal mark = _mark > 0m && string.Equals(p.Symbol, "BTCUSDT", StringComparison.OrdinalIgnoreCase) ? _mark : p.MarkPrice;
            if (mark <= 0m)
            {
                try { mark = await _binance.GetPriceAsync(p.Symbol); } catch { }
            }

            using (var dlg = new ClosePositionDialog(p, mark))
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) { return; }
            }

            try
            {
                ManualOrderResult r = await _binance.ClosePositionAsync(p.Id);
                _log.Emit(r.Accepted ? LogChannel.Execution : LogChannel.Error,
                    "Close " + p.Symbol + " " + p.Side.ToString().ToUpperInvariant()
                    + (r.Accepted ? " → " + r.Message + " @ " + Theme.Money(r.FillPrice, false, 2) : " failed: " + r.Message));

                if (!r.Accepted)
                {
                    MessageBox.Show(FindForm(), r.Message, "Close position", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                await LoadAsync();
            }
            catch (Exception ex)
            {
                _log.Emit(LogChannel.Error, "Close position failed: " + ex.Message);
            }
        }

        private void Relayout()
        {
            int w = Math.Max(600, scroll.Width - 58);
            foreach (Control c in flowCards.Controls) { c.Width = w; }
        }

        protected override void Dispose(bool disposing) { if (disposing && (components != null)) components.Dispose(); base.Dispose(disposing); }
        #region Designer Code - DO NOT EDIT
        private System.ComponentModel.IContainer components = null;
        private Panel panelHeader;
        private Label lblSubtitle;
        private Label lblTitle;
        private DetailPanel detailPanel;
        private ScrollPanel scroll;
        private FlowLayoutPanel flowCards;

        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.detailPanel = new BridaVio.Futures.UI.Controls.DetailPanel();
            this.scroll = new BridaVio.Futures.UI.Controls.ScrollPanel();
            this.flowCards = new System.Windows.Forms.FlowLayoutPanel();
            this.panelHeader.SuspendLayout();
            this.scroll.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelHeader
            // 
            this.panelHeader.Controls.Add(this.lblSubtitle);
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(1856, 72);
            this.panelHeader.TabIndex = 0;
            // 
            // lblSubtitle
            // 
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new System.Drawing.Point(24, 42);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(276, 20);
            this.lblSubtitle.TabIndex = 1;
            this.lblSubtitle.Tag = "caption";
            this.lblSubtitle.Text = "1 open position - BTCUSDT perpetual";
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(116, 20);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Open Positions";
            // 
            // detailPanel
            // 
            this.detailPanel.Dock = System.Windows.Forms.DockStyle.Right;
            this.detailPanel.Location = new System.Drawing.Point(1536, 72);
            this.detailPanel.Name = "detailPanel";
            this.detailPanel.Size = new System.Drawing.Size(320, 768);
            this.detailPanel.TabIndex = 1;
            this.detailPanel.Visible = false;
            // 
            // scroll
            // 
            this.scroll.Controls.Add(this.flowCards);
            this.scroll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.scroll.Location = new System.Drawing.Point(0, 72);
            this.scroll.Name = "scroll";
            this.scroll.Size = new System.Drawing.Size(1536, 768);
            this.scroll.TabIndex = 2;
            // 
            // flowCards
            // 
            this.flowCards.AutoSize = true;
            this.flowCards.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowCards.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowCards.Location = new System.Drawing.Point(24, 0);
            this.flowCards.Name = "flowCards";
            this.flowCards.Padding = new System.Windows.Forms.Padding(0, 0, 0, 16);
            this.flowCards.Size = new System.Drawing.Size(1502, 16);
            this.flowCards.TabIndex = 0;
            this.flowCards.WrapContents = false;
            // 
            // OpenPositionsScreen
            // 
            this.Controls.Add(this.scroll);
            this.Controls.Add(this.detailPanel);
            this.Controls.Add(this.panelHeader);
            this.Name = "OpenPositionsScreen";
            this.Size = new System.Drawing.Size(1856, 840);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            this.scroll.ResumeLayout(false);
            this.scroll.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
