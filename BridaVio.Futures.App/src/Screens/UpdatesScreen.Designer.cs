using System;
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;

namespace BridaVio.Futures.App.Screens
{
    partial class UpdatesScreen
    {
        private System.ComponentModel.IContainer components = null;
        private Panel panelHeader;
        private FlowLayoutPanel flowActions;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblTitle;
        private ScrollPanel mainScroll;
        private TableLayoutPanel mainTable;
        private SectionCard cardCurrent;
        private SectionCard cardAvailable;
        private DataGridPanel gridHistory;
        private System.Windows.Forms.Label lblVerKey;
        private System.Windows.Forms.Label lblVer;
        private System.Windows.Forms.Label lblInstKey;
        private System.Windows.Forms.Label lblInst;
        private System.Windows.Forms.Label lblChanKey;
        private System.Windows.Forms.Label lblChan;
        private ThemedButton btnCheck;
        private StatusBadge badgeNew;
        private System.Windows.Forms.Label lblReleased;
        private System.Windows.Forms.Label lblChangelog;
        private ThemedButton btnInstall;
        private System.Windows.Forms.Label lblInstallNote;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.flowActions = new System.Windows.Forms.FlowLayoutPanel();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.mainScroll = new ScrollPanel();
            this.mainTable = new System.Windows.Forms.TableLayoutPanel();
            this.cardCurrent = new SectionCard();
            this.cardAvailable = new SectionCard();
            this.gridHistory = new DataGridPanel();
            this.lblVerKey = new System.Windows.Forms.Label();
            this.lblVer = new System.Windows.Forms.Label();
            this.lblInstKey = new System.Windows.Forms.Label();
            this.lblInst = new System.Windows.Forms.Label();
            this.lblChanKey = new System.Windows.Forms.Label();
            this.lblChan = new System.Windows.Forms.Label();
            this.btnCheck = new ThemedButton();
            this.badgeNew = new StatusBadge();
            this.lblReleased = new System.Windows.Forms.Label();
            this.lblChangelog = new System.Windows.Forms.Label();
            this.btnInstall = new ThemedButton();
            this.lblInstallNote = new System.Windows.Forms.Label();
            this.panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            this.mainScroll.SuspendLayout();
            this.mainTable.SuspendLayout();
            this.cardCurrent.SuspendLayout();
            this.cardAvailable.SuspendLayout();
            this.SuspendLayout();

            this.panelHeader.Controls.Add(this.flowActions);
            this.panelHeader.Controls.Add(this.lblSubtitle);
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(1208, 64);
            this.panelHeader.TabIndex = 0;

            this.flowActions.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.flowActions.AutoSize = true;
            this.flowActions.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowActions.Location = new System.Drawing.Point(600, 14);
            this.flowActions.Name = "flowActions";
            this.flowActions.Size = new System.Drawing.Size(584, 32);
            this.flowActions.TabIndex = 2;
            this.flowActions.WrapContents = false;

            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new System.Drawing.Point(24, 42);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(400, 16);
            this.lblSubtitle.TabIndex = 0;
            this.lblSubtitle.Tag = "caption";
            this.lblSubtitle.Text = "Application updates - Stable channel";

            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(120, 16);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Updates";

            this.mainScroll.Controls.Add(this.mainTable);
            this.mainScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainScroll.Location = new System.Drawing.Point(0, 64);
            this.mainScroll.Name = "mainScroll";
            this.mainScroll.Size = new System.Drawing.Size(1208, 656);
            this.mainScroll.TabIndex = 3;

