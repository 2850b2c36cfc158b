/*
 * A WinForms screen for clearing old signals. The user previews which stored signals can be
 * archived and purged under a retention period and a switch that protects gate-passed signals,
 * then purges exactly that previewed set. A preview asks the signal tracker for counts, stores the
 * result together with the options that produced it, and enables the purge button only when there
 * are candidates. Changing either option bumps a version counter and drops the stored preview, so
 * every purge needs a fresh preview. A purge asks for confirmation, hands the previewed candidate
 * ids and total to the tracker, shows the result and clears the approval; a failure also clears
 * it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BridaVio.Advisory;
using BridaVio.Futures.App.Dialogs;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.UI;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Screens
{
    public class SignalMaintenanceScreen : ScreenBase
    {
        public override string Title => "Signal Maintenance";

        private ISignalTracker _signals;
        private IApplicationLogService _log;
        /// <summary>
        /// The last preview the user may purge from, or null when there is none or it is stale.
        /// PurgeAsync returns at once while this is null.
        /// </summary>
        private SignalPurgePreview _approved;
        /// <summary>
        /// The options that produced _approved. Purge sends these rather than re-reading the
        /// controls, so the tracker gets the same retention and protection values the user saw in
        /// the preview.
        /// </summary>
        private SignalPurgeOptions _approvedOptions;
        /// <summary>
        /// Incremented on every option change. PreviewAsync compares it after its await so a result
        /// computed for settings that have since changed is dropped.
        /// </summary>
        private int _optionsVersion;

        public SignalMaintenanceScreen()
        {
            InitializeComponent();

            // The handlers await the async methods, so code after each await resumes on the UI
            // thread through the WinForms synchronization context and can update controls
            // directly.
            btnPreview.Click += async (s, e) => await PreviewAsync();
            btnPurge.Click += async (s, e) => await PurgeAsync();

            // The option controls only invalidate and never re-run the preview.
            // InitializeComponent sets the starting value 90 and the checked state before these
            // handlers are attached, so those initial assignments do not invalidate anything.
            numRetentionDays.ValueChanged += (s, e) => InvalidatePreview();
            chkProtectGatePassed.CheckedChanged += (s, e) => InvalidatePreview();
        }

        /// <summary>
        /// Resolves the tracker and the log service through the base screen. This must run before
        /// either button is clicked, because both actions use these fields.
        /// </summary>
        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);

            _signals = Get<ISignalTracker>();
            _log = Get<IApplicationLogService>();
        }

        /// <summary>
        /// Resets the screen every time it is shown, so a preview left from an earlier visit cannot
        /// be purged.
        /// </summary>
        public override void OnShown()
        {
            ResetScreen();
        }

        private void ResetScreen()
        {
            _approved = null;
            _approvedOptions = null;

            lblTotal.Text = "—";
            lblCandidates.Text = "—";
            lblCutoff.Text = "—";

            lblExecuted.Text = "—";
            lblActive.Text = "—";
            lblRecent.Text = "—";
            lblLinked.Text = "—";
            lblGatePassed.Text = "—";

            lblWins.Text = "—";
            lblLosses.Text = "—";
            lblUnknown.Text = "—";

            lblBackupPath.Text = "—";
            lblArchivePath.Text = "—";

            lblStatus.Text = "Run Preview to calculate which historical signals are eligible.";

            btnPurge.Enabled = false;
        }

        /// <summary>
        /// Builds a new options object on each call, which snapshots the control values at that
        /// moment.
        /// </summary>
        private SignalPurgeOptions GetOptions()
        {
            return new SignalPurgeOptions
            {
                RetentionDays = numRetentionDays.Value,
                ProtectGatePassed = chkProtectGatePassed.Checked
            };
        }

        /// <summary>
        /// Example: a preview starts while the version is 3, and the user edits the retention days,
        /// making it 4. When the preview returns, the versions no longer match, so its result is
        /// thrown away.
        /// </summary>
        private void InvalidatePreview()
        {
            _optionsVersion++;
            _approved = null;
            _approvedOptions = null;

            btnPurge.Enabled = false;
            lblStatus.Text = "Settings changed. Run Preview again.";
        }

        private async System.Threading.Tasks.Task PreviewAsync()
        {
            btnPreview.Enabled = false;
            btnPurge.Enabled = false;

            try
            {
                // Captured before the await so the check after the await can detect option changes
                // made while the tracker was working.
                var version = _optionsVersion;
                var options = GetOptions();

                lblStatus.Text = "Calculating purge eligibility...";

                var preview = await _signals.PreviewPurgeAsync(options);

                // If the settings changed, nothing is bound. The status keeps the text set by
                // InvalidatePreview, and the finally block still re-enables Preview.
                if (version != _optionsVersion)
                    return;

                _approved = preview;
                _approvedOptions = options;

                BindPreview(preview);

                // A preview with zero candidates is stored but leaves Purge disabled.
                btnPurge.Enabled = preview.Candidates > 0;

                _log.Emit(
                    LogChannel.Info,
                    "[SignalMaintenance] Preview | Total=" + preview.Total +
                    " | Candidates=" + preview.Candidates +
                    " | RetentionDays=" + options.RetentionDays);
            }
            catch (Exception ex)
            {
                // Dropping the approval on failure stops an older successful preview from
                // remaining purgeable.
                _approved = null;
                _approvedOptions = null;
                btnPurge.Enabled = false;

                lblStatus.Text = "Preview failed.";

                _log.Emit(
                    LogChannel.Error,
                    "[SignalMaintenance] Preview failed: " + ex.Message);

                MessageBox.Show(
                    FindForm(),
                    ex.Message,
                    "Signal purge preview failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                btnPreview.Enabled = true;
            }
        }

        /// <summary>
        /// Counts use the "N0" format, which adds the current culture's group separators and no
        /// decimals; for example, 12345 shows as "12,345" under en-US. The cutoff value is printed
        /// as it is, followed by " UTC". A null preview leaves every label unchanged.
        /// </summary>
        private void BindPreview(SignalPurgePreview preview)
        {
            if (preview == null)
                return;

            lblTotal.Text = preview.Total.ToString("N0");
            lblCandidates.Text = preview.Candidates.ToString("N0");
            lblCutoff.Text =
                preview.CutoffUtc.ToString("yyyy-MM-dd HH:mm:ss") +
                " UTC";

            lblExecuted.Text = preview.ProtectedExecuted.ToString("N0");
            lblActive.Text = preview.ProtectedActive.ToString("N0");
            lblRecent.Text = preview.ProtectedRecent.ToString("N0");
            lblLinked.Text = preview.ProtectedLinked.ToString("N0");
            lblGatePassed.Text = preview.ProtectedGatePassed.ToString("N0");

            lblWins.Text = preview.EligibleWin.ToString("N0");
            lblLosses.Text = preview.EligibleLoss.ToString("N0");
            lblUnknown.Text = preview.EligibleUnknown.ToString("N0");

            if (preview.Candidates > 0)
            {
                lblStatus.Text =
                    preview.Candidates.ToString("N0") +
                    " historical signals are eligible for archive and purge.";
            }
            else
            {
                lblStatus.Text = "No signals are currently eligible.";
            }
        }

        private async System.Threading.Tasks.Task PurgeAsync()
        {
            // Purging needs a stored preview together with the options it used, and at least one
            // candidate.
            if (_approved == null || _approvedOptions == null)
                return;

            if (_approved.Candidates <= 0)
                return;

            // The dialog shows the approved numbers, not the current control values, so the user
            // confirms exactly what will be sent.
            var approval =
                RenlevexConfirmDialog.Show(
                    FindForm(),
                    "Confirm Signal History Purge",
                    "Archive and remove " +
                    _approved.Candidates.ToString("N0") +
                    " eligible historical signals?" +
                    "\r\n\r\nRetention: " +
                    _approvedOptions.RetentionDays +
                    " days" +
                    "\r\nCutoff: " +
                    _approved.CutoffUtc.ToString("yyyy-MM-dd HH:mm:ss") +
                    " UTC" +
                    "\r\n\r\n" +
                    "A complete backup and separate archive will be created " +
                    "before records are removed.\r\n\r\n" +
                    "No Binance positions or Futures Tracker records will be modified.",
                    "Archive and purge",
                    "Cancel",
                    "This operation removes the selected historical signals " +
                    "from the active signal history.");

            // Any answer other than Yes cancels and keeps the approval, so the user can still
            // confirm later without previewing again.
            if (approval != DialogResult.Yes)
                return;

            btnPurge.Enabled = false;
            btnPreview.Enabled = false;

            try
            {
                lblStatus.Text = "Creating backup and archive...";

                // Sends the id list copied from the preview along with the total counted at
                // preview time. An InvalidOperationException from this call is treated as "not
                // applied" and reported as a warning.
                var result = await _signals.PurgeAsync(
                    _approvedOptions,
                    _approved.CandidateIds.ToList(),
                    _approved.Total);

                BindResult(result);

                _log.Emit(
                    LogChannel.Info,
                    "[SignalMaintenance] Purge completed | Before=" +
                    result.Before +
                    " | Removed=" +
                    result.Removed +
                    " | After=" +
                    result.After);

                // Clearing the approval after success means the same id list cannot be purged
                // twice; a new purge needs a new preview.
                _approved = null;
                _approvedOptions = null;
                btnPurge.Enabled = false;
            }
            catch (InvalidOperationException ex)
            {
                // Drops the approval and disables Purge, so a retry needs a new preview.
                InvalidatePreview();

                _log.Emit(
                    LogChannel.Warning,
                    "[SignalMaintenance] Purge not applied: " + ex.Message);

                MessageBox.Show(
                    FindForm(),
                    ex.Message + "\r\n\r\nRun Preview again before retrying.",
                    "Signal purge not applied",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                InvalidatePreview();

                _log.Emit(
                    LogChannel.Error,
                    "[SignalMaintenance] Purge failed: " + ex.Message);

                MessageBox.Show(
                    FindForm(),
                    ex.Message,
                    "Signal purge failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Preview is re-enabled whatever the outcome; Purge comes back only through a
                // later successful preview.
                btnPreview.Enabled = true;
            }
        }

        /// <summary>
        /// After a purge, the remaining count replaces the total and the candidate count shows "0".
        /// The protected and win/loss labels keep their preview values. A blank or whitespace path
        /// is shown as a dash.
        /// </summary>
        private void BindResult(SignalPurgeResult result)
        {
            if (result == null)
                return;

            lblTotal.Text = result.After.ToString("N0");
            lblCandidates.Text = "0";

            lblBackupPath.Text =
                string.IsNullOrWhiteSpace(result.BackupPath)
                    ? "—"
                    : result.BackupPath;

            lblArchivePath.Text =
                string.IsNullOrWhiteSpace(result.ArchivePath)
                    ? "—"
                    : result.ArchivePath;

            lblStatus.Text =
                "Purge completed. " +
                result.Removed.ToString("N0") +
                " signals removed; " +
                result.After.ToString("N0") +
                " remain.";
        }

        /// <summary>
        /// The components container is disposed only on an explicit dispose; base.Dispose disposes
        /// the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Attached to the options, protected and eligible cards, so their value labels keep
        /// hugging the right edge when a card resizes.
        /// </summary>
        private void SignalCard_Resize(object sender, EventArgs e)
        {
            LayoutValueLabels();
        }

        /// <summary>
        /// Builds the header and a two-by-two grid of cards with layout suspended, then positions
        /// the value labels once for the initial card widths before layout resumes.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.mainScroll = new BridaVio.Futures.UI.Controls.ScrollPanel();
            this.mainTable = new System.Windows.Forms.TableLayoutPanel();
            this.cardOptions = new BridaVio.Futures.UI.Controls.SectionCard();
            this.cardProtected = new BridaVio.Futures.UI.Controls.SectionCard();
            this.cardEligible = new BridaVio.Futures.UI.Controls.SectionCard();
            this.cardResult = new BridaVio.Futures.UI.Controls.SectionCard();

            this.cardOptions.Resize += new System.EventHandler(this.SignalCard_Resize);
            this.cardProtected.Resize += new System.EventHandler(this.SignalCard_Resize);
            this.cardEligible.Resize += new System.EventHandler(this.SignalCard_Resize);
            this.lblRetentionKey = new System.Windows.Forms.Label();
            this.numRetentionDays = new BridaVio.Futures.UI.Controls.NumericField();
            this.chkProtectGatePassed = new System.Windows.Forms.CheckBox();
            this.btnPreview = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.btnPurge = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.lblTotalKey = new System.Windows.Forms.Label();
            this.lblTotal = new System.Windows.Forms.Label();
            this.lblCutoffKey = new System.Windows.Forms.Label();
            this.lblCutoff = new System.Windows.Forms.Label();
            this.lblExecutedKey = new System.Windows.Forms.Label();
            this.lblExecuted = new System.Windows.Forms.Label();
            this.lblActiveKey = new System.Windows.Forms.Label();
            this.lblActive = new System.Windows.Forms.Label();
            this.lblRecentKey = new System.Windows.Forms.Label();
            this.lblRecent = new System.Windows.Forms.Label();
            this.lblLinkedKey = new System.Windows.Forms.Label();
            this.lblLinked = new System.Windows.Forms.Label();
            this.lblGatePassedKey = new System.Windows.Forms.Label();
            this.lblGatePassed = new System.Windows.Forms.Label();
            this.lblCandidatesKey = new System.Windows.Forms.Label();
            this.lblCandidates = new System.Windows.Forms.Label();
            this.lblWinsKey = new System.Windows.Forms.Label();
            this.lblWins = new System.Windows.Forms.Label();
            this.lblLossesKey = new System.Windows.Forms.Label();
            this.lblLosses = new System.Windows.Forms.Label();
            this.lblUnknownKey = new System.Windows.Forms.Label();
            this.lblUnknown = new System.Windows.Forms.Label();
            this.lblStatusKey = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblBackupKey = new System.Windows.Forms.Label();
            this.lblBackupPath = new System.Windows.Forms.Label();
            this.lblArchiveKey = new System.Windows.Forms.Label();
            this.lblArchivePath = new System.Windows.Forms.Label();
            this.lblSafetyNote = new System.Windows.Forms.Label();
            this.panelHeader.SuspendLayout();
            this.mainScroll.SuspendLayout();
            this.mainTable.SuspendLayout();
            this.cardOptions.SuspendLayout();
            this.cardProtected.SuspendLayout();
            this.cardEligible.SuspendLayout();
            this.cardResult.SuspendLayout();
            this.SuspendLayout();

            this.panelHeader.Controls.Add(this.btnPreview);
            this.panelHeader.Controls.Add(this.lblSubtitle);
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(1208, 64);
            this.panelHeader.TabIndex = 0;

            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Signal Maintenance";

            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new System.Drawing.Point(24, 42);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Tag = "caption";
            this.lblSubtitle.Text = "Archive and remove eligible historical advisory signals.";

            this.btnPreview.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnPreview.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnPreview.Location = new System.Drawing.Point(1064, 16);
            this.btnPreview.Name = "btnPreview";
            this.btnPreview.Size = new System.Drawing.Size(120, 32);
            this.btnPreview.TabIndex = 0;
            this.btnPreview.Text = "Preview";
            this.btnPreview.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Primary;

            this.mainScroll.Controls.Add(this.mainTable);
            this.mainScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainScroll.Location = new System.Drawing.Point(0, 64);
            this.mainScroll.Name = "mainScroll";
            this.mainScroll.Padding = new System.Windows.Forms.Padding(8);
            this.mainScroll.TabIndex = 1;

            this.mainTable.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.mainTable.ColumnCount = 2;
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.mainTable.Controls.Add(this.cardOptions, 0, 0);
            this.mainTable.Controls.Add(this.cardProtected, 1, 0);
            this.mainTable.Controls.Add(this.cardEligible, 0, 1);
            this.mainTable.Controls.Add(this.cardResult, 1, 1);
            this.mainTable.Location = new System.Drawing.Point(16, 8);
            this.mainTable.Margin = new System.Windows.Forms.Padding(0);
            this.mainTable.Name = "mainTable";
            this.mainTable.RowCount = 2;
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 280F));
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 300F));
            this.mainTable.Size = new System.Drawing.Size(1176, 580);
            this.mainTable.TabIndex = 0;

            this.cardOptions.Controls.Add(this.lblRetentionKey);
            this.cardOptions.Controls.Add(this.numRetentionDays);
            this.cardOptions.Controls.Add(this.chkProtectGatePassed);
            this.cardOptions.Controls.Add(this.lblTotalKey);
            this.cardOptions.Controls.Add(this.lblTotal);
            this.cardOptions.Controls.Add(this.lblCutoffKey);
            this.cardOptions.Controls.Add(this.lblCutoff);
            this.cardOptions.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardOptions.Margin = new System.Windows.Forms.Padding(8);
            this.cardOptions.Name = "cardOptions";
            this.cardOptions.Padding = new System.Windows.Forms.Padding(16, 44, 16, 12);
            this.cardOptions.TabIndex = 0;
            this.cardOptions.Title = "Purge options";

            this.ConfigureKeyLabel(this.lblRetentionKey, "Retention period", 16, 54);
            this.numRetentionDays.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.numRetentionDays.Location = new System.Drawing.Point(430, 50);
            this.numRetentionDays.Minimum = 1;
            this.numRetentionDays.Maximum = 3650;
            this.numRetentionDays.Value = 90;
            this.numRetentionDays.Size = new System.Drawing.Size(120, 26);
            this.numRetentionDays.TabIndex = 0;

            this.chkProtectGatePassed.AutoSize = true;
            this.chkProtectGatePassed.Location = new System.Drawing.Point(16, 94);
            this.chkProtectGatePassed.Name = "chkProtectGatePassed";
            this.chkProtectGatePassed.TabIndex = 1;
            this.chkProtectGatePassed.Text = "Protect gate-passed signals";
            this.chkProtectGatePassed.Checked = true;

            this.ConfigureKeyLabel(this.lblTotalKey, "Total signals", 16, 142);
            this.ConfigureValueLabel(this.lblTotal, 142);

            this.ConfigureKeyLabel(this.lblCutoffKey, "Cutoff", 16, 178);
            this.ConfigureValueLabel(this.lblCutoff, 178);
            this.lblCutoff.Location = new System.Drawing.Point(250, 178);
            this.lblCutoff.Size = new System.Drawing.Size(300, 20);

            this.cardProtected.Controls.Add(this.lblExecutedKey);
            this.cardProtected.Controls.Add(this.lblExecuted);
            this.cardProtected.Controls.Add(this.lblActiveKey);
            this.cardProtected.Controls.Add(this.lblActive);
            this.cardProtected.Controls.Add(this.lblRecentKey);
            this.cardProtected.Controls.Add(this.lblRecent);
            this.cardProtected.Controls.Add(this.lblLinkedKey);
            this.cardProtected.Controls.Add(this.lblLinked);
            this.cardProtected.Controls.Add(this.lblGatePassedKey);
            this.cardProtected.Controls.Add(this.lblGatePassed);
            this.cardProtected.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardProtected.Margin = new System.Windows.Forms.Padding(8);
            this.cardProtected.Name = "cardProtected";
            this.cardProtected.Padding = new System.Windows.Forms.Padding(16, 44, 16, 12);
            this.cardProtected.TabIndex = 1;
            this.cardProtected.Title = "Protected signals";

            this.ConfigureKeyLabel(this.lblExecutedKey, "Executed / Binance", 16, 52);
            this.ConfigureValueLabel(this.lblExecuted, 52);

            this.ConfigureKeyLabel(this.lblActiveKey, "Active / pending", 16, 86);
            this.ConfigureValueLabel(this.lblActive, 86);

            this.ConfigureKeyLabel(this.lblRecentKey, "Inside retention", 16, 120);
            this.ConfigureValueLabel(this.lblRecent, 120);

            this.ConfigureKeyLabel(this.lblLinkedKey, "Parent / child linked", 16, 154);
            this.ConfigureValueLabel(this.lblLinked, 154);

            this.ConfigureKeyLabel(this.lblGatePassedKey, "Gate passed", 16, 188);
            this.ConfigureValueLabel(this.lblGatePassed, 188);

            this.cardEligible.Controls.Add(this.lblCandidatesKey);
            this.cardEligible.Controls.Add(this.lblCandidates);
            this.cardEligible.Controls.Add(this.lblWinsKey);
            this.cardEligible.Controls.Add(this.lblWins);
            this.cardEligible.Controls.Add(this.lblLossesKey);
            this.cardEligible.Controls.Add(this.lblLosses);
            this.cardEligible.Controls.Add(this.lblUnknownKey);
            this.cardEligible.Controls.Add(this.lblUnknown);
            this.cardEligible.Controls.Add(this.btnPurge);
            this.cardEligible.Controls.Add(this.lblSafetyNote);
            this.cardEligible.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardEligible.Margin = new System.Windows.Forms.Padding(8);
            this.cardEligible.Name = "cardEligible";
            this.cardEligible.Padding = new System.Windows.Forms.Padding(16, 44, 16, 12);
            this.cardEligible.TabIndex = 2;
            this.cardEligible.Title = "Eligible for archive and purge";

            this.ConfigureKeyLabel(this.lblCandidatesKey, "Eligible signals", 16, 54);
            this.ConfigureValueLabel(this.lblCandidates, 54);

            this.ConfigureKeyLabel(this.lblWinsKey, "Win", 16, 88);
            this.ConfigureValueLabel(this.lblWins, 88);

            this.ConfigureKeyLabel(this.lblLossesKey, "Loss", 16, 122);
            this.ConfigureValueLabel(this.lblLosses, 122);

            this.ConfigureKeyLabel(this.lblUnknownKey, "Unknown", 16, 156);
            this.ConfigureValueLabel(this.lblUnknown, 156);

            this.btnPurge.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnPurge.Location = new System.Drawing.Point(16, 198);
            this.btnPurge.Name = "btnPurge";
            this.btnPurge.Size = new System.Drawing.Size(220, 32);
            this.btnPurge.TabIndex = 0;
            this.btnPurge.Text = "Archive and purge";
            this.btnPurge.Enabled = false;
            this.btnPurge.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Primary;

            this.lblSafetyNote.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblSafetyNote.Location = new System.Drawing.Point(16, 238);
            this.lblSafetyNote.Name = "lblSafetyNote";
            this.lblSafetyNote.Size = new System.Drawing.Size(534, 40);
            this.lblSafetyNote.Tag = "caption";
            this.lblSafetyNote.Text = "A complete backup and separate purge archive are created before records are removed.";

            this.cardResult.Controls.Add(this.lblStatusKey);
            this.cardResult.Controls.Add(this.lblStatus);
            this.cardResult.Controls.Add(this.lblBackupKey);
            this.cardResult.Controls.Add(this.lblBackupPath);
            this.cardResult.Controls.Add(this.lblArchiveKey);
            this.cardResult.Controls.Add(this.lblArchivePath);
            this.cardResult.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardResult.Margin = new System.Windows.Forms.Padding(8);
            this.cardResult.Name = "cardResult";
            this.cardResult.Padding = new System.Windows.Forms.Padding(16, 44, 16, 12);
            this.cardResult.TabIndex = 3;
            this.cardResult.Title = "Maintenance result";

            this.ConfigureKeyLabel(this.lblStatusKey, "Status", 16, 54);
            this.lblStatus.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblStatus.Location = new System.Drawing.Point(120, 52);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(430, 50);
            this.lblStatus.Tag = "semibold";
            this.lblStatus.Text = "Run Preview to calculate eligibility.";

            this.ConfigureKeyLabel(this.lblBackupKey, "Full backup", 16, 116);
            this.lblBackupPath.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblBackupPath.AutoEllipsis = true;
            this.lblBackupPath.Location = new System.Drawing.Point(16, 142);
            this.lblBackupPath.Name = "lblBackupPath";
            this.lblBackupPath.Size = new System.Drawing.Size(534, 40);
            this.lblBackupPath.Tag = "caption";
            this.lblBackupPath.Text = "—";

            this.ConfigureKeyLabel(this.lblArchiveKey, "Purge archive", 16, 192);
            this.lblArchivePath.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblArchivePath.AutoEllipsis = true;
            this.lblArchivePath.Location = new System.Drawing.Point(16, 218);
            this.lblArchivePath.Name = "lblArchivePath";
            this.lblArchivePath.Size = new System.Drawing.Size(534, 40);
            this.lblArchivePath.Tag = "caption";
            this.lblArchivePath.Text = "—";

            this.Controls.Add(this.mainScroll);
            this.Controls.Add(this.panelHeader);
            this.Name = "SignalMaintenanceScreen";
            this.Size = new System.Drawing.Size(1208, 720);

            this.cardResult.ResumeLayout(false);
            this.cardResult.PerformLayout();
            this.cardEligible.ResumeLayout(false);
            this.cardEligible.PerformLayout();
            this.cardProtected.ResumeLayout(false);
            this.cardProtected.PerformLayout();
            this.cardOptions.ResumeLayout(false);
            this.cardOptions.PerformLayout();
            this.mainTable.ResumeLayout(false);
            this.mainScroll.ResumeLayout(false);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();

            this.LayoutValueLabels();

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Key labels size themselves to their text and stay at the fixed coordinates they are
        /// given.
        /// </summary>
        private void ConfigureKeyLabel(Label label, string text, int x, int y)
        {
            label.AutoSize = true;
            label.Location = new System.Drawing.Point(x, y);
            label.Tag = "secondary";
            label.Text = text;
        }

        /// <summary>
        /// Example: for an options card with a client width of 580, width is 560. lblTotal.Left
        /// becomes Max(180, 320), which is 320, so its right edge lands at 560. lblCutoff.Left
        /// becomes 260, and the 120-wide retention field moves to 440. When the card is narrow, the
        /// Max floors stop the labels sliding left over their key labels. The null checks let this
        /// run before the cards exist.
        /// </summary>
        private void LayoutValueLabels()
        {
            if (this.cardOptions != null)
            {
                var width = this.cardOptions.ClientSize.Width - 20;
                this.lblTotal.Left = Math.Max(180, width - 240);
                this.lblTotal.Width = 240;

                this.lblCutoff.Left = Math.Max(180, width - 300);
                this.lblCutoff.Width = 300;

                if (this.numRetentionDays != null)
                {
                    this.numRetentionDays.Left = Math.Max(250, width - this.numRetentionDays.Width);
                }
            }

            if (this.cardProtected != null)
            {
                var width = this.cardProtected.ClientSize.Width - 20;
                // All five protected-count labels share one left edge, with a floor of 220.
                var left = Math.Max(220, width - 240);

                this.lblExecuted.Left = left;
                this.lblExecuted.Width = 240;

                this.lblActive.Left = left;
                this.lblActive.Width = 240;

                this.lblRecent.Left = left;
                this.lblRecent.Width = 240;

                this.lblLinked.Left = left;
                this.lblLinked.Width = 240;

                this.lblGatePassed.Left = left;
                this.lblGatePassed.Width = 240;
            }

            if (this.cardEligible != null)
            {
                var width = this.cardEligible.ClientSize.Width - 20;
                // The eligible-count labels use the same rule as the protected card, so the two
                // columns line up.
                var left = Math.Max(220, width - 240);

                this.lblCandidates.Left = left;
                this.lblCandidates.Width = 240;

                this.lblWins.Left = left;
                this.lblWins.Width = 240;

                this.lblLosses.Left = left;
                this.lblLosses.Width = 240;

                this.lblUnknown.Left = left;
                this.lblUnknown.Width = 240;
            }
        }

        /// <summary>
        /// Value labels get a fixed size of 240 by 20 with right-aligned text, starting at x 300.
        /// LayoutValueLabels later overrides Left and Width for the labels it handles.
        /// </summary>
        private void ConfigureValueLabel(Label label, int y)
        {
            label.AutoSize = false;
            label.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            label.Location = new System.Drawing.Point(300, y);
            label.Size = new System.Drawing.Size(240, 20);
            label.Tag = "semibold";
            label.Text = "—";
            label.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblTitle;
        private BridaVio.Futures.UI.Controls.ScrollPanel mainScroll;
        private System.Windows.Forms.TableLayoutPanel mainTable;
        private BridaVio.Futures.UI.Controls.SectionCard cardOptions;
        private BridaVio.Futures.UI.Controls.SectionCard cardProtected;
        private BridaVio.Futures.UI.Controls.SectionCard cardEligible;
        private BridaVio.Futures.UI.Controls.SectionCard cardResult;
        private System.Windows.Forms.Label lblRetentionKey;
        private BridaVio.Futures.UI.Controls.NumericField numRetentionDays;
        private System.Windows.Forms.CheckBox chkProtectGatePassed;
        private BridaVio.Futures.UI.Controls.ThemedButton btnPreview;
        private BridaVio.Futures.UI.Controls.ThemedButton btnPurge;
        private System.Windows.Forms.Label lblTotalKey;
        private System.Windows.Forms.Label lblTotal;
        private System.Windows.Forms.Label lblCutoffKey;
        private System.Windows.Forms.Label lblCutoff;
        private System.Windows.Forms.Label lblExecutedKey;
        private System.Windows.Forms.Label lblExecuted;
        private System.Windows.Forms.Label lblActiveKey;
        private System.Windows.Forms.Label lblActive;
        private System.Windows.Forms.Label lblRecentKey;
        private System.Windows.Forms.Label lblRecent;
        private System.Windows.Forms.Label lblLinkedKey;
        private System.Windows.Forms.Label lblLinked;
        private System.Windows.Forms.Label lblGatePassedKey;
        private System.Windows.Forms.Label lblGatePassed;
        private System.Windows.Forms.Label lblCandidatesKey;
        private System.Windows.Forms.Label lblCandidates;
        private System.Windows.Forms.Label lblWinsKey;
        private System.Windows.Forms.Label lblWins;
        private System.Windows.Forms.Label lblLossesKey;
        private System.Windows.Forms.Label lblLosses;
        private System.Windows.Forms.Label lblUnknownKey;
        private System.Windows.Forms.Label lblUnknown;
        private System.Windows.Forms.Label lblStatusKey;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblBackupKey;
        private System.Windows.Forms.Label lblBackupPath;
        private System.Windows.Forms.Label lblArchiveKey;
        private System.Windows.Forms.Label lblArchivePath;
        private System.Windows.Forms.Label lblSafetyNote;
    }
}
