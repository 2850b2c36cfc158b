/*
 * Shows a referral code derived from the user's profile and sends it to a friend's email address.
 * Initialize resolves the email, profile and log services; LoadAsync and SendAsync both depend on
 * them, so Initialize must run before the screen is shown or the send button is clicked. When the
 * screen is shown, LoadAsync computes the code, puts it in the read-only code field and fills in a
 * default message. SendAsync checks the address, hands it and the current code to the email
 * service, and reports the outcome in the result label and the log.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;
using Theme = BridaVio.Futures.UI.Theme.Theme;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>
    /// Invite a friend by email for referral. Sends via <see cref="IEmailService"/>.
    /// </summary>
    public class InviteFriendScreen : ScreenBase
    {
        public override string Title => "Invite a Friend";

        private IEmailService _email;
        private IUserProfileService _profile;
        private IApplicationLogService _log;
        /// <summary>
        /// Placeholder code shown until LoadAsync replaces it. It matches the output for an empty
        /// or null machine id.
        /// </summary>
        private string _code = "RENLEVEX-0000";

        public InviteFriendScreen()
        {
            InitializeComponent();

            // SendAsync catches send failures itself, so this async handler only has to await it.
            btnSend.Click += async (s, e) => await SendAsync();
            // Copies only when there is text, because Clipboard.SetText rejects an empty string.
            btnCopyMsg.Click += (s, e) => { if (txtMessage.Text.Length > 0) Clipboard.SetText(txtMessage.Text); };
        }

        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            _email = Get<IEmailService>();
            _profile = Get<IUserProfileService>();
            _log = Get<IApplicationLogService>();
        }

        /// <summary>
        /// LoadAsync is started but not awaited, so this returns at once; the code and message
        /// appear when the profile arrives.
        /// </summary>
        public override void OnShown() { LoadAsync(); }

        private async Task LoadAsync()
        {
            var p = await _profile.GetProfileAsync();
            int h = 0;
            // Rolling hash, multiply by 31 and add each char, wrapping on overflow. For "AB":
            // 0*31+65=65, then 65*31+66=2081.
            foreach (var ch in p.MachineId ?? "") { unchecked { h = h * 31 + ch; } }
            // Keeps four zero-padded digits, so 2081 gives "RENLEVEX-2081". Profiles whose email
            // ends in "example.com" also get "-DEMO".
            _code = "RENLEVEX-" + (Math.Abs(h) % 10000).ToString("0000")
                + (p.Email != null && p.Email.EndsWith("example.com") ? "-DEMO" : "");

            txtCode.Text = _code;
            // Fills the message only when the box is empty, so user edits survive the screen being
            // shown again.
            if (txtMessage.Text.Length == 0)
            {
                txtMessage.Text = "I trade BTC futures with BridaVio — disciplined, explainable execution. Get a trial at bridavio.com with my code " + _code + ".";
            }

            // message box themed
            txtMessage.BackColor = Theme.Current.BgRaised;
            txtMessage.ForeColor = Theme.Current.TextPrimary;
            txtMessage.Font = Theme.Fonts.Body;
        }

        private async Task SendAsync()
        {
            var to = txtEmail.Text.Trim();
            // Loose check that needs only five or more characters and an '@'.
            if (to.Length < 5 || !to.Contains("@"))
            {
                lblResult.Text = "Enter a valid email address.";
                lblResult.ForeColor = Theme.Current.Negative;
                return;
            }
            // Disabled while awaiting to block duplicate sends; the finally block re-enables it on
            // success and on failure.
            btnSend.Enabled = false;
            try
            {
                await _email.SendInvitationAsync(to, _code);
                lblResult.Text = "✓ Invitation sent to " + to;
                lblResult.ForeColor = Theme.Current.Positive;
                _log.Emit(LogChannel.Info, "Invitation sent to " + to);
                // Cleared only on success, so a failed address stays in the box for a retry.
                txtEmail.Text = "";
            }
            catch (Exception ex)
            {
                lblResult.Text = "✗ " + ex.Message;
                lblResult.ForeColor = Theme.Current.Negative;
                _log.Emit(LogChannel.Error, "Invitation failed: " + ex.Message);
            }
            finally { btnSend.Enabled = true; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Designer

        private IContainer components;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.FlowLayoutPanel flowActions;
        private System.Windows.Forms.Label lblSubtitle;
        private System.Windows.Forms.Label lblTitle;
        private BridaVio.Futures.UI.Controls.ScrollPanel mainScroll;
        private System.Windows.Forms.TableLayoutPanel mainTable;
        private BridaVio.Futures.UI.Controls.SectionCard cardInvite;
        private System.Windows.Forms.Label lblEmailKey;
        private BridaVio.Futures.UI.Controls.TextField txtEmail;
        private BridaVio.Futures.UI.Controls.ThemedButton btnSend;
        private System.Windows.Forms.Label lblSentHelp;
        private System.Windows.Forms.Label lblCodeKey;
        private BridaVio.Futures.UI.Controls.TextField txtCode;
        private System.Windows.Forms.Label lblMsgKey;
        private System.Windows.Forms.TextBox txtMessage;
        private BridaVio.Futures.UI.Controls.IconButton btnCopyMsg;
        private System.Windows.Forms.Label lblTerms;
        private System.Windows.Forms.Label lblResult;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelHeader = new System.Windows.Forms.Panel();
            this.flowActions = new System.Windows.Forms.FlowLayoutPanel();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblTitle = new System.Windows.Forms.Label();
            this.mainScroll = new BridaVio.Futures.UI.Controls.ScrollPanel();
            this.mainTable = new System.Windows.Forms.TableLayoutPanel();
            this.cardInvite = new BridaVio.Futures.UI.Controls.SectionCard();
            this.lblEmailKey = new System.Windows.Forms.Label();
            this.txtEmail = new BridaVio.Futures.UI.Controls.TextField();
            this.btnSend = new BridaVio.Futures.UI.Controls.ThemedButton();
            this.lblSentHelp = new System.Windows.Forms.Label();
            this.lblCodeKey = new System.Windows.Forms.Label();
            this.txtCode = new BridaVio.Futures.UI.Controls.TextField();
            this.lblMsgKey = new System.Windows.Forms.Label();
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.btnCopyMsg = new BridaVio.Futures.UI.Controls.IconButton();
            this.lblTerms = new System.Windows.Forms.Label();
            this.lblResult = new System.Windows.Forms.Label();
            this.panelHeader.SuspendLayout();
            this.flowActions.SuspendLayout();
            this.mainScroll.SuspendLayout();
            this.mainTable.SuspendLayout();
            this.cardInvite.SuspendLayout();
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
            this.flowActions.Location = new System.Drawing.Point(600, 14);
            this.flowActions.Name = "flowActions";
            this.flowActions.Size = new System.Drawing.Size(584, 32);
            this.flowActions.TabIndex = 2;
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
            this.lblSubtitle.Text = "Share your referral code";
            //
            // lblTitle
            //
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(24, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(120, 16);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Tag = "title";
            this.lblTitle.Text = "Invite a Friend";
            //
            // mainScroll
            //
            this.mainScroll.Controls.Add(this.mainTable);
            this.mainScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainScroll.Location = new System.Drawing.Point(0, 64);
            this.mainScroll.Name = "mainScroll";
            this.mainScroll.Size = new System.Drawing.Size(1208, 656);
            this.mainScroll.TabIndex = 3;
            //
            // mainTable
            //
            this.mainTable.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.mainTable.ColumnCount = 1;
            this.mainTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.mainTable.Controls.Add(this.cardInvite, 0, 0);
            this.mainTable.Location = new System.Drawing.Point(16, 0);
            this.mainTable.Name = "mainTable";
            this.mainTable.RowCount = 1;
            this.mainTable.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 360F));
            this.mainTable.Size = new System.Drawing.Size(1176, 360);
            this.mainTable.TabIndex = 0;
            //
            // cardInvite
            //
            this.cardInvite.Title = "Invite a friend";
            this.cardInvite.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cardInvite.Location = new System.Drawing.Point(8, 8);
            this.cardInvite.Margin = new System.Windows.Forms.Padding(8);
            this.cardInvite.Name = "cardInvite";
            this.cardInvite.Size = new System.Drawing.Size(560, 344);
            this.cardInvite.TabIndex = 0;
            //
            // lblEmailKey
            //
            this.lblEmailKey.AutoSize = true;
            this.lblEmailKey.Location = new System.Drawing.Point(16, 46);
            this.lblEmailKey.Name = "lblEmailKey";
            this.lblEmailKey.Size = new System.Drawing.Size(120, 16);
            this.lblEmailKey.TabIndex = 0;
            this.lblEmailKey.Tag = "secondary";
            this.lblEmailKey.Text = "Friend's email";
            this.cardInvite.Controls.Add(this.lblEmailKey);
            //
            // txtEmail
            //
            this.txtEmail.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtEmail.Location = new System.Drawing.Point(16, 66);
            this.txtEmail.Name = "txtEmail";
            this.txtEmail.Placeholder = "friend@example.com";
            this.txtEmail.Size = new System.Drawing.Size(380, 30);
            this.txtEmail.TabIndex = 0;
            this.cardInvite.Controls.Add(this.txtEmail);
            //
            // btnSend
            //
            this.btnSend.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSend.Location = new System.Drawing.Point(404, 65);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(136, 32);
            this.btnSend.TabIndex = 0;
            this.btnSend.Text = "Send invitation";
            this.btnSend.Variant = BridaVio.Futures.UI.Controls.ButtonVariant.Primary;
            this.cardInvite.Controls.Add(this.btnSend);
            //
            // lblSentHelp
            //
            this.lblSentHelp.AutoSize = true;
            this.lblSentHelp.Location = new System.Drawing.Point(16, 100);
            this.lblSentHelp.Name = "lblSentHelp";
            this.lblSentHelp.Size = new System.Drawing.Size(500, 16);
            this.lblSentHelp.TabIndex = 0;
            this.lblSentHelp.Tag = "caption";
            this.lblSentHelp.Text = "Sent from your configured email, with your referral code included.";
            this.cardInvite.Controls.Add(this.lblSentHelp);
            //
            // lblCodeKey
            //
            this.lblCodeKey.AutoSize = true;
            this.lblCodeKey.Location = new System.Drawing.Point(16, 126);
            this.lblCodeKey.Name = "lblCodeKey";
            this.lblCodeKey.Size = new System.Drawing.Size(120, 16);
            this.lblCodeKey.TabIndex = 0;
            this.lblCodeKey.Tag = "secondary";
            this.lblCodeKey.Text = "Your referral code";
            this.cardInvite.Controls.Add(this.lblCodeKey);
            //
            // txtCode
            //
            this.txtCode.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCode.CopyButton = true;
            this.txtCode.Location = new System.Drawing.Point(16, 146);
            this.txtCode.Mono = true;
            this.txtCode.Name = "txtCode";
            this.txtCode.ReadOnly = true;
            this.txtCode.Size = new System.Drawing.Size(524, 30);
            this.txtCode.TabIndex = 0;
            this.cardInvite.Controls.Add(this.txtCode);
            //
            // lblMsgKey
            //
            this.lblMsgKey.AutoSize = true;
            this.lblMsgKey.Location = new System.Drawing.Point(16, 190);
            this.lblMsgKey.Name = "lblMsgKey";
            this.lblMsgKey.Size = new System.Drawing.Size(120, 16);
            this.lblMsgKey.TabIndex = 0;
            this.lblMsgKey.Tag = "secondary";
            this.lblMsgKey.Text = "Message";
            this.cardInvite.Controls.Add(this.lblMsgKey);
            //
            // txtMessage
            //
            this.txtMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMessage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtMessage.Location = new System.Drawing.Point(16, 210);
            this.txtMessage.Multiline = true;
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.Size = new System.Drawing.Size(484, 70);
            this.txtMessage.TabIndex = 0;
            this.cardInvite.Controls.Add(this.txtMessage);
            //
            // btnCopyMsg
            //
            this.btnCopyMsg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCopyMsg.Glyph = "\uE8C8";
            this.btnCopyMsg.Location = new System.Drawing.Point(512, 214);
            this.btnCopyMsg.Name = "btnCopyMsg";
            this.btnCopyMsg.Size = new System.Drawing.Size(24, 24);
            this.btnCopyMsg.TabIndex = 0;
            this.cardInvite.Controls.Add(this.btnCopyMsg);
            //
            // lblTerms
            //
            this.lblTerms.AutoSize = true;
            this.lblTerms.Location = new System.Drawing.Point(16, 296);
            this.lblTerms.Name = "lblTerms";
            this.lblTerms.Size = new System.Drawing.Size(400, 16);
            this.lblTerms.TabIndex = 0;
            this.lblTerms.Tag = "caption";
            this.lblTerms.Text = "Referral rewards per the terms at bridavio.com.";
            this.cardInvite.Controls.Add(this.lblTerms);
            //
            // lblResult
            //
            this.lblResult.AutoSize = true;
            this.lblResult.Location = new System.Drawing.Point(16, 316);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(500, 16);
            this.lblResult.TabIndex = 0;
            this.lblResult.Tag = "semibold";
            this.lblResult.Text = "";
            this.cardInvite.Controls.Add(this.lblResult);
            //
            // InviteFriendScreen
            //
            this.Controls.Add(this.mainScroll);
            this.Controls.Add(this.panelHeader);
            this.Name = "InviteFriendScreen";
            this.Size = new System.Drawing.Size(1208, 720);
            this.panelHeader.ResumeLayout(false);
            this.flowActions.ResumeLayout(false);
            this.mainScroll.ResumeLayout(false);
            this.mainTable.ResumeLayout(false);
            this.cardInvite.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
