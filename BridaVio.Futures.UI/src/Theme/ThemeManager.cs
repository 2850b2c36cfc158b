using System;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;

namespace BridaVio.Futures.UI.Theme
{
    /// <summary>
    /// Switches between the dark and light palettes, keeps the mode in the settings store (through
    /// the get/set delegates) and tells the application through IAppEvents.ThemeChanged.
    /// </summary>
    public sealed class ThemeManager
    {
        private const string Key = "ui.theme";
        private readonly IAppEvents _events;
        private readonly Func<string, string, string> _get;
        private readonly Action<string, string> _set;

        public ThemeManager(IAppEvents events, Func<string, string, string> get, Action<string, string> set)
        {
            _events = events;
            _get = get;
            _set = set;
        }

        /// <summary>Applies the saved mode (dark when none is saved).</summary>
        public void LoadSaved()
        {
            ThemeMode mode;
            if (!Enum.TryParse(_get(Key, ThemeMode.Dark.ToString()), true, out mode)) mode = ThemeMode.Dark;
            Apply(mode);
        }

        /// <summary>Flips dark/light and saves the new mode.</summary>
        public void Toggle()
        {
            ThemeMode mode = Theme.Mode == ThemeMode.Dark ? ThemeMode.Light : ThemeMode.Dark;
            _set(Key, mode.ToString());
            Apply(mode);
        }

        private void Apply(ThemeMode mode)
        {
            Theme.Mode = mode;
            Theme.Current = mode == ThemeMode.Light ? ThemePalette.Light : ThemePalette.Dark;
            _events.RaiseTheme(mode);
        }
    }
}
