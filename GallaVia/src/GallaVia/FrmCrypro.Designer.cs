using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using LiveCharts.Wpf;
using LiveCharts;
using Logger = MeldaNo.Logger;
using Brushes = System.Windows.Media.Brushes;
using LiveCharts.WinForms;
using CryptoExchange.Net.Interfaces;
using BridaVio.Advisory;
namespace GallaVia {
	partial class FrmCrypro {

		#region ------- UI CONTROLS -------

		// FrmCrypro.Designer.cs

		private void mInitToolTip()
		{

			void BindHover(Control c, string hint)
			{
			}

			// --- Wire up Help strings for all common controls ---
			mInitHelp();

			// --- ToolTips ---
			toolTip1.AutoPopDelay = 5000;  // How long the tooltip stays visible
			toolTip1.InitialDelay = 500;   // Wait before showing
			toolTip1.ReshowDelay = 200;    // Delay before showing another tip
			toolTip1.ShowAlways = true;    // Show even if form is not active

			// --- Tooltips ---
			toolTip1.SetToolTip(btnStart, "Start the trading service using the current settings.");
			toolTip1.SetToolTip(btnStop, "Stop the trading service safely.");
			toolTip1.SetToolTip(tbcSettings, "Configure exchange keys, strategy, risk, and app preferences.");
			toolTip1.SetToolTip(btnLogin, "Sign in to your account.");
			toolTip1.SetToolTip(btnUploadLicKey, "Upload a license file to activate the app.");
			toolTip1.SetToolTip(btnGetLicKey, "Generate your device key for licensing.");
			toolTip1.SetToolTip(btnInvite, "Share your referral link with a friend.");
			toolTip1.SetToolTip(txtMaxCashInvest, "Maximun amount of cash to invest from your USDT account");
			toolTip1.SetToolTip(btnSaveConfig, "Save the Current Trading Configuration & threshold - like BuyThreshold");
			toolTip1.SetToolTip(btnUpdatePortfolio, "Update the current Porfolio ROI in the Dashboard");
			toolTip1.SetToolTip(txtCurrentSymbol, "Set the Crypto Symbol use for Trading e.g BTCUSDT");

			// extra responsiveness when using arrow keys / mouse
			BindHover(btnStart, "Launches the background trading engine with your active strategy and risk settings.");
			BindHover(btnStop, "Gracefully stops open workers and prevents new orders from being placed.");
			BindHover(tbcSettings, "Manage API keys, strategy parameters, position sizing, and general options.");

			BindHover(btnLogin, "Authenticates your user and unlocks licensed features.");
			BindHover(btnUploadLicKey, "Select a .lic file to validate and activate your license.");
			BindHover(btnGetLicKey, "Copies a machine fingerprint key to request or bind a license.");
			BindHover(btnInvite, "Copies your referral link or opens the invite dialog.");

			BindHover(txtMaxCashInvest, "Maximun amount of cash to invest from your USDT account");

			// Optional accessibility names (nice to have for readers / keyboard users)
			btnStart.AccessibleName = "Start Service";
			btnStart.AccessibleDescription = "Starts the automated trading service with the current configuration.";
			btnStop.AccessibleName = "Stop Service";
			btnStop.AccessibleDescription = "Stops the automated trading service and prevents additional trades.";
			tbcSettings.AccessibleDescription =
				"Configuration pages for API credentials, strategy parameters, and application preferences.";
			btnLogin.AccessibleDescription = "Opens the sign-in dialog and authenticates your account.";
			btnUploadLicKey.AccessibleDescription = "Uploads a license file to activate the application.";
			btnGetLicKey.AccessibleDescription = "Generates and displays the device identifier needed to request a license.";
			btnInvite.AccessibleDescription = "Provides a referral link for inviting new users.";
			toolTip1.SetToolTip(btnBuyNow, "Do a Direct Buy out at the current market Price.");
			toolTip1.SetToolTip(btnSell, "Do a Direct Sell out at the current market Price.");
			toolTip1.SetToolTip(
				btnSimulateBackTesting, "Simulate past trades using historical prices and your current strategy to estimate performance.");

		}
		private void mInitHelp()
		{
			// Helper to set ONE line of text
			void SetHelp(Control c, string help)
			{
				if (c == null) return;
				helpProvider1.SetShowHelp(c, true);
				helpProvider1.SetHelpString(c, help);
			}


			// --- Header actions ---
			SetHelp(btnStart,
				"Start Service\n" +
				"• Launches the automated trading engine with current settings.\n" +
				"• Checks API keys, balances, and connectivity before starting.\n" +
				"Tips:\n• Verify symbol, position size, and risk controls.\n• Keep the dashboard open to monitor first orders."
			);

			SetHelp(btnStop,
				"Stop Service\n" +
				"• Gracefully halts workers and prevents new orders.\n" +
				"• Attempts to finish in-flight tasks safely.\n" +
				"Note:\n• Stopping does not auto-close open exchange positions."
			);

			// --- Tabs ---
			SetHelp(tbcSettings,
				"Settings\n" +
				"• Configure API keys, strategy parameters, risk limits, and app preferences.\n" +
				"• Set slippage, fees, and data sources.\n" +
				"Tip: Save changes (Ctrl+S) and restart the service to apply."
			);

			// --- License / account row ---
			SetHelp(btnLogin,
				"Login\n" +
				"• Authenticate your account to unlock licensed features.\n" +
				"• Supports email + password; .\n" +
				"Note: Licenses are bound to your device key."
			);

			SetHelp(btnUploadLicKey,
				"Upload License\n" +
				"• Select a .lic file to activate or renew your license.\n" +
				"• Validates signature and license terms.\n" +
				"Tip: Keep a backup of your license file."
			);

			SetHelp(btnGetLicKey,
				"Get License Key \n" +
				"• Get a valid authenticated license for trading.\n" +
				"• License will be fetch from License Server if available for download.\n" +
				"Note: Changing hardware can alter this key."
			);

			SetHelp(btnInvite,
				"Invite a Friend\n" +
				"• Get and share your referral link.\n" +
				"• Track successful activations for rewards.\n" +
				"Tip: Make sure you’re logged in to personalize the link."
			);

			// --- Settings › Trading/Risk (based on your tab names/controls) ---
			SetHelp(txtMaxCashInvest,
				"Max Cash to Invest (USDT)\n" +
				"• Upper limit per trade or per position (per your settings).\n" +
				"• Helps cap exposure and enforce risk budgets.\n" +
				"Tip: Align with daily loss limits and portfolio size."
			);

			SetHelp(btnSaveConfig,
				"Save Configuration\n" +
				"• Persists current strategy, thresholds (e.g., BuyThreshold), and risk settings.\n" +
				"• Applies on next service start or explicit reload.\n" +
				"Tip: Use versioned profiles for A/B tests."
			);

			// --- Dashboard quick actions ---
			SetHelp(btnUpdatePortfolio,
				"Update Portfolio\n" +
				"• Refreshes balances, holdings, and realized/unrealized P&L.\n" +
				"• Recomputes ROI on the dashboard.\n" +
				"Tip: Run after deposits/withdrawals or major trades."
			);

			SetHelp(txtCurrentSymbol,
				"Trading Symbol\n" +
				"• Set the active market, e.g., BTCUSDT or ETHUSDT.\n" +
				"• Affects signals, orders, and charts.\n" +
				"Note: Ensure symbol exists on your selected exchange."
			);

			SetHelp(btnBuyNow,
				"Buy Now (Market)\n" +
				"• Places an immediate market buy at current price.\n" +
				"• Uses position sizing from your risk settings.\n" +
				"Warning: Market orders can incur slippage."
			);

			SetHelp(btnSell,
				"Sell Now (Market)\n" +
				"• Places an immediate market sell at current price.\n" +
				"• Can close or reduce an open position.\n" +
				"Tip: Use limit orders if you need price control."
			);
			SetHelp(btnSimulateBackTesting,
			"Backtest (Historical Simulation)\n" +
			"• Runs your current strategy on historical OHLCV data.\n" +
			"• Outputs P&L, win rate, max drawdown, trade count, equity curve.\n" +
			"• Applies fees/slippage if configured.\n" +
			"Note: Backtests estimate past performance—not future results.");

			// --- UI status helpers (optional but handy) ---
			helpProvider1.SetShowHelp(this, true); // standard F1 help on the form
			helpProvider1.SetHelpString(this, "Help\n" +
				"• Press F1 on any control for context help.\n" +
				"• Start in Settings: add API keys, set risk, choose symbol.\n" +
				"• Use Backtest to validate changes before trading live.");
		}

