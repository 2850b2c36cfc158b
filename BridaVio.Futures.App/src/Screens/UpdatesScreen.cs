/*
 * Drives the updates screen. Initialize must run before the screen is shown, because both flows
 * use the services it fetches. Showing the screen starts a check that fills the current-version
 * labels and history grid, then asks for the latest release and renders it in the availability
 * card. The last result is kept in _info, and the install button acts only on a result that
 * reports an update. Installing confirms through a dialog, pauses a running scheduler, shows
 * progress on the button, and exits the application on success; on failure it restores the button
 * and the scheduler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.App.Dialogs;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Screens
{
    public partial class UpdatesScreen : BridaVio.Futures.UI.Shell.ScreenBase
    {
        public override string Title { get { return "Updates"; } }

        private IUpdateService _svc;
        private IRuntimeStatusService _runtime;
        private ITradingScheduler _scheduler;
        private IApplicationLogService _log;
        /// <summary>
        /// Stays null until a check stores a result, and InstallAsync does nothing while it is
        /// null.
        /// </summary>
        private UpdateInfo _info;

        public UpdatesScreen()
        {
            InitializeComponent();
            gridHistory.SetColumns(new[]
            {
                new GridColumn("Version", "Version", 120, GridColumnKind.Text, false),
                new GridColumn("Date", "Date", 140, GridColumnKind.Date, true),
                new GridColumn("Status", "Status", 120, GridColumnKind.Badge, false),
            });

            // Each click starts its async flow on the UI thread, and that flow disables its own
            // button while the awaited work runs.
            btnCheck.Click += async (s, e) => await CheckAsync();
            btnInstall.Click += async (s, e) => await InstallAsync();
        }

        private void SetAvailableUpdate(UpdateInfo info)
        {
            // A null result leaves the card showing whatever the previous check displayed.
            if (info == null) return;
            _info = info;
            cardAvailable.Title = info.UpdateAvailable ? "Update available" : "Up to date";
            badgeNew.Text = info.UpdateAvailable ? info.AvailableVersion : info.CurrentVersion;
            // Places the badge just after the measured title text. For example, a title 120 pixels
            // wide puts the badge at x = 16 + 120 + 10 = 146.
            badgeNew.Location = new System.Drawing.Point(
                16 + TextRenderer.MeasureText(cardAvailable.Title, Theme.Fonts.SectionTitle).Width + 10, 12);
            if (info.UpdateAvailable)
            {
                lblReleased.Text = info.ReleasedOn.HasValue
                    ? ("Released " + info.ReleasedOn.Value.ToString("yyyy-MM-dd"))
                    : "New version available";
            }
            else
            {
                lblReleased.Text = "You are on the latest version.";
            }
            // Changelog entries get bullets and are joined on one line with three-space gaps, so
            // ["A","B"] becomes "• A   • B".
            lblChangelog.Text = (info.UpdateAvailable && info.Changelog != null)
                ? string.Join("   ", info.Changelog.Select(c => "• " + c))
                : "";
            btnInstall.Enabled = info.UpdateAvailable;
        }

        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _svc = Get<IUpdateService>();
            _runtime = Get<IRuntimeStatusService>();
            _scheduler = Get<ITradingScheduler>();
            _log = Get<IApplicationLogService>();
        }

        /// <summary>
        /// The task is not awaited, and CheckAsync catches and logs its own failures.
        /// </summary>
        public override void OnShown() { CheckAsync(); }

        private async Task CheckAsync()
        {
            btnCheck.Enabled = false;
            try
            {
                lblVer.Text = _runtime.AppVersion;
                lblChan.Text = "Stable";

                var history = await _svc.GetHistoryAsync();
                // The first history entry is shown as the install date. An empty history shows a
                // dash.
                lblInst.Text = history.Count > 0 ? history[0].Value.ToString("yyyy-MM-dd") : "—";
                gridHistory.SetRows(history.Select(h => new object[]
                {
                    h.Key, h.Value.ToString("yyyy-MM-dd"), new BadgeValue("Installed", BadgeTone.Neutral)
                }));

                var info = await _svc.CheckForUpdatesAsync();
                SetAvailableUpdate(info);
                _log.Emit(LogChannel.Info, info.UpdateAvailable ? "Update available: " + info.AvailableVersion : "No updates available");
            }
            catch (Exception ex)
            {
                _log.Emit(LogChannel.Error, "Update check failed: " + ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so the check button is always re-enabled.
                btnCheck.Enabled = true;
            }
        }

        private async Task InstallAsync()
        {
            if (_info == null || !_info.UpdateAvailable) return;

            using (var dialog = new UpdateAvailableDialog(_info.CurrentVersion, _info.AvailableVersion))
            {
                // The dialog is disposed before any download starts. Installing proceeds only on
                // OK together with a download request.
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK || !dialog.DownloadRequested) return;
            }

            btnInstall.Enabled = false;
            // Remembers whether the scheduler was running, so the failure path resumes it only if
            // this method paused it.
            var wasRunning = _scheduler.State == SchedulerState.Running;
            if (wasRunning) _scheduler.Pause();

            try
            {
                // The Progress instance is created on the UI thread, so its callbacks can set the
                // button text directly.
                await _svc.DownloadAndInstallAsync(_info, new Progress<int>(p => btnInstall.Text = "Installing… " + p + "%"));
                _log.Emit(LogChannel.Info, "Update installer started for " + _info.AvailableVersion + ". Application will now close.");
                btnInstall.Text = "Closing for update…";
                // The brief delay lets the final button text paint before the application exits.
                await Task.Delay(250);
                Application.Exit();
            }
            catch (Exception ex)
            {
                _log.Emit(LogChannel.Error, "Update failed: " + ex.Message);
                btnInstall.Text = "Download and install";
                btnInstall.Enabled = true;
                if (wasRunning) _scheduler.Resume();
            }
        }
    }
}
