/*
 * Shows the application log in the log view, first with up to 5000 recent entries and then with
 * entries from log events as they arrive. Per-channel totals in _counts drive the badge labels,
 * and clicking a badge toggles its channel in _off. ApplyFilter turns _off and the search query
 * into the view's filter. _log and _events are set only in Initialize, so the folder button and
 * OnShown rely on it having run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Screens
{
    // Logs: application system event log.
    // Filter by type (toggle pills), text search, follow/pause, copy, export.
    public partial class LogsScreen : ScreenBase
    {
        private IApplicationLogService _log;
        private IAppEvents _events;
        private bool _paused;

        /// <summary>
        /// Maps each channel to its toolbar badge; filled once in the constructor and used for
        /// click wiring and label refreshes.
        /// </summary>
        private readonly Dictionary<LogChannel, StatusBadge> _chips = new Dictionary<LogChannel, StatusBadge>();
        /// <summary>
        /// Channels the user has hidden; empty means every channel is shown.
        /// </summary>
        private readonly HashSet<LogChannel> _off = new HashSet<LogChannel>();
        /// <summary>
        /// Entries added per channel since the last clear; a missing key reads as zero.
        /// </summary>
        private readonly Dictionary<LogChannel, int> _counts = new Dictionary<LogChannel, int>();

        public LogsScreen()
        {
            InitializeComponent();
            _chips[LogChannel.Info] = chipInfo;
            _chips[LogChannel.Warning] = chipWarning;
            _chips[LogChannel.Error] = chipError;
            _chips[LogChannel.Signal] = chipSignal;
            _chips[LogChannel.Execution] = chipExecution;
            _chips[LogChannel.Binance] = chipBinance;
            _chips[LogChannel.Ml] = chipMl;
            _chips[LogChannel.Liquidation] = chipLiquidation;

            foreach (var kv in _chips)
            {
                LogChannel c = kv.Key;
                StatusBadge b = kv.Value;
                b.Cursor = Cursors.Hand;
                // Each click flips this channel between hidden and shown, then re-filters the view
                // and restyles the badges.
                b.Click += (s, e) =>
                {
                    if (_off.Contains(c)) _off.Remove(c);
                    else _off.Add(c);
                    ApplyFilter();
                };
            }

            btnPause.Click += (s, e) =>
            {
                _paused = !_paused;
                btnPause.Text = _paused ? "Resume" : "Pause";
            };
            btnClear.Click += (s, e) =>
            {
                logView.Clear();
                // Counts are reset to zero rather than removed, and the keys are copied first so
                // the loop does not enumerate the dictionary it is changing.
                foreach (LogChannel k in _counts.Keys.ToList()) _counts[k] = 0;
                UpdateChips();
            };
            btnCopy.Click += (s, e) =>
            {
                string txt = logView.AllText();
                // Clipboard.SetText rejects an empty string, so an empty log is not copied.
                if (txt.Length > 0) Clipboard.SetText(txt);
            };
            btnExport.Click += (s, e) =>
            {
                using (var dlg = new SaveFileDialog { Filter = "Text|*.txt",
                    FileName = "renlevex-log-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt" })
                {
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                        File.WriteAllText(dlg.FileName, logView.AllText());
                }
            };
            // Open the log folder in Explorer
            btnOpenFolder.Click += (s, e) =>
            {
                try
                {
                    // UseShellExecute lets the shell open a folder path; any failure, including an
                    // unset log service, is shown in a message box.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_log.LogFolder)
                    { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(FindForm(), ex.Message, "Open log folder");
                }
            };
            searchBox.SearchChanged += (s, e) => ApplyFilter();
            tglFollow.CheckedChanged += (s, e) => { };
        }

        public override string Title { get { return "Logs"; } }

        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _log = Get<IApplicationLogService>();
            _events = Get<IAppEvents>();

            // Badges are refreshed once after the bulk load instead of once per entry.
            foreach (ApplicationLogEntry e in _log.GetRecent(5000))
                Add(e, false);
            UpdateChips();

            // The event may fire on another thread, so the entry is marshalled to the UI thread.
            // The paused check runs there, and entries that arrive while paused are dropped and
            // not counted.
            _events.LogEmitted += (s, e) =>
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(() => { if (!_paused) Add(e, true); }));
            };
        }

        private void Add(ApplicationLogEntry e, bool refreshChips)
        {
            logView.Add(e);
            int c;
            // TryGetValue leaves c at 0 for an unseen channel, so its first entry stores 1.
            _counts.TryGetValue(e.Channel, out c);
            _counts[e.Channel] = c + 1;
            if (refreshChips) UpdateChips();
        }

        private void UpdateChips()
        {
            foreach (KeyValuePair<LogChannel, StatusBadge> kv in _chips)
            {
                int n;
                _counts.TryGetValue(kv.Key, out n);
                kv.Value.Text = kv.Key.ToString().ToUpperInvariant() + " " + n;
                // Hidden channels are muted whatever their kind. Otherwise Error is red, Warning
                // and Liquidation yellow, Signal and Execution green, and the rest blue.
                kv.Value.Tone = _off.Contains(kv.Key) ? BadgeTone.Muted
                    : kv.Key == LogChannel.Error ? BadgeTone.Red
                    : (kv.Key == LogChannel.Warning || kv.Key == LogChannel.Liquidation) ? BadgeTone.Yellow
                    : (kv.Key == LogChannel.Signal || kv.Key == LogChannel.Execution) ? BadgeTone.Green
                    : BadgeTone.Blue;
                kv.Value.Outline = _off.Contains(kv.Key);
            }
            // Re-lays out the toolbar so badges whose text changed are repositioned.
            flowTools.PerformLayout();
        }

        private void ApplyFilter()
        {
            // Built from every enum value, so a channel with no badge is never in _off and stays
            // shown.
            List<LogChannel> enabled = ((LogChannel[])Enum.GetValues(typeof(LogChannel)))
                .Where(c => !_off.Contains(c)).ToList();
            logView.SetFilter(enabled, searchBox.Query);
            UpdateChips();
        }

        /// <summary>
        /// Runs on every showing, so errors logged between visits are marked read on the next
        /// visit.
        /// </summary>
        public override void OnShown()
        {
            // Mark visible-as-read at the moment the operator opens this screen
            _log.MarkErrorsRead();
        }
    }
}
