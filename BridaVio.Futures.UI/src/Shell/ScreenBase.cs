using System;
using System.Drawing;
using System.Windows.Forms;
using BridaVio.Futures.Core.Interfaces;

namespace BridaVio.Futures.UI.Shell
{
    /// <summary>
    /// Base of every screen: service lookup, the period helpers behind the
    /// "Today|7D|30D|3M|6M|1Y|All" selectors and a loading message over the screen.
    /// </summary>
    public class ScreenBase : Control, IScreen
    {
        private IServiceProvider _services;
        private Label _loading;

        /// <summary>Set by the shell when the theme changed while the screen was not the visible one.</summary>
        public bool ThemeStale;

        protected IRuntimeStatusService Runtime;

        public ScreenBase()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Dock = DockStyle.Fill;
        }

        public virtual string Title { get { return GetType().Name; } }

        public virtual void Initialize(IServiceProvider services) { _services = services; }

        public virtual void OnShown() { }

        public virtual void OnHidden() { }

        protected T Get<T>() { return (T)_services.GetService(typeof(T)); }

        protected DateTime Now { get { return DateTime.UtcNow; } }

        /// <summary>Start of the selected period (UTC); null for All.</summary>
        protected DateTime? From(int periodIndex)
        {
            DateTime now = Now;
            switch (periodIndex)
            {
                case 0: return now.Date;
                case 1: return now.AddDays(-7);
                case 2: return now.AddDays(-30);
                case 3: return now.AddMonths(-3);
                case 4: return now.AddMonths(-6);
                case 5: return now.AddYears(-1);
                default: return null;
            }
        }

        public static string PeriodName(int periodIndex)
        {
            string[] names = { "Today", "7D", "30D", "3M", "6M", "1Y", "All" };
            return periodIndex >= 0 && periodIndex < names.Length ? names[periodIndex] : "All";
        }

        protected void ShowLoadingMessage(string message)
        {
            if (_loading == null)
            {
                _loading = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Height = 28, Dock = DockStyle.Top, Tag = "secondary" };
                Controls.Add(_loading);
            }
            _loading.BackColor = Theme.Theme.Current.BgRaised;
            _loading.ForeColor = Theme.Theme.Current.TextSecondary;
            _loading.Font = Theme.Theme.Fonts.Body;
            _loading.Text = message;
            _loading.Visible = true;
            _loading.BringToFront();
        }

        protected void HideLoading()
        {
            if (_loading != null) _loading.Visible = false;
        }
    }
}
