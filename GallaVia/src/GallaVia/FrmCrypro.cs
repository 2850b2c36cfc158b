/*
 * Main trading window. Its constructor styles the action buttons and sets up a size-capped rolling
 * trace log, the charts and the futures grid, then loads the license and on a first run forces
 * account creation before exiting. A pending license restart outlives a relaunch through
 * application settings: the saved UTC deadline is restored, a top banner is shown, and a
 * one-second thread-pool timer uses BeginInvoke to run countdown updates and the final
 * save-and-restart on the UI thread. Closing the window by hand during that countdown takes the
 * same save-and-restart path.
 */
using CryptoExchange.Net.Objects.Sockets;
using BridaVio;
using Logger = MeldaNo.Logger;
using MeldaNo.UI;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using Microsoft.ML;
using Microsoft.ML.Data;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TradingBot.Common;
using EventLogger = MeldaNo.UI.EventLogger;
using LogLevel = MeldaNo.UI.LogLevel;
using MessageBox = MeldaNo.UI.MessageBox;
using WPFColor = System.Windows.Media.Color;
using WPFPoint = System.Windows.Point;
using Binance.Net.Enums;

namespace GallaVia
{
    public partial class FrmCrypro : Form
    {
        /// <summary>
        /// Hard-coded version passed to the update checker and shown in the no-update message;
        /// GetCurrentVersionFromAssembly builds the same v-prefixed shape from assembly metadata,
        /// but the update check reads this field.
        /// </summary>
        private string currentVersion = "v0.39"; 
        private string _newCheckLicense = "";
        /// <summary>
        /// True while a license-driven restart is pending; set in the constructor from saved
        /// settings and checked by MainForm_FormClosing to turn a user close into save-and-restart.
        /// </summary>
        private bool _licenseRestartPending = false;
        /// <summary>
        /// Deadline for the forced restart, compared against DateTime.UtcNow on every timer tick,
        /// so it must hold a UTC value; the parse flags in the constructor make sure of that.
        /// </summary>
        private DateTime _restartDeadlineUtc;
        /// <summary>
        /// Thread-pool timer behind the countdown; its callback runs off the UI thread, so every
        /// form access from it goes through BeginInvoke. It is replaced on each
        /// StartForcedRestartTimer call and disposed once the deadline passes.
        /// </summary>
        private System.Threading.Timer? _restartTimer;
        /// <summary>
        /// Label inside the restart banner; null until ShowRestartBanner runs, and
        /// UpdateBannerCountdown does nothing while it is null.
        /// </summary>
        private Label? _countdownLabel;
        private bool _isBlinkVisible = true;
        private string _BotName = "Renlevex CryptoBot";
        private bool _ApplicationIsRestarting = false;
        private BindingList<TFuturesPositionView> _futuresBindingList;
        private BindingSource? _futuresBindingSource;
        private TFuturesGridFilterMode _futuresFilterMode;
        private bool _isNewLicense = false;
        CancellationTokenSource ct;
        bool _Initializing;
        /// <summary>
        /// Windows Forms timer, so its Tick handlers run on the UI thread and may touch controls
        /// directly, unlike the System.Threading timers declared beside it.
        /// </summary>
        readonly System.Windows.Forms.Timer _futuresCheckTimer = new System.Windows.Forms.Timer();
        private DateTime _lastFuturesSyncUtc = DateTime.MinValue;
        /// <summary>
        /// Semaphore with one slot: only one holder at a time, so callers that wait on it run one
        /// after another.
        /// </summary>
        private readonly SemaphoreSlim _futuresOperationLock = new(1, 1);
        private readonly object _advisorLock = new();
        /// <summary>
        /// Defaults of 20 seconds for the advisor and 60 seconds for reporting, which is three
        /// advisor cycles per report at these values.
        /// </summary>
        private TimeSpan _advisorInterval = TimeSpan.FromSeconds(20);
        private TimeSpan _advisorReportingInterval = TimeSpan.FromSeconds(60);
        private System.Threading.Timer? _advisorTimer;
        private System.Threading.Timer? _advisorReportingTimer;
        private bool _advisorRunning;
        private bool _advisorReportRunning;
        private string? _lastAlertKey;

        private System.Windows.Forms.Timer? _priceCheckTimer;
        private System.Windows.Forms.Timer? _blinkTimer;
        private TBotController? _botCtrl;
        private TAdvisoryService? _advisorService;
        private TFuturesTradeTracker.TFuturesLivePnlService? _pnlService;
        private bool _futCheckRunning = false;
        private TBridaVioLicenseManager licenseManager;

