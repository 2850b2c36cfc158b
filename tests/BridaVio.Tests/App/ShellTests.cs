/*
 * Opens the real MainForm on the shared AppHost and works its NavRail, StatusRail, LogStrip and
 * message-channel notices. Each test opens its own main window through OpenMain and closes it at
 * the end. Changes that would reach later tests in the shared fixture, such as Auto Execute and
 * the theme, are put back. Confirmations are answered through Ui.Answering, either with a
 * DialogResult or by filling the dialog's own controls.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BridaVio.Futures.App.Dialogs;
using BridaVio.Futures.App.Screens;
using BridaVio.Futures.App.Shell;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;
using Xunit;

namespace BridaVio.Tests.App
{
    // The main window the start opens, its NavRail, StatusRail and notices.
    [Collection("App")]
    public class ShellTests
    {
        private readonly AppHost _app;
        public ShellTests(AppHost app) { _app = app; }

        private MainForm OpenMain(out ScreenHost host)
        {
            // The window gets the runtime's own message channel processor and update scheduler, so
            // messages and update events raised in the tests reach it.
            var form = new MainForm(_app.Provider, _app.Runtime.MessageChannelProcessor, _app.Runtime.UpdateScheduler);
            Ui.ThisThread();
            form.Show();
            // An out parameter can't be captured by the lambda below, so the host is also held in
            // h.
            var h = host = form.Controls.OfType<ScreenHost>().Single();
            // The first screen can take a while to load, hence the 60-second wait for the
            // dashboard.
            Assert.True(Ui.Until(() => h.Current is DashboardScreen, 60000));
            return form;
        }

        [Fact]
        public void MainWindowOpensOnTheDashboardAndTheNavRailOpensEveryScreen()
        {
            using (var form = OpenMain(out var host))
            {
                var badge = Ui.Find<StatusBadge>(form, "badgeLicense");
                // With no licence anywhere, the badge must move off its placeholder text to an
                // expired or invalid state.
                Assert.True(Ui.Until(() => badge.Text != "License Valid - 47 days"));
                Assert.Contains(badge.Text, new[] { "License Expired", "License Invalid" });

                foreach (var item in Navigation.Groups.SelectMany(g => g.Items))
                {
                    var button = Ui.AllControls(form).OfType<NavigationButton>().Single(b => b.ScreenType == item.ScreenType);
                    Ui.Click(button);
                    Assert.IsType(item.ScreenType, host.Current);
                    Assert.True(button.IsActive);
                    Assert.Same(host, host.Current.Parent);
                }
                // Counts one kept screen per NavRail item after visiting all of them.
                Assert.Equal(Navigation.Groups.Sum(g => g.Items.Length), host.Screens.Count());
                form.Close();
            }
        }

        [Fact]
        public void StatusRailStopsAfterConfirmationStartsAsksBeforeAutoExecuteAndTogglesTheTheme()
        {
            var scheduler = _app.Get<ITradingScheduler>();
            var settings = _app.Get<ITradingSettingsService>();
            using (var form = OpenMain(out var host))
            {
                var rail = Ui.Field<StatusRail>(form, "statusRail");
                var segment = Ui.Field<SchedulerRailSegment>(rail, "schedulerSegment");

                // Stop asks first. The default OK answer confirms it, and the wait inside
                // Answering keeps the timer running until the scheduler reports Stopped.
                var asked = Ui.Answering(() => { Ui.Raise(segment, "StopClicked", EventArgs.Empty); Assert.True(Ui.Until(() => scheduler.State == SchedulerState.Stopped)); });
                Assert.Contains(asked, t => t.StartsWith("Stop engine"));
                Assert.True(Ui.Until(() => segment.State == SchedulerState.Stopped));
                Ui.Raise(segment, "StartClicked", EventArgs.Empty);
                // Start is not wrapped in Answering and is checked at once, so it must neither ask
                // nor finish asynchronously.
                Assert.Equal(SchedulerState.Running, scheduler.State);

                // Turning Auto Execute on asks for confirmation. Cancel must leave the setting
                // off.
                asked = Ui.Answering(() => { Ui.Raise(Ui.Field<AutoExecuteSwitch>(rail, "autoExecuteSwitch"), "ToggleRequested", EventArgs.Empty); Ui.Until(() => false, 1000); }, DialogResult.Cancel);
                Assert.Single(asked);
                Assert.False(settings.Current.AutoExecute);

                var mode = Theme.Mode;
                Ui.Click(Ui.Field<IconButton>(rail, "btnTheme"));
                Assert.NotEqual(mode, Theme.Mode);
                // Putting Theme.Mode back and then loading the saved mode must yield the toggled
                // mode again, which shows the click also saved it. The second click returns both
                // the mode and the saved value to where they started.
                Theme.Mode = mode; _app.Get<ThemeManager>().LoadSaved(); // the next start applies the saved mode
                Assert.NotEqual(mode, Theme.Mode);
                Ui.Click(Ui.Field<IconButton>(rail, "btnTheme"));
                form.Close();
            }
        }

        // Saving Futures Control keeps the Auto Execute the StatusRail switched on meanwhile.
        [Fact]
        public void FuturesControlSaveKeepsAutoExecuteSwitchedOnFromTheStatusRail()
        {
            var settings = _app.Get<ITradingSettingsService>();
            using (var form = OpenMain(out var host))
            {
                host.Navigate(typeof(FuturesControlScreen));
                var screen = host.Current;
                try
                {
                    // The fill callback answers the Auto Execute dialog itself: it ticks
                    // chkUnderstand and presses btnTurnOn instead of closing with OK.
                    Ui.Answering(() => { Ui.Raise(Ui.Field<AutoExecuteSwitch>(Ui.Field<StatusRail>(form, "statusRail"), "autoExecuteSwitch"), "ToggleRequested", EventArgs.Empty); Assert.True(Ui.Until(() => settings.Current.AutoExecute)); },
                        DialogResult.OK, dialog => { Ui.Find<CheckBox>(dialog, "chkUnderstand").Checked = true; Ui.Click(Ui.Find<Control>(dialog, "btnTurnOn")); });
                    // Raising leverage by one gives the save a change the test can wait for.
                    int leverage = settings.Current.Leverage + 1;
                    Ui.Find<NumericField>(screen, "numLeverage").Value = leverage;
                    Ui.Answering(() => { Ui.Click(Ui.Find<Control>(screen, "btnSave")); Assert.True(Ui.Until(() => settings.Current.Leverage == leverage)); });
                    // Saving the screen must not write back the Auto Execute value it showed
                    // before the rail switched it on.
                    Assert.True(settings.Current.AutoExecute);
                }
                finally
                {
                    // Auto Execute is switched off again even if the test fails, because a later
                    // test expects it off.
                    var off = settings.Current.Clone();
                    off.AutoExecute = false;
                    settings.SaveAsync(off).Wait();
                }
                form.Close();
            }
        }

        [Fact]
        public void LogStripPausesAndClears()
        {
            var log = _app.Get<IApplicationLogService>();
            using (var form = OpenMain(out var host))
            {
                var strip = Ui.Field<LogStrip>(form, "logStrip");
                var view = Ui.Field<LogView>(strip, "listLog");
                // A fresh tag keeps lines from other tests or runs from matching.
                var tag = Guid.NewGuid().ToString("N");

                Ui.Click(Ui.Field<Control>(strip, "btnPause"));
                log.Emit(LogChannel.Error, "paused " + tag);
                Ui.Click(Ui.Field<Control>(strip, "btnPause"));
                log.Emit(LogChannel.Error, "resumed " + tag);
                Assert.True(Ui.Until(() => view.AllText().Contains("resumed " + tag)));
                // A line emitted while paused must stay out of the view even after the strip
                // resumes.
                Assert.DoesNotContain("paused " + tag, view.AllText());

                Ui.Click(Ui.Field<Control>(strip, "btnClear"));
                // Clear empties the view at once, with no pumping.
                Assert.Equal("", view.AllText());
                form.Close();
            }
        }

        [Fact]
        public void MessageChannelAdvisoryShowsAToastAndAnUpdateNoticeLeadsToUpdates()
        {
            using (var form = OpenMain(out var host))
            {
                // An Advisory message with a 30-second display time. Its title should appear in a
                // toast form.
                _app.Get<IRenlevexMessageChannelService>().ProcessAsync(
                    "{\"Version\":1,\"MessageId\":\"" + Guid.NewGuid() + "\",\"Type\":\"Advisory\",\"CreatedUtc\":\"" + DateTime.UtcNow.ToString("o") +
                    "\",\"Payload\":{\"Title\":\"Maintenance tonight\",\"Message\":\"Exchange maintenance 02:00 UTC\",\"DisplaySeconds\":30}}",
                    CancellationToken.None).Wait();
                RenlevexNotificationToast toast = null;
                Assert.True(Ui.Until(() => (toast = Application.OpenForms.OfType<RenlevexNotificationToast>().FirstOrDefault()) != null));
                Assert.Contains(Ui.AllControls(toast), c => c.Text == "Maintenance tonight");
                // Closed here so the toast does not linger past the test.
                toast.Close();

                var asked = Ui.Answering(() =>
                {
                    // The update scheduler's UpdateAvailable event is raised by hand. Clicking
                    // btnOk on the notice should navigate to the Updates screen, and the notice
                    // text should name the available version.
                    Ui.Raise(_app.Runtime.UpdateScheduler, "UpdateAvailable", new UpdateInfo { CurrentVersion = "1.0.0.0", AvailableVersion = "v99.0" });
                    Assert.True(Ui.Until(() => host.Current is UpdatesScreen));
                }, DialogResult.OK, dialog => Ui.Click(Ui.Find<Control>(dialog, "btnOk")));
                Assert.Contains(asked, t => t.Contains("v99.0"));
                form.Close();
            }
        }
    }
}
