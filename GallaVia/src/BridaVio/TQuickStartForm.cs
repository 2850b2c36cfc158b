/*
 * Builds a maximized modal first-run guide entirely in code: a header, a scrollable list of
 * numbered steps followed by a compliance notice card, a row of action buttons, and a notice the
 * user must accept before the window can be closed. Acceptance and the show-on-startup choice live
 * in the application's persisted settings. The acceptance checkbox writes its state at once, while
 * the startup choice is saved when the form closes. Closing is gated in three places that must
 * stay in step: the Close button's Enabled state, the window's ControlBox, and a FormClosing check
 * on one shared flag. ShowOnFirstLaunch is the entry point that uses those settings to decide
 * whether to show the form at all.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BridaVio
{
	public class TQuickStartForm : Form
	{
		/// <summary>
		/// Shared by the action button and the link inside the notice card, so both open the same
		/// page.
		/// </summary>
		private const string ComplianceUrl = "https://vendor.example/customer-compliance/";

		TableLayoutPanel _stepsPanel;
		Button _btnDownload;
		Button _btnGuidelines;
		Button _btnNewUser;
		Button _btnCompliance;
		Button _btnRestartApp;
		Button _btnClose;
		CheckBox _chkShowOnStartup;
		CheckBox _chkPerfAccept;
		GroupBox _grpPerfNotice;
		Label _lblPerfNotice;
		LinkLabel _lnkEula;
		LinkLabel _lnkPrivacy;
		/// <summary>
		/// Only handed on to the user dialog; when it is null, New User does nothing.
		/// </summary>
		readonly TBridaVioLicenseManager licenseManager;

		/// <summary>
		/// Single flag behind all three close gates; it is set only by the acceptance checkbox
		/// handler and by Load.
		/// </summary>
		private bool _allowFormClose;

		public TQuickStartForm(TBridaVioLicenseManager vLicense)
		{
			licenseManager = vLicense;
			AutoScaleMode = AutoScaleMode.Dpi;                 // DPI scaling only, NO fonts scaling
			Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point); // normal scaling
			Text = "BridaVio — Quick Start";
			StartPosition = FormStartPosition.CenterParent;
			BackColor = Color.White;
			MinimumSize = new Size(1024, 800);

			// Because the form opens maximized, the 1024x800 minimum only matters once the user
			// restores the window.
			WindowState = FormWindowState.Maximized;

			var root = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				BackColor = Color.White,
				Padding = new Padding(16),
				ColumnCount = 1,
				RowCount = 5
			};

			// Only the steps row is percent-sized, so it takes all height left after the header,
			// the fixed 10 px spacer, the buttons and the notice; on a short window that row
			// shrinks and its scroller takes over.
			root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			root.RowStyles.Add(new RowStyle(SizeType.AutoSize));                            // header
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 10f));                       // spacer
			root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));                       // steps
			root.RowStyles.Add(new RowStyle(SizeType.AutoSize));                            // buttons
			root.RowStyles.Add(new RowStyle(SizeType.AutoSize));                            // performance notice
			Controls.Add(root);

			// Header
			var header = new TableLayoutPanel
			{
				Dock = DockStyle.Top,
				AutoSize = true,
				ColumnCount = 2,
				Margin = new Padding(0)
			};
			// The fixed 84 px column fits the 72 px picture plus its 12 px right margin; the title
			// gets the rest of the width.
			header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84f));
			header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

			var pb = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Width = 72, Height = 72, Margin = new Padding(0, 0, 12, 0) };

			var title = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
			title.Controls.Add(new Label
			{
				AutoSize = true,
				Text = "BridaVio — Quick Start",
				Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold),
				ForeColor = Color.FromArgb(14, 74, 132)
			});
			title.Controls.Add(new Label
			{
				AutoSize = true,
				Text = "Create your account, complete compliance, pair your device, and activate your license.",
				Font = new Font("Segoe UI", 10f),
				ForeColor = Color.FromArgb(71, 85, 105)
			});

			header.Controls.Add(pb, 0, 0);
			header.Controls.Add(title, 1, 0);
			root.Controls.Add(header, 0, 0);

			// Steps box
			var stepsHost = new Panel
			{
				Dock = DockStyle.Fill,
				BackColor = Color.White,
				Padding = new Padding(12),
				BorderStyle = BorderStyle.FixedSingle,
				Margin = new Padding(0, 0, 0, 8)   // small gap above buttons
			};

			// 1) Scroll host
			var scroller = new Panel
			{
				Dock = DockStyle.Fill,
				AutoScroll = true
			};

			// 2) Inner table: single column, content height
			_stepsPanel = new TableLayoutPanel
			{
				Dock = DockStyle.Top,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				ColumnCount = 1,
				RowCount = 0,
				GrowStyle = TableLayoutPanelGrowStyle.AddRows,
				Margin = Padding.Empty,
				Padding = Padding.Empty
			};
			_stepsPanel.ColumnStyles.Clear();
			_stepsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			_stepsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));



			// Steps appear in the order they are added, because AddContentRow always appends a
			// row; n is only shown in the badge and stored as the row's Tag, it does not pick the
			// position.
			AddStep(1, "Create Your Account. Click 'New User' to register your email address and password with BridaVio.");
			AddStep(2, "Request Your License. Restart the application, sign in, and request a 7-day Trial, Monthly, 3-Month, or 12-Month license. Complete payment if applicable.");
			AddStep(3, "Customer Compliance & KYC (Required). Open the Customer Compliance Portal and complete your customer profile, declarations, terms, consents, and authorizations using your registered email.");
			AddStep(4, "Compliance Review & Approval. BridaVio reviews your submission. Required customer authorizations and RENLEVEX approval must be completed before device pairing is authorized.");
			AddStep(5, "Device Pairing & License Activation. Once your license is issued and compliance is approved, follow the application's device pairing process to authorize this Windows computer.");
			AddStep(6, "Manage Your Compliance. Return to the portal, select 'Existing Customer', and use your registered email to review or update your information, preferences, and authorizations.");
			AddStep(7, "Start Trading. After license activation and device pairing, configure Binance API keys, review trading settings, and click 'Start Service'.");

			// Compliance/KYC notice card
			AddContentRow(CreateComplianceNotice());

			// put steps table into the scroll host
			scroller.Controls.Add(_stepsPanel);
			stepsHost.Controls.Add(scroller);

			root.Controls.Add(stepsHost, 0, 2);


			// --- keep the row wide and avoid horizontal scrollbar ---
			void updateWidth()
			{
				// Follows the scroller's client width, which leaves out a visible vertical
				// scrollbar, so the top-docked table never gets wider than the view; 2 px of slack
				// is kept and 250 px is the floor. Example: client width 1000 gives 998; client
				// width 200 gives 250, and only then can a horizontal scrollbar appear.
				int w = Math.Max(250, scroller.ClientSize.Width - 2);
				if (_stepsPanel.Width != w) _stepsPanel.Width = w;   // absolute width for the row
			}

			// Also run on Shown, so the width is set once the form has its displayed size and not
			// only on later resizes.
			scroller.ClientSizeChanged += (s, e) => updateWidth();
			this.Shown += (s, e) => updateWidth();


			// Buttons
			var buttonsPanel = new TableLayoutPanel
			{
				Dock = DockStyle.Top,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				ColumnCount = 1,
				RowCount = 2,
				Margin = new Padding(0, 8, 0, 8),
				Padding = Padding.Empty
			};
			buttonsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			buttonsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			buttonsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

			// Primary/action row (left
			var actions = new FlowLayoutPanel
			{
				FlowDirection = FlowDirection.LeftToRight,
				WrapContents = false,
				AutoSize = true,
				Dock = DockStyle.Fill,
				Margin = Padding.Empty,
				Padding = Padding.Empty
			};
			// MakeButton gives every button the same auto-size, padding and right margin; single
			// buttons are restyled afterward.
			_btnDownload = MakeButton("Download");
			_btnGuidelines = MakeButton("Full Guidelines");
			_btnNewUser = MakeButton("New User");
			_btnCompliance = MakeButton("Customer Compliance & KYC");
			_btnRestartApp = MakeButton("Restart App");

			// Primary action styling.
			_btnCompliance.BackColor = Color.FromArgb(217, 119, 6);
			_btnCompliance.ForeColor = Color.White;
			// Switching from the System style set by MakeButton to Flat is what makes the custom
			// colours show, since System-styled buttons are drawn by the OS and ignore BackColor.
			_btnCompliance.FlatStyle = FlatStyle.Flat;
			_btnCompliance.FlatAppearance.BorderSize = 0;

			actions.Controls.Add(_btnDownload);
			actions.Controls.Add(_btnGuidelines);
			actions.Controls.Add(_btnNewUser);
			actions.Controls.Add(_btnCompliance);
			actions.Controls.Add(_btnRestartApp);

			buttonsPanel.Controls.Add(actions, 0, 0);

			// Utility row (right: checkbox + Close)
			var utility = new FlowLayoutPanel
			{
				FlowDirection = FlowDirection.LeftToRight,
				WrapContents = false,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Anchor = AnchorStyles.Right,
				Margin = new Padding(0, 6, 0, 0),
				Padding = Padding.Empty
			};
			_chkShowOnStartup = new CheckBox { AutoSize = true, Text = "Show this on startup", Margin = new Padding(0, 8, 16, 0) };
			_btnClose = MakeButton("Close");
			_btnClose.BackColor = Color.White;
			// Starts disabled; only acceptance enables it, either in Load or in the checkbox
			// handler.
			_btnClose.Enabled = false;

			utility.Controls.Add(_chkShowOnStartup);
			utility.Controls.Add(_btnClose);

			buttonsPanel.Controls.Add(utility, 0, 1);
			root.Controls.Add(buttonsPanel, 0, 3);


			// ============================================================
			// Performance Reporting Notice (required acceptance)
			// ============================================================
			_grpPerfNotice = new GroupBox
			{
				Text = "Performance Reporting Notice",
				Dock = DockStyle.Fill,
				AutoSize = true,
				Padding = new Padding(10),
				BackColor = Color.White,
				Margin = new Padding(0)
			};

			// Wraps only once updateTextWidths gives it a MaximumSize; until then this AutoSize
			// label is laid out on its own line widths.
			_lblPerfNotice = new Label
			{
				AutoSize = true,
				Font = new Font("Segoe UI", 9.5f),
				ForeColor = Color.FromArgb(71, 85, 105),
				Text =
					"By using BridaVio, you agree that the application may generate and share aggregated daily performance " +
					"summaries (such as realized PnL, win rate, and trading volume) with BridaVio solely for licensing, " +
					"support, and performance verification purposes.\r\n\r\n" +
					"RENLEVEX Futures is currently offered under subscription pricing. As the platform evolves, RENLEVEX may introduce a " +
					"performance-based component linked only to new net trading profits attributable to RENLEVEX Futures. " +
					"For more information: vendor.example.\r\n\r\n" +
					"No exchange API keys, credentials, or fund access are ever shared."
			};

			var perfLinks = new FlowLayoutPanel
			{
				AutoSize = true,
				FlowDirection = FlowDirection.LeftToRight,
				WrapContents = false,
				Margin = new Padding(0, 6, 0, 0)
			};
			_lnkEula = new LinkLabel { AutoSize = true, Text = "View EULA" };
			_lnkPrivacy = new LinkLabel { AutoSize = true, Text = "View Privacy Policy", Margin = new Padding(16, 0, 0, 0) };
			perfLinks.Controls.Add(_lnkEula);
			perfLinks.Controls.Add(_lnkPrivacy);

			_chkPerfAccept = new CheckBox
			{
				AutoSize = true,
				Text = "I accept this performance reporting notice.",
				Margin = new Padding(0, 6, 0, 0)
			};

			var perfPanel = new TableLayoutPanel
			{
				Dock = DockStyle.Top,
				AutoSize = true,
				ColumnCount = 1,
				RowCount = 3
			};
			perfPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			// Three auto-sized rows, top to bottom: notice text, the two links, the acceptance
			// checkbox.
			for (int i = 0; i < 3; i++) perfPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

			_lblPerfNotice.Dock = DockStyle.Fill;
			perfPanel.Controls.Add(_lblPerfNotice, 0, 0);
			perfPanel.Controls.Add(perfLinks, 0, 1);
			perfPanel.Controls.Add(_chkPerfAccept, 0, 2);

			_grpPerfNotice.Controls.Add(perfPanel);

			root.Controls.Add(_grpPerfNotice, 0, 4);



			// Recompute wraps whenever widths change / on show:
			Action updateTextWidths = () =>
			{
				// compute from current panel widths:
				int rowW = Math.Max(180, _stepsPanel.ClientSize.Width - 85);  // subtract badge col + paddings/margins

				// apply to all step rows
				foreach (Control c in _stepsPanel.Controls)
				{
					// Only step rows carry an int Tag, so the compliance card, a GroupBox, is
					// skipped here; it wraps its own label in CreateComplianceNotice.
					if (c is TableLayoutPanel row && row.Tag is int) // our step row tags hold step number
					{
						// text label sits in column 1 at row 0
						var lbl = row.GetControlFromPosition(1, 0) as Label;
						// A height of 0 leaves height unlimited, so the AutoSize label wraps at
						// this width and grows downward.
						if (lbl != null) lbl.MaximumSize = new Size(rowW, 0);
					}
				}

				// wrap for perf notice as well:
				_lblPerfNotice.MaximumSize = new Size(Math.Max(180, _grpPerfNotice.ClientSize.Width - 35), 0);
			};

			// hook to events
			scroller.ClientSizeChanged += (s, e) => updateTextWidths();
			// Hooked separately because the notice sits outside the scroller and can change width
			// without the scroller's client size changing.
			_grpPerfNotice.SizeChanged += (s, e) => updateTextWidths();
			this.Shown += (s, e) => updateTextWidths();


			// Events
			_btnDownload.Click += (s, e) => OpenUrl("https://vendor.example/download/");
			_btnGuidelines.Click += (s, e) => OpenUrl("https://vendor.example/guidelines");
			_btnNewUser.Click += (s, e) => CreateNewUser();
			_btnCompliance.Click += (s, e) => OpenUrl(ComplianceUrl);
			_btnRestartApp.Click += (s, e) => RestartApp();
			_btnClose.Click += (s, e) => this.Close();

			_lnkEula.LinkClicked += (s, e) => OpenUrl("https://vendor.example/eula");
			_lnkPrivacy.LinkClicked += (s, e) => OpenUrl("https://vendor.example/privacy");

			// Unchecking locks closing again and saves false at once, so the next
			// ShowOnFirstLaunch shows the form whatever the other settings say.
			_chkPerfAccept.CheckedChanged += (s, e) => {
				_allowFormClose = _chkPerfAccept.Checked;
				_btnClose.Enabled = _allowFormClose;
				UpdateCloseState();
				SavePerfAcceptance(_allowFormClose);
			};


			Load += TQuickStartForm_Load;
			FormClosing += TQuickStartForm_FormClosing;
			FormClosed += TQuickStartForm_FormClosed;
		}
		/// <summary>
		/// Each appended row gets its own AutoSize style, so it is as tall as its content; Dock
		/// Fill stretches the control across the column.
		/// </summary>
		private void AddContentRow(Control control)
		{
			// append a new row, then add
			int newRow = _stepsPanel.RowCount;
			_stepsPanel.RowCount = newRow + 1;
			_stepsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

			control.Dock = DockStyle.Fill;
			_stepsPanel.Controls.Add(control, 0, newRow);
		}

		/// <summary>
		/// One step is a two-column row: a 30 px circular badge in a fixed 46 px column and a
		/// wrapping label in the rest. updateTextWidths finds these rows by their int Tag and
		/// expects the label at column 1, row 0, so both must stay as they are.
		/// </summary>
		private void AddStep(int n, string text)
		{
			// two columns: badge (gets only what it needs) and text (gets the leftover)
			var row = new TableLayoutPanel
			{
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Dock = DockStyle.Fill,
				ColumnCount = 2,
				RowCount = 1,
				Margin = new Padding(4, 6, 4, 6),
				Padding = new Padding(8),
				Tag = n           // remember the step number (for width recompute)
			};
			row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46f));
			row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			row.RowStyles.Add(new RowStyle(SizeType.AutoSize));

			// badge
			var badge = new Label
			{
				Text = n.ToString(),
				Size = new Size(30, 30),         // fixed size for the circular design
				TextAlign = ContentAlignment.MiddleCenter,
				BackColor = Color.FromArgb(10, 124, 255),
				ForeColor = Color.White,
				Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
				Margin = new Padding(0, 2, 8, 0)
			};

			// keep it circular on resize
			badge.Resize += (s, e) => MakeCircular(badge);
			// The Resize handler is attached after Size was set in the initializer, so the first
			// circular shape has to be applied here.
			MakeCircular(badge);

			// text — wraps to the width of column 1
			var lbl = new Label
			{
				Text = text,
				AutoSize = true,
		        MaximumSize = new Size(850, 0), //will be updated dynamically
				Font = new Font("Segoe UI", 10.5f),
				ForeColor = Color.FromArgb(51, 65, 85),
				Margin = new Padding(0, 2, 0, 0)
			};

			row.Controls.Add(badge, 0, 0);
			row.Controls.Add(lbl, 1, 0);
			AddContentRow(row);
		}
		/// <summary>
		/// Builds the card placed after the steps. It wraps its own label on SizeChanged because
		/// updateTextWidths skips it: a card 900 px wide wraps at 865, with a 180 px floor.
		/// </summary>
		private GroupBox CreateComplianceNotice()
		{
			var group = new GroupBox
			{
				Text = "Customer Compliance & KYC - Required",
				AutoSize = true,
				Padding = new Padding(12),
				Margin = new Padding(4, 12, 4, 12),
				ForeColor = Color.FromArgb(14, 74, 132),
				Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold)
			};

			var panel = new TableLayoutPanel
			{
				Dock = DockStyle.Top,
				AutoSize = true,
				ColumnCount = 1,
				RowCount = 2
			};
			panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

			var notice = new Label
			{
				AutoSize = true,
				Dock = DockStyle.Fill,
				Font = new Font("Segoe UI", 9.5f),
				ForeColor = Color.FromArgb(51, 65, 85),
				Text =
					"To activate BridaVio, complete the Customer Compliance & KYC process. Provide customer information, " +
					"review the applicable terms and conditions, and complete the required declarations, consents, and authorizations.\r\n\r\n" +
					"IMPORTANT: A license may be issued before compliance approval. Device pairing and activation require " +
					"completion of the compliance process and approval by BridaVio.\r\n\r\n" +
					"Existing customers can return to the portal, select 'Existing Customer', and use their registered email to " +
					"review or update their information, preferences, and authorizations."
			};

			var link = new LinkLabel
			{
				AutoSize = true,
				Text = "Open Customer Compliance Portal",
				Font = new Font("Segoe UI Semibold", 10f),
				LinkColor = Color.FromArgb(10, 124, 255),
				Margin = new Padding(0, 8, 0, 0)
			};
			link.LinkClicked += (s, e) => OpenUrl(ComplianceUrl);

			panel.Controls.Add(notice, 0, 0);
			panel.Controls.Add(link, 0, 1);
			group.Controls.Add(panel);
			group.SizeChanged += (s, e) =>
			{
				int w = Math.Max(180, group.ClientSize.Width - 35);
				// Assigning only when the width really changes avoids repeating the layout for the
				// same value.
				if (notice.MaximumSize.Width != w) notice.MaximumSize = new Size(w, 0);
			};
			return group;
		}
		/// <summary>
		/// Hiding the ControlBox removes the title-bar close button; Alt+F4 still arrives as a user
		/// close and is cancelled in FormClosing.
		/// </summary>
		private void UpdateCloseState() => ControlBox = _allowFormClose;

		private void CreateNewUser()
		{
			// Without a license manager the dialog cannot be set up, so the click is ignored; the
			// dialog is modal to this form and disposed after it closes.
			if (licenseManager == null) return;
			using (var dlg = new GallaVia.FrmUserInfoMgn())
			{
				dlg.mSetLicenseManager(licenseManager);
				dlg.ShowDialog(this);
			}
		}

		/// <summary>
		/// Only informs the user and exits, so the restart is up to them. Application.Exit closes
		/// forms with ApplicationExitCall, not UserClosing, so the acceptance check in FormClosing
		/// does not block it.
		/// </summary>
		private void RestartApp()
		{
			try
			{
				MessageBox.Show("Application is going to close. Please restart the application.", "Restart Application",
								MessageBoxButtons.OK, MessageBoxIcon.Information);
				Application.Exit();
			}
			catch (Exception ex) { MessageBox.Show("Failed to restart: " + ex.Message, "Restart Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
		}

		private static Button MakeButton(string text) => new Button
		{
			Text = text,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			FlatStyle = FlatStyle.System,
			Padding = new Padding(12, 8, 12, 8),
			Margin = new Padding(0, 0, 8, 0)
		};

		/// <summary>
		/// Clips the control to an ellipse of its current size, and sizes of zero or less are
		/// skipped. The old Region is disposed only after the new one is assigned, so repeated
		/// resizes do not pile up regions; the path is needed only to build the region.
		/// </summary>
		static void MakeCircular(Control control)
		{
			if (control.Width <= 0 || control.Height <= 0) return;
			using (var path = new GraphicsPath())
			{
				path.AddEllipse(0, 0, control.Width, control.Height);
				var prev = control.Region;
				control.Region = new Region(path);
				prev?.Dispose();
			}
		}

		/// <summary>
		/// Both settings are read here; show-on-startup defaults to true if it cannot be read.
		/// Setting Checked raises CheckedChanged only when the value changes, so with a saved false
		/// no handler runs, which is why the flag, Close button and ControlBox are set directly.
		/// </summary>
		private void TQuickStartForm_Load(object sender, EventArgs e)
		{
			bool show = true;
			try { show = GallaVia.Properties.Settings.Default.ShowQuickStartOnStartup; } catch { }
			_chkShowOnStartup.Checked = show;

			bool accepted = LoadPerfAcceptance();
			_chkPerfAccept.Checked = accepted;
			_allowFormClose = accepted;
			_btnClose.Enabled = accepted;
			UpdateCloseState();
		}

		/// <summary>
		/// Only user closes are blocked; the Close button's this.Close() also counts as
		/// UserClosing, but that button is enabled only once the flag is set.
		/// </summary>
		private void TQuickStartForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (!_allowFormClose && e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				MessageBox.Show("You must accept the Performance Reporting Notice before continuing.",
								"Acceptance Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// Runs on every close whatever the reason; a failing save is swallowed so closing never
		/// throws.
		/// </summary>
		private void TQuickStartForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			try
			{
				GallaVia.Properties.Settings.Default.ShowQuickStartOnStartup = _chkShowOnStartup.Checked;
				GallaVia.Properties.Settings.Default.Save();
			}
			catch { }
		}

		/// <summary>
		/// Any settings failure counts as not accepted, which makes ShowOnFirstLaunch show the
		/// form.
		/// </summary>
		static bool LoadPerfAcceptance()
		{
			try { return GallaVia.Properties.Settings.Default.PerformanceReportingAccepted; }
			catch { return false; }
		}
		static void SavePerfAcceptance(bool accepted)
		{
			try
			{
				GallaVia.Properties.Settings.Default.PerformanceReportingAccepted = accepted;
				GallaVia.Properties.Settings.Default.Save();
			}
			catch { }
		}

		/// <summary>
		/// With UseShellExecute the shell opens the URL in the default browser; errors are shown in
		/// a message box, not thrown.
		/// </summary>
		static void OpenUrl(string url)
		{
			try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
			catch (Exception ex) { MessageBox.Show("Unable to open the page: " + ex.Message, "Browser Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
		}

		/// <summary>
		/// Decision order: with no saved acceptance the form always shows and IsFirstRun is left
		/// untouched; with acceptance, a first run shows it once and then clears IsFirstRun;
		/// otherwise the show-on-startup setting decides, and it defaults to true when it cannot be
		/// read.
		/// </summary>
		public static void ShowOnFirstLaunch(IWin32Window owner, TBridaVioLicenseManager vlicMng)
		{
			if (!LoadPerfAcceptance())
			{
				using (var dlg = new TQuickStartForm(vlicMng)) dlg.ShowDialog(owner);
				return;
			}
			bool isFirst = false;
			try { isFirst = GallaVia.Properties.Settings.Default.IsFirstRun; } catch { }

			if (isFirst)
			{
				using (var dlg = new TQuickStartForm(vlicMng)) dlg.ShowDialog(owner);
				// If this save fails, the next launch still counts as a first run and the form
				// shows again.
				try { GallaVia.Properties.Settings.Default.IsFirstRun = false; GallaVia.Properties.Settings.Default.Save(); } catch { }
			}
			else
			{
				bool show = true;
				try { show = GallaVia.Properties.Settings.Default.ShowQuickStartOnStartup; } catch { }
				if (show) { using (var dlg = new TQuickStartForm(vlicMng)) dlg.ShowDialog(owner); }
			}
		}



	}
}