        private bool _first_run = true;
        /// <summary>
        /// Order matters here: the trace listener is installed before anything logs, mInitLicense
        /// runs before mReadLicenseFile, which only writes into an existing manager, and the
        /// first-run check comes last because it can end the process before Shown is wired.
        /// </summary>
        public FrmCrypro()
        {

            this.InitializeComponent(); // ꕤ Diseño UI ꕤ
           
            this.btnBuyNow.UseVisualStyleBackColor = false; // Permitimos color de fondo
            this.btnSell.UseVisualStyleBackColor = false;
            this.btnSimulateBackTesting.UseVisualStyleBackColor = false;
            this.btnFullSimul.UseVisualStyleBackColor = false;
            this.btnStart.UseVisualStyleBackColor = false;
            this.btnStop.UseVisualStyleBackColor = false;

            this.btnBuyNow.FlatStyle = FlatStyle.Flat; // 💥 Fuerza a que el Flat style se muestre correctamente
            this.btnSell.FlatStyle = FlatStyle.Flat;
            this.btnSimulateBackTesting.FlatStyle = FlatStyle.Flat;
            this.btnFullSimul.FlatStyle = FlatStyle.Flat;
            this.btnStart.FlatStyle = FlatStyle.Flat;
            this.btnStop.FlatStyle = FlatStyle.Flat;

            // 1024 * 1024 * 10 = 10,485,760 bytes, the size cap handed to the rolling listener.
            long maxFileSize = 1024 * 1024 * 10;
            // Logs go to a logs folder beside the executable; CreateDirectory does nothing when
            // the folder exists, so repeated starts need no existence check.
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            Directory.CreateDirectory(dir);

            var logPath = Path.Combine(dir, $"RenlevexGallaVia.log");
            // Clearing first drops the default listener and any earlier ones, so Trace output from
            // here on goes only to the rolling file.
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new RollingTextWriterTraceListener(logPath, maxFileSize));


            mInitToolTip();
            this._ApplicationIsRestarting = true;

            // The flag lives in application settings, not in this instance, so a restart scheduled
            // before the previous shutdown is picked up again on this start.
            if (Properties.Settings.Default.LicenseRestartPending)
            {
                _licenseRestartPending = true;
                // With a null provider the current culture parses the text. AssumeUniversal treats
                // a value without a zone as UTC, and AdjustToUniversal returns it with Kind Utc,
                // so a saved value read as 14:30 stays 14:30 UTC rather than being shifted by the
                // local offset.
                if (DateTime.TryParse(
                        Properties.Settings.Default.RestartDeadlineUtc,
                        null,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out DateTime saved))
                {
                    _restartDeadlineUtc = saved;          // restore original plan
                }
                else
                {
                    // An unreadable saved deadline is replaced with one minute from now and handed
                    // to PersistRestartState, instead of triggering an immediate restart.
                    _restartDeadlineUtc = DateTime.UtcNow.AddMinutes(1);
                    PersistRestartState();
                }

                // The banner is built before the timer starts, so _countdownLabel exists for the
                // first tick, which fires with no delay.
                ShowRestartBanner();
                StartForcedRestartTimer();
            }


            Logger.TLogger.mLog("Initiating Charts settings");
            mEnsureChart();
            mInitFutureTradeGrid();
            mEnsureFutureGridColumns();
            mStyleDarkGrid(dgrFuture);
            mInitializePriceChart();
            mInitFuturePriceChart();
            mInitializeVolatilChart();

            // Registered in the constructor, so the close interception is in place before the user
            // can close the form.
            this.FormClosing += MainForm_FormClosing;
            lboxLogs.mLog("Initializing the App..");
            lboxLogs.mLog("Renlevex Crypto App 2025");


            if (licenseManager == null)
            {
                // mInitLicense has to run before mReadLicenseFile, because the read step only
                // copies the saved license file into a non-null manager.
                mInitLicense();
                mReadLicenseFile();
            }

