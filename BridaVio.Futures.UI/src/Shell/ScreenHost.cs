using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BridaVio.Futures.UI.Shell
{
    /// <summary>
    /// The pane that holds the screens. Each screen is created and initialized once, on its first
    /// visit, and kept; navigating hides the current screen and shows the target.
    /// </summary>
    public class ScreenHost : Control
    {
        private readonly Dictionary<Type, ScreenBase> _screens = new Dictionary<Type, ScreenBase>();

        public IServiceProvider Services { get; set; }

        public ScreenBase Current { get; private set; }

        public IEnumerable<ScreenBase> Screens { get { return _screens.Values; } }

        public event EventHandler<Type> Navigated;

        public void Navigate(Type screenType)
        {
            ScreenBase target;
            if (!_screens.TryGetValue(screenType, out target))
            {
                target = (ScreenBase)Activator.CreateInstance(screenType);
                target.Dock = DockStyle.Fill;
                target.Visible = false;
                target.Initialize(Services);
                _screens[screenType] = target;
                Controls.Add(target);
                ThemeCascade.Apply(target);
            }
            if (Current != null && Current != target)
            {
                Current.OnHidden();
                Current.Visible = false;
            }
            Current = target;
            if (target.ThemeStale)
            {
                target.ThemeStale = false;
                ThemeCascade.Apply(target);
            }
            target.Visible = true;
            target.BringToFront();
            target.OnShown();
            EventHandler<Type> h = Navigated;
            if (h != null) h(this, screenType);
        }
    }
}
