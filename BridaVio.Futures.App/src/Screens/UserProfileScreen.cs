/*
 * Presents and edits the local user profile, license state, Binance API credentials and
 * subscription package choice on one WinForms screen. Initialize resolves the services and
 * subscribes to license and package-pricing events. OnShown then runs LoadAsync, which fills each
 * card in turn. Buttons open modal dialogs, call a service, then rebind the affected card. Two
 * fields are shared across handlers: _loaded gates the email autosave, and _selectedPackage is
 * written by the package cards and read by the license request. Service events are marshalled onto
 * the UI thread with BeginInvoke and unsubscribed in Dispose.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Core.Models.MessageChannel;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;
using BridaVio.Futures.Integration;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>
    /// Hosted as a screen whose Title is fixed; its services only exist after Initialize runs, so
    /// the constructor wires handlers but must not call any service.
    /// </summary>
    public class UserProfileScreen : ScreenBase
    {
        private IUserProfileService _profile;
        private ILicenseService _license;
        private IBinanceTradingService _binance;
        private IRuntimeStatusService _runtime;
        private IAppEvents _events;
        private IApplicationLogService _log;
        /// <summary>
        /// Stays false while LoadAsync writes txtEmail, so the TextChanged autosave does not fire
        /// for programmatic changes. It also stays false if loading throws.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Name of the package the next license request is for; set from the package marked
        /// Selected during binding or from a card click.
        /// </summary>
        private string _selectedPackage;
        public override string Title { get { return "User Profile"; } }
        /// <summary>
        /// Header-card buttons and their "2" twins in the bottom action bar share the same async
        /// handler, so both routes behave identically.
        /// </summary>
        public UserProfileScreen()
        {
            InitializeComponent();
            btnChangePassword.Click += async (s, e) => { await ChangePasswordAsync(); };
            btnChangePassword2.Click += async (s, e) => { await ChangePasswordAsync(); };
            btnUpdateKeys.Click += async (s, e) => { await UpdateKeysAsync(); };
            btnUpdateKeys2.Click += async (s, e) => { await UpdateKeysAsync(); };
            btnLoadLicense.Click += async (s, e) => { await LoadLicenseAsync(); };
            btnLoadLicense2.Click += async (s, e) => { await LoadLicenseAsync(); };
            btnRequest.Click += async (s, e) => { await RequestLicenseAsync(); };
            btnRequest2.Click += async (s, e) => { await RequestLicenseAsync(); };
            btnLogin.Click += async (s, e) => { await LoginAsync(); };
            btnTest.Click += async (s, e) =>
            {
                // Disabling the button prevents overlapping connection tests; the finally
                // re-enables it even if TestConnectionAsync throws.
                btnTest.Enabled = false;
                try { var ok = await _binance.TestConnectionAsync(); csBinance.State = ok ? ConnectionState.Connected : ConnectionState.Error; _log.Emit(LogChannel.Binance, ok ? "Connection test OK" : "Connection test failed"); }
                finally { btnTest.Enabled = true; }
            };
            // Only reachable in demo mode (see Initialize). It asks the license service for the
            // next state and rebinds with the returned info.
            btnCycle.Click += async (s, e) => { var l = await _license.CycleDemoStateAsync(); BindLicense(l); };
            // Navigation goes through the parent ScreenHost; if the screen is not hosted in one,
            // the click does nothing.
            btnQuickStart.Click += (s, e) => { var host = Parent as ScreenHost; if (host != null) host.Navigate(typeof(QuickStartScreen)); };
            // Saves on every keystroke once loaded, sending the trimmed email with the current
            // machine ID.
            txtEmail.TextChanged += async (s, e) => { if (_loaded) await _profile.SaveProfileAsync(new UserProfile { Email = txtEmail.Text.Trim(), MachineId = txtMachine.Text }); };
            txtPassword.Text = "••••••••••••";
        }
        /// <summary>
        /// Unlike the other services, this one is checked for null before subscribing and
        /// unsubscribing, so the screen works without it.
        /// </summary>
        private IRenlevexMessageChannelService _MessageChannel;

        /// <summary>
        /// The click handlers wired in the constructor dereference the fields assigned here, so
        /// this must run before the user can interact with the screen.
        /// </summary>
        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _MessageChannel = Get<IRenlevexMessageChannelService>();
            _profile = Get<IUserProfileService>();
            _license = Get<ILicenseService>();
            _binance = Get<IBinanceTradingService>();
            _runtime = Get<IRuntimeStatusService>();
            _events = Get<IAppEvents>();
            _log = Get<IApplicationLogService>();
            _events.LicenseChanged += Events_LicenseChanged;
            // The demo cycle button is shown only when the runtime reports demo mode.
            btnCycle.Visible = _runtime.IsDemoMode;
            if (_MessageChannel != null)
                _MessageChannel.PackagePricingChanged += MessageChannel_PackagePricingChanged;
        }

        /// <summary>
        /// May be raised off the UI thread. A null payload or a screen without a live handle is
        /// ignored, because BeginInvoke needs a created handle.
        /// </summary>
        private void MessageChannel_PackagePricingChanged(RenlevexPackagePricingPayload payload)
        {
            if (payload == null)
                return;

            if (!IsHandleCreated || IsDisposed)
                return;

            // The async lambda runs as an async void Action on the UI thread, so the try/catch is
            // what keeps a failed package refresh from escaping as an unhandled exception.
            BeginInvoke(new Action(async () =>
            {
                try
                {
                    await BindPackagesAsync();
                    if (_log != null)
                        _log.Emit(LogChannel.Info, "[MessageChannel] Package pricing UI refreshed.");
                }
                catch (Exception ex)
                {
                    if (_log != null)
                        _log.Emit(LogChannel.Error, "[MessageChannel] Package pricing UI refresh failed: " + ex.Message);
                }
            }));
        }        private void Events_LicenseChanged(object sender, Core.Models.LicenseInfo license)
        {
            // Same guard as the pricing handler: events arriving before the handle exists or after
            // disposal are dropped.
            if (!IsHandleCreated || IsDisposed)
                return;

            BeginInvoke(new Action(() => BindLicense(license)));
        }
        /// <summary>
        /// LoadAsync is started without awaiting; its own catch logs failures, so nothing
        /// propagates to the caller.
        /// </summary>
        public override void OnShown() { LoadAsync(); }
        /// <summary>
        /// Fills the user, license, Binance and package cards in sequence. Any exception stops the
        /// remaining steps and leaves _loaded false.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                _loaded = false;
                var _b = RenlevexIntegrationBindings.Current;
                // Logs the identity of the current integration bindings instance and the assembly
                // it came from, for tracing which binding the screen sees.
                _log.Emit(LogChannel.Info, "[BINDING DEBUG] UserProfile Current=" + (_b == null ? "NULL" : _b.GetHashCode().ToString()) + " Assembly=" + typeof(RenlevexIntegrationBindings).Assembly.FullName + " Location=" + typeof(RenlevexIntegrationBindings).Assembly.Location);
                var p = await _profile.GetProfileAsync();
                txtEmail.Text = p.Email; txtMachine.Text = p.MachineId;
                BindLicense(await _license.GetLicenseInfoAsync());
                await BindCredentialsAsync();
                // The label is taken from the trading service's own connection state. The
                // indicator state set here is then overwritten with the runtime status on the
                // following line.
                csBinance.State = _binance.Connection;
                csBinance.Label = _binance.Connection == ConnectionState.Connected ? "Connected" : "Disconnected";
                var st = await _runtime.GetStatusAsync(); csBinance.State = st.Binance;
                await BindPackagesAsync();
                _loaded = true;
            }
            catch (Exception ex) { _log.Emit(LogChannel.Error, "Profile load: " + ex.Message); }
        }
        /// <summary>
        /// Maps the license status to badge tone and text and to the days label. It also computes
        /// the progress fraction and colour, and promotes the request button to Primary when the
        /// license is Expired or Invalid.
        /// </summary>
        private void BindLicense(BridaVio.Futures.Core.Models.LicenseInfo l)
        {
            switch (l.Status)
            {
                // A Valid license with 7 or fewer days remaining shows a warning tone instead of
                // success.
                case LicenseStatus.Valid: badgeLicense.Tone = l.DaysRemaining <= 7 ? BadgeTone.Warning : BadgeTone.Success; badgeLicense.Text = "Valid"; lblDays.Text = l.DaysRemaining + " days remaining"; break;
                case LicenseStatus.Trial: badgeLicense.Tone = BadgeTone.Warning; badgeLicense.Text = "Trial"; lblDays.Text = l.DaysRemaining + " days remaining"; break;
                case LicenseStatus.Pending: badgeLicense.Tone = BadgeTone.Warning; badgeLicense.Text = "Pending"; lblDays.Text = "Awaiting activation"; break;
                case LicenseStatus.Expired: badgeLicense.Tone = BadgeTone.Error; badgeLicense.Text = "Expired"; lblDays.Text = "Renew to keep trading"; break;
                default: badgeLicense.Tone = BadgeTone.Error; badgeLicense.Text = "Invalid"; lblDays.Text = "No valid license on this machine"; break;
            }
            // Badge text length varies by status, so the days label is repositioned 8 px right of
            // the badge each time.
            lblDays.Location = new Point(badgeLicense.Right + 8, 48);
            lblExpiry.Text = l.ExpiryDate.HasValue ? l.ExpiryDate.Value.ToString("yyyy-MM-dd") : "—";
            lblRequested.Text = l.RequestedDate.HasValue ? l.RequestedDate.Value.ToString("yyyy-MM-dd") : "—";
            lblPackage.Text = l.PackageName ?? "—";
            // Total term in days; it is 0 when either date is missing, which yields an empty bar.
            var total = l.ExpiryDate.HasValue && l.RequestedDate.HasValue ? (l.ExpiryDate.Value - l.RequestedDate.Value).TotalDays : 0;
            // Elapsed fraction clamped to 0..1. For example, a 365-day term with 47 days left
            // gives 1 - 47/365 ≈ 0.871, so the bar is about 87% full.
            _progress = total > 0 ? Math.Max(0, Math.Min(1, 1 - l.DaysRemaining / total)) : 0;
            _progressColor = l.Status == LicenseStatus.Valid ? Theme.Current.Positive : l.Status == LicenseStatus.Trial ? Theme.Current.Accent : Theme.Current.Negative;
            // Removing before adding keeps exactly one Paint subscription however many times
            // BindLicense runs.
            progressLicense.Paint -= ProgressPaint;
            progressLicense.Paint += ProgressPaint;
            progressLicense.Invalidate();
            btnRequest.Variant = (l.Status == LicenseStatus.Expired || l.Status == LicenseStatus.Invalid) ? ButtonVariant.Primary : ButtonVariant.Secondary;
        }
        private double _progress;
        private Color _progressColor;
        /// <summary>
        /// Fills the track with the subtle border colour, then paints a bar of the stored colour
        /// from the left. For example, 561 px × 0.871 gives about 488 px.
        /// </summary>
        private void ProgressPaint(object s, PaintEventArgs e)
        {
            var t = Theme.Current;
            e.Graphics.Clear(t.BorderSubtle);
            using (var b = new SolidBrush(_progressColor))
                e.Graphics.FillRectangle(b, 0, 0, (int)(progressLicense.Width * _progress), progressLicense.Height);
        }
        /// <summary>
        /// Only the last four characters of the API key are shown after a mask. With no keys
        /// stored, the field is emptied and a placeholder explains why; the update time is
        /// converted from UTC to local time.
        /// </summary>
        private async Task BindCredentialsAsync()
        {
            var c = await _profile.GetCredentialsInfoAsync();
            txtApiKey.Text = c.HasKeys ? "••••••••••••••••••••••••••••" + c.ApiKeyLast4 : "";
            txtApiKey.Placeholder = c.HasKeys ? "" : "No API key stored on this machine";
            lblSecretInfo.Text = c.HasKeys ? "Stored securely (Windows DPAPI) · updated " + (c.UpdatedAtUtc.HasValue ? c.UpdatedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—") : "Not stored yet";
        }
        /// <summary>
        /// Rebuilds every package card from the license service. Layout is suspended during the
        /// rebuild so the panel lays out once.
        /// </summary>
        private async Task BindPackagesAsync()
        {
            var pkgs = await _license.GetPackagesAsync();
            flowPackages.SuspendLayout(); flowPackages.Controls.Clear();
            // Four cards per row at 200 px minimum. With the designer width of 1782 this gives
            // (1782 - 48) / 4 = 433 px.
            int w = Math.Max(200, (flowPackages.Width - 48) / 4);
            foreach (var p in pkgs)
            {
                var card = new PackageCard { PackageName = p.Name, Price = p.PriceUsdt.ToString("0") + " USDT", Period = p.Period, Selected = p.Selected, Width = w, Height = 96, Margin = new Padding(0, 0, 16, 0) };
                // If several packages are marked Selected, the last one wins; if none is,
                // _selectedPackage keeps its previous value.
                if (p.Selected) _selectedPackage = p.Name;
                var captured = p.Name;
                // A click selects this card's name and clears Selected on every other card, so at
                // most one card shows as selected.
                card.Click += (s, e) => { _selectedPackage = captured; foreach (Control c in flowPackages.Controls) if (c is PackageCard pc) pc.Selected = (pc.PackageName == captured); };
                flowPackages.Controls.Add(card);
            }
            flowPackages.ResumeLayout();
        }
        /// <summary>
        /// Cancelling the dialog does nothing. A rejected change is logged as a warning and
        /// reported to the user, while success is only logged.
        /// </summary>
        private async Task ChangePasswordAsync()
        {
            using (var d = new Dialogs.ChangePasswordDialog())
            {
                if (d.ShowDialog(FindForm()) != DialogResult.OK) return;
                var ok = await _profile.ChangePasswordAsync(d.Current, d.NewPassword);
                _log.Emit(ok ? LogChannel.Info : LogChannel.Warning, ok ? "Password changed" : "Password change rejected: current password incorrect");
                if (!ok) MessageBox.Show(FindForm(), "Current password is incorrect.", "Change password", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// After storing the keys, the credentials are re-read so the masked key and update time
        /// reflect the new values.
        /// </summary>
        private async Task UpdateKeysAsync()
        {
            using (var d = new Dialogs.UpdateBinanceKeysDialog())
            {
                if (d.ShowDialog(FindForm()) != DialogResult.OK) return;
                await _profile.UpdateBinanceKeysAsync(d.ApiKey, d.SecretKey);
                await BindCredentialsAsync();
                _log.Emit(LogChannel.Info, "Binance keys updated (DPAPI)");
            }
        }
		/// <summary>
		/// Returns an empty string when the dialog is cancelled. Callers treat an empty result as
		/// cancel, so an empty entered password behaves the same way.
		/// </summary>
		public string mGetPassword()
		{
			using (var d = new Dialogs.VaultPasswordDialog())
			{
				if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				{
					return "";
				}
				return d.Password;
			}
		}
        /// <summary>
        /// The license file is looked up in the process's current working directory. Any failure
        /// from the service is shown to the user rather than logged.
        /// </summary>
        private async Task LoadLicenseAsync()
        {
            var folder = System.IO.Directory.GetCurrentDirectory();
            var pwd = mGetPassword();
            if (string.IsNullOrEmpty(pwd)) return;
            try { var l = await _license.LoadLicenseFileAsync(folder, pwd); BindLicense(l); _log.Emit(LogChannel.Info, "License loaded: " + l.Status); }
            catch (Exception ex) { MessageBox.Show(FindForm(), ex.Message, "Load license", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        /// <summary>
        /// Requires a selected package and an OK on a confirmation that names the machine ID. The
        /// license card is re-read afterwards whether or not the request succeeded.
        /// </summary>
        private async Task RequestLicenseAsync()
        {
            if (string.IsNullOrEmpty(_selectedPackage)) { MessageBox.Show(FindForm(), "Select a package first.", "Request license"); return; }
            if (MessageBox.Show(FindForm(), "Request the \"" + _selectedPackage + "\" license for this machine (" + txtMachine.Text + ")?", "Request license", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            var ok = await _license.RequestLicenseAsync(_selectedPackage);
            _log.Emit(ok ? LogChannel.Info : LogChannel.Error, ok ? "License requested: " + _selectedPackage : "License request failed");
            BindLicense(await _license.GetLicenseInfoAsync());
        }
        /// <summary>
        /// Login succeeds only if the license service accepts the credentials and the profile then
        /// verifies the same password. On success the email is written to the field and saved.
        /// </summary>
        private async Task LoginAsync()
        {
            using (var d = new Dialogs.LoginDialog(txtEmail.Text))
            {
                if (d.ShowDialog(FindForm()) != DialogResult.OK) return;
                var ok = await _license.LoginAsync(d.Email, d.Password);
                if (ok) ok = await _profile.VerifyPasswordAsync(d.Password);
                _log.Emit(ok ? LogChannel.Info : LogChannel.Warning, ok ? "Logged in as " + d.Email : "Login failed");
                if (ok) { txtEmail.Text = d.Email; await _profile.SaveProfileAsync(new UserProfile { Email = d.Email, MachineId = txtMachine.Text }); }
                else MessageBox.Show(FindForm(), "Login failed.", "Log in", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Detaches from the long-lived service events so they no longer reference or invoke a
        /// disposed screen.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_events != null) _events.LicenseChanged -= Events_LicenseChanged;
                if (_MessageChannel != null) _MessageChannel.PackagePricingChanged -= MessageChannel_PackagePricingChanged;
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        private Panel panelHeader;
        private Label lblSubtitle;
        private Label lblTitle;
        private Panel panelActions;
        private FlowLayoutPanel flowActions;
        private ThemedButton btnLogin;
        private ThemedButton btnLoadLicense2;
        private ThemedButton btnRequest2;
        private ThemedButton btnUpdateKeys2;
        private ThemedButton btnChangePassword2;
        private ThemedButton btnQuickStart;
        private ScrollPanel scroll;
        private TableLayoutPanel tableMain;
        private SectionCard cardUser;
        private SectionCard cardLicense;
        private SectionCard cardBinance;
        private SectionCard cardPackages;
        private Label lblEmailKey;
        private TextField txtEmail;
        private Label lblMachineKey;
        private TextField txtMachine;
        private Label lblMachineHelp;
        private Label lblPasswordKey;
        private TextField txtPassword;
        private ThemedButton btnChangePassword;
        private StatusBadge badgeLicense;
        private Label lblDays;
        private ThemedPanel progressLicense;
        private Label lblExpiryKey;
        private Label lblExpiry;
        private Label lblRequestedKey;
        private Label lblRequested;
        private Label lblPackageKey;
        private Label lblPackage;
        private ThemedButton btnLoadLicense;
        private ThemedButton btnRequest;
        private ThemedButton btnCycle;
        private ConnectionStatusIndicator csBinance;
        private ThemedButton btnTest;
        private Label lblApiKey;
        private TextField txtApiKey;
        private Label lblApiHelp;
        private Label lblSecretKey;
        private Label lblSecretInfo;
        private ThemedButton btnUpdateKeys;
        private FlowLayoutPanel flowPackages;
        private Label lblPackagesCaption;

        /// <summary>
        /// Builds the header, a bottom action bar with the duplicate buttons, and a scrollable
        /// three-column table. The user, license and Binance cards occupy the first row, and the
        /// packages card spans all three columns in the second.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(UserProfileScreen));
            panelHeader = new Panel();
            lblSubtitle = new Label();
            lblTitle = new Label();
            panelActions = new Panel();
            flowActions = new FlowLayoutPanel();
            btnLogin = new ThemedButton();
            btnLoadLicense2 = new ThemedButton();
            btnRequest2 = new ThemedButton();
            btnUpdateKeys2 = new ThemedButton();
            btnChangePassword2 = new ThemedButton();
            btnQuickStart = new ThemedButton();
            scroll = new ScrollPanel();
            tableMain = new TableLayoutPanel();
            cardUser = new SectionCard();
            lblEmailKey = new Label();
            txtEmail = new TextField();
            lblMachineKey = new Label();
            txtMachine = new TextField();
            lblMachineHelp = new Label();
            lblPasswordKey = new Label();
            txtPassword = new TextField();
            btnChangePassword = new ThemedButton();
            cardLicense = new SectionCard();
            badgeLicense = new StatusBadge();
            lblDays = new Label();
            progressLicense = new ThemedPanel();
            lblExpiryKey = new Label();
            lblExpiry = new Label();
            lblRequestedKey = new Label();
            lblRequested = new Label();
            lblPackageKey = new Label();
            lblPackage = new Label();
            btnLoadLicense = new ThemedButton();
            btnRequest = new ThemedButton();
            btnCycle = new ThemedButton();
            cardBinance = new SectionCard();
            csBinance = new ConnectionStatusIndicator();
            btnTest = new ThemedButton();
            lblApiKey = new Label();
            txtApiKey = new TextField();
            lblApiHelp = new Label();
            lblSecretKey = new Label();
            lblSecretInfo = new Label();
            btnUpdateKeys = new ThemedButton();
            cardPackages = new SectionCard();
            flowPackages = new FlowLayoutPanel();
            lblPackagesCaption = new Label();
            panelHeader.SuspendLayout();
            panelActions.SuspendLayout();
            flowActions.SuspendLayout();
            scroll.SuspendLayout();
            tableMain.SuspendLayout();
            cardUser.SuspendLayout();
            cardLicense.SuspendLayout();
            cardBinance.SuspendLayout();
            cardPackages.SuspendLayout();
            SuspendLayout();
            // panelHeader
            panelHeader.Controls.Add(lblSubtitle);
            panelHeader.Controls.Add(lblTitle);
            panelHeader.Dock = DockStyle.Top;
            panelHeader.Location = new Point(0, 0);
            panelHeader.Name = "panelHeader";
            panelHeader.Size = new Size(1856, 64);
            panelHeader.TabIndex = 0;
            // lblSubtitle
            lblSubtitle.AutoSize = true;
            lblSubtitle.Location = new Point(24, 42);
            lblSubtitle.Name = "lblSubtitle";
            lblSubtitle.Size = new Size(363, 20);
            lblSubtitle.TabIndex = 0;
            lblSubtitle.Tag = "caption";
            lblSubtitle.Text = "User, license and Binance access for this machine";
            // lblTitle
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(24, 14);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(91, 20);
            lblTitle.TabIndex = 0;
            lblTitle.Tag = "title";
            lblTitle.Text = "User Profile";
            // panelActions
            panelActions.Controls.Add(flowActions);
            panelActions.Controls.Add(btnQuickStart);
            panelActions.Dock = DockStyle.Bottom;
            panelActions.Location = new Point(0, 811);
            panelActions.Name = "panelActions";
            panelActions.Size = new Size(1856, 56);
            panelActions.TabIndex = 2;
            // flowActions
            flowActions.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            flowActions.AutoSize = true;
            flowActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowActions.Controls.Add(btnLogin);
            flowActions.Controls.Add(btnLoadLicense2);
            flowActions.Controls.Add(btnRequest2);
            flowActions.Controls.Add(btnUpdateKeys2);
            flowActions.Controls.Add(btnChangePassword2);
            flowActions.Location = new Point(1186, 12);
            flowActions.Name = "flowActions";
            flowActions.Size = new Size(646, 32);
            flowActions.TabIndex = 0;
            flowActions.WrapContents = false;
            // btnLogin
            btnLogin.Cursor = Cursors.Hand;
            btnLogin.Location = new Point(0, 0);
            btnLogin.Margin = new Padding(0, 0, 8, 0);
            btnLogin.Name = "btnLogin";
            btnLogin.Size = new Size(70, 32);
            btnLogin.TabIndex = 0;
            btnLogin.Text = "Log in";
            // btnLoadLicense2
            btnLoadLicense2.Cursor = Cursors.Hand;
            btnLoadLicense2.Location = new Point(78, 0);
            btnLoadLicense2.Margin = new Padding(0, 0, 8, 0);
            btnLoadLicense2.Name = "btnLoadLicense2";
            btnLoadLicense2.Size = new Size(120, 32);
            btnLoadLicense2.TabIndex = 0;
            btnLoadLicense2.Text = "Load license file";
            // btnRequest2
            btnRequest2.Cursor = Cursors.Hand;
            btnRequest2.Location = new Point(206, 0);
            btnRequest2.Margin = new Padding(0, 0, 8, 0);
            btnRequest2.Name = "btnRequest2";
            btnRequest2.Size = new Size(124, 32);
            btnRequest2.TabIndex = 0;
            btnRequest2.Text = "Request license";
            // btnUpdateKeys2
            btnUpdateKeys2.Cursor = Cursors.Hand;
            btnUpdateKeys2.Location = new Point(338, 0);
            btnUpdateKeys2.Margin = new Padding(0, 0, 8, 0);
            btnUpdateKeys2.Name = "btnUpdateKeys2";
            btnUpdateKeys2.Size = new Size(140, 32);
            btnUpdateKeys2.TabIndex = 0;
            btnUpdateKeys2.Text = "Update Binance keys";
            // btnChangePassword2
            btnChangePassword2.Cursor = Cursors.Hand;
            btnChangePassword2.Location = new Point(486, 0);
            btnChangePassword2.Margin = new Padding(0, 0, 24, 0);
            btnChangePassword2.Name = "btnChangePassword2";
            btnChangePassword2.Size = new Size(136, 32);
            btnChangePassword2.TabIndex = 0;
            btnChangePassword2.Text = "Change password";
            // btnQuickStart
            btnQuickStart.Cursor = Cursors.Hand;
            btnQuickStart.Location = new Point(16, 12);
            btnQuickStart.Name = "btnQuickStart";
            btnQuickStart.Size = new Size(100, 32);
            btnQuickStart.TabIndex = 0;
            btnQuickStart.Text = "Quick start";
            btnQuickStart.Variant = ButtonVariant.Ghost;
            // scroll
            scroll.Controls.Add(tableMain);
            scroll.Dock = DockStyle.Fill;
            scroll.Location = new Point(0, 64);
            scroll.Name = "scroll";
            scroll.Size = new Size(1856, 747);
            scroll.TabIndex = 1;
            // tableMain
            tableMain.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tableMain.ColumnCount = 3;
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tableMain.Controls.Add(cardUser, 0, 0);
            tableMain.Controls.Add(cardLicense, 1, 0);
            tableMain.Controls.Add(cardBinance, 2, 0);
            tableMain.Controls.Add(cardPackages, 0, 1);
            tableMain.Location = new Point(16, 0);
            tableMain.Name = "tableMain";
            tableMain.RowCount = 2;
            tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 316f));
            tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 216f));
            tableMain.Size = new Size(1830, 532);
            tableMain.TabIndex = 0;
            // cardUser
            cardUser.Badge = null;
            cardUser.Caption = null;
            cardUser.Controls.Add(lblEmailKey);
            cardUser.Controls.Add(txtEmail);
            cardUser.Controls.Add(lblMachineKey);
            cardUser.Controls.Add(txtMachine);
            cardUser.Controls.Add(lblMachineHelp);
            cardUser.Controls.Add(lblPasswordKey);
            cardUser.Controls.Add(txtPassword);
            cardUser.Controls.Add(btnChangePassword);
            cardUser.Dock = DockStyle.Fill;
            cardUser.Legend = null;
            cardUser.Location = new Point(8, 8);
            cardUser.Margin = new Padding(8);
            cardUser.Name = "cardUser";
            cardUser.Padding = new Padding(16, 44, 16, 16);
            cardUser.Size = new Size(594, 300);
            cardUser.Subtitle = null;
            cardUser.TabIndex = 0;
            cardUser.Title = "User information";
            // lblEmailKey
            lblEmailKey.AutoSize = true;
            lblEmailKey.Location = new Point(16, 44);
            lblEmailKey.Name = "lblEmailKey";
            lblEmailKey.Size = new Size(48, 20);
            lblEmailKey.TabIndex = 0;
            lblEmailKey.Tag = "secondary";
            lblEmailKey.Text = "Email";
            // txtEmail
            txtEmail.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtEmail.Location = new Point(16, 64);
            txtEmail.Name = "txtEmail";
            txtEmail.Placeholder = null;
            txtEmail.Size = new Size(562, 30);
            txtEmail.TabIndex = 0;
            // lblMachineKey
            lblMachineKey.AutoSize = true;
            lblMachineKey.Location = new Point(16, 104);
            lblMachineKey.Name = "lblMachineKey";
            lblMachineKey.Size = new Size(90, 20);
            lblMachineKey.TabIndex = 0;
            lblMachineKey.Tag = "secondary";
            lblMachineKey.Text = "Machine ID";
            // txtMachine
            txtMachine.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtMachine.CopyButton = true;
            txtMachine.Location = new Point(16, 124);
            txtMachine.Mono = true;
            txtMachine.Name = "txtMachine";
            txtMachine.Placeholder = null;
            txtMachine.ReadOnly = true;
            txtMachine.Size = new Size(562, 30);
            txtMachine.TabIndex = 0;
            // lblMachineHelp
            lblMachineHelp.AutoSize = true;
            lblMachineHelp.Location = new Point(16, 158);
            lblMachineHelp.Name = "lblMachineHelp";
            lblMachineHelp.Size = new Size(264, 20);
            lblMachineHelp.TabIndex = 0;
            lblMachineHelp.Tag = "caption";
            lblMachineHelp.Text = "Licenses are issued to this machine.";
            // lblPasswordKey
            lblPasswordKey.AutoSize = true;
            lblPasswordKey.Location = new Point(16, 182);
            lblPasswordKey.Name = "lblPasswordKey";
            lblPasswordKey.Size = new Size(78, 20);
            lblPasswordKey.TabIndex = 0;
            lblPasswordKey.Tag = "secondary";
            lblPasswordKey.Text = "Password";
            // txtPassword
            txtPassword.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtPassword.Location = new Point(16, 202);
            txtPassword.Name = "txtPassword";
            txtPassword.Password = true;
            txtPassword.Placeholder = null;
            txtPassword.ReadOnly = true;
            txtPassword.Size = new Size(562, 30);
            txtPassword.TabIndex = 0;
            // btnChangePassword
            btnChangePassword.Cursor = Cursors.Hand;
            btnChangePassword.Location = new Point(12, 240);
            btnChangePassword.Name = "btnChangePassword";
            btnChangePassword.Size = new Size(130, 32);
            btnChangePassword.TabIndex = 0;
            btnChangePassword.Text = "Change password";
            btnChangePassword.Variant = ButtonVariant.Ghost;
            // cardLicense
            cardLicense.Badge = null;
            cardLicense.Caption = null;
            cardLicense.Controls.Add(badgeLicense);
            cardLicense.Controls.Add(lblDays);
            cardLicense.Controls.Add(progressLicense);
            cardLicense.Controls.Add(lblExpiryKey);
            cardLicense.Controls.Add(lblExpiry);
            cardLicense.Controls.Add(lblRequestedKey);
            cardLicense.Controls.Add(lblRequested);
            cardLicense.Controls.Add(lblPackageKey);
            cardLicense.Controls.Add(lblPackage);
            cardLicense.Controls.Add(btnLoadLicense);
            cardLicense.Controls.Add(btnRequest);
            cardLicense.Controls.Add(btnCycle);
            cardLicense.Dock = DockStyle.Fill;
            cardLicense.Legend = null;
            cardLicense.Location = new Point(618, 8);
            cardLicense.Margin = new Padding(8);
            cardLicense.Name = "cardLicense";
            cardLicense.Padding = new Padding(16, 44, 16, 16);
            cardLicense.Size = new Size(593, 300);
            cardLicense.Subtitle = null;
            cardLicense.TabIndex = 0;
            cardLicense.Title = "License";
            // badgeLicense
            badgeLicense.Glyph = null;
            badgeLicense.Location = new Point(16, 46);
            badgeLicense.Name = "badgeLicense";
            badgeLicense.Size = new Size(55, 20);
            badgeLicense.TabIndex = 0;
            badgeLicense.Text = "Valid";
            badgeLicense.Tone = BadgeTone.Success;
            // lblDays
            lblDays.AutoSize = true;
            lblDays.Location = new Point(84, 48);
            lblDays.Name = "lblDays";
            lblDays.Size = new Size(137, 20);
            lblDays.TabIndex = 0;
            lblDays.Tag = "semibold";
            lblDays.Text = "47 days remaining";
            // progressLicense
            progressLicense.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            progressLicense.Location = new Point(16, 76);
            progressLicense.Name = "progressLicense";
            progressLicense.Size = new Size(561, 4);
            progressLicense.TabIndex = 0;
            // lblExpiryKey
            lblExpiryKey.AutoSize = true;
            lblExpiryKey.Location = new Point(16, 94);
            lblExpiryKey.Name = "lblExpiryKey";
            lblExpiryKey.Size = new Size(87, 20);
            lblExpiryKey.TabIndex = 0;
            lblExpiryKey.Tag = "secondary";
            lblExpiryKey.Text = "Expiry date";
            // lblExpiry
            lblExpiry.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblExpiry.Location = new Point(417, 94);
            lblExpiry.Name = "lblExpiry";
            lblExpiry.Size = new Size(160, 16);
            lblExpiry.TabIndex = 0;
            lblExpiry.Tag = "semibold";
            lblExpiry.Text = "2026-10-18";
            lblExpiry.TextAlign = ContentAlignment.MiddleRight;
            // lblRequestedKey
            lblRequestedKey.AutoSize = true;
            lblRequestedKey.Location = new Point(16, 116);
            lblRequestedKey.Name = "lblRequestedKey";
            lblRequestedKey.Size = new Size(88, 20);
            lblRequestedKey.TabIndex = 0;
            lblRequestedKey.Tag = "secondary";
            lblRequestedKey.Text = "Requested";
            // lblRequested
            lblRequested.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblRequested.Location = new Point(417, 116);
            lblRequested.Name = "lblRequested";
            lblRequested.Size = new Size(160, 16);
            lblRequested.TabIndex = 0;
            lblRequested.Tag = "semibold";
            lblRequested.Text = "2025-09-18";
            lblRequested.TextAlign = ContentAlignment.MiddleRight;
            // lblPackageKey
            lblPackageKey.AutoSize = true;
            lblPackageKey.Location = new Point(16, 138);
            lblPackageKey.Name = "lblPackageKey";
            lblPackageKey.Size = new Size(71, 20);
            lblPackageKey.TabIndex = 0;
            lblPackageKey.Tag = "secondary";
            lblPackageKey.Text = "Package";
            // lblPackage
            lblPackage.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblPackage.Location = new Point(417, 138);
            lblPackage.Name = "lblPackage";
            lblPackage.Size = new Size(160, 16);
            lblPackage.TabIndex = 0;
            lblPackage.Tag = "semibold";
            lblPackage.Text = "12 Months";
            lblPackage.TextAlign = ContentAlignment.MiddleRight;
            // btnLoadLicense
            btnLoadLicense.Cursor = Cursors.Hand;
            btnLoadLicense.Location = new Point(16, 222);
            btnLoadLicense.Name = "btnLoadLicense";
            btnLoadLicense.Size = new Size(164, 32);
            btnLoadLicense.TabIndex = 0;
            btnLoadLicense.Text = "Load license file";
            // btnRequest
            btnRequest.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRequest.Cursor = Cursors.Hand;
            btnRequest.Location = new Point(405, 222);
            btnRequest.Name = "btnRequest";
            btnRequest.Size = new Size(172, 32);
            btnRequest.TabIndex = 0;
            btnRequest.Text = "Request license";
            btnRequest.Variant = ButtonVariant.Secondary;
            // btnCycle
            btnCycle.Cursor = Cursors.Hand;
            btnCycle.Location = new Point(16, 262);
            btnCycle.Name = "btnCycle";
            btnCycle.Size = new Size(180, 32);
            btnCycle.TabIndex = 0;
            btnCycle.Text = "Demo: cycle license state";
            btnCycle.Variant = ButtonVariant.Ghost;
            // cardBinance
            cardBinance.Badge = null;
            cardBinance.Caption = null;
            cardBinance.Controls.Add(csBinance);
            cardBinance.Controls.Add(btnTest);
            cardBinance.Controls.Add(lblApiKey);
            cardBinance.Controls.Add(txtApiKey);
            cardBinance.Controls.Add(lblApiHelp);
            cardBinance.Controls.Add(lblSecretKey);
            cardBinance.Controls.Add(lblSecretInfo);
            cardBinance.Controls.Add(btnUpdateKeys);
            cardBinance.Dock = DockStyle.Fill;
            cardBinance.Legend = null;
            cardBinance.Location = new Point(1227, 8);
            cardBinance.Margin = new Padding(8);
            cardBinance.Name = "cardBinance";
            cardBinance.Padding = new Padding(16, 44, 16, 16);
            cardBinance.Size = new Size(595, 300);
            cardBinance.Subtitle = null;
            cardBinance.TabIndex = 0;
            cardBinance.Title = "Binance access";
            // csBinance
            csBinance.Compact = false;
            csBinance.Label = "";
            csBinance.Location = new Point(16, 46);
            csBinance.Name = "csBinance";
            csBinance.Size = new Size(200, 20);
            csBinance.TabIndex = 0;
            // btnTest
            btnTest.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnTest.Cursor = Cursors.Hand;
            btnTest.Location = new Point(469, 40);
            btnTest.Name = "btnTest";
            btnTest.Size = new Size(110, 32);
            btnTest.TabIndex = 0;
            btnTest.Text = "Test connection";
            btnTest.Variant = ButtonVariant.Ghost;
            // lblApiKey
            lblApiKey.AutoSize = true;
            lblApiKey.Location = new Point(16, 76);
            lblApiKey.Name = "lblApiKey";
            lblApiKey.Size = new Size(63, 20);
            lblApiKey.TabIndex = 0;
            lblApiKey.Tag = "secondary";
            lblApiKey.Text = "API key";
            // txtApiKey
            txtApiKey.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtApiKey.CopyButton = true;
            txtApiKey.Location = new Point(16, 96);
            txtApiKey.Mono = true;
            txtApiKey.Name = "txtApiKey";
            txtApiKey.Placeholder = null;
            txtApiKey.ReadOnly = true;
            txtApiKey.Size = new Size(563, 30);
            txtApiKey.TabIndex = 0;
            // lblApiHelp
            lblApiHelp.AutoSize = true;
            lblApiHelp.Location = new Point(16, 130);
            lblApiHelp.Name = "lblApiHelp";
            lblApiHelp.Size = new Size(362, 20);
            lblApiHelp.TabIndex = 0;
            lblApiHelp.Tag = "caption";
            lblApiHelp.Text = "Only the last four characters are shown after save.";
            // lblSecretKey
            lblSecretKey.AutoSize = true;
            lblSecretKey.Location = new Point(16, 156);
            lblSecretKey.Name = "lblSecretKey";
            lblSecretKey.Size = new Size(84, 20);
            lblSecretKey.TabIndex = 0;
            lblSecretKey.Tag = "secondary";
            lblSecretKey.Text = "Secret key";
            // lblSecretInfo
            lblSecretInfo.AutoSize = true;
            lblSecretInfo.Location = new Point(16, 176);
            lblSecretInfo.Name = "lblSecretInfo";
            lblSecretInfo.Size = new Size(249, 20);
            lblSecretInfo.TabIndex = 0;
            lblSecretInfo.Tag = "caption";
            lblSecretInfo.Text = "Stored securely (Windows DPAPI)";
            // btnUpdateKeys
            btnUpdateKeys.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            btnUpdateKeys.Cursor = Cursors.Hand;
            btnUpdateKeys.Location = new Point(16, 222);
            btnUpdateKeys.Name = "btnUpdateKeys";
            btnUpdateKeys.Size = new Size(563, 32);
            btnUpdateKeys.TabIndex = 0;
            btnUpdateKeys.Text = "Update Binance keys";
            // cardPackages
            cardPackages.Badge = null;
            cardPackages.Caption = null;
            tableMain.SetColumnSpan(cardPackages, 3);
            cardPackages.Controls.Add(flowPackages);
            cardPackages.Controls.Add(lblPackagesCaption);
            cardPackages.Dock = DockStyle.Fill;
            cardPackages.Legend = null;
            cardPackages.Location = new Point(8, 324);
            cardPackages.Margin = new Padding(8);
            cardPackages.Name = "cardPackages";
            cardPackages.Padding = new Padding(16, 44, 16, 16);
            cardPackages.Size = new Size(1814, 200);
            cardPackages.Subtitle = null;
            cardPackages.TabIndex = 3;
            cardPackages.Title = "Subscription packages";
            // flowPackages
            flowPackages.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            flowPackages.Location = new Point(16, 44);
            flowPackages.Name = "flowPackages";
            flowPackages.Size = new Size(1782, 104);
            flowPackages.TabIndex = 0;
            flowPackages.WrapContents = false;
            // lblPackagesCaption
            lblPackagesCaption.AutoSize = true;
            lblPackagesCaption.Location = new Point(16, 158);
            lblPackagesCaption.Name = "lblPackagesCaption";
            lblPackagesCaption.Size = new Size(1811, 20);
            lblPackagesCaption.TabIndex = 0;
            lblPackagesCaption.Tag = "caption";
            lblPackagesCaption.Text = resources.GetString("lblPackagesCaption.Text");
            // UserProfileScreen
            Controls.Add(scroll);
            Controls.Add(panelActions);
            Controls.Add(panelHeader);
            Name = "UserProfileScreen";
            Size = new Size(1856, 867);
            panelHeader.ResumeLayout(false);
            panelHeader.PerformLayout();
            panelActions.ResumeLayout(false);
            panelActions.PerformLayout();
            flowActions.ResumeLayout(false);
            scroll.ResumeLayout(false);
            tableMain.ResumeLayout(false);
            cardUser.ResumeLayout(false);
            cardUser.PerformLayout();
            cardLicense.ResumeLayout(false);
            cardLicense.PerformLayout();
            cardBinance.ResumeLayout(false);
            cardBinance.PerformLayout();
            cardPackages.ResumeLayout(false);
            cardPackages.PerformLayout();
            ResumeLayout(false);
        }
    }
}