            this.mainTable.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.mainTable.ColumnCount = 2;
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40));
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60));
            this.mainTable.Controls.Add(this.cardCurrent, 0, 0);
            this.mainTable.Controls.Add(this.cardAvailable, 1, 0);
            this.mainTable.Controls.Add(this.gridHistory, 0, 1);
            this.mainTable.Location = new System.Drawing.Point(16, 0);
            this.mainTable.Name = "mainTable";
            this.mainTable.RowCount = 2;
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 200));
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 300));
            this.mainTable.Size = new System.Drawing.Size(1176, 500);
            this.mainTable.TabIndex = 0;

            this.cardCurrent.Title = "Current version";
            this.cardCurrent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardCurrent.Location = new System.Drawing.Point(8, 8);
            this.cardCurrent.Margin = new System.Windows.Forms.Padding(8);
            this.cardCurrent.Name = "cardCurrent";
            this.cardCurrent.Size = new System.Drawing.Size(440, 184);
            this.cardCurrent.TabIndex = 0;

            this.cardAvailable.Title = "Update available";
            this.cardAvailable.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardAvailable.Location = new System.Drawing.Point(8, 8);
            this.cardAvailable.Margin = new System.Windows.Forms.Padding(8);
            this.cardAvailable.Name = "cardAvailable";
            this.cardAvailable.Size = new System.Drawing.Size(660, 184);
            this.cardAvailable.TabIndex = 0;

            this.mainTable.SetColumnSpan(this.gridHistory, 2);
            this.gridHistory.Title = "Update history";
            this.gridHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridHistory.Location = new System.Drawing.Point(8, 8);
            this.gridHistory.Margin = new System.Windows.Forms.Padding(8);
            this.gridHistory.Name = "gridHistory";
            this.gridHistory.Size = new System.Drawing.Size(300, 200);
            this.gridHistory.TabIndex = 0;

            this.lblVerKey.AutoSize = true;
            this.lblVerKey.Location = new System.Drawing.Point(16, 46);
            this.lblVerKey.Name = "lblVerKey";
            this.lblVerKey.Size = new System.Drawing.Size(120, 16);
            this.lblVerKey.TabIndex = 0;
            this.lblVerKey.Tag = "secondary";
            this.lblVerKey.Text = "Version";
            this.cardCurrent.Controls.Add(this.lblVerKey);

            this.lblVer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lblVer.Location = new System.Drawing.Point(200, 46);
            this.lblVer.Name = "lblVer";
            this.lblVer.Size = new System.Drawing.Size(224, 16);
            this.lblVer.TabIndex = 0;
            this.lblVer.Tag = "semibold";
            this.lblVer.Text = "-";
            this.lblVer.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.cardCurrent.Controls.Add(this.lblVer);

            this.lblInstKey.AutoSize = true;
            this.lblInstKey.Location = new System.Drawing.Point(16, 68);
            this.lblInstKey.Name = "lblInstKey";
            this.lblInstKey.Size = new System.Drawing.Size(120, 16);
            this.lblInstKey.TabIndex = 0;
            this.lblInstKey.Tag = "secondary";
            this.lblInstKey.Text = "Installed";
            this.cardCurrent.Controls.Add(this.lblInstKey);

            this.lblInst.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lblInst.Location = new System.Drawing.Point(200, 68);
            this.lblInst.Name = "lblInst";
            this.lblInst.Size = new System.Drawing.Size(224, 16);
            this.lblInst.TabIndex = 0;
            this.lblInst.Tag = "semibold";
            this.lblInst.Text = "-";
            this.lblInst.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.cardCurrent.Controls.Add(this.lblInst);

            this.lblChanKey.AutoSize = true;
            this.lblChanKey.Location = new System.Drawing.Point(16, 90);
            this.lblChanKey.Name = "lblChanKey";
            this.lblChanKey.Size = new System.Drawing.Size(120, 16);
            this.lblChanKey.TabIndex = 0;
            this.lblChanKey.Tag = "secondary";
            this.lblChanKey.Text = "Channel";
            this.cardCurrent.Controls.Add(this.lblChanKey);

            this.lblChan.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lblChan.Location = new System.Drawing.Point(200, 90);
            this.lblChan.Name = "lblChan";
            this.lblChan.Size = new System.Drawing.Size(224, 16);
            this.lblChan.TabIndex = 0;
            this.lblChan.Tag = "semibold";
            this.lblChan.Text = "-";
            this.lblChan.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.cardCurrent.Controls.Add(this.lblChan);

            this.cardCurrent.Controls.Add(this.btnCheck);
            this.btnCheck.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.btnCheck.Location = new System.Drawing.Point(16, 130);
            this.btnCheck.Name = "btnCheck";
            this.btnCheck.Size = new System.Drawing.Size(408, 34);
            this.btnCheck.TabIndex = 0;
            this.btnCheck.Text = "Check for updates";

            this.cardAvailable.Controls.Add(this.badgeNew);
            this.badgeNew.Location = new System.Drawing.Point(150, 12);
            this.badgeNew.Name = "badgeNew";
            this.badgeNew.Size = new System.Drawing.Size(60, 20);
            this.badgeNew.TabIndex = 0;
            this.badgeNew.Text = "v2.102";
            this.badgeNew.Tone = BadgeTone.Info;

            this.lblReleased.AutoSize = true;
            this.lblReleased.Location = new System.Drawing.Point(16, 46);
            this.lblReleased.Name = "lblReleased";
            this.lblReleased.Size = new System.Drawing.Size(120, 16);
            this.lblReleased.TabIndex = 0;
            this.lblReleased.Tag = "caption";
            this.lblReleased.Text = "Released -";
            this.cardAvailable.Controls.Add(this.lblReleased);

            this.lblChangelog.AutoSize = true;
            this.lblChangelog.Location = new System.Drawing.Point(16, 66);
            this.lblChangelog.Name = "lblChangelog";
            this.lblChangelog.Size = new System.Drawing.Size(600, 16);
            this.lblChangelog.TabIndex = 0;
            this.lblChangelog.Tag = "secondary";
            this.lblChangelog.Text = "-";
            this.cardAvailable.Controls.Add(this.lblChangelog);

            this.cardAvailable.Controls.Add(this.btnInstall);
            this.btnInstall.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.btnInstall.Location = new System.Drawing.Point(16, 130);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(628, 34);
            this.btnInstall.TabIndex = 0;
            this.btnInstall.Text = "Download and install";
            this.btnInstall.Variant = ButtonVariant.Primary;

            this.lblInstallNote.AutoSize = true;
            this.lblInstallNote.Location = new System.Drawing.Point(16, 168);
            this.lblInstallNote.Name = "lblInstallNote";
            this.lblInstallNote.Size = new System.Drawing.Size(600, 16);
            this.lblInstallNote.TabIndex = 0;
            this.lblInstallNote.Tag = "caption";
            this.lblInstallNote.Text = "The application restarts to apply updates. The scheduler is paused during install.";
            this.cardAvailable.Controls.Add(this.lblInstallNote);

            this.Controls.Add(this.mainScroll);
            this.Controls.Add(this.panelHeader);
            this.Name = "UpdatesScreen";
            this.Size = new System.Drawing.Size(1208, 720);

            this.panelHeader.ResumeLayout(false);
            this.flowActions.ResumeLayout(false);
            this.mainScroll.ResumeLayout(false);
            this.mainTable.ResumeLayout(false);
            this.cardCurrent.ResumeLayout(false);
            this.cardAvailable.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
