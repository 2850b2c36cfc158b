using System;
using System.Windows.Forms;

namespace BridaVio.Futures.UI.Shell
{
    /// <summary>
    /// The lifecycle every screen implements. Screens are long-lived controls in a host pane; the
    /// shell swaps which one is visible. <para/>
    /// <b>Polling MUST be scoped to screen visibility</b> — start it in OnShown and stop it in
    /// OnHidden, so only the active screen polls and no screen polls after it leaves.
    /// </summary>
    public interface IScreen
    {
        string Title { get; }
        /// <summary>Resolve services from <paramref name="services"/>. Called once before first
        /// show.</summary>
        void Initialize(IServiceProvider services);
        /// <summary>The screen became the visible pane: load the current data and start polling.</summary>
        void OnShown();
        /// <summary>The screen left the pane: detach everything (stop polling, unhook events).</summary>
        void OnHidden();
    }

    /// <summary>Optional capability: re-tints the screen's core colours when the theme changes.</summary>
    public interface IThemeAware
    {
        void ApplyTheme();
    }
}