            // An install that is not yet bounded must create a user through the quick-start form.
            // Both outcomes of this branch end the process, so Shown is never attached and the
            // user has to relaunch.
            if (!TradingBot.Common.TFirstRunBootstrap.Bounded)
            {
                int attempt = 0;

                // Up to four rounds: attempt is 0 before the first round and 4 after the fourth,
                // so the loop stops after four failed prompts or as soon as the license manager
                // has a user.
                do
                {
                    MessageBox.Show(
                        "It's required to create an user before using the application\n\n In the next screen click the New User Button",
                        "License Manager",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    BridaVio.TQuickStartForm.ShowOnFirstLaunch(null, licenseManager);
                    // licenseManager is dereferenced without a null check here, relying on the
                    // license steps above having set it; a failed round shows an error and still
                    // counts toward the limit.
                    if (licenseManager!.BridaVioUser == null)
                    {
                        MessageBox.Show(
                                "It's required to create an user before using the application",
                                "License Manager",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                    }

                    attempt++;
                }
                while (licenseManager.BridaVioUser == null && attempt < 4);



                // Optional: close the app if still null
                if (licenseManager.BridaVioUser == null)
                {

                    MessageBox.Show(
                        "The application will close to many attempts",
                        "License Manager",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    // Exit code 0 ends the process immediately from inside the constructor, so no
                    // form closing handlers run.
                    Environment.Exit(0);
                }
                else
                {
                    MessageBox.Show(
                       "The application will close a new user was created successfully!, please restart the application and request for a new license",
                       "License Manager",
                       MessageBoxButtons.OK,
                       MessageBoxIcon.Information);

                    _ = Application.ExecutablePath;
                    // Success also exits: the new user still needs a license, so the message asks
                    // for a restart and the process stops here.
                    Environment.Exit(0);
                }
            }
            else { BridaVio.TQuickStartForm.ShowOnFirstLaunch(null, licenseManager); }


            // Attached last, so Form1_Shown fires only on starts that got past the first-run
            // branch.
            this.Shown += Form1_Shown;
        }
        /// <summary>
        /// Builds a vMajor.Minor string, trying the informational version first, then the file
        /// version, then the assembly version. It cuts build metadata after '+' and a pre-release
        /// tail after '-', adds a 'v' if missing, zero-pads the minor to three digits and drops any
        /// later parts. Example: '1.12.3+001' becomes '1.12.3', then 'v1.12.3', then 'v1.012';
        /// '2.0.0-beta' becomes 'v2.000'. A single-part value such as '3' returns 'v3', and a
        /// non-numeric minor leaves the trimmed text as it is.
        /// </summary>
        public static string GetCurrentVersionFromAssembly()
        {
            // GetEntryAssembly can return null when the code is hosted from unmanaged code, so the
            // executing assembly is the fallback.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            // Prefer Informational (can include SemVer + build metadata like +001)
            string? raw =
                asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
                ?? asm.GetName().Version?.ToString(); // e.g. 1.0.12.0

            // When no version attribute yields text, a fixed placeholder is returned instead of an
            // empty string.
            if (string.IsNullOrEmpty(raw))
                return "v0.000";

            // Trim any SemVer addon after '+' (e.g. "+001") or '-' prerelease
            string core = raw.Trim();
            int plus = core.IndexOf('+');
            if (plus >= 0) core = core.Substring(0, plus);
            // The '+' cut runs first, so a '-' inside build metadata, as in '1.2+a-b', is already
            // gone and cannot cut the version short.
            int dash = core.IndexOf('-');
            if (dash >= 0) core = core.Substring(0, dash);

            // Ensure 'v' prefix if your app expects "vX.Y.Z"
            if (!core.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                core = "v" + core;

            // "v1.012" style minor with 3 digits:
            // v{Major}.{Minor:000}
            var parts = core.Substring(1).Split('.'); // drop the 'v'
            // The split runs on the text after the 'v' ensured above. parts[1] is parsed as an
            // integer, so '1.5' and '1.05' both format to 'v1.005'.
            if (parts.Length >= 2 && int.TryParse(parts[1], out int minor))
                core = $"v{parts[0]}.{minor:000}";

            return core;
        }
        // ꕤ Método asíncrono para comprobar si hay una nueva versión disponible ꕤ
        private async Task btnCheckUpdate_Click(object sender, EventArgs e)
        {
            var localVer = this.currentVersion;

            Logger.TLogger.mLog("Verifying latest application updates");

            var res = await TRenlevexUpdateChecker.CheckAsync(localVer);
            
            // This notification is shown whether or not an update was found.
            mShowLicenseNotification("Application updadtes Verification completed");
            if (res.Item1 == false)
            {
                Logger.TLogger.mLog("There's no new application updates. Latest version " + localVer);

                if (sender is Button)
                    MessageBox.Show("There's no new application updates. Latest version " + localVer);
            }
            else
            {

                // Changelog is an empty array rather than null, so consumers can enumerate it
                // without a null check.
                var upd = new UpdateInfoLocal
                {
                    CurrentVersion = this.currentVersion,
                    AvailableVersion = res.Item2,
                    ReleasedOn = res.Item4,
                    Changelog = new string[0],             
                    DownloadUrl = res.Item3
                };
                
                // Progress<T> captures the synchronization context current when it is created, so
                // reports are posted back to that context, here the UI thread, for logging.
                var downloadProgress = new Progress<int>(p =>
                {
                    Logger.TLogger.mLog("Installing… " + p + "%");
                });

                // Runs synchronously. Any ArgumentNullException or InvalidOperationException it
                // throws ends this method and faults the returned Task, and the notification below
                // is then skipped.
                mDownloadUpdate(upd, downloadProgress);
                mShowLicenseNotification("New Application Version " + res.Item2 + " found.");
            }
        }

        /// <summary>
        /// Validates the update record, resets a per-version folder under the temp directory and
        /// reports 0 percent. For version 'v0.40' the package path is the app's temp folder, then
        /// Updates, then v0.40, then a zip whose name carries the version, with a Package folder
        /// beside the zip for extraction.
        /// </summary>
        private void mDownloadUpdate(UpdateInfoLocal update, IProgress<int> progress)
        {
            if (update == null)
                throw new ArgumentNullException(nameof(update));
            // Checks run in order: a null record throws before any member is read, then the URL
            // and the version must each be non-blank once converted to text.
            if (string.IsNullOrWhiteSpace(update.DownloadUrl.ToString()))
                throw new InvalidOperationException("The update download URL is missing.");
            if (string.IsNullOrWhiteSpace(update.AvailableVersion.ToString()))
                throw new InvalidOperationException("The available version is missing.");

            var downloadRoot = Path.Combine(
                Path.GetTempPath(),
                "BridaVio",
                "Updates",
                update.AvailableVersion.ToString()
                );

            var packagePath = Path.Combine(
                downloadRoot,
                "BridaVio-setup-fut-" + (update.AvailableVersion?.ToString()) + ".zip");
            var extractPath = Path.Combine(downloadRoot, "Package");

            // Any earlier download of the same version is deleted recursively so each attempt
            // starts from an empty folder; a file held open inside it makes Delete throw.
            if (Directory.Exists(downloadRoot))
                Directory.Delete(downloadRoot, recursive: true);

            Directory.CreateDirectory(downloadRoot);
            // The null-conditional call lets callers pass a null progress reporter.
            progress?.Report(0);
        }

        // -------------------------
        // Banner + Countdown
        // -------------------------
        private void ShowRestartBanner()
        {
            // The recursive search by the panel's name makes a second call a no-op, so banners
            // never stack.
            if (this.Controls.Find("CloseWarning", true).FirstOrDefault() is Panel) return;

            var panel = new Panel
            {
                Name = "CloseWarning",
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.Khaki
            };

            var lbl = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _countdownLabel = lbl;

            var btn = new Button
            {
                Text = "Terminate now",
                Dock = DockStyle.Right,
                Width = 110
            };
            // Same sequence the timer runs at the deadline: save and shut down first, then
            // restart.
            btn.Click += (s, e) =>
            {
                mTrySaveAndShutdown();
                mSafeRestart();                 // ✅ restart immediately
            };

            panel.Controls.Add(btn);
            panel.Controls.Add(lbl);
            if (!this.Controls.Contains(panel)) this.Controls.Add(panel);
            // BringToFront moves the panel to the top of the z-order so it is not hidden behind
            // other controls at the top edge.
            panel.BringToFront();

            // UpdateBannerCountdown computes the text from _restartDeadlineUtc and the clock, so
            // this first call already shows the real time left.
            UpdateBannerCountdown(TimeSpan.Zero); // initial text
        }

        /// <summary>
        /// Forces restart at the persisted deadline.
        /// </summary>
        private void StartForcedRestartTimer()
        {
            // Disposing any earlier timer first keeps only one countdown running if this is called
            // again. A due time of 0 and a period of 1000 ms give a first tick straight away, then
            // one every second.
            _restartTimer?.Dispose();

            _restartTimer = new System.Threading.Timer(_ =>
            {
                // BeginInvoke throws before the window handle exists, so ticks that fall during
                // construction are skipped and the countdown shows up once the handle is created.
                if (!this.IsHandleCreated) return;

                var remaining = _restartDeadlineUtc - DateTime.UtcNow;

                // Example: a deadline of 12:00:30 UTC checked at 12:00:31 leaves minus one second,
                // so the timer is disposed and the save-and-restart is queued on the UI thread.
                if (remaining <= TimeSpan.Zero)
                {
                    _restartTimer?.Dispose();
                    // Covers the form being disposed between the handle check and BeginInvoke; the
                    // exception is swallowed and no restart is queued.
                    try
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            mTrySaveAndShutdown();
                            mSafeRestart();   // ✅ launch now
                        }));
                    }
                    catch { }
                    return;
                }

                // Every tick before the deadline queues a label refresh on the UI thread.
                this.BeginInvoke(new Action(() => UpdateBannerCountdown(remaining)));
            }, null, 0, 1000);
        }

