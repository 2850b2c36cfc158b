namespace BridaVio.Futures.App.Screens
{
    partial class ManualTradeScreen
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.FlowLayoutPanel flowActions;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblTitle;
        private BridaVio.Futures.UI.Controls.ScrollPanel mainScroll;
        private System.Windows.Forms.TableLayoutPanel mainTable;
        private BridaVio.Futures.UI.Controls.InlineNotice notice;
        private BridaVio.Futures.UI.Controls.SectionCard cardOrder;
        private BridaVio.Futures.UI.Controls.SectionCard cardPreview;
        private System.Windows.Forms.Label lblSymbol;
        private BridaVio.Futures.UI.Controls.TextField txtSymbol;
        private System.Windows.Forms.Label lblDirection;
        private BridaVio.Futures.UI.Controls.SegmentedControl segDirection;
        private System.Windows.Forms.Label lblType;
        private BridaVio.Futures.UI.Controls.SegmentedControl segType;
        private System.Windows.Forms.Label lblQty;
        private System.Windows.Forms.Label lblQtyHelp;
        private BridaVio.Futures.UI.Controls.DecimalField numQty;
        private System.Windows.Forms.Label lblLimit;
        private BridaVio.Futures.UI.Controls.DecimalField numLimit;
        private System.Windows.Forms.Label lblLeverage;
        private System.Windows.Forms.Label lblLeverageValue;
        private BridaVio.Futures.UI.Controls.ThemedButton btnChangeLeverage;
        private System.Windows.Forms.Label lblTpSl;
        private BridaVio.Futures.UI.Controls.ToggleSwitch tglTpSl;
        private System.Windows.Forms.Label lblTp;
        private BridaVio.Futures.UI.Controls.DecimalField numTp;
        private System.Windows.Forms.Label lblSl;
        private BridaVio.Futures.UI.Controls.DecimalField numSl;
        private System.Windows.Forms.Label lblAvailable;
        private System.Windows.Forms.Label lblError;
        private BridaVio.Futures.UI.Controls.ThemedButton btnSubmit;
        private System.Windows.Forms.Label pvSymbolKey;
        private System.Windows.Forms.Label pvSymbol;
        private System.Windows.Forms.Label pvDirKey;
        private System.Windows.Forms.Label pvDir;
        private System.Windows.Forms.Label pvTypeKey;
        private System.Windows.Forms.Label pvType;
        private System.Windows.Forms.Label pvQtyKey;
        private System.Windows.Forms.Label pvQty;
        private System.Windows.Forms.Label pvNotionalKey;
        private System.Windows.Forms.Label pvNotional;
        private System.Windows.Forms.Label pvMarginKey;
        private System.Windows.Forms.Label pvMargin;
        private System.Windows.Forms.Label pvLevKey;
        private System.Windows.Forms.Label pvLev;
        private System.Windows.Forms.Label pvLiqKey;
        private System.Windows.Forms.Label pvLiq;
        private System.Windows.Forms.Label pvTpKey;
        private System.Windows.Forms.Label pvTp;
        private System.Windows.Forms.Label pvMaxKey;
        private System.Windows.Forms.Label pvMax;
        private System.Windows.Forms.Label pvNote;
        private System.Windows.Forms.Label pvResult;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.flowActions = new System.Windows.Forms.FlowLayoutPanel();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.mainScroll = new BridaVio.Futures.UI.Controls.ScrollPanel();
            this.mainTable = new System.Windows.Forms.TableLayoutPanel();
            this.notice = new BridaVio.Futures.UI.Controls.InlineNotice();
            this.cardOrder = new BridaVio.Futures.UI.Controls.SectionCard();
            this.cardPreview = new BridaVio.Futures.UI.Controls.SectionCard();
            this.lblSymbol = new System.Windows.Forms.Label();
            this.txtSymbol = new BridaVio.Futures.UI.Controls.TextField();
            this.lblDirection = new System.Windows.Forms.Label();
            this.segDirection = new BridaVio.Futures.UI.Controls.SegmentedControl();
            this.lblType = new System.Windows.Forms.Label();
            this.segType = new BridaVio.Futures.UI.Controls.SegmentedControl();
            this.lblQty = new System.Windows.Forms.Label();
            this.lblQtyHelp = new System.Windows.Forms.Label();
            this.numQty = new BridaVio.Futures.UI.Controls.DecimalField();
            this.lblLimit = new System.Windows.Forms.Label();
            this.numLimit = new BridaVio.Futures.UI.Controls.DecimalField();
            this.lblLeverage = new System.Windows.Forms.Label();
            this.lblLeverageValue = new System.Windows.Forms.Label();
            this.btnChangeLeverage = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.lblTpSl = new System.Windows.Forms.Label();
            this.tglTpSl = new BridaVio.Futures.UI.Controls.ToggleSwitch();
            this.lblTp = new System.Windows.Forms.Label();
            this.numTp = new BridaVio.Futures.UI.Controls.DecimalField();
            this.lblSl = new System.Windows.Forms.Label();
            this.numSl = new BridaVio.Futures.UI.Controls.DecimalField();
            this.lblAvailable = new System.Windows.Forms.Label();
            this.lblError = new System.Windows.Forms.Label();
            this.btnSubmit = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.pvSymbolKey = new System.Windows.Forms.Label();
            this.pvSymbol = new System.Windows.Forms.Label();
            this.pvDirKey = new System.Windows.Forms.Label();
            this.pvDir = new System.Windows.Forms.Label();
            this.pvTypeKey = new System.Windows.Forms.Label();
            this.pvType = new System.Windows.Forms.Label();
            this.pvQtyKey = new System.Windows.Forms.Label();
            this.pvQty = new System.Windows.Forms.Label();
            this.pvNotionalKey = new System.Windows.Forms.Label();
            this.pvNotional = new System.Windows.Forms.Label();
            this.pvMarginKey = new System.Windows.Forms.Label();
            this.pvMargin = new System.Windows.Forms.Label();
            this.pvLevKey = new System.Windows.Forms.Label();
            this.pvLev = new System.Windows.Forms.Label();
            this.pvLiqKey = new System.Windows.Forms.Label();
            this.pvLiq = new System.Windows.Forms.Label();
            this.pvTpKey = new System.Windows.Forms.Label();
            this.pvTp = new System.Windows.Forms.Label();
            this.pvMaxKey = new System.Windows.Forms.Label();
            this.pvMax = new System.Windows.Forms.Label();
            this.pvNote = new System.Windows.Forms.Label();
            this.pvResult = new System.Windows.Forms.Label();
            this.panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            this.mainScroll.SuspendLayout();
            this.mainTable.SuspendLayout();
            this.cardOrder.SuspendLayout();
            this.cardPreview.SuspendLayout();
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
            this.panelHeader.TabIndex = 0;
            this.panelHeader.Height = 64;
            this.panelHeader.Width = 1208;
            // 
            // flowActions
            // 
            this.flowActions.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.flowActions.AutoSize = true;
            this.flowActions.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowActions.Name = "flowActions";
            this.flowActions.TabIndex = 2;
            this.flowActions.WrapContents = false;
            this.flowActions.Location = new System.Drawing.Point(600, 14);
            this.flowActions.Size = new System.Drawing.Size(584, 32);
            // 
            // lblSubtitle
            // 
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Tag = "caption";
            this.lblSubtitle.TabIndex = 0;
            this.lblSubtitle.Text = "BTCUSDT - one-off order outside the strategy";
            this.lblSubtitle.Location = new System.Drawing.Point(24, 42);
            this.lblSubtitle.Size = new System.Drawing.Size(400, 16);
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Tag = "title";
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Manual Trade";
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Size = new System.Drawing.Size(120, 16);
            // 
            // mainScroll
            // 
            this.mainScroll.Controls.Add(this.mainTable);
            this.mainScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainScroll.Name = "mainScroll";
            this.mainScroll.TabIndex = 3;
            this.mainScroll.Location = new System.Drawing.Point(0, 64);
            this.mainScroll.Size = new System.Drawing.Size(1208, 656);
            // 
            // mainTable
            // 
            this.mainTable.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.mainTable.ColumnCount = 2;
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.mainTable.Controls.Add(this.notice, 0, 0);
            this.mainTable.Controls.Add(this.cardOrder, 0, 1);
            this.mainTable.Controls.Add(this.cardPreview, 1, 1);
            this.mainTable.Name = "mainTable";
            this.mainTable.RowCount = 2;
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48F));
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 520F));
            this.mainTable.TabIndex = 0;
            this.mainTable.Location = new System.Drawing.Point(16, 0);
            this.mainTable.Size = new System.Drawing.Size(1176, 568);
            // 
            // notice
            // 
            this.mainTable.SetColumnSpan(this.notice, 2);
            this.notice.Dock = System.Windows.Forms.DockStyle.Fill;
            this.notice.Margin = new System.Windows.Forms.Padding(8, 8, 8, 8);
            this.notice.Name = "notice";
            this.notice.Text = "Manual orders bypass the strategy gate and ML checks.";
            this.notice.TabIndex = 0;
            this.notice.Location = new System.Drawing.Point(8, 8);
            this.notice.Size = new System.Drawing.Size(1160, 32);
            // 
            // cardOrder
            // 
            this.cardOrder.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardOrder.Name = "cardOrder";
            this.cardOrder.Padding = new System.Windows.Forms.Padding(16, 44, 16, 16);
            this.cardOrder.TabIndex = 0;
            this.cardOrder.Title = "Order";
            this.cardOrder.Margin = new System.Windows.Forms.Padding(8, 8, 8, 8);
            this.cardOrder.Location = new System.Drawing.Point(8, 8);
            this.cardOrder.Size = new System.Drawing.Size(560, 504);
            // 
            // cardPreview
            // 
            this.cardPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardPreview.Name = "cardPreview";
            this.cardPreview.Padding = new System.Windows.Forms.Padding(16, 44, 16, 16);
            this.cardPreview.TabIndex = 0;
            this.cardPreview.Title = "Order preview";
            this.cardPreview.Margin = new System.Windows.Forms.Padding(8, 8, 8, 8);
            this.cardPreview.Location = new System.Drawing.Point(8, 8);
            this.cardPreview.Size = new System.Drawing.Size(560, 504);
            // 
            // lblSymbol
            // 
            this.lblSymbol.AutoSize = true;
            this.lblSymbol.Name = "lblSymbol";
            this.lblSymbol.Tag = "secondary";
            this.lblSymbol.TabIndex = 0;
            this.lblSymbol.Text = "Symbol";
            this.lblSymbol.Location = new System.Drawing.Point(16, 50);
            this.lblSymbol.Size = new System.Drawing.Size(120, 16);
            this.cardOrder.Controls.Add(this.lblSymbol);
            this.cardOrder.Controls.Add(this.txtSymbol);
            // 
            // txtSymbol
            // 
            this.txtSymbol.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.txtSymbol.Name = "txtSymbol";
            this.txtSymbol.Mono = true;
            this.txtSymbol.TabIndex = 0;
            this.txtSymbol.Text = "BTCUSDT";
            this.txtSymbol.Location = new System.Drawing.Point(380, 44);
            this.txtSymbol.Size = new System.Drawing.Size(160, 30);
            // 
            // lblDirection
            // 
            this.lblDirection.AutoSize = true;
            this.lblDirection.Name = "lblDirection";
            this.lblDirection.Tag = "secondary";
            this.lblDirection.TabIndex = 0;
            this.lblDirection.Text = "Direction";
            this.lblDirection.Location = new System.Drawing.Point(16, 96);
            this.lblDirection.Size = new System.Drawing.Size(120, 16);
            this.cardOrder.Controls.Add(this.lblDirection);
            this.cardOrder.Controls.Add(this.segDirection);
            // 
            // segDirection
            // 
            this.segDirection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.segDirection.DirectionColors = true;
            this.segDirection.Items = "LONG|SHORT";
            this.segDirection.Name = "segDirection";
            this.segDirection.TabIndex = 0;
            this.segDirection.Location = new System.Drawing.Point(400, 92);
            this.segDirection.Size = new System.Drawing.Size(140, 26);
            // 
            // lblType
            // 
            this.lblType.AutoSize = true;
            this.lblType.Name = "lblType";
            this.lblType.Tag = "secondary";
            this.lblType.TabIndex = 0;
            this.lblType.Text = "Order type";
            this.lblType.Location = new System.Drawing.Point(16, 138);
            this.lblType.Size = new System.Drawing.Size(120, 16);
            this.cardOrder.Controls.Add(this.lblType);
            this.cardOrder.Controls.Add(this.segType);
            // 
            // segType
            // 
            this.segType.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.segType.Items = "Market|Limit";
            this.segType.Name = "segType";
            this.segType.TabIndex = 0;
            this.segType.Location = new System.Drawing.Point(400, 134);
            this.segType.Size = new System.Drawing.Size(140, 26);
            // 
            // lblQty
            // 
            this.lblQty.AutoSize = true;
            this.lblQty.Name = "lblQty";
            this.lblQty.Tag = "secondary";
            this.lblQty.TabIndex = 0;
            this.lblQty.Text = "Quantity (BTC)";
            this.lblQty.Location = new System.Drawing.Point(16, 180);
            this.lblQty.Size = new System.Drawing.Size(120, 16);
            this.cardOrder.Controls.Add(this.lblQty);
            // 
            // lblQtyHelp
            // 
            this.lblQtyHelp.AutoSize = true;
            this.lblQtyHelp.Name = "lblQtyHelp";
            this.lblQtyHelp.Tag = "caption";
            this.lblQtyHelp.TabIndex = 0;
            this.lblQtyHelp.Text = "= 2,174.85 USDT notional - margin required 36.25";
            this.lblQtyHelp.Location = new System.Drawing.Point(16, 198);
            this.lblQtyHelp.Size = new System.Drawing.Size(320, 16);
            this.cardOrder.Controls.Add(this.lblQtyHelp);
            this.cardOrder.Controls.Add(this.numQty);
            // 
            // numQty
            // 
            this.numQty.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.numQty.Name = "numQty";
            this.numQty.Decimals = 3;
            this.numQty.TabIndex = 0;
            this.numQty.Location = new System.Drawing.Point(420, 176);
            this.numQty.Size = new System.Drawing.Size(120, 30);
            // 
            // lblLimit
            // 
            this.lblLimit.AutoSize = true;
            this.lblLimit.Name = "lblLimit";
            this.lblLimit.Tag = "secondary";
            this.lblLimit.TabIndex = 0;
            this.lblLimit.Text = "Limit price";
            this.lblLimit.Location = new System.Drawing.Point(16, 226);
            this.lblLimit.Size = new System.Drawing.Size(120, 16);
            this.cardOrder.Controls.Add(this.lblLimit);
            this.cardOrder.Controls.Add(this.numLimit);
            // 
            // numLimit
            // 
            this.numLimit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.numLimit.Name = "numLimit";
            this.numLimit.Decimals = 2;
            this.numLimit.Suffix = "USDT";
            this.numLimit.TabIndex = 0;
            this.numLimit.Location = new System.Drawing.Point(400, 222);
            this.numLimit.Size = new System.Drawing.Size(140, 30);
            this.numLimit.Visible = false;
            // 
            // lblLeverage
            // 
            this.lblLeverage.AutoSize = true;
            this.lblLeverage.Name = "lblLeverage";
            this.lblLeverage.Tag = "secondary";
            this.lblLeverage.TabIndex = 0;
            this.lblLeverage.Text = "Leverage";
            this.lblLeverage.Location = new System.Drawing.Point(16, 268);
            this.lblLeverage.Size = new System.Drawing.Size(120, 16);
            this.cardOrder.Controls.Add(this.lblLeverage);
            // 
            // lblLeverageValue
            // 
            this.lblLeverageValue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblLeverageValue.Name = "lblLeverageValue";
            this.lblLeverageValue.Tag = "semibold";
            this.lblLeverageValue.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblLeverageValue.TabIndex = 0;
            this.lblLeverageValue.Text = "60x - set in Futures Control";
            this.lblLeverageValue.Location = new System.Drawing.Point(300, 268);
            this.lblLeverageValue.Size = new System.Drawing.Size(170, 16);
            this.cardOrder.Controls.Add(this.lblLeverageValue);
            // 
            // btnChangeLeverage
            // 
            this.btnChangeLeverage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnChangeLeverage.Name = "btnChangeLeverage";
            this.btnChangeLeverage.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Secondary;
            this.btnChangeLeverage.TabIndex = 0;
            this.btnChangeLeverage.Text = "Change";
            this.btnChangeLeverage.Location = new System.Drawing.Point(476, 262);
            this.btnChangeLeverage.Size = new System.Drawing.Size(64, 32);
            this.cardOrder.Controls.Add(this.btnChangeLeverage);
            // 
            // lblTpSl
            // 
            this.lblTpSl.AutoSize = true;
            this.lblTpSl.Name = "lblTpSl";
            this.lblTpSl.Tag = "secondary";
            this.lblTpSl.TabIndex = 0;
            this.lblTpSl.Text = "Attach TP/SL";
            this.lblTpSl.Location = new System.Drawing.Point(16, 310);
            this.lblTpSl.Size = new System.Drawing.Size(120, 16);
            this.cardOrder.Controls.Add(this.lblTpSl);
            this.cardOrder.Controls.Add(this.tglTpSl);
            // 
            // tglTpSl
            // 
            this.tglTpSl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.tglTpSl.Name = "tglTpSl";
            this.tglTpSl.TabIndex = 0;
            this.tglTpSl.Location = new System.Drawing.Point(496, 306);
            this.tglTpSl.Size = new System.Drawing.Size(44, 24);
            // 
            // lblTp
            // 
            this.lblTp.AutoSize = true;
            this.lblTp.Name = "lblTp";
            this.lblTp.Tag = "secondary";
            this.lblTp.TabIndex = 0;
            this.lblTp.Text = "Take profit";
            this.lblTp.Location = new System.Drawing.Point(16, 352);
            this.lblTp.Size = new System.Drawing.Size(120, 16);
            this.cardOrder.Controls.Add(this.lblTp);
            this.cardOrder.Controls.Add(this.numTp);
            // 
            // numTp
            // 
            this.numTp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.numTp.Name = "numTp";
            this.numTp.Decimals = 2;
            this.numTp.Suffix = "USDT";
            this.numTp.TabIndex = 0;
            this.numTp.Location = new System.Drawing.Point(400, 348);
            this.numTp.Size = new System.Drawing.Size(140, 30);
            this.numTp.Visible = false;
            // 
            // lblSl
            // 
            this.lblSl.AutoSize = true;
            this.lblSl.Name = "lblSl";
            this.lblSl.Tag = "secondary";
            this.lblSl.TabIndex = 0;
            this.lblSl.Text = "Stop loss";
            this.lblSl.Location = new System.Drawing.Point(16, 394);
            this.lblSl.Size = new System.Drawing.Size(120, 16);
            this.cardOrder.Controls.Add(this.lblSl);
            this.cardOrder.Controls.Add(this.numSl);
            // 
            // numSl
            // 
            this.numSl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.numSl.Name = "numSl";
            this.numSl.Decimals = 2;
            this.numSl.Suffix = "USDT";
            this.numSl.TabIndex = 0;
            this.numSl.Location = new System.Drawing.Point(400, 390);
            this.numSl.Size = new System.Drawing.Size(140, 30);
            this.numSl.Visible = false;
            // 
            // lblAvailable
            // 
            this.lblAvailable.AutoSize = true;
            this.lblAvailable.Name = "lblAvailable";
            this.lblAvailable.Tag = "secondary";
            this.lblAvailable.TabIndex = 0;
            this.lblAvailable.Text = "Available 600.60 USDT";
            this.lblAvailable.Location = new System.Drawing.Point(16, 432);
            this.lblAvailable.Size = new System.Drawing.Size(120, 16);
            this.cardOrder.Controls.Add(this.lblAvailable);
            // 
            // lblError
            // 
            this.lblError.AutoSize = true;
            this.lblError.Name = "lblError";
            this.lblError.Tag = "negative";
            this.lblError.TabIndex = 0;
            this.lblError.Text = "";
            this.lblError.Location = new System.Drawing.Point(16, 450);
            this.lblError.Size = new System.Drawing.Size(520, 16);
            this.cardOrder.Controls.Add(this.lblError);
            this.cardOrder.Controls.Add(this.btnSubmit);
            // 
            // btnSubmit
            // 
            this.btnSubmit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSubmit.Name = "btnSubmit";
            this.btnSubmit.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Primary;
            this.btnSubmit.TabIndex = 0;
            this.btnSubmit.Text = "Open LONG - 0.020 BTC";
            this.btnSubmit.Location = new System.Drawing.Point(16, 466);
            this.btnSubmit.Size = new System.Drawing.Size(524, 36);
            // 
            // pvSymbolKey
            // 
            this.pvSymbolKey.AutoSize = true;
            this.pvSymbolKey.Name = "pvSymbolKey";
            this.pvSymbolKey.Tag = "secondary";
            this.pvSymbolKey.TabIndex = 0;
            this.pvSymbolKey.Text = "Symbol";
            this.pvSymbolKey.Location = new System.Drawing.Point(16, 48);
            this.pvSymbolKey.Size = new System.Drawing.Size(120, 16);
            this.cardPreview.Controls.Add(this.pvSymbolKey);
            // 
            // pvSymbol
            // 
            this.pvSymbol.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pvSymbol.Name = "pvSymbol";
            this.pvSymbol.Tag = "semibold";
            this.pvSymbol.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.pvSymbol.TabIndex = 0;
            this.pvSymbol.Text = "-";
            this.pvSymbol.Location = new System.Drawing.Point(200, 48);
            this.pvSymbol.Size = new System.Drawing.Size(340, 16);
            this.cardPreview.Controls.Add(this.pvSymbol);
            // 
            // pvDirKey
            // 
            this.pvDirKey.AutoSize = true;
            this.pvDirKey.Name = "pvDirKey";
            this.pvDirKey.Tag = "secondary";
            this.pvDirKey.TabIndex = 0;
            this.pvDirKey.Text = "Direction";
            this.pvDirKey.Location = new System.Drawing.Point(16, 72);
            this.pvDirKey.Size = new System.Drawing.Size(120, 16);
            this.cardPreview.Controls.Add(this.pvDirKey);
            // 
            // pvDir
            // 
            this.pvDir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pvDir.Name = "pvDir";
            this.pvDir.Tag = "semibold";
            this.pvDir.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.pvDir.TabIndex = 0;
            this.pvDir.Text = "-";
            this.pvDir.Location = new System.Drawing.Point(200, 72);
            this.pvDir.Size = new System.Drawing.Size(340, 16);
            this.cardPreview.Controls.Add(this.pvDir);
            // 
            // pvTypeKey
            // 
            this.pvTypeKey.AutoSize = true;
            this.pvTypeKey.Name = "pvTypeKey";
            this.pvTypeKey.Tag = "secondary";
            this.pvTypeKey.TabIndex = 0;
            this.pvTypeKey.Text = "Type";
            this.pvTypeKey.Location = new System.Drawing.Point(16, 96);
            this.pvTypeKey.Size = new System.Drawing.Size(120, 16);
            this.cardPreview.Controls.Add(this.pvTypeKey);
            // 
            // pvType
            // 
            this.pvType.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pvType.Name = "pvType";
            this.pvType.Tag = "semibold";
            this.pvType.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.pvType.TabIndex = 0;
            this.pvType.Text = "-";
            this.pvType.Location = new System.Drawing.Point(200, 96);
            this.pvType.Size = new System.Drawing.Size(340, 16);
            this.cardPreview.Controls.Add(this.pvType);
            // 
            // pvQtyKey
            // 
            this.pvQtyKey.AutoSize = true;
            this.pvQtyKey.Name = "pvQtyKey";
            this.pvQtyKey.Tag = "secondary";
            this.pvQtyKey.TabIndex = 0;
            this.pvQtyKey.Text = "Quantity";
            this.pvQtyKey.Location = new System.Drawing.Point(16, 120);
            this.pvQtyKey.Size = new System.Drawing.Size(120, 16);
            this.cardPreview.Controls.Add(this.pvQtyKey);
            // 
            // pvQty
            // 
            this.pvQty.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pvQty.Name = "pvQty";
            this.pvQty.Tag = "semibold";
            this.pvQty.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.pvQty.TabIndex = 0;
            this.pvQty.Text = "-";
            this.pvQty.Location = new System.Drawing.Point(200, 120);
            this.pvQty.Size = new System.Drawing.Size(340, 16);
            this.cardPreview.Controls.Add(this.pvQty);
            // 
            // pvNotionalKey
            // 
            this.pvNotionalKey.AutoSize = true;
            this.pvNotionalKey.Name = "pvNotionalKey";
            this.pvNotionalKey.Tag = "secondary";
            this.pvNotionalKey.TabIndex = 0;
            this.pvNotionalKey.Text = "Notional";
            this.pvNotionalKey.Location = new System.Drawing.Point(16, 144);
            this.pvNotionalKey.Size = new System.Drawing.Size(120, 16);
            this.cardPreview.Controls.Add(this.pvNotionalKey);
            // 
            // pvNotional
            // 
            this.pvNotional.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pvNotional.Name = "pvNotional";
            this.pvNotional.Tag = "semibold";
            this.pvNotional.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.pvNotional.TabIndex = 0;
            this.pvNotional.Text = "-";
            this.pvNotional.Location = new System.Drawing.Point(200, 144);
            this.pvNotional.Size = new System.Drawing.Size(340, 16);
            this.cardPreview.Controls.Add(this.pvNotional);
            // 
            // pvMarginKey
            // 
            this.pvMarginKey.AutoSize = true;
            this.pvMarginKey.Name = "pvMarginKey";
            this.pvMarginKey.Tag = "secondary";
            this.pvMarginKey.TabIndex = 0;
            this.pvMarginKey.Text = "Margin required";
            this.pvMarginKey.Location = new System.Drawing.Point(16, 168);
            this.pvMarginKey.Size = new System.Drawing.Size(120, 16);
            this.cardPreview.Controls.Add(this.pvMarginKey);
            // 
            // pvMargin
            // 
            this.pvMargin.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pvMargin.Name = "pvMargin";
            this.pvMargin.Tag = "semibold";
            this.pvMargin.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.pvMargin.TabIndex = 0;
            this.pvMargin.Text = "-";
            this.pvMargin.Location = new System.Drawing.Point(200, 168);
            this.pvMargin.Size = new System.Drawing.Size(340, 16);
            this.cardPreview.Controls.Add(this.pvMargin);
            // 
            // pvLevKey
            // 
            this.pvLevKey.AutoSize = true;
            this.pvLevKey.Name = "pvLevKey";
            this.pvLevKey.Tag = "secondary";
            this.pvLevKey.TabIndex = 0;
            this.pvLevKey.Text = "Leverage";
            this.pvLevKey.Location = new System.Drawing.Point(16, 192);
            this.pvLevKey.Size = new System.Drawing.Size(120, 16);
            this.cardPreview.Controls.Add(this.pvLevKey);
            // 
            // pvLev
            // 
            this.pvLev.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pvLev.Name = "pvLev";
            this.pvLev.Tag = "semibold";
            this.pvLev.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.pvLev.TabIndex = 0;
            this.pvLev.Text = "-";
            this.pvLev.Location = new System.Drawing.Point(200, 192);
            this.pvLev.Size = new System.Drawing.Size(340, 16);
            this.cardPreview.Controls.Add(this.pvLev);
            // 
            // pvLiqKey
            // 
            this.pvLiqKey.AutoSize = true;
            this.pvLiqKey.Name = "pvLiqKey";
            this.pvLiqKey.Tag = "secondary";
            this.pvLiqKey.TabIndex = 0;
            this.pvLiqKey.Text = "Estimated liquidation";
            this.pvLiqKey.Location = new System.Drawing.Point(16, 216);
            this.pvLiqKey.Size = new System.Drawing.Size(120, 16);
            this.cardPreview.Controls.Add(this.pvLiqKey);
            // 
            // pvLiq
            // 
            this.pvLiq.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pvLiq.Name = "pvLiq";
            this.pvLiq.Tag = "semibold";
            this.pvLiq.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.pvLiq.TabIndex = 0;
            this.pvLiq.Text = "-";
            this.pvLiq.Location = new System.Drawing.Point(200, 216);
            this.pvLiq.Size = new System.Drawing.Size(340, 16);
            this.cardPreview.Controls.Add(this.pvLiq);
            // 
            // pvTpKey
            // 
            this.pvTpKey.AutoSize = true;
            this.pvTpKey.Name = "pvTpKey";
            this.pvTpKey.Tag = "secondary";
            this.pvTpKey.TabIndex = 0;
            this.pvTpKey.Text = "Take profit gain";
            this.pvTpKey.Location = new System.Drawing.Point(16, 240);
            this.pvTpKey.Size = new System.Drawing.Size(120, 16);
            this.cardPreview.Controls.Add(this.pvTpKey);
            // 
            // pvTp
            // 
            this.pvTp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pvTp.Name = "pvTp";
            this.pvTp.Tag = "semibold";
            this.pvTp.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.pvTp.TabIndex = 0;
            this.pvTp.Text = "-";
            this.pvTp.Location = new System.Drawing.Point(200, 240);
            this.pvTp.Size = new System.Drawing.Size(340, 16);
            this.cardPreview.Controls.Add(this.pvTp);
            // 
            // pvMaxKey
            // 
            this.pvMaxKey.AutoSize = true;
            this.pvMaxKey.Name = "pvMaxKey";
            this.pvMaxKey.Tag = "secondary";
            this.pvMaxKey.TabIndex = 0;
            this.pvMaxKey.Text = "Max loss";
            this.pvMaxKey.Location = new System.Drawing.Point(16, 264);
            this.pvMaxKey.Size = new System.Drawing.Size(120, 16);
            this.cardPreview.Controls.Add(this.pvMaxKey);
            // 
            // pvMax
            // 
            this.pvMax.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pvMax.Name = "pvMax";
            this.pvMax.Tag = "semibold";
            this.pvMax.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.pvMax.TabIndex = 0;
            this.pvMax.Text = "-";
            this.pvMax.Location = new System.Drawing.Point(200, 264);
            this.pvMax.Size = new System.Drawing.Size(340, 16);
            this.cardPreview.Controls.Add(this.pvMax);
            // 
            // pvNote
            // 
            this.pvNote.AutoSize = true;
            this.pvNote.Name = "pvNote";
            this.pvNote.Tag = "caption";
            this.pvNote.TabIndex = 0;
            this.pvNote.Text = "Estimates only. Binance fills at market conditions.";
            this.pvNote.Location = new System.Drawing.Point(16, 300);
            this.pvNote.Size = new System.Drawing.Size(400, 16);
            this.cardPreview.Controls.Add(this.pvNote);
            // 
            // pvResult
            // 
            this.pvResult.AutoSize = true;
            this.pvResult.Name = "pvResult";
            this.pvResult.Tag = "semibold";
            this.pvResult.TabIndex = 0;
            this.pvResult.Text = "";
            this.pvResult.Location = new System.Drawing.Point(16, 328);
            this.pvResult.Size = new System.Drawing.Size(500, 16);
            this.cardPreview.Controls.Add(this.pvResult);
            // 
            // ManualTradeScreen
            // 
            this.Controls.Add(this.mainScroll);
            this.Controls.Add(this.panelHeader);
            this.Name = "ManualTradeScreen";
            this.Size = new System.Drawing.Size(1208, 720);
            this.panelHeader.ResumeLayout(false);
            this.flowActions.ResumeLayout(false);
            this.mainScroll.ResumeLayout(false);
            this.mainTable.ResumeLayout(false);
            this.cardOrder.ResumeLayout(false);
            this.cardPreview.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
