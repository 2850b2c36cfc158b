/*
 * Builds the top status rail as two docked flow panels: a left cluster with the brand label, a
 * DEMO badge, two connection indicators, the scheduler segment and an auto-execute switch, and a
 * right cluster of buttons, badges and captions. Several child controls are internal, so other
 * code in the assembly can reach them directly. The rest change only through the Set methods.
 * SetPrice and SetBalance may be called from any thread and marshal themselves onto the UI thread,
 * while the other setters touch their controls directly and need to run on it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Shell
{
    /// <summary>
    /// The 44 px top rail: brand and connection status on the left, license/theme/version
    /// and the two live value displays on the right.
    /// </summary>
    public class StatusRail : UserControl
    {
        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flowLeft;
        private Label lblBrandGlyph;
        private Label lblProduct;
        /// <summary>
        /// The internal controls can be reached and wired from elsewhere in the assembly. The
        /// private labels and panels change only through the setters below.
        /// </summary>
        internal StatusBadge badgeDemo;
        internal ConnectionStatusIndicator csBinance;
        internal ConnectionStatusIndicator csEngine;
        internal SchedulerRailSegment schedulerSegment;
        internal AutoExecuteSwitch autoExecuteSwitch;
        private FlowLayoutPanel flowRight;
        internal IconButton btnCollapseLogs;
        internal IconButton btnTheme;
        internal StatusBadge badgeLicense;
        private Label lblVersion;
        private Panel panelBalance;
        private Label lblBalanceCaption;
        private Label lblBalance;
        private Panel panelBtc;
        private Label lblBtcCaption;
        private Label lblBtc;

        public StatusRail()
        {
            InitializeComponent();
            this.DoubleBuffered = true;
            this.Dock = DockStyle.Top;
            this.Height = 44;
        }

        /// <summary>Updates the BTC live value display.</summary>
        public void SetPrice(decimal price)
        {
            // Returns without doing anything once the label is disposed or being disposed. A call
            // queued by BeginInvoke re-enters here on the UI thread and passes this check again,
            // so it cannot write to a label torn down in the meantime.
            if (lblBtc.IsDisposed || lblBtc.Disposing)
            {
                return;
            }
            if (lblBtc.InvokeRequired)
            {
                // BeginInvoke queues the same call on the label's UI thread and returns at once,
                // so a feed thread is not blocked while the text is set.
                lblBtc.BeginInvoke(new Action(() => SetPrice(price)));
                return;
            }
            lblBtc.Text = Theme.Money(price, false, 2);
        }

        /// <summary>Updates the account balance live value display.</summary>
        public void SetBalance(decimal balance)
        {
            if (lblBalance.IsDisposed || lblBalance.Disposing)
            {
                return;
            }
            if (lblBalance.InvokeRequired)
            {
                lblBalance.BeginInvoke(new Action(() => SetBalance(balance)));
                return;
            }
            // Uses the same Theme.Money call as SetPrice, then appends " USDT", so only the
            // balance carries a currency suffix.
            lblBalance.Text = Theme.Money(balance, false, 2) + " USDT";
        }

        /// <summary>Updates the version caption in the right cluster.</summary>
        public void SetVersion(string v)
        {
            // No thread marshaling here, unlike SetPrice and SetBalance, so call this from the UI
            // thread.
            lblVersion.Text = v;
        }

        /// <summary>Shows or hides the DEMO badge next to the brand.</summary>
        public void SetDemo(bool demo)
        {
            badgeDemo.Visible = demo;
        }

        /// <summary>Sets the license badge tone and label; days is shown for valid/trial.</summary>
        public void SetLicense(LicenseStatus status, int days)
        {
            // days is shown only for Valid and Trial. Trial is always Warning, whatever days
            // holds. Pending and Expired ignore days. Any other value, including one not named in
            // the enum, falls to the default case and shows Bear "License Invalid".
            switch (status)
            {
                case LicenseStatus.Valid:
                    // Warning starts at seven days or fewer: days 7 gives Warning with "License
                    // Valid · 7 days", and days 8 gives Bull. days is not clamped, so -2 shows as
                    // Warning with "-2 days".
                    badgeLicense.Tone = days <= 7 ? BadgeTone.Warning : BadgeTone.Bull;
                    badgeLicense.Text = "License Valid · " + days + " days";
                    break;
                case LicenseStatus.Trial:
                    badgeLicense.Tone = BadgeTone.Warning;
                    badgeLicense.Text = "Trial · " + days + " days";
                    break;
                case LicenseStatus.Pending:
                    badgeLicense.Tone = BadgeTone.Warning;
                    badgeLicense.Text = "License Pending";
                    break;
                case LicenseStatus.Expired:
                    badgeLicense.Tone = BadgeTone.Bear;
                    badgeLicense.Text = "License Expired";
                    break;
                default:
                    badgeLicense.Tone = BadgeTone.Bear;
                    badgeLicense.Text = "License Invalid";
                    break;
            }
        }

        /// <summary>Flips the theme button glyph to match the current mode.</summary>
        public void SetThemeGlyph(ThemeMode mode)
        {
            // Dark gets one glyph, and every other ThemeMode value gets the other.
            btnTheme.Glyph = (mode == ThemeMode.Dark) ? "\uE706" : "\uE708";
        }

        /// <summary>Switches the logs-collapse button between the collapse and expand glyphs.</summary>
        public void SetLogsExpanded(bool expanded)
        {
            // The collapsed glyph is the same one the designer sets at start-up. This method does
            // not change the button's ToolTipText.
            btnCollapseLogs.Glyph = expanded ? "\uE70D" : "\uE70E";
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            ThemePalette t = Theme.Current;
            e.Graphics.Clear(t.BgApp);
            using (Pen p = new Pen(t.BorderSubtle))
            {
                // y = Height - 1 is the last pixel row, so the border runs along the rail's bottom
                // edge, across its full width.
                e.Graphics.DrawLine(p, 0, this.Height - 1, this.Width, this.Height - 1);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// flowRight flows RightToLeft, so btnCollapseLogs, added first, sits at the far right and
        /// panelBtc sits leftmost in that cluster. flowLeft (Fill) is added before flowRight
        /// (Right), so the right cluster is docked first and the left cluster takes the remaining
        /// width.
        /// </summary>
        private void InitializeComponent()
        {
            this.flowLeft = new FlowLayoutPanel();
            this.lblBrandGlyph = new Label();
            this.lblProduct = new Label();
            this.badgeDemo = new StatusBadge();
            this.csBinance = new ConnectionStatusIndicator();
            this.csEngine = new ConnectionStatusIndicator();
            this.schedulerSegment = new SchedulerRailSegment();
            this.autoExecuteSwitch = new AutoExecuteSwitch();
            this.flowRight = new FlowLayoutPanel();
            this.btnCollapseLogs = new IconButton();
            this.btnTheme = new IconButton();
            this.badgeLicense = new StatusBadge();
            this.lblVersion = new Label();
            this.panelBalance = new Panel();
            this.lblBalanceCaption = new Label();
            this.lblBalance = new Label();
            this.panelBtc = new Panel();
            this.lblBtcCaption = new Label();
            this.lblBtc = new Label();
            this.flowLeft.SuspendLayout();
            this.flowRight.SuspendLayout();
            this.panelBalance.SuspendLayout();
            this.panelBtc.SuspendLayout();
            this.SuspendLayout();
            //
            // flowLeft
            //
            this.flowLeft.Controls.Add(this.lblBrandGlyph);
            this.flowLeft.Controls.Add(this.lblProduct);
            this.flowLeft.Controls.Add(this.badgeDemo);
            this.flowLeft.Controls.Add(this.csBinance);
            this.flowLeft.Controls.Add(this.csEngine);
            this.flowLeft.Controls.Add(this.schedulerSegment);
            this.flowLeft.Controls.Add(this.autoExecuteSwitch);
            this.flowLeft.Dock = DockStyle.Fill;
            this.flowLeft.Location = new Point(0, 0);
            this.flowLeft.Name = "flowLeft";
            this.flowLeft.Padding = new Padding(12, 0, 0, 0);
            this.flowLeft.Size = new Size(900, 44);
            this.flowLeft.WrapContents = false;
            this.flowLeft.TabIndex = 0;
            //
            // lblBrandGlyph
            //
            this.lblBrandGlyph.AutoSize = false;
            this.lblBrandGlyph.Margin = new Padding(0, 12, 6, 0);
            this.lblBrandGlyph.Name = "lblBrandGlyph";
            this.lblBrandGlyph.Size = new Size(20, 20);
            this.lblBrandGlyph.Tag = "glyph-accent";
            this.lblBrandGlyph.Text = "\uE9D9";
            this.lblBrandGlyph.TextAlign = ContentAlignment.MiddleCenter;
            //
            // lblProduct
            //
            this.lblProduct.AutoSize = true;
            this.lblProduct.Margin = new Padding(0, 13, 10, 0);
            this.lblProduct.Name = "lblProduct";
            this.lblProduct.Tag = "section";
            this.lblProduct.Text = "BridaVio Futures";
            //
            // badgeDemo
            //
            this.badgeDemo.Margin = new Padding(0, 12, 20, 0);
            this.badgeDemo.Name = "badgeDemo";
            this.badgeDemo.Outline = true;
            this.badgeDemo.Text = "DEMO";
            this.badgeDemo.Tone = BadgeTone.Warning;
            //
            // csBinance
            //
            this.csBinance.Label = "Binance";
            this.csBinance.Margin = new Padding(0, 6, 12, 0);
            this.csBinance.Name = "csBinance";
            this.csBinance.Size = new Size(84, 32);
            //
            // csEngine
            //
            this.csEngine.Label = "Engine";
            this.csEngine.Margin = new Padding(0, 6, 12, 0);
            this.csEngine.Name = "csEngine";
            this.csEngine.Size = new Size(84, 32);
            //
            // schedulerSegment
            //
            this.schedulerSegment.Margin = new Padding(0, 6, 20, 0);
            this.schedulerSegment.Name = "schedulerSegment";
            this.schedulerSegment.Size = new Size(190, 32);
            //
            // autoExecuteSwitch
            //
            this.autoExecuteSwitch.Margin = new Padding(0, 10, 0, 0);
            this.autoExecuteSwitch.Name = "autoExecuteSwitch";
            this.autoExecuteSwitch.Size = new Size(150, 24);
            //
            // flowRight
            //
            this.flowRight.Controls.Add(this.btnCollapseLogs);
            this.flowRight.Controls.Add(this.btnTheme);
            this.flowRight.Controls.Add(this.badgeLicense);
            this.flowRight.Controls.Add(this.lblVersion);
            this.flowRight.Controls.Add(this.panelBalance);
            this.flowRight.Controls.Add(this.panelBtc);
            this.flowRight.Dock = DockStyle.Right;
            this.flowRight.FlowDirection = FlowDirection.RightToLeft;
            this.flowRight.Location = new Point(900, 0);
            this.flowRight.Name = "flowRight";
            this.flowRight.Padding = new Padding(0, 0, 12, 0);
            this.flowRight.Size = new Size(540, 44);
            this.flowRight.WrapContents = false;
            this.flowRight.TabIndex = 1;
            //
            // btnCollapseLogs
            //
            this.btnCollapseLogs.Glyph = "\uE70E";
            this.btnCollapseLogs.Margin = new Padding(8, 10, 0, 0);
            this.btnCollapseLogs.Name = "btnCollapseLogs";
            this.btnCollapseLogs.Size = new Size(24, 24);
            this.btnCollapseLogs.ToolTipText = "Expand logs";
            //
            // btnTheme
            //
            this.btnTheme.Glyph = "\uE706";
            this.btnTheme.Margin = new Padding(8, 10, 0, 0);
            this.btnTheme.Name = "btnTheme";
            this.btnTheme.Size = new Size(24, 24);
            this.btnTheme.ToolTipText = "Switch theme";
            //
            // badgeLicense
            //
            this.badgeLicense.Dot = false;
            this.badgeLicense.Margin = new Padding(12, 12, 0, 0);
            this.badgeLicense.Name = "badgeLicense";
            this.badgeLicense.Text = "License Valid - 47 days";
            this.badgeLicense.Tone = BadgeTone.Bull;
            //
            // lblVersion
            //
            this.lblVersion.AutoSize = true;
            this.lblVersion.Margin = new Padding(12, 15, 0, 0);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Tag = "caption";
            this.lblVersion.Text = "v2.101";
            //
            // panelBalance
            //
            this.panelBalance.Controls.Add(this.lblBalanceCaption);
            this.panelBalance.Controls.Add(this.lblBalance);
            this.panelBalance.Margin = new Padding(12, 6, 0, 0);
            this.panelBalance.Name = "panelBalance";
            this.panelBalance.Size = new Size(96, 32);
            //
            // lblBalanceCaption
            //
            this.lblBalanceCaption.AutoSize = true;
            this.lblBalanceCaption.Location = new Point(0, 0);
            this.lblBalanceCaption.Name = "lblBalanceCaption";
            this.lblBalanceCaption.Tag = "caption";
            this.lblBalanceCaption.Text = "Balance";
            //
            // lblBalance
            //
            this.lblBalance.AutoSize = true;
            this.lblBalance.Location = new Point(0, 15);
            this.lblBalance.Name = "lblBalance";
            this.lblBalance.Tag = "accent-value";
            this.lblBalance.Text = "0.00 USDT";
            //
            // panelBtc
            //
            this.panelBtc.Controls.Add(this.lblBtcCaption);
            this.panelBtc.Controls.Add(this.lblBtc);
            this.panelBtc.Margin = new Padding(12, 6, 0, 0);
            this.panelBtc.Name = "panelBtc";
            this.panelBtc.Size = new Size(88, 32);
            //
            // lblBtcCaption
            //
            this.lblBtcCaption.AutoSize = true;
            this.lblBtcCaption.Location = new Point(0, 0);
            this.lblBtcCaption.Name = "lblBtcCaption";
            this.lblBtcCaption.Tag = "caption";
            this.lblBtcCaption.Text = "BTC";
            //
            // lblBtc
            //
            this.lblBtc.AutoSize = true;
            this.lblBtc.Location = new Point(0, 15);
            this.lblBtc.Name = "lblBtc";
            this.lblBtc.Tag = "accent-value";
            this.lblBtc.Text = "108,742.50";
            //
            // StatusRail
            //
            this.Controls.Add(this.flowLeft);
            this.Controls.Add(this.flowRight);
            this.Name = "StatusRail";
            this.Size = new Size(1440, 44);
            this.flowLeft.ResumeLayout(false);
            this.flowLeft.PerformLayout();
            this.flowRight.ResumeLayout(false);
            this.flowRight.PerformLayout();
            this.panelBalance.ResumeLayout(false);
            this.panelBalance.PerformLayout();
            this.panelBtc.ResumeLayout(false);
            this.panelBtc.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
