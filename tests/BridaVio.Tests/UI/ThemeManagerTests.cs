using System.Collections.Generic;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.UI.Theme;
using Xunit;

namespace BridaVio.Tests.UI
{
    // B22: the theme toggle on the status rail; the mode survives a restart.
    public class ThemeManagerTests
    {
        [Fact]
        public void ToggleSwitchesSavesAndIsRestoredOnNextStart()
        {
            var store = new Dictionary<string, string>();
            var events = new AppEvents();
            var raised = new List<ThemeMode>();
            events.ThemeChanged += (s, m) => raised.Add(m);
            System.Func<string, string, string> get = (k, f) => store.TryGetValue(k, out var v) ? v : f;

            var first = new ThemeManager(events, get, (k, v) => store[k] = v);
            first.LoadSaved();
            Assert.Equal(ThemeMode.Dark, Theme.Mode);
            first.Toggle();
            Assert.Equal(ThemeMode.Light, Theme.Mode);
            Assert.Same(ThemePalette.Light, Theme.Current);

            Theme.Mode = ThemeMode.Dark;
            Theme.Current = ThemePalette.Dark;
            new ThemeManager(events, get, (k, v) => store[k] = v).LoadSaved();

            Assert.Equal(ThemeMode.Light, Theme.Mode);
            Assert.Same(ThemePalette.Light, Theme.Current);
            Assert.Equal(new[] { ThemeMode.Dark, ThemeMode.Light, ThemeMode.Light }, raised.ToArray());
        }
    }
}