		#endregion



		#region FUNCTIONS
		private LiveCharts.WinForms.CartesianChart mCreateFuturesChart()
		{
			var ch = new LiveCharts.WinForms.CartesianChart
			{
				Dock = DockStyle.Fill,
				Visible = true,
				MinimumSize = new Size(150, 100),
				Margin = new Padding(2),
				BackColor = Color.WhiteSmoke,
				DisableAnimations = true,
				Hoverable = true,
				LegendLocation = LiveCharts.LegendLocation.None
			};
			return ch;
		}
		private LiveCharts.WinForms.CartesianChart mCreateFuturesChartOld()
		{
			return new LiveCharts.WinForms.CartesianChart
			{
				Dock = DockStyle.Fill,
				Margin = new Padding(6),
				BackColor = Color.White,
				DisableAnimations = true,       // ensures UI refresh on each update
				Hoverable = true,
				DataTooltip = new LiveCharts.Wpf.DefaultTooltip(),
				LegendLocation = LiveCharts.LegendLocation.None
			};
		}
		private Control mCreateChartContainer(string title, LiveCharts.WinForms.CartesianChart chart)
		{
			Panel panel = new Panel
			{
				Dock = DockStyle.Fill,
				Visible = true,
				Margin = new Padding(4),
				Padding = new Padding(2),
				MinimumSize = new Size(200, 150),
				BackColor = Color.White,
				BorderStyle = BorderStyle.FixedSingle
			};

			Label lbl = new Label
			{
				Text = title,
				Dock = DockStyle.Top,
				Height = 30,
				Font = new Font("Segoe UI", 9, FontStyle.Bold),
				TextAlign = ContentAlignment.MiddleLeft,
				Padding = new Padding(6, 0, 0, 0),
				BackColor = Color.Gainsboro
			};

			chart.Dock = DockStyle.Fill;

			panel.Controls.Add(chart);
			panel.Controls.Add(lbl);

			// bring panel to front so labels are visible over chart
			chart.BringToFront();
			lbl.BringToFront();

			return panel;
		}
		private Control mCreateChartContainerOld(string title, LiveCharts.WinForms.CartesianChart chart)
		{
			Panel panel = new Panel
			{
				Dock = DockStyle.Fill,
				Margin = new Padding(6),
				BackColor = Color.White,
				BorderStyle = BorderStyle.FixedSingle
			};

			Label lbl = new Label
			{
				Text = title,
				Dock = DockStyle.Top,
				Height = 32,
				Font = new Font("Segoe UI", 10, FontStyle.Bold),
				TextAlign = ContentAlignment.MiddleLeft,
				Padding = new Padding(8, 0, 0, 0),
				BackColor = Color.White
			};

			chart.Dock = DockStyle.Fill;
			chart.Margin = new Padding(0);

			panel.Controls.Add(chart);
			panel.Controls.Add(lbl);

			// Make sure label stays above chart
			lbl.BringToFront();

			return panel;
		}
		private void mInitializeFuturesAnalyticsCharts()
		{
			if (pnlFutureAnalytics == null)
			{
				Logger.TLogger.mLog("[Charts] pnlFutureAnalytics is NULL.");
				return;
			}


			Logger.TLogger.mLog($"[Charts] Parent before init: " +
			$"Visible={pnlFutureAnalytics.Visible}, " +
			$"Width={pnlFutureAnalytics.Width}, " +
			$"Height={pnlFutureAnalytics.Height}");

			pnlFutureAnalytics.SuspendLayout();

			try
			{
				pnlFutureAnalytics.Controls.Clear();

				var layout = new TableLayoutPanel
				{
					Name = "tblFuturesAnalytics",
					Dock = DockStyle.Fill,
					Visible = true,
					AutoSize = false,
					ColumnCount = 2,
					RowCount = 3,
					Margin = new Padding(0),
					Padding = new Padding(5),
					CellBorderStyle = TableLayoutPanelCellBorderStyle.Single
				};

				layout.ColumnStyles.Clear();
				layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
				layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

				layout.RowStyles.Clear();
				layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
				layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
				layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.34f));

