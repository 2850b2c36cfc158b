/*
 * Lets the user create a backup, pick a backup file or a history row to restore, and see past
 * backups. The service fields are filled in Initialize, so the handlers wired in the constructor
 * rely on Initialize having run before any click. OnShown and each successful backup call
 * LoadAsync, which refreshes _history, the two info labels and the grid together. Restore asks for
 * confirmation, stops the scheduler, awaits the service restore and then restarts the application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>Backup creation and restore; backup history.</summary>
    public partial class BackupRestoreScreen : ScreenBase
    {
        /// <summary>
        /// Null until Initialize runs; every click handler and LoadAsync dereferences these without
        /// a check.
        /// </summary>
        private IBackupRestoreService _svc;
        private ITradingScheduler _scheduler;
        private IApplicationLogService _log;

        public override string Title { get { return "Backup & Restore"; } }

        /// <summary>
        /// Starts as an empty array so Count and the link-click bounds check work before the first
        /// load. Grid row indexes match indexes in this list because both are set from the same
        /// result in LoadAsync.
        /// </summary>
        private IReadOnlyList<BackupInfo> _history = new BackupInfo[0];

        public BackupRestoreScreen()
        {
            InitializeComponent();
            // Replaces the designer's dash-separated text with bullet characters.
            lblIncludedList.Text = "• " + "Signals database" + "   • " + "Trades and positions" + "   • " + "Engine settings" + "   • " + "ML models";

            gridHistory.SetColumns(
                new GridColumn("Date", "Date", 160, GridColumnKind.Text, false),
                new GridColumn("Size", "Size", 90, GridColumnKind.Numeric, false),
                new GridColumn("Path", "Path", 400, GridColumnKind.Text, true),
                new GridColumn("Restore", "", 90, GridColumnKind.Link, false));
            // kv.Key is used as the grid row index; the bounds check drops any index outside the
            // current history list.
            gridHistory.LinkClicked += async (_, kv) =>
            {
                if (kv.Key >= 0 && kv.Key < _history.Count) await RestoreAsync(_history[kv.Key].Path);
            };

            // The button stays disabled while a backup runs so a second click cannot start
            // another; finally re-enables it on success or failure.
            btnBackup.Click += async (_, __) =>
            {
                btnBackup.Enabled = false;
                try
                {
                    var info = await _svc.BackupNowAsync();
                    _log.Emit(LogChannel.Info, "Backup created: " + info.Path + " (" + Fmt(info.SizeBytes) + ")");
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    _log.Emit(LogChannel.Error, "Backup failed: " + ex.Message);
                    MessageBox.Show(FindForm(), ex.Message, "Backup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { btnBackup.Enabled = true; }
            };

            // Restore is enabled only once a file is chosen here; the path box is read-only, so
            // this dialog is the only way to fill it.
            btnBrowse.Click += (_, __) =>
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Filter = "BridaVio backup|*.kpvbak|All files|*.*";
                    dlg.InitialDirectory = _svc.BackupFolder;
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                    {
                        txtRestorePath.Text = dlg.FileName;
                        btnRestore.Enabled = true;
                    }
                }
            };

            btnRestore.Click += async (_, __) => await RestoreAsync(txtRestorePath.Text);
        }

        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _svc = Get<IBackupRestoreService>();
            _scheduler = Get<ITradingScheduler>();
            _log = Get<IApplicationLogService>();
        }

        /// <summary>
        /// Not awaited; LoadAsync catches and logs its own errors.
        /// </summary>
        public override void OnShown() { var ignored = LoadAsync(); }

        /// <summary>
        /// Below 1 MiB shows whole KB, otherwise MB with one decimal: 524288 gives "512 KB",
        /// 1572864 gives "1.5 MB".
        /// </summary>
        private static string Fmt(long b)
        {
            return b < 1048576L ? (b / 1024.0).ToString("0") + " KB" : (b / 1048576.0).ToString("0.0") + " MB";
        }

        private async Task LoadAsync()
        {
            try
            {
                _history = await _svc.GetHistoryAsync();
                lblDest.Text = _svc.BackupFolder;
                // Takes the first history entry as the last backup.
                lblLast.Text = _history.Count > 0
                    ? _history[0].TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " · " + Fmt(_history[0].SizeBytes)
                    : "No backup yet";
                gridHistory.SetRows(_history.Select(b => new object[]
                {
                    b.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), Fmt(b.SizeBytes), b.Path, "Restore"
                }));
            }
            catch (Exception ex) { _log.Emit(LogChannel.Error, "Backup history: " + ex.Message); }
        }

        private async Task RestoreAsync(string path)
        {
            // An empty path, such as an empty text box, returns before any dialog appears.
            if (string.IsNullOrEmpty(path)) return;
            if (MessageBox.Show(FindForm(),
                "Restore " + System.IO.Path.GetFileName(path) + "?\n\n" +
                "Current signals, trades and settings will be replaced and the application will restart. The engine is stopped first.",
                "Restore backup", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            try
            {
                // The engine is stopped before data is replaced; if the restore throws, the
                // restart is skipped and the scheduler stays stopped.
                _scheduler.Stop();
                await _svc.RestoreAsync(path);
                _log.Emit(LogChannel.Info, "Restore staged from " + path + " — restarting");
                Application.Restart();
            }
            catch (Exception ex)
            {
                _log.Emit(LogChannel.Error, "Restore failed: " + ex.Message);
                MessageBox.Show(FindForm(), ex.Message, "Restore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
