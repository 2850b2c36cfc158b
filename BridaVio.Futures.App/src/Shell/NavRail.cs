/*
 * Builds the left navigation rail from Navigation.Groups and keeps it in step with the host. Build
 * runs once, from the constructor. It adds a header for each named group and a button for each
 * item into one top-down flow panel, which scrolls above a footer docked to the bottom. Each
 * button is recorded in _items for SetActive and, when grouped, under its header in _groups for
 * ToggleGroup. A button click raises NavigateRequested with that button's screen type, and
 * SetActive and SetFooter let the host update the highlight and footer text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BridaVio.Futures.App.Screens;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Shell
{
    /// <summary>
    /// The 232 px left rail: scrollable navigation grouped under section headers and a fixed
    /// footer with the account email and engine line.
    /// </summary>
    public class NavRail : UserControl
    {
        private System.ComponentModel.IContainer components;
        private ScrollPanel scrollNav;
        private FlowLayoutPanel flowNav;
        private Panel panelFooter;
        private Label lblFooterEmail;
        private Label lblFooterEngine;

        /// <summary>
        /// Every button in build order, grouped or not; SetActive scans this whole list.
        /// </summary>
        private readonly List<NavigationButton> _items = new List<NavigationButton>();
        /// <summary>
        /// Maps each section header to the buttons under it. The null-named group gets no header,
        /// so its buttons never appear here and can never be hidden by a toggle.
        /// </summary>
        private readonly Dictionary<NavGroupHeader, List<NavigationButton>> _groups =
            new Dictionary<NavGroupHeader, List<NavigationButton>>();

        /// <summary>Fires with the target screen type when a nav item is clicked.</summary>
        public event EventHandler<Type> NavigateRequested;

        /// <summary>
        /// InitializeComponent must run before Build, because Build adds controls into flowNav,
        /// which InitializeComponent creates.
        /// </summary>
        public NavRail()
        {
            InitializeComponent();
            this.DoubleBuffered = true;
            this.Dock = DockStyle.Left;
            this.Width = 232;
            Build();
        }

        private void Build()
        {
            // Layout is suspended while every header and button is added, so the flow panel lays
            // them out once at ResumeLayout rather than after each Add.
            flowNav.SuspendLayout();
            foreach (var group in Navigation.Groups)
            {
                NavGroupHeader header = null;
                if (group.Name != null)
                {
                    header = new NavGroupHeader
                    {
                        Text = group.Name,
                        Expanded = group.ExpandedByDefault,
                        Margin = new Padding(0, 6, 0, 0),
                        Width = 222
                    };
                    header.Click += (s, e) => ToggleGroup((NavGroupHeader)s);
                    flowNav.Controls.Add(header);
                    _groups[header] = new List<NavigationButton>();
                }

                foreach (var item in group.Items)
                {
                    // A button starts visible when it has no header or its group starts expanded.
                    // For example, Reports has ExpandedByDefault false, so its three buttons start
                    // hidden, while Dashboard, which has no header, is always visible.
                    var nav = new NavigationButton
                    {
                        Text = item.Title,
                        Glyph = item.Glyph,
                        ScreenType = item.ScreenType,
                        Margin = new Padding(0),
                        Width = 222,
                        Visible = header == null || group.ExpandedByDefault
                    };
                    nav.Click += (s, e) =>
                    {
                        // The delegate is copied to a local first, so a subscriber removed between
                        // the null check and the call cannot turn it into a null call.
                        EventHandler<Type> handler = NavigateRequested;
                        if (handler != null)
                        {
                            handler(this, ((NavigationButton)s).ScreenType);
                        }
                    };
                    flowNav.Controls.Add(nav);
                    _items.Add(nav);
                    if (header != null)
                    {
                        _groups[header].Add(nav);
                    }
                }
            }
            flowNav.ResumeLayout();
        }

        /// <summary>
        /// Copies the header's current Expanded value onto each of its buttons and does not change
        /// Expanded itself. The lookup cannot miss, since only headers stored in _groups get this
        /// click handler.
        /// </summary>
        private void ToggleGroup(NavGroupHeader header)
        {
            foreach (var nav in _groups[header])
            {
                nav.Visible = header.Expanded;
            }
        }

        /// <summary>Marks the nav item for the given screen type as active.</summary>
        public void SetActive(Type screenType)
        {
            // Types are matched with ==, so passing null or an unlisted type clears every
            // highlight. Each type appears once in Navigation, so at most one button ends up
            // active.
            foreach (var nav in _items)
            {
                nav.IsActive = (nav.ScreenType == screenType);
            }
        }

        /// <summary>Updates the two footer lines (account email and engine).</summary>
        public void SetFooter(string email, string engineLine)
        {
            lblFooterEmail.Text = email;
            lblFooterEngine.Text = engineLine;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            ThemePalette t = Theme.Current;
            e.Graphics.Clear(t.BgApp);
            using (Pen p = new Pen(t.BorderSubtle))
            {
                // x = Width - 1 is the last pixel column, so the theme border line runs down the
                // rail's right edge. Theme.Current is read on each paint, so a theme change shows
                // on the next repaint.
                e.Graphics.DrawLine(p, this.Width - 1, 0, this.Width - 1, this.Height);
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
        /// scrollNav (Fill) is added before panelFooter (Bottom). WinForms docks in reverse
        /// collection order, so the footer claims the bottom 56 px first and the scroll area fills
        /// what remains above it.
        /// </summary>
        private void InitializeComponent()
        {
            this.scrollNav = new ScrollPanel();
            this.flowNav = new FlowLayoutPanel();
            this.panelFooter = new Panel();
            this.lblFooterEmail = new Label();
            this.lblFooterEngine = new Label();
            this.scrollNav.SuspendLayout();
            this.panelFooter.SuspendLayout();
            this.SuspendLayout();
            //
            // scrollNav
            //
            this.scrollNav.Controls.Add(this.flowNav);
            this.scrollNav.Dock = DockStyle.Fill;
            this.scrollNav.Location = new Point(0, 0);
            this.scrollNav.Name = "scrollNav";
            this.scrollNav.Size = new Size(232, 760);
            this.scrollNav.TabIndex = 0;
            //
            // flowNav
            //
            this.flowNav.AutoSize = true;
            this.flowNav.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flowNav.FlowDirection = FlowDirection.TopDown;
            this.flowNav.Location = new Point(0, 0);
            this.flowNav.Name = "flowNav";
            this.flowNav.Padding = new Padding(0, 8, 0, 8);
            this.flowNav.Size = new Size(222, 16);
            this.flowNav.TabIndex = 0;
            this.flowNav.WrapContents = false;
            //
            // panelFooter
            //
            this.panelFooter.Controls.Add(this.lblFooterEmail);
            this.panelFooter.Controls.Add(this.lblFooterEngine);
            this.panelFooter.Dock = DockStyle.Bottom;
            this.panelFooter.Location = new Point(0, 760);
            this.panelFooter.Name = "panelFooter";
            this.panelFooter.Padding = new Padding(14, 8, 8, 8);
            this.panelFooter.Size = new Size(232, 56);
            this.panelFooter.TabIndex = 1;
            //
            // lblFooterEmail
            //
            this.lblFooterEmail.AutoSize = true;
            this.lblFooterEmail.Location = new Point(14, 10);
            this.lblFooterEmail.Name = "lblFooterEmail";
            this.lblFooterEmail.Size = new Size(149, 20);
            this.lblFooterEmail.TabIndex = 0;
            this.lblFooterEmail.Tag = "secondary";
            this.lblFooterEmail.Text = "user@example.com";
            //
            // lblFooterEngine
            //
            this.lblFooterEngine.AutoSize = true;
            this.lblFooterEngine.Location = new Point(14, 30);
            this.lblFooterEngine.Name = "lblFooterEngine";
            this.lblFooterEngine.Size = new Size(240, 20);
            this.lblFooterEngine.TabIndex = 1;
            this.lblFooterEngine.Tag = "caption";
            this.lblFooterEngine.Text = "Bot v2.101 - Engine Moderate_A";
            //
            // NavRail
            //
            this.Controls.Add(this.scrollNav);
            this.Controls.Add(this.panelFooter);
            this.Name = "NavRail";
            this.Size = new Size(232, 816);
            this.scrollNav.ResumeLayout(false);
            this.scrollNav.PerformLayout();
            this.panelFooter.ResumeLayout(false);
            this.panelFooter.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