				cartFutureEquity = mCreateFuturesChart();
				cartFutureDrawdown = mCreateFuturesChart();
				cartFuturePnL = mCreateFuturesChart();
				cartFutureTrades = mCreateFuturesChart();
				cartFutureROI = mCreateFuturesChart();
				cartFutureROI2 = mCreateFuturesChart();
				cartFutureDirection = mCreateFuturesChart();

				cartFutureEquity.Name = "cartFutureEquity";
				cartFutureDrawdown.Name = "cartFutureDrawdown";
				cartFuturePnL.Name = "cartFuturePnL";
				cartFutureTrades.Name = "cartFutureTrades";
				cartFutureROI.Name = "cartFutureROI";
				cartFutureROI2.Name = "cartFutureROI";
				cartFutureDirection.Name = "cartFutureDirection";

				Control pEquity = mCreateChartContainer("Cumulative PnL / Equity Curve", cartFutureEquity);
				Control pDrawdown = mCreateChartContainer("Drawdown", cartFutureDrawdown);
				Control pPnL = mCreateChartContainer("PnL per Trade", cartFuturePnL);
				Control pTrades = mCreateChartContainer("Entry / Exit Movement", cartFutureTrades);
				Control pROI = mCreateChartContainer("ROI per Trade", cartFutureROI);
				Control pROI2 = mCreateChartContainer("ROI per Trade", cartFutureROI2);
				Control pDirection = mCreateChartContainer("LONG vs SHORT Performance", cartFutureDirection);

