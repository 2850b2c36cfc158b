using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;
namespace BridaVio.Futures.App.Screens
{
    partial class AssetsScreen
    {
        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing) { if (disposing && (components != null)) components.Dispose(); base.Dispose(disposing); }
        private void InitializeComponent()
        {
            this.panelHeader = new Panel();
            this.flowActions = new FlowLayoutPanel();
            this.lblSubtitle = new Label();
            this.lblTitle = new Label();
            this.mainScroll = new ScrollPanel();
            this.mainTable = new TableLayoutPanel();
            this.donut = new DonutCard();
            this.gridBalances = new DataGridPanel();
            this.panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            this.mainScroll.SuspendLayout();
            this.mainTable.SuspendLayout();
            this.SuspendLayout();
            this.panelHeader.Controls.Add(this.flowActions);
            this.panelHeader.Controls.Add(this.lblSubtitle);
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Dock = DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(1208, 64);
            this.panelHeader.TabIndex = 0;
            this.flowActions.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.flowActions.AutoSize = true;
            this.flowActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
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
            this.lblSubtitle.Text = "Futures wallet";
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(120, 16);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Assets";
            this.mainScroll.Controls.Add(this.mainTable);
            this.mainScroll.Dock = DockStyle.Fill;
            this.mainScroll.Location = new System.Drawing.Point(0, 64);
            this.mainScroll.Name = "mainScroll";
            this.mainScroll.Size = new System.Drawing.Size(1208, 656);
            this.mainScroll.TabIndex = 3;
            this.mainTable.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.mainTable.ColumnCount = 2;
            this.mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            this.mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60f));
            this.mainTable.Controls.Add(this.donut, 0, 0);
            this.mainTable.Controls.Add(this.gridBalances, 0, 1);
            this.mainTable.Location = new System.Drawing.Point(16, 0);
            this.mainTable.Name = "mainTable";
            this.mainTable.RowCount = 2;
            this.mainTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 266f));
            this.mainTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 200f));
            this.mainTable.Size = new System.Drawing.Size(1176, 466);
            this.mainTable.TabIndex = 0;
            this.donut.Dock = DockStyle.Fill;
            this.donut.Location = new System.Drawing.Point(8, 8);
            this.donut.Margin = new Padding(8);
            this.donut.Name = "donut";
            this.donut.Size = new System.Drawing.Size(300, 200);
            this.donut.TabIndex = 0;
            this.donut.Title = "Allocation";
            this.mainTable.SetColumnSpan(this.gridBalances, 2);
            this.gridBalances.Dock = DockStyle.Fill;
            this.gridBalances.Location = new System.Drawing.Point(8, 8);
            this.gridBalances.Margin = new Padding(8);
            this.gridBalances.Name = "gridBalances";
            this.gridBalances.Size = new System.Drawing.Size(300, 200);
            this.gridBalances.TabIndex = 0;
            this.gridBalances.Title = "Wallet balances";
            this.Controls.Add(this.mainScroll);
            this.Controls.Add(this.panelHeader);
            this.Name = "AssetsScreen";
            this.Size = new System.Drawing.Size(1208, 720);
            this.panelHeader.ResumeLayout(false);
            this.flowActions.ResumeLayout(false);
            this.mainScroll.ResumeLayout(false);
            this.mainTable.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        private Panel panelHeader;
        private FlowLayoutPanel flowActions;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblTitle;
        private ScrollPanel mainScroll;
        private TableLayoutPanel mainTable;
        private DonutCard donut;
        private DataGridPanel gridBalances;
    }
}
