namespace BridaVio.Futures.App.Screens
{
    partial class BackupRestoreScreen
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.FlowLayoutPanel flowActions;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblTitle;
        private UI.Controls.ScrollPanel mainScroll;
        private System.Windows.Forms.TableLayoutPanel mainTable;
        private UI.Controls.SectionCard cardBackup;
        private UI.Controls.SectionCard cardRestore;
        private UI.Controls.DataGridPanel gridHistory;
        private System.Windows.Forms.Label lblIncluded;
        private System.Windows.Forms.Label lblIncludedList;
        private System.Windows.Forms.Label lblLastKey;
        private System.Windows.Forms.Label lblLast;
        private System.Windows.Forms.Label lblDestKey;
        private System.Windows.Forms.Label lblDest;
        private UI.Controls.ThemedButton btnBackup;
        private UI.Controls.TextField txtRestorePath;
        private UI.Controls.ThemedButton btnBrowse;
        private UI.Controls.InlineNotice noticeRestore;
        private UI.Controls.ThemedButton btnRestore;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.flowActions = new System.Windows.Forms.FlowLayoutPanel();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.mainScroll = new UI.Controls.ScrollPanel();
            this.mainTable = new System.Windows.Forms.TableLayoutPanel();
            this.cardBackup = new UI.Controls.SectionCard();
            this.cardRestore = new UI.Controls.SectionCard();
            this.gridHistory = new UI.Controls.DataGridPanel();
            this.lblIncluded = new System.Windows.Forms.Label();
            this.lblIncludedList = new System.Windows.Forms.Label();
            this.lblLastKey = new System.Windows.Forms.Label();
            this.lblLast = new System.Windows.Forms.Label();
            this.lblDestKey = new System.Windows.Forms.Label();
            this.lblDest = new System.Windows.Forms.Label();
            this.btnBackup = new UI.Controls.ThemedButton();
            this.txtRestorePath = new UI.Controls.TextField();
            this.btnBrowse = new UI.Controls.ThemedButton();
            this.noticeRestore = new UI.Controls.InlineNotice();
            this.btnRestore = new UI.Controls.ThemedButton();
            this.panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            this.mainScroll.SuspendLayout();
            this.mainTable.SuspendLayout();
            this.cardBackup.SuspendLayout();
            this.cardRestore.SuspendLayout();
            this.SuspendLayout();
            //
            // panelHeader
            //
            this.panelHeader.Controls.Add(this.flowActions);
            this.panelHeader.Controls.Add(this.lblSubtitle);
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(1208, 64);
            this.panelHeader.TabIndex = 0;
            //
            // flowActions
            //
            this.flowActions.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right))));
            this.flowActions.AutoSize = true;
            this.flowActions.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowActions.Location = new System.Drawing.Point(600, 14);
            this.flowActions.Name = "flowActions";
            this.flowActions.TabIndex = 2;
            this.flowActions.Size = new System.Drawing.Size(584, 32);
            this.flowActions.WrapContents = false;
            //
            // lblSubtitle
            //
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new System.Drawing.Point(24, 42);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(400, 16);
            this.lblSubtitle.TabIndex = 0;
            this.lblSubtitle.Tag = "caption";
            this.lblSubtitle.Text = "Signals database, trades, settings and ML models";
            //
            // lblTitle
            //
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(120, 16);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Backup & Restore";
            //
            // mainScroll
            //
            this.mainScroll.Controls.Add(this.mainTable);
            this.mainScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainScroll.Location = new System.Drawing.Point(0, 64);
            this.mainScroll.Name = "mainScroll";
            this.mainScroll.TabIndex = 3;
            this.mainScroll.Size = new System.Drawing.Size(1208, 656);
            //
            // mainTable
            //
            this.mainTable.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.mainTable.ColumnCount = 2;
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.mainTable.Controls.Add(this.cardBackup, 0, 0);
            this.mainTable.Controls.Add(this.cardRestore, 1, 0);
            this.mainTable.Controls.Add(this.gridHistory, 0, 1);
            this.mainTable.Location = new System.Drawing.Point(16, 0);
            this.mainTable.Name = "mainTable";
            this.mainTable.RowCount = 2;
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 220F));
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 400F));
            this.mainTable.Size = new System.Drawing.Size(1176, 620);
            this.mainTable.TabIndex = 0;
            //
            // cardBackup
            //
            this.cardBackup.Title = "Backup";
            this.cardBackup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardBackup.Location = new System.Drawing.Point(8, 8);
            this.cardBackup.Margin = new System.Windows.Forms.Padding(8);
            this.cardBackup.Name = "cardBackup";
            this.cardBackup.Size = new System.Drawing.Size(560, 204);
            this.cardBackup.TabIndex = 0;
            //
            // cardRestore
            //
            this.cardRestore.Title = "Restore";
            this.cardRestore.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardRestore.Location = new System.Drawing.Point(8, 8);
            this.cardRestore.Margin = new System.Windows.Forms.Padding(8);
            this.cardRestore.Name = "cardRestore";
            this.cardRestore.Size = new System.Drawing.Size(560, 204);
            this.cardRestore.TabIndex = 0;
            //
            // gridHistory
            //
            this.mainTable.SetColumnSpan(this.gridHistory, 2);
            this.gridHistory.Title = "Backup history";
            this.gridHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridHistory.Location = new System.Drawing.Point(8, 8);
            this.gridHistory.Margin = new System.Windows.Forms.Padding(8);
            this.gridHistory.Name = "gridHistory";
            this.gridHistory.Size = new System.Drawing.Size(300, 200);
            this.gridHistory.TabIndex = 0;
            //
            // lblIncluded
            //
            this.lblIncluded.AutoSize = true;
            this.lblIncluded.Location = new System.Drawing.Point(16, 46);
            this.lblIncluded.Name = "lblIncluded";
            this.lblIncluded.Size = new System.Drawing.Size(120, 16);
            this.lblIncluded.TabIndex = 0;
            this.lblIncluded.Tag = "caption";
            this.lblIncluded.Text = "Included in every backup:";
            this.cardBackup.Controls.Add(this.lblIncluded);
            //
            // lblIncludedList
            //
            this.lblIncludedList.AutoSize = true;
            this.lblIncludedList.Location = new System.Drawing.Point(16, 64);
            this.lblIncludedList.Name = "lblIncludedList";
            this.lblIncludedList.Size = new System.Drawing.Size(500, 16);
            this.lblIncludedList.TabIndex = 0;
            this.lblIncludedList.Tag = "secondary";
            this.lblIncludedList.Text = "- Signals database   - Trades and positions   - Engine settings   - ML models";
            this.cardBackup.Controls.Add(this.lblIncludedList);
            //
            // lblLastKey
            //
            this.lblLastKey.AutoSize = true;
            this.lblLastKey.Location = new System.Drawing.Point(16, 96);
            this.lblLastKey.Name = "lblLastKey";
            this.lblLastKey.Size = new System.Drawing.Size(120, 16);
            this.lblLastKey.TabIndex = 0;
            this.lblLastKey.Tag = "secondary";
            this.lblLastKey.Text = "Last backup";
            this.cardBackup.Controls.Add(this.lblLastKey);
            //
            // lblLast
            //
            this.lblLast.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblLast.Location = new System.Drawing.Point(200, 96);
            this.lblLast.Name = "lblLast";
            this.lblLast.Size = new System.Drawing.Size(340, 16);
            this.lblLast.TabIndex = 0;
            this.lblLast.Tag = "semibold";
            this.lblLast.Text = "-";
            this.lblLast.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.cardBackup.Controls.Add(this.lblLast);
            //
            // lblDestKey
            //
            this.lblDestKey.AutoSize = true;
            this.lblDestKey.Location = new System.Drawing.Point(16, 118);
            this.lblDestKey.Name = "lblDestKey";
            this.lblDestKey.Size = new System.Drawing.Size(120, 16);
            this.lblDestKey.TabIndex = 0;
            this.lblDestKey.Tag = "secondary";
            this.lblDestKey.Text = "Destination";
            this.cardBackup.Controls.Add(this.lblDestKey);
            //
            // lblDest
            //
            this.lblDest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDest.Location = new System.Drawing.Point(200, 118);
            this.lblDest.Name = "lblDest";
            this.lblDest.Size = new System.Drawing.Size(340, 16);
            this.lblDest.TabIndex = 0;
            this.lblDest.Tag = "mono-value";
            this.lblDest.Text = "-";
            this.lblDest.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.cardBackup.Controls.Add(this.lblDest);
            //
            // btnBackup
            //
            this.btnBackup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBackup.Location = new System.Drawing.Point(16, 152);
            this.btnBackup.Name = "btnBackup";
            this.btnBackup.Size = new System.Drawing.Size(524, 34);
            this.btnBackup.TabIndex = 0;
            this.btnBackup.Text = "Back up now";
            this.btnBackup.Variant = UI.Controls.ButtonVariant.Primary;
            this.cardBackup.Controls.Add(this.btnBackup);
            //
            // txtRestorePath
            //
            this.cardRestore.Controls.Add(this.txtRestorePath);
            this.txtRestorePath.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRestorePath.Location = new System.Drawing.Point(16, 46);
            this.txtRestorePath.Mono = true;
            this.txtRestorePath.Name = "txtRestorePath";
            this.txtRestorePath.Placeholder = "Choose a .kpvbak file";
            this.txtRestorePath.ReadOnly = true;
            this.txtRestorePath.Size = new System.Drawing.Size(440, 30);
            this.txtRestorePath.TabIndex = 0;
            //
            // btnBrowse
            //
            this.cardRestore.Controls.Add(this.btnBrowse);
            this.btnBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowse.Location = new System.Drawing.Point(464, 46);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(76, 32);
            this.btnBrowse.TabIndex = 0;
            this.btnBrowse.Text = "Browse";
            //
            // noticeRestore
            //
            this.cardRestore.Controls.Add(this.noticeRestore);
            this.noticeRestore.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.noticeRestore.Location = new System.Drawing.Point(16, 90);
            this.noticeRestore.Name = "noticeRestore";
            this.noticeRestore.Size = new System.Drawing.Size(524, 32);
            this.noticeRestore.TabIndex = 0;
            this.noticeRestore.Text = "Restoring overwrites current data. The application restarts after restore.";
            //
            // btnRestore
            //
            this.cardRestore.Controls.Add(this.btnRestore);
            this.btnRestore.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRestore.Enabled = false;
            this.btnRestore.Location = new System.Drawing.Point(16, 152);
            this.btnRestore.Name = "btnRestore";
            this.btnRestore.Size = new System.Drawing.Size(524, 34);
            this.btnRestore.TabIndex = 0;
            this.btnRestore.Text = "Restore";
            this.btnRestore.Variant = UI.Controls.ButtonVariant.Danger;
            //
            // BackupRestoreScreen
            //
            this.Controls.Add(this.mainScroll);
            this.Controls.Add(this.panelHeader);
            this.Name = "BackupRestoreScreen";
            this.Size = new System.Drawing.Size(1208, 720);
            this.panelHeader.ResumeLayout(false);
            this.flowActions.ResumeLayout(false);
            this.mainScroll.ResumeLayout(false);
            this.mainTable.ResumeLayout(false);
            this.cardBackup.ResumeLayout(false);
            this.cardRestore.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