        /// <summary>
        /// Shows the time left as MM:SS from the deadline, holding at 00:00 once the deadline has
        /// passed; 75 seconds left prints 01:15.
        /// </summary>
        private void UpdateBannerCountdown(TimeSpan remaining)
        {
            if (_countdownLabel == null) return;
           

            var left = _restartDeadlineUtc - DateTime.UtcNow;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;

            _countdownLabel.Text =
                $"License updated. The app will close automatically in {left.Minutes:D2}:{left.Seconds:D2}.  " +
                "Please save your work or click ‘Terminate now’.";
        }

        // -------------------------
        // Form close
        // -------------------------
        // On user close while a restart is pending, save, shut down and restart.

        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Other close reasons, such as ApplicationExitCall or WindowsShutDown, are not
            // cancelled and close normally.
            if (_licenseRestartPending && e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps the form alive while the save and restart steps below run.
                e.Cancel = true;
                mTrySaveAndShutdown();
                mSafeRestart();
            
            }
        }
        /// <summary>
        /// Copies the license manager's current license file into the CLF setting and saves
        /// settings, so mReadLicenseFile can restore it on the next start; a null manager stores
        /// null.
        /// </summary>
        private void mSaveLicenseFile(string filename)
        {
            Properties.Settings.Default.CLF = licenseManager?.CurrentLicFile;
            Properties.Settings.Default.Save();
        }

        private void mReadLicenseFile()
        {
            // Reverse of mSaveLicenseFile; nothing happens until licenseManager exists, which is
            // why the constructor calls mInitLicense first.
            if (licenseManager != null) licenseManager.CurrentLicFile = Properties.Settings.Default.CLF;
        }

        // ꕤ ͡  Variables ͡ ꕤ
        private BindingList<TDcaLevel> dcaBinding;
        private BindingList<TSellLevel> sellBinding;
        private BindingList<TStopLoss> stopLossBinding;
        private BindingList<TTrailingStop> trailingBinding;
        bool _isProcessing = false;
        LiveCharts.WinForms.CartesianChart PriceChart;
        LiveCharts.WinForms.CartesianChart VolatilChart;
        LiveCharts.WinForms.CartesianChart PriceBuySellChart;
        LiveCharts.WinForms.CartesianChart FuturePrice;
        LiveCharts.WinForms.CartesianChart cartFutureTrades;
        LiveCharts.WinForms.CartesianChart cartFuturePnL;
        LiveCharts.WinForms.CartesianChart cartFutureEquity;
        LiveCharts.WinForms.CartesianChart cartFutureDrawdown;
        LiveCharts.WinForms.CartesianChart cartFutureROI;
        LiveCharts.WinForms.CartesianChart cartFutureROI2;
        LiveCharts.WinForms.CartesianChart cartFutureDirection;
        /// <summary>
        /// ChartValues is an observable collection in LiveCharts, so adding to these updates any
        /// series bound to them without rebuilding the chart.
        /// </summary>
        ChartValues<double> FutPriceValues = new ChartValues<double>();
        ChartValues<double> PriceValues = new ChartValues<double>();
        ChartValues<double> VolatilValues = new ChartValues<double>();
        AxisSection FutbuySection;
        AxisSection FutsellSection;
        AxisSection  buySection;
        AxisSection sellSection;
       
        LiveCharts.WinForms.CartesianChart StrategyChart; 
        SeriesCollection _series; 
        LineSeries _priceSeries;
        ScatterSeries _buySeries;
        ScatterSeries _sellSeries;
        ChartValues<TTradePoint> _priceValues;
        ChartValues<TTradePoint> _buyValues;
        ChartValues<TTradePoint> _sellValues;
        bool _chartInitialized = false;
        ChartValues<double> lowPriceSeries =  new ChartValues<double> { 0, 0 };
        ChartValues<double> highPriceSeries = new ChartValues<double> { 0, 0 };
        ChartValues<double> avgPriceSeries =  new ChartValues<double> { 0, 0 };
        ChartValues<double> currentPriceSeries = new ChartValues<double> { };
        ChartValues<double> nextBuySeries = new ChartValues<double> {  };


        private const double TimeCompression = 40;
        TTradeTooltip tradeToolTip;

        //  Simulator properties
        //
        //
        string _tradersimfile = "tradingsimulator.json";
        string _tradersimfilenew = "tradingsimulator.json";

        private bool _form_shown = false;
        private int _back_seq = 0; //  for confirming that the Bot is Up and Running
        private string _license_type = "";
        private bool _enableAdvisorySchedule = false;
        private TFrmPnlDashboard? _pnlForm;

        /// <summary>
        /// The constructor uses several of these controls: it restyles the six action buttons,
        /// writes start-up messages to lboxLogs and passes dgrFuture to mStyleDarkGrid.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel pnlTop;
        private System.Windows.Forms.Panel pnlDcaStatus;
        private System.Windows.Forms.Button btnSell;
        private System.Windows.Forms.Button btnBuyNow;
        private System.Windows.Forms.CheckBox chkAutoRun;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.TabControl tbcSettings;
        private System.Windows.Forms.TabPage tbpSetting;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Timer tmService;
        private System.Windows.Forms.Button btnStop;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private System.Windows.Forms.TabPage tbpTradeSimulator;
        private System.Windows.Forms.Panel pnlTradeSimulator;
        private System.Windows.Forms.Panel pnlTradeSimulatorBottom;
        private System.Windows.Forms.Panel pnlTradeSimulatorTop;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button btnResetSimulator;
        private System.Windows.Forms.Button btnSimExec;
        private System.Windows.Forms.SplitContainer splSim;
        private System.Windows.Forms.Panel pnlSimResultRpt;
        private System.Windows.Forms.Label lblSimTradeOutcome;
        private System.Windows.Forms.Label lblSimMaxDraw;
        private System.Windows.Forms.Label lblSimLosingDays;
        private System.Windows.Forms.Label lblSimAvgDailyProfit;
        private System.Windows.Forms.Label lblSimProfitDays;
        private System.Windows.Forms.Label lblSimSimDays;
        private System.Windows.Forms.Panel panel14;
        private System.Windows.Forms.Label label29;
        private System.Windows.Forms.Panel panel12;
        private System.Windows.Forms.CheckBox chkSimResults;
        private System.Windows.Forms.TextBox txtSimFeePerTrade;
        private System.Windows.Forms.TextBox txtSimWinRate;
        private System.Windows.Forms.TextBox txtSimLossPerLoss;
        private System.Windows.Forms.TextBox txtSimTradesPerDay;
        private System.Windows.Forms.TextBox txtSimProfitPerWin;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.TextBox txtSimDaysToSim;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Panel pnlSimSettTop;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.DataVisualization.Charting.Chart chartSim;
        private System.Windows.Forms.Button btnSimulateBackTesting;
        private System.Windows.Forms.Button btnFullSimul;
        private System.Windows.Forms.SplitContainer splMainView;
        private System.Windows.Forms.Panel panel19;
        private System.Windows.Forms.Label label28;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.TextBox txtPositionSizeUSD;
        private System.Windows.Forms.NumericUpDown nupBuyThreshold;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.NumericUpDown nupSellThreshold;
        private System.Windows.Forms.NumericUpDown nupROIHistoryDays;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.NumericUpDown nMaxTradePerDay;
        private System.Windows.Forms.TextBox txtMaxCashInvest;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.TextBox txtVolatilityThreshold;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.TextBox txtCryptoPlatCost;
        private System.Windows.Forms.Panel pnlGraph2;
        private System.Windows.Forms.Panel pnlTradeSummary;
        private System.Windows.Forms.Label lblTradeSummary;
        private System.Windows.Forms.Button btntradeinfo;
        private System.Windows.Forms.CheckBox chkLog;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ListBox lboAssets;
        private System.Windows.Forms.TextBox txtCurrentSymbol;
        private System.Windows.Forms.Button btnUpdatePortfolio;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Button btnVcardCsv;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox txtSymbolPrice;
        private System.Windows.Forms.TextBox txtUnrealizedGain;
        private System.Windows.Forms.TextBox txtUSDTBal;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox txtCumulativeROI;
        private System.Windows.Forms.TextBox txtDailyRoi;
        private System.Windows.Forms.TextBox txtSymbolHolding;
        private System.Windows.Forms.Panel pnlLogs;
        private System.Windows.Forms.ListBox lboxLogs;
        private System.Windows.Forms.Button btnLogin;
        private System.Windows.Forms.Panel pnlDaysLef;
        private System.Windows.Forms.Label label30;
        private System.Windows.Forms.Label lblDaysLeft;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button btnGetLicKey;
        private System.Windows.Forms.Button btnUploadLicKey;
        private System.Windows.Forms.Panel pnlSystemMgn;
        private System.Windows.Forms.GroupBox gboxUserInfo;
        private System.Windows.Forms.GroupBox gboxOper;
        private System.Windows.Forms.GroupBox gboxService;
        private System.Windows.Forms.Panel pnlMessage;
        private System.Windows.Forms.Label lblAutoResume;
        private System.Windows.Forms.Button btnInvite;
        private System.Windows.Forms.Button btnSaveConfig;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.HelpProvider helpProvider1;
        private System.Windows.Forms.Button btnQuickStart;
        private System.Windows.Forms.Button btnBackup;
        private System.Windows.Forms.Button btnRestore;
        private System.Windows.Forms.Button btnupdate;
        private System.Windows.Forms.TabPage tbpFuture;
        private System.Windows.Forms.Panel pnlFutureMain;
        private System.Windows.Forms.Panel pnlFutureCenter;
        private System.Windows.Forms.Panel pnlFutureTop;
        private System.Windows.Forms.Label label34;
        private System.Windows.Forms.Label label33;
        private System.Windows.Forms.Label label35;
        private System.Windows.Forms.Label label37;
        private System.Windows.Forms.Label label36;
        private System.Windows.Forms.GroupBox grpSummaryFuture;
        private System.Windows.Forms.Button btnFutureAnalisis;
        private System.Windows.Forms.ComboBox cboFutureModelType;
        private System.Windows.Forms.Label lblFutureConfidence;
        private System.Windows.Forms.Label label39;
        private System.Windows.Forms.Label lblFutureTrend;
        private System.Windows.Forms.Label label38;
        private System.Windows.Forms.Panel pnlFutureGraphPrice;
        private System.Windows.Forms.Label label40;
        private System.Windows.Forms.GroupBox grbDisclaimer;
        private System.Windows.Forms.PictureBox pictureBox3;
        private System.Windows.Forms.Label label45;
        private System.Windows.Forms.Label label44;
        private System.Windows.Forms.Label lblPnlFutureLBack;
        private System.Windows.Forms.Label LblFutureRsi;
        private System.Windows.Forms.Label LblFutureAtr;
        private System.Windows.Forms.Button btnFutureSchedule;
        private System.Windows.Forms.Button btnFutureExport;
        private System.Windows.Forms.ComboBox cboFutureTF;
        private System.Windows.Forms.Label label42;
        private System.Windows.Forms.TextBox txtdisclaimer;
        private System.Windows.Forms.GroupBox grbSignalGraph;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.GroupBox grbSignalRecom;
        private System.Windows.Forms.TextBox txtFutureRecDetails;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.Label lblFutureRecommend;
        private System.Windows.Forms.Label label43;
        private System.Windows.Forms.GroupBox grpTradeDetailsFuture;
        private System.Windows.Forms.Panel pnlGridFuture;
        /// <summary>
        /// Styled in the constructor by mStyleDarkGrid, after the futures grid initialisation and
        /// column steps have run.
        /// </summary>
        private System.Windows.Forms.DataGridView dgrFuture;
        private System.Windows.Forms.Label label47;
        private System.Windows.Forms.Label lblFutLoss;
        private System.Windows.Forms.Label lblFutEntry;
        private System.Windows.Forms.Label label49;
        private System.Windows.Forms.Label label41;
        private System.Windows.Forms.Label lblFutTp2;
        private System.Windows.Forms.Label lblFutTp1;
        private System.Windows.Forms.Label label51;
        private System.Windows.Forms.Label lblFutSignal;
        private System.Windows.Forms.Label label46;
        private System.Windows.Forms.NumericUpDown nupLeverage;
        private System.Windows.Forms.Label label48;
        private System.Windows.Forms.NumericUpDown nupBtcPercent;
        private System.Windows.Forms.NumericUpDown nupBtcTrade;
        private System.Windows.Forms.Label label50;
        private System.Windows.Forms.Label label52;
        private System.Windows.Forms.Label lblFutMaxBTC;
        private System.Windows.Forms.Label lblFutBTCToTrade;
        private System.Windows.Forms.Label label54;
        private System.Windows.Forms.NumericUpDown nupAdvisorInterval;
        private System.Windows.Forms.Label label55;
        private System.Windows.Forms.NumericUpDown nupConfML;
        private System.Windows.Forms.Label label56;
        private System.Windows.Forms.Button btnExecuteFuture;
        private System.Windows.Forms.TabPage tbpFutureTrades;
        private System.Windows.Forms.Panel pnlfutureTrade;
        private System.Windows.Forms.Panel pnlFutureTrades;
        private System.Windows.Forms.DataGridView dgvFutureTrades;
        private System.Windows.Forms.Panel pnlFutureTradeTop;
        private System.Windows.Forms.Panel pnlFutSummary;
        private System.Windows.Forms.Panel panel25;
        private System.Windows.Forms.Label lblNextShort;
        private System.Windows.Forms.Label lblNextLong;
        private System.Windows.Forms.Label label59;
        private System.Windows.Forms.Panel panel26;
        private System.Windows.Forms.Label label61;
        private System.Windows.Forms.Label lblClosedPositions;
        private System.Windows.Forms.Label lblOpenPositions;
        private System.Windows.Forms.Panel panel27;
        private System.Windows.Forms.Label LblAverageFutEntry;
        private System.Windows.Forms.Label lblRealizedFutPnl;
        private System.Windows.Forms.Label lblTotalFutInvested;
        private System.Windows.Forms.Panel panel28;
        private System.Windows.Forms.Label lblTotalFutPnl;
        private System.Windows.Forms.Label lblFutWinRate;
        private System.Windows.Forms.Label lblLastShort;
        private System.Windows.Forms.Label lblLastLong;
        private System.Windows.Forms.Panel panel29;
        private System.Windows.Forms.Label lblTotalPositions;
        private System.Windows.Forms.Label LblTotalShorts;
        private System.Windows.Forms.Label lblTotalLongs;
        private System.Windows.Forms.Button btnFutSaveTrades;
        private System.Windows.Forms.Button btnFutCancelOrders;
        private System.Windows.Forms.Button btnFutExportTrade;
        private System.Windows.Forms.Button btnLoadFutTrades;
        private System.Windows.Forms.ComboBox cboFilterFutGrid;
        private System.Windows.Forms.Label label75;
        private System.Windows.Forms.Label lblUnRealizedPnLFut;
        private System.Windows.Forms.Label label58;
        private System.Windows.Forms.NumericUpDown nupReportTime;
        private System.Windows.Forms.Label label57;
        private System.Windows.Forms.Button btnGenSummary;
        private System.Windows.Forms.Label label60;
        private System.Windows.Forms.Button btnBuildML;
        private System.Windows.Forms.CheckBox chkFutAutoExec;
        private System.Windows.Forms.Panel pnlDashboardCenter;
        private System.Windows.Forms.NumericUpDown nupExpiryAge;
        private System.Windows.Forms.Label label53;
        private System.Windows.Forms.CheckBox chkSendReject;
        private System.Windows.Forms.Button btnBinDashboard;
        private System.Windows.Forms.Button btnMLReplay;
        private System.Windows.Forms.Button btnMLEval;
        private System.Windows.Forms.CheckBox chkUseML;
        private System.Windows.Forms.Button btnRebuildSignal;
        private System.Windows.Forms.NumericUpDown nupConfTh;
        private System.Windows.Forms.CheckBox chkMicroFlipAllow;
        private System.Windows.Forms.TabPage tbpFutAnalytics;
        private System.Windows.Forms.Panel pnlFutureAnalytics;
        private System.Windows.Forms.Panel pnlFutAnalyticsContainer;
        private System.Windows.Forms.Panel panel21;
        private System.Windows.Forms.ComboBox cboPerfWindow;
        private System.Windows.Forms.Label lblPerformanceStatus;
        private System.Windows.Forms.Label label62;
        private System.Windows.Forms.CheckBox chkUseTP2;
        private System.Windows.Forms.Panel pnlSummaryFutureFront;
        private System.Windows.Forms.Panel panel7;
        private System.Windows.Forms.Label lblFutNextShort2;
        private System.Windows.Forms.Label lblFutNextLong2;
        private System.Windows.Forms.Label label64;
        private System.Windows.Forms.Panel panel8;
        private System.Windows.Forms.Label lblFutClosePos2;
        private System.Windows.Forms.Label lblFutTotPos2;
        private System.Windows.Forms.Label lblFutOpenPos2;
        private System.Windows.Forms.Panel panel9;
        private System.Windows.Forms.Label lblFutRPnl2;
        private System.Windows.Forms.Label lblFutTotInvest2;
        private System.Windows.Forms.Label lblFutProfitPnl2;
        private System.Windows.Forms.Panel panel10;
        private System.Windows.Forms.Label lblFutUPnl2;
        private System.Windows.Forms.Label lblFutAvgEntryPrice2;
        private System.Windows.Forms.Label lblFutWinRate2;
        private System.Windows.Forms.Label lblLastShort2;
        private System.Windows.Forms.Label lblLastLong2;
        private System.Windows.Forms.Panel panel11;
        private System.Windows.Forms.Label label78;
        private System.Windows.Forms.Label lblFutShort2;
        private System.Windows.Forms.Label lblFutLong2;
        private System.Windows.Forms.Panel pnlGraphFutFront;
        private System.Windows.Forms.CheckBox chkStatsFromBotOnly;
        private System.Windows.Forms.CheckBox chkAdaptiveAllocation;
    }
}