				layout.Controls.Add(pEquity, 0, 0);
				layout.Controls.Add(pDrawdown, 1, 0);
				layout.Controls.Add(pPnL, 0, 1);
				layout.Controls.Add(pTrades, 1, 1);
				layout.Controls.Add(pROI, 0, 2);
				layout.Controls.Add(pDirection, 1, 2);

				pnlFutureAnalytics.Controls.Add(layout);
				pnlGraphFutFront.Controls.Add(pROI2);

				layout.BringToFront();
				pROI2.BringToFront();
				pnlFutureAnalytics.Visible = true;
				pnlFutureAnalytics.BringToFront();


				pnlGraphFutFront.Visible = true;
				pnlGraphFutFront.BringToFront();
				Logger.TLogger.mLog($"[Charts] Layout added. " +
					$"Parent={pnlFutureAnalytics.Width}x{pnlFutureAnalytics.Height}, " +
					$"Layout={layout.Width}x{layout.Height}");
			}
			finally
			{
				pnlFutureAnalytics.ResumeLayout(true);
				pnlFutureAnalytics.PerformLayout();
				pnlGraphFutFront.ResumeLayout(true);
				pnlGraphFutFront.PerformLayout();

			}
		}
		private void mInitializeFuturesAnalyticsChartsOld()
		{
			if (pnlFutureAnalytics == null)
				return;

			pnlFutureAnalytics.SuspendLayout();
			try
			{
				pnlFutureAnalytics.Controls.Clear();

				TableLayoutPanel layout = new TableLayoutPanel
				{
					Dock = DockStyle.Fill,
					Margin = new Padding(0),
					Padding = new Padding(4),
					ColumnCount = 2,
					RowCount = 3,
					BackColor = Color.Gainsboro
				};

				layout.ColumnStyles.Clear();
				layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
				layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

				layout.RowStyles.Clear();
				layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
				layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
				layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.34f));

				cartFutureEquity = mCreateFuturesChart();
				cartFutureDrawdown = mCreateFuturesChart();
				cartFuturePnL = mCreateFuturesChart();
				cartFutureTrades = mCreateFuturesChart();
				cartFutureROI = mCreateFuturesChart();
				cartFutureDirection = mCreateFuturesChart();

				Control pEquity = mCreateChartContainer("Cumulative PnL / Equity Curve", cartFutureEquity);
				Control pDrawdown = mCreateChartContainer("Drawdown", cartFutureDrawdown);
				Control pPnL = mCreateChartContainer("PnL per Trade", cartFuturePnL);
				Control pTrades = mCreateChartContainer("Entry / Exit Movement", cartFutureTrades);
				Control pROI = mCreateChartContainer("ROI per Trade", cartFutureROI);
				Control pDirection = mCreateChartContainer("LONG vs SHORT Performance", cartFutureDirection);

				layout.Controls.Add(pEquity, 0, 0);
				layout.Controls.Add(pDrawdown, 1, 0);
				layout.Controls.Add(pPnL, 0, 1);
				layout.Controls.Add(pTrades, 1, 1);
				layout.Controls.Add(pROI, 0, 2);
				layout.Controls.Add(pDirection, 1, 2);

				pnlFutureAnalytics.Controls.Add(layout);
			}
			finally
			{
				pnlFutureAnalytics.ResumeLayout();
			}
		}
		private void mRefreshFuturesAnalyticsCharts()
		{
			if (_botCtrl == null || _botCtrl.FuturesTracker == null || _botCtrl.FuturesTracker.Positions == null)
				return;

			IReadOnlyList<TFuturesPositionRecord> trades = _botCtrl.FuturesTracker.Positions;
			var idx = cboPerfWindow.SelectedIndex;
			int window = mGetPerformanceWindow(idx);

			BridaVio.Analytics.TFuturesTradeAnalytics.BuildTradeMovementChart(cartFutureTrades, trades, window);
			BridaVio.Analytics.TFuturesTradeAnalytics.BuildPnlChart(cartFuturePnL, trades, window);
			BridaVio.Analytics.TFuturesTradeAnalytics.BuildCumulativePnlChart(cartFutureEquity, trades, window);
			BridaVio.Analytics.TFuturesTradeAnalytics.BuildDrawdownChart(cartFutureDrawdown, trades, window);
			BridaVio.Analytics.TFuturesTradeAnalytics.BuildRoiChart(cartFutureROI,trades, window);
			BridaVio.Analytics.TFuturesTradeAnalytics.BuildRoiChart(cartFutureROI2, trades, window);
			BridaVio.Analytics.TFuturesTradeAnalytics.BuildDirectionPnlChart(cartFutureDirection, trades, window);

			mUpdatePerformanceWindowStatus(idx);
		}
		/// <summary>
		/// Updates the futures price line chart and draws Entry/Exit BuySection and SellSection lines
		/// based on the supplied advisory result.
		/// </summary>
		private void mUpdateFuturePriceChart(IReadOnlyList<TCandle> candles, TAdvisoryResult res)
		{
			if (candles == null || candles.Count == 0)
				return;

			// --------------------------------------------------
			// Populate price values
			// --------------------------------------------------
			FutPriceValues.Clear();
			var labels = new List<string>();

			foreach (var candle in candles)
			{
				FutPriceValues.Add((double)candle.Close);
				labels.Add(candle.Time.ToString("HH:mm"));
			}

			FuturePrice.AxisX[0].Labels = labels;

			// --------------------------------------------------
			// Draw Entry (BuySection) and Exit (SellSection) lines
			// --------------------------------------------------
			if (res != null && res.Recommendation != "NO TRADE")
			{
				FutbuySection.FromValue = FutbuySection.ToValue = (double)res.Entry;
				FutsellSection.FromValue = FutsellSection.ToValue = (double)res.StopLoss;
			}
			else
			{
				FutbuySection.FromValue = FutbuySection.ToValue = double.NaN;
				FutsellSection.FromValue = FutsellSection.ToValue = double.NaN;
			}

			FuturePrice.Update(true, true);
			pnlFutureGraphPrice.SuspendLayout();
			pnlFutureGraphPrice.ResumeLayout();
		}
		// Optional: a light style if you want a dark grid inside dark tabs
		private void mStyleDarkGrid(DataGridView grid)
		{
			grid.EnableHeadersVisualStyles = false;
			grid.BorderStyle = BorderStyle.None;
			grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
			grid.BackgroundColor = Color.FromArgb(32, 32, 47);
			grid.GridColor = Color.FromArgb(60, 60, 70);

			grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(45, 45, 65);
			grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.Gainsboro;
			grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
			grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;

			grid.DefaultCellStyle.BackColor = Color.FromArgb(40, 40, 55);
			grid.DefaultCellStyle.ForeColor = Color.WhiteSmoke;
			grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 90, 140);
			grid.DefaultCellStyle.SelectionForeColor = Color.White;

			grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(45, 45, 65);
			grid.AlternatingRowsDefaultCellStyle.ForeColor = Color.WhiteSmoke;
			grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 90, 140);
			grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.White;

			grid.RowHeadersVisible = false;
			grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			grid.MultiSelect = false;

		}
		private void mInitFuturePriceChart()
		{
			FuturePrice = new LiveCharts.WinForms.CartesianChart
			{
				Dock = DockStyle.Fill,
				Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 32, 47))
			};

			// Price line
			var series = new LineSeries
			{
				Title = "Close Price",
				Values = FutPriceValues,
				Stroke = Brushes.DeepSkyBlue,
				Fill = Brushes.Transparent,
				StrokeThickness = 2,
				PointGeometry = null
			};

			FuturePrice.Series = new SeriesCollection { series };

			// X Axis
			FuturePrice.AxisX.Add(new Axis
			{
				Title = "Time",
				Labels = new List<string>(),
				LabelsRotation = 0,
				Foreground = Brushes.LightGray
			});

			// Y Axis
			FuturePrice.AxisY.Add(new Axis
			{
				Title = "Price (USDT)",
				LabelFormatter = value => value.ToString("N2"),
				Foreground = Brushes.LightGray
			});

			FutbuySection = new AxisSection
			{
				FromValue = 0,
				ToValue = 0,
				Stroke = Brushes.LimeGreen,
				StrokeThickness = 2,
				SectionWidth = 0
			};

			FutsellSection = new AxisSection
			{
				FromValue = 0,
				ToValue = 0,
				Stroke = Brushes.Red,
				StrokeThickness = 2,
				SectionWidth = 0
			};

			FuturePrice.AxisY[0].Sections = new SectionsCollection
{
	FutbuySection,
	FutsellSection
};
			pnlFutureGraphPrice.SuspendLayout();
			pnlFutureGraphPrice.Controls.Add(FuturePrice);
			pnlFutureGraphPrice.ResumeLayout();
		}
		private void mInitializePriceChart()
		{
			buySection = new AxisSection { Value = 0, Stroke = Brushes.Green, StrokeThickness = 2, SectionWidth = 0 };
			sellSection = new AxisSection { Value = 0, Stroke = Brushes.Red, StrokeThickness = 2, SectionWidth = 0 };

			PriceChart = new LiveCharts.WinForms.CartesianChart
			{
				Dock = DockStyle.Fill,
				Series = new SeriesCollection
				{
					new LiveCharts.Wpf.LineSeries
					{
						Title = "BTC/USDT",
						Values = PriceValues,
						PointGeometry = DefaultGeometries.Circle,
						PointGeometrySize = 6
					}
				},
				AxisX = new AxesCollection
				{
					new LiveCharts.Wpf.Axis
					{
						Title = "Index",
						LabelsRotation = 0
					}
				},
				AxisY = new AxesCollection
				{
					new LiveCharts.Wpf.Axis
					{
						Title = "Price",
						LabelFormatter = val => "$" + val
					}
				}
			};
		}
		private static string mToActionString(TradeSide side)
		{
			// Convert our TradeSide enum into "Buy"/"Sell" for the UI + history
			return side switch
			{
				TradeSide.Sell => "Sell",
				_ => "Buy"
			};
		}
		private static string mToActionString(TFuturesSide side)
		{
			// Convert our TFuturesSide enum into "Long"/"Short" for the UI + history
			return side switch
			{
				TFuturesSide.Long => "Long",
				_ => "Short"
			};
		}
		private async void mServiceProcess(object sender, EventArgs e)
		{
			if (_isProcessing)
				return;

			try
			{
				_isProcessing = true;

				if (licenseManager.BridaVioUser?.LicenseInfo?.ValidLicense != true)
				{
					Logger.TLogger.mLog("Invalid License detected. Please request for a valid license to use the system");
					return;
				}

				if (_first_run)
				{
					_botCtrl.Trades.mLoad();
					_first_run = false;
				}

				var cp = await _botCtrl.mCheckPrice(txtCurrentSymbol.Text);

				txtSymbolPrice.Text = cp.Value.ToString("N10");

				_botCtrl.MaxAllowTradesPerDay = (int)nMaxTradePerDay.Value;

				decimal vol = 0;
				decimal.TryParse(txtVolatilityThreshold.Text, out vol);
				_botCtrl.VolatilityThreshold = vol;

				decimal position = decimal.Parse(txtPositionSizeUSD.Text);
				decimal max_cash = decimal.Parse(txtMaxCashInvest.Text);

				_botCtrl.mSetPositionSizeUSD(position);
				_botCtrl.MaxCashInvestment = max_cash;

				#region INITIALIZE CASH 
				decimal bal = _botCtrl.PriceTracker.CurrentBalance;

				if (bal == decimal.Zero)
				{
					_botCtrl.PriceTracker.CurrentBalance = max_cash;
					_botCtrl.PriceTracker.OriginalInvestment = max_cash;
				}
				#endregion

				decimal cost = 0;
				decimal.TryParse(txtCryptoPlatCost.Text, out cost);
				_botCtrl.CryptoPlatformCost = cost;

				// Sell
				bool sellExecuted = false;
				int count = 0;

				bool dcaExecuted = false;
				if (_botCtrl.Trades.mHasReachedDailyTradeLimit(_botCtrl.MaxAllowTradesPerDay, out count))
				{
					mShowTradeLimitNotification();
				}
				else
				{
					var (executed, remaining) =
					await _botCtrl.mFullFillDCAV2(
						txtCurrentSymbol.Text,
						false,
						0m,
						DateTime.UtcNow.Ticks,
						3,
						2000);

					dcaExecuted = executed;
				}

				var (spotSellExecuted, spotSellRemaining, _) = await _botCtrl.mFullFillTakeProfitV2(
					txtCurrentSymbol.Text, false, 0m, 3, 2000);
				sellExecuted = spotSellExecuted;

				bool stopLossTriggered = await _botCtrl.mCheckStopLoss(txtCurrentSymbol.Text);
				bool trailingTriggered = await _botCtrl.mCheckTrailing(txtCurrentSymbol.Text);


				UpdatePriceFeedBuySellChart(
					_botCtrl.PriceTracker.GetPriceHistoryAll(),
					_botCtrl.PriceTracker.GetBuyEvents(),
					_botCtrl.PriceTracker.GetSellEvents());

				if (dcaExecuted || sellExecuted || stopLossTriggered || trailingTriggered)
				{
					LevelStorage.mSaveDcaSell(_botCtrl.DcaSelldata);
					LevelStorage.mSaveStopLoss(_botCtrl.StopLossService.StopLosses);
					LevelStorage.mSaveTrailStop(_botCtrl.TrailingStopService.TrailingStops);
				}

				await mLoadStats();
			}
			catch (Exception ex)
			{
				Logger.TLogger.mLog($"Error in Service Process: {ex.Message}");
			}
			finally
			{
				_isProcessing = false;
			}
		}
		#endregion

		#region EVENTS
		private void btnStop_Click(object sender, EventArgs e)
		{
			mStopBot();

		}

		private void btnStart_Click(object sender, EventArgs e)
		{
			if (mCheckIfLicenseCanRun())
			{
				mStartBot();
			}
		}
		#endregion


	}

}
