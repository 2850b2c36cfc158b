namespace BridaVio.Futures.App.Screens
{
    partial class LogsScreen
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.flowActions = new System.Windows.Forms.FlowLayoutPanel();
            this.btnOpenFolder = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.panelToolbar = new System.Windows.Forms.Panel();
            this.flowTools = new System.Windows.Forms.FlowLayoutPanel();
            this.tglFollow = new BridaVio.Futures.UI.Controls.ToggleSwitch();
            this.lblFollow = new System.Windows.Forms.Label();
            this.btnPause = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.btnClear = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.searchBox = new BridaVio.Futures.UI.Controls.SearchBox();
            this.chipInfo = new BridaVio.Futures.UI.Controls.StatusBadge();
            this.chipWarning = new BridaVio.Futures.UI.Controls.StatusBadge();
            this.chipError = new BridaVio.Futures.UI.Controls.StatusBadge();
            this.chipSignal = new BridaVio.Futures.UI.Controls.StatusBadge();
            this.chipExecution = new BridaVio.Futures.UI.Controls.StatusBadge();
            this.chipBinance = new BridaVio.Futures.UI.Controls.StatusBadge();
            this.chipMl = new BridaVio.Futures.UI.Controls.StatusBadge();
            this.chipLiquidation = new BridaVio.Futures.UI.Controls.StatusBadge();
            this.btnCopy = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.btnExport = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.panelLog = new System.Windows.Forms.Panel();
            this.logView = new BridaVio.Futures.UI.Controls.LogView();
            this.panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            this.panelToolbar.SuspendLayout();
            this.flowTools.SuspendLayout();
            this.panelLog.SuspendLayout();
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
            this.flowActions.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.flowActions.AutoSize = true;
            this.flowActions.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowActions.Controls.Add(this.btnOpenFolder);
            this.flowActions.Location = new System.Drawing.Point(600, 14);
            this.flowActions.Name = "flowActions";
            this.flowActions.Size = new System.Drawing.Size(584, 32);
            this.flowActions.TabIndex = 2;
            this.flowActions.WrapContents = false;
            // 
            // btnOpenFolder
            // 
            this.btnOpenFolder.Text = "Open log folder";
            this.btnOpenFolder.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Secondary;
            this.btnOpenFolder.Location = new System.Drawing.Point(0, 0);
            this.btnOpenFolder.Margin = new System.Windows.Forms.Padding(0, 0, 24, 0);
            this.btnOpenFolder.Name = "btnOpenFolder";
            this.btnOpenFolder.Size = new System.Drawing.Size(120, 32);
            this.btnOpenFolder.TabIndex = 0;
            // 
            // lblSubtitle
            // 
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new System.Drawing.Point(24, 42);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(400, 16);
            this.lblSubtitle.TabIndex = 0;
            this.lblSubtitle.Tag = "caption";
            this.lblSubtitle.Text = "Application log - current session";
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(120, 16);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Logs";
            // 
            // panelToolbar
            // 
            this.panelToolbar.Controls.Add(this.flowTools);
            this.panelToolbar.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelToolbar.Location = new System.Drawing.Point(0, 64);
            this.panelToolbar.Name = "panelToolbar";
            this.panelToolbar.Size = new System.Drawing.Size(1208, 44);
            this.panelToolbar.TabIndex = 1;
            // 
            // flowTools
            // 
            this.flowTools.Controls.Add(this.tglFollow);
            this.flowTools.Controls.Add(this.lblFollow);
            this.flowTools.Controls.Add(this.btnPause);
            this.flowTools.Controls.Add(this.btnClear);
            this.flowTools.Controls.Add(this.searchBox);
            this.flowTools.Controls.Add(this.chipInfo);
            this.flowTools.Controls.Add(this.chipWarning);
            this.flowTools.Controls.Add(this.chipError);
            this.flowTools.Controls.Add(this.chipSignal);
            this.flowTools.Controls.Add(this.chipExecution);
            this.flowTools.Controls.Add(this.chipBinance);
            this.flowTools.Controls.Add(this.chipMl);
            this.flowTools.Controls.Add(this.chipLiquidation);
            this.flowTools.Controls.Add(this.btnCopy);
            this.flowTools.Controls.Add(this.btnExport);
            this.flowTools.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowTools.Location = new System.Drawing.Point(0, 0);
            this.flowTools.Name = "flowTools";
            this.flowTools.Padding = new System.Windows.Forms.Padding(24, 6, 24, 0);
            this.flowTools.Size = new System.Drawing.Size(1208, 44);
            this.flowTools.TabIndex = 0;
            this.flowTools.WrapContents = false;
            // 
            // tglFollow
            // 
            this.tglFollow.Checked = true;
            this.tglFollow.Location = new System.Drawing.Point(24, 6);
            this.tglFollow.Margin = new System.Windows.Forms.Padding(0, 4, 6, 0);
            this.tglFollow.Name = "tglFollow";
            this.tglFollow.Size = new System.Drawing.Size(44, 24);
            this.tglFollow.TabIndex = 0;
            // 
            // lblFollow
            // 
            this.lblFollow.AutoSize = true;
            this.lblFollow.Location = new System.Drawing.Point(74, 12);
            this.lblFollow.Margin = new System.Windows.Forms.Padding(0, 9, 12, 0);
            this.lblFollow.Name = "lblFollow";
            this.lblFollow.Size = new System.Drawing.Size(70, 13);
            this.lblFollow.TabIndex = 0;
            this.lblFollow.Tag = "secondary";
            this.lblFollow.Text = "Auto-scroll";
            // 
            // btnPause
            // 
            this.btnPause.Location = new System.Drawing.Point(0, 0);
            this.btnPause.Margin = new System.Windows.Forms.Padding(0, 2, 6, 0);
            this.btnPause.Name = "btnPause";
            this.btnPause.Size = new System.Drawing.Size(70, 28);
            this.btnPause.TabIndex = 0;
            this.btnPause.Text = "Pause";
            this.btnPause.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Secondary;
            // 
            // btnClear
            // 
            this.btnClear.Location = new System.Drawing.Point(0, 0);
            this.btnClear.Margin = new System.Windows.Forms.Padding(0, 2, 6, 0);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(70, 28);
            this.btnClear.TabIndex = 0;
            this.btnClear.Text = "Clear";
            this.btnClear.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Secondary;
            // 
            // searchBox
            // 
            this.searchBox.Location = new System.Drawing.Point(0, 0);
            this.searchBox.Margin = new System.Windows.Forms.Padding(6, 1, 12, 0);
            this.searchBox.Name = "searchBox";
            this.searchBox.Placeholder = "Search...";
            this.searchBox.Size = new System.Drawing.Size(200, 30);
            this.searchBox.TabIndex = 0;
            // 
            // chipInfo
            // 
            this.chipInfo.Location = new System.Drawing.Point(0, 0);
            this.chipInfo.Margin = new System.Windows.Forms.Padding(0, 6, 6, 0);
            this.chipInfo.Name = "chipInfo";
            this.chipInfo.Size = new System.Drawing.Size(60, 20);
            this.chipInfo.TabIndex = 0;
            this.chipInfo.Text = "INFO 0";
            this.chipInfo.Tone = BridaVio.Futures.UI.Controls.BadgeTone.Muted;
            // 
            // chipWarning
            // 
            this.chipWarning.Location = new System.Drawing.Point(0, 0);
            this.chipWarning.Margin = new System.Windows.Forms.Padding(0, 6, 6, 0);
            this.chipWarning.Name = "chipWarning";
            this.chipWarning.Size = new System.Drawing.Size(60, 20);
            this.chipWarning.TabIndex = 0;
            this.chipWarning.Text = "WARNING 0";
            this.chipWarning.Tone = BridaVio.Futures.UI.Controls.BadgeTone.Muted;
            // 
            // chipError
            // 
            this.chipError.Location = new System.Drawing.Point(0, 0);
            this.chipError.Margin = new System.Windows.Forms.Padding(0, 6, 6, 0);
            this.chipError.Name = "chipError";
            this.chipError.Size = new System.Drawing.Size(60, 20);
            this.chipError.TabIndex = 0;
            this.chipError.Text = "ERROR 0";
            this.chipError.Tone = BridaVio.Futures.UI.Controls.BadgeTone.Muted;
            // 
            // chipSignal
            // 
            this.chipSignal.Location = new System.Drawing.Point(0, 0);
            this.chipSignal.Margin = new System.Windows.Forms.Padding(0, 6, 6, 0);
            this.chipSignal.Name = "chipSignal";
            this.chipSignal.Size = new System.Drawing.Size(60, 20);
            this.chipSignal.TabIndex = 0;
            this.chipSignal.Text = "SIGNAL 0";
            this.chipSignal.Tone = BridaVio.Futures.UI.Controls.BadgeTone.Muted;
            // 
            // chipExecution
            // 
            this.chipExecution.Location = new System.Drawing.Point(0, 0);
            this.chipExecution.Margin = new System.Windows.Forms.Padding(0, 6, 6, 0);
            this.chipExecution.Name = "chipExecution";
            this.chipExecution.Size = new System.Drawing.Size(60, 20);
            this.chipExecution.TabIndex = 0;
            this.chipExecution.Text = "EXECUTION 0";
            this.chipExecution.Tone = BridaVio.Futures.UI.Controls.BadgeTone.Muted;
            // 
            // chipBinance
            // 
            this.chipBinance.Location = new System.Drawing.Point(0, 0);
            this.chipBinance.Margin = new System.Windows.Forms.Padding(0, 6, 6, 0);
            this.chipBinance.Name = "chipBinance";
            this.chipBinance.Size = new System.Drawing.Size(60, 20);
            this.chipBinance.TabIndex = 0;
            this.chipBinance.Text = "BINANCE 0";
            this.chipBinance.Tone = BridaVio.Futures.UI.Controls.BadgeTone.Muted;
            // 
            // chipMl
            // 
            this.chipMl.Location = new System.Drawing.Point(0, 0);
            this.chipMl.Margin = new System.Windows.Forms.Padding(0, 6, 6, 0);
            this.chipMl.Name = "chipMl";
            this.chipMl.Size = new System.Drawing.Size(60, 20);
            this.chipMl.TabIndex = 0;
            this.chipMl.Text = "ML 0";
            this.chipMl.Tone = BridaVio.Futures.UI.Controls.BadgeTone.Muted;
            // 
            // chipLiquidation
            // 
            this.chipLiquidation.Location = new System.Drawing.Point(0, 0);
            this.chipLiquidation.Margin = new System.Windows.Forms.Padding(0, 6, 6, 0);
            this.chipLiquidation.Name = "chipLiquidation";
            this.chipLiquidation.Size = new System.Drawing.Size(60, 20);
            this.chipLiquidation.TabIndex = 0;
            this.chipLiquidation.Text = "LIQUIDATION 0";
            this.chipLiquidation.Tone = BridaVio.Futures.UI.Controls.BadgeTone.Muted;
            // 
            // btnCopy
            // 
            this.btnCopy.Location = new System.Drawing.Point(0, 0);
            this.btnCopy.Margin = new System.Windows.Forms.Padding(6, 2, 0, 0);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new System.Drawing.Size(70, 28);
            this.btnCopy.TabIndex = 0;
            this.btnCopy.Text = "Copy";
            this.btnCopy.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Secondary;
            // 
            // btnExport
            // 
            this.btnExport.Location = new System.Drawing.Point(0, 0);
            this.btnExport.Margin = new System.Windows.Forms.Padding(6, 2, 0, 0);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(70, 28);
            this.btnExport.TabIndex = 0;
            this.btnExport.Text = "Export";
            this.btnExport.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Secondary;
            // 
            // panelLog
            // 
            this.panelLog.Controls.Add(this.logView);
            this.panelLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelLog.Location = new System.Drawing.Point(0, 108);
            this.panelLog.Name = "panelLog";
            this.panelLog.Padding = new System.Windows.Forms.Padding(24, 4, 24, 16);
            this.panelLog.Size = new System.Drawing.Size(1208, 612);
            this.panelLog.TabIndex = 2;
            // 
            // logView
            // 
            this.logView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logView.Location = new System.Drawing.Point(24, 4);
            this.logView.Name = "logView";
            this.logView.Size = new System.Drawing.Size(1160, 592);
            this.logView.TabIndex = 0;
            // 
            // LogsScreen
            // 
            this.Controls.Add(this.panelLog);
            this.Controls.Add(this.panelToolbar);
            this.Controls.Add(this.panelHeader);
            this.Name = "LogsScreen";
            this.Size = new System.Drawing.Size(1208, 720);
            this.panelHeader.ResumeLayout(false);
            this.flowActions.ResumeLayout(false);
            this.panelToolbar.ResumeLayout(false);
            this.flowTools.ResumeLayout(false);
            this.panelLog.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.FlowLayoutPanel flowActions;
        private BridaVio.Futures.UI.Controls.ThemedButton btnOpenFolder;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Panel panelToolbar;
        private System.Windows.Forms.FlowLayoutPanel flowTools;
        private BridaVio.Futures.UI.Controls.ToggleSwitch tglFollow;
        private System.Windows.Forms.Label lblFollow;
        private BridaVio.Futures.UI.Controls.ThemedButton btnPause;
        private BridaVio.Futures.UI.Controls.ThemedButton btnClear;
        private BridaVio.Futures.UI.Controls.SearchBox searchBox;
        private BridaVio.Futures.UI.Controls.StatusBadge chipInfo;
        private BridaVio.Futures.UI.Controls.StatusBadge chipWarning;
        private BridaVio.Futures.UI.Controls.StatusBadge chipError;
        private BridaVio.Futures.UI.Controls.StatusBadge chipSignal;
        private BridaVio.Futures.UI.Controls.StatusBadge chipExecution;
        private BridaVio.Futures.UI.Controls.StatusBadge chipBinance;
        private BridaVio.Futures.UI.Controls.StatusBadge chipMl;
        private BridaVio.Futures.UI.Controls.StatusBadge chipLiquidation;
        private BridaVio.Futures.UI.Controls.ThemedButton btnCopy;
        private BridaVio.Futures.UI.Controls.ThemedButton btnExport;
        private System.Windows.Forms.Panel panelLog;
        private BridaVio.Futures.UI.Controls.LogView logView;
    }
}
