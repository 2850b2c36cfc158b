using System.Linq;
using BridaVio.Futures.App.Screens;
using BridaVio.Futures.App.Shell;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using Xunit;

namespace BridaVio.Tests.App
{
    // B0/B21/B22: the main window the start opens, and every NavRail entry reaching its screen.
    [Collection("App")]
    public class NavigationTests
    {
        private readonly AppHost _app;
        public NavigationTests(AppHost app) { _app = app; }

        [Fact]
        public void MainWindowOpensOnTheDashboardAndTheNavRailOpensEveryScreen()
        {
            using (var form = new MainForm(_app.Provider, _app.Runtime.MessageChannelProcessor, _app.Runtime.UpdateScheduler))
            {
                form.Show();
                var host = form.Controls.OfType<ScreenHost>().Single();
                Assert.True(Ui.Until(() => host.Current is DashboardScreen));
                var badge = Ui.Find<StatusBadge>(form, "badgeLicense");
                Assert.True(Ui.Until(() => badge.Text != "License Valid - 47 days"));
                Assert.Contains(badge.Text, new[] { "License Expired", "License Invalid" });

                foreach (var item in Navigation.Groups.SelectMany(g => g.Items))
                {
                    var button = AllControls(form).OfType<NavigationButton>().Single(b => b.ScreenType == item.ScreenType);
                    Ui.Click(button);
                    Assert.IsType(item.ScreenType, host.Current);
                    Assert.True(button.IsActive);
                    Assert.Same(host, host.Current.Parent);
                }
                Assert.Equal(Navigation.Groups.Sum(g => g.Items.Length), host.Screens.Count());
                form.Close();
            }
        }

        private static System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> AllControls(System.Windows.Forms.Control c)
        {
            foreach (System.Windows.Forms.Control k in c.Controls)
            {
                yield return k;
                foreach (var x in AllControls(k)) yield return x;
            }
        }
    }
}
