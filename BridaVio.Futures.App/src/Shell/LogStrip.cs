/*
 * A collapsible log panel docks at the bottom of a WinForms window. When collapsed it is a
 * 28-pixel bar showing a label, an error-count badge and the latest message; when expanded it is
 * 220 pixels and adds a log list with Pause, Clear, Copy and Export buttons. Append counts errors
 * first and then runs the entries through a filter. The filter drops blank and known noisy
 * messages and lets two repeating messages through at most once per five-minute window. A message
 * that passes always replaces the last-line text, but it reaches the list only while not paused.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Shell
{
    public class LogStrip : UserControl, IThemeAware
    {
        /// <summary>
        /// Raised after the new height and panel visibility have already been applied.
        /// </summary>
        public event EventHandler ExpandedChanged;

        private bool _expanded;
        private bool _paused;
        /// <summary>
        /// Counts Error-channel entries since the last SetErrors call; the Clear button empties the
        /// list but leaves this count and the badge as they are.
        /// </summary>
        private int _errors;

        public bool Expanded { get { return _expanded; } }

        public LogStrip()
        {
            InitializeComponent();
            DoubleBuffered = true;
            Dock = DockStyle.Bottom;
            Height = 28;

            // Wire events
            btnChevron.Click += (s, e) => Toggle();
            // While paused, entries that pass the filter are dropped rather than buffered, but the
            // last line and the error badge keep updating.
            btnPause.Click += (s, e) => { _paused = !_paused; btnPause.Text = _paused ? "Resume" : "Pause"; };
            btnClear.Click += (s, e) => listLog.Clear();
            // Clipboard.SetText rejects an empty string, so the copy is skipped when the log holds
            // no text.
            btnCopy.Click += (s, e) => { string t = listLog.AllText(); if (t.Length > 0) Clipboard.SetText(t); };
            btnExport.Click += (s, e) =>
            {
                using (SaveFileDialog d = new SaveFileDialog())
                {
                    d.Filter = "Text|*.txt";
                    d.FileName = "renlevex-logs.txt";
                    if (d.ShowDialog() == DialogResult.OK)
                        File.WriteAllText(d.FileName, listLog.AllText());
                }
            };

            // Hides the badge and replaces the "1 error" placeholder text set in
            // InitializeComponent.
            SetErrors(0);
        }

        public void Toggle()
        {
            _expanded = !_expanded;
            // With the 28-pixel bar on top, 220 leaves 192 pixels for panelExpanded: 40 for the
            // toolbar and 152 for the list.
            Height = _expanded ? 220 : 28;
            panelExpanded.Visible = _expanded;
            btnChevron.Glyph = _expanded ? "\uE70D" : "\uE70E";
            if (ExpandedChanged != null)
                ExpandedChanged(this, EventArgs.Empty);
        }

        public void Append(ApplicationLogEntry entry)
        {
            if (entry == null)
                return;

            // Counting happens before filtering, so an Error entry whose text is blank still
            // raises the badge even though it is never shown.
            if (entry.Channel == LogChannel.Error) SetErrors(_errors + 1);

            string message = entry.ToString();
            if (mShouldSuppressProductionLog(entry, message))
                return;

            lblLastLine.Text = message;
            if (_paused)
                return;

            listLog.Add(entry);
        }


        /// <summary>
        /// Static, so the wallet check is serialised across every LogStrip instance, while the
        /// timestamp it guards belongs to each instance.
        /// </summary>
        private static readonly object _futureBalanceLogLock = new object();
        /// <summary>
        /// Overlap messages dropped in the current window; reset to zero when one is let through.
        /// </summary>
        private int _suppressedOverlapWarnings;
        private DateTime _lastOverlapWarningUtc = DateTime.MinValue;
        private DateTime _last_check = DateTime.MinValue;
        /// <summary>
        /// Returns true to drop a message. Failure keywords are checked before the noise rules, so
        /// a message containing both "timeout" and "[CANDLES]" is kept.
        /// </summary>
        private bool mShouldSuppressProductionLog(ApplicationLogEntry entry, string message)
        {
            if (entry == null)
                return true;

            if (string.IsNullOrWhiteSpace(message))
                return true;

            if (entry.Channel == LogChannel.Error)
                return false;

            if (message.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            if (message.IndexOf("exception", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            if (message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            if (message.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            if (message.IndexOf("Cycle skipped: previous cycle still running", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                DateTime overlapNowUtc = DateTime.UtcNow;
                // Example: a first warning at 10:00 passes because the stamp starts at MinValue.
                // One at 10:03 is dropped since 3 minutes is under 5. One at exactly 10:05 is not
                // under 5 minutes, so it passes and restarts the window.
                if (overlapNowUtc - _lastOverlapWarningUtc < TimeSpan.FromMinutes(5))
                {
                    _suppressedOverlapWarnings++;
                    return true;
                }

                _lastOverlapWarningUtc = overlapNowUtc;
                _suppressedOverlapWarnings = 0;
                return false;
            }

            // --- Suppress noisy info/debug channel messages ---

            // Cache initialization messages
            if (message.Contains("[CANDLES]"))
                return true;

            if (message.Contains("[CandleCache] MISS"))
                return true;
            if (message.Contains("[CandleCache] REFRESH EDGE"))
                return true;

            // Balance / wallet updates

            if (message.Contains("[FUTURES-BALANCE] Wallet"))
            {
                lock (_futureBalanceLogLock)
                {
                    DateTime now = DateTime.UtcNow;

                    // Same five-minute window as the overlap warning, tracked in its own
                    // timestamp.
                    if (now - _last_check < TimeSpan.FromMinutes(5))
                        return true;

                    _last_check = now;
                    return false;
                }
            }
            // Cache hit/miss logging
            if (message.Contains("[CandleCache] MISS"))
                return true;

            if (message.Contains("[IncomeCache] MISS"))
                return true;
            if (message.Contains("[IncomeCache] STORED"))
                return true;

            if (message.Contains("[UserTradesCache] MISS"))
                return true;
            if (message.Contains("[UserTradesCache] EXTEND"))
                return true;
            if (message.Contains("[UserTradesCache] STORED"))
                return true;

            // PnL verbose tracing
            if (message.Contains("[PnL] CALLED BY="))
                return true;
            // Broader than the line above; it drops any message containing CALLED BY=, with or
            // without the [PnL] prefix.
            if (message.Contains("CALLED BY="))
                return true;

            // Debug loading markers
            if (message.Contains("[IncomeHistory] Loading REALIZED_PNL directly"))
                return true;
            if (message.Contains("[IncomeHistory] REALIZED_PNL completed"))
                return true;

            // Dashboard debug
            if (message.Contains("[Dashboard] Period="))
                return true;

            // Portfolio balance calc
            if (message.Contains("[Portfolio] Balance history generated."))
                return true;

            // FuturesMonitor unchanged updates
            if (message.Contains("[FuturesMonitor]") && message.Contains("Changed=False"))
                return true;

            // Any message matching no rule is kept.
            return false;
        }

        public void SetErrors(int n)
        {
            _errors = n;
            badgeErrors.Visible = n > 0;
            // Zero hides the badge but still writes "0 errors"; exactly one reads "1 error".
            badgeErrors.Text = n.ToString() + (n == 1 ? " error" : " errors");
        }

        public void ApplyTheme()
        {
            ThemePalette pal = global::BridaVio.Futures.UI.Theme.Theme.Current;
            panelBar.BackColor = pal.BgApp;
            panelExpanded.BackColor = pal.BgSurface;
            flowToolbar.BackColor = pal.BgSurface;
            lblLogs.ForeColor = pal.TextPrimary;
            lblLogs.Font = global::BridaVio.Futures.UI.Theme.Theme.Fonts.BodySemibold;
            lblLastLine.ForeColor = pal.TextMuted;
            lblLastLine.Font = global::BridaVio.Futures.UI.Theme.Theme.Fonts.MonoSmall;
            // The list reads the palette when it paints, so invalidating it is enough to pick up
            // new colors.
            listLog.Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            ThemePalette pal = global::BridaVio.Futures.UI.Theme.Theme.Current;
            // Draws a one-pixel BorderSubtle line across the top edge to separate the strip from
            // the content above.
            e.Graphics.Clear(pal.BgApp);
            using (Pen p = new Pen(pal.BorderSubtle))
                e.Graphics.DrawLine(p, 0, 0, Width, 0);
        }

        // ---- designer-style instantiation (manual) ----

        private System.ComponentModel.IContainer components;
        private Panel panelBar;
        internal IconButton btnChevron;
        private Label lblLogs;
        private StatusBadge badgeErrors;
        private Label lblLastLine;
        private Panel panelExpanded;
        private LogView listLog;
        private FlowLayoutPanel flowToolbar;
        private ThemedButton btnPause, btnClear, btnCopy, btnExport;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// panelExpanded is added before panelBar, and listLog before flowToolbar. WinForms docks
        /// controls in reverse order of addition, so the Top-docked control claims its height first
        /// and the Fill control takes the rest below it.
        /// </summary>
        private void InitializeComponent()
        {
            panelBar = new Panel();
            btnChevron = new IconButton();
            lblLogs = new Label();
            badgeErrors = new StatusBadge();
            lblLastLine = new Label();
            panelExpanded = new Panel();
            listLog = new LogView();
            flowToolbar = new FlowLayoutPanel();
            btnPause = new ThemedButton();
            btnClear = new ThemedButton();
            btnCopy = new ThemedButton();
            btnExport = new ThemedButton();
            panelBar.SuspendLayout();
            panelExpanded.SuspendLayout();
            flowToolbar.SuspendLayout();
            SuspendLayout();
            // panelBar
            panelBar.Controls.Add(lblLastLine);
            panelBar.Controls.Add(badgeErrors);
            panelBar.Controls.Add(lblLogs);
            panelBar.Controls.Add(btnChevron);
            panelBar.Dock = DockStyle.Top;
            panelBar.Location = new Point(0, 0);
            panelBar.Name = "panelBar";
            panelBar.Size = new Size(1440, 28);
            panelBar.TabIndex = 0;
            // btnChevron
            btnChevron.Glyph = "\uE70E";
            btnChevron.Location = new Point(8, 2);
            btnChevron.Name = "btnChevron";
            btnChevron.Size = new Size(24, 24);
            // lblLogs
            lblLogs.AutoSize = true;
            lblLogs.Location = new Point(38, 6);
            lblLogs.Name = "lblLogs";
            lblLogs.Tag = "semibold";
            lblLogs.Text = "Logs";
            // badgeErrors
            badgeErrors.Location = new Point(80, 4);
            badgeErrors.Name = "badgeErrors";
            badgeErrors.Text = "1 error";
            badgeErrors.Tone = BadgeTone.Danger;
            // lblLastLine
            lblLastLine.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblLastLine.AutoEllipsis = true;
            lblLastLine.Location = new Point(160, 6);
            lblLastLine.Name = "lblLastLine";
            lblLastLine.Size = new Size(1270, 16);
            lblLastLine.Tag = "mono";
            lblLastLine.Text = "";
            // panelExpanded
            panelExpanded.Controls.Add(listLog);
            panelExpanded.Controls.Add(flowToolbar);
            panelExpanded.Dock = DockStyle.Fill;
            panelExpanded.Location = new Point(0, 28);
            panelExpanded.Name = "panelExpanded";
            panelExpanded.Size = new Size(1440, 192);
            panelExpanded.TabIndex = 1;
            panelExpanded.Visible = false;
            // flowToolbar — owns its own horizontal layout (per-control Margin)
            // so we don't rely on Anchor inside a FlowLayoutPanel (Anchor is
            // a no-op there and produces overlapping buttons).
            flowToolbar.Controls.Add(btnPause);
            flowToolbar.Controls.Add(btnClear);
            flowToolbar.Controls.Add(btnCopy);
            flowToolbar.Controls.Add(btnExport);
            flowToolbar.Dock = DockStyle.Top;
            flowToolbar.Location = new Point(0, 0);
            flowToolbar.Name = "flowToolbar";
            flowToolbar.Padding = new Padding(8, 4, 8, 4);
            flowToolbar.Size = new Size(1440, 40);
            flowToolbar.WrapContents = false;

            btnPause.Name = "btnPause";
            btnPause.Size = new Size(80, 28);
            btnPause.Text = "Pause";
            btnPause.Margin = new Padding(0, 0, 8, 0);

            btnClear.Name = "btnClear";
            btnClear.Size = new Size(80, 28);
            btnClear.Text = "Clear";
            btnClear.Margin = new Padding(0, 0, 8, 0);

            btnCopy.Name = "btnCopy";
            btnCopy.Size = new Size(80, 28);
            btnCopy.Text = "Copy";
            btnCopy.Margin = new Padding(0, 0, 8, 0);

            btnExport.Name = "btnExport";
            btnExport.Size = new Size(80, 28);
            btnExport.Text = "Export";
            btnExport.Margin = new Padding(0, 0, 8, 0);
            // listLog
            listLog.Dock = DockStyle.Fill;
            listLog.Location = new Point(0, 40);
            listLog.Name = "listLog";
            listLog.Size = new Size(1440, 152);
            // LogStrip
            Controls.Add(panelExpanded);
            Controls.Add(panelBar);
            Name = "LogStrip";
            Size = new Size(1440, 28);
            panelBar.ResumeLayout(false);
            panelBar.PerformLayout();
            panelExpanded.ResumeLayout(false);
            flowToolbar.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
