/*
 * Shows a six-step setup checklist and marks each step Done or Pending from the current state of
 * the user's services. The constructor builds the controls and wires each step's button to
 * navigate to the screen where that step is done. Initialize resolves the services into fields,
 * and OnShown starts LoadAsync, which reads those fields. Initialize must therefore run before the
 * screen is shown. LoadAsync queries profile, license, credentials, signal counts and settings,
 * then updates the badges in one pass. Any exception is logged instead of shown.
 */
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>First-run guide: step-by-step setup for a new user.</summary>
    public class QuickStartScreen : ScreenBase
    {
        public override string Title { get { return "Quick Start"; } }

        /// <summary>
        /// Null until Initialize assigns them; LoadAsync dereferences them without null checks.
        /// </summary>
        private IUserProfileService _profile;
        private ILicenseService _license;
        private ITradingSettingsService _settings;
        private ISignalStore _signals;
        private IApplicationLogService _log;

        private IContainer components;
        private Panel panelHeader;
        private FlowLayoutPanel flowActions;
        private Label lblSubtitle;
        private Label lblTitle;
        private ScrollPanel mainScroll;
        private TableLayoutPanel mainTable;
        private SectionCard cardSteps;
        private Label lblNum1, lblStep1, lblHelp1;
        private StatusBadge badge1;
        private ThemedButton btnGo1;
        private Label lblNum2, lblStep2, lblHelp2;
        private StatusBadge badge2;
        private ThemedButton btnGo2;
        private Label lblNum3, lblStep3, lblHelp3;
        private StatusBadge badge3;
        private ThemedButton btnGo3;
        private Label lblNum4, lblStep4, lblHelp4;
        private StatusBadge badge4;
        private ThemedButton btnGo4;
        private Label lblNum5, lblStep5, lblHelp5;
        private StatusBadge badge5;
        private ThemedButton btnGo5;
        private Label lblNum6, lblStep6, lblHelp6;
        private StatusBadge badge6;
        private ThemedButton btnGo6;
        private Label lblGuide;

        public QuickStartScreen()
        {
            InitializeComponent();
            // Steps 1–3 lead to the profile screen and steps 4–6 to futures control. The texts set
            // below replace the "Open" label that SetupStep assigns inside InitializeComponent.
            btnGo1.Click += (s, e) => Go(typeof(UserProfileScreen));
            btnGo2.Click += (s, e) => Go(typeof(UserProfileScreen));
            btnGo3.Click += (s, e) => Go(typeof(UserProfileScreen));
            btnGo4.Click += (s, e) => Go(typeof(FuturesControlScreen));
            btnGo5.Click += (s, e) => Go(typeof(FuturesControlScreen));
            btnGo6.Click += (s, e) => Go(typeof(FuturesControlScreen));
            btnGo1.Text = "Go to User Profile";
            btnGo2.Text = "Go to User Profile";
            btnGo3.Text = "Go to User Profile";
            btnGo4.Text = "Go to Futures Control";
            btnGo5.Text = "Go to Futures Control";
            btnGo6.Text = "Go to Futures Control";
        }

        /// <summary>
        /// Navigation happens only when the immediate parent is a ScreenHost; otherwise the click
        /// does nothing.
        /// </summary>
        private void Go(Type t) { var h = Parent as ScreenHost; if (h != null) h.Navigate(t); }

        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _profile = Get<IUserProfileService>();
            _license = Get<ILicenseService>();
            _settings = Get<ITradingSettingsService>();
            _signals = Get<ISignalStore>();
            _log = Get<IApplicationLogService>();
        }

        public override void OnShown() { LoadAsync(); }

        /// <summary>
        /// A done step gets a filled success badge. A pending one gets a muted, outlined badge.
        /// SetupStep never sets Outline, so it first changes here.
        /// </summary>
        private void Set(StatusBadge b, bool done)
        {
            b.Text = done ? "✓ Done" : "Pending";
            b.Tone = done ? BadgeTone.Success : BadgeTone.Muted;
            b.Outline = !done;
        }

        /// <summary>
        /// The four awaits run one after another before any badge changes. If any query throws, no
        /// badge is updated on that pass and only a "Quick start:" log entry records it. Step 4
        /// counts as done whenever settings exist, and step 5 once at least one signal has been
        /// stored.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                var p = await _profile.GetProfileAsync();
                var lic = await _license.GetLicenseInfoAsync();
                var keys = await _profile.GetCredentialsInfoAsync();
                var sig = await _signals.GetCountsAsync();
                var autoExecute = _settings.Current != null && _settings.Current.AutoExecute;
                Set(badge1, !string.IsNullOrEmpty(p.Email));
                Set(badge2, lic.Status == LicenseStatus.Valid || lic.Status == LicenseStatus.Valid);
                Set(badge3, keys.HasKeys);
                Set(badge4, _settings.Current != null);
                Set(badge5, sig.Total > 0);
                Set(badge6, autoExecute);
                // Step 6's help line switches to a stronger warning while Auto Execute is on, and
                // back to the default text when it is off.
                lblHelp6.Text = autoExecute
                    ? "Auto Execute is ON — approved signals may create real positions."
                    : "Approved signals may create real Binance Futures positions.";
            }
            catch (Exception ex) { _log.Emit(LogChannel.Error, "Quick start: " + ex.Message); }
        }

        /// <summary>
        /// Disposes the designer container only on an explicit dispose, not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout stays suspended while every control is created and placed, then resumes once and
        /// runs a single PerformLayout.
        /// </summary>
        private void InitializeComponent()
        {
            panelHeader = new Panel();
            flowActions = new FlowLayoutPanel();
            lblSubtitle = new Label();
            lblTitle = new Label();
            mainScroll = new ScrollPanel();
            mainTable = new TableLayoutPanel();
            cardSteps = new SectionCard();
            lblNum1 = new Label(); lblStep1 = new Label(); lblHelp1 = new Label(); badge1 = new StatusBadge(); btnGo1 = new ThemedButton();
            lblNum2 = new Label(); lblStep2 = new Label(); lblHelp2 = new Label(); badge2 = new StatusBadge(); btnGo2 = new ThemedButton();
            lblNum3 = new Label(); lblStep3 = new Label(); lblHelp3 = new Label(); badge3 = new StatusBadge(); btnGo3 = new ThemedButton();
            lblNum4 = new Label(); lblStep4 = new Label(); lblHelp4 = new Label(); badge4 = new StatusBadge(); btnGo4 = new ThemedButton();
            lblNum5 = new Label(); lblStep5 = new Label(); lblHelp5 = new Label(); badge5 = new StatusBadge(); btnGo5 = new ThemedButton();
            lblNum6 = new Label(); lblStep6 = new Label(); lblHelp6 = new Label(); badge6 = new StatusBadge(); btnGo6 = new ThemedButton();
            lblGuide = new Label();
            panelHeader.SuspendLayout();
            flowActions.SuspendLayout();
            mainScroll.SuspendLayout();
            mainTable.SuspendLayout();
            cardSteps.SuspendLayout();
            SuspendLayout();

            panelHeader.Controls.Add(flowActions);
            panelHeader.Controls.Add(lblSubtitle);
            panelHeader.Controls.Add(lblTitle);
            panelHeader.Dock = DockStyle.Top;
            panelHeader.Location = new Point(0, 0);
            panelHeader.Name = "panelHeader";
            panelHeader.Size = new Size(1208, 64);
            panelHeader.TabIndex = 0;

            flowActions.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            flowActions.AutoSize = true;
            flowActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowActions.Location = new Point(600, 14);
            flowActions.Name = "flowActions";
            flowActions.Size = new Size(584, 32);
            flowActions.TabIndex = 2;
            flowActions.WrapContents = false;

            SetupLabel(lblSubtitle, "lblSubtitle", new Point(24, 42), new Size(400, 16), "caption", "Six steps from install to automated execution");
            SetupLabel(lblTitle, "lblTitle", new Point(24, 14), new Size(120, 16), "title", "Quick Start");

            mainScroll.Controls.Add(mainTable);
            mainScroll.Dock = DockStyle.Fill;
            mainScroll.Location = new Point(0, 64);
            mainScroll.Name = "mainScroll";
            mainScroll.Size = new Size(1208, 656);
            mainScroll.TabIndex = 3;

            mainTable.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            mainTable.ColumnCount = 1;
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            mainTable.Controls.Add(cardSteps, 0, 0);
            mainTable.Location = new Point(16, 0);
            mainTable.Name = "mainTable";
            mainTable.RowCount = 1;
            mainTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 420f));
            mainTable.Size = new Size(1176, 420);
            mainTable.TabIndex = 0;

            cardSteps.Title = "Getting started";
            cardSteps.Dock = DockStyle.Fill;
            cardSteps.Location = new Point(8, 8);
            cardSteps.Margin = new Padding(8);
            cardSteps.Name = "cardSteps";
            cardSteps.Size = new Size(700, 404);
            cardSteps.TabIndex = 0;

            SetupStep(1, lblNum1, lblStep1, lblHelp1, badge1, btnGo1, "Log in", "Sign in to your BridaVio account.");
            SetupStep(2, lblNum2, lblStep2, lblHelp2, badge2, btnGo2, "Load your license", "Load the license file issued to this machine.");
            SetupStep(3, lblNum3, lblStep3, lblHelp3, badge3, btnGo3, "Enter Binance API keys", "Keys are encrypted for this Windows user.");
            SetupStep(4, lblNum4, lblStep4, lblHelp4, badge4, btnGo4, "Configure the engine", "Model, confidence threshold, leverage and risk settings.");
            SetupStep(5, lblNum5, lblStep5, lblHelp5, badge5, btnGo5, "Run your first analysis", "Generate signals without sending orders.");
            SetupStep(6, lblNum6, lblStep6, lblHelp6, badge6, btnGo6, "Enable Auto Execute", "Approved signals may create real Binance Futures positions.");

            SetupLabel(lblGuide, "lblGuide", new Point(16, 386), new Size(300, 16), "caption", "Full guide at bridavio.example.");
            cardSteps.Controls.Add(lblGuide);

            Controls.Add(mainScroll);
            Controls.Add(panelHeader);
            Name = "QuickStartScreen";
            Size = new Size(1208, 720);
            panelHeader.ResumeLayout(false);
            flowActions.ResumeLayout(false);
            mainScroll.ResumeLayout(false);
            mainTable.ResumeLayout(false);
            cardSteps.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Because AutoSize is on, the given size is only a starting value and the text decides the
        /// final size. The tag string is stored for other code to read.
        /// </summary>
        private static void SetupLabel(Label l, string name, Point location, Size size, string tag, string text)
        {
            l.AutoSize = true;
            l.Location = location;
            l.Name = name;
            l.Size = size;
            l.TabIndex = 0;
            l.Tag = tag;
            l.Text = text;
        }

        private void SetupStep(int n, Label num, Label step, Label help, StatusBadge badge, ThemedButton go, string title, string helpText)
        {
            // Rows are 56 pixels apart, starting at 46. For step 3, y = 46 + 112 = 158: the number
            // sits at 160, the help at 176, the badge at 164 and the button at 158. Step 6 lands
            // at 326, which keeps its help line (344) above the guide label at 386.
            int y = 46 + 56 * (n - 1);
            SetupLabel(num, "lblNum" + n, new Point(16, y + 2), new Size(20, 16), "section", n.ToString());
            cardSteps.Controls.Add(num);
            SetupLabel(step, "lblStep" + n, new Point(48, y), new Size(300, 16), "semibold", title);
            cardSteps.Controls.Add(step);
            SetupLabel(help, "lblHelp" + n, new Point(48, y + 18), new Size(400, 16), "caption", helpText);
            cardSteps.Controls.Add(help);

            // The badge is added before its properties are set, unlike the labels and button.
            cardSteps.Controls.Add(badge);
            badge.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            badge.Location = new Point(480, y + 6);
            badge.Name = "badge" + n;
            badge.Size = new Size(70, 20);
            badge.TabIndex = 0;
            badge.Text = "Pending";
            badge.Tone = BadgeTone.Muted;

            go.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            go.Location = new Point(560, y);
            go.Name = "btnGo" + n;
            go.Size = new Size(124, 32);
            go.TabIndex = 0;
            go.Text = "Open";
            go.Variant = ButtonVariant.Secondary;
            cardSteps.Controls.Add(go);
        }
    }
}
